using System.Windows;
using System.Windows.Media;
using Metric.Core.Configuration;

namespace Metric.Core.Theming;

/// <summary>
/// The active palette. Applying one writes its brushes into the application's resources, so every
/// DynamicResource follows a switch, then tells the open windows.
/// </summary>
public sealed class ThemeService
{
    public ColorTheme Current { get; private set; } = ColorTheme.Dark;

    public event Action<ColorTheme>? ThemeChanged;

    public static ColorTheme Resolve(ThemeMode mode) => mode == ThemeMode.Light ? ColorTheme.Light : ColorTheme.Dark;

    public void Apply(ColorTheme theme)
    {
        Current = theme;
        (string Key, string Color)[] brushes =
        [
            ("Metric.Background", theme.Background), ("Metric.Text", theme.Text),
            ("Metric.TextSecondary", theme.TextSecondary), ("Metric.Accent", theme.Accent),
            ("Metric.Track", theme.Track), ("Metric.Border", theme.Border), ("Metric.Hover", theme.Hover),
            ("Metric.Warning", theme.Warning), ("Metric.Critical", theme.Critical),
            ("Metric.TaskbarText", theme.TaskbarText),
        ];
        foreach (var (key, color) in brushes)
        {
            var brush = new SolidColorBrush(ColorTheme.ParseColor(color));
            brush.Freeze();
            Application.Current.Resources[key] = brush;
        }
        ThemeChanged?.Invoke(theme);
    }

    /// <summary>Critical at or above <paramref name="critical"/>, Warning at or above <paramref name="warn"/>, else the base colour.</summary>
    public Color ColorForThreshold(double raw, double? warn, double? critical, Color baseColor)
    {
        if (raw >= critical) return ColorTheme.ParseColor(Current.Critical);
        if (raw >= warn) return ColorTheme.ParseColor(Current.Warning);
        return baseColor;
    }
}

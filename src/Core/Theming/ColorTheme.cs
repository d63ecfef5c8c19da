using System.Windows.Media;

namespace Metric.Core.Theming;

/// <summary>A palette. Colours are "#RRGGBB"; Hover carries an alpha so the taskbar shows through.</summary>
public sealed class ColorTheme
{
    public static ColorTheme Dark { get; } = new()
    {
        Background = "#1B1D23", Text = "#F2F4F8", TextSecondary = "#9AA3B2", Accent = "#4F8CFF",
        Track = "#2C3039", Border = "#363B46", Hover = "#26FFFFFF", Warning = "#F5B544",
        Critical = "#F2545B", TaskbarText = "#FFFFFF"
    };

    /// <summary>A palette of its own, not the dark one inverted.</summary>
    public static ColorTheme Light { get; } = new()
    {
        Background = "#F6F7FA", Text = "#16181D", TextSecondary = "#5E6675", Accent = "#2F6FEB",
        Track = "#E2E5EB", Border = "#D2D7DF", Hover = "#1F000000", Warning = "#C58408",
        Critical = "#D3343D", TaskbarText = "#16181D"
    };

    public required string Background { get; init; }
    public required string Text { get; init; }
    public required string TextSecondary { get; init; }
    public required string Accent { get; init; }
    public required string Track { get; init; }
    public required string Border { get; init; }
    public required string Hover { get; init; }
    public required string Warning { get; init; }
    public required string Critical { get; init; }
    /// <summary>Text on the taskbar, where the widget sits.</summary>
    public required string TaskbarText { get; init; }

    public static Color ParseColor(string value) => (Color)ColorConverter.ConvertFromString(value);
}

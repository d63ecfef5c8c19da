/*
 * Holds the whole saved configuration as a tree of settings sections, each created with its
 * defaults so that a new AppSettings never has a null section. The Metrics list starts empty and
 * is filled by CreateDefault with one MetricConfig per type in MetricCatalog.Visible.
 * EnabledMetricTypes and Find are lookups over that list. The enums and UpdateSpeedExtensions give
 * the values that the sections use, including the mapping from an update speed to a polling
 * interval.
 */
using Metric.Core.Monitoring;
using Metric.Services;

namespace Metric.Core.Configuration;

/// <summary>
/// The complete application configuration. Everything about Metric that can be changed lives here.
/// </summary>
public sealed class AppSettings
{
    public int SchemaVersion { get; set; } = 2;
    public GeneralSettings General { get; set; } = new();
    public AppearanceSettings Appearance { get; set; } = new();
    public WidgetSettings Widget { get; set; } = new();
    /// <summary>
    /// Starts empty in a plain new AppSettings, so Find returns null for every type until the list
    /// is populated, for example by CreateDefault.
    /// </summary>
    public List<MetricConfig> Metrics { get; set; } = new();
    public NotificationSettings Notifications { get; set; } = new();
    public NetworkSettings Network { get; set; } = new();

    /// <summary>
    /// Builds a set, so if several entries share a type, that type appears once and is included
    /// when any one of those entries is enabled.
    /// </summary>
    public HashSet<MetricType> EnabledMetricTypes() =>
        Metrics.Where(m => m.Enabled).Select(m => m.Type).ToHashSet();

    /// <summary>
    /// Returns the first entry with a matching type, so later duplicates are never seen, and
    /// returns null when no entry matches.
    /// </summary>
    public MetricConfig? Find(MetricType type) => Metrics.FirstOrDefault(m => m.Type == type);

    /// <summary>Builds a complete, sensible default configuration (taskbar preset layout).</summary>
    public static AppSettings CreateDefault()
    {
        var settings = new AppSettings();
        // Listed types start enabled and take their position in this array as their Order, so
        // CpuUsage gets 0 and NetworkUp gets 7.
        var defaultOrder = new[]
        {
            MetricType.CpuUsage, MetricType.GpuUsage, MetricType.MemoryUsed, MetricType.GpuVramUsed,
            MetricType.CpuTemperature, MetricType.GpuTemperature, MetricType.NetworkDown, MetricType.NetworkUp
        };
        // Counts every catalog entry, enabled or not, and sets the Order of disabled entries so
        // that they keep their catalog sequence.
        int order = 0;
        foreach (var type in MetricCatalog.Visible)
        {
            // IndexOf gives -1 for a catalog type that is not in the preset, and that type is then
            // created disabled.
            int presetIndex = Array.IndexOf(defaultOrder, type);
            bool enabled = presetIndex >= 0;
            // A disabled type gets 100 plus its catalog position, which places it after the preset
            // range of 0 to 7. For example, the fifth catalog type gets 104 if it is not in the
            // preset.
            settings.Metrics.Add(new MetricConfig
            {
                Type = type,
                Enabled = enabled,
                Order = enabled ? presetIndex : 100 + order,
                ShowLabel = true,
                ShowIcon = true,
                ShowGraph = false,
                ShowProgressBar = false,
                WarnThreshold = DefaultWarn(type),
                CriticalThreshold = DefaultCritical(type)
            });
            order++;
        }
        return settings;
    }

    /// <summary>
    /// Percentage types warn at 85 and temperatures in Celsius warn at 80 or 78. A null result
    /// leaves the metric with no warning threshold.
    /// </summary>
    private static double? DefaultWarn(MetricType type) => type switch
    {
        MetricType.CpuUsage or MetricType.GpuUsage or MetricType.MemoryUsage => 85,
        MetricType.CpuTemperature => 80,
        MetricType.GpuTemperature => 78,
        MetricType.StorageUsage => 85,
        _ => null
    };

    /// <summary>
    /// Each critical value is about ten points above the matching warning value, for example 85 and
    /// 95 for CPU usage. A null result means there is no critical threshold.
    /// </summary>
    private static double? DefaultCritical(MetricType type) => type switch
    {
        MetricType.CpuUsage or MetricType.GpuUsage or MetricType.MemoryUsage => 95,
        MetricType.CpuTemperature => 90,
        MetricType.GpuTemperature => 87,
        MetricType.StorageUsage => 95,
        _ => null
    };
}

public sealed class GeneralSettings
{
    public bool LaunchWithWindows { get; set; } = true;
    public UpdateSpeed UpdateSpeed { get; set; } = UpdateSpeed.Smooth;
    /// <summary>
    /// At the Smooth default of 500 ms per sample, 600 samples hold 300 seconds of history. At
    /// Realtime, 250 ms per sample, the same count holds only 150 seconds.
    /// </summary>
    public int HistoryLength { get; set; } = 600; // samples kept for graphs at the update rate
    public bool StartMinimizedToTray { get; set; } = true;
    public bool ShowWidget { get; set; } = true;
}

public sealed class AppearanceSettings
{
    public ThemeMode ThemeMode { get; set; } = ThemeMode.Dark;
    public string FontFamily { get; set; } = "Segoe UI Variable Text";
    public double FontSize { get; set; } = 12;
    public FontWeightOption FontWeight { get; set; } = FontWeightOption.SemiBold;
    public bool ShowIcons { get; set; } = true;
    public IconStyle IconStyle { get; set; } = IconStyle.Line;
    public double ItemSpacing { get; set; } = 12;           // gap BETWEEN metric groups (user controlled)
    public double Padding { get; set; } = 6;
    public double GraphWidth { get; set; } = 46;
    public double GraphHeight { get; set; } = 16;
    public double ProgressBarThickness { get; set; } = 3;
    public bool EnableAnimations { get; set; } = true;
    public double AnimationSpeed { get; set; } = 1.0;
    public bool SmoothNumbers { get; set; } = true;
    public bool SmoothMovement { get; set; } = true;
}

public sealed class WidgetSettings
{
    public bool AlwaysOnTop { get; set; } = true;
    public bool OverlayMode { get; set; } = true;             // sticks to the taskbar
    public WidgetPosition Position { get; set; } = WidgetPosition.Taskbar;
    public bool FreeMove { get; set; } = false;
    public double FreeX { get; set; }
    public double FreeY { get; set; }
    public double Scale { get; set; } = 1.0;
    public bool Locked { get; set; } = false;
    public bool ClickToOpenPanel { get; set; } = true;
    public WidgetLayout Layout { get; set; } = WidgetLayout.Horizontal;
}

public sealed class NotificationSettings
{
    public bool Enabled { get; set; } = true;
    public bool HighCpu { get; set; } = true;
    public bool HighGpu { get; set; } = true;
    public bool HighTemperature { get; set; } = true;
    public bool LowMemory { get; set; } = true;
    public bool NetworkDisconnected { get; set; } = false;
    public bool DiskAlmostFull { get; set; } = true;
    /// <summary>Seconds to wait before the same alert can fire again.</summary>
    public int CooldownSeconds { get; set; } = 120;
}

public sealed class NetworkSettings
{
    public string? PreferredAdapter { get; set; }             // adapter name / id
    public bool EnablePing { get; set; } = true;
    public string PingHost { get; set; } = "1.1.1.1";
    public int PingIntervalSeconds { get; set; } = 5;
}

public enum WidgetPosition { Taskbar, TopLeft, TopCenter, TopRight, CenterLeft, Center, CenterRight, BottomLeft, BottomCenter, BottomRight }
public enum WidgetLayout { Horizontal, Vertical }
public enum ThemeMode { Dark, Light }
public enum IconStyle { None, Line, Filled }
public enum FontWeightOption { Thin, Light, Regular, SemiBold, Bold }
public enum UpdateSpeed { Battery, Balanced, Smooth, Realtime }

/// <summary>Which screen edge the widget is docked to and how it should be sized.</summary>
public enum TaskbarEdge { Bottom, Top, Left, Right }

public static class UpdateSpeedExtensions
{
    /// <summary>Polling interval for each UpdateSpeed preset.</summary>
    public static int ToMilliseconds(this UpdateSpeed speed) => speed switch
    {
        UpdateSpeed.Battery => 2000,
        UpdateSpeed.Balanced => 1000,
        UpdateSpeed.Smooth => 500,
        UpdateSpeed.Realtime => 250,
        _ => 500
    };
}

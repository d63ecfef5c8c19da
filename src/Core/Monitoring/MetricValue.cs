namespace Metric.Core.Monitoring;

/// <summary>
/// One reading of one metric. <paramref name="Display"/> carries ready-made text (a time, a status)
/// that is shown as it is instead of the formatted number.
/// </summary>
public readonly record struct MetricValue(MetricType Type, double Raw, string? Display = null, bool Available = true)
{
    private static readonly string[] s_byteUnits = ["B", "KB", "MB", "GB", "TB"];

    public static MetricValue Unavailable(MetricType type) => new(type, double.NaN, null, Available: false);

    /// <summary>0..1 for percent metrics; NaN for every other unit.</summary>
    public double Fraction => Type.Unit() == MetricUnit.Percent ? Math.Clamp(Raw / 100.0, 0, 1) : double.NaN;

    /// <summary>The reading as the widget and the panel show it, in the metric's unit.</summary>
    public string Format()
    {
        if (Display != null) return Display;
        if (!Available) return "—";
        return Type.Unit() switch
        {
            MetricUnit.Percent => $"{Raw:0}%",
            MetricUnit.Celsius => $"{Raw:0}°C",
            MetricUnit.Watts => $"{Raw:0} W",
            MetricUnit.Gigahertz => $"{Raw / 1000.0:0.00} GHz",   // sensors deliver clocks in MHz
            MetricUnit.Megahertz => $"{Raw:0} MHz",
            MetricUnit.Bytes => FormatBytes(Raw),
            MetricUnit.BytesPerSecond => FormatBytes(Raw) + "/s",
            MetricUnit.Milliseconds => $"{Raw:0} ms",
            _ => $"{Raw:0}"
        };
    }

    private static string FormatBytes(double bytes)
    {
        int unit = 0;
        while (bytes >= 1024 && unit < s_byteUnits.Length - 1)
        {
            bytes /= 1024;
            unit++;
        }
        return unit == 0 ? $"{bytes:0} B" : $"{bytes:0.0} {s_byteUnits[unit]}";
    }
}

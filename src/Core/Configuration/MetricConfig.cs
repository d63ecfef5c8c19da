/*
 * Holds the display and threshold options for one metric type, one entry per type in
 * AppSettings.Metrics. Order sets the position of the metric, and null thresholds mean there is no
 * warning or critical level.
 */
using Metric.Core.Monitoring;

namespace Metric.Core.Configuration;

/// <summary>
/// Per-metric display & threshold configuration. Stored inside AppSettings.
/// </summary>
public sealed class MetricConfig
{
    public MetricType Type { get; set; }
    public bool Enabled { get; set; } = false;
    public int Order { get; set; } = 0;
    public bool ShowLabel { get; set; } = true;
    public bool ShowIcon { get; set; } = true;
    public bool ShowGraph { get; set; } = false;
    public bool ShowProgressBar { get; set; } = false;
    /// <summary>Per-metric width scale within the widget (1.0 = normal).</summary>
    public double SizeScale { get; set; } = 1.0;
    public string? CustomLabel { get; set; }
    public string? CustomColor { get; set; }

    public double? WarnThreshold { get; set; }
    public double? CriticalThreshold { get; set; }

    /// <summary>
    /// MemberwiseClone makes a shallow copy. Every field is a value type, a nullable value type or
    /// a string, so changing the copy leaves the original unchanged.
    /// </summary>
    public MetricConfig Clone() => (MetricConfig)MemberwiseClone();
}

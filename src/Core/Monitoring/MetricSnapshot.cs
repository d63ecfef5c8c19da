namespace Metric.Core.Monitoring;

/// <summary>Everything one sampling tick read, handed from the monitor to the UI.</summary>
public sealed class MetricSnapshot(IReadOnlyDictionary<MetricType, MetricValue> values,
    IReadOnlyList<double> perCoreUsage, HardwareInfo hardware)
{
    /// <summary>The reading of <paramref name="type"/>; unavailable when it was not sampled.</summary>
    public MetricValue this[MetricType type] =>
        values.TryGetValue(type, out var value) ? value : MetricValue.Unavailable(type);

    public IReadOnlyList<double> PerCoreUsage => perCoreUsage;
    public HardwareInfo Hardware => hardware;
}

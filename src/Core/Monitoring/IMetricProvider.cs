namespace Metric.Core.Monitoring;

/// <summary>
/// Contract implemented by every metric provider.
/// A provider returns whatever subset it can actually read in its Sample() output dictionary.
/// </summary>
public interface IMetricProvider : IDisposable
{
    /// <summary>Metrics this provider is capable of supplying.</summary>
    IReadOnlyCollection<MetricType> Supported { get; }

    /// <summary>Called so the provider can discover hardware it can read.</summary>
    void Initialize(HardwareInfo hardware);

    /// <summary>
    /// Polled every sampling tick. <paramref name="requested"/> contains the metrics that are
    /// wanted right now.
    /// </summary>
    void Sample(IReadOnlySet<MetricType> requested, TimeSpan interval, IDictionary<MetricType, MetricValue> output);
}

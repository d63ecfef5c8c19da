/*
 * Lets tests write a MetricSnapshot inline from a few readings.
 */
using Metric.Core.Monitoring;

namespace Metric.Tests;

/// <summary>Builds snapshots from (metric, reading) pairs.</summary>
internal static class Snapshots
{
    /// <summary>
    /// Each pair becomes a MetricValue keyed by its type. A repeated type makes ToDictionary throw.
    /// </summary>
    public static MetricSnapshot Of(params (MetricType Type, double Raw)[] readings) =>
        new(readings.ToDictionary(r => r.Type, r => new MetricValue(r.Type, r.Raw)), [], HardwareInfo.Empty);
}

/*
 * Checks that MetricHistory wraps around and that MetricSnapshot reports unavailable for a metric
 * it does not hold.
 */
using Metric.Core.Monitoring;

namespace Metric.Tests;

public class MonitoringModelTests
{
    [Fact]
    public void History_wraps_and_copies_the_newest_samples_oldest_first()
    {
        var history = new MetricHistory(4);
        // Six adds into a capacity of 4 overwrite 1 and 2, leaving _next at 6 % 4 = 2.
        for (int i = 1; i <= 6; i++) history.Add(i);

        var all = new double[8];
        Assert.Equal(4, history.CopyTo(all));
        Assert.Equal(new double[] { 3, 4, 5, 6 }, all[..4]);

        var shorter = new double[2];
        // Here n = 2 and start = 2 - 2 + 4 = 4, so the reads hit indexes 0 and 1, which hold 5 and
        // 6.
        Assert.Equal(2, history.CopyTo(shorter));
        Assert.Equal(new double[] { 5, 6 }, shorter);
    }

    [Fact]
    public void Snapshot_reports_a_metric_not_sampled_as_unavailable()
    {
        var snapshot = new MetricSnapshot(
            new Dictionary<MetricType, MetricValue> { [MetricType.CpuUsage] = new(MetricType.CpuUsage, 12) },
            [], HardwareInfo.Empty);

        Assert.Equal(12, snapshot[MetricType.CpuUsage].Raw);
        // GpuUsage is not in the dictionary, so the indexer returns MetricValue.Unavailable.
        Assert.False(snapshot[MetricType.GpuUsage].Available);
    }
}

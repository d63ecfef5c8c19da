/*
 * Tests the aggregate health evaluation of a snapshot: its 0–100 score, its overall rating and its
 * per-subsystem details. The cases are an idle machine, a saturated and hot one, and a moderate
 * mix.
 */
using Metric.Core.Monitoring;
using static Metric.Tests.Snapshots;

namespace Metric.Tests;

public class PerformanceScoreTests
{
    [Fact]
    public void Idle_machine_is_excellent_and_unread_subsystems_are_left_out()
    {
        var (score, rating, details) = PerformanceScore.Evaluate(Of((MetricType.CpuUsage, 10), (MetricType.MemoryUsage, 40)));

        Assert.Equal(100, score);
        Assert.Equal(HealthRating.Excellent, rating);
        // Only CPU and memory readings are supplied, so only those two detail entries appear, in
        // that order.
        Assert.Equal(new[] { "CPU", "Memory" }, details.Select(d => d.Name));
    }

    [Fact]
    public void Saturated_and_hot_machine_is_poor()
    {
        var (score, rating, details) = PerformanceScore.Evaluate(Of(
            (MetricType.CpuUsage, 100), (MetricType.CpuTemperature, 98),
            (MetricType.MemoryUsage, 97), (MetricType.StorageUsage, 99)));

        Assert.True(score < 50, $"score {score}");
        Assert.Equal(HealthRating.Poor, rating);
        Assert.Contains(details, d => d.Name == "Cooling" && d.Rating == HealthRating.Poor && d.Detail == "Peak 98°C");
    }

    [Fact]
    public void Moderate_load_lands_between()
    {
        // CPU 0.6*70 + 0.4*100 = 82 (Good); memory at 82.5% scores 70 (Good); weighted 76.7.
        var (score, rating, _) = PerformanceScore.Evaluate(Of((MetricType.CpuUsage, 80), (MetricType.MemoryUsage, 82.5)));

        // The weighted value is rounded to the nearest whole number for the reported score.
        Assert.Equal(77, score);
        Assert.Equal(HealthRating.Good, rating);
    }
}

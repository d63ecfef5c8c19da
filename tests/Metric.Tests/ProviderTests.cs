/*
 * Runs the network and system providers against the live machine. Each test calls Sample with a
 * set of requested metric types and an interval, which fills a dictionary that the test then
 * reads. The network tests depend on state the provider keeps between calls: a counter baseline
 * for throughput, and a ping result that may only appear after several samples.
 */
using System.Text.RegularExpressions;
using Metric.Core.Monitoring;
using Metric.Core.Monitoring.Providers;

namespace Metric.Tests;

public class ProviderTests
{
    private static readonly HashSet<MetricType> s_network = [MetricType.NetworkDown, MetricType.NetworkUp];

    [Fact]
    public void Network_first_sample_is_a_zero_baseline_then_rates_follow()
    {
        using var provider = new NetworkProvider();
        var output = new Dictionary<MetricType, MetricValue>();

        // The first call has no earlier counters to compare against, so both rates come out as
        // zero.
        provider.Sample(s_network, TimeSpan.FromSeconds(1), output);
        Assert.Equal(0, output[MetricType.NetworkDown].Raw);
        Assert.Equal(0, output[MetricType.NetworkUp].Raw);

        // The second call has a baseline, so a real, non-negative rate is expected.
        provider.Sample(s_network, TimeSpan.FromSeconds(1), output);
        Assert.True(output[MetricType.NetworkDown].Available);
        Assert.True(output[MetricType.NetworkDown].Raw >= 0);
    }

    [Fact]
    public async Task Ping_goes_to_the_configured_host()
    {
        using var provider = new NetworkProvider();
        // Pinging loopback means the test does not need an outside network.
        provider.Configure("127.0.0.1", 1);
        var output = new Dictionary<MetricType, MetricValue>();
        var requested = new HashSet<MetricType> { MetricType.NetworkPing };

        // The loop polls up to 50 times with 100 ms pauses, about five seconds in total. It stops
        // as soon as an available ping value shows up.
        for (int i = 0; i < 50 && !(output.TryGetValue(MetricType.NetworkPing, out var v) && v.Available); i++)
        {
            provider.Sample(requested, TimeSpan.FromSeconds(1), output);
            await Task.Delay(100);
        }

        Assert.True(output[MetricType.NetworkPing].Available);
        Assert.InRange(output[MetricType.NetworkPing].Raw, 0, 1500);
    }

    [Fact]
    public void System_reports_clock_uptime_and_threads()
    {
        using var provider = new SystemProvider();
        provider.Initialize(HardwareInfo.Empty);
        var output = new Dictionary<MetricType, MetricValue>();
        // The clock is read before sampling, and either that minute or the current one is
        // accepted. This way a minute rollover during the call does not fail the test.
        string before = DateTime.Now.ToString("HH:mm");

        provider.Sample(new HashSet<MetricType> { MetricType.Clock, MetricType.Uptime, MetricType.CpuThreads }, TimeSpan.FromSeconds(1), output);

        Assert.Contains(output[MetricType.Clock].Format(), new[] { before, DateTime.Now.ToString("HH:mm") });
        // Minutes are always present, and hours and days are prefixed only when needed, e.g. "42m"
        // or "2d 3h 15m".
        Assert.Matches(new Regex(@"^((\d+d )?\d+h )?\d+m$"), output[MetricType.Uptime].Format());
        Assert.Equal(Environment.ProcessorCount, output[MetricType.CpuThreads].Raw);
        // CpuUsage was not requested, so the provider must not write it.
        Assert.False(output.ContainsKey(MetricType.CpuUsage));
    }
}

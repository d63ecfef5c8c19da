using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Metric.Services;

namespace Metric.Core.Monitoring.Providers;

/// <summary>
/// Network throughput from per-interface byte counters. This sums all operational
/// adapters by default, or pins one by name.
/// </summary>
public sealed class NetworkProvider : IMetricProvider
{
    public IReadOnlyCollection<MetricType> Supported { get; } = new[]
    {
        MetricType.NetworkDown, MetricType.NetworkUp, MetricType.NetworkPing,
    };

    /// <summary>
    /// When set, only this adapter (by NetworkInterface.Name) is counted.
    /// Null/empty sums every operational adapter. Runtime-swappable.
    /// </summary>
    public string? PreferredAdapter { get; set; }

    private long _lastRx;
    private long _lastTx;
    private bool _primed;
    /// <summary>
    /// Fingerprint of the adapter Ids summed last time, compared to spot a changed set.
    /// </summary>
    private string _adapterSet = string.Empty;

    private readonly Ping _ping = new();
    private string _pingHost = "1.1.1.1";
    private double _lastPingMs = double.NaN;
    private DateTime _lastPingAt = DateTime.MinValue;
    /// <summary>
    /// Volatile because the ping continuation clears it from a thread-pool thread.
    /// </summary>
    private volatile bool _pingInFlight;
    private TimeSpan _pingInterval = TimeSpan.FromSeconds(5);

    public void Initialize(HardwareInfo hardware) { }

    public void Sample(IReadOnlySet<MetricType> requested, TimeSpan interval, IDictionary<MetricType, MetricValue> output)
    {
        if (requested.Contains(MetricType.NetworkDown) || requested.Contains(MetricType.NetworkUp))
            SampleThroughput(requested, interval, output);

        if (requested.Contains(MetricType.NetworkPing))
            SamplePing(output);
    }

    private void SampleThroughput(IReadOnlySet<MetricType> requested, TimeSpan interval, IDictionary<MetricType, MetricValue> output)
    {
        long rx = 0, tx = 0;
        string adapterSet = string.Empty;

        try
        {
            var adapters = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel);

            if (!string.IsNullOrWhiteSpace(PreferredAdapter))
                adapters = adapters.Where(n => n.Name == PreferredAdapter);

            foreach (var nic in adapters)
            {
                var stats = nic.GetIPStatistics();
                // Ids join in enumeration order, so a reordered list also counts as a new set and
                // forces a new baseline.
                adapterSet += nic.Id + ";";
                rx += stats.BytesReceived;
                tx += stats.BytesSent;
            }
        }
        catch (Exception ex)
        {
            Log.Debug($"Network sample failed: {ex.Message}");
            // Both entries are written even if only one was requested. The baseline is left
            // untouched.
            output[MetricType.NetworkDown] = MetricValue.Unavailable(MetricType.NetworkDown);
            output[MetricType.NetworkUp] = MetricValue.Unavailable(MetricType.NetworkUp);
            return;
        }

        // The 1 ms floor avoids dividing by zero. For example, 5,000,000 new bytes over 2 s gives
        // 2,500,000 bytes/s.
        double seconds = Math.Max(interval.TotalSeconds, 0.001);
        // Another set of adapters (one came up, or the preferred one was switched) starts a new baseline.
        if (_primed && adapterSet == _adapterSet)
        {
            // Link counters are monotonic; a negative delta means the adapter set
            // changed mid-flight (cable, wake from sleep) — clamp rather than spike.
            double down = Math.Max(0, (rx - _lastRx) / seconds);
            double up = Math.Max(0, (tx - _lastTx) / seconds);

            if (requested.Contains(MetricType.NetworkDown))
                output[MetricType.NetworkDown] = new MetricValue(MetricType.NetworkDown, down, Available: true);
            if (requested.Contains(MetricType.NetworkUp))
                output[MetricType.NetworkUp] = new MetricValue(MetricType.NetworkUp, up, Available: true);
        }
        else
        {
            // The first sample on an adapter set only establishes the baseline.
            if (requested.Contains(MetricType.NetworkDown))
                output[MetricType.NetworkDown] = new MetricValue(MetricType.NetworkDown, 0, Available: true);
            if (requested.Contains(MetricType.NetworkUp))
                output[MetricType.NetworkUp] = new MetricValue(MetricType.NetworkUp, 0, Available: true);
        }

        // The baseline moves forward after every successful read, including the baseline-only
        // pass.
        _lastRx = rx;
        _lastTx = tx;
        _adapterSet = adapterSet;
        _primed = true;
    }

    /// <summary>
    /// Ping is fired off-thread at a low fixed cadence and the last result is reused —
    /// a blocking ICMP round-trip must never stall the sample loop.
    /// </summary>
    private void SamplePing(IDictionary<MetricType, MetricValue> output)
    {
        // At most one ping is outstanding. The cadence is measured from send to send, because
        // _lastPingAt is stamped before the reply arrives.
        if (!_pingInFlight && DateTime.UtcNow - _lastPingAt > _pingInterval)
        {
            _pingInFlight = true;
            _lastPingAt = DateTime.UtcNow;

            // 1500 ms timeout; the task is not awaited, and the result lands in _lastPingMs.
            _ = _ping.SendPingAsync(_pingHost, 1500)
                .ContinueWith(t =>
                {
                    try
                    {
                        // Any non-success status or fault stores NaN, which reports the metric as
                        // unavailable until a later ping succeeds.
                        _lastPingMs = t is { IsCompletedSuccessfully: true, Result.Status: System.Net.NetworkInformation.IPStatus.Success }
                            ? t.Result.RoundtripTime
                            : double.NaN;
                    }
                    catch { _lastPingMs = double.NaN; }
                    finally { _pingInFlight = false; }
                }, TaskScheduler.Default);
        }

        // This reports the previous ping's result, so the first calls after start read
        // unavailable.
        output[MetricType.NetworkPing] = double.IsNaN(_lastPingMs)
            ? MetricValue.Unavailable(MetricType.NetworkPing)
            : new MetricValue(MetricType.NetworkPing, _lastPingMs, Available: true);
    }

    /// <summary>Host and cadence changes take effect live.</summary>
    public void Configure(string? pingHost, int pingIntervalSeconds)
    {
        // A blank host keeps the current one.
        if (!string.IsNullOrWhiteSpace(pingHost)) _pingHost = pingHost;
        // Intervals below 1 s, including 0 and negatives, become 1 s.
        _pingInterval = TimeSpan.FromSeconds(Math.Max(1, pingIntervalSeconds));
    }

    /// <summary>Adapter names, excluding loopback.</summary>
    public static IReadOnlyList<string> AvailableAdapters()
    {
        try
        {
            // Unlike throughput, this list includes adapters that are down and tunnel adapters.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.Name)
                .ToList();
        }
        catch { return Array.Empty<string>(); }
    }

    public void Dispose() => _ping.Dispose();
}

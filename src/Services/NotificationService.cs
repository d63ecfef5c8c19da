using System.Net.NetworkInformation;
using Metric.Core.Configuration;
using Metric.Core.Monitoring;

namespace Metric.Services;

/// <summary>
/// Turns snapshots into alerts, per the Notifications settings: a reading held at or above its
/// metric's critical threshold for <see cref="SustainFor"/>, or no network adapter up. The same
/// kind of alert fires again only after the cooldown.
/// </summary>
public sealed class NotificationService
{
    public static readonly TimeSpan SustainFor = TimeSpan.FromSeconds(10);

    private readonly AppSettings _settings;
    private readonly Dictionary<MetricType, DateTime> _highSince = new();
    private readonly Dictionary<string, DateTime> _lastFired = new();

    public NotificationService(AppSettings settings) => _settings = settings;

    /// <summary>The alert messages that <paramref name="snapshot"/>, read at <paramref name="now"/>, raises.</summary>
    public List<string> Check(MetricSnapshot snapshot, DateTime now)
    {
        var n = _settings.Notifications;
        (string Kind, MetricType Type, bool On)[] rules =
        [
            (nameof(n.HighCpu), MetricType.CpuUsage, n.HighCpu),
            (nameof(n.HighGpu), MetricType.GpuUsage, n.HighGpu),
            (nameof(n.HighTemperature), MetricType.CpuTemperature, n.HighTemperature),
            (nameof(n.HighTemperature), MetricType.GpuTemperature, n.HighTemperature),
            (nameof(n.LowMemory), MetricType.MemoryUsage, n.LowMemory),
            (nameof(n.DiskAlmostFull), MetricType.StorageUsage, n.DiskAlmostFull),
        ];

        var alerts = new List<string>();
        foreach (var (kind, type, on) in rules)
        {
            var value = snapshot[type];
            if (!n.Enabled || !on || !value.Available || !(value.Raw >= _settings.Find(type)?.CriticalThreshold))
            {
                _highSince.Remove(type);
                continue;
            }
            _highSince.TryAdd(type, now);
            if (now - _highSince[type] >= SustainFor && TryFire(kind, now))
                alerts.Add($"{type.DisplayName()} {value.Format()}");
        }

        if (n.Enabled && n.NetworkDisconnected && !NetworkInterface.GetIsNetworkAvailable()
            && TryFire(nameof(n.NetworkDisconnected), now))
            alerts.Add("Network disconnected");

        return alerts;
    }

    private bool TryFire(string kind, DateTime now)
    {
        if (_lastFired.TryGetValue(kind, out var last) && now - last < TimeSpan.FromSeconds(_settings.Notifications.CooldownSeconds))
            return false;
        _lastFired[kind] = now;
        return true;
    }
}

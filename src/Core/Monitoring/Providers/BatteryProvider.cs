/*
 * Reports battery charge, power source, remaining time and health from the Win32 power status. The
 * status is read fresh on each Sample, and only requested types are written to output. Initialize
 * records whether the hardware identity reported a battery. If it did not, or the live status now
 * says there is none, every requested battery type is marked unavailable.
 */
using System.Windows.Forms;

namespace Metric.Core.Monitoring.Providers;

/// <summary>Battery percentage, charging status, and estimated remaining time via Win32 power status.</summary>
public sealed class BatteryProvider : IMetricProvider
{
    /// <summary>
    /// Copied from the identity at Initialize; stays false if Initialize is never called.
    /// </summary>
    private bool _hasBattery;

    private static readonly MetricType[] s_supported =
    [
        MetricType.BatteryPercent, MetricType.BatteryStatus, MetricType.BatteryRemaining, MetricType.BatteryHealth
    ];

    public IReadOnlyCollection<MetricType> Supported => s_supported;

    public void Initialize(HardwareInfo hardware)
    {
        _hasBattery = hardware.HasBattery;
    }

    public void Sample(IReadOnlySet<MetricType> requested, TimeSpan interval, IDictionary<MetricType, MetricValue> output)
    {
        var power = SystemInformation.PowerStatus;
        bool battery = _hasBattery && !power.BatteryChargeStatus.HasFlag(BatteryChargeStatus.NoSystemBattery);
        if (!battery)
        {
            foreach (var t in s_supported)
                if (requested.Contains(t)) output[t] = MetricValue.Unavailable(t);
            return;
        }

        if (requested.Contains(MetricType.BatteryPercent))
        {
            // Scaled to a percentage, so 0.57 becomes 57. Values outside 0..1 are reported
            // unavailable.
            float p = power.BatteryLifePercent;   // 0..1, or <0 when unknown
            if (p >= 0 && p <= 1)
                output[MetricType.BatteryPercent] = new MetricValue(MetricType.BatteryPercent, p * 100.0);
            else
                output[MetricType.BatteryPercent] = MetricValue.Unavailable(MetricType.BatteryPercent);
        }

        if (requested.Contains(MetricType.BatteryStatus))
        {
            bool ac = power.PowerLineStatus == PowerLineStatus.Online;
            bool charging = power.BatteryChargeStatus.HasFlag(BatteryChargeStatus.Charging);
            string label = charging ? "Charging" : ac ? "Plugged In" : "On Battery";
            // Raw is 1 whenever on AC, including while charging; the label checks Charging before
            // Plugged In.
            output[MetricType.BatteryStatus] = new MetricValue(MetricType.BatteryStatus, ac ? 1 : 0, label);
        }

        if (requested.Contains(MetricType.BatteryRemaining))
        {
            int secs = power.BatteryLifeRemaining;
            // Reported only when a positive estimate exists and the machine is off AC. For
            // example, 5400 s gives raw 5,400,000 ms and "1h 30m".
            if (secs > 0 && power.PowerLineStatus != PowerLineStatus.Online)
            {
                // TotalHours is truncated rather than wrapped, so 90000 s reads "25h 0m".
                var span = TimeSpan.FromSeconds(secs);
                output[MetricType.BatteryRemaining] = new MetricValue(MetricType.BatteryRemaining,
                    span.TotalMilliseconds, $"{(int)span.TotalHours}h {span.Minutes}m");
            }
            else
            {
                output[MetricType.BatteryRemaining] = MetricValue.Unavailable(MetricType.BatteryRemaining);
            }
        }

        if (requested.Contains(MetricType.BatteryHealth))
        {
            // Battery health is not measured; it's reported unavailable rather than fabricated.
            output[MetricType.BatteryHealth] = MetricValue.Unavailable(MetricType.BatteryHealth);
        }
    }

    public void Dispose() { }
}

/*
 * Tests the alert service by passing each snapshot with an explicit timestamp, so timing follows
 * the given clock and not wall time. Each test builds a fresh service from default settings and
 * checks which alert texts Check returns across a sequence of readings. The tests cover the hold
 * time before an alert fires, the restart after a dip, the cooldown between repeats, and the two
 * switches that silence alerts.
 */
using Metric.Core.Configuration;
using Metric.Core.Monitoring;
using Metric.Services;
using static Metric.Tests.Snapshots;

namespace Metric.Tests;

public class NotificationServiceTests
{
    private static readonly DateTime s_t0 = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// 97% is above the default CPU critical threshold of 95 that SettingsTests asserts.
    /// </summary>
    private static readonly MetricSnapshot s_hotCpu = Of((MetricType.CpuUsage, 97));

    [Fact]
    public void Reading_held_at_the_critical_threshold_fires_once_ten_seconds_are_up()
    {
        var alerts = new NotificationService(AppSettings.CreateDefault());

        Assert.Empty(alerts.Check(s_hotCpu, s_t0));
        // At 9.9 seconds the reading has not yet been held for the full 10 seconds from the first
        // hot sample.
        Assert.Empty(alerts.Check(s_hotCpu, s_t0.AddSeconds(9.9)));
        Assert.Equal(["CPU Usage 97%"], alerts.Check(s_hotCpu, s_t0.AddSeconds(10)));
    }

    [Fact]
    public void Dip_below_the_threshold_restarts_the_wait()
    {
        var alerts = new NotificationService(AppSettings.CreateDefault());

        alerts.Check(s_hotCpu, s_t0);
        // The 50% reading falls below the threshold, so the wait restarts at the next hot sample
        // at 11s. That sample can only fire at 11 + 10 = 21s.
        alerts.Check(Of((MetricType.CpuUsage, 50)), s_t0.AddSeconds(5));
        Assert.Empty(alerts.Check(s_hotCpu, s_t0.AddSeconds(11)));
        Assert.Single(alerts.Check(s_hotCpu, s_t0.AddSeconds(21)));
    }

    [Fact]
    public void Cooldown_holds_back_a_repeat_of_the_same_kind()
    {
        var settings = AppSettings.CreateDefault();
        var alerts = new NotificationService(settings);
        var hot = Of((MetricType.CpuTemperature, 95), (MetricType.GpuTemperature, 95));

        alerts.Check(hot, s_t0);
        Assert.Single(alerts.Check(hot, s_t0.AddSeconds(10)));   // CPU and GPU temperature are one kind
        // The first alert fired at 10s. One second before 10 + cooldown the repeat is still held
        // back, and at exactly 10 + cooldown it is let through.
        Assert.Empty(alerts.Check(hot, s_t0.AddSeconds(10 + settings.Notifications.CooldownSeconds - 1)));
        Assert.Single(alerts.Check(hot, s_t0.AddSeconds(10 + settings.Notifications.CooldownSeconds)));
    }

    [Fact]
    public void Master_switch_and_the_kinds_toggle_each_silence_it()
    {
        // The same scenario runs twice, once with notifications off entirely and once with only
        // HighCpu off. 30 seconds is well past the hold time, so any silence comes from the
        // switch.
        foreach (Action<NotificationSettings> off in new Action<NotificationSettings>[] { n => n.Enabled = false, n => n.HighCpu = false })
        {
            var settings = AppSettings.CreateDefault();
            off(settings.Notifications);
            var alerts = new NotificationService(settings);

            alerts.Check(s_hotCpu, s_t0);
            Assert.Empty(alerts.Check(s_hotCpu, s_t0.AddSeconds(30)));
        }
    }
}

/*
 * Tests settings persistence and defaults. Each test instance gets its own temporary directory,
 * which Dispose removes, so tests never share a settings.json. The cases are a save-and-reload
 * round trip through two separate service instances, the fallback to defaults when the file is
 * absent or corrupt, and the default preset's metric layout.
 */
using Metric.Core.Configuration;
using Metric.Core.Monitoring;

namespace Metric.Tests;

public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// Only the path is built here. The missing-file test relies on the folder not existing yet.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "metric-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The check is needed because a test may never create the directory.
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public void Update_saves_and_a_new_service_loads_it_back()
    {
        new SettingsService(_dir).Update(s =>
        {
            s.Appearance.ThemeMode = ThemeMode.Light;
            s.Find(MetricType.GpuUsage)!.Enabled = false;
        });

        // The enum is written as its quoted name, not as a number.
        Assert.Contains("\"Light\"", File.ReadAllText(Path.Combine(_dir, "settings.json")));
        // A second service has to read from disk, which proves the save happened and the value did
        // not just stay in memory.
        var loaded = new SettingsService(_dir).Current;
        Assert.Equal(ThemeMode.Light, loaded.Appearance.ThemeMode);
        Assert.False(loaded.Find(MetricType.GpuUsage)!.Enabled);
    }

    [Fact]
    public void Missing_or_unreadable_file_gives_the_defaults()
    {
        // The default metric list has one entry per visible catalog metric.
        Assert.Equal(MetricCatalog.Visible.Count, new SettingsService(_dir).Current.Metrics.Count);

        Directory.CreateDirectory(_dir);
        File.WriteAllText(Path.Combine(_dir, "settings.json"), "{ not json");
        Assert.Equal(MetricCatalog.Visible.Count, new SettingsService(_dir).Current.Metrics.Count);
    }

    [Fact]
    public void Default_preset_enables_the_taskbar_layout_in_order_with_thresholds()
    {
        var settings = AppSettings.CreateDefault();

        var enabled = settings.Metrics.Where(m => m.Enabled).OrderBy(m => m.Order).Select(m => m.Type);
        Assert.Equal(new[]
        {
            MetricType.CpuUsage, MetricType.GpuUsage, MetricType.MemoryUsed, MetricType.GpuVramUsed,
            MetricType.CpuTemperature, MetricType.GpuTemperature, MetricType.NetworkDown, MetricType.NetworkUp
        }, enabled);
        Assert.Equal(95, settings.Find(MetricType.CpuUsage)!.CriticalThreshold);
        Assert.Null(settings.Find(MetricType.NetworkDown)!.CriticalThreshold);
        // Disabled metrics are ordered from 100 upward, which keeps them after all enabled ones.
        Assert.True(settings.Metrics.Where(m => !m.Enabled).All(m => m.Order >= 100));
    }
}

/*
 * Reports disk throughput, disk busy time, system-drive fill level and a coarse drive-presence
 * status. Initialize resolves the system drive and creates three PhysicalDisk counters on the
 * "_Total" instance. Sample then reads only the requested metrics, each through a helper that
 * turns a missing counter or any exception into an unavailable value. Throughput and activity come
 * from the counters, while usage and health query DriveInfo on every call.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using Metric.Services;

namespace Metric.Core.Monitoring.Providers;

/// <summary>
/// Storage figures from the Windows disk performance counters (read/write throughput,
/// active time) and drive capacity. The counter instance "_Total" aggregates every
/// physical disk, so multi-drive systems read correctly.
/// </summary>
public sealed class StorageProvider : IMetricProvider
{
    public IReadOnlyCollection<MetricType> Supported { get; } = new[]
    {
        MetricType.StorageRead, MetricType.StorageWrite, MetricType.StorageUsage,
        MetricType.StorageActivity, MetricType.StorageHealth,
    };

    /// <summary>
    /// Each counter stays null if construction failed before reaching it, and Read then reports
    /// that metric as unavailable instead of throwing.
    /// </summary>
    private PerformanceCounter? _readCounter;
    private PerformanceCounter? _writeCounter;
    private PerformanceCounter? _activeCounter;
    private string _systemDrive = "C:\\";

    public void Initialize(HardwareInfo hardware)
    {
        // GetPathRoot reduces the system directory to its drive root, for example
        // C:\Windows\system32 to C:\; the fallback covers a null result.
        _systemDrive = Path.GetPathRoot(System.Environment.SystemDirectory) ?? "C:\\";

        try
        {
            _readCounter = new PerformanceCounter("PhysicalDisk", "Disk Read Bytes/sec", "_Total", readOnly: true);
            _writeCounter = new PerformanceCounter("PhysicalDisk", "Disk Write Bytes/sec", "_Total", readOnly: true);
            _activeCounter = new PerformanceCounter("PhysicalDisk", "% Disk Time", "_Total", readOnly: true);

            // Rate counters need one warm-up read.
            _readCounter.NextValue();
            _writeCounter.NextValue();
            _activeCounter.NextValue();
        }
        catch (System.Exception ex)
        {
            // Counters created before the failure stay assigned and keep working; only the ones
            // after it remain null.
            Log.Warn($"Disk performance counters unavailable: {ex.Message}");
        }
    }

    public void Sample(IReadOnlySet<MetricType> requested, System.TimeSpan interval, IDictionary<MetricType, MetricValue> output)
    {
        if (requested.Contains(MetricType.StorageRead))
            output[MetricType.StorageRead] = Read(_readCounter, MetricType.StorageRead);

        if (requested.Contains(MetricType.StorageWrite))
            output[MetricType.StorageWrite] = Read(_writeCounter, MetricType.StorageWrite);

        if (requested.Contains(MetricType.StorageActivity))
        {
            var active = Read(_activeCounter, MetricType.StorageActivity);
            // Activity is clamped to 0–100 so the percentage never leaves its range; an
            // unavailable reading passes through unchanged.
            output[MetricType.StorageActivity] = active.Available
                ? new MetricValue(MetricType.StorageActivity, System.Math.Clamp(active.Raw, 0, 100), Available: true)
                : active;
        }

        if (requested.Contains(MetricType.StorageUsage))
            output[MetricType.StorageUsage] = SampleUsage();

        if (requested.Contains(MetricType.StorageHealth))
            output[MetricType.StorageHealth] = SampleHealth();
    }

    private static MetricValue Read(PerformanceCounter? counter, MetricType type)
    {
        if (counter is null) return MetricValue.Unavailable(type);
        // Negative readings are floored at 0; an exception from NextValue makes only this sample
        // unavailable, and the next sample tries again.
        try { return new MetricValue(type, System.Math.Max(0, counter.NextValue()), Available: true); }
        catch { return MetricValue.Unavailable(type); }
    }

    private MetricValue SampleUsage()
    {
        try
        {
            var drive = new DriveInfo(_systemDrive);
            // A drive that is not ready or reports zero size falls through to the unavailable
            // result, which also avoids dividing by zero; 500 GB total with 200 GB free gives 300
            // / 500 × 100 = 60 percent.
            if (drive.IsReady && drive.TotalSize > 0)
            {
                double used = drive.TotalSize - drive.TotalFreeSpace;
                return new MetricValue(MetricType.StorageUsage, used / drive.TotalSize * 100.0, Available: true);
            }
        }
        catch (System.Exception ex)
        {
            Log.Debug($"Drive usage failed: {ex.Message}");
        }

        return MetricValue.Unavailable(MetricType.StorageUsage);
    }

    private static MetricValue SampleHealth()
    {
        try
        {
            // No universally available SMART counter; report drive presence as a
            // coarse status rather than fabricating a percentage.
            bool anyFixed = DriveInfo.GetDrives().Any(d => d.DriveType == DriveType.Fixed && d.IsReady);
            // The value is a fixed 100 with display text "OK" whenever at least one ready fixed
            // drive exists, so it does not change with drive condition.
            return anyFixed
                ? new MetricValue(MetricType.StorageHealth, 100, Display: "OK", Available: true)
                : MetricValue.Unavailable(MetricType.StorageHealth);
        }
        catch { return MetricValue.Unavailable(MetricType.StorageHealth); }
    }

    public void Dispose()
    {
        _readCounter?.Dispose();
        _writeCounter?.Dispose();
        _activeCounter?.Dispose();
    }
}

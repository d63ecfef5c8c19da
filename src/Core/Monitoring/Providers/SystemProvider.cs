/*
 * Produces memory, CPU load, processor count, uptime, clock, date and OS-version metrics from
 * Win32 calls, a performance counter and values captured at initialization. Initialize stores the
 * OS version and opens a CPU counter, trying processor utility first and processor time second.
 * Sample fills the memory figures from one GlobalMemoryStatusEx call, adds CPU usage only when
 * output lacks an available value, and writes the rest from Environment and the current time.
 * Because of that CPU check, the order in which providers sample into the same output decides
 * whose CPU usage is shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Metric.Interop;

namespace Metric.Core.Monitoring.Providers;

/// <summary>
/// System-level figures: memory, CPU total, logical processor count, uptime,
/// local date/time and the Windows version.
/// </summary>
public sealed class SystemProvider : IMetricProvider
{
    public IReadOnlyCollection<MetricType> Supported { get; } = new[]
    {
        MetricType.MemoryUsed, MetricType.MemoryFree, MetricType.MemoryCached,
        MetricType.MemoryAvailable, MetricType.MemoryUsage,
        MetricType.CpuUsage, MetricType.CpuThreads, MetricType.Uptime,
        MetricType.Clock, MetricType.Date, MetricType.WindowsVersion,
    };

    private PerformanceCounter? _cpuCounter;
    private double _totalMemory;
    private string _osVersion = "Windows";

    public void Initialize(HardwareInfo hardware)
    {
        _totalMemory = hardware.TotalMemoryBytes;
        _osVersion = hardware.OsVersion;

        try
        {
            // If the utility counter cannot be created or read, the catch retries with the
            // processor-time counter; NextValue here is a warm-up read so that later samples
            // return a real rate.
            _cpuCounter = new PerformanceCounter("Processor Information", "% Processor Utility", "_Total", readOnly: true);
            _cpuCounter.NextValue();
        }
        catch
        {
            try
            {
                _cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total", readOnly: true);
                _cpuCounter.NextValue();
            }
            catch (System.Exception ex)
            {
                Services.Log.Warn($"CPU performance counter unavailable: {ex.Message}");
                // With neither counter available, this provider never writes CPU usage.
                _cpuCounter = null;
            }
        }
    }

    public void Sample(IReadOnlySet<MetricType> requested, System.TimeSpan interval, IDictionary<MetricType, MetricValue> output)
    {
        SampleMemory(requested, output);

        // Only fall back to the counter when no other provider has supplied CPU usage.
        if (requested.Contains(MetricType.CpuUsage)
            && (!output.TryGetValue(MetricType.CpuUsage, out var existing) || !existing.Available)
            && _cpuCounter is not null)
        {
            try
            {
                // Clamped to 0–100 so a reading outside the percentage range never reaches the
                // display; a counter exception leaves any existing entry as it was.
                double v = System.Math.Clamp(_cpuCounter.NextValue(), 0, 100);
                output[MetricType.CpuUsage] = new MetricValue(MetricType.CpuUsage, v, Available: true);
            }
            catch { /* counter hiccup — other providers may still fill this */ }
        }

        if (requested.Contains(MetricType.CpuThreads))
        {
            output[MetricType.CpuThreads] = new MetricValue(
                MetricType.CpuThreads, System.Environment.ProcessorCount, Available: true);
        }

        if (requested.Contains(MetricType.Uptime))
        {
            // TickCount64 counts milliseconds since system start, so the raw value is in
            // milliseconds and FormatUptime supplies the display text.
            var up = TimeSpan.FromMilliseconds(Environment.TickCount64);
            output[MetricType.Uptime] = new MetricValue(
                MetricType.Uptime, up.TotalMilliseconds, Display: FormatUptime(up), Available: true);
        }

        // DateTime.Now is read once so clock and date come from the same instant; both carry 0 as
        // the value and the text as Display, in 24-hour HH:mm and the current culture's day and
        // month names.
        var now = DateTime.Now;
        if (requested.Contains(MetricType.Clock))
            output[MetricType.Clock] = new MetricValue(MetricType.Clock, 0, Display: now.ToString("HH:mm"), Available: true);
        if (requested.Contains(MetricType.Date))
            output[MetricType.Date] = new MetricValue(MetricType.Date, 0, Display: now.ToString("ddd d MMM"), Available: true);
        if (requested.Contains(MetricType.WindowsVersion))
            output[MetricType.WindowsVersion] = new MetricValue(MetricType.WindowsVersion, 0, Display: _osVersion, Available: true);
    }

    private void SampleMemory(IReadOnlySet<MetricType> requested, IDictionary<MetricType, MetricValue> output)
    {
        bool wantsAny = requested.Contains(MetricType.MemoryUsed)
            || requested.Contains(MetricType.MemoryFree)
            || requested.Contains(MetricType.MemoryCached)
            || requested.Contains(MetricType.MemoryAvailable)
            || requested.Contains(MetricType.MemoryUsage);
        if (!wantsAny) return;

        // dwLength must hold the structure size before GlobalMemoryStatusEx is called; if the call
        // fails, the method returns without writing any memory entry, so those metrics are absent
        // rather than unavailable.
        var status = new NativeMethods.MEMORYSTATUSEX
        {
            dwLength = (uint)System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.MEMORYSTATUSEX>()
        };
        if (!NativeMethods.GlobalMemoryStatusEx(ref status))
            return;

        double total = status.ullTotalPhys;
        double available = status.ullAvailPhys;
        // Used is total minus available physical memory: 16 GiB total with 6 GiB available gives
        // 10 GiB used.
        double used = total - available;

        // System cache page = "memory used for caching" in Task Manager terms.
        double cached = double.NaN;
        var perf = new NativeMethods.PERFORMANCE_INFORMATION
        {
            cb = (uint)System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.PERFORMANCE_INFORMATION>()
        };
        if (NativeMethods.GetPerformanceInfo(ref perf, perf.cb))
        {
            // SystemCache is a page count, so it is multiplied by the page size: 500,000 pages of
            // 4096 bytes give 2,048,000,000 bytes; if GetPerformanceInfo fails, cached stays NaN
            // and MemoryCached is reported unavailable.
            cached = perf.SystemCache.ToUInt64() * (double)perf.PageSize.ToUInt64();
        }

        if (requested.Contains(MetricType.MemoryUsed))
            output[MetricType.MemoryUsed] = new MetricValue(MetricType.MemoryUsed, used, Available: true);
        // Free and Available both carry the same available physical memory figure.
        if (requested.Contains(MetricType.MemoryFree))
            output[MetricType.MemoryFree] = new MetricValue(MetricType.MemoryFree, available, Available: true);
        if (requested.Contains(MetricType.MemoryAvailable))
            output[MetricType.MemoryAvailable] = new MetricValue(MetricType.MemoryAvailable, available, Available: true);
        if (requested.Contains(MetricType.MemoryCached))
            output[MetricType.MemoryCached] = double.IsNaN(cached)
                ? MetricValue.Unavailable(MetricType.MemoryCached)
                : new MetricValue(MetricType.MemoryCached, cached, Available: true);
        // With the figures above, usage is 10 / 16 × 100 = 62.5 percent; a zero total yields 0
        // instead of dividing by zero.
        if (requested.Contains(MetricType.MemoryUsage))
            output[MetricType.MemoryUsage] = new MetricValue(
                MetricType.MemoryUsage, total > 0 ? used / total * 100.0 : 0, Available: true);
    }

    private static string FormatUptime(TimeSpan up)
    {
        // 1 day 2 hours 3 minutes gives "1d 2h 3m" and 90 minutes gives "1h 30m"; anything under
        // an hour shows minutes only, so 40 seconds shows "0m".
        if (up.TotalDays >= 1)
            return $"{(int)up.TotalDays}d {up.Hours}h {up.Minutes}m";
        if (up.TotalHours >= 1)
            return $"{up.Hours}h {up.Minutes}m";
        return $"{up.Minutes}m";
    }

    public void Dispose() => _cpuCounter?.Dispose();
}

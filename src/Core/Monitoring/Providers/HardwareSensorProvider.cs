/*
 * Reads CPU and GPU sensor values through LibreHardwareMonitor and turns them into metric values
 * for whichever types a caller requests. Initialize opens a Computer limited to CPU and GPU, then
 * keeps the first CPU and the first NVIDIA, AMD or Intel GPU it finds. Sample refreshes both
 * devices, scans their sensors by type and name, and writes one entry per requested metric through
 * Emit. Each scan starts every figure as NaN, so a sensor that is missing or reports no value
 * becomes an unavailable metric rather than a zero. A failed Initialize leaves _computer null, and
 * every later Sample then does nothing.
 */
using System.Collections.Generic;
using System.Linq;
using LibreHardwareMonitor.Hardware;
using Metric.Services;

namespace Metric.Core.Monitoring.Providers;

/// <summary>
/// Hardware sensors through LibreHardwareMonitorLib: CPU and GPU load, temperatures,
/// clocks, power and fan readings. Every sensor is optional — a machine without a
/// given sensor simply doesn't report it, and the metric cleanly goes unavailable.
/// </summary>
public sealed class HardwareSensorProvider : IMetricProvider
{
    /// <summary>
    /// Null when opening failed or after Dispose; Sample checks it first and writes nothing while
    /// it is null.
    /// </summary>
    private Computer? _computer;
    private IHardware? _cpu;
    private IHardware? _gpu;

    public IReadOnlyCollection<MetricType> Supported { get; } = new[]
    {
        MetricType.CpuUsage, MetricType.CpuClock, MetricType.CpuTemperature, MetricType.CpuPower, MetricType.CpuThreads,
        MetricType.GpuUsage, MetricType.GpuTemperature, MetricType.GpuVramUsed, MetricType.GpuCoreClock,
        MetricType.GpuMemoryClock, MetricType.GpuPower, MetricType.GpuFanSpeed,
    };

    /// <summary>
    /// Holds the per-core loads from the latest SampleCpu pass, in sensor order; PerCoreUsage
    /// exposes this same list, so its contents change on each sample that finds a CPU.
    /// </summary>
    private readonly List<double> _perCore = new();
    public IReadOnlyList<double> PerCoreUsage => _perCore;

    public void Initialize(HardwareInfo hardware)
    {
        try
        {
            _computer = new Computer
            {
                IsCpuEnabled = true,
                IsGpuEnabled = true,
                IsMemoryEnabled = false, // Windows counters cover RAM
                IsMotherboardEnabled = false,
                IsStorageEnabled = false,
                IsNetworkEnabled = false,
                IsControllerEnabled = false,
                IsBatteryEnabled = false,
            };

            _computer.Open();
            // FirstOrDefault keeps only the first matching device, so with several GPUs only the
            // first vendor GPU listed is read; either field stays null when nothing matches.
            _cpu = _computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Cpu);
            _gpu = _computer.Hardware.FirstOrDefault(h =>
                h.HardwareType is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel);
        }
        catch (System.Exception ex)
        {
            // Never fatal — the rest of the dashboard works without temperatures/clocks.
            Log.Warn($"Hardware sensors unavailable: {ex.Message}. Temperatures/clocks/power will be hidden.");
            _computer = null;
        }
    }

    public void Sample(IReadOnlySet<MetricType> requested, System.TimeSpan interval, IDictionary<MetricType, MetricValue> output)
    {
        if (_computer is null) return;

        try
        {
            // Update refreshes each device's sensor values; without it the scans below would see
            // the values from the previous refresh.
            _cpu?.Update();
            _gpu?.Update();

            SampleCpu(requested, output);
            SampleGpu(requested, output);
        }
        catch (System.Exception ex)
        {
            // An exception stops the pass where it occurs, so metrics emitted before it, such as
            // the CPU set when the GPU scan throws, stay in output and the rest go unwritten for
            // this sample.
            Log.Debug($"Sensor sample failed: {ex.Message}");
        }
    }

    private void SampleCpu(IReadOnlySet<MetricType> requested, IDictionary<MetricType, MetricValue> output)
    {
        if (_cpu is null) return;
        // The list is refilled from scratch on every pass, so a core that stops reporting drops
        // out instead of keeping a stale value.
        _perCore.Clear();

        double usage = double.NaN, maxClock = double.NaN, temp = double.NaN, power = double.NaN;

        foreach (var sensor in _cpu.Sensors)
        {
            switch (sensor.SensorType)
            {
                // Case order matters: a load sensor whose name contains "Total" counts as overall
                // usage before the per-core test runs, and when several match, the last non-null
                // value wins.
                case SensorType.Load when sensor.Name.Contains("Total", System.StringComparison.OrdinalIgnoreCase):
                    usage = sensor.Value ?? usage;
                    break;
                case SensorType.Load when sensor.Name.StartsWith("CPU Core #", System.StringComparison.OrdinalIgnoreCase):
                    if (sensor.Value is { } core) _perCore.Add(core);
                    break;
                case SensorType.Clock when sensor.Name.StartsWith("CPU Core", System.StringComparison.OrdinalIgnoreCase):
                    // Reports the fastest core: with cores at 3600 and 4200 MHz, maxClock ends at
                    // 4200; NaN means no value yet, so the first reading always seeds it.
                    if (sensor.Value is { } clock && (double.IsNaN(maxClock) || clock > maxClock)) maxClock = clock;
                    break;
                case SensorType.Temperature:
                    // Hottest temperature sensor wins.
                    if (sensor.Value is { } t && (double.IsNaN(temp) || t > temp)) temp = t;
                    break;
                // Only a power sensor whose name contains "Package" is used; a null value keeps
                // the previous figure.
                case SensorType.Power when sensor.Name.Contains("Package", System.StringComparison.OrdinalIgnoreCase):
                    power = sensor.Value ?? power;
                    break;
            }
        }

        Emit(requested, output, MetricType.CpuUsage, usage);
        Emit(requested, output, MetricType.CpuTemperature, temp);
        Emit(requested, output, MetricType.CpuPower, power);
        Emit(requested, output, MetricType.CpuClock, maxClock);
    }

    private void SampleGpu(IReadOnlySet<MetricType> requested, IDictionary<MetricType, MetricValue> output)
    {
        if (_gpu is null) return;

        double usage = double.NaN, temp = double.NaN, power = double.NaN;
        double core = double.NaN, mem = double.NaN, fan = double.NaN;
        double vramUsed = double.NaN;

        foreach (var sensor in _gpu.Sensors)
        {
            switch (sensor.SensorType)
            {
                // Usage takes the last load sensor whose name contains "Core" or is exactly "GPU".
                case SensorType.Load when sensor.Name.Contains("Core", System.StringComparison.OrdinalIgnoreCase)
                    || sensor.Name.Equals("GPU", System.StringComparison.OrdinalIgnoreCase):
                    usage = sensor.Value ?? usage;
                    break;
                // The first temperature seeds temp, and any sensor named with "Core" then
                // overrides it, so a core reading takes precedence over the other temperature
                // sensors.
                case SensorType.Temperature when sensor.Name.Contains("Core", System.StringComparison.OrdinalIgnoreCase)
                    || double.IsNaN(temp):
                    temp = sensor.Value ?? temp;
                    break;
                // Only the first power sensor with a value is kept; once power is set, later ones
                // are skipped.
                case SensorType.Power when double.IsNaN(power):
                    power = sensor.Value ?? power;
                    break;
                case SensorType.Clock:
                    if (sensor.Name.Contains("Core", System.StringComparison.OrdinalIgnoreCase))
                        core = sensor.Value ?? core;
                    else if (sensor.Name.Contains("Memory", System.StringComparison.OrdinalIgnoreCase))
                        mem = sensor.Value ?? mem;
                    break;
                // A Fan reading always overwrites fan, but a Control reading is used only while
                // fan is still NaN, so a fan value takes precedence in either order and Control
                // serves only when no fan value exists.
                case SensorType.Fan:
                case SensorType.Control when double.IsNaN(fan):
                    fan = sensor.Value ?? fan;
                    break;
                case SensorType.SmallData:
                    if (sensor.Name.Contains("Memory Used", System.StringComparison.OrdinalIgnoreCase)
                        && sensor.Value is { } used) vramUsed = used * 1024d * 1024d; // MB → bytes
                    break;
            }
        }

        Emit(requested, output, MetricType.GpuUsage, usage);
        Emit(requested, output, MetricType.GpuTemperature, temp);
        Emit(requested, output, MetricType.GpuPower, power);
        Emit(requested, output, MetricType.GpuCoreClock, core);
        Emit(requested, output, MetricType.GpuMemoryClock, mem);
        Emit(requested, output, MetricType.GpuFanSpeed, fan);
        Emit(requested, output, MetricType.GpuVramUsed, vramUsed);
    }

    private static void Emit(IReadOnlySet<MetricType> requested, IDictionary<MetricType, MetricValue> output, MetricType type, double value)
    {
        // Unrequested types get no entry at all; NaN becomes an Unavailable entry and any other
        // value is stored as available, replacing whatever entry already sits under that type.
        if (!requested.Contains(type)) return;
        output[type] = double.IsNaN(value)
            ? MetricValue.Unavailable(type)
            : new MetricValue(type, value, null, Available: true);
    }

    /// <summary>Friendly hardware identity, for the header and diagnostics.</summary>
    public (string cpu, string gpu, double gpuVram) ReadIdentity()
    {
        var cpu = _cpu?.Name ?? "Unknown CPU";
        var gpu = _gpu?.Name ?? "Unknown GPU";
        double vram = 0;
        if (_gpu is not null)
        {
            // The GPU is refreshed here too because ReadIdentity can run before any Sample; the
            // total is converted from MB to bytes the same way as VRAM used, and stays 0 when no
            // "Memory Total" sensor has a value.
            _gpu.Update();
            var memTotal = _gpu.Sensors.FirstOrDefault(s =>
                s.SensorType == SensorType.SmallData && s.Name.Contains("Memory Total", System.StringComparison.OrdinalIgnoreCase));
            if (memTotal?.Value is { } v) vram = v * 1024d * 1024d;
        }
        return (cpu, gpu, vram);
    }

    public void Dispose()
    {
        // Close failures are swallowed so disposal cannot throw; nulling _computer afterwards
        // turns any later Sample into a no-op.
        try { _computer?.Close(); } catch { /* best effort */ }
        _computer = null;
    }
}

/*
 * Tests HardwareSensorProvider against fake CPU and GPU hardware passed to Computer.Attach. Each
 * test samples once and checks which sensor each metric is read from.
 */
using LibreHardwareMonitor.Hardware;
using Metric.Core.Monitoring;
using Metric.Core.Monitoring.Providers;

namespace Metric.Tests;

public class HardwareSensorProviderTests
{
    private sealed record Sensor(SensorType SensorType, string Name, float? Value) : ISensor;

    /// <summary>
    /// Update does nothing because the sensor values are fixed when the fake is built.
    /// </summary>
    private sealed class Hardware(HardwareType type, string name, params ISensor[] sensors) : IHardware
    {
        public HardwareType HardwareType => type;
        public string Name => name;
        public ISensor[] Sensors => sensors;
        public void Update() { }
    }

    /// <summary>
    /// Requesting every MetricType shows which metrics the provider fills and which it leaves out.
    /// </summary>
    private static readonly HashSet<MetricType> s_all = Enum.GetValues<MetricType>().ToHashSet();

    /// <summary>
    /// Attach replaces a static list shared by every Computer, so each call discards the hardware
    /// from the previous test.
    /// </summary>
    private static (HardwareSensorProvider, Dictionary<MetricType, MetricValue>) SampleWith(params IHardware[] hardware)
    {
        Computer.Attach(hardware);
        var provider = new HardwareSensorProvider();
        provider.Initialize(HardwareInfo.Empty);
        var output = new Dictionary<MetricType, MetricValue>();
        provider.Sample(s_all, TimeSpan.FromSeconds(1), output);
        return (provider, output);
    }

    [Fact]
    public void Cpu_sensors_give_total_load_per_core_fastest_clock_hottest_temperature_and_package_power()
    {
        // The decoy sensors are a Bus Speed clock above the core clocks, a Core #1 temperature
        // below Core Max, and Cores power below Package. The expected 4100, 71 and 45 show that
        // the provider takes the fastest core clock, the hottest temperature and the package
        // power.
        var (provider, output) = SampleWith(new Hardware(HardwareType.Cpu, "Test CPU",
            new Sensor(SensorType.Load, "CPU Total", 37),
            new Sensor(SensorType.Load, "CPU Core #1", 20),
            new Sensor(SensorType.Load, "CPU Core #2", 60),
            new Sensor(SensorType.Clock, "CPU Core #1", 3400),
            new Sensor(SensorType.Clock, "CPU Core #2", 4100),
            new Sensor(SensorType.Clock, "Bus Speed", 9999),
            new Sensor(SensorType.Temperature, "Core #1", 55),
            new Sensor(SensorType.Temperature, "Core Max", 71),
            new Sensor(SensorType.Power, "Cores", 30),
            new Sensor(SensorType.Power, "Package", 45)));

        Assert.Equal(37, output[MetricType.CpuUsage].Raw);
        // Per-core loads come back in sensor order, and the CPU Total load is excluded.
        Assert.Equal(new double[] { 20, 60 }, provider.PerCoreUsage);
        Assert.Equal(4100, output[MetricType.CpuClock].Raw);
        Assert.Equal(71, output[MetricType.CpuTemperature].Raw);
        Assert.Equal(45, output[MetricType.CpuPower].Raw);
        Assert.Equal("Test CPU", provider.ReadIdentity().cpu);
    }

    [Fact]
    public void Gpu_sensors_prefer_core_readings_and_convert_vram_to_bytes()
    {
        // Hot Spot (80) and Memory Junction (90) read hotter than GPU Core (66), yet 66 is
        // expected. GPU Package 150 wins over GPU Power 20, and the fan speed comes from the Fan
        // sensor (1200), not the Control sensor (40).
        var (provider, output) = SampleWith(new Hardware(HardwareType.GpuNvidia, "Test GPU",
            new Sensor(SensorType.Load, "GPU Core", 88),
            new Sensor(SensorType.Temperature, "GPU Hot Spot", 80),
            new Sensor(SensorType.Temperature, "GPU Core", 66),
            new Sensor(SensorType.Temperature, "GPU Memory Junction", 90),
            new Sensor(SensorType.Power, "GPU Package", 150),
            new Sensor(SensorType.Power, "GPU Power", 20),
            new Sensor(SensorType.Clock, "GPU Core", 1800),
            new Sensor(SensorType.Clock, "GPU Memory", 9500),
            new Sensor(SensorType.Fan, "GPU Fan", 1200),
            new Sensor(SensorType.Control, "GPU Fan", 40),
            new Sensor(SensorType.SmallData, "GPU Memory Used", 2048),
            new Sensor(SensorType.SmallData, "GPU Memory Total", 8192)));

        Assert.Equal(88, output[MetricType.GpuUsage].Raw);
        Assert.Equal(66, output[MetricType.GpuTemperature].Raw);
        Assert.Equal(150, output[MetricType.GpuPower].Raw);
        Assert.Equal(1800, output[MetricType.GpuCoreClock].Raw);
        Assert.Equal(9500, output[MetricType.GpuMemoryClock].Raw);
        Assert.Equal(1200, output[MetricType.GpuFanSpeed].Raw);
        // SmallData memory is scaled by 1024 twice: 2048 becomes 2147483648 bytes.
        Assert.Equal(2048d * 1024 * 1024, output[MetricType.GpuVramUsed].Raw);
        // With no CPU hardware, the CPU name falls back to "Unknown CPU". The third element is
        // total VRAM in bytes, scaled the same way as the used VRAM.
        Assert.Equal(("Unknown CPU", "Test GPU", 8192d * 1024 * 1024), provider.ReadIdentity());
    }

    [Fact]
    public void Missing_sensor_is_unavailable_and_no_hardware_reports_nothing()
    {
        var (_, output) = SampleWith(new Hardware(HardwareType.Cpu, "Test CPU", new Sensor(SensorType.Load, "CPU Total", 5)));
        // When the CPU exists but has no temperature sensor, the metric is written and marked
        // unavailable.
        Assert.False(output[MetricType.CpuTemperature].Available);
        // When there is no GPU hardware, GPU metrics are left out of the output entirely.
        Assert.False(output.ContainsKey(MetricType.GpuUsage));

        Assert.Empty(SampleWith().Item2);
    }
}

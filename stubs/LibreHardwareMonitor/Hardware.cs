// Stand-in for LibreHardwareMonitorLib, a device library that reads hardware sensors through
// kernel drivers on Windows and that the package registry here does not serve. It holds only
// what Metric's HardwareSensorProvider calls. Open finds no hardware on its own, so sensor
// metrics read as unavailable; only a test's own call to Computer.Attach hands it hardware.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Cpu, GpuNvidia, GpuAmd, GpuIntel }

public enum SensorType { Clock, Temperature, Load, Fan, Control, Power, SmallData }

public interface ISensor
{
    SensorType SensorType { get; }
    string Name { get; }
    float? Value { get; }
}

public interface IHardware
{
    HardwareType HardwareType { get; }
    string Name { get; }
    ISensor[] Sensors { get; }
    void Update();
}

/// <summary>The machine's hardware, limited to the kinds that are enabled before <see cref="Open"/>.</summary>
public class Computer
{
    private static readonly List<IHardware> s_attached = new();

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsBatteryEnabled { get; set; }

    public IList<IHardware> Hardware { get; } = new List<IHardware>();

    /// <summary>Hands hardware to every computer opened afterwards; only tests call it.</summary>
    public static void Attach(params IHardware[] hardware)
    {
        s_attached.Clear();
        s_attached.AddRange(hardware);
    }

    public void Open()
    {
        Hardware.Clear();
        foreach (var h in s_attached)
            if (h.HardwareType == HardwareType.Cpu ? IsCpuEnabled : IsGpuEnabled)
                Hardware.Add(h);
    }

    public void Close() => Hardware.Clear();
}

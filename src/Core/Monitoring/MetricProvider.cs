namespace Metric.Core.Monitoring;

public enum MetricCategory
{
    Cpu, Gpu, Memory, Storage, Network, Battery, System
}

/// <summary>
/// Stable identifier for every metric the application understands.
/// </summary>
public enum MetricType
{
    // CPU
    CpuUsage, CpuClock, CpuTemperature, CpuPower, CpuThreads,
    // GPU
    GpuUsage, GpuTemperature, GpuVramUsed, GpuCoreClock, GpuMemoryClock, GpuPower, GpuFanSpeed,
    // Memory
    MemoryUsed, MemoryFree, MemoryCached, MemoryAvailable, MemoryUsage,
    // Storage
    StorageRead, StorageWrite, StorageUsage, StorageActivity, StorageHealth,
    // Network
    NetworkDown, NetworkUp, NetworkPing,
    // Battery
    BatteryPercent, BatteryStatus, BatteryRemaining, BatteryHealth,
    // System
    Uptime, Clock, Date, WindowsVersion
}

public enum MetricUnit
{
    Percent, Megahertz, Gigahertz, Celsius, Watts, Bytes, BytesPerSecond,
    Milliseconds, Count, Text
}

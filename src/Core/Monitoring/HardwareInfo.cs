/*
 * Holds the machine's identity in init-only values. Empty is one shared instance with placeholder
 * names, zero cores and memory, and no battery.
 */
namespace Metric.Core.Monitoring;

/// <summary>The machine's identity, resolved once when monitoring starts.</summary>
public sealed class HardwareInfo
{
    public static HardwareInfo Empty { get; } = new();

    public string CpuName { get; init; } = "Unknown CPU";
    public string GpuName { get; init; } = "Unknown GPU";
    public int LogicalCores { get; init; }
    public int PhysicalCores { get; init; }
    public double TotalMemoryBytes { get; init; }
    public double TotalVramBytes { get; init; }
    public string OsVersion { get; init; } = "Windows";
    public bool HasBattery { get; init; }
}

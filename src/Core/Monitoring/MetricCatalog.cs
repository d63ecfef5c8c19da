/*
 * Describes each metric type for display: which group it belongs to, the unit its value is
 * expressed in, a compact label and a full name, plus the subset offered for user selection. The
 * visible list is copied into a hash set so membership checks do not scan the array. The remaining
 * extensions are independent switch lookups over the same enum and share no state, so they can be
 * called in any order. Any type a switch does not name falls to its default: System category, Text
 * unit, or a name built from the enum's own text.
 */
using System.Collections.Generic;

namespace Metric.Core.Monitoring
{
    public static class MetricCatalog
    {
        /// <summary>Metrics ready for user-facing selection.</summary>
        public static readonly IReadOnlyList<MetricType> Visible = new[]
        {
            MetricType.CpuUsage, MetricType.CpuTemperature, MetricType.CpuClock, MetricType.CpuPower,
            MetricType.GpuUsage, MetricType.GpuTemperature, MetricType.GpuVramUsed, MetricType.GpuPower,
            MetricType.MemoryUsed, MetricType.MemoryUsage,
            MetricType.StorageUsage, MetricType.StorageRead, MetricType.StorageWrite,
            MetricType.NetworkDown, MetricType.NetworkUp, MetricType.NetworkPing,
            MetricType.BatteryPercent,
            MetricType.Clock, MetricType.Uptime
        };

        /// <summary>
        /// Static fields are initialised in textual order, so this must stay below Visible. Moved
        /// above it, Visible would still be null here, the HashSet constructor would throw, and the
        /// whole class would fail to initialise. Any duplicate in Visible collapses to one entry in
        /// the set.
        /// </summary>
        private static readonly HashSet<MetricType> s_visible = new HashSet<MetricType>(Visible);

        /// <summary>
        /// Returns true only for members listed in Visible. CpuThreads, Date and any integer cast
        /// to MetricType that is not listed all return false, so callers can use this to filter a
        /// full enumeration down to selectable metrics.
        /// </summary>
        public static bool IsVisible(this MetricType type) => s_visible.Contains(type);
    }

    public static class MetricTypeExtensions
    {
        /// <summary>
        /// Groups a metric by its hardware source. Clock, Uptime, Date, WindowsVersion and any
        /// unlisted or out-of-range value reach the default and are reported as System, so a new
        /// enum member lands there unless a case is added.
        /// </summary>
        public static MetricCategory Category(this MetricType type)
        {
            switch (type)
            {
                case MetricType.CpuUsage:
                case MetricType.CpuClock:
                case MetricType.CpuTemperature:
                case MetricType.CpuPower:
                case MetricType.CpuThreads:
                    return MetricCategory.Cpu;
                case MetricType.GpuUsage:
                case MetricType.GpuTemperature:
                case MetricType.GpuVramUsed:
                case MetricType.GpuCoreClock:
                case MetricType.GpuMemoryClock:
                case MetricType.GpuPower:
                case MetricType.GpuFanSpeed:
                    return MetricCategory.Gpu;
                case MetricType.MemoryUsed:
                case MetricType.MemoryFree:
                case MetricType.MemoryCached:
                case MetricType.MemoryAvailable:
                case MetricType.MemoryUsage:
                    return MetricCategory.Memory;
                case MetricType.StorageRead:
                case MetricType.StorageWrite:
                case MetricType.StorageUsage:
                case MetricType.StorageActivity:
                case MetricType.StorageHealth:
                    return MetricCategory.Storage;
                case MetricType.NetworkDown:
                case MetricType.NetworkUp:
                case MetricType.NetworkPing:
                    return MetricCategory.Network;
                case MetricType.BatteryPercent:
                case MetricType.BatteryStatus:
                case MetricType.BatteryRemaining:
                case MetricType.BatteryHealth:
                    return MetricCategory.Battery;
                default:
                    return MetricCategory.System;
            }
        }

        /// <summary>
        /// Picks the unit a metric's value is expressed in. Amounts of memory use Bytes, while disk
        /// and network throughput use BytesPerSecond, so a formatter can tell a size from a rate.
        /// NetworkPing and BatteryRemaining share Milliseconds, and CpuThreads and GpuFanSpeed are
        /// plain Counts.
        /// </summary>
        public static MetricUnit Unit(this MetricType type)
        {
            switch (type)
            {
                case MetricType.CpuUsage:
                case MetricType.GpuUsage:
                case MetricType.MemoryUsage:
                case MetricType.StorageUsage:
                case MetricType.StorageActivity:
                case MetricType.BatteryPercent:
                case MetricType.BatteryHealth:
                    return MetricUnit.Percent;
                case MetricType.CpuClock:
                case MetricType.GpuCoreClock:
                case MetricType.GpuMemoryClock:
                    return MetricUnit.Gigahertz;
                case MetricType.CpuTemperature:
                case MetricType.GpuTemperature:
                    return MetricUnit.Celsius;
                case MetricType.CpuPower:
                case MetricType.GpuPower:
                    return MetricUnit.Watts;
                case MetricType.GpuVramUsed:
                case MetricType.MemoryUsed:
                case MetricType.MemoryFree:
                case MetricType.MemoryCached:
                case MetricType.MemoryAvailable:
                    return MetricUnit.Bytes;
                case MetricType.StorageRead:
                case MetricType.StorageWrite:
                case MetricType.NetworkDown:
                case MetricType.NetworkUp:
                    return MetricUnit.BytesPerSecond;
                case MetricType.NetworkPing:
                case MetricType.BatteryRemaining:
                    return MetricUnit.Milliseconds;
                case MetricType.CpuThreads:
                case MetricType.GpuFanSpeed:
                    return MetricUnit.Count;
                // Clock, Uptime, Date, WindowsVersion, BatteryStatus, StorageHealth and every
                // unlisted value fall here. The value is therefore treated as already formatted
                // text, not as a number with a unit.
                default:
                    return MetricUnit.Text;
            }
        }

        /// <summary>
        /// Produces a compact tag for tight layouts. Several types share a tag: CpuUsage and
        /// CpuTemperature both give "CPU", and all four battery types give "BAT". The tag alone
        /// does not identify the metric, so it is normally shown together with a value whose Unit
        /// tells them apart.
        /// </summary>
        public static string ShortLabel(this MetricType type)
        {
            switch (type)
            {
                case MetricType.CpuUsage: return "CPU";
                case MetricType.CpuClock: return "CPU CLK";
                case MetricType.CpuTemperature: return "CPU";
                case MetricType.CpuPower: return "CPU W";
                case MetricType.CpuThreads: return "THR";
                case MetricType.GpuUsage: return "GPU";
                case MetricType.GpuTemperature: return "GPU";
                case MetricType.GpuVramUsed: return "VRAM";
                case MetricType.GpuCoreClock: return "GPU CLK";
                case MetricType.GpuMemoryClock: return "MEM CLK";
                case MetricType.GpuPower: return "GPU W";
                case MetricType.GpuFanSpeed: return "FAN";
                case MetricType.MemoryUsed: return "RAM";
                case MetricType.MemoryFree: return "FREE";
                case MetricType.MemoryCached: return "CACHE";
                case MetricType.MemoryAvailable: return "AVAIL";
                case MetricType.MemoryUsage: return "RAM";
                case MetricType.StorageRead: return "DSK R";
                case MetricType.StorageWrite: return "DSK W";
                case MetricType.StorageUsage: return "DISK";
                case MetricType.StorageActivity: return "DSK";
                case MetricType.StorageHealth: return "SMART";
                case MetricType.NetworkDown: return "NET ↓";
                case MetricType.NetworkUp: return "NET ↑";
                case MetricType.NetworkPing: return "PING";
                case MetricType.BatteryPercent: return "BAT";
                case MetricType.BatteryStatus: return "BAT";
                case MetricType.BatteryRemaining: return "BAT";
                case MetricType.BatteryHealth: return "BAT";
                case MetricType.Uptime: return "UP";
                case MetricType.Clock: return "TIME";
                case MetricType.Date: return "DATE";
                case MetricType.WindowsVersion: return "WIN";
                // Enum.ToString yields the member name, or the number for an undefined value, so
                // an unlisted member named Foo gives "FOO" and (MetricType)999 gives "999". The
                // invariant culture keeps the upper-casing the same whatever the current culture
                // is.
                default: return type.ToString().ToUpperInvariant();
            }
        }

        /// <summary>
        /// Gives the full human-readable name, for example in selection lists. Unlike ShortLabel,
        /// every case named here has its own distinct text.
        /// </summary>
        public static string DisplayName(this MetricType type)
        {
            switch (type)
            {
                case MetricType.CpuUsage: return "CPU Usage";
                case MetricType.CpuClock: return "CPU Clock Speed";
                case MetricType.CpuTemperature: return "CPU Temperature";
                case MetricType.CpuPower: return "CPU Power Draw";
                case MetricType.CpuThreads: return "CPU Threads";
                case MetricType.GpuUsage: return "GPU Usage";
                case MetricType.GpuTemperature: return "GPU Temperature";
                case MetricType.GpuVramUsed: return "VRAM Usage";
                case MetricType.GpuCoreClock: return "GPU Core Clock";
                case MetricType.GpuMemoryClock: return "GPU Memory Clock";
                case MetricType.GpuPower: return "GPU Power Draw";
                case MetricType.GpuFanSpeed: return "GPU Fan Speed";
                case MetricType.MemoryUsed: return "Memory Used";
                case MetricType.MemoryFree: return "Memory Free";
                case MetricType.MemoryCached: return "Memory Cached";
                case MetricType.MemoryAvailable: return "Memory Available";
                case MetricType.MemoryUsage: return "Memory Usage";
                case MetricType.StorageRead: return "Disk Read Speed";
                case MetricType.StorageWrite: return "Disk Write Speed";
                case MetricType.StorageUsage: return "Drive Usage";
                case MetricType.StorageActivity: return "Disk Activity";
                case MetricType.StorageHealth: return "SMART Health";
                case MetricType.NetworkDown: return "Download Speed";
                case MetricType.NetworkUp: return "Upload Speed";
                case MetricType.NetworkPing: return "Ping";
                case MetricType.BatteryPercent: return "Battery Percentage";
                case MetricType.BatteryStatus: return "Charging Status";
                case MetricType.BatteryRemaining: return "Battery Remaining";
                case MetricType.BatteryHealth: return "Battery Health";
                case MetricType.Uptime: return "Uptime";
                case MetricType.Clock: return "Current Time";
                case MetricType.Date: return "Date";
                case MetricType.WindowsVersion: return "Windows Version";
                // Falls back to the raw enum text without changing its case, so a new member shows
                // its identifier, such as "CpuThreads", until a case is added. An undefined value
                // shows as its number.
                default: return type.ToString();
            }
        }
    }
}

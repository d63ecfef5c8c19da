/*
 * Samples system metrics on a timer and publishes each round as a snapshot. Start creates five
 * providers and initializes the hardware sensor provider first, because hardware identity (CPU/GPU
 * names, VRAM) is read from it. It then adds RAM, battery, core counts and OS version, and passes
 * that identity to the other providers. Each tick runs every provider into a shared scratch
 * dictionary, then copies the result. Under `_gate`, available values are appended to per-metric
 * histories, and the snapshot is stored in `Latest` and raised through `SnapshotReady`. `_gate`
 * also guards `_enabled`, which both UI callers and the timer thread read or replace.
 */
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Metric.Core.Monitoring.Providers;
using Metric.Interop;
using Metric.Services;

namespace Metric.Core.Monitoring;

/// <summary>
/// The heart of Metric. Samples all enabled dashboard meters on a dedicated timer thread at a
/// configurable interval, keeps fixed-size rolling histories (for the load graph), and publishes
/// <see cref="MetricSnapshot"/>s to the UI.
/// </summary>
public sealed class MonitoringService : IDisposable
{
    /// <summary>
    /// Holds `HardwareInfo.Empty` until Start resolves the real identity.
    /// </summary>
    public HardwareInfo Hardware { get; private set; } = HardwareInfo.Empty;
    public MetricSnapshot? Latest { get; private set; }
    public NetworkProvider Network => _network;

    public event Action<MetricSnapshot>? SnapshotReady;

    private readonly List<IMetricProvider> _providers = new();
    private readonly HardwareSensorProvider _hardware = new();
    private readonly SystemProvider _system = new();
    private readonly NetworkProvider _network = new();
    private readonly StorageProvider _storage = new();
    private readonly BatteryProvider _battery = new();

    private System.Threading.Timer? _timer;
    private HashSet<MetricType> _enabled = new();
    private readonly Dictionary<MetricType, MetricHistory> _history = new();
    private readonly object _gate = new();

    /// <summary>
    /// Reused on every tick and touched only inside Tick, where the `_sampling` guard keeps it
    /// single-threaded. It is copied before publishing, so the next Clear cannot alter a published
    /// snapshot.
    /// </summary>
    private readonly Dictionary<MetricType, MetricValue> _scratch = new();

    private TimeSpan _interval = TimeSpan.FromMilliseconds(1000);
    private long _lastTicks;
    private volatile bool _paused;
    private int _sampling;   // Interlocked re-entrancy guard — no provider may run on two threads.

    public bool IsPaused { get => _paused; set => _paused = value; }

    /// <summary>Starts (or restarts) monitoring with the given enabled metrics and interval.</summary>
    public void Start(HashSet<MetricType> enabled, int intervalMs, int historyLength)
    {
        _enabled = enabled;
        // Out-of-range values are clamped; for example 50 becomes 200 ms and 30000 becomes 10000
        // ms.
        _interval = TimeSpan.FromMilliseconds(Math.Clamp(intervalMs, 200, 10_000));
        _providers.Clear();
        // Clearing first keeps a restart from registering each provider twice.
        _providers.AddRange([_hardware, _system, _network, _storage, _battery]);

        // Passed an empty identity because ResolveHardwareInfo reads CPU/GPU names from this
        // provider, so it has to be initialized before the identity exists.
        try { _hardware.Initialize(HardwareInfo.Empty); }
        catch (Exception ex) { Log.Error("Hardware provider init failed", ex); }

        Hardware = ResolveHardwareInfo();
        foreach (var p in _providers)
        {
            if (p == _hardware) continue;      // initialized above, before the hardware identity was resolved.
            try { p.Initialize(Hardware); }
            catch (Exception ex) { Log.Error($"Provider {p.GetType().Name} init failed", ex); }
        }

        // Every MetricType gets a fresh history, clamped to 16..600 entries, so a restart discards
        // earlier samples.
        foreach (MetricType m in Enum.GetValues<MetricType>())
            _history[m] = new MetricHistory(Math.Clamp(historyLength, 16, 600));

        // Baseline for the first tick's elapsed-time measurement.
        _lastTicks = Stopwatch.GetTimestamp();
        _timer?.Dispose();
        // The first tick fires one interval after Start and then repeats at that period.
        _timer = new System.Threading.Timer(Tick, null, _interval, _interval);
        Log.Info($"Monitoring started at {_interval.TotalMilliseconds:0} ms interval, {enabled.Count} metrics.");
    }

    public void SetEnabled(HashSet<MetricType> enabled)
    {
        lock (_gate)
        {
            _enabled = enabled;
        }
    }

    public void SetInterval(int intervalMs)
    {
        _interval = TimeSpan.FromMilliseconds(Math.Clamp(intervalMs, 200, 10_000));
        // Reschedules the running timer. Before Start only the field changes, and Start then
        // overwrites it.
        _timer?.Change(_interval, _interval);
    }

    public void SetNetworkAdapter(string? adapter) => _network.PreferredAdapter = adapter;
    public void ConfigurePing(string host, int intervalSeconds) => _network.Configure(host, intervalSeconds);

    /// <summary>Copies the rolling history of <paramref name="type"/> into <paramref name="destination"/>.</summary>
    public int CopyHistory(MetricType type, Span<double> destination)
    {
        // Returns the number of values copied, or 0 for a type with no history, such as any type
        // before Start.
        lock (_gate)
            return _history.TryGetValue(type, out var h) ? h.CopyTo(destination) : 0;
    }

    private void Tick(object? state)
    {
        // A paused tick leaves `_lastTicks` untouched, so the first dt after resuming spans the
        // whole pause.
        if (_paused) return;
        // A tick that finds another still running is dropped, not queued.
        if (Interlocked.Exchange(ref _sampling, 1) == 1) return;   // no overlapping ticks
        try
        {
            var now = Stopwatch.GetTimestamp();
            // Elapsed stopwatch ticks divided by ticks per second; for example, 10,000,000 ticks
            // at a frequency of 10,000,000 gives 1 s. A non-positive result falls back to the
            // interval.
            var dt = TimeSpan.FromSeconds((now - _lastTicks) / (double)Stopwatch.Frequency);
            _lastTicks = now;
            if (dt <= TimeSpan.Zero) dt = _interval;

            HashSet<MetricType> enabled;
            // Takes the current set reference once, so SetEnabled swapping it mid-tick cannot mix
            // two sets within one round.
            lock (_gate) enabled = _enabled;

            _scratch.Clear();
            foreach (var p in _providers)
            {
                // One provider's failure is logged at debug level, and the remaining providers
                // still sample.
                try { p.Sample(enabled, dt, _scratch); }
                catch (Exception ex) { Log.Debug($"{p.GetType().Name} sample error: {ex.Message}"); }
            }

            var ui = new Dictionary<MetricType, MetricValue>(_scratch);
            lock (_gate)
            {
                foreach (var kvp in ui)
                {
                    // Unavailable or NaN values are skipped, not recorded, so the graph holds only
                    // real readings.
                    if (kvp.Value.Available && !double.IsNaN(kvp.Value.Raw) && _history.TryGetValue(kvp.Key, out var hist))
                        hist.Add(kvp.Value.Raw);
                }
            }

            var snapshot = new MetricSnapshot(ui, _hardware.PerCoreUsage.ToArray(), Hardware);
            Latest = snapshot;

            // Runs on the timer's thread-pool thread, not the UI thread. A handler exception is
            // caught below, and the guard is still released.
            SnapshotReady?.Invoke(snapshot);
        }
        catch (Exception ex)
        {
            Log.Error("Monitoring tick failed", ex);
        }
        finally
        {
            Interlocked.Exchange(ref _sampling, 0);
        }
    }

    private HardwareInfo ResolveHardwareInfo()
    {
        var (cpuName, gpuName, vramBytes) = _hardware.ReadIdentity();

        // RAM: total physical memory.
        double ramBytes = 0;
        var ms = new NativeMethods.MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<NativeMethods.MEMORYSTATUSEX>() };
        // If the call fails, total RAM stays 0.
        if (NativeMethods.GlobalMemoryStatusEx(ref ms)) ramBytes = ms.ullTotalPhys;

        var power = SystemInformation.PowerStatus;
        bool battery = !power.BatteryChargeStatus.HasFlag(BatteryChargeStatus.NoSystemBattery);

        int physicalCores = CountPhysicalCores();

        return new HardwareInfo
        {
            CpuName = cpuName,
            GpuName = gpuName,
            LogicalCores = Environment.ProcessorCount,
            PhysicalCores = physicalCores,
            TotalMemoryBytes = ramBytes,
            TotalVramBytes = vramBytes,
            OsVersion = OsVersionString(),
            HasBattery = battery
        };
    }

    // Physical cores summed over all processors; falls back to the logical count.
    private static int CountPhysicalCores()
    {
        try
        {
            int cores = 0;
            using var searcher = new ManagementObjectSearcher("SELECT NumberOfCores FROM Win32_Processor");
            foreach (var obj in searcher.Get())
                cores += Convert.ToInt32(obj["NumberOfCores"]);
            // Sums cores across processors; two rows of 8 give 16. No rows, or a zero total, falls
            // back to the logical count.
            return cores > 0 ? cores : Environment.ProcessorCount;
        }
        catch
        {
            return Environment.ProcessorCount;
        }
    }

    private static string OsVersionString()
    {
        var v = Environment.OSVersion.Version;
        // A build of 22000 or higher is labelled Windows 11; every other build is labelled Windows
        // 10.
        string name = v.Build >= 22000 ? "Windows 11" : "Windows 10";
        return $"{name} (build {v.Build})";
    }

    public void Dispose()
    {
        // Stops further callbacks; provider disposal errors are swallowed so every provider still
        // gets disposed.
        _timer?.Dispose();
        foreach (var p in _providers)
        {
            try { p.Dispose(); } catch { }
        }
    }
}

/*
 * Turns monitor snapshots into the bound state for the widget and the details panel. The monitor's
 * SnapshotReady handler queues each snapshot onto the UI dispatcher, where Apply stores it, pushes
 * it to every item in both lists, computes the score and rating, builds the hardware line and
 * raises SnapshotApplied. BuildItems rebuilds both lists from settings and refills them from the
 * last snapshot. When smoothed numbers are on, a render-priority timer advances item animations
 * and stops itself once every item has settled.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Threading;
using Metric.Core.Configuration;
using Metric.Core.Monitoring;
using Metric.Core.Theming;

namespace Metric.UI.ViewModels;

/// <summary>
/// The live state the windows show: the widget's and the panel's metric items, the health score and
/// the hardware line. Snapshots arrive on the monitor's timer thread and are applied on the UI thread.
/// </summary>
public sealed class ShellViewModel : ObservableObject
{
    private readonly SettingsService _settings;
    private readonly MonitoringService _monitor;
    private readonly ThemeService _theme;
    /// <summary>
    /// CurrentDispatcher belongs to the constructing thread, so this view model must be built on
    /// the UI thread; Apply and the animation timer both run there.
    /// </summary>
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    private readonly DispatcherTimer _animTimer;
    /// <summary>
    /// Stopwatch timestamp of the previous animation frame, used to measure the real time between
    /// ticks.
    /// </summary>
    private long _lastFrame;

    private MetricSnapshot? _latest;
    private int _performanceScore;
    private string _healthRating = "";
    private IReadOnlyList<SubsystemHealth> _health = [];
    private string _hardwareSummary = "";

    public ShellViewModel(SettingsService settings, MonitoringService monitor, ThemeService theme)
    {
        _settings = settings;
        _monitor = monitor;
        _theme = theme;
        // A 16 ms interval gives roughly sixty frames a second.
        _animTimer = new DispatcherTimer(DispatcherPriority.Render, _dispatcher) { Interval = TimeSpan.FromMilliseconds(16) };
        _animTimer.Tick += (_, _) => AnimateItems();
        // BeginInvoke queues Apply without blocking the monitor's timer thread.
        _monitor.SnapshotReady += s => _dispatcher.BeginInvoke(() => Apply(s));
    }

    /// <summary>The enabled metrics, in the user's order, for the widget.</summary>
    public ObservableCollection<MetricItemViewModel> TaskbarItems { get; } = new();
    /// <summary>Every selectable metric, in catalog order (grouped by category), for the details panel.</summary>
    public ObservableCollection<MetricItemViewModel> PopupItems { get; } = new();

    public MetricSnapshot? Latest { get => _latest; private set => Set(ref _latest, value); }
    public int PerformanceScore { get => _performanceScore; private set => Set(ref _performanceScore, value); }
    /// <summary>The <see cref="Core.Monitoring.HealthRating"/> name.</summary>
    public string HealthRating { get => _healthRating; private set => Set(ref _healthRating, value); }
    public IReadOnlyList<SubsystemHealth> Health { get => _health; private set => Set(ref _health, value); }
    public string HardwareSummary { get => _hardwareSummary; private set => Set(ref _hardwareSummary, value); }

    /// <summary>Raised on the UI thread once a snapshot has reached every item.</summary>
    public event Action? SnapshotApplied;

    /// <summary>Rebuilds both item lists from the current settings.</summary>
    public void BuildItems()
    {
        TaskbarItems.Clear();
        foreach (var config in _settings.Current.Metrics.Where(m => m.Enabled).OrderBy(m => m.Order))
            TaskbarItems.Add(CreateItem(config.Type));

        PopupItems.Clear();
        foreach (var type in MetricCatalog.Visible)
            PopupItems.Add(CreateItem(type));

        // Reapplying the last snapshot fills the new items at once instead of leaving them blank
        // until the next snapshot arrives.
        if (Latest is { } snapshot) UpdateItems(snapshot);
    }

    private MetricItemViewModel CreateItem(MetricType type)
    {
        var config = ConfigFor(type);
        return new MetricItemViewModel(type, _settings.Current.General.HistoryLength)
        {
            Label = config.CustomLabel ?? type.ShortLabel(),
            ShowIcon = config.ShowIcon,
            ShowLabel = config.ShowLabel,
            ShowGraph = config.ShowGraph,
            ShowProgressBar = config.ShowProgressBar,
            SizeScale = config.SizeScale,
        };
    }

    /// <summary>
    /// A metric with no saved config gets a default one of its type, so panel items for metrics
    /// absent from the settings still get display options.
    /// </summary>
    private MetricConfig ConfigFor(MetricType type) => _settings.Current.Find(type) ?? new MetricConfig { Type = type };

    private void Apply(MetricSnapshot snapshot)
    {
        Latest = snapshot;
        UpdateItems(snapshot);

        var (score, rating, details) = Core.Monitoring.PerformanceScore.Evaluate(snapshot);
        PerformanceScore = score;
        HealthRating = rating.ToString();
        Health = details;

        var hw = snapshot.Hardware;
        // Formatting the total through a MemoryUsed value shows it in the same units as the memory
        // metric.
        HardwareSummary = $"{hw.CpuName} · {hw.GpuName}\n"
            + $"{new MetricValue(MetricType.MemoryUsed, hw.TotalMemoryBytes).Format()} RAM · "
            + $"{hw.PhysicalCores} cores / {hw.LogicalCores} threads · {hw.OsVersion}";

        SnapshotApplied?.Invoke();
    }

    private void UpdateItems(MetricSnapshot snapshot)
    {
        var appearance = _settings.Current.Appearance;
        // Smoothing needs both settings on; otherwise items take their numbers directly in Update.
        bool animate = appearance.EnableAnimations && appearance.SmoothNumbers;
        foreach (var item in TaskbarItems.Concat(PopupItems))
            item.Update(snapshot, _monitor, ConfigFor(item.Type), _theme, animate);

        // Animated items change their numbers only in Tick.
        if (animate && !_animTimer.IsEnabled)
        {
            // Resetting the timestamp before starting makes the first tick measure from now, not
            // from when the timer last stopped, which would give one huge step.
            _lastFrame = Stopwatch.GetTimestamp();
            _animTimer.Start();
        }
    }

    private void AnimateItems()
    {
        long now = Stopwatch.GetTimestamp();
        // For example, a gap of Frequency/60 ticks gives dt of about 0.0167 seconds.
        double dt = (now - _lastFrame) / (double)Stopwatch.Frequency;
        _lastFrame = now;

        bool moving = false;
        foreach (var item in TaskbarItems.Concat(PopupItems))
            moving |= item.Tick(dt);
        // Once no item moves the timer stops; the next animated UpdateItems starts it again.
        if (!moving) _animTimer.Stop();
    }
}

using System;
using System.Windows.Media;
using Metric.Core.Configuration;
using Metric.Core.Monitoring;
using Metric.Core.Theming;

namespace Metric.UI.ViewModels;

/// <summary>
/// Per-metric presentation. Numeric values ease toward each new reading in
/// <see cref="Tick"/>; text-like values are shown as they arrive.
/// </summary>
public sealed class MetricItemViewModel : ObservableObject
{
    private readonly MetricType _type;
    private double _displayValue;
    private double _targetValue;
    private double _fraction;
    private double _targetFraction;
    private bool _available;
    private bool _textLike;

    /// <summary>
    /// Pre-allocated buffer the renderer/gauge reads each frame and fills
    /// with <see cref="CopyHistory"/>. One copy of the ring buffer's worth
    /// of doubles per metric — never reallocated, never resized.
    /// </summary>
    public double[] HistoryBuffer { get; }
    /// <summary>How many of <see cref="HistoryBuffer"/>'s leading slots are valid this frame.</summary>
    public int HistoryCount { get; private set; }

    /// <summary>
    /// The history buffer's length is fixed here for the life of the item. Each Update overwrites
    /// its leading slots, and HistoryCount says how many of them are valid.
    /// </summary>
    public MetricItemViewModel(MetricType type, int historyCapacity)
    {
        _type = type;
        HistoryBuffer = new double[historyCapacity];
        Label = type.ShortLabel();
    }

    public MetricType Type => _type;
    public MetricCategory Category => _type.Category();

    public string Label { get; set; }

    public string FullName => _type.DisplayName();
    private string _valueText = "—";
    public string ValueText { get => _valueText; private set => Set(ref _valueText, value); }

    public bool Available { get => _available; private set => Set(ref _available, value); }
    public bool ShowIcon { get; set; } = true;
    public bool ShowLabel { get; set; } = true;
    public double SizeScale { get; set; } = 1.0;

    public double Fraction { get => _fraction; private set => Set(ref _fraction, value); }

    private System.Windows.Media.Color _color = System.Windows.Media.Colors.White;
    public System.Windows.Media.Color Color { get => _color; set { if (Set(ref _color, value)) OnPropertyChanged(nameof(Brush)); } }
    /// <summary>
    /// A new brush is built on every read. The Color setter raises a Brush change so bindings fetch
    /// a fresh one.
    /// </summary>
    public System.Windows.Media.SolidColorBrush Brush => new(_color);

    /// <summary>True for the inline sparkline.</summary>
    public bool ShowGraph { get; set; }
    public bool ShowProgressBar { get; set; }

    public void Update(MetricSnapshot snapshot, MonitoringService monitor, MetricConfig config,
        ThemeService theme, bool animate)
    {
        MetricValue value = snapshot[_type];

        Available = value.Available;
        // An unavailable reading zeroes the fraction at once with no tween. Tick then returns
        // false until a reading is available again.
        if (!value.Available)
        {
            ValueText = "—";
            _targetFraction = 0;
            Fraction = 0;
            return;
        }

        _targetValue = value.Raw;
        double frac = value.Fraction;
        // A NaN fraction becomes 0 so the easing arithmetic in Tick never carries NaN forward.
        _targetFraction = double.IsNaN(frac) ? 0 : frac;

        // A reading that carries text, or a metric with a Text unit, is shown
        // verbatim and skips the rolling-number tween in Tick.
        _textLike = value.Display != null || _type.Unit() == MetricUnit.Text;
        if (_textLike)
        {
            ValueText = value.Format();
            // The display value stays synced, so if this metric later eases numerically it starts
            // from the last shown value.
            _displayValue = _targetValue;
        }
        else if (!animate)
        {
            _displayValue = _targetValue;
            Fraction = _targetFraction;
            ValueText = value.Format();
        }

        // History for graphs/gauge, copied from the ring buffer in one step.
        HistoryCount = monitor.CopyHistory(_type, HistoryBuffer);

        string? custom = config.CustomColor;
        Color baseColor = custom != null
            ? ColorTheme.ParseColor(custom)
            : ColorTheme.ParseColor(theme.Current.TaskbarText);

        // Thresholds use the raw reading, not the eased display value, so the color changes on the
        // reading itself.
        Color = theme.ColorForThreshold(value.Raw, config.WarnThreshold, config.CriticalThreshold, baseColor);
    }

    /// <summary>Advance the rolling-number animation one frame.</summary>
    public bool Tick(double dt)
    {
        if (_textLike || !_available) return false;

        // Frame-rate independent easing: two ticks of dt/2 close the same share of the gap as one
        // tick of dt. For example, dt = 0.016 gives k ≈ 0.148.
        double k = 1 - Math.Exp(-dt * 10); // ease factor
        bool moving = false;

        // Within 0.01 the value snaps to the target, since the exponential approach would never
        // arrive.
        if (Math.Abs(_targetValue - _displayValue) > 0.01)
        {
            _displayValue += (_targetValue - _displayValue) * k;
            moving = true;
        }
        else _displayValue = _targetValue;

        if (Math.Abs(_targetFraction - _fraction) > 0.001)
        {
            Fraction = _fraction + (_targetFraction - _fraction) * k;
            moving = true;
        }
        else if (_fraction != _targetFraction)
        {
            Fraction = _targetFraction;
        }

        ValueText = new MetricValue(_type, _displayValue, null, true).Format();
        return moving;
    }
}

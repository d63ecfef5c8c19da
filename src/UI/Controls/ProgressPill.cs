/*
 * Draws a rounded bar: the track spans the whole width and the fill grows from the left in
 * proportion to Fraction. All three properties are registered with AffectsRender, so a change to
 * any of them redraws the bar.
 */
using System.Windows;
using System.Windows.Media;

namespace Metric.UI.Controls;

/// <summary>A rounded bar: <see cref="Track"/> full length, <see cref="Fill"/> up to <see cref="Fraction"/>.</summary>
public sealed class ProgressPill : FrameworkElement
{
    public static readonly DependencyProperty FractionProperty = DependencyProperty.Register(nameof(Fraction),
        typeof(double), typeof(ProgressPill), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FillProperty = DependencyProperty.Register(nameof(Fill),
        typeof(Brush), typeof(ProgressPill), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TrackProperty = DependencyProperty.Register(nameof(Track),
        typeof(Brush), typeof(ProgressPill), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>0..1.</summary>
    public double Fraction { get => (double)GetValue(FractionProperty); set => SetValue(FractionProperty, value); }
    public Brush? Fill { get => (Brush?)GetValue(FillProperty); set => SetValue(FillProperty, value); }
    public Brush? Track { get => (Brush?)GetValue(TrackProperty); set => SetValue(TrackProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        // A corner radius of half the height makes both ends fully round.
        double w = ActualWidth, h = ActualHeight, r = h / 2;
        dc.DrawRoundedRectangle(Track, null, new Rect(0, 0, w, h), r, r);
        // The fill width is the full width times Fraction, clamped to 0..1. For example, 0.4 on a
        // 100 px bar gives 40 px. Math.Clamp returns NaN for NaN.
        double filled = w * Math.Clamp(Fraction, 0, 1);
        // A NaN or zero width fails this test, so only the track is drawn.
        if (filled > 0) dc.DrawRoundedRectangle(Fill, null, new Rect(0, 0, filled, h), r, r);
    }
}

/*
 * Draws a line graph of samples taken from a buffer the caller owns. SetData stores the array
 * reference and the bounds, then invalidates the control. OnRender scales the samples into the
 * control's box, fills under the line if Fill is set, and strokes the line.
 */
using System.Windows;
using System.Windows.Media;

namespace Metric.UI.Controls;

/// <summary>A small line graph of a metric's history, with the area under the line filled.</summary>
public sealed class Sparkline : FrameworkElement
{
    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(nameof(Stroke),
        typeof(Brush), typeof(Sparkline), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(nameof(StrokeThickness),
        typeof(double), typeof(Sparkline), new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FillProperty = DependencyProperty.Register(nameof(Fill),
        typeof(Brush), typeof(Sparkline), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush? Stroke { get => (Brush?)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
    public Brush? Fill { get => (Brush?)GetValue(FillProperty); set => SetValue(FillProperty, value); }

    private double[] _data = [];
    private int _count;
    private double? _min;
    private double? _max;

    /// <summary>
    /// Shows the first <paramref name="count"/> samples of <paramref name="buffer"/>, oldest first,
    /// between fixed bounds where given, else across the data's own range.
    /// </summary>
    public void SetData(double[] buffer, int count, double? min, double? max)
    {
        // Only the reference is stored, so the caller's later writes into the array appear at the
        // next render.
        _data = buffer;
        // The count is capped at the buffer's length, so a larger count can't read past the array.
        _count = Math.Min(count, buffer.Length);
        _min = min;
        _max = max;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        // At least two points are needed, because the x spacing below divides by count minus one.
        if (_count < 2) return;

        double lo = _min ?? _data.Take(_count).Min();
        double hi = _max ?? _data.Take(_count).Max();
        // Flat data would divide by zero, so the range is widened to 1. For example, all samples
        // at 50 give lo 50 and hi 51, and the line sits at the bottom.
        if (hi - lo < 1e-9) hi = lo + 1;

        double w = ActualWidth, h = ActualHeight, t = StrokeThickness;
        var points = new Point[_count];
        for (int i = 0; i < _count; i++)
        {
            double f = Math.Clamp((_data[i] - lo) / (hi - lo), 0, 1);
            // The x positions spread evenly from 0 to the width. The y position is inset by half
            // the stroke so the line isn't clipped: with height 20 and stroke 2, f = 1 gives y = 1
            // and f = 0 gives y = 19.
            points[i] = new Point(i * w / (_count - 1), t / 2 + (h - t) * (1 - f));
        }

        if (Fill != null)
        {
            var area = new StreamGeometry();
            using (var ctx = area.Open())
            {
                // The area starts at the bottom-left, runs through every point, and closes at the
                // bottom-right.
                ctx.BeginFigure(new Point(0, h), isFilled: true, isClosed: true);
                ctx.PolyLineTo(points, isStroked: false, isSmoothJoin: false);
                ctx.LineTo(new Point(w, h), isStroked: false, isSmoothJoin: false);
            }
            dc.DrawGeometry(Fill, null, area);
        }

        var line = new StreamGeometry();
        using (var ctx = line.Open())
        {
            ctx.BeginFigure(points[0], isFilled: false, isClosed: false);
            // The line starts at the first point and passes through all the rest.
            ctx.PolyLineTo(points[1..], isStroked: true, isSmoothJoin: true);
        }
        // Round joins keep sharp turns in the line from spiking.
        dc.DrawGeometry(null, new Pen(Stroke, t) { LineJoin = PenLineJoin.Round }, line);
    }
}

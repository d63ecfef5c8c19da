using System.Windows;
using Metric.Core.Configuration;

namespace Metric.Interop;

/// <summary>Work areas and the nine anchor points the widget snaps to off the taskbar.</summary>
public static class WidgetPlacement
{
    private const double Margin = 12;

    private static readonly WidgetPosition[] s_anchors =
        Enum.GetValues<WidgetPosition>().Where(p => p != WidgetPosition.Taskbar).ToArray();

    /// <summary>The px work area of the screen under the given px rectangle.</summary>
    public static System.Drawing.Rectangle WorkAreaForPx(double x, double y, double w, double h) =>
        System.Windows.Forms.Screen.FromRectangle(
            new System.Drawing.Rectangle((int)x, (int)y, Math.Max(1, (int)w), Math.Max(1, (int)h))).WorkingArea;

    /// <summary>The position moved just enough to keep the widget inside <paramref name="work"/>.</summary>
    public static (double X, double Y) Clamp(double x, double y, double w, double h, Rect work) =>
        (Math.Clamp(x, work.Left, Math.Max(work.Left, work.Right - w)),
         Math.Clamp(y, work.Top, Math.Max(work.Top, work.Bottom - h)));

    public static (double X, double Y) Anchor(WidgetPosition position, Rect work, double w, double h)
    {
        int cell = position == WidgetPosition.Taskbar ? 8 : (int)position - 1;   // 3×3 grid, row by row
        double x = (cell % 3) switch
        {
            0 => work.Left + Margin,
            1 => work.Left + (work.Width - w) / 2,
            _ => work.Right - w - Margin
        };
        double y = (cell / 3) switch
        {
            0 => work.Top + Margin,
            1 => work.Top + (work.Height - h) / 2,
            _ => work.Bottom - h - Margin
        };
        return (x, y);
    }

    /// <summary>The anchor nearest the widget's centre.</summary>
    public static WidgetPosition NearestAnchor(double x, double y, Rect work, double w, double h) =>
        s_anchors.MinBy(p =>
        {
            var (ax, ay) = Anchor(p, work, w, h);
            return (ax - x) * (ax - x) + (ay - y) * (ay - y);
        });
}

using System.Drawing;
using System.Runtime.InteropServices;
using Metric.Core.Configuration;
using static Metric.Interop.NativeMethods;

namespace Metric.Interop;

/// <summary>Where Windows' taskbar and its notification area are, in device pixels.</summary>
public readonly record struct TaskbarInfo(bool Found, Rectangle Rect, TaskbarEdge Edge, nint Hwnd, Rectangle TrayRect);

/// <summary>Finds the taskbar and works out where the widget docks on it.</summary>
public static class TaskbarHelper
{
    private const int Gap = 8;   // px kept clear of the tray and of the taskbar's far end

    public static TaskbarInfo GetTaskbar()
    {
        nint hwnd = FindWindow("Shell_TrayWnd", null);
        var data = new APPBARDATA { cbSize = (uint)Marshal.SizeOf<APPBARDATA>(), hWnd = hwnd };
        if (hwnd == 0 || SHAppBarMessage(ABM_GETTASKBARPOS, ref data) == 0)
        {
            // No taskbar (Explorer restarting): dock along the primary screen's bottom edge.
            var screen = System.Windows.Forms.Screen.PrimaryScreen!.Bounds;
            return new TaskbarInfo(false, new Rectangle(screen.Left, screen.Bottom - 48, screen.Width, 48),
                TaskbarEdge.Bottom, 0, Rectangle.Empty);
        }

        var tray = Rectangle.Empty;
        nint trayHwnd = FindWindowEx(hwnd, 0, "TrayNotifyWnd", null);
        if (trayHwnd != 0 && GetWindowRect(trayHwnd, out var r)) tray = ToRectangle(r);

        var edge = data.uEdge switch
        {
            ABE_LEFT => TaskbarEdge.Left,
            ABE_TOP => TaskbarEdge.Top,
            ABE_RIGHT => TaskbarEdge.Right,
            _ => TaskbarEdge.Bottom
        };
        return new TaskbarInfo(true, ToRectangle(data.rc), edge, hwnd, tray);
    }

    /// <summary>
    /// The px rect where a widget of the given size docks: centred across the taskbar's thickness,
    /// beside the notification area and clear of it.
    /// </summary>
    public static Rectangle ComputeTaskbarRect(TaskbarInfo taskbar, double widthPx, double heightPx)
    {
        int w = (int)Math.Ceiling(widthPx), h = (int)Math.Ceiling(heightPx);
        var bar = taskbar.Rect;
        bool hasTray = !taskbar.TrayRect.IsEmpty && bar.IntersectsWith(taskbar.TrayRect);

        if (taskbar.Edge is TaskbarEdge.Bottom or TaskbarEdge.Top)
        {
            int end = hasTray ? taskbar.TrayRect.Left : bar.Right;
            return new Rectangle(Math.Max(bar.Left + Gap, end - Gap - w), bar.Top + (bar.Height - h) / 2, w, h);
        }

        int bottom = hasTray ? taskbar.TrayRect.Top : bar.Bottom;
        return new Rectangle(bar.Left + (bar.Width - w) / 2, Math.Max(bar.Top + Gap, bottom - Gap - h), w, h);
    }

    private static Rectangle ToRectangle(RECT r) => Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
}

using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Metric.Core.Theming;
using static Metric.Interop.NativeMethods;

namespace Metric.Interop;

/// <summary>Window styling and z-order that WPF doesn't offer itself.</summary>
public static class WindowEffects
{
    /// <summary>Gives a window the theme's background and text brushes.</summary>
    public static void Apply(Window window, ColorTheme theme)
    {
        window.Background = new SolidColorBrush(ColorTheme.ParseColor(theme.Background));
        window.Foreground = new SolidColorBrush(ColorTheme.ParseColor(theme.Text));
    }

    /// <summary>A tool window: out of Alt-Tab and the taskbar, and never takes focus.</summary>
    public static void MakeOverlay(Window window, bool below)
    {
        nint hwnd = new WindowInteropHelper(window).EnsureHandle();
        int style = GetWindowLong(hwnd, GWL_EXSTYLE);
        SetWindowLong(hwnd, GWL_EXSTYLE, (style | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE) & ~WS_EX_APPWINDOW);
        if (below) SendBelowApps(window);
    }

    /// <summary>Re-asserts a topmost window above the taskbar, which rises whenever it is clicked.</summary>
    public static void KeepAboveTaskbar(Window window, nint taskbarHwnd)
    {
        if (taskbarHwnd == 0 || !window.Topmost) return;
        SetWindowPos(new WindowInteropHelper(window).Handle, HWND_TOPMOST, 0, 0, 0, 0,
            SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
    }

    /// <summary>Sends the window to the bottom of the z-order, under every app window.</summary>
    public static void SendBelowApps(Window window) =>
        SetWindowPos(new WindowInteropHelper(window).Handle, HWND_BOTTOM, 0, 0, 0, 0,
            SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
}

/*
 * Gathers the Win32 constants, structs and P/Invoke signatures in one static class. The taskbar
 * code uses FindWindow, FindWindowEx, GetWindowRect and SHAppBarMessage with APPBARDATA. The
 * window code uses the extended-style calls and SetWindowPos. The memory structs pair with
 * GlobalMemoryStatusEx and GetPerformanceInfo.
 */
using System.Runtime.InteropServices;

namespace Metric.Interop;

/// <summary>The Win32 calls Metric makes, in one place.</summary>
internal static class NativeMethods
{
    /// <summary>
    /// GWL_EXSTYLE selects the extended style word. MakeOverlay ORs in TOOLWINDOW and NOACTIVATE
    /// and clears APPWINDOW, which keeps the window off the taskbar and out of Alt-Tab.
    /// </summary>
    public const int GWL_EXSTYLE = -20;
    public const int WS_EX_TOOLWINDOW = 0x00000080;
    public const int WS_EX_APPWINDOW = 0x00040000;
    public const int WS_EX_NOACTIVATE = 0x08000000;

    /// <summary>
    /// Combined, these flags make SetWindowPos change only the z-order: the zero position and size
    /// arguments are ignored, and the window is not activated.
    /// </summary>
    public const uint SWP_NOSIZE = 0x0001;
    public const uint SWP_NOMOVE = 0x0002;
    public const uint SWP_NOACTIVATE = 0x0010;
    /// <summary>
    /// These are special insert-after values, not real windows; nint constants cannot be const, so
    /// they are static readonly.
    /// </summary>
    public static readonly nint HWND_TOPMOST = -1;
    public static readonly nint HWND_BOTTOM = 1;

    /// <summary>
    /// ABM_GETTASKBARPOS fills APPBARDATA.rc and uEdge. No bottom value is declared because
    /// TaskbarHelper maps any other edge to Bottom.
    /// </summary>
    public const uint ABM_GETTASKBARPOS = 0x00000005;
    public const uint ABE_LEFT = 0, ABE_TOP = 1, ABE_RIGHT = 2;

    /// <summary>
    /// Sequential layout keeps the fields in Win32 order; dwLength must hold the struct's size
    /// before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    /// <summary>
    /// The UIntPtr fields are pointer-sized, so the struct's size depends on the process bitness.
    /// The memory counts are in pages; multiply them by PageSize to get bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PERFORMANCE_INFORMATION
    {
        public uint cb;
        public UIntPtr CommitTotal;
        public UIntPtr CommitLimit;
        public UIntPtr CommitPeak;
        public UIntPtr PhysicalTotal;
        public UIntPtr PhysicalAvailable;
        public UIntPtr SystemCache;
        public UIntPtr KernelTotal;
        public UIntPtr KernelPaged;
        public UIntPtr KernelNonpaged;
        public UIntPtr PageSize;
        public uint HandleCount;
        public uint ProcessCount;
        public uint ThreadCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    /// <summary>
    /// cbSize must be Marshal.SizeOf&lt;APPBARDATA&gt;(), as GetTaskbar sets it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct APPBARDATA
    {
        public uint cbSize;
        public nint hWnd;
        public uint uCallbackMessage;
        public uint uEdge;
        public RECT rc;
        public nint lParam;
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why a false return happened.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

    [DllImport("psapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetPerformanceInfo(ref PERFORMANCE_INFORMATION pPerformanceInformation, uint cb);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    public static extern int GetWindowLong(nint hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    public static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);

    /// <summary>
    /// The Unicode CharSet matches the W entry point; a null class or name matches any window.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode)]
    public static extern nint FindWindow(string? lpClassName, string? lpWindowName);

    [DllImport("user32.dll", EntryPoint = "FindWindowExW", CharSet = CharSet.Unicode)]
    public static extern nint FindWindowEx(nint hWndParent, nint hWndChildAfter, string? lpszClass, string? lpszWindow);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetWindowRect(nint hWnd, out RECT lpRect);

    /// <summary>
    /// Returns zero when the taskbar position cannot be read, which sends GetTaskbar to its
    /// primary-screen fallback.
    /// </summary>
    [DllImport("shell32.dll")]
    public static extern nint SHAppBarMessage(uint dwMessage, ref APPBARDATA pData);
}

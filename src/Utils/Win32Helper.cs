using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace PaceMateApp.Utils;

/// <summary>
/// Window calls that WPF does not offer.
/// </summary>
public static class Win32Helper
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x00000020;
    private const int WS_EX_LAYERED = 0x00080000;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    /// <summary>
    /// Lets mouse clicks pass through <paramref name="window"/> to what lies below it (or stops
    /// that again), through the window's extended style. A window without a handle yet is left
    /// alone.
    /// </summary>
    public static void SetClickThrough(Window window, bool clickThrough)
    {
        IntPtr hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero) return;
        long stil = GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();
        stil = clickThrough
            ? stil | WS_EX_TRANSPARENT | WS_EX_LAYERED
            : stil & ~WS_EX_TRANSPARENT;
        SetWindowLongPtr(hwnd, GWL_EXSTYLE, new IntPtr(stil));
    }
}

/*
 * Turns on the dark title bar by setting a DWM attribute on the window's native handle; when that
 * call returns a nonzero result, it retries with the attribute number that older Windows builds
 * use.
 */
using System.Windows;
using System.Windows.Interop;

namespace NvrViewer.Services;

/// <summary>Gives a window the dark title bar of Windows 10 and 11.</summary>
public static class WindowChromeHelper
{
    private const int UseImmersiveDarkMode = 20;
    private const int UseImmersiveDarkModeBefore20H1 = 19;

    public static void ApplyDarkTitleBar(Window window)
    {
        nint hwnd = new WindowInteropHelper(window).Handle;
        int enabled = 1;
        if (NativeMethods.DwmSetWindowAttribute(hwnd, UseImmersiveDarkMode, ref enabled, sizeof(int)) != 0)
            NativeMethods.DwmSetWindowAttribute(hwnd, UseImmersiveDarkModeBefore20H1, ref enabled, sizeof(int));
    }
}

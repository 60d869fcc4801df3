using System.Windows.Input;

namespace NvrViewer.Services;

/// <summary>A system-wide shortcut registered against the main window with RegisterHotKey.</summary>
public sealed class GlobalHotkey
{
    private const int HotkeyId = 0x4E56;
    private const int WmHotkey = 0x0312;
    private const uint ModNoRepeat = 0x4000;

    private nint _hwnd;

    /// <summary>The shortcut registered now; null when none is.</summary>
    public HotkeyGesture? Registered { get; private set; }

    public void Attach(nint hwnd) => _hwnd = hwnd;

    /// <summary>Registers the shortcut in place of the current one; false when another program holds it.</summary>
    public bool TryRegister(HotkeyGesture gesture)
    {
        Unregister();
        // WPF's ModifierKeys have the values of RegisterHotKey's MOD_ALT, MOD_CONTROL, MOD_SHIFT and MOD_WIN.
        if (_hwnd == 0 || !NativeMethods.RegisterHotKey(_hwnd, HotkeyId, (uint)gesture.Modifiers | ModNoRepeat,
                (uint)KeyInterop.VirtualKeyFromKey(gesture.Key)))
            return false;
        Registered = gesture;
        return true;
    }

    public void Unregister()
    {
        if (Registered is null) return;
        NativeMethods.UnregisterHotKey(_hwnd, HotkeyId);
        Registered = null;
    }

    public static bool IsHotkeyMessage(int msg, nint wParam) => msg == WmHotkey && wParam == HotkeyId;
}

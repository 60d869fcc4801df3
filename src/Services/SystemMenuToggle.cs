namespace NvrViewer.Services;

/// <summary>A check item added to the window's system menu, such as "Always on top".</summary>
public sealed class SystemMenuToggle
{
    // The system keeps the low four bits of WM_SYSCOMMAND's wParam, so the id is a multiple of 16.
    private const int CommandId = 0x1000;
    private const int WmSysCommand = 0x0112;
    private const uint MfString = 0x0, MfSeparator = 0x800, MfChecked = 0x8, MfUnchecked = 0x0;

    private readonly nint _menu;

    private SystemMenuToggle(nint menu) => _menu = menu;

    /// <summary>Adds the item below a separator; null when the window has no system menu.</summary>
    public static SystemMenuToggle? Attach(nint hwnd, string text)
    {
        nint menu = NativeMethods.GetSystemMenu(hwnd, false);
        if (menu == 0) return null;
        NativeMethods.AppendMenu(menu, MfSeparator, 0, null);
        NativeMethods.AppendMenu(menu, MfString, CommandId, text);
        return new SystemMenuToggle(menu);
    }

    public void SetChecked(bool isChecked) => NativeMethods.CheckMenuItem(_menu, CommandId, isChecked ? MfChecked : MfUnchecked);

    public static bool IsCommand(int msg, nint wParam) => msg == WmSysCommand && (wParam & 0xFFF0) == CommandId;
}

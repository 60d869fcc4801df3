using System.Windows.Input;

namespace NvrViewer.Services;

/// <summary>A global shortcut: modifiers (at least Ctrl, Alt or Win) and a main key.</summary>
public readonly record struct HotkeyGesture(ModifierKeys Modifiers, Key Key)
{
    public bool IsValid => HasRequiredModifier(Modifiers) && IsMainKey(Key);

    /// <summary>The key pressed, also when Alt turns it into a system key or an IME processes it.</summary>
    public static Key ResolveKey(KeyEventArgs e) => e.Key switch
    {
        Key.System => e.SystemKey,
        Key.ImeProcessed => e.ImeProcessedKey,
        _ => e.Key,
    };

    /// <summary>Shift alone is not enough: it would take over ordinary typing.</summary>
    public static bool HasRequiredModifier(ModifierKeys modifiers)
        => (modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) != 0;

    /// <summary>False for the modifier keys themselves, which cannot be the main key.</summary>
    public static bool IsMainKey(Key key) => key is not (Key.None or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt
        or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin or Key.System or Key.ImeProcessed);

    /// <summary>For display, such as "Ctrl+Alt+V".</summary>
    public override string ToString()
    {
        var parts = new List<string>();
        if (Modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (Modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (Modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (Modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        parts.Add(Key is >= Key.D0 and <= Key.D9 ? ((int)(Key - Key.D0)).ToString() : Key.ToString());
        return string.Join("+", parts);
    }
}

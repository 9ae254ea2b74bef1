namespace Common.Core.Models;

/// <summary>
/// A keyboard shortcut: a key plus an optional modifier set (Ctrl/Shift/Alt/Windows),
/// stored as an explicit flag set so the modifier combination is configurable rather
/// than fixed. Key is a Win32 virtual-key code.
/// </summary>
public sealed class KeyCombo
{
    public bool Ctrl { get; set; }
    public bool Shift { get; set; }
    public bool Alt { get; set; }
    /// <summary>Also called the Windows logo / Super key.</summary>
    public bool Win { get; set; }
    public int Key { get; set; }

    /// <summary>MOD_* value for Win32 RegisterHotKey (MOD_ALT=1, MOD_CONTROL=2, MOD_SHIFT=4, MOD_WIN=8).</summary>
    public int ToModifierFlags()
    {
        // Bits match the Win32 MOD_* constants; for example, Ctrl+Shift gives 0x6 and Win+Alt
        // gives 0x9.
        var flags = 0;
        if (Ctrl) flags |= 0x0002;
        if (Alt) flags |= 0x0001;
        if (Shift) flags |= 0x0004;
        if (Win) flags |= 0x0008;
        return flags;
    }

    /// <summary>E.g. "Ctrl + Shift + G" or "Win + F5" — modifiers joined, with the
    /// Windows logo key rendered as "Win".</summary>
    public string ToDisplayString()
    {
        // Modifiers always appear in the order Ctrl, Alt, Shift, Win, whatever order the flags
        // were set in.
        var parts = new List<string>();
        if (Ctrl) parts.Add("Ctrl");
        if (Alt) parts.Add("Alt");
        if (Shift) parts.Add("Shift");
        if (Win) parts.Add("Win");
        parts.Add(VirtualKeyName(Key));
        return string.Join(" + ", parts);
    }

    /// <summary>
    /// Every modifier must agree exactly, so Ctrl+G does not match a Ctrl+Shift+G press.
    /// </summary>
    public bool Matches(int vkCode, bool ctrl, bool shift, bool alt, bool win) =>
        Key == vkCode && Ctrl == ctrl && Shift == shift && Alt == alt && Win == win;

    /// <summary>
    /// F-keys count from 0x6F, so 0x70 gives "F1"; unlisted codes render as two-digit hex, e.g. 0x5
    /// gives "0x05".
    /// </summary>
    private static string VirtualKeyName(int vk) => vk switch
    {
        >= 0x30 and <= 0x39 => ((char)vk).ToString(),       // 0-9
        >= 0x41 and <= 0x5A => ((char)vk).ToString(),       // A-Z
        >= 0x70 and <= 0x87 => $"F{vk - 0x6F}",            // F1-F24
        0xBE => ".",
        0xBC => ",",
        0xBF => "/",
        0xBA => ";",
        0xDE => "'",
        0xDB => "[",
        0xDD => "]",
        0xDC => "\\",
        0xBD => "-",
        0xBB => "=",
        0xC0 => "`",
        0x20 => "Space",
        0x09 => "Tab",
        0x0D => "Enter",
        0x1B => "Escape",
        0x08 => "Backspace",
        0x2E => "Delete",
        0x24 => "Home",
        0x23 => "End",
        0x21 => "PageUp",
        0x22 => "PageDown",
        0x25 => "Left",
        0x26 => "Up",
        0x27 => "Right",
        0x28 => "Down",
        _ => $"0x{vk:X2}"
    };
}

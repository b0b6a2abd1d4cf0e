/*
 * Describes a keyboard shortcut as a set of modifier flags plus one key, and renders it as text
 * such as "Ctrl + Shift + S". Modifiers combine bitwise, while the key is a single value, and a
 * shortcut with no key counts as empty whatever its modifiers.
 */
namespace Zenrenor.Core.Input;

/// <summary>
/// These are bit flags, so Control | Shift is 0x0006. The values match the Win32 hotkey modifier
/// flags.
/// </summary>
[Flags]
public enum HotkeyModifiers : uint
{
    None = 0,
    Alt = 0x0001,
    Control = 0x0002,
    Shift = 0x0004,
    Windows = 0x0008,
    /// <summary>
    /// An alias with the same value as Windows, so both names test the same bit.
    /// </summary>
    Win = Windows,
}

public enum HotkeyKey : uint
{
    /// <summary>
    /// Values match Windows virtual-key codes; None marks an unset key.
    /// </summary>
    None = 0x00,
    Backspace = 0x08,
    Tab = 0x09,
    Enter = 0x0D,
    Escape = 0x1B,
    Space = 0x20,
    PageUp = 0x21,
    PageDown = 0x22,
    End = 0x23,
    Home = 0x24,
    Left = 0x25,
    Up = 0x26,
    Right = 0x27,
    Down = 0x28,
    PrintScreen = 0x2C,
    Insert = 0x2D,
    Delete = 0x2E,
    D0 = 0x30,
    D1 = 0x31,
    D2 = 0x32,
    D3 = 0x33,
    D4 = 0x34,
    D5 = 0x35,
    D6 = 0x36,
    D7 = 0x37,
    D8 = 0x38,
    D9 = 0x39,
    A = 0x41,
    B = 0x42,
    C = 0x43,
    D = 0x44,
    E = 0x45,
    F = 0x46,
    G = 0x47,
    H = 0x48,
    I = 0x49,
    J = 0x4A,
    K = 0x4B,
    L = 0x4C,
    M = 0x4D,
    N = 0x4E,
    O = 0x4F,
    P = 0x50,
    Q = 0x51,
    R = 0x52,
    S = 0x53,
    T = 0x54,
    U = 0x55,
    V = 0x56,
    W = 0x57,
    X = 0x58,
    Y = 0x59,
    Z = 0x5A,
    NumberPad0 = 0x60,
    NumberPad1 = 0x61,
    NumberPad2 = 0x62,
    NumberPad3 = 0x63,
    NumberPad4 = 0x64,
    NumberPad5 = 0x65,
    NumberPad6 = 0x66,
    NumberPad7 = 0x67,
    NumberPad8 = 0x68,
    NumberPad9 = 0x69,
    Multiply = 0x6A,
    Add = 0x6B,
    Subtract = 0x6D,
    Decimal = 0x6E,
    Divide = 0x6F,
    F1 = 0x70,
    F2 = 0x71,
    F3 = 0x72,
    F4 = 0x73,
    F5 = 0x74,
    F6 = 0x75,
    F7 = 0x76,
    F8 = 0x77,
    F9 = 0x78,
    F10 = 0x79,
    F11 = 0x7A,
    F12 = 0x7B,
    F13 = 0x7C,
    F14 = 0x7D,
    F15 = 0x7E,
    F16 = 0x7F,
    F17 = 0x80,
    F18 = 0x81,
    F19 = 0x82,
    F20 = 0x83,
    F21 = 0x84,
    F22 = 0x85,
    F23 = 0x86,
    F24 = 0x87,
    /// <summary>
    /// Listed out of numeric order; these values fall between Z and NumberPad0.
    /// </summary>
    LWin = 0x5B,
    RWin = 0x5C,
    Apps = 0x5D
}

public readonly record struct Hotkey(HotkeyModifiers Modifiers, HotkeyKey Key)
{
    /// <summary>
    /// Only the key decides emptiness, so Hotkey(Control, None) is empty and prints "None".
    /// </summary>
    public bool IsEmpty => Key == HotkeyKey.None;

    public override string ToString()
    {
        if (IsEmpty) return "None";
        var parts = new List<string>(5);
        // Modifiers always print in the order Ctrl, Alt, Shift, Win, whatever their bit values.
        if (Modifiers.HasFlag(HotkeyModifiers.Control)) parts.Add("Ctrl");
        if (Modifiers.HasFlag(HotkeyModifiers.Alt)) parts.Add("Alt");
        if (Modifiers.HasFlag(HotkeyModifiers.Shift)) parts.Add("Shift");
        if (Modifiers.HasFlag(HotkeyModifiers.Windows)) parts.Add("Win");
        // The enum member name becomes the label, so D5 prints as "D5", not "5"; an undefined
        // value prints as its number.
        parts.Add(Key.ToString());
        return string.Join(" + ", parts);
    }
}

/*
 * A focusable field that records a keyboard shortcut. Focusing it, by keyboard or by clicking the
 * bordered box, swaps the label for a prompt. The next key press that maps to a shortcut key is
 * combined with the held modifiers, stored, displayed and raised through HotkeyChanged. Escape
 * restores the stored shortcut's text, Backspace or Delete clears it, and losing focus shows the
 * stored shortcut again. ShowProblem lets a caller put a message under the field.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Zenrenor.Core.Input;

namespace Zenrenor.App.Views;

public sealed class HotkeyBox : UserControl
{
    private readonly TextBlock _display;
    private readonly TextBlock _problem;
    /// <summary>
    /// Replaced on every accepted key, and reset to its default value by Backspace or Delete.
    /// </summary>
    private Hotkey _hotkey;

    public HotkeyBox(Hotkey initial)
    {
        _hotkey = initial;
        var palette = DualPalette.Resolve();

        Focusable = true;
        MinWidth = 190;
        _display = new TextBlock { Text = Describe(initial), Foreground = palette.Heading, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        _problem = new TextBlock { FontSize = 11, Foreground = palette.Bad, TextWrapping = TextWrapping.Wrap, IsVisible = false };

        var border = new Border
        {
            Background = palette.Field,
            CornerRadius = new Avalonia.CornerRadius(6),
            Padding = new Avalonia.Thickness(10, 6),
            Child = _display,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // Clicking focuses the control, which raises GotFocus and shows the prompt.
        border.PointerPressed += (_, _) => Focus();

        Content = new StackPanel { Spacing = 3, Children = { border, _problem } };

        GotFocus += (_, _) =>
        {
            _display.Text = "Press the keys you want…";
            _problem.IsVisible = false;
        };
        LostFocus += (_, _) => _display.Text = Describe(_hotkey);
        KeyDown += OnKeyDown;
    }

    public event EventHandler<Hotkey>? HotkeyChanged;

    public void ShowProblem(string message)
    {
        _problem.Text = message;
        _problem.IsVisible = true;
        // Shows whatever _hotkey holds now, which replaces the prompt if the field still has
        // focus.
        _display.Text = Describe(_hotkey);   // put the working shortcut back on screen
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Every key is marked handled, even ignored ones, so none of them passes on as an ordinary
        // key press while the field has focus.
        e.Handled = true;

        if (e.Key is Key.Escape)
        {
            // Leaving the shortcut as it is, not blanking it.
            _display.Text = Describe(_hotkey);
            return;
        }

        // Delete is caught here, so it clears the shortcut and is never recorded, although
        // ToHotkeyKey maps it.
        if (e.Key is Key.Back or Key.Delete)
        {
            _hotkey = default;
            _display.Text = "None";
            HotkeyChanged?.Invoke(this, _hotkey);
            return;
        }

        // A modifier pressed alone waits for the main key, whose event carries the held modifiers
        // in e.KeyModifiers.
        if (e.Key is Key.LWin or Key.RWin or Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt)
        {
            return;
        }

        HotkeyKey? key = ToHotkeyKey(e.Key);

        // Unmapped keys, such as Tab or the arrows, are ignored and the prompt stays.
        if (key is not { } mapped)
        {
            return;
        }

        var modifiers = HotkeyModifiers.None;

        if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
            modifiers |= HotkeyModifiers.Control;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            modifiers |= HotkeyModifiers.Shift;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Alt))
            modifiers |= HotkeyModifiers.Alt;
        // Meta is stored as the Windows modifier.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Meta))
            modifiers |= HotkeyModifiers.Windows;

        _hotkey = new Hotkey(modifiers, mapped);
        _display.Text = Describe(_hotkey);
        _problem.IsVisible = false;
        HotkeyChanged?.Invoke(this, _hotkey);
    }

    private static string Describe(Hotkey hotkey) => hotkey.IsEmpty ? "None" : hotkey.ToString();

    /// <summary>
    /// Translates an Avalonia key to the platform-neutral one, or <c>null</c> for a key that
    /// cannot be used as a shortcut.
    /// </summary>
    private static HotkeyKey? ToHotkeyKey(Key key) => key switch
    {
        >= Key.A and <= Key.Z => (HotkeyKey)((uint)HotkeyKey.A + (uint)(key - Key.A)),
        >= Key.D0 and <= Key.D9 => (HotkeyKey)((uint)HotkeyKey.D0 + (uint)(key - Key.D0)),
        >= Key.F1 and <= Key.F12 => (HotkeyKey)((uint)HotkeyKey.F1 + (uint)(key - Key.F1)),
        Key.PrintScreen => HotkeyKey.PrintScreen,
        Key.Insert => HotkeyKey.Insert,
        Key.Delete => HotkeyKey.Delete,
        Key.Home => HotkeyKey.Home,
        Key.End => HotkeyKey.End,
        Key.PageUp => HotkeyKey.PageUp,
        Key.PageDown => HotkeyKey.PageDown,
        Key.Space => HotkeyKey.Space,
        _ => null,
    };
}

/*
 * A modal window that asks for new pixel dimensions and hands them back through AskAsync. The
 * constructor fills two number fields with the current size and records the starting aspect ratio.
 * Each field's ValueChanged handler rewrites the other field while "Keep proportions" is checked,
 * and the _syncing flag stops those two updates from bouncing back and forth. Both buttons close
 * the window, but only the confirming one stores a result, so a null Result means the dialog was
 * cancelled.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Zenrenor.App.Views;

namespace Zenrenor.App.Editor.Dialogs;

/// <summary>Asks for new pixel dimensions for the image, optionally keeping its proportions.</summary>
public sealed class ResizeImageDialog : Window
{
    private readonly DualPalette _palette;
    private readonly NumericUpDown _width;
    private readonly NumericUpDown _height;
    private readonly CheckBox _lockAspect;
    /// <summary>
    /// The width-to-height ratio of the original image, fixed at construction so that repeated
    /// edits always scale from the starting shape rather than from values that have already been
    /// rounded.
    /// </summary>
    private readonly double _aspect;
    /// <summary>
    /// Set while one field writes the other, so the second field's ValueChanged handler returns
    /// early instead of writing back.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Stays null unless the confirming button is clicked while both fields hold a value.
    /// </summary>
    private (int Width, int Height)? _result;

    public ResizeImageDialog(int currentWidth, int currentHeight)
    {
        _palette = DualPalette.Resolve();
        // A height of zero or less falls back to a ratio of 1, which avoids dividing by zero.
        _aspect = currentHeight <= 0 ? 1 : (double)currentWidth / currentHeight;

        Title = "Resize image";
        Width = 340;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = _palette.Panel;

        _width = NumberField(currentWidth, "Width in pixels");
        _height = NumberField(currentHeight, "Height in pixels");
        _lockAspect = new CheckBox { Content = EditorAccessibility.Decorative(new TextBlock { Text = "Keep proportions", FontSize = 12 }), IsChecked = true };
        EditorAccessibility.Label(_lockAspect, "Keep proportions", "Changing one dimension adjusts the other to match");

        // These handlers are attached after both fields already hold their starting values, so
        // setting those values does not trigger a sync.
        _width.ValueChanged += (_, _) => SyncFromWidth();
        _height.ValueChanged += (_, _) => SyncFromHeight();

        var cancel = Choice("Cancel", "Close without resizing", confirmed: false, primary: false);
        var ok = Choice("Resize", "Resamples the image to the size above", confirmed: true, primary: true);

        Content = new Border
        {
            Padding = new Thickness(24),
            Child = new StackPanel
            {
                Spacing = 16,
                Children =
                {
                    EditorAccessibility.Decorative(new TextBlock { Text = "Resize image", FontSize = 16, FontWeight = FontWeight.SemiBold, Foreground = _palette.Heading }),
                    Field("Width", _width),
                    Field("Height", _height),
                    _lockAspect,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, ok } }
                }
            }
        };

        Opened += delegate { _width.Focus(); };
    }

    public (int Width, int Height)? Result => _result;

    private void SyncFromWidth()
    {
        // Nothing is synced when the lock is off, when the field is empty, or when its value is
        // not positive.
        if (_syncing || _lockAspect.IsChecked != true || _width.Value is not { } w || w <= 0)
        {
            return;
        }

        _syncing = true;
        // For an 800×600 image the ratio is about 1.3333, so a width of 400 gives a height of 300.
        // Math.Max keeps the result at 1 pixel or more.
        _height.Value = Math.Max(1, Math.Round(w / (decimal)_aspect));
        _syncing = false;
    }

    private void SyncFromHeight()
    {
        if (_syncing || _lockAspect.IsChecked != true || _height.Value is not { } h || h <= 0)
        {
            return;
        }

        _syncing = true;
        // With the same 800×600 ratio, a height of 300 gives a width of 400.
        _width.Value = Math.Max(1, Math.Round(h * (decimal)_aspect));
        _syncing = false;
    }

    private static NumericUpDown NumberField(int value, string name)
    {
        // Minimum and Maximum limit the value to the range 1–20000, and the "0" format shows it as
        // a whole number.
        var field = new NumericUpDown
        {
            Value = value,
            Minimum = 1,
            Maximum = 20000,
            Increment = 1,
            FormatString = "0",
            Width = 140
        };
        AutomationProperties.SetName(field, name);
        return field;
    }

    private Control Field(string label, NumericUpDown box)
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Children =
            {
                EditorAccessibility.Decorative(new TextBlock { Text = label, Width = 60, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Foreground = _palette.Body }),
                box
            }
        };
    }

    private Button Choice(string label, string help, bool confirmed, bool primary)
    {
        var button = new Button { Content = EditorAccessibility.Decorative(new TextBlock { Text = label, FontSize = 12 }), Padding = new Thickness(14, 8) };
        if (primary)
        {
            button.Classes.Add("primary");
        }

        EditorAccessibility.Label(button, label, help);
        button.Click += delegate
        {
            // The decimal values are cast to int. If either field is empty, the result stays null,
            // which is the same outcome as cancelling.
            if (confirmed && _width.Value is { } w && _height.Value is { } h)
            {
                _result = ((int)w, (int)h);
            }

            Close();
        };
        return button;
    }

    /// <summary>Returns the new dimensions, or <see langword="null"/> when cancelled.</summary>
    public static async Task<(int Width, int Height)?> AskAsync(Window owner, int currentWidth, int currentHeight)
    {
        ArgumentNullException.ThrowIfNull(owner);
        var dialog = new ResizeImageDialog(currentWidth, currentHeight);
        // This call waits until the window closes through either button.
        await dialog.ShowDialog(owner);
        return dialog.Result;
    }
}

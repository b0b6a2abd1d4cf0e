/*
 * Builds a tinted, screen-reader-labelled text banner and a preview control for review dialogs.
 * The preview converts a SkiaSharp bitmap, sizes itself to it, and draws it with an edge line and
 * an optional padded highlight box. Nothing is drawn until Show is called, and unloading releases
 * the bitmap.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;
using Zenrenor.App.QuickAnnotate;

namespace Zenrenor.App.Editor.Dialogs;

/// <summary>
/// Informational banner shown above a review dialog's preview.
/// </summary>
public sealed class ReviewBanner : Border
{
    public string Text { get; }

    public ReviewBanner(string text, Color accent, IBrush textBrush)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        Text = text;
        Padding = new Thickness(10, 8);
        CornerRadius = new CornerRadius(6);
        BorderThickness = new Thickness(1);
        BorderBrush = new SolidColorBrush(accent, 0.55);
        // The fill keeps the accent's RGB but uses alpha 40 of 255, so the tint stays faint.
        Background = new SolidColorBrush(Color.FromArgb(40, accent.R, accent.G, accent.B));
        Child = EditorAccessibility.Decorative(new TextBlock
        {
            Text = text,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = textBrush
        });
        // The banner is informational, not a button- give it a single announced role/name.
        EditorAccessibility.Label(this, text);
    }
}

/// <summary>
/// Review-dialog preview surface: draws a bitmap snapshot with a 1px border and an
/// optional highlight box around a given region.
/// </summary>
internal sealed class RedactPreview : Control
{
    private Bitmap? _image;
    private SKRectI? _highlight;

    public Color EdgeColor { get; set; } = Colors.Gray;
    public Color HighlightColor { get; set; } = Colors.Red;

    public void Show(SKBitmap bitmap)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        // The old bitmap is disposed only after the new one is stored, so _image never refers to a
        // disposed bitmap.
        var previous = _image;
        _image = QuickAnnotateCanvas.ToAvalonia(bitmap);
        previous?.Dispose();
        // Sizing to the bitmap's pixels lets a highlight given in bitmap pixels land on the
        // matching part of the image.
        Width = bitmap.Width;
        Height = bitmap.Height;
        InvalidateVisual();
    }

    public void Highlight(SKRectI? box)
    {
        _highlight = box;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        if (_image is null)
        {
            return;
        }
        context.DrawImage(_image, new Rect(0, 0, Bounds.Width, Bounds.Height));
        // The half-pixel offset centres the 1px stroke on a pixel row, so the edge stays sharp.
        context.DrawRectangle(new Pen(new SolidColorBrush(EdgeColor), 1), new Rect(0.5, 0.5, Bounds.Width - 1, Bounds.Height - 1));
        if (_highlight is { } box)
        {
            var pen = new Pen(new SolidColorBrush(HighlightColor), 2);
            // Padding of 4 per side keeps the stroke off the region: a 20x20 box at (10,10)
            // becomes a 28x28 rectangle at (6,6).
            context.DrawRectangle(pen, new Rect(box.Left - 4, box.Top - 4, box.Width + 8, box.Height + 8));
        }
    }

    protected override void OnUnloaded(global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        _image?.Dispose();
        // With the field cleared, Render draws nothing until Show is called again.
        _image = null;
        base.OnUnloaded(e);
    }
}

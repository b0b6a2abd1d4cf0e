/*
 * Runs a borderless, always-on-top window that shows webcam frames inside a clipped circular or
 * rounded-square frame. The constructor builds the frame around an Image, lets a left press drag
 * the window, and attaches a context menu. Each menu item moves the window to a corner that
 * CornerPosition computes from the recording bounds. ShowFrame copies each frame's 4-byte pixels
 * row by row into a Bgra8888 WriteableBitmap, recreating it when the frame size changes, and
 * ShowNoAccess swaps the image for a message panel. The bitmap is disposed when the window closes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Zenrenor.Core.Recording;
using Zenrenor.App.Design;
using Zenrenor.App.Views;
using Zenrenor.App.Settings;

namespace Zenrenor.App.Recording;

/// <summary>The draggable webcam preview during recording: a circular or rounded-square bubble
/// that floats above the screen capture.</summary>
public sealed class WebcamBubbleWindow : Window
{
    /// <summary>
    /// Inset in device pixels from the recording edges when the bubble snaps to a corner.
    /// </summary>
    const int CornerMargin = 24;
    /// <summary>
    /// The recording region in device pixels; only corner snapping reads it.
    /// </summary>
    private readonly PixelRect _recordingBounds;
    private readonly Image _image;
    private readonly Border _frame;
    /// <summary>
    /// Created by the first frame with a positive size and recreated whenever the frame size
    /// changes.
    /// </summary>
    private WriteableBitmap? _bitmap;

    /// <summary>Bubble side length in device pixels for a chosen size.</summary>
    public static int SideLength(WebcamBubbleSize size) => size switch
    {
        WebcamBubbleSize.Small => 140,
        WebcamBubbleSize.Large => 260,
        _ => 200,
    };

    /// <summary>
    /// Used as the Width and Height of the window, frame and image. The snap menu multiplies it by
    /// RenderScaling to get device pixels.
    /// </summary>
    public int Diameter { get; }
    public WebcamBubbleShape Shape { get; }

    public WebcamBubbleWindow(PixelRect recordingBounds,
        WebcamBubbleShape shape = WebcamBubbleShape.Circle,
        WebcamBubbleSize size = WebcamBubbleSize.Medium)
    {
        _recordingBounds = recordingBounds;
        Shape = shape;
        Diameter = SideLength(size);
        Title = "Webcam";
        SystemDecorations = SystemDecorations.None;
        Topmost = true;
        CanResize = false;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        Width = Height = Diameter;
        Background = null;
        // Transparency is requested first, with no transparency as the fallback, so the area
        // outside the rounded frame can show through where the platform supports it.
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent, WindowTransparencyLevel.None };
        WindowStartupLocation = WindowStartupLocation.Manual;

        _image = new Image
        {
            Width = Diameter, Height = Diameter,
            Stretch = Stretch.UniformToFill,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        // A circle uses half the side as its radius, so a 200 side gives a radius of 100; the
        // square shape uses a fixed 8.
        var corner = shape == WebcamBubbleShape.Circle ? new CornerRadius(Diameter / 2.0) : new CornerRadius(8);
        _frame = new Border
        {
            Width = Diameter, Height = Diameter,
            CornerRadius = corner,
            ClipToBounds = true,
            BorderBrush = Brushes.White, BorderThickness = new Thickness(3),
            Background = Tokens.SurfaceOverlayBrush, Child = _image,
        };
        var surface = _frame;
        Content = surface;
        // Drag the bubble by its face. Right-click opens the corner snap menu.
        surface.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            // Leave clicks on a context-menu item alone.
            if (e.Source is Avalonia.Visual source &&
                source.FindAncestorOfType<Avalonia.Controls.MenuItem>(true) is not null)
            {
                return;
            }
            // Hands the move to the windowing system for the rest of the press.
            BeginMoveDrag(e);
        };
        surface.ContextMenu = BuildCornerMenu();
        AutomationProperties.SetName(this, "Webcam preview");
        AutomationProperties.SetHelpText(surface,
            "Shows your webcam while recording, and is included in the recording. " +
            "Drag it anywhere on screen, or right-click to snap it to a corner.");
    }

    private ContextMenu BuildCornerMenu()
    {
        MenuItem Item(string header, WebcamBubbleCorner corner)
        {
            var item = new MenuItem { Header = header };
            // RenderScaling is read at click time and the side is rounded up to device pixels. At
            // a scaling of 1.5, a 200 side becomes 300.
            item.Click += (_, _) => Position = CornerPosition(_recordingBounds,
                (int)Math.Ceiling(Diameter * RenderScaling), corner).ToWindow();
            return item;
        }
        return new ContextMenu
        {
            ItemsSource = new Control[]
            {
                Item("Snap to top-left corner", WebcamBubbleCorner.TopLeft),
                Item("Snap to top-right corner", WebcamBubbleCorner.TopRight),
                Item("Snap to bottom-left corner", WebcamBubbleCorner.BottomLeft),
                Item("Snap to bottom-right corner", WebcamBubbleCorner.BottomRight),
            },
        };
    }

    /// <summary>Top-left device pixel of the bubble in a given corner of the recording
    /// region, inset by <see cref="CornerMargin"/> and clamped so the bubble never lands
    /// off the recording. Pure geometry.</summary>
    internal static PixelPoint CornerPosition(PixelRect bounds, int sideLength, WebcamBubbleCorner corner)
    {
        // Largest top-left position that keeps the bubble inside the region. When the region is
        // smaller than the bubble, Math.Max(0, …) pins this to the region's origin.
        var maxX = bounds.X + Math.Max(0, bounds.Width - sideLength);
        var maxY = bounds.Y + Math.Max(0, bounds.Height - sideLength);
        // Left corners inset from the left edge, right corners inset back from maxX. With bounds
        // (0,0,1920,1080), a side of 300 and BottomRight, maxX is 1620, x is 1596 and y is 756.
        var x = corner is WebcamBubbleCorner.TopLeft or WebcamBubbleCorner.BottomLeft
            ? bounds.X + CornerMargin : maxX - CornerMargin;
        var y = corner is WebcamBubbleCorner.TopLeft or WebcamBubbleCorner.TopRight
            ? bounds.Y + CornerMargin : maxY - CornerMargin;
        // Clamping keeps the inset inside the region. With a width of 310 and a side of 300, maxX
        // is 10, so a TopLeft x of 24 becomes 10.
        return new PixelPoint(Math.Clamp(x, bounds.X, maxX), Math.Clamp(y, bounds.Y, maxY));
    }

    /// <summary>Show a clear "no camera" state without failing the recording.</summary>
    public void ShowNoAccess(string reason)
    {
        _frame.BorderBrush = Tokens.DangerBrush;
        // Splits the reason at the first " / " into a heading and a detail line; a reason without
        // the separator shows only the heading.
        var parts = reason.Split(" / ", 2);
        var panel = new StackPanel { Spacing = 4,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(12) };
        panel.Children.Add(new TextBlock
        {
            Text = parts[0], FontSize = 12, FontWeight = FontWeight.SemiBold,
            Foreground = Tokens.TextBrush, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
        });
        if (parts.Length > 1)
        {
            panel.Children.Add(new TextBlock
            {
                Text = parts[1], FontSize = 11, Foreground = Tokens.TextMutedBrush,
                TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
            });
        }
        _frame.Child = panel;
        // The accessible name carries the full reason, with each " / " turned into ". ".
        AutomationProperties.SetName(this, "Webcam preview: " + reason.Replace(" / ", ". "));
    }

    /// <summary>Display the newest webcam frame in the bubble. Called on the UI thread.</summary>
    public unsafe void ShowFrame(WebcamFrame frame)
    {
        // Frames with no width or height are ignored.
        if (frame.Width <= 0 || frame.Height <= 0) return;
        // The bitmap is recreated on the first frame and on any size change, and the Image is
        // pointed at the new bitmap.
        if (_bitmap is null || _bitmap.PixelSize.Width != frame.Width || _bitmap.PixelSize.Height != frame.Height)
        {
            _bitmap?.Dispose();
            _bitmap = new WriteableBitmap(
                new PixelSize(frame.Width, frame.Height), new Avalonia.Vector(96, 96),
                PixelFormat.Bgra8888, AlphaFormat.Premul);
            _image.Source = _bitmap;
        }
        // Locking exposes the bitmap's pixel buffer until the using scope disposes the lock.
        using var buffer = _bitmap.Lock();
        // Source rows are packed at 4 bytes per pixel, so a 640-pixel row is 2560 bytes. The
        // destination stride, buffer.RowBytes, can be larger, which is why rows are copied one at
        // a time.
        var rowBytes = frame.Width * 4;
        var destination = (byte*)buffer.Address;
        for (var row = 0; row < frame.Height; row++)
        {
            new ReadOnlySpan<byte>(frame.Pixels, row * rowBytes, rowBytes)
                .CopyTo(new Span<byte>(destination + row * buffer.RowBytes, rowBytes));
        }
        // Writing to the locked buffer alone does not redraw the Image, so a repaint is requested.
        _image.InvalidateVisual();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Releases the frame bitmap together with the window.
        _bitmap?.Dispose();
        _bitmap = null;
        base.OnClosed(e);
    }
}

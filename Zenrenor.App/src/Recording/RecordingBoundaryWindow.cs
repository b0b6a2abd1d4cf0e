using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Threading;
using Zenrenor.App.Design;
using Zenrenor.App.Views;
using Zenrenor.Capture;
using Zenrenor.Core.Geometry;

namespace Zenrenor.App.Recording;

/// <summary>
/// The on-screen mark of an active recording: a red rectangle outlining the recorded region, drawn as
/// its own click-through overlay window so it sits above the desktop without taking input.
/// </summary>
public sealed partial class RecordingBoundaryWindow : Window
{
    private static readonly IBrush RecordingBrush = Tokens.AlertBrush;
    private static readonly IBrush PausedBrush = Tokens.WarnBrush;
    private static readonly IBrush RippleBrush = new SolidColorBrush(Tokens.Alert);
    private static readonly TimeSpan RippleDuration = TimeSpan.FromMilliseconds(420);

    private readonly Border _border;
    private readonly Canvas _ripples;
    private readonly PixelRect _bounds;
    private readonly double _scaling;
    private IDisposable? _clickWatch;

    /// <summary>Builds the boundary for the region's physical bounds, turning it click-through once
    /// it's open. The optional parameters let a caller inject the click-through application, the
    /// click watch and the monitor.</summary>
    /// <param name="bounds">The region's physical pixel bounds, in virtual-desktop coordinates.</param>
    /// <param name="applyClickThrough">Applies click-through to the opened window.</param>
    /// <param name="watchLeftClicks">Starts watching global left clicks.</param>
    /// <param name="on">
    /// The monitor the boundary opens on. When null or without a positive scale factor, the scaling
    /// is resolved from the screens.
    /// </param>
    public RecordingBoundaryWindow(
        PixelRect bounds,
        Action<Window>? applyClickThrough = null,
        Func<Action<int, int>, IDisposable?>? watchLeftClicks = null,
        MonitorInfo? on = null)
    {
        _ripples = new() { IsHitTestVisible = false, ClipToBounds = false };
        _bounds = bounds;
        Title = "Recording boundary";
        SystemDecorations = SystemDecorations.None;
        Topmost = true;
        CanResize = false;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        IsHitTestVisible = false;
        // Transparent: an opaque backdrop would cover the recorded region.
        Background = null;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent, WindowTransparencyLevel.None];
        WindowStartupLocation = WindowStartupLocation.Manual;
        var placement = new PhysicalRect(bounds.X, bounds.Y, bounds.Width, bounds.Height);
        // A monitor reporting zero or a negative scale factor counts as absent, so the scaling
        // falls back to being resolved from the screens.
        MonitorInfo? owner = on is not null && on.ScaleFactor > 0 ? on : null;
        _scaling = owner is not null
            ? OverlayScaling.Sanitise(owner.ScaleFactor)
            : OverlayScaling.For(Screens, placement);
        // Width and Height take logical units, so the physical size is divided by the scaling; at
        // 1.5, a 1920x1080 region becomes 1280x720.
        var size = OverlayScaling.LogicalSize(placement, _scaling);
        Width = size.Width;
        Height = size.Height;
        _border = new()
        {
            BorderBrush = RecordingBrush,
            BorderThickness = new Thickness(3),
            Background = Brushes.Transparent,
            IsHitTestVisible = false
        };
        Content = new Panel
        {
            IsHitTestVisible = false,
            Children = { _border, _ripples }
        };
        // Position stays in physical pixels, mapped through the same monitor, while the size above
        // is logical.
        Position = WindowPlacement.ToWindow(new PixelPoint(bounds.X, bounds.Y), on);

        // Click-through and the click watch are set up only once the window has opened, because
        // they act on a live window.
        Opened += (_, _) =>
        {
            applyClickThrough?.Invoke(this);
            _clickWatch = watchLeftClicks?.Invoke(OnGlobalLeftClick);
        };
        // Disposing the watch on close stops global clicks from reaching a closed window; clearing
        // the field makes a repeated Closed do nothing.
        Closed += (_, _) => { _clickWatch?.Dispose(); _clickWatch = null; };
    }

    /// <summary>Flashes a brief ripple centred at (<paramref name="x"/>, <paramref name="y"/>) on
    /// the ripple canvas.</summary>
    private void ShowRipple(double x, double y)
    {
        var circle = new Ellipse
        {
            Width = 16,
            Height = 16,
            Fill = RippleBrush,
            Opacity = 0.55
        };
        // Offsetting by half the 16 px size centres the circle on the click.
        Canvas.SetLeft(circle, x - 8);
        Canvas.SetTop(circle, y - 8);
        _ripples.Children.Add(circle);

        // The transitions go on after the starting values are set, so the first size and position
        // show at once and are not animated.
        circle.Transitions =
        [
            new DoubleTransition { Property = OpacityProperty, Duration = RippleDuration },
            new DoubleTransition { Property = WidthProperty, Duration = RippleDuration },
            new DoubleTransition { Property = HeightProperty, Duration = RippleDuration },
            new DoubleTransition { Property = Canvas.LeftProperty, Duration = RippleDuration },
            new DoubleTransition { Property = Canvas.TopProperty, Duration = RippleDuration },
        ];
        // The target values are posted so they arrive after the circle's first layout and run
        // through the transitions instead of jumping to the end.
        Dispatcher.UIThread.Post(() =>
        {
            circle.Opacity = 0;
            circle.Width = 48;
            circle.Height = 48;
            // At 48 px the offset is 24, so the ripple keeps its centre on (x, y) while it grows.
            Canvas.SetLeft(circle, x - 24);
            Canvas.SetTop(circle, y - 24);
        });

        // The extra 60 ms lets the fade finish before the circle is removed; each ripple gets its
        // own timer that stops itself after one tick.
        var cleanup = new DispatcherTimer { Interval = RippleDuration + TimeSpan.FromMilliseconds(60) };
        cleanup.Tick += (_, _) =>
        {
            cleanup.Stop();
            _ripples.Children.Remove(circle);
        };
        cleanup.Start();
    }

    /// <summary>Toggles the boundary colour: the alert colour while recording, the warning colour
    /// while paused.</summary>
    public void SetPaused(bool paused) => _border.BorderBrush = paused ? PausedBrush : RecordingBrush;

    /// <summary>
    /// Counts the ripples still on the canvas, which drops back to zero once every cleanup timer
    /// has fired.
    /// </summary>
    internal int RippleCount => _ripples.Children.Count;
}

using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Zenrenor.App.Design;
using Zenrenor.Capture;

namespace Zenrenor.App.Views;

// Timed capture: a borderless, topmost window that counts the seconds down before the
// capture starts. It is sized to its content and placed centred on the requested point.
// Esc, a click on the window or the caller's cancellation stops the countdown.
public sealed class CountdownWindow : Window
{
  private readonly TextBlock _seconds;
  private readonly TextBlock _caption;

  public CountdownWindow()
  {
    Title = "Capturing shortly";
    SystemDecorations = SystemDecorations.None;
    Topmost = true;
    CanResize = false;
    ShowInTaskbar = false;
    ShowActivated = false;
    SizeToContent = SizeToContent.WidthAndHeight;
    WindowStartupLocation = WindowStartupLocation.Manual;

    // Transparent but for the card below.
    Background = null;
    TransparencyLevelHint = [
      WindowTransparencyLevel.Transparent,
      WindowTransparencyLevel.None
    ];

    _seconds = new TextBlock
    {
      FontSize = 64,
      FontWeight = FontWeight.SemiBold,
      Foreground = Avalonia.Media.Brushes.White,
      HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
    };

    _caption = new TextBlock
    {
      Text = "Capturing — press Esc to stop",
      FontSize = 12,
      Foreground = Tokens.TextMutedBrush,
      HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
    };

    Content = new Border
    {
      Background = Tokens.SurfaceOverlayBrush,
      BorderBrush = Tokens.BorderBrush,
      BorderThickness = new Thickness(1),
      CornerRadius = new CornerRadius(16),
      Padding = new Thickness(36, 24),
      Child = new StackPanel
      {
        Spacing = 6,
        Children =
        {
          new Panel // ring with the figure in its centre
          {
            Children =
            {
              new Avalonia.Controls.Shapes.Ellipse
              {
                Width = 96,
                Height = 96,
                Stroke = Tokens.AccentBrush,
                StrokeThickness = 3
              },
              _seconds
            }
          },
          _caption
        }
      }
    };
  }

  // Counts down from `seconds`, then closes and returns true. Returns false if Esc is
  // pressed, the window is clicked or the countdown is cancelled mid-count.
  public static async Task<bool> RunAsync(
    int seconds,
    PixelPoint centre,
    Action<Window>? excludeFromCapture = null,
    CancellationToken cancellationToken = default,
    Func<Action, IDisposable>? watchEscape = null,
    MonitorInfo? on = null)
  {
    if (seconds <= 0)
    {
      return true;
    }

    var window = new CountdownWindow();
    // Continuations run asynchronously so that the key, click or escape-watcher handler that sets
    // the result never runs the countdown loop inline.
    var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

    window.KeyDown += (_, e) =>
    {
      if (e.Key == Key.Escape)
      {
        cancelled.TrySetResult(true);
      }
    };

    // The optional watcher reports Esc even though the window is shown without activation and may
    // never get keyboard focus; disposing it at the end of the method stops the watch.
    using var escape = watchEscape?.Invoke(() => cancelled.TrySetResult(true));

    window.PointerPressed += (_, _) => cancelled.TrySetResult(true);

    // The first figure is set before Show so that the window sizes itself around real content.
    window.Update(seconds);

    // Show first, then place on the window's own measured bounds.
    window.Show();
    excludeFromCapture?.Invoke(window);
    // Bounds are only known after Show, so the centring happens afterwards. For example, a 170x190
    // window around the point (960, 540) gets the position (875, 445).
    var origin = WindowPlacement.ToWindow(centre, on);
    window.Position = new PixelPoint(
      origin.X - (int)(window.Bounds.Width / 2),
      origin.Y - (int)(window.Bounds.Height / 2));

    bool completed;
    try
    {
      try
      {
        var end = DateTimeOffset.UtcNow.AddSeconds(seconds);
        while (true)
        {
          var remaining = end - DateTimeOffset.UtcNow;
          if (remaining <= TimeSpan.Zero)
          {
            completed = true;
            break;
          }

          // The figure is rounded up, so 2.3 seconds left shows as 3 and the display never reads 0
          // while time remains.
          window.Update((int)Math.Ceiling(remaining.TotalSeconds));

          // Wait until the next whole second boundary.
          var wait = remaining - TimeSpan.FromSeconds(Math.Floor(remaining.TotalSeconds));
          if (wait <= TimeSpan.Zero)
          {
            wait = TimeSpan.FromSeconds(1);
          }

          var delay = Task.Delay(wait, cancellationToken);
          // A cancellation request makes the delay task faulted rather than the loop exiting
          // directly. Awaiting it below then throws OperationCanceledException, which is caught as
          // not completed.
          if (await Task.WhenAny(delay, cancelled.Task).ConfigureAwait(true) == cancelled.Task)
          {
            completed = false;
            break;
          }

          await delay;
        }
      }
      catch (OperationCanceledException)
      {
        completed = false;
      }
    }
    finally
    {
      // This always runs, whether the countdown completes or is cancelled. The render-priority
      // round trip lets a frame go by so that the countdown is not captured in the shot.
      window.Close();
      // Let the closed window leave the screen before the caller captures it.
      await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
    }

    return completed;
  }

  private void Update(int remaining)
  {
    // The value is clamped to keep negative values off the display.
    _seconds.Text = Math.Max(0, remaining).ToString();
    _caption.Text = remaining <= 1 ? "Capturing now" : "Capturing — press Esc to stop";
  }
}

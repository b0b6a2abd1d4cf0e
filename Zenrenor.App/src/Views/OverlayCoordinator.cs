using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;

namespace Zenrenor.App.Views;

/// <summary>
/// Coordinates the overlay windows shown over every display during a selection. The first
/// window to reach a conclusion — a region, an edge, a cancel or a failure — settles
/// <see cref="Outcome"/> and every window is closed.
///
/// One surface owns the pointer at a time, and <see cref="PointerOn"/> hands it over when the
/// pointer moves onto another display. A selection started on one display clears the
/// selections on the others.
/// </summary>
internal sealed class OverlayCoordinator
{
    internal const string DisplaysChangedMessage = "A display was connected or disconnected while you were selecting, so nothing was captured. Try again.";

    private readonly List<OverlayWindow> _windows = new();
    /// <summary>
    /// Continuations run asynchronously, so an awaiter of Outcome does not run inside the overlay's
    /// event callback that settled it.
    /// </summary>
    private readonly TaskCompletionSource<CoordinatedOutcome> _outcome =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Kept at -1 until a pointer event reaches a surface.
    /// </summary>
    private int _pointerOn = -1;

    /// <summary>
    /// Resolves with the first conclusion any window reaches, which also closes every other
    /// window — there is no second usable answer once one selection is made.
    /// </summary>
    public Task<CoordinatedOutcome> Outcome => _outcome.Task;

    public IReadOnlyList<OverlayWindow> Windows => _windows;

    /// <summary>
    /// The surface the pointer is on, or <c>-1</c> before the pointer has reached any of them.
    /// </summary>
    public int PointerSurface => _pointerOn;

    internal void Add(OverlayWindow window)
    {
        // The index is captured before the window is added, so each handler reports its own
        // window's position in _windows.
        var index = _windows.Count;
        _windows.Add(window);
        var surface = window.Surface;
        // A drag that slides past its own display is clamped to that display.
        surface.ClampToSurface = true;
        surface.EscapeHint = "Esc closes every screen";
        surface.PointerElsewhere = true;

        surface.Selected += (_, region) => Finish(new CoordinatedOutcome(index, region, null, null));
        surface.Cancelled += (_, _) => Finish(new CoordinatedOutcome(index, null, null, null));
        surface.EdgeChosen += (_, chosen) => Finish(new CoordinatedOutcome(index, chosen.Region, chosen.Edge, null));

        // One selection at a time across the displays: starting a drag on one clears the
        // selections on the rest.
        surface.SelectionStarted += (_, _) =>
        {
            for (var other = 0; other < _windows.Count; other++)
            {
                if (other != index)
                {
                    _windows[other].Surface.ClearSelection();
                }
            }
        };

        // handledEventsToo, so moves and entries the surface has already handled still pass
        // ownership across displays.
        surface.AddHandler(InputElement.PointerMovedEvent, (_, e) => PointerOn(index, AnyButtonHeld(e)), RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
        surface.AddHandler(InputElement.PointerEnteredEvent, (_, e) => PointerOn(index, AnyButtonHeld(e)), RoutingStrategies.Direct, handledEventsToo: true);
    }

    /// <summary>
    /// Moves the pointer ownership to <paramref name="index"/>: that surface stops being
    /// marked as having the pointer elsewhere, and the others are marked so.
    /// </summary>
    /// <param name="buttonHeld">
    /// A button was held while the pointer moved onto this surface. The surface is then not asked
    /// to take focus; nor is it while any surface holds a selection.
    /// </param>
    public void PointerOn(int index, bool buttonHeld)
    {
        // A repeat for the surface that already owns the pointer returns early and does not
        // refocus it.
        if (index < 0 || index >= _windows.Count || index == _pointerOn)
        {
            return;
        }

        // Once the outcome is settled the windows are about to close; nothing changes hands.
        if (_outcome.Task.IsCompleted)
        {
            return;
        }

        // A drag in progress belongs to the surface it started on.
        for (var other = 0; other < _windows.Count; other++)
        {
            // No hand-over happens while another surface is dragging, so a drag clamped to its
            // display keeps that display's surface in charge.
            if (other != index && _windows[other].Surface.IsDragging)
            {
                return;
            }
        }

        _pointerOn = index;
        for (var other = 0; other < _windows.Count; other++)
        {
            _windows[other].Surface.PointerElsewhere = other != index;
        }

        // A held button or an existing selection leaves focus where it is, so a press or a
        // selection under way is not disturbed.
        if (buttonHeld || _windows.Any(w => w.Surface.HasSelection))
        {
            return;
        }

        _windows[index].TakeFocus();
    }

    /// <summary>
    /// Ends the selection with <paramref name="outcome"/> and closes every window. Only the
    /// first conclusion counts — the windows are closed precisely so that there cannot be a
    /// second one.
    /// </summary>
    public bool Finish(CoordinatedOutcome outcome)
    {
        if (_outcome.Task.IsCompleted)
        {
            return false;
        }

        // Close only after the current callback has returned.
        Dispatcher.UIThread.Post(CloseAll);
        return _outcome.TrySetResult(outcome);
    }

    public bool Fail(string message) => Finish(new CoordinatedOutcome(-1, null, null, message));

    public void CloseAll()
    {
        // A copy is iterated, so closing a window cannot change the list during the loop; windows
        // already hidden are skipped.
        foreach (var window in _windows.ToList())
        {
            if (window.IsVisible)
            {
                window.Close();
            }
        }
    }

    /// <summary>
    /// Called when any one of the overlay windows reports itself deactivated. The check is
    /// posted so that a sibling's own activation can arrive first; if, after that, no overlay
    /// window is active, the one that owns the pointer — or this one, before the pointer has
    /// reached any — is reactivated.
    /// </summary>
    internal void WindowDeactivated(OverlayWindow window)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_outcome.Task.IsCompleted)
            {
                return;
            }

            // Any active overlay means focus only moved between siblings, so nothing is
            // reactivated.
            if (_windows.Any(w => w.IsActive))
            {
                return;
            }

            // Before any pointer event, the window that reported the deactivation is the one
            // reactivated.
            var pointer = _pointerOn >= 0 ? _windows[_pointerOn] : window;
            pointer.TryReactivate();
        });
    }

    private static bool AnyButtonHeld(PointerEventArgs e)
    {
        var props = e.GetCurrentPoint(null).Properties;
        return props.IsLeftButtonPressed || props.IsRightButtonPressed || props.IsMiddleButtonPressed;
    }
}

namespace Zenrenor.Core.Recording;

/// <summary>
/// A live webcam feed the presenter mode can draw into its prompt window and,
/// optionally, into the collage.
///
/// Defined here so every camera implementation and the presenter UI agree on the
/// same shape, and so a test can hand the presenter a scripted source instead of
/// pixels from hardware, which have no place in an automated test.
///
/// Invariant: <see cref="Start"/> and <see cref="Stop"/> are each safe to call any
/// number of times in any order; calling <see cref="Start"/> while already running
/// is a no-op, and <see cref="IDisposable.Dispose"/> implies <see cref="Stop"/>.
/// </summary>
public interface IWebcamSource : IDisposable
{
    /// <summary>The device this source reads from.</summary>
    WebcamDevice Device { get; }

    /// <summary>Whether frames are currently being produced.</summary>
    bool IsRunning { get; }

    /// <summary>The most recent one-line refusal from opening or reading the
    /// device, readable even after <see cref="DeviceLost"/> has fired. Null when
    /// there is none.</summary>
    string? Refusal => null;

    /// <summary>Starts producing frames. A no-op if already running.</summary>
    void Start();

    /// <summary>
    /// Stops producing frames — <see cref="FrameCaptured"/> stops firing once this
    /// returns. A no-op if not running; <see cref="IDisposable.Dispose"/> implies this.
    /// </summary>
    void Stop();

    /// <summary>
    /// Fires once per decoded frame while <see cref="IsRunning"/> is true.
    ///
    /// The <see cref="WebcamFrame"/> passed here wraps a buffer owned by the
    /// source and recycled after the handler returns. Subscribers that need the
    /// pixels to outlive the call — anything that compresses or stores them —
    /// must take a deep copy synchronously, inside the handler.
    /// </summary>
    event EventHandler<WebcamFrame> FrameCaptured;

    /// <summary>
    /// Fires exactly once if the device disappears mid-capture (unplugged, or
    /// reclaimed by another application).
    ///
    /// The string argument names the device that was lost, for the UI to
    /// display without needing a reference back into the source itself — which may
    /// already have been disposed by the time this fires.
    ///
    /// Invariant: after this event has fired, <see cref="IsRunning"/> is false and
    /// no further <see cref="FrameCaptured"/> events will arrive for that instance.
    /// </summary>
    event EventHandler<string> DeviceLost;
}

using Zenrenor.Capture;
using Zenrenor.Core.Buffering;
using Zenrenor.Core.Library;
using Zenrenor.Core.Storage;

namespace Zenrenor.App.Services;

/// <summary>
/// The application's rolling buffer. This is what the "Clip: ..." capture shortcut
/// looks at, and what best-frame selection and motion detection look at. None of
/// those work while it is off, which is the point: it does not run until the user
/// has seen what will happen and agreed to it.
/// </summary>
/// <remarks>
/// <para>
/// The buffer is capped in seconds, in frames, and in bytes, and what it holds is not
/// written anywhere during normal operation. Whatever this class does to its own
/// progress and errors, it never touches the user's settings, Run key, recordings or
/// captures.
/// </para>
/// </remarks>
public sealed class RollingBufferHost : IRollingBuffer, IDisposable
{
    /// <summary>
    /// The buffer is created in Create and disposed only in Dispose, so this host owns it and
    /// nothing else should dispose it.
    /// </summary>
    private readonly RollingFrameBuffer _buffer;
    private readonly ScreenFrameLoop _loop;
    private readonly CaptureStore _store;
    private readonly Func<LibraryIndex> _index;
    private bool _disposed;

    private RollingBufferHost(
        RollingFrameBuffer buffer, ScreenFrameLoop loop,
        CaptureStore store, Func<LibraryIndex> index)
    {
        _buffer = buffer;
        _loop = loop;
        _store = store;
        _index = index;

        // The loop's own stop reason is passed on with this host as the sender, so subscribers
        // never see the loop object itself.
        _loop.Stopped += (_, reason) => StoppedOnItsOwn?.Invoke(this, reason);
    }

    /// <summary>
    /// Build a host over a backend and a topology, without starting anything.
    /// </summary>
    /// <remarks>
    /// Nothing is captured until <see cref="Start(string)"/> is called, so a host can be
    /// built speculatively and thrown away safely.
    /// </remarks>
    public static RollingBufferHost Create(
        ICaptureBackend backend, IDisplayTopology topology,
        CaptureStore store, Func<LibraryIndex> index)
    {
        var buffer = new RollingFrameBuffer();
        var loop = new ScreenFrameLoop(backend, topology, buffer);
        return new RollingBufferHost(buffer, loop, store, index);
    }

    public RollingFrameBuffer Buffer => _buffer;

    public bool IsRunning => _loop.IsRunning;

    /// <inheritdoc />
    public event EventHandler<string>? StoppedOnItsOwn;

    /// <summary>
    /// Start capturing.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <paramref name="disclosureShownToUser"/> must be the exact text from
    /// <c>CapturePrivacyCopy.BreakthroughExplanation</c>, and the UI must have shown it.
    /// The loop checks this and will not start otherwise.
    /// </para>
    /// <para>No overload without this parameter exists.</para>
    /// </remarks>
    public string? Start(string disclosureShownToUser)
    {
        // After Dispose the loop and buffer are gone, so starting returns a message instead of
        // touching them.
        if (_disposed) return "ScreenSnip is closing.";
        // A null return means the loop started; any non-null string is a message for the user, not
        // an exception.
        try { _loop.Start(disclosureShownToUser); return null; }
        catch (ArgumentException) { return "The rolling buffer refused to start because it was not shown the disclosure it requires. This is a fault in ScreenSnip, not something you did."; }
        catch (InvalidOperationException) { return "The rolling buffer is already running."; }
    }

    public void Stop() => _loop.Stop();

    /// <inheritdoc />
    public BufferRecoveryReport Recover()
    {
        // Frames are taken from the loop before saving, so a save failure below still reports how
        // many frames were offered.
        var offered = _loop.Recover();
        try
        {
            // The index is read through the delegate at recovery time, so the current library
            // index is used rather than one captured at construction.
            return BufferRecovery.Save(offered, _store, _index());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only file-system and permission failures become a report with nothing saved; any
            // other exception still propagates to the caller.
            return new BufferRecoveryReport
            {
                FramesOffered = offered.Count,
                Saved = 0,
                Failures = [e.Message]
            };
        }
    }

    public void Dispose()
    {
        // A second Dispose returns here, so the loop and buffer are disposed at most once.
        if (_disposed) return;
        _disposed = true;
        // The loop is disposed before the buffer it writes into, so it cannot write into a buffer
        // that has already been disposed.
        _loop.Dispose();
        _buffer.Dispose();
    }
}

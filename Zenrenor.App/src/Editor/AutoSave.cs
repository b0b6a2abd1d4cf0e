using Avalonia.Threading;
using Zenrenor.Core.Documents;

namespace Zenrenor.App.Editor;

/// <summary>
/// Keeps a backed-up capture's markup saved on its own, about two seconds after the last change.
/// </summary>
/// <remarks>
/// <para>
/// A screenshot arrives as one PNG — the capture itself, already safe on disk. The markup on top
/// of it is not, until it is written out as a project. Making the person remember to is how it
/// gets lost: open an editor, draw something, close the window, and the screenshot promise is met
/// while the markup quietly goes too.
/// </para>
/// <para>
/// <b>Only where it cannot be recovered from anywhere else.</b> A capture that was backed up has
/// its `.snapx` beside the backup, on the same path, so this writes there and nowhere else. A
/// capture that was <i>not</i> backed up has no project path at all — and writing one into
/// <c>Documents\Zenrenor Captures</c> would reintroduce exactly the clutter the setting exists to
/// remove. For those, close still warns, as it always has.
/// </para>
/// <para>
/// <b>Quiet period.</b> Two seconds, and reset by every change. Saving on each mark would mean
/// re-encoding and rewriting the PNG for every stroke; saving only on close is what loses work
/// when the window is closed by accident. A pause is both cheap and, in practice, exactly when
/// people stop drawing.
/// </para>
/// </remarks>
public sealed class AutoSave : IDisposable
{
    /// <summary>How long after the last change the markup is written. This is the "quiet period".</summary>
    public static readonly TimeSpan Quiet = TimeSpan.FromSeconds(2);

    private readonly CaptureDocument _document;
    private readonly DispatcherTimer _timer;
    private readonly Action<string>? _report;
    private bool _disposed;

    /// <param name="document">The document being watched. Subscribes to its changes until disposed.</param>
    /// <param name="report">Where a failure to save is reported, if anywhere. The caller supplies
    /// it so this class does not have to reach for UI itself.</param>
    public AutoSave(CaptureDocument document, Action<string>? report = null)
    {
        ArgumentNullException.ThrowIfNull(document);

        _document = document;
        _report = report;
        _timer = new DispatcherTimer { Interval = Quiet };
        _timer.Tick += (_, _) => SaveNow();

        _document.Changed += OnChanged;
    }

    /// <summary>
    /// Where the markup is written, or <see langword="null"/> when the capture has nowhere
    /// sensible to put it — in which case the caller should fall back to warning, as before.
    /// </summary>
    public static string? PathFor(CaptureDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        // An explicit project path wins over the derived one, so a document saved elsewhere keeps
        // being written there.
        if (!string.IsNullOrEmpty(document.ProjectPath))
        {
            return document.ProjectPath;
        }

        string? source = document.SourcePath;
        // The project sits beside the source with only the extension changed, e.g. "shot.png"
        // becomes "shot.snapx" in the same folder.
        return string.IsNullOrEmpty(source) ? null : Path.ChangeExtension(source, ".snapx");
    }

    /// <summary>True when markup can be saved automatically.</summary>
    public bool IsActive => PathFor(_document) is not null;

    /// <summary>The last error saving raised, for the caller to show once rather than on every pause.</summary>
    public string? LastError { get; private set; }

    /// <summary>
    /// Writes the markup now, if there is anything to write.
    /// </summary>
    /// <returns><see langword="true"/> when a project was written.</returns>
    /// <remarks>
    /// Skips a capture that is not dirty, one that has nowhere to be written, and one with
    /// nothing worth keeping, so reopening and closing an unchanged editor writes nothing.
    /// </remarks>
    public bool SaveNow()
    {
        // Stopping first means an explicit call made while a quiet period is running cancels that
        // pending tick, so the same changes are not written a second time two seconds later.
        _timer.Stop();

        // Dirtiness is checked before the path, so an unchanged document never reaches the path
        // logic or the format writer at all.
        if (_disposed || !_document.IsDirty)
        {
            return false;
        }

        string? path = PathFor(_document);
        if (path is null)
        {
            return false;
        }

        // A dirty document whose changes were all undone has nothing to keep; skipping it avoids
        // writing an empty project beside the backup. An existing project is still overwritten.
        if (!HasSomethingWorthKeeping(_document) && !File.Exists(path))
        {
            return false;
        }

        try
        {
            SnapxFormat.Save(_document, path);
            LastError = null;
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // LastError keeps the message until a later save succeeds, while the report callback
            // fires on every failed attempt.
            LastError = exception.Message;
            _report?.Invoke("Could not save your markup automatically: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Whether this capture is worth writing a project file for at all.
    /// </summary>
    /// <remarks>
    /// True when it has annotations, effects, or an original image that can be restored.
    /// </remarks>
    internal static bool HasSomethingWorthKeeping(CaptureDocument document) =>
        document.Annotations.Count > 0
        || document.Effects.Count > 0
        || document.CanRestoreOriginal;

    /// <summary>Restarts the quiet period on every change.</summary>
    private void OnChanged(object? sender, EventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        // Stop then Start restarts the interval from now, so a burst of edits produces one save
        // two seconds after the last of them, not after the first.
        _timer.Stop();
        _timer.Start();
    }

    /// <summary>Saves anything still pending and stops listening.</summary>
    /// <remarks>
    /// Called when the editor closes. Without it, a change made less than two seconds before
    /// the window closed would be lost — which is the very loss this exists to prevent.
    /// </remarks>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Unsubscribing before the final save keeps a change raised during that save from
        // restarting a timer that is about to be abandoned.
        _document.Changed -= OnChanged;
        _timer.Stop();
        // _disposed is still false here, so this final SaveNow runs; setting the flag first would
        // make it return without writing.
        SaveNow();
        _disposed = true;
    }
}

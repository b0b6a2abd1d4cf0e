using Zenrenor.Core;

namespace Zenrenor.App.Editor;

/// <summary>
/// Gives clipboard readers a file path without letting copied images become ordinary disk spam.
/// </summary>
public sealed class ClipboardScratch
{
    /// <summary>The default number of paths reused per scratch area.</summary>
    public const int DefaultSlots = 3;

    private readonly string _folder;
    private readonly int _slots;
    private int _next;

    /// <summary>
    /// The shared scratch area. It is emptied at startup and again when the process exits.
    /// </summary>
    public static ClipboardScratch Shared { get; } = Create();

    /// <param name="folder">The folder to use; defaults to the application's clipboard scratch folder. Tests inject it.</param>
    /// <param name="slots">The maximum number of reusable paths.</param>
    public ClipboardScratch(string? folder = null, int slots = DefaultSlots)
    {
        _folder = folder ?? AppPaths.Scratch("clipboard");
        // A slot count of zero or less is raised to one, so the modulo in NextPath never divides
        // by zero.
        _slots = Math.Max(1, slots);
    }

    /// <summary>
    /// Builds a scratch area that empties itself.
    /// </summary>
    /// <remarks>
    /// Whatever was here when Zenrenor started is stale by definition and is cleared straight
    /// away. The area is then emptied again on exit, for the same reason.
    /// </remarks>
    internal static ClipboardScratch Create(string? folder = null, int slots = DefaultSlots)
    {
        var scratch = new ClipboardScratch(folder, slots);
        // Clearing at construction removes files left by a previous run before any new path is
        // handed out.
        scratch.CleanUp();
        // The exit handler captures this instance, so it stays reachable for the life of the
        // process.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => scratch.CleanUp();
        return scratch;
    }

    /// <summary>Where the reusable files live.</summary>
    public string Folder => _folder;

    /// <summary>
    /// Chooses the next path and overwrites older content in place.
    /// </summary>
    /// <returns>A rooted PNG path under the scratch folder.</returns>
    public string NextPath()
    {
        // Created on every call because CleanUp or outside deletion may have removed the folder
        // since the last write.
        Directory.CreateDirectory(_folder);
        // Slots cycle round-robin: with 3 slots the calls give 0, 1, 2, 0, 1, so the fourth write
        // overwrites the first file and the folder never holds more than the slot count.
        var slot = _next % _slots;
        // _next is not synchronised and would overflow after int.MaxValue calls, making the modulo
        // negative; callers are expected to use this from one thread.
        _next++;
        return Path.Combine(_folder, $"clipboard-{slot}.png");
    }

    /// <summary>
    /// Writes bytes to the next reusable path.
    /// </summary>
    /// <param name="bytes">The PNG bytes to write.</param>
    /// <returns>The rooted file path.</returns>
    public string Write(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);

        var path = NextPath();
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>Writes bytes to the next reusable path without blocking the caller.</summary>
    /// <param name="bytes">The PNG bytes to write.</param>
    /// <param name="cancellation">Cancellation for the caller.</param>
    /// <returns>The rooted file path.</returns>
    public async Task<string> WriteAsync(byte[] bytes, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(bytes);

        var path = NextPath();
        await File.WriteAllBytesAsync(path, bytes, cancellation);
        return path;
    }

    /// <summary>Every existing Zenrenor scratch file in this area.</summary>
    public IReadOnlyList<string> Existing() =>
        Directory.Exists(_folder) ? Directory.GetFiles(_folder, "clipboard-*.png") : [];

    /// <summary>Removes stale slots above the configured count, including after a setting shrinks.</summary>
    public void PurgeStale()
    {
        if (!Directory.Exists(_folder))
        {
            return;
        }

        // Names are compared ignoring case, matching file systems where "Clipboard-0.png" and
        // "clipboard-0.png" are the same file.
        var keep = new HashSet<string>(Enumerable.Range(0, _slots).Select(i => $"clipboard-{i}.png"), StringComparer.OrdinalIgnoreCase);
        // Every file not named as a current slot is deleted, including files that do not follow
        // the clipboard naming at all.
        foreach (var file in Directory.GetFiles(_folder))
        {
            if (!keep.Contains(Path.GetFileName(file)))
            {
                TryDelete(file);
            }
        }
    }

    /// <summary>Empties the whole scratch area.</summary>
    /// <remarks>
    /// The area itself is kept rather than deleted; only the files in it are removed.
    /// </remarks>
    public void CleanUp()
    {
        if (!Directory.Exists(_folder))
        {
            return;
        }

        foreach (var file in Directory.GetFiles(_folder))
        {
            TryDelete(file);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Another reader holds the file right now; the next purge or cleanup will retry.
        }
    }
}

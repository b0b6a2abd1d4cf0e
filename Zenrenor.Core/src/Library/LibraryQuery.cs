using Zenrenor.Core.Captures;

namespace Zenrenor.Core.Library;

/// <summary>
/// What to ask the library for.
/// </summary>
/// <remarks>
/// Every property is optional and unset means no restriction, so <see cref="All"/> with nothing set
/// at all is the complete library.
/// </remarks>
public sealed record LibraryQuery
{
    /// <summary>
    /// The query with nothing set, which asks for everything the library holds.
    /// </summary>
    public static readonly LibraryQuery All = new();

    /// <summary>
    /// What the recognised text must contain.
    /// </summary>
    public string? Text { get; init; }

    /// <summary>Only captures taken at or after this moment.</summary>
    public DateTimeOffset? From { get; init; }

    /// <summary>Only captures taken at or before this moment.</summary>
    public DateTimeOffset? To { get; init; }

    /// <summary>
    /// Only captures taken of this foreground application.
    /// </summary>
    public string? AppName { get; init; }

    /// <summary>Only captures carrying these tags.</summary>
    public IReadOnlyList<string>? Tags { get; init; }

    /// <summary>Only captures carrying this colour flag.</summary>
    public ColourFlag? Flag { get; init; }

    /// <summary>Only captures that are, or are not, marked as favourites.</summary>
    public bool? Favourite { get; init; }

    /// <summary>Only captures that have, or have not, annotations.</summary>
    public bool? HasAnnotations { get; init; }

    /// <summary>Only captures taken in this mode.</summary>
    public CaptureMode? Mode { get; init; }

    /// <summary>
    /// Only captures whose image format has this extension.
    /// </summary>
    public string? Extension { get; init; }

    /// <summary>Only captures at least this many pixels wide.</summary>
    public int? MinWidth { get; init; }

    /// <summary>Only captures at least this many pixels tall.</summary>
    public int? MinHeight { get; init; }

    /// <summary>Only captures no more than this many pixels wide.</summary>
    public int? MaxWidth { get; init; }

    /// <summary>Only captures no more than this many pixels tall.</summary>
    public int? MaxHeight { get; init; }

    /// <summary>
    /// Only captures filed in this collection.
    /// </summary>
    public long? CollectionId { get; init; }

    /// <summary>The column the result is ordered by.</summary>
    public LibrarySort Sort { get; init; }

    /// <summary>The direction of <see cref="Sort"/>. Defaults to descending.</summary>
    public bool Descending { get; init; } = true;

    /// <summary>
    /// The most rows to return.
    /// </summary>
    public int Limit { get; init; } = 500;

    /// <summary>How many matching rows to pass over first, for paging.</summary>
    public int Offset { get; init; }

    /// <summary>
    /// Whether <see cref="Text"/> holds anything but whitespace.
    /// </summary>
    public bool HasText => !string.IsNullOrWhiteSpace(Text);
}

/// <summary>What the library does when its database turns out not to be one it can open.</summary>
public sealed record LibraryRecoveryReport
{
    /// <summary>Nothing was broken, and <see cref="QuarantinedTo"/> is <c>null</c>.</summary>
    public static readonly LibraryRecoveryReport None = new();

    /// <summary>
    /// Whether the database turned out not to be one that could be opened and was set aside.
    /// </summary>
    public bool Recovered { get; init; }

    /// <summary>Where the unreadable database now stands. <c>null</c> when nothing had to be recovered.</summary>
    public string? QuarantinedTo { get; init; }

    /// <summary>
    /// What to say about it, if there is something to say. <c>null</c> when nothing had to be done.
    /// </summary>
    public string? Notice { get; init; }
}

/// <summary>
/// What removing a capture from the search index actually did.
/// </summary>
public readonly record struct PurgeOutcome
{
    /// <summary>
    /// "The capture file still contains what was just removed from the index, so it will be read
    /// again and become searchable a second time. Save the redacted image over the capture to make
    /// this permanent."
    /// </summary>
    internal const string SourceUnchangedWarning =
        "The capture file still contains what was just removed from the index, so it will be read "
        + "again and become searchable a second time. Save the redacted image over the capture to make "
        + "this permanent.";

    /// <summary>
    /// "This capture was reported as rewritten, but the file on disk is byte for byte the one the
    /// recognised text came from, so the save does not appear to have happened. The original pixels
    /// are still on disk."
    /// </summary>
    internal const string SaveDidNotHappenWarning =
        "This capture was reported as rewritten, but the file on disk is byte for byte the one the "
        + "recognised text came from, so the save does not appear to have happened. The original pixels "
        + "are still on disk.";

    /// <summary>No such capture is in the library, so there was nothing to remove.</summary>
    public static PurgeOutcome NotFound => default;

    /// <summary>Whether anything was removed.</summary>
    public bool Purged { get; init; }

    /// <summary>
    /// Whether a later recognition pass over the capture's unchanged file would put the text back.
    /// </summary>
    public bool ComesBackOnNextPass { get; init; }

    /// <summary>
    /// A warning to show about the removal, or <c>null</c> when there is none.
    /// </summary>
    public string? Warning { get; init; }
}

using Zenrenor.Core.Captures;
using Zenrenor.Core.Library;

namespace Zenrenor.App.Editor;

/// <summary>
/// The production <see cref="ICaptureTags"/>: drives the user's real <see cref="LibraryIndex"/>.
/// Everything re-resolves on each call, so a tag edited elsewhere shows up the next time it is
/// read without any binding plumbing.
/// </summary>
public sealed class LibraryTags : ICaptureTags
{
    private readonly LibraryIndex _index;

    /// <summary>Builds the bridge over <paramref name="index"/>, which must outlive this object.</summary>
    public LibraryTags(LibraryIndex index)
    {
        ArgumentNullException.ThrowIfNull(index);
        _index = index;
    }

    /// <inheritdoc/>
    public IReadOnlyList<string>? TagsFor(string capturePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(capturePath);
        // Returns the record's own tag list; TagPopover copies it before mutating.
        return _index.GetByPath(capturePath)?.Tags;
    }

    /// <inheritdoc/>
    public void AddTag(string capturePath, string tag)
    {
        // No null or whitespace check here, unlike TagsFor; the path goes straight to GetByPath.
        var record = _index.GetByPath(capturePath);
        if (record is null)
        {
            // An unindexed path is silently ignored, unlike SetFavourite, which enrols the file
            // first.
            return;
        }

        _index.AddTag(record.Id, tag);
    }

    /// <inheritdoc/>
    public void RemoveTag(string capturePath, string tag)
    {
        var record = _index.GetByPath(capturePath);
        if (record is null)
        {
            return;
        }

        _index.RemoveTag(record.Id, tag);
    }

    /// <inheritdoc/>
    public IReadOnlyList<string> Suggest(string prefix)
        => _index.Tags(prefix).Select(static t => t.Name).ToList();

    /// <inheritdoc/>
    public IReadOnlyList<string> SuggestFromSource(string capturePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(capturePath);

        var record = _index.GetByPath(capturePath);
        if (record is null)
        {
            // A capture the index has never seen gets no source-based suggestions, because app
            // name and window title live on the record.
            return [];
        }

        return TagSuggestions.For(
            record.AppName,
            record.WindowTitle,
            record.Tags,
            _index.Tags(prefix: null).Select(static t => t.Name).ToList(),
            6);
    }

    /// <inheritdoc/>
    public bool? IsFavourite(string capturePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(capturePath);
        // Null distinguishes "not in the library" from "not a favourite".
        return _index.GetByPath(capturePath)?.Favourite;
    }

    /// <inheritdoc/>
    public void SetFavourite(string capturePath, bool favourite)
    {
        // Toggling a capture the index has never seen enrols it on the spot rather than
        // dropping the star on the floor.
        var record = _index.GetByPath(capturePath) ?? Enrol(capturePath);
        // Enrol returns null for missing, unreadable or undecodable files, so the star is dropped
        // in those cases only.
        if (record is null)
        {
            return;
        }

        _index.SetFavourite(record.Id, favourite);
    }

    /// <inheritdoc/>
    public bool Delete(string capturePath)
        => _index.DeleteByPath(capturePath).Removed;

    /// <summary>
    /// Indexes <paramref name="capturePath"/> on demand, reading its real dimensions. Returns
    /// <c>null</c> for a missing, unreadable, or non-image file — every library method then safely
    /// no-ops against it, so the caller never has to special-case "could not enrol".
    /// </summary>
    private CaptureRecord? Enrol(string capturePath)
    {
        // Checked first so a missing file returns null without going through the codec.
        if (!new FileInfo(capturePath).Exists)
        {
            return null;
        }

        int width;
        int height;
        try
        {
            // SKCodec header probe only — no pixels decoded.
            using var codec = SkiaSharp.SKCodec.Create(capturePath);
            // SKCodec.Create returns null for data it cannot recognise as an image, which is
            // treated like a missing file.
            if (codec is null)
            {
                return null;
            }

            width = codec.Info.Width;
            height = codec.Info.Height;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        return Import(capturePath, width, height);
    }

    /// <summary>
    /// Registers an on-disk image with the index, stamped with the current time and its size on
    /// disk. Returns <c>null</c> when the file does not exist.
    /// </summary>
    public CaptureRecord? Import(string safePath, int width, int height)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(safePath);

        var file = new FileInfo(safePath);
        // Checked again because Import is public and can be called without Enrol's check.
        if (!file.Exists)
        {
            return null;
        }

        var row = new CaptureRecord
        {
            Path = safePath,
            CreatedUtc = DateTimeOffset.UtcNow,
            Width = width,
            Height = height,
            Bytes = file.Length,
            Mode = CaptureMode.Regular,
        };

        // The row is built without an Id; the index supplies it, and the returned copy carries it
        // so callers can use record.Id at once.
        var id = _index.Upsert(row);
        return row with { Id = id };
    }
}

/// <summary>
/// The single process-wide <see cref="ICaptureTags"/> instance for the app shell, bound to a
/// real <see cref="LibraryTags"/> via <see cref="Bind"/>.
/// </summary>
public static class TagServices
{
    /// <summary>The process-wide tag bridge.</summary>
    public static ICaptureTags Tags { get; set; }

    /// <summary>
    /// Rebinds <see cref="Tags"/> to <paramref name="library"/>.
    /// </summary>
    public static void Bind(LibraryTags library)
    {
        ArgumentNullException.ThrowIfNull(library);
        // Unsynchronised assignment; callers reading Tags before Bind see whatever it held before.
        Tags = library;
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using Zenrenor.Core.Captures;

namespace Zenrenor.Core.Library;

/// <summary>
/// One capture as the library knows it — a <see cref="CaptureMetadata"/> plus the
/// facts you only have about a file that exists (its size, where its thumbnail
/// lives) and the ways the user has organised things since.
/// <para>
/// <see cref="CaptureMetadata"/> travels inside the image and is immutable by
/// design: it is what the file asserts about itself. A record is the mutable
/// counterpart — it can gain a thumbnail, a tag, a favourite mark.
/// </para>
/// </summary>
public sealed record CaptureRecord
{
    /// <summary>Assigned by the database on insert.</summary>
    public long Id { get; init; }

    /// <summary>
    /// FileName and Extension are derived from this.
    /// </summary>
    public required string Path { get; init; }
    public required DateTimeOffset CreatedUtc { get; init; }
    public string? AppName { get; init; }
    public string? AppExecutable { get; init; }
    public string? WindowTitle { get; init; }

    /// <summary>
    /// True when the source provided nothing readable (typically a protected
    /// content-claimed surface with a black foreground window).
    /// </summary>
    public bool TitleUnavailable { get; init; }

    public string? Url { get; init; }
    public string? MonitorId { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    /// <summary>
    /// This is 96 only when nothing sets it. FromCapture always copies the capture's own value.
    /// </summary>
    public int Dpi { get; init; } = 96;

    /// <summary>The file's own size, which can change under edits and re-exports.</summary>
    public long Bytes { get; init; }

    public CaptureMode Mode { get; init; }

    /// <summary>Whether the capture carries annotations.</summary>
    public bool HasAnnotations { get; init; }

    /// <summary>Whether the user has marked the capture as a favourite.</summary>
    public bool Favourite { get; init; }

    /// <summary>The colour flag the user has applied, if any.</summary>
    public ColourFlag Flag { get; init; }

    /// <summary>Path to the downscaled preview on disk, if one has been rendered.</summary>
    public string? ThumbPath { get; init; }

    /// <summary>Where this capture is in its text-recognition lifecycle.</summary>
    public OcrState OcrState { get; init; }

    /// <summary>
    /// The recognised text, present only when <see cref="OcrState"/> is <see cref="Library.OcrState.Complete"/>.
    /// Derived, so it is rebuildable from the image rather than precious — the reason it can live in
    /// this database without breaking the sidecars-are-canonical rule.
    /// </summary>
    public string? OcrText { get; init; }

    /// <summary>Measured recording length, which only a video has; every other mode leaves this null.</summary>
    public int? DurationMs { get; init; }

    /// <summary>
    /// Derived when the capture is indexed, so "an untouched original" is a stored
    /// fact the capture history can use without reading or writing a pixel.
    /// </summary>
    public ContentStamp Content { get; init; }

    /// <summary>User-applied organisational metadata, kept in the index but written through to the file.</summary>
    public IReadOnlyList<string> Tags { get; init; } = [];

    /// <summary>
    /// The property Path hides System.IO.Path inside this record, so the class has to be named in
    /// full.
    /// </summary>
    public string FileName => System.IO.Path.GetFileName(Path);
    /// <summary>
    /// This is lower case with no dot, so "Shot.PNG" gives "png" and a path without an extension
    /// gives an empty string.
    /// </summary>
    public string Extension => System.IO.Path.GetExtension(Path).TrimStart('.').ToLowerInvariant();

    /// <summary>
    /// Builds a record for a capture whose file has just been written — the
    /// integration point: the capture writer knows the final path, the metadata
    /// it embedded and the bytes on disk, and this is how that becomes a row.
    /// </summary>
    public static CaptureRecord FromCapture(string path, CaptureMetadata metadata, long bytes)
    {
        // Unlike the tag writer, this throws on null rather than returning a neutral value.
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(metadata);

        // Id, Tags, Favourite, Flag, thumbnail, OCR fields, Content and DurationMs are left at
        // their defaults. A new capture starts with no organisation, and Id stays 0 until the
        // database assigns one.
        return new()
        {
            Path = path,
            CreatedUtc = metadata.CreatedUtc,
            AppName = metadata.SourceApplication,
            AppExecutable = metadata.SourceExecutable,
            WindowTitle = metadata.WindowTitle,
            Url = metadata.Url,
            MonitorId = metadata.MonitorId,
            Width = metadata.Width,
            Height = metadata.Height,
            Dpi = metadata.Dpi,
            Bytes = bytes,
            Mode = metadata.Mode,
        };
    }
}

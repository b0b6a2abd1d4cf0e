using System.Security.Cryptography;

using SkiaSharp;

using Zenrenor.Core.Export;

namespace Zenrenor.Core.Library;

/// <summary>
/// How a bulk export should be written: one destination folder, the output format, the export
/// options applied to every item, the file-name pattern and whether existing files are replaced.
/// </summary>
/// <remarks>
/// <see cref="NamePattern"/> plus <see cref="Overwrite"/> keep one request's several files from
/// clobbering each other.
/// </remarks>
public sealed record BulkExportOptions
{
    /// <summary>The folder every export is written into — created if missing.</summary>
    public required string DestinationFolder { get; init; }

    /// <summary>
    /// The output codec. Defaults to each capture's own on-disk format when null.
    /// </summary>
    public ImageFormat? Format { get; init; }

    /// <summary>
    /// Quality/metadata/annotation/watermark/redaction for every item. Defaults to
    /// <see cref="ExportOptions.Default"/>.
    /// </summary>
    public ExportOptions? ExportOptions { get; init; } = ExportOptions.Default;

    /// <summary>
    /// The per-file name pattern. <c>{name}</c> is replaced by a capture's name and <c>{id}</c> by
    /// its id. Defaults to <c>{name}</c>.
    /// </summary>
    public string NamePattern { get; init; } = "{name}";

    /// <summary>
    /// False (the default) makes a collision with an existing file a per-item failure rather than
    /// silently clobbering someone's previous export.
    /// </summary>
    public bool Overwrite { get; init; }
}

namespace Zenrenor.Core.Export;

/// <summary>
/// How many bytes an export is expected to produce, and how confident that figure is.
/// </summary>
/// <remarks>
/// An exact figure is the size of an actual encode; an estimate is marked with
/// <see cref="IsExact"/> = <see langword="false"/> so a UI can render it as "about 1.2 MB"
/// rather than a figure it would later contradict.
/// </remarks>
public sealed record SizeEstimate
{
    /// <summary>The estimated byte count.</summary>
    public required long Bytes { get; init; }

    /// <summary>
    /// <see langword="true"/> when <see cref="Bytes"/> is the size of an actual encode;
    /// <see langword="false"/> when it is an estimate.
    /// </summary>
    public required bool IsExact { get; init; }

    /// <summary>
    /// A short human-readable form of <see cref="Bytes"/>. When set, <see cref="Describe"/>
    /// returns it as it stands.
    /// </summary>
    public string? Message { get; init; }

    /// <summary>
    /// A display string for <see cref="Bytes"/>: the byte count itself under one kilobyte, then
    /// kilobytes to one place, then megabytes to two places, with a <c>"about "</c> prefix when the
    /// figure is an estimate. Kept here so every caller shows the same wording.
    /// </summary>
    public string Describe()
    {
        // A preset Message bypasses the formatting and the "about " prefix entirely.
        if (Message is not null)
            return Message;

        // Units are binary: 1536 bytes shows as "1.5 KB", 1048576 as "1 MB", and 1023 as "1023
        // bytes".
        var size = Bytes switch
        {
            < 1024 => $"{Bytes} bytes",
            < 1024 * 1024 => $"{Bytes / 1024.0:0.#} KB",
            _ => $"{Bytes / (1024.0 * 1024.0):0.##} MB",
        };

        // 2621440 bytes estimated shows as "about 2.5 MB"; the exact figure shows as "2.5 MB".
        return IsExact ? size : "about " + size;
    }
}

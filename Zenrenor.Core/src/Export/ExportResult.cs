namespace Zenrenor.Core.Export;

/// <summary>
/// What came of an export.
///
/// <para>A result rather than an exception, because most things that go wrong
/// while saving a file are not programming errors: the folder is full, an
/// anti-virus scanner has the file open, the name is one Windows reserves. The
/// person should be told the file was not written and why, and the application
/// should be able to carry on.
/// </para>
/// <para>
/// <see cref="Success"/> plus a <see cref="Message"/> is what the dialogue
/// shows; <see cref="Failure"/> is for decisions made in code.
/// </para>
/// </summary>
public sealed record ExportResult
{
    /// <summary>Whether a complete file was written.</summary>
    public required bool Success { get; init; }

    /// <summary>The format that was asked for.</summary>
    public required ImageFormat Format { get; init; }

    /// <summary>How many bytes were written, or 0 if nothing complete was.</summary>
    public long Bytes { get; init; }

    /// <summary>Where the file went, for the dialogue to offer to open.</summary>
    public string? Path { get; init; }

    /// <summary>How many images the file holds: more than one for a multi-size
    /// icon.</summary>
    public int ImageCount { get; init; } = 1;

    /// <summary>Set on failure, for the calling code to act on.</summary>
    public ExportFailure Failure { get; init; }

    /// <summary>
    /// Set on failure, written for the person rather than for a log — it is the
    /// text the dialogue shows.
    /// </summary>
    public string? Message { get; init; }

    /// <summary>A successful result.</summary>
    public static ExportResult Ok(ImageFormat format, long bytes, string? path = null,
        int imageCount = 1) => new()
    {
        Success = true,
        Format = format,
        Bytes = bytes,
        Path = path,
        ImageCount = imageCount,
    };

    /// <summary>A failed result.</summary>
    public static ExportResult Fail(ImageFormat format, ExportFailure failure,
        string message) => new()
    {
        Success = false,
        Format = format,
        Failure = failure,
        Message = message,
    };
}

namespace Zenrenor.Core.Storage;

using Zenrenor.Core.Captures;

/// <summary>What is known about a capture once it has been written to disk.</summary>
public sealed record StoredCapture
{
    public required string Path { get; init; }

    public required CaptureMetadata Metadata { get; init; }

    public required long Bytes { get; init; }

    /// <summary>
    /// Fully qualified, because the Path property hides System.IO.Path inside this record.
    /// </summary>
    public string FileName => System.IO.Path.GetFileName(Path);
}

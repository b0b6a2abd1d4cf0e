using Zenrenor.Core.Captures;

namespace Zenrenor.Core.Documents;

/// <summary>
/// The <c>manifest.json</c> entry inside a <c>.snapx</c> project. It identifies the project,
/// records capture metadata, and carries no pixels — the bitmaps live in sibling archive entries.
/// Keeping the manifest separate from the payload lets a library show a project's provenance
/// without decoding its image.
/// </summary>
public sealed record SnapxManifest
{
    /// <summary>Project format version, so readers can refuse what they cannot express.</summary>
    public int SchemaVersion { get; init; } = SnapxFormat.CurrentSchemaVersion;

    /// <summary>The application that wrote the project.</summary>
    public string Application { get; init; } = "ScreenSnip";

    /// <summary>Width of the base image in pixels.</summary>
    public required int Width { get; init; }

    /// <summary>Height of the base image in pixels.</summary>
    public required int Height { get; init; }

    /// <summary>When the project was saved, in UTC.</summary>
    public DateTimeOffset SavedUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>Number of annotations, for quick display without parsing the drawings.</summary>
    public int AnnotationCount { get; init; }

    /// <summary>Number of committed non-destructive image effects.</summary>
    public int EffectCount { get; init; }

    /// <summary>Whether the document contains redactions.</summary>
    public bool ContainsRedactions { get; init; }

    /// <summary>Provenance of the capture the project was created from, when known.</summary>
    public CaptureMetadata? Capture { get; init; }

    /// <summary>Path of the backing source image, when known.</summary>
    public string? SourcePath { get; init; }

    /// <summary>
    /// Sequence configuration, so a saved project keeps its step numbering exactly as the user
    /// left it (schemaVersion 3 and later).
    /// </summary>
    public List<SnapxSequence> Sequences { get; init; } = [];
}

/// <summary>Persisted numbering configuration for one <see cref="StepSequence"/>.</summary>
public sealed record SnapxSequence
{
    public required string Id { get; init; }
    public string Name { get; init; } = "Steps";
    public StepNumbering Numbering { get; init; }
    public int StartAt { get; init; } = 1;
}

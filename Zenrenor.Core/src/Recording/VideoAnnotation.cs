using System.Diagnostics.CodeAnalysis;
using Zenrenor.Core.Documents;

namespace Zenrenor.Core.Recording;

/// <summary>
/// One annotation gesture as it was made on a video — the caption half of
/// FEATURE-P4-001, kept as a plain immutable record with no tool reference.
/// </summary>
public sealed record VideoAnnotation
{
    /// <summary>The gesture itself — text, color, size and its points, exactly as annotation mode stored them.</summary>
    public required AnnotationObject Object { get; init; }

    /// <summary>Where the caption appears.</summary>
    public required TimeSpan Start { get; init; }

    /// <summary>Where the caption goes again.</summary>
    public required TimeSpan End { get; init; }
}

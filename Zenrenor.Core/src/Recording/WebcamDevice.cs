using System.Diagnostics.CodeAnalysis;

namespace Zenrenor.Core.Recording;

/// <summary>One capturable camera, as reported by the OS.</summary>
public sealed record WebcamDevice
{
    /// <summary>An opaque handle identifying the device.</summary>
    public required string Id { get; init; }
    /// <summary>
    /// The name shown for the device; Id is what identifies it.
    /// </summary>
    public required string Name { get; init; }
}

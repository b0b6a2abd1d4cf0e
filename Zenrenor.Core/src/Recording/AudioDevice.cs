namespace Zenrenor.Core.Recording;

/// <summary>One audio endpoint: its identifier and the name shown.</summary>
public sealed record AudioDevice
{
    /// <summary>The endpoint identifier. Identity, not display.</summary>
    public required string Id { get; init; }

    /// <summary>The friendly name shown to the operator.</summary>
    public required string Name { get; init; }
}

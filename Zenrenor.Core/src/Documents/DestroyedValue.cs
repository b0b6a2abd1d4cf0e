namespace Zenrenor.Core.Documents;

/// <summary>
/// A destructive annotation's destroyed reference, carried only in the memento.
/// </summary>
public sealed record DestroyedValue
{
    /// <summary>The applied document's visible value.</summary>
    public required string Label { get; init; }

    /// <summary>Opaque target text or normalised effect-parameter JSON.</summary>
    public required string Text { get; init; }
}

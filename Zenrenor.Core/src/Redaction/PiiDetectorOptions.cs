/*
 * Immutable detection settings. Includes treats a null or empty Kinds set as selecting every kind,
 * and both flags default to off.
 */
using System.Collections.Generic;

namespace Zenrenor.Core.Redaction;

public sealed record PiiDetectorOptions
{
    public static readonly PiiDetectorOptions Default = new();

    public IReadOnlySet<PiiKind>? Kinds { get; init; }
    public bool FlagUnlabelledDates { get; init; } = false;
    public bool FlagHighEntropyStrings { get; init; }

    public bool Includes(PiiKind kind) => Kinds is null || Kinds.Count == 0 || Kinds.Contains(kind);
}

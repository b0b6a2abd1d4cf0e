using System;
using System.Collections.Generic;

namespace Zenrenor.Core.Diagnostics;

/// <summary>
/// How much the app has been used, without anything about what it was used for.
///
/// The useful absence here is that it is the <em>whole</em> thing: a total, when capture
/// first happened, when it last happened, and a count per day. Which means it genuinely
/// can't say what was captured, where it went, or into whose hands.
/// </summary>
public sealed record UsageSnapshot
{
    /// <summary>
    /// The empty snapshot: zero total, no first or last time, and no days, so HasEverCaptured is
    /// false.
    /// </summary>
    public static readonly UsageSnapshot Nothing = new();

    public int Total { get; init; }

    public DateTimeOffset? FirstUtc { get; init; }

    public DateTimeOffset? LastUtc { get; init; }

    /// <summary>Captures per day.</summary>
    public IReadOnlyDictionary<string, int> ByDay { get; init; }
        = new Dictionary<string, int>(StringComparer.Ordinal);

    /// <summary>
    /// Rests on Total alone; FirstUtc and LastUtc are not consulted.
    /// </summary>
    public bool HasEverCaptured => Total > 0;
}

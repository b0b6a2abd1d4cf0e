using SkiaSharp;
using Zenrenor.Core;
using Zenrenor.Core.Redaction;

namespace Zenrenor.App.Sharing;

/// <summary>Result of the image gate. Proceed=false means the action aborted.</summary>
public sealed record ShareGateResult
{
    /// <summary>True when the (possibly toggled) image may leave.</summary>
    public required bool Proceed { get; init; }

    /// <summary>Reason to surface.</summary>
    public string? Message { get; init; }

    /// <summary>True when the image was modified by the gate.</summary>
    public bool Redacted { get; init; }

    /// <summary>True when the user chose "share this time".</summary>
    public bool Overridden { get; init; }

    /// <summary>
    /// Only meaningful with Proceed false, where Blocked sets it to ask for a review.
    /// </summary>
    public bool ReviewRequested { get; init; }

    /// <summary>The gate's redaction plan for the image, if any.</summary>
    public Zenrenor.Core.Redaction.RedactionPlan? Plan { get; init; }

    /// <summary>
    /// Allow leaves Redacted, Overridden and ReviewRequested false; callers set them with a
    /// with-expression.
    /// </summary>
    public static ShareGateResult Allow(string? message = null, Zenrenor.Core.Redaction.RedactionPlan? plan = null) =>
        new() { Proceed = true, Message = message, Plan = plan };

    /// <summary>
    /// A blocked result never proceeds; the message is required so the abort always has a reason to
    /// surface.
    /// </summary>
    public static ShareGateResult Blocked(string message, bool reviewRequested = false, Zenrenor.Core.Redaction.RedactionPlan? plan = null) =>
        new() { Proceed = false, Message = message, ReviewRequested = reviewRequested, Plan = plan };
}

/// <summary>Bitmap-returning variant of ShareGateResult.</summary>
public sealed record ShareGateBitmapResult
{
    public required bool Proceed { get; init; }

    /// <summary>
    /// May be null, for example when Proceed is false and no image leaves.
    /// </summary>
    public SKBitmap? Bitmap { get; init; }

    public string? Message { get; init; }

    public bool Redacted { get; init; }

    public bool Overridden { get; init; }

    public bool ReviewRequested { get; init; }

    /// <summary>The redaction plan for the bitmap, if any; same contract as
    /// <see cref="ShareGateResult.Plan"/>.</summary>
    public Zenrenor.Core.Redaction.RedactionPlan? Plan { get; init; }
}

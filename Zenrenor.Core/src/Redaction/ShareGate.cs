using Zenrenor.Core.Recognition;

namespace Zenrenor.Core.Redaction;

/// <summary>
/// The outcome of a pre-share screening of a captured card.
/// </summary>
public enum ShareGateOutcome
{
    /// <summary>Nothing identifying was found.</summary>
    Allow,

    /// <summary>
    /// Possible identifiers were found, but only at low confidence. Shown to the operator,
    /// who decides.
    /// </summary>
    Warn,

    /// <summary>
    /// Identifiers were found at medium confidence or higher. <see cref="ShareGateDecision.Message"/>
    /// is a complete sentence saying how many were found, ready to display as is.
    /// </summary>
    Block,
    Blocked = Block,

    /// <summary>
    /// The scan did not complete, so no confident decision could be made and nothing is
    /// allowed through.
    /// </summary>
    Incomplete
}

/// <summary>
/// The result of a pre-share screening: an outcome plus the reasoning behind it.
/// </summary>
public sealed record ShareGateDecision
{
    /// <summary>What the screening concluded.</summary>
    public required ShareGateOutcome Outcome { get; init; }

    /// <summary>The underlying analysis the decision was made from.</summary>
    public required RedactionPlan Plan { get; init; }

    /// <summary>
    /// A ready-to-display sentence about what was found, or null when there is nothing to say.
    /// A caller writing its own wording can still read <see cref="Plan"/> directly and ignore this.
    /// </summary>
    public string? Message { get; init; }
}

/// <summary>
/// Decides what to do with a captured card before its text leaves the machine.
///
/// Evaluate is the one-step entry point for callers that have <see cref="RecognisedText"/> in
/// hand. A caller that already holds a <see cref="RedactionPlan"/> uses <see cref="Decide"/>
/// instead and does not scan the same text twice.
/// </summary>
public static class ShareGate
{
    /// <summary>Evaluates captured text and returns the gate's decision.</summary>
    /// <param name="detector">
    /// Optional detector the plan screens personal information with. May be null.
    /// </param>
    public static ShareGateDecision Evaluate(
        RecognisedText text,
        IPiiDetector? detector = null,
        RedactionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(text);

        return Decide(RedactionPlan.Build(text, detector, options));
    }

    /// <summary>
    /// Decides what to do with a scanned plan — the same decision <see cref="Evaluate"/> makes,
    /// for the caller that already holds the plan and has no recognised text in hand.
    /// </summary>
    /// <param name="plan">The plan to decide on.</param>
    /// <returns>The allow, warn, block or incomplete decision its candidates support.</returns>
    public static ShareGateDecision Decide(RedactionPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // An incomplete scan is checked first, so candidates from a partial scan never produce
        // Allow or Warn.
        if (!plan.ScanComplete)
        {
            return new ShareGateDecision
            {
                Outcome = ShareGateOutcome.Incomplete,
                Plan = plan,
                Message = plan.Warning
            };
        }

        // Any one candidate at Medium confidence or above blocks sharing, however many
        // low-confidence candidates there are.
        var blocking = plan.Candidates.Count(c => c.Confidence >= PiiConfidence.Medium);

        if (blocking > 0)
        {
            return new ShareGateDecision
            {
                Outcome = ShareGateOutcome.Block,
                Plan = plan,
                Message = blocking == 1
                    ? "1 sensitive value was found. Review it before this leaves your machine."
                    : $"{blocking} sensitive values were found. Review them before this leaves your machine."
            };
        }

        // This is reached only when every candidate is below Medium confidence.
        if (plan.Candidates.Count > 0)
        {
            return new ShareGateDecision
            {
                Outcome = ShareGateOutcome.Warn,
                Plan = plan,
                Message = "Possible sensitive values were found, at low confidence. Check the image yourself before you share it."
            };
        }

        // Allow is returned only for a complete scan with no candidates at all, and it carries no
        // message.
        return new ShareGateDecision { Outcome = ShareGateOutcome.Allow, Plan = plan, Message = null };
    }
}

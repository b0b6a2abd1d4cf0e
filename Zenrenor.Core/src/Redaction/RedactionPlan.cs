using SkiaSharp;
using Zenrenor.Core.Recognition;

namespace Zenrenor.Core.Redaction;

/// <summary>
/// One item the user can review: a sensitive value plus where it sits on the page.
/// </summary>
public sealed class RedactionCandidate
{
    internal RedactionCandidate(int id, PiiMatch match, IReadOnlyList<SKRectI> boxes, bool enabled)
    {
        Id = id;
        Match = match;
        Boxes = boxes;
        IsEnabled = enabled;
    }

    public int Id { get; }

    public PiiMatch Match { get; }

    /// <summary>
    /// Where this value appears on the page. Usually one box, but a value that
    /// spans a line break is covered completely rather than leaving half exposed.
    /// </summary>
    public IReadOnlyList<SKRectI> Boxes { get; }

    /// <summary>Destroyed when true; left untouched when false. Tick a box to destroy it.</summary>
    public bool IsEnabled { get; set; }

    public PiiKind Kind => Match.Kind;
    public PiiConfidence Confidence => Match.Confidence;
    public string Label => Match.Label;
    public string Text => Match.Text;
    public string Reason => Match.Reason;

    /// <summary>The value with most of it masked, safe to show in the review list.</summary>
    public string Preview
    {
        get
        {
            var t = Match.Text;
            // Short values are masked in full, because showing even one character of a two- to
            // four-character value would reveal a large share of it.
            if (t.Length <= 4) return new string('•', t.Length);
            // Keep at most a third of the value and never more than four characters, so a
            // 9-character value shows 3 and a 16-character card number shows the last 4.
            var keep = Math.Min(4, t.Length / 3);
            return new string('•', t.Length - keep) + t[^keep..];
        }
    }

    public override string ToString() => $"{Label}: {Preview}";
}

/// <summary>
/// Sensitive information found in a document, ready to be reviewed and destroyed.
/// </summary>
/// <remarks>
/// Nothing is changed until <see cref="Apply"/> is called, so the list can be
/// shown to the user, filtered by checkboxes, and re-applied without having to
/// find the values again.
/// </remarks>
public sealed class RedactionPlan
{
    private readonly List<RedactionCandidate> _candidates;

    private RedactionPlan(List<RedactionCandidate> candidates, RedactionOptions options, PiiScan scan)
    {
        _candidates = candidates;
        Options = options;
        Scan = scan;
    }

    /// <summary>
    /// How the regions will be marked, set before <see cref="Apply"/>.
    /// </summary>
    public RedactionOptions Options { get; private set; }

    /// <summary>Switches the marking applied to every enabled region.</summary>
    public void UseStyle(RedactionStyle style) => Options = Options with { Style = style };

    /// <summary>
    /// How complete the scan was. When <see cref="Scan"/> did not finish examining
    /// the page, <see cref="Candidates"/> is not the whole picture.
    /// </summary>
    public PiiScan Scan { get; }

    /// <summary>True when the scan covered the whole page.</summary>
    public bool ScanComplete => Scan.Complete;

    /// <summary>
    /// A note to show the user when <see cref="ScanComplete"/> is false, otherwise
    /// <see langword="null"/>. Displaying this is the whole point of tracking it.
    /// </summary>
    public string? Warning => Scan.Warning;

    /// <summary>Everything found, highest confidence first.</summary>
    public IReadOnlyList<RedactionCandidate> Candidates => _candidates;

    public int EnabledCount => _candidates.Count(c => c.IsEnabled);

    /// <summary>Detected values that could not be matched to any text on the page.</summary>
    public IReadOnlyList<RedactionCandidate> WithoutBoxes =>
        _candidates.Where(c => c.Boxes.Count == 0).ToList();

    /// <summary>Builds a plan from previously recognised text.</summary>
    public static RedactionPlan Build(
        RecognisedText text,
        IPiiDetector? detector = null,
        RedactionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(text);

        var opts = options ?? RedactionOptions.Default;
        IPiiDetector pii = detector ?? new PiiDetector();

        var candidates = new List<RedactionCandidate>();
        int nextId = 0;

        // The result of Scan is kept on the plan, so an incomplete scan can be shown as a warning
        // rather than looking like a clean page.
        var scan = pii.Scan(text.Text);
        foreach (var match in scan.Matches)
        {
            // A value that spans a line break can come back as more than one box, and every one of
            // them is destroyed.
            var boxes = text.BoxesFor(match.Start, match.Length);
            // A match with no boxes is never enabled, since there is nothing on the page to
            // destroy for it; low-confidence matches are listed but left unticked.
            bool enable = boxes.Count > 0 && match.Confidence >= opts.AutoSelectFrom;
            candidates.Add(new RedactionCandidate(nextId++, match, boxes, enable));
        }

        // Most certain first, then the order they appear on the page.
        candidates.Sort((a, b) =>
        {
            // The confidence comparison is reversed so higher confidence sorts first, and ties
            // fall back to the position in the text.
            int byConfidence = b.Confidence.CompareTo(a.Confidence);
            return byConfidence != 0 ? byConfidence : a.Match.Start.CompareTo(b.Match.Start);
        });

        return new RedactionPlan(candidates, opts, scan);
    }

    /// <summary>
    /// Enabling everything stops at Medium on purpose, so low-confidence hits are only switched on
    /// by an explicit call.
    /// </summary>
    public void EnableAll() => EnableFrom(PiiConfidence.Medium);

    public void EnableIncludingLowConfidence() => EnableFrom(PiiConfidence.Low);

    public void EnableFrom(PiiConfidence minimum)
    {
        foreach (var c in _candidates)
        {
            // This only ever turns candidates on, so anything the user already ticked stays
            // ticked; call DisableAll first to start over.
            if (c.Boxes.Count > 0 && c.Confidence >= minimum)
                c.IsEnabled = true;
        }
    }

    public void DisableAll()
    {
        foreach (var c in _candidates)
            c.IsEnabled = false;
    }

    public void SetEnabled(int id, bool enabled)
    {
        // An unknown id throws rather than being ignored, so a stale id from the review list does
        // not fail silently.
        var candidate = _candidates.FirstOrDefault(c => c.Id == id)
            ?? throw new ArgumentOutOfRangeException(nameof(id), $"No candidate with id {id}.");

        // A candidate with no boxes stays disabled even when asked to enable, which keeps the
        // EnabledCount in line with what Apply can actually destroy.
        candidate.IsEnabled = enabled && candidate.Boxes.Count > 0;
    }

    /// <summary>
    /// Destroys every enabled region in the image.
    /// </summary>
    public RedactionResult Apply(SKBitmap target)
    {
        ArgumentNullException.ThrowIfNull(target);

        var boxes = new List<SKRectI>();
        foreach (var c in _candidates)
        {
            // Every box of an enabled candidate is gathered into one list, so the renderer makes a
            // single pass over the image.
            if (c.IsEnabled) boxes.AddRange(c.Boxes);
        }

        // The count returned by the renderer is reported as regions destroyed, which can differ
        // from the number of enabled candidates.
        int destroyed = RedactionRenderer.Destroy(target, boxes, Options);

        return new RedactionResult
        {
            CandidatesApplied = _candidates.Count(c => c.IsEnabled),
            RegionsDestroyed = destroyed,
            SkippedWithoutBoxes = _candidates.Count(c => c.IsEnabled && c.Boxes.Count == 0)
        };
    }

    /// <summary>Same as <see cref="Apply"/>; named for where it is used in the app.</summary>
    public RedactionResult ApplyToDocumentImage(SKBitmap documentBaseImage) => Apply(documentBaseImage);
}

public sealed record RedactionResult
{
    public required int CandidatesApplied { get; init; }
    public required int RegionsDestroyed { get; init; }

    /// <summary>Enabled, but nothing on the page could be tied to them, so nothing was destroyed for them.</summary>
    public required int SkippedWithoutBoxes { get; init; }
}

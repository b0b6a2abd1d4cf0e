namespace Zenrenor.Core.Redaction;

/// <summary>
/// The built-in detector, reporting every scan as unfinished: what an input too long to check
/// whole looks like, so the review's incomplete-scan state can be shown on purpose.
/// </summary>
public sealed class TruncatedScan : IPiiDetector
{
    private readonly PiiDetector _inner = new();

    public IReadOnlyList<PiiMatch> Detect(string text) => _inner.Detect(text);

    public PiiScan Scan(string text) => new(Detect(text), Complete: false, IncompleteAt: "the end of the text");
}

namespace Zenrenor.Core.Redaction;

/// <summary>Finds sensitive information in a piece of text.</summary>
public interface IPiiDetector
{
    /// <summary>
    /// Returns every match found. A detector that can stop early should also override Scan, so that
    /// callers are told when the text was not fully checked.
    /// </summary>
    IReadOnlyList<PiiMatch> Detect(string text);

    /// <summary>
    /// Finds sensitive information and reports whether the whole text was examined.
    /// </summary>
    /// <remarks>
    /// A detector that cannot abandon a check part-way through returns a complete
    /// scan by default. The built-in detector overrides this so a pathological
    /// input yields whatever it managed to check, with <see cref="PiiScan.Complete"/>
    /// set to false, rather than a report that looks as though nothing was found.
    /// </remarks>
    public PiiScan Scan(string text) => new(Detect(text), Complete: true, IncompleteAt: null);
}

/// <summary>
/// The outcome of a scan for sensitive information.
/// </summary>
/// <remarks>
/// "Nothing found" is only meaningful alongside <see cref="Complete"/>. When the
/// scan had to stop early, an empty result does not mean the text is clean, and
/// reporting it as though it were is a privacy failure: we would be telling
/// someone their image is safe when part of it was never checked.
/// </remarks>
public sealed record PiiScan(
    IReadOnlyList<PiiMatch> Matches,
    bool Complete,
    string? IncompleteAt)
{
    /// <summary>A note to show when the scan did not cover everything, otherwise <see langword="null"/>.</summary>
    public string? Warning => Complete
        ? null
        : $"The scan did not finish - it stopped while checking {IncompleteAt}. " +
          "Some sensitive values may not be listed. Check the image yourself before sharing it.";
}

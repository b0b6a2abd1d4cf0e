namespace Zenrenor.Core.Captures;

/// <summary>
/// What a clipboard copy actually managed.
/// </summary>
/// <remarks>
/// <para>
/// A boolean is not enough here. The failure this type exists to prevent is a capture that
/// claims to be on the clipboard while holding nothing a paste can use. <see cref="Succeeded"/>
/// is most important of all: a capture can place other formats successfully and still produce a
/// worthless paste, for instance a file path where a pasteable image was expected.
/// </para>
/// </remarks>
/// <param name="Succeeded">Whether the outcome a caller relies on was actually achieved.</param>
/// <param name="Formats">What each format that was offered produced.</param>
/// <param name="Message">A plain-language explanation, or <c>null</c> when nothing went wrong.</param>
public sealed record ClipboardOutcome(
    bool Succeeded,
    IReadOnlyList<string> Formats,
    string? Message)
{
    /// <summary>A successful copy, listing the formats that were placed.</summary>
    public static ClipboardOutcome Ok(params string[] formats) => new(true, formats, null);

    /// <summary>A failed copy carrying a plain-language explanation.</summary>
    public static ClipboardOutcome Fail(string message) => new(false, Array.Empty<string>(), message);
}

using Zenrenor.Core.Captures;

namespace Zenrenor.Capture;

/// <summary>
/// What <see cref="IClipboardService.SetImage"/> managed: Core's <see cref="ClipboardOutcome"/>, read the way the
/// platform clipboard services report it.
/// </summary>
public sealed record ClipboardResult(ClipboardOutcome Outcome)
{
    public bool Success => Outcome.Succeeded;

    public IReadOnlyList<string> Formats => Outcome.Formats;

    public string? Message => Outcome.Message;

    public static ClipboardResult Ok(params string[] formats) => new(ClipboardOutcome.Ok(formats));

    public static ClipboardResult Fail(string message) => new(ClipboardOutcome.Fail(message));
}

namespace Zenrenor.App.Editor.Dialogs;

/// <summary>
/// The exact wording of the §42.3 confirmation shown after someone overrides the pre-share gate — the
/// text is detached from the dialog so it can be settled and tested without standing the dialog up.
/// Two rules govern what this says.
///
/// <para>The wording never uses scare language: it states the consequence plainly and leaves the sender
/// free to proceed anyway — so the button is "Continue anyway", and the message never says "are you sure".</para>
///
/// <para>And the dialog and the transcript line share one source: the confirmation is passed to
/// <see cref="ShareOverrideConfirmDialog.AskAsync"/>, and that method appends the transcript line — only
/// when the person confirmed — from <see cref="AuditSummary"/>. There is no second copy of the line to
/// drift out of step.</para>
/// </summary>
public sealed record ShareOverrideConfirmation
{
    /// <summary>The dialog's caption.</summary>
    public required string Title { get; init; }

    /// <summary>The body text: what would be sent, and the fact that the send will be unchecked. Never a
    /// scare line.</summary>
    public required string Message { get; init; }

    /// <summary>The one line that goes into the diagnostic log if this is confirmed — e.g.
    /// "bulk, 2 of 9 captures flagged, action: export". Names no span text.</summary>
    public required string AuditSummary { get; init; }

    /// <summary>The confirmation for overriding the gate on one image: the count of flagged values, and a
    /// promise that nothing will be covered when sent.</summary>
    public static ShareOverrideConfirmation ForSingleImage(string actionVerb, int count) => new()
    {
        AuditSummary = $"image, {count} value(s) found, action: {actionVerb}",
        Title = count == 1 ? "Continue with 1 sensitive value?" : $"Continue with {count} sensitive values?",
        Message = count == 1
            ? $"There is 1 value in this image that looks sensitive, and choosing this will {actionVerb} with it exactly as it is — nothing will be covered."
            : $"There are {count} values in this image that look sensitive, and choosing this will {actionVerb} with all of them exactly as they are — nothing will be covered."
    };

    /// <summary>The confirmation for overriding the gate on a bulk export: flagged of selected, and a
    /// clear statement that bulk export never redacts.</summary>
    public static ShareOverrideConfirmation ForBulk(string actionVerb, int flaggedCount, int totalCount) => new()
    {
        AuditSummary = $"bulk, {flaggedCount} of {totalCount} captures flagged, action: {actionVerb}",
        Title = flaggedCount == 1 ? "Continue with 1 flagged capture?" : $"Continue with {flaggedCount} flagged captures?",
        Message = $"{flaggedCount} of the {totalCount} selected captures contain sensitive values, or "
                  + $"have not been scanned for them yet. Bulk export does not redact — choosing this will {actionVerb} for all {totalCount} exactly as they are. "
                  + "Open the flagged ones in Smart Redact first if you want them cleaned up before sharing."
    };

    /// <summary>The confirmation for overriding the gate when OCR is unavailable — a plain statement of
    /// risk, no counts (nothing was checked to count).</summary>
    public static ShareOverrideConfirmation ForUnavailableScan(string actionVerb) => new()
    {
        AuditSummary = $"image, NOT SCANNED (no text-recognition engine), action: {actionVerb}",
        Title = "Sensitive-content scanning isn't available",
        Message = $"This PC has no text-recognition engine installed, so this image could not be checked for sensitive values before you {actionVerb}. Choosing this sends it exactly as it is, unchecked. Install a Windows OCR language pack to turn the check back on, or turn pre-share scanning off in Settings if you understand the risk."
    };

    /// <summary>The confirmation for overriding the gate before a text capture, selection, or whole-screen
    /// copy reaches the clipboard.</summary>
    public static ShareOverrideConfirmation ForTextCopy(string actionVerb, int count, bool scanComplete) => new()
    {
        AuditSummary = scanComplete
            ? $"text, {count} value(s) found, action: {actionVerb}"
            : $"text, SCAN INCOMPLETE, action: {actionVerb}",
        Title = !scanComplete
            ? "Continue without finishing the check?"
            : count == 1 ? "Continue with 1 sensitive value?" : $"Continue with {count} sensitive values?",
        Message = !scanComplete
            ? $"The sensitive-content check ran out of time before it could finish, so this text has not been fully checked. Choosing this will {actionVerb} exactly as it is."
            : count == 1
                ? $"There is 1 value in this text that looks sensitive, and choosing this will {actionVerb} with it exactly as it is."
                : $"There are {count} values in this text that look sensitive, and choosing this " +
                  $"will {actionVerb} with all of them exactly as they are."
    };
    /// <summary>The confirmation for overriding the gate before text is written out to a file. The verb
    /// reads as a lead-in to "export", e.g. "save this text for ".</summary>
    public static ShareOverrideConfirmation ForExport(string actionVerb, int count, bool couldNotLook)
    {
        var action = actionVerb + "export";
        return new()
        {
            AuditSummary = couldNotLook
                ? $"text, NOT CHECKED, action: {action}"
                : $"text, {count} value(s) found, action: {action}",
            Title = couldNotLook
                ? "Continue without the check?"
                : count == 1 ? "Continue with 1 sensitive value?" : $"Continue with {count} sensitive values?",
            Message = couldNotLook
                ? $"This text could not be checked for sensitive values. Choosing this will {action} exactly as it is."
                : count == 1
                    ? $"There is 1 value in this text that looks sensitive, and choosing this will {action} with it exactly as it is."
                    : $"There are {count} values in this text that look sensitive, and choosing this " +
                      $"will {action} with all of them exactly as they are."
        };
    }
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SkiaSharp;
using Zenrenor.App.Editor;
using Zenrenor.App.Editor.Dialogs;
using Zenrenor.App.Views;
using Zenrenor.Core.Library;
using Zenrenor.Core.Recognition;
using Zenrenor.Core.Redaction;

namespace Zenrenor.App.Sharing;

/// <summary>
/// The outcome of running the share gate over a set of captures: whether the caller may go
/// on, and what to say to the user about it.
/// </summary>
public sealed record BulkShareGateResult
{
    /// <summary>
    /// Whether the export should continue. <see langword="false"/> means
    /// the export must not happen at all.
    /// </summary>
    public required bool Proceed { get; init; }

    /// <summary>
    /// A short sentence for the status line, or <see langword="null"/> for
    /// nothing.
    /// </summary>
    public string? Message { get; init; }

    /// <summary>
    /// Everything may continue, with an optional note about what happened.
    /// </summary>
    public static BulkShareGateResult Allow(string? message = null) =>
        new() { Proceed = true, Message = message };

    /// <summary>
    /// The export must not happen; <paramref name="message"/> says why.
    /// </summary>
    public static BulkShareGateResult Blocked(string message) =>
        new() { Proceed = false, Message = message };
}

/// <summary>
/// The share gate over a SET of captures, rather than one at a time, and over a
/// recording's transcript before it is copied as plain text.
/// </summary>
public static class BulkSharePiiGate
{
    /// <summary>
    /// Check a set of captures before they are exported or shared.
    /// </summary>
    /// <remarks>
    /// <paramref name="actionVerb"/> names what the caller is about to do
    /// (<c>"export"</c>, <c>"share"</c>) and is used in the confirmation's wording.
    /// A capture with no recognised text yet counts as flagged. With no
    /// <paramref name="owner"/> to ask on, flagged captures block the export.
    /// </remarks>
    public static async Task<BulkShareGateResult> CheckAsync(
        Window? owner,
        LibraryIndex index,
        IReadOnlyList<CaptureRecord> records,
        string actionVerb)
    {
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(records);
        ArgumentException.ThrowIfNullOrWhiteSpace(actionVerb);
        // The gate being off, or an empty selection, allows straight away without scanning or
        // asking.
        if (!ShareGateServices.IsEnabled() || records.Count == 0)
        {
            return BulkShareGateResult.Allow();
        }

        // Counts captures that need confirmation; 3 selected with one unscanned and one matching
        // gives 2 flagged of 3.
        var flagged = 0;
        foreach (CaptureRecord record in records)
        {
            // Null means the capture has no recognised text yet, and it is counted as flagged
            // rather than skipped.
            RecognisedText? recognised = index.RecognisedText(record.Id);
            // Any outcome other than Allow is flagged, so an error or incomplete scan still
            // needs confirmation.
            if (recognised is null || ShareGate.Evaluate(recognised).Outcome != ShareGateOutcome.Allow)
            {
                flagged++;
            }
        }

        // Nothing flagged means no dialog is shown at all.
        if (flagged == 0)
        {
            return BulkShareGateResult.Allow();
        }

        // Without an owner window there is nothing to ask on, so flagged captures block rather
        // than pass silently.
        if (owner is null)
        {
            // There is nothing to ask with, so flagged captures are not exported.
            return BulkShareGateResult.Blocked(
                $"{flagged} of {records.Count} selected captures contain sensitive values, or have " +
                "not been scanned yet, and there is no window open to ask about it. Nothing was exported.");
        }

        // The wording carries both counts, so the user sees how many of the selection were
        // flagged.
        ShareOverrideConfirmation confirmation = ShareOverrideConfirmation.ForBulk(actionVerb, flagged, records.Count);
        // ConfigureAwait(true) resumes on the UI thread, where the caller goes on to touch
        // windows.
        bool proceed = await ShareOverrideConfirmDialog.AskAsync(owner, confirmation).ConfigureAwait(true);

        // Declining blocks the whole set; the export never goes ahead for only the unflagged
        // captures.
        return proceed
            ? BulkShareGateResult.Allow($"Continued without redacting — {flagged} of {records.Count} were flagged.")
            : BulkShareGateResult.Blocked("Nothing was exported.");
    }

    /// <summary>
    /// Test hook that answers the override confirmation of
    /// <see cref="CheckTranscriptAsync"/> instead of the dialog;
    /// <see langword="null"/> in normal use.
    /// </summary>
    internal static Func<bool>? ConfirmTranscriptOverrideForTest { get; set; }

    /// <summary>
    /// Check a transcript's text before it is copied as plain text: ask when
    /// sensitive values are found, and refuse if there is no transcript or no
    /// window to ask on.
    /// </summary>
    public static async Task<BulkShareGateResult> CheckTranscriptAsync(
        Window? owner,
        IReadOnlyList<Zenrenor.Core.Recording.TranscriptCue>? cues,
        string actionVerb)
    {
        // The verb is checked before the enabled test, so a blank verb throws even when the gate
        // is off.
        ArgumentException.ThrowIfNullOrWhiteSpace(actionVerb);
        if (!ShareGateServices.IsEnabled())
        {
            return BulkShareGateResult.Allow();
        }

        // A missing transcript refuses rather than scanning nothing and
        // allowing.
        if (cues is null)
        {
            return BulkShareGateResult.Blocked(
                "This recording has no transcript to check, so nothing was copied. Transcribe it first, " +
                "or copy from the recording itself.");
        }

        // The cues are joined into one text and scanned in a single evaluation.
        ShareGateDecision decision = ShareGate.Evaluate(Zenrenor.Core.Recording.Transcription.TranscriptScanText.From(cues));
        if (decision.Outcome == ShareGateOutcome.Allow)
        {
            return BulkShareGateResult.Allow();
        }

        // Low-confidence finds allow the copy and pass the scan's own warning on for the status
        // line, as the single-capture gate does; a scan that did not finish is asked about below.
        if (decision.Outcome == ShareGateOutcome.Warn)
        {
            return BulkShareGateResult.Allow(decision.Message);
        }

        // For an incomplete scan this counts only the candidates found so far, so the real number
        // may be higher.
        var flagged = decision.Plan.Candidates.Count;
        if (owner is null)
        {
            // There is nothing to ask with, so nothing is copied.
            return BulkShareGateResult.Blocked(
                $"This transcript contains {flagged} sensitive value(s), or could not be fully " +
                "checked, and there is no window open to ask about it. Nothing was copied.");
        }

        // Incomplete still asks, but the confirmation is told the scan did not finish so it can
        // word the prompt to match.
        bool scanComplete = decision.Outcome != ShareGateOutcome.Incomplete;
        ShareOverrideConfirmation confirmation = ShareOverrideConfirmation.ForTextCopy(
            actionVerb, flagged, scanComplete);
        // Read once into a local so a test hook set or cleared during the await cannot change the
        // branch taken.
        Func<bool>? seam = ConfirmTranscriptOverrideForTest;
        bool proceed = seam is not null
            ? seam()
            : await ShareOverrideConfirmDialog.AskAsync(owner, confirmation).ConfigureAwait(true);

        // Only an explicit yes copies; a no blocks the copy.
        return proceed
            ? BulkShareGateResult.Allow($"Copied without reviewing — {flagged} value(s) were flagged in this transcript.")
            : BulkShareGateResult.Blocked("Nothing was copied.");
    }
}

/// <summary>
/// A non-resizable, topmost window without a title bar that shows a progress bar and a
/// Cancel button while captures are checked for sensitive information.
/// </summary>
public sealed class ScanProgressWindow : Window
{
    private readonly Views.DualPalette _palette;

    public ScanProgressWindow(string actionVerb, Action onCancel)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(actionVerb);
        ArgumentNullException.ThrowIfNull(onCancel);

        // The title is never shown, because decorations are border-only.
        Title = "ScreenSnip";
        Width = 380;
        // Width is fixed at 380 while height follows the wrapped text, so a long verb adds lines
        // instead of clipping.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        Topmost = true;
        // A border but no title bar, so no close button: Cancel below is this
        // window's one answer.
        SystemDecorations = SystemDecorations.BorderOnly;
        // CenterOwner only centres when the window is shown with an owner.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The palette is resolved once here, and the theme variant and colours are fixed for this
        // window's lifetime.
        _palette = DualPalette.Resolve();
        RequestedThemeVariant = _palette.Variant;
        Background = _palette.Panel;

        var cancel = new Button
        {
            Content = EditorAccessibility.Decorative(new TextBlock { Text = "Cancel", FontSize = 12 }),
            Padding = new Thickness(14, 8),
            CornerRadius = new CornerRadius(7),
            BorderThickness = new Thickness(0),
            Background = _palette.Field,
            Foreground = _palette.Body,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // The accessible name and help text are set on the button itself, since its visible text
        // block is marked decorative.
        EditorAccessibility.Label(cancel, "Cancel", $"Stops the check, and does not {actionVerb}.");
        // Cancel only calls back; stopping the scan and closing this window are left to the
        // caller.
        cancel.Click += (_, _) => onCancel();

        Content = new Border
        {
            Padding = new Thickness(24),
            Child = new StackPanel
            {
                Spacing = 16,
                Children =
                {
                    new ProgressBar
                    {
                        // Indeterminate, because the scan reports no fraction done.
                        IsIndeterminate = true,
                        Height = 4,
                        Background = _palette.Field,
                        Foreground = Design.Tokens.AccentBrush,
                    },
                    EditorAccessibility.Decorative(new TextBlock
                    {
                        Text = $"Checking for sensitive information before this can {actionVerb}.\n" +
                               "This happens on this computer. Nothing is sent anywhere.",
                        FontSize = 13,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = _palette.Body,
                    }),
                    cancel,
                },
            },
        };
    }
}

/// <summary>
/// What <see cref="BulkSharePiiGate"/> and the share paths rely on, wired at startup.
/// </summary>
public static class ShareGateServices
{
    /// <summary>
    /// Recognises the text in a bitmap.
    /// </summary>
    public static Func<SKBitmap, CancellationToken, Task<RecognisedText>>? Recognise { get; set; }

    /// <summary>
    /// Whether a share to this destination should be scanned: never when the gate is off,
    /// always when policy locks it on, and otherwise unless the gate is snoozed.
    /// </summary>
    public static bool ShouldScan(ShareDestinationKind kind)
    {
        // With the gate off nothing is scanned, even when policy would lock it on.
        if (!IsEnabled())
        {
            return false;
        }

        // Policy lock wins over both the destination kind and any snooze.
        if (LockedByPolicy())
        {
            return true;
        }

        // The default destination kind is not scanned unless policy locks the gate on.
        if (kind == default)
        {
            return false;
        }

        // Otherwise an active snooze skips the scan.
        return !ShareGateSnooze.IsActive();
    }

    /// <summary>
    /// Whether the share gate is turned on.
    /// </summary>
    public static Func<bool> IsEnabled { get; set; } = () => true;

    /// <summary>
    /// Whether settings currently allow the user to override a flagged share.
    /// </summary>
    public static Func<bool> OverrideAllowed { get; set; } = () => true;

    /// <summary>
    /// Whether policy has locked the gate on.
    /// </summary>
    public static Func<bool> LockedByPolicy { get; set; } = () => false;
}

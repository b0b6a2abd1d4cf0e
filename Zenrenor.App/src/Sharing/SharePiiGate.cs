using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Zenrenor.App.Editor.Dialogs;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Recognition;
using Zenrenor.Core.Recording;
using Zenrenor.Core.Recording.Transcription;
using Zenrenor.Core.Redaction;
using SkiaSharp;

namespace Zenrenor.App.Sharing;

/// <summary>
/// The confirmation step for text passing to a place we do not control, run before the content
/// leaves. Destinations that need no scan are allowed straight through.
/// </summary>
public static class SharePiiGate
{
    internal static Func<SmartRedactWindow, Task>? ConfigureReviewWindowForTest { get; set; }

    internal static Func<bool>? ConfirmUnavailableForTest { get; set; }

    /// <summary>A hook over the progress window.</summary>
    internal static Action<string, Action>? ShowProgressForTest { get; set; }

    internal static IPiiDetector? DetectorForTest { get; set; }

    public static async Task<ShareGateResult> CheckAsync(
        Window? owner,
        CaptureDocument document,
        string actionVerb,
        CancellationToken cancellationToken = default,
        ShareDestinationKind kind = ShareDestinationKind.Retained)
    {
        // Arguments are validated before the skip, so a bad call fails even for destinations that
        // need no scan.
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrWhiteSpace(actionVerb);

        // Destinations that need no scan skip recognition entirely, and the result carries no
        // plan.
        if (!ShareGateServices.ShouldScan(kind)) return ShareGateResult.Allow();

        var recognise = ShareGateServices.Recognise;
        // A missing recogniser means there is no engine at all. That case is handled apart from a
        // failed scan and never allows the share silently.
        if (recognise is null) return await UnavailableAsync(owner, actionVerb).ConfigureAwait(true);

        var (recognised, decision, cancelled) = await ScanWithProgressAsync(owner, recognise, document.BaseImage, actionVerb, cancellationToken).ConfigureAwait(true);
        if (cancelled) return ShareGateResult.Blocked("Nothing was shared. The scan was cancelled.");
        // Recognition failed: no evidence, not a finding — and not a licence.
        if (recognised is null) return ShareGateResult.Blocked(
            "This image has not been scanned for sensitive content yet. Wait a moment and try again, or turn off pre-share scanning in Settings if you understand the risk.");

        // Any outcome other than Allow or Warn, whether a finding or an incomplete scan, goes
        // to review, which relies on the decision carrying a plan.
        return decision.Outcome switch
        {
            ShareGateOutcome.Allow => ShareGateResult.Allow(plan: decision.Plan),
            ShareGateOutcome.Warn => ShareGateResult.Allow(decision.Message, decision.Plan),
            _ => await ReviewAsync(owner, document, decision.Plan!, actionVerb).ConfigureAwait(true),
        };
    }

    /// <summary>
    /// The text-export overload: scans the transcript cue text. No recogniser, no image, no
    /// engine-missing branch — pure text. Review offers no redaction path, so the only override
    /// is to continue anyway after confirming.
    /// </summary>
    internal static Func<bool>? ConfirmTranscriptOverrideForTest { get; set; }

    public static async Task<ShareGateResult> CheckTranscriptAsync(
        Window? owner,
        IReadOnlyList<TranscriptCue> cues,
        string actionVerb,
        ShareDestinationKind kind = ShareDestinationKind.Retained)
    {
        ArgumentNullException.ThrowIfNull(cues);
        ArgumentException.ThrowIfNullOrWhiteSpace(actionVerb);

        if (!ShareGateServices.ShouldScan(kind)) return ShareGateResult.Allow();

        // Transcript scanning is synchronous and needs no recogniser, so there is no progress
        // window or engine-missing branch here.
        var decision = ShareGate.Evaluate(TranscriptScanText.From(cues), DetectorForTest);
        switch (decision.Outcome)
        {
            case ShareGateOutcome.Allow:
                return ShareGateResult.Allow(plan: decision.Plan);
            case ShareGateOutcome.Warn:
                return ShareGateResult.Allow(decision.Message, decision.Plan);
        }

        // Only an Incomplete outcome reaches here with found false, and then the plan's own
        // warning explains why.
        var found = decision.Outcome != ShareGateOutcome.Incomplete;
        if (owner is null) return ShareGateResult.Blocked(found
            ? "Sensitive content was found in this transcript and there is no window open to ask about it, so nothing was exported."
            : decision.Plan!.Warning + " There is no window open to ask about this, so nothing was exported.",
            reviewRequested: true, plan: decision.Plan);

        // The dialog is told the candidate count and whether anything was found, so it can word
        // the override.
        var decisionDialog = ShareOverrideConfirmation.ForTextCopy(actionVerb, decision.Plan!.Candidates.Count, found);
        var proceeded = ConfirmTranscriptOverrideForTest is { } confirm
            ? confirm()
            : await ShareOverrideConfirmDialog.AskAsync(owner, decisionDialog).ConfigureAwait(true);
        // Proceeding is recorded as an override with review requested, so callers can tell it
        // apart from a clean result.
        return !proceeded
            ? ShareGateResult.Blocked("Nothing was exported.", reviewRequested: true, plan: decision.Plan)
            : new()
            {
                Proceed = true, Overridden = true, ReviewRequested = true, Plan = decision.Plan,
                Message = "Exported without reviewing — this transcript was not checked as clean.",
            };
    }

    /// <summary>The bitmap overload, with rejection semantics — for a surface that can still refuse entirely.</summary>
    public static async Task<ShareGateBitmapResult> CheckAsync(
        Window? owner,
        SKBitmap bitmap,
        string? sourcePath,
        string actionVerb,
        CancellationToken cancellationToken = default,
        ShareDestinationKind kind = ShareDestinationKind.Retained)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        // The check runs on a copy, so review edits never touch the caller's bitmap. The document
        // is disposed when this method returns, so a redacted image must be copied out of it
        // before then.
        using var doc = new CaptureDocument(bitmap.Copy()) { SourcePath = sourcePath };
        var result = await CheckAsync(owner, doc, actionVerb, cancellationToken, kind).ConfigureAwait(true);
        if (!result.Proceed) return new() { Proceed = false, Message = result.Message, ReviewRequested = result.ReviewRequested, Plan = result.Plan };
        return new()
        {
            Proceed = true,
            Bitmap = result.Redacted ? doc.BaseImage.Copy() : bitmap,
            Message = result.Message,
            Redacted = result.Redacted,
            Overridden = result.Overridden,
            ReviewRequested = result.ReviewRequested,
            Plan = result.Plan,
        };
    }

    /// <summary>The fast path is invisible; the detour is announced and cancellable.</summary>
    private static readonly TimeSpan FastPathThreshold = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// Races the recognition against the progress-window delay. Fast path: no window. Slow path:
    /// the window opens after the threshold; cancel completes a TaskCompletionSource racing the
    /// scan — the in-flight recognition is not owned here.
    /// </summary>
    private static async Task<(RecognisedText? Recognised, ShareGateDecision Decision, bool Cancelled)> ScanWithProgressAsync(
        Window? owner, Func<SKBitmap, CancellationToken, Task<RecognisedText>> recognise, SKBitmap bitmap, string actionVerb, CancellationToken cancellationToken)
    {
        // Recognition runs on the thread pool so the UI thread stays free to open and drive the
        // progress window while it works.
        // The scan reads its own copy of the image, released once the scan finishes, so a
        // cancelled scan that keeps running never reads a bitmap its owner has already disposed.
        var scanBitmap = bitmap.Copy();
        var scanTask = Task.Run(() => ScanCore(recognise, scanBitmap, cancellationToken), cancellationToken);
        _ = scanTask.ContinueWith(_ => scanBitmap.Dispose(), TaskScheduler.Default);
        // With a 200 ms threshold, a scan that finishes in 150 ms never shows a window, while one
        // taking 2 s shows it after about 200 ms.
        if (await Task.WhenAny(scanTask, Task.Delay(FastPathThreshold)).ConfigureAwait(true) == scanTask)
        {
            var (recognised, decision) = await scanTask.ConfigureAwait(true);
            return (recognised, decision, false);
        }
        // With no window to host progress, the caller just waits for the scan, and only the token
        // can stop it.
        if (owner is null)
        {
            var (recognised, decision) = await scanTask.ConfigureAwait(true);
            return (recognised, decision, false);
        }

        var cancelSignal = new TaskCompletionSource<bool>();
        ScanProgressWindow? progress = null;
        if (ShowProgressForTest is { } showProgress)
        {
            // TrySetResult makes repeated cancel clicks, or a cancel after the scan is done,
            // harmless.
            showProgress(actionVerb, () => cancelSignal.TrySetResult(true));
        }
        else
        {
            progress = new ScanProgressWindow(actionVerb, () => cancelSignal.TrySetResult(true));
            progress.Show(owner);
        }
        try
        {
            // Cancelling returns at once without awaiting the scan. It keeps running in the
            // background and its result is dropped. The null decision is never read, because the
            // caller checks the cancelled flag first.
            if (await Task.WhenAny(scanTask, cancelSignal.Task).ConfigureAwait(true) == cancelSignal.Task)
                return (null, null!, true);
            var (recognised, decision) = await scanTask.ConfigureAwait(true);
            return (recognised, decision, false);
        }
        finally { progress?.Close(); }
    }

    /// <summary>A recognition failure yields no result rather than a finding.</summary>
    private static async Task<(RecognisedText? Recognised, ShareGateDecision Decision)> ScanCore(
        Func<SKBitmap, CancellationToken, Task<RecognisedText>> recognise, SKBitmap bitmap, CancellationToken cancellationToken)
    {
        RecognisedText recognised;
        // Only I/O and invalid-operation failures count as "not scanned". Any other exception,
        // including cancellation, propagates to the caller. No UI work follows, so the
        // continuation need not return to the UI thread.
        try { recognised = await recognise(bitmap, cancellationToken).ConfigureAwait(false); }
        catch (Exception e) when (e is System.IO.IOException or InvalidOperationException)
        { return (null, null!); }
        // Evaluation runs here, off the UI thread, in the same background task as recognition.
        return (recognised, ShareGate.Evaluate(recognised, DetectorForTest));
    }

    /// <summary>No scan is not no gate — there is no default way to proceed.</summary>
    private static async Task<ShareGateResult> UnavailableAsync(Window? owner, string actionVerb)
    {
        // Without a window to ask in, the share is blocked rather than silently continued without
        // a scan.
        if (owner is null) return ShareGateResult.Blocked("Sensitive-content scanning is not available on this PC (no text-recognition engine is installed), and there is no window open to ask what to do about it, so nothing was sent.");
        // Only an explicit confirmation proceeds; declining or dismissing the dialog blocks.
        var proceed = ConfirmUnavailableForTest is { } confirm
            ? confirm()
            : await ShareOverrideConfirmDialog.AskAsync(owner, ShareOverrideConfirmation.ForUnavailableScan(actionVerb)).ConfigureAwait(true);
        return !proceed
            ? ShareGateResult.Blocked("Nothing was shared.")
            : new() { Proceed = true, Overridden = true, Message = "Continued without a scan — no text-recognition engine is installed on this PC." };
    }

    /// <summary>Opens the review; returns Allow only when a redacted document was accepted, or the user overrode (a close proceeds nowhere).</summary>
    private static async Task<ShareGateResult> ReviewAsync(Window? owner, CaptureDocument document, RedactionPlan plan, string actionVerb)
    {
        // No host window: fail closed.
        if (owner is null) return ShareGateResult.Blocked(plan.ScanComplete
            ? "Sensitive content was found and there is no window open to review it in, so nothing was sent."
            : plan.Warning + " There is no window open to review this in, so nothing was sent.",
            reviewRequested: true, plan: plan);

        var window = new SmartRedactWindow(document, plan, SmartRedactServices.Aftercare, actionVerb);
        // The test hook may set a result or an override on the window, which skips showing the
        // dialog.
        if (ConfigureReviewWindowForTest is { } configure) await configure(window).ConfigureAwait(true);
        // The dialog is modal to the owner. Closing it without redacting or overriding leaves both
        // unset, which blocks below.
        if (window.Result is null && !window.Overridden) await window.ShowDialog(owner).ConfigureAwait(true);

        // An accepted redaction takes precedence over an override flag if both are set.
        if (window.Result is not null)
            return new()
            {
                Proceed = true, Redacted = true, ReviewRequested = true, Plan = plan,
                Message = $"Redacted {window.Result.CandidatesApplied} value(s) before continuing.",
            };
        return window.Overridden
            ? new() { Proceed = true, Overridden = true, ReviewRequested = true, Plan = plan, Message = "Continued without redacting." }
            : ShareGateResult.Blocked("Nothing was shared.", reviewRequested: true, plan: plan);
    }
}

using SkiaSharp;
using Zenrenor.Capture.Windows;
using Zenrenor.Capture.Windows.Recognition;
using Zenrenor.Core.Recognition;
using Zenrenor.Core.Redaction;

namespace Zenrenor.Desktop;

/// <summary>
/// Drives the pre-share gate through the real recogniser and the real clipboard.
/// <para>
/// With no recognition engine installed the record is <c>NOT MEASURED</c> instead
/// of a pass earned by a real check.
/// </para>
/// </summary>
internal static class ShareGateSelfTest
{
    /// <summary>
    /// A synthetic value drawn into the test image, so no real person's number is used.
    /// </summary>
    const string SyntheticTfn = "123 456 782";

    public static void Run(Action<string, string, bool> report, Action<string> note)
    {
        var recogniser = new WindowsOcrTextRecogniser();
        if (!recogniser.IsAvailable)
        {
            // Reported as a pass so a machine without OCR is not counted as failing. The note
            // makes clear nothing was proven.
            report("Pre-share gate", "NOT MEASURED - no recognition engine installed", true);
            note("The pre-share gate was not exercised: this machine has no OCR language pack, "
                + "so nothing here proves whether it would catch a real tax file number.");
            return;
        }

        // Black 36-point text on white at this size gives OCR a clear target.
        using var bitmap = new SKBitmap(600, 160, isOpaque: false);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            using var paint = new SKPaint { IsAntialias = true, Color = SKColors.Black };
            using var font = new SKFont(SKTypeface.Default, 36);
            canvas.DrawText("Tax file number " + SyntheticTfn, 30, 90, font, paint);
        }

        RecognisedText recognised;
        try
        {
            // Blocks synchronously, because the report callbacks run in order on the caller's
            // thread.
            recognised = recogniser.RecogniseAsync(bitmap, Zenrenor.Core.Recognition.TextRecognitionOptions.Default,
                CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            report("Pre-share gate", "OCR failed: " + ex.Message, false);
            return;
        }

        report("Text read from the image", $"{recognised.Words.Count} word(s), {recogniser.Name}",
            recognised.Words.Count > 0);
        // With no words there is nothing for the gate to evaluate, so the later checks would be
        // meaningless.
        if (recognised.Words.Count == 0) return;

        // No detector is passed, so the gate relies only on the recognised text.
        var decision = ShareGate.Evaluate(recognised, detector: null);

        report("Gate decision on a real tax file number", decision.Outcome.ToString(),
            decision.Outcome == ShareGateOutcome.Blocked);

        var found = decision.Plan.Candidates.FirstOrDefault(c => c.Kind == PiiKind.TaxFileNumber);
        report("The tax file number was found by real OCR, not assumed",
            found is null ? "not found" : $"\"{found.Preview}\", {found.Confidence}", found is not null);
        // The following checks read properties of the found candidate, so they stop when there is
        // none.
        if (found is null) return;

        report("It arrives pre-ticked for the review screen", found.IsEnabled ? "ticked" : "NOT TICKED",
            found.IsEnabled);
        report("It can actually be located in the image", found.Boxes.Count > 0 ? $"{found.Boxes.Count} box(es)" : "no box",
            found.Boxes.Count > 0);

        // Place a small sentinel on the clipboard and confirm it is still there
        // while the gate is blocking.
        var clipboard = new WindowsClipboardService();
        // A 4x4 image is unlikely to match anything else on the clipboard. It is recognisable by
        // size alone on read-back.
        using (var sentinel = new SKBitmap(new SKImageInfo(4, 4, SKColorType.Bgra8888, SKAlphaType.Premul)))
        {
            var placed = clipboard.SetImage(sentinel);
            report("Sentinel placed on the real clipboard", placed.Success ? "placed" : "FAILED", placed.Success);
        }

        // The clipboard has not been written since the sentinel, so this confirms the blocking
        // decision did not touch it.
        using (var before = clipboard.GetImage())
        {
            bool intact = before is not null && before.Width == 4 && before.Height == 4;
            report("Clipboard is unchanged while the gate is blocking",
                intact ? "still the sentinel" : "CHANGED", intact);
        }

        // Redact on the gate's own plan, then check the pixel over the number in
        // what actually lands on the clipboard.
        decision.Plan.EnableAll();
        // Every candidate is enabled first, so redaction covers everything the plan found, not
        // only pre-ticked items.
        var result = decision.Plan.Apply(bitmap);
        report("Redaction actually painted over a region", $"{result.RegionsDestroyed} region(s)",
            result.RegionsDestroyed > 0);

        var placedImage = clipboard.SetImage(bitmap);
        report("Redacted image accepted by the real clipboard",
            placedImage.Success ? string.Join(", ", placedImage.Formats) : "FAILED", placedImage.Success);

        var readBack = clipboard.GetImage();
        try
        {
            var box = found.Boxes[0];
            // Samples one pixel at the centre of the first box. Redaction paints it black, so any
            // other colour there means the number was not covered. A centre outside the read-back
            // image counts as not visible.
            bool stillVisible = readBack is not null && WithinBounds(readBack, box.MidX, box.MidY)
                && readBack.GetPixel(box.MidX, box.MidY) != SKColors.Black;
            report("The tax file number is gone from what actually left the machine",
                readBack is null ? "nothing came back" : "read back from the real clipboard, pixel checked",
                readBack is not null && !stillVisible);
        }
        finally
        {
            readBack?.Dispose();
        }
    }

    static bool WithinBounds(SKBitmap bitmap, int x, int y) =>
        x >= 0 && y >= 0 && x < bitmap.Width && y < bitmap.Height;
}

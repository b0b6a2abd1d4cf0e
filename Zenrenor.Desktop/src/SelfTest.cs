/*
 * Runs a series of console checks against the real capture platform. Each check goes through
 * Report, which prints a PASS or FAIL line and counts failures. The optional library and pre-share
 * gate sections count their failures separately and add them to the total. The main path captures
 * a 160x120 region of the primary display, routes it to a store in a scratch folder (and
 * optionally the clipboard), reopens the saved file, and then deletes the folder. The returned
 * failure count is zero only when every check passed.
 */
using System.Diagnostics;
using Zenrenor.Capture;
using Zenrenor.Capture.Windows;
using Zenrenor.Capture.Windows.Recording;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Geometry;
using Zenrenor.Core.Presets;
using Zenrenor.Core.Storage;

namespace Zenrenor.Desktop;

/// <summary>
/// Exercises the real capture path end to end and writes a verdict to the console.
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// The shorter overloads pass false for each option they leave out.
    /// </summary>
    public static Task<int> RunAsync(bool includeClipboard) => RunAsync(includeClipboard, false);

    public static Task<int> RunAsync(bool includeClipboard, bool includeLibrary) =>
        RunAsync(includeClipboard, includeLibrary, false);

    public static async Task<int> RunAsync(bool includeClipboard, bool includeLibrary, bool includeShareGate)
    {
        // Every failed check adds one. This total is the return value.
        int failures = 0;
        // A non-blank ZENRENOR_SELFTEST_ROOT is used as the store folder. Otherwise a fresh
        // per-run temp folder is made. Either way the finally block deletes that folder
        // recursively, so the variable must not name a folder worth keeping.
        string folder = Environment.GetEnvironmentVariable("ZENRENOR_SELFTEST_ROOT") is { } selected
            && !string.IsNullOrWhiteSpace(selected)
            ? selected
            : Path.Combine(Path.GetTempPath(), "jaldaRex-selftest-" + Guid.NewGuid().ToString("N"));

        Console.WriteLine("ScreenSnip self-test");
        Console.WriteLine(new string('-', 62));

        // Disposed when the method returns, including on the early returns below.
        using var platform = WindowsCapturePlatform.Create();
        // Only per-monitor V2 DPI awareness passes. Any other mode counts as a failure.
        Report("DPI awareness", WindowsCapturePlatform.CurrentDpiAwareness().ToString(),
            WindowsCapturePlatform.CurrentDpiAwareness() == DpiAwareness.PerMonitorV2, ref failures);
        Report("Capture backend (selected)", platform.Backend.Name, platform.Backend.IsAvailable, ref failures);

        var monitors = platform.Topology.Monitors;
        // Passes when at least one display is found. The detail lists every monitor, separated by
        // " | ".
        Report("Displays found", string.Join(" | ", monitors.Select(m => m.ToString())), monitors.Count > 0, ref failures);

        ReportRollingBufferShortcut(ref failures);

        if (includeLibrary)
        {
            Console.WriteLine();
            Console.WriteLine("  Library, recognition and redaction");
            Console.WriteLine("  " + new string('-', 58));
            // This section keeps its own counter, which is added to the total once the section has
            // run.
            var librarySection = 0;
            LibrarySelfTest.Run(
                (name, detail, ok) => Report(name, detail, ok, ref librarySection),
                note => Console.WriteLine("  NOTE: " + note));
            failures += librarySection;
            Console.WriteLine();
        }

        if (includeShareGate)
        {
            Console.WriteLine();
            Console.WriteLine("  Pre-share gate");
            Console.WriteLine("  " + new string('-', 58));
            // Counted the same way as the library section. A machine without OCR records a pass
            // here, marked as not measured.
            var gateSection = 0;
            ShareGateSelfTest.Run(
                (name, detail, ok) => Report(name, detail, ok, ref gateSection),
                note => Console.WriteLine("  NOTE: " + note));
            failures += gateSection;
            Console.WriteLine();
        }

        try
        {
            // Everything below runs inside try, so the scratch folder is deleted even when a check
            // throws or returns early.
            var store = new CaptureStore(folder);
            var clipboardService = new WindowsClipboardService();
            var router = new CaptureRouter(store, new Program.ClipboardAdapter(clipboardService));

            var primary = platform.Topology.Primary;
            // Without a primary display the method returns straight away, so the final summary
            // lines are never printed.
            if (primary is null)
            {
                Report("Region capture", "no primary display", false, ref failures);
                return failures;
            }

            // A small region in the primary display's top-left corner.
            var rect = new PhysicalRect(primary.Bounds.X, primary.Bounds.Y, 160, 120);
            // Times only the capture call, not the routing or saving that follows.
            var sw = Stopwatch.StartNew();
            using var capture = platform.Backend.CaptureRegion(rect, CaptureOptions.Default);
            sw.Stop();

            Report("Region capture",
                capture.Success
                    ? $"{capture.Bitmap!.Width}x{capture.Bitmap.Height} in {sw.ElapsedMilliseconds} ms, {capture.Metadata!.Dpi} dpi"
                    : capture.Message ?? "failed",
                capture.Success && capture.Bitmap!.Width == 160 && capture.Bitmap.Height == 120, ref failures);

            // Both reports also run when the region capture failed. Only the saving and clipboard
            // checks below are skipped.
            ReportBackendThatCaptured(platform, capture, ref failures);
            ReportFullSizeTiming(platform, primary, ref failures);

            // A failed capture leaves nothing to route, so the method returns, skipping the
            // summary, and the finally block still cleans up.
            if (!capture.Success) return failures;

            // The clipboard is used only when asked for, because these checks overwrite whatever
            // the user has on it.
            var destination = includeClipboard ? CaptureDestination.File | CaptureDestination.DesktopClipboard : CaptureDestination.File;
            var preset = new CapturePreset { Id = "selftest", Name = "Self test", Mode = CaptureMode.Region, Destination = destination };
            var routed = await router.RouteAsync(capture.Bitmap!, capture.Metadata!, preset);

            Report("Saved to disk", routed.Stored?.Path ?? routed.StorageError ?? "not saved",
                routed.Stored is not null && File.Exists(routed.Stored.Path), ref failures);

            if (routed.Stored is not null)
            {
                using var reread = SkiaSharp.SKBitmap.Decode(routed.Stored.Path);
                Report("File reopens as a valid image", reread is null ? "could not decode" : $"{reread.Width}x{reread.Height}, {routed.Stored.Bytes:N0} bytes",
                    reread is not null && reread.Width == 160 && reread.Height == 120, ref failures);
            }

            if (includeClipboard)
            {
                Report("Clipboard formats placed", routed.CopiedToClipboard ? string.Join(", ", routed.ClipboardFormats) : routed.ClipboardError ?? "failed",
                    routed.CopiedToClipboard && routed.ClipboardFormats.Count >= 2, ref failures);

                // Reads the image back from the clipboard, so this check tests what another
                // program would receive.
                using var readBack = clipboardService.GetImage();
                Report("Clipboard round trip", readBack is null ? "nothing came back" : $"{readBack.Width}x{readBack.Height}",
                    readBack is not null && readBack.Width == 160 && readBack.Height == 120, ref failures);
            }

            Report("Confirmation message", routed.Summary(), routed.Summary().Length > 0, ref failures);
        }
        finally
        {
            // Only IOException is caught. The message names the folder so it can be removed by
            // hand.
            try { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); }
            catch (IOException) { Console.WriteLine("  (left " + folder + " behind; it can be deleted by hand)"); }
        }

        Console.WriteLine(new string('-', 62));
        // Prints PASSED only when no check failed. Otherwise it prints the failure count.
        Console.WriteLine(failures == 0 ? "Self-test PASSED." : $"Self-test FAILED: {failures} check(s) did not pass.");
        return failures;
    }

    /// <summary>Checks that the rolling-buffer shortcut can be registered and released.</summary>
    static void ReportRollingBufferShortcut(ref int failures)
    {
        // The shortcut under test is Ctrl+Shift+S.
        var hotkey = new Zenrenor.Core.Input.Hotkey(
            Zenrenor.Core.Input.HotkeyModifiers.Control | Zenrenor.Core.Input.HotkeyModifiers.Shift,
            Zenrenor.Core.Input.HotkeyKey.S);
        using var hotkeys = new Win32HotkeyService();
        // The callback does nothing, and the shortcut is released straight after registering.
        var registration = hotkeys.Register("selftest-recover-rolling-buffer", hotkey, () => { });
        hotkeys.Unregister("selftest-recover-rolling-buffer");

        // A shortcut held by another program or rejected by Windows still counts as a pass. Only
        // other statuses fail.
        bool held = registration.Status is HotkeyStatus.Registered or HotkeyStatus.AlreadyHeldElsewhere
            or HotkeyStatus.RejectedByWindows;
        Report($"Rolling buffer shortcut ({hotkey})",
            registration.Status == HotkeyStatus.Registered ? "registered and released"
                : $"{registration.Status}: {registration.Detail ?? "no detail"}", held, ref failures);
    }

    static void ReportFullSizeTiming(WindowsCapturePlatform platform, MonitorInfo primary, ref int failures)
    {
        // Captures the whole primary display to measure how long it takes. The bitmap is never
        // saved.
        var rect = primary.Bounds;
        var sw = Stopwatch.StartNew();
        using var capture = platform.Backend.CaptureRegion(rect, CaptureOptions.Default);
        sw.Stop();
        if (!capture.Success)
        {
            Report("Full-display capture timing", capture.Message ?? "failed", false, ref failures);
            return;
        }

        // For example, 2560x1440 is 3,686,400 pixels, printed as 3.7 MP.
        double megapixels = (double)capture.Bitmap!.Width * capture.Bitmap.Height / 1_000_000;
        // Always passes once the capture succeeds. The timing is only information.
        Report("Full-display capture timing",
            $"{capture.Bitmap.Width}x{capture.Bitmap.Height} ({megapixels:F1} MP) in {sw.ElapsedMilliseconds} ms, not saved",
            true, ref failures);
    }

    /// <summary>
    /// Reports which capture backend the screenshots actually came from, and, when
    /// that is not the preferred one, why.
    /// </summary>
    static void ReportBackendThatCaptured(WindowsCapturePlatform platform, CaptureResult capture, ref int failures)
    {
        // The check fails whenever the platform reports a fallback warning, even if the capture
        // itself succeeded.
        var fallback = platform.CaptureFallbackWarning;
        // When the metadata names no backend, the text depends on whether the capture succeeded.
        var captured = capture.Metadata?.CaptureBackend
            ?? (capture.Success ? "unknown" : "none, the capture did not complete");
        Report("Backend that captured", fallback is null ? captured : $"{captured}  ({fallback})",
            fallback is null, ref failures);
    }

    static void Report(string name, string detail, bool ok, ref int failures)
    {
        if (!ok) failures++;
        // The name is left-aligned and padded to 32 characters, so the details line up in one
        // column.
        Console.WriteLine($"[{(ok ? "PASS" : "FAIL")}] {name,-32} {detail}");
    }
}

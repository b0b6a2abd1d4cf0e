using System.Drawing;
using System.Drawing.Printing;

using Zenrenor.Core.Destinations;

namespace Zenrenor.Desktop.Destinations;

/// <summary>
/// The printer: sends a capture to the OS spooler through <c>PrintDocument</c>.
///
/// <para>
/// The part worth being explicit about is the margins. Printing the full captured bitmap at its
/// pixel size often spills off the page. "Scale to fit" shrinks it into the margin bounds, and the
/// margin is applied on top of that so the capture does not run edge to edge.
/// </para>
/// </summary>
internal sealed class PrinterDestination(Func<PrintSettings> settings) : ICaptureDestination
{
    private readonly Func<PrintSettings> _settings = settings;

    public string Id => "printer";

    public string DisplayName => "Printer";

    public bool LeavesThisMachine => false;

    /// <summary>
    /// Whether any printer exists at all, and whether the configured one is still installed.
    /// <c>PrinterSettings</c> enumerates the installed printers.
    ///
    /// <para>
    /// Re‑evaluated on every get: if the user plugs a printer in, it starts working.
    /// </para>
    /// </summary>
    public DestinationAvailability Availability
    {
        get
        {
            try
            {
                if (PrinterSettings.InstalledPrinters.Count == 0)
                {
                    return DestinationAvailability.Unavailable(
                        "No printer is installed on this computer.");
                }

                // A *configured* printer that has been uninstalled is "not configured", which
                // points the user at Settings to pick another one.
                var chosen = _settings().PrinterName;

                // An empty name means the default device, so only a named printer is looked up,
                // ignoring case.
                if (!string.IsNullOrWhiteSpace(chosen)
                    && !PrinterSettings.InstalledPrinters.Cast<string>().Any(p =>
                        string.Equals(p, chosen, StringComparison.OrdinalIgnoreCase)))
                {
                    return DestinationAvailability.NotConfigured(
                        $"The chosen printer, \"{chosen}\", is no longer installed. "
                        + "Pick another one in Settings.");
                }

                return DestinationAvailability.Ready;
            }
            catch (Exception exception) when (
                exception is System.InvalidOperationException
                || exception is System.ComponentModel.Win32Exception)
            {
                return DestinationAvailability.Unavailable(
                    "The printers could not be listed: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// The print runs synchronously on the calling thread, so the task is already complete when
    /// returned.
    /// </summary>
    public Task<DestinationResult> SendAsync(
        DestinationPayload payload, CancellationToken cancellationToken = default) =>
        Task.FromResult(Print(payload));

    private DestinationResult Print(DestinationPayload payload)
    {
        var settings = _settings();

        try
        {
            // GDI+ throws OutOfMemoryException for a file it cannot decode as an image, which is
            // why the catch below includes it.
            using var image = Image.FromFile(payload.FilePath);

            // The job only needs to live for the duration of `Print`, and the `PrintPage` handler
            // finishes drawing before it returns.
            using var document = new PrintDocument();

            document.DocumentName = payload.Title ?? Path.GetFileName(payload.FilePath);

            // An empty name leaves the document on the system default printer.
            if (!string.IsNullOrWhiteSpace(settings.PrinterName))
            {
                document.PrinterSettings.PrinterName = settings.PrinterName;
            }

            // Checked after the name is set, so it tests the chosen printer, and failing here
            // gives a clearer message than an exception from Print.
            if (!document.PrinterSettings.IsValid)
            {
                return DestinationResult.Fail(
                    $"\"{document.PrinterSettings.PrinterName}\" did not accept the job. "
                    + "It may be offline or no longer installed.");
            }

            // Hundredths of an inch, all four sides.
            var margin = Math.Max(0, settings.MarginHundredthsOfInch);
            // The setting is clamped to zero first, so a negative value gives no margin.
            document.DefaultPageSettings.Margins = new Margins(margin, margin, margin, margin);

            document.DefaultPageSettings.Landscape = settings.Landscape;

            // The handler uses the image, which is disposed only when this method returns, after
            // the synchronous Print.
            document.PrintPage += (_, eventArgs) => DrawPage(eventArgs, image, settings.ScaleToFit);

            // Synchronous: the spooler then owns the job, so this returning means the job was
            // handed over — not that paper exists in a tray.
            document.Print();

            return DestinationResult.Ok(
                $"Sent to {document.PrinterSettings.PrinterName}.",
                document.PrinterSettings.PrinterName);
        }
        catch (Exception exception) when (
            exception is System.Drawing.Printing.InvalidPrinterException
            || exception is System.ComponentModel.Win32Exception
            || exception is System.OutOfMemoryException
            || exception is FileNotFoundException)
        {
            return DestinationResult.Fail(
                "The capture could not be printed: " + exception.Message);
        }
    }

    /// <summary>
    /// One page, and only ever *one* page.
    ///
    /// <para>
    /// Shrink and never enlarge: with "scale to fit" the capture is scaled down to the margin
    /// bounds if it is larger, but a smaller capture keeps its size. The result is centred in the
    /// margin bounds.
    /// </para>
    /// </summary>
    private static void DrawPage(PrintPageEventArgs eventArgs, Image image, bool scaleToFit)
    {
        // `MarginBounds`: the page area inside the margins set above.
        var area = eventArgs.MarginBounds;

        var graphics = eventArgs.Graphics;

        if (graphics is null)
        {
            // Nothing is drawn, and HasMorePages keeps its default of false, so the job still ends
            // after this page.
            return;
        }

        // The image's pixel size is used directly as its size in page units.
        var width = (float)image.Width;
        var height = (float)image.Height;

        if (scaleToFit)
        {
            // Each ratio is how far that side must shrink, and the smaller one wins so both sides
            // fit; the 1 cap stops enlarging. A 1920 by 1080 capture in a 750 by 1000 area gives
            // min(0.39, 0.93, 1) = 0.39, so 750 by 422.
            var factor = Math.Min(
                Math.Min(area.Width / width, area.Height / height), 1f);

            width *= factor;
            height *= factor;
        }

        // Centred in the margin bounds.
        var x = area.Left + (area.Width - width) / 2f;
        // If the capture is larger than the area and not scaled, the offset goes negative, so it
        // overhangs evenly on both sides.
        var y = area.Top + (area.Height - height) / 2f;

        graphics.DrawImage(image, x, y, width, height);
        eventArgs.HasMorePages = false;
    }
}

namespace Zenrenor.Core.Captures;

/// <summary>
/// Everything Zenrenor records alongside a captured image: provenance, geometry and how the
/// capture was taken.
/// </summary>
/// <remarks>
/// <para>
/// Metadata is a record (per repository guidance for data carriers) and is immutable. Values are
/// recorded exactly as they were on the captured monitor or window – no smoothing, resampling or
/// reconstruction takes place.
/// </para>
/// <para>
/// <see cref="Dpi"/> defaults to 96. That is the conventional assumption for an image with no DPI
/// tag. The scale factor relative to that baseline is derived from it in
/// <see cref="ScaleFactor"/> for the benefit of anything that needs to know one was applied.
/// </para>
/// </remarks>
public sealed record CaptureMetadata
{
    /// <summary>UTC timestamp at which the capture was taken.</summary>
    public required DateTimeOffset CreatedUtc { get; init; }

    /// <summary>How the pixels were obtained.</summary>
    public required CaptureMode Mode { get; init; }

    /// <summary>Pixel width of the captured image.</summary>
    public required int Width { get; init; }

    /// <summary>Pixel height of the captured image.</summary>
    public required int Height { get; init; }

    /// <summary>Horizontal resolution in dots per inch. Defaults to the 96-DPI baseline.</summary>
    public int Dpi { get; init; } = 96;

    /// <summary>
    /// The application that owned the captured surface, for example <c>chrome</c> or
    /// <c>Code</c>. For a screen capture this is the application in the foreground at the time.
    /// </summary>
    public string? SourceApplication { get; init; }

    /// <summary>
    /// The process executable, for example <c>chrome.exe</c>. This is the more dependable
    /// identifier: a window title can be translated, truncated or carry sensitive content.
    /// </summary>
    public string? SourceExecutable { get; init; }

    /// <summary>
    /// The title of the captured window.
    /// </summary>
    /// <remarks>
    /// Window titles are untrusted third-party strings; the stored metadata keeps the original
    /// string.
    /// </remarks>
    public string? WindowTitle { get; init; }

    /// <summary>The active tab's URL, where the capture came from a browser.</summary>
    public string? Url { get; init; }

    /// <summary>Stable identifier for the monitor the capture came from, where applicable.</summary>
    public string? MonitorId { get; init; }

    /// <summary>
    /// Which engine performed the capture – for example <c>gdi</c>, <c>wgc</c> or
    /// <c>psr-recompose</c>. Recorded so that any quality question can be answered with certainty.
    /// </summary>
    public string? CaptureBackend { get; init; }

    /// <summary>
    /// Scale factor implied by <see cref="Dpi"/> relative to the 96-DPI baseline.
    /// <c>1.0</c> means "100%".
    /// </summary>
    public double ScaleFactor => Dpi / 96d;
}

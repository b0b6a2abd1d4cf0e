namespace Zenrenor.Desktop.Destinations;

/// <summary>
/// Everything about a print that is a setting rather than a decision about the capture. An immutable
/// snapshot, so a print in flight is unaffected by a settings save landing mid‑flight.
/// </summary>
internal sealed record PrintSettings
{
    /// <summary>
    /// The printer's `PrinterSettings.PrinterName`, or "" for the user's Windows default device.
    /// </summary>
    public string PrinterName { get; init; } = "";

    /// <summary>
    /// Shrink the capture to fit a page it is larger than, rather than let it overhang and be
    /// clipped. On by default.
    /// </summary>
    public bool ScaleToFit { get; init; } = true;

    /// <summary>
    /// Defaults to false, which is portrait. It is set before printing, so the margin bounds used
    /// for fitting follow the orientation.
    /// </summary>
    public bool Landscape { get; init; }

    /// <summary>
    /// Margin in hundredths of an inch (the unit `Margins` works in). Default 0.5".
    /// </summary>
    public int MarginHundredthsOfInch { get; init; } = 50;
}

namespace Zenrenor.App.Views;

/// <summary>
/// Where the time went between the hotkey and the overlay appearing.
/// </summary>
/// <remarks>
/// Pure arithmetic over the recorded stage durations.
/// </remarks>
public readonly record struct OverlayTiming(double GrabMs, double ConvertMs, double ConstructMs, double ShowMs, double FirstFrameMs, int Width, int Height)
{
    /// <summary>
    /// Sums only the stages up to the overlay being shown; the first frame is excluded, so 10+5+3+2
    /// ms with a 40 ms first frame gives 20 here.
    /// </summary>
    public double ToVisibleMs => GrabMs + ConvertMs + ConstructMs + ShowMs;

    /// <summary>
    /// Adds the first frame on top, giving 60 ms for the figures above.
    /// </summary>
    public double TotalMs => ToVisibleMs + FirstFrameMs;
}

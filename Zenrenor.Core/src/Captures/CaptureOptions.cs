namespace Zenrenor.Core.Captures;

/// <summary>
/// What should be captured, and how the capture should behave.
/// </summary>
public sealed record CaptureOptions
{
    /// <summary>Capture the pointer glyph.</summary>
    /// <remarks>
    /// Off by default.
    /// </remarks>
    public bool IncludeCursor { get; init; }

    /// <summary>
    /// Draw a soft translucent spotlight around the pointer before <see cref="IncludeCursor"/>
    /// composites the glyph on top.
    /// </summary>
    /// <remarks>
    /// Off by default.
    /// </remarks>
    public bool CursorHighlight { get; init; }

    /// <summary>The spotlight's radius, in display pixels.</summary>
    public float CursorHighlightRadius { get; init; } = 34f;

    /// <summary>The spotlight's colour as ARGB.</summary>
    /// <remarks>
    /// Amber at a 55% veil opacity.
    /// </remarks>
    public uint CursorHighlightColour { get; init; } = 0x8CFFC107;

    /// <summary>
    /// Include the window's drop shadow when a window is captured.
    /// </summary>
    public bool IncludeWindowShadow { get; init; } = false;

    /// <summary>How the pixels are obtained.</summary>
    public CaptureMode Mode { get; init; } = CaptureMode.Screen;

    /// <summary>
    /// Image pixel ceiling the decoder should enforce.
    /// </summary>
    /// <remarks>
    /// Defaults to 600 Mpx.
    /// </remarks>
    public long MaxPixels { get; init; } = 600_000_000L;

    /// <summary>
    /// Target a specific monitor rather than whichever is at the cursor.
    /// </summary>
    public string? MonitorId { get; init; }

    /// <summary>The options with every value at its default.</summary>
    public static readonly CaptureOptions Default = new();
}

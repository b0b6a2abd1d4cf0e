namespace Zenrenor.Core.Stitching;

/// <summary>
/// Refuses a stitch before allocating for it, when the output would exceed
/// the limits in <see cref="StitchOptions"/>.
/// </summary>
public static class StitchGuard
{
    /// <summary>
    /// Returns the reason stitching is refused, or null when it is allowed.
    ///
    /// The memory limit is checked against the output copy because that is the
    /// only allocation that scales with the caller's input; every other buffer
    /// is either one frame or bounded by the frame height.
    /// </summary>
    public static string? Refuse(long width, long height, StitchOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Checked in this order so the cheapest and most specific reason is reported first.
        if (width <= 0 || height <= 0)
            return "The stitched image has no pixels.";

        if (width > options.MaxOutputDimension)
            return $"The stitched image would be {width} pixels wide, past the {options.MaxOutputDimension} pixel limit.";

        if (height > options.MaxOutputDimension)
            return $"The stitched image would be {height} pixels tall, past the {options.MaxOutputDimension} pixel limit. " +
                   "The page may scroll forever; capture a shorter section.";

        var pixels = width * height;
        if (pixels > options.MaxOutputPixels)
            return $"The stitched image would be {width} by {height} — {pixels:N0} pixels, past the {options.MaxOutputPixels:N0} pixel limit.";

        // Fewer than one copy is treated as one, so the byte limit is always applied.
        var copies = Math.Max(1, options.SimultaneousOutputCopies);
        // For example 1,000 by 100,000 with one copy is 400,000,000 bytes, within the default
        // 1,500,000,000.
        var workingBytes = pixels * 4 * copies;
        if (workingBytes > options.MaxWorkingBytes)
            return $"The stitched image would need {workingBytes / (1024 * 1024):N0} MB, past the {options.MaxWorkingBytes / (1024 * 1024):N0} MB working limit.";

        return null;
    }
}

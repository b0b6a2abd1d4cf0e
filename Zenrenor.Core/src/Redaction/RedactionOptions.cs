using SkiaSharp;

namespace Zenrenor.Core.Redaction;

public sealed record RedactionOptions
{
    /// <summary>
    /// This is shared by every caller that passes no options. Because the record is immutable,
    /// changes must be made with a "with" copy.
    /// </summary>
    public static readonly RedactionOptions Default = new();

    /// <summary>Pixels added around each detected region before it is destroyed.</summary>
    public int Padding { get; init; } = 3;

    /// <summary>
    /// Detections at or above this confidence are switched on by default.
    /// Everything lower is listed for review but left off, so that ticking a
    /// "destroy" checkbox never silently removes genuine content.
    /// </summary>
    public PiiConfidence AutoSelectFrom { get; init; } = PiiConfidence.Medium;

    /// <summary>
    /// Left unset, this takes the enum's default member.
    /// </summary>
    public RedactionStyle Style { get; init; }

    /// <summary>Colour of the solid box.</summary>
    public SKColor BlockColour { get; init; } = SKColors.Black;

    /// <summary>Size of the blocks used when pixellating a region.</summary>
    public int PixelateBlock { get; init; } = 16;
}

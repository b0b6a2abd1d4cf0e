using System.Text.Json.Serialization;
using SkiaSharp;
using Zenrenor.Core.Documents;

namespace Zenrenor.Core.Styles;

/// <summary>
/// Immutable style; a record so copies are made with "with" and equal values compare equal.
/// </summary>
public sealed record AnnotationStyle
{
    #region Properties

    #region Stroke

    /// <summary>
    /// Defaults to an opaque red outline.
    /// </summary>
    public SKColor Stroke { get; init; } = new(0xE5, 0x48, 0x4A);
    public float StrokeWidth { get; init; } = 4.0f;
    public StrokeDash Dash { get; init; }

    #endregion

    #region Fill

    public SKColor Fill { get; init; } = SKColors.Transparent;
    public SKColor FillGradientTo { get; init; } = SKColors.Transparent;
    public float Opacity { get; init; } = 1.0f;
    public float CornerRadius { get; init; } = 8f;
    public ShadowStyle Shadow { get; set; } = ShadowStyle.None;

    #endregion

    #region Text

    public string FontFamily { get; init; } = "Segoe UI";
    public float FontSize { get; init; } = 24f;
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public SKColor TextColour { get; init; } = SKColors.White;
    public SKColor TextBackground { get; init; } = SKColors.Transparent;
    public SKColor TextOutline { get; init; } = SKColors.Transparent;
    public float TextOutlineWidth { get; init; } = 2f;
    public TextAlign Align { get; init; }
    public float LineSpacing { get; init; } = 1.2f;
    public float Padding { get; init; } = 8f;

    #endregion

    #region Special

    public StepShape StepShape { get; init; }
    public string WatermarkText { get; init; } = "DRAFT";
    public float MagnifyZoom { get; init; } = 2f;

    public CursorShape CursorShape { get; init; }
    public float CursorSize { get; init; } = 22f;

    /// <summary>Automatic dots (follows style) or manually typed text?</summary>
    public StepNumbering StepNumbering { get; init; }

    /// <summary>Arrow-head shape at the end of a line or free-draw stroke.</summary>
    public ArrowEnd Head { get; init; } = ArrowEnd.Filled;

    /// <summary>Arrow-head shape at the start of a line or free-draw stroke.</summary>
    public ArrowEnd Tail { get; init; }

    /// <summary>How big the arrow head is, as a multiple of the stroke width.</summary>
    public float HeadScale { get; init; } = 3.5f;

    /// <summary>Free-draw pen - smooth the stroke with a quadratic spline?</summary>
    public bool PenSmoothing { get; init; } = true;

    /// <summary>
    /// Free-draw pen - how strongly pressure thickens the stroke.
    /// </summary>
    public float PenPressure { get; init; } = 0.45f;

    /// <summary>
    /// How far colour must wander from the pixel Fill starts on before the
    /// bucket stops there, 0-255. Low keeps the fill tight; raise it where the
    /// colour is JPEG-noisy and the fill stops short of the outline.
    /// </summary>
    public float FillTolerance { get; init; } = 15f;

    #endregion

    #endregion

    #region Computed

    /// <summary>
    /// Opacity itself is stored unclamped; values outside 0 to 1 are only tamed here.
    /// </summary>
    [JsonIgnore]
    public float EffectiveOpacity => Math.Clamp(Opacity, 0f, 1f);

    /// <summary>
    /// Multiplies the colour's own alpha by the clamped opacity, so alpha 200 at opacity 0.5 gives
    /// 100 and never exceeds 255.
    /// </summary>
    public SKColor WithOpacity(SKColor colour) =>
        colour.WithAlpha((byte)Math.Round(colour.Alpha * EffectiveOpacity));

    [JsonIgnore]
    public bool HasFill => Fill.Alpha > 0;
    [JsonIgnore]
    public bool HasStroke => Stroke.Alpha > 0 && StrokeWidth > 0f;
    [JsonIgnore]
    public bool HasGradient => FillGradientTo.Alpha > 0;

    public float[]? DashIntervals()
    {
        // Floor of 1 keeps hairline strokes from collapsing the pattern: width 0.5 still gives a
        // dash of 3 and a gap of 2.
        var u = Math.Max(1f, StrokeWidth);
        // Dots are near-zero-length dashes, so they show as round dots only with a round stroke
        // cap. Solid or unknown values return null, meaning no dash effect.
        return Dash switch
        {
            StrokeDash.Dash => [u * 3, u * 2],
            StrokeDash.Dot => [u * 0.1f, u * 2],
            StrokeDash.DashDot => [u * 3, u * 2, u * 0.1f, u * 2],
            _ => null
        };
    }

    [JsonIgnore]
    public SKFontStyle FontStyle => Bold
        ? (Italic ? SKFontStyle.BoldItalic : SKFontStyle.Bold)
        : (Italic ? SKFontStyle.Italic : SKFontStyle.Normal);

    #endregion

    #region Methods

    /// <summary>
    /// Shared instance; safe to share only because every property is init-only.
    /// </summary>
    public static readonly AnnotationStyle Default = new();

    /// <summary>
    /// A copy of this style with the size-dependent properties (line weight,
    /// text, corners, padding, shadow offsets) multiplied by <paramref name="factor"/>
    /// - so a 24px font on a 4000px screenshot is not a pinhead.
    /// </summary>
    public AnnotationStyle ScaledBy(float factor) =>
        Math.Abs(factor - 1f) < 0.001f
            ? this
            : this with
            {
                StrokeWidth = StrokeWidth * factor,
                FontSize = FontSize * factor,
                CornerRadius = CornerRadius * factor,
                Padding = Padding * factor,
                TextOutlineWidth = TextOutlineWidth * factor,
                Shadow = Shadow with
                {
                    OffsetX = Shadow.OffsetX * factor,
                    OffsetY = Shadow.OffsetY * factor,
                    Blur = Shadow.Blur * factor
                }
            };

    #endregion
}

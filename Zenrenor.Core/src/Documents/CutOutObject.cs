using System;
using System.Text.Json.Serialization;
using SkiaSharp;
using Zenrenor.Core.Rendering;
using Zenrenor.Core.Tools;

namespace Zenrenor.Core.Documents;

/// <summary>
/// A cut, kept visible. Everything between the two edges is gone, and the
/// image is drawn closed over it on the far side - which is what
/// distinguishes this from a white rectangle: a white rectangle leaves a gap
/// the reader has to interpret, this leaves the picture it would have had if
/// nothing had been removed at all.
///
/// Unlike a crop, the document keeps its size: the cut lives in the object
/// list and round-trips with it.
/// </summary>
public sealed class CutOutObject : RectAnnotationObject
{
    /// <summary>A cut-out does not create document: the removed band is covered
    /// over in place.</summary>
    public override bool ExpandsCanvas => false;

    public override ToolKind Tool => ToolKind.CutOut;

    public bool Horizontal { get; set; } = true;
    public SeamStyle Seam { get; set; }

    /// <summary>How wide the seam is drawn, in document pixels. Drawn at
    /// least 2 wide so the device keeps saying where the cut is.</summary>
    public float SeamThickness { get; set; } = 14;

    /// <summary>Reads what is beyond the cut to close the gap, from the
    /// drawing path's <see cref="RenderContext.Backdrop"/> - the image
    /// beneath this object in stacking order.</summary>
    [JsonIgnore]
    public override bool ReadsBackdrop => true;

    /// <summary>A cut destroys what it closes the gap over.</summary>
    [JsonIgnore]
    public override bool HidesOriginalContent => true;

    [JsonIgnore]
    public override string HiddenContentDescription
        => Horizontal ? "removed horizontal band" : "removed vertical band";

    protected override void OnRender(SKCanvas canvas, RenderContext context)
    {
        // A zero or inverted rectangle draws nothing, not even a seam.
        if (Rect.Width <= 0 || Rect.Height <= 0)
        {
            return;
        }

        // Without a document size the cut works within its own rectangle, so the gap can only
        // close inside it.
        SKRect document = context.DocumentSize.Width > 0
            ? new SKRect(0, 0, context.DocumentSize.Width, context.DocumentSize.Height)
            : Rect;

        // Without a backdrop only the seam is drawn and nothing is moved.
        if (context.Backdrop is not null)
        {
            CloseTheGap(canvas, context, document);
        }

        DrawSeam(canvas, document);
    }

    /// <summary>
    /// Closes the gap by drawing what lies beyond the cut back over the
    /// removed band, so the image reads as one picture with a band of it
    /// removed. The copies are opaque and replace every pixel they cover.
    /// </summary>
    private void CloseTheGap(SKCanvas canvas, RenderContext context, SKRect document)
    {
        SKPaint? paint = null;
        try
        {
            // The source is everything past the cut's far edge to the document's edge: below it
            // for a horizontal cut, to its right for a vertical one.
            SKRect source = Horizontal
                ? new SKRect(document.Left, Rect.Bottom, document.Right, document.Bottom)
                : new SKRect(Rect.Right, document.Top, document.Right, document.Bottom);
            if (source.Width <= 0 || source.Height <= 0)
            {
                return;
            }

            // Clamped to device pixels, so a source partly outside the backdrop is cut down and
            // one wholly outside is skipped.
            SKRectI pixels = context.ClampedDevice(source);
            if (pixels.Width <= 0 || pixels.Height <= 0)
            {
                return;
            }

            using SKBitmap half = ImageEffects.CropRegion(context.Backdrop!, pixels);

            // The part beyond the cut slides back by the band's size, less
            // the seam, along the axis it was cut from, so it meets the part
            // before the cut where the cut was.
            float band = Horizontal ? Rect.Height : Rect.Width;
            // The shift is band minus seam thickness: with a 100-pixel band and a 14-pixel seam
            // the copy moves up 86 pixels, its top landing 14 below the cut's top, just under the
            // seam drawn there.
            SKRect destination = Horizontal
                ? new SKRect(source.Left, source.Top - band + SeamThickness,
                             source.Right, source.Bottom - band + SeamThickness)
                : new SKRect(source.Left - band + SeamThickness, source.Top,
                             source.Right - band + SeamThickness, source.Bottom);

            paint = new SKPaint
            {
                BlendMode = SKBlendMode.Src,
                IsAntialias = false,
            };
            canvas.DrawBitmap(half, destination, paint);

            // After the move, a strip band minus seam deep is uncovered at the far edge; it is
            // filled in the fill colour or white.
            SKRect fill = Horizontal
                ? new SKRect(document.Left, document.Bottom - band + SeamThickness, document.Right, document.Bottom)
                : new SKRect(document.Right - band + SeamThickness, document.Top, document.Right, document.Bottom);
            if (fill.Width > 0 && fill.Height > 0)
            {
                // The strip left empty at the far edge once the copy has moved.
                using var clean = new SKPaint { BlendMode = SKBlendMode.Src };
                clean.Color = Style.Fill.Alpha > 0 ? Style.Fill : SKColors.White;
                canvas.DrawRect(fill, clean);
            }

            // Flushed so the copied pixels are committed before the seam is drawn on top.
            canvas.Flush();
        }
        finally
        {
            paint?.Dispose();
        }
    }

    private void DrawSeam(SKCanvas canvas, SKRect document)
    {
        // A seam thinner than two pixels is widened to two, so it always marks where the cut was.
        float thickness = Math.Max(2, SeamThickness);
        SKPaint? fill = null;
        SKPaint? edge = null;
        try
        {
            // The seam starts at the cut's near edge and spans the whole document across, matching
            // where the moved copy now begins.
            SKRect band = Horizontal
                ? new SKRect(document.Left, Rect.Top, document.Right, Rect.Top + thickness)
                : new SKRect(Rect.Left, document.Top, Rect.Left + thickness, document.Bottom);

            fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
            fill.Color = Style.Fill.Alpha > 0 ? Style.WithOpacity(Style.Fill) : SKColors.White;
            edge = new SKPaint
            {
                IsAntialias = true, Style = SKPaintStyle.Stroke,
                StrokeWidth = Math.Max(1, Style.StrokeWidth),
                Color = Style.WithOpacity(Style.Stroke),
            };

            switch (Seam)
            {
                case SeamStyle.Dotted:
                    // Dash and gap both equal the seam thickness, so the dots scale with the seam.
                    edge.PathEffect = SKPathEffect.CreateDash(new[] { thickness, thickness }, 0);
                    canvas.DrawRect(band, fill);
                    DrawEdgeLines(canvas, band, edge);
                    break;

                case SeamStyle.Fade:
                    using (var gradient = new SKPaint { IsAntialias = true })
                    {
                        SKColor opaque = ((SKColor)fill.Color);
                        gradient.Shader = SKShader.CreateLinearGradient(
                            Horizontal ? new SKPoint(band.Left, band.Top) : new SKPoint(band.Left, band.Top),
                            Horizontal ? new SKPoint(band.Left, band.Bottom) : new SKPoint(band.Right, band.Top),
                            new[] { opaque.WithAlpha(0), opaque, opaque.WithAlpha(0) },
                            new[] { 0f, 0.5f, 1f }, SKShaderTileMode.Clamp);
                        canvas.DrawRect(band, gradient);
                    }
                    break;

                default:
                {
                    using SKPath shape = BuildSeamPath(band);
                    canvas.DrawPath(shape, fill);
                    canvas.DrawPath(shape, edge);
                    break;
                }
            }
        }
        finally
        {
            fill?.Dispose();
            edge?.Dispose();
        }
    }

    /// <summary>The band's two long edges, drawn with the seam's edge
    /// paint.</summary>
    private void DrawEdgeLines(SKCanvas canvas, SKRect band, SKPaint edge)
    {
        if (Horizontal)
        {
            canvas.DrawLine(band.Left, band.Top, band.Right, band.Top, edge);
            canvas.DrawLine(band.Left, band.Bottom, band.Right, band.Bottom, edge);
        }
        else
        {
            canvas.DrawLine(band.Left, band.Top, band.Left, band.Bottom, edge);
            canvas.DrawLine(band.Right, band.Top, band.Right, band.Bottom, edge);
        }
    }

    /// <summary>Torn and Jagged and Wave are jitter around two straight edges -
    /// the same region either way, since the document's size is unchanged and
    /// a ragged band must not move anything outside itself.</summary>
    private SKPath BuildSeamPath(SKRect band)
    {
        var path = new SKPath();
        float span = Horizontal ? band.Width : band.Height;
        // Jitter is up to 45 percent of the band's thinner side, never under two pixels.
        float amplitude = Math.Max(2, Math.Min(band.Width, band.Height) * 0.45f);
        float step = Seam == SeamStyle.Wave ? 18 : 11;
        // At least four segments, so a short band still gets a visible ragged edge.
        int segments = Math.Max(4, (int)(span / step));

        // Seeded from the geometry rather than from a clock, so the same cut
        // draws the same zig-zag every time it is painted - otherwise every
        // redraw, and every save, would make the edge shudder.
        int seed = (int)(Rect.Left * 7 + Rect.Top * 13 + (int)Seam * 31);
        var rng = new Random(seed);

        void Edge(bool leading)
        {
            for (int i = 0; i <= segments; i++)
            {
                float t = i / (float)segments;
                // The trailing edge runs backwards so the two edges join into one closed outline
                // rather than a crossing shape.
                float along = leading ? t : 1 - t;
                float wobble = Seam switch
                {
                    SeamStyle.Jagged => (i % 2 == 0 ? 1f : -1f) * amplitude * 0.5f,
                    SeamStyle.Wave => MathF.Sin(along * MathF.PI * 4) * amplitude * 0.5f,
                    _ => ((float)rng.NextDouble() - 0.5f) * amplitude,
                };
                float u = Horizontal ? band.Left + band.Width * along : (leading ? band.Left : band.Right) + wobble;
                float v = Horizontal ? (leading ? band.Top : band.Bottom) + wobble : band.Top + band.Height * along;
                if (i == 0 && leading)
                {
                    path.MoveTo(u, v);
                }
                else
                {
                    path.LineTo(u, v);
                }
            }
        }

        Edge(leading: true);
        Edge(leading: false);
        path.Close();
        return path;
    }

    protected override bool OnHitTest(SKPoint localPoint)
        => WithinGrabDistance(Rect, localPoint, 0);

    /// <summary>
    /// A band drawn horizontally is a vertical band once the picture has been
    /// quarter-turned, and vice versa - without this the remembered shape
    /// would turn the annotation's own cut through 90 degrees.
    /// </summary>
    internal override void OnImageRotated(int quarterTurns)
    {
        // Only odd quarter turns swap the axis; a half turn leaves a horizontal band horizontal.
        if (quarterTurns % 2 != 0)
        {
            Horizontal = !Horizontal;
        }
    }

    protected override AnnotationObject CloneCore() => new CutOutObject
    {
        Rect = Rect, Horizontal = Horizontal, Seam = Seam, SeamThickness = SeamThickness,
    };
}

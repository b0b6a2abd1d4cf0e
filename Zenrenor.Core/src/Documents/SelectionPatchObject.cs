using System.Text.Json.Serialization;
using Zenrenor.Core.Rendering;
using Zenrenor.Core.Tools;
using SkiaSharp;

namespace Zenrenor.Core.Documents;

/// <summary>
/// Captured pixels drawn over a region. The encoded image is decoded once and kept until the pixel
/// data is replaced.
/// </summary>
public sealed class SelectionPatchObject : RectAnnotationObject
{
    public override ToolKind Tool => ToolKind.SelectionPatch;

    private SKBitmap? _cached;
    private byte[]? _cachedFor;

    /// <summary>The encoded image drawn over the region.</summary>
    public byte[] Pixels { get; set; } = System.Array.Empty<byte>();

    protected override void OnRender(SKCanvas canvas, RenderContext context)
    {
        var decoded = Decoded();
        if (decoded == null || Rect.Width <= 0 || Rect.Height <= 0)
        {
            return;
        }

        using var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
        canvas.DrawBitmap(decoded, Rect, paint);
    }

    private SKBitmap? Decoded()
    {
        if (Pixels.Length == 0)
        {
            return null;
        }

        // The cache is keyed on the array's identity, not its contents, so replacing Pixels with a
        // new array forces a decode while editing the existing array in place keeps the old
        // bitmap.
        if (_cached != null && ReferenceEquals(_cachedFor, Pixels))
        {
            return _cached;
        }

        _cached?.Dispose();
        // Decode returns null for bytes it cannot read, and OnRender then draws nothing.
        _cached = SKBitmap.Decode(Pixels);
        _cachedFor = Pixels;
        return _cached;
    }

    /// <summary>
    /// The clone shares the same Pixels array but not the decoded bitmap, so it decodes again on
    /// its first render.
    /// </summary>
    protected override AnnotationObject CloneCore() => new SelectionPatchObject
    {
        Rect = Rect,
        Pixels = Pixels
    };
}

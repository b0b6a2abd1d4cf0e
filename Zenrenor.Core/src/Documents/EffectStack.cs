using SkiaSharp;

namespace Zenrenor.Core.Documents;

/// <summary>
/// The document's whole-image effects, applied in order over the base image when it is drawn.
/// </summary>
public sealed class EffectStack
{
    private readonly List<ImageEffect> _effects = new();

    public int Count => _effects.Count;

    public IReadOnlyList<ImageEffect> Effects => _effects;

    public void Add(ImageEffect effect)
    {
        ArgumentNullException.ThrowIfNull(effect);
        _effects.Add(effect);
    }

    public bool Remove(ImageEffect effect) => _effects.Remove(effect);

    public void Insert(int index, ImageEffect effect)
    {
        ArgumentNullException.ThrowIfNull(effect);
        _effects.Insert(Math.Clamp(index, 0, _effects.Count), effect);
    }

    public void Replace(IEnumerable<ImageEffect> effects)
    {
        ArgumentNullException.ThrowIfNull(effects);
        var incoming = effects.ToList();
        _effects.Clear();
        _effects.AddRange(incoming);
    }

    /// <summary>The room all effects together add around the image: each pads around the last.</summary>
    public SKRectI TotalPadding()
    {
        int left = 0, top = 0, right = 0, bottom = 0;
        foreach (var effect in _effects)
        {
            var padding = effect.Padding();
            left += padding.Left;
            top += padding.Top;
            right += padding.Right;
            bottom += padding.Bottom;
        }
        return new SKRectI(left, top, right, bottom);
    }

    /// <summary>The source with every effect applied in order; a new bitmap the caller owns.</summary>
    public SKBitmap Apply(SKBitmap source)
    {
        ArgumentNullException.ThrowIfNull(source);
        SKBitmap current = Rendering.ImageEffects.Copy(source);
        foreach (var effect in _effects)
        {
            var next = effect.Apply(current);
            current.Dispose();
            current = next;
        }
        return current;
    }
}

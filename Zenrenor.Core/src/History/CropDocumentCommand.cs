using SkiaSharp;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Rendering;

namespace Zenrenor.Core.History;

public sealed partial class CropDocumentCommand
{
    /// <summary>
    /// Swaps in the cropped bitmap, clips every annotation to the region and moves it so the
    /// region's corner becomes the origin. The clips are worked out once, on the first run, so a
    /// redo puts back exactly what the first crop did.
    /// </summary>
    public void Do()
    {
        if (_annotations is null)
        {
            _annotations = _document.Annotations.ToList();
            _clipsBefore = _annotations.Select(a => a.Clip).ToArray()!;
            _clipsAfter = _annotations.Select(ClipForRegion).ToArray()!;
        }

        _after ??= ImageOperations.Crop(_document.BaseImage, _region);
        _before = _document.ReplaceBaseImage(_after);

        var offset = new SKPoint(_region.Left, _region.Top);
        for (int i = 0; i < _annotations.Count; i++)
        {
            _annotations[i].Clip = _clipsAfter![i];
            _annotations[i].MapGeometryWithClip(p => p - offset);
        }
        _document.Touch();
    }

    public void Undo()
    {
        if (_before is null || _annotations is null) return;
        _document.ReplaceBaseImage(_before);

        var offset = new SKPoint(_region.Left, _region.Top);
        for (int i = 0; i < _annotations.Count; i++)
        {
            _annotations[i].MapGeometryWithClip(p => p + offset);
            _annotations[i].Clip = _clipsBefore![i];
        }
        _document.Touch();
    }
}

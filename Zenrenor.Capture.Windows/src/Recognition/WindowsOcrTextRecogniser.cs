using SkiaSharp;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Zenrenor.Capture.Windows.Backends;
using Zenrenor.Core.Recognition;

namespace Zenrenor.Capture.Windows.Recognition;

/// <summary>
/// Text recognition through Windows.Media.Ocr, in the first of the user's profile languages that
/// Windows has an OCR pack for. Words come back with their boxes in the picture's own pixels.
/// </summary>
public sealed class WindowsOcrTextRecogniser
{
    private readonly OcrEngine? _engine = OcrEngine.TryCreateFromUserProfileLanguages();

    /// <summary>False when none of the user's languages has an OCR pack installed.</summary>
    public bool IsAvailable => _engine is not null;

    public string Name => _engine is null ? "Windows OCR" : $"Windows OCR ({_engine.RecognizerLanguage.LanguageTag})";

    public async Task<RecognisedText> RecogniseAsync(SKBitmap bitmap, TextRecognitionOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        if (_engine is null || bitmap.Width <= 0 || bitmap.Height <= 0) return RecognisedText.Empty;

        // The engine refuses pictures larger than MaxImageDimension on either side, so those are read
        // scaled down and their boxes scaled back up.
        var largest = Math.Max(bitmap.Width, bitmap.Height);
        var scale = Math.Min(1.0, (double)OcrEngine.MaxImageDimension / largest);

        OcrResult result;
        using (var software = ToSoftwareBitmap(bitmap, scale))
        {
            result = await _engine.RecognizeAsync(software).AsTask(cancellationToken).ConfigureAwait(false);
        }

        var lines = result.Lines
            .Select(line => (IReadOnlyList<(string Text, SKRectI Bounds)>)line.Words
                .Select(word => (word.Text, ToImagePixels(word.BoundingRect, scale)))
                .ToList());

        return RecognisedText.FromLines(lines) with { Language = _engine.RecognizerLanguage.LanguageTag };
    }

    private static SKRectI ToImagePixels(global::Windows.Foundation.Rect box, double scale) => new(
        (int)Math.Floor(box.X / scale),
        (int)Math.Floor(box.Y / scale),
        (int)Math.Ceiling((box.X + box.Width) / scale),
        (int)Math.Ceiling((box.Y + box.Height) / scale));

    /// <summary>The picture as a premultiplied BGRA8 SoftwareBitmap, the format the engine reads.</summary>
    private static unsafe SoftwareBitmap ToSoftwareBitmap(SKBitmap bitmap, double scale)
    {
        var width = Math.Max(1, (int)Math.Round(bitmap.Width * scale));
        var height = Math.Max(1, (int)Math.Round(bitmap.Height * scale));
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);

        using var source = new SKBitmap(info);
        if (!bitmap.ScalePixels(source, SKFilterQuality.High))
        {
            throw new InvalidOperationException("The picture could not be converted for text recognition.");
        }

        var software = new SoftwareBitmap(BitmapPixelFormat.Bgra8, width, height, BitmapAlphaMode.Premultiplied);
        try
        {
            using var buffer = software.LockBuffer(BitmapBufferAccessMode.Write);
            using var reference = buffer.CreateReference();
            Direct3DInterop.AsByteAccess(reference).GetBuffer(out var bytes, out var capacity);
            var plane = buffer.GetPlaneDescription(0);
            var rowBytes = width * 4;
            if (bytes == null || plane.Stride < rowBytes || capacity < plane.StartIndex + ((long)plane.Stride * (height - 1)) + rowBytes)
            {
                throw new InvalidOperationException("The recognition buffer was not laid out as expected.");
            }

            var pixels = (byte*)source.GetPixels();
            for (var row = 0; row < height; row++)
            {
                Buffer.MemoryCopy(
                    pixels + ((long)row * source.RowBytes),
                    bytes + plane.StartIndex + ((long)row * plane.Stride),
                    plane.Stride,
                    rowBytes);
            }

            return software;
        }
        catch
        {
            software.Dispose();
            throw;
        }
    }
}

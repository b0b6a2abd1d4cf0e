using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using SkiaSharp;
using Zenrenor.Capture.Mac.Native;
using Zenrenor.Core.Recognition;

namespace Zenrenor.Capture.Mac;

/// <summary>
/// Text recognition with Apple Vision: one accurate <c>VNRecognizeTextRequest</c> per image.
/// Each observation is a line; each word's box comes from the top candidate's
/// <c>boundingBoxForRange:</c>, or from its share of the line when Vision gives none.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed unsafe partial class MacTextRecogniser
{
    private const string Library = "/System/Library/Frameworks/Vision.framework/Vision";

    // VNRequestTextRecognitionLevelAccurate.
    private const nint LevelAccurate = 0;

    private static readonly Lazy<bool> Loaded = new(() =>
    {
        ObjC.LoadFramework(Library);
        return ObjC.Class("VNRecognizeTextRequest") != 0 && ObjC.Class("VNImageRequestHandler") != 0;
    });

    private readonly Lazy<bool> _available = new(ReadAvailability);

    [GeneratedRegex(@"\S+")]
    private static partial Regex WordPattern();

    /// <summary>
    /// True when Vision offers at least one recognition language. A Mac with no display attached
    /// and awake reports none, and then nothing can be read.
    /// </summary>
    public bool IsAvailable => _available.Value;

    public Task<RecognisedText> RecogniseAsync(SKBitmap bitmap, TextRecognitionOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        ArgumentNullException.ThrowIfNull(options);
        return Task.Run(() => Recognise(bitmap, cancellationToken), cancellationToken);
    }

    private static bool ReadAvailability()
    {
        if (!Loaded.Value) return false;
        return ObjC.InPool(() =>
        {
            var request = Foundation.New("VNRecognizeTextRequest");
            try
            {
                var selector = ObjC.Sel("supportedRecognitionLanguagesAndReturnError:");
                // Before macOS 12 the question cannot be asked, and recognition is simply there.
                if (!ObjC.SendBool1(request, ObjC.Sel("respondsToSelector:"), selector)) return true;
                nint error = 0;
                return Foundation.Count(ObjC.Send(request, selector, (nint)(&error))) > 0;
            }
            finally
            {
                Foundation.Release(request);
            }
        });
    }

    private static RecognisedText Recognise(SKBitmap bitmap, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!Loaded.Value) throw new PlatformNotSupportedException("Apple Vision is not available.");
        int width = bitmap.Width, height = bitmap.Height;
        var image = CoreGraphics.CreateImage(bitmap);
        if (image == IntPtr.Zero) return RecognisedText.Empty;
        try
        {
            return ObjC.InPool(() =>
            {
                var request = Foundation.New("VNRecognizeTextRequest");
                var handler = ObjC.Send(ObjC.Send(ObjC.Class("VNImageRequestHandler"), ObjC.Sel("alloc")),
                    ObjC.Sel("initWithCGImage:options:"), image, Foundation.Dictionary());
                try
                {
                    ObjC.Send(request, ObjC.Sel("setRecognitionLevel:"), LevelAccurate);
                    ObjC.SendSetBool(request, ObjC.Sel("setUsesLanguageCorrection:"), true);

                    nint error = 0;
                    bool performed;
                    using (cancellationToken.Register(() => ObjC.Send(request, ObjC.Sel("cancel"))))
                        performed = ObjC.SendBool2(handler, ObjC.Sel("performRequests:error:"), ObjC.ArrayWith(request), (nint)(&error));
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!performed)
                        throw new InvalidOperationException("Text recognition failed: " + (Foundation.Describe(error) ?? "Vision gave no reason."));

                    var lines = new List<IReadOnlyList<(string Text, SKRectI Bounds)>>();
                    foreach (var observation in Foundation.Items(ObjC.Send(request, ObjC.Sel("results"))))
                    {
                        var candidates = ObjC.Send(observation, ObjC.Sel("topCandidates:"), 1);
                        if (Foundation.Count(candidates) == 0) continue;
                        var candidate = Foundation.At(candidates, 0);
                        var text = ObjCCompletion.ReadNSString(ObjC.Send(candidate, ObjC.Sel("string")));
                        if (string.IsNullOrWhiteSpace(text)) continue;
                        var lineBox = ObjC.SendReturnRect(observation, ObjC.Sel("boundingBox"));
                        lines.Add(Words(candidate, text, lineBox, width, height));
                    }
                    return RecognisedText.FromLines(lines);
                }
                finally
                {
                    Foundation.Release(handler);
                    Foundation.Release(request);
                }
            });
        }
        finally
        {
            CoreGraphics.CGImageRelease(image);
        }
    }

    private static List<(string Text, SKRectI Bounds)> Words(nint candidate, string text, CGRect lineBox, int width, int height)
    {
        var words = new List<(string, SKRectI)>();
        var selector = ObjC.Sel("boundingBoxForRange:error:");
        foreach (Match word in WordPattern().Matches(text))
        {
            nint error = 0;
            // An NSRange travels as its two integers, in the registers two integer arguments use.
            var box = ObjC.Send(candidate, selector, word.Index, word.Length, (nint)(&error));
            CGRect normalised;
            if (box != 0)
            {
                normalised = ObjC.SendReturnRect(box, ObjC.Sel("boundingBox"));
            }
            else
            {
                var share = lineBox.Size.Width / text.Length;
                normalised = new CGRect(lineBox.Origin.X + share * word.Index, lineBox.Origin.Y, share * word.Length, lineBox.Size.Height);
            }
            words.Add((word.Value, ToPixels(normalised, width, height)));
        }
        return words;
    }

    /// <summary>Vision's boxes are fractions of the image with the origin at the bottom left.</summary>
    private static SKRectI ToPixels(CGRect box, int width, int height)
    {
        int Clamp(double value, int max) => (int)Math.Clamp(Math.Round(value), 0, max);
        return new SKRectI(
            Clamp(box.Origin.X * width, width),
            Clamp((1 - box.Origin.Y - box.Size.Height) * height, height),
            Clamp((box.Origin.X + box.Size.Width) * width, width),
            Clamp((1 - box.Origin.Y) * height, height));
    }
}

using SkiaSharp;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Export;
using Zenrenor.Core.Rendering;

namespace Zenrenor.Core.Batch;

/// <summary>One step in a batch job's pipeline.</summary>
public abstract class BatchStep
{
    public abstract string DisplayName { get; }

    /// <summary>
    /// Transforms the image and returns the result. The step never disposes the source: the
    /// caller owns it.
    /// </summary>
    public abstract SKBitmap Apply(SKBitmap source);

    /// <summary>
    /// The name a file given to this step gets. Steps that do not rename simply keep the name;
    /// <paramref name="index"/> is the zero-based position so a rename template can add a
    /// counter without the step tracking its own state.
    /// </summary>
    public virtual string RenameFile(string currentName, int index, DateTimeOffset stamp)
        => currentName;
}

/// <summary>
/// Applies an effect stack using the same <see cref="ExportRasteriser"/> path an export of an
/// edited document takes.
/// </summary>
public sealed class BatchEffectStep : BatchStep
{
    public required EffectStack Effects { get; init; }

    public override string DisplayName => $"Apply {Effects.Count} effect(s)";

    public override SKBitmap Apply(SKBitmap source)
    {
        // A throwaway document holding a copy of the source and a clone of the stack.
        using var document = new CaptureDocument(ImageEffects.Copy(source));
        document.Effects.Replace(Effects.Effects.Select(e => e.Clone()));
        return ExportRasteriser.Render(document);
    }
}

/// <summary>Resizes to an absolute pixel size or a percentage of the source.</summary>
public sealed class BatchResizeStep : BatchStep
{
    /// <summary>Target width in pixels. With only a height, the width follows to keep the ratio.</summary>
    public int Width { get; init; }

    /// <summary>Target height in pixels. With only a width, the height follows to keep the ratio.</summary>
    public int Height { get; init; }

    /// <summary>
    /// The longest edge in pixels, the other edge following to keep the ratio. Above zero it wins over
    /// <see cref="Width"/>, <see cref="Height"/> and <see cref="Percent"/>.
    /// </summary>
    public int LongestEdge { get; init; }

    /// <summary>Percentage of the source size. Used when <see cref="Width"/> and <see cref="Height"/> are both zero.</summary>
    public double Percent { get; init; } = 100;

    /// <summary>When true, an image already smaller than the target is left alone rather than enlarged.</summary>
    public bool ShrinkOnly { get; init; } = true;

    public override string DisplayName
        => LongestEdge > 0 ? $"Resize the longest edge to {LongestEdge}"
            : Width <= 0 && Height <= 0
            ? $"Resize to {Percent:0.#}%"
            : $"Resize to {(Width > 0 ? (object)Width : "auto")}x{(Height > 0 ? (object)Height : "auto")}";

    public override SKBitmap Apply(SKBitmap source)
    {
        var (targetWidth, targetHeight) = TargetSize(source.Width, source.Height);
        if (ShrinkOnly && targetWidth >= source.Width && targetHeight >= source.Height)
        {
            return ImageEffects.Copy(source);
        }
        return ImageOperations.Resize(source, targetWidth, targetHeight);
    }

    /// <summary>The pixel size the step will produce.</summary>
    public (int Width, int Height) TargetSize(int sourceWidth, int sourceHeight)
    {
        // The longest edge is the height of a portrait image and the width of any other.
        if (LongestEdge > 0)
        {
            return sourceHeight > sourceWidth
                ? new BatchResizeStep { Height = LongestEdge }.TargetSize(sourceWidth, sourceHeight)
                : new BatchResizeStep { Width = LongestEdge }.TargetSize(sourceWidth, sourceHeight);
        }
        if (Width > 0 && Height > 0) return (Width, Height);
        if (Width > 0)
        {
            return (Width, Math.Max(1, (int)Math.Round(sourceHeight * (double)Width / sourceWidth)));
        }
        if (Height > 0)
        {
            return (Math.Max(1, (int)Math.Round(sourceWidth * (double)Height / sourceHeight)), Height);
        }
        var scale = Math.Max(0.01, Percent / 100d);
        return (
            Math.Max(1, (int)Math.Round(sourceWidth * scale)),
            Math.Max(1, (int)Math.Round(sourceHeight * scale)));
    }
}

/// <summary>
/// Renames the file using <see cref="PortableFileName"/> rules, so the result works on every
/// platform rather than only where it was made.
/// </summary>
public sealed class BatchRenameStep : BatchStep
{
    /// <summary>
    /// Template tokens: <c>{name}</c> the original file name without extension, <c>{index}</c>
    /// the zero-based position, <c>{counter}</c> a zero-padded sequence starting at
    /// <see cref="StartAt"/>, and <c>{date}</c>/<c>{time}</c>/<c>{datetime}</c> from the
    /// given stamp.
    /// </summary>
    public required string Template { get; init; }

    public int StartAt { get; init; } = 1;

    public int CounterDigits { get; init; } = 3;

    public override string DisplayName => "Rename to \"" + Template + "\"";

    public override SKBitmap Apply(SKBitmap source) => source;

    public override string RenameFile(string currentName, int index, DateTimeOffset stamp)
    {
        var name = Path.GetFileNameWithoutExtension(currentName);
        var extension = Path.GetExtension(currentName);
        var counter = (StartAt + index).ToString(
            new string('0', Math.Clamp(CounterDigits, 1, 9)),
            System.Globalization.CultureInfo.InvariantCulture);

        var substituted = Template
            .Replace("{name}", name, StringComparison.OrdinalIgnoreCase)
            .Replace("{index}", index.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{counter}", counter, StringComparison.OrdinalIgnoreCase)
            .Replace("{date}", stamp.ToString("yyyy-MM-dd"), StringComparison.OrdinalIgnoreCase)
            .Replace("{time}", stamp.ToString("HHmmss"), StringComparison.OrdinalIgnoreCase)
            .Replace("{datetime}", stamp.ToString("yyyy-MM-dd_HHmmss"), StringComparison.OrdinalIgnoreCase);

        // Substituted text is made portable the same way a captured title is.
        foreach (var c in PortableFileName.InvalidCharacters)
        {
            substituted = substituted.Replace(c, '-');
        }
        while (substituted.Contains("..", StringComparison.Ordinal))
        {
            substituted = substituted.Replace("..", ".", StringComparison.Ordinal);
        }
        substituted = substituted.Trim().Trim('.').Trim();

        return string.IsNullOrWhiteSpace(substituted) ? currentName : substituted + extension;
    }
}

/// <summary>
/// Re-encodes to another format and relabels the file.
/// </summary>
public sealed class BatchConvertStep : BatchStep
{
    public ImageFormat Format { get; init; }

    public int Quality { get; init; } = 90;

    public override string DisplayName => "Convert to " + ImageFormatInfo.For(Format).DisplayName;

    public override SKBitmap Apply(SKBitmap source) => source;

    public string Extension => ImageFormatInfo.For(Format).Extension;

    public override string RenameFile(string currentName, int index, DateTimeOffset stamp)
        => Path.GetFileNameWithoutExtension(currentName) + Extension;
}

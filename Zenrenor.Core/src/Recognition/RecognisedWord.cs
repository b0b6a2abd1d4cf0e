using SkiaSharp;

namespace Zenrenor.Core.Recognition;

/// <summary>
/// One recognised word: its text, its box in image pixels, the line it sits on, and where it
/// starts in the layer's <see cref="RecognisedText.Text"/>.
/// </summary>
public sealed record RecognisedWord
{
    public required string Text { get; init; }

    /// <summary>Image pixels; empty for words with no place on screen (spoken words).</summary>
    public SKRectI Bounds { get; init; }

    public int LineIndex { get; init; }

    /// <summary>Offset of the word's first character in the layer text.</summary>
    public int TextOffset { get; init; }

    /// <summary>Offset just past the word's last character.</summary>
    public int TextEnd => TextOffset + Text.Length;
}

using System.Text.Json;
using Zenrenor.Core.Recognition;
using SkiaSharp;

namespace Zenrenor.Core.Library;

/// <summary>
/// The codec for stored recognised words.
/// </summary>
/// <remarks>
/// The stored shape is flat where <see cref="RecognisedWord"/> is not, so the bounds do
/// not depend on how <see cref="SKRectI"/> lays out—see <see cref="StoredWord"/>.
/// </remarks>
internal static class RecognisedWordJson
{
    /// <summary>Indented would make a large library's database larger and nobody reads it.</summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = false };

    /// <summary>Renders the words as JSON.</summary>
    public static string Serialise(IReadOnlyList<RecognisedWord> words)
    {
        var stored = new List<StoredWord>(words.Count);
        foreach (RecognisedWord w in words)
        {
            stored.Add(
                new StoredWord(
                    w.Text,
                    w.Bounds.Left,
                    w.Bounds.Top,
                    w.Bounds.Right,
                    w.Bounds.Bottom,
                    w.LineIndex,
                    w.TextOffset
                )
            );
        }

        // Property names are the one-letter record parameters, so renaming a parameter makes
        // existing stored rows read back with default values.
        return JsonSerializer.Serialize(stored, Options);
    }

    /// <summary>
    /// Reads the words back out.
    /// </summary>
    /// <remarks>
    /// Empty rather than <c>null</c> or a throw when the text is blank, an empty array, or not
    /// valid JSON.
    /// </remarks>
    public static IReadOnlyList<RecognisedWord> Deserialise(string? json)
    {
        // A blank value or an empty array needs no parse, so it returns the shared empty array
        // without allocating.
        if (string.IsNullOrWhiteSpace(json) || json == "[]")
        {
            return Array.Empty<RecognisedWord>();
        }

        List<StoredWord>? stored;
        try
        {
            stored = JsonSerializer.Deserialize<List<StoredWord>>(json, Options);
        }
        catch (JsonException)
        {
            // Malformed stored text is read as no words rather than failing the whole capture.
            return Array.Empty<RecognisedWord>();
        }

        // The literal JSON null parses without throwing but yields null, so it is treated as no
        // words.
        if (stored == null)
        {
            return Array.Empty<RecognisedWord>();
        }

        var words = new List<RecognisedWord>(stored.Count);
        foreach (StoredWord s in stored)
        {
            words.Add(
                new RecognisedWord
                {
                    Text = s.T,
                    Bounds = new SKRectI(s.L, s.O, s.R, s.B),
                    LineIndex = s.N,
                    TextOffset = s.X,
                }
            );
        }

        return words;
    }

    /// <summary>
    /// One word as stored: its text, four edges, line and offset.
    /// </summary>
    private sealed record StoredWord(string T, int L, int O, int R, int B, int N, int X);
}

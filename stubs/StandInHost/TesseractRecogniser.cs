// Stand-in for the OS text recognition (Windows.Media.Ocr / Apple Vision): hands on to Debian's tesseract,
// whose TSV output gives each word with its box.
using System.Diagnostics;
using SkiaSharp;
using Zenrenor.Core.Recognition;

namespace Zenrenor.StandInHost;

internal static class TesseractRecogniser
{
    public static async Task<RecognisedText> RecogniseAsync(SKBitmap bitmap, CancellationToken cancellation)
    {
        string png = Path.Combine(Path.GetTempPath(), $"zenrenor-ocr-{Guid.NewGuid():N}.png");
        try
        {
            await using (var file = File.Create(png))
            {
                bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
            }
            using var tesseract = Process.Start(new ProcessStartInfo("tesseract", [png, "stdout", "tsv"])
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                // OpenMP threads fight each other on a busy machine: one thread is ~100x faster there.
                Environment = { ["OMP_THREAD_LIMIT"] = "1" }
            })!;
            var stderr = tesseract.StandardError.ReadToEndAsync(cancellation);
            string tsv = await tesseract.StandardOutput.ReadToEndAsync(cancellation).ConfigureAwait(false);
            await tesseract.WaitForExitAsync(cancellation).ConfigureAwait(false);
            if (tesseract.ExitCode != 0)
            {
                throw new InvalidOperationException("tesseract failed: " + await stderr);
            }
            return Parse(tsv);
        }
        finally
        {
            File.Delete(png);
        }
    }

    // Columns: level page block par line word left top width height conf text; level 5 rows are words.
    internal static RecognisedText Parse(string tsv)
    {
        var lines = new List<(string Key, List<(string Text, SKRectI Bounds)> Words)>();
        foreach (string row in tsv.Split('\n').Skip(1))
        {
            string[] c = row.TrimEnd('\r').Split('\t');
            if (c.Length < 12 || c[0] != "5" || string.IsNullOrWhiteSpace(c[11]))
            {
                continue;
            }
            string key = $"{c[1]}.{c[2]}.{c[3]}.{c[4]}";
            int left = int.Parse(c[6]), top = int.Parse(c[7]);
            var word = (c[11].Trim(), new SKRectI(left, top, left + int.Parse(c[8]), top + int.Parse(c[9])));
            if (lines.Count == 0 || lines[^1].Key != key)
            {
                lines.Add((key, []));
            }
            lines[^1].Words.Add(word);
        }
        return RecognisedText.FromLines(lines.Select(l => (IReadOnlyList<(string, SKRectI)>)l.Words));
    }
}

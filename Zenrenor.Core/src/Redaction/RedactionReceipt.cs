using System.Security.Cryptography;
using System.Text;
using Zenrenor.Core.Documents;

namespace Zenrenor.Core.Redaction;

/// <summary>
/// The trust artefact for an exported document.
///
/// ScreenSnip destroys identifiers instead of deleting them, so the exported file still
/// contains placeholder text such as <c>[Name redacted]</c>. A careful recipient cannot
/// tell from that whether the document was genuinely scrubbed or whether real data was
/// quietly left behind.
///
/// The receipt answers that question. It names every identifier that was destroyed and then
/// proves, by scanning the exported file's bytes, that none of those values survives. If a
/// destroyed value is still present anywhere in the file, it is found here and the receipt
/// says so instead of passing.
/// </summary>
public sealed record RedactionReceipt
{
    /// <summary>
    /// The scan checks these two encodings only; a value stored in any other encoding, or
    /// compressed, is not detected.
    /// </summary>
    private static readonly Encoding[] Encodings = { Encoding.UTF8, Encoding.Unicode };

    /// <summary>The file name (not the full path) of the exported document.</summary>
    public required string ExportedFileName { get; init; }

    /// <summary>Upper-case hex SHA-256 of the exported file, so it can be re-checked later.</summary>
    public required string Sha256Hex { get; init; }

    /// <summary>When the receipt was produced.</summary>
    public required DateTimeOffset GeneratedUtc { get; init; }

    /// <summary>The categories that were destroyed — e.g. "Name", "Postcode" — never the values.</summary>
    public required IReadOnlyList<string> Labels { get; init; }

    /// <summary>True when no destroyed value survives anywhere in the exported file's bytes.</summary>
    public required bool ByteScanPassed { get; init; }

    /// <summary>
    /// The labels whose values were still found in the exported file. Empty when the scan passed.
    /// </summary>
    public required IReadOnlyList<string> StillPresent { get; init; }

    /// <summary>
    /// Builds the receipt by hashing <paramref name="exportedFilePath"/> and scanning its bytes
    /// for every destroyed value.
    ///
    /// Each value is searched for in both UTF-8 and UTF-16LE. A value found in either encoding
    /// counts as surviving.
    /// </summary>
    public static RedactionReceipt Build(
        string exportedFilePath,
        IReadOnlyList<DestroyedValue> destroyed,
        DateTimeOffset? now = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(exportedFilePath);
        ArgumentNullException.ThrowIfNull(destroyed);

        // The whole file is read into memory once, and the same bytes are both hashed and scanned,
        // so the hash describes exactly what was checked.
        var bytes = File.ReadAllBytes(exportedFilePath);
        var hash = Convert.ToHexString(SHA256.HashData(bytes));

        // One label is listed per surviving value, so duplicate labels are kept and appear more
        // than once when several values share a category.
        var stillPresent = destroyed
            .Where(value => ContainsValue(bytes, value.Text))
            .Select(value => value.Label)
            .ToList();

        return new RedactionReceipt
        {
            ExportedFileName = Path.GetFileName(exportedFilePath),
            Sha256Hex = hash,
            GeneratedUtc = now ?? DateTimeOffset.UtcNow,
            Labels = destroyed.Select(value => value.Label).ToList(),
            ByteScanPassed = stillPresent.Count == 0,
            StillPresent = stillPresent
        };
    }

    /// <summary>
    /// An empty or null value is treated as not present; otherwise an empty needle would match
    /// every file and the scan could never pass.
    /// </summary>
    private static bool ContainsValue(byte[] haystack, string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        foreach (var encoding in Encodings)
        {
            // For example, "Ann" is searched as 3 UTF-8 bytes and then as 6 UTF-16LE bytes; the
            // encoder adds no byte-order mark, so a match in either form is enough.
            if (IndexOf(haystack, encoding.GetBytes(value)) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A linear search that tries every start offset, costing haystack length times needle length
    /// in the worst case.
    /// </summary>
    private static int IndexOf(byte[] haystack, byte[] needle)
    {
        // A needle longer than the file cannot occur in it; returning early also keeps the span
        // below inside the array.
        if (needle.Length == 0 || needle.Length > haystack.Length)
        {
            return -1;
        }

        for (var index = 0; index + needle.Length <= haystack.Length; index++)
        {
            if (haystack.AsSpan(index, needle.Length).SequenceEqual(needle))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>Plain-text rendering of the receipt.</summary>
    public string ToPlainText()
    {
        var builder = new StringBuilder();
        builder.AppendLine("ScreenSnip — Redaction Receipt");
        builder.AppendLine($"Generated {GeneratedUtc:yyyy-MM-dd HH:mm} UTC");
        builder.AppendLine();
        builder.AppendLine($"Exported file: {ExportedFileName}");
        builder.AppendLine($"SHA-256: {Sha256Hex}");
        builder.AppendLine();

        // The singular heading is used for exactly one label; zero labels still take the plural
        // heading.
        builder.AppendLine(Labels.Count == 1
            ? "Identifier destroyed (1):"
            : $"Identifiers destroyed ({Labels.Count}):");
        foreach (var label in Labels)
        {
            builder.AppendLine($"  • {label}");
        }

        builder.AppendLine();
        if (ByteScanPassed)
        {
            builder.AppendLine("Byte-scan verification: PASSED");
            builder.AppendLine("None of the destroyed values were found in the exported file's bytes.");
        }
        else
        {
            builder.AppendLine("Byte-scan verification: FAILED");
            builder.AppendLine("The following may still be present in the exported file — do not send it until it has been reviewed:");
            foreach (var label in StillPresent)
            {
                builder.AppendLine($"  • {label}");
            }
        }

        // Trimming drops the newline left by the final AppendLine, so callers control the trailing
        // line ending.
        return builder.ToString().TrimEnd();
    }
}

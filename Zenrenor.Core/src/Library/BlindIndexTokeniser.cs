using System.Text;

using System.Security.Cryptography;

using System.Collections.Generic;

namespace Zenrenor.Core.Library;

/// <summary>
/// The single place OCR text becomes blind-index tokens, so indexing and searching cannot drift.
/// </summary>
/// <remarks>
/// <para>
/// Zenrenor never indexes text in the clear — it stores a <b>keyed hash</b> of each token. The key
/// is the vault's blind-index key; without it the stored tokens say nothing about the text.
/// </para>
/// <para>
/// Tokens are <b>prefixes</b>, not whole words, so a word remembered only by its start — "inv" for
/// <i>invoice</i> — still matches. Indexing prefixes of every length from
/// <see cref="MinPrefixLength"/> up costs nothing at query time (an exact match).
/// </para>
/// </remarks>
internal static class BlindIndexTokeniser
{
    /// <summary>Shorter tokens are too common to be discriminating and would dominate the index.</summary>
    private const int MinPrefixLength = 2;

    /// <summary>
    /// Tokens longer than this are indexed whole as well, so an exact long match still scores high.
    /// </summary>
    private const int MaxPrefixLength = 24;

    /// <summary>
    /// Breaks OCR text into word tokens and expands each into its prefixes.
    /// </summary>
    /// <param name="text">The captured text.</param>
    /// <param name="blindIndexKey">This vault's current blind-index key.</param>
    public static IEnumerable<string> Tokens(string text, byte[] blindIndexKey)
    {
        ArgumentNullException.ThrowIfNull(blindIndexKey);

        if (string.IsNullOrWhiteSpace(text))
        {
            yield break;
        }

        foreach (var word in Split(text))
        {
            // The same invariant lowering is used in QueryToken. Without it, "Invoice" in a
            // capture would never match "invoice" typed in the search box.
            var lower = word.ToLowerInvariant();

            // Every prefix from the minimum length up to the whole token, bounded.
            var top = Math.Min(lower.Length, MaxPrefixLength);
            // A one-character word starts its prefixes at length 1, so "a" is still indexed as one
            // token.
            var bottom = Math.Min(MinPrefixLength, lower.Length);

            // For example, "invoice" (7 characters) yields prefixes of lengths 2 to 7, which is
            // six tokens. A 30-character word yields lengths 2 to 24, which is 23 tokens, plus the
            // whole word below.
            for (var length = bottom; length <= top; length++)
            {
                yield return Hash(lower[..length], blindIndexKey);
            }

            // A very long token (a UUID, a connection string) gets its whole length as well, or an
            // exact match would score no better than a 24-character prefix of it.
            if (lower.Length > MaxPrefixLength)
            {
                yield return Hash(lower, blindIndexKey);
            }
        }
    }

    /// <summary>
    /// The single token a <b>partially typed</b> query is looked up by.
    /// </summary>
    /// <remarks>
    /// A search box is asked on every keystroke, so "in" has to find everything that begins "In"
    /// before "inv" exists at all — otherwise a user who remembers only the start of a word gets
    /// nothing until they have typed all of it. Matching this token against the indexed prefix
    /// tokens gives that, without the indexer having to guess which prefix lengths a future query
    /// might use. Truncating a hash afterwards would not work: the hash of "inv" is not the first
    /// three characters of the hash of "invoice".
    /// </remarks>
    public static string QueryToken(string typedPrefix, byte[] blindIndexKey)
    {
        ArgumentNullException.ThrowIfNull(blindIndexKey);
        return Hash(typedPrefix.ToLowerInvariant(), blindIndexKey);
    }

    private static IEnumerable<string> Split(string text)
    {
        var current = new StringBuilder();

        foreach (var c in text)
        {
            // The underscore is treated as part of a word, so "user_id" becomes one token instead
            // of "user" and "id".
            if (char.IsLetterOrDigit(c) || c == '_')
            {
                current.Append(c);
            }
            else if (current.Length > 0)
            {
                yield return current.ToString();
                current.Clear();
            }
        }

        if (current.Length > 0)
        {
            yield return current.ToString();
        }
    }

    private static string Hash(string token, byte[] blindIndexKey)
    {
        // A truncated HMAC: collision-resistant enough for a recall aid, and 16 characters keeps
        // the FTS table compact. Truncation only ever adds a harmless collision, never a miss.
        return Convert.ToHexString(
                HMACSHA256.HashData(blindIndexKey, Encoding.UTF8.GetBytes(token)), 0, 8)
            .ToLowerInvariant();
    }
}

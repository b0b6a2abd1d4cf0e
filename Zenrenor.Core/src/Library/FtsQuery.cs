/*
 * Turns free-text search input into query strings. Build splits the input into runs of letters,
 * digits and underscores and ANDs them as quoted terms, with a prefix star on the last; given a
 * key, each term is also ORed with its blind token. LikePattern escapes input for a substring LIKE
 * match.
 */
using System.Text;

namespace Zenrenor.Core.Library;

internal static class FtsQuery
{
    /// <param name="blindIndexKey">
    /// When present, every term also matches its keyed blind token.
    /// </param>
    public static string? Build(string userInput, byte[]? blindIndexKey = null)
    {
        if (string.IsNullOrWhiteSpace(userInput))
        {
            return null;
        }

        var tokens = new List<string>();
        var current = new StringBuilder();
        foreach (var ch in userInput)
        {
            // Every other character, including double quotes, ends a token, so no quote can reach
            // the quoted terms.
            if (char.IsLetterOrDigit(ch) || ch == '_')
            {
                current.Append(ch);
            }
            else if (current.Length > 0)
            {
                tokens.Add(current.ToString());
                current.Clear();
            }
        }
        if (current.Length > 0)
        {
            tokens.Add(current.ToString());
        }

        // Input made only of punctuation returns null, the same as blank input.
        if (tokens.Count == 0)
        {
            return null;
        }

        var sb = new StringBuilder();
        for (var i = 0; i < tokens.Count; i++)
        {
            if (i > 0) sb.Append(" AND ");
            // Only the last term gets a star, so "red car" becomes "red" AND "car"*, matching a
            // word still being typed by prefix.
            var isLast = i == tokens.Count - 1;
            var plain = "\"" + tokens[i] + "\"" + (isLast ? "*" : "");
            if (blindIndexKey is null)
            {
                sb.Append(plain);
            }
            else
            {
                var blind = BlindIndexTokeniser.QueryToken(tokens[i], blindIndexKey);
                sb.Append('(').Append(plain).Append(" OR \"").Append(blind).Append("\")");
            }
        }
        return sb.ToString();
    }

    public static string LikePattern(string userInput)
    {
        // Backslash is escaped first; otherwise the backslashes added before % and _ would be
        // doubled.
        var escaped = userInput
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("%", "\\%", StringComparison.Ordinal)
            .Replace("_", "\\_", StringComparison.Ordinal);
        return $"%{escaped}%";
    }
}

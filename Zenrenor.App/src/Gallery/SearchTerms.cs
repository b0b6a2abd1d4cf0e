namespace Zenrenor.App.Gallery;

/// <summary>
/// Splits the gallery's search box into free text and <c>tag:name</c> terms. A tag holding a
/// space is written in quotes: <c>tag:"two words"</c>.
/// </summary>
public static class SearchTerms
{
    private const string Prefix = "tag:";

    public static (string Text, IReadOnlyList<string> Tags) Parse(string? raw)
    {
        var words = new List<string>();
        var tags = new List<string>();
        foreach (var term in Terms(raw))
        {
            if (term.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            {
                var tag = term[Prefix.Length..].Trim('"').Trim();
                if (tag.Length > 0 && !tags.Contains(tag, StringComparer.OrdinalIgnoreCase)) tags.Add(tag);
            }
            else
            {
                words.Add(term);
            }
        }
        return (string.Join(' ', words), tags);
    }

    /// <summary>Removes the <c>tag:</c> term for <paramref name="tag"/> when present, otherwise appends one.</summary>
    public static string Toggle(string? raw, string tag)
    {
        var terms = Terms(raw).ToList();
        int removed = terms.RemoveAll(t => t.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
            && string.Equals(t[Prefix.Length..].Trim('"').Trim(), tag.Trim(), StringComparison.OrdinalIgnoreCase));
        if (removed == 0)
            terms.Add(Prefix + (tag.Contains(' ') ? "\"" + tag.Trim() + "\"" : tag.Trim()));
        return string.Join(' ', terms);
    }

    /// <summary>Whitespace-separated terms; a double-quoted stretch stays inside one term.</summary>
    private static IEnumerable<string> Terms(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) yield break;
        var current = new System.Text.StringBuilder();
        bool quoted = false;
        foreach (char c in raw)
        {
            if (c == '"') quoted = !quoted;
            if (char.IsWhiteSpace(c) && !quoted)
            {
                if (current.Length > 0) yield return current.ToString();
                current.Clear();
                continue;
            }
            current.Append(c);
        }
        if (current.Length > 0) yield return current.ToString();
    }
}

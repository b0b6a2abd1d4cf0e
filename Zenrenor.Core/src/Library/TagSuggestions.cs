namespace Zenrenor.Core.Library;

/// <summary>
/// Suggests tags for a clip from what the application already knows about it: the application that was in
/// front when the screen was grabbed and the title of its window.
/// </summary>
/// <remarks>
/// <para>
/// This exists because an empty tag field gets skipped, and a skipped field collects nothing.
/// Suggesting is cheaper than asking.
/// </para>
/// <para>
/// It is <b>not</b> a way to stop the operator typing their own tags. A suggestion is offered, never
/// saved: the operator removes the ones that are wrong and adds the ones that are right.
/// </para>
/// </remarks>
public static class TagSuggestions
{
    /// <summary>Words that carry no identity and make poor tags.</summary>
    private static readonly HashSet<string> Noise = new(StringComparer.OrdinalIgnoreCase)
    {
        // articles, conjunctions, pronouns, auxiliaries
        "the", "and", "for", "with", "from", "this", "that", "your", "you",
        "are", "was", "new", "tab", "page", "home", "untitled", "document",
        // window-title and filesystem furniture
        "file", "files", "window", "http", "https", "www", "com", "net", "org",
        "html", "htm", "php", "aspx", "png", "jpg", "jpeg", "pdf", "txt", "csv",
        "xlsx", "docx",
    };

    /// <summary>
    /// Application names that a browser or editor appends to the end of its window title.
    /// They owe nothing to what was on screen.
    /// </summary>
    private static readonly string[] TitleChrome =
    {
        "Google Chrome", "Microsoft Edge", "Mozilla Firefox", "Firefox", "Brave", "Opera",
        "Outlook", "Microsoft Word", "Microsoft Excel", "Excel", "Word",
        "Visual Studio Code", "Visual Studio",
    };

    /// <summary>
    /// Suggests tags for a capture.
    /// </summary>
    /// <param name="appName">The application in front when the screen was grabbed, e.g. <c>chrome.exe</c>.</param>
    /// <param name="windowTitle">The title of that window, e.g. <c>CMMI-SVC Practice Areas - Google Chrome</c>.</param>
    /// <param name="alreadyOn">
    /// What is already on the clip. Those tags are not offered again.
    /// </param>
    /// <param name="knownTags">
    /// The tags already in use. A candidate matching one of these is offered first, in the
    /// spelling it has here.
    /// </param>
    /// <param name="limit">Most the operator will look at before the suggestion stops being a default.</param>
    /// <returns>
    /// Suggested tags, known tags first and then the remaining candidates in the order found,
    /// de-duplicated case-insensitively, at most <paramref name="limit"/> of them.
    /// </returns>
    public static IReadOnlyList<string> For(
        string? appName,
        string? windowTitle,
        IReadOnlyList<string>? alreadyOn = null,
        IReadOnlyList<string>? knownTags = null,
        int limit = 6)
    {
        // Tags already on the clip are compared case-insensitively, so "Chrome" on the clip blocks
        // the candidate "chrome".
        var present = new HashSet<string>(alreadyOn ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var weWrote = knownTags ?? Array.Empty<string>();
        var candidates = new List<string>();

        // The application the operator was using is the most discriminating thing we know.
        // "chrome.exe" -> "chrome".
        if (CleanApplication(appName) is { } app)
        {
            // The application goes in first, so with no known tags it leads the suggestions, ahead
            // of every title word.
            candidates.Add(app);
        }

        // Titles are where the useful words are, once the application's own name is stripped.
        candidates.AddRange(WordsFrom(windowTitle));

        // Taken is shared by both passes below, so a known tag accepted in the first pass is not
        // offered again in the second in another casing.
        var accepted = new List<string>();
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var candidate in candidates)
        {
            // A candidate that is already a known tag comes first, in that tag's spelling.
            var chosen = weWrote.FirstOrDefault(k => string.Equals(k, candidate, StringComparison.OrdinalIgnoreCase));
            // A candidate that matches no known tag is skipped here and waits for the second pass;
            // a known tag already on the clip is dropped for good.
            if (chosen is null || present.Contains(chosen) || !taken.Add(chosen))
            {
                continue;
            }
            accepted.Add(chosen);
        }

        // Every other candidate follows, in the order it was found.
        foreach (var candidate in candidates)
        {
            // Candidates here keep their spelling as found in the title, because no known tag
            // matched them.
            if (present.Contains(candidate) || !taken.Add(candidate))
            {
                continue;
            }
            accepted.Add(candidate);
        }

        // Trimming comes last, so known tags always win the places. A limit of 0 returns an empty
        // list; a negative limit makes GetRange throw.
        return accepted.Count <= limit ? accepted : accepted.GetRange(0, limit);
    }

    /// <summary>
    /// Returns the application's name without its <c>.exe</c> extension, or <see langword="null"/>
    /// when it is missing or of an unusable length.
    /// </summary>
    private static string? CleanApplication(string? appName)
    {
        var name = appName?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            // "chrome.exe" becomes "chrome"; a name that is only ".exe" becomes empty and is then
            // rejected by the length check.
            name = name[..^4];
        }

        // Trimmed again because "app .exe" leaves a trailing space once the extension is cut.
        name = name.Trim();

        // Too short or too long to be a useful tag.
        if (name.Length < 2 || name.Length > 40)
        {
            return null;
        }

        return name;
    }

    /// <summary>
    /// Splits a window title into candidate tag words on every character that is not a letter or digit.
    /// </summary>
    /// <remarks>
    /// Words shorter than three characters, words made only of digits and noise words are dropped.
    /// </remarks>
    private static IEnumerable<string> WordsFrom(string? windowTitle)
    {
        var title = windowTitle?.Trim();
        if (string.IsNullOrEmpty(title))
        {
            yield break;
        }

        // The application's name is cut off before splitting, so "Google" and "Chrome" never turn
        // up as words.
        title = StripChrome(title);

        var word = new System.Text.StringBuilder();
        var words = new List<string>();

        foreach (var c in title)
        {
            // Any other character, including hyphen, dot or apostrophe, ends a word: "CMMI-SVC"
            // gives "CMMI" and "SVC".
            if (char.IsLetterOrDigit(c))
            {
                word.Append(c);
            }
            else if (word.Length > 0)
            {
                words.Add(word.ToString());
                word.Clear();
            }
        }

        // The last word has no separator after it and is added here.
        if (word.Length > 0)
        {
            words.Add(word.ToString());
        }

        foreach (var candidate in words)
        {
            // Two-letter words are dropped, so short acronyms such as "UI" are never suggested.
            if (candidate.Length < 3)
            {
                continue;
            }

            // "2024" and "1" are dates and counters. They are perfectly good words and entirely
            // useless as tags: every capture that day shares them, so they index nothing.
            if (candidate.All(char.IsDigit))
            {
                continue;
            }

            if (Noise.Contains(candidate))
            {
                continue;
            }

            yield return candidate;
        }
    }

    /// <summary>
    /// Removes the application's own name from the end of a window title. A Chrome title is a page
    /// title, a separator, and "<c>Google Chrome</c>", and the last part is the same on every one of
    /// them.
    /// </summary>
    private static string StripChrome(string title)
    {
        // Only the first matching suffix is removed, and only once. "Excel" is checked after
        // "Microsoft Excel", so "Report - Microsoft Excel" loses the whole product name.
        foreach (var suffix in TitleChrome)
        {
            foreach (var separator in new[] { " - ", " — ", " – ", " | " })
            {
                var tail = separator + suffix;
                if (title.EndsWith(tail, StringComparison.OrdinalIgnoreCase))
                {
                    // "CMMI-SVC Practice Areas - Google Chrome" becomes "CMMI-SVC Practice Areas".
                    return title[..(title.Length - tail.Length)].Trim();
                }
            }
        }

        return title;
    }
}

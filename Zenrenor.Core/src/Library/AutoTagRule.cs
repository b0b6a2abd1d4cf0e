namespace Zenrenor.Core.Library;

/// <summary>
/// One source-app auto-tag rule: when a finished capture's source application OR its
/// window title contains <see cref="WhenTextContains"/> (case-insensitively), the capture is
/// filed under <see cref="ApplyTag"/>.
/// </summary>
/// <remarks>
/// Several rules firing for one capture file it under all of them — the union of the matching
/// rules' tags, not a precedence pick that would silently discard rules.
/// </remarks>
public sealed record AutoTagRule
{
    /// <summary>The case-insensitive fragment matched against the app name then the window
    /// title — "WINWORD" matches "WINWORD.EXE"; a blank fragment matches nothing.</summary>
    public required string WhenTextContains { get; init; }

    /// <summary>The tag applied.</summary>
    public required string ApplyTag { get; init; }

    /// <summary>False rules are stored but inert — a person can switch one off without losing
    /// the row.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>True when this capture's app name or window title contains the fragment
    /// (case-insensitive). A disabled rule or a blank fragment never matches.</summary>
    public bool Matches(string? appName, string? windowTitle)
    {
        // The fragment is trimmed first, so a whitespace-only fragment counts as blank and never
        // matches, and surrounding spaces typed into a rule do not stop it matching.
        var needle = WhenTextContains?.Trim();
        if (string.IsNullOrEmpty(needle) || !Enabled)
        {
            return false;
        }

        // The app name is tested before the title; either one matching is enough, and a null for
        // either simply fails that side.
        return Contains(appName, needle) || Contains(windowTitle, needle);
    }

    /// <summary>Ordinal case-insensitive containment, with a null-haystack guard (no foreground
    /// window at all is possible).</summary>
    internal static bool Contains(string? haystack, string needle) =>
        haystack is not null && haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);
}

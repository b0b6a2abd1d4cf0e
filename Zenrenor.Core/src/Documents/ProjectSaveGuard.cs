using System.Linq;

namespace Zenrenor.Core.Documents;

/// <summary>Whether saving a project would carry hidden pixels out with it.
///
/// Exporting flattens onto an image in which the hidden pixels are gone. A project
/// exists to be edited again, so it keeps the original pixels underneath — and
/// anyone who receives the project file can recover what was hidden. This type
/// answers that question for the UI, and the wording lives here too.</summary>
public static class ProjectSaveGuard
{
    public static SaveWarning? Check(CaptureDocument document)
    {
        System.ArgumentNullException.ThrowIfNull(document);

        System.Collections.Generic.IReadOnlyList<AnnotationObject> hidden = document.HiddenContent;
        // An empty list means there is nothing to warn about, and null is what
        // CanSaveWithoutAsking treats as "save freely".
        if (hidden.Count == 0) return null;

        // Said as what KINDS of thing it is, rather than as a count of pixels — the
        // person is being asked about their own editing and has to be able to see what
        // it would be refusing.
        var kinds = hidden
            .GroupBy(a => a.HiddenContentDescription)
            .Select(g => g.Count() == 1 ? "1 " + g.Key : $"{g.Count()} {Plural(g.Key)}")
            .ToList();

        return new SaveWarning { Count = hidden.Count, Summary = Join(kinds) };
    }

    public static bool CanSaveWithoutAsking(CaptureDocument document)
        => Check(document) is null;

    /// <summary>
    /// The plural rule is naive: a noun already ending in "s" is left as it is.
    /// </summary>
    private static string Plural(string noun)
        => noun.EndsWith('s') ? noun : noun + "s";

    /// <summary>
    /// Parts are joined as "a", "a and b", or "a, b and c", with no comma before "and".
    /// </summary>
    private static string Join(System.Collections.Generic.IReadOnlyList<string> parts) => parts.Count switch
    {
        0 => string.Empty,
        1 => parts[0],
        _ => string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1],
    };
}

/// <summary>What saving now would carry — carried as data rather than as a sentence
/// the UI composed, so the wording lives where it can be tested.</summary>
public sealed record SaveWarning
{
    /// <summary>What is hidden, kind by kind — "3 pixelations and 1 moved region".</summary>
    public required string Summary { get; init; }

    /// <summary>How many hidden bits — kept for anything that wants a count rather than the words.</summary>
    public required int Count { get; init; }

    /// <summary>The heading of the warning.</summary>
    public string Title => "This project keeps what you hid";

    public string Message =>
        $"This capture has {Summary}. A project file stays editable, which means it keeps the original pixels underneath so you can move or undo them later.\n\n" +
        "Anyone you send the project file to can recover what you hid. The exported image cannot — the hidden pixels are genuinely gone from it.\n\n" +
        "Send the exported image unless the person receiving it needs to keep editing.";
}

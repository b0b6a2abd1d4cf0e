using Zenrenor.Core.Documents;

namespace Zenrenor.App.Editor;

/// <summary>One stamp the picker offers: a built-in glyph or a picture from the stamps folder.</summary>
public sealed record StampEntry(string Id, string Name, string Category, string? ArtId, string? ImagePath, StampGlyph? Glyph, bool IsBuiltIn);

/// <summary>
/// The stamps the properties panel offers: the built-in glyphs, then every PNG in the stamps
/// folder, a sub-folder's name serving as its category.
/// </summary>
public sealed class StampCatalogue
{
    private const string BuiltInCategory = "Built-in";
    private const string OwnCategory = "My stamps";

    private StampCatalogue(IReadOnlyList<StampEntry> all)
    {
        All = all;
        Categories = all.Select(e => e.Category).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public IReadOnlyList<StampEntry> All { get; }

    public IReadOnlyList<string> Categories { get; }

    public static StampCatalogue Load(string folder)
    {
        var all = new List<StampEntry>();
        foreach (var glyph in Enum.GetValues<StampGlyph>())
        {
            string id = "builtin:" + glyph;
            all.Add(new StampEntry(id, glyph.ToString(), BuiltInCategory, id, null, glyph, true));
        }

        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
        {
            try
            {
                foreach (var path in Directory.EnumerateFiles(folder, "*.png", SearchOption.AllDirectories)
                             .Order(StringComparer.OrdinalIgnoreCase))
                {
                    string? parent = Path.GetDirectoryName(Path.GetRelativePath(folder, path));
                    string category = string.IsNullOrEmpty(parent) ? OwnCategory : parent;
                    all.Add(new StampEntry(path, Path.GetFileNameWithoutExtension(path), category, path, path, null, false));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable folder leaves the built-in stamps.
            }
        }

        return new StampCatalogue(all);
    }

    /// <summary>Entries in <paramref name="category"/> (null for all) whose name or category holds every word of <paramref name="text"/>.</summary>
    public IReadOnlyList<StampEntry> Search(string? text, string? category)
    {
        var words = (text ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return All
            .Where(e => category is null || string.Equals(e.Category, category, StringComparison.OrdinalIgnoreCase))
            .Where(e => words.All(w => e.Name.Contains(w, StringComparison.OrdinalIgnoreCase)
                                       || e.Category.Contains(w, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }
}

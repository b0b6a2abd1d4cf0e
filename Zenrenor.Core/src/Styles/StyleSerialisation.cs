using System.Text.Json;
using Zenrenor.Core.Documents;
using Zenrenor.Core.Tools;
using SkiaSharp;

namespace Zenrenor.Core.Styles;

/// <summary>
/// JSON (de)serialisation of the style system, using the shared
/// <see cref="DocumentJson"/> options (P18B.7) so colours and enums round-trip
/// consistently everywhere Zenrenor reads or writes JSON.
///
/// Every persisted payload carries a schema version so the format can evolve
/// without orphaning old files.
/// </summary>
public static class StyleSerialisation
{
    public const string ThemeExtension = ".snaptheme";
    public const string StylesExtension = ".snapstyles";

    // --- Themes ------------------------------------------------------------

    private sealed record ThemeFile
    {
        /// <summary>
        /// Export always writes version 1, and import does not check it.
        /// </summary>
        public int SchemaVersion { get; init; } = 1;
        public required string Id { get; init; }
        public required string Name { get; init; }
        public List<SKColor> Palette { get; init; } = new();
        public Dictionary<string, AnnotationStyle> ToolStyles { get; init; } = new();
        public bool IsBuiltIn { get; init; }
    }

    /// <summary>
    /// Serialises a theme to its canonical JSON form, readable by
    /// <see cref="ImportTheme"/>.
    /// </summary>
    public static string ExportTheme(Theme theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        var file = new ThemeFile
        {
            Id = theme.Id,
            Name = theme.Name,
        };

        // SetCount + AsSpan keeps the count up front and writes by index.
        IReadOnlyList<SKColor> source = theme.Palette;
        int n = source.Count;
        var palette = new List<SKColor>(n);
        // SetCount sets the list's length to n without adding items, so the span covers exactly n
        // slots. The loop fills every slot, but only while the palette's enumeration yields
        // exactly Count items.
        System.Runtime.InteropServices.CollectionsMarshal.SetCount(palette, n);
        var span = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(palette);
        int i = 0;
        foreach (var c in source)
        {
            span[i] = c;
            i++;
        }

        // ToolKind keys are written by name, matching the TryParse in ImportTheme and
        // ImportLibraryInto.
        file = file with
        {
            Palette = palette,
            ToolStyles = theme.ToolStyles.ToDictionary(p => p.Key.ToString(), p => p.Value),
            IsBuiltIn = theme.IsBuiltIn,
        };
        return JsonSerializer.Serialize(file, DocumentJson.Options);
    }

    /// <summary>
    /// Deserialises a theme from JSON. Unknown tool names are skipped and
    /// missing tools fall back to <see cref="ToolDefaults"/>.
    /// </summary>
    public static Theme? ImportTheme(string json)
    {
        ThemeFile? file = JsonSerializer.Deserialize<ThemeFile>(json, DocumentJson.Options);
        if (file is null)
            return null;

        var styles = new Dictionary<ToolKind, AnnotationStyle>();
        // A key that appears twice differing only in case ends up with whichever value is
        // enumerated last.
        foreach (var (key, value) in file.ToolStyles)
        {
            // Keys are matched case-insensitively. Names that don't parse to a ToolKind are
            // dropped rather than failing the whole import. Numeric strings also parse, even ones
            // outside the defined members.
            if (Enum.TryParse<ToolKind>(key, ignoreCase: true, out var tool))
                styles[tool] = value;
        }
        // Fall back to ToolDefaults for any tool the file didn't carry, so a
        // hand-trimmed theme file still yields a fully populated theme.
        foreach (var tool in Enum.GetValues<ToolKind>())
            styles.TryAdd(tool, ToolDefaults.For(tool));

        // The palette list is taken as deserialised, and Id and Name come straight from the file.
        // A null in the JSON for these required properties is not rejected here.
        return new Theme
        {
            Id = file.Id,
            Name = file.Name,
            Palette = file.Palette,
            ToolStyles = styles,
            IsBuiltIn = file.IsBuiltIn,
        };
    }

    // --- Styles (library) --------------------------------------------------

    private sealed record StylesFile
    {
        public int SchemaVersion { get; init; } = 1;
        public List<QuickStyle> Styles { get; init; } = new();
        public Dictionary<string, AnnotationStyle> Defaults { get; init; } = new();
    }

    /// <summary>
    /// Serialises the given quick styles to their canonical JSON form.
    /// </summary>
    public static string ExportStyles(IEnumerable<QuickStyle> styles)
    {
        // A snapshot is taken so that later changes to the source sequence don't affect
        // serialisation. Defaults is written empty here. A null styles argument throws from the
        // List constructor.
        var file = new StylesFile { Styles = new List<QuickStyle>(styles) };
        return JsonSerializer.Serialize(file, DocumentJson.Options);
    }

    /// <summary>
    /// Deserialises quick styles from a library file, or an empty list when
    /// the payload is null.
    /// </summary>
    public static IReadOnlyList<QuickStyle> ImportStyles(string json)
    {
        var file = JsonSerializer.Deserialize<StylesFile>(json, DocumentJson.Options);
        // Both a JSON null payload and an explicit "Styles": null yield an empty list.
        return file?.Styles ?? new List<QuickStyle>();
    }

    // --- StyleLibrary persistence hooks (P18B.7) --------------------------

    /// <summary>
    /// Serialises the mutable parts of a <see cref="StyleLibrary"/> (user
    /// quick styles + current per-tool defaults) to its JSON form. Built-in
    /// preset chips are intentionally excluded - they ship with the app.
    /// </summary>
    public static string ExportLibrary(StyleLibrary library)
    {
        ArgumentNullException.ThrowIfNull(library);
        var file = new StylesFile
        {
            Styles = new List<QuickStyle>(library.All.Where(s => !s.BuiltIn)),
            Defaults = library.Defaults.ToDictionary(p => p.Key.ToString(), p => p.Value),
        };
        return JsonSerializer.Serialize(file, DocumentJson.Options);
    }

    /// <summary>
    /// Merges a previously <see cref="ExportLibrary"/>'d JSON payload into
    /// <paramref name="library"/>. Unknown tool names in the defaults are
    /// skipped.
    /// </summary>
    public static void ImportLibraryInto(StyleLibrary library, string json)
    {
        ArgumentNullException.ThrowIfNull(library);
        var file = JsonSerializer.Deserialize<StylesFile>(json, DocumentJson.Options);
        // A literal JSON null leaves the library untouched. Malformed JSON throws JsonException
        // from Deserialize instead.
        if (file is null) return;
        // Each entry is passed to Save with name, tool and style only. Any other QuickStyle fields
        // in the file are not carried over.
        foreach (var qs in file.Styles)
            library.Save(qs.Name, qs.Tool, qs.Style);
        foreach (var (key, value) in file.Defaults)
        {
            if (Enum.TryParse<ToolKind>(key, ignoreCase: true, out var tool))
                library.SetDefault(tool, value);
        }
    }

    /// <summary>
    /// Writes the library to <paramref name="path"/> atomically (write to a
    /// temp sibling, then <see cref="File.Move(string, string, bool)"/> with
    /// overwrite) so a crash mid-write can't leave a half-written file. Uses
    /// the <see cref="ExportLibrary"/> shape so reading is symmetric.
    /// </summary>
    public static void SaveLibrary(StyleLibrary library, string path) =>
        WriteAtomically(path, ExportLibrary(library));

    /// <summary>
    /// Populates <paramref name="library"/> from <paramref name="path"/> if
    /// the file exists; no-op when it doesn't (first run with no saved state).
    /// </summary>
    public static void LoadLibraryInto(StyleLibrary library, string path)
    {
        // There is a small window in which the file can be removed between Exists and the read.
        // Read errors and JsonException propagate to the caller.
        if (File.Exists(path))
            ImportLibraryInto(library, File.ReadAllText(path));
    }

    // --- Theme + style persistence (Wave P6) -----------------------------

    /// <summary>
    /// Writes a theme to <paramref name="path"/> atomically (write to a temp
    /// sibling, then <see cref="File.Move(string, string, bool)"/>) so a crash
    /// mid-write can't leave a half-written file.
    /// </summary>
    public static void SaveTheme(Theme theme, string path) =>
        WriteAtomically(path, ExportTheme(theme));

    /// <summary>
    /// Reads a theme from <paramref name="path"/>, or <c>null</c> when it
    /// doesn't exist.
    /// </summary>
    public static Theme? LoadTheme(string path) =>
        File.Exists(path) ? ImportTheme(File.ReadAllText(path)) : null;

    /// <summary>
    /// Writes the quick-style library to <paramref name="path"/> atomically.
    /// </summary>
    public static void SaveStyles(IEnumerable<QuickStyle> styles, string path) =>
        WriteAtomically(path, ExportStyles(styles));

    /// <summary>
    /// Reads the quick-style library from <paramref name="path"/>, or an empty
    /// list when it doesn't exist.
    /// </summary>
    public static IReadOnlyList<QuickStyle> LoadStyles(string path) =>
        File.Exists(path) ? ImportStyles(File.ReadAllText(path)) : Array.Empty<QuickStyle>();

    /// <summary>
    /// Writes <paramref name="contents"/> to <paramref name="path"/> via a
    /// uniquely named temp sibling + <see cref="File.Move(string, string, bool)"/>
    /// swap. The temp file is created in the same directory as the target so
    /// the move is a rename on the same filesystem; creating the parent
    /// directory first means a fresh-install profile dir doesn't trip the
    /// very first save. On any exception the temp file is deleted.
    /// </summary>
    private static void WriteAtomically(string path, string contents)
    {
        // Resolving to a full path first gives a directory even for a bare file name.
        // GetDirectoryName is null only for a root, which the check below skips.
        string full = Path.GetFullPath(path);
        string? dir = Path.GetDirectoryName(full);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // Eight hex characters from a fresh Guid keep concurrent saves to the same target from
        // sharing a temp name. For "styles.snapstyles" this gives something like
        // "styles.snapstyles.3f9a1c07.tmp".
        string tmp = full + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            // FileMode.CreateNew guarantees a fresh file we then replace via
            // File.Move.
            using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, false))
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(contents);
                writer.Flush();
                // StreamWriter.Flush only hands the bytes to the FileStream. flushToDisk asks the
                // OS to persist them before the rename, so the renamed file is not left without
                // its contents.
                stream.Flush(flushToDisk: true);
            }
            // Replaces any existing target in one step. If the write above throws, the move never
            // runs and the previous file stays as it was.
            File.Move(tmp, full, overwrite: true);
        }
        catch
        {
            // Cleanup errors other than IOException escape, and a rethrow from here replaces the
            // original exception. Only IOException is swallowed, so the original error is rethrown
            // below.
            try { if (File.Exists(tmp)) File.Delete(tmp); }
            catch (IOException) { /* best-effort cleanup */ }
            throw;
        }
    }
}

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenrenor.Core.Library;

/// <summary>Exports and restores the library's organisation - tags, favourites, the colour flag, and collections - without
/// exporting a single image.</summary>
/// <remarks>
/// Captures are identified by path, relative to the root folder when they sit under it. That choice keeps an export
/// usable after the user moves the root, and means a same-machine round trip (export, wipe, import) restores everything.
/// </remarks>
public static class LibraryPortability
{
    private const int FormatVersion = 1;

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Writes the library's organisation to a JSON file.</summary>
    /// <param name="index">The index to read organisation from.</param>
    /// <param name="rootFolder">The root folder, used to express capture paths as portable relative paths.</param>
    /// <param name="destinationPath">The JSON file to write.</param>
    public static PortabilityReport Export(LibraryIndex index, string rootFolder, string destinationPath)
    {
        ArgumentNullException.ThrowIfNull(index);
        ArgumentException.ThrowIfNullOrWhiteSpace(rootFolder);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);

        var captures = new List<PortableCapture>();
        var offset = 0;
        while (true)
        {
            // Pages in ascending date order with a fixed Limit and advancing Offset, so each
            // record is visited once as long as the library does not change during the export.
            var page = index.Search(LibraryQuery.All with { Sort = LibrarySort.Date, Descending = false, Limit = 1000, Offset = offset });
            if (page.Count == 0)
            {
                break;
            }
            foreach (var record in page)
            {
                // Collections are exported separately, so a capture that is only in a collection
                // is still carried through its collection's item list.
                if (record.Tags.Count == 0 && !record.Favourite && record.Flag == ColourFlag.None)
                {
                    continue;   // nothing organisational to carry - this keeps exports of sizeable libraries readable.
                }
                captures.Add(new PortableCapture
                {
                    Path = Relative(rootFolder, record.Path),
                    Tags = record.Tags.Count > 0 ? record.Tags.ToArray() : null,
                    Favourite = record.Favourite ? true : null,
                    Flag = record.Flag == ColourFlag.None ? null : record.Flag.ToString(),
                });
            }
            offset += page.Count;
            // A short page is the last one, which saves one extra empty query; an exact multiple
            // of 1000 ends on the empty-page check instead.
            if (page.Count < 1000)
            {
                break;
            }
        }

        var collections = new List<PortableCollection>();
        foreach (var collection in index.Collections())
        {
            // Query the index for just this collection's membership rather than rebuilding it from the whole library.
            var members = index.Search(LibraryQuery.All with { CollectionId = collection.Id, Limit = int.MaxValue });
            collections.Add(new PortableCollection
            {
                Name = collection.Name,
                Items = members.Select(m => Relative(rootFolder, m.Path)).ToArray(),
            });
        }

        var document = new PortableLibrary
        {
            Version = FormatVersion,
            ExportedUtc = DateTimeOffset.UtcNow,
            RootFolder = rootFolder,
            Captures = captures,
            Collections = collections,
        };
        var json = JsonSerializer.Serialize(document, Options);
        // GetFullPath makes a bare file name resolve to the working directory, so that directory
        // is the one created.
        var directory = Path.GetDirectoryName(Path.GetFullPath(destinationPath));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        File.WriteAllText(destinationPath, json);

        return new PortabilityReport
        {
            Captures = captures.Count,
            Collections = collections.Count,
            Tags = captures.SelectMany(c => c.Tags ?? Array.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
        };
    }

    /// <summary>
    /// Applies an exported file onto the current library.
    /// </summary>
    /// <param name="index">The index to update.</param>
    /// <param name="rootFolder">The root folder, used to resolve the portable relative paths to full paths.</param>
    /// <param name="sourcePath">The JSON file to read.</param>
    /// <returns>What was applied, and what could not be.</returns>
    /// <remarks>
    /// Import is additive: it adds tags, sets favourites and flags, and creates or tops up collections. It never
    /// removes anything the user already has. A capture that does not exist here is reported in <see cref="PortabilityReport.Missing"/>
    /// rather than added - portability moves organisation, not images.
    /// </remarks>
    public static PortabilityReport Import(LibraryIndex index, string rootFolder, string sourcePath)
    {
        ArgumentNullException.ThrowIfNull(index);
        ArgumentException.ThrowIfNullOrWhiteSpace(rootFolder);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);

        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException("Export file not found.", sourcePath);
        }
        PortableLibrary? document;
        try
        {
            // Deserialize returns null when the file holds the JSON literal null, which is handled
            // below.
            document = JsonSerializer.Deserialize<PortableLibrary>(File.ReadAllText(sourcePath), Options);
        }
        catch (JsonException ex)
        {
            return new PortabilityReport { Error = "That file is not a ScreenSnip library export: " + ex.Message };
        }
        if (document is null)
        {
            return new PortabilityReport { Error = "That file is empty." };
        }
        // Older or equal format versions are read as they are; only a newer one is refused, before
        // anything is applied.
        if (document.Version > FormatVersion)
        {
            return new PortabilityReport
            {
                Error = "That export was written by a newer version of ScreenSnip " +
                        $"(format {document.Version}, this version reads {FormatVersion}).",
            };
        }

        var applied = 0;
        var missing = new List<string>();
        // A file with no Captures or Collections arrays is treated as empty lists, not as an
        // error.
        foreach (var entry in document.Captures ?? new List<PortableCapture>())
        {
            // GetFullPath normalises the combined path so that the lookup by path can match how
            // the index stores full paths.
            var path = Path.GetFullPath(Path.Combine(rootFolder, entry.Path));
            var record = index.GetByPath(path);
            if (record is null)
            {
                missing.Add(entry.Path);
                continue;
            }
            // Tags are added one by one and existing tags are left untouched, which keeps the
            // import additive.
            foreach (var tag in entry.Tags ?? Array.Empty<string>())
            {
                index.AddTag(record.Id, tag);
            }
            // Only true is acted on, so import never clears a favourite the user already has.
            if (entry.Favourite == true)
            {
                index.SetFavourite(record.Id, true);
            }
            // An unrecognised flag name is ignored rather than failing the import, and the capture
            // still counts as applied.
            if (entry.Flag is { } flag && Enum.TryParse<ColourFlag>(flag, out var colour))
            {
                index.SetFlag(record.Id, colour);
            }
            applied++;
        }

        var collectionsApplied = 0;
        foreach (var collection in document.Collections ?? new List<PortableCollection>())
        {
            // CreateCollection is called once per exported collection, and the collection is
            // counted even when none of its items match here.
            var collectionId = index.CreateCollection(collection.Name);
            collectionsApplied++;
            foreach (var item in collection.Items ?? Array.Empty<string>())
            {
                var path = Path.GetFullPath(Path.Combine(rootFolder, item));
                var record = index.GetByPath(path);
                if (record is null)
                {
                    // A collection item that cannot be matched is reported by its stored path, so
                    // the same path can appear in Missing more than once, once from the capture
                    // list and again from each collection that held it.
                    missing.Add(item);
                    continue;
                }
                index.AddToCollection(collectionId, record.Id);
            }
        }

        return new PortabilityReport
        {
            Captures = applied,
            Collections = collectionsApplied,
            Tags = (document.Captures ?? new List<PortableCapture>()).SelectMany(c => c.Tags ?? Array.Empty<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase).Count(),
            Missing = missing,
        };
    }

    private static string Relative(string rootFolder, string path)
    {
        try
        {
            var relative = Path.GetRelativePath(Path.GetFullPath(rootFolder), Path.GetFullPath(path));
            // A result starting with ".." lies outside the root, so the original path is kept; on
            // import, Path.Combine ignores the root when the stored path is absolute, so such
            // entries still resolve.
            return relative.StartsWith("..", StringComparison.Ordinal) ? path : relative;
        }
        catch (ArgumentException)
        {
            // Covers paths that cannot be made relative, such as a capture on a different volume
            // from the root.
            return path;   // different volumes, or otherwise unrelatable - keep it absolute.
        }
    }

    /// <summary>The on-disk shape of an export.</summary>
    private sealed record PortableLibrary
    {
        public int Version { get; init; }

        public DateTimeOffset ExportedUtc { get; init; }

        public string RootFolder { get; init; }

        public List<PortableCapture> Captures { get; init; }

        public List<PortableCollection> Collections { get; init; }
    }

    /// <summary>One capture's organisation.</summary>
    private sealed record PortableCapture
    {
        public required string Path { get; init; }

        public string[]? Tags { get; init; }

        public bool? Favourite { get; init; }

        public string? Flag { get; init; }
    }

    /// <summary>One collection and its members.</summary>
    private sealed record PortableCollection
    {
        public required string Name { get; init; }

        public string[]? Items { get; init; }
    }
}

/// <summary>What an export wrote, or an import applied - and what could not be matched.</summary>
public sealed record PortabilityReport
{
    /// <summary>Captures written out, or matched for organisation on import.</summary>
    public int Captures { get; init; }

    /// <summary>Collections written out, or created or topped up on import.</summary>
    public int Collections { get; init; }

    /// <summary>Distinct tag names involved.</summary>
    public int Tags { get; init; }

    /// <summary>On import: paths in the file that no capture in this library matched.</summary>
    public IReadOnlyList<string> Missing { get; init; } = Array.Empty<string>();

    /// <summary>Set when the file could not be read as a library export; the counts are then zero.</summary>
    public string? Error { get; init; }

    /// <summary>True when the whole operation completed.</summary>
    public bool Succeeded => Error is null;
}

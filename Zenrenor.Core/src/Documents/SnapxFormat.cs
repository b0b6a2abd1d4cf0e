using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SkiaSharp;
using Zenrenor.Core.Captures;

namespace Zenrenor.Core.Documents;

/// <summary>
/// Reads and writes the native ScreenSnip project format: a ZIP archive (extension <c>.snapx</c>)
/// that bundles the base image, editable drawings and metadata so a capture can be re-opened and
/// revised later, long after the source screen has gone.
/// </summary>
public static class SnapxFormat
{
    public const string Extension = ".snapx";
    // Version 3 adds sequence numbering settings. Older versions still load.
    public const int CurrentSchemaVersion = 3;

    private const string ManifestEntry = "manifest.json";
    private const string BaseEntry = "base.png";
    private const string OriginalEntry = "original.png";
    private const string AnnotationsEntry = "annotations.json";
    private const string EffectsEntry = "effects.json";
    private const string ThumbEntry = "thumb.jpg";

    // Hard limits. The entry count is checked at archive open and each entry's size while it is
    // streamed, so a wrong declared length cannot defeat them.
    internal const int MaxEntryCount = 16;
    internal const long MaxImageEntryBytes = 2_500_000_000L;
    internal const long MaxThumbnailEntryBytes = 20L * 1024 * 1024;
    internal const long MaxTextEntryBytes = 50L * 1024 * 1024;

    /// <summary>
    /// Writes <paramref name="document"/> to <paramref name="path"/>, embedding the original
    /// source image. Clears the document's dirty state and records the path as the project.
    /// </summary>
    public static void Save(CaptureDocument document, string path)
        => Save(document, path, includeOriginal: true);

    public static void Save(CaptureDocument document, string path, bool includeOriginal)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        // Write to a sibling first so a failed save never truncates the existing project.
        var temp = path + ".tmp";
        try
        {
            using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                Write(document, output, includeOriginal);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp))
            {
                try { File.Delete(temp); } catch (IOException) { }
            }
        }
        document.ProjectPath = path;
        document.MarkSaved();
    }

    /// <summary>Writes the project archive to a stream (used for tests and round-tripping).</summary>
    public static void Write(CaptureDocument document, Stream destination)
        => Write(document, destination, includeOriginal: true);

    public static void Write(CaptureDocument document, Stream destination, bool includeOriginal)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(destination);

        using var archive = new ZipArchive(destination, ZipArchiveMode.Create, leaveOpen: true);

        var manifest = new SnapxManifest
        {
            Width = document.Width,
            Height = document.Height,
            AnnotationCount = document.Annotations.Count,
            EffectCount = document.Effects.Count,
            ContainsRedactions = document.HasRedactions,
            Capture = document.Metadata,
            SourcePath = document.SourcePath,
            Sequences = document.StepSequences.Select(s => new SnapxSequence
            {
                Id = s.Id, Name = s.Name, Numbering = s.Numbering, StartAt = s.StartAt,
            }).ToList(),
        };

        WriteText(archive, ManifestEntry, JsonSerializer.Serialize(manifest, ManifestOptions));
        WriteText(archive, AnnotationsEntry, DocumentJson.SerialiseAnnotations(document.Annotations));
        WriteText(archive, EffectsEntry, DocumentJson.SerialiseEffects(document.Effects.Effects));
        WriteBase(archive, document);
        if (includeOriginal) WriteOriginal(archive, document);
        WriteThumbnail(archive, document);
    }

    private static void WriteBase(ZipArchive archive, CaptureDocument document)
    {
        var entry = archive.CreateEntry(BaseEntry, CompressionLevel.Optimal);
        using var stream = entry.Open();
        using var image = SKImage.FromBitmap(document.BaseImage);
        using var data = image.Encode(SKEncodedImageFormat.Png, quality: 100);
        data.SaveTo(stream);
    }

    private static void WriteOriginal(ZipArchive archive, CaptureDocument document)
    {
        var original = document.OriginalImage;
        if (original is null) return;
        var entry = archive.CreateEntry(OriginalEntry, CompressionLevel.Optimal);
        using var stream = entry.Open();
        using var image = SKImage.FromBitmap(original);
        using var data = image.Encode(SKEncodedImageFormat.Png, quality: 100);
        data.SaveTo(stream);
    }

    private static void WriteThumbnail(ZipArchive archive, CaptureDocument document)
    {
        var entry = archive.CreateEntry(ThumbEntry, CompressionLevel.Fastest);
        using var stream = entry.Open();
        using var thumb = Rendering.ExportRasteriser.RenderThumbnail(document, 320);
        using var image = SKImage.FromBitmap(thumb);
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, quality: 80);
        data.SaveTo(stream);
    }

    private static void WriteText(ZipArchive archive, string name, string content)
    {
        var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
        using var stream = entry.Open();
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        writer.Write(content);
    }

    /// <summary>Loads a project from disk.</summary>
    public static CaptureDocument Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var document = Read(input);
        document.ProjectPath = path;
        document.MarkSaved();
        return document;
    }

    /// <summary>Reads a project archive from a stream.</summary>
    public static CaptureDocument Read(Stream source)
    {
        ArgumentNullException.ThrowIfNull(source);
        using var archive = new ZipArchive(source, ZipArchiveMode.Read, leaveOpen: true);
        GuardEntryCount(archive);

        var baseEntry = archive.GetEntry(BaseEntry)
            ?? throw new InvalidDataException("The project is missing base.png.");

        SKBitmap baseImage;
        using (var entry = baseEntry.Open())
        using (var buffer = new MemoryStream())
        {
            CopyBounded(entry, buffer, MaxImageEntryBytes, BaseEntry);
            buffer.Position = 0;
            baseImage = SKBitmap.Decode(buffer)
                ?? throw new InvalidDataException("The project's base.png could not be decoded.");
        }

        var manifest = ReadJson<SnapxManifest>(archive, ManifestEntry, ManifestOptions);

        // An archive written by a newer release may carry drawings this one cannot honour
        // correctly, and reading it as if nothing were wrong is how a redaction is lost silently.
        if (manifest is not null && manifest.SchemaVersion > CurrentSchemaVersion)
            throw new InvalidDataException(
                $"This project was saved by a newer version of ScreenSnip (format {manifest.SchemaVersion}, " +
                $"this version reads up to {CurrentSchemaVersion}). Update ScreenSnip to open it.");

        var document = new CaptureDocument(baseImage, manifest?.Capture) { SourcePath = manifest?.SourcePath };

        var original = DecodeEntry(archive, OriginalEntry);
        if (original is not null) document.AdoptOriginal(original);

        // A drawing document that will not parse is reported as a damaged or incompatible project.
        try
        {
            var annotationsJson = ReadText(archive, AnnotationsEntry);
            if (annotationsJson is not null)
                document.ReplaceAnnotations(DocumentJson.DeserialiseAnnotations(annotationsJson));
            var effectsJson = ReadText(archive, EffectsEntry);
            if (effectsJson is not null)
                document.Effects.Replace(DocumentJson.DeserialiseEffects(effectsJson));
        }
        catch (JsonException error)
        {
            throw new InvalidDataException(
                "This project's drawings could not be read. It may have been saved by a newer or " +
                "different version of ScreenSnip, or the file may be damaged.", error);
        }

        RestoreSequenceSettings(document, manifest);
        document.MarkSaved();
        return document;
    }

    private static SKBitmap? DecodeEntry(ZipArchive archive, string name)
    {
        var entry = archive.GetEntry(name);
        if (entry is null) return null;
        using var stream = entry.Open();
        using var buffer = new MemoryStream();
        CopyBounded(stream, buffer, MaxImageEntryBytes, name);
        buffer.Position = 0;
        return SKBitmap.Decode(buffer);
    }

    /// <summary>Reads only the manifest, without decoding pixels — for library listings.</summary>
    public static SnapxManifest? ReadManifest(string path)
    {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var archive = new ZipArchive(input, ZipArchiveMode.Read);
        GuardEntryCount(archive);
        return ReadJson<SnapxManifest>(archive, ManifestEntry, ManifestOptions);
    }

    /// <summary>
    /// Replaces the manifest's source path with the result of <paramref name="move"/>. The change
    /// is made on a sibling copy, which is read back and checked before it is renamed over the
    /// original — so a failure at any point leaves the project untouched.
    /// </summary>
    public static bool RewriteSourcePath(string path, Func<string, string> move)
    {
        ArgumentNullException.ThrowIfNull(move);

        var manifest = ReadManifest(path);
        var current = manifest?.SourcePath;
        if (current is null or "") return false;
        var rewritten = move(current);
        if (string.Equals(rewritten, current, StringComparison.Ordinal)) return false;

        int entryCount;
        using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var archive = new ZipArchive(source, ZipArchiveMode.Read))
            entryCount = archive.Entries.Count;

        var rewriting = path + ".rewriting";
        File.Copy(path, rewriting, overwrite: true);
        try
        {
            using (var target = new FileStream(rewriting, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            using (var archive = new ZipArchive(target, ZipArchiveMode.Update))
            {
                archive.GetEntry(ManifestEntry)?.Delete();
                using var manifestStream = new StreamWriter(
                    archive.CreateEntry(ManifestEntry, CompressionLevel.Optimal).Open());
                manifestStream.Write(JsonSerializer.Serialize(
                    manifest! with { SourcePath = rewritten }, ManifestOptions));
            }

            // Verify the copy reads back with its new path and its old shape before it is allowed
            // to replace the only copy of the capture. Any failure unwinds below.
            var reread = ReadManifest(rewriting);
            if (reread?.SourcePath != rewritten)
                throw new InvalidOperationException(
                    $"The rewritten project at {path} does not read back with the new source path.");
            using (var verify = new FileStream(rewriting, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var archive = new ZipArchive(verify, ZipArchiveMode.Read))
                if (archive.Entries.Count != entryCount)
                    throw new InvalidOperationException(
                        $"The rewritten project at {path} has {archive.Entries.Count} entries, not the {entryCount} it started with.");

            File.Move(rewriting, path, overwrite: true);
            return true;
        }
        catch
        {
            try { if (File.Exists(rewriting)) File.Delete(rewriting); } catch (IOException) { }
            throw;
        }
    }

    /// <summary>Whether <paramref name="path"/> contains an unflattened original image.</summary>
    public static bool HasOriginalImage(string path)
    {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var archive = new ZipArchive(input, ZipArchiveMode.Read);
        GuardEntryCount(archive);
        return archive.GetEntry(OriginalEntry) is not null;
    }

    /// <summary>
    /// The thumbnail written at save time, as the encoded JPEG — or <see langword="null"/> for a
    /// project that has none. Lets the library show a project without decoding its base image
    /// or re-rendering it.
    /// </summary>
    public static byte[]? ReadThumbnail(string path)
    {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var archive = new ZipArchive(input, ZipArchiveMode.Read);
        GuardEntryCount(archive);
        var entry = archive.GetEntry(ThumbEntry);
        if (entry is null) return null;
        using var stream = entry.Open();
        using var buffer = new MemoryStream();
        CopyBounded(stream, buffer, MaxThumbnailEntryBytes, ThumbEntry);
        return buffer.ToArray();
    }

    /// <summary>
    /// Carries saved numbering configuration onto the freshly loaded sequences, so a project's
    /// step numbers keep their settings and renumber the same way on reopen.
    /// </summary>
    private static void RestoreSequenceSettings(CaptureDocument document, SnapxManifest? manifest)
    {
        if (manifest is null || manifest.Sequences.Count == 0) return;
        foreach (var saved in manifest.Sequences)
        {
            var sequence = document.StepSequences.FirstOrDefault(s => s.Id == saved.Id);
            if (sequence is null) continue;
            sequence.Name = saved.Name;
            sequence.Numbering = saved.Numbering;
            sequence.StartAt = saved.StartAt;
            sequence.Renumber();
        }
    }

    private static string? ReadText(ZipArchive archive, string name)
    {
        var entry = archive.GetEntry(name);
        if (entry is null) return null;
        using var stream = entry.Open();
        using var buffer = new MemoryStream();
        CopyBounded(stream, buffer, MaxTextEntryBytes, name);
        buffer.Position = 0;
        using var reader = new StreamReader(buffer, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static T? ReadJson<T>(ZipArchive archive, string name, JsonSerializerOptions options) where T : class
    {
        var text = ReadText(archive, name);
        return text is null ? null : JsonSerializer.Deserialize<T>(text, options);
    }

    internal static void GuardEntryCount(ZipArchive archive)
    {
        if (archive.Entries.Count > MaxEntryCount)
            throw new InvalidDataException(
                $"This project contains {archive.Entries.Count} entries, more than a real MITERIO " +
                "Snap project ever has. It may be damaged or was not created by this application.");
    }

    /// <summary>
    /// Streams one entry's inflated bytes into <paramref name="destination"/>, refusing as soon as
    /// more than <paramref name="maxBytes"/> have been read. Declared sizes are never trusted — a
    /// small compressed entry can expand to gigabytes.
    /// </summary>
    internal static void CopyBounded(Stream source, Stream destination, long maxBytes, string entryName)
    {
        var buffer = new byte[81920];
        long copied = 0;
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            copied += read;
            if (copied > maxBytes)
                throw new InvalidDataException(
                    $"The project's {entryName} is larger than ScreenSnip will open " +
                    $"({maxBytes / (1024 * 1024)} MB limit). It may be damaged or was not " +
                    "created by this application.");
            destination.Write(buffer, 0, read);
        }
    }

    private static readonly JsonSerializerOptions ManifestOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };
}

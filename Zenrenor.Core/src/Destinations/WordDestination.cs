/*
 * Builds a one-step guide from a single capture and writes it as a .docx into a folder that is
 * looked up again on each use. The folder comes from a delegate, so both Availability and
 * SendAsync see the current setting rather than a copy taken at construction. SendAsync checks the
 * file and the folder, fills a one-slot template, picks a free file name, writes through
 * GuideDocxWriter, and only then calls the optional open callback.
 */
using Zenrenor.Core.Documents.Guide;
using Zenrenor.Core.Templates;

namespace Zenrenor.Core.Destinations;

/// <summary>
/// Writes a capture into a one-step Word guide in the capture folder.
///
/// The document gets a name that does not clash with one already there, and is handed to
/// the optional open callback once it has been written.
/// </summary>
public sealed class WordDestination : ICaptureDestination
{
    private readonly Func<string> _outputFolder;
    private readonly Action<string>? _open;

    public WordDestination(Func<string> outputFolder, Action<string>? open = null)
    {
        ArgumentNullException.ThrowIfNull(outputFolder);
        _outputFolder = outputFolder;
        _open = open;
    }

    public string Id => "word";

    public string DisplayName => "Word";

    public bool LeavesThisMachine => false;

    public DestinationAvailability Availability
    {
        get
        {
            // The folder delegate runs on every read, so a folder that is configured later makes
            // this destination ready without registering it again.
            return string.IsNullOrWhiteSpace(SafeFolder())
                ? DestinationAvailability.Unavailable(
                    "There is nowhere to write the document: no capture folder is configured.")
                : DestinationAvailability.Ready;
        }
    }

    public Task<DestinationResult> SendAsync(
        DestinationPayload payload,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(payload);

        // Checked again here because a caller may call SendAsync directly, and because the file
        // can disappear after the registry's check.
        if (!File.Exists(payload.FilePath))
        {
            return Task.FromResult(DestinationResult.Fail(
                $"The capture is not on disk any more: {payload.FilePath}"));
        }

        var folder = SafeFolder();
        if (string.IsNullOrWhiteSpace(folder))
        {
            return Task.FromResult(DestinationResult.Fail(
                "There is nowhere to write the document: no capture folder is configured."));
        }

        try
        {
            Directory.CreateDirectory(folder);

            // The template is created with one slot, so index 0 always exists for the single
            // capture.
            var template = CaptureTemplate.Create(TemplateKind.StepGuide, 1);
            // With no title, a capture at "shot.png" gets the title "shot", which also seeds the
            // file name.
            template.Title = payload.Title ?? Path.GetFileNameWithoutExtension(payload.FilePath);
            template.Slots[0].Fill(payload.FilePath, payload.Title, payload.Description);

            var path = Path.Combine(folder, UniqueName(folder, template.Title));
            var result = GuideDocxWriter.Write(template, path);
            if (!result.Success)
            {
                return Task.FromResult(DestinationResult.Fail(
                    $"The Word document could not be written: {result.Message ?? "no reason given"}"));
            }

            // The writer's own path wins when it gives one, and the path that was asked for is the
            // fallback.
            _open?.Invoke(result.Path ?? path);
            return Task.FromResult(DestinationResult.Ok(
                $"Written to {Path.GetFileName(result.Path ?? path)}", result.Path ?? path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(DestinationResult.Fail($"The Word document could not be written: {ex.Message}"));
        }
    }

    private string SafeFolder()
    {
        try
        {
            // A null folder becomes empty, so callers need to test only for blank text.
            return _outputFolder() ?? string.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    private static string UniqueName(string folder, string title)
    {
        var baseName = string.IsNullOrWhiteSpace(title) ? "capture" : title;
        foreach (var invalid in PortableFileName.InvalidCharacters)
        {
            baseName = baseName.Replace(invalid, '-');
        }

        if (!File.Exists(Path.Combine(folder, baseName + ".docx")))
        {
            return baseName + ".docx";
        }

        // If "Report.docx" exists, this tries "Report (2).docx" up to "Report (999).docx", 998
        // names, before falling back to a GUID suffix.
        for (var n = 2; n < 1000; n++)
        {
            var candidate = $"{baseName} ({n}).docx";
            if (!File.Exists(Path.Combine(folder, candidate)))
            {
                return candidate;
            }
        }

        return $"{baseName} {Guid.NewGuid():N}.docx";
    }
}

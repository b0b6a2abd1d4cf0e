using System.ComponentModel;
using System.Diagnostics;
using Zenrenor.Core.Destinations;

namespace Zenrenor.Desktop.Destinations;

/// <summary>
/// Hands the capture file to the editor program chosen in Settings.
/// </summary>
internal sealed class ExternalEditorDestination(Func<string?> editorPath) : ICaptureDestination
{
    private readonly Func<string?> _editorPath = editorPath;

    public string Id => "external-editor";

    public string DisplayName => "External editor";

    public bool LeavesThisMachine => false;

    /// <summary>Read on every get, so a program chosen in Settings applies at once.</summary>
    public DestinationAvailability Availability
    {
        get
        {
            var path = _editorPath();
            if (path is null)
            {
                return DestinationAvailability.NotConfigured("No external editor is chosen. Pick one in Settings.");
            }
            // A path that was chosen but has since gone reports NotConfigured and names the
            // missing path.
            return File.Exists(path)
                ? DestinationAvailability.Ready
                : DestinationAvailability.NotConfigured(
                    $"The external editor, \"{path}\", is no longer there. Pick another one in Settings.");
        }
    }

    public Task<DestinationResult> SendAsync(
        DestinationPayload payload, CancellationToken cancellationToken = default)
    {
        var path = _editorPath();
        // Checked again here, because the file can vanish between the availability check and the
        // send.
        if (path is null || !File.Exists(path))
        {
            return Task.FromResult(DestinationResult.Fail(Availability.Detail ?? "No external editor is chosen."));
        }

        try
        {
            // ArgumentList quotes the file as one argument, whatever its name holds.
            var start = new ProcessStartInfo(path) { UseShellExecute = false };
            start.ArgumentList.Add(payload.FilePath);
            // Disposing releases only this process handle; the editor keeps running. Success means
            // it started, not that it opened the file.
            using var process = Process.Start(start);
            return Task.FromResult(DestinationResult.Ok($"Opened in {Path.GetFileNameWithoutExtension(path)}."));
        }
        catch (Win32Exception ex)
        {
            return Task.FromResult(DestinationResult.Fail("The external editor could not be started: " + ex.Message));
        }
    }
}

namespace Zenrenor.App.Settings;

using Zenrenor.Core.Presets;

/// <summary>
/// Where a quick capture goes once it has been taken.
///
/// <para>These are independent toggles rather than a flags enum so the menu
/// can show a checkbox for each. Whatever is left on when the capture lands
/// decides the destination flags. When none of them keeps the capture
/// anywhere, it is saved to a file anyway, so the destination is never
/// empty.</para>
/// </summary>
public sealed record QuickCaptureSettings
{
    /// <summary>Five seconds is enough to move the pointer off the thing being
    /// captured.</summary>
    public const int DefaultDelaySeconds = 5;

    /// <summary>On by default.</summary>
    public bool PreviewInEditor { get; init; } = true;

    public bool CopyToClipboard { get; init; }

    /// <summary>On by default.</summary>
    public bool SaveToFolder { get; init; } = true;

    /// <summary>
    /// Only a file or the clipboard outlives the capture; a preview in the editor alone does not
    /// count, so with just PreviewInEditor on the capture is still saved to a file.
    /// </summary>
    public bool KeepsTheCaptureSomewhere
        => SaveToFolder || CopyToClipboard;

    /// <summary>The delay carried over to the next capture (see <see cref="CapturePreset.DelaySeconds"/>).</summary>
    public int DelaySeconds { get; init; }

    /// <summary>
    /// What <paramref name="preset"/> becomes when it is captured through these
    /// settings.
    ///
    /// <para>A preset that already uploads or hands the capture to another
    /// application keeps its own destination; only the delay and the cursor are
    /// taken from here. Otherwise the destination is built from the toggles.</para>
    /// </summary>
    public CapturePreset ApplyTo(CapturePreset preset, bool includeCursor)
    {
        ArgumentNullException.ThrowIfNull(preset);

        // Either of these flags means the preset chose its own destination, so the toggles below
        // are ignored and that destination goes through unchanged.
        if (preset.Destination.HasFlag(CaptureDestination.Upload) || preset.Destination.HasFlag(CaptureDestination.OpenWithApplication)
            || preset.Destination.HasFlag(CaptureDestination.QuickAnnotate) || preset.Destination.HasFlag(CaptureDestination.GetText)
            || preset.Destination.HasFlag(CaptureDestination.Email) || preset.Destination.HasFlag(CaptureDestination.Print))
        {
            return preset with { DelaySeconds = DelaySeconds, IncludeCursor = includeCursor };
        }

        var destination = CaptureDestination.None;

        if (SaveToFolder)
        {
            destination |= CaptureDestination.SaveToFile;
        }

        if (PreviewInEditor)
        {
            destination |= CaptureDestination.OpenInEditor;
        }

        if (CopyToClipboard)
        {
            destination |= CaptureDestination.CopyToClipboard;
        }

        // With SaveToFolder and CopyToClipboard both off, SaveToFile is added anyway, so the
        // destination is never only OpenInEditor or None.
        if (!KeepsTheCaptureSomewhere)
        {
            destination |= CaptureDestination.SaveToFile;
        }

        // The delay and cursor come from here even when the preset carried its own.
        return preset with { Destination = destination, DelaySeconds = DelaySeconds, IncludeCursor = includeCursor };
    }
}

namespace Zenrenor.Core.Presets;

/// <summary>
/// Where a preset's capture goes; any combination. The other spellings are aliases, declared
/// before their canonical name because a flags enum's ToString takes the last name declared.
/// </summary>
[Flags]
public enum CaptureDestination
{
    None = 0,
    CopyToClipboard = 1 << 0,
    DesktopClipboard = 1 << 0,
    Clipboard = 1 << 0,
    File = 1 << 1,
    SaveToFile = 1 << 1,
    Folder = 1 << 1,
    OpenInEditor = 1 << 2,
    Editor = 1 << 2,
    PinScreen = 1 << 3,
    QuickAnnotate = 1 << 3,
    Ocr = 1 << 4,
    GetText = 1 << 4,
    Email = 1 << 5,
    Print = 1 << 6,
    Export = 1 << 7,
    Upload = 1 << 8,
    OpenWithApplication = 1 << 9,
    CaptureToolbar = 1 << 10,
}

namespace Zenrenor.Core.Captures;

/// <summary>
/// How a capture was taken. Stored in the library by name and written into file names. Where the
/// parts name one mode two ways, the other names are aliases. With more than 32 names the runtime
/// finds a value's name by binary search; in this order that search lands on the canonical name
/// (FullScreen, Display, Region, Window, ScrollingCapture, ScrollingCaptureHorizontal): keep it.
/// </summary>
public enum CaptureMode
{
    Unknown = 0,
    Auto = 1,
    Screen = 2,
    FullScreen = 2,
    SpecificScreen = 3,
    Display = 4,
    Monitor = 4,
    VirtualDesktop = 5,
    SimpleAreaSelection = 6,
    Region = 6,
    SimpleAreaZoomedOut = 7,
    AllInOne = 8,
    Interactive = 9,
    RegionToClipboard = 10,
    RepeatLast = 11,
    ActiveWindow = 12,
    Window = 12,
    WindowFrame = 13,
    WindowWithoutShadow = 14,
    SpecificWindow = 15,
    WindowPicker = 16,
    ScrollingVertical = 17,
    ScrollingCapture = 17,
    ScrollingHorizontal = 18,
    HorizontalRegion = 18,
    ScrollingCaptureHorizontal = 18,
    ScrollingCaptureNoSelection = 19,
    ScrollingCaptureAutomatic = 20,
    Portable = 21,
    TimeLapse = 22,
    Image = 23,
    Imported = 24,
    Regular = 25,
    BatchOutput = 26,
}

/// <summary>Why a capture failed; <see cref="None"/> on success.</summary>
public enum CaptureFailure
{
    None,
    Unknown,
    Unclassified,
    Unsupported,
    InvalidArgument,
    InvalidRegion,
    OutOfBounds,
    TooLarge,
    ExceedsSizeLimit,
    OutOfMemory,
    EmptyOrCancelled,
    PermissionDenied,
    BlockedByProvider,
    ExcludedByApplication,
    SessionLocked,
    TransientlyUnavailable,
    DisplayUnavailable,
    SourceUnavailable,
    TargetGone,
    TargetNotFound,
    WindowGone,
    WindowNotFound,
    ScenePrerequisiteMissing,
    SceneRefused,
    BackendFailure,
    CaptureFailed,
    Native,
}

namespace Zenrenor.Capture;

/// <summary>
/// The outcome of trying to register a hotkey. Only Active means the binding works.
/// </summary>
public enum HotkeyStatus
{
    Active = 0,
    ConflictsInternally = 1,
    ReservedBySystem = 2,
    HeldByAnotherApplication = 3,
    Failed = 4,
    SuppressedForTestRun = 5,

    // The same states under the names the platform services and the app use.
    Registered = Active,
    Conflict = ConflictsInternally,
    Conflicted = ConflictsInternally,
    Refused = ReservedBySystem,
    RejectedByWindows = ReservedBySystem,
    AlreadyTaken = HeldByAnotherApplication,
    AlreadyHeldElsewhere = HeldByAnotherApplication,
    Invalid = Failed,
    Unavailable = SuppressedForTestRun,
}

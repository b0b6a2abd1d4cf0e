namespace Zenrenor.App.Services;

/// <summary>Where the system stands on a sound source (the microphone, or system audio).</summary>
public enum SoundAccess
{
    Allowed,
    NotAllowed,
    /// <summary>Never asked, or asked and not answered.</summary>
    Undecided,
    Granted = Allowed,
    Unavailable = NotAllowed,
}

/// <summary>Whether the app opens at login, as the system reports it.</summary>
public enum OpenAtLoginState
{
    Unsupported,
    Off,
    On,
    /// <summary>Asked for, but the system is waiting for the person to allow it.</summary>
    NeedsApproval,
    /// <summary>The state could not be read.</summary>
    Unavailable,
    Enabled = On,
    Disabled = Off,
}

/// <summary>What the one-time open-at-login default should do on this copy.</summary>
public enum OpenAtLoginDefaultCheck
{
    NotApplicable,
    /// <summary>Decided before, by this app or the person: hands off.</summary>
    AlreadyDecided,
    TurnOn,
    /// <summary>The login item this copy would register cannot be found.</summary>
    Missing,
    Ready = TurnOn,
    Steady = NotApplicable,
}

/// <summary>Who the Print Screen key belongs to.</summary>
public enum PrintScreenState
{
    /// <summary>The setting could not be read.</summary>
    Unknown,
    HeldBySystemTool,
    AlreadyAvailable,
    /// <summary>The platform has no Print Screen key.</summary>
    Unsupported,
    Free = AlreadyAvailable,
}

/// <summary>What the managed policy asks for the Print Screen key at startup.</summary>
public enum PrintScreenPolicyAction
{
    Nothing,
    TakeOver,
    GiveBack,
}

/// <summary>How a scrolling capture ended.</summary>
public enum ScrollingCaptureOutcome
{
    Completed,
    Cancelled,
    NothingToScroll,
    /// <summary>The page was too long to finish.</summary>
    Refused,
    /// <summary>The first viewport could not be captured.</summary>
    InitialImageUnavailable,
    Failed,
    Unknown,
}

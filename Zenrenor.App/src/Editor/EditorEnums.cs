namespace Zenrenor.App.Editor;

/// <summary>The answer to closing an editor that holds unsaved marks.</summary>
public enum CloseDecision
{
    Cancel,
    SaveProject,
    Discard,
}

/// <summary>The answer to a save that would keep content the user may not want kept.</summary>
public enum SaveDecision
{
    Cancel,
    ExportFlattenedInstead,
    SaveAnyway,
    Save = SaveAnyway,
}

/// <summary>What to do with a pixel selection.</summary>
public enum SelectionAction
{
    Copy,
    Cut,
    Deselect,
    Blur,
    Pixelate,
    Redact,
}

/// <summary>How a capture reached an editor window.</summary>
public enum ReuseOutcome
{
    OpenedFirst,
    OpenedWindow,
    Replaced,
    Failed,
    Vanished,
    StayedPut = OpenedWindow,
}

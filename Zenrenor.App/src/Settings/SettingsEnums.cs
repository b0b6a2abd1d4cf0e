namespace Zenrenor.App.Settings;

// SettingsWindow casts ComboBox indexes to these, so the member order matches its lists.

public enum ThemePreference
{
    System,
    Light,
    Dark,
}

/// <summary>Listed as "Navy", "Botanical green", "Classic"; the last keeps the plain token defaults.</summary>
public enum ThemePalette
{
    Classic,
    Botanical,
    Original,
}

public enum WebcamBubbleShape
{
    Circle,
    Square,
}

public enum WebcamBubbleSize
{
    Small,
    Medium,
    Large,
}

/// <summary>The screen edge the capture bar docks to; None leaves it where it was put.</summary>
public enum DockEdge
{
    None,
    Left,
    Top,
    Right,
    Bottom,
}

/// <summary>What the main capture shortcut does.</summary>
public enum ShortcutCaptureMode
{
    Screenshot,
    Video,
}

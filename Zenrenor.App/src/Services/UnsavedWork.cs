using Zenrenor.App.Editor;

namespace Zenrenor.App.Services;

/// <summary>Whether any open editor holds annotation work that has not been saved.</summary>
public static class UnsavedWork
{
    public static bool Any => EditorLauncher.OpenWindows.ToArray().Any(window => window.Session.Document.IsDirty);
}

namespace Zenrenor.App.Settings;

/// <summary>
/// A capture the editor was opened on, as far as the "Open recent" menu is
/// concerned - its file and when it was taken.
/// </summary>
public sealed record RecentCapture
{
    public required string Path { get; init; }

    public required DateTimeOffset Taken { get; init; }

    /// <summary>
    /// Only the last path segment is shown in the menu, so two captures with the same file name in
    /// different folders look alike there.
    /// </summary>
    public string FileName => System.IO.Path.GetFileName(Path);
}

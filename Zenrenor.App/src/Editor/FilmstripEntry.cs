namespace Zenrenor.App.Editor;

/// <summary>One frame in an editor filmstrip.</summary>
/// <param name="Path">Path to the frame image.</param>
/// <param name="Caption">Label of the frame.</param>
public sealed record FilmstripEntry(string Path, string Caption);

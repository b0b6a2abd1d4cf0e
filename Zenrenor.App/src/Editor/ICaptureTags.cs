using Zenrenor.Core.Library;

namespace Zenrenor.App.Editor;

/// <summary>The editor's view of the library's tags, favourites and records for one capture file.</summary>
public interface ICaptureTags
{
    IReadOnlyList<string>? TagsFor(string capturePath);

    void AddTag(string capturePath, string tag);

    void RemoveTag(string capturePath, string tag);

    IReadOnlyList<string> Suggest(string prefix);

    IReadOnlyList<string> SuggestFromSource(string capturePath);

    bool? IsFavourite(string capturePath);

    void SetFavourite(string capturePath, bool favourite);

    bool Delete(string capturePath);

    CaptureRecord? Import(string safePath, int width, int height);
}

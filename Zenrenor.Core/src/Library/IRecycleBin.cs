namespace Zenrenor.Core.Library;

/// <summary>
/// The platform's recycle bin. The library never deletes a capture outright; it hands the file here.
/// </summary>
public interface IRecycleBin
{
    RecycleResult SendToRecycleBin(string path);
}

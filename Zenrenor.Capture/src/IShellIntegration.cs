using Zenrenor.Core.Library;

namespace Zenrenor.Capture;

/// <summary>
/// Platform shell actions plus the recycle bin - the narrowed view modules use instead of the
/// full platform object graph.
/// </summary>
public interface IShellIntegration : IRecycleBin
{
    /// <summary>
    /// Both path actions hand off to the platform shell.
    /// </summary>
    void RevealInFileManager(string path);

    void OpenWithDefaultApplication(string path);
}

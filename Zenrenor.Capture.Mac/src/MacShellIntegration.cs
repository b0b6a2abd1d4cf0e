using System.Runtime.Versioning;
using Zenrenor.Capture.Mac.Native;
using Zenrenor.Core.Library;

namespace Zenrenor.Capture.Mac;

/// <summary>Finder, the default applications and the Trash, through NSWorkspace and NSFileManager.</summary>
[SupportedOSPlatform("macos")]
public sealed unsafe class MacShellIntegration : IShellIntegration
{
    /// <summary>Moves the file to the Trash, where Finder's Put Back can restore it.</summary>
    public RecycleResult SendToRecycleBin(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return RecycleResult.Failed("No file path was given.");
        if (!File.Exists(path) && !Directory.Exists(path)) return RecycleResult.NotFound;

        try
        {
            return ObjC.InPool(() =>
            {
                nint error = 0;
                var manager = ObjC.Send(ObjC.Class("NSFileManager"), ObjC.Sel("defaultManager"));
                return ObjC.SendBool3(manager, ObjC.Sel("trashItemAtURL:resultingItemURL:error:"), Foundation.FileUrl(path), 0, (nint)(&error))
                    ? RecycleResult.Recycled
                    : RecycleResult.Failed(Foundation.Describe(error) ?? "macOS would not move the file to the Trash.");
            });
        }
        catch (Exception ex)
        {
            return RecycleResult.Failed(ex.Message);
        }
    }

    /// <summary>A folder is opened in Finder; a file is selected in its folder.</summary>
    public void RevealInFileManager(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        if (Directory.Exists(path))
        {
            Open(path);
            return;
        }
        if (!File.Exists(path)) throw new FileNotFoundException("There is nothing at that path to show.", path);
        ObjC.InPool(() => ObjC.Send(Workspace(), ObjC.Sel("activateFileViewerSelectingURLs:"), ObjC.ArrayWith(Foundation.FileUrl(path))));
    }

    public void OpenWithDefaultApplication(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path)) throw new FileNotFoundException("There is nothing at that path to open.", path);
        Open(path);
    }

    private static void Open(string path)
    {
        var opened = ObjC.InPool(() => ObjC.SendBool1(Workspace(), ObjC.Sel("openURL:"), Foundation.FileUrl(path)));
        if (!opened) throw new InvalidOperationException("macOS found nothing to open it with.");
    }

    private static nint Workspace()
    {
        if (!AppKit.Available) throw new PlatformNotSupportedException("AppKit is not available.");
        return AppKit.SharedWorkspace;
    }
}

using System.Runtime.Versioning;

namespace Zenrenor.Capture.Mac.Native;

/// <summary>AVFoundation's framework and the exported NSString constants its dictionaries and media types use.</summary>
[SupportedOSPlatform("macos")]
internal static class AVFoundation
{
    internal const string Library = "/System/Library/Frameworks/AVFoundation.framework/AVFoundation";

    private static readonly Lazy<bool> Loaded = new(() =>
    {
        ObjC.LoadFramework(Library);
        ObjC.LoadFramework(CoreVideo.Library);
        return ObjC.Class("AVCaptureDevice") != 0;
    });

    /// <summary>True once the framework is loaded and its classes registered.</summary>
    internal static bool Available => Loaded.Value;

    /// <summary>An exported constant such as <c>AVMediaTypeVideo</c>.</summary>
    internal static nint Constant(string symbol)
    {
        _ = Loaded.Value;
        var value = CoreFoundation.Exported(Library, symbol);
        return value != 0 ? value : throw new EntryPointNotFoundException($"{symbol} is not exported by AVFoundation.");
    }

    internal static nint MediaTypeVideo => Constant("AVMediaTypeVideo");
    internal static nint MediaTypeAudio => Constant("AVMediaTypeAudio");

    /// <summary>The capture devices of one media type, as AudioDevice/WebcamDevice pairs of uniqueID and localizedName.</summary>
    internal static IReadOnlyList<(string Id, string Name)> Devices(nint mediaType)
    {
        if (!Available) return [];
        return ObjC.InPool(() =>
        {
            var devices = ObjC.Send(ObjC.Class("AVCaptureDevice"), ObjC.Sel("devicesWithMediaType:"), mediaType);
            var found = new List<(string, string)>();
            foreach (var device in Foundation.Items(devices))
            {
                var id = ObjCCompletion.ReadNSString(ObjC.Send(device, ObjC.Sel("uniqueID")));
                if (string.IsNullOrEmpty(id)) continue;
                found.Add((id, ObjCCompletion.ReadNSString(ObjC.Send(device, ObjC.Sel("localizedName"))) ?? id));
            }
            return (IReadOnlyList<(string, string)>)found;
        });
    }
}

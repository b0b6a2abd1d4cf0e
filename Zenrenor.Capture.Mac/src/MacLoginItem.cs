using System.Runtime.Versioning;
using Zenrenor.Capture.Mac.Native;

namespace Zenrenor.Capture.Mac;

/// <summary>SMAppServiceStatus, plus <see cref="Unavailable"/> where there is no SMAppService (before macOS 13).</summary>
public enum MacLoginItemStatus
{
    NotRegistered = 0,
    Enabled = 1,
    RequiresApproval = 2,
    NotFound = 3,
    Unavailable = -1,
}

/// <summary>What macOS said to a register or unregister: accepted, or the NSError's code and text.</summary>
public sealed record MacLoginItemResult(bool Accepted, long ErrorCode, string? ErrorText)
{
    internal static MacLoginItemResult Ok { get; } = new(true, 0, null);
}

/// <summary>Opening the app at login, through ServiceManagement's main-app service.</summary>
[SupportedOSPlatform("macos")]
public static unsafe class MacLoginItem
{
    private const string Library = "/System/Library/Frameworks/ServiceManagement.framework/ServiceManagement";

    private static readonly Lazy<nint> ServiceClass = new(() =>
    {
        if (!OperatingSystem.IsMacOSVersionAtLeast(13)) return 0;
        ObjC.LoadFramework(Library);
        return ObjC.Class("SMAppService");
    });

    public static MacLoginItemStatus Status()
    {
        if (ServiceClass.Value == 0) return MacLoginItemStatus.Unavailable;
        var status = ObjC.InPool(() => (long)ObjC.Send(MainApp(), ObjC.Sel("status")));
        return Enum.IsDefined(typeof(MacLoginItemStatus), (int)status) ? (MacLoginItemStatus)status : MacLoginItemStatus.Unavailable;
    }

    public static MacLoginItemResult Register() => Change("registerAndReturnError:");

    public static MacLoginItemResult Unregister() => Change("unregisterAndReturnError:");

    /// <summary>Opens System Settings at Login Items; false when that cannot be done here.</summary>
    public static bool OpenSystemSettings()
    {
        if (ServiceClass.Value == 0) return false;
        ObjC.InPool(() => ObjC.Send(ServiceClass.Value, ObjC.Sel("openSystemSettingsLoginItems")));
        return true;
    }

    private static MacLoginItemResult Change(string selector)
    {
        if (ServiceClass.Value == 0) return new MacLoginItemResult(false, 0, "Opening at login needs macOS 13 or later.");
        return ObjC.InPool(() =>
        {
            nint error = 0;
            if (ObjC.SendBool1(MainApp(), ObjC.Sel(selector), (nint)(&error))) return MacLoginItemResult.Ok;
            return new MacLoginItemResult(false, error == 0 ? 0 : ObjC.Send(error, ObjC.Sel("code")), Foundation.Describe(error));
        });
    }

    private static nint MainApp() => ObjC.Send(ServiceClass.Value, ObjC.Sel("mainAppService"));
}

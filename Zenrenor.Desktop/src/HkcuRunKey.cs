using System.IO;
using Microsoft.Win32;
using Zenrenor.App.Services;

namespace Zenrenor.Desktop;

/// <summary>
/// The real <see cref="IRunKey"/>. HKCU only and never elevated, because auto-start is a per-user
/// preference. The approval side of StartupApproved is read too, because the Settings checkbox
/// reflects approval and a checkbox it cannot ever turn off is a checkbox that is lying.
/// </summary>
internal sealed class HkcuRunKey : IRunKey
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private string _valueName;

    public HkcuRunKey(string valueName)
    {
        _valueName = valueName;
    }

    public string? Read()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(_valueName) as string;
    }

    public void Write(string commandLine)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, true)
            ?? throw new IOException("The Run key could not be opened.");
        key.SetValue(_valueName, commandLine, RegistryValueKind.String);
    }

    public void Delete()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
        if (key is null)
        {
            return;
        }

        // Passing false means an absent value is not an error, so deleting twice or before any
        // write is harmless.
        key.DeleteValue(_valueName, false);
    }

    public bool DisabledInStartupApps()
    {
        using var key = Registry.CurrentUser.OpenSubKey(ApprovedKey);
        var data = key?.GetValue(_valueName) as byte[];
        // Only the low bit of the first byte is tested: 3 has it set and reads as disabled, while
        // 2 has it clear and reads as enabled. A missing or empty value counts as enabled.
        return data is not null && data.Length > 0 && (data[0] & 1) == 1;
    }

    public void ClearStartupAppsDisabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(ApprovedKey, true);
        if (key is null)
        {
            return;
        }

        // Removing the approval value entirely, rather than writing an enabled state, makes
        // DisabledInStartupApps read false again.
        key.DeleteValue(_valueName, false);
    }

    public void MarkDisabledInStartupApps()
    {
        using var key = Registry.CurrentUser.CreateSubKey(ApprovedKey, true)
            ?? throw new IOException("The StartupApproved key could not be opened.");
        // The layout is 12 bytes. Byte 0 holds the state, and bytes 4 to 11 hold the UTC FILETIME
        // of the change from the 8-byte BitConverter output, so 4 + 8 fills the array exactly.
        var data = new byte[12];
        data[0] = 3;
        BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(data, 4);
        key.SetValue(_valueName, data, RegistryValueKind.Binary);
    }

    public static void RemoveOnUninstall()
    {
        try
        {
            // This uses a fixed value name instead of the one the running app was built with, so
            // it only removes an entry stored under that name.
            new HkcuRunKey("ScreenSnip").Delete();
        }
        catch (Exception)
        {
            // Uninstall must not fail because the value could not be removed.
        }
    }
}

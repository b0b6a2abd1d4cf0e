using Microsoft.Win32;

namespace Zenrenor.Desktop;

/// <summary>
/// A per-user developer switch, and the folder its shots are saved to.
/// </summary>
/// <remarks>
/// The switch is in HKEY_CURRENT_USER, so it follows only the account that set it; the shots go to that user's own
/// Pictures folder.
/// </remarks>
internal static class DeveloperShots
{
    private const string KeyPath = @"SOFTWARE\garsaLor\MITERIO Snap";
    private const string ValueName = "DeveloperShots";

    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "ScreenSnip development shots");

    public static bool Enabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            // Only a DWORD that is not zero turns the switch on; a missing key, another value kind
            // or a zero reads as off.
            return key?.GetValue(ValueName) is int value && value != 0;
        }
        catch (Exception)
        {
            // A registry read that fails is treated as off, never as an error.
            return false;
        }
    }

    public static void TurnOn()
    {
        // CreateSubKey opens the key if it already exists, so turning it on twice just writes 1
        // again.
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath)!;
        key.SetValue(ValueName, 1, RegistryValueKind.DWord);
    }
}

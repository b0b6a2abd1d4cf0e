/*
 * Three install modes; Msi is WindowsInstaller under another name.
 */
namespace Zenrenor.Updater;

public enum InstallMode
{
    WindowsInstaller,
    SelfUpdating,
    Development,
    Msi = WindowsInstaller,
}

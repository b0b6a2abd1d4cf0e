namespace Zenrenor.App.Services;

/// <summary>
/// The per-user Run value this copy owns, and Explorer's Startup-apps switch for it.
/// </summary>
public interface IRunKey
{
    /// <summary>The command line stored in the value, or null when there is none.</summary>
    string? Read();

    void Write(string commandLine);

    void Delete();

    /// <summary>Whether the person turned the entry off in Startup apps.</summary>
    bool DisabledInStartupApps();

    void MarkDisabledInStartupApps();

    void ClearStartupAppsDisabled();
}

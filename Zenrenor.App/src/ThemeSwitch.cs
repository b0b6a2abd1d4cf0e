using Avalonia;
using Avalonia.Styling;
using Zenrenor.App.Settings;

namespace Zenrenor.App;

/// <summary>
/// Resolves the user's <see cref="ThemePreference"/> to an Avalonia
/// <see cref="ThemeVariant"/> and applies it at runtime.
/// </summary>
public static class ThemeSwitch
{
    /// <summary>
    /// Light and Dark map directly; any other value, including values added to the enum later,
    /// resolves to Default, which follows the OS setting.
    /// </summary>
    public static ThemeVariant Resolve(ThemePreference preference) => preference switch
    {
        ThemePreference.Light => ThemeVariant.Light,
        ThemePreference.Dark => ThemeVariant.Dark,
        _ => ThemeVariant.Default, // Follow OS
    };

    /// <summary>
    /// Apply the preference at the <see cref="Application"/> level so
    /// every window inherits it.
    /// </summary>
    public static void Apply(ThemePreference preference)
    {
        // Application.Current is null before the Avalonia app is built, so calling Apply early
        // leaves the theme unchanged.
        if (Application.Current is { } app)
        {
            app.RequestedThemeVariant = Resolve(preference);
        }
    }
}

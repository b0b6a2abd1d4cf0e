using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;
using Zenrenor.App.Design;
using Zenrenor.App.Settings;

namespace Zenrenor.App;

/// <summary>
/// Live-swaps the user's chosen colour palette. The active palette is
/// marked in <see cref="Tokens.UsePalette"/>, and the dark and light
/// theme dictionaries on <see cref="Application.Resources"/> are replaced
/// with the palette's scheme resources, so every <c>{DynamicResource}</c>
/// in open windows repaints without reloading them.
/// </summary>
public static class PaletteSwitch
{
    public static void Apply(ThemePalette palette)
    {
        Tokens.UsePalette(palette);

        if (Application.Current is not { } app) return;

        var dictionaries = app.Resources.ThemeDictionaries;
        // Both variants are cleared before the null check, so an unknown palette leaves no
        // dictionaries at all rather than a stale mix.
        dictionaries.Remove(ThemeVariant.Dark);
        dictionaries.Remove(ThemeVariant.Light);

        // The flag appears to select the light scheme: false fills the Dark slot and true the
        // Light slot.
        var scheme = Tokens.SchemeResources(palette, false);
        if (scheme is null) return;

        // Assigning new dictionaries triggers DynamicResource lookups to re-resolve, so open
        // windows repaint.
        dictionaries[ThemeVariant.Dark] = scheme;
        dictionaries[ThemeVariant.Light] = Tokens.SchemeResources(palette, true);
    }
}

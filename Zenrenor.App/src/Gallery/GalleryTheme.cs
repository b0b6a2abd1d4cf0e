using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using Zenrenor.App.Design;
using Zenrenor.Core.Library;

namespace Zenrenor.App.Gallery;

/// <summary>
/// The Gallery's chrome, derived from the shared <see cref="Tokens"/> so the Library and the
/// Editor window cannot drift from Settings. The few pieces Tokens has no brush for (the accent's
/// own readable foreground, the sidebar colours) are built here from Tokens' colours.
/// </summary>
internal static class GalleryTheme
{
    // A snapshot of the active palette as brushes, taken when it is resolved. The Gallery is a
    // disposable page under a long-lived window: a page still holding last theme's brushes is
    // not a contrast bug, it is a page still holding last theme's colours.
    private sealed class GalleryPalette
    {
        public required IBrush Background { get; init; }
        public required IBrush Surface { get; init; }
        public required IBrush SurfaceRaised { get; init; }
        public required IBrush Border { get; init; }
        public required IBrush BorderStrong { get; init; }
        public required IBrush Text { get; init; }
        public required IBrush TextMuted { get; init; }
        public required IBrush TextFaint { get; init; }
        public required IBrush Accent { get; init; }
        public required IBrush AccentSoft { get; init; }
        public required IBrush AccentText { get; init; }
        public required IBrush Danger { get; init; }
        public required IBrush Sidebar { get; init; }
        public required IBrush SidebarText { get; init; }
        public required IBrush SidebarTextActive { get; init; }
        public required IBrush SidebarTextFaint { get; init; }
        public required IBrush SidebarActive { get; init; }
        public required IBrush SidebarHover { get; init; }
        public required IBrush SidebarFocusRing { get; init; }

        /// <summary>
        /// Tokens' brushes are used as they are; the sidebar and accent-text brushes are built new
        /// from Tokens' colours on every snapshot.
        /// </summary>
        public static GalleryPalette Snapshot() => new()
        {
            Background = Tokens.PageBrush,
            Surface = Tokens.SurfaceBrush,
            SurfaceRaised = Tokens.SurfaceRaisedBrush,
            Border = Tokens.BorderBrush,
            BorderStrong = Tokens.BorderStrongBrush,
            Text = Tokens.TextBrush,
            TextMuted = Tokens.TextMutedBrush,
            TextFaint = Tokens.TextFaintBrush,
            Accent = Tokens.AccentBrush,
            AccentSoft = Tokens.AccentSoftBrush,
            // The accent's own foreground is not a Tokens brush, so it is built from its colour.
            AccentText = new SolidColorBrush(Tokens.AccentText),
            Danger = Tokens.DangerBrush,
            Sidebar = new SolidColorBrush(Tokens.Sidebar),
            SidebarText = new SolidColorBrush(Tokens.SidebarText),
            SidebarTextActive = new SolidColorBrush(Tokens.SidebarTextActive),
            SidebarTextFaint = new SolidColorBrush(Tokens.SidebarTextFaint),
            SidebarActive = new SolidColorBrush(Tokens.SidebarActive),
            SidebarHover = new SolidColorBrush(Tokens.SidebarHover),
            SidebarFocusRing = new SolidColorBrush(Tokens.SidebarFocusRing)
        };
    }

    /// <summary>
    /// Taken once at type load from whatever variant Tokens holds then; pages call Resolve to
    /// refresh it for the active theme.
    /// </summary>
    private static GalleryPalette _current = GalleryPalette.Snapshot();

    public static IBrush Background => _current.Background;
    public static IBrush Surface => _current.Surface;
    public static IBrush SurfaceRaised => _current.SurfaceRaised;
    public static IBrush Border => _current.Border;
    public static IBrush BorderStrong => _current.BorderStrong;
    public static IBrush Text => _current.Text;
    public static IBrush TextMuted => _current.TextMuted;
    public static IBrush TextFaint => _current.TextFaint;
    public static IBrush Accent => _current.Accent;
    public static IBrush AccentSoft => _current.AccentSoft;
    public static IBrush AccentText => _current.AccentText;
    public static IBrush Danger => _current.Danger;

    public static IBrush Sidebar => _current.Sidebar;
    public static IBrush SidebarText => _current.SidebarText;
    public static IBrush SidebarTextActive => _current.SidebarTextActive;
    public static IBrush SidebarTextFaint => _current.SidebarTextFaint;
    public static IBrush SidebarActive => _current.SidebarActive;
    public static IBrush SidebarHover => _current.SidebarHover;
    public static IBrush SidebarFocusRing => _current.SidebarFocusRing;

    /// <summary>Loads the active theme's tokens and snapshots them. Called when a page is built.</summary>
    public static ThemeVariant Resolve()
    {
        // With no running application the palette falls back to dark, so pages built outside an
        // app still get a complete palette.
        var variant = Avalonia.Application.Current?.ActualThemeVariant ?? ThemeVariant.Dark;
        // Tokens must switch variant before the snapshot, or the snapshot would capture the
        // previous theme's colours.
        Tokens.Use(variant);
        // Replacing the whole snapshot at once means readers never see a palette mixing brushes
        // from two themes.
        _current = GalleryPalette.Snapshot();
        return variant;
    }

    /// <summary>
    /// Flag colours are fixed across light and dark themes; each call builds a new brush. Unknown
    /// flags, including None, fall back to the faint text brush of the current snapshot.
    /// </summary>
    public static IBrush ForFlag(ColourFlag flag) => flag switch
    {
        ColourFlag.Green => New(90, 176, 110),
        ColourFlag.Blue => New(76, 142, 218),
        ColourFlag.Red => New(224, 90, 90),
        ColourFlag.Amber => New(216, 190, 74),
        ColourFlag.Orange => New(224, 142, 69),
        ColourFlag.Violet => New(154, 111, 208),
        _ => TextFaint
    };

    /// <summary>
    /// None reads as "No flag"; every other flag shows its enum name unchanged.
    /// </summary>
    public static string NameOf(ColourFlag flag) => flag is ColourFlag.None ? "No flag" : flag.ToString();

    private static IBrush New(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.ToImmutable();
        return brush;
    }
}

using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using SkiaSharp;
using Zenrenor.App.Settings;

namespace Zenrenor.App.Design
{
    /// <summary>
    /// Snap design tokens. Each colour role carries a value for the dark and the light
    /// <see cref="ThemeVariant"/>, and the active <see cref="ThemePalette"/> may replace
    /// that pair with its own, so a view reads the <em>role</em>, never a hex.
    ///
    /// <para>The numeric scales (space, radius, font, control) are the design file's
    /// sizes and do not change between variants.</para>
    ///
    /// <para>Every colour is resolved on each access against <see cref="Variant"/>, so a
    /// variant switch is picked up without a stored value going stale. Brushes are
    /// constructed per access and never cached.</para>
    /// </summary>
    public static class Tokens
    {
        /// <summary>
        /// Pins the variant the roles read, overriding the resolved theme. Null is the
        /// normal state. <see cref="Use"/> sets it app-wide; <see cref="Scoped"/> sets it
        /// and restores the <em>previous</em> pin when disposed.
        /// </summary>
        private static ThemeVariant? _override;

        /// <summary>The focus ring's line thickness.</summary>
        public const double FocusRingThickness = 2;
        /// <summary>The focus ring's standoff from the element it surrounds.</summary>
        public const double FocusRingOffset = 2;
        /// <summary>A manipulation handle's edge.</summary>
        public const double SelectionHandleSize = 8;
        /// <summary>One design-file layout step ("space1").</summary>
        public const double Space1 = 4;
        /// <summary>Two design-file steps ("space2").</summary>
        public const double Space2 = 8;
        /// <summary>Three design-file steps ("space3").</summary>
        public const double Space3 = 12;
        /// <summary>Four design-file steps ("space4").</summary>
        public const double Space4 = 16;
        /// <summary>Five design-file steps ("space5").</summary>
        public const double Space5 = 24;
        /// <summary>Six design-file steps ("space6").</summary>
        public const double Space6 = 32;

        /// <summary>Small element ellipse ("radius.small").</summary>
        public const double RadiusSmall = 4;
        /// <summary>Default control ellipse ("radius.medium").</summary>
        public const double RadiusMedium = 8;
        /// <summary>Large panel and preview ellipse ("radius.large").</summary>
        public const double RadiusLarge = 12;

        /// <summary>Window title type.</summary>
        public const double FontDisplay = 22;
        /// <summary>Page-overview and selected-panel headings.</summary>
        public const double FontHeading = 16;
        /// <summary>Region selector title and other medium UI labels.</summary>
        public const double FontSubheading = 14;
        /// <summary>Primary compact UI body type.</summary>
        public const double FontBody = 13;
        /// <summary>Compact secondary body type.</summary>
        public const double FontSmall = 12;
        /// <summary>Meta labels and short instructional annotations.</summary>
        public const double FontCaption = 11;
        /// <summary>Uppercase rail dividers and zone headings.</summary>
        public const double FontSectionLabel = 11;

        /// <summary>Design-file 32px toolbar and control height.</summary>
        public const double ControlHeight = 32;
        /// <summary>Design-file 40px primary control height.</summary>
        public const double ControlHeightLarge = 40;
        /// <summary>Design-file 36px icon-button height.</summary>
        public const double ToolButton = 36;
        /// <summary>A toolbar icon's edge.</summary>
        public const double IconSize = 18;
        /// <summary>Design-file first-pass narrow left navigation rail width.</summary>
        public const double ToolRailWidth = 56;
        /// <summary>Design-file 344px Properties, Presets, and Tools sidebar width.</summary>
        public const double InspectorWidth = 344;
        /// <summary>76px tool-strip button width.</summary>
        public const double ToolStripButton = 76;
        /// <summary>60px tool-strip button height.</summary>
        public const double ToolStripButtonHeight = 60;
        /// <summary>Tool-strip icon edge.</summary>
        public const double ToolStripIcon = 26;
        /// <summary>16px small icon edge.</summary>
        public const double IconSmall = 16;

        /// <summary>Filmstrip thumbnail size.</summary>
        public const double FilmstripThumb = 88;

        /// <summary>Filmstrip tile edge.</summary>
        public const double FilmstripTile = 176;
        /// <summary>Filmstrip thumbnail height, and the strip's.</summary>
        public const double FilmstripHeight = 120;

        /// <summary>
        /// The variant the colours in this class currently resolve against: the pinned
        /// variant if any, else the application's actual theme variant, else dark.
        /// </summary>
        public static ThemeVariant Variant =>
            _override
            ?? Application.Current?.ActualThemeVariant
            ?? ThemeVariant.Dark;

        /// <summary>
        /// Pins <paramref name="variant"/> for the rest of the process.
        /// </summary>
        public static void Use(ThemeVariant variant) => _override = variant;

        /// <summary>
        /// Pins <paramref name="variant"/> and puts the <em>previous</em> pin back when
        /// the returned handle is disposed.
        /// </summary>
        public static IDisposable Scoped(ThemeVariant variant)
        {
            // Capturing the previous pin before overwriting lets nested scopes unwind correctly
            // when disposed in reverse order: Scoped(Light) inside Scoped(Dark) restores Dark,
            // then null.
            var previous = _override;
            _override = variant;
            return new Restore(previous);
        }

        /// <summary>
        /// The restore writes the captured value back even if another pin was set in between, so
        /// disposing out of order can leave a pin other than the one currently in force.
        /// </summary>
        private sealed class Restore(ThemeVariant? previous) : IDisposable
        {
            private bool _done;

            /// <summary>
            /// Disposal restores the pin, including null, rather than clearing it.
            /// </summary>
            public void Dispose()
            {
                // A second Dispose is a no-op, so disposing twice cannot clobber a pin set after
                // the first dispose.
                if (_done) return;
                _done = true;
                // The field is static and unsynchronised, so pins are expected to be set and
                // restored from one thread.
                _override = previous;
            }
        }

        /// <summary>Whether the Botanical palette is in force.</summary>
        public static bool Botanical => Palette == ThemePalette.Botanical;

        /// <summary>Selects the palette the colour roles read.</summary>
        public static void UsePalette(ThemePalette palette) => Palette = palette;

        /// <summary>
        /// The role table for <paramref name="palette"/>, or null when the palette has none.
        /// </summary>
        public static IReadOnlyDictionary<string, (uint Dark, uint Light)>? Overrides(ThemePalette palette) => palette switch
        {
            ThemePalette.Classic => NavyPalette,
            ThemePalette.Botanical => BotanicalPalette,
            _ => null,
        };

        /// <summary>
        /// Builds a resource dictionary with a <c>Snap.{Role}Brush</c> entry for every role
        /// in <paramref name="overrides"/>, plus the accent colour and the card shadow.
        /// </summary>
        public static ResourceDictionary SchemeResources(
            IReadOnlyDictionary<string, (uint Dark, uint Light)> overrides, string cardShadow, bool light)
        {
            var resources = new ResourceDictionary();
            // Each role becomes a resource key such as "Snap.PageBrush"; the light flag picks one
            // side of the pair once, so these brushes do not follow a later variant switch the way
            // the Pick-based properties do.
            foreach (var (role, (dark, lightValue)) in overrides)
                resources["Snap." + role + "Brush"] = new SolidColorBrush(Color.FromUInt32(light ? lightValue : dark));

            // The indexer throws KeyNotFoundException when the table has no "Accent" entry, so
            // every table passed here must carry that role. Both built-in tables do.
            var accent = overrides["Accent"];
            resources["Snap.AccentColor"] = Color.FromUInt32(light ? accent.Light : accent.Dark);
            // Parsing happens at build time, so a malformed shadow string throws here rather than
            // when the resource is first used.
            resources["Snap.CardShadow"] = BoxShadows.Parse(cardShadow);
            return resources;
        }

        /// <summary>The scheme resources for <paramref name="palette"/>, or null when it has none.</summary>
        public static ResourceDictionary? SchemeResources(ThemePalette palette, bool light)
        {
            // Both a role table and a card shadow must exist for resources to be built; a palette
            // lacking either yields null so the caller keeps its defaults.
            var overrides = Overrides(palette);
            if (overrides is not null)
            {
                // The light flag comes from the caller, not from Variant, so the resources can be
                // built for a variant other than the one in force.
                var cardShadow = SchemeCardShadow(palette, light);
                if (cardShadow is not null)
                    return SchemeResources(overrides, cardShadow, light);
            }
            // Null signals that the palette has no table; callers must not treat it as an empty
            // dictionary.
            return null;
        }

        /// <summary>The Botanical scheme resources.</summary>
        public static ResourceDictionary BotanicalResources(bool light) =>
            SchemeResources(BotanicalPalette, BotanicalCardShadow(light), light);

        /// <summary>
        /// Which arrangement of colours is in force — orthogonal to light/dark, which
        /// decides which of a pair a role reads.
        /// </summary>
        public static ThemePalette Palette { get; private set; } = ThemePalette.Classic;

        /// <summary>The role table used by the Classic palette.</summary>
        public static readonly IReadOnlyDictionary<string, (uint Dark, uint Light)> NavyPalette =
            new Dictionary<string, (uint, uint)>
            {
                // Each entry is (dark, light) as 0xAARRGGBB. Keys must match the Tokens property
                // names, since Pick looks them up by caller name, and "Accent" is required by
                // SchemeResources.
                ["Page"] = (0xFF0B0F1A, 0xFFF4F6F9),
                ["Surface"] = (0xFF151B2B, 0xFFFFFFFF),
                ["SurfaceRaised"] = (0xFF1E2538, 0xFFFFFFFF),
                ["Field"] = (0xFF0E1320, 0xFFEEF2F6),
                ["ControlFill"] = (0xFF1E2538, 0xFFEEF2F6),
                ["ControlFillHover"] = (0xFF2A3349, 0xFFE2E8F0),
                ["Workspace"] = (0xFF222A3D, 0xFFDDE3EC),
                ["Border"] = (0xFF2A3349, 0xFFDCE1E8),
                ["BorderStrong"] = (0xFF3A4560, 0xFFB8C2D0),
                ["Text"] = (0xFFE2E8F0, 0xFF111827),
                ["TextMuted"] = (0xFF94A3B8, 0xFF5B6371),
                ["TextFaint"] = (0xFF8A94A6, 0xFF5F6B80),
                ["Accent"] = (0xFF3D66BD, 0xFF3D66BD),
                ["AccentHover"] = (0xFF4270CC, 0xFF3A5FB3),
                ["AccentPressed"] = (0xFF3458A8, 0xFF2F5299),
                ["AccentSoft"] = (0xFF1E2A4A, 0xFFE3EBF8),
                ["AccentText"] = (0xFF8FC0FD, 0xFF2F5299),
                ["FocusRing"] = (0xFF93C5FD, 0xFF0B1220),
                ["Keep"] = (0xFF3D66BD, 0xFF3D66BD),
                ["DisabledText"] = (0xFF4A5468, 0xFFA0A8B5),
                ["DisabledBorder"] = (0xFF1F2638, 0xFFE2E6EC),
                ["DisabledSurface"] = (0xFF111726, 0xFFF1F3F6),
                ["SurfaceOverlay"] = (0xE6151B2B, 0xF2FFFFFF),
                ["Sidebar"] = (0xFF0F172A, 0xFF0F172A),
                ["SidebarText"] = (0xFFCBD5E1, 0xFFCBD5E1),
                ["SidebarTextActive"] = (0xFFFFFFFF, 0xFFFFFFFF),
                ["SidebarTextFaint"] = (0xFFA0AEC3, 0xFFA0AEC3),
                ["SidebarActive"] = (0xFF1E3A5F, 0xFF1E3A5F),
                ["SidebarHover"] = (0xFF1E293B, 0xFF1E293B),
                ["SidebarFocusRing"] = (0xFF93C5FD, 0xFF93C5FD),
            };

        /// <summary>The role table used by the Botanical palette.</summary>
        public static readonly IReadOnlyDictionary<string, (uint Dark, uint Light)> BotanicalPalette =
            new Dictionary<string, (uint, uint)>
            {
                // Same key contract as the Classic table. This table has no "FocusRing" or "Keep"
                // entry, so those roles fall back to the literal defaults under Botanical.
                ["Page"] = (0xFF0F1A17, 0xFFF6F8F6),
                ["Surface"] = (0xFF15231F, 0xFFFFFFFF),
                ["SurfaceRaised"] = (0xFF1A2A25, 0xFFFFFFFF),
                ["Field"] = (0xFF0C1513, 0xFFF0F4F0),
                ["ControlFill"] = (0xFF1C2E28, 0xFFE9EFDF),
                ["ControlFillHover"] = (0xFF24352F, 0xFFDDE6D2),
                ["Workspace"] = (0xFF27352F, 0xFFDDE3DD),
                ["Border"] = (0xFF24352F, 0xFFE1E7E1),
                ["BorderStrong"] = (0xFF3A4D45, 0xFFB8C6BD),
                ["Text"] = (0xFFE6EEE9, 0xFF243D37),
                ["TextMuted"] = (0xFF9AAEA4, 0xFF62726A),
                ["TextFaint"] = (0xFF8FA399, 0xFF62726A),
                ["Accent"] = (0xFF2F6B54, 0xFF204E3D),
                ["AccentHover"] = (0xFF3A7D63, 0xFF2A5E4A),
                ["AccentPressed"] = (0xFF265A46, 0xFF173D30),
                ["AccentSoft"] = (0xFF1C2E28, 0xFFE9EFDF),
                ["AccentText"] = (0xFFD4EF9B, 0xFF204E3D),
                ["DisabledText"] = (0xFF4F625A, 0xFFA7B5AD),
                ["DisabledBorder"] = (0xFF1F2E29, 0xFFE1E7E1),
                ["DisabledSurface"] = (0xFF13201C, 0xFFF1F4F1),
                ["SurfaceOverlay"] = (0xE615231F, 0xF2FFFFFF),
                ["Sidebar"] = (0xFF123D33, 0xFF123D33),
                ["SidebarText"] = (0xFFC9D6CF, 0xFFC9D6CF),
                ["SidebarTextActive"] = (0xFFFFFFFF, 0xFFFFFFFF),
                ["SidebarTextFaint"] = (0xFF9FB5AA, 0xFF9FB5AA),
                ["SidebarActive"] = (0xFF355A52, 0xFF355A52),
                ["SidebarHover"] = (0x14FFFFFF, 0x14FFFFFF),
                ["SidebarFocusRing"] = (0xFF93C5FD, 0xFF93C5FD),
            };

        /// <summary>
        /// Shorthand used by the shadow properties, so shadows follow the same pin and theme
        /// resolution as the colours.
        /// </summary>
        private static bool _light => Variant == ThemeVariant.Light;

        /// <summary>
        /// A single value, or the active palette's value when it overrides it, keyed by
        /// the calling property's name.
        /// </summary>
        private static Color Pick(uint dark, uint light,
            [System.Runtime.CompilerServices.CallerMemberName] string token = "")
        {
            // The palette table wins over the literal pair passed in, keyed by the calling
            // property's name, so a role property must be named exactly as its table key or the
            // table entry is silently skipped. Roles absent from a table, such as Good or Scrim,
            // keep the literal pair in every palette.
            var paired = Overrides(Palette);
            // TryGetValue rather than the indexer, so a role missing from the table falls back to
            // the defaults instead of throwing.
            if (paired is not null && paired.TryGetValue(token, out var pair))
                (dark, light) = pair;
            // Variant is read again here rather than through _light; both resolve the same pin,
            // then the application theme, then dark.
            return Color.FromUInt32(Variant == ThemeVariant.Light ? light : dark);
        }

        // ------------------------------------------------------------------
        // Backdrops & surfaces
        // ------------------------------------------------------------------

        /// <summary>Canvas / page background behind the app.</summary>
        public static Color Page => Pick(0xFF16181D, 0xFFF4F5F7);

        /// <summary>Panel / grouped-surface colour.</summary>
        public static Color Surface => Pick(0xFF1D2026, 0xFFFFFFFF);

        /// <summary>A surface one step padded in from its panel.</summary>
        public static Color SurfaceRaised => Pick(0xFF262A32, 0xFFFFFFFF);

        /// <summary>Inset field fill behind text inputs and zone displays.</summary>
        public static Color Field => Pick(0xFF12141A, 0xFFF0F1F4);

        /// <summary>Default button plate fill.</summary>
        public static Color ControlFill => Pick(0xFF2A2F38, 0xFFE9EBEF);

        /// <summary>Default button plate hover fill.</summary>
        public static Color ControlFillHover => Pick(0xFF343A45, 0xFFDDE0E6);

        /// <summary>Default button plate text.</summary>
        public static Color ControlFillText => Text;

        /// <summary>Default button plate fill brush.</summary>
        public static IBrush ControlFillBrush => new SolidColorBrush(ControlFill);

        /// <summary>Default button plate hover fill brush.</summary>
        public static IBrush ControlFillHoverBrush => new SolidColorBrush(ControlFillHover);

        /// <summary>Default button plate text brush.</summary>
        public static IBrush ControlFillTextBrush => new SolidColorBrush(ControlFillText);

        /// <summary>Workspace / hero card background.</summary>
        public static Color Workspace => Pick(0xFF2B2E35, 0xFFDDE0E6);

        /// <summary>1px border / divider colour.</summary>
        public static Color Border => Pick(0xFF313640, 0xFFDCDFE5);

        /// <summary>Stronger 1px border where a plate needs emphasis.</summary>
        public static Color BorderStrong => Pick(0xFF454C59, 0xFFB9BEC8);

        // ------------------------------------------------------------------
        // Text
        // ------------------------------------------------------------------

        /// <summary>Primary text.</summary>
        public static Color Text => Pick(0xFFECEEF2, 0xFF1A1D23);

        /// <summary>Secondary / muted text.</summary>
        public static Color TextMuted => Pick(0xFF9BA3B0, 0xFF5B6371);

        /// <summary>Tertiary / faint text — section labels, captions.</summary>
        public static Color TextFaint => Pick(0xFF8A909C, 0xFF667085);

        /// <summary>Text drawn on top of an accent-filled plate.</summary>
        public static Color TextOnAccent => Color.FromUInt32(0xFFFFFFFF);

        // ------------------------------------------------------------------
        // Accent — the one signalling colour family
        // ------------------------------------------------------------------

        /// <summary>The signalling accent: default selection, active tool and step, inline link.</summary>
        public static Color Accent => Pick(0xFFE5484A, 0xFFE5484A);

        /// <summary>Accent, hover plate.</summary>
        public static Color AccentHover => Pick(0xFFF05F60, 0xFFF05F60);

        /// <summary>Accent, pressed / active plate.</summary>
        public static Color AccentPressed => Pick(0xFFC93B3D, 0xFFC93B3D);

        /// <summary>Tinted hover wash behind an accent-adjacent control.</summary>
        public static Color AccentSoft => Pick(0xFF3A2226, 0xFFFCE8E9);

        /// <summary>Accent used as text on the accent-soft wash.</summary>
        public static Color AccentText => Pick(0xFFF58E8B, 0xFFB3242A);

        // ------------------------------------------------------------------
        // Status & semantics
        // ------------------------------------------------------------------

        /// <summary>Success / preset-modified / crisp-edge.</summary>
        public static Color Good => Pick(0xFF3FB950, 0xFF1A7F37);

        /// <summary>Warning / advisory, never blocking.</summary>
        public static Color Warn => Pick(0xFFD29922, 0xFF9A6700);

        /// <summary>Destructive / delete.</summary>
        public static Color Danger => Pick(0xFFF85149, 0xFFCF222E);

        /// <summary>The destructive command's press state.</summary>
        public static Color DangerPressed => Pick(0xFFDC443C, 0xFFB31521);

        /// <summary>The sidebar fill.</summary>
        public static Color Sidebar => Pick(0xFF1D2026, 0xFFFFFFFF);

        /// <summary>Sidebar text and icons, normal.</summary>
        public static Color SidebarText => Pick(0xFF9BA3B0, 0xFF5B6371);

        /// <summary>Sidebar text and icons, active tab.</summary>
        public static Color SidebarTextActive => Pick(0xFFECEEF2, 0xFF1A1D23);

        /// <summary>Quiet sidebar text — structure text that should fade into the rail.</summary>
        public static Color SidebarTextFaint => Pick(0xFF8A909C, 0xFF667085);

        /// <summary>Active tab fill on the sidebar.</summary>
        public static Color SidebarActive => Pick(0xFF3A2226, 0xFFFCE8E9);

        /// <summary>Sidebar tab hover.</summary>
        public static Color SidebarHover => Pick(0x14FFFFFF, 0x0A000000);

        /// <summary>Translucent hover lift over the surface.</summary>
        public static Color Hover => Pick(0x14FFFFFF, 0x0A000000);

        /// <summary>Pressed plate lift over the surface.</summary>
        public static Color Pressed => Pick(0x24FFFFFF, 0x14000000);

        /// <summary>Sidebar tab focus ring.</summary>
        public static Color SidebarFocusRing => Pick(0xFF58A6FF, 0xFF0969DA);

        /// <summary>Keyboard focus ring.</summary>
        public static Color FocusRing => Pick(0xFF58A6FF, 0xFF0969DA);

        /// <summary>Capture Keep accent.</summary>
        public static Color Keep => Pick(0xFF58A6FF, 0xFF0969DA);

        /// <summary>Disabled text.</summary>
        public static Color DisabledText => Pick(0xFF565D6A, 0xFFA8AEB9);

        /// <summary>Disabled 1px border.</summary>
        public static Color DisabledBorder => Pick(0xFF2A2F38, 0xFFE4E7EC);

        /// <summary>Disabled inert fill.</summary>
        public static Color DisabledSurface => Pick(0xFF1A1D23, 0xFFF7F8FA);

        /// <summary>Disabled text brush.</summary>
        public static IBrush DisabledTextBrush => new SolidColorBrush(DisabledText);

        /// <summary>Disabled border brush.</summary>
        public static IBrush DisabledBorderBrush => new SolidColorBrush(DisabledBorder);

        /// <summary>Disabled fill brush.</summary>
        public static IBrush DisabledSurfaceBrush => new SolidColorBrush(DisabledSurface);

        /// <summary>The preview selection handle's edge.</summary>
        public static Color SelectionHandle => Color.FromUInt32(0xFF00D4FF);

        /// <summary>The preview handle's fill.</summary>
        public static Color SelectionHandleFill => Color.FromUInt32(0xFF0B1620);

        /// <summary>The preview capture zone's outer 1px line.</summary>
        public static Color SelectionOutline => Color.FromUInt32(0xFF00D4FF);

        /// <summary>Selection handle brush.</summary>
        public static IBrush SelectionHandleBrush => new SolidColorBrush(SelectionHandle);

        /// <summary>Selection handle fill brush.</summary>
        public static IBrush SelectionHandleFillBrush => new SolidColorBrush(SelectionHandleFill);

        /// <summary>Selection outline brush.</summary>
        public static IBrush SelectionOutlineBrush => new SolidColorBrush(SelectionOutline);

        /// <summary>The selection overlay's accent.</summary>
        public static Color SelectionOverlayAccent => Color.FromUInt32(0xFF2F7DF6);

        /// <summary>Design-file dim wash behind a focus-mode window.</summary>
        public static Color PreviewDimWash => Color.FromUInt32(0xB00B0D12);

        /// <summary>The other screens' slots in the preview.</summary>
        public static readonly Color[] PreviewContentBands =
        [
            Color.FromUInt32(0xFF6B8CC4),
            Color.FromUInt32(0xFFC48C6B),
            Color.FromUInt32(0xFF7FB08A),
        ];

        /// <summary>
        /// The capture-time probe colour — a saturated flat colour rather than a UI
        /// role, so no light counterpart.
        /// </summary>
        public static Color CaptureProbe => Color.FromRgb(0xFF, 0x00, 0xFF);

        /// <summary>Capture probe brush.</summary>
        public static IBrush CaptureProbeBrush => new SolidColorBrush(CaptureProbe);

        /// <summary>Drag hint text.</summary>
        public static Color DragHintText => Color.FromUInt32(0xFFF2F3F5);

        /// <summary>Drag hint backing plate.</summary>
        public static Color DragHintBacking => Color.FromUInt32(0xD81C1F26);

        // ------------------------------------------------------------------
        // Alert chrome
        // ------------------------------------------------------------------

        /// <summary>Alert warning colour — label glyph.</summary>
        public static Color Alert => Pick(0xFFE5484A, 0xFFE5484A);

        /// <summary>Alert brush.</summary>
        public static IBrush AlertBrush => new SolidColorBrush(Alert);

        /// <summary>Dim tint behind modal content.</summary>
        public static Color Scrim => Pick(0x99000000, 0x66000000);

        /// <summary>Scrim brush.</summary>
        public static IBrush ScrimBrush => new SolidColorBrush(Scrim);

        /// <summary>Star glyph tint.</summary>
        public static Color Star => Pick(0xFFF5C242, 0xFFD79A16);

        /// <summary>Star brush.</summary>
        public static IBrush StarBrush => new SolidColorBrush(Star);

        /// <summary>Translucent overlay surface.</summary>
        public static Color SurfaceOverlay => Pick(0xE61B1D22, 0xF2FFFFFF);

        /// <summary>Overlay surface brush.</summary>
        public static IBrush SurfaceOverlayBrush => new SolidColorBrush(SurfaceOverlay);

        // ------------------------------------------------------------------
        // Brushes — constructed on demand, never cached.
        // ------------------------------------------------------------------

        public static IBrush PageBrush => new SolidColorBrush(Page);

        /// <summary>
        /// Each brush below wraps the role resolved at the moment of access, so a stored brush
        /// keeps its colour after a variant or palette switch; read the property again to follow
        /// the change.
        /// </summary>
        public static IBrush SurfaceBrush => new SolidColorBrush(Surface);

        public static IBrush SurfaceRaisedBrush => new SolidColorBrush(SurfaceRaised);

        public static IBrush FieldBrush => new SolidColorBrush(Field);

        public static IBrush WorkspaceBrush => new SolidColorBrush(Workspace);

        public static IBrush BorderBrush => new SolidColorBrush(Border);

        public static IBrush BorderStrongBrush => new SolidColorBrush(BorderStrong);

        public static IBrush TextBrush => new SolidColorBrush(Text);

        public static IBrush TextMutedBrush => new SolidColorBrush(TextMuted);

        public static IBrush TextFaintBrush => new SolidColorBrush(TextFaint);

        public static IBrush AccentBrush => new SolidColorBrush(Accent);

        public static IBrush AccentSoftBrush => new SolidColorBrush(AccentSoft);

        public static IBrush TextOnAccentBrush => new SolidColorBrush(TextOnAccent);

        public static IBrush HoverBrush => new SolidColorBrush(Hover);

        public static IBrush PressedBrush => new SolidColorBrush(Pressed);

        public static IBrush DangerBrush => new SolidColorBrush(Danger);

        public static IBrush DangerPressedBrush => new SolidColorBrush(DangerPressed);

        public static IBrush GoodBrush => new SolidColorBrush(Good);

        public static IBrush WarnBrush => new SolidColorBrush(Warn);

        /// <summary>Skia→Avalonia swatch brush for picker UI — one construction site for the format conversion.</summary>
        public static IBrush SwatchBrush(SKColor colour) =>
            new SolidColorBrush(Color.FromRgb(colour.Red, colour.Green, colour.Blue));

        // ---------------------------------------------------------------------
        // Filmstrip sizes and shadows
        // ---------------------------------------------------------------------

        public enum FilmstripSize
        {
            /// <summary>
            /// Small is also the fallback for any value outside the declared three, since
            /// MetricsFor's default arm maps to the Small constants.
            /// </summary>
            Small,
            Medium,
            Large,
        }

        /// <summary>
        /// Surface is the strip height that holds a tile, so it exceeds Thumb in every size: 120
        /// over 88, 136 over 104, 172 over 136.
        /// </summary>
        public readonly record struct FilmstripMetrics(double Tile, double Thumb, double Surface);

        /// <summary>Filmstrip tile metrics for the resolved size preference.</summary>
        public static FilmstripMetrics MetricsFor(FilmstripSize size) => size switch
        {
            FilmstripSize.Medium => new(208, 104, 136),
            FilmstripSize.Large => new(272, 136, 172),
            _ => new(FilmstripTile, FilmstripThumb, FilmstripHeight),
        };

        public static BoxShadows CardShadow
        {
            get
            {
                // A palette-specific shadow takes precedence; the two-layer defaults below apply
                // only to palettes SchemeCardShadow does not know.
                var scheme = SchemeCardShadow(Palette, _light);
                if (scheme is not null)
                    return BoxShadows.Parse(scheme);
                // Light uses lower alphas than dark, here 0x1A and 0x0F against 0x40 and 0x30, so
                // the shadow stays subtle on a pale page.
                return _light
                    ? BoxShadows.Parse("0 1 3 0 #1A000000, 0 1 2 0 #0F000000")
                    : BoxShadows.Parse("0 1 3 0 #40000000, 0 1 2 0 #30000000");
            }
        }

        /// <summary>The Botanical card shadow definition.</summary>
        public static string BotanicalCardShadow(bool light) =>
            light ? "0 1 2 0 #0A123D33" : "0 1 2 0 #33000000";

        /// <summary>The card shadow definition for <paramref name="palette"/>, or null when it has none.</summary>
        public static string? SchemeCardShadow(ThemePalette palette, bool light) => palette switch
        {
            ThemePalette.Classic => light ? "0 1 2 0 #0F0F172A" : "0 1 2 0 #33000000",
            ThemePalette.Botanical => BotanicalCardShadow(light),
            _ => null,
        };

        /// <summary>
        /// Unlike CardShadow, the popover shadow ignores the palette and varies only by variant;
        /// each access parses a new value.
        /// </summary>
        public static BoxShadows PopoverShadow => _light
            ? BoxShadows.Parse("0 8 24 0 #26000000, 0 2 6 0 #14000000")
            : BoxShadows.Parse("0 8 24 0 #66000000, 0 2 6 0 #40000000");
    }
}

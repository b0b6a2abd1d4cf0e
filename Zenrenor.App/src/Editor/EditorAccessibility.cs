using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Zenrenor.App.Design;

namespace Zenrenor.App.Editor;

/// <summary>
/// Accessibility and accommodation settings for the editor.
/// </summary>
/// <remarks>
/// <b>Reduced motion</b> turns every requested transition length into zero.
/// </remarks>
public static class EditorAccessibility
{
    /// <summary>Whether the person has asked for reduced motion.</summary>
    /// <remarks>
    /// The host supplies it from the operating system.
    /// </remarks>
    public static bool ReducedMotion { get; set; }

    /// <summary>
    /// Returns the duration to use for a transition of the given requested length.
    /// </summary>
    /// <remarks>
    /// Zero when reduced motion is on, so a fade, a slide, or a pulse completes immediately
    /// instead of animating. One place rather than a check at every call site.
    /// </remarks>
    public static TimeSpan Duration(TimeSpan requested) =>
        ReducedMotion ? TimeSpan.Zero : requested;

    /// <summary>
    /// Names a control for a screen reader. An icon-only toolbar button has no text for it to
    /// read, so without this every one of those is announced as an unlabelled button.
    /// </summary>
    /// <remarks>
    /// Also the tooltip: the help text when there is one, otherwise the name, so the hover text
    /// and what a screen reader says cannot diverge.
    /// </remarks>
    public static T Label<T>(this T control, string name, string? help = null) where T : Control
    {
        // The name is always set, so even when help replaces it as the tooltip the screen reader
        // still announces the name.
        AutomationProperties.SetName(control, name);

        if (help is not null)
        {
            AutomationProperties.SetHelpText(control, help);
            ToolTip.SetTip(control, help);
        }
        else
        {
            ToolTip.SetTip(control, name);
        }

        return control;
    }

    /// <summary>
    /// Names a control a screen reader can already read another way, while keeping every other
    /// accessibility role it plays.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <see cref="Label" /> sets the tooltip as well, on purpose: an icon-only button has nothing
    /// on screen to say what it is, so for it the hover text <i>is</i> the hint. A caption beside
    /// the control already says exactly that, and on mouse hover the caption and the tooltip
    /// would state the same thing twice.
    /// </para>
    /// <para>
    /// Name and help text are still set, so the accessibility contract holds.
    /// </para>
    /// </remarks>
    public static T LabelWithoutTooltip<T>(this T control, string name, string? help = null) where T : Control
    {
        AutomationProperties.SetName(control, name);

        if (help is not null)
        {
            AutomationProperties.SetHelpText(control, help);
        }

        // Cleared explicitly so a tooltip left by an earlier Label call on the same control does
        // not remain.
        ToolTip.SetTip(control, null);
        return control;
    }

    /// <summary>
    /// Takes a control out of the accessibility tree while keeping it visible, for a caption
    /// that is merely a second rendering of a label already on the control.
    /// </summary>
    /// <remarks>
    /// Without this, a screen reader announces each of these twice. Focusable is cleared too,
    /// because a text block takes no input and would otherwise pick up focus for nothing.
    /// </remarks>
    public static T Decorative<T>(this T control) where T : Control
    {
        // Raw view hides the caption from the automation tree while it still renders.
        AutomationProperties.SetAccessibilityView(control, AccessibilityView.Raw);
        control.Focusable = false;
        return control;
    }

    /// <summary>
    /// Makes a control reachable with Tab. <b>Always sets the index</b>, so the order between
    /// focusable siblings never depends on how a tie happens to be broken.
    /// </summary>
    public static T TabStop<T>(this T control, int index) where T : Control
    {
        // Clearing the remembered element keeps a containing Once group from returning focus to a
        // stale child instead of following the index.
        KeyboardNavigation.SetTabOnceActiveElement(control, null);
        control.TabIndex = index;
        control.Focusable = true;
        return control;
    }

    /// <summary>
    /// Names a panel and turns on <see cref="KeyboardNavigationMode.Once"/>, so the container takes
    /// a slot in the tab order rather than its children being flattened into one ring.
    /// </summary>
    public static T AsToolbarGroup<T>(this T panel, string name) where T : Control
    {
        KeyboardNavigation.SetTabNavigation(panel, KeyboardNavigationMode.Once);
        AutomationProperties.SetName(panel, name);
        return panel;
    }

    /// <summary>
    /// Every control in the tree that has no accessible name.
    /// </summary>
    /// <remarks>
    /// Checks the element itself, then walks content, panel children, decorator children, and
    /// the controls among an items control's items.
    /// </remarks>
    public static IReadOnlyList<Control> FindUnlabelledControls(Control root)
    {
        ArgumentNullException.ThrowIfNull(root);

        List<Control> unlabelled = [];
        Walk(root, unlabelled);
        return unlabelled;
    }

    private static void Walk(Control control, List<Control> unlabelled)
    {
        if (NeedsName(control))
        {
            string? name = AutomationProperties.GetName(control);
            // A button whose content is a plain string is read by the screen reader from that
            // text, so it counts as labelled without a name.
            if (string.IsNullOrWhiteSpace(name)
                && (control as ContentControl)?.Content is not string)
            {
                unlabelled.Add(control);
            }
        }

        // Content, panel, decorator and items checks are independent, so a control matching
        // several is walked through each route.
        if (control is ContentControl { Content: Control child })
        {
            Walk(child, unlabelled);
        }

        if (control is Panel panel)
        {
            foreach (Control grandchild in panel.Children)
            {
                Walk(grandchild, unlabelled);
            }
        }

        if (control is Decorator { Child: Control wrapped })
        {
            Walk(wrapped, unlabelled);
        }

        if (control is ItemsControl items)
        {
            // Only items that are themselves controls are walked; data items rendered through
            // templates are not inspected.
            foreach (Control item in items.Items.OfType<Control>())
            {
                Walk(item, unlabelled);
            }
        }
    }

    /// <summary>Interactive controls are the ones a screen reader can end up on and announce.</summary>
    private static bool NeedsName(Control control) =>
        control is Button or ComboBox or Slider or TextBox or MenuItem;

    /// <summary>
    /// Colours for chrome that must follow the operating system's high-contrast setting.
    /// </summary>
    /// <remarks>
    /// Black, white and yellow where the system asks for contrast, and otherwise the theme's
    /// design tokens.
    /// </remarks>
    public sealed class Palette
    {
        private readonly bool _highContrast;

        private readonly Color _page;
        private readonly Color _workspace;
        private readonly Color _surface;
        private readonly Color _controlFill;
        private readonly Color _border;
        private readonly Color _text;
        private readonly Color _textMuted;
        private readonly Color _accent;
        private readonly Color _accentSoft;
        private readonly Color _accentText;
        private readonly Color _surfaceRaised;
        private readonly Color _hover;
        private readonly Color _danger;

        /// <summary>The standard dark palette, for a host window that has not yet reported its theme.</summary>
        public static Palette Standard { get; } = new(highContrast: false, light: false);

        /// <summary>Builds a palette reading from the current theme tokens.</summary>
        /// <remarks>
        /// Built from <see cref="Zenrenor.App.Design.Tokens"/> rather than from literal colours, so the editor's
        /// chrome and the settings window cannot drift apart: they are the same table.
        /// </remarks>
        private Palette(bool highContrast, bool light)
        {
            _highContrast = highContrast;
            // Tokens are read inside a scope for the chosen variant, so every colour comes from
            // the same scheme; disposing the scope restores the previous one.
            using (Tokens.Scoped(light ? ThemeVariant.Light : ThemeVariant.Dark))
            {
                _page = Tokens.Page;
                _workspace = Tokens.Workspace;
                _surface = Tokens.Surface;
                _controlFill = Tokens.ControlFill;
                _border = Tokens.Border;
                _text = Tokens.Text;
                _textMuted = Tokens.TextMuted;
                _accent = Tokens.Accent;
                _accentSoft = Tokens.AccentSoft;
                _accentText = Tokens.AccentText;
                _surfaceRaised = Tokens.SurfaceRaised;
                _hover = Tokens.Hover;
                _danger = Tokens.Danger;
            }
        }

        /// <summary>Builds a palette for the editor window, from its own theme variant.</summary>
        /// <remarks>
        /// High contrast comes from the platform's colour values, light or dark from the top
        /// level's actual theme variant. Without a top level the palette is dark and not high
        /// contrast.
        /// </remarks>
        public static Palette For(TopLevel? topLevel) =>
            new(topLevel?.PlatformSettings?.GetColorValues().ContrastPreference == ColorContrastPreference.High,
                topLevel?.ActualThemeVariant == ThemeVariant.Light);

        /// <summary>Whether the system asked for a high-contrast palette.</summary>
        public bool IsHighContrast => _highContrast;

        /// <summary>The window chrome behind and between the panels.</summary>
        public IBrush Chrome => Brush(_highContrast ? Colors.Black : _page);

        /// <summary>The canvas workspace.</summary>
        public IBrush Workspace => Brush(_highContrast ? Colors.Black : _workspace);

        /// <summary>The toolbar and its separators.</summary>
        public IBrush Panel => Brush(_highContrast ? Colors.Black : _surface);

        /// <summary>A control drawn inline rather than on a drawn surface.</summary>
        public IBrush Field => Brush(_highContrast ? Colors.Black : _controlFill);

        /// <summary>Hairlines and control outlines.</summary>
        public IBrush Border => Brush(_highContrast ? Colors.White : _border);

        /// <summary>Primary text straight on the chrome.</summary>
        public IBrush Text => Brush(_highContrast ? Colors.White : _text);

        /// <summary>Text sitting inside a drawn control surface.</summary>
        public IBrush FieldText => Brush(_highContrast ? Colors.White : _text);

        /// <summary>Secondary text, and the enabled state of field labels.</summary>
        public IBrush MutedText => Brush(_highContrast ? Colors.White : _textMuted);

        /// <summary>The primary action, and any selected or active state.</summary>
        public IBrush Accent => Brush(_highContrast ? Colors.Yellow : _accent);

        /// <summary>Content on a filled accent surface.</summary>
        public IBrush OnAccent => Brush(_highContrast ? Colors.Black : Tokens.TextOnAccent);

        /// <summary>Accent as text rather than as a fill, contrast-checked per scheme.</summary>
        public IBrush AccentText => Brush(_highContrast ? Colors.Black : _accentText);

        /// <summary>The behind-window tint under an active control.</summary>
        public IBrush AccentSoft => Brush(_highContrast ? Colors.Yellow : _accentSoft);

        /// <summary>Content that sits above the chrome on its own surface.</summary>
        public IBrush CardBackground => Brush(_highContrast ? Colors.Black : _surfaceRaised);

        /// <summary>Pointer-over action affordances inside drawn controls.</summary>
        public IBrush Hover => Brush(_highContrast ? Colors.Black : _hover);

        /// <summary>
        /// Errors and failure feedback.
        /// </summary>
        /// <remarks>
        /// Yellow in high contrast rather than the usual red, as <see cref="Accent"/> is.
        /// </remarks>
        public IBrush Danger => Brush(_highContrast ? Colors.Yellow : _danger);

        /// <summary>How thick a selected thumbnail's outline is, for its marker shape.</summary>
        /// <remarks>
        /// An outline rather than a fill, because the thumbnail is the screenshot: tinting it
        /// would change what is on screen.
        /// </remarks>
        public double SelectionThickness => _highContrast ? 3 : 1.5;

        /// <summary>
        /// A new brush is made on every property read, so callers get separate instances rather
        /// than a shared one.
        /// </summary>
        private static IBrush Brush(Color colour) => new SolidColorBrush(colour);
    }
}

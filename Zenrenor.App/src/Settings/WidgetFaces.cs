namespace Zenrenor.App.Settings;

/// <summary>
/// The three faces a user can put on the widget, with what each one is called and
/// what it does in words:
///
///   buttons     — the default. Three buttons and a picture behind them.
///   one-shutter — one button takes the picture. What it points at and what
///                 happens next are the user's business, in Settings.
///   strip       — a thin line across the desk that says what is armed and offers
///                 the panel one press away.
/// </summary>
public static class WidgetFaces
{
    /// <summary>
    /// These strings are the stored values; changing one makes a saved setting read as unrecognised
    /// and fall back to buttons.
    /// </summary>
    public const string Buttons = "buttons";
    public const string OneShutter = "one-shutter";
    public const string Strip = "strip";

    /// <summary>All faces, in the order they read.</summary>
    public static readonly IReadOnlyList<string> All = [Buttons, OneShutter, Strip];

    /// <summary>
    /// An unknown or null face is named as buttons, the same fallback Normalise applies.
    /// </summary>
    public static string NameOf(string face) => Normalise(face) switch
    {
        OneShutter => "One shutter",
        Strip => "A small strip",
        _ => "Buttons",
    };

    /// <summary>What the face does, said the way the user reads it — no dots, no mode names.</summary>
    public static string DescriptionOf(string face) => Normalise(face) switch
    {
        OneShutter => "One button takes the picture. What it points at and what happens next are "
                      + "choices you set, so nothing on the widget does the same job twice.",
        Strip => "A thin strip you can leave on screen all day, with what is armed readable at "
                 + "a glance. The full panel is one press away.",
        _ => "Capture straight to your folder, clipboard or editor with dedicated buttons "
             + "beside the shutter.",
    };

    /// <summary>Anything unrecognised is the one that needs no explanation.</summary>
    public static string Normalise(string face)
    {
        // Trim and lower-case first, so " Strip " and "STRIP" both match; null stays null and
        // falls through to buttons.
        var f = face?.Trim().ToLowerInvariant();
        // The null-forgiving mark is sound because f only reaches it after matching one of the two
        // constants.
        return f is OneShutter or Strip ? f! : Buttons;
    }
}

namespace Zenrenor.Core.Documents;

/// <summary>
/// Outlines of the artwork callout shapes, as SVG path data. <see cref="CalloutObject"/> stretches
/// each outline to its rectangle, so only the proportions of the numbers matter.
/// </summary>
public static class BubbleArt
{
    private const string Cloud =
        "M90 35 A9.9 9.9 0 0 1 82.4 49.7 A13.2 13.2 0 0 1 62.4 58.8 A14.8 14.8 0 0 1 37.6 58.8 " +
        "A13.2 13.2 0 0 1 17.6 49.7 A9.9 9.9 0 0 1 10 35 A9.9 9.9 0 0 1 17.6 20.3 A13.2 13.2 0 0 1 37.6 11.2 " +
        "A14.8 14.8 0 0 1 62.4 11.2 A13.2 13.2 0 0 1 82.4 20.3 A9.9 9.9 0 0 1 90 35 Z";

    private const string CloudSpeech =
        "M90 34 A9.9 9.9 0 0 1 82.4 48.7 A13.2 13.2 0 0 1 62.4 57.8 A14.8 14.8 0 0 1 37.6 57.8 L20 88 " +
        "L17.6 48.7 A9.9 9.9 0 0 1 10 34 A9.9 9.9 0 0 1 17.6 19.3 A13.2 13.2 0 0 1 37.6 10.2 " +
        "A14.8 14.8 0 0 1 62.4 10.2 A13.2 13.2 0 0 1 82.4 19.3 A9.9 9.9 0 0 1 90 34 Z";

    private const string TallCloud =
        "M52.8 63 A13.6 13.6 0 0 1 44.1 84 A9.7 9.7 0 0 1 30 92 A9.7 9.7 0 0 1 15.9 84 A13.6 13.6 0 0 1 7.2 63 " +
        "A15.6 15.6 0 0 1 7.2 37 A13.6 13.6 0 0 1 15.9 16 A9.7 9.7 0 0 1 30 8 A9.7 9.7 0 0 1 44.1 16 " +
        "A13.6 13.6 0 0 1 52.8 37 A15.6 15.6 0 0 1 52.8 63 Z";

    /// <summary>A cloud trailing two small circles towards the lower left.</summary>
    private const string Thought = Cloud +
        " M18 76 A6 6 0 1 0 30 76 A6 6 0 1 0 18 76 Z M6 90 A4 4 0 1 0 14 90 A4 4 0 1 0 6 90 Z";

    private const string Shout =
        "M50 0 L58 11.9 L71.7 4 L72.4 17.5 L86 17.1 L82.4 27.5 L96.8 31.5 L86 40 L95.8 48.4 L82.4 52.5 " +
        "L87.9 64.2 L72.4 62.5 L71.7 76 L58 68.1 L50 80 L42 68.1 L28.3 76 L27.6 62.5 L14 62.9 L17.6 52.5 " +
        "L3.2 48.5 L14 40 L4.2 31.6 L17.6 27.5 L12.1 15.8 L27.6 17.5 L28.3 4 L42 11.9 Z";

    private const string Heart =
        "M50 90 C20 70 0 50 0 28 C0 12 12 0 27 0 C38 0 46 6 50 15 C54 6 62 0 73 0 C88 0 100 12 100 28 " +
        "C100 50 80 70 50 90 Z";

    /// <summary>An oval with its pointer drawn in, at the lower left.</summary>
    private const string RoundSpeech =
        "M50 0 C78 0 100 17 100 40 C100 63 78 80 50 80 C44 80 38 79 33 78 L14 100 L20 74 " +
        "C8 67 0 54 0 40 C0 17 22 0 50 0 Z";

    /// <summary>A wide rounded rectangle with its pointer drawn in, at the lower left.</summary>
    private const string WideSpeech =
        "M10 0 H190 Q200 0 200 10 V50 Q200 60 190 60 H60 L35 80 L40 60 H10 Q0 60 0 50 V10 Q0 0 10 0 Z";

    /// <summary>A scalloped edge, like a stitched patch.</summary>
    private const string Stitched =
        "M0 10 a10 10 0 0 1 20 0 a10 10 0 0 1 20 0 a10 10 0 0 1 20 0 a10 10 0 0 1 20 0 a10 10 0 0 1 20 0 " +
        "a10 10 0 0 1 0 20 a10 10 0 0 1 0 20 a10 10 0 0 1 0 20 " +
        "a10 10 0 0 1 -20 0 a10 10 0 0 1 -20 0 a10 10 0 0 1 -20 0 a10 10 0 0 1 -20 0 a10 10 0 0 1 -20 0 " +
        "a10 10 0 0 1 0 -20 a10 10 0 0 1 0 -20 a10 10 0 0 1 0 -20 Z";

    private const string Spiked =
        "M100 35 L93.6 39 L98.3 44.1 L90.7 46.8 L93.3 52.5 L84.9 53.7 L85.4 59.7 L76.8 59.4 L75 65.3 " +
        "L66.8 63.5 L62.9 68.8 L55.7 65.5 L50 70 L44.3 65.5 L37.1 68.8 L33.2 63.5 L25 65.3 L23.2 59.4 " +
        "L14.6 59.7 L15.1 53.7 L6.7 52.5 L9.3 46.8 L1.7 44.1 L6.4 39 L0 35 L6.4 31 L1.7 25.9 L9.3 23.2 " +
        "L6.7 17.5 L15.1 16.3 L14.6 10.3 L23.2 10.6 L25 4.7 L33.2 6.5 L37.1 1.2 L44.3 4.5 L50 0 L55.7 4.5 " +
        "L62.9 1.2 L66.8 6.5 L75 4.7 L76.8 10.6 L85.4 10.3 L84.9 16.3 L93.3 17.5 L90.7 23.2 L98.3 25.9 " +
        "L93.6 31 Z";

    /// <summary>The outline for <paramref name="shape"/>, or null for the shapes drawn in code.</summary>
    public static string? DataFor(CalloutShape shape) => shape switch
    {
        CalloutShape.CloudSpeech => CloudSpeech,
        CalloutShape.TallCloud => TallCloud,
        CalloutShape.Thought => Thought,
        CalloutShape.Shout => Shout,
        CalloutShape.Heart => Heart,
        CalloutShape.RoundSpeech => RoundSpeech,
        CalloutShape.WideSpeech => WideSpeech,
        CalloutShape.Stitched => Stitched,
        CalloutShape.Spiked => Spiked,
        _ => null,
    };

    /// <summary>Whether the artwork carries its own pointer, so the generic tail is not added.</summary>
    public static bool TakesNoGenericTail(CalloutShape shape)
        => shape is CalloutShape.CloudSpeech or CalloutShape.Thought or CalloutShape.RoundSpeech or CalloutShape.WideSpeech;
}

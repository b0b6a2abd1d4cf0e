namespace Zenrenor.App.Recording;

/// <summary>A named GIF scale option for the export dialog.</summary>
/// <param name="Label">The scale's display name.</param>
/// <param name="Value">The scale factor.</param>
internal sealed record GifScale(string Label, double Value)
{
    /// <summary>
    /// The export dialog shows this text as the option's caption, so it returns the label and not
    /// the record's default text.
    /// </summary>
    public override string ToString() => Label;
}

namespace Zenrenor.Core.Recognition;

/// <summary>
/// How a recogniser is asked to read a picture. Each platform reads in the languages its user has,
/// so the default is the only request made today.
/// </summary>
public sealed record TextRecognitionOptions
{
    public static TextRecognitionOptions Default { get; } = new();
}

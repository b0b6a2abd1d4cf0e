namespace Zenrenor.Core.Export;

/// <summary>Where "copy as text" finds the text already recognised in a capture.</summary>
public interface IRecognisedTextSource
{
    /// <summary>The stored text for the file; null when it has not been read yet.</summary>
    string? TextFor(string filePath);
}

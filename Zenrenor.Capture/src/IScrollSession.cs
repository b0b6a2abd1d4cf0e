namespace Zenrenor.Capture;

/// <summary>
/// One scroll target acquired by an <see cref="IScrollDriver"/>, scrolled step by step between captures.
/// </summary>
public interface IScrollSession : IDisposable
{
    /// <summary>Scrolls toward the following content and returns the pixels actually travelled.</summary>
    int ScrollVertical(int requestedPixels);

    /// <summary>Scrolls toward the next column and returns the pixels actually travelled.</summary>
    int ScrollHorizontal(int requestedPixels);

    bool CanScrollHorizontally { get; }

    bool IsAtVerticalEnd { get; }

    bool IsAtHorizontalEnd { get; }

    /// <summary>True when the positions are read back from the target rather than measured from pixels.</summary>
    bool HasDeterministicPosition { get; }

    /// <summary>How far through the content the target is scrolled, or null when it cannot say.</summary>
    double? VerticalPosition { get; }

    /// <summary>How far through the content the target is scrolled, or null when it cannot say.</summary>
    double? HorizontalPosition { get; }

    /// <summary>False when the last returned distance is a guess rather than a clean measurement.</summary>
    bool LastScrollDistanceIsTrusted { get; }

    /// <summary>Scrolls back to where the session began.</summary>
    void RestoreOriginalPosition();
}

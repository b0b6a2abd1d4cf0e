namespace Zenrenor.Core.Library;

/// <summary>
/// A capture's colour flag. Stored as its number, and the number keys pick it directly, so None
/// stays 0 and the six colours stay 1 to 6.
/// </summary>
public enum ColourFlag
{
    None = 0,
    Red = 1,
    Orange = 2,
    Amber = 3,
    Green = 4,
    Blue = 5,
    Violet = 6,
    Yellow = Amber,
}

/// <summary>What came of copying a capture as a duplicate or variant.</summary>
public enum DuplicateOutcome
{
    Copied,
    Failed,
    NotFound,
}

/// <summary>The order a library search returns captures in.</summary>
public enum LibrarySort
{
    Date,
    Name,
    Size,
    Dimensions,
    Application,
    Relevance,
    Collection,
    Captured = Date,
    Bytes = Size,
    Area = Dimensions,
}

/// <summary>Where a capture is in text recognition.</summary>
public enum OcrState
{
    Pending,
    Done,
    Failed,
    Deferred,
    Complete = Done,
}

/// <summary>What came of sending a file to the recycle bin.</summary>
public enum RecycleOutcome
{
    Recycled,
    Quarantined,
    NotFound,
    Failed,
}

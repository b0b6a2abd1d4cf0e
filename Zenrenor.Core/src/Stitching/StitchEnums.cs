namespace Zenrenor.Core.Stitching;

public enum StitchAppendStatus
{
    Appended,
    NoNewContent,
    Refused,
    Rejected,
    Error,
}

public enum EndOfContentReason
{
    NotReached,
    OutputCapReached,
    NoNewContent,
    ReportedEnd,
    ScrollStalled,
    FrameLimitReached,
    /// <summary>
    /// These are aliases: None equals NotReached and StitchRefused equals OutputCapReached, so they
    /// compare equal.
    /// </summary>
    None = NotReached,
    StitchRefused = OutputCapReached,
}

public enum PanoramicStep
{
    Started,
    Appended,
    Unchanged,
    AlreadyCaptured,
    LostTrack,
    Refused,
    Mismatched,
}

public enum SeamConfidence
{
    Origin,
    HashMatch,
    CorrelationMatch,
    Ambiguous,
    MeasuredFallback,
}

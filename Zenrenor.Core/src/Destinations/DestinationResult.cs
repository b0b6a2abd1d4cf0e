namespace Zenrenor.Core.Destinations;

/// <summary>
/// What came of sending a capture somewhere.
///
/// Never an exception across this boundary. A destination can fail for a perfectly good
/// reason, and that has to come back as a sentence the user can act on rather than as
/// the save having "not worked".
/// </summary>
public sealed record DestinationResult
{
    public required bool Success { get; init; }

    public required string Message { get; init; }

    /// <summary>Where the capture is now, once it has been sent.</summary>
    public string? Reference { get; init; }

    /// <summary>
    /// Reference is optional even on success, for destinations with nothing to point back to.
    /// </summary>
    public static DestinationResult Ok(string message, string? reference = null) =>
        new() { Success = true, Message = message, Reference = reference };

    /// <summary>
    /// A failure never carries a Reference.
    /// </summary>
    public static DestinationResult Fail(string message) =>
        new() { Success = false, Message = message };
}

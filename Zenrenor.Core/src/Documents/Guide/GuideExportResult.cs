namespace Zenrenor.Core.Documents.Guide;

/// <summary>
/// The outcome of writing a guide document: the written path and step count on success,
/// or a typed failure and its message.
/// </summary>
public sealed record GuideExportResult
{
    /// <summary>
    /// When false, Failure and Message are set and Path is null.
    /// </summary>
    public required bool Success { get; init; }                 // True when the file was written.

    public string? Path { get; init; }                         // The written file's path on success; null on failure.

    /// <summary>
    /// Zero on failure, because Fail never sets it.
    /// </summary>
    public int StepCount { get; init; }                          // The number of filled steps written.

    /// <summary>
    /// Checking this alone is enough to tell success from failure, since it is null exactly when
    /// Success is true.
    /// </summary>
    public GuideExportFailure? Failure { get; init; }           // The typed failure, null on success.

    public string? Message { get; init; }                        // The failure report, null on success.

    /// <summary>A written document of <paramref name="stepCount"/> steps at <paramref name="path"/>.</summary>
    public static GuideExportResult Ok(string path, int stepCount)
        => new() { Success = true, Path = path, StepCount = stepCount };

    /// <summary>An export that could not write the file, with its reason in <see cref="Message"/>.</summary>
    public static GuideExportResult Fail(GuideExportFailure failure, string message)
        => new() { Success = false, Failure = failure, Message = message };
}

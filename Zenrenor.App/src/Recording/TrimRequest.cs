using System.Text.Json.Serialization;
using Zenrenor.Core.Recording;

namespace Zenrenor.App.Recording;

/// <summary>
/// Everything the trim pass needs to run, captured as one value so an already-queued request
/// keeps the settings it was made with.
/// </summary>
public sealed record TrimRequest
{
    /// <summary>The caller's cancellation signal for this one trim pass.</summary>
    [JsonIgnore]
    public CancellationToken CancellationToken { get; init; }

    /// <summary>The source recording to trim — a snapshot taken when the request was made.</summary>
    public required FinishedRecording Source { get; init; }

    /// <summary>The range to trim to.</summary>
    public required VideoEditPlan Range { get; init; }

    /// <summary>The path the trimmed file is written to.</summary>
    public required string DestinationPath { get; init; }
}

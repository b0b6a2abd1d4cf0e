/*
 * Carries the inputs of one burn-in job: the source recording, its plan, an output path and an
 * optional edit.
 */
using System.Text.Json.Serialization;
using Zenrenor.Core.Recording;

namespace Zenrenor.App.Recording;

public sealed record BurnInRequest
{
    /// <summary>
    /// Left out of any JSON form of the request.
    /// </summary>
    [JsonIgnore]
    public CancellationToken CancellationToken { get; init; }

    public required FinishedRecording Source { get; init; }

    public required BurnInPlan Plan { get; init; }

    public required string DestinationPath { get; init; }

    public VideoEditPlan? Edit { get; init; }
}

/*
 * Carries the inputs of one GIF export: the source recording, an edit plan giving its range, the
 * GIF plan, the looping choice and an output path.
 */
using System.Text.Json.Serialization;
using Zenrenor.Core.Recording;

namespace Zenrenor.App.Recording;

public sealed record GifExportRequest
{
    [JsonIgnore]
    public CancellationToken CancellationToken { get; init; }

    public required FinishedRecording Source { get; init; }

    public required VideoEditPlan Range { get; init; }

    public required GifExportPlan Plan { get; init; }

    public required bool LoopForever { get; init; }

    public required string DestinationPath { get; init; }
}

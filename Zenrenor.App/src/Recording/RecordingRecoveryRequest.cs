/*
 * Names a source file and a destination for one recovery job, with a token left out of JSON.
 */
using System.Text.Json.Serialization;

namespace Zenrenor.App.Recording;

public sealed record RecordingRecoveryRequest
{
    public required string SourcePath { get; init; }

    public required string DestinationPath { get; init; }

    [JsonIgnore]
    public CancellationToken CancellationToken { get; init; }
}

/*
 * Two init-only records describe one recording job and what is reported back while it runs: the
 * request names the capture source, output, audio and webcam choices and a time limit, and the
 * status carries readiness, state, counters, audio levels, loss messages, a webcam frame and the
 * final result.
 */
using Zenrenor.Core.Geometry;
using Zenrenor.Core.Recording;

namespace Zenrenor.Desktop;

internal sealed record RecordingWorkerRequest
{
    public RecordingSourceKind Kind { get; init; }
    public PhysicalRect? Region { get; init; }
    public long Window { get; init; }
    public string? Monitor { get; init; }
    /// <summary>
    /// Required, so an initializer that omits the output does not compile.
    /// </summary>
    public required string Output { get; init; }
    public bool SystemAudio { get; init; }
    public bool Microphone { get; init; }
    public string? MicrophoneId { get; init; }
    public bool Webcam { get; init; }
    public string? WebcamId { get; init; }
    /// <summary>
    /// Stays 60 when the initializer leaves it out.
    /// </summary>
    public int MaxMinutes { get; init; } = 60;
}

internal sealed record RecordingWorkerStatus
{
    public bool Ready { get; init; }
    public RecordingState State { get; init; }
    public int Frames { get; init; }
    public long ElapsedTicks { get; init; }
    public float SystemLevel { get; init; }
    public float MicrophoneLevel { get; init; }
    public string? Warning { get; init; }
    public string? AudioLost { get; init; }
    public WebcamFrame? WebcamFrame { get; init; }
    public string? WebcamLost { get; init; }
    public VideoSinkResult? Result { get; init; }
}

using System.Text.Json;
using SkiaSharp;
using Zenrenor.App.Recording;
using Zenrenor.Capture.Windows.Recording;
using Zenrenor.Core.Recording;

namespace Zenrenor.Desktop;

/// <summary>
/// Writes a recording as short MP4 segments in <c>&lt;output&gt;.recovery</c>, listing each one in
/// <c>completed.json</c> as it closes, and joins them into the output when the recording ends. A
/// recorder that dies loses only the segment it was writing; the rest can be joined later.
/// </summary>
internal sealed class RecoverableRecordingSink(AudioFormat? audio) : IVideoSink, IAudioSink
{
    private const string ListName = "completed.json";
    private static readonly TimeSpan SegmentLength = TimeSpan.FromSeconds(30);

    private readonly object _gate = new();
    private readonly List<string> _completed = new();
    private VideoSinkFormat? _format;
    private string _folder = string.Empty;
    private Mp4SinkWriterRecorder? _segment;
    private string _segmentName = string.Empty;
    private TimeSpan _segmentStart;

    public AudioFormat AudioFormat => audio ?? AudioFormat.Default;

    /// <summary>The format is fixed at construction; every segment is written with it.</summary>
    public void EnableAudio(AudioFormat format) => audio = format;

    public void Start(VideoSinkFormat format)
    {
        lock (_gate)
        {
            _format = format;
            _folder = format.OutputPath + ".recovery";
            Directory.CreateDirectory(_folder);
            OpenSegment(TimeSpan.Zero);
        }
    }

    public void WriteFrame(SKBitmap frame, TimeSpan timestamp)
    {
        lock (_gate)
        {
            // Frames before Start or after Dispose are ignored.
            if (_segment is null) return;
            // A segment is cut at the first frame 30 s or more past its start, and the next
            // segment starts at that frame. Every segment's first frame is therefore written at
            // zero.
            if (timestamp - _segmentStart >= SegmentLength)
            {
                CloseSegment();
                OpenSegment(timestamp);
            }
            _segment!.WriteFrame(frame, timestamp - _segmentStart);
        }
    }

    public void WriteAudioChunk(byte[] pcm, TimeSpan timestamp)
    {
        lock (_gate)
        {
            // Sound stamped before the current segment began, such as a chunk arriving just after
            // a cut, goes at the segment's start rather than at a negative time.
            var at = timestamp - _segmentStart;
            _segment?.WriteAudioChunk(pcm, at < TimeSpan.Zero ? TimeSpan.Zero : at);
        }
    }

    /// <summary>
    /// Closes the last segment and joins them all into the output. The segments are removed only
    /// once the output is whole; otherwise they stay for recovery.
    /// </summary>
    public VideoSinkResult Finish()
    {
        lock (_gate)
        {
            // Finish before Start has no folder to join.
            if (_format is null) return VideoSinkResult.Fail("The recording was never started.");
            CloseSegment();
            // Joining here cannot be cancelled.
            var result = Join(_folder, _format.OutputPath, CancellationToken.None);
            if (result.Success)
            {
                try
                {
                    RecordingRecoveryFiles.Delete(_format.OutputPath);
                }
                catch (IOException ex)
                {
                    CrashLog.Write("The joined recording's segments could not be removed", ex, _format.OutputPath);
                }
            }
            return result;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // The open segment is dropped without being finished, so it never reaches the list.
            _segment?.Dispose();
            _segment = null;
        }
    }

    /// <summary>Joins the completed segments beside an interrupted recording into a new file.</summary>
    internal static VideoSinkResult Recover(RecordingRecoveryRequest request) =>
        Join(request.SourcePath + ".recovery", request.DestinationPath, request.CancellationToken);

    private void OpenSegment(TimeSpan start)
    {
        // Ticks padded to 16 digits make the names sort in start order. A segment starting at 30 s
        // is segment-0000000300000000.mp4.
        _segmentName = $"segment-{start.Ticks:D16}.mp4";
        var segment = new Mp4SinkWriterRecorder();
        if (audio is { } format) segment.EnableAudio(format);
        segment.Start(_format! with { OutputPath = Path.Combine(_folder, _segmentName) });
        _segment = segment;
        _segmentStart = start;
    }

    private void CloseSegment()
    {
        if (_segment is null) return;
        var finished = _segment.Finish();
        _segment.Dispose();
        _segment = null;
        // A segment that failed to finish is left out of the list, so joining skips it.
        if (!finished.Success) return;
        _completed.Add(_segmentName);
        // Rewritten whole after every segment, so a reader never sees a half-written list.
        var list = Path.Combine(_folder, ListName);
        // The list keeps the size and frame rate because recovery has only the folder to go on.
        File.WriteAllText(list + ".tmp", JsonSerializer.Serialize(new SegmentList(_completed, _format!.Width, _format.Height, _format.FramesPerSecond)));
        File.Move(list + ".tmp", list, overwrite: true);
    }

    private static VideoSinkResult Join(string folder, string destination, CancellationToken cancellationToken)
    {
        var listPath = Path.Combine(folder, ListName);
        if (!File.Exists(listPath)) return VideoSinkResult.Fail("No completed footage was found for this recording.");
        var list = JsonSerializer.Deserialize<SegmentList>(File.ReadAllText(listPath));
        if (list is null || list.Segments.Count == 0) return VideoSinkResult.Fail("No completed footage was found for this recording.");

        var withAudio = false;
        using var output = new Mp4SinkWriterRecorder();
        var offset = TimeSpan.Zero;
        var started = false;
        foreach (var name in list.Segments)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only the file name of each entry is used, so every segment is read from this folder.
            using var source = Mp4SourceReaderDecoder.Open(Path.Combine(folder, Path.GetFileName(name)), list.Width, list.Height, decodeAudio: true);
            // The first segment fixes the output's audio format. Later segments' sound is written
            // only if the first one had sound.
            if (!started)
            {
                if (source.HasAudio && source.TryGetAudioFormat(out var channels, out var rate, out var bits))
                {
                    output.EnableAudio(new AudioFormat { Channels = channels, SampleRate = rate, BitsPerSample = bits });
                    withAudio = true;
                }
                output.Start(new VideoSinkFormat
                {
                    OutputPath = destination,
                    Width = list.Width,
                    Height = list.Height,
                    FramesPerSecond = list.FramesPerSecond,
                    RealTime = false,
                });
                started = true;
            }

            var last = TimeSpan.Zero;
            // A sample read past the current frame waits here for the next frame. Sound after a
            // segment's last frame is not written.
            byte[]? pending = null;
            var pendingAt = TimeSpan.Zero;
            while (source.TryReadNextFrame(out var frame, out var at))
            {
                using (frame) output.WriteFrame(frame, offset + at);
                last = at;
                // The segment's sound up to this frame goes in beside it.
                while (withAudio && (pending is not null || source.TryReadNextAudioSample(out pending, out pendingAt)) && pendingAt <= at)
                {
                    output.WriteAudioChunk(pending!, offset + pendingAt);
                    pending = null;
                }
                cancellationToken.ThrowIfCancellationRequested();
            }
            // The next segment begins one frame interval after this one's last frame. At 30 fps, a
            // last frame at 29.967 s moves the offset by 30.000 s. Max keeps a zero rate from
            // dividing by zero.
            offset += last + TimeSpan.FromSeconds(1.0 / Math.Max(1, list.FramesPerSecond));
        }

        var result = output.Finish();
        // The recorder's result is restamped with the destination and the list's size and rate.
        return result with { OutputPath = destination, Width = list.Width, Height = list.Height, FramesPerSecond = list.FramesPerSecond };
    }

    private sealed record SegmentList(List<string> Segments, int Width, int Height, int FramesPerSecond);
}

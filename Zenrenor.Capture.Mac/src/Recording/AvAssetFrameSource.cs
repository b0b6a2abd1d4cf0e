using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SkiaSharp;
using Zenrenor.Capture.Mac.Native;

namespace Zenrenor.Capture.Mac.Recording;

/// <summary>What <see cref="AvAssetProbe"/> read from a movie's header.</summary>
public sealed record AvAssetFacts(bool Readable, int Width, int Height)
{
    /// <summary>
    /// One shared instance is returned for every failure.
    /// </summary>
    internal static AvAssetFacts Unreadable { get; } = new(false, 0, 0);
}

/// <summary>A movie's video size from its header alone, without decoding a frame.</summary>
[SupportedOSPlatform("macos")]
public static class AvAssetProbe
{
    public static AvAssetFacts Read(string path)
    {
        if (!File.Exists(path) || !AVFoundation.Available) return AvAssetFacts.Unreadable;
        return ObjC.InPool(() =>
        {
            // The asset and track are autoreleased and used only inside this pool, so neither is
            // retained.
            var asset = AvAssetFrameSource.Asset(path);
            var track = AvAssetFrameSource.FirstTrack(asset, AVFoundation.MediaTypeVideo);
            if (track == 0) return AvAssetFacts.Unreadable;
            var size = ObjC.SendReturnSize(track, ObjC.Sel("naturalSize"));
            // naturalSize is fractional, so it is rounded. For example, 1919.6 becomes 1920.
            return new AvAssetFacts(true, (int)Math.Round(size.Width), (int)Math.Round(size.Height));
        });
    }
}

/// <summary>
/// Decodes a movie through AVAssetReader: BGRA frames from the first video track, and 16-bit PCM
/// from the first audio track through a second reader of its own, so either can be read without
/// waiting on the other.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed unsafe class AvAssetFrameSource : IVideoFrameSource, IAudioFrameSource
{
    private readonly TimeSpan _start;
    private nint _asset;
    private nint _reader;
    private nint _output;
    private nint _audioTrack;
    private nint _audioReader;
    private nint _audioOutput;
    private bool _audioFailed;
    private int _audioChannels;
    private int _audioSampleRate;

    private AvAssetFrameSource(TimeSpan start) => _start = start;

    /// <summary>The movie opened for reading from <paramref name="at"/>; null when it cannot be read.</summary>
    public static AvAssetFrameSource? Open(string path, TimeSpan at = default)
    {
        if (!File.Exists(path) || !AVFoundation.Available) return null;
        // A negative start is clamped to zero.
        var source = new AvAssetFrameSource(at > TimeSpan.Zero ? at : TimeSpan.Zero);
        // Only these two exception types mean the movie cannot be read. Any other exception
        // propagates after the finally-free path.
        try
        {
            if (ObjC.InPool(() => source.OpenVideo(path))) return source;
        }
        catch (Exception ex) when (ex is InvalidOperationException or EntryPointNotFoundException)
        {
        }
        // Releases whatever OpenVideo retained before it failed.
        source.Dispose();
        return null;
    }

    public SKSizeI FrameSize { get; private set; }

    /// <summary>
    /// The audio track is retained when the source opens, but its reader is only created on first
    /// use.
    /// </summary>
    public bool HasAudio => _audioTrack != 0;

    /// <summary>An autoreleased AVURLAsset for a file.</summary>
    internal static nint Asset(string path)
        => ObjC.Send(ObjC.Class("AVURLAsset"), ObjC.Sel("URLAssetWithURL:options:"), Foundation.FileUrl(path), 0);

    internal static nint FirstTrack(nint asset, nint mediaType)
    {
        if (asset == 0) return 0;
        var tracks = ObjC.Send(asset, ObjC.Sel("tracksWithMediaType:"), mediaType);
        // Only the first of several tracks is ever used.
        return Foundation.Count(tracks) > 0 ? Foundation.At(tracks, 0) : 0;
    }

    private bool OpenVideo(string path)
    {
        // Asset returns an autoreleased object, and the readers need it after this pool drains.
        _asset = Foundation.Retain(Asset(path));
        var track = FirstTrack(_asset, AVFoundation.MediaTypeVideo);
        if (track == 0) return false;
        var size = ObjC.SendReturnSize(track, ObjC.Sel("naturalSize"));
        FrameSize = new SKSizeI((int)Math.Round(size.Width), (int)Math.Round(size.Height));
        // With no audio track, FirstTrack gives 0 and Retain leaves it at 0, so HasAudio is false.
        _audioTrack = Foundation.Retain(FirstTrack(_asset, AVFoundation.MediaTypeAudio));

        // The decoder is asked for 32-bit BGRA, which is the layout CopyBgra expects.
        var settings = Foundation.Dictionary((CoreVideo.PixelFormatTypeKey, Foundation.Number((long)CoreVideo.PixelFormat32Bgra)));
        (_reader, _output) = Reader(track, settings);
        return _reader != 0;
    }

    /// <summary>A started reader (+1) and its output (+1) for one track, from the start time on.</summary>
    private (nint Reader, nint Output) Reader(nint track, nint settings)
    {
        nint error = 0;
        // alloc/init already returns +1, so unlike the output this needs no extra retain.
        var reader = ObjC.Send(ObjC.Send(ObjC.Class("AVAssetReader"), ObjC.Sel("alloc")), ObjC.Sel("initWithAsset:error:"), _asset, (nint)(&error));
        if (reader == 0) return (0, 0);
        var output = Foundation.Retain(ObjC.Send(ObjC.Class("AVAssetReaderTrackOutput"),
            ObjC.Sel("assetReaderTrackOutputWithTrack:outputSettings:"), track, settings));
        if (output == 0 || !ObjC.SendBool1(reader, ObjC.Sel("canAddOutput:"), output))
        {
            Foundation.Release(output);
            Foundation.Release(reader);
            return (0, 0);
        }
        // Avoids a copy per sample. Samples are only read and their bytes are copied out before
        // release.
        ObjC.SendSetBool(output, ObjC.Sel("setAlwaysCopiesSampleData:"), false);
        ObjC.Send(reader, ObjC.Sel("addOutput:"), output);
        // The time range must be set before startReading.
        if (_start > TimeSpan.Zero)
            ObjC.SendSetTimeRange(reader, ObjC.Sel("setTimeRange:"), CMTimeRange.From(_start));
        if (!ObjC.SendBool(reader, ObjC.Sel("startReading")))
        {
            Foundation.Release(output);
            Foundation.Release(reader);
            return (0, 0);
        }
        return (reader, output);
    }

    public bool TryReadNextFrame(out SKBitmap frame, out TimeSpan timestamp)
    {
        frame = null!;
        timestamp = TimeSpan.Zero;
        if (_output == 0) return false;

        var (bitmap, at) = ObjC.InPool(() =>
        {
            // Buffers without a picture (markers, empty edits) are passed over.
            while (true)
            {
                // A copy call returns +1, so the finally releases the sample even when the loop
                // continues.
                var sample = ObjC.Send(_output, ObjC.Sel("copyNextSampleBuffer"));
                if (sample == 0) return ((SKBitmap?)null, (TimeSpan?)null);
                try
                {
                    var image = CoreMedia.CMSampleBufferGetImageBuffer(sample);
                    if (image == IntPtr.Zero) continue;
                    var pixels = CoreVideo.CopyBgra(image, out var width, out var height);
                    var seconds = CoreMedia.CMSampleBufferGetPresentationTimeStamp(sample).Seconds ?? 0;
                    return (pixels is null ? null : ToBitmap(pixels, width, height), TimeSpan.FromSeconds(seconds));
                }
                finally
                {
                    CoreFoundation.CFRelease(sample);
                }
            }
        });

        // The end of the stream is detected by the missing timestamp.
        if (at is not { } found) return false;
        frame = bitmap!;
        timestamp = found;
        return true;
    }

    public bool TryGetAudioFormat(out int channels, out int sampleRate, out int bitsPerSample)
    {
        // Always 16, because the audio reader asks for 16-bit PCM.
        bitsPerSample = 16;
        var known = EnsureAudioReader();
        channels = _audioChannels;
        sampleRate = _audioSampleRate;
        return known;
    }

    public bool TryReadNextAudioSample(out byte[] pcm, out TimeSpan timestamp)
    {
        pcm = [];
        timestamp = TimeSpan.Zero;
        if (!EnsureAudioReader()) return false;

        var (bytes, at) = ObjC.InPool(() =>
        {
            while (true)
            {
                var sample = ObjC.Send(_audioOutput, ObjC.Sel("copyNextSampleBuffer"));
                if (sample == 0) return ((byte[]?)null, TimeSpan.Zero);
                try
                {
                    var data = CoreMedia.DataBytes(sample);
                    // Empty or unreadable buffers are skipped rather than ending the stream.
                    if (data is not { Length: > 0 }) continue;
                    return (data, TimeSpan.FromSeconds(CoreMedia.CMSampleBufferGetPresentationTimeStamp(sample).Seconds ?? 0));
                }
                finally
                {
                    CoreFoundation.CFRelease(sample);
                }
            }
        });
        if (bytes is null) return false;
        pcm = bytes;
        timestamp = at;
        return true;
    }

    /// <summary>Opens the audio reader on first use, as interleaved 16-bit PCM at the track's own rate and channel count.</summary>
    private bool EnsureAudioReader()
    {
        // Once open, the reader is reused. After a failure, _audioFailed stops any further
        // attempts.
        if (_audioOutput != 0) return true;
        if (_audioTrack == 0 || _audioFailed || _asset == 0) return false;
        _audioFailed = !ObjC.InPool(() =>
        {
            var descriptions = ObjC.Send(_audioTrack, ObjC.Sel("formatDescriptions"));
            if (Foundation.Count(descriptions) == 0) return false;
            var description = CoreMedia.CMAudioFormatDescriptionGetStreamBasicDescription(Foundation.At(descriptions, 0));
            // A zero rate or zero channel count makes the track's first format description
            // unusable.
            if (description is null || description->SampleRate <= 0 || description->ChannelsPerFrame == 0) return false;
            // For example, 44100.0 becomes 44100.
            _audioSampleRate = (int)Math.Round(description->SampleRate);
            // Capped at two channels, so a 6-channel track is requested as stereo.
            _audioChannels = (int)Math.Min(description->ChannelsPerFrame, 2u);

            var settings = Foundation.Dictionary(
                (AVFoundation.Constant("AVFormatIDKey"), Foundation.Number((long)AudioStreamBasicDescription.LinearPcm)),
                (AVFoundation.Constant("AVSampleRateKey"), Foundation.Number((double)_audioSampleRate)),
                (AVFoundation.Constant("AVNumberOfChannelsKey"), Foundation.Number((long)_audioChannels)),
                (AVFoundation.Constant("AVLinearPCMBitDepthKey"), Foundation.Number(16L)),
                (AVFoundation.Constant("AVLinearPCMIsFloatKey"), Foundation.Number(false)),
                (AVFoundation.Constant("AVLinearPCMIsNonInterleaved"), Foundation.Number(false)),
                (AVFoundation.Constant("AVLinearPCMIsBigEndianKey"), Foundation.Number(false)));
            (_audioReader, _audioOutput) = Reader(_audioTrack, settings);
            return _audioOutput != 0;
        });
        return !_audioFailed;
    }

    private static SKBitmap ToBitmap(byte[] pixels, int width, int height)
    {
        // Decoded video is opaque, so the BGRA bytes are already premultiplied.
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        var rowBytes = width * 4;
        var target = bitmap.GetPixels();
        // Copied row by row because the bitmap's RowBytes may be larger than width × 4.
        for (int row = 0; row < height; row++)
            Marshal.Copy(pixels, row * rowBytes, target + row * bitmap.RowBytes, rowBytes);
        bitmap.NotifyPixelsChanged();
        return bitmap;
    }

    public void Dispose()
    {
        // Reading is cancelled before release. The asset is released last, after everything made
        // from it.
        foreach (var reader in new[] { _reader, _audioReader })
            if (reader != 0) ObjC.Send(reader, ObjC.Sel("cancelReading"));
        Foundation.Release(_output);
        Foundation.Release(_reader);
        Foundation.Release(_audioOutput);
        Foundation.Release(_audioReader);
        Foundation.Release(_audioTrack);
        Foundation.Release(_asset);
        // Zeroed so a second Dispose releases nothing and reads return false.
        _output = _reader = _audioOutput = _audioReader = _audioTrack = _asset = 0;
    }
}

/*
 * Decodes a video file through a Media Foundation source reader into SkiaSharp bitmaps and,
 * optionally, into raw PCM audio chunks. Open enters a COM apartment, starts Media Foundation and
 * creates the reader. It leaves only the first video stream selected, plus the first audio stream
 * when asked, and requests RGB32 and PCM output types. Each read then pulls one sample
 * synchronously and copies its locked buffer into managed memory. An instance owns its apartment,
 * its Media Foundation startup and its reader until Dispose. The static helpers each run their own
 * short-lived session.
 */
using System.Runtime.InteropServices;
using Zenrenor.Capture.Windows.Backends;
using Zenrenor.Capture.Windows.Recording.Interop;
using SkiaSharp;

namespace Zenrenor.Capture.Windows.Recording;

public sealed class Mp4SourceReaderDecoder : IDisposable , IVideoFrameSource , IAudioFrameSource
{
    /// <summary>
    /// The cap is compared in long arithmetic, so width*height cannot overflow int. For example,
    /// 30000x20000 is exactly 600,000,000 and passes, while 30000x20001 fails.
    /// </summary>
    internal const long MaxFramePixels = 600_000_000;

    /// <summary>
    /// These flags record how far OpenCore got, so Dispose undoes only what was actually acquired,
    /// even after a partial open.
    /// </summary>
    private ComApartment? _apartment;
    private bool _mfStarted;
    private IMFSourceReader? _reader;
    private bool _disposed;

    /// <summary>
    /// On end of stream the public method hands back an empty array, but this interface path yields
    /// null instead.
    /// </summary>
    bool IAudioFrameSource.TryReadNextAudioSample(out byte[] pcm , out TimeSpan timestamp)
    {
        var result = TryReadNextAudioSample( out var value , out timestamp );
        pcm = result ? value : null!;
        return result;
    }

    SKSizeI IVideoFrameSource.FrameSize => new( Width , Height );

    bool IVideoFrameSource.TryReadNextFrame( out SKBitmap frame , out TimeSpan timestamp )
    {
        var result = TryReadNextFrame( out var f , out timestamp );
        frame = result ? f : null!;
        return result;
    }

    internal static bool IsWithinFrameSizeLimit ( int width , int height )
        => width > 0 && height > 0 && (long)width * height <= MaxFramePixels;

    /// <summary>
    /// Only Open constructs instances, so every decoder seen by callers has been through OpenCore.
    /// </summary>
    private Mp4SourceReaderDecoder ( int width , int height )
    {
        Width = width;
        Height = height;
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>
    /// Becomes true only after the audio stream is selected and its PCM output type is accepted.
    /// </summary>
    public bool HasAudio { get; private set; }

    /// <summary>
    /// Opens <paramref name="path"/> for RGB32 frame decoding. Throws a
    /// COMException when Media Foundation cannot open the container or
    /// configure the RGB32 output type.
    /// </summary>
    public static Mp4SourceReaderDecoder Open ( string path , int width , int height , bool decodeAudio = false )
    {
        if ( width <= 0 || height <= 0 )
            throw new ArgumentOutOfRangeException( nameof( width ) , "Width and height must be positive." );

        // If OpenCore throws partway, Dispose releases whatever it had set up (reader, Media
        // Foundation startup, apartment) before the exception is rethrown.
        var decoder = new Mp4SourceReaderDecoder( width , height );
        try
        {
            decoder.OpenCore( path , decodeAudio );
            return decoder;
        }
        catch
        {
            decoder.Dispose();
            throw;
        }
    }

    private void OpenCore ( string path , bool decodeAudio )
    {
        _apartment = ComApartment.Enter();
        MF.Check( MF.MFStartup() , "MFStartup" );
        _mfStarted = true;

        // Disable the reader's own video processor so the RGB32 type
        // below forces the decoder to do color conversion itself.
        IMFAttributes? attrs;
        // The attribute store is sized for the single attribute set below.
        MF.Check( MF.MFCreateAttributes( out attrs , 1 ) , "MFCreateAttributes" );
        try
        {
            var videoProcessing = MF.MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING;
            MF.Check(
                attrs ! .SetUINT32( in videoProcessing , 1 ) ,
                "MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING" );

            MF.Check(
                MF.MFCreateSourceReaderFromURL( path , attrs , out var reader ) ,
                "MFCreateSourceReaderFromURL" );
            _reader = reader;
        }
        finally
        {
            // The attributes are released in finally, whether or not reader creation succeeded.
            Marshal.ReleaseComObject( attrs! );
        }

        // Deselecting every stream first leaves exactly one video stream delivering samples. The
        // audio stream is added later only when requested.
        MF.Check( _reader! .SetStreamSelection( MF.MF_SOURCE_READER_ALL_STREAMS , false ) , "SetStreamSelection(all, off)" );
        MF.Check( _reader! .SetStreamSelection( MF.MF_SOURCE_READER_FIRST_VIDEO_STREAM , true ) , "SetStreamSelection(video, on)" );

        // The partial type carries only a major type and a subtype. The Width and Height passed to
        // Open are not set on it; they are used only when copying buffers.
        MF.Check( MF.MFCreateMediaType( out var outputType ) , "MFCreateMediaType(decode)" );
        try
        {
            var major = MF.MF_MT_MAJOR_TYPE;
            MF.Check( outputType! .SetGUID( in major , MF.MFMediaType_Video ) , "decode MF_MT_MAJOR_TYPE" );

            var subtype = MF.MF_MT_SUBTYPE;
            MF.Check( outputType.SetGUID( in subtype , MF.MFVideoFormat_RGB32 ) , "decode MF_MT_SUBTYPE" );

            MF.Check(
                _reader! .SetCurrentMediaType( MF.MF_SOURCE_READER_FIRST_VIDEO_STREAM , nint.Zero , outputType ) ,
                "SetCurrentMediaType" );
        }
        finally
        {
            Marshal.ReleaseComObject( outputType! );
        }

        if ( ! decodeAudio )
            return;

        // Any COMException from audio selection or type negotiation is absorbed below, leaving
        // HasAudio false.
        try
        {
            MF.Check( _reader! .SetStreamSelection( MF.MF_SOURCE_READER_FIRST_AUDIO_STREAM , true ) , "SetStreamSelection(audio, on)" );

            MF.Check( MF.MFCreateMediaType( out var audioType ) , "MFCreateMediaType(audio decode)" );
            try
            {
                var audioMajor = MF.MF_MT_MAJOR_TYPE;
                MF.Check( audioType! .SetGUID( in audioMajor , MF.MFMediaType_Audio ) , "decode audio MF_MT_MAJOR_TYPE" );

                var audioSubtype = MF.MF_MT_SUBTYPE;
                MF.Check( audioType.SetGUID( in audioSubtype , MF.MFAudioFormat_PCM ) , "decode audio MF_MT_SUBTYPE" );

                MF.Check(
                    _reader.SetCurrentMediaType( MF.MF_SOURCE_READER_FIRST_AUDIO_STREAM , nint.Zero , audioType ) ,
                    "SetCurrentMediaType(audio)" );
                HasAudio = true;
            }
            finally
            {
                Marshal.ReleaseComObject( audioType! );
            }
        }
        catch ( COMException )
        {
            // The container opened, but it has no usable audio stream.
            // The decoder stays usable for video alone.
            HasAudio = false;
        }
    }

    /// <summary>
    /// The out values are zeroed first, so a disposed or audio-less decoder still reports zeros.
    /// For example, stereo 48 kHz 16-bit PCM yields 2, 48000, 16 and true. A zero field still
    /// returns false, but the values read are left in the outs.
    /// </summary>
    public bool TryGetAudioFormat ( out int channels , out int sampleRate , out int bitsPerSample )
    {
        channels = sampleRate = bitsPerSample = 0;
        ObjectDisposedException.ThrowIf( _disposed , this );

        if ( _reader is null || !HasAudio )
            return false;

        MF.Check(
            _reader.GetCurrentMediaType( MF.MF_SOURCE_READER_FIRST_AUDIO_STREAM , out var type ) ,
            "GetCurrentMediaType(audio)" );
        if ( type is null )
            return false;

        try
        {
            var channelCountKey = MF.MF_MT_AUDIO_NUM_CHANNELS;
            // A negative HRESULT means the attribute is missing, which is reported as false
            // instead of thrown.
            if ( type.GetUINT32( in channelCountKey , out var c ) < 0 )
                return false;

            var sampleRateKey = MF.MF_MT_AUDIO_SAMPLES_PER_SECOND;
            if ( type.GetUINT32( in sampleRateKey , out var r ) < 0 )
                return false;

            var bitsKey = MF.MF_MT_AUDIO_BITS_PER_SAMPLE;
            if ( type.GetUINT32( in bitsKey , out var bits ) < 0 )
                return false;

            channels = (int)c;
            sampleRate = (int)r;
            bitsPerSample = (int)bits;
            return channels > 0 && sampleRate > 0 && bitsPerSample > 0;
        }
        finally
        {
            Marshal.ReleaseComObject( type );
        }
    }

    /// <summary>
    /// Positions the decoder near <paramref name="position"/>. Media
    /// Foundation keeps the position on a key-frame boundary, so the
    /// next <see cref="TryReadNextFrame"/> begins at or before
    /// <paramref name="position"/>. Returns false if the seek fails.
    /// </summary>
    public bool TrySeekTo ( TimeSpan position )
    {
        ObjectDisposedException.ThrowIf( _disposed , this );
        if ( _reader is null )
            throw new InvalidOperationException( "The decoder failed to open." );

        // Negative positions are clamped to the start of the stream.
        var clamped = position < TimeSpan.Zero ? TimeSpan.Zero : position;
        // An empty time-format GUID selects 100-nanosecond units. These match TimeSpan ticks, so
        // 1.5 s passes through as 15,000,000.
        var timeFormatNone = Guid.Empty;
        var value = PropVariant.FromHundredNanoseconds( clamped.Ticks );
        // Any non-negative HRESULT counts as success.
        return _reader.SetCurrentPosition( ref timeFormatNone , ref value ) >= 0;
    }

    /// <summary>
    /// Decodes the next frame from the container. Returns false at
    /// end of stream. Throws a COMException on a decode failure.
    /// </summary>
    public bool TryReadNextFrame ( out SKBitmap frame , out TimeSpan timestamp )
    {
        ObjectDisposedException.ThrowIf( _disposed , this );
        if ( _reader is null )
            throw new InvalidOperationException( "The decoder failed to open." );

        // Flags 0 makes this a blocking read of the next video sample; the index of the stream
        // that delivered it is discarded.
        MF.Check(
            _reader.ReadSample(
                MF.MF_SOURCE_READER_FIRST_VIDEO_STREAM ,
                0 ,
                out _ ,
                out var flags ,
                out var timestampTicks ,
                out var sample ) ,
            "ReadSample" );

        // A null sample ends reading even when the end-of-stream flag is absent.
        if ( sample is null || ( flags & MF.MF_SOURCE_READERF_ENDOFSTREAM ) != 0 )
        {
            frame = null!;
            timestamp = TimeSpan.Zero;
            return false;
        }

        // The sample is released whether or not copying throws. The returned bitmap is a separate
        // copy owned by the caller.
        try
        {
            frame = CopyToBitmap( sample );
        }
        finally
        {
            Marshal.ReleaseComObject( sample );
        }

        timestamp = TimeSpan.FromTicks( timestampTicks );
        return true;
    }

    /// <summary>
    /// Every decoded frame is held in memory at once, and the caller must dispose each bitmap.
    /// </summary>
    public IReadOnlyList<(SKBitmap Frame, TimeSpan Timestamp)> ReadAllFrames ()
    {
        var frames = new List<(SKBitmap , TimeSpan)>();
        while ( TryReadNextFrame( out var frame , out var timestamp ) )
            frames.Add( (frame , timestamp) );
        return frames;
    }

    public bool TryReadNextAudioSample ( out byte[] pcm , out TimeSpan timestamp )
    {
        ObjectDisposedException.ThrowIf( _disposed , this );
        if ( _reader is null )
            throw new InvalidOperationException( "The decoder failed to open." );

        MF.Check(
            _reader.ReadSample(
                MF.MF_SOURCE_READER_FIRST_AUDIO_STREAM ,
                0 ,
                out _ ,
                out var flags ,
                out var timestampTicks ,
                out var sample ) ,
            "ReadSample(audio)" );

        // The end of audio is signalled with an empty array, unlike the null used on the video
        // path.
        if ( sample is null || ( flags & MF.MF_SOURCE_READERF_ENDOFSTREAM ) != 0 )
        {
            pcm = Array.Empty<byte>();
            timestamp = TimeSpan.Zero;
            return false;
        }

        try
        {
            pcm = CopyToBytes( sample );
        }
        finally
        {
            Marshal.ReleaseComObject( sample );
        }

        timestamp = TimeSpan.FromTicks( timestampTicks );
        return true;
    }

    /// <summary>
    /// Returns all remaining audio concatenated; an empty array when none is left.
    /// </summary>
    public byte[] ReadAllAudioBytes ()
    {
        List<byte> combined = new();
        while ( TryReadNextAudioSample( out var pcm , out _ ) )
            combined.AddRange( pcm );
        return combined.ToArray();
    }

    /// <summary>
    /// Merging the sample into one contiguous buffer lets a multi-buffer sample be copied in one
    /// pass. Only the current length, not the maximum length, is copied.
    /// </summary>
    private static byte[] CopyToBytes ( IMFSample sample )
    {
        MF.Check( sample.ConvertToContiguousBuffer( out var buffer ) , "ConvertToContiguousBuffer(audio)" );
        try
        {
            MF.Check( buffer! .Lock( out var data , out _ , out var current ) , "Lock(audio)" );
            try
            {
                var bytes = new byte[current];
                Marshal.Copy( data , bytes , 0 , current );
                return bytes;
            }
            finally
            {
                // Unlock runs even if the copy throws. A failing Unlock throws from here and
                // replaces any earlier exception.
                MF.Check( buffer.Unlock() , "Unlock(audio)" );
            }
        }
        finally
        {
            Marshal.ReleaseComObject( buffer! );
        }
    }

    /// <summary>
    /// The stride of a locked decoder buffer. The encoder may align the
    /// frame height to a 16-pixel macroblock, so the visible bitmap must
    /// be cropped out of rows carrying that encoder padding - reading
    /// width*4 per row otherwise smears the padding across the right edge.
    /// </summary>
    private int ResolveRowPitch ( int bufferLength )
    {
        // The checked multiplication throws OverflowException instead of wrapping for huge widths.
        var tight = checked( Width * 4 );
        // Check the full 16-aligned height first: when a buffer fits both
        // heights at a 4-byte-aligned stride, the encoder aligned its
        // surface to the macroblock, so the aligned stride is the truth.
        foreach ( var rows in new[] { RoundUpToMacroblock( Height ) , Height } )
        {
            if ( rows <= 0 || bufferLength % rows != 0 )
                continue;
            var candidate = bufferLength / rows;
            // A candidate narrower than the visible row, or not a multiple of four bytes, cannot
            // be a valid RGB32 stride and is skipped.
            if ( candidate % 4 == 0 && candidate >= tight )
                return candidate;
        }
        return tight;
    }

    /// <summary>
    /// Rounds up to the next multiple of 16, so 1080 becomes 1088 and 1088 stays 1088.
    /// </summary>
    private static int RoundUpToMacroblock ( int value )
        => ( value + 15 ) / 16 * 16;

    private SKBitmap CopyToBitmap ( IMFSample sample )
    {
        MF.Check( sample.ConvertToContiguousBuffer( out var buffer ) , "ConvertToContiguousBuffer" );
        try
        {
            MF.Check( buffer! .Lock( out var data , out _ , out var currentLength ) , "Lock" );
            try
            {
                // The pitch is derived from the buffer length alone, because the Width and Height
                // given to Open decide how rows are cut out.
                var rowPitch = ResolveRowPitch( currentLength );
                // A null result from GpuPixels.Read becomes an exception that reports the buffer
                // length, size and pitch.
                return GpuPixels.Read( data , rowPitch , Width , Height , currentLength )
                     ?? throw new InvalidOperationException(
                         $"A decoded frame measured {currentLength} bytes, which is not enough for {Width}x{Height} at {rowPitch} bytes per row." );
            }
            finally
            {
                MF.Check( buffer.Unlock() , "Unlock" );
            }
        }
        finally
        {
            Marshal.ReleaseComObject( buffer! );
        }
    }

    /// <summary>
    /// Repeated calls do nothing. The reader is released before MFShutdown, and the apartment is
    /// left last, the reverse of OpenCore.
    /// </summary>
    public void Dispose ()
    {
        if ( _disposed )
            return;
        _disposed = true;

        if ( _reader is not null )
        {
            Marshal.ReleaseComObject( _reader );
            _reader = null;
        }

        if ( _mfStarted )
        {
            MF.MFShutdown();
            _mfStarted = false;
        }

        _apartment?.Dispose();
        _apartment = null;
    }

    /// <summary>
    /// Reads <paramref name="path"/>'s native video format without
    /// decoding anything. Cheap: configures the reader but reads zero
    /// samples. Returns false if Media Foundation cannot open the file
    /// or it carries no video stream.
    /// </summary>
    public static bool TryProbeVideoFormat ( string path , out int width , out int height , out int framesPerSecond )
    {
        // The probe starts its own apartment and Media Foundation session, independent of any open
        // decoder, and tears both down in the finally below.
        width = height = framesPerSecond = 0;

        ComApartment? apartment = null;
        var mfStarted = false;
        try
        {
            apartment = ComApartment.Enter();
            MF.Check( MF.MFStartup() , "MFStartup" );
            mfStarted = true;

            // Only failures that surface as COMException are turned into false; other exceptions
            // propagate.
            MF.Check( MF.MFCreateSourceReaderFromURL( path , null , out var reader ) , "MFCreateSourceReaderFromURL" );
            try
            {
                MF.Check( reader! .SetStreamSelection( MF.MF_SOURCE_READER_ALL_STREAMS , false ) , "SetStreamSelection(all, off)" );
                MF.Check( reader.SetStreamSelection( MF.MF_SOURCE_READER_FIRST_VIDEO_STREAM , true ) , "SetStreamSelection(video, on)" );

                MF.Check(
                    reader.GetNativeMediaType( MF.MF_SOURCE_READER_FIRST_VIDEO_STREAM , 0 , out var mediaType ) ,
                    "GetNativeMediaType" );
                if ( mediaType is null )
                    return false;

                try
                {
                    var frameSizeKey = MF.MF_MT_FRAME_SIZE;
                    // The frame size is packed as width in the high 32 bits and height in the low
                    // 32. For example, 1920x1080 is 0x00000780_00000438.
                    MF.Check( mediaType.GetUINT64( in frameSizeKey , out var frameSize ) , "GetUINT64(MF_MT_FRAME_SIZE)" );
                    width = (int)( frameSize >> 32 );
                    height = (int)( frameSize & 0xFFFF_FFFF );

                    var frameRateKey = MF.MF_MT_FRAME_RATE;
                    // The frame rate is a numerator/denominator pair and is truncated by integer
                    // division, so 30000/1001 gives 29. A missing rate or a zero denominator
                    // leaves 0 without failing the probe.
                    if ( mediaType.GetUINT64( in frameRateKey , out var frameRate ) >= 0 )
                    {
                        var denominator = (uint)( frameRate & 0xFFFF_FFFF );
                        if ( denominator > 0 )
                            framesPerSecond = (int)( (uint)( frameRate >> 32 ) / denominator );
                    }

                    // An oversized frame returns false but still leaves the probed width and
                    // height in the outs.
                    return IsWithinFrameSizeLimit( width , height );
                }
                finally
                {
                    Marshal.ReleaseComObject( mediaType );
                }
            }
            finally
            {
                Marshal.ReleaseComObject( reader! );
            }
        }
        catch ( COMException )
        {
            return false;
        }
        finally
        {
            if ( mfStarted )
                MF.MFShutdown();
            apartment?.Dispose();
        }
    }

    /// <summary>
    /// Decodes the first frame of <paramref name="path"/> at its own
    /// native size, for small previews. Returns null if Media Foundation
    /// cannot open the file or the file carries no video stream.
    /// </summary>
    public static SKBitmap? TryDecodeFirstFrameForThumbnail ( string path )
    {
        // Probing first lets Open receive the stream's native size, so the copy needs no scaling.
        if ( !TryProbeVideoFormat( path , out var width , out var height , out _ ) )
            return null;

        try
        {
            // The frame is copied into its own bitmap, so it survives the decoder's disposal at
            // the end of this block.
            using var decoder = Open( path , width , height );
            return decoder.TryReadNextFrame( out var frame , out _ ) ? frame : null;
        }
        catch ( Exception )
        {
            return null;
        }
    }

    /// <summary>
    /// Decodes the whole file only to count frames, disposing each bitmap at once to keep memory
    /// flat. Success needs a probed rate of at least one whole frame per second and at least one
    /// decoded frame.
    /// </summary>
    public static bool TryCountFramesForReview (
        string path ,
        out int width ,
        out int height ,
        out int framesPerSecond ,
        out int framesWritten )
    {
        framesWritten = 0;

        if ( !TryProbeVideoFormat( path , out width , out height , out framesPerSecond ) )
            return false;

        // A rate below one frame per second truncates to 0 and is rejected here, for example 1/2.
        if ( framesPerSecond <= 0 )
            return false;

        try
        {
            using var decoder = Open( path , width , height );
            while ( decoder.TryReadNextFrame( out var frame , out _ ) )
            {
                frame.Dispose();
                framesWritten++;
            }
            return framesWritten > 0;
        }
        catch ( Exception )
        {
            // The count is reset so a failed decode never reports a partial tally.
            framesWritten = 0;
            return false;
        }
    }
}

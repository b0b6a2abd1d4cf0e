using SkiaSharp;
using System.Diagnostics;

namespace Zenrenor.Capture.Windows.Recording;

/// <summary>
/// Plays a recording paced by a wall clock. A dedicated worker keeps one
/// decoder opened across play, pause and resume, so resuming never
/// rebuilds a decoder.
/// </summary>
public sealed class RecordingPlaybackEngine : IDisposable
{
    private readonly string _path;
    private readonly int _width;
    private readonly int _height;
    private readonly TimeSpan _duration;

    /// <summary>
    /// _gate guards position, play state, the pool and the thread handle. _seekGate serializes seek
    /// decodes only.
    /// </summary>
    private readonly object _gate = new();
    private Thread? _thread;
    private CancellationTokenSource? _cts;
    private WaveOutPlayer? _audioOut;
    private TimeSpan _position;
    private bool _playing;
    private bool _disposed;
    private bool _muted;
    private long _seekGeneration;
    /// <summary>
    /// null means not probed yet. A failed probe stores false so it is never retried.
    /// </summary>
    private bool? _hasAudio;
    private double _volume = 1.0;
    private readonly object _seekGate = new();
    private long _decodersOpened;
    /// <summary>
    /// Holds at most one idle decoder. Whoever takes it owns it until it is returned or disposed.
    /// </summary>
    private Mp4SourceReaderDecoder? _pooledDecoder;

    /// <summary>
    /// Decoders opened over the engine's lifetime. Lets the regression
    /// test prove Play and Pause share one worker decoder instead of
    /// rebuilding one per transition.
    /// </summary>
    internal long DecodersOpened => Interlocked.Read( ref _decodersOpened );

    private Mp4SourceReaderDecoder OpenDecoder ( bool decodeAudio )
    {
        var decoder = Mp4SourceReaderDecoder.Open( _path , _width , _height , decodeAudio );
        Interlocked.Increment( ref _decodersOpened );
        return decoder;
    }

    public RecordingPlaybackEngine ( string path , int width , int height , TimeSpan duration )
    {
        _path = path;
        _width = width;
        _height = height;
        _duration = duration;

        // Probing under the gate means the first decoder is parked in the pool before any Play can
        // race for it.
        lock ( _gate )
        {
            EnsureAudioProbed();
        }
    }

    public TimeSpan Duration => _duration;

    public TimeSpan Position
    {
        get
        {
            lock ( _gate )
            {
                return _position;
            }
        }
    }

    public bool IsPlaying
    {
        get
        {
            lock ( _gate )
            {
                return _playing;
            }
        }
    }

    public bool HasAudio
    {
        get
        {
            lock ( _gate )
            {
                EnsureAudioProbed();
                // Reports audio only if the stream decoded and an output device opened. A file
                // with audio but no device reports false.
                return _hasAudio == true && _audioOut is not null;
            }
        }
    }

    public bool Muted
    {
        get => _muted;
        set
        {
            _muted = value;
            // Muting sends zero volume to the device but keeps _volume, so unmuting restores the
            // previous level.
            _audioOut?.SetVolume( _muted ? 0.0 : _volume );
        }
    }

    /// <summary>
    /// Output volume. 0.0-1.0.
    /// </summary>
    public double Volume
    {
        get => _volume;
        set
        {
            _volume = Math.Clamp( value , 0.0 , 1.0 );
            _audioOut?.SetVolume( _muted ? 0.0 : _volume );
        }
    }

    /// <summary>
    /// Raised on a background thread whenever a decoded frame is
    /// ready. The subscriber owns the bitmap it is handed.
    /// </summary>
    public event Action<SKBitmap>? FrameReady;

    /// <summary>
    /// Raised whenever the playback position changes (every delivered
    /// frame, every seek, and once more, to the end, when playback runs
    /// out of frames).
    /// </summary>
    public event Action<TimeSpan>? PositionChanged;

    /// <summary>
    /// Raised on the playback worker thread once playback reaches the end
    /// of the recording (not on <see cref="Pause"/> or disposal).
    /// </summary>
    public event Action? Ended;

    public void Play ()
    {
        TimeSpan startAt;
        CancellationTokenSource cts;
        lock ( _gate )
        {
            if ( _disposed || _playing )
                return;

            EnsureAudioProbed();
            // Undoes the waveOutPause that Pause did; no effect when the output is not paused.
            _audioOut?.Resume();

            // Playing from the end restarts from zero instead of ending at once.
            if ( _position >= _duration ) _position = TimeSpan.Zero;

            _playing = true;
            // Each run gets its own token source, so cancelling an old run cannot stop a newer
            // one.
            cts = new CancellationTokenSource();
            _cts = cts;
            startAt = _position;

            _thread = new Thread( () => RunLoop( startAt , cts.Token ) ) { IsBackground = true , Name = "RecordingPlayback" };
            _thread.Start();
        }
    }

    /// <summary>
    /// Pauses playback, keeping the engine's position. A worker decoder
    /// stays open for the next resume.
    /// </summary>
    public void Pause ()
    {
        Thread? thread;
        lock ( _gate )
        {
            if ( !_playing )
                return;

            _playing = false;
            _cts?.Cancel();
            thread = _thread;
            _thread = null;
        }

        // The join happens outside the lock because the worker takes _gate itself. The wait is
        // bounded at two seconds.
        thread?.Join( TimeSpan.FromSeconds( 2 ) );
        _audioOut?.Pause();
    }

    /// <summary>
    /// Repositions playback. If playing, the engine pauses, moves the
    /// position and resumes; otherwise a background thread decodes the
    /// frame at the new position.
    /// </summary>
    public void Seek ( TimeSpan position )
    {
        // The position is clamped to the range from zero to the duration.
        var clamped = position < TimeSpan.Zero ? TimeSpan.Zero : position > _duration ? _duration : position;
        var isPlaying = IsPlaying;
        // The generation is bumped before anything else, so seek threads already in flight see
        // they were superseded.
        var generation = Interlocked.Increment( ref _seekGeneration );

        // Pause first: a playing worker holds the decoder, and the
        // resume below starts it again from the new position
        if ( isPlaying )
            Pause();

        lock ( _gate )
        {
            _position = clamped;
        }
        // Queued audio from the old position is dropped before playback resumes.
        _audioOut?.Reset();
        PositionChanged?.Invoke( clamped );

        if ( isPlaying )
        {
            Play();
            return;
        }

        // A later seek supersedes this one: only the latest
        // generation decodes and delivers its frame
        new Thread( () =>
         {
             try
             {
                 if ( Interlocked.Read( ref _seekGeneration ) != generation )
                     return;

                 // Only one seek thread decodes at a time. The generation is checked again after
                 // taking the lock because a newer seek may have arrived while waiting.
                 lock ( _seekGate )
                 {
                     if ( Interlocked.Read( ref _seekGeneration ) != generation )
                         return;

                     var pooled = TakePooledDecoder();
                     var decoder = pooled ?? OpenDecoder( HasAudio );
                     try
                     {
                         // A fresh decoder that fails to seek just reads from the start, which the
                         // loop below still handles.
                         if ( !decoder.TrySeekTo( clamped ) && pooled is not null )
                         {
                             // The reused decoder refused the seek: reopen
                             // so reading starts from the beginning again
                             decoder.Dispose();
                             decoder = null!;
                             decoder = OpenDecoder( HasAudio );
                         }

                         SKBitmap? latest = null;
                         var latestTimestamp = clamped;
                         while ( decoder.TryReadNextFrame( out var frame , out var stamp ) )
                         {
                             latest?.Dispose();
                             latest = frame;
                             latestTimestamp = stamp;
                             // Stops at the first frame at or after the target. If none is
                             // reached, the last decoded frame is shown.
                             if ( stamp >= clamped ) break;
                         }

                         if ( Interlocked.Read( ref _seekGeneration ) != generation )
                         {
                             latest?.Dispose();
                             return;
                         }

                         if ( latest is not null )
                             FrameReady?.Invoke( latest );

                         lock ( _gate )
                         {
                             _position = latestTimestamp;
                         }
                     }
                     finally
                     {
                         ReturnOrDispose( decoder );
                     }
                 }
             }
             catch ( Exception )
             {
             }
         } ) { IsBackground = true , Name = "RecordingPlaybackSeek" }.Start();
    }

    private Mp4SourceReaderDecoder? TakePooledDecoder ()
    {
        lock ( _gate )
        {
            var decoder = _pooledDecoder;
            _pooledDecoder = null;
            return decoder;
        }
    }

    /// <summary>
    /// Keeps a decoder in the pool, so a later Play or Seek can reuse
    /// it; when the engine is disposed or a decoder is already pooled,
    /// it is disposed instead of parked.
    /// </summary>
    private void ReturnOrDispose ( Mp4SourceReaderDecoder? decoder )
    {
        if ( decoder is null )
            return;

        var pooled = false;
        lock ( _gate )
        {
            pooled = !_disposed && _pooledDecoder is null;
            if ( pooled )
                _pooledDecoder = decoder;
        }
        if ( !pooled )
            decoder.Dispose();
    }

    private void RunLoop ( TimeSpan startAt , CancellationToken token )
    {
        Mp4SourceReaderDecoder? decoder = null;
        var watch = Stopwatch.StartNew();

        try
        {
            var pooled = TakePooledDecoder();
            decoder = pooled ?? OpenDecoder( HasAudio );

            // A pooled decoder may sit anywhere in the stream, so it is always rewound, even for a
            // start at zero.
            if ( startAt > TimeSpan.Zero || pooled is not null )
            {
                decoder.TrySeekTo( startAt );
                // Skipped frames are disposed at once. The frame at or just past startAt is
                // dropped too, and playback resumes from the frame after it.
                while ( startAt > TimeSpan.Zero && decoder.TryReadNextFrame( out var skipped , out var stamp ) )
                {
                    // A seek usually lands before startAt: drop frames
                    // until the one at or just after it is reached
                    skipped.Dispose();
                    if ( stamp >= startAt ) break;
                }
            }

            watch.Restart();
            var videoEnded = false;
            // Without audio the loop only waits for video to end.
            var audioEnded = !HasAudio;
            SKBitmap? pendingFrame = null;
            TimeSpan pendingTimestamp = default;
            byte[]? pendingAudio = null;

            while ( !token.IsCancellationRequested && ( !videoEnded || !audioEnded ) )
            {
                if ( pendingFrame is null && !videoEnded )
                {
                    if ( decoder.TryReadNextFrame( out var frame , out var timestamp ) )
                    {
                        pendingFrame = frame;
                        pendingTimestamp = timestamp;
                    }
                    else
                    {
                        videoEnded = true;
                    }
                }

                if ( pendingAudio is null && !audioEnded )
                {
                    if ( decoder.TryReadNextAudioSample( out var pcm , out _ ) )
                    {
                        pendingAudio = pcm;
                    }
                    else
                    {
                        audioEnded = true;
                    }
                }

                // The clock is startAt plus the time elapsed since this worker started. Skipping
                // frames above delays the clock's start, not playback.
                var clockPosition = startAt + watch.Elapsed;

                // Frames are held until their timestamp is reached, while audio is sent out as it
                // decodes, so the device buffer stays ahead.
                if ( pendingFrame is not null && pendingTimestamp <= clockPosition )
                {
                    FrameReady?.Invoke( pendingFrame );
                    lock ( _gate )
                    {
                        _position = pendingTimestamp;
                    }

                    PositionChanged?.Invoke( pendingTimestamp );
                    pendingFrame = null;
                }
                else if ( pendingAudio is not null )
                {
                    _audioOut?.Enqueue( pendingAudio );
                    pendingAudio = null;
                }
                else if ( pendingFrame is not null || !videoEnded || !audioEnded )
                {
                    // Sleeps briefly only while waiting for a frame's time to come, so the loop
                    // never spins.
                    Thread.Sleep( 2 );
                }
            }

            // A cancelled run, from Pause, Seek or Dispose, skips the end-of-playback events.
            if ( !token.IsCancellationRequested )
            {
                lock ( _gate )
                {
                    _playing = false;
                    _position = _duration;
                }

                PositionChanged?.Invoke( _duration );
                Ended?.Invoke();
            }
        }
        catch ( Exception )
        {
            // A decode failure just stops playback without raising Ended.
            lock ( _gate )
            {
                _playing = false;
            }
        }
        finally
        {
            // The worker's decoder stays pooled across Pause and resume
            ReturnOrDispose( decoder );
        }
    }
    /// <summary>
    /// Must be called with _gate held. It sets _hasAudio and _audioOut at most once per engine.
    /// </summary>
    private void EnsureAudioProbed ()
    {
        if ( _hasAudio.HasValue )
            return;

        Mp4SourceReaderDecoder? probe = null;
        try
        {
            probe = OpenDecoder( decodeAudio: true );
            _hasAudio = probe.HasAudio;
            if ( probe.HasAudio && probe.TryGetAudioFormat( out var channels , out var sampleRate , out var bits ) )
            {
                _audioOut = WaveOutPlayer.TryOpen( sampleRate , channels , bits );

                _audioOut?.SetVolume( _muted ? 0.0 : _volume );
            }

            // A freshly opened decoder is exactly what the worker
            // needs, so its first use keeps it
            if ( !_disposed && _pooledDecoder is null )
            {
                _pooledDecoder = probe;
                probe = null;
            }
        }
        catch ( global::System.Runtime.InteropServices.COMException )
        {
            // The container could not be probed at all. Report no audio
            // for the whole session rather than probing again.
            _hasAudio = false;
        }
        finally
        {
            probe?.Dispose();
        }
    }

    public void Dispose ()
    {
        lock ( _gate )
        {
            if ( _disposed )
                return;
            _disposed = true;
            _cts?.Cancel();
        }

        // The join is outside the lock, because the worker returns its decoder under _gate.
        _thread?.Join( TimeSpan.FromSeconds( 2 ) );

        // The worker is stopped: its decoder, if it parked one back in
        // the pool on the way out, is disposed exactly once here
        Mp4SourceReaderDecoder? pooled;
        lock ( _gate )
        {
            pooled = _pooledDecoder;
            _pooledDecoder = null;
        }
        pooled?.Dispose();

        // Audio output is disposed last, after the worker can no longer enqueue to it.
        _audioOut?.Dispose();
    }
}

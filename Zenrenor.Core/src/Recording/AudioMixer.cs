using System.Diagnostics;
using Zenrenor.Core.Diagnostics;

namespace Zenrenor.Core.Recording;

/// <summary>
/// Mixes what the audio sources deliver into one stream, handed out in
/// slices on the mixer's own thread at the pace of a clock.
/// </summary>
/// <remarks>
/// Each source buffers what it captures. Every tick the mixer works out how
/// many bytes the clock says are owed, takes that much from every live source
/// (padding with silence where a source has not delivered enough), sums them
/// and hands the result to <see cref="MixedChunkReady"/>. A single thread is
/// the only caller of the sink while running, which keeps what reaches it in
/// one order however many sources there are.
/// </remarks>
public sealed class AudioMixer : IDisposable
{
    /// <summary>
    /// 50 ticks per second is 20 ms per tick, matching _interval. At 48 kHz 16-bit stereo (192,000
    /// B/s), one slice is 3840 bytes.
    /// </summary>
    private const int TicksPerSecond = 50;

    /// <summary>The most slices one late tick is asked for.</summary>
    private const int MaxCatchUpSlices = 50;

    /// <summary>
    /// The pace stream's smallest unit, in bytes: one tick's worth of audio,
    /// aligned down to whole blocks.
    /// </summary>
    private readonly int _sliceBytes;

    /// <summary><see cref="AudioFormat.BlockAlign"/>, used to keep every slice 16-bit aligned.</summary>
    private readonly int _blockAlign;

    /// <summary><see cref="AudioFormat.BytesPerSecond"/>, for deciding how much is owed.</summary>
    private readonly int _bytesPerSecond;

    /// <summary>How often the loop checks whether a slice of the stream is owed.</summary>
    private readonly TimeSpan _interval = TimeSpan.FromSeconds(0.02);

    /// <summary>
    /// Runs from start, so what is owed can be computed from elapsed time
    /// rather than counted in slices.
    /// </summary>
    private readonly Stopwatch _clock = new();

    private readonly List<SourceState> _sources = [];
    private readonly object _gate = new();

    private Thread? _thread;
    private ManualResetEventSlim? _stopSignal;
    private bool _disposed;

    /// <summary>Bytes the clock has been credited with so far.</summary>
    private long _emittedBytes;

    public AudioMixer(AudioFormat format, IEnumerable<IAudioSource> sources)
    {
        ArgumentNullException.ThrowIfNull(format);
        ArgumentNullException.ThrowIfNull(sources);

        // The slice is aligned down to whole frames. It assumes BlockAlign is non-zero, because
        // the alignment uses it as a divisor.
        _sliceBytes = AlignToBlock(format.BytesPerSecond / TicksPerSecond, format.BlockAlign);
        _blockAlign = format.BlockAlign;
        _bytesPerSecond = format.BytesPerSecond;

        foreach (var source in sources)
        {
            _sources.Add(new SourceState(source, this));
        }
    }

    /// <summary>
    /// One slice of the mixed stream.
    ///
    /// Raised on the mixer's own thread, or on the thread that stops the mixer
    /// for the final drain, and never from a capture callback.
    /// </summary>
    public event EventHandler<byte[]>? MixedChunkReady;

    /// <summary>
    /// Carries the reason a source was lost. Raised on the thread that
    /// reported it; the remaining sources carry on.
    /// </summary>
    public event EventHandler<string>? SourceLost;

    /// <summary>
    /// Start the mixer thread. Does nothing if it is already running or the
    /// mixer has been disposed.
    /// </summary>
    public void Start()
    {
        ManualResetEventSlim stopSignal;
        lock (_gate)
        {
            if (_disposed || _thread is not null)
            {
                return;
            }

            // The clock and the credit are reset together so that owed bytes are counted from this
            // start.
            _clock.Restart();
            _emittedBytes = 0;
            stopSignal = new ManualResetEventSlim(false);
            _stopSignal = stopSignal;

            // The signal is captured as a local so the loop keeps its own instance even after Stop
            // clears the field.
            _thread = new Thread(() => RunTicks(stopSignal))
            {
                IsBackground = true,
                Name = "AudioMixer",
            };

            _thread.Start();
        }
    }

    /// <summary>Stop the mixer thread, draining whatever the sources had already delivered.</summary>
    public void Stop() => StopAndDrain();

    /// <summary>
    /// Stops the thread and then writes out whatever the sources had already
    /// delivered.
    /// </summary>
    private void StopAndDrain()
    {
        Thread? thread;
        ManualResetEventSlim? stopSignal;
        lock (_gate)
        {
            // The fields are cleared under the gate so concurrent Stop calls see the thread only
            // once.
            thread = _thread;
            stopSignal = _stopSignal;
            _thread = null;
            _stopSignal = null;
        }

        if (thread is not null)
        {
            stopSignal!.Set();

            // Joining from the thread itself, in the callback that hands one
            // chunk on, would wait on a thread that is the caller.
            if (thread != Thread.CurrentThread)
            {
                thread.Join();
                stopSignal.Dispose();
            }
        }

        DrainBuffers();
    }

    /// <summary>
    /// Write out whatever is left in the sources' buffers at stop, in slices of
    /// whole blocks.
    /// </summary>
    private void DrainBuffers()
    {
        SourceState[] active;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // A source that was lost carries nothing, so it is left out of
            // both the length needed and the slices drawn below: counting it
            // would hand back slices of pure silence.
            active = [.. _sources.Where(s => !s.Lost)];
        }

        if (active.Length == 0)
        {
            return;
        }

        // The drain runs to the length of the longest buffer. Shorter sources pad with silence
        // through TakeSlice.
        var longest = active.Max(s => s.BufferedBytes);
        var offset = 0;
        while (offset < longest)
        {
            // Each slice is a whole number of blocks; a remainder shorter than
            // one block is left out.
            var sliceBytes = AlignToBlock(Math.Min(longest - offset, _sliceBytes), _blockAlign);
            if (sliceBytes <= 0)
            {
                return;
            }

            MixedChunkReady?.Invoke(this, MixSlice(active, sliceBytes));
            offset += sliceBytes;
        }
    }

    /// <summary>
    /// Hand over whatever of the timeline the stream owes right now.
    ///
    /// A tick that fires late is owed more than one slice, and taking them
    /// together keeps the stream in step with the clock.
    /// <see cref="MaxCatchUpSlices"/> caps how much one late tick is asked for.
    /// </summary>
    private void Tick()
    {
        SourceState[] active;
        int sliceBytes;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // A source that was lost contributes nothing, and is left out of
            // the mix.
            active = [.. _sources.Where(s => !s.Lost)];

            // The owed amount is credited under the gate. It is counted as emitted even if nobody
            // is listening below.
            sliceBytes = OwedBytes();
        }

        // The sink is raised outside the gate: it is somebody else's code.
        var sink = MixedChunkReady;
        if (sink is null)
        {
            // Nobody is listening, so the merge is skipped.
            return;
        }

        sink(this, MixSlice(active, sliceBytes));
    }

    /// <summary>
    /// The mixer's own thread: ticks once every interval until the stop
    /// signal is set.
    /// </summary>
    private void RunTicks(ManualResetEventSlim stop)
    {
        var nextTick = _interval;
        var elapsed = Stopwatch.StartNew();

        while (true)
        {
            var wait = nextTick - elapsed.Elapsed;
            // A negative wait would throw, so it is floored at zero. Returning true means a stop
            // was requested.
            if (stop.Wait(wait > TimeSpan.Zero ? wait : TimeSpan.Zero))
            {
                break;
            }

            try
            {
                Tick();
            }
            catch (Exception ex)
            {
                // The sink can fail any way its consumer can. One slice lost is
                // a tear in the soundtrack; this loop dying instead would end
                // the audio with no error at all.
                CrashLog.Write("The audio mix could not hand over a chunk", ex);
            }

            // Advance the target rather than the time, so a late tick does not
            // shift every tick after it and the loop holds the interval itself
            // instead of inheriting whatever the OS could not give it.
            nextTick += _interval;
            // When the loop falls far behind, the target resets to now instead of firing a burst
            // of back-to-back ticks. The missing bytes are made up by OwedBytes.
            if (nextTick < elapsed.Elapsed)
            {
                nextTick = elapsed.Elapsed;
            }
        }
    }

    /// <summary>
    /// Merge the active sources' slices into one. With one source this is a
    /// straight drain, since there is nothing to mix; with two or more, the
    /// slices are summed sample by sample in 32 bits and clamped back to 16,
    /// so a loud sum saturates rather than wraps.
    /// </summary>
    private byte[] MixSlice(SourceState[] active, int sliceBytes)
    {
        // With no sources, the output is silence, so the timeline still advances.
        if (active.Length == 0)
        {
            return new byte[sliceBytes];
        }

        if (active.Length == 1)
        {
            // A single source skips the copy and the 32-bit sum.
            return active[0].TakeSlice(sliceBytes);
        }

        var slices = new byte[active.Length][];
        for (var s = 0; s < active.Length; s++)
        {
            slices[s] = active[s].TakeSlice(sliceBytes);
        }

        var mixed = new byte[sliceBytes];
        // The buffer is treated as 16-bit samples. An odd last byte stays zero.
        for (var i = 0; i + 1 < sliceBytes; i += 2)
        {
            var sum = 0;
            foreach (var slice in slices)
            {
                // Summing in an int means even many full-scale sources cannot overflow before the
                // clamp.
                sum += BitConverter.ToInt16(slice, i);
            }

            var clamped = BitConverter.GetBytes((short)Math.Clamp(sum, short.MinValue, short.MaxValue));
            mixed[i] = clamped[0];
            mixed[i + 1] = clamped[1];
        }

        return mixed;
    }

    /// <summary>
    /// How many bytes the sink is owed now, aligned down to a whole block so
    /// that no sample straddles a slice boundary.
    /// </summary>
    private int OwedBytes()
    {
        // This is the total byte count from the clock since Start, minus what has already been
        // credited. For example, 0.5 s at 192,000 B/s is 96,000 bytes.
        var fromClock = (long)(_clock.Elapsed.TotalSeconds * _bytesPerSecond);
        var owed = fromClock - _emittedBytes;

        // A stalled wake that comes back well after it is due would otherwise
        // be handed the whole gap in one go.
        var ceiling = (long)_sliceBytes * MaxCatchUpSlices;
        // The cap is 50 slices, which is one second of audio.
        if (owed > ceiling)
        {
            owed = ceiling;
        }

        // Never less than one slice per tick.
        if (owed < _sliceBytes)
        {
            owed = _sliceBytes;
        }

        // Aligning down leaves the remainder owed, and it is carried into the next tick.
        var alignedBytes = AlignToBlock((int)owed, _blockAlign);
        _emittedBytes += alignedBytes;

        return alignedBytes;
    }

    /// <summary>Set a source's gain. A kind with no source is ignored.</summary>
    public void SetGain(AudioSourceKind kind, float gain)
    {
        var state = FindSource(kind);
        if (state is not null)
        {
            // This writes outside the gate, relying on the volatile write in Gain.
            state.Gain = gain;
        }
    }

    /// <summary>Mute or unmute a source. A kind with no source is ignored.</summary>
    public void SetMuted(AudioSourceKind kind, bool muted)
    {
        var state = FindSource(kind);
        if (state is not null)
        {
            state.Muted = muted;
        }
    }

    private SourceState? FindSource(AudioSourceKind kind)
    {
        lock (_gate)
        {
            return _sources.FirstOrDefault(s => s.Source.Kind == kind);
        }
    }

    /// <summary>Carries a source death out of the capture thread that saw it.</summary>
    private void RaiseSourceLost(string reason)
    {
        SourceLost?.Invoke(this, reason);
    }

    /// <summary>
    /// This rounds down to a multiple of blockAlign. For example, 3841 with a block align of 4
    /// gives 3840.
    /// </summary>
    private static int AlignToBlock(int bytes, int blockAlign) => bytes - (bytes % blockAlign);

    /// <summary>Stops the thread and unhooks, so a disposed mixer stops getting chunks.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The drain runs before _disposed is set, otherwise DrainBuffers would return without
        // writing anything. Dispose is not guarded by the gate against a concurrent Start.
        StopAndDrain();
        _disposed = true;

        foreach (var state in _sources)
        {
            // The handlers are unsubscribed so sources stop filling buffers that no one reads.
            state.Detach();
        }
    }

    /// <summary>
    /// A source, its gain, its mute and the buffer it fills.
    ///
    /// The buffer has its own lock, because a source delivers on a thread of
    /// its own; gain and mute are read and written volatile so they can change
    /// between two slices.
    /// </summary>
    private sealed class SourceState
    {
        private readonly AudioMixer _owner;
        private readonly EventHandler<byte[]> _onChunkCaptured;
        private readonly EventHandler<string> _onDeviceLost;
        private bool _muted;

        /// <summary>Bytes the source has delivered and the timeline has not yet asked for.</summary>
        private readonly Queue<byte> _buffer = new();
        private readonly object _bufferGate = new();
        private float _gain = 1f;

        public SourceState(IAudioSource source, AudioMixer owner)
        {
            Source = source;
            _owner = owner;
            // Delegates are stored so that unsubscribing later removes the same instances.
            _onChunkCaptured = OnChunkCaptured;
            _onDeviceLost = OnDeviceLost;

            source.ChunkCaptured += _onChunkCaptured;
            source.DeviceLost += _onDeviceLost;
        }

        public IAudioSource Source { get; }

        /// <summary>True once the source has gone away and stopped delivering.</summary>
        public bool Lost { get; private set; }

        /// <summary>How many bytes are waiting, for working out how long the stretch is.</summary>
        public int BufferedBytes
        {
            get
            {
                lock (_bufferGate)
                {
                    return _buffer.Count;
                }
            }
        }

        public float Gain
        {
            get => Volatile.Read(ref _gain);
            set => Volatile.Write(ref _gain, value);
        }

        public bool Muted
        {
            get => Volatile.Read(ref _muted);
            set => Volatile.Write(ref _muted, value);
        }

        /// <summary>
        /// Removes and returns exactly the next <paramref name="sliceBytes"/> of
        /// this source's stream, padding with silence if it has not delivered
        /// that much yet, and applies gain and mute on the way out.
        ///
        /// This is what makes the stream a timeline: the caller owns the clock
        /// and this just honours it, so one source cannot run ahead of another.
        /// </summary>
        public byte[] TakeSlice(int sliceBytes)
        {
            var slice = new byte[sliceBytes];

            lock (_bufferGate)
            {
                // Only what is buffered is dequeued. The rest of the slice stays zero, which is
                // silence.
                var available = Math.Min(sliceBytes, _buffer.Count);
                for (var i = 0; i < available; i++)
                {
                    slice[i] = _buffer.Dequeue();
                }
            }

            if (Muted)
            {
                // A muted source is still drained, so unmuting does not replay stale audio.
                Array.Clear(slice);
                return slice;
            }

            var gain = Gain;
            if (gain != 1f)
            {
                ApplyGain(slice, gain);
            }

            return slice;
        }

        /// <summary>
        /// Scales 16-bit PCM by <paramref name="gain"/>, clamping back into range
        /// rather than letting a loud sample wrap around as a cast would.
        /// </summary>
        private static void ApplyGain(byte[] slice, float gain)
        {
            for (var i = 0; i + 1 < slice.Length; i += 2)
            {
                double scaled = BitConverter.ToInt16(slice, i) * gain;
                // For example, 20000 with a gain of 2 gives 40000, which clamps to 32767.
                var clamped = BitConverter.GetBytes((short)Math.Clamp((int)Math.Round(scaled), short.MinValue, short.MaxValue));
                slice[i] = clamped[0];
                slice[i + 1] = clamped[1];
            }
        }

        public void Detach()
        {
            Source.ChunkCaptured -= _onChunkCaptured;
            Source.DeviceLost -= _onDeviceLost;
        }

        private void OnChunkCaptured(object? sender, byte[] chunk)
        {
            lock (_bufferGate)
            {
                foreach (var b in chunk)
                {
                    _buffer.Enqueue(b);
                }
            }
        }

        private void OnDeviceLost(object? sender, string reason)
        {
            // The Lost flag is written from the capture thread without a lock. The mixer skips the
            // source from its next tick onward.
            Lost = true;
            _owner.RaiseSourceLost(reason);
        }
    }
}

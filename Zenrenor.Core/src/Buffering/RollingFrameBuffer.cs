using System.Globalization;
using SkiaSharp;

namespace Zenrenor.Core.Buffering;

/// <summary>
/// Parameters for the rolling buffer.
/// </summary>
public sealed record RollingBufferOptions
{
    /// <summary>How much history to keep. The default is thirty seconds.</summary>
    public TimeSpan Window { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>The hard ceiling on held memory; whichever budget is hit first trims.</summary>
    public long MaximumBytes { get; init; } = 192L * 1024 * 1024;

    /// <summary>The frame rate quoted to the user in the disclosure.</summary>
    public int ExpectedFramesPerSecond { get; init; } = 10;

    /// <summary>Frames are stored at this fraction of their native size.</summary>
    public double Scale { get; init; } = 0.5;

    /// <summary>WebP quality. The frames never leave memory except as a recovered capture.</summary>
    public int Quality { get; init; } = 75;

    /// <summary>What the shipped build runs. Changing a number here changes the privacy disclosure.</summary>
    public static readonly RollingBufferOptions Default = new();
}

/// <summary>One retained frame: the encoded bytes and when it was recorded.</summary>
public sealed record BufferedFrame
{
    /// <summary>The capture clock, set when the frame is recorded.</summary>
    public required DateTimeOffset CapturedUtc { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required int Bytes { get; init; }
    internal byte[] Encoded { get; init; } = Array.Empty<byte>();

    /// <summary>Decodes the frame back to a bitmap the caller owns.</summary>
    public SKBitmap? Decode()
    {
        if (Encoded.Length == 0) return null;
        try
        {
            return SKBitmap.Decode(Encoded);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}

/// <summary>
/// A bounded, in-memory, rolling record of what the screen has looked like recently.
///
/// It exists for one reason: after a long loading period, or a stretch where nothing was
/// captured, the user should still be able to press the capture key and get back what the
/// screen showed a moment ago. <see cref="Recover"/> hands out the frames still held.
///
/// Three properties are non-negotiable:
///
/// <para>It is OFF by default, and nothing runs until the user turns it on. <see cref="Enable"/>
/// requires the exact text of <see cref="Disclosure"/> be passed in, which means the only code
/// that can switch it on is code that has already shown the user what it costs — memory and
/// privacy — rather than code that could do it by accident.</para>
///
/// <para>It is memory only. Frames are WebP images in managed byte arrays. There is no
/// file path, no URL and no socket anywhere in this class, and the bytes are zeroed when
/// released.</para>
///
/// <para>It cannot grow without limit. Both a time window and a byte budget apply, whichever is
/// tighter, and frames are never decoded into an unbounded collection.</para>
/// </summary>
public sealed class RollingFrameBuffer : IDisposable
{
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    /// <summary>
    /// Oldest first, because frames are only ever added at the end and removed from the front.
    /// </summary>
    private readonly LinkedList<BufferedFrame> _frames = new();
    /// <summary>
    /// The sum of Bytes over the frames in _frames. Every add and drop must adjust it.
    /// </summary>
    private long _bytes;
    private bool _enabled;
    private bool _disposed;

    public RollingFrameBuffer(RollingBufferOptions? options = null, TimeProvider? timeProvider = null)
    {
        Options = options ?? RollingBufferOptions.Default;
        _time = timeProvider ?? TimeProvider.System;
        if (Options.Window <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "The window must be positive.");
        }
        if (Options.MaximumBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "The memory budget must be positive.");
        }
    }

    public RollingBufferOptions Options { get; }

    /// <summary>Off until the user has seen <see cref="Disclosure"/> and turned it on.</summary>
    public bool IsEnabled { get { lock (_gate) return _enabled; } }

    /// <summary>How many frames are held right now.</summary>
    public int FrameCount { get { lock (_gate) { Trim(); return _frames.Count; } } }

    /// <summary>How much memory the held frames account for.</summary>
    public long BytesHeld { get { lock (_gate) { Trim(); return _bytes; } } }

    /// <summary>How old the oldest retained frame is, measured against the capture clock.</summary>
    public TimeSpan OldestFrameAge
    {
        get
        {
            lock (_gate)
            {
                Trim();
                return _frames.First is null ? TimeSpan.Zero : _time.GetUtcNow() - _frames.First.Value.CapturedUtc;
            }
        }
    }

    /// <summary>
    /// The text the user must see before the buffer is switched on. It is computed rather than
    /// a constant so the memory budget it quotes is the real one and cannot drift.
    /// </summary>
    public string Disclosure => string.Create(
        CultureInfo.CurrentCulture,
        $"""
        While the rolling buffer is on, ScreenSnip keeps the last {Options.Window.TotalSeconds:F0} seconds of
        your screen in memory — about {Options.ExpectedFramesPerSecond} pictures a second, at half size, using up to
        {FormatBytes(Options.MaximumBytes)} of memory.

        Those pictures are held in memory only. They are never written to disk, never sent
        anywhere, and are erased the moment you switch this off or close the application.
        Anything visible on your screen is in them, including passwords and private messages,
        until it ages out.
        """);

    /// <summary>Raised when buffered state changes (a frame is added, or the buffer is cleared).</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Switches the buffer on. The caller must pass the exact disclosure text, which is the
    /// point: there is no overload that switches it on without having shown the user anything.
    /// </summary>
    public void Enable(string disclosureShownToUser)
    {
        ArgumentNullException.ThrowIfNull(disclosureShownToUser);
        // Disclosure is formatted with the current culture and the current options. Text shown
        // under a different culture or different options will not match and throws.
        if (!string.Equals(disclosureShownToUser, Disclosure, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The rolling buffer may only be switched on after showing RollingFrameBuffer.Disclosure verbatim. Pass exactly that text.",
                nameof(disclosureShownToUser));
        }

        lock (_gate)
        {
            _enabled = true;
        }
        // Raised outside the lock, so handlers never run while _gate is held.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Switches the buffer off and erases everything it held.</summary>
    public void Disable()
    {
        lock (_gate)
        {
            _enabled = false;
            ClearCore();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Records one frame stamped with the capture clock. Does nothing while the buffer is off,
    /// so it is safe to call unconditionally from a capture loop.
    /// </summary>
    public bool Push(SKBitmap frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        lock (_gate)
        {
            // Checked before encoding so a disabled buffer pays nothing. The encode itself runs
            // unlocked so it does not block readers.
            if (!_enabled || _disposed) return false;
        }

        byte[] encoded;
        int width, height;
        // Scale returns null at native scale or when scaling fails, and then the frame is stored
        // at full size.
        using (var scaled = Scale(frame, Options.Scale))
        {
            var source = scaled ?? frame;
            width = source.Width;
            height = source.Height;
            using var image = SKImage.FromBitmap(source);
            using var data = image.Encode(SKEncodedImageFormat.Webp, Options.Quality);
            if (data is null) return false; // never store an empty frame
            encoded = data.ToArray();
        }

        lock (_gate)
        {
            // The caller may have turned the buffer off while we were encoding.
            if (!_enabled || _disposed) return false;

            // The stamp is taken after encoding, not when the caller grabbed the frame.
            _frames.AddLast(new BufferedFrame
            {
                CapturedUtc = _time.GetUtcNow(),
                Width = width,
                Height = height,
                Bytes = encoded.Length,
                Encoded = encoded,
            });
            _bytes += encoded.Length;
            // Trimming right after adding keeps both budgets applied on every push.
            Trim();
        }
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// A copy of the retained frames, oldest first. The caller-facing list is a snapshot; the
    /// frames inside it are still held by the buffer.
    /// </summary>
    public IReadOnlyList<BufferedFrame> Snapshot()
    {
        lock (_gate)
        {
            Trim();
            // These frames are shared with the buffer. When a trim or Clear zeroes their bytes,
            // they may no longer decode.
            return _frames.ToArray();
        }
    }

    /// <summary>
    /// Takes the whole buffer out and returns it, oldest first — the buffer is emptied by the
    /// call, and the returned frames are the caller's from this point on.
    /// </summary>
    public IReadOnlyList<BufferedFrame> Recover()
    {
        BufferedFrame[] frames;
        lock (_gate)
        {
            Trim();
            // Removed without zeroing, so the returned frames keep their bytes. This also works
            // while the buffer is off.
            frames = _frames.ToArray();
            _frames.Clear();
            _bytes = 0;
        }
        Changed?.Invoke(this, EventArgs.Empty);
        return frames;
    }

    /// <summary>Erases every held frame without switching the buffer off.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            ClearCore();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void ClearCore()
    {
        foreach (var frame in _frames)
        {
            Array.Clear(frame.Encoded);
        }
        _frames.Clear();
        _bytes = 0;
    }

    /// <summary>Drops frames that have aged out of the window or pushed the buffer over budget.</summary>
    private void Trim()
    {
        var cutoff = _time.GetUtcNow() - Options.Window;
        while (_frames.First is { } oldest && oldest.Value.CapturedUtc < cutoff)
        {
            Drop();
        }
        // The newest frame is never dropped for size. One frame larger than MaximumBytes stays
        // held, leaving BytesHeld above the budget.
        while (_bytes > Options.MaximumBytes && _frames.Count > 1)
        {
            Drop();
        }
        return;

        void Drop()
        {
            var node = _frames.First!;
            _bytes -= node.Value.Bytes;
            Array.Clear(node.Value.Encoded);
            _frames.RemoveFirst();
        }
    }

    private static SKBitmap? Scale(SKBitmap source, double scale)
    {
        // Anything at 0.999 or above counts as native size. The default 0.5 turns 1920x1080 into
        // 960x540.
        if (scale >= 0.999) return null;
        var info = new SKImageInfo(
            Math.Max(1, (int)Math.Round(source.Width * scale)),
            Math.Max(1, (int)Math.Round(source.Height * scale)),
            SKColorType.Bgra8888,
            SKAlphaType.Premul);
        // Always Bgra8888 premultiplied, whatever the source's format.
        var result = new SKBitmap(info);
        if (!source.ScalePixels(result, SKFilterQuality.Medium))
        {
            result.Dispose();
            return null;
        }
        return result;
    }

    /// <summary>
    /// The default 192 MiB (201326592 bytes) prints as "192 MB". Sizes in GB keep one decimal, and
    /// the separator follows the current culture.
    /// </summary>
    internal static string FormatBytes(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / 1024d / 1024 / 1024:F1} GB",
        >= 1024L * 1024 => $"{bytes / 1024d / 1024:F0} MB",
        _ => $"{bytes / 1024d:F0} KB",
    };

    /// <summary>
    /// Afterwards Push always returns false. Unlike Disable, this raises no Changed event.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _enabled = false;
            ClearCore();
        }
    }
}

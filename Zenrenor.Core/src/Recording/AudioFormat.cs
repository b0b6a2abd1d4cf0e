/*
 * Describes an interleaved PCM format with its derived frame size and byte rate, and starts a set
 * of audio sources together, disposing every one of them if any fails to start.
 */
using System;
using System.Collections.Generic;

namespace Zenrenor.Core.Recording;

/// <summary>Describes an interleaved 16-bit little-endian PCM stream.</summary>
public sealed record AudioFormat
{
    public required int SampleRate { get; init; }
    public required int Channels { get; init; }
    public required int BitsPerSample { get; init; }

    /// <summary>
    /// Bytes per sample frame: the default's 2 channels × 16 bits / 8 gives 4.
    /// </summary>
    public int BlockAlign => Channels * BitsPerSample / 8;
    /// <summary>
    /// The default gives 48,000 × 4 = 192,000 bytes per second.
    /// </summary>
    public int BytesPerSecond => SampleRate * BlockAlign;

    public static readonly AudioFormat Default = new()
    {
        SampleRate = 48_000,
        Channels = 2,
        BitsPerSample = 16
    };
}

public static class AudioSources
{
    public static void StartAll(IReadOnlyList<IAudioSource> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);
        try
        {
            foreach (IAudioSource source in sources) source.Start();
        }
        catch
        {
            // Disposes every source in the list, including any not yet started, then rethrows the
            // original start failure.
            foreach (IAudioSource source in sources)
            {
                try { source.Dispose(); }
                catch (Exception ex) { Diagnostics.CrashLog.Write("An audio source could not be disposed", ex); }
            }
            throw;
        }
    }
}

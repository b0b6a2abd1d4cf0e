using Zenrenor.Core;
using Zenrenor.Core.Captures;
using Zenrenor.Core.Diagnostics;
using Zenrenor.Core.Presets;

namespace Zenrenor.App.Services;

/// <summary>
/// Runs a timelapse unattended: Core's <see cref="TimelapseSession"/> decides when to shoot and when
/// to stop, and each shutter is a full-screen capture through the session with the preset handed
/// in. The free-space guard watches the volume of the folder the frames go to.
/// </summary>
public sealed class TimelapseRunner
{
    private readonly CaptureSession _session;
    private readonly Func<CapturePreset> _preset;
    private readonly Func<string> _folder;
    private CancellationTokenSource? _running;

    public TimelapseRunner(CaptureSession session, Func<CapturePreset> preset, Func<string> folder)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(preset);
        ArgumentNullException.ThrowIfNull(folder);
        _session = session;
        _preset = preset;
        _folder = folder;
    }

    public bool IsRunning => Volatile.Read(ref _running) is not null;

    /// <summary>Starts a run on a background loop; does nothing while one is running.</summary>
    public void Start(TimelapseOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (IsRunning) return;

        var preset = _preset();
        var folder = Path.GetFullPath(_folder());
        Directory.CreateDirectory(folder);
        var run = new TimelapseSession(options,
            () => _session.CaptureFullScreenAsync(preset).GetAwaiter().GetResult()?.Stored is not null,
            () => new DriveInfo(folder).AvailableFreeSpace);

        var cancel = new CancellationTokenSource();
        _running = cancel;
        _ = Task.Run(() => RunAsync(run, cancel));
    }

    /// <summary>Ends the run at once; a shutter already under way still finishes.</summary>
    public void Stop() => Interlocked.Exchange(ref _running, null)?.Cancel();

    // Every call on the run is made from this loop, one at a time, as TimelapseSession requires.
    private async Task RunAsync(TimelapseSession run, CancellationTokenSource cancel)
    {
        try
        {
            run.Start(DateTimeOffset.UtcNow);
            while (run.IsRunning)
            {
                if (cancel.IsCancellationRequested)
                {
                    run.Stop();
                    break;
                }
                run.Tick(DateTimeOffset.UtcNow);
                var wait = run.NextShutter - DateTimeOffset.UtcNow;
                try { await Task.Delay(wait > TimeSpan.Zero ? wait : TimeSpan.Zero, cancel.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
            }
            CrashLog.Write($"Timelapse ended ({run.StoppedBecause}) after {run.FramesTaken} frame(s).");
        }
        catch (Exception e)
        {
            CrashLog.Write("The timelapse stopped because of an error", e);
        }
        finally
        {
            Interlocked.CompareExchange(ref _running, null, cancel);
        }
    }
}

namespace Zenrenor.Core.Recording.Transcription;

/// <summary>
/// Runs the transcriber process with a request and returns whether it wrote a
/// finished transcript.
///
/// Exit status alone decides nothing: a transcript is only accepted when the
/// process exited cleanly on its own and the file it wrote has settled.
/// </summary>
public sealed class TranscriptionSidecar
{
    /// <summary>
    /// Milliseconds to wait between two size observations of the output, so a
    /// transcript still being written is not taken as finished.
    /// </summary>
    private const int SettleCheckMs = 30;

    /// <summary>Launches the transcriber process. Supplied rather than constructed here,
    /// so a test can stand a fake in for the real child and drive every failure without one.</summary>
    private readonly Func<TranscriptionRequest, ITranscriberProcess> _start;

    /// <summary>
    /// One transcription at a time.
    ///
    /// Invariant: never waited on. A second request finds the slot taken and gets
    /// <see cref="TranscriptionOutcome.AlreadyRunning"/> rather than being held off —
    /// queueing silently behind a running extraction would look exactly like a hang.
    /// </summary>
    private readonly SemaphoreSlim _oneAtATime = new(1, 1);

    /// <summary>Starts the transcriber process for a request.</summary>
    public TranscriptionSidecar(Func<TranscriptionRequest, ITranscriberProcess> start)
    {
        ArgumentNullException.ThrowIfNull(start);
        _start = start;
    }

    /// <summary>Whether a transcription is currently running.</summary>
    public bool Running => _oneAtATime.CurrentCount == 0;

    /// <summary>
    /// Runs the transcriber for <paramref name="request"/> and reports how it ended.
    /// </summary>
    public async Task<TranscriptionResult> RunAsync(
        TranscriptionRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (cancellationToken.IsCancellationRequested)
        {
            return new TranscriptionResult
            {
                Outcome = TranscriptionOutcome.Cancelled,
                Message = "Transcription was stopped.",
            };
        }

        // A zero timeout makes this a try-acquire: a busy slot returns false at once instead of
        // queueing. A token cancelled after the check above can still throw here, before the try
        // that would translate it.
        if (!await _oneAtATime.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return new TranscriptionResult
            {
                Outcome = TranscriptionOutcome.AlreadyRunning,
                Message = "Another recording is being transcribed. This one will have to wait.",
            };
        }

        try
        {
            return await RunOneAsync(request, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Released only after RunOneAsync has finished its own cleanup, so Running stays true
            // until the child is disposed and the scratch audio is gone.
            _oneAtATime.Release();
        }
    }

    private async Task<TranscriptionResult> RunOneAsync(TranscriptionRequest request, CancellationToken cancellationToken)
    {
        // The result file is removed before the run, not only on failure. A transcript
        // left behind by an earlier attempt that a later attempt then fails to write
        // would otherwise be read as that later attempt's answer.
        Discard(request.TranscriptResultPath);

        // One token both the user and the timeout can trip.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Starts timing only now, so time spent waiting for the slot never counts against the
        // sidecar's limit.
        cts.CancelAfter(request.Timeout);

        ITranscriberProcess child;
        try
        {
            // A null from the factory is turned into an exception so it takes the same "could not
            // be started" path as a factory that throws.
            child = _start(request) ?? throw new InvalidOperationException(
                "The sidecar factory returned no process.");
        }
        catch (Exception)
        {
            // The audio goes with it: there is no transcription for it to be read for.
            Discard(request.AudioScratchPath);
            // Returns before the outer try, so neither the finally nor its kill runs; no child
            // exists here to clean up.
            return Failure("Transcription could not be started on this machine.");
        }

        try
        {
            // Started before the wait, not after it, so a transcriber that fills its
            // output pipe cannot hold up its own exit while this waits on it.
            Task draining;
            int exitCode;

            // Draining is started before the exit wait so a child that fills its output pipe
            // cannot block its own exit.
            draining = child.DrainAsync(cts.Token);
            exitCode = await child.WaitForExitAsync(cts.Token).ConfigureAwait(false);

            // A drain that throws is absorbed here, so the exit code read above still decides the
            // outcome.
            await Settle(draining).ConfigureAwait(false);

            // A process still alive at this point was not allowed to finish.
            var killed = KillQuietly(child);

            // A non-zero exit wins over any file on disk; a partial transcript is deleted rather
            // than shown.
            if (exitCode != 0)
            {
                Discard(request.TranscriptResultPath);
                return Failure("Transcription failed. You can try again.");
            }

            // A clean exit with no file is a failure and is not retryable, since Failed is not in
            // Retryable.
            if (!File.Exists(request.TranscriptResultPath))
            {
                return Failure("Transcription finished without producing anything. You can try again.");
            }

            // Exit code 0 alone is not taken as success: only a file that exists and
            // settled is accepted, so nothing downstream reads one the sidecar was
            // still writing or never wrote.
            if (killed)
            {
                // A sidecar that had to be killed is discarded rather than believed,
                // even if a transcript is already on disk.
                Discard(request.TranscriptResultPath);
                return Failure("Transcription did not finish cleanly. You can try again.");
            }

            // Checked last so the sleep is paid only by a clean exit that left a file.
            if (!Settled(request.TranscriptResultPath))
            {
                Discard(request.TranscriptResultPath);
                return Failure("The transcript was left incomplete. You can try again.");
            }

            return new TranscriptionResult
            {
                Outcome = TranscriptionOutcome.Completed,
                Message = "Transcribed.",
            };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The user's own token, as opposed to our timeout's: the two produce the
            // same exception and have to be told apart, because only one of them is
            // something the user did on purpose.
            KillQuietly(child);
            // Matches only when the caller's token is cancelled, so the next catch sees only the
            // timeout.
            Discard(request.TranscriptResultPath);
            return new TranscriptionResult
            {
                Outcome = TranscriptionOutcome.Cancelled,
                Message = "Transcription was stopped.",
            };
        }
        catch (OperationCanceledException)
        {
            // The linked token, so this is our timeout.
            KillQuietly(child);
            Discard(request.TranscriptResultPath);
            return new TranscriptionResult
            {
                Outcome = TranscriptionOutcome.TimedOut,
                Message = "Transcription took too long and was stopped. You can try again.",
            };
        }
        finally
        {
            // The finally kills again for exceptions the catches do not handle; KillQuietly is
            // harmless on a child that has already exited.
            if (child != null)
            {
                // Idempotent, and deliberately kills here as well as on the failure
                // paths above: an unhandled exception while the child is still alive
                // must not leave it running.
                KillQuietly(child);
                child.Dispose();
            }
            // Runs on every path after the child started, success included, so the decoded WAV
            // never outlives the run.
            Discard(request.AudioScratchPath);
        }
    }

    /// <summary>
    /// True when <paramref name="path"/> has finished being written.
    ///
    /// Two observations a moment apart and a final open that refuses a competing
    /// writer. The size check catches a file still growing; the open catches one
    /// still held open. A file that fails either is reported unsettled.
    /// </summary>
    private static bool Settled(string path)
    {
        try
        {
            var first = new FileInfo(path).Length;
            // Blocks the calling thread for SettleCheckMs (30 ms) rather than awaiting.
            Thread.Sleep(SettleCheckMs);
            var second = new FileInfo(path).Length;
            if (first != second)
            {
                return false;
            }

            // FileShare.None fails while any other handle is open on the file, which is taken as
            // still being written.
            using var probe = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None);
            return true;
        }
        catch (Exception)
        {
            // Any failure, including the file vanishing between reads, is reported as unsettled
            // rather than thrown.
            return false;
        }
    }

    private static TranscriptionResult Failure(string message) => new()
    {
        Outcome = TranscriptionOutcome.Failed,
        Message = message,
    };

    /// <summary>
    /// Lets a drain finish or fail on its own terms.
    ///
    /// A swallowed exception is kept out of the result: by the time this runs the
    /// child has exited, so a drain that threw left nothing worth reporting.
    /// </summary>
    private static async Task Settle(Task draining)
    {
        try
        {
            await draining.ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Best-effort cleanup. The exit status has already been read.
        }
    }

    /// <summary>
    /// Kills a process that may already be gone.
    ///
    /// Nothing here is allowed to throw, and a kill that loses to natural exit is
    /// the common case rather than an error. Returns whether a kill was actually
    /// issued, which <see cref="RunOneAsync"/> needs to tell "it was allowed to
    /// finish" apart from "it had to be removed".
    /// </summary>
    private static bool KillQuietly(ITranscriberProcess child)
    {
        try
        {
            // HasExited is checked first so a child that exited on its own reports false and is
            // not taken as killed.
            if (child.HasExited)
            {
                return false;
            }

            // A child that exits between the check and Kill may throw; the catch then reports no
            // kill.
            child.Kill();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static void Discard(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception)
        {
            // Still held by the process that wrote it. The caller carries on.
        }
    }
}

/// <summary>
/// Turns transcript cues into recognised text that search can read.
///
/// The words carry no on-screen position: each cue becomes one line of words with
/// empty bounds.
/// </summary>
public static class TranscriptScanText
{
    /// <summary>Folds cues into scan lines, one per cue that has words.</summary>
    /// <returns>An empty document on empty input — never null — so a silent take
    /// merges in unchanged.</returns>
    public static Zenrenor.Core.Recognition.RecognisedText From(IReadOnlyList<TranscriptCue> cues)
    {
        ArgumentNullException.ThrowIfNull(cues);

        var rows = new List<IReadOnlyList<(string Text, SkiaSharp.SKRectI Bounds)>>(cues.Count);
        foreach (var cue in cues)
        {
            if (string.IsNullOrWhiteSpace(cue.Text))
            {
                continue;
            }

            // A null separator splits on any whitespace; removing empty entries keeps runs of
            // spaces from making empty words.
            var words = cue.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

            // Cannot be reached after the whitespace check above, but guards against emitting an
            // empty row.
            if (words.Length == 0)
            {
                continue;
            }

            var cells = new List<(string Text, SkiaSharp.SKRectI Bounds)>(words.Length);
            foreach (var word in words)
            {
                // Spoken words have no screen location, so every cell carries an empty rectangle.
                cells.Add((word, SkiaSharp.SKRectI.Empty));
            }
            rows.Add(cells);
        }

        // Cues with no words add no row, so the number of rows can be smaller than the number of
        // cues.
        return Zenrenor.Core.Recognition.RecognisedText.FromLines(rows);
    }
}

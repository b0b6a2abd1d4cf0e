using Zenrenor.Core.Recognition;

namespace Zenrenor.Core.Library;

/// <summary>
/// Raised once a capture image has been read.
/// </summary>
public sealed class RecognitionProgressEventArgs : EventArgs
{
    public required long CaptureId { get; init; }
    public required string Path { get; init; }
    public required int WordCount { get; init; }
}

/// <summary>
/// Reads capture images after the fact.
/// </summary>
/// <remarks>
/// A screen grab never waits for this, and neither does its thumbnail. OCR fills in behind the scenes.
///
/// Rows being read are tracked in an in-process set and excluded from the next request for
/// pending work, and at most <c>maxConcurrency</c> images are read at once.
///
/// <b>Shutdown.</b> <see cref="DisposeAsync"/> cancels the pump and waits for it to finish.
/// </remarks>
public sealed class TextRecognitionQueue : IAsyncDisposable
{
    private readonly LibraryIndex _index;
    private readonly Func<string, CancellationToken, Task<RecognisedText>> _recognise;
    private readonly SemaphoreSlim _concurrency;
    /// <summary>
    /// Ids of rows claimed by a running batch; only touched under _inFlightGate, because the pump
    /// and a drain can run batches at once.
    /// </summary>
    private readonly HashSet<long> _inFlight = new();
    private readonly object _inFlightGate = new();
    private readonly CancellationTokenSource _stopping = new();

    private Task? _pump;

    /// <summary>
    /// How long the pump waits between checks when there is nothing to recognise.
    /// </summary>
    public TimeSpan IdleDelay { get; init; } = TimeSpan.FromSeconds(5);

    /// <param name="index">The index holding the rows to be filled in.</param>
    /// <param name="recognise">
    /// How an image is read. Injected rather than constructed here so that the client, or its
    /// absence, is decided where the settings are.
    /// </param>
    /// <param name="maxConcurrency">
    /// How many images are read at once; at least 1.
    /// </param>
    public TextRecognitionQueue(
        LibraryIndex index, Func<string, CancellationToken, Task<RecognisedText>> recognise,
        int maxConcurrency = 2)
    {
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(recognise);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxConcurrency, 1);

        _index = index;
        _recognise = recognise;
        // Caps the reads themselves, not the batch: every row in a batch gets a task, but only
        // this many are past WaitAsync at once.
        _concurrency = new SemaphoreSlim(maxConcurrency, maxConcurrency);

        // One batch carries enough rows to keep every concurrent reader busy.
        BatchSize = Math.Max(8, maxConcurrency * 4);
    }

    /// <summary>
    /// How many pending rows a single pass claims at once.
    /// </summary>
    /// <remarks>
    /// Bounding each pass means one large backlog is worked through in batches rather than
    /// claimed in a single request.
    /// </remarks>
    public int BatchSize { get; init; }

    /// <summary>
    /// Raised on the pump's thread, once per recognised image.
    /// </summary>
    public event EventHandler<RecognitionProgressEventArgs>? Progress;

    /// <summary>Rows recognised since this process started.</summary>
    public int Recognised { get; private set; }

    /// <summary>Rows that could not be recognised. They are marked failed, not retried.</summary>
    public int Failed { get; private set; }

    /// <summary>
    /// Recognises pending rows until none remain, then returns.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The same machinery the background pump runs, awaited to completion. An indexing pass
    /// calls this and keeps its own progress.
    /// </para>
    /// <para>
    /// Rows already being read are excluded through <c>_inFlight</c>.
    /// </para>
    /// </remarks>
    /// <param name="cancellationToken">
    /// Checked between batches and passed on to each batch.
    /// </param>
    public async Task<int> DrainAsync(CancellationToken cancellationToken = default)
    {
        var total = 0;
        while (cancellationToken.IsCancellationRequested is false)
        {
            var batch = await RunOnceAsync(cancellationToken).ConfigureAwait(false);
            if (batch is 0)
            {
                break;
            }

            total += batch;
        }

        return total;
    }

    /// <summary>
    /// Recognises up to <see cref="BatchSize"/> pending rows and returns how many were examined.
    /// </summary>
    /// <remarks>
    /// The pump's polling loop is a loop over this. Each batch awaits its own tasks before returning.
    /// </remarks>
    /// <returns>0 when nothing was pending at all, otherwise the size of the batch that was run.</returns>
    public async Task<int> RunOnceAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlySet<long> excluded;
        lock (_inFlightGate)
        {
            // Copied under the lock so the index query never sees the set while another batch
            // changes it.
            excluded = new HashSet<long>(_inFlight);
        }

        // Between this query and the claim below another caller can receive the same rows; the
        // exclusion only covers batches already claimed.
        var batch = _index.PendingRecognition(BatchSize, excluded);
        if (batch.Count is 0)
        {
            return 0;
        }

        lock (_inFlightGate)
        {
            foreach (var record in batch)
            {
                _inFlight.Add(record.Id);
            }
        }

        try
        {
            var tasks = new List<Task>(batch.Count);
            foreach (var record in batch)
            {
                tasks.Add(RecogniseOneAsync(record, cancellationToken));
            }

            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        finally
        {
            // Released even on failure or cancellation, so those rows are offered again on the
            // next query rather than excluded for good.
            lock (_inFlightGate)
            {
                foreach (var record in batch)
                {
                    _inFlight.Remove(record.Id);
                }
            }
        }

        return batch.Count;
    }

    private async Task RecogniseOneAsync(CaptureRecord record, CancellationToken cancellationToken)
    {
        // Cancellation while waiting throws before the try, so a slot that was never taken is
        // never released.
        await _concurrency.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            try
            {
                // A file that is not on this machine is deferred rather than
                // failed: opening it is what would download it, and a recall
                // granted on sight, in the background, for an unknown number of
                // files, is not something an indexing pass is asking for.
                if (CloudFiles.IsCloudOnly(record.Path))
                {
                    _index.SetOcrState(record.Id, OcrState.Deferred);
                    return;
                }

                // The file can disappear between the index being built and the pump
                // reaching it; such a row cannot be read and is marked failed.
                if (File.Exists(record.Path) is false)
                {
                    _index.SetOcrState(record.Id, OcrState.Failed);
                    // Failed is incremented from concurrent tasks without synchronisation, so the
                    // counts are approximate when more than one image is read at once.
                    Failed++;
                    return;
                }

                // The stamp is taken before the slow read and stored with its text.
                var stampBefore = ContentStamp.Of(record.Path);

                // The stamp taken above goes with the text, so a file changed during the read
                // keeps the stamp from before the change.
                var read = await _recognise(record.Path, cancellationToken).ConfigureAwait(false);

                _index.SetRecognisedText(record.Id, read, stampBefore);
                Recognised++;
                // Raised after the text is stored, so a handler that throws lands in the catch
                // below and the row is re-marked even though its text was saved.
                Progress?.Invoke(this, new RecognitionProgressEventArgs
                {
                    CaptureId = record.Id,
                    Path = record.Path,
                    WordCount = read.Words.Count,
                });
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves the row's state untouched, so it stays pending for a later
                // pass.
                throw;
            }
            catch (Exception caught)
            {
                // A file that refuses to download is a transient failure, not a file
                // that cannot be read. Marking it Failed would cost the operator the
                // one thing this feature is for, on a file that was never examined.
                _index.SetOcrState(
                    record.Id,
                    CloudFiles.IsHydrationFailure(caught) ? OcrState.Deferred : OcrState.Failed);
                // Deferred outcomes here are still counted as Failed.
                Failed++;
            }
        }
        finally
        {
            _concurrency.Release();
        }
    }

    /// <summary>
    /// Starts the background pump.
    /// </summary>
    /// <remarks>
    /// The pump is a separate <b>task</b>, not a separate process.
    /// </remarks>
    public void Start()
    {
        if (_pump is not null)
        {
            throw new InvalidOperationException("The queue is already running.");
        }

        // Task.Run keeps the first wait for the index off the caller's thread.
        _pump = Task.Run(PumpAsync);
    }

    private async Task PumpAsync()
    {
        var token = _stopping.Token;
        while (token.IsCancellationRequested is false)
        {
            try
            {
                var examined = await RunOnceAsync(token).ConfigureAwait(false);
                if (examined is 0)
                {
                    // Nothing pending: wait before looking for new work.
                    await Task.Delay(IdleDelay, token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Raised by cancellation of the stop token, either in the delay or in the batch.
                break;
            }
            catch (Exception)
            {
                // One failed pass must not end the pump for every file that follows it.
                try
                {
                    // The pause after a failed pass keeps a pass that keeps failing from spinning
                    // the loop.
                    await Task.Delay(IdleDelay, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Any image not finished stays pending for the next process.
        await _stopping.CancelAsync().ConfigureAwait(false);

        if (_pump is not null)
        {
            try
            {
                await _pump.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Expected: the pump honoured the cancellation above.
            }
        }

        // Disposed only after the pump has finished, so no batch can still be waiting on or
        // releasing the semaphore.
        _stopping.Dispose();
        _concurrency.Dispose();
    }
}

using SkiaSharp;

namespace Zenrenor.Core.Stitching;

/// <summary>
/// Joins successive frames of a scrolling window into one tall image.
///
/// <para>
/// The output assembles as three runs: the frozen header and frozen footer reported by the band
/// detector, and the stitched body between them. The footer is taken from the most recent frame.
/// </para>
/// </summary>
public sealed class FrameStitcher : IFrameStitcher, IDisposable {
    /// <summary>
    /// This is attached to the build message whenever every seam is the origin or added no rows.
    /// </summary>
    internal const string NothingJoinedMessage =
        "Only one frame was captured, so this is a single screenshot rather than a stitched page. " +
        "The view may not have scrolled, or every later frame was rejected.";

    private readonly StitchOptions _options;
    private readonly StaticBandDetector _bands;

    /// <summary>Body rows and their hashes, in output order.</summary>
    private readonly List<byte[]> _body = [];
    private readonly List<ulong> _bodyHashes = [];

    private readonly List<StitchSeam> _seams = [];
    private List<byte[]> _header = [];
    private List<ulong> _headerHashes = [];
    private int _footerHeight;
    private byte[][] _footer = Array.Empty<byte[]>();
    private int _width;
    private int _frameHeight;
    private int _frameCount;
    private bool _disposed;
    private SKAlphaType _alphaType = SKAlphaType.Premul;

    public FrameStitcher(StitchOptions? options = null) {
        _options = options ?? StitchOptions.Default;
        _bands = new StaticBandDetector(_options);
    }

    public int Width => _width;
    /// <summary>
    /// Header, body and footer are disjoint, so the output height is their sum; a 60-row header,
    /// 900-row body and 40-row footer give 1000.
    /// </summary>
    public int OutputHeight => _header.Count + _body.Count + _footerHeight;
    public int OutputExtent => OutputHeight;
    public int FrameCount => _frameCount;
    public int HeaderRows => _header.Count;
    public int FooterRows => _footerHeight;
    public IReadOnlyList<StitchSeam> Seams => _seams;
    public string? Refusal { get; private set; }

    /// <summary>True when frames were captured but nothing beyond the first frame was joined.</summary>
    public bool NothingWasJoined =>
        _frameCount > 0 && _seams.All(static s => s.Confidence == SeamConfidence.Origin || s.NewRows == 0);

    public StitchAppendResult Append(SKBitmap bitmap, int? measuredScrollDelta = null) {
        ArgumentNullException.ThrowIfNull(bitmap);
        using var frame = StitchFrame.FromBitmap(bitmap);
        return Append(frame, measuredScrollDelta);
    }

    public StitchAppendResult Append(StitchFrame frame, int? measuredScrollDelta = null) {
        ArgumentNullException.ThrowIfNull(frame);
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (Refusal is not null) {
            return new StitchAppendResult(StitchAppendStatus.Refused, 0, null, Refusal);
        }

        // The first frame sets width, height and alpha for the whole capture; every later frame
        // must match them or is rejected.
        if (_frameCount == 0) {
            return AcceptFirstFrame(frame);
        }

        if (frame.Width != _width) {
            return new StitchAppendResult(StitchAppendStatus.Rejected, 0, null,
                $"Frame width changed from {_width} to {frame.Width}; the window was resized mid-capture.");
        }
        if (frame.Height != _frameHeight) {
            return new StitchAppendResult(StitchAppendStatus.Rejected, 0, null,
                $"Frame height changed from {_frameHeight} to {frame.Height}; the window was resized mid-capture.");
        }

        // Bands are refreshed before the overlap search, because moving rows between header, body
        // and footer changes what the search compares against.
        _bands.Observe(frame);
        ApplyBands();
        // The footer is replaced with this frame's bottom rows every time, so the output's footer
        // always comes from the latest accepted-size frame.
        CaptureFooter(frame);

        var top = _header.Count;
        // A 1000-row frame with a 60-row header and 40-row footer leaves 900 visible body rows to
        // match and join.
        var visible = frame.Height - top - _footerHeight;
        if (visible <= 0) {
            return new StitchAppendResult(StitchAppendStatus.Rejected, 0, null,
                "The detected header and footer cover the whole frame; there is nothing left to stitch.");
        }

        var bodyRows = frame.Slice(top, visible);
        var match = OverlapDetector.Find(new RowListSource(_body, _bodyHashes, _width), bodyRows,
            measuredScrollDelta, _options);

        int overlap;
        SeamConfidence confidence;
        string? note = null;

        if (match is { } m) {
            overlap = m.OverlapRows;
            confidence = m.Confidence;
            if (confidence == SeamConfidence.Ambiguous) {
                note = $"{m.CandidateCount} overlaps matched equally well; the page repeats itself here.";
            }
        } else if (measuredScrollDelta is { } delta and > 0) {
            confidence = SeamConfidence.MeasuredFallback;
            if (delta < visible) {
                // The measured distance is how many rows are new, so the rest of the visible rows
                // overlap: 900 visible with a 300-row scroll gives a 600-row overlap.
                overlap = visible - delta;
                note = $"No overlap could be confirmed; joined at the measured scroll distance of {delta} rows.";
            } else if (delta == visible) {
                // Exactly one visible extent: end to end with no overlap is not a loss.
                overlap = 0;
                note = "No overlap could be confirmed; the page moved exactly one screen, so the frames " +
                       "were joined end to end.";
            } else {
                overlap = 0;
                note = $"The page moved {delta} rows but only {visible} were visible, so {delta - visible} rows " +
                       "were never on screen and are missing at this join.";
            }
        } else {
            // Neither comparison nor measurement: join end to end rather than invent a fit.
            overlap = 0;
            confidence = SeamConfidence.MeasuredFallback;
            note = "No overlap could be confirmed and no scroll distance was measured; the frames were joined end to end.";
        }

        var newRows = visible - overlap;
        // No row is appended here, but the frame is still counted so the end-of-content logic sees
        // it as an empty frame.
        if (newRows <= 0) {
            // The page repeated itself exactly. That is real information, not a rejection.
            if (confidence == SeamConfidence.Ambiguous) {
                // Only ambiguous repeats get a seam, so the uncertainty is visible in the seam
                // list; a confirmed repeat leaves no trace.
                var amend = new StitchSeam(_frameCount, OutputHeight, overlap, 0, confidence,
                    note ?? "The page repeats itself; whether this frame carried new content could not be established.");
                _seams.Add(amend);
                _frameCount++;
                return new StitchAppendResult(StitchAppendStatus.NoNewContent, 0, amend, amend.Note);
            }
            _frameCount++;
            return new StitchAppendResult(StitchAppendStatus.NoNewContent, 0, null, null);
        }

        var project = OutputHeight + newRows;
        // The size guard runs on the projected height before anything is recorded, so a refused
        // frame leaves the body unchanged and every later append is refused.
        if (StitchGuard.Refuse(_width, project, _options) is { } refusal) {
            Refusal = refusal;
            return new StitchAppendResult(StitchAppendStatus.Refused, 0, null, refusal);
        }

        var seam = new StitchSeam(_frameCount, OutputHeight, overlap, newRows, confidence, note);
        _seams.Add(seam);
        // Rows are copied out of the frame because the frame may be disposed once this call
        // returns.
        for (var y = overlap; y < visible; y++) {
            _body.Add(bodyRows.GetRow(y).ToArray());
            _bodyHashes.Add(bodyRows.GetRowHash(y));
        }
        _frameCount++;
        // After the first real append, the body's bottom rows are no longer first-frame rows, so a
        // growing footer band must stop trimming them.
        _bodyIsFirstFrameOnly = false;
        return new StitchAppendResult(StitchAppendStatus.Appended, newRows, seam, null);
    }

    /// <summary>
    /// True until a later frame has appended rows; until then the body's bottom rows may still turn
    /// out to be footer.
    /// </summary>
    private bool _bodyIsFirstFrameOnly = true;

    /// <summary>
    /// Match a candidate frame against the stitched body without recording anything.
    ///
    /// <para>
    /// This lets a driver verify before it appends, so a frame that cannot be matched can be retried
    /// instead of written down.
    /// </para>
    /// </summary>
    public OverlapMatch? Probe(StitchFrame frame) {
        ArgumentNullException.ThrowIfNull(frame);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Unlike append, a probe never accepts a first frame and never refreshes the bands, so it
        // reflects the current header and footer split only.
        if (_frameCount == 0 || frame.Width != _width || frame.Height != _frameHeight) {
            return null;
        }
        var top = _header.Count;
        var visible = frame.Height - top - _footerHeight;
        if (visible <= 0) {
            return null;
        }
        return OverlapDetector.Find(new RowListSource(_body, _bodyHashes, _width), frame.Slice(top, visible),
            null, _options);
    }

    /// <summary>
    /// True when the whole visible region of this frame already appears, row for row and in order,
    /// somewhere in the stitched body.
    /// </summary>
    public bool AlreadyContains(StitchFrame frame) {
        ArgumentNullException.ThrowIfNull(frame);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_frameCount == 0 || frame.Width != _width) {
            return false;
        }
        var top = _header.Count;
        var visible = frame.Height - top - _footerHeight;
        // A visible region taller than the body cannot be contained anywhere, so it returns false
        // without scanning.
        if (visible <= 0 || visible > _body.Count) {
            return false;
        }
        // The first hash gates each start position so the full run is compared only where the
        // leading row already matches.
        var first = frame.GetRowHash(top);
        for (var at = 0; at <= _body.Count - visible; at++) {
            if (_bodyHashes[at] != first) {
                continue;
            }
            var same = true;
            for (var i = 1; i < visible && same; i++) {
                same = _bodyHashes[at + i] == frame.GetRowHash(top + i);
            }
            if (same) {
                return true;
            }
        }
        return false;
    }

    private StitchAppendResult AcceptFirstFrame(StitchFrame frame) {
        if (StitchGuard.Refuse(frame.Width, frame.Height, _options) is { } refusal) {
            Refusal = refusal;
            return new StitchAppendResult(StitchAppendStatus.Refused, 0, null, refusal);
        }
        _width = frame.Width;
        _frameHeight = frame.Height;
        _alphaType = frame.AlphaType;
        for (var y = 0; y < frame.Height; y++) {
            _body.Add(frame.GetRow(y).ToArray());
            _bodyHashes.Add(frame.GetRowHash(y));
        }
        // The first frame usually carries a sticky header, but only the band detector proves one;
        // committing the whole frame as header here would freeze a duplicate of the body.
        _bands.Observe(frame);
        _frameCount = 1;
        var seam = new StitchSeam(0, 0, 0, frame.Height, SeamConfidence.Origin, null);
        _seams.Add(seam);
        return new StitchAppendResult(StitchAppendStatus.Appended, frame.Height, seam, null);
    }

    private void ApplyBands() {
        var keepHeader = _bands.TopBand;
        if (keepHeader > _header.Count) {
            // A header band grows downward into frame rows that were already stitched as body.
            var grow = Math.Min(keepHeader - _header.Count, _body.Count);
            _header.AddRange(_body.GetRange(0, grow));
            _headerHashes.AddRange(_bodyHashes.GetRange(0, grow));
            _body.RemoveRange(0, grow);
            _bodyHashes.RemoveRange(0, grow);
        } else if (keepHeader < _header.Count) {
            // A header turned out to be body: hand its rows back.
            var give = _header.Count - keepHeader;
            // Returned rows go back to the top of the body in their original order, so the output
            // row sequence is unchanged.
            _body.InsertRange(0, _header.GetRange(keepHeader, give));
            _bodyHashes.InsertRange(0, _headerHashes.GetRange(keepHeader, give));
            _header.RemoveRange(keepHeader, give);
            _headerHashes.RemoveRange(keepHeader, give);
        }

        if (_bodyIsFirstFrameOnly) {
            // While the body holds only the first frame, its bottom rows that the footer band now
            // covers are footer, not body.
            var keepFooter = _bands.BottomBand;
            if (keepFooter > _footerHeight) {
                // Trimming happens only while the body is the first frame alone; after that,
                // footer growth changes the height of the footer region without removing stitched
                // rows.
                var take = Math.Min(keepFooter - _footerHeight, _body.Count);
                _body.RemoveRange(_body.Count - take, take);
                _bodyHashes.RemoveRange(_bodyHashes.Count - take, take);
            }
            _footerHeight = keepFooter;
        } else {
            _footerHeight = _bands.BottomBand;
        }
    }

    private void CaptureFooter(StitchFrame frame) {
        if (_footerHeight <= 0) {
            _footer = Array.Empty<byte[]>();
            return;
        }
        var rows = new byte[_footerHeight][];
        var first = frame.Height - _footerHeight;
        for (var i = 0; i < _footerHeight; i++) {
            rows[i] = frame.GetRow(first + i).ToArray();
        }
        _footer = rows;
    }

    /// <summary>
    /// The size guard runs again here because bands may have moved rows since the last append; the
    /// message is set even on success.
    /// </summary>
    public SKBitmap? Build(out string? message) {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_frameCount == 0) {
            message = Refusal ?? "Nothing was captured.";
            return null;
        }

        var height = OutputHeight;
        if (StitchGuard.Refuse(_width, height, _options) is { } refusal) {
            message = refusal;
            return null;
        }

        var bitmap = new SKBitmap(new SKImageInfo(_width, height, SKColorType.Bgra8888, _alphaType));
        var pixels = bitmap.GetPixels();
        if (pixels == IntPtr.Zero) {
            bitmap.Dispose();
            message = $"Could not allocate the {_width} by {height} stitched image.";
            return null;
        }

        var rowBytes = _width * 4;
        // Skia may pad rows, so each copy starts at the bitmap's stride while writing only width
        // times four bytes.
        var stride = bitmap.RowBytes;
        var row = 0;
        void Copy(byte[] source) {
            System.Runtime.InteropServices.Marshal.Copy(source, 0, pixels + row * stride, rowBytes);
            row++;
        }

        foreach (var r in _header) {
            Copy(r);
        }
        foreach (var r in _body) {
            Copy(r);
        }
        foreach (var r in _footer) {
            Copy(r);
        }

        message = Refusal ?? (NothingWasJoined ? NothingJoinedMessage : null);
        return bitmap;
    }

    public void Dispose() {
        _body.Clear();
        _bodyHashes.Clear();
        _header.Clear();
        _headerHashes.Clear();
        _footer = Array.Empty<byte[]>();
        _disposed = true;
    }
}

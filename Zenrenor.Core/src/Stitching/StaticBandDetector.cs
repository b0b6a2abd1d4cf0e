namespace Zenrenor.Core.Stitching;

/// <summary>
/// Finds rows that do not move during a pan, such as a pinned header or
/// footer.
///
/// A row counts as band only while it hashes identically to the first frame
/// of the current reference; one change removes it for good. The band is
/// read from the top and bottom edges inward and is capped at
/// <see cref="StitchOptions.MaxStaticBandFraction"/> of the height.
///
/// This stays on row hashes and nothing else.
/// </summary>
public sealed class StaticBandDetector
{
    private readonly StitchOptions _options;

    // One flag per row the first time it is seen, and it is only ever
    // cleared.
    private ulong[]? _reference;
    private bool[]? _stillIdentical;
    private int _framesObserved;

    public StaticBandDetector(StitchOptions? options = null)
    {
        _options = options ?? StitchOptions.Default;
    }

    /// <summary>How many distinct frames have been observed.</summary>
    public int FramesObserved => _framesObserved;

    /// <summary>Whether at least two distinct frames have been observed.</summary>
    public bool HasEvidence => _framesObserved >= 2;

    /// <summary>Height of the fixed band at the top, in pixel rows.</summary>
    public int TopBand { get; private set; }

    /// <summary>Height of the fixed band at the bottom, in pixel rows.</summary>
    public int BottomBand { get; private set; }

    /// <summary>
    /// Records one frame. The first frame, or one of a different height,
    /// establishes the reference.
    /// </summary>
    public void Observe(StitchFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);

        // A height change throws away all evidence, because rows no longer correspond.
        if (_reference is null || _stillIdentical is null || _reference.Length != frame.Height)
        {
            _reference = frame.CopyRowHashes();
            _stillIdentical = new bool[frame.Height];
            Array.Fill(_stillIdentical, true);
            _framesObserved = 1;
            TopBand = 0;
            BottomBand = 0;
            return;
        }

        var anyChange = false;

        for (var row = 0; row < frame.Height; row++)
        {
            if (frame.GetRowHash(row) != _reference[row])
            {
                _stillIdentical[row] = false;
                anyChange = true;
            }
        }

        // A frame identical to the reference is not counted, so HasEvidence needs real movement.
        if (!anyChange) return;

        _framesObserved++;
        Recompute(frame.Height);
    }

    private void Recompute(int height)
    {
        var stillIdentical = _stillIdentical!;

        var top = 0;
        while (top < height && stillIdentical[top]) top++;

        var bottom = 0;
        while (bottom < height - top && stillIdentical[height - 1 - bottom]) bottom++;

        // Up to the configured fraction of the height counts as band and the
        // remainder as the part that has to move. Past that there is no
        // evidence any scrolling was seen at all.
        var limit = (int)(height * _options.MaxStaticBandFraction);
        // Guards a negative MaxStaticBandFraction.
        if (limit < 0) limit = 0;
        if (top + bottom > limit)
        {
            // The top band keeps priority; bottom gets what remains of the limit. With height 1000
            // and fraction 0.4, top 300 and bottom 200 become 300 and 100.
            bottom = Math.Max(0, Math.Min(bottom, limit - Math.Min(top, limit)));
            top = Math.Min(top, limit);
        }

        // The second frame sets the band; later frames can only narrow it,
        // which never keeps content that a later frame shows moving.
        TopBand = _framesObserved == 2 ? top : Math.Min(TopBand, top);
        BottomBand = _framesObserved == 2 ? bottom : Math.Min(BottomBand, bottom);
    }
}

/*
 * Presents a run of another row source without copying, with index 0 mapped to the inner source's
 * row at the offset.
 */
namespace Zenrenor.Core.Stitching;

/// <summary>A contiguous run of rows of another row source.</summary>
internal sealed class RowWindow : IRowSource {
    private readonly IRowSource _inner;
    private readonly int _offset;

    public RowWindow(IRowSource inner, int offset, int count) {
        // Offset 5 with count 10 over 12 rows is rejected here, before any read could go past the
        // end.
        if (offset < 0 || count < 0 || offset + count > inner.RowCount) {
            throw new ArgumentOutOfRangeException(nameof(offset),
                $"Window [{offset},{offset + count}) does not fit inside {inner.RowCount} rows.");
        }
        _inner = inner;
        _offset = offset;
        RowCount = count;
    }

    public int RowCount { get; }
    public int Width => _inner.Width;

    public ulong GetRowHash(int index) => _inner.GetRowHash(_offset + index);

    public ReadOnlySpan<byte> GetRow(int index) => _inner.GetRow(_offset + index);
}

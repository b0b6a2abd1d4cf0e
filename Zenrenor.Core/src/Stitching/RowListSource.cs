/*
 * Exposes the stitcher's row and hash lists as an IRowSource by reference, so readers see the live
 * lists; both lists must stay the same length.
 */
namespace Zenrenor.Core.Stitching;

/// <summary>Row source over lists of rows and their hashes.</summary>
internal sealed class RowListSource : IRowSource {
    private readonly List<byte[]> _rows;
    private readonly List<ulong> _hashes;

    public RowListSource(List<byte[]> rows, List<ulong> hashes, int width) {
        _rows = rows;
        _hashes = hashes;
        Width = width;
    }

    public int RowCount => _rows.Count;
    public int Width { get; }

    public ulong GetRowHash(int index) => _hashes[index];

    public ReadOnlySpan<byte> GetRow(int index) => _rows[index];
}

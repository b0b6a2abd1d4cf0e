namespace Zenrenor.Core.Stitching;

/// <summary>Rows of Bgra8888 pixels with a hash per row, over a frame or the stitched output.</summary>
public interface IRowSource
{
    int RowCount { get; }
    int Width { get; }
    ulong GetRowHash(int index);
    ReadOnlySpan<byte> GetRow(int index);
}

using System.Runtime.InteropServices;

namespace Zenrenor.Core.Stitching;

/// <summary>
/// FNV-1a over one row of pixels, taking a row eight bytes at a time.
///
/// Rows, not pixels, are hashed because a capturer is normally moving the
/// content vertically, so horizontal alignment holds and a row compared whole
/// answers "is this the same strip of screen" immediately.
/// </summary>
public static class RowHash
{
    // FNV-1a is not cryptographic; it only has to tell rows apart, and its
    // multiply spreads a difference of one bit across the whole 64-bit result.
    private const ulong OffsetBasis = 14695981039346656037;
    private const ulong Prime = 1099511628211;

    public static ulong Compute(ReadOnlySpan<byte> row)
    {
        var hash = OffsetBasis;

        // The cast reads as many whole eight-byte words as fit, in machine byte order, so hashes
        // are comparable only on one machine.
        var wide = MemoryMarshal.Cast<byte, ulong>(row);
        foreach (var value in wide)
        {
            hash ^= value;
            hash *= Prime;
        }

        // Leftover bytes past the last whole word are mixed in one at a time; Bgra rows are
        // multiples of four, so at most four.
        for (var index = wide.Length * 8; index < row.Length; index++)
        {
            hash ^= row[index];
            hash *= Prime;
        }

        return hash;
    }
}

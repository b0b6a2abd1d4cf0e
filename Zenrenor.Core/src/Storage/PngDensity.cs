using System;
using System.Buffers.Binary;
using Zenrenor.Core.Library;

namespace Zenrenor.Core.Storage;

/// <summary>
/// Writes a PNG's intended print density into its <c>pHYs</c> chunk.
///
/// Densities at or below 96 dpi are left out: the file is returned unchanged.
/// </summary>
public static class PngDensity
{
    private const int NativeDpi = 96;

    // The 8-byte signature plus the 25-byte IHDR chunk.
    private const int IhdrEnd = 33;

    private const double MetresPerInch = 0.0254;

    /// <summary>
    /// Rewrites the PNG with a <c>pHYs</c> chunk carrying the given density.
    ///
    /// Returns the ORIGINAL bytes when the density is not above 96 dpi or the data does not start
    /// with an IHDR chunk.
    /// </summary>
    public static byte[] Stamp(byte[] png, int dpi)
    {
        ArgumentNullException.ThrowIfNull(png);

        // A density of 96 dpi or lower is treated as the default, so no chunk is written for it.
        if (dpi <= NativeDpi)
        {
            return png;
        }

        // The chunk lands directly after the IHDR, which must be the first chunk.
        if (png.Length < IhdrEnd
            || png[12] != (byte)'I' || png[13] != (byte)'H' || png[14] != (byte)'D' || png[15] != (byte)'R')
        {
            return png;
        }

        // Pixels per metre, rounded.
        var perMetre = (int)Math.Round(dpi / MetresPerInch);
        var payload = new byte[9];
        WriteBigEndian(payload, 0, perMetre);
        WriteBigEndian(payload, 4, perMetre);
        // Unit: metre.
        payload[8] = 1;

        var type = System.Text.Encoding.ASCII.GetBytes("pHYs");
        var offset = IhdrEnd;
        // Length, type, the 9-byte payload and the CRC make 21 bytes.
        var chunk = new byte[4 + 4 + payload.Length + 4];
        WriteBigEndian(chunk, 0, payload.Length);
        type.CopyTo(chunk, 4);
        payload.CopyTo(chunk, 8);

        // The CRC covers both the type and the payload, but not the length.
        WriteBigEndian(chunk, 8 + payload.Length, (int)CaptureFileTags.Crc32.Of(type, payload));

        // An existing pHYs chunk is left out, so the file holds only the new one. It must come
        // before the image data, so the search stops at IDAT (or IEND), the only chunks after the
        // IHDR whose name starts with 'I'.
        var found = png.Length;
        var removed = 0;
        for (var at = offset; at + 8 <= png.Length && png[at + 4] != (byte)'I';)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
            if (length < 0 || length > png.Length - at - 12)
            {
                break;
            }
            if (png.AsSpan(at + 4, 4).SequenceEqual(type))
            {
                found = at;
                removed = 12 + length;
                break;
            }
            at += 12 + length;
        }

        var result = new byte[png.Length - removed + chunk.Length];
        Buffer.BlockCopy(png, 0, result, 0, offset);
        Buffer.BlockCopy(chunk, 0, result, offset, chunk.Length);
        // Everything else after the IHDR is copied on unchanged.
        Buffer.BlockCopy(png, offset, result, offset + chunk.Length, found - offset);
        Buffer.BlockCopy(png, found + removed, result, found + chunk.Length, png.Length - found - removed);
        return result;
    }

    private static void WriteBigEndian(byte[] buffer, int offset, int value)
    {
        buffer[offset] = (byte)(value >> 24);
        buffer[offset + 1] = (byte)(value >> 16);
        buffer[offset + 2] = (byte)(value >> 8);
        buffer[offset + 3] = (byte)value;
    }
}

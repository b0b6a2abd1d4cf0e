namespace Zenrenor.Core.Export;

/// <summary>
/// The LZW compression GIF uses for its palette indices, written out here rather than delegated
/// to an encoder.
/// </summary>
internal static class LzwCompressor
{
    /// <summary>GIF never grows beyond 12 bits, which is what bounds a code table to 4096 entries.</summary>
    private const int MaximumCodeWidth = 12;

    /// <summary>
    /// Codes run from 0 to 4095.
    /// </summary>
    private const int MaximumCode = 1 << MaximumCodeWidth;

    /// <summary>
    /// Compresses one frame's indices and writes them as length-prefixed sub-blocks.
    /// </summary>
    public static void Compress(byte[] indices, int minimumCodeSize, BinaryWriter writer)
    {
        // Example: minimumCodeSize 8 gives clear 256, end 257, a first free code of 258 and a
        // starting width of 9.
        var clear = 1 << minimumCodeSize;
        var end = clear + 1;

        // Keyed by the code of the string so far plus the next index. The value is the code for
        // the longer string.
        var table = new Dictionary<(int Code, byte Index), int>(MaximumCode);
        var next = end + 1;
        var width = minimumCodeSize + 1;

        var packer = new BitPacker(writer);
        packer.Write(clear, width);

        if (indices.Length == 0)
        {
            packer.Write(end, width);
            packer.Finish();
            return;
        }

        // Every index must be below clear, i.e. fit in minimumCodeSize bits, or it would read as a
        // control code.
        int current = indices[0];

        for (var i = 1; i < indices.Length; i++)
        {
            var symbol = indices[i];

            if (table.TryGetValue((current, symbol), out var code))
            {
                current = code;
                continue;
            }

            packer.Write(current, width);

            if (next < MaximumCode)
            {
                table[(current, symbol)] = next++;

                // 1 << width == 2^width must leave room for one more code that fits in width bits,
                // so the width grows as soon as the next free slot itself needs the extra bit -
                // not a run earlier and not a run later.
                if (next > (1 << width) && width < MaximumCodeWidth)
                {
                    // Example: at width 9, assigning code 512 makes next 513, which is above 512,
                    // so the width becomes 10.
                    width++;
                }
            }
            else
            {
                // Out of room only happens on a long run through varied colours. Reset rather than
                // letting new codes grow past what an older decoder will accept.
                packer.Write(clear, width);
                // After a clear code the decoder starts over too, so the table, the next code and
                // the width all return to their starting values together.
                table.Clear();
                next = end + 1;
                width = minimumCodeSize + 1;
            }

            current = symbol;
        }

        // The string still being matched has not been written yet.
        packer.Write(current, width);
        packer.Write(end, width);
        packer.Finish();
    }

    /// <summary>
    /// GIF packs codes least-significant bit first and breaks what it has left into blocks of at
    /// most 255 bytes, each preceded by its length - so a code can straddle a block boundary and
    /// the packer has to be able to suspend mid-code.
    /// </summary>
    private sealed class BitPacker
    {
        private readonly BinaryWriter _writer;
        private readonly byte[] _block = new byte[255];
        private int _blockLength;
        private int _bitBuffer;
        private int _bitCount;

        public BitPacker(BinaryWriter writer) => _writer = writer;

        public void Write(int code, int width)
        {
            // This is at most 7 leftover bits plus a 12-bit code, so the buffer never holds more
            // than 19 bits.
            _bitBuffer |= code << _bitCount;
            _bitCount += width;

            while (_bitCount >= 8)
            {
                Emit((byte)(_bitBuffer & 0xFF));
                _bitBuffer >>= 8;
                _bitCount -= 8;
            }
        }

        public void Finish()
        {
            if (_bitCount > 0)
            {
                // The last partial byte is padded with zero high bits.
                Emit((byte)(_bitBuffer & 0xFF));
                _bitBuffer = 0;
                _bitCount = 0;
            }

            // No zero-length terminator is written here; the caller ends the image data.
            FlushBlock();
        }

        private void Emit(byte value)
        {
            _block[_blockLength++] = value;
            // 255 because each block's length prefix is a single byte.
            if (_blockLength == _block.Length)
            {
                FlushBlock();
            }
        }

        private void FlushBlock()
        {
            if (_blockLength == 0)
            {
                return;
            }

            _writer.Write((byte)_blockLength);
            _writer.Write(_block, 0, _blockLength);
            _blockLength = 0;
        }
    }
}

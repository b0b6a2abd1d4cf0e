namespace Zenrenor.Core.Recording;

/// <summary>
/// GIF's LZW: variable-width codes, packed least significant bit first,
/// written into sub-blocks.
/// </summary>
internal static class Lzw
{
    private const int MaximumCodeWidth = 12;
    /// <summary>
    /// 4096 is the number of codes that 12 bits can represent. GIF caps the code width at 12.
    /// </summary>
    private const int MaximumCode = 1 << MaximumCodeWidth;  // 4096

    public static void Compress(byte[] indices, int minimumCodeSize, BinaryWriter writer)
    {
        var clearCode = 1 << minimumCodeSize;
        var endOfInformation = clearCode + 1;

        // Keyed on the prefix code and the next index. The dictionary is the
        // whole cost of this, so it is cleared wholesale when it fills rather
        // than ever evicting single entries.
        var dictionary = new Dictionary<(int Prefix, byte Index), int>(MaximumCode);

        // The first free code comes right after clear and end-of-information. For a minimum code
        // size of 8 these are clear 256, end 257, and first free code 258.
        var nextCode = endOfInformation + 1;
        var codeWidth = minimumCodeSize + 1;

        var packer = new BitPacker(writer);
        // A clear code opens the stream so the decoder starts from a fresh table.
        packer.Write(clearCode, codeWidth);

        // With no indices, the stream is just a clear code followed by end-of-information.
        if (indices.Length == 0)
        {
            packer.Write(endOfInformation, codeWidth);
            packer.Finish();
            return;
        }

        int prefix = indices[0];

        for (var i = 1; i < indices.Length; i++)
        {
            var symbol = indices[i];

            if (dictionary.TryGetValue((prefix, symbol), out var joined))
            {
                prefix = joined;
                continue;
            }

            // The longest known match is emitted, and then the table learns that match plus the
            // next symbol.
            packer.Write(prefix, codeWidth);

            if (nextCode < MaximumCode)
            {
                dictionary[(prefix, symbol)] = nextCode++;

                // A decoder adds a code one step behind the encoder, so it must
                // widen a step early or the two streams fall out of agreement.
                if (nextCode > (1 << codeWidth) && codeWidth < MaximumCodeWidth)
                {
                    codeWidth++;
                }
            }
            else
            {
                packer.Write(clearCode, codeWidth);
                dictionary.Clear();
                nextCode = endOfInformation + 1;
                codeWidth = minimumCodeSize + 1;
            }

            prefix = symbol;
        }

        // The pending prefix is flushed before end-of-information, so the last run of pixels is
        // not lost.
        packer.Write(prefix, codeWidth);
        packer.Write(endOfInformation, codeWidth);
        packer.Finish();
    }

    /// <summary>
    /// Packs codes LSB-first into GIF sub-blocks, filling and emitting one
    /// block at a time, since a block is never more than 255 bytes anyway.
    /// </summary>
    private sealed class BitPacker(BinaryWriter writer)
    {
        private readonly byte[] _block = new byte[255];
        private int _blockLength;
        private int _bitBuffer;
        private int _bitCount;

        public void Write(int code, int width)
        {
            // Codes stack up from the low bits. The buffer never holds more than 7 + 12 bits, so
            // an int is enough.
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
            // The final partial byte is padded with zero high bits.
            if (_bitCount > 0)
            {
                Emit((byte)(_bitBuffer & 0xFF));
                _bitBuffer = 0;
                _bitCount = 0;
            }

            FlushBlock();
        }

        private void Emit(byte value)
        {
            // A sub-block holds at most 255 data bytes, since its length is a single byte.
            _block[_blockLength++] = value;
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

            // Each sub-block is a length byte followed by its data. Empty blocks are skipped,
            // because a zero length would end the image data early.
            writer.Write((byte)_blockLength);
            writer.Write(_block, 0, _blockLength);
            _blockLength = 0;
        }
    }
}

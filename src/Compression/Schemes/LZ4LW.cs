/*
 * Decodes LZ4-style sequences in one buffer of the uncompressed size. A leading varint counts the
 * bytes at the end that are stored raw, the rest of the compressed data is loaded into the
 * buffer's tail, and output is written from the buffer's start. Each token's high nibble counts
 * literals and its low nibble gives the match length minus 4. ReadLength extends a nibble of 15
 * with bytes added until one is below 255, so 15, 255, 3 make 273.
 */
using System.IO;

namespace ManageLegion.Source.Classes.Compression.Schemes
{
    /// <summary>
    /// Compression scheme 3: an LZ4 block variant decoded in place. The compressed bytes sit at
    /// the end of the output buffer and decoding writes from its start.
    /// </summary>
    public static class LZ4LW
    {
        private static int ReadLength(byte[] buffer, ref int inputPosition, int length)
        {
            if (length == 15)
            {
                byte b;
                do
                {
                    b = buffer[inputPosition++];
                    length += b;
                }
                while (b == 255);
            }
            return length;
        }

        public static void Decompress(Stream input, int compressedSize, Stream output, int uncompressedSize)
        {
            // The number of bytes at the end that are stored as they are.
            int storedSize = 0;
            int headerSize = 0;
            int b;
            do
            {
                b = input.ReadByte();
                // Seven bits per byte, low group first: 0x85 0x01 gives 5 | 1 << 7 = 133 and
                // headerSize 2.
                storedSize |= (b & 0x7F) << 7 * headerSize++;
            }
            while ((b & 0x80) != 0);

            byte[] buffer = new byte[uncompressedSize];
            int inputPosition = uncompressedSize - (compressedSize - headerSize);
            if (input.Read(buffer, inputPosition, compressedSize - headerSize) != compressedSize - headerSize)
            {
                throw new EndOfStreamException();
            }

            int outputPosition = 0;
            // Stops once output has passed the coded part and caught up with the input position,
            // where the raw tail already sits.
            while (outputPosition < uncompressedSize - storedSize || outputPosition < inputPosition)
            {
                byte token = buffer[inputPosition++];
                int literalLength = ReadLength(buffer, ref inputPosition, token >> 4);
                for (int i = 0; i < literalLength; i++)
                {
                    buffer[outputPosition++] = buffer[inputPosition++];
                }
                int offset = buffer[inputPosition] | buffer[inputPosition + 1] << 8;
                inputPosition += 2;
                // A third byte extends large offsets: 0x00 0xE0 0x02 gives 0xE000 + (2 << 13) =
                // 0x12000.
                if (offset >= 0xE000)
                {
                    offset += buffer[inputPosition++] << 13;
                }
                int matchLength = ReadLength(buffer, ref inputPosition, token & 15) + 4;
                for (int i = 0; i < matchLength; i++)
                {
                    buffer[outputPosition] = buffer[outputPosition - offset];
                    outputPosition++;
                }
            }
            output.Write(buffer, 0, uncompressedSize);
        }
    }
}

/*
 * Compresses one GIF frame's palette indices with variable-width LZW and writes the image data
 * block: the minimum code size byte, the codes packed LSB-first into sub-blocks of at most 255
 * bytes, and the zero-length terminator.
 */
using System.Collections.Generic;
using System.IO;

namespace Valroria
{
    /// <summary>GIF LZW compressor for 8-bit palette indices (256-entry colour table).</summary>
    internal class LzwEncoder
    {
        private readonly byte[] pixels;

        public LzwEncoder(byte[] indices)
        {
            pixels = indices;
        }

        /// <summary>
        /// Writes the whole image data block. Codes start at 9 bits and grow to 12; when all 4096
        /// codes are used a clear code (256) starts a fresh table. The end code is 257.
        /// </summary>
        public void Encode(Stream output)
        {
            output.WriteByte(8);
            var block = new byte[255];
            var table = new Dictionary<int, int>();
            int n = 0, acc = 0, bits = 0, size = 9, next = 258;

            void Flush()
            {
                output.WriteByte((byte)n);
                output.Write(block, 0, n);
                n = 0;
            }
            // The width grows once the next free code no longer fits, which is when the decoder,
            // one entry behind, reaches the same width.
            void Put(int code)
            {
                acc |= code << bits;
                for (bits += size; bits >= 8; bits -= 8, acc >>= 8)
                {
                    block[n++] = (byte)acc;
                    if (n == 255) Flush();
                }
                if (next >= 1 << size && size < 12) size++;
            }

            Put(256);
            int prefix = pixels[0];
            for (int i = 1; i < pixels.Length; i++)
            {
                int key = prefix << 8 | pixels[i];
                if (table.TryGetValue(key, out int code)) { prefix = code; continue; }
                Put(prefix);
                if (next < 4096) table[key] = next++;
                else
                {
                    Put(256);
                    table.Clear();
                    next = 258;
                    size = 9;
                }
                prefix = pixels[i];
            }
            Put(prefix);
            Put(257);
            if (bits > 0) block[n++] = (byte)acc;
            if (n > 0) Flush();
            output.WriteByte(0);
        }
    }
}

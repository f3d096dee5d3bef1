/*
 * Finds the pictures in the configured folders and decodes the formats that the engine's
 * LoadImage does not take. CollectImages splits the "Picture folders" setting on |, skips missing
 * or unreadable folders and returns every picture file below them, sorted. TryDecodeRgba reads the
 * first frame of a GIF (global or local palette, transparency, interlace) and BMP files (1, 4, 8,
 * 16, 24 and 32 bits, BI_RGB and BI_BITFIELDS, bottom-up or top-down) into straight-alpha RGBA,
 * bottom row first, within the same size limits as ArtAsset.CanImport. WebP is left to the
 * system's own codec, which only Windows has, so here it is refused. Bad data gives false, never
 * an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ChartroomAtSea
{
    internal static class ImageDecoder
    {
        /// <summary>
        /// Kept in lower case, because Collect lowers each file's extension before comparing.
        /// </summary>
        private static readonly string[] Extensions = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp" };

        public static string[] CollectImages(string folders)
        {
            // Ignoring case, the set drops paths that differ only in case and keeps the result
            // sorted. Null folders act as an empty setting.
            var found = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in (folders ?? "").Split('|'))
            {
                string folder = part.Trim();
                if (folder.Length > 0 && Directory.Exists(folder)) Collect(folder, found);
            }
            var result = new string[found.Count];
            found.CopyTo(result);
            return result;
        }

        /// <summary>
        /// Walks folders recursively. A folder that cannot be read is skipped, but the files
        /// already found in it are kept.
        /// </summary>
        private static void Collect(string folder, SortedSet<string> found)
        {
            try
            {
                foreach (string file in Directory.GetFiles(folder))
                    if (Array.IndexOf(Extensions, Path.GetExtension(file).ToLowerInvariant()) >= 0) found.Add(file);
                foreach (string sub in Directory.GetDirectories(folder)) Collect(sub, found);
            }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
        }

        public static bool IsPng(byte[] b)
        {
            // Tests only the first four bytes of the PNG signature, though it requires at least
            // eight.
            return b != null && b.Length >= 8 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G';
        }

        public static bool IsJpeg(byte[] b)
        {
            return b != null && b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF;
        }

        public static bool IsWebP(byte[] b)
        {
            // A RIFF container with "WEBP" at bytes 8 to 11.
            return b != null && b.Length >= 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F'
                && b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P';
        }

        public static bool TryDecodeRgba(byte[] bytes, out byte[] rgba, out int width, out int height)
        {
            rgba = null; width = height = 0;
            // PNG and JPEG pass neither test below, so they also return false and are left to the
            // engine.
            if (!ArtAsset.CanImport(bytes) || IsWebP(bytes)) return false;
            try
            {
                if (bytes[0] == 'G' && bytes[1] == 'I' && bytes[2] == 'F') return DecodeGif(bytes, out rgba, out width, out height);
                if (bytes[0] == 'B' && bytes[1] == 'M') return DecodeBmp(bytes, out rgba, out width, out height);
            }
            catch (Exception) { }
            // The outputs are reset after any failure, so a partly filled buffer never reaches the
            // caller.
            rgba = null; width = height = 0;
            return false;
        }

        // ------------------------------------------------------------------ GIF

        private static bool DecodeGif(byte[] b, out byte[] rgba, out int width, out int height)
        {
            rgba = null;
            // The logical screen width and height are little-endian 16-bit values at bytes 6 to 9.
            width = b[6] | (b[7] << 8);
            height = b[8] | (b[9] << 8);
            int flags = b[10], background = b[11], at = 13;
            byte[] global = null;
            // Bit 7 means a global palette follows the 13-byte header. Its size is 3 · 2^(n+1)
            // bytes, so n = 7 gives 768 bytes (256 colours).
            if ((flags & 0x80) != 0) { global = Slice(b, at, 3 << ((flags & 7) + 1)); at += global.Length; }
            int transparent = -1;
            while (at < b.Length)
            {
                int block = b[at++];
                // 0x3B is the trailer, so a file that ends before any image fails.
                if (block == 0x3B) return false;
                if (block == 0x21)
                {
                    int label = b[at++];
                    // 0x21 opens an extension. For a graphic control block (0xF9) of at least four
                    // bytes with the transparency bit set, the fourth data byte is the transparent
                    // index.
                    if (label == 0xF9 && b[at] >= 4 && (b[at + 1] & 1) != 0) transparent = b[at + 4];
                    at = SkipBlocks(b, at);
                    continue;
                }
                // 0x2C is an image descriptor. Only the first image is decoded, and the method
                // returns after it.
                if (block != 0x2C) return false;
                int left = b[at] | (b[at + 1] << 8), top = b[at + 2] | (b[at + 3] << 8);
                int w = b[at + 4] | (b[at + 5] << 8), h = b[at + 6] | (b[at + 7] << 8), local = b[at + 8];
                at += 9;
                byte[] palette = global;
                if ((local & 0x80) != 0) { palette = Slice(b, at, 3 << ((local & 7) + 1)); at += palette.Length; }
                if (palette == null) return false;
                int minCode = b[at++];
                var data = new List<byte>();
                // The image data is a chain of sub-blocks, each a length byte and that many bytes,
                // ended by a zero length. The chain is joined into one stream.
                while (at < b.Length && b[at] != 0) { int size = b[at]; data.AddRange(Slice(b, at + 1, size)); at += size + 1; }
                byte[] indices = Lzw(data, minCode, w * h);
                var rows = RowOrder(h, (local & 0x40) != 0);
                // Pixels the frame does not cover, transparent pixels and indices beyond the
                // palette all stay 0, which is fully transparent.
                rgba = new byte[width * height * 4];
                for (int row = 0; row < h; row++)
                    for (int x = 0; x < w; x++)
                    {
                        int index = indices[row * w + x], px = left + x, py = top + rows[row];
                        if (index == transparent || px >= width || py >= height || index * 3 + 2 >= palette.Length) continue;
                        // Rows are flipped for bottom-first output: with height 10, image row 0
                        // lands in output row 9.
                        int o = ((height - 1 - py) * width + px) * 4;
                        rgba[o] = palette[index * 3]; rgba[o + 1] = palette[index * 3 + 1]; rgba[o + 2] = palette[index * 3 + 2]; rgba[o + 3] = 255;
                    }
                return true;
            }
            return false;
        }

        private static int SkipBlocks(byte[] b, int at)
        {
            while (b[at] != 0) at += b[at] + 1;
            return at + 1;
        }

        // The image row each stored row goes to: interlaced images store every 8th row from 0,
        // then every 8th from 4, every 4th from 2 and every 2nd from 1.
        private static int[] RowOrder(int h, bool interlaced)
        {
            var rows = new int[h];
            // For h = 10, the interlaced order is 0, 8, 4, 2, 6, 1, 3, 5, 7, 9.
            if (!interlaced) { for (int i = 0; i < h; i++) rows[i] = i; return rows; }
            int n = 0;
            int[] starts = { 0, 4, 2, 1 }, steps = { 8, 8, 4, 2 };
            for (int pass = 0; pass < 4; pass++)
                for (int y = starts[pass]; y < h; y += steps[pass]) rows[n++] = y;
            return rows;
        }

        private static byte[] Lzw(List<byte> data, int minCode, int count)
        {
            var output = new byte[count];
            // For minCode 8, clear is 256, end is 257, the first free code is 258, and codes start
            // 9 bits wide.
            int clear = 1 << minCode, end = clear + 1, size = minCode + 1, next = end + 1, written = 0;
            var prefix = new int[4096];
            var suffix = new byte[4096];
            var stack = new byte[4097];
            int previous = -1, bits = 0, buffer = 0, first = 0, position = 0;
            while (written < count)
            {
                // Codes are packed least-significant bit first, so each new byte is added above
                // the bits already buffered.
                while (bits < size && position < data.Count) { buffer |= data[position++] << bits; bits += 8; }
                if (bits < size) break;
                int code = buffer & ((1 << size) - 1);
                buffer >>= size; bits -= size;
                // A clear code resets the code width and the table. The next code is then output
                // as it stands.
                if (code == clear) { size = minCode + 1; next = end + 1; previous = -1; continue; }
                if (code == end) break;
                int depth = 0, current = code;
                if (previous < 0)
                {
                    if (code >= clear) break;
                    output[written++] = (byte)code;
                    previous = first = code;
                    continue;
                }
                // A code not yet in the table is the previous string plus its own first byte. That
                // byte is pushed first so that it comes out last.
                if (code >= next) { stack[depth++] = (byte)first; current = previous; }
                // Walks the chain from the last byte back to a root byte. The stack then reverses
                // it into reading order.
                while (current >= clear) { stack[depth++] = suffix[current]; current = prefix[current]; }
                stack[depth++] = (byte)current;
                first = current;
                while (depth > 0 && written < count) output[written++] = stack[--depth];
                // A new entry is the previous string plus the first byte of the current one. The
                // width grows when the next code reaches 2^size, up to 12 bits, and at 4096
                // entries the table stops growing.
                if (next < 4096)
                {
                    prefix[next] = previous; suffix[next] = (byte)first; next++;
                    if (next == (1 << size) && size < 12) size++;
                }
                previous = code;
            }
            // If the data runs short, the indices left unfilled are 0.
            return output;
        }

        // ------------------------------------------------------------------ BMP

        private static bool DecodeBmp(byte[] b, out byte[] rgba, out int width, out int height)
        {
            rgba = null;
            // The pixel data offset is at byte 10 and the header size at byte 14. A 12-byte header
            // has 16-bit dimensions; larger ones use 32-bit values, and a negative height means
            // the rows are stored top-down.
            int offset = I32(b, 10), header = I32(b, 14), bpp, compression = 0, colours = 0;
            bool topDown = false;
            if (header == 12) { width = U16(b, 18); height = U16(b, 20); bpp = U16(b, 24); }
            else
            {
                width = I32(b, 18); int h = I32(b, 22); topDown = h < 0; height = Math.Abs(h);
                bpp = U16(b, 28); compression = I32(b, 30); colours = I32(b, 46);
            }
            // Only uncompressed data (0) and bit-field masks (3) are decoded.
            if (compression != 0 && compression != 3) return false;
            // Defaults to 8 bits per channel for 24 and 32 bits, and to 5-5-5 for 16 bits without
            // masks.
            uint[] masks = { 0xFF0000, 0xFF00, 0xFF, 0 };
            if (bpp == 16 && compression == 0) masks = new uint[] { 0x7C00, 0x3E0, 0x1F, 0 };
            if (compression == 3)
            {
                int at = header == 40 ? 54 : 14 + 40;
                // The masks follow the 40-byte info section at offset 54. An alpha mask is read
                // only when the header has 56 bytes or more.
                for (int i = 0; i < (header >= 56 ? 4 : 3); i++) masks[i] = (uint)I32(b, at + 4 * i);
            }
            else if (bpp == 32) masks[3] = 0;
            // Palette entries are 3 bytes after a 12-byte header and 4 bytes otherwise, in
            // blue-green-red order.
            int entry = header == 12 ? 3 : 4, paletteAt = 14 + header;
            if (bpp <= 8 && colours == 0) colours = 1 << bpp;
            // Rows are padded to 4 bytes: 3 pixels at 24 bits are 72 bits, so (72 + 31) / 32 · 4 =
            // 12 bytes.
            int stride = (width * bpp + 31) / 32 * 4;
            if (bpp != 1 && bpp != 4 && bpp != 8 && bpp != 16 && bpp != 24 && bpp != 32) return false;
            // The check is computed in long, so a large height cannot wrap past the length test.
            if (offset + stride * (long)height > b.Length) return false;
            rgba = new byte[width * height * 4];
            for (int row = 0; row < height; row++)
            {
                // Stored rows run bottom-up unless the height was negative; rgba wants bottom first.
                int y = topDown ? height - 1 - row : row, at = offset + row * stride;
                for (int x = 0; x < width; x++)
                {
                    int o = (y * width + x) * 4;
                    if (bpp <= 8)
                    {
                        // At 4 bits the high nibble is the left pixel. At 1 bit the most
                        // significant bit comes first.
                        int index = bpp == 8 ? b[at + x] : bpp == 4 ? (b[at + x / 2] >> (x % 2 == 0 ? 4 : 0)) & 15 : (b[at + x / 8] >> (7 - x % 8)) & 1;
                        // Indices beyond the palette stay transparent.
                        if (index >= colours) continue;
                        int p = paletteAt + index * entry;
                        rgba[o] = b[p + 2]; rgba[o + 1] = b[p + 1]; rgba[o + 2] = b[p]; rgba[o + 3] = 255;
                    }
                    else if (bpp == 24)
                    {
                        int p = at + x * 3;
                        rgba[o] = b[p + 2]; rgba[o + 1] = b[p + 1]; rgba[o + 2] = b[p]; rgba[o + 3] = 255;
                    }
                    else
                    {
                        uint v = bpp == 16 ? (uint)U16(b, at + x * 2) : (uint)I32(b, at + x * 4);
                        rgba[o] = Channel(v, masks[0]); rgba[o + 1] = Channel(v, masks[1]); rgba[o + 2] = Channel(v, masks[2]);
                        rgba[o + 3] = masks[3] == 0 ? (byte)255 : Channel(v, masks[3]);
                    }
                }
            }
            return true;
        }

        // Scales a masked channel to 0-255: a 5-bit 31 becomes 255.
        private static byte Channel(uint value, uint mask)
        {
            // A zero mask gives 0 and avoids searching for a set bit that isn't there.
            if (mask == 0) return 0;
            int shift = 0;
            while (((mask >> shift) & 1) == 0) shift++;
            uint max = mask >> shift;
            // For mask 0x7C00 the shift is 10 and the maximum is 31, so 31 maps to 255 and 16 maps
            // to 131.
            return (byte)(((value & mask) >> shift) * 255 / max);
        }

        private static byte[] Slice(byte[] b, int at, int length)
        {
            var part = new byte[length];
            Array.Copy(b, at, part, 0, length);
            return part;
        }

        private static int U16(byte[] b, int at) { return b[at] | (b[at + 1] << 8); }
        /// <summary>
        /// Little-endian. A set top bit makes the result negative, which is how a negative height
        /// is read.
        /// </summary>
        private static int I32(byte[] b, int at) { return b[at] | (b[at + 1] << 8) | (b[at + 2] << 16) | (b[at + 3] << 24); }
    }
}

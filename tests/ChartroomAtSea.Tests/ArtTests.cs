// Picture artwork: the gallery over the configured folders, placing a picture and saving it, and
// the GIF and BMP decoding the engine does not do itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ChartroomAtSea;
using UnityEngine;
using Xunit;
using static ChartroomAtSea.Tests.Game;

namespace ChartroomAtSea.Tests
{
    public class ArtTests
    {
        /// <summary>
        /// The value of Host is discarded, so the read matters only for its evaluation before each
        /// test.
        /// </summary>
        public ArtTests() { _ = Host; }

        static string TempFolder()
        {
            // A new GUID per call gives every test its own empty folder.
            string folder = Path.Combine(Path.GetTempPath(), "chartroom-art-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        static byte[] Png(int w, int h)
        {
            var texture = new Texture2D(w, h);
            var pixels = texture.GetPixels32();
            // The red channel is the index cut to a byte, so it cycles through 0 to 255 across the
            // pixels.
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32((byte)i, 90, 40, 255);
            texture.SetPixels32(pixels);
            return ImageConversion.EncodeToPNG(texture);
        }

        static byte[] Jpeg(int w, int h)
        {
            using (var stream = new MemoryStream())
            {
                // The RGB buffer is all zero, which makes a black picture of the asked size at
                // quality 90.
                new StbImageWriteSharp.ImageWriter().WriteJpg(new byte[w * h * 3], w, h, StbImageWriteSharp.ColorComponents.RedGreenBlue, stream, 90);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// A GIF of 4-colour indices: codes of 3 bits, with a clear code before every two pixels
        /// so the code size never grows.
        /// </summary>
        static byte[] Gif(int w, int h, byte[] palette, int[] indices, int transparent = -1, bool interlaced = false)
        {
            var bytes = new List<byte>();
            bytes.AddRange(System.Text.Encoding.ASCII.GetBytes("GIF89a"));
            // These are the logical screen width and height, little-endian. 0xF1 sets the global
            // colour table flag with size field 1, so the table holds 2^(1+1) = 4 entries, which
            // is the 12 palette bytes. Background index and aspect are both 0.
            bytes.AddRange(new[] { (byte)w, (byte)(w >> 8), (byte)h, (byte)(h >> 8), (byte)0xF1, (byte)0, (byte)0 });
            bytes.AddRange(palette);
            // This graphic control extension has block size 4, a packed byte of 1 for the
            // transparency flag, a zero delay, the transparent index and a terminator.
            if (transparent >= 0) bytes.AddRange(new byte[] { 0x21, 0xF9, 4, 1, 0, 0, (byte)transparent, 0 });
            // This image descriptor sits at 0,0. 0x40 sets the interlace flag. The trailing 2 is
            // the LZW minimum code size, so code 4 is clear, code 5 is end, and codes start 3 bits
            // wide.
            bytes.AddRange(new byte[] { 0x2C, 0, 0, 0, 0, (byte)w, (byte)(w >> 8), (byte)h, (byte)(h >> 8), (byte)(interlaced ? 0x40 : 0), 2 });
            var codes = new List<int>();
            // For example, indices {0,1,2,3} become the codes 4,0,1,4,2,3,5.
            for (int i = 0; i < indices.Length; i++) { if (i % 2 == 0) codes.Add(4); codes.Add(indices[i]); }
            codes.Add(5);
            var data = new List<byte>();
            int buffer = 0, bits = 0;
            foreach (int code in codes)
            {
                // Codes are packed least significant bit first. Each full byte is moved out, and
                // the leftover bits stay in buffer.
                buffer |= code << bits; bits += 3;
                while (bits >= 8) { data.Add((byte)buffer); buffer >>= 8; bits -= 8; }
            }
            // The last partial byte carries the remaining bits, padded with zeros.
            if (bits > 0) data.Add((byte)buffer);
            // All data goes into one sub-block whose length byte is data.Count, so the packed
            // codes must fit in 255 bytes. After it come the block terminator 0 and the trailer
            // 0x3B.
            bytes.Add((byte)data.Count); bytes.AddRange(data); bytes.Add(0); bytes.Add(0x3B);
            return bytes.ToArray();
        }

        /// <summary>A BMP with a 40-byte header; rows are given top first and stored as asked.</summary>
        static byte[] Bmp(int w, int h, int bpp, byte[][] rowsTopFirst, bool topDown, byte[] palette = null, uint[] masks = null)
        {
            // Each row is padded to a multiple of 4 bytes. For example, w=1 at 24 bits gives
            // (24+31)/32*4 = 4. The value extra counts the palette bytes plus 12 for three masks.
            int stride = (w * bpp + 31) / 32 * 4, extra = (palette?.Length ?? 0) + (masks != null ? 12 : 0);
            // Pixel data starts after the 14-byte file header, the 40-byte info header and any
            // palette or masks.
            int offset = 54 + extra;
            var b = new byte[offset + stride * h];
            void Put(int at, int v) { b[at] = (byte)v; b[at + 1] = (byte)(v >> 8); b[at + 2] = (byte)(v >> 16); b[at + 3] = (byte)(v >> 24); }
            // The fields written are file size at 2, pixel offset at 10, header size at 14, width
            // at 18 and height at 22. A negative height marks rows stored top first.
            b[0] = (byte)'B'; b[1] = (byte)'M'; Put(2, b.Length); Put(10, offset); Put(14, 40); Put(18, w); Put(22, topDown ? -h : h);
            // This sets 1 plane and the bit count. Compression is 3, for bit fields, when masks
            // are given and 0, for plain RGB, otherwise.
            b[26] = 1; b[28] = (byte)bpp; Put(30, masks != null ? 3 : 0);
            if (masks != null) for (int i = 0; i < 3; i++) Put(54 + 4 * i, (int)masks[i]);
            palette?.CopyTo(b, 54);
            for (int row = 0; row < h; row++)
                rowsTopFirst[topDown ? row : h - 1 - row].CopyTo(b, offset + row * stride);
            return b;
        }

        /// <summary>
        /// The rgba buffer is bottom row first with 4 bytes a pixel, so rows are addressed from the
        /// bottom.
        /// </summary>
        static byte[] Pixel(byte[] rgba, int w, int x, int yFromBottom) => rgba.Skip((yFromBottom * w + x) * 4).Take(4).ToArray();

        [Fact]
        public void PicturesFromTheConfiguredFoldersArePlacedAndSavedAsPng()
        {
            string folder = TempFolder();
            // The a- to d- prefixes fix the gallery order checked below.
            File.WriteAllBytes(Path.Combine(folder, "a-wide.png"), Png(2048, 1024));
            File.WriteAllBytes(Path.Combine(folder, "b-photo.jpg"), Jpeg(300, 200));
            File.WriteAllBytes(Path.Combine(folder, "c-flag.gif"), Gif(2, 2, new byte[] { 255, 0, 0, 0, 255, 0, 0, 0, 255, 9, 9, 9 }, new[] { 0, 1, 2, 3 }));
            File.WriteAllBytes(Path.Combine(folder, "d-mark.bmp"), Bmp(1, 1, 24, new[] { new byte[] { 1, 2, 3, 0 } }, false));
            var chart = OpenNewChart();
            // Setting the folders to blanks empties the gallery, which gives the hint message.
            Host.Run("set Artwork.Picture folders  ");
            Act("tool:art");
            Assert.Equal("Add folders in the config and refresh.", Ui.ArtMessage);
            // The missing folder is skipped, and the four files are still found.
            Host.Run("set Artwork.Picture folders " + folder + " | " + Path.Combine(folder, "missing"));
            Act("gallery:refresh");
            Assert.Equal("1/4 a-wide", Ui.ArtMessage);
            Act("gallery:next");
            Assert.Equal("2/4 b-photo", Ui.ArtMessage);
            Assert.Equal(300, Ui.Pending.Asset.Width);
            Act("gallery:next");
            Act("gallery:next");
            Assert.Equal("4/4 d-mark", Ui.ArtMessage);
            Act("gallery:prev");
            // Prev from 4/4 lands on c-flag, the 2x2 GIF.
            Assert.Equal(2, Ui.Pending.Asset.Height);
            Act("gallery:next");
            // From c-flag, next reaches d-mark and then wraps to a-wide.
            Act("gallery:next");
            // The 2048-wide picture is first offered at 512, and quality raises it to 1024.
            Assert.Equal(512, Ui.Pending.Asset.Width);
            Act("gallery:quality");
            Assert.Equal(1024, Ui.Pending.Asset.Width);
            ClickMap(14, 34);
            var art = chart.Art.Single();
            Assert.Equal("a-wide", art.Name);
            Close();
            Host.Save();
            var save = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(Host.Folder, "save.json")));
            // modData keeps the store as a JSON string, which is parsed a second time.
            var store = System.Text.Json.Nodes.JsonNode.Parse((string)save["modData"][ChartStore.Key]);
            var saved = store["charts"].AsArray().Single(c => (int)c["item"] == ((ChartParchment)Host.Item).ItemId);
            string png = (string)saved["chart"]["imageAssets"][0]["png"];
            var image = new Texture2D(2, 2);
            Assert.True(ImageConversion.LoadImage(image, Convert.FromBase64String(png)));
            // The saved PNG keeps the 2:1 shape at the chosen width of 1024.
            Assert.Equal((1024, 512), (image.width, image.height));
            // The folders are reset so later tests start with an empty gallery.
            Host.Run("set Artwork.Picture folders  ");
        }

        [Fact]
        public void WebPAndCorruptFilesSayWhy()
        {
            string folder = TempFolder();
            var webp = new byte[40];
            // This is a RIFF container tagged WEBP with a VP8L chunk. Byte 20 is the VP8L
            // signature byte 0x2F.
            System.Text.Encoding.ASCII.GetBytes("RIFF").CopyTo(webp, 0);
            System.Text.Encoding.ASCII.GetBytes("WEBPVP8L").CopyTo(webp, 8);
            webp[20] = 0x2F;
            File.WriteAllBytes(Path.Combine(folder, "a.webp"), webp);
            // The file starts like a PNG signature but is cut short and garbled.
            File.WriteAllBytes(Path.Combine(folder, "b.png"), new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3, 4, 5, 6, 7 });
            OpenNewChart();
            Host.Run("set Artwork.Picture folders " + folder);
            Act("tool:art");
            Assert.Equal("WebP could not be decoded on this system.", Ui.ArtMessage);
            Act("gallery:next");
            Assert.Equal("Invalid or oversized picture.", Ui.ArtMessage);
            Host.Run("set Artwork.Picture folders  ");
        }

        [Fact]
        public void GifDecodesTheFirstFrameBottomRowFirstWithTransparencyAndInterlace()
        {
            byte[] palette = { 255, 0, 0, 0, 255, 0, 0, 0, 255, 9, 9, 9 };
            Assert.True(ImageDecoder.TryDecodeRgba(Gif(2, 2, palette, new[] { 0, 1, 2, 3 }, transparent: 3), out var rgba, out int w, out int h));
            Assert.Equal((2, 2), (w, h));
            // Index 0, red, is the top-left pixel, which is row 1 counted from the bottom. Index
            // 2, blue, is bottom left, and index 3 is transparent, so it reads as all zero.
            Assert.Equal(new byte[] { 255, 0, 0, 255 }, Pixel(rgba, 2, 0, 1));
            Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(rgba, 2, 0, 0));
            Assert.Equal(new byte[] { 0, 0, 0, 0 }, Pixel(rgba, 2, 1, 0));
            // Interlaced rows are stored 0, 4, 2, 1, 3.
            Assert.True(ImageDecoder.TryDecodeRgba(Gif(1, 5, palette, new[] { 0, 3, 2, 1, 1 }, interlaced: true), out rgba, out w, out h));
            var rowsTopFirst = Enumerable.Range(0, 5).Select(row => string.Join(",", Pixel(rgba, 1, 0, 4 - row).Take(3)));
            // Tracing the data {0,3,2,1,1} into rows 0,4,2,1,3 gives, from the top, red, green,
            // blue, green, then 9,9,9.
            Assert.Equal(new[] { "255,0,0", "0,255,0", "0,0,255", "0,255,0", "9,9,9" }, rowsTopFirst);
            // Twenty bytes end inside the palette, because the header and screen descriptor take
            // 13 bytes and the palette takes 12.
            Assert.False(ImageDecoder.TryDecodeRgba(Gif(2, 2, palette, new[] { 0, 1, 2, 3 }).Take(20).ToArray(), out _, out _, out _));
        }

        [Fact]
        public void BmpDecodesPalettesTopDownRowsAndBitfields()
        {
            // Palette entries are stored as blue, green, red and a reserved byte, so entry 0 is
            // red and entry 1 is green.
            byte[] palette = { 0, 0, 255, 0, 0, 255, 0, 0 };
            Assert.True(ImageDecoder.TryDecodeRgba(Bmp(2, 2, 8, new[] { new byte[] { 0, 1, 0, 0 }, new byte[] { 1, 1, 0, 0 } }, false, palette), out var rgba, out int w, out int h));
            Assert.Equal(new byte[] { 255, 0, 0, 255 }, Pixel(rgba, 2, 0, 1));
            Assert.Equal(new byte[] { 0, 255, 0, 255 }, Pixel(rgba, 2, 0, 0));
            // This 24-bit file is stored top down with pixels in BGR order, so the bytes 10,20,30
            // read back as RGB 30,20,10 with alpha 255.
            Assert.True(ImageDecoder.TryDecodeRgba(Bmp(1, 2, 24, new[] { new byte[] { 10, 20, 30, 0 }, new byte[] { 1, 2, 3, 0 } }, true), out rgba, out w, out h));
            Assert.Equal(new byte[] { 30, 20, 10, 255 }, Pixel(rgba, 1, 0, 1));
            Assert.Equal(new byte[] { 3, 2, 1, 255 }, Pixel(rgba, 1, 0, 0));
            // 16 bits in 5-6-5 fields: full red.
            Assert.True(ImageDecoder.TryDecodeRgba(Bmp(1, 1, 16, new[] { new byte[] { 0x00, 0xF8, 0, 0 } }, false, masks: new uint[] { 0xF800, 0x7E0, 0x1F }), out rgba, out w, out h));
            Assert.Equal(new byte[] { 255, 0, 0, 255 }, Pixel(rgba, 1, 0, 0));
            // 1 bit: the second pixel of the row is set.
            Assert.True(ImageDecoder.TryDecodeRgba(Bmp(2, 1, 1, new[] { new byte[] { 0x40, 0, 0, 0 } }, false, palette), out rgba, out w, out h));
            Assert.Equal(new byte[] { 0, 255, 0, 255 }, Pixel(rgba, 2, 1, 0));
        }

        [Fact]
        public void CollectImagesFindsEveryPictureBelowTheFoldersOnce()
        {
            string folder = TempFolder();
            Directory.CreateDirectory(Path.Combine(folder, "Sub"));
            foreach (var name in new[] { "b.PNG", "a.jpeg", "notes.txt", "Sub/c.Gif", "Sub/d.bmp", "Sub/e.WEBP" })
                File.WriteAllBytes(Path.Combine(folder, name), new byte[1]);
            // Blanks and the missing folder are ignored. Sub is listed again but is already under
            // folder, and its files still appear once.
            var found = ImageDecoder.CollectImages(" " + folder + " |" + Path.Combine(folder, "nowhere") + "|" + Path.Combine(folder, "Sub"));
            // notes.txt is left out, extensions match in any case, and results come back sorted by
            // path.
            Assert.Equal(new[] { "a.jpeg", "b.PNG", "Sub/c.Gif", "Sub/d.bmp", "Sub/e.WEBP" },
                found.Select(f => Path.GetRelativePath(folder, f).Replace('\\', '/')));
            Assert.Empty(ImageDecoder.CollectImages(null));
        }
    }
}

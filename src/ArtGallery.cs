/*
 * Turns picture files from the configured folders into chart artwork and steps through them.
 * Browse handles the action (refresh the file list, toggle quality, or step back or forward) and
 * reads the current file. It then imports the file at 512 or 1024 pixels and sets the pending
 * artwork and status text. It also fills the neighbour previews through Thumbnail, which imports
 * at 192 pixels. Import decodes the bytes, downscales them through a temporary render texture and
 * encodes the result as PNG. ThumbCache is shared state and is emptied on refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ChartroomAtSea
{
    internal static class ArtGallery
    {
        public static void ClearCache() => ThumbCache.Clear();

        /// <summary>
        /// Failed or oversized files are stored as null, so they are not read again until the cache
        /// is cleared.
        /// </summary>
        private static readonly Dictionary<string, ArtAsset> ThumbCache = new Dictionary<string, ArtAsset>(
            StringComparer.OrdinalIgnoreCase);

        private static ArtAsset Thumbnail(string file)
        {
            ArtAsset cached;
            if (ThumbCache.TryGetValue(file, out cached)) return cached;
            try
            {
                // Files over 16 MiB get a cached null without their bytes being read.
                if (new FileInfo(file).Length > 16777216L) return ThumbCache[file] = null;
                return ThumbCache[file] = Import(File.ReadAllBytes(file), 192);
            }
            catch (Exception) { return ThumbCache[file] = null; }
        }

        public static void Browse(ChartUiState ui, string action)
        {
            // These are reset first so that every early return or exception leaves no stale
            // picture or preview.
            ui.Pending = null; ui.ArtPrev = ui.ArtNext = null;
            try
            {
                if (action == "refresh") { ThumbCache.Clear(); ui.ArtFiles = ImageDecoder.CollectImages(Plugin.PictureFolders?.Value); ui.ArtIndex = 0; }
                if (action == "quality") ui.HighQuality = !ui.HighQuality;
                int n = ui.ArtFiles.Length;
                if (n == 0) { ui.ArtMessage = "Add folders in the config and refresh."; return; }
                // Adding n keeps the sum non-negative when stepping back: with n=5 and index 0,
                // prev gives (0+5-1)%5=4.
                ui.ArtIndex = (ui.ArtIndex + n + (action == "prev" ? -1 : action == "next" ? 1 : 0)) % n;
                string path = ui.ArtFiles[ui.ArtIndex];
                if (new FileInfo(path).Length > 16777216L) { ui.ArtMessage = "File exceeds 16 MiB."; return; }
                byte[] bytes = File.ReadAllBytes(path);
                ArtAsset art = Import(bytes, ui.HighQuality ? 1024 : 512);
                if (art == null) { ui.ArtMessage = ImageDecoder.IsWebP(bytes) ? "WebP could not be decoded on this system." : "Invalid or oversized picture."; return; }
                string name = Path.GetFileNameWithoutExtension(path);
                if (name.Length > 100) name = name.Substring(0, 100);
                // The longer side maps to 140, so 1024x512 gives 140 and 512x1024 gives 70.
                ui.Pending = new ChartArt { Asset = art, Name = name, Width = Math.Max(1, Math.Round(140.0 * art.Width / Math.Max(art.Width, art.Height))) };
                ui.ArtMessage = (ui.ArtIndex + 1) + "/" + n + " " + name;
                // With two files the previous and next neighbours are the same file, so only one
                // preview is shown.
                if (n == 2) ui.ArtNext = Thumbnail(ui.ArtFiles[(ui.ArtIndex + 1) % 2]);
                else if (n >= 3) { ui.ArtPrev = Thumbnail(ui.ArtFiles[(ui.ArtIndex + n - 1) % n]); ui.ArtNext = Thumbnail(ui.ArtFiles[(ui.ArtIndex + 1) % n]); }
            }
            catch (Exception) { ui.ArtMessage = "Cannot read the artwork folder or picture."; }
        }

        private static ArtAsset Import(byte[] bytes, int limit)
        {
            if (!ArtAsset.CanImport(bytes)) return null;
            // The active render texture is saved so the finally block can restore it after the
            // readback switches it.
            Texture2D source = null, sized = null; var active = RenderTexture.active; RenderTexture target = null;
            try
            {
                if (ImageDecoder.IsPng(bytes) || ImageDecoder.IsJpeg(bytes))
                {
                    source = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(source, bytes, true)) return null;
                }
                else
                {
                    byte[] decoded; int width, height;
                    if (!ImageDecoder.TryDecodeRgba(bytes, out decoded, out width, out height)) return null;
                    source = new Texture2D(width, height, TextureFormat.RGBA32, false);
                    source.LoadRawTextureData(decoded); source.Apply(false, true);
                }
                // The scale is capped at 1, so small pictures are never enlarged: for 2048x1024 at
                // a limit of 512, the scale is 0.25 and the size is 512x256.
                float scale = Mathf.Min(1f, (float)limit / Mathf.Max(source.width, source.height));
                int w = Mathf.Max(1, Mathf.RoundToInt(source.width * scale)), h = Mathf.Max(1, Mathf.RoundToInt(source.height * scale));
                target = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
                // ReadPixels copies from the active render texture, so the target must be active
                // before the readback.
                Graphics.Blit(source, target); RenderTexture.active = target;
                sized = new Texture2D(w, h, TextureFormat.RGBA32, false);
                sized.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                return ArtAsset.Read(ChartData.NewId("image"), Convert.ToBase64String(ImageConversion.EncodeToPNG(sized)));
            }
            finally
            {
                // This runs on every exit, including a null return, so temporaries and textures
                // are always released.
                RenderTexture.active = active; if (target) RenderTexture.ReleaseTemporary(target);
                if (source) UnityEngine.Object.Destroy(source); if (sized) UnityEngine.Object.Destroy(sized);
            }
        }
    }
}

/*
 * Draws a whole chart sheet into a render texture. It builds coloured meshes, pooled text objects
 * and pooled sprite objects on a hidden stage, then renders them with a private orthographic
 * camera in three passes. Render lays the geometry out in a fixed order into MeshBuilder
 * instances: a background mesh under the artwork, the map mesh over it, and separate interface and
 * overlay meshes. Map labels are collected during layout and only placed once
 * SheetLayout.VisibleLabels has settled the overlaps. Freehand strokes become plain polygons,
 * multi-strand brush ribbons, or textured tip stamps taken from an atlas built once by
 * EnsureStage. EnsureStage must run before anything touches the stage, font, materials or camera.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace ChartroomAtSea
{
    /// <summary>
    /// Every field is static, so the meshes, text pools, picture pool and sprite cache outlive a
    /// single call. Each Render overwrites or hides whatever the previous one left behind.
    /// </summary>
    internal static class ChartRenderer
    {
        /// <summary>
        /// Carries one stroke's stamping values to StampAt by reference, so the random seed keeps
        /// advancing from stamp to stamp within the stroke.
        /// </summary>
        struct StampState
        {
            public Brush brush;
            /// <summary>
            /// State of a Lehmer generator (multiply by 16807, modulo 2147483647). StampStroke
            /// starts it at 17 for each stroke, so a stroke's stamps are rotated identically on
            /// every render.
            /// </summary>
            public long seed;
            public float width;
            /// <summary>
            /// The tip's rectangle within the brush atlas, in 0 to 1 texture coordinates.
            /// </summary>
            public Rect uv;
            public MeshBuilder mesh;
            public Color color;
        }
        /// <summary>
        /// Seeds the same generator for PaintBrush's grain and jitter. It is kept separate from the
        /// stamp state.
        /// </summary>
        struct GrainState
        {
            public long seed;
        }

        /// <summary>
        /// A pooled sprite object used for one placed picture. It can only be constructed after
        /// EnsureStage, because it parents itself to stage and uses fillMaterial. The sprite
        /// assigned later supplies the texture.
        /// </summary>
        sealed class Picture
        {
            public readonly GameObject Go = new GameObject("chart artwork");
            public readonly SpriteRenderer Renderer;
            public Picture()
            {
                Go.transform.SetParent(stage.transform, false);
                Renderer = Go.AddComponent<SpriteRenderer>();
                Renderer.sharedMaterial = fillMaterial;
            }
        }
        /// <summary>
        /// Pooled picture objects. In each render only the first pictureCount entries are claimed,
        /// and EndArt destroys the rest.
        /// </summary>
        static readonly List<Picture> pictures = new List<Picture>();
        /// <summary>
        /// Decoded sprites keyed by asset plus either the ink colour (for the "ink" style) or the
        /// style name. Recolouring an ink image therefore makes a new entry. A null value records
        /// an image that failed to decode.
        /// </summary>
        static readonly Dictionary<(ArtAsset, string), Sprite> sprites = new Dictionary<(ArtAsset, string), Sprite>();
        /// <summary>
        /// Cache keys touched during the current render. EndArt frees every cached sprite whose key
        /// is not in this set.
        /// </summary>
        static readonly HashSet<(ArtAsset, string)> used = new HashSet<(ArtAsset, string)>();
        /// <summary>
        /// Number of pooled pictures claimed so far in this render. It also sets each new picture's
        /// depth.
        /// </summary>
        static int pictureCount;

        /// <summary>
        /// Parses a "#RRGGBB" colour and a 0 to 100 opacity. For example, "#FF8000" at 50 becomes
        /// red 1, green 128/255 (about 0.502), blue 0 and alpha 0.5.
        /// </summary>
        static Color ArtColor(string hex, double opacity)
        {
            int rgb = Convert.ToInt32(hex.Substring(1), 16);
            return new Color((rgb >> 16) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f, (float)(opacity / 100));
        }

        /// <summary>
        /// Stored points are pairs of lon/lat offsets from the artwork's anchor, and they are
        /// converted to sheet positions here. The selection highlight is laid first, so the stroke
        /// itself covers it.
        /// </summary>
        static void DrawStroke(MeshBuilder mesh, ChartData chart, SheetRect map, ChartArt art, bool selected)
        {
            var points = new List<Vector2>(art.Points.Count / 2);
            for (int i = 0; i < art.Points.Count; i += 2)
                points.Add(At(chart, map, art.Lon + art.Points[i], art.Lat + art.Points[i + 1]));
            // The width follows the chart zoom but never drops below 0.8 sheet units, so a
            // zoomed-out stroke stays visible.
            float width = Mathf.Max(0.8f, (float)art.Span(chart.Zoom));
            // A one-point stroke is selected with a disc 3 units wider than its dot. Longer
            // strokes get a ribbon 5 units wider than the stroke.
            if (selected && points.Count == 1) mesh.Circle(points[0], width / 2 + 3, Color(Ink.Accent));
            else if (selected) mesh.Pen(points, width + 5, Color(Ink.Accent));
            Paint(mesh, points, width, ArtColor(art.Color, art.Opacity), art);
        }

        // Brush tips are packed below an opaque white band, which plain fills sample.
        static Texture2D BrushAtlas()
        {
            // Mipmapped and clamped, so scaled-down stamps blur smoothly instead of bleeding
            // across the texture edge.
            var atlas = new Texture2D(1024, 1024, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Clamp,
            };
            // The first 256 rows are opaque white and the rest transparent white. Geometry whose
            // texture coordinates are padded to (0,0) samples the white rows, so its vertex colour
            // shows unchanged.
            var pixels = new Color32[1024 * 1024];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(255, 255, 255, (byte)(i < 256 * 1024 ? 255 : 0));
            int placed = 0;
            // Each tipped brush is placed in the next cell of a three-column grid below the white
            // rows.
            foreach (var brush in Brush.All)
            {
                // Brushes without a tip are drawn procedurally by Paint or PaintBrush and take no
                // space in the atlas.
                if (brush.Tip == null) continue;
                byte[] png;
                // The tip image is read whole from an embedded resource in the assembly that
                // defines Brush.
                using (var stream = typeof(Brush).Assembly.GetManifestResourceStream("brush/jalreren-" + brush.Tip + ".png"))
                using (var reader = new BinaryReader(stream))
                    png = reader.ReadBytes((int)stream.Length);
                // LoadImage replaces this 2 by 2 placeholder with the decoded image's real size.
                var tip = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                try
                {
                    // A tip that fails to decode throws out of BrushAtlas with the tip's name. The
                    // finally block still destroys the temporary texture.
                    if (!ImageConversion.LoadImage(tip, png)) throw new FormatException(brush.Tip);
                    // Cells are 336 units wide and 352 tall, starting at (20, 310). For example,
                    // the fifth tip (placed 4) goes at x 20 + 1×336 = 356 and y 310 + 1×352 = 662.
                    int x = 20 + placed % 3 * 336;
                    int y = 310 + placed / 3 * 352;
                    int w = tip.width;
                    int h = tip.height;
                    var tipPixels = tip.GetPixels32();
                    // Pixel rows are bottom-up, so index i lands at row y + i / w and column x + i
                    // % w.
                    for (int i = 0; i < tipPixels.Length; i++)
                        pixels[(y + i / w) * 1024 + x + i % w].a = (byte)(255 - tipPixels[i].r);
                    // Stores the cell in 0 to 1 coordinates under the brush id, where StampStroke
                    // looks it up.
                    tipRects[brush.Id] = new Rect(x / 1024f, y / 1024f, w / 1024f, h / 1024f);
                    placed++;
                }
                finally
                {
                    UnityEngine.Object.Destroy(tip);
                }
            }
            atlas.SetPixels32(pixels);
            // Builds the mipmaps and then drops the CPU copy of the pixels, which are never read
            // again.
            atlas.Apply(true, true);
            return atlas;
        }

        /// <summary>
        /// Places tip stamps at an even spacing along the stroke. Distances are measured in the
        /// stroke's stored units times BaseZoom, not in current sheet units, so the stamp count
        /// does not change with chart zoom. The first stamp sits on the first point. The loop
        /// variable travelled then carries the leftover distance into the next segment, so the
        /// spacing runs on across vertices.
        /// </summary>
        static void StampStroke(MeshBuilder mesh, List<Vector2> points, float width, Color color, ChartArt art, Brush brush)
        {
            StampState s;
            s.brush = brush;
            s.width = width;
            s.mesh = mesh;
            s.color = color;
            s.uv = tipRects[s.brush.Id];
            // The brush's own opacity multiplies the stroke colour's alpha.
            s.color.a *= s.brush.Opacity;
            s.seed = 17;
            StampAt(points[0], ref s);
            // Example: art.Width 4 with Spacing 0.25 gives a gap of 1. A segment of length 2.5
            // then gets stamps at 1 and 2, and 0.5 carries into the next segment. The 0.4 floor
            // keeps a tiny width from producing a flood of stamps.
            double needed = Math.Max(0.4, art.Width * s.brush.Spacing);
            double travelled = needed;
            for (int i = 1; i < points.Count; i++)
            {
                // Segment lengths come from the stored offsets, whose index 2i matches point i of
                // the sheet list.
                double dx = art.Points[2 * i] - art.Points[2 * i - 2];
                double dy = art.Points[2 * i + 1] - art.Points[2 * i - 1];
                double length = Math.Sqrt(dx * dx + dy * dy) * art.BaseZoom;
                // The loop variable travelled is always positive when a segment starts, so a
                // zero-length segment adds no stamps and never divides by zero.
                while (travelled <= length)
                {
                    StampAt(Vector2.Lerp(points[i - 1], points[i], (float)(travelled / length)), ref s);
                    // Taking the larger of the gap and length/128 caps a single segment at roughly
                    // 128 stamps.
                    travelled += Math.Max(needed, length / 128);
                }
                travelled -= length;
            }
        }

        /// <summary>
        /// Builds one stamp as a quad around centre. The dx vector is half the width along a
        /// direction, random per stamp when the brush rotates and horizontal otherwise. The dy
        /// vector is perpendicular and scaled by the tip's height-to-width ratio, so the tip keeps
        /// its proportions. For example, a cell 0.3 wide and 0.33 tall makes dy 1.1 times dx.
        /// </summary>
        static void StampAt(Vector2 centre, ref StampState s)
        {
            float direction = !s.brush.Rotate ? 0
                : (s.seed = s.seed * 16807 % 2147483647) / 2147483647f * Mathf.PI * 2;
            Vector2 dx = new Vector2(Mathf.Cos(direction), -Mathf.Sin(direction)) * (s.width / 2);
            Vector2 dy = new Vector2(-dx.y, dx.x) * (s.uv.height / s.uv.width);
            s.mesh.Stamp(centre, dx, dy, s.color, s.uv);
        }

        /// <summary>
        /// Returns the next value strictly between 0 and 1 and advances the seed. The seed starts
        /// at 17, which is nonzero, so the generator never sticks at zero.
        /// </summary>
        static float NextRandom(ref GrainState state)
        {
            return (state.seed = state.seed * 16807 % 2147483647) / 2147483647f;
        }

        /// <summary>
        /// Chooses how a stroke is drawn from its style. Tipped brushes are stamped. "round" and
        /// "fine" get a ribbon with round ends, and "highlighter" gets a ribbon with square ends. A
        /// single point becomes a dot or a short slanted bar. Every other style goes to the
        /// strand-based PaintBrush.
        /// </summary>
        static void Paint(MeshBuilder mesh, List<Vector2> points, float width, Color color, ChartArt art)
        {
            var brush = Brush.Find(art.Style);
            if (brush.Tip != null)
            {
                StampStroke(mesh, points, width, color, art, brush);
                return;
            }
            if (art.Style == "highlighter") color.a *= brush.Opacity;
            // These two styles are sized by the brush radius. For example, Radius 0.5 leaves the
            // width unchanged.
            if (art.Style == "fine" || art.Style == "highlighter") width *= 2 * brush.Radius;
            if (points.Count == 1)
            {
                var dot = points[0];
                // Flat-nibbed styles mark a single point as a bar. Calligraphy tilts it along the
                // fixed nib direction (0.8, 0.6), and the others lay it horizontal. The bar is
                // 0.38 as thick as it is long.
                if (art.Style == "flat" || art.Style == "calligraphy" || art.Style == "highlighter")
                {
                    var along = (art.Style == "calligraphy" ? new Vector2(0.8f, 0.6f) : Vector2.right) * width / 2;
                    var across = new Vector2(-along.y, along.x) * 0.38f;
                    mesh.Quad(dot - along - across, dot - along + across, dot + along + across, dot + along - across, color);
                    return;
                }
                // Other single points are round dots no smaller than half of S. Mechanical dots
                // are only 0.14 of the width across.
                mesh.Circle(dot, Mathf.Max(0.5f * S, width * (art.Style == "mechanical" ? 0.14f : 0.5f)), color);
                return;
            }
            if (art.Style == "round" || art.Style == "fine")
            {
                // The ribbon itself ends flat, so a half-disc cap of half the width closes each
                // end.
                mesh.Pen(points, width, color);
                mesh.Cap(points[0], points[1], width / 2, color);
                mesh.Cap(points[points.Count - 1], points[points.Count - 2], width / 2, color);
                return;
            }
            if (art.Style == "highlighter")
            {
                // Both ends run on by half the width, for the square tip of a marker.
                int last = points.Count - 1;
                // This moves the ends in the caller's list, which each caller builds fresh for
                // this one stroke.
                points[0] += (points[0] - points[1]).normalized * (width / 2);
                points[last] += (points[last] - points[last - 1]).normalized * (width / 2);
                mesh.Pen(points, width, color);
                return;
            }
            // The remaining styles are built from strands laid side by side.
            PaintBrush(mesh, points, width, color, art, brush);
        }

        /// <summary>
        /// Paints a stroke as one or more parallel strands, each a chain of quads. The function
        /// keeps every strand's two edge points from the previous cross-section in left and right.
        /// Each new cross-section joins those old edges to its new ones with a quad. When the brush
        /// has grain or jitter, each segment is cut into smaller pieces so the random variation
        /// shows along its length.
        /// </summary>
        static void PaintBrush(MeshBuilder mesh, List<Vector2> points, float width, Color color, ChartArt art, Brush brush)
        {
            GrainState grain;
            grain.seed = 17;
            int strands = brush.Strands;
            var left = new Vector2[strands];
            var right = new Vector2[strands];
            double done = 0;
            double total = 0;
            // The stroke's own alpha is saved here, because color.a is rewritten for every quad
            // below.
            float alpha = color.a;
            string id = brush.Id;
            // These brushes narrow toward both ends, which needs the stroke's full length before
            // drawing starts.
            bool tapered = id == "fountain" || id == "sketch" || id == "graphite" || id == "rake";
            if (tapered)
            {
                for (int i = 2; i < art.Points.Count; i += 2)
                {
                    double dx = art.Points[i] - art.Points[i - 2];
                    double dy = art.Points[i + 1] - art.Points[i - 1];
                    total += Math.Sqrt(dx * dx + dy * dy) * art.BaseZoom;
                }
            }
            for (int i = 1; i < points.Count; i++)
            {
                double dx = art.Points[i * 2] - art.Points[i * 2 - 2];
                double dy = art.Points[i * 2 + 1] - art.Points[i * 2 - 1];
                // Repeated points are skipped, since their direction is undefined. The edges from
                // the last real cross-section then join straight on to the next segment.
                double span = Math.Sqrt(dx * dx + dy * dy);
                if (span == 0) continue;
                double length = span * art.BaseZoom;
                Vector2 step = points[i] - points[i - 1];
                // Example: a segment 10 long becomes 5 pieces, while one 200 long is capped at 64.
                // Brushes without grain or jitter use one piece per segment.
                int pieces = brush.Grain > 0 || brush.Jitter > 0 ? Math.Min(64, (int)Math.Ceiling(length / 2)) : 1;
                // The unit normal comes from the stored offsets: (dy, −dx) divided by the
                // segment's span.
                var normal = new Vector2((float)(dy / span), (float)(-dx / span));
                // Nib brushes blend the normal toward the fixed direction (0.8, 0.6). Calligraphy
                // blends almost fully, so its width depends on which way the stroke runs, and flat
                // blends only slightly.
                float slant = id == "calligraphy" ? 0.88f : id == "flat" ? 0.24f : 0;
                Vector2 across = (normal * (1 - slant) + new Vector2(0.8f, 0.6f) * slant) * width;
                // facing is 1 when the stroke's normal lies along the nib direction and 0 when it
                // lies across it. A fountain brush then swells from 0.36 to 1.08 times, and a flat
                // brush from 0.87 to 1.16.
                float facing = Mathf.Abs(0.8f * normal.x + 0.6f * normal.y);
                float swell = id == "fountain" ? 0.36f + 0.72f * facing : id == "flat" ? 0.87f + 0.29f * facing : 1;
                // After the first drawn segment, k starts at 1, because this segment's first
                // cross-section is the previous segment's last.
                for (int k = done > 0 ? 1 : 0; k <= pieces; k++)
                {
                    double at = done + length * k / pieces;
                    // Example with Width 4 and total 40: at distance 0 the factor is 0.15, at 2 it
                    // is 0.575, and from 4 it is 1. Near the end, at 36 it is again 0.575, and at
                    // 40 it is 0.15. The end tapers over twice the distance the start does.
                    float taper = tapered
                        ? 0.15f + 0.85f * (float)Math.Min(1, Math.Min(at / art.Width, Math.Max(0, total - at) / (2 * art.Width)))
                        : 1;
                    Vector2 centre = points[i - 1] + step * ((float)k / pieces);
                    for (int s = 0; s < strands; s++)
                    {
                        // Strands are centred on the path. Three strands with Pitch 0.5 sit at
                        // −0.5, 0 and 0.5, each moved by up to half the Jitter either way.
                        float offset = (s - (strands - 1) / 2f) * brush.Pitch + (NextRandom(ref grain) - 0.5f) * brush.Jitter;
                        // Grain randomly thins each cross-section. With Grain 0.3 it can be up to
                        // 30 percent narrower.
                        float half = brush.Radius * swell * (1 - brush.Grain * NextRandom(ref grain)) * taper;
                        Vector2 near = centre + across * (offset - half);
                        Vector2 far = centre + across * (offset + half);
                        // The stroke's very first cross-section only records the edges, because
                        // there is nothing yet to join it to.
                        if (done > 0 || k > 0)
                        {
                            // The random draws come in a fixed order. Adding or removing a call
                            // would reshuffle the grain of every stroke.
                            color.a = alpha * brush.Opacity * (1 - brush.Grain * NextRandom(ref grain));
                            mesh.Quad(left[s], right[s], far, near, color);
                        }
                        left[s] = near;
                        right[s] = far;
                    }
                }
                done += length;
            }
        }

        /// <summary>
        /// A map label held back until all geometry is laid out. Entry i matches entry i of
        /// labelBoxes.
        /// </summary>
        sealed class PendingLabel
        {
            public string Text;
            public float X, Y;
            public Ink Ink;
            public TextAnchor Anchor;
        }
        /// <summary>
        /// Kept in step with labelBoxes. Each box's Id is its index in this list written as a
        /// string.
        /// </summary>
        static readonly List<PendingLabel> pendingLabels = new List<PendingLabel>();
        static readonly List<SheetLayout.Label> labelBoxes = new List<SheetLayout.Label>();

        /// <summary>
        /// The camera's culling mask renders objects on MapLayer only in the map pass and objects
        /// on UiLayer only in the interface pass.
        /// </summary>
        const int MapLayer = 29;
        const int UiLayer = 30;
        /// <summary>
        /// The camera sits at z −10 and looks along +z, so lower z values are nearer the camera and
        /// draw over higher ones. The order is: background mesh 0.8, pictures between 0.7 and 0,
        /// map mesh 0, labels −1.5, interface −2, interface previews −2.5, interface text −3,
        /// overlay −4 and overlay text −5.
        /// </summary>
        const float MapDepth = 0;
        const float HaloDepth = -1;
        const float LabelDepth = -1.5f;
        const float UiDepth = -2;
        const float UiTextDepth = -3;
        const float OverlayDepth = -4;
        const float OverlayTextDepth = -5;

        static GameObject stage;
        static Camera camera;
        static Mesh backgroundMesh;
        static Mesh mapMesh;
        static Mesh uiMesh;
        static Mesh overlayMesh;
        static Material fillMaterial;
        static Material inkTextMaterial;
        static Font font;
        static readonly List<TextMesh> mapTexts = new List<TextMesh>();
        static readonly List<TextMesh> uiTexts = new List<TextMesh>();
        static int mapTextsUsed, uiTextsUsed;
        /// <summary>
        /// Triangulations cached by ring array. An array key is compared by reference, so only the
        /// same array instance finds its earlier result.
        /// </summary>
        static readonly Dictionary<float[], int[]> triangles = new Dictionary<float[], int[]>();

        /// <summary>
        /// The stage sits far from the scene's origin. All its children are placed in local sheet
        /// units.
        /// </summary>
        static readonly Vector3 StageOrigin = new Vector3(0, -60000, 0);
        static readonly Color Clear = new Color(0, 0, 0, 0);

        /// <summary>
        /// Highlight is the colour that Color returns for Ink.Accent. It can be reassigned, and
        /// DefaultHighlight keeps the starting value.
        /// </summary>
        public static readonly Color DefaultHighlight = new Color32(0x80, 0x1A, 0x0E, 255);
        public static Color Highlight = DefaultHighlight;

        public static readonly Color DefaultTrackDay = new Color32(29, 69, 107, 255);
        public static readonly Color DefaultTrackNight = new Color32(61, 74, 143, 255);
        public static readonly Color DefaultTrackWind = new Color32(34, 107, 72, 255);
        public static readonly Color DefaultNavigatorFix = new Color32(94, 67, 138, 255);
        /// <summary>
        /// These track and fix colours are settable like Highlight. DrawTrack, DrawComparisons and
        /// DrawNavigatorFixes read them directly.
        /// </summary>
        public static Color TrackDayColor = DefaultTrackDay;
        public static Color TrackNightColor = DefaultTrackNight;
        public static Color TrackWindColor = DefaultTrackWind;
        public static Color NavigatorFixColor = DefaultNavigatorFix;

        /// <summary>
        /// Filled by BrushAtlas and read by StampStroke, keyed by brush id.
        /// </summary>
        static readonly Dictionary<string, Rect> tipRects = new Dictionary<string, Rect>();

        /// <summary>
        /// Must run before the first DrawImage of a render. If the first pooled picture's object no
        /// longer exists, ReleaseArt clears the whole pool and the sprite cache before counting
        /// restarts.
        /// </summary>
        static void BeginArt()
        {
            if (pictures.Count > 0 && !pictures[0].Go) ReleaseArt();
            pictureCount = 0;
            used.Clear();
        }

        /// <summary>
        /// Must run after the last DrawImage of a render, including the interface previews.
        /// Pictures beyond this render's count are destroyed.
        /// </summary>
        static void EndArt()
        {
            while (pictures.Count > pictureCount)
            {
                var go = pictures[pictures.Count - 1].Go;
                // Deactivating first hides the object at once, because Destroy only takes effect
                // later in the frame.
                if (go) go.SetActive(false);
                UnityEngine.Object.Destroy(go);
                pictures.RemoveAt(pictures.Count - 1);
            }
            // Every key added to used also gets an entry in sprites. Equal counts therefore mean
            // every cached sprite was used this render.
            if (sprites.Count == used.Count) return;
            // Iterates over a copy of the keys, because removing from a dictionary while
            // enumerating it throws.
            foreach (var key in new List<(ArtAsset, string)>(sprites.Keys))
            {
                if (used.Contains(key)) continue;
                var sprite = sprites[key];
                // A failed decode is stored as null and has nothing to destroy. Once it goes a
                // render unused it is dropped, so it is decoded afresh if that art appears again.
                if (sprite)
                {
                    UnityEngine.Object.Destroy(sprite.texture);
                    UnityEngine.Object.Destroy(sprite);
                }
                sprites.Remove(key);
            }
        }

        /// <summary>
        /// Returns the cached sprite for an artwork or decodes one. The "original" style keeps the
        /// image's colours. The "ink" style turns it into a single-colour wash of the artwork's
        /// colour. Any other style gets a warm paper tone.
        /// </summary>
        static Sprite SpriteFor(ChartArt a)
        {
            var from = (a.Asset, a.Style == "ink" ? a.Color : a.Style);
            used.Add(from);
            if (sprites.TryGetValue(from, out Sprite existing)) return existing;
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
            };
            Sprite sprite;
            try
            {
                // For "original" the pixels are never edited, so LoadImage is told to discard the
                // CPU copy straight away.
                if (!ImageConversion.LoadImage(texture, Convert.FromBase64String(a.Asset.Png),
                    a.Style == "original"))
                    throw new FormatException();
                if (a.Style != "original")
                {
                    var pixels = texture.GetPixels32();
                    var ink = (Color32)ArtColor(a.Color, 100);
                    for (int i = 0; i < pixels.Length; i++)
                    {
                        var p = pixels[i];
                        // Luminance uses the 0.3, 0.59 and 0.11 weights. For example, a mid-grey
                        // pixel of 128 gives about 0.5.
                        float lum = (p.r * 0.3f + p.g * 0.59f + p.b * 0.11f) / 255;
                        var tone = 0.2f + 0.8f * lum;
                        // In the ink style, white becomes transparent and black fully inked: a
                        // grey of 128 keeps about half its alpha. Other styles rescale brightness
                        // to between 0.2 and 1 of the tone (240, 210, 157), so black becomes (48,
                        // 42, 31), and alpha is cut to 80 percent.
                        pixels[i] = a.Style == "ink"
                            ? new Color32(ink.r, ink.g, ink.b, (byte)(p.a * (1 - lum)))
                            : new Color32((byte)(240 * tone), (byte)(210 * tone), (byte)(157 * tone),
                                (byte)(p.a * 0.8f));
                    }
                    texture.SetPixels32(pixels);
                    texture.Apply(false, true);
                }
                // One texture pixel per world unit, centred pivot and a full-rectangle mesh.
                // DrawImage then scales the sprite by width divided by the asset's recorded width.
                sprites[from] = sprite = Sprite.Create(texture,
                    new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f),
                    1, 0, SpriteMeshType.FullRect);
            }
            catch (Exception) // a damaged png draws nothing,
            {
                UnityEngine.Object.Destroy(texture);
                sprites[from] = sprite = null; // so a bad file is tried only once.
            }
            return sprite;
        }

        /// <summary>
        /// Places one image with the next pooled picture, creating a picture only when every pooled
        /// one is taken. An image that cannot be decoded is skipped without claiming a picture.
        /// </summary>
        static void DrawImage(ChartArt art, Vector2 center, float width, bool preview, bool selected, MeshBuilder mesh,
            float alphaScale = 1, float? depthOverride = null)
        {
            var sprite = SpriteFor(art);
            if (!sprite) return;
            if (pictures.Count == pictureCount) pictures.Add(new Picture());
            var picture = pictures[pictureCount++];
            // Map images step toward the camera in drawing order: the first at 0.7, the second at
            // 0.35, the third at about 0.23. Each lies over the ones before it, and all stay
            // between the background mesh and the map mesh. Interface previews sit at −2.5, and
            // callers can force a depth.
            float depth = depthOverride ?? (preview ? -2.5f : 0.7f / pictureCount);
            // Previews belong to the interface pass and map images to the map pass.
            picture.Go.layer = preview ? UiLayer : MapLayer;
            picture.Go.transform.localPosition = new Vector3(center.x, center.y, depth);
            // The rotation is negated about z, so a positive value turns the image clockwise as
            // the camera sees it.
            picture.Go.transform.localRotation = Quaternion.Euler(0, 0, -(float)art.Rotation);
            picture.Go.transform.localScale = Vector3.one * (width / art.Asset.Width);
            picture.Renderer.sprite = sprite;
            // The opacity is a percentage, further scaled by alphaScale. For example, 80 with 0.6
            // gives alpha 0.48.
            picture.Renderer.color = new Color(1, 1, 1, (float)(art.Opacity / 100) * alphaScale);
            if (selected && mesh != null) DrawImageSelection(art, center, width, mesh, true);
        }

        /// <summary>
        /// Frames the rotated image in the accent colour. When handles are wanted, the artwork is
        /// unlocked and the select tool is active, it also draws a rotation knob 24×S above the top
        /// edge and a 12 by 12 square on each corner.
        /// </summary>
        static void DrawImageSelection(ChartArt art, Vector2 center, float width, MeshBuilder mesh, bool handles = true)
        {
            // The height follows the asset's aspect ratio, so the frame matches the sprite's
            // proportions.
            float height = width * art.Asset.Height / art.Asset.Width;
            var turn = Quaternion.Euler(0, 0, -(float)art.Rotation);
            Vector2 across = turn * Vector3.right * (width / 2);
            Vector2 up = turn * Vector3.up * (height / 2);
            var corners = new[] { center - across - up, center + across - up, center + across + up, center - across + up };
            mesh.Round(corners, true, 3, Color(Ink.Accent));
            if (!handles || art.Locked || ChartMode.Ui?.Tool != "select") return;
            var knob = center + up + up.normalized * (24 * S);
            mesh.Line(center + up, knob, 3, Color(Ink.Accent));
            mesh.Circle(knob, 10, Color(Ink.Accent));
            mesh.Circle(knob, 7, Color(Ink.Paper));
            foreach (var corner in corners)
            {
                var box = new SheetRect(corner.x - 6, corner.y - 6, 12, 12);
                mesh.Rect(box, Color(Ink.Paper));
                mesh.Frame(box, 2, Color(Ink.Accent));
            }
        }

        /// <summary>
        /// Collects one mesh's vertices, per-vertex colours and triangle indices. Nothing is drawn
        /// until Apply copies them into a Mesh. Each instance serves one mesh per render. Within
        /// it, later triangles draw over earlier ones, so the call order sets the stacking.
        /// </summary>
        sealed class MeshBuilder
        {
            readonly List<Vector3> vertices = new List<Vector3>();
            readonly List<Color32> colors = new List<Color32>();
            readonly List<int> indices = new List<int>();
            // Created only once a caller stamps, and padded to the vertex count, so the
            // channel's length is always its mesh's as Unity requires.
            List<Vector2> uv;
            /// <summary>
            /// Adds a textured quad spanning the given atlas rectangle. The texture coordinates are
            /// padded up to the vertex count first, so the four new coordinates line up with the
            /// four corners Quad adds.
            /// </summary>
            public void Stamp(Vector2 centre, Vector2 dx, Vector2 dy, Color color, Rect rect)
            {
                uv ??= new List<Vector2>();
                while (uv.Count < vertices.Count) uv.Add(Vector2.zero);
                Quad(centre - dx - dy, centre - dx + dy, centre + dx + dy, centre + dx - dy, color);
                uv.Add(new Vector2(rect.xMin, rect.yMin));
                uv.Add(new Vector2(rect.xMin, rect.yMax));
                uv.Add(new Vector2(rect.xMax, rect.yMax));
                uv.Add(new Vector2(rect.xMax, rect.yMin));
            }

            /// <summary>
            /// Sheet rectangles have Y at the bottom and Top above it.
            /// </summary>
            public void Rect(SheetRect r, Color color)
            {
                Quad(new Vector2(r.X, r.Y), new Vector2(r.X, r.Top), new Vector2(r.Right, r.Top), new Vector2(r.Right, r.Y), color);
            }
            /// <summary>
            /// Corners must run around the quad in order. The quad is split into triangles a–b–c
            /// and a–c–d.
            /// </summary>
            public void Quad(Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color color)
            {
                int start = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
                colors.Add(color); colors.Add(color); colors.Add(color); colors.Add(color);
                indices.Add(start); indices.Add(start + 1); indices.Add(start + 2);
                indices.Add(start); indices.Add(start + 2); indices.Add(start + 3);
            }
            /// <summary>
            /// The frame lies outside the rectangle. The top and bottom strips run on by width to
            /// cover the corners.
            /// </summary>
            public void Frame(SheetRect r, float width, Color color)
            {
                Rect(new SheetRect(r.X - width, r.Y - width, r.W + 2 * width, width), color);
                Rect(new SheetRect(r.X - width, r.Top, r.W + 2 * width, width), color);
                Rect(new SheetRect(r.X - width, r.Y, width, r.H), color);
                Rect(new SheetRect(r.Right, r.Y, width, r.H), color);
            }

            /// <summary>
            /// A straight bar with square ends and no caps. Segments shorter than about 0.001 are
            /// dropped, because their direction is undefined.
            /// </summary>
            public void Line(Vector2 from, Vector2 to, float width, Color color)
            {
                Vector2 d = to - from;
                if (d.sqrMagnitude < 0.000001f) return;
                var n = new Vector2(-d.y, d.x).normalized * (width / 2);
                Quad(from - n, from + n, to + n, to - n, color);
            }
            // A little wider at the turns, so the corner does not visibly notch.
            public void Pen(List<Vector2> points, float width, Color color)
            {
                // The corner offset at each joint points along the average of the two segment
                // normals. It is lengthened by 1 divided by their dot product, capped at double
                // the radius. Example: at a right-angle turn the dot product is about 0.707, so
                // the corner sits about 1.41 radii out. If the path doubles back, the averaged
                // normal is zero and the ribbon pinches to a point.
                Vector2 Normal(Vector2 d) => new Vector2(-d.y, d.x).normalized;
                if (points.Count < 2) return;
                float radius = width / 2;
                var normal = Normal(points[1] - points[0]);
                var cross = normal * radius;
                for (int i = 1; i < points.Count; i++)
                {
                    var after = i + 1 < points.Count ? Normal(points[i + 1] - points[i]) : normal;
                    var mean = (normal + after).normalized;
                    var crossAfter = mean * (radius / Mathf.Max(0.5f, Vector2.Dot(normal, mean)));
                    Quad(points[i - 1] - cross, points[i - 1] + cross,
                        points[i] + crossAfter, points[i] - crossAfter, color);
                    cross = crossAfter;
                    normal = after;
                }
            }

            // Closes a round mouth where a thick stroke is open at a raw end.
            public void Cap(Vector2 centre, Vector2 inside, float radius, Color color)
            {
                var outward = centre - inside;
                // Fans ten triangles over a half circle. The fan starts a quarter turn to one side
                // of the outward direction and ends a quarter turn to the other.
                float a = Mathf.Atan2(outward.y, outward.x) - Mathf.PI / 2;
                int start = vertices.Count;
                vertices.Add(centre);
                colors.Add(color);
                for (int i = 0; i <= 10; i++)
                {
                    float step = a + i * Mathf.PI / 10;
                    vertices.Add(centre + new Vector2(Mathf.Cos(step), Mathf.Sin(step)) * radius);
                    colors.Add(color);
                    if (i > 0)
                    {
                        indices.Add(start); indices.Add(start + i + 1); indices.Add(start + i);
                    }
                }
            }
            /// <summary>
            /// A fixed 20-sided fan, suited to small dots. Large circles go through CirclePoints
            /// instead.
            /// </summary>
            public void Circle(Vector2 centre, float radius, Color color, int sides = 20)
            {
                int start = vertices.Count;
                vertices.Add(centre);
                colors.Add(color);
                for (int i = 0; i < sides; i++)
                {
                    float angle = i * Mathf.PI * 2 / sides;
                    vertices.Add(centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius);
                    colors.Add(color);
                }
                for (int i = 0; i < sides; i++)
                {
                    indices.Add(start); indices.Add(start + 1 + (i + 1) % sides); indices.Add(start + 1 + i);
                }
            }
            public void Diamond(float x, float y, float size, Color color)
            {
                Quad(new Vector2(x, y - size), new Vector2(x - size, y), new Vector2(x, y + size), new Vector2(x + size, y), color);
            }
            public void Tri(Vector2 a, Vector2 b, Vector2 c, Color color)
            {
                int start = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c);
                colors.Add(color); colors.Add(color); colors.Add(color);
                indices.Add(start); indices.Add(start + 1); indices.Add(start + 2);
            }
            // Shared between the solid disc and its outline so the two always meet.
            public static List<Vector2> CirclePoints(Vector2 centre, float radius)
            {
                // About one side per 6 units of circumference, kept between 24 and 2048. Example:
                // radius 100 gives a circumference of about 628, so 105 sides.
                int sides = Mathf.Clamp(Mathf.CeilToInt(Mathf.PI * 2 * radius / 6), 24, 2048);
                var points = new List<Vector2>(sides);
                for (int i = 0; i < sides; i++)
                {
                    float angle = i * Mathf.PI * 2 / sides;
                    points.Add(centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius);
                }
                return points;
            }
            public void Disc(Vector2 centre, float radius, Color color)
            {
                var points = CirclePoints(centre, radius);
                int start = vertices.Count;
                vertices.Add(centre);
                colors.Add(color);
                foreach (var p in points) { vertices.Add(p); colors.Add(color); }
                for (int i = 0; i < points.Count; i++)
                {
                    indices.Add(start); indices.Add(start + 1 + (i + 1) % points.Count); indices.Add(start + 1 + i);
                }
            }
            /// <summary>
            /// An outline built on the same points as Disc, so a ring laid over a disc of the same
            /// radius follows its edge exactly.
            /// </summary>
            public void Ring(Vector2 centre, float radius, float width, Color color)
            {
                Round(CirclePoints(centre, radius), true, width, color);
            }

            /// <summary>
            /// Joins the points with bars, closing the loop only when there are more than two
            /// points. Outlines wider than 2.5 get a disc at every point to fill the gaps at
            /// corners. Zero points draw nothing, and a single point draws only that disc.
            /// </summary>
            public void Round(IList<Vector2> points, bool closed, float width, Color color)
            {
                int count = points.Count;
                int segments = closed && count > 2 ? count : count - 1;
                for (int i = 0; i < segments; i++) Line(points[i], points[(i + 1) % count], width, color);
                if (width <= 2.5f) return;
                foreach (var p in points) Circle(p, width / 2, color);
            }

            /// <summary>
            /// Dashes a polyline so that the pattern runs on across vertices. The loop variable
            /// travelled counts the distance from the first point, so the dashes stay fixed to the
            /// line as the view pans. Example: dash 6 and gap 4 make a cycle of 10. If the visible
            /// part starts at 23, counting starts from 20, and the ink runs 23–26, then 30–36, and
            /// so on.
            /// </summary>
            public void Dashed(IList<Vector2> points, bool closed, float dash, float gap, float width,
                Color color, SheetRect view)
            {
                float cycle = dash + gap;
                float travelled = 0;
                int count = points.Count;
                int segments = closed && count > 2 ? count : count - 1;
                for (int i = 0; i < segments; i++)
                {
                    var from = points[i];
                    var to = points[(i + 1) % count];
                    float length = (to - from).magnitude;
                    if (length < 0.0001f) continue;
                    var step = (to - from) / length;
                    // Only the part of it that falls in view is laid out at all.
                    if (ClipToRect(from, to, view, out float cut, out float stop))
                    {
                        float visibleFrom = travelled + cut * length;
                        float visibleTo = travelled + stop * length;
                        float first = Mathf.Floor(visibleFrom / cycle) * cycle;
                        for (float d = first; d < visibleTo; d += cycle)
                        {
                            float inkFrom = Mathf.Max(d, visibleFrom);
                            float inkTo = Mathf.Min(d + dash, visibleTo);
                            if (inkTo > inkFrom)
                                Line(from + step * (inkFrom - travelled), from + step * (inkTo - travelled),
                                    width, color);
                        }
                    }
                    // Hidden and zero-length segments still add their length, so the dash phase
                    // stays continuous.
                    travelled += length;
                }
            }

            /// <summary>
            /// Adds a filled ring given as offsets from (lon, lat) scaled by scale. Each vertex
            /// goes through chart.ToSheet. The triangle indices refer to ring vertex positions and
            /// are shifted to this mesh's vertex count.
            /// </summary>
            public void Polygon(float[] ring, int[] triangles, ChartData chart, SheetRect map, double lon, double lat,
                Color color, float scale = 1)
            {
                int start = vertices.Count;
                for (int i = 0; i + 1 < ring.Length; i += 2)
                {
                    chart.ToSheet(map, lon + ring[i] * scale, lat + ring[i + 1] * scale, out double x, out double y);
                    vertices.Add(new Vector3((float)x, (float)y));
                    colors.Add(color);
                }
                foreach (int t in triangles) indices.Add(start + t);
            }

            // For symbols already laid in sheet units.
            public void Flat(float[] points, int[] triangles, Color color)
            {
                int start = vertices.Count;
                for (int i = 0; i + 1 < points.Length; i += 2)
                {
                    vertices.Add(new Vector3(points[i], points[i + 1]));
                    colors.Add(color);
                }
                foreach (int t in triangles) indices.Add(start + t);
            }

            // For outlines already laid in sheet units.
            public void Stroke(float[] points, bool closed, float width, Color color)
            {
                int count = points.Length / 2;
                int segments = closed && count > 2 ? count : count - 1;
                for (int i = 0; i < segments; i++)
                {
                    int at = (i + 1) % count;
                    Line(new Vector2(points[2 * i], points[2 * i + 1]),
                        new Vector2(points[2 * at], points[2 * at + 1]), width, color);
                }
            }
            /// <summary>
            /// Always closes the ring. A ring of fewer than two points draws nothing.
            /// </summary>
            public void Outline(float[] ring, ChartData chart, SheetRect map, double lon, double lat, float width, Color color, float scale = 1)
            {
                int n = ring.Length / 2;
                if (n < 2) return;
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    chart.ToSheet(map, lon + ring[2 * i] * scale, lat + ring[2 * i + 1] * scale, out double ax, out double ay);
                    chart.ToSheet(map, lon + ring[2 * j] * scale, lat + ring[2 * j + 1] * scale, out double bx, out double by);
                    Line(new Vector2((float)ax, (float)ay), new Vector2((float)bx, (float)by), width, color);
                }
            }
            /// <summary>
            /// The target mesh is cleared first because it is reused from render to render.
            /// </summary>
            public void Apply(Mesh mesh)
            {
                mesh.Clear();
                // 16-bit indices reach only 65535 vertices, so larger meshes switch to 32-bit
                // indices.
                mesh.indexFormat = vertices.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
                mesh.SetVertices(vertices);
                mesh.SetColors(colors);
                if (uv != null)
                {
                    while (uv.Count < vertices.Count) uv.Add(Vector2.zero);
                    mesh.SetUVs(0, uv);
                }
                mesh.SetTriangles(indices, 0);
                // Fixed bounds centred on the middle of the 1536 by 1326 sheet and four times its
                // size. The mesh is therefore never left out by the camera's bounds check,
                // wherever its vertices lie.
                mesh.bounds = new Bounds(new Vector3(768, 663), new Vector3(6144, 5304, 10));
            }
        }
        // Clips a segment to a rectangle, returning the span of its own length that lies inside it.
        static bool ClipToRect(Vector2 a, Vector2 b, SheetRect r, out float from, out float to)
        {
            // Liang–Barsky clipping. p holds the segment's direction toward each edge and q the
            // start point's distance inside that edge. Example: from (−10,5) to (10,5) against X
            // 0, width 5 gives entry t 0.5 and exit t 0.75, which is x from 0 to 5.
            from = 0; to = 1;
            Vector2 d = b - a;
            float[] p = { -d.x, d.x, -d.y, d.y };
            float[] q = { a.x - r.X, r.Right - a.x, a.y - r.Y, r.Top - a.y };
            for (int i = 0; i < 4; i++)
            {
                if (Mathf.Approximately(p[i], 0))
                {
                    // A segment parallel to an edge and outside it misses the rectangle entirely.
                    // A zero-length segment is kept only if its point lies inside.
                    if (q[i] < 0) return false;
                }
                else
                {
                    float t = q[i] / p[i];
                    if (p[i] < 0) from = Mathf.Max(from, t);
                    else to = Mathf.Min(to, t);
                }
            }
            return from <= to;
        }

        /// <summary>
        /// Draws a sample stroke for a brush button: one full sine wave across the box, inset at
        /// both ends so a wide stroke stays inside. With a miniature brush the sample is 9 units
        /// wide at full opacity. Without one, it uses the source's own style, width and opacity.
        /// </summary>
        static void BrushSample(MeshBuilder mesh, ChartArt source, Brush miniature, SheetRect box)
        {
            var art = new ChartArt
            {
                Style = miniature?.Id ?? source.Style, Points = new List<double>(50), BaseZoom = 1,
                Width = miniature == null ? source.Width : 9,
            };
            var points = new List<Vector2>(25);
            float width = miniature == null ? (float)source.Width * S : 9 * S;
            float inset = Mathf.Min(box.W / 4, width * 0.7f + 3);
            for (int i = 0; i <= 24; i++)
            {
                float u = i / 24f;
                float sheet = (box.W - 2 * inset) * u;
                float dy = Mathf.Sin(u * 2 * Mathf.PI) * Mathf.Max(1, (box.H - width) * 0.23f);
                points.Add(new Vector2(box.X + inset + sheet, box.CenterY + dy));
                // The stored offsets are sheet distances divided by S with BaseZoom 1. Stamp
                // spacing and tapering then measure the sample in its own unscaled units.
                art.Points.Add(sheet / S);
                art.Points.Add(dy / S);
            }
            Paint(mesh, points, width, ArtColor(source.Color,
                miniature == null ? source.Opacity : 100), art);
        }

        /// <summary>
        /// Frees every pooled picture and cached sprite. With the counter at zero and no key marked
        /// used, EndArt treats everything as surplus.
        /// </summary>
        public static void ReleaseArt()
        {
            pictureCount = 0;
            used.Clear();
            EndArt();
        }

        public static RenderTexture CreateTexture()
        {
            // Matches the 1536 by 1326 sheet that Render draws in. Mipmaps are rebuilt
            // automatically after each render.
            var target = new RenderTexture(SheetLayout.Width, SheetLayout.Height, 16, RenderTextureFormat.ARGB32)
            {
                useMipMap = true, autoGenerateMips = true, antiAliasing = 1,
                filterMode = FilterMode.Trilinear, anisoLevel = 4, wrapMode = TextureWrapMode.Clamp,
            };
            target.Create();
            return target;
        }

        /// <summary>
        /// Rebuilds every mesh, text and picture from the chart and interface state, then renders
        /// them into target. The layout order matters, because within one mesh later geometry
        /// covers earlier geometry. Grid and islands come first, then drawings, areas, searches,
        /// winds, routes, positions, places, tracks, notes and drafts. A null ui leaves out every
        /// interface element and draft.
        /// </summary>
        public static void Render(RenderTexture target, ChartData chart, ChartUiState ui)
        {
            EnsureStage();
            // Text objects are claimed afresh, and HideUnused later hides the ones left over from
            // the previous render.
            mapTextsUsed = uiTextsUsed = 0;
            // Without interface state, the map fills the sheet inside a 44-unit margin on every
            // side.
            var map = ui != null ? SheetLayout.Map(chart) : new SheetRect(44, 44, 1448, 1238);

            var fills = new MeshBuilder();
            pendingLabels.Clear();
            labelBoxes.Clear();
            if (chart.Layer("grid")) DrawGrid(fills, chart, map);
            DrawMapIslands(fills, chart, map);
            // Picture counting restarts before any DrawImage in this render.
            BeginArt();
            // When there are images, everything laid so far (grid and islands) goes to the
            // background mesh at depth 0.8. The images then sit over it, and a fresh builder
            // collects everything above them.
            if (chart.Layer("artwork") && chart.Art.Exists(a => !a.IsStroke))
            {
                // What is laid so far goes to the mesh beneath the artwork, so the order holds.
                fills.Apply(backgroundMesh);
                fills = new MeshBuilder();
                foreach (var a in chart.Art)
                    if (!a.IsStroke)
                        DrawImage(a, ArtAt(chart, map, a), (float)a.Span(chart.Zoom), false, false, null);
            }
            else backgroundMesh.Clear();
            if (chart.Layer("drawings"))
                foreach (var art in chart.Art)
                    if (art.IsStroke)
                        DrawStroke(fills, chart, map, art, chart.IsSelected(art.Id));
            // The stroke still being drawn is laid over the saved drawings.
            if (ui?.Draft != null) DrawStroke(fills, chart, map, ui.Draft, false);
            foreach (var area in chart.Features)
                if (area.IsArea && chart.Shown(area)) DrawArea(fills, chart, map, area, chart.IsSelected(area.Id));
            foreach (var search in chart.Searches)
                if (chart.Shown(search)) DrawSearch(fills, chart, map, search, chart.IsSelected(search.Id));
            foreach (var wind in chart.Winds)
                if (chart.Shown(wind)) DrawWind(fills, chart, map, wind, chart.IsSelected(wind.Id));
            DrawSavedRoutes(fills, chart, map);
            DrawRoute(fills, chart, map);
            foreach (var position in chart.DrPositions)
                if (chart.Shown(position)) DrawDr(fills, chart, map, position, chart.IsSelected(position.Id));
            DrawLocations(fills, chart, map);
            DrawComparisons(fills, chart, map, ui);
            DrawNavigatorFixes(fills, chart, map);
            DrawTrack(fills, chart, map);
            foreach (var note in chart.Notes)
                if (chart.Shown(note)) DrawNote(fills, chart, map, note, chart.IsSelected(note.Id) || ui?.OpenNote == note.Id);
            // An area draft with no range yet has nothing to show.
            if (ui?.AreaDraft != null && ui.AreaDraft.RangeNm > 0) DrawArea(fills, chart, map, ui.AreaDraft, true);
            if (ui?.SearchDraft != null)
            {
                DrawSearch(fills, chart, map, ui.SearchDraft, true);
                if (ui.SearchDraftSnapped)
                {
                    var to = ChartGeometry.SearchCentre(ui.SearchDraft);
                    fills.Ring(At(chart, map, to.Lon, to.Lat), 6 * S, 1.5f * S, Color(Ink.Accent));
                }
            }
            if (ui?.WindDraft != null) DrawWind(fills, chart, map, ui.WindDraft, true);
            // While a new measurement is being dragged, the saved one is hidden and only the live
            // one appears.
            if (chart.Measure != null && chart.Layer("measure") && (ui == null || !ui.Measuring))
                DrawMeasure(fills, chart, map, chart.Measure.Lon, chart.Measure.Lat, chart.Measure.EndLon, chart.Measure.EndLat,
                    chart.IsSelected(chart.Measure.Id));
            foreach (var line in chart.Lines)
                if (chart.Shown(line)) DrawKeptLine(fills, chart, map, line, chart.IsSelected(line.Id));
            if (ui != null && ui.Measuring) DrawMeasure(fills, chart, map, ui.MeasureLon, ui.MeasureLat, ui.MeasureEndLon, ui.MeasureEndLat, true);
            // Image selection frames go into the map mesh, which lies in front of every picture.
            if (chart.Layer("artwork"))
                foreach (var art in chart.Art)
                    if (!art.IsStroke && chart.IsSelected(art.Id))
                        DrawImageSelection(art, ArtAt(chart, map, art), (float)art.Span(chart.Zoom), fills);
            // The image about to be placed follows the pointer at 60 percent opacity and depth
            // −0.5, in front of the map mesh.
            if (ui?.Tool == "art" && ui.Pending != null && ui.HoverX.HasValue && ui.HoverY.HasValue) // an image not placed yet
            {
                var centre = new Vector2(ui.HoverX.Value, ui.HoverY.Value);
                var pendingArt = ui.Pending;
                float width = (float)(pendingArt.Width * S);
                DrawImage(pendingArt, centre, width, false, false, null, 0.6f, -0.5f);
                DrawImageSelection(pendingArt, centre, width, fills, false);
            }

            // Labels wait until all geometry has been laid out.
            PlaceLabels();
            // The rubber-band rectangle is laid after the labels, but it still sits behind them
            // because label text is at depth −1.5.
            if (ui?.Marquee is SheetRect bound) // the area being rubber-banded out
            {
                fills.Rect(bound, Color(Ink.Wash));
                fills.Frame(bound, 2, Color(Ink.Line));
            }
            fills.Apply(mapMesh);
            var uiFills = new MeshBuilder();
            var overlayFills = new MeshBuilder();
            // The map's border belongs to the interface pass, so the map window's viewport does
            // not cut it off.
            uiFills.Frame(map, 3, Color(Ink.Line));
            if (ui != null)
                foreach (var e in SheetLayout.Build(chart, ui))
                    DrawElement(e, e.Overlay ? overlayFills : uiFills);
            uiFills.Apply(uiMesh);
            overlayFills.Apply(overlayMesh);
            // Runs only after the interface previews, which also claim pooled pictures.
            EndArt();
            HideUnused();
            // The font's texture can be rebuilt as new characters are requested, so the ink text
            // material picks up the current one each render.
            inkTextMaterial.mainTexture = font.material.mainTexture;

            // A clear of the whole sheet, then the map inside its own window, then the
            // interface over the whole sheet.
            camera.targetTexture = target;
            camera.cullingMask = 1 << MapLayer;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.rect = new Rect(0, 0, 1, 1);
            Aim(new SheetRect(0, 0, SheetLayout.Width, SheetLayout.Height));
            camera.cullingMask = 0;
            // With the culling mask at zero this pass draws nothing. It only clears the whole
            // target to transparent.
            camera.Render();

            camera.cullingMask = 1 << MapLayer;
            camera.clearFlags = CameraClearFlags.Nothing;
            // The viewport is the map's window as a fraction of the sheet. Example: a map at X 44
            // starts 44/1536 of the way across. Aim(map) makes each sheet unit inside it land on
            // the same pixel as in the full-sheet passes.
            camera.rect = new Rect(map.X / SheetLayout.Width, map.Y / SheetLayout.Height,
                map.W / SheetLayout.Width, map.H / SheetLayout.Height);
            Aim(map);
            camera.Render();

            // The interface pass keeps the map's pixels, because clearFlags is still Nothing.
            camera.cullingMask = 1 << UiLayer;
            camera.rect = new Rect(0, 0, 1, 1);
            Aim(new SheetRect(0, 0, SheetLayout.Width, SheetLayout.Height));
            camera.Render();
            camera.targetTexture = null;
        }

        /// <summary>
        /// Centres the orthographic camera on the area, with half its height as the size and its
        /// own aspect ratio. The camera sits at local z −10 with clip planes from 0.1 to 50, which
        /// covers every stage depth from −5 to 0.8.
        /// </summary>
        static void Aim(SheetRect area)
        {
            camera.transform.localPosition = new Vector3(area.CenterX, area.CenterY, -10);
            camera.orthographicSize = area.H / 2;
            camera.aspect = area.W / area.H;
        }

        /// <summary>
        /// Draws one interface element into the interface or overlay mesh. Its text goes to the
        /// interface text pool at the matching depth. Kinds not listed draw nothing.
        /// </summary>
        static void DrawElement(SheetElement e, MeshBuilder mesh)
        {
            bool overlay = e.Overlay;
            SheetRect r = e.Rect;
            switch (e.Kind)
            {
                case SheetElement.Kinds.Swatch:
                    mesh.Rect(r, ArtColor(e.Text, 100));
                    break;
                case SheetElement.Kinds.Preview:
                {
                    // The preview is fitted inside the box at its own aspect ratio. Example: a 100
                    // by 60 box and a 200 by 100 image give min(100, 60×2) = 100.
                    float width = Mathf.Min(r.W, r.H * e.Preview.Width / e.Preview.Height);
                    DrawImage(new ChartArt { Asset = e.Preview }, new Vector2(r.CenterX, r.CenterY), width, true, false, mesh,
                        e.Ink == Ink.Muted ? 0.55f : 1);
                    break;
                }
                case SheetElement.Kinds.Fill:
                    mesh.Rect(r, Color(e.Ink));
                    break;
                case SheetElement.Kinds.Frame:
                    mesh.Frame(r, 2, Color(e.Ink));
                    break;
                case SheetElement.Kinds.Boat:
                    DrawBoat(mesh, BoatCatalog.Find(e.Text), r, false, 2.2f, true);
                    break;
                case SheetElement.Kinds.Text:
                {
                    float size = FitSize(e.Text, r.W, e.Size);
                    string text = FitLines(e.Text, r.W, size);
                    if (e.Center) Text(text, r.CenterX, r.CenterY, size, e.Ink, TextAnchor.MiddleCenter, overlay);
                    else if (e.Right) Text(text, r.Right, r.CenterY, size, e.Ink, TextAnchor.MiddleRight, overlay);
                    else Text(text, r.X, r.Top, size, e.Ink, TextAnchor.UpperLeft, overlay);
                    break;
                }
                case SheetElement.Kinds.Button:
                {
                    if (e.On) mesh.Rect(r, Color(Ink.Shade));
                    // A button with no action gets a faded frame, and later faded text.
                    if (!e.Frameless) mesh.Frame(r, 2, Color(e.Action == null ? Ink.Disabled : Ink.Line));
                    if (e.Action == "opacity")
                    {
                        // Drawn as a slider: a thin track and a 12-wide thumb. Example: with
                        // Fraction 0 the thumb spans X+2 to X+14, and with Fraction 1 its right
                        // edge is at Right−2.
                        mesh.Rect(new SheetRect(r.X + 8, r.CenterY - 2, r.W - 16, 4), Color(Ink.Muted));
                        mesh.Rect(new SheetRect(r.X + 2 + (r.W - 16) * e.Fraction, r.CenterY - 12, 12, 24), Color(Ink.Accent));
                        break;
                    }
                    if (e.Sample != null)
                    {
                        // The left 58 percent holds the label and the rest holds the brush sample.
                        float label = r.W * 0.58f;
                        Text(e.Text, r.X + label / 2, r.CenterY, FitSize(e.Text, label - 12, e.Size), e.Ink, TextAnchor.MiddleCenter, overlay);
                        BrushSample(mesh, e.Sample, e.SampleBrush, new SheetRect(r.X + label, r.Y, r.W - label, r.H));
                        break;
                    }
                    Ink ink = e.Action == null ? Ink.Disabled : e.Ink;
                    if (e.Frameless)
                    {
                        // Frameless buttons are left-aligned rows with 14 units of padding.
                        Text(FitText(e.Text, r.W - 28, e.Size), r.X + 14, r.CenterY, e.Size, ink, TextAnchor.MiddleLeft, overlay);
                        break;
                    }
                    float size = FitSize(e.Text, r.W - 16, e.Size);
                    Text(FitText(e.Text, r.W - 16, size), r.CenterX, r.CenterY, size, ink, TextAnchor.MiddleCenter, overlay);
                    break;
                }
                case SheetElement.Kinds.Check:
                {
                    // A 26-unit box, 4 in from the left and centred vertically. The label starts
                    // 44 in.
                    var box = new SheetRect(r.X + 4, r.CenterY - 13, 26, 26);
                    Ink ink = e.Action == null ? Ink.Disabled : e.Ink;
                    mesh.Frame(box, 2, Color(e.Action == null ? Ink.Disabled : Ink.Line));
                    if (e.On) mesh.Rect(new SheetRect(box.X + 5, box.Y + 5, box.W - 10, box.H - 10), Color(Ink.Text));
                    float size = FitSize(e.Text, r.W - 48, e.Size);
                    Text(FitText(e.Text, r.W - 48, size), r.X + 44, r.CenterY, size, ink, TextAnchor.MiddleLeft, overlay);
                    break;
                }
                case SheetElement.Kinds.Field:
                    mesh.Rect(r, Color(e.On ? Ink.Paper : Ink.Wash));
                    mesh.Frame(r, 2, Color(e.On ? Ink.Accent : Ink.Line));
                    DrawFieldText(e, overlay, mesh);
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// An empty, unfocused field shows its placeholder, if it has one. A single-line field
        /// shows a highlight behind fully selected text, or shows the end of the text plus a caret
        /// when focused. A multiline field wraps its text and, when focused, shows the last lines
        /// that fit.
        /// </summary>
        static void DrawFieldText(SheetElement e, bool overlay, MeshBuilder mesh)
        {
            SheetRect r = e.Rect;
            float pad = 10;
            float room = r.W - 2 * pad;
            if (e.Text.Length == 0 && !e.On)
            {
                if (e.Placeholder != null)
                    Text(FitText(e.Placeholder, room, e.Size), r.X + pad, r.CenterY, e.Size, Ink.Muted, TextAnchor.MiddleLeft, overlay);
                return;
            }
            if (!e.Multiline)
            {
                string text = e.Text;
                if (e.AllSelected && text.Length > 0)
                {
                    text = FitText(text, room, e.Size);
                    // The selection highlight is 6 wider than the fitted text and 1.2 times the
                    // text size tall.
                    mesh.Rect(new SheetRect(r.X + pad - 3, r.CenterY - e.Size * 0.6f, TextWidth(text, e.Size) + 6, e.Size * 1.2f),
                        Color(Ink.Shade));
                    Text(text, r.X + pad, r.CenterY, e.Size, e.Ink, TextAnchor.MiddleLeft, overlay);
                    return;
                }
                if (e.On)
                {
                    // The caret stays in view: the start of the line scrolls out instead.
                    text += "|";
                    while (text.Length > 1 && TextWidth(text, e.Size) > room) text = text.Substring(1);
                }
                else text = FitText(text, room, e.Size);
                Text(text, r.X + pad, r.CenterY, e.Size, e.Ink, TextAnchor.MiddleLeft, overlay);
                return;
            }
            var lines = SheetLayout.Wrap(e.Text + (e.On ? "|" : ""), room, e.Size);
            float lineHeight = e.Size * 1.25f;
            int fits = Mathf.Max(1, (int)((r.H - pad) / lineHeight));
            int first = e.On ? Mathf.Max(0, lines.Count - fits) : 0;
            for (int i = 0; i < fits && first + i < lines.Count; i++)
                Text(lines[first + i], r.X + pad, r.Top - pad / 2 - i * lineHeight, e.Size, e.Ink, TextAnchor.UpperLeft, overlay);
        }

        static void DrawGrid(MeshBuilder fills, ChartData chart, SheetRect map)
        {
            double step = SheetLayout.GridStep(chart.Zoom);
            double fine = step / 4;
            bool showFine = fine * chart.Zoom >= 40;
            // The map's bottom-left and top-right corners give the visible longitude and latitude
            // limits.
            chart.ToWorld(map, map.X, map.Y, out double west, out double south);
            chart.ToWorld(map, map.Right, map.Top, out double east, out double north);
            // Major lines fade to 35 percent strength as their spacing drops below 40 units.
            float strength = Mathf.Clamp01((float)(step * chart.Zoom) / 40);
            Color major = Color(Ink.Grid);
            major.a *= Mathf.Lerp(0.35f, 1, strength);
            Color minor = Color(Ink.GridFine);
            int labelEvery = Mathf.Max(1, Mathf.CeilToInt(110 / (float)(step * chart.Zoom)));
            double spacing = showFine ? fine : step;
            // Starts at the first multiple of the spacing at or beyond the west edge. The count is
            // kept by repeated addition, so NearlyMultiple absorbs the rounding that builds up.
            for (double lon = Math.Ceiling(west / spacing) * spacing; lon <= east; lon += spacing)
            {
                bool whole = NearlyMultiple(lon, step);
                chart.ToSheet(map, lon, 0, out double x, out _);
                fills.Rect(new SheetRect((float)x - (whole ? 1.2f : 0.6f), map.Y, whole ? 2.4f : 1.2f, map.H), whole ? major : minor);
                if (whole && chart.Layer("labels") && NearlyMultiple(lon, step * labelEvery))
                    MapLabel(SheetLayout.FormatGridLabel(lon, false, step), (float)x + 8, map.Top - 6, 28, Ink.Muted, TextAnchor.UpperLeft);
            }
            for (double lat = Math.Ceiling(south / spacing) * spacing; lat <= north; lat += spacing)
            {
                bool whole = NearlyMultiple(lat, step);
                chart.ToSheet(map, 0, lat, out _, out double y);
                fills.Rect(new SheetRect(map.X, (float)y - (whole ? 1.2f : 0.6f), map.W, whole ? 2.4f : 1.2f), whole ? major : minor);
                if (whole && chart.Layer("labels") && NearlyMultiple(lat, step * labelEvery))
                    MapLabel(SheetLayout.FormatGridLabel(lat, true, step), map.X + 10, (float)y - 4, 28, Ink.Muted, TextAnchor.UpperLeft);
            }
        }

        /// <summary>
        /// Draws a measurement as a pale halo line under 13-unit dashes on a 22-unit cycle. Only
        /// the part inside the view margin is dashed. The ends are marked with rings, and a
        /// distance and bearing label sits beside the midpoint.
        /// </summary>
        static void DrawMeasure(MeshBuilder fills, ChartData chart, SheetRect map, double lon, double lat, double endLon, double endLat, bool selected)
        {
            var from = At(chart, map, lon, lat);
            var to = At(chart, map, endLon, endLat);
            Color ink = Color(selected ? Ink.Accent : Ink.Text);
            float length = (to - from).magnitude;
            Vector2 along = length > 0 ? (to - from) / length : Vector2.zero;
            if (ClipToRect(from, to, View(map), out float start, out float stop))
            {
                fills.Line(from + along * (start * length), from + along * (stop * length), selected ? 9 : 7, Color(Ink.LabelHalo));
                for (float d = Mathf.Floor(start * length / 22) * 22; d < stop * length; d += 22)
                    fills.Line(from + along * d, from + along * Mathf.Min(length, d + 13), selected ? 4 : 3, ink);
            }
            foreach (var end in new[] { from, to })
            {
                fills.Circle(end, selected ? 10 : 8, ink);
                fills.Circle(end, selected ? 6 : 5, Color(Ink.Paper));
            }
            // A measurement shorter than one unit has no direction to place the label by.
            if (length < 1) return;
            var measure = new ChartMeasure { Lon = lon, Lat = lat, EndLon = endLon, EndLat = endLat };
            string text = SheetLayout.FormatNm(SheetLayout.MeasureNm(measure)) + " nm\n"
                + SheetLayout.FormatBearing(SheetLayout.MeasureBearing(measure));
            var lines = text.Split('\n');
            float halfWidth = Mathf.Max(TextWidth(lines[0], 34), TextWidth(lines[1], 34)) / 2 + 6;
            float lineHeight = 34 * 1.2f;
            var side = new Vector2(-along.y, along.x);
            // The label always moves to the upper side of the line. Its offset combines half the
            // label's width and a line's height by how sideways the line runs. Example: a
            // horizontal line puts it 34×1.2 + 8 = 48.8 units above.
            if (side.y < 0) side = -side;
            float offset = Mathf.Abs(side.x) * halfWidth + Mathf.Abs(side.y) * lineHeight + 8;
            var at = (from + to) / 2 + side * offset;
            LabelWithHalo(text, at.x, at.y, selected ? Ink.Accent : Ink.Text, TextAnchor.MiddleCenter, selected);
        }

        /// <summary>
        /// Draws each island from the map catalogue whose rough square of half-side size overlaps
        /// the map window. Islands drawn under 5×S across also get a dot so they stay visible.
        /// Names hang below the island and go through label placement with the island's rank.
        /// </summary>
        static void DrawMapIslands(MeshBuilder fills, ChartData chart, SheetRect map)
        {
            foreach (var placed in ChartMap.Islands(chart))
            {
                chart.ToSheet(map, placed.Lon, placed.Lat, out double x, out double y);
                float size = IslandCatalog.Size(placed.Island) * (float)chart.Zoom;
                if (x + size < map.X || x - size > map.Right || y + size < map.Y || y - size > map.Top) continue;
                DrawIsland(fills, chart, map, placed.Island, placed.Lon, placed.Lat);
                if (size < 5 * S) fills.Circle(new Vector2((float)x, (float)y), 2.2f * S, Color(Ink.LandEdge));
                if (chart.Layer("labels") && placed.Name != null)
                    LabelWithHalo(placed.Name, (float)x, (float)y - Mathf.Max(size / 2, 3 * S) - 3 * S, Ink.Text,
                        TextAnchor.UpperCenter, false, false, true, ChartMap.NameRank(placed.Island));
            }
        }

        /// <summary>
        /// Each line is cut to fit on its own, so a long first line does not shorten the others.
        /// </summary>
        static string FitLines(string text, float width, float size)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('\n') < 0)
                return FitText(text, width, size);
            var lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++) lines[i] = FitText(lines[i], width, size);
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Draws a kept line clipped to the view margin. Blue is dashed 12 on, 6 off. Green is
        /// dash-dot (12, 5, 1, 5). Any other colour is solid. Only a selected line gets the accent
        /// underlay, end rings and distance and bearing label.
        /// </summary>
        static void DrawKeptLine(MeshBuilder fills, ChartData chart, SheetRect map, ChartLine line, bool selected)
        {
            var from = At(chart, map, line.Lon, line.Lat);
            var to = At(chart, map, line.EndLon, line.EndLat);
            Color ink = LineColor(line.Color);
            float length = (to - from).magnitude;
            float width = (selected ? 3 : 2) * S;
            Vector2 along = length > 0 ? (to - from) / length : Vector2.zero;
            if (ClipToRect(from, to, View(map), out float start, out float stop))
            {
                if (selected)
                    fills.Line(from + along * (start * length), from + along * (stop * length), width + 3 * S, Color(Ink.Accent));
                float[] pattern = line.Color == "blue" ? new[] { 12f, 6f }
                    : line.Color == "green" ? new[] { 12f, 5f, 1f, 5f } : null;
                if (pattern == null)
                    fills.Line(from + along * (start * length), from + along * (stop * length), width, ink);
                else
                {
                    float cycle = 0;
                    foreach (float part in pattern) cycle += part * S;
                    // Pattern lengths are multiplied by S. Counting starts at the whole cycle
                    // before the visible part, with k at 0, so the pattern keeps its phase from
                    // the line's start.
                    float d = Mathf.Floor(start * length / cycle) * cycle;
                    for (int k = 0; d < stop * length; k = (k + 1) % pattern.Length)
                    {
                        float piece = pattern[k] * S;
                        if (k % 2 == 0)
                            fills.Line(from + along * Mathf.Max(0, d), from + along * Mathf.Min(length, d + piece), width, ink);
                        d += piece;
                    }
                }
            }
            if (!selected || length < 1) return;
            foreach (var end in new[] { from, to })
            {
                fills.Circle(end, 6.5f * S, Color(Ink.Halo));
                fills.Circle(end, 4.5f * S, ink);
            }
            string text = SheetLayout.FormatNm(SheetLayout.MeasureNm(line)) + " nm\n"
                + SheetLayout.FormatBearing(SheetLayout.MeasureBearing(line));
            var side = new Vector2(-along.y, along.x);
            if (side.y < 0) side = -side;
            var lines = text.Split('\n');
            float halfWidth = Mathf.Max(TextWidth(lines[0], 34), TextWidth(lines[1], 34)) / 2 + 6;
            float lineHeight = 34 * 1.2f;
            var at = (from + to) / 2 + side * (Mathf.Abs(side.x) * halfWidth + Mathf.Abs(side.y) * lineHeight + 8);
            LabelWithHalo(text, at.x, at.y, Ink.Accent, TextAnchor.MiddleCenter, true);
        }

        /// <summary>
        /// Draws a boat in the given rectangle, in order: halos, hull, extra structures, open
        /// lines, then dots. Filled shapes are triangulated and outlined with lineWidth. A null
        /// boat draws nothing.
        /// </summary>
        static void DrawBoat(MeshBuilder fills, BoatCatalog.Boat boat, SheetRect r, bool selected, float lineWidth, bool full)
        {
            if (boat == null) return;
            BoatCatalog.Shapes(boat, full, out List<float[]> halos, out float[] hull, out List<float[]> lines, out List<float[]> dots);
            Color stroke = Color(selected ? Ink.Accent : Ink.Text);
            // Boat outlines are laid on a 100 by 48 grid.
            float[] Place(float[] points)
            {
                var placed = new float[points.Length];
                for (int i = 0; i + 1 < points.Length; i += 2)
                {
                    placed[i] = r.X + points[i] / 100 * r.W;
                    // The outline's y runs downward from the top, so it is subtracted from the
                    // rectangle's Top.
                    placed[i + 1] = r.Top - points[i + 1] / 48 * r.H;
                }
                return placed;
            }
            void Shape(float[] points, Color fill)
            {
                float[] placed = Place(points);
                fills.Flat(placed, Triangulator.Triangulate(placed), fill);
                fills.Stroke(placed, true, lineWidth, stroke);
            }
            foreach (var halo in halos) Shape(halo, Color(Ink.Halo));
            Shape(hull, Color(selected ? Ink.Accent : Ink.Shade));
            foreach (var structure in boat.Structures) Shape(structure, Color(Ink.Shade));
            foreach (var line in lines) fills.Stroke(Place(line), false, lineWidth, stroke);
            foreach (var dot in dots)
            {
                float[] placed = Place(dot);
                // Dots scale with the marker's width, one 105th of it, and are at least 1 unit.
                fills.Circle(new Vector2(placed[0], placed[1]), Mathf.Max(1, r.W / 105), stroke);
            }
        }

        /// <summary>
        /// Example: 0.30000000004 against a step of 0.1 gives a ratio within 1e-6 of 3, so it
        /// counts as a multiple.
        /// </summary>
        static bool NearlyMultiple(double value, double step)
        {
            return Math.Abs(value / step - Math.Round(value / step)) < 1e-06;
        }

        /// <summary>
        /// The first loop lays every shown place's outline before any marker. Land drawn for one
        /// place can then never cover another's marker, boats or name.
        /// </summary>
        static void DrawLocations(MeshBuilder fills, ChartData chart, SheetRect map)
        {
            foreach (var feature in chart.Features)
            {
                var outline = chart.Shown(feature) ? chart.OutlineOf(feature) : null;
                if (outline != null) DrawIsland(fills, chart, map, outline, feature.Lon, feature.Lat);
            }
            foreach (var feature in chart.Features)
            {
                if (!chart.Shown(feature)) continue;
                chart.ToSheet(map, feature.Lon, feature.Lat, out double x, out double y);
                bool selected = chart.IsSelected(feature.Id);
                var outline = chart.OutlineOf(feature);
                float scale = (float)ChartData.IconScale(feature.Size);
                // An encounter without an outline gets its icon. Other places get a diamond unless
                // their outline is drawn at least 40 units across, and selected places always get
                // one.
                bool icon = feature.IsEncounter && outline == null;
                bool drawn = outline != null && IslandCatalog.Size(outline) * chart.Zoom >= 40;
                if (icon) DrawIcon(fills, feature.Icon, (float)x, (float)y, (float)chart.IconRadius * scale, selected);
                else if (!drawn || selected)
                {
                    float size = (selected ? 14 : 11) * (feature.IsArea ? 0.8f : scale);
                    fills.Diamond((float)x, (float)y, size + 4, Color(selected ? Ink.Halo : Ink.LabelHalo));
                    fills.Diamond((float)x, (float)y, size, Color(selected ? Ink.Accent : Ink.Text));
                }
                if (chart.Layer("boats"))
                    foreach (var boat in BoatCatalog.Row(feature.BoatIds, x, y, chart.IslandHalfWidth(outline), chart.Zoom))
                    {
                        BoatCatalog.MarkerSize(boat.Key, out float markerWidth, out float _);
                        // The line width grows with the boat's drawn size relative to its marker,
                        // between 1 and 3 times 2.1.
                        DrawBoat(fills, boat.Key, boat.Value, false, 2.1f * Mathf.Clamp(boat.Value.W / (markerWidth * S), 1, 3), false);
                    }
                if (feature.ShowName && chart.Layer("labels") && !string.IsNullOrEmpty(feature.Name))
                {
                    // Names hang below the icon's reach, or 20 units below the point when there is
                    // no icon.
                    float labelY = (float)y - (icon ? (float)chart.IconRadius * scale * 1.6f + 4 * S : 20);
                    var island = outline ?? IslandCatalog.ByName(feature.Name);
                    // Names not found in the island catalogue take rank 2, the same as
                    // LabelWithHalo's default.
                    int rank = island != null ? ChartMap.NameRank(island) : 2;
                    LabelWithHalo(feature.Name, (float)x, labelY, selected ? Ink.Accent : Ink.Text, TextAnchor.UpperCenter,
                        selected, true, false, rank);
                }
            }
        }

        static Vector2 At(ChartData chart, SheetRect map, double lon, double lat)
        {
            chart.ToSheet(map, lon, lat, out double x, out double y);
            return new Vector2((float)x, (float)y);
        }

        static Vector2 ArtAt(ChartData chart, SheetRect map, ChartArt art)
        {
            art.SheetCenter(chart, map, out double x, out double y);
            return new Vector2((float)x, (float)y);
        }

        // The map with a margin, so strokes that leave it are cut off out of sight.
        static SheetRect View(SheetRect map)
        {
            return new SheetRect(map.X - 40, map.Y - 40, map.W + 80, map.H + 80);
        }

        /// <summary>
        /// Scales only the alpha. For example, alpha 0.9 faded by 0.5 becomes 0.45.
        /// </summary>
        static Color Fade(Color color, float alpha)
        {
            color.a *= alpha;
            return color;
        }

        /// <summary>
        /// The selection mark for point items: a dashed ring of radius 12×S.
        /// </summary>
        static void Halo(MeshBuilder fills, SheetRect map, Vector2 at)
        {
            fills.Dashed(MeshBuilder.CirclePoints(at, 12 * S), true, 2 * S, 3 * S, 2 * S, Color(Ink.Accent), View(map));
        }

        /// <summary>
        /// Draws an arrowhead as two triangles, given in local units along and across the
        /// direction. The first triangle joins the tip, one barb and the notch, and the second
        /// joins the tip, the notch and the other barb. Example from DrawWind: the tip at 0, barbs
        /// 9 back and 5 out, the notch 6 back, which sweeps the back edge inward.
        /// </summary>
        static void Head(MeshBuilder fills, Vector2 at, Vector2 direction, float scale, float tip, float back, float notch, float half, Color color)
        {
            var side = new Vector2(-direction.y, direction.x);
            Vector2 P(float u, float v) => at + direction * (u * scale) + side * (v * scale);
            fills.Tri(P(tip, 0), P(back, -half), P(notch, 0), color);
            fills.Tri(P(tip, 0), P(notch, 0), P(back, half), color);
        }

        static void DrawArea(MeshBuilder fills, ChartData chart, SheetRect map, ChartFeature area, bool selected)
        {
            var centre = At(chart, map, area.Lon, area.Lat);
            // The range becomes a sheet radius by dividing by 140 and multiplying by zoom, the
            // same conversion DrawDr uses for SigmaNm.
            float radius = (float)(area.RangeNm / ChartData.MilesPerDegree * chart.Zoom);
            fills.Disc(centre, radius, Color(Ink.Wash));
            fills.Dashed(MeshBuilder.CirclePoints(centre, radius), true, 6 * S, 4 * S, (selected ? 2f : 1.4f) * S,
                Color(selected ? Ink.Accent : Ink.Muted), View(map));
        }

        /// <summary>
        /// Draws a search region as a washed polygon with its outline. When the search-line layer
        /// is on, it adds a dashed line from the start along the bearing for the full reach. It
        /// then draws any island and boats at the region's centre, and a label raised clear of
        /// them.
        /// </summary>
        static void DrawSearch(MeshBuilder fills, ChartData chart, SheetRect map, ChartSearch search, bool selected)
        {
            ChartGeometry.SearchExtent(search, out double _, out double reach, out GeoPoint centre, out double _);
            var outline = new List<Vector2>();
            foreach (var point in ChartGeometry.SearchOutline(search))
            {
                var at = At(chart, map, point.Lon, point.Lat);
                // Points less than 0.1 units from the previous one are dropped, and so is a
                // closing point that repeats the first. This keeps the triangulation free of
                // zero-length edges.
                if (outline.Count == 0 || (at - outline[outline.Count - 1]).sqrMagnitude > 0.01f) outline.Add(at);
            }
            if (outline.Count > 2 && (outline[0] - outline[outline.Count - 1]).sqrMagnitude <= 0.01f)
                outline.RemoveAt(outline.Count - 1);
            if (outline.Count >= 3)
            {
                var flat = new float[outline.Count * 2];
                for (int i = 0; i < outline.Count; i++)
                {
                    flat[2 * i] = outline[i].x;
                    flat[2 * i + 1] = outline[i].y;
                }
                fills.Flat(flat, Triangulator.Triangulate(flat), Color(Ink.Wash));
                fills.Round(outline, true, (selected ? 2f : 1.4f) * S, Color(selected ? Ink.Accent : Ink.Muted));
            }
            var start = At(chart, map, search.Lon, search.Lat);
            if (chart.Layer("searchLines"))
            {
                var end = ChartGeometry.Destination(search.At, search.Bearing, reach);
                fills.Dashed(new[] { start, At(chart, map, end.Lon, end.Lat) }, false, 4 * S, 6 * S, 1 * S, Color(Ink.Muted), View(map));
                fills.Circle(start, (float)chart.DotRadius, Color(Ink.Text));
                if (selected) Halo(fills, map, start);
            }
            var middle = At(chart, map, centre.Lon, centre.Lat);
            var island = chart.SearchIsland(search, out double islandScale, out double islandHalfWidth);
            float halfWidth = (float)islandHalfWidth;
            if (island != null) DrawIsland(fills, chart, map, island, centre.Lon, centre.Lat, (float)islandScale, 0.62f);
            // The label starts above the island's half-width and is raised further to clear every
            // boat's top edge by 8×S.
            float above = Mathf.Max(14 * S, halfWidth + 11 * S);
            if (chart.Layer("boats"))
                foreach (var boat in BoatCatalog.Row(search.BoatIds, middle.x, middle.y, halfWidth, chart.Zoom))
                {
                    BoatCatalog.MarkerSize(boat.Key, out float markerWidth, out float _);
                    DrawBoat(fills, boat.Key, boat.Value, false, 2.1f * Mathf.Clamp(boat.Value.W / (markerWidth * S), 1, 3), false);
                    above = Mathf.Max(above, boat.Value.Top - middle.y + 8 * S);
                }
            if (chart.Layer("labels"))
                LabelWithHalo(search.Label.Length > 0 ? search.Label
                        : ChartGeometry.FormatDirection(search.Bearing) + " · " + SheetLayout.FormatNm(search.DistanceNm) + " nm",
                    middle.x, middle.y + above, selected ? Ink.Accent : Ink.Text, TextAnchor.LowerCenter, selected);
        }

        /// <summary>
        /// Draws a wind as a shaft and swept arrowhead between the ends WindEnds computes, scaled
        /// to the wind's drawn length. Scale is floored at 0.5 for the head and the gap under it,
        /// and at 0.6 for the shaft width.
        /// </summary>
        static void DrawWind(MeshBuilder fills, ChartData chart, SheetRect map, ChartWind wind, bool selected)
        {
            chart.WindEnds(map, wind, out double tailX, out double tailY, out double tipX, out double tipY);
            var tail = new Vector2((float)tailX, (float)tailY);
            var tip = new Vector2((float)tipX, (float)tipY);
            float scale = (float)chart.WindLength / (34 * S);
            Color ink = Color(selected ? Ink.Accent : Ink.Text);
            var direction = (tip - tail).normalized;
            // The shaft stops a little short of the tip, so its square end hides under the
            // arrowhead.
            fills.Line(tail, tip - direction * (4 * S * Mathf.Max(scale, 0.5f)), (selected ? 2.5f : 2f) * Mathf.Max(scale, 0.6f) * S, ink);
            Head(fills, tip, direction, Mathf.Max(scale, 0.5f) * S, 0, -9, -6, 5, ink);
            var at = At(chart, map, wind.Lon, wind.Lat);
            if (selected) Halo(fills, map, at);
            if (chart.Layer("labels") && wind.Label.Length > 0)
                LabelWithHalo(wind.Label, at.x, at.y - 12 * S, selected ? Ink.Accent : Ink.Text, TextAnchor.UpperCenter, selected);
        }

        /// <summary>
        /// Joins route points with a ribbon. Each leg pairs sheet points Index−1 and Index, so the
        /// leg indices must follow the list's order. Legs at least 42×S long get a midpoint arrow.
        /// Distance and bearing labels appear only when arrows are requested and both label layers
        /// are on.
        /// </summary>
        static void DrawLegs(MeshBuilder fills, ChartData chart, SheetRect map, List<ChartRoutePoint> points, float width, Color ink, bool arrows)
        {
            var legs = ChartGeometry.Legs(points.ConvertAll(p => p.At));
            var sheet = points.ConvertAll(p => At(chart, map, p.Lon, p.Lat));
            if (sheet.Count > 1) fills.Round(sheet, false, width, ink);
            foreach (var leg in legs)
            {
                var from = sheet[leg.Index - 1];
                var to = sheet[leg.Index];
                if (arrows && (to - from).magnitude >= 42 * S)
                    Head(fills, (from + to) / 2, (to - from).normalized, S, 7, -4, -2, 4, ink);
                if (arrows && chart.Layer("routeDistances") && chart.Layer("labels"))
                {
                    var middle = (from + to) / 2;
                    LabelWithHalo(SheetLayout.FormatNm(leg.Nm) + " nm\n" + Math.Round(leg.Bearing).ToString(CultureInfo.InvariantCulture) + "°",
                        middle.x, middle.y, Ink.Text, TextAnchor.MiddleCenter);
                }
            }
        }

        static void DrawSavedRoutes(MeshBuilder fills, ChartData chart, SheetRect map)
        {
            foreach (var route in chart.SavedRoutes)
            {
                if (!chart.Shown(route)) continue;
                bool selected = chart.IsSelected(route.Id);
                // A saved route stands out at 95 percent when it or any of its points is selected.
                // Otherwise it is drawn at 55 percent, without arrows or leg labels.
                bool active = selected || route.Points.Exists(p => chart.IsSelected(p.Id));
                float alpha = active ? 0.95f : 0.55f;
                DrawLegs(fills, chart, map, route.Points, (selected ? 2.5f : 2f) * S, Fade(Color(selected ? Ink.Accent : Ink.Text), alpha), active);
                foreach (var point in route.Points)
                {
                    var at = At(chart, map, point.Lon, point.Lat);
                    if (chart.IsSelected(point.Id)) Halo(fills, map, at);
                    fills.Circle(at, (float)chart.DotRadius, Fade(Color(Ink.Text), alpha));
                    if (point.Name.Length > 0 && chart.Layer("labels"))
                        LabelWithHalo(point.Name, at.x, at.y - 10 * S, Ink.Text, TextAnchor.UpperCenter, chart.IsSelected(point.Id), true);
                }
            }
        }

        /// <summary>
        /// Draws the active route's legs with arrows, then each waypoint as a filled ring. The ring
        /// is numbered from 1 once it is big enough to hold the number.
        /// </summary>
        static void DrawRoute(MeshBuilder fills, ChartData chart, SheetRect map)
        {
            if (chart.Route.Count == 0 || !chart.Layer("routes")) return;
            DrawLegs(fills, chart, map, chart.Route, 2.5f * S, Color(Ink.Text), true);
            float radius = (float)chart.WaypointRadius;
            for (int i = 0; i < chart.Route.Count; i++)
            {
                var point = chart.Route[i];
                var at = At(chart, map, point.Lon, point.Lat);
                bool selected = chart.IsSelected(point.Id);
                if (selected) Halo(fills, map, at);
                fills.Disc(at, radius, Color(Ink.Paper));
                fills.Ring(at, radius, 2 * S, Color(selected ? Ink.Accent : Ink.Text));
                if (radius >= 4.5f * S)
                    MapLabel((i + 1).ToString(CultureInfo.InvariantCulture), at.x, at.y, 8 * S, Ink.Text, TextAnchor.MiddleCenter);
                if (point.Name.Length > 0 && chart.Layer("labels"))
                    LabelWithHalo(point.Name, at.x, at.y - 12 * S, selected ? Ink.Accent : Ink.Text, TextAnchor.UpperCenter, selected, true);
            }
        }

        /// <summary>
        /// Draws other voyages' tracks as plain lines, split where ChartVoyage.TrackSegments breaks
        /// them. When aligning by elapsed time, it marks where each voyage was at the chosen time.
        /// It also marks this chart's own voyage, but only if at least one comparison was drawn.
        /// </summary>
        static void DrawComparisons(MeshBuilder fills, ChartData chart, SheetRect map, ChartUiState ui)
        {
            if (chart.Comparisons.Count == 0) return;
            bool any = false;
            foreach (var comparison in chart.Comparisons)
            {
                if (!comparison.Shown || comparison.Points.Count == 0) continue;
                any = true;
                Color ink = ArtColor(comparison.Color, 90);
                foreach (var segment in ChartVoyage.TrackSegments(comparison.Points))
                    for (int i = 1; i < segment.Count; i++)
                    {
                        var from = At(chart, map, segment[i - 1].Lon, segment[i - 1].Lat);
                        var to = At(chart, map, segment[i].Lon, segment[i].Lat);
                        if (SegmentVisible(map, from, to)) fills.Line(from, to, 2.2f * S, ink);
                    }
                if (ui == null || !ui.CompareAlign) continue;
                GeoPoint? position = ChartVoyage.PositionAtElapsed(comparison.Points, comparison.Start, ui.CompareElapsed);
                if (!position.HasValue) continue;
                var at = At(chart, map, position.Value.Lon, position.Value.Lat);
                if (!map.Contains(at.x, at.y)) continue;
                fills.Circle(at, 7 * S, Color(Ink.Halo));
                fills.Circle(at, 5 * S, ink);
                if (chart.Layer("labels"))
                    LabelWithHalo(comparison.Name, at.x + 10 * S, at.y, Ink.Text, TextAnchor.MiddleLeft, false, true);
            }
            if (any && ui != null && ui.CompareAlign && chart.OwnVoyageStart(out List<ChartTrackPoint> own, out double ownStart))
            {
                GeoPoint? position = ChartVoyage.PositionAtElapsed(own, ownStart, ui.CompareElapsed);
                if (position.HasValue)
                {
                    var at = At(chart, map, position.Value.Lon, position.Value.Lat);
                    if (map.Contains(at.x, at.y))
                    {
                        fills.Circle(at, 8 * S, Color(Ink.Halo));
                        fills.Circle(at, 5.5f * S, TrackDayColor);
                    }
                }
            }
        }

        /// <summary>
        /// Compares the segment's bounding box with the map grown by 20 units. Some segments that
        /// pass just outside a corner are still accepted, and the viewport cuts those off.
        /// </summary>
        static bool SegmentVisible(SheetRect map, Vector2 a, Vector2 b)
        {
            float margin = 20;
            float left = Mathf.Min(a.x, b.x);
            float right = Mathf.Max(a.x, b.x);
            float bottom = Mathf.Min(a.y, b.y);
            float top = Mathf.Max(a.y, b.y);
            return right >= map.X - margin && left <= map.Right + margin && top >= map.Y - margin && bottom <= map.Top + margin;
        }

        /// <summary>
        /// Treats hours before 6 or from 18 on as night. Example: "05:30" and "18:00" are night and
        /// "12:00" is not. Text with no colon, or a colon first, counts as day.
        /// </summary>
        static bool IsNightTime(string time)
        {
            if (string.IsNullOrEmpty(time)) return false;
            int colon = time.IndexOf(':');
            if (colon <= 0) return false;
            if (!int.TryParse(time.Substring(0, colon), out int hour)) return false;
            return hour < 6 || hour >= 18;
        }

        static void DrawTrackWindArrow(MeshBuilder fills, Vector2 center, double windDeg, Color ink)
        {
            double radians = windDeg * Math.PI / 180;
            // Degrees run clockwise from up: 0 points to +y and 90 to +x.
            var along = new Vector2((float)Math.Sin(radians), (float)Math.Cos(radians));
            var side = new Vector2(-along.y, along.x);
            float length = 26 * S;
            float head = 10 * S;
            var tail = center - along * (length * 0.5f);
            var tip = center + along * (length * 0.5f);
            var shaftEnd = tip - along * (4 * S);
            var left = tip - along * head + side * (head * 0.55f);
            var right = tip - along * head - side * (head * 0.55f);
            var notch = tip - along * (head * 0.65f);
            fills.Line(tail, shaftEnd, 2.2f * S, ink);
            fills.Quad(tip, left, notch, right, ink);
        }

        /// <summary>
        /// Draws the recorded track. Visible points are joined by dashed lines per segment. Each
        /// point is a dot by day and a ring by night. Wind arrows are kept at least 70×S apart on
        /// the sheet. An arrowhead at the last point of the final segment shows the latest position
        /// and heading.
        /// </summary>
        static void DrawTrack(MeshBuilder fills, ChartData chart, SheetRect map)
        {
            if (!chart.Layer("track") || chart.Track.Count == 0) return;
            var visible = chart.Track.FindAll(p => chart.TrackPointVisible(p));
            if (visible.Count == 0) return;
            Color day = Fade(TrackDayColor, 0.95f);
            Color night = TrackNightColor;
            Color windInk = TrackWindColor;
            var segments = ChartVoyage.TrackSegments(visible);
            if (chart.Layer("trackLines"))
                foreach (var segment in segments)
                {
                    if (segment.Count < 2) continue;
                    var line = new Vector2[segment.Count];
                    for (int i = 0; i < segment.Count; i++) line[i] = At(chart, map, segment[i].Lon, segment[i].Lat);
                    fills.Dashed(line, false, 1.8f * S, 4 * S, 5 * S, day, View(map));
                }
            Vector2? lastArrow = null;
            float arrowSpacing = 70 * S;
            foreach (var point in visible)
            {
                var at = At(chart, map, point.Lon, point.Lat);
                // Points outside the map window are left unmarked, though the dashed line still
                // passes through them.
                if (!map.Contains(at.x, at.y)) continue;
                bool selected = chart.IsSelected(point.Id);
                if (chart.Layer("trackWinds") && point.WindDeg.HasValue
                    && (!lastArrow.HasValue || Vector2.Distance(lastArrow.Value, at) >= arrowSpacing))
                {
                    lastArrow = at;
                    DrawTrackWindArrow(fills, at, point.WindDeg.Value, windInk);
                }
                if (point.JoinPrevious) fills.Ring(at, 5.5f * S, 1.4f * S, day);
                float radius = 3.4f * S;
                if (IsNightTime(point.Time)) fills.Ring(at, radius - 0.3f * S, 1.6f * S, night);
                else fills.Circle(at, radius, day);
                if (selected) fills.Ring(at, radius + 3.2f * S, 2 * S, Color(Ink.Accent));
            }
            var lastSegment = segments[segments.Count - 1];
            var last = lastSegment[lastSegment.Count - 1];
            var tip = At(chart, map, last.Lon, last.Lat);
            if (!map.Contains(tip.x, tip.y)) return;
            // With a single point, or one that repeats its predecessor, the heading falls back to
            // straight up.
            var heading = Vector2.up;
            if (lastSegment.Count >= 2)
            {
                var before = At(chart, map, lastSegment[lastSegment.Count - 2].Lon, lastSegment[lastSegment.Count - 2].Lat);
                var step = tip - before;
                if (step.sqrMagnitude > 0.01f) heading = step.normalized;
            }
            // This is the right-hand perpendicular. The mark's point is 9×S ahead, its back
            // corners 7×S behind and 6×S out, and its notch 4×S behind.
            var side = new Vector2(heading.y, -heading.x);
            fills.Quad(tip + heading * (9 * S), tip - heading * (7 * S) - side * (6 * S),
                tip - heading * (4 * S), tip - heading * (7 * S) + side * (6 * S), day);
        }

        /// <summary>
        /// Draws navigator fixes in one of three ways. A fix with both latitude and longitude is a
        /// diamond. One with latitude alone is a horizontal line, and one with longitude alone is a
        /// vertical line. An anchored fix's line runs only reach either side of its focus, and an
        /// unanchored one is dashed across the whole map. When selected, a shaded box or band shows
        /// the fix's error grown by 0.125 on each side.
        /// </summary>
        static void DrawNavigatorFixes(MeshBuilder fills, ChartData chart, SheetRect map)
        {
            if (!chart.Layer("track") || !chart.Layer("navigatorFixes") || chart.NavigatorFixes.Count == 0) return;
            Color normal = Fade(NavigatorFixColor, 0.95f);
            foreach (var fix in chart.NavigatorFixes)
            {
                if (!chart.Shown(fix)) continue;
                bool selected = chart.IsSelected(fix.Id);
                Color ink = selected ? Color(Ink.Accent) : normal;
                GeoPoint focus = ChartVoyage.FixFocus(chart, fix, out bool anchored);
                var at = At(chart, map, focus.Lon, focus.Lat);
                // A half-length of one zoom unit, never less than 6×S.
                float reach = (float)Math.Max(6 * S, 1 * chart.Zoom);
                double error = fix.Error + 0.125;
                var corner = At(chart, map, focus.Lon - error, focus.Lat + error);
                var opposite = At(chart, map, focus.Lon + error, focus.Lat - error);
                if (fix.HasLat && fix.HasLon)
                {
                    if (selected)
                    {
                        var box = new SheetRect(Mathf.Min(corner.x, opposite.x), Mathf.Min(corner.y, opposite.y),
                            Mathf.Abs(opposite.x - corner.x), Mathf.Abs(corner.y - opposite.y));
                        fills.Rect(box, Fade(ink, 0.16f));
                        fills.Frame(box, 1.6f * S, Fade(ink, 0.65f));
                    }
                    fills.Diamond(at.x, at.y, 7 * S, Color(Ink.Halo));
                    fills.Diamond(at.x, at.y, 5 * S, ink);
                }
                else if (fix.HasLat)
                {
                    float left = anchored ? at.x - reach : map.X;
                    float right = anchored ? at.x + reach : map.Right;
                    if (selected)
                    {
                        var band = new SheetRect(left, Mathf.Min(corner.y, opposite.y), right - left, Mathf.Abs(corner.y - opposite.y));
                        fills.Rect(band, Fade(ink, 0.16f));
                        fills.Frame(band, 1.4f * S, Fade(ink, 0.6f));
                    }
                    if (anchored) fills.Line(new Vector2(left, at.y), new Vector2(right, at.y), 2.2f * S, ink);
                    else fills.Dashed(new[] { new Vector2(left, at.y), new Vector2(right, at.y) }, false, 2 * S, 6 * S, 4 * S, ink, View(map));
                }
                else if (fix.HasLon)
                {
                    float bottom = anchored ? at.y - reach : map.Y;
                    float top = anchored ? at.y + reach : map.Top;
                    if (selected)
                    {
                        var band = new SheetRect(Mathf.Min(corner.x, opposite.x), bottom, Mathf.Abs(opposite.x - corner.x), top - bottom);
                        fills.Rect(band, Fade(ink, 0.16f));
                        fills.Frame(band, 1.4f * S, Fade(ink, 0.6f));
                    }
                    if (anchored) fills.Line(new Vector2(at.x, bottom), new Vector2(at.x, top), 2.2f * S, ink);
                    else fills.Dashed(new[] { new Vector2(at.x, bottom), new Vector2(at.x, top) }, false, 2 * S, 6 * S, 4 * S, ink, View(map));
                }
                if (fix.ShowLabel && chart.Layer("labels") && map.Contains(at.x, at.y))
                    LabelWithHalo(fix.Day.Length > 0 ? "D-" + fix.Day + (fix.Time.Length > 0 ? " " + fix.Time : "") : fix.Tool,
                        at.x + 8 * S, at.y + 6 * S, selected ? Ink.Accent : Ink.Text, TextAnchor.LowerLeft, selected);
            }
        }

        /// <summary>
        /// Draws a dead-reckoning position. A dashed line runs from where it was reckoned from,
        /// with a washed disc for its uncertainty once that is at least 3×S across. The mark itself
        /// is a half-circle arc with a centre dot.
        /// </summary>
        static void DrawDr(MeshBuilder fills, ChartData chart, SheetRect map, ChartDr position, bool selected)
        {
            var at = At(chart, map, position.Lon, position.Lat);
            Color ink = Color(selected ? Ink.Accent : Ink.Text);
            fills.Dashed(new[] { At(chart, map, position.FromLon, position.FromLat), at }, false, 6 * S, 4 * S, 1.5f * S, ink, View(map));
            float sigma = (float)(position.SigmaNm / ChartData.MilesPerDegree * chart.Zoom);
            if (sigma >= 3 * S)
            {
                fills.Disc(at, sigma, Color(Ink.Wash));
                fills.Dashed(MeshBuilder.CirclePoints(at, sigma), true, 3 * S, 4 * S, 1 * S, Color(Ink.Muted), View(map));
            }
            var arc = new List<Vector2>();
            for (int i = 0; i <= 12; i++)
                arc.Add(at + new Vector2(Mathf.Cos(i * Mathf.PI / 12), Mathf.Sin(i * Mathf.PI / 12)) * (6 * S));
            fills.Round(arc, false, (selected ? 2.4f : 1.8f) * S, ink);
            fills.Circle(at, 1.8f * S, ink);
            if (selected) Halo(fills, map, at);
            if (chart.Layer("labels") && (selected || position.Label.Length > 0))
            {
                string time = ChartGeometry.FormatGameTime(position.T);
                LabelWithHalo(position.Label.Length > 0 ? position.Label : time.Length > 0 ? "DR · " + time : "DR",
                    at.x, at.y - 10 * S, selected ? Ink.Accent : Ink.Text, TextAnchor.UpperCenter, selected);
            }
        }

        static void DrawNote(MeshBuilder fills, ChartData chart, SheetRect map, ChartNote note, bool selected)
        {
            var at = At(chart, map, note.Lon, note.Lat);
            // The half-size is the mark radius in units of S times 1.8, kept between 9 and 14,
            // then multiplied by S and the note's icon scale.
            float half = Mathf.Clamp((float)chart.MarkRadius / S * 1.8f, 9, 14) * S * (float)ChartData.IconScale(note.Size);
            // The v value is negated, so v −1 is the top of the sheet of paper and v 1 its bottom.
            Vector2 P(float u, float v) => at + new Vector2(u * half, -v * half);
            // A sheet of paper with its top right corner folded.
            var outline = new List<Vector2> { P(-0.75f, -1), P(0.4f, -1), P(0.75f, -0.65f), P(0.75f, 1), P(-0.75f, 1) };
            var flat = new float[outline.Count * 2];
            for (int i = 0; i < outline.Count; i++)
            {
                flat[2 * i] = outline[i].x;
                flat[2 * i + 1] = outline[i].y;
            }
            fills.Flat(flat, Triangulator.Triangulate(flat), Color(SheetLayout.NoteInk(note.Color)));
            fills.Round(outline, true, (selected ? 2.2f : 1.4f) * S, Color(selected ? Ink.Accent : Ink.Text));
            foreach (float row in new[] { -0.35f, 0.05f, 0.45f })
                fills.Line(P(-0.45f, row), P(0.45f, row), 1 * S, Color(Ink.Text));
        }

        /// <summary>
        /// Draws an icon from glyph pieces measured in tenths of the radius. A two-part icon puts
        /// its first part up-left and the other down-right, each offset by 0.55 of the radius. A
        /// selected icon is drawn twice, a wide accent pass first and then the normal pass over it.
        /// </summary>
        static void DrawIcon(MeshBuilder fills, string id, float x, float y, float radius, bool selected)
        {
            string[] parts = ChartIcons.Parts(id);
            float offset = parts.Length > 1 ? radius * 0.55f : 0;
            float unit = radius / 10;
            for (int i = 0; i < parts.Length; i++)
            {
                float cx = x + (i > 0 ? offset : -offset);
                float cy = y - (i > 0 ? offset : -offset);
                var glyph = ChartIcons.Glyph(parts[i]);
                foreach (bool outline in selected ? new[] { true, false } : new[] { false })
                {
                    Color ink = outline ? Color(Ink.Accent) : Color(Ink.Text);
                    float width = (outline ? (selected ? 5 : 4) : 1.5f) * unit;
                    foreach (var piece in glyph)
                    {
                        var line = new List<Vector2>(piece.Points.Length / 2);
                        var flat = new float[piece.Points.Length];
                        for (int k = 0; k + 1 < piece.Points.Length; k += 2)
                        {
                            flat[k] = cx + piece.Points[k] * unit;
                            // Glyph y runs downward and is subtracted from the centre.
                            flat[k + 1] = cy - piece.Points[k + 1] * unit;
                            line.Add(new Vector2(flat[k], flat[k + 1]));
                        }
                        if (piece.Fill && line.Count >= 3)
                            fills.Flat(flat, Triangulator.Triangulate(flat), !outline && piece.Paper ? Color(Ink.Paper) : ink);
                        if (piece.Stroke) fills.Round(line, piece.Closed, width, ink);
                    }
                }
            }
        }

        /// <summary>
        /// Fills and outlines every ring of every shape, with the colour set by shape kind: 1 is
        /// town, 2 is rock, and anything else is land. The alpha fades all of them together for
        /// islands shown at reduced strength.
        /// </summary>
        static void DrawIsland(MeshBuilder fills, ChartData chart, SheetRect map, IslandCatalog.Island island, double lon, double lat,
            float scale = 1, float alpha = 1)
        {
            foreach (var shape in island.Shapes)
            {
                Color fill = Fade(Color(shape.Kind == 1 ? Ink.Town : shape.Kind == 2 ? Ink.Rock : Ink.Land), alpha);
                for (int i = 0; i < shape.Rings.Length; i++)
                {
                    float[] ring = shape.Rings[i];
                    // A ring lying inside another of the same shape is a hole, and is painted as water.
                    bool hole = false;
                    // Only the ring's first vertex is tested, so a hole is assumed to lie wholly
                    // inside its enclosing ring.
                    for (int j = 0; j < shape.Rings.Length && !hole; j++)
                        if (j != i && ring.Length >= 2 && Triangulator.Contains(shape.Rings[j], ring[0], ring[1]))
                            hole = true;
                    fills.Polygon(ring, IslandTriangles(ring), chart, map, lon, lat, hole ? Fade(Color(Ink.Halo), alpha) : fill, scale);
                    fills.Outline(ring, chart, map, lon, lat, 2.2f, Fade(Color(Ink.LandEdge), alpha), scale);
                }
            }
        }

        static int[] IslandTriangles(float[] ring)
        {
            if (!triangles.TryGetValue(ring, out int[] cached))
                triangles[ring] = cached = Triangulator.Triangulate(ring);
            return cached;
        }

        /// <summary>
        /// Records a label for later placement rather than drawing it. Its box is measured at size
        /// 34, the size DrawLabel uses. Left anchors put the box's left edge at x, and other
        /// anchors centre it, including right anchors. Lower anchors put the bottom at y, middle
        /// anchors centre it, and upper anchors put the top at y. Example: two lines make a box
        /// 34×1.2×2 = 81.6 tall.
        /// </summary>
        static void LabelWithHalo(string text, float x, float y, Ink ink, TextAnchor anchor, bool selected = false, bool name = false,
            bool faint = false, int rank = 2)
        {
            if (string.IsNullOrEmpty(text)) return;
            var lines = text.Split('\n');
            float width = 0;
            foreach (var line in lines) width = Mathf.Max(width, TextWidth(line, 34));
            float height = 34 * 1.2f * lines.Length;
            bool left = anchor == TextAnchor.UpperLeft || anchor == TextAnchor.MiddleLeft || anchor == TextAnchor.LowerLeft;
            float boxX = left ? x : x - width / 2;
            float boxY = anchor == TextAnchor.LowerCenter || anchor == TextAnchor.LowerLeft ? y
                : anchor == TextAnchor.MiddleCenter || anchor == TextAnchor.MiddleLeft ? y - height / 2
                : y - height;
            labelBoxes.Add(new SheetLayout.Label
            {
                Id = pendingLabels.Count.ToString(CultureInfo.InvariantCulture),
                Text = text,
                Selected = selected,
                Name = name,
                Faint = faint,
                Rank = rank,
                Box = new SheetRect(boxX, boxY, width, height),
            });
            pendingLabels.Add(new PendingLabel { Text = text, X = x, Y = y, Ink = ink, Anchor = anchor });
        }

        /// <summary>
        /// VisibleLabels decides which boxes survive overlapping, and only those get text objects.
        /// Both lists are emptied afterward for the next render.
        /// </summary>
        static void PlaceLabels()
        {
            var visible = SheetLayout.VisibleLabels(labelBoxes);
            for (int i = 0; i < pendingLabels.Count; i++)
                if (visible.Contains(labelBoxes[i].Id)) DrawLabel(pendingLabels[i]);
            pendingLabels.Clear();
            labelBoxes.Clear();
        }

        static void DrawLabel(PendingLabel label)
        {
            MapLabel(label.Text, label.X, label.Y, 34, label.Ink, label.Anchor);
        }

        /// <summary>
        /// Interface text goes on UiLayer, at the overlay text depth when the element belongs to
        /// the overlay.
        /// </summary>
        static void Text(string text, float x, float y, float size, Ink ink, TextAnchor anchor, bool overlay)
        {
            Place(uiTexts, ref uiTextsUsed, overlay ? OverlayTextDepth : UiTextDepth, UiLayer, text, x, y, size, ink, anchor);
        }

        static void MapLabel(string text, float x, float y, float size, Ink ink, TextAnchor anchor)
        {
            Place(mapTexts, ref mapTextsUsed, LabelDepth, MapLayer, text, x, y, size, ink, anchor);
        }
        /// <summary>
        /// Reuses the next pooled text object, creating one only when the pool is used up. Empty
        /// text claims nothing.
        /// </summary>
        static void Place(List<TextMesh> pool, ref int used, float z, int layer, string text, float x, float y, float size, Ink ink, TextAnchor anchor)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (used == pool.Count) pool.Add(NewText(layer));
            var t = pool[used++];
            t.gameObject.SetActive(true);
            t.transform.localPosition = new Vector3(x, y, z);
            t.text = text;
            t.anchor = anchor;
            // With the font size fixed at 64, this character size makes the text's size equal size
            // in sheet units, matching TextWidth's scale of size/64.
            t.characterSize = size / 6.4f;
            t.color = Color(ink);
            // Dark inks draw through the fill material's shader with the font's texture. Other
            // inks keep the font's own material. The material is only reassigned when it differs.
            bool inkText = ink == Ink.Text || ink == Ink.Muted || ink == Ink.Line
                || ink == Ink.LandEdge || ink == Ink.Disabled;
            var renderer = t.GetComponent<MeshRenderer>();
            var material = inkText ? inkTextMaterial : font.material;
            if (renderer.sharedMaterial != material) renderer.sharedMaterial = material;
        }

        /// <summary>
        /// Measures by summing each glyph's advance at font size 64 and scaling to size. Characters
        /// without glyph information add nothing. Example: advances totalling 320 at size 32 give
        /// 160. It calls EnsureStage, so layout code can measure before the first render.
        /// </summary>
        public static float TextWidth(string text, float size)
        {
            EnsureStage();
            font.RequestCharactersInTexture(text, 64);
            float width = 0;
            foreach (char character in text)
                if (font.GetCharacterInfo(character, out var info, 64)) width += info.advance;
            return width * size / 64;
        }

        /// <summary>
        /// Shrinks text to fit the widest of its lines, but never below three quarters of the
        /// requested size. Example: 400 wide at size 30 in a 300 gap gives 22.5.
        /// </summary>
        static float FitSize(string text, float width, float size)
        {
            if (string.IsNullOrEmpty(text)) return size;
            float widest = 0;
            foreach (var line in text.Split('\n')) widest = Mathf.Max(widest, TextWidth(line, size));
            if (widest <= width) return size;
            return Mathf.Max(size * 0.75f, size * width / widest);
        }
        /// <summary>
        /// Cuts characters from the end, trimming trailing spaces, until the text plus an ellipsis
        /// fits. If nothing fits, the result is the ellipsis alone.
        /// </summary>
        static string FitText(string text, float width, float size)
        {
            if (string.IsNullOrEmpty(text) || TextWidth(text, size) <= width) return text;
            for (int i = text.Length - 1; i > 0; i--)
            {
                string shortened = text.Substring(0, i).TrimEnd() + "…";
                if (TextWidth(shortened, size) <= width) return shortened;
            }
            return "…";
        }

        static TextMesh NewText(int layer)
        {
            // New text objects are parented to the stage on the pool's layer, so they render only
            // in their own pass.
            var go = new GameObject("text") { layer = layer };
            go.transform.SetParent(stage.transform, false);
            var mesh = go.AddComponent<TextMesh>();
            mesh.font = font;
            mesh.fontSize = 64;
            mesh.richText = false;
            go.GetComponent<MeshRenderer>().sharedMaterial = font.material;
            return mesh;
        }
        static void HideUnused()
        {
            for (int i = mapTextsUsed; i < mapTexts.Count; i++) mapTexts[i].gameObject.SetActive(false);
            for (int i = uiTextsUsed; i < uiTexts.Count; i++) uiTexts[i].gameObject.SetActive(false);
        }

        /// <summary>
        /// Builds the stage once: the font, the brush atlas material, the four meshes and a
        /// disabled camera. The font is loaded first because the ink text material copies its
        /// texture. SheetLayout.MeasureText is pointed at TextWidth, so layout measures text with
        /// the same font.
        /// </summary>
        static void EnsureStage()
        {
            if (stage) return;
            stage = new GameObject("Chartroom at Sea stage") { layer = MapLayer };
            // The stage and its children survive scene loads.
            UnityEngine.Object.DontDestroyOnLoad(stage);
            stage.transform.position = StageOrigin;
            font = GameFont();
            SheetLayout.MeasureText = TextWidth;
            fillMaterial = new Material(Shader.Find("Sprites/Default"))
            {
                mainTexture = BrushAtlas(), // Its opaque white band gives plain fills their colour.
            };
            inkTextMaterial = new Material(fillMaterial) { mainTexture = font.material.mainTexture };
            // The background mesh sits at 0.8, behind every picture.
            backgroundMesh = NewMesh("map under artwork", 0.8f, MapLayer);
            mapMesh = NewMesh("map", MapDepth, MapLayer);
            uiMesh = NewMesh("interface", UiDepth, UiLayer);
            overlayMesh = NewMesh("menus", OverlayDepth, UiLayer);

            var cameraObject = new GameObject("camera") { layer = MapLayer };
            cameraObject.transform.SetParent(stage.transform, false);
            camera = cameraObject.AddComponent<Camera>();
            // Disabled so it never renders by itself, only through Render's explicit camera.Render
            // calls.
            camera.enabled = false;
            camera.orthographic = true;
            camera.nearClipPlane = 0.1f;
            camera.farClipPlane = 50;
            // A fully transparent clear, so areas of the sheet that nothing draws on stay
            // see-through.
            camera.backgroundColor = Clear;
            camera.allowHDR = false;
            camera.allowMSAA = false;
        }

        /// <summary>
        /// Named colours for kept lines. DrawKeptLine matches the same names to pick a dash
        /// pattern. Any other name uses the text ink and a solid line.
        /// </summary>
        public static Color LineColor(string color)
        {
            switch (color)
            {
                case "blue": return new Color32(47, 79, 143, 255);
                case "green": return new Color32(63, 115, 48, 255);
                case "red": return new Color32(163, 43, 32, 255);
                default: return Color(Ink.Text);
            }
        }

        static Mesh NewMesh(string name, float z, int layer)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(stage.transform, false);
            go.transform.localPosition = new Vector3(0, 0, z);
            var mesh = new Mesh { name = name };
            // Marked dynamic because Apply rewrites the mesh on every render.
            mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = fillMaterial;
            return mesh;
        }

        /// <summary>
        /// The factor by which point sizes given in the drawing code become sheet units.
        /// </summary>
        static float S => 1.6923077f;

        // The game's own lettering, falling back to Unity's built-in Arial.
        static Font GameFont()
        {
            // Searches every loaded font, including ones not in use, and matches the name exactly.
            var loaded = Resources.FindObjectsOfTypeAll<Font>();
            foreach (var f in loaded) if (f.name == "IMMORTAL") return f;
            Plugin.Log.LogWarning("Sailwind's IMMORTAL font was not found, so the chart uses Arial.");
            return Resources.GetBuiltinResource<Font>("Arial.ttf");
        }

        /// <summary>
        /// The chart's palette. Accent follows Highlight, and an ink not listed comes out magenta.
        /// </summary>
        public static Color Color(Ink ink)
        {
            switch (ink)
            {
                case Ink.Wash: return new Color32(90, 66, 38, 34);
                case Ink.Shade: return new Color32(90, 66, 38, 80);
                case Ink.Line: return new Color32(30, 24, 18, 235);
                case Ink.Grid: return new Color32(26, 32, 44, 215);
                case Ink.GridFine: return new Color32(26, 32, 44, 110);
                case Ink.ToolGold: return new Color32(112, 76, 4, 255);
                case Ink.ToolPurple: return new Color32(90, 48, 115, 255);
                case Ink.ToolGrey: return new Color32(68, 69, 67, 255);
                case Ink.Text: return new Color32(12, 8, 4, 255);
                case Ink.Muted: return new Color32(34, 25, 15, 255);
                case Ink.Accent: return Highlight;
                case Ink.Land: return new Color32(118, 98, 66, 165);
                case Ink.LandEdge: return new Color32(40, 30, 18, 240);
                case Ink.Town: return new Color32(92, 66, 38, 200);
                case Ink.Rock: return new Color32(70, 64, 56, 190);
                case Ink.Halo: return new Color32(222, 204, 166, 225);
                case Ink.Paper: return new Color32(226, 210, 172, 250); // The route waypoints' fill.
                case Ink.Disabled: return new Color32(34, 25, 15, 150);
                case Ink.Sheet: return new Color32(172, 140, 124, 252);
                case Ink.LabelHalo: return new Color32(214, 196, 158, 120);
                case Ink.NoteRed: return new Color32(214, 104, 84, 252);
                case Ink.NoteBlue: return new Color32(104, 140, 214, 252);
                case Ink.NoteGreen: return new Color32(116, 178, 92, 252);
                default: return UnityEngine.Color.magenta;
            }
        }
    }
}

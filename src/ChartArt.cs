/*
 * Checks imported raster headers and saved PNG art, then turns saved placement records into chart
 * items that can be hit-tested, resized and rotated. ArtAsset.CanImport screens raw bytes by their
 * header sizes alone, while ArtAsset.Read accepts only base64 PNG of at most 1024 pixels a side.
 * ChartArt.Read later links each saved artwork record to one of those assets by id, or builds a
 * pen stroke from a flat point list. After loading, every geometric test goes through Span, which
 * gives the current size at a zoom, and through Rotation, which turns the pointer offset into the
 * artwork's own axes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ChartroomAtSea {
internal sealed class ArtAsset {
    public readonly string Id;
    public readonly string Png;           // base64
    public readonly int Width, Height;

    private ArtAsset(string id, string png, int width, int height) {
        Id = id; Png = png; Width = width; Height = height;
    }

    // Reads only the header dimensions of GIF, PNG, BMP, WebP and JPEG data, so that
    // rasters whose headers claim oversized dimensions are rejected before any decoder
    // allocates pixels for them.
    public static bool CanImport(byte[] b) {
        // Word reads big-endian and U16 and U32 read little-endian; none of them checks bounds, so
        // each format branch first tests that b.Length reaches far enough.
        int Word(int n) { return (b[n] << 8) + b[n + 1]; }
        int U16(int o) { return b[o] | (b[o + 1] << 8); }
        uint U32(int p) { return (uint)(b[p] | (b[p + 1] << 8) | (b[p + 2] << 16) | (b[p + 3] << 24)); }
        // Each side must be from 1 to 8192 and the area at most 16777216, so 8192 by 2048 passes
        // and 8192 by 2049 fails.
        bool Fits(long w, long h) { return w > 0 && h > 0 && w <= 8192 && h <= 8192 && w * h <= 16777216; }
        if (b == null || b.Length < 10) return false;
        if (b[0] == 'G' && b[1] == 'I' && b[2] == 'F' && b[3] == '8' && (b[4] == '7' || b[4] == '9') && b[5] == 'a')
            return Fits(U16(6), U16(8));
        // The upper 16 bits of both 32-bit dimensions must be zero, so only the low halves reach
        // Fits.
        if (b.Length >= 24 && Word(0) == 0x8950 && Word(2) == 0x4E47 && Word(4) == 0x0D0A && Word(6) == 0x1A0A)
            return Word(16) == 0 && Word(20) == 0 && Fits(Word(18), Word(22));
        if (b.Length >= 26 && b[0] == 'B' && b[1] == 'M') {
            uint d = U32(14);
            // A 12-byte header stores 16-bit sizes, and any other header shorter than 40 bytes is
            // refused.
            if (d == 12) return Fits(U16(18), U16(20));
            if (d < 40) return false;
            int w = (int)U32(18), h = (int)U32(22);
            // A negative height is allowed and its magnitude is used; int.MinValue is excluded
            // because Math.Abs throws on it.
            return h != int.MinValue && Fits(w, Math.Abs(h));
        }
        if (b.Length >= 25 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F' && b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P') {
            // Only the low 14 bits of each size field count, because the mask drops the top two
            // bits.
            if (b[12] == 'V' && b[13] == 'P' && b[14] == '8' && b[15] == ' ')
                return b.Length >= 30 && (b[20] & 1) == 0 && b[23] == 0x9D && b[24] == 0x01 && b[25] == 0x2A && Fits(U16(26) & 16383, U16(28) & 16383);
            if (b[12] == 'V' && b[13] == 'P' && b[14] == '8' && b[15] == 'L' && b[20] == 0x2F) {
                // Width and height are stored minus one in adjacent 14-bit fields, so a low field
                // of 99 means 100 pixels.
                uint v = U32(21); return Fits((v & 16383) + 1, ((v >> 14) & 16383) + 1);
            }
            if (b[12] == 'V' && b[13] == 'P' && b[14] == '8' && b[15] == 'X' && b.Length >= 30) {
                // Canvas sizes are 24-bit values stored minus one.
                int w = (b[24] | (b[25] << 8) | (b[26] << 16)) + 1, h = (b[27] | (b[28] << 8) | (b[29] << 16)) + 1;
                return Fits(w, h);
            }
            return false;
        }
        if (b.Length < 24 || Word(0) != 0xFFD8) return false;
        // Segments are walked from just after the start marker, and the loop needs ten bytes ahead
        // so that Word(p + 7) stays in range.
        int p = 2;
        while (p + 9 < b.Length && b[p] == 0xFF) {
            // Repeated 0xFF fill bytes are skipped one at a time.
            if (b[p + 1] == 0xFF) { p++; continue; }
            int marker = b[p + 1];
            int length = Word(p + 2);
            // A length that is too short, a length that runs past the data, or reaching marker
            // 0xDA before a size-bearing marker all end with false.
            if (length < 2 || p + 2 + length > b.Length || marker == 0xDA) return false;
            // Markers 0xC0 to 0xC2 hold height at p + 5 and width at p + 7, and any other segment
            // is skipped by its length.
            if (marker >= 0xC0 && marker <= 0xC2) return length >= 8 && Fits(Word(p + 7), Word(p + 5));
            p += 2 + length;
        }
        return false;
    }

    public static ArtAsset Read(string id, string png) {
        // The length cap limits how much is decoded before any bytes are allocated.
        if (string.IsNullOrEmpty(id) || png == null || png.Length > 6000000) return null;
        if (!png.StartsWith("iVBORw0KGgoAAAANSUhEUg", StringComparison.Ordinal)) return null; // PNG signature and IHDR
        try {
            byte[] bytes = Convert.FromBase64String(png);
            // Width/height are bytes 16...23, inside IHDR.
            int Dim(int i) { return bytes[i] == 0 && bytes[i + 1] == 0 ? (bytes[i + 2] << 8) + bytes[i + 3] : 0; }
            // Dim is first called after this check, so reading indexes up to 23 is in range; it
            // returns 0 when the upper two bytes are set, and the range test then rejects that.
            if (bytes.Length < 45) return null;
            // For example, the bytes 00 00 02 00 at offset 16 give a width of 512.
            int w = Dim(16), h = Dim(20);
            if (w <= 0 || h <= 0 || w > 1024 || h > 1024) return null;
            return new ArtAsset(id, png, w, h);
        } catch (FormatException) { return null; }
    }
}

internal sealed class ChartArt : ChartItem {
    public ArtAsset Asset;                    // null for a stroke
    public string Name = "";
    public string Style = "original";
    public string Color = "#382718";
    public double Width = 3;                  // canvas pixels
    /// <summary>
    /// Read accepts only an even count from 2 to 32768, so the values always pair up.
    /// </summary>
    public IList<double> Points;              // stroke only: flat lon/lat offsets
    public double Opacity = 100;
    public double BaseZoom = 30;
    public double ScreenX = 0.5, ScreenY = 0.5;   // fixed items
    public double Rotation;                   // degrees
    public bool Fixed;
    public const double Knob = 40.61538461538461;   // rotation handle, screen pixels
    public bool IsStroke { get { return Asset == null; } }
    public string Layer { get { return IsStroke ? "drawings" : "artwork"; } }

    /// <summary>
    /// For example, Width 3 at zoom 60 with BaseZoom 30 gives 6, while fixed items ignore zoom.
    /// </summary>
    public double Span(double zoom) { return Width * (Fixed ? ChartData.SheetPerScreen : zoom / BaseZoom); }

    /// <summary>
    /// Fixed artwork is placed at a fraction of the map rectangle, with ScreenY measured down from
    /// Top; strokes ignore Fixed and use Lon and Lat.
    /// </summary>
    public void SheetCenter(ChartData chart, SheetRect map, out double x, out double y) {
        if (!IsStroke && Fixed) { x = map.X + ScreenX * map.W; y = map.Top - ScreenY * map.H; }
        else chart.ToSheet(map, Lon, Lat, out x, out y);
    }

    // Only #rrggbb.  No named colours, no alpha syntax, and no rendering decision that
    // depends on localized parsing.
    public static bool ValidColor(string s) {
        // With only the hex specifier, TryParse rejects signs and whitespace, so exactly six hex
        // digits are needed.
        int rgb;
        return s != null && s.Length == 7 && s[0] == '#' &&
               int.TryParse(s.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out rgb);
    }

    // 0 none, 1 a corner, 2 the rotation knob.
    public int Handle(double dx, double dy, double zoom) {
        // The offset is rotated into the artwork's frame, so u runs along its width and v along
        // its height.
        double th = Rotation * Math.PI / 180, c = Math.Cos(th), s = Math.Sin(th);
        double u = dx * c - dy * s, v = dx * s + dy * c;
        double radius = Span(zoom) / 2;
        double halfY = radius * Asset.Height / Asset.Width;
        const double slack = 15.23076923076923;
        // The knob sits Knob beyond the +v edge and is tested before the corners, so it wins where
        // the two zones overlap.
        if (Math.Abs(u) <= slack && Math.Abs(v - halfY - Knob) <= slack) return 2;
        if (Math.Abs(Math.Abs(u) - radius) <= slack && Math.Abs(Math.Abs(v) - halfY) <= slack) return 1;
        return 0;
    }

    // A corner resizes uniformly; the knob rotates.  The point is the live mouse position
    // relative to the artwork's centre; resizing sets the new width in canvas pixels.
    public void Transform(double dx, double dy, double zoom, bool rotate) {
        // Atan2 takes dx first, so the angle is measured from +y: a cursor at (1, 0) gives 90 and
        // one at (0, 1) gives 0.
        if (rotate) Rotation = Math.Round(Math.Atan2(dx, dy) * 180 / Math.PI); // vector to cursor
        else {
            double shape = (double)Asset.Height / Asset.Width;
            // A corner lies at half the span times sqrt(1 + shape squared), so this gives back the
            // new full span; for square art, a cursor at (30, 30) yields 60.
            double half = 2 * Math.Sqrt((dx * dx + dy * dy) / (1 + shape * shape));
            // Width scales by the new span over the current one, so Width 20 with span 40 and a
            // new span of 60 becomes 30.
            Width = ChartData.Clamp(Math.Round(Width * half / Span(zoom)), 1, 2048);
        }
    }

    public bool Hit(ChartData chart, SheetRect map, double sx, double sy, double reach = 7) {
        if (!IsStroke) {
            double cx, cy; SheetCenter(chart, map, out cx, out cy);
            double dx = sx - cx, dy = sy - cy, r = Span(chart.Zoom) / 2;
            double th = Rotation * Math.PI / 180, c = Math.Cos(th), s = Math.Sin(th);
            // The sheet offset is rotated into the artwork's axes and tested against its
            // half-width and half-height.
            return Math.Abs(dx * c - dy * s) <= r && Math.Abs(dx * s + dy * c) <= r * Asset.Height / Asset.Width;
        }
        double lon, lat; chart.ToWorld(map, sx, sy, out lon, out lat);
        return Hit(lon, lat, chart.Zoom, reach);
    }

    public bool Hit(double lon, double lat, double zoom, double reach = 7) {
        // Offsets in degrees are multiplied by zoom so they match the units of Span.
        double px = (lon - Lon) * zoom, py = (lat - Lat) * zoom, r = Span(zoom) / 2;
        if (!IsStroke) {
            double th = Rotation * Math.PI / 180, c = Math.Cos(th), s = Math.Sin(th);
            return Math.Abs(px * c - py * s) <= r && Math.Abs(px * s + py * c) <= r * Asset.Height / Asset.Width;
        }
        // A single-point stroke is hit inside a circle of radius r + reach around that point.
        if (Points.Count == 2) {
            px -= Points[0] * zoom; py -= Points[1] * zoom;
            return px * px + py * py <= (r + reach) * (r + reach);
        }
        // Each consecutive pair of points forms a segment, and any segment within r + reach counts
        // as a hit.
        for (int i = 2; i < Points.Count; i += 2)
            if (ChartData.SegmentDistance(px, py, Points[i - 2] * zoom, Points[i - 1] * zoom,
                                          Points[i] * zoom, Points[i + 1] * zoom) <= r + reach) return true;
        return false;
    }

    public static ChartArt Read(Dictionary<string, object> f, bool stroke, Dictionary<string, ArtAsset> assets) {
        var a = new ChartArt();
        // Strokes are clamped to 1 to 40 pixels and artwork to 1 to 2048, and a missing width
        // defaults to 3.
        a.Width = ChartData.Clamp(SimpleJson.Num(f, "width") ?? 3, 1, stroke ? 40 : 2048);
        a.BaseZoom = ChartData.Clamp(SimpleJson.Num(f, "baseZoom") ?? 30, 1, 100000);
        a.Opacity = ChartData.Clamp(SimpleJson.Num(f, "opacity") ?? 100, 0, 100);
        if (ValidColor(SimpleJson.Str(f, "color"))) a.Color = SimpleJson.Str(f, "color");
        if (stroke) {
            string style = SimpleJson.Str(f, "brush");
            // An unknown or missing brush falls back to fountain.
            a.Style = Brush.Find(style) != null ? style : "fountain";
            var pts = SimpleJson.Arr(f, "points");
            if (pts == null || pts.Count < 2 || pts.Count > 32768 || pts.Count % 2 != 0) return null;
            a.Points = new double[pts.Count];
            for (int i = 0; i < pts.Count; i++) {
                if (!(pts[i] is double || pts[i] is long || pts[i] is int)) return null;
                // Because the comparison is negated, NaN is rejected as well as values beyond 720.
                double v = Convert.ToDouble(pts[i]); if (!(Math.Abs(v) <= 720)) return null; a.Points[i] = v;   // degrees
            }
        } else {
            // Artwork whose assetId is missing or not in assets makes the whole record return
            // null.
            if (!assets.TryGetValue(SimpleJson.Str(f, "assetId", ""), out a.Asset)) return null;
            a.Name = SimpleJson.Str(f, "name", ""); if (a.Name.Length > 100) a.Name = a.Name.Substring(0, 100);
            a.Fixed = SimpleJson.Bool(f, "fixed") == true;
            a.ScreenX = ChartData.Clamp(SimpleJson.Num(f, "screenX") ?? 0.5, 0, 1);
            a.ScreenY = ChartData.Clamp(SimpleJson.Num(f, "screenY") ?? 0.5, 0, 1);
            // The remainder keeps the sign of the input, so -450 becomes -90.
            a.Rotation = (SimpleJson.Num(f, "rotation") ?? 0) % 360;
            // Any other style leaves the default original in place.
            if (SimpleJson.Str(f, "style") == "ink" || SimpleJson.Str(f, "style") == "parchment") a.Style = SimpleJson.Str(f, "style");
        }
        return a;
    }
}

}

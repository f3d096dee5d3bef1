/*
 * Helpers that work on flat chart coordinates, treating latitude and longitude as plain plane axes
 * at 140 nm per degree, with bearings clockwise from north. Parsers turn player text into
 * bearings, durations, clock times and game hours, and FormatGameTime and FormatDirection turn the
 * numbers back into text. Legs, search sectors and dead reckoning are all built on DistanceNm,
 * Bearing and Destination, so they share the same flat scale. ChartIcons traces each encounter
 * glyph as a path of moves, lines, quadratic curves and arcs, flattening it into lists of points
 * that are rotated and scaled as they are added.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Globalization;

namespace ChartroomAtSea
{
    // Geometry / number helpers.
    internal static class ChartGeometry
    {
	/// <summary>
	/// The 32 points run clockwise from north, so index i sits at i × 11.25°. For example, index 4,
	/// "NE", is 45°, and index 8, "E", is 90°.
	/// </summary>
	public static readonly string[] CompassPoints = {
            "N","NbE","NNE","NEbN","NE","NEbE","ENE","EbN","E","EbS","ESE","SEbE",
            "SE","SEbS","SSE","SbE","S","SbW","SSW","SWbS","SW","SWbW","WSW",
            "WbS","W","WbN","WNW","NWbW","NW","NWbN","NNW","NbW"
        };

        public const double MaxRangeNm = 500.0;
        public const double DefaultSpreadDeg = 11.25;
        public const double DefaultTolerancePct = 10.0;
        public const double CompassStep = 11.25;

        // Distance between two lat/lon points in nautical miles (140 per
        // degree of the map).
        public static double DistanceNm(GeoPoint a, GeoPoint b)
        {
            // There is no latitude correction, so a degree of longitude counts as much as a degree
            // of latitude. A move of 3° lat and 4° lon is 5° in all, or 700 nm.
            double dLon = b.Lon - a.Lon, dLat = b.Lat - a.Lat;
            return Math.Sqrt(dLon * dLon + dLat * dLat) * ChartData.MilesPerDegree;
        }

        // Bearing in degrees clockwise from north (0) to east (90).
        public static double Bearing(GeoPoint a, GeoPoint b)
        {
            // Atan2 takes the longitude difference first and the latitude difference second, which
            // measures the angle from north towards east. Due west gives -90, which becomes 270
            // after adding 360 and taking the remainder.
            double deg = Math.Atan2(b.Lon - a.Lon, b.Lat - a.Lat) * 180.0 / Math.PI;
            return (deg + 360.0) % 360.0;
        }

        public static GeoPoint Destination(GeoPoint origin, double bearing, double nm)
        {
            // This is the inverse of DistanceNm and Bearing. A bearing of 90 for 140 nm moves
            // longitude by +1 and latitude by about 0.
            double rad = bearing * Math.PI / 180.0;
            double coef = nm / ChartData.MilesPerDegree;
            return new GeoPoint(origin.Lat + Math.Cos(rad) * coef,
                                origin.Lon + Math.Sin(rad) * coef);
        }
        public static double Normalize(double degrees)
        {
            // The C# % operator keeps the sign of the dividend, so two passes are needed: -30
            // gives -30, then 330, then 330.
            return ((degrees % 360.0) + 360.0) % 360.0;
        }

        // Snap a bearing to the nearest of the 32 compass points.
        public static string CompassPoint(double degrees)
        {
            // The bearing is rounded to the nearest step, and the modulo wraps step 32 back to
            // "N". For example, 355 / 11.25 = 31.56 rounds to 32, which gives "N", while 5.7 gives
            // step 1, "NbE".
            return CompassPoints[(int)Math.Round(Normalize(degrees) / CompassStep) % CompassPoints.Length];
        }

        // Accepts a compass point ("ESE") or a bearing ("117.5", "117.5°").
        public static bool TryParseBearing(string input, out double bearing)
        {
            bearing = 0;
            // Commas become points, so "117,5" reads as 117.5. Upper-casing makes the compass-name
            // match below case-insensitive.
            string text = (input ?? "").Trim().ToUpperInvariant().Replace(',', '.');
            if (text.Length == 0) return false;
            for (int i = 0; i < CompassPoints.Length; i++)
            {
                // Compass names are tried before numbers. For example, "e" becomes "E", index 8,
                // which gives 8 × 11.25 = 90.
                if (CompassPoints[i].ToUpperInvariant() == text) { bearing = i * CompassStep; return true; }
            }
            // Trailing degree signs, spaces and T (already upper-cased) are stripped, so "117.5°t"
            // parses as 117.5.
            text = text.TrimEnd('°', ' ', 'T');
            double value;
            if (!Double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || value < 0 || value > 360.0)
                return false;
            // Values from 0 to 360 are accepted, and 360 is stored as 0; negative values and
            // values above 360 are rejected.
            bearing = value % 360.0;
            return true;
        }

        // A bearing as a compass point when it lies exactly on one, otherwise a
        // tidied number.
        public static string FormatDirection(double bearing)
        {
            // When a bearing is within 1e-6 of a whole number of steps, it is shown as a compass
            // point. For example, 45 is exactly 4 steps and gives "NE", while 117.5 (10.44 steps)
            // gives "117.5" and 117.04 gives "117".
            double steps = bearing / CompassStep;
            if (Math.Abs(steps - Math.Round(steps)) < 1e-6) return CompassPoint(bearing);
            return (Math.Round(bearing * 10.0) / 10.0).ToString("0.#", CultureInfo.InvariantCulture);
        }
        public static bool TryParseNumber(string text, double min, double max, out double value)
        {
            // Both bounds are inclusive. The value is still written when it is out of range, but
            // the method then returns false.
            return Double.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Float,
                       CultureInfo.InvariantCulture, out value) && value >= min && value <= max;
        }

        // A duration: decimal hours ("2.5") or hours:minutes ("2:30").
        public static bool TryParseHours(string text, out double hours)
        {
            text = (text ?? "").Trim();
            // The hours:minutes form is read as whole numbers, so "2:30" gives 2 + 30/60 = 2.5.
            var m = Regex.Match(text, @"^(\d+):(\d{1,2})$");
            if (m.Success)
                hours = Int32.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)
                        + Int32.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) / 60.0;
            else if (!TryParseNumber(text, 0.0, 1000000.0, out hours))
                hours = Double.NaN;
            // Zero is rejected, so "0" and "0:00" both return false. Only a positive duration
            // succeeds.
            return !Double.IsNaN(hours) && hours > 0;
        }

        // A time of day in hours, from "h", "h:m" or "h:m:s"; NaN when it
        // is not one.
        public static double ParseClock(string text)
        {
            string value = (text ?? "").Trim().Replace(',', '.');
            if (value.Length == 0) return Double.NaN;
            // Splitting on colons, whitespace and lower-case h means "14h30", "14:30" and "14 30"
            // all give the parts "14" and "30". Empty parts from leading or trailing separators
            // are dropped.
            var parts = new List<string>(Regex.Split(value, "[:\\sh]+"));
            parts.RemoveAll(delegate(string p) { return p.Length == 0; });
            // A single part may be decimal hours, for example "13.5", and it must lie in [0, 24).
            if (parts.Count == 1)
            {
                double hours;
                if (!Double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out hours)
                    || hours < 0 || hours >= 24) return Double.NaN;
                return hours;
            }
            // With two or three parts, each must be unsigned digits with an optional fraction.
            // This also guarantees that the Double.Parse calls below succeed.
            if (parts.Count == 0 || parts.Count > 3 || parts.Exists(delegate(string p)
                { return !Regex.IsMatch(p, @"^\d+(\.\d+)?$"); })) return Double.NaN;
            double h = Double.Parse(parts[0], CultureInfo.InvariantCulture);
            double m = Double.Parse(parts[1], CultureInfo.InvariantCulture);
            double s = parts.Count > 2 ? Double.Parse(parts[2], CultureInfo.InvariantCulture) : 0;
            // For example, "14:30:36" gives 14 + 30/60 + 36/3600 = 14.51. Hours of 24 or more, or
            // minutes or seconds of 60 or more, give NaN.
            return h >= 24 || m >= 60 || s >= 60 ? Double.NaN : h + m / 60.0 + s / 3600.0;
        }

        // Game hours since day 0, from free-form day/time fields.
        public static double? ParseDayTime(string dayText, string timeText)
        {
            // Accepts "12", "day 12" or "Day12", with one to six digits.
            var d = Regex.Match((dayText ?? "").Trim(), @"^(?:day\s*)?(\d{1,6})$",
                                RegexOptions.IgnoreCase);
            double clock = ParseClock(timeText);
            if (!d.Success || Double.IsNaN(clock)) return null;
            // For example, day "day 2" with time "6:30" gives 2 × 24 + 6.5 = 54.5 game hours.
            return Int32.Parse(d.Groups[1].Value, CultureInfo.InvariantCulture) * 24.0 + clock;
        }

        public static string FormatGameTime(double? t)
        {
            // No value, NaN or an infinity gives an empty text.
            if (!t.HasValue || Double.IsNaN(t.Value) || Double.IsInfinity(t.Value)) return "";
            // Floor sends negative times to the previous day. For example, -1 gives day -1 and 23
            // × 60 = 1380 minutes, so "day -1 23:00"; 54.5 gives "day 2 06:30". The 1e-6 absorbs
            // tiny floating-point error just below a whole minute.
            int day = (int)Math.Floor(t.Value / 24.0);
            int total = (int)Math.Floor((((t.Value - day * 24.0) % 24.0) + 24.0) % 24.0 * 60.0 + 1e-6);
            return "day " + day + " " + (total / 60).ToString("00", CultureInfo.InvariantCulture)
                + ":" + (total % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        // Distance / bearing / midpoint of each leg of a plan.
        public sealed class Leg
        {
            /// <summary>
            /// The index is the position of the leg's end point, so the first leg has Index 1.
            /// </summary>
            public int Index;
            public GeoPoint From, To, Mid;
            public double Nm;
            public double Bearing;
        }

        public static List<Leg> Legs(IList<GeoPoint> points)
        {
            var legs = new List<Leg>();
            // Fewer than two points gives no legs, and TotalNm then returns 0.
            for (int i = 1; i < points.Count; i++)
            {
                GeoPoint from = points[i - 1], to = points[i];
                // The midpoint is a plain average of the coordinates, which fits the flat distance
                // model.
                legs.Add(new Leg {
                    Index = i, From = from, To = to,
                    Mid = new GeoPoint((from.Lat + to.Lat) / 2, (from.Lon + to.Lon) / 2),
                    Nm = DistanceNm(from, to), Bearing = Bearing(from, to)
                });
            }
            return legs;
        }

        public static double TotalNm(IList<GeoPoint> points)
        {
            double total = 0;
            foreach (Leg leg in Legs(points)) total += leg.Nm;
            return total;
        }

        // The extent of `search`: its range less and plus its tolerance,
        // its centre and its width at the far end.
        public static void SearchExtent(ChartSearch search,
            out double nearNm, out double farNm, out GeoPoint centre, out double widthNm)
        {
            // The tolerance is a percentage of the distance. For example, 100 nm at 10% gives near
            // 90 nm and far 110 nm.
            double tolerance = search.DistanceNm * search.TolerancePct / 100.0;
            // Clamped at zero, so a tolerance above 100% cannot make the near edge negative.
            nearNm = Math.Max(0.0, search.DistanceNm - tolerance);
            farNm = search.DistanceNm + tolerance;
            centre = Destination(search.At, search.Bearing, search.DistanceNm);
            // The width is the chord across the far edge, with the spread capped at 90°. For
            // example, a spread of 11.25 and a far edge of 110 give 2 × 110 × sin 11.25° ≈ 42.9
            // nm.
            widthNm = 2.0 * farNm * Math.Sin(Math.Min(search.SpreadDeg, 90.0) * Math.PI / 180.0);
        }

        public static GeoPoint SearchCentre(ChartSearch search)
        {
            return Destination(search.At, search.Bearing, search.DistanceNm);
        }

        public static bool InsideSearch(ChartSearch search, GeoPoint point)
        {
            double near, far, width;
            GeoPoint centre;
            SearchExtent(search, out near, out far, out centre, out width);
            double d = DistanceNm(search.At, point);
            if (d < near || d > far) return false;
            // The angle difference is folded into the range 0 to 180. For example, a search
            // bearing of 350 and a point at 5 give (5 - 350 + 540) % 360 = 195, then 195 - 180 =
            // 15.
            double off = Math.Abs(((Bearing(search.At, point) - search.Bearing + 540.0) % 360.0) - 180.0);
            return off <= search.SpreadDeg;
        }

        // The search area as a closed outline: the far arc, then the near
        // arc back.
        public static List<GeoPoint> SearchOutline(ChartSearch search)
        {
            double near, far, width;
            GeoPoint centre;
            SearchExtent(search, out near, out far, out centre, out width);
            double start = search.Bearing - search.SpreadDeg, end = search.Bearing + search.SpreadDeg;
            // The arc gets about one step per 2° of the sector, and at least 2. A spread of 11.25
            // covers 22.5°, which gives 12 steps and 13 points on each arc.
            int steps = Math.Max(2, (int)Math.Ceiling((end - start) / 2.0));
            var outline = new List<GeoPoint>();
            for (int i = 0; i <= steps; i++)
            {
                double b = start + (end - start) * i / steps;
                outline.Add(Destination(search.At, b, far));
            }
            // The near arc is walked from end back to start, so the two arcs join into one loop
            // without crossing. When near is 0, every near-arc point falls on the search origin,
            // and the outline becomes a wedge.
            for (int i = 0; i <= steps; i++)
            {
                double b = end - (end - start) * i / steps;
                outline.Add(Destination(search.At, b, near));
            }
            return outline;
        }
        public static GeoPoint DeadReckon(GeoPoint origin, double course, double speedKn, double hours,
                                          out double nm)
        {
            // A negative speed or duration counts as zero, which leaves the point at the origin
            // apart from the longitude wrap.
            nm = Math.Max(0, speedKn) * Math.Max(0, hours);
            GeoPoint point = Destination(origin, course, nm);
            // Only longitude is wrapped into [-180, 180). For example, 190 gives (370 % 360 + 360)
            // % 360 - 180 = -170; latitude is left as it is.
            point.Lon = ((point.Lon + 180.0) % 360.0 + 360.0) % 360.0 - 180.0;
            return point;
        }
        public static double DrSigma(double originSigma, double percent, double nm)
        {
            // Uncertainty grows linearly with the distance run. For example, an origin sigma of 2
            // at 5% over 60 nm gives 2 + 3 = 5 nm.
            return Math.Max(0, originSigma) + Math.Max(0, percent) / 100.0 * nm;
        }
    }

    // The encounter symbols, as short vector paths.
    internal static class ChartIcons
    {
	/// <summary>
	/// Points holds flat x,y pairs. Closed joins the last point back to the first, and Fill and
	/// Stroke choose how the piece is drawn. Paper is set only for the small circle in the fishing
	/// glyph.
	/// </summary>
	public sealed class Piece
        {
            public float[] Points;
            public bool Closed, Fill, Paper;
            public bool Stroke = true;
        }

        /// <summary>
        /// The two-symbol ids have no glyph of their own; Parts splits them, and each part is drawn
        /// through Glyph.
        /// </summary>
        public static readonly string[] Ids =
        {
            "flotsam", "whales", "fog", "fishing", "storm", "fog-whales", "flotsam-whales"
        };
        private sealed class Path
        {
            public readonly List<Piece> Pieces = new List<Piece>();
            public float Scale = 1, Rotate = 0;
            /// <summary>
            /// This is the list for the piece being traced, and it is null between End and the next
            /// Move. Line and Quad append to it, so a Move must come first, while Arc starts a
            /// piece itself when none is open.
            /// </summary>
            List<float> current;
            /// <summary>
            /// The last point in unrotated, unscaled path coordinates, which is where the next Quad
            /// starts.
            /// </summary>
            float x, y;
            void Add(float px, float py)
            {
                // Rotate is in radians and is applied about the origin before Scale. Both are read
                // on every Add, so changing them between pieces, as flotsam does, affects only
                // later points.
                float cos = (float)Math.Cos(Rotate), sin = (float)Math.Sin(Rotate);
                float rx = px * cos - py * sin, ry = px * sin + py * cos;
                current.Add(rx * Scale);
                current.Add(ry * Scale);
            }
            public Path Move(float px, float py) { current = new List<float>(); Add(px, py); x = px; y = py; return this; }
            public Path Line(float px, float py) { Add(px, py); x = px; y = py; return this; }
            public Path Quad(float cx, float cy, float px, float py)
            {
                // The quadratic curve is flattened into six segments from the current point,
                // through the control point, to the end point. The start point is not added again
                // because it is already in the list.
                for (int i = 1; i <= 6; i++)
                {
                    float t = i / 6f, u = 1 - t;
                    Add(u*u*x + 2*u*t*cx + t*t*px, u*u*y + 2*u*t*cy + t*t*py);
                }
                x = px; y = py;
                return this;
            }
            public Path Arc(float cx, float cy, float r, double from, double to)
            {
                // Arcs run in the direction of increasing angle. An end below the start is moved
                // up by 2π, so storm's 1.45π to 0.35π becomes 1.45π to 2.35π.
                if (to < from) to += Math.PI * 2;
                // Roughly one step per 0.25 radian, and at least 4, so a full circle takes 25
                // steps.
                int steps = Math.Max(4, (int)((to - from) / 0.25));
                for (int i = 0; i <= steps; i++)
                {
                    double angle = from + (to - from) * i / steps;
                    float px = cx + r * (float)Math.Cos(angle), py = cy + r * (float)Math.Sin(angle);
                    // An open piece is continued, so its last point joins the arc's first point
                    // with a straight segment. Otherwise the arc starts a new piece.
                    if (current != null) Add(px, py); else Move(px, py);
                    x = px; y = py;
                }
                return this;
            }
            /// <summary>
            /// When no piece is open, End does nothing. Otherwise it freezes the points into a
            /// Piece and clears the list, so the next shape must start with Move or Arc.
            /// </summary>
            public void End(bool closed, bool fill, bool stroke = true, bool paper = false)
            {
                if (current == null) return;
                Pieces.Add(new Piece { Points = current.ToArray(), Closed = closed,
                    Fill = fill, Stroke = stroke, Paper = paper });
                current = null;
            }
            public void Wave(float py, float from = -6.5f, float to = 6.5f)
            {
                Move(from, py);
                // Each bump is 3.25 wide, with its control point 1.4 off the line. For example,
                // -6.5 to 6.5 gives four bumps, and the 9.75-wide fog waves give three.
                for (float px = from; px < to; px += 3.25f) Quad(px + 1.625f, py - 1.4f, px + 3.25f, py);
                End(false, false, true, false);
            }
        }

        public static string Label(string id)
        {
            switch (id)
            {
                case "flotsam": return "Flotsam";
                case "whales": return "Whales";
                case "fog": return "Dense fog";
                case "fishing": return "Fishing bonanza";
                case "storm": return "Intense storm";
                case "fog-whales": return "Dense fog and whales";
                case "flotsam-whales": return "Flotsam and whales";
                // Any id not in Ids has no label.
                default: return null;
            }
        }
        public static bool IsIcon(string id)
        {
            return id != null && Array.IndexOf(Ids, id) >= 0;
        }

        // The glyph an icon is made of: one of these parts, or two joined
        // by `-` for a two-symbol icon.
        public static string[] Parts(string id)
        {
            // For example, "fog-whales" gives "fog" and "whales", and a single-symbol id gives one
            // part.
            return id == null ? new string[0] : id.Split('-');
        }
        /// <summary>
        /// The glyph is built for one part only. An unknown part, including a whole two-symbol id,
        /// returns an empty list.
        /// </summary>
        public static List<Piece> Glyph(string part)
        {
            var p = new Path();
            switch (part)
            {
                case "flotsam":
                    // The box and its diagonal are tilted by -0.25 rad. Rotate is then reset so
                    // the wave beneath stays level.
                    p.Rotate = -0.25f;
                    p.Move(-3.6f, -5.4f).Line(3.6f, -5.4f).Line(3.6f, 1).Line(-3.6f, 1).End(true, false);
                    p.Move(-3.6f, -5.4f).Line(3.6f, 1).End(false, false);
                    p.Rotate = 0f;
                    p.Wave(4.6f, -6.5f, 6.5f);
                    break;
                case "whales":
                    p.Move(0, 3.2f).Quad(0.4f, -1f, 0, -2.4f).Quad(-2.6f, -2.6f, -5.6f, -5.4f)
                     .Quad(-4.2f, -1.8f, 0, -1.2f).Quad(4.2f, -1.8f, 5.6f, -5.4f)
                     .Quad(2.6f, -2.6f, 0, -2.4f).End(true, true);
                    p.Wave(4.6f, -6.5f, 6.5f);
                    break;
                case "fog":
                    p.Wave(-4f, -5.5f, 4.25f);
                    p.Wave(0f, -6.5f, 6.5f);
                    p.Wave(4f, -4.25f, 5.5f);
                    break;
                case "fishing":
                    // The scale applies to every point of the fish that follows, body and tail
                    // alike.
                    p.Scale = 1.25f;
                    p.Move(-6, 0).Quad(-1, -5, 3.6f, 0).Quad(-1, 5, -6, 0).End(true, true, false);
                    p.Move(3.6f, 0).Line(6.6f, -3.2f).Line(6.6f, 3.2f).End(true, true, false);
                    // A small filled circle with no stroke, marked as Paper.
                    p.Arc(-3.6f, -0.6f, 0.7f, 0, Math.PI * 2).End(true, true, false, true);
                    break;
                case "storm":
                    p.Move(-5.5f, 0.6f).Arc(-3.4f, -1.4f, 2.4f, Math.PI * 0.75, Math.PI * 1.6)
                     .Arc(0.4f, -3.2f, 3.2f, Math.PI * 1.05, Math.PI * 1.95)
                     .Arc(3.6f, -0.8f, 2.4f, Math.PI * 1.45, Math.PI * 0.35).End(true, false);
                    p.Move(0.6f, 0.8f).Line(-1.4f, 4).Line(0.8f, 4).Line(-1, 7).End(false, false);
                    break;
            }
            return p.Pieces;
        }
    }
}

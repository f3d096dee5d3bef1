/*
 * Defines the items a chart holds. Each one has an id, a lat/lon position, a lock flag and a
 * dictionary of extra values, and subclasses add the fields for features, measurements, coloured
 * lines, route points, saved routes, wind, searches, notes and DR positions. Copies are shallow
 * through MemberwiseClone, except saved routes, which also copy their points. GeoPoint carries a
 * bare position, and SheetRect a rectangle on the sheet.
 */
using System.Collections.Generic;

namespace ChartroomAtSea
{
    // A rectangle on the chart sheet.
    internal struct SheetRect
    {
        public float X, Y, W, H;

        public SheetRect(float x, float y, float w, float h)
        {
            X = x;
            Y = y;
            W = w;
            H = h;
        }

        public float CenterX { get { return X + W / 2f; } }
        public float CenterY { get { return Y + H / 2f; } }
        public float Top { get { return Y + H; } }
        public float Right { get { return X + W; } }

        /// <summary>
        /// All four bounds are inclusive, so a point lying exactly on an edge counts as inside.
        /// </summary>
        public bool Contains(double x, double y)
        {
            return x >= X && x <= X + W && y >= Y && y <= Y + H;
        }
    }

    // Anything placed on a chart at a position.
    internal abstract class ChartItem
    {
        public string Id;
        public double Lat, Lon;
        public bool Locked;
        public Dictionary<string, object> Extra;

        /// <summary>
        /// GeoPoint is a struct returned by value, so changing the returned point never moves the
        /// item.
        /// </summary>
        public GeoPoint At { get { return new GeoPoint(Lat, Lon); } }

        /// <summary>
        /// The copy is shallow: reference fields such as Extra and BoatIds are shared with the
        /// original, so editing the dictionary or array contents through a copy changes the
        /// original too.
        /// </summary>
        public virtual ChartItem Clone()
        {
            return (ChartItem)MemberwiseClone();
        }
    }

    // A location, an area (with a range) or an encounter (an icon, no range).
    internal sealed class ChartFeature : ChartItem
    {
        public string IslandId;
        public double RangeNm;
        public string Icon;
        public string Size;
        public string Name = "New location";
        public string Notes = "";
        public string Day = "";
        public string Time = "";
        public bool ShowIsland = true;
        public bool ShowName = true;
        public string[] BoatIds = new string[0];

        /// <summary>
        /// Only a range above zero makes an area; zero or a negative range is a point feature.
        /// </summary>
        public bool IsArea { get { return RangeNm > 0; } }
        /// <summary>
        /// An icon alone is not enough: a feature with both an icon and a positive range is an
        /// area, not an encounter.
        /// </summary>
        public bool IsEncounter { get { return Icon != null && !IsArea; } }

        public ChartFeature Copy()
        {
            return (ChartFeature)Clone();
        }
    }

    // A measurement from the item's position to an end point.
    internal class ChartMeasure : ChartItem
    {
        public double EndLat, EndLon;

        public ChartMeasure Copy()
        {
            return (ChartMeasure)Clone();
        }
    }

    internal sealed class ChartLine : ChartMeasure
    {
        /// <summary>
        /// Starts as the first entry of ChartData.Colors.
        /// </summary>
        public string Color = ChartData.Colors[0];
    }

    internal sealed class ChartRoutePoint : ChartItem
    {
        public string Name = "";
        public string Notes = "";
        public string Day = "";
        public string Time = "";
    }

    internal sealed class ChartSavedRoute : ChartItem
    {
        public bool Hidden;
        public string Name = "Saved route";
        public string CreatedAt = "";
        public List<ChartRoutePoint> Points = new List<ChartRoutePoint>();

        // Copies the points too, so the copy can be edited on its own.
        public override ChartItem Clone()
        {
            var copy = (ChartSavedRoute)MemberwiseClone();
            // Each point is itself cloned shallowly, while the route's Extra dictionary is still
            // shared with the original.
            copy.Points = Points.ConvertAll(delegate(ChartRoutePoint p) { return (ChartRoutePoint)p.Clone(); });
            return copy;
        }
    }

    internal sealed class ChartWind : ChartItem
    {
        public double Bearing;
        public string Label = "";
        public string Day = "";
        public string Time = "";
    }

    internal sealed class ChartSearch : ChartItem
    {
        public double Bearing;
        public double DistanceNm;
        public string IslandId;
        public string AnchorKind;
        public string AnchorId;
        /// <summary>
        /// The defaults are ChartGeometry.DefaultSpreadDeg and DefaultTolerancePct.
        /// InsideSearch treats the spread as a half-angle on each side of the bearing, so 11.25
        /// gives a 22.5° sector.
        /// </summary>
        public double SpreadDeg = ChartGeometry.DefaultSpreadDeg;
        public double TolerancePct = ChartGeometry.DefaultTolerancePct;
        public string Label = "";
        public bool ShowIsland = true;
        public string[] BoatIds = new string[0];
    }

    internal sealed class ChartNote : ChartItem
    {
        public string Size;
        public string Color;
        public string Name = "";
        public string Text = "";
        public string Day = "";
        public string Time = "";
    }

    // A dead-reckoning position with its uncertainty.
    internal sealed class ChartDr : ChartItem
    {
        public double? T;
        public double SigmaNm;
        public double Course;
        public double SpeedKn;
        public double Hours;
        public double Percent;
        public double FromLat, FromLon;
        public string Label = "";
        public string CreatedAt = "";
        public string FromLabel = "";
    }

    internal struct GeoPoint
    {
        public double Lat, Lon;

        public GeoPoint(double lat, double lon)
        {
            Lat = lat;
            Lon = lon;
        }
    }
}

/*
 * Island and shape records for the map: each Island carries fixed identity, grouping, a secret
 * flag and its outline shapes, plus a number, layer key, on-map flag and centre that stay writable
 * after construction.
 */

namespace ChartroomAtSea
{
    internal static partial class IslandCatalog
    {
        internal sealed class Shape
        {
            public readonly int Kind;
            /// <summary>
            /// Readonly guards only the array references; the rings' coordinate values can still be
            /// changed in place.
            /// </summary>
            public readonly float[][] Rings;
            public Shape(int kind, float[][] rings) { Kind = kind; Rings = rings; }
        }

        internal sealed class Island
        {
            public readonly string Id, Name, Group;
            public readonly bool Secret;
            public readonly Shape[] Shapes;
            public int Number;
            public string LayerKey;
            public bool OnMap;
            // Centre in degrees; NaN until known.
            public float Lon = float.NaN, Lat = float.NaN;
            public Island(string id, string name, string group, bool secret, Shape[] shapes)
            {
                Id = id; Name = name; Group = group; Secret = secret; Shapes = shapes;
            }
        }
    }
}

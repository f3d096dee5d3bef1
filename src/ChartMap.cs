/*
 * Decides which islands a chart draws and where. Catalogue islands pass the layer, secret and
 * outline checks and are moved by ScrambledOffset, while terra incognita roots are matched to
 * catalogue shapes by prefab and turned by their yaw. Nothing is drawn unless Enabled is set.
 * ScrambledOffset and TerraRoots are replaceable delegates whose defaults change nothing. Turned
 * copies are cached in a static dictionary that is kept for the life of the process.
 */
using System;
using System.Collections.Generic;

namespace ChartroomAtSea
{
    // The islands the chart draws, from the map layers the chart has on.
    internal static class ChartMap
    {
	public static bool Enabled = false;
        /// <summary>
        /// Calls TerraRoots on every read, and is true when at least one root's prefab has a
        /// catalogue entry.
        /// </summary>
        public static bool TerraDetected { get { return TerraRoots().Exists(delegate(TerraRoot root)
            { return IslandCatalog.Find("terra-incognita/" + root.Prefab) != null; }); } }
        public struct Placed
        {
            public IslandCatalog.Island Island;
            // where it stands, and the name the chart prints over it (null
            // when none is printed)
            public double Lon, Lat;
            public string Name;
        }
        public sealed class TerraRoot
        {
            public string Name;
            public string Prefab;
            public int Yaw;
            public double Lon, Lat;
        }
        /// <summary>
        /// Islands() reads vanillaMap, secretIslands and terraIncognita by name; any island's
        /// LayerKey is also checked through chart.Layer.
        /// </summary>
        public static readonly string[] Layers =
        {
            "vanillaMap", "secretIslands", "modBottleneck", "modHuelva",
            "modTamarack", "terraIncognita"
        };

        // The five capitals, ranked first for their names.
        static readonly string[] Capitals =
        {
            "firefish/kicia_bay", "emerald/dragon_cliffs", "alankh/gold_rock_city",
            "aestrin/fort_aestrin", "chronos/chronos"
        };

        // Named islands ranked after the capitals.
        static readonly string[] Standalone =
        {
            "bay/happy_bay", "alankh/oasis", "alankh/mirage_mountain",
            "alankh/saffron", "alankh/eleann_island"
        };

        // The rank of an island's name: capitals 0, standalone islands 1,
        // all others 2.
        public static int NameRank(IslandCatalog.Island island)
        {
            // The capitals are tested first. For example, "alankh/oasis" ranks 1, and an id in
            // neither list ranks 2.
            return Array.IndexOf(Capitals, island.Id) >= 0 ? 0
                : Array.IndexOf(Standalone, island.Id) >= 0 ? 1 : 2;
        }
        /// <summary>
        /// Keyed "id@yaw", and filled by Turned.
        /// </summary>
        static readonly Dictionary<string, IslandCatalog.Island> turned
            = new Dictionary<string, IslandCatalog.Island>();

        // Maps an island number to its offset on the chart; null leaves the
        // island out. By default nothing is offset.
        public static Func<int, GeoPoint?> ScrambledOffset =
            delegate { return new GeoPoint(0, 0); };

        public static Func<List<TerraRoot>> TerraRoots = delegate { return new List<TerraRoot>(); };

        public static string TerraName(string rootName)
        {
            // The prefix must match exactly, by ordinal and case-sensitive comparison.
            if (rootName == null || !rootName.StartsWith("terra incognita ", StringComparison.Ordinal))
                return null;
            string name = rootName.Substring("terra incognita ".Length);
            int word = name.IndexOf(' '), number = name.LastIndexOf(" #", StringComparison.Ordinal);
            // The name needs a space after a non-empty first word, and a " #" at or after that
            // space.
            if (word <= 0 || number < word) return null;
            string first = name.Substring(0, word), shown = "";
            for (int i = 0; i < first.Length; i++)
            {
                // The first word must be all letters. A space is inserted where a lower-case
                // letter is followed by an upper-case one, so "terra incognita SmallRock island
                // #3" gives "Small Rock #3".
                if (!Char.IsLetter(first[i])) return null;
                if (i > 0 && Char.IsUpper(first[i]) && Char.IsLower(first[i - 1])) shown += " ";
                shown += first[i].ToString();
            }
            return shown + name.Substring(number);
        }

        // The island's outline, hole for hole, turned by `yaw` degrees. The
        // yaw is a right angle, so the cosine and sine are rounded; copies
        // are memoized per island and yaw.
        public static IslandCatalog.Island Turned(IslandCatalog.Island island, int yaw)
        {
            // Any multiple of 360, including 0 and -360, returns the original island unchanged.
            if (yaw % 360 == 0) return island;
            string key = island.Id + "@" + yaw;
            IslandCatalog.Island memo;
            if (turned.TryGetValue(key, out memo)) return memo;
            double radians = yaw * Math.PI / 180.0;
            // For a right angle the rounded values are exactly -1, 0 or 1, so quarter turns map
            // coordinates exactly.
            float cos = (float)Math.Round(Math.Cos(radians)), sin = (float)Math.Round(Math.Sin(radians));
            var shapes = Array.ConvertAll(island.Shapes, delegate(IslandCatalog.Shape shape)
            {
                return new IslandCatalog.Shape(shape.Kind, Array.ConvertAll(shape.Rings, delegate(float[] ring)
                {
                    var rotated = new float[ring.Length];
                    for (int i = 0; i + 1 < ring.Length; i += 2)
                    {
                        // For example, at yaw 90 (cos 0, sin 1) the point (1, 0) becomes (0, -1).
                        // If a ring has an odd length, its last slot stays 0.
                        rotated[i] = cos * ring[i] + sin * ring[i + 1];
                        rotated[i + 1] = cos * ring[i + 1] - sin * ring[i];
                    }
                    return rotated;
                }));
            });
            // The turned copy keeps the id, name, group and secret flag, and only the shapes
            // change.
            return turned[key] = new IslandCatalog.Island(island.Id, island.Name, island.Group,
                                                          island.Secret, shapes);
        }

        public static List<Placed> Islands(ChartData chart)
        {
            var result = new List<Placed>();
            if (!Enabled) return result;

            // Islands that a shown feature already outlines are left out.
            var covered = new HashSet<string>();
            foreach (ChartFeature feature in chart.Features)
                if (chart.Shown(feature))
                {
                    IslandCatalog.Island outlined = chart.OutlineOf(feature);
                    if (outlined != null) covered.Add(outlined.Id);
                }

            if (chart.Layer("vanillaMap"))
                foreach (IslandCatalog.Island island in IslandCatalog.All)
                {
                    // Islands not on the map, islands without a longitude, and islands already
                    // outlined by a feature are skipped.
                    if (!island.OnMap || Single.IsNaN(island.Lon) || covered.Contains(island.Id)) continue;
                    if (island.Secret && !chart.Layer("secretIslands")) continue;
                    if (island.LayerKey != null && !chart.Layer(island.LayerKey)) continue;
                    // Only islands numbered above 0 are offset; a null offset drops the island,
                    // and the rest keep their catalogue position.
                    GeoPoint? offset = island.Number > 0 ? ScrambledOffset(island.Number) : new GeoPoint(0, 0);
                    if (offset == null) continue;
                    result.Add(new Placed {
                        Island = island, Lon = island.Lon + offset.Value.Lon,
                        Lat = island.Lat + offset.Value.Lat,
                        Name = island.Id.StartsWith("firefish/fire_fish_islands/", StringComparison.Ordinal)
                            ? null : island.Name });
                }

            // Roots are placed at their own position, with no offset, and are not filtered by the
            // outline or secret checks.
            if (chart.Layer("terraIncognita"))
                foreach (TerraRoot root in TerraRoots())
                {
                    IslandCatalog.Island island = IslandCatalog.Find("terra-incognita/" + root.Prefab);
                    if (island == null) continue;
                    result.Add(new Placed {
                        Island = Turned(island, root.Yaw),
                        Lon = root.Lon, Lat = root.Lat, Name = TerraName(root.Name) ?? island.Name });
                }
            return result;
        }
    }
}

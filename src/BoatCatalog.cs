/*
 * Holds a fixed catalog of boats, each pointing by name into a table of hull outlines and carrying
 * a list of rigs. Given a boat, MarkerSize turns its hull length (or its size class) into a marker
 * width and height, Row scales those markers for the chart zoom and places them left to right, and
 * Shapes turns the hull and rigs into flat coordinate lists for drawing. Outline coordinates are
 * flat x,y pairs on a grid where hulls span about 0 to 100 across, with the bow at high x and the
 * stern at low x. Nothing is mutable after type initialisation.
 */
using System;
using System.Collections.Generic;

namespace ChartroomAtSea
{
#pragma warning disable CS0649
    internal static class BoatCatalog
    {
        /// <summary>
        /// One sail on one mast, built by R. Sail and Shapes read its fields to place the sail
        /// polygon and the mast line.
        /// </summary>
        internal sealed class Rig
        {
            /// <summary>
            /// X is the mast's horizontal position and Top is the y the sail's top edge is measured
            /// from; Size scales the sail's horizontal extent.
            /// </summary>
            public float X, Top, Size;
            public string Type;
            /// <summary>
            /// Multiplies the horizontal offsets in Sail; -1 flips lateen, gaff, junk and staysail
            /// shapes toward low x, the stern side. Crab and square sails ignore it.
            /// </summary>
            public float Direction = 1f;
            /// <summary>
            /// Read only for "square" rigs, where each tier beyond the first adds a shifted copy of
            /// the sail.
            /// </summary>
            public int Tiers = 1;
            /// <summary>
            /// When false, Shapes draws no mast line; staysails use this because they sit beside a
            /// mast that is already drawn.
            /// </summary>
            public bool Mast = true;
        }

        /// <summary>
        /// One catalog entry. Hull must be a key of Hulls, because Shapes indexes the dictionary
        /// directly and an unknown name throws KeyNotFoundException.
        /// </summary>
        internal sealed class Boat
        {
            public string Id, Name, Provider, Size, Hull;
            /// <summary>
            /// Left at 0 for some entries, such as Santa Maria and Asturias, so that MarkerSize
            /// falls back to the Size class.
            /// </summary>
            public double LengthM;
            public Rig[] Rigs;
            public bool Bowsprit, SternFlag, Outriggers;
            /// <summary>
            /// Number of gun ports, drawn only when Shapes is called with full set to true.
            /// </summary>
            public int Gunports;
            /// <summary>
            /// Defaults to an empty array so that entries without structures never hold null.
            /// </summary>
            public float[][] Structures = new float[0][];
        }

        public const int MaxBoats = 12;
        /// <summary>
        /// Used by Row both to turn zoom into pixels per mile and to scale markers into sheet
        /// units.
        /// </summary>
        public const float SheetPerScreen = 1.692307710647583f; // 11 / 6.5
        public const float MarkHalfWidth = 18f;

        /// <summary>
        /// DeckY is the deck line that sail bottoms and masts are measured against; Points is the
        /// hull outline as flat x,y pairs.
        /// </summary>
        private sealed class HullShape
        {
            public float DeckY;
            public float[] Points;
        }

        /// <summary>
        /// Keys are compared ordinally, so the case must match Boat.Hull exactly, as with
        /// "happyBay". In each H call the first number is the deck y and the rest are outline
        /// pairs; for "dhow" the deck is at 32 and the outline starts at (4,31).
        /// </summary>
        private static readonly Dictionary<string, HullShape> Hulls =
            new Dictionary<string, HullShape>(StringComparer.Ordinal)
            {
                {"dhow", H(32, 4, 31, 17, 33, 95, 28, 87, 38, 31, 42, 10, 38)},
                {"sanbuq", H(29, 5, 28, 19, 30, 94, 27, 87, 42, 29, 45, 10, 39)},
                {"baghlah", H(28, 4, 20, 17, 20, 25, 28, 94, 26, 86, 43, 29, 46, 9, 38)},
                {"cog", H(29, 5, 25, 17, 28, 78, 28, 91, 23, 95, 29, 84, 43, 34, 46, 13, 40)},
                {"brig", H(30, 3, 28, 18, 31, 97, 26, 88, 40, 25, 43, 8, 37)},
                {"jong", H(27, 4, 20, 17, 23, 25, 28, 85, 27, 95, 21, 92, 33, 83, 44, 27, 46, 9, 38)},
                {"junk", H(29, 5, 24, 18, 28, 83, 29, 94, 23, 91, 36, 82, 44, 29, 45, 10, 39)},
                {"kakam", H(34, 8, 33, 28, 35, 92, 32, 83, 40, 30, 42, 13, 39)},
                {"happyBay", H(30, 4, 25, 18, 29, 86, 29, 96, 24, 91, 37, 81, 44, 28, 45, 9, 39)},
                {"clipper", H(31, 2, 27, 17, 31, 98, 25, 89, 39, 22, 43, 7, 37)},
                {"shba", H(31, 5, 29, 17, 32, 94, 27, 86, 40, 28, 43, 10, 38)},
                {"gloriana", H(27, 3, 17, 18, 18, 27, 27, 95, 24, 88, 42, 28, 45, 8, 37)},
                {"aelasyl", H(26, 3, 17, 18, 17, 25, 25, 88, 26, 97, 19, 92, 36, 84, 44, 25, 46, 7, 37)},
                {"caelanor", H(29, 5, 25, 19, 29, 93, 26, 87, 41, 30, 45, 10, 39)},
                {"gallus", H(33, 7, 31, 22, 34, 93, 29, 84, 40, 30, 43, 12, 39)},
                {"leopard", H(25, 2, 18, 16, 19, 25, 25, 98, 22, 89, 41, 23, 44, 6, 35)},
                {"santaMaria", H(27, 4, 16, 18, 17, 27, 27, 91, 25, 96, 29, 86, 43, 30, 46, 9, 38)},
                {"asturias", H(24, 2, 14, 18, 15, 27, 24, 90, 23, 98, 17, 92, 36, 83, 45, 24, 46, 6, 35)},
                {"cagafuego", H(25, 2, 12, 14, 13, 21, 18, 29, 25, 88, 24, 98, 18, 92, 37, 82, 46, 22, 47, 5, 36)},
                {"paraw", H(35, 5, 34, 24, 36, 94, 31, 85, 39, 27, 41, 10, 38)},
                {"sanJuan", H(28, 4, 20, 19, 21, 27, 28, 89, 26, 96, 29, 86, 42, 29, 45, 9, 38)},
                {"cutter", H(35, 9, 34, 27, 36, 91, 32, 82, 40, 31, 42, 14, 39)}
            };

        /// <summary>
        /// Find returns the first entry whose Id matches, so Ids are expected to be unique.
        /// Providers reads the Provider values from this array.
        /// </summary>
        public static readonly Boat[] All =
        {
            new Boat
            {
                // In R(52, 7, "lateen", 32, -1) the mast stands at x 52 and the sail top at y 7,
                // the sail size is 32, and the sail is mirrored toward the stern.
                Id = "vanilla/dhow", Name = "Dhow", Provider = "Vanilla", Size = "Small",
                LengthM = 13.2,
                Hull = "dhow",
                Rigs = new[] {R(52, 7, "lateen", 32, -1)},
                Bowsprit = true
            },
            new Boat
            {
                Id = "vanilla/sanbuq", Name = "Sanbuq", Provider = "Vanilla", Size = "Medium",
                LengthM = 24.1, Hull = "sanbuq",
                Rigs = new[] {R(32, 11, "lateen", 21, -1), R(62, 5, "lateen", 29, -1)},
                Structures = new[] {S(6, 22, 22, 22, 26, 29, 8, 29)},
                Bowsprit = true
            },
            new Boat
            {
                Id = "vanilla/baghlah", Name = "Baghlah (Bigbuq)", Provider = "Vanilla", Size = "Large",
                LengthM = 27.8, Hull = "baghlah",
                Rigs = new[] {R(34, 10, "lateen", 22, -1), R(64, 5, "lateen", 30, -1)},
                Structures = new[] {S(5, 17, 21, 17, 26, 27, 7, 27)},
                Bowsprit = true, SternFlag = true
            },
            new Boat
            {
                Id = "vanilla/kakam", Name = "Kakam", Provider = "Vanilla", Size = "Small",
                LengthM = 12.5, Hull = "kakam",
                Rigs = new[] {R(58, 7, "junk", 25, -1)},
                Structures = new[] {S(11, 27, 32, 27, 30, 32, 13, 32)}
            },
            new Boat
            {
                Id = "vanilla/junk", Name = "Junk", Provider = "Vanilla", Size = "Medium",
                LengthM = 24,
                Hull = "junk",
                Rigs = new[] {R(44, 5, "junk", 25, -1), R(74, 9, "junk", 21, -1)},
                Structures = new[] {S(7, 22, 25, 22, 30, 29, 9, 29)}
            },
            new Boat
            {
                Id = "vanilla/jong", Name = "Jong", Provider = "Vanilla", Size = "Large",
                LengthM = 31.4, Hull = "jong",
                Rigs = new[] {R(32, 7, "junk", 20, -1), R(58, 2, "junk", 23, -1), R(81, 8, "junk", 18, -1)},
                Structures = new[] {S(6, 20, 25, 20, 30, 28, 8, 28)}
            },
            new Boat
            {
                Id = "vanilla/cog", Name = "Cog", Provider = "Vanilla", Size = "Small",
                LengthM = 14.6, Hull = "cog",
                Rigs = new[] {R(52, 5, "square", 28), R(53, 8, "staysail", 34, 1, 1, false)},
                Structures = new[] {S(7, 21, 24, 21, 29, 28, 8, 28)}
            },
            new Boat
            {
                Id = "vanilla/brig", Name = "Brig", Provider = "Vanilla", Size = "Medium",
                LengthM = 29.7, Hull = "brig",
                Rigs = new[] {R(40, 3, "square", 24, 1, 2), R(69, 5, "square", 22, 1, 2)},
                Structures = new[] {S(5, 23, 24, 23, 29, 30, 7, 30)},
                Bowsprit = true
            },
            new Boat
            {
                Id = "age-of-exploration/santa-maria", Name = "Santa Maria", Provider = "Age of Exploration", Size = "Medium",
                Hull = "santaMaria",
                Rigs = new[]
                {
                    R(28, 10, "lateen", 19, -1), R(53, 3, "square", 24, 1, 2), R(76, 7, "square", 19)
                },
                Structures = new[] {S(5, 14, 22, 14, 28, 26, 7, 26)},
                Bowsprit = true, SternFlag = true
            },
            new Boat
            {
                Id = "age-of-exploration/asturias", Name = "Asturias", Provider = "Age of Exploration", Size = "Large",
                Hull = "asturias",
                Rigs = new[]
                {
                    R(24, 9, "lateen", 17, -1), R(44, 3, "square", 20, 1, 2),
                    R(63, 2, "square", 22, 1, 2), R(81, 6, "square", 18, 1, 2)
                },
                Structures = new[] {S(3, 11, 20, 11, 27, 23, 5, 23)},
                Bowsprit = true, Gunports = 6, SternFlag = true
            },
            new Boat
            {
                Id = "age-of-exploration/cagafuego", Name = "Cagafuego", Provider = "Age of Exploration", Size = "Large",
                LengthM = 43.3,
                Hull = "cagafuego",
                Rigs = new[]
                {
                    R(18, 11, "lateen", 14, -1), R(34, 8, "lateen", 17, -1),
                    R(55, 2, "square", 22, 1, 2), R(76, 4, "square", 19, 1, 2),
                    R(86, 10, "staysail", 18, 1, 1, false)
                },
                Structures = new[]
                {
                    S(3, 10, 16, 10, 22, 18, 4, 18),
                    S(16, 16, 24, 16, 29, 24, 18, 24)
                },
                Bowsprit = true, Gunports = 8, SternFlag = true
            },
            new Boat
            {
                Id = "dinghies/cutter", Name = "Cutter", Provider = "Dinghies", Size = "Small",
                LengthM = 7.9,
                Hull = "cutter",
                Rigs =
                    new[] {R(54, 9, "gaff", 23, -1), R(55, 12, "staysail", 30, 1, 1, false)},
                Bowsprit = true
            },
            new Boat
            {
                Id = "happy-bay/boat", Name = "Happy Bay Boat", Provider = "Happy Bay Boat", Size = "Medium",
                LengthM = 18.6,
                Hull = "happyBay",
                Rigs = new[] {R(47, 5, "junk", 24, -1), R(71, 9, "junk", 19, -1), R(72, 11, "staysail", 22, 1, 1, false)},
                Structures = new[] {S(5, 18, 24, 18, 30, 23, 28, 29, 6, 29)},
                Bowsprit = true
            },
            new Boat
            {
                Id = "hms-leopard/leopard", Name = "HMS Leopard", Provider = "HMS Leopard", Size = "Large",
                LengthM = 53,
                Hull = "leopard",
                Rigs = new[] {R(30, 2, "square", 21, 1, 2), R(52, 1, "square", 24, 1, 2), R(74, 4, "square", 20, 1, 2)},
                Structures = new[] {S(3, 12, 20, 12, 28, 24, 5, 24)},
                Bowsprit = true, Gunports = 8, SternFlag = true
            },
            new Boat
            {
                Id = "old-chronian/gallus", Name = "Gallus", Provider = "Old Chronian", Size = "Small",
                LengthM = 13.6,
                Hull = "gallus",
                Rigs = new[] {R(56, 6, "gaff", 26, -1)},
                Structures = new[] {S(11, 25, 25, 25, 30, 33, 13, 33)},
                Bowsprit = true
            },
            new Boat
            {
                Id = "old-chronian/caelanor", Name = "Caelanor", Provider = "Old Chronian", Size = "Medium",
                LengthM = 21.6,
                Hull = "caelanor",
                Rigs = new[] {R(42, 7, "gaff", 22, -1), R(69, 5, "square", 22)},
                Structures = new[] {S(8, 20, 24, 20, 30, 29, 10, 29)},
                Bowsprit = true
            },
            new Boat
            {
                Id = "old-chronian/gloriana", Name = "Gloriana", Provider = "Old Chronian", Size = "Large",
                LengthM = 35.5,
                Hull = "gloriana",
                Rigs = new[] {R(29, 8, "lateen", 20, -1), R(52, 2, "square", 25, 1, 2), R(75, 5, "square", 20, 1, 2)},
                Structures = new[] {S(4, 14, 21, 14, 28, 26, 6, 26)},
                Bowsprit = true, SternFlag = true
            },
            new Boat
            {
                Id = "old-chronian/aelasyl", Name = "Aelasyl", Provider = "Old Chronian", Size = "Large",
                LengthM = 43.4,
                Hull = "aelasyl",
                Rigs =
                    new[]
                    {
                        R(29, 6, "lateen", 21, -1), R(53, 1, "square", 25, 1, 2),
                        R(77, 6, "lateen", 21, -1)
                    },
                Structures = new[] {S(4, 14, 21, 14, 28, 25, 6, 25)},
                Bowsprit = true, SternFlag = true
            },
            new Boat
            {
                Id = "paraw/paraw", Name = "Paraw", Provider = "Paraw", Size = "Small",
                LengthM = 14.4,
                Hull = "paraw",
                Rigs = new[] {R(50, 6, "crab", 28)},
                Outriggers = true
            },
            new Boat
            {
                Id = "san-juan/san-juan", Name = "San Juan", Provider = "San Juan", Size = "Medium",
                LengthM = 22,
                Hull = "sanJuan",
                Rigs = new[] {R(33, 6, "lateen", 24, -1), R(61, 8, "lateen", 22, -1), R(62, 11, "staysail", 29, 1, 1, false)},
                Structures = new[] {S(6, 19, 23, 19, 28, 28, 8, 28)},
                Bowsprit = true
            },
            new Boat
            {
                Id = "shattered-seas/shba", Name = "Sh'ba", Provider = "Shattered Seas", Size = "Medium",
                LengthM = 19.2,
                Hull = "shba",
                Rigs = new[] {R(44, 6, "gaff", 23, -1), R(72, 9, "lateen", 22, -1)},
                Structures = new[] {S(8, 24, 23, 24, 29, 31, 10, 31)},
                Bowsprit = true
            },
            new Boat
            {
                Id = "shattered-seas/clipper", Name = "Clipper", Provider = "Shattered Seas", Size = "Large",
                LengthM = 39.5,
                Hull = "clipper",
                Rigs = new[] {R(30, 3, "square", 22, 1, 2), R(52, 2, "square", 24, 1, 2), R(74, 5, "square", 20, 1, 2)},
                Structures = new[] {S(4, 21, 21, 21, 27, 30, 6, 30)},
                Bowsprit = true, SternFlag = true
            }
        };

        /// <summary>
        /// The params array is stored as it is, so a hull's Points is the same array that Shapes
        /// later hands to callers.
        /// </summary>
        private static HullShape H(float deckY, params float[] points)
        {
            return new HullShape {DeckY = deckY, Points = points};
        }

        /// <summary>
        /// The defaults give a single-tier, right-facing sail with a mast of size 24, so most
        /// catalog entries pass only a few arguments.
        /// </summary>
        private static Rig R(float x, float top, string type, float size = 24f,
            float direction = 1f, int tiers = 1, bool mast = true)
        {
            return new Rig {X = x, Top = top, Type = type, Size = size,
                Direction = direction, Tiers = tiers, Mast = mast};
        }

        /// <summary>
        /// Lets structure point lists be written inline as a params list.
        /// </summary>
        private static float[] S(params float[] points) { return points; }

        /// <summary>
        /// Linear scan with ordinal string equality; returns null for unknown ids, which Row skips.
        /// </summary>
        public static Boat Find(string id)
        {
            for (int i = 0; i < All.Length; i++)
                if (All[i].Id == id) return All[i];
            return null;
        }

        /// <summary>
        /// Returns "Vanilla" first, then every other provider once, sorted with a case-insensitive
        /// ordinal compare. With the current catalog that gives Vanilla, Age of Exploration,
        /// Dinghies, Happy Bay Boat, HMS Leopard, and so on. "Vanilla" is always included.
        /// </summary>
        public static List<string> Providers()
        {
            var providers = new List<string> { "Vanilla" };
            var mods = new List<string>();
            for (int i = 0; i < All.Length; i++)
            {
                var p = All[i].Provider;
                // Contains keeps duplicates out; it is a linear check, which is cheap for a
                // catalog this small.
                if (p != "Vanilla" && !mods.Contains(p)) mods.Add(p);
            }
            mods.Sort(StringComparer.OrdinalIgnoreCase);
            providers.AddRange(mods);
            return providers;
        }

        /// <summary>
        /// Raises length to the power 0.75 and normalises it between 7.9 m and 53 m, the shortest
        /// and longest lengths in the catalog. The weight is clamped to 0..1, so width runs from 20
        /// to 52 and height from 11 to 28. For the Dhow at 13.2 m the weight is about
        /// (6.93-4.71)/14.93=0.148, which gives width round(24.7)=25 and height round(13.5)=14.
        /// </summary>
        public static void MarkerSize(Boat boat, out float width,
            out float height)
        {
            // With no length set, Small counts as 12 m, Medium as 24 m and Large as 38 m, and any
            // other Size as 20 m. Medium Santa Maria comes out at weight 0.41, width 33 and height
            // 18.
            var metres = boat.LengthM > 0 ? boat.LengthM :
                boat.Size == "Small" ? 12 : boat.Size == "Large" ? 38 :
                boat.Size == "Medium" ? 24 : 20;
            // These two bounds fix the ends of the scale; a boat shorter than 7.9 m clamps to the
            // minimum marker and one longer than 53 m clamps to the maximum.
            var small = Math.Pow(7.9, 0.75);
            var range = Math.Pow(53, 0.75) - small;
            var ratio = Math.Pow(metres, 0.75);
            var weight = Math.Max(0, Math.Min(1, (ratio - small) / range));
            width = (float)Math.Round(20 + weight * 32);
            height = (float)Math.Round(11 + weight * 17);
        }

        /// <summary>
        /// Returns one marker rectangle per known boat id, in input order, with every marker
        /// sharing the same y. An empty or null id list returns an empty list; unknown ids are
        /// dropped and leave no gap.
        /// </summary>
        public static List<KeyValuePair<Boat, SheetRect>> Row(
            string[] boatIds, double x, double y, double islandHalfWidth, double zoom)
        {
            var items = new List<KeyValuePair<Boat, SheetRect>>();
            if (boatIds == null || boatIds.Length == 0) return items;
            var pixelsPerMile = zoom / SheetPerScreen;
            // Scale grows with the square root of pixels per mile and is clamped to 0.35..1.5
            // before being multiplied by SheetPerScreen. At 60 pixels per mile it is 0.52×1.692,
            // about 0.88.
            var scale = (float)Math.Max(0.35, Math.Min(1.5, 0.52 *
                Math.Sqrt(pixelsPerMile / 60.0))) * SheetPerScreen;
            // The row starts past the island's half width, with at least 18 used for tiny islands,
            // plus a fixed gap. With x=100 and a half width of 10 the first marker starts at
            // 124.77.
            var cursor = (float)(x + Math.Max(islandHalfWidth, 18.0) + 6.769230842590332);
            foreach (var boatId in boatIds)
            {
                var boat = Find(boatId);
                if (boat == null) continue;
                float width, height;
                MarkerSize(boat, out width, out height);
                width *= scale;
                height *= scale;
                items.Add(new KeyValuePair<Boat, SheetRect>(boat,
                    new SheetRect(cursor, (float)y - 10.153847f, width, height)));
                // Moving the cursor by the scaled width plus a fixed gap keeps markers from
                // overlapping, whatever their sizes.
                cursor += width + 5.0769234f;
            }
            return items;
        }

        /// <summary>
        /// Builds drawing data in outline coordinates. The outputs are the sail polygons, the hull
        /// outline, the open polylines for masts, battens, bowsprit, flag and outriggers, and the
        /// gun port points. When full is false the stern flag and gun ports are left out and square
        /// sail tiers sit closer together.
        /// </summary>
        public static void Shapes(Boat boat, bool full,
            out List<float[]> sails, out float[] hull,
            out List<float[]> lines, out List<float[]> ports)
        {
            var shape = Hulls[boat.Hull];
            var deck = shape.DeckY;
            sails = new List<float[]>();
            lines = new List<float[]>();
            foreach (var rig in boat.Rigs)
            {
                var sail = Sail(rig, deck);
                sails.Add(sail);
                // Junk sails from Sail have four corners: the luff runs from point 0 to point 1
                // and the leech from point 3 to point 2. Each batten joins the points a quarter, a
                // half and three quarters along those two edges.
                if (rig.Type == "junk")
                {
                    foreach (float t in new[] {.25f, .5f, .75f})
                        lines.Add(new[] {
                            sail[0] + (sail[2] - sail[0]) * t,
                            sail[1] + (sail[3] - sail[1]) * t,
                            sail[6] + (sail[4] - sail[6]) * t,
                            sail[7] + (sail[5] - sail[7]) * t
                        });
                }
                else if (rig.Type == "square")
                {
                    // A square sail spans y top+4 to top+13, which is 9 units. Each extra tier is
                    // a copy shifted by 9 per tier when compact, so the sails touch, or by 10 when
                    // full, which leaves a 1-unit gap. Tiers=1 adds nothing.
                    for (int tier = 1; tier < rig.Tiers; tier++)
                    {
                        // Cloned so that shifting the tier leaves the first sail polygon, already
                        // added to sails, unchanged.
                        var upper = (float[])sail.Clone();
                        for (int i = 1; i < upper.Length; i += 2)
                            upper[i] += (full ? 10 : 9) * tier;
                        sails.Add(upper);
                    }
                }
                // Lateen masts start 48% of the way from the sail top to the deck; for the Dhow
                // that is 7+25×0.48=19. Other masts start at Top. All masts end at the deck.
                if (rig.Mast) lines.Add(new[] {
                    rig.X, rig.Type == "lateen" ? rig.Top + (deck - rig.Top) * .48f : rig.Top,
                        rig.X, deck});
            }
            // Returns the same array that is stored in Hulls, so a caller that changes it changes
            // the outline for every later call.
            hull = shape.Points;
            // The bowsprit runs from x 86 on the deck to x 99, rising 8 units above the deck.
            if (boat.Bowsprit) lines.Add(new[] {86f, deck, 99f, deck - 8});
            // A staff rises from 5 above the deck to y 8, then a triangular pennant runs out to x
            // 23 and back to the staff at y 14.
            if (boat.SternFlag && full) lines.Add(
                new[] {13f, deck - 5, 13f, 8, 23f, 11, 13f, 14});
            ports = new List<float[]>();
            // Ports are spread evenly from x 23 to x 78 at y 32; with 8 ports the spacing is
            // 55/7≈7.86. Max(1, …) avoids dividing by zero when there is one port, and with zero
            // ports the list stays empty.
            if (full) for (int i = 0; i < boat.Gunports; i++)
                ports.Add(new[] {23 + i * (55f / Math.Max(1, boat.Gunports - 1)),
                    32f});
            if (boat.Outriggers)
            {
                // A straight beam line plus two closed-looking float outlines, one on each side of
                // the hull.
                lines.Add(new[] {17f, 40, 83, 42});
                lines.Add(new[] {27f, 36, 20, 44, 14, 45, 25, 43, 34, 36});
                lines.Add(new[] {69f, 36, 77, 44, 85, 45, 77, 42, 61, 36});
            }
        }

        /// <summary>
        /// Returns flat x,y corners: lateen, crab and staysail give triangles of 6 numbers, while
        /// gaff, junk and square give quadrilaterals of 8. The junk batten code in Shapes needs all
        /// 8.
        /// </summary>
        private static float[] Sail(Rig m, float deck)
        {
            var x = m.X;
            var top = m.Top;
            var s = m.Size;
            var d = m.Direction;
            switch (m.Type)
            {
                case "lateen":
                    // For the Dhow (x 52, size 32, d -1, deck 32) the corners are (31.2,7),
                    // (68,29) and (37.6,27).
                    return new[]
                    {
                        x + d * s * .65f, top, x - d * s * .5f, deck - 3,
                        x + d * s * .45f, deck - 5
                    };
                case "gaff":
                    return new[]
                    {
                        x, top + 5, x, deck - 2, x + d * s, deck - 4,
                        x + d * s * .85f, top + 1
                    };
                case "crab":
                    // Ignores Direction; the foot always reaches 0.8×Size toward the stern and
                    // 1×Size toward the bow.
                    return new[] {x, top + 2, x - s * .8f, deck - 3, x + s, deck - 5};
                case "junk":
                    return new[]
                    {
                        x, top + 2, x, deck - 2, x + d * s, deck - 5,
                        x + d * s * .85f, top + 5
                    };
                case "staysail":
                    return new[] {x, top + 3, x + d * s, deck - 2, x, deck - 4};
                default:
                    // Used for "square" and for any unrecognised type; the result is a symmetric
                    // trapezoid 1.1×Size wide at the top and 0.96×Size wide at the bottom, and it
                    // ignores Direction.
                    return new[]
                    {
                        x - s * .55f, top + 4, x + s * .55f, top + 4,
                        x + s * .48f, top + 13, x - s * .48f, top + 13
                    };
            }
        }
    }
}

/*
 * The island catalogue: every island the chart knows, with its id, name, region, the game's
 * island number, centre and outline. It is built inside Data, so it is complete whenever All is
 * first read. Outlines are rings in degrees around the centre: kind 0 land, 1 town, 2 rock, and a
 * ring that follows its outer ring in the same shape is a hole. Terra Incognita prefabs have no
 * place of their own; a root object in the world places them.
 */
using System;
using System.Collections.Generic;

namespace ChartroomAtSea
{
    internal static partial class IslandCatalog
    {
        static Island[] Data()
        {
            var islands = new List<Island>();
            // A ring of `sides` points at `radius` degrees, stretched `aspect` times along x.
            float[] Ring(double radius, int sides, double aspect = 1, double turn = 0)
            {
                var ring = new float[sides * 2];
                for (int i = 0; i < sides; i++)
                {
                    double a = turn + i * 2 * Math.PI / sides;
                    ring[2 * i] = (float)(Math.Cos(a) * radius * aspect);
                    ring[2 * i + 1] = (float)(Math.Sin(a) * radius);
                }
                return ring;
            }
            Shape Land(double radius, double aspect = 1) => new Shape(0, new[] { Ring(radius, 10, aspect) });
            Shape Town(double x, double y)
            {
                var square = Ring(0.05, 4, 1, Math.PI / 4);
                for (int i = 0; i < square.Length; i += 2) { square[i] += (float)x; square[i + 1] += (float)y; }
                return new Shape(1, new[] { square });
            }
            Shape Rock(double x, double y)
            {
                var rock = Ring(0.04, 5);
                for (int i = 0; i < rock.Length; i += 2) { rock[i] += (float)x; rock[i + 1] += (float)y; }
                return new Shape(2, new[] { rock });
            }
            void Add(string id, string name, string group, int number, double lon, double lat, bool secret = false,
                string layer = null, bool onMap = true, params Shape[] shapes)
            {
                islands.Add(new Island(id, name, group, secret, shapes)
                { Number = number, Lon = (float)lon, Lat = (float)lat, LayerKey = layer, OnMap = onMap });
            }

            Add("firefish/kicia_bay", "Kicia Bay", "Fire Fish Lagoon", 9, 4, 30, shapes: new[] { Land(0.35, 1.3), Town(0.1, 0.05) });
            Add("firefish/fire_fish_islands/north_cay", "North Cay", "Fire Fish Lagoon", 10, 5.2, 31.4,
                shapes: new[] { Land(0.15), Rock(0.25, 0.1) });
            Add("bay/happy_bay", "Happy Bay", "Fire Fish Lagoon", 11, 2.5, 28.6, shapes: new[] { Land(0.25), Town(0, -0.1) });
            Add("emerald/dragon_cliffs", "Dragon Cliffs", "Emerald Archipelago", 15, 20, 40, shapes: new[] { Land(0.4, 0.8), Town(-0.1, 0.1) });
            // An atoll: the lagoon is a hole in the land.
            Add("emerald/lagoon_atoll", "Lagoon Atoll", "Emerald Archipelago", 16, 22.5, 41.5,
                shapes: new[] { new Shape(0, new[] { Ring(0.3, 12), Ring(0.15, 12) }) });
            Add("alankh/gold_rock_city", "Gold Rock City", "Al'Ankh", 1, 10, 34, shapes: new[] { Land(0.45, 1.2), Town(0, 0), Rock(0.5, -0.2) });
            Add("alankh/oasis", "Oasis", "Al'Ankh", 2, 12.5, 32.5, shapes: new[] { Land(0.2) });
            Add("alankh/mirage_mountain", "Mirage Mountain", "Al'Ankh", 3, 8, 36.2, shapes: new[] { Land(0.3, 0.7) });
            Add("alankh/saffron", "Saffron", "Al'Ankh", 4, 13.4, 35.6, shapes: new[] { Land(0.22), Town(0.05, 0) });
            Add("alankh/eleann_island", "Eleann Island", "Al'Ankh", 5, 7, 32, shapes: new[] { Land(0.28, 1.5) });
            Add("aestrin/fort_aestrin", "Fort Aestrin", "Aestrin", 20, 23, 44, shapes: new[] { Land(0.5, 1.1), Town(0.1, 0.1) });
            Add("chronos/chronos", "Chronos", "Chronos", 25, 15, 27, shapes: new[] { Land(0.35), Town(0, 0.05) });
            Add("secret/hidden_reef", "Hidden Reef", "Al'Ankh", 30, 17, 30.5, secret: true, shapes: new[] { Land(0.12), Rock(0.15, 0.05) });
            Add("mod/bottleneck", "Bottleneck", "Bottleneck", 40, 24, 46.5, layer: "modBottleneck", shapes: new[] { Land(0.3, 0.5) });
            Add("mod/huelva", "Huelva", "Huelva", 41, 6, 40, layer: "modHuelva", shapes: new[] { Land(0.3), Town(0, 0) });
            Add("mod/tamarack", "Tamarack", "Tamarack", 42, 18, 46, layer: "modTamarack", shapes: new[] { Land(0.25, 1.4) });
            // Terra Incognita's pieces have no number or centre: the world's roots place them.
            Add("terra-incognita/SmallRock", "Small Rock", "Terra Incognita", 0, double.NaN, double.NaN, onMap: false,
                shapes: new[] { Land(0.1, 2), Rock(0.15, 0) });
            Add("terra-incognita/LargeIsland", "Large Island", "Terra Incognita", 0, double.NaN, double.NaN, onMap: false,
                shapes: new[] { Land(0.3, 1.6), Town(0.2, 0) });
            return islands.ToArray();
        }
    }
}

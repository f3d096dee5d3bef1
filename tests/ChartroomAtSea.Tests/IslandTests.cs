// The island catalogue on the chart: the Map menu drawing the world's islands, the island library,
// boats on a location, and the outline rules the drawing rests on.
using System;
using System.Linq;
using ChartroomAtSea;
using Xunit;
using static ChartroomAtSea.Tests.Game;

namespace ChartroomAtSea.Tests
{
    public class IslandTests
    {
        /// <summary>
        /// Touching Host starts the shared game before each test.
        /// </summary>
        public IslandTests() { _ = Host; }

        [Fact]
        public void MapMenuDrawsTheWorldsIslandsWhereTheyStand()
        {
            // The map menu is off by default. The finally turns it back off and moves the island
            // back, so later tests see the usual world.
            Host.Run("set Chart.Enable map menu true");
            try
            {
                var chart = OpenNewChart();
                Assert.False(Shows("layer:terraIncognita"));
                Act("menu:Map");
                Act("layer:vanillaMap");
                // The menu closes so that only the map's own names are read.
                Host.Key(UnityEngine.KeyCode.Escape);
                Assert.True(OnScreen("Gold Rock City"));
                Assert.False(OnScreen("Hidden Reef"));
                Assert.False(OnScreen("Huelva"));
                Act("menu:Map");
                Act("layer:secretIslands");
                Act("layer:modHuelva");
                Host.Key(UnityEngine.KeyCode.Escape);
                Assert.True(OnScreen("Hidden Reef"));
                Assert.True(OnScreen("Huelva"));
                // A world whose island stands elsewhere, and a Terra Incognita root.
                Host.Run("move 1 900 -450");
                Host.Run("terra terra incognita SmallRock island #3 171000 328500 90");
                // Islands reports each island where it stands in this world. Gold Rock City is
                // expected at 10.1, 33.95.
                var placed = ChartMap.Islands(chart);
                var city = placed.Single(p => p.Island.Id == "alankh/gold_rock_city");
                Assert.Equal(10.1, city.Lon, 4);
                Assert.Equal(33.95, city.Lat, 4);
                Act("menu:Map");
                Act("layer:terraIncognita");
                Host.Key(UnityEngine.KeyCode.Escape);
                var rock = ChartMap.Islands(chart).Single(p => p.Name == "Small Rock #3");
                Assert.Equal(19, rock.Lon, 4);
                Assert.Equal(36.5, rock.Lat, 4);
                var shape = IslandCatalog.Find("terra-incognita/SmallRock").Shapes[0].Rings[0];
                // The placed outline swaps and negates the catalogue's x,y pairs: placed x equals
                // catalogue y, and placed y equals minus catalogue x. That is a quarter turn of
                // the shape.
                Assert.Equal(shape[1], rock.Island.Shapes[0].Rings[0][0], 4);
                Assert.Equal(-shape[0], rock.Island.Shapes[0].Rings[0][1], 4);
                Assert.True(OnScreen("Small Rock #3"));
            }
            finally
            {
                Host.Run("move 1 -900 450");
                Host.Run("set Chart.Enable map menu false");
            }
        }

        [Fact]
        public void TheLibraryGivesALocationItsIslandAndName()
        {
            var chart = OpenNewChart();
            Act("tool:location");
            ClickMap(12, 34);
            // The Enter keeps the default name.
            Host.Type("\n");
            var place = chart.Features.Single();
            Act("library");
            Assert.True(Ui.LibraryOpen);
            Act("region");
            // Clicking region steps to Fire Fish Lagoon. Islands from other regions, such as the
            // Alankh oasis, are then not listed.
            Assert.Equal("Fire Fish Lagoon", Ui.LibraryRegion);
            Assert.False(Shows("island:alankh/oasis"));
            Act("island:firefish/kicia_bay");
            Assert.Equal("firefish/kicia_bay", place.IslandId);
            Assert.Equal("Kicia Bay", place.Name);
            // Picking an island sets both the island id and the name, and closes the library.
            Assert.False(Ui.LibraryOpen);
        }

        [Fact]
        public void BoatsAreMarkedOnALocationUpToTwelve()
        {
            var chart = OpenNewChart();
            var place = ChartJobTests.AddLocation(12, 34, "Anchorage");
            var boats = BoatCatalog.All.Select(b => b.Id).ToArray();
            // Boats 1 through 12 are set directly, so the location starts at the 12-boat limit.
            place.BoatIds = boats.Skip(1).Take(12).ToArray();
            Act("boats");
            Assert.True(Ui.BoatsOpen);
            Act("boat:" + boats[0]);
            // The count stays at 12 and a later click on boats[0] still adds it, so this first
            // click was refused rather than swapped in.
            Assert.Equal(12, place.BoatIds.Length);
            Act("boat:" + boats[1]);
            Act("boat:" + boats[0]);
            // Removing boats[1] makes room, so boats[0] now goes in and the count returns to 12.
            Assert.Equal(12, place.BoatIds.Length);
            Assert.Contains(boats[0], place.BoatIds);
            Assert.DoesNotContain(boats[1], place.BoatIds);
            // Marking boats also turns on the boats layer.
            Assert.True(chart.Layer("boats"));
        }

        /// <summary>
        /// Returns the triangle's area as half the absolute cross product of b−a and c−a. Vertex k
        /// is stored at r[2k] and r[2k+1].
        /// </summary>
        static double Area(float[] r, int a, int b, int c) =>
            Math.Abs((r[2 * b] - r[2 * a]) * (r[2 * c + 1] - r[2 * a + 1]) - (r[2 * c] - r[2 * a]) * (r[2 * b + 1] - r[2 * a + 1])) / 2;

        [Fact]
        public void TriangulationCoversAConcaveRingInEitherWindingAndEndsOnDegenerateRings()
        {
            // An L shape of area 3.
            float[] ring = { 0, 0, 2, 0, 2, 1, 1, 1, 1, 2, 0, 2 };
            // The same L traced the other way round.
            float[] reversed = { 0, 2, 1, 2, 1, 1, 2, 1, 2, 0, 0, 0 };
            foreach (var r in new[] { ring, reversed })
            {
                int[] t = Triangulator.Triangulate(r);
                // A ring of six vertices gives 6 − 2 = 4 triangles, which is 12 indices.
                Assert.Equal(3 * 4, t.Length);
                double sum = 0;
                for (int i = 0; i < t.Length; i += 3) sum += Area(r, t[i], t[i + 1], t[i + 2]);
                // The triangle areas add up to the L's area of 3 in both windings.
                Assert.Equal(3, sum, 6);
            }
            // Four points on one line still return 4 − 2 = 2 triangles. This shows the routine
            // ends instead of looping on a degenerate ring.
            Assert.Equal(3, Triangulator.Triangulate(new float[] { 0, 0, 1, 0, 2, 0, 3, 0 }).Length / 3 + 1);
            // Two points form no triangle.
            Assert.Empty(Triangulator.Triangulate(new float[] { 0, 0, 1, 1 }));
        }

        [Fact]
        public void AnOutlineWithAHoleDoesNotHoldItsLagoon()
        {
            var atoll = IslandCatalog.Find("emerald/lagoon_atoll");
            // The origin falls in the lagoon hole and counts as outside. The point at 0.2 is on
            // land, and the point at 0.4 is outside again.
            Assert.False(IslandCatalog.Contains(atoll, 0, 0));
            Assert.True(IslandCatalog.Contains(atoll, 0.2, 0));
            Assert.False(IslandCatalog.Contains(atoll, 0.4, 0));
        }
    }
}

// Charts saved with the game save and loaded back through the game's own save and load, and the
// save's error paths.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ChartroomAtSea;
using UnityEngine;
using Xunit;
using static ChartroomAtSea.Tests.Game;

namespace ChartroomAtSea.Tests
{
    public class SaveTests
    {
        /// <summary>
        /// Reads Host so the shared game host is in place before any test body saves or loads.
        /// </summary>
        public SaveTests() { _ = Host; }

        static string SaveFile => Path.Combine(Host.Folder, "save.json");

        /// <summary>
        /// Parses save.json and returns the string stored under modData at ChartStore.Key, or null
        /// when the save has no such key.
        /// </summary>
        static string SavedEntry()
        {
            using (var save = System.Text.Json.JsonDocument.Parse(File.ReadAllText(SaveFile)))
                return save.RootElement.GetProperty("modData").TryGetProperty(ChartStore.Key, out var entry) ? entry.GetString() : null;
        }

        /// <summary>
        /// Builds a voyage object in the shape the compare code reads: format, version 1, a name,
        /// and points along latitude 30, each one degree of longitude further east and 7 hours
        /// later than the last. Three points give lon 10, 11, 12 at t 24, 31, 38.
        /// </summary>
        internal static Dictionary<string, object> Voyage(string name, int points)
        {
            var list = new List<object>();
            for (int i = 0; i < points; i++)
                list.Add(new Dictionary<string, object> { ["lat"] = 30.0, ["lon"] = 10.0 + i, ["t"] = 24.0 + 7 * i });
            return new Dictionary<string, object> { ["format"] = "sailwind-voyage", ["version"] = 1, ["name"] = name, ["points"] = list };
        }

        [Fact]
        public void EveryKindOfItemComesBackFromTheGameSave()
        {
            Close();
            var item = (ChartParchment)Host.Buy();
            var chart = item.Chart;
            int id = item.ItemId;
            // The notes hold an escaped quote, a newline and non-ASCII letters, so the save has to
            // escape them and the load has to restore them.
            chart.AddLocation(12, 34).Notes = "Fresh \"water\"\nand ümlauts";
            chart.AddFeature(new ChartFeature { Name = "Rough area", RangeNm = 25 }, 13, 35);
            chart.AddFeature(new ChartFeature { Name = "Fog", Icon = "fog" }, 14, 35);
            chart.AddNote(11, 33).Color = "red";
            // One measure is kept and a second is left pending, and a route is saved before one
            // more point is added, so both kept and in-progress state must come back.
            chart.SetMeasure(10, 30, 12, 31);
            chart.KeepMeasure();
            chart.SetMeasure(10, 32, 11, 32);
            chart.AddRoutePoint(10, 30); chart.AddRoutePoint(11, 31);
            chart.SaveRoute("2026-12-18T10:00:00.000Z");
            chart.AddRoutePoint(12, 30);
            chart.AddWind(15, 35, 225);
            chart.AddSearch(new ChartSearch { Lat = 34, Lon = 12, Bearing = 45, DistanceNm = 90 });
            chart.AddDr(new ChartDr { Lat = 33, Lon = 13, Course = 90, SpeedKn = 5, Hours = 2, Percent = 10, FromLat = 33, FromLon = 12.9 });
            chart.Place(new ChartArt { Lon = 12, Lat = 36, Points = new List<double> { 0, 0, 0.5, 0.25 }, Style = "fine" });
            // The asset is a 4 by 2 texture encoded to PNG and then to Base64.
            chart.Place(new ChartArt { Lon = 13, Lat = 36, Asset = ArtAsset.Read("image-1", Convert.ToBase64String(ImageConversion.EncodeToPNG(new Texture2D(4, 2)))), Name = "Crest" });
            chart.AddManualTrackPoint(16, 36);
            chart.AddComparison(Voyage("Crossing", 3), "crossing");
            chart.Zoom = 42.5;
            // The item count taken before saving is compared with the count on the reloaded chart
            // found under the same item id.
            int items = chart.AllItems().Count();
            // The game save must carry exactly this string in modData, character for character.
            string before = Plugin.Store.Serialize();
            Host.Save();
            Assert.Equal(before, SavedEntry());
            Host.Load();
            // The same JSON, whatever order a stroke's keys come back in.
            Assert.True(System.Text.Json.Nodes.JsonNode.DeepEquals(System.Text.Json.Nodes.JsonNode.Parse(before),
                System.Text.Json.Nodes.JsonNode.Parse(Plugin.Store.Serialize())));
            // The reloaded chart is looked up by the item id captured before the save, so it must
            // keep that id.
            Assert.Equal(items, Plugin.Store.Get(id).AllItems().Count());
        }

        /// <summary>
        /// Three kinds of bad entry: a JSON array, an object with version 2, and text that is not
        /// JSON. The log must give each reason inside the shared message.
        /// </summary>
        [Theory]
        [InlineData("[1,2]", "not a JSON object")]
        [InlineData("{\"version\":2}", "unknown version 2")]
        [InlineData("{oops", "JSON")]
        public void AnUnreadableEntryIsReportedAndNeverOverwritten(string stored, string reason)
        {
            // Saving first makes sure save.json exists for StoreInSaveFile to edit.
            Host.Save();
            StoreInSaveFile(stored);
            string log = PluginTests.Logged(() => Host.Load());
            Assert.Contains("Charts in this save could not be read (", log);
            Assert.Contains(reason, log);
            // After the failed load, a new chart with a location is made and saved; the unreadable
            // entry must still sit in the save unchanged, so the store did not write over it.
            OpenNewChart();
            AddLocationHere();
            Host.Save();
            Assert.Equal(stored, SavedEntry());
            // A good entry makes the store writable again.
            StoreInSaveFile(null);
            Host.Load();
            Assert.True(Plugin.Store.Writable);
        }

        /// <summary>
        /// Rewrites save.json with the given string under modData at ChartStore.Key; a null entry
        /// is written as a JSON null.
        /// </summary>
        static void StoreInSaveFile(string entry)
        {
            var save = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(SaveFile));
            save["modData"][ChartStore.Key] = entry;
            File.WriteAllText(SaveFile, save.ToJsonString());
        }

        static void AddLocationHere() => ChartJobTests.AddLocation(12, 34, "Kept out");

        /// <summary>
        /// The mark is placed by clicking the map in voyage-mark mode; it starts unlocked and must
        /// still be unlocked on the chart restored from the save.
        /// </summary>
        [Fact]
        public void AMarkPlacedOnTheTrackStaysUnlockedAfterASave()
        {
            var chart = OpenNewChart();
            Act("menu:Voyage");
            Act("voyage-mark");
            ClickMap(14, 34);
            var mark = chart.Track.Single();
            Assert.False(mark.Locked);
            Close();
            Host.Save();
            Host.Load();
            // After Load, Host.Item is read again as the parchment, and its ItemId finds the
            // restored chart in the store.
            var restored = (ChartParchment)Host.Item;
            Assert.False(Plugin.Store.Get(restored.ItemId).Track.Single().Locked);
        }

        [Fact]
        public void RecorderKeysFromAKeysRecordAreSaved()
        {
            var chart = OpenNewChart();
            // The log holds only a keys record; one PollNow reads it into the chart's
            // RecorderKeys, which must survive a save and a load.
            VoyageTests.WriteLog("{\"type\":\"keys\",\"keys\":{\"record\":\"F8\",\"marker\":\"F9\"}}\n");
            Assert.True(VoyageFollower.PollNow(chart, out _));
            Close();
            Host.Save();
            Host.Load();
            var loaded = Plugin.Store.Get(((ChartParchment)Host.Item).ItemId);
            Assert.Equal("F8", loaded.RecorderKeys["record"]);
            Assert.Equal("F9", loaded.RecorderKeys["marker"]);
        }
    }
}

// Following the Voyage Recorder's log live, and comparing saved voyages.
using System;
using System.IO;
using System.Linq;
using ChartroomAtSea;
using UnityEngine;
using Xunit;
using static ChartroomAtSea.Tests.Game;

namespace ChartroomAtSea.Tests
{
    public class VoyageTests
    {
        public VoyageTests() { _ = Host; }

        /// <summary>
        /// Counts the logs written in this run; each new file takes the next number and a write
        /// time that many minutes ahead of now, so the latest log is also the newest on disk.
        /// </summary>
        static int logs;

        /// <summary>Writes a new recorder log, newer than any before it.</summary>
        internal static string WriteLog(string text)
        {
            // The counter goes up before it is used, so the first log is voyage-1.jsonl.
            string path = Path.Combine(Config, "VoyageRecorder", "voyage-" + ++logs + ".jsonl");
            File.WriteAllText(path, text);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(logs));
            return path;
        }

        static void Append(string path, string text)
        {
            File.AppendAllText(path, text);
            // The write time is moved to the current count's offset again, so an appended log
            // stays at least as new as the last one written.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(logs));
        }

        /// <summary>
        /// The log begins with a byte order mark, then a session record, two positions, a quadrant
        /// fix, a port arrival and departure, a note, a mission and a landfall.
        /// </summary>
        const string Log =
            "\uFEFF{\"type\":\"session\",\"game\":\"g1\",\"world\":{\"kind\":\"vanilla\"}}\n" +
            "{\"type\":\"position\",\"day\":1,\"hour\":8,\"lat\":34,\"lon\":12,\"windFrom\":90,\"knots\":5}\n" +
            "{\"type\":\"position\",\"day\":1,\"hour\":9,\"lat\":34.1,\"lon\":12.2}\n" +
            "{\"type\":\"fix\",\"day\":1,\"hour\":9.5,\"tool\":\"quadrant\",\"lat\":34.2,\"error\":2}\n" +
            "{\"type\":\"port\",\"day\":1,\"hour\":10,\"port\":\"Gold Rock City\",\"island\":1,\"lat\":34,\"lon\":10}\n" +
            "{\"type\":\"depart\",\"day\":1,\"hour\":12,\"port\":\"Gold Rock City\",\"island\":1}\n" +
            "{\"type\":\"note\",\"id\":\"n1\",\"day\":1,\"hour\":12.5,\"lat\":34,\"lon\":12,\"text\":\"Reef to port\"}\n" +
            "{\"type\":\"mission\",\"origin\":\"Gold Rock City\",\"destination\":\"Saffron\",\"destinationIsland\":4,\"originLat\":34,\"originLon\":10,\"heading\":120,\"points\":16,\"miles\":50}\n" +
            "{\"type\":\"landfall\",\"day\":1,\"hour\":13,\"lat\":32.5,\"lon\":12.5,\"islandLat\":32.5,\"islandLon\":12.5,\"source\":\"vanilla\",\"islandId\":\"alankh/oasis\",\"name\":\"Oasis\"}\n";

        [Fact]
        public void FollowingTheRecorderImportsTheLogAndThenOnlyWhatItAdds()
        {
            var chart = OpenNewChart();
            string path = WriteLog(Log);
            Act("menu:Voyage");
            Act("voyage-follow");
            // Importing the whole log gives two track points, one fix, two visits, one note, and
            // at least one feature and one search.
            Assert.True(chart.FollowLive);
            Assert.Equal(2, chart.Track.Count);
            Assert.Single(chart.NavigatorFixes);
            Assert.Equal(2, chart.Visits.Count);
            Assert.Single(chart.Notes);
            Assert.NotEmpty(chart.Features);
            Assert.NotEmpty(chart.Searches);
            // Later lines arrive with the next poll; a half-written one waits until it is whole.
            Append(path, "{\"type\":\"position\",\"day\":1,\"hour\":14,\"lat\":33,\"lon\":13}\n{\"type\":\"position\",\"day\":1,\"ho");
            // The test expects a poll to run within this wait, adding only the whole line and
            // taking the track to 3.
            Host.Wait(3.5f);
            Assert.Equal(3, chart.Track.Count);
            Append(path, "ur\":15,\"lat\":33,\"lon\":14}\n");
            Host.Wait(3.5f);
            // Longitudes rounded to one decimal: 12 and 12.2 from the import, then 13 and 14 from
            // the appended lines, with the split line counted once.
            Assert.Equal(new[] { 12, 12.2, 13, 14 }, chart.Track.Select(p => Math.Round(p.Lon, 1)));
            // Acting on voyage-follow again turns following off.
            Act("voyage-follow");
            Assert.False(chart.FollowLive);
        }

        [Fact]
        public void ALogThatGotShorterOrANewerLogIsReadFromItsStart()
        {
            // A bare ChartData is polled directly, without the chart sheet open.
            var chart = new ChartData();
            string path = WriteLog("{\"type\":\"position\",\"day\":1,\"hour\":1,\"lat\":30,\"lon\":10}\n{\"type\":\"position\",\"day\":1,\"hour\":2,\"lat\":30,\"lon\":11}\n");
            VoyageFollower.PollNow(chart, out string message);
            Assert.Equal("Following " + Path.GetFileName(path) + ": 2 new positions.", message);
            // Emptying the file and appending one line makes it shorter than what was already
            // read, so it is read from its start and adds lon 12 without bringing back 10 and 11.
            File.WriteAllText(path, "");
            Append(path, "{\"type\":\"position\",\"day\":1,\"hour\":3,\"lat\":30,\"lon\":12}\n");
            Assert.True(VoyageFollower.PollNow(chart, out _));
            // WriteLog gives this file a later write time, so the follower moves to it and reads
            // it from the start, adding 13.
            WriteLog("{\"type\":\"position\",\"day\":1,\"hour\":4,\"lat\":30,\"lon\":13}\n");
            Assert.True(VoyageFollower.PollNow(chart, out _));
            Assert.Equal(new double[] { 10, 11, 12, 13 }, chart.Track.Select(p => p.Lon));
        }

        [Fact]
        public void ComparingListsTheVoyagesAddsOneAndSaysWhyAnotherIsRefused()
        {
            var chart = OpenNewChart();
            string folder = Path.Combine(Config, "ChartroomAtSea", "Voyages");
            // Clearing the folder leaves the list with exactly the two files written below.
            foreach (var old in Directory.GetFiles(folder)) File.Delete(old);
            File.WriteAllText(Path.Combine(folder, "crossing.voyage.json"), SimpleJson.Stringify(SaveTests.Voyage(null, 3)));
            File.WriteAllText(Path.Combine(folder, "broken.voyage.json"), "{\"format\":\"other\"}");
            Act("menu:Voyage");
            Act("voyage-compare");
            // The list is sorted by name, so broken comes before crossing and becomes index 0,
            // with crossing at 1.
            Assert.Equal(new[] { "broken.voyage.json", "crossing.voyage.json" }, Ui.VoyageFiles.Select(Path.GetFileName));
            Act("compare-add:1");
            var added = chart.Comparisons.Single();
            // The voyage has no name, and the message shows crossing, the file name without its
            // suffix; the 14 hours are the last t minus the first, 38 − 24.
            Assert.Equal("crossing · 280 nm · " + SheetLayout.FormatDuration(14), Ui.CompareMessage);
            Act("compare-add:0");
            // The file with the wrong format is refused with a message, and nothing more is added.
            Assert.Equal("Not a Sailwind voyage file.", Ui.CompareMessage);
            Act("compare-align");
            // Scrubbing 6 and then 1 leaves 7 elapsed hours, so scrubs add up rather than replace
            // each other. At 7 hours after the start, t 24, the voyage is at its second point, t
            // 31, lon 11.
            Act("compare-scrub:6");
            Act("compare-scrub:1");
            Assert.Equal(7, Ui.CompareElapsed);
            Assert.Equal(11, ChartVoyage.PositionAtElapsed(added.Points, added.Start, Ui.CompareElapsed).Value.Lon, 3);
            // Toggling hides the comparison without removing it; removing it then empties the
            // list.
            Act("compare-toggle:" + added.Id);
            Assert.False(added.Shown);
            Act("compare-remove:" + added.Id);
            Assert.Empty(chart.Comparisons);
        }

        [Fact]
        public void TheWheelScrollsTheVoyageList()
        {
            var chart = OpenNewChart();
            string folder = Path.Combine(Config, "ChartroomAtSea", "Voyages");
            // Thirty files with zero-padded names, so name order matches number order and the last
            // one sits far below the visible rows.
            for (int i = 0; i < 30; i++) File.WriteAllText(Path.Combine(folder, "trip" + i.ToString("00") + ".voyage.json"), "{}");
            Act("menu:Voyage");
            Act("voyage-compare");
            // Before scrolling, the last file's add button is not shown.
            Assert.False(Shows("compare-add:" + (Ui.VoyageFiles.Length - 1)));
            // The mouse is placed at the centre of the library box, converted from sheet to screen
            // coordinates, so the wheel acts on the list. Fifteen notches down push CompareScroll
            // above zero and bring the last entry into view.
            var box = SheetLayout.LibraryBox(chart);
            var at = Host.SheetToScreen(box.CenterX, box.CenterY);
            Host.Mouse(at.x, at.y);
            for (int i = 0; i < 15; i++) Host.Wheel(-1);
            Assert.True(Ui.CompareScroll > 0);
            Assert.True(Shows("compare-add:" + (Ui.VoyageFiles.Length - 1)));
        }
    }
}

// The chart's own jobs, each through the player's input on an open chart: view, selection,
// locking, undo, fields and every placing tool.
using System;
using System.Linq;
using ChartroomAtSea;
using UnityEngine;
using Xunit;
using static ChartroomAtSea.Tests.Game;

namespace ChartroomAtSea.Tests
{
    /// <summary>
    /// Each test buys a fresh chart through OpenNewChart and drives it only with simulated mouse
    /// and key input. It then checks the chart data and the UI state that the input leaves behind.
    /// All tests share one game host, which is why the assembly turns off test parallelism.
    /// </summary>
    public class ChartJobTests
    {
        /// <summary>
        /// Reading Host starts the shared game session on first use. The result is discarded
        /// because only that lazy start is wanted before any test body runs.
        /// </summary>
        public ChartJobTests() { _ = Host; }

        /// <summary>
        /// Selects the location tool, clicks the map at the given point and types the name followed
        /// by Enter to commit it. It returns the chart's last feature, which is taken to be the one
        /// just placed. IslandTests reuses it.
        /// </summary>
        internal static ChartFeature AddLocation(double lon, double lat, string name)
        {
            Act("tool:location");
            ClickMap(lon, lat);
            // The new location's name field takes the typing at once.
            Host.Type(name + "\n");
            return Chart.Features.Last();
        }

        /// <summary>
        /// Holds a modifier down while the action runs. The finally releases it even when an
        /// assertion inside throws, so later steps never start with the key still held. It then
        /// runs one more frame after the release.
        /// </summary>
        static void WithKey(KeyCode key, Action action)
        {
            Input.Press(key);
            try { action(); }
            finally { Input.Release(key); Host.Frames(1); }
        }

        [Fact]
        public void WheelZoomsMiddleDragPansFitFramesAndPanelsToggle()
        {
            var chart = OpenNewChart();
            var centre = SheetAt(15, 36);
            var screen = Host.SheetToScreen(centre.x, centre.y);
            Host.Mouse(screen.x, screen.y);
            // One wheel notch over the point 15,36 brings the zoom to 36.
            Host.Wheel(1);
            Assert.Equal(36.0, chart.Zoom, 3);
            double lon = chart.ViewLon;
            // Button 2 is the middle button. At zoom 36, a 72-unit drag is read as 72 / 36 = 2
            // degrees, and the view longitude drops by 2 as the sheet follows the pointer east.
            DragSheet(centre.x, centre.y, centre.x + 72, centre.y, 2);
            Assert.Equal(lon - 2, chart.ViewLon, 1);
            AddLocation(22, 40, "Far");
            Act("menu:View");
            // With the single location "Far" at 22,40, Fit centres the view exactly on it.
            Act("fit");
            Assert.Equal(22, chart.ViewLon, 3);
            Assert.Equal(40, chart.ViewLat, 3);
            // One click on each toggle closes both side panels, so both start open on a new chart.
            Act("toggle-left");
            Act("toggle-right");
            Assert.False(chart.LeftOpen);
            Assert.False(chart.RightOpen);
        }

        [Fact]
        public void ClicksSelectShiftAddsMarqueeGathersAndDragMoves()
        {
            var chart = OpenNewChart();
            var a = AddLocation(12, 36, "A");
            var b = AddLocation(16, 38, "B");
            ClickMap(12, 36);
            Assert.Equal(new[] { a.Id }, chart.Selection);
            // Shift+click adds B after A, and the selection keeps click order.
            WithKey(KeyCode.LeftShift, () => ClickMap(16, 38));
            Assert.Equal(new[] { a.Id, b.Id }, chart.Selection);
            // A click on empty sea at 20,30 clears the selection.
            ClickMap(20, 30);
            Assert.Empty(chart.Selection);
            // A shift-drag from 10,40 to 18,34 draws a marquee box that holds both locations.
            WithKey(KeyCode.LeftShift, () => DragMap(10, 40, 18, 34));
            Assert.Equal(2, chart.Selection.Count);
            ClickMap(20, 30);
            // The selection is cleared first. The drag then starts on A and moves it one degree
            // east and one south, to 13,35.
            DragMap(12, 36, 13, 35);
            Assert.Equal(13, a.Lon, 1);
            Assert.Equal(35, a.Lat, 1);
            // Two items in one spot: a second click picks the one beneath.
            var c = AddLocation(16, 38, "C");
            ClickMap(16, 38);
            string first = chart.PrimaryId;
            // A second click on the same spot passes to the other item stacked there, so the
            // primary id changes.
            ClickMap(16, 38);
            Assert.NotEqual(first, chart.PrimaryId);
            Assert.Contains(chart.PrimaryId, new[] { b.Id, c.Id });
            // The items list selects too.
            Act("item:" + a.Id);
            Assert.Equal(a.Id, chart.PrimaryId);
        }

        [Fact]
        public void LockedItemsStayPutUntilUnlockedAndDeleteRemoves()
        {
            var chart = OpenNewChart();
            var a = AddLocation(12, 36, "A");
            ClickMap(12, 36);
            Act("menu:Edit");
            Act("lock");
            Assert.True(a.Locked);
            // While the item is locked, no delete element is shown.
            Assert.False(Shows("delete"));
            // Dragging a locked item leaves its longitude at 12.
            DragMap(12, 36, 14, 34);
            Assert.Equal(12, a.Lon, 3);
            Act("unlock");
            Assert.False(a.Locked);
            Act("delete");
            Assert.DoesNotContain(a, chart.Features);
        }

        [Fact]
        public void CtrlZUndoesAndCtrlShiftZOrCtrlYRedo()
        {
            var chart = OpenNewChart();
            AddLocation(12, 36, "A");
            // The name typed in is a step of its own.
            WithKey(KeyCode.LeftControl, () => Host.Key(KeyCode.Z));
            // Placing the location and typing its name are separate undo steps. The first Ctrl+Z
            // therefore brings back the default name "New location", and the second removes the
            // location.
            Assert.Equal("New location", chart.Features.Single().Name);
            WithKey(KeyCode.LeftControl, () => Host.Key(KeyCode.Z));
            Assert.Empty(chart.Features);
            // Two presses of Ctrl+Shift+Z redo both steps, bringing back the location named "A".
            WithKey(KeyCode.LeftControl, () => WithKey(KeyCode.LeftShift, () => { Host.Key(KeyCode.Z); Host.Key(KeyCode.Z); }));
            Assert.Equal("A", chart.Features.Single().Name);
            // Ctrl+Z followed by Ctrl+Y ends where it started, so Ctrl+Y redoes too.
            WithKey(KeyCode.LeftControl, () => { Host.Key(KeyCode.Z); Host.Key(KeyCode.Y); });
            Assert.Equal("A", chart.Features.Single().Name);
        }

        [Fact]
        public void FieldsCommitOnEnterAndBadNumbersKeepTheOldValue()
        {
            var chart = OpenNewChart();
            // The backspace removes the stray x before Enter commits, which leaves "Harbour".
            var a = AddLocation(12, 36, "Harbourx\b");
            Assert.Equal("Harbour", a.Name);
            // "north" is not a number, so the latitude stays at 36.
            Fill("lat", "north");
            Assert.Equal(36, a.Lat, 1);
            // Fill first erases the old text with one backspace per character, then types the new
            // value.
            Fill("lat", "40");
            Assert.Equal(40, a.Lat, 6);
        }

        [Fact]
        public void LocationsComeFromTheToolAndADoubleClick()
        {
            var chart = OpenNewChart();
            var a = AddLocation(12, 36, "Cove");
            Assert.Equal("Cove", a.Name);
            // Once a location is placed and named, the tool falls back to select.
            Assert.Equal("select", Ui.Tool);
            Act("dropdown:type");
            Act("set-type:area");
            // Switching the type to area gives the location a 10 nm range.
            Assert.Equal(10, a.RangeNm);
            ClickMap(18, 32);
            // Two back-to-back clicks on one empty spot with the select tool count as a double
            // click. They add a location with the default name at that point.
            ClickMap(18, 32);
            Assert.Equal(2, chart.Features.Count);
            Assert.Equal("New location", chart.Features.Last().Name);
            Assert.Equal(18, chart.Features.Last().Lon, 1);
        }

        [Fact]
        public void EncountersCarryAnIconThatCanBeChanged()
        {
            var chart = OpenNewChart();
            Act("tool:encounter");
            ClickMap(14, 34);
            var encounter = chart.Features.Single();
            Assert.True(encounter.IsEncounter);
            Assert.Equal("whales", encounter.Icon);
            // A new encounter starts with the whales icon and opens its own note.
            Assert.Equal(encounter.Id, Ui.OpenNote);
            ClickMap(20, 30);
            // The click on empty sea deselects the encounter. The click back on it selects it
            // again, so its icon dropdown is shown.
            ClickMap(14, 34);
            Act("dropdown:icon");
            Act("set-icon:fog");
            Assert.Equal("fog", encounter.Icon);
            // Changing the icon also renames the encounter to the icon's label.
            Assert.Equal(ChartIcons.Label("fog"), encounter.Name);
        }

        [Fact]
        public void NotesTakeATitleTextAndColour()
        {
            var chart = OpenNewChart();
            Act("tool:note");
            ClickMap(14, 34);
            var note = chart.Notes.Single();
            Assert.Equal(note.Id, Ui.OpenNote);
            Fill("note-title", "Shoals");
            Act("field:note-text");
            // In the note text the Enter stays in the text as a newline instead of committing.
            // Escape is pressed afterwards to leave the field.
            Host.Type("Keep west\n");
            Host.Key(KeyCode.Escape);
            Act("dropdown:popout-color");
            Act("set-color:green");
            Assert.Equal("Shoals", note.Name);
            Assert.Equal("Keep west\n", note.Text);
            Assert.Equal("green", note.Color);
        }

        [Fact]
        public void MeasureShowsDistanceAndKeepsAChartLine()
        {
            var chart = OpenNewChart();
            Act("tool:measure");
            DragMap(12, 36, 12, 38);
            Assert.NotNull(chart.Measure);
            // The chart counts 140 nm to a degree.
            Assert.Equal(280, ChartGeometry.DistanceNm(new GeoPoint(chart.Measure.Lat, chart.Measure.Lon),
                new GeoPoint(chart.Measure.EndLat, chart.Measure.EndLon)), 0);
            // The same 280 nm figure is drawn on screen while measuring.
            Assert.True(OnScreen("280"));
            // Keeping the measure turns it into a chart line that ends where the drag ended, at
            // latitude 38.
            Act("keep-measure");
            var line = chart.Lines.Single();
            Assert.Equal(38, line.EndLat, 1);
            // Right click measures as well, by default.
            DragMap(16, 30, 18, 30, 1);
            Assert.Equal(18, chart.Measure.EndLon, 1);
        }

        [Fact]
        public void RoutesArePlottedSavedAndCleared()
        {
            var chart = OpenNewChart();
            Act("tool:route");
            ClickMap(10, 30);
            ClickMap(12, 32);
            ClickMap(14, 32);
            // Each click with the route tool adds one point, giving three.
            Assert.Equal(3, chart.Route.Count);
            // Saving moves the route into the saved routes as "Route 1" with all three points, and
            // empties the route in progress.
            Act("save-route");
            var saved = chart.SavedRoutes.Single();
            Assert.Equal("Route 1", saved.Name);
            Assert.Equal(3, saved.Points.Count);
            Assert.Empty(chart.Route);
            Act("tool:route");
            ClickMap(16, 30);
            // Clear drops a route in progress, here one holding a single point.
            Act("clear-route");
            Assert.Empty(chart.Route);
        }

        [Fact]
        public void RoughAreaTakesTheDraggedRadius()
        {
            var chart = OpenNewChart();
            Act("tool:area");
            // A drag one degree north from the centre sets the radius to one degree, which is 140
            // nm at the chart's scale.
            DragMap(14, 34, 14, 35);
            var area = chart.Features.Single();
            Assert.True(area.IsArea);
            Assert.Equal("Rough area", area.Name);
            Assert.Equal(140, area.RangeNm, 0);
        }

        [Fact]
        public void SearchAreaRunsFromThePortItWasDraggedFrom()
        {
            var chart = OpenNewChart();
            var port = AddLocation(12, 34, "Port");
            Act("tool:search");
            // The drag starts on the port, so the search is anchored to it. One degree east and
            // one degree north gives a bearing of 45 degrees. The diagonal is longer than the 140
            // nm of a single degree, and the tolerance starts at 10 percent.
            DragMap(12, 34, 13, 35);
            var search = chart.Searches.Single();
            Assert.Equal(port.Id, search.AnchorId);
            Assert.Equal(45, search.Bearing, 3);
            Assert.True(search.DistanceNm > 140);
            Assert.Equal(10.0, search.TolerancePct, 3);
        }

        [Fact]
        public void WindPointsWhereItWasDragged()
        {
            var chart = OpenNewChart();
            Act("tool:wind");
            // A drag due east gives a bearing of 90, and the tool falls back to select.
            DragMap(14, 34, 16, 34);
            var wind = chart.Winds.Single();
            Assert.Equal(90, wind.Bearing, 0);
            Assert.Equal("select", Ui.Tool);
        }

        [Fact]
        public void DeadReckoningPlotsFromThePickedStartOrSaysWhatIsMissing()
        {
            var chart = OpenNewChart();
            Act("tool:dr");
            // Plotting before a start point is picked only sets a message.
            Act("dr-plot");
            Assert.Equal("First, click the chart where you are.", Ui.DrMessage);
            ClickMap(14, 34);
            // "Nx" is not accepted as a course.
            Fill("dr-course", "Nx");
            Act("dr-plot");
            Assert.StartsWith("Course must be", Ui.DrMessage);
            Fill("dr-course", "E");
            Fill("dr-speed", "6");
            // "2:30" is read as 2.5 hours.
            Fill("dr-hours", "2:30");
            Fill("dr-day", "12");
            // A time of ":" alone counts as missing.
            Fill("dr-time", ":");
            Act("dr-plot");
            Assert.StartsWith("Enter both day and time", Ui.DrMessage);
            Fill("dr-time", "14:30");
            Act("dr-plot");
            var position = chart.DrPositions.Single();
            Assert.Equal(34, position.Lat, 2);
            // East at 6 knots for 2.5 hours is 15 nm. At 140 nm per degree that is 15 / 140 of a
            // degree of longitude, with the latitude unchanged.
            Assert.Equal(14 + 15 / 140.0, position.Lon, 3);
            // The time is counted in hours from the day: 12 × 24 + 14.5 start + 2.5 elapsed = 305.
            Assert.Equal(12 * 24 + 14.5 + 2.5, position.T);
        }

        [Fact]
        public void DrawingLeavesAStrokeFavouritesReachTheConfigAndTheEraserRemovesIt()
        {
            var chart = OpenNewChart();
            Act("tool:draw");
            DragMap(12, 34, 16, 36);
            var stroke = chart.Art.Single();
            Assert.True(stroke.IsStroke);
            // The drag leaves a stroke with several sampled points, at least four.
            Assert.True(stroke.Points.Count >= 4);
            // Clicking a favourite toggles it. The first click stores "fine" in the setting and in
            // the config file, and the second click clears it.
            Act("favourite:fine");
            Assert.Equal("fine", Plugin.FavouriteBrushes.Value);
            Assert.Contains("Favourite brushes = fine", System.IO.File.ReadAllText(Plugin.FavouriteBrushes.ConfigFile.ConfigFilePath));
            Act("favourite:fine");
            Assert.Equal("", Plugin.FavouriteBrushes.Value);
            Act("art:erase");
            // One eraser click on the stroke's start removes the whole stroke.
            ClickMap(12, 34);
            Assert.Empty(chart.Art);
        }

        [Fact]
        public void ItemsListFiltersBySearch()
        {
            var chart = OpenNewChart();
            var a = AddLocation(12, 36, "Alpha");
            var b = AddLocation(16, 38, "Beta");
            // The search filters as it is typed, also when Enter comes in the same frame.
            Act("field:items-search");
            // The Enter arrives in the same frame as the typed text, yet the filter still holds
            // "alp". That shows only Alpha.
            Host.Type("alp\n");
            Assert.True(Shows("item:" + a.Id));
            Assert.False(Shows("item:" + b.Id));
            Fill("items-search", "");
            Assert.True(Shows("item:" + b.Id));
            // The artwork filter hides locations even with the search empty.
            Act("items-filter:artwork");
            Assert.False(Shows("item:" + a.Id));
        }
    }
}

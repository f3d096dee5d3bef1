// The rules the jobs rest on: reading bearings and durations, dead reckoning, the undo history
// and a stored chart that holds values JSON cannot.
using System;
using ChartroomAtSea;
using Xunit;

namespace ChartroomAtSea.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// The cases cover a lowercase compass point, a by-point, a decimal comma with a degree
        /// sign and a T suffix, and 360, which comes back as 0; each bearing must match to six
        /// decimal places.
        /// </summary>
        [Theory]
        [InlineData("ne", 45)]
        [InlineData("NbE", 11.25)]
        [InlineData("117,5°T", 117.5)]
        [InlineData("360", 0)]
        public void BearingsReadAsCompassPointsOrDegrees(string text, double expected)
        {
            Assert.True(ChartGeometry.TryParseBearing(text, out double bearing));
            Assert.Equal(expected, bearing, 6);
        }

        /// <summary>
        /// A negative value, a value past 360 and text that is neither a number nor a compass point
        /// all make TryParseBearing return false.
        /// </summary>
        [Theory]
        [InlineData("-5")]
        [InlineData("361")]
        [InlineData("north-ish")]
        public void BearingsOutsideACircleAreRefused(string text)
        {
            Assert.False(ChartGeometry.TryParseBearing(text, out _));
        }

        [Fact]
        public void DurationsReadAsHoursOrHoursAndMinutesAndMustBePositive()
        {
            // "2:30" is read as hours and minutes, 2 + 30/60 = 2.5, while a plain decimal is taken
            // as hours; a zero duration and unreadable text are both refused.
            Assert.True(ChartGeometry.TryParseHours("2:30", out double hours));
            Assert.Equal(2.5, hours);
            Assert.True(ChartGeometry.TryParseHours("1.25", out hours));
            Assert.Equal(1.25, hours);
            Assert.False(ChartGeometry.TryParseHours("0:00", out _));
            Assert.False(ChartGeometry.TryParseHours("soon", out _));
        }

        [Fact]
        public void DeadReckoningWrapsLongitudeAndGrowsItsUncertaintyWithDistance()
        {
            // Course 90 at 7 knots for 10 hours gives 70 nm through the out parameter; heading due
            // east keeps latitude at 10, and the longitude past 180 is expected on the wrapped
            // side at -180.
            var point = ChartGeometry.DeadReckon(new GeoPoint(10, 179.5), 90, 7, 10, out double nm);
            Assert.Equal(70, nm);
            Assert.Equal(-180, point.Lon, 6);
            Assert.Equal(10, point.Lat, 6);
            Assert.Equal(5, ChartGeometry.DrSigma(2, 5, 60), 6);
        }

        [Fact]
        public void UndoKeepsTenStepsAndANewChangeDropsTheRedos()
        {
            var chart = new ChartData();
            // Eleven additions with only ten undo steps kept: Undo stops after ten and leaves the
            // first location as the only feature.
            for (int i = 0; i < 11; i++) chart.AddLocation(i, 30);
            int undone = 0;
            while (chart.Undo()) undone++;
            Assert.Equal(10, undone);
            Assert.Single(chart.Features);
            Assert.True(chart.Redo());
            // A fresh change after a Redo clears what could still be redone, so CanRedo turns
            // false.
            chart.AddLocation(20, 30);
            Assert.False(chart.CanRedo);
        }

        [Fact]
        public void AFixWithoutALongitudeIsStoredAndReadBack()
        {
            var store = new ChartStore();
            // Lon is NaN, which JSON cannot hold, so the serialized text must not contain the NaN
            // token; Load returns null for this text, and the reloaded fix keeps FixLat 30 while
            // FixLon comes back null.
            store.GetOrCreate(1).NavigatorFixes.Add(new ChartNavigatorFix { Id = "fix-1", FixLat = 30, Lat = 30, Lon = double.NaN, T = 5, Error = 2 });
            string text = store.Serialize();
            Assert.DoesNotContain("NaN", text);
            Assert.Null(store.Load(text));
            Assert.Equal(30, store.Get(1).NavigatorFixes[0].FixLat);
            Assert.Null(store.Get(1).NavigatorFixes[0].FixLon);
        }
    }
}

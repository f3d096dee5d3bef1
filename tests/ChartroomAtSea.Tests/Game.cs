// One game session for the whole test run, started the way the example host starts it: the
// plug-in is loaded once per process, as BepInEx does. Each job test buys its own chart, so the
// tests do not see each other's items.
using System;
using System.IO;
using System.Linq;
using ChartroomAtSea;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChartroomAtSea.Tests
{
    internal static class Game
    {
        static GameHost host;

        public static GameHost Host
        {
            get
            {
                if (host != null) return host;
                host = new GameHost(Path.Combine(Path.GetTempPath(), "chartroom-tests-" + Guid.NewGuid().ToString("N")));
                host.Start();
                return host;
            }
        }

        public static string Config => BepInEx.Paths.ConfigPath;
        public static ChartData Chart => ChartMode.Current.Chart;
        public static ChartUiState Ui => ChartMode.Ui;
        public static SheetRect Map => SheetLayout.Map(Chart);

        /// <summary>Closes whatever chart is open, buys a new one, looks at it and opens it.</summary>
        public static ChartData OpenNewChart()
        {
            Close();
            Host.Buy();
            Host.Run("look");
            Host.Key(KeyCode.E);
            Host.Wait(0.3f);
            Assert.True(ChartMode.Current, "the chart did not open");
            return Chart;
        }

        public static void Close()
        {
            for (int i = 0; i < 20 && ChartMode.Current; i++) Host.Key(KeyCode.Escape);
            Host.Run("away");
        }

        public static void ClickSheet(float x, float y, int button = 0)
        {
            var at = Host.SheetToScreen(x, y);
            Host.Click(at.x, at.y, button);
        }

        public static void DragSheet(float x1, float y1, float x2, float y2, int button = 0)
        {
            var a = Host.SheetToScreen(x1, y1);
            var b = Host.SheetToScreen(x2, y2);
            Host.Drag(a.x, a.y, b.x, b.y, button);
        }

        public static Vector2 SheetAt(double lon, double lat)
        {
            Chart.ToSheet(Map, lon, lat, out double x, out double y);
            return new Vector2((float)x, (float)y);
        }

        public static void ClickMap(double lon, double lat, int button = 0)
        {
            var at = SheetAt(lon, lat);
            ClickSheet(at.x, at.y, button);
        }

        public static void DragMap(double lon1, double lat1, double lon2, double lat2, int button = 0)
        {
            var a = SheetAt(lon1, lat1);
            var b = SheetAt(lon2, lat2);
            DragSheet(a.x, a.y, b.x, b.y, button);
        }

        static SheetElement Find(string action) =>
            SheetLayout.Build(Chart, Ui).LastOrDefault(e => e.Action == action && e.Kind != SheetElement.Kinds.Preview);

        /// <summary>
        /// Clicks the element the chart shows for an action, as the player would, scrolling the
        /// inspector with the wheel when the element lies beyond its visible part.
        /// </summary>
        public static void Act(string action)
        {
            var element = Find(action);
            if (element == null && Chart.LeftOpen)
            {
                var area = SheetLayout.InspectorArea(Ui);
                var at = Host.SheetToScreen(area.CenterX, area.CenterY);
                Host.Mouse(at.x, at.y);
                for (int i = 0; i < 30 && Ui.InspectorScroll > 0; i++) Host.Wheel(1);
                for (int i = 0; i < 30 && (element = Find(action)) == null; i++) Host.Wheel(-1);
            }
            Assert.True(element != null, "no element for " + action + " among " +
                string.Join(" ", SheetLayout.Build(Chart, Ui).Select(e => e.Action).Where(a => a != null)));
            ClickSheet(element.Rect.CenterX, element.Rect.CenterY);
            Assert.Empty(HostLoop.Errors);
        }

        public static bool Shows(string action) => SheetLayout.Build(Chart, Ui).Any(e => e.Action == action);

        /// <summary>Clicks a text field, selects what it holds and types over it.</summary>
        public static void Fill(string field, string text)
        {
            Act("field:" + field);
            Host.Type(new string('\b', Ui.FieldText.Length) + text + "\n");
        }

        public static bool OnScreen(string text) => Host.ScreenTexts().Any(t => t.Text.Contains(text));
    }
}

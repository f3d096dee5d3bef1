// The plug-in's start and the game hooks: settings, the sea chart item, shop stock, opening and
// closing a chart, rolling it, Escape layering and settings applied while running.
using System;
using System.IO;
using System.Linq;
using ChartroomAtSea;
using UnityEngine;
using Xunit;
using static ChartroomAtSea.Tests.Game;

namespace ChartroomAtSea.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Touching Host starts the shared game before each test.
        /// </summary>
        public PluginTests() { _ = Host; }

        [Fact]
        public void StartBindsSettingsAndHooksTheGame()
        {
            var hotkeys = UnityEngine.Object.FindObjectOfType<InventoryHotkeys>();
            // The config file is named after the plug-in's Guid and holds the defaults written at
            // start.
            string cfg = File.ReadAllText(Path.Combine(Config, Plugin.Guid + ".cfg"));
            Assert.Contains("Chart key = E", cfg);
            Assert.Contains("Enable map menu = false", cfg);
            foreach (var (type, method) in new[] { (typeof(PrefabsDirectory), "Start"), (typeof(SaveLoadManager), "LoadModData"),
                (typeof(SaveLoadManager), "SaveModData"), (typeof(StartMenu), "LateUpdate"), (typeof(InventoryHotkeys), "Update") })
                Assert.Single(HarmonyLib.Harmony.GetPatchInfo(HarmonyLib.AccessTools.DeclaredMethod(type, method)).Owners);
            OpenNewChart();
            hotkeys.slot = -1;
            Host.Key(KeyCode.Alpha2);
            // While the chart is open, the number key does not change the slot.
            Assert.Equal(-1, hotkeys.slot);
            Close();
            Host.Key(KeyCode.Alpha2);
            // Once the chart is closed, Alpha2 reaches the game and sets slot 1.
            Assert.Equal(1, hotkeys.slot);
        }

        [Fact]
        public void SeaChartIsRegisteredFromTheBlankChart()
        {
            GameObject item = PrefabsDirectory.instance.directory[ParchmentTemplate.ItemIndex];
            Assert.NotNull(item.GetComponent<ChartParchment>());
            Assert.Single(item.GetComponents<ShipItem>());
            Assert.NotNull(item.transform.Find(ChartParchment.SurfaceName));
            // The registered item carries the parchment surface but no "chart button" child.
            Assert.Null(item.transform.Find("chart button"));
            Assert.Equal(ParchmentTemplate.ItemIndex, item.GetComponent<SaveablePrefab>().prefabIndex);
            // Another item in the slot is reported and left in place.
            var game = PrefabsDirectory.instance;
            var other = new GameObject("other").AddComponent<PrefabsDirectory>();
            // The game's own directory is put back as instance, in case the new component took
            // that place.
            PrefabsDirectory.instance = game;
            var taken = new GameObject("taken item");
            other.directory = new GameObject[ParchmentTemplate.ItemIndex + 1];
            other.directory[ParchmentTemplate.ItemIndex] = taken;
            string log = Logged(() => ParchmentTemplate.Register(other));
            // When the slot is already taken, the log names the item in it and that item stays.
            Assert.Contains("Item ID 43100 is used by taken item", log);
            Assert.Same(taken, other.directory[ParchmentTemplate.ItemIndex]);
            UnityEngine.Object.DestroyImmediate(other.gameObject);
            UnityEngine.Object.DestroyImmediate(taken);
        }

        [Fact]
        public void ShopsStockOneChartSpawnerEvenAfterReloads()
        {
            Host.Run("scene 9");
            // Stocking is run once more here. No shop ends up with a second spawner: islands 1, 9
            // and 15 get exactly one and all others get none.
            ChartShops.StockLoaded();
            foreach (var scenery in UnityEngine.Object.FindObjectsOfType<IslandSceneryScene>())
            {
                int spawners = Enumerable.Range(0, scenery.transform.childCount)
                    .Count(i => scenery.transform.GetChild(i).name == "sea chart spawner");
                Assert.Equal(new[] { 1, 9, 15 }.Contains(scenery.parentIslandIndex) ? 1 : 0, spawners);
            }
        }

        [Fact]
        public void ChartOpensOnTheKeyAndPutsEverythingBack()
        {
            Close();
            var item = (ChartParchment)Host.Buy();
            Host.Run("look");
            Assert.Equal("open chart (E)", item.lookText);
            var lookText = UnityEngine.Object.FindObjectOfType<LookUI>().gameObject;
            Host.Wait(0.2f);
            // Opening with E does not trigger the look-text warning.
            Assert.DoesNotContain("came back on", Logged(() => Host.Key(KeyCode.E)));
            Assert.True(ChartMode.Current == item);
            Assert.False(Refs.playerControl);
            Assert.False(MouseLook.look);
            var cam = MapTableCamera.instance.cam;
            Assert.True(cam.enabled);
            // While the chart is open, player control and mouse look are off, and the table camera
            // is on with a 40 degree field of view.
            Assert.Equal(40f, cam.fieldOfView);
            Host.Wait(0.3f);
            lookText.SetActive(true);
            // Forcing the look text back on is logged, and the next frame switches it off again.
            Assert.Contains("The look text came back on", Logged(() => Host.Frames(1)));
            Assert.False(lookText.activeSelf);
            Host.Key(KeyCode.E);
            Assert.False(ChartMode.Current);
            Assert.True(Refs.playerControl);
            Assert.False(cam.enabled);
            // E closes the chart, giving control back and restoring the 60 degree field of view.
            Assert.Equal(60f, cam.fieldOfView);
            // Picking the chart up closes it as well.
            Host.Key(KeyCode.E);
            Assert.True(ChartMode.Current);
            Host.Run("pickup");
            Assert.False(ChartMode.Current);
            // The chart is dropped again so later steps find it in place.
            Host.Run("drop");
        }

        [Fact]
        public void AltUseRollsAndUnrollsABoughtChart()
        {
            Close();
            var item = (ChartParchment)Host.Buy();
            var surface = item.transform.Find(ChartParchment.SurfaceName).gameObject;
            Host.Run("altuse");
            Assert.Equal(1f, item.amount);
            Assert.Equal(item.foldedColliderSize, item.GetComponent<BoxCollider>().size);
            // A single alt-use rolls the chart: amount becomes 1, the collider takes the folded
            // size and the surface is hidden.
            Assert.False(surface.activeSelf);
            // A rolled chart does not open.
            Host.Run("look");
            Host.Key(KeyCode.E);
            Assert.False(ChartMode.Current);
            Host.Run("altuse");
            // A second alt-use unrolls it, setting amount to 0 and showing the surface again.
            Assert.Equal(0f, item.amount);
            Assert.True(surface.activeSelf);
        }

        [Fact]
        public void EscapeClosesOneLayerAtATimeBeforeThePauseMenu()
        {
            var menu = UnityEngine.Object.FindObjectOfType<StartMenu>();
            OpenNewChart();
            // The pause menu is forced closed so the Escape count starts from a known state.
            menu.menuOpen = false;
            Act("tool:location");
            Act("menu:Edit");
            Assert.Equal("Edit", Ui.OpenMenu);
            Host.Key(KeyCode.Escape);
            // The first Escape closes only the open menu, and the tool stays.
            Assert.Null(Ui.OpenMenu);
            Assert.Equal("location", Ui.Tool);
            Host.Key(KeyCode.Escape);
            // The second Escape only drops the tool back to select.
            Assert.Equal("select", Ui.Tool);
            Host.Key(KeyCode.Escape);
            // The third Escape closes the chart without opening the pause menu.
            Assert.False(ChartMode.Current);
            Assert.False(menu.menuOpen);
            Host.Key(KeyCode.Escape);
            Assert.True(menu.menuOpen);
            // The last Escape closes the pause menu again for the tests that follow.
            Host.Key(KeyCode.Escape);
        }

        [Fact]
        public void ChangedSettingsApplyAtOnce()
        {
            OpenNewChart();
            Host.Run("set Chart.Highlight color 112233FF");
            // The set command changes the highlight colour right away.
            Assert.Equal(new Color32(0x11, 0x22, 0x33, 0xFF), (Color32)ChartRenderer.Color(Ink.Accent));
            // The open chart's bar changes with the setting itself, before any frame runs.
            Plugin.MapMenu.Value = true;
            Assert.True(ChartMap.Enabled);
            Assert.True(Shows("menu:Map"));
            Plugin.MapMenu.Value = false;
            Assert.False(Shows("menu:Map"));
            // This puts back 801A0EFF, the same value ExampleSessionTests sets last.
            Host.Run("set Chart.Highlight color 801A0EFF");
        }

        internal static string Logged(Action action)
        {
            // Redirects the console while the action runs. The finally restores the old writer
            // even when the action throws, and the call returns everything written.
            // ExampleSessionTests uses it too.
            var before = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(before); }
            return log.ToString();
        }
    }
}

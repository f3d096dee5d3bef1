/*
 * Starts the mod: binds every setting, pushes the colour and map-menu settings into the renderer
 * and map and keeps them in sync, installs the game-world, shop and voyage-follower parts, then
 * hooks five game methods through Harmony. The hooks register the sea chart in the item directory,
 * load and save the chart store with each game's mod data, and let chart mode swallow Escape and
 * inventory hotkeys. The directory, load and save hooks run behind Guard, and the Escape hook has
 * its own catch, so a failure there is logged and the game's own method still runs.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace ChartroomAtSea
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.mellavex.sailwind.chartroomatsea";
        public const string Name = "Chartroom at Sea";
        public const string Version = "0.3.6";

        /// <summary>
        /// These are static so patches and other classes reach the settings without a Plugin
        /// instance; Log is set only once Awake runs.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<KeyboardShortcut> ChartKey;
        internal static ConfigEntry<string> RightClickTool, FavouriteBrushes, PictureFolders;
        internal static ConfigEntry<int> SearchPoints;
        /// <summary>
        /// A single store serves the whole process: the load hook fills it from the save and the
        /// save hook writes it back.
        /// </summary>
        internal static readonly ChartStore Store = new ChartStore();
        internal static ConfigEntry<bool> MapMenu;
        internal static ConfigEntry<Color> HighlightColor, TrackDayColor, TrackNightColor,
            TrackWindColor, NavigatorFixColor;

        private void Awake()
        {
            Log = Logger;
            ChartKey = Config.Bind("Controls", "Chart key",
                new KeyboardShortcut(KeyCode.E),
                "Opens the chart of the parchment you are looking at, and puts it down again.");
            // AcceptableValueList limits this setting to the listed tool names.
            RightClickTool = Config.Bind("Controls", "Right click tool", "Measure",
                new ConfigDescription("The chart tool right click uses while the chart is open. " +
                    "Middle click always moves the chart.",
                    new AcceptableValueList<string>("Measure", "Add location", "Select & pan",
                        "Add note", "Encounter", "Plot route", "Rough area", "Search area", "Add wind")));
            FavouriteBrushes = Config.Bind("Tools", "Favourite brushes", "",
                "Brushes pinned in Draw. Use the favourite buttons on the parchment to change this list.");
            // Only 8, 16 or 32 are accepted.
            SearchPoints = Config.Bind("Tools", "Compass points", 16,
                new ConfigDescription("Number of compass points Search area snaps to.",
                    new AcceptableValueList<int>(8, 16, 32)));
            PictureFolders = Config.Bind("Artwork", "Picture folders", "",
                "Folders to choose artwork from, separated by |. Subfolders are " +
                "included. PNG, JPEG, GIF and BMP are supported everywhere; WebP is " +
                "supported on Windows. Example: D:\\Art | E:\\Sailwind\\Charts");
            MapMenu = Config.Bind(
                "Chart",
                "Enable map menu",
                false,
                "Adds the Map menu to the chart which shows options to display real map locations"
            );
            HighlightColor = BindColor("Chart", "Highlight color", ChartRenderer.DefaultHighlight,
                "Changes highlight color", c => ChartRenderer.Highlight = c);
            TrackDayColor = BindColor("Chart", "Track day color", ChartRenderer.DefaultTrackDay,
                "Color of Voyage Recorder track lines, day dots, and latest position.",
                c => ChartRenderer.TrackDayColor = c);
            TrackNightColor = BindColor("Chart", "Track night color", ChartRenderer.DefaultTrackNight,
                "Color of Voyage Recorder night position rings.",
                c => ChartRenderer.TrackNightColor = c);
            TrackWindColor = BindColor("Chart", "Track wind color", ChartRenderer.DefaultTrackWind,
                "Color of Voyage Recorder wind arrows.",
                c => ChartRenderer.TrackWindColor = c);
            NavigatorFixColor = BindColor("Chart", "Navigator fix color",
                ChartRenderer.DefaultNavigatorFix,
                "Color of Voyage Recorder navigator fixes.",
                c => ChartRenderer.NavigatorFixColor = c);
            GameWorld.Install();
            ChartShops.Install();
            VoyageFollower.Install(gameObject);
            // The map setting is applied once at start and again on every change. The open chart's
            // menu bar takes it before parchments are redrawn, so the change shows at once.
            ChartMap.Enabled = MapMenu.Value;
            MapMenu.SettingChanged += (_, __) =>
            {
                ChartMap.Enabled = MapMenu.Value;
                if (ChartMode.Ui != null) ChartMode.Ui.MapMenu = MapMenu.Value;
                foreach (var p in FindObjectsOfType<ChartParchment>())
                    p.Redraw();
            };

            // Each patch is looked up separately, so a missing game method disables only its own
            // hook.
            var harmony = new Harmony(Guid);
            Patch(harmony, typeof(PrefabsDirectory), "Start", "DirectoryStartPrefix", true);
            Patch(harmony, typeof(SaveLoadManager), "LoadModData", "LoadModDataPostfix", false);
            Patch(harmony, typeof(SaveLoadManager), "SaveModData", "SaveModDataPrefix", true);
            Patch(harmony, typeof(StartMenu), "LateUpdate", "StartMenuLateUpdatePrefix", true);
            Patch(harmony, typeof(InventoryHotkeys), "Update", "InventoryHotkeysPrefix", true);
        }

        /// <summary>
        /// Binds a colour entry and applies its saved value immediately, so the renderer starts
        /// with it. On each change it applies the new value and redraws every ChartParchment in the
        /// scene.
        /// </summary>
        private ConfigEntry<Color> BindColor(string section, string key, Color fallback,
            string description, Action<Color> apply)
        {
            var entry = Config.Bind(section, key, fallback, description);
            apply(entry.Value);
            entry.SettingChanged += (_, __) =>
            {
                apply(entry.Value);
                foreach (var p in FindObjectsOfType<ChartParchment>())
                    p.Redraw();
            };
            return entry;
        }

        private static void Patch(Harmony harmony, Type type, string method, string patch,
            bool prefix)
        {
            // DeclaredMethod matches only a method declared on the type itself, not an inherited
            // one.
            MethodInfo target = AccessTools.DeclaredMethod(type, method);
            if (target == null)
            {
                Log.LogError(type.Name + "." + method +
                    " was not found, so part of Chartroom at Sea will not work.");
                return;
            }
            // The patch name must match a method in Patches; AccessTools also finds non-public
            // methods.
            HarmonyMethod replacement = new HarmonyMethod(AccessTools.Method(typeof(Patches), patch));
            if (prefix) harmony.Patch(target, prefix: replacement);
            else harmony.Patch(target, postfix: replacement);
        }

        private static class Patches
        {
            /// <summary>
            /// As a prefix, this registers the sea chart before the original Start body runs, and
            /// shop stock is handled only after registration.
            /// </summary>
            internal static void DirectoryStartPrefix(PrefabsDirectory __instance)
            {
                Guard(() =>
                {
                    ParchmentTemplate.Register(__instance);
                    ChartShops.StockLoaded();
                });
            }

            internal static void LoadModDataPostfix()
            {
                Guard(() =>
                {
                    string json = null;
                    // json stays null when there is no mod data or no entry under this key, and it
                    // is then passed to Load as null. Load returns an error description, or null
                    // when it succeeds.
                    GameState.modData?.TryGetValue(ChartStore.Key, out json);
                    string error = Store.Load(json);
                    if (error != null)
                        Log.LogError("Charts in this save could not be read (" + error +
                            "). They are left untouched and new chart edits will not be saved.");
                });
            }

            /// <summary>
            /// Running before SaveModData lets the store write its entry into GameState.modData
            /// before the original method handles it.
            /// </summary>
            internal static void SaveModDataPrefix()
            {
                Guard(() => Store.WriteTo(GameState.modData));
            }

            /// <summary>
            /// A false return skips the menu's LateUpdate for that frame, which happens whenever
            /// ChartMode consumes Escape. On an exception it returns true, so the menu runs
            /// normally.
            /// </summary>
            internal static bool StartMenuLateUpdatePrefix()
            {
                try { return !ChartMode.ConsumeEscape(); }
                catch (Exception exc) { Log.LogError(exc.ToString()); return true; }
            }

            /// <summary>
            /// Skips the inventory hotkey update entirely while ChartMode.Current is set.
            /// </summary>
            internal static bool InventoryHotkeysPrefix()
            {
                return !ChartMode.Current;
            }

            /// <summary>
            /// Logs instead of rethrowing, so an exception here never propagates into the patched
            /// game method.
            /// </summary>
            private static void Guard(Action action)
            {
                try { action(); }
                catch (Exception exc) { Log.LogError(exc.ToString()); }
            }
        }
    }
}

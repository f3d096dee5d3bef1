// The example host: plays the part of the game session and of BepInEx's loader, and nothing
// more. It builds the game world from the stand-ins in stubs/, loads the plug-in from its Plugin
// class, runs frames and passes the player's input, read as text commands (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using BepInEx;
using ChartroomAtSea;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example
{
    /// <summary>
    /// Drives the plug-in with a fixed frame clock: each input method first changes the engine's
    /// input state, then runs frames so the plug-in's updates see the change. Start must run before
    /// any other member, because it creates the camera, the save manager and the plug-in that the
    /// others use.
    /// </summary>
    public sealed class GameHost
    {
        /// <summary>
        /// One frame in seconds. Wait divides by it, so one second is 60 frames.
        /// </summary>
        const float Frame = 1f / 60f;
        /// <summary>
        /// Slot in the prefab directory that holds the blank chart. The template's SaveablePrefab
        /// carries the same index, and that index is what WriteItems saves as "prefab".
        /// </summary>
        const int BlankChart = 115;
        public readonly string Folder;
        public Plugin Plugin { get; private set; }
        public GoPointer Player { get; private set; }
        /// <summary>
        /// The chart that commands act on. Buy sets it, and so does each restored item, so after a
        /// load it is the last item in the save.
        /// </summary>
        public ShipItem Item { get; private set; }
        /// <summary>
        /// Scenery objects by island number, so reloading an island replaces its object instead of
        /// adding a second one.
        /// </summary>
        readonly Dictionary<int, GameObject> scenery = new Dictionary<int, GameObject>();
        Camera camera;
        SaveLoadManager saves;
        /// <summary>
        /// Camera state last reported by Frames, so that only changes get printed.
        /// </summary>
        bool wasOpen;

        /// <summary>
        /// The folder is made absolute once, so paths built from it later do not depend on the
        /// working directory.
        /// </summary>
        public GameHost(string folder) { Folder = Path.GetFullPath(folder); }
        string SaveFile => Path.Combine(Folder, "save.json");

        /// <summary>The game's start, in its order: world, plug-in, directory, save, island scenes.</summary>
        public void Start()
        {
            // The config path is set and its folders are created before the plug-in component is
            // added below, so the plug-in finds them in place when it starts.
            Paths.ConfigPath = Path.Combine(Folder, "BepInEx", "config");
            Directory.CreateDirectory(Path.Combine(Paths.ConfigPath, "ChartroomAtSea", "Voyages"));
            Directory.CreateDirectory(Path.Combine(Paths.ConfigPath, "VoyageRecorder"));
            // The screen size that SheetToScreen works from.
            Screen.width = 1920; Screen.height = 1080;
            new Font { name = "IMMORTAL" };
            // World objects are built before the plug-in, so the camera, player and save manager
            // already exist when it is added.
            BuildWorld();
            var loader = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(loader);
            Plugin = loader.AddComponent<Plugin>();
            var prefabs = new GameObject("prefabs directory").AddComponent<PrefabsDirectory>();
            // Of the 900 slots only BlankChart is filled. Any other saved prefab index finds null,
            // and RestoreItems skips that entry.
            prefabs.directory = new GameObject[900];
            prefabs.directory[BlankChart] = BuildBlankChart();
            // One frame lets the plug-in start before the save's mod data is loaded.
            Frames(1);
            saves.LoadModData();
            // The vanilla world: every numbered catalogue island's scenery at its catalogue centre.
            foreach (var island in IslandCatalog.All)
                if (island.Number > 0 && !float.IsNaN(island.Lon))
                    LoadScenery(island.Number, new Vector3((float)(island.Lon * GameWorld.UnitsPerDegree), 0, (float)(island.Lat * GameWorld.UnitsPerDegree)));
            // Saved items come back after the plug-in, mod data and scenery are in place. The two
            // frames after that let the plug-in react to all of it.
            RestoreItems();
            Frames(2);
        }

        void BuildWorld()
        {
            var cameraObject = new GameObject("map table camera");
            camera = cameraObject.AddComponent<Camera>();
            // The camera starts disabled. Its enabled flag is what Frames and PrintScreen read as
            // the chart view being open.
            camera.enabled = false;
            var mapCamera = cameraObject.AddComponent<MapTableCamera>();
            mapCamera.cam = camera;
            mapCamera.controllerPointer = new GameObject("map pointer").transform;
            mapCamera.controllerPointer.SetParent(cameraObject.transform, false);
            Player = new GameObject("player").AddComponent<GoPointer>();
            new GameObject("start menu").AddComponent<StartMenu>();
            new GameObject("inventory").AddComponent<InventoryHotkeys>();
            saves = new GameObject("save load").AddComponent<SaveLoadManager>();
            // The save manager uses the same save.json that RestoreItems reads and WriteItems
            // extends with the item list.
            saves.saveFile = SaveFile;
            new GameObject("ui sounds").AddComponent<UISoundPlayer>();
            new GameObject("look ui").AddComponent<LookUI>();
            var mouse = new GameObject("mouse pointer").AddComponent<MouseButtonPointer>();
            mouse.controllerPointer = new GameObject("controller pointer").transform;
            Refs.mouseCrosshairMaterial = new Material((Shader)null) { color = Color.white };
        }

        // Item 115 as the game has it: a foldable blank chart with its quad and two tabs.
        GameObject BuildBlankChart()
        {
            var assets = new GameObject("prefab assets");
            // The template sits under an inactive parent, so it is not live in the world itself.
            // RestoreItems activates each copy it makes.
            assets.SetActive(false);
            var chart = new GameObject("115 map ocean");
            chart.transform.SetParent(assets.transform, false);
            chart.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "map unfolded" };
            chart.AddComponent<BoxCollider>().size = new Vector3(0.84f, 0.02f, 0.72f);
            chart.AddComponent<SaveablePrefab>().prefabIndex = BlankChart;
            // The foldable component gets both meshes and the folded collider size. Its unfolded
            // counterparts are the filter's mesh and the collider set above.
            var foldable = chart.AddComponent<ShipItemFoldable>();
            foldable.foldedMesh = new Mesh { name = "map folded" };
            foldable.unfoldedMesh = chart.GetComponent<MeshFilter>().sharedMesh;
            foldable.foldedColSize = new Vector3(0.84f, 0.08f, 0.1f);
            var quad = new GameObject("Quad");
            quad.transform.SetParent(chart.transform, false);
            // The quad lies just above the chart's top face, which is at half the 0.02 collider
            // height. The 90° turn about x lays it flat, and its 0.8 × 0.69 size is a little
            // inside the 0.84 × 0.72 collider.
            quad.transform.localPosition = new Vector3(0, 0.011f, 0);
            quad.transform.localRotation = Quaternion.Euler(90, 0, 0);
            quad.transform.localScale = new Vector3(0.8f, 0.69f, 1);
            quad.AddComponent<MeshFilter>();
            quad.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "ocean map" };
            // The two tabs are empty, named children only.
            foreach (string tab in new[] { "chart button", "chart texture" })
                new GameObject(tab).transform.SetParent(chart.transform, false);
            return chart;
        }

        void LoadScenery(int number, Vector3 position)
        {
            // DestroyImmediate removes the old object at once, so nothing that searches during the
            // scene-load event below finds two objects for one island.
            if (scenery.TryGetValue(number, out GameObject old)) UnityEngine.Object.DestroyImmediate(old);
            var scene = new GameObject("island " + number + " scenery");
            scene.transform.position = position;
            scene.AddComponent<IslandSceneryScene>().parentIslandIndex = number;
            scenery[number] = scene;
            // The raised scene-load event is what makes GameWorld drop its cached offsets and read
            // the world again.
            SceneManager.RaiseSceneLoaded(new Scene { name = "island " + number, buildIndex = number }, LoadSceneMode.Additive);
        }

        /// <summary>
        /// Bought items are every ShipItem marked sold, restored ones included. Shop items still on
        /// display are not sold and are left out.
        /// </summary>
        static ShipItem[] Bought() => UnityEngine.Object.FindObjectsOfType<ShipItem>().Where(i => i.sold).ToArray();

        void RestoreItems()
        {
            // With no save file, or a save without an "items" array, nothing is restored.
            if (!File.Exists(SaveFile)) return;
            var items = JsonNode.Parse(File.ReadAllText(SaveFile))?["items"]?.AsArray();
            if (items == null) return;
            foreach (var saved in items)
            {
                // ElementAtOrDefault gives null for an index outside the directory, and every slot
                // except BlankChart is empty. Either way the entry is skipped.
                var prefab = PrefabsDirectory.instance.directory.ElementAtOrDefault((int)saved["prefab"]);
                if (!prefab) continue;
                // The template is copied with no parent, and the copy is then activated
                // explicitly.
                var item = UnityEngine.Object.Instantiate(prefab, null, false).GetComponent<ShipItem>();
                item.gameObject.SetActive(true);
                item.saveable.instanceId = (int)saved["id"];
                item.sold = (bool)saved["sold"];
                item.amount = (float)saved["amount"];
                // The item is already marked sold, so it counts in Bought. This lines items up
                // along z by how many bought items exist, this one included.
                item.transform.position = new Vector3(0, 1, Bought().Length - 1);
                Item = item;
            }
        }

        /// <summary>
        /// Only the "items" key of the existing save is replaced, and everything SaveModData wrote
        /// is kept. The file must already exist, which is why Save calls SaveModData first. Items
        /// are written in instance-id order.
        /// </summary>
        void WriteItems()
        {
            var root = JsonNode.Parse(File.ReadAllText(SaveFile)).AsObject();
            var items = new JsonArray();
            foreach (var item in Bought().OrderBy(i => i.saveable.instanceId))
                items.Add(new JsonObject { ["prefab"] = item.saveable.prefabIndex, ["id"] = item.saveable.instanceId, ["sold"] = item.sold, ["amount"] = item.amount });
            root["items"] = items;
            File.WriteAllText(SaveFile, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }

        // ------------------------------------------------------------------ frames and input

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                HostLoop.RunFrame(Frame);
                // The assignment inside the condition updates wasOpen, so each change is printed
                // once.
                if (camera.enabled != wasOpen) Console.WriteLine((wasOpen = camera.enabled) ? "[Host] The chart view is open." : "[Host] The chart view is closed.");
            }
        }

        /// <summary>
        /// Time is rounded to whole frames, with at least one: 0.2 s gives 12 frames, and 0 gives
        /// 1.
        /// </summary>
        public void Wait(float seconds) => Frames(Math.Max(1, (int)Math.Round(seconds / Frame)));

        /// <summary>
        /// The pointer moves in its own frame, so the plug-in sees the move before any press that
        /// follows.
        /// </summary>
        public void Mouse(float x, float y) { Input.mousePosition = new Vector3(x, y, 0); Frames(1); }

        public void Click(float x, float y, int button = 0)
        {
            Mouse(x, y);
            // Button 0 is Mouse0 and button 1 is Mouse1. The press and the release each get their
            // own frame, so the plug-in sees one frame with the button down and one with it up.
            Input.Press(KeyCode.Mouse0 + button); Frames(1);
            Input.Release(KeyCode.Mouse0 + button); Frames(1);
        }

        public void Drag(float x1, float y1, float x2, float y2, int button = 0)
        {
            // The button is held 0.2 s before moving, then the pointer moves in 12 equal steps of
            // one frame each. From (100, 100) to (220, 100), x goes 110, 120, … 220, and the
            // release happens at the end point.
            Mouse(x1, y1);
            Input.Press(KeyCode.Mouse0 + button);
            Wait(0.2f);
            for (int step = 1; step <= 12; step++)
            {
                float t = step / 12f;
                Input.mousePosition = new Vector3(x1 + (x2 - x1) * t, y1 + (y2 - y1) * t, 0);
                Frames(1);
            }
            Input.Release(KeyCode.Mouse0 + button); Frames(1);
        }

        public void Key(KeyCode key) { Input.Press(key); Frames(1); Input.Release(key); Frames(1); }

        /// <summary>
        /// The whole text arrives as one frame's typed input.
        /// </summary>
        public void Type(string text) { Input.inputString = text; Frames(1); }

        public void Wheel(float notches) { Input.mouseScrollDelta = new Vector2(0, notches); Frames(1); }

        /// <summary>Buys the chart a shop spawner offers and puts it on the table.</summary>
        public ShipItem Buy()
        {
            // Takes the first spawner whose displayed item exists and is unsold.
            var offered = UnityEngine.Object.FindObjectsOfType<ShopItemSpawner>().Select(s => s.spawned).FirstOrDefault(i => i && !i.sold);
            if (!offered) { Console.WriteLine("[Host] No shop offers a chart."); return null; }
            offered.sold = true;
            // Sold is set first, so the offered item counts among the bought items. Its id becomes
            // one above the highest bought id, or 1 when the highest is 0.
            offered.saveable.instanceId = Bought().Select(i => i.saveable.instanceId).DefaultIfEmpty(0).Max() + 1;
            // Uses the same row placement as RestoreItems: z is the bought count less one.
            offered.transform.position = new Vector3(0, 1, Bought().Length - 1);
            offered.transform.rotation = Quaternion.identity;
            Item = offered;
            // The shop puts a new one on display.
            foreach (var spawner in UnityEngine.Object.FindObjectsOfType<ShopItemSpawner>())
                if (spawner.spawned == offered) spawner.Restock();
            Frames(1);
            Console.WriteLine("[Host] Bought " + offered.name + " (item " + offered.saveable.instanceId + ").");
            return offered;
        }

        public void Save()
        {
            // The order matters: SaveModData writes the file that WriteItems then reads and
            // extends.
            saves.SaveModData();
            WriteItems();
            Console.WriteLine("[Host] Saved to " + SaveFile + ".");
        }

        /// <summary>Loads the save as the game does: its mod data, then its items afresh.</summary>
        public void Load()
        {
            saves.LoadModData();
            // Every bought item is destroyed before restoring, so the items from the save do not
            // end up doubled.
            foreach (var item in Bought()) UnityEngine.Object.DestroyImmediate(item.gameObject);
            RestoreItems();
            Frames(1);
        }

        // ------------------------------------------------------------------ looking at the screen

        /// <summary>Where a sheet position shows on the screen while the chart is open.</summary>
        public Vector2 SheetToScreen(float x, float y)
        {
            // Needs an item with a child named "chart surface". Without one, Find yields null and
            // the next line throws, which Run reports.
            var surface = Item.transform.Find("chart surface");
            Vector3 scale = surface.lossyScale;
            // tan 20° is half of a 40° vertical view. The aspect ratio is 1920/1080 ≈ 1.78.
            float tan = Mathf.Tan(20 * Mathf.Deg2Rad), aspect = (float)Screen.width / Screen.height;
            // The distance at which the whole surface fits, by height or by width, whichever needs
            // more, plus a 4% margin.
            float distance = Mathf.Max(Mathf.Abs(scale.y) / 2 / tan, Mathf.Abs(scale.x) / 2 / (tan * aspect)) * 1.04f;
            // Pixels per world unit at that distance: half the screen height spans distance · tan
            // units.
            float pixels = Screen.height / 2f / (distance * tan);
            // Sheet x runs 0 to 1536 and y runs 0 to 1326, centred on the screen. Sheet x 768 maps
            // to screen x 960.
            return new Vector2(Screen.width / 2f + (x / 1536f - 0.5f) * scale.x * pixels,
                Screen.height / 2f + (y / 1326f - 0.5f) * scale.y * pixels);
        }

        /// <summary>The texts the chart shows, as (text, sheet x, sheet y), top to bottom.</summary>
        public List<(string Text, float X, float Y)> ScreenTexts()
        {
            // Only non-empty texts under the root "Chartroom at Sea stage" are kept. Rows are
            // grouped by rounded y, top first, then sorted left to right: y values of 100.4 and
            // 99.6 both round to 100 and are then ordered by x.
            return UnityEngine.Object.FindObjectsOfType<TextMesh>()
                .Where(t => t.transform.root.name == "Chartroom at Sea stage" && t.text.Length > 0)
                .Select(t => (t.text, t.transform.localPosition.x, t.transform.localPosition.y))
                .OrderByDescending(t => Math.Round(t.y)).ThenBy(t => t.x).ToList();
        }

        void PrintScreen()
        {
            // The camera's enabled flag is again taken as the chart being open.
            Console.WriteLine(camera.enabled ? "[Screen] The chart is open:" : "[Screen] No chart is open. Look text: " + (Item ? Item.lookText : ""));
            if (!camera.enabled) return;
            // The stage is shared: settings redraw every parchment, so the open one is drawn again.
            ChartMode.Current.Redraw();
            foreach (var t in ScreenTexts())
            {
                var at = SheetToScreen(t.X, t.Y);
                // Invariant culture gives decimal points. Newlines show as " / " so that each text
                // stays on one line.
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  sheet ({0,6:0.#}, {1,6:0.#})  screen ({2,6:0}, {3,6:0})  {4}",
                    t.X, t.Y, at.x, at.y, t.Text.Replace("\n", " / ")));
            }
        }

        // ------------------------------------------------------------------ commands

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        /// <summary>
        /// Key names ignore case, so "escape" parses as Escape. An unknown name throws
        /// ArgumentException, which Run catches.
        /// </summary>
        static KeyCode Code(string s) => (KeyCode)Enum.Parse(typeof(KeyCode), s, true);

        /// <summary>Runs one command line; false on quit.</summary>
        public bool Run(string line)
        {
            // Expects at least one word; Program skips blank lines. rest is everything after the
            // first word and one separator, so "type a  b" gives "a  b" with its inner spaces
            // kept.
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Length > w[0].Length ? line.Substring(w[0].Length + 1) : "";
            try
            {
                switch (w[0])
                {
                    case "mouse": Mouse(F(w[1]), F(w[2])); break;
                    case "click": Click(F(w[1]), F(w[2]), w.Length > 3 ? int.Parse(w[3]) : 0); break;
                    case "drag": Drag(F(w[1]), F(w[2]), F(w[3]), F(w[4]), w.Length > 5 ? int.Parse(w[5]) : 0); break;
                    // press and release hold a mouse button across commands, unlike click.
                    case "press": Input.Press(KeyCode.Mouse0 + (w.Length > 1 ? int.Parse(w[1]) : 0)); Frames(1); break;
                    case "release": Input.Release(KeyCode.Mouse0 + (w.Length > 1 ? int.Parse(w[1]) : 0)); Frames(1); break;
                    case "wheel": Wheel(F(w[1])); break;
                    case "key": Key(Code(w[1])); break;
                    case "hold": Input.Press(Code(w[1])); Frames(1); break;
                    case "let": Input.Release(Code(w[1])); Frames(1); break;
                    // The literal escapes \n and \b in the command become a newline and a
                    // backspace.
                    case "type": Type(rest.Replace("\\n", "\n").Replace("\\b", "\b")); break;
                    case "wait": Wait(F(w[1])); break;
                    case "buy": Buy(); break;
                    case "look":
                        // Every item's pointer is cleared first, so only the current item is being
                        // looked at.
                        foreach (var other in UnityEngine.Object.FindObjectsOfType<ShipItem>()) other.pointedAtBy = null;
                        Item.pointedAtBy = Player; Frames(1); Console.WriteLine("[Host] Looking at: " + Item.lookText); break;
                    case "away": Item.pointedAtBy = null; Frames(1); break;
                    case "pickup": Player.heldItem = Item; Item.held = Player; Frames(1); break;
                    case "drop": Player.heldItem = null; Item.held = null; Frames(1); break;
                    // An amount above 0 is read as rolled.
                    case "altuse": Item.OnAltActivate(); Frames(1); Console.WriteLine("[Host] The chart is " + (Item.amount > 0 ? "rolled." : "unrolled.")); break;
                    // Reloads the same island at the same spot. An island number without scenery
                    // throws KeyNotFoundException.
                    case "scene": LoadScenery(int.Parse(w[1]), scenery[int.Parse(w[1])].transform.position); Frames(1); break;
                    case "move":
                        // Shifts the island by x and z in world units; GameWorld counts 9000 units
                        // per degree.
                        LoadScenery(int.Parse(w[1]), scenery[int.Parse(w[1])].transform.position + new Vector3(F(w[2]), 0, F(w[3])));
                        Frames(1);
                        break;
                    case "terra":
                        // The last three words are x, z and yaw, and the words between form the
                        // name. "terra terra incognita Rock #1 100 200 90" names the object "terra
                        // incognita Rock #1".
                        var root = new GameObject(string.Join(" ", w.Skip(1).Take(w.Length - 4)));
                        root.transform.position = new Vector3(F(w[w.Length - 3]), 0, F(w[w.Length - 2]));
                        root.transform.rotation = Quaternion.Euler(0, F(w[w.Length - 1]), 0);
                        // A scene event for the new root, so that GameWorld reads the world again.
                        SceneManager.RaiseSceneLoaded(new Scene { name = root.name }, LoadSceneMode.Additive);
                        Frames(1);
                        break;
                    case "set": Set(rest); break;
                    case "save": Save(); break;
                    case "load": Load(); break;
                    case "screen": PrintScreen(); break;
                    case "quit": return false;
                    default: Console.WriteLine("[Host] Unknown command: " + w[0]); break;
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is ArgumentException || e is KeyNotFoundException || e is NullReferenceException)
            {
                Console.WriteLine("[Host] Cannot run \"" + line + "\": " + e.Message);
            }
            return true;
        }

        /// <summary>"SECTION.KEY VALUE", as the game's configuration menu changes a setting.</summary>
        public void Set(string text)
        {
            // The match ignores case and needs a space after the key. When more than one setting
            // matches, the longest section-plus-key wins.
            var entry = Plugin.Config.Entries.OrderByDescending(e => e.Section.Length + e.Key.Length)
                .FirstOrDefault(e => text.StartsWith(e.Section + "." + e.Key + " ", StringComparison.OrdinalIgnoreCase));
            if (entry == null) { Console.WriteLine("[Host] No such setting."); return; }
            // Skips the section, the dot, the key and the space: "Map.Scale 2" skips 3 + 5 + 2 =
            // 10 characters and leaves "2".
            entry.SetSerializedValue(text.Substring(entry.Section.Length + entry.Key.Length + 2));
            // Prints the value read back from the entry after it was set.
            Console.WriteLine("[Host] " + entry.Section + "." + entry.Key + " = " + entry.GetSerializedValue());
            Frames(1);
        }
    }
}

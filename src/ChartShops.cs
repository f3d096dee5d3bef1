/*
 * On every scene load, scans all loaded island scenery and adds a shop item spawner at each listed
 * spot whose island index matches that scenery. The item sold is one prefab taken from the game's
 * prefab directory. Each spawner gets a fixed name, and that name also serves as a marker: scenery
 * that already has a child with it is skipped, so repeated scene loads never stack duplicate
 * stands.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ChartroomAtSea
{
    // Adds a sea-chart shop item to stock islands: a ShopItemSpawner with a template item, parented under the
    // island scenery its position was measured against.
    internal static class ChartShops
    {
        private const string SpawnerName = "sea chart spawner";

        public static void Install()
        {
            // The handler ignores which scene loaded and rescans everything. Exceptions are logged
            // here so that a failure never escapes the scene-load callback.
            SceneManager.sceneLoaded += (scene, mode) =>
            {
                try { StockLoaded(); }
                catch (Exception e) { Plugin.Log.LogError(e); }
            };
        }

        public static void StockLoaded()
        {
            // The lookup returns null unless the directory exists and has more than
            // ParchmentTemplate.ItemIndex entries. In that case nothing is added on this load.
            GameObject template = PrefabsDirectory.instance && PrefabsDirectory.instance.directory != null
                && PrefabsDirectory.instance.directory.Length > ParchmentTemplate.ItemIndex ? PrefabsDirectory.instance.directory[ParchmentTemplate.ItemIndex] : null;
            if (!template) return;
            // Transform.Find matches direct children by name only. A spawner anywhere deeper in
            // the scenery would not count as present.
            foreach (IslandSceneryScene scenery in UnityEngine.Object.FindObjectsOfType<IslandSceneryScene>())
                foreach (Spot spot in Spots)
                    if (spot.Island == scenery.parentIslandIndex && !scenery.transform.Find(SpawnerName))
                        AddSpawner(scenery.transform, spot, template);
        }

        private static void AddSpawner(Transform scenery, Spot spot, GameObject template)
        {
            GameObject spawner = new GameObject(SpawnerName);
            // The spawner is created inactive, so the spawner component's Awake and OnEnable run
            // only at the final SetActive(true). By then the item prefab, price and night flag are
            // already set.
            spawner.SetActive(false);
            // Passing false keeps the local values as given, so Position and Rotation are read
            // relative to the scenery.
            spawner.transform.SetParent(scenery, false);
            spawner.transform.localPosition = spot.Position;
            spawner.transform.localRotation = Quaternion.Euler(spot.Rotation);
            Vector3 lossy = scenery.lossyScale;
            // Cancels the scenery's scale so the spawner is not stretched. For example, a lossy
            // scale of (2, 2, 2) gives a local scale of (0.5, 0.5, 0.5).
            spawner.transform.localScale = new Vector3(1f / lossy.x, 1f / lossy.y, 1f / lossy.z);
            ShopItemSpawner component = spawner.AddComponent<ShopItemSpawner>();
            component.itemPrefab = template;
            component.priceMult = 1f;
            component.availableAtNight = false;
            spawner.SetActive(true);
        }

        /// <summary>
        /// One stand location: Island is compared with parentIslandIndex, Position is local to that
        /// scenery, and Rotation holds Euler angles in degrees.
        /// </summary>
        private sealed class Spot
        {
            public int Island;
            public Vector3 Position;
            public Vector3 Rotation;
        }

        /// <summary>
        /// Because of the name check, two entries for the same island would still produce only one
        /// spawner.
        /// </summary>
        private static readonly Spot[] Spots =
        {
            new Spot { Island = 15, Position = new Vector3(-76.13f, 2.5f, 44.73f), Rotation = new Vector3(11.9f, 186.8f, 359.1f) },
            new Spot { Island = 9, Position = new Vector3(-89.33f, 3.99f, -543.24f), Rotation = new Vector3(0f, 225.1f, 0f) },
            new Spot { Island = 1, Position = new Vector3(1525.33f, 6.24f, -384.03f), Rotation = new Vector3(10f, 234.8f, 359.6f) },
        };
    }
}

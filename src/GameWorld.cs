/*
 * Reads what the map needs from the loaded game world. Island scenery that stands away from its
 * catalogue centre gives ChartMap.ScrambledOffset its offset, and a catalogue island with no
 * scenery in the world is left off the map; root objects named "terra incognita <Prefab> ... #n"
 * become ChartMap.TerraRoots. The world is read on first use after each scene load and kept until
 * the next, since the map asks on every draw. ToChart is the one conversion from world position to
 * chart degrees.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ChartroomAtSea
{
    internal static class GameWorld
    {
        /// <summary>World units in one degree of latitude or longitude; x runs east and z north.</summary>
        public const double UnitsPerDegree = 9000;
        private static Dictionary<int, GeoPoint> offsets;
        private static List<ChartMap.TerraRoot> roots;

        public static void Install()
        {
            ChartMap.ScrambledOffset = Offset;
            ChartMap.TerraRoots = Roots;
            SceneManager.sceneLoaded += (scene, mode) => { offsets = null; roots = null; };
        }

        public static GeoPoint ToChart(Vector3 position)
        {
            return new GeoPoint(position.z / UnitsPerDegree, position.x / UnitsPerDegree);
        }

        private static GeoPoint? Offset(int number)
        {
            if (offsets == null) Read();
            GeoPoint offset;
            return offsets.TryGetValue(number, out offset) ? offset : null;
        }

        private static List<ChartMap.TerraRoot> Roots()
        {
            if (roots == null) Read();
            return roots;
        }

        private static void Read()
        {
            var foundOffsets = new Dictionary<int, GeoPoint>();
            var foundRoots = new List<ChartMap.TerraRoot>();
            try
            {
                foreach (IslandSceneryScene scenery in UnityEngine.Object.FindObjectsOfType<IslandSceneryScene>())
                {
                    IslandCatalog.Island island = Array.Find(IslandCatalog.All, i => i.Number == scenery.parentIslandIndex);
                    if (island == null || float.IsNaN(island.Lon) || foundOffsets.ContainsKey(island.Number)) continue;
                    GeoPoint at = ToChart(scenery.transform.position);
                    // Rounded to a millionth of a degree, so scenery at its centre gives exactly (0, 0).
                    foundOffsets[island.Number] = new GeoPoint(Math.Round(at.Lat - island.Lat, 6), Math.Round(at.Lon - island.Lon, 6));
                }
                foreach (Transform root in UnityEngine.Object.FindObjectsOfType<Transform>())
                {
                    if (root.parent || ChartMap.TerraName(root.name) == null) continue;
                    string rest = root.name.Substring("terra incognita ".Length);
                    Vector3 forward = root.rotation * Vector3.forward;
                    int yaw = (int)Math.Round(Math.Atan2(forward.x, forward.z) * 180 / Math.PI / 90) * 90;
                    GeoPoint at = ToChart(root.position);
                    foundRoots.Add(new ChartMap.TerraRoot
                    {
                        Name = root.name, Prefab = rest.Substring(0, rest.IndexOf(' ')),
                        Yaw = (yaw + 360) % 360, Lon = at.Lon, Lat = at.Lat,
                    });
                }
            }
            catch (Exception e) { Plugin.Log?.LogError("The game world could not be read for the map: " + e.Message); }
            offsets = foundOffsets;
            roots = foundRoots;
        }
    }
}

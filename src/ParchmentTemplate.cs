/*
 * Adds the sea chart to the game's item directory by cloning the blank chart found at the donor
 * index into a hidden, persistent template and placing it at its own index. Register checks the
 * target slot and the donor, builds the template once through Build, and grows the directory array
 * when it is too short. Build swaps the donor's foldable component for a ChartParchment: Capture
 * reads the shared base-class fields and Apply writes them back before the old component is
 * destroyed. The template is kept in a static field, so later calls reuse it instead of building
 * again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ChartroomAtSea
{
    // Items are found by number, so the sea chart is registered at its own
    // index. The template is taken from the game's own blank chart: item 115
    // "115 map ocean", a ShipItemFoldable, with its data fields copied.
    internal static class ParchmentTemplate
    {
        public const int ItemIndex = 43100;
        private const int DonorIndex = 115;
        private const string DonorName = "115 map ocean";
        public const string ItemName = "sea chart";

        // Fields declared by these types are copied from the donor.
        private static readonly Type[] CopiedTypes = { typeof(ShipItem), typeof(PickupableItem), typeof(GoPointerButton) };

        /// <summary>
        /// The holder is an inactive parent kept across scene loads; template stays null until a
        /// donor passes the checks, so a failed attempt is retried on the next Register call.
        /// </summary>
        private static GameObject holder, template;
        private const float SurfaceWidth = 0.82f;

        public static void Register(PrefabsDirectory directory)
        {
            if (directory == null || directory.directory == null) return;
            GameObject[] items = directory.directory;
            // A filled slot that already holds the template is a normal repeat call and returns
            // silently without logging.
            if (items.Length > ItemIndex && items[ItemIndex] != null)
            {
                // The index is already taken; only our own template is accepted.
                if (items[ItemIndex] != template)
                    Plugin.Log.LogError("Item ID " + ItemIndex + " is used by " +
                        items[ItemIndex].name + ", so the sea chart was not added.");
                return;
            }
            if (!template)
            {
                // The length check means a short directory reports the donor as missing rather
                // than throwing.
                GameObject donor = items.Length > DonorIndex ? items[DonorIndex] : null;
                // Checking for Quad here is what lets Build rename and rescale that child without
                // testing it for null.
                if (!donor || donor.name != DonorName || !donor.GetComponent<ShipItemFoldable>() ||
                    !donor.transform.Find("Quad"))
                {
                    // The donor is checked rather than trusted across game versions.
                    Plugin.Log.LogError("The game's blank chart (item " + DonorIndex +
                        ") was not found as expected, so the sea chart was not added.");
                    return;
                }
                template = Build(donor);
            }
            // Growing to ItemIndex + 1 keeps every existing entry at its index and leaves new
            // slots null; for example, a 900-entry directory becomes 43101 entries with only the
            // last one filled here. The field is reassigned so the directory holds the larger
            // array.
            if (items.Length <= ItemIndex)
            {
                GameObject[] grown = new GameObject[ItemIndex + 1];
                Array.Copy(items, grown, items.Length);
                directory.directory = items = grown;
            }
            items[ItemIndex] = template;
        }

        private static GameObject Build(GameObject donor)
        {
            // Because the holder is inactive, the clone under it is inactive in the hierarchy and
            // does not run as a live item. DontDestroyOnLoad keeps holder and template across
            // scene changes.
            holder = new GameObject("Chartroom at Sea templates");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            GameObject clone = UnityEngine.Object.Instantiate(donor, holder.transform, false);
            clone.name = ItemIndex + " sea chart";
            clone.transform.localScale = Vector3.one;
            ShipItemFoldable source = clone.GetComponent<ShipItemFoldable>();
            ChartParchment item = clone.AddComponent<ChartParchment>();
            // Capture must run before the donor component is destroyed, since it reads from it.
            // Reference-typed fields set by Apply point at the same objects as the donor's.
            IList<KeyValuePair<FieldInfo, object>> data = Capture(source);
            Apply(item, data);
            // These fields are declared outside the three copied base types, so they are carried
            // over by hand.
            item.foldedMesh = source.foldedMesh;
            item.unfoldedMesh = source.unfoldedMesh;
            item.foldedColliderSize = source.foldedColSize;
            // DestroyImmediate removes the component at once, so the count below already sees only
            // the remaining item component.
            UnityEngine.Object.DestroyImmediate(source);
            if (clone.GetComponents<ShipItem>().Length != 1)
                Plugin.Log.LogError("The sea chart still carries the blank chart's item component.");
            item.name = ItemName;
            // Resets the sold flag and amount copied from the donor.
            item.sold = false;
            item.amount = 0f;
            foreach (string label in new[] { "chart button", "chart texture" })
            {
                Transform tab = clone.transform.Find(label);
                if (tab) UnityEngine.Object.DestroyImmediate(tab.gameObject);
            }
            Transform surface = clone.transform.Find("Quad");
            surface.name = ChartParchment.SurfaceName;
            // Width becomes SurfaceWidth, height takes the fixed value and depth keeps the
            // donor's.
            surface.localScale = new Vector3(SurfaceWidth, 0.70789057f, surface.localScale.z);
            SaveablePrefab saveable = clone.GetComponent<SaveablePrefab>();
            // Points the saveable at the sea chart's own index and clears the instance and crate
            // ids copied from the donor.
            saveable.prefabIndex = ItemIndex;
            saveable.instanceId = 0;
            saveable.currentCrateId = 0;
            return clone;
        }

        private static IList<KeyValuePair<FieldInfo, object>> Capture(ShipItem source)
        {
            List<KeyValuePair<FieldInfo, object>> values = new List<KeyValuePair<FieldInfo, object>>();
            // One DeclaredOnly pass per type collects each field exactly once; fields declared in
            // subclasses of these types are not included.
            foreach (Type type in CopiedTypes)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance |
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    values.Add(new KeyValuePair<FieldInfo, object>(field, field.GetValue(source)));
            return values;
        }

        private static void Apply(ShipItem target, IList<KeyValuePair<FieldInfo, object>> values)
        {
            // Values are written in capture order through reflection, so private fields are set
            // too; the target must derive from every type the fields came from.
            foreach (KeyValuePair<FieldInfo, object> value in values)
                value.Key.SetValue(target, value.Value);
        }

    }
}

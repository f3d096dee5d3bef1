/*
 * Looks up islands in a fixed catalogue by exact id or by a folded form of their name, and picks
 * the island a chart feature displays, trying its id before its name. Outlines are shapes made of
 * rings of interleaved x,y floats, and a point is on an island when some shape holds it inside an
 * odd number of rings. Widths and sizes are worked out on first request and then kept in
 * per-island caches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
namespace ChartroomAtSea
{
    internal static partial class IslandCatalog
    {
        /// <summary>
        /// Built from All on the first ByName call; when two islands fold to the same name, the
        /// later one wins.
        /// </summary>
        static Dictionary<string, Island> byName;
        public static Island ByName(string name)
        { if (byName == null) { byName = new Dictionary<string, Island>(); foreach (var i in All) byName[NormalizeName(i.Name)] = i; }
          // A name that folds to nothing, such as null or only punctuation, returns null without a
          // lookup.
          string key = NormalizeName(name); return key.Length > 0 && byName.TryGetValue(key, out var island) ? island : null; }
        public static string NormalizeName(string value)
        { var result = new StringBuilder(); string text = (value ?? "").Normalize(NormalizationForm.FormKD);
          for (int i = 0; i < text.Length; i++) { var c = text[i]; if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue; c = char.ToLowerInvariant(c);
              if (c == '&') result.Append(" and "); else if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) result.Append(c); else result.Append(' '); }
          // Splitting and rejoining collapses runs of spaces and trims the ends, so "Île & Rock!"
          // becomes "ile and rock".
          return string.Join(" ", result.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)); }
        public static Island Shown(ChartFeature feature) { return feature.ShowIsland ? (Find(feature.IslandId) ?? ByName(feature.Name)) : null; }
        public static bool Contains(Island island, double dLon, double dLat)
        { foreach (var shape in island.Shapes) { int hits = 0; foreach (var ring in shape.Rings) if (Triangulator.Contains(ring, dLon, dLat)) hits++; if (hits % 2 == 1) return true; }
          return false; }
        static readonly Dictionary<Island, float> sizes = new Dictionary<Island, float>(), widths = new Dictionary<Island, float>();
        internal static readonly Island[] All = Data();
        public static float Width(Island island)
        {
            if (widths.TryGetValue(island, out float width)) return width;
            float minX = float.MaxValue, maxX = float.MinValue;
            // Even indices hold x values, and a trailing odd value is skipped.
            foreach (var shape in island.Shapes) foreach (var ring in shape.Rings) for (int index = 0; index + 1 < ring.Length; index += 2)
            { minX = Math.Min(minX, ring[index]); maxX = Math.Max(maxX, ring[index]); }
            return widths[island] = maxX - minX;
        }
        public static float Size(Island island)
        {
            if (sizes.TryGetValue(island, out float size)) return size;
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            foreach (var shape in island.Shapes) foreach (var ring in shape.Rings) for (int index = 0; index + 1 < ring.Length; index += 2)
            { minX = Math.Min(minX, ring[index]); maxX = Math.Max(maxX, ring[index]); minY = Math.Min(minY, ring[index + 1]); maxY = Math.Max(maxY, ring[index + 1]); }
            // Takes the larger of the two spans, so a 4 by 10 outline gives 10.
            return sizes[island] = Math.Max(maxX - minX, maxY - minY);
        }
        public static Island Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // The comparison is ordinal, so case must match, and the first match in catalogue
            // order is returned.
            foreach (var island in All) if (string.Equals(island.Id, id, StringComparison.Ordinal)) return island;
            return null;
        }
    }
}

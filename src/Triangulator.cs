/*
 * Fills and hit-tests the flat rings the chart draws: a ring is x,y pairs with an implicit closing
 * edge, in either winding. Triangulate clips ears and returns indices of the ring's points, three
 * per triangle (n-2 triangles for a simple ring); when no clean ear is left, as with collinear or
 * zero-area points, it cuts the sharpest remaining corner, so it always ends. Contains is the
 * even-odd rule.
 */
using System.Collections.Generic;

namespace ChartroomAtSea
{
    internal static class Triangulator
    {
        public static int[] Triangulate(float[] ring)
        {
            int n = ring == null ? 0 : ring.Length / 2;
            var result = new List<int>();
            if (n < 3) return result.ToArray();
            var left = new List<int>(n);
            for (int i = 0; i < n; i++) left.Add(i);
            // Ears are convex corners in the ring's own winding.
            double area = 0;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                area += ring[2 * i] * ring[2 * j + 1] - ring[2 * j] * ring[2 * i + 1];
            }
            double winding = area < 0 ? -1 : 1;
            while (left.Count > 3)
            {
                int count = left.Count, ear = -1, fallback = 0;
                double best = double.MinValue;
                for (int k = 0; k < count && ear < 0; k++)
                {
                    int a = left[(k + count - 1) % count], b = left[k], c = left[(k + 1) % count];
                    double turn = Cross(ring, a, b, c) * winding;
                    if (turn > best) { best = turn; fallback = k; }
                    if (turn <= 0) continue;
                    bool empty = true;
                    foreach (int p in left)
                        if (p != a && p != b && p != c && Inside(ring, p, a, b, c, winding)) { empty = false; break; }
                    if (empty) ear = k;
                }
                if (ear < 0) ear = fallback;
                result.Add(left[(ear + count - 1) % count]);
                result.Add(left[ear]);
                result.Add(left[(ear + 1) % count]);
                left.RemoveAt(ear);
            }
            result.Add(left[0]); result.Add(left[1]); result.Add(left[2]);
            return result.ToArray();
        }

        public static bool Contains(float[] ring, double x, double y)
        {
            bool inside = false;
            int n = ring == null ? 0 : ring.Length / 2;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                double xi = ring[2 * i], yi = ring[2 * i + 1], xj = ring[2 * j], yj = ring[2 * j + 1];
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
            }
            return inside;
        }

        private static double Cross(float[] r, int a, int b, int c)
        {
            return ((double)r[2 * b] - r[2 * a]) * ((double)r[2 * c + 1] - r[2 * a + 1])
                 - ((double)r[2 * b + 1] - r[2 * a + 1]) * ((double)r[2 * c] - r[2 * a]);
        }

        // On or inside the triangle a-b-c, which turns the ring's way.
        private static bool Inside(float[] r, int p, int a, int b, int c, double winding)
        {
            return Cross(r, a, b, p) * winding >= 0 && Cross(r, b, c, p) * winding >= 0 && Cross(r, c, a, p) * winding >= 0;
        }
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace DorroRa
{
    /// <summary>
    /// The rivers: the triangles of the pack's water materials, gathered by the stage build and
    /// indexed on a ground grid, and their flow each frame.
    /// </summary>
    public static class Water
    {
        public static float CurrentMps;
        public static bool Current;
        public static int SurfaceTris;

        const float Cell = 8f;
        static readonly Dictionary<long, List<Vector3>> cells = new Dictionary<long, List<Vector3>>();
        static readonly List<Material> materials = new List<Material>();
        static readonly List<Vector3> tris = new List<Vector3>();
        static float flow; // metres the current has carried the surfaces so far

        static long Key(int x, int z) { return ((long)x << 32) ^ (uint)z; }

        /// <summary>Storm's river and pond materials carry "water" in their names.</summary>
        public static bool IsWaterMaterial(string name)
        {
            return !string.IsNullOrEmpty(name) && name.IndexOf("water", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static void Clear()
        {
            cells.Clear(); materials.Clear(); tris.Clear(); SurfaceTris = 0;
        }

        /// <summary>Adds a water group's triangles (world space) and its material.</summary>
        public static void Add(Vector3[] v, int[] idx, Material m)
        {
            if (m && !materials.Contains(m)) materials.Add(m);
            for (int t = 0; t + 2 < idx.Length; t += 3)
            {
                Vector3 a = v[idx[t]], b = v[idx[t + 1]], c = v[idx[t + 2]];
                tris.Add(a); tris.Add(b); tris.Add(c);
                int x0 = Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x)) / Cell), x1 = Mathf.FloorToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x)) / Cell);
                int z0 = Mathf.FloorToInt(Mathf.Min(a.z, Mathf.Min(b.z, c.z)) / Cell), z1 = Mathf.FloorToInt(Mathf.Max(a.z, Mathf.Max(b.z, c.z)) / Cell);
                for (int x = x0; x <= x1; x++)
                    for (int z = z0; z <= z1; z++)
                    {
                        if (!cells.TryGetValue(Key(x, z), out var l)) cells[Key(x, z)] = l = new List<Vector3>();
                        l.Add(a); l.Add(b); l.Add(c);
                    }
                SurfaceTris++;
            }
        }

        public static bool Over(float x, float z) { return Over(x, z, out _); }

        /// <summary>True over a water surface, with the surface height there (the highest one).</summary>
        public static bool Over(float x, float z, out float y)
        {
            y = float.MinValue;
            if (!cells.TryGetValue(Key(Mathf.FloorToInt(x / Cell), Mathf.FloorToInt(z / Cell)), out var l)) return false;
            for (int i = 0; i + 2 < l.Count; i += 3)
            {
                Vector3 a = l[i], b = l[i + 1], c = l[i + 2];
                float d = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
                if (Mathf.Abs(d) < 1e-6f) continue;
                float u = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / d;
                float w = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / d;
                if (u < 0f || w < 0f || u + w > 1f) continue;
                y = Mathf.Max(y, u * a.y + w * b.y + (1f - u - w) * c.y);
            }
            return y > float.MinValue;
        }

        /// <summary>A random point on the river surfaces (false when the stage has none).</summary>
        internal static bool RandomPoint(System.Random rng, out Vector3 p)
        {
            p = Vector3.zero;
            if (tris.Count == 0) return false;
            int t = rng.Next(tris.Count / 3) * 3;
            float r1 = Mathf.Sqrt((float)rng.NextDouble()), r2 = (float)rng.NextDouble();
            p = (1f - r1) * tris[t] + r1 * (1f - r2) * tris[t + 1] + r1 * r2 * tris[t + 2];
            return true;
        }

        /// <summary>Every frame, still or flowing: the ripples on the river surfaces.</summary>
        public static void Tick()
        {
            if (SurfaceTris > 0) WaterRipples.Tick();
        }

        /// <summary>Still water (RiverCurrent 0): the surfaces rest at the offset they were built with.</summary>
        public static void TickPlain()
        {
            if (Current || flow == 0f) return;
            flow = 0f;
            Scroll();
        }

        /// <summary>The current: Storm's water textures move CurrentMps metres a second.</summary>
        public static void TickStorm()
        {
            if (!Current) return;
            flow += CurrentMps * Time.deltaTime;
            Scroll();
        }

        static void Scroll()
        {
            foreach (var m in materials) if (m) m.SetTextureOffset("_MainTex", new Vector2(0f, flow));
        }
    }
}

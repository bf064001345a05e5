/*
 * Builds a second collider mesh from terrain triangles that fall in 3 m grid cells listed in
 * GroundPatchCells.txt, and keeps point samples of props near teleporter plazas in 4 m cells to
 * answer whether a spot has clutter above it. The cell set loads lazily on first use, and the 24 m
 * coarse table is built from it on first need. Collect is called for each batch of terrain
 * triangles, then Finish turns the buffered triangles into Mesh and empties the buffers.
 * CollectClutter and CollectReconClutter fill the clutter tables that RingCluttered reads, and
 * ClearClutter resets the non-recon tables along with the PlazaCards pieces.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DorroRa
{
    /// <summary>
    /// Terrain collider backstop from GroundPatchCells.txt: triangles that
    /// touch a listed 3 m cell are copied into a second collider mesh.
    /// </summary>
    public static class GroundPatch
    {
        /// <summary>
        /// Listed 3 m cells, packed by Key. This stays null until Load runs, which is how the
        /// public entry points know to load it.
        /// </summary>
        private static HashSet<long> cells;
        public static Mesh Mesh;
        public static int Tris;
        /// <summary>
        /// Cell size, in metres, of the 4 m clutter grid used by every clutter table.
        /// </summary>
        private const float CC = 4f;

        /// <summary>
        /// Puts x in the high 32 bits and z, zero-extended, in the low 32 bits, so negative indices
        /// stay distinct. For example, (1, -1) gives 0x00000001_FFFFFFFF.
        /// </summary>
        private static long Key(int x, int z) { return ((long)x << 32) ^ (uint)z; }

        private static void Load()
        {
            // A missing file leaves the set empty, and then every patch query returns false and
            // Collect adds nothing. Duplicate cells collapse into one entry.
            cells = new HashSet<long>();
            string file = System.IO.Path.Combine(PelvitiaPlugin.AssetDir, "GroundPatchCells.txt");
            if (System.IO.File.Exists(file))
                foreach (string line in System.IO.File.ReadAllLines(file))
                {
                    // Each data line is "x z" in 3 m cell indices. Lines with fewer than two
                    // space-separated tokens are ignored, and a token that is not an integer makes
                    // int.Parse throw.
                    if (line.StartsWith("#")) continue;
                    var p = line.Split(' ');
                    if (p.Length >= 2) cells.Add(Key(int.Parse(p[0]), int.Parse(p[1])));
                }
            PelvitiaPlugin.Log("GROUNDPATCH cells=" + cells.Count);
        }

        private static bool In(Vector3 p)
        {
            // Does not load the cell set itself. It relies on Collect having called Load first.
            // Flooring keeps negative coordinates in the right cell: x = -0.5 gives cell -1.
            return cells.Contains(Key(Mathf.FloorToInt(p.x / 3f), Mathf.FloorToInt(p.z / 3f)));
        }

        /// <summary>
        /// Coarse 24 m cell table built from the patch cells; groups wholly
        /// outside it skip every per-cell check.
        /// </summary>
        private static HashSet<long> coarse;

        public static bool InPatch(Vector3 p)
        {
            // Loads the cell set on first use. A point at (7, y, 2) tests cell (2, 0).
            if (cells == null) Load();
            return cells.Contains(Key(Mathf.FloorToInt(p.x / 3f), Mathf.FloorToInt(p.z / 3f)));
        }

        public static bool GroupMayPatch(Vector3 lo, Vector3 hi)
        {
            if (cells == null) Load();
            if (cells.Count == 0) return false;
            // The coarse table is built once from cells and never rebuilt. A 3 m cell x = 10
            // starts at 30 m, which is coarse cell floor(30 / 24) = 1.
            if (coarse == null)
            {
                coarse = new HashSet<long>();
                foreach (long k in cells)
                {
                    // Reverses Key: the arithmetic shift restores a signed x, and masking the low
                    // word restores z.
                    int x = (int)(k >> 32), z = (int)(uint)(k & 0xffffffff);
                    coarse.Add(Key(Mathf.FloorToInt(x * 3f / 24f), Mathf.FloorToInt(z * 3f / 24f)));
                }
            }
            int x0 = Mathf.FloorToInt(lo.x / 24f), x1 = Mathf.FloorToInt(hi.x / 24f);
            int z0 = Mathf.FloorToInt(lo.z / 24f), z1 = Mathf.FloorToInt(hi.z / 24f);
            // When the box covers more than 40000 coarse cells, the method answers true instead of
            // scanning them all.
            if ((long)(x1 - x0 + 1) * (long)(z1 - z0 + 1) > 40000) return true;
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                    if (coarse.Contains(Key(x, z))) return true;
            return false;
        }

        /// <summary>
        /// Planar distance test between a bounds box and the teleporter
        /// plazas (x, z, radius), widened by the margin.
        /// </summary>
        public static bool GroupNearPlaza(Vector3 lo, Vector3 hi, float margin = 9f)
        {
            // Each plaza stores its centre in x and y and its radius in z. dx and dz are the gaps
            // from the centre to the box along each axis, and are 0 when the centre lies within
            // the box on that axis.
            foreach (var plaza in NavBake.TeleporterPlazas)
            {
                float r = plaza.z + margin;
                float dx = Mathf.Max(lo.x - plaza.x, 0f, plaza.x - hi.x);
                float dz = Mathf.Max(lo.z - plaza.y, 0f, plaza.y - hi.z);
                if (dx * dx + dz * dz <= r * r) return true;
            }
            return false;
        }

        /// <summary>
        /// Appends matching triangles from one mesh batch to the pv/pi buffers. Finish must be
        /// called after the last batch.
        /// </summary>
        public static void Collect(Vector3[] v, int[] idx)
        {
            if (cells == null) Load();
            if (cells.Count == 0) return;
            for (int t = 0; t + 2 < idx.Length; t += 3)
            {
                Vector3 a = v[idx[t]], b = v[idx[t + 1]], c = v[idx[t + 2]];
                float avgY = (a.y + b.y + c.y) / 3f;
                // Only triangles within the usable height band are copied.
                if (avgY < -10f || avgY > 140f) continue;
                // A triangle is taken if any corner or its centroid falls in a listed cell, so
                // triangles that only graze a cell are still included.
                if (!(In(a) || In(b) || In(c) || In((a + b + c) / 3f))) continue;
                // Each copied triangle gets three new vertices. Vertices are never shared between
                // triangles in the patch mesh.
                int s = pv.Count;
                pv.Add(a); pv.Add(b); pv.Add(c);
                pi.Add(s); pi.Add(s + 1); pi.Add(s + 2);
            }
        }

        /// <summary>
        /// With no collected triangles, Mesh becomes null and Tris keeps its previous value.
        /// Otherwise the buffers are copied out and cleared at the end, ready for the next round.
        /// </summary>
        public static void Finish()
        {
            if (pv.Count == 0) { Mesh = null; return; }
            Mesh = new Mesh { name = "pelvitia_groundpatch", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            var v = pv.ToArray(); var i = pi.ToArray();
            // Door openings are cut out of the patch collider as well.
            Doors.OnlyCutOnly = true;
            // OnlyCutOnly is set only for this CutHit call and is reset in the finally block, even
            // if CutHit throws. CutHit may replace both arrays, so Tris counts the indices after
            // the cut.
            try { if (Doors.List.Count > 0 && Doors.CutHit(ref v, ref i)) PelvitiaPlugin.Log("DOORS collision cut hit_groundpatch"); }
            finally { Doors.OnlyCutOnly = false; }
            Mesh.vertices = v; Mesh.SetTriangles(i, 0, true);
            Tris = i.Length / 3;
            PelvitiaPlugin.Log("GROUNDPATCH collision triangles=" + Tris);
            pv.Clear(); pi.Clear();
        }
        private static readonly List<Vector3> pv = new List<Vector3>();
        private static readonly List<int> pi = new List<int>();

        // ---- clutter scan: near-ground prop density gates plazas ----
        private static readonly Dictionary<long, List<Vector3>> clutter = new Dictionary<long, List<Vector3>>();
        // Soft items are checked against the smaller SoftRing; hard items
        // use HardRing.
        private static readonly Dictionary<long, List<Vector3>> softClutter = new Dictionary<long, List<Vector3>>();
        /// <summary>
        /// Horizontal search radii in metres for each clutter class. RingCluttered searches as far
        /// as the largest of the three.
        /// </summary>
        public static float HardRing = 9f, SoftRing = 7.5f;
        public static float ReconRing = 12f;
        public static int ClutterTris;
        public static int ReconClutterTris;

        /// <summary>
        /// Samples triangles near a plaza into 4 m clutter cells. Triangles
        /// are subdivided so long faces are covered, not just their corners.
        /// </summary>
        public static void CollectClutter(Vector3[] v, int[] idx, bool soft = false)
        {
            for (int t = 0; t + 2 < idx.Length; t += 3)
            {
                Vector3 a = v[idx[t]], b = v[idx[t + 1]], c = v[idx[t + 2]];
                Vector3 cen = (a + b + c) / 3f;
                bool near = false;
                foreach (var plaza in NavBake.TeleporterPlazas)
                {
                    // The centroid must lie within the plaza radius plus 30 m. Triangles outside
                    // that range add no samples and are not counted.
                    float dx = cen.x - plaza.x, dz = cen.z - plaza.y, r = plaza.z + 30f;
                    if (dx * dx + dz * dz <= r * r) { near = true; break; }
                }
                if (!near) continue;
                float longest = Mathf.Max((b - a).magnitude, (c - a).magnitude, (c - b).magnitude);
                // One subdivision per 1.5 m of the longest edge, capped at 40. A 4 m edge gives n
                // = 3, which is 10 samples on a barycentric grid.
                int n = Mathf.Clamp(Mathf.CeilToInt(longest / 1.5f), 1, 40);
                for (int i = 0; i <= n; i++)
                    for (int j = 0; j <= n - i; j++)
                    {
                        // For n = 1, the corner at a is replaced by the centroid, and the other
                        // two samples are b and c.
                        Vector3 p = n == 1 && i == 0 && j == 0
                            ? cen
                            : a + (b - a) * ((float)i / n) + (c - a) * ((float)j / n);
                        // Soft samples go to softClutter and hard ones to clutter, both keyed by
                        // the 4 m cell of the sample.
                        var dict = soft ? softClutter : clutter;
                        long k = Key(Mathf.FloorToInt(p.x / CC), Mathf.FloorToInt(p.z / CC));
                        if (!dict.TryGetValue(k, out var l)) dict[k] = l = new List<Vector3>();
                        l.Add(p);
                    }
                ClutterTris++;
            }
        }

        /// <summary>
        /// Rebuilds both recon tables from scratch on every call. Objects are taken only if their
        /// material name starts with "recon_", their mesh is readable, and their world bounds come
        /// within 12 m of a plaza's edge.
        /// </summary>
        public static void CollectReconClutter()
        {
            // Samples readable "recon_" meshes near a plaza: trees and
            // foliage count as soft, everything else as hard.
            reconHard.Clear(); reconSoft.Clear();
            ReconClutterTris = 0;
            foreach (var mf in Object.FindObjectsOfType<MeshFilter>())
            {
                var mr = mf.GetComponent<MeshRenderer>();
                var msh = mf.sharedMesh;
                if (mr == null || msh == null || mr.sharedMaterial == null || !msh.isReadable) continue;
                string mat = mr.sharedMaterial.name;
                if (!mat.StartsWith("recon_")) continue;
                Bounds b = mr.bounds;
                if (!GroupNearPlaza(b.min, b.max, 12f)) continue;
                bool soft = mat.StartsWith("recon_tree_") || FoliageSnap.IsFoliage(mat);
                var dict = soft ? reconSoft : reconHard;
                var rv = msh.vertices;
                var ri = msh.triangles;
                var xf = mf.transform;
                for (int t = 0; t + 2 < ri.Length; t += 3)
                {
                    // Vertices are moved into world space so the samples share coordinates with
                    // the other clutter tables.
                    Vector3 a = xf.TransformPoint(rv[ri[t]]), bq = xf.TransformPoint(rv[ri[t + 1]]), c = xf.TransformPoint(rv[ri[t + 2]]);
                    float longest = Mathf.Max((bq - a).magnitude, (c - a).magnitude, (c - bq).magnitude);
                    // This step is finer than CollectClutter's: one subdivision per metre, capped
                    // at 60.
                    int n = Mathf.Clamp(Mathf.CeilToInt(longest / 1f), 1, 60);
                    for (int i = 0; i <= n; i++)
                        for (int j = 0; j <= n - i; j++)
                        {
                            Vector3 p = n == 1 ? (a + bq + c) / 3f : a + (bq - a) * ((float)i / n) + (c - a) * ((float)j / n);
                            long k = Key(Mathf.FloorToInt(p.x / CC), Mathf.FloorToInt(p.z / CC));
                            if (!dict.TryGetValue(k, out var l)) dict[k] = l = new List<Vector3>();
                            l.Add(p);
                        }
                    ReconClutterTris++;
                }
            }
        }

        /// <summary>
        /// Clears only the non-recon tables. The recon tables are cleared by CollectReconClutter
        /// itself.
        /// </summary>
        public static void ClearClutter() { clutter.Clear(); softClutter.Clear(); ClutterTris = 0; PlazaCards.Pieces.Clear(); PlazaCards.PropObjects = 0; }
        private static readonly Dictionary<long, List<Vector3>> reconHard = new Dictionary<long, List<Vector3>>();
        private static readonly Dictionary<long, List<Vector3>> reconSoft = new Dictionary<long, List<Vector3>>();

        /// <summary>
        /// True if any clutter sample 0.4-6 m above the point lies within its
        /// class's ring (hard, recon, soft) of the point.
        /// </summary>
        public static bool RingCluttered(Vector3 p)
        {
            // The cells searched reach as far as the widest ring.
            float reach = Mathf.Max(HardRing, ReconRing, SoftRing);
            // With reach 12 and p.x = 10, the columns searched are floor(-2 / 4) = -1 through
            // floor(22 / 4) = 5.
            int x0 = Mathf.FloorToInt((p.x - reach) / CC), x1 = Mathf.FloorToInt((p.x + reach) / CC);
            int z0 = Mathf.FloorToInt((p.z - reach) / CC), z1 = Mathf.FloorToInt((p.z + reach) / CC);
            bool Hit(Dictionary<long, List<Vector3>> dict, long k, float ring)
            {
                if (!dict.TryGetValue(k, out var l)) return false;
                foreach (var q in l)
                {
                    float dy = q.y - p.y;
                    // Only samples between 0.4 m and 6 m above p count, so ground under p and
                    // canopy high overhead are ignored.
                    if (dy < 0.4f || dy > 6f) continue;
                    float dx = q.x - p.x, dz = q.z - p.z;
                    if (dx * dx + dz * dz <= ring * ring) return true;
                }
                return false;
            }
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                {
                    long k = Key(x, z);
                    // Both recon tables use ReconRing. The checks stop at the first table that has
                    // a hit.
                    if (Hit(clutter, k, HardRing) || Hit(reconHard, k, ReconRing)
                        || Hit(reconSoft, k, ReconRing) || Hit(softClutter, k, SoftRing))
                        return true;
                }
            return false;
        }
    }
}

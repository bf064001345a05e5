/*
 * Finds the vegetation cards that float above re-heighted ground and grounds them by moving them
 * down, removing them or adding a trunk under them. Run is a frame job that takes meshes queued
 * through Register since the last ClearStorm, plus readable cutout "_reconstructed" meshes under
 * the root. Collect splits each mesh into plants and settles those that five collider rays find
 * grounded. BuildGrid then fills ground cells for the rest, and Decide writes each verdict into
 * its Reg as vertex shifts (dy), dropped triangles (drop) or trunk specs. Apply and BuildTrunks
 * write these out only after every plant is decided, because plants share a Reg.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorroRa
{
    // Vegetation is placed as baked in its source and does not know that the terrain under it
    // was re heighted. A plant whose ground is far below its base, or that has nothing under it
    // at all, is moved down, given a trunk or removed so no plant floats in the air.
    public static class FoliageSnap
    {
        /// <summary>
        /// One source mesh under work: its vertices and triangle list, the world positions Collect
        /// fills in, and the dy and drop arrays Decide fills in for Apply to use.
        /// </summary>
        public sealed class Reg
        {
            public Mesh mesh;
            /// <summary>
            /// Vertices as stored in the mesh. When tr is null they are used directly as world
            /// positions.
            /// </summary>
            public Vector3[] v;
            public int[] idx;
            public string mat;
            public string src;
            public Transform tr;                // set only for reconstructed cards
            public Vector3[] world;
            public float[] dy;                  // per vertex shift to apply
            /// <summary>
            /// Each entry is the offset in idx of a triangle's first corner, which is the value
            /// Apply tests.
            /// </summary>
            public HashSet<int> drop;           // triangle indices to remove
        }

        /// <summary>
        /// Meshes queued by Register. Only the first Run after ClearStorm processes them.
        /// </summary>
        static readonly List<Reg> storm = new List<Reg>();
        static bool stormDone;

        /// <summary>
        /// Reset at the start of each Run. Supported counts trunk, card and added-trunk verdicts
        /// together.
        /// </summary>
        public static int Moved, Removed, Checked, Supported, Large;
        static StringBuilder report;

        public static bool Enabled = true;
        /// <summary>
        /// Empty means no CSV report. "auto" is replaced once by a path under the BepInEx root, and
        /// that path then persists.
        /// </summary>
        public static string ReportPath = "";
        // A plant whose base is no more than this above the lowest ground answer is left alone.
        public static float Tol = 0.12f;
        // a plant wider than this is not a single plant and is skipped
        public static float MaxPlantExtent = 34f;
        // A plant is never moved down further than this below the highest ground answer under it.
        public static float MaxUphillBury = 1.6f;
        /// <summary>
        /// Cell size of the ground triangle grid cellTris. For example, x = -1 falls in cell
        /// floor(-0.25) = -1.
        /// </summary>
        const float GC = 4f;

        // which source cards are vegetation: the stuff that grows rather than the scenery
        public static bool IsFoliage(string mat)
        {
            // Empty names and water materials never count as vegetation.
            if (string.IsNullOrEmpty(mat) || Water.IsWaterMaterial(mat)) return false;
            // Names containing "obj" are scenery, except the sd00aobj007 family that the list
            // below accepts.
            if (mat.Contains("obj") && !mat.StartsWith("sd00aobj007")) return false;
            if (mat.StartsWith("recon_") && !mat.StartsWith("recon_tree_")) return false;
            if (mat.StartsWith("pelvitia_")) return false;       // our own cards, never dirty them
            // All tests are case-sensitive substring or prefix matches on the material name.
            return mat.StartsWith("ki") || mat.Contains("ki0") || mat.Contains("qki") || mat.Contains("kusa") ||
                   mat.StartsWith("ha0") || mat.Contains("_ki") || mat.Contains("art0") || mat.Contains("art1") ||
                   mat.Contains("grass") || mat.StartsWith("sd00aobj007") ||
                   mat.StartsWith("tree_") || mat.StartsWith("recon_tree_");
        }

        // Called before a new build so the registered source plants of the previous run do not
        // accumulate, the trunks of the previous run are not built again and the ground cells of
        // the previous stage are refilled.
        public static void ClearStorm()
        {
            // Clearing cellTris matters because BuildGrid only fills cells whose keys are missing,
            // so stale cells would otherwise be reused.
            storm.Clear();
            stormDone = false;
            TrunkSpecs.Clear(); TrunkRadius.Clear();
            cellTris.Clear();
        }

        /// <summary>
        /// The arrays are kept by reference and read later by Run. With tr left null, the vertices
        /// are treated as world positions.
        /// </summary>
        public static void Register(Mesh m, Vector3[] v, int[] idx, string mat, string src)
        {
            storm.Add(new Reg { mesh = m, v = v, idx = idx, mat = mat, src = src });
        }

        // Trunks to build under canopies: x, z, bottom y, top y, with their radius.
        public static readonly List<Vector4> TrunkSpecs = new List<Vector4>();
        /// <summary>
        /// Parallel to TrunkSpecs by index. Each Vector4 packs x, z, bottom and top into its x, y,
        /// z and w.
        /// </summary>
        public static readonly List<float> TrunkRadius = new List<float>();

        // Runs as a frame job. Measures every plant first, then applies the changes.
        public static IEnumerator Run(Transform root)
        {
            if (!Enabled) yield break;
            float t0 = Time.realtimeSinceStartup;
            Checked = Removed = Moved = Supported = Large = 0;
            if (ReportPath == "auto") ReportPath = Path.Combine(Paths.BepInExRootPath, "PelvitiaFoliage.csv");
            // The header columns match the order Rep appends in.
            report = string.IsNullOrEmpty(ReportPath) ? null :
                new StringBuilder("src,mat,cx,cy,cz,base,height,extent,groundLo,groundHi,hits,action,dy\n");

            var regs = new List<Reg>();
            // Registered meshes are processed only once. After that, only reconstructed meshes
            // found under the root are handled.
            if (!stormDone) regs.AddRange(storm);
            // reconstructed cut out foliage cards under the root
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                var mr = mf.GetComponent<MeshRenderer>(); var m = mf.sharedMesh;
                // The mesh must be readable because its vertices and triangles are copied out
                // below.
                if (!mr || !m || !m.isReadable || !mr.sharedMaterial || !mf.name.EndsWith("_reconstructed")) continue;
                var mat = mr.sharedMaterial;
                // A cutout flag of 0.5 or more counts as on. Opaque reconstructed meshes are never
                // grounded.
                if (!mat.HasProperty("_EnableCutout") || mat.GetFloat("_EnableCutout") < 0.5f || !IsFoliage(mat.name)) continue;
                // Setting tr makes Collect work in world space and makes Apply convert the results
                // back to local space.
                regs.Add(new Reg { mesh = m, v = m.vertices, idx = m.triangles, mat = mat.name, src = mf.name, tr = mf.transform });
            }

            // --- pass one, build the plants ----------------------------------------------
            var plants = new List<Plant>();
            int si = 0;
            foreach (var r in regs)
            {
                Collect(r, plants);
                // Yields every 8 meshes, but only while the loader reports it is over its frame
                // budget.
                if (++si % 8 == 0 && PelvitiaLoader.OverBudget)
                {
                    PelvitiaLoader.Status("Pelvitia: grounding trees and bushes", "reading " + si + " / " + regs.Count);
                    yield return null;
                }
            }

            // plants that were not settled while collecting are decided against the ground grid
            var cand = new List<Plant>();
            // Candidates are the plants Collect left without a verdict.
            foreach (var p in plants) if (p.action == null) cand.Add(p);
            if (cand.Count > 0) { BuildGrid(cand); yield return null; }
            // The grid holds every plant except large skipped ones, settled plants included.
            // Candidates marked grounded earlier in the loop below can therefore support later
            // ones in CardUnder, so the order of cand affects the results.
            var grid = BuildPlantGrid(plants);
            si = 0;
            foreach (var p in cand)
            {
                Decide(p, grid);
                if (++si % 64 == 0 && PelvitiaLoader.OverBudget)
                {
                    PelvitiaLoader.Status("Pelvitia: grounding trees and bushes", si + " / " + cand.Count);
                    yield return null;
                }
            }

            // --- pass two, write the results ---------------------------------------------
            foreach (var r in regs) Apply(r);

            // A failed trunk build is only logged, so the report and cleanup still run.
            try { BuildTrunks(root); } catch (System.Exception e) { PelvitiaPlugin.Log("FOLIAGE trunks failed " + e.Message); }
            foreach (var p in plants) Rep(p);
            if (report != null) { try { File.WriteAllText(ReportPath, report.ToString()); } catch (System.Exception e) { PelvitiaPlugin.Log("FOLIAGE report failed " + e.Message); } }
            if (!stormDone)
            {
                foreach (var m in storm)
                {
                    if (m.mesh)
                    {
                        // Passing true releases the CPU copy and makes the mesh unreadable. This
                        // is why stormDone stops a later run from trying to read these meshes
                        // again.
                        m.mesh.UploadMeshData(true);
                    }
                    // Releases the working arrays of registered meshes, which are not processed
                    // again.
                    m.v = null; m.idx = null; m.world = null; m.dy = null;
                }
                stormDone = true;
                cellTris.Clear();
            }
            PelvitiaPlugin.Log("FOLIAGE snap meshes=" + regs.Count + " plants=" + Checked + " candidates=" + cand.Count +
                             " moved=" + Moved + " removed=" + Removed + " supported=" + Supported +
                             " large(skipped)=" + Large + " time=" + (Time.realtimeSinceStartup - t0).ToString("0.00") + "s");
        }

        // ----------------------------------------------------------------- pass one ------
        static void Collect(Reg r, List<Plant> outList)
        {
            var v = r.v; var idx = r.idx;
            // A mesh without at least one whole triangle yields no plants.
            if (v == null || idx == null || idx.Length < 3) return;
            var tr = r.tr;
            var w = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++) w[i] = tr ? tr.TransformPoint(v[i]) : v[i];
            r.world = w;
            // Union-find over vertices with path halving. Triangles that share a vertex end up
            // under one root, forming an island.
            var par = new int[v.Length];
            for (int i = 0; i < par.Length; i++) par[i] = i;
            int Find(int a) { while (par[a] != a) { par[a] = par[par[a]]; a = par[a]; } return a; }
            for (int i = 0; i + 2 < idx.Length; i += 3)
            {
                int b = Find(idx[i]);
                int a;
                a = Find(idx[i + 1]); if (a != b) par[a] = b; b = Find(b);
                a = Find(idx[i + 2]); if (a != b) par[a] = b;
            }
            var byIsland = new Dictionary<int, Plant>();
            for (int i = 0; i + 2 < idx.Length; i += 3)
            {
                int k = Find(idx[i]);
                // One Plant per island root. Its bounds start at the first corner seen and grow
                // with every corner.
                if (!byIsland.TryGetValue(k, out var p)) byIsland[k] = p = new Plant { reg = r, lo = w[idx[i]], hi = w[idx[i]] };
                // Stores the triangle's offset in idx, the same form used later by dy and drop.
                p.tris.Add(i);
                for (int q = 0; q < 3; q++)
                {
                    var pt = w[idx[i + q]];
                    p.lo = Vector3.Min(p.lo, pt); p.hi = Vector3.Max(p.hi, pt);
                }
            }
            // islands close to each other at the same base height are one plant
            var all = new List<Plant>(byIsland.Values);
            // A second union-find, this time over islands, to join cards that belong to one plant.
            var pr = new int[all.Count];
            for (int i = 0; i < pr.Length; i++) pr[i] = i;
            int FindGroup(int a) { while (pr[a] != a) { pr[a] = pr[pr[a]]; a = pr[a]; } return a; }
            var buckets = new Dictionary<long, List<int>>();
            for (int i = 0; i < all.Count; i++)
            {
                var c = (all[i].lo + all[i].hi) * 0.5f;
                // Island centres are bucketed into 3-unit xz cells.
                long k = Key(Mathf.FloorToInt(c.x / 3f), Mathf.FloorToInt(c.z / 3f));
                if (!buckets.TryGetValue(k, out var l)) buckets[k] = l = new List<int>();
                l.Add(i);
            }
            for (int i = 0; i < all.Count; i++)
            {
                var ci = (all[i].lo + all[i].hi) * 0.5f;
                int cx = Mathf.FloorToInt(ci.x / 3f), cz = Mathf.FloorToInt(ci.z / 3f);
                // The join distance is 15% of the island's wider side, clamped to 1..3: a 10-wide
                // island reaches 1.5, a 40-wide one reaches 3. Because it never exceeds the 3-unit
                // bucket size, searching the 3x3 neighbouring buckets finds every candidate.
                float reach = Mathf.Clamp(0.15f * Mathf.Max(all[i].hi.x - all[i].lo.x, all[i].hi.z - all[i].lo.z), 1f, 3f);
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (!buckets.TryGetValue(Key(cx + dx, cz + dz), out var lst)) continue;
                        foreach (var j in lst)
                        {
                            // Each pair is tested once, from its lower index.
                            if (j <= i) continue;
                            var cj = (all[j].lo + all[j].hi) * 0.5f;
                            if (new Vector2(cj.x - ci.x, cj.z - ci.z).sqrMagnitude > reach * reach) continue;
                            if (Mathf.Abs(all[j].lo.y - all[i].lo.y) >= 1.5f) continue; // not the same trunk
                            int a = FindGroup(i), b = FindGroup(j);
                            if (a != b) pr[a] = b;
                        }
                    }
            }
            var groups = new Dictionary<int, Plant>();
            for (int i = 0; i < all.Count; i++)
            {
                int k = FindGroup(i);
                // A group's bounds are the union of its islands' bounds, and its triangle list is
                // their concatenation.
                if (!groups.TryGetValue(k, out var g)) { groups[k] = g = new Plant { reg = r, lo = all[i].lo, hi = all[i].hi }; }
                else { g.lo = Vector3.Min(g.lo, all[i].lo); g.hi = Vector3.Max(g.hi, all[i].hi); }
                g.tris.AddRange(all[i].tris);
            }
            foreach (var p in groups.Values)
            {
                Checked++;
                outList.Add(p);
                float ext = Mathf.Max(p.hi.x - p.lo.x, p.hi.z - p.lo.z);
                var c = (p.lo + p.hi) * 0.5f;
                // Large plants get a verdict here, so they never become candidates and are never
                // changed.
                if (ext > MaxPlantExtent) { Large++; p.action = "large_skipped"; continue; }
                // Reconstructed plants outside the playable area are left alone. Registered plants
                // there still go on to be checked.
                if (!Recon.Playable(c.x, c.z) && r.tr) { p.action = "outside_own_cards"; continue; }
                // five collider probes over the footprint, a plant that all of them ground is settled here
                float srcGround = p.lo.y;
                // Sentinels. A plant with no hits keeps them until Decide overwrites both.
                p.glo = System.Single.MaxValue; p.ghi = System.Single.MinValue;
                // The probes sit at the centre and at ±35% of the extent along x and along z. A
                // plant 4 wide in x is probed at c.x ± 1.4.
                float esx = (p.hi.x - p.lo.x) * 0.35f, esz = (p.hi.z - p.lo.z) * 0.35f;
                for (int sI = 0; sI < 5; sI++)
                {
                    float sx = c.x + (sI == 1 ? esx : sI == 2 ? -esx : 0f);
                    float sz = c.z + (sI == 3 ? esz : sI == 4 ? -esz : 0f);
                    // Rays start 1.5 above the base and reach down 400 on the world layer,
                    // ignoring triggers. Ground higher than the start point is not seen.
                    if (Physics.Raycast(new Vector3(sx, srcGround + 1.5f, sz), Vector3.down, out var rh, 400f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    {
                        p.hits++; p.glo = Mathf.Min(p.glo, rh.point.y); p.ghi = Mathf.Max(p.ghi, rh.point.y);
                    }
                }
                // Settled only when all five probes hit and the base is at most Tol above the
                // lowest hit. A base of 10.1 over a lowest hit of 10.0 passes, and so does any
                // base sunk below the ground.
                if (p.hits == 5 && srcGround <= p.glo + Tol) { p.action = "ok"; p.grounded = true; }
            }
        }

        // ground cells hold the ground triangles as straight 3D triangles, built once and
        // reused by every plant
        static readonly Dictionary<long, List<Vector3>> cellTris = new Dictionary<long, List<Vector3>>();

        /// <summary>
        /// x goes into the high 32 bits and z, taken as unsigned, into the low 32, so a negative z
        /// does not spread its sign over x. Key(1, -1) is 0x1FFFFFFFF.
        /// </summary>
        static long Key(int x, int z) { return ((long)x << 32) ^ (uint)z; }

        static void BuildGrid(List<Plant> cand)
        {
            // Surfaces that render, the ground we own.
            var pack = StageBuilder.Pack; if (pack == null) return;
            // Only the cells that candidate bounds cover and that are not filled yet.
            var need = new HashSet<long>();
            foreach (var p in cand)
            {
                int x0 = Mathf.FloorToInt(p.lo.x / GC), x1 = Mathf.FloorToInt(p.hi.x / GC);
                int z0 = Mathf.FloorToInt(p.lo.z / GC), z1 = Mathf.FloorToInt(p.hi.z / GC);
                for (int x = x0; x <= x1; x++)
                    for (int z = z0; z <= z1; z++)
                    {
                        long k = Key(x, z);
                        if (!cellTris.ContainsKey(k)) need.Add(k);
                    }
            }
            if (need.Count == 0) return;
            // New cells start empty, so a cell with no ground is still marked as filled and is not
            // rebuilt.
            foreach (var k in need) cellTris[k] = new List<Vector3>();
            foreach (var g in pack.groups)
            {
                // Sky, alpha-blended and water groups are never treated as ground.
                if (g.group == "sky") continue;
                var m = pack.materials[g.mat];
                if (m.alpha) continue;
                if (Water.IsWaterMaterial(m.name)) continue;
                // pos is a flat xyz array. Multiplying an index by 3 gives its x offset, and +1
                // and +2 give y and z.
                var pos = g.pos; var gi = g.idx;
                for (int t = 0; t + 2 < gi.Length; t += 3)
                {
                    int a = gi[t] * 3, b = gi[t + 1] * 3, c = gi[t + 2] * 3;
                    int x0 = Mathf.FloorToInt(Mathf.Min(pos[a], Mathf.Min(pos[b], pos[c])) / GC);
                    int x1 = Mathf.FloorToInt(Mathf.Max(pos[a], Mathf.Max(pos[b], pos[c])) / GC);
                    int z0 = Mathf.FloorToInt(Mathf.Min(pos[a + 2], Mathf.Min(pos[b + 2], pos[c + 2])) / GC);
                    int z1 = Mathf.FloorToInt(Mathf.Max(pos[a + 2], Mathf.Max(pos[b + 2], pos[c + 2])) / GC);
                    // Triangles whose xz box covers more than 4096 cells, for example 64 x 64
                    // cells or 256 x 256 units, are skipped.
                    if ((x1 - x0 + 1) * (z1 - z0 + 1) > 4096) continue;      // a wall the size of a stage
                    for (int x = x0; x <= x1; x++)
                        for (int z = z0; z <= z1; z++)
                        {
                            if (!need.Contains(Key(x, z))) continue;
                            var l = cellTris[Key(x, z)];
                            // A triangle is copied into every needed cell its xz box covers, so
                            // the same triangle can appear in several cells.
                            l.Add(new Vector3(pos[a], pos[a + 1], pos[a + 2]));
                            l.Add(new Vector3(pos[b], pos[b + 1], pos[b + 2]));
                            l.Add(new Vector3(pos[c], pos[c + 1], pos[c + 2]));
                        }
                }
            }
        }

        // The render surface under a ground point (not its steep faces), highest point at
        // or below maxY, NaN for no ground there.
        static float RenderGround(float x, float z, float maxY)
        {
            // Only the one cell holding the point is searched.
            if (!cellTris.TryGetValue(Key(Mathf.FloorToInt(x / GC), Mathf.FloorToInt(z / GC)), out var l)) return float.NaN;
            float best = float.NaN;
            for (int i = 0; i + 2 < l.Count; i += 3)
            {
                var a = l[i]; var b = l[i + 1]; var c = l[i + 2];
                // Barycentric weights in the xz plane. A near-zero denominator means the triangle
                // is flat in top view, like a vertical wall, and it is skipped.
                float den = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
                if (Mathf.Abs(den) < 1e-6f) continue;
                float w0 = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / den;
                float w1 = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / den;
                float w2 = 1f - w0 - w1;
                // A negative weight means the point lies outside the triangle in top view.
                if (w0 < 0 || w1 < 0 || w2 < 0) continue;
                // A normal with |y| below 0.3 is steeper than about 72.5 degrees and does not
                // count as ground.
                if (Mathf.Abs(Vector3.Cross(b - a, c - a).normalized.y) < 0.3f) continue;
                float y = w0 * a.y + w1 * b.y + w2 * c.y;
                // Surfaces above maxY are ignored, so an overhang above the plant is not taken as
                // its ground.
                if (y > maxY) continue;
                if (float.IsNaN(best) || y > best) best = y;
            }
            return best;
        }

        // A render triangle lying wholly inside the plant's footprint that spans vertically
        // across its base counts as a trunk holding the plant.
        static bool TrunkUnder(Plant p)
        {
            var c = (p.lo + p.hi) * 0.5f;
            // The search box reaches 30% of the plant's extent on each side of the centre, at
            // least 0.5.
            float rx = Mathf.Max(0.5f, (p.hi.x - p.lo.x) * 0.3f), rz = Mathf.Max(0.5f, (p.hi.z - p.lo.z) * 0.3f);
            float plo = p.lo.y;
            for (int x = Mathf.FloorToInt((c.x - rx) / GC); x <= Mathf.FloorToInt((c.x + rx) / GC); x++)
                for (int z = Mathf.FloorToInt((c.z - rz) / GC); z <= Mathf.FloorToInt((c.z + rz) / GC); z++)
                {
                    if (!cellTris.TryGetValue(Key(x, z), out var l)) continue;
                    for (int i = 0; i + 2 < l.Count; i += 3)
                    {
                        var a = l[i]; var b = l[i + 1]; var q = l[i + 2];
                        float lx = Mathf.Min(a.x, Mathf.Min(b.x, q.x)), hx = Mathf.Max(a.x, Mathf.Max(b.x, q.x));
                        float lz = Mathf.Min(a.z, Mathf.Min(b.z, q.z)), hz = Mathf.Max(a.z, Mathf.Max(b.z, q.z));
                        // Only triangles lying wholly inside the box count, so wide ground faces
                        // that merely pass under the plant are excluded.
                        if (lx < c.x - rx || hx > c.x + rx || lz < c.z - rz || hz > c.z + rz) continue;
                        float ly = Mathf.Min(a.y, Mathf.Min(b.y, q.y)), hy = Mathf.Max(a.y, Mathf.Max(b.y, q.y));
                        if (hy < plo - 1.5f || ly > plo + 0.5f) continue;      // not under the roots
                        if (hy - ly <= 0.5f) continue;                          // a slab holds it, not structure
                        return true;
                    }
                }
            return false;
        }

        // plants bucketed into 8m cells by their centre
        static Dictionary<long, List<Plant>> BuildPlantGrid(List<Plant> plants)
        {
            var g = new Dictionary<long, List<Plant>>();
            foreach (var p in plants)
            {
                // Large skipped plants are left out, so they never support another plant.
                if (p.action == "large_skipped") continue;
                var c = (p.lo + p.hi) * 0.5f;
                long k = Key(Mathf.FloorToInt(c.x / 8f), Mathf.FloorToInt(c.z / 8f));
                if (!g.TryGetValue(k, out var l)) g[k] = l = new List<Plant>();
                l.Add(p);
            }
            return g;
        }

        // True when a grounded plant centred under this one reaches up to its base from below.
        static bool CardUnder(Plant p, Dictionary<long, List<Plant>> grid)
        {
            var c = (p.lo + p.hi) * 0.5f;
            // A supporter's centre must lie within 30% of this plant's extent, at least 0.6, on
            // each axis.
            float rx = Mathf.Max(0.6f, (p.hi.x - p.lo.x) * 0.3f), rz = Mathf.Max(0.6f, (p.hi.z - p.lo.z) * 0.3f);
            // 8-unit cells, searched over the 3x3 block around the centre.
            int x0 = Mathf.FloorToInt(c.x / 8f), z0 = Mathf.FloorToInt(c.z / 8f);
            for (int x = x0 - 1; x <= x0 + 1; x++)
                for (int z = z0 - 1; z <= z0 + 1; z++)
                {
                    if (!grid.TryGetValue(Key(x, z), out var l)) continue;
                    foreach (var q in l)
                    {
                        if (ReferenceEquals(q, p) || !q.grounded) continue;
                        var d = (q.lo + q.hi) * 0.5f;
                        if (Mathf.Abs(d.x - c.x) > rx || Mathf.Abs(d.z - c.z) > rz) continue;
                        // With a base of 10, a plant spanning 5 to 9.5 supports, while one
                        // spanning 9.2 to 12 does not, because it does not start more than 1
                        // below.
                        if (q.hi.y < p.lo.y - 1f) continue;       // below the roots
                        if (q.lo.y >= p.lo.y - 1f) continue;      // does not start below this one
                        return true;
                    }
                }
            return false;
        }

        // pass two: decide what happens to a plant the collider probes did not settle
        static void Decide(Plant p, Dictionary<long, List<Plant>> grid)
        {
            var c = (p.lo + p.hi) * 0.5f;
            float baseY = p.lo.y;
            bool inside = Recon.Playable(c.x, c.z);
            float ex = (p.hi.x - p.lo.x) * 0.35f, ez = (p.hi.z - p.lo.z) * 0.35f;
            float glo = float.MaxValue, ghi = float.MinValue;
            int hits = 0;
            // collider answer, raised to the render surface where that is higher
            for (int s = 0; s < 5; s++)
            {
                float sx = c.x + (s == 1 ? ex : s == 2 ? -ex : 0f);
                float sz = c.z + (s == 3 ? ez : s == 4 ? -ez : 0f);
                // Each probe takes the higher of the collider hit and the render surface at or
                // below base + 0.4. If there is no hit, it counts as a miss.
                float hit = float.NaN;
                if (Physics.Raycast(new Vector3(sx, baseY + 1.5f, sz), Vector3.down, out var rh, 400f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    hit = rh.point.y;
                float rg = RenderGround(sx, sz, baseY + 0.4f);
                if (!float.IsNaN(rg) && (float.IsNaN(hit) || rg > hit)) hit = rg;
                if (!float.IsNaN(hit)) { hits++; glo = Mathf.Min(glo, hit); ghi = Mathf.Max(ghi, hit); }
            }
            p.hits = hits;
            // With no hits, both ground values are reported as 0.
            p.glo = hits > 0 ? glo : 0f;
            p.ghi = hits > 0 ? ghi : 0f;
            // The same Tol test as in Collect, but using the combined heights and any number of
            // hits.
            if (hits > 0 && baseY <= glo + Tol) { p.action = "ok_render_ground"; p.grounded = true; return; }
            if (TrunkUnder(p)) { p.action = "trunk_support"; Supported++; p.grounded = true; return; }
            if (CardUnder(p, grid)) { p.action = "card_support"; Supported++; p.grounded = true; return; }
            // A reconstructed plant with partial ground is left unchanged.
            if (p.reg.tr && hits < 5) { p.action = "own_card_partial_ground_skipped"; return; }
            // nothing under the plant at all
            if (hits == 0)
            {
                // Only plants inside the playable area are removed. Those outside are only
                // reported.
                p.action = inside ? "removed_no_ground" : "outside_no_ground";
                if (inside)
                {
                    Removed++;
                    if (p.reg.drop == null) p.reg.drop = new HashSet<int>();
                    foreach (int t in p.tris) p.reg.drop.Add(t);
                }
                return;
            }
            var h = p.hi.y - p.lo.y;
            // How deep to sink below the lowest ground: 3% of the height, clamped to 0.12..0.45.
            // For h = 10, base 12, glo 10 and ghi 11, this gives max(9.7, 9.4) - 12 = -2.3.
            float kept = Mathf.Clamp(0.03f * h, 0.12f, 0.45f);
            float move = Mathf.Max(glo - kept, ghi - MaxUphillBury) - baseY;
            // A shift within Tol leaves the plant in place.
            if (move > -Tol) { p.action = "ok_slope"; p.grounded = true; return; }
            if (p.reg.tr && move < -2.5f) { p.action = "own_card_big_gap_skipped"; return; }
            // tall canopy cards far above their ground get a trunk instead of being moved
            if (!p.reg.tr && (p.reg.mat.StartsWith("ki007") || p.reg.mat.StartsWith("ki010")) && move < -2.5f)
            {
                float span = Mathf.Max(p.hi.x - p.lo.x, p.hi.z - p.lo.z);
                TrunkSpecs.Add(new Vector4(c.x, c.z, glo - 0.3f, baseY + 0.3f * h));
                // The radius is 6% of the wider side, clamped to 0.35..0.85.
                TrunkRadius.Add(Mathf.Clamp(0.06f * span, 0.35f, 0.85f));
                p.action = "trunk_added"; p.d = 0f; p.grounded = true; Supported++;
                return;
            }
            if (!p.reg.tr && OnRoadOrPad(c, baseY))
            {
                p.action = "removed_on_trail";
                Removed++;
                if (p.reg.drop == null) p.reg.drop = new HashSet<int>();
                foreach (int t in p.tris) p.reg.drop.Add(t);
                return;
            }
            // Narrow (under 0.6) yet tall (over 1.2) registered cards are removed rather than
            // moved.
            if (!p.reg.tr && Mathf.Min(p.hi.x - p.lo.x, p.hi.z - p.lo.z) < 0.6f && h > 1.2f)
            {
                p.action = "removed_sliver";
                Removed++;
                if (p.reg.drop == null) p.reg.drop = new HashSet<int>();
                foreach (int t in p.tris) p.reg.drop.Add(t);
                return;
            }
            p.action = "moved";
            p.d = move;
            p.grounded = true;
            Moved++;
            // Every vertex of a triangle belongs to exactly one island and so to one plant, which
            // gives each vertex at most one shift. Vertices outside any triangle keep 0.
            if (p.reg.dy == null) p.reg.dy = new float[p.reg.v.Length];
            foreach (int t in p.tris)
                for (int k = 0; k < 3; k++) p.reg.dy[p.reg.idx[t + k]] = move;
        }

        // a plant standing on a trail collider or near a registered pad
        static bool OnRoadOrPad(Vector3 c, float bse)
        {
            // A single ray from 1.5 above the base at the plant's centre. The collider name is
            // matched by substring.
            if (Physics.Raycast(new Vector3(c.x, bse + 1.5f, c.z), Vector3.down, out var hit, 400f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && hit.collider)
            {
                if (hit.collider.name.Contains("TrainingRoad") || hit.collider.name.Contains("TrainingLink")) return true;
            }
            foreach (var kv in Traversal.PadRegistry)
            {
                var pad = kv.Value.Key;
                // Any registered pad within 7 units horizontally (7² = 49) counts.
                if (new Vector2(pad.x - c.x, pad.z - c.z).sqrMagnitude < 49f) return true;
            }
            return false;
        }

        // One mesh of tapered trunks under the canopies recorded by Decide.
        public static void BuildTrunks(Transform root)
        {
            if (TrunkSpecs.Count == 0) return;
            var vs = new List<Vector3>(); var us = new List<Vector2>(); var tris = new List<int>();
            // Each trunk gets 9 pairs of bottom and top vertices. Pair 8 repeats pair 0's position
            // so the texture can wrap. The bottom ring is 1.15r wide and the top ring 0.7r.
            for (int t = 0; t < TrunkSpecs.Count; t++)
            {
                var s = TrunkSpecs[t]; float r = TrunkRadius[t];
                float a = s.z, b = s.w;
                int v0 = vs.Count;
                for (int k = 0; k <= 8; k++)
                {
                    float th = k * Mathf.PI * 2f / 8;
                    Vector3 dir = new Vector3(Mathf.Cos(th), 0, Mathf.Sin(th));
                    vs.Add(new Vector3(s.x, a, s.y) + dir * r * 1.15f);
                    vs.Add(new Vector3(s.x, b, s.y) + dir * r * 0.7f);
                    // u folds from 0.45 down to 0.03 and back around the ring. v repeats every 6
                    // units of height.
                    float u = 0.03f + 0.42f * Mathf.Abs(k / 8f * 2f - 1f);
                    us.Add(new Vector2(u, 0f)); us.Add(new Vector2(u, (b - a) / 6f));
                }
                for (int k = 0; k < 8; k++)
                {
                    // Two triangles per side and 8 sides, so 3 trunks give 54 vertices and 48
                    // triangles.
                    int i = v0 + k * 2; tris.Add(i); tris.Add(i + 1); tris.Add(i + 2); tris.Add(i + 2); tris.Add(i + 1); tris.Add(i + 3);
                }
            }
            var go = new GameObject("CanopyTrunks_reconstructed") { layer = LayerIndex.world.intVal };
            go.transform.SetParent(root, false);
            // 32-bit indices let one mesh hold more than 65535 vertices.
            var mesh = new Mesh { name = "canopy_trunks", indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(vs);
            mesh.SetUVs(0, us);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = Recon.Mat("tree_trunk", Recon.Tex("ki004_0.png"), new Color(0.55f, 0.47f, 0.4f), false);
            // Adds to the stage build's triangle and draw counters.
            StageBuilder.Tris += tris.Count / 3;
            StageBuilder.Draws++;
            PelvitiaPlugin.Log("FOLIAGE trunks under canopy cards=" + TrunkSpecs.Count);
            // Built once: a later run in the same build does not build these trunks again.
            TrunkSpecs.Clear(); TrunkRadius.Clear();
        }

        // writes the shifted vertices and the remaining triangles back to the mesh
        static void Apply(Reg r)
        {
            // Meshes with no moves and no drops are left untouched.
            if (r.dy == null && r.drop == null) return;
            var v = r.v; var w = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                // Unshifted vertices keep their stored values. Shifted ones move in world space
                // and are converted back to local space when tr is set.
                if (r.dy == null || r.dy[i] == 0) w[i] = v[i];
                else
                {
                    var p = r.world[i]; p.y += r.dy[i];
                    w[i] = r.tr ? r.tr.InverseTransformPoint(p) : p;
                }
            }
            // Vertices are rewritten even when only triangles were dropped.
            r.mesh.vertices = w;
            if (r.drop != null && r.drop.Count > 0)
            {
                var keep = new List<int>(r.idx.Length);
                // Keeps every triangle whose offset is not in drop, in the original order.
                for (int i = 0; i + 2 < r.idx.Length; i += 3)
                    if (!r.drop.Contains(i)) { keep.Add(r.idx[i]); keep.Add(r.idx[i + 1]); keep.Add(r.idx[i + 2]); }
                r.mesh.SetTriangles(keep, 0, true);
            }
            r.mesh.RecalculateBounds();
            // From here on, v holds the written vertices.
            r.v = w;
        }

        // one report line per plant
        static void Rep(Plant p)
        {
            if (report == null) return;
            var inv = CultureInfo.InvariantCulture;
            var c = (p.lo + p.hi) * 0.5f; var r = p.reg;
            // Commas in names become spaces so the CSV columns stay aligned. The invariant culture
            // keeps the decimal point a dot in every locale. A missing action is written as "?".
            report.Append(r.src.Replace(",", " ")).Append(',').Append(r.mat.Replace(",", " ")).Append(',')
                   .Append(c.x.ToString("0.0", inv)).Append(',').Append(c.y.ToString("0.0", inv)).Append(',').Append(c.z.ToString("0.0", inv)).Append(',')
                   .Append(p.lo.y.ToString("0.00", inv)).Append(',').Append((p.hi.y - p.lo.y).ToString("0.0", inv)).Append(',')
                   .Append(Mathf.Max(p.hi.x - p.lo.x, p.hi.z - p.lo.z).ToString("0.0", inv)).Append(',')
                   .Append(p.glo.ToString("0.00", inv)).Append(',').Append(p.ghi.ToString("0.00", inv)).Append(',')
                   .Append(p.hits).Append(',').Append(p.action ?? "?").Append(',').Append(p.d.ToString("0.00", inv)).Append('\n');
        }

        // one piece of vegetation, the connected islands of a card that form one plant
        sealed class Plant
        {
            /// <summary>
            /// tris holds offsets into reg.idx. glo and ghi are the lowest and highest ground
            /// answers, hits counts the probes that found ground, d is the vertical shift, and
            /// grounded marks a plant that CardUnder may treat as support.
            /// </summary>
            public Reg reg; public List<int> tris = new List<int>();
            public Vector3 lo, hi; public float glo, ghi; public int hits;
            public string action; public float d; public bool grounded;
        }
    }
}

/*
 * Removes terrain and prop triangles near teleporter plazas from a mesh's index buffer and
 * rebuilds them as separate small meshes. These are collected in Pieces and later turned into
 * GameObjects. Split cuts plaza terrain into 8 m cell cards, and SplitProps groups prop triangles
 * into connected, then overlapping, components. Both return the remaining indices for the caller's
 * main mesh. After Place creates one object per piece, each Tick call hides the pieces close to
 * the current teleporter and reshows the rest.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DorroRa
{
    /// <summary>
    /// Teleporter plaza cards: terrain triangles inside a plaza are cut into
    /// per-cell card meshes, and props near a plaza are split into whole
    /// connected pieces. Each piece is placed as its own object so it can be
    /// hidden while the teleporter sits on top of it.
    /// </summary>
    public static class PlazaCards
    {
        /// <summary>
        /// Here mat is the caller's material index, bounds are in the mesh's own space, and whole
        /// marks prop meshes, which use the wider hide ring in Tick.
        /// </summary>
        public sealed class Piece { public Mesh mesh; public int mat; public Bounds bounds; public bool whole; }
        public static readonly List<Piece> Pieces = new List<Piece>();
        /// <summary>
        /// live[i] is created from Pieces[i], and Tick relies on that index pairing. Pieces must
        /// keep the same order and count between Place and Tick.
        /// </summary>
        private static readonly List<GameObject> live = new List<GameObject>();
        /// <summary>
        /// The last teleporter and position handled by Tick, used to skip repeat work.
        /// </summary>
        private static Object lastTp;
        private static Vector3 lastPos;
        private const float Cell = 8f;   // card cell size in metres
        public static int PropObjects;
        /// <summary>
        /// Plazas hold the centre in x and y and the radius in z. The test is on the plane only and
        /// widens the radius by margin.
        /// </summary>
        private static bool NearPlaza(Vector3 m, float margin = 9f)
        {
            foreach (var z in NavBake.TeleporterPlazas)
            {
                float dx = m.x - z.x, dz = m.z - z.y, r = z.z + margin;
                if (dx * dx + dz * dz <= r * r) return true;
            }
            return false;
        }

        /// <summary>
        /// A triangle's centroid decides its side, so a triangle straddling the plaza edge goes
        /// wholly one way.
        /// </summary>
        public static int[] OutsidePlaza(Vector3[] v, int[] idx)
        {
            // Drop triangles inside a teleporter plaza; every other triangle is kept.
            var keep = new System.Collections.Generic.List<int>(idx.Length);
            for (int t = 0; t + 2 < idx.Length; t += 3)
            {
                Vector3 c = (v[idx[t]] + v[idx[t + 1]] + v[idx[t + 2]]) / 3f;
                if (!NearPlaza(c)) { keep.Add(idx[t]); keep.Add(idx[t + 1]); keep.Add(idx[t + 2]); }
            }
            return keep.ToArray();
        }

        /// <summary>
        /// The attribute arrays nr, u0, u1 and col are indexed by the same vertex indices as v, so
        /// each must be at least as long as the highest index used.
        /// </summary>
        public static int[] Split(Vector3[] v, Vector3[] nr, Vector2[] u0, Vector2[] u1, Color32[] col, int[] idx, int mat)
        {
            var keep = new List<int>(idx.Length);
            var cells = new Dictionary<long, List<int>>();
            for (int t = 0; t + 2 < idx.Length; t += 3)
            {
                Vector3 c = (v[idx[t]] + v[idx[t + 1]] + v[idx[t + 2]]) / 3f;
                if (!NearPlaza(c)) { keep.Add(idx[t]); keep.Add(idx[t + 1]); keep.Add(idx[t + 2]); continue; }
                // Same bit packing as GroundPatch's Key, here over 8 m cells of the centroid.
                long key = ((long)Mathf.FloorToInt(c.x / Cell) << 32) ^ (uint)Mathf.FloorToInt(c.z / Cell);
                if (!cells.TryGetValue(key, out var list)) cells[key] = list = new List<int>();
                list.Add(idx[t]); list.Add(idx[t + 1]); list.Add(idx[t + 2]);
            }
            // One card mesh per cell.
            foreach (var ci in cells.Values)
            {
                var map = new Dictionary<int, int>(); var cv = new List<Vector3>(); var cn = new List<Vector3>();
                var c0 = new List<Vector2>(); var c1 = new List<Vector2>(); var cc = new List<Color32>(); var ct = new List<int>();
                foreach (int s in ci)
                {
                    // Remaps the mesh's vertex indices to compact per-card indices, so a vertex
                    // shared by several triangles in the cell is copied once.
                    if (!map.TryGetValue(s, out int nv)) { nv = cv.Count; map[s] = nv; cv.Add(v[s]); cn.Add(nr[s]); c0.Add(u0[s]); c1.Add(u1[s]); cc.Add(col[s]); }
                    ct.Add(nv);
                }
                var m2 = new Mesh { name = "plazacard" };
                m2.SetVertices(cv); m2.SetNormals(cn); m2.SetUVs(0, c0); m2.SetUVs(1, c1); m2.SetColors(cc);
                m2.SetTriangles(ct, 0, true); m2.RecalculateTangents();
                // Foliage cards stay CPU-readable and are registered with
                // FoliageSnap; all other cards upload as immutable meshes.
                string matName = StageBuilder.Pack != null ? StageBuilder.Pack.materials[mat].name : "";
                if (FoliageSnap.IsFoliage(matName))
                {
                    FoliageSnap.Register(m2, cv.ToArray(), ct.ToArray(), matName, "plazacard");
                    m2.UploadMeshData(false);
                }
                else
                    m2.UploadMeshData(true);
                Pieces.Add(new Piece { mesh = m2, mat = mat, bounds = m2.bounds });
            }
            return keep.ToArray();
        }

        /// <summary>
        /// Props (trees, rocks) near a plaza: each connected piece is moved
        /// into its own whole mesh.
        /// </summary>
        public static int[] SplitProps(Vector3[] v, Vector3[] nr, Vector2[] u0, Vector2[] u1, Color32[] col, int[] idx, int mat)
        {
            // This uses a 30 m margin, wider than Split's 9 m. When nothing is near, the original
            // idx array itself is returned.
            var keep = new List<int>(idx.Length);
            var propTris = new List<int>();
            for (int t = 0; t + 2 < idx.Length; t += 3)
            {
                Vector3 c = (v[idx[t]] + v[idx[t + 1]] + v[idx[t + 2]]) / 3f;
                if (NearPlaza(c, 30f)) propTris.Add(t); else { keep.Add(idx[t]); keep.Add(idx[t + 1]); keep.Add(idx[t + 2]); }
            }
            if (propTris.Count == 0) return idx;

            // Connected components by shared vertices.
            var par = new Dictionary<int, int>();
            // Union-find over mesh vertex indices with path halving. Triangles connect only
            // through shared indices, not through equal positions.
            int Find(int a) { if (!par.ContainsKey(a)) par[a] = a; while (par[a] != a) { par[a] = par[par[a]]; a = par[a]; } return a; }
            // Joins the roots of the second and third corners onto the first corner's root.
            foreach (int t in propTris) { int ra = Find(idx[t]); par[Find(idx[t + 1])] = ra; par[Find(idx[t + 2])] = ra; }
            var entries = new Dictionary<int, List<int>>();
            foreach (int t in propTris) { int r = Find(idx[t]); if (!entries.TryGetValue(r, out var e)) entries[r] = e = new List<int>(); e.Add(idx[t]); e.Add(idx[t + 1]); e.Add(idx[t + 2]); }
            var clusters = new List<int>(entries.Keys);
            var eb = new List<Bounds>();
            foreach (int k in clusters)
            {
                var tri = entries[k];
                var b3 = new Bounds(v[tri[0]], Vector3.zero);
                foreach (int j in tri) b3.Encapsulate(v[j]);
                // Bounds.Expand grows the total size by 0.3 m, so pieces that touch or nearly
                // touch overlap.
                b3.Expand(0.3f);                    // contacts as overlap
                eb.Add(b3);
            }
            // Merge components whose expanded bounds overlap, using a 4 m
            // bin grid; components spanning more than 400 bins are not merged.
            var cp = new int[clusters.Count];
            for (int i = 0; i < cp.Length; i++) cp[i] = i;
            int G(int a) { while (cp[a] != a) { cp[a] = cp[cp[a]]; a = cp[a]; } return a; }
            var bins = new Dictionary<long, List<int>>();
            for (int i = 0; i < clusters.Count; i++)
            {
                var b3 = eb[i];
                int mnx = Mathf.FloorToInt(b3.min.x / 4f), mxx = Mathf.FloorToInt(b3.max.x / 4f);
                int mnz = Mathf.FloorToInt(b3.min.z / 4f), mxz = Mathf.FloorToInt(b3.max.z / 4f);
                // A box over more than 400 bins (for example 84 m by 84 m) is never entered in any
                // bin, so it cannot merge with anything.
                if ((mxx - mnx + 1) * (mxz - mnz + 1) > 400) continue;
                for (int bx = mnx; bx <= mxx; bx++)
                    for (int bz = mnz; bz <= mxz; bz++)
                    {
                        long bk = ((long)bx << 32) ^ (uint)bz;
                        if (!bins.TryGetValue(bk, out var ids)) bins[bk] = ids = new List<int>();
                        // Each cluster is tested only against clusters already in this bin, so
                        // each intersecting pair is found when the later one is added.
                        foreach (int j in ids)
                        {
                            if (!eb[i].Intersects(eb[j])) continue;
                            int ri = G(i), rj = G(j);
                            if (ri != rj) { cp[ri] = rj; }
                        }
                        ids.Add(i);
                    }
            }
            var comps = new Dictionary<int, List<int>>();
            for (int i = 0; i < clusters.Count; i++)
            {
                int r = G(i);
                if (!comps.TryGetValue(r, out var g)) comps[r] = g = new List<int>();
                g.AddRange(entries[clusters[i]]);
            }
            // One whole prop mesh per merged component.
            foreach (var comp in comps.Values)
            {
                // Flat, wide pieces (discs, low platforms) stay as plain
                // terrain triangles.
                {
                    Vector3 mn = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), mx = -mn;
                    foreach (int j in comp) { mn = Vector3.Min(mn, v[j]); mx = Vector3.Max(mx, v[j]); }
                    // For example, a 6 m by 6 m disc only 0.2 m tall returns to the main mesh
                    // instead of becoming a prop object.
                    if (mx.y - mn.y < 0.5f &&
                        Mathf.Min(mx.x - mn.x, mx.z - mn.z) > 2f)
                    {
                        keep.AddRange(comp);   // plain terrain triangles, as before
                        continue;
                    }
                }
                var map = new Dictionary<int, int>();
                var cv = new List<Vector3>(); var cn = new List<Vector3>();
                var c0 = new List<Vector2>(); var c1 = new List<Vector2>(); var cc = new List<Color32>();
                var ct = new List<int>();
                foreach (int s in comp)
                {
                    if (!map.TryGetValue(s, out int nv)) { nv = cv.Count; map[s] = nv; cv.Add(v[s]); cn.Add(nr[s]); c0.Add(u0[s]); c1.Add(u1[s]); cc.Add(col[s]); }
                    ct.Add(nv);
                }
                var m2 = new Mesh { name = "plazaprop" };
                // Large merged props need 32-bit indices.
                if (cv.Count > 65000) m2.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                m2.SetVertices(cv); m2.SetNormals(cn); m2.SetUVs(0, c0); m2.SetUVs(1, c1); m2.SetColors(cc);
                m2.SetTriangles(ct, 0, true); m2.RecalculateTangents();
                m2.UploadMeshData(true);
                Pieces.Add(new Piece { mesh = m2, mat = mat, bounds = m2.bounds, whole = true });
                PropObjects++;
            }
            return keep.ToArray();
        }

        /// <summary>
        /// Resetting lastTp makes the next Tick evaluate every new object. Earlier objects are
        /// dropped from live but not destroyed here.
        /// </summary>
        public static void Place(Transform parent, System.Func<int, Material> mat, int layer)
        {
            live.Clear(); lastTp = null;
            foreach (var p in Pieces)
            {
                var go = new GameObject("plazacard");
                go.transform.SetParent(parent, false);
                go.layer = layer;
                go.AddComponent<MeshFilter>().sharedMesh = p.mesh;
                var r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = mat(p.mat);
                live.Add(go);
            }
            if (Pieces.Count > 0) PelvitiaPlugin.Log("PLAZACARDS pieces=" + Pieces.Count + " (whole prop objects=" + PropObjects + ")");
        }

        /// <summary>
        /// Hides every piece whose bounds come within the hide ring around the
        /// teleporter (10.5 m for whole props, 9.5 m for cells). Re-runs only
        /// when the teleporter changes or moves.
        /// </summary>
        public static void Tick()
        {
            var tp = TeleporterInteraction.instance;
            // The check on tp uses Unity's null test, so a destroyed teleporter also returns
            // early.
            if (!tp || live.Count == 0) return;
            var tpos = tp.transform.position;
            // Skips work when it is the same teleporter and it moved less than 1 m.
            if (Object.ReferenceEquals(tp, lastTp) && (tpos - lastPos).sqrMagnitude < 1f) return;
            lastTp = tp; lastPos = tpos;
            int hidden = 0;
            for (int i = 0; i < live.Count; i++)
            {
                var go = live[i]; if (!go) continue;
                var b = Pieces[i].bounds;
                // Setting the query height to the box centre makes the test purely horizontal. For
                // bounds spanning x 0..8 and z 0..8 with the teleporter at (12, 4), the closest
                // point is (8, 4), which is 4 m away, so the piece is hidden.
                var cq = b.ClosestPoint(new Vector3(tpos.x, b.center.y, tpos.z));
                float ring = Pieces[i].whole ? 10.5f : 9.5f;
                bool inb = (cq.x - tpos.x) * (cq.x - tpos.x) + (cq.z - tpos.z) * (cq.z - tpos.z) <= ring * ring;
                // Pieces outside the ring are made active again, so a moved teleporter reveals the
                // pieces it no longer covers.
                go.SetActive(!inb);
                if (inb) hidden++;
            }
            PelvitiaPlugin.Log("PLAZACARDS teleporter at " + tpos.ToString("F0") + " hid " + hidden + " card cells");
        }
    }
}

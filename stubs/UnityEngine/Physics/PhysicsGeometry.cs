// Stand-in helper for UnityEngine's physics queries: plain ray/sphere/segment/triangle maths and a per-mesh BVH — not the engine's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class PhysGeo
    {
        // Ray against triangle (Möller–Trumbore, both sides). front: the ray meets the side that
        // Cross(b - a, c - a) points to.
        public static bool RayTri(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, float maxT,
            out float t, out float u, out float v, out bool front)
        {
            t = u = v = 0f; front = false;
            Vector3 e1 = b - a, e2 = c - a;
            Vector3 p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (det > -1e-12f && det < 1e-12f) return false;
            float inv = 1f / det;
            Vector3 s = o - a;
            u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 q = Vector3.Cross(s, e1);
            v = Vector3.Dot(d, q) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, q) * inv;
            if (t < 0f || t > maxT) return false;
            front = Vector3.Dot(Vector3.Cross(e1, e2), d) < 0f;
            return true;
        }

        // Ray entering a sphere from outside; false when the origin is inside or it misses.
        public static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, float maxT, out float t)
        {
            t = 0f;
            Vector3 m = o - c;
            float cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f) return false;
            float b = Vector3.Dot(m, d);
            if (b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            return t >= 0f && t <= maxT;
        }

        // Ray entering a capsule (segment p-q, radius r) from outside.
        public static bool RayCapsule(Vector3 o, Vector3 d, Vector3 p, Vector3 q, float r, float maxT, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.up;
            if (SegPointDistSq(p, q, o) <= r * r) return false;
            float best = float.PositiveInfinity; Vector3 bn = Vector3.up;
            Vector3 ax = q - p; float len = ax.magnitude;
            if (len > 1e-6f)
            {
                Vector3 w = ax / len;
                Vector3 m = o - p;
                Vector3 dp = d - w * Vector3.Dot(d, w), mp = m - w * Vector3.Dot(m, w);
                float A = Vector3.Dot(dp, dp), B = Vector3.Dot(mp, dp), C = Vector3.Dot(mp, mp) - r * r;
                if (A > 1e-12f)
                {
                    float disc = B * B - A * C;
                    if (disc >= 0f)
                    {
                        float tt = (-B - (float)Math.Sqrt(disc)) / A;
                        if (tt >= 0f)
                        {
                            Vector3 hp = o + d * tt;
                            float s = Vector3.Dot(hp - p, w);
                            if (s >= 0f && s <= len) { best = tt; bn = (hp - (p + w * s)).normalized; }
                        }
                    }
                }
            }
            if (RaySphere(o, d, p, r, maxT, out float t1) && t1 < best) { best = t1; bn = (o + d * t1 - p).normalized; }
            if (RaySphere(o, d, q, r, maxT, out float t2) && t2 < best) { best = t2; bn = (o + d * t2 - q).normalized; }
            if (best > maxT) return false;
            t = best; n = bn;
            return true;
        }

        public static Vector3 ClosestOnSeg(Vector3 p, Vector3 q, Vector3 x)
        {
            Vector3 ab = q - p;
            float l2 = Vector3.Dot(ab, ab);
            if (l2 < 1e-12f) return p;
            float s = Vector3.Dot(x - p, ab) / l2;
            s = s < 0f ? 0f : s > 1f ? 1f : s;
            return p + ab * s;
        }

        public static float SegPointDistSq(Vector3 p, Vector3 q, Vector3 x) => (ClosestOnSeg(p, q, x) - x).sqrMagnitude;

        // Squared distance between segments p1-q1 and p2-q2.
        public static float SegSegDistSq(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            if (a <= 1e-12f && e <= 1e-12f) return Vector3.Dot(r, r);
            if (a <= 1e-12f) { s = 0f; t = Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f) { t = 0f; s = Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), den = a * e - b * b;
                    s = den > 1e-12f ? Clamp01((b * f - c * e) / den) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Clamp01((b - c) / a); }
                }
            }
            return (p1 + d1 * s - (p2 + d2 * t)).sqrMagnitude;
        }

        static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;

        // Closest point on triangle abc to p.
        public static Vector3 ClosestOnTri(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float den = 1f / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }

        // Squared distance between segment p-q and triangle abc.
        public static float SegTriDistSq(Vector3 p, Vector3 q, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 d = q - p; float len = d.magnitude;
            if (len > 1e-6f && RayTri(p, d / len, a, b, c, len, out _, out _, out _, out _)) return 0f;
            float best = (ClosestOnTri(p, a, b, c) - p).sqrMagnitude;
            if (len > 1e-6f)
            {
                best = Math.Min(best, (ClosestOnTri(q, a, b, c) - q).sqrMagnitude);
                best = Math.Min(best, SegSegDistSq(p, q, a, b));
                best = Math.Min(best, SegSegDistSq(p, q, b, c));
                best = Math.Min(best, SegSegDistSq(p, q, c, a));
            }
            return best;
        }

        // A sphere of radius r moving from o along unit d meets triangle abc first at t (its centre
        // then at o + d t). The face counts only from its front unless twoSided. A triangle the sphere
        // already touches at the start is skipped, like Unity's casts.
        public static bool SweepSphereTri(Vector3 o, Vector3 d, float r, Vector3 a, Vector3 b, Vector3 c, float maxT, bool twoSided,
            out float t, out Vector3 n, out Vector3 point)
        {
            t = float.PositiveInfinity; n = Vector3.up; point = Vector3.zero;
            Vector3 cp0 = ClosestOnTri(o, a, b, c);
            if ((cp0 - o).sqrMagnitude <= r * r) return false;
            Vector3 fn = Vector3.Cross(b - a, c - a);
            float fl = fn.magnitude;
            if (fl < 1e-12f) return false;
            fn /= fl;
            float dn = Vector3.Dot(d, fn);
            bool found = false;
            // Face: the sphere touches the plane offset by r on the side it comes from.
            if (dn < 0f || (twoSided && dn > 0f))
            {
                Vector3 side = dn < 0f ? fn : -fn;
                float dist = Vector3.Dot(o - a, side);
                if (dist >= r)
                {
                    float tt = (dist - r) / -Vector3.Dot(d, side);
                    Vector3 cpt = o + d * tt - side * r;
                    if (tt <= maxT && PointInTri(cpt, a, b, c, fn)) { t = tt; n = side; point = cpt; found = true; }
                }
            }
            if (found) return true;
            if (!twoSided && dn >= 0f) return false;
            // Edges and corners: the centre's ray against capsules round the edges.
            EdgeHit(o, d, a, b, r, maxT, ref t, ref n, ref point, ref found);
            EdgeHit(o, d, b, c, r, maxT, ref t, ref n, ref point, ref found);
            EdgeHit(o, d, c, a, r, maxT, ref t, ref n, ref point, ref found);
            return found;
        }

        static void EdgeHit(Vector3 o, Vector3 d, Vector3 p, Vector3 q, float r, float maxT, ref float t, ref Vector3 n, ref Vector3 point, ref bool found)
        {
            if (RayCapsule(o, d, p, q, r, maxT, out float tt, out Vector3 nn) && tt < t)
            {
                t = tt; n = nn; point = o + d * tt - nn * r; found = true;
            }
        }

        static bool PointInTri(Vector3 p, Vector3 a, Vector3 b, Vector3 c, Vector3 n)
        {
            if (Vector3.Dot(Vector3.Cross(b - a, p - a), n) < -1e-9f) return false;
            if (Vector3.Dot(Vector3.Cross(c - b, p - b), n) < -1e-9f) return false;
            if (Vector3.Dot(Vector3.Cross(a - c, p - c), n) < -1e-9f) return false;
            return true;
        }

        // Ray against axis-aligned box [mn, mx]; tEnter may be negative when the origin is inside.
        public static bool RayAabb(Vector3 o, Vector3 invD, Vector3 mn, Vector3 mx, float maxT, out float tEnter)
        {
            float t0 = 0f, t1 = maxT;
            tEnter = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z;
                float di = i == 0 ? invD.x : i == 1 ? invD.y : invD.z;
                float lo = i == 0 ? mn.x : i == 1 ? mn.y : mn.z;
                float hi = i == 0 ? mx.x : i == 1 ? mx.y : mx.z;
                if (float.IsInfinity(di))
                {
                    if (oi < lo || oi > hi) return false;
                    continue;
                }
                float ta = (lo - oi) * di, tb = (hi - oi) * di;
                if (ta > tb) { float s = ta; ta = tb; tb = s; }
                if (ta > t0) t0 = ta;
                if (tb < t1) t1 = tb;
                if (t0 > t1) return false;
            }
            tEnter = t0;
            return true;
        }

        public static Vector3 Inv(Vector3 d) => new Vector3(1f / d.x, 1f / d.y, 1f / d.z);

        public static bool AabbOverlap(Vector3 amin, Vector3 amax, Vector3 bmin, Vector3 bmax)
            => amin.x <= bmax.x && amax.x >= bmin.x && amin.y <= bmax.y && amax.y >= bmin.y && amin.z <= bmax.z && amax.z >= bmin.z;
    }

    // Bounding volume hierarchy over a mesh's triangles in the mesh's own space, built once per
    // baked mesh (a MeshCollider bakes its mesh when sharedMesh is assigned, as Unity does).
    internal sealed class MeshBvh
    {
        public readonly Vector3[] V;
        public readonly int[] T;
        public Vector3 Min, Max;
        // Nodes: bounds, then either children (left >= 0) or a triangle range.
        Vector3[] nMin, nMax;
        int[] nLeft, nRight, nStart, nCount;
        int[] order;
        int nodeCount;

        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Mesh, MeshBvh> cache = new System.Runtime.CompilerServices.ConditionalWeakTable<Mesh, MeshBvh>();

        public static MeshBvh For(Mesh m)
        {
            if (!m) return null;
            if (cache.TryGetValue(m, out var b)) return b;
            b = new MeshBvh(m.vertices, m.triangles);
            cache.Add(m, b);
            return b;
        }

        public static void Forget(Mesh m) { if (!ReferenceEquals(m, null)) cache.Remove(m); }

        MeshBvh(Vector3[] v, int[] t)
        {
            V = v; T = t;
            int n = t.Length / 3;
            for (int i = 0; i < n * 3; i++) if (t[i] < 0 || t[i] >= v.Length) { n = 0; break; }
            order = new int[n];
            for (int i = 0; i < n; i++) order[i] = i;
            int cap = Math.Max(1, 2 * n);
            nMin = new Vector3[cap]; nMax = new Vector3[cap];
            nLeft = new int[cap]; nRight = new int[cap]; nStart = new int[cap]; nCount = new int[cap];
            tmin = new Vector3[n]; tmax = new Vector3[n];
            var cx = new float[n]; var cy = new float[n]; var cz = new float[n];
            float mnx = float.MaxValue, mny = float.MaxValue, mnz = float.MaxValue, mxx = float.MinValue, mxy = float.MinValue, mxz = float.MinValue;
            for (int i = 0; i < n; i++)
            {
                Vector3 a = v[t[3 * i]], b = v[t[3 * i + 1]], c = v[t[3 * i + 2]];
                tmin[i] = new Vector3(Math.Min(a.x, Math.Min(b.x, c.x)), Math.Min(a.y, Math.Min(b.y, c.y)), Math.Min(a.z, Math.Min(b.z, c.z)));
                tmax[i] = new Vector3(Math.Max(a.x, Math.Max(b.x, c.x)), Math.Max(a.y, Math.Max(b.y, c.y)), Math.Max(a.z, Math.Max(b.z, c.z)));
                cx[i] = (a.x + b.x + c.x) / 3f; cy[i] = (a.y + b.y + c.y) / 3f; cz[i] = (a.z + b.z + c.z) / 3f;
                mnx = Math.Min(mnx, cx[i]); mny = Math.Min(mny, cy[i]); mnz = Math.Min(mnz, cz[i]);
                mxx = Math.Max(mxx, cx[i]); mxy = Math.Max(mxy, cy[i]); mxz = Math.Max(mxz, cz[i]);
            }
            // Triangles ordered along a Morton curve of their centres, then split in halves.
            var codes = new long[n];
            float ext = Math.Max(mxx - mnx, Math.Max(mxy - mny, mxz - mnz));
            float sx = ext > 0f ? 1023f / ext : 0f, sy = sx, sz = sx;
            for (int i = 0; i < n; i++)
                codes[i] = ((long)Morton((uint)((cx[i] - mnx) * sx), (uint)((cy[i] - mny) * sy), (uint)((cz[i] - mnz) * sz)) << 32) | (uint)i;
            Array.Sort(codes, order);
            if (n > 0) Build(0, n);
            tmin = tmax = null;
            Min = n > 0 ? nMin[0] : Vector3.zero; Max = n > 0 ? nMax[0] : Vector3.zero;
        }

        Vector3[] tmin, tmax;

        static uint Spread(uint x)
        {
            x &= 1023u;
            x = (x | (x << 16)) & 0x030000FFu;
            x = (x | (x << 8)) & 0x0300F00Fu;
            x = (x | (x << 4)) & 0x030C30C3u;
            x = (x | (x << 2)) & 0x09249249u;
            return x;
        }
        static uint Morton(uint x, uint y, uint z) => Spread(x) | (Spread(y) << 1) | (Spread(z) << 2);

        int Build(int start, int count)
        {
            int id = nodeCount++;
            nStart[id] = start; nCount[id] = count; nLeft[id] = -1; nRight[id] = -1;
            if (count <= 6)
            {
                Vector3 mn = tmin[order[start]], mx = tmax[order[start]];
                for (int i = start + 1; i < start + count; i++) { mn = Vector3.Min(mn, tmin[order[i]]); mx = Vector3.Max(mx, tmax[order[i]]); }
                nMin[id] = mn; nMax[id] = mx;
                return id;
            }
            int half = count / 2;
            int l = Build(start, half), r = Build(start + half, count - half);
            nLeft[id] = l; nRight[id] = r;
            nMin[id] = Vector3.Min(nMin[l], nMin[r]); nMax[id] = Vector3.Max(nMax[l], nMax[r]);
            return id;
        }

        // Nearest triangle hit by the ray (local space, any direction length; t in those units).
        // The front of a triangle is the side Cross(b - a, c - a) points to.
        public bool Raycast(Vector3 o, Vector3 d, float maxT, bool backfaces, out float t, out int tri, out float u, out float v)
        {
            t = maxT; tri = -1; u = v = 0f;
            if (nodeCount == 0) return false;
            Vector3 inv = PhysGeo.Inv(d);
            var stack = new Stack<int>();
            stack.Push(0);
            while (stack.Count > 0)
            {
                int id = stack.Pop();
                if (!PhysGeo.RayAabb(o, inv, nMin[id], nMax[id], t, out _)) continue;
                if (nLeft[id] < 0)
                {
                    for (int i = nStart[id]; i < nStart[id] + nCount[id]; i++)
                    {
                        int k = order[i];
                        if (!PhysGeo.RayTri(o, d, V[T[3 * k]], V[T[3 * k + 1]], V[T[3 * k + 2]], t, out float tt, out float uu, out float vv, out bool front)) continue;
                        if (!backfaces && !front) continue;
                        t = tt; tri = k; u = uu; v = vv;
                    }
                }
                else { stack.Push(nLeft[id]); stack.Push(nRight[id]); }
            }
            return tri >= 0;
        }

        // Every triangle whose bounds overlap the box (local space).
        public void Query(Vector3 mn, Vector3 mx, List<int> into)
        {
            if (nodeCount == 0) return;
            var stack = new Stack<int>();
            stack.Push(0);
            while (stack.Count > 0)
            {
                int id = stack.Pop();
                if (!PhysGeo.AabbOverlap(mn, mx, nMin[id], nMax[id])) continue;
                if (nLeft[id] < 0)
                {
                    for (int i = nStart[id]; i < nStart[id] + nCount[id]; i++)
                    {
                        int k = order[i];
                        Vector3 a = V[T[3 * k]], b = V[T[3 * k + 1]], c = V[T[3 * k + 2]];
                        if (PhysGeo.AabbOverlap(mn, mx, Vector3.Min(a, Vector3.Min(b, c)), Vector3.Max(a, Vector3.Max(b, c)))) into.Add(k);
                    }
                }
                else { stack.Push(nLeft[id]); stack.Push(nRight[id]); }
            }
        }
    }
}

namespace UnityEngine
{
    // Broad phase: a bounding volume tree over colliders' world bounds, rebuilt when enough
    // colliders have changed since (changed ones are searched one by one meanwhile).
    internal sealed class ColliderTree
    {
        public readonly Collider[] Items;
        public readonly ColliderPose[] Poses;
        Vector3[] nMin, nMax;
        int[] nLeft, nRight, nStart, nCount;
        int[] order;
        float[] keys;
        int nodeCount;
        readonly Stack<int> stack = new Stack<int>();

        public ColliderTree(List<Collider> cols)
        {
            var items = new List<Collider>(cols.Count);
            var poses = new List<ColliderPose>(cols.Count);
            foreach (var c in cols)
            {
                if (c.m_Destroyed) continue;
                var p = c.Pose;
                if (p.Empty) continue;
                items.Add(c); poses.Add(p);
            }
            Items = items.ToArray(); Poses = poses.ToArray();
            int n = Items.Length;
            order = new int[n]; keys = new float[n];
            for (int i = 0; i < n; i++) order[i] = i;
            int cap = Math.Max(1, 2 * n);
            nMin = new Vector3[cap]; nMax = new Vector3[cap];
            nLeft = new int[cap]; nRight = new int[cap]; nStart = new int[cap]; nCount = new int[cap];
            if (n > 0) Build(0, n);
            keys = null;
        }

        int Build(int start, int count)
        {
            int id = nodeCount++;
            var p0 = Poses[order[start]];
            Vector3 mn = p0.Min, mx = p0.Max, cmn = (p0.Min + p0.Max) * 0.5f, cmx = cmn;
            for (int i = start + 1; i < start + count; i++)
            {
                var p = Poses[order[i]];
                mn = Vector3.Min(mn, p.Min); mx = Vector3.Max(mx, p.Max);
                Vector3 c = (p.Min + p.Max) * 0.5f;
                cmn = Vector3.Min(cmn, c); cmx = Vector3.Max(cmx, c);
            }
            nMin[id] = mn; nMax[id] = mx;
            nLeft[id] = -1; nRight[id] = -1; nStart[id] = start; nCount[id] = count;
            if (count <= 4) return id;
            Vector3 ext = cmx - cmn;
            int axis = ext.x >= ext.y && ext.x >= ext.z ? 0 : ext.y >= ext.z ? 1 : 2;
            if ((axis == 0 ? ext.x : axis == 1 ? ext.y : ext.z) <= 0f) return id;
            for (int i = start; i < start + count; i++) { var p = Poses[order[i]]; keys[i] = (p.Min[axis] + p.Max[axis]) * 0.5f; }
            Array.Sort(keys, order, start, count);
            int half = count / 2;
            nLeft[id] = Build(start, half);
            nRight[id] = Build(start + half, count - half);
            return id;
        }

        // Items whose bounds grown by e the ray meets within q.MaxT (which may shrink as it goes).
        public bool Ray(Vector3 o, Vector3 inv, Vector3 e, Physics.Query q)
        {
            if (nodeCount == 0) return true;
            stack.Clear(); stack.Push(0);
            while (stack.Count > 0)
            {
                int id = stack.Pop();
                if (!PhysGeo.RayAabb(o, inv, nMin[id] - e, nMax[id] + e, q.MaxT, out _)) continue;
                if (nLeft[id] >= 0) { stack.Push(nRight[id]); stack.Push(nLeft[id]); continue; }
                for (int i = nStart[id]; i < nStart[id] + nCount[id]; i++)
                {
                    int k = order[i];
                    var c = Items[k];
                    if (c.m_Loose) continue;
                    var p = Poses[k];
                    if (!PhysGeo.RayAabb(o, inv, p.Min - e, p.Max + e, q.MaxT, out _)) continue;
                    if (!q.Offer(c, p)) return false;
                }
            }
            return true;
        }

        public bool Box(Vector3 mn, Vector3 mx, Physics.Query q)
        {
            if (nodeCount == 0) return true;
            stack.Clear(); stack.Push(0);
            while (stack.Count > 0)
            {
                int id = stack.Pop();
                if (!PhysGeo.AabbOverlap(mn, mx, nMin[id], nMax[id])) continue;
                if (nLeft[id] >= 0) { stack.Push(nRight[id]); stack.Push(nLeft[id]); continue; }
                for (int i = nStart[id]; i < nStart[id] + nCount[id]; i++)
                {
                    int k = order[i];
                    var c = Items[k];
                    if (c.m_Loose) continue;
                    var p = Poses[k];
                    if (!PhysGeo.AabbOverlap(mn, mx, p.Min, p.Max)) continue;
                    if (!q.Offer(c, p)) return false;
                }
            }
            return true;
        }
    }
}

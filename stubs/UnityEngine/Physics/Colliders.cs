// Stand-in for UnityEngine's Collider, BoxCollider, SphereCollider, CapsuleCollider, MeshCollider and PhysicMaterial (stored shapes, world-space queries) — not the engine's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // A collider's world-space shape as physics last synced it (see Physics.SyncTransforms).
    internal sealed class ColliderPose
    {
        public Collider Owner;
        public int Epoch;
        public Vector3 Min, Max;
        public Vector3 A, B;
        public float R;
        public Vector3[] P;
        public int[] Tris;
        public Matrix4x4 L2W, W2L;
        public bool Solid;
        public MeshBvh Bvh;
        public Rigidbody Body;
        public bool Empty, Dynamic;
        // The transform chain (self to root) and its local TRS when the pose was taken.
        Transform[] chain;
        float[] vals;

        public void Snap(Transform t)
        {
            var l = new List<Transform>();
            for (; t != null; t = t.m_Parent) l.Add(t);
            chain = l.ToArray();
            vals = new float[chain.Length * 10];
            for (int i = 0; i < chain.Length; i++) Put(chain[i], i * 10, true);
        }

        bool Put(Transform t, int k, bool write)
        {
            Vector3 p = t.localPosition, s = t.localScale; Quaternion q = t.localRotation;
            if (write)
            {
                vals[k] = p.x; vals[k + 1] = p.y; vals[k + 2] = p.z; vals[k + 3] = q.x; vals[k + 4] = q.y;
                vals[k + 5] = q.z; vals[k + 6] = q.w; vals[k + 7] = s.x; vals[k + 8] = s.y; vals[k + 9] = s.z;
                return true;
            }
            return vals[k] == p.x && vals[k + 1] == p.y && vals[k + 2] == p.z && vals[k + 3] == q.x && vals[k + 4] == q.y
                && vals[k + 5] == q.z && vals[k + 6] == q.w && vals[k + 7] == s.x && vals[k + 8] == s.y && vals[k + 9] == s.z;
        }

        // Whether the transform chain is as it was when the pose was taken.
        public bool Same(Transform t)
        {
            if (chain == null) return false;
            int i = 0;
            for (; t != null; t = t.m_Parent, i++)
                if (i >= chain.Length || !ReferenceEquals(chain[i], t) || !Put(t, i * 10, false)) return false;
            return i == chain.Length;
        }
    }

    public partial class Collider : Component
    {
        internal ColliderPose m_Pose;
        internal bool m_Enabled = true, m_IsTrigger, m_Loose;

        public Collider() { Physics.Register(this); }

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set { if (m_IsTrigger != value) { m_IsTrigger = value; Invalidate(); } } }
        public Rigidbody attachedRigidbody => m_Destroyed || m_GameObject == null ? null : Pose.Body;

        public Vector3 ClosestPoint(Vector3 position) => m_GameObject == null ? position : ClosestIn(Pose, position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (m_Destroyed || m_GameObject == null || !m_Enabled) return false;
            Vector3 d = ray.direction;
            if (d.sqrMagnitude < 1e-18f) return false;
            return RaycastIn(Pose, ray.origin, d.normalized, maxDistance, out hitInfo);
        }

        internal void Invalidate() { m_Pose = null; Physics.MarkLoose(this); }

        // The world pose as of the last sync (Physics.SyncTransforms, a simulation step or a change
        // to this collider); re-taken then only if the transform chain moved.
        internal ColliderPose Pose
        {
            get
            {
                var p = m_Pose;
                var tr = transform;
                if (p != null && ReferenceEquals(p.Owner, this))
                {
                    if (p.Epoch == Physics.s_Epoch) return p;
                    if (p.Same(tr)) { p.Epoch = Physics.s_Epoch; return p; }
                }
                p = new ColliderPose { Owner = this, Epoch = Physics.s_Epoch };
                p.L2W = tr != null ? tr.localToWorldMatrix : Matrix4x4.identity;
                p.Body = m_GameObject != null ? m_GameObject.GetComponentInParent<Rigidbody>(true) : null;
                p.Dynamic = !ReferenceEquals(p.Body, null) || Physics.IsCharacter(this);
                Build(p);
                p.Snap(tr);
                m_Pose = p;
                Physics.MarkLoose(this);
                return p;
            }
        }

        internal virtual void Build(ColliderPose p)
        {
            p.Empty = true;
            p.Min = p.Max = p.L2W.GetPosition();
        }
        internal virtual bool RaycastIn(ColliderPose p, Vector3 o, Vector3 d, float maxT, out RaycastHit hit) { hit = default; return false; }
        internal virtual bool SweepIn(ColliderPose p, Vector3 o, Vector3 d, float r, float maxT, out RaycastHit hit) { hit = default; return false; }
        internal virtual bool OverlapIn(ColliderPose p, Vector3 a, Vector3 b, float r) => false;
        internal virtual Vector3 ClosestIn(ColliderPose p, Vector3 x) => x;

        internal RaycastHit MakeHit(Vector3 point, Vector3 normal, float distance, int tri = -1)
            => new RaycastHit { m_Collider = this, point = point, normal = normal, distance = distance, triangleIndex = tri };

        // Helpers for shapes made of world-space triangles (boxes, meshes).
        internal static Vector3 TriNormal(Vector3 a, Vector3 b, Vector3 c) => Vector3.Cross(b - a, c - a).normalized;
        internal static void Aabb(Vector3[] pts, out Vector3 mn, out Vector3 mx)
        {
            mn = pts[0]; mx = pts[0];
            for (int i = 1; i < pts.Length; i++) { mn = Vector3.Min(mn, pts[i]); mx = Vector3.Max(mx, pts[i]); }
        }
        // The world-space box that holds the local box [mn, mx] under m.
        internal static void TransformAabb(Matrix4x4 m, Vector3 mn, Vector3 mx, out Vector3 omn, out Vector3 omx)
        {
            var pts = new Vector3[8];
            for (int i = 0; i < 8; i++)
                pts[i] = m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? mx.x : mn.x, (i & 2) != 0 ? mx.y : mn.y, (i & 4) != 0 ? mx.z : mn.z));
            Aabb(pts, out omn, out omx);
        }
    }

    public partial class BoxCollider : Collider
    {
        Vector3 m_Center, m_Size = new Vector3(1f, 1f, 1f);
        public Vector3 center { get => m_Center; set { m_Center = value; Invalidate(); } }
        public Vector3 size { get => m_Size; set { m_Size = value; Invalidate(); } }

        static readonly int[] Quads = { 0, 4, 6, 2, 1, 3, 7, 5, 0, 1, 5, 4, 2, 6, 7, 3, 0, 2, 3, 1, 4, 5, 7, 6 };

        internal override void Build(ColliderPose p)
        {
            var box = p.L2W * Matrix4x4.TRS(m_Center, Quaternion.identity, m_Size);
            p.L2W = box;
            p.Solid = Math.Abs(box.determinant) > 1e-12f;
            p.W2L = p.Solid ? box.inverse : Matrix4x4.identity;
            p.P = new Vector3[8];
            for (int i = 0; i < 8; i++)
                p.P[i] = box.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? 0.5f : -0.5f, (i & 2) != 0 ? 0.5f : -0.5f, (i & 4) != 0 ? 0.5f : -0.5f));
            Aabb(p.P, out p.Min, out p.Max);
            Vector3 mid = (p.Min + p.Max) * 0.5f;
            var tris = new List<int>(36);
            for (int f = 0; f < 6; f++)
            {
                int a = Quads[4 * f], b = Quads[4 * f + 1], c = Quads[4 * f + 2], d = Quads[4 * f + 3];
                AddOutward(tris, p.P, mid, a, b, c);
                AddOutward(tris, p.P, mid, a, c, d);
            }
            p.Tris = tris.ToArray();
        }

        static void AddOutward(List<int> tris, Vector3[] P, Vector3 mid, int a, int b, int c)
        {
            Vector3 n = Vector3.Cross(P[b] - P[a], P[c] - P[a]);
            if (n.sqrMagnitude < 1e-18f) return;
            if (Vector3.Dot(n, (P[a] + P[b] + P[c]) / 3f - mid) < 0f) { tris.Add(a); tris.Add(c); tris.Add(b); }
            else { tris.Add(a); tris.Add(b); tris.Add(c); }
        }

        bool Inside(ColliderPose p, Vector3 x)
        {
            if (!p.Solid) return false;
            Vector3 l = p.W2L.MultiplyPoint3x4(x);
            return Math.Abs(l.x) <= 0.5f && Math.Abs(l.y) <= 0.5f && Math.Abs(l.z) <= 0.5f;
        }

        internal override bool RaycastIn(ColliderPose p, Vector3 o, Vector3 d, float maxT, out RaycastHit hit)
        {
            hit = default;
            float best = maxT; int bi = -1;
            for (int i = 0; i < p.Tris.Length; i += 3)
            {
                if (!PhysGeo.RayTri(o, d, p.P[p.Tris[i]], p.P[p.Tris[i + 1]], p.P[p.Tris[i + 2]], best, out float t, out _, out _, out bool front) || !front) continue;
                best = t; bi = i;
            }
            if (bi < 0) return false;
            hit = MakeHit(o + d * best, TriNormal(p.P[p.Tris[bi]], p.P[p.Tris[bi + 1]], p.P[p.Tris[bi + 2]]), best);
            return true;
        }

        internal override bool SweepIn(ColliderPose p, Vector3 o, Vector3 d, float r, float maxT, out RaycastHit hit)
        {
            hit = default;
            if (OverlapIn(p, o, o, r)) return false;
            float best = maxT; bool found = false;
            for (int i = 0; i < p.Tris.Length; i += 3)
            {
                if (!PhysGeo.SweepSphereTri(o, d, r, p.P[p.Tris[i]], p.P[p.Tris[i + 1]], p.P[p.Tris[i + 2]], best, false, out float t, out Vector3 n, out Vector3 pt)) continue;
                if (t > best) continue;
                best = t; found = true; hit = MakeHit(pt, n, t);
            }
            return found;
        }

        internal override bool OverlapIn(ColliderPose p, Vector3 a, Vector3 b, float r)
        {
            if (Inside(p, a)) return true;
            float r2 = r * r;
            for (int i = 0; i < p.Tris.Length; i += 3)
                if (PhysGeo.SegTriDistSq(a, b, p.P[p.Tris[i]], p.P[p.Tris[i + 1]], p.P[p.Tris[i + 2]]) <= r2) return true;
            return false;
        }

        internal override Vector3 ClosestIn(ColliderPose p, Vector3 x)
        {
            if (!p.Solid || Inside(p, x)) return x;
            Vector3 l = p.W2L.MultiplyPoint3x4(x);
            l = new Vector3(Mathf.Clamp(l.x, -0.5f, 0.5f), Mathf.Clamp(l.y, -0.5f, 0.5f), Mathf.Clamp(l.z, -0.5f, 0.5f));
            return p.L2W.MultiplyPoint3x4(l);
        }
    }

    public partial class SphereCollider : Collider
    {
        Vector3 m_Center; float m_Radius = 0.5f;
        public Vector3 center { get => m_Center; set { m_Center = value; Invalidate(); } }
        public float radius { get => m_Radius; set { m_Radius = value; Invalidate(); } }

        internal override void Build(ColliderPose p)
        {
            p.A = p.L2W.MultiplyPoint3x4(m_Center);
            Vector3 s = transform != null ? transform.lossyScale : Vector3.one;
            p.R = Math.Abs(m_Radius) * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            Vector3 e = new Vector3(p.R, p.R, p.R);
            p.Min = p.A - e; p.Max = p.A + e;
        }

        internal override bool RaycastIn(ColliderPose p, Vector3 o, Vector3 d, float maxT, out RaycastHit hit)
        {
            hit = default;
            if (!PhysGeo.RaySphere(o, d, p.A, p.R, maxT, out float t)) return false;
            Vector3 pt = o + d * t;
            hit = MakeHit(pt, (pt - p.A).normalized, t);
            return true;
        }

        internal override bool SweepIn(ColliderPose p, Vector3 o, Vector3 d, float r, float maxT, out RaycastHit hit)
        {
            hit = default;
            if (!PhysGeo.RaySphere(o, d, p.A, p.R + r, maxT, out float t)) return false;
            Vector3 n = (o + d * t - p.A).normalized;
            hit = MakeHit(p.A + n * p.R, n, t);
            return true;
        }

        internal override bool OverlapIn(ColliderPose p, Vector3 a, Vector3 b, float r)
            => PhysGeo.SegPointDistSq(a, b, p.A) <= (p.R + r) * (p.R + r);

        internal override Vector3 ClosestIn(ColliderPose p, Vector3 x)
        {
            Vector3 v = x - p.A;
            return v.sqrMagnitude <= p.R * p.R ? x : p.A + v.normalized * p.R;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        Vector3 m_Center; float m_Radius = 0.5f, m_Height = 2f; int m_Direction = 1;
        public Vector3 center { get => m_Center; set { m_Center = value; Invalidate(); } }
        public float radius { get => m_Radius; set { m_Radius = value; Invalidate(); } }
        public float height { get => m_Height; set { m_Height = value; Invalidate(); } }
        public int direction { get => m_Direction; set { m_Direction = value; Invalidate(); } }

        internal override void Build(ColliderPose p)
        {
            Vector3 s = transform != null ? transform.lossyScale : Vector3.one;
            float sx = Math.Abs(s.x), sy = Math.Abs(s.y), sz = Math.Abs(s.z);
            Vector3 axis; float along, across;
            switch (m_Direction)
            {
                case 0: axis = Vector3.right; along = sx; across = Math.Max(sy, sz); break;
                case 2: axis = Vector3.forward; along = sz; across = Math.Max(sx, sy); break;
                default: axis = Vector3.up; along = sy; across = Math.Max(sx, sz); break;
            }
            p.R = Math.Abs(m_Radius) * across;
            float half = Math.Max(0f, Math.Abs(m_Height) * along * 0.5f - p.R);
            Vector3 c = p.L2W.MultiplyPoint3x4(m_Center);
            Vector3 w = p.L2W.MultiplyVector(axis).normalized;
            p.A = c - w * half; p.B = c + w * half;
            Vector3 e = new Vector3(p.R, p.R, p.R);
            p.Min = Vector3.Min(p.A, p.B) - e; p.Max = Vector3.Max(p.A, p.B) + e;
        }

        internal override bool RaycastIn(ColliderPose p, Vector3 o, Vector3 d, float maxT, out RaycastHit hit)
        {
            hit = default;
            if (!PhysGeo.RayCapsule(o, d, p.A, p.B, p.R, maxT, out float t, out Vector3 n)) return false;
            hit = MakeHit(o + d * t, n, t);
            return true;
        }

        internal override bool SweepIn(ColliderPose p, Vector3 o, Vector3 d, float r, float maxT, out RaycastHit hit)
        {
            hit = default;
            if (!PhysGeo.RayCapsule(o, d, p.A, p.B, p.R + r, maxT, out float t, out Vector3 n)) return false;
            hit = MakeHit(o + d * t - n * r, n, t);
            return true;
        }

        internal override bool OverlapIn(ColliderPose p, Vector3 a, Vector3 b, float r)
            => PhysGeo.SegSegDistSq(a, b, p.A, p.B) <= (p.R + r) * (p.R + r);

        internal override Vector3 ClosestIn(ColliderPose p, Vector3 x)
        {
            Vector3 c = PhysGeo.ClosestOnSeg(p.A, p.B, x);
            Vector3 v = x - c;
            return v.sqrMagnitude <= p.R * p.R ? x : c + v.normalized * p.R;
        }
    }

    public partial class MeshCollider : Collider
    {
        Mesh m_Mesh; bool m_Convex;
        // Assigning a mesh bakes it anew (also when the same mesh is assigned again after edits).
        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; MeshBvh.Forget(value); Invalidate(); } }
        public bool convex { get => m_Convex; set { m_Convex = value; Invalidate(); } }

        internal override void Build(ColliderPose p)
        {
            p.Bvh = MeshBvh.For(m_Mesh);
            if (p.Bvh == null || p.Bvh.T.Length < 3)
            {
                p.Empty = true; p.Bvh = null;
                p.Min = p.Max = p.L2W.GetPosition();
                return;
            }
            p.Solid = Math.Abs(p.L2W.determinant) > 1e-18f;
            p.W2L = p.Solid ? p.L2W.inverse : Matrix4x4.identity;
            TransformAabb(p.L2W, p.Bvh.Min, p.Bvh.Max, out p.Min, out p.Max);
        }

        bool Backfaces => !m_Convex && Physics.queriesHitBackfaces;

        internal override bool RaycastIn(ColliderPose p, Vector3 o, Vector3 d, float maxT, out RaycastHit hit)
        {
            hit = default;
            if (p.Bvh == null || !p.Solid) return false;
            Vector3 lo = p.W2L.MultiplyPoint3x4(o), ld = p.W2L.MultiplyVector(d);
            if (!p.Bvh.Raycast(lo, ld, maxT, Backfaces, out float t, out int tri, out float u, out float v)) return false;
            var V = p.Bvh.V; var T = p.Bvh.T;
            Vector3 ln = Vector3.Cross(V[T[3 * tri + 1]] - V[T[3 * tri]], V[T[3 * tri + 2]] - V[T[3 * tri]]);
            var w = p.W2L;
            Vector3 n = new Vector3(w.m00 * ln.x + w.m10 * ln.y + w.m20 * ln.z,
                                    w.m01 * ln.x + w.m11 * ln.y + w.m21 * ln.z,
                                    w.m02 * ln.x + w.m12 * ln.y + w.m22 * ln.z).normalized;
            if (Vector3.Dot(n, d) > 0f) n = -n;
            hit = MakeHit(o + d * t, n, t, tri);
            hit.barycentricCoordinate = new Vector3(1f - u - v, u, v);
            return true;
        }

        // Triangles near a world-space box, in world space.
        void Near(ColliderPose p, Vector3 mn, Vector3 mx, List<int> tris)
        {
            TransformAabb(p.W2L, mn, mx, out Vector3 lmn, out Vector3 lmx);
            p.Bvh.Query(lmn, lmx, tris);
        }

        void Tri(ColliderPose p, int k, out Vector3 a, out Vector3 b, out Vector3 c)
        {
            var V = p.Bvh.V; var T = p.Bvh.T;
            a = p.L2W.MultiplyPoint3x4(V[T[3 * k]]);
            b = p.L2W.MultiplyPoint3x4(V[T[3 * k + 1]]);
            c = p.L2W.MultiplyPoint3x4(V[T[3 * k + 2]]);
        }

        // Whether a world point is inside the closed convex mesh.
        bool InsideConvex(ColliderPose p, Vector3 x)
        {
            if (!m_Convex || p.Bvh == null || !p.Solid) return false;
            Vector3 l = p.W2L.MultiplyPoint3x4(x);
            var V = p.Bvh.V; var T = p.Bvh.T;
            for (int k = 0; k + 2 < T.Length; k += 3)
            {
                Vector3 a = V[T[k]], n = Vector3.Cross(V[T[k + 1]] - a, V[T[k + 2]] - a);
                if (n.sqrMagnitude < 1e-18f) continue;
                if (Vector3.Dot(l - a, n) > 0f) return false;
            }
            return true;
        }

        internal override bool SweepIn(ColliderPose p, Vector3 o, Vector3 d, float r, float maxT, out RaycastHit hit)
        {
            hit = default;
            if (p.Bvh == null || !p.Solid) return false;
            if (InsideConvex(p, o)) return false;
            Vector3 e = new Vector3(r, r, r);
            if (!PhysGeo.RayAabb(o, PhysGeo.Inv(d), p.Min - e, p.Max + e, maxT, out float t0)) return false;
            float t1 = maxT;
            if (float.IsInfinity(t1))
            {
                // The farthest the swept sphere can still meet the mesh's bounds.
                Vector3 size = p.Max - p.Min + e * 2f;
                t1 = Math.Max(0f, t0) + size.magnitude + (o - (p.Min + p.Max) * 0.5f).magnitude;
            }
            Vector3 s = o + d * Math.Max(0f, t0), f = o + d * t1;
            var tris = new List<int>();
            Near(p, Vector3.Min(s, f) - e, Vector3.Max(s, f) + e, tris);
            float best = maxT; bool found = false; bool two = Backfaces;
            foreach (int k in tris)
            {
                Tri(p, k, out var a, out var b, out var c);
                if (!PhysGeo.SweepSphereTri(o, d, r, a, b, c, best, two, out float t, out Vector3 n, out Vector3 pt) || t > best) continue;
                best = t; found = true; hit = MakeHit(pt, n, t, k);
            }
            return found;
        }

        internal override bool OverlapIn(ColliderPose p, Vector3 a, Vector3 b, float r)
        {
            if (p.Bvh == null || !p.Solid) return false;
            if (InsideConvex(p, a)) return true;
            Vector3 e = new Vector3(r, r, r);
            var tris = new List<int>();
            Near(p, Vector3.Min(a, b) - e, Vector3.Max(a, b) + e, tris);
            float r2 = r * r;
            foreach (int k in tris)
            {
                Tri(p, k, out var ta, out var tb, out var tc);
                if (PhysGeo.SegTriDistSq(a, b, ta, tb, tc) <= r2) return true;
            }
            return false;
        }

        internal override Vector3 ClosestIn(ColliderPose p, Vector3 x)
        {
            // A non-convex mesh gives its nearest triangle point here, while Unity's ClosestPoint
            // supports only convex mesh colliders.
            if (p.Bvh == null || !p.Solid || InsideConvex(p, x)) return x;
            Vector3 best = x; float bd = float.PositiveInfinity;
            for (int k = 0; k < p.Bvh.T.Length / 3; k++)
            {
                Tri(p, k, out var a, out var b, out var c);
                Vector3 q = PhysGeo.ClosestOnTri(x, a, b, c);
                float dd = (q - x).sqrMagnitude;
                if (dd < bd) { bd = dd; best = q; }
            }
            return best;
        }
    }
}

// Stand-in for UnityEngine's GameObject.CreatePrimitive (built-in meshes made here, with Unity's default collider per shape) — not the engine's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class GameObject
    {
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = Primitives.Get(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = Primitives.DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube:
                    var bc = go.AddComponent<BoxCollider>(); bc.center = Vector3.zero; bc.size = Vector3.one; break;
                case PrimitiveType.Sphere:
                    var sc = go.AddComponent<SphereCollider>(); sc.center = Vector3.zero; sc.radius = 0.5f; break;
                case PrimitiveType.Cylinder:
                case PrimitiveType.Capsule:
                    var cc = go.AddComponent<CapsuleCollider>(); cc.center = Vector3.zero; cc.radius = 0.5f; cc.height = 2f; cc.direction = 1; break;
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }
    }

    internal static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();
        static Material s_Default;
        public static Material DefaultMaterial => s_Default ? s_Default : (s_Default = new Material(Shader.Find("Standard")) { name = "Default-Material" });

        public static Mesh Get(PrimitiveType t)
        {
            lock (meshes)
            {
                if (meshes.TryGetValue(t, out var m) && m) return m;
                var b = new Builder();
                switch (t)
                {
                    case PrimitiveType.Cube: Cube(b); break;
                    case PrimitiveType.Quad: b.Face(Vector3.zero, new Vector3(0f, 0f, -1f), new Vector3(-0.5f, 0f, 0f), new Vector3(0f, 0.5f, 0f)); break;
                    case PrimitiveType.Plane: Plane(b); break;
                    case PrimitiveType.Cylinder: Cylinder(b); break;
                    case PrimitiveType.Sphere: Rings(b, 0f); break;
                    case PrimitiveType.Capsule: Rings(b, 0.5f); break;
                }
                m = b.ToMesh(t.ToString());
                meshes[t] = m;
                return m;
            }
        }

        sealed class Builder
        {
            public readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            public readonly List<Vector2> uv = new List<Vector2>();
            public readonly List<int> tri = new List<int>();
            public int Add(Vector3 p, Vector3 nrm, Vector2 t) { v.Add(p); n.Add(nrm); uv.Add(t); return v.Count - 1; }
            // Winds each triangle so that Cross(b-a, c-a) points along the vertices' normals (Unity's front-face rule).
            public void Tri(int a, int b, int c)
            {
                var f = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
                if (Vector3.Dot(f, n[a] + n[b] + n[c]) < 0f) { int k = b; b = c; c = k; }
                tri.Add(a); tri.Add(b); tri.Add(c);
            }
            // A 1x1-uv quad at centre c with half-axes u (uv x) and w (uv y), facing `normal`.
            public void Face(Vector3 c, Vector3 normal, Vector3 u, Vector3 w)
            {
                int i0 = Add(c - u - w, normal, new Vector2(0f, 0f)), i1 = Add(c + u - w, normal, new Vector2(1f, 0f));
                int i2 = Add(c + u + w, normal, new Vector2(1f, 1f)), i3 = Add(c - u + w, normal, new Vector2(0f, 1f));
                Tri(i0, i1, i2); Tri(i0, i2, i3);
            }
            public Mesh ToMesh(string name)
            {
                var m = new Mesh { name = name };
                // Sets no tangents, unlike Unity's built-in primitive meshes, which carry them.
                m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv); m.SetTriangles(tri, 0);
                m.RecalculateBounds();
                return m;
            }
        }

        static void Cube(Builder b)
        {
            const float h = 0.5f;
            b.Face(new Vector3(0f, 0f, h), Vector3.forward, new Vector3(-h, 0f, 0f), new Vector3(0f, h, 0f));
            b.Face(new Vector3(0f, 0f, -h), Vector3.back, new Vector3(h, 0f, 0f), new Vector3(0f, h, 0f));
            b.Face(new Vector3(0f, h, 0f), Vector3.up, new Vector3(h, 0f, 0f), new Vector3(0f, 0f, h));
            b.Face(new Vector3(0f, -h, 0f), Vector3.down, new Vector3(h, 0f, 0f), new Vector3(0f, 0f, -h));
            b.Face(new Vector3(h, 0f, 0f), Vector3.right, new Vector3(0f, 0f, h), new Vector3(0f, h, 0f));
            b.Face(new Vector3(-h, 0f, 0f), Vector3.left, new Vector3(0f, 0f, -h), new Vector3(0f, h, 0f));
        }

        static void Plane(Builder b)
        {
            const int N = 10;
            for (int j = 0; j <= N; j++)
                for (int i = 0; i <= N; i++)
                    b.Add(new Vector3(5f - i, 0f, 5f - j), Vector3.up, new Vector2((float)i / N, (float)j / N));
            for (int j = 0; j < N; j++)
                for (int i = 0; i < N; i++)
                {
                    int a = j * (N + 1) + i, c = a + N + 1;
                    b.Tri(a, a + 1, c + 1); b.Tri(a, c + 1, c);
                }
        }

        static void Cylinder(Builder b)
        {
            const int S = 24;
            for (int k = 0; k <= S; k++)
            {
                float ang = 2f * (float)Math.PI * k / S;
                var d = new Vector3((float)Math.Cos(ang), 0f, (float)Math.Sin(ang));
                b.Add(d * 0.5f + Vector3.down, d, new Vector2((float)k / S, 0f));
                b.Add(d * 0.5f + Vector3.up, d, new Vector2((float)k / S, 1f));
            }
            for (int k = 0; k < S; k++) { int a = 2 * k; b.Tri(a, a + 1, a + 3); b.Tri(a, a + 3, a + 2); }
            foreach (float y in new[] { 1f, -1f })
            {
                var nrm = new Vector3(0f, y, 0f);
                int c = b.Add(nrm, nrm, new Vector2(0.5f, 0.5f));
                int first = b.v.Count;
                for (int k = 0; k < S; k++)
                {
                    float ang = 2f * (float)Math.PI * k / S;
                    float x = (float)Math.Cos(ang), z = (float)Math.Sin(ang);
                    b.Add(new Vector3(x * 0.5f, y, z * 0.5f), nrm, new Vector2(0.5f + x * 0.5f, 0.5f + z * 0.5f));
                }
                for (int k = 0; k < S; k++) b.Tri(c, first + k, first + (k + 1) % S);
            }
        }

        // Latitude rings of radius 0.5; `stretch` moves the upper half up and the lower half down (0 = sphere, 0.5 = Unity's capsule).
        static void Rings(Builder b, float stretch)
        {
            const int S = 24, R = 16;
            int rows = R + 1;
            for (int j = 0; j < rows; j++)
            {
                float lat = (float)Math.PI * j / R - (float)Math.PI / 2f;
                float cy = (float)Math.Sin(lat), cr = (float)Math.Cos(lat);
                float off = stretch == 0f ? 0f : (cy >= 0f ? stretch : -stretch);
                for (int k = 0; k <= S; k++)
                {
                    float ang = 2f * (float)Math.PI * k / S;
                    var nrm = new Vector3(cr * (float)Math.Cos(ang), cy, cr * (float)Math.Sin(ang));
                    b.Add(nrm * 0.5f + new Vector3(0f, off, 0f), nrm, new Vector2((float)k / S, (float)j / R));
                }
            }
            for (int j = 0; j < R; j++)
                for (int k = 0; k < S; k++)
                {
                    int a = j * (S + 1) + k, c = a + S + 1;
                    if (j > 0) b.Tri(a, a + 1, c + 1);
                    if (j < R - 1) b.Tri(a, c + 1, c);
                }
            if (stretch != 0f)
            {
                // Side band joining the two hemispheres at the equator.
                int first = b.v.Count;
                for (int k = 0; k <= S; k++)
                {
                    float ang = 2f * (float)Math.PI * k / S;
                    var d = new Vector3((float)Math.Cos(ang), 0f, (float)Math.Sin(ang));
                    b.Add(d * 0.5f + new Vector3(0f, -stretch, 0f), d, new Vector2((float)k / S, 0.5f));
                    b.Add(d * 0.5f + new Vector3(0f, stretch, 0f), d, new Vector2((float)k / S, 0.5f));
                }
                for (int k = 0; k < S; k++) { int a = first + 2 * k; b.Tri(a, a + 1, a + 3); b.Tri(a, a + 3, a + 2); }
            }
        }
    }
}

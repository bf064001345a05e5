// Stand-in for UnityEngine's Renderer family (Renderer, MeshRenderer, SkinnedMeshRenderer, SpriteRenderer, ParticleSystemRenderer) and MeshFilter — stored state, material instancing, world bounds, BakeMesh skinning; not the engine's code.
using System;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Material
    {
        // The renderer whose `material` getter made this copy (Unity's per-renderer instancing).
        internal object instanceOwner;
    }
    public partial class Mesh
    {
    }

    public partial class Renderer : Component
    {
        Material[] _mats = new Material[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int lightmapIndex { get; set; } = -1;

        public Material sharedMaterial
        {
            get => _mats.Length > 0 ? _mats[0] : null;
            set { var m = _mats.Length > 0 ? (Material[])_mats.Clone() : new Material[1]; m[0] = value; _mats = m; }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])_mats.Clone();
            set => _mats = value != null ? (Material[])value.Clone() : new Material[0];
        }
        Material Own(Material m)
        {
            if (m == null || ReferenceEquals(m.instanceOwner, this)) return m;
            var c = new Material(m) { name = m.name + " (Instance)" };
            c.instanceOwner = this;
            return c;
        }
        public Material[] materials
        {
            get
            {
                var m = _mats.Select(Own).ToArray();
                _mats = (Material[])m.Clone();
                return m;
            }
            set => sharedMaterials = value;
        }

        // Local-space box of what is drawn; world bounds are that box carried through the transform.
        protected virtual Bounds LocalDrawBounds(out bool has) { has = false; return default; }
        public virtual Bounds localBounds
        {
            get => LocalDrawBounds(out _);
            set { }
        }
        public virtual Bounds bounds
        {
            get
            {
                var lb = LocalDrawBounds(out bool has);
                if (!has) return new Bounds(transform.position, Vector3.zero);
                return TransformBounds(transform.localToWorldMatrix, lb);
            }
            set { }
        }
        internal static Bounds TransformBounds(Matrix4x4 m, Bounds b)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center), e = b.extents;
            Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0f, 0f)), ay = m.MultiplyVector(new Vector3(0f, e.y, 0f)), az = m.MultiplyVector(new Vector3(0f, 0f, e.z));
            var ext = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                                  Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y),
                                  Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            return new Bounds(c, ext * 2f);
        }
    }

    public partial class MeshRenderer : Renderer
    {
        protected override Bounds LocalDrawBounds(out bool has)
        {
            var mf = GetComponent<MeshFilter>();
            var m = mf ? mf.sharedMesh : null;
            has = m;
            return has ? m.bounds : default;
        }
    }

    public partial class MeshFilter : Component
    {
        Mesh _mesh;
        public Mesh sharedMesh { get => _mesh; set => _mesh = value; }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        Transform[] _bones = new Transform[0];
        Bounds? _localBounds;

        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get => (Transform[])_bones.Clone(); set => _bones = value != null ? (Transform[])value.Clone() : new Transform[0]; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public override Bounds localBounds
        {
            get => _localBounds ?? (sharedMesh ? sharedMesh.bounds : default);
            set => _localBounds = value;
        }
        // World bounds of the skinned pose when the mesh carries weights, else the local box around the root bone.
        public override Bounds bounds
        {
            get
            {
                var m = sharedMesh;
                if (!m) return new Bounds(transform.position, Vector3.zero);
                var w = Skin(m, true, out _);
                if (w != null && w.Length > 0)
                {
                    Vector3 lo = w[0], hi = w[0];
                    foreach (var p in w) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
                    return new Bounds((lo + hi) * 0.5f, hi - lo);
                }
                var root = rootBone ? rootBone : transform;
                return TransformBounds(root.localToWorldMatrix, localBounds);
            }
            set { }
        }

        // World positions (and normals) of the skinned vertices: each vertex moved by its weighted bones' localToWorld * bindpose.
        Vector3[] Skin(Mesh m, bool world, out Vector3[] normalsOut)
        {
            normalsOut = null;
            var v = m.vertices; var n = m.normals; var bw = m.boneWeights; var bp = m.bindposes;
            if (bw.Length != v.Length || bp.Length == 0 || _bones.Length == 0) return null;
            var mats = new Matrix4x4[bp.Length];
            for (int i = 0; i < bp.Length; i++)
            {
                var b = i < _bones.Length ? _bones[i] : null;
                mats[i] = (b ? b.localToWorldMatrix : transform.localToWorldMatrix) * bp[i];
            }
            var outV = new Vector3[v.Length];
            var outN = n.Length == v.Length ? new Vector3[v.Length] : null;
            for (int i = 0; i < v.Length; i++)
            {
                var w = bw[i];
                Vector3 p = Vector3.zero, q = Vector3.zero;
                float tot = 0f;
                void Add(int bi, float wt)
                {
                    if (wt <= 0f || bi < 0 || bi >= mats.Length) return;
                    p += mats[bi].MultiplyPoint3x4(v[i]) * wt;
                    if (outN != null) q += mats[bi].MultiplyVector(n[i]) * wt;
                    tot += wt;
                }
                Add(w.boneIndex0, w.weight0); Add(w.boneIndex1, w.weight1); Add(w.boneIndex2, w.weight2); Add(w.boneIndex3, w.weight3);
                if (tot > 0f) { p /= tot; q /= tot; }
                else { p = transform.localToWorldMatrix.MultiplyPoint3x4(v[i]); if (outN != null) q = transform.localToWorldMatrix.MultiplyVector(n[i]); }
                outV[i] = p;
                if (outN != null) outN[i] = q;
            }
            normalsOut = outN;
            return outV;
        }
    }

    public partial class SpriteRenderer : Renderer
    {
        static Material defaultSpriteMaterial;
        public SpriteRenderer()
        {
            if (!defaultSpriteMaterial) defaultSpriteMaterial = new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" };
            sharedMaterial = defaultSpriteMaterial;
        }
        public Sprite sprite { get; set; }
        protected override Bounds LocalDrawBounds(out bool has)
        {
            has = sprite;
            return has ? sprite.bounds : default;
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float maxParticleSize { get; set; } = 0.5f;
        /// <summary>
        /// This box of side startSize.constantMax around the origin stands in for the particles.
        /// Unity's particle renderer bounds follow the live particles, while this ignores emission,
        /// shape, simulation space and renderMode.
        /// </summary>
        protected override Bounds LocalDrawBounds(out bool has)
        {
            has = true;
            var ps = GetComponent<ParticleSystem>();
            float s = ps ? ps.main.startSize.constantMax : 1f;
            return new Bounds(Vector3.zero, Vector3.one * s);
        }
    }
}

namespace UnityEngine.Rendering
{
}

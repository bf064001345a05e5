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
        internal object instanceOwner;
    }

    public partial class Renderer : Component
    {
        Material[] _mats = new Material[0];
        MaterialPropertyBlock _block;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; } = new Vector4(1f, 1f, 0f, 0f);
        public Vector4 realtimeLightmapScaleOffset { get; set; } = new Vector4(1f, 1f, 0f, 0f);
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public uint renderingLayerMask { get; set; } = 1;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;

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
        public Material material
        {
            get
            {
                if (_mats.Length == 0) return null;
                var o = Own(_mats[0]);
                if (!ReferenceEquals(o, _mats[0])) { var m = (Material[])_mats.Clone(); m[0] = o; _mats = m; }
                return o;
            }
            set => sharedMaterial = value;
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

        public void SetPropertyBlock(MaterialPropertyBlock p)
        {
            if (p == null) { _block = null; return; }
            _block = new MaterialPropertyBlock(); _block.CopyFrom(p);
        }
        public void SetPropertyBlock(MaterialPropertyBlock p, int materialIndex) => SetPropertyBlock(p);
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.CopyFrom(_block); }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => GetPropertyBlock(dest);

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
        // Unity's rule: reading `mesh` gives this filter its own copy the first time.
        public Mesh mesh
        {
            get
            {
                if (_mesh == null || ReferenceEquals(_mesh.instanceOwner, this)) return _mesh;
                var c = UnityEngine.Rendering.MeshCopy.Copy(_mesh);
                c.name = _mesh.name + " Instance";
                c.instanceOwner = this;
                return _mesh = c;
            }
            set => _mesh = value;
        }
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public partial class SkinnedMeshRenderer : Renderer
    {
        Transform[] _bones = new Transform[0];
        Bounds? _localBounds;
        float[] _blend = new float[0];

        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get => (Transform[])_bones.Clone(); set => _bones = value != null ? (Transform[])value.Clone() : new Transform[0]; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0) return;
            if (index >= _blend.Length) Array.Resize(ref _blend, index + 1);
            _blend[index] = value;
        }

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

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        // The baked vertices are relative to this renderer's transform (position and rotation; its scale only when useScale).
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            var src = sharedMesh;
            if (!src) { mesh.Clear(); return; }
            Matrix4x4 inv = useScale ? transform.worldToLocalMatrix
                                     : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            var world = Skin(src, true, out var wn);
            Vector3[] v, n;
            if (world == null)
            {
                v = src.vertices; n = src.normals;
                if (!useScale)
                {
                    var s = transform.lossyScale;
                    for (int i = 0; i < v.Length; i++) v[i] = Vector3.Scale(v[i], s);
                }
            }
            else
            {
                v = world.Select(p => inv.MultiplyPoint3x4(p)).ToArray();
                n = wn != null ? wn.Select(q => inv.MultiplyVector(q).normalized).ToArray() : new Vector3[0];
            }
            mesh.Clear();
            mesh.vertices = v;
            if (n.Length == v.Length) mesh.normals = n;
            mesh.uv = src.uv;
            if (src.colors.Length == v.Length) mesh.colors = src.colors;
            mesh.subMeshCount = src.subMeshCount;
            for (int s = 0; s < src.subMeshCount; s++) mesh.SetIndices(src.GetIndices(s), src.GetTopology(s), s, false);
            mesh.RecalculateBounds();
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
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public Vector2 size { get; set; }
        protected override Bounds LocalDrawBounds(out bool has)
        {
            has = sprite;
            return has ? sprite.bounds : default;
        }
    }

    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float maxParticleSize { get; set; } = 0.5f;
        public ParticleSystemRenderSpace alignment { get; set; }
        public Vector3 pivot { get; set; }
        public Mesh mesh { get; set; }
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
    internal static class MeshCopy
    {
        public static Mesh Copy(Mesh src)
        {
            var m = new Mesh { name = src.name, indexFormat = src.indexFormat };
            m.vertices = src.vertices;
            m.normals = src.normals;
            m.tangents = src.tangents;
            m.colors = src.colors;
            for (int ch = 0; ch < 8; ch++)
            {
                var l = new System.Collections.Generic.List<Vector4>();
                src.GetUVs(ch, l);
                if (l.Count > 0) m.SetUVs(ch, l);
            }
            m.boneWeights = src.boneWeights;
            m.bindposes = src.bindposes;
            m.subMeshCount = src.subMeshCount;
            for (int s = 0; s < src.subMeshCount; s++) m.SetIndices(src.GetIndices(s), src.GetTopology(s), s, false);
            m.bounds = src.bounds;
            return m;
        }
    }
}

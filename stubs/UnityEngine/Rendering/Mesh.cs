// Stand-in for UnityEngine's Mesh (vertex/index arrays, sub-meshes, bounds, normals) — not the engine's code.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Vector3[] _normals = new Vector3[0];
        Color[] _colors = new Color[0];
        readonly Vector4[][] _uvs = new Vector4[8][];
        readonly int[] _uvDims = new int[8];
        BoneWeight[] _boneWeights = new BoneWeight[0];
        Matrix4x4[] _bindposes = new Matrix4x4[0];
        List<int[]> _subs = new List<int[]> { new int[0] };
        List<MeshTopology> _topo = new List<MeshTopology> { MeshTopology.Triangles };

        public Mesh() { name = ""; }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public bool isReadable { get; private set; } = true;
        public int vertexCount => _vertices.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set
            {
                if (value != null && value.Length > 65535 && indexFormat == IndexFormat.UInt16)
                {
                    Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65535 vertices with a 16-bit index buffer (mesh '" + name + "')");
                    return;
                }
                _vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
            }
        }
        public Vector3[] normals
        {
            get => _normals.Length == _vertices.Length ? (Vector3[])_normals.Clone() : new Vector3[0];
            set => _normals = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }
        public Color[] colors
        {
            get => _colors.Length == _vertices.Length ? (Color[])_colors.Clone() : new Color[0];
            set => _colors = value != null ? (Color[])value.Clone() : new Color[0];
        }
        public Color32[] colors32
        {
            get => colors.Select(c => (Color32)c).ToArray();
            set => _colors = value != null ? value.Select(c => (Color)c).ToArray() : new Color[0];
        }
        public BoneWeight[] boneWeights
        {
            get => (BoneWeight[])_boneWeights.Clone();
            set => _boneWeights = value != null ? (BoneWeight[])value.Clone() : new BoneWeight[0];
        }
        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])_bindposes.Clone();
            set => _bindposes = value != null ? (Matrix4x4[])value.Clone() : new Matrix4x4[0];
        }
        public int[] triangles
        {
            get { var l = new List<int>(); for (int i = 0; i < _subs.Count; i++) if (_topo[i] == MeshTopology.Triangles) l.AddRange(_subs[i]); return l.ToArray(); }
            set
            {
                if (!CheckIndices(value)) return;
                _subs = new List<int[]> { value != null ? (int[])value.Clone() : new int[0] };
                _topo = new List<MeshTopology> { MeshTopology.Triangles };
                RecalculateBounds();
            }
        }

        Vector2[] GetUv2(int ch) => _uvs[ch] != null && _uvs[ch].Length == _vertices.Length ? _uvs[ch].Select(v => new Vector2(v.x, v.y)).ToArray() : new Vector2[0];
        /// <summary>
        /// Stores an array of any length without checking; Unity logs an error and ignores a uv
        /// array whose length differs from the vertex count. Here such an array is kept but reads
        /// back as empty.
        /// </summary>
        void SetUv2(int ch, Vector2[] v) { _uvs[ch] = v?.Select(a => new Vector4(a.x, a.y, 0f, 0f)).ToArray(); _uvDims[ch] = 2; }
        public Vector2[] uv { get => GetUv2(0); set => SetUv2(0, value); }
        public Vector2[] uv2 { get => GetUv2(1); set => SetUv2(1, value); }

        // Unity logs and ignores indices that point past the vertex array.
        bool CheckIndices(IList<int> idx)
        {
            if (idx == null) return true;
            int n = _vertices.Length;
            for (int i = 0; i < idx.Count; i++)
                if (idx[i] < 0 || idx[i] >= n)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + idx.Count + ", VertexCount: " + n + " (mesh '" + name + "')");
                    return false;
                }
            return true;
        }

        public void SetVertices(List<Vector3> v) => vertices = v?.ToArray();
        public void SetVertices(Vector3[] v) => vertices = v;
        public void SetNormals(List<Vector3> v) => normals = v?.ToArray();
        public void SetColors(List<Color> v) => colors = v?.ToArray();
        public void SetColors(List<Color32> v) => colors32 = v?.ToArray();
        public void SetColors(Color32[] v) => colors32 = v;
        public void SetUVs(int ch, List<Vector2> v) => SetUv2(ch, v?.ToArray());
        public void SetUVs(int ch, Vector2[] v) => SetUv2(ch, v);

        public void SetTriangles(int[] t, int sub) => SetTriangles(t, sub, true);
        public void SetTriangles(List<int> t, int sub) => SetTriangles(t?.ToArray(), sub, true);
        public void SetTriangles(List<int> t, int sub, bool calculateBounds) => SetTriangles(t?.ToArray(), sub, calculateBounds);
        public void SetTriangles(int[] t, int sub, bool calculateBounds, int baseVertex = 0) => SetIndices(baseVertex == 0 ? t : t?.Select(i => i + baseVertex).ToArray(), MeshTopology.Triangles, sub, calculateBounds);
        public void SetIndices(int[] idx, MeshTopology topology, int sub, bool calculateBounds, int baseVertex = 0)
        {
            if (sub < 0 || sub >= _subs.Count) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds (" + sub + " of " + _subs.Count + ")"); return; }
            if (baseVertex != 0 && idx != null) idx = idx.Select(i => i + baseVertex).ToArray();
            if (!CheckIndices(idx)) return;
            _subs[sub] = idx != null ? (int[])idx.Clone() : new int[0];
            _topo[sub] = topology;
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = _vertices[0], hi = _vertices[0];
            foreach (var v in _vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        // Area-weighted face normals summed per vertex (vertices are not welded, as in Unity).
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int s = 0; s < _subs.Count; s++)
            {
                if (_topo[s] != MeshTopology.Triangles) continue;
                var t = _subs[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = _vertices[t[i]], b = _vertices[t[i + 1]], c = _vertices[t[i + 2]];
                    Vector3 f = Vector3.Cross(b - a, c - a);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].sqrMagnitude > 0f ? n[i].normalized : Vector3.zero;
            _normals = n;
        }
        /// <summary>
        /// Does nothing in this stub, so tangents stay unset; Unity computes them from the normals
        /// and uvs.
        /// </summary>
        public void RecalculateTangents() { }
        public void MarkDynamic() { }
        /// <summary>
        /// Only clears isReadable, and the arrays can still be read afterwards; Unity frees its
        /// CPU-side copy and refuses later reads.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
    }
}

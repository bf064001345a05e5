using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorroRa {

/// <summary>
/// Reader for KSK1 skinned models: a bone hierarchy with its bind pose, skinned
/// mesh parts and named clips of per-bone local poses. Little-endian throughout:
/// <code>
/// "KSK1" u32 version(1)
/// u32 bones  { str name, i32 parent(-1 root, else an earlier bone), f32 pos[3], rot[4] xyzw, scale[3] }
/// u32 parts  { str name, str texture, u32 nv, u32 ni,
///              f32 pos[nv*3], nrm[nv*3], uv[nv*2], weight[nv*4], i32 bone[nv*4], i32 idx[ni] }
/// u32 clips  { str name, u32 frames, f32 fps, f32 pose[frames*bones*7] (pos xyz, rot xyzw per bone) }
/// </code>
/// Strings are a u16 byte length and UTF-8 bytes, as in KNP1.
/// </summary>
public sealed class KskData {
    public sealed class Bone { public string name; public int parent; public Vector3 pos, scale; public Quaternion rot; }
    public sealed class Part {
        public string name, texture;
        public int vertexCount;
        public float[] pos, nrm, uv, weight; public int[] bone, idx;

        public Vector3[] Positions() => V3(pos);
        public Vector3[] Normals() => V3(nrm);
        public Vector2[] Uv() {
            var a = new Vector2[vertexCount];
            for (int i = 0; i < a.Length; i++) a[i] = new Vector2(uv[2 * i], uv[2 * i + 1]);
            return a;
        }
        public BoneWeight[] Weights() {
            var a = new BoneWeight[vertexCount];
            for (int i = 0, k = 0; i < a.Length; i++, k += 4)
                a[i] = new BoneWeight {
                    weight0 = weight[k], weight1 = weight[k + 1], weight2 = weight[k + 2], weight3 = weight[k + 3],
                    boneIndex0 = bone[k], boneIndex1 = bone[k + 1], boneIndex2 = bone[k + 2], boneIndex3 = bone[k + 3] };
            return a;
        }
        /// <summary>A fresh mesh with this part's vertices, normals, uv and triangles.</summary>
        public Mesh NewMesh(string meshName) {
            var m = new Mesh { name = meshName };
            if (vertexCount > 65535) m.indexFormat = IndexFormat.UInt32;
            m.vertices = Positions(); m.normals = Normals(); m.uv = Uv(); m.triangles = idx;
            return m;
        }
    }
    /// <summary>One bone's pose in a frame is 7 floats at pose[(frame * bones + bone) * 7].</summary>
    public sealed class Clip { public string name; public int frames; public float fps; public float[] pose; }

    public readonly List<Bone> bones = new List<Bone>();
    public readonly List<Part> meshes = new List<Part>();
    public readonly List<Clip> clips = new List<Clip>();
    public int Bones => bones.Count;

    public Clip Find(string clip) {
        foreach (var c in clips) if (c.name == clip) return c;
        return null;
    }

    /// <summary>Local position and rotation of bone <paramref name="b"/> in a clip frame.</summary>
    public void Pose(Clip clip, int frame, int b, out Vector3 pos, out Quaternion rot) {
        var p = clip.pose; int k = (frame * bones.Count + b) * 7;
        pos = new Vector3(p[k], p[k + 1], p[k + 2]);
        rot = new Quaternion(p[k + 3], p[k + 4], p[k + 5], p[k + 6]);
    }

    /// <summary>Bone-to-model matrices from per-bone local matrices; parents come before children.</summary>
    Matrix4x4[] Chain(Func<int, Matrix4x4> local) {
        var w = new Matrix4x4[bones.Count];
        for (int i = 0; i < w.Length; i++) w[i] = bones[i].parent < 0 ? local(i) : w[bones[i].parent] * local(i);
        return w;
    }

    /// <summary>Inverse bind matrices (model space to bone space), Unity's Mesh.bindposes.</summary>
    public Matrix4x4[] BindPoses() {
        var w = Chain(i => Matrix4x4.TRS(bones[i].pos, bones[i].rot, bones[i].scale));
        for (int i = 0; i < w.Length; i++) w[i] = w[i].inverse;
        return w;
    }

    /// <summary>
    /// One mesh per clip frame first..last (clamped to the clip), the part skinned on the CPU:
    /// v' = sum w_i * pose_i * inverse(bind_i) * v. Clip frames carry no scale; the bind scale is kept.
    /// </summary>
    public Mesh[] Bake(Part mesh, Clip clip, int first, int last) {
        if (clip == null) throw new ArgumentNullException(nameof(clip));
        first = Mathf.Max(first, 0); last = Mathf.Min(last, clip.frames - 1);
        if (last < first) return new Mesh[0];
        var bind = BindPoses();
        var v = mesh.Positions(); var n = mesh.Normals(); var uv = mesh.Uv();
        var outs = new Mesh[last - first + 1];
        for (int f = first; f <= last; f++) {
            var skin = Chain(i => { Pose(clip, f, i, out var p, out var q); return Matrix4x4.TRS(p, q.normalized, bones[i].scale); });
            for (int i = 0; i < skin.Length; i++) skin[i] = skin[i] * bind[i];
            var sv = new Vector3[v.Length]; var sn = new Vector3[v.Length];
            for (int i = 0, k = 0; i < v.Length; i++, k += 4) {
                Vector3 p = Vector3.zero, q = Vector3.zero; float tot = 0f;
                for (int j = 0; j < 4; j++) {
                    float wt = mesh.weight[k + j];
                    if (wt <= 0f) continue;
                    var m = skin[mesh.bone[k + j]];
                    p += m.MultiplyPoint3x4(v[i]) * wt; q += m.MultiplyVector(n[i]) * wt; tot += wt;
                }
                // Weights are renormalised; a vertex with none stays where the bind pose put it.
                if (tot > 0f) { sv[i] = p / tot; sn[i] = q.normalized; } else { sv[i] = v[i]; sn[i] = n[i]; }
            }
            var o = new Mesh { name = "ksk_" + mesh.name + "_" + clip.name + "_" + f };
            if (v.Length > 65535) o.indexFormat = IndexFormat.UInt32;
            o.vertices = sv; o.normals = sn; o.uv = uv; o.triangles = mesh.idx;
            o.RecalculateBounds();
            outs[f - first] = o;
        }
        return outs;
    }

    static Vector3[] V3(float[] a) {
        var o = new Vector3[a.Length / 3];
        for (int i = 0; i < o.Length; i++) o[i] = new Vector3(a[3 * i], a[3 * i + 1], a[3 * i + 2]);
        return o;
    }

    static string Str(BinaryReader r) {
        int n = r.ReadUInt16();
        var b = r.ReadBytes(n);
        if (b.Length < n) throw new EndOfStreamException();
        return Encoding.UTF8.GetString(b);
    }

    /// <summary>
    /// A u32 count of items of at least <paramref name="each"/> bytes; a count the rest of the
    /// file cannot hold is a truncation, caught before anything is allocated for it.
    /// </summary>
    static int Count(BinaryReader r, long each) {
        long n = r.ReadUInt32();
        if (n > int.MaxValue) throw new EndOfStreamException();
        Need(r, n * each);
        return (int)n;
    }
    static void Need(BinaryReader r, long bytes) {
        if (bytes > r.BaseStream.Length - r.BaseStream.Position) throw new EndOfStreamException();
    }

    // Arrays are block-copied in the platform's byte order (little-endian on every target).
    static float[] Floats(BinaryReader r, int n) { var a = new float[n]; Fill(r, a, n * 4); return a; }
    static int[] Ints(BinaryReader r, int n)     { var a = new int[n];   Fill(r, a, n * 4); return a; }
    static void Fill(BinaryReader r, Array dst, int bytes) {
        var b = r.ReadBytes(bytes);
        if (b.Length < bytes) throw new EndOfStreamException();
        Buffer.BlockCopy(b, 0, dst, 0, bytes);
    }

    public static KskData Load(string path) {
        var d = new KskData();
        using (var r = new BinaryReader(new MemoryStream(File.ReadAllBytes(path)))) {
            try {
                var magic = r.ReadBytes(4);
                if (magic.Length < 4) throw new EndOfStreamException();
                if (Encoding.ASCII.GetString(magic) != "KSK1") throw new InvalidDataException("not a KSK1 file: " + path);
                uint version = r.ReadUInt32();
                if (version != 1) throw new InvalidDataException("KSK1 version " + version + " unsupported: " + path);

                int nb = Count(r, 2 + 4 + 40);
                for (int i = 0; i < nb; i++) {
                    var b = new Bone { name = Str(r), parent = r.ReadInt32() };
                    var f = Floats(r, 10);
                    b.pos = new Vector3(f[0], f[1], f[2]); b.rot = new Quaternion(f[3], f[4], f[5], f[6]).normalized;
                    b.scale = new Vector3(f[7], f[8], f[9]);
                    if (b.parent < -1 || b.parent >= i) throw new InvalidDataException("KSK1 bone " + i + " has parent " + b.parent + ": " + path);
                    d.bones.Add(b);
                }

                int np = Count(r, 2 + 2 + 8);
                for (int i = 0; i < np; i++) {
                    var p = new Part { name = Str(r), texture = Str(r) };
                    int nv = Count(r, 0), ni = Count(r, 0);
                    Need(r, (long)nv * 64 + (long)ni * 4);   // 12 floats + 4 ints a vertex, 1 int an index
                    p.vertexCount = nv;
                    p.pos = Floats(r, nv * 3); p.nrm = Floats(r, nv * 3); p.uv = Floats(r, nv * 2);
                    p.weight = Floats(r, nv * 4); p.bone = Ints(r, nv * 4); p.idx = Ints(r, ni);
                    foreach (int b in p.bone) if (b < 0 || b >= nb) throw new InvalidDataException("KSK1 part " + p.name + " uses bone " + b + ": " + path);
                    foreach (int x in p.idx) if (x < 0 || x >= nv) throw new InvalidDataException("KSK1 part " + p.name + " has index " + x + ": " + path);
                    d.meshes.Add(p);
                }

                int nc = Count(r, 2 + 8);
                for (int i = 0; i < nc; i++) {
                    var c = new Clip { name = Str(r), frames = Count(r, 0), fps = r.ReadSingle() };
                    Need(r, (long)c.frames * nb * 28);
                    if (!(c.fps > 0f)) throw new InvalidDataException("KSK1 clip " + c.name + " has fps " + c.fps + ": " + path);
                    c.pose = Floats(r, c.frames * nb * 7);
                    d.clips.Add(c);
                }
            } catch (EndOfStreamException e) {
                throw new EndOfStreamException("KSK1 file truncated: " + path, e);
            }
        }
        return d;
    }
}
}

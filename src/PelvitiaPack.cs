using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace DorroRa {

/// <summary>
/// Reader for KNP1 village packs: textures, materials, mesh groups,
/// collision hulls and markers.
/// </summary>
public sealed class PelvitiaPack {
    /// <summary>
    /// true = read the file through a buffered FileStream, one Read() per
    /// array; false = File.ReadAllBytes + MemoryStream.
    /// </summary>
    public static bool StreamLoad = true;

    public sealed class Mat     { public string name; public int tex, light; public bool alpha; }
    public sealed class Group   { public string group; public int mat, vertexCount;
                                  public float[] pos, nrm, uv0, uv1; public byte[] col; public int[] idx; }
    public sealed class Hit     { public string group; public float[] pos; public int[] idx; }
    public sealed class Marker  { public string name; public float x, y, z, yaw; }

    public readonly List<string> textures = new List<string>();
    public readonly List<Mat> materials = new List<Mat>();
    public readonly List<Group> groups = new List<Group>();
    public readonly List<Hit> hits = new List<Hit>();
    public readonly List<Marker> markers = new List<Marker>();

    /// <summary>
    /// Merge another pack into this one: its textures, materials (with tex/light
    /// indices remapped into the combined table), groups and markers; hits
    /// appended. Lets the village be carried as several files.
    /// </summary>
    public void Merge(PelvitiaPack o) {
        // Offsets are taken before anything is appended; for example, with 10 textures already
        // held, an incoming tex 3 becomes 13.
        int texOff = textures.Count, matOff = materials.Count;
        textures.AddRange(o.textures);
        foreach (var m in o.materials)
            materials.Add(new Mat {
                name = m.name,
                tex = m.tex >= 0 ? m.tex + texOff : -1,
                light = m.light >= 0 ? m.light + texOff : -1,
                alpha = m.alpha
            });
        // Groups are shifted in place and shared, so the merged-in pack's own group objects change
        // too.
        foreach (var g in o.groups) { g.mat += matOff; groups.Add(g); }
        // Hits and markers carry no indices into the tables, so they are appended unchanged.
        hits.AddRange(o.hits);
        markers.AddRange(o.markers);
    }

    /// <summary>
    /// Load and merge a ';'-separated list of pack files, in order. Missing
    /// files are logged and skipped so a partial package degrades instead of
    /// constructing nothing.
    /// </summary>
    public static PelvitiaPack LoadAll(string dir, string names) {
        // Stays null when every name is missing or blank, so callers get null, not an empty pack.
        PelvitiaPack p = null;
        foreach (var part in names.Split(';')) {
            string name = part.Trim();
            if (name.Length == 0) continue;
            string path = Path.Combine(dir, name);
            if (!File.Exists(path)) { PelvitiaPlugin.Log("PACK missing " + name); continue; }
            var one = Load(path);
            // The first loaded pack becomes the result and later ones merge into it, so table
            // order follows the list order.
            if (p == null) p = one; else p.Merge(one);
            PelvitiaPlugin.Log("PACK loaded " + name + " groups=" + one.groups.Count + " hits=" + one.hits.Count);
        }
        return p;
    }

    /// <summary>
    /// ThreadStatic keeps concurrent loads on different threads from sharing one buffer; the field
    /// initializer would only run once, hence the lazy allocation.
    /// </summary>
    [ThreadStatic] static byte[] scratch;   // 1 MB per-thread read buffer, reused per array

    /// <summary>
    /// Strings are a 16-bit byte length followed by UTF-8 bytes, so at most 65535 bytes.
    /// </summary>
    static string Str(BinaryReader r) {
        int n = r.ReadUInt16();
        return Encoding.UTF8.GetString(r.ReadBytes(n));
    }

    /// <summary>
    /// Read exactly <paramref name="bytes"/> bytes from the stream straight
    /// into the destination array, through the reused 1 MB scratch buffer,
    /// so no throwaway byte[] is allocated per array.
    /// </summary>
    static void ReadInto(BinaryReader r, Array dst, int bytes) {
        if (scratch == null) scratch = new byte[1 << 20];
        int done = 0;
        while (done < bytes) {
            // Read may return fewer bytes than asked, so the loop keeps going until the full count
            // has been copied.
            int n = r.Read(scratch, 0, Math.Min(scratch.Length, bytes - done));
            if (n <= 0) throw new EndOfStreamException("KNP1 pack truncated");
            // BlockCopy offsets are in bytes, so float and int arrays are filled in the platform's
            // byte order.
            Buffer.BlockCopy(scratch, 0, dst, done, n);
            done += n;
        }
    }

    static float[] Floats(BinaryReader r, int n) { var a = new float[n]; ReadInto(r, a, n * 4); return a; }
    static int[] Ints(BinaryReader r, int n)     { var a = new int[n];   ReadInto(r, a, n * 4); return a; }

    public static PelvitiaPack Load(string path) {
        var p = new PelvitiaPack();
        // Streaming reads the file through a 64 KB FileStream buffer instead
        // of holding the whole pack in memory as one managed array.
        Stream src = StreamLoad
            ? (Stream)new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16)
            : new MemoryStream(File.ReadAllBytes(path));
        using (var r = new BinaryReader(src)) {
            // The ASCII magic is checked before anything else so a wrong file fails fast with its
            // path.
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "KNP1") throw new InvalidDataException("not a KNP1 pack: " + path);
            // The version is read past but not checked.
            r.ReadUInt32(); // version
            int nt = (int)r.ReadUInt32();
            for (int i = 0; i < nt; i++) p.textures.Add(Str(r));

            int nm = (int)r.ReadUInt32();
            for (int i = 0; i < nm; i++)
                p.materials.Add(new Mat { name = Str(r), tex = r.ReadInt32(), light = r.ReadInt32(), alpha = r.ReadByte() != 0 });

            int ng = (int)r.ReadUInt32();
            for (int i = 0; i < ng; i++) {
                var g = new Group { group = Str(r), mat = r.ReadInt32() };
                int nv = (int)r.ReadUInt32(), ni = (int)r.ReadUInt32();
                g.vertexCount = nv; g.pos = Floats(r, nv * 3); g.nrm = Floats(r, nv * 3);
                // Per vertex: 3 position, 3 normal, 2+2 uv floats and 4 colour bytes; a group with
                // 100 vertices reads 1000 floats plus 400 bytes.
                g.uv0 = Floats(r, nv * 2); g.uv1 = Floats(r, nv * 2); g.col = r.ReadBytes(nv * 4); g.idx = Ints(r, ni);
                p.groups.Add(g);
            }
            int nh = (int)r.ReadUInt32();
            for (int i = 0; i < nh; i++) {
                var h = new Hit { group = Str(r) };
                int nv = (int)r.ReadUInt32(), ni = (int)r.ReadUInt32();
                h.pos = Floats(r, nv * 3); h.idx = Ints(r, ni);
                p.hits.Add(h);
            }
            int nk = (int)r.ReadUInt32();
            for (int i = 0; i < nk; i++)
                p.markers.Add(new Marker { name = Str(r), x = r.ReadSingle(), y = r.ReadSingle(), z = r.ReadSingle(), yaw = r.ReadSingle() });
        }
        return p;
    }
}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using UnityEngine;

namespace DorroRa {

/// <summary>
/// On-disk cache of village textures. Each texture is stored as its exact
/// final-format data + mip chain; loading it is one file read + GPU upload
/// (no PNG decode, no mip build), optionally prefetched on a background thread.
/// </summary>
public static class TexCache {
    const uint Magic = 0x3143544B;  // "KTC1"
    static readonly Dictionary<string, Task<byte[]>> pending = new Dictionary<string, Task<byte[]>>();

    public static string Dir => Path.Combine(PelvitiaPlugin.AssetDir, "TexCache");
    /// <summary>
    /// When true the texture is uploaded from a pinned pointer into the file bytes, skipping a
    /// payload-sized copy.
    /// </summary>
    public static bool PinnedUpload = true;   // upload straight from the pinned file bytes, no payload copy
    public static int Hits, Misses; public static long BytesRead;

    // Textures to be written to the cache as linear (not sRGB) data.
    public static readonly HashSet<Texture2D> LinearTex = new HashSet<Texture2D>();

    // Keys that use another key's cache file when they have none of their own.
    static readonly Dictionary<string, string> Alias = new Dictionary<string, string> {
        { "shadow_sa00ooshadow006_0", "shadow_sa00wshadow001_0" },
        { "shadow_sa00aashadow008_0", "shadow_sa00rrshadow001_0" },
    };

    static string FileFor(string key) {
        // an aliased key falls back to its alias's cache file when it has none of its own
        var p = Path.Combine(Dir, key + ".ktc");
        // The alias is used only when the key's own file is missing, so writing a file for the key
        // overrides it.
        if (Alias.TryGetValue(key, out var a) && !File.Exists(p)) p = Path.Combine(Dir, a + ".ktc");
        return p;
    }

    /// <summary>Start reading the cache files of the given keys on background threads.</summary>
    public static void Prefetch(IEnumerable<string> keys) {
        foreach (var key in keys) {
            if (pending.ContainsKey(key)) continue;
            var p = FileFor(key);
            // The path is resolved now, on the calling thread, and the task yields null when the
            // file is absent.
            pending[key] = Task.Run(() => File.Exists(p) ? File.ReadAllBytes(p) : null);
        }
    }

    public static Texture2D TryLoad(string key, string srcPath, string param, string name) {
        byte[] data = null;
        try {
            if (pending.TryGetValue(key, out var task)) {
                // Blocks until the background read finishes; a failed read rethrows here and is
                // logged as a read failure, with the task already removed so a later load reads again.
                pending.Remove(key);
                data = task.Result;
            } else {
                var p = FileFor(key);
                if (File.Exists(p)) data = File.ReadAllBytes(p);
            }
        } catch (Exception e) {
            PelvitiaPlugin.Log("TEXCACHE read failed " + key + " " + e.Message);
        }
        if (data == null) { Misses++; return null; }
        try {
        using (var reader = new BinaryReader(new MemoryStream(data))) {
            // Anything without the magic number counts as a miss, so the caller rebuilds the
            // texture.
            if (reader.ReadUInt32() != Magic) { Misses++; return null; }
            int w = reader.ReadInt32();
            int h = reader.ReadInt32();
            int mips = reader.ReadInt32();
            var format = (TextureFormat)reader.ReadInt32();
            bool linear = reader.ReadByte() != 0;
            long srcLen = reader.ReadInt64();
            string cachedParam = reader.ReadString();
            int payload = reader.ReadInt32();
            // A cached texture with another param is still used when no source PNG exists to
            // rebuild it from.
            if (cachedParam != param) {
                bool noSource = srcPath == null || !File.Exists(srcPath);
                PelvitiaPlugin.Log("TEXCACHE param mismatch " + key + " cache='" + cachedParam + "' want='" + param + "'" + (noSource ? " (no PNG to rebuild from: using the cached texture)" : ""));
                if (!noSource) { Misses++; return null; }
            }
            // Staleness is judged only by the source file's byte length, so an edit that keeps the
            // size goes undetected.
            if (srcPath != null && File.Exists(srcPath) && new FileInfo(srcPath).Length != srcLen) {
                Misses++;
                PelvitiaPlugin.Log("TEXCACHE stale " + key);
                return null;
            }
            int off = (int)reader.BaseStream.Position;
            // Guards against a file cut short after its header was written.
            if (off + payload > data.Length) { Misses++; PelvitiaPlugin.Log("TEXCACHE truncated " + key); return null; }
            var t = new Texture2D(w, h, format, mips, linear) { name = name };
            if (!PinnedUpload) {
                var raw = new byte[payload];
                Buffer.BlockCopy(data, off, raw, 0, payload);
                t.LoadRawTextureData(raw);
            } else {
                var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
                // The handle is freed in finally so the array is never left pinned if the upload
                // throws.
                try { t.LoadRawTextureData(IntPtr.Add(pin.AddrOfPinnedObject(), off), payload); }
                finally { pin.Free(); }
            }
            // Mips come from the cache, so none are regenerated, and the CPU copy is freed after
            // upload.
            t.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            Hits++;
            BytesRead += data.Length;
            return t;
        }
        } catch (EndOfStreamException) {
            // A file cut short inside its header is a miss as well.
            Misses++; PelvitiaPlugin.Log("TEXCACHE truncated " + key); return null;
        }
    }

    public static void Save(string key, Texture2D t, string srcPath, string param) {
        try {
            Directory.CreateDirectory(Dir);
            byte[] raw = t.GetRawTextureData();
            // Always the key's own file: an aliased key never writes over its alias's cache.
            using (var w = new BinaryWriter(File.Create(Path.Combine(Dir, key + ".ktc")))) {
                w.Write(Magic);
                w.Write(t.width);
                w.Write(t.height);
                w.Write(t.mipmapCount);
                w.Write((int)t.format);
                w.Write((byte)(IsLinear(t) ? 1 : 0));
                // A length of 0 is stored when the source is absent.
                w.Write(srcPath != null && File.Exists(srcPath) ? new FileInfo(srcPath).Length : 0L);
                w.Write(param);
                // The header layout must match the order TryLoad reads it in.
                w.Write(raw.Length);
                w.Write(raw);
            }
        } catch (Exception e) {
            PelvitiaPlugin.Log("TEXCACHE save failed " + key + " " + e.Message);
        }
    }

    static bool IsLinear(Texture2D t) => LinearTex.Contains(t);
}
}

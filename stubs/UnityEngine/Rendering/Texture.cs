// Stand-in for UnityEngine's Texture, Texture2D, Cubemap and RenderTexture (pixels stored as RGBA32 in memory) — not the engine's code.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public partial class Texture : Object
    {
        protected int _width, _height;
        public virtual int width { get => _width; set => _width = value; }
        public virtual int height { get => _height; set => _height = value; }
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public virtual int mipmapCount => 1;
        public uint updateCount { get; protected set; }
        protected static int MipCount(int w, int h) { int n = 1, m = Math.Max(w, h); while (m > 1) { m >>= 1; n++; } return n; }
    }

    public partial class Texture2D : Texture
    {
        static Texture2D _white;
        internal Color32[] px = new Color32[0];
        bool mips;
        bool readable = true;

        Texture2D() : this(2, 2) { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture2D: negative size");
            _width = width; _height = height; format = textureFormat; mips = mipChain; this.linear = linear;
            px = new Color32[width * height];
            name = "";
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
            : this(width, height, textureFormat, mipCount != 1, linear) { }

        public TextureFormat format { get; private set; }
        public bool linear { get; }
        public override int mipmapCount => mips ? MipCount(_width, _height) : 1;
        public override int width { get => _width; set => throw new NotSupportedException("Texture2D.width is read-only"); }
        public override int height { get => _height; set => throw new NotSupportedException("Texture2D.height is read-only"); }

        static Texture2D Solid(ref Texture2D slot, string n, Color32 c)
        {
            if (slot) return slot;
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n };
            for (int i = 0; i < t.px.Length; i++) t.px[i] = c;
            return slot = t;
        }
        public static Texture2D whiteTexture => Solid(ref _white, "UnityWhite", new Color32(255, 255, 255, 255));

        void CheckReadable() { if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable"); }
        int Wrap(int v, int n)
        {
            if (n <= 0) return 0;
            if (wrapMode == TextureWrapMode.Clamp) return v < 0 ? 0 : v >= n ? n - 1 : v;
            v %= n; return v < 0 ? v + n : v;
        }

        public Color GetPixel(int x, int y) { CheckReadable(); return px.Length == 0 ? default : (Color)px[Wrap(y, _height) * _width + Wrap(x, _width)]; }
        /// <summary>
        /// mipLevel is ignored and level 0 is read, whereas Unity reads the requested mip level.
        /// </summary>
        public Color GetPixel(int x, int y, int mipLevel) => GetPixel(x, y);
        public void SetPixel(int x, int y, Color c) { CheckReadable(); if (x >= 0 && y >= 0 && x < _width && y < _height) px[y * _width + x] = c; }
        public Color[] GetPixels() => GetPixels(0);
        /// <summary>
        /// miplevel is ignored and the full level-0 pixels are returned, whereas Unity returns the
        /// smaller array of that mip level.
        /// </summary>
        public Color[] GetPixels(int miplevel) { CheckReadable(); var r = new Color[px.Length]; for (int i = 0; i < px.Length; i++) r[i] = px[i]; return r; }
        public void SetPixels(Color[] colors) => SetPixels(colors, 0);
        public void SetPixels(Color[] colors, int miplevel)
        {
            // Writes to any mip level above 0 are dropped silently, whereas Unity stores them in
            // that level.
            if (miplevel != 0) return;
            CheckReadable();
            if (colors == null || colors.Length < px.Length) throw new ArgumentException("Texture2D.SetPixels: array size does not match texture size");
            for (int i = 0; i < px.Length; i++) px[i] = colors[i];
        }
        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);
        public void SetPixels32(Color32[] colors, int miplevel)
        {
            if (miplevel != 0) return;
            CheckReadable();
            if (colors == null || colors.Length < px.Length) throw new ArgumentException("Texture2D.SetPixels32: array size does not match texture size");
            Array.Copy(colors, px, px.Length);
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// updateMipmaps is ignored and nothing is uploaded or regenerated. This only bumps
        /// updateCount and can lock reading, as Unity's makeNoLongerReadable does.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { CheckReadable(); updateCount++; if (makeNoLongerReadable) readable = false; }

        // Compression only changes the reported format; pixels stay RGBA32 in memory.
        public void Compress(bool highQuality)
        {
            CheckReadable();
            if (format == TextureFormat.RGBA32 || format == TextureFormat.ARGB32 || format == TextureFormat.BGRA32) format = TextureFormat.DXT5;
            else if (format == TextureFormat.RGB24) format = TextureFormat.DXT1;
        }

        public byte[] GetRawTextureData()
        {
            CheckReadable();
            // This always gives four bytes per pixel in r, g, b, a order, even for RGB24 or after
            // Compress. Unity returns bytes in the texture's actual format, such as three per
            // pixel for RGB24 or DXT blocks.
            var b = new byte[px.Length * 4];
            for (int i = 0; i < px.Length; i++) { b[i * 4] = px[i].r; b[i * 4 + 1] = px[i].g; b[i * 4 + 2] = px[i].b; b[i * 4 + 3] = px[i].a; }
            return b;
        }
        public void LoadRawTextureData(byte[] data)
        {
            CheckReadable();
            if (data == null || data.Length < px.Length * 4) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }
        public void LoadRawTextureData(IntPtr data, int size)
        {
            var b = new byte[size];
            Marshal.Copy(data, b, 0, size);
            LoadRawTextureData(b);
        }

        // Nothing is rendered, so reading from the active render target gives its clear colour (black).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            int w = (int)source.width, h = (int)source.height;
            var rt = RenderTexture.active;
            Color32 c = rt != null ? (Color32)rt.clearColor : new Color32(0, 0, 0, 255);
            for (int j = 0; j < h; j++) for (int i = 0; i < w; i++)
                { int X = destX + i, Y = destY + j; if (X >= 0 && Y >= 0 && X < _width && Y < _height) px[Y * _width + X] = c; }
        }

        internal void SetFromRgba(int w, int h, byte[] rgba)
        {
            _width = w; _height = h;
            if (format != TextureFormat.RGBA32 && format != TextureFormat.ARGB32 && format != TextureFormat.RGB24) format = TextureFormat.RGBA32;
            px = new Color32[w * h];
            // Image files store the top row first; Unity's pixel rows start at the bottom.
            for (int y = 0; y < h; y++)
            {
                int src = (h - 1 - y) * w * 4;
                for (int x = 0; x < w; x++, src += 4) px[y * w + x] = new Color32(rgba[src], rgba[src + 1], rgba[src + 2], rgba[src + 3]);
            }
            readable = true;
        }
    }

    public partial class Cubemap : Texture
    {
        // Faces are kept as 8-bit RGBA, like the RGBA32 textures.
        readonly Color32[][] faces = new Color32[6][];
        bool readable = true;
        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            _width = _height = width; format = textureFormat; name = "";
            for (int i = 0; i < 6; i++) faces[i] = new Color32[width * width];
        }
        public TextureFormat format { get; }
        void CheckReadable() { if (!readable) throw new InvalidOperationException("Cubemap '" + name + "' is not readable"); }
        public void SetPixels(Color[] colors, CubemapFace face) => SetPixels(colors, face, 0);
        public void SetPixels(Color[] colors, CubemapFace face, int miplevel)
        {
            if (miplevel != 0 || face == CubemapFace.Unknown) return;
            CheckReadable();
            if (colors == null || colors.Length < _width * _width) throw new ArgumentException("Cubemap.SetPixels: array size does not match face size");
            var f = faces[(int)face];
            for (int i = 0; i < f.Length; i++) f[i] = colors[i];
        }
        public Color GetPixel(CubemapFace face, int x, int y) { CheckReadable(); return faces[(int)face][y * _width + x]; }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { CheckReadable(); updateCount++; if (makeNoLongerReadable) readable = false; }
    }

    public partial class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        bool created;
        internal Color clearColor = new Color(0f, 0f, 0f, 1f);

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            _width = width; _height = height; this.depth = depth; this.format = format; name = "";
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        /// <summary>
        /// This only clears a flag, whereas Unity's Release frees the GPU copy, which this stub
        /// never allocates.
        /// </summary>
        public void Release() { created = false; }
    }
}

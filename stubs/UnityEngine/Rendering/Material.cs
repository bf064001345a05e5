// Stand-in for UnityEngine's Material, Shader and MaterialPropertyBlock (stored properties and keywords) — not the engine's code.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<int, string> idNames = new Dictionary<int, string>();

        public Shader() { }
        Shader(string n) { name = n; }

        public int renderQueue { get; set; } = 2000;

        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (byName)
            {
                if (!byName.TryGetValue(name, out var s) || !s) byName[name] = s = new Shader(name) { renderQueue = DefaultQueue(name) };
                return s;
            }
        }
        static int DefaultQueue(string n)
        {
            string l = n.ToLowerInvariant();
            if (l.Contains("skybox")) return 1000;
            if (l.Contains("sprite") || l.Contains("transparent") || l.Contains("particle")) return 3000;
            return 2000;
        }
        internal static string IdToName(int id) { lock (ids) return idNames.TryGetValue(id, out var n) ? n : "#" + id; }
    }

    public partial class Material : Object
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
        readonly Dictionary<string, Vector2> scales = new Dictionary<string, Vector2>();
        readonly List<string> keywords = new List<string>();
        Shader _shader;
        int _queue = -1;

        public Material(Shader shader) { _shader = shader; name = ""; }
        Material() : this(Shader.Find("Standard")) { }
        public Material(Material source)
        {
            if (source == null) return;
            CopyPropertiesFromMaterial(source);
            _shader = source._shader;
            _queue = source._queue;
            name = source.name;
        }

        public Shader shader { get => _shader; set => _shader = value; }
        public int renderQueue
        {
            get => _queue >= 0 ? _queue : (_shader != null ? _shader.renderQueue : 2000);
            set => _queue = value;
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public void EnableKeyword(string k) { if (!keywords.Contains(k)) keywords.Add(k); }

        public bool HasProperty(string n) => n == "_Color" || n == "_MainTex" || props.ContainsKey(n);

        public void SetColor(string n, Color v) => props[n] = v;
        public Color GetColor(string n)
        {
            if (props.TryGetValue(n, out var o)) { if (o is Color c) return c; if (o is Vector4 v) return new Color(v.x, v.y, v.z, v.w); }
            return n == "_Color" || n == "_TintColor" ? new Color(1f, 1f, 1f, 1f) : default;
        }
        public Color GetColor(int id) => GetColor(Shader.IdToName(id));
        public void SetFloat(string n, float v) => props[n] = v;
        public float GetFloat(string n) => props.TryGetValue(n, out var o) ? (o is float f ? f : o is int i ? i : 0f) : 0f;
        public float GetFloat(int id) => GetFloat(Shader.IdToName(id));
        public void SetTexture(string n, Texture v) => props[n] = v;
        public Texture GetTexture(string n) => props.TryGetValue(n, out var o) ? o as Texture : null;
        public Texture GetTexture(int id) => GetTexture(Shader.IdToName(id));
        public void SetTextureOffset(string n, Vector2 v) => offsets[n] = v;
        public Vector2 GetTextureOffset(string n) => offsets.TryGetValue(n, out var v) ? v : default;
        public Vector2 GetTextureOffset(int id) => GetTextureOffset(Shader.IdToName(id));

        readonly Dictionary<string, string> tags = new Dictionary<string, string>();

        public void CopyPropertiesFromMaterial(Material m)
        {
            if (m == null) return;
            props.Clear(); offsets.Clear(); scales.Clear(); keywords.Clear();
            foreach (var kv in m.props) props[kv.Key] = kv.Value is System.Array a ? a.Clone() : kv.Value;
            foreach (var kv in m.offsets) offsets[kv.Key] = kv.Value;
            foreach (var kv in m.scales) scales[kv.Key] = kv.Value;
            keywords.AddRange(m.keywords);
            foreach (var kv in m.tags) tags[kv.Key] = kv.Value;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public Color GetColor(string n) => props.TryGetValue(n, out var o) && o is Color c ? c : default;
        public Color GetColor(int id) => GetColor(Shader.IdToName(id));
        public float GetFloat(string n) => props.TryGetValue(n, out var o) && o is float f ? f : 0f;
        public float GetFloat(int id) => GetFloat(Shader.IdToName(id));
        public Texture GetTexture(string n) => props.TryGetValue(n, out var o) ? o as Texture : null;
    }
}

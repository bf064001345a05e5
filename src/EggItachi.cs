/*
 * Stages a shrine-tablet scene for the local player's own read: reading layers on the tablet, then
 * a figure that fades in, lifts its head, may cast a red illusion that darkens the chamber, and
 * breaks into crows. SessionTick binds a session and feeds it elapsed time, and Frame must run
 * every frame. Frame calls Step, which turns that time into one-shot beats and target values;
 * Smooth then eases the targets and writes them into materials, lights, quads, a screen overlay
 * and the chamber's own renderers. The assets are built lazily by Load. All state is static, and
 * ResetStage returns it to idle. After the vanish, the nested Linger can stage brief sightings in
 * the village. These reuse the same crow pool and the figure's rig.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using MonoMod.RuntimeDetour;

namespace DorroRa {
    public static class EggItachi {
        // ---- the stage's beats (seconds since the reader arrived) ----
        public const float TRead = 3.0f;     // the reading is over; the apparition follows
        public const float TTurn = 3.3f;
        public const float TAppear = 4.2f;   // he fades in
        public const float TGaze = 7.0f;     // his head lifts toward the reader
        public const float TGen = 7.9f;      // the illusion: red moon, vignette, the room darkens
        public const float TCollapse = 11.4f;// he breaks into crows
        public const float TEnd = 13.6f;     // the sequence is over
        // Madara's sequence: the illusion does not take hold
        public const float TCollapseM = 11.2f;
        public const float TEndM = 13.4f;
        public const float TLineM = 8.1f;
        public const float TFlinchM = 8.6f;  // his gaze falters
        // server time for a spent tablet, or with the apparition off
        public const float SpentDuration = 5.6f;
        // Itachi meets himself: no illusion
        public const float TLineI = 8.4f;
        public const float TCollapseI = 12f;
        public const float TEndI = 14.2f;

        /// <summary>
        /// Comma-separated body names, matched by In as whole entries with spaces removed; a body
        /// in the first list reads at tier 1, in the second at tier 2.
        /// </summary>
        public static string SharinganBodies = "YoungSasukeBody,MadaraBody";
        public static string RinneganBodies = "ReanimatedMadaraBody,PainBody";
        /// <summary>
        /// Length of the village haunting in seconds; 0 or less keeps Linger.Arm from arming at
        /// all, and Linger.Begin scales its 60-second plan by this value.
        /// </summary>
        public static float LingerSeconds = 60f;
        /// <summary>
        /// When false, a read shows only the tablet layers and ends at 3.9 s, and ServerDuration
        /// returns SpentDuration.
        /// </summary>
        public static bool Enabled = true;

        // ---- world signals (0..1) the driver spends ----
        public static float Gen;   // the red illusion; 0 = vision unchanged
        public static float Dim;   // world desaturates toward cold rock
        public static float Void;  // the whole room loses light

        // The void darkens the chamber's renderers through cloned
        // materials; the remembered originals are put back when it lifts.
        static float voidT;
        static bool voidOn;
        static float voidApplied = -1f;
        /// <summary>
        /// Each darkened renderer paired with its own original sharedMaterials array, put back when
        /// the void lifts or the stage resets.
        /// </summary>
        static readonly List<KeyValuePair<Renderer, Material[]>> voidRends =
            new List<KeyValuePair<Renderer, Material[]>>();
        /// <summary>
        /// Source material to its darkened clone, shared by every renderer that uses that source;
        /// ResetStage does not clear it, so a material met again reuses its clone.
        /// </summary>
        static readonly Dictionary<Material, Material> voidMats =
            new Dictionary<Material, Material>();

        public enum Reaction : int {
            Standard = 0,
            Sasuke = 1,
            Madara = 2,
            Itachi = 3,
        }

        /// <summary>
        /// One pooled crow, moved and drawn by TickCrows; born and life are in Time.time seconds,
        /// and phase counts flap frames, its integer part modulo FlapFrames picking the mesh.
        /// </summary>
        sealed class Crow {
            public GameObject go;
            public MeshFilter mf;
            public Vector3 p;
            public Vector3 v;
            public Vector3 goal;
            public float phase;
            public float born;
            public float life;
            public float rate;
            public float size;
            public float perchUntil;
            public int mode;   // 0 veer, 1 room, 2 flying off, 3 perched, 4 glide
            public bool on;
        }

        /// <summary>
        /// Appends name to a comma-separated list unless In already finds it. For example, ("A, B",
        /// "C") gives "A, B,C", ("A", "A") gives "A" unchanged, and a blank list gives just "C".
        /// </summary>
        public static string Merged(string list, string name) {
            if (In(list, name)) return list;
            return list.Trim().Length != 0 ? list + "," + name : name;
        }

        /// <summary>
        /// Wrapping both sides in commas makes only whole entries match. For example,
        /// ",YoungSasukeBody,MadaraBody," contains ",MadaraBody," but not ",Madara,". Spaces are
        /// removed from the list only, never from name.
        /// </summary>
        static bool In(string list, string name) {
            return ("," + list.Replace(" ", "").Replace("Shedurr", "") + ",")
                .Contains("," + name + ",");
        }

        /// <summary>
        /// RinneganBodies is tested first, so a body named in both lists is tier 2; ItachiBody is
        /// tier 1 even when neither list holds it. Tier picks how many tablet layers Step lights
        /// and which reading line is said.
        /// </summary>
        public static int Tier(CharacterBody b) {
            var n = EggNet.BodyName(b);
            if (In(RinneganBodies, n)) return 2;
            if (In(SharinganBodies, n) || n == "ItachiBody") return 1;
            return 0;
        }

        /// <summary>
        /// Fixed body names, independent of the configurable lists: a body in SharinganBodies other
        /// than these reads with Reaction.Standard.
        /// </summary>
        public static Reaction ReactionOf(CharacterBody b) {
            var n = EggNet.BodyName(b);
            if (n == "YoungSasukeBody") return Reaction.Sasuke;
            if (n == "MadaraBody" || n == "ReanimatedMadaraBody") return Reaction.Madara;
            if (n == "ItachiBody") return Reaction.Itachi;
            return Reaction.Standard;
        }

        /// <summary>
        /// Seconds since arrival at which the figure breaks into crows: 12 for Itachi, 11.2 for
        /// Madara, 11.4 for everyone else.
        /// </summary>
        public static float CollapseAt(Reaction r) {
            switch (r) {
                case Reaction.Itachi: return TCollapseI;
                case Reaction.Madara: return TCollapseM;
            }
            return TCollapse;
        }

        /// <summary>
        /// Seconds since arrival at which the sequence ends; each one is 2.2 s after the matching
        /// CollapseAt.
        /// </summary>
        public static float EndAt(Reaction r) {
            switch (r) {
                case Reaction.Itachi: return TEndI;
                case Reaction.Madara: return TEndM;
            }
            return TEnd;
        }

        /// <summary>
        /// The sequence end plus 1.7 s of margin. For example, a standard reader gets 13.6 + 1.7 =
        /// 15.3 s, Madara 15.1 s and Itachi 15.9 s. The spent flag plays no part here.
        /// </summary>
        public static float ServerDuration(CharacterBody b) {
            if (!Enabled) return SpentDuration;
            return EndAt(ReactionOf(b)) + 1.7f;
        }

        /// <summary>
        /// Mirrors Void onto the chamber. Near zero it restores the originals. On the first frame
        /// above zero it swaps clones into the chamber's opaque renderers. While on, it scales the
        /// clones' colour and emission from their sources.
        /// </summary>
        static void ApplyVoid() {
            // Below 0.001 counts as off; restoring only when voidOn is set keeps this cheap on
            // every other frame.
            if (Void <= 0.001f) {
                if (voidOn) {
                    foreach (var kv in voidRends)
                        if (kv.Key) kv.Key.sharedMaterials = kv.Value;
                    voidOn = false;
                    // Reset so the next darkening writes the clones even if Void comes back to the
                    // same value.
                    voidApplied = -1f;
                    EggNet.Log("NAKA void off (room restored)");
                }
                return;
            }
            // Collects the renderers once per darkening; voidRends is cleared first so only the
            // current chamber is remembered.
            if (!voidOn) {
                voidRends.Clear();
                var cham = EggProps.NakaChamberRoot;
                // Without a chamber, voidOn stays false and the collection is retried on the next
                // frame.
                if (!cham) return;
                foreach (var rnd in cham.GetComponentsInChildren<Renderer>(true)) {
                    if (rnd is ParticleSystemRenderer) continue;     // flame/embers stay
                    var mats = rnd.sharedMaterials;
                    // A renderer with any material at queue 2450 or later, alpha-tested or
                    // transparent in Unity's numbering, keeps all its materials.
                    if (mats.Any(m => m && m.renderQueue >= 2450)) continue; // transparent ones stay
                    var list = new Material[mats.Length];
                    for (int i = 0; i < mats.Length; i++) {
                        var m = mats[i];
                        // Null material slots stay null in the replacement array, so slot order
                        // matches the original.
                        if (!m) continue;
                        if (!voidMats.TryGetValue(m, out var vm)) {
                            vm = new Material(m) {
                                name = m.name + "_void",
                            };
                            voidMats[m] = vm;
                        }
                        list[i] = vm;
                    }
                    // The original array is stored before the swap, which is what ApplyVoid and
                    // ResetStage later put back.
                    voidRends.Add(new KeyValuePair<Renderer, Material[]>(rnd, mats));
                    rnd.sharedMaterials = list;
                }
                voidOn = true;
                EggNet.Log("NAKA void on (" + voidRends.Count + " chamber renderers, "
                           + voidMats.Count + " darkened materials)");
            }
            // Skips rewriting every clone when Void moved less than 0.004 since the last write.
            if (Mathf.Abs(voidApplied - Void) < 0.004f) return;
            voidApplied = Void;
            // colour and emission fall to a few percent
            var f = 1f - 0.97f * Mathf.SmoothStep(0f, 1f, Void);
            foreach (var kv in voidMats) {
                var src = kv.Key;
                var dst = kv.Value;
                if (!src || !dst) continue;
                // Values are read from the source material each time, so repeated writes never
                // compound the darkening.
                if (src.HasProperty("_Color"))
                    dst.SetColor("_Color", src.GetColor("_Color")
                                 * new Color(f, f, f, 1f));
                if (src.HasProperty("_EmPower"))
                    dst.SetFloat("_EmPower", src.GetFloat("_EmPower") * f);
            }
        }

        // ---- the driver's side: the local player's own sequence ----
        static PelvitiaEgg.Session cur;
        static CharacterBody curBody;
        static Reaction react;
        /// <summary>
        /// stage rises through fixed beats (1 reading line, 2 load, 3 caw, 4 eye sound, 5
        /// illusion). Each beat fires only when stage is below its number, so Step can run every
        /// frame without repeating it.
        /// </summary>
        static int tier, stage;
        /// <summary>
        /// spent marks a tablet already read, which gets the reading only; lingerOk marks whether
        /// Linger may arm after this sequence (Standard and Sasuke only).
        /// </summary>
        static bool collapsed, shownItachi, armed, spent, lingerOk;
        /// <summary>
        /// Seconds since arrival from the last active report; -1 means no time yet, and Frame does
        /// not call Step until it is set.
        /// </summary>
        static float seqT = -1f;
        /// <summary>
        /// Target and current alpha of the tablet's three reading layers, eased by Smooth at 0.9
        /// per second.
        /// </summary>
        static readonly float[] layerT = new float[3], layerA = new float[3];
        /// <summary>
        /// Time.time when the collapse began, or -1; Frame uses it to fade the remaining effects on
        /// a schedule.
        /// </summary>
        static float collapseAt = -1f;

        // targets and their smoothed values
        static float genT, dimT, fadeT, liftT, eyeT, moonT, hesT, vigT;
        static float fade, lift, eye, moon, hes, vig;
        /// <summary>
        /// Playback time for the idle clip, advanced at half speed only while the figure is shown.
        /// </summary>
        static float idleClock;

        // ---- the apparition's assets ----
        static KskData itcData, crowData;
        static KskRig itc;
        static readonly List<Material> itcMats = new List<Material>();
        static Material eyeMat;
        static Mesh[] crowFrames;
        static Material crowMat, moonMat, meyeMat, eyeGlowMat, darkMat;
        static GameObject coldGo;
        static Material coldMat;
        static Light coldLight;
        static float coldK;
        static GameObject moonGo, meyeGo, backGo, overlayGo;
        static RawImage overlayImg;
        static Light itcLight, rimLight;
        static Transform itcHead, itcNeck, itcSpine;
        static GameObject[] eyeGlow = new GameObject[2];
        /// <summary>
        /// A failed load stays failed, so Load is not retried until ResetStage clears the flag.
        /// </summary>
        static bool loaded, loadFailed;
        static Transform fxRoot;
        static readonly List<GameObject> emitters = new List<GameObject>();
        static int emitNext;
        static Shader sprite;
        static Mesh quad;
        static Texture2D soft, doorHaze;
        /// <summary>
        /// Serial of the last session dropped; SessionTick ignores further reports carrying it, so
        /// a finished session is not bound again.
        /// </summary>
        static uint doneSerial;

        public static readonly Vector3 LookAt = Naka.ItachiSpot + Vector3.up * 1.5f;

        /// <summary>
        /// Returns the driver to idle. It drops references to the scene objects without destroying
        /// them and empties the crow and emitter pools. It stops Linger and puts back any darkened
        /// chamber materials. itcData, crowData, voidMats and the cached shader, quad and textures
        /// are kept, so a later Load reuses them.
        /// </summary>
        public static void ResetStage() {
            cur = null;
            curBody = null;
            doneSerial = 0u;
            seqT = -1f;
            stage = 0;
            collapsed = false;
            shownItachi = false;
            armed = false;
            Gen = Dim = 0f;
            genT = dimT = fadeT = liftT = eyeT = moonT = hesT = vigT = 0f;
            fade = lift = eye = moon = hes = vig = 0f;
            collapseAt = -1f;
            for (int i = 0; i < 3; i++) layerT[i] = layerA[i] = 0f;
            coldGo = null;
            coldLight = null;
            coldK = 0f;
            itc = null;
            itcMats.Clear();
            eyeMat = null;
            overlayGo = null;
            backGo = null;
            meyeGo = null;
            moonGo = null;
            overlayImg = null;
            rimLight = null;
            itcLight = null;
            loaded = false;
            loadFailed = false;
            fxRoot = null;
            crows.Clear();
            emitters.Clear();
            Linger.Reset();
            burstLeft = 0;
            Void = voidT = 0f;
            // The originals go back before voidRends is cleared, or the chamber would keep its
            // darkened clones.
            if (voidOn)
                foreach (var kv in voidRends)
                    if (kv.Key) kv.Key.sharedMaterials = kv.Value;
            voidOn = false;
            voidApplied = -1f;
            voidRends.Clear();
        }

        /// <summary>
        /// Plays a sound event at a point through a pool of up to six emitter objects under
        /// EggProps.Root, used round-robin. For example, the seventh call reuses emitter 0 (6 % 6).
        /// The event name is "Play_Pelvitia05_" plus key. Failures are logged and never thrown.
        /// </summary>
        public static void Sfx(string key, Vector3 pos) {
            try {
                if (!EggVoice.Loaded || !EggProps.Root) return;
                if (emitters.Count < 6) {
                    var go = new GameObject("naka_sfx" + emitters.Count);
                    go.transform.SetParent(EggProps.Root, false);
                    emitters.Add(go);
                }
                var em = emitters[emitNext++ % emitters.Count];
                // An emitter destroyed with its parent makes this call silent rather than
                // throwing.
                if (!em) return;
                em.transform.position = pos;
                uint id = AkSoundEngine.PostEvent("Play_Pelvitia05_" + key, em);
                EggNet.Log("SFX " + key + " id=" + id);
            } catch (Exception e) {
                EggNet.Log("SFX " + key + " failed " + e.Message);
            }
        }

        /// <summary>
        /// Loads a PNG from the asset folder's Props directory. A missing file is logged, and the
        /// 2×2 texture is still returned so callers never get null.
        /// </summary>
        static Texture2D Tex(string file) {
            var path = Path.Combine(Path.Combine(PelvitiaPlugin.AssetDir, "Props"), file);
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "naka_" + file };
            if (File.Exists(path))
                ImageConversion.LoadImage(tex, File.ReadAllBytes(path));
            else
                EggNet.Log("NAKA texture missing " + path);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.anisoLevel = 2;
            return tex;
        }

        /// <summary>
        /// Builds an unlit blended material from the shader that Unity assigns to a fresh
        /// SpriteRenderer. The shader is borrowed once through a throwaway probe object and cached.
        /// queue orders these sprites against each other.
        /// </summary>
        static Material Sprite(string name, Texture t, Color c, int queue) {
            if (!sprite) {
                var probe = new GameObject("pelvitia_sprite_probe2");
                var sr = probe.AddComponent<SpriteRenderer>();
                if (sr.sharedMaterial) sprite = sr.sharedMaterial.shader;
                UnityEngine.Object.Destroy(probe);
            }
            return new Material(sprite) { name = name, mainTexture = t, color = c, renderQueue = queue };
        }

        /// <summary>
        /// A cached unit quad in the XY plane. The index list holds both windings (0-3-2, 0-2-1,
        /// then 0-2-3, 0-1-2), so it draws from either side.
        /// </summary>
        static Mesh Quad() {
            if (quad) return quad;
            quad = new Mesh { name = "naka_quad" };
            quad.vertices = new[] {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) };
            quad.uv = new[] {
                new Vector2(0f, 0f), new Vector2(1f, 0f),
                new Vector2(1f, 1f), new Vector2(0f, 1f) };
            quad.triangles = new[] { 0, 3, 2, 0, 2, 1, 0, 2, 3, 0, 1, 2 };
            quad.RecalculateNormals();
            quad.RecalculateBounds();
            return quad;
        }

        /// <summary>
        /// A quad object under fxRoot, placed in world space after parenting, with shadows off for
        /// both casting and receiving.
        /// </summary>
        static GameObject QuadGo(string name, Material m, Vector3 pos, Quaternion rot, Vector3 scale) {
            var go = new GameObject(name);
            go.transform.SetParent(fxRoot, false);
            go.transform.position = pos;
            go.transform.rotation = rot;
            go.transform.localScale = scale;
            go.AddComponent<MeshFilter>().sharedMesh = Quad();
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go;
        }

        /// <summary>
        /// Builds the apparition once under a new fxRoot below EggProps.Root. It creates the rigged
        /// figure, the baked crow meshes, the illusion quads, the cold glow, the lights and the
        /// vignette canvas, all hidden or at zero strength. It returns whether assets are ready; an
        /// exception marks the load failed and is logged.
        /// </summary>
        public static bool Load() {
            if (loaded) return true;
            if (loadFailed || !EggProps.Root) return false;
            try {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var dir = Path.Combine(PelvitiaPlugin.AssetDir, "Props");
                fxRoot = new GameObject("naka_fx").transform;
                fxRoot.SetParent(EggProps.Root, false);
                // Parsed model files survive ResetStage, so a later load rebuilds the scene
                // objects without reading the files again.
                itcData = itcData ?? KskData.Load(Path.Combine(dir, "itachi.ksk"));
                crowData = crowData ?? KskData.Load(Path.Combine(dir, "crow.ksk"));
                var texMats = new Dictionary<string, Material>();
                itcMats.Clear();
                // One material per texture, with eye meshes getting their own copy through the
                // "#eye" key suffix. For example, two body meshes sharing a texture share one
                // material, while an eye mesh on that texture gets a second.
                itc = KskRig.Build(itcData, fxRoot, "naka_itachi", md => {
                    bool isEye = md.name.Contains("eye");
                    string key = md.texture + (isEye ? "#eye" : "");
                    if (!texMats.TryGetValue(key, out var mat)) {
                        mat = new Material(StageBuilder.HG) { name = "naka_itc_" + key };
                        var tex = Tex(md.texture);
                        mat.SetTexture("_MainTex", tex);
                        mat.SetColor("_Color", new Color(0.8f, 0.8f, 0.82f));
                        mat.SetFloat("_Smoothness", 0f);
                        mat.SetFloat("_SpecularStrength", 0f);
                        mat.SetFloat("_Cull", 0f);
                        mat.EnableKeyword("DITHER");
                        mat.SetFloat("_DitherOn", 1f);
                        // _Fade starts at 0, so the figure stays invisible until Smooth writes
                        // fade into every material in itcMats.
                        mat.SetFloat("_Fade", 0f);
                        // The eye's emission uses its own texture tinted red, with power 0 until
                        // Smooth raises it from eye; eyeMat ends up as the last eye material made.
                        if (isEye) {
                            mat.SetTexture("_EmTex", tex);
                            mat.SetColor("_EmColor", new Color(1f, 0.12f, 0.1f));
                            mat.SetFloat("_EmPower", 0f);
                            eyeMat = mat;
                        }
                        texMats[key] = mat;
                        itcMats.Add(mat);
                    }
                    return mat;
                });
                // The rig waits hidden at ItachiSpot; Smooth activates it once fade rises.
                itc.root.transform.position = Naka.ItachiSpot;
                itc.root.transform.rotation = Quaternion.identity;
                itc.root.SetActive(false);
                // Bones are looked up by their names exactly as written, leading space included;
                // any of them may be null, and PoseItachi checks each one.
                itcHead = itc.Bone(" head");
                itcNeck = itc.Bone(" neck");
                itcSpine = itc.Bone(" spine1");

                // the crow: flap frames, and one frame rebased to its feet for perching
                var crowMesh = crowData.meshes[0];
                // Every frame of the flap clip is baked to a separate mesh that TickCrows swaps
                // in.
                var flap = crowData.Find("flap");
                crowFrames = crowData.Bake(crowMesh, flap, 0, flap.frames - 1);
                // The perch pose is clamped to the last baked frame in case the clip is shorter
                // than PerchFrame.
                var src = crowFrames[Mathf.Min(PerchFrame, crowFrames.Length - 1)];
                var verts = src.vertices;
                var bb = src.bounds;
                // Bottom-centre of the frame's bounds. Subtracting it puts the mesh origin at the
                // feet, so a perched crow scales up around the spot it sits on.
                var foot = new Vector3(bb.center.x, bb.min.y, bb.center.z);
                for (int i = 0; i < verts.Length; i++) verts[i] -= foot;
                perchMesh = new Mesh { name = "ksk_crow_perch" };
                perchMesh.vertices = verts;
                perchMesh.normals = src.normals;
                perchMesh.uv = src.uv;
                perchMesh.triangles = src.triangles;
                perchMesh.RecalculateBounds();
                // Near-black crow material. Its emission, power 0 here, is raised by the Madara
                // and Itachi collapses and reset by Step on the standard path.
                crowMat = new Material(StageBuilder.HG) { name = "naka_crow" };
                crowMat.SetTexture("_MainTex", Tex(crowMesh.texture));
                crowMat.SetColor("_Color", new Color(0.06f, 0.06f, 0.07f));
                crowMat.SetFloat("_Smoothness", 0f);
                crowMat.SetFloat("_SpecularStrength", 0f);
                crowMat.SetFloat("_Cull", 0f);
                crowMat.SetTexture("_EmTex", Texture2D.whiteTexture);
                crowMat.SetColor("_EmColor", new Color(0.1f, 0.11f, 0.15f));
                crowMat.SetFloat("_EmPower", 0f);

                // the illusion behind him: a black backdrop, the moon, the eye
                var back = new Vector3(Naka.SX, -3.25f, 102.92f);
                var face = Quaternion.Euler(0f, 180f, 0f);
                backGo = QuadGo("naka_gen_back", Sprite("naka_gen_back", Texture2D.whiteTexture,
                    new Color(0f, 0f, 0f, 0f), 2990), back, face, new Vector3(10f, 4.7f, 1f));
                moonMat = Sprite("naka_moon", Tex("naka_moon.png"), new Color(1f, 0.5f, 0.46f, 0f), 2995);
                moonGo = QuadGo("naka_gen_moon", moonMat, back + new Vector3(0f, 0.05f, 0.03f), face,
                    new Vector3(4.45f, 4.45f, 1f));
                meyeMat = Sprite("naka_meye", Tex("naka_meye.png"), new Color(1f, 0.2f, 0.2f, 0f), 2996);
                meyeGo = QuadGo("naka_gen_meye", meyeMat, back + new Vector3(0f, 0.05f, 0.06f), face,
                    new Vector3(3.4f, 3.4f, 1f));

                // the cold glow from the doorway
                float h = 4.3f;
                coldMat = Sprite("naka_cold", DoorHaze(), new Color(0.62f, 0.74f, 0.98f, 0f), 2985);
                coldGo = QuadGo("naka_cold_glow", coldMat,
                    new Vector3(Naka.SX, Naka.ChY + h / 2f + 0.02f, 102.48f), face, new Vector3(3.55f, h, 1f));
                coldGo.SetActive(false);
                // A second quad laid flat by the 90° X rotation spills the glow onto the floor; as
                // a child of coldGo it hides with it.
                QuadGo("naka_cold_spill", coldMat, new Vector3(Naka.SX, -5.57f, 104.7f),
                    Quaternion.Euler(90f, 0f, 0f), new Vector3(3.78f, 4.2f, 1f))
                    .transform.SetParent(coldGo.transform, true);
                coldLight = NewLight("naka_cold_light", new Vector3(Naka.SX, -3.4f, 101.7f), 10f,
                    new Color(0.62f, 0.74f, 1f));

                // Eye glow sprites at queue 3050 draw after the other effect sprites; Smooth moves
                // them onto the eye meshes each frame.
                eyeGlowMat = Sprite("naka_eyeglow", Soft(), new Color(1f, 0.1f, 0.08f, 0f), 3050);
                for (int i = 0; i < 2; i++)
                    eyeGlow[i] = QuadGo("naka_eyeglow" + i, eyeGlowMat, Vector3.zero,
                        Quaternion.identity, Vector3.one * 0.2f);
                // A cool key light in front of and above the figure, and a red rim light behind
                // it, both off until Smooth enables them.
                itcLight = NewLight("naka_itc_light", Naka.ItachiSpot + new Vector3(0.7f, 2.6f, 2.2f),
                    8.5f, new Color(0.72f, 0.8f, 1f));
                rimLight = NewLight("naka_rim_light", Naka.ItachiSpot + new Vector3(0f, 2.2f, -1.2f),
                    12f, new Color(1f, 0.1f, 0.06f));
                foreach (var go in new[] { backGo, moonGo, meyeGo, eyeGlow[0], eyeGlow[1] })
                    go.SetActive(false);

                // the vignette overlay
                overlayGo = new GameObject("naka_overlay");
                overlayGo.transform.SetParent(fxRoot, false);
                var canvas = overlayGo.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = -50;
                var vg = new GameObject("vignette");
                vg.transform.SetParent(overlayGo.transform, false);
                overlayImg = vg.AddComponent<RawImage>();
                overlayImg.texture = Tex("naka_vignette.png");
                overlayImg.raycastTarget = false;
                overlayImg.color = new Color(1f, 1f, 1f, 0f);
                var rt = overlayImg.rectTransform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                overlayGo.SetActive(false);
                loaded = true;
                EggNet.Log("NAKA apparition assets loaded in " + sw.ElapsedMilliseconds
                    + " ms (itachi bones " + itcData.Bones + ", meshes " + itcData.meshes.Count
                    + ", crow frames " + crowFrames.Length + ")");
            } catch (Exception e) {
                loadFailed = true;
                EggNet.Log("NAKA apparition load failed " + e);
            }
            return loaded;
        }

        /// <summary>
        /// Cached 64×64 white disc whose alpha falls as (1 - d)², with d the distance from the
        /// centre over 31.5. For example, d = 0.5 gives 0.25 × 255 ≈ 63, and d ≥ 1, as in the
        /// corners, gives 0.
        /// </summary>
        static Texture2D Soft() {
            if (soft) return soft;
            soft = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++) {
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(31.5f, 31.5f)) / 31.5f;
                    byte a = (byte)(Mathf.Clamp01(1f - d) * Mathf.Clamp01(1f - d) * 255f);
                    px[y * 64 + x] = new Color32(255, 255, 255, a);
                }
            soft.SetPixels32(px);
            soft.Apply();
            return soft;
        }

        // soft at the sides, bright at the bottom, fading upward
        static Texture2D DoorHaze() {
            if (doorHaze) return doorHaze;
            doorHaze = new Texture2D(64, 128, TextureFormat.RGBA32, false) {
                wrapMode = TextureWrapMode.Clamp,
            };
            var px = new Color32[64 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 64; x++) {
                    float u = (x + 0.5f) / 64f;
                    float v = (y + 0.5f) / 128f;
                    // 0 at the left and right edges, reaching full strength 16 percent of the
                    // width in from each side.
                    float side = Mathf.SmoothStep(0f, 1f, Mathf.Min(u, 1f - u) / 0.16f);
                    // Falls from 1 at the bottom to 0.12 at the top, with a short fade over the
                    // top 10 percent. For example, v = 0.5 gives 1 - 0.88 × 0.5^0.8 ≈ 0.50, times
                    // 1.
                    float up = Mathf.Lerp(1f, 0.12f, Mathf.Pow(v, 0.8f))
                               * Mathf.SmoothStep(0f, 1f, (1f - v) / 0.1f);
                    // The noise depends only on u, giving vertical streaks that keep the alpha
                    // between about 0.78 and 1 of its value.
                    float n = 0.78f + 0.22f * Mathf.PerlinNoise(u * 9f, 0.37f)
                              * (0.6f + 0.4f * Mathf.PerlinNoise(u * 23f, 4.1f));
                    px[y * 64 + x] = new Color32(255, 255, 255,
                        (byte)(Mathf.Clamp01(side * up * n) * 255f));
                }
            doorHaze.SetPixels32(px);
            doorHaze.Apply();
            return doorHaze;
        }

        /// <summary>
        /// Point light without shadows, created disabled at intensity 0; Smooth turns it on and
        /// sets its strength.
        /// </summary>
        static Light NewLight(string name, Vector3 p, float range, Color c) {
            var go = new GameObject(name);
            go.transform.SetParent(fxRoot, false);
            go.transform.position = p;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = range;
            l.intensity = 0f;
            l.color = c;
            l.shadows = LightShadows.None;
            l.enabled = false;
            return l;
        }

        /// <summary>
        /// True only for the body that the first local user controls with effective authority, and
        /// never while EggNet.ForceRemote is set.
        /// </summary>
        static bool IsLocal(CharacterBody b) {
            if (b && b.hasEffectiveAuthority && !EggNet.ForceRemote)
                return LocalUserManager.GetFirstLocalUser()?.cachedBody == b;
            return false;
        }

        // ---- driver reports in ----
        public static void SessionTick(PelvitiaEgg e, PelvitiaEgg.Session s, CharacterBody b,
                                       float sinceArrival, bool active) {
            if (!IsLocal(b) || s.serial == doneSerial) return;
            if (cur != s) {
                collapseAt = -1f;
                if (cur != null && !collapsed) BeginCollapse(true);
                cur = s;
                curBody = b;
                react = ReactionOf(b);
                tier = Tier(b);
                stage = 0;
                collapsed = false;
                seqT = -1f;
                spent = s.spent;
                // Only a standard or Sasuke reader sees the illusion take hold, so only they may
                // arm the haunting afterwards.
                lingerOk = react == Reaction.Standard || react == Reaction.Sasuke;
                EggNet.Log("ITACHI sequence bound: " + EggNet.BodyName(b) + " tier " + tier
                           + " reaction " + react + (spent ? " (spent: reading only)" : ""));
            }
            // seqT follows only active reports with a non-negative time, so until one arrives
            // Frame does not step.
            if (active && sinceArrival >= 0f) seqT = sinceArrival;
        }

        public static CharacterBody ReaderBody {
            get {
                // The reader is reported only after 3.1 s of a read that is not spent, and null
                // otherwise.
                if (cur == null || spent || !(seqT >= 3.1f)) return null;
                return curBody;
            }
        }

        /// <summary>
        /// Ending before the reaction's collapse time counts as cut short, which halves the burst
        /// in BeginCollapse; the session is dropped either way.
        /// </summary>
        public static void SessionEnd(PelvitiaEgg.Session s) {
            if (cur != s) return;
            if (!collapsed) BeginCollapse(seqT < CollapseAt(react));
            Drop();
        }

        /// <summary>
        /// Local chat line in the scene's tint; a failing chat call is swallowed so it cannot stop
        /// the sequence.
        /// </summary>
        static void Say(string text) {
            try {
                Chat.AddMessage("<color=#b9a58c>" + text + "</color>");
            } catch {
            }
        }

        /// <summary>
        /// Turns seconds since arrival into targets and one-shot beats. It always lights the tablet
        /// layers. It then ends a spent or disabled read at 3.9 s, or hands the Madara and Itachi
        /// readers to their own paths. Otherwise it runs the full illusion, and Frame calls it
        /// every frame until the collapse.
        /// </summary>
        static void Step(float t) {
            // the tablet itself: layer 1 at 0.4 s, 2 and 3 for the stronger eyes
            layerT[0] = t > 0.4f ? (tier == 0 ? 0.6f : 0.85f) : 0f;
            layerT[1] = tier >= 1 && t > 1.2f ? 1f : 0f;
            layerT[2] = tier >= 2 && t > 2.0f ? 1f : 0f;
            // At 2.5 s one reading line is said, picked by reaction and tier.
            if (stage < 1 && t >= 2.5f) {
                stage = 1;
                if (react == Reaction.Itachi && !spent)
                    Say("The Mangekyo pulls the hidden passages out of the "
                        + "stone, the way it did once before. You know every line.");
                else
                    Say(tier == 0
                        ? "The carvings are worn smooth. A few strokes surface, then nothing you can follow."
                        : tier == 1
                        ? "Your eyes pull more out of the stone: lines hidden under lines. Whole passages still stay dark."
                        : "Layer after layer opens to your eyes. Nearly all of it is there, and all of it asks for more power.");
            }
            // On a spent tablet, stage 1 and stage 2 both fire in the same frame at 2.5 s, so both
            // lines appear together.
            if (spent) { // already read: the carvings, nothing more follows
                if (stage < 2 && t >= 2.5f) {
                    stage = 2;
                    Say("The carvings are still. Whatever watched you from "
                        + "this stone has gone.");
                }
                if (t > 3.9f) {
                    for (int k = 0; k < 3; k++) layerT[k] = 0f;
                    Finish();
                }
                return;
            }
            // Before TRead the reading is all there is.
            if (t < TRead) return;

            if (react == Reaction.Madara && Enabled) { StepMadara(t); return; }
            if (react == Reaction.Itachi && Enabled) { StepSelf(t); return; }

            if (!Enabled) {
                if (t > 3.9f) {
                    for (int k = 0; k < 3; k++) layerT[k] = 0f;
                    Finish();
                }
                return;
            }
            // the crows start in their usual dark colours
            if (crowMat && stage < 2) {
                crowMat.SetFloat("_EmPower", 0f);
                crowMat.SetColor("_Color", new Color(0.06f, 0.06f, 0.07f));
            }
            // The world starts desaturating, and the vignette shows at least 0.3 before the
            // illusion.
            dimT = 1f;
            vigT = Mathf.Max(vigT, 0.3f);
            // The load runs once, at the stage 2 beat; if it fails, the sequence waits without the
            // figure and finishes at TEnd.
            if (stage < 2) { stage = 2; Load(); }
            if (!loaded) {
                if (t > TEnd) Finish();
                return;
            }
            // A caw half a second before the fade-in announces the figure.
            if (stage < 3 && t >= TAppear - 0.5f) {
                stage = 3;
                Sfx("NakaCaw1", Naka.ItachiSpot + Vector3.up * 2f);
            }
            if (t >= TAppear) {
                fadeT = 1f;
                if (!shownItachi) { shownItachi = true; EggNet.Log("ITACHI appears"); }
            }
            bool m = react == Reaction.Madara;
            if (t >= TGaze) liftT = m && t > TGaze + 0.75f ? 0.62f : 1.0f;
            // The eye lights 0.45 s after the head starts lifting, with its sound once.
            if (t >= TGaze + 0.45f) {
                eyeT = 1f;
                if (stage < 4) { stage = 4; Sfx("NakaEye", Naka.ItachiSpot + Vector3.up * 1.6f); }
            }
            // The illusion beat starts the drone at the reader's position and queues a budget of
            // room crows for TickCrows, starting at once.
            if (t >= TGen) {
                if (stage < 5) {
                    stage = 5;
                    Sfx("NakaDrone", curBody ? curBody.corePosition : Naka.ItachiSpot);
                    crowBudget = m ? 3 : 10;
                    crowNext = Time.time;
                }
                if (!m) {
                    // Full illusion: red tint, moon, full vignette, and the void that darkens the
                    // chamber.
                    genT = 1f; moonT = 1f; vigT = 1f; voidT = 1f;
                } else {
                    float d = t - TGen;
                    genT = d < 0.7f ? 0.5f : d < 1.1f ? 0.18f : d < 1.35f ? 0.34f : 0.1f;
                    moonT = d < 0.9f ? 0.45f : 0.12f;
                    vigT = 0.45f;
                    if (d > 0.95f) { hesT = 1f; eyeT = 0.45f; }
                }
            }
            // The collapse and the end use the reaction's times, so the burst and Finish happen
            // once each.
            if (t >= CollapseAt(react) && !collapsed) BeginCollapse(false);
            if (t >= EndAt(react)) Finish();
        }

        // Madara's sequence: no illusion takes hold, his gaze falters
        static void StepMadara(float t) {
            if (stage < 2) { stage = 2; Load(); }
            if (!loaded) {
                if (t > TEndM) Finish();
                return;
            }
            if (t >= TAppear) {
                fadeT = 1f;
                if (!shownItachi) {
                    shownItachi = true;
                    EggNet.Log("ITACHI appears (Madara path)");
                }
            }
            if (t >= TGaze) liftT = 1f;
            if (t >= TGaze + 0.45f) {
                eyeT = 1f;
                if (stage < 4) {
                    stage = 4;
                    Sfx("NakaEye", Naka.ItachiSpot + Vector3.up * 1.6f);
                }
            }
            if (t >= TFlinchM) { hesT = 1f; eyeT = 0.3f; liftT = 0.78f; }
            if (t >= TCollapseM && !collapsed) {
                // Grey, emissive crows stay visible in a room that was never darkened.
                if (crowMat) {
                    crowMat.SetColor("_Color", new Color(0.22f, 0.22f, 0.26f));
                    crowMat.SetFloat("_EmPower", 1f);
                }
                BeginCollapse(false);
            }
            if (t >= TEndM) Finish();
        }

        // Itachi meets himself: no illusion, his gaze lowers
        static void StepSelf(float t) {
            if (stage < 2) { stage = 2; Load(); }
            if (!loaded) {
                if (t > TEndI) Finish();
                return;
            }
            if (stage < 3 && t >= TAppear - 0.5f) {
                stage = 3;
                Sfx("NakaCaw1", Naka.ItachiSpot + Vector3.up * 2f);
            }
            if (t >= TAppear) {
                fadeT = 1f;
                if (!shownItachi) {
                    shownItachi = true;
                    EggNet.Log("ITACHI appears (Itachi meets himself: no genjutsu)");
                }
            }
            if (t >= TGaze) liftT = 1f;
            if (t >= TGaze + 0.45f) {
                eyeT = 1f;
                if (stage < 4) {
                    stage = 4;
                    Sfx("NakaEye", Naka.ItachiSpot + Vector3.up * 1.6f);
                }
            }
            if (t >= 10.8f) { eyeT = 0.35f; liftT = 0.55f; }
            if (t >= TCollapseI && !collapsed) {
                if (crowMat) {
                    crowMat.SetColor("_Color", new Color(0.22f, 0.22f, 0.26f));
                    crowMat.SetFloat("_EmPower", 1f);
                }
                BeginCollapse(false);
            }
            if (t >= TEndI) Finish();
        }

        // The vanish: a burst of crows where he stood, then everything fades
        static void BeginCollapse(bool cut) {
            collapsed = true;
            collapseAt = Time.time;
            crowBudget = 0;
            if (shownItachi && loaded && itc.root.activeSelf && fade > 0.15f) {
                Burst(cut ? 18 : 34);
                Sfx("NakaWings", Naka.ItachiSpot + Vector3.up * 1.4f);
                Sfx("NakaCaw3", Naka.ItachiSpot + Vector3.up * 2.2f);
            }
            // lift and hesitation targets freeze at their current smoothed values, so the pose
            // holds while the figure fades out.
            fadeT = 0f; eyeT = 0f; liftT = lift; hesT = hes;
            EggNet.Log("ITACHI collapse" + (cut ? " (cut short)" : "")
                       + " shown=" + shownItachi);
        }

        /// <summary>
        /// Cancels the driver with the reason "sequence over" if it is still running this session.
        /// Frame does not treat that reason as a cut. Finish then drops the session.
        /// </summary>
        static void Finish() {
            if (cur != null && curBody) {
                var d = curBody.GetComponent<EggDriver>();
                if (d && d.s == cur && !d.cancelled) {
                    d.cancelled = true;
                    d.cancelWhy = "sequence over";
                }
            }
            Drop();
        }

        /// <summary>
        /// Remembers the session's serial before forgetting it, so SessionTick will not bind it
        /// again.
        /// </summary>
        static void Drop() {
            if (cur != null) doneSerial = cur.serial;
            cur = null;
            curBody = null;
        }

        /// <summary>
        /// Per-frame entry point. It preloads assets once the environment is deep enough, drops an
        /// ended, bodiless or otherwise cancelled session with a cut collapse, and steps the
        /// sequence. It then winds down a collapse and arms Linger. Smoothing, crows and Linger run
        /// after all this.
        /// </summary>
        public static void Frame() {
            if (Enabled && !loaded && !loadFailed && NakaEnv.Depth > 0.6f) Load();
            if (cur != null) {
                var d = curBody ? curBody.GetComponent<EggDriver>() : null;
                // The session ended, the body is gone, or the driver was cancelled for a reason
                // other than Finish's own: the sequence is cut where it stands.
                if (cur.ended || !curBody
                    || (d && d.s == cur && d.cancelled && d.cancelWhy != "sequence over")) {
                    if (!collapsed) BeginCollapse(true);
                    Drop();
                } else if (seqT >= 0f && !collapsed) {
                    Step(seqT);
                } else if (seqT >= 0f && seqT >= EndAt(react)) {
                    Finish();
                }
            }
            // Effects fall in order after the collapse. For example, hesitation goes after 0.55 s,
            // the moon after 1.25 s, dimming after 1.5 s, then the illusion, vignette, void and
            // tablet layers after 1.6 s.
            if (collapsed && collapseAt >= 0f) {
                float since = Time.time - collapseAt;
                if (since > 0.55f) hesT = 0f;
                if (since > 1.25f) moonT = 0f;
                if (since > 1.6f) { genT = 0f; vigT = 0f; voidT = 0f; }
                if (since > 1.5f) dimT = 0f;
                if (since > 1.6f)
                    for (int k = 0; k < 3; k++) layerT[k] = 0f;
                // Four seconds after the vanish with no session bound, the collapse is cleared;
                // Linger arms only if the figure was shown and the reaction allows it.
                if (since > 4f && cur == null) {
                    collapsed = false;
                    collapseAt = -1f;
                    liftT = 0f;
                    if (shownItachi) {
                        shownItachi = false;
                        if (lingerOk) Linger.Arm();
                        else EggNet.Log("LINGER not armed (" + react + ": no illusion took hold)");
                    }
                }
            }
            Smooth();
            TickCrows();
            Linger.Frame();
        }

        /// <summary>
        /// Moves linearly toward the target at rate units per second. For example, rate 0.55 takes
        /// about 1.8 s from 0 to 1, and rate 1.3 about 0.77 s back.
        /// </summary>
        static float Go(float v, float target, float rate) {
            return Mathf.MoveTowards(v, target, Time.deltaTime * rate);
        }

        /// <summary>
        /// Eases every smoothed value toward its target and writes the results into the scene. The
        /// tablet layers, world signals and void come first and run even without assets. After that
        /// it writes the figure's materials and pose, the eye glows, the lights, the cold glow, the
        /// illusion quads and the vignette.
        /// </summary>
        static void Smooth() {
            for (int k = 0; k < 3; k++)
                layerA[k] = Go(layerA[k], layerT[k], 0.9f);
            // The tablet layers are driven only when exactly three layer renderers exist.
            if (EggProps.NakaTabletLayers.Count == 3) {
                // A slow pulse between 0.76 and 1 on the layers' alpha.
                float pulse = 0.88f + 0.12f * Mathf.Sin(Time.time * 2.6f);
                var cols = new[] {
                    new Color(0.78f, 0.86f, 1f),
                    Color.Lerp(new Color(1f, 0.24f, 0.16f), new Color(1f, 0.1f, 0.08f), Gen),
                    new Color(0.74f, 0.5f, 1f) };
                for (int k = 0; k < 3; k++) {
                    var r = EggProps.NakaTabletLayers[k];
                    if (!r) continue;
                    bool on = layerA[k] > 0.002f;
                    // A layer is switched off once its alpha is below 0.002, so faded layers cost
                    // nothing.
                    if (r.gameObject.activeSelf != on) r.gameObject.SetActive(on);
                    if (on) {
                        var c = cols[k];
                        c.a = layerA[k] * pulse;
                        r.sharedMaterial.color = c;
                    }
                }
            }
            // Each world signal rises and falls at its own rate; for example, Gen climbs at 1.15
            // per second and falls at 0.85.
            Dim = Go(Dim, dimT, dimT > Dim ? 0.8f : 0.7f);
            Gen = Go(Gen, genT, genT > Gen ? 1.15f : 0.85f);
            Void = Go(Void, voidT, voidT > Void ? 0.5f : 0.7f);
            ApplyVoid();
            // Everything below needs the loaded figure, lights and quads.
            if (!loaded) return;
            // The figure fades in slowly, in about 1.8 s, and out faster, in about 0.8 s.
            fade = Go(fade, fadeT, fadeT > fade ? 0.55f : 1.3f);
            lift = Go(lift, liftT, 1f);
            eye = Go(eye, eyeT, eyeT > eye ? 1.6f : 3f);
            moon = Go(moon, moonT, moonT > moon ? 1f : 0.9f);
            hes = Go(hes, hesT, 1.6f);
            vig = Go(vig, vigT, vigT > vig ? 0.9f : 0.8f);

            // While Linger borrows the rig, the shrine pose and colours are left alone but the rig
            // stays active.
            bool shown = fade > 0.004f && !Linger.UsingItachi;
            if (itc.root.activeSelf != (shown || Linger.UsingItachi))
                itc.root.SetActive(shown || Linger.UsingItachi);
            if (shown) {
                // Puts the rig back on its spot if Linger moved it elsewhere.
                if (itc.root.transform.position != Naka.ItachiSpot) {
                    itc.root.transform.position = Naka.ItachiSpot;
                    itc.root.transform.rotation = Quaternion.identity;
                    itc.root.transform.localScale = Vector3.one;
                }
                idleClock += Time.deltaTime * 0.5f;
                PoseItachi(idleClock, lift, hes, LookTarget());
                // Brightness drops with the illusion and rises again with the void. For example,
                // Gen 0 and Void 0 give 0.8, while Gen 1 and Void 1 give 0.42 + 0.3 = 0.72.
                float lum = Mathf.Lerp(0.8f, 0.42f, Gen) + 0.3f * Void;
                foreach (var m in itcMats) {
                    m.SetFloat("_Fade", fade);
                    if (m != eyeMat) {
                        // In the darkened room the body glows faintly through emission; a material
                        // with no emission texture borrows its main texture once Void is above 0.
                        m.SetFloat("_EmPower", 1.4f * Void);
                        m.SetColor("_EmColor", new Color(0.36f, 0.33f, 0.38f));
                        if (Void > 0f && !m.GetTexture("_EmTex"))
                            m.SetTexture("_EmTex", m.GetTexture("_MainTex"));
                    }
                    // Green and blue fall to 0.82 of lum as Gen reaches 1, tinting the figure red.
                    m.SetColor("_Color", new Color(lum, lum * Mathf.Lerp(1f, 0.82f, Gen),
                        lum * Mathf.Lerp(1.02f, 0.82f, Gen)));
                }
                // The red eye emission flickers by ±10 percent around eye × 2.2.
                if (eyeMat)
                    eyeMat.SetFloat("_EmPower", eye * 2.2f * (0.9f + 0.1f * Mathf.Sin(Time.time * 9f)));
                var cam = NakaEnv.MainCam();
                // Each glow sprite sits 4 cm in front of its eye mesh, toward the camera. Its size
                // grows with distance: 2 m clamps to 0.055, 10 m gives 0.115, and 25 m clamps to
                // 0.2.
                for (int i = 0; i < 2; i++) {
                    string want = i == 0 ? "eye_l" : "eye_r";
                    var smr = itc.smrs.FirstOrDefault(x => x.name.Contains(want));
                    bool on = eye > 0.02f && smr && cam;
                    if (eyeGlow[i].activeSelf != on) eyeGlow[i].SetActive(on);
                    if (on) {
                        var c = smr.bounds.center;
                        var toCam = (cam.transform.position - c).normalized;
                        eyeGlow[i].transform.position = c + toCam * 0.04f;
                        eyeGlow[i].transform.rotation = Quaternion.LookRotation(-toCam);
                        float dist = Vector3.Distance(cam.transform.position, c);
                        eyeGlow[i].transform.localScale = Vector3.one
                            * Mathf.Clamp(0.03f + dist * 0.0085f, 0.055f, 0.2f);
                    }
                }
                // The glow fades with both the eye and the figure, to at most 0.7 alpha.
                eyeGlowMat.color = new Color(1f, 0.12f, 0.08f, eye * fade * 0.7f);
            } else {
                for (int i = 0; i < 2; i++)
                    if (eyeGlow[i].activeSelf) eyeGlow[i].SetActive(false);
            }
            itcLight.enabled = fade > 0.01f && !Linger.UsingItachi;
            if (itcLight.enabled) {
                // For example, full fade with Gen 0 and Void 0 gives 3.4; Gen 1 with Void 1 gives
                // 1.2 × 3.2 = 3.84, warmer toward red.
                itcLight.intensity = fade * Mathf.Lerp(3.4f, 1.2f, Gen) * (1f + 2.2f * Void);
                itcLight.color = Color.Lerp(
                    Color.Lerp(new Color(0.72f, 0.8f, 1f), new Color(1f, 0.2f, 0.15f), Gen),
                    new Color(0.85f, 0.75f, 0.8f), Void * 0.5f);
            }
            rimLight.enabled = Gen > 0.01f;
            if (rimLight.enabled) rimLight.intensity = Gen * 4.2f;

            // coldK eases up only while a session runs uncollapsed with dimming requested, so the
            // cold fades as soon as the collapse starts.
            coldK = Go(coldK, cur != null && !collapsed && dimT > 0f ? 1f : 0f, 1.3f);
            // The illusion drowns the cold light. For example, with Dim and coldK at 1, Gen 0.2
            // leaves 1 - 0.6 = 0.4, and Gen 0.34 or more leaves nothing.
            float cold = Dim * coldK * (1f - Mathf.Clamp01(Mathf.Max(Gen, moon) * 3f));
            bool coldOn = cold > 0.01f;
            // The glow quads are kept hidden; only the light and the material's colour follow
            // cold.
            if (coldGo.activeSelf) coldGo.SetActive(false);
            coldLight.enabled = coldOn;
            if (coldOn) {
                coldMat.color = new Color(0.62f, 0.74f, 0.98f,
                    cold * 0.5f * (0.92f + 0.08f * Mathf.Sin(Time.time * 1.3f)));
                coldLight.intensity = cold * 2.4f;
            }

            // The three illusion quads switch together, tracked by the backdrop's state, while the
            // moon or Gen is above its small threshold.
            bool gen = moon > 0.004f || Gen > 0.02f;
            if (backGo.activeSelf != gen) {
                backGo.SetActive(gen);
                moonGo.SetActive(gen);
                meyeGo.SetActive(gen);
            }
            if (gen) {
                backGo.GetComponent<Renderer>().sharedMaterial.color =
                    new Color(0f, 0f, 0f, Mathf.SmoothStep(0f, 1f, Mathf.Max(moon, Gen)));
                moonMat.color = new Color(1f, 0.46f, 0.42f, moon);
                // The eye in the moon shows only above moon 0.75, up to 0.2 alpha. For example,
                // moon 0.9 gives 0.6 × 0.2 = 0.12 before the pulse.
                float ea = Mathf.Clamp01((moon - 0.75f) * 4f) * 0.2f
                           * (0.8f + 0.2f * Mathf.Sin(Time.time * 1.7f));
                meyeMat.color = new Color(1f, 0.16f, 0.16f, ea);
                // The eye in the moon turns slowly, 14 degrees per second, around the backdrop's
                // facing.
                meyeGo.transform.rotation = Quaternion.Euler(0f, 180f, Time.time * 14f);
            }
            bool vigOn = vig > 0.004f;
            if (overlayGo.activeSelf != vigOn) overlayGo.SetActive(vigOn);
            if (vigOn) overlayImg.color = new Color(1f, 1f, 1f, vig * 0.92f);
        }

        /// <summary>
        /// The figure watches the reader's chest, falling back to the camera and then to a point
        /// above the tablet seat.
        /// </summary>
        static Vector3 LookTarget() {
            var cam = NakaEnv.MainCam();
            if (curBody) return curBody.corePosition + Vector3.up * 0.55f;
            if (!cam) return Naka.TabletSeat + Vector3.up * 1.6f;
            return cam.transform.position;
        }

        /// <summary>
        /// Samples the looping idle clip, then adds bone rotations on top. The spine leans back
        /// with hesitation, and the neck bows less as lift rises. The head turns from a bowed pose
        /// toward the target, clamped to ±38° yaw and -14..12° pitch. Sample overwrites the bones,
        /// so these additions must come after it.
        /// </summary>
        static void PoseItachi(float clock, float lift, float hes, Vector3 target) {
            var idle = itcData.Find("idle");
            itc.Sample(idle, clock, true);
            var root = itc.root.transform;
            var right = root.right;
            // Madara's flinch is 2.4 times deeper in lean, step back and head turn.
            float k = react == Reaction.Madara ? 2.4f : 1f;
            if (itcSpine && hes > 0f)
                itcSpine.rotation = Quaternion.AngleAxis(-4.5f * k * hes, right) * itcSpine.rotation;
            // The neck bows 12° at lift 0 and 1.5° at full lift, less 3° per unit of hesitation.
            if (itcNeck)
                itcNeck.rotation = Quaternion.AngleAxis(Mathf.Lerp(12f, 1.5f, lift) - 3f * hes, right)
                                   * itcNeck.rotation;
            if (itcHead) {
                var down = Quaternion.AngleAxis(21f, right) * itcHead.rotation;
                var to = target - itcHead.position;
                var local = Quaternion.Inverse(root.rotation) * to.normalized;
                // The target in the figure's own frame gives yaw and pitch. For example, a target
                // straight ahead at head height gives 0° and 0°, while one far to the side stops
                // at 38°.
                float yaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -38f, 38f);
                float pitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg,
                    -14f, 12f);
                var look = Quaternion.AngleAxis(yaw - (k > 1f ? 10f * hes : 0f), root.up)
                           * Quaternion.AngleAxis(pitch - 5f * hes, right) * itcHead.rotation;
                // SmoothStep on lift blends from the bowed head to the look, so the head rises
                // slowly at first and settles at the end.
                itcHead.rotation = Quaternion.Slerp(down, look, Mathf.SmoothStep(0f, 1f, lift));
            }
            // Hesitation steps the figure back along -Z by up to 0.14 m, or 0.336 m for Madara.
            if (hes > 0f)
                root.position = Naka.ItachiSpot
                                + new Vector3(0f, 0f, -0.14f * k * Mathf.SmoothStep(0f, 1f, hes));
        }

        // ---- crows ----
        static readonly List<Crow> crows = new List<Crow>();
        static float crowNext;
        static int crowBudget;
        const int MaxCrows = 44;
        /// <summary>
        /// TickCrows picks crowFrames by phase modulo this count, so the baked flap clip needs at
        /// least this many frames.
        /// </summary>
        const int FlapFrames = 18;
        const int PerchFrame = 12;      // the flap frame a perched crow holds
        static Mesh perchMesh;
        /// <summary>
        /// Crows still to release from the current burst, and the time the next wave may leave.
        /// </summary>
        static int burstLeft;
        static float burstNext;

        /// <summary>
        /// Takes the first idle crow or creates one until the pool holds 44, and returns null when
        /// full or when no meshes are baked. The crow starts at zero scale and grows in TickCrows.
        /// A random phase keeps flocks from flapping in step.
        /// </summary>
        static Crow Spawn(Vector3 p, Vector3 v, float life, int mode, float size) {
            if (crowFrames == null) return null;
            var c = crows.FirstOrDefault(x => !x.on);
            if (c == null) {
                if (crows.Count >= MaxCrows) return null;
                c = new Crow();
                c.go = new GameObject("naka_crow");
                c.go.transform.SetParent(fxRoot, false);
                c.mf = c.go.AddComponent<MeshFilter>();
                var r = c.go.AddComponent<MeshRenderer>();
                r.sharedMaterial = crowMat;
                r.shadowCastingMode = ShadowCastingMode.Off;
                crows.Add(c);
            }
            c.on = true;
            c.p = p;
            c.v = v;
            c.life = life;
            c.born = Time.time;
            c.mode = mode;
            c.size = size;
            c.phase = UnityEngine.Random.value * 18f;
            c.rate = UnityEngine.Random.Range(2.6f, 3.6f);
            c.goal = p + v;
            c.go.SetActive(true);
            c.go.transform.position = p;
            c.go.transform.localScale = Vector3.zero;
            return c;
        }

        /// <summary>
        /// Only schedules the burst; BurstWave releases it over the next frames.
        /// </summary>
        static void Burst(int n) {
            burstLeft = n;
            burstNext = Time.time;
        }

        // the burst leaves his bones in waves, flying toward the reader
        static void BurstWave() {
            if (burstLeft <= 0 || Time.time < burstNext) return;
            var bones = itc != null ? itc.bones : null;
            if (bones == null) {
                burstLeft = 0;
                return;
            }
            int n = Mathf.Min(burstLeft, Mathf.Max(6, burstLeft / 2));
            burstLeft -= n;
            burstNext = Time.time + 0.22f;
            for (int i = 0; i < n; i++) {
                var p = bones[UnityEngine.Random.Range(0, Mathf.Min(bones.Length, 120))].position;
                // A bone below the floor line is lifted to 0.4-1.7 m above ChY, so no crow starts
                // under the floor.
                if (p.y < -5.3f) p.y = Naka.ChY + UnityEngine.Random.Range(0.4f, 1.7f);
                var toward = curBody
                    ? (curBody.corePosition + Vector3.up * 0.8f - p).normalized
                    : Vector3.forward;
                var scatter = new Vector3(UnityEngine.Random.Range(-1f, 1f),
                    UnityEngine.Random.Range(0.05f, 0.95f), UnityEngine.Random.Range(-0.2f, 1f));
                // The random scatter, weighted 0.75, blends with the direction to the reader,
                // weighted 0.8, so the flock spreads but heads at the player.
                var dir = (scatter.normalized * 0.75f + toward * 0.8f).normalized;
                Spawn(p, dir * UnityEngine.Random.Range(2.4f, 5.8f),
                    UnityEngine.Random.Range(1.6f, 2.6f), 0, UnityEngine.Random.Range(1.7f, 2.5f));
            }
        }

        /// <summary>
        /// A random point inside a fixed box of the chamber, used as a goal for crows flying about
        /// the room.
        /// </summary>
        static Vector3 RoomPoint() {
            return new Vector3(UnityEngine.Random.Range(288.8f, 296.4f),
                UnityEngine.Random.Range(-4.3f, -1.8f),
                UnityEngine.Random.Range(104.1f, 118.1f));
        }

        /// <summary>
        /// Releases burst waves, trickles in room crows while a budget remains, then moves every
        /// active crow by its mode. It sets each crow's scale from its age and swaps its flap mesh.
        /// </summary>
        static void TickCrows() {
            BurstWave();
            if (crowBudget > 0 && Time.time >= crowNext && loaded) {
                crowBudget--;
                crowNext = Time.time + UnityEngine.Random.Range(0.12f, 0.38f);
                // Room crows enter through the doorway plane at z = 103 and fly in along +Z before
                // steering to a room point.
                var from = new Vector3(
                    Naka.SX + UnityEngine.Random.Range(-1.3f, 1.3f),
                    Naka.ChY + UnityEngine.Random.Range(1.6f, 3.2f),
                    103.0f);
                var c = Spawn(from,
                    new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f),
                        UnityEngine.Random.Range(-0.3f, 0.8f),
                        UnityEngine.Random.Range(6f, 9f)), 30f,
                    1, UnityEngine.Random.Range(1.2f, 1.6f));
                if (c != null) c.goal = RoomPoint();
            }
            if (crows.Count == 0) return;
            float dt = Time.deltaTime;
            // Once the sequence collapses or no session is bound, room crows shorten their lives
            // and leave.
            bool fleeing = collapsed || cur == null;
            foreach (var c in crows) {
                if (!c.on) continue;
                float age = Time.time - c.born;
                // A room crow with more than 1.4 s left gets 0.6-1.4 s more, so the room clears
                // within about a second and a half.
                if (c.mode == 1 && fleeing && c.life > age + 1.4f)
                    // the stage ended: the room's crows clear out soon
                    c.life = age + UnityEngine.Random.Range(0.6f, 1.4f);
                if (age >= c.life) {
                    c.on = false;
                    c.go.SetActive(false);
                    continue;
                }
                // Scale factor: grows over the first 0.22 s and shrinks over the last 0.35 s of
                // life.
                float a = Mathf.Min(1f, age / 0.22f)
                          * Mathf.Clamp01((c.life - age) / 0.35f);
                // A perched crow holds the foot-based perch mesh 5 cm above its spot and does not
                // move; Linger sets its facing.
                if (c.mode == 3) {
                    c.go.transform.localScale = Vector3.one * c.size
                                                * a;
                    c.go.transform.position = c.p + Vector3.up * 0.05f;
                    if (c.mf.sharedMesh != perchMesh)
                        c.mf.sharedMesh = perchMesh;
                    continue;
                }
                // Room crows steer toward their goal at 7.5 m/s, pick a new one when within about
                // 1.5 m (squared 2.2), and are kept inside the chamber box.
                if (c.mode == 1) {
                    var to = c.goal - c.p;
                    if (to.sqrMagnitude < 2.2f) c.goal = RoomPoint();
                    c.v = Vector3.Lerp(c.v, to.normalized * 7.5f, dt * 2.2f);
                    c.p.x = Mathf.Clamp(c.p.x, 288f, 297.2f);
                    c.p.y = Mathf.Clamp(c.p.y, -5f, -1.3f);
                    c.p.z = Mathf.Clamp(c.p.z, 102.9f, 120.1f);
                } else if (c.mode == 0) {
                    // veering about while climbing away
                    c.v += new Vector3(Mathf.Sin(age * 5f + c.phase),
                                       1.6f, Mathf.Cos(age * 4f + c.phase)) * dt * 2f;
                    c.v *= 1f - dt * 0.6f;
                } else if (c.mode == 4) {
                    // gliding, a gentle bob
                    c.v.y = Mathf.Sin(age * 2.2f + c.phase) * 0.35f;
                } else {
                    c.v += Vector3.up * dt * 2.2f;     // flying off rises a bit
                }
                c.p += c.v * dt;
                // rate × 18 frames per second. For example, rate 3 advances 54 frames a second,
                // three full flaps.
                c.phase += dt * c.rate * 18f;
                int fr = (int)c.phase % FlapFrames;
                if (c.mf.sharedMesh != crowFrames[fr])
                    c.mf.sharedMesh = crowFrames[fr];
                var t = c.go.transform;
                t.position = c.p;
                // A crow turns smoothly toward its heading, and only while it moves faster than
                // 0.1 m/s.
                if (c.v.sqrMagnitude > 0.01f)
                    t.rotation = Quaternion.Slerp(t.rotation,
                        Quaternion.LookRotation(c.v.normalized, Vector3.up), dt * 10f);
                t.localScale = Vector3.one * c.size * a;
            }
        }

        // ---- QA ----
        public static string QaState() {
            return "seq=" + (cur != null ? seqT.ToString("0.00") : "none") + " stage=" + stage
                + " collapsed=" + collapsed + " loaded=" + loaded
                + " gen=" + Gen.ToString("0.00") + " dim=" + Dim.ToString("0.00")
                + " fade=" + fade.ToString("0.00") + " lift=" + lift.ToString("0.00")
                + " eye=" + eye.ToString("0.00") + " moon=" + moon.ToString("0.00")
                + " vig=" + vig.ToString("0.00")
                + " crows=" + crows.Count(c => c.on) + "/" + crows.Count
                + " linger=" + Linger.State + " env=" + NakaEnv.Depth.ToString("0.00")
                + " ambient=" + RenderSettings.ambientLight;
        }

        /// <summary>
        /// Loads the assets and starts the haunting with a single beat kind, due 1.5 s later.
        /// </summary>
        public static void QaLinger(int only) {
            if (!Load()) return;
            Linger.QaStart(only);
        }

        public static Vector3 QaLingerPos() {
            return Linger.LastPos;
        }

        public static void QaPerch(float x, float y, float z) {
            Linger.QaPerch(new Vector3(x, y, z));
        }

        // ---- afterwards: the village is haunted for a while ----
        // Beats: 0 a perching crow, 1 the figure, 2 eyes in a doorway,
        // 3 a crossing crow; its own caws in between.
        public static class Linger {
            public static bool UsingItachi;     // the figure borrows the apparition's rig
            /// <summary>
            /// Where the last beat was placed, read by QaLingerPos.
            /// </summary>
            public static Vector3 LastPos;
            /// <summary>
            /// Most seconds the window may grow, 15 at a time, while no figure has been seen.
            /// </summary>
            public static float ExtendMax = 60f;
            /// <summary>
            /// Parallel lists of beat kinds and due times in seconds since t0; idx is the next beat
            /// to place.
            /// </summary>
            static readonly List<int> plan = new List<int>();
            static readonly List<float> times = new List<float>();
            static bool armed, running;
            /// <summary>
            /// t0 is when the haunting started, until the absolute time it ends, and next the
            /// earliest time another placement may be tried.
            /// </summary>
            static float t0, until, next;
            static int idx;
            static Material eyesHalo;
            /// <summary>
            /// Due times of the free caws, removed as they sound.
            /// </summary>
            static readonly List<float> caws = new List<float>();
            /// <summary>
            /// The perched crow watching the player, if any; a new perch sends the old one away.
            /// </summary>
            static Crow watcher;
            static float watcherUntil, figureUntil, figureStare, figureBorn;
            static bool figureOn;
            static GameObject eyesGo;
            static Material eyesMat, eyesDark;
            static float eyesT0, eyesLen;
            static Vector3 eyesPos;
            /// <summary>
            /// figuresShown counts placements and figuresSeen counts figures actually seen;
            /// extended counts seconds added to the window.
            /// </summary>
            static int figuresSeen, figuresShown, crowEvents, cawCount,
                extended;
            /// <summary>
            /// Time before which the waiting message is not logged again, limiting it to once per 5
            /// s.
            /// </summary>
            static float attemptLog;
            /// <summary>
            /// figSeen is the seconds the current figure has been seen, figT its fade from 0 to 1.
            /// </summary>
            static float figSeen, figT;
            /// <summary>
            /// The first reason for the current figure to leave, kept while it fades.
            /// </summary>
            static string lastWhy;

            // the shrine's roof perches
            static readonly Vector3[] Perches = {
                new Vector3(286.6f, 5.07f, 86.1f), new Vector3(286.6f, 5.07f, 88.2f),
                new Vector3(289.6f, 8.72f, 97.0f), new Vector3(300.4f, 8.72f, 97.0f),
                new Vector3(291.3f, 2.30f, 87.3f), new Vector3(298.7f, 2.30f, 87.3f),
                new Vector3(305.50f, 3.96f, 91.0f),
            };
            /// <summary>
            /// Indexed by beat kind: 0 crow, 1 figure, 2 eyes, 3 crossing crow.
            /// </summary>
            static readonly string[] Names = { "crow", "figure", "eyes", "crossing crow" };

            // how often an unseen figure was staged again
            static int restaged;
            public static int FiguresSeen { get { return figuresSeen; } }

            /// <summary>
            /// Diagnostic text: the phase, the next beat with its due second, the sightings now
            /// visible and the counters.
            /// </summary>
            public static string State {
                get {
                    return (running
                               ? "running " + (Time.time - t0).ToString("0") + "s/"
                                 + (until - t0).ToString("0") + "s next="
                                 + (idx < plan.Count ? plan[idx] + "@" + times[idx].ToString("0") : "-")
                               : armed ? "armed" : "idle")
                           + (watcher != null && watcher.on ? " crow" : "")
                           + (figureOn ? " figure" : "")
                           + (eyesGo && eyesGo.activeSelf ? " eyes" : "")
                           + " seen=" + figuresSeen + " crows=" + crowEvents + " caws=" + cawCount;
                }
            }

            /// <summary>
            /// Stops the haunting outright, logging if it was running, and clears the plan and
            /// counters. The objects themselves are not destroyed.
            /// </summary>
            public static void Reset() {
                if (running)
                    EggNet.Log("LINGER cut by the stage change at t="
                               + (Time.time - t0).ToString("0.0") + " (figures seen "
                               + figuresSeen + ", crow events " + crowEvents
                               + ", caws " + cawCount + ")");
                armed = running = false;
                UsingItachi = false;
                watcher = null;
                figureOn = false;
                eyesGo = null;
                plan.Clear();
                times.Clear();
                caws.Clear();
                restaged = 0;
                figSeen = 0f;
                extended = cawCount = crowEvents = figuresShown = 0;
                figuresSeen = 0;
            }

            /// <summary>
            /// Seconds since the haunting began.
            /// </summary>
            static float T { get { return Time.time - t0; } }
            static CharacterBody Me() {
                var u = LocalUserManager.GetFirstLocalUser();
                return u != null ? u.cachedBody : null;
            }

            /// <summary>
            /// Sends a crow gliding past. It makes up to 12 tries: the first two cross the view at
            /// street height, the next five cross above the roofs, and the last five fly over the
            /// player and away up the street. Each try needs clear lines from the camera to both
            /// ends and between them. The glide lasts 3.2 s at 8.5 m/s, about 27 m, covering the 22
            /// m crossing.
            /// </summary>
            static bool StartCrossing(CharacterBody me, Camera cam) {
                var ct = cam.transform;
                var fwd = ct.forward;
                fwd.y = 0f;
                fwd.Normalize();
                var side = Vector3.Cross(Vector3.up, fwd);
                for (int attempt = 0; attempt < 12; attempt++) {
                    float sign = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                    bool high = attempt >= 2;
                    bool street = attempt >= 7;            // later attempts: along the street
                    Vector3 p, to, toward;
                    string where;
                    if (!street) {
                        // across the view, at street height or above the roofs
                        p = ct.position + fwd * UnityEngine.Random.Range(10f, 20f)
                            + side * sign * 11f
                            + Vector3.up * (high
                                ? UnityEngine.Random.Range(6.0f, 14.0f)
                                : UnityEngine.Random.Range(1.5f, 4.0f));
                        to = p - side * sign * 22f;
                        toward = -side * sign * 8.5f + fwd * 0.6f;
                        where = high ? "above the roofs" : "street height";
                    } else {
                        // over the player's head and away up the street
                        p = ct.position + Vector3.up * UnityEngine.Random.Range(2.5f, 4.5f)
                            + side * sign * UnityEngine.Random.Range(0.5f, 2.5f) - fwd * 1.5f;
                        to = p + fwd * 24f + Vector3.up * 3f - side * sign * 3f;
                        toward = (to - p).normalized * 8.5f;
                        where = "over the player's head, away up the street";
                    }
                    // Any world geometry on one of the three lines rejects the try.
                    if (!Clear(ct.position, p) || !Clear(ct.position, to)
                        || !Clear(p, to)) continue;
                    if (Spawn(p, toward, 3.2f, 4, 1.8f) == null)
                        return false;             // pool full; a later one may fit
                    LastPos = p;
                    EggItachi.Sfx("NakaWing1", p);
                    EggNet.Log("LINGER crossing crow at t=" + T.ToString("0.0")
                        + " " + where + ", "
                        + Vector3.Distance(me.corePosition, p).ToString("0") + " m"
                        + (street ? "" : ", from the " + (sign > 0 ? "right" : "left")));
                    crowEvents++;
                    return true;
                }
                lastFail = "no clear line across the view";
                return false;
            }

            // After the vanish, or from a test.
            public static void Arm() {
                if (LingerSeconds <= 0f) {
                    EggNet.Log("LINGER off (config LingerSeconds 0)");
                    return;
                }
                if (running) {
                    until = Mathf.Max(until, Time.time + LingerSeconds);
                    EggNet.Log("LINGER window extended (read again)");
                    return;
                }
                armed = true;
                running = false;
                EggNet.Log("LINGER armed (starts when the player leaves the shrine)");
            }

            public static void QaStart(int only) {
                armed = true;
                Begin(only);
            }

            /// <summary>
            /// Starts the window and builds the plan. The beat ranges are written for 60 s and do
            /// not overlap, so the plan stays in time order. k rescales them; for example,
            /// LingerSeconds 30 gives k = 0.5 and a first crow at 2-3.5 s.
            /// </summary>
            static void Begin(int only = -1) {
                armed = false;
                running = true;
                t0 = Time.time;
                until = t0 + LingerSeconds;
                plan.Clear();
                times.Clear();
                idx = 0;
                caws.Clear();
                restaged = 0;
                extended = cawCount = crowEvents = figuresShown
                    = figuresSeen = 0;
                next = 0f;
                if (only >= 0) {
                    plan.Add(only);
                    times.Add(1.5f);
                } else {
                    float k = LingerSeconds / 60f;     // the plan is written for 60 s
                    Add(0, UnityEngine.Random.Range(4f, 7f) * k);
                    Add(1, UnityEngine.Random.Range(10f, 14f) * k);
                    Add(3, UnityEngine.Random.Range(20f, 25f) * k);
                    Add(0, UnityEngine.Random.Range(30f, 35f) * k);
                    // The fifth beat is the eyes with 60 percent odds, otherwise a crossing crow.
                    Add(UnityEngine.Random.value < 0.6f ? 2 : 3,
                        UnityEngine.Random.Range(38f, 43f) * k);
                    // A second figure is added with 60 percent odds.
                    if (UnityEngine.Random.value < 0.6f)
                        Add(1, UnityEngine.Random.Range(46f, 51f) * k);
                    Add(3, UnityEngine.Random.Range(54f, 57f) * k);
                    // Four caws land near 8.5, 17, 27 and 44 s, each shifted by -1 to +1.5 s
                    // before scaling.
                    foreach (float c in new float[] { 8.5f, 17f, 27f, 44f })
                        caws.Add((c + UnityEngine.Random.Range(-1f, 1.5f)) * k);
                }
                EggNet.Log("LINGER started for " + LingerSeconds + " s: "
                    + string.Join(", ", plan.Select((k, i) => Names[k] + "@"
                        + times[i].ToString("0")))
                    + " caws@" + string.Join("/", caws.Select(c => c.ToString("0"))));
            }

            static void Add(int kind, float at) {
                plan.Add(kind);
                times.Add(at);
            }

            /// <summary>
            /// Runs every frame while armed or running. It starts the window once the player is
            /// back outside, ends or extends it at the deadline, and sounds due caws. It places the
            /// next due beat, handling failures, then ticks the watcher, the figure and the eyes.
            /// </summary>
            public static void Frame() {
                if (!armed && !running) return;
                var me = Me();
                var cam = NakaEnv.MainCam();
                // Begins only once the player is outside the hall, not underground and above -0.3
                // m.
                if (armed) {
                    // starts once the player has left the hall and is back above ground
                    if (me && !Naka.InHall(me.footPosition + Vector3.up * 0.5f)
                        && !Naka.Underground(me.footPosition)
                        && me.footPosition.y > -0.3f)
                        Begin();
                    return;
                }
                float t = T;
                if (!loaded) {
                    EggNet.Log("LINGER ended: apparition assets not loaded");
                    End();
                    return;
                }
                // At the deadline, a living player who has seen no figure gets 15 more seconds, up
                // to ExtendMax in all (four extensions at 60). A figure is put due now if none is
                // pending or standing. Otherwise the haunting ends.
                if (t >= until - t0) {
                    // no figure seen yet and the player is alive: extend the
                    // window by 15 s (up to ExtendMax) and make sure a figure
                    // is still to come
                    if (figuresSeen == 0 && extended < ExtendMax && me
                        && me.healthComponent && me.healthComponent.alive) {
                        until += 15f;
                        extended += 15;
                        EggNet.Log("LINGER window extended +15 s (no figure seen "
                            + "yet; total +" + extended + " s)");
                        bool figurePending = plan.Skip(idx).Contains(1);
                        if (!figurePending && !figureOn) {
                            plan.Insert(idx, 1);
                            times.Insert(idx, t);
                        }
                    } else {
                        End();
                        return;
                    }
                }
                // Nothing is placed while the player is dead or missing, but the window keeps
                // running.
                if (!me || !cam || !me.healthComponent || !me.healthComponent.alive)
                    return;
                // Walking backwards lets fired caws be removed without skipping the next one.
                for (int i = caws.Count - 1; i >= 0; i--)
                    if (t >= caws[i]) { caws.RemoveAt(i); Caw(me, cam); }
                if (idx < plan.Count && t >= times[idx] && Time.time >= next) {
                    int k = plan[idx];
                    lastFail = "";
                    bool started = k == 2 ? StartEyes(me, cam)
                        : k == 1 ? StartFigure(me, cam)
                        : k == 0 ? StartCrow(me, cam)
                        : StartCrossing(me, cam);
                    // After a placed beat, the next waits at least 2.5 s.
                    if (started) {
                        idx++;
                        next = Time.time + 2.5f;
                    } else {
                        // A failed placement is retried every 0.6 s.
                        next = Time.time + 0.6f;
                        // A figure 4 s overdue with a different, already-due beat behind it trades
                        // places with that beat, keeping its own due time at the front.
                        if (k == 1 && t > times[idx] + 4f
                            && idx + 1 < plan.Count && times[idx + 1] <= t
                            && plan[idx + 1] != 1) {
                            // the figure finds no place yet: the next beat
                            // that is already due goes first
                            int sw = plan[idx + 1];
                            float swt = times[idx + 1];
                            plan[idx + 1] = 1;
                            times[idx + 1] = times[idx];
                            plan[idx] = sw;
                            times[idx] = swt;
                            EggNet.Log("LINGER the figure is still waiting: the "
                                + Names[sw] + " goes first");
                        } else {
                            if (Time.time >= attemptLog) {
                                attemptLog = Time.time + 5f;
                                EggNet.Log("LINGER waiting for a place for the "
                                    + Names[k] + " (t=" + t.ToString("0.0") + ": "
                                    + (lastFail == "" ? "busy" : lastFail) + ")");
                            }
                            // a figure that has never been seen keeps waiting;
                            // eyes without a doorway in view turn into a crossing crow
                            bool holdFigure = k == 1 && figuresSeen == 0;
                            // Eyes that find no opening become a crossing crow at once, due now.
                            if (k == 2 && !holdFigure) {
                                EggNet.Log("LINGER no dark doorway or shrine "
                                    + "window in view for the eyes: a crossing "
                                    + "crow instead");
                                plan[idx] = 3;
                                times[idx] = t;
                            } else if (!holdFigure
                                       && t > times[idx] + (k != 1 ? 8f : 25f)) {
                                if (k == 0 || k == 2) {
                                    EggNet.Log("LINGER no place for the " + Names[k]
                                               + ": trying a crossing crow instead");
                                    plan[idx] = 3;
                                    times[idx] = t;
                                } else {
                                    EggNet.Log("LINGER no place for the " + Names[k] + ", skipped");
                                    idx++;
                                }
                            }
                        }
                    }
                }
                // The live sightings update every frame, whether or not a beat was placed.
                TickCrowWatcher(me);
                TickFigure(me, cam);
                TickEyes(me);
            }

            // one of its own caws, from the watching crow or the roofs ahead
            static void Caw(CharacterBody me, Camera cam) {
                Vector3 p; string where;
                if (watcher != null && watcher.on && watcher.mode == 3
                    && Vector3.Distance(me.corePosition,
                        watcher.go.transform.position) < 30f) {
                    p = watcher.go.transform.position;
                    where = "the watching crow";
                } else {
                    var fwd = Quaternion.Euler(0f, cam.transform.eulerAngles.y
                        + UnityEngine.Random.Range(-70f, 70f), 0f) * Vector3.forward;
                    p = me.corePosition + fwd * UnityEngine.Random.Range(13f, 20f)
                        + Vector3.up * UnityEngine.Random.Range(6f, 9f);
                    where = "the roofs ahead";
                }
                EggItachi.Sfx("NakaCaw1", p);
                cawCount++;
                EggNet.Log("LINGER caw at t=" + T.ToString("0.0") + " from " + where
                    + " (" + Vector3.Distance(me.corePosition, p).ToString("0") + " m)");
            }

            /// <summary>
            /// Ends the window. A perched crow flies straight up, a standing figure is hidden and
            /// its rig returned, and the eyes are hidden.
            /// </summary>
            static void End() {
                running = false;
                if (watcher != null && watcher.on && watcher.mode == 3)
                    FlyOff(watcher, Vector3.up);
                watcher = null;
                if (figureOn) { figureOn = false; UsingItachi = false; RestoreItachi(); }
                if (eyesGo) eyesGo.SetActive(false);
                EggNet.Log("LINGER over at t=" + T.ToString("0.0") + ": the village is normal again (figures shown "
                    + figuresShown + ", seen " + figuresSeen + "; crow events "
                    + crowEvents + "; caws " + cawCount + "; window +"
                    + extended + " s)");
            }

            /// <summary>
            /// The point must be more than 1 m in front of the camera and inside the viewport with
            /// a margin on every side, as a fraction of the screen.
            /// </summary>
            static bool OnScreen(Camera cam, Vector3 p, float margin) {
                var v = cam.WorldToViewportPoint(p);
                return v.z > 1f && v.x > margin && v.x < 1f - margin
                       && v.y > margin && v.y < 1f - margin;
            }

            /// <summary>
            /// True when no world-layer collider blocks the segment; triggers are ignored.
            /// </summary>
            static bool Clear(Vector3 a, Vector3 b) {
                return !Physics.Linecast(a, b,
                    (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            }

            // height on screen of a standard 1.75 m body at that spot, px
            static float PxTall(Camera cam, Vector3 feet) {
                Vector3 a = cam.WorldToScreenPoint(feet),
                        b = cam.WorldToScreenPoint(feet + Vector3.up * 1.75f);
                if (a.z <= 0f || b.z <= 0f) return 0f;
                return Mathf.Abs(b.y - a.y);
            }

            // A crow lands on the spot, faces the player and watches them,
            // with a caw.
            static bool Perch(CharacterBody me, Vector3 p, string where) {
                if (watcher != null && watcher.on && watcher.mode == 3) {
                    watcher.p = watcher.go.transform.position;
                    FlyOff(watcher, Vector3.up);
                }
                var c = Spawn(p, Vector3.zero, 600f, 3, 1.8f);
                if (c == null) {
                    lastFail = "no free crow";
                    return false;
                }
                LastPos = p + Vector3.up * 0.2f;
                var to = me.corePosition - p;
                to.y = 0f;
                c.go.transform.rotation = Quaternion.LookRotation(to.normalized, Vector3.up)
                                          * Quaternion.Euler(-24f, 0f, 0f);
                watcher = c;
                watcherUntil = Time.time + UnityEngine.Random.Range(11f, 16f);
                EggItachi.Sfx("NakaCaw1", p);
                cawCount++;
                crowEvents++;
                EggNet.Log("LINGER crow lands on " + where + " at t=" + T.ToString("0.0") + ", "
                    + Vector3.Distance(me.corePosition, p).ToString("0") + " m, "
                    + (p.y - me.footPosition.y).ToString("0.0") + " m up, with a caw");
                return true;
            }

            /// <summary>
            /// Runs a bare 60 s window and perches a crow at a given point, with an empty plan so
            /// nothing else is staged.
            /// </summary>
            public static void QaPerch(Vector3 p) {
                var me = Me();
                if (!me || !EggItachi.Load()) return;
                running = true;
                t0 = Time.time;
                until = t0 + 60f;
                plan.Clear();
                times.Clear();
                idx = 0;
                Perch(me, p, "QA spot");
            }

            // a shrine perch in view, else the highest point of the skyline
            // in some direction ahead
            static bool StartCrow(CharacterBody me, Camera cam) {
                var eye = cam.transform.position;
                var seen = new List<Vector3>();
                foreach (var p in Perches) {
                    float d = Vector3.Distance(me.corePosition, p);
                    if (d > 15f && d < 45f && OnScreen(cam, p, 0.08f)
                        && Clear(eye, p + Vector3.up * 0.4f))
                        seen.Add(p);
                }
                if (seen.Count > 0)
                    return Perch(me, seen[UnityEngine.Random.Range(0, seen.Count)], "a shrine perch");
                for (int attempt = 0; attempt < 10; attempt++) {
                    var dir = Quaternion.Euler(0f, cam.transform.eulerAngles.y
                        + UnityEngine.Random.Range(-45f, 45f), 0f) * Vector3.forward;
                    float bestAngle = -9f;
                    var top = Vector3.zero;
                    for (float dist = 14f; dist <= 46f; dist += 1.25f) {
                        RaycastHit hit;
                        if (Physics.Raycast(new Vector3(eye.x + dir.x * dist, eye.y + 45f,
                                    eye.z + dir.z * dist), Vector3.down, out hit, 80f,
                                (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                            && hit.normal.y >= 0.3f) {
                            float ang = Mathf.Atan2(hit.point.y - eye.y, dist);
                            if (ang > bestAngle) {
                                bestAngle = ang;
                                top = hit.point;
                            }
                        }
                    }
                    // The skyline top must rise at least 0.02 rad above the camera and lie 2.5-26
                    // m above the player's feet.
                    if (bestAngle < 0.02f || top.y < me.footPosition.y + 2.5f
                        || top.y > me.footPosition.y + 26f) continue;
                    var spot = top + Vector3.up * 0.02f;
                    if (!OnScreen(cam, spot, 0.08f) || !Clear(eye, spot + Vector3.up * 0.5f))
                        continue;
                    // not straight ahead on the player's way
                    var v = me.characterMotor ? me.characterMotor.velocity : Vector3.zero;
                    v.y = 0f;
                    // A player moving faster than 2 m/s skips spots within 20° of their heading
                    // and closer than three times their speed plus 13 m.
                    if (v.sqrMagnitude > 4f) {
                        var off = spot - me.corePosition;
                        off.y = 0f;
                        if (Vector3.Angle(off, v) < 20f && off.magnitude < v.magnitude * 3f + 13f)
                            continue;
                    }
                    // only against open sky
                    var look = (spot + Vector3.up * 0.45f - eye).normalized;
                    // Nothing may stand within 30 m behind the spot as seen from the camera, so
                    // the crow shows against sky.
                    if (!Physics.Raycast(spot + Vector3.up * 0.45f + look * 0.5f, look, 30f,
                            (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        return Perch(me, spot, "the skyline");
                }
                lastFail = "no skyline perch in view";
                return false;
            }

            /// <summary>
            /// Turns a crow into a 3.2 s flyer leaving horizontally at 5.5 m/s and rising at 3.6
            /// m/s. Vector3.up has no horizontal part, so passing it makes the crow rise straight
            /// up.
            /// </summary>
            static void FlyOff(Crow c, Vector3 away) {
                c.mode = 2;
                c.born = Time.time;
                c.life = 3.2f;
                away.y = 0f;
                c.v = away.normalized * 5.5f + Vector3.up * 3.6f;
                c.p = c.go.transform.position;
            }

            // The watching crow keeps turning to the player; it flies off
            // when they come close or it has watched long enough.
            static void TickCrowWatcher(CharacterBody me) {
                if (watcher == null || !watcher.on || watcher.mode != 3)
                    return;
                var p = watcher.go.transform.position;
                var to = me.corePosition - p;
                var flat = to; flat.y = 0f;
                if (flat.sqrMagnitude > 0.01f)
                    watcher.go.transform.rotation = Quaternion.Slerp(
                        watcher.go.transform.rotation,
                        Quaternion.LookRotation(flat.normalized, Vector3.up)
                            * Quaternion.Euler(-24f, 0f, 0f), Time.deltaTime * 1.5f);
                if (to.magnitude < 13f || Time.time > watcherUntil) {
                    watcher.p = p;
                    FlyOff(watcher, -to);
                    EggItachi.Sfx("NakaCaw1", p);
                    EggItachi.Sfx("NakaWing1", p);
                    cawCount++;
                    EggNet.Log("LINGER crow flies off at t=" + T.ToString("0.0")
                        + " (" + (to.magnitude < 13f ? "the player came close"
                                  : "watched long enough") + "), with a caw");
                    watcher = null;
                }
            }

            // the rig goes back to the shrine, hidden
            static void RestoreItachi() {
                if (EggItachi.itc == null) return;
                foreach (var m in EggItachi.itcMats) m.SetFloat("_Fade", 0f);
                EggItachi.itc.root.SetActive(false);
                EggItachi.itc.root.transform.position = Naka.ItachiSpot;
                EggItachi.itc.root.transform.rotation = Quaternion.identity;
            }

            // --- the figure: a dark silhouette standing in view, off the
            // player's path, large enough on screen to be seen ---
            static bool StartFigure(CharacterBody me, Camera cam) {
                if (EggItachi.itc == null) {
                    lastFail = "no figure model";
                    return false;
                }
                if (EggItachi.fade > 0.01f || EggItachi.cur != null) {
                    lastFail = "the shrine scene is still on";
                    return false;
                }
                if (figureOn) {
                    lastFail = "a figure is already standing";
                    return false;
                }
                var eye = cam.transform.position;
                var v = me.characterMotor ? me.characterMotor.velocity
                        : Vector3.zero;
                v.y = 0f;
                // where the player will be in 3 s: the figure stays off that path
                var afeet = me.footPosition;
                // Where the player will be in 3 s at the current flat velocity; the segment from
                // the feet to there is the path to avoid.
                var ahead = afeet + v * 3f;
                // For example, a player at 5 m/s adds 3 m to the distance, and the addition stops
                // at 6 m.
                float aspeed = Mathf.Clamp(v.magnitude * 0.6f, 0f, 6f);
                int nView = 0, nScreen = 0, nPath = 0, nWall = 0,
                    nGround = 0;
                for (int attempt = 0; attempt < 60; attempt++) {
                    float side = UnityEngine.Random.Range(8f, 34f)
                                 * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                    var dir = Quaternion.Euler(0f, cam.transform.eulerAngles.y
                        + side, 0f) * Vector3.forward;
                    float dist = UnityEngine.Random.Range(13f, 24f) + aspeed;
                    var at = me.corePosition + dir * dist;
                    RaycastHit gh;
                    // The ground below must be nearly flat, with a normal at least 0.85 up.
                    if (!Physics.Raycast(at + Vector3.up * 30f, Vector3.down,
                            out gh, 60f, (int)LayerIndex.world.mask,
                            QueryTriggerInteraction.Ignore)
                        || gh.normal.y < 0.85f) { nGround++; continue; }
                    var feet = gh.point;
                    float eleva = feet.y - me.footPosition.y;
                    // The spot must lie 6 m below to 16 m above the player's feet; more than 2.5 m
                    // up counts as a roof.
                    if (eleva < -6f || eleva > 16f) { nGround++; continue; }
                    bool roof = eleva > 2.5f;
                    if (!OnScreen(cam, feet + Vector3.up * 1.2f, 0.1f)
                        || !Clear(eye, feet + Vector3.up * 1.5f)
                        || !Clear(eye, feet + Vector3.up * 0.4f)) { nView++; continue; }
                    // room for the body: no wall
                    if (Physics.CheckSphere(feet + Vector3.up * 1.1f, 0.45f,
                            (int)LayerIndex.world.mask,
                            QueryTriggerInteraction.Ignore)) { nGround++; continue; }
                    float px = PxTall(cam, feet);
                    // At least 66 px tall at 1080p, scaled with the screen; for example, 44 px at
                    // 720p.
                    if (px < 66f * Screen.height / 1080f) { nScreen++; continue; }
                    // never on the player's path
                    var fp = feet; fp.y = 0f;
                    var a0 = afeet; a0.y = 0f;
                    var a1 = ahead; a1.y = 0f;
                    var seg = a1 - a0;
                    // u is the closest point on the path segment, 0 when the player stands still.
                    // The figure needs at least 7 m from it, or 5 m on a roof.
                    float u = seg.sqrMagnitude > 0.01f
                        ? Mathf.Clamp01(Vector3.Dot(fp - a0, seg) / seg.sqrMagnitude)
                        : 0f;
                    if (Vector3.Distance(fp, a0 + seg * u) < (roof ? 5f : 7f)) { nPath++; continue; }
                    // never with a wall right behind him
                    var fromCam = feet + Vector3.up * 1.2f - eye;
                    fromCam.y = 0f;
                    fromCam.Normalize();
                    // A wall within 4 m behind the figure, along the view, rejects the spot.
                    if (Physics.Raycast(feet + Vector3.up * 1.2f + fromCam * 0.6f,
                            fromCam, 4f, (int)LayerIndex.world.mask,
                            QueryTriggerInteraction.Ignore)) { nWall++; continue; }
                    // on a roof: only against open sky behind him
                    if (roof)
                    {
                        var outside = (feet + Vector3.up * 1.2f - eye).normalized;
                        if (Physics.Raycast(feet + Vector3.up * 1.2f + outside * 0.8f,
                                outside, 30f, (int)LayerIndex.world.mask,
                                QueryTriggerInteraction.Ignore)) { nWall++; continue; }
                    }
                    LastPos = feet + Vector3.up * 1f;
                    // Smooth stops posing and recolouring the rig while this is set, so the pose
                    // and colours set here hold.
                    UsingItachi = true;
                    figureOn = true;
                    figureBorn = Time.time;
                    figureUntil = Time.time + 10f;
                    figureStare = 0f;
                    figT = 0f;
                    figSeen = 0f;
                    lastWhy = null;
                    EggItachi.itc.root.SetActive(true);
                    EggItachi.itc.root.transform.position = feet;
                    var to = me.corePosition - feet;
                    to.y = 0f;
                    EggItachi.itc.root.transform.rotation =
                        Quaternion.LookRotation(to.normalized, Vector3.up);
                    // One fixed pose: the idle clip's first frame, head lifted 0.3 toward the
                    // player.
                    EggItachi.PoseItachi(0f, 0.3f, 0f, me.corePosition);
                    // still, and a near-black silhouette with unlit eyes
                    if (EggItachi.eyeMat)
                        EggItachi.eyeMat.SetFloat("_EmPower", 0f);
                    foreach (var m in EggItachi.itcMats) {
                        // It starts invisible; TickFigure fades it in through figT.
                        m.SetFloat("_Fade", 0f);
                        m.SetColor("_Color", new Color(0.035f, 0.035f,
                                                       0.045f));
                        if (m != EggItachi.eyeMat)
                            m.SetFloat("_EmPower", 0f);
                    }
                    figuresShown++;
                    EggNet.Log("LINGER figure placed at t=" + T.ToString("0.0")
                        + (roof ? " on a rooftop" : " down a lane") + ", "
                        + Vector3.Distance(me.corePosition, feet).ToString("0") + " m, "
                        + eleva.ToString("0.0") + " m up, "
                        + Mathf.Abs(side).ToString("0")
                        + " deg off the view centre, " + px.ToString("0")
                        + " px tall at " + Screen.height + "p");
                    return true;
                }
                lastFail = "60 spots tried: ground " + nGround + ", out of view/occluded "
                    + nView + ", too small " + nScreen + ", on the player's path "
                    + nPath + ", wall behind " + nWall;
                return false;
            }

            /// <summary>
            /// Counts how long the figure is seen and fades it in or out. It picks the first reason
            /// to leave: time up, the player close, or being stared at. Once fully faded it returns
            /// the rig, and a figure never seen is staged again 3 s later.
            /// </summary>
            static void TickFigure(CharacterBody me, Camera cam) {
                if (!figureOn) return;
                var head = EggItachi.itc.root.transform.position + Vector3.up * 1.2f;
                float d = Vector3.Distance(me.corePosition, head);
                string gone = null;
                // seen: on screen, unoccluded and large enough for 0.6 s
                bool sees = me.healthComponent && me.healthComponent.alive
                            && figT > 0.5f
                            && OnScreen(cam, head, 0.03f)
                            && Clear(cam.transform.position, head)
                            && PxTall(cam, head - Vector3.up * 1.2f) >= 60f * Screen.height / 1080f;
                if (sees) {
                    figSeen += Time.deltaTime;
                    // Counted once, on the frame the seen time crosses 0.6 s; the figure then
                    // leaves within 3-4.5 s at most.
                    if (figSeen >= 0.6f && figSeen - Time.deltaTime < 0.6f) {
                        figuresSeen++;
                        figureUntil = Mathf.Min(figureUntil,
                            Time.time + UnityEngine.Random.Range(3f, 4.5f));
                        EggNet.Log("LINGER figure SEEN at t=" + T.ToString("0.0")
                            + " (on screen, unoccluded, "
                            + PxTall(cam, head - Vector3.up * 1.2f).ToString("0")
                            + " px tall at " + Screen.height + "p, " + d.ToString("0")
                            + " m, 0.6 s)");
                    }
                }
                // Looking within 3.2° of the head builds stare time; looking away drains it at
                // half speed.
                if (Vector3.Angle(cam.transform.forward,
                        head - cam.transform.position) < 3.2f && figT > 0.5f)
                    figureStare += Time.deltaTime;
                else
                    figureStare = Mathf.Max(0f, figureStare - Time.deltaTime * 0.5f);
                // Leaving reasons in order of priority. The player may come to 4.5 m of a seen
                // figure and 3.5 m of an unseen one.
                if (Time.time > figureUntil)
                    gone = figSeen >= 0.6f ? "watched long enough" : "never came into view";
                else if (d < (figSeen >= 0.6f ? 4.5f : 3.5f)) gone = "the player came close";
                else if (figureStare > 0.7f && figSeen >= 1.5f) gone = "stared at";
                // the first reason to leave sticks while he fades out
                if (gone != null && lastWhy == null) lastWhy = gone;
                bool leaving = lastWhy != null;
                // The figure fades in at 1.6 per second and out at 3.5.
                figT = Mathf.MoveTowards(figT, leaving ? 0f : 1f,
                    Time.deltaTime * (leaving ? 3.5f : 1.6f));
                foreach (var m in EggItachi.itcMats) m.SetFloat("_Fade", figT);
                if (leaving && figT <= 0f) {
                    figureOn = false;
                    UsingItachi = false;
                    RestoreItachi();
                    EggNet.Log("LINGER figure gone at t=" + T.ToString("0.0") + " (" + lastWhy
                               + ", seen " + figSeen.ToString("0.0") + " s)");
                    lastWhy = null;
                    // A figure never seen stands again 3 s later if at least 4 s of window remain;
                    // it goes in front of the current plan position.
                    if (figSeen < 0.6f && T < until - t0 - 4f) {
                        // not seen: he stands again a little later
                        restaged++;
                        plan.Insert(idx, 1);
                        times.Insert(idx, T + 3f);
                        EggNet.Log("LINGER figure vanished unseen: re-staged in 3 s"
                                   + " (re-stage " + restaged + ")");
                    }
                    figSeen = 0f;
                }
            }

            // --- the eyes: in a shrine window or a doorway in view,
            // 7.5-46 m from the camera, unoccluded, not next to the player ---
            static bool StartEyes(CharacterBody me, Camera cam) {
                var spots = new List<Vector3> {
                    new Vector3(299.95f, 3f, 90.15f),
                    new Vector3(290.05f, 3f, 90.15f),       // shrine windows
                };
                foreach (var d in Doors.List)
                    if (!d.renderOnly && !d.hitOnly && !d.cutOnly)
                        spots.Add(d.c - d.N * (d.cutIn + 2.2f)
                                  + Vector3.up * 1.7f);      // 2.2 m in from the opening
                Vector3 pick = Vector3.zero;
                float best = float.MaxValue;
                foreach (var sp in spots) {
                    float dist = Vector3.Distance(cam.transform.position, sp);
                    if (dist < 7.5f || dist > 46f) continue;
                    if (Vector3.Distance(me.corePosition, sp) < 7f) continue;
                    if (!OnScreen(cam, sp, 0.10f)) continue;
                    var dirc = (cam.transform.position - sp).normalized;
                    // The line stops 0.6 m short of the spot, on the camera side, so geometry
                    // right around the opening does not count as blocking.
                    if (Physics.Linecast(cam.transform.position,
                            sp + dirc * 0.6f, (int)LayerIndex.world.mask,
                            QueryTriggerInteraction.Ignore)) continue;
                    if (dist < best) { best = dist; pick = sp; }
                }
                if (best == float.MaxValue) {
                    lastFail = "no dark doorway or shrine window in view";
                    return false;
                }
                if (!eyesGo) {
                    eyesGo = new GameObject("naka_eyes");
                    eyesGo.transform.SetParent(EggItachi.fxRoot, false);
                    eyesDark = Sprite("naka_eyes_dark", Soft(),
                        new Color(0f, 0f, 0f, 0f), 3040);
                    eyesMat = Sprite("naka_eyes", EggItachi.Tex("itc_2itceye_0.png"),
                        new Color(1f, 1f, 1f, 0f), 3045);
                    // a dark patch behind the eyes
                    var dark = QuadGo("dark", eyesDark, Vector3.zero,
                        Quaternion.identity, new Vector3(1.5f, 0.9f, 1f));
                    dark.transform.SetParent(eyesGo.transform, false);
                    dark.transform.localPosition = new Vector3(0f, 0f, 0.02f);
                    // a faint red halo
                    eyesHalo = Sprite("naka_eyes_halo",
                        Soft(), new Color(1f, 0.08f, 0.06f, 0f), 3042);
                    var halo = QuadGo("halo", eyesHalo, Vector3.zero,
                        Quaternion.identity, new Vector3(0.62f, 0.34f, 1f));
                    halo.transform.SetParent(eyesGo.transform, false);
                    halo.transform.localPosition = new Vector3(0f, 0f, 0.01f);
                    foreach (float x in new float[] { -1f, 1f }) {
                        var e = new GameObject("eye");
                        e.transform.SetParent(eyesGo.transform, false);
                        e.transform.localPosition = new Vector3(x * 0.085f, 0f, 0f);
                        // Each eye quad shows only the middle quarter of the eye texture, with the
                        // same two-sided winding as Quad.
                        e.transform.localScale = Vector3.one * 0.115f;
                        // the middle of the eye texture: 6..10 of 16
                        var mesh = new Mesh {
                            name = "naka_eye",
                            vertices = new[] {
                                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) },
                            uv = new[] {
                                new Vector2(6f / 16, 6f / 16), new Vector2(10f / 16, 6f / 16),
                                new Vector2(10f / 16, 10f / 16), new Vector2(6f / 16, 10f / 16) },
                            triangles = new[] { 0, 3, 2, 0, 2, 1, 0, 2, 3, 0, 1, 2 },
                        };
                        mesh.RecalculateBounds();
                        e.AddComponent<MeshFilter>().sharedMesh = mesh;
                        var mr = e.AddComponent<MeshRenderer>();
                        mr.sharedMaterial = eyesMat;
                        mr.shadowCastingMode = ShadowCastingMode.Off;
                    }
                }
                LastPos = pick;
                eyesPos = pick;
                eyesGo.transform.position = pick;
                eyesGo.SetActive(true);
                eyesT0 = Time.time;
                eyesLen = UnityEngine.Random.Range(3.2f, 4.6f);
                EggNet.Log("LINGER eyes in a dark opening at t=" + T.ToString("0.0") + ", " + best.ToString("0")
                    + " m from the camera");
                return true;
            }

            /// <summary>
            /// Fades the eyes in over 0.8 s and out over the last 0.45 s, with one brief blink a
            /// little past the middle. They always face the camera and are hidden when their time
            /// is up.
            /// </summary>
            static void TickEyes(CharacterBody me) {
                if (!eyesGo || !eyesGo.activeSelf) return;
                float t = Time.time - eyesT0;
                var cam = NakaEnv.MainCam();
                if (!cam) return;
                // A player within 4.5 m moves the clock forward to 0.3 s before the end, so the
                // eyes fade out at once.
                if (Vector3.Distance(me.corePosition, eyesPos) < 4.5f // they came close: fade out
                    && t < eyesLen - 0.3f)
                    eyesT0 = Time.time - (eyesLen - 0.3f);
                float a = Mathf.Clamp01(t / 0.8f) * Mathf.Clamp01((eyesLen - t) / 0.45f);
                // one short blink a little past the middle
                float blink = Mathf.Abs(t - eyesLen * 0.55f) < 0.07f ? 0.05f : 1f;
                // The whole group turns to face along the line from the camera.
                eyesGo.transform.rotation = Quaternion.LookRotation(eyesPos - cam.transform.position);
                eyesMat.color = new Color(1f, 0.82f, 0.80f, a * 0.9f * blink);
                eyesDark.color = new Color(0f, 0f, 0f, a * 0.55f);
                if (eyesHalo) eyesHalo.color = new Color(1f, 0.08f, 0.06f,
                                                        a * 0.30f * blink);
                // the blink squashes the eyes
                foreach (Transform e in eyesGo.transform)
                    if (e.name == "eye")
                        e.localScale = new Vector3(0.115f, 0.115f
                            * Mathf.Lerp(0.15f, 1f, blink), 1f);
                if (t >= eyesLen) {
                    eyesGo.SetActive(false);
                    EggNet.Log("LINGER eyes closed at t=" + T.ToString("0.0"));
                }
            }

            // why the last attempt to place a beat failed, for the log
            static string lastFail = "";
        }
    }
}

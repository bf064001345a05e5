/*
 * Builds the stage's interactive egg props under one root transform, drives their per-session and
 * per-frame animation, and supplies the shared mesh, texture and material helpers they use. Build
 * clears the per-egg tables and shows, then hands each EggDefs entry to a builder chosen by its
 * kind. Each public entry point (Attach, OnState, SessionBegin, SessionTick, SessionEnd,
 * FrameTick) wraps a private worker in try/catch and logs the exception rather than throwing it.
 * The static fields filled during building are what the later session and frame calls find and
 * move, and those calls null-check them before use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace DorroRa
{
    public static partial class EggProps
    {
        /// <summary>
        /// Parent of every prop; each Build creates a new one under the given stage root.
        /// </summary>
        public static Transform Root;
        /// <summary>
        /// Shader borrowed from a default SpriteRenderer the first time Unlit runs, then reused for
        /// every unlit material.
        /// </summary>
        private static Shader spriteShader;
        /// <summary>
        /// Cached 64x64 radial alpha texture made by SoftDot and shared by steam and pipe smoke.
        /// </summary>
        private static Texture2D soft;

        private const float StallFloor = 6.54f;

        private const float CounterTop  = 7.75f;

        private const float CounterFront = -188.95f;

        private const float CounterBack  = -188f;
        private const float NorenZ = -190.72f;
        private const float NorenTop = 9.9f;
        private const float NorenBottom = 8.23f;

        private static Texture2D noodleTex;

        private static GameObject standHat;

        private static GameObject pipe;
        private static GameObject chairRoot;
        private static ParticleSystem pipeSmoke;
        /// <summary>
        /// Time.time after which FrameC may show the stand hat again.
        /// </summary>
        private static float hatBackAt;
        private static Vector3 pipeHome;
        private static Quaternion pipeHomeRot;

        private static GameObject flyHat;
        private static GameObject ledgerText;
        private static CameraTargetParams galCtp;
        private static CameraTargetParams.CameraParamsOverrideHandle galHandle;
        private static Mesh paintMesh;
        private static GameObject paintGo;
        private static Vector3[] pv;
        private static Color32[] pc;
        private static bool paintFinal;
        private static GameObject bucket;
        private static GameObject groundSplat;
        private static GameObject bucketShadow;
        private static Vector3[] bucketTrack;
        private static Quaternion[] bucketRot;
        private static Vector3 bucketHome;
        private static Quaternion bucketHomeRot;
        private const float TrackHz = 60f;
        private const float ShowEnd = 19f;
        private static List<HeadTris> headCands;
        private static Texture2D paintTex;
        private static GameObject memLeaves;

        private static Texture2D graniteTex;

        private static Texture2D leafTex;
        public static Light NakaBrazierL;
        public static Light NakaBrazierR;
        public static Light NakaFill;
        public static Light NakaStairLight;
        public static Light NakaHallLight;
        public static Transform NakaRoot;
        public static Transform NakaChamberRoot;
        public static GameObject NakaTabletSlab;
        private static GameObject nMat7;
        private static GameObject nHalfN;
        private static GameObject nHalfS;
        private static GameObject nSeal;
        private static GameObject nGlow;
        private static GameObject nCover;
        private static GameObject nDust;
        private static Material nSealMat;
        private static Material nGlowMat;
        private static Vector3 nMat7Home;
        private static bool nakaFinal;
        private static int nakaSfx;

        // chamber show schedule, in seconds
        private const float MatLiftEnd = 1.4f;

        private const float SealOn     = 1.4f;
        private const float SeamOn     = 2.4f;
        private const float DropAt     = 3.2f;
        private const float SlideAt    = 3.5f;
        private const float SlideEnd   = 5.6f;
        private const float OpenAt     = 4.5f;
        /// <summary>
        /// GlowOff also anchors the tablet voice windows in TickC, measured from arrival: 7.6–8.6 s
        /// for the Sasuke line, 8.1–9.1 s for Madara and 8.4–9.4 s for Itachi. OpenAt falls inside
        /// the SlideAt..SlideEnd span.
        /// </summary>
        private const float GlowOff    = 7.6f;

        private static Material mWoodF;

        private static Material mWoodD;
        private static Material mWoodP;
        private static Material mWoodR;
        private static Material mPlasterN;
        private static Material mStoneN;
        private static Material mTilesN;
        private static Material mTatami;
        private static Material mWallS;
        private static Material mFlag;
        private static Material mIron;
        private static Material mBrass;
        private static Material mCush;
        private static Material mRope;
        private static Material mPaperLit;
        private static Material mPaperGlow;
        private static Material mBlack;
        private static Material mCrestN;
        private static Material mBannerN;
        private static Material mShutterN;
        private static Material mPavingN;
        private static Material mWater;
        private static Material mFlameN;
        private static Material mEmber;
        private static Material glowMat;
        private static Mesh matMesh;

        /// <summary>
        /// Parenting with worldPositionStays false puts the new root in stageRoot's frame. Any
        /// exception that escapes BuildC is logged instead of thrown.
        /// </summary>
        public static void Build(Transform stageRoot)
        {
            Root = new GameObject("Eggs_reconstructed").transform;
            Root.SetParent(stageRoot, false);
            EggHat.Clear();
            try { BuildC(Root); } catch (Exception e) { EggNet.Log("PROPS build failed " + e); }
        }

        /// <summary>
        /// The tables and shows are reset first so entries from an earlier build do not carry over.
        /// Each egg's child object is registered in eggRoots before its builder runs, so a builder
        /// that throws still leaves an entry. A duplicate id overwrites the earlier table entry,
        /// though both objects stay in the scene. A kind with no case here, such as Madara, gets an
        /// empty object.
        /// </summary>
        private static void BuildC(Transform root)
        {
            eggRoots.Clear(); noren.Clear(); bowls.Clear();
            ResetPaint();
            ResetNaka();
            foreach (EggDef d in EggDefs.All)
            {
                GameObject go = new GameObject(d.id);
                go.transform.SetParent(root, false);
                eggRoots[d.id] = go.transform;
                try
                {
                    switch (d.kind)
                    {
                        case EggKind.Ramen: BuildIchiraku(go.transform, d); break;
                        case EggKind.Hat: BuildHatStand(go.transform, d); break;
                        case EggKind.Chair: BuildChair(go.transform, d); break;
                        case EggKind.Survey: BuildSurvey(go.transform, d); break;
                        case EggKind.Registry: BuildRegistry(go.transform, d); break;
                        case EggKind.Paint: BuildPaint(go.transform, d); break;
                        case EggKind.Memorial: BuildMemorial(go.transform, d); break;
                        case EggKind.NakaMat:
                            var sw = System.Diagnostics.Stopwatch.StartNew();
                            BuildNaka(go.transform, d);
                            EggNet.Log("NAKA build " + sw.ElapsedMilliseconds + " ms");
                            break;
                        case EggKind.NakaTablet: BuildNakaTablet(go.transform, d); break;
                    }
                }
                catch (Exception e) { EggNet.Log("PROPS " + d.id + " failed " + e); }
            }
            // The tanks are built separately from the per-definition loop and have their own error
            // log.
            try { BuildTanks(root); } catch (Exception e) { EggNet.Log("PROPS TANK-EGG failed " + e); }
            EggNet.Log("PROPS built " + string.Join(",", eggRoots.Keys));
        }

        public static void Attach(PelvitiaEgg e)
        {
            try { AttachC(e); } catch (Exception x) { EggNet.Log("PROPS attach failed " + x.Message); }
        }

        private static void AttachC(PelvitiaEgg e)
        {
            // The `!r` test also returns when the egg's root has been destroyed, since Unity
            // objects compare false once destroyed.
            if (!eggRoots.TryGetValue(e.Id, out Transform r) || !r) return;
            Highlight hl = e.GetComponent<Highlight>();
            // The first renderer whose name starts with "hl_", in GetComponentsInChildren order,
            // becomes the highlight target. If there is none, the Highlight keeps its current
            // target.
            MeshRenderer mr = r.GetComponentsInChildren<MeshRenderer>().FirstOrDefault(x => x.name.StartsWith("hl_"));
            if (hl && mr) hl.targetRenderer = mr;
        }

        public static void OnState(PelvitiaEgg e)
        {
            try { StateC(e); } catch (Exception x) { EggNet.Log("PROPS state failed " + x.Message); }
        }

        private static void StateC(PelvitiaEgg e)
        {
            // Only the registry egg reacts to state changes: its ledger becomes numbered lines, so
            // ["A","B"] gives "1.  A\n2.  B". An empty ledger clears the text.
            if (e.Id == "REG-EGG" && ledgerText)
            {
                TMPro.TextMeshPro t = ledgerText.GetComponent<TMPro.TextMeshPro>();
                if (t) t.text = string.Join("\n", e.Ledger.Select((n, i) => (i + 1) + ".  " + n));
            }
        }

        public static void SessionBegin(PelvitiaEgg e, PelvitiaEgg.Session s, CharacterBody b, EggRig rig)
        {
            try { BeginC(e, s, b, rig); } catch (Exception x) { EggNet.Log("PROPS begin failed " + x.Message); }
        }

        private static void BeginC(PelvitiaEgg e, PelvitiaEgg.Session s, CharacterBody b, EggRig rig)
        {
        }

        public static void SessionTick(PelvitiaEgg e, PelvitiaEgg.Session s, CharacterBody b, EggRig rig, float t, float w, bool active)
        {
            try { TickC(e, s, b, rig, t, w, active); } catch (Exception x) { EggNet.Log("PROPS tick failed " + x.Message); }
        }

        /// <summary>
        /// Kinds without a case here do no per-tick work in this class.
        /// </summary>
        private static void TickC(PelvitiaEgg e, PelvitiaEgg.Session s, CharacterBody b, EggRig rig, float t, float w, bool active)
        {
            switch (e.Def.kind)
            {
                case EggKind.Ramen: TickRamen(e, s, b, rig, t, w, active); break;
                case EggKind.Chair: TickChair(e, s, b, rig, t, w, active); break;
                case EggKind.Hat: TickHat(e, s, b, rig, t, w, active); break;
                case EggKind.Madara: TickMadara(e, s, b, rig, t, w, active); break;
                case EggKind.Memorial: TickMemorial(e, s, b, rig, t, w, active); break;
                case EggKind.NakaTablet:
                    // nta is seconds since the body's arrival from EggPose, or -1 with no body or
                    // no pose, which keeps every voice window below closed.
                    EggPose nt = b ? b.GetComponent<EggPose>() : null;
                    float nta = nt ? nt.SinceArrival : -1f;
                    // voiced.Add is the last condition, so a key is recorded only when everything
                    // else passes. Each line then plays at most once per session. The key
                    // serial*31 plus an offset of 11, 19 or 23 is distinct for each serial and
                    // line while serial*31 does not wrap.
                    if (EggItachi.Enabled && active && !s.spent && nta >= GlowOff && nta < GlowOff + 1f
                        && EggItachi.ReactionOf(b) == EggItachi.Reaction.Sasuke && voiced.Add(s.serial * 31u + 11u))
                        EggVoice.Play("SasukeShock", b);
                    if (EggItachi.Enabled && active && !s.spent && EggVoice.MadaraDismiss
                        && nta >= GlowOff + 0.5f && nta < GlowOff + 1.5f
                        && EggItachi.ReactionOf(b) == EggItachi.Reaction.Madara && voiced.Add(s.serial * 31u + 19u))
                        EggVoice.Play("MadaraDismiss", b);
                    if (EggItachi.Enabled && active && !s.spent && nta >= GlowOff + 0.8f && nta < GlowOff + 1.8f
                        && EggItachi.ReactionOf(b) == EggItachi.Reaction.Itachi && voiced.Add(s.serial * 31u + 23u))
                        EggVoice.Play("ItachiSelf", b);
                    // Runs on every tick whether or not any voice line fired.
                    EggItachi.SessionTick(e, s, b, nta, active);
                    break;
            }
        }

        public static void SessionEnd(PelvitiaEgg e, PelvitiaEgg.Session s, CharacterBody b)
        {
            try { EndC(e, s, b); } catch (Exception x) { EggNet.Log("PROPS end failed " + x.Message); }
        }

        private static void EndC(PelvitiaEgg e, PelvitiaEgg.Session s, CharacterBody b)
        {
            // Ramen sessions hide the chopsticks at once and schedule the bowl's hide in
            // bowlLinger. FrameC performs the hide once the time passes.
            if (e.Def.kind == EggKind.Ramen && bowls.TryGetValue(s.seat, out Bowl f) && f.go)
            {
                f.sticks.SetActive(false);
                // the empty bowl lingers briefly before it is hidden
                bowlLinger[s.seat] = Time.time + 1.2f;
            }
            // Calling TickChair with active false and no rig puts the chair into its inactive
            // state when the session ends.
            if (e.Def.kind == EggKind.Chair) TickChair(e, s, b, null, 0f, 0f, false);
            if (e.Def.kind == EggKind.Hat)
            {
                if (flyHat) flyHat.SetActive(false);
            }
            if (e.Def.kind == EggKind.NakaTablet)
                EggItachi.SessionEnd(s);
        }

        public static void FrameTick()
        {
            // Several callers may invoke this in one frame, but the work runs only once per frame.
            // lastTick is set before the work, so a frame whose work throws is not retried.
            if (Time.frameCount == lastTick) return;
            lastTick = Time.frameCount;
            // Each subsystem has its own try/catch, so a failure in one does not skip the others.
            try { EggHat.Tick(); } catch (Exception e) { EggNet.Log("HAT tick failed " + e.Message); }
            try { EggBuffs.TickLocal(); } catch (Exception e) { EggNet.Log("INSIGHT tick failed " + e.Message); }
            try { FrameC(); } catch (Exception e) { EggNet.Log("PROPS frame failed " + e.Message); }
        }

        private static void FrameC()
        {
            // the stand's pipe is shown only while nobody carries one
            if (pipe && pipe.activeSelf != (PelvitiaPipe.Carriers == 0)) pipe.SetActive(PelvitiaPipe.Carriers == 0);
            TickNoren();
            TickPaintShow();
            TickGalleryCamera();
            // One exception skips the remaining Naka calls for that frame. It is logged only on
            // frames divisible by 300 to keep the log short.
            try { TickNakaShow(); NakaEnv.Tick(); EggItachi.Frame(); TickNakaFlames(); }
            catch (Exception e) { if (Time.frameCount % 300 == 0) EggNet.Log("NAKA frame failed " + e); }
            // The loop iterates over a ToList copy because entries are removed inside it.
            foreach (var kv in bowlLinger.ToList())
                if (Time.time > kv.Value)
                {
                    PelvitiaEgg src = EggNet.Egg("ICH-EGG");
                    // A bowl stays visible if a running ICH-EGG session holds the same seat. The
                    // entry is removed either way, so that bowl is not checked again. With no
                    // ICH-EGG egg found, the bowl is hidden.
                    if (bowls.TryGetValue(kv.Key, out Bowl b) && b.go && (!src || !src.Sessions.Any(x => x.seat == kv.Key && !x.ended))) Hide(b);
                    bowlLinger.Remove(kv.Key);
                }
            // a taken hat returns to the stand once no hat session is running
            if (standHat && !standHat.activeSelf && Time.time > hatBackAt
                && !(EggNet.Egg("HAT-EGG") is { } h && h.Sessions.Any(x => !x.ended))) standHat.SetActive(true);
        }

        private static Texture2D PropTex(string file, bool clamp = true)
        {
            // Textures are cached by file name alone, so the wrap mode is fixed by the first
            // request for a file. A destroyed cached texture compares false and is loaded again.
            if (texs.TryGetValue(file, out Texture2D c) && c) return c;
            string path = Path.Combine(Path.Combine(PelvitiaPlugin.AssetDir, "Props"), file);
            byte[] data = File.Exists(path) ? File.ReadAllBytes(path) : null;
            c = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true) { name = "egg_" + file };
            // LoadImage resizes the 2x2 placeholder to the image's size. A missing file leaves the
            // placeholder in the cache, so it is not retried later.
            if (data != null) c.LoadImage(data);
            else EggNet.Log("PROP texture missing " + path);
            c.wrapMode = clamp ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
            c.anisoLevel = 4;
            texs[file] = c;
            return c;
        }

        /// <summary>
        /// A new material is created on every call; only the shader is cached.
        /// </summary>
        private static Material Unlit(string key, Texture2D t, Color c, int queue = -1)
        {
            if (!spriteShader)
            {
                // A temporary SpriteRenderer exposes the default sprite material's shader. The
                // probe is destroyed right after being read.
                GameObject probe = new GameObject("pelvitia_sprite_probe");
                SpriteRenderer sr = probe.AddComponent<SpriteRenderer>();
                if (sr.sharedMaterial) spriteShader = sr.sharedMaterial.shader;
                UnityEngine.Object.Destroy(probe);
            }
            Material m = new Material(spriteShader) { name = "egg_" + key, mainTexture = t, color = c };
            // A queue of zero or less keeps the shader's own render queue.
            if (queue > 0) m.renderQueue = queue;
            return m;
        }

        private static Material Lit(string key, Texture2D t, Color c)
        {
            // Adds the "egg_" prefix and passes false to Recon.Mat.
            return Recon.Mat("egg_" + key, t, c, false);
        }

        private static GameObject Part(Transform parent, string name, Mesh mesh, Material m, Vector3 pos, Quaternion rot, bool shadows = true)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            // Position and rotation are set in world space after parenting, so pos and rot are
            // world values.
            go.transform.position = pos; go.transform.rotation = rot;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = m;
            mr.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        /// <summary>
        /// Uses identity rotation with shadows on.
        /// </summary>
        private static GameObject Part(Transform parent, string name, Mesh mesh, Material m, Vector3 pos) => Part(parent, name, mesh, m, pos, Quaternion.identity);

        /// <summary>
        /// Adds an invisible box collider on the world layer, rotated only about Y. The size is in
        /// the object's local units.
        /// </summary>
        private static void Col(Transform parent, string name, Vector3 center, Vector3 size, float yaw = 0f)
        {
            GameObject go = new GameObject(name) { layer = LayerIndex.world.intVal };
            go.transform.SetParent(parent, false);
            go.transform.position = center;
            go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            BoxCollider bc = go.AddComponent<BoxCollider>();
            bc.size = size;
        }

        // ---------------- mesh builders ----------------
        private static Mesh BoxMesh(Vector3 size, Vector4 uv)
        {
            // Six quads, one per face, centered on the origin, each mapping the same uv rectangle.
            // For size (2,1,1), h is (1,0.5,0.5) and the corners sit at x ±1, y ±0.5, z ±0.5.
            Recon.MB mb = new Recon.MB();
            Vector3 h = size * 0.5f;
            Vector3 P(float x, float y, float z) { return new Vector3(x * h.x, y * h.y, z * h.z); }
            mb.Quad(P(-1, -1, 1), P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1), uv, 1f, 1f);
            mb.Quad(P(1, -1, -1), P(-1, -1, -1), P(-1, 1, -1), P(1, 1, -1), uv, 1f, 1f);
            mb.Quad(P(1, -1, 1), P(1, -1, -1), P(1, 1, -1), P(1, 1, 1), uv, 1f, 1f);
            mb.Quad(P(-1, -1, -1), P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1), uv, 1f, 1f);
            mb.Quad(P(-1, 1, 1), P(1, 1, 1), P(1, 1, -1), P(-1, 1, -1), uv, 1f, 1f);
            mb.Quad(P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), P(-1, -1, 1), uv, 1f, 1f);
            return Finish(mb, "egg_box");
        }

        private static Mesh Finish(Recon.MB mb, string name)
        {
            // Normals and bounds are derived from the builder's vertices and triangles.
            Mesh mesh = new Mesh { name = name };
            mesh.SetVertices(mb.v); mesh.SetUVs(0, mb.uv); mesh.SetTriangles(mb.t, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }

        // Profile is (radius, height) pairs in local space; UV u tiles around.
        private static Mesh Lathe(Vector2[] prof, int seg, float uTiles, Vector4 uvRect)
        {
            // The profile is revolved about the Y axis. seg+1 columns are built, so the seam
            // column repeats the first with its own UVs.
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            float len = 0f;
            float[] acc = new float[prof.Length];
            // acc holds cumulative arc length along the profile, so v follows distance along the
            // profile rather than vertex index.
            for (int i = 1; i < prof.Length; i++) { len += Vector2.Distance(prof[i], prof[i - 1]); acc[i] = len; }
            for (int s = 0; s <= seg; s++)
            {
                float a = s * Mathf.PI * 2f / seg;
                float cx = Mathf.Cos(a), sx = Mathf.Sin(a);
                for (int i = 0; i < prof.Length; i++)
                {
                    v.Add(new Vector3(prof[i].x * cx, prof[i].y, prof[i].x * sx));
                    // Taking the remainder with 1.0001 keeps u = 1 exactly at a tile's end instead
                    // of wrapping to 0. With uTiles 2, s/seg = 0.5 gives u 1, and 0.75 gives 1.5 %
                    // 1.0001 ≈ 0.4999. The Max guards against a zero-length profile.
                    uv.Add(new Vector2(Mathf.Lerp(uvRect.x, uvRect.z, ((float)s / seg * uTiles) % 1.0001f), Mathf.Lerp(uvRect.y, uvRect.w, acc[i] / Mathf.Max(0.0001f, len))));
                }
            }
            int n = prof.Length;
            for (int s = 0; s < seg; s++)
                for (int i = 0; i + 1 < n; i++)
                {
                    // a and b are the same profile point on columns s and s+1. Two triangles join
                    // the strip between points i and i+1.
                    int a = s * n + i, b = (s + 1) * n + i;
                    t.Add(a); t.Add(a + 1); t.Add(b); t.Add(b); t.Add(a + 1); t.Add(b + 1);
                }
            Mesh mesh = new Mesh { name = "egg_lathe" };
            mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }

        // Flat disc fan, normal +Y, UV radial
        private static Mesh Disc(float r, int seg)
        {
            // One centre vertex plus seg+1 rim vertices, with the first and last rim vertices at
            // the same position. The UVs map the rim onto the circle inscribed in the texture.
            List<Vector3> v = new List<Vector3> { Vector3.zero };
            List<Vector2> uv = new List<Vector2> { new Vector2(0.5f, 0.5f) };
            List<int> t = new List<int>();
            for (int s = 0; s <= seg; s++)
            {
                float a = s * Mathf.PI * 2f / seg;
                v.Add(new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
                uv.Add(new Vector2(0.5f + Mathf.Cos(a) * 0.5f, 0.5f + Mathf.Sin(a) * 0.5f));
            }
            for (int s = 1; s <= seg; s++) { t.Add(0); t.Add(s + 1); t.Add(s); }
            Mesh mesh = new Mesh { name = "egg_disc" };
            mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }

        private static Mesh Cyl(float r, float h, int seg)
        {
            // The profile runs from the axis out along the bottom, up the side and back to the
            // axis at the top, so both caps close. Arc length includes the caps: for r 1 and h 2,
            // v spans 0–0.25 on the bottom, 0.25–0.75 on the side and 0.75–1 on the top.
            return Lathe(new[] { new Vector2(0f, 0f), new Vector2(r, 0f), new Vector2(r, h), new Vector2(0f, h) }, seg, 1f, new Vector4(0f, 0f, 1f, 1f));
        }

        private static Texture2D SoftDot()
        {
            if (soft) return soft;
            // Built once without mipmaps; alpha falls off as (1-d)^2 from the centre.
            soft = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            Color32[] px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(31.5f, 31.5f)) / 31.5f;
                    // d is the distance from the centre as a fraction of 31.5 pixels. At d 0.5,
                    // alpha is 0.25*255 ≈ 63, and it is zero from d 1 outward, including the
                    // corners.
                    byte a = (byte)(Mathf.Clamp01(1f - d) * Mathf.Clamp01(1f - d) * 255);
                    px[y * 64 + x] = new Color32(255, 255, 255, a);
                }
            soft.SetPixels32(px); soft.Apply();
            return soft;
        }

        // soft dot material for PelvitiaPipe smoke
        public static Material PipeSmokeMaterial()
        {
            // Each call makes a new material around the shared dot texture. Queue 3100 draws after
            // Unity's default transparent queue of 3000.
            return Unlit("steam", SoftDot(), Color.white, 3100);
        }

        private static ParticleSystem Steam(Transform parent, Vector3 local, float size, Color c, float rate)
        {
            GameObject go = new GameObject("steam");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            // Rotating -90 about X turns the emitter's local forward to world up.
            go.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.startLifetime = 1.6f; main.startSpeed = 0.18f; main.startSize = size;
            main.startColor = c; main.maxParticles = 40;
            // World simulation leaves emitted particles in place if the parent moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var em = ps.emission; em.rateOverTime = rate;
            var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Circle; shape.radius = size * 0.6f;
            var col = ps.colorOverLifetime; col.enabled = true;
            Gradient g = new Gradient();
            // Alpha rises from 0 to the colour's alpha at a quarter of each particle's life, then
            // fades to 0.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(c.a, 0.25f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            // Each particle grows from 0.6 to 1.8 times its start size over its life.
            var grow = ps.sizeOverLifetime; grow.enabled = true; grow.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.8f));
            var vel = ps.velocityOverLifetime; vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(-0.04f, 0.04f); vel.y = new ParticleSystem.MinMaxCurve(0.12f, 0.22f); vel.z = new ParticleSystem.MinMaxCurve(-0.04f, 0.04f);
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = Unlit("steam", SoftDot(), Color.white, 3100);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The system starts stopped and cleared, so the caller must Play it to show steam.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            return ps;
        }

        private static Texture2D Wood
        {
            get { return Recon.Tex("sa00wart00_0.png"); }
        }
    }
}

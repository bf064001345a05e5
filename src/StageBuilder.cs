/*
 * Builds the stage into the active scene as one coroutine, phase by phase: packs and shader,
 * materials, render groups, colliders, sun, reconstructed parts, foliage, navigation, mechanics,
 * look and eggs. Build first clears the static caches and counters, then fills Pack, packMats and
 * the material tables that FindTex, MaterialsForLook, BaseColor and RefreshShadowRamp read later,
 * so those are meaningful only after a build. Render groups run before hit hulls because both feed
 * GroundPatch, and its patch is finished only after every hull. Between phases the routine yields
 * FrameToken, and inside the group loop it yields null when PelvitiaLoader reports it is over
 * budget. OnPreGeneratePlayerSpawns reads the SpawnPos the build set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

namespace DorroRa
{
    /// <summary>
    /// Builds the village from the KNP1 packs: one render mesh per pack group under "Render", one
    /// collider per hit hull under "Collision", then the reconstructed parts, the navigation
    /// graphs, the stage mechanics, the look and the discoveries. <see cref="Build"/> is the
    /// routine PelvitiaSceneLoad runs, over frames through PelvitiaLoader or in one go.
    /// </summary>
    public static class StageBuilder
    {
        /// <summary>
        /// Null until Build loads it, so FindTex returns null for every name before the first
        /// build.
        /// </summary>
        public static PelvitiaPack Pack;
        public static Shader HG;
        /// <summary>
        /// Running totals for the log, zeroed at the start of each Build; RockFill also adds to
        /// Tris and Draws.
        /// </summary>
        public static int Tris, Draws, Colliders;
        public static GlobalEventManager Gem;
        public static SceneInfo Info;
        /// <summary>
        /// Set from the "spawn" marker, or from SpawnSpread.Arrival at height 0 when the packs have
        /// none.
        /// </summary>
        public static Vector3 SpawnPos;
        public static Light Sun;
        /// <summary>
        /// When true, pack materials with the same texture index and alpha flag reuse one Material;
        /// when false, each pack material gets its own.
        /// </summary>
        public static bool ShareMaterials = true;

        // The village centre the sky dome is scaled around.
        static readonly Vector3 SkyCentre = new Vector3(0f, 0f, -170f);
        /// <summary>
        /// Keyed by the pack texture name as given; cleared at each Build.
        /// </summary>
        static readonly Dictionary<string, Texture2D> texByFile = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Holds only the materials MakeMat actually created, so a pack material that reused a
        /// shared one adds no entry.
        /// </summary>
        static readonly Dictionary<Material, string> lookClass = new Dictionary<Material, string>();
        static readonly Dictionary<Material, Color> baseColor = new Dictionary<Material, Color>();
        /// <summary>
        /// Indexed like Pack.materials; with sharing on, several indices can hold the same
        /// Material.
        /// </summary>
        static Material[] packMats;
        /// <summary>
        /// Pack texture index to lightmap slot; -1 is stored too, so a missing texture is not
        /// looked up again.
        /// </summary>
        static readonly Dictionary<int, int> shadowMapOf = new Dictionary<int, int>();
        /// <summary>
        /// Slot order matches LightmapSettings.lightmaps, which ShadowMap reassigns from this list.
        /// </summary>
        static readonly List<LightmapData> shadowMaps = new List<LightmapData>();
        /// <summary>
        /// Build sets this to null without destroying it, so the next RefreshShadowRamp makes a new
        /// ramp and binds it to the new materials.
        /// </summary>
        static Texture2D ramp;
        /// <summary>
        /// Static, so PlazaCards.Tick is subscribed once however many times the stage is rebuilt.
        /// </summary>
        static bool tickInstalled;

        static int World => LayerIndex.world.intVal;

        /// <summary>
        /// The stage texture built for a pack texture name: the texture cache first, else the PNG
        /// in Assets/Textures. Null for a name the packs do not hold or whose PNG is missing.
        /// </summary>
        public static Texture2D FindTex(string file)
        {
            // A cached texture that Unity has destroyed tests false and is loaded again.
            if (texByFile.TryGetValue(file, out var t) && t) return t;
            // A name outside the pack's texture list gets null even if a PNG of that name exists.
            if (Pack == null || !Pack.textures.Contains(file)) return null;
            string key = Path.GetFileNameWithoutExtension(file);
            string png = Path.Combine(Path.Combine(PelvitiaPlugin.AssetDir, "Textures"), file);
            t = TexCache.TryLoad(key, png, "", key);
            // TexCache missed, so the PNG is decoded directly.
            if (!t)
            {
                if (!File.Exists(png)) return null;
                t = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = key };
                // Mipmaps are created with the texture and filled by Apply below.
                ImageConversion.LoadImage(t, File.ReadAllBytes(png), false);
                t.wrapMode = TextureWrapMode.Repeat;
                t.filterMode = FilterMode.Trilinear;
                // Apply keeps the texture readable, which ShadowMap's GetPixels needs.
                t.Apply(true, false);
                if (PelvitiaPlugin.WriteTextureCache.Value) TexCache.Save(key, t, png, "");
            }
            // Both TexCache hits and decoded PNGs are remembered, so each name is loaded once per
            // build.
            texByFile[file] = t;
            return t;
        }

        /// <summary>Each stage material with its class: surface, card, water or sky.</summary>
        public static IEnumerable<KeyValuePair<Material, string>> MaterialsForLook() => lookClass.ToList();

        /// <summary>The material's colour as the build made it.</summary>
        public static Color BaseColor(Material m) => baseColor.TryGetValue(m, out var c) ? c : Color.white;

        /// <summary>Rebuilds the toon shadow ramp the stage materials share.</summary>
        public static void RefreshShadowRamp()
        {
            // The ramp is bound to surface and card materials only when it is first made; water
            // and sky materials never get it.
            if (!ramp)
            {
                ramp = new Texture2D(256, 2, TextureFormat.RGBA32, false) { name = "pelvitia_shadow_ramp", wrapMode = TextureWrapMode.Clamp };
                foreach (var kv in lookClass)
                    if (kv.Value == "surface" || kv.Value == "card") kv.Key.SetTexture("_RampTex", ramp);
            }
            // Runs on every call, so a refresh redraws the existing ramp without rebinding it.
            PelvitiaLook.ApplyShadowRamp(ramp);
        }

        /// <summary>
        /// SceneDirector.onPreGeneratePlayerSpawnPointsServer: on this stage the players spawn
        /// around SpawnPos; every other stage keeps the game's own method.
        /// </summary>
        public static void OnPreGeneratePlayerSpawns(SceneDirector director, ref Action generate)
        {
            // On other scenes generate is left as it was.
            if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != PelvitiaPlugin.SceneName) return;
            generate = () =>
            {
                // At least one point is made, even with no run or no counted players.
                int n = Mathf.Max(1, Run.instance ? Run.instance.participatingPlayerCount : 1);
                for (int i = 0; i < n; i++)
                {
                    // Player 0 stands on SpawnPos; the rest sit 2 m out at i*360/n degrees, so n=4
                    // gives the centre plus points at 90, 180 and 270 degrees.
                    Vector3 off = i == 0 ? Vector3.zero : Quaternion.Euler(0f, i * 360f / n, 0f) * Vector3.forward * 2f;
                    SpawnPoint.AddSpawnPoint(SpawnPos + off, Quaternion.identity);
                }
                PelvitiaPlugin.Log("SPAWNPOINTS " + n + " at " + SpawnPos.ToString("F1"));
            };
        }

        /// <summary>
        /// Adds to the phase total, so render_groups, timed once per group, accumulates over all
        /// groups.
        /// </summary>
        static void Step(string phase, double t0)
        {
            PelvitiaTime.Add(phase, PelvitiaTime.Now - t0);
        }

        /// <summary>The build routine; yields FrameToken between phases.</summary>
        public static IEnumerator Build()
        {
            PelvitiaTime.Mark("build_begin");
            // Resetting here lets a reload of the stage start from empty tables instead of mixing
            // with the previous build.
            Tris = Draws = Colliders = 0;
            texByFile.Clear(); lookClass.Clear(); baseColor.Clear(); ramp = null;
            shadowMapOf.Clear(); shadowMaps.Clear();
            double t0 = PelvitiaTime.Now;
            PelvitiaLoader.Status("Pelvitia: reading the village packs");
            Locations.Load();
            Pack = PelvitiaPack.LoadAll(PelvitiaPlugin.AssetDir, PelvitiaPlugin.PackName.Value);
            // The exception ends the routine and reaches whoever is calling MoveNext.
            if (Pack == null) throw new FileNotFoundException("no pack of '" + PelvitiaPlugin.PackName.Value + "' in " + PelvitiaPlugin.AssetDir);
            // Loaded synchronously because MakeMat needs it just below.
            HG = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
            Step("packs", t0);
            PelvitiaTime.Mark("packs_loaded", "groups=" + Pack.groups.Count + " hits=" + Pack.hits.Count + " materials=" + Pack.materials.Count);
            yield return PelvitiaLoader.FrameToken;

            var root = new GameObject("Pelvitia").transform;
            var render = new GameObject("Render").transform; render.SetParent(root, false);
            var collision = new GameObject("Collision").transform; collision.SetParent(root, false);
            // SpawnPos must be set before OnPreGeneratePlayerSpawns' generator runs.
            Marker("spawn", m => SpawnPos = new Vector3(m.x, m.y, m.z), () => SpawnPos = new Vector3(SpawnSpread.Arrival.x, 0f, SpawnSpread.Arrival.y));

            t0 = PelvitiaTime.Now;
            // The keys match the ones FindTex passes to TexCache: file names without extension.
            TexCache.Prefetch(Pack.textures.Select(Path.GetFileNameWithoutExtension));
            packMats = new Material[Pack.materials.Count];
            var shared = new Dictionary<string, Material>();
            // The sharing table is local, so materials are shared only within this build.
            for (int i = 0; i < packMats.Length; i++) packMats[i] = MakeMat(i, shared);
            Step("materials", t0);
            PelvitiaPlugin.Log("BUILD materials=" + lookClass.Count + " of " + packMats.Length + " pack materials (shared=" + ShareMaterials + ")");

            // These are reset before the group loop because RenderGroup feeds Doors, Water and
            // GroundPatch.
            Doors.Load();
            EggCuts.Add();
            FoliageSnap.ClearStorm();
            GroundPatch.ClearClutter();
            Water.Clear();
            for (int gi = 0; gi < Pack.groups.Count; gi++)
            {
                t0 = PelvitiaTime.Now;
                RenderGroup(gi, render);
                Step("render_groups", t0);
                // A frame is yielded only when the loader's budget is used up, so many small
                // groups can finish in one frame.
                if (PelvitiaLoader.OverBudget)
                {
                    PelvitiaLoader.Status("Pelvitia: building the village", "group " + (gi + 1) + " / " + Pack.groups.Count);
                    yield return null;
                }
            }
            // Placed after every group, since the plaza splits in RenderGroup collect their pieces
            // first.
            PlazaCards.Place(render, i => packMats[i], World);
            PelvitiaPlugin.Log("DOORS render cut triangles=" + Doors.CutRenderTris);
            yield return PelvitiaLoader.FrameToken;

            PelvitiaLoader.Status("Pelvitia: collision");
            t0 = PelvitiaTime.Now;
            // Each hull adds its patch triangles to GroundPatch, which is finished only after all
            // hulls.
            for (int hi = 0; hi < Pack.hits.Count; hi++) HitHull(hi, collision);
            GroundPatch.Finish();
            // GroundPatch.Mesh may be null, and then no patch collider is made.
            if (GroundPatch.Mesh)
            {
                var gp = new GameObject("GroundPatch") { layer = World };
                gp.transform.SetParent(collision, false);
                gp.AddComponent<MeshCollider>().sharedMesh = GroundPatch.Mesh;
                Colliders++;
            }
            Step("collision", t0);
            PelvitiaPlugin.Log("BUILD groups=" + Pack.groups.Count + " tris=" + Tris + " draws=" + Draws + " colliders=" + Colliders
                + " hitCut=" + Doors.CutHitTris + " boundaryCut=" + Recon.BoundaryCutCount + " waterTris=" + Water.SurfaceTris);
            yield return PelvitiaLoader.FrameToken;

            var sun = new GameObject("Sun");
            sun.transform.SetParent(root, false);
            Sun = sun.AddComponent<Light>();
            Sun.type = LightType.Directional;
            Sun.intensity = PelvitiaPlugin.SunIntensity.Value;
            Sun.shadows = LightShadows.Soft;
            // Pitch is fixed at 50 degrees; only the yaw comes from the marker, or -30 without
            // one.
            Marker("sun", m => sun.transform.rotation = Quaternion.Euler(50f, m.yaw, 0f), () => sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f));
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = Color.white * PelvitiaPlugin.AmbientLevel.Value;
            RenderSettings.sun = Sun;

            PelvitiaLoader.Status("Pelvitia: reconstructed districts");
            t0 = PelvitiaTime.Now;
            Recon.Build(root);
            Districts.Build(root, HG);
            Traversal.Build(root);
            PelvitiaLocation.Place(root, PelvitiaLocation.Defs);
            // Off unless RockFill.Enabled is set; it reads packMats, so it must follow the
            // material phase.
            if (RockFill.Enabled) RockFill.Build(render, packMats);
            Step("reconstructed", t0);
            PelvitiaTime.Mark("reconstructed", "tris=" + Tris + " draws=" + Draws);
            yield return PelvitiaLoader.FrameToken;

            t0 = PelvitiaTime.Now;
            IEnumerator foliage = FoliageSnap.Run(root);
            while (foliage.MoveNext()) yield return foliage.Current;
            Step("foliage", t0);

            PelvitiaLoader.Status("Pelvitia: navigation graphs");
            t0 = PelvitiaTime.Now;
            NavBake.Prepare(root, PelvitiaPlugin.BakeNav.Value);
            Step("navigation", t0);
            yield return PelvitiaLoader.FrameToken;

            PelvitiaLoader.Status("Pelvitia: stage mechanics");
            t0 = PelvitiaTime.Now;
            // Parented under root, so it goes with the stage when the scene's root objects are
            // destroyed.
            Gem = new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
            Gem.transform.SetParent(root, false);
            var sceneInfoGo = new GameObject("SceneInfo");
            // Deactivated before AddComponent so SceneInfo's Awake does not run here;
            // StageMechanics.Build receives the object still inactive.
            sceneInfoGo.SetActive(false);
            sceneInfoGo.transform.SetParent(root, false);
            Info = sceneInfoGo.AddComponent<SceneInfo>();
            StageMechanics.Build(root.gameObject, sceneInfoGo);
            // Look/PostProcessing: the older colour grading and fog volume with Sky Meadow's profile.
            if (PelvitiaPlugin.PostProcess.Value)
            {
                var pp = new GameObject("SkyMeadowPP") { layer = LayerIndex.postProcess.intVal };
                pp.transform.SetParent(root, false);
                var volume = pp.AddComponent<PostProcessVolume>();
                volume.isGlobal = true;
                // Weight comes from config, so a value below 1 blends the profile with the scene.
                volume.weight = PelvitiaPlugin.PostProcessWeight.Value;
                volume.sharedProfile = Addressables.LoadAssetAsync<PostProcessProfile>("RoR2/Base/title/PostProcessing/ppSceneSkyMeadow.asset").WaitForCompletion();
            }
            Step("mechanics", t0);

            t0 = PelvitiaTime.Now;
            // Must follow MakeMat, because the look walks lookClass.
            PelvitiaLook.ApplyAll();
            PelvitiaLook.BuildSkybox(render);
            Step("look", t0);

            PelvitiaLoader.Status("Pelvitia: discoveries");
            t0 = PelvitiaTime.Now;
            EggDefs.Load();
            EggProps.Build(root);
            Step("discoveries", t0);

            // Added last, after every other part of the stage exists.
            root.gameObject.AddComponent<PelvitiaSafety>();
            if (!tickInstalled) { tickInstalled = true; RoR2Application.onUpdate += PlazaCards.Tick; }
            PelvitiaTime.Flush("build");
            PelvitiaTime.Mark("build_done", "tris=" + Tris + " draws=" + Draws + " colliders=" + Colliders + " spawn=" + SpawnPos.ToString("F1"));
        }

        static void Marker(string name, Action<PelvitiaPack.Marker> found, Action missing)
        {
            // Only the first marker with the name counts.
            var m = Pack.markers.FirstOrDefault(k => k.name == name);
            if (m != null) found(m); else missing();
        }

        static Material MakeMat(int i, Dictionary<string, Material> shared)
        {
            var pm = Pack.materials[i];
            // For example texture 3 with alpha gives "3|True"; an untextured material (tex -1) is
            // never shared.
            string key = pm.tex + "|" + pm.alpha;
            // A reused material returns before lookClass, so it keeps the class of the first pack
            // material that made it.
            if (ShareMaterials && pm.tex >= 0 && shared.TryGetValue(key, out var same)) return same;
            var m = new Material(HG) { name = "pelvitia_" + pm.name };
            // A missing texture leaves the material without _MainTex, drawn in plain white.
            Texture2D tex = pm.tex >= 0 ? FindTex(Pack.textures[pm.tex]) : null;
            if (tex) m.SetTexture("_MainTex", tex);
            Color c = Color.white;
            m.SetColor("_Color", c);
            m.SetFloat("_Smoothness", 0f);
            m.SetFloat("_SpecularStrength", 0f);
            // Alpha materials cut at 0.5 and draw both faces, as cards are seen from either side.
            if (pm.alpha)
            {
                m.SetFloat("_EnableCutout", 1f);
                m.EnableKeyword("CUTOUT");
                m.SetFloat("_Cutoff", 0.5f);
                m.SetFloat("_Cull", 0f);
            }
            // Checked in this order, so a name holding both "water" and "sky" is classed as water.
            string cls = Water.IsWaterMaterial(pm.name) ? "water" : pm.name.Contains("sky") ? "sky" : FoliageSnap.IsFoliage(pm.name) ? "card" : "surface";
            lookClass[m] = cls;
            baseColor[m] = c;
            if (pm.tex >= 0) shared[key] = m;
            return m;
        }

        static Vector3[] V3(float[] f)
        {
            // A trailing partial triple is dropped: 7 floats give 2 vectors.
            var v = new Vector3[f.Length / 3];
            for (int i = 0; i < v.Length; i++) v[i] = new Vector3(f[i * 3], f[i * 3 + 1], f[i * 3 + 2]);
            return v;
        }

        static Vector2[] V2(float[] f)
        {
            var v = new Vector2[f.Length / 2];
            for (int i = 0; i < v.Length; i++) v[i] = new Vector2(f[i * 2], f[i * 2 + 1]);
            return v;
        }

        static void Bounds(Vector3[] v, out Vector3 lo, out Vector3 hi)
        {
            lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue); hi = -lo;
            foreach (var p in v) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
        }

        /// <summary>One pack group: cuts, plaza splits, clutter, foliage and water, then its mesh.</summary>
        static void RenderGroup(int gi, Transform render)
        {
            var g = Pack.groups[gi];
            var pm = Pack.materials[g.mat];
            string mat = pm.name;
            Vector3[] v = V3(g.pos), nr = V3(g.nrm);
            Vector2[] u0 = V2(g.uv0), u1 = V2(g.uv1);
            var col = new Color32[g.vertexCount];
            // The colour array holds four bytes per vertex, sized by vertexCount rather than by
            // the position count.
            for (int i = 0; i < col.Length; i++) col[i] = new Color32(g.col[i * 4], g.col[i * 4 + 1], g.col[i * 4 + 2], g.col[i * 4 + 3]);
            int[] idx = g.idx;
            bool sky = g.group == "sky";
            if (sky)
            {
                float s = PelvitiaPlugin.SkyScale.Value;
                // With scale 2, a vertex at (10, 0, -170) becomes (20, SkyDomeDrop, -170): scaled
                // about SkyCentre, then lowered by the drop.
                for (int i = 0; i < v.Length; i++) v[i] = SkyCentre + (v[i] - SkyCentre) * s + Vector3.up * PelvitiaPlugin.SkyDomeDrop;
            }
            // Bounds are taken after the sky scaling, so every test below sees the final
            // positions.
            Bounds(v, out var lo, out var hi);
            if (!sky)
            {
                // CurMat names the material only for the duration of CutRender.
                Doors.CurMat = mat;
                Doors.CutRender(ref v, ref nr, ref u0, ref u1, ref col, ref idx, lo, hi);
                Doors.CurMat = null;
                var keep = new List<int>(idx.Length);
                // Whole triangles are kept or dropped; vertices stay, only the index list shrinks.
                for (int t = 0; t + 2 < idx.Length; t += 3)
                    if (!Recon.RenderCut(mat, v[idx[t]], v[idx[t + 1]], v[idx[t + 2]])) { keep.Add(idx[t]); keep.Add(idx[t + 1]); keep.Add(idx[t + 2]); }
                idx = keep.ToArray();
                bool foliage = FoliageSnap.IsFoliage(mat);
                // Only groups within 30 m of the plaza are split: foliage and "obj" props one way,
                // other alpha groups reduced to their part outside the plaza, the rest split.
                if (GroundPatch.GroupNearPlaza(lo, hi, 30f))
                {
                    if (foliage || mat.Contains("obj")) idx = PlazaCards.SplitProps(v, nr, u0, u1, col, idx, g.mat);
                    else if (pm.alpha) idx = PlazaCards.OutsidePlaza(v, idx);
                    else idx = PlazaCards.Split(v, nr, u0, u1, col, idx, g.mat);
                }
                // Water triangles go to Water with their material and are kept out of the ground
                // clutter.
                if (!Water.IsWaterMaterial(mat)) GroundPatch.CollectClutter(v, idx, foliage);
                else Water.Add(v, idx, packMats[g.mat]);
            }
            // A group with every triangle cut makes no object and adds nothing to the counts.
            if (idx.Length == 0) return;
            var go = new GameObject(g.group + "_" + gi) { layer = World };
            go.transform.SetParent(render, false);
            var mesh = new Mesh { name = go.name };
            // 16-bit indices reach only 65535, so larger meshes switch to 32-bit.
            if (v.Length > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.vertices = v; mesh.normals = nr; mesh.uv = u0; mesh.uv2 = u1; mesh.colors32 = col;
            mesh.triangles = idx;
            mesh.RecalculateBounds();
            // Registered with the final mesh and indices, after all cuts.
            if (!sky && FoliageSnap.IsFoliage(mat)) FoliageSnap.Register(mesh, v, idx, mat, g.group);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = packMats[g.mat];
            // The sky dome neither casts shadows nor takes a lightmap.
            mr.shadowCastingMode = sky ? ShadowCastingMode.Off : ShadowCastingMode.On;
            int lm = sky ? -1 : ShadowMap(pm.light);
            if (lm >= 0) mr.lightmapIndex = lm;
            Tris += idx.Length / 3;
            Draws++;
        }

        /// <summary>
        /// Look/StormShadowMaps: the lightmap made from a pack shadow-map texture (a material's
        /// light index), once per texture: decoded x2, luminance only, darkening by
        /// StormShadowStrength, alpha ShadowMapAlpha. -1 when off or without that texture.
        /// </summary>
        static int ShadowMap(int light)
        {
            // Returns -1 without caching, so turning shadow maps on later still builds them.
            if (light < 0 || !PelvitiaPlugin.UseShadowMaps.Value || PelvitiaPlugin.ShadowMapGain.Value <= 0f) return -1;
            if (shadowMapOf.TryGetValue(light, out int li)) return li;
            li = -1;
            var src = FindTex(Pack.textures[light]);
            if (src)
            {
                var px = src.GetPixels();
                float gain = PelvitiaPlugin.ShadowMapGain.Value, alpha = PelvitiaPlugin.ShadowMapAlpha.Value;
                for (int i = 0; i < px.Length; i++)
                {
                    // Luminance 0.3 gives l 0.6; with gain 0.5, d = 1 - 0.5 * 0.4 = 0.8. Any
                    // luminance of 0.5 or more gives l 1 and no darkening.
                    float l = Mathf.Min(1f, 2f * (0.299f * px[i].r + 0.587f * px[i].g + 0.114f * px[i].b));
                    float d = 1f - gain * (1f - l);
                    px[i] = new Color(d, d, d, alpha);
                }
                var t = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false) { name = "pelvitia_shadow_" + src.name };
                t.SetPixels(px);
                t.Apply(false, false);
                li = shadowMaps.Count;
                shadowMaps.Add(new LightmapData { lightmapColor = t });
                // The whole array is assigned again each time a slot is added.
                LightmapSettings.lightmaps = shadowMaps.ToArray();
            }
            // Stored even when the texture is missing, so that lookup happens once.
            shadowMapOf[light] = li;
            return li;
        }

        /// <summary>One hit hull: collision cuts, door openings and the ground patch, then its collider.</summary>
        static void HitHull(int hi, Transform collision)
        {
            var h = Pack.hits[hi];
            Vector3[] v = V3(h.pos);
            Bounds(v, out var lo, out var up);
            // The patch is collected from the whole hull before any triangle is cut.
            bool patch = GroundPatch.GroupMayPatch(lo, up);
            if (patch) GroundPatch.Collect(v, h.idx);
            var keep = new List<int>(h.idx.Length);
            for (int t = 0; t + 2 < h.idx.Length; t += 3)
            {
                Vector3 a = v[h.idx[t]], b = v[h.idx[t + 1]], c = v[h.idx[t + 2]];
                // Recon cuts come first; triangles whose centroid lies inside the ground patch are
                // then dropped, since the patch collider replaces them.
                if (Recon.CutTriangle(h.group, a, b, c)) continue;
                if (patch && GroundPatch.InPatch((a + b + c) / 3f)) continue;
                keep.Add(h.idx[t]); keep.Add(h.idx[t + 1]); keep.Add(h.idx[t + 2]);
            }
            int[] idx = keep.ToArray();
            // CutHit may replace both arrays, so the mesh uses what it returns.
            if (Doors.CutHit(ref v, ref idx)) PelvitiaPlugin.Log("DOORS collision cut hit_" + h.group);
            // A hull with nothing left makes no collider.
            if (idx.Length == 0) return;
            var go = new GameObject("hit_" + h.group + "_" + hi) { layer = World };
            go.transform.SetParent(collision, false);
            var mesh = new Mesh { name = go.name };
            if (v.Length > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.vertices = v;
            mesh.triangles = idx;
            mesh.RecalculateBounds();
            // Collision only: the hull gets no renderer.
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
            Colliders++;
        }
    }
}

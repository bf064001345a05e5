/*
 * Adds a custom stage to the game through BepInEx. It binds the configuration, builds the stage's
 * SceneDef, and connects hooks and events to the game's content, scene, spawn and director
 * systems. Awake runs once when the plugin loads and fills static fields that other classes read.
 * Its order matters: AssetDir comes before the SceneDef, and the SceneDef and buffs come before
 * the content pack provider collects them. A detour on scene changes sends requests for this
 * stage's name to a custom loader and falls back to the normal path on failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;

namespace DorroRa
{
    /// <summary>
    /// The prefab, recalculatestats and sound R2API modules are hard dependencies. The language
    /// module is only soft, which is why the LanguageAPI calls in Awake sit in their own try block.
    /// </summary>
    [BepInPlugin(Guid, "Pelvitia", Version)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.sound", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class PelvitiaPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the plugin ID and the content pack identifier returned by
        /// PelvitiaContent.
        /// </summary>
        public const string Guid = "henry.Pelvitia";
        public const string Version = "0.2.12";
        /// <summary>
        /// Stored as the SceneDef's cachedName and compared with the requested scene name in
        /// ChangeSceneHook. The SceneCatalog lookup logged in Awake also uses it.
        /// </summary>
        public const string SceneName = "pelvitia";

        /// <summary>
        /// Set at the start of Awake. Until then Log writes nothing.
        /// </summary>
        public static PelvitiaPlugin Instance;
        /// <summary>
        /// The Assets folder next to the plugin's assembly. MakeSceneDef reads the preview icon
        /// from it, so it must be set before Def is built.
        /// </summary>
        public static string AssetDir;
        /// <summary>
        /// Created once in Awake and shared by the content provider, the stage 5 registration, the
        /// music fallback and the upright hook.
        /// </summary>
        public static SceneDef Def;

        /// <summary>
        /// These are kept as ConfigEntry objects, so whoever reads .Value sees the current setting.
        /// The settings copied with .Value into other classes during Awake are read only once.
        /// </summary>
        public static ConfigEntry<float> SkyScale;
        public static ConfigEntry<float> SunIntensity;
        public static ConfigEntry<float> AmbientLevel;
        public static ConfigEntry<float> ShadowMapGain;
        public static ConfigEntry<float> ShadowMapAlpha;
        public static ConfigEntry<bool> UseShadowMaps;
        public static ConfigEntry<bool> BakeNav;
        public static ConfigEntry<bool> LunarTeleporter;
        public static ConfigEntry<bool> Stage5;
        public static ConfigEntry<bool> ChunkedBuild;
        public static ConfigEntry<bool> WriteTextureCache;
        public static ConfigEntry<int> InteractableCredits;
        public static ConfigEntry<string> InitialMonsterTarget;
        public static ConfigEntry<float> HuntRange;
        public static ConfigEntry<bool> HuntLog;
        public static ConfigEntry<bool> LocationCapture;
        public static ConfigEntry<KeyCode> LocationCaptureKey;
        public static ConfigEntry<string> CaptureFolder;
        public static ConfigEntry<float> InitialSpawnDistanceMultiplier;
        public static ConfigEntry<bool> PostProcess;
        public static ConfigEntry<float> PostProcessWeight;
        public static ConfigEntry<string> PackName;

        public static float SkyDomeDrop = -250f;

        /// <summary>
        /// Runs once at plugin load. Lines that fill another class's static field come before that
        /// class's Install or Create call, so the installed code starts with the configured values.
        /// </summary>
        void Awake()
        {
            // Assigned first so every Log call in the catch blocks below can write.
            Instance = this;
            PelvitiaTime.Mark("plugin_awake");
            // Info.Location is the path of the plugin assembly, so the assets live beside the DLL.
            AssetDir = Path.Combine(Path.GetDirectoryName(Info.Location), "Assets");

            // A single string that holds several pack file names separated by semicolons.
            PackName = Config.Bind("Stage", "Packs", "pelvitia_full.knp;pelvitia_arena.knp;pelvitia_training.knp",
                "Geometry pack files in the Assets folder (; separated).");
            SkyScale = Config.Bind("Look", "SkyScale", 0.6f, "Scale of the Storm sky dome and far mountains around the village centre (the original dome is 5.6 km wide).");
            SunIntensity = Config.Bind("Look", "SunIntensity", 1.25f, "Directional sun intensity.");
            AmbientLevel = Config.Bind("Look", "AmbientLevel", 0.7f, "Flat ambient light level.");
            UseShadowMaps = Config.Bind("Look", "StormShadowMaps", true, "Apply Storm's baked per-sector shadow maps as lightmaps.");
            ShadowMapGain = Config.Bind("Look", "StormShadowStrength", 0.6f, "How strongly Storm's baked shadow maps darken the village (0 = off, 1 = exactly as Storm). Phase 3: decoded x2, luminance only.");
            ShadowMapAlpha = Config.Bind("Look", "ShadowMapAlpha", 1f, "Alpha written into the lightmaps (matters only for RGBM decoding).");
            BakeNav = Config.Bind("Stage", "RebakeNodeGraphs", false, "Rebuild the ground/air node graphs at load instead of reading the cached pelvitia_*.nodes.json.");
            LunarTeleporter = Config.Bind("Stage", "PrimordialTeleporter", true, "Use the stage-5 Primordial (lunar) teleporter like Sky Meadow.");
            Stage5 = Config.Bind("Stage", "Stage5Candidate", true, "Add Pelvitia to the stage 5 pool (vanilla stage 5s stay).");
            ChunkedBuild = Config.Bind("Stage", "ChunkedBuild", true, "Pass 02: build the stage over several frames behind a loading screen with progress text (false = Pass 01 single-frame build).");
            WriteTextureCache = Config.Bind("Stage", "WriteTextureCache", false, "Development: write Assets/TexCache/*.ktc (pre-baked GPU textures) whenever a texture is built from its PNG.");
            InteractableCredits = Config.Bind("Loot05", "InteractableCredits", 600, "Scene director interactable credits for the randomized loot (the few guaranteed rewards come on top). Pass 05 measured: Sky Meadow 520, Helminth Roost 570; Pelvitia 600 because its rewards are spread over a much larger village.");
            LootNet.Enabled = Config.Bind("Loot05", "RegionPlacement", true, "Place randomized loot on the classified Pelvitia loot nodes with the region budget split (false = RoR2's plain random node placement).").Value;
            LootNet.WeightOverride = Config.Bind("Loot05", "RegionWeights", "", "Override the measured budget split, e.g. 'roof=0.3 street=0.35 plaza=0.15 uchiha=0.1 training=0.1' (empty = measured split from LootNodes.csv).").Value;
            LootNet.Spacing = Config.Bind("Loot05", "MinSpacing", 9f, "Minimum distance in metres between two randomized interactables.").Value;
            InitialMonsterTarget = Config.Bind("Director", "InitialMonsterTarget", "27.5,-360",
                "x,z where the stage-start monsters are placed around (RoR2 SceneDirector.monsterSpawnTargetOverride). Empty = around the teleporter (vanilla).");
            InitialSpawnDistanceMultiplier = Config.Bind("Director", "InitialSpawnDistanceMultiplier", 4f,
                "SceneDirector.spawnDistanceMultiplier for the stage-start monsters (Sky Meadow uses 6).");
            HuntRange = Config.Bind("Director", "HuntRange", 120f,
                "Monsters without a target within this distance of a player are given that player as target (dense streets block their line of sight). 0 = vanilla behaviour.");
            LocationCapture = Config.Bind("Dev", "LocationCapture", false,
                "Development: a key writes your position, view, grid cell, nearest location IDs and a screenshot to a Captures folder and copies a short line to the clipboard.");
            LocationCaptureKey = Config.Bind("Dev", "LocationCaptureKey", KeyCode.F8, "Key for the location capture (F8 is unused by RoR2 and the Naruto survivors).");
            CaptureFolder = Config.Bind("Dev", "CaptureFolder", "", "Folder for captures (empty = Captures next to the TestProfile folder).");
            HuntLog = Config.Bind("Director", "HuntLog", false, "Log every hunt assignment (development).");
            PostProcess = Config.Bind("Look", "PostProcessing", false, "RoR2 colour grading / fog volume (Sky Meadow profile).");
            PostProcessWeight = Config.Bind("Look", "PostProcessWeight", 1f, "Weight of that volume.");
            // Each of these binds with the target field's current value as its default, so the
            // static initializers in PelvitiaLook decide what a fresh config file contains.
            PelvitiaLook.PostProcessOn      = Config.Bind("Look03", "StagePostProcessing", true, "RoR2-style stage fog + gentle colour grade (Pass 03).").Value;
            PelvitiaLook.SkyboxOn           = Config.Bind("Look03", "SkyAtInfinity", true, "Draw Storm's sky as a skybox at infinity (meteors and sky effects are never hidden behind the sky dome).").Value;
            PelvitiaLook.TwoSided           = Config.Bind("Look03", "TwoSidedBuildings", true, "Draw the inside faces of Storm's building shells (walls are visible through windows).").Value;
            PelvitiaLook.Albedo             = Config.Bind("Look03", "SurfaceAlbedo", PelvitiaLook.Albedo, "Brightness multiplier for Storm's pre-lit village textures.").Value;
            PelvitiaLook.AlbedoCards        = Config.Bind("Look03", "CardAlbedo", PelvitiaLook.AlbedoCards, "Brightness multiplier for tree/bush cards.").Value;
            PelvitiaLook.ShadowBoost        = Config.Bind("Look03", "StormShadowDepth", PelvitiaLook.ShadowBoost, "Depth of Storm's baked shadows (1 = Pass 02).").Value;
            PelvitiaLook.SunIntensity       = Config.Bind("Look03", "SunIntensity", PelvitiaLook.SunIntensity, "Sun intensity (vanilla day stages use about 1).").Value;
            PelvitiaLook.Ambient            = Config.Bind("Look03", "AmbientLevel", PelvitiaLook.Ambient, "Flat ambient light level.").Value;

            // Built before the content pack provider is registered, because PelvitiaContent reads
            // Def when the game loads static content.
            Def = MakeSceneDef();

            EggNet.Enabled = Config.Bind("Discoveries", "Enabled", true, "The Hidden Leaf Discoveries: Ichiraku, the Hokage box, the Residence roof survey, the gate registry (and later eggs).").Value;
            EggBuffs.Threshold = Config.Bind("Discoveries", "SecondWindThreshold", 0.30f, "Ichiraku's Second Wind fires the first time health falls below this fraction.").Value;
            EggBuffs.BarrierFrac = Config.Bind("Discoveries", "SecondWindBarrier", 0.25f, "Second Wind barrier, as a fraction of full combined health.").Value;
            EggBuffs.RushSpeed = Config.Bind("Discoveries", "SecondWindSpeed", 0.30f, "Second Wind move speed bonus (0.3 = +30 %) for SecondWindSpeedTime seconds.").Value;
            EggBuffs.RushTime = Config.Bind("Discoveries", "SecondWindSpeedTime", 5f, "Seconds of the Second Wind speed bonus.").Value;
            EggBuffs.RecoveryRegenFrac = Config.Bind("Discoveries", "SecondWindRegen", 0.02f, "Second Wind out-of-combat regeneration per second, as a fraction of max health.").Value;
            EggBuffs.RecoveryTime = Config.Bind("Discoveries", "SecondWindRegenTime", 12f, "Seconds of the Second Wind regeneration.").Value;
            EggBuffs.InsightTime = Config.Bind("Discoveries", "InsightSeconds", 50f, "Hokage's Insight duration.").Value;
            EggBuffs.InsightRadius = Config.Bind("Discoveries06", "InsightRadius", 240f, "Hokage's Insight reveal radius in metres (carried with the player; Pass 05 used 60).").Value;
            EggVoice.MadaraDismiss = Config.Bind("Discoveries06", "MadaraShrineLine", true, "Madara's answer when Itachi's Sharingan fails on him at the Stone Tablet (Storm 4 story: \"Looks like you can dance a little, but it still won't work on me.\"). Off = silent.").Value;
            EggVoice.MadaraLine = Config.Bind("Discoveries06", "MadaraMonumentLine", true, "Madara's line on Hashirama's head (Storm 4 story, the founding of the village: \"This village has become precious to me, and I must protect it.\"). Off = the moment is silent.").Value;
            EggItachi.Enabled = Config.Bind("Discoveries", "NakaApparition", true, "Naka Shrine: what happens after the Stone Tablet is examined (shown only to the player who examined it). Off = the tablet is just a tablet.").Value;
            EggItachi.LingerSeconds = Config.Bind("Discoveries", "NakaLingerSeconds", 60f, "Naka Shrine: seconds of rare, harmless, player-local illusions after leaving the shrine (0 = none).").Value;
            EggItachi.SharinganBodies = Config.Bind("Discoveries", "SharinganBodies", EggItachi.SharinganBodies, "Body prefab names that read the Stone Tablet's second layer (comma separated).").Value;
            // Kept as an entry, not just a value, so the one-time update below can write back to
            // it.
            ConfigEntry<string> rin = Config.Bind("Discoveries", "RinneganBodies", EggItachi.RinneganBodies, "Body prefab names that read the Stone Tablet's third layer (comma separated).");
            ConfigEntry<int> listVersion = Config.Bind("Discoveries", "ListVersion", 0, "Internal: which new characters the lists above already got (do not change).");
            // One-time list update. With ListVersion at 0, PainBody is merged into whatever list
            // the user has and the version becomes 1. Setting .Value writes back to the config, so
            // on later launches this is skipped and a user who removes the name keeps it removed.
            if (listVersion.Value < 1)
            {
                rin.Value = EggItachi.Merged(rin.Value, "PainBody");
                listVersion.Value = 1;
            }
            // Read only after the update above, so the merged list is the one used.
            EggItachi.RinneganBodies = rin.Value;
            // Buff creation has to happen here, before content packs are collected, because
            // PelvitiaContent adds EggBuffs.All to its pack.
            try
            {
                // All three run inside one try. If Create throws, Install and LoadBank are skipped
                // too, and only a log line reports it.
                EggBuffs.Create();
                EggNet.Install();
                EggVoice.LoadBank();
            }
            catch (Exception e) { Log("EGGS install failed " + e); }

            // Registered only after Def and the buffs exist, because the provider reads both when
            // static content loads.
            ContentManager.collectContentPackProviders += add =>
                add(new PelvitiaContent());

            // Finds the instance method ChangeSceneImplementation(string) by reflection and
            // detours it to the static ChangeSceneHook. The Hook sits in a static field, so the
            // detour object stays referenced for the whole session.
            sceneHook = new Hook(
                typeof(NetworkManagerSystem).GetMethod("ChangeSceneImplementation", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public, null, new Type[] { typeof(string) }, null),
                typeof(PelvitiaPlugin).GetMethod("ChangeSceneHook", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic));

            // Runs once the scene catalog is built, when Def has its catalog index.
            SceneCatalog.availability.CallWhenAvailable(() =>
            {
                try { if (Stage5.Value) StageMechanics.RegisterStage5(Def); }
                catch (Exception e) { Log("STAGE5 failed " + e); }
                // If no music was set, the main and boss tracks are borrowed from golemplains. A
                // failed lookup leaves both unset.
                if (!Def.mainTrack)
                {
                    SceneDef src = SceneCatalog.FindSceneDef("golemplains");
                    if (src)
                    {
                        Def.mainTrack = src.mainTrack;
                        Def.bossTrack = src.bossTrack;
                    }
                }
                // Logs the assigned index and whether a lookup by SceneName returns this exact
                // SceneDef object.
                Log("SCENECATALOG pelvitia index=" + (int)Def.sceneDefIndex + " found=" + (SceneCatalog.FindSceneDef(SceneName) == Def));
            });

            try
            {
                // Registers the tokens that MakeSceneDef put on the SceneDef.
                LanguageAPI.Add("PELVITIA_NAME", "Pelvitia");
                LanguageAPI.Add("PELVITIA_SUBTITLE", "The Hidden Leaf Village");
                LanguageAPI.Add("PELVITIA_LORE", "The Hidden Leaf Village.");
            }
            catch (Exception e) { Log("LANGUAGE failed " + e.Message); }

            // Fires on every scene exit, not only when leaving this stage.
            SceneExitController.onBeginExit += _ => StageMechanics.DestroyPP();

            SceneDirector.onPreGeneratePlayerSpawnPointsServer += StageBuilder.OnPreGeneratePlayerSpawns;

            // Any interactable spawned into Pelvitia is stood upright.
            SpawnCard.onSpawnedServerGlobal += r =>
            {
                try
                {
                    // Passes only successful interactable spawns with a live instance, and only
                    // while the current stage's SceneDef is Def. Monsters and other stages are
                    // untouched.
                    if (!r.success || !r.spawnedInstance || r.spawnRequest == null ||
                        !(r.spawnRequest.spawnCard is InteractableSpawnCard)) return;
                    if (!Stage.instance || !Stage.instance.sceneDef || Stage.instance.sceneDef != Def) return;
                    Transform t = r.spawnedInstance.transform;
                    // The tilt is measured before the reset, so the log reports the original lean.
                    // For example, a rotation of (10, 45, 0) becomes (0, 45, 0), which keeps the
                    // yaw and logs about 10 degrees. The 1 degree threshold only decides logging;
                    // every matching spawn is levelled.
                    float tilt = Vector3.Angle(t.up, Vector3.up);
                    t.rotation = Quaternion.Euler(0f, t.eulerAngles.y, 0f);
                    if (tilt > 1f) Log("UPRIGHT " + r.spawnRequest.spawnCard.name + " at " + t.position.ToString("F0") + " was tilted " + tilt.ToString("0.0") + " deg");
                }
                catch (Exception e) { Log("UPRIGHT failed " + e.Message); }
            };

            // Runs after the game has loaded its content, so the preloads can find the game's
            // assets.
            RoR2Application.onLoad += () =>
            {
                PelvitiaTime.Mark("ror2_content_loaded");
                try { StageMechanics.Preload(); Loot.Preload(); PelvitiaLook.Preload(); }
                catch (Exception e) { Log("PRELOAD failed " + e); }
                try
                {
                    // Asynchronous load, so EggBuffs.HealEffect stays unset until Completed fires.
                    AsyncOperationHandle<GameObject> h = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Medkit/MedkitHealEffect.prefab");
                    h.Completed += done => EggBuffs.HealEffect = done.Result;
                }
                catch (Exception e) { Log("EGG heal effect " + e.Message); }
            };
            // Called outside a try, unlike its neighbours, so an exception here leaves Awake and
            // the setup below does not run.
            Loot.Install();

            try { LootNet.Install(); } catch (Exception e) { Log("LOOTNET install failed " + e.Message); }

            // Enabled is assigned before Install on each of these lines, so each installer sees
            // the configured flag.
            SpawnSpread.Enabled = Config.Bind("Director", "SpreadMonsters", true, "Stage-start monsters are spread over the village districts and none appear on the arrival road outside the Main Gate (host only). false = 0.2.7 placement.").Value;
            try { SpawnSpread.Install(); } catch (Exception e) { Log("SPREAD install failed " + e.Message); }
            try { PelvitiaFallGuard.Install(); } catch (Exception e) { Log("PAD fall-guard hook failed " + e.Message); }
            PickupGuard.Enabled = Config.Bind("Stage", "KeepItemsOutOfBuildings", true, "Items that land inside a closed building, under a floor or below the village are moved to the nearest open ground (host only).").Value;
            try { PickupGuard.Install(); } catch (Exception e) { Log("PICKUPGUARD install failed " + e.Message); }
            FirstStage5.Enabled = Config.Bind("Stage", "FirstStage5IsPelvitia", true, "The first Stage 5 after installing shows Pelvitia once (flag file henry.Pelvitia.firstrun.flag in this config folder; delete it to see it again).").Value;
            try { FirstStage5.Install(); } catch (Exception e) { Log("FIRSTRUN install failed " + e.Message); }
            // A current of 0 m/s turns the current flag off in the next line. Any positive speed
            // turns it on.
            Water.CurrentMps = Config.Bind("Look04", "RiverCurrent", 0.7f, "Speed of the river current in metres per second (0 = still water, Pass 03).").Value;
            Water.Current = Water.CurrentMps > 0f;
            WaterRipples.Enabled = Config.Bind("Look04", "RiverRipples", true, "Occasional small air-bubble ripples on the rivers.").Value;
            StageBuilder.ShareMaterials = Config.Bind("Perf04", "ShareMaterials", true, "Storm sectors that use the same texture share one material (fewer render state changes; identical look).").Value;
            RockFill.Enabled = Config.Bind("Look04", "RockBackFill", true, "Close the gaps behind and between the Hokage heads with Storm rock (Pass 04).").Value;
            FoliageSnap.Enabled = Config.Bind("Look04", "GroundFoliage", true, "Move floating tree / bush cards down onto the ground at load (Pass 04).").Value;

            // Timing marks for a run start, a stage start and a player body start. They only
            // record and change no game state.
            Run.onRunStartGlobal += r => PelvitiaTime.Mark("run_start", "scene=" + SceneManager.GetActiveScene().name);
            Stage.onStageStartGlobal += st => PelvitiaTime.Mark("stage_start", "stage=" + (st && st.sceneDef ? st.sceneDef.cachedName : "?"));
            RoR2.CharacterBody.onBodyStartGlobal += b => { if (b && b.isPlayerControlled) PelvitiaTime.Mark("player_body_start", "body=" + b.name + " scene=" + SceneManager.GetActiveScene().name); };
            // Local post-process volumes are purged on every change of active scene, not only when
            // leaving Pelvitia.
            SceneManager.activeSceneChanged += (a, b) => { PelvitiaTime.Mark("scene_active", "scene=" + b.name); PelvitiaLook.PurgeLocalVolumes("scene " + b.name); };
            Log("AWAKE " + Version + " assets=" + AssetDir);
        }

        /// <summary>
        /// Every message is prefixed with PELVITIA. Before Instance is set, messages are dropped
        /// silently.
        /// </summary>
        public static void Log(string s) { if (Instance) Instance.Logger.LogInfo("PELVITIA " + s); }

        // ---------------------------------------------------------------- scene

        static Hook sceneHook;

        /// <summary>
        /// Detour body. orig is the original method. Any name other than SceneName goes straight to
        /// it. For the stage's name, PelvitiaSceneLoad.Begin's result is returned in place of the
        /// original's. If Begin throws, the error is logged and the original is called with the
        /// same name.
        /// </summary>
        static object ChangeSceneHook(Func<NetworkManagerSystem, string, object> orig, NetworkManagerSystem self, string name)
        {
            PelvitiaTime.Mark("change_scene_begin", "scene=" + name);
            // Exact, case-sensitive comparison with SceneName.
            if (name != SceneName) return orig(self, name);
            try
            {
                object r = PelvitiaSceneLoad.Begin();
                PelvitiaTime.Mark("change_scene_pelvitia_returned");
                return r;
            }
            catch (Exception e) { UnityEngine.Debug.LogError("PELVITIA scene load failed: " + e); return orig(self, name); }
        }

        /// <summary>
        /// Builds the SceneDef in code. It is called from Awake after AssetDir is set and before
        /// the content provider is registered.
        /// </summary>
        static SceneDef MakeSceneDef()
        {
            SceneDef d = ScriptableObject.CreateInstance<SceneDef>();
            d.name = "sdPelvitia";
            d.cachedName = SceneName;
            d.sceneType = SceneType.Stage;
            d.isOfflineScene = false;
            // Stage order 5 matches the stage 5 candidacy set up in Awake.
            d.stageOrder = 5;
            d.nameToken = "PELVITIA_NAME";
            d.subtitleToken = "PELVITIA_SUBTITLE";
            d.loreToken = "PELVITIA_LORE";
            // Kept out of the logbook, yet still eligible for random stage selection.
            d.shouldIncludeInLogbook = false;
            d.validForRandomSelection = true;
            d.environmentColor = new UnityEngine.Color(0.55f, 0.75f, 0.45f);
            // Fallback preview: a 4 by 4 texture filled with the environment colour. It is used
            // when the icon file is absent or cannot be decoded.
            Texture2D preview = new Texture2D(4, 4);
            Color[] prCols = new Color[16];
            for (int i = 0; i < 16; i++) prCols[i] = d.environmentColor;
            preview.SetPixels(prCols);
            preview.Apply();
            try
            {
                string iconPath = Path.Combine(Path.Combine(AssetDir, "Icon"), "pelvitia_icon.png");
                if (File.Exists(iconPath))
                {
                    // The 2 by 2 size is a placeholder, since LoadImage resizes the texture to the
                    // decoded image. The true flag requests mipmaps.
                    Texture2D icon = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "pelvitia_preview" };
                    // When LoadImage returns false, preview keeps the solid-colour fallback.
                    if (ImageConversion.LoadImage(icon, File.ReadAllBytes(iconPath)))
                    {
                        icon.wrapMode = TextureWrapMode.Clamp;
                        preview = icon;
                    }
                }
                else UnityEngine.Debug.LogWarning("PELVITIA preview icon missing " + iconPath);
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("PELVITIA preview icon failed " + e.Message); }
            d.previewTexture = preview;
            d.portalSelectionMessageString = "PELVITIA_NAME";
            // Blocks until the stage 1 scene collection is loaded and uses it as this stage's
            // destinations, so the next stage comes from that group. If the load throws,
            // destinationsGroup is left unset and only a warning is logged.
            try { d.destinationsGroup = Addressables.LoadAssetAsync<SceneCollection>("RoR2/Base/SceneGroups/sgStage1.asset").WaitForCompletion(); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("PELVITIA sgStage1 load failed " + e.Message); }
            return d;
        }
    }

    /// <summary>
    /// Content pack provider registered in Awake. It hands the game the SceneDef and the buff
    /// definitions from EggBuffs.All.
    /// </summary>
    internal sealed class PelvitiaContent : IContentPackProvider
    {
        private readonly ContentPack pack = new ContentPack();
        public string identifier { get { return PelvitiaPlugin.Guid; } }

        /// <summary>
        /// Reads PelvitiaPlugin.Def and EggBuffs.All at the moment static content loads. This is
        /// why Awake builds both before registering the provider. It reports full progress at once.
        /// </summary>
        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            pack.sceneDefs.Add(new SceneDef[] { PelvitiaPlugin.Def });
            pack.buffDefs.Add(EggBuffs.All.ToArray());
            args.ReportProgress(1f);
            yield break;
        }

        /// <summary>
        /// Copies the pack filled during static loading into the output the game supplies.
        /// </summary>
        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentPack.Copy(pack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        /// <summary>
        /// No finalization work is needed, so it only reports completion.
        /// </summary>
        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }
}

// Stand-in for the game's own content (vanilla scene defs and groups, stage pools, a few spawn cards and prefabs, plain stage scenes) as plain data — not the game's assets.
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2.ContentManagement;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static partial class VanillaContent
    {
        public const string SgStage1 = "RoR2/Base/SceneGroups/sgStage1.asset";
        public const string IscTeleporter = "RoR2/Base/Teleporters/iscTeleporter.asset";
        public const string IscLunarTeleporter = "RoR2/Base/Teleporters/iscLunarTeleporter.asset";
        public const string IscChest1 = "RoR2/Base/Chest1/iscChest1.asset";
        public const string IscChest2 = "RoR2/Base/Chest2/iscChest2.asset";
        public const string IscBarrel1 = "RoR2/Base/Barrel1/iscBarrel1.asset";
        public const string IscShrineChance = "RoR2/Base/ShrineChance/iscShrineChance.asset";
        public const string IscEquipmentBarrel = "RoR2/Base/EquipmentBarrel/iscEquipmentBarrel.asset";
        public const string CscBeetle = "RoR2/Base/Beetle/cscBeetle.asset";
        public const string CscLemurian = "RoR2/Base/Lemurian/cscLemurian.asset";
        public const string CscGolem = "RoR2/Base/Golem/cscGolem.asset";
        public const string CscLesserWisp = "RoR2/Base/Wisp/cscLesserWisp.asset";

        // (scene name, stage order, name token, pool folder/name part)
        static readonly (string name, int stage, string token, string pool)[] Stages =
        {
            ("golemplains", 1, "MAP_GOLEMPLAINS_TITLE", "GolemPlains"), ("blackbeach", 1, "MAP_BLACKBEACH_TITLE", "BlackBeach"),
            ("goolake", 2, "MAP_GOOLAKE_TITLE", "GooLake"), ("foggyswamp", 2, "MAP_FOGGYSWAMP_TITLE", "FoggySwamp"),
            ("frozenwall", 3, "MAP_FROZENWALL_TITLE", "FrozenWall"), ("wispgraveyard", 3, "MAP_WISPGRAVEYARD_TITLE", "WispGraveyard"),
            ("dampcavesimple", 4, "MAP_DAMPCAVE_TITLE", "DampCave"), ("shipgraveyard", 4, "MAP_SHIPGRAVEYARD_TITLE", "ShipGraveyard"),
            ("skymeadow", 5, "MAP_SKYMEADOW_TITLE", "SkyMeadow"), ("helminthroost", 5, "MAP_HELMINTHROOST_TITLE", "HelminthRoost"),
        };

        private static readonly Dictionary<string, UnityEngine.Object> assets = new Dictionary<string, UnityEngine.Object>();
        private static readonly List<SceneDef> sceneDefs = new List<SceneDef>();
        private static readonly List<MusicTrackDef> musicTracks = new List<MusicTrackDef>();
        private static readonly List<GameObject> bodyPrefabs = new List<GameObject>();
        private static readonly List<GameObject> masterPrefabs = new List<GameObject>();
        private static bool made;

        public static UnityEngine.Object Find(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            Ensure();
            return assets.TryGetValue(key, out var o) ? o : null;
        }

        public static T Get<T>(string key) where T : UnityEngine.Object => Find(key) as T;

        // Answers Addressables for the game's own keys (registered when the stand-in assembly loads).
        internal static void RegisterWithAddressables()
        {
            UnityEngine.AddressableAssets.Addressables.Resolvers.Add((key, type) =>
            {
                var o = Find(key);
                return o && type.IsInstanceOfType(o) ? o : null;
            });
        }

        static T So<T>(string key, string name) where T : ScriptableObject
        {
            var so = ScriptableObject.CreateInstance<T>();
            so.name = name;
            if (key != null) assets[key] = so;
            return so;
        }

        static GameObject Template(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<NetworkIdentity>();
            return go;
        }

        public static void Ensure()
        {
            if (made) return;
            made = true;

            // music
            var mainPlains = So<MusicTrackDef>("RoR2/Base/Common/MusicTrackDefs/muSong13.asset", "muSong13");
            var boss = So<MusicTrackDef>("RoR2/Base/Common/MusicTrackDefs/muSong05.asset", "muSong05");
            var mainMeadow = So<MusicTrackDef>("RoR2/Base/Common/MusicTrackDefs/muSong16.asset", "muSong16");
            var mainOther = So<MusicTrackDef>("RoR2/Base/Common/MusicTrackDefs/muSong14.asset", "muSong14");
            foreach (var m in new[] { mainPlains, boss, mainMeadow, mainOther }) { m.cachedName = m.name; musicTracks.Add(m); }

            // scene groups (unlooped and looped) for stages 1..5
            var sg = new SceneCollection[6];
            var loopSg = new SceneCollection[6];
            for (int i = 1; i <= 5; i++)
            {
                sg[i] = So<SceneCollection>("RoR2/Base/SceneGroups/sgStage" + i + ".asset", "sgStage" + i);
                loopSg[i] = So<SceneCollection>("RoR2/Base/SceneGroups/loopSgStage" + i + ".asset", "loopSgStage" + i);
            }

            // spawn cards and their prefabs
            var tp = MakeTeleporter(IscTeleporter, "iscTeleporter", "Teleporter1");
            MakeTeleporter(IscLunarTeleporter, "iscLunarTeleporter", "LunarTeleporter Variant");
            var chest1 = MakeChest(IscChest1, "iscChest1", "Chest1", "CHEST1_NAME", "CHEST1_CONTEXT", 25, 15, HullClassification.Human, 1);
            var chest2 = MakeChest(IscChest2, "iscChest2", "Chest2", "CHEST2_NAME", "CHEST2_CONTEXT", 50, 30, HullClassification.Golem, 2);
            var shrine = MakeChest(IscShrineChance, "iscShrineChance", "ShrineChance", "SHRINE_CHANCE_NAME", "SHRINE_CHANCE_CONTEXT", 17, 20, HullClassification.Golem, 1);
            shrine.forbiddenFlags = NodeFlags.NoShrineSpawn;
            shrine.prefab.GetComponent<PurchaseInteraction>().isShrine = true;
            var eqBarrel = MakeChest(IscEquipmentBarrel, "iscEquipmentBarrel", "EquipmentBarrel", "EQUIPMENTBARREL_NAME", "EQUIPMENTBARREL_CONTEXT", 25, 8, HullClassification.Human, 2);
            var barrel = MakeBarrel();
            var beetle = MakeMonster(CscBeetle, "cscBeetle", "BeetleMaster", new BodyCatalog.BodyData("BeetleBody", "BEETLE_BODY_NAME", 80f), 10, MapNodeGroup.GraphType.Ground);
            var lemurian = MakeMonster(CscLemurian, "cscLemurian", "LemurianMaster", new BodyCatalog.BodyData("LemurianBody", "LEMURIAN_BODY_NAME", 80f, 0.6f, 2f), 11, MapNodeGroup.GraphType.Ground);
            var golem = MakeMonster(CscGolem, "cscGolem", "GolemMaster", new BodyCatalog.BodyData("GolemBody", "GOLEM_BODY_NAME", 480f, 1f, 4f, true, 6f), 40, MapNodeGroup.GraphType.Ground);
            var wisp = MakeMonster(CscLesserWisp, "cscLesserWisp", "WispMaster", new BodyCatalog.BodyData("WispBody", "WISP_BODY_NAME", 35f, 0.5f, 1f), 10, MapNodeGroup.GraphType.Air);

            // the card selections every vanilla stage here draws from
            var dccsI = So<DirectorCardCategorySelection>("RoR2/Base/Common/dccsDefaultInteractables.asset", "dccsDefaultInteractables");
            int chests = dccsI.AddCategory("Chests", 45f);
            dccsI.AddCard(chests, new DirectorCard { spawnCard = chest1, selectionWeight = 24 });
            dccsI.AddCard(chests, new DirectorCard { spawnCard = chest2, selectionWeight = 4 });
            dccsI.AddCard(chests, new DirectorCard { spawnCard = eqBarrel, selectionWeight = 2 });
            int barrels = dccsI.AddCategory("Barrels", 10f);
            dccsI.AddCard(barrels, new DirectorCard { spawnCard = barrel, selectionWeight = 10 });
            int shrines = dccsI.AddCategory("Shrines", 10f);
            dccsI.AddCard(shrines, new DirectorCard { spawnCard = shrine, selectionWeight = 4 });

            var dccsM = So<DirectorCardCategorySelection>("RoR2/Base/Common/dccsDefaultMonsters.asset", "dccsDefaultMonsters");
            int basic = dccsM.AddCategory("Basic Monsters", 4f);
            dccsM.AddCard(basic, new DirectorCard { spawnCard = beetle, selectionWeight = 1 });
            dccsM.AddCard(basic, new DirectorCard { spawnCard = lemurian, selectionWeight = 1 });
            dccsM.AddCard(basic, new DirectorCard { spawnCard = wisp, selectionWeight = 1 });
            int mini = dccsM.AddCategory("Minibosses", 1f);
            dccsM.AddCard(mini, new DirectorCard { spawnCard = golem, selectionWeight = 1, spawnDistance = DirectorCore.MonsterSpawnDistance.Far });

            // scene defs with their pools
            foreach (var s in Stages)
            {
                // Only two scenes are made for each stage order 1 to 5, so the groups hold fewer
                // stages than the game's own; its stage 4 group, for one, also has rootjungle.
                var d = So<SceneDef>("RoR2/Base/" + s.name + "/" + s.name + ".asset", s.name);
                d.cachedName = s.name;
                d.sceneType = SceneType.Stage;
                d.stageOrder = s.stage;
                d.nameToken = s.token;
                d.subtitleToken = s.token.Replace("_TITLE", "_SUBTITLE");
                d.loreToken = s.token.Replace("_TITLE", "_LORE");
                d.portalSelectionMessageString = s.token;
                d.environmentColor = new Color(0.5f, 0.6f, 0.5f);
                d.validForRandomSelection = true;
                d.shouldIncludeInLogbook = true;
                int next = s.stage % 5 + 1;
                d.destinationsGroup = sg[next];
                d.loopedDestinationsGroup = loopSg[next];
                d.mainTrack = s.name == "golemplains" ? mainPlains : s.stage == 5 ? mainMeadow : mainOther;
                d.bossTrack = boss;
                sceneDefs.Add(d);
                Append(sg[s.stage], d);
                Append(loopSg[s.stage], d);

                foreach (var kind in new[] { "Monsters", "Interactables" })
                {
                    // Each stage's pool wraps the same two shared selections, dccsDefaultMonsters
                    // or dccsDefaultInteractables. In the game, each stage has its own monster and
                    // interactable cards.
                    var pool = So<DccsPool>("RoR2/Base/" + s.name + "/dp" + s.pool + kind + ".asset", "dp" + s.pool + kind);
                    pool.poolCategories = new[]
                    {
                        new DccsPool.Category
                        {
                            name = "Standard", categoryWeight = 1f,
                            alwaysIncluded = new[] { new DccsPool.PoolEntry { dccs = kind == "Monsters" ? dccsM : dccsI, weight = 1f } },
                        },
                    };
                }
            }
            // a few menu scenes so the catalog knows them
            foreach (var m in new[] { ("title", SceneType.Menu), ("lobby", SceneType.Menu), ("bazaar", SceneType.Intermission) })
            {
                var d = So<SceneDef>("RoR2/Base/" + m.Item1 + "/" + m.Item1 + ".asset", m.Item1);
                d.cachedName = m.Item1;
                d.sceneType = m.Item2;
                d.validForRandomSelection = false;
                d.shouldIncludeInLogbook = false;
                sceneDefs.Add(d);
            }
        }

        static void Append(SceneCollection c, SceneDef d)
        {
            var l = new List<SceneCollection.SceneEntry>(c.sceneEntries) { new SceneCollection.SceneEntry { sceneDef = d, weight = 1f } };
            c.SetSceneEntries(l);
        }

        static InteractableSpawnCard MakeTeleporter(string key, string cardName, string prefabName)
        {
            var go = Template(prefabName);
            go.layer = LayerIndex.interactable.intVal;
            var box = go.AddComponent<BoxCollider>();
            box.size = new Vector3(8f, 1f, 8f);
            box.center = new Vector3(0f, 0.5f, 0f);
            go.AddComponent<TeleporterInteraction>();
            go.AddComponent<SceneExitController>().useRunNextStageScene = true;
            var card = So<InteractableSpawnCard>(key, cardName);
            card.prefab = go;
            card.hullSize = HullClassification.Human;
            card.nodeGraphType = MapNodeGroup.GraphType.Ground;
            card.requiredFlags = NodeFlags.TeleporterOK;
            card.occupyPosition = true;
            card.orientToFloor = true;
            card.slightlyRandomizeOrientation = false;
            return card;
        }

        static InteractableSpawnCard MakeChest(string key, string cardName, string prefabName, string nameToken, string contextToken, int cost, int credits, HullClassification hull, int tier)
        {
            var go = Template(prefabName);
            go.layer = LayerIndex.interactable.intVal;
            var box = go.AddComponent<BoxCollider>();
            box.size = hull == HullClassification.Human ? new Vector3(1.5f, 1f, 1f) : new Vector3(2.5f, 1.6f, 1.8f);
            box.center = new Vector3(0f, box.size.y * 0.5f, 0f);
            var pi = go.AddComponent<PurchaseInteraction>();
            pi.displayNameToken = nameToken;
            pi.contextToken = contextToken;
            pi.cost = cost;
            go.AddComponent<ChestBehavior>().dropTier = tier;
            var card = So<InteractableSpawnCard>(key, cardName);
            card.prefab = go;
            card.hullSize = hull;
            card.nodeGraphType = MapNodeGroup.GraphType.Ground;
            card.forbiddenFlags = NodeFlags.NoChestSpawn;
            card.directorCreditCost = credits;
            card.occupyPosition = true;
            return card;
        }

        static InteractableSpawnCard MakeBarrel()
        {
            var go = Template("Barrel1");
            go.layer = LayerIndex.interactable.intVal;
            var box = go.AddComponent<BoxCollider>();
            box.size = new Vector3(1f, 1.2f, 1f);
            box.center = new Vector3(0f, 0.6f, 0f);
            var b = go.AddComponent<BarrelInteraction>();
            b.goldReward = 8;
            b.expReward = 4;
            var card = So<InteractableSpawnCard>(IscBarrel1, "iscBarrel1");
            card.prefab = go;
            card.hullSize = HullClassification.Human;
            card.nodeGraphType = MapNodeGroup.GraphType.Ground;
            card.forbiddenFlags = NodeFlags.NoChestSpawn;
            card.directorCreditCost = 1;
            card.occupyPosition = true;
            return card;
        }

        static CharacterSpawnCard MakeMonster(string key, string cardName, string masterName, BodyCatalog.BodyData bodyData, int credits, MapNodeGroup.GraphType graph)
        {
            var bodyPrefab = BodyCatalog.Build(bodyData);
            var bodyComponent = bodyPrefab.GetComponent<CharacterBody>();
            if (bodyComponent && graph == MapNodeGroup.GraphType.Air)
            {
                bodyComponent.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
                var motor = bodyPrefab.GetComponent<CharacterMotor>();
                if (motor) { motor.isFlying = true; motor.useGravity = false; }
            }
            bodyPrefabs.Add(bodyPrefab);
            var go = Template(masterName);
            go.AddComponent<CharacterMaster>().bodyPrefab = bodyPrefab;
            go.AddComponent<CharacterAI.BaseAI>();
            masterPrefabs.Add(go);
            var card = So<CharacterSpawnCard>(key, cardName);
            card.prefab = go;
            card.bodyName = bodyData.name;
            card.hullSize = bodyData.big ? HullClassification.Golem : HullClassification.Human;
            card.nodeGraphType = graph;
            card.forbiddenFlags = NodeFlags.NoCharacterSpawn;
            card.directorCreditCost = credits;
            card.occupyPosition = false;
            return card;
        }

        // The game's content pack: the vanilla scene defs and music.
        public sealed class Provider : IContentPackProvider
        {
            public string identifier => "RoR2.BaseContent";
            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) { Ensure(); args.ReportProgress(1f); yield break; }
            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
            {
                args.output.sceneDefs.Add(sceneDefs.ToArray());
                args.output.musicTrackDefs.Add(musicTracks.ToArray());
                args.output.bodyPrefabs.Add(bodyPrefabs.ToArray());
                args.output.masterPrefabs.Add(masterPrefabs.ToArray());
                args.ReportProgress(1f);
                yield break;
            }
            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1f); yield break; }
        }

        // Plain content for a vanilla stage scene: a flat ground, baked node graphs, stage info with the
        // scene's pools, the directors and a global event manager. Other scene names stay empty.
        public static void BuildPlainStage(string sceneName)
        {
            Ensure();
            var def = sceneDefs.Find(d => d.cachedName == sceneName);
            if (!def || def.sceneType != SceneType.Stage) return;
            string pool = null;
            foreach (var s in Stages) if (s.name == sceneName) pool = s.pool;

            var ground = new GameObject("Ground");
            ground.layer = LayerIndex.world.intVal;
            var box = ground.AddComponent<BoxCollider>();
            box.size = new Vector3(240f, 1f, 240f);
            box.center = new Vector3(0f, -0.5f, 0f);

            var siGo = new GameObject("SceneInfo");
            siGo.SetActive(false);
            var si = siGo.AddComponent<SceneInfo>();
            si.groundNodesAsset = BakeGrid(siGo.transform, MapNodeGroup.GraphType.Ground, 10f, 0.1f, 100f);
            si.airNodesAsset = BakeGrid(siGo.transform, MapNodeGroup.GraphType.Air, 25f, 15f, 100f);
            var csi = siGo.AddComponent<ClassicStageInfo>();
            csi.sceneDirectorInteractibleCredits = 220;
            csi.sceneDirectorMonsterCredits = 100;
            csi.interactableDccsPool = Get<DccsPool>("RoR2/Base/" + sceneName + "/dp" + pool + "Interactables.asset");
            csi.monsterDccsPool = Get<DccsPool>("RoR2/Base/" + sceneName + "/dp" + pool + "Monsters.asset");
            siGo.SetActive(true);

            var gem = new GameObject("GlobalEventManager");
            gem.AddComponent<NetworkIdentity>();
            gem.AddComponent<GlobalEventManager>();

            var dir = new GameObject("Director");
            dir.AddComponent<DirectorCore>();
            var sd = dir.AddComponent<SceneDirector>();
            sd.teleporterSpawnCard = Get<InteractableSpawnCard>(def.stageOrder == 5 ? IscLunarTeleporter : IscTeleporter);
            sd.expRewardCoefficient = 0.0667f;
            sd.eliteBias = 2f;
        }

        static NodeGraph BakeGrid(Transform parent, MapNodeGroup.GraphType type, float step, float height, float half)
        {
            var go = new GameObject("MapNodes_" + type);
            go.transform.SetParent(parent, false);
            var group = go.AddComponent<MapNodeGroup>();
            group.graphType = type;
            var graph = ScriptableObject.CreateInstance<NodeGraph>();
            graph.name = "nodes_" + type;
            group.nodeGraph = graph;
            for (float x = -half; x <= half + 0.01f; x += step)
                for (float z = -half; z <= half + 0.01f; z += step)
                    group.AddNode(new Vector3(x, height, z));
            if (type == MapNodeGroup.GraphType.Ground)
            {
                group.UpdateNoCeilingMasks();
                group.UpdateTeleporterMasks();
            }
            group.Bake(graph);
            return graph;
        }
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace RoR2
{
    internal static class VanillaContentModuleInit
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init() => VanillaContent.RegisterWithAddressables();
    }
}

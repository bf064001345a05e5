// Stand-in for RoR2's Run (seeded RNGs, stage count, next-stage pick, difficulty) and Stage (stage start, player spawn) — not the game's code.
using System;
using System.Reflection;
using RoR2.Navigation;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;
        public static event Action<Run, SceneDef> onStageAdvancedGlobal;

        public ulong seed;
        public int stageClearCount;
        public SceneDef nextStageScene;
        public SceneCollection startingSceneGroup;
        public float difficultyScale = 2f;
        public bool isRunStopwatchPaused;

        public Xoroshiro128Plus runRNG;
        public Xoroshiro128Plus nextStageRng;
        public Xoroshiro128Plus stageRngGenerator;
        public Xoroshiro128Plus stageRng;
        public Xoroshiro128Plus bossRewardRng;
        public Xoroshiro128Plus treasureRng;
        public Xoroshiro128Plus spawnRng;

        // The survivor body the local player gets at each stage start (the host's `body NAME`).
        public string playerBodyName = "CommandoBody";

        private float stopwatch;

        public int participatingPlayerCount => Math.Max(1, PlayerCharacterMasterController.instances.Count);

        public float time => stopwatch;

        // Grows with run time and with each cleared stage, the game's usual shape.
        public float difficultyCoefficient
        {
            get
            {
                float minutes = stopwatch / 60f;
                float playerFactor = 1f + 0.3f * (participatingPlayerCount - 1);
                float timeFactor = 0.0506f * difficultyScale * (float)Math.Pow(participatingPlayerCount, 0.2f);
                float stageFactor = (float)Math.Pow(1.15f, stageClearCount);
                return (playerFactor + timeFactor * minutes) * stageFactor;
            }
        }

        public int GetDifficultyScaledCost(int baseCost) => GetDifficultyScaledCost(baseCost, difficultyCoefficient);
        public int GetDifficultyScaledCost(int baseCost, float difficultyCoefficient) => (int)(baseCost * Math.Pow(difficultyCoefficient, 1.25));

        // Host entry: a run with one local player begins (any older run ends).
        public static Run Begin(ulong seed)
        {
            if (instance) UnityEngine.Object.DestroyImmediate(instance.gameObject);
            var go = new GameObject("Run");
            UnityEngine.Object.DontDestroyOnLoad(go);
            var run = go.AddComponent<Run>();
            run.seed = seed;
            run.startingSceneGroup = VanillaContent.Get<SceneCollection>(VanillaContent.SgStage1);
            run.GenerateRNG();
            instance = run;
            onRunStartGlobal?.Invoke(run);
            run.PickNextStageSceneFromCurrentSceneDestinations();
            return run;
        }

        void OnEnable() { if (!instance) instance = this; }
        void OnDestroy()
        {
            if (instance == this) { instance = null; onRunDestroyGlobal?.Invoke(this); }
        }

        void FixedUpdate() { if (!isRunStopwatchPaused) stopwatch += Time.fixedDeltaTime; }

        private void GenerateRNG()
        {
            runRNG = new Xoroshiro128Plus(seed);
            nextStageRng = new Xoroshiro128Plus(runRNG.nextUlong);
            stageRngGenerator = new Xoroshiro128Plus(runRNG.nextUlong);
            GenerateStageRNG();
        }

        public void GenerateStageRNG()
        {
            stageRng = new Xoroshiro128Plus(stageRngGenerator.nextUlong);
            bossRewardRng = new Xoroshiro128Plus(stageRng.nextUlong);
            treasureRng = new Xoroshiro128Plus(stageRng.nextUlong);
            spawnRng = new Xoroshiro128Plus(stageRng.nextUlong);
        }

        static readonly MethodInfo pickMethod = typeof(Run).GetMethod(nameof(PickNextStageScene), new[] { typeof(WeightedSelection<SceneDef>) });

        // Picks the next stage from the weighted choices with the run's next-stage rng (detourable by reflection).
        public void PickNextStageScene(WeightedSelection<SceneDef> choices) =>
            MonoMod.RuntimeDetour.Hook.Call(pickMethod, (Action<Run, WeightedSelection<SceneDef>>)((r, c) => r.PickNextStageScenePlain(c)), this, choices);

        private void PickNextStageScenePlain(WeightedSelection<SceneDef> choices)
        {
            if (choices == null || choices.Count == 0) return;
            nextStageScene = choices.Evaluate(nextStageRng.nextNormalizedFloat);
        }

        // The current stage's destinations (looped ones after the first loop); the starting group when no stage is current.
        public void PickNextStageSceneFromCurrentSceneDestinations()
        {
            var sel = new WeightedSelection<SceneDef>();
            var current = Stage.instance ? Stage.instance.sceneDef : null;
            SceneCollection group = null;
            if (current && current.sceneType == SceneType.Stage)
                group = stageClearCount >= 5 && current.loopedDestinationsGroup ? current.loopedDestinationsGroup : current.destinationsGroup;
            if (!group) group = startingSceneGroup;
            if (group) group.AddToWeightedSelection(sel, d => d != current);
            PickNextStageScene(sel);
        }

        // Leaves the current stage for nextScene (a cleared stage counts).
        public void AdvanceStage(SceneDef nextScene)
        {
            if (!nextScene) return;
            if (Stage.instance && Stage.instance.sceneDef && Stage.instance.sceneDef.sceneType == SceneType.Stage) stageClearCount++;
            nextStageScene = nextScene;
            onStageAdvancedGlobal?.Invoke(this, nextScene);
            var nms = NetworkManagerSystem.singleton;
            if (nms) nms.ChangeScene(nextScene.cachedName);
        }

        // Host helper: picks the next stage when none is set yet and exits to it as a scene exit does.
        public void GoToNextStage()
        {
            if (!nextStageScene || (Stage.instance && Stage.instance.sceneDef == nextStageScene)) PickNextStageSceneFromCurrentSceneDestinations();
            var go = new GameObject("SceneExit");
            var exit = go.AddComponent<SceneExitController>();
            exit.useRunNextStageScene = true;
            exit.Begin();
        }

        // The network manager reports a finished scene change: new stage rng, a Stage object, the next stage picked.
        public void OnServerSceneChanged(string sceneName)
        {
            GenerateStageRNG();
            var def = SceneCatalog.GetSceneDefFromSceneName(sceneName);
            var go = new GameObject("Stage");
            go.AddComponent<NetworkIdentity>();
            var stage = go.AddComponent<Stage>();
            stage.sceneDef = def;
            if (NetworkServer.active) NetworkServer.Spawn(go);
            // the stage knows where it leads from its start on
            nextStageScene = null;
            if (def && def.sceneType == SceneType.Stage) PickNextStageSceneFromCurrentSceneDestinations();
        }
    }

    public partial class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onStageStartGlobal;
        public static event Action<Stage> onServerStageBegin;
        // Raised after the stage put the player's body down.
        public static event Action<Stage, CharacterBody> onPlayerSpawnedGlobal;

        public SceneDef sceneDef;
        public float entryTime { get; private set; }
        public bool playersSpawned { get; private set; }
        public CharacterBody playerBody { get; private set; }
        // Seconds of game time the stage waits for its scene director before putting the player down anyway.
        public static float directorWaitLimit = 30f;

        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }

        void Start()
        {
            entryTime = Time.time;
            onStageStartGlobal?.Invoke(this);
            if (NetworkServer.active) onServerStageBegin?.Invoke(this);
        }

        void Update()
        {
            if (playersSpawned || !NetworkServer.active || !Run.instance) return;
            // wait for the scene's director (it places the spawn points) unless the scene has none
            bool anyDirector = UnityEngine.Object.FindObjectsOfType<SceneDirector>(true).Length > 0;
            bool directorDone = SceneDirector.lastPopulatedStage == this;
            if (anyDirector && !directorDone && Time.time - entryTime < directorWaitLimit) return;
            SpawnPlayers();
        }

        public void SpawnPlayers()
        {
            if (playersSpawned) return;
            playersSpawned = true;
            Vector3 pos; Quaternion rot;
            var sp = SpawnPoint.ConsumeSpawnPoint();
            if (sp) { pos = sp.transform.position; rot = sp.transform.rotation; }
            else
            {
                rot = Quaternion.identity;
                var g = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
                var n = g ? g.FindClosestNode(Vector3.zero, HullClassification.Human) : NodeGraph.NodeIndex.invalid;
                if (!(g && g.GetNodePosition(n, out pos)))
                    pos = Physics.Raycast(new Vector3(0f, 1000f, 0f), Vector3.down, out var hit, 2000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? hit.point : Vector3.zero;
            }
            var body = CharacterMaster.SpawnPlayerBody(Run.instance.playerBodyName, pos, rot);
            playerBody = body;
            onPlayerSpawnedGlobal?.Invoke(this, body);
        }

    }
}

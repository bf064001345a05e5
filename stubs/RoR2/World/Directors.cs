// Stand-in for RoR2's DirectorCore (placement on node graphs), SceneDirector (teleporter, spawn points, PopulateScene) and CombatDirector — not the game's code.
using System;
using System.Collections.Generic;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class DirectorCore : MonoBehaviour
    {
        public enum MonsterSpawnDistance { Standard, Close, Far }

        public struct NodeReference
        {
            public NodeGraph nodeGraph;
            public NodeGraph.NodeIndex nodeIndex;
        }

        public static DirectorCore instance { get; private set; }

        private readonly List<NodeReference> occupiedNodes = new List<NodeReference>();

        void OnEnable() { if (!instance) instance = this; }
        void OnDisable() { if (instance == this) instance = null; }

        public static void GetMonsterSpawnDistance(MonsterSpawnDistance input, out float minimumDistance, out float maximumDistance)
        {
            switch (input)
            {
                case MonsterSpawnDistance.Close: minimumDistance = 10f; maximumDistance = 30f; break;
                case MonsterSpawnDistance.Far: minimumDistance = 50f; maximumDistance = 100f; break;
                default: minimumDistance = 25f; maximumDistance = 40f; break;
            }
        }

        public void AddOccupiedNode(NodeGraph nodeGraph, NodeGraph.NodeIndex nodeIndex)
        {
            if (!CheckNodeOccupied(nodeGraph, nodeIndex)) occupiedNodes.Add(new NodeReference { nodeGraph = nodeGraph, nodeIndex = nodeIndex });
        }

        public bool CheckNodeOccupied(NodeGraph nodeGraph, NodeGraph.NodeIndex nodeIndex)
        {
            foreach (var r in occupiedNodes) if (ReferenceEquals(r.nodeGraph, nodeGraph) && r.nodeIndex == nodeIndex) return true;
            return false;
        }

        public GameObject TrySpawnObject(DirectorSpawnRequest directorSpawnRequest) =>
            On.RoR2.DirectorCore.Run_TrySpawnObject((self, req) => self.TrySpawnObjectPlain(req), this, directorSpawnRequest);

        // The placement rule picks a spot (the target itself, a node near it, or any fitting node); the card spawns there.
        private GameObject TrySpawnObjectPlain(DirectorSpawnRequest req)
        {
            if (req == null || !req.spawnCard || req.placementRule == null) return null;
            var card = req.spawnCard;
            var rule = req.placementRule;
            var rng = req.rng ?? new Xoroshiro128Plus(0UL);
            var graph = SceneInfo.instance ? SceneInfo.instance.GetNodeGraph(card.nodeGraphType) : null;
            HullMask hull = NodeGraph.HullToMask(card.hullSize);

            if (rule.placementMode == DirectorPlacementRule.PlacementMode.Direct)
            {
                Vector3 p = rule.targetPosition;
                Quaternion q = rule.spawnOnTarget ? rule.spawnOnTarget.rotation : Quaternion.Euler(0f, rng.RangeFloat(0f, 360f), 0f);
                var r = card.DoSpawn(p, q, req);
                if (r.success && card.occupyPosition && graph)
                {
                    var n = graph.FindClosestNode(p, card.hullSize, 5f);
                    if (n != NodeGraph.NodeIndex.invalid) AddOccupiedNode(graph, n);
                }
                return r.success ? r.spawnedInstance : null;
            }

            if (!graph) return null;
            List<NodeGraph.NodeIndex> candidates;
            Vector3 target = rule.targetPosition;
            switch (rule.placementMode)
            {
                case DirectorPlacementRule.PlacementMode.Approximate:
                case DirectorPlacementRule.PlacementMode.ApproximateSimple:
                    candidates = graph.FindNodesInRangeWithFlagConditions(target, rule.minDistance, rule.maxDistance, hull,
                        card.requiredFlags, card.forbiddenFlags, rule.preventOverhead);
                    break;
                case DirectorPlacementRule.PlacementMode.NearestNode:
                    {
                        var n = graph.FindClosestNodeWithFlagConditions(target, card.hullSize, card.requiredFlags, card.forbiddenFlags, rule.preventOverhead);
                        candidates = new List<NodeGraph.NodeIndex>();
                        if (n != NodeGraph.NodeIndex.invalid) candidates.Add(n);
                        break;
                    }
                default:
                    candidates = graph.GetActiveNodesForHullMaskWithFlagConditions(hull, card.requiredFlags, card.forbiddenFlags);
                    break;
            }
            candidates.RemoveAll(n => CheckNodeOccupied(graph, n));
            // A few draws; each failed spawn removes its node.
            for (int attempt = 0; attempt < 8 && candidates.Count > 0; attempt++)
            {
                int k = rng.RangeInt(0, candidates.Count);
                var node = candidates[k];
                candidates.RemoveAt(k);
                if (!graph.GetNodePosition(node, out var pos)) continue;
                Quaternion rot;
                bool approx = rule.placementMode == DirectorPlacementRule.PlacementMode.Approximate || rule.placementMode == DirectorPlacementRule.PlacementMode.ApproximateSimple;
                var toTarget = target - pos; toTarget.y = 0f;
                rot = approx && toTarget.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toTarget) : Quaternion.Euler(0f, rng.RangeFloat(0f, 360f), 0f);
                var r = card.DoSpawn(pos, rot, req);
                if (!r.success) continue;
                if (card.occupyPosition) AddOccupiedNode(graph, node);
                return r.spawnedInstance;
            }
            return null;
        }
    }

    public partial class SceneDirector : MonoBehaviour
    {
        public delegate void GenerateSpawnPointsDelegate(SceneDirector sceneDirector, ref Action generationMethod);

        public static event GenerateSpawnPointsDelegate onPreGeneratePlayerSpawnPointsServer;
        public static event Action<SceneDirector> onPrePopulateSceneServer;
        public static event Action<SceneDirector> onPostPopulateSceneServer;
        public static event Action<SceneDirector> onPrePopulateMonstersSceneServer;
        public static event Action<SceneDirector> onPostPopulateMonstersSceneServer;
        public static event Action<SceneDirector, DirectorCardCategorySelection> onGenerateInteractableCardSelection;

        // The stage whose director has finished its start (the host waits on it before spawning players).
        public static Stage lastPopulatedStage { get; private set; }

        public InteractableSpawnCard teleporterSpawnCard;
        public float expRewardCoefficient;
        public float eliteBias;
        public float spawnDistanceMultiplier = 1f;
        public bool usePlacedSpawnPoints = true;
        public Transform monsterSpawnTargetOverride;
        public GameObject teleporterInstance;

        public int interactableCredit;
        public int monsterCredit;
        public Xoroshiro128Plus rng;
        public int spawnedInteractables { get; private set; }
        public int spawnedMonsters { get; private set; }

        void Start()
        {
            if (!NetworkServer.active) return;
            rng = new Xoroshiro128Plus(Run.instance ? Run.instance.stageRng.nextUlong : 0UL);
            var stageInfo = ClassicStageInfo.instance;
            int players = Run.instance ? Math.Max(1, Run.instance.participatingPlayerCount) : 1;
            if (stageInfo)
            {
                interactableCredit = (int)(stageInfo.sceneDirectorInteractibleCredits * (0.5f + 0.5f * players));
                foreach (var b in stageInfo.bonusInteractibleCreditObjects)
                    if (b.objectThatGrantsPointsIfEnabled && b.objectThatGrantsPointsIfEnabled.activeSelf) interactableCredit += b.points;
                monsterCredit = (int)(stageInfo.sceneDirectorMonsterCredits * (Run.instance ? Run.instance.difficultyCoefficient : 1f));
            }
            PlaceTeleporter();
            Action generate = DefaultPlayerSpawnPointGenerator;
            onPreGeneratePlayerSpawnPointsServer?.Invoke(this, ref generate);
            generate?.Invoke();
            onPrePopulateSceneServer?.Invoke(this);
            PopulateScene();
            onPostPopulateSceneServer?.Invoke(this);
            lastPopulatedStage = Stage.instance;
        }

        // No placed spawn points: one spawn point on a random ground node fit for characters.
        private void DefaultPlayerSpawnPointGenerator()
        {
            if (usePlacedSpawnPoints && SpawnPoint.readOnlyInstancesList.Count > 0) return;
            var graph = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            if (!graph) return;
            var nodes = graph.GetActiveNodesForHullMaskWithFlagConditions(HullMask.Human, NodeFlags.None, NodeFlags.NoCharacterSpawn);
            if (nodes.Count == 0) return;
            var n = rng.NextElementUniform(nodes);
            if (graph.GetNodePosition(n, out var p)) SpawnPoint.AddSpawnPoint(p, Quaternion.Euler(0f, rng.RangeFloat(0f, 360f), 0f));
        }

        public void PlaceTeleporter() => On.RoR2.SceneDirector.Run_PlaceTeleporter(self => self.PlaceTeleporterPlain(), this);

        private void PlaceTeleporterPlain()
        {
            if (teleporterInstance || !teleporterSpawnCard || !DirectorCore.instance) return;
            var req = new DirectorSpawnRequest(teleporterSpawnCard, new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Random }, rng ?? new Xoroshiro128Plus(0UL));
            teleporterInstance = DirectorCore.instance.TrySpawnObject(req);
        }

        public void PopulateScene() => On.RoR2.SceneDirector.Run_PopulateScene(self => self.PopulateScenePlain(), this);

        private void PopulateScenePlain()
        {
            var stageInfo = ClassicStageInfo.instance;
            if (!stageInfo || !DirectorCore.instance) return;
            if (rng == null) rng = new Xoroshiro128Plus(Run.instance ? Run.instance.stageRng.nextUlong : 0UL);
            stageInfo.RebuildCards();

            // interactables: pay for a card, then up to ten tries to place it
            if (stageInfo.interactableCategories)
            {
                onGenerateInteractableCardSelection?.Invoke(this, stageInfo.interactableCategories);
                var sel = stageInfo.interactableCategories.GenerateDirectorCardWeightedSelection();
                int guard = 0;
                while (interactableCredit > 0 && guard++ < 500)
                {
                    var card = SelectCard(sel, interactableCredit);
                    if (card == null) break;
                    interactableCredit -= card.cost;
                    for (int i = 0; i < 10; i++)
                    {
                        var req = new DirectorSpawnRequest(card.spawnCard, new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Random }, rng);
                        if (DirectorCore.instance.TrySpawnObject(req)) { spawnedInteractables++; break; }
                    }
                }
            }

            // stage-start monsters around the teleporter (or the override)
            onPrePopulateMonstersSceneServer?.Invoke(this);
            var msel = stageInfo.monsterSelection;
            Transform target = monsterSpawnTargetOverride ? monsterSpawnTargetOverride : teleporterInstance ? teleporterInstance.transform : null;
            int mguard = 0;
            while (msel != null && monsterCredit > 0 && mguard++ < 40)
            {
                var card = SelectCard(msel, monsterCredit);
                if (card == null) break;
                monsterCredit -= card.cost;
                DirectorCore.GetMonsterSpawnDistance(card.spawnDistance, out float min, out float max);
                var rule = target
                    ? new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Approximate, spawnOnTarget = target, minDistance = min * spawnDistanceMultiplier, maxDistance = max * spawnDistanceMultiplier, preventOverhead = card.preventOverhead }
                    : new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Random };
                var req = new DirectorSpawnRequest(card.spawnCard, rule, rng) { teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true };
                if (DirectorCore.instance.TrySpawnObject(req)) spawnedMonsters++;
            }
            onPostPopulateMonstersSceneServer?.Invoke(this);
        }

        // A weighted pick among the cards that are available and affordable.
        private DirectorCard SelectCard(WeightedSelection<DirectorCard> sel, int maxCost)
        {
            var affordable = new WeightedSelection<DirectorCard>();
            for (int i = 0; i < sel.Count; i++)
            {
                var c = sel.GetChoice(i);
                if (c.value != null && c.value.IsAvailable() && c.value.cost <= maxCost && c.value.cost > 0) affordable.AddChoice(c);
            }
            return affordable.Count == 0 ? null : affordable.Evaluate(rng.nextNormalizedFloat);
        }
    }

    public partial class CombatDirector : MonoBehaviour
    {
        public class OnSpawnedServer
        {
            /// <summary>
            /// The listener event is private and nothing shown adds to it, so Invoke reaches no
            /// one; the game's OnSpawnedServer is a UnityEvent&lt;GameObject&gt; that callers
            /// subscribe to with AddListener.
            /// </summary>
            private event Action<GameObject> listeners;
            public void Invoke(GameObject go) => listeners?.Invoke(go);
        }

        public class OnSpawnedWithDirectorServer
        {
            /// <summary>
            /// As with OnSpawnedServer, no listener can be added here; the game's type is a
            /// UnityEvent&lt;GameObject, CombatDirector&gt;.
            /// </summary>
            private event Action<GameObject, CombatDirector> listeners;
            public void Invoke(GameObject go, CombatDirector d) => listeners?.Invoke(go, d);
        }

        public static readonly List<CombatDirector> instancesList = new List<CombatDirector>();

        public OnSpawnedServer onSpawnedServer = new OnSpawnedServer();
        public OnSpawnedWithDirectorServer onSpawnedWithDirectorServer = new OnSpawnedWithDirectorServer();
        public float expRewardCoefficient = 0.2f;
        public float goldRewardCoefficient = 1f;
        public float minSeriesSpawnInterval = 0.1f;
        public float maxSeriesSpawnInterval = 1f;
        public float minRerollSpawnInterval = 2.333f;
        public float maxRerollSpawnInterval = 4.333f;
        public RangeFloat[] moneyWaveIntervals = new RangeFloat[0];
        public TeamIndex teamIndex = TeamIndex.Monster;
        public float creditMultiplier = 1f;
        public float spawnDistanceMultiplier = 1f;
        public float maxSpawnDistance = float.PositiveInfinity;
        public float minSpawnRange;
        public bool shouldSpawnOneWave;
        public bool targetPlayers = true;
        public bool skipSpawnIfTooCheap = true;
        public int maxConsecutiveCheapSkips = int.MaxValue;
        public bool resetMonsterCardIfFailed = true;
        public int maximumNumberToSpawnBeforeSkipping = 6;
        public float eliteBias = 1f;
        public bool fallBackToStageMonsterCards = true;
        public int maximumNumberOfSpawnsPerWaveOverride = -1;

        // Plain cap on living monsters the combat directors keep in a stage.
        public static int maxLivingMonsters = 30;

        public float monsterCredit;
        public int spawnCountInCurrentWave { get; private set; }
        private float timer;
        private Xoroshiro128Plus rng;

        void OnEnable() { instancesList.Add(this); }
        void OnDisable() { instancesList.Remove(this); }

        void Awake()
        {
            rng = new Xoroshiro128Plus(Run.instance ? Run.instance.stageRng.nextUlong : 0UL);
            timer = minRerollSpawnInterval;
        }

        // Credits trickle in; at each reroll a monster the credits can pay for is spawned near a living player.
        void FixedUpdate()
        {
            // The only tuning fields read here are creditMultiplier, the two reroll intervals,
            // teamIndex, targetPlayers, minSpawnRange, maxSpawnDistance and
            // spawnDistanceMultiplier. Each reroll spawns at most one monster, with no elite roll
            // and no gold or experience reward set on it. The game's director, by contrast,
            // applies elites and rewards and spends credits in series of spawns within a wave.
            if (!NetworkServer.active || !Run.instance) return;
            float dt = Time.fixedDeltaTime;
            monsterCredit += dt * creditMultiplier * 0.75f * (1f + 0.4f * Run.instance.difficultyCoefficient);
            timer -= dt;
            if (timer > 0f) return;
            timer = rng.RangeFloat(minRerollSpawnInterval, Math.Max(minRerollSpawnInterval, maxRerollSpawnInterval));
            var stageInfo = ClassicStageInfo.instance;
            if (!stageInfo || !DirectorCore.instance || stageInfo.monsterSelection == null) return;
            int living = 0;
            foreach (var m in CharacterMaster.readOnlyInstancesList) if (m && m.teamIndex == teamIndex) living++;
            if (living >= maxLivingMonsters) return;
            Transform target = null;
            if (targetPlayers)
            {
                var players = new List<CharacterBody>();
                foreach (var b in CharacterBody.readOnlyInstancesList) if (b && b.isPlayerControlled) players.Add(b);
                if (players.Count > 0) target = rng.NextElementUniform(players).transform;
            }
            if (!target) return;
            var afford = new WeightedSelection<DirectorCard>();
            var sel = stageInfo.monsterSelection;
            for (int i = 0; i < sel.Count; i++)
            {
                var c = sel.GetChoice(i);
                if (c.value != null && c.value.IsAvailable() && c.value.cost > 0 && c.value.cost <= monsterCredit) afford.AddChoice(c);
            }
            if (afford.Count == 0) return;
            var card = afford.Evaluate(rng.nextNormalizedFloat);
            DirectorCore.GetMonsterSpawnDistance(card.spawnDistance, out float min, out float max);
            var rule = new DirectorPlacementRule
            {
                placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                spawnOnTarget = target,
                minDistance = Math.Max(minSpawnRange, min * spawnDistanceMultiplier),
                maxDistance = Math.Min(maxSpawnDistance, max * spawnDistanceMultiplier),
                preventOverhead = card.preventOverhead,
            };
            var req = new DirectorSpawnRequest(card.spawnCard, rule, rng) { teamIndexOverride = teamIndex };
            var go = DirectorCore.instance.TrySpawnObject(req);
            if (!go) return;
            monsterCredit -= card.cost;
            spawnCountInCurrentWave++;
            onSpawnedServer?.Invoke(go);
            onSpawnedWithDirectorServer?.Invoke(go, this);
        }
    }
}

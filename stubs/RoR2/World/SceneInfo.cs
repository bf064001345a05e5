// Stand-in for RoR2's SceneInfo (the scene's node graphs and gates), MapZone (out-of-bounds / kill volumes) and SpawnPoint — not the game's code.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.Navigation;
using UnityEngine;

namespace RoR2
{
    public partial class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }

        public MapNodeGroup groundNodeGroup;
        public MapNodeGroup airNodeGroup;
        public MapNodeGroup railNodeGroup;
        public NodeGraph groundNodesAsset;
        public NodeGraph airNodesAsset;
        public NodeGraph railNodesAsset;

        public NodeGraph groundNodes => groundNodesAsset ? groundNodesAsset : groundNodeGroup ? groundNodeGroup.nodeGraph : null;
        public NodeGraph airNodes => airNodesAsset ? airNodesAsset : airNodeGroup ? airNodeGroup.nodeGraph : null;
        public NodeGraph railNodes => railNodesAsset ? railNodesAsset : railNodeGroup ? railNodeGroup.nodeGraph : null;
        public SceneDef sceneDef => SceneCatalog.GetSceneDefForCurrentScene();

        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }

        public NodeGraph GetNodeGraph(MapNodeGroup.GraphType nodeGraphType)
        {
            switch (nodeGraphType)
            {
                case MapNodeGroup.GraphType.Ground: return groundNodes;
                case MapNodeGroup.GraphType.Air: return airNodes;
                case MapNodeGroup.GraphType.Rail: return railNodes;
                default: return null;
            }
        }

        public void SetGateState(string gateName, bool gateEnabled)
        {
            var g = groundNodes; if (g) g.SetGateState(gateName, gateEnabled);
            var a = airNodes; if (a) a.SetGateState(gateName, gateEnabled);
        }
    }

    public partial class MapZone : MonoBehaviour
    {
        public enum TriggerType { TriggerExit, TriggerEnter }
        public enum ZoneType { OutOfBounds, KickOutPlayers }

        public TriggerType triggerType;
        public ZoneType zoneType;
        public Transform explicitDestination;

        public static event System.Action<CharacterBody, MapZone> onBodyTeleportedGlobal;

        void OnTriggerEnter(Collider other) { if (triggerType == TriggerType.TriggerEnter) TryZoneStart(other); }
        void OnTriggerExit(Collider other) { if (triggerType == TriggerType.TriggerExit) TryZoneStart(other); }

        // A character that leaves the playable volume (or enters the kill plane) is put back on the nearest ground node.
        public void TryZoneStart(Collider other)
        {
            if (!other || !UnityEngine.Networking.NetworkServer.active) return;
            var body = other.GetComponent<CharacterBody>() ?? other.GetComponentInParent<CharacterBody>();
            if (!body) return;
            if (zoneType == ZoneType.KickOutPlayers && !body.isPlayerControlled) return;
            Vector3? dest = explicitDestination ? explicitDestination.position
                : TeleportHelper.FindSafeTeleportDestination(body.footPosition, body, null);
            if (!dest.HasValue) return;
            TeleportHelper.TeleportBody(body, dest.Value);
            onBodyTeleportedGlobal?.Invoke(body, this);
        }
    }

    public partial class SpawnPoint : MonoBehaviour
    {
        private static readonly List<SpawnPoint> instances = new List<SpawnPoint>();
        public static readonly ReadOnlyCollection<SpawnPoint> readOnlyInstancesList = new ReadOnlyCollection<SpawnPoint>(instances);
        public bool consumed;

        void OnEnable() { instances.Add(this); }
        void OnDisable() { instances.Remove(this); }

        public static SpawnPoint AddSpawnPoint(Vector3 position, Quaternion rotation)
        {
            var go = new GameObject("SpawnPoint");
            go.transform.position = position;
            go.transform.rotation = rotation;
            return go.AddComponent<SpawnPoint>();
        }

        // The first unconsumed spawn point (all are reused once every one has been taken).
        public static SpawnPoint ConsumeSpawnPoint()
        {
            if (instances.Count == 0) return null;
            foreach (var s in instances) if (s && !s.consumed) { s.consumed = true; return s; }
            foreach (var s in instances) if (s) s.consumed = false;
            instances[0].consumed = true;
            return instances[0];
        }
    }
}

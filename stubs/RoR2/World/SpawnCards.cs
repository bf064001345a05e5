// Stand-in for RoR2's SpawnCard family (SpawnCard, CharacterSpawnCard, InteractableSpawnCard), DirectorSpawnRequest and DirectorPlacementRule — not the game's code.
using System;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class DirectorPlacementRule
    {
        public enum PlacementMode { Direct, Approximate, ApproximateSimple, NearestNode, Random, RandomNormalized }

        public PlacementMode placementMode;
        public Transform spawnOnTarget;
        public Vector3? position;
        public float minDistance;
        public float maxDistance;
        public bool preventOverhead;

        public Vector3 targetPosition => spawnOnTarget ? spawnOnTarget.position : position ?? Vector3.zero;
    }

    public partial class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;
        public GameObject summonerBodyObject;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public Action<SpawnCard.SpawnResult> onSpawnedServer;

        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng)
        {
            this.spawnCard = spawnCard;
            this.placementRule = placementRule;
            this.rng = rng;
        }
    }

    public partial class SpawnCard : ScriptableObject
    {
        public struct SpawnResult
        {
            public GameObject spawnedInstance;
            public DirectorSpawnRequest spawnRequest;
            public Vector3 position;
            public Quaternion rotation;
            public bool success;
        }

        public static event Action<SpawnResult> onSpawnedServerGlobal;

        public GameObject prefab;
        public bool sendOverNetwork = true;
        public HullClassification hullSize;
        public MapNodeGroup.GraphType nodeGraphType;
        public NodeFlags requiredFlags;
        public NodeFlags forbiddenFlags;
        public int directorCreditCost;
        public bool occupyPosition;

        // Spawns the card's object and reports the result to the request and to onSpawnedServerGlobal.
        public SpawnResult DoSpawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest spawnRequest)
        {
            SpawnResult r;
            try { r = Spawn(position, rotation, spawnRequest); }
            catch (Exception e)
            {
                Debug.LogError("SpawnCard " + name + " failed: " + e);
                r = new SpawnResult { spawnRequest = spawnRequest, position = position, rotation = rotation };
            }
            r.spawnRequest = spawnRequest;
            spawnRequest?.onSpawnedServer?.Invoke(r);
            onSpawnedServerGlobal?.Invoke(r);
            return r;
        }

        protected virtual SpawnResult Spawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest spawnRequest)
        {
            if (!prefab) return new SpawnResult { position = position, rotation = rotation };
            var go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            go.SetActive(true);
            if (sendOverNetwork && go.GetComponent<NetworkIdentity>()) NetworkServer.Spawn(go);
            return new SpawnResult { spawnedInstance = go, position = position, rotation = rotation, success = true };
        }
    }

    public partial class InteractableSpawnCard : SpawnCard
    {
        public bool orientToFloor = true;
        public bool slightlyRandomizeOrientation = true;

        protected override SpawnResult Spawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest spawnRequest)
        {
            var rng = spawnRequest?.rng;
            if (orientToFloor && Physics.Raycast(position + Vector3.up * 1f, Vector3.down, out var hit, 4f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                // stand on the floor, tilted to its normal
                position = hit.point;
                rotation = Quaternion.FromToRotation(Vector3.up, hit.normal) * rotation;
            }
            if (slightlyRandomizeOrientation && rng != null)
            {
                // a small random lean and a little sinking, so a row of chests does not look stamped
                position += Vector3.down * 0.3f;
                rotation = rotation * Quaternion.Euler(rng.RangeFloat(-3f, 3f), 0f, rng.RangeFloat(-3f, 3f));
            }
            return base.Spawn(position, rotation, spawnRequest);
        }
    }

    public partial class CharacterSpawnCard : SpawnCard
    {
        // Stand-in data: the body the master gets when its prefab names none (looked up in BodyCatalog).
        public string bodyName;

        // The prefab is a master: the master is made, put on its team and gets its body at the spot.
        protected override SpawnResult Spawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest spawnRequest)
        {
            if (!prefab) return new SpawnResult { position = position, rotation = rotation };
            var go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            go.SetActive(true);
            var master = go.GetComponent<CharacterMaster>();
            if (master)
            {
                master.teamIndex = spawnRequest?.teamIndexOverride ?? TeamIndex.Monster;
                if (!master.bodyPrefab && !string.IsNullOrEmpty(bodyName)) master.bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                if (sendOverNetwork && go.GetComponent<NetworkIdentity>()) NetworkServer.Spawn(go);
                master.SpawnBody(position, rotation);
            }
            else if (sendOverNetwork && go.GetComponent<NetworkIdentity>()) NetworkServer.Spawn(go);
            return new SpawnResult { spawnedInstance = go, position = position, rotation = rotation, success = true };
        }
    }
}

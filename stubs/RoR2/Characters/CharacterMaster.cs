// Stand-in for RoR2's CharacterMaster and PlayerCharacterMasterController (master → body link, body spawning) — not the game's code.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class CharacterMaster : NetworkBehaviour
    {
        static readonly List<CharacterMaster> instances = new List<CharacterMaster>();
        public static readonly ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = new ReadOnlyCollection<CharacterMaster>(instances);
        public static event Action<CharacterMaster> onStartGlobal;
        public event Action<CharacterBody> onBodyStart;

        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.None;
        public GameObject bodyInstanceObject { get; private set; }
        public PlayerCharacterMasterController playerCharacterMasterController { get; internal set; }

        void Awake()
        {
            if (!playerCharacterMasterController) playerCharacterMasterController = GetComponent<PlayerCharacterMasterController>();
        }
        void OnEnable() { if (!instances.Contains(this)) instances.Add(this); }
        void OnDisable() { instances.Remove(this); }
        void Start() { onStartGlobal?.Invoke(this); }

        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;

        // Makes the body from bodyPrefab with its feet at `position`, links it to this master and spawns it on the network.
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            // Runs on any peer with no server check, unlike the game, whose SpawnBody warns and
            // returns null when the server is not active.
            if (!bodyPrefab) { Debug.LogError("CharacterMaster: " + name + " has no bodyPrefab"); return null; }
            if (bodyInstanceObject) DestroyBody();
            var go = UnityEngine.Object.Instantiate(bodyPrefab, position, rotation);
            go.name = bodyPrefab.name + "(Clone)";
            var body = go.GetComponent<CharacterBody>();
            if (body) body.master = this;
            bodyInstanceObject = go;
            if (!go.activeSelf) go.SetActive(true);
            if (body)
            {
                body.LinkComponents();
                body.SetFootPosition(position);
                var dir = body.characterDirection;
                if (dir) dir.forward = rotation * Vector3.forward;
                go.layer = LayerIndex.GetAppropriateLayerForTeam(teamIndex).intVal;
            }
            NetworkServer.Spawn(go);
            Debug.Log("CharacterMaster: " + name + " spawned " + go.name + " at " + position);
            // onBodyStart fires here, as soon as the body is spawned and before the body's Start
            // runs, unlike the game, where the body's own Start reports to its master and that
            // raises the event.
            if (body) onBodyStart?.Invoke(body);
            return body;
        }

        public void DestroyBody()
        {
            if (bodyInstanceObject) UnityEngine.Object.Destroy(bodyInstanceObject);
            bodyInstanceObject = null;
        }

        // Host entry: the local player's master (made once, kept across scenes) spawns `bodyName` there and becomes the local user's.
        public static CharacterBody SpawnPlayerBody(string bodyName, Vector3 position, Quaternion rotation)
        {
            var prefab = BodyCatalog.FindBodyPrefab(bodyName);
            if (!prefab) { Debug.LogError("CharacterMaster: no body prefab named " + bodyName); return null; }
            var user = LocalUserManager.AddLocalUser();
            var master = user.cachedMaster;
            if (!master)
            {
                var go = new GameObject("PlayerMaster");
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent<NetworkIdentity>();
                master = go.AddComponent<CharacterMaster>();
                master.teamIndex = TeamIndex.Player;
                var pcmc = go.AddComponent<PlayerCharacterMasterController>();
                pcmc.master = master;
                master.playerCharacterMasterController = pcmc;
                NetworkServer.Spawn(go);
                user.cachedMaster = master;
            }
            master.bodyPrefab = prefab;
            var body = master.SpawnBody(position, rotation);
            if (body && user.cameraRigController) user.cameraRigController.target = body.gameObject;
            return body;
        }
    }

    public partial class PlayerCharacterMasterController : NetworkBehaviour
    {
        static readonly List<PlayerCharacterMasterController> list = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = new ReadOnlyCollection<PlayerCharacterMasterController>(list);

        CharacterMaster masterLink;
        public CharacterMaster master
        {
            get { if (!masterLink) masterLink = GetComponent<CharacterMaster>(); return masterLink; }
            set => masterLink = value;
        }
        public CharacterBody body => master ? master.GetBody() : null;

        void Awake()
        {
            var m = master;
            if (m) m.playerCharacterMasterController = this;
        }
        void OnEnable() { if (!list.Contains(this)) list.Add(this); }
        void OnDisable() { list.Remove(this); }

        // The player's stick as the host holds it (still unless a command pushes it); written into
        // the body's input bank every frame, as the game's controller does with the user's input.
        public Vector3 move;
        void Update()
        {
            var b = body;
            if (b && b.inputBank) b.inputBank.moveVector = move;
        }
    }
}

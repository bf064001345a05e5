// Stand-in for RoR2's RoR2Application (boot: content packs, catalogs, onLoad; update/fixed-update events) — not the game's code.
using System;
using System.Collections.Generic;
using RoR2.ContentManagement;
using RoR2.Networking;
using UnityEngine;

namespace RoR2
{
    public partial class RoR2Application : MonoBehaviour
    {
        public static RoR2Application instance { get; private set; }
        public static event Action onLoad;
        public static event Action onStart;
        public static event Action onUpdate;
        public static event Action onFixedUpdate;
        public static event Action onLateUpdate;
        public static bool loadFinished { get; private set; }
        public static readonly System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
        public static float time => (float)stopwatch.Elapsed.TotalSeconds;

        // Host entry: the game starts, collects and loads the content packs, fills the catalogs, raises onLoad.
        public static void Boot()
        {
            if (loadFinished) return;
            stopwatch.Start();
            if (!instance)
            {
                var go = new GameObject("RoR2Application");
                UnityEngine.Object.DontDestroyOnLoad(go);
                instance = go.AddComponent<RoR2Application>();
                go.AddComponent<NetworkManagerSystem>();
            }
            VanillaContent.Ensure();
            // This loads every pack in one synchronous call. The game loads content packs
            // asynchronously over several frames.
            ContentManager.LoadAll(new VanillaContent.Provider());

            SceneCatalog.SetSceneDefs(ContentManager.sceneDefs);
            var buffs = ContentManager.buffDefs;
            for (int i = 0; i < buffs.Length; i++) if (buffs[i]) buffs[i].buffIndex = (BuffIndex)i;
            BuffCatalog.SetBuffDefs(buffs);
            foreach (var b in ContentManager.bodyPrefabs) BodyCatalog.RegisterBodyPrefab(b);
            PickupCatalog.Init();
            SceneCatalog.availability.MakeAvailable();

            loadFinished = true;
            onStart?.Invoke();
            onLoad?.Invoke();
        }

        void Awake() { if (!instance) instance = this; }
        void Update() => onUpdate?.Invoke();
        void FixedUpdate() => onFixedUpdate?.Invoke();
        void LateUpdate() => onLateUpdate?.Invoke();
    }
}

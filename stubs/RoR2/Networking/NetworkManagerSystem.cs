// Stand-in for RoR2.Networking's NetworkManagerSystem (the game's scene change, detourable by reflection) — not the game's code.
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RoR2.Networking
{
    public partial class NetworkManagerSystem : NetworkManager
    {
        // An operation that is done at once.
        public sealed class DoneOperation : IChangeSceneAsyncOperation
        {
            public bool isDone => true;
        }

        public static new NetworkManagerSystem singleton => NetworkManager.singleton as NetworkManagerSystem;
        public static event Action<string> onServerSceneChangedGlobal;

        static readonly MethodInfo changeSceneMethod = typeof(NetworkManagerSystem).GetMethod(nameof(ChangeSceneImplementation),
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(string) }, null);

        private string pendingSceneName;
        private IChangeSceneAsyncOperation pendingOperation;
        public bool isChangingScene => pendingSceneName != null;
        public string lastChangedSceneName { get; private set; }

        void Awake()
        {
            if (!(NetworkManager.singleton is NetworkManagerSystem)) NetworkManager.singleton = this;
        }

        // The game's entry for a scene change: the implementation runs (through any detour), completion is awaited in Update.
        public IChangeSceneAsyncOperation ChangeScene(string newSceneName)
        {
            ServerChangeScene(newSceneName);
            return pendingOperation;
        }

        protected override IChangeSceneAsyncOperation StartSceneChange(string newSceneName)
        {
            pendingSceneName = newSceneName;
            pendingOperation = ChangeSceneImplementation(newSceneName) as IChangeSceneAsyncOperation;
            CheckSceneChangeDone();
            return pendingOperation;
        }

        public object ChangeSceneImplementation(string sceneName) =>
            MonoMod.RuntimeDetour.Hook.Call(changeSceneMethod, (Func<NetworkManagerSystem, string, object>)((self, name) => self.ChangeSceneImplementationPlain(name)), this, sceneName);

        // Loads an empty scene of that name (with the stand-in's plain stage content for known vanilla stages).
        private object ChangeSceneImplementationPlain(string sceneName)
        {
            // The load here finishes inside the call and a DoneOperation is returned, so the
            // change completes within the same StartSceneChange call, unlike the game's
            // asynchronous scene load, which finishes on a later Update.
            SceneManager.LoadSceneNow(sceneName, LoadSceneMode.Single);
            VanillaContent.BuildPlainStage(sceneName);
            return new DoneOperation();
        }

        void Update() => CheckSceneChangeDone();

        private void CheckSceneChangeDone()
        {
            if (pendingSceneName == null) return;
            if (pendingOperation != null && !pendingOperation.isDone) return;
            string name = pendingSceneName;
            pendingSceneName = null;
            pendingOperation = null;
            NetworkManager.loadingSceneAsync = null;
            lastChangedSceneName = name;
            OnServerSceneChanged(name);
        }

        public override void OnServerSceneChanged(string sceneName)
        {
            SceneCatalog.OnActiveSceneChanged(SceneManager.GetActiveScene().name);
            onServerSceneChangedGlobal?.Invoke(sceneName);
            if (Run.instance) Run.instance.OnServerSceneChanged(sceneName);
        }
    }
}

// Stand-in for the game's UNet NetworkManager (singleton, network scene name, scene-change operation interface) — not Unity's or the game's code.
using System;

namespace UnityEngine.Networking
{
    public partial class NetworkManager : MonoBehaviour
    {
        public interface IChangeSceneAsyncOperation
        {
            bool isDone { get; }
        }

        public static NetworkManager singleton;
        public static string networkSceneName { get; set; } = "";
        // The scene change in progress (set by ServerChangeScene's implementation), null when none.
        public static IChangeSceneAsyncOperation loadingSceneAsync;

        public NetworkManager()
        {
            if (!singleton) singleton = this;
        }

        // Records the new scene name and hands the work to the subclass's implementation.
        public virtual void ServerChangeScene(string newSceneName)
        {
            if (string.IsNullOrEmpty(newSceneName)) { Debug.LogError("ServerChangeScene empty scene name"); return; }
            networkSceneName = newSceneName;
            loadingSceneAsync = StartSceneChange(newSceneName);
        }
        // The subclass (the game's network manager) does the change; the stand-in has none of its own.
        protected virtual IChangeSceneAsyncOperation StartSceneChange(string newSceneName) => null;

        public virtual void OnServerSceneChanged(string sceneName) { }
    }
}

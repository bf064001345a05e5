// Stand-in for UnityEngine.SceneManagement's SceneManager (create/load/set active/unload empty scenes; objects join the active scene) — not the engine's code.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }
    public struct CreateSceneParameters
    {
    }

    public static partial class SceneManager
    {
        static int s_NextHandle = 1;
        static readonly List<Scene.Data> s_Scenes = new List<Scene.Data>();
        static Scene.Data s_Active;
        static readonly Scene.Data s_Ddol = new Scene.Data { handle = -1, name = "DontDestroyOnLoad" };
        static readonly List<(string name, LoadSceneMode mode, AsyncOperation op)> s_Pending = new List<(string, LoadSceneMode, AsyncOperation)>();

        // Scene names in "build settings" order; loading a name not listed appends it (host may fill this).
        public static readonly List<string> BuildSceneNames = new List<string>();
        // Host/stand-in facing: called when a scene has been loaded and made active, before sceneLoaded is raised,
        // so the game's stand-in can put the scene's objects into it.
        public static event Action<Scene> sceneBuilding;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        static SceneManager()
        {
            // Play starts in a scene named title whatever BuildSceneNames holds, whereas Unity
            // starts in the first scene of the build settings.
            s_Active = new Scene.Data { handle = s_NextHandle++, name = "title", buildIndex = Index("title") };
            s_Scenes.Add(s_Active);
        }
        static int Index(string name)
        {
            int i = BuildSceneNames.IndexOf(name);
            if (i < 0) { BuildSceneNames.Add(name); i = BuildSceneNames.Count - 1; }
            return i;
        }

        internal static Scene.Data ActiveData => s_Active;
        internal static Scene.Data DdolScene => s_Ddol;

        public static Scene GetActiveScene() => new Scene(s_Active);

        public static bool SetActiveScene(Scene scene)
        {
            var d = scene.m_Data;
            if (d == null || !d.isLoaded || !s_Scenes.Contains(d)) return false;
            if (ReferenceEquals(d, s_Active)) return true;
            var old = s_Active;
            s_Active = d;
            activeSceneChanged?.Invoke(new Scene(old), new Scene(d));
            return true;
        }

        public static Scene CreateScene(string sceneName) => CreateScene(sceneName, new CreateSceneParameters());
        public static Scene CreateScene(string sceneName, CreateSceneParameters parameters)
        {
            if (s_Scenes.Any(s => s.name == sceneName)) throw new ArgumentException("A scene named '" + sceneName + "' already exists");
            var d = new Scene.Data { handle = s_NextHandle++, name = sceneName, buildIndex = -1 };
            s_Scenes.Add(d);
            return new Scene(d);
        }

        internal static void ProcessPending()
        {
            var list = s_Pending.ToArray();
            foreach (var p in list)
            {
                if (!p.op.allowSceneActivation) continue;
                s_Pending.Remove(p);
                LoadNow(p.name, p.mode);
                p.op.Complete();
            }
        }

        // Loads an empty scene named sceneName right now (host/stand-in facing).
        public static Scene LoadSceneNow(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            LoadNow(sceneName, mode);
            return new Scene(s_Active);
        }

        static void LoadNow(string name, LoadSceneMode mode)
        {
            // Unity loads the scene asset's objects and fails for a name not in the build
            // settings. Here the scene starts empty and the name is appended.
            var d = new Scene.Data { handle = s_NextHandle++, name = name, path = "Assets/Scenes/" + name + ".unity", buildIndex = Index(name) };
            s_Scenes.Add(d);
            if (mode == LoadSceneMode.Single)
            {
                var olds = s_Scenes.Where(s => !ReferenceEquals(s, d)).ToArray();
                var old = s_Active;
                s_Active = d;
                Time.s_LevelLoadTime = Time.s_Time;
                activeSceneChanged?.Invoke(new Scene(old), new Scene(d));
                foreach (var o in olds) UnloadNow(o);
            }
            sceneBuilding?.Invoke(new Scene(d));
            sceneLoaded?.Invoke(new Scene(d), mode);
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var d = scene.m_Data;
            if (d == null || !s_Scenes.Contains(d)) return null;
            if (s_Scenes.Count(s => s.isLoaded) <= 1) { Debug.LogWarning("Unloading the last loaded scene " + d.name + " is not supported."); return null; }
            // The scene is torn down at once and an already finished operation is returned,
            // whereas Unity unloads over later frames.
            UnloadNow(d);
            return AsyncOperation.Done();
        }

        static void UnloadNow(Scene.Data d)
        {
            if (!s_Scenes.Contains(d)) return;
            foreach (var g in new Scene(d).GetRootGameObjects()) Engine.DestroyNow(g);
            d.isLoaded = false;
            s_Scenes.Remove(d);
            if (ReferenceEquals(s_Active, d))
            {
                var next = s_Scenes.FirstOrDefault(s => s.isLoaded);
                if (next != null) { s_Active = next; activeSceneChanged?.Invoke(new Scene(d), new Scene(next)); }
            }
            sceneUnloaded?.Invoke(new Scene(d));
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DorroRa
{
    /// <summary>
    /// The scene change to "pelvitia" that ChangeSceneHook diverts here: a new scene of that name
    /// becomes active, the old one is left, and the stage is built into it.
    /// </summary>
    public static class PelvitiaSceneLoad
    {
        public static object Begin()
        {
            Scene old = SceneManager.GetActiveScene();
            // A scene name can be loaded only once, so a reload of this stage clears the old
            // stage out of its scene and builds into it again.
            if (old.name == PelvitiaPlugin.SceneName)
                foreach (GameObject go in old.GetRootGameObjects()) Object.DestroyImmediate(go);
            else
            {
                SceneManager.SetActiveScene(SceneManager.CreateScene(PelvitiaPlugin.SceneName));
                if (old.IsValid()) SceneManager.UnloadSceneAsync(old);
            }
            IEnumerator routine = StageBuilder.Build();
            // Chunked: PelvitiaLoader steps the routine over frames behind the splash. Otherwise
            // the whole build runs now, in this frame.
            if (PelvitiaPlugin.ChunkedBuild.Value)
            {
                PelvitiaLoader loader = PelvitiaLoader.Run(routine);
                return new PelvitiaNetworkManagerAccess.PelvitiaChangeOp(() => loader.Done);
            }
            while (routine.MoveNext()) { }
            PelvitiaTime.Mark("loader_done", "frames=0 (single-frame build)");
            return new PelvitiaNetworkManagerAccess.PelvitiaChangeOp(() => true);
        }
    }
}

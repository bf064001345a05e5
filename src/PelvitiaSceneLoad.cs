using System.Collections;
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
            Scene scene = SceneManager.CreateScene(PelvitiaPlugin.SceneName);
            SceneManager.SetActiveScene(scene);
            if (old.IsValid()) SceneManager.UnloadSceneAsync(old);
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

using System.IO;
using BepInEx;
using RoR2;

namespace DorroRa
{
    /// <summary>
    /// The first stage 5 after installing is Pelvitia, once: the run's stage-5 pick is replaced
    /// when the exit begins, and a flag file in the config folder records that it happened.
    /// Deleting the file re-arms it.
    /// </summary>
    public static class FirstStage5
    {
        public static bool Enabled;
        public static string FlagFile => Path.Combine(Paths.ConfigPath, PelvitiaPlugin.Guid + ".firstrun.flag");

        public static void Install()
        {
            if (!Enabled) return;
            SceneExitController.onBeginExit += _ =>
            {
                var run = Run.instance;
                if (!run || !run.nextStageScene || run.nextStageScene.stageOrder != 5 || run.nextStageScene == PelvitiaPlugin.Def) return;
                if (File.Exists(FlagFile)) return;
                PelvitiaPlugin.Log("FIRSTRUN stage 5 is Pelvitia (instead of " + run.nextStageScene.cachedName + "); flag " + FlagFile);
                run.nextStageScene = PelvitiaPlugin.Def;
                File.WriteAllText(FlagFile, "Pelvitia was shown as the first stage 5. Delete this file to see it again.\n");
            };
        }
    }
}

// Stand-in for the generated MonoMod hook class On.RoR2.SceneDirector (hook events run as a chain by Run_*) — not generated from the game.
namespace On.RoR2
{
    public static partial class SceneDirector
    {
        public delegate void orig_PopulateScene(global::RoR2.SceneDirector self);
        public delegate void hook_PopulateScene(orig_PopulateScene orig, global::RoR2.SceneDirector self);
        public static event hook_PopulateScene PopulateScene;

        /// <summary>
        /// Stub-only, like the other Run_ methods here: hooks run when stubbed code calls them, not
        /// through a detour on the game method.
        /// </summary>
        public static void Run_PopulateScene(orig_PopulateScene plain, global::RoR2.SceneDirector self)
        {
            var hooks = HookList.Of<hook_PopulateScene>(PopulateScene);
            void Step(int i, global::RoR2.SceneDirector s)
            {
                if (i < 0) plain(s);
                else hooks[i](x => Step(i - 1, x), s);
            }
            Step(hooks.Length - 1, self);
        }

        public delegate void orig_PlaceTeleporter(global::RoR2.SceneDirector self);
        public delegate void hook_PlaceTeleporter(orig_PlaceTeleporter orig, global::RoR2.SceneDirector self);
        public static event hook_PlaceTeleporter PlaceTeleporter;

        public static void Run_PlaceTeleporter(orig_PlaceTeleporter plain, global::RoR2.SceneDirector self)
        {
            var hooks = HookList.Of<hook_PlaceTeleporter>(PlaceTeleporter);
            void Step(int i, global::RoR2.SceneDirector s)
            {
                if (i < 0) plain(s);
                else hooks[i](x => Step(i - 1, x), s);
            }
            Step(hooks.Length - 1, self);
        }
    }
}

// Stand-in for the generated MonoMod hook class On.RoR2.DirectorCore (hook events run as a chain by Run_*) — not generated from the game.
namespace On.RoR2
{
    public static partial class DirectorCore
    {
        public delegate UnityEngine.GameObject orig_TrySpawnObject(global::RoR2.DirectorCore self, global::RoR2.DirectorSpawnRequest directorSpawnRequest);
        public delegate UnityEngine.GameObject hook_TrySpawnObject(orig_TrySpawnObject orig, global::RoR2.DirectorCore self, global::RoR2.DirectorSpawnRequest directorSpawnRequest);
        public static event hook_TrySpawnObject TrySpawnObject;

        /// <summary>
        /// Stub-only: hooks run when stubbed code calls this, not through a detour on the game
        /// method.
        /// </summary>
        public static UnityEngine.GameObject Run_TrySpawnObject(orig_TrySpawnObject plain, global::RoR2.DirectorCore self, global::RoR2.DirectorSpawnRequest directorSpawnRequest)
        {
            var hooks = HookList.Of<hook_TrySpawnObject>(TrySpawnObject);
            UnityEngine.GameObject Step(int i, global::RoR2.DirectorCore s, global::RoR2.DirectorSpawnRequest r) =>
                i < 0 ? plain(s, r) : hooks[i]((s2, r2) => Step(i - 1, s2, r2), s, r);
            return Step(hooks.Length - 1, self, directorSpawnRequest);
        }
    }
}

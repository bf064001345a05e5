// Stand-in for the generated MonoMod hook class On.RoR2.GlobalEventManager (hook events run as a chain by Run_*) — not generated from the game.
namespace On.RoR2
{
    public static partial class GlobalEventManager
    {
        public delegate void orig_OnCharacterHitGroundServer(global::RoR2.GlobalEventManager self, global::RoR2.CharacterBody characterBody, global::RoR2.CharacterMotor.HitGroundInfo hitGroundInfo);
        public delegate void hook_OnCharacterHitGroundServer(orig_OnCharacterHitGroundServer orig, global::RoR2.GlobalEventManager self, global::RoR2.CharacterBody characterBody, global::RoR2.CharacterMotor.HitGroundInfo hitGroundInfo);
        public static event hook_OnCharacterHitGroundServer OnCharacterHitGroundServer;

        /// <summary>
        /// Stub-only: hooks run when stubbed code calls this, not through a detour on the game
        /// method.
        /// </summary>
        public static void Run_OnCharacterHitGroundServer(orig_OnCharacterHitGroundServer plain, global::RoR2.GlobalEventManager self, global::RoR2.CharacterBody characterBody, global::RoR2.CharacterMotor.HitGroundInfo hitGroundInfo)
        {
            var hooks = HookList.Of<hook_OnCharacterHitGroundServer>(OnCharacterHitGroundServer);
            void Step(int i, global::RoR2.GlobalEventManager s, global::RoR2.CharacterBody b, global::RoR2.CharacterMotor.HitGroundInfo h)
            {
                if (i < 0) plain(s, b, h);
                else hooks[i]((s2, b2, h2) => Step(i - 1, s2, b2, h2), s, b, h);
            }
            Step(hooks.Length - 1, self, characterBody, hitGroundInfo);
        }
    }
}

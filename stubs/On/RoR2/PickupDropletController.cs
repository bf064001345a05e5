// Stand-in for the generated MonoMod hook class On.RoR2.PickupDropletController (hook events run as a chain by Run_*) — not generated from the game.
namespace On.RoR2
{
    public static partial class PickupDropletController
    {
        public delegate void orig_OnCollisionEnter(global::RoR2.PickupDropletController self, UnityEngine.Collision collision);
        public delegate void hook_OnCollisionEnter(orig_OnCollisionEnter orig, global::RoR2.PickupDropletController self, UnityEngine.Collision collision);
        public static event hook_OnCollisionEnter OnCollisionEnter;

        /// <summary>
        /// Stub-only, like the other Run_ methods here: hooks run when stubbed code calls them, not
        /// through a detour on the game method.
        /// </summary>
        public static void Run_OnCollisionEnter(orig_OnCollisionEnter plain, global::RoR2.PickupDropletController self, UnityEngine.Collision collision)
        {
            var hooks = HookList.Of<hook_OnCollisionEnter>(OnCollisionEnter);
            void Step(int i, global::RoR2.PickupDropletController s, UnityEngine.Collision c)
            {
                if (i < 0) plain(s, c);
                else hooks[i]((s2, c2) => Step(i - 1, s2, c2), s, c);
            }
            Step(hooks.Length - 1, self, collision);
        }

        public delegate void orig_InitializePickup(global::RoR2.PickupDropletController self);
        public delegate void hook_InitializePickup(orig_InitializePickup orig, global::RoR2.PickupDropletController self);
        public static event hook_InitializePickup InitializePickup;

        public static void Run_InitializePickup(orig_InitializePickup plain, global::RoR2.PickupDropletController self)
        {
            var hooks = HookList.Of<hook_InitializePickup>(InitializePickup);
            void Step(int i, global::RoR2.PickupDropletController s)
            {
                if (i < 0) plain(s);
                else hooks[i](x => Step(i - 1, x), s);
            }
            Step(hooks.Length - 1, self);
        }

        public delegate void orig_Start(global::RoR2.PickupDropletController self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.PickupDropletController self);
        public static event hook_Start Start;

        public static void Run_Start(orig_Start plain, global::RoR2.PickupDropletController self)
        {
            var hooks = HookList.Of<hook_Start>(Start);
            void Step(int i, global::RoR2.PickupDropletController s)
            {
                if (i < 0) plain(s);
                else hooks[i](x => Step(i - 1, x), s);
            }
            Step(hooks.Length - 1, self);
        }
    }
}

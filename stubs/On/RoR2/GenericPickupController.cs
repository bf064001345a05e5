// Stand-in for the generated MonoMod hook class On.RoR2.GenericPickupController (hook events run as a chain by Run_*) — not generated from the game.
namespace On.RoR2
{
    public static partial class GenericPickupController
    {
        public delegate global::RoR2.GenericPickupController orig_CreatePickup(ref global::RoR2.GenericPickupController.CreatePickupInfo createPickupInfo);
        public delegate global::RoR2.GenericPickupController hook_CreatePickup(orig_CreatePickup orig, ref global::RoR2.GenericPickupController.CreatePickupInfo createPickupInfo);
        public static event hook_CreatePickup CreatePickup;

        /// <summary>
        /// Stub-only, like the other Run_ methods here: hooks run when stubbed code calls them, not
        /// through a detour on the game method.
        /// </summary>
        public static global::RoR2.GenericPickupController Run_CreatePickup(orig_CreatePickup plain, ref global::RoR2.GenericPickupController.CreatePickupInfo createPickupInfo)
        {
            var hooks = HookList.Of<hook_CreatePickup>(CreatePickup);
            global::RoR2.GenericPickupController Step(int i, ref global::RoR2.GenericPickupController.CreatePickupInfo info)
            {
                if (i < 0) return plain(ref info);
                return hooks[i]((ref global::RoR2.GenericPickupController.CreatePickupInfo x) => Step(i - 1, ref x), ref info);
            }
            return Step(hooks.Length - 1, ref createPickupInfo);
        }

        public delegate void orig_Start(global::RoR2.GenericPickupController self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.GenericPickupController self);
        public static event hook_Start Start;

        public static void Run_Start(orig_Start plain, global::RoR2.GenericPickupController self)
        {
            var hooks = HookList.Of<hook_Start>(Start);
            void Step(int i, global::RoR2.GenericPickupController s)
            {
                if (i < 0) plain(s);
                else hooks[i](x => Step(i - 1, x), s);
            }
            Step(hooks.Length - 1, self);
        }
    }
}

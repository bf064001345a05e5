// Stand-in for R2API's RecalculateStatsAPI (GetStatCoefficients event; the game's RecalculateStats calls Apply) — not R2API's code.
using System;

namespace R2API
{
    public static partial class RecalculateStatsAPI
    {
        public class StatHookEventArgs : EventArgs
        {
            public float baseHealthAdd, healthMultAdd, baseShieldAdd, shieldMultAdd;
            public float baseRegenAdd, regenMultAdd;
            public float baseMoveSpeedAdd, moveSpeedMultAdd, moveSpeedReductionMultAdd;
            public float baseJumpPowerAdd, jumpPowerMultAdd;
            public float baseDamageAdd, damageMultAdd;
            public float baseAttackSpeedAdd, attackSpeedMultAdd, attackSpeedReductionMultAdd;
            public float critAdd;
            public float armorAdd;
            public float curseAdd;
            public float sprintSpeedAdd;
            public float levelHealthAdd, levelRegenAdd, levelMoveSpeedAdd, levelJumpPowerAdd, levelDamageAdd, levelAttackSpeedAdd, levelCritAdd, levelArmorAdd, levelShieldAdd;
            public int jumpCountAdd;
        }

        public delegate void StatHookEventHandler(global::RoR2.CharacterBody sender, StatHookEventArgs args);

        public static event StatHookEventHandler GetStatCoefficients;

        // Called by the game's CharacterBody.RecalculateStats: collects every subscriber's
        // additions for body into a fresh args object (each subscriber guarded like R2API does)
        // and returns it; the caller folds the sums into its stats.
        public static StatHookEventArgs Apply(global::RoR2.CharacterBody body)
        {
            var args = new StatHookEventArgs();
            Apply(body, args);
            return args;
        }

        public static void Apply(global::RoR2.CharacterBody body, StatHookEventArgs args)
        {
            var handlers = GetStatCoefficients;
            if (handlers == null) return;
            foreach (StatHookEventHandler h in handlers.GetInvocationList())
            {
                try { h(body, args); }
                catch (Exception e) { Console.Out.WriteLine("[Error  : R2API.RecalculateStats] Exception thrown by : " + h.Method.DeclaringType?.Name + "." + h.Method.Name + ":\n" + e); }
            }
        }
    }
}

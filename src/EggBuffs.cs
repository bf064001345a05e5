/*
 * Defines four non-stacking buffs with generated icons and applies their effects. A server grant
 * either arms the ready buff or, if the body is already under the health threshold, fires at once;
 * OnServerDamage fires an armed body once a hit leaves it below the threshold, trading the ready
 * buff for barrier plus timed speed and regeneration buffs. The speed and regeneration come from a
 * stat hook that Create installs, and Create must run first because the grant and damage paths
 * return early while their BuffDef is null. The insight buff is checked on the client, where
 * TickLocal reveals nearby interactables through reflection into ChestRevealer.
 */
using System.Collections.Generic;
using System.Linq;
using R2API;
using RoR2;
using UnityEngine;

namespace DorroRa
{
    public static class EggBuffs
    {
        /// <summary>
        /// Fraction of the health component's combined health below which the armed effect fires:
        /// at 0.30, a fraction of 0.29 triggers it and 0.30 does not.
        /// </summary>
        public static float Threshold = 0.30f;
        /// <summary>
        /// Barrier granted on firing, as a share of full combined health, so 400 full combined
        /// health gives 100 barrier.
        /// </summary>
        public static float BarrierFrac = 0.25f;

        /// <summary>
        /// Added to the additive move-speed multiplier while Rush is held.
        /// </summary>
        public static float RushSpeed = 0.30f;
        public static float RushTime = 5f;
        /// <summary>
        /// Added base regen while Recovery is held and the body is out of combat, as a share of max
        /// health, so 500 max health gives 10.
        /// </summary>
        public static float RecoveryRegenFrac = 0.02f;
        public static float RecoveryTime = 12f;

        /// <summary>
        /// While Insight is held, a pulse every 2.5 s reveals interactables within 60 m, for up to
        /// 50 s.
        /// </summary>
        public static float InsightTime = 50f;
        public static float InsightRadius = 60f;
        public static float InsightPulse = 2.5f;

        /// <summary>
        /// These stay null until Create runs, and the grant and damage paths check them before use.
        /// </summary>
        public static BuffDef Ready;
        public static BuffDef Rush;
        public static BuffDef Recovery;
        public static BuffDef Insight;

        public static void Create()
        {
            Ready = Make("bdPelvitiaSecondWind", new Color(1f, 0.78f, 0.35f), Icon(0));
            Rush = Make("bdPelvitiaSecondWindRush", new Color(1f, 0.6f, 0.25f), Icon(1));
            Recovery = Make("bdPelvitiaSecondWindRecovery", new Color(0.6f, 1f, 0.5f), Icon(2));
            Insight = Make("bdPelvitiaInsight", new Color(1f, 0.35f, 0.25f), Icon(3));
            // Runs on each stat recalculation. Recovery regen applies only while outOfCombat, so
            // it pauses during a fight without removing the buff.
            RecalculateStatsAPI.GetStatCoefficients += (self, args) =>
            {
                if (!self) return;
                if (Rush && self.HasBuff(Rush)) args.moveSpeedMultAdd += RushSpeed;
                if (Recovery && self.HasBuff(Recovery) && self.outOfCombat)
                    args.baseRegenAdd += self.maxHealth * RecoveryRegenFrac;
            };
        }

        /// <summary>
        /// Unity's bool conversion drops any def that is null or destroyed.
        /// </summary>
        public static IEnumerable<BuffDef> All =>
            new[] { Ready, Rush, Recovery, Insight }.Where(b => b);

        /// <summary>
        /// All four buffs share these flags: one stack, not a debuff or cooldown, and not hidden.
        /// </summary>
        static BuffDef Make(string n, Color c, Sprite icon)
        {
            var b = ScriptableObject.CreateInstance<BuffDef>();
            b.name = n;
            b.buffColor = c;
            b.canStack = false;
            b.isDebuff = false;
            b.isCooldown = false;
            b.iconSprite = icon;
            b.isHidden = false;
            return b;
        }

        public static void GrantSecondWind(CharacterBody b)
        {
            // Returns without effect off the server, for a missing body, or before Create has
            // built Ready.
            if (!UnityEngine.Networking.NetworkServer.active || !b || !Ready) return;
            // A body already under the threshold fires right away instead of being armed and
            // waiting for the next hit.
            if (b.healthComponent.combinedHealthFraction < Threshold)
            {
                EggNet.Log("SECONDWIND finished below threshold -> fires now");
                Fire(b);
                return;
            }
            b.AddBuff(Ready);
            EggNet.Log($"SECONDWIND ready on {EggNet.BodyName(b)}");
        }

        public static void GrantInsight(CharacterBody b)
        {
            if (!UnityEngine.Networking.NetworkServer.active || !b || !Insight) return;
            b.AddTimedBuff(Insight, InsightTime);
            EggNet.Log($"INSIGHT {InsightTime}s on {EggNet.BodyName(b)}");
        }

        public static void OnServerDamage(DamageReport r)
        {
            var b = r?.victimBody;
            // A null report or victim, a victim without Ready, or a dead victim returns early.
            if (!b || !Ready || !b.HasBuff(Ready) || !b.healthComponent.alive) return;
            if (b.healthComponent.combinedHealthFraction >= Threshold) return;
            Fire(b);
        }

        /// <summary>
        /// Ready is removed first, so each grant fires at most once. The effect is spawned with
        /// transmit set to true and scale 1.5, and only when HealEffect is assigned.
        /// </summary>
        static void Fire(CharacterBody b)
        {
            if (b.HasBuff(Ready)) b.RemoveBuff(Ready);
            var h = b.healthComponent;
            h.AddBarrier(h.fullCombinedHealth * BarrierFrac);
            b.AddTimedBuff(Rush, RushTime);
            b.AddTimedBuff(Recovery, RecoveryTime);
            if (HealEffect)
                EffectManager.SpawnEffect(HealEffect, new EffectData
                {
                    origin = b.corePosition,
                    scale = 1.5f
                }, true);
            EggNet.Log($"SECONDWIND fired on {EggNet.BodyName(b)} hp={h.combinedHealth:0}/{h.fullCombinedHealth:0} barrier={h.barrier:0}");
        }

        /// <summary>
        /// While this is null, Fire skips the visual effect.
        /// </summary>
        public static GameObject HealEffect;

        /// <summary>
        /// nextPulse paces TickLocal, and the reflection results are cached on the first pulse.
        /// Revealed keeps the last count so the log fires only when it changes.
        /// </summary>
        static float nextPulse;
        static System.Type[] revealTypes;
        static System.Reflection.MethodInfo revealM;
        public static int Revealed;

        public static void TickLocal()
        {
            if (!Insight || Time.time < nextPulse) return;
            // The next pulse time advances before the local-body check, so pulses stay 2.5 s apart
            // whether or not the buff is held.
            nextPulse = Time.time + InsightPulse;
            var body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            if (!body || !body.HasBuff(Insight)) return;
            try
            {
                if (revealTypes == null)
                {
                    // TypesToCheck is read with both public and non-public static flags. If it
                    // yields nothing, the purchase and barrel interaction types are used instead.
                    var p = typeof(ChestRevealer).GetProperty("TypesToCheck",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                    revealTypes = (p?.GetValue(null) as IEnumerable<System.Type>)?.ToArray();
                    if (revealTypes == null || revealTypes.Length == 0)
                        revealTypes = new[] { typeof(PurchaseInteraction), typeof(BarrelInteraction) };
                    // If RevealObject is not found, revealM stays null and each pulse counts
                    // objects but reveals nothing.
                    revealM = typeof(ChestRevealer).GetNestedType("RevealedObject",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                        ?.GetMethod("RevealObject",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                    EggNet.Log($"INSIGHT types={string.Join(",", revealTypes.Select(t => t.Name))} reveal={revealM != null}");
                }

                // Comparing squared distances avoids a square root per object: 60 m gives 3600.
                float r2 = InsightRadius * InsightRadius;
                var c = body.corePosition;
                int n = 0;
                foreach (var t in revealTypes)
                    foreach (var o in InstanceTracker.FindInstancesEnumerable(t))
                    {
                        if (o == null) continue;
                        var u = o as MonoBehaviour;
                        if (!u) continue;
                        if ((u.transform.position - c).sqrMagnitude > r2) continue;
                        // Interactables that say they should not show on the scanner are skipped.
                        if (o is IInteractable i && !i.ShouldShowOnScanner()) continue;
                        // Each reveal lasts 2.5 + 0.6 = 3.1 s, which is longer than the pulse
                        // interval, so the next pulse renews it before it lapses.
                        revealM?.Invoke(null, new object[] { u.gameObject, InsightPulse + 0.6f });
                        n++;
                    }
                if (n != Revealed) EggNet.Log($"INSIGHT revealing {n} interactables within {InsightRadius} m");
                Revealed = n;
            }
            catch (System.Exception e)
            {
                EggNet.Log($"INSIGHT pulse failed {e.Message}");
                // After a failure, the next attempt waits 10 s instead of 2.5 s.
                nextPulse = Time.time + 10f;
            }
        }

        /// <summary>
        /// Builds a 64×64 white texture whose alpha is a mask chosen by k. u and v map pixel
        /// centres onto about −1..1: x = 0 gives (0 − 32 + 0.5) / 31.5 = −1, and x = 63 gives 1.
        /// </summary>
        static Sprite Icon(int k)
        {
            var s = 64;
            var t = new Texture2D(s, s, TextureFormat.RGBA32, false);
            var px = new Color32[s * s];
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    float u = (x - s / 2f + 0.5f) / (s / 2f - 0.5f), v = (y - s / 2f + 0.5f) / (s / 2f - 0.5f);
                    float a = 0f;
                    switch (k)
                    {
                        case 0:
                            a = (v < -0.05f && u * u + v * v * 1.6f < 0.72f && u * u + v * v * 1.6f > 0f && v > -0.85f) ? 1f : 0f;
                            if (v >= -0.05f && v < 0.05f && Mathf.Abs(u) < 0.85f) a = 1f;
                            if (v > 0.15f && (Mathf.Abs(u + 0.25f - v * 0.3f) < 0.06f || Mathf.Abs(u - 0.15f - v * 0.3f) < 0.06f) && v < 0.85f)
                                a = 1f;
                            break;
                        case 1:
                            a = ((Mathf.Abs(v - u * 0.9f) < 0.18f && Mathf.Abs(u) < 0.8f) || (Mathf.Abs(v + 0.4f - u * 0.9f) < 0.12f && Mathf.Abs(u) < 0.5f)) ? 1f : 0f;
                            break;
                        case 2: // cross
                            a = ((Mathf.Abs(u) < 0.18f && Mathf.Abs(v) < 0.7f) || (Mathf.Abs(v) < 0.18f && Mathf.Abs(u) < 0.7f)) ? 1f : 0f;
                            break;
                        case 3: // eye
                            float e = u * u / 0.75f + v * v / 0.22f;
                            a = (e < 1f && e > 0.55f) || (u * u + v * v < 0.07f) ? 1f : 0f;
                            break;
                    }
                    // The row-major index matches SetPixels32, where row 0 is the bottom of the
                    // texture.
                    px[y * s + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            t.SetPixels32(px);
            t.Apply();
            // The pivot is at the centre and there are 64 pixels per unit, so the sprite is one
            // unit wide.
            return Sprite.Create(t, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), s);
        }
    }
}

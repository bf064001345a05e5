// Stand-in for RoR2's HealthComponent, DamageInfo, DamageReport and DamageType (health, shield, barrier, damage) — not the game's code.
using System;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0, NonLethal = 1, BypassArmor = 2, BypassOneShotProtection = 4, FallDamage = 8, Silent = 16, BypassBlock = 32,
    }

    public partial class DamageInfo
    {
        public float damage;
        public GameObject attacker;
        public Vector3 position;
        public DamageType damageType;
        public bool rejected;
    }

    public partial class DamageReport
    {
        public DamageInfo damageInfo;
        public HealthComponent victim;
        public CharacterBody victimBody;
        public CharacterMaster victimMaster;
        public GameObject attacker;
        public CharacterBody attackerBody;
        public CharacterMaster attackerMaster;
        public float damageDealt;
        public float combinedHealthBeforeDamage;
        public bool isFallDamage;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            victimBody = victim ? victim.body : null;
            victimMaster = victimBody ? victimBody.master : null;
            attacker = damageInfo?.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            isFallDamage = damageInfo != null && (damageInfo.damageType & DamageType.FallDamage) != 0;
        }
    }

    public partial class HealthComponent : UnityEngine.Networking.NetworkBehaviour
    {
        public float health;
        public float shield;
        public float barrier;
        public bool godMode;
        public float lastHitTime = float.NegativeInfinity;
        public CharacterBody body { get; set; }

        public float fullHealth => body ? body.maxHealth : health;
        public float fullShield => body ? body.maxShield : 0f;
        public float fullBarrier => fullCombinedHealth;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealth => health + shield + barrier;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? Math.Min(1f, combinedHealth / fullCombinedHealth) : 0f;
        public bool alive => health > 0f;
        // The game drains barrier over 30 s of its full amount.
        public float barrierDecayRate => fullBarrier / 30f;

        void Awake()
        {
            if (!body) body = GetComponent<CharacterBody>();
        }

        // Damage goes to barrier first, then shield, then health; armor reduces it unless bypassed.
        public void TakeDamage(DamageInfo damageInfo)
        {
            // There is no server check, unlike the game, whose TakeDamage warns and returns unless
            // the server is active.
            if (damageInfo == null || !alive || godMode || damageInfo.rejected) return;
            float amount = Math.Max(0f, damageInfo.damage);
            if ((damageInfo.damageType & DamageType.FallDamage) != 0 && body && (body.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0) return;
            float armor = body ? body.armor : 0f;
            // Only armor changes the amount here, with no one-shot protection step, so
            // BypassOneShotProtection has no effect, unlike the game, whose TakeDamage also caps a
            // single hit on protected players unless that flag is set.
            if ((damageInfo.damageType & DamageType.BypassArmor) == 0 && armor != 0f)
                amount *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            float before = combinedHealth;
            float left = amount;
            float fromBarrier = Math.Min(barrier, left); barrier -= fromBarrier; left -= fromBarrier;
            float fromShield = Math.Min(shield, left); shield -= fromShield; left -= fromShield;
            health -= left;
            if ((damageInfo.damageType & DamageType.NonLethal) != 0 && health < 1f) health = Math.Min(1f, health + left);
            if (health < 0f) health = 0f;
            lastHitTime = Time.fixedTime;
            var report = new DamageReport(damageInfo, this, before - combinedHealth, before);
            Debug.Log("HealthComponent: " + name + " took " + report.damageDealt.ToString("0.##") + " damage, health "
                      + health.ToString("0.##") + "/" + fullHealth.ToString("0.##") + " barrier " + barrier.ToString("0.##"));
            if (body) body.OnTakeDamageServer(report);
            if (report.attackerBody) report.attackerBody.OnDamageDealt();
            GlobalEventManager.ServerDamageDealt(report);
            if (!alive)
            {
                Debug.Log("HealthComponent: " + name + " died");
                if (GlobalEventManager.instance) GlobalEventManager.instance.OnCharacterDeath(report);
            }
        }

        public void AddBarrier(float value)
        {
            if (!alive) return;
            barrier = Math.Min(fullBarrier, barrier + value);
        }

        void FixedUpdate()
        {
            if (!alive) return;
            float dt = Time.fixedDeltaTime;
            if (barrier > 0f) barrier = Math.Max(0f, barrier - barrierDecayRate * dt);
            if (body && body.regen != 0f && health < fullHealth) health = Math.Max(0f, Math.Min(fullHealth, health + body.regen * dt));
        }
    }
}

// Stand-in for RoR2's CharacterBody (stats, buffs, positions, component links) — not the game's code.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public partial class CharacterBody : UnityEngine.Networking.NetworkBehaviour
    {
        [Flags]
        public enum BodyFlags : uint
        {
            None = 0, IgnoreFallDamage = 1, Mechanical = 2, Masterless = 4, ImmuneToGoo = 8, IsSprinting = 16,
            ResistantToAir = 32, SprintAnyDirection = 64, HasBackstabPassive = 128, ImmuneToExecutes = 256,
            OverheatImmune = 512, Void = 1024, ImmuneToVoidDeath = 2048,
        }

        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = new ReadOnlyCollection<CharacterBody>(instances);
        public static event Action<CharacterBody> onBodyStartGlobal;
        public event Action onRecalculateStats;

        // Seconds without taking damage before a body counts as out of combat / out of danger.
        public const float outOfCombatDelay = 5f, outOfDangerDelay = 7f;

        public string baseNameToken = "";
        public BodyFlags bodyFlags;
        public BodyIndex bodyIndex = BodyIndex.None;
        public HullClassification hullClassification;
        public Transform coreTransform;

        public float baseMaxHealth = 110f, baseRegen = 1f, baseMaxShield, baseMoveSpeed = 7f, baseAcceleration = 80f;
        public float baseJumpPower = 15f, baseDamage = 12f, baseAttackSpeed = 1f, baseCrit = 1f, baseArmor;
        public float sprintingSpeedMultiplier = 1.45f;
        public int baseJumpCount = 1;
        public float levelMaxHealth = 33f, levelRegen = 0.2f, levelMaxShield, levelMoveSpeed, levelJumpPower;
        public float levelDamage = 2.4f, levelAttackSpeed, levelCrit, levelArmor;
        /// <summary>
        /// A plain field here; the game's RecalculateStats takes the level from the team's
        /// experience.
        /// </summary>
        public float level = 1f;

        public float maxHealth { get; private set; }
        public float maxShield { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public int maxJumpCount { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float armor { get; private set; }
        public float cursePenalty { get; private set; } = 1f;

        bool sprinting;
        public bool isSprinting { get => sprinting; set { if (sprinting == value) return; sprinting = value; statsDirty = true; } }
        public float outOfCombatStopwatch { get; private set; } = outOfCombatDelay;
        public float outOfDangerStopwatch { get; private set; } = outOfDangerDelay;
        public bool outOfCombat { get; private set; } = true;
        public bool outOfDanger { get; private set; } = true;
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        /// <summary>
        /// Always true in this stub; in the game it follows the body's network authority.
        /// </summary>
        public bool hasEffectiveAuthority => true;

        public CharacterMaster master { get; set; }
        public HealthComponent healthComponent { get; private set; }
        public CharacterMotor characterMotor { get; private set; }
        public CharacterDirection characterDirection { get; private set; }
        public InputBank inputBank { get; private set; }
        public ModelLocator modelLocator { get; private set; }
        public Rigidbody rigidbody { get; private set; }
        public CapsuleCollider capsule { get; private set; }
        /// <summary>
        /// Here the team comes from the master, so a body with no master gets TeamIndex.None; the
        /// game reads it from the body's TeamComponent.
        /// </summary>
        public TeamIndex teamIndex => master ? master.teamIndex : TeamIndex.None;

        // Feet: the bottom of the capsule (or the transform when the body has none).
        public Vector3 footPosition
        {
            get
            {
                var c = capsule ? capsule : GetComponent<CapsuleCollider>();
                if (!c) return transform.position;
                Vector3 centre = transform.TransformPoint(c.center);
                return centre - transform.up * (c.height * 0.5f * transform.lossyScale.y);
            }
        }
        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;
        // Moves the body so its feet stand at the given point (the game's spawn/teleport helpers do the same sum).
        public void SetFootPosition(Vector3 foot)
        {
            Vector3 p = foot + (transform.position - footPosition);
            if (characterMotor && characterMotor.Motor) characterMotor.Motor.SetPosition(p, true);
            else transform.position = p;
        }

        // --- buffs ---
        public struct TimedBuff { public BuffIndex buffIndex; public float timer; }
        int[] buffs = new int[0];
        readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();
        bool statsDirty = true;

        int[] Buffs()
        {
            int n = Math.Max(BuffCatalog.buffCount, buffs.Length);
            if (buffs.Length < n) Array.Resize(ref buffs, n);
            return buffs;
        }

        public void AddBuff(BuffDef def) { if (def) AddBuff(def.buffIndex); }
        public void AddBuff(BuffIndex index)
        {
            // No server check here; the game's AddBuff only works on the server and warns when
            // called on a client.
            if (index == BuffIndex.None) return;
            var def = BuffCatalog.GetBuffDef(index);
            int i = (int)index;
            if (i >= Buffs().Length) Array.Resize(ref buffs, i + 1);
            if (def && !def.canStack && buffs[i] > 0) return;
            buffs[i]++;
            // Stats are recalculated right away; the game only marks them dirty on a buff change
            // and recalculates on its next FixedUpdate.
            OnBuffsChanged();
        }
        public void RemoveBuff(BuffDef def) { if (def) RemoveBuff(def.buffIndex); }
        public void RemoveBuff(BuffIndex index)
        {
            int i = (int)index;
            if (index == BuffIndex.None || i >= Buffs().Length || buffs[i] <= 0) return;
            buffs[i]--;
            OnBuffsChanged();
        }
        public void AddTimedBuff(BuffDef def, float duration) { if (def) AddTimedBuff(def.buffIndex, duration); }
        public void AddTimedBuff(BuffIndex index, float duration)
        {
            if (index == BuffIndex.None) return;
            var def = BuffCatalog.GetBuffDef(index);
            // A non-stacking buff only refreshes its timer to the longer duration.
            if (!(def && def.canStack))
                for (int k = 0; k < timedBuffs.Count; k++)
                    if (timedBuffs[k].buffIndex == index)
                    {
                        var t = timedBuffs[k]; t.timer = Math.Max(t.timer, duration); timedBuffs[k] = t;
                        if (!HasBuff(index)) AddBuff(index);
                        return;
                    }
            timedBuffs.Add(new TimedBuff { buffIndex = index, timer = duration });
            AddBuff(index);
        }
        public bool HasBuff(BuffDef def) => def && HasBuff(def.buffIndex);
        public bool HasBuff(BuffIndex index) => GetBuffCount(index) > 0;
        public int GetBuffCount(BuffIndex index) => index >= 0 && (int)index < buffs.Length ? buffs[(int)index] : 0;
        public IEnumerable<BuffIndex> activeBuffsList
        {
            get { for (int i = 0; i < buffs.Length; i++) if (buffs[i] > 0) yield return (BuffIndex)i; }
        }
        // Recalculated at once, so a stat read right after a buff change already sees it.
        void OnBuffsChanged() { statsDirty = true; RecalculateStats(); }

        // --- stats ---

        public void RecalculateStats()
        {
            statsDirty = false;
            float lv = level - 1f;
            // Only the R2API hooks add to the base and level values; the game's RecalculateStats
            // also folds in the inventory's items and the active buffs.
            var a = R2API.RecalculateStatsAPI.Apply(this);
            float oldMax = maxHealth, oldShield = maxShield;
            maxHealth = (baseMaxHealth + levelMaxHealth * lv + a.baseHealthAdd + a.levelHealthAdd * lv) * (1f + a.healthMultAdd);
            maxShield = (baseMaxShield + levelMaxShield * lv + a.baseShieldAdd + a.levelShieldAdd * lv) * (1f + a.shieldMultAdd);
            regen = (baseRegen + levelRegen * lv + a.baseRegenAdd + a.levelRegenAdd * lv) * (1f + a.regenMultAdd);
            float speed = (baseMoveSpeed + levelMoveSpeed * lv + a.baseMoveSpeedAdd + a.levelMoveSpeedAdd * lv)
                          * (1f + a.moveSpeedMultAdd) / (1f + a.moveSpeedReductionMultAdd);
            if (isSprinting) speed *= sprintingSpeedMultiplier + a.sprintSpeedAdd;
            moveSpeed = speed;
            acceleration = baseMoveSpeed > 0f ? moveSpeed / baseMoveSpeed * baseAcceleration : baseAcceleration;
            jumpPower = (baseJumpPower + levelJumpPower * lv + a.baseJumpPowerAdd + a.levelJumpPowerAdd * lv) * (1f + a.jumpPowerMultAdd);
            maxJumpCount = baseJumpCount + a.jumpCountAdd;
            damage = (baseDamage + levelDamage * lv + a.baseDamageAdd + a.levelDamageAdd * lv) * (1f + a.damageMultAdd);
            attackSpeed = (baseAttackSpeed + levelAttackSpeed * lv + a.baseAttackSpeedAdd + a.levelAttackSpeedAdd * lv)
                          * (1f + a.attackSpeedMultAdd) / (1f + a.attackSpeedReductionMultAdd);
            crit = baseCrit + levelCrit * lv + a.critAdd + a.levelCritAdd * lv;
            armor = baseArmor + levelArmor * lv + a.armorAdd + a.levelArmorAdd * lv;
            cursePenalty = 1f + a.curseAdd;
            if (cursePenalty > 1f) maxHealth /= cursePenalty;
            // A rise in max health/shield is granted as health/shield, like the game does.
            var hc = healthComponent;
            if (hc)
            {
                if (maxHealth > oldMax && oldMax > 0f) hc.health += maxHealth - oldMax;
                if (maxShield > oldShield) hc.shield += maxShield - oldShield;
                hc.health = Math.Min(hc.health, maxHealth);
                hc.shield = Math.Min(hc.shield, maxShield);
            }
            onRecalculateStats?.Invoke();
        }

        // Damage taken resets the combat and danger timers (HealthComponent calls this).
        public void OnTakeDamageServer(DamageReport report)
        {
            if (report == null || report.damageDealt <= 0f) return;
            outOfCombatStopwatch = 0f;
            outOfDangerStopwatch = 0f;
            UpdateCombatFlags();
        }
        public void OnDamageDealt() { outOfCombatStopwatch = 0f; UpdateCombatFlags(); }

        void UpdateCombatFlags()
        {
            bool oc = outOfCombatStopwatch >= outOfCombatDelay, od = outOfDangerStopwatch >= outOfDangerDelay;
            if (oc != outOfCombat || od != outOfDanger) { outOfCombat = oc; outOfDanger = od; statsDirty = true; }
        }

        // --- lifecycle ---
        void Awake()
        {
            LinkComponents();
            RecalculateStats();
            if (healthComponent && healthComponent.health <= 0f) { healthComponent.health = maxHealth; healthComponent.shield = maxShield; }
        }

        internal void LinkComponents()
        {
            healthComponent = GetComponent<HealthComponent>();
            characterMotor = GetComponent<CharacterMotor>();
            characterDirection = GetComponent<CharacterDirection>();
            inputBank = GetComponent<InputBank>();
            modelLocator = GetComponent<ModelLocator>();
            rigidbody = GetComponent<Rigidbody>();
            capsule = GetComponent<CapsuleCollider>();
            if (healthComponent) healthComponent.body = this;
            if (characterMotor) characterMotor.body = this;
        }

        void OnEnable() { if (!instances.Contains(this)) instances.Add(this); }
        void OnDisable() { instances.Remove(this); }

        void Start()
        {
            RecalculateStats();
            onBodyStartGlobal?.Invoke(this);
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            for (int k = timedBuffs.Count - 1; k >= 0; k--)
            {
                var t = timedBuffs[k];
                t.timer -= dt;
                if (t.timer > 0f) { timedBuffs[k] = t; continue; }
                timedBuffs.RemoveAt(k);
                RemoveBuff(t.buffIndex);
            }
            outOfCombatStopwatch += dt;
            outOfDangerStopwatch += dt;
            UpdateCombatFlags();
            if (statsDirty) RecalculateStats();
        }
    }
}

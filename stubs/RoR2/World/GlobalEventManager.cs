// Stand-in for RoR2's GlobalEventManager (damage/death events, the server's hit-ground handling with fall damage) — not the game's code.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance { get; private set; }
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathGlobal;
        public static event Action<DamageReport> onClientDamageNotified;
        public static event Action<CharacterBody, CharacterMotor.HitGroundInfo> onCharacterHitGroundGlobal;

        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }

        public static void ServerDamageDealt(DamageReport damageReport)
        {
            if (damageReport == null) return;
            onServerDamageDealt?.Invoke(damageReport);
            // The client notice fires straight from this server call in this stub; in the game it
            // fires on each client when the damage-dealt network message arrives there.
            onClientDamageNotified?.Invoke(damageReport);
        }

        public void OnCharacterDeath(DamageReport damageReport)
        {
            if (damageReport == null) return;
            onCharacterDeathGlobal?.Invoke(damageReport);
        }

        public void OnCharacterHitGroundServer(CharacterBody characterBody, CharacterMotor.HitGroundInfo hitGroundInfo) =>
            On.RoR2.GlobalEventManager.Run_OnCharacterHitGroundServer((self, b, info) => self.OnCharacterHitGroundServerPlain(b, info), this, characterBody, hitGroundInfo);

        // A hard landing hurts: the fall speed beyond a safe margin over the jump speed costs a share of full health.
        private void OnCharacterHitGroundServerPlain(CharacterBody characterBody, CharacterMotor.HitGroundInfo hitGroundInfo)
        {
            if (!NetworkServer.active || !characterBody) return;
            onCharacterHitGroundGlobal?.Invoke(characterBody, hitGroundInfo);
            if ((characterBody.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0) return;
            var hc = characterBody.healthComponent;
            if (!hc) return;
            float fall = -hitGroundInfo.velocity.y;
            float safe = characterBody.jumpPower + 20f;
            if (fall <= safe) return;
            float fraction = Math.Min((fall - safe) / 60f, 1f) * 0.8f;
            float damage = fraction * hc.fullCombinedHealth;
            if (damage <= 0f) return;
            hc.TakeDamage(new DamageInfo
            {
                damage = damage,
                position = characterBody.footPosition,
                damageType = DamageType.NonLethal | DamageType.FallDamage | DamageType.BypassArmor,
            });
        }
    }
}

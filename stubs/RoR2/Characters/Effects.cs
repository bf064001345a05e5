// Stand-in for RoR2's EffectManager and EffectData (spawns the effect prefab at the origin and logs it) — not the game's code.
using UnityEngine;

namespace RoR2
{
    public partial class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public Vector3 start;
        public EffectData() { }
    }

    public static partial class EffectManager
    {
        // Seconds an effect instance lives before it is destroyed.
        public static float effectLifetime = 2f;
        public static int spawnedCount;

        public static GameObject SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return null;
            var go = Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            if (!go.activeSelf) go.SetActive(true);
            go.transform.localScale = effectPrefab.transform.localScale * effectData.scale;
            spawnedCount++;
            Debug.Log("EffectManager: spawned effect " + effectPrefab.name + " at " + effectData.origin + " scale " + effectData.scale);
            Object.Destroy(go, effectLifetime);
            return go;
        }
    }
}

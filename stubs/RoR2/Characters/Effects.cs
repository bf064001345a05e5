// Stand-in for RoR2's EffectManager and EffectData (spawns the effect prefab at the origin and logs it) — not the game's code.
using UnityEngine;

namespace RoR2
{
    public partial class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public Color32 color = new Color32(255, 255, 255, 255);
        public Vector3 start;
        public EffectData() { }
        public EffectData Clone() => (EffectData)MemberwiseClone();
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

        public static void SimpleEffect(GameObject effectPrefab, Vector3 position, Quaternion rotation, bool transmit)
            => SpawnEffect(effectPrefab, new EffectData { origin = position, rotation = rotation }, transmit);
        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit)
        {
            if (!obj) return;
            var ml = obj.GetComponent<ModelLocator>();
            var cl = ml && ml.modelTransform ? ml.modelTransform.GetComponent<ChildLocator>() : null;
            var t = cl ? cl.FindChild(muzzleName) : null;
            SimpleEffect(effectPrefab, t ? t.position : obj.transform.position, Quaternion.identity, transmit);
        }
    }
}

// Stand-in for RoR2's CharacterModel, ModelLocator, ChildLocator and item display rules — not the game's code.
using System;
using UnityEngine;

namespace RoR2
{
    public enum ItemDisplayRuleType { ParentedPrefab, LimbMask }

    [Serializable]
    public partial struct ItemDisplayRule
    {
        public ItemDisplayRuleType ruleType;
        public GameObject followerPrefab;
        public string childName;
        public Vector3 localPos;
        public Vector3 localAngles;
        public Vector3 localScale;
    }

    [Serializable]
    public partial struct DisplayRuleGroup
    {
        public ItemDisplayRule[] rules;
        public static readonly DisplayRuleGroup empty = default;
    }

    public partial class ItemDisplayRuleSet : ScriptableObject
    {
        [Serializable]
        public struct KeyAssetRuleGroup { public UnityEngine.Object keyAsset; public DisplayRuleGroup displayRuleGroup; }
        public KeyAssetRuleGroup[] keyAssetRuleGroups = new KeyAssetRuleGroup[0];
        // Stand-in addition: groups keyed by the name of a RoR2Content.Equipment field, resolved when asked (the defs come later, at boot).
        [Serializable]
        public struct NamedRuleGroup { public string equipmentName; public DisplayRuleGroup displayRuleGroup; }
        public NamedRuleGroup[] namedRuleGroups = new NamedRuleGroup[0];
        public DisplayRuleGroup GetEquipmentDisplayRuleGroup(EquipmentIndex equipmentIndex)
        {
            foreach (var g in keyAssetRuleGroups)
                if (g.keyAsset is EquipmentDef e && e && e.equipmentIndex == equipmentIndex && equipmentIndex != EquipmentIndex.None) return g.displayRuleGroup;
            foreach (var n in namedRuleGroups)
                if (typeof(RoR2Content.Equipment).GetField(n.equipmentName)?.GetValue(null) is EquipmentDef d && d
                    && d.equipmentIndex == equipmentIndex && equipmentIndex != EquipmentIndex.None) return n.displayRuleGroup;
            return DisplayRuleGroup.empty;
        }
    }

    public partial class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
        }
        public CharacterBody body;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        void Awake()
        {
            if (!body) body = GetComponentInParent<CharacterBody>();
            // A copied model whose renderer links still point into the original is pointed at its own renderers (matched by object name).
            for (int i = 0; i < baseRendererInfos.Length; i++)
            {
                var r = baseRendererInfos[i].renderer;
                if (!r || r.transform.IsChildOf(transform)) continue;
                baseRendererInfos = (RendererInfo[])baseRendererInfos.Clone();
                foreach (var own in GetComponentsInChildren<Renderer>(true))
                    if (own.gameObject.name == r.gameObject.name) { baseRendererInfos[i].renderer = own; break; }
            }
        }
    }

    public partial class ModelLocator : MonoBehaviour
    {
        /// <summary>
        /// Nothing in this stub reparents or moves the model, so dontDetatchFromParent has no
        /// effect, unlike the game, whose ModelLocator detaches the model from the body unless that
        /// flag is set and keeps it following the body.
        /// </summary>
        public Transform modelTransform;
        public Transform modelBaseTransform;
        public bool dontDetatchFromParent;
    }

    public partial class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair { public string name; public Transform transform; }
        public NameTransformPair[] transformPairs = new NameTransformPair[0];
        public int Count => transformPairs.Length;

        // A copied model whose pairs still point into the original is pointed at its own children (matched by name).
        void Awake()
        {
            Transform[] own = null;
            for (int i = 0; i < transformPairs.Length; i++)
            {
                var t = transformPairs[i].transform;
                if (!t || t.IsChildOf(transform)) continue;
                if (own == null) { own = GetComponentsInChildren<Transform>(true); transformPairs = (NameTransformPair[])transformPairs.Clone(); }
                foreach (var o in own) if (o.name == t.name) { transformPairs[i].transform = o; break; }
            }
        }
        public int FindChildIndex(string childName)
        {
            for (int i = 0; i < transformPairs.Length; i++) if (transformPairs[i].name == childName) return i;
            return -1;
        }
        public Transform FindChild(string childName) { int i = FindChildIndex(childName); return i < 0 ? null : transformPairs[i].transform; }
    }
}

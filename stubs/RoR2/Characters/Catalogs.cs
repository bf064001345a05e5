// Stand-in for RoR2's BodyCatalog, BuffCatalog, BuffDef, BuffIndex and BodyIndex (survivor body prefabs by name, registered buffs) — not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum BuffIndex { None = -1 }
    public enum BodyIndex { None = -1 }

    public partial class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public Sprite iconSprite;
        public Color buffColor = new Color(1f, 1f, 1f, 1f);
        public bool canStack;
        public bool isDebuff;
        public bool isCooldown;
        public bool isHidden;
    }

    public static partial class BuffCatalog
    {
        static BuffDef[] defs = new BuffDef[0];
        static readonly Dictionary<string, BuffIndex> byName = new Dictionary<string, BuffIndex>();
        public static BuffDef[] buffDefs => defs;
        public static int buffCount => defs.Length;

        // Registration from the content packs (RoR2Application.Boot calls this): each def gets its index in this array.
        public static void SetBuffDefs(BuffDef[] newDefs)
        {
            defs = (newDefs ?? new BuffDef[0]).Where(d => d).Distinct().ToArray();
            byName.Clear();
            for (int i = 0; i < defs.Length; i++)
            {
                defs[i].buffIndex = (BuffIndex)i;
                if (!string.IsNullOrEmpty(defs[i].name) && !byName.ContainsKey(defs[i].name)) byName[defs[i].name] = (BuffIndex)i;
            }
        }
        public static BuffDef GetBuffDef(BuffIndex index) => index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;
        public static BuffIndex FindBuffIndex(string name) => name != null && byName.TryGetValue(name, out var i) ? i : BuffIndex.None;
    }

    // Survivor bodies by name, made on first use as inactive prefabs with the components a body carries and a humanoid skinned rig.
    public static partial class BodyCatalog
    {
        public struct BodyData
        {
            public string name, token;
            public float radius, height, health, speed, jump;
            public bool big;
            public BodyData(string name, string token, float health, float radius = 0.5f, float height = 1.82f, bool big = false, float speed = 7f, float jump = 15f)
            { this.name = name; this.token = token; this.health = health; this.radius = radius; this.height = height; this.big = big; this.speed = speed; this.jump = jump; }
        }

        // Plain data for the bodies the flow names: the vanilla survivors and the modded ones the plug-in knows by name.
        public static readonly BodyData[] knownBodies =
        {
            new BodyData("CommandoBody", "COMMANDO_BODY_NAME", 110f),
            new BodyData("HuntressBody", "HUNTRESS_BODY_NAME", 90f),
            new BodyData("ToolbotBody", "TOOLBOT_BODY_NAME", 200f, 1.4f, 3f, true),
            new BodyData("EngiBody", "ENGI_BODY_NAME", 130f),
            new BodyData("MageBody", "MAGE_BODY_NAME", 100f),
            new BodyData("MercBody", "MERC_BODY_NAME", 110f),
            new BodyData("TreebotBody", "TREEBOT_BODY_NAME", 200f, 1.0f, 2.6f, true),
            new BodyData("LoaderBody", "LOADER_BODY_NAME", 160f),
            new BodyData("CrocoBody", "CROCO_BODY_NAME", 160f, 1.2f, 2.4f, true),
            new BodyData("CaptainBody", "CAPTAIN_BODY_NAME", 110f),
            new BodyData("HereticBody", "HERETIC_BODY_NAME", 440f, 0.8f, 2.4f, true),
            new BodyData("RailgunnerBody", "RAILGUNNER_BODY_NAME", 110f),
            new BodyData("VoidSurvivorBody", "VOIDSURVIVOR_BODY_NAME", 130f),
            new BodyData("SeekerBody", "SEEKER_BODY_NAME", 110f),
            new BodyData("FalseSonBody", "FALSESON_BODY_NAME", 180f, 0.6f, 2.2f),
            new BodyData("ChefBody", "CHEF_BODY_NAME", 130f),
            new BodyData("DroneTechBody", "DRONETECH_BODY_NAME", 110f),
            new BodyData("MadaraBody", "MADARA_BODY_NAME", 110f),
            new BodyData("ReanimatedMadaraBody", "REANIMATEDMADARA_BODY_NAME", 110f),
            new BodyData("HiruzenBody", "HIRUZEN_BODY_NAME", 110f),
            new BodyData("YoungSasukeBody", "YOUNGSASUKE_BODY_NAME", 110f, 0.45f, 1.6f),
            new BodyData("ItachiBody", "ITACHI_BODY_NAME", 110f),
            new BodyData("PainBody", "PAIN_BODY_NAME", 110f),
            new BodyData("MightGuyBody", "MIGHTGUY_BODY_NAME", 110f),
            new BodyData("HenryYoungNejiBody", "HENRYYOUNGNEJI_BODY_NAME", 110f, 0.45f, 1.6f),
            new BodyData("HenryTobiramaBody", "HENRYTOBIRAMA_BODY_NAME", 110f),
            new BodyData("HenryJiraiyaBody", "HENRYJIRAIYA_BODY_NAME", 110f),
            new BodyData("HenryAsumaBody", "HENRYASUMA_BODY_NAME", 110f),
            new BodyData("ShikamaruBody", "SHIKAMARU_BODY_NAME", 110f),
            new BodyData("GaaraBody", "GAARA_BODY_NAME", 110f),
            new BodyData("DeidaraBody", "DEIDARA_BODY_NAME", 110f),
        };

        static readonly List<GameObject> prefabs = new List<GameObject>();
        static readonly Dictionary<string, int> byName = new Dictionary<string, int>();
        static bool built;

        static void Ensure()
        {
            if (built) return;
            built = true;
            // Bodies are built from the plain table on the first lookup or registration; in the
            // game the catalog is filled from the loaded content packs during startup.
            foreach (var d in knownBodies) Register(Build(d));
        }

        // Adds a body prefab (e.g. from a content pack); its CharacterBody gets the next index.
        public static BodyIndex RegisterBodyPrefab(GameObject prefab)
        {
            Ensure();
            return Register(prefab);
        }

        static BodyIndex Register(GameObject prefab)
        {
            if (!prefab) return BodyIndex.None;
            if (byName.TryGetValue(prefab.name, out int old)) { prefabs[old] = prefab; Index(prefab, old); return (BodyIndex)old; }
            prefabs.Add(prefab);
            byName[prefab.name] = prefabs.Count - 1;
            Index(prefab, prefabs.Count - 1);
            return (BodyIndex)(prefabs.Count - 1);
        }

        static void Index(GameObject prefab, int i) { var b = prefab.GetComponent<CharacterBody>(); if (b) b.bodyIndex = (BodyIndex)i; }

        public static BodyIndex FindBodyIndex(string bodyName) { Ensure(); return bodyName != null && byName.TryGetValue(bodyName, out int i) ? (BodyIndex)i : BodyIndex.None; }
        public static GameObject FindBodyPrefab(string bodyName) => GetBodyPrefab(FindBodyIndex(bodyName));
        public static GameObject GetBodyPrefab(BodyIndex index) { Ensure(); return index >= 0 && (int)index < prefabs.Count ? prefabs[(int)index] : null; }

        // --- prefab building ---

        static Transform Child(Transform parent, string name, Vector3 localPos)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            return go.transform;
        }

        /// <summary>
        /// Builds a placeholder body at runtime. The game's survivor bodies are authored prefabs
        /// with their own models and more components, such as a skill locator and a team component.
        /// </summary>
        public static GameObject Build(BodyData d)
        {
            var go = new GameObject(d.name);
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.layer = LayerIndex.playerBody.intVal;
            go.AddComponent<NetworkIdentity>();

            var cap = go.AddComponent<CapsuleCollider>();
            cap.radius = d.radius;
            cap.height = d.height;
            cap.center = Vector3.zero;
            var kcm = go.AddComponent<KinematicCharacterController.KinematicCharacterMotor>();
            kcm.Capsule = cap;

            var body = go.AddComponent<CharacterBody>();
            body.baseNameToken = d.token;
            body.baseMaxHealth = d.health;
            body.levelMaxHealth = d.health * 0.3f;
            body.baseMoveSpeed = d.speed;
            body.baseJumpPower = d.jump;
            body.hullClassification = d.big ? HullClassification.Golem : HullClassification.Human;
            go.AddComponent<HealthComponent>();
            var motor = go.AddComponent<CharacterMotor>();
            motor.Motor = kcm;
            go.AddComponent<InputBank>();
            go.AddComponent<Interactor>().maxInteractionDistance = 3f;
            var ctp = go.AddComponent<CameraTargetParams>();
            ctp.cameraParams = ScriptableObject.CreateInstance<CharacterCameraParams>();
            ctp.cameraParams.name = "ccp" + d.name;
            ctp.cameraPivotTransform = Child(go.transform, "CameraPivot", new Vector3(0f, d.height * 0.3f, 0f));
            var bodyEsm = go.AddComponent<EntityStateMachine>();
            bodyEsm.customName = "Body";
            bodyEsm.initialStateType = new SerializableEntityStateType(typeof(EntityStates.GenericCharacterMain));
            bodyEsm.mainStateType = new SerializableEntityStateType(typeof(EntityStates.GenericCharacterMain));
            var weaponEsm = go.AddComponent<EntityStateMachine>();
            weaponEsm.customName = "Weapon";
            weaponEsm.initialStateType = new SerializableEntityStateType(typeof(EntityStates.Idle));
            weaponEsm.mainStateType = new SerializableEntityStateType(typeof(EntityStates.Idle));

            var modelBase = Child(go.transform, "ModelBase", new Vector3(0f, -d.height * 0.5f, 0f));
            var dir = go.AddComponent<CharacterDirection>();
            dir.targetTransform = modelBase;
            var model = BuildModel(d, modelBase, body);
            var ml = go.AddComponent<ModelLocator>();
            ml.modelTransform = model;
            ml.modelBaseTransform = modelBase;
            ml.dontDetatchFromParent = true;
            body.LinkComponents();
            return go;
        }

        // A humanoid skeleton scaled to the body's height (feet at the model origin), skinned by one mesh.
        static Transform BuildModel(BodyData d, Transform modelBase, CharacterBody body)
        {
            string shortName = d.name.EndsWith("Body") ? d.name.Substring(0, d.name.Length - 4) : d.name;
            float s = d.height / 1.82f * (d.big ? 0.8f : 1f);
            var model = Child(modelBase, "mdl" + shortName, Vector3.zero);
            var armature = Child(model, shortName + "Armature", Vector3.zero);
            var bones = new List<Transform>();
            var at = new Dictionary<string, Vector3>();
            Transform Bone(Transform parent, string name, float x, float y, float z)
            {
                var world = new Vector3(x, y, z) * s;
                var parentPos = parent == armature ? Vector3.zero : at[parent.name];
                var t = Child(parent, name, world - parentPos);
                at[name] = world;
                bones.Add(t);
                return t;
            }
            var root = Bone(armature, "ROOT", 0f, 0f, 0f);
            var pelvis = Bone(root, "Pelvis", 0f, 0.95f, 0f);
            foreach (var side in new[] { -1f, 1f })
            {
                string sx = side < 0 ? "_L" : "_R";
                var thigh = Bone(pelvis, "Thigh" + sx, 0.1f * side, 0.9f, 0f);
                var calf = Bone(thigh, "Calf" + sx, 0.1f * side, 0.5f, 0.02f);
                var foot = Bone(calf, "Foot" + sx, 0.1f * side, 0.08f, 0f);
                Bone(foot, "Toe" + sx, 0.1f * side, 0.02f, 0.12f);
            }
            var spine = Bone(pelvis, "Spine", 0f, 1.1f, 0f);
            var chest = Bone(spine, "Chest", 0f, 1.3f, 0f);
            var neck = Bone(chest, "Neck", 0f, 1.5f, 0f);
            var head = Bone(neck, "Head", 0f, 1.6f, 0f);
            Bone(head, "Mouth", 0f, 1.56f, 0.09f);
            var hands = new Transform[2];
            foreach (var side in new[] { -1f, 1f })
            {
                string sx = side < 0 ? "_L" : "_R";
                var up = Bone(chest, "UpperArm" + sx, 0.2f * side, 1.45f, 0f);
                var fore = Bone(up, "Forearm" + sx, 0.25f * side, 1.17f, 0f);
                var hand = Bone(fore, "Hand" + sx, 0.28f * side, 0.92f, 0f);
                var thumb = Bone(hand, "Thumb1" + sx, 0.26f * side, 0.88f, 0.04f);
                Bone(thumb, "Thumb2" + sx, 0.25f * side, 0.85f, 0.06f);
                var f1 = Bone(hand, "Finger11" + sx, 0.29f * side, 0.85f, 0.01f);
                Bone(f1, "Finger12" + sx, 0.29f * side, 0.81f, 0.01f);
                var f2 = Bone(hand, "Finger21" + sx, 0.29f * side, 0.85f, -0.02f);
                Bone(f2, "Finger22" + sx, 0.29f * side, 0.81f, -0.02f);
                hands[side < 0 ? 0 : 1] = hand;
            }

            var meshGo = new GameObject(shortName + "Mesh");
            meshGo.transform.SetParent(model, false);
            var smr = meshGo.AddComponent<SkinnedMeshRenderer>();
            // The mesh has one vertex per bone and no triangles, so the renderer draws nothing and
            // only gives the skinned renderer bones to drive; the game's models carry full
            // character meshes.
            var mesh = new Mesh { name = shortName + "Mesh" };
            var verts = new Vector3[bones.Count];
            var weights = new BoneWeight[bones.Count];
            var binds = new Matrix4x4[bones.Count];
            for (int i = 0; i < bones.Count; i++)
            {
                verts[i] = at[bones[i].name];
                weights[i] = new BoneWeight { boneIndex0 = i, weight0 = 1f };
                binds[i] = bones[i].worldToLocalMatrix * meshGo.transform.localToWorldMatrix;
            }
            mesh.vertices = verts;
            mesh.boneWeights = weights;
            mesh.bindposes = binds;
            mesh.RecalculateBounds();
            smr.sharedMesh = mesh;
            smr.bones = bones.ToArray();
            smr.rootBone = root;

            var cm = model.gameObject.AddComponent<CharacterModel>();
            cm.body = body;
            cm.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = smr } };
            cm.itemDisplayRuleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            cm.itemDisplayRuleSet.name = "idrs" + shortName;
            // The crown slot (the AffixWhite display) sits on the head.
            cm.itemDisplayRuleSet.namedRuleGroups = new[]
            {
                new ItemDisplayRuleSet.NamedRuleGroup
                {
                    equipmentName = "AffixWhite",
                    displayRuleGroup = new DisplayRuleGroup { rules = new[] { new ItemDisplayRule
                    {
                        ruleType = ItemDisplayRuleType.ParentedPrefab, childName = "Head",
                        localPos = new Vector3(0f, 0.25f, 0f), localAngles = new Vector3(0f, 0f, 0f), localScale = new Vector3(0.3f, 0.3f, 0.3f),
                    } } },
                },
            };
            var cl = model.gameObject.AddComponent<ChildLocator>();
            // Only six named children; the game's child locators list many more attach points,
            // such as muzzles.
            cl.transformPairs = new[]
            {
                new ChildLocator.NameTransformPair { name = "Base", transform = root },
                new ChildLocator.NameTransformPair { name = "Pelvis", transform = pelvis },
                new ChildLocator.NameTransformPair { name = "Chest", transform = chest },
                new ChildLocator.NameTransformPair { name = "Head", transform = head },
                new ChildLocator.NameTransformPair { name = "HandL", transform = hands[0] },
                new ChildLocator.NameTransformPair { name = "HandR", transform = hands[1] },
            };
            return model;
        }
    }
}

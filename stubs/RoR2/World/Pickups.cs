// Stand-in for RoR2's pickups: PickupIndex, UniquePickup, PickupDef, PickupCatalog, GenericPickupController and PickupDropletController — not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    [Serializable]
    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public int value;
        public static readonly PickupIndex none = new PickupIndex(-1);
        public PickupIndex(int value) { this.value = value; }
        public bool Equals(PickupIndex o) => value == o.value;
        public override bool Equals(object o) => o is PickupIndex p && Equals(p);
        public override int GetHashCode() => value;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public override string ToString() => PickupCatalog.GetPickupDef(this)?.internalName ?? "PickupIndex(" + value + ")";
    }

    [Serializable]
    public struct UniquePickup : IEquatable<UniquePickup>
    {
        public PickupIndex pickupIndex;
        public float decayValue;
        public static readonly UniquePickup none = new UniquePickup(PickupIndex.none);
        public UniquePickup(PickupIndex pickupIndex) { this.pickupIndex = pickupIndex; decayValue = 0f; }
        public bool Equals(UniquePickup o) => pickupIndex == o.pickupIndex && decayValue == o.decayValue;
        public override bool Equals(object o) => o is UniquePickup p && Equals(p);
        public override int GetHashCode() => pickupIndex.GetHashCode();
        public override string ToString() => pickupIndex.ToString();
    }

    public partial class PickupDef
    {
        public PickupIndex pickupIndex;
        public string internalName;
        public string nameToken;
        public bool isEquipment;
        public int tier;
    }

    public static partial class PickupCatalog
    {
        private static readonly List<PickupDef> defs = new List<PickupDef>();
        private static readonly Dictionary<string, PickupDef> byName = new Dictionary<string, PickupDef>();

        public static PickupIndex Register(string internalName, string nameToken, int tier, bool isEquipment = false)
        {
            if (byName.TryGetValue(internalName, out var old)) return old.pickupIndex;
            var d = new PickupDef { internalName = internalName, nameToken = nameToken, tier = tier, isEquipment = isEquipment, pickupIndex = new PickupIndex(defs.Count) };
            defs.Add(d);
            byName[internalName] = d;
            return d.pickupIndex;
        }

        // The vanilla items and equipment the stand-in knows.
        public static void Init()
        {
            if (defs.Count > 0) return;
            Register("ItemIndex.Syringe", "ITEM_SYRINGE_NAME", 1);
            Register("ItemIndex.Hoof", "ITEM_HOOF_NAME", 1);
            Register("ItemIndex.Crowbar", "ITEM_CROWBAR_NAME", 1);
            Register("ItemIndex.Medkit", "ITEM_MEDKIT_NAME", 1);
            Register("ItemIndex.Mushroom", "ITEM_MUSHROOM_NAME", 1);
            Register("ItemIndex.Tooth", "ITEM_TOOTH_NAME", 1);
            Register("ItemIndex.Feather", "ITEM_FEATHER_NAME", 2);
            Register("ItemIndex.Bandolier", "ITEM_BANDOLIER_NAME", 2);
            Register("ItemIndex.Behemoth", "ITEM_BEHEMOTH_NAME", 3);
            Register("EquipmentIndex.Fruit", "EQUIPMENT_FRUIT_NAME", 0, true);
        }

        public static PickupDef GetPickupDef(PickupIndex i) => i.value >= 0 && i.value < defs.Count ? defs[i.value] : null;
        public static PickupIndex FindPickupIndex(string internalName) => internalName != null && byName.TryGetValue(internalName, out var d) ? d.pickupIndex : PickupIndex.none;

        // A random item of the tier (any tier when tier < 0).
        public static PickupIndex RandomItem(Xoroshiro128Plus rng, int tier = 1)
        {
            var l = new List<PickupIndex>();
            foreach (var d in defs) if (!d.isEquipment && (tier < 0 || d.tier == tier)) l.Add(d.pickupIndex);
            if (l.Count == 0) return PickupIndex.none;
            return rng != null ? rng.NextElementUniform(l) : l[UnityEngine.Random.Range(0, l.Count)];
        }
    }

    public partial class GenericPickupController : MonoBehaviour
    {
        public struct CreatePickupInfo
        {
            public Vector3 position;
            public Quaternion rotation;
            public GameObject prefabOverride;
            public GameObject chest;
            public bool recycled;
            public bool duplicated;
            private UniquePickup _pickup;
            public UniquePickup pickup { get => _pickup; set => _pickup = value; }
            public PickupIndex pickupIndex { get => _pickup.pickupIndex; set => _pickup = new UniquePickup(value); }
        }

        public static readonly List<GenericPickupController> instancesList = new List<GenericPickupController>();
        public static event Action<GenericPickupController, CharacterBody> onPickupGrantedGlobal;

        public bool Recycled;
        public bool Duplicated;
        public GameObject chestGeneratedFrom;
        private UniquePickup _pickup;
        public UniquePickup pickup { get => _pickup; set => _pickup = value; }
        public PickupIndex pickupIndex { get => _pickup.pickupIndex; set => _pickup = new UniquePickup(value); }
        public bool consumed { get; private set; }

        void OnEnable() { instancesList.Add(this); }
        void OnDisable() { instancesList.Remove(this); }

        private void Start() => On.RoR2.GenericPickupController.Run_Start(self => self.StartPlain(), this);
        private void StartPlain() { }

        public static GenericPickupController CreatePickup(ref CreatePickupInfo createPickupInfo) =>
            On.RoR2.GenericPickupController.Run_CreatePickup((ref CreatePickupInfo info) => CreatePickupPlain(ref info), ref createPickupInfo);

        // A pickup object at the info's spot: a small trigger a player body collects by touching it.
        private static GenericPickupController CreatePickupPlain(ref CreatePickupInfo info)
        {
            var def = PickupCatalog.GetPickupDef(info.pickupIndex);
            // Without a prefab override, a bare object with a trigger sphere is built in this
            // stub; the game spawns its own pickup prefab instead.
            var go = info.prefabOverride ? UnityEngine.Object.Instantiate(info.prefabOverride, info.position, info.rotation)
                : new GameObject("GenericPickup(" + (def?.internalName ?? "?") + ")");
            go.transform.position = info.position;
            go.transform.rotation = info.rotation;
            go.layer = LayerIndex.pickups.intVal;
            if (!go.GetComponent<NetworkIdentity>()) go.AddComponent<NetworkIdentity>();
            var col = go.AddComponent<SphereCollider>();
            col.isTrigger = true;
            col.radius = 1.5f;
            var g = go.GetComponent<GenericPickupController>() ?? go.AddComponent<GenericPickupController>();
            g.pickup = info.pickup;
            g.Recycled = info.recycled;
            g.Duplicated = info.duplicated;
            g.chestGeneratedFrom = info.chest;
            go.SetActive(true);
            NetworkServer.Spawn(go);
            return g;
        }

        void OnTriggerStay(Collider other)
        {
            // A player body can collect the pickup at once in this stub; the game's controller
            // first waits a short delay after the pickup appears.
            if (consumed || !NetworkServer.active || !other) return;
            var body = other.GetComponent<CharacterBody>() ?? other.GetComponentInParent<CharacterBody>();
            if (!body || !body.isPlayerControlled) return;
            AttemptGrant(body);
        }

        // Gives the pickup to the body: announced in chat, then the pickup object goes away.
        public void AttemptGrant(CharacterBody body)
        {
            if (consumed || !body) return;
            // No item or equipment reaches the body's inventory in this stub; the game's version
            // grants it to the inventory before the pickup is removed.
            consumed = true;
            var def = PickupCatalog.GetPickupDef(pickupIndex);
            string what = def != null ? Language.GetString(def.nameToken) : pickupIndex.ToString();
            Chat.AddMessage(Util.GetBestBodyName(body.gameObject) + " picked up " + what);
            onPickupGrantedGlobal?.Invoke(this, body);
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    public partial class PickupDropletController : MonoBehaviour
    {
        public static readonly List<PickupDropletController> instancesList = new List<PickupDropletController>();

        public PickupIndex pickupIndex = PickupIndex.none;
        public GenericPickupController.CreatePickupInfo createPickupInfo;
        public bool alive = true;

        void OnEnable() { instancesList.Add(this); }
        void OnDisable() { instancesList.Remove(this); }

        public static void CreatePickupDroplet(PickupIndex pickupIndex, Vector3 position, Vector3 velocity) =>
            CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickupIndex = pickupIndex, rotation = Quaternion.identity }, position, velocity);

        // A small rigidbody that flies under gravity; landing (OnCollisionEnter) turns it into a pickup.
        public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity)
        {
            var go = new GameObject("PickupDroplet");
            go.SetActive(false);
            go.transform.position = position;
            go.layer = LayerIndex.pickups.intVal;
            go.AddComponent<NetworkIdentity>();
            var col = go.AddComponent<SphereCollider>();
            col.radius = 0.5f;
            var rb = go.AddComponent<Rigidbody>();
            rb.useGravity = true;
            rb.velocity = velocity;
            var d = go.AddComponent<PickupDropletController>();
            pickupInfo.position = position;
            d.createPickupInfo = pickupInfo;
            d.pickupIndex = pickupInfo.pickupIndex;
            go.SetActive(true);
            NetworkServer.Spawn(go);
        }

        private void Start() => On.RoR2.PickupDropletController.Run_Start(self => self.StartPlain(), this);
        private void StartPlain() { }

        private void OnCollisionEnter(Collision collision) =>
            On.RoR2.PickupDropletController.Run_OnCollisionEnter((self, c) => self.OnCollisionEnterPlain(c), this, collision);

        private void OnCollisionEnterPlain(Collision collision)
        {
            if (!NetworkServer.active || !alive) return;
            alive = false;
            InitializePickup();
        }

        private void InitializePickup() => On.RoR2.PickupDropletController.Run_InitializePickup(self => self.InitializePickupPlain(), this);

        // The pickup is made where the droplet is now; the droplet goes away.
        private void InitializePickupPlain()
        {
            createPickupInfo.position = transform.position;
            createPickupInfo.rotation = Quaternion.identity;
            GenericPickupController.CreatePickup(ref createPickupInfo);
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}

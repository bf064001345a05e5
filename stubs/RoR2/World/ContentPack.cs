// Stand-in for RoR2's ContentPack, NamedAssetCollection<T>, MusicTrackDef and ResourceAvailability — not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;

namespace RoR2
{
    public partial class NamedAssetCollection<T> : IEnumerable<T>
    {
        private readonly List<T> items = new List<T>();
        public int Count => items.Count;
        public int Length => items.Count;
        public void Add(T[] newAssets) { if (newAssets != null) foreach (var a in newAssets) if (a != null && !items.Contains(a)) items.Add(a); }
        public void CopyFrom(NamedAssetCollection<T> src) { items.Clear(); items.AddRange(src.items); }
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public partial class ContentPack
    {
        public string identifier;
        public readonly NamedAssetCollection<SceneDef> sceneDefs = new NamedAssetCollection<SceneDef>();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public readonly NamedAssetCollection<UnityEngine.GameObject> bodyPrefabs = new NamedAssetCollection<UnityEngine.GameObject>();
        public readonly NamedAssetCollection<UnityEngine.GameObject> masterPrefabs = new NamedAssetCollection<UnityEngine.GameObject>();
        public readonly NamedAssetCollection<UnityEngine.GameObject> networkedObjectPrefabs = new NamedAssetCollection<UnityEngine.GameObject>();
        public readonly NamedAssetCollection<UnityEngine.GameObject> projectilePrefabs = new NamedAssetCollection<UnityEngine.GameObject>();
        public readonly NamedAssetCollection<MusicTrackDef> musicTrackDefs = new NamedAssetCollection<MusicTrackDef>();
        public readonly NamedAssetCollection<EquipmentDef> equipmentDefs = new NamedAssetCollection<EquipmentDef>();
        public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();

        // Copies every collection of src into dest (dest keeps its identifier).
        public static void Copy(ContentPack src, ContentPack dest)
        {
            if (src == null || dest == null) return;
            dest.sceneDefs.CopyFrom(src.sceneDefs);
            dest.buffDefs.CopyFrom(src.buffDefs);
            dest.bodyPrefabs.CopyFrom(src.bodyPrefabs);
            dest.masterPrefabs.CopyFrom(src.masterPrefabs);
            dest.networkedObjectPrefabs.CopyFrom(src.networkedObjectPrefabs);
            dest.projectilePrefabs.CopyFrom(src.projectilePrefabs);
            dest.musicTrackDefs.CopyFrom(src.musicTrackDefs);
            dest.equipmentDefs.CopyFrom(src.equipmentDefs);
            dest.entityStateTypes.CopyFrom(src.entityStateTypes);
        }
    }

    public partial class MusicTrackDef : UnityEngine.ScriptableObject
    {
        public string cachedName;
    }

    // Runs the queued actions once the resource is made available (at once when it already is).
    public partial class ResourceAvailability
    {
        private readonly List<Action> pending = new List<Action>();
        public bool available { get; private set; }
        public void CallWhenAvailable(Action callback)
        {
            if (callback == null) return;
            if (available) callback();
            else pending.Add(callback);
        }
        public void MakeAvailable()
        {
            if (available) return;
            available = true;
            var list = pending.ToArray();
            pending.Clear();
            foreach (var a in list) a();
        }
    }
}

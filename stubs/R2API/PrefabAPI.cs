// Stand-in for R2API's PrefabAPI (InstantiateClone: a held, scene-independent copy of a GameObject; network registration recorded) — not R2API's code.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static partial class PrefabAPI
    {
        // Clones made with registerNetwork = true (the game's network prefab list would get these).
        public static readonly List<GameObject> NetworkPrefabs = new List<GameObject>();
        // Every clone made, as a prefab holder would keep them.
        public static readonly List<GameObject> Clones = new List<GameObject>();

        static GameObject holder;
        // The inactive, scene-independent parent the clones live under, so they stay dormant like
        // prefabs while Instantiate of a clone gives an active object.
        public static GameObject Holder
        {
            get
            {
                if (!holder)
                {
                    holder = new GameObject("PrefabAPI_Holder");
                    holder.SetActive(false);
                    Object.DontDestroyOnLoad(holder);
                }
                return holder;
            }
        }

        // A copy of g named nameToSet under the inactive Holder; with registerNetwork the copy
        // should carry a NetworkIdentity and is recorded as a network prefab.
        public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (!g) throw new System.ArgumentNullException(nameof(g));
            GameObject clone = Object.Instantiate(g, Holder.transform);
            clone.name = nameToSet;
            Clones.Add(clone);
            if (registerNetwork)
            {
                if (!clone.GetComponent<NetworkIdentity>())
                    Debug.LogWarning("PrefabAPI: " + nameToSet + " is registered for the network but has no NetworkIdentity");
                NetworkPrefabs.Add(clone);
            }
            return clone;
        }

    }
}

// Stand-in for UNet's NetworkServer / NetworkClient / ClientScene for a single host that is server and client at once — not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Networking
{
    public static partial class NetworkServer
    {
        public static bool active { get; set; } = true;
        // Spawned objects by netId (shared with ClientScene: the host sees one world).
        public static Dictionary<NetworkInstanceId, NetworkIdentity> objects { get; } = new Dictionary<NetworkInstanceId, NetworkIdentity>();
        static uint nextNetId = 1;

        // Gives the object's NetworkIdentity a netId and runs OnStartServer then OnStartClient
        // (OnStartAuthority when it has authority) on its NetworkBehaviours.
        public static void Spawn(GameObject obj) => SpawnObject(obj, null);

        static bool SpawnObject(GameObject obj, NetworkConnection authority)
        {
            if (!active) { Debug.LogError("SpawnObject for " + Name(obj) + ", NetworkServer is not active. Cannot spawn objects without an active server."); return false; }
            if (!obj) { Debug.LogError("SpawnObject object is null"); return false; }
            var id = obj.GetComponent<NetworkIdentity>();
            if (!id) { Debug.LogError("SpawnObject " + obj.name + " has no NetworkIdentity. Please add a NetworkIdentity to " + obj.name); return false; }
            if (id.spawned) return true;
            id.ResetForSpawn();
            id.SetNetworkInstanceId(new NetworkInstanceId(nextNetId++));
            objects[id.netIdRaw] = id;
            if (authority != null) id.SetClientAuthority(authority);
            id.StartServer();
            if (NetworkClient.active) id.StartClient();
            return true;
        }

        // Runs OnNetworkDestroy, forgets the object and destroys it.
        public static void Destroy(GameObject obj)
        {
            if (!obj) return;
            var id = obj.GetComponent<NetworkIdentity>();
            if (id && id.spawned) { objects.Remove(id.netIdRaw); id.Stop(); }
            Object.Destroy(obj);
        }
        internal static void HandleDestroyed(NetworkIdentity id)
        {
            objects.Remove(id.netIdRaw);
            id.Stop();
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId) =>
            objects.TryGetValue(netId, out var id) && id ? id.gameObject : null;

        static string Name(GameObject go) => go ? go.name : "null";
    }

    public partial class NetworkClient
    {
        public static bool active { get; set; } = true;
    }

    public static partial class ClientScene
    {
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkServer.FindLocalObject(netId);
    }

    public class NetworkConnection
    {
        public int hostId { get; set; } = -1;
        public int connectionId { get; set; }
        public bool isReady { get; set; }
        public override string ToString() => $"hostId: {hostId} connectionId: {connectionId} isReady: {isReady}";
    }
}

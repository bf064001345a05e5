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
        public static void Spawn(GameObject obj, NetworkHash128 assetId)
        {
            var id = obj ? obj.GetComponent<NetworkIdentity>() : null;
            if (id) id.SetDynamicAssetId(assetId);
            SpawnObject(obj, null);
        }
        public static bool SpawnWithClientAuthority(GameObject obj, GameObject player)
        {
            var pid = player ? player.GetComponent<NetworkIdentity>() : null;
            return SpawnObject(obj, pid && pid.connectionToClient != null ? pid.connectionToClient : NetworkConnection.Local);
        }
        public static bool SpawnWithClientAuthority(GameObject obj, NetworkConnection conn) => SpawnObject(obj, conn ?? NetworkConnection.Local);
        public static bool SpawnWithClientAuthority(GameObject obj, NetworkHash128 assetId, NetworkConnection conn)
        {
            var id = obj ? obj.GetComponent<NetworkIdentity>() : null;
            if (id) id.SetDynamicAssetId(assetId);
            return SpawnObject(obj, conn ?? NetworkConnection.Local);
        }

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
        // Runs OnNetworkDestroy and forgets the object without destroying it.
        public static void UnSpawn(GameObject obj)
        {
            if (!obj) return;
            var id = obj.GetComponent<NetworkIdentity>();
            if (id && id.spawned) { objects.Remove(id.netIdRaw); id.Stop(); }
        }
        internal static void HandleDestroyed(NetworkIdentity id)
        {
            objects.Remove(id.netIdRaw);
            id.Stop();
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId) =>
            objects.TryGetValue(netId, out var id) && id ? id.gameObject : null;

        public static bool SpawnObjects()
        {
            if (!active) return false;
            foreach (var id in Object.FindObjectsOfType<NetworkIdentity>(true))
                if (!id.spawned && id.sceneId.Value != 0) SpawnObject(id.gameObject, null);
            return true;
        }

        // Messages on a single host go nowhere else: they are counted and handed to registered handlers.
        static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        internal static void Deliver(Dictionary<short, NetworkMessageDelegate> table, short msgType, MessageBase msg, NetworkConnection conn)
        {
            if (!table.TryGetValue(msgType, out var h)) return;
            var w = new NetworkWriter();
            msg.Serialize(w);
            h(new NetworkMessage { msgType = msgType, conn = conn, reader = new NetworkReader(w), channelId = 0 });
        }
        internal static Dictionary<short, NetworkMessageDelegate> Handlers => handlers;

        static string Name(GameObject go) => go ? go.name : "null";
    }

    public partial class NetworkClient
    {
        public static bool active { get; set; } = true;
        public bool isConnected => true;
        public bool Send(short msgType, MessageBase msg) { NetworkServer.Deliver(NetworkServer.Handlers, msgType, msg, NetworkConnection.Local); return true; }
    }

    public static partial class ClientScene
    {
        public static bool ready { get; set; } = true;
        public static Dictionary<NetworkInstanceId, NetworkIdentity> objects => NetworkServer.objects;
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkServer.FindLocalObject(netId);
    }

    public class NetworkConnection
    {
        public static readonly NetworkConnection Local = new NetworkConnection { connectionId = 0, address = "localClient", isReady = true, isConnected = true };
        public int hostId { get; set; } = -1;
        public int connectionId { get; set; }
        public string address { get; set; }
        public bool isReady { get; set; }
        public bool isConnected { get; set; }
        public virtual bool Send(short msgType, MessageBase msg) { NetworkServer.Deliver(NetworkServer.Handlers, msgType, msg, this); return true; }
        public override string ToString() => $"hostId: {hostId} connectionId: {connectionId} isReady: {isReady}";
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public class NetworkMessage
    {
        public short msgType;
        public NetworkConnection conn;
        public NetworkReader reader;
        public int channelId;
        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new() { var m = new TMsg(); m.Deserialize(reader); return m; }
        public void ReadMessage<TMsg>(TMsg msg) where TMsg : MessageBase => msg.Deserialize(reader);
    }

    public abstract class MessageBase
    {
        public virtual void Deserialize(NetworkReader reader) { }
        public virtual void Serialize(NetworkWriter writer) { }
    }
}

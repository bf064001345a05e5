// Stand-in for UNet's NetworkBehaviour (identity state, dirty bits, serialize/spawn callbacks) — not Unity's code.
using System;

namespace UnityEngine.Networking
{
    [RequireComponent(typeof(NetworkIdentity))]
    public partial class NetworkBehaviour : MonoBehaviour
    {
        uint m_SyncVarDirtyBits;
        float m_LastSendTime;
        NetworkIdentity m_MyView;

        public NetworkIdentity netIdentity
        {
            get
            {
                if (!m_MyView || m_MyView.gameObject != gameObject) m_MyView = GetComponent<NetworkIdentity>();
                return m_MyView;
            }
        }
        public NetworkInstanceId netId => netIdentity ? netIdentity.netId : default;
        public bool isServer => netIdentity && netIdentity.isServer;
        public bool isClient => netIdentity && netIdentity.isClient;
        public bool hasAuthority => netIdentity && netIdentity.hasAuthority;
        public bool isLocalPlayer => netIdentity && netIdentity.isLocalPlayer;
        public bool localPlayerAuthority => netIdentity && netIdentity.localPlayerAuthority;
        public short playerControllerId => netIdentity ? netIdentity.playerControllerId : (short)-1;
        public NetworkConnection connectionToServer => netIdentity ? netIdentity.connectionToServer : null;
        public NetworkConnection connectionToClient => netIdentity ? netIdentity.connectionToClient : null;
        public uint syncVarDirtyBits => m_SyncVarDirtyBits;
        protected bool syncVarHookGuard { get; set; }

        public void SetDirtyBit(uint dirtyBit) { m_SyncVarDirtyBits |= dirtyBit; }
        public void ClearAllDirtyBits()
        {
            m_LastSendTime = Time.time;
            m_SyncVarDirtyBits = 0u;
        }
        internal bool IsDirty() => m_SyncVarDirtyBits != 0u && Time.time - m_LastSendTime >= GetNetworkSendInterval();

        protected void SetSyncVar<T>(T value, ref T fieldValue, uint dirtyBit)
        {
            bool changed = value == null ? fieldValue != null : !value.Equals(fieldValue);
            if (!changed) return;
            SetDirtyBit(dirtyBit);
            fieldValue = value;
        }
        protected void SetSyncVarGameObject(GameObject newGameObject, ref GameObject gameObjectField, uint dirtyBit, ref NetworkInstanceId netIdField)
        {
            if (syncVarHookGuard) return;
            NetworkInstanceId newId = default;
            if (newGameObject)
            {
                var id = newGameObject.GetComponent<NetworkIdentity>();
                if (id) newId = id.netId;
            }
            if (newId != netIdField || !ReferenceEquals(newGameObject, gameObjectField))
            {
                SetDirtyBit(dirtyBit);
                gameObjectField = newGameObject;
                netIdField = newId;
            }
        }

        public virtual bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            if (!initialState) writer.WritePackedUInt32(0u);
            return false;
        }
        public virtual void OnDeserialize(NetworkReader reader, bool initialState)
        {
            if (!initialState) reader.ReadPackedUInt32();
        }
        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStartAuthority() { }
        public virtual void OnNetworkDestroy() { }
        public virtual float GetNetworkSendInterval() => 0.1f;
    }

    public static class Channels
    {
        public const int DefaultReliable = 0;
    }


    [AttributeUsage(AttributeTargets.Field)] public class SyncVarAttribute : Attribute { public string hook; }
    [AttributeUsage(AttributeTargets.Method)] public class CommandAttribute : Attribute { public int channel = Channels.DefaultReliable; }
    [AttributeUsage(AttributeTargets.Method)] public class ClientRpcAttribute : Attribute { public int channel = Channels.DefaultReliable; }
    [AttributeUsage(AttributeTargets.Method)] public class TargetRpcAttribute : Attribute { public int channel = Channels.DefaultReliable; }
    [AttributeUsage(AttributeTargets.Event)] public class SyncEventAttribute : Attribute { public int channel = Channels.DefaultReliable; }
    [AttributeUsage(AttributeTargets.Method)] public class ServerAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class ServerCallbackAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class ClientAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class ClientCallbackAttribute : Attribute { }
}

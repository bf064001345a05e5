// Stand-in for UNet's NetworkBehaviour (identity state, dirty bits, serialize/spawn callbacks) — not Unity's code.
namespace UnityEngine.Networking
{
    [RequireComponent(typeof(NetworkIdentity))]
    public partial class NetworkBehaviour : MonoBehaviour
    {
        uint m_SyncVarDirtyBits;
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
        public uint syncVarDirtyBits => m_SyncVarDirtyBits;

        public void SetDirtyBit(uint dirtyBit) { m_SyncVarDirtyBits |= dirtyBit; }
        public void ClearAllDirtyBits()
        {
            m_SyncVarDirtyBits = 0u;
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
    }
}

// Stand-in for UNet's NetworkReader (reads what NetworkWriter wrote; GameObjects looked up by netId) — not Unity's code.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    public partial class NetworkReader
    {
        const int MaxStringLength = 1024 * 32;
        static readonly UTF8Encoding utf8 = new UTF8Encoding(false, true);
        readonly byte[] buffer;
        readonly int length;
        int position;

        public NetworkReader() : this(Array.Empty<byte>()) { }
        public NetworkReader(byte[] buffer) { this.buffer = buffer ?? Array.Empty<byte>(); length = this.buffer.Length; }
        public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) { }

        public uint Position => (uint)position;
        public int Length => length;
        public void SeekZero() { position = 0; }
        internal void Replace(int pos) { position = pos; }

        byte Get()
        {
            if (position >= length) throw new IndexOutOfRangeException("NetworkReader:ReadByte out of range:" + ToString());
            return buffer[position++];
        }
        ulong GetLE(int bytes) { ulong v = 0; for (int i = 0; i < bytes; i++) v |= (ulong)Get() << (8 * i); return v; }

        public uint ReadPackedUInt32()
        {
            byte a0 = Get();
            if (a0 < 241) return a0;
            byte a1 = Get();
            if (a0 <= 248) return 240u + 256u * (uint)(a0 - 241) + a1;
            byte a2 = Get();
            if (a0 == 249) return 2288u + 256u * a1 + a2;
            byte a3 = Get();
            if (a0 == 250) return a1 + ((uint)a2 << 8) + ((uint)a3 << 16);
            byte a4 = Get();
            if (a0 >= 251) return a1 + ((uint)a2 << 8) + ((uint)a3 << 16) + ((uint)a4 << 24);
            throw new IndexOutOfRangeException("ReadPackedUInt32() failure: " + a0);
        }

        public ulong ReadPackedUInt64()
        {
            byte a0 = Get();
            if (a0 < 241) return a0;
            byte a1 = Get();
            if (a0 <= 248) return 240UL + 256UL * (ulong)(a0 - 241) + a1;
            byte a2 = Get();
            if (a0 == 249) return 2288UL + 256UL * a1 + a2;
            int n = a0 - 247;
            ulong v = a1 | ((ulong)a2 << 8);
            for (int i = 2; i < n; i++) v |= (ulong)Get() << (8 * i);
            return v;
        }

        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());
        public byte ReadByte() => Get();
        public ushort ReadUInt16() => (ushort)GetLE(2);
        public int ReadInt32() => (int)(uint)GetLE(4);
        public uint ReadUInt32() => (uint)GetLE(4);
        public long ReadInt64() => (long)GetLE(8);
        public float ReadSingle() => BitConverter.ToSingle(BitConverter.GetBytes(ReadUInt32()), 0);
        public bool ReadBoolean() => Get() == 1;

        public string ReadString()
        {
            ushort n = ReadUInt16();
            if (n == 0) return "";
            if (n >= MaxStringLength) throw new IndexOutOfRangeException("ReadString() too long: " + n);
            if (position + n > length) throw new IndexOutOfRangeException("NetworkReader:ReadString out of range:" + ToString());
            string s = utf8.GetString(buffer, position, n);
            position += n;
            return s;
        }

        public byte[] ReadBytes(int count)
        {
            if (count < 0) throw new IndexOutOfRangeException("NetworkReader ReadBytes " + count);
            if (position + count > length) throw new IndexOutOfRangeException("NetworkReader:ReadBytes out of range: (" + count + ") " + ToString());
            var r = new byte[count];
            Array.Copy(buffer, position, r, 0, count);
            position += count;
            return r;
        }
        public byte[] ReadBytesAndSize()
        {
            ushort n = ReadUInt16();
            return n == 0 ? Array.Empty<byte>() : ReadBytes(n);
        }

        public Matrix4x4 ReadMatrix4x4()
        {
            var m = new Matrix4x4();
            m.m00 = ReadSingle(); m.m01 = ReadSingle(); m.m02 = ReadSingle(); m.m03 = ReadSingle();
            m.m10 = ReadSingle(); m.m11 = ReadSingle(); m.m12 = ReadSingle(); m.m13 = ReadSingle();
            m.m20 = ReadSingle(); m.m21 = ReadSingle(); m.m22 = ReadSingle(); m.m23 = ReadSingle();
            m.m30 = ReadSingle(); m.m31 = ReadSingle(); m.m32 = ReadSingle(); m.m33 = ReadSingle();
            return m;
        }

        public GameObject ReadGameObject()
        {
            NetworkInstanceId id = ReadNetworkId();
            if (id.IsEmpty()) return null;
            return NetworkServer.active ? NetworkServer.FindLocalObject(id) : ClientScene.FindLocalObject(id);
        }
        public Transform ReadTransform()
        {
            GameObject go = ReadGameObject();
            return go ? go.transform : null;
        }
        public NetworkIdentity ReadNetworkIdentity()
        {
            GameObject go = ReadGameObject();
            return go ? go.GetComponent<NetworkIdentity>() : null;
        }

        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
        {
            var msg = new TMsg();
            msg.Deserialize(this);
            return msg;
        }

        public override string ToString() => $"NetBuf sz:{length} pos:{position}";
    }
}

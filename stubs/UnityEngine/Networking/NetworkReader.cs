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

        public int Length => length;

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

        public ushort ReadUInt16() => (ushort)GetLE(2);
        public uint ReadUInt32() => (uint)GetLE(4);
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

        public override string ToString() => $"NetBuf sz:{length} pos:{position}";
    }
}

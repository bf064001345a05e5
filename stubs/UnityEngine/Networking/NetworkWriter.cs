// Stand-in for UNet's NetworkWriter (little-endian binary, UNet's packed uint encoding, GameObjects by netId) — not Unity's code.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    public partial class NetworkWriter
    {
        const int MaxStringLength = 1024 * 32;
        static readonly UTF8Encoding utf8 = new UTF8Encoding(false, true);
        byte[] buffer;
        int position, length;

        public NetworkWriter() { buffer = new byte[64]; }

        public int Length => length;
        public byte[] ToArray() { var r = new byte[length]; Array.Copy(buffer, r, length); return r; }

        void Put(byte b)
        {
            if (position >= buffer.Length) Array.Resize(ref buffer, Math.Max(buffer.Length * 2, position + 1));
            buffer[position++] = b;
            if (position > length) length = position;
        }
        void PutBytes(byte[] src, int offset, int count) { for (int i = 0; i < count; i++) Put(src[offset + i]); }
        void PutLE(ulong v, int bytes) { for (int i = 0; i < bytes; i++) Put((byte)(v >> (8 * i))); }

        public void WritePackedUInt32(uint value)
        {
            if (value <= 240) { Put((byte)value); return; }
            if (value <= 2287) { Put((byte)((value - 240) / 256 + 241)); Put((byte)((value - 240) % 256)); return; }
            if (value <= 67823) { Put(249); Put((byte)((value - 2288) / 256)); Put((byte)((value - 2288) % 256)); return; }
            if (value <= 16777215) { Put(250); PutLE(value, 3); return; }
            Put(251); PutLE(value, 4);
        }

        public void Write(ushort value) => PutLE(value, 2);
        public void Write(uint value) => PutLE(value, 4);
        public void Write(float value) => Write(BitConverter.ToUInt32(BitConverter.GetBytes(value), 0));
        public void Write(bool value) => Put((byte)(value ? 1 : 0));

        public void Write(string value)
        {
            if (value == null) { Write((ushort)0); return; }
            byte[] bytes = utf8.GetBytes(value);
            if (bytes.Length >= MaxStringLength) throw new IndexOutOfRangeException("Serialize(string) too long: " + value.Length);
            Write((ushort)bytes.Length);
            PutBytes(bytes, 0, bytes.Length);
        }

        public void WriteBytesAndSize(byte[] buffer, int count)
        {
            if (buffer == null || count == 0) { Write((ushort)0); return; }
            if (count > ushort.MaxValue) { Debug.LogError("NetworkWriter WriteBytesAndSize: buffer is too large (" + count + ") bytes. The maximum buffer size is 64K bytes."); return; }
            Write((ushort)count);
            PutBytes(buffer, 0, count);
        }
    }
}

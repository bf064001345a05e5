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
        int msgStart = -1;

        public NetworkWriter() { buffer = new byte[64]; }
        public NetworkWriter(byte[] buffer) { this.buffer = buffer ?? new byte[64]; }

        public short Position => (short)position;
        public int Length => length;
        public byte[] ToArray() { var r = new byte[length]; Array.Copy(buffer, r, length); return r; }
        internal byte[] AsArraySegmentBuffer => buffer;
        public void SeekZero() { position = 0; }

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

        public void WritePackedUInt64(ulong value)
        {
            if (value <= 240) { Put((byte)value); return; }
            if (value <= 2287) { Put((byte)((value - 240) / 256 + 241)); Put((byte)((value - 240) % 256)); return; }
            if (value <= 67823) { Put(249); Put((byte)((value - 2288) / 256)); Put((byte)((value - 2288) % 256)); return; }
            for (int n = 3; n <= 7; n++)
                if (value < 1UL << (8 * n)) { Put((byte)(247 + n)); PutLE(value, n); return; }
            Put(255); PutLE(value, 8);
        }

        public void Write(NetworkInstanceId value) => WritePackedUInt32(value.Value);
        public void Write(NetworkSceneId value) => WritePackedUInt32(value.Value);
        public void Write(char value) => Put((byte)value);
        public void Write(byte value) => Put(value);
        public void Write(sbyte value) => Put((byte)value);
        public void Write(short value) => PutLE((ushort)value, 2);
        public void Write(ushort value) => PutLE(value, 2);
        public void Write(int value) => PutLE((uint)value, 4);
        public void Write(uint value) => PutLE(value, 4);
        public void Write(long value) => PutLE((ulong)value, 8);
        public void Write(ulong value) => PutLE(value, 8);
        public void Write(float value) => Write(BitConverter.ToUInt32(BitConverter.GetBytes(value), 0));
        public void Write(double value) => Write((ulong)BitConverter.DoubleToInt64Bits(value));
        public void Write(decimal value)
        {
            int[] bits = decimal.GetBits(value);
            Write(bits[0]); Write(bits[1]); Write(bits[2]); Write(bits[3]);
        }
        public void Write(bool value) => Put((byte)(value ? 1 : 0));

        public void Write(string value)
        {
            if (value == null) { Write((ushort)0); return; }
            byte[] bytes = utf8.GetBytes(value);
            if (bytes.Length >= MaxStringLength) throw new IndexOutOfRangeException("Serialize(string) too long: " + value.Length);
            Write((ushort)bytes.Length);
            PutBytes(bytes, 0, bytes.Length);
        }

        public void Write(byte[] buffer, int count)
        {
            if (count > ushort.MaxValue) { Debug.LogError("NetworkWriter Write: buffer is too large (" + count + ") bytes. The maximum buffer size is 64K bytes."); return; }
            PutBytes(buffer, 0, count);
        }
        public void Write(byte[] buffer, int offset, int count)
        {
            if (count > ushort.MaxValue) { Debug.LogError("NetworkWriter Write: buffer is too large (" + count + ") bytes. The maximum buffer size is 64K bytes."); return; }
            PutBytes(buffer, offset, count);
        }
        public void WriteBytesAndSize(byte[] buffer, int count)
        {
            if (buffer == null || count == 0) { Write((ushort)0); return; }
            if (count > ushort.MaxValue) { Debug.LogError("NetworkWriter WriteBytesAndSize: buffer is too large (" + count + ") bytes. The maximum buffer size is 64K bytes."); return; }
            Write((ushort)count);
            PutBytes(buffer, 0, count);
        }
        public void WriteBytesFull(byte[] buffer)
        {
            if (buffer == null) { Write((ushort)0); return; }
            if (buffer.Length > ushort.MaxValue) { Debug.LogError("NetworkWriter WriteBytes: buffer is too large (" + buffer.Length + ") bytes. The maximum buffer size is 64K bytes."); return; }
            Write((ushort)buffer.Length);
            PutBytes(buffer, 0, buffer.Length);
        }

        public void Write(Vector2 value) { Write(value.x); Write(value.y); }
        public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
        public void Write(Vector4 value) { Write(value.x); Write(value.y); Write(value.z); Write(value.w); }
        public void Write(Color value) { Write(value.r); Write(value.g); Write(value.b); Write(value.a); }
        public void Write(Color32 value) { Write(value.r); Write(value.g); Write(value.b); Write(value.a); }
        public void Write(Quaternion value) { Write(value.x); Write(value.y); Write(value.z); Write(value.w); }
        public void Write(Rect value) { Write(value.xMin); Write(value.yMin); Write(value.width); Write(value.height); }
        public void Write(Matrix4x4 value)
        {
            Write(value.m00); Write(value.m01); Write(value.m02); Write(value.m03);
            Write(value.m10); Write(value.m11); Write(value.m12); Write(value.m13);
            Write(value.m20); Write(value.m21); Write(value.m22); Write(value.m23);
            Write(value.m30); Write(value.m31); Write(value.m32); Write(value.m33);
        }

        public void Write(NetworkIdentity value) => WritePackedUInt32(Alive(value) ? value.netId.Value : 0u);
        public void Write(Transform value)
        {
            var id = Alive(value) ? value.gameObject.GetComponent<NetworkIdentity>() : null;
            WritePackedUInt32(Alive(id) ? id.netId.Value : 0u);
        }
        public void Write(GameObject value)
        {
            var id = Alive(value) ? value.GetComponent<NetworkIdentity>() : null;
            WritePackedUInt32(Alive(id) ? id.netId.Value : 0u);
        }
        public void Write(MessageBase msg) => msg.Serialize(this);

        // A message: ushort size (patched by FinishMessage), short type, payload.
        public void StartMessage(short msgType)
        {
            SeekZero();
            length = 0;
            msgStart = position;
            Write((ushort)0);
            Write(msgType);
        }
        public void FinishMessage()
        {
            if (msgStart < 0) return;
            int size = length - msgStart - 4;
            int end = position;
            position = msgStart;
            Write((ushort)size);
            position = end;
            msgStart = -1;
        }

        static bool Alive(Object o) => o;
    }
}

// Stand-in for UnityEngine's Matrix4x4 (4x4 transform matrices, column vectors, m<row><col>) — not the engine's code.
using System;
using System.Globalization;

namespace UnityEngine
{
    [Serializable]
    public partial struct Matrix4x4 : IEquatable<Matrix4x4>, IFormattable
    {
        public float m00, m10, m20, m30;
        public float m01, m11, m21, m31;
        public float m02, m12, m22, m32;
        public float m03, m13, m23, m33;

        public float this[int row, int column]
        {
            get => this[row + column * 4];
            set => this[row + column * 4] = value;
        }
        public float this[int index]
        {
            get => index switch
            {
                0 => m00, 1 => m10, 2 => m20, 3 => m30, 4 => m01, 5 => m11, 6 => m21, 7 => m31,
                8 => m02, 9 => m12, 10 => m22, 11 => m32, 12 => m03, 13 => m13, 14 => m23, 15 => m33,
                _ => throw new IndexOutOfRangeException("Invalid matrix index!")
            };
            set
            {
                switch (index)
                {
                    case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
                    case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
                    case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
                    case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
        }

        public static Matrix4x4 zero => new Matrix4x4();
        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        public Vector4 GetColumn(int index) => new Vector4(this[0, index], this[1, index], this[2, index], this[3, index]);
        public Vector3 GetPosition() => new Vector3(m03, m13, m23);

        public float determinant => (float)Det(this);
        public Matrix4x4 inverse => Inverse(this);
        public Quaternion rotation
        {
            get
            {
                Vector3 f = new Vector3(m02, m12, m22), u = new Vector3(m01, m11, m21);
                if (f.sqrMagnitude < 1e-12f || u.sqrMagnitude < 1e-12f) return Quaternion.identity;
                return Quaternion.LookRotation(f, u);
            }
        }

        static double Det(Matrix4x4 m)
        {
            double[] a = new double[16];
            for (int i = 0; i < 16; i++) a[i] = m[i % 4, i / 4];
            double det = 1;
            for (int c = 0; c < 4; c++)
            {
                int p = c; double best = Math.Abs(a[c * 4 + c]);
                for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r * 4 + c]) > best) { best = Math.Abs(a[r * 4 + c]); p = r; }
                if (best < 1e-30) return 0;
                if (p != c) { for (int k = 0; k < 4; k++) { (a[c * 4 + k], a[p * 4 + k]) = (a[p * 4 + k], a[c * 4 + k]); } det = -det; }
                det *= a[c * 4 + c];
                for (int r = c + 1; r < 4; r++)
                {
                    double f = a[r * 4 + c] / a[c * 4 + c];
                    for (int k = c; k < 4; k++) a[r * 4 + k] -= f * a[c * 4 + k];
                }
            }
            return det;
        }

        public static Matrix4x4 Inverse(Matrix4x4 m)
        {
            // Gauss-Jordan with partial pivoting in double precision; singular -> zero matrix (as Unity)
            double[,] a = new double[4, 8];
            for (int r = 0; r < 4; r++) { for (int c = 0; c < 4; c++) a[r, c] = m[r, c]; a[r, r + 4] = 1; }
            for (int c = 0; c < 4; c++)
            {
                int p = c; double best = Math.Abs(a[c, c]);
                for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > best) { best = Math.Abs(a[r, c]); p = r; }
                if (best < 1e-30) return zero;
                if (p != c) for (int k = 0; k < 8; k++) { (a[c, k], a[p, k]) = (a[p, k], a[c, k]); }
                double piv = a[c, c];
                for (int k = 0; k < 8; k++) a[c, k] /= piv;
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    double f = a[r, c];
                    if (f == 0) continue;
                    for (int k = 0; k < 8; k++) a[r, k] -= f * a[c, k];
                }
            }
            var res = new Matrix4x4();
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) res[r, c] = (float)a[r, c + 4];
            return res;
        }

        public static Matrix4x4 Rotate(Quaternion q)
        {
            double x = q.x * 2.0, y = q.y * 2.0, z = q.z * 2.0;
            double xx = q.x * x, yy = q.y * y, zz = q.z * z, xy = q.x * y, xz = q.x * z, yz = q.y * z;
            double wx = q.w * x, wy = q.w * y, wz = q.w * z;
            var m = new Matrix4x4
            {
                m00 = (float)(1 - (yy + zz)), m10 = (float)(xy + wz), m20 = (float)(xz - wy),
                m01 = (float)(xy - wz), m11 = (float)(1 - (xx + zz)), m21 = (float)(yz + wx),
                m02 = (float)(xz + wy), m12 = (float)(yz - wx), m22 = (float)(1 - (xx + yy)),
                m33 = 1f
            };
            return m;
        }
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            var m = Rotate(q);
            m.m00 *= s.x; m.m10 *= s.x; m.m20 *= s.x;
            m.m01 *= s.y; m.m11 *= s.y; m.m21 *= s.y;
            m.m02 *= s.z; m.m12 *= s.z; m.m22 *= s.z;
            m.m03 = pos.x; m.m13 = pos.y; m.m23 = pos.z;
            return m;
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);
        public Vector3 MultiplyVector(Vector3 v) => new Vector3(
            m00 * v.x + m01 * v.y + m02 * v.z,
            m10 * v.x + m11 * v.y + m12 * v.z,
            m20 * v.x + m21 * v.y + m22 * v.z);

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new Matrix4x4();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
            return r;
        }

        public bool Equals(Matrix4x4 o)
        {
            for (int i = 0; i < 16; i++) if (!this[i].Equals(o[i])) return false;
            return true;
        }
        public override bool Equals(object other) => other is Matrix4x4 m && Equals(m);
        public override int GetHashCode() => GetColumn(0).GetHashCode() ^ (GetColumn(1).GetHashCode() << 2) ^ (GetColumn(2).GetHashCode() >> 2) ^ (GetColumn(3).GetHashCode() >> 1);
        public override string ToString() => ToString(null, null);
        public string ToString(string format) => ToString(format, null);
        public string ToString(string format, IFormatProvider fp)
        {
            if (string.IsNullOrEmpty(format)) format = "F5";
            fp ??= CultureInfo.InvariantCulture.NumberFormat;
            var sb = new System.Text.StringBuilder();
            for (int r = 0; r < 4; r++)
                sb.Append(this[r, 0].ToString(format, fp)).Append('\t').Append(this[r, 1].ToString(format, fp)).Append('\t')
                  .Append(this[r, 2].ToString(format, fp)).Append('\t').Append(this[r, 3].ToString(format, fp)).Append('\n');
            return sb.ToString();
        }
    }
}

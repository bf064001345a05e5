// Stand-in for UnityEngine's Ray, Ray2D and Plane (geometric helpers) — not the engine's code.
using System;
using System.Globalization;

namespace UnityEngine
{
    public partial struct Ray : IFormattable
    {
        Vector3 m_Origin, m_Direction;

        public Vector3 origin { get => m_Origin; set => m_Origin = value; }
        public Vector3 direction { get => m_Direction; set => m_Direction = value.normalized; }

        public override string ToString() => ToString(null, null);
        public string ToString(string format) => ToString(format, null);
        public string ToString(string format, IFormatProvider fp) =>
            $"Origin: {m_Origin.ToString(format, fp)}, Dir: {m_Direction.ToString(format, fp)}";
    }

    public partial struct Plane
    {
        Vector3 m_Normal;
        float m_Distance;

        public bool Raycast(Ray ray, out float enter)
        {
            float vdot = Vector3.Dot(ray.direction, m_Normal), ndot = -Vector3.Dot(ray.origin, m_Normal) - m_Distance;
            if (Mathf.Approximately(vdot, 0f)) { enter = 0f; return false; }
            enter = ndot / vdot;
            return enter > 0f;
        }
        public override string ToString() => $"(normal:{m_Normal}, distance:{m_Distance.ToString("F2", CultureInfo.InvariantCulture)})";
    }
}

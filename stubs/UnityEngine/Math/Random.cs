// Stand-in for UnityEngine's Random (seeded pseudo-random numbers through System.Random) — not the engine's code.
using System;

namespace UnityEngine
{
    public static partial class Random
    {
        static int s_Seed = 12345;
        static long s_Draws;
        static System.Random s_Rng = new System.Random(12345);

        public static void InitState(int seed) { s_Seed = seed; s_Draws = 0; s_Rng = new System.Random(seed); }
        public static int seed { get => s_Seed; set => InitState(value); }

        [Serializable]
        public struct State { internal int seed; internal long draws; }
        public static State state
        {
            get => new State { seed = s_Seed, draws = s_Draws };
            set { InitState(value.seed); for (long i = 0; i < value.draws; i++) s_Rng.NextDouble(); s_Draws = value.draws; }
        }

        static double Next01() { s_Draws++; return s_Rng.NextDouble(); }

        // Unity's range is [0,1] inclusive; System.Random gives [0,1), rounded to float it can reach 1.
        public static float value => (float)Next01();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive == minInclusive) return minInclusive;
            if (maxExclusive < minInclusive)
                return maxExclusive + 1 + (int)(Next01() * ((long)minInclusive - maxExclusive));
            return minInclusive + (int)(Next01() * ((long)maxExclusive - minInclusive));
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                double z = Next01() * 2.0 - 1.0, a = Next01() * 2.0 * Math.PI, r = Math.Sqrt(Math.Max(0.0, 1.0 - z * z));
                return new Vector3((float)(r * Math.Cos(a)), (float)(r * Math.Sin(a)), (float)z);
            }
        }
        public static Vector2 insideUnitCircle
        {
            get
            {
                double a = Next01() * 2.0 * Math.PI, r = Math.Sqrt(Next01());
                return new Vector2((float)(r * Math.Cos(a)), (float)(r * Math.Sin(a)));
            }
        }
        public static Quaternion rotationUniform
        {
            get
            {
                double u1 = Next01(), u2 = Next01() * 2 * Math.PI, u3 = Next01() * 2 * Math.PI;
                double a = Math.Sqrt(1 - u1), b = Math.Sqrt(u1);
                return Quaternion.Normalize(new Quaternion((float)(a * Math.Sin(u2)), (float)(a * Math.Cos(u2)), (float)(b * Math.Sin(u3)), (float)(b * Math.Cos(u3))));
            }
        }
        public static Quaternion rotation => rotationUniform;

        public static Color ColorHSV() => ColorHSV(0f, 1f, 0f, 1f, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax) => ColorHSV(hueMin, hueMax, 0f, 1f, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax) =>
            ColorHSV(hueMin, hueMax, saturationMin, saturationMax, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax) =>
            ColorHSV(hueMin, hueMax, saturationMin, saturationMax, valueMin, valueMax, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax, float alphaMin, float alphaMax)
        {
            float h = Mathf.Lerp(hueMin, hueMax, value), s = Mathf.Lerp(saturationMin, saturationMax, value), v = Mathf.Lerp(valueMin, valueMax, value);
            Color c = Color.HSVToRGB(h, s, v, true);
            c.a = Mathf.Lerp(alphaMin, alphaMax, value);
            return c;
        }
    }
}

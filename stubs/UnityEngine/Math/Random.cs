// Stand-in for UnityEngine's Random (seeded pseudo-random numbers through System.Random) — not the engine's code.
namespace UnityEngine
{
    public static partial class Random
    {
        static System.Random s_Rng = new System.Random(12345);

        static double Next01() { return s_Rng.NextDouble(); }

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
    }
}

// Stand-in for RoR2's Xoroshiro128Plus, RangeFloat, RangeInt-style helpers and WeightedSelection<T> — not the game's code.
using System;
using System.Collections.Generic;

namespace RoR2
{
    // xoroshiro128+ generator seeded through splitmix64, as the algorithm is published.
    public partial class Xoroshiro128Plus
    {
        private ulong state0, state1;

        public Xoroshiro128Plus(ulong seed) { ResetSeed(seed); }

        public void ResetSeed(ulong seed)
        {
            ulong x = seed;
            state0 = SplitMix(ref x);
            state1 = SplitMix(ref x);
            if (state0 == 0 && state1 == 0) state1 = 1;
        }

        static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        static ulong Rotl(ulong x, int k) => (x << k) | (x >> (64 - k));

        public ulong Next()
        {
            ulong s0 = state0, s1 = state1;
            ulong result = s0 + s1;
            s1 ^= s0;
            state0 = Rotl(s0, 24) ^ s1 ^ (s1 << 16);
            state1 = Rotl(s1, 37);
            return result;
        }

        public ulong nextUlong => Next();
        // [0, 1)
        public float nextNormalizedFloat => (float)((Next() >> 40) * (1.0 / (1UL << 24)));

        // [min, max)
        public float RangeFloat(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * nextNormalizedFloat;

        // [min, max)
        public int RangeInt(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            ulong span = (ulong)((long)maxExclusive - minInclusive);
            return (int)(minInclusive + (long)(Next() % span));
        }

        public T NextElementUniform<T>(List<T> list) => list[RangeInt(0, list.Count)];
    }

    [Serializable]
    public partial struct RangeFloat
    {
        public float min;
        public float max;
        public override string ToString() => min + ".." + max;
    }

    // Weighted pick over choices; Evaluate(r) maps r in [0,1) onto the cumulative weights.
    public partial class WeightedSelection<T>
    {
        [Serializable]
        public struct ChoiceInfo { public T value; public float weight; }

        private readonly List<ChoiceInfo> choices;
        public float totalWeight { get; private set; }
        public int Count => choices.Count;

        public WeightedSelection(int capacity = 8) { choices = new List<ChoiceInfo>(capacity); }

        public ChoiceInfo GetChoice(int i) => choices[i];
        public void AddChoice(T value, float weight) => AddChoice(new ChoiceInfo { value = value, weight = weight });
        public void AddChoice(ChoiceInfo choice) { choices.Add(choice); totalWeight += choice.weight; }

        public int EvaluateToChoiceIndex(float normalizedIndex)
        {
            if (choices.Count == 0) return -1;
            float target = normalizedIndex * totalWeight;
            float acc = 0f;
            for (int i = 0; i < choices.Count; i++)
            {
                acc += choices[i].weight;
                if (target < acc) return i;
            }
            return choices.Count - 1;
        }

        public T Evaluate(float normalizedIndex)
        {
            int i = EvaluateToChoiceIndex(normalizedIndex);
            return i < 0 ? default : choices[i].value;
        }
    }
}

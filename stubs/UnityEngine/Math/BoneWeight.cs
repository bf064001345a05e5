// Stand-in for UnityEngine's BoneWeight (per-vertex skinning indices and weights) — not the engine's code.
using System;

namespace UnityEngine
{
    [Serializable]
    public partial struct BoneWeight : IEquatable<BoneWeight>
    {
        /// <summary>
        /// These are plain public fields here, where Unity exposes them as properties.
        /// </summary>
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;

        public bool Equals(BoneWeight o) =>
            boneIndex0 == o.boneIndex0 && boneIndex1 == o.boneIndex1 && boneIndex2 == o.boneIndex2 && boneIndex3 == o.boneIndex3 &&
            weight0 == o.weight0 && weight1 == o.weight1 && weight2 == o.weight2 && weight3 == o.weight3;
        public override bool Equals(object other) => other is BoneWeight b && Equals(b);
        public override int GetHashCode() => boneIndex0.GetHashCode() ^ (boneIndex1.GetHashCode() << 2) ^ (boneIndex2.GetHashCode() >> 2) ^ (boneIndex3.GetHashCode() >> 1) ^ (weight0.GetHashCode() << 5);
    }
}

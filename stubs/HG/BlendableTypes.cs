// Stand-in for HG.BlendableTypes (the game's blendable camera values: a value plus its blend alpha) — not the game's code.
using UnityEngine;

namespace HG.BlendableTypes
{
    public partial struct BlendableFloat
    {
        public float value;
        public float alpha;
        public BlendableFloat(float value, float alpha = 1f) { this.value = value; this.alpha = alpha; }
        public static implicit operator BlendableFloat(float v) => new BlendableFloat(v, 1f);
        public override string ToString() => value + " (alpha " + alpha + ")";
    }

    public partial struct BlendableVector3
    {
        public Vector3 value;
        public float alpha;
        public BlendableVector3(Vector3 value, float alpha = 1f) { this.value = value; this.alpha = alpha; }
        public static implicit operator BlendableVector3(Vector3 v) => new BlendableVector3(v, 1f);
        public override string ToString() => value + " (alpha " + alpha + ")";
    }

    public partial struct BlendableBool
    {
        public bool value;
        public float alpha;
        public BlendableBool(bool value, float alpha = 1f) { this.value = value; this.alpha = alpha; }
        public static implicit operator BlendableBool(bool v) => new BlendableBool(v, 1f);
    }
}

// Stand-in for RoR2's RampFog post-process effect settings (the game's height/distance fog; stored parameters only) — not the game's code.
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace RoR2
{
    public sealed partial class RampFog : PostProcessEffectSettings
    {
        public FloatParameter fogIntensity = new FloatParameter { value = 0f };
        public FloatParameter fogPower = new FloatParameter { value = 1f };
        public FloatParameter fogZero = new FloatParameter { value = 0f };
        public FloatParameter fogOne = new FloatParameter { value = 1f };
        public FloatParameter fogHeightStart = new FloatParameter { value = 0f };
        public FloatParameter fogHeightEnd = new FloatParameter { value = 100f };
        public FloatParameter fogHeightIntensity = new FloatParameter { value = 0f };
        public ColorParameter fogColorStart = new ColorParameter { value = new Color(0f, 0f, 0f, 0f) };
        public ColorParameter fogColorMid = new ColorParameter { value = new Color(0.5f, 0.5f, 0.5f, 0.5f) };
        public ColorParameter fogColorEnd = new ColorParameter { value = new Color(1f, 1f, 1f, 1f) };
        public FloatParameter skyboxStrength = new FloatParameter { value = 0f };
    }
}

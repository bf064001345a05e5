// Stand-in for UnityEngine's RenderSettings (scene lighting, fog, skybox and reflection values, stored) — not the engine's code.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static partial class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; } = DefaultReflectionMode.Skybox;
        public static float reflectionIntensity { get; set; } = 1f;
        public static Texture customReflection { get; set; }

        // Puts every value back to a new scene's defaults.
        public static void Reset()
        {
            // Unity's RenderSettings has no Reset method. These literals repeat the property
            // initialisers above, so a changed default must be changed in both places.
            ambientMode = AmbientMode.Skybox; ambientSkyColor = new Color(0.212f, 0.227f, 0.259f, 1f);
            ambientEquatorColor = new Color(0.114f, 0.125f, 0.133f, 1f); ambientGroundColor = new Color(0.047f, 0.043f, 0.035f, 1f);
            ambientIntensity = 1f; fog = false; fogMode = FogMode.ExponentialSquared; fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
            fogDensity = 0.01f; fogStartDistance = 0f; fogEndDistance = 300f; skybox = null; sun = null;
            defaultReflectionMode = DefaultReflectionMode.Skybox; reflectionIntensity = 1f; customReflection = null;
        }
    }
}

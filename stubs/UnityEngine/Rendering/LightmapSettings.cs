// Stand-in for UnityEngine's LightmapSettings and LightmapData (the scene's lightmap list, stored) — not the engine's code.
namespace UnityEngine
{
    public sealed class LightmapData
    {
        public Texture2D lightmapColor;
    }

    public static partial class LightmapSettings
    {
        public static LightmapData[] lightmaps { get; set; } = new LightmapData[0];
    }
}

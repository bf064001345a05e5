// Stand-in for UnityEngine's Screen (a fixed 1920x1080 window the host may change) — not the engine's code.
namespace UnityEngine
{
    public static partial class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
    }
}

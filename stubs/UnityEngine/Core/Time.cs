// Stand-in for UnityEngine's Time (advanced by Engine.Step; realtime from a wall clock) — not the engine's code.
using System.Diagnostics;

namespace UnityEngine
{
    public static partial class Time
    {
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        internal static double s_Time, s_UnscaledTime, s_FixedTime, s_FixedUnscaledTime, s_LevelLoadTime;
        internal static float s_DeltaTime, s_UnscaledDeltaTime, s_FixedDeltaTime = 0.02f, s_SmoothDeltaTime;
        internal static int s_FrameCount;
        internal static bool s_InFixedTimeStep;

        public static float time => (float)s_Time;
        public static float deltaTime => s_InFixedTimeStep ? s_FixedDeltaTime : s_DeltaTime;
        public static float fixedDeltaTime { get => s_FixedDeltaTime; set => s_FixedDeltaTime = value; }
        public static float fixedTime => (float)s_FixedTime;
        public static float unscaledTime => (float)s_UnscaledTime;
        public static int frameCount => s_FrameCount;
        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;
        /// <summary>
        /// Any value is stored, including a negative one, unlike Unity, which reports an error for
        /// a time scale outside 0 to 100.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
    }
}

// Stand-in for UnityEngine's Application (paths, platform, log event) — not the engine's code.
namespace UnityEngine
{
    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;

        /// <summary>
        /// Always true here; in the Unity Editor it is false outside Play mode.
        /// </summary>
        public static bool isPlaying => true;

        internal static void RaiseLog(string text, string stack, LogType type)
        {
            logMessageReceived?.Invoke(text, stack, type);
            logMessageReceivedThreaded?.Invoke(text, stack, type);
        }
    }
}

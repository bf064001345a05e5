// Stand-in for UnityEngine's Application (paths, platform, log event) — not the engine's code.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;

        static string s_DataPath = Path.Combine(AppContext.BaseDirectory, "Game_Data");
        static string s_PersistentDataPath = Path.Combine(Path.GetTempPath(), "unity-standin", "persistent");

        // Host-facing: choose where the game's data folders are.
        public static void SetPaths(string dataPath, string persistentDataPath)
        {
            if (dataPath != null) s_DataPath = dataPath;
            if (persistentDataPath != null) s_PersistentDataPath = persistentDataPath;
        }

        public static string dataPath => s_DataPath;
        public static string persistentDataPath => s_PersistentDataPath;
        public static bool isPlaying => true;
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static string version { get; set; } = "1.0";
        public static string identifier => "com.hopoogames.ror2";
        public static bool isQuitting { get; private set; }

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (isQuitting) return;
            if (wantsToQuit != null) foreach (Func<bool> f in wantsToQuit.GetInvocationList()) if (!f()) return;
            isQuitting = true;
            quitting?.Invoke();
        }

        internal static void RaiseLog(string text, string stack, LogType type)
        {
            logMessageReceived?.Invoke(text, stack, type);
            logMessageReceivedThreaded?.Invoke(text, stack, type);
        }
    }
}

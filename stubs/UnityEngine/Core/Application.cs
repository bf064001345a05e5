// Stand-in for UnityEngine's Application (paths, platform, log event) — not the engine's code.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }
    public enum SystemLanguage { English = 10, Unknown = 43 }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;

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
        public static string streamingAssetsPath => Path.Combine(s_DataPath, "StreamingAssets");
        public static string temporaryCachePath => Path.Combine(Path.GetTempPath(), "unity-standin", "cache");
        public static string consoleLogPath => "";
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode => true;
        public static bool isFocused => true;
        public static bool isMobilePlatform => false;
        public static bool isConsolePlatform => false;
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static string version { get; set; } = "1.0";
        public static string unityVersion => "2021.3.33f1";
        public static string productName { get; set; } = "Risk of Rain 2";
        public static string companyName { get; set; } = "Hopoo Games";
        public static string identifier => "com.hopoogames.ror2";
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;
        public static bool isQuitting { get; private set; }

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (isQuitting) return;
            if (wantsToQuit != null) foreach (Func<bool> f in wantsToQuit.GetInvocationList()) if (!f()) return;
            isQuitting = true;
            quitting?.Invoke();
        }
        public static void OpenURL(string url) { }

        internal static void RaiseLog(string text, string stack, LogType type)
        {
            logMessageReceived?.Invoke(text, stack, type);
            logMessageReceivedThreaded?.Invoke(text, stack, type);
        }
    }
}

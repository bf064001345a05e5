// Stand-in for BepInEx.Paths (folders of the BepInEx install, set from the host's config folder) — not BepInEx's code.
using System;
using System.IO;

namespace BepInEx
{
    public static partial class Paths
    {
        public static string GameRootPath { get; set; }
        public static string BepInExRootPath { get; set; }
        public static string ConfigPath { get; set; }
        public static string BepInExConfigPath { get; set; }
        public static string PluginPath { get; set; }
        public static string PatcherPluginPath { get; set; }
        public static string CachePath { get; set; }
        public static string ManagedPath { get; set; }
        public static string BepInExAssemblyDirectory { get; set; }
        public static string BepInExAssemblyPath { get; set; }
        public static string ExecutablePath { get; set; }
        public static string ProcessName { get; set; } = "Risk of Rain 2";

        /// <summary>
        /// The stub sets every path from the current directory on first use and fixes ProcessName;
        /// BepInEx sets them during startup, taking ProcessName from the executable's file name.
        /// </summary>
        static Paths() { SetConfigDir(Path.Combine(Path.Combine(Environment.CurrentDirectory, "BepInEx"), "config")); }

        // Sets every path from the config folder: root = its parent, game root = the root's parent.
        public static void SetConfigDir(string configDir)
        {
            ConfigPath = Path.GetFullPath(configDir);
            BepInExRootPath = Path.GetDirectoryName(ConfigPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? ConfigPath;
            GameRootPath = Path.GetDirectoryName(BepInExRootPath) ?? BepInExRootPath;
            BepInExConfigPath = Path.Combine(ConfigPath, "BepInEx.cfg");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            PatcherPluginPath = Path.Combine(BepInExRootPath, "patchers");
            CachePath = Path.Combine(BepInExRootPath, "cache");
            BepInExAssemblyDirectory = Path.Combine(BepInExRootPath, "core");
            BepInExAssemblyPath = Path.Combine(BepInExAssemblyDirectory, "BepInEx.dll");
            ManagedPath = Path.Combine(Path.Combine(GameRootPath, "Risk of Rain 2_Data"), "Managed");
            ExecutablePath = Path.Combine(GameRootPath, ProcessName + ".exe");
        }
    }
}

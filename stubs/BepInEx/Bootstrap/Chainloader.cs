// Stand-in for BepInEx.Bootstrap.Chainloader (loads the plug-in from its assembly for the host) — not BepInEx's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        // Loaded plug-ins by GUID: the R2API modules the plug-in depends on, then the plug-in itself.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<string> DependencyErrors { get; } = new List<string>();
        public static UnityEngine.GameObject ManagerObject { get; private set; }
        static ManualLogSource log;
        internal static ManualLogSource Log => log ??= Logger.CreateLogSource("BepInEx");

        static readonly (string guid, string name)[] r2api =
        {
            ("com.bepis.r2api", "R2API"),
            ("com.bepis.r2api.language", "R2API.Language"),
            ("com.bepis.r2api.prefab", "R2API.Prefab"),
            ("com.bepis.r2api.recalculatestats", "R2API.RecalculateStats"),
            ("com.bepis.r2api.sound", "R2API.Sound"),
        };

        // The host's entry point: sets Paths from configDir, registers the R2API modules, finds the
        // [BepInPlugin] class in asm, makes its GameObject (DontDestroyOnLoad) and adds the plug-in
        // component so Awake runs. Returns the first plug-in loaded (null when none could be).
        public static BaseUnityPlugin Load(Assembly asm, string dllPath, string configDir)
        {
            Paths.SetConfigDir(configDir);
            Directory.CreateDirectory(Paths.ConfigPath);
            // These R2API entries are only registered, with a fixed version 1.0.0 and no Instance,
            // so hard dependencies on them pass. BepInEx's chainloader fills PluginInfos from the
            // plug-ins it actually loads.
            foreach (var (guid, name) in r2api)
                if (!PluginInfos.ContainsKey(guid))
                    PluginInfos[guid] = new PluginInfo
                    {
                        Metadata = new BepInPlugin(guid, name, "1.0.0"),
                        Location = Path.Combine(Path.Combine(Paths.PluginPath, "R2API"), name + ".dll"),
                        TypeName = "R2API." + name.Replace("R2API.", "") + "Plugin",
                    };

            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            var pluginTypes = types.Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && MetadataHelper.GetMetadata(t) != null).ToList();
            if (pluginTypes.Count == 0) { Log.LogWarning("No plugin found in " + dllPath); return null; }
            Log.LogMessage($"{pluginTypes.Count} plugin{(pluginTypes.Count == 1 ? "" : "s")} to load");

            BaseUnityPlugin first = null;
            foreach (Type t in pluginTypes)
            {
                BepInPlugin meta = MetadataHelper.GetMetadata(t);
                var deps = MetadataHelper.GetDependencies(t).ToArray();
                // Only the presence of hard dependencies is checked. Unlike BepInEx's chainloader,
                // this stub does not check minimum versions, incompatibilities or process filters,
                // and plug-ins load in type order rather than sorted by dependency.
                var missing = deps.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID)).ToArray();
                if (missing.Length > 0)
                {
                    string err = $"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {string.Join(", ", missing.Select(d => d.DependencyGUID))}";
                    DependencyErrors.Add(err);
                    Log.LogError(err);
                    continue;
                }
                var info = new PluginInfo
                {
                    Metadata = meta,
                    Location = dllPath,
                    Dependencies = deps,
                    Processes = MetadataHelper.GetAttributes<BepInProcess>(t),
                    Incompatibilities = MetadataHelper.GetAttributes<BepInIncompatibility>(t),
                    TypeName = t.FullName,
                };
                PluginInfos[meta.GUID] = info;
                Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                try
                {
                    info.Instance = CreatePlugin(t);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(meta.GUID);
                    Log.LogError($"Error loading [{meta.Name} {meta.Version}] : {(e is TargetInvocationException tie ? tie.InnerException : e)}");
                    continue;
                }
                first ??= info.Instance;
            }
            Log.LogMessage("Chainloader startup complete");
            return first;
        }

        // One GameObject holds every plug-in, as BepInEx's manager object does.
        static BaseUnityPlugin CreatePlugin(Type t)
        {
            if (!ManagerObject)
            {
                ManagerObject = new UnityEngine.GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            return (BaseUnityPlugin)ManagerObject.AddComponent(t);
        }
    }
}

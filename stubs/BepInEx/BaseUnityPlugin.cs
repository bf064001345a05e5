// Stand-in for BepInEx's BaseUnityPlugin, PluginInfo, BepInPlugin/BepInDependency/BepInProcess attributes and MetadataHelper — not BepInEx's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            try { Version = new Version(version); } catch { Version = null; }
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
        public Version MinimumVersion { get; protected set; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
            MinimumVersion = new Version();
        }
    }

    /// <summary>
    /// This stub's attribute is empty, while BepInEx's BepInIncompatibility takes the GUID of the
    /// incompatible plug-in and exposes it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
    }

    /// <summary>
    /// Empty in this stub, unlike BepInEx's BepInProcess, which takes and keeps the name of the
    /// process the plug-in may load into.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInProcess> Processes { get; internal set; } = Array.Empty<BepInProcess>();
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = Array.Empty<BepInDependency>();
        public IEnumerable<BepInIncompatibility> Incompatibilities { get; internal set; } = Array.Empty<BepInIncompatibility>();
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string TypeName { get; internal set; }
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    public static class MetadataHelper
    {
        public static BepInPlugin GetMetadata(Type pluginType) =>
            (BepInPlugin)pluginType.GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();
        public static T[] GetAttributes<T>(Type pluginType) where T : Attribute =>
            pluginType.GetCustomAttributes(typeof(T), true).Cast<T>().ToArray();
        public static IEnumerable<BepInDependency> GetDependencies(Type plugin) => GetAttributes<BepInDependency>(plugin);
    }

    // Info, Config and Logger are made on first use from the class's [BepInPlugin] (as BepInEx's
    // constructor does), so they are ready before Awake however the component gets created.
    public abstract partial class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        PluginInfo info;
        ConfigFile config;
        ManualLogSource logger;

        public PluginInfo Info { get { Init(); return info; } }
        public ConfigFile Config { get { Init(); return config; } }
        public ManualLogSource Logger { get { Init(); return logger; } }

        void Init()
        {
            if (info != null) return;
            BepInPlugin meta = MetadataHelper.GetMetadata(GetType());
            if (meta == null)
                throw new InvalidOperationException($"Can't create an instance of {GetType().FullName} because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo pi) || pi == null)
            {
                pi = new PluginInfo
                {
                    Metadata = meta,
                    Location = GetType().Assembly.Location,
                    Dependencies = MetadataHelper.GetDependencies(GetType()).ToArray(),
                    TypeName = GetType().FullName,
                };
                Chainloader.PluginInfos[meta.GUID] = pi;
            }
            if (pi.Instance == null) pi.Instance = this;
            logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
            info = pi;
        }
    }
}

// Stand-in for BepInEx.Configuration.ConfigFile (.cfg read/write like BepInEx, orphans kept, save on set) — not BepInEx's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public partial class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly object ioLock = new object();
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly List<ConfigDefinition> order = new List<ConfigDefinition>();
        bool reloading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public BepInPlugin OwnerMetadata { get; }
        // Values read from the file whose setting is not bound (yet); written back on Save.
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();
        public event EventHandler ConfigReloaded;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            OwnerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public int Count { get { lock (ioLock) return entries.Count; } }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system. Supported types: {string.Join(", ", TomlTypeConverter.GetSupportedTypes().Select(t => t.Name))}");
            lock (ioLock)
            {
                if (entries.TryGetValue(configDefinition, out var existing))
                {
                    if (existing is ConfigEntry<T> same) return same;
                    throw new ArgumentException($"The setting {configDefinition} is already bound with type {existing.SettingType.Name}");
                }
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                entries[configDefinition] = entry;
                order.Add(configDefinition);
                if (OrphanedEntries.TryGetValue(configDefinition, out string serialized))
                {
                    // The stored value is applied quietly and raises no SettingChanged, whereas
                    // BepInEx's Bind assigns it normally and so raises the event when it differs
                    // from the default.
                    entry.SetSerializedValue(serialized, false);
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public void Reload()
        {
            lock (ioLock)
            {
                OrphanedEntries.Clear();
                string section = string.Empty;
                reloading = true;
                try
                {
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                        string[] kv = line.Split(new[] { '=' }, 2);
                        if (kv.Length != 2) continue;
                        string key = kv[0].Trim(), value = kv[1].Trim();
                        ConfigDefinition def;
                        try { def = new ConfigDefinition(section, key); }
                        catch (ArgumentException) { continue; }
                        // Values read for bound settings are set quietly, so no SettingChanged
                        // fires during Reload. BepInEx's Reload assigns them the normal way and
                        // raises the event for each changed setting.
                        if (entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(value, false);
                        else OrphanedEntries[def] = value;
                    }
                }
                finally { reloading = false; }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            lock (ioLock)
            {
                if (reloading) return;
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var sb = new StringBuilder();
                if (OwnerMetadata != null)
                {
                    sb.Append("## Settings file was created by plugin ").Append(OwnerMetadata.Name).Append(" v").Append(OwnerMetadata.Version).Append('\n');
                    sb.Append("## Plugin GUID: ").Append(OwnerMetadata.GUID).Append('\n');
                    sb.Append('\n');
                }
                var all = order.Select(d => (def: d, entry: entries[d], value: entries[d].GetSerializedValue()))
                    .Concat(OrphanedEntries.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, value: o.Value)));
                foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.Append('[').Append(section.Key).Append("]\n");
                    foreach (var x in section)
                    {
                        sb.Append('\n');
                        x.entry?.WriteDescription(sb);
                        sb.Append(x.def.Key).Append(" = ").Append(x.value).Append('\n');
                    }
                    sb.Append('\n');
                }
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (entry == null) return;
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet && !reloading) Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            lock (ioLock) return order.Select(d => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(d, entries[d])).ToList().GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

// Stand-in for BepInEx.Configuration's ConfigEntryBase/ConfigEntry<T>, ConfigDefinition, ConfigDescription, acceptable values — not BepInEx's code.
using System;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        static readonly char[] invalid = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }
        static void Check(string s, string what)
        {
            if (s == null) throw new ArgumentNullException(what);
            if (s != s.Trim()) throw new ArgumentException("Cannot use whitespace characters at start or end of section and key names", what);
            if (s.IndexOfAny(invalid) >= 0) throw new ArgumentException("Cannot use any of the following characters in section and key names: = \\n \\t \\ \" ' [ ]", what);
        }
        public bool Equals(ConfigDefinition other) => other != null && string.Equals(Key, other.Key) && string.Equals(Section, other.Section);
        public override bool Equals(object obj) => obj is ConfigDefinition d && Equals(d);
        public override int GetHashCode() => (Key.GetHashCode() * 397) ^ Section.GetHashCode();
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => Equals(a, b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !Equals(a, b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    public abstract class AcceptableValueBase
    {
        /// <summary>
        /// Nothing sets ValueType in this stub, so it stays null, whereas BepInEx's
        /// AcceptableValueBase takes the value type in its constructor.
        /// </summary>
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("configDescription.AcceptableValues is for a different type than the type of this setting");
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>
        /// Unlike BepInEx's public SetSerializedValue, which always assigns BoxedValue and so
        /// raises SettingChanged on a change, this one is internal. With notify false, it stores
        /// the clamped value with no event or save.
        /// </summary>
        internal void SetSerializedValue(string value, bool notify)
        {
            try
            {
                object v = TomlTypeConverter.ConvertToValue(value, SettingType);
                if (notify) BoxedValue = v;
                else SetQuiet(v);
            }
            catch (Exception e)
            {
                ConfigLog.Source.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }
        internal abstract void SetQuiet(object value);

        protected T ClampValue<T>(T value)
        {
            if (Description.AcceptableValues != null) return (T)Description.AcceptableValues.Clamp(value);
            return value;
        }

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(this);

        public void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                sb.Append("## ").Append(Description.Description.Replace("\n", "\n## ")).Append('\n');
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(DefaultValue, SettingType)).Append('\n');
            if (Description.AcceptableValues != null)
                sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            else if (SettingType.IsEnum)
            {
                sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
                if (SettingType.GetCustomAttributes(typeof(FlagsAttribute), true).Length > 0)
                    sb.Append("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)").Append('\n');
            }
        }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        T typedValue;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            configFile.SettingChanged += (s, e) => { if (e.ChangedSetting == this) SettingChanged?.Invoke(s, e); };
            typedValue = ClampValue(defaultValue);
        }

        public T Value
        {
            get => typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(typedValue, value)) return;
                typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal override void SetQuiet(object value) => typedValue = ClampValue((T)value);
        public override string ToString() => Definition + " = " + GetSerializedValue();
    }

    internal static class ConfigLog
    {
        static BepInEx.Logging.ManualLogSource source;
        internal static BepInEx.Logging.ManualLogSource Source => source ??= BepInEx.Logging.Logger.CreateLogSource("BepInEx");
    }
}

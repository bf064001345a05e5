// Stand-in for BepInEx.Configuration.TomlTypeConverter (value <-> .cfg text, invariant culture) — not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        static readonly Type[] numeric =
        {
            typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
            typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal),
        };

        public static IEnumerable<Type> GetSupportedTypes() => numeric.Concat(new[] { typeof(string), typeof(bool), typeof(Enum) });
        /// <summary>
        /// Only these fixed types convert in this stub, while BepInEx's TomlTypeConverter also lets
        /// further types be registered through AddConverter.
        /// </summary>
        public static bool CanConvert(Type type) => type == typeof(string) || type == typeof(bool) || type.IsEnum || numeric.Contains(type);

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value ?? "");
            if (valueType == typeof(bool)) return ((bool)value).ToString().ToLowerInvariant();
            if (valueType.IsEnum) return value.ToString();
            if (valueType == typeof(float)) return ((float)value).ToString(NumberFormatInfo.InvariantInfo);
            if (valueType == typeof(double)) return ((double)value).ToString(NumberFormatInfo.InvariantInfo);
            if (valueType == typeof(decimal)) return ((decimal)value).ToString(NumberFormatInfo.InvariantInfo);
            if (numeric.Contains(valueType)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Cannot convert from type " + valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum)
            {
                try { return Enum.Parse(valueType, value, true); }
                catch (ArgumentException) { throw new FormatException($"'{value}' is not a value of {valueType.Name}"); }
            }
            if (valueType == typeof(float)) return float.Parse(value, NumberStyles.Float | NumberStyles.AllowThousands, NumberFormatInfo.InvariantInfo);
            if (valueType == typeof(double)) return double.Parse(value, NumberStyles.Float | NumberStyles.AllowThousands, NumberFormatInfo.InvariantInfo);
            if (valueType == typeof(decimal)) return decimal.Parse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo);
            if (numeric.Contains(valueType)) return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Cannot convert to type " + valueType);
        }

        public static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new StringBuilder(s.Length + 2);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\'': sb.Append("\\'"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\0': sb.Append("\\0"); break;
                    case '\a': sb.Append("\\a"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\v': sb.Append("\\v"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        public static string Unescape(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                switch (n)
                {
                    case '0': sb.Append('\0'); break;
                    case 'a': sb.Append('\a'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'v': sb.Append('\v'); break;
                    default: sb.Append(n); break;
                }
            }
            return sb.ToString();
        }
    }
}

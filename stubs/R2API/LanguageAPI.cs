// Stand-in for R2API's LanguageAPI (token -> text, stored for lookups) — not R2API's code.
using System.Collections.Generic;

namespace R2API
{
    public static partial class LanguageAPI
    {
        // Language name ("generic" when none given) -> token -> text.
        public static readonly Dictionary<string, Dictionary<string, string>> Tokens = new Dictionary<string, Dictionary<string, string>>();
        public static Dictionary<string, string> Generic => Table("generic");

        static Dictionary<string, string> Table(string language)
        {
            if (!Tokens.TryGetValue(language, out var t)) Tokens[language] = t = new Dictionary<string, string>();
            return t;
        }

        public static void Add(string key, string value) => Add(key, value, "generic");
        public static void Add(string key, string value, string language)
        {
            if (key == null) throw new System.ArgumentNullException(nameof(key));
            Table(language ?? "generic")[key] = value;
        }

        // The text for token in language (falling back to "generic"); null when not added.
        public static string Lookup(string token, string language = "generic")
        {
            if (token == null) return null;
            if (language != null && Tokens.TryGetValue(language, out var t) && t.TryGetValue(token, out var s)) return s;
            return Generic.TryGetValue(token, out s) ? s : null;
        }
    }
}

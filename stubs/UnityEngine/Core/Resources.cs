// Stand-in for UnityEngine's Resources (no bundled assets; FindObjectsOfTypeAll over live objects) — not the engine's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Resources
    {
        static readonly Dictionary<(Type, string), Object> s_Builtin = new Dictionary<(Type, string), Object>();

        public static Object Load(string path) => null;
        public static Object Load(string path, Type systemTypeInstance) => null;
        public static T Load<T>(string path) where T : Object => null;

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);

        // The engine's built-in resources (e.g. the legacy font) exist as plain named objects.
        public static Object GetBuiltinResource(Type type, string path)
        {
            lock (s_Builtin)
            {
                if (s_Builtin.TryGetValue((type, path), out var o) && o) return o;
                if (!typeof(Object).IsAssignableFrom(type) || type.IsAbstract || typeof(Component).IsAssignableFrom(type)) return null;
                o = (Object)Activator.CreateInstance(type, true);
                o.name = System.IO.Path.GetFileNameWithoutExtension(path);
                s_Builtin[(type, path)] = o;
                return o;
            }
        }
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)GetBuiltinResource(typeof(T), path);
    }
}

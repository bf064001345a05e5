// Stand-in for UnityEngine.AddressableAssets.Addressables (LoadAssetAsync gives a plain object made for the key) — not Unity's code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static partial class Addressables
    {
        // Assets a stand-in has registered for a key (e.g. the game's cards); looked up first.
        public static readonly Dictionary<string, Object> Registered = new Dictionary<string, Object>();
        // Resolvers asked next, in order: (key, requested type) -> asset or null.
        public static readonly List<Func<string, Type, Object>> Resolvers = new List<Func<string, Type, Object>>();
        // Objects made on demand, one per key (a key loads the same asset every time, as in Unity).
        static readonly Dictionary<string, Object> made = new Dictionary<string, Object>();
        // Every key loaded, in order (for the host and tests).
        public static readonly List<string> LoadedKeys = new List<string>();

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var op = new AsyncOperation<TObject>();
            string k = key?.ToString();
            LoadedKeys.Add(k);
            Object asset = null;
            Exception error = null;
            try { asset = Resolve(k, typeof(TObject)); }
            catch (Exception e) { error = e; }
            if (error == null && !(asset is TObject))
                error = new InvalidKeyException(key, typeof(TObject));
            if (error != null) Debug.LogError(error.Message);
            op.Complete(error == null ? (TObject)(object)asset : default, error);
            return new AsyncOperationHandle<TObject>(op);
        }

        // Registered asset, then resolvers, then a plain object made for the key.
        static Object Resolve(string key, Type type)
        {
            if (string.IsNullOrEmpty(key)) return null;
            if (Registered.TryGetValue(key, out var reg) && reg && type.IsInstanceOfType(reg)) return reg;
            foreach (var r in Resolvers)
            {
                var o = r(key, type);
                if (o && type.IsInstanceOfType(o)) return o;
            }
            if (made.TryGetValue(key, out var m) && m && type.IsInstanceOfType(m)) return m;
            Object obj = Make(key, type);
            if (obj) made[key] = obj;
            return obj;
        }

        static Object Make(string key, Type type)
        {
            string file = Path.GetFileName(key.Replace('\\', '/'));
            string name = Path.GetFileNameWithoutExtension(file);
            string ext = Path.GetExtension(file).ToLowerInvariant();
            Type t = type;
            if (t == typeof(Object) || t == typeof(object))
            {
                switch (ext)
                {
                    case ".prefab": t = typeof(GameObject); break;
                    case ".mat": t = typeof(Material); break;
                    case ".png": case ".jpg": case ".jpeg": case ".tga": case ".psd": case ".exr": case ".tif": t = typeof(Texture2D); break;
                    case ".shader": t = typeof(Shader); break;
                    default: return null;
                }
            }
            if (t == typeof(GameObject))
            {
                var go = new GameObject(name);
                go.SetActive(false);
                Object.DontDestroyOnLoad(go);
                return go;
            }
            if (typeof(ScriptableObject).IsAssignableFrom(t))
            {
                if (t.IsAbstract) return null;
                var so = ScriptableObject.CreateInstance(t);
                if (so) so.name = name;
                return so;
            }
            if (t == typeof(Material)) return new Material(Shader.Find("Standard")) { name = name };
            if (t == typeof(Texture2D) || t == typeof(Texture)) return new Texture2D(2, 2) { name = name };
            if (t == typeof(Shader)) return Shader.Find(name);
            return null;
        }
    }

    public class InvalidKeyException : Exception
    {
        public object Key { get; }
        public Type Type { get; }
        public InvalidKeyException(object key, Type type) : base($"InvalidKeyException: No Location found for Key={key}, Type={type}") { Key = key; Type = type; }
    }
}

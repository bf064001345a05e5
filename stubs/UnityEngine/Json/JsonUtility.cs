// Stand-in for UnityEngine's JsonUtility (Unity's serialization rules through Newtonsoft.Json) — not the engine's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static partial class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            Type t = obj.GetType();
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum || t.IsArray || typeof(IEnumerable).IsAssignableFrom(t)) return "{}";
            var sw = new StringWriter(CultureInfo.InvariantCulture);
            using (var w = new JsonTextWriter(sw))
            {
                w.Formatting = prettyPrint ? Formatting.Indented : Formatting.None;
                w.Indentation = 4;
                JsonSerializer.Create(Settings).Serialize(w, obj);
            }
            return sw.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            // The argument checks run in a different order than in Unity. Unity returns null for a
            // null or empty json before it checks the type, but here FromJson(null, null) throws
            // ArgumentNullException.
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type) || type.IsAbstract || type.IsInterface)
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object target = UnityJsonResolver.NewInstance(type);
            using (var r = new JsonTextReader(new StringReader(json)))
                JsonSerializer.Create(Settings).Populate(r, target);
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            // Unity has no value-type check and would fill in a boxed struct, so this throw
            // happens only in this stub. Unity also refuses engine Objects other than
            // MonoBehaviour and ScriptableObject here, but this stub does not.
            if (objectToOverwrite.GetType().IsValueType)
                throw new ArgumentException("Cannot overwrite a value type; box it via FromJson instead.");
            using (var r = new JsonTextReader(new StringReader(json)))
                JsonSerializer.Create(Settings).Populate(r, objectToOverwrite);
        }

        static JsonSerializerSettings s_Settings;
        static JsonSerializerSettings Settings => s_Settings ??= new JsonSerializerSettings
        {
            ContractResolver = new UnityJsonResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            NullValueHandling = NullValueHandling.Include,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
            TypeNameHandling = TypeNameHandling.None,
            Culture = CultureInfo.InvariantCulture,
            FloatParseHandling = FloatParseHandling.Double,
            MaxDepth = 64,
        };
    }

    // Unity's field rules: instance fields that are public or [SerializeField], not [NonSerialized], not readonly/const,
    // of a serializable type (primitives, string, enums, Unity value types, [Serializable] classes/structs, arrays and
    // List<T> of those). Properties are ignored; Unity-engine base-class state of Objects is not written.
    internal sealed class UnityJsonResolver : DefaultContractResolver
    {
        const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // built-in value types whose stand-in fields carry names other than Unity's serialized ones
        static readonly Dictionary<Type, Dictionary<string, string>> s_Renames = new Dictionary<Type, Dictionary<string, string>>
        {
            [typeof(Rect)] = new Dictionary<string, string> { ["m_XMin"] = "x", ["m_YMin"] = "y", ["m_Width"] = "width", ["m_Height"] = "height" },
            [typeof(AnimationCurve)] = new Dictionary<string, string> { ["m_Keys"] = "m_Curve" },
            [typeof(Keyframe)] = new Dictionary<string, string> { ["inTangent"] = "inSlope", ["outTangent"] = "outSlope" },
            [typeof(Matrix4x4)] = Enumerable.Range(0, 16).ToDictionary(i => "m" + (i / 4) + (i % 4), i => "e" + (i / 4) + (i % 4)),
        };
        // built-in types whose private fields are their serialized data
        static readonly HashSet<Type> s_AllFields = new HashSet<Type> { typeof(Bounds), typeof(Rect), typeof(AnimationCurve), typeof(Gradient) };

        public UnityJsonResolver() { IgnoreSerializableAttribute = true; IgnoreSerializableInterface = true; }

        internal static object NewInstance(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : FormatterServices.GetUninitializedObject(t);
        }

        static bool IsEngineObject(Type t) => typeof(Object).IsAssignableFrom(t);
        static bool IsEngineType(Type t) => t.Namespace != null && (t.Namespace == "UnityEngine" || t.Namespace.StartsWith("UnityEngine."));

        internal static bool IsSerializableElement(Type t)
        {
            if (t.IsPrimitive) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if (t == typeof(string) || t.IsEnum) return true;
            if (IsEngineObject(t)) return false;      // object references (Unity writes instance IDs) are not carried here
            if (t.IsAbstract || t.IsInterface || t.IsPointer || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))) return false;
            if (t.Namespace == "System" || (t.Namespace != null && t.Namespace.StartsWith("System."))) return false;
            if (IsEngineType(t) && (t.IsValueType || s_AllFields.Contains(t))) return true;
            return t.IsSerializable || t.GetCustomAttribute<SerializableAttribute>(false) != null;
        }

        internal static bool IsSerializableFieldType(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializableElement(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableElement(t.GetGenericArguments()[0]);
            return IsSerializableElement(t);
        }

        static IEnumerable<Type> Hierarchy(Type t)
        {
            var chain = new List<Type>();
            for (var c = t; c != null && c != typeof(object) && c != typeof(ValueType); c = c.BaseType) chain.Add(c);
            chain.Reverse();   // base-class fields first, like Unity
            return chain;
        }

        internal static List<FieldInfo> UnityFields(Type t)
        {
            var list = new List<FieldInfo>();
            bool all = s_AllFields.Contains(t);
            foreach (var c in Hierarchy(t))
            {
                if (IsEngineObject(t) && IsEngineType(c)) continue;   // engine-side state of Object/Component/ScriptableObject
                foreach (var f in c.GetFields(Inst))
                {
                    if (f.IsStatic || f.IsLiteral || f.IsInitOnly || f.IsNotSerialized) continue;
                    if (f.Name.Contains("<")) continue;               // compiler-generated backing fields
                    if (!(all || f.IsPublic || f.GetCustomAttribute<SerializeField>() != null)) continue;
                    if (!IsSerializableFieldType(f.FieldType)) continue;
                    list.Add(f);
                }
            }
            return list;
        }

        protected override List<MemberInfo> GetSerializableMembers(Type objectType) => UnityFields(objectType).Cast<MemberInfo>().ToList();

        protected override JsonObjectContract CreateObjectContract(Type objectType)
        {
            var c = base.CreateObjectContract(objectType);
            if (!objectType.IsValueType && objectType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
                c.DefaultCreator = () => FormatterServices.GetUninitializedObject(objectType);
            else if (!objectType.IsValueType)
                c.DefaultCreator = () => NewInstance(objectType);
            c.OverrideCreator = null;
            c.CreatorParameters.Clear();
            return c;
        }

        protected override JsonContract CreateContract(Type objectType)
        {
            // every non-collection, non-primitive type is written as a plain object of its Unity fields
            if (!objectType.IsPrimitive && objectType != typeof(string) && !objectType.IsEnum && !objectType.IsArray
                && !(objectType.IsGenericType && objectType.GetGenericTypeDefinition() == typeof(List<>))
                && Nullable.GetUnderlyingType(objectType) == null
                && (objectType.Namespace == null || !objectType.Namespace.StartsWith("System")))
                return CreateObjectContract(objectType);
            return base.CreateContract(objectType);
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var p = base.CreateProperty(member, memberSerialization);
            var f = (FieldInfo)member;
            p.Readable = true;
            p.Writable = true;
            p.Ignored = false;
            p.PropertyName = s_Renames.TryGetValue(f.DeclaringType, out var map) && map.TryGetValue(f.Name, out var n) ? n : f.Name;
            p.ValueProvider = new UnityValueProvider(f);
            p.TypeNameHandling = TypeNameHandling.None;
            p.NullValueHandling = NullValueHandling.Include;
            return p;
        }

        // Unity never writes null: a null string is "", a null list/array is [], a null class is its default instance.
        sealed class UnityValueProvider : IValueProvider
        {
            readonly FieldInfo m_Field;
            readonly ReflectionValueProvider m_Inner;
            public UnityValueProvider(FieldInfo f) { m_Field = f; m_Inner = new ReflectionValueProvider(f); }
            public void SetValue(object target, object value)
            {
                if (value == null && m_Field.FieldType.IsValueType) return;
                m_Inner.SetValue(target, value);
            }
            public object GetValue(object target)
            {
                object v = m_Inner.GetValue(target);
                if (v != null) return v;
                Type t = m_Field.FieldType;
                if (t == typeof(string)) return "";
                if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(t);
                if (!t.IsValueType && !IsRecursive(t, new HashSet<Type>())) return NewInstance(t);
                return null;
            }
            static bool IsRecursive(Type t, HashSet<Type> seen)
            {
                if (!seen.Add(t)) return true;
                foreach (var f in UnityFields(t))
                {
                    Type ft = f.FieldType;
                    if (ft.IsArray || ft.IsGenericType) continue;   // empty collections end the chain
                    if (!ft.IsValueType && ft != typeof(string) && IsRecursive(ft, seen)) return true;
                }
                seen.Remove(t);
                return false;
            }
        }
    }
}

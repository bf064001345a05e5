// Stand-in for UnityEngine's Object (identity, names, destroy, instantiate, find) — not the engine's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public partial class Object
    {
        static int s_nextId;
        internal bool m_Destroyed;
        internal int m_InstanceId = System.Threading.Interlocked.Increment(ref s_nextId);
        string m_Name = "";

        public Object() { if (!(this is GameObject) && !(this is Component)) Engine.RegisterLoose(this); }

        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => m_InstanceId;
        public override bool Equals(object other) => ReferenceEquals(this, other) || (other == null && !Alive(this));

        internal Object CloneShallow()
        {
            var o = (Object)MemberwiseClone();
            o.m_InstanceId = System.Threading.Interlocked.Increment(ref s_nextId);
            o.m_Destroyed = false;
            return o;
        }
        internal static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.m_Destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool an = !Alive(a), bn = !Alive(b);
            if (an || bn) return an && bn || ReferenceEquals(a, b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        // Destroy / DontDestroyOnLoad
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            Engine.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored here, so any live object is destroyed at once, unlike
        /// Unity, which refuses to destroy an asset unless this argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!Alive(obj)) return;
            Engine.DestroyNow(obj);
        }
        /// <summary>
        /// A child object or a component on a child is handled here by moving its whole root into
        /// the don't-destroy scene, with no warning, unlike Unity, which logs a warning when the
        /// target is not a root object.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!Alive(go)) return;
            go.transform.root.gameObject.MoveToScene(SceneManagement.SceneManager.DdolScene);
        }

        // Find
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var res = new List<Object>();
            foreach (var go in Engine.Objects)
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) res.Add(go);
                foreach (var c in go.m_Components)
                {
                    if (!Alive(c) || !type.IsInstanceOfType(c)) continue;
                    if (!includeInactive && c is Behaviour b && !b.enabled) continue;
                    res.Add(c);
                }
            }
            foreach (var o in Engine.LiveLooseObjects())
                if (type.IsInstanceOfType(o)) res.Add(o);
            return res.ToArray();
        }

        // Instantiate
        public static Object Instantiate(Object original) => CloneObject(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => CloneObject(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => CloneObject(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => CloneObject(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => CloneObject(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)CloneObject(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)CloneObject(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)CloneObject(original, parent, true, position, rotation);

        static Object CloneObject(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                // A non-GameObject object is copied with MemberwiseClone, so a reference-type
                // field such as a list or array is shared between the original and the copy,
                // unlike Unity, which copies serialized fields into new values.
                var copy = original.CloneShallow();
                copy.name = original.name + "(Clone)";
                Engine.RegisterLoose(copy);
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component src, Component dst)>();
            GameObject root = Engine.CloneHierarchy(srcGo, map, pairs);
            root.name = srcGo.name + "(Clone)";
            Transform rt = root.transform;
            if (pos.HasValue)
            {
                if (parent != null) rt.SetParent(parent, true);
                rt.SetPositionAndRotation(pos.Value, rot.Value);
            }
            else if (parent != null && !worldStays) rt.SetParent(parent, false);
            else
            {
                var st = srcGo.transform;
                if (st.parent != null) { rt.SetPositionAndRotation(st.position, st.rotation); rt.localScale = st.lossyScale; }
                if (parent != null) rt.SetParent(parent, true);
            }
            Engine.FinishClone(root, map, pairs);
            if (original is GameObject) return root;
            return map[original];
        }

        internal sealed class ReferenceEqualityComparer : IEqualityComparer<Object>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
            public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
            public int GetHashCode(Object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }
}

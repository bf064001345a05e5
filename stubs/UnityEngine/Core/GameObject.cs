// Stand-in for UnityEngine's GameObject (components, active state, layer, tag, scene, Find) — not the engine's code.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public partial class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal Scene.Data m_Scene;
        int m_Layer;
        string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            base.name = name;
            m_Scene = SceneManager.ActiveData;
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            Engine.Register(this);
            if (components != null) foreach (var t in components) AddComponent(t);
        }

        public GameObject gameObject => this;
        public Transform transform => m_Transform;
        /// <summary>
        /// Any int is stored here, with no range check, unlike Unity, which logs an error and
        /// rejects a layer outside 0 to 31.
        /// </summary>
        public int layer { get => m_Layer; set => m_Layer = value; }
        /// <summary>
        /// Any non-null string is accepted here, and null becomes "Untagged", unlike Unity, which
        /// rejects a tag that is not defined in the project; CompareTag below is likewise a plain
        /// string comparison.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = value ?? "Untagged"; }
        public bool CompareTag(string t) => m_Tag == t;
        public bool isStatic { get; set; }
        internal GameObject RootGo => m_Transform.root.gameObject;

        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed) return false;
                for (var t = m_Transform; t != null; t = t.m_Parent) if (!t.m_GameObject.m_ActiveSelf) return false;
                return true;
            }
        }
        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool wasActive = activeInHierarchy;
            m_ActiveSelf = value;
            bool nowActive = activeInHierarchy;
            if (wasActive != nowActive) Engine.HierarchyActiveChanged(this, nowActive);
        }

        internal void MoveToScene(Scene.Data s) => RootGo.m_Scene = s;

        // Components
        public Component AddComponent(Type componentType) => Engine.AddComponent(this, componentType);
        public T AddComponent<T>() where T : Component => (T)Engine.AddComponent(this, typeof(T));

        internal IEnumerable<Component> Live(Type t) => m_Components.Where(c => Alive(c) && t.IsInstanceOfType(c));
        internal Component First(Type t) { foreach (var c in m_Components) if (Alive(c) && t.IsInstanceOfType(c)) return c; return null; }

        public Component GetComponent(Type type) => First(type);
        public T GetComponent<T>() => (T)(object)First(typeof(T));
        public Component GetComponent(string type) => m_Components.FirstOrDefault(c => Alive(c) && c.GetType().Name == type);
        public T[] GetComponents<T>() => Live(typeof(T)).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(Live(typeof(T)).Cast<T>()); }

        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !m_ActiveSelf) yield break;
            yield return this;
            foreach (var ch in m_Transform.m_Children.ToArray())
                foreach (var g in ch.m_GameObject.SelfAndDescendants(includeInactive)) yield return g;
        }
        internal IEnumerable<Component> InChildren(Type t, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return Enumerable.Empty<Component>();
            return SelfAndDescendants(includeInactive).SelectMany(g => g.Live(t).ToArray());
        }
        internal IEnumerable<Component> InParent(Type t, bool includeInactive)
        {
            for (var tr = m_Transform; tr != null; tr = tr.m_Parent)
            {
                var g = tr.m_GameObject;
                if (!includeInactive && !g.activeInHierarchy) continue;
                foreach (var c in g.Live(t)) yield return c;
            }
        }
        public T GetComponentInChildren<T>() => (T)(object)InChildren(typeof(T), false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => InChildren(typeof(T), false).Cast<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => InChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(InChildren(typeof(T), includeInactive).Cast<T>()); }
        public T GetComponentInParent<T>() => (T)(object)InParent(typeof(T), false).FirstOrDefault();
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)InParent(typeof(T), includeInactive).FirstOrDefault();

        // Find
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains("/"))
            {
                bool rooted = name.StartsWith("/");
                var parts = name.Trim('/').Split(new[] { '/' }, 2);
                foreach (var go in Engine.Objects)
                {
                    if (go.m_Transform.m_Parent != null || go.name != parts[0] || !go.activeInHierarchy || !go.RootGo.m_Scene.isLoaded) continue;
                    if (parts.Length == 1) return go;
                    var t = go.m_Transform.Find(parts[1]);
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                if (rooted) return null;
                foreach (var go in Engine.Objects)
                {
                    if (!go.activeInHierarchy || !go.RootGo.m_Scene.isLoaded) continue;
                    var t = go.m_Transform.Find(name);
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            foreach (var go in Engine.Objects)
                if (go.name == name && go.activeInHierarchy && go.RootGo.m_Scene.isLoaded) return go;
            return null;
        }
    }
}

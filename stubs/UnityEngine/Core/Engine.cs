// Stand-in for the Unity engine's frame loop (host-facing: Engine.Step runs one frame of messages, coroutines and destroys) — not the engine's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PlayerLoopSystem = UnityEngine.LowLevel.PlayerLoopSystem;

namespace UnityEngine
{
    public static class Engine
    {
        static Engine()
        {
            try { System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Physics).TypeHandle); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // Set by the physics stand-in: runs once per frame step after FixedUpdate.
        public static Action<float> PhysicsStep;
        // Raised at the end of every frame step (host-facing).
        public static event Action FrameEnded;

        internal static GameObject s_Constructing;
        static readonly List<GameObject> s_Objects = new List<GameObject>();
        static int s_DeadObjects;
        static readonly List<WeakReference<Object>> s_Loose = new List<WeakReference<Object>>();
        static readonly List<Component> s_Scripted = new List<Component>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<Object> s_PendingDestroy = new List<Object>();
        static readonly HashSet<Object> s_PendingSet = new HashSet<Object>(Object.ReferenceEqualityComparer.Instance);
        static readonly List<(Object obj, double at)> s_DelayedDestroy = new List<(Object, double)>();
        static int s_Seq;
        static bool s_InStep;

        // ---------- host-facing ----------

        // Live GameObjects in creation order (all scenes, active or not).
        public static IEnumerable<GameObject> Objects
        {
            get { for (int i = 0; i < s_Objects.Count; i++) { var g = s_Objects[i]; if (!g.m_Destroyed) yield return g; } }
        }

        public static void Step(float dt)
        {
            if (s_InStep) throw new InvalidOperationException("Engine.Step is not re-entrant");
            s_InStep = true;
            try { StepInner(dt); }
            finally { s_InStep = false; }
        }

        // Calls a message (any visibility, inherited) on a GameObject's components; true if any had it.
        public static bool SendMessage(GameObject go, string methodName, object arg)
        {
            if (!Object.Alive(go)) return false;
            bool any = false;
            foreach (var c in go.m_Components.ToArray())
            {
                if (!Object.Alive(c)) continue;
                // Unity's SendMessage logs an error when no component has the method, since
                // RequireReceiver is its default; here that case just returns false.
                var m = FindMethod(c.GetType(), methodName, arg == null ? 0 : 1) ?? (arg != null ? FindMethod(c.GetType(), methodName, 0) : null);
                if (m == null) continue;
                any = true;
                Call(c, m, m.GetParameters().Length == 1 ? new[] { arg } : null);
            }
            return any;
        }
        // Calls a parameterless message on one object, if it has it.
        public static object Invoke(object target, string methodName)
        {
            var m = FindMethod(target.GetType(), methodName, 0);
            return m == null ? null : Call(target, m, null);
        }

        // ---------- the frame ----------
        static void StepInner(float dt)
        {
            // Unity caps deltaTime at Time.maximumDeltaTime and runs FixedUpdate and physics by
            // accumulated time at a fixed step, zero or more times a frame and not at all with
            // timeScale 0; here dt is used uncapped, the fixed step becomes the unscaled dt,
            // fixedTime equals time, and the fixed systems run once for each time they appear in
            // the player loop, at any timeScale.
            float scaled = dt * Time.timeScale;
            Time.s_FrameCount++;
            Time.s_DeltaTime = scaled;
            Time.s_UnscaledDeltaTime = dt;
            Time.s_SmoothDeltaTime = Time.s_FrameCount == 1 ? scaled : Time.s_SmoothDeltaTime * 0.8f + scaled * 0.2f;
            Time.s_Time += scaled;
            Time.s_UnscaledTime += dt;
            Time.s_FixedDeltaTime = dt;
            Time.s_FixedTime = Time.s_Time;
            Time.s_FixedUnscaledTime = Time.s_UnscaledTime;
            Input.BeginFrame();
            SceneManagement.SceneManager.ProcessPending();

            // Start for everything that existed before this frame and hasn't started.
            var snapshot = s_Scripted.ToArray();
            foreach (var c in snapshot)
            {
                if (c.m_Started || !Runnable(c)) continue;
                c.m_Started = true;
                var m = Messages.Get(c.GetType()).Start;
                if (m == null) continue;
                var r = Call(c, m, null);
                if (r is IEnumerator e && c is MonoBehaviour mb && Runnable(mb)) StartCoroutine(mb, e, "Start");
            }

            var loop = LowLevel.PlayerLoop.s_Current;
            if (loop.subSystemList == null) loop = LowLevel.PlayerLoop.GetDefaultPlayerLoop();
            RunSystem(loop, snapshot, dt);

            // End of frame
            foreach (var co in s_Coroutines.ToArray())
                if (co.WaitEndOfFrame && !co.Done) { co.WaitEndOfFrame = false; Resume(co); }
            for (int i = s_DelayedDestroy.Count - 1; i >= 0; i--)
                if (s_DelayedDestroy[i].at <= Time.s_Time) { s_PendingDestroy.Add(s_DelayedDestroy[i].obj); s_DelayedDestroy.RemoveAt(i); }
            for (int guard = 0; s_PendingDestroy.Count > 0 && guard < 100; guard++)
            {
                var list = s_PendingDestroy.ToArray();
                s_PendingDestroy.Clear();
                s_PendingSet.Clear();
                foreach (var o in list) if (Object.Alive(o)) DestroyNow(o);
            }
            Compact();
            try { FrameEnded?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
        }

        static void RunSystem(PlayerLoopSystem sys, Component[] snapshot, float dt)
        {
            if (sys.updateDelegate != null)
            {
                try { sys.updateDelegate(); } catch (Exception e) { Debug.LogException(e); }
            }
            else if (sys.type != null) RunNative(sys.type, snapshot, dt);
            if (sys.subSystemList != null) foreach (var s in sys.subSystemList) RunSystem(s, snapshot, dt);
        }

        /// <summary>
        /// Only these script, physics and coroutine systems do anything here; every other native
        /// system without an update delegate is passed over, whereas Unity does its engine work in
        /// them.
        /// </summary>
        static void RunNative(Type t, Component[] snapshot, float dt)
        {
            if (t == typeof(PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate))
            {
                Time.s_InFixedTimeStep = true;
                try { RunMessage(snapshot, x => x.FixedUpdate); } finally { Time.s_InFixedTimeStep = false; }
            }
            else if (t == typeof(PlayerLoop.FixedUpdate.PhysicsFixedUpdate))
            {
                Time.s_InFixedTimeStep = true;
                // Physics is handed the unscaled frame dt, where Unity steps it by
                // Time.fixedDeltaTime.
                try { PhysicsStep?.Invoke(dt); } catch (Exception e) { Debug.LogException(e); } finally { Time.s_InFixedTimeStep = false; }
            }
            else if (t == typeof(PlayerLoop.FixedUpdate.ScriptRunDelayedFixedFrameRate))
            {
                foreach (var co in s_Coroutines.ToArray())
                    if (co.WaitFixed && !co.Done) { co.WaitFixed = false; Resume(co); }
            }
            else if (t == typeof(PlayerLoop.Update.ScriptRunBehaviourUpdate)) RunMessage(snapshot, x => x.Update);
            else if (t == typeof(PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate)) { RunCoroutines(); }
            else if (t == typeof(PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate)) RunMessage(snapshot, x => x.LateUpdate);
        }

        static bool Runnable(Component c) =>
            !c.m_Destroyed && c.m_GameObject != null && c.m_Awoken && (c is Behaviour b ? b.m_Enabled : true) && c.m_GameObject.activeInHierarchy;

        static void RunMessage(Component[] snapshot, Func<Messages, MethodInfo> pick)
        {
            foreach (var c in snapshot)
            {
                if (!c.m_Started || !Runnable(c)) continue;
                var m = pick(Messages.Get(c.GetType()));
                if (m != null) Call(c, m, null);
            }
        }

        internal static object Call(object target, MethodInfo m, object[] args)
        {
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        // ---------- messages ----------
        internal sealed class Messages
        {
            static readonly Dictionary<Type, Messages> s_Cache = new Dictionary<Type, Messages>();
            public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy;
            public bool Scripted;
            public int Order;
            public static Messages Get(Type t)
            {
                if (s_Cache.TryGetValue(t, out var m)) return m;
                m = new Messages
                {
                    Awake = FindMethod(t, "Awake", 0), OnEnable = FindMethod(t, "OnEnable", 0), Start = FindMethod(t, "Start", 0),
                    FixedUpdate = FindMethod(t, "FixedUpdate", 0), Update = FindMethod(t, "Update", 0), LateUpdate = FindMethod(t, "LateUpdate", 0),
                    OnDisable = FindMethod(t, "OnDisable", 0), OnDestroy = FindMethod(t, "OnDestroy", 0),
                };
                m.Scripted = m.Start != null || m.FixedUpdate != null || m.Update != null || m.LateUpdate != null;
                m.Order = t.GetCustomAttribute<DefaultExecutionOrderAttribute>(true)?.order ?? 0;
                s_Cache[t] = m;
                return m;
            }
        }

        static readonly Dictionary<(Type, string, int), MethodInfo> s_Methods = new Dictionary<(Type, string, int), MethodInfo>();
        // A method by name (any visibility, most derived first) with the given parameter count.
        public static MethodInfo FindMethod(Type type, string name, int paramCount)
        {
            var key = (type, name, paramCount);
            lock (s_Methods)
            {
                if (s_Methods.TryGetValue(key, out var found)) return found;
                const BindingFlags BF = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (var m in t.GetMethods(BF))
                        if (m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length == paramCount) { found = m; break; }
                    if (found != null) break;
                }
                s_Methods[key] = found;
                return found;
            }
        }

        // ---------- registry & lifecycle ----------
        internal static void Register(GameObject go) => s_Objects.Add(go);
        internal static void RegisterLoose(Object o) { lock (s_Loose) s_Loose.Add(new WeakReference<Object>(o)); }
        internal static IEnumerable<Object> LiveLooseObjects()
        {
            WeakReference<Object>[] arr; lock (s_Loose) arr = s_Loose.ToArray();
            foreach (var w in arr) if (w.TryGetTarget(out var o) && Object.Alive(o)) yield return o;
        }

        static void Compact()
        {
            if (s_DeadObjects > 256 && s_DeadObjects > s_Objects.Count / 4) { s_Objects.RemoveAll(g => g.m_Destroyed); s_DeadObjects = 0; }
            if (s_Scripted.Count > 256 && s_Scripted.Count(c => c.m_Destroyed) > s_Scripted.Count / 4) s_Scripted.RemoveAll(c => c.m_Destroyed);
            lock (s_Loose) if (s_Loose.Count > 4096) s_Loose.RemoveAll(w => !w.TryGetTarget(out var o) || o.m_Destroyed);
            s_Coroutines.RemoveAll(c => c.Done);
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (!Object.Alive(go)) throw new MissingReferenceException("The GameObject has been destroyed");
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type.IsInterface)
            {
                Debug.LogError("AddComponent: '" + type + "' is not a concrete Component type");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(go.m_Transform)) return go.m_Transform;
                if (!go.m_Transform.GetType().IsAssignableFrom(type)) return null;
                return ReplaceTransform(go, type);
            }
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (req != null && go.GetComponent(req) == null && !req.IsAbstract) AddComponent(go, req);
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && go.GetComponent(type) != null) return go.GetComponent(type);
            var prev = s_Constructing;
            s_Constructing = go;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            finally { s_Constructing = prev; }
            Attach(go, c);
            if (go.activeInHierarchy) Activate(c);
            return c;
        }

        // A GameObject's Transform swapped for a subclass (e.g. RectTransform), keeping hierarchy and TRS.
        static Transform ReplaceTransform(GameObject go, Type type)
        {
            var old = go.m_Transform;
            var prev = s_Constructing;
            s_Constructing = go;
            Transform t;
            try { t = (Transform)Activator.CreateInstance(type, true); }
            finally { s_Constructing = prev; }
            t.m_GameObject = go;
            t.localPosition = old.localPosition; t.localRotation = old.localRotation; t.localScale = old.localScale;
            t.m_Parent = old.m_Parent;
            if (old.m_Parent != null) { var sib = old.m_Parent.m_Children; sib[sib.IndexOf(old)] = t; }
            foreach (var ch in old.m_Children) { ch.m_Parent = t; t.m_Children.Add(ch); }
            old.m_Children.Clear();
            old.m_Parent = null;
            old.m_Destroyed = true;
            int i = go.m_Components.IndexOf(old);
            go.m_Components[i] = t;
            go.m_Transform = t;
            t.m_Order = ++s_Seq;
            t.m_Awoken = t.m_EnabledCalled = go.activeInHierarchy;
            return t;
        }

        static void Attach(GameObject go, Component c)
        {
            c.m_GameObject = go;
            c.m_Awoken = c.m_Started = c.m_EnabledCalled = false;
            go.m_Components.Add(c);
            c.m_Order = ++s_Seq;
            var msg = Messages.Get(c.GetType());
            if (!msg.Scripted) return;
            // Execution order sorts only this list, which drives Start, FixedUpdate, Update and
            // LateUpdate; Awake and OnEnable run as components get activated, whereas Unity's
            // execution order also orders those for objects loaded together.
            int i = s_Scripted.Count;
            while (i > 0 && Messages.Get(s_Scripted[i - 1].GetType()).Order > msg.Order) i--;
            s_Scripted.Insert(i, c);
        }

        // Awake (once) and OnEnable for one component of an active GameObject.
        static void Activate(Component c)
        {
            if (c.m_Destroyed || !c.m_GameObject.activeInHierarchy) return;
            var msg = Messages.Get(c.GetType());
            if (!c.m_Awoken)
            {
                c.m_Awoken = true;
                if (msg.Awake != null) Call(c, msg.Awake, null);
            }
            if (c.m_Destroyed || !c.m_GameObject.activeInHierarchy) return;
            if ((c is Behaviour b ? b.m_Enabled : true) && !c.m_EnabledCalled)
            {
                c.m_EnabledCalled = true;
                if (msg.OnEnable != null) Call(c, msg.OnEnable, null);
            }
        }
        static void Deactivate(Component c)
        {
            if (!c.m_EnabledCalled) return;
            c.m_EnabledCalled = false;
            var m = Messages.Get(c.GetType()).OnDisable;
            if (m != null) Call(c, m, null);
        }

        static void ActivateTree(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var c in go.m_Components.ToArray()) Activate(c);
            foreach (var ch in go.m_Transform.m_Children.ToArray()) ActivateTree(ch.m_GameObject);
        }
        static void DeactivateTree(GameObject go)
        {
            foreach (var c in go.m_Components.ToArray())
            {
                Deactivate(c);
                if (c is MonoBehaviour mb) StopCoroutines(mb, _ => true);
            }
            foreach (var ch in go.m_Transform.m_Children.ToArray()) DeactivateTree(ch.m_GameObject);
        }

        internal static void HierarchyActiveChanged(GameObject go, bool nowActive)
        {
            if (nowActive) ActivateTree(go); else DeactivateTree(go);
        }
        internal static void EnabledChanged(Behaviour b, bool value)
        {
            if (value) Activate(b); else Deactivate(b);
        }

        // ---------- destroy ----------
        internal static void QueueDestroy(Object obj, float t)
        {
            if (t > 0f) s_DelayedDestroy.Add((obj, Time.s_Time + t));
            else if (s_PendingSet.Add(obj)) s_PendingDestroy.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Object.Alive(obj)) return;
            switch (obj)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform tr: Debug.LogError("Destroying the transform component is not allowed (" + tr.name + ")"); break;
                case Component c: DestroyComponent(c); break;
                default:
                    if (obj is ScriptableObject) { Invoke(obj, "OnDisable"); Invoke(obj, "OnDestroy"); }
                    obj.m_Destroyed = true;
                    break;
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroyed) return;
            if (go.activeInHierarchy) DeactivateTree(go);
            var all = go.SelfAndDescendants(true).ToArray();
            foreach (var g in all)
                foreach (var c in g.m_Components.ToArray())
                {
                    if (c.m_Destroyed) continue;
                    if (c.m_Awoken && !(c is Transform)) { var m = Messages.Get(c.GetType()).OnDestroy; if (m != null) Call(c, m, null); }
                    if (c is MonoBehaviour mb) { StopCoroutines(mb, _ => true); }
                }
            foreach (var g in all)
            {
                foreach (var c in g.m_Components) c.m_Destroyed = true;
                if (!g.m_Destroyed) { g.m_Destroyed = true; s_DeadObjects++; }
            }
            var tr = go.m_Transform;
            tr.m_Parent?.m_Children.Remove(tr);
        }

        static void DestroyComponent(Component c)
        {
            Deactivate(c);
            if (c.m_Awoken) { var m = Messages.Get(c.GetType()).OnDestroy; if (m != null) Call(c, m, null); }
            if (c is MonoBehaviour mb) { StopCoroutines(mb, _ => true); }
            c.m_Destroyed = true;
            c.m_GameObject?.m_Components.Remove(c);
        }

        // ---------- instantiate ----------
        internal static GameObject CloneHierarchy(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag, isStatic = src.isStatic };
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.hideFlags = src.hideFlags;
            var st = src.m_Transform;
            if (st.GetType() != typeof(Transform))
            {
                var nt = ReplaceTransform(go, st.GetType());
                for (var t = st.GetType(); t != null && t != typeof(Transform); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsInitOnly) f.SetValue(nt, f.GetValue(st));
            }
            var dt = go.m_Transform;
            dt.localPosition = st.localPosition; dt.localRotation = st.localRotation; dt.localScale = st.localScale;
            map[src] = go; map[st] = dt;
            foreach (var c in src.m_Components.ToArray())
            {
                if (c is Transform || !Object.Alive(c)) continue;
                var copy = (Component)c.CloneShallow();
                if (copy is MonoBehaviour) { }
                Attach(go, copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var ch in st.m_Children.ToArray())
            {
                var cg = CloneHierarchy(ch.m_GameObject, map, pairs);
                cg.m_Transform.m_Parent = dt;
                dt.m_Children.Add(cg.m_Transform);
            }
            return go;
        }

        internal static void FinishClone(GameObject root, Dictionary<Object, Object> map, List<(Component src, Component dst)> pairs)
        {
            foreach (var (_, dst) in pairs) RemapFields(dst, map);
            if (root.activeInHierarchy) ActivateTree(root);
        }

        static readonly Dictionary<Type, FieldInfo[]> s_CloneFields = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] CloneFields(Type type)
        {
            if (s_CloneFields.TryGetValue(type, out var fs)) return fs;
            var list = new List<FieldInfo>();
            // Only fields typed as an Object, an array, a List<> or object, declared below
            // Component, Behaviour and MonoBehaviour, are remapped to the clones; Object
            // references inside nested serializable classes or structs are not visited, while
            // Unity's Instantiate remaps those too.
            for (var t = type; t != null && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var ft = f.FieldType;
                    if (typeof(Object).IsAssignableFrom(ft) || ft.IsArray || (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) || ft == typeof(object))
                        list.Add(f);
                }
            return s_CloneFields[type] = list.ToArray();
        }

        static void RemapFields(Component dst, Dictionary<Object, Object> map)
        {
            foreach (var f in CloneFields(dst.GetType()))
            {
                object v;
                try { v = f.GetValue(dst); } catch { continue; }
                if (v == null) continue;
                object nv = v;
                if (v is Object o) { if (map.TryGetValue(o, out var m)) nv = m; }
                else if (v is Array arr)
                {
                    if (arr.Rank != 1) continue;
                    var copy = (Array)arr.Clone();
                    for (int i = 0; i < copy.Length; i++)
                        if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var me)) copy.SetValue(me, i);
                    nv = copy;
                }
                else if (v is IList list && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                {
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in list) copy.Add(e is Object eo && map.TryGetValue(eo, out var me) ? me : e);
                    nv = copy;
                }
                if (!ReferenceEquals(nv, v)) { try { f.SetValue(dst, nv); } catch { } }
            }
        }

        // ---------- coroutines ----------
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            var co = new Coroutine { Owner = owner };
            co.Stack.Push(routine);
            s_Coroutines.Add(co);
            Pump(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner, Func<Coroutine, bool> which)
        {
            foreach (var co in s_Coroutines.ToArray())
                if (!co.Done && ReferenceEquals(co.Owner, owner) && which(co)) co.Done = true;
        }

        static bool OwnerGone(Coroutine co) =>
            !ReferenceEquals(co.Owner, null) && (co.Owner.m_Destroyed || co.Owner.m_GameObject == null || !co.Owner.m_GameObject.activeInHierarchy);

        static void Resume(Coroutine co)
        {
            co.WaitFor = null; co.WaitOp = null; co.WaitUntilTime = double.NegativeInfinity;
            Pump(co);
        }

        static void Pump(Coroutine co)
        {
            while (!co.Done)
            {
                if (OwnerGone(co)) { co.Done = true; return; }
                var top = co.Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.Done = true; return; }
                if (co.Done) return;
                if (!moved)
                {
                    co.Stack.Pop();
                    if (co.Stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                var y = top.Current;
                co.ResumeFrame = Time.s_FrameCount + 1;
                switch (y)
                {
                    case null: return;
                    case WaitForSeconds ws: co.WaitUntilTime = Time.s_Time + ws.m_Seconds; return;
                    case WaitForEndOfFrame _: co.WaitEndOfFrame = true; return;
                    case WaitForFixedUpdate _: co.WaitFixed = true; return;
                    case Coroutine other:
                        if (other.Done) continue;
                        co.WaitFor = other;
                        (other.Waiters ??= new List<Coroutine>()).Add(co);
                        return;
                    case AsyncOperation op: co.WaitOp = op; return;
                    case IEnumerator nested: co.Stack.Push(nested); continue;
                    default: return;
                }
            }
        }

        // A finished coroutine wakes the ones waiting for it in the same frame.
        static void Finish(Coroutine co)
        {
            co.Done = true;
            var w = co.Waiters; co.Waiters = null;
            if (w != null) foreach (var x in w) if (!x.Done && ReferenceEquals(x.WaitFor, co)) Resume(x);
        }

        static void RunCoroutines()
        {
            foreach (var co in s_Coroutines.ToArray())
            {
                if (co.Done || co.WaitEndOfFrame || co.WaitFixed) continue;
                if (Time.s_FrameCount < co.ResumeFrame) continue;
                if (co.WaitFor != null && !co.WaitFor.Done) continue;
                if (co.WaitOp != null && !co.WaitOp.isDone) continue;
                if (Time.s_Time < co.WaitUntilTime) continue;
                Resume(co);
            }
        }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }
}

// Stand-in for UnityEngine's Physics (ray/shape queries against the live colliders, gravity flight of rigidbodies, trigger messages) — not the engine's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        static Physics() { Engine.PhysicsStep = AutoStep; }

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitBackfaces { get; set; }
        public static bool queriesHitTriggers { get; set; } = true;
        // When true every query first re-reads all collider transforms (slow); otherwise they are
        // read at SyncTransforms, at each simulation step and when a collider changes.
        public static bool autoSyncTransforms { get; set; }
        public static bool autoSimulation { get; set; } = true;

        // ---------------- registry of live colliders and bodies ----------------
        internal static int s_Epoch = 1;
        static int s_SyncedEpoch;
        static readonly List<Collider> s_Colliders = new List<Collider>();
        static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();
        static readonly HashSet<Object> s_Known = new HashSet<Object>(Object.ReferenceEqualityComparer.Instance);
        // Colliders new or changed since the tree was built; searched one by one.
        static readonly List<Collider> s_Loose = new List<Collider>();
        static ColliderTree s_Tree;
        static IList s_EngineObjects;
        static bool s_Reflected;
        static int s_SeenCount;
        static object s_SeenLast;

        internal static void Register(Component c)
        {
            if (!s_Known.Add(c)) return;
            if (c is Collider col) { s_Colliders.Add(col); col.m_Loose = false; MarkLoose(col); }
            else if (c is Rigidbody rb)
            {
                s_Bodies.Add(rb);
                if (rb.m_GameObject != null)
                    foreach (var x in rb.m_GameObject.GetComponentsInChildren<Collider>(true)) x.Invalidate();
            }
        }

        internal static void MarkLoose(Collider c)
        {
            if (c.m_Loose || !s_Known.Contains(c)) return;
            c.m_Loose = true;
            s_Loose.Add(c);
        }

        internal static void BodyMoved(Rigidbody rb)
        {
            if (rb.m_GameObject == null) return;
            foreach (var x in rb.m_GameObject.GetComponentsInChildren<Collider>(true)) x.Invalidate();
        }

        // Components made by Instantiate skip their constructors, so new GameObjects are scanned.
        static void ScanNew()
        {
            if (!s_Reflected)
            {
                s_Reflected = true;
                try { s_EngineObjects = typeof(Engine).GetField("s_Objects", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) as IList; }
                catch { s_EngineObjects = null; }
            }
            if (s_EngineObjects == null)
            {
                foreach (var g in Engine.Objects) ScanGo(g);
                return;
            }
            var list = s_EngineObjects;
            int n = list.Count, from = s_SeenCount;
            if (from > n || (from > 0 && !ReferenceEquals(list[from - 1], s_SeenLast))) from = 0;
            for (int i = from; i < n; i++) ScanGo(list[i] as GameObject);
            s_SeenCount = n;
            s_SeenLast = n > 0 ? list[n - 1] : null;
        }

        static void ScanGo(GameObject g)
        {
            if (ReferenceEquals(g, null) || g.m_Destroyed) return;
            foreach (var c in g.m_Components)
                if ((c is Collider || c is Rigidbody) && !c.m_Destroyed) Register(c);
        }

        static void Prune()
        {
            s_Colliders.RemoveAll(c => { if (!c.m_Destroyed) return false; s_Known.Remove(c); return true; });
            s_Bodies.RemoveAll(b => { if (!b.m_Destroyed) return false; s_Known.Remove(b); return true; });
            s_Loose.RemoveAll(c => c.m_Destroyed);
        }

        // Brings the registry, the colliders' poses and the broad phase up to date for a query.
        static void Prepare()
        {
            ScanNew();
            if (autoSyncTransforms) s_Epoch++;
            if (s_SyncedEpoch != s_Epoch)
            {
                for (int i = 0; i < s_Colliders.Count; i++) { var c = s_Colliders[i]; if (!c.m_Destroyed) _ = c.Pose; }
                s_SyncedEpoch = s_Epoch;
            }
            if (s_Tree == null || (s_Loose.Count > 32 && s_Loose.Count * 8 > s_Colliders.Count))
            {
                foreach (var c in s_Loose) c.m_Loose = false;
                s_Loose.Clear();
                s_Tree = new ColliderTree(s_Colliders);
            }
        }

        public static void SyncTransforms() { s_Epoch++; }

        // ---------------- filters ----------------
        static bool HitTriggers(QueryTriggerInteraction q) => q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);

        internal static bool Filter(Collider c, int mask, bool triggers)
        {
            if (c.m_Destroyed || !c.m_Enabled || (c.m_IsTrigger && !triggers)) return false;
            var go = c.m_GameObject;
            if (ReferenceEquals(go, null) || go.m_Destroyed) return false;
            int l = go.layer;
            return l >= 0 && l < 32 && (mask & (1 << l)) != 0;
        }

        static bool Live(Collider c) => !c.m_Destroyed && c.m_Enabled && c.m_GameObject != null && c.m_GameObject.activeInHierarchy;

        static bool Unit(ref Vector3 d)
        {
            float m = d.magnitude;
            if (!(m > 1e-12f)) return false;
            d /= m;
            return true;
        }

        // A query visits the colliders the broad phase offers (filtered by mask, triggers and
        // active state); Visit returns false to stop early. MaxT may shrink as hits are found.
        internal abstract class Query
        {
            public int Mask;
            public bool Triggers;
            public float MaxT = float.PositiveInfinity;
            internal bool Offer(Collider c, ColliderPose p)
            {
                if (!Filter(c, Mask, Triggers) || !c.m_GameObject.activeInHierarchy) return true;
                return Visit(c, p);
            }
            protected abstract bool Visit(Collider c, ColliderPose p);
        }

        static void RunRay(Vector3 o, Vector3 d, float r, Query q)
        {
            Prepare();
            Vector3 inv = PhysGeo.Inv(d), e = new Vector3(r, r, r);
            if (!s_Tree.Ray(o, inv, e, q)) return;
            for (int i = 0; i < s_Loose.Count; i++)
            {
                var c = s_Loose[i];
                if (c.m_Destroyed) continue;
                var p = c.Pose;
                if (p.Empty || !PhysGeo.RayAabb(o, inv, p.Min - e, p.Max + e, q.MaxT, out _)) continue;
                if (!q.Offer(c, p)) return;
            }
        }

        static void RunBox(Vector3 mn, Vector3 mx, Query q)
        {
            Prepare();
            if (!s_Tree.Box(mn, mx, q)) return;
            for (int i = 0; i < s_Loose.Count; i++)
            {
                var c = s_Loose[i];
                if (c.m_Destroyed) continue;
                var p = c.Pose;
                if (p.Empty || !PhysGeo.AabbOverlap(mn, mx, p.Min, p.Max)) continue;
                if (!q.Offer(c, p)) return;
            }
        }

        sealed class RayQuery : Query
        {
            public Vector3 O, D; public float R; public bool All, Sweep, Found;
            public RaycastHit Hit; public List<RaycastHit> Hits;
            protected override bool Visit(Collider c, ColliderPose p)
            {
                RaycastHit h;
                bool ok = Sweep ? c.SweepIn(p, O, D, R, MaxT, out h) : c.RaycastIn(p, O, D, MaxT, out h);
                if (!ok || h.distance > MaxT) return true;
                Found = true;
                if (All) Hits.Add(h); else { Hit = h; MaxT = h.distance; }
                return true;
            }
        }

        static RayQuery Cast(Vector3 o, Vector3 d, float r, bool sweep, bool all, float maxT, int mask, QueryTriggerInteraction qt)
        {
            var q = new RayQuery { O = o, D = d, R = r, Sweep = sweep, All = all, MaxT = maxT, Mask = mask, Triggers = HitTriggers(qt) };
            if (all) q.Hits = new List<RaycastHit>();
            if (Unit(ref q.D) && maxT >= 0f) { d = q.D; RunRay(o, d, sweep ? r : 0f, q); }
            return q;
        }

        sealed class OverlapQuery : Query
        {
            public Vector3 A, B; public float R; public bool First; public List<Collider> Found = new List<Collider>();
            protected override bool Visit(Collider c, ColliderPose p)
            {
                if (!c.OverlapIn(p, A, B, R)) return true;
                Found.Add(c);
                return !First;
            }
        }

        static List<Collider> Overlapping(Vector3 a, Vector3 b, float r, int mask, QueryTriggerInteraction qt, bool first)
        {
            var q = new OverlapQuery { A = a, B = b, R = r, First = first, Mask = mask, Triggers = HitTriggers(qt) };
            Vector3 e = new Vector3(r, r, r);
            RunBox(Vector3.Min(a, b) - e, Vector3.Max(a, b) + e, q);
            return q.Found;
        }

        // ---------------- rays ----------------
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var q = Cast(origin, direction, 0f, false, false, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = q.Hit;
            return q.Found;
        }

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        // One hit per collider, in no particular order (as Unity).
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, false, true, maxDistance, layerMask, queryTriggerInteraction).Hits.ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            float len = d.magnitude;
            if (!(len > 1e-12f)) { hitInfo = default; return false; }
            return Raycast(start, d / len, out hitInfo, len, layerMask, queryTriggerInteraction);
        }

        // ---------------- sphere and capsule casts ----------------
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var q = Cast(origin, direction, radius, true, false, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = q.Hit;
            return q.Found;
        }

        // ---------------- overlaps ----------------
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlapping(position, position, radius, layerMask, queryTriggerInteraction, true).Count > 0;

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlapping(start, end, radius, layerMask, queryTriggerInteraction, true).Count > 0;

        // ---------------- collision filtering ----------------
        static readonly HashSet<long> s_IgnoredLayers = new HashSet<long>();
        static readonly HashSet<long> s_IgnoredPairs = new HashSet<long>();
        static long PairKey(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => s_IgnoredLayers.Contains(PairKey(layer1, layer2));
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
            => !ReferenceEquals(collider1, null) && !ReferenceEquals(collider2, null) && s_IgnoredPairs.Contains(PairKey(collider1.GetInstanceID(), collider2.GetInstanceID()));

        static bool Ignored(Collider a, Collider b)
            => GetIgnoreLayerCollision(a.m_GameObject.layer, b.m_GameObject.layer) || (s_IgnoredPairs.Count > 0 && GetIgnoreCollision(a, b));

        // ---------------- simulation ----------------
        static void AutoStep(float dt) { if (autoSimulation) Simulate(dt); }

        sealed class Landing { public Rigidbody Body; public Collider Own; public RaycastHit Hit; public Vector3 Velocity; }

        // One step: bodies fly (gravity, velocity) and stop on the first collider in their way
        // (OnCollisionEnter); then trigger volumes report bodies and characters inside them.
        public static void Simulate(float step)
        {
            // Unlike Unity, where a step runs full rigid-body dynamics with contact response, a
            // body here only moves along its velocity. On its first hit it is placed against the
            // surface, stopped and put to sleep until the collider it rests on is no longer live.
            // There is no bounce, friction, stacking response or pushing of the other object.
            s_Epoch++;
            ScanNew();
            Prune();
            Prepare();
            var owned = new Dictionary<Rigidbody, List<Collider>>(Object.ReferenceEqualityComparer.Instance);
            foreach (var c in s_Colliders)
            {
                var p = c.m_Pose;
                if (p == null || ReferenceEquals(p.Body, null) || !Live(c)) continue;
                if (!owned.TryGetValue(p.Body, out var l)) owned[p.Body] = l = new List<Collider>();
                l.Add(c);
            }
            var landings = new List<Landing>();
            foreach (var rb in s_Bodies.ToArray()) Fly(rb, step, owned, landings);
            foreach (var l in landings) SendCollision(l);
            Triggers();
        }

        static void Fly(Rigidbody rb, float dt, Dictionary<Rigidbody, List<Collider>> owned, List<Landing> landings)
        {
            if (rb.m_Destroyed || rb.isKinematic || rb.m_GameObject == null || !rb.m_GameObject.activeInHierarchy) return;
            if (rb.m_Sleeping)
            {
                var on = rb.m_RestOn;
                if (ReferenceEquals(on, null) || Live(on)) return;
                rb.WakeUp();
            }
            Vector3 v = rb.RawVelocity;
            if (rb.useGravity) v += gravity * dt;
            if (rb.drag > 0f) v *= 1f / (1f + rb.drag * dt);
            var k = rb.constraints;
            if ((k & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((k & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((k & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            var tr = rb.transform;
            owned.TryGetValue(rb, out var own);
            Vector3 w = rb.angularVelocity;
            // Spin is skipped only when all three rotation axes are frozen. Unity freezes each
            // rotation axis on its own, while this stub still applies the whole angular velocity
            // when just one or two of the freeze flags are set.
            if (w.sqrMagnitude > 0f && (k & RigidbodyConstraints.FreezeRotation) != RigidbodyConstraints.FreezeRotation)
                tr.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w.normalized) * tr.rotation;
            Vector3 delta = v * dt;
            float len = delta.magnitude;
            if (!(len > 1e-9f)) { rb.RawVelocity = v; return; }
            Vector3 from = tr.position, dir = delta / len;
            float ext = Extent(own, from, dir);
            // The path is tested as one thin ray from the body's position, lengthened by Extent.
            // Unity instead tests the body's collider shapes, so here a collider that lies beside
            // that line but in the way of the body's edges is missed.
            if (rb.detectCollisions && BodyCast(rb, own, from, dir, len + ext, AllLayers, false, true, out var hit))
            {
                tr.position = from + dir * Math.Max(0f, hit.distance - ext);
                rb.RawVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.m_Sleeping = true;
                rb.m_RestOn = hit.collider;
                landings.Add(new Landing { Body = rb, Own = own != null && own.Count > 0 ? own[0] : null, Hit = hit, Velocity = v });
            }
            else
            {
                tr.position = from + delta;
                rb.RawVelocity = v;
            }
            if (own != null) foreach (var c in own) c.Invalidate();
        }

        // How far the body's colliders reach ahead of its position along dir.
        static float Extent(List<Collider> own, Vector3 from, Vector3 dir)
        {
            float ext = 0f;
            if (own == null) return ext;
            foreach (var c in own)
            {
                var p = c.Pose;
                Vector3 mid = (p.Min + p.Max) * 0.5f, he = (p.Max - p.Min) * 0.5f;
                float e = Vector3.Dot(mid - from, dir) + Math.Abs(dir.x) * he.x + Math.Abs(dir.y) * he.y + Math.Abs(dir.z) * he.z;
                if (e > ext) ext = e;
            }
            return ext;
        }

        sealed class BodyQuery : Query
        {
            public Rigidbody Rb; public List<Collider> Own; public int Layer; public bool SkipCharacters;
            public Vector3 O, D; public bool Found; public RaycastHit Hit;
            protected override bool Visit(Collider c, ColliderPose p)
            {
                if (ReferenceEquals(p.Body, Rb) || GetIgnoreLayerCollision(Layer, c.m_GameObject.layer)) return true;
                if (s_IgnoredPairs.Count > 0 && Own != null && Own.Exists(x => GetIgnoreCollision(x, c))) return true;
                // With SkipCharacters set, as for flight, a body passes through any collider whose
                // pose is dynamic but has no body. In Unity a non-trigger collider blocks a
                // rigidbody whether or not it moves.
                if (SkipCharacters && ReferenceEquals(p.Body, null) && p.Dynamic) return true;
                if (c.RaycastIn(p, O, D, MaxT, out var h) && h.distance <= MaxT) { Hit = h; MaxT = h.distance; Found = true; }
                return true;
            }
        }

        // The first collider on a body's path: its own colliders, ignored layers/pairs and
        // (for flight) characters left out.
        static bool BodyCast(Rigidbody rb, List<Collider> own, Vector3 o, Vector3 d, float maxT, int mask, bool triggers, bool skipCharacters, out RaycastHit hit)
        {
            var q = new BodyQuery { Rb = rb, Own = own, Layer = rb.m_GameObject.layer, SkipCharacters = skipCharacters, O = o, D = d, MaxT = maxT, Mask = mask, Triggers = triggers };
            RunRay(o, d, 0f, q);
            hit = q.Hit;
            return q.Found;
        }

        static void SendCollision(Landing l)
        {
            var other = l.Hit.collider;
            var c = new Collision
            {
                collider = other, rigidbody = other ? other.attachedRigidbody : null, relativeVelocity = -l.Velocity,
                impulse = l.Velocity * (l.Body.mass > 0f ? l.Body.mass : 1f),
                m_Contacts = new[] { new ContactPoint { point = l.Hit.point, normal = l.Hit.normal, thisCollider = l.Own, otherCollider = other } }
            };
            // Only OnCollisionEnter is sent here, once per landing. Unity also sends
            // OnCollisionStay and OnCollisionExit, which this stub never does.
            if (l.Body) Engine.SendMessage(l.Body.gameObject, "OnCollisionEnter", c);
            if (!other || !l.Own) return;
            var back = new Collision
            {
                collider = l.Own, rigidbody = l.Body, relativeVelocity = l.Velocity, impulse = -c.impulse,
                m_Contacts = new[] { new ContactPoint { point = l.Hit.point, normal = -l.Hit.normal, thisCollider = other, otherCollider = l.Own } }
            };
            Engine.SendMessage(other.gameObject, "OnCollisionEnter", back);
            var ob = other.attachedRigidbody;
            if (ob && ob.gameObject != other.gameObject) Engine.SendMessage(ob.gameObject, "OnCollisionEnter", back);
        }

        // ---------------- triggers ----------------
        static readonly Dictionary<Type, bool> s_CharacterTypes = new Dictionary<Type, bool>();

        // Character controllers (a KinematicCharacterMotor or CharacterController on the object)
        // take part in trigger overlaps like bodies do.
        internal static bool IsCharacter(Collider c)
        {
            var go = c.m_GameObject;
            if (ReferenceEquals(go, null)) return false;
            foreach (var comp in go.m_Components)
            {
                if (ReferenceEquals(comp, null) || comp.m_Destroyed) continue;
                var t = comp.GetType();
                if (!s_CharacterTypes.TryGetValue(t, out bool yes))
                {
                    yes = false;
                    for (var b = t; b != null && b != typeof(Component); b = b.BaseType)
                        if (b.Name == "KinematicCharacterMotor" || b.Name == "CharacterController") { yes = true; break; }
                    s_CharacterTypes[t] = yes;
                }
                if (yes) return true;
            }
            return false;
        }

        struct Pair { public Collider T, O; }
        static Dictionary<long, Pair> s_Pairs = new Dictionary<long, Pair>();

        static void Triggers()
        {
            Prepare();
            var trig = new List<Collider>();
            var dyn = new List<Collider>();
            foreach (var c in s_Colliders)
            {
                if (c.m_Destroyed || !c.m_Enabled) continue;
                var p = c.Pose;
                if (p.Empty || (!c.m_IsTrigger && !p.Dynamic) || !c.m_GameObject.activeInHierarchy) continue;
                if (c.m_IsTrigger) trig.Add(c);
                if (p.Dynamic) dyn.Add(c);
            }
            var now = new Dictionary<long, Pair>();
            if (trig.Count > 0)
                foreach (var d in dyn)
                {
                    var dp = d.Pose;
                    foreach (var t in trig)
                    {
                        if (ReferenceEquals(t, d)) continue;
                        var tp = t.Pose;
                        if (!ReferenceEquals(dp.Body, null) && ReferenceEquals(dp.Body, tp.Body)) continue;
                        // Trigger pairs are found by overlap of bounding boxes only, unlike Unity,
                        // which tests the shapes themselves. A body near the corner of a sphere or
                        // capsule trigger therefore gets OnTriggerEnter although its shape does
                        // not touch the trigger.
                        if (!PhysGeo.AabbOverlap(dp.Min, dp.Max, tp.Min, tp.Max) || Ignored(t, d)) continue;
                        long key = PairKey(t.GetInstanceID(), d.GetInstanceID());
                        if (!now.ContainsKey(key)) now[key] = new Pair { T = t, O = d };
                    }
                }
            var before = s_Pairs;
            s_Pairs = now;
            foreach (var kv in now)
            {
                string msg = before.ContainsKey(kv.Key) ? "OnTriggerStay" : "OnTriggerEnter";
                SendTrigger(kv.Value.T, kv.Value.O, msg);
                SendTrigger(kv.Value.O, kv.Value.T, msg);
            }
            foreach (var kv in before)
            {
                if (now.ContainsKey(kv.Key)) continue;
                if (!Live(kv.Value.T) || !Live(kv.Value.O)) continue;
                SendTrigger(kv.Value.T, kv.Value.O, "OnTriggerExit");
                SendTrigger(kv.Value.O, kv.Value.T, "OnTriggerExit");
            }
        }

        static void SendTrigger(Collider self, Collider other, string msg)
        {
            if (!self || !other) return;
            var go = self.m_GameObject;
            Engine.SendMessage(go, msg, other);
            var b = self.m_Pose != null ? self.m_Pose.Body : null;
            if (b && !ReferenceEquals(b.m_GameObject, go)) Engine.SendMessage(b.m_GameObject, msg, other);
        }
    }
}

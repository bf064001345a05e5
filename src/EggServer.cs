/*
 * Runs the server side of an egg session. Check is polled and returns null while the session
 * should go on, or a reason string once it ends, with complete set when the required time has
 * passed. OnStart snapshots the state of each entity state machine on the body, and Check cancels
 * when those states change later, when the body is hurt after the start, dies, is replaced, leaves
 * the seat from EggRig.SeatFor, or, for most kinds, when a shared egg is already on. Per-session
 * data is keyed by serial and removed through Forget on every ending path, and OnComplete grants
 * the reward for the egg's kind.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DorroRa
{
    public static class EggServer
    {
        public static void OnDamage(DamageReport r)
        {
            // Zero damage is ignored, and each call is guarded by its own try, so a failure here
            // still lets the buff check run.
            try { if (r != null && r.victimBody && r.damageDealt > 0) lastHurt[r.victimBody] = Time.fixedTime; } catch { }
            try { EggBuffs.OnServerDamage(r); } catch (System.Exception e) { EggNet.Log("second wind check failed " + e.Message); }
        }

        public static void OnBodyStart(CharacterBody b)
        {
        }

        private sealed class Track
        {
            public readonly List<KeyValuePair<EntityStateMachine, EntityStates.EntityState>> states
                = new List<KeyValuePair<EntityStateMachine, EntityStates.EntityState>>();
        }

        public static void OnStart(PelvitiaEgg e, PelvitiaEgg.Session s, CharacterBody b)
        {
            // Must run before Check for the same serial; without a track Check skips the skill-use
            // test.
            Track t = new Track();
            foreach (EntityStateMachine m in b.GetComponents<EntityStateMachine>())
                t.states.Add(new KeyValuePair<EntityStateMachine, EntityStates.EntityState>(m, m.state));
            tracks[s.serial] = t;
        }

        public static string Check(PelvitiaEgg e, PelvitiaEgg.Session s, out bool complete)
        {
            complete = false;
            EggDef d = e.Def;
            CharacterBody b = EggNet.FindBody(s.body);
            if (!b) return Forget(s, "user gone (disconnect / stage)");
            if (!b.healthComponent || !b.healthComponent.alive) return Forget(s, "died");
            if (!b.master || b.master.GetBody() != b) return Forget(s, "body changed");

            // Seconds since the session started, on the fixed-step clock.
            float t = Time.fixedTime - s.t0;
            // Damage within 0.05 s of the start is tolerated: starting at 10.00, a hit at 10.04 is
            // kept and a hit at 10.06 cancels.
            if (lastHurt.TryGetValue(b, out float hurt) && hurt > s.t0 + 0.05f) return Forget(s, "damaged");
            if (EggCompat.GateOpen(b)) return Forget(s, "inner gate opened");

            // The seat is recomputed on every check from the body's current radius.
            Vector3 at = EggRig.SeatFor(d, s.seat, b);
            Vector3 foot = b.footPosition;
            float dxz = new Vector2(foot.x - at.x, foot.z - at.z).magnitude;
            float dy = Mathf.Abs(foot.y - at.y);

            //while approaching only walking far away ends it; after that the body must stay on the seat
            if (t <= d.approach)
            {
                if (dxz > 14f) return Forget(s, "walked away");
            }
            else if (dxz > 1.0f || dy > 1.2f) return Forget(s, "left the seat dxz=" + dxz.ToString("0.00") + " dy=" + dy.ToString("0.00"));
            if (d.shared && e.SharedOn && d.kind != EggKind.Paint && d.kind != EggKind.NakaMat)
                return Forget(s, "already done by someone");

            // During the first 0.3 s the snapshot follows the states, so the ones the interaction
            // itself starts are not taken as a skill use; after that a change cancels.
            if (tracks.TryGetValue(s.serial, out Track tr))
                for (int i = 0; i < tr.states.Count; i++)
                {
                    KeyValuePair<EntityStateMachine, EntityStates.EntityState> p = tr.states[i];
                    // A destroyed machine or an unchanged state is skipped.
                    if (!p.Key || p.Key.state == p.Value) continue;
                    if (t <= 0.3f) tr.states[i] = new KeyValuePair<EntityStateMachine, EntityStates.EntityState>(p.Key, p.Key.state);
                    else return Forget(s, "skill/state " + p.Key.customName + " -> " + (p.Key.state != null ? p.Key.state.GetType().Name : "null"));
                }

            if (d.kind == EggKind.NakaTablet)
            {
                // Once per master, after approach plus 4.2 s, the master is recorded as done and
                // the egg is marked dirty.
                if (!s.spent && EggItachi.Enabled && t >= d.approach + 4.2f && !e.Done.Contains(s.master))
                {
                    e.Done.Add(s.master);
                    e.MarkDirty();
                    EggNet.Log("NAKA encounter used by master " + s.master + " (" + EggNet.BodyName(b) + ")");
                }
                // A spent session ends at 5.6 s; any other uses the duration from EggItachi.
                if (t >= (s.spent ? 5.6f : EggItachi.ServerDuration(b)))
                { complete = true; return Forget(s, "done"); }
                return null;
            }

            if (d.kind == EggKind.Paint || d.kind == EggKind.NakaMat)
            {
                // The arrival time is set the first time the feet come within 0.45 and is never
                // overwritten.
                if (dxz < 0.45f && !arrivals.ContainsKey(s.serial))
                    arrivals[s.serial] = Time.fixedTime;
                // BeginShared is called again on every check from 0.5 s after arrival.
                if (arrivals.TryGetValue(s.serial, out float since) && Time.fixedTime - since >= 0.5f)
                    e.BeginShared();
                // Duration counts from arrival, so arriving at t0+3 with duration 5 completes at
                // t0+8.
                if (arrivals.TryGetValue(s.serial, out since) && Time.fixedTime - since >= d.duration)
                { complete = true; return Forget(s, "done"); }
                // Only a session that has not arrived is cut off by this limit.
                if (!arrivals.ContainsKey(s.serial) && t > d.approach + 2.5f) return Forget(s, "never reached the bucket");
                return null;
            }

            // Every other kind completes after duration seconds from the start.
            if (t >= d.duration) { complete = true; return Forget(s, "done"); }
            return null;
        }

        private static string Forget(PelvitiaEgg.Session s, string why)
        {
            // Clears both per-serial entries and passes the reason through as Check's result.
            tracks.Remove(s.serial);
            arrivals.Remove(s.serial);
            return why;
        }

        /// <summary>
        /// lastHurt is keyed by body; tracks and arrivals are keyed by session serial.
        /// </summary>
        private static readonly Dictionary<CharacterBody, float> lastHurt = new Dictionary<CharacterBody, float>();
        private static readonly Dictionary<uint, Track> tracks = new Dictionary<uint, Track>();
        private static readonly Dictionary<uint, float> arrivals = new Dictionary<uint, float>();

        public static void OnComplete(PelvitiaEgg e, PelvitiaEgg.Session s, CharacterBody b)
        {
            // A missing body gets no reward; kinds not listed below grant nothing.
            if (!b) return;
            switch (e.Def.kind)
            {
                case EggKind.Ramen: EggBuffs.GrantSecondWind(b); break;
                case EggKind.Survey: EggBuffs.GrantInsight(b); break;
                case EggKind.Registry: EggRegistry.Sign(e, b); break;
                case EggKind.Paint: e.BeginShared(); break;
                case EggKind.NakaMat: e.BeginShared(); break;
                default: break;
            }
        }
    }
}

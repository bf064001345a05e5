/*
 * Implements a networked interactable egg: the server decides who sits in which seat, and clients
 * mirror that state. A player starts a session by interacting, or on Madara eggs by standing still
 * near the first seat. FixedUpdate then asks EggServer.Check each tick whether every session is
 * finished and records completions in Done. Every change sets a dirty flag, and OnSerialize then
 * sends the whole state. OnDeserialize rebuilds the client's list, matching sessions by their
 * server serial. Update runs on every instance and drives props, poses and signals from that
 * shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using R2API;
using RoR2;
using RoR2.Networking;
using KinematicCharacterController;

namespace DorroRa
{
    // Eggs are server-authoritative and synced: the server decides who is seated and for how
    // long; clients follow the synced state.
    public sealed class PelvitiaEgg : NetworkBehaviour, RoR2.IInteractable, RoR2.IDisplayNameProvider
    {
        public string Id = "";
        /// <summary>
        /// Null when Bind gets an unknown id; the interaction methods then treat the egg as
        /// disabled.
        /// </summary>
        public EggDef Def;

        // Synced: one slot per occupied seat across all bodies, plus the who-has-been-served ledger.
        public readonly List<Session> Sessions = new List<Session>();
        /// <summary>
        /// Master ids (from EggNet.MasterId) of players who completed a once-per-player egg;
        /// OnDeserialize replaces it wholesale on clients.
        /// </summary>
        public readonly List<uint> Done = new List<uint>();
        /// <summary>
        /// Synced to clients as plain strings; this class only sends, receives and counts it.
        /// </summary>
        public readonly List<string> Ledger = new List<string>();

        // Shared eggs only: while this is running the mat is closed to everyone else.
        public bool SharedOn;
        public float SharedT0 = -1f;      // synced: server Time.fixedTime when it started
        /// <summary>
        /// Clients set it to their own Time.time minus the elapsed time received, so local
        /// animation timing lines up with the server.
        /// </summary>
        public float SharedLocal = -1f;   // local: our Time.time when we began it

        public sealed class Session
        {
            public uint body;             // CharacterBody netId
            public uint master;           // CharacterMaster netId (ledger key)
            public uint serial;           // server-unique, stable across sync
            public int seat;              // index into Def.seats
            /// <summary>
            /// On clients this is rebuilt as the local fixedTime minus the elapsed time received,
            /// not the server's value.
            /// </summary>
            public float t0;              // server FixedTime at start (synced float)
            public float localStart;      // local Time.time when this client began
            public bool ended;            // server decided completion
            public bool spent;            // once-per-player already served
        }

        public bool SharedStarted => SharedOn;

        private void OnEnable()
        {
            // Live is the static registry that EggNet's lookups scan; the Contains check keeps
            // re-enabling from adding duplicates.
            if (!Live.Contains(this)) Live.Add(this);
        }
        private void OnDisable()
        {
            Live.Remove(this);
            // Anything still seated when this egg leaves its scene is released.
            foreach (var s in Sessions) EggPose.End(s, this);
        }

        public static readonly List<PelvitiaEgg> Live = new List<PelvitiaEgg>();

        public void Bind(string id)
        {
            Id = id;
            Def = EggDefs.Get(id);
            // The Id is stored even when the definition is missing, so a later OnStartClient or
            // deserialize can retry Bind.
            if (Def == null) return;
            transform.position = Def.pos;
            transform.rotation = Quaternion.Euler(0f, Def.yaw, 0f);

            var box = GetComponentInChildren<BoxCollider>();
            // Overrides the default 1.5 cube from EggNet.Install with the per-egg size.
            if (box) box.size = Def.box;
            EggProps.Attach(this);
        }

        // --- RoR2.IInteractable ---

        public string GetContextString(Interactor activator)
        {
            var nb = activator ? activator.GetComponent<CharacterBody>() : null;
            // Checked in order: a Chair for a body EggRig reports as Hiruzen wins, then the
            // inner-gate warning, then the plain prompt.
            if (Def != null && Def.kind == EggKind.Chair && nb && EggRig.IsHiruzen(nb))
                return "Return to your seat";
            if (Def != null && EggCompat.GateOpen(nb))
                return Def.prompt + " (close your Inner Gate first)";
            return Def == null ? "" : Def.prompt;
        }

        public Interactability GetInteractability(Interactor activator)
        {
            // The checks run from cheapest to most specific. Each one except the last returns
            // Disabled. Only a lack of free seats returns ConditionsNotMet, which still shows the
            // egg but as unusable.
            if (Def == null || !activator) return Interactability.Disabled;
            var nb = activator.GetComponent<CharacterBody>();
            if (!nb || !nb.healthComponent || !nb.healthComponent.alive) return Interactability.Disabled;
            if (!Allowed(nb)) return Interactability.Disabled;
            if (Def.shared && SharedOn) return Interactability.Disabled;       // only the one vessel
            if (EggNet.InSession(nb)) return Interactability.Disabled;
            uint m = EggNet.MasterId(nb);
            // NakaTablet is exempt from the once-per-player block; repeat visitors can start a
            // session there, which OnInteractionBegin marks as spent.
            if (Def.oncePerPlayer && Def.kind != EggKind.NakaTablet && Done.Contains(m)) return Interactability.Disabled;
            return FreeSeat(nb) < 0 ? Interactability.ConditionsNotMet : Interactability.Available;
        }

        public void OnInteractionBegin(Interactor activator)
        {
            // Runs only on the server and repeats the full availability test, so an interaction
            // that arrives late, or from AutoStart, cannot start an invalid session.
            if (!NetworkServer.active || GetInteractability(activator) != Interactability.Available) return;
            var nb = activator.GetComponent<CharacterBody>();
            // This check comes after availability, so the prompt still shows but the server
            // declines to start.
            if (EggCompat.GateOpen(nb))
            {
                EggNet.Log("REFUSE " + Id + " " + EggNet.BodyName(nb) + " (inner gate open: form " + EggCompat.GateForm(nb) + ")");
                return;
            }
            int seat = FreeSeat(nb);
            if (seat < 0) return;
            var s = new Session
            {
                body = nb.netId.Value,
                master = EggNet.MasterId(nb),
                seat = seat,
                t0 = Time.fixedTime,
                localStart = Time.time,
            };
            // Pre-increment makes the first serial 1; clients match sessions by this value.
            s.serial = ++serialCounter;
            // A vessel already served at the tablet is marked spent.
            s.spent = Def.kind == EggKind.NakaTablet && Done.Contains(s.master);
            Sessions.Add(s);
            // The dirty flag is turned into SetDirtyBit at the end of the next FixedUpdate.
            dirty = true;
            EggNet.Log("START " + Id + " seat " + seat + " body " + EggNet.BodyName(nb) + " rig " + EggRig.For(nb).Kind);
            EggServer.OnStart(this, s, nb);
        }

        public bool ShouldIgnoreSpherecastForInteractibility(Interactor a) { return false; }
        public bool ShouldShowOnScanner() { return false; }
        public bool ShouldProximityHighlight() { return Def == null || Def.kind != EggKind.NakaMat; }
        public int GetInteractablePriority(Interactor a) { return 0; }
        public bool ShouldSpawnLesserInteractionRewards(Interactor a) { return false; }
        public string GetDisplayName() { return Def == null ? "Pelvitia" : Def.name; }

        // --- shared helpers ---

        public bool Allowed(CharacterBody b)
        {
            // Requires Def to be non-null. Wrapping both sides in commas gives exact names: with
            // onlyBodies "A,B", body "B" matches ",B," but "AB" does not.
            return string.IsNullOrEmpty(Def.onlyBodies)
                || (b && ("," + Def.onlyBodies + ",").Contains("," + EggNet.BodyName(b) + ","));
        }
        // Nearest seat not taken by a running session.
        int FreeSeat(CharacterBody b)
        {
            // Relies on b being a live body, because it reads footPosition.
            if (Def.seats.Count == 0) return -1;
            // Open to one vessel at a time: while anyone is seated here, the next one is told the way is closed.
            if (Def.shared && Sessions.Any(s => !s.ended)) return -1;
            // Only running sessions reserve a seat; ended ones free it.
            var taken = new System.Collections.Generic.HashSet<int>(Sessions.Where(s => !s.ended).Select(s => s.seat));
            int best = -1; float bd = float.MaxValue;
            for (int i = 0; i < Def.seats.Count; i++)
            {
                if (taken.Contains(i)) continue;
                float d = (Def.seats[i] - b.footPosition).sqrMagnitude;
                // Strict < keeps the lower index on ties. Example: seat 0 taken, seats 1 and 2 at
                // squared distances 4 and 25, so the result is 1.
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }

        // --- server ---

        uint serialCounter;
        bool dirty;
        /// <summary>
        /// Per body netId: the fixedTime when the body was last found standing still near the
        /// vantage.
        /// </summary>
        readonly Dictionary<uint, float> stillSince = new Dictionary<uint, float>();
        /// <summary>
        /// Per body netId: the fixedTime when AutoStart first saw the body; entries are never
        /// removed here.
        /// </summary>
        readonly Dictionary<uint, float> bodySeen = new Dictionary<uint, float>();

        private void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            // The mat waits for whoever comes up: the vantage and the standing take, not a gesture.
            if (Def != null && Def.kind == EggKind.Madara) AutoStart();
            // Walks backwards so RemoveAt does not skip the next session.
            for (int i = Sessions.Count - 1; i >= 0; i--)
            {
                var s = Sessions[i];
                // A null reason means the session continues; otherwise ok tells completion from
                // cancellation.
                string why = EggServer.Check(this, s, out bool ok);
                if (why == null) continue;
                s.ended = true;
                Sessions.RemoveAt(i);
                dirty = true;
                var nb = EggNet.FindBody(s.body);
                EggNet.Log((ok ? "COMPLETE " : "CANCEL ") + Id + " seat " + s.seat + " body " + (nb ? EggNet.BodyName(nb) : "gone")
                    + (ok ? "" : " why=" + why) + " t=" + (Time.fixedTime - s.t0).ToString("0.00"));
                if (ok)
                {
                    // Only a completed session marks the master as served, and Contains keeps Done
                    // free of duplicates.
                    if (Def.oncePerPlayer && !Done.Contains(s.master)) Done.Add(s.master);
                    EggServer.OnComplete(this, s, nb);
                }
            }
            // One dirty bit per tick covers every change made above and in OnInteractionBegin.
            if (dirty) { SetDirtyBit(1u); dirty = false; }
        }

        // A vessel stopped at the vantage (near the mat and not moving for a beat) has taken the stand: nobody presses Interact, the mat simply begins when they are ready for it.
        void AutoStart()
        {
            // Assumes the definition has at least one seat; seat 0 is the vantage point.
            Vector3 v = Def.seats[0];
            foreach (var pcc in PlayerCharacterMasterController.instances)
            {
                var nb = pcc && pcc.master ? pcc.master.GetBody() : null;
                if (!nb || !Allowed(nb)) continue;
                uint id = nb.netId.Value;
                if (!bodySeen.TryGetValue(id, out float first)) bodySeen[id] = first = Time.fixedTime;
                if (Time.fixedTime - first < 3f) continue;        // let them load in and settle first
                Vector3 fp = nb.footPosition;
                // Within 4 units horizontally and 2.5 vertically of the seat. A speed under 0.5
                // (squared 0.25) counts as still, and a body with no motor or rigidbody is always
                // treated as still.
                bool here = new Vector2(fp.x - v.x, fp.z - v.z).magnitude < 4f && Mathf.Abs(fp.y - v.y) < 2.5f;
                bool still = nb.characterMotor ? nb.characterMotor.velocity.sqrMagnitude < 0.25f
                           : nb.rigidbody  ? nb.rigidbody.velocity.sqrMagnitude < 0.25f : true;
                if (!here || !still || EggNet.InSession(nb) || Done.Contains(EggNet.MasterId(nb)) || !nb.healthComponent || !nb.healthComponent.alive)
                {
                    // Leaving, moving, dying, being seated or already served resets the still
                    // timer.
                    stillSince.Remove(id);
                    continue;
                }
                if (!stillSince.TryGetValue(id, out float t0)) { stillSince[id] = Time.fixedTime; continue; }
                // Example: a body first seen at t=0 stops by the mat at t=10. The first stop
                // records 10, and at t=11 the session starts.
                if (Time.fixedTime - t0 < 1f) continue;            // a beat of standing there: they have arrived
                stillSince.Remove(id);
                var it = nb.GetComponent<Interactor>();
                if (it && GetInteractability(it) == Interactability.Available)
                {
                    EggNet.Log("AUTO " + Id + " " + EggNet.BodyName(nb) + " stood still at the vantage");
                    // Goes through the normal interaction path, so every availability and gate
                    // rule still applies.
                    OnInteractionBegin(it);
                }
            }
        }

        // --- shared run (server decides; clients receive the flag) ---

        public void BeginShared()
        {
            // Starting twice does nothing; only the first call sets the start times.
            if (SharedOn) return;
            SharedOn = true;
            SharedT0 = Time.fixedTime;
            SharedLocal = Time.time;
            MarkDirty();
            EggProps.OnState(this);
            EggNet.Log("SHARED " + Id + " started");
        }

        void Update()
        {
            // Runs on server and clients alike, so host and remote players see the same
            // presentation.
            EggProps.FrameTick();
            EggPose.Present(this);  // every client: display follows the synced sessions
            // A failed signal tick is logged and does not stop the frame, so the pose update above
            // still happens.
            try { PelvitiaSignals.Tick(this); } catch (Exception e) { EggNet.Log("SIGNAL tick failed " + e.Message); }
        }

        // --- networking ---

        public void MarkDirty()
        {
            dirty = true;
            // On the server the bit is set at once; the dirty flag also makes the next FixedUpdate
            // set it.
            if (NetworkServer.active) SetDirtyBit(1u);
        }

        public override bool OnSerialize(NetworkWriter w, bool initialState)
        {
            // The full state is written each time, and the field order must match OnDeserialize
            // exactly.
            if (!initialState && syncVarDirtyBits == 0u) return false;
            w.Write(Id ?? "");
            w.WritePackedUInt32((uint)Done.Count);
            foreach (uint d in Done) w.WritePackedUInt32(d);
            w.WritePackedUInt32((uint)Sessions.Count);
            foreach (var s in Sessions)
            {
                w.WritePackedUInt32(s.body);
                w.WritePackedUInt32(s.master);
                w.WritePackedUInt32(s.serial);
                w.WritePackedUInt32((uint)s.seat);
                // Sends elapsed time instead of the start time because server and client clocks
                // differ; a late joiner rebuilds the start from its own clock.
                w.Write(Time.fixedTime - s.t0);   // elapsed, for late joiners
            }
            w.WritePackedUInt32((uint)Ledger.Count);
            foreach (var l in Ledger) w.Write(l ?? "");
            // -1 means no shared run; otherwise the elapsed time, clamped at 0.
            w.Write(SharedOn ? Mathf.Max(0f, Time.fixedTime - SharedT0) : -1f);   // elapsed, or -1 while closed
            return true;
        }
        public override void OnDeserialize(NetworkReader r, bool initialState)
        {
            string id = r.ReadString();
            // Rebinds when the id changes or the definition was never resolved, which also moves
            // the egg and resizes its trigger.
            if (id != Id || Def == null) Bind(id);
            // Done is read before sessions so a new session's spent flag uses the current served
            // list.
            Done.Clear();
            uint nd = r.ReadPackedUInt32();
            for (uint i = 0; i < nd; i++) Done.Add(r.ReadPackedUInt32());

            var incoming = new List<Session>();
            uint n = r.ReadPackedUInt32();
            for (uint i = 0; i < n; i++)
            {
                uint body = r.ReadPackedUInt32();
                uint master = r.ReadPackedUInt32();
                uint serial = r.ReadPackedUInt32();
                int seat = (int)r.ReadPackedUInt32();
                float el = r.ReadSingle();
                // Key by the server-issued serial, never by list position or seat.
                var s = Sessions.FirstOrDefault(x => x.serial == serial);
                // Sessions already known keep their object and local start time, so a resend does
                // not restart their animation.
                if (s == null)
                {
                    s = new Session
                    {
                        body = body, master = master, serial = serial, seat = seat,
                        localStart = Time.time - el, t0 = Time.fixedTime - el,
                        spent = Def != null && Def.kind == EggKind.NakaTablet && Done.Contains(master),
                    };
                }
                incoming.Add(s);
            }
            // Sessions the server no longer sends are marked ended and released from their pose
            // before the list is replaced.
            foreach (var gone in Sessions) if (!incoming.Contains(gone)) { gone.ended = true; EggPose.End(gone, this); }
            Sessions.Clear();
            Sessions.AddRange(incoming);

            Ledger.Clear();
            uint nl = r.ReadPackedUInt32();
            for (uint k = 0; k < nl; k++) Ledger.Add(r.ReadString());

            float shared = r.ReadSingle();
            // Only a change of state updates SharedLocal; SharedT0 is not set on clients.
            if (shared >= 0f && !SharedOn) { SharedOn = true; SharedLocal = Time.time - shared; }
            else if (shared < 0f && SharedOn) { SharedOn = false; SharedLocal = -1f; }
            EggProps.OnState(this);
        }

        public override void OnStartServer() { base.OnStartServer(); }
        public override void OnStartClient()
        {
            base.OnStartClient();
            // Covers a client whose Id is already set but whose definition has not been resolved
            // yet.
            if (Def == null && !string.IsNullOrEmpty(Id)) Bind(Id);
        }

    }
}

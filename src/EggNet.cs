/*
 * Creates the networked egg prefab, spawns one egg per EggDefs entry when the server starts the
 * mod's stage, and offers lookup and diagnostic helpers that the rest of the mod calls. Install
 * must run before any stage begins, because it builds Prefab and subscribes the stage, damage and
 * body-start handlers. OnServerStageBegin instantiates Prefab, binds each copy to its definition
 * and spawns it on the network. The query helpers scan PelvitiaEgg.Live, so they only see eggs
 * that are currently enabled.
 */
using System;
using System.Linq;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using R2API;

namespace DorroRa
{
    // Installs the egg prefab, spawns the eggs on the mod's stage, and answers host commands.
    //
    // Prefab recipe is the vanilla interactable shape: root with NetworkIdentity and Highlight,
    // a child trigger with BoxCollider + EntityLocator pointing back at the root.
    public static class EggNet
    {
        /// <summary>
        /// Set once by Install; OnServerStageBegin clones it for every egg.
        /// </summary>
        public static GameObject Prefab;
        /// <summary>
        /// Not read anywhere in this class.
        /// </summary>
        public static bool ForceRemote;
        /// <summary>
        /// When false, OnServerStageBegin returns before spawning anything.
        /// </summary>
        public static bool Enabled = true;

        public static void Log(string s) { PelvitiaPlugin.Log("EGG " + s); }

        // --- prefab ---

        public static void Install()
        {
            // This template is only the source for the clone below and is destroyed right after,
            // so it never appears in the scene.
            var go = new GameObject("PelvitiaEggBase");
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<PelvitiaEgg>();

            var trig = new GameObject("Trigger");
            trig.transform.SetParent(go.transform, false);
            // The trigger child sits on a layer the interactable mask includes, so the interaction
            // spherecast can hit it; EntityLocator then leads from the collider back to the root
            // that carries PelvitiaEgg.
            trig.layer = InteractLayer();
            var box = trig.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = Vector3.one * 1.5f;
            trig.AddComponent<EntityLocator>().entity = go;

            var hl = go.AddComponent<Highlight>();
            hl.highlightColor = Highlight.HighlightColor.interactive;
            hl.strength = 1f;
            // Starts off; the highlight is switched on elsewhere when the egg is looked at.
            hl.isOn = false;

            // The true argument registers the clone as a network prefab, which lets
            // NetworkServer.Spawn send it to clients.
            Prefab = PrefabAPI.InstantiateClone(go, "PelvitiaEgg", true);
            UnityEngine.Object.Destroy(go);

            Stage.onServerStageBegin += OnServerStageBegin;
            GlobalEventManager.onServerDamageDealt += EggServer.OnDamage;
            CharacterBody.onBodyStartGlobal += EggServer.OnBodyStart;
            Log("installed prefab " + Prefab.name);
        }

        private static void OnServerStageBegin(Stage st)
        {
            try
            {
                // Eggs exist only on the scene whose sceneDef equals PelvitiaPlugin.Def; every
                // other stage is skipped.
                if (!Enabled || !st || st.sceneDef != PelvitiaPlugin.Def) return;
                foreach (var d in EggDefs.All)
                {
                    var go = UnityEngine.Object.Instantiate(Prefab, d.pos, Quaternion.Euler(0f, d.yaw, 0f));
                    go.SetActive(true);   // the prefab clone is inactive
                    // Bind runs before Spawn so Id and Def are already set when the initial state
                    // is serialized for clients.
                    go.GetComponent<PelvitiaEgg>().Bind(d.id);
                    NetworkServer.Spawn(go);
                }
                // An exception in the loop is caught below, so eggs spawned before it stay in the
                // scene and the count is never logged.
                Log("spawned " + EggDefs.All.Count + " eggs");
            }
            catch (Exception e) { Log("spawn failed " + e); }
        }

        // Trigger layer comes from the interactable mask: pickups if present, else the first non-world layer.
        private static int InteractLayer()
        {
            // Example: if the mask has the pickups bit set, pickups is returned. Otherwise the
            // lowest set bit that is not the world layer is used, and 0 if no such bit exists.
            var mask = LayerIndex.CommonMasks.interactable.value;
            if ((mask & (1 << LayerIndex.pickups.intVal)) != 0)
            {
                Log("trigger layer pickups mask=0x" + mask.ToString("X"));
                return LayerIndex.pickups.intVal;
            }
            for (int i = 0; i < 32; i++)
                if ((mask & (1 << i)) != 0 && i != LayerIndex.world.intVal)
                {
                    Log("trigger layer " + i + " mask=0x" + mask.ToString("X"));
                    return i;
                }
            return 0;
        }

        // --- queries ---

        public static uint MasterId(CharacterBody b)
        {
            // Prefers the master's netId, which stays the same when the body respawns, and falls
            // back to the body's netId or 0 for a missing body. Done stores these values.
            return b && b.master ? b.master.netId.Value : b ? b.netId.Value : 0u;
        }

        public static string BodyName(CharacterBody b)
        {
            if (!b) return "none";
            // Removes every "(Clone)" from the object name, then Plain strips the leading prefix
            // if there is one.
            return Plain(b.name.Replace("(Clone)", ""));
        }

        public static string Plain(string n) { return n.StartsWith("Shedurr", StringComparison.Ordinal) ? n.Substring("Shedurr".Length) : n; }

        public static CharacterBody FindBody(uint id)
        {
            // 0 is the "no body" value from MasterId and Session, so it is rejected without a
            // lookup.
            if (id == 0) return null;
            var go = NetworkServer.active
                ? NetworkServer.FindLocalObject(new NetworkInstanceId(id))
                : ClientScene.FindLocalObject(new NetworkInstanceId(id));
            return go ? go.GetComponent<CharacterBody>() : null;
        }

        /// <summary>
        /// A linear scan over every live egg and session, matched by body netId (not master),
        /// returning the first session that has not ended.
        /// </summary>
        public static PelvitiaEgg.Session SessionOf(CharacterBody b, out PelvitiaEgg egg)
        {
            egg = null;
            if (!b) return null;
            uint id = b.netId.Value;
            foreach (var e in PelvitiaEgg.Live)
                foreach (var s in e.Sessions)
                    if (s.body == id && !s.ended) { egg = e; return s; }
            return null;
        }

        public static bool InSession(CharacterBody b) { return SessionOf(b, out _) != null; }

        public static PelvitiaEgg Egg(string id)
        {
            return PelvitiaEgg.Live.FirstOrDefault(e => e && e.Id == id);
        }

        public static GameObject Find(string id) { var e = Egg(id); return e ? e.gameObject : null; }

        public static Vector3 UseSpot(string id)
        {
            var d = EggDefs.Get(id);
            // Places the approach point 1.6 units behind the first seat along the definition's
            // Forward, or behind the egg position when there are no seats; an unknown id gives
            // Vector3.zero.
            return d == null ? Vector3.zero : d.seats.Count > 0 ? d.seats[0] - d.Forward * 1.6f : d.pos - d.Forward * 1.6f;
        }

        // --- commands ---

        public static string Describe()
        {
            // Diagnostic: one "id@position net=… server=… client=…" entry per live egg, joined by
            // " ; ".
            return string.Join(" ; ", PelvitiaEgg.Live.Select(e => e.Id + "@" + e.transform.position.ToString("F1") + " net=" + e.netId.Value + " server=" + e.isServer + " client=" + e.isClient));
        }

        public static string StateLine()
        {
            // Diagnostic: per egg, the served master ids, the running sessions as body:seat, and
            // the ledger size.
            return string.Join(" ; ", PelvitiaEgg.Live.Select(e => e.Id + " done=[" + string.Join(",", e.Done) + "] sessions=[" + string.Join(",", e.Sessions.Select(s => s.body + ":" + s.seat)) + "] ledger=" + e.Ledger.Count));
        }

        public static string SeatLine(GameObject bodyGo)
        {
            // Each part tolerates a missing object or body by printing "none" or "-", so this can
            // be called on any GameObject.
            var nb = bodyGo ? bodyGo.GetComponent<CharacterBody>() : null;
            var s = SessionOf(nb, out var e);
            var p = nb ? nb.GetComponent<EggPose>() : null;
            var r = nb ? EggRig.For(nb) : null;
            return (nb ? BodyName(nb) : "none") + " session=" + (s != null ? e.Id + "/" + s.seat : "none")
                + " pose=" + (p ? p.Describe() : "none") + " rig=" + (r != null ? r.Describe() : "none")
                + " hat=" + (nb && EggHat.HasHat(nb) ? "on" : "off")
                + " foot=" + (nb ? nb.footPosition.ToString("F2") : "-");
        }
    }
}

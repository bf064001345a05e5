/*
 * Builds the gameplay side of a custom stage and keeps it running. StageMechanics.Build sets the
 * navigation nodes, population settings, directors and out-of-bounds zones on the scene objects,
 * mostly by writing fields through reflection. It does not start the director or post-processing
 * itself; it parks them in PendingDirector and PendingPP. PelvitiaSafety.Update picks those up
 * once the stage's SceneDef is current and SceneInfo exists. Preload should run before Build so
 * the cached pools, teleporter cards and profile are ready. Each frame Update also re-enables
 * stage singletons after a scene unload, and on the server it hands idle monsters a player target
 * and returns fallen players to spawn.
 */
using BepInEx.Configuration;
using RoR2;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Rendering.PostProcessing;

namespace DorroRa
{
    /// <summary>
    /// Per-frame driver. Pod tracking, the Water/DevCapture/Doors ticks and the singleton repairs
    /// run on every peer every frame. Hunting and the fall check run only on the server, at most
    /// every half second.
    /// </summary>
    public sealed class PelvitiaSafety : MonoBehaviour
    {
        /// <summary>
        /// Time.time after which the server-side half-second block may run again.
        /// </summary>
        float next;
        /// <summary>
        /// Name of the last reported pod state type, so only changes are marked.
        /// </summary>
        string podState;
        /// <summary>
        /// Set once the local player is no longer in a seat; tracking then stops for good.
        /// </summary>
        bool podDone;
        float podNext;
        /// <summary>
        /// Seat that last held the local body, kept to avoid a scene-wide search on each poll.
        /// </summary>
        VehicleSeat podSeat;
        /// <summary>
        /// Hunt's own one-second gate, on top of Update's half-second gate.
        /// </summary>
        float huntNext;
        /// <summary>
        /// Static and reused, so each hunt pass refills these lists instead of allocating new ones.
        /// </summary>
        static readonly List<CharacterBody> huntPlayers = new List<CharacterBody>();
        static readonly List<RoR2.CharacterAI.BaseAI> huntAis = new List<RoR2.CharacterAI.BaseAI>();
        /// <summary>
        /// Reflection members resolved on the first hunt and shared by all instances.
        /// </summary>
        static PropertyInfo pEnemy, pTargetGo;
        static FieldInfo fAtt, fAttDur;
        /// <summary>
        /// Waits until the end of the first rendered frame, then records a timing mark for it.
        /// </summary>
        System.Collections.IEnumerator Start()
        {
            yield return new WaitForEndOfFrame();
            PelvitiaTime.Mark("first_frame_after_build", "frame=" + Time.frameCount);
        }
        // vanilla stages spawn monsters with an explicit initial target; the director here
        // places groups but leaves them target-less, so nothing attacks until a player comes
        // close. Periodically hand the nearest player in range to any monster whose current
        // enemy has no target.
        void Hunt()
        {
            float range = PelvitiaPlugin.HuntRange.Value;
            // A range of zero or less turns hunting off. Because Update calls this at most every
            // 0.5 s, it runs about once a second.
            if (range <= 0f || Time.time < huntNext) return;
            huntNext = Time.time + 1f;
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            if (pEnemy == null)
            {
                // currentEnemy lives on the BaseAI base class; reflect there and cache
                // alongside the target's gameObject member
                System.Type baseAi = typeof(RoR2.CharacterAI.BaseAI);
                pEnemy = baseAi.GetProperty("currentEnemy", flags);
                fAtt = baseAi.GetField("enemyAttention", flags);
                fAttDur = baseAi.GetField("enemyAttentionDuration", flags);
                // gameObject is looked up on the type that currentEnemy returns, not on BaseAI, so
                // it reads and writes the target inside the enemy object.
                pTargetGo = pEnemy.PropertyType.GetProperty("gameObject", flags);
            }
            // Only living player bodies count as candidates. With none, the pass ends before any
            // monster is touched.
            huntPlayers.Clear();
            foreach (var pcmc in PlayerCharacterMasterController.instances)
            {
                var b = pcmc && pcmc.master ? pcmc.master.GetBody() : null;
                if (b && b.healthComponent && b.healthComponent.alive) huntPlayers.Add(b);
            }
            if (huntPlayers.Count == 0) return;
            int given = 0;
            foreach (var m in CharacterMaster.readOnlyInstancesList)
            {
                if (!m || m.teamIndex != TeamIndex.Monster) continue;
                var body = m.GetBody();
                if (!body) continue;
                // Fills huntAis with every BaseAI on this master, so a master with several AIs has
                // each one handled.
                m.GetComponents(huntAis);
                foreach (var ai in huntAis)
                {
                    if (!ai) continue;
                    object cur = pEnemy.GetValue(ai, null);
                    // Only AIs whose enemy object exists but has no gameObject are handled; AIs
                    // that already have a target are left alone.
                    if (cur == null || pTargetGo.GetValue(cur, null) as GameObject) continue;
                    CharacterBody best = null;
                    // Distances are compared squared, and the search starts at range squared, so
                    // only players strictly inside range win. Example: range 100 gives 10000; a
                    // player 80 m away scores 6400 and is taken, one 101 m away scores 10201 and
                    // is ignored.
                    float bestD = range * range;
                    foreach (var pb in huntPlayers)
                    {
                        float d = (pb.corePosition - body.corePosition).sqrMagnitude;
                        if (d < bestD) { bestD = d; best = pb; }
                    }
                    if (!best) continue;
                    pTargetGo.SetValue(cur, best.gameObject, null);
                    // Copies enemyAttentionDuration into enemyAttention, so the attention counter
                    // starts at its full value for the new target.
                    if (fAtt != null && fAttDur != null) fAtt.SetValue(ai, fAttDur.GetValue(ai));
                    given++;
                }
            }
            if (given > 0 && PelvitiaPlugin.HuntLog.Value) PelvitiaPlugin.Log("HUNT gave " + given + " monster(s) a target");
        }

        // time from leaving the pod to solid ground
        void TrackPod()
        {
            // Polls every 0.1 s of unscaled time, so pausing or slowing game time does not delay
            // the mark.
            if (podDone || Time.unscaledTime < podNext) return;
            podNext = Time.unscaledTime + 0.1f;
            var body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            if (!body) return;
            VehicleSeat mine = null;
            if (!podSeat) podSeat = Object.FindObjectOfType<VehicleSeat>();
            if (podSeat && podSeat.currentPassengerBody == body) mine = podSeat;
            else if (podSeat) foreach (var s in Object.FindObjectsOfType<VehicleSeat>()) if (s.currentPassengerBody == body) { mine = s; podSeat = s; break; }
            // When no seat holds the local body, the exit is marked with the foot position and
            // tracking ends. The mark also fires at once if the player never started in a seat.
            if (!mine) { podDone = true; PelvitiaTime.Mark("player_out_of_pod", "pos=" + body.footPosition.ToString("F0")); return; }
            // Reports the seat's "Main" state machine state by type name, logging only when it
            // changes; "?" stands for no machine or no state.
            var sm = EntityStateMachine.FindByCustomName(mine.gameObject, "Main");
            string st = sm && sm.state != null ? sm.state.GetType().Name : "?";
            if (st != podState) { podState = st; PelvitiaTime.Mark("pod_state", "state=" + st); }
        }
        /// <summary>
        /// Tears down the post-process volume whenever this component stops, such as on its
        /// object's destruction.
        /// </summary>
        void OnDisable() { StageMechanics.DestroyPP(); }
        void Update()
        {
            TrackPod();
            Water.Tick();
            Water.TickPlain();
            Water.TickStorm();
            DevCapture.Tick();
            Doors.TickCamera();
            // after the old scene unloads the singletons can be left pointing at nothing;
            // re-enabling the components we own re-announces them
            if (!GlobalEventManager.instance && StageBuilder.Gem) { StageBuilder.Gem.enabled = false; StageBuilder.Gem.enabled = true; PelvitiaPlugin.Log("GLOBALEVENTMANAGER re-enabled after the old scene unloaded"); }
            // True only while the running stage's SceneDef is the plugin's own, so the handoffs
            // below never fire on another stage.
            bool inPelvitia = Stage.instance && Stage.instance.sceneDef == PelvitiaPlugin.Def;
            // The ClassicStageInfo repair uses the StageBuilder.Info object, and only when that
            // object still exists.
            if (!ClassicStageInfo.instance && StageBuilder.Info)
            {
                var csi = StageBuilder.Info.GetComponent<ClassicStageInfo>();
                if (csi) { csi.enabled = false; csi.enabled = true; PelvitiaPlugin.Log("CLASSICSTAGEINFO re-enabled after the old scene unloaded"); }
            }
            if (!SceneInfo.instance && StageBuilder.Info) { StageBuilder.Info.enabled = false; StageBuilder.Info.enabled = true; PelvitiaPlugin.Log("SCENEINFO re-enabled after the old scene unloaded"); }
            // CreatePP clears PendingPP, so the volume is built once per Build.
            if (StageMechanics.PendingPP && inPelvitia) StageMechanics.CreatePP();
            // the director starts only once the stage is ours and the scene info is live
            if (StageMechanics.PendingDirector && inPelvitia && SceneInfo.instance) { StageMechanics.PendingDirector.SetActive(true); PelvitiaPlugin.Log("DIRECTOR activated (stage " + Stage.instance.sceneDef.cachedName + ")"); StageMechanics.PendingDirector = null; }
            // Everything below runs only on the server, at most twice a second.
            if (Time.time < next || !NetworkServer.active) return;
            next = Time.time + 0.5f;
            if (inPelvitia) Hunt();
            var all = CharacterBody.readOnlyInstancesList;
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var b = all[i];
                // A player more than 120 units below spawn is returned there. Example: spawn y 40
                // sends back any player whose feet drop below y -80, placing them at y 42.
                if (b && b.isPlayerControlled && b.footPosition.y < StageBuilder.SpawnPos.y - 120f)
                {
                    TeleportHelper.TeleportBody(b, StageBuilder.SpawnPos + Vector3.up * 2f);
                    PelvitiaPlugin.Log("SAFETY teleported " + b.name + " back to spawn");
                }
            }
        }
    }

    /// <summary>
    /// Static setup for the stage: asset caches filled by Preload, reflection helpers, and the
    /// Build and RegisterStage5 entry points.
    /// </summary>
    public static class StageMechanics
    {
        /// <summary>
        /// Filled asynchronously by Preload. Build prefers these and falls back to a blocking load
        /// for the two pools.
        /// </summary>
        static DccsPool monsters, interactables;
        static InteractableSpawnCard tpLunar, tpNormal;
        static PostProcessProfile pp;
        /// <summary>
        /// Includes Static so Get and Set also reach static fields.
        /// </summary>
        static readonly BindingFlags BF = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        /// <summary>
        /// Blocking load: WaitForCompletion stalls the caller until the asset arrives. Any
        /// exception is logged and yields null.
        /// </summary>
        static T Load<T>(string key) where T : Object
        {
            // when the typed load comes back null, fall back to an untyped load of the same key
            try
            {
                var h = Addressables.LoadAssetAsync<T>(key).WaitForCompletion();
                if (!h)
                {
                    var raw = Addressables.LoadAssetAsync<Object>(key).WaitForCompletion();
                    PelvitiaPlugin.Log("ADDR null as " + typeof(T).Name + " " + key + " untyped=" + (raw ? raw.GetType().FullName + "/" + raw.name : "null"));
                    if (raw is T t) return t;
                }
                return h;
            }
            catch (System.Exception e) { PelvitiaPlugin.Log("ADDR fail " + key + " " + e.Message); return null; }
        }
        /// <summary>
        /// Reads a field as a Unity Object and returns its name, or "null" when the field is
        /// missing, empty or not an Object; used only for logging.
        /// </summary>
        static string Get(object o, string f) { var r = o.GetType().GetField(f, BF)?.GetValue(o) as Object; return r ? r.name : "null"; }
        /// <summary>
        /// Writes a possibly private field by name. A missing field is logged and skipped, so that
        /// setting keeps the component's default.
        /// </summary>
        static void Set(object o, string f, object v)
        {
            var fi = o.GetType().GetField(f, BF);
            if (fi == null) { PelvitiaPlugin.Log("FIELD missing " + o.GetType().Name + "." + f); return; }
            fi.SetValue(o, v);
        }
        /// <summary>
        /// Each callback stores its result when its load finishes, in no fixed order. Build reads
        /// whatever has finished by then.
        /// </summary>
        public static void Preload()
        {
            // async, so the scene build itself never waits on the asset server
            var hm = Addressables.LoadAssetAsync<DccsPool>("RoR2/Base/skymeadow/dpSkyMeadowMonsters.asset");
            hm.Completed += h => { monsters = h.Result; PelvitiaPlugin.Log("PRELOAD monsters=" + (monsters ? monsters.name : "null")); };
            var hi = Addressables.LoadAssetAsync<DccsPool>("RoR2/Base/skymeadow/dpSkyMeadowInteractables.asset");
            hi.Completed += h => { interactables = h.Result; PelvitiaPlugin.Log("PRELOAD interactables=" + (interactables ? interactables.name : "null")); };
            var tl = Addressables.LoadAssetAsync<InteractableSpawnCard>("RoR2/Base/Teleporters/iscLunarTeleporter.asset");
            tl.Completed += h => tpLunar = h.Result;
            var tn = Addressables.LoadAssetAsync<InteractableSpawnCard>("RoR2/Base/Teleporters/iscTeleporter.asset");
            tn.Completed += h => tpNormal = h.Result;
            var hp = Addressables.LoadAssetAsync<PostProcessProfile>("RoR2/Base/title/PostProcessing/ppSceneSkyMeadow.asset");
            // tpLunar in this log may still be null if that load has not finished before this one.
            hp.Completed += h => { pp = h.Result; PelvitiaPlugin.Log("PRELOAD pp=" + (pp ? pp.name : "null") + " tp=" + (tpLunar ? tpLunar.name : "null")); };
        }

        // creating the volume needs the loop running, so Update picks up the handoff
        public static GameObject PendingDirector;
        /// <summary>
        /// Set by Build to the stage root when post-processing is on; consumed and cleared by
        /// CreatePP.
        /// </summary>
        public static GameObject PendingPP;
        public static GameObject PPObject;
        /// <summary>
        /// Clears the pending root before checking it, so a destroyed root is dropped rather than
        /// retried each frame.
        /// </summary>
        public static void CreatePP()
        {
            var root = PendingPP; PendingPP = null;
            if (!root) return;
            // the volume itself is created and owned by PelvitiaLook
            PelvitiaLook.CreateVolume(root);
            PPObject = PelvitiaLook.Volume;
        }
        /// <summary>
        /// Called from PelvitiaSafety.OnDisable; clears the local reference alongside the volume.
        /// </summary>
        public static void DestroyPP()
        {
            PelvitiaLook.DestroyVolume();
            PPObject = null;
        }

        /// <summary>
        /// Order matters here. Fields are written before sceneInfoGo is activated, and the director
        /// is built inactive and handed to Update last.
        /// </summary>
        public static void Build(GameObject root, GameObject sceneInfoGo)
        {
            // our navmeshes, baked from the ground mesh, in place of vanilla's skymeadow ones
            {
                var si = sceneInfoGo.GetComponent<SceneInfo>();
                Set(si, "groundNodesAsset", NavBake.Ground);
                Set(si, "airNodesAsset", NavBake.Air);
            }
            // --- population ---
            var ci = sceneInfoGo.AddComponent<ClassicStageInfo>();
            // Uses the preloaded pool if ready, otherwise blocks on a synchronous load of the same
            // key.
            Set(ci, "monsterDccsPool", monsters ? monsters : Load<DccsPool>("RoR2/Base/skymeadow/dpSkyMeadowMonsters.asset"));
            Set(ci, "interactableDccsPool", interactables ? interactables : Load<DccsPool>("RoR2/Base/skymeadow/dpSkyMeadowInteractables.asset"));
            Set(ci, "sceneDirectorInteractibleCredits", PelvitiaPlugin.InteractableCredits.Value);
            // Monster credits are fixed at 230, while interactable credits come from config.
            Set(ci, "sceneDirectorMonsterCredits", 230);
            // Empty arrays rather than null: no bonus credit objects and no monster families on
            // this stage.
            Set(ci, "bonusInteractibleCreditObjects", new ClassicStageInfo.BonusInteractibleCreditObject[0]);
            Set(ci, "possibleMonsterFamilies", new ClassicStageInfo.MonsterFamily[0]);

            var dir = new GameObject("Director");
            // Deactivated before any component is added, so none of the director's components wake
            // until Update activates this object.
            dir.SetActive(false);
            dir.transform.SetParent(root.transform, false);
            dir.AddComponent<DirectorCore>();
            var sd = dir.AddComponent<SceneDirector>();
            // Config picks between the lunar and normal teleporter cards, both taken from
            // Preload's cache.
            Set(sd, "teleporterSpawnCard", PelvitiaPlugin.LunarTeleporter.Value ? tpLunar : tpNormal);
            Set(sd, "expRewardCoefficient", 0.06666667f);
            Set(sd, "eliteBias", 2f);
            Set(sd, "spawnDistanceMultiplier", PelvitiaPlugin.InitialSpawnDistanceMultiplier.Value);
            Set(sd, "usePlacedSpawnPoints", true);

            // anchor the scene's initial monster wave at the configured x,z point, dropped
            // onto the ground below it
            try
            {
                // A blank setting skips the anchor. Otherwise the text must be "x,z" in invariant
                // culture; "120.5,-40" gives x 120.5 and z -40. A value without a comma throws and
                // is caught below, leaving no override.
                if (PelvitiaPlugin.InitialMonsterTarget.Value.Trim().Length > 0)
                {
                var target = PelvitiaPlugin.InitialMonsterTarget.Value.Split(',');
                float x = float.Parse(target[0], CultureInfo.InvariantCulture), z = float.Parse(target[1], CultureInfo.InvariantCulture);
                var marker = new GameObject("InitialMonsterSpawnTarget"); marker.transform.SetParent(root.transform, false);
                // Casts from y 300 down 600 units, so it finds world ground between y 300 and
                // -300. A miss places the marker at y 0.
                float y = Physics.Raycast(new Vector3(x, 300f, z), Vector3.down, out var hit, 600f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? hit.point.y : 0f;
                marker.transform.position = new Vector3(x, y, z);
                Set(sd, "monsterSpawnTargetOverride", marker.transform);
                PelvitiaPlugin.Log("DIRECTOR initial monsters anchored at " + marker.transform.position.ToString("F0") + " x" + PelvitiaPlugin.InitialSpawnDistanceMultiplier.Value);
                }
            }
            catch (System.Exception e) { PelvitiaPlugin.Log("DIRECTOR anchor failed " + e); }

            // Two combat directors that differ only in reroll interval: one rerolls every 22.5–30
            // s, the other every 4.5–9 s.
            foreach (var interval in new[] { new Vector2(22.5f, 30f), new Vector2(4.5f, 9f) })
            {
                var cd = dir.AddComponent<CombatDirector>();
                Set(cd, "onSpawnedServer", new CombatDirector.OnSpawnedServer());
                Set(cd, "onSpawnedWithDirectorServer", new CombatDirector.OnSpawnedWithDirectorServer());
                Set(cd, "expRewardCoefficient", 0.2f);
                Set(cd, "goldRewardCoefficient", 1f);
                Set(cd, "minSeriesSpawnInterval", 0.1f);
                Set(cd, "maxSeriesSpawnInterval", 1f);
                Set(cd, "minRerollSpawnInterval", interval.x);
                Set(cd, "maxRerollSpawnInterval", interval.y);
                // A single money-wave interval whose min and max are both 1.
                Set(cd, "moneyWaveIntervals", new RangeFloat[] { new RangeFloat { min = 1f, max = 1f } });
                Set(cd, "teamIndex", TeamIndex.Monster);
                Set(cd, "creditMultiplier", 0.75f);
                Set(cd, "spawnDistanceMultiplier", 1f);
                Set(cd, "maxSpawnDistance", float.PositiveInfinity);
                Set(cd, "minSpawnRange", 0f);
                Set(cd, "shouldSpawnOneWave", false);
                Set(cd, "targetPlayers", true);
                Set(cd, "skipSpawnIfTooCheap", true);
                // int.MaxValue allows any number of consecutive cheap skips.
                Set(cd, "maxConsecutiveCheapSkips", int.MaxValue);
                Set(cd, "resetMonsterCardIfFailed", true);
                Set(cd, "maximumNumberToSpawnBeforeSkipping", 6);
                Set(cd, "eliteBias", 1f);
                Set(cd, "fallBackToStageMonsterCards", true);
                // -1 is written as the per-wave spawn override.
                Set(cd, "maximumNumberOfSpawnsPerWaveOverride", -1);
            }

            // --- zones: leaving the playable volume, or entering the plane below the scene,
            // counts as out of bounds
            var zones = new GameObject("Zones");
            zones.transform.SetParent(root.transform, false);
            // The box spans x -625..625, y -110..410 and z -830..430. Anything exiting it triggers
            // the zone.
            MakeZone(zones, "OOB Zone", new Vector3(0f, 150f, -200f), new Vector3(1250f, 520f, 1260f), MapZone.TriggerType.TriggerExit);
            // kill plane well under the water plane and terrain dips
            MakeZone(zones, "Kill Zone", new Vector3(0f, -95f, -165f), new Vector3(2400f, 60f, 2400f), MapZone.TriggerType.TriggerEnter);

            // --- per-stage extras: postprocessing ---
            if (PelvitiaLook.PostProcessOn) PendingPP = root; // volume is created in Update

            // Activation comes after every field write, so components woken now see the final
            // settings.
            sceneInfoGo.SetActive(true);
            // handed to Update: the director activates once the scene info is live
            PendingDirector = dir;
            PelvitiaPlugin.Log("MECHANICS director+pools+zones ready; nodes " + NavBake.Report + " monsterPool=" + Get(ci, "monsterDccsPool") + " interactablePool=" + Get(ci, "interactableDccsPool"));
        }

        static void MakeZone(GameObject parent, string name, Vector3 center, Vector3 size, MapZone.TriggerType trig)
        {
            // Inactive while configured, so MapZone wakes with its trigger and zone type already
            // set.
            var z = new GameObject(name);
            z.SetActive(false);
            z.layer = 15; // Custom, same as vanilla skymeadow zones
            z.transform.SetParent(parent.transform, false);
            z.transform.position = center;
            var bc = z.AddComponent<BoxCollider>();
            bc.isTrigger = true;
            bc.size = size;
            var mz = z.AddComponent<MapZone>();
            Set(mz, "triggerType", trig);
            Set(mz, "zoneType", MapZone.ZoneType.OutOfBounds);
            z.SetActive(true);
        }

        // adds the stage to stage 5's selection pools, unlooped and looped; the entry lists
        // are replaced with a copy that has the stage appended
        public static void RegisterStage5(RoR2.SceneDef def)
        {
            // take skymeadow's destinations and music
            var s5 = SceneCatalog.FindSceneDef("skymeadow");
            // If skymeadow is not in the catalog, the stage keeps its own destinations and music.
            if (s5)
            {
                def.destinationsGroup = s5.destinationsGroup;
                def.loopedDestinationsGroup = s5.loopedDestinationsGroup;
                def.mainTrack = s5.mainTrack;
                def.bossTrack = s5.bossTrack;
            }
            // The stage is added to both the unlooped and the looped stage 5 collections.
            foreach (var key in new[] { "RoR2/Base/SceneGroups/sgStage5.asset", "RoR2/Base/SceneGroups/loopSgStage5.asset" })
            {
                var sc = Load<SceneCollection>(key);
                if (!sc) continue;
                var f = typeof(SceneCollection).GetField("_sceneEntries", BF);
                var entries = (SceneCollection.SceneEntry[])f.GetValue(sc);
                // Skips a collection that already lists the stage, so repeated registration adds
                // no duplicates.
                if (entries.Any(e => e.sceneDef == def)) continue;
                var list = entries.ToList();
                // Added with weight 1 next to the existing entries' own weights.
                list.Add(new SceneCollection.SceneEntry { sceneDef = def, weight = 1f });
                f.SetValue(sc, list.ToArray());
                PelvitiaPlugin.Log("STAGE5 added to " + key + " entries=" + string.Join(",", list.Select(e => e.sceneDef ? e.sceneDef.cachedName + ":" + e.weight : "null")));
            }
        }
    }
}

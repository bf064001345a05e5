/*
 * Redistributes server-side monster spawns on the Pelvitia stage by hooking scene population and
 * individual spawn requests. While the original PopulateScene runs, each monster character request
 * goes to StageStart. StageStart places the monster at a node from a weighted random district
 * built by Prepare, using a moved probe transform as the placement target. Later approximate
 * spawns aimed at a player on the arrival road or near the arrival point go to Combat, which aims
 * them at combat spots past the road and hands the new monster that player as its enemy. Install
 * must run once to attach both hooks, and the shared random generator, caches and counters are
 * static.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Navigation;
using R2API;

namespace DorroRa
{
    public static class SpawnSpread
    {
        /// <summary>
        /// Both hooks read this on every call; when false, every request goes straight to the
        /// original methods.
        /// </summary>
        public static bool Enabled = true;

        // Arrival point of the players and the road in front of it (x min, z min, x max, z max):
        // both are kept free of monster spawns.
        public static readonly Vector2 Arrival = new Vector2(29, -490);
        /// <summary>
        /// Packs the road rectangle as x = min x, y = min z, z = max x, w = max z, the order OnRoad
        /// compares in; the arrival point (29, -490) lies inside it.
        /// </summary>
        public static readonly Vector4 Road = new Vector4(-60, -610, 90, -419);
        /// <summary>
        /// Radius around Arrival used by FlagArrival and the combat path; the stage-start path uses
        /// the wider StageStartClearance instead, so starting monsters keep 15 more metres from the
        /// arrival point.
        /// </summary>
        public const float ArrivalZone = 45f;
        public const float StageStartClearance = 60f;

        /// <summary>
        /// Includes non-public members so the reflection below can reach the node graph's private
        /// fields.
        /// </summary>
        private static readonly BindingFlags BF = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

        // Stage-start weights per district.
        private static readonly Dictionary<string, float> Weights = new Dictionary<string, float>
        {
            {"D-GATE",60},{"D-CEN",120},{"D-RIV",90},{"D-EXAM",80},{"D-RES",80},{"D-ACA",70},
            {"D-INT",45},{"D-UCH",60},{"D-TRN",40},{"REST",90},
        };
        // Built-in district centers and radii (x, z, r), used when no districts are known.
        private static readonly KeyValuePair<string, Vector3>[] BuiltInDistricts =
        {
            KV("D-GATE", 30, -440, 70), KV("D-CEN", -10, -210, 120), KV("D-RES", 10, 40, 80),
            KV("D-ACA", -120, 50, 70), KV("D-EXAM", -310, -90, 80), KV("D-UCH", 255, 69, 60),
            KV("D-RIV", 140, -160, 90), KV("D-INT", 85, 0, 45), KV("D-TRN", 209, -643, 110),
        };

        // Combat spawn spots past the road: spawnable ground nodes within SpotRadius of a spot belong to it.
        public const float SpotRadius = 14f;
        /// <summary>
        /// Spot centres as (x, z); every one has z above the road's far edge of -419, matching the
        /// node filter in PrepareSpots.
        /// </summary>
        private static readonly KeyValuePair<string, Vector2>[] SpotDefs =
        {
            KV("plaza-west", -8, -408), KV("plaza-front", 27, -408), KV("plaza-east", 62, -408),
            KV("west-flank", -55, -390), KV("east-flank", 105, -388), KV("square", 27, -372),
            KV("main-street", 27, -335), KV("west-lane", -30, -350), KV("east-lane", 85, -350),
        };

        // Distance band around the player for combat spots.
        public const float BandMin = 45f;
        public const float BandMax = 90f;
        /// <summary>
        /// Combat widens the band to the MinSpots nearest spots when too few fall inside it.
        /// </summary>
        private const int MinSpots = 6;   // if the band has fewer usable spots, the closest ones

        /// <summary>
        /// A district with centre, radius r and weight w; nodes[0] holds ground candidates and
        /// nodes[1] air ones, and placed lowers the district's effective weight in StageStart.
        /// </summary>
        private sealed class Bucket
        {
            public string id;
            public string name;
            public float x, z, r, w;
            public readonly List<Cand>[] nodes = { new List<Cand>(), new List<Cand>() };   // [graph type]
            public int placed;
        }
        /// <summary>
        /// A combat spot whose used count of successful spawns makes Combat prefer the least-used
        /// spots.
        /// </summary>
        private sealed class Spot
        {
            public string id;
            public float x, z;
            public readonly List<Cand>[] nodes = { new List<Cand>(), new List<Cand>() };
            public int used;
        }
        /// <summary>
        /// Copy of a node's position, flags and forbidden hulls, taken when the lists are built, so
        /// later checks need no reflection.
        /// </summary>
        private sealed class Cand
        {
            public Vector3 p;
            public NodeFlags flags;
            public HullMask hulls;
        }
        /// <summary>
        /// Spot lists are cached per Stage; spotStage and spotAnchor follow the same pattern as
        /// bucketStage and probe.
        /// </summary>
        private static List<Spot> spots;
        private static Stage spotStage;
        private static Transform spotAnchor;
        private static List<Bucket> buckets;
        private static Stage bucketStage;
        /// <summary>
        /// Shared by both paths; Prepare seeds it, and PrepareSpots makes an unseeded one only if
        /// none exists yet.
        /// </summary>
        private static System.Random rng;
        /// <summary>
        /// True only while the original PopulateScene runs for an active stage, which routes
        /// requests to StageStart.
        /// </summary>
        private static bool populating;
        private static Transform probe;
        /// <summary>
        /// All five counters are reset at each active PopulateScene, which also restarts the log
        /// throttling in Combat.
        /// </summary>
        private static int placed, fallback, failed, retargeted, retargetFailed;
        private static KeyValuePair<string, Vector3> KV(string k, float x, float z, float r) => new KeyValuePair<string, Vector3>(k, new Vector3(x, z, r));
        private static KeyValuePair<string, Vector2> KV(string k, float x, float z) => new KeyValuePair<string, Vector2>(k, new Vector2(x, z));

        public static bool OnRoad(float x, float z) => x >= Road.x && x <= Road.z && z >= Road.y && z <= Road.w;
        /// <summary>
        /// Compares squared distances, so a point exactly r away counts as not near.
        /// </summary>
        private static bool Near(float x, float z, float r) => (new Vector2(x, z) - Arrival).sqrMagnitude < r * r;
        private static bool IsPelvitia() => Stage.instance && Stage.instance.sceneDef == PelvitiaPlugin.Def;

        /// <summary>Marks the nodes on the arrival road and around the arrival point as no character
        /// spawn. Returns the number of nodes changed.</summary>
        public static int FlagArrival(NodeGraph g)
        {
            // Reads the node array by reflection and flags each node that is on the road or within
            // ArrivalZone of the arrival point.
            if (!g) return 0;
            var fi = typeof(NodeGraph).GetField("nodes", BF);
            if (!(fi.GetValue(g) is Array arr)) return 0;
            var ntype = arr.GetType().GetElementType();
            var ff = ntype.GetField("flags", BF);
            var fp = ntype.GetField("position", BF);
            int n = 0;
            for (int i = 0; i < arr.Length; i++)
            {
                object node = arr.GetValue(i);
                Vector3 p = (Vector3)fp.GetValue(node);
                if (!OnRoad(p.x, p.z) && !Near(p.x, p.z, ArrivalZone)) continue;
                var flags = (NodeFlags)ff.GetValue(node);
                // Nodes already flagged are skipped, so n counts only real changes and a second
                // call on the same graph returns 0.
                if ((flags & NodeFlags.NoCharacterSpawn) != 0) continue;
                // The node is a boxed copy of a struct element, so setting the field changes only
                // the box until it is written back below.
                ff.SetValue(node, flags | NodeFlags.NoCharacterSpawn);
                arr.SetValue(node, i);   // struct array element: must write back
                n++;
            }
            return n;
        }

        public static void Install()
        {
            // Decides once per scene population whether the stage-start redirection is active.
            On.RoR2.SceneDirector.PopulateScene += (orig, self) =>
            {
                bool active = false;
                try
                {
                    active = Enabled && NetworkServer.active && IsPelvitia();
                    // Counters reset before Prepare so the summary log covers only this
                    // population.
                    if (active) { placed = fallback = failed = retargeted = retargetFailed = 0; Prepare(); }
                }
                catch (Exception e) { PelvitiaPlugin.Log($"SPREAD prepare failed {e}"); active = false; }
                // Set after preparation so spawns made inside orig see the finished buckets.
                populating = active;
                try { orig(self); }
                finally
                {
                    // Cleared in finally so an exception in orig cannot leave later spawns treated
                    // as stage start.
                    populating = false;
                    if (active)
                        PelvitiaPlugin.Log($"SPREAD stage-start monsters placed in districts={placed} fallback(original request)={fallback} failed={failed} [{string.Join(" ", buckets.Select(b => $"{b.id}:{b.placed}"))}]");
                }
            };

            On.RoR2.DirectorCore.TrySpawnObject += (orig, self, req) =>
            {
                // Only server-side monster-team character spawns with a placement rule, no
                // summoner and an explicit Monster team override are touched; everything else
                // passes through.
                if (!Enabled || req == null || req.placementRule == null || !(req.spawnCard is CharacterSpawnCard)
                    || !NetworkServer.active || req.summonerBodyObject || !req.teamIndexOverride.HasValue
                    || req.teamIndexOverride.Value != TeamIndex.Monster)
                    return orig(self, req);
                try
                {
                    // populating is only set on this stage, so no stage check is needed here.
                    if (populating) return StageStart(orig, self, req);
                    // Outside population, only approximate placements aimed at a target are
                    // considered, and Combat then checks that the target is a player near the
                    // arrival.
                    if (req.placementRule.placementMode == DirectorPlacementRule.PlacementMode.Approximate
                        && req.placementRule.spawnOnTarget && IsPelvitia())
                        return Combat(orig, self, req);
                }
                catch (Exception e) { PelvitiaPlugin.Log($"SPREAD failed {e.Message}"); }
                // Reached after an exception too; both redirect paths restore the placement rule
                // in finally, so this uses the caller's rule.
                return orig(self, req);
            };
        }

        private static void Prepare()
        {
            // The probe persists across scene loads and is moved onto each chosen node as a spawn
            // target.
            if (!probe) { probe = new GameObject("PelvitiaSpawnSpreadProbe").transform; UnityEngine.Object.DontDestroyOnLoad(probe.gameObject); }
            // Within one stage the buckets, their placed counts and the generator are kept, so a
            // second population continues the same spread.
            if (bucketStage == Stage.instance && buckets != null) return;
            bucketStage = Stage.instance;
            // Seeds from the run seed mixed with the stage-clear count, so the same run and stage
            // repeat the same choices; without a run the seed is 1.
            rng = new System.Random((int)(Run.instance ? Run.instance.seed : 1) ^ (Run.instance ? Run.instance.stageClearCount * 7919 : 0));
            buckets = new List<Bucket>();
            // Districts from Locations, otherwise the built-in ones; smallest first.
            var ds = Locations.Kind("district").Select(l => new Bucket { id = l.id, name = l.name, x = l.x, z = l.z, r = l.r }).ToList();
            if (ds.Count == 0) ds = BuiltInDistricts.Select(d => new Bucket { id = d.Key, x = d.Value.x, z = d.Value.y, r = d.Value.z }).ToList();
            // Smallest radius first, so a node inside overlapping districts goes to the smallest
            // one, since the first match wins below.
            foreach (var b in ds.OrderBy(b => b.r))
            {
                // A district missing from Weights gets 60 as its weight.
                b.w = Weights.TryGetValue(b.id, out float w) ? w : 60f;
                buckets.Add(b);
            }
            // Spawnable nodes away from the road and the arrival clearance that lie in no district: the rest of the village.
            var rest = new Bucket { id = "REST", name = "rest of the village", r = 0, w = Weights["REST"] };
            buckets.Add(rest);
            var si = SceneInfo.instance;
            int total = 0;
            // t = 0 is the ground graph and t = 1 the air graph, the same index used for nodes[]
            // and gt.
            for (int t = 0; t < 2; t++)
            {
                var g = si ? si.GetNodeGraph(t == 0 ? MapNodeGroup.GraphType.Ground : MapNodeGroup.GraphType.Air) : null;
                if (!g) continue;
                var fi = typeof(NodeGraph).GetField("nodes", BF);
                if (!(fi.GetValue(g) is Array arr)) continue;
                var ntype = arr.GetType().GetElementType();
                var ff = ntype.GetField("flags", BF);
                var fp = ntype.GetField("position", BF);
                var fh = ntype.GetField("forbiddenHulls", BF);
                for (int k = 0; k < arr.Length; k++)
                {
                    object node = arr.GetValue(k);
                    var flags = (NodeFlags)ff.GetValue(node);
                    if ((flags & NodeFlags.NoCharacterSpawn) != 0) continue;
                    Vector3 p = (Vector3)fp.GetValue(node);
                    if (OnRoad(p.x, p.z) || Near(p.x, p.z, StageStartClearance)) continue;
                    var c = new Cand { p = p, flags = flags, hulls = (HullMask)fh.GetValue(node) };
                    Bucket dst = null;
                    foreach (var b in buckets)
                    {
                        // REST is always last, so reaching it ends the district search.
                        if (b == rest) break;
                        if (b.id == "D-GATE" && p.z < Road.w) continue;   // D-GATE takes no nodes on the arrival side of the road's far edge
                        // Example with the built-in districts: a node at (20, -400) is 10 m across
                        // and 40 m along from D-GATE's centre (30, -440), giving 1700 ≤ 70² =
                        // 4900, so it joins D-GATE.
                        if ((p.x - b.x) * (p.x - b.x) + (p.z - b.z) * (p.z - b.z) <= b.r * b.r) { dst = b; break; }
                    }
                    (dst ?? rest).nodes[t].Add(c);
                    total++;
                }
            }
            PelvitiaPlugin.Log($"SPREAD districts for stage-start monsters (spawnable nodes ground/air): {string.Join(" ", buckets.Select(b => $"{b.id}={b.nodes[0].Count}/{b.nodes[1].Count}"))} total={total}");
        }

        /// <summary>
        /// Samples up to 24 random nodes with replacement and returns the first that fits the card.
        /// It can return null even when a fitting node exists.
        /// </summary>
        private static Cand Pick(Bucket b, int gt, CharacterSpawnCard card)
        {
            var src = b.nodes[gt];
            if (src.Count == 0) return null;
            // A node rejects the card when its forbidden-hull mask has the bit for the card's hull
            // size.
            HullMask hull = (HullMask)(1 << (int)card.hullSize);
            for (int tries = 0; tries < 24; tries++)
            {
                var c = src[rng.Next(src.Count)];
                if ((c.hulls & hull) != 0) continue;
                if ((c.flags & card.forbiddenFlags) != 0) continue;
                // Every required flag must be present on the node, not just one of them.
                if ((c.flags & card.requiredFlags) != card.requiredFlags) continue;
                return c;
            }
            return null;
        }

        /// <summary>Stage-start monsters spread over districts by weight; a district's weight drops with
        /// every monster placed in it and the gate district takes at most one. Tries up to 4
        /// districts, falls back to the original request if nothing lands.</summary>
        private static GameObject StageStart(On.RoR2.DirectorCore.orig_TrySpawnObject orig, DirectorCore self, DirectorSpawnRequest req)
        {
            // Without prepared buckets or a probe, the request keeps its original placement.
            if (buckets == null || buckets.Count == 0 || !probe) return orig(self, req);
            var card = (CharacterSpawnCard)req.spawnCard;
            int gt = card.nodeGraphType == MapNodeGroup.GraphType.Air ? 1 : 0;
            var prev = req.placementRule;
            var order = new List<Bucket>();
            // Once D-GATE has one monster it leaves the draw, which is what limits it to one.
            var rest = buckets.Where(b => b.id != "D-GATE" || b.placed < 1).ToList();
            while (rest.Count > 0)
            {
                // Effective weight is w / (1 + 3·placed); for example D-CEN at 120 with 2 placed
                // drops to 120/7 ≈ 17.1, while an empty REST stays at 90.
                double sum = rest.Sum(b => b.w / (1d + 3d * b.placed));
                double roll = rng.NextDouble() * sum;
                // Defaults to the last district in case rounding leaves roll slightly above zero
                // after the loop.
                Bucket pick = rest[rest.Count - 1];
                foreach (var b in rest)
                {
                    roll -= b.w / (1d + 3d * b.placed);
                    if (roll <= 0) { pick = b; break; }
                }
                // Weighted drawing without replacement builds a full preference order of all
                // remaining districts.
                order.Add(pick); rest.Remove(pick);
            }
            int tries = 0;
            foreach (var b in order)
            {
                // Only districts that yield a node count as tries, so at most 4 spawn attempts are
                // made.
                if (tries >= 4) break;
                Cand cand = Pick(b, gt, card);
                if (cand == null) continue;
                tries++;
                // The probe is moved to the chosen node, and the request is turned into an
                // approximate placement around it with a 12 m ground or 20 m air reach.
                probe.position = cand.p;
                req.placementRule = new DirectorPlacementRule
                {
                    placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                    spawnOnTarget = probe,
                    minDistance = 0,
                    maxDistance = gt == 1 ? 20f : 12f,
                    preventOverhead = prev.preventOverhead,
                };
                GameObject obj = null;
                try { obj = orig(self, req); }
                finally { req.placementRule = prev; }
                if (obj) { b.placed++; placed++; return obj; }
            }
            // The fallback uses the original placement rule; its result only changes the summary
            // counters.
            var fb = orig(self, req);
            if (fb) fallback++; else failed++;
            return fb;
        }

        private static void PrepareSpots()
        {
            if (!spotAnchor) { spotAnchor = new GameObject("PelvitiaCombatSpotAnchor").transform; UnityEngine.Object.DontDestroyOnLoad(spotAnchor.gameObject); }
            if (spotStage == Stage.instance && spots != null) return;
            spotStage = Stage.instance;
            // Covers a combat spawn arriving before any stage-start Prepare; this generator is
            // unseeded.
            if (rng == null) rng = new System.Random();
            spots = SpotDefs.Select(d => new Spot { id = d.Key, x = d.Value.x, z = d.Value.y }).ToList();
            var si = SceneInfo.instance;
            for (int t = 0; t < 2; t++)
            {
                var g = si ? si.GetNodeGraph(t == 0 ? MapNodeGroup.GraphType.Ground : MapNodeGroup.GraphType.Air) : null;
                if (!g) continue;
                var fi = typeof(NodeGraph).GetField("nodes", BF);
                if (!(fi.GetValue(g) is Array arr)) continue;
                var ntype = arr.GetType().GetElementType();
                var ff = ntype.GetField("flags", BF);
                var fp = ntype.GetField("position", BF);
                var fh = ntype.GetField("forbiddenHulls", BF);
                float rad = t == 0 ? SpotRadius : 20f;   // air nodes: a wider radius
                for (int k = 0; k < arr.Length; k++)
                {
                    object node = arr.GetValue(k);
                    var flags = (NodeFlags)ff.GetValue(node);
                    if ((flags & NodeFlags.NoCharacterSpawn) != 0) continue;
                    Vector3 p = (Vector3)fp.GetValue(node);
                    if (p.z <= Road.w) continue;                           // only nodes past the road's far edge
                    if (OnRoad(p.x, p.z) || Near(p.x, p.z, ArrivalZone)) continue;
                    if (t == 0 && p.y > 15) continue;                      // ground: skip nodes on raised platforms
                    var c = new Cand { p = p, flags = flags, hulls = (HullMask)fh.GetValue(node) };
                    // A node joins every spot whose circle contains it, so with the 20 m air
                    // radius plaza-west and plaza-front, 35 m apart, can share nodes.
                    foreach (var s in spots)
                        if ((p.x - s.x) * (p.x - s.x) + (p.z - s.z) * (p.z - s.z) <= rad * rad)
                            s.nodes[t].Add(c);
                }
            }
            PelvitiaPlugin.Log($"SPREAD combat spots (spawnable nodes ground/air): {string.Join(" ", spots.Select(s => $"{s.id}={s.nodes[0].Count}/{s.nodes[1].Count}"))}");
        }

        /// <summary>
        /// Picks a uniform random point in the spot's disc (the square root keeps the density even)
        /// and returns the nearest node that fits the card. The point always uses SpotRadius, even
        /// for air. It returns null only when no node fits.
        /// </summary>
        private static Cand PickIn(Spot s, int gt, CharacterSpawnCard card)
        {
            var src = s.nodes[gt];
            if (src.Count == 0) return null;
            HullMask hull = (HullMask)(1 << (int)card.hullSize);
            // A random point in the spot, then the closest eligible node to it.
            double a = rng.NextDouble() * 2 * Math.PI, r = SpotRadius * Math.Sqrt(rng.NextDouble());
            float tx = s.x + (float)(r * Math.Cos(a)), tz = s.z + (float)(r * Math.Sin(a));
            Cand best = null;
            float bestD = float.MaxValue;
            foreach (var c in src)
            {
                if ((c.hulls & hull) != 0) continue;
                if ((c.flags & card.forbiddenFlags) != 0) continue;
                if ((c.flags & card.requiredFlags) != card.requiredFlags) continue;
                float d = (c.p.x - tx) * (c.p.x - tx) + (c.p.z - tz) * (c.p.z - tz);
                if (d < bestD) { bestD = d; best = c; }
            }
            return best;
        }

        // Combat spawns aimed at a player on the arrival road or near the arrival point go to the
        // least-used spots in a distance band around the player; falls back to the original request
        // when no spot has a node for the card.
        private static GameObject Combat(On.RoR2.DirectorCore.orig_TrySpawnObject orig, DirectorCore self, DirectorSpawnRequest req)
        {
            var rule = req.placementRule;
            // The hook already required spawnOnTarget to be set; a target without a body or
            // without player control keeps the original request.
            var target = rule.spawnOnTarget.GetComponent<CharacterBody>();
            if (!target || !target.isPlayerControlled) return orig(self, req);
            Vector3 fp = target.footPosition;
            if (!OnRoad(fp.x, fp.z) && !Near(fp.x, fp.z, ArrivalZone)) return orig(self, req);
            PrepareSpots();
            var card = (CharacterSpawnCard)req.spawnCard;
            int gt = card.nodeGraphType == MapNodeGroup.GraphType.Air ? 1 : 0;
            Func<Spot, float> dist = s => new Vector2(s.x - fp.x, s.z - fp.z).magnitude;
            // Spots inside the band; if fewer than MinSpots, the MinSpots spots closest to the band.
            Func<Spot, float> outside = s => { float d = dist(s); return d < BandMin ? BandMin - d : d > BandMax ? d - BandMax : 0f; };
            var band = spots.Where(s => outside(s) == 0).ToList();
            // The fallback set still holds any in-band spots, because their distance outside is 0
            // and they sort first.
            if (band.Count < MinSpots) band = spots.OrderBy(outside).Take(MinSpots).ToList();
            // Least used first, then in-band before out-of-band, then a random tiebreak that
            // rotates among equal spots.
            var candidates = band.OrderBy(s => s.used).ThenBy(s => outside(s) > 0 ? 1 : 0).ThenBy(s => rng.Next()).ToList();
            int tries = 0;
            foreach (var s in candidates)
            {
                // Only spots that yield a node count as tries, so at most 3 spawn attempts are
                // made.
                if (tries >= 3) break;
                Cand cand = PickIn(s, gt, card);
                if (cand == null) continue;
                tries++;
                spotAnchor.position = cand.p;
                req.placementRule = new DirectorPlacementRule
                {
                    placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                    spawnOnTarget = spotAnchor,
                    minDistance = 0,
                    maxDistance = gt == 1 ? 10f : 6f,
                    preventOverhead = rule.preventOverhead,
                };
                GameObject obj = null;
                try { obj = orig(self, req); }
                finally { req.placementRule = rule; }
                if (obj)
                {
                    s.used++; retargeted++;
                    // The returned object is passed on as the master whose AI components get the
                    // player as their enemy.
                    GiveTarget(obj, target);
                    // Logs the first six combat redirects and then every tenth.
                    if (retargeted <= 6 || retargeted % 10 == 0)
                        PelvitiaPlugin.Log($"SPREAD combat spawn for a player on the arrival road at spot {s.id} {dist(s):0} m (#{retargeted}, {req.spawnCard.name}) use=[{string.Join(" ", spots.Select(q => $"{q.id}:{q.used}"))}]");
                    return obj;
                }
            }
            retargetFailed++;
            // Only the first three failures are logged after each reset.
            if (retargetFailed <= 3) PelvitiaPlugin.Log($"SPREAD combat spawn found no spot node ({req.spawnCard.name}), original request");
            return orig(self, req);
        }

        /// <summary>
        /// Reflection lookups are cached on the first call and reused for every later spawn.
        /// </summary>
        private static PropertyInfo pEnemy, pTargetGo;
        private static FieldInfo fAtt, fAttDur;
        private static void GiveTarget(GameObject masterGo, CharacterBody player)
        {
            try
            {
                if (pEnemy == null)
                {
                    var t = typeof(BaseAI);
                    pEnemy = t.GetProperty("currentEnemy", BF);
                    fAtt = t.GetField("enemyAttention", BF);
                    fAttDur = t.GetField("enemyAttentionDuration", BF);
                    // Looks up the gameObject property on the type that currentEnemy returns.
                    pTargetGo = pEnemy.PropertyType.GetProperty("gameObject", BF);
                }
                foreach (var ai in masterGo.GetComponents<BaseAI>())
                {
                    object enemy = pEnemy.GetValue(ai, null);
                    // AI components without an enemy object are left alone.
                    if (enemy == null) continue;
                    pTargetGo.SetValue(enemy, player.gameObject, null);
                    // Sets the attention to the AI's own attention-duration value, and only when
                    // both fields were found.
                    if (fAtt != null && fAttDur != null) fAtt.SetValue(ai, fAttDur.GetValue(ai));
                }
            }
            catch (Exception e) { PelvitiaPlugin.Log($"SPREAD target failed {e.Message}"); }
        }
    }
}

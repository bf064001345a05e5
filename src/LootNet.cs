/*
 * Redirects the game director's random placement of ground interactables on the "pelvitia" stage
 * onto a fixed field of loot nodes, and can regenerate that node field from the loaded scene. Load
 * parses LootNodes.csv into Nodes and the per-category lists, drops rows that ExcludeReason
 * rejects, and normalises the category weights. Install hooks SceneDirector.PopulateScene, which
 * calls Load and Begin before the original method runs and End after it. It also hooks
 * DirectorCore.TrySpawnObject, which sends qualifying requests to Place while that flag is set.
 * Place uses PickCat and the Free/Sealed checks to choose a node, then spawns there through a
 * Direct placement on a shared anchor transform. Bake raycasts the scene, floods reachability from
 * a spawn point, classifies and thins the samples, and writes the CSV that Load reads, including
 * its #weights line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using BepInEx;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DorroRa
{
    /// <summary>
    /// Guaranteed loot node field. Load() reads LootNodes.csv, applies the weight override and
    /// excludes nodes near pads / doors / guaranteed loot / reserves. Install() redirects the
    /// director's random interactable placement onto those nodes. Bake() regenerates the node
    /// file from the loaded scene.
    /// </summary>
    public static class LootNet
    {
        /// <summary>
        /// One parsed CSV row. cat indexes Cats. clr is the clearance level (1 or 2) and patch is
        /// the roof patch id, -1 for non-roofs, as Bake writes them. vt is the reach tier and
        /// defaults to 1 when the eighth column is absent.
        /// </summary>
        public sealed class Node { public int id, cat, clr, patch; public int vt = 1; public Vector3 p; }
        /// <summary>
        /// Index order is meaningful: every 5-length array and loop here follows it. Place treats
        /// index 0 (roof) specially for patch caps and large hulls. Bake hard-codes 4 for the rock
        /// area and 3 for a fixed rectangle.
        /// </summary>
        public static readonly string[] Cats = { "roof", "street", "plaza", "uchiha", "training" };
        public static readonly List<Node> Nodes = new List<Node>();
        /// <summary>
        /// Per-category views holding the same Node objects as Nodes. PickCat and Place draw from
        /// these lists, so an empty list must have zero weight.
        /// </summary>
        static readonly List<Node>[] byCat = { new List<Node>(), new List<Node>(), new List<Node>(), new List<Node>(), new List<Node>() };
        /// <summary>
        /// BakedWeights comes straight from the #weights line. Weights is the effective
        /// distribution after the override, the empty-category zeroing and normalisation, so it
        /// sums to 1 unless no nodes loaded.
        /// </summary>
        public static readonly float[] Weights = new float[5], BakedWeights = new float[5];
        public static bool Enabled = true;
        /// <summary>
        /// Minimum 3D distance between a new placement and anything in taken, compared squared in
        /// Free.
        /// </summary>
        public static float Spacing = 9f;
        /// <summary>
        /// Horizontal no-placement radius around the teleporter. It only applies within 12 m of the
        /// teleporter's height.
        /// </summary>
        public static float TeleporterClear = 15f;
        /// <summary>
        /// Share of the projected total spend S that vt 2 (double-jump) nodes may absorb. See the
        /// check in Place.
        /// </summary>
        public static float Tier2Cap = 0.20f;
        /// <summary>
        /// Maximum number of placements on one roof patch per scene, enforced in Free.
        /// </summary>
        public static int RoofPatchCap = 2;
        /// <summary>
        /// Entries like "roof=2 street=0.5", separated by spaces, commas or semicolons. Each one
        /// replaces that category's baked weight; negatives clamp to 0, and unknown names or
        /// unparsable numbers are ignored.
        /// </summary>
        public static string WeightOverride = "";
        /// <summary>
        /// Number of CSV rows dropped by ExcludeReason in the last Load. Rows with unknown
        /// categories are not counted.
        /// </summary>
        public static int Excluded;
        public static string LoadInfo = "";
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        public static void Load()
        {
            // Everything is reset because Load runs again on every PopulateScene; without this,
            // nodes would accumulate across stages.
            Nodes.Clear();
            foreach (var l in byCat) l.Clear();
            Excluded = 0;
            for (int i = 0; i < 5; i++) Weights[i] = BakedWeights[i] = 0;
            string path = Path.Combine(PelvitiaPlugin.AssetDir, "LootNodes.csv");
            // With no file, Nodes stays empty, so the PopulateScene hook leaves active false and
            // every request keeps vanilla placement.
            if (!File.Exists(path)) { LoadInfo = "LootNodes.csv missing"; PelvitiaPlugin.Log("LOOTNET " + LoadInfo + " (vanilla placement)"); return; }
            // ExcludeReason reads Locations.Data, so the door, loot and reserve exclusions need it
            // loaded before the rows are filtered.
            if (Locations.Data == null) Locations.Load();
            var excl = new Dictionary<string, int>();
            foreach (string raw in File.ReadAllLines(path))
            {
                // This must be tested before the generic "#" skip below. "#weights" is 8
                // characters, so Substring(8) leaves only the key=value list. float.Parse throws
                // on a bad number, and that exception reaches the catch in the PopulateScene hook.
                if (raw.StartsWith("#weights"))
                {
                    foreach (string kv in raw.Substring(8).Trim().Split(' '))
                    {
                        var pair = kv.Split('=');
                        int c = Array.IndexOf(Cats, pair[0]);
                        if (c >= 0 && pair.Length == 2) BakedWeights[c] = float.Parse(pair[1], CI);
                    }
                    continue;
                }
                // Skips comments, the "id,cat,..." header and blank lines.
                if (raw.StartsWith("#") || raw.StartsWith("id,") || raw.Trim().Length == 0) continue;
                string[] f = raw.Split(',');
                // Needs id, cat, x, y, z, clr and patch. The eighth column (vt) is optional.
                if (f.Length < 7) continue;
                var n = new Node { id = int.Parse(f[0]), cat = Array.IndexOf(Cats, f[1]),
                    p = new Vector3(float.Parse(f[2], CI), float.Parse(f[3], CI), float.Parse(f[4], CI)),
                    clr = int.Parse(f[5]), patch = int.Parse(f[6]), vt = f.Length > 7 ? int.Parse(f[7]) : 1 };
                // Rows naming a category not in Cats are skipped silently.
                if (n.cat < 0) continue;
                string why = ExcludeReason(n.p);
                // Tallies exclusions per reason for the log. For example, two rows near pads and
                // one near a door log as "pad:2 door:1".
                if (why != null) { Excluded++; excl[why] = excl.TryGetValue(why, out int c) ? c + 1 : 1; continue; }
                Nodes.Add(n);
                byCat[n.cat].Add(n);
            }
            // Baked weights are the baseline; override entries replace single categories in the
            // loop below.
            Array.Copy(BakedWeights, Weights, 5);
            if (!string.IsNullOrEmpty(WeightOverride))
                foreach (string kv in WeightOverride.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var pair = kv.Split('=');
                    int c = Array.IndexOf(Cats, pair[0]);
                    if (c >= 0 && pair.Length == 2 && float.TryParse(pair[1], System.Globalization.NumberStyles.Float, CI, out float w)) Weights[c] = Mathf.Max(0, w);
                }
            float sum = 0;
            // Zeroes categories that have no surviving nodes, so PickCat cannot choose an empty
            // list.
            for (int i = 0; i < 5; i++) { if (byCat[i].Count == 0) Weights[i] = 0; sum += Weights[i]; }
            // If every weight ended up zero, node counts become the weights. Example: roof 10 and
            // street 30 with the rest empty gives 0.25 and 0.75 after the division below.
            if (sum <= 0) { for (int i = 0; i < 5; i++) Weights[i] = byCat[i].Count; sum = Weights.Sum(); }
            // Worked example: baked roof=0.2, street=0.5, plaza=0.3, and plaza lost all its nodes.
            // The sum is 0.7, giving roof 0.286 and street 0.714.
            for (int i = 0; i < 5; i++) Weights[i] = sum > 0 ? Weights[i] / sum : 0;
            LoadInfo = "nodes=" + Nodes.Count + " (" + string.Join(" ", Enumerable.Range(0, 5).Select(i => Cats[i] + ":" + byCat[i].Count)) + ") excludedAtLoad=" + Excluded + " [" + string.Join(" ", excl.Select(kv => kv.Key + ":" + kv.Value)) + "] weights " + string.Join(" ", Enumerable.Range(0, 5).Select(i => Cats[i] + "=" + Weights[i].ToString("0.000", CI)));
            PelvitiaPlugin.Log("LOOTNET " + LoadInfo);
        }

        /// <summary>
        /// Returns the first matching reason or null, so the check order decides which reason is
        /// reported. Pads reject within 8 m horizontally of the launch point, or within 7 m
        /// horizontally and 6 m vertically of the landing. Gate-road zones are rectangles with x..z
        /// spanning world X and y..w spanning world Z. Doors use a 10 m horizontal radius,
        /// guaranteed loot an 8 m 3D radius, and reserves their own radius l.r but only at or above
        /// height l.cy.
        /// </summary>
        public static string ExcludeReason(Vector3 p)
        {
            foreach (var pad in Traversal.Pads)
            {
                if (Flat(p, pad.at) < 8f) return "pad";
                if (Flat(p, pad.target) < 7f && Mathf.Abs(p.y - pad.target.y) < 6f) return "padlanding";
            }
            foreach (var z in NavBake.NoInteractableZones)
                if (p.x >= z.x && p.x <= z.z && p.z >= z.y && p.z <= z.w) return "gateroad";
            if (Locations.Data != null)
                foreach (var l in Locations.Data.locations)
                {
                    if (l.kind == "door" && Flat(p, new Vector3(l.x, 0, l.z)) < 10f) return "door";
                    if (l.kind == "loot" && (new Vector3(l.x, l.y, l.z) - p).magnitude < 8f) return "guaranteed";
                    if (l.kind == "reserve" && Flat(p, new Vector3(l.x, 0, l.z)) < l.r && p.y >= l.cy) return "reserve:" + l.id;
                }
            return null;
        }
        /// <summary>
        /// Horizontal (XZ) distance that ignores height.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) { float x = a.x - b.x, z = a.z - b.z; return Mathf.Sqrt(x * x + z * z); }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, either a matching stage sceneDef or an active
        /// scene named "pelvitia" is enough.
        /// </summary>
        static bool IsPelvitia()
        {
            return Stage.instance != null && Stage.instance.sceneDef == PelvitiaPlugin.Def
                   || UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "pelvitia";
        }

        /// <summary>
        /// True only while the original PopulateScene runs with a loaded node field. It gates the
        /// TrySpawnObject hook.
        /// </summary>
        static bool active;

        public static void Install()
        {
            // Order matters: Load and Begin run before orig so state is fresh for every spawn
            // request. The finally clears active and writes the summary even if orig throws.
            On.RoR2.SceneDirector.PopulateScene += (orig, self) =>
            {
                bool go = false;
                // Any failure in Load or Begin leaves go false, so the stage falls back to vanilla
                // placement instead of using half-initialised state.
                try { if (Enabled && IsPelvitia()) { Load(); go = Nodes.Count > 0; if (go) Begin(self); } }
                catch (Exception e) { PelvitiaPlugin.Log("LOOTNET begin failed " + e); go = false; }
                active = go;
                // Every request the director makes during this call passes through the
                // TrySpawnObject hook below.
                try { orig(self); }
                finally { if (active) { active = false; try { End(); } catch (Exception e) { PelvitiaPlugin.Log("LOOTNET end failed " + e.Message); } } }
            };
            On.RoR2.DirectorCore.TrySpawnObject += (orig, self, req) =>
            {
                // Only Random-mode requests are redirected; Direct and other modes pass straight
                // through.
                if (!active || req == null || req.placementRule == null || req.placementRule.placementMode != DirectorPlacementRule.PlacementMode.Random) return orig(self, req);
                var isc = req.spawnCard as InteractableSpawnCard;
                // Only interactable cards with no required node flags and the ground graph are
                // redirected. Air-graph or flag-restricted cards keep vanilla placement.
                if (isc == null || isc.requiredFlags != RoR2.Navigation.NodeFlags.None || isc.nodeGraphType != RoR2.Navigation.MapNodeGroup.GraphType.Ground) return orig(self, req);
                // Any exception inside Place falls back to the unmodified request.
                try { return Place(orig, self, req, isc); }
                catch (Exception e) { PelvitiaPlugin.Log("LOOTNET place failed " + e.Message); return orig(self, req); }
            };
        }

        /// <summary>
        /// One record per successful redirected spawn this scene, cleared by Begin.
        /// </summary>
        public static readonly List<Rec> Placed = new List<Rec>();
        public sealed class Rec { public string card; public int cat, node, cost, vt; public Vector3 p; }
        public static string LastSummary = "";
        /// <summary>
        /// Seen counts requests Place handled. Fallbacks counts those it handed back to vanilla
        /// placement after exhausting every category.
        /// </summary>
        public static int Fallbacks, Seen;

        /// <summary>
        /// Credits and placement counts per category for the current scene, reset by Begin.
        /// </summary>
        static readonly float[] spent = new float[5];
        static readonly int[] count = new int[5];
        /// <summary>
        /// Running totals used for PickCat targets and the tier-2 cap.
        /// </summary>
        static float spentTotal, spentTier2; static int countTier2;
        /// <summary>
        /// Begin seeds this with guaranteed loot positions, and each success adds its node, so
        /// Spacing keeps placements apart from both.
        /// </summary>
        static readonly List<Vector3> taken = new List<Vector3>(); // guaranteed loot + placed
        /// <summary>
        /// Placement count per roof patch id; only category 0 writes it.
        /// </summary>
        static readonly Dictionary<int, int> perPatch = new Dictionary<int, int>();
        /// <summary>
        /// The anchor persists across scenes via DontDestroyOnLoad and is reused as the Direct
        /// spawn target for every placement.
        /// </summary>
        static SceneDirector director; static Transform anchor;
        /// <summary>
        /// Reads SceneDirector's teleporterInstance by reflection. If the field is not found this
        /// is null and Place uses a far-below teleporter position.
        /// </summary>
        static readonly System.Reflection.FieldInfo fTp = typeof(SceneDirector).GetField("teleporterInstance", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
        public static int SealedSkips;
        /// <summary>
        /// Keyed by node id. Begin and Load do not clear it, so a verdict stays cached for that id
        /// in later scenes.
        /// </summary>
        static readonly Dictionary<int, bool> sealedCache = new Dictionary<int, bool>();

        static void Begin(SceneDirector sd)
        {
            // Resets per-scene bookkeeping. sealedCache and SealedSkips are deliberately not part
            // of this reset.
            director = sd; Placed.Clear(); taken.Clear(); perPatch.Clear(); Fallbacks = Seen = 0; spentTotal = 0;
            spentTier2 = 0; countTier2 = 0;
            for (int i = 0; i < 5; i++) { spent[i] = 0; count[i] = 0; }
            foreach (var l in Locations.Kind("loot")) taken.Add(new Vector3(l.x, l.y, l.z));
            // Unity's overloaded bool check means a destroyed anchor is recreated too.
            if (!anchor) { var go = new GameObject("PelvitiaLootNetAnchor"); Object.DontDestroyOnLoad(go); anchor = go.transform; }
        }

        static GameObject Place(On.RoR2.DirectorCore.orig_TrySpawnObject orig, DirectorCore self, DirectorSpawnRequest req, InteractableSpawnCard isc)
        {
            Seen++;
            // Human-hull cards accept clearance 1 or 2. Every other hull needs clearance 2, so clr
            // 1 nodes only ever receive Human-hull cards.
            int minClr = isc.hullSize == HullClassification.Human ? 1 : 2;
            // True for every hull except Human and Golem. Those cards are kept off roof nodes and
            // vt 2 nodes below.
            bool allowAirborne = isc.hullSize != HullClassification.Human && isc.hullSize != HullClassification.Golem;
            var tpGo = director && fTp != null ? fTp.GetValue(director) as GameObject : null;
            // Without a teleporter, y = -9999 makes the 12 m vertical test in Free fail, so
            // teleporter clearance blocks nothing.
            Vector3 tpPos = tpGo ? tpGo.transform.position : new Vector3(0f, -9999f, 0f);
            // Requests without an rng get a fixed seed of 1, so such requests draw the same
            // sequence each time.
            var rng = req.rng ?? new Xoroshiro128Plus(1);
            // cost is floored at 1
            float cost = Mathf.Max(1, isc.directorCreditCost);
            // S is the projected total spend including this card. It drives the category targets
            // in PickCat and the tier-2 cap.
            float S = spentTotal + cost;
            var tried = new bool[5];
            // At most five category attempts. Each chosen category is marked tried so PickCat
            // excludes it on the next attempt.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                int ci = PickCat(rng, S, cost, tried);
                if (ci < 0) break;
                tried[ci] = true;
                var list = byCat[ci];
                // 60 random draws with replacement, so a small list can see the same node several
                // times and still fail.
                for (int tries = 0; tries < 60; tries++)
                {
                    var n = list[rng.RangeInt(0, list.Count)];
                    if (n.clr < minClr || !Free(n, tpPos)) continue;
                    if (allowAirborne && (n.cat == 0 || n.vt == 2)) continue; // large hulls stay off roofs and double-jump spots
                    if (Sealed(n)) continue; // stranded node inside a sealed building
                    // Example: spentTotal 40 and cost 15 give S = 55 and a cap of 0.2 × 55 = 11.
                    // With spentTier2 at 0, 0 + 15 > 11 rejects the vt 2 node, so any card costing
                    // more than 20% of S cannot take the first tier-2 spot.
                    if (n.vt == 2 && spentTier2 + cost > Tier2Cap * S) continue;
                    // The random yaw varies the facing of each spawned object.
                    anchor.position = n.p;
                    anchor.rotation = Quaternion.Euler(0f, rng.RangeFloat(0f, 360f), 0f);
                    var rule = req.placementRule;
                    var mode = rule.placementMode; var tgt = rule.spawnOnTarget;
                    // The request temporarily becomes a Direct spawn on the anchor. orig is the
                    // original TrySpawnObject, so the call does not re-enter this hook.
                    rule.placementMode = DirectorPlacementRule.PlacementMode.Direct; rule.spawnOnTarget = anchor;
                    GameObject go;
                    try { go = orig(self, req); }
                    finally { rule.placementMode = mode; rule.spawnOnTarget = tgt; }
                    // A null result counts as a failed attempt, and the loop moves on to the next
                    // draw.
                    if (go)
                    {
                        // Bookkeeping happens only after a successful spawn, so failed attempts
                        // neither consume budget nor block neighbouring nodes.
                        taken.Add(n.p); spent[ci] += cost; if (n.vt == 2) { spentTier2 += cost; countTier2++; } count[ci]++; spentTotal += cost;
                        if (ci == 0) perPatch[n.patch] = perPatch.TryGetValue(n.patch, out int c) ? c + 1 : 1;
                        // Records the spawned object's actual position, which can differ from the
                        // node position.
                        Placed.Add(new Rec { card = isc.name, cat = ci, vt = n.vt, node = n.id, cost = (int)cost, p = go.transform.position });
                        PelvitiaPlugin.Log("LOOTPLACE " + Placed.Count + " " + isc.name + " cost=" + cost
                            + " cat=" + Cats[ci] + " vt=" + n.vt + " node=" + n.id + " patch=" + n.patch + " at " + go.transform.position.ToString("F1"));
                        return go;
                    }
                }
            }
            // Reached only when every category has either been tried or scored zero.
            Fallbacks++;
            PelvitiaPlugin.Log("LOOTNET fallback to vanilla placement for " + isc.name + " (hull " + isc.hullSize + ")");
            return orig(self, req);
        }

        /// <summary>
        /// Score = remaining target (weight × S − spent, floored at 0) plus a small
        /// weight-proportional term. Example: street weight 0.5, S = 100, spent 30, cost 10 gives
        /// 20 + 0.75 = 20.75. If street had spent 60, it would keep only 0.75. A roulette draw over
        /// the scores then picks the category.
        /// </summary>
        static int PickCat(Xoroshiro128Plus rng, float S, float cost, bool[] tried)
        {
            // credit-aware fill-to-target: each category tracks its planned share; once a
            // category is over target it keeps a small chance proportional to its weight.
            // tried[] stops endless retries.
            var score = new float[5]; float tot = 0;
            for (int i = 0; i < 5; i++)
            {
                // Tried, empty or zero-weight categories get score 0 and cannot be picked.
                if (tried[i] || byCat[i].Count == 0 || Weights[i] <= 0) continue;
                score[i] = Mathf.Max(0f, Weights[i] * S - spent[i]) + 0.15f * Weights[i] * cost;
                tot += score[i];
            }
            // -1 tells Place to stop trying categories and fall back.
            if (tot <= 0) return -1;
            float pick = rng.nextNormalizedFloat * tot;
            for (int i = 0; i < 5; i++)
            {
                if (score[i] <= 0) continue;
                if (pick < score[i]) return i;
                pick -= score[i];
            }
            // Covers floating-point rounding where pick is not below any running remainder; it
            // returns the last positive-score category.
            for (int i = 4; i >= 0; i--) if (score[i] > 0) return i;
            return -1;
        }

        /// <summary>True if this node sits inside a sealed building. Only checked while
        /// PickupGuard is enabled, cached per node.</summary>
        static bool Sealed(Node n)
        {
            // With PickupGuard off, nothing is checked and nothing is cached.
            if (!PickupGuard.Enabled) return false;
            if (!sealedCache.TryGetValue(n.id, out bool s))
            {
                string why = "";
                // Probes 0.3 m above the node. An exception counts as not sealed, and that verdict
                // is cached too.
                try { s = PickupGuard.Stuck(n.p + Vector3.up * 0.3f, out why); } catch { s = false; }
                sealedCache[n.id] = s;
                if (s) PelvitiaPlugin.Log("LOOTNET node " + n.id + " at " + n.p.ToString("F1") + " is inside a sealed building: never used (" + why + ")");
            }
            // Counts every rejection, including cache hits, so this can exceed the number of
            // sealed nodes.
            if (s) SealedSkips++;
            return s;
        }

        static bool Free(Node n, Vector3 tp)
        {
            // Example with TeleporterClear 15: a node 10 m away horizontally and 5 m below the
            // teleporter is rejected, but one 20 m below is accepted.
            if (Flat(n.p, tp) < TeleporterClear && Mathf.Abs(n.p.y - tp.y) < 12f) return false;
            float r2 = Spacing * Spacing;
            // Full 3D distance, squared. With Spacing 9, any taken point closer than 81 m² squared
            // distance blocks the node.
            foreach (var t in taken) if ((t - n.p).sqrMagnitude < r2) return false;
            // Roof nodes only. Once a patch holds RoofPatchCap placements, its remaining nodes are
            // refused for the rest of the scene.
            if (n.cat == 0 && perPatch.TryGetValue(n.patch, out int c) && c >= RoofPatchCap) return false;
            return true;
        }

        static void End()
        {
            var sb = new StringBuilder();
            // Each category is rendered as "name=count/credits cr".
            for (int i = 0; i < 5; i++) sb.Append(Cats[i]).Append('=').Append(count[i]).Append('/').Append(spent[i].ToString("0", CI)).Append("cr ");
            LastSummary = "placed=" + Placed.Count + " of " + Seen + " random interactables, fallbacks=" + Fallbacks
                + " credits=" + spentTotal.ToString("0", CI) + " tier2(double-jump spots)=" + countTier2 + "/" + spentTier2.ToString("0", CI) + "cr | " + sb.ToString().Trim();
            // Without a run instance, the seed logs as "?" and the stage clear count as -1.
            PelvitiaPlugin.Log("LOOTSUM " + LastSummary + " (run seed " + (Run.instance ? Run.instance.seed.ToString() : "?") + ", stageClearCount " + (Run.instance ? Run.instance.stageClearCount : -1) + ")");
        }

        // ====================== analysis bake ======================
        // Sample the walkable top surface every 3 m, flood reachability from the spawn,
        // classify the samples, drop cluttered / covered spots, and write LootNodes.csv and
        // samples_debug.csv. Nothing here changes the gameplay scene.
        static long K(int x, int z) { return ((long)x << 32) ^ (uint)z; }

        /// <summary>
        /// One raycast hit kept as a walkable sample. ix/iz are 3 m grid indices and head is the
        /// headroom to the surface above. tier is 0 for unreached, 1 for normal-kit reach and 2 for
        /// mobility-only reach. why holds the reason a sample was dropped.
        /// </summary>
        sealed class S { public float x, y, z, ny, head; public int ix, iz; public int cat = -1, patch = -1; public bool reach, roof, elig, water; public int tier; public string why; }

        /// <summary>
        /// Minimum distance from (x, z) to the edges of Recon.WallPoly, treated as closed because
        /// the last vertex wraps to the first. Each edge is handled as a segment by clamping the
        /// projection t to 0..1; the 1e-4 floor avoids dividing by zero on a zero-length edge.
        /// </summary>
        static float WallDist(float x, float z)
        {
            var poly = Recon.WallPoly; float m = float.MaxValue; Vector2 p = new Vector2(x, z);
            for (int i = 0; i < poly.Length; i++)
            {
                Vector2 a = poly[i], b = poly[(i + 1) % poly.Length] - a;
                float t = Mathf.Clamp01(Vector2.Dot(p - a, b) / Mathf.Max(1e-4f, b.sqrMagnitude));
                m = Mathf.Min(m, ((a + b * t) - p).magnitude);
            }
            return m;
        }

        /// <summary>
        /// Hits at or below this height are never kept as samples.
        /// </summary>
        public static float FloorY = -4f;

        /// <summary>Reachability limits for the flood. JumpUp is recomputed from the
        /// survivor kit at bake time.</summary>
        public static float JumpUp = 2.4f, JumpH = 4.0f, GapH = 5.0f, DropH = 6.5f;
        /// <summary>
        /// Limits for the second flood pass, which also searches a 3-cell radius instead of 2.
        /// </summary>
        public static float JumpUp2 = 6.0f, JumpH2 = 6.0f, GapH2 = 8.0f; // double jump / mobility skill

        /// <summary>
        /// Errors come back as a returned string with the stack trace flattened onto one line, so
        /// the caller gets a message instead of an exception.
        /// </summary>
        public static string Bake(string tag)
        {
            try { return BakeImpl(tag); }
            catch (Exception e) { PelvitiaPlugin.Log("LOOTBAKE failed " + e); return "LOOTBAKE failed " + e.GetType().Name + " " + e.Message + " @ " + (e.StackTrace ?? "").Replace("\n", " | "); }
        }

        static string BakeImpl(string tag)
        {
            float tA = Time.realtimeSinceStartup;
            // Every raycast, linecast and capsule check in the bake uses only this world layer.
            int wm = (int)RoR2.LayerIndex.world.mask;
            Vector3 up = Vector3.up;
            float gAbs = Mathf.Abs(Physics.gravity.y);
            // Vanilla jump: the lowest baseJumpPower across the kit. Min, not average: something
            // unreachable by part of the kit is useless as guaranteed loot.
            float kitMin = 99f;
            var kitParts = new List<string>();
            foreach (string bn in new[] { "CommandoBody", "HuntressBody", "ToolbotBody", "TreebotBody", "CrocoBody", "CaptainBody", "EngiBody", "MageBody" })
            {
                var bp = BodyCatalog.FindBodyPrefab(bn);
                var cb = bp ? bp.GetComponent<CharacterBody>() : null;
                if (cb) { kitMin = Mathf.Min(kitMin, cb.baseJumpPower); kitParts.Add(bn.Replace("Body", "") + "=" + cb.baseJumpPower.ToString("0.#", CI)); }
            }
            // Apex height is v² / (2g). Example: jump power 16 and gravity 32 give 256 / 64 = 4.0
            // m, and JumpUp = 4.0 − 0.8 = 3.2 m. If no body prefab is found, kitMin stays at 99
            // and the fixed apex is used.
            float vJ = kitMin < 90 && gAbs > 0 ? kitMin * kitMin / (2 * gAbs) : 3.75f;
            // JumpUp never drops below 1.2 m, whatever the kit.
            JumpUp = Mathf.Max(1.2f, vJ - 0.8f);
            // 1. cast from above, keep up-facing hits with head room above the floor
            var cols = new Dictionary<long, List<S>>();
            var all = new List<S>();
            var under = new Dictionary<long, float>();
            // Scans 421 × 426 columns at 3 m spacing. Columns that are neither inside the wall nor
            // playable, or that lie beyond the gate forest, are skipped.
            for (int gx = -200; gx <= 220; gx++)
                for (int gz = -280; gz <= 145; gz++)
                {
                    float wx = gx * 3f, wz = gz * 3f;
                    if (!Recon.InsideWall(wx, wz) && !Recon.Playable(wx, wz)) continue;
                    if (Recon.BeyondGateForest(wx, wz)) continue;
                    var ro = new Vector3(wx, 260f, wz);
                    float cap = 9999f;
                    List<S> col = null;
                    // Up to 10 stacked surfaces per column. Each ray restarts 0.05 m below the
                    // previous hit, and cap remembers the surface above so headroom can be
                    // measured.
                    for (int layer = 0; layer < 10; layer++)
                    {
                        if (!Physics.Raycast(ro, Vector3.down, out var rh, ro.y + 40f, wm, QueryTriggerInteraction.Ignore)) break;
                        // under keeps the topmost hit of each column whether or not it is
                        // walkable. The open-field and rock-foot tests later read it as overhead
                        // geometry.
                        if (layer == 0) under[K(gx, gz)] = rh.point.y;
                        // Keeps faces no steeper than about 56.6° (normal.y ≥ 0.55) with at least
                        // 2 m of headroom. The first hit always passes the headroom test because
                        // cap starts at 9999.
                        if (rh.normal.y >= 0.55f && cap - rh.point.y >= 2f && rh.point.y > FloorY)
                        {
                            var s = new S { x = wx, y = rh.point.y, z = wz, ny = rh.normal.y, head = cap - rh.point.y, ix = gx, iz = gz };
                            if (col == null) cols[K(gx, gz)] = col = new List<S>();
                            col.Add(s); all.Add(s);
                        }
                        cap = rh.point.y;
                        ro = rh.point - up * 0.05f;
                    }
                }
            // Each traversal pad links its launch cell to its landing cell as an ordinary edge.
            float tB = Time.realtimeSinceStartup;
            var padEdges = new Dictionary<S, List<S>>();
            int padN = 0;
            foreach (var pad in Traversal.Pads)
            {
                // Launch cell is the nearest sample within 4.5 m horizontally and 2.5 m
                // vertically. The landing first tries a tight search, then a wider one allowing 16
                // m of height difference.
                var F = NearestSample(pad.at, 4.5f, 2.5f);
                var L = NearestSample(pad.target, 6f, 4f) ?? NearestSample(pad.target, 9f, 16f);
                if (F == null || L == null) { PelvitiaPlugin.Log("LOOTBAKE pad " + pad.id + " unresolved from=" + (F != null) + " to=" + (L != null)); continue; }
                List<S> outs;
                if (!padEdges.TryGetValue(F, out outs)) padEdges[F] = outs = new List<S>();
                // Edges are one-way, from launch to landing, matching how a pad moves the player.
                outs.Add(L);
                padN++;
            }
            long tests = 0;
            // pass 1: normal-kit reach, seeded from the spawn
            var spawn = NearestSample(new Vector3(27.5f, 0f, -495f), 6f, 10f);
            var queue = new Queue<S>();
            if (spawn != null) { spawn.tier = 1; queue.Enqueue(spawn); }
            // A radius of 2 cells means neighbours up to 6 m away on each axis.
            Flood(queue, 1, JumpUp, JumpH, GapH, 2);
            // pass 2: mobility-skill tier (double jump etc.). Seeded only from pass-1 reached
            // cells, so normal-kit routes are never polluted.
            var queue2 = new Queue<S>();
            foreach (var s in all) if (s.tier == 1) queue2.Enqueue(s);
            // Flood skips samples whose tier is already set, so pass 2 only marks samples pass 1
            // missed, as tier 2.
            Flood(queue2, 2, JumpUp2, JumpH2, GapH2, 3);
            // reach means normal-kit reach only. The roof and plaza neighbourhood tests below
            // therefore ignore tier-2 samples.
            foreach (var s in all) s.reach = s.tier == 1;
            float tC = Time.realtimeSinceStartup;
            // 2. classify
            int[] reachCat = new int[5]; var cells = new HashSet<long>[5];
            for (int i = 0; i < 5; i++) cells[i] = new HashSet<long>();
            int roofReached = 0, roofTier2 = 0, roofUnreached = 0;
            // The neighbourhood is a 9 × 9 window, ±12 m around the sample.
            foreach (var s in all) // roof: a lower floor 3 m+ below in the same column, and a reached sample 3 m+ below nearby
            {
                bool ceil = false;
                if (cols.TryGetValue(K(s.ix, s.iz), out var col))
                    foreach (var o in col) if (!ReferenceEquals(o, s) && o.y < s.y - 3f) { ceil = true; break; }
                if (!ceil) continue;
                for (int a = -4; a <= 4 && !s.roof; a++) for (int b = -4; b <= 4 && !s.roof; b++)
                        if (cols.TryGetValue(K(s.ix + a, s.iz + b), out var col2))
                            foreach (var o in col2) if (o.reach && o.y < s.y - 3f) { s.roof = true; break; }
            }
            // 2a. terrace demotion: connected elevated sheets larger than 2500 m2 are
            // terraces and slopes, not roofs.
            var done = new HashSet<S>();
            int terraceSamples = 0;
            foreach (var start in all)
            {
                if (!start.roof || done.Contains(start)) continue;
                var comp = new List<S>();
                var st = new Stack<S>();
                st.Push(start); done.Add(start);
                while (st.Count > 0)
                {
                    var s = st.Pop(); comp.Add(s);
                    for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
                        {
                            if (!cols.TryGetValue(K(s.ix + dx, s.iz + dz), out var col)) continue;
                            foreach (var o in col)
                                if (o.roof && !done.Contains(o) && Mathf.Abs(o.y - s.y) <= 0.8f) { done.Add(o); st.Push(o); }
                        }
                }
                // Each sample stands for 9 m², so a component of 278 or more samples (2502 m²) is
                // demoted.
                if (comp.Count * 9f > 2500f)
                {
                    foreach (var s in comp) s.roof = false;
                    terraceSamples += comp.Count;
                }
            }
            PelvitiaPlugin.Log("LOOTBAKE terrace samples (elevated sheets > 2500 m2, treated as ground) = " + terraceSamples);
            foreach (var s in all)
            {
                // Roof tallies for the log are taken before any samples are dropped.
                if (s.roof) { if (s.tier == 1) roofReached++; else if (s.tier == 2) roofTier2++; else roofUnreached++; }
                // A sample less than 0.3 m above the water surface counts as wet and later gets
                // the "water" reason.
                if (Water.Over(s.x, s.z, out float wy)) { if (s.y < wy + 0.3f) s.water = true; }
                bool inWall = Recon.InsideWall(s.x, s.z);
                // Outside the wall, only samples within 85 m horizontally of this fixed point
                // count, and they become the rock category.
                bool isRock = !inWall && Flat(new Vector3(s.x, 0f, s.z), new Vector3(209f, 0f, -643.5f)) <= 85f;
                if (!inWall && !isRock) { s.why = "outside"; continue; }
                // Tier 2 samples continue from here; only samples unreached by both passes are
                // dropped.
                if (s.tier == 0) { s.why = s.roof ? "roof-unreachable" : "unreachable"; continue; }
                // Precedence: rock, then the fixed rectangle, then roof. Everything else is split
                // by neighbourhood density.
                if (isRock) s.cat = 4;
                else if (s.x >= 195f && s.x <= 322f && s.z >= 24f && s.z <= 116f) s.cat = 3;
                else if (s.roof) s.cat = 0;
                else
                {
                    int windowCells = 0, near = 0;
                    for (int dx = -5; dx <= 5; dx++) for (int dz = -5; dz <= 5; dz++)
                        {
                            windowCells++;
                            if (!cols.TryGetValue(K(s.ix + dx, s.iz + dz), out var col)) continue;
                            foreach (var o in col)
                                if (o.reach && Mathf.Abs(o.y - s.y) <= 1.5f) { near++; break; }
                        }
                    // The 11 × 11 window holds 121 cells, so plaza needs at least 103 cells with a
                    // reached sample within 1.5 m of this height. Fewer makes the sample street.
                    s.cat = near >= 0.85f * windowCells ? 2 : 1;
                }
                // open-field cap: ground spawns need raised geometry (3..35 m above, away from
                // the outer wall) in at least 28 cells within a 30 m radius.
                if (s.cat == 1 || s.cat == 2)
                {
                    // The disc of radius 10 cells (30 m) has 317 cells. Counting stops at 28 hits,
                    // and topmost surfaces within 8 m of the outer wall do not count.
                    int hit = 0;
                    for (int dx = -10; dx <= 10 && hit < 28; dx++) for (int dz = -10; dz <= 10 && hit < 28; dz++)
                        {
                            if (dx * dx + dz * dz > 100) continue;
                            if (!under.TryGetValue(K(s.ix + dx, s.iz + dz), out float fl)) continue;
                            if (fl < s.y + 3f || fl > s.y + 35f) continue;
                            if (WallDist((s.ix + dx) * 3f, (s.iz + dz) * 3f) <= 8f) continue; // it is the wall
                            hit++;
                        }
                    if (hit < 28) { s.why = "open-field"; s.cat = -1; continue; }
                }
                if (s.cat >= 1 && s.cat <= 3)
                {
                    // Street, plaza and the rectangle category all drop within 14 m of the wall.
                    // Roof and rock samples skip both of these tests.
                    if (WallDist(s.x, s.z) < 14f)
                    {
                        s.why = "wall-border"; s.cat = -1; continue;
                    }
                    bool nearRock = false;
                    for (int dx = -6; dx <= 6 && !nearRock; dx++)
                        for (int dz = -6; dz <= 6 && !nearRock; dz++)
                        {
                            if (dx * dx + dz * dz > 36) continue;
                            // Rock foot means some column within 6 cells (18 m) has its topmost
                            // surface 40 m or more above the sample.
                            if (under.TryGetValue(K(s.ix + dx, s.iz + dz), out float fl) && fl >= s.y + 40f) nearRock = true;
                        }
                    if (nearRock) { s.why = "rock-foot"; s.cat = -1; continue; }
                }
                // Area and 20 m cell counts are taken here, before the gate-road, water and slope
                // filters. The planning weights therefore reflect reachable area, not only
                // eligible spots.
                reachCat[s.cat]++; cells[s.cat].Add(K(Mathf.FloorToInt(s.x / 20f), Mathf.FloorToInt(s.z / 20f)));
                foreach (var z in NavBake.NoInteractableZones) if (s.x >= z.x && s.x <= z.z && s.z >= z.y && s.z <= z.w) s.why = "gateroad";
                // Eligible spots need a slope of about 25.8° or less (normal.y ≥ 0.9) and at least
                // 3.2 m of headroom.
                if (s.why == null) { if (s.water) s.why = "water"; else if (s.ny < 0.9f || s.head < 3.2f) s.why = "slope-or-low"; else s.elig = true; }
            }
            // patch ids: one per connected run of reached roof cells
            int patchN = 0;
            foreach (var s in all)
            {
                // Runs after terrace demotion, so demoted sheets get no patch. Tier 2 roofs do get
                // patches.
                if (!s.roof || s.tier == 0 || s.patch >= 0) continue;
                s.patch = patchN++;
                var st = new Stack<S>();
                st.Push(s);
                while (st.Count > 0)
                {
                    var c = st.Pop();
                    for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
                        {
                            if (!cols.TryGetValue(K(c.ix + dx, c.iz + dz), out var col)) continue;
                            foreach (var o in col)
                                if (o.roof && o.tier != 0 && o.patch < 0 && Mathf.Abs(o.y - c.y) <= 0.8f) { o.patch = s.patch; st.Push(o); }
                        }
                }
            }
            // 2b. renderable clutter: rasterize the static pack and the live recon foliage
            // renderers into point samples around eligible cells.
            int renderDrop = 0, foliageDrop = 0, fenceDrop = 0;
            // 2 m buckets within ±2 buckets of any eligible sample. Only rasterised points in
            // these buckets are kept, which bounds memory.
            var near2 = new HashSet<long>();
            var rpts = new Dictionary<long, List<Vector3>>(); // all renderable points
            var vpts = new Dictionary<long, List<Vector3>>(); // foliage only
            var fpts = new Dictionary<long, List<Vector3>>(); // alpha "obj" materials (fences)
            foreach (var s in all) if (s.elig)
                    for (int dx = -2; dx <= 2; dx++) for (int dz = -2; dz <= 2; dz++)
                            near2.Add(K(Mathf.FloorToInt(s.x / 2f) + dx, Mathf.FloorToInt(s.z / 2f) + dz));
            // Stores q under its 2 m bucket, but only if that bucket is near an eligible sample.
            void Keep(Dictionary<long, List<Vector3>> d, Vector3 q)
            {
                long k = K(Mathf.FloorToInt(q.x / 2f), Mathf.FloorToInt(q.z / 2f));
                if (!near2.Contains(k)) return;
                if (!d.TryGetValue(k, out var l)) d[k] = l = new List<Vector3>();
                l.Add(q);
            }
            // Barycentric triangle rasterizer.
            void Raster(Vector3 va, Vector3 vb, Vector3 vc, int kind)
            {
                // Triangles centred above 150 m are skipped. Triangles with a longest edge under 6
                // m are skipped unless their centroid bucket is near a sample; larger ones are
                // sampled because they can span a near bucket.
                Vector3 mid = (va + vb + vc) / 3f;
                if (mid.y > 150f) return;
                float e = Mathf.Max((vb - va).magnitude, Mathf.Max((vc - va).magnitude, (vc - vb).magnitude));
                if (e < 6f && !near2.Contains(K(Mathf.FloorToInt(mid.x / 2f), Mathf.FloorToInt(mid.z / 2f)))) return;
                // Roughly a 0.5 m lattice, capped at 160 subdivisions. Example: a longest edge of
                // 3.2 m gives n = 7 and (8 × 9) / 2 = 36 points; n = 1 emits only the centroid.
                int n = Mathf.Clamp(Mathf.CeilToInt(e / 0.5f), 1, 160);
                for (int i = 0; i <= n; i++) for (int j = 0; j <= n - i; j++)
                    {
                        var q = n == 1 ? mid : va + (vb - va) * (i / (float)n) + (vc - va) * (j / (float)n);
                        Keep(rpts, q);
                        if (kind == 1) Keep(vpts, q); else if (kind == 2) Keep(fpts, q);
                    }
            }
            var pk = StageBuilder.Pack;
            if (pk != null)
            {
                foreach (var g in pk.groups)
                {
                    if (g.group == "sky" || g.pos == null || g.idx == null) continue;
                    string mat = pk.materials[g.mat].name;
                    if (Water.IsWaterMaterial(mat) || mat.StartsWith("sa00zback")) continue;
                    var pos = g.pos; var idx = g.idx;
                    bool alpha = pk.materials[g.mat].alpha;
                    // Kind 1 is alpha foliage (canopy), kind 2 is other alpha materials named with
                    // "obj" (fences), and kind 0 is everything else. All kinds also feed rpts.
                    int kind = alpha && FoliageSnap.IsFoliage(mat) ? 1 : (alpha && mat.Contains("obj")) ? 2 : 0;
                    // idx holds vertex triples, and pos is a flat x,y,z array indexed by vertex ×
                    // 3.
                    for (int t = 0; t + 2 < idx.Length; t += 3)
                        Raster(new Vector3(pos[idx[t] * 3], pos[idx[t] * 3 + 1], pos[idx[t] * 3 + 2]),
                            new Vector3(pos[idx[t + 1] * 3], pos[idx[t + 1] * 3 + 1], pos[idx[t + 1] * 3 + 2]),
                            new Vector3(pos[idx[t + 2] * 3], pos[idx[t + 2] * 3 + 1], pos[idx[t + 2] * 3 + 2]), kind);
                }
            }
            // Live recon trees and recon foliage renderers count as canopy.
            int reconTris = 0;
            foreach (var mf in Object.FindObjectsOfType<MeshFilter>())
            {
                var mr = mf.GetComponent<MeshRenderer>(); var msh = mf.sharedMesh;
                // Reading mesh vertices requires a readable mesh, so non-readable meshes are
                // skipped.
                if (mr == null || msh == null || !msh.isReadable || mr.sharedMaterial == null) continue;
                string mn = mr.sharedMaterial.name;
                if (!mn.StartsWith("recon_tree_") && (!mn.StartsWith("recon_") || !FoliageSnap.IsFoliage(mn))) continue;
                Vector3[] vs = msh.vertices; int[] tris = msh.triangles; Transform tr = mf.transform;
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    Raster(tr.TransformPoint(vs[tris[t]]), tr.TransformPoint(vs[tris[t + 1]]), tr.TransformPoint(vs[tris[t + 2]]), 1);
                    reconTris++;
                }
            }
            // Canopy means a foliage point within 3 m horizontally and 0.3 to 15 m above. Fence
            // means a fence point within 2.5 m and from 0.5 m below to 4 m above. Canopy is tested
            // first.
            foreach (var s in all) if (s.elig) { if (Near(vpts, s, 3f, 0.3f, 15f) > 0) { s.elig = false; s.why = "under-canopy"; foliageDrop++; } else if (Near(fpts, s, 2.5f, -0.5f, 4f) > 0) { s.elig = false; s.why = "fence"; fenceDrop++; } }
            // Any renderable point within 1.3 m horizontally and 0.3 to 3.2 m above makes the spot
            // cluttered.
            foreach (var s in all) if (s.elig) if (Clutter(s, 1.3f) > 0) { s.elig = false; s.why = "render-clutter"; renderDrop++; }
            // A deterministic order derived from grid indices and height replaces scan order.
            // Thinning then does not favour one corner of the map, and the same scene yields the
            // same nodes.
            var order = all.Where(s => s.elig).OrderBy(s => (uint)(s.ix * 73856093 ^ s.iz * 19349663 ^ (int)(s.y * 10f) * 83492791)).ToList();
            var grid = new Dictionary<long, List<S>>();
            var kept = new List<KeyValuePair<S, int>>();
            foreach (var c in order)
            {
                // A 6 m bucket grid; checking the 3 × 3 neighbourhood covers the 5.5 m radius
                // below.
                int gx = Mathf.FloorToInt(c.x / 6f), gz = Mathf.FloorToInt(c.z / 6f);
                bool crowded = false;
                for (int dx = -1; dx <= 1 && !crowded; dx++)
                    for (int dz = -1; dz <= 1 && !crowded; dz++)
                    {
                        if (!grid.TryGetValue(K(gx + dx, gz + dz), out var cell)) continue;
                        // A kept sample closer than 5.5 m horizontally (30.25 = 5.5²) and within 3
                        // m vertically makes this one crowded.
                        foreach (var o in cell) { float d2 = (o.x - c.x) * (o.x - c.x) + (o.z - c.z) * (o.z - c.z); if (d2 < 30.25f && Mathf.Abs(o.y - c.y) < 3f) { crowded = true; break; } }
                    }
                if (crowded) continue;
                // clearance: 1 = small interactables fit, 2 = large ones fit too
                var p = new Vector3(c.x, c.y, c.z);
                int clr = 0;
                // Clearance 1 needs flat footing on a 1 m ring and a clear 0.9 m-radius capsule
                // spanning about 0.4 to 3.5 m above the ground.
                if (Footing(c, 1f, 0.3f) && !Physics.CheckCapsule(p + up * 1.3f, p + up * 2.6f, 0.9f, wm, QueryTriggerInteraction.Ignore)) clr = 1;
                // Clearance 2 adds footing on a 1.9 m ring, a clear 1.8 m-radius capsule starting
                // about 0.45 m up, and no clutter within 2.2 m.
                if (clr == 1 && Footing(c, 1.9f, 0.4f) && !Physics.CheckCapsule(p + up * 2.25f, p + up * 3.2f, 1.8f, wm, QueryTriggerInteraction.Ignore) && Clutter(c, 2.2f) == 0) clr = 2;
                // Cramped samples are not added to grid, so they do not block neighbours later in
                // the order.
                if (clr == 0) { c.why = "cramped"; c.elig = false; continue; }
                if (!grid.TryGetValue(K(gx, gz), out var ml)) grid[K(gx, gz)] = ml = new List<S>();
                ml.Add(c);
                kept.Add(new KeyValuePair<S, int>(c, clr));
            }
            float tE = Time.realtimeSinceStartup;
            // planning weight = 0.5 * reachable area share + 0.5 * occupied 20 m cell share
            var reachTot = reachCat.Sum(); var cellTot = cells.Sum(c => c.Count);
            var wts = new float[5];
            // Example: roof has 200 of 1000 counted samples (0.2) and 10 of 40 occupied cells
            // (0.25), giving a weight of 0.5 × 0.2 + 0.5 × 0.25 = 0.225.
            for (int i = 0; i < 5; i++)
                wts[i] = 0.5f * (reachTot > 0 ? (float)reachCat[i] / reachTot : 0) + 0.5f * (cellTot > 0 ? (float)cells[i].Count / cellTot : 0);
            // write
            string dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "LootBake_" + tag);
            Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            // Begins with "#", so Load skips this header line.
            sb.Append("# Pelvitia loot nodes (Pass 05, LootNet.Bake ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CI)).Append("): vanilla single jump ").Append(kitMin.ToString("0.#", CI)).Append(" (").Append(string.Join(" ", kitParts.ToArray())).Append(") gravity ").Append(gAbs.ToString("0.##", CI)).Append(" apex ").Append(vJ.ToString("0.00", CI)).Append(" m -> jump up <= ").Append(JumpUp.ToString("0.00", CI)).Append(" m within ").Append(JumpH).Append(" m, gaps ").Append(GapH).Append(" m, drops ").Append(DropH).Append(" m; vt=2 spots need a double jump / mobility skill (up ").Append(JumpUp2).Append(" m, gaps ").Append(GapH2).Append(" m)\n");
            sb.Append("# measured per category: reachable walkable area m2 / 20m cells: ").Append(string.Join(" ", Enumerable.Range(0, 5).Select(CatArea))).Append("\n");
            // This is the line Load parses into BakedWeights. Names come from Cats, so the order
            // matches on reload.
            sb.Append("#weights ").Append(string.Join(" ", Enumerable.Range(0, 5).Select(CatWeightFine))).Append("\n");
            sb.Append("id,cat,x,y,z,clr,patch,vt\n");
            int id = 0;
            var perCat = new int[5];
            foreach (var k in kept)
            {
                var c = k.Key; perCat[c.cat]++;
                // Column order matches Load's parser. Ids run sequentially in kept order, patch is
                // -1 for non-roofs, and the tier becomes vt (1 or 2, since tier 0 samples never
                // become eligible).
                sb.Append(id++).Append(',').Append(Cats[c.cat]).Append(',').Append(c.x.ToString("0.00", CI)).Append(',').Append(c.y.ToString("0.00", CI)).Append(',').Append(c.z.ToString("0.00", CI)).Append(',').Append(k.Value).Append(',').Append(c.cat == 0 ? c.patch : -1).Append(',').Append(c.tier).Append('\n');
            }
            File.WriteAllText(Path.Combine(dir, "LootNodes.csv"), sb.ToString());
            // samples_debug.csv: full truth at sample resolution (flood tier 0 = unreachable)
            var db = new StringBuilder("x,y,z,reach,roof,cat,elig,why,vt\n");
            foreach (var s in all)
            {
                // The debug file keeps reached samples plus unreached roofs, for inspecting roof
                // reachability.
                if (s.tier == 0 && !s.roof) continue;
                db.Append(s.x.ToString("0.0", CI)).Append(',').Append(s.y.ToString("0.0", CI)).Append(',').Append(s.z.ToString("0.0", CI)).Append(',').Append(s.reach ? 1 : 0).Append(',').Append(s.roof ? 1 : 0).Append(',').Append(s.cat >= 0 ? Cats[s.cat] : "none").Append(',').Append(s.elig ? 1 : 0).Append(',').Append(s.why ?? "").Append(',').Append(s.tier).Append('\n');
            }
            File.WriteAllText(Path.Combine(dir, "samples_debug.csv"), db.ToString());
            string info = "LOOTBAKE renderClutterDropped=" + renderDrop + " underCanopy=" + foliageDrop + " fence=" + fenceDrop + " reconTris=" + reconTris + " renderPts=" + rpts.Values.Sum(l => l.Count) + " samples=" + all.Count + " reached=" + all.Count(s => s.reach) + " roofs reached tier1/tier2/unreached samples=" + roofReached + "/" + roofTier2 + "/" + roofUnreached + " tier2 nodes=" + kept.Count(k => k.Key.tier == 2) + " patches=" + patchN + " pads=" + padN + "/" + Traversal.Pads.Count + " nodes=" + kept.Count + " (" + string.Join(" ", Enumerable.Range(0, 5).Select(CatNodes)) + ") weights " + string.Join(" ", Enumerable.Range(0, 5).Select(CatWeight))
                + " jump=" + kitMin + " g=" + gAbs.ToString("0.0", CI) + " apex=" + vJ.ToString("0.00", CI) + " tests=" + tests + " time sample/flood/classify=" + (tB - tA).ToString("0.0", CI) + "/" + (tC - tB).ToString("0.0", CI) + "/" + (tE - tC).ToString("0.0", CI) + " s -> " + dir;
            PelvitiaPlugin.Log(info);
            return info;

            // Searches the 3 m columns around the rounded index. It returns the horizontally
            // nearest sample within r whose height differs by at most dyMax, or null.
            S NearestSample(Vector3 at, float r, float dyMax)
            {
                S best = null; float bd = r * r;
                int cx = Mathf.RoundToInt(at.x / 3f), cz = Mathf.RoundToInt(at.z / 3f), k = Mathf.CeilToInt(r / 3f);
                for (int dx = -k; dx <= k; dx++) for (int dz = -k; dz <= k; dz++)
                        if (cols.TryGetValue(K(cx + dx, cz + dz), out var col)) foreach (var o in col)
                            {
                                if (Mathf.Abs(o.y - at.y) > dyMax) continue;
                                float d2 = (o.x - at.x) * (o.x - at.x) + (o.z - at.z) * (o.z - at.z);
                                if (d2 < bd) { bd = d2; best = o; }
                            }
                return best;
            }

            // Linecasts in both directions, because a single-direction cast can miss mesh faces
            // seen from behind.
            bool Clear(Vector3 a, Vector3 b) { return !Physics.Linecast(a, b, wm, QueryTriggerInteraction.Ignore) && !Physics.Linecast(b, a, wm, QueryTriggerInteraction.Ignore); }

            // continuous floor between two samples: probes at 1/4, 1/2 and 3/4 of the span must
            // land on walkable ground within the pair's height range
            bool FloorBetween(S a, S b)
            {
                for (int i = 1; i <= 3; i++)
                {
                    float f = i / 4f;
                    // Each probe starts 1.5 m above the higher sample and casts 4.5 m down.
                    var at = new Vector3(Mathf.Lerp(a.x, b.x, f), Mathf.Max(a.y, b.y) + 1.5f, Mathf.Lerp(a.z, b.z, f));
                    if (!Physics.Raycast(at, Vector3.down, out var h, 4.5f, wm, QueryTriggerInteraction.Ignore)) return false;
                    if (h.normal.y < 0.55f) return false;
                    if (h.point.y < Mathf.Min(a.y, b.y) - 0.35f || h.point.y > Mathf.Max(a.y, b.y) + 0.35f) return false;
                }
                return true;
            }

            void Flood(Queue<S> frontier, int tier, float jUp, float jH, float gH, int rad)
            {
                // Breadth-first search. A tier is assigned when a sample is enqueued, so each
                // sample enters a queue at most once across both passes.
                while (frontier.Count > 0)
                {
                    var s = frontier.Dequeue();
                    if (padEdges.TryGetValue(s, out var pe))
                        foreach (var o in pe) if (o.tier == 0) { o.tier = tier; frontier.Enqueue(o); }
                    for (int dx = -rad; dx <= rad; dx++) for (int dz = -rad; dz <= rad; dz++)
                        {
                            if (dx == 0 && dz == 0) continue;
                            if (!cols.TryGetValue(K(s.ix + dx, s.iz + dz), out var col)) continue;
                            bool near = Mathf.Abs(dx) <= 1 && Mathf.Abs(dz) <= 1;
                            float gap = 3f * Mathf.Sqrt(dx * dx + dz * dz);
                            foreach (var o in col)
                            {
                                if (o.tier != 0) continue;
                                float dy = o.y - s.y;
                                bool ok = false;
                                var a = new Vector3(s.x, s.y, s.z); var b = new Vector3(o.x, o.y, o.z);
                                if (near && Mathf.Abs(dy) <= 0.6f) { tests++; ok = Clear(a + up, b + up); }
                                else if (near && Mathf.Abs(dy) <= 2.6f && FloorBetween(s, o)) { tests++; ok = Clear(a + up, b + up); }
                                // Jump: up to jUp higher or 1 m lower. The horizontal limit is jH
                                // when climbing more than 1 m, otherwise gH. With the tier 1
                                // defaults, gaps of 3, 4.24, 6 and 8.49 m mean a climb only
                                // reaches orthogonal neighbours (3 m ≤ 4), and a level jump
                                // reaches any adjacent cell.
                                if (!ok && dy <= jUp && dy >= -1f && gap <= (dy > 1f ? jH : gH))
                                {
                                    float yLow = Mathf.Max(s.y, o.y) + 1.7f;
                                    var pa = new Vector3(s.x, yLow, s.z); var pb = new Vector3(o.x, yLow, o.z);
                                    // The arc is checked as three segments: up to 1.7 m above the
                                    // higher point, across, and down.
                                    tests++; ok = Clear(a + up * 0.5f, pa) && Clear(pa, pb) && Clear(pb, b + up * 0.5f);
                                }
                                // Drop: more than 1 m down and within DropH horizontally. With 6.5
                                // m this reaches gaps of 3, 4.24 and 6 m. The path goes across at
                                // the starting height, then down.
                                if (!ok && dy < -1f && gap <= DropH) { var from = a + up * 1.2f; var to = new Vector3(o.x, s.y + 1.2f, o.z); tests++; ok = Clear(from, to) && Clear(to, b + up * 0.6f); }
                                if (ok) { o.tier = tier; frontier.Enqueue(o); }
                            }
                        }
                }
            }

            // flat, walkable ground on a ring of eight probes at radius r around the sample
            bool Footing(S s, float r, float dyMax)
            {
                // Diagonal offsets use r × 0.7071, so all eight probes sit at radius r.
                var at = new Vector3(s.x, s.y, s.z); float d = r * 0.7071f;
                foreach (var off in new[] { new Vector3(r, 0, 0), new Vector3(-r, 0, 0), new Vector3(0, 0, r), new Vector3(0, 0, -r), new Vector3(d, 0, d), new Vector3(-d, 0, d), new Vector3(d, 0, -d), new Vector3(-d, 0, -d) })
                {
                    // Each probe casts 3 m down from 1.5 m above. A miss means there is an edge or
                    // hole.
                    if (!Physics.Raycast(at + off + up * 1.5f, Vector3.down, out var h, 3f, wm, QueryTriggerInteraction.Ignore)) return false;
                    if (Mathf.Abs(h.point.y - s.y) > dyMax || h.normal.y < 0.8f) return false;
                }
                return true;
            }

            // Returns 1 at the first point inside the height band and horizontal radius, 0
            // otherwise. It searches the 2 m buckets covering r.
            int Near(Dictionary<long, List<Vector3>> d, S s, float r, float dyMin, float dyMax)
            {
                int ix = Mathf.FloorToInt(s.x / 2f), iz = Mathf.FloorToInt(s.z / 2f), k = Mathf.CeilToInt(r / 2f);
                for (int dx = -k; dx <= k; dx++) for (int dz = -k; dz <= k; dz++)
                        if (d.TryGetValue(K(ix + dx, iz + dz), out var l))
                            foreach (var q in l)
                            {
                                float dy = q.y - s.y;
                                if (dy < dyMin || dy > dyMax) continue;
                                float x = q.x - s.x, z = q.z - s.z;
                                if (x * x + z * z <= r * r) return 1;
                            }
                return 0;
            }

            // Near with a fixed 0.3 to 3.2 m band over all renderable points.
            int Clutter(S s, float r)
            {
                int ix = Mathf.FloorToInt(s.x / 2f), iz = Mathf.FloorToInt(s.z / 2f), k = Mathf.CeilToInt(r / 2f);
                for (int dx = -k; dx <= k; dx++) for (int dz = -k; dz <= k; dz++)
                        if (rpts.TryGetValue(K(ix + dx, iz + dz), out var l))
                            foreach (var q in l)
                            {
                                float dy = q.y - s.y;
                                if (dy < 0.3f || dy > 3.2f) continue;
                                float x = q.x - s.x, z = q.z - s.z;
                                if (x * x + z * z <= r * r) return 1;
                            }
                return 0;
            }

            // Area is sample count × 9 m², followed by the count of occupied 20 m cells.
            string CatArea(int i) { return Cats[i] + "=" + (reachCat[i] * 3f * 3f).ToString("0", CI) + "/" + cells[i].Count; }
            string CatWeightFine(int i) { return Cats[i] + "=" + wts[i].ToString("0.0000", CI); }
            string CatNodes(int i) { return Cats[i] + ":" + perCat[i]; }
            string CatWeight(int i) { return Cats[i] + "=" + wts[i].ToString("0.000", CI); }
        }
    }
}

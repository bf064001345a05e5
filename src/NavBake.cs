/*
 * Builds the ground and air navigation graphs for the custom map and saves them as JSON in the
 * asset directory for later loads. Candidate points come from downward raycasts over grid cells
 * and hint positions; the game's MapNodeGroup bakes them, which it reaches through reflection.
 * Prepare runs the steps in order. It loads or bakes the ground graph in two passes (bake, keep
 * the reachable components, bake again) and loads or bakes the air graph. It then limits
 * teleporter nodes to a few per plaza, using a cache keyed by hashes, and sets spawn flags on
 * roofs, zones and outside areas. Node and link data are reached only through reflected private
 * fields, so each pass writes every changed element back into its array.
 */
using BepInEx;
using Path = System.IO.Path;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;


using UnityEngine;
using UnityEngine.Networking;

using RoR2;
using RoR2.Artifacts;
using RoR2.CharacterAI;
using RoR2.CharacterSpeech;
using RoR2.ContentManagement;

using RoR2.Navigation;
using MapNodeGroup = RoR2.Navigation.MapNodeGroup;
using RoR2.Stats;

using RoR2.UI;
using RoR2.UI.MainMenu;

using RoR2.Skills;

using RoR2.Projectile;
using KinematicCharacterController;
using TMPro;

namespace DorroRa
{
    /// <summary>
    /// Bakes our own node graphs instead of shipping them: MapNodeGroup.Bake with
    /// the real hulls and the world-layer clearance is exactly how maps generate
    /// navigation. The hand-built village/path surfaces define the candidates.
    /// </summary>
    public static class NavBake
    {
        /// <summary>
        /// The ground graph, set by Prepare from the saved file or from a new bake. Every flagging
        /// pass after the bake edits this object in place.
        /// </summary>
        public static NodeGraph Ground;
        /// <summary>
        /// The air graph, loaded or baked after the ground graph. Only the outside and arrival flag
        /// passes touch it.
        /// </summary>
        public static NodeGraph Air;
        /// <summary>
        /// A one-line summary written at the end of Prepare: teleporter node count, node counts and
        /// the seconds spent on each graph.
        /// </summary>
        public static string Report = "";
        /// <summary>Rectangles (minX, minZ, maxX, maxZ) whose nodes get no chest or shrine spawns.</summary>
        public static readonly List<Vector4> NoInteractableZones = new List<Vector4>
        {
            new Vector4(5f, -545f, 50f, -392f),
        };
        /// <summary>Circles (x, z, radius): a component of at least six nodes reaching one is kept
        /// even when it is not the largest.</summary>
        public static readonly List<Vector3> KeepZones = new List<Vector3>
        {
            new Vector3(-297.6f, -72.6f, 30f),
        };
        /// <summary>Ends of the gate road; hint columns are seeded every 4 m between them.</summary>
        public static readonly Vector3[] GateHints = { new Vector3(27.5f, 0f, -560f), new Vector3(27.5f, 0f, -370f) };
        /// <summary>Circles (x, z, radius) in which teleporter nodes may stay.</summary>
        public static readonly List<Vector3> TeleporterPlazas = new List<Vector3>
        {
            new Vector3(0f, 44f, 34f),
            new Vector3(27f, -365f, 22f),
            new Vector3(-297.6f, -72.6f, 26f),
            new Vector3(-308f, -198f, 45f),
            new Vector3(209f, -643.5f, 40f),
        };
        /// <summary>How many nodes per plaza may keep TeleporterOK; the rest stay ordinary
        /// navigation nodes.</summary>
        public static int MaxNodesPerSite = 2;
        public static float FlatTol = 1f;                      // vertical spread across the candidate's support
        /// <summary>
        /// One entry per teleporter node kept. RestrictTeleporter fills it, or it is restored from
        /// the cache lines that follow the signature and index lines.
        /// </summary>
        public static readonly List<string> SiteLog = new List<string>();
        /// <summary>
        /// Spacing in metres of the ground sampling grid. At 9 m, x runs -600..597 in 134 columns
        /// and z runs -720..378 in 123 rows before the region test.
        /// </summary>
        public static float GroundStep = 9f;
        /// <summary>
        /// Spacing of the air grid. Each cell that passes yields up to three candidates at
        /// different heights.
        /// </summary>
        public static float AirStep = 26f;
        public static readonly List<string> DebugLines = new List<string>();
        /// <summary>
        /// Lets reflection reach the private fields and methods of NodeGraph and MapNodeGroup,
        /// including their node and link element types.
        /// </summary>
        private static readonly BindingFlags BF = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
        /// <summary>Circles (x, z, radius) the bake samples; the first is the village, the
        /// second the training field.</summary>
        public static readonly List<Vector3> Regions = new List<Vector3>
        {
            new Vector3(0f, -165f, 525f),
            new Vector3(209f, -643.5f, 115f),
        };
        /// <summary>
        /// Layer mask for world geometry, used by every probe so that characters and triggers are
        /// not counted as obstacles.
        /// </summary>
        private static int Mask => (int)LayerIndex.world.mask;

        /// <summary>
        /// Tests against the first region circle only. Example: with centre (0,-165) and radius
        /// 525, point (300,200) gives 300²+365² = 223225 ≤ 275625, so it is inside.
        /// </summary>
        private static bool InVillage(float x, float z)
        {
            float x0 = x - Regions[0].x, z0 = z - Regions[0].y;
            return x0 * x0 + z0 * z0 <= Regions[0].z * Regions[0].z;
        }
        private static bool InRegion(float x, float z)
        {
            // Points that Recon reports as beyond the gate forest are excluded even when a region
            // circle covers them.
            if (Recon.BeyondGateForest(x, z)) return false;
            foreach (var c in Regions) { float x0 = x - c.x, z0 = z - c.y; if (x0 * x0 + z0 * z0 <= c.z * c.z) return true; }
            return false;
        }

        /// <summary>
        /// The ground graph must be baked and saved before RestrictTeleporterCached runs, because
        /// the cache signature hashes the saved ground file. With forceBake, both loads are skipped
        /// and both graphs are rebuilt. The first ground bake is not saved; only the rebake from
        /// the kept points is written.
        /// </summary>
        public static void Prepare(Transform parent, bool forceBake)
        {
            float t0 = Time.realtimeSinceStartup;
            // Load returns null when the file is missing or unreadable. Unity's object truth test
            // below then treats the graph as absent, and it is baked.
            Ground = forceBake ? null : Load("ground");
            if (!Ground)
            {
                // Candidates are the raw surface samples. Their links are only known after the
                // first bake.
                var ground = GroundCandidates();
                // Bake once, keep only the connected human-walkable components, then bake those again.
                var kept = KeepConnected(Bake(parent, MapNodeGroup.GraphType.Ground, ground, false));
                PelvitiaPlugin.Log("NAV keep " + kept.Count + " of " + ground.Count
                                 + " ground nodes after the connectivity/hull filter; rebaking");
                Ground = Bake(parent, MapNodeGroup.GraphType.Ground, kept, save: true);
            }
            float t1 = Time.realtimeSinceStartup;
            Air = forceBake ? null : Load("air");
            if (!Air)
                Air = Bake(parent, MapNodeGroup.GraphType.Air, AirCandidates(), true);
            // Only ground nodes can carry TeleporterOK here, because only ground bakes run the
            // teleporter mask pass.
            int tp = RestrictTeleporterCached(Ground);
            // Roofs are flagged after the teleporter restriction, so NoCharacterSpawn does not
            // affect which sites are chosen.
            FlagRoofs(Ground);
            // No chest or shrine spawns on the gate road.
            int clear = FlagZones(Ground, NodeFlags.NoChestSpawn | NodeFlags.NoShrineSpawn, NoInteractableZones);
            Recon.FlagOutside(Ground);
            Recon.FlagOutside(Air);
            if (SpawnSpread.Enabled)
            {
                PelvitiaPlugin.Log("NAV arrival road + 45 m around the arrival: NoCharacterSpawn ground="
                    + SpawnSpread.FlagArrival(Ground) + " air=" + SpawnSpread.FlagArrival(Air));
            }
            // The 110 m radius around the training field centre is used only for this diagnostic
            // count.
            PelvitiaPlugin.Log("NAV training_field ground=" + CountIn(Ground, Regions[1].x, Regions[1].y, 110f)
                + " air=" + CountIn(Air, Regions[1].x, Regions[1].y, 110f)
                + " (within 110 m of " + Regions[1].x + "," + Regions[1].y
                + "); gate-road nodes without chest/shrine spawns=" + clear);
            // The ground time starts before the load or bake and so includes the two-pass bake.
            // The air time runs until the flag passes finish.
            Report = "teleporterNodes=" + tp + " ground=" + Count(Ground) + " air=" + Count(Air)
                   + " groundTime=" + (t1 - t0).ToString("0.0") + "s airTime="
                   + (Time.realtimeSinceStartup - t1).ToString("0.0") + "s";
            PelvitiaPlugin.Log("NAV " + Report);
        }
        /// <summary>
        /// Casts 32 horizontal rays, 14 m long, from 1.5 m above the node at 11.25° steps. The spot
        /// counts as roomy when at least 24 of them (three quarters) hit no world geometry.
        /// </summary>
        private static bool RoomOk(Vector3 p, int wm)
        {
            int open = 0;
            Vector3 c = p + Vector3.up * 1.5f;
            for (int i = 0; i < 32; i++)
            {
                float a = i * Mathf.PI * 2f / 32f;
                if (!Physics.Raycast(c, new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)), 14f, wm, QueryTriggerInteraction.Ignore)) open++;
            }
            return open >= 24;
        }


        /// <summary>
        /// The first ray sets the reference floor height y. Twenty-five columns are then tested:
        /// the centre, eight at 5 m in 45° steps and sixteen at 9 m in 22.5° steps. Each column
        /// needs open sky for 80 m above y+1 and a floor within FlatTol of y. Example: with FlatTol
        /// 1, a kerb 1.2 m high in any column rejects the site.
        /// </summary>
        private static bool SkyAndFlatOk(Vector3 p, int wm)
        {
            // one-sided probes miss overhead walls a few metres up and slope edges between the centre and a ledge
            if (!Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out var src, 8f, wm, QueryTriggerInteraction.Ignore)) return false;
            // Every column's floor is compared against this single centre height, not against its
            // neighbours.
            float y = src.point.y;
            for (int i = 0; i < 25; i++)
            {
                // Index 0 is the centre. Indices 1–8 give 45°…360° at 5 m, and indices 9–24 give
                // (i-8)×22.5° at 9 m, so i=12 is 90° at 9 m.
                Vector3 off = i == 0 ? p : p + Quaternion.Euler(0f, i <= 8 ? i * 45f : (i - 8) * 22.5f, 0f) * Vector3.forward * (i <= 8 ? 5f : 9f);
                if (Physics.Raycast(new Vector3(off.x, y + 1f, off.z), Vector3.up, 80f, wm, QueryTriggerInteraction.Ignore)) return false;
                if (!Physics.Raycast(new Vector3(off.x, y + 3f, off.z), Vector3.down, out var d, 8f, wm, QueryTriggerInteraction.Ignore)
                    || Mathf.Abs(d.point.y - y) > FlatTol) return false;
            }
            return true;
        }
        /// <summary>
        /// Returns a reason tag when a point is too close to something placed on the map, or null
        /// when it is free. Pads block within 14 m horizontally. Pad landing targets block within
        /// 14 m horizontally and 8 m vertically. Doors block within 12 m. Reserve areas block
        /// within their radius plus 12 m, but only at or above their cy height. When Locations.Data
        /// is null, only pads are checked.
        /// </summary>
        private static string Reserved(Vector3 p)
        {
            foreach (var pad in Traversal.Pads)
            {
                float dx = p.x - pad.at.x, dz = p.z - pad.at.z;
                if (dx * dx + dz * dz < 14f * 14f) return "pad";
                float tx = p.x - pad.target.x, tz = p.z - pad.target.z;
                if (tx * tx + tz * tz < 14f * 14f && Mathf.Abs(p.y - pad.target.y) < 8f) return "padlanding";
            }
            if (Locations.Data != null) foreach (var l in Locations.Data.locations)
            {
                    float dx = p.x - l.x, dz = p.z - l.z, d = dx * dx + dz * dz;
                    if (l.kind == "door" && d < 12f * 12f) return "door";
                    if (l.kind == "reserve" && p.y >= l.cy && d < (l.r + 12f) * (l.r + 12f)) return "reserve";
                }
            return null;
        }
        /// <summary>Debug: scan the whole ground graph for teleporter site candidates
        /// (dry, clear, uncluttered) away from our assets, and list the clusters.</summary>
        public static string ScanSites()
        {
            // NodeGraph keeps its nodes in a private array, so the array and the element's
            // position field are fetched by reflection.
            var arr = typeof(NodeGraph).GetField("nodes", BF).GetValue(Ground) as Array;
            var ft = arr.GetType().GetElementType().GetField("position", BF);
            int wm = (int)LayerIndex.world.mask;
            // Clutter data is gathered before the RingCluttered checks below, as
            // RestrictTeleporter also does.
            GroundPatch.CollectReconClutter();
            var good = new List<Vector3>();
            for (int i = 0; i < arr.Length; i++)
            {
                var p = (Vector3)ft.GetValue(arr.GetValue(i));
                // Only nodes inside the wall and no lower than -2 m are considered, then the
                // cheaper distance test runs before the raycast checks.
                if (!Recon.InsideWall(p.x, p.z)) continue;
                if (p.y < -2f) continue;
                if (Reserved(p) != null) continue;
                if (!TpClear(p, wm)) continue;
                if (GroundPatch.RingCluttered(p)) continue;
                if (!RoomOk(p, wm)) continue;
                good.Add(p);
            }
            // 30 m clusters, largest first
            var clusters = new List<List<Vector3>>();
            foreach (var p in good)
            {
                // A point joins the first cluster that has any member within 30 m, and clusters
                // are never merged afterwards. Example along a line: A at 0 starts cluster 1, B at
                // 50 starts cluster 2, and C at 25 joins cluster 1 even though it is also 25 m
                // from B.
                var c = clusters.FirstOrDefault(cl => cl.Any(q => (q - p).sqrMagnitude < 30f * 30f));
                if (c == null) clusters.Add(c = new List<Vector3>());
                c.Add(p);
            }
            // Reports the 14 largest clusters, each as its size and mean position.
            string result = "SCANSITES good=" + good.Count + " clusters: " + string.Join(" | ",
                clusters.OrderByDescending(c => c.Count).Take(14).Select(c => c.Count + "@("
                + c.Average(q => q.x).ToString("0") + "," + c.Average(q => q.y).ToString("0.0") + "," + c.Average(q => q.z).ToString("0") + ")").ToArray());
            PelvitiaPlugin.Log(result);
            return result;
        }
        /// <summary>Debug: print every ground node within r m of x,z with the result of
        /// each site check, so a gap report is traceable.</summary>
        public static string ProbeSite(float x, float z, float r)
        {
            var arr = typeof(NodeGraph).GetField("nodes", BF).GetValue(Ground) as Array;
            var eltype = arr.GetType().GetElementType();
            var ft = eltype.GetField("position", BF);
            int wm = (int)LayerIndex.world.mask;
            var sb = new StringBuilder();
            for (int i = 0; i < arr.Length; i++)
            {
                var p = (Vector3)ft.GetValue(arr.GetValue(i));
                float dx = p.x - x, dz = p.z - z;
                if (dx * dx + dz * dz > r * r) continue;
                bool water = false;
                // Samples at 15° steps. The twelve at 5 m cover 0°–165° and the twelve at 9 m
                // cover 180°–345°.
                for (int k = 0; k < 24 && !water; k++)
                {
                    var s = p + Quaternion.Euler(0f, k * 15f, 0f) * Vector3.forward * (k < 12 ? 5f : 9f);
                    if (Water.Over(s.x, s.z)) water = true;
                }
                sb.Append(p.ToString("F0")).Append(" res=").Append(Reserved(p) ?? "-")
                  .Append(" clear=").Append(TpClear(p, wm)).Append(" water9=").Append(water)
                  .Append(" clut=").Append(GroundPatch.RingCluttered(p))
                  .Append(" room=").Append(RoomOk(p, wm)).Append(" skyflat=").Append(SkyAndFlatOk(p, wm))
                  .Append(" | ");
            }
            // The result is returned and also logged.
            string result = "PROBESITE " + x + "," + z + " r" + r + ": " + sb;
            PelvitiaPlugin.Log(result);
            return result;
        }
        /// <summary>Cache of the full teleporter site selection. It only depends on the bake
        /// inputs (the saved ground graph and Locations.json, plus the module version), so a
        /// cache hit applies the same flags to the fresh graph.</summary>
        private static string TpCacheFile => Path.Combine(PelvitiaPlugin.AssetDir, "pelvitia_tp_sites.txt");

        /// <summary>
        /// Builds the cache key: the assembly's ModuleVersionId, then the uppercase hex MD5 of the
        /// saved ground graph and of Locations.json, separated by '|'. A missing file contributes
        /// "none". Any rebuild of the assembly or change to either file changes the key and forces
        /// recomputation.
        /// </summary>
        private static string TpSignature()
        {
            using (var md5 = MD5.Create())
            {
                var sb = new StringBuilder(typeof(NavBake).Module.ModuleVersionId.ToString());
                foreach (var f in new[] { FileFor("ground"), Path.Combine(PelvitiaPlugin.AssetDir, "Locations.json") })
                    sb.Append('|').Append(File.Exists(f) ? BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(f))).Replace("-", "") : "none");
                return sb.ToString();
            }
        }

        private static int RestrictTeleporterCached(NodeGraph g)
        {
            if (!g) return 0;
            float t0 = Time.realtimeSinceStartup;
            // If TpSignature throws, this empty key is written. It can never match a later
            // computed key, which always starts with a GUID.
            string sig = "";
            var arr = typeof(NodeGraph).GetField("nodes", BF).GetValue(g) as Array;
            if (arr == null) return 0;
            var fflags = arr.GetType().GetElementType().GetField("flags", BF);
            try
            {
                sig = TpSignature();
                if (File.Exists(TpCacheFile))
                {
                    var lines = File.ReadAllLines(TpCacheFile);
                    // At least two lines are needed: the signature and the index list. A malformed
                    // index makes int.Parse throw before any flag is touched, and the catch below
                    // then leads to recomputation.
                    if (lines.Length >= 2 && lines[0] == sig)
                    {
                        var cached = new HashSet<int>(lines[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse));
                        int applied = 0;
                        var dropped = new List<int>();
                        // Only nodes the bake marked TeleporterOK matter; every one the cache
                        // did not select loses the flag.
                        for (int i = 0; i < arr.Length; i++)
                        {
                            var n = arr.GetValue(i);
                            var fl = (NodeFlags)fflags.GetValue(n);
                            if ((fl & NodeFlags.TeleporterOK) == 0) continue;
                            if (cached.Contains(i)) applied++;
                            else { fl &= ~NodeFlags.TeleporterOK; fflags.SetValue(n, fl); arr.SetValue(n, i); dropped.Add(i); }
                        }
                        SiteLog.Clear();
                        SiteLog.AddRange(lines.Skip(2));
                        PelvitiaPlugin.Log("NAVBAKE teleporterOK=" + applied + " (cached site selection, "
                                         + ((Time.realtimeSinceStartup - t0) * 1000f).ToString("0") + " ms)");
                        foreach (var s in SiteLog) PelvitiaPlugin.Log("NAVBAKE tp " + s);
                        // A hit requires every cached index to still carry TeleporterOK from the
                        // bake. Example: the cache lists 7 indices but only 6 are flagged, so the
                        // cleared flags are restored and the selection runs again.
                        if (applied == cached.Count) return applied;
                        PelvitiaPlugin.Log("NAVBAKE cache mismatch (kept " + applied + " of " + cached.Count + "): recomputing");
                        // The recomputation starts from the bake's flags, so the ones taken off above go back.
                        foreach (int i in dropped) { var n = arr.GetValue(i); fflags.SetValue(n, (NodeFlags)fflags.GetValue(n) | NodeFlags.TeleporterOK); arr.SetValue(n, i); }
                    }
                    else PelvitiaPlugin.Log("NAVBAKE site cache is for another build: recomputing");
                }
            }
            catch (Exception e) { PelvitiaPlugin.Log("NAVBAKE site cache read failed " + e.Message); }
            // This is reached on a cache miss, a mismatch or any read exception, always starting
            // from the bake's unfiltered TeleporterOK flags.
            int tp = RestrictTeleporter(g);
            try
            {
                // Indices are collected after the restriction, so the cache stores only the nodes
                // that were kept.
                var idx = new List<int>();
                for (int i = 0; i < arr.Length; i++)
                    if (((NodeFlags)fflags.GetValue(arr.GetValue(i)) & NodeFlags.TeleporterOK) != 0) idx.Add(i);
                // The site log lines go after the index line so that a later cache hit can restore
                // SiteLog as well.
                File.WriteAllLines(TpCacheFile, new[] { sig, string.Join(",", idx.Select(i => i.ToString()).ToArray()) }.Concat(SiteLog));
                PelvitiaPlugin.Log("NAVBAKE site selection computed in " + (Time.realtimeSinceStartup - t0).ToString("0.00") + " s, cached for the next load");
            }
            catch (Exception e) { PelvitiaPlugin.Log("NAVBAKE site cache write failed " + e.Message); }
            return tp;
        }

        /// <summary>Keeps TeleporterOK on at most MaxNodesPerSite clean nodes per plaza and
        /// clears it everywhere else.</summary>
        private static int RestrictTeleporter(NodeGraph g)
        {
            // Returns 0 without touching anything when the graph or its node array is missing.
            if (!g) return 0;
            var arr = typeof(NodeGraph).GetField("nodes", BF).GetValue(g) as Array;
            if (arr == null) return 0;
            var et = arr.GetType().GetElementType();
            var fflags = et.GetField("flags", BF);
            var fpos = et.GetField("position", BF);
            int wm = (int)LayerIndex.world.mask;
            SiteLog.Clear();
            // Refreshes the clutter data that RingCluttered reads below.
            GroundPatch.CollectReconClutter();
            var perPlaza = new List<int>[TeleporterPlazas.Count];
            for (int i = 0; i < perPlaza.Length; i++) perPlaza[i] = new List<int>();
            var rejected = new Dictionary<string, int>();
            for (int i = 0; i < arr.Length; i++)
            {
                var n = arr.GetValue(i);
                var p = (Vector3)fpos.GetValue(n);
                if (((NodeFlags)fflags.GetValue(n) & NodeFlags.TeleporterOK) == 0) continue;
                // A node belongs to the first plaza circle that contains it horizontally. Where
                // circles overlap, the earlier entry in TeleporterPlazas takes the node.
                int site = TeleporterPlazas.FindIndex(c => { float dx = p.x - c.x, dz = p.z - c.y; return dx * dx + dz * dz <= c.z * c.z; });
                // The checks run in order and the first failure names the reason. Nodes outside
                // every plaza, or at -2 m or lower, are tagged notplaza and are not counted in the
                // rejection tally.
                string why = site < 0 || p.y <= -2f ? "notplaza" : Reserved(p);
                if (why == null && !TpClear(p, wm)) why = "clearance";
                if (why == null && GroundPatch.RingCluttered(p)) why = "clutter";
                if (why == null && !RoomOk(p, wm)) why = "cramped";
                if (why == null && !SkyAndFlatOk(p, wm)) why = "roofed-or-uneven";
                if (why == null) perPlaza[site].Add(i);
                else if (why != "notplaza") rejected[why] = rejected.TryGetValue(why, out var cnt) ? cnt + 1 : 1;
            }
            // keep holds node indices across all plazas. kept and clean hold, per plaza, the
            // number chosen and the number that passed every check.
            var keep = new HashSet<int>();
            var kept = new int[perPlaza.Length];
            var clean = new int[perPlaza.Length];
            for (int s = 0; s < perPlaza.Length; s++)
            {
                clean[s] = perPlaza[s].Count;
                var chosen = new List<Vector3>();
                var pts = perPlaza[s].Select(i => (Vector3)fpos.GetValue(arr.GetValue(i))).ToList();
                var centre = new Vector3(TeleporterPlazas[s].x, 0f, TeleporterPlazas[s].y);
                // first the node nearest the plaza centre, then each time the node farthest from those already chosen
                while (chosen.Count < MaxNodesPerSite && chosen.Count < pts.Count)
                {
                    int best = -1;
                    float bestScore = -1f;
                    for (int j = 0; j < pts.Count; j++)
                    {
                        var q = pts[j];
                        // First-round scores are negated squared distances to the centre. Later
                        // rounds use the squared distance to the nearest already-chosen node.
                        float score = chosen.Count == 0
                            ? -((q.x - centre.x) * (q.x - centre.x) + (q.z - centre.z) * (q.z - centre.z))
                            : chosen.Min(c => (c - q).sqrMagnitude);
                        // Candidates at exactly the position of a chosen node are skipped, so
                        // duplicate positions are never picked twice.
                        if (chosen.Contains(q)) continue;
                        // The best < 0 term is needed in the first round. All scores there are ≤ 0
                        // and usually below the initial -1, so without it nothing would be picked.
                        if (score > bestScore || best < 0) { bestScore = score; best = j; }
                    }
                    // This happens only when every remaining point duplicates a chosen position.
                    if (best < 0) break;
                    chosen.Add(pts[best]);
                    keep.Add(perPlaza[s][best]);
                    SiteLog.Add("site " + s + " node " + pts[best].ToString("F1"));
                }
                kept[s] = chosen.Count;
            }
            int count = 0;
            // Any node that was not chosen loses TeleporterOK. The flag is cleared on a copy of
            // the element, which is then written back into the array.
            for (int i = 0; i < arr.Length; i++)
            {
                var n = arr.GetValue(i);
                var fl = (NodeFlags)fflags.GetValue(n);
                if ((fl & NodeFlags.TeleporterOK) == 0) continue;
                if (keep.Contains(i)) count++;
                else { fl &= ~NodeFlags.TeleporterOK; fflags.SetValue(n, fl); arr.SetValue(n, i); }
            }
            // The water and clutter triangle counts are logged alongside the selection to show
            // what the water and clutter tests had to work with.
            PelvitiaPlugin.Log("NAVBAKE teleporterOK=" + count
                + " perPlaza(kept)=" + string.Join(",", kept.Select(v => v.ToString()).ToArray())
                + " perPlaza(clean)=" + string.Join(",", clean.Select(v => v.ToString()).ToArray())
                + " rejected[" + string.Join(" ", rejected.Select(kv => kv.Key + ":" + kv.Value).ToArray())
                + "] maxPerSite=" + MaxNodesPerSite
                + " waterTris=" + Water.SurfaceTris
                + " clutterTris=" + GroundPatch.ClutterTris
                + " reconClutterTris=" + GroundPatch.ReconClutterTris);
            foreach (var line in SiteLog) PelvitiaPlugin.Log("NAVBAKE tp " + line);
            return count;
        }

        /// <summary>Nodes standing 3.5 m or more above walkable ground below them sit on a roof
        /// or a ledge; they get NoCharacterSpawn.</summary>
        private static int FlagRoofs(NodeGraph g)
        {
            // Returns 0 when the graph or its node array is missing.
            if (!g) return 0;
            var arr = typeof(NodeGraph).GetField("nodes", BF).GetValue(g) as Array;
            if (arr == null) return 0;
            var et = arr.GetType().GetElementType();
            var fflags = et.GetField("flags", BF);
            var fpos = et.GetField("position", BF);
            int flagged = 0;
            for (int i = 0; i < arr.Length; i++)
            {
                var n = arr.GetValue(i);
                var p = (Vector3)fpos.GetValue(n);
                // The ray starts 0.6 m below the node to pass the surface the node stands on, then
                // looks up to 35 m further down. Example: a node at 12 m over a floor at 7 m with
                // normal y 0.9 drops 5 m ≥ 3.5, so it is flagged. A steep surface below (normal y
                // ≤ 0.6) does not count.
                if (Physics.Raycast(p + Vector3.down * 0.6f, Vector3.down, out var hit, 35f, Mask, QueryTriggerInteraction.Ignore)
                    && p.y - hit.point.y >= 3.5f && hit.normal.y > 0.6f)
                {
                    var fl = (NodeFlags)fflags.GetValue(n);
                    fl |= NodeFlags.NoCharacterSpawn;
                    // If the node element is a struct, GetValue returned a boxed copy. The change
                    // takes effect in the graph only when the next line stores the box back.
                    fflags.SetValue(n, fl);
                    arr.SetValue(n, i);
                    flagged++;
                }
            }
            PelvitiaPlugin.Log("NAV roof/ledge nodes flagged NoCharacterSpawn=" + flagged + " of " + arr.Length);
            return flagged;
        }

        /// <summary>Rings out to 9 m around the site must be dry and free of obstacles at
        /// 2-3 m above the ground.</summary>
        private static bool TpClear(Vector3 p, int wm)
        {
            // 57 samples in total: the centre, then 8, 12, 16 and 20 points on rings of 2.5, 5,
            // 7.5 and 9 m.
            float[] radii = { 0f, 2.5f, 5f, 7.5f, 9f };
            int[] samples = { 1, 8, 12, 16, 20 };
            for (int r = 0; r < radii.Length; r++)
                for (int i = 0; i < samples[r]; i++)
                {
                    float a = i * Mathf.PI * 2f / samples[r];
                    Vector3 q = p + new Vector3(Mathf.Cos(a) * radii[r], 0f, Mathf.Sin(a) * radii[r]);
                    if (Water.Over(q.x, q.z)) return false;
                    // The capsule's sphere centres are at 2.1 m and 3.1 m with a 0.9 m radius, so
                    // it covers 1.2 m to 4.0 m above each sample point.
                    if (Physics.CheckCapsule(q + Vector3.up * 2.1f, q + Vector3.up * 3.1f, 0.9f, wm, QueryTriggerInteraction.Ignore)) return false;
                }
            return true;
        }

        /// <summary>
        /// Each Vector4 zone is (minX, minZ, maxX, maxZ) with inclusive edges. Example: a node at
        /// (27.5, -400) lies in (5,-545,50,-392). The given flags are OR'ed in, and no existing
        /// flag is removed.
        /// </summary>
        private static int FlagZones(NodeGraph g, NodeFlags add, List<Vector4> zones)
        {
            if (!g) return 0;
            var arr = typeof(NodeGraph).GetField("nodes", BF).GetValue(g) as Array;
            if (arr == null) return 0;
            var et = arr.GetType().GetElementType();
            var fflags = et.GetField("flags", BF);
            var fpos = et.GetField("position", BF);
            int flagged = 0;
            for (int i = 0; i < arr.Length; i++)
            {
                var n = arr.GetValue(i);
                var p = (Vector3)fpos.GetValue(n);
                if (zones.Any(z => p.x >= z.x && p.x <= z.z && p.z >= z.y && p.z <= z.w))
                {
                    fflags.SetValue(n, (NodeFlags)fflags.GetValue(n) | add);
                    arr.SetValue(n, i);
                    flagged++;
                }
            }
            return flagged;
        }

        /// <summary>
        /// Counts nodes within r metres horizontally of (x, z). Height is ignored.
        /// </summary>
        private static int CountIn(NodeGraph g, float x, float z, float r)
        {
            if (!g) return 0;
            var arr = typeof(NodeGraph).GetField("nodes", BF).GetValue(g) as Array;
            if (arr == null) return 0;
            var fpos = arr.GetType().GetElementType().GetField("position", BF);
            int count = 0;
            foreach (var n in arr)
            {
                var p = (Vector3)fpos.GetValue(n);
                if ((p.x - x) * (p.x - x) + (p.z - z) * (p.z - z) <= r * r) count++;
            }
            return count;
        }

        /// <summary>
        /// A point is standable when no world collider lies within 40 m above it and a 0.45 m
        /// capsule from 0.2 m to 1.95 m above it is free.
        /// </summary>
        private static bool Standable(Vector3 p)
        {
            if (Physics.Raycast(p + Vector3.up * 0.3f, Vector3.up, 40f, Mask, QueryTriggerInteraction.Ignore)) return false;
            return !Physics.CheckCapsule(p + Vector3.up * 0.65f, p + Vector3.up * 1.5f, 0.45f, Mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>Ground candidates: every walkable, open surface under each grid cell of
        /// the regions, plus the route hints.</summary>
        private static List<Vector3> GroundCandidates()
        {
            // Every surface in a column is considered, not just the top one, so floors under
            // bridges or upper storeys can all become candidates.
            float s = GroundStep;
            var pts = new List<Vector3>();
            var grid = new Dictionary<long, List<int>>();
            for (float x = -600f; x <= 600f; x += s)
                for (float z = -720f; z <= 380f; z += s)
                {
                    if (!InRegion(x, z)) continue;
                    foreach (var h in Surfaces(x, z))
                    {
                        // This rejects surfaces steeper than about 45.6° (normal y below 0.7) and
                        // anything above 90 m.
                        if (h.normal.y < 0.7f) continue;
                        if (h.point.y > 90f) continue;
                        // In the village, north of z -480, surfaces below -3 m are skipped.
                        if (h.point.y < -3f && z > -480f && InVillage(x, z)) continue;
                        // On the training skirt keep only cells within 100 m of the training field or near the road.
                        if (h.collider && h.collider.name == "TrainingSkirt_reconstructed")
                        {
                            float tx = x - Regions[1].x, tz = z - Regions[1].y;
                            if (tx * tx + tz * tz > 100f * 100f && !NearRoad(x, z, 13f)) continue;
                        }
                        if (Standable(h.point))
                        {
                            // The cell key puts the rounded x index in the high 32 bits and the z
                            // index in the low 32 bits. The uint cast stops a negative z from
                            // sign-extending over the x half. Example: x=-600, z=-720 with step 9
                            // gives indices -67 and -80. Rounding also absorbs float drift from
                            // the repeated += step.
                            long k = ((long)Mathf.RoundToInt(x / s) << 32) ^ (uint)Mathf.RoundToInt(z / s);
                            if (!grid.TryGetValue(k, out var cells)) grid[k] = cells = new List<int>();
                            // Each stored point is raised 0.1 m above the hit, so it sits just
                            // over the surface. The same lift is used for the hints below.
                            cells.Add(pts.Count); pts.Add(h.point + Vector3.up * 0.1f);
                        }
                    }
                }
            // each hint adds its first clear surface that no candidate in the same cell already covers
            int hintsUsed = 0;
            // Gate road hints form three columns at x 27.5, 23.5 and 31.5, every 4 m from z -560
            // to -372. That adds 144 hint positions after Recon's own hints.
            var hints = new List<Vector3>(Recon.NavHints);
            for (float z = GateHints[0].z; z <= GateHints[1].z; z += 4f)
            {
                hints.Add(new Vector3(GateHints[0].x, 0f, z));
                hints.Add(new Vector3(GateHints[0].x - 4f, 0f, z));
                hints.Add(new Vector3(GateHints[0].x + 4f, 0f, z));
            }
            // Hints pass only the slope, height and capsule tests. They skip the overhead-sky test
            // in Standable and the region test.
            foreach (var hint in hints)
                foreach (var h in Surfaces(hint.x, hint.z))
                {
                    if (h.normal.y < 0.7f) continue;
                    if (h.point.y > 90f) continue;
                    if (Physics.CheckCapsule(h.point + Vector3.up * 0.65f, h.point + Vector3.up * 1.5f, 0.45f,
                            (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                    long k = ((long)Mathf.RoundToInt(hint.x / s) << 32) ^ (uint)Mathf.RoundToInt(hint.z / s);
                    if (!grid.TryGetValue(k, out var cells)) grid[k] = cells = new List<int>();
                    // A covered surface is not the end: the loop moves on to the next surface
                    // down. The hint therefore adds the first acceptable surface that no candidate
                    // in its grid cell already has within 2.5 m.
                    if (cells.Any(j => (pts[j] - h.point).sqrMagnitude < 2.5f * 2.5f)) continue;
                    cells.Add(pts.Count); pts.Add(h.point + Vector3.up * 0.1f); hintsUsed++;
                    break;
                }
            // exact hints get one seed each where the floor just below them is walkable and clear
            foreach (var ex in Recon.NavHintsExact)
            {
                // The ray starts 1.2 m above the exact hint and searches 3 m down, so the floor
                // must lie within 1.8 m below the hint. These seeds are not entered into the cell
                // grid.
                if (Physics.Raycast(ex + Vector3.up * 1.2f, Vector3.down, out var hh, 3f,
                        (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    && hh.normal.y >= 0.7f
                    && !Physics.CheckCapsule(hh.point + Vector3.up * 0.65f, hh.point + Vector3.up * 1.5f, 0.45f,
                        (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                { pts.Add(hh.point + Vector3.up * 0.1f); hintsUsed++; }
            }
            // The count covers grid points and all hints, before any baking.
            PelvitiaPlugin.Log("NAV ground candidates=" + pts.Count + " (hints " + hintsUsed + ")");
            return pts;
        }

        /// <summary>
        /// For each cell, finds the highest world surface (0 when the column hits nothing). Cells
        /// topping 120 m are skipped. Points are offered at 12, 32 and 60 m above that surface,
        /// each kept only where a 4 m sphere is free. Example: a top of 20 gives candidates at 32,
        /// 52 and 80 m.
        /// </summary>
        private static List<Vector3> AirCandidates()
        {
            var pts = new List<Vector3>();
            float s = AirStep;
            for (float x = -600f; x <= 600f; x += s)
                for (float z = -720f; z <= 380f; z += s)
                {
                    if (!InRegion(x, z)) continue;
                    float top = 0f;
                    if (Physics.Raycast(new Vector3(x, 450f, z), Vector3.down, out var hit, 700f,
                            (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) top = hit.point.y;
                    if (top > 120f) continue;
                    foreach (float h in new[] { 12f, 32f, 60f })
                    {
                        var c = new Vector3(x, top + h, z);
                        if (!Physics.CheckSphere(c, 4f, (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) pts.Add(c);
                    }
                }
            return pts;
        }
        private static string Key(Vector3 p) => Mathf.RoundToInt(p.x * 10f) + "," + Mathf.RoundToInt(p.y * 10f) + "," + Mathf.RoundToInt(p.z * 10f);

        private static HashSet<string> NodesForbidding(NodeGraph g, HullMask hull)
        {
            var set = new HashSet<string>();
            var arr = typeof(NodeGraph).GetField("nodes", BF).GetValue(g) as Array;
            if (arr == null) return set;
            var ft = arr.GetType().GetElementType().GetField("position", BF);
            var ff = arr.GetType().GetElementType().GetField("forbiddenHulls", BF);
            foreach (var n in arr)
                if (((HullMask)ff.GetValue(n) & hull) != 0) set.Add(Key((Vector3)ft.GetValue(n)));
            return set;
        }

        /// <summary>
        /// Both graphs are saved under one naming scheme in the asset directory; TpSignature hashes
        /// the ground file by the same path.
        /// </summary>
        private static string FileFor(string kind) => Path.Combine(PelvitiaPlugin.AssetDir, "pelvitia_" + kind + ".nodes.json");
        private static void Save(string kind, NodeGraph g)
        {
            // Errors are only logged, so a failed save means the graph is baked again on the next
            // load.
            try { File.WriteAllText(FileFor(kind), JsonUtility.ToJson(g)); }
            catch (Exception e) { PelvitiaPlugin.Log("NAV save failed " + e.Message); }
        }

        /// <summary>
        /// Returns null when the file is missing or any step throws, which makes Prepare bake
        /// instead.
        /// </summary>
        private static NodeGraph Load(string kind)
        {
            string path = FileFor(kind);
            if (!File.Exists(path)) return null;
            try
            {
                var g = ScriptableObject.CreateInstance<NodeGraph>();
                g.name = "pelvitia_" + kind;
                // JsonUtility fills the new instance's serialized fields from the saved text.
                JsonUtility.FromJsonOverwrite(File.ReadAllText(path), g);
                // These private methods, if present, rebuild what NodeGraph derives from its node
                // arrays. The ?. skips a method that cannot be found.
                typeof(NodeGraph).GetMethod("OnNodeCountChanged", BF)?.Invoke(g, null);
                typeof(NodeGraph).GetMethod("RebuildBlockMap", BF)?.Invoke(g, null);
                PelvitiaPlugin.Log("NAV loaded " + kind + " nodes=" + Count(g));
                return g;
            }
            catch (Exception e) { PelvitiaPlugin.Log("NAV load failed " + kind + " " + e.Message); return null; }
        }

        /// <summary>
        /// Returns 0 for a missing graph or node array. Otherwise it returns the node array's
        /// length.
        /// </summary>
        public static int Count(NodeGraph g)
        {
            if (!g) return 0;
            var arr = typeof(NodeGraph).GetField("nodes", BF)?.GetValue(g) as Array;
            return arr == null ? 0 : arr.Length;
        }

        /// <summary>Player-reachable nodes only: the largest component joined by human-hull
        /// links, plus any component of six or more nodes reaching a keep zone. Nodes
        /// forbidden to the human hull are dropped from the kept components.</summary>
        private static List<Vector3> KeepConnected(NodeGraph g)
        {
            var nodes = typeof(NodeGraph).GetField("nodes", BF).GetValue(g) as Array;
            var links = typeof(NodeGraph).GetField("links", BF).GetValue(g) as Array;
            var nt = nodes.GetType().GetElementType();
            var lt = links.GetType().GetElementType();
            var fp = nt.GetField("position", BF);
            var ff = nt.GetField("forbiddenHulls", BF);
            var fa = lt.GetField("nodeIndexA", BF);
            var fb = lt.GetField("nodeIndexB", BF);
            var fh = lt.GetField("hullMask", BF);
            // Link ends are wrapper values, so the integer index is read through their own
            // nodeIndex field.
            var fi = fa.FieldType.GetField("nodeIndex", BF);
            int count = nodes.Length;
            var parent = Enumerable.Range(0, count).ToArray();
            // Union-find root lookup with path halving: each step points a node at its
            // grandparent, which keeps chains short.
            int Find(int n)
            {
                for (; parent[n] != n; n = parent[n]) parent[n] = parent[parent[n]];
                return n;
            }
            for (int i = 0; i < links.Length; i++)
            {
                var l = links.GetValue(i);
                // Only links usable by the human hull join components. Convert.ToInt32 reads the
                // mask whether the field is an enum or an integer.
                if ((Convert.ToInt32(fh.GetValue(l)) & (int)HullMask.Human) == 0) continue;
                int a = (int)fi.GetValue(fa.GetValue(l));
                int b = (int)fi.GetValue(fb.GetValue(l));
                parent[Find(a)] = Find(b);
            }
            var pos = new Vector3[count];
            var humanForbidden = new bool[count];
            for (int i = 0; i < count; i++)
            {
                var n = nodes.GetValue(i);
                pos[i] = (Vector3)fp.GetValue(n);
                humanForbidden[i] = ((HullMask)ff.GetValue(n) & HullMask.Human) != 0;
            }
            // Components are grouped by root and sorted largest first, so components[0] is the
            // largest.
            var components = Enumerable.Range(0, count).GroupBy(Find).OrderByDescending(grp => grp.Count()).ToList();
            var keep = new HashSet<int>();
            // The largest component is always kept when any nodes exist. An empty graph yields no
            // kept points.
            if (components.Count > 0) keep.Add(components[0].Key);
            foreach (var comp in components)
                if (comp.Count() >= 6 && comp.Any(n => KeepZones.Any(k =>
                        (pos[n].x - k.x) * (pos[n].x - k.x) + (pos[n].z - k.y) * (pos[n].z - k.y) <= k.z * k.z)))
                    keep.Add(comp.Key);
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var csv = new StringBuilder("x,y,z,component,componentSize,kept,humanForbidden\n");
            int index = 0, humanForbiddenDropped = 0;
            var kept = new List<Vector3>();
            foreach (var comp in components)
            {
                int size = comp.Count();
                bool isKept = keep.Contains(comp.Key);
                foreach (int n in comp)
                {
                    csv.Append(pos[n].x.ToString("0.0", inv) + "," + pos[n].y.ToString("0.0", inv) + "," + pos[n].z.ToString("0.0", inv)
                        + "," + index + "," + size + "," + (isKept ? 1 : 0) + "," + (humanForbidden[n] ? 1 : 0) + "\n");
                    // Dropped components still go into the CSV. Within kept components, nodes
                    // forbidden to the human hull are counted but not returned.
                    if (!isKept) continue;
                    if (humanForbidden[n]) humanForbiddenDropped++;
                    else kept.Add(pos[n]);
                }
                // index counts every component, so only dropped components among the 16 largest
                // are logged.
                if (!isKept && index < 16)
                {
                    var centre = Vector3.zero;
                    foreach (int n in comp) centre += pos[n];
                    PelvitiaPlugin.Log("NAV component dropped size=" + size + " centre=" + (centre / size).ToString("F0"));
                }
                index++;
            }
            // The CSV lists every node with its component number, size, kept flag and
            // human-forbidden flag. Write failures are ignored.
            try { File.WriteAllText(Path.Combine(PelvitiaPlugin.AssetDir, "nav_debug_ground_components.csv"), csv.ToString()); } catch { }
            PelvitiaPlugin.Log("NAV components=" + components.Count + " kept=" + keep.Count + " (largest "
                + (components.Count > 0 ? components[0].Count() : 0) + ") humanForbiddenDropped=" + humanForbiddenDropped);
            // Only positions are returned. The second bake relinks them from scratch, so links to
            // dropped nodes disappear.
            return kept;
        }

        /// <summary>
        /// A temporary object carries a MapNodeGroup whose private graph type and target graph are
        /// set by reflection. The points are added through AddNode, then the private Bake fills the
        /// graph.
        /// </summary>
        private static NodeGraph Bake(Transform parent, MapNodeGroup.GraphType type, List<Vector3> pts, bool save)
        {
            var go = new GameObject("NavBake_" + type);
            go.transform.SetParent(parent, false);
            var group = go.AddComponent<MapNodeGroup>();
            var graph = ScriptableObject.CreateInstance<NodeGraph>();
            graph.name = "pelvitia_" + type.ToString().ToLowerInvariant();
            typeof(MapNodeGroup).GetField("graphType", BF).SetValue(group, type);
            typeof(MapNodeGroup).GetField("nodeGraph", BF).SetValue(group, graph);
            var addNode = typeof(MapNodeGroup).GetMethod("AddNode", BF);
            foreach (var p in pts) addNode.Invoke(group, new object[] { p });
            // Timing starts after nodes are added, so it covers the mask passes and the bake.
            float t0 = Time.realtimeSinceStartup;
            if (type == MapNodeGroup.GraphType.Ground)
            {
                // These optional passes run only for ground graphs, before Bake. They supply the
                // TeleporterOK flags that RestrictTeleporter later narrows.
                typeof(MapNodeGroup).GetMethod("UpdateNoCeilingMasks", BF)?.Invoke(group, null);
                typeof(MapNodeGroup).GetMethod("UpdateTeleporterMasks", BF)?.Invoke(group, null);
            }
            typeof(MapNodeGroup).GetMethod("Bake", BF).Invoke(group, new object[] { graph });
            // Only the helper object is destroyed. The graph is a separate ScriptableObject and
            // remains usable.
            UnityEngine.Object.Destroy(go);
            // Pruning runs before saving, so the saved file and the cache signature already
            // reflect the pruned links.
            if (type == MapNodeGroup.GraphType.Ground) PruneBlockedLinks(graph);
            if (save) Save(type == MapNodeGroup.GraphType.Ground ? "ground" : "air", graph);
            PelvitiaPlugin.Log("NAV baked " + type + " candidates=" + pts.Count + " nodes=" + Count(graph)
                + " bake=" + (Time.realtimeSinceStartup - t0).ToString("0.0") + "s");
            return graph;
        }

        /// <summary>
        /// Disables ground links whose straight line passes through world geometry at every tested
        /// height. A disabled link stays in the array with zero masks, so node and link indices
        /// stay valid.
        /// </summary>
        static void PruneBlockedLinks(NodeGraph g)
        {
            var arr = typeof(NodeGraph).GetField("nodes", BF).GetValue(g) as Array;
            var la = typeof(NodeGraph).GetField("links", BF).GetValue(g) as Array;
            if (arr == null || la == null) return;
            var et = arr.GetType().GetElementType(); var le = la.GetType().GetElementType();
            var fp = et.GetField("position", BF);
            var fa = le.GetField("nodeIndexA", BF); var fb = le.GetField("nodeIndexB", BF);
            var fh = le.GetField("hullMask", BF); var fj = le.GetField("jumpHullMask", BF);
            var fi = fa.FieldType.GetField("nodeIndex", BF);
            int wm = Mask;
            var positions = new Vector3[arr.Length];
            for (int i = 0; i < positions.Length; i++) positions[i] = (Vector3)fp.GetValue(arr.GetValue(i));
            // Linecasts miss colliders they start inside, so test both directions.
            bool Blocked(Vector3 a, Vector3 b) =>
                Physics.Linecast(a, b, wm, QueryTriggerInteraction.Ignore)
                || Physics.Linecast(b, a, wm, QueryTriggerInteraction.Ignore);
            int pruned = 0, total = 0;
            var log = new StringBuilder("ax,ay,az,bx,by,bz\n");
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            for (int i = 0; i < la.Length; i++)
            {
                var l = la.GetValue(i);
                // Links with no hull mask are already unusable and are neither tested nor counted.
                if (Convert.ToInt32(fh.GetValue(l)) == 0) continue;
                var a = positions[(int)fi.GetValue(fa.GetValue(l))];
                var b = positions[(int)fi.GetValue(fb.GetValue(l))];
                total++;
                float top = Mathf.Max(a.y, b.y) + 2f;
                // a link goes only when it is blocked at 1.6 m, at 2.6 m and 2 m above the higher end
                bool veto = Blocked(a + Vector3.up * 1.6f, b + Vector3.up * 1.6f)
                    && Blocked(a + Vector3.up * 2.6f, b + Vector3.up * 2.6f)
                    && Blocked(new Vector3(a.x, top, a.z), new Vector3(b.x, top, b.z));
                if (veto)
                {
                    // Both masks are zeroed when the jump mask field exists, and the element is
                    // stored back so the change takes effect.
                    fh.SetValue(l, Zero(fh.FieldType)); if (fj != null) fj.SetValue(l, Zero(fj.FieldType));
                    la.SetValue(l, i); pruned++;
                    log.Append(a.x.ToString("0.0", inv)).Append(',').Append(a.y.ToString("0.0", inv)).Append(',').Append(a.z.ToString("0.0", inv)).Append(',')
                      .Append(b.x.ToString("0.0", inv)).Append(',').Append(b.y.ToString("0.0", inv)).Append(',').Append(b.z.ToString("0.0", inv)).Append('\n');
                }
            }
            // Each pruned link's two end positions go into a debug CSV. Write failures are
            // ignored.
            try { File.WriteAllText(Path.Combine(PelvitiaPlugin.AssetDir, "nav_debug_pruned_links.csv"), log.ToString()); } catch { }
            PelvitiaPlugin.Log("NAV prunedBlockedLinks=" + pruned + " of " + total);
        }

        /// <summary>
        /// Produces a zero of the field's own type, enum or numeric, because FieldInfo.SetValue
        /// needs a value of a matching type.
        /// </summary>
        private static object Zero(Type t) => t.IsEnum ? Enum.ToObject(t, 0) : Convert.ChangeType(0, t);

        /// <summary>
        /// Yields up to eight stacked surfaces in a column, top first, from y 450 down as far as
        /// 700 m. Each next ray starts 5 cm below the previous hit and passes under it. The
        /// sequence ends early when nothing lies below.
        /// </summary>
        private static IEnumerable<RaycastHit> Surfaces(float x, float z)
        {
            var from = new Vector3(x, 450f, z);
            for (int i = 0; i < 8; i++)
            {
                if (!Physics.Raycast(from, Vector3.down, out var h, 700f, Mask, QueryTriggerInteraction.Ignore)) yield break;
                yield return h; from = h.point + Vector3.down * 0.05f;
            }
        }

        /// <summary>
        /// Measures the horizontal distance from the point to each segment of Recon's road
        /// polyline. Example: segment (0,0)-(10,0) and point (15,3) give t = 1.5, clamped to 1, so
        /// the closest point is (10,0). The squared distance 34 is within 13² = 169, so the point
        /// counts as near.
        /// </summary>
        static bool NearRoad(float x, float z, float d)
        {
            var p = new Vector2(x, z);
            var pts = Recon.RoadPts;
            for (int i = 0; i < pts.Length - 1; i++)
            {
                var a = new Vector2(pts[i].x, pts[i].z); var e = new Vector2(pts[i + 1].x, pts[i + 1].z) - a;
                float t = Mathf.Clamp01(Vector2.Dot(p - a, e) / e.sqrMagnitude);
                if ((a + e * t - p).sqrMagnitude <= d * d) return true;
            }
            return false;
        }
    }
}

/*
 * Checks the stage director on pelvitia end to end: each test drives a HostRun with config lines
 * and console commands, then asserts on the printed log and on live game objects reached by
 * reflection through dynamic. A class fixture loads the stage once with the default rules and once
 * with every director rule switched. Most tests reuse those two runs and push further commands
 * through Do, so they share one player, clock and set of pickups; the rest build their own runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>The director's jobs on the stage: loot, monsters, pickups, pads, the first stage 5.</summary>
    public class DirectorTests : IClassFixture<DirectorTests.Stages>
    {
        /// <summary>The stage with the default rules, and one with every director rule switched.</summary>
        public sealed class Stages
        {
            // A config folder of its own, so the loot bake (beside it) lands in a fresh folder too.
            public readonly HostRun Default = new HostRun(Path.Combine(HostRun.NewDir(), "config"))
                .Config("[Director]", "HuntLog = true").Run("start", "run", "stage pelvitia");
            /// <summary>
            /// Copies of the log taken right after each load, so tests that later run commands on
            /// the shared runs still search only the load output.
            /// </summary>
            public readonly List<string> DefaultLoad, SwitchedLoad;
            public readonly List<float[]> StartMonsters;
            public readonly HostRun Switched;

            public Stages()
            {
                DefaultLoad = Default.Lines.ToList();
                // Read here, before any test advances time on Default, because the hunt test waits
                // and the monsters then move from where they spawned.
                StartMonsters = Monsters(Default).Select(m => (float[])V(m.GetBody().footPosition)).ToList();
                // All director switches are flipped in one run; HuntLog stays true so a missing
                // HUNT line means no hunt, not no logging.
                Switched = new HostRun().Config("[Loot05]", "RegionWeights = training=0", "[Director]", "SpreadMonsters = false",
                    "HuntRange = 0", "HuntLog = true", "[Stage]", "KeepItemsOutOfBuildings = false").Run("start", "run", "stage pelvitia");
                SwitchedLoad = Switched.Lines.ToList();
            }
        }

        readonly Stages stages;
        public DirectorTests(Stages stages) { this.stages = stages; }

        /// <summary>
        /// Reads a static collection through the run and yields its elements as dynamic, so
        /// game-type fields can be reached without compile-time types.
        /// </summary>
        static IEnumerable<dynamic> All(HostRun run, string type, string member) => ((IEnumerable)run.Static(type, member)).Cast<dynamic>();
        static float[] V(dynamic v) => new[] { (float)v.x, (float)v.y, (float)v.z };
        /// <summary>
        /// Horizontal distance that ignores height (index 1): from (0, 5, 0) to (3, 0, 4) it is 5.
        /// </summary>
        static float Flat(float[] a, float[] b) => MathF.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[2] - b[2]) * (a[2] - b[2]));
        static float Dist(float[] a, float[] b) => MathF.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]) + (a[2] - b[2]) * (a[2] - b[2]));
        /// <summary>
        /// Turns a logged vector such as "(60.0, 0.5, -300.0)" into [60, 0.5, -300]; it needs the
        /// exact ", " separator and reads with the invariant culture.
        /// </summary>
        static float[] Parse(string s) => s.Trim('(', ')').Split(", ").Select(f => float.Parse(f, CultureInfo.InvariantCulture)).ToArray();
        static List<dynamic> Monsters(HostRun run) =>
            All(run, "RoR2.CharacterMaster", "readOnlyInstancesList").Where(m => m.teamIndex.ToString() == "Monster" && m.GetBody() != null).ToList();
        static dynamic Target(HostRun run, dynamic master) => master.GetComponent(run.Type("RoR2.CharacterAI.BaseAI")).currentEnemy.gameObject;
        static List<float[]> Pickups(HostRun run) => All(run, "RoR2.GenericPickupController", "instancesList").Select(g => (float[])V(g.transform.position)).ToList();
        /// <summary>
        /// A 16 m square around x 60, z -300, where the pickup test drops into the closed building;
        /// height is ignored.
        /// </summary>
        static bool InBuilding(float[] p) => p[0] > 52 && p[0] < 68 && p[2] > -308 && p[2] < -292;
        static dynamic Director(HostRun run) =>
            ((dynamic)run.Static("UnityEngine.GameObject", "Find", "Director")).GetComponent(run.Type("RoR2.SceneDirector"));
        static string Find(List<string> lines, string text) => lines.LastOrDefault(l => l.Contains(text));
        static int Count(List<string> lines, string text) => lines.Count(l => l.Contains(text));

        /// <summary>Runs commands on a run made earlier and returns what they printed (the console is its alone meanwhile).</summary>
        static List<string> Do(HostRun run, params string[] commands)
        {
            // A fresh writer per call captures only what these commands print; splitting on '\n'
            // and trimming '\r' handles both line endings.
            var w = new StringWriter();
            Console.SetOut(w);
            run.Run(commands);
            return w.ToString().Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        }

        [Fact]
        public void RandomLootStandsOnLootNodesSplitByTheRegionBudget()
        {
            var run = stages.Default;
            var log = stages.DefaultLoad;
            // Node id to position; ToDictionary throws on a repeated id, so duplicate node ids
            // fail the test here.
            var nodes = All(run, "DorroRa.LootNet", "Nodes").ToDictionary(n => (int)n.id, n => V(n.p));
            Assert.NotNull(Find(log, "PELVITIA LOOTNET nodes=" + nodes.Count + " ("));
            var placed = All(run, "DorroRa.LootNet", "Placed").ToList();
            Assert.Equal(placed.Count, Count(log, "PELVITIA LOOTPLACE "));
            Assert.Contains("LOOTSUM placed=" + placed.Count + " of ", Find(log, "LOOTSUM"));
            // Each stands on its node, the nodes keep MinSpacing between them and the teleporter's clearance.
            float[] tp = V(Director(run).teleporterInstance.transform.position);
            foreach (var r in placed)
            {
                float[] at = V(r.p), node = nodes[(int)r.node];
                // Within 1 cm of its node horizontally and 0.5 m vertically, and at least 15 m
                // across the ground from the teleporter.
                Assert.True(Flat(at, node) < 0.01f && Math.Abs(at[1] - node[1]) < 0.5f);
                Assert.True(Flat(node, tp) >= 15f);
                // Pairwise over all placements; ReferenceEquals skips a placement compared with
                // itself, and the 9 m limit is a full 3D distance.
                foreach (var o in placed)
                    Assert.True(ReferenceEquals(o, r) || Dist(nodes[(int)o.node], node) >= 9f);
            }
            // The credits spent per region follow the measured split.
            var weights = (float[])run.Static("DorroRa.LootNet", "Weights");
            float spent = placed.Sum(r => (float)r.cost);
            // Each of categories 0 to 4 must take a share within ±0.1 of its weight: with weight
            // 0.3 and 120 credits spent, 36 passes, 50 (about 0.42) fails.
            for (int c = 0; c < 5; c++)
                Assert.InRange(placed.Where(r => (int)r.cat == c).Sum(r => (float)r.cost) / spent, weights[c] - 0.1f, weights[c] + 0.1f);

            // Loot05/RegionWeights overrides the split: no training ground loot.
            var sw = stages.Switched;
            // Category 4 is the one the training=0 override empties: both log lines report it at
            // zero and no placement carries it, yet other loot is still placed.
            Assert.Contains("training=0.000", Find(stages.SwitchedLoad, "PELVITIA LOOTNET nodes="));
            Assert.Contains(" training=0/0cr", Find(stages.SwitchedLoad, "LOOTSUM"));
            Assert.DoesNotContain(All(sw, "DorroRa.LootNet", "Placed"), r => (int)r.cat == 4);
            Assert.NotEmpty(All(sw, "DorroRa.LootNet", "Placed"));
        }

        [Fact]
        public void WithoutRegionPlacementOrLootNodesTheGamePlacesTheLoot()
        {
            var off = new HostRun().Config("[Loot05]", "RegionPlacement = false").Run("start", "run", "stage pelvitia");
            Assert.Null(off.Line("LOOTNET"));
            AssertPlainLoot(off);
            var missing = new HostRun();
            // The nodes file is deleted from this run's asset folder before the stage loads, so
            // loading takes the fallback its log line names.
            File.Delete(Path.Combine(missing.AssetDir, "LootNodes.csv"));
            missing.Run("start", "run", "stage pelvitia");
            Assert.NotNull(missing.Line("PELVITIA LOOTNET LootNodes.csv missing (vanilla placement)"));
            AssertPlainLoot(missing);
        }

        static void AssertPlainLoot(HostRun run)
        {
            Assert.Null(run.Line("LOOTPLACE"));
            Assert.Null(run.Line("LOOTSUM"));
            Assert.True((int)Director(run).spawnedInteractables > 20);
        }

        [Fact]
        public void GuaranteedLootStandsOnTheSurfaceBelowItsMarkerAndTheTeleporterPlatformStaysFree()
        {
            var run = stages.Default;
            var log = stages.DefaultLoad;
            Assert.NotNull(Find(log, "PELVITIA LOOT ROOF-LOOT-1 iscChest2 at (60.0, 10.0, -300.0)"));
            Assert.NotNull(Find(log, "PELVITIA LOOT GATE-LOOT-1 iscChest1 at (-20.0, 0.0, -380.0)"));
            Assert.NotNull(Find(log, "PELVITIA LOOT rooftop rewards placed=2"));
            float[] tp = V(Director(run).teleporterInstance.transform.position);
            // The teleporter line carries its position rounded to whole metres, so the prefix is
            // rebuilt from the live teleporter: (12.6, 0.2, -40.4) reads "(13, 0, -40)".
            Assert.Contains(" nodes within 10 m marked occupied", Find(log, "PELVITIA TELEPORTER at (" + string.Join(", ", tp.Select(f => f.ToString("F0", CultureInfo.InvariantCulture))) + "): "));
            // Every active purchasable and barrel (the false argument leaves out inactive ones)
            // must stand at least 10 m across the ground from the teleporter.
            foreach (var kind in new[] { "RoR2.PurchaseInteraction", "RoR2.BarrelInteraction" })
                foreach (dynamic i in (IEnumerable)run.Static("UnityEngine.Object", "FindObjectsOfType", run.Type(kind), false))
                    Assert.True(Flat(V(i.transform.position), tp) >= 10f);
        }

        [Fact]
        public void StageStartMonstersAreSpreadOffTheArrivalRoadAndHuntThePlayer()
        {
            var run = stages.Default;
            // The spread report must show no monster that fell back to its original request and
            // none that failed.
            Assert.Contains("fallback(original request)=0 failed=0", Find(stages.DefaultLoad, "PELVITIA SPREAD stage-start monsters placed in districts="));
            Assert.NotEmpty(stages.StartMonsters);
            foreach (var p in stages.StartMonsters)
            {
                // Off the road by x and z, and at least 60 m across the ground from (29, -490),
                // the point the player is sent to next.
                Assert.False((bool)run.Static("DorroRa.SpawnSpread", "OnRoad", p[0], p[2]));
                Assert.True(Flat(p, new[] { 29f, 0f, -490f }) >= 60f);
            }
            // Monsters with no target within HuntRange get the player.
            Do(run, "goto 29 0 -490");
            var before = Monsters(run);
            var log = Do(run, "wait 2");
            dynamic player = run.Host.Body;
            float[] at = V(player.corePosition);
            // Only monsters ending within 120 m of the player are checked, and there must be some;
            // each must target the player's own GameObject.
            var near = before.Where(m => Dist(V(m.GetBody().corePosition), at) < 120f).ToList();
            Assert.NotEmpty(near);
            Assert.All(near, m => Assert.Same(player.gameObject, Target(run, m)));
            Assert.NotNull(Find(log, "PELVITIA HUNT gave "));

            // SpreadMonsters false: the plain placement, which uses the arrival road; HuntRange 0: no hunt.
            var sw = stages.Switched;
            Assert.Null(Find(stages.SwitchedLoad, "SPREAD"));
            log = Do(sw, "wait 2");
            var plain = Monsters(sw);
            Assert.Contains(plain, m => (bool)sw.Static("DorroRa.SpawnSpread", "OnRoad", (float)m.GetBody().footPosition.x, (float)m.GetBody().footPosition.z));
            Assert.Contains(plain, m => Dist(V(m.GetBody().corePosition), V(sw.Host.Body.corePosition)) < 120f);
            Assert.All(plain, m => Assert.Null(Target(sw, m)));
            Assert.Null(Find(log, "HUNT"));
        }

        [Fact]
        public void APickupInsideTheClosedBuildingIsMovedToOpenGround()
        {
            var run = stages.Default;
            var log = Do(run, "drop 60 5 -300", "drop 0 5 -470", "wait 3");
            // The line names the droplet's position inside the building, then its new position
            // after " -> " and the reason in parentheses.
            string moved = Find(log, "PELVITIA PICKUPGUARD moved droplet (60.0, 0.5, -300.0) -> ");
            Assert.Contains("enclosed: covered", moved);
            // For a tail such as "(48.0, 0.5, -300.0) (enclosed: covered)" the split on " (" keeps
            // the first vector, whose own parenthesis has no space before it.
            float[] to = Parse(moved.Split(" -> ")[1].Split(" (")[0]);
            Assert.False(InBuilding(to));
            var pickups = Pickups(run);
            Assert.Contains(pickups, p => Dist(p, to) < 0.01f);
            Assert.DoesNotContain(pickups, InBuilding);
            // Dropped in the open it stays where it fell.
            Assert.Contains(pickups, p => Flat(p, new[] { 0f, 0f, -470f }) < 0.01f && p[1] < 1f);
            Assert.Equal(1, Count(log, "PICKUPGUARD"));

            // Stage/KeepItemsOutOfBuildings false: it stays inside.
            var sw = stages.Switched;
            Assert.Null(Find(Do(sw, "drop 60 5 -300", "wait 3"), "PICKUPGUARD"));
            Assert.Contains(Pickups(sw), p => InBuilding(p) && p[1] < 1f);
        }

        [Fact]
        public void ALaunchPadFlingsTheBodyToItsTargetWithoutFallDamage()
        {
            var run = stages.Default;
            Assert.Contains("kinds=loot:2,pad:10", Find(stages.DefaultLoad, "PELVITIA LOCATIONS 12 from " + Path.Combine(run.AssetDir, "Locations.json")));
            Assert.Contains(" ROCK-PAD-1:", Find(stages.DefaultLoad, "PELVITIA TRAVERSAL pads=10 "));
            dynamic body = run.Host.Body;
            // The flag's value comes from the game's enum by reflection and is tested with a
            // bitwise AND, since bodyFlags can hold several flags.
            int ignoreFall = Convert.ToInt32(Enum.Parse(run.Type("RoR2.CharacterBody+BodyFlags"), "IgnoreFallDamage"));
            // Standing on the pad at (318, 0, 108) for 20 frames triggers the launch, whose
            // velocity, gravity, start and target are logged exactly.
            var log = Do(run, "goto 318 0 108", "frames 20");
            Assert.NotNull(Find(log, "PELVITIA PAD launch Trigger v=(4.2, 40.5, 15.9) gravity=-9.81 from=(318.0, 0.3, 108.0) to=(341.0, 75.9, 194.0)"));
            Assert.True((Convert.ToInt32(body.bodyFlags) & ignoreFall) != 0);
            // The fall guard set during the flight must be cleared once the body has landed, which
            // the next twelve seconds allow.
            Assert.NotNull(Find(Do(run, "wait 12"), "PELVITIA PAD fall guard off CommandoBody(Clone) (landed) after "));
            Assert.True((Convert.ToInt32(body.bodyFlags) & ignoreFall) == 0);
            float full = (float)body.healthComponent.fullHealth;
            Assert.Equal(full, (float)body.healthComponent.health);
            // Flung along the line to the target.
            float[] land = V(body.footPosition);
            // Heading of the flight against the heading to the target: atan2(86, 23) is about
            // 1.309 rad, and the landing direction must agree within 0.05 rad.
            Assert.InRange(Math.Atan2(land[2] - 108, land[0] - 318) - Math.Atan2(194 - 108, 341 - 318), -0.05, 0.05);
            // The same fall without the guard hurts.
            Do(run, "goto " + land[0].ToString(CultureInfo.InvariantCulture) + " 84 " + land[2].ToString(CultureInfo.InvariantCulture), "wait 6");
            Assert.True((float)body.healthComponent.health < full);
        }

        [Fact]
        public void TheBakeWritesTheLootNodesOfTheLoadedStage()
        {
            var run = stages.Default;
            string info = Find(Do(run, "call LootNet.Bake t1"), "LOOTBAKE renderClutterDropped=");
            string dir = Path.Combine(Path.GetDirectoryName(run.ConfigDir), "LootBake_t1");
            Assert.EndsWith(" -> " + dir, info);
            var rows = File.ReadAllLines(Path.Combine(dir, "LootNodes.csv"));
            // Row 2 holds the weights and row 3 the column header, so node rows start at index 4:
            // 60 nodes make a 64-line file.
            Assert.StartsWith("#weights roof=", rows[2]);
            Assert.Equal("id,cat,x,y,z,clr,patch,vt", rows[3]);
            int nodes = int.Parse(Regex.Match(info, @" nodes=(\d+) \(").Groups[1].Value);
            Assert.True(nodes > 50);
            Assert.Equal(nodes, rows.Length - 4);
            // The debug samples file has its own header and must have more rows than the node
            // file.
            var debug = File.ReadAllLines(Path.Combine(dir, "samples_debug.csv"));
            Assert.Equal("x,y,z,reach,roof,cat,elig,why,vt", debug[0]);
            Assert.True(debug.Length > rows.Length);
        }

        [Fact]
        public void TheFirstStage5AfterInstallingIsPelvitiaOnce()
        {
            string[] toStage5 = { "run", "next", "next", "next", "next", "next" };
            var run = new HostRun().Run("start").Run(toStage5);
            string flag = Path.Combine(run.ConfigDir, "henry.Pelvitia.firstrun.flag");
            string Scene(HostRun r) => (string)((dynamic)r.Static("UnityEngine.SceneManagement.SceneManager", "GetActiveScene")).name;
            Assert.NotNull(run.Line("PELVITIA FIRSTRUN stage 5 is Pelvitia (instead of helminthroost); flag " + flag));
            Assert.Equal("pelvitia", Scene(run));
            Assert.True(File.Exists(flag));
            // Later stage 5s come from the pool; deleting the flag re-arms it.
            run.Run(toStage5);
            Assert.Equal("helminthroost", Scene(run));
            Assert.Equal(1, Count(run.Lines, "FIRSTRUN"));
            // With the flag deleted the next stage 5 is pelvitia again and the flag is written
            // anew.
            File.Delete(flag);
            run.Run(toStage5);
            Assert.Equal("pelvitia", Scene(run));
            Assert.True(File.Exists(flag));
            // Stage/FirstStage5IsPelvitia false: the pool alone.
            var off = new HostRun().Config("[Stage]", "FirstStage5IsPelvitia = false").Run("start").Run(toStage5);
            Assert.Equal("helminthroost", Scene(off));
            Assert.False(File.Exists(Path.Combine(off.ConfigDir, "henry.Pelvitia.firstrun.flag")));
        }
    }
}

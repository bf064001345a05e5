/*
 * Tests the stage's navigation and mechanics: node graph bake, save, load and rebake, node flags,
 * director and credit settings, the fall safety net, and interactable uprighting. Later hosts
 * reuse an earlier run's plug-in folder through the after argument, so cached graph files carry
 * over between starts. Graphs and directors are read back through reflection on static fields.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class NavMechanicsTests
    {
        /// <summary>
        /// Parses the flag name into the NodeFlags enum and counts the ground graph's nodes that
        /// have that bit set.
        /// </summary>
        static int Flagged(HostRun run, string flag)
        {
            dynamic g = run.Static("DorroRa.NavBake", "Ground");
            int bit = Convert.ToInt32(Enum.Parse(run.Type("RoR2.Navigation.NodeFlags"), flag));
            return ((IEnumerable)g.nodes).Cast<dynamic>().Count(n => (Convert.ToInt32(n.flags) & bit) != 0);
        }

        static dynamic Director(HostRun run) =>
            ((dynamic)run.Static("UnityEngine.GameObject", "Find", "Director")).GetComponent(run.Type("RoR2.SceneDirector"));

        [Fact]
        public void NodeGraphsAreBakedSavedLoadedAndRebaked()
        {
            // bakedNav false starts without cached graphs, so the bake runs.
            var baked = new HostRun(bakedNav: false).Run("start", "run", "stage pelvitia");
            Assert.NotNull(baked.Line("PELVITIA NAV ground candidates="));
            Assert.NotNull(baked.Line("PELVITIA NAV baked Ground"));
            Assert.NotNull(baked.Line("PELVITIA NAVBAKE teleporterOK=10 "));
            string report = baked.Line("PELVITIA NAV teleporterNodes=");
            // Reads N from the "ground=N " part of the report, for comparison with the loaded
            // count.
            int ground = int.Parse(report.Split("ground=")[1].Split(' ')[0]);
            Assert.True(File.Exists(Path.Combine(baked.AssetDir, "pelvitia_ground.nodes.json")));
            Assert.True(File.Exists(Path.Combine(baked.AssetDir, "pelvitia_air.nodes.json")));
            // The flags land where the code puts them: the teleporter sites, the roofs, the gate road.
            Assert.Equal(10, Flagged(baked, "TeleporterOK"));
            Assert.Contains("NoCharacterSpawn=" + 30 + " ", baked.Line("NAV roof/ledge nodes flagged"));
            Assert.True(Flagged(baked, "NoChestSpawn") >= 213);

            // Reusing the baked run's folder loads the saved graphs: the same node count, no bake
            // and the same teleporter flags.
            var loaded = new HostRun(after: baked).Run("start", "run", "stage pelvitia");
            Assert.NotNull(loaded.Line("PELVITIA NAV loaded ground nodes=" + ground));
            Assert.Null(loaded.Line("PELVITIA NAV baked Ground"));
            Assert.Equal(10, Flagged(loaded, "TeleporterOK"));

            // RebakeNodeGraphs bakes again even though the cache files are present.
            var rebaked = new HostRun(after: baked).Config("[Stage]", "RebakeNodeGraphs = true").Run("start", "run", "stage pelvitia");
            Assert.NotNull(rebaked.Line("PELVITIA NAV baked Ground"));
            Assert.Null(rebaked.Line("PELVITIA NAV loaded ground"));
        }

        [Fact]
        public void TheStageMechanicsFollowTheConfig()
        {
            // The monster target is given as x,z, and the y of the override comes out 0.
            var run = new HostRun().Config("[Loot05]", "InteractableCredits = 450", "[Director]", "InitialMonsterTarget = 100,-200").Run("start", "run", "stage pelvitia");
            dynamic info = run.Static("RoR2.SceneInfo", "instance");
            Assert.Same(run.Static("DorroRa.NavBake", "Ground"), info.groundNodes);
            Assert.Same(run.Static("DorroRa.NavBake", "Air"), info.airNodes);
            Assert.Equal(450, (int)((dynamic)run.Static("RoR2.ClassicStageInfo", "instance")).sceneDirectorInteractibleCredits);
            dynamic director = Director(run);
            Assert.Equal("(100, 0, -200)", (string)director.monsterSpawnTargetOverride.position.ToString("F0"));
            Assert.Equal(4f, (float)director.spawnDistanceMultiplier);

            // An empty target leaves the override null, as on other stages.
            var vanilla = new HostRun().Config("[Director]", "InitialMonsterTarget = ").Run("start", "run", "stage pelvitia");
            Assert.Null(Director(vanilla).monsterSpawnTargetOverride);
        }

        [Fact]
        public void AFallBelowTheVillageIsBroughtBackToTheSpawn()
        {
            // The player is put far below the village. Within 30 frames they are teleported back,
            // to a foot height near the spawn's y of 0.
            var run = new HostRun().Run("start", "run", "stage pelvitia", "goto 29 -131 -490", "frames 30");
            Assert.NotNull(run.Line("PELVITIA SAFETY teleported CommandoBody(Clone) back to spawn"));
            Assert.InRange((float)run.Host.Body.footPosition.y, -1f, 3f);
        }

        [Fact]
        public void InteractablesAreStoodUprightOnThisStageOnly()
        {
            var run = new HostRun().Run("start", "run", "stage pelvitia");
            Assert.Contains(run.Lines, l => l.Contains("PELVITIA UPRIGHT ") && l.Contains(" was tilted "));
            // Leaving the stage drops its post-processing.
            run.Run("stage golemplains");
            Assert.NotNull(run.Line("PELVITIA PP volume removed (stage exit)"));
            Assert.Null(run.Static("DorroRa.StageMechanics", "PPObject"));
            // A second golemplains load logs no uprighting, so it happens only on this stage.
            int before = run.Lines.Count;
            run.Run("stage golemplains");
            Assert.DoesNotContain(run.Lines.Skip(before), l => l.Contains("PELVITIA UPRIGHT"));
        }
    }
}

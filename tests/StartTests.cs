/*
 * These tests start the plugin in a HostRun and drive it with console commands such as "start" and
 * "call". They then check the config file it writes, the lines it logs and static game state read
 * through dynamic and reflection. The first test covers the config and the startup line. The
 * second covers how the ListVersion key governs the merge into the Rinnegan body list. The third
 * covers registration in the scene and buff catalogs and the choice of music by the
 * Stage5Candidate switch, with Stage5Pool reading the stage-5 destinations.
 */
using System.Collections;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void StartWritesTheConfigAndEndsAwake()
        {
            // Each Run returns the run itself, so its ConfigFile, Lines and Host are read from it,
            // and further commands can be sent later.
            var run = new HostRun().Run("start");
            string cfg = File.ReadAllText(run.ConfigFile);
            Assert.Contains("## Plugin GUID: henry.Pelvitia", cfg);
            Assert.Contains("[Look03]", cfg);
            // Carriage returns are stripped so that this multi-line expectation holds whether the
            // config was written with CRLF or LF line endings.
            Assert.Contains("## Brightness multiplier for tree/bush cards.\n# Setting type: Single\n# Default value: 0.68\nCardAlbedo = 0.68", cfg.Replace("\r", ""));
            Assert.Contains("RinneganBodies = ReanimatedMadaraBody,PainBody", cfg);
            Assert.Contains("ListVersion = 1", cfg);
            // The expected asset folder is "Assets" in the directory of the plugin's loaded
            // location.
            string assets = Path.Combine(Path.GetDirectoryName((string)run.Host.Instance.Info.Location), "Assets");
            Assert.Contains(run.Lines, l => l.EndsWith("PELVITIA AWAKE 0.2.12 assets=" + assets));
            // After this extra call, no logged line of the whole run may begin with "HOST".
            run.Run("call EggNet.Describe");
            Assert.DoesNotContain(run.Lines, l => l.StartsWith("HOST"));
        }

        [Fact]
        public void ListVersionMergesPainBodyOnceAndKeepsLaterEdits()
        {
            // A config with a Rinnegan list but no ListVersion gets PainBody appended once, and
            // ListVersion is then written as 1.
            var fresh = new HostRun().Config("[Discoveries]", "RinneganBodies = NagatoBody").Run("start");
            Assert.Contains("RinneganBodies = NagatoBody,PainBody", File.ReadAllText(fresh.ConfigFile));
            Assert.Contains("ListVersion = 1", File.ReadAllText(fresh.ConfigFile));
            // When ListVersion = 1 is already present, the list is taken as the user left it; the
            // "\n" in the next check proves nothing was appended after NagatoBody.
            var upgraded = new HostRun().Config("[Discoveries]", "RinneganBodies = NagatoBody", "ListVersion = 1").Run("start");
            Assert.Contains("RinneganBodies = NagatoBody\n", File.ReadAllText(upgraded.ConfigFile).Replace("\r", ""));
            // The static RinneganBodies field holds the same value as the config line.
            Assert.Equal("NagatoBody", upgraded.Static("DorroRa.EggItachi", "RinneganBodies"));
        }

        [Fact]
        public void TheStageIsRegisteredInTheCatalogAndTheStage5Pool()
        {
            var run = new HostRun().Run("start");
            // The plugin's Def must be the very object that the catalog returns for the name
            // "pelvitia", and the log must report that object's index.
            dynamic def = run.Static("DorroRa.PelvitiaPlugin", "Def");
            Assert.Same(def, run.Static("RoR2.SceneCatalog", "FindSceneDef", "pelvitia"));
            Assert.Contains(run.Lines, l => l.Contains("PELVITIA SCENECATALOG pelvitia index=" + (int)def.sceneDefIndex + " found=True"));
            // Every buff in EggBuffs.All must be present in BuffCatalog.buffDefs.
            var buffs = ((IEnumerable)run.Static("RoR2.BuffCatalog", "buffDefs")).Cast<object>().ToList();
            foreach (var b in (IEnumerable)run.Static("DorroRa.EggBuffs", "All")) Assert.Contains(b, buffs);
            Assert.Contains(Stage5Pool(run), e => e == "pelvitia");
            // Registered in stage 5, it takes Sky Meadow's music.
            Assert.Same(((dynamic)run.Static("RoR2.SceneCatalog", "FindSceneDef", "skymeadow")).mainTrack, def.mainTrack);
            // No icon file in the placeholder assets: the flat tile in the environment colour.
            Assert.Equal(4, (int)def.previewTexture.width);
            // The tile is checked on its green channel only, with a tolerance of 0.01 either side
            // of the environment colour.
            dynamic px = def.previewTexture.GetPixel(1, 1);
            Assert.InRange((float)px.g, def.environmentColor.g - 0.01f, def.environmentColor.g + 0.01f);

            // With Stage5Candidate off, the stage is left out of the pool and takes both its main
            // and boss tracks from golemplains instead.
            var off = new HostRun().Config("[Stage]", "Stage5Candidate = false").Run("start");
            Assert.DoesNotContain(Stage5Pool(off), e => e == "pelvitia");
            dynamic plains = off.Static("RoR2.SceneCatalog", "FindSceneDef", "golemplains");
            dynamic offDef = off.Static("DorroRa.PelvitiaPlugin", "Def");
            Assert.Same(plains.mainTrack, offDef.mainTrack);
            Assert.Same(plains.bossTrack, offDef.bossTrack);
        }

        /// <summary>
        /// Takes the first scene def whose stageOrder is 4 and returns the cached names of its
        /// destination group's entries; First throws if there is no such scene.
        /// </summary>
        static string[] Stage5Pool(HostRun run)
        {
            // The stage-4 scenes lead to the stage-5 collection.
            dynamic stage4 = ((IEnumerable)run.Static("RoR2.SceneCatalog", "allSceneDefs")).Cast<dynamic>().First(d => d.stageOrder == 4);
            return ((IEnumerable)stage4.destinationsGroup.sceneEntries).Cast<dynamic>().Select(e => (string)e.sceneDef.cachedName).ToArray();
        }
    }
}

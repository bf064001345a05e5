/*
 * Checks that the stage is built from its packs in both chunked and single-frame modes, and that
 * pack failures and other stages behave as expected. AssertBuilt holds the counts a full build
 * must reach: pack groups, colliders, water triangles, renderers and root children. Hosts are
 * built before start where files must be planted in their Assets folder first. The final test
 * calls the pack's Merge directly, without a host.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class StageLoadTests
    {
        static void AssertBuilt(HostRun run)
        {
            // Three packs with 9, 1 and 2 groups give the 12 build groups checked below.
            foreach (var pack in new[] { "pelvitia_full.knp groups=9 hits=6", "pelvitia_arena.knp groups=1 hits=1", "pelvitia_training.knp groups=2 hits=1" })
                Assert.Contains(run.Lines, l => l.Contains("PELVITIA PACK loaded " + pack));
            // Twelve pack groups; eight hulls and the ground patch collider; the river keeps the
            // triangles no door, render cut or plaza card took.
            string build = run.Line("PELVITIA BUILD groups=");
            Assert.Contains("groups=12 ", build);
            // The 9 colliders match the 9 children under Collision.
            Assert.Contains("colliders=9 ", build);
            // The logged water triangle count must equal the Water class's SurfaceTris.
            Assert.Contains("waterTris=" + run.Static("DorroRa.Water", "SurfaceTris"), build);
            Assert.NotNull(run.Line("PELVITIA TIME loader_done"));
            Assert.Equal("pelvitia", (string)((dynamic)run.Static("UnityEngine.SceneManagement.SceneManager", "GetActiveScene")).name);
            dynamic root = run.Static("UnityEngine.GameObject", "Find", "Pelvitia");
            dynamic render = root.transform.Find("Render");
            var names = Enumerable.Range(0, (int)render.childCount).Select(i => (string)render.GetChild(i).name).ToList();
            // One renderer per group with triangles left (the training floor all went into plaza cards).
            Assert.Contains("draws=" + names.Count(n => n != "plazacard") + " ", build);
            Assert.Equal(11, names.Count(n => n != "plazacard"));
            Assert.Contains("sky_4", names);
            Assert.Equal(9, (int)root.transform.Find("Collision").childCount);
            foreach (var part in new[] { "TraversalPads_reconstructed", "RockBackFill_reconstructed", "Location_main_gate", "Sun" })
                Assert.NotNull(root.transform.Find(part));
            Assert.True((int)root.transform.childCount > 20);
        }

        [Fact]
        public void ChunkedBuildLoadsThePacksOverFrames()
        {
            // The host is not started yet, so files can be planted in its Assets folder first.
            var run = new HostRun();
            // A texture cache file cut short inside its header is a miss, not a failed load.
            Directory.CreateDirectory(Path.Combine(run.AssetDir, "TexCache"));
            // A cache file of only three bytes, too short for its header, is logged as truncated,
            // and the build still completes.
            File.WriteAllBytes(Path.Combine(run.AssetDir, "TexCache", "sa00zflo009_0.ktc"), new byte[] { 0x4B, 0x54, 0x43 });
            run.Run("start", "run", "stage pelvitia");
            Assert.NotNull(run.Line("TEXCACHE truncated sa00zflo009_0"));
            AssertBuilt(run);
            // The scene change waited for the loader, which took several frames.
            int frames = int.Parse(run.Line("TIME loader_done").Split("frames=")[1].Split(' ')[0]);
            Assert.True(frames > 1);
            Assert.NotNull(run.Line("HOST CommandoBody(Clone) spawned at (29.0, 0.0, -490.0) in pelvitia"));
            // Loading the stage again rebuilds it in place of the old one.
            run.Run("stage pelvitia");
            // Both loads spawn the player at the same point, and the rebuilt stage passes the same
            // checks.
            Assert.Equal(2, run.Lines.Count(l => l == "HOST CommandoBody(Clone) spawned at (29.0, 0.0, -490.0) in pelvitia"));
            AssertBuilt(run);
        }

        [Fact]
        public void SingleFrameBuildMakesTheSameStage()
        {
            var run = new HostRun().Config("[Stage]", "ChunkedBuild = false").Run("start", "run", "stage pelvitia");
            AssertBuilt(run);
            Assert.NotNull(run.Line("loader_done +"));
            // Without chunking, the loader finishes within the same frame and reports frames=0.
            Assert.Contains("frames=0 (single-frame build)", run.Line("TIME loader_done"));
        }

        [Fact]
        public void AMissingPackIsSkippedAndABadOneFailsTheLoad()
        {
            // A listed pack that is missing is skipped, so only the full pack's 9 groups are
            // built.
            var run = new HostRun().Config("[Stage]", "Packs = pelvitia_full.knp;nothere.knp").Run("start", "run", "stage pelvitia");
            Assert.NotNull(run.Line("PELVITIA PACK missing nothere.knp"));
            Assert.Contains("groups=9 ", run.Line("PELVITIA BUILD groups="));

            var bad = new HostRun().Config("[Stage]", "Packs = bad.knp;pelvitia_full.knp");
            // The bad pack is written after construction and before start. It is listed first, and
            // the whole load fails with no build line, even though a good pack follows.
            File.WriteAllText(Path.Combine(bad.AssetDir, "bad.knp"), "KNP0 not a pack");
            bad.Run("start", "run", "stage pelvitia");
            Assert.NotNull(bad.Line("PELVITIA LOADER failed not a KNP1 pack: " + Path.Combine(bad.AssetDir, "bad.knp")));
            Assert.Null(bad.Line("PELVITIA BUILD groups="));
        }

        [Fact]
        public void OtherStagesAreNotDiverted()
        {
            // Loading another stage logs no build start and keeps that scene active.
            var run = new HostRun().Run("start", "run", "stage golemplains");
            Assert.Null(run.Line("PELVITIA TIME build_begin"));
            Assert.Equal("golemplains", (string)((dynamic)run.Static("UnityEngine.SceneManagement.SceneManager", "GetActiveScene")).name);
        }

        [Fact]
        public void WaterIsOverTheRiverOnly()
        {
            var run = new HostRun().Config("[Stage]", "ChunkedBuild = false").Run("start", "run", "stage pelvitia");
            // The three-parameter Over returns a value in args[2]: reflection writes out and ref
            // results back into the argument array, here 0.02.
            var over = run.Type("DorroRa.Water").GetMethods().First(m => m.Name == "Over" && m.GetParameters().Length == 3);
            object[] args = { 0f, -245f, 0f };
            Assert.True((bool)over.Invoke(null, args));
            Assert.Equal(0.02f, (float)args[2], 3);
            // The two-argument Over is false at -300 and at -237, while -245 is over the water, so
            // the river's edges lie on either side of -245.
            Assert.False((bool)run.Static("DorroRa.Water", "Over", 0f, -300f));
            Assert.False((bool)run.Static("DorroRa.Water", "Over", 0f, -237f));
        }

        [Fact]
        public void MergeRemapsTextureAndMaterialIndices()
        {
            var a = new DorroRa.PelvitiaPack();
            a.textures.AddRange(new[] { "a.png", "b.png" });
            a.materials.Add(new DorroRa.PelvitiaPack.Mat { name = "m0", tex = 1, light = -1 });
            var b = new DorroRa.PelvitiaPack();
            b.textures.Add("c.png");
            b.materials.Add(new DorroRa.PelvitiaPack.Mat { name = "n0", tex = 0, light = 0 });
            b.materials.Add(new DorroRa.PelvitiaPack.Mat { name = "n1", tex = -1, light = -1 });
            var g = new DorroRa.PelvitiaPack.Group { group = "h", mat = 1 };
            b.groups.Add(g);
            // Merge offsets b's indices by a's counts. b has texture 0 and light 0, which become 2
            // after a's two textures, and -1 stays -1. The group's mat 1 becomes 2 after a's one
            // material, and the group object itself is moved, not copied.
            a.Merge(b);
            Assert.Equal(new[] { "a.png", "b.png", "c.png" }, a.textures);
            Assert.Equal(2, a.materials[1].tex);
            Assert.Equal(2, a.materials[1].light);
            Assert.Equal(-1, a.materials[2].tex);
            Assert.Equal(2, g.mat);
            Assert.Same(g, a.groups[0]);
        }
    }
}

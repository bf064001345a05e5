/*
 * Checks the stage's look and water settings and the F8 location capture against config values
 * read at start or changed at run time. Each test builds fresh hosts, one on defaults and one with
 * a config that changes or switches off the effects. It then reads materials, render settings and
 * static fields through reflection and matches the logged summaries. The capture test also reads
 * the files the capture writes to disk.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class LookTests
    {
        /// <summary>
        /// MaterialsForLook is enumerated as key/value pairs. The first pair whose value equals the
        /// class name gives its key, the material; First throws if no pair matches.
        /// </summary>
        static dynamic Mat(HostRun run, string cls) =>
            ((IEnumerable)run.Static("DorroRa.StageBuilder", "MaterialsForLook")).Cast<dynamic>().First(kv => kv.Value == cls).Key;

        // PelvitiaLook.ApplyShadowRamp's curve at column x of the 256-wide ramp.
        static float Ramp(int x, float boost) =>
            MathF.Pow(Math.Clamp(1f - (1f - MathF.Pow(x / 255f, 1f / 2.2f)) * boost, 0f, 1f), 2.2f);

        /// <summary>
        /// Checks the sun intensity, the ambient green channel, which is the ambient level times
        /// 0.97, the surface red channel, the card green channel, and _Cull. _Cull is 0, culling
        /// off, for two-sided buildings, and 2, back-face culling, otherwise.
        /// </summary>
        static void AssertLook(HostRun run, float sun, float ambient, float albedo, float cards, float depth, bool twoSided)
        {
            Assert.Equal(sun, (float)((dynamic)run.Static("DorroRa.StageBuilder", "Sun")).intensity, 4);
            dynamic amb = run.Static("UnityEngine.RenderSettings", "ambientLight");
            Assert.Equal(ambient * 0.97f, (float)amb.g, 4);
            dynamic surface = Mat(run, "surface"), card = Mat(run, "card");
            Assert.Equal(albedo, (float)surface.GetColor("_Color").r, 4);
            Assert.Equal(cards, (float)card.GetColor("_Color").g, 4);
            Assert.Equal(twoSided ? 0f : 2f, (float)surface.GetFloat("_Cull"));
            dynamic ramp = surface.GetTexture("_RampTex");
            // Surface and card share one ramp texture object.
            Assert.Same(ramp, card.GetTexture("_RampTex"));
            // The ramp holds bytes.
            Assert.InRange((float)ramp.GetPixel(200, 0).r, Ramp(200, depth) - 1 / 255f, Ramp(200, depth) + 1 / 255f);
            // The log prints the config floats in C#'s default format, so 1f appears as "1" and
            // not "1.0".
            Assert.Contains($"LOOK03 applied sun={sun} ambient={ambient} shadowBoost={depth} ", run.Line("PELVITIA LOOK03 applied"));
        }

        [Fact]
        public void TheStageLookFollowsLook03()
        {
            var run = new HostRun().Run("start", "run", "stage pelvitia");
            AssertLook(run, 1f, 0.84f, 0.72f, 0.68f, 1.2f, true);
            // By default the look's skybox material becomes the scene skybox, the sky_4 mesh is
            // kept but its renderer disabled, and a global post-process volume is made.
            Assert.Same(run.Static("DorroRa.PelvitiaLook", "SkyboxMat"), run.Static("UnityEngine.RenderSettings", "skybox"));
            dynamic root = run.Static("UnityEngine.GameObject", "Find", "Pelvitia");
            Assert.False((bool)root.transform.Find("Render/sky_4").GetComponent(run.Type("UnityEngine.MeshRenderer")).enabled);
            dynamic volume = run.Static("DorroRa.PelvitiaLook", "Volume");
            Assert.True((bool)volume.GetComponent(run.Type("UnityEngine.Rendering.PostProcessing.PostProcessVolume")).isGlobal);
            // A destroyed volume left in the static list goes on the next scene change; leaving drops the stage's volume.
            dynamic stale = Activator.CreateInstance(run.Type("UnityEngine.GameObject"), "Stale");
            dynamic staleVolume = stale.AddComponent(run.Type("UnityEngine.Rendering.PostProcessing.PostProcessVolume"));
            run.Static("UnityEngine.Object", "DestroyImmediate", (object)stale);
            ((IList)run.Static("UnityEngine.Rendering.PostProcessing.PostProcessVolume", "localVolumes")).Add(staleVolume);
            run.Run("stage golemplains");
            Assert.NotNull(run.Line("PELVITIA PP purged 1 destroyed volume(s) from PostProcessVolume.localVolumes (scene golemplains)"));
            Assert.NotNull(run.Line("PELVITIA PP volume removed (stage exit)"));
            Assert.Null(run.Static("DorroRa.PelvitiaLook", "Volume"));

            // Every look setting is changed and sky and post-processing are switched off, so no
            // skybox is set and neither the skybox nor the volume line is logged.
            var other = new HostRun().Config("[Look03]", "SunIntensity = 0.8", "AmbientLevel = 0.5", "SurfaceAlbedo = 0.9", "CardAlbedo = 0.3",
                "StormShadowDepth = 1.6", "TwoSidedBuildings = false", "SkyAtInfinity = false", "StagePostProcessing = false").Run("start", "run", "stage pelvitia");
            AssertLook(other, 0.8f, 0.5f, 0.9f, 0.3f, 1.6f, false);
            Assert.Null(other.Static("UnityEngine.RenderSettings", "skybox"));
            Assert.Null(other.Line("PELVITIA SKYBOX"));
            Assert.Null(other.Line("PELVITIA PP volume created"));
        }

        [Fact]
        public void TheRiversFlowAtTheCurrentAndRipple()
        {
            var run = new HostRun().Run("start", "run", "stage pelvitia", "wait 1");
            dynamic water = Mat(run, "water");
            // The offset is recorded one second in, so the 50-frame delta below measures the
            // steady current alone.
            float y0 = (float)water.GetTextureOffset("_MainTex").y;
            bool rippled = false;
            // rippled stays true once any single frame has live ripples.
            for (int i = 0; i < 50; i++) { run.Run("frames 1"); rippled |= (int)run.Static("DorroRa.WaterRipples", "Live") > 0; }
            Assert.Equal(0.7f, (float)water.GetTextureOffset("_MainTex").y - y0, 3);
            Assert.True(rippled);

            // With no current and no ripples, the texture offset stays at 0, no ripple is live and
            // no ripple object exists.
            var still = new HostRun().Config("[Look04]", "RiverCurrent = 0", "RiverRipples = false").Run("start", "run", "stage pelvitia", "wait 1");
            dynamic calm = Mat(still, "water");
            still.Run("wait 1");
            Assert.Equal(0f, (float)calm.GetTextureOffset("_MainTex").y);
            Assert.Equal(0, (int)still.Static("DorroRa.WaterRipples", "Live"));
            Assert.Null(still.Static("UnityEngine.GameObject", "Find", "PelvitiaRipple"));
        }

        [Fact]
        public void F8CapturesTheLocation()
        {
            string home = HostRun.NewDir();
            // The config dir sits at home/Profile/BepInEx/config, so with no capture folder set,
            // captures go to home/Captures, beside the Profile folder.
            var run = new HostRun(Path.Combine(home, "Profile", "BepInEx", "config")).Config("[Dev]", "LocationCapture = true");
            // The file is written before start, with three landmarks and one grid entry. Only the
            // landmarks appear in the near list.
            File.WriteAllText(Path.Combine(run.AssetDir, "Locations.json"), "{\"locations\":[" +
                "{\"id\":\"GATE\",\"name\":\"Main Gate\",\"kind\":\"landmark\",\"x\":30,\"z\":-600}," +
                "{\"id\":\"RAMEN\",\"name\":\"Ichiraku\",\"kind\":\"landmark\",\"x\":20,\"z\":-300}," +
                "{\"id\":\"TOWER\",\"name\":\"Tower\",\"kind\":\"landmark\",\"x\":0,\"z\":0}," +
                "{\"id\":\"G\",\"name\":\"cell\",\"kind\":\"grid\",\"x\":29,\"z\":-490}]}");
            run.Run("start", "run", "stage pelvitia", "goto 29 0 -470", "key F8");
            // No folder configured: Captures beside the profile folder.
            string dir = Path.Combine(home, "Captures");
            string line = (string)run.Static("DorroRa.DevCapture", "LastLine");
            Assert.StartsWith("PELVITIA-LOC F9 x=29.0 ", line);
            // From (29, -470), GATE at (30, -600) is about 130 m away, RAMEN at (20, -300) about
            // 170.2, and TOWER at (0, 0) about 470.9. These round to 130, 170 and 471, listed
            // nearest first.
            Assert.Contains(" near=GATE(130m),RAMEN(170m),TOWER(471m) shot=cap_", line);
            Assert.EndsWith(line, File.ReadAllText(Path.Combine(dir, "captures.txt")).TrimEnd());
            string json = File.ReadAllText(Directory.GetFiles(dir, "cap_*.json").Single());
            Assert.Contains("\"cell\":\"F9\",\"x\":29.00,", json);
            Assert.Contains("\"nearest\":[{\"id\":\"GATE\",\"name\":\"Main Gate\",\"m\":130.0},{\"id\":\"RAMEN\"", json);
            // The screenshot file name is the text after "shot=" in the line.
            byte[] png = File.ReadAllBytes(Path.Combine(dir, line.Split("shot=")[1]));
            // The file starts with the standard PNG signature: byte 0x89, then "PNG".
            Assert.Equal(0x89, png[0]);
            Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(png, 1, 3));
            Assert.Equal(line, (string)run.Static("UnityEngine.GUIUtility", "systemCopyBuffer"));
            Assert.NotNull(run.Line("[Chat] <color=#9f9>Location captured</color> F9 GATE (copied to clipboard)"));

            // A configured folder takes the capture; with LocationCapture false the key writes nothing.
            string mine = Path.Combine(home, "Mine");
            ((dynamic)run.Static("DorroRa.PelvitiaPlugin", "CaptureFolder")).Value = mine;
            // The folder is read at capture time, so the next F8 press writes to it without a
            // restart.
            run.Run("frames 1", "key F8");
            Assert.True(File.Exists(Path.Combine(mine, "captures.txt")));
            ((dynamic)run.Static("DorroRa.PelvitiaPlugin", "LocationCapture")).Value = false;
            int lines = run.Lines.Count;
            run.Run("frames 1", "key F8");
            // The capture made with LocationCapture off adds nothing: the new file still holds
            // only the one line.
            Assert.Single(File.ReadAllLines(Path.Combine(mine, "captures.txt")));
            Assert.DoesNotContain(run.Lines.Skip(lines), l => l.Contains("CAPTURE"));
        }
    }
}

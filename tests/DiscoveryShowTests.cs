/*
 * Plays the four discovery shows on pelvitia and checks them through the log, the show props held
 * in static fields, each egg's interactability and physics raycasts. Each test builds its own
 * HostRun, places the player, interacts and waits; the QA calls near the end jump a show to a
 * given age or reset it, and the checks after them confirm that props and gates follow.
 */
using System;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Tests
{
    /// <summary>The discoveries with a show: the paint bucket, Madara at the monument, the memorial gust, the Naka hatch.</summary>
    public class DiscoveryShowTests
    {
        static dynamic Props(HostRun run, string field) => run.Static("DorroRa.EggProps", field);
        static dynamic Egg(HostRun run, string id) => run.Static("DorroRa.EggNet", "Egg", id);
        /// <summary>
        /// Asks the egg how usable it is for the player's Interactor and returns the state's name,
        /// such as "Available" or "Disabled".
        /// </summary>
        static string Usable(HostRun run, string id) =>
            Egg(run, id).GetInteractability(run.Host.Body.GetComponent(run.Type("RoR2.Interactor"))).ToString();
        /// <summary>
        /// Counts matching lines printed after index from, so checks see only the output of later
        /// commands.
        /// </summary>
        static int After(HostRun run, int from, string contains) => run.Lines.Skip(from).Count(l => l.Contains(contains));

        // Painted area of the show's mesh: strokes not yet drawn are collapsed to points or lines.
        static double PaintedArea(HostRun run)
        {
            dynamic mesh = Props(run, "paintMesh");
            dynamic v = mesh.vertices; int[] t = mesh.triangles;
            double area = 0;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                dynamic a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]];
                double ux = b.x - a.x, uy = b.y - a.y, uz = b.z - a.z, wx = c.x - a.x, wy = c.y - a.y, wz = c.z - a.z;
                double cx = uy * wz - uz * wy, cy = uz * wx - ux * wz, cz = ux * wy - uy * wx;
                area += Math.Sqrt(cx * cx + cy * cy + cz * cz) / 2;
            }
            return area;
        }

        // The bucket stands where its track says for the show's present age.
        static void OnTrack(HostRun run)
        {
            dynamic track = Props(run, "bucketTrack");
            float age = (float)run.Static("UnityEngine.Time", "time") - (float)Egg(run, "PAINT-EGG").SharedLocal;
            // The track is indexed at 60 samples per second and clamped to its ends: age 3.02 s
            // gives sample 181, an age past the end the last sample.
            int k = Math.Clamp((int)Math.Floor(age * 60f), 0, (int)track.Length - 1);
            Assert.Equal(track[k].ToString("F3"), (string)Props(run, "bucket").transform.position.ToString("F3"));
        }

        static float RayDown(HostRun run, float x, float y, float z)
        {
            // Picks the Raycast overload taking origin, direction, out hit, distance, layer mask
            // and trigger handling, matched by parameter count and types.
            Type v3 = run.Type("UnityEngine.Vector3");
            MethodInfo m = run.Type("UnityEngine.Physics").GetMethods().First(m => m.Name == "Raycast" && m.GetParameters().Length == 6
                && m.GetParameters()[0].ParameterType == v3 && m.GetParameters()[2].IsOut);
            // Casts 20 m straight down against the world layer, ignoring triggers; reflection
            // writes the hit back into a[2], and a miss gives NaN, which fails every range and
            // comparison below.
            object[] a = { Activator.CreateInstance(v3, x, y, z), Activator.CreateInstance(v3, 0f, -1f, 0f), null, 20f,
                (int)((dynamic)run.Static("RoR2.LayerIndex", "world")).mask, Enum.Parse(m.GetParameters()[5].ParameterType, "Ignore") };
            return (bool)m.Invoke(null, a) ? (float)((dynamic)a[2]).point.y : float.NaN;
        }

        [Fact]
        public void ThePaintBucketShowPlaysForEveryoneAndFollowsTheQaClock()
        {
            var run = new HostRun().Run("start", "run", "stage pelvitia");
            Assert.Contains("top 170.04 head 170.00..170.00 mat pelvitia_sa00zrock00_0", run.Line("EGG PAINT ledge at (15.40"));
            run.Run("goto 15.4 170.1 142", "interact", "wait 1");
            Assert.NotNull(run.Line("EGG SHARED PAINT-EGG started"));
            Assert.NotNull(run.Line("EGG PAINT show begins (age 0.0 s)"));
            Assert.Equal("Disabled", Usable(run, "PAINT-EGG"));
            dynamic home = Props(run, "bucketHome");
            dynamic track = Props(run, "bucketTrack");
            Assert.Equal(home.ToString("F3"), track[0].ToString("F3"));
            Assert.True((float)track[track.Length - 1].y < 1f, "the bucket ends on the ground below the head");

            // Samples at about 4, 8 and 20 s of show age; the bucket must be on its track each
            // time and the painted area must grow strictly.
            run.Run("wait 3");
            OnTrack(run);
            double early = PaintedArea(run);
            run.Run("wait 4");
            OnTrack(run);
            double mid = PaintedArea(run);
            Assert.Null(run.Line("PAINT show finished"));
            run.Run("wait 12");
            Assert.NotNull(run.Line("EGG PAINT show finished"));
            OnTrack(run);
            Assert.True((bool)((dynamic)run.Static("UnityEngine.GameObject", "Find", "puddle")).activeSelf);
            double full = PaintedArea(run);
            Assert.True(early > 0 && early < mid && mid < full, early + " < " + mid + " < " + full);
            Assert.Equal("Disabled", Usable(run, "PAINT-EGG"));

            // Age 10 must give at least the paint of the sample at about 8 s and clearly less than
            // the full painting.
            run.Run("call EggProps.QaPaintAge 10", "frames 1");
            Assert.NotNull(run.Line("EGG QA paint age 10"));
            OnTrack(run);
            Assert.InRange(PaintedArea(run), mid, full - 1);
            // Reset puts the bucket home, hides the paint and makes the egg usable again.
            run.Run("call EggProps.QaPaintReset", "frames 1");
            Assert.NotNull(run.Line("EGG QA paint reset"));
            Assert.Equal(home.ToString("F3"), (string)Props(run, "bucket").transform.position.ToString("F3"));
            Assert.False((bool)Props(run, "paintGo").activeSelf);
            Assert.Equal("Available", Usable(run, "PAINT-EGG"));

            // A session that reached the bucket runs its whole length, even past the approach limit.
            Egg(run, "PAINT-EGG").Def.duration = 6f;
            // Two COMPLETE lines in all: one from the first session and one from this six-second
            // one.
            run.Run("interact", "wait 7");
            Assert.Null(run.Line("never reached the bucket"));
            Assert.Equal(2, run.Lines.Count(l => l.Contains("EGG COMPLETE PAINT-EGG seat 0 body CommandoBody")));
        }

        [Fact]
        public void MadaraTakesTheVantageByStandingStillAndOnlyMadaraCan()
        {
            // Standing 8 s at the vantage as MadaraBody starts the egg without any interact.
            var run = new HostRun().Run("start", "run", "body MadaraBody", "stage pelvitia", "goto -62 151.2 132.6", "wait 8");
            Assert.NotNull(run.Line("EGG AUTO MAD-EGG MadaraBody stood still at the vantage"));
            Assert.NotNull(run.Line("EGG START MAD-EGG seat 0 body MadaraBody"));
            Assert.NotNull(run.Line("EGG VOICE MadaraVillage on MadaraBody"));
            // Assert.Contains on a list matches whole elements, so this is the exact line the
            // sound stub prints for the posted event.
            Assert.Contains("[Sound] Play_Pelvitia05_MadaraVillage on MadaraBody(Clone)", run.Lines);

            int from = run.Lines.Count;
            // Another body at the same spot, even with an interact, starts nothing and finds the
            // egg disabled.
            run.Run("body CommandoBody", "stage pelvitia", "goto -62 151.2 132.6", "wait 8", "interact");
            Assert.Equal(0, After(run, from, "EGG AUTO MAD-EGG"));
            Assert.Equal(0, After(run, from, "EGG START MAD-EGG"));
            Assert.Equal("Disabled", Usable(run, "MAD-EGG"));

            // With MadaraMonumentLine off the show still starts but no voice line is printed.
            var quiet = new HostRun().Config("[Discoveries06]", "MadaraMonumentLine = false")
                .Run("start", "run", "body MadaraBody", "stage pelvitia", "goto -62 151.2 132.6", "wait 8");
            Assert.NotNull(quiet.Line("EGG START MAD-EGG seat 0 body MadaraBody"));
            Assert.Null(quiet.Line("MadaraVillage"));
        }

        [Fact]
        public void TheMemorialBowBringsTheLeafGust()
        {
            var run = new HostRun().Run("start", "run", "stage pelvitia", "goto 220.4 0.1 -653");
            dynamic body = run.Host.Body;
            // The stone faces +x: the bow carries the head that way.
            float Lean() => (float)((dynamic)run.Static("DorroRa.EggRig", "For", body)).head.position.x - (float)body.transform.position.x;
            // Head x minus body x, so bowing toward +x raises it.
            float stand = Lean();
            run.Run("interact", "wait 2.5");
            Assert.InRange(Lean() - stand, 0.1f, 1f);
            Assert.NotNull(run.Line("EGG START MEM-EGG seat 0 body CommandoBody"));
            Assert.Contains("[Sound] Play_env_desert_wind_gust on CommandoBody(Clone)", run.Lines);
            Assert.Matches(@"EGG MEMORIAL gust id=[1-9]", run.Line("EGG MEMORIAL gust id="));
            Assert.True((bool)((dynamic)Props(run, "memLeaves")).GetComponent(run.Type("UnityEngine.ParticleSystem")).isPlaying);
            run.Run("wait 3.5");
            Assert.NotNull(run.Line("EGG COMPLETE MEM-EGG seat 0 body CommandoBody"));
        }

        [Fact]
        public void TheTatamiMatOpensTheHatchAndTheGroundGraphsGate()
        {
            var run = new HostRun().Run("start", "run", "stage pelvitia");
            dynamic ground = run.Static("DorroRa.NavBake", "Ground");
            // The doorway's 0.34 jambs stand between the 0.34 front pillars at x 293 and 297.
            float Edge(string wall, int side)
            {
                // The wall's centre x plus or minus half its box collider width: side 1 gives the
                // right face, -1 the left.
                dynamic g = run.Static("UnityEngine.GameObject", "Find", wall);
                return (float)g.transform.position.x + side * (float)g.GetComponent(run.Type("UnityEngine.BoxCollider")).size.x / 2f;
            }
            // 293.17 is 293 plus half of 0.34, the inner face of a pillar centred at 293, and
            // 296.83 mirrors it at 297; 295 is the middle, so each jamb lies between its pillar
            // and the centre.
            Assert.InRange(Edge("naka_wallFL", 1) - 0.34f, 293.17f, 295f);
            Assert.InRange(Edge("naka_wallFR", -1) + 0.34f, 295f, 296.83f);
            // Before opening, a ray from 3 m down at the hatch hits floor between 0.5 and 1 m.
            Assert.InRange(RayDown(run, 292.6f, 3f, 97.6f), 0.5f, 1f);
            run.Run("goto 292.6 0.9 96.2", "interact", "wait 1");
            Assert.NotNull(run.Line("EGG SHARED NAKA-EGG started"));
            Assert.Equal("Disabled", Usable(run, "NAKA-EGG"));
            Assert.True((float)Props(run, "nMat7").transform.position.y > 0.9f, "the mat lifts");
            run.Run("wait 8");
            // After 8 more seconds the nav gate and entrance are open and the hatch cover is
            // inactive.
            Assert.NotNull(run.Line("EGG NAKA nav gate open"));
            Assert.NotNull(run.Line("EGG NAKA entrance open (final)"));
            Assert.True((bool)ground.IsGateOpen("NakaHatch"));
            Assert.False((bool)Props(run, "nCover").activeSelf);
            Assert.True(RayDown(run, 292.6f, 3f, 97.6f) < -1f, "the stair below the hatch leads down");

            run.Run("call EggProps.QaNakaReset", "frames 2");
            Assert.NotNull(run.Line("EGG NAKA nav gate closed"));
            Assert.False((bool)ground.IsGateOpen("NakaHatch"));
            Assert.InRange(RayDown(run, 292.6f, 3f, 97.6f), 0.5f, 1f);
            // Age 5 already has the gate open and the way down clear, and both return within two
            // frames.
            run.Run("call EggProps.QaNakaAge 5", "frames 2");
            Assert.NotNull(run.Line("EGG QA naka age 5"));
            Assert.True((bool)ground.IsGateOpen("NakaHatch"));
            Assert.True(RayDown(run, 292.6f, 3f, 97.6f) < -1f);
        }
    }
}

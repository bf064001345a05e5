/*
 * These tests put a body on the pelvitia stage, send it to the Naka Shrine tablet and interact
 * with it. Read then steps the game one frame at a time, sampling the EggItachi statics seqT (the
 * clock) and cur (the binding) together with new log lines, so that each beat is stamped with its
 * time. Beats formats those times so that one string comparison checks the whole timeline, and a
 * missing beat shows as NaN. Other tests check how the configured body lists decide the tier and
 * the reaction, the config switches for the apparition and the linger, and loading of the .ksk
 * model files, including how a truncated file or one with a wrong magic fails.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The Naka Shrine's Stone Tablet: the reading, the apparition, the linger and the models it reads.</summary>
    public class TabletTests
    {
        /// <summary>What one reading showed, on the reading's clock (seconds since the reader arrived).</summary>
        sealed class Reading
        {
            /// <summary>
            /// This stays null if the sequence never bound or its clock never reached 2.9 s.
            /// </summary>
            public bool[] Layers;            // the tablet's layers shown just before the reading is over (3 s)
            /// <summary>
            /// NaN means the beat was never seen during the reading.
            /// </summary>
            public float Appears = float.NaN, Collapse = float.NaN, End = float.NaN;
        }

        /// <summary>
        /// Each call builds a fresh HostRun with the given config lines, then checks that the nav
        /// gate opened before the run is handed back.
        /// </summary>
        static HostRun Stage(string body, params string[] config)
        {
            var run = new HostRun().Config(config).Run("start", "run", "body " + body, "stage pelvitia", "call EggProps.QaNakaAge 5", "frames 2");
            Assert.NotNull(run.Line("EGG NAKA nav gate open"));
            return run;
        }

        /// <summary>
        /// UseSpot returns a text position. Trimming the parentheses and dropping the commas turns
        /// "(1, 2, 3)" into "goto 1 2 3".
        /// </summary>
        static string AtTablet(HostRun run) => "goto " + ((string)run.Host.Call("EggNet.UseSpot", "NAKA-TABLET")).Trim('(', ')').Replace(",", "");

        /// <summary>
        /// The reading's clock is the static seqT, and the sequence counts as bound while the
        /// static cur is not null.
        /// </summary>
        static float Clock(HostRun run) => (float)run.Static("DorroRa.EggItachi", "seqT");
        static bool Bound(HostRun run) => run.Static("DorroRa.EggItachi", "cur") != null;

        /// <summary>Goes to the tablet, reads it and plays the game frame by frame until the sequence has let go.</summary>
        static Reading Read(HostRun run, float seconds = 16f)
        {
            run.Run(AtTablet(run), "interact");
            var r = new Reading();
            // Only lines logged after this interact count, so lines from an earlier reading on the
            // same run cannot satisfy Seen.
            int from = run.Lines.Count;
            bool Seen(string s) => run.Lines.Skip(from).Any(l => l.Contains(s));
            bool bound = false;
            // The loop runs seconds / 0.02 single frames: 16 s gives 800 frames and 7 s gives 350.
            for (int i = 0; i < seconds / 0.02f; i++)
            {
                run.Host.Frames(1);
                float t = Clock(run);
                // The layers are sampled once, at the first bound frame whose clock is at 2.9 s or
                // later.
                if (r.Layers == null && Bound(run) && t >= 2.9f)
                    r.Layers = ((System.Collections.IEnumerable)run.Static("DorroRa.EggProps", "NakaTabletLayers")).Cast<dynamic>().Select(x => (bool)x.gameObject.activeSelf).ToArray();
                if (float.IsNaN(r.Appears) && Seen("ITACHI appears")) r.Appears = t;
                if (float.IsNaN(r.Collapse) && Seen("ITACHI collapse")) r.Collapse = t;
                // End is the clock at the first unbound frame that follows a bound one. Because
                // bound is updated only after this check, a sequence that never bound leaves End
                // as NaN.
                if (float.IsNaN(r.End) && bound && !Bound(run)) r.End = t;
                bound |= Bound(run);
            }
            return r;
        }

        /// <summary>
        /// Formatting with the invariant culture keeps "." as the decimal separator, so "4.2 11.4
        /// 13.6" compares the same under any locale.
        /// </summary>
        static string Beats(Reading r) => FormattableString.Invariant($"{r.Appears:F1} {r.Collapse:F1} {r.End:F1}");

        /// <summary>
        /// Unlike Seen, this counts across every line of the run, earlier readings included.
        /// </summary>
        static int Count(HostRun run, string s) => run.Lines.Count(l => l.Contains(s));

        [Fact]
        public void TheReadingRaisesTheApparitionThenIsSpentAndTheVillageLingers()
        {
            var run = Stage("CommandoBody", "[Discoveries]", "NakaLingerSeconds = 20");
            var r = Read(run, 17f);
            Assert.NotNull(run.Line("EGG START NAKA-TABLET seat 0 body CommandoBody"));
            Assert.NotNull(run.Line("EGG ITACHI sequence bound: CommandoBody tier 0 reaction Standard"));
            // At tier 0 only the first of the three layers is shown.
            Assert.Equal(new[] { true, false, false }, r.Layers);
            Assert.NotNull(run.Line("[Chat] <color=#b9a58c>The carvings are worn smooth."));
            Assert.Matches(@"EGG NAKA apparition assets loaded in \d+ ms \(itachi bones 4, meshes 3, crow frames 18\)$", run.Line("apparition assets loaded"));
            dynamic itc = run.Static("DorroRa.EggItachi", "itc");
            Assert.Equal("(292.60, -5.60, 113.00)", (string)itc.root.transform.position.ToString("F2"));
            // The three skinned meshes match the asset line: body and two eyes.
            Assert.Equal(3, (int)itc.smrs.Count);
            // The beats of the standard reaction: he appears, breaks into crows, the sequence ends.
            Assert.Equal("4.2 11.4 13.6", Beats(r));
            Assert.NotNull(run.Line("EGG ITACHI collapse shown=True"));
            Assert.Contains("[Sound] Play_Pelvitia05_NakaWings on naka_sfx3", run.Lines);
            Assert.Null(run.Line("EGG VOICE"));
            // The session ends about 1.7 s after the sequence lets go, at 13.6.
            Assert.Matches(@"EGG COMPLETE NAKA-TABLET seat 0 body CommandoBody t=15\.3\d$", run.Line("EGG COMPLETE"));
            Assert.NotNull(run.Line("EGG NAKA encounter used by master"));

            // The same player reads again: the carvings only, over at 3.9 s, the session at 5.6 s.
            var spent = Read(run, 7f);
            Assert.NotNull(run.Line("EGG ITACHI sequence bound: CommandoBody tier 0 reaction Standard (spent: reading only)"));
            Assert.NotNull(run.Line("[Chat] <color=#b9a58c>The carvings are still. Whatever watched you"));
            Assert.Equal("NaN NaN 3.9", Beats(spent));
            // Count scans both readings, so this proves the spent reading raised no second
            // apparition.
            Assert.Equal(1, Count(run, "ITACHI appears"));
            Assert.Matches(@"EGG COMPLETE NAKA-TABLET seat 0 body CommandoBody t=5\.6\d$", run.Line("EGG COMPLETE"));

            // Up in the open the linger runs for NakaLingerSeconds, longer while the figure was never seen.
            Assert.NotNull(run.Line("EGG LINGER armed (starts when the player leaves the shrine)"));
            Assert.Null(run.Line("LINGER started"));
            // The player moves away from the shrine to the open and waits 21 s, enough for the 20
            // s linger to run out.
            run.Run("goto 29 0 -490", "wait 21");
            Assert.NotNull(run.Line("EGG LINGER started for 20 s: crow@"));
            // Whether the figure got seen during the linger varies, so either the over line with
            // at least one sighting or the 15 s extension must appear.
            if (run.Line("LINGER figure SEEN") != null)
                Assert.Matches(@"EGG LINGER over at t=20\.0: the village is normal again \(figures shown \d, seen [1-9]", run.Line("LINGER over"));
            else
                Assert.NotNull(run.Line("EGG LINGER window extended +15 s (no figure seen yet; total +15 s)"));

            // The QA calls: the state line, one beat on demand, where it was put, a crow on a given spot.
            run.Run("call EggItachi.QaState");
            Assert.Matches(@"^seq=none stage=\d collapsed=False loaded=True gen=0\.00 .* linger=(running|idle)", run.Lines.Last());
            // The figure placed line must be logged after this point; FindIndex returns -1 when it
            // is not found.
            int from = run.Lines.Count;
            run.Run("call EggItachi.QaLinger 1", "wait 3", "call EggItachi.QaLingerPos");
            Assert.Contains("EggItachi.QaLinger done", run.Lines);
            Assert.NotNull(run.Line("EGG LINGER started for 20 s: figure@2 caws@"));
            Assert.True(run.Lines.FindIndex(from, l => l.Contains("EGG LINGER figure placed at t=")) > 0, "the figure stands");
            // QaLingerPos reports the figure one unit above the apparition root.
            Assert.Equal((itc.root.transform.position + (dynamic)run.Static("UnityEngine.Vector3", "up")).ToString(), run.Lines.Last());
            run.Run("call EggItachi.QaPerch 40 0 -480", "call EggItachi.QaLingerPos", "call EggItachi.QaState");
            Assert.Matches(@"EGG LINGER crow lands on QA spot at t=0\.0, 15 m, -?0\.\d m up, with a caw$", run.Line("LINGER crow lands"));
            // The second-to-last line is QaLingerPos's answer to QaPerch, the last is QaState.
            Assert.Equal("(40.00, 0.20, -480.00)", run.Lines[run.Lines.Count - 2]);
            Assert.Contains(" linger=running 0s/60s next=- crow ", run.Lines.Last());
        }

        [Fact]
        public void EachReactionPlaysItsOwnSequenceAndVoice()
        {
            // A linger of 0 switches it off, so it is never armed.
            var sasuke = Stage("YoungSasukeBody", "[Discoveries]", "NakaLingerSeconds = 0");
            var r = Read(sasuke, 19f);
            Assert.NotNull(sasuke.Line("EGG ITACHI sequence bound: YoungSasukeBody tier 1 reaction Sasuke"));
            Assert.Equal(new[] { true, true, false }, r.Layers);
            Assert.NotNull(sasuke.Line("[Chat] <color=#b9a58c>Your eyes pull more out of the stone"));
            Assert.Equal("4.2 11.4 13.6", Beats(r));
            Assert.Contains("[Sound] Play_Pelvitia05_SasukeShock on YoungSasukeBody(Clone)", sasuke.Lines);
            Assert.NotNull(sasuke.Line("EGG VOICE SasukeShock on YoungSasukeBody"));
            Assert.Matches(@"t=15\.3\d$", sasuke.Line("EGG COMPLETE NAKA-TABLET"));
            Assert.NotNull(sasuke.Line("EGG LINGER off (config LingerSeconds 0)"));
            Assert.Null(sasuke.Line("LINGER armed"));

            // Madara uses the default config, reads for the default 16 s and collapses 0.2 s
            // earlier than the standard reaction.
            var madara = Stage("ReanimatedMadaraBody");
            r = Read(madara);
            Assert.NotNull(madara.Line("EGG ITACHI sequence bound: ReanimatedMadaraBody tier 2 reaction Madara"));
            Assert.Equal(new[] { true, true, true }, r.Layers);
            Assert.NotNull(madara.Line("[Chat] <color=#b9a58c>Layer after layer opens to your eyes"));
            Assert.NotNull(madara.Line("EGG ITACHI appears (Madara path)"));
            Assert.Equal("4.2 11.2 13.4", Beats(r));
            Assert.Contains("[Sound] Play_Pelvitia05_MadaraDismiss on ReanimatedMadaraBody(Clone)", madara.Lines);
            Assert.Matches(@"t=15\.1\d$", madara.Line("EGG COMPLETE NAKA-TABLET"));
            Assert.NotNull(madara.Line("EGG LINGER not armed (Madara: no illusion took hold)"));

            var itachi = Stage("ItachiBody");
            // Itachi's collapse comes 0.6 s later than the standard one, and so do its end and
            // completion.
            r = Read(itachi, 17f);
            Assert.NotNull(itachi.Line("EGG ITACHI sequence bound: ItachiBody tier 1 reaction Itachi"));
            Assert.NotNull(itachi.Line("[Chat] <color=#b9a58c>The Mangekyo pulls the hidden passages"));
            Assert.NotNull(itachi.Line("EGG ITACHI appears (Itachi meets himself: no genjutsu)"));
            Assert.Equal("4.2 12.0 14.2", Beats(r));
            Assert.Contains("[Sound] Play_Pelvitia05_ItachiSelf on ItachiBody(Clone)", itachi.Lines);
            Assert.Matches(@"t=15\.9\d$", itachi.Line("EGG COMPLETE NAKA-TABLET"));
            Assert.Null(itachi.Line("NAKA void on"));
        }

        [Fact]
        public void TheBodyListsDecideTheTierAndTheNameTheReaction()
        {
            // An old config: its Rinnegan list gets PainBody merged in once; names are whole entries, spaces ignored.
            var run = new HostRun().Config("[Discoveries]", "SharinganBodies = KakashiBody, MadaraBody", "RinneganBodies = ReanimatedMadaraBody").Run("start");
            Assert.Equal("ReanimatedMadaraBody,PainBody", (string)run.Static("DorroRa.EggItachi", "RinneganBodies"));
            // Builds a bare GameObject named like a spawned body, e.g. "KakashiBody(Clone)", adds
            // a CharacterBody, and returns the tier and the reaction separated by a space.
            string Rule(string name)
            {
                dynamic go = Activator.CreateInstance(run.Type("UnityEngine.GameObject"), name + "(Clone)");
                object b = go.AddComponent(run.Type("RoR2.CharacterBody"));
                return run.Static("DorroRa.EggItachi", "Tier", b) + " " + run.Static("DorroRa.EggItachi", "ReactionOf", b);
            }
            // KakashiBody is tier 1 from the Sharingan list but keeps the Standard reaction,
            // MadaraBody gives "1 Madara", ReanimatedMadaraBody gives "2 Madara", and a bare
            // "Madara" gives "0 Standard".
            Assert.Equal(
                new[] { "0 Standard", "1 Standard", "0 Sasuke", "1 Madara", "2 Madara", "1 Itachi", "2 Standard", "2 Standard", "0 Standard" },
                new[] { "CommandoBody", "KakashiBody", "YoungSasukeBody", "MadaraBody", "ReanimatedMadaraBody", "ItachiBody", "PainBody", "ShedurrPainBody", "Madara" }.Select(Rule));

            // Madara's answer at the tablet is its own switch.
            var quiet = Stage("MadaraBody", "[Discoveries06]", "MadaraShrineLine = false");
            // A plain ten-second wait is enough to see the appearance without timing the beats.
            quiet.Run(AtTablet(quiet), "interact", "wait 10");
            Assert.NotNull(quiet.Line("EGG ITACHI appears (Madara path)"));
            Assert.Null(quiet.Line("MadaraDismiss"));
        }

        [Fact]
        public void WithTheApparitionOffTheTabletIsOnlyRead()
        {
            // With the apparition off, the reading follows the spent timeline: end at 3.9 s,
            // completion at 5.6 s, no assets loaded and no encounter used.
            var run = Stage("YoungSasukeBody", "[Discoveries]", "NakaApparition = false");
            var r = Read(run, 7f);
            Assert.NotNull(run.Line("EGG ITACHI sequence bound: YoungSasukeBody tier 1 reaction Sasuke"));
            Assert.Equal(new[] { true, true, false }, r.Layers);
            Assert.NotNull(run.Line("[Chat] <color=#b9a58c>Your eyes pull more out of the stone"));
            Assert.Equal("NaN NaN 3.9", Beats(r));
            Assert.Matches(@"EGG COMPLETE NAKA-TABLET seat 0 body YoungSasukeBody t=5\.6\d$", run.Line("EGG COMPLETE"));
            Assert.Null(run.Line("apparition assets"));
            Assert.Null(run.Line("ITACHI appears"));
            Assert.Null(run.Line("VOICE SasukeShock"));
            Assert.Null(run.Line("encounter used"));
        }

        [Fact]
        public void TheShippedModelsLoadWithTheirBonesPartsAndClips()
        {
            var run = new HostRun().Run("start");
            string props = Path.Combine(run.AssetDir, "Props");
            dynamic itachi = run.Static("DorroRa.KskData", "Load", Path.Combine(props, "itachi.ksk"));
            // Bone names start with a space, and the lookup takes them exactly: "head" without the
            // space finds nothing.
            Assert.Equal(new[] { " pelvis", " spine1", " neck", " head" }, ((System.Collections.IEnumerable)itachi.bones).Cast<dynamic>().Select(b => (string)b.name));
            Assert.Equal(new[] { "body itc_body.png", "eye_l itc_2itceye_0.png", "eye_r itc_2itceye_0.png" },
                ((System.Collections.IEnumerable)itachi.meshes).Cast<dynamic>().Select(p => (string)(p.name + " " + p.texture)));
            // Each mesh's texture file must sit in the Props folder next to the model.
            foreach (dynamic p in itachi.meshes) Assert.True(File.Exists(Path.Combine(props, (string)p.texture)));
            dynamic idle = itachi.Find("idle");
            Assert.True(idle.frames > 1);
            Assert.Null(itachi.Find("walk"));

            // The rig stands at the bind pose and follows the clip; a loop wraps, a clamp holds the last frame.
            dynamic rig = run.Type("DorroRa.KskRig").GetMethod("Build").Invoke(null, new object[] { itachi, null, "rig", null });
            Assert.Equal(3, (int)rig.smrs.Count);
            Assert.Equal("(0.00, 1.67, 0.00)", (string)rig.Bone(" head").position.ToString("F2"));
            Assert.Null(rig.Bone("head"));
            // The clip length in seconds is its frame count over its frame rate.
            float len = idle.frames / idle.fps;
            // Samples the clip at t and returns the head and neck local rotations as one string,
            // so two poses compare in one assertion.
            string Head(float t, bool loop) { rig.Sample(idle, t, loop); return rig.Bone(" head").localRotation.ToString("F4") + rig.Bone(" neck").localRotation.ToString("F4"); }
            // Looping at exactly one length lands back on the first pose, and half a length gives
            // a different pose.
            Assert.Equal(Head(0f, true), Head(len, true));
            Assert.NotEqual(Head(0f, true), Head(len * 0.5f, true));
            // Clamped at two and at three lengths, the pose is the same last frame, which differs
            // from the first.
            Assert.Equal(Head(len * 2f, false), Head(len * 3f, false));
            Assert.NotEqual(Head(len * 2f, false), Head(0f, false));

            dynamic crow = run.Static("DorroRa.KskData", "Load", Path.Combine(props, "crow.ksk"));
            dynamic flap = crow.Find("flap");
            // Bakes every frame of the flap clip on the first mesh; each baked frame keeps the
            // mesh's vertex count, and its bounds change across the clip.
            dynamic frames = crow.Bake(crow.meshes[0], flap, 0, flap.frames - 1);
            Assert.True(frames.Length >= 18);
            Assert.Equal((int)crow.meshes[0].vertexCount, (int)frames[0].vertices.Length);
            Assert.NotEqual(frames[0].bounds.ToString("F3"), frames[frames.Length / 2].bounds.ToString("F3"));
        }

        [Fact]
        public void ABrokenModelFileFailsWithItsPathAndTheSequenceEndsWithoutTheApparition()
        {
            // Run has not been called yet, so the asset files can be damaged before the plugin
            // first loads them.
            var run = new HostRun();
            string itachi = Path.Combine(run.AssetDir, "Props", "itachi.ksk");
            byte[] bytes = File.ReadAllBytes(itachi);
            // The itachi model is cut to half its length.
            File.WriteAllBytes(itachi, bytes.Take(bytes.Length / 2).ToArray());
            string crow = Path.Combine(run.AssetDir, "Props", "crow.ksk");
            bytes = File.ReadAllBytes(crow);
            // The crow file's fourth byte is overwritten with '2', so its header no longer
            // matches.
            bytes[3] = (byte)'2';
            File.WriteAllBytes(crow, bytes);

            // No body command is given, so the reader is CommandoBody, as the completion line
            // shows.
            run.Run("start", "run", "stage pelvitia", "call EggProps.QaNakaAge 5", "frames 2");
            var r = Read(run, 17f);
            Assert.Contains("EGG NAKA apparition load failed System.IO.EndOfStreamException: KSK1 file truncated: " + itachi, run.Line("apparition load failed"));
            // The failure is logged only once, even though both model files are broken.
            Assert.Equal(1, Count(run, "apparition load failed"));
            // The sequence still runs and ends at 13.6 s, but without the appears and collapse
            // beats, and no linger line is ever logged.
            Assert.Equal("NaN NaN 13.6", Beats(r));
            Assert.Matches(@"EGG COMPLETE NAKA-TABLET seat 0 body CommandoBody t=15\.3\d$", run.Line("EGG COMPLETE"));
            Assert.Null(run.Line("LINGER"));

            // The crow file with another magic fails the same way, naming its path.
            var e = Assert.Throws<System.Reflection.TargetInvocationException>(() => run.Static("DorroRa.KskData", "Load", crow));
            Assert.Equal("System.IO.InvalidDataException: not a KSK1 file: " + crow, e.InnerException.GetType().FullName + ": " + e.InnerException.Message);
        }
    }
}

/*
 * Exercises the stage's eggs end to end: each test starts a fresh host, writes any config lines
 * before the start, loads the stage, walks the player to an egg's use spot and interacts. It then
 * checks the host's log lines and reads the live egg objects through reflection. The static
 * helpers wrap that reflection so the tests can read ids, use spots, interactability and
 * highlights. The stage command has to run before any helper is called, since the eggs exist only
 * once the stage has spawned them.
 */
using System;
using System.Collections;
using System.Linq;
using Xunit;

namespace Tests
{
    public class EggTests
    {
        /// <summary>
        /// Config appends its lines to the cfg file before "start" runs, so the host reads them at
        /// start. The returned run is already past "start" and "run", so callers only add the stage
        /// command.
        /// </summary>
        static HostRun Village(params string[] config) => new HostRun().Config(config).Run("start", "run");

        static dynamic Egg(HostRun run, string id) => run.Static("DorroRa.EggNet", "Egg", id);

        /// <summary>
        /// The host returns the spot as a parenthesised triple. Take "(-37.51, 6.54, -191.05)":
        /// Trim strips the brackets and Replace drops the commas, giving "goto -37.51 6.54
        /// -191.05", three space-separated numbers for the goto command.
        /// </summary>
        static string UseSpot(HostRun run, string id) => "goto " + ((string)run.Host.Call("EggNet.UseSpot", id)).Trim('(', ')').Replace(",", "");

        /// <summary>
        /// Asks the egg how usable it is for the host body's Interactor and returns the enum name,
        /// such as "Available" or "Disabled" as asserted below.
        /// </summary>
        static string Usable(HostRun run, string id) =>
            Egg(run, id).GetInteractability(run.Host.Body.GetComponent(run.Type("RoR2.Interactor"))).ToString();

        static bool Lit(HostRun run, string id) => Egg(run, id).GetComponent(run.Type("RoR2.Highlight")).isOn;

        [Fact]
        public void EggsSpawnOnThisStageWhereTheirDefsPutThem()
        {
            var run = Village().Run("stage pelvitia");
            // The ids are matched as a substring, and the trailing comma means more follow. The
            // line is found only if these five ids open the list in this order.
            Assert.NotNull(run.Line("PELVITIA EGGS defs=10 ICH-EGG,HAT-EGG,HAT-CHAIR,SURVEY-EGG,REG-EGG,"));
            Assert.NotNull(run.Line("PELVITIA EGG spawned 10 eggs"));
            // One live egg per def: ten defs give ten entries in the Live list.
            Assert.Equal(10, ((IList)run.Static("DorroRa.PelvitiaEgg", "Live")).Count);
            Assert.Equal("(-35.05, 7.60, -190.90)", (string)Egg(run, "ICH-EGG").transform.position.ToString("F2"));
            // The use spot is a point beside the egg and not its position: x differs by about 2.5
            // m.
            Assert.Equal("(-37.51, 6.54, -191.05)", (string)run.Host.Call("EggNet.UseSpot", "ICH-EGG"));

            // With discoveries off, the defs still load (the shorter defs line matches), but
            // nothing spawns and Live stays empty.
            var off = Village("[Discoveries]", "Enabled = false").Run("stage pelvitia");
            Assert.NotNull(off.Line("PELVITIA EGGS defs=10"));
            Assert.Null(off.Line("EGG spawned"));
            Assert.Empty((IList)off.Static("DorroRa.PelvitiaEgg", "Live"));
        }

        [Fact]
        public void ARamenSessionIsCancelledByDamageThenCompletesOnceAndGivesTheSecondWind()
        {
            var run = Village("[Discoveries]", "SecondWindThreshold = 0.5", "SecondWindBarrier = 0.4", "SecondWindSpeedTime = 2", "SecondWindRegenTime = 9")
                .Run("stage pelvitia");
            // The highlight is off before the player moves and on once the player stands at the
            // use spot.
            Assert.False(Lit(run, "ICH-EGG"));
            run.Run(UseSpot(run, "ICH-EGG"));
            Assert.True(Lit(run, "ICH-EGG"));
            // One second into the session, the 0.1 hurt cancels it with why=damaged, and t reads
            // about 1.0.
            run.Run("interact", "wait 1", "hurt 0.1");
            Assert.NotNull(run.Line("EGG START ICH-EGG seat 0 body CommandoBody"));
            Assert.Matches(@"EGG CANCEL ICH-EGG seat 0 body CommandoBody why=damaged t=1\.0\d$", run.Line("EGG CANCEL"));
            // A cancelled session does not mark the player done, so the egg is usable again.
            Assert.Equal("Available", Usable(run, "ICH-EGG"));

            // A state the interaction itself starts in its first 0.3 s is not a skill use.
            run.Run("interact", "frames 1");
            run.Host.Body.GetComponent(run.Type("RoR2.EntityStateMachine")).SetState((dynamic)Activator.CreateInstance(run.Type("EntityStates.Idle")));
            run.Run("wait 2");
            // The seat line still shows the session two seconds after the forced Idle state, so
            // that state change did not cancel it.
            string seat = (string)run.Host.Call("EggNet.SeatLine", "body");
            Assert.StartsWith("CommandoBody session=ICH-EGG/0 pose=Ramen w=1.00 ", seat);
            // The foot sits at the use spot's x and y, with z moved from -191.05 to -189.45, which
            // is 1.60.
            Assert.EndsWith("foot=(-37.51, 6.54, -189.45)", seat);
            run.Run("wait 6");
            // Eight seconds of waits have passed, yet t reads 7.5x, so completion fires during the
            // last wait.
            Assert.Matches(@"EGG COMPLETE ICH-EGG seat 0 body CommandoBody t=7\.5\d$", run.Line("EGG COMPLETE"));
            // The done list holds the master's net id and not the body's, as StateLine shows.
            uint master = run.Host.Body.master.netId.Value;
            Assert.StartsWith("ICH-EGG done=[" + master + "] sessions=[] ", (string)run.Host.Call("EggNet.StateLine"));
            // Once per player: no second bowl, and the counter no longer lights up.
            Assert.Equal("Disabled", Usable(run, "ICH-EGG"));
            Assert.False(Lit(run, "ICH-EGG"));

            // The Second Wind is held above the threshold and fires below it.
            run.Run("status");
            // Above the threshold the Second Wind is held as a single waiting buff.
            Assert.EndsWith("buffs=bdPelvitiaSecondWindx1", run.Line("HOST status"));
            run.Run("hurt 0.3");
            // The first 0.3 hurt does not fire it; the second one does, and it logs the barrier
            // given.
            Assert.Null(run.Line("SECONDWIND fired"));
            run.Run("hurt 0.3", "status");
            Assert.EndsWith("barrier=44", run.Line("EGG SECONDWIND fired on CommandoBody"));
            // During the rush, move speed is 9.10, which is 1.3 times the 7.00 seen once the rush
            // ends.
            Assert.Contains(" moveSpeed=9.10 buffs=bdPelvitiaSecondWindRushx1,bdPelvitiaSecondWindRecoveryx1", run.Line("HOST status"));
            run.Run("wait 2.5", "status");
            // After 2.5 s the 2 s rush buff is gone and only recovery stays, with regen at its
            // base of 1.00.
            Assert.Contains(" regen=1.00 moveSpeed=7.00 buffs=bdPelvitiaSecondWindRecoveryx1", run.Line("HOST status"));
            // Out of combat (5 s after the hit) the regeneration adds 2 % of max health a second.
            run.Run("wait 3", "status");
            // 3.20 is the base 1.00 plus 2.20. That is 2 % of a 110 max health, the same max
            // health that makes the 0.4 barrier come to 44.
            Assert.Contains(" regen=3.20 moveSpeed=7.00 buffs=bdPelvitiaSecondWindRecoveryx1", run.Line("HOST status"));
            run.Run("wait 4", "status");
            // About 9.5 s after firing, past the 9 s regen time, recovery has ended and the buff
            // list is empty.
            Assert.EndsWith(" regen=1.00 moveSpeed=7.00 buffs=", run.Line("HOST status"));
        }

        [Fact]
        public void TheHatFliesOntoTheHeadAndStaysAndAnyBodySits()
        {
            var run = Village().Run("stage pelvitia");
            run.Run(UseSpot(run, "HAT-EGG"), "interact", "wait 1");
            dynamic fly = run.Static("UnityEngine.GameObject", "Find", "flyhat");
            // One second in, the flying hat is shown and the standing hat prop is hidden.
            Assert.True((bool)fly.activeSelf);
            Assert.False((bool)((dynamic)run.Static("DorroRa.EggProps", "standHat")).activeSelf);
            run.Run("wait 1");
            Assert.Matches(@"EGG COMPLETE HAT-EGG seat 0 body CommandoBody t=1\.6\d$", run.Line("EGG COMPLETE"));
            // The hat attaches by the Head crown rule, and the log reports the brim size.
            Assert.NotNull(run.Line("EGG HAT CommandoBody on crown rule Head brim=0.41m"));
            run.Run("wait 5");
            dynamic hat = run.Static("UnityEngine.GameObject", "Find", "PelvitiaHokageHat");
            // Five seconds later the hat is still active, parented to a Head transform inside the
            // host body.
            Assert.True((bool)hat.activeInHierarchy);
            Assert.Equal("Head", (string)hat.transform.parent.name);
            Assert.True((bool)hat.transform.IsChildOf(run.Host.Body.transform));
            Assert.Contains(" hat=on ", (string)run.Host.Call("EggNet.SeatLine", "body"));

            // Any body can sit in the chair. A plain Commando completes it at about 9.0 s but gets
            // no voice line and no pipe.
            run.Run(UseSpot(run, "HAT-CHAIR"), "interact", "wait 9.5");
            Assert.Matches(@"EGG COMPLETE HAT-CHAIR seat 0 body CommandoBody t=9\.0\d$", run.Line("EGG COMPLETE"));
            Assert.Null(run.Line("EGG VOICE"));
            Assert.Null(run.Line("EGG PIPE"));
        }

        [Fact]
        public void HiruzensChairPostsHisLineAndGivesThePipe()
        {
            // The body command runs before the stage, so the player spawns as HiruzenBody.
            var run = Village().Run("body HiruzenBody", "stage pelvitia");
            run.Run(UseSpot(run, "HAT-CHAIR"), "interact", "wait 3");
            // Within three seconds of sitting, the sound plays on the body's clone, the voice line
            // posts and the pipe is given.
            Assert.NotNull(run.Line("[Sound] Play_Pelvitia05_HiruzenChair on HiruzenBody(Clone)"));
            Assert.NotNull(run.Line("EGG VOICE HiruzenChair on HiruzenBody"));
            Assert.NotNull(run.Line("EGG PIPE given to HiruzenBody"));
            run.Run("wait 7");
            // The pipe attaches to the Mouth of the model later in the session, before completion.
            Assert.NotNull(run.Line("EGG PIPE attached to Mouth on mdlHiruzen"));
            Assert.NotNull(run.Line("EGG COMPLETE HAT-CHAIR seat 0 body HiruzenBody"));
        }

        [Fact]
        public void TheSurveyGivesInsightThatRevealsInteractablesInRadius()
        {
            // The insight duration is read from the Discoveries section, and the radius from
            // Discoveries06.
            var run = Village("[Discoveries]", "InsightSeconds = 5", "[Discoveries06]", "InsightRadius = 300").Run("stage pelvitia");
            run.Run(UseSpot(run, "SURVEY-EGG"), "interact", "wait 6.2", "status");
            Assert.NotNull(run.Line("EGG COMPLETE SURVEY-EGG seat 0 body CommandoBody"));
            Assert.NotNull(run.Line("EGG INSIGHT 5s on CommandoBody"));
            Assert.EndsWith("buffs=bdPelvitiaInsightx1", run.Line("HOST status"));
            // The reveal list is read 2.5 s after the survey completes, and its count must match
            // the count in the log line.
            run.Run("wait 2.5");
            var revealed = ((IEnumerable)run.Static("RoR2.ChestRevealer+RevealedObject", "currentlyRevealed")).Cast<dynamic>().ToList();
            Assert.NotEmpty(revealed);
            Assert.EndsWith("revealing " + revealed.Count + " interactables within 300 m", run.Line("EGG INSIGHT revealing"));
            dynamic core = run.Host.Body.corePosition;
            // Distances are measured from the body's core position.
            float Far(dynamic o) => (float)(o.transform.position - core).magnitude;
            Assert.All(revealed, r => Assert.True(Far(r) <= 300f));
            var chests = ((IEnumerable)run.Static("RoR2.InstanceTracker", "FindInstancesEnumerable", run.Type("RoR2.PurchaseInteraction"))).Cast<dynamic>();
            // At least one purchase interaction lies beyond 300 m, so the radius really left
            // something out.
            Assert.Contains(chests, c => Far(c) > 300f);
            // Well past the 5 s insight, the buff list is empty.
            run.Run("wait 3", "status");
            Assert.EndsWith("buffs=", run.Line("HOST status"));
        }

        [Fact]
        public void TheRegistryKeepsEightNamesAndItsStateSurvivesARoundTrip()
        {
            var run = Village().Run("stage pelvitia");
            // One second in, the registry session is still running, so the first round trip
            // carries it.
            run.Run(UseSpot(run, "REG-EGG"), "interact", "wait 1");
            dynamic egg = Egg(run, "REG-EGG");
            var idType = run.Type("UnityEngine.Networking.NetworkIdentity");
            var obj = run.Type("UnityEngine.Object");
            // A second egg is made from the prefab through the single-argument Instantiate, to
            // receive the live egg's state.
            dynamic copy = ((dynamic)obj.GetMethod("Instantiate", new[] { obj }).Invoke(null, new[] { run.Static("DorroRa.EggNet", "Prefab") }))
                .GetComponent(run.Type("DorroRa.PelvitiaEgg"));
            // Serializes the live egg's NetworkIdentity state with the initial flag, then
            // deserializes it into the copy with the same flag.
            void RoundTrip() => copy.GetComponent(idType).DeserializeState((byte[])egg.GetComponent(idType).SerializeState(true), true);
            RoundTrip();
            Assert.Equal("REG-EGG", (string)copy.Id);
            Assert.Equal(1, (int)copy.Sessions.Count);
            Assert.Equal((uint)egg.Sessions[0].serial, (uint)copy.Sessions[0].serial);
            // A session stores the body's net id, while the done list stores the master's.
            Assert.Equal((uint)run.Host.Body.netId.Value, (uint)copy.Sessions[0].body);

            run.Run("wait 3");
            string line = "Commando: unfamiliar visitor. Village of origin: unknown. The guards will keep an eye on them.";
            // The same registry line goes to the log and to chat, the chat version with a coloured
            // heading.
            Assert.NotNull(run.Line("EGG REGISTRY Commando | " + line));
            Assert.NotNull(run.Line("[Chat] <color=#e8c070>Pelvitia visitor registry:</color> " + line));
            dynamic desk = ((dynamic)run.Static("DorroRa.EggProps", "ledgerText")).GetComponent(run.Type("TMPro.TextMeshPro"));
            // The desk text numbers each entry and puts two spaces after the dot.
            Assert.Equal("1.  Commando", (string)desk.text);
            // Eight more signatures push the first one out.
            object hiruzen = ((dynamic)run.Static("RoR2.BodyCatalog", "FindBodyPrefab", "HiruzenBody")).GetComponent(run.Type("RoR2.CharacterBody"));
            // Signs directly with the Hiruzen body prefab's CharacterBody eight times. The ledger
            // keeps eight names, so the Commando entry drops out and the desk reads 1 to 8
            // Hiruzen.
            for (int i = 0; i < 8; i++) run.Static("DorroRa.EggRegistry", "Sign", egg, hiruzen);
            Assert.Equal(8, (int)egg.Ledger.Count);
            Assert.Equal(string.Join("\n", Enumerable.Range(1, 8).Select(i => i + ".  Hiruzen")), (string)desk.text);

            // The second round trip, after the session ended, carries no sessions but copies the
            // done list, the ledger and the position.
            RoundTrip();
            Assert.Equal(0, (int)copy.Sessions.Count);
            Assert.Equal(string.Join(",", egg.Done), string.Join(",", copy.Done));
            Assert.Equal((uint)run.Host.Body.master.netId.Value, (uint)copy.Done[0]);
            Assert.Equal(string.Join(",", egg.Ledger), string.Join(",", copy.Ledger));
            Assert.Equal((string)egg.transform.position.ToString(), (string)copy.transform.position.ToString());
        }
    }
}

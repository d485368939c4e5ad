/*
 * Drives a scripted game host through xUnit tests of the Blood Moon event and the Monstrum altar
 * discovery. Job tests start a fresh host process from a text script and check its console output
 * with regexes. Rule tests share one session from the "Host" collection fixture, and they change
 * net time, keys or Harmony patches. They undo every change in finally blocks, so later tests in
 * that collection see the world as it was.
 */
using System.Text.RegularExpressions;
using HarmonyLib;
using TameMate.Host;
using TameMate.SoldaVia;
using Xunit;

namespace TameMate.Tests
{
    // Blood Moon: a host of its own, so the Raven's queue holds only the start-up tips (seven, the spawn tips first).
    public class BloodMoonJobTests
    {
        [Fact]
        public void TheFifthNightRisesReportsBringsTheRavenTipAndEndsAtDawn()
        {
            // Starts the night of day 5 and lists the keys while the event should be running.
            var script = new System.Text.StringBuilder("day 5 night\ntick 2\nconsole listkeys\ntick 31\n");
            // Ten rounds of looking at and using the Raven, eight ticks apart, give its queue time
            // to get past the start-up tips to the Blood Moon one.
            for (int i = 0; i < 10; i++) script.Append("look Raven\nuse\ntick 8\n");
            script.Append("day 6\ntick 2\nconsole listkeys\nquit\n");
            string o = HostProcess.Play(script.ToString(), HostProcess.NewFolder("config"));
            // Output before this index is the night and output after it is dawn, so the key and
            // message checks below are sliced here.
            int dawn = o.IndexOf("> day 6");
            Assert.Contains("[Biome] ¡LA LUNA DE SANGRE SE ALZA!", o);
            Assert.Matches(@"Keys: .*\bbloodmoon\b", o.Substring(0, dawn));
            // Counts only the output before the first Raven look, where the intensity line must
            // appear exactly twice.
            Assert.Equal(2, Regex.Matches(o.Substring(0, o.IndexOf("> look Raven")), @"\[TopLeft\] Luna de Sangre: intensidad x2 \|").Count);
            Assert.Contains("[Raven 45s] Luna de Sangre: ", o);
            Assert.Contains("Durante la Luna de Sangre pueden aparecer más enemigos nocturnos.", o);
            Assert.Contains("[Center] <color=#ffcccc>El amanecer disipa la Luna de Sangre...</color>", o.Substring(dawn));
            Assert.DoesNotMatch(@"Keys: .*\bbloodmoon\b", o.Substring(dawn));
        }
    }

    // Blood Moon rules in the shared world: the forced start, sleep, which hits grow, the spawn boost.
    [Collection("Host")]
    public class BloodMoonRuleTests
    {
        private readonly HostSession host;

        public BloodMoonRuleTests(HostFixture fixture) { host = fixture.Session; }

        /// <summary>
        /// Returns the health the target lost from one scripted hit of 4 from the given attacker,
        /// as health before minus health after.
        /// </summary>
        private float Dealt(string target, string from)
        {
            Character c = host.Find(target).GetComponent<Character>();
            float before = c.GetHealth();
            host.Run("hit " + target + " 4 from " + from);
            return before - c.GetHealth();
        }

        [Fact]
        public void AForcedMoonRefusesSleepAndOnlyWildHitsGrow()
        {
            double time = ZNet.instance.GetTimeSeconds();
            try
            {
                ZNet.instance.SetNetTime(GameStart.EnvDay(4, 0.5f));
                host.Run("pos 0 0");
                host.Run("spawn Troll 1 6 0 as BMT");
                host.Run("spawn Greyling 1 4 0 as BMG");
                // Baselines taken before the moon starts: a wild creature's hit on the troll and
                // the player's own hit.
                float wild = Dealt("BMT", "BMG"), mine = Dealt("BMT", "P");
                Assert.Contains("ACTIVADA", host.Run("console tm bloodmoon start"));
                Assert.Contains("¡LA LUNA DE SANGRE SE ALZA!", host.Run("tick 2"));
                Assert.Contains("activa=True", host.Run("console tm bloodmoon status"));
                // Normal sets the multiplier to 1.25; the player's own hits stay as they were.
                Assert.Equal(wild * 1.25f, Dealt("BMT", "BMG"), 2);
                Assert.Equal(mine, Dealt("BMT", "P"), 2);
                // Late in day 4, where sleep is refused while the moon is active and allowed again
                // once it is stopped.
                ZNet.instance.SetNetTime(GameStart.EnvDay(4, 0.9f));
                Assert.False(EnvMan.instance.CanSleep());
                ZNet.instance.SetNetTime(GameStart.EnvDay(4, 0.5f));
                host.Run("console tm bloodmoon stop");
                Assert.Contains("El amanecer disipa la Luna de Sangre...", host.Run("tick 1"));
                ZNet.instance.SetNetTime(GameStart.EnvDay(4, 0.9f));
                Assert.True(EnvMan.instance.CanSleep());
            }
            finally
            {
                // Stopping again here keeps an active moon from leaking into later tests in the
                // shared session if an assert fails midway.
                host.Run("console tm bloodmoon stop");
                ZNet.instance.SetNetTime(time);
                host.Run("kill BMT");
                host.Run("kill BMG");
            }
        }

        [Fact]
        public void TheSpawnBoostShortensIntervalsAndRaisesCapsWithinBounds()
        {
            // Factor 2 halves an interval, but not below 8 s or the original if shorter; caps grow up to 16.
            Assert.Equal(30f, RevisionPolicy.SpawnInterval(60f, 2f));
            // 20 / 4 = 5 is raised to the 8 s floor.
            Assert.Equal(8f, RevisionPolicy.SpawnInterval(20f, 4f));
            // 5 / 2 = 2.5, but 5 is already under the floor, so the original 5 is kept.
            Assert.Equal(5f, RevisionPolicy.SpawnInterval(5f, 2f));
            // 5 × 1.5 = 7.5 comes out as 8.
            Assert.Equal(8, RevisionPolicy.SpawnCap(5, 1.5f));
            // 12 × 2 = 24 is cut down to the cap of 16.
            Assert.Equal(16, RevisionPolicy.SpawnCap(12, 2f));
            // A cap already above 16 stays at 20 and is not lowered.
            Assert.Equal(20, RevisionPolicy.SpawnCap(20, 2f));
        }
    }

    // Without the Monstrum locations: a host of its own, so the warning's once-per-altar state is fresh.
    public class MonstrumJobTests
    {
        [Fact]
        public void EikthyrsDeathUnlocksTheAltarSearchAndWarnsOnceWithoutMonstrum()
        {
            string o = HostProcess.Play("spawn Eikthyr as E\nkill E\nconsole listkeys\ntick 15\nmap\ntick 130\nmap\nquit\n", HostProcess.NewFolder("config"));
            Assert.Matches(@"Keys: .*\bdefeated_eikthyr\b", o);
            // Exactly one match across both map checks and 145 ticks shows the warning fires only
            // once for the altar.
            Assert.Single(Regex.Matches(o, @"\[Warning:TameMate Discovery\] Prerequisite defeated_eikthyr is complete, but world \d+ has no registered AltarAsmodeus_TW\."));
            // Both map commands show no pins, since no altar is registered.
            Assert.Equal(2, Regex.Matches(o, @"map: 0 pin\(s\)").Count);
        }
    }

    [Collection("Host")]
    public class MonstrumRuleTests
    {
        private readonly HostSession host;

        public MonstrumRuleTests(HostFixture fixture) { host = fixture.Session; }

        /// <summary>
        /// Static, because the Harmony postfix is a static method; it is reset to 0 before each
        /// run.
        /// </summary>
        private static int asked;
        /// <summary>
        /// Only lookups of AltarSvalt_TW are counted, and all other location searches are ignored.
        /// </summary>
        private static void Count(string name) { if (name == "AltarSvalt_TW") asked++; }

        [Fact]
        public void AMissingAltarIsAskedForAgainEverySixtySeconds()
        {
            // The discovery polls every 10 s but asks the game again for a missing altar only after 60 s.
            var harmony = new Harmony("tests.monstrum");
            harmony.Patch(AccessTools.Method(typeof(Game), nameof(Game.DiscoverClosestLocation)), postfix: new HarmonyMethod(typeof(MonstrumRuleTests), nameof(Count)));
            try
            {
                asked = 0;
                host.Run("console setkey defeated_gdking");
                host.Run("tick 130");
                // Over 130 s with a 60 s spacing, two or three queries fit, depending on where the
                // first one falls.
                Assert.InRange(asked, 2, 3);
            }
            finally
            {
                // Removes the counting postfix so that other tests call the unpatched method.
                harmony.UnpatchAll(harmony.Id);
                host.Run("console removekey defeated_gdking");
            }
        }
    }
}

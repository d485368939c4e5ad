/*
 * Exercises the taming jobs in two ways: against a shared running host, and against the encounter
 * classes directly. The host-driven tests send console-style commands through host.Run and read
 * back its text output and ZDO dumps. They remove the creatures and reset the settings they
 * change, so later tests on the same session start alike; the xUnit Collection attribute keeps
 * them from running side by side. The pure tests build the coordinator, clock, protocol, presenter
 * and panel with fixed millisecond times and authorities that approve everything. Two tests start
 * a separate host process with a fresh config folder instead.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using GP04.Presentation;
using GP041;
using GP044;
using GP045;
using TameMate.Host;
using TameMate.Lineages;
using TameMate.SoldaVia;
using UnityEngine;
using Xunit;

namespace TameMate.Tests
{
    // Taming jobs: wildlife companions, the combat duel, GP-04 behind its pin, the tame
    // bootstrap and the breeding mutations.
    [Collection("Host")]
    public class CombatTamingTests
    {
        /// <summary>
        /// Every host test changes this shared session, which is why each one ends by removing its
        /// spawned creatures and resetting any config it set.
        /// </summary>
        private readonly HostSession host;

        public CombatTamingTests(HostFixture fixture) { host = fixture.Session; }

        /// <summary>Steers the next Random.value into the wanted range, as a seed would.</summary>
        private static void NextRoll(Func<float, bool> wanted)
        {
            // Draws values until one satisfies wanted, then rewinds the generator to the state
            // just before that draw, so the code under test reads that same value next. A draw
            // that fails stays consumed, which is what moves the generator on; if no value in
            // Unity's 0 to 1 range satisfies wanted, the loop does not end.
            while (true)
            {
                // The state is captured before the draw, because reading Random.value advances it.
                UnityEngine.Random.State s = UnityEngine.Random.state;
                if (wanted(UnityEngine.Random.value)) { UnityEngine.Random.state = s; return; }
            }
        }

        [Fact]
        public void TamedWildlifeBecomesACompanionThatCannotBeRidden()
        {
            // The deer's AnimalAI is swapped for a MonsterAI; it takes orders but refuses a rider.
            host.Run("pos 0 0");
            // "as FD" gives the spawn a handle that zdo, look and HostFixture.Remove use later.
            host.Run("spawn Deer 1 -3 3 as FD");
            Assert.Contains("Fauna AI handoff complete: Deer(Clone)", host.Run("console tame"));
            string zdo = host.Run("zdo FD");
            Assert.Contains("tm_owner = " + GameStart.PlayerID, zdo);
            Assert.Contains("tm_order = 1", zdo);
            Assert.Contains("tm_command_active = 1", zdo);
            host.Run("look FD");
            host.Run("tick 1");
            // The refusal is matched against the command's reply text, so its wording must stay
            // exactly as the mod prints it.
            Assert.Contains("Esta criatura es demasiado delicada para ser montada.", host.Run("console tm mount"));
            HostFixture.Remove(host, "FD");
        }

        [Fact]
        public void ADuelSubduesABoarOnlyWithItsTrophyCarried()
        {
            // Without the trophy a boar beaten below 35 % stays wild; with it, one more hit
            // starts the trial and the boar yields.
            HostFixture.RemoveCompanions(host);
            host.Run("pos 0 0");
            // Boar trophies are cleared first, since carrying one is the condition under test; 99
            // is an upper bound on the stack.
            host.Player.GetInventory().RemoveItem("$item_trophyboar", 99);
            host.Run("give AxeStone");
            // The axe is equipped only when no weapon is held, so the hits below come from a
            // weapon in hand.
            if (host.Player.GetCurrentWeapon() == null) host.Run("useitem AxeStone");
            host.Run("spawn Boar 1 4 4 as DB");
            // Hits of 1 damage from the player, at most 20, until the reported health is at or
            // below 35 % of the maximum. For example, "health 7/20" ends the loop because 7 <=
            // 0.35 × 20 = 7. If the reply lacks the "health a/b" text, the empty group makes
            // float.Parse throw.
            for (int i = 0; i < 20; i++)
            {
                Match m = Regex.Match(host.Run("hit DB 1 from P"), @"health ([\d.]+)/([\d.]+)");
                host.Run("tick 1");
                if (float.Parse(m.Groups[1].Value) <= 0.35f * float.Parse(m.Groups[2].Value)) break;
            }
            // Four more seconds pass with the boar beaten but no trophy carried, and it must still
            // be untamed.
            host.Run("tick 4");
            Assert.DoesNotContain("tamed = 1", host.Run("zdo DB"));
            host.Run("give TrophyBoar");
            // A light 0.2 hit, now with the trophy, followed by four ticks; both replies are
            // joined, so each message may appear in either.
            string duel = host.Run("hit DB 0.2 from P") + host.Run("tick 4");
            Assert.Contains("cede ante tu resistencia y temple vikingo!", duel);
            Assert.Contains("jura lealtad como tu compañero!", duel);
            string zdo = host.Run("zdo DB");
            Assert.Contains("tamed = 1", zdo);
            Assert.Contains("tm_owner = " + GameStart.PlayerID, zdo);
            Assert.Contains("tm_order = 1", zdo);
            // Cleanup leaves the player without the axe or trophies for later tests on the shared
            // host.
            host.Run("drop AxeStone");
            host.Player.GetInventory().RemoveItem("$item_trophyboar", 99);
            HostFixture.Remove(host, "DB");
        }

        [Fact]
        public void ARefusedSpecialTameEnragesTheCreatureUntilItsCooldownEnds()
        {
            // Roll (sv RevisionRuntime.Attempt): an undead creature is tamed at 20 %. A miss
            // adds fury (+10 % health) and a 30 s cooldown; a later hit of the roll removes it.
            host.Run("pos 0 0");
            host.Run("spawn Boar 1 -4 4 as UB");
            Character boar = host.Find("UB").GetComponent<Character>();
            ZDO zdo = boar.GetComponent<ZNetView>().GetZDO();
            // Setting TM_IsUndead on the ZDO marks the boar for the special roll; one tick lets
            // that apply before the maximum health is read as the base.
            zdo.Set("TM_IsUndead", 1);
            host.Run("tick 1");
            float health = boar.GetMaxHealth();
            // Transcript length before the attempt, so only text written after this point is
            // searched.
            int mark = host.Transcript.Length;
            // Forces a miss: the next draw is at least 0.2, outside the 20 % success band.
            NextRoll(v => v >= 0.2f);
            Assert.False(RevisionRuntime.Attempt(boar, host.Player));
            Assert.Contains("Doma rechazada (20% de éxito).\nFuria: +10% vida y daño. Nuevo intento en 30 s.", host.Transcript.Substring(mark));
            Assert.Equal(1, zdo.GetInt("TM_070_RejectCount"));
            host.Run("tick 1");
            // Fury raises maximum health by 10 %, e.g. 10 to 11, compared to two decimals; the
            // tick before lets the change apply.
            Assert.Equal(health * 1.1f, boar.GetMaxHealth(), 2);
            Assert.True(RevisionRuntime.CoolingDown(boar));
            // This attempt falls inside the 30 s cooldown and fails; no roll was steered for it.
            Assert.False(RevisionRuntime.Attempt(boar, host.Player));
            // 31 s passes the 30 s cooldown with a second to spare.
            host.Run("tick 31");
            // Forces a hit with a draw below 0.2.
            NextRoll(v => v < 0.2f);
            Assert.True(RevisionRuntime.Attempt(boar, host.Player));
            // The success clears the reject count and removes the fury bonus, so health is back to
            // the base read earlier.
            Assert.Equal(0, zdo.GetInt("TM_070_RejectCount"));
            Assert.Equal(health, boar.GetMaxHealth(), 2);
            HostFixture.Remove(host, "UB");
        }

        [Fact]
        public void GP04StaysBehindItsPinAndLogsThatItIsOff()
        {
            // The encounter announces itself, then the integrity pin turns it off; its console
            // commands are never registered.
            string log = host.StartLog;
            // Ordinal search in the startup log; the log is passed as the failure message, so a
            // miss shows what was logged.
            int active = log.IndexOf("TameMate 0.8.5 Combat Taming active", StringComparison.Ordinal);
            Assert.True(active >= 0, log);
            // The disabled line must come after the announcement, which checks order as well as
            // presence.
            Assert.True(log.IndexOf("GP045 disabled: InvalidOperationException", StringComparison.Ordinal) > active);
            // The command's absence shows up as the console's unknown-command reply.
            Assert.Contains("Unknown command gp04dev_status", host.Run("console gp04dev_status"));
        }

        /// <summary>
        /// Accepts every piece of evidence, so the coordinator outcomes below come only from its
        /// own rules and times.
        /// </summary>
        private sealed class Proofs : IProofAuthority
        {
            public bool Threat(ThreatEvidence e, Stamp scope, string actor) => true;
            public bool Impact(ImpactEvidence e, Stamp scope, string actor) => true;
            public bool Decision(DecisionEvidence e) => true;
            public bool Commit(CommitEvidence e) => true;
        }

        [Fact]
        public void TheEncounterNeedsSurvivedTimeThenOneConfirmedCapture()
        {
            // CombatCoordinator: survived threats add time; a player attack before the
            // challenge passes wipes it; a rejection sets a cooldown; a confirmed capture pays once;
            // another authority ends the encounter.
            var scope = new Stamp("s", "boar", "peer", 1);
            // Every call below passes the revision-1 scope; a stamp with a different revision is
            // tried at the end.
            var c = new CombatCoordinator(new Rules(1000, 10000, 2000, 0.35m), scope, "P", 0, 5000, 8, 7, new Proofs());
            // Threat 1 spans 0 to 600 ms, is observed at 700 and is accepted after a block.
            Assert.True(c.ObserveThreat(new ThreatEvidence { Id = 1, Start = 0, End = 600, Response = Defense.Block }, 700, scope));
            // The player's own attack at 800, before the challenge has passed, resets the
            // accumulated time to 0.
            Assert.True(c.ObservePlayerAttack(800, scope));
            Assert.Equal(0, c.ActiveTime);
            // Threat 2 (500 to 900) is refused. Threat 3 starts at 900, where threat 2 ends, and
            // spans 1100 ms; after it, combat is enabled.
            Assert.False(c.ObserveThreat(new ThreatEvidence { Id = 2, Start = 500, End = 900, Response = Defense.Dodge }, 900, scope));
            Assert.True(c.ObserveThreat(new ThreatEvidence { Id = 3, Start = 900, End = 2000, Response = Defense.Dodge }, 2000, scope));
            Assert.True(c.CombatEnabled);
            var hit = new ImpactEvidence { Id = 1, Action = 1, WeaponIdentity = "AxeStone", Health = 30, Maximum = 100, ResolvedDamage = 5, Source = GP044.Source.Melee };
            // A non-lethal request at 60/100 health (60 %) is refused against the 0.35 fraction;
            // the next, at 30/100 (30 %), is granted with a token.
            Assert.False(c.RequestNonlethal(new ImpactEvidence { Id = 9, Action = 1, WeaponIdentity = "AxeStone", Health = 60, Maximum = 100, ResolvedDamage = 5, Source = GP044.Source.Melee }, 2100, scope, out _));
            Assert.True(c.RequestNonlethal(hit, 2100, scope, out Token first));
            // A rejected decision sends the encounter back to Started and turns combat off again.
            Assert.True(c.Resolve(new DecisionEvidence { Token = first, Accepted = false, CooldownUntil = 30000 }, 2200, scope));
            Assert.Equal(GP041.Phase.Started, c.State);
            Assert.False(c.CombatEnabled);

            // Second coordinator: one Survive threat of 1500 ms, then Request, Resolve and Confirm
            // at 1600, 1700 and 1800 with the same token.
            var d = new CombatCoordinator(new Rules(1000, 10000, 2000, 0.35m), scope, "P", 0, 5000, 8, 8, new Proofs());
            d.ObserveThreat(new ThreatEvidence { Id = 1, Start = 0, End = 1500, Response = Defense.Survive }, 1500, scope);
            Assert.True(d.Request(hit, 1600, scope, out Token token));
            Assert.True(d.Resolve(new DecisionEvidence { Token = token, Accepted = true }, 1700, scope));
            Assert.True(d.Confirm(new CommitEvidence { Token = token, Receipt = 42 }, 1800, scope));
            // The reward ticket carries the receipt given to Confirm, and a second take fails.
            Assert.True(d.TakeRewardTicket(out long receipt));
            Assert.Equal(42, receipt);
            Assert.False(d.TakeRewardTicket(out _));

            var e = new CombatCoordinator(new Rules(1000, 10000, 2000, 0.35m), scope, "P", 0, 5000, 8, 9, new Proofs());
            // Advancing under a stamp with revision 2 instead of 1 ends the encounter and records
            // the reason.
            Assert.False(e.Advance(100, new Stamp("s", "boar", "peer", 2)));
            Assert.Equal("authority-changed", e.EndReason);
        }

        [Fact]
        public void ThePressureClockCountsOnlyContinuousPressureInHalfSecondChunks()
        {
            // PressureClock: a sensed hostile with an attack or a lease, in steps of 250 ms at
            // most; chunks of 500 ms; a gap discards the partial segment. Duration: 10-60 s.
            var clock = new PressureClock();
            // Times are milliseconds; Reset(0) starts the clock at 0.
            clock.Reset(0);
            // Steps at 0, 250 and 500 with both flags true form one continuous 500 ms chunk,
            // reported as 0 to 500 on the third step.
            Assert.False(clock.Step(0, true, true, 0.1f, out _, out _));
            Assert.False(clock.Step(250, true, true, 0.1f, out _, out _));
            Assert.True(clock.Step(500, true, true, 0.1f, out long start, out long end));
            Assert.Equal((0L, 500L), (start, end));
            // At 700 the first flag is false, which breaks the pressure, and no chunk is reported.
            Assert.False(clock.Step(700, false, true, 0.1f, out _, out _));
            // After Arm at 700, the next two steps have the second flag false and are 400 ms
            // apart, more than the 250 ms step limit; neither yields a chunk.
            clock.Arm(700, 20000);
            Assert.False(clock.Step(900, true, false, 0.1f, out _, out _));
            Assert.False(clock.Step(1300, true, false, 0.1f, out _, out _));
            // Duration stays within bounds. (10, 12, 3, 4) gives 16000, all zeros give the 10000
            // floor, and 90 as the first argument gives the 60000 cap. A NaN factor is rejected.
            Assert.Equal(16000, PressureClock.Duration(10, 12, 3, 4f));
            Assert.Equal(10000, PressureClock.Duration(0, 0, 0, 0f));
            Assert.Equal(60000, PressureClock.Duration(90, 0, 0, 0f));
            Assert.Throws<ArgumentException>(() => PressureClock.Duration(10, 10, 1, float.NaN));
        }

        [Fact]
        public void TheProtocolLocksACreatureToOnePlayerAndCoolsItDownOnFailure()
        {
            // CombatTamingNetworkProtocol: a lock holds against others for its time plus 5 s
            // grace; only the locking actor with the nonce confirms after the lock time; a failure
            // sets a 30 s cooldown for everyone.
            var ints = new System.Collections.Generic.Dictionary<string, int>();
            var longs = new System.Collections.Generic.Dictionary<string, long>();
            var bools = new System.Collections.Generic.Dictionary<string, bool>();
            // The lambdas record what the lock writes, keyed by ZDO field name, so the test can
            // read it back; the locking actor is 11 and the nonce 77.
            CombatTamingNetworkProtocol.ApplyEncounterLock((k, v) => longs[k] = v, (k, v) => ints[k] = v, 11, 12000, 77, 1000);
            // Actor 22 is refused at 18000 with AlreadyEngaged. The next call passes the lock time
            // as 13000, and 18000 is exactly 13000 plus the 5 s grace. At 18001 the same check
            // passes.
            Assert.False(CombatTamingNetworkProtocol.CanInitiateCapture(11, ints["tm_combat_state"], longs["tm_combat_until"], 22, 18000, false, false, out CombatRejectReason why));
            Assert.Equal(CombatRejectReason.AlreadyEngaged, why);
            Assert.True(CombatTamingNetworkProtocol.CanInitiateCapture(11, 1, 13000, 22, 18001, false, false, out _));
            // Confirmation needs actor 11, nonce 77 and a time of at least 13000: 12999 fails,
            // nonce 78 fails, and 13000 passes.
            Assert.False(CombatTamingNetworkProtocol.CanConfirmCapture(11, 1, 77, 13000, 11, 77, 12999, true));
            Assert.False(CombatTamingNetworkProtocol.CanConfirmCapture(11, 1, 77, 13000, 11, 78, 13000, true));
            Assert.True(CombatTamingNetworkProtocol.CanConfirmCapture(11, 1, 77, 13000, 11, 77, 13000, true));
            // A failed resolution at 14000 sets Cooldown until 44000, which is 14000 + 30000.
            CombatTamingNetworkProtocol.ApplyResolution((k, v) => longs[k] = v, (k, v) => ints[k] = v, (k, v) => bools[k] = v, 11, false, 0, 14000);
            Assert.Equal((int)EncounterState.Cooldown, ints["tm_combat_state"]);
            Assert.Equal(44000, longs["tm_combat_until"]);
            // At 43999 the caller 11 is refused with InCooldown, one millisecond before the
            // cooldown ends.
            Assert.False(CombatTamingNetworkProtocol.CanInitiateCapture(0, ints["tm_combat_state"], 44000, 11, 43999, false, false, out why));
            Assert.Equal(CombatRejectReason.InCooldown, why);
            // Hit evidence from the same actor is valid up to 5000 ms after 10000 inclusive: 15000
            // passes and 15001 fails. Another actor fails even at 10001.
            Assert.True(CombatTamingNetworkProtocol.IsHitEvidenceValid(11, 10000, 11, 15000));
            Assert.False(CombatTamingNetworkProtocol.IsHitEvidenceValid(11, 10000, 11, 15001));
            Assert.False(CombatTamingNetworkProtocol.IsHitEvidenceValid(11, 10000, 22, 10001));
        }

        /// <summary>
        /// Verifies every notice, so only PhasePresenter's own scope and sequence rules decide the
        /// results below.
        /// </summary>
        private sealed class Verified : INoticeAuthority { public bool Verify(PhaseNotice notice) => true; }

        [Fact]
        public void ThePhaseBannersFollowTheEncounterInEitherLanguage()
        {
            // PhasePresenter: "¡RESISTE!" on start, "COMBAT ENABLED!" when the challenge passes,
            // "TAMING COMPLETE!" on confirmation; stale sequences and other scopes are refused.
            var es = new PhasePresenter("enc", new Verified(), new PresentationOptions());
            // The Spanish presenter shows the Started title and an indicator of elapsed over
            // required seconds, with 12000 ms shown as 12.0 s.
            Assert.True(es.Consume(new PhaseNotice { Scope = "enc", Sequence = 1, Transition = 1, Kind = NoticeKind.Started, RequiredMilliseconds = 12000 }, 0));
            Assert.Equal("¡RESISTE!", es.Read(100).Title);
            Assert.Equal("Fase 1 · Resiste 0.0 / 12.0 s", es.Read(100).Indicator);
            // A repeated sequence 1 is refused even with a new transition, and a notice for
            // another scope is refused whatever its sequence.
            Assert.False(es.Consume(new PhaseNotice { Scope = "enc", Sequence = 1, Transition = 2, Kind = NoticeKind.CombatEnabled }, 200));
            Assert.False(es.Consume(new PhaseNotice { Scope = "other", Sequence = 2, Transition = 2, Kind = NoticeKind.CombatEnabled }, 200));

            var en = new PhasePresenter("enc", new Verified(), new PresentationOptions { English = true });
            // PresentationOptions.English switches the texts; here CombatEnabled is consumed
            // first, with no Started before it.
            en.Consume(new PhaseNotice { Scope = "enc", Sequence = 1, Transition = 1, Kind = NoticeKind.CombatEnabled }, 0);
            Assert.Equal("COMBAT ENABLED!", en.Read(10).Title);
            en.Consume(new PhaseNotice { Scope = "enc", Sequence = 2, Transition = 2, Kind = NoticeKind.Confirmed }, 100);
            // The confirmation banner shows at 200 and is empty at 2200, 2100 ms after the notice
            // at 100.
            Assert.Equal("TAMING COMPLETE!", en.Read(200).Banner);
            Assert.Equal("", en.Read(2200).Banner);
            // Once confirmed, the presenter refuses a Started notice even with the newer sequence
            // 3.
            Assert.False(en.Consume(new PhaseNotice { Scope = "enc", Sequence = 3, Transition = 3, Kind = NoticeKind.Started, RequiredMilliseconds = 1 }, 300));
        }

        [Fact]
        public void TheRequirementPanelListsWhatStillBlocksTheTame()
        {
            // RequirementPanel: the missing trophy is named without tags; peaceful creatures
            // skip the trophy row; unknown facts add the incompleteness row.
            var facts = new RequirementFacts { Enabled = true, Blocked = false, Peaceful = false, Cooling = false, Authority = true, NativeAllowed = true, Trophy = false, TrophyName = "<b>TrophyBoar</b>" };
            // Every fact passes except the trophy, so exactly one row is expected, with the bold
            // tags stripped from the name.
            RequirementLine[] rows = RequirementPanel.Describe(facts);
            Assert.Equal("Falta el trofeo: TrophyBoar", Assert.Single(rows).Text);
            // Peaceful drops the trophy row, and nothing else blocks, so the panel is empty.
            facts.Peaceful = true;
            Assert.Empty(RequirementPanel.Describe(facts));
            // A null Cooling is an unknown fact, and it yields a single row of kind Unknown.
            facts.Cooling = null;
            Assert.Equal(RequirementKind.Unknown, Assert.Single(RequirementPanel.Describe(facts)).Kind);
        }

        [Fact]
        public void AFirstTameIsOwnedFollowingAndBringsHuginsTip()
        {
            // A fresh world; the tamed boar is the player's, following, level 1, defensive;
            // Hugin then reads the first-tame tip after the tips queued before it.
            string script = "spawn Boar 1 0 3 as B\nconsole tame\nzdo B\n"
                + string.Concat(Enumerable.Repeat("tick 7\nlook Raven\nuse\n", 10));
            // The script spawns, tames and dumps the boar. Ten rounds of seven ticks, each looking
            // at and using the raven, then give 70 s for the queued tips to be read in turn. It
            // runs in a fresh process with an empty config folder.
            string output = HostProcess.Play(script, HostProcess.NewFolder("config"));
            // Only output from the dump onward is searched; if the dump is missing, IndexOf gives
            // -1 and Substring throws.
            string zdo = output.Substring(output.IndexOf("> zdo B", StringComparison.Ordinal));
            foreach (string line in new[] { "tm_owner = " + GameStart.PlayerID, "tm_order = 1", "tm_command_active = 1", "tm_level = 1", "tm_stance = 2" })
                Assert.Contains(line, zdo);
            Assert.Contains("Vínculo Forjado · Comandos y Manada", output);
            Assert.Contains("¡Has domesticado a <color=#FFD700>", output);
        }

        [Fact]
        public void ANewbornBredInAPenMayMutateOneStarUp()
        {
            // Two tamed boars told to stay by their food breed with the player by the pen (the
            // core gives the newborn its first owner and order). With the chance at 1 the newborn
            // rolls: one level more, health x1.25, marked mutated, and the player is told.
            host.Run("config \"4 - Care\" \"Growth minutes\" 1");
            host.Run("config \"9 - Breeding & Genetics\" \"Mutation chance\" 1");
            // The pen sits at 300 300, away from the origin where the other host tests spawn their
            // creatures.
            host.Run("pos 300 300");
            host.Run("spawn Boar 1 -0.5 0 as MA");
            host.Run("spawn Boar 1 0.5 0 as MB");
            host.Run("console tame");
            foreach (string id in new[] { "MA", "MB" })
            {
                host.Run("look " + id);
                host.Run("tick 1");
                host.Run("console tm order Stay");
            }
            // Fifty raspberries dropped at the player's feet are the food the two boars stay by.
            host.Run("give Raspberry 50");
            host.Run("drop Raspberry 50");
            int mark = host.Transcript.Length;
            Character[] born = new Character[0];
            // Waits in 10 s ticks, at most 40 rounds or 400 s, for a boar within 10 m of (300,
            // 300) that is neither parent. The creature's own height is used, so only horizontal
            // distance counts.
            for (int i = 0; i < 40 && born.Length == 0; i++)
            {
                host.Run("tick 10");
                born = Character.GetAllCharacters().Where(c => Utils.GetPrefabName(c.gameObject) == "Boar"
                    && Vector3.Distance(c.transform.position, new Vector3(300f, c.transform.position.y, 300f)) < 10f
                    && c.gameObject != host.Find("MA") && c.gameObject != host.Find("MB")).ToArray();
            }
            Assert.NotEmpty(born);
            Assert.Contains("¡MUTACIÓN GENÉTICA! (+1 Estrella: Boar)", host.Transcript.Substring(mark));
            foreach (Character baby in born)
            {
                ZDO zdo = baby.GetComponent<ZNetView>().GetZDO();
                Assert.Equal(2, baby.GetLevel());
                Assert.Equal(1, zdo.GetInt("tm_mutated"));
                Assert.Equal(1, zdo.GetInt("tm_mutation_checked"));
                // Level 2 with the 1.25 factor on a base of 10 gives 10 × 2 × 1.25 = 25, with 0.01
                // slack for float error.
                Assert.True(baby.GetMaxHealth() >= 10f * 2 * 1.25f - 0.01f, baby.GetMaxHealth().ToString());
                // Newborns are destroyed so no extra boars remain on the shared host.
                ZNetScene.instance.Destroy(baby.gameObject);
            }
            HostFixture.Remove(host, "MA", "MB");
            // Restores the values the shared host runs with; 0.2 is also the chance the toggle
            // test expects.
            host.Run("config \"4 - Care\" \"Growth minutes\" 30");
            host.Run("config \"9 - Breeding & Genetics\" \"Mutation chance\" 0.2");
            host.Run("pos 0 0");
        }

        [Fact]
        public void TheCoreAloneRollsNoAdultWhileNoNewbornComes()
        {
            // Core alone: the breeding calls before a birth roll nobody, so the two tamed
            // adults by the pen keep their level and stay unchecked.
            string o = HostProcess.Play(string.Join("\n", "config \"9 - Breeding & Genetics\" \"Mutation chance\" 1",
                "spawn Boar 1 -0.5 2 as MA", "spawn Boar 1 0.5 2 as MB", "console tame", "look MA", "tick 1", "console tm order Stay",
                "look MB", "tick 1", "console tm order Stay", "give Raspberry 20", "drop Raspberry 20", "tick 30", "zdo MA", "zdo MB", "quit"),
                HostProcess.NewFolder("config"), HostProcess.Plugins("TameMate.dll", "TameMate.SoldaVia.dll"));
            // Only TameMate.dll and TameMate.SoldaVia.dll are loaded. Finding the MB dump shows
            // the script ran past its 30 s of ticks, so the absences checked below are meaningful.
            Assert.Contains("> zdo MB", o);
            Assert.DoesNotContain("tm_mutation_checked", o);
            Assert.DoesNotContain("MUTACIÓN GENÉTICA", o);
        }

        [Fact]
        public void MutationsFollowTheCoreToggleAndRollOncePerNewborn()
        {
            // Rules: Lineages' roll reads the core's "Enable genetic mutations" (off gives a
            // chance of 0); a newborn is latched checked on its one roll, hit or miss.
            host.Run("config \"9 - Breeding & Genetics\" \"Enable genetic mutations\" false");
            // With the toggle off, the chance function returns 0 whatever chance is configured;
            // back on, it gives 0.2 to three decimals.
            Assert.Equal(0f, PriorityFixesIntegration.RuntimeBindings.GetMutationChanceFunc());
            host.Run("config \"9 - Breeding & Genetics\" \"Enable genetic mutations\" true");
            Assert.Equal(0.2f, PriorityFixesIntegration.RuntimeBindings.GetMutationChanceFunc(), 3);

            var store = new PriorityFixesIntegration.InMemoryEvolutionaryStateStore(true, true);
            // The three rolls share level, and it changes only on a hit.
            int level = 1;
            // Roll 0.21 against chance 0.2 misses, yet the store is still latched as checked.
            Assert.False(PriorityFixesIntegration.TryRollNewbornMutation(store, true, 0.2f, 0.21f, ref level));
            Assert.Equal(1, store.GetInt(PriorityFixesIntegration.MutationCheckedHash, 0));
            // Roll 0.1 would hit, but it is refused because this store is already checked.
            Assert.False(PriorityFixesIntegration.TryRollNewbornMutation(store, true, 0.2f, 0.1f, ref level));
            var fresh = new PriorityFixesIntegration.InMemoryEvolutionaryStateStore(true, true);
            // On a fresh store, a roll equal to the chance (0.2) hits, so the boundary counts as a
            // hit; level goes from 1 to 2.
            Assert.True(PriorityFixesIntegration.TryRollNewbornMutation(fresh, true, 0.2f, 0.2f, ref level));
            Assert.Equal(2, level);
            // Base 10 at level 2 stores 25, the same 10 × 2 × 1.25 required of the pen newborn.
            PriorityFixesIntegration.ComputeIdempotentCompanionHealth(10f, 2, 1f, true, 0, out float stored, out _);
            Assert.Equal(25f, stored, 3);
        }
    }
}

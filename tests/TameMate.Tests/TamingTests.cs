using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TameMate.Host;
using TameMate.Lineages;
using UnityEngine;
using Xunit;

namespace TameMate.Tests
{
    // Taming: universal taming, the timers, who may tame what, the readouts, chest feeding.
    // Each in-process test plays in its own spot of the map, away from the other tests' creatures.
    [Collection("Host")]
    public class TamingTests
    {
        private readonly HostSession host;

        public TamingTests(HostFixture fixture) { host = fixture.Session; }

        private T Get<T>(string id) where T : Component => host.Find(id).GetComponent<T>();

        [Fact]
        public void EveryCreatureGetsATameableAndADiet()
        {
            // A Greyling (no Tameable of its own) and a Deer (AnimalAI) become tameable; the
            // MonsterAI gets a diet shown on the hover. With the switch off, nothing is added.
            host.Run("pos 100 -80");
            host.Run("spawn Greyling 1 2 2 as UG");
            host.Run("spawn Deer 1 -2 2 as UD");
            Assert.True(Get<Tameable>("UG").m_commandable);
            Assert.NotEmpty(Get<MonsterAI>("UG").m_consumeItems);
            Assert.NotNull(Get<Tameable>("UD"));
            // The Greyling is alerted by the player close by: the full readout needs Shift.
            host.Run("key LeftShift hold");
            Assert.Contains("📖 Dieta:</color> RawMeat", host.Run("look UG"));
            host.Run("key LeftShift release");
            try
            {
                host.Run("config \"8 - Universal Taming\" \"Enable universal taming\" false");
                host.Run("spawn Greyling 1 2 -2 as UG2");
                Assert.Null(Get<Tameable>("UG2"));
            }
            finally { host.Run("config \"8 - Universal Taming\" \"Enable universal taming\" true"); }
            host.Run("pos 0 0");
        }

        [Fact]
        public void TamingGrowthAndBreedingTimesComeFromTheSettings()
        {
            // Taming minutes x 60 on Tameable.Awake; 3 love points and a pregnancy of
            // Growth minutes x 30 s (at least 60 s); Growth minutes x 60 on Growup.Start.
            ConfigFile cfg = Chainloader.PluginInfos["solrerex.tamemate"].Instance.Config;
            var taming = (ConfigEntry<float>)cfg[new ConfigDefinition("4 - Care", "Taming minutes")];
            var growth = (ConfigEntry<float>)cfg[new ConfigDefinition("4 - Care", "Growth minutes")];
            float before = taming.Value;
            host.Run("pos 100 -20");
            try
            {
                host.Run("config \"4 - Care\" \"Taming minutes\" 2");
                host.Run("spawn Boar 1 0 3 as TB");
                Assert.Equal(120f, Get<Tameable>("TB").m_tamingTime);
                Assert.Equal(3, Get<Procreation>("TB").m_requiredLovePoints);
                Assert.Equal(Mathf.Max(60f, growth.Value * 30f), Get<Procreation>("TB").m_pregnancyDuration);
                Growup young = new GameObject("TamingTestsYoung").AddComponent<Growup>();
                host.Run("tick");
                Assert.Equal(growth.Value * 60f, young.m_growTime);
                UnityEngine.Object.Destroy(young.gameObject);
            }
            finally { taming.Value = before; }
            host.Run("pos 0 0");
        }

        [Fact]
        public void ARefusedCreatureShowsItsReasonAndAnEligibleOneIsNotRefused()
        {
            // A Black Forest troll (Apex) needs The Elder's key: the hover is locked and E
            // shows the reason in the centre. A Greyling there may be tamed: E shows nothing.
            host.Run("teleport 300 0");
            host.Run("spawn Troll 1 3 0 as WT");
            host.Run("key LeftShift hold");
            Assert.Contains("🔒 [DOMA BLOQUEADA]", host.Run("look WT"));
            host.Run("key LeftShift release");
            string refused = host.Run("use");
            Assert.Contains("[Center] Debes derrotar", refused);
            Assert.Contains("nothing happened", refused);
            host.Run("spawn Greyling 1 -2 2 as WG");
            host.Run("look WG");
            Assert.DoesNotContain("[Center]", host.Run("use"));
            host.Run("kill WT");
            host.Run("pos 0 0");
        }

        [Fact]
        public void WildCreaturesShowTheTamingReadouts()
        {
            // Armed, the hover is compact with a Shift hint; with Shift it gives the full
            // requirement readout and the diet; beyond reach the crosshair shows the remote readout
            // (stars, tier badge, bar).
            host.Run("pos 100 40");
            host.Run("spawn Boar 1 0 2 as RB");
            host.Run("give AxeStone");
            host.Run("look RB");
            host.Run("useitem AxeStone");
            host.Run("tick 1");
            try
            {
                string compact = host.Run("look RB");
                Assert.Contains("Doma por Combate", compact);
                Assert.Contains("[Shift: Ver Detalles Completos]", compact);
                host.Run("key LeftShift hold");
                string full = host.Run("look RB");
                Assert.Contains("Doma: requisito base de progresión", full);
                Assert.Contains("📖 Dieta:", full);
                Assert.DoesNotContain("[Shift: Ver Detalles", full);
            }
            finally { host.Run("key LeftShift release"); }
            host.Run("spawn Boar 2 0 20 as RF");
            string remote = host.Run("look RF");
            Assert.Contains("(beyond reach)", remote);
            Assert.Contains("★", remote);
            Assert.Contains("[Tier ", remote);
            Assert.Contains("Doma: [░░░░░░░░░░░░░░░░] 0%", remote);
            host.Run("useitem AxeStone");
            host.Run("spawn piece_chest_wood 1 -3 0 as RC");
            host.Run("put RC AxeStone");
            host.Run("pos 0 0");
        }

        [Fact]
        public void ABoarFedFromAChestIsTamedInItsSetTime()
        {
            // The boar takes one raspberry at a time from the chest the player placed; the
            // feeding time goes to its ZDO; fed for the 15 minutes of the preset, it is tamed.
            string output = HostProcess.Play(string.Join("\n",
                "spawn piece_chest_wood as C", "give Raspberry 40", "put C Raspberry 40", "spawn Boar 1 0 4 as B",
                "tick 60", "inv C", "zdo B", "tick 900", "zdo B", "quit"), HostProcess.NewFolder("config"));
            string first = output.Substring(output.IndexOf("> inv C"));
            Assert.Contains("(Raspberry) x38", first);
            Assert.Contains("TameLastFeeding", first);
            Assert.Contains("[Center] Boar", output);
            Assert.Contains("tamed = 1", output.Substring(output.LastIndexOf("> zdo B")));
        }

        [Fact]
        public void ADeerIsTamedByChestFoodWhileCalm()
        {
            // Lineages feeds the wild deer (AnimalAI) from the chest and counts its taming
            // down while it is calm; at 0 it is tamed with the game's message.
            string output = HostProcess.Play(string.Join("\n",
                "spawn piece_chest_wood as C", "give Raspberry 5", "put C Raspberry 5", "spawn Deer 1 0 4 as D",
                "tick 960", "inv C", "zdo D", "quit"), HostProcess.NewFolder("config"));
            Assert.Contains("[Center] Deer", output);
            Assert.DoesNotContain("(Raspberry) x5", output.Substring(output.LastIndexOf("> inv C")));
            Assert.Contains("tamed = 1", output.Substring(output.LastIndexOf("> zdo D")));
        }

        [Fact]
        public void CanTamePassesTheCreatureToItsSpecialRequirement()
        {
            // The core's CanTame hands the creature (argument 1) to SpecialRequirement; the
            // Lineages transpiler keeps that and refuses a body that passes anything else.
            MethodInfo canTame = AccessTools.Method(AccessTools.TypeByName("TameMate.TamingRequirements"), "CanTame");
            List<CodeInstruction> kept = TamingRules0740.CreatureRequirement(PatchProcessor.GetOriginalInstructions(canTame)).ToList();
            int at = kept.FindIndex(i => i.operand is MethodInfo m && m.Name == "SpecialRequirement");
            Assert.Equal(OpCodes.Ldarg_1, kept[at - 1].opcode);
            List<CodeInstruction> player = PatchProcessor.GetOriginalInstructions(canTame);
            player[at - 1].opcode = OpCodes.Ldarg_0;
            Assert.Equal("Creature requirement argument changed",
                Assert.Throws<NotSupportedException>(() => TamingRules0740.CreatureRequirement(player).ToList()).Message);
        }

        [Fact]
        public void BossesNeedTheirKeyOrTrophyAndLineagesScalesTheRequirements()
        {
            // A boss is refused until its realm key is set or its trophy is carried. Lineages'
            // requirement scale per difficulty: Easy .5, Normal .85, Hard 1, Supreme 1.15.
            MethodInfo canTame = AccessTools.Method(AccessTools.TypeByName("TameMate.TamingRequirements"), "CanTame");
            host.Run("pos 100 100");
            host.Run("spawn Eikthyr 1 3 0 as BE");
            Character boss = Get<Character>("BE");
            object[] args = { host.Player, boss, null };
            bool keyed = ZoneSystem.instance.GetGlobalKey("defeated_eikthyr");
            host.Run("console removekey defeated_eikthyr");
            try
            {
                Assert.False((bool)canTame.Invoke(null, args));
                Assert.Contains("Debes derrotar al jefe de este reino", (string)args[2]);
                host.Run("give TrophyEikthyr");
                Assert.True((bool)canTame.Invoke(null, args));
            }
            finally
            {
                if (keyed) host.Run("console setkey defeated_eikthyr");
                host.Player.GetInventory().RemoveItem("$item_trophyeikthyr", 1);
                ZNetScene.instance.Destroy(boss.gameObject);
                host.Run("pos 0 0");
            }
            Assert.Equal(new[] { .5f, .85f, 1f, 1.15f }, Enumerable.Range(0, 4).Select(TamingPolicy0740.Scale));
            Assert.Equal(18, TamingPolicy0740.Level(2));
        }
    }
}

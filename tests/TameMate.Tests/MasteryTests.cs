using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TameMate.Host;
using UnityEngine;
using Xunit;

namespace TameMate.Tests
{
    // The masteries codex, mastery progress, mastery effects and the radar, the Beast
    // Shaman rituals and the F10 character codex. Ranks take long to earn, so the tests seed
    // the player's saved data; each test starts with no mastery data and puts the player's data back.
    [Collection("Host")]
    public class MasteryTests
    {
        private readonly HostSession host;

        public MasteryTests(HostFixture fixture) { host = fixture.Session; }

        private static Dictionary<string, string> Data => Player.m_localPlayer.m_customData;

        private void Play(Action body, params string[] spawned)
        {
            var saved = new Dictionary<string, string>(Data);
            foreach (string k in Data.Keys.Where(k => k.StartsWith("TM_")).ToList()) Data.Remove(k);
            host.Run("pos 0 0");
            try { body(); }
            finally
            {
                if (MasteriesUI.IsOpen) host.Run("key Escape");
                Player.m_localPlayer.AttachStop();
                foreach (string id in spawned)
                    try { ZNetScene.instance.Destroy(host.Find(id)); } catch (Exception) { }
                Data.Clear();
                foreach (var kv in saved) Data[kv.Key] = kv.Value;
                host.Run("env none");
                host.Run("pos 0 0");
                host.Run("tick 1");
            }
        }

        [Fact]
        public void TheCodexShowsTheCardsEquipsAnUnlockedOneAndLocksInput()
        {
            // F7 opens the codex and takes the player's input; a locked card says so, an unlocked
            // one goes to slot I; the corral tab lists a boar being tamed; Escape closes it.
            Play(() =>
            {
                host.Run("give Raspberry 2");
                host.Run("spawn Boar 1 0 4 as MCB");
                host.Run("drop Raspberry 2");
                host.Run("tick 5");
                host.Run("key F7");
                Assert.Contains("CÓDICE DE MAESTRÍAS Y DOMA v0.8.4", host.Run("screen"));
                Assert.False(Player.m_localPlayer.GetComponent<PlayerController>().TakeInput());
                Assert.Contains("[Center] ¡Maestría Bloqueada! Cumple su hazaña para desbloquearla.", host.Run("click 🔒 BLOQUEADA"));
                Data["TM_Rank_BeastKing"] = "1";
                host.Run("tick 1");
                Assert.Contains("[Center] Maestría equipada [Ranura 1]: Rey de las Bestias", host.Run("click Rey de las Bestias"));
                host.Run("click MONITOR DE CORRALES");
                string corral = host.Run("screen");
                Assert.Contains("Boar", corral);
                Assert.Contains("Doma: [", corral);
                host.Run("key Escape");
                host.Run("tick 1");
                Assert.DoesNotContain("CÓDICE DE MAESTRÍAS", host.Run("screen"));
            }, "MCB");
        }

        [Fact]
        public void AKillWithACompanionCountsAndPromotes()
        {
            // A kill with a tamed boar nearby is the 50th Beast King kill: promotion, and the count
            // shows in F7. The console's tame gives no Master Tamer progress.
            Play(() =>
            {
                host.Run("spawn Boar 1 0 3 as MPB");
                host.Run("console tame");
                Data["TM_Progress_BeastKing"] = "49";
                host.Run("spawn Greyling 3 0 5 as MPG");
                string kill = host.Run("hit MPG 9999 from MPB");
                Assert.Contains("¡ASCENSO DE MAESTRÍA NÓRDICA!", kill);
                Assert.Contains("Rey de las Bestias: <b>Iniciado</b>", kill);
                host.Run("key F7");
                host.Run("click Rey de las Bestias");
                Assert.Contains("[Progreso: 50 / 125]", host.Run("screen"));
                Assert.False(Data.ContainsKey("TM_Progress_MasterTamer"));
            }, "MPB", "MPG");
        }

        [Fact]
        public void EquippedMasteriesStrengthenSaveAndPinPrey()
        {
            // Beast King makes the boar's hit ×1.02; the Shaman's Life Pact saves it from a fatal
            // blow; the Apex Tracker's radar pins the troll on the minimap.
            Play(() =>
            {
                host.Run("spawn Boar 1 0 3 as MEB");
                host.Run("console tame");
                host.Run("spawn Troll 1 0 8 as MET");
                Assert.Contains("health 590/600", host.Run("hit MET 10 from MEB"));
                Data["TM_Rank_BeastKing"] = "1";
                Data[MasteriesSystem.KeySlot1] = "BeastKing";
                Assert.Contains("health 579.8/600", host.Run("hit MET 10 from MEB"));
                Data["TM_Rank_BeastShaman"] = "4";
                Data["TM_Rank_ApexTracker"] = "4";
                Data[MasteriesSystem.KeySlot1] = "BeastShaman";
                Data[MasteriesSystem.KeySlot2] = "ApexTracker";
                string pact = host.Run("hit MEB 9999 from MET");
                Assert.Contains("Pacto de Vida del Chamán ha salvado a", pact);
                Assert.Contains("health 10/10", pact);
                host.Run("tick 3");
                Assert.Matches(@"Icon3 '.*Troll' at", host.Run("map"));
            }, "MEB", "MET");
            host.Run("tick 1");
            Assert.Contains("map: 0 pin(s)", host.Run("map"));
        }

        [Fact]
        public void TheShamansOfferingTakesThreeTrophiesAtAStand()
        {
            // With Beast Shaman equipped the stand offers the ritual; Shift+E takes one trophy of
            // each of three species, once.
            Play(() =>
            {
                Data["TM_Rank_BeastShaman"] = "1";
                Data[MasteriesSystem.KeySlot1] = "BeastShaman";
                host.Run("give TrophyBoar");
                host.Run("give TrophyDeer");
                host.Run("give TrophyNeck");
                int trophies = Trophies();
                host.Run("spawn itemstand as MIS");
                Assert.Contains("[Shift + E] Realizar Ritual Chamánico", host.Run("look MIS"));
                Assert.Contains("[Center] <color=#55FF88>¡Ofrenda Chamánica completada!", host.Run("use alt"));
                Assert.Equal(trophies - 3, Trophies());
                Assert.Equal("true", Data["TM_Shaman_Ritual_Offering"]);
                Assert.Contains("[TopLeft] La Ofrenda Chamánica ya ha sido completada para este rango.", host.Run("use alt"));
            }, "MIS");
        }

        private static int Trophies() => Player.m_localPlayer.GetInventory().GetAllItems()
            .Where(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy).Sum(i => i.m_stack);

        [Fact]
        public void TheCharacterCodexShowsTheArchetypeStatsAndAbsentProviders()
        {
            // F10 shows the archetype, the live stats, and EpicMMO and EpicLoot as not present.
            string identity = host.Run("key F10") + host.Run("click Identidad") + host.Run("screen"); // the codex keeps its last tab
            Assert.Contains("Códice del Personaje | Adaptive RPG Archetypes (v0.8.4)", identity);
            Assert.Contains("Arquetipo Primario (Líder):", identity);
            Assert.Contains("TameMate 0.8.5 — Adaptive RPG Archetypes", identity);
            host.Run("click Atributos");
            string stats = host.Run("screen");
            Assert.Contains("Estadísticas Vivas de Combate", stats);
            Assert.Matches(@"Salud Vital\s+\|\s+\d+ / \d+", stats);
            host.Run("click Proveedores");
            string providers = host.Run("screen");
            Assert.Matches(@"NO PRESENTE\s+\|\s+EpicMMOSystem", providers);
            Assert.Matches(@"NO PRESENTE\s+\|\s+EpicLoot", providers);
            host.Run("click Identidad");
            host.Run("key Escape");
            host.Run("tick 1");
            Assert.DoesNotContain("Códice del Personaje", host.Run("screen"));
        }

        [Fact]
        public void TheCatalogsFeatsAreSetWhereTheyHappen()
        {
            // Two storm kills in two kinds of weather, one of a 1★ foe, lift Storm Beasts past
            // Veterano; ten hits landed while riding lift Grand Cavalier past Iniciado, and a mounted
            // kill of a 2★ foe is the elite feat.
            Play(() =>
            {
                host.Run("spawn Boar 1 0 3 as MFB");
                host.Run("console tame");
                Data["TM_Rank_StormBeasts"] = "2";
                Data["TM_Progress_StormBeasts"] = "73";
                host.Run("env Rain");
                host.Run("spawn Greyling 1 0 6 as MFG1");
                host.Run("hit MFG1 9999 from MFB");
                host.Run("env Snow");
                host.Run("spawn Greyling 2 0 6 as MFG2");
                Assert.Contains("Bestias de la Tormenta: <b>Experto</b>", host.Run("hit MFG2 9999 from MFB"));
                Assert.Equal("true", Data["TM_Feat_StormBeasts_storm_danger_kills"]);
                host.Run("env none");
                host.Run("look MFB");
                host.Run("tick 1");
                Assert.Contains("Montando compañero.", host.Run("console tm mount"));
                Data["TM_Rank_GrandCavalier"] = "1";
                Data["TM_Progress_GrandCavalier"] = "1500";
                host.Run("spawn Troll 3 0 8 as MFT");
                string hits = string.Concat(Enumerable.Range(0, 10).Select(_ => host.Run("hit MFT 1 from P")));
                Assert.Contains("Gran Jinete: <b>Veterano</b>", hits);
                host.Run("hit MFT 9999 from P");
                Assert.Equal("true", Data["TM_Feat_GrandCavalier_mounted_elite_kill"]);
            }, "MFB", "MFG1", "MFG2", "MFT");
        }

        [Fact]
        public void ACooldownStampIsOnTheWorldClockAndAResetEmptiesTheSlot()
        {
            // A Life Pact stamped 901 s of world time ago (in an earlier session) is ready again; the
            // codex then counts the new cooldown down on the same clock.
            Play(() =>
            {
                host.Run("spawn Boar 1 0 3 as MCD");
                host.Run("console tame");
                host.Run("spawn Troll 1 0 8 as MCT");
                Data["TM_Rank_BeastShaman"] = "4";
                Data[MasteriesSystem.KeySlot1] = "BeastShaman";
                Data["TM_LastPactTime"] = (ZNet.instance.GetTimeSeconds() - 901).ToString();
                Assert.Contains("Pacto de Vida del Chamán", host.Run("hit MCD 9999 from MCT"));
                host.Run("key F7");
                host.Run("click RANURA I");
                Assert.Matches(@"Pacto de Vida: (899|900)s CD", host.Run("screen"));
                host.Run("key Escape");
                // Resetting an equipped mastery empties its slot as stored, so it does not come back
                // when it is unlocked again.
                Data[MasteriesSystem.KeySlot1] = "BeastShaman";
                MasteriesSystem.ResetMastery(Player.m_localPlayer, MasteryId.BeastShaman);
                Assert.Equal("", Data[MasteriesSystem.KeySlot1]);
                Assert.False(Data.ContainsKey("TM_Rank_BeastShaman"));
                Data["TM_Rank_BeastShaman"] = "1";
                Assert.Equal(MasteryId.None, MasteriesSystem.GetSlotMastery(Player.m_localPlayer, 1));
            }, "MCD", "MCT");
        }
    }
}

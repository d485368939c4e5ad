using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TameMate.Host;
using TameMate.Lineages;
using UnityEngine;
using Xunit;

namespace TameMate.Tests
{
    // Companion commands and behaviour: `tm status`, the command wheel, levels and
    // points, undead reanimation and the whistles.
    [Collection("Host")]
    public class CommandTests
    {
        private readonly HostSession host;

        public CommandTests(HostFixture fixture) { host = fixture.Session; }

        /// <summary>Spawns a creature, tames it and looks at it until CompanionRuntime selects it.</summary>
        private ZDO TameAndSelect(string prefab, string id)
        {
            host.Run("pos 0 0");
            host.Run($"spawn {prefab} 1 0 2 as {id}");
            host.Run("console tame");
            host.Run("look " + id);
            host.Run("tick 0.2");
            return host.Find(id).GetComponent<ZNetView>().GetZDO();
        }

        [Fact]
        public void StatusPrintsTheLookedAtCompanionsLine()
        {
            // A wild creature is not a companion; a tame one prints its line, with or without "status".
            host.Run("pos 0 0");
            host.Run("spawn Greyling 1 3 3 as SW");
            host.Run("look SW");
            host.Run("tick 0.2");
            Assert.Contains("Mira directamente a un compañero domesticado.", host.Run("console tm status"));
            TameAndSelect("Boar", "SB");
            string line = "Boar: nivel=1, xp=0, puntos=0, grupo=0, orden=";
            Assert.Contains(line, host.Run("console tm"));
            Assert.Matches("Boar: nivel=1, xp=0, puntos=0, grupo=0, orden=\\w+, conducta=Defensive, dueño=" + GameStart.PlayerID + ", evento=", host.Run("console tm status"));
            host.Run("kill SW");
            host.Run("kill SB");
        }

        [Fact]
        public void TheWheelCommandsTheCompanionAndBlocksThePlayer()
        {
            // U opens the wheel; while it is open the player does not move; an arrow and Enter
            // open Órdenes and 2 (Quédate) confirms, and the same digit does not reach the hotbar;
            // Esc closes; Alt+3 sets group 3.
            ZDO zdo = TameAndSelect("Boar", "WB");
            Player p = Player.m_localPlayer;
            host.Run("give AxeStone");
            Inventory inv = p.GetInventory();
            ItemDrop.ItemData axe = inv.GetAllItems().Last(i => i.m_shared.m_name.Contains("axe"));
            if (inv.GetItemAt(1, 0) == null) axe.m_gridPos = new Vector2i(1, 0);
            ItemDrop.ItemData slot2 = inv.GetItemAt(1, 0);
            bool equipped = p.IsItemEquiped(slot2);
            host.Run("key U");
            string screen = host.Run("screen");
            Assert.Contains("Órdenes", screen);
            Assert.Contains("Conducta", screen);
            Vector3 at = p.transform.position;
            host.Run("key W hold");
            host.Run("tick 0.5");
            host.Run("key W release");
            Assert.Equal(at, p.transform.position);
            host.Run("key RightArrow");
            Assert.Contains("Quédate", host.Run("key Return") + host.Run("screen"));
            Assert.Contains("TameMate: Quédate (1)", host.Run("key Alpha2"));
            Assert.Equal(equipped, p.IsItemEquiped(slot2));
            Assert.Equal(0, zdo.GetInt("tm_order", -1));
            Assert.Equal(1, zdo.GetInt("tm_command_active"));
            host.Run("key U");
            host.Run("key Escape");
            Assert.DoesNotContain("Órdenes", host.Run("screen"));
            host.Run("key LeftAlt hold");
            Assert.Contains("TameMate: grupo 3", host.Run("key Alpha3"));
            host.Run("key LeftAlt release");
            Assert.Equal(3, zdo.GetInt("tm_group"));
            // The console gives the same orders; "move" is the help's name for MoveTo.
            Assert.Contains("Orden Guard enviada.", host.Run("console tm order Guard"));
            Assert.Contains("Orden MoveTo enviada.", host.Run("console tm order move"));
            Assert.Equal(2, zdo.GetInt("tm_order"));
            // A stance change, from the console or the wheel's Conducta page, keeps the order's target.
            Vector3 target = zdo.GetVec3("tm_target", Vector3.zero);
            Assert.Contains("Conducta Aggressive enviada.", host.Run("console tm stance Aggressive"));
            Assert.Equal(4, zdo.GetInt("tm_stance"));
            Assert.Equal(target, zdo.GetVec3("tm_target", Vector3.zero));
            host.Run("key U");
            host.Run("key Alpha2");
            Assert.Contains("Pasivo (1)", host.Run("key Alpha1"));
            Assert.Equal(0, zdo.GetInt("tm_stance"));
            Assert.Equal(target, zdo.GetVec3("tm_target", Vector3.zero));
            host.Run("drop AxeStone");
            host.Run("kill WB");
        }

        [Fact]
        public void KillsAndTheXpCommandRaiseLevelsAndPointsBuyStats()
        {
            // `tm xp` raises the level and heals; a kill by the companion adds XP; a point from
            // the wheel's Atributos page buys +1 health.
            ZDO zdo = TameAndSelect("Boar", "XB");
            Character boar = host.Find("XB").GetComponent<Character>();
            host.Run("hit XB 5 from P");
            Assert.True(boar.GetHealth() < boar.GetMaxHealth());
            Assert.Contains("Experiencia agregada para pruebas.", host.Run("console tm xp 500"));
            Assert.True(zdo.GetInt("tm_level") > 1);
            Assert.Equal(boar.GetMaxHealth(), boar.GetHealth());
            Assert.Matches("Boar: nivel=[2-9], xp=\\d+, puntos=[1-9]", host.Run("console tm status"));
            int xp = zdo.GetInt("tm_xp");
            host.Run("spawn Greyling 1 3 3 as XG");
            host.Run("hit XG 9999 from XB");
            Assert.True(zdo.GetInt("tm_xp") > xp);
            int points = zdo.GetInt("tm_points");
            host.Run("key U");
            host.Run("key Alpha5");
            Assert.Contains("Salud +", host.Run("key Alpha1"));
            host.Run("key Escape");
            Assert.Equal(1, zdo.GetInt("tm_stat_health"));
            Assert.Equal(points - 1, zdo.GetInt("tm_points"));
            host.Run("kill XB");
        }

        [Fact]
        public void OnlyTheServerOrAnAdminMayAddXp()
        {
            // A client that is not an admin is refused and the companion keeps its XP.
            ZDO zdo = TameAndSelect("Boar", "NB");
            ZNet.instance.SetServer(false, true, false);
            ZNet.instance.SetAdmin(false);
            try
            {
                Assert.Contains("Solo un administrador puede agregar experiencia.", host.Run("console tm xp 500"));
                Assert.Equal(0, zdo.GetInt("tm_xp"));
            }
            finally
            {
                ZNet.instance.SetServer(true, false, false);
                ZNet.instance.SetAdmin(true);
            }
            // Other words, or an order that does not exist, print the help.
            Assert.Contains("tm order <follow|stay|move|", host.Run("console tm order sideways"));
            host.Run("kill NB");
        }

        /// <summary>Spawns and kills the prefab until it rises as undead; returns the risen creature.</summary>
        private Character KillUntilItRises(string prefab, bool tame, string shows)
        {
            for (int i = 0; i < 600; i++)
            {
                string id = "R" + prefab + i;
                host.Run($"spawn {prefab} 3 0 2 as {id}");
                if (tame)
                {
                    host.Run("console tame");
                    host.Run("look " + id);
                    host.Run("tick 0.2");
                    host.Run("console tm xp 700");
                }
                if (!host.Run("kill " + id).Contains(shows)) continue;
                return Character.GetAllCharacters().Last(c => c.name.StartsWith(prefab) && UndeadFlag(c) == 1);
            }
            return null;
        }

        private static int UndeadFlag(Character c) => c.GetComponent<ZNetView>().GetZDO()?.GetInt("TM_IsUndead") ?? 0;

        [Fact]
        public void DefeatedCreaturesRiseAsUndeadAndTheElixirRevives()
        {
            // During a blood moon a wild Greyling may rise hostile, a tamed Wolf rises as the
            // player's undead companion with its level and points; a carried elixir revives instead.
            host.Run("pos 0 0");
            host.Run("config 4 - Care Recovery instead of death false");
            host.Run("console tm bloodmoon start");
            var risen = new List<Character>();
            try
            {
                Character wild = KillUntilItRises("Greyling", false, "ha renacido como No-Muerto hostil [Undead]!");
                risen.Add(wild);
                Assert.False(wild.IsTamed());
                Character tame = KillUntilItRises("Wolf", true, "ha renacido como tu Compañero No-Muerto");
                risen.Add(tame);
                ZDO zdo = tame.GetComponent<ZNetView>().GetZDO();
                Assert.True(tame.IsTamed());
                Assert.Equal(3, tame.GetLevel());
                Assert.Equal(GameStart.PlayerID, zdo.GetLong("tm_owner"));
                Assert.True(zdo.GetInt("tm_level") > 1 && zdo.GetInt("tm_xp") > 0 && zdo.GetInt("tm_points") > 0, "level, XP and points are kept");
            }
            finally
            {
                host.Run("console tm bloodmoon stop");
            }
            TameAndSelect("Wolf", "EW");
            host.Run("give TM_Elixir_Undead");
            Assert.Contains("ha desafiado la muerte!", host.Run("kill EW"));
            Character revived = host.Find("EW").GetComponent<Character>();
            Assert.True(revived && !revived.IsDead());
            Assert.Equal(1, UndeadFlag(revived));
            Assert.DoesNotContain("TM_Elixir_Undead", host.Run("inv"));
            risen.Add(revived);
            foreach (Character c in risen) ZNetScene.instance.Destroy(c.gameObject);
        }

        [Fact]
        public void TheElixirRevivalIsNoDeathForTheCore()
        {
            // Core alone: the revived companion keeps what its saddlebags hold.
            string output = HostProcess.Play(string.Join("\n", "spawn Wolf 2 0 2 as W", "console tame", "give Wood 3", "put W Wood 3",
                "give TM_Elixir_Undead", "kill W", "tick 1", "inv W", "quit"), HostProcess.NewFolder("config"), HostProcess.Plugins("TameMate.dll", "TameMate.SoldaVia.dll"));
            Assert.Contains("ha desafiado la muerte!", output);
            Assert.Contains("Wood (Wood) x3", output.Substring(output.LastIndexOf("> inv W")));
        }

        [Fact]
        public void EachLevelNeedsMoreXpAndUndeadOddsFollowTheTable()
        {
            // Leaving level n takes 75n² + 125n XP in total. With Lineages a tame rises at
            // 1–4 % and a wild creature at 3–10 %, night and blood moon raising the odds.
            var xpFor = AccessTools.MethodDelegate<System.Func<int, int>>(AccessTools.Method("TameMate.CompanionState:XpForLevel"));
            Assert.Equal(new[] { 200, 550, 1050 }, new[] { xpFor(1), xpFor(2), xpFor(3) });
            Assert.Equal(0.01f, ReanimationSync.GetReanimationChanceExplicit(true, false, false));
            Assert.Equal(0.04f, ReanimationSync.GetReanimationChanceExplicit(true, true, true));
            Assert.Equal(0.07f, ReanimationSync.GetReanimationChanceExplicit(false, false, true));
            Assert.Equal(0.05f, ReanimationSync.GetReanimationChanceExplicit(false, true, false));
        }

        [Fact]
        public void AWheelOrderWhistles()
        {
            // "Cancela ataque" on the Conducta page whistles Stop near the player.
            TameAndSelect("Boar", "HB");
            AudioSource.Played.Clear();
            host.Run("key U");
            host.Run("key Alpha2");
            host.Run("key Alpha6");
            Assert.Contains(AudioSource.Played, s => s.clip == "TameMate_Whistle_Stop");
            host.Run("kill HB");
        }

        [Fact]
        public void EveryWhistleKindHasItsSoundWithin90Metres()
        {
            // Each kind 0..9 (Generic … Unequip) plays its own clip; a kind out of range plays
            // the last; a whistle farther than 90 m is not heard.
            host.Run("pos 0 0");
            Vector3 here = Player.m_localPlayer.transform.position;
            AudioSource.Played.Clear();
            for (int kind = 0; kind <= 10; kind++) ZRoutedRpc.instance.InvokeRoutedRPC(0L, "TM_Whistle", here, kind);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "TM_Whistle", here + new Vector3(91f, 0f, 0f), 0);
            host.Run("tick");
            string[] kinds = { "Generic", "Follow", "Stay", "Move", "Attack", "Regroup", "Stop", "Confirm", "Equip", "Unequip", "Unequip" };
            Assert.Equal(kinds.Select(k => "TameMate_Whistle_" + k), AudioSource.Played.Select(s => s.clip).Where(c => c.StartsWith("TameMate_Whistle_")));
        }
    }
}

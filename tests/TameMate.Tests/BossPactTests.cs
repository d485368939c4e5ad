using System.Linq;
using TameMate.Host;
using TameMate.SoldaVia;
using UnityEngine;
using Xunit;

namespace TameMate.Tests
{
    // Boss pacts, played in the shared host world. Each test starts and ends with no
    // stored ranks, no guardian power and none of its trophies or gear.
    [Collection("Host")]
    public class BossPactTests
    {
        private static readonly string[] Items = { "TrophyEikthyr", "TrophyBonemass", "TrophyFader", "TM_TrophyOceanBoss", "TM_PolarCrown" };
        private readonly HostSession host;

        public BossPactTests(HostFixture fixture) { host = fixture.Session; }

        private void Clear()
        {
            // An inventory window left open (Escape does not close it in the stand-in) takes the keys.
            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            Player p = host.Player;
            foreach (string key in BossPassiveEngine.AllBossKeys) p.m_customData.Remove("TM_BossRank_" + key);
            p.SetGuardianPower("");
            foreach (var item in p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && Items.Contains(i.m_dropPrefab.name)).ToList())
                p.GetInventory().RemoveItem(item);
            p.SetHealth(p.GetMaxHealth());
            BossPassiveEngine.InvalidateCache();
            host.Run("pos 0 0");
        }

        private int Count(string trophy) => host.Player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == trophy).Sum(i => i.m_stack);

        [Fact]
        public void TrophiesAreConsecratedFromChatBowlStandAndInventory()
        {
            Clear();
            try
            {
                // Chat, then the offering bowl (E), the guardian stone (Shift+E), the inventory and F11.
                Assert.Contains("[TopLeft] <color=#888888>[BLOQUEADO", host.Run("chat /pactos"));
                host.Run("give TrophyBonemass 1");
                string o = host.Run("chat /consagrar bonemass");
                Assert.Contains("👑 ¡PACTO CONSAGRADO!\nMasaósea (Carapacho de Peste) ha ascendido a Rango 1/3", o);
                Assert.Contains("Jugador Player consagró Bonemass a Rango 1.", o);
                Assert.Equal(0, Count("TrophyBonemass"));
                Assert.Contains("Requiere 1x TrophyBonemass para consagrar Rango 2/3 (Tienes 0)", host.Run("chat /pacto bonemass"));

                host.Run("spawn offeraltar_bonemass 1 0 3 as PB");
                host.Run("give TrophyBonemass 1");
                Assert.Contains("[E] Ofrendar Trofeo de Jefe para consagrar Rango 2/3 (Requiere 1x TrophyBonemass - Llevas 1)", host.Run("look PB"));
                Assert.Contains("ha ascendido a Rango 2/3", host.Run("use"));

                host.Run("spawn BossStone_Bonemass 1 3 0 as PS");
                host.Run("give TrophyBonemass 2");
                Assert.Contains("[Mayús + E] Consagrar Masaósea (Carapacho de Peste) (3/3) — 2 × TrophyBonemass", host.Run("look PS"));
                Assert.Contains("ha ascendido a Rango 3/3", host.Run("use alt"));
                Assert.Equal(0, Count("TrophyBonemass"));

                host.Run("give TM_TrophyOceanBoss 1");
                Assert.Contains("Jörmungandr (Dominio Abisal de las Mareas) ha ascendido a Rango 1/3", host.Run("useitem TM_TrophyOceanBoss"));
                Assert.Equal(0, Count("TM_TrophyOceanBoss"));

                host.Run("key F11");
                host.Run("key Alpha8");
                string guide = host.Run("screen");
                host.Run("key Escape");
                Assert.Contains("7. PASIVAS DE JEFES · BENEFICIOS Y TUS RANGOS", guide);
                Assert.Contains("ACTIVA · RANGO 3/3", guide);
            }
            finally { Clear(); }
        }

        [Fact]
        public void PactRanksAndGearActOnThePlayer()
        {
            Clear();
            // The loot other tests left is set aside: its weight could make the player encumbered
            // before Fader's +80 carry weight and not after, which changes the run speed by itself.
            var carried = host.Player.GetInventory().GetAllItems().ToList();
            host.Player.GetInventory().GetAllItems().Clear();
            try
            {
                // Fader (+5 % damage, +80 carry, +5 % speed), Bonemass (-8 % physical taken),
                // Eikthyr (+4 % speed) at rank 1; the Polar Crown takes all frost.
                Player p = host.Player;
                // Without the companions other tests leave (their pack strike adds to hits).
                HostFixture.RemoveCompanions(host);
                host.Run("pos -100 80");
                host.Run("spawn Troll 1 0 3 as PT");
                Character troll = host.Find("PT").GetComponent<Character>();
                float Dealt() { float h = troll.GetHealth(); host.Run("hit PT 10 blunt from P"); return h - troll.GetHealth(); }
                float Taken(string type) { float h = p.GetHealth(); host.Run("hit P 5 " + type + " from PT"); float d = h - p.GetHealth(); p.SetHealth(p.GetMaxHealth()); return d; }
                float dealt = Dealt(), taken = Taken("slash"), carry = p.GetMaxCarryWeight(), run = p.GetRunSpeedFactor();

                host.Run("give TrophyFader 1");
                host.Run("give TrophyBonemass 1");
                host.Run("give TrophyEikthyr 1");
                host.Run("chat /consagrar fader");
                host.Run("chat /consagrar bonemass");
                host.Run("chat /consagrar eikthyr");
                host.Run("tick 0.3");
                Assert.Equal(1.05f, Dealt() / dealt, 2);
                Assert.Equal(0.92f, Taken("slash") / taken, 2);
                Assert.InRange(p.GetMaxCarryWeight() - carry, 80f, 81f); // (the strength skill adds a little)
                Assert.Equal(run * 1.09f, p.GetRunSpeedFactor(), 3);

                Assert.True(Taken("frost") > 0f);
                host.Run("give TM_PolarCrown");
                Assert.Equal(0f, Taken("frost"));
                host.Run("kill PT");

                // A Greydwarf-lord pact (stored in the player's save) heals 0.5 a second.
                p.m_customData["TM_BossRank_GreydwarfLord"] = "1";
                BossPassiveEngine.InvalidateCache();
                p.SetHealth(10f);
                // One heal a second of game time (ticks ~1.03 s apart at 30 frames a second): 2 to 4 in 3.1 s.
                host.Run("tick 3.1");
                Assert.InRange(p.GetHealth(), 10.9f, 12.1f);
            }
            finally { Clear(); host.Player.GetInventory().GetAllItems().AddRange(carried); }
        }

        [Fact]
        public void TheGuardianPowerIsAPermanentPact()
        {
            Clear();
            try
            {
                // The power key shows the pact and never starts the power; the HUD reads the rank.
                host.Run("spawn BossStone_Eikthyr 1 3 0 as GS");
                host.Run("give TrophyEikthyr");
                host.Run("look GS");
                host.Run("useitem TrophyEikthyr");
                host.Run("use");
                host.Run("tick 1.1");
                Assert.Contains("✨ ¡Pacto con Eikthyr (Ágilidad del Ciervo) (Rango 1/3)!\nEs una BENDICIÓN PASIVA permanente", host.Run("key F"));
                host.Run("tick 1");
                Player p = host.Player;
                Assert.False(p.GetSEMan().HaveStatusEffect("GP_Eikthyr".GetStableHashCode()));
                p.GetGuardianPowerHUD(out StatusEffect se, out float cooldown);
                Assert.Equal("GP_Eikthyr", se.name);
                Assert.Equal(0f, cooldown);
                Assert.Equal("<color=#55FF88>Pasivo R1 (100%)</color>", Hud.instance.m_gpCooldown.text);
            }
            finally { Clear(); }
        }

        [Fact]
        public void RanksCostTrophiesAndNamesResolveToBosses()
        {
            // From rank 0 or 1 one trophy, from 2 two, none at 3.
            Assert.Equal(new[] { 1, 1, 2, 0 }, new[] { 0, 1, 2, 3 }.Select(BossPassiveEngine.GetTrophiesNeededForNextRank));
            // Powers, defeat keys and boss prefabs name a boss; anything else names none.
            Assert.Equal("Eikthyr", BossPassiveEngine.ResolveBossKey("GP_Eikthyr"));
            Assert.Equal("Bonemass", BossPassiveEngine.ResolveBossKey("defeated_bonemass"));
            Assert.Equal("Ocean", BossPassiveEngine.ResolveBossKey("TM_OceanBoss"));
            Assert.Equal("", BossPassiveEngine.ResolveBossKey("nadie"));
            // Vanilla bosses' trophies are hung on stones; only the others are used from the inventory.
            Assert.True(RevisionPolicy.VanillaPassive("Fader"));
            Assert.False(RevisionPolicy.VanillaPassive("Ocean"));
        }

        [Fact]
        public void StoredRanksAreClampedToOneToThree()
        {
            Player p = host.Player;
            try
            {
                string[] stored = { "25", "0", "9", "x" };
                int[] read = stored.Select(v => { p.m_customData["TM_BossRank_Moder"] = v; return BossPassiveEngine.GetBossRank(p, "Moder"); }).ToArray();
                Assert.Equal(new[] { 2, 1, 3, 0 }, read);
                BossPassiveEngine.SetBossRank(p, "Moder", 7);
                Assert.Equal("3", p.m_customData["TM_BossRank_Moder"]);
                BossPassiveEngine.SetBossRank(p, "Moder", 0);
                Assert.Equal("1", p.m_customData["TM_BossRank_Moder"]);
            }
            finally { Clear(); }
        }

        [Fact]
        public void OffersThatCannotBeMadeTakeNothing()
        {
            Clear();
            try
            {
                Assert.Contains("Jefe no reconocido: 'nadie'", host.Run("chat /consagrar nadie"));
                // A bare "/pacto" is not the command: it goes on to the game's chat commands.
                Assert.DoesNotContain("Jefe no reconocido", host.Run("chat /pacto"));
                // Too few trophies at the bowl: the game's own offering runs instead.
                host.Run("spawn offeraltar_eikthyr 1 0 3 as OB");
                host.Run("look OB");
                Assert.Contains("$msg_incompleteoffering", host.Run("use"));
                host.Run("give TrophyEikthyr 3");
                // A vanilla trophy used from the inventory is not offered.
                Assert.DoesNotContain("PACTO", host.Run("useitem TrophyEikthyr"));
                // Held Shift+E at the stone offers nothing; plain E selects the power.
                host.Run("spawn BossStone_Eikthyr 1 3 0 as OS");
                host.Run("look OS");
                Assert.DoesNotContain("PACTO", host.Run("use alt hold"));
                host.Run("tick");
                Assert.DoesNotContain("PACTO", host.Run("use"));
                Assert.Equal("GP_Eikthyr", host.Player.GetGuardianPowerName());
                Assert.Equal(3, Count("TrophyEikthyr"));
                // At rank 3 nothing more is taken.
                BossPassiveEngine.SetBossRank(host.Player, "Eikthyr", 3);
                Assert.Contains("ya ha alcanzado la Maestría Suprema (Rango 3/3)", host.Run("chat /consagrar eikthyr"));
                Assert.Equal(3, Count("TrophyEikthyr"));
                // A short inventory loses nothing; nothing is taken for nothing.
                Assert.False(TrophyTransactions.Consume(host.Player, new[] { "TrophyEikthyr" }, 4));
                Assert.False(TrophyTransactions.Consume(host.Player, new[] { "TrophyEikthyr" }, 0));
                Assert.Equal(3, Count("TrophyEikthyr"));
            }
            finally { Clear(); }
        }
    }
}

/*
 * Drives evolution features through console commands in the shared host world and checks chat
 * text, screen text, ZDO fields and inventory counts. One test uses essence drops and the marrow
 * buff. Others cover elixir ascension from the inventory, and from a companion's bag through a
 * modal window answered by keys or a button click. Refusals for the wrong tier or the wrong owner
 * must keep the elixir. The server bag transaction is called directly on hand-built ZDOs, and the
 * ascension ladder and point table are asserted as plain values.
 */
using System.Linq;
using TameMate.Host;
using TameMate.Lineages;
using TameMate.SoldaVia;
using UnityEngine;
using Xunit;

namespace TameMate.Tests
{
    // Evolution items, essences and buffs and ascension with elixirs, played in
    // the shared host world. Each test removes the creatures and items it made and moves the player back.
    [Collection("Host")]
    public class EvolutionTests
    {
        private readonly HostSession host;

        public EvolutionTests(HostFixture fixture) { host = fixture.Session; }

        /// <summary>
        /// Sums stack sizes of inventory items whose drop prefab has this name; items without a
        /// drop prefab are ignored.
        /// </summary>
        private int Count(string prefab) => host.Player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        private void Remove(params string[] prefabs)
        {
            Inventory inv = host.Player.GetInventory();
            // Copies the matches to a list first, because removing items while enumerating the
            // inventory's own list would break the enumeration.
            foreach (var item in inv.GetAllItems().Where(i => i.m_dropPrefab != null && prefabs.Contains(i.m_dropPrefab.name)).ToList()) inv.RemoveItem(item);
        }

        private ZDO Zdo(string id) => host.Find(id).GetComponent<ZNetView>().GetZDO();

        [Fact]
        public void EssencesDropMarrowGivesItsBuffAndRetiredElixirsAreKept()
        {
            HostFixture.RemoveCompanions(host);
            host.Run("pos -70 70");
            try
            {
                // A 2-star Greyling is Alpha; each kill leaves Alpha Blood half the time, picked up by the player.
                for (int i = 0; i < 20 && Count("TM_AlphaBlood") == 0; i++)
                {
                    host.Run("spawn Greyling 3 0 1 as EG");
                    host.Run("kill EG");
                    host.Run("tick 1");
                }
                Assert.True(Count("TM_AlphaBlood") > 0, host.Run("inv"));

                host.Run("spawn Boar 1 0 2 as EB");
                host.Run("console tame");
                // The count is taken before giving one marrow. Equal counts afterwards show that
                // exactly the given marrow was consumed.
                int marrow = Count("TM_UndeadMarrow"); // the Greylings may have dropped some
                host.Run("give TM_UndeadMarrow");
                host.Run("tick 0.5"); // the hover reads the inventory every 0.4 s
                Assert.Contains("[E] Dar Tuétano de Ultratumba (Furia Necrótica 10m)", host.Run("look EB"));
                string o = host.Run("use");
                Assert.Contains("consumió Tuétano de Ultratumba!\n[Furia Necrótica activa por 10 minutos", o);
                Assert.Equal(marrow, Count("TM_UndeadMarrow"));
                // The buff is stored as an expiry time in milliseconds, so subtracting the current
                // network time in milliseconds gives the time left.
                long left = Zdo("EB").GetLong("tm_buff_necro_fury", 0L) - (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
                // At least 600000 ms (ten minutes) must remain; the upper bound leaves a margin.
                Assert.InRange(left, 600000L, 700000L);

                // The retired elixirs are refused and stay in the inventory.
                host.Run("give TM_Elixir_Elemental");
                host.Run("give TM_Elixir_Undead");
                Assert.Contains("Este elixir está retirado.", host.Run("useitem TM_Elixir_Elemental"));
                host.Run("useitem TM_Elixir_Undead");
                Assert.Equal(1, Count("TM_Elixir_Elemental"));
                Assert.Equal(1, Count("TM_Elixir_Undead"));
            }
            finally
            {
                HostFixture.Remove(host, "EB");
                Remove("TM_AlphaBlood", "TM_UndeadMarrow", "TM_Elixir_Elemental", "TM_Elixir_Undead", "Resin");
                host.Run("pos 0 0");
            }
        }

        [Fact]
        public void ElixirsAscendFromTheInventoryAndFromTheBag()
        {
            host.Run("pos -70 -70");
            try
            {
                // Inventory: the preview window, Esc cancels and keeps the elixir; Tab + Enter ascends.
                host.Run("spawn Boar 1 0 2 as AB");
                host.Run("console tame");
                host.Run("give TM_Elixir_Alpha");
                host.Run("look AB");
                host.Run("useitem TM_Elixir_Alpha");
                string screen = host.Run("screen");
                Assert.Contains("🔮 ASCENSIÓN EVOLUTIVA", screen);
                Assert.Contains("Nuevo Tier: Tier 2 [Alpha]", screen);
                Assert.Contains("[★ CONFIRMAR ASCENSIÓN]", screen);
                Assert.Contains("[✖ CANCELAR]", screen);
                // Escape closes the preview without spending the elixir, which is checked by the
                // count staying 1.
                host.Run("key Escape");
                Assert.False(EvolutionAscensionEngine.IsModalOpen);
                Assert.Equal(1, Count("TM_Elixir_Alpha"));
                host.Run("useitem TM_Elixir_Alpha");
                // Tab moves to the confirm button and Return presses it.
                host.Run("key Tab");
                string o = host.Run("key Return");
                Assert.Contains("Boar ha ascendido a <color=#FFD700>[Tier 2 · Alpha]</color>!", o);
                Assert.Contains("Puntos ganados: +1 (Pulsa U para asignar)", o);
                Assert.Equal(0, Count("TM_Elixir_Alpha"));
                Assert.Equal(2, Zdo("AB").GetInt("tm_tier_override", 0));
                // Reaching tier 2 pays 1 point, the first entry of the point table checked at the
                // end of this file.
                Assert.Equal(1, Zdo("AB").GetInt("tm_points", 0));

                // From the bag: a 2-star Greyling is naturally Alpha (tm_natural_tier 2), the Apex elixir
                // lies in its bag; open it (Shift+E), walk off to close it, then E and the button.
                host.Run("spawn Greyling 3 2 0 as AG");
                host.Run("console tame");
                host.Run("give TM_Elixir_Apex");
                // Moves the Apex elixir from the player inventory into the Greyling's bag.
                host.Run("put AG TM_Elixir_Apex 1");
                host.Run("look AG");
                // Shift+use opens the bag. Walking 20 m away and ticking closes it before the
                // plain use opens the ascension window.
                host.Run("key LeftShift hold");
                host.Run("use");
                host.Run("key LeftShift release");
                host.Run("pos -50 -70");
                host.Run("tick");
                host.Run("pos -70 -70");
                host.Run("look AG");
                host.Run("use");
                Assert.Contains("Custodia del Servidor: Elixir disponible en alforjas", host.Run("screen"));
                o = host.Run("click ★ CONFIRMAR ASCENSIÓN");
                Assert.Contains("Greyling ha ascendido a <color=#FF8800>[Tier 3 · Apex]</color> (Custodia de Alforjas)!", o);
                Assert.Contains("Puntos ganados: +2", o);
                Assert.Equal(3, Zdo("AG").GetInt("tm_tier_override", 0));
            }
            finally
            {
                // Closes any open modal and inventory window so a failed assertion cannot leave UI
                // open for the next test.
                EvolutionAscensionEngine.CloseModal();
                if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                HostFixture.Remove(host, "AB", "AG");
                Remove("TM_Elixir_Alpha", "TM_Elixir_Apex");
                host.Run("pos 0 0");
            }
        }

        [Fact]
        public void WrongTierAndAnotherOwnersCompanionAreRefusedAndTheElixirIsKept()
        {
            host.Run("pos 70 -70");
            try
            {
                host.Run("spawn Boar 1 0 2 as RB");
                host.Run("console tame");
                host.Run("give TM_Elixir_Apex");
                host.Run("give TM_Elixir_Alpha");
                host.Run("look RB");
                Assert.Contains("Este elixir requiere Tier 2 (Apex). Tu criatura conserva su estado.", host.Run("useitem TM_Elixir_Apex"));
                // Moves ownership to a different player id, so the next elixir use is refused as
                // coming from a non-owner.
                Zdo("RB").Set("tm_owner", GameStart.PlayerID + 1);
                Assert.Contains("Solo el amo legítimo de esta criatura puede administrarle la ascensión.", host.Run("useitem TM_Elixir_Alpha"));
                Assert.False(EvolutionAscensionEngine.IsModalOpen);
                Assert.Equal(1, Count("TM_Elixir_Apex"));
                Assert.Equal(1, Count("TM_Elixir_Alpha"));
            }
            finally
            {
                EvolutionAscensionEngine.CloseModal();
                HostFixture.Remove(host, "RB");
                Remove("TM_Elixir_Alpha", "TM_Elixir_Apex");
                host.Run("pos 0 0");
            }
        }

        [Fact]
        public void BagAscensionReadsTheNaturalTierOwnerAndBag()
        {
            // The server's bag transaction (also the dedicated-server path) on bare ZDOs.
            ZDO Bag(int naturalTier, long owner, bool withElixir)
            {
                var zdo = new ZDO();
                zdo.Set(ZDOVars.s_tamed, true);
                zdo.Set("tm_natural_tier", naturalTier);
                zdo.Set("tm_owner", owner);
                if (withElixir)
                {
                    var inv = new Inventory("bag", null, 4, 3);
                    inv.AddItem(ObjectDB.instance.GetItemPrefab("TM_Elixir_Apex"), 1);
                    var pkg = new ZPackage();
                    inv.Save(pkg);
                    zdo.Set(ZDOVars.s_items, pkg.GetBase64());
                }
                return zdo;
            }
            long me = GameStart.PlayerID;
            var run = new System.Func<ZDO, EvolutionAscensionEngine.ServerSaddlebagAscensionResult>(z => EvolutionAscensionEngine.ExecuteServerSaddlebagAscensionInternal(z, me, "TM_Elixir_Apex", 2, 3, 7L));

            // The success case: natural tier 2 with the Apex elixir ends at tier 3 with 2 points,
            // and the elixir is taken from the bag.
            ZDO ok = Bag(2, me, true);
            var r = run(ok);
            Assert.True(r.Success, r.Reason);
            Assert.Equal(3, ok.GetInt("tm_tier_override", 0));
            Assert.Equal(2, ok.GetInt("tm_points", 0));
            Assert.False(EvolutionAscensionEngine.HasElixirInSaddlebag(ok, "TM_Elixir_Apex"));
            // A second run on the same ZDO is reported as already confirmed rather than as a tier
            // or empty-bag failure.
            Assert.Equal("already_confirmed", run(ok).Reason);
            Assert.Equal("tier_mismatch", run(Bag(1, me, true)).Reason);
            Assert.Equal("not_owner", run(Bag(2, me + 1, true)).Reason);
            Assert.Equal("saddlebag_empty", run(Bag(2, me, false)).Reason);
            // A stored tier override of 2 counts in place of the natural tier 1, so this bag
            // ascends.
            ZDO overridden = Bag(1, me, true);
            overridden.Set("tm_tier_override", 2);
            Assert.True(run(overridden).Success);
        }

        [Fact]
        public void TheLadderNeedsTheExactTierAndPaysItsPoints()
        {
            AscensionRecipe0736 apex = AscensionCatalogue0736.Find("TM_Elixir_Apex");
            // Apex accepts only tier 2 exactly; both tier 1 and tier 3 are refused.
            Assert.True(AscensionCatalogue0736.Allowed(2, apex));
            Assert.False(AscensionCatalogue0736.Allowed(1, apex));
            Assert.False(AscensionCatalogue0736.Allowed(3, apex));
            Assert.Equal("TM_Elixir_Supreme", AscensionCatalogue0736.Next(8).Id);
            // No recipe follows tier 9, so the ladder ends with Supreme.
            Assert.Null(AscensionCatalogue0736.Next(9));
            Assert.Null(AscensionCatalogue0736.Find("TM_Elixir_Undead"));
            Assert.True(AscensionCatalogue0736.Retired("TM_Elixir_Undead") && AscensionCatalogue0736.Retired("TM_Elixir_Elemental"));
            // Lists bonus points for tiers 2 through 10: tier 2 pays 1 and tier 3 pays 2, as the
            // ascensions above show.
            Assert.Equal(new[] { 1, 2, 2, 3, 3, 4, 4, 1, 5 }, Enumerable.Range(2, 9).Select(EvolutionAscensionEngine.GetBonusPointsForTier).ToArray());
        }
    }
}

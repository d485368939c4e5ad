/*
 * Checks the supreme items on the shared host: a crypt gate that only the crafted master key
 * opens, an antler pickaxe that costs less stamina, and a wisp whose force field and damage
 * softening follow the defeated bosses and the biome. Taken and Swing each measure one hit or one
 * swing as a before-and-after difference and then restore health or stamina, so no measurement
 * depends on the step before it. TakeBack removes the named items by prefab name. Every test
 * undoes its config, keys, items and spawns, since the world is shared.
 */
using System.Linq;
using TameMate.Host;
using UnityEngine;
using Xunit;

namespace TameMate.Tests
{
    // Supreme items, the master-key crypt gate and the progressive wisp.
    [Collection("Host")]
    public class SupremeItemTests
    {
        private readonly HostSession host;

        public SupremeItemTests(HostFixture fixture) { host = fixture.Session; }

        // Health the player loses to one hit; then healed back.
        private float Taken(string hit)
        {
            float before = host.Player.GetHealth();
            host.Run(hit);
            float taken = before - host.Player.GetHealth();
            host.Player.Heal(1000f, false);
            return taken;
        }

        // Stamina one swing of the item costs.
        private float Swing(string item)
        {
            host.Run("useitem " + item);
            host.Player.AddStamina(1000f);
            float before = host.Player.GetStamina();
            host.Run("key Mouse0");
            float used = before - host.Player.GetStamina();
            host.Run("tick 1");
            return used;
        }

        private void TakeBack(params string[] items)
        {
            Inventory inv = host.Player.GetInventory();
            // Iterates over a copy of the item list while removing from the inventory.
            foreach (ItemDrop.ItemData it in inv.GetAllItems().ToList())
                if (items.Contains(it.m_dropPrefab.name)) inv.RemoveItem(it);
            host.Run("tick 1");
        }

        [Fact]
        public void TheMasterKeyOpensTheCryptGateAndThePickaxeSavesStamina()
        {
            // The gate refuses the ordinary key; the master key, crafted from one, opens it.
            host.Run("pos 0 0");
            host.Run("spawn dungeon_sunkencrypt_irongate 1 0 3 as CG");
            host.Run("give CryptKey 2");
            host.Run("look CG");
            host.Run("tick 3");
            // The ordinary key is refused with a message, and the gate's ZDO state is not set to
            // 1.
            Assert.Contains("🔒 Esta reja ancestral rechaza la llave ordinaria", host.Run("use"));
            Assert.DoesNotContain("state = 1", host.Run("zdo CG"));
            Assert.Contains("done", host.Run("craft TM_CryptKey_Master"));
            host.Run("use");
            // The master key is used on the gate CG that was looked at above, and the gate's state
            // becomes 1.
            Assert.Contains("state = 1", host.Run("zdo CG"));
            // The supreme pickaxe costs 80 % of the stamina the vanilla one does.
            host.Run("give Wood 10");
            host.Run("give HardAntler");
            Assert.Contains("done", host.Run("craft TM_PickaxeAntler_Supreme"));
            host.Run("give PickaxeAntler");
            float vanilla = Swing("PickaxeAntler");
            Assert.True(vanilla > 0f);
            // The supreme cost must be 0.8 times the vanilla cost to three decimals; a vanilla
            // swing of 10 would give 8.
            Assert.Equal(0.8f * vanilla, Swing("TM_PickaxeAntler_Supreme"), 3);
            TakeBack("CryptKey", "TM_CryptKey_Master", "PickaxeAntler", "TM_PickaxeAntler_Supreme");
            ZNetScene.instance.Destroy(host.Find("CG"));
        }

        [Fact]
        public void TheWispFieldFollowsTheBossesAndSoftensMountainFrost()
        {
            // The wisp's force field is set from the bosses defeated; in the Mountain it takes
            // 40 % off frost.
            host.Run("biome Mountain");
            host.Run("spawn Hatchling 1 3 0 as WH");
            host.Run("give Demister");
            // Baseline frost damage from the Hatchling with no wisp out.
            float bare = Taken("hit P 5 frost from WH");
            host.Run("useitem Demister");
            host.Run("tick 1");
            // Single requires exactly one Demister once the item is used.
            Demister wisp = Object.FindObjectsOfType<Demister>().Single();
            // The force field's end range equals the protect value that GetBiomeWispStats reports.
            Assert.Equal(CompactQolEngine.GetBiomeWispStats().protect, wisp.m_forceField.endRange);
            Assert.True(wisp.m_forceField.endRange >= 16f);
            // 40 % off means a bare loss of 5 would become 3, compared to two decimals.
            Assert.Equal(0.6f * bare, Taken("hit P 5 frost from WH"), 2);
            TakeBack("Demister");
            // Taking the item back must also remove the wisp from the scene.
            Assert.Empty(Object.FindObjectsOfType<Demister>());
            ZNetScene.instance.Destroy(host.Find("WH"));
            host.Run("pos 0 0");
        }

        [Fact]
        public void WithTheGateOffTheOrdinaryKeyOpensAndThePickaxeCostsInFull()
        {
            // Branch: the setting off leaves the game's own key and stamina rules.
            host.Run("pos 0 0");
            host.Run("config \"2 - Progression\" \"Multi-Boss Progression Gate\" false");
            try
            {
                host.Run("spawn dungeon_sunkencrypt_irongate 1 0 3 as CG2");
                host.Run("give CryptKey");
                host.Run("look CG2");
                host.Run("use");
                Assert.Contains("state = 1", host.Run("zdo CG2"));
                host.Run("give PickaxeAntler");
                host.Run("give TM_PickaxeAntler_Supreme");
                // With the setting off, both pickaxes cost the same stamina.
                Assert.Equal(Swing("PickaxeAntler"), Swing("TM_PickaxeAntler_Supreme"), 3);
            }
            finally
            {
                // The gate setting is turned back on and the items and gate removed even if an
                // assert failed.
                host.Run("config \"2 - Progression\" \"Multi-Boss Progression Gate\" true");
                TakeBack("CryptKey", "PickaxeAntler", "TM_PickaxeAntler_Supreme");
                ZNetScene.instance.Destroy(host.Find("CG2"));
            }
        }

        [Fact]
        public void TheWispFieldGrowsWithEachBossTier()
        {
            // 16 m with no boss, 20 m after Eikthyr, 36 m after Moder, 55 m after Fader.
            ZoneSystem zs = ZoneSystem.instance;
            // Defeated keys already set are saved and cleared so the first check sees no boss,
            // then put back in finally.
            string[] kept = zs.GetGlobalKeys().Where(k => k.StartsWith("defeated")).ToArray();
            try
            {
                foreach (string k in kept) zs.RemoveGlobalKey(k);
                // The pair's second value, 16 here, is the protect range used as the force field's
                // end range.
                Assert.Equal((14f, 16f), CompactQolEngine.GetBiomeWispStats());
                zs.SetGlobalKey("defeated_eikthyr");
                Assert.Equal((18f, 20f), CompactQolEngine.GetBiomeWispStats());
                zs.SetGlobalKey("defeated_dragon");
                Assert.Equal((32f, 36f), CompactQolEngine.GetBiomeWispStats());
                zs.SetGlobalKey("defeated_fader");
                Assert.Equal((48f, 55f), CompactQolEngine.GetBiomeWispStats());
            }
            finally
            {
                foreach (string k in new[] { "defeated_eikthyr", "defeated_dragon", "defeated_fader" }) zs.RemoveGlobalKey(k);
                foreach (string k in kept) zs.SetGlobalKey(k);
            }
        }

        [Fact]
        public void TheWispSoftensOneDamageTypePerBiome()
        {
            // Frost x0.6 in the Mountain, fire x0.75 in the AshLands, pierce x0.85 in the
            // Plains; nothing in the Meadows, nor without the wisp.
            HitData Mitigated(string biome)
            {
                host.Run("biome " + biome);
                host.Run("tick 1");
                var hit = new HitData();
                hit.m_damage.m_frost = hit.m_damage.m_fire = hit.m_damage.m_pierce = 10f;
                CompactQolEngine.GetWispDamageMitigation(host.Player, hit);
                return hit;
            }
            // Without the wisp, even Mountain frost stays at 10.
            Assert.Equal(10f, Mitigated("Mountain").m_damage.m_frost);
            host.Run("give Demister");
            host.Run("useitem Demister");
            try
            {
                HitData h = Mitigated("Mountain");
                // Only frost is cut: 10 x 0.6 = 6, while fire and pierce stay at 10.
                Assert.Equal((6f, 10f, 10f), (h.m_damage.m_frost, h.m_damage.m_fire, h.m_damage.m_pierce));
                h = Mitigated("AshLands");
                // AshLands cuts only fire: 10 x 0.75 = 7.5.
                Assert.Equal((10f, 7.5f, 10f), (h.m_damage.m_frost, h.m_damage.m_fire, h.m_damage.m_pierce));
                h = Mitigated("Plains");
                // Plains cuts only pierce: 10 x 0.85 = 8.5.
                Assert.Equal((10f, 10f, 8.5f), (h.m_damage.m_frost, h.m_damage.m_fire, h.m_damage.m_pierce));
                h = Mitigated("Meadows");
                Assert.Equal((10f, 10f, 10f), (h.m_damage.m_frost, h.m_damage.m_fire, h.m_damage.m_pierce));
            }
            finally
            {
                // The wisp is taken back and the player moved to the origin even if an assert
                // failed.
                TakeBack("Demister");
                host.Run("pos 0 0");
            }
        }
    }
}

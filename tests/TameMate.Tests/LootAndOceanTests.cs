using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TameMate.Host;
using UnityEngine;
using Xunit;

namespace TameMate.Tests
{
    // The loot balance and guaranteed trophy and the ocean boss horn and its trophy.
    [Collection("Host")]
    public class LootAndOceanTests
    {
        private readonly HostSession host;

        public LootAndOceanTests(HostFixture fixture) { host = fixture.Session; }

        [Fact]
        public void ABoarsLootReachesTheInventoryWithItsTrophy()
        {
            // A 2-star boar always leaves a trophy; the drops land by the player, who picks them up.
            host.Run("pos 60 60");
            Inventory inv = host.Player.GetInventory();
            int trophies = inv.CountItems("$item_trophyboar"), meat = inv.CountItems("$item_rawmeat"), scraps = inv.CountItems("$item_leatherscraps");
            host.Run("spawn Boar 2 0 1 as LB");
            host.Run("kill LB");
            host.Run("tick 2");
            Assert.Contains("(TrophyBoar) x", host.Run("inv"));
            int gotTrophies = inv.CountItems("$item_trophyboar") - trophies, gotMeat = inv.CountItems("$item_rawmeat") - meat;
            Assert.True(gotTrophies >= 1, "trophies " + gotTrophies);
            Assert.True(gotMeat >= 1, "meat " + gotMeat);
            inv.RemoveItem("$item_trophyboar", gotTrophies);
            inv.RemoveItem("$item_rawmeat", gotMeat);
            inv.RemoveItem("$item_leatherscraps", inv.CountItems("$item_leatherscraps") - scraps);
            host.Run("pos 0 0");
        }

        [Fact]
        public void LootIsCappedBySizeWithOneTrophyAndBossesKeepTheirs()
        {
            // Rules, through the patched CharacterDrop.GenerateDropList of creatures far from the
            // player (out of the hunting skill's 35 m): fauna and large creatures have their own stack
            // cap, trophies are cut to 1, a starred creature gets its trophy, a boss is left alone.
            host.Run("pos 0 0");
            ConfigFile cfg = Chainloader.PluginInfos["solrerex.tamemate"].Instance.Config;
            int fauna = Convert.ToInt32(cfg[new ConfigDefinition("13 - Loot Balance", "Max fauna drop stack")].BoxedValue);
            int creature = Convert.ToInt32(cfg[new ConfigDefinition("13 - Loot Balance", "Max creature drop stack")].BoxedValue);

            var boar = Roll("Boar", 1, ("Resin", 12, 1f), ("TrophyBoar", 3, 1f));
            Assert.Equal(fauna, boar["Resin"]);
            Assert.Equal(1, boar["TrophyBoar"]);
            var troll = Roll("Troll", 1, ("Resin", 12, 1f));
            Assert.Equal(creature, troll["Resin"]);
            Assert.Single(troll);
            Assert.Equal(1, Roll("Boar", 2, ("Resin", 2, 1f), ("TrophyBoar", 1, 0f))["TrophyBoar"]);
            var boss = Roll("Eikthyr", 1, ("Resin", 12, 1f), ("TrophyEikthyr", 3, 1f));
            Assert.Equal(12, boss["Resin"]);
            Assert.Equal(3, boss["TrophyEikthyr"]);
        }

        // Spawns the creature 400 m away, gives it these drops (fixed amounts) and rolls its drop list once.
        private Dictionary<string, int> Roll(string prefab, int level, params (string item, int amount, float chance)[] drops)
        {
            host.Run("spawn " + prefab + " " + level + " 300 300 as LOOT");
            GameObject go = host.Find("LOOT");
            CharacterDrop cd = go.GetComponent<CharacterDrop>();
            cd.m_drops = drops.Select(d => new CharacterDrop.Drop { m_prefab = ObjectDB.instance.GetItemPrefab(d.item), m_amountMin = d.amount, m_amountMax = d.amount, m_chance = d.chance, m_levelMultiplier = false }).ToList();
            var list = cd.GenerateDropList();
            ZNetScene.instance.Destroy(go);
            host.Run("tick");
            return list.ToDictionary(kv => kv.Key.name, kv => kv.Value);
        }

        [Fact]
        public void TheHornSummonsTheOceanBossAndItsSunkTrophyIsLifted()
        {
            // Refused (with its reason) outside the Ocean; in the Ocean the boss rises and the horn
            // is kept; within the 10 s cooldown nothing happens; the boss's trophy, dropped under the
            // surface where the serpent swims, is lifted to the surface (water 30 + 0.3) in its ZDO.
            host.Run("pos 0 0");
            host.Run("give TM_SoldaVia");
            Assert.Contains("solo responde en el bioma Océano", host.Run("useitem TM_SoldaVia"));
            host.Run("biome Ocean");
            string summon = host.Run("useitem TM_SoldaVia");
            Assert.Contains("¡Jörmungandr, Señor de las Mareas, emerge del abismo!", summon);
            Assert.Contains("TM_SoldaVia: 1 left", summon);
            host.Run("tick 1");
            string again = host.Run("useitem TM_SoldaVia");
            Assert.DoesNotContain("emerge del abismo", again);
            Assert.Contains("TM_SoldaVia: 1 left", again);
            Assert.Contains("(dead)", host.Run("kill TM_OceanBoss"));
            host.Run("tick 2");
            Assert.Matches(@"zdo TM_TrophyOceanBoss\S* \S+ owner=\d+ at \(-?[\d.]+, 30\.3, ", host.Run("zdo TM_TrophyOceanBoss"));
            // Past the cooldown the horn answers again.
            host.Run("tick 8");
            Assert.Contains("emerge del abismo", host.Run("useitem TM_SoldaVia"));
            host.Run("tick 1");
            host.Run("kill TM_OceanBoss");
            Inventory inv = host.Player.GetInventory();
            inv.RemoveItem(inv.GetAllItems().First(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "TM_SoldaVia"));
            host.Run("console removekey defeated_oceanboss");
            host.Run("pos 0 0");
        }
    }
}

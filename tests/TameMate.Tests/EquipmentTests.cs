/*
 * Exercises companion equipment end to end in the shared host world, plus the patch wiring behind
 * it. The play tests follow one companion through a fixed sequence: tame, level up, equip through
 * useitem, fight, unequip with Alt+E, then die. They check the effects in chat text, played
 * whistle clips, ZDO fields and the player inventory. One test replays the death path in a
 * separate host process with only two plugin DLLs loaded. The last two tests inspect Harmony patch
 * owners and order, and call the required-level rule directly through reflection.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TameMate.Host;
using TameMate.Lineages;
using UnityEngine;
using Xunit;

namespace TameMate.Tests
{
    // Companion equipment (core CompanionEquipment, 002's gates, 003's record and level gate).
    [Collection("Host")]
    public class EquipmentTests
    {
        /// <summary>
        /// One session shared by every class in the "Host" collection, and xUnit runs that
        /// collection serially. Each test therefore clears companions first and moves the player
        /// back to 0 0 when done.
        /// </summary>
        private readonly HostSession host;

        public EquipmentTests(HostFixture fixture) { host = fixture.Session; }

        [Fact]
        public void AHumanoidCompanionWearsFightsWithAndDropsItsGear()
        {
            // Removes leftover companions first, so the names and "look" targets below refer only
            // to this test's creature.
            HostFixture.RemoveCompanions(host);
            host.Run("pos 0 0");
            host.Run("spawn Greyling 1 0 2 as EQ");
            host.Run("console tame");
            host.Run("look EQ");
            host.Run("tick 1");
            // Gives experience before anything is equipped, so the companion passes the level
            // requirement that equipping checks.
            host.Run("console tm xp 500");
            host.Run("give AxeStone");
            host.Run("give ArmorLeatherChest");
            host.Run("look EQ");
            // Clears the recorded sounds so the whistle assertion only sees clips played by the
            // equips below.
            AudioSource.Played.Clear();
            Assert.Contains("ha equipado AxeStone", host.Run("useitem AxeStone"));
            host.Run("useitem ArmorLeatherChest");
            Assert.Contains(AudioSource.Played, s => s.clip == "TameMate_Whistle_Equip");
            string zdo = host.Run("zdo EQ");
            Assert.Contains("tm_eq_right = AxeStone", zdo);
            // Besides the prefab name, the right hand stores a serialized item record (a byte
            // array), which is what lets the exact item be returned later.
            Assert.Contains("tm_eq_right_data_v1 = byte[", zdo);
            Assert.Contains("tm_eq_chest = ArmorLeatherChest", zdo);
            Assert.Contains("Armadura +2 · Daño de arma +25", host.Run("look EQ"));
            // The axe's 25 is added to its hit; the chest takes 2/52 × 45 % off a hit on it.
            host.Run("spawn Greydwarf 1 0 9 as EX");
            // The Greydwarf has 40 health: 10 base plus the axe's 25 is 35 damage, leaving 5.
            Assert.Contains("health 5/40", host.Run("hit EX 10 from EQ"));
            // The Greyling has 20 health: 10 × (1 − 2/52 × 0.45) ≈ 9.83 damage, leaving about
            // 10.17, which is shown as 10.2.
            Assert.Contains("health 10.2/20", host.Run("hit EQ 10 from EX"));
            host.Run("kill EX");
            // Alt+E gives everything back.
            host.Run("look EQ");
            host.Run("key LeftAlt hold");
            // The use key held together with LeftAlt unequips everything, and both items must come
            // back to the player inventory.
            Assert.Contains("Has desequipado el armamento", host.Run("use"));
            host.Run("key LeftAlt release");
            Assert.Contains(AudioSource.Played, s => s.clip == "TameMate_Whistle_Unequip");
            string inv = host.Run("inv");
            Assert.Contains("(AxeStone) x1", inv);
            Assert.Contains("(ArmorLeatherChest) x1", inv);
            // Worn again, the gear drops where it dies (recovery off); the player picks it up from the ground.
            host.Run("useitem ArmorLeatherChest");
            // Equipping moves the item out of the inventory, so the chest is now carried only by
            // the companion.
            Assert.DoesNotContain("ArmorLeatherChest", host.Run("inv"));
            ConfigEntryBase protect = Chainloader.PluginInfos["solrerex.tamemate"].Instance.Config[new ConfigDefinition("4 - Care", "Recovery instead of death")];
            // Nor may it rise undead (a 10 % roll): the risen one would keep the gear (next test).
            ConfigEntryBase rise = Chainloader.PluginInfos["solrerex.tamemate"].Instance.Config[new ConfigDefinition("12 - Undead System", "Enable undead reanimation")];
            // Saves both config values so they can be restored right after the kill and do not
            // leak into later tests in the shared session.
            object was = protect.BoxedValue, wasRise = rise.BoxedValue;
            protect.BoxedValue = false;
            rise.BoxedValue = false;
            host.Run("kill EQ");
            protect.BoxedValue = was;
            rise.BoxedValue = wasRise;
            host.Run("tick 1");
            // The dropped chest is picked up automatically only within range. If it is not in the
            // inventory after one tick, the player is moved onto it and ticked again.
            if (!host.Run("inv").Contains("(ArmorLeatherChest) x1"))
            {
                // Dropped beyond the 2 m pickup range: the player walks onto it.
                Vector3 at = host.Find("ArmorLeatherChest").transform.position;
                // Uses invariant culture so the coordinates are written with a dot decimal
                // separator, whatever the machine locale.
                host.Run(string.Format(System.Globalization.CultureInfo.InvariantCulture, "pos {0} {1}", at.x, at.z));
                host.Run("tick 1");
            }
            Assert.Contains("(ArmorLeatherChest) x1", host.Run("inv"));
            // Cleanup drops both items and returns the player to the origin for the next test.
            host.Run("drop AxeStone");
            host.Run("drop ArmorLeatherChest");
            host.Run("pos 0 0");
        }

        [Fact]
        public void ACompanionThatRisesUndeadKeepsItsGearRecords()
        {
            // A Greyling with an axe dies in a blood moon until it rises as the
            // player's undead; the axe's record comes along, so Alt+E gives the axe back.
            HostFixture.RemoveCompanions(host);
            host.Run("pos -40 -40");
            ConfigEntryBase protect = Chainloader.PluginInfos["solrerex.tamemate"].Instance.Config[new ConfigDefinition("4 - Care", "Recovery instead of death")];
            object was = protect.BoxedValue;
            protect.BoxedValue = false;
            host.Run("console tm bloodmoon start");
            Character risen = null;
            Inventory inv = host.Player.GetInventory();
            try
            {
                // Rising undead is a random outcome, so the loop spawns, equips and kills fresh
                // Greylings until one rises, with 600 tries as the cap. Each try gets a unique id.
                for (int i = 0; i < 600 && risen == null; i++)
                {
                    host.Run($"spawn Greyling 1 0 2 as UQ{i}");
                    host.Run("console tame");
                    host.Run($"look UQ{i}");
                    host.Run("tick 0.2");
                    host.Run("console tm xp 2000");
                    inv.RemoveItem("$item_axestone", inv.CountItems("$item_axestone")); // the axes of the ones that stayed dead
                    host.Run("give AxeStone");
                    host.Run($"look UQ{i}");
                    host.Run("useitem AxeStone");
                    // Detects the rise from the kill output, then takes the last tamed Greyling as
                    // the risen companion.
                    if (host.Run($"kill UQ{i}").Contains("ha renacido como tu Compañero No-Muerto"))
                        risen = Character.GetAllCharacters().Last(c => c.name.StartsWith("Greyling") && c.IsTamed());
                }
            }
            finally
            {
                // Always stops the blood moon and restores the config, even if the loop throws.
                host.Run("console tm bloodmoon stop");
                protect.BoxedValue = was;
            }
            try
            {
                Assert.NotNull(risen);
                // Looks up the risen creature by prefab name. It must still carry the axe's
                // serialized record on its ZDO.
                Assert.Contains("tm_eq_right_data_v1 = byte[", host.Run("zdo Greyling"));
                Assert.Contains("Daño de arma +25", host.Run("look Greyling"));
                host.Run("key LeftAlt hold");
                Assert.Contains("Recuperado: AxeStone", host.Run("use"));
            }
            finally
            {
                host.Run("key LeftAlt release");
                // Unity's object-to-bool conversion skips the destroy when no companion rose or it
                // is already gone.
                if (risen) ZNetScene.instance.Destroy(risen.gameObject);
                inv.RemoveItem("$item_axestone", inv.CountItems("$item_axestone"));
                host.Run("pos 0 0");
            }
        }

        [Fact]
        public void TheCoreAloneDropsADeadCompanionsGear()
        {
            // Core alone: the chest a companion wore lies where it died and is picked up.
            string o = HostProcess.Play(string.Join("\n", "config \"4 - Care\" \"Recovery instead of death\" false",
                "config \"12 - Undead System\" \"Enable undead reanimation\" false", "spawn Greyling 1 0 2 as G", "console tame", "look G",
                "tick 1", "console tm xp 500", "give ArmorLeatherChest", "look G", "useitem ArmorLeatherChest", "kill G", "tick 2", "inv", "quit"),
                HostProcess.NewFolder("config"), HostProcess.Plugins("TameMate.dll", "TameMate.SoldaVia.dll"));
            Assert.Contains("se equipa ArmorLeatherChest", o);
            // Checks only the output after the last "> inv" echo, so the chest is counted after
            // the death rather than before equipping.
            Assert.Contains("(ArmorLeatherChest) x1", o.Substring(o.LastIndexOf("> inv")));
        }

        [Fact]
        public void EveryEquipmentPatchFindsItsCoreMemberAndTheGateComesFirst()
        {
            Type core = AccessTools.TypeByName("TameMate.CompanionEquipment");
            string[] lineages = { "TryEquip", "TryUnequipAll", "AutoEquipFromInventory", "GetRequiredLevel", "DropEquippedOnDeath" };
            string[] soldaVia = { "TryEquip", "AutoEquipFromInventory", "RefreshVisualEquipment", "AttachVisual", "GetEquipmentHoverSummary", "ApplyColossalWeaponScale",
                "GetEquippedRightPrefab", "GetEquippedLeftPrefab", "GetEquippedHelmetPrefab", "GetEquippedChestPrefab", "GetEquippedLegsPrefab", "GetEquippedShoulderPrefab" };
            // Distinct matters because TryEquip and AutoEquipFromInventory appear in both lists.
            // Each method must be patched, and by the owner of every list that names it.
            foreach (string name in lineages.Concat(soldaVia).Distinct())
            {
                Patches info = Harmony.GetPatchInfo(AccessTools.Method(core, name));
                Assert.True(info != null, name);
                if (lineages.Contains(name)) Assert.Contains("solrerex.tamemate.saddlebags0752", info.Owners);
                if (soldaVia.Contains(name)) Assert.Contains("solrerex.tamemate.soldavia", info.Owners);
            }
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(core, "AttachVisual")).Postfixes, p => p.PatchMethod.DeclaringType.Name == "CompanionAttachmentScalePatch");
            // The eligibility gate runs before Lineages' TryEquip, which replaces the original.
            MethodInfo tryEquip = AccessTools.Method(core, "TryEquip");
            // Sorts TryEquip's prefixes in the order Harmony will run them; the first one must be
            // the gate.
            Assert.Equal("EquipmentManualGate", PatchProcessor.GetSortedPatchMethods(tryEquip, Harmony.GetPatchInfo(tryEquip).Prefixes.ToArray())[0].DeclaringType.Name);
            // Lineages' reflective bindings: armour cache, visuals, hover cache, the whistles; the undead armour term.
            foreach (string field in new[] { "s_invalidateArmorCacheMethod", "s_applyColossalScaleMethod", "s_attachVisualMethod", "s_clearAttachedVisualsMethod", "s_hoverInvalidateMethod", "s_whistleEquipVal", "s_whistleUnequipVal" })
                Assert.True(AccessTools.Field(typeof(CompanionEquipmentData), field).GetValue(null) != null, field);
            Assert.NotNull(AccessTools.Field(typeof(UndeadMitigationCap), "s_getEquippedArmorFunc").GetValue(null));
            Assert.NotNull(AccessTools.Field(typeof(CompanionSaddlebagsSync), "s_refreshVisualMethod").GetValue(null));
        }

        [Fact]
        public void TheRequiredLevelFollowsBlockArmourToolTierOrDamage()
        {
            // Lineages' rule stands in for the core's: round(block × 0.16), round(armour × 0.65),
            // tool tier × 6, round(damage × 0.16, spirit a third); never below 1.
            ItemDrop.ItemData Item(ItemDrop.ItemData.ItemType type, Action<ItemDrop.ItemData.SharedData> set)
            {
                var item = new ItemDrop.ItemData();
                item.m_shared.m_itemType = type;
                set(item.m_shared);
                return item;
            }
            MethodInfo core = AccessTools.Method(AccessTools.TypeByName("TameMate.CompanionEquipment"), "GetRequiredLevel");
            int Level(ItemDrop.ItemData item) => (int)core.Invoke(null, new object[] { item });
            // Worked values: block 50 × 0.16 = 8, and armour 14 × 0.65 = 9.1 rounds to 9.
            Assert.Equal(8, Level(Item(ItemDrop.ItemData.ItemType.Shield, s => s.m_blockPower = 50f)));
            Assert.Equal(9, Level(Item(ItemDrop.ItemData.ItemType.Chest, s => s.m_armor = 14f)));
            // Tool tier 2 × 6 = 12. For the weapon, slash 30 plus spirit 30/3 = 40, and 40 × 0.16
            // = 6.4 rounds to 6.
            Assert.Equal(12, Level(Item(ItemDrop.ItemData.ItemType.Tool, s => s.m_toolTier = 2)));
            Assert.Equal(6, Level(Item(ItemDrop.ItemData.ItemType.OneHandedWeapon, s => { s.m_damages.m_slash = 30f; s.m_damages.m_spirit = 30f; })));
            // Zero armour gives 0, which is raised to the minimum of 1.
            Assert.Equal(1, Level(Item(ItemDrop.ItemData.ItemType.Helmet, s => s.m_armor = 0f)));
        }
    }
}

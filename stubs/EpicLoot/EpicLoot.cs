// Stand-in for the Epic Loot mod (randyknapp.mods.epicloot): its balance settings (ELConfig) and magic items. A magic
// item carries its rarity and its effects in the item's custom data under "MagicItemComponent" (saved with the
// item). The console command `enchant <Magic|Rare|Epic|Legendary>` enchants the first equipped item that is not magic
// yet, as the enchanting table does: rarity + 1 effects. EpicLoot.API and ItemDataExtensions answer from that data.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using ELConfig = EpicLoot.Config.ELConfig;

namespace EpicLoot
{
    public enum ItemRarity { Magic, Rare, Epic, Legendary }

    [BepInPlugin("randyknapp.mods.epicloot", "Epic Loot", "0.10.0")]
    public sealed class EpicLoot : BaseUnityPlugin
    {
        private static readonly string[] EffectPool = { "ModifyDamage", "ModifyArmor", "AddHealth", "ModifyMovementSpeed" };

        private void Awake()
        {
            ELConfig.GlobalDropRateModifier = Config.Bind("2 - Balance", "Global Drop Rate Modifier", 1f, "Multiplies the chance of a magic item drop.");
            ELConfig.StarLootScaling = Config.Bind("2 - Balance", "Star Loot Scaling", 1f, "More magic loot from starred creatures.");
            ELConfig.ItemDropRatio = Config.Bind("2 - Balance", "Item Drop Ratio", 0.7f, "Share of drops that are items rather than materials.");
            ELConfig.SetItemDropChance = Config.Bind("2 - Balance", "Set Item Drop Chance", 0.15f, "Chance that a magic item belongs to a set.");
            ELConfig.HealthCriticalEffectsEnabled = Config.Bind("2 - Balance", "Health Critical Enchantments", true, "Effects that act at critical health.");
            new Terminal.ConsoleCommand("enchant", "<Magic|Rare|Epic|Legendary> enchant your first equipped item that is not magic", args =>
            {
                ItemRarity rarity;
                ItemDrop.ItemData item = Player.m_localPlayer == null ? null
                    : Player.m_localPlayer.GetInventory().GetEquippedItems().FirstOrDefault(i => !i.IsMagic());
                if (args.Length < 2 || !Enum.TryParse(args[1], true, out rarity)) args.Context.AddString("enchant <Magic|Rare|Epic|Legendary>");
                else if (item == null) args.Context.AddString("No equipped item to enchant");
                else
                {
                    // Effects here are the first rarity + 1 names of a fixed pool, in pool order
                    // and with no values. Epic Loot itself rolls each effect at random for the
                    // item and gives it a rolled value.
                    item.m_customData[ItemDataExtensions.Key] = rarity + ":" + string.Join(",", EffectPool.Take((int)rarity + 1));
                    args.Context.AddString(rarity + " " + item.m_shared.m_name + ": " + string.Join(", ", item.GetMagicEffects()));
                }
            });
        }
    }

    public static class ItemDataExtensions
    {
        internal const string Key = "MagicItemComponent";

        public static bool IsMagic(this ItemDrop.ItemData item) => item != null && item.m_customData.ContainsKey(Key);

        public static ItemRarity GetRarity(this ItemDrop.ItemData item) => (ItemRarity)Enum.Parse(typeof(ItemRarity), item.m_customData[Key].Split(':')[0]);

        public static List<string> GetMagicEffects(this ItemDrop.ItemData item) =>
            item.IsMagic() ? item.m_customData[Key].Split(':')[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList() : new List<string>();
    }

    public static class API
    {
        public static bool IsMagicItem(ItemDrop.ItemData item) => item.IsMagic();

        public static bool TryGetRarity(ItemDrop.ItemData item, out int rarity)
        {
            rarity = item.IsMagic() ? (int)item.GetRarity() : -1;
            return item.IsMagic();
        }

        public static bool ItemHasMagicEffect(ItemDrop.ItemData item, string effectType, bool includeSocketed) => item.GetMagicEffects().Contains(effectType);
    }
}

namespace EpicLoot.Config
{
    public static class ELConfig
    {
        public static ConfigEntry<float> GlobalDropRateModifier, StarLootScaling, ItemDropRatio, SetItemDropChance;
        public static ConfigEntry<bool> HealthCriticalEffectsEnabled;
    }
}

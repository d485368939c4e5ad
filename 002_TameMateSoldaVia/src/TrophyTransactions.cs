/*
 * Counts and removes player inventory items whose drop prefab name matches any name in a set,
 * ignoring case, and maps a prefab name to its item's shared name.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TameMate.SoldaVia
{
    public static class TrophyTransactions
    {
        private static bool Matches(ItemDrop.ItemData item, string[] prefabs)
        {
            if (item == null || item.m_dropPrefab == null || prefabs == null) return false;
            foreach (var prefab in prefabs) if (string.Equals(item.m_dropPrefab.name, prefab, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static int Count(Player player, string[] prefabs)
        {
            if (player == null || player.GetInventory() == null) return 0;
            int total = 0;
            foreach (var item in player.GetInventory().GetAllItems()) if (Matches(item, prefabs)) total += item.m_stack;
            return total;
        }

        public static bool Consume(Player player, string[] prefabs, int amount)
        {
            // Checking the total first means nothing is removed when the player holds too few.
            // Zero or negative amounts are refused.
            if (amount <= 0 || Count(player, prefabs) < amount) return false;
            var inventory = player.GetInventory();
            // Iterates a copy, so removals during the loop do not alter the list being enumerated.
            // Example: stacks of 3 and 4 with an amount of 5 remove 3, then 2.
            var matching = new List<ItemDrop.ItemData>(inventory.GetAllItems());
            int remaining = amount;
            foreach (var item in matching)
            {
                if (!Matches(item, prefabs)) continue;
                int remove = Math.Min(item.m_stack, remaining);
                if (!inventory.RemoveItem(item, remove)) return false;
                remaining -= remove;
                if (remaining == 0) return true;
            }
            return false;
        }

        public static string SharedName(string prefab)
        {
            var obj = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(prefab);
            var item = obj == null ? null : obj.GetComponent<ItemDrop>();
            // Falls back to the prefab name itself when ObjectDB is missing or the prefab has no
            // ItemDrop.
            return item == null ? prefab : item.m_itemData.m_shared.m_name;
        }
    }
}

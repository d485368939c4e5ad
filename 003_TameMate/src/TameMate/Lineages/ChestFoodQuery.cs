/*
 * Finds food for a creature in player-built chests near it. Initialize reads the shared container
 * list and four config entries by reflection from two core types and caches them, and every other
 * member calls it first. Find walks the containers, EligibleInventory filters each chest by
 * builder, distance and, optionally, its whole contents, and Accepts decides per item whether this
 * creature eats it. The result is a total stack count plus the first matching item and its chest.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TameMate.Lineages
{
    internal static class ChestFoodQuery
    {
        private static List<Container> containers;
        private static ConfigEntry<float> range;
        private static ConfigEntry<bool> wildEnabled;
        private static ConfigEntry<bool> tameEnabled;
        private static ConfigEntry<bool> onlyFood;

        internal static void Initialize()
        {
            // Returns at once when all five are cached; if any is still null, the reflection
            // lookups run again.
            if (range != null && containers != null && wildEnabled != null && tameEnabled != null && onlyFood != null)
                return;
            System.Type feeding = System.Type.GetType("TameMate.FeedingRegistry, TameMate");
            System.Type config = System.Type.GetType("TameMate.TameMateConfig, TameMate");
            if (feeding == null || config == null)
                throw new System.NotSupportedException("Chest feeding core types unavailable");
            containers = AccessTools.Field(feeding, "Containers").GetValue(null) as List<Container>;
            range = AccessTools.Field(config, "ChestFeedingRange").GetValue(null) as ConfigEntry<float>;
            wildEnabled = AccessTools.Field(config, "WildChestFeeding").GetValue(null) as ConfigEntry<bool>;
            tameEnabled = AccessTools.Field(config, "TameChestFeeding").GetValue(null) as ConfigEntry<bool>;
            onlyFood = AccessTools.Field(config, "OnlyFoodChests").GetValue(null) as ConfigEntry<bool>;
            // The as casts turn a field of another type into null, so a type mismatch also lands
            // on this exception.
            if (containers == null || range == null || wildEnabled == null || tameEnabled == null || onlyFood == null)
                throw new System.NotSupportedException("Chest feeding core fields unavailable");
        }

        /// <summary>
        /// A negative configured range is clamped to zero, which leaves only chests at the
        /// creature's exact position in reach.
        /// </summary>
        internal static float Range { get { Initialize(); return Mathf.Max(0f, range.Value); } }
        internal static bool OnlyFoodChests { get { Initialize(); return onlyFood.Value; } }

        internal static bool Enabled(Character creature)
        {
            if (creature == null)
                return false;
            Initialize();
            return creature.IsTamed() ? tameEnabled.Value : wildEnabled.Value;
        }

        /// <summary>
        /// A zero or negative stack is never food. Creatures flagged herbivore use the
        /// TamingRules0740 check; all others match the item's shared name against the MonsterAI
        /// consume list.
        /// </summary>
        private static bool Accepts(MonsterAI monster, bool herbivore, ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || item.m_stack <= 0)
                return false;
            if (herbivore)
                return TamingRules0740.IsHerbivoreFood(item);
            if (item.m_dropPrefab == null)
                return false;
            if (monster == null || monster.m_consumeItems == null)
                return false;
            for (int i = 0; i < monster.m_consumeItems.Count; i++)
            {
                ItemDrop drop = monster.m_consumeItems[i];
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null &&
                    drop.m_itemData.m_shared.m_name == item.m_shared.m_name)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null for chests not placed by a player, out of range, or, with OnlyFoodChests
        /// on, empty or holding any item this creature rejects.
        /// </summary>
        private static Inventory EligibleInventory(Container chest, Vector3 position, float squaredRange, MonsterAI monster, bool herbivore)
        {
            if (chest == null)
                return null;
            Piece piece = chest.GetComponent<Piece>();
            if (piece == null || !piece.IsPlacedByPlayer())
                return null;
            // Squared distances avoid a square root: range 10 gives 100, and a chest offset by (8,
            // 0, 6) has squared distance 100 and still passes.
            if (Vector3.SqrMagnitude(chest.transform.position - position) > squaredRange)
                return null;
            Inventory inventory = chest.GetInventory();
            if (inventory == null)
                return null;
            if (onlyFood.Value)
            {
                List<ItemDrop.ItemData> items = inventory.GetAllItems();
                if (items == null || items.Count == 0)
                    return null;
                for (int i = 0; i < items.Count; i++)
                    if (!Accepts(monster, herbivore, items[i]))
                        return null;
            }
            return inventory;
        }

        internal static int Find(
            Character creature,
            bool firstOnly,
            out Container source,
            out ItemDrop.ItemData meal,
            out string sampleName
        )
        {
            // Outputs are reset first, so a return of 0 always comes with null source and meal and
            // an empty name.
            source = null;
            meal = null;
            sampleName = "";
            if (!Enabled(creature))
                return 0;
            float distance = Range;
            float squaredRange = distance * distance;
            MonsterAI monster = creature.GetComponent<MonsterAI>();
            // A creature with both MonsterAI and AnimalAI is treated as a monster, not a
            // herbivore.
            bool herbivore = monster == null && creature.GetComponent<AnimalAI>() != null;
            if (monster == null && !herbivore)
                return 0;
            int total = 0;
            // Walking backwards means the last-listed eligible chest supplies the meal.
            for (int chestIndex = containers.Count - 1; chestIndex >= 0; chestIndex--)
            {
                Container chest = containers[chestIndex];
                Inventory inventory = EligibleInventory(chest, creature.transform.position, squaredRange, monster, herbivore);
                List<ItemDrop.ItemData> items = inventory?.GetAllItems();
                if (items == null)
                    continue;
                for (int itemIndex = 0; itemIndex < items.Count; itemIndex++)
                {
                    ItemDrop.ItemData item = items[itemIndex];
                    if (!Accepts(monster, herbivore, item))
                        continue;
                    // Stacks add up across chests: 5 berries in one and 3 in another return 8.
                    total += item.m_stack;
                    if (meal == null)
                    {
                        source = chest;
                        meal = item;
                        sampleName = item.m_shared.m_name;
                    }
                    // With firstOnly, the first accepted item ends the search, so the total is
                    // that item's stack alone.
                    if (firstOnly)
                        return total;
                }
            }
            return total;
        }
    }
}

/*
 * Lets hungry creatures eat from player-placed chests and stretches how long tamed pets stay fed.
 * Every Container that wakes is recorded in a shared registry. Both feeding paths scan that
 * registry for the closest chest within the configured range and prune destroyed entries as they
 * go. Monster AIs get a real item dropped beside them so their normal consume logic picks it up,
 * while animal AIs are fed directly by removing the item and stamping the feeding time. The
 * IsHungry patch scales fed duration by the pet's Food points for one call and then restores it.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TameMate
{
    // =======================================================================
    // ALIMENTACIÓN DESDE COFRES
    // =======================================================================

    internal static class FeedingRegistry {
        /// <summary>
        /// Shared by both chest-feeding patches. Entries leave only when a scan finds a destroyed
        /// reference and prunes it.
        /// </summary>
        internal static readonly List<Container> Containers = new List<Container>();
    }

    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerRegisterPatch {
        private static void Postfix(Container __instance) {
            // The Contains guard keeps one entry per container even if Awake runs again on the
            // same instance.
            if (__instance && !FeedingRegistry.Containers.Contains(__instance)) {
                FeedingRegistry.Containers.Add(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "FindClosestConsumableItem")]
    internal static class ChestFeedingPatch {
        private static void Postfix(MonsterAI __instance, float maxRange, ref ItemDrop __result) {
            // Only steps in when the vanilla search found nothing, so ground items still take
            // priority over chests.
            if (__result || !__instance) return;

            Character character = __instance.GetComponent<Character>();
            Tameable tameable = __instance.GetComponent<Tameable>();
            if (!character || !tameable || !character.IsOwner() || !tameable.IsHungry() || !ChestFeedingEnabled(character)) return;

            // Wild creatures are fed only if the nearest player within 35 m may tame them. With no
            // player in that radius the check is skipped and feeding proceeds.
            if (!character.IsTamed()) {
                Player closest = Player.GetClosestPlayer(character.transform.position, 35f);
                string reason;
                if (closest != null && !TamingRequirements.CanTame(closest, character, out reason)) return;
            }

            float range = TameMateConfig.ChestFeedingRange.Value;
            Container bestChest = null;
            ItemDrop.ItemData bestItem = null;
            // Starts at the squared range so the first qualifying chest must lie within range.
            // Each later match must be at least as close, and ties go to the chest scanned later.
            float bestSqrDist = range * range;

            // The loop runs backwards so that RemoveAt on a destroyed chest does not shift entries
            // that have not been visited yet.
            for (int i = FeedingRegistry.Containers.Count - 1; i >= 0; i--) {
                Container chest = FeedingRegistry.Containers[i];
                if (!chest) {
                    FeedingRegistry.Containers.RemoveAt(i);
                    continue;
                }

                Piece piece = chest.GetComponent<Piece>();
                if (!piece || !piece.IsPlacedByPlayer()) continue;

                float sqrDist = Vector3.SqrMagnitude(chest.transform.position - __instance.transform.position);
                if (sqrDist > bestSqrDist) continue;

                Inventory inventory = chest.GetInventory();
                if (inventory == null) continue;
                // With OnlyFoodChests on, a chest is skipped if it is empty or holds any item this
                // creature cannot eat.
                if (TameMateConfig.OnlyFoodChests.Value && !ContainsOnlyAcceptedFood(__instance, inventory)) continue;

                // Takes the first edible stack in the chest. Only distance decides between chests,
                // not which food they hold.
                foreach (ItemDrop.ItemData item in inventory.GetAllItems()) {
                    if (CanConsume(__instance, item)) {
                        bestChest = chest;
                        bestItem = item;
                        bestSqrDist = sqrDist;
                        break;
                    }
                }
            }

            if (!bestChest || bestItem == null || bestItem.m_dropPrefab == null) return;

            ZNetView chestView = bestChest.GetComponent<ZNetView>();
            // The client claims ownership before it edits the inventory. If it still does not own
            // the chest after the claim, this attempt is abandoned and the chest is left
            // untouched.
            if (chestView && chestView.IsValid() && !chestView.IsOwner()) {
                chestView.ClaimOwnership();
            }
            if (chestView && chestView.IsValid() && !chestView.IsOwner()) return;
            if (!bestChest.GetInventory().RemoveOneItem(bestItem)) return;

            // The removed item is spawned 0.4 m above the creature and returned as the search
            // result, so the AI's own eating logic consumes it.
            GameObject drop = Object.Instantiate(bestItem.m_dropPrefab, __instance.transform.position + Vector3.up * 0.4f, Quaternion.identity);
            __result = drop ? drop.GetComponent<ItemDrop>() : null;
        }

        internal static bool ChestFeedingEnabled(Character character) {
            if (!character.IsTamed()) return TameMateConfig.WildChestFeeding.Value;
            return TameMateConfig.TameChestFeeding.Value;
        }

        private static bool ContainsOnlyAcceptedFood(MonsterAI ai, Inventory inventory) {
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            if (items == null || items.Count == 0) return false;

            foreach (ItemDrop.ItemData item in items) {
                if (!CanConsume(ai, item)) return false;
            }
            return true;
        }

        /// <summary>
        /// Food is matched by shared item name against the AI's m_consumeItems, not by prefab
        /// reference.
        /// </summary>
        private static bool CanConsume(MonsterAI ai, ItemDrop.ItemData item) {
            if (item == null || item.m_dropPrefab == null) return false;

            foreach (ItemDrop consumable in ai.m_consumeItems) {
                if (consumable && consumable.m_itemData.m_shared.m_name == item.m_shared.m_name) return true;
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
    internal static class AnimalAIChestFeedingPatch {
        /// <summary>
        /// One timer serves every AnimalAI instance, so at most one chest feeding happens across
        /// all animals in each 3 s window.
        /// </summary>
        private static float nextCheck;

        private static void Postfix(AnimalAI __instance, float dt) {
            if (!__instance || Time.time < nextCheck) return;

            Character character = __instance.GetComponent<Character>();
            Tameable tameable = __instance.GetComponent<Tameable>();
            if (!character || !tameable || !character.IsOwner() || !tameable.IsHungry() || !ChestFeedingPatch.ChestFeedingEnabled(character)) return;

            // The timer is only armed once a stocked chest is found, so animals that are not hungry
            // or have no stocked chest in range do not use up the slot.
            float range = TameMateConfig.ChestFeedingRange.Value;
            float bestSqrDist = range * range;
            Container bestChest = null;
            ItemDrop.ItemData bestItem = null;

            for (int i = FeedingRegistry.Containers.Count - 1; i >= 0; i--) {
                Container chest = FeedingRegistry.Containers[i];
                if (!chest) {
                    FeedingRegistry.Containers.RemoveAt(i);
                    continue;
                }

                Piece piece = chest.GetComponent<Piece>();
                if (!piece || !piece.IsPlacedByPlayer()) continue;

                float sqrDist = Vector3.SqrMagnitude(chest.transform.position - __instance.transform.position);
                if (sqrDist > bestSqrDist) continue;

                Inventory inventory = chest.GetInventory();
                if (inventory == null) continue;

                foreach (ItemDrop.ItemData item in inventory.GetAllItems()) {
                    if (item == null || item.m_dropPrefab == null || item.m_shared == null) continue;
                    string itemName = item.m_shared.m_name;
                    if (string.IsNullOrEmpty(itemName)) continue;
                    if (itemName.IndexOf("seed", System.StringComparison.OrdinalIgnoreCase) >= 0) continue;

                    // For animals, edibility is decided by substring matches on the item name, not
                    // by m_consumeItems. Any name containing these fragments counts, except seeds.
                    if (itemName.IndexOf("rasp", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                        itemName.IndexOf("blue", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                        itemName.IndexOf("cloud", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                        itemName.IndexOf("carrot", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                        itemName.IndexOf("turnip", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                        itemName.IndexOf("dandelion", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                        itemName.IndexOf("mushroom", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                        itemName.IndexOf("onion", System.StringComparison.OrdinalIgnoreCase) >= 0) {
                        bestChest = chest;
                        bestItem = item;
                        bestSqrDist = sqrDist;
                        break;
                    }
                }
            }

            if (!bestChest || bestItem == null) return;
            // The timer is armed before the ownership check, so a failed claim still waits out the
            // full 3 s.
            nextCheck = Time.time + 3f;

            ZNetView chestView = bestChest.GetComponent<ZNetView>();
            if (chestView && chestView.IsValid() && !chestView.IsOwner()) {
                chestView.ClaimOwnership();
            }
            if (chestView && chestView.IsValid() && !chestView.IsOwner()) return;

            // Unlike the monster path, no item is dropped. The item is taken from the chest, and
            // the pet's last-feeding ZDO timestamp is set to the current network time, so the
            // feeding is recorded on the pet itself.
            if (bestChest.GetInventory().RemoveOneItem(bestItem)) {
                ZNetView petView = character.GetComponent<ZNetView>();
                if (petView && petView.IsValid() && ZNet.instance) {
                    petView.GetZDO()?.Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
                }
                if (tameable.m_sootheEffect != null) {
                    tameable.m_sootheEffect.Create(character.GetCenterPoint(), Quaternion.identity, null, 1f, -1, default(ZDOID));
                }
                TameMateRavenAdvice.OnChestFeedingObserved(character);
            }
        }
    }

    // =======================================================================
    // DURACIÓN DEL ALIMENTO
    // =======================================================================

    [HarmonyPatch(typeof(Tameable), "IsHungry")]
    internal static class FoodDurationPatch {
        private static void Prefix(Tameable __instance, out float __state) {
            __state = __instance.m_fedDuration;
            Character pet = __instance.GetComponent<Character>();
            if (pet && pet.IsTamed()) {
                // Example: 5 Food points scale the duration by 1.2, so 600 s becomes 720 s for
                // this call only.
                __instance.m_fedDuration *= 1f + CompanionState.Stat(pet, CompanionStat.Food) * 0.04f;
            }
        }

        private static void Postfix(Tameable __instance, float __state) {
            // Restores the saved value so the scaling never builds up across repeated IsHungry
            // calls.
            __instance.m_fedDuration = __state;
        }
    }
}

/*
 * Harmony patches that link game events to SkillsEngine. Each patch grants experience in one skill
 * when an event happens, applies that skill's bonus to a game value, or does both. Crafting,
 * sailing, strength, vitality and hunting are covered. The patches scale or raise durability, sail
 * force, carry weight, push force, maximum health and drop counts, using multipliers and bonuses
 * read from SkillsEngine. The durability, sail force and drop patches read Player.m_localPlayer,
 * so their bonuses follow the local player's skills rather than the owner of the patched object.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TameMate
{
    internal static class NordicSkillsPatches
    {
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class Crafting_DoCrafting_Patch
        {
            /// <summary>
            /// Reflection handle to the GUI's private craft recipe field. If the field is not
            /// found, this is null and the postfix returns early.
            /// </summary>
            private static readonly FieldInfo s_craftRecipeField = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");

            /// <summary>
            /// After DoCrafting returns, reads the recipe the GUI holds and grants 2.5 crafting
            /// experience unless the recipe produces a consumable. The null chain skips recipes
            /// with missing item data.
            /// </summary>
            private static void Postfix(InventoryGui __instance, Player player)
            {
                if (!player || __instance == null || s_craftRecipeField == null)
                {
                    return;
                }

                Recipe recipe = s_craftRecipeField.GetValue(__instance) as Recipe;
                if (recipe != null &&
                    recipe.m_item != null &&
                    recipe.m_item.m_itemData != null &&
                    recipe.m_item.m_itemData.m_shared != null &&
                    recipe.m_item.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
                {
                    SkillsEngine.RaiseCrafting(player, 2.5f);
                }
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetMaxDurability", new[] { typeof(int) })]
        private static class ItemData_GetMaxDurability_Patch
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                // Items with no durability (0 or less) are left unchanged, and without a local
                // player there is no skill to read.
                if (__result <= 0f || Player.m_localPlayer == null)
                {
                    return;
                }

                // Applies to every item whose durability is queried on this client. Example: 200
                // with a multiplier of 1.1 becomes 220.
                __result *= SkillsEngine.GetCraftingDurabilityMultiplier(Player.m_localPlayer);
            }
        }

        [HarmonyPatch(typeof(Ship), "GetSailForce")]
        private static class Ship_GetSailForce_Patch
        {
            /// <summary>
            /// Time of the last sailing experience grant. Being static, it is shared by all ships.
            /// </summary>
            private static float s_lastSailingXp;

            private static void Postfix(Ship __instance, float sailSize, float dt, ref Vector3 __result)
            {
                Player player = Player.m_localPlayer;
                if (!player || __instance == null)
                {
                    return;
                }

                // Only ships carrying the local player get the speed bonus.
                if (!__instance.IsPlayerInBoat(player))
                {
                    return;
                }

                __result *= SkillsEngine.GetSailingSpeedMultiplier(player);

                // Experience is granted only with a sail size above 0.1, and at most once every 3
                // seconds: a grant at t = 10 blocks the next until t = 13.
                if (sailSize > 0.1f && Time.time >= s_lastSailingXp + 3f)
                {
                    s_lastSailingXp = Time.time;
                    SkillsEngine.RaiseSailing(player, 1f);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
        private static class Player_GetMaxCarryWeight_Patch
        {
            private static void Postfix(Player __instance, ref float __result)
            {
                if (!__instance)
                {
                    return;
                }

                // A flat bonus added each time the maximum carry weight is computed.
                __result += SkillsEngine.GetStrengthWeightBonus(__instance);
            }
        }

        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class Character_ApplyDamage_Patch
        {
            /// <summary>
            /// Runs as a prefix, so the push force is raised before the damage is applied. Example:
            /// a bonus of 0.2 multiplies push by 1.2. Every hit landed by a player also grants 0.5
            /// strength experience, whatever the target.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                if (__instance == null || hit == null)
                {
                    return;
                }

                Player attacker = hit.GetAttacker() as Player;
                if (attacker)
                {
                    hit.m_pushForce *= 1f + SkillsEngine.GetStrengthPushBonus(attacker);
                    SkillsEngine.RaiseStrength(attacker, 0.5f);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "SetMaxHealth")]
        private static class Player_SetMaxHealth_Patch
        {
            /// <summary>
            /// The prefix changes the argument before SetMaxHealth uses it; values of 0 or less
            /// pass through unchanged.
            /// </summary>
            private static void Prefix(Player __instance, ref float health)
            {
                if (!__instance || health <= 0f)
                {
                    return;
                }

                health += SkillsEngine.GetVitalityHealthBonus(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), "OnDamaged")]
        private static class Player_OnDamaged_Patch
        {
            private static void Postfix(Player __instance, HitData hit)
            {
                // Hits totalling 0.1 damage or less grant no vitality experience.
                if (!__instance || hit == null || hit.GetTotalDamage() <= 0.1f)
                {
                    return;
                }

                SkillsEngine.RaiseVitality(__instance, 1f);
            }
        }

        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        private static class CharacterDrop_GenerateDropList_Patch
        {
            /// <summary>
            /// Changes the generated drop list in place. Bosses, and deaths more than 35 units from
            /// the local player, are left untouched.
            /// </summary>
            private static void Postfix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
            {
                if (__instance == null || __result == null || __result.Count == 0)
                {
                    return;
                }

                Character victim = __instance.GetComponent<Character>();
                if (!victim || victim.IsBoss())
                {
                    return;
                }

                Player player = Player.m_localPlayer;
                if (!player)
                {
                    return;
                }

                if (Vector3.Distance(victim.transform.position, player.transform.position) > 35f)
                {
                    return;
                }

                float lootMultiplier = SkillsEngine.GetHuntingLootMultiplier(player);
                float trophyChance = SkillsEngine.GetHuntingTrophyBonusChance(player);
                // Hunting experience is granted once per qualifying drop list, even if no entry
                // changes.
                SkillsEngine.RaiseHunting(player, 1.5f);

                for (int i = 0; i < __result.Count; i++)
                {
                    KeyValuePair<GameObject, int> entry = __result[i];
                    if (entry.Key == null)
                    {
                        continue;
                    }

                    string prefabName = entry.Key.name;
                    // The match is a case-sensitive substring test on the prefab name.
                    if (prefabName.Contains("Meat") || prefabName.Contains("Leather") || prefabName.Contains("Feathers") || prefabName.Contains("Tail") || prefabName.Contains("Pelt"))
                    {
                        // Matching materials always gain at least one extra. Example: 4 meat with
                        // a multiplier of 1.5 gives round(4 * 0.5) = 2 extra, for 6; with a
                        // multiplier of 1.0 the 0 is raised to 1, for 5.
                        int extra = Mathf.Max(1, Mathf.RoundToInt(entry.Value * (lootMultiplier - 1f)));
                        __result[i] = new KeyValuePair<GameObject, int>(entry.Key, entry.Value + extra);
                    }
                    else if (prefabName.Contains("Trophy") && UnityEngine.Random.value < trophyChance)
                    {
                        // Each trophy entry gets one extra, rolled separately with probability
                        // trophyChance.
                        __result[i] = new KeyValuePair<GameObject, int>(entry.Key, entry.Value + 1);
                    }
                }
            }
        }
    }
}

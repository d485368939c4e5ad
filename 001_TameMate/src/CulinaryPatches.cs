/*
 * Raises the player's culinary skill from cooking and crafting food, and applies that skill's
 * bonuses when food is eaten, through three Harmony postfixes. SkillsEngine supplies the gain and
 * bonus values; these patches decide only when to raise the skill and where to apply bonuses.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TameMate
{
    internal static class CulinaryPatches
    {
        // 1. When cooking at a campfire/cooking station
        [HarmonyPatch(typeof(CookingStation), "SpawnItem")]
        private static class CookingStation_SpawnItem_Patch
        {
            private static void Postfix(
                CookingStation __instance,
                string name,
                int slot,
                Vector3 userPoint,
                bool cheated)
            {
                // Cheated spawns give no skill.
                if (cheated) return;

                Player player = Player.m_localPlayer;
                // Only the local player, within 8 units of the cooking spot, gains 1.5.
                if (player != null && Vector3.Distance(userPoint, player.transform.position) <= 8f)
                {
                    SkillsEngine.RaiseCulinaryArts(player, 1.5f);
                }
            }
        }

        // 2. When crafting a food item
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class InventoryGui_DoCrafting_Patch
        {
            /// <summary>
            /// m_craftRecipe is not public, so it is read by reflection. If the field is not found,
            /// the patch does nothing.
            /// </summary>
            private static readonly FieldInfo s_craftRecipeField = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");

            private static void Postfix(InventoryGui __instance, Player player)
            {
                if (player == null || __instance == null || s_craftRecipeField == null) return;

                // Retrieve the crafted recipe field via reflection
                Recipe recipe = s_craftRecipeField.GetValue(__instance) as Recipe;
                if (recipe == null || recipe.m_item == null || recipe.m_item.m_itemData == null || recipe.m_item.m_itemData.m_shared == null) return;

                var shared = recipe.m_item.m_itemData.m_shared;
                // Only consumables that restore health or stamina count as food, and each such
                // craft gives 2.5.
                if (shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                {
                    // If the recipe is a food item (has hp or stamina restoration)
                    if (shared.m_food > 0f || shared.m_foodStamina > 0f)
                    {
                        SkillsEngine.RaiseCulinaryArts(player, 2.5f);
                    }
                }
            }
        }

        // 3. When eating food: apply Culinary Mastery duration and stat bonuses
        [HarmonyPatch(typeof(Player), nameof(Player.EatFood))]
        private static class Player_EatFood_Patch
        {
            private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
            {
                // Bonuses apply only when eating succeeded.
                if (!__result || __instance == null || item == null || item.m_shared == null) return;

                float durationMult = SkillsEngine.GetCulinaryDurationBonus(__instance);
                float statMult = SkillsEngine.GetCulinaryStatBonus(__instance);

                var foods = __instance.GetFoods();
                if (foods == null) return;

                // Find the newly registered food entry among the player's active foods
                for (int i = 0; i < foods.Count; i++)
                {
                    var foodLog = foods[i];
                    // The new entry is matched by item reference, and the loop stops at the first
                    // match.
                    if (foodLog != null && foodLog.m_item == item)
                    {
                        // Increase duration
                        foodLog.m_time += item.m_shared.m_foodBurnTime * durationMult;

                        // Increase food stats
                        foodLog.m_health *= (1f + statMult);
                        // Health, stamina and eitr scale by the same factor. For example, 0.1
                        // turns 50 into 55.
                        foodLog.m_stamina *= (1f + statMult);
                        foodLog.m_eitr *= (1f + statMult);
                        break;
                    }
                }
            }
        }
    }
}

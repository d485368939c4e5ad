/*
 * Adds a set of quality-of-life rules to the game through config switches and Harmony patches:
 * equipping while running, wielding while swimming, a food-duration bonus from cooking, trophy
 * drops and loot caps, and an early Demister recipe whose light and protection grow with the
 * bosses defeated in the world. Init must run first because it binds the config entries and hooks
 * the recipe registration that the patches rely on. The Demister checks funnel through
 * IsWispActiveOnPlayer, which caches its answer for a fraction of a second, and both damage
 * helpers scale the hit's damage fields in place instead of returning a factor. Cooking progress
 * is kept as a counter string in the player's custom data, written by OnDishCooked and read back
 * whenever food is ticked.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TameMate
{
    public static class CompactQolEngine
    {
        /// <summary>
        /// The patches below read these entries' Value, most without a null check, so Init has to
        /// bind them before any patched method runs.
        /// </summary>
        public static ConfigEntry<bool> EnableEquipWhileRunning = null!;
        public static ConfigEntry<bool> EnableWieldWhileSwimming = null!;
        public static ConfigEntry<bool> EnableCulinaryProgression = null!;
        public static ConfigEntry<bool> EnableGuaranteedTrophies = null!;
        public static ConfigEntry<bool> EnableProgressiveWisp = null!;

        /// <summary>
        /// Status-effect hash compared against the player's active effects to tell whether a
        /// Demister effect is running.
        /// </summary>
        private static readonly int s_demisterHash = StringExtensionMethods.GetStableHashCode("Demister");
        /// <summary>
        /// Reflection handle on Humanoid's private utility slot; if the lookup fails it is null and
        /// the utility-item fallback in IsWispActiveOnPlayer is skipped.
        /// </summary>
        private static readonly FieldInfo s_utilityItemField = AccessTools.Field(typeof(Humanoid), "m_utilityItem");
        /// <summary>
        /// Guards RegisterEarlyWispRecipe so the recipe is added once even when the vanilla-prefabs
        /// event fires again.
        /// </summary>
        private static bool earlyWispRegistered;

        public static void Init(ConfigFile config)
        {
            // All five switches share one config section and default to on.
            EnableEquipWhileRunning = config.Bind("Fase1_Compactacion", "EquipWhileRunning", true, "Permite equipar y desequipar armas y armaduras mientras corres.");
            EnableWieldWhileSwimming = config.Bind("Fase1_Compactacion", "WieldWhileSwimming", true, "Permite empuñar armas, escudos y antorchas al nadar en el agua.");
            EnableCulinaryProgression = config.Bind("Fase1_Compactacion", "CulinaryProgression", true, "Cocinar platos incrementa la maestría culinaria y extiende la duración de la comida, sumándose a la pasiva de Svålt.");
            EnableGuaranteedTrophies = config.Bind("Fase1_Compactacion", "GuaranteedTrophies", true, "Garantiza mínimo 1 trofeo en criaturas con 1 o más estrellas y asegura cantidad mínima de 1.");
            EnableProgressiveWisp = config.Bind("Fase1_Compactacion", "ProgressiveWisp", true, "Permite forjar la Luz Guía (Wisp) desde el inicio y mejora su radio de luz y protecciones en cada bioma.");
            
            // The recipe needs the vanilla Demister and ingredient prefabs, so it is registered
            // from this event rather than directly inside Init.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += RegisterEarlyWispRecipe;
        }

        private static void RegisterEarlyWispRecipe()
        {
            if (earlyWispRegistered) return;
            // The flag is set before the try block, so a failed registration is not retried on a
            // later event.
            earlyWispRegistered = true;
            try
            {
                Jotunn.Configs.RecipeConfig rc = new Jotunn.Configs.RecipeConfig
                {
                    Name = "Recipe_TM_DemisterEarly",
                    Item = "Demister",
                    CraftingStation = Jotunn.Configs.CraftingStations.Workbench,
                    MinStationLevel = 1,
                    Amount = 1,
                    RequireOnlyOneIngredient = false
                };
                // Each requirement has no per-level increase and the recover flag set; the full
                // cost is 5 wood, 5 resin, 2 dandelions and 1 boar trophy for one Demister at a
                // level-1 workbench.
                rc.AddRequirement(new Jotunn.Configs.RequirementConfig("Wood", 5, 0, true));
                rc.AddRequirement(new Jotunn.Configs.RequirementConfig("Resin", 5, 0, true));
                rc.AddRequirement(new Jotunn.Configs.RequirementConfig("Dandelion", 2, 0, true));
                rc.AddRequirement(new Jotunn.Configs.RequirementConfig("TrophyBoar", 1, 0, true));

                Jotunn.Managers.ItemManager.Instance.AddRecipe(new Jotunn.Entities.CustomRecipe(rc));
                Plugin.Log?.LogInfo("Receta de Luz Guía Ancestral (Demister de Praderas con trofeo de jabalí) registrada en banco nivel 1.");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("No se pudo inyectar receta temprana de Demister: " + ex.Message);
            }
        }

        public static void OnDishCooked(Player player)
        {
            // Only the local player's counter is advanced, since the bonus is applied through the
            // local player's UpdateFood.
            if (!player || player != Player.m_localPlayer) return;

            const string cookedDishesKey = "TM_CookedDishes";
            int cooked = 0;
            // A missing dictionary, missing key or unparsable value all count as zero, so the
            // first cooked dish stores "1".
            if (player.m_customData != null && player.m_customData.TryGetValue(cookedDishesKey, out string rawCount) && int.TryParse(rawCount, out int parsed))
            {
                cooked = parsed;
            }

            cooked++;
            if (player.m_customData == null) player.m_customData = new Dictionary<string, string>();
            player.m_customData[cookedDishesKey] = cooked.ToString();

            // Announces every fifth dish; the shown percent uses the same 0.2-per-dish rate as
            // GetCulinaryFoodMultiplier, e.g. 25 dishes shows +5%, and it stops at 50% from 250
            // dishes onward.
            if (cooked % 5 == 0)
            {
                float bonus = Mathf.Min(50f, cooked * 0.2f);
                RoutineNotificationPolicy.MessageExceptRoutineTopLeft(player, MessageHud.MessageType.Center,
                    $"🍳 ¡Maestría Culinaria! {cooked} platos cocinados (+{bonus:F0}% duración de comida).", 0, null, false);
            }
        }

        public static float GetCulinaryFoodMultiplier(Player player)
        {
            if (!player) return 1f;
            int cooked = 0;
            if (player.m_customData != null && player.m_customData.TryGetValue("TM_CookedDishes", out string rawCount) && int.TryParse(rawCount, out int parsed))
            {
                cooked = parsed;
            }
            // Each dish adds 0.2% food duration, capped at 50%: 20 dishes gives 1.04, and 300
            // dishes gives 1.5.
            float bonusPercent = Mathf.Min(0.50f, cooked * 0.002f);
            return 1f + bonusPercent;
        }

        public static float GetCombinedFoodDurationMultiplier(Player player)
        {
            if (!player) return 1f;
            float culinary = GetCulinaryFoodMultiplier(player);
            float svalt = BossPassiveEngine.GetSvaltFoodDurationMultiplier(player);
            // The two bonuses multiply rather than add, so 1.2 culinary and 1.1 from the Svalt
            // passive give 1.32.
            return culinary * svalt;
        }

        public static (float range, float protect) GetBiomeWispStats()
        {
            // Checked from the latest boss down, so the highest tier reached wins: with Eikthyr
            // and Bonemass defeated the result is (26, 30). With no boss defeated the result is
            // (14, 16).
            if (BossPassiveEngine.IsBossDefeatedInWorld("Fader") || BossPassiveEngine.IsBossDefeatedInWorld("DeepNorth"))
                return (48f, 55f);
            if (BossPassiveEngine.IsBossDefeatedInWorld("Queen") || BossPassiveEngine.IsBossDefeatedInWorld("Yagluth"))
                return (40f, 45f);
            if (BossPassiveEngine.IsBossDefeatedInWorld("Moder"))
                return (32f, 36f);
            if (BossPassiveEngine.IsBossDefeatedInWorld("Bonemass"))
                return (26f, 30f);
            if (BossPassiveEngine.IsBossDefeatedInWorld("TheElder"))
                return (22f, 25f);
            if (BossPassiveEngine.IsBossDefeatedInWorld("Eikthyr"))
                return (18f, 20f);
            return (14f, 16f);
        }

        /// <summary>
        /// Copies the current boss tier onto one Demister instance: the protection value becomes
        /// the force field's end range, the range value becomes the child light's range, and the
        /// light's intensity is raised to at least 1.2. It runs from the OnEnable patch, so a boss
        /// defeated later only affects Demisters enabled after that.
        /// </summary>
        public static void TuneDemister(Demister demister)
        {
            if (!EnableProgressiveWisp.Value || !demister) return;
            var (range, protect) = GetBiomeWispStats();
            if (demister.m_forceField != null)
            {
                demister.m_forceField.endRange = protect;
            }
            // The true argument also finds a light on an inactive child object.
            Light flameLight = demister.GetComponentInChildren<Light>(true);
            if (flameLight != null)
            {
                flameLight.range = range;
                flameLight.intensity = Mathf.Max(1.2f, flameLight.intensity);
            }
        }

        /// <summary>
        /// A single-entry cache keyed by the instance ID of the last player queried; asking about a
        /// different player overwrites it.
        /// </summary>
        private static int s_cachedWispPlayerId;
        private static bool s_cachedWispActive;
        private static float s_cachedWispExpiry;

        /// <summary>
        /// Reports whether the player has a Demister in effect, either as the active status effect
        /// or, failing that, as the item in the utility slot, matched by drop-prefab name or by a
        /// shared name containing "demister" in any case. A result is reused for 0.35 seconds of
        /// game time for the same player, which keeps the per-hit checks from repeating the lookup.
        /// </summary>
        public static bool IsWispActiveOnPlayer(Player player)
        {
            if (!player) return false;
            int playerId = player.GetInstanceID();
            float now = Time.time;
            if (playerId == s_cachedWispPlayerId && now < s_cachedWispExpiry)
                return s_cachedWispActive;

            bool active = false;
            SEMan semanSelf = player.GetSEMan();
            if (semanSelf != null && semanSelf.HaveStatusEffect(s_demisterHash))
            {
                active = true;
            }
            else if (s_utilityItemField != null)
            {
                ItemDrop.ItemData utilityItem = s_utilityItemField.GetValue(player) as ItemDrop.ItemData;
                if (utilityItem != null && utilityItem.m_shared != null &&
                    ((utilityItem.m_dropPrefab != null && utilityItem.m_dropPrefab.name == "Demister") ||
                     utilityItem.m_shared.m_name.IndexOf("demister", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    active = true;
                }
            }

            s_cachedWispPlayerId = playerId;
            s_cachedWispActive = active;
            s_cachedWispExpiry = now + 0.35f;
            return active;
        }

        /// <summary>
        /// A player counts as protected only by their own Demister. Any other character counts only
        /// through the local player: it must be within max(20, protection) of them, so in the early
        /// tier (protection 16) the radius is 20, and after Moder it is 36. The comparison uses
        /// squared distances to avoid a square root.
        /// </summary>
        public static bool IsProtectedByWisp(Character c)
        {
            if (!c) return false;
            if (c is Player p)
            {
                return IsWispActiveOnPlayer(p);
            }

            Player attachedOwner = Player.m_localPlayer;
            if (!attachedOwner || !IsWispActiveOnPlayer(attachedOwner)) return false;

            var (_, protect) = GetBiomeWispStats();
            float maxRange = Mathf.Max(20f, protect);
            return Vector3.SqrMagnitude(c.transform.position - attachedOwner.transform.position) <= maxRange * maxRange;
        }

        /// <summary>
        /// Scales the hit's damage fields in place and always returns 1, so callers must rely on
        /// the changes made to hit and not on the return value.
        /// </summary>
        public static float GetWispDamageMitigation(Player player, HitData hit)
        {
            if (hit == null || !IsWispActiveOnPlayer(player)) return 1f;

            // This cut applies during any cataclysm event even when ProgressiveWisp is off; the
            // biome reductions below need the switch on.
            if (!string.IsNullOrEmpty(CataclysmIntegration.ActiveEvent))
            {
                hit.m_damage.m_fire *= 0.5f;
                hit.m_damage.m_frost *= 0.5f;
                hit.m_damage.m_lightning *= 0.5f;
                hit.m_damage.m_poison *= 0.5f;
                hit.m_damage.m_spirit *= 0.5f;
                hit.m_damage.m_blunt *= 0.75f;
                hit.m_damage.m_slash *= 0.75f;
                hit.m_damage.m_pierce *= 0.75f;
            }

            if (!EnableProgressiveWisp.Value) return 1f;

            // The biome cuts stack on top of the event cut: 100 frost in the Mountains during an
            // event becomes 50, then 30.
            Heightmap.Biome biome = SupremeTierEngine.GetBiomeAt(player.transform.position);
            if (biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.DeepNorth)
            {
                if (hit.m_damage.m_frost > 0f)
                {
                    hit.m_damage.m_frost *= 0.6f;
                }
            }
            if (biome == Heightmap.Biome.AshLands && hit.m_damage.m_fire > 0f)
            {
                hit.m_damage.m_fire *= 0.75f;
            }
            if (biome == Heightmap.Biome.Plains && hit.m_damage.m_pierce > 0f)
            {
                hit.m_damage.m_pierce *= 0.85f;
            }
            return 1f;
        }

        /// <summary>
        /// The companion counterpart of GetWispDamageMitigation: the companion must pass
        /// IsProtectedByWisp, physical damage drops to 0.8 instead of 0.75 during events, and there
        /// is no Plains pierce cut. Unlike the player version, it does not check the
        /// ProgressiveWisp switch.
        /// </summary>
        internal static void ApplyCompanionWispMitigation(Character companion, HitData hit)
        {
            if (!companion || hit == null || !IsProtectedByWisp(companion)) return;

            if (!string.IsNullOrEmpty(CataclysmIntegration.ActiveEvent))
            {
                hit.m_damage.m_fire *= 0.5f;
                hit.m_damage.m_frost *= 0.5f;
                hit.m_damage.m_lightning *= 0.5f;
                hit.m_damage.m_poison *= 0.5f;
                hit.m_damage.m_spirit *= 0.5f;
                hit.m_damage.m_blunt *= 0.8f;
                hit.m_damage.m_slash *= 0.8f;
                hit.m_damage.m_pierce *= 0.8f;
            }

            Heightmap.Biome biome = SupremeTierEngine.GetBiomeAt(companion.transform.position);
            if (biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.DeepNorth)
            {
                if (hit.m_damage.m_frost > 0f)
                {
                    hit.m_damage.m_frost *= 0.6f;
                }
            }
            if (biome == Heightmap.Biome.AshLands && hit.m_damage.m_fire > 0f)
            {
                hit.m_damage.m_fire *= 0.75f;
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateKnownRecipesList")]
        internal static class PlayerUpdateKnownRecipesListPatch
        {
            /// <summary>
            /// After the game rebuilds its known lists, adds the Demister's display-name token to
            /// the known recipes and marks the four ingredient tokens as known materials, so the
            /// early recipe can appear without the player having picked those items up.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance == null) return;
                try
                {
                    Traverse playerTraverse = Traverse.Create(__instance);
                    var knownRecipesField = playerTraverse.Field<HashSet<string>>("m_knownRecipes");
                    var knownMaterialsField = playerTraverse.Field<HashSet<string>>("m_knownMaterial");

                    HashSet<string> recipes = knownRecipesField.Value;
                    HashSet<string> materials = knownMaterialsField.Value;

                    // Tries the Jotunn prefab registry first and falls back to ObjectDB; if
                    // neither has the prefab, the name is null and no recipe is added.
                    GameObject demisterPrefab = Jotunn.Managers.PrefabManager.Instance?.GetPrefab("Demister")
                                                 ?? ObjectDB.instance?.GetItemPrefab("Demister");
                    string wispName = demisterPrefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;

                    if (recipes != null && !string.IsNullOrEmpty(wispName)
                        && !recipes.Contains(wispName)) recipes.Add(wispName);

                    if (materials != null)
                    {
                        string[] mats = new[] { "$item_wood", "$item_resin", "$item_dandelion", "$item_trophy_boar" };
                        foreach (string m in mats)
                        {
                            if (!materials.Contains(m)) materials.Add(m);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning("Error en PlayerUpdateKnownRecipesListPatch: " + ex.Message);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "GetAvailableRecipes")]
        internal static class PlayerGetAvailableRecipesPatch
        {
            /// <summary>
            /// Runs before the available-recipe list is built and adds the Demister name again in
            /// case the known set was rebuilt since the last update. Any exception is swallowed so
            /// the crafting menu still opens.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                if (__instance == null) return;
                try
                {
                    Traverse playerTraverse = Traverse.Create(__instance);
                    var knownRecipesField = playerTraverse.Field<HashSet<string>>("m_knownRecipes");
                    HashSet<string> recipes = knownRecipesField.Value;
                    if (recipes != null)
                    {
                        GameObject demisterPrefab = Jotunn.Managers.PrefabManager.Instance?.GetPrefab("Demister")
                                                     ?? ObjectDB.instance?.GetItemPrefab("Demister");
                        string wispName = demisterPrefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
                        if (!string.IsNullOrEmpty(wispName) && !recipes.Contains(wispName)) recipes.Add(wispName);
                    }
                }
                catch { }
            }
        }

        [HarmonyPatch(typeof(Player), "CheckRun")]
        internal static class PlayerCheckRunTranspilerPatch
        {
            /// <summary>
            /// Removes the first ClearActionQueue call from CheckRun by turning it and the
            /// instruction just before it into no-ops, so starting to run no longer cancels queued
            /// equip actions. The switch is read once when the patch is applied, so turning it off
            /// later has no effect until a restart.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                if (CompactQolEngine.EnableEquipWhileRunning != null && !CompactQolEngine.EnableEquipWhileRunning.Value)
                    return instructions;

                List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
                for (int i = 1; i < codes.Count; i++)
                {
                    if (codes[i].opcode == System.Reflection.Emit.OpCodes.Callvirt && 
                        codes[i].operand != null && codes[i].operand.ToString().Contains("ClearActionQueue"))
                    {
                        // The preceding instruction is assumed to push the call's only argument;
                        // turning both into no-ops keeps the evaluation stack balanced.
                        codes[i - 1].opcode = System.Reflection.Emit.OpCodes.Nop;
                        codes[i].opcode = System.Reflection.Emit.OpCodes.Nop;
                        break;
                    }
                }
                return codes;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "UpdateEquipment")]
        internal static class HumanoidUpdateEquipmentPatch
        {
            /// <summary>
            /// Returning false skips the original UpdateEquipment for the local player while
            /// swimming, so that method's per-frame equipment handling does not run in water. Other
            /// characters and players on dry land are unaffected.
            /// </summary>
            private static bool Prefix(Humanoid __instance)
            {
                if (CompactQolEngine.EnableWieldWhileSwimming.Value && __instance is Player player && player == Player.m_localPlayer)
                {
                    if (player.IsSwimming()) return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        internal static class HumanoidEquipItemPatch
        {
            private static void Prefix(Humanoid __instance, ref bool __state)
            {
                if (CompactQolEngine.EnableWieldWhileSwimming.Value && __instance is Player player && player == Player.m_localPlayer)
                {
                    if (player.IsSwimming()) __state = true;
                }
            }
        }

        [HarmonyPatch(typeof(CookingStation), "CookItem")]
        internal static class CookingStationCookPatch
        {
            /// <summary>
            /// Counts a dish only when the cooking station reports a successful cook and the user
            /// is a player.
            /// </summary>
            private static void Postfix(CookingStation __instance, Humanoid user, bool __result)
            {
                if (__result && user is Player player)
                {
                    CompactQolEngine.OnDishCooked(player);
                }
            }
        }
        
        [HarmonyPatch(typeof(Player), "UpdateFood")]
        internal static class PlayerUpdateFoodPatch
        {
            /// <summary>
            /// Food timers run on the time step passed in, so dividing dt by the multiplier
            /// stretches their duration: with a multiplier of 1.5, a 0.3-second step drains only
            /// 0.2.
            /// </summary>
            private static void Prefix(Player __instance, ref float dt)
            {
                if (!CompactQolEngine.EnableCulinaryProgression.Value || __instance == null || __instance != Player.m_localPlayer) return;
                float mult = CompactQolEngine.GetCombinedFoodDurationMultiplier(__instance);
                // The tolerance skips the division when there is no real bonus, and a combined
                // value at or below it leaves dt unchanged.
                if (mult > 1.001f)
                {
                    dt = dt / mult;
                }
            }
        }

        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        internal static class CharacterDropGeneratePatch
        {
            private static void Postfix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
            {
                if (__instance == null || __result == null || __result.Count == 0) return;
                Character origin = __instance.GetComponent<Character>();
                if (origin == null) return;

                // Loot capping skips bosses. Large creatures (height 2 or more, or radius 1.3 or
                // more) use the creature cap, which defaults to 8 when unset; everything else uses
                // the fauna cap, which defaults to 4.
                if (TameMateConfig.LootBalanceEnabled != null && TameMateConfig.LootBalanceEnabled.Value && !origin.IsBoss())
                {
                    int maxFull = origin.GetHeight() >= 2.0f || origin.GetRadius() >= 1.3f
                                ? (TameMateConfig.MaxCreatureDrop?.Value ?? 8)
                                : (TameMateConfig.MaxFaunaDrop?.Value ?? 4);

                    for (int i = 0; i < __result.Count; i++)
                    {
                        var kvp = __result[i];
                        GameObject item = kvp.Key;
                        int count = kvp.Value;
                        if (item == null) continue;

                        // Any entry whose name contains "trophy" is capped at one, while other
                        // stacks are clipped to the size cap; for example, a small animal rolling
                        // 6 of an item keeps 4.
                        string nm = item.name.ToLowerInvariant();
                        if (nm.Contains("trophy"))
                        {
                            if (count > 1) __result[i] = new KeyValuePair<GameObject, int>(item, 1);
                        }
                        else
                        {
                            if (count > maxFull) __result[i] = new KeyValuePair<GameObject, int>(item, maxFull);
                        }
                    }
                }

                // The trophy is taken from the creature's drop table, not from the rolled result,
                // so creatures with no trophy in their table are left alone.
                if (!CompactQolEngine.EnableGuaranteedTrophies.Value || origin.IsBoss()) return;
                GameObject trophyPrefab = null;
                if (__instance.m_drops != null)
                {
                    foreach (var d in __instance.m_drops)
                    {
                        if (d.m_prefab != null && d.m_prefab.name.IndexOf("trophy", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            trophyPrefab = d.m_prefab;
                            break;
                        }
                    }
                }

                if (trophyPrefab == null) return;

                bool alreadyHasTrophy = false;
                for (int i = 0; i < __result.Count; i++)
                {
                    // Any trophy-named entry counts, not only the one from the drop table, and a
                    // zero count is raised to one.
                    if (__result[i].Key == trophyPrefab || (__result[i].Key != null && __result[i].Key.name.IndexOf("trophy", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        alreadyHasTrophy = true;
                        if (__result[i].Value < 1)
                        {
                            __result[i] = new KeyValuePair<GameObject, int>(__result[i].Key, 1);
                        }
                        break;
                    }
                }

                if (!alreadyHasTrophy)
                {
                    // A level above 1 means the creature has at least one star, so starred
                    // creatures always get a trophy; unstarred ones get one on a 35% roll.
                    if (origin.GetLevel() > 1 || UnityEngine.Random.value <= 0.35f)
                    {
                        __result.Add(new KeyValuePair<GameObject, int>(trophyPrefab, 1));
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Demister), "OnEnable")]
        internal static class DemisterOnEnablePatch
        {
            private static void Postfix(Demister __instance)
            {
                // Re-tunes each Demister as it becomes active, picking up the boss tier reached at
                // that moment.
                CompactQolEngine.TuneDemister(__instance);
            }
        }
    }
}

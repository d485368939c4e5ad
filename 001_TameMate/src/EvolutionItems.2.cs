/*
 * Adds the companion evolution items as cloned base-game prefabs, drops their raw essences from
 * slain wild creatures, and spends them on tamed companions. Init subscribes RegisterItems to
 * Jotunn's vanilla-prefabs-ready event, and registration defines the items and their recipes.
 * TryDropEssence spawns loot from a kill according to the victim's tier. TryEvolveWithInventory or
 * TryEvolveWithItem then uses one item on a tamed target, either applying a timed buff or calling
 * ApplyEvolution to change its tier. GetEvolutionHoverPrompt builds the interaction hint from
 * inventory flags that are cached for 0.4 seconds and shared across all targets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace TameMate
{
    /// <summary>
    /// Evolution Items System.
    /// Handles crafting, registration and consumption logic of evolution items, essences and tier elixirs.
    ///
    /// Consumables:
    /// - Alpha Blood (50% Alpha drop)
    /// - Apex Essence (65% Apex drop)
    /// - Cataclysmic Core (100% Cataclysmic drop)
    ///
    /// Elixirs:
    /// - TM_Elixir_Alpha (2x Alpha Blood, Workbench)
    /// - TM_Elixir_Apex (2x Apex Essence + 2x Alpha Blood, Cauldron)
    /// - TM_Elixir_Elemental (1x Cataclysmic Core + TM_Elixir_Apex, Cauldron)
    /// </summary>
    internal static class EvolutionItems
    {
        // Essences
        internal const string AlphaBloodPrefab       = "TM_AlphaBlood";
        /// <summary>
        /// These prefab names are item ids. Recipes, drop spawns, inventory removal and the item
        /// checks in this file all look items up by these exact strings.
        /// </summary>
        internal const string ApexEssencePrefab      = "TM_ApexEssence";
        internal const string CataclysmicCorePrefab  = "TM_CataclysmicCore";

        // Elixirs
        internal const string AlphaElixirPrefab      = "TM_Elixir_Alpha";
        internal const string ApexElixirPrefab       = "TM_Elixir_Apex";
        /// <summary>
        /// The elemental elixir's recipe takes an Apex elixir as an ingredient, so making it first
        /// requires a crafted Apex elixir.
        /// </summary>
        internal const string ElementalElixirPrefab  = "TM_Elixir_Elemental";

        // V12.5 Undead and Tome
        internal const string UndeadMarrowPrefab     = "TM_UndeadMarrow";
        internal const string UndeadEctoplasmPrefab  = "TM_UndeadEctoplasm";
        /// <summary>
        /// Crafted from two marrow and two ectoplasm, so it depends on both undead drops.
        /// </summary>
        internal const string UndeadElixirPrefab     = "TM_Elixir_Undead";
        internal const string GuidebookPrefab        = "TM_TomeOfBeasts";

        /// <summary>
        /// Set by Init so that RegisterItems is subscribed to the prefab event only once, however
        /// many times Init is called.
        /// </summary>
        private static bool registered;
        /// <summary>
        /// Guards RegisterItems itself, because the subscribed event can fire more than once. It is
        /// set before the try block, so registration that fails partway is not retried.
        /// </summary>
        private static bool itemsRegistered;

        /// <summary>
        /// Game time of the last inventory scan in GetEvolutionHoverPrompt. Resetting it to 0
        /// forces the next call to rescan.
        /// </summary>
        private static float s_lastInvCheckTime = 0f;
        /// <summary>
        /// The cached has-item flags below describe the local inventory, not any one target. They
        /// are rewritten together on each scan and read by every hover call inside the 0.4 second
        /// window.
        /// </summary>
        private static bool  s_hasMarrow = false;
        private static bool  s_hasEctoplasm = false;
        private static bool  s_hasUndeadElixir = false;
        private static bool  s_hasAlphaElixir = false;
        private static bool  s_hasApexElixir = false;
        private static bool  s_hasElementalElixir = false;

        /// <summary>
        /// Must run before the prefab event fires, otherwise RegisterItems is never subscribed and
        /// none of these items exist.
        /// </summary>
        internal static void Init()
        {
            if (registered) return;
            registered = true;
            // Registration waits for this event because each CustomItem clones a base-game prefab
            // by name, and those prefabs can only be found once they are loaded.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterItems;
        }

        /// <summary>Registers the evolution items using Jotunn's Custom Item API.</summary>
        private static void RegisterItems()
        {
            if (itemsRegistered) return;
            itemsRegistered = true;
            // Each AddItem runs in order, so an exception skips every item after the one that
            // failed. The catch block only logs a warning.
            try
            {
                // 1. Alpha Blood (Reuses Bloodbag prefab)
                ItemConfig alphaCfg = new ItemConfig
                {
                    Name = "Sangre Alpha",
                    Description = "Esencia vital concentrada de bestias Alpha.\nSe usa en el caldero o mesa para forjar Elixires de Ascensión de compañeros.",
                    CraftingStation = null
                };
                // Jotunn's CustomItem clones the named base prefab ("Bloodbag") under the new id
                // and applies the config. A null station and no requirements leave this essence
                // uncraftable; this file supplies it only through TryDropEssence.
                ItemManager.Instance.AddItem(new CustomItem(AlphaBloodPrefab, "Bloodbag", alphaCfg));

                // 2. Apex Essence (Reuses Ruby prefab / colorful gem)
                ItemConfig apexEssenceCfg = new ItemConfig
                {
                    Name = "Esencia Apex",
                    Description = "Poder colosal condensado de bestias Apex (Trolls, Lox y gigantes).\nRequerida para forjar Elixires de Ascensión pesados.",
                    CraftingStation = null
                };
                // Cloned from the "Ruby" prefab. This essence has no recipe and is dropped from
                // Apex-or-higher kills.
                ItemManager.Instance.AddItem(new CustomItem(ApexEssencePrefab, "Ruby", apexEssenceCfg));

                // 3. Cataclysmic Core (Reuses FreezeGland prefab)
                ItemConfig coreCfg = new ItemConfig
                {
                    Name = "Núcleo Cataclísmico",
                    Description = "Fragmento de energía pura obtenido de bestias supervivientes a cataclismos.\nImbuye a tus compañeros con mutaciones elementales.",
                    CraftingStation = null
                };
                // Cloned from "FreezeGland". The elemental elixir recipe also asks for two plain
                // FreezeGland, which are a separate item from this core.
                ItemManager.Instance.AddItem(new CustomItem(CataclysmicCorePrefab, "FreezeGland", coreCfg));

                // 3.5. Guidebook: "Tome of Beasts / Libro de la Domesticación"
                ItemConfig guideCfg = new ItemConfig
                {
                    Name = "Códice de TameMate · TameMate Codex",
                    Description = "Antiguo compendio de sabiduría vikinga y domesticación de bestias.\nHaz clic derecho en el inventario para abrir la Guía Interactiva en Español o English.\n\nAncient compendium of Viking beast taming and riding lore.\nRight-click in inventory to open the Interactive Guide in English or Spanish.",
                    CraftingStation = CraftingStations.Workbench,
                    MinStationLevel = 1,
                    RequireOnlyOneIngredient = false,
                    Requirements = new RequirementConfig[]
                    {
                        new RequirementConfig { Item = "Wood", Amount = 1 },
                        new RequirementConfig { Item = "Stone", Amount = 1 }
                    }
                };
                // The codex is cloned from "Amber" and costs one Wood and one Stone at a level-1
                // workbench. What right-clicking it does is handled outside this method.
                ItemManager.Instance.AddItem(new CustomItem(GuidebookPrefab, "Amber", guideCfg));

                // 4. Elixir of Ascension (Alpha) - Crafted on Workbench
                ItemConfig elixirAlphaCfg = new ItemConfig
                {
                    Name = "Elixir de Ascensión Alpha",
                    Description = "Alimenta a un compañero con este elixir para ascenderlo a Tier Alpha:\n• +20% de Daño\n• +25% de Salud\n• Desbloquea estadísticas avanzadas.",
                    CraftingStation = CraftingStations.Workbench,
                    MinStationLevel = 1,
                    RequireOnlyOneIngredient = false,
                    Requirements = new RequirementConfig[]
                    {
                        new RequirementConfig { Item = AlphaBloodPrefab, Amount = 2 },
                        new RequirementConfig { Item = "Raspberry", Amount = 4 },
                        new RequirementConfig { Item = "TrophyNeck", Amount = 1 }
                    }
                };
                // Because RequireOnlyOneIngredient is false, every listed ingredient is needed:
                // two Alpha Blood, four Raspberry and one TrophyNeck.
                ItemManager.Instance.AddItem(new CustomItem(AlphaElixirPrefab, "MeadHealthMinor", elixirAlphaCfg));

                // 5. Elixir of Ascension (Apex) - Crafted on Cauldron
                ItemConfig elixirApexCfg = new ItemConfig
                {
                    Name = "Elixir de Ascensión Apex",
                    Description = "Alimenta a un compañero para ascenderlo a Tier Apex:\n• +35% de Salud\n• +30% de Daño\n• Fuerza colosal y montura pesada mejorada.",
                    CraftingStation = CraftingStations.Cauldron,
                    MinStationLevel = 1,
                    RequireOnlyOneIngredient = false,
                    Requirements = new RequirementConfig[]
                    {
                        new RequirementConfig { Item = ApexEssencePrefab, Amount = 2 },
                        new RequirementConfig { Item = AlphaBloodPrefab, Amount = 2 },
                        new RequirementConfig { Item = "Blueberries", Amount = 4 },
                        new RequirementConfig { Item = "TrophyGreydwarf", Amount = 1 }
                    }
                };
                // A Cauldron recipe that uses both Apex Essence and Alpha Blood, so it needs drops
                // from two tiers.
                ItemManager.Instance.AddItem(new CustomItem(ApexElixirPrefab, "MeadStaminaMinor", elixirApexCfg));

                // 6. Elixir of Ascension (Cataclysmic Elemental) - Crafted on Cauldron
                ItemConfig elixirElementalCfg = new ItemConfig
                {
                    Name = "Elixir Cataclísmico Infundido",
                    Description = "Alimenta a un compañero para otorgarle mutación Elemental permanente:\n• +25% de Daño Elemental puro (fuego, escarcha o rayo según la estación)\n• Inmunidad al clima extremo.",
                    CraftingStation = CraftingStations.Cauldron,
                    MinStationLevel = 1,
                    RequireOnlyOneIngredient = false,
                    Requirements = new RequirementConfig[]
                    {
                        new RequirementConfig { Item = CataclysmicCorePrefab, Amount = 1 },
                        new RequirementConfig { Item = ApexElixirPrefab, Amount = 1 },
                        new RequirementConfig { Item = "FreezeGland", Amount = 2 },
                        new RequirementConfig { Item = "TrophyWolf", Amount = 1 }
                    }
                };
                // Consumes one Apex elixir plus a Cataclysmic Core. The Apex elixir must therefore
                // be registered before this item so its id can be used as a recipe ingredient.
                ItemManager.Instance.AddItem(new CustomItem(ElementalElixirPrefab, "MeadTasty", elixirElementalCfg));

                // V12.5 Undead and Tome
                ItemConfig undMarrowCfg = new ItemConfig
                {
                    Name = "Tuétano de Ultratumba",
                    Description = "Tuétano fosilizado de bestias reanimadas.\nAlimenta a un compañero con él para otorgarle [Furia Necrótica] durante 10 minutos (+25% Daño y Toque de Veneno).",
                    CraftingStation = null
                };
                // Marrow and ectoplasm have no recipe. Only undead kills in TryDropEssence produce
                // them.
                ItemManager.Instance.AddItem(new CustomItem(UndeadMarrowPrefab, "BoneFragments", undMarrowCfg));

                ItemConfig undEctoCfg = new ItemConfig
                {
                    Name = "Ectoplasma Macabro",
                    Description = "Residuo espectral condensado de criaturas de ultratumba.\nAlimenta a un compañero con él para otorgarle [Velo Espectral] durante 10 minutos (35% Evasión de Daño y Resistencia Física).",
                    CraftingStation = null
                };
                // Cloned from "Guck"; like the marrow, it can be fed directly for a timed buff.
                ItemManager.Instance.AddItem(new CustomItem(UndeadEctoplasmPrefab, "Guck", undEctoCfg));

                ItemConfig undElixirCfg = new ItemConfig
                {
                    Name = "Elixir de Nigromancia de Ultratumba",
                    Description = "Alquimia prohibida de resurrección:\n• Alimenta a un compañero de Tier Alpha o superior para ascenderlo a [estado No-muerto] (Robo de vida, resistencia al veneno y frío, resistencia espectral).\n• Si un compañero muere en combate mientras lo llevas en el inventario, resucitará de inmediato como No-Muerto.",
                    CraftingStation = CraftingStations.Cauldron,
                    MinStationLevel = 1,
                    RequireOnlyOneIngredient = false,
                    Requirements = new RequirementConfig[]
                    {
                        new RequirementConfig { Item = UndeadMarrowPrefab, Amount = 2 },
                        new RequirementConfig { Item = UndeadEctoplasmPrefab, Amount = 2 },
                        new RequirementConfig { Item = "BoneFragments", Amount = 4 },
                        new RequirementConfig { Item = "TrophySkeleton", Amount = 1 }
                    }
                };
                // Uses the two undead drops above as ingredients, which ties this elixir to undead
                // loot.
                ItemManager.Instance.AddItem(new CustomItem(UndeadElixirPrefab, "MeadPoisonResist", undElixirCfg));

                // Reached only if every AddItem above completed without throwing.
                Plugin.Log.LogInfo("TameMate: 9 objetos, esencias y elixires registrados con éxito.");
            }
            catch (Exception e)
            {
                // Only the exception message is logged; items added before the failure stay
                // registered.
                Plugin.Log.LogWarning($"Error registrando objetos de evolución de TameMate: {e.Message}");
            }
        }

        /// <summary>Randomly spawns essences when a wild creature dies.</summary>
        internal static void TryDropEssence(Character victim)
        {
            // Players and tamed companions never drop essences, and a destroyed or null victim is
            // ignored through Unity's bool conversion.
            if (!victim || victim.IsPlayer() || victim.IsTamed()) return;

            // Everything spawns half a unit above the corpse. Only the first matching branch below
            // runs, so a kill gives at most one kind of loot.
            CreatureTier tier = SupremeTierEngine.GetTier(victim);
            Vector3 pos = victim.transform.position + Vector3.up * 0.5f;

            // Undead is checked before any tier branch, so an undead victim yields undead loot
            // whatever its other tier.
            if (UndeadSystem.IsUndead(victim) || tier == CreatureTier.Undead)
            {
                // Unity's integer Random.Range excludes its maximum, so each roll gives 1 or 2;
                // one undead kill drops 2 to 4 items in total.
                SpawnItem(UndeadMarrowPrefab,    pos, UnityEngine.Random.Range(1, 3));
                SpawnItem(UndeadEctoplasmPrefab, pos, UnityEngine.Random.Range(1, 3));
            }
            else if (tier == CreatureTier.Cataclysmic)
            {
                // A Cataclysmic kill drops its core every time, with no roll.
                SpawnItem(CataclysmicCorePrefab, pos, 1);
            }
            else if (tier >= CreatureTier.Apex && UnityEngine.Random.value <= 0.65f)
            {
                // If the 65% roll fails, the chain goes on to the Alpha test. Such a creature can
                // still drop Alpha Blood on a fresh 50% roll when its tier also compares at or
                // above Alpha.
                SpawnItem(ApexEssencePrefab, pos, 1);
            }
            else if (tier >= CreatureTier.Alpha && UnityEngine.Random.value <= 0.50f)
            {
                // Each roll draws a new Random.value. A value of 0.30 passes this 50% check, while
                // 0.70 drops nothing.
                SpawnItem(AlphaBloodPrefab, pos, 1);
            }
        }

        private static void SpawnItem(string prefabName, Vector3 pos, int amount)
        {
            // Looks first in Jotunn's registry, where the custom clones live, then falls back to
            // the scene registry for base-game names.
            GameObject prefab = PrefabManager.Instance?.GetPrefab(prefabName) ?? ZNetScene.instance?.GetPrefab(prefabName);
            // An unknown name spawns nothing and gives no warning.
            if (!prefab) return;

            // A plain local Instantiate with identity rotation at the given position.
            GameObject droppedObj = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            ItemDrop drop = droppedObj.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData != null)
            {
                // Sets the stack directly, so amount 2 becomes one pickup holding two items
                // instead of two separate drops.
                drop.m_itemData.m_stack = amount;
            }
        }

        /// <summary>Checks player's inventory for evolution items and pivotes the tamed companion to the next Tier.</summary>
        internal static bool TryEvolveWithInventory(Player player, Character target)
        {
            // Only tamed targets can take items. A false return tells the caller that nothing was
            // used.
            if (!player || !target || !target.IsTamed()) return false;
            Inventory inv = player.GetInventory();
            if (inv == null) return false;
            // The tier is read once. The checks below run in a fixed priority and the first match
            // consumes exactly one item, so a player carrying several items spends only the
            // top-priority one.
            CreatureTier t = SupremeTierEngine.GetTier(target);

            // Undead conversion comes first and needs Alpha or higher and not already Undead.
            // SpecialTiers.CanBecomeUndead receives whether the elixir is in the inventory and
            // makes the final decision.
            if (t >= CreatureTier.Alpha && t != CreatureTier.Undead && TameMate.SoldaVia.SpecialTiers.CanBecomeUndead(inv.HaveItem(UndeadElixirPrefab), target))
            {
                // The item is removed by its id, which takes one unit from any stack that holds
                // it.
                inv.RemoveItem(UndeadElixirPrefab, 1);
                SkillsEngine.RaiseNecroticLore(player, 3f);
                ApplyEvolution(target, CreatureTier.Undead, "No-muerto (conserva el tier; bonificaciones domésticas reducidas)");
                return true;
            }

            // Marrow is used on any tamed target whatever its tier, so carrying marrow takes
            // priority over every elixir below the undead one.
            if (inv.HaveItem(UndeadMarrowPrefab))
            {
                inv.RemoveItem(UndeadMarrowPrefab, 1);
                // 600 seconds is the base duration passed to the skill system, which may change
                // it. For 600 s the message shows 600/60 = 10 minutes.
                float dur = SkillsEngine.GetUndeadBuffDuration(player, 600f);
                CompanionState.ApplyNecroFury(target, dur);
                WhistleAudio.Emit(WhistleKind.Regroup);
                SkillsEngine.RaiseNecroticLore(player, 1.5f);
                
                // Mathf.RoundToInt rounds to the nearest whole minute for display only; the buff
                // itself runs for the exact dur value.
                int durMin = Mathf.RoundToInt(dur / 60f);
                player.Message(MessageHud.MessageType.Center, $"¡{target.GetHoverName()} consumió Tuétano de Ultratumba!\n[Furia Necrótica activa por {durMin} minutos (+25% Daño y Toque Venenoso)]");
                return true;
            }

            // Reached only when there is no usable undead elixir and no marrow. It mirrors the
            // marrow branch but applies Spectral Veil.
            if (inv.HaveItem(UndeadEctoplasmPrefab))
            {
                inv.RemoveItem(UndeadEctoplasmPrefab, 1);
                float dur = SkillsEngine.GetUndeadBuffDuration(player, 600f);
                CompanionState.ApplySpectralVeil(target, dur);
                WhistleAudio.Emit(WhistleKind.Regroup);
                SkillsEngine.RaiseNecroticLore(player, 1.5f);
                
                int durMin = Mathf.RoundToInt(dur / 60f);
                player.Message(MessageHud.MessageType.Center, $"¡{target.GetHoverName()} absorbió Ectoplasma Macabro!\n[Velo Espectral activo por {durMin} minutos (+35% Evasión de Daño)]");
                return true;
            }

            // The elemental elixir needs a tier from Apex up to, but not including, Cataclysmic.
            if (t >= CreatureTier.Apex && t < CreatureTier.Cataclysmic && inv.HaveItem(ElementalElixirPrefab))
            {
                inv.RemoveItem(ElementalElixirPrefab, 1);
                ApplyEvolution(target, CreatureTier.Cataclysmic, "Tier Cataclísmico Elemental (+25% Daño Elemental)");
                return true;
            }

            // The Apex elixir here needs exactly Alpha. A Common target with only an Apex elixir
            // falls through and can return false.
            if (t == CreatureTier.Alpha && inv.HaveItem(ApexElixirPrefab))
            {
                inv.RemoveItem(ApexElixirPrefab, 1);
                ApplyEvolution(target, CreatureTier.Apex, "Tier Apex (+35% Salud, +30% Daño)");
                return true;
            }

            // Common -> Alpha
            if (t < CreatureTier.Alpha && inv.HaveItem(AlphaElixirPrefab))
            {
                inv.RemoveItem(AlphaElixirPrefab, 1);
                ApplyEvolution(target, CreatureTier.Alpha, "Tier Alpha (+25% Salud, +20% Daño)");
                return true;
            }

            // None of the items in the inventory fits the target's tier.
            return false;
        }

        /// <summary>Checks a specific held item against a target and evolves it if appropriate.</summary>
        internal static bool TryEvolveWithItem(Player player, Character target, ItemDrop.ItemData item)
        {
            // Delegated first to SpecialTiers. If it reports handling, nothing below runs,
            // including the null checks.
            if (TameMate.SoldaVia.SpecialTiers.TryUndeadElixir(player, target, item)) return true;
            if (!player || !target || !target.IsTamed() || item == null) return false;
            // Items are recognised by drop-prefab id or by the exact Spanish display name. Empty
            // fallbacks make both tests fail for unknown items, not throw.
            string prefab = item.m_dropPrefab ? item.m_dropPrefab.name : "";
            string name = item.m_shared?.m_name ?? "";

            // From here each recognised item returns true even when the tier is wrong: a message
            // is shown and nothing is consumed, so the caller treats the use as handled.
            CreatureTier t = SupremeTierEngine.GetTier(target);

            if (prefab == UndeadElixirPrefab || name == "Elixir de Nigromancia de Ultratumba")
            {
                // The same tier rule as the inventory path. For example, an Apex target that is
                // not undead passes and is converted.
                if (t >= CreatureTier.Alpha && t != CreatureTier.Undead)
                {
                    // Removes the specific held item instance, not any stack that matches the id.
                    player.GetInventory()?.RemoveItem(item, 1);
                    SkillsEngine.RaiseNecroticLore(player, 3f);
                    ApplyEvolution(target, CreatureTier.Undead, "No-muerto (conserva el tier; bonificaciones domésticas reducidas)");
                    return true;
                }
                else if (t == CreatureTier.Undead)
                {
                    player.Message(MessageHud.MessageType.Center, "Esta criatura ya es No-muerta.");
                    return true;
                }
                else
                {
                    player.Message(MessageHud.MessageType.Center, "Esta criatura necesita ser al menos Tier Alpha para canalizar la nigromancia.");
                    return true;
                }
            }

            // Unlike the elixirs, marrow has no tier check and is always consumed on a tamed
            // target.
            if (prefab == UndeadMarrowPrefab || name == "Tuétano de Ultratumba")
            {
                player.GetInventory()?.RemoveItem(item, 1);
                // 600 seconds is the base duration, adjusted by the player's skills; with no
                // change the message reads 10 minutes.
                float dur = SkillsEngine.GetUndeadBuffDuration(player, 600f);
                CompanionState.ApplyNecroFury(target, dur);
                WhistleAudio.Emit(WhistleKind.Regroup);
                SkillsEngine.RaiseNecroticLore(player, 1.5f);
                
                int durMin = Mathf.RoundToInt(dur / 60f);
                player.Message(MessageHud.MessageType.Center, $"¡{target.GetHoverName()} consumió Tuétano de Ultratumba!\n[Furia Necrótica activa por {durMin} minutos (+25% Daño y Toque Venenoso)]");
                return true;
            }

            // Same flow as marrow, but with Spectral Veil and its own message.
            if (prefab == UndeadEctoplasmPrefab || name == "Ectoplasma Macabro")
            {
                player.GetInventory()?.RemoveItem(item, 1);
                float dur = SkillsEngine.GetUndeadBuffDuration(player, 600f);
                CompanionState.ApplySpectralVeil(target, dur);
                WhistleAudio.Emit(WhistleKind.Regroup);
                SkillsEngine.RaiseNecroticLore(player, 1.5f);
                
                int durMin = Mathf.RoundToInt(dur / 60f);
                player.Message(MessageHud.MessageType.Center, $"¡{target.GetHoverName()} absorbió Ectoplasma Macabro!\n[Velo Espectral activo por {durMin} minutos (+35% Evasión de Daño)]");
                return true;
            }

            if (prefab == ElementalElixirPrefab || name == "Elixir Cataclísmico Infundido")
            {
                // Apex up to but not including Cataclysmic; an Apex target becomes Cataclysmic.
                if (t >= CreatureTier.Apex && t < CreatureTier.Cataclysmic)
                {
                    player.GetInventory()?.RemoveItem(item, 1);
                    ApplyEvolution(target, CreatureTier.Cataclysmic, "Tier Cataclísmico Elemental (+25% Daño Elemental)");
                    return true;
                }
                else if (t >= CreatureTier.Cataclysmic)
                {
                    player.Message(MessageHud.MessageType.Center, "Esta criatura ya posee mutación elemental.");
                    return true;
                }
                else
                {
                    player.Message(MessageHud.MessageType.Center, "Esta criatura necesita ser Tier Apex antes de usar este elixir.");
                    return true;
                }
            }

            if (prefab == ApexElixirPrefab || name == "Elixir de Ascensión Apex")
            {
                // Unlike the inventory path, this accepts any tier from Alpha up to but not
                // including Apex.
                if (t >= CreatureTier.Alpha && t < CreatureTier.Apex)
                {
                    player.GetInventory()?.RemoveItem(item, 1);
                    ApplyEvolution(target, CreatureTier.Apex, "Tier Apex (+35% Salud, +30% Daño)");
                    return true;
                }
                else if (t < CreatureTier.Alpha)
                {
                    player.Message(MessageHud.MessageType.Center, "Esta criatura necesita ascender a Tier Alpha primero.");
                    return true;
                }
                else
                {
                    player.Message(MessageHud.MessageType.Center, "Esta criatura ya es Tier Apex o superior.");
                    return true;
                }
            }

            if (prefab == AlphaElixirPrefab || name == "Elixir de Ascensión Alpha")
            {
                // Only tiers below Alpha can take this elixir; every other target gets a refusal
                // message.
                if (t < CreatureTier.Alpha)
                {
                    player.GetInventory()?.RemoveItem(item, 1);
                    ApplyEvolution(target, CreatureTier.Alpha, "Tier Alpha (+25% Salud, +20% Daño)");
                    return true;
                }
                else
                {
                    player.Message(MessageHud.MessageType.Center, "Esta criatura ya es Tier Alpha o superior.");
                    return true;
                }
            }

            // The held item is not an evolution item, so the caller can handle it another way.
            return false;
        }

        /// <summary>
        /// The steps run in order: store the tier, sync the undead flag, rescale, heal, then give
        /// feedback.
        /// </summary>
        private static void ApplyEvolution(Character target, CreatureTier newTier, string description)
        {
            // Promote the companion to the new tier
            TameMate.SoldaVia.SpecialTiers.EvolutionTier(target, (int)newTier);

            // Handle Undead status
            if (newTier == CreatureTier.Undead)
            {
                // Entering Undead sets the separate undead flag, which TryDropEssence and this
                // method both read.
                UndeadSystem.SetUndead(target, true);
            }
            else if (UndeadSystem.IsUndead(target))
            {
                // Keep undead status if already undead
                TameMate.SoldaVia.SpecialTiers.KeepUndead(target, false);
            }

            // Health and scale are recomputed for the new tier before healing, so the heal fills
            // the new maximum and not the old one.
            SupremeTierEngine.EnsureTierHealthAndScale(target, true);
            // Heals by the full max health, which leaves the companion at full health after it
            // ascends.
            target.Heal(target.GetMaxHealth(), true);

            // Play celebratory whistle and refresh visual auras
            WhistleAudio.Emit(WhistleKind.Regroup);
            // Ensure can return null, in which case the refresh is skipped.
            TierVisualAura.Ensure(target)?.RefreshVisuals();

            // Center message to player
            string badge = SupremeTierEngine.GetTierBadge(target);
            string msg = $"¡{target.GetHoverName()} ha ascendido a {badge}!\n{description}";
            // The message goes to the local player, not to the player argument of the caller.
            if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, msg);
            
            Plugin.Log.LogInfo($"Compañero {target.GetHoverName()} evolucionado a Tier {newTier}.");
        }

        /// <summary>
        /// Call this after the inventory changes so the next hover prompt rescans instead of using
        /// flags up to 0.4 s old.
        /// </summary>
        internal static void InvalidateHoverPromptCache()
        {
            s_lastInvCheckTime = 0f;
        }

        internal static string GetEvolutionHoverPrompt(Player player, Character target)
        {
            // An empty string means no prompt, so callers can append the result without checking
            // it.
            if (!player || !target || !target.IsTamed()) return "";
            Inventory inv = player.GetInventory();
            if (inv == null) return "";

            float now = Time.time;
            // Rescans at most once every 0.4 s. Calls within that window, even for a different
            // target, reuse the flags from the last scan.
            if (now >= s_lastInvCheckTime + 0.4f)
            {
                s_lastInvCheckTime = now;
                // All flags are cleared before the scan, so an item that has been used up no
                // longer shows.
                s_hasMarrow = false;
                s_hasEctoplasm = false;
                s_hasUndeadElixir = false;
                s_hasAlphaElixir = false;
                s_hasApexElixir = false;
                s_hasElementalElixir = false;

                List<ItemDrop.ItemData> items = inv.GetAllItems();
                if (items != null)
                {
                    int count = items.Count;
                    for (int i = 0; i < count; i++)
                    {
                        ItemDrop.ItemData item = items[i];
                        if (item == null) continue;

                        // Null fallbacks make the comparisons fail for unnamed items. The else-if
                        // chain sets one flag per item, and other items can still set the other
                        // flags.
                        string prefab = item.m_dropPrefab ? item.m_dropPrefab.name : null;
                        string name = item.m_shared != null ? item.m_shared.m_name : null;

                        if (prefab == UndeadMarrowPrefab || name == "Tuétano de Ultratumba")
                            s_hasMarrow = true;
                        else if (prefab == UndeadEctoplasmPrefab || name == "Ectoplasma Macabro")
                            s_hasEctoplasm = true;
                        else if (prefab == UndeadElixirPrefab || name == "Elixir de Nigromancia de Ultratumba")
                            s_hasUndeadElixir = true;
                        else if (prefab == AlphaElixirPrefab || name == "Elixir de Ascensión Alpha")
                            s_hasAlphaElixir = true;
                        else if (prefab == ApexElixirPrefab || name == "Elixir de Ascensión Apex")
                            s_hasApexElixir = true;
                        else if (prefab == ElementalElixirPrefab || name == "Elixir Cataclísmico Infundido")
                            s_hasElementalElixir = true;
                    }
                }
            }

            // The tier is read on every call; only the inventory scan is cached.
            CreatureTier t = SupremeTierEngine.GetTier(target);

            // The prompts follow the same priority as TryEvolveWithInventory: marrow, ectoplasm,
            // undead elixir, then the tier elixirs. Each one starts with a newline and uses Unity
            // rich-text color tags so it can be added to hover text.
            if (s_hasMarrow)
                return "\n<color=#FF7700>[E] Dar Tuétano de Ultratumba (Furia Necrótica 10m)</color>";
            if (s_hasEctoplasm)
                return "\n<color=#00FFAA>[E] Dar Ectoplasma Macabro (Velo Espectral 10m)</color>";
            if (t >= CreatureTier.Alpha && t != CreatureTier.Undead && TameMate.SoldaVia.SpecialTiers.CanBecomeUndead(s_hasUndeadElixir, target))
                return "\n<color=#55FF88>[E] Consumir Elixir de Nigromancia para añadir el estado No-muerto conservando el tier</color>";
            if (t < CreatureTier.Alpha && s_hasAlphaElixir)
                return "\n<color=#FFD700>[E] Consumir Elixir de Ascensión Alpha para evolucionar</color>";
            // This prompt appears for any tier below Apex that carries the Apex elixir, including
            // tiers below Alpha.
            if (t < CreatureTier.Apex && s_hasApexElixir)
                return "\n<color=#FF8800>[E] Consumir Elixir de Ascensión Apex para evolucionar</color>";
            if (t < CreatureTier.Cataclysmic && s_hasElementalElixir)
                return "\n<color=#FF3300>[E] Consumir Elixir Cataclísmico para mutar a Elemental</color>";

            // No relevant item was found, or none fits the target's tier.
            return "";
        }
    }
}

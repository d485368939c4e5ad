/*
 * Defines the evolution items of tamed companions and the rules that use them. Init hooks
 * RegisterItems to Jotunn's vanilla-prefab event, which clones vanilla prefabs into drop essences,
 * undead drops, a guidebook and elixirs with recipes; the recipes are chained so that higher
 * elixirs consume lower materials. TryDropEssence spawns drops from defeated wild creatures by
 * tier. TryEvolveWithItem matches a used item by prefab name or localized display name, consumes
 * it, and either raises the companion's tier through ApplyEvolution or applies a timed undead
 * buff. GetEvolutionHoverPrompt scans the player's inventory on a 0.4 second throttle and shows
 * one hint for the highest-priority usable item.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using TameMate.SoldaVia;
using UnityEngine;

namespace TameMate
{
    /// <summary>
    /// Registro de objetos y mecánicas de evolución dinámica de los compañeros.
    /// </summary>
    internal static class EvolutionItems
    {
        /// <summary>
        /// Prefab names of the registered items. TryEvolveWithItem and GetEvolutionHoverPrompt also
        /// compare them against inventory items' drop prefab names.
        /// </summary>
        internal const string AlphaBloodPrefab = "TM_AlphaBlood";
        internal const string ApexEssencePrefab = "TM_ApexEssence";
        internal const string CataclysmicCorePrefab = "TM_CataclysmicCore";
        internal const string AlphaElixirPrefab = "TM_Elixir_Alpha";
        internal const string ApexElixirPrefab = "TM_Elixir_Apex";
        internal const string ElementalElixirPrefab = "TM_Elixir_Elemental";
        internal const string UndeadMarrowPrefab = "TM_UndeadMarrow";
        internal const string UndeadEctoplasmPrefab = "TM_UndeadEctoplasm";
        internal const string UndeadElixirPrefab = "TM_Elixir_Undead";

        internal const string GuidebookPrefab = "TM_TomeOfBeasts";

        /// <summary>
        /// registered guards the event subscription and itemsRegistered guards item creation, so
        /// repeated Init calls or repeated event firings never add anything twice.
        /// </summary>
        private static bool registered;
        private static bool itemsRegistered;
        /// <summary>
        /// Time of the last inventory scan for the hover prompt, plus the per-item presence flags
        /// that scan produced. They depend only on the inventory, so one cache serves every target
        /// creature.
        /// </summary>
        private static float s_lastInvCheckTime;
        private static bool s_hasMarrow;
        private static bool s_hasEctoplasm;
        private static bool s_hasUndeadElixir;
        private static bool s_hasAlphaElixir;
        private static bool s_hasApexElixir;
        private static bool s_hasElementalElixir;

        internal static void Init()
        {
            if (registered) return;
            registered = true;
            // Items are created only once the vanilla prefabs they clone exist.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterItems;
        }

        private static void RegisterItems()
        {
            if (itemsRegistered) return;
            // Set before registration starts. An exception partway leaves the items added so far
            // in place, and registration is never retried.
            itemsRegistered = true;
            try
            {
                // Registrar Sangre Alpha
                var alphaConfig = new ItemConfig
                {
                    Name = "$tm071_text_788",
                    Description = "$tm071_text_548",
                    CraftingStation = null // no se fabrica, es un drop
                };
                // Each CustomItem clones the named vanilla prefab (here Bloodbag) under the new
                // prefab name and applies the config's name and description tokens; with no
                // crafting station, the item is obtained only as a drop.
                ItemManager.Instance.AddItem(new CustomItem(AlphaBloodPrefab, "Bloodbag", alphaConfig));

                // Registrar Esencia de la Cima
                var apexConfig = new ItemConfig
                {
                    Name = "$tm071_text_547",
                    Description = "$tm071_text_744",
                    CraftingStation = null
                };
                ItemManager.Instance.AddItem(new CustomItem(ApexEssencePrefab, "Ruby", apexConfig));

                // Registrar Núcleo Cataclísmico
                var coreConfig = new ItemConfig
                {
                    Name = "$tm071_text_715",
                    Description = "$tm071_text_573",
                    CraftingStation = null
                };
                ItemManager.Instance.AddItem(new CustomItem(CataclysmicCorePrefab, "FreezeGland", coreConfig));


                // Registrar Tomo de las Bestias
                var alphaElixirConfig = new ItemConfig
                {
                    Name = "$tm071_text_454",
                    Description = "$tm071_text_402",
                    CraftingStation = CraftingStations.Workbench,
                    MinStationLevel = 1,
                    RequireOnlyOneIngredient = false,
                    Requirements = new RequirementConfig[]
                    {
                        new RequirementConfig { Item = "Wood", Amount = 1 },
                        new RequirementConfig { Item = "Stone", Amount = 1 }
                    }
                };
                ItemManager.Instance.AddItem(new CustomItem(GuidebookPrefab, "Amber", alphaElixirConfig));

                // Alpha elixir: two Alpha Blood drops plus vanilla ingredients at a level 1
                // workbench.
                var alphaMixConfig = new ItemConfig
                {
                    Name = "$tm071_text_525",
                    Description = "$tm071_text_386",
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
                ItemManager.Instance.AddItem(new CustomItem(AlphaElixirPrefab, "MeadHealthMinor", alphaMixConfig));

                // The Apex elixir also needs Alpha Blood, so each elixir depends on the drops of
                // the tier below it, and it is brewed at the cauldron.
                var apexMixConfig = new ItemConfig
                {
                    Name = "$tm071_text_526",
                    Description = "$tm071_text_387",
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
                ItemManager.Instance.AddItem(new CustomItem(ApexElixirPrefab, "MeadStaminaMinor", apexMixConfig));

                // Registrar Elixir de Ascensión Elemental (Cataclysmic tier)
                var elementalElixirConfig = new ItemConfig
                {
                    Name = "$tm071_text_524",
                    Description = "$tm071_text_388",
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
                ItemManager.Instance.AddItem(new CustomItem(ElementalElixirPrefab, "MeadTasty", elementalElixirConfig));


                // ── Nouvelles évolutions No-muerto bonus-only (préserve le tier original) ──
                var undeadMarrowConfig = new ItemConfig
                {
                    Name = "$tm071_text_868",
                    Description = "$tm071_text_869",
                    CraftingStation = null
                };
                ItemManager.Instance.AddItem(new CustomItem(UndeadMarrowPrefab, "BoneFragments", undeadMarrowConfig));

                var undeadEctoConfig = new ItemConfig
                {
                    Name = "$tm071_text_513",
                    Description = "$tm071_text_779",
                    CraftingStation = null
                };
                ItemManager.Instance.AddItem(new CustomItem(UndeadEctoplasmPrefab, "Guck", undeadEctoConfig));

                // The undead elixir is brewed from the two undead drops registered just above.
                var undeadElixirConfig = new ItemConfig
                {
                    Name = "$tm071_text_527",
                    Description = "$tm071_text_395",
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
                ItemManager.Instance.AddItem(new CustomItem(UndeadElixirPrefab, "MeadPoisonResist", undeadElixirConfig));

                // Tronco de ascensión: pasivas, objetivos y objetos dedicados.
                AscensionRuntime0736.Register(typeof(EvolutionItems));
                Plugin.Log.LogInfo(SoldaVia.ModLanguage.Text("TameMate: 9 objetos, esencias y elixires registrados con éxito."));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(SoldaVia.ModLanguage.Text("Error registrando objetos de evolución de TameMate: ") + e.Message);
            }
        }

        /// <summary>
        /// Drop d'essences selon le tier de la créature vaincue.
        /// Alpha → Blood Alpha, Apex → Apex Essence, Élémentaire (Cataclysmic) → Core Cataclysmique
        /// </summary>
        internal static void TryDropEssence(Character victim)
        {
            // Players and tamed creatures never drop essences.
            if (!victim || victim.IsPlayer() || victim.IsTamed()) return;
            CreatureTier tier = SupremeTierEngine.GetTier(victim);
            Vector3 pos = victim.transform.position + Vector3.up * 0.5f;

            // The undead case is checked first and returns, so an undead creature gets only undead
            // drops, whatever its tier. Random.Range with int bounds excludes the maximum, giving
            // 1 or 2 of each.
            if (UndeadSystem.IsUndead(victim) || tier == CreatureTier.Undead)
            {
                SpawnItem(UndeadMarrowPrefab, pos, UnityEngine.Random.Range(1, 3));
                SpawnItem(UndeadEctoplasmPrefab, pos, UnityEngine.Random.Range(1, 3));
                return;
            }

            // Cataclysmic = Élémentaire → Core Cataclysmique garanti
            if (tier == CreatureTier.Cataclysmic)
            {
                SpawnItem(CataclysmicCorePrefab, pos, 1);
                return;
            }

            // Apex → Essence Ruby avec 65% chance
            if (tier >= CreatureTier.Apex && UnityEngine.Random.value <= 0.65f)
            {
                SpawnItem(ApexEssencePrefab, pos, 1);
                return;
            }

            // Alpha → Sang Alpha avec 50% chance
            if (tier >= CreatureTier.Alpha && UnityEngine.Random.value <= 0.5f)
            {
                SpawnItem(AlphaBloodPrefab, pos, 1);
            }
        }

        private static void SpawnItem(string prefabName, Vector3 pos, int amount)
        {
            // Looks in Jotunn's prefab registry first, then in the game's ZNetScene; if neither
            // knows the name, nothing spawns.
            GameObject prefab = PrefabManager.Instance?.GetPrefab(prefabName) ?? ZNetScene.instance?.GetPrefab(prefabName);
            if (!prefab) return;
            GameObject obj = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            ItemDrop drop = obj.GetComponent<ItemDrop>();
            // The stack size is set on the spawned instance; without an ItemDrop, the object keeps
            // its prefab's stack.
            if (drop != null && drop.m_itemData != null) drop.m_itemData.m_stack = amount;
        }

        internal static bool TryEvolveWithInventory(Player player, Character target)
        {
            // Whole-inventory evolution is handled entirely by AscensionRuntime0736.
            return AscensionRuntime0736.TryInventory(player, target);
        }

        internal static bool TryEvolveWithItem(Player player, Character target, ItemDrop.ItemData item)
        {
            // El tronco de ascensión se prueba primero, antes de los atajos clásicos.
            bool asc0736;
            // When the ascension runtime claims the item, its out value becomes the result,
            // whether or not it evolved the creature.
            if (AscensionRuntime0736.TryItem(player, target, item, out asc0736)) return asc0736;
            if (SpecialTiers.TryUndeadElixir(player,target,item)) return true;
            // These checks come after the two delegated handlers, so those handlers also receive
            // untamed targets and null items.
            if (!player || !target || !target.IsTamed() || item == null) return false;

            // An item matches either by prefab name or by a shared name equal to the localized
            // text, so an item carrying the translated name is recognized even without the drop
            // prefab.
            string prefabName = item.m_dropPrefab ? item.m_dropPrefab.name : "";
            string itemName = item.m_shared?.m_name ?? "";

            // Each recognized item below returns true even when it is refused with a message.
            // False therefore only means the item is not one of these evolution items.
            CreatureTier tier = SupremeTierEngine.GetTier(target);

            // — Elixir de Nigromancia (añade el estado No-muerto conservando el tier) —
            if (prefabName == UndeadElixirPrefab || itemName == ModLanguage.Text("Elixir de Nigromancia de Ultratumba"))
            {
                // The elixir is accepted at Alpha or higher, except by creatures already Undead.
                // Lower tiers only get a message and keep the elixir.
                if (tier >= CreatureTier.Alpha && tier != CreatureTier.Undead)
                {
                    player.GetInventory()?.RemoveItem(item, 1);
                    SkillsEngine.RaiseNecroticLore(player, 3f);
                    ApplyEvolution(target, CreatureTier.Undead,
                        ModLanguage.Text("No-muerto (conserva el tier; bonificaciones domésticas reducidas)"));
                    return true;
                }
                if (tier == CreatureTier.Undead)
                {
                    player.Message(MessageHud.MessageType.Center, ModLanguage.Text("Esta criatura ya es No-muerta."));
                    return true;
                }
                player.Message(MessageHud.MessageType.Center, ModLanguage.Text("Esta criatura necesita ser al menos Tier Alpha para canalizar la nigromancia."));
                return true;
            }

            // — Ajout Tuétano de Ultratumba (Furia Necrótica 10m, x1.25 Daño, Veneno) —
            if (prefabName == UndeadMarrowPrefab || itemName == ModLanguage.Text("Tuétano de Ultratumba"))
            {
                player.GetInventory()?.RemoveItem(item, 1);
                // Base duration is 600 seconds, passed through the player's skill; an unchanged
                // 600 displays as 10 minutes. The marrow has no tier requirement for tamed
                // creatures.
                float duration = SkillsEngine.GetUndeadBuffDuration(player, 600f);
                CompanionState.ApplyNecroFury(target, duration);
                WhistleAudio.Emit(WhistleKind.Regroup);
                SkillsEngine.RaiseNecroticLore(player, 1.5f);
                int mins = Mathf.RoundToInt(duration / 60f);
                player.Message(MessageHud.MessageType.Center, string.Format(
                    ModLanguage.Text("¡{0} consumió Tuétano de Ultratumba!\n[Furia Necrótica activa por {1} minutos (+25% Daño y Toque Venenoso)]"),
                    target.GetHoverName(), mins));
                return true;
            }

            // — Ajout Ectoplasma Macabro (Velo Espectral 10m, Evasión de Daño 35%) —
            if (prefabName == UndeadEctoplasmPrefab || itemName == ModLanguage.Text("Ectoplasma Macabro"))
            {
                player.GetInventory()?.RemoveItem(item, 1);
                // Same flow as the marrow, applying the spectral veil instead of necrotic fury.
                float duration = SkillsEngine.GetUndeadBuffDuration(player, 600f);
                CompanionState.ApplySpectralVeil(target, duration);
                WhistleAudio.Emit(WhistleKind.Regroup);
                SkillsEngine.RaiseNecroticLore(player, 1.5f);
                int mins = Mathf.RoundToInt(duration / 60f);
                player.Message(MessageHud.MessageType.Center, string.Format(
                    ModLanguage.Text("¡{0} absorbió Ectoplasma Macabro!\n[Velo Espectral activo por {1} minutos (+35% Evasión de Daño)]"),
                    target.GetHoverName(), mins));
                return true;
            }

            // — Elixir Cataclísmico Infundido (Apex → Cataclysmic) —
            if (prefabName == ElementalElixirPrefab || itemName == ModLanguage.Text("Elixir Cataclísmico Infundido"))
            {
                // Accepts tiers from Apex up to, but not including, Cataclysmic. The result is
                // Cataclysmic.
                if (tier >= CreatureTier.Apex && tier < CreatureTier.Cataclysmic)
                {
                    player.GetInventory()?.RemoveItem(item, 1);
                    ApplyEvolution(target, CreatureTier.Cataclysmic,
                        ModLanguage.Text("Tier Cataclísmico Elemental (+25% Daño Elemental)"));
                    return true;
                }
                // Cataclysmic or higher is refused with a message. Anything below Apex falls
                // through to the final message, and the elixir is kept in both cases.
                if (tier >= CreatureTier.Cataclysmic)
                {
                    player.Message(MessageHud.MessageType.Center, ModLanguage.Text("Esta criatura ya posee mutación elemental."));
                    return true;
                }
                player.Message(MessageHud.MessageType.Center, ModLanguage.Text("Esta criatura necesita ser Tier Apex antes de usar este elixir."));
                return true;
            }

            // — Elixir Apex (Alpha → Apex) —
            if (prefabName == ApexElixirPrefab || itemName == ModLanguage.Text("Elixir de Ascensión Apex"))
            {
                // Only Alpha up to below Apex qualifies. A Normal creature is told to reach Alpha
                // first, and a Cataclysmic one is told it is already Apex or higher.
                if (tier >= CreatureTier.Alpha && tier < CreatureTier.Apex)
                {
                    player.GetInventory()?.RemoveItem(item, 1);
                    ApplyEvolution(target, CreatureTier.Apex, ModLanguage.Text("Tier Apex (+35% Salud, +30% Daño)"));
                    return true;
                }
                if (tier < CreatureTier.Alpha)
                {
                    player.Message(MessageHud.MessageType.Center, ModLanguage.Text("Esta criatura necesita ascender a Tier Alpha primero."));
                    return true;
                }
                player.Message(MessageHud.MessageType.Center, ModLanguage.Text("Esta criatura ya es Tier Apex o superior."));
                return true;
            }

            // — Elixir Alpha (Normal → Alpha) —
            if (prefabName == AlphaElixirPrefab || itemName == ModLanguage.Text("Elixir de Ascensión Alpha"))
            {
                // Any tier below Alpha moves straight to Alpha.
                if (tier < CreatureTier.Alpha)
                {
                    player.GetInventory()?.RemoveItem(item, 1);
                    ApplyEvolution(target, CreatureTier.Alpha, ModLanguage.Text("Tier Alpha (+25% Salud, +20% Daño)"));
                    return true;
                }
                player.Message(MessageHud.MessageType.Center, ModLanguage.Text("Esta criatura ya es Tier Alpha o superior."));
                return true;
            }

            // Reached only by items that match none of the branches above.
            return false;
        }

        /// <summary>
        /// Order matters here. The tier is written first and the undead flag adjusted, then
        /// EnsureTierHealthAndScale recomputes stats from the new tier. Only after that is the
        /// creature healed by GetMaxHealth, so the heal uses the new maximum.
        /// </summary>
        private static void ApplyEvolution(Character target, CreatureTier newTier, string description)
        {
            SpecialTiers.EvolutionTier(target,(int)newTier);
            if (newTier == CreatureTier.Undead) UndeadSystem.SetUndead(target, true);
            else if (UndeadSystem.IsUndead(target)) SpecialTiers.KeepUndead(target, false);
            SupremeTierEngine.EnsureTierHealthAndScale(target, true);
            target.Heal(target.GetMaxHealth(), true);
            WhistleAudio.Emit(WhistleKind.Regroup);
            TierVisualAura.Ensure(target)?.RefreshVisuals();

            // The badge is read after the tier change, so it shows the new tier.
            string message = "¡" + target.GetHoverName() + SoldaVia.ModLanguage.Text(" ha ascendido a ") + SupremeTierEngine.GetTierBadge(target) + "!\n"
                + CreatureStamina.EvolutionDescription(target, (int)newTier, description);
            // The announcement is shown to the local player only.
            if (Player.m_localPlayer)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
            }
            Plugin.Log.LogInfo(string.Format(SoldaVia.ModLanguage.Text("Compañero {0} evolucionado a Tier {1}."), target.GetHoverName(), newTier));
        }
        internal static void InvalidateHoverPromptCache()
        {
            // Zeroing the timestamp makes the next GetEvolutionHoverPrompt call rescan the
            // inventory instead of reusing flags up to 0.4 seconds old.
            s_lastInvCheckTime = 0f;
        }

        internal static string GetEvolutionHoverPrompt(Player player, Character target)
        {
            if (!player || !target || !target.IsTamed()) return "";
            Inventory inv = player.GetInventory();
            if (inv == null) return "";

            float now = Time.time;
            // Rescans at most every 0.4 seconds. All six flags are cleared first, so items removed
            // since the last scan stop counting.
            if (now >= s_lastInvCheckTime + 0.4f)
            {
                s_lastInvCheckTime = now;
                s_hasMarrow = false;
                s_hasEctoplasm = false;
                s_hasUndeadElixir = false;
                s_hasAlphaElixir = false;
                s_hasApexElixir = false;
                s_hasElementalElixir = false;

                // Usar backing list directa para evitar asignación de GetAllItems() cada 0.4s
                System.Collections.Generic.List<ItemDrop.ItemData> list = inv.GetAllItems();
                if (list != null)
                {
                    int cnt = list.Count;
                    for (int i = 0; i < cnt; i++)
                    {
                        ItemDrop.ItemData d = list[i];
                        if (d == null) continue;
                        string dropName = d.m_dropPrefab ? d.m_dropPrefab.name : null;
                        string shareName = d.m_shared != null ? d.m_shared.m_name : null;
                        // The else-if chain sets at most one flag per item; each item can match
                        // only one of these names, so the chain's order has no effect.
                        if (dropName == UndeadMarrowPrefab || shareName == ModLanguage.Text("Tuétano de Ultratumba")) s_hasMarrow = true;
                        else if (dropName == UndeadEctoplasmPrefab || shareName == ModLanguage.Text("Ectoplasma Macabro")) s_hasEctoplasm = true;
                        else if (dropName == UndeadElixirPrefab || shareName == ModLanguage.Text("Elixir de Nigromancia de Ultratumba")) s_hasUndeadElixir = true;
                        else if (dropName == AlphaElixirPrefab || shareName == ModLanguage.Text("Elixir de Ascensión Alpha")) s_hasAlphaElixir = true;
                        else if (dropName == ApexElixirPrefab || shareName == ModLanguage.Text("Elixir de Ascensión Apex")) s_hasApexElixir = true;
                        else if (dropName == ElementalElixirPrefab || shareName == ModLanguage.Text("Elixir Cataclísmico Infundido")) s_hasElementalElixir = true;
                    }
                }
            }

            // The tier is read on every call; only the inventory flags are cached.
            CreatureTier tier = SupremeTierEngine.GetTier(target);

            // No-muerto conserva el tier y agrega estado en cualquier tier >= Normal
            if (s_hasMarrow) return ModLanguage.Text("\n<color=#FF7700>[E] Dar Tuétano de Ultratumba (Furia Necrótica 10m)</color>");
            // Only one prompt is returned, in fixed priority: marrow, ectoplasm, undead elixir,
            // then the Alpha, Apex and elemental elixirs. A Normal creature with both Alpha and
            // Apex elixirs carried shows only the Alpha prompt.
            if (s_hasEctoplasm) return ModLanguage.Text("\n<color=#00FFAA>[E] Dar Ectoplasma Macabro (Velo Espectral 10m)</color>");
            // The undead prompt also needs SpecialTiers.CanBecomeUndead to accept; it receives
            // whether the undead elixir was found.
            if (tier >= CreatureTier.Alpha && tier != CreatureTier.Undead && SpecialTiers.CanBecomeUndead(s_hasUndeadElixir,target))
                return ModLanguage.Text("\n<color=#55FF88>[E] Consumir Elixir de Nigromancia para añadir el estado No-muerto conservando el tier</color>");

            if (tier < CreatureTier.Alpha && s_hasAlphaElixir)
            {
                return ModLanguage.Text("\n<color=#FFD700>[E] Consumir Elixir de Ascensión Alpha para evolucionar</color>");
            }

            // This check has only an upper bound, so the prompt also appears for a creature below
            // Alpha when an Apex elixir is carried without an Alpha one.
            if (tier < CreatureTier.Apex && s_hasApexElixir)
            {
                return ModLanguage.Text("\n<color=#FF8800>[E] Consumir Elixir de Ascensión Apex para evolucionar</color>");
            }

            if (tier < CreatureTier.Cataclysmic && s_hasElementalElixir)
            {
                return ModLanguage.Text("\n<color=#FF3300>[E] Consumir Elixir Cataclísmico para mutar a Elemental</color>");
            }

            // Empty when no carried item applies to this creature.
            return "";
        }
    }
}

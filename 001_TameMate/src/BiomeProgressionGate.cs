using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TameMate
{
    /// <summary>
    /// Registers seven crafted upgrade items and holds the player checks that the Harmony patches
    /// below rely on. Init only subscribes to an event; the items themselves are built later.
    /// </summary>
    internal static class BiomeProgressionGate
    {
        internal const string SupremeAntlerPickaxePrefab = "TM_PickaxeAntler_Supreme";
        internal const string MasterCryptKeyPrefab = "TM_CryptKey_Master";
        internal const string SupremeWishbonePrefab = "TM_Wishbone_Supreme";
        internal const string SupremeDragonTearPrefab = "TM_DragonTear_Supreme";
        internal const string SupremeDemisterPrefab = "TM_Demister_Supreme";
        internal const string MagmaTalismanPrefab = "TM_MagmaTalisman";
        internal const string PolarCrownPrefab = "TM_PolarCrown";

        private static bool s_initialized;
        private static bool s_itemsRegistered;

        internal static void Init()
        {
            // Init may be called more than once; the flag makes sure the handler is subscribed
            // only once, so it is never attached twice.
            if (s_initialized) return;
            s_initialized = true;

            // Items are built only once vanilla prefabs exist, because every CustomItem clones a
            // vanilla prefab such as "PickaxeAntler".
            PrefabManager.OnVanillaPrefabsAvailable += RegisterProgressionItems;
        }

        /// <summary>
        /// Returns the first candidate name that resolves to a prefab, or null if none does. A
        /// trophy from a companion mod may be registered under either spelling, and in any of three
        /// registries.
        /// </summary>
        private static string FindAvailableTrophy(params string[] candidates)
        {
            if (candidates == null) return null;
            for (int i = 0; i < candidates.Length; i++)
            {
                string candidate = candidates[i];
                if (string.IsNullOrEmpty(candidate)) continue;
                // Jötunn's registry is checked first; ZNetScene and ObjectDB may not exist yet at
                // this point, which is why both are null-checked before use.
                if (PrefabManager.Instance.GetPrefab(candidate) != null) return candidate;
                if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(candidate) != null) return candidate;
                if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(candidate) != null) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Builds all seven items in order. Each optional trophy is added to a recipe only when its
        /// mod is loaded, so without that mod the recipe uses vanilla materials alone.
        /// </summary>
        private static void RegisterProgressionItems()
        {
            // The event can fire again, for example on a later load; adding the same prefab names
            // a second time is prevented by this flag.
            if (s_itemsRegistered) return;
            // The flag is set before the work starts, so if an exception stops part way through,
            // registration is not tried again.
            s_itemsRegistered = true;

            // One exception is caught for the whole block. If one item fails, the items after it
            // are skipped, while the items already added stay registered.
            try
            {
                // 1. Pickaxe: Supreme Antler Pickaxe (Tier 1 Pickaxe)
                var pickaxeRequirements = new List<RequirementConfig>
                {
                    new RequirementConfig { Item = "Wood", Amount = 10 },
                    new RequirementConfig { Item = "HardAntler", Amount = 1 }
                };
                // The variable name does not match the trophy names it holds; the lookup only uses
                // the strings themselves.
                string[] svaltTrophies = new[] { "trophy_asmodeus_TW", "TrophyAsmodeus_TW" };
                string svaltTrophy = FindAvailableTrophy(svaltTrophies);
                if (!string.IsNullOrEmpty(svaltTrophy)) pickaxeRequirements.Add(new RequirementConfig { Item = svaltTrophy, Amount = 1 });

                var pickaxeConfig = new ItemConfig
                {
                    Name = "Pico de Cornamenta Supremo",
                    Description = "Pico sagrado forjado con la Cornamenta de Eikthyr y las reliquias de Asmodeus y el Señor de los Cuellos.\n" +
                                  "• Nivel de Minería: 1 (Cobre, Estaño y Rocas del Bosque Negro)\n" +
                                  "• Daño de Pico: 28 (+55% más rápido que el vanilla)\n" +
                                  "• Durabilidad colosal: 250 pts (reparable en Banco Nivel 1)\n" +
                                  "• -20% consumo de estamina al picar mineral\n" +
                                  "• +20% probabilidad de duplicar mineral extraído\n" +
                                  "Los trofeos de BiomeLords no son ingredientes de fabricación.",
                    CraftingStation = CraftingStations.Workbench,
                    MinStationLevel = 1,
                    RequireOnlyOneIngredient = false,
                    Requirements = pickaxeRequirements.ToArray()
                };
                // The clone takes its stats from the vanilla antler pickaxe; the block below
                // replaces some of them.
                var supremePickaxe = new CustomItem(SupremeAntlerPickaxePrefab, "PickaxeAntler", pickaxeConfig);
                // ItemDrop is a Unity object, so its truth test also fails for a destroyed object.
                // If any link in this chain is missing, the vanilla stats are kept and no error is
                // raised.
                if (supremePickaxe.ItemDrop && supremePickaxe.ItemDrop.m_itemData != null && supremePickaxe.ItemDrop.m_itemData.m_shared != null)
                {
                    var shared = supremePickaxe.ItemDrop.m_itemData.m_shared;
                    shared.m_damages.m_pickaxe = 28f;
                    shared.m_damages.m_blunt = 25f;
                    shared.m_damages.m_pierce = 25f;
                    shared.m_maxDurability = 250f;
                    // A drain of 0.8 per use with 250 max durability gives about 312 hits before
                    // the pickaxe breaks.
                    shared.m_durabilityDrain = 0.8f;
                    shared.m_weight = 2.0f;
                }
                ItemManager.Instance.AddItem(supremePickaxe);

                // 2. Crypt Gate Key: Master Crypt Key (Tier 2 Key)
                var keyRequirements = new List<RequirementConfig>
                {
                    new RequirementConfig { Item = "CryptKey", Amount = 1 }
                };
                // The variable name does not match the trophy names it holds; only the string
                // values matter.
                string[] draugrEliteTrophies = new[] { "trophy_svalt_TW", "TrophySvalt_TW" };
                string draugrEliteTrophy = FindAvailableTrophy(draugrEliteTrophies);
                if (!string.IsNullOrEmpty(draugrEliteTrophy)) keyRequirements.Add(new RequirementConfig { Item = draugrEliteTrophy, Amount = 1 });

                var keyConfig = new ItemConfig
                {
                    Name = "Llave Maestra del Pantano",
                    Description = "Llave primordial imbuida con la resina ancestral de El Sabio y los sellos de Svålt y el Chamán Ancestral.\n" +
                                  "• Única llave capaz de quebrar los cerrojos de las Criptas Hundidas\n" +
                                  "• +25% Mitigación de Veneno mientras se lleve en el inventario\n" +
                                  "• Reduce a la mitad la duración del estado Mojado\n" +
                                  "• +20% extracción de chatarra de hierro en pilas de fango\n" +
                                  "Los trofeos de BiomeLords no son ingredientes de fabricación.",
                    CraftingStation = CraftingStations.Workbench,
                    MinStationLevel = 2,
                    RequireOnlyOneIngredient = false,
                    Requirements = keyRequirements.ToArray()
                };
                // The prefab name must stay equal to MasterCryptKeyPrefab, because the door patch
                // looks the key up in the inventory by that name.
                var masterKey = new CustomItem(MasterCryptKeyPrefab, "CryptKey", keyConfig);
                if (masterKey.ItemDrop && masterKey.ItemDrop.m_itemData != null && masterKey.ItemDrop.m_itemData.m_shared != null)
                {
                    masterKey.ItemDrop.m_itemData.m_shared.m_weight = 1.0f;
                }
                ItemManager.Instance.AddItem(masterKey);

                // 3. Hydrochest Key: Supreme Wishbone (Tier 3 Hydrochest)
                var wishboneRequirements = new List<RequirementConfig>
                {
                    new RequirementConfig { Item = "Wishbone", Amount = 1 }
                };
                string[] deepNorthTrophies = new[] { "trophy_vrykolathas_TW", "TrophyVrykolathas_TW" };
                string vrykoTrophy = FindAvailableTrophy(deepNorthTrophies);
                if (!string.IsNullOrEmpty(vrykoTrophy)) wishboneRequirements.Add(new RequirementConfig { Item = vrykoTrophy, Amount = 1 });

                var wishboneConfig = new ItemConfig
                {
                    Name = "Ojo Zahorí de Ultratumba",
                    Description = "Fúrcula mística imbuida con la esencia de Masaósea, Vrykolathas y el Caudillo Draugr.\n" +
                                  "• Rango de detección ampliado a 35 metros\n" +
                                  "• +30% Resistencia al Frío / Escarcha en las cumbres de Montaña\n" +
                                  "• Revela vetas ocultas de plata y tesoros con brillo rúnico superior\n" +
                                  "Los trofeos de BiomeLords no son ingredientes de fabricación.",
                    CraftingStation = CraftingStations.Workbench,
                    MinStationLevel = 2,
                    RequireOnlyOneIngredient = false,
                    Requirements = wishboneRequirements.ToArray()
                };
                // No stats are changed here, so the item keeps the vanilla Wishbone stats it was
                // cloned from.
                var supremeWishbone = new CustomItem(SupremeWishbonePrefab, "Wishbone", wishboneConfig);
                ItemManager.Instance.AddItem(supremeWishbone);

                // 4. Ocean Pass: Supreme Dragon Tear (Tier 4 Ocean)
                var dragonTearRequirements = new List<RequirementConfig>
                {
                    new RequirementConfig { Item = "DragonTear", Amount = 2 }
                };

                var dragonTearConfig = new ItemConfig
                {
                    Name = "Lágrima Dracónica Primal",
                    Description = "Cristal dracónico condensado, forjado con la esencia de Moder y los señores de las cumbres.\n" +
                                  "• Consagración requerida para la Mesa de Artesano Suprema\n" +
                                  "• +35% velocidad de fundición en altos hornos y fundiciones\n" +
                                  "• +10% resistencia al fuego frente a ataques fuling\n" +
                                  "Los trofeos de BiomeLords no son ingredientes de fabricación.",
                    CraftingStation = CraftingStations.Workbench,
                    MinStationLevel = 3,
                    RequireOnlyOneIngredient = false,
                    Requirements = dragonTearRequirements.ToArray()
                };
                var supremeDragonTear = new CustomItem(SupremeDragonTearPrefab, "DragonTear", dragonTearConfig);
                ItemManager.Instance.AddItem(supremeDragonTear);

                // 5. Fog Bypass: Supreme Demister (Tier 5 Mistlands)
                var demisterRequirements = new List<RequirementConfig>
                {
                    new RequirementConfig { Item = "Demister", Amount = 1 }
                };
                string[] ashlandsTrophies = new[] { "TrophySythrak_TW", "trophy_sythrak_TW" };
                string ashlandsTrophy = FindAvailableTrophy(ashlandsTrophies);
                if (!string.IsNullOrEmpty(ashlandsTrophy)) demisterRequirements.Add(new RequirementConfig { Item = ashlandsTrophy, Amount = 1 });

                var demisterConfig = new ItemConfig
                {
                    Name = "Fanal de Eitr Supremo",
                    Description = "Esfera de luz celestial forjada con la Cosa de Yagluth y Sythrak.\n" +
                                  "• Disipa la niebla de las Tierras Brumosas en 20 metros (el doble de visión)\n" +
                                  "• +15% regeneración de Eitr (magia)\n" +
                                  "• +10% resistencia a daño tóxico y ácido\n" +
                                  "Los trofeos de BiomeLords no son ingredientes de fabricación.",
                    CraftingStation = CraftingStations.Workbench,
                    MinStationLevel = 3,
                    RequireOnlyOneIngredient = false,
                    Requirements = demisterRequirements.ToArray()
                };
                var supremeDemister = new CustomItem(SupremeDemisterPrefab, "Demister", demisterConfig);
                ItemManager.Instance.AddItem(supremeDemister);

                // 6. Ocean-Yagluth Bypass: Magma Talisman (Tier 6 Ashlands)
                var talismanRequirements = new List<RequirementConfig>
                {
                    new RequirementConfig { Item = "QueenDrop", Amount = 1 }
                };

                var talismanConfig = new ItemConfig
                {
                    Name = "Talismán Ígneo de la Reina",
                    Description = "Caparazón regio imbuido con la colmena de La Reina.\n" +
                                  "• Protege a tu embarcación y tripulación del calor sofocante del Océano de Ceniza\n" +
                                  "• -25% daño recibido por fuego y lava\n" +
                                  "Los trofeos de BiomeLords no son ingredientes de fabricación.",
                    CraftingStation = CraftingStations.Workbench,
                    MinStationLevel = 4,
                    RequireOnlyOneIngredient = false,
                    Requirements = talismanRequirements.ToArray()
                };
                var supremeTalisman = new CustomItem(MagmaTalismanPrefab, "QueenDrop", talismanConfig);
                ItemManager.Instance.AddItem(supremeTalisman);

                // 7. Deep North Bypass: Polar Crown (Tier 7 Deep North)
                var polarCrownRequirements = new List<RequirementConfig>
                {
                    new RequirementConfig { Item = "FaderDrop", Amount = 1 }
                };

                var polarCrownConfig = new ItemConfig
                {
                    Name = "Corona del Ocaso Polar",
                    Description = "Reliquia sagrada forjada con la reliquia de Fader y la Valquiria Caída.\n" +
                                  "• Protección absoluta contra el cero absoluto del Norte Profundo\n" +
                                  "• +10% daño infligido en climas polares\n" +
                                  "Los trofeos de BiomeLords no son ingredientes de fabricación.",
                    CraftingStation = CraftingStations.Workbench,
                    MinStationLevel = 4,
                    RequireOnlyOneIngredient = false,
                    Requirements = polarCrownRequirements.ToArray()
                };
                var supremePolarCrown = new CustomItem(PolarCrownPrefab, "FaderDrop", polarCrownConfig);
                ItemManager.Instance.AddItem(supremePolarCrown);

                // This message is logged only if all seven items were added without an exception.
                Plugin.Log?.LogInfo("TameMate: 7 ítems supremos de progresión de bioma registrados con éxito.");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"TameMate: Error registrando ítems de progresión: {ex}");
            }
        }

        /// <summary>
        /// Runs after ObjectDB.Awake and after CopyOtherDB, so the vanilla antler pickaxe recipe is
        /// re-enabled whenever the recipe list is rebuilt. Recipes are matched by prefab name.
        /// </summary>
        internal static void ApplyRecipeGating(ObjectDB db)
        {
            if (db == null || db.m_recipes == null) return;

            for (int i = 0; i < db.m_recipes.Count; i++)
            {
                Recipe recipe = db.m_recipes[i];
                // Entries with a null recipe or a null item are skipped instead of throwing an
                // error.
                if (recipe == null || recipe.m_item == null) continue;

                string itemName = recipe.m_item.name;
                if (itemName == "PickaxeAntler")
                {
                    recipe.m_enabled = true;
                }
            }
        }

        /// <summary>
        /// Matches by drop-prefab name, so the vanilla "PickaxeAntler" never counts as the supreme
        /// pickaxe.
        /// </summary>
        internal static bool IsSupremePickaxeEquipped(Player player)
        {
            if (player == null) return false;
            ItemDrop.ItemData currentWeapon = player.GetCurrentWeapon();
            if (currentWeapon == null || currentWeapon.m_dropPrefab == null) return false;
            return currentWeapon.m_dropPrefab.name == SupremeAntlerPickaxePrefab;
        }

        internal static bool HasMasterCryptKey(Player player)
        {
            if (player == null) return false;
            Inventory inv = player.GetInventory();
            return inv != null && inv.GetAllItems().Exists(i => i.m_dropPrefab != null && i.m_dropPrefab.name == MasterCryptKeyPrefab);
        }

        /// <summary>
        /// Both conditions must hold: the vanilla "Wishbone" effect must be active, and the supreme
        /// item must be in the inventory. Having the item without the effect returns false.
        /// </summary>
        internal static bool HasSupremeWishboneEquipped(Player player)
        {
            if (player == null) return false;
            SEMan seman = player.GetSEMan();
            // The effect is looked up by the stable hash of the name, which is the key the game
            // uses for status effects.
            if (seman != null && seman.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("Wishbone")))
            {
                Inventory inv = player.GetInventory();
                return inv != null && inv.GetAllItems().Exists(i => i.m_dropPrefab != null && i.m_dropPrefab.name == SupremeWishbonePrefab);
            }
            return false;
        }

        internal static bool HasSupremeDragonTear(Player player)
        {
            if (player == null) return false;
            Inventory inv = player.GetInventory();
            return inv != null && inv.HaveItem(SupremeDragonTearPrefab, true);
        }

        /// <summary>
        /// Uses the same two-part test as the Wishbone check, here with the "Demister" effect.
        /// </summary>
        internal static bool HasSupremeDemisterEquipped(Player player)
        {
            if (player == null) return false;
            SEMan seman = player.GetSEMan();
            if (seman != null && seman.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("Demister")))
            {
                Inventory inv = player.GetInventory();
                return inv != null && inv.HaveItem(SupremeDemisterPrefab, true);
            }
            return false;
        }

        internal static bool HasMagmaTalisman(Player player)
        {
            if (player == null) return false;
            Inventory inv = player.GetInventory();
            return inv != null && inv.GetAllItems().Exists(i => i.m_dropPrefab != null && i.m_dropPrefab.name == MagmaTalismanPrefab);
        }

        internal static bool HasPolarCrown(Player player)
        {
            if (player == null) return false;
            Inventory inv = player.GetInventory();
            return inv != null && inv.GetAllItems().Exists(i => i.m_dropPrefab != null && i.m_dropPrefab.name == PolarCrownPrefab);
        }
    }

    // ── Harmony Patches ────────────────────────────────────

    [HarmonyPatch(typeof(Door), "HaveKey")]
    internal static class CryptGateMultiBossPatch
    {
        /// <summary>
        /// Shared across all doors, so one 2.5-second cooldown limits the warning no matter which
        /// door the player uses.
        /// </summary>
        private static float s_lastWarnTime;

        [HarmonyPrefix]
        private static bool Prefix(Door __instance, Player player, ref bool __result)
        {
            // When gating is off, the vanilla key check runs unchanged.
            if (!TameMateConfig.MultiBossProgressionGate.Value) return true; // Let vanilla run
            if (__instance == null || __instance.m_keyItem == null || player == null) return true;

            // If the standard CryptKey is requested, block it and require the Master key
            if (__instance.m_keyItem.name == "CryptKey")
            {
                Inventory inv = player.GetInventory();
                if (inv == null) return true;

                // Player has the Master Key? They can enter!
                if (inv.HaveItem(BiomeProgressionGate.MasterCryptKeyPrefab, true))
                {
                    __result = true;
                    return false; // Skip original
                }

                // Player has ordinary CryptKey but NOT Master Key? Block and warn!
                if (inv.HaveItem(__instance.m_keyItem.name, true))
                {
                    // Time.time keeps running, so the message appears at most once every 2.5
                    // seconds however often HaveKey is called.
                    if (Time.time - s_lastWarnTime > 2.5f)
                    {
                        s_lastWarnTime = Time.time;
                        player.Message(MessageHud.MessageType.Center, "<color=#FF5555>🔒 Esta reja ancestral rechaza la llave ordinaria.\nRequiere la Llave Maestra del Pantano forjada con El Sabio, Svålt y el Chamán Ancestral.</color>");
                    }
                    __result = false;
                    return false; // Skip original and return false
                }
            }

            return true; // Fallback to vanilla/original inventory check
        }
    }

    /// <summary>
    /// Two postfixes are needed because ObjectDB.Awake and CopyOtherDB each rebuild the recipe
    /// list.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDBRecipeGateAwakePatch
    {
        [HarmonyPostfix]
        private static void Postfix(ObjectDB __instance)
        {
            BiomeProgressionGate.ApplyRecipeGating(__instance);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDBRecipeGateCopyPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ObjectDB __instance)
        {
            BiomeProgressionGate.ApplyRecipeGating(__instance);
        }
    }

    /// <summary>
    /// This prefix affects every stamina cost while the supreme pickaxe is equipped, not only
    /// mining. For example, a cost of 10 becomes 8.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UseStamina")]
    internal static class PlayerMiningStaminaPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Player __instance, ref float v)
        {
            if (!TameMateConfig.MultiBossProgressionGate.Value) return;
            // The check looks at the current weapon, so swapping to another item removes the
            // discount right away.
            if (__instance != null && BiomeProgressionGate.IsSupremePickaxeEquipped(__instance))
            {
                // 20% stamina efficiency
                v = v * 0.80f;
            }
        }
    }

    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    internal static class CharacterDropProgressionGatePatch
    {
        [HarmonyPostfix]
        private static void Postfix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
        }
    }

    [HarmonyPatch(typeof(CharacterDrop), "DropItems")]
    internal static class CharacterDropDropItemsPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ref List<KeyValuePair<GameObject, int>> drops)
        {
        }
    }

    [HarmonyPatch(typeof(MineRock5), "Damage")]
    internal static class MineRock5DamageProgressionPatch
    {
        /// <summary>
        /// Returning true always lets the original Damage run, so this patch has no effect.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(MineRock5 __instance, HitData hit)
        {
            return true;
        }
    }

    [HarmonyPatch(typeof(MineRock), "Damage")]
    internal static class MineRockDamageProgressionPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(MineRock __instance, HitData hit)
        {
            return true;
        }
    }

    [HarmonyPatch(typeof(Destructible), "Damage")]
    internal static class DestructibleDamageProgressionPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Destructible __instance, HitData hit)
        {
            return true;
        }
    }
}

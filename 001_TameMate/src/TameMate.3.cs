/*
 * Harmony patches that hook the mod's config and boss-pact systems into game classes. Taming and
 * growth times are overwritten from config minutes before the components start. Offering bowls and
 * item stands get extra hover text and interactions that go through BossPassiveEngine to read and
 * raise a per-boss rank capped at 3. Chat commands are caught before the game handles them. A
 * Player.Update tick applies healing and eitr passives once per second. Stamina, speed, carry
 * weight and max stamina results are scaled or raised after the game computes them. Guardian power
 * use is replaced by a message, and its HUD cooldown shows a rank label instead.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace TameMate
{
    // ==========================================
    // 1 & 2. TIEMPOS DE DOMESTICACIÓN Y CRECIMIENTO CONFIGURABLES
    // ==========================================
    [HarmonyPatch(typeof(Tameable), "Awake")]
    static class TamingTunePatch
    {
        /// <summary>
        /// Runs before Awake so the component starts with the configured time. Minutes become
        /// seconds, e.g. 5 becomes 300.
        /// </summary>
        static void Prefix(Tameable __instance) { __instance.m_tamingTime = TameMateConfig.TamingMinutes.Value * 60f; }
    }

    [HarmonyPatch(typeof(Growup), "Start")]
    static class GrowthTunePatch
    {
        /// <summary>
        /// Same conversion for growth: config minutes times 60, set before Start runs.
        /// </summary>
        static void Prefix(Growup __instance) { __instance.m_growTime = TameMateConfig.GrowthMinutes.Value * 60f; }
    }

    // ==========================================
    // 3. TEXTOS: OFRENDAS Y ALTARES
    // ==========================================
    [HarmonyPatch(typeof(OfferingBowl), "GetHoverText")]
    static class OfferingBowlHoverPatch
    {
        /// <summary>
        /// Appends to the game's hover text rather than replacing it. Boss lines need a local
        /// player; the readiness line is added even without one.
        /// </summary>
        static void Postfix(OfferingBowl __instance, ref string __result)
        {
            if (__instance == null) return;
            Player player = Player.m_localPlayer;

            if (player)
            {
                // 1. Ofrenda especial de las olas: Serpiente Marina (Jörmungandr - 2x)
                if (__instance.name.IndexOf("TM_OceanAltar", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Counts serpent trophies in the inventory. A missing inventory counts as 0,
                    // so the hint still shows.
                    int serpentCount = player.GetInventory()?.CountItems("TrophySerpent", -1, true) ?? 0;
                    __result += string.Format("\n<color=#00FFFF>[E] Despertar a Jörmungandr (Ofrendar 2x Trofeo de Serpiente Marina - Llevas {0})</color>", serpentCount);
                }

                // 2. Resolución dinámica universal de jefes mediante el motor BossPassiveEngine
                string bossKey = BossPassiveEngine.ResolveBossKey(__instance.m_setGlobalKey);
                // If the altar's global key maps to no boss, the boss item's prefab name is tried
                // next. The interact patch resolves the same way, so hover text and use agree.
                if (string.IsNullOrEmpty(bossKey) && __instance.m_bossItem != null)
                {
                    bossKey = BossPassiveEngine.ResolveBossKey(__instance.m_bossItem.name);
                }

                if (!string.IsNullOrEmpty(bossKey))
                {
                    int rank = BossPassiveEngine.GetActiveRank(player, bossKey);
                    string primaryTrophy = BossPassiveEngine.GetPrimaryTrophyPrefab(bossKey);
                    int heldCount = BossPassiveEngine.CountBossTrophies(player, bossKey);

                    if (rank < 3)
                    {
                        // Rank 0 or below shows target 1, otherwise rank plus one, e.g. rank 2
                        // shows 3/3.
                        int targetRank = (rank <= 0) ? 1 : (rank + 1);
                        int needed = BossPassiveEngine.GetTrophiesNeededForNextRank(rank);
                        __result += string.Format("\n<color=#FFD700>[E] Ofrendar Trofeo de Jefe para consagrar Rango {0}/3 (Requiere {1}x {2} - Llevas {3})</color>",
                            targetRank, needed, primaryTrophy, heldCount);
                    }
                    else
                    {
                        __result += "\n<color=#55FF88>👑 " + BossPassiveEngine.GetBossName(bossKey) + ": Maestría Suprema Consagrada (Rango 3/3)</color>";
                    }
                }
            }

            // 3. Lectura de preparación del Altar de Bioma mediante el motor BiomeReadinessEngine
            if (TameMateConfig.ReadinessAltarHover.Value)
            {
                // The biome at the bowl's position is passed to the readiness engine. An empty
                // result appends nothing.
                string altarText = BiomeReadinessEngine.GetAltarHoverText(SupremeTierEngine.GetBiomeAt(__instance.transform.position));
                if (!string.IsNullOrEmpty(altarText))
                {
                    __result += altarText;
                }
            }
        }
    }

    [HarmonyPatch(typeof(OfferingBowl), "Interact")]
    static class OfferingBowlInteractPatch
    {
        static bool Prefix(OfferingBowl __instance, Humanoid user, bool hold, bool alt)
        {
            // Returning true lets the game's Interact run. Only a non-null bowl used by the local
            // player gets custom handling.
            if (!__instance || !(user is Player player) || player != Player.m_localPlayer) return true;

            // 1. Ofrenda especial de la Serpiente Marina en el Ocean Altar
            if (__instance.name.IndexOf("TM_OceanAltar", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var inv = player.GetInventory();
                // With fewer than two trophies, handling falls through to boss resolution. Once
                // two are held, the game's interaction is skipped whatever the summon call does.
                if (inv != null && inv.CountItems("TrophySerpent", -1, true) >= 2)
                {
                    // ¡2 Trofeos de Serpiente Marina -> Invocar la boss del océano!
                    OceanBossEngine.TrySummonInOcean(player, __instance.transform.position);
                    return false; 
                }
            }

            // 2. Resolución universal del jefe del altar
            string bossKey = BossPassiveEngine.ResolveBossKey(__instance.m_setGlobalKey);
            if (string.IsNullOrEmpty(bossKey) && __instance.m_bossItem != null)
            {
                bossKey = BossPassiveEngine.ResolveBossKey(__instance.m_bossItem.name);
            }

            if (!string.IsNullOrEmpty(bossKey))
            {
                int rank = BossPassiveEngine.GetActiveRank(player, bossKey);
                if (rank < 3)
                {
                    int needed = BossPassiveEngine.GetTrophiesNeededForNextRank(rank);
                    int held = BossPassiveEngine.CountBossTrophies(player, bossKey);
                    // Trophies are checked before the upgrade call. The game's Interact still runs
                    // at rank 3, when trophies are short, or when TryOfferTrophyForUpgrade returns
                    // false.
                    if (held >= needed)
                    {
                        if (BossPassiveEngine.TryOfferTrophyForUpgrade(player, bossKey))
                        {
                            return false; // Cancelar depósito físico del trófeo al subir de rango
                        }
                    }
                }
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(ItemStand), "GetHoverText")]
    static class ItemStandHoverPatch
    {
        /// <summary>
        /// Uses the placed item's name. Falls back to the guardian power's name only when the stand
        /// reports no item name.
        /// </summary>
        static void Postfix(ItemStand __instance, ref string __result)
        {
            if (__instance == null || Player.m_localPlayer == null) return;

            string itemName = __instance.m_currentItemName;
            if (string.IsNullOrEmpty(itemName) && __instance.m_guardianPower != null)
            {
                itemName = __instance.m_guardianPower.name;
            }

            if (string.IsNullOrEmpty(itemName)) return;

            string bossKey = BossPassiveEngine.ResolveBossKey(itemName);
            if (string.IsNullOrEmpty(bossKey)) return;

            Player player = Player.m_localPlayer;
            int rank = BossPassiveEngine.GetActiveRank(player, bossKey);
            string bName = BossPassiveEngine.GetBossName(bossKey);

            if (rank < 3)
            {
                // Same target-rank rule as the offering bowl: rank 0 or below aims at 1, otherwise
                // at rank plus one.
                int targetRank = (rank <= 0) ? 1 : (rank + 1);
                int needed = BossPassiveEngine.GetTrophiesNeededForNextRank(rank);
                int held = BossPassiveEngine.CountBossTrophies(player, bossKey);
                string primaryTrophy = BossPassiveEngine.GetPrimaryTrophyPrefab(bossKey);

                __result += string.Format("\n<color=#FFD700>[Shift + E] Consagrar {0} (Rango {1}/3 - Requiere {2}x {3} - Llevas {4})</color>",
                    bName, targetRank, needed, primaryTrophy, held);
            }
            else
            {
                __result += "\n<color=#55FF88>👑 " + bName + ": Maestría Suprema Consagrada (Rango 3/3)</color>";
            }
        }
    }

    [HarmonyPatch(typeof(ItemStand), "Interact")]
    static class ItemStandInteractPatch
    {
        static bool Prefix(ItemStand __instance, Humanoid user, bool hold, bool alt)
        {
            if (!__instance || !(user is Player player) || player != Player.m_localPlayer) return true;
            // Only the alternate interaction (Shift + E in the hover text) is intercepted. Plain
            // use keeps the game's own stand behavior.
            if (!alt) return true;

            string itemName = __instance.m_currentItemName;
            if (string.IsNullOrEmpty(itemName) && __instance.m_guardianPower != null)
            {
                itemName = __instance.m_guardianPower.name;
            }

            if (string.IsNullOrEmpty(itemName)) return true;

            string bossKey = BossPassiveEngine.ResolveBossKey(itemName);
            if (string.IsNullOrEmpty(bossKey)) return true;

            // Unlike the bowl, there is no trophy pre-check here. TryOfferTrophyForUpgrade
            // decides, and a false result lets the game's alternate interaction run.
            if (BossPassiveEngine.GetActiveRank(player, bossKey) < 3)
            {
                if (BossPassiveEngine.TryOfferTrophyForUpgrade(player, bossKey))
                {
                    return false;
                }
            }
            else
            {
                player.Message(MessageHud.MessageType.Center, "<color=#55FF88>👑 " + BossPassiveEngine.GetBossName(bossKey) + " ya ha alcanzado la Maestría Suprema (Rango 3/3).</color>");
                // At rank 3 the message replaces the game's interaction entirely.
                return false;
            }

            return true;
        }
    }

    // ==========================================
    // CONTROL DE CHAT: COMANDOS DE PACTOS Y DIFICULTAD
    // ==========================================
    [HarmonyPatch(typeof(Chat), "InputText")]
    static class ChatInputPatch
    {
        /// <summary>
        /// Returning false stops the game from handling the text. Clearing the input field also
        /// removes the command.
        /// </summary>
        static bool Prefix(Chat __instance)
        {
            if (__instance == null || __instance.m_input == null) return true;

            string text = __instance.m_input.text;
            if (string.IsNullOrEmpty(text)) return true;

            // Trimming stops stray spaces from breaking the exact matches. All comparisons ignore
            // case.
            text = text.Trim();

            if (text.Equals("/pactos", System.StringComparison.OrdinalIgnoreCase) ||
                text.Equals("/bosses", System.StringComparison.OrdinalIgnoreCase) ||
                text.Equals("/pasivas", System.StringComparison.OrdinalIgnoreCase))
            {
                BossPassiveEngine.PrintAllPassivesToChat(Player.m_localPlayer);
                __instance.m_input.text = "";
                return false;
            }

            if (text.StartsWith("/consagrar ", System.StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("/pacto ", System.StringComparison.OrdinalIgnoreCase))
            {
                // The matched prefix ends in a space, so the argument is everything after the
                // first space. Example: "/pacto  Moder" gives "Moder". "/pacto" with nothing after
                // it loses its space when trimmed, fails this match and is passed on.
                int firstSpace = text.IndexOf(' ');
                string bossArg = text.Substring(firstSpace + 1).Trim();
                BossPassiveEngine.TryOfferViaCommand(Player.m_localPlayer, bossArg);
                __instance.m_input.text = "";
                return false;
            }

            // Comando consolidado para ir a la selección de dificultad
            if (text.StartsWith("/dificultad", System.StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("/difficulty", System.StringComparison.OrdinalIgnoreCase))
            {
                // No trailing space is needed here. "/dificultad" alone, or any text starting with
                // these letters and containing no space, opens the guidebook instead.
                int firstSpace = text.IndexOf(' ');
                if (firstSpace > 0)
                {
                    string arg = text.Substring(firstSpace + 1).Trim();
                    // A parsed level is applied with the flag set to true. A failed parse shows
                    // the usage line only when a local player exists. Every branch clears the
                    // input and takes the command.
                    if (TameMate.DifficultyManager.TryParseDifficulty(arg, out GameDifficulty level))
                    {
                        TameMate.DifficultyManager.SetDifficulty(level, true);
                    }
                    else if (Player.m_localPlayer != null)
                    {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Uso: /dificultad <facil|normal|dificil|supreme>");
                    }
                }
                else
                {
                    TameMateGuidebook.Open();
                }
                __instance.m_input.text = "";
                return false;
            }

            return true;
        }
    }

    // ==========================================
    // 5. TOQUES PASIVOS DIVINOS (TICK CADA 1S)
    // ==========================================
    [HarmonyPatch(typeof(Player), "Update")]
    static class PlayerUpdatePatch
    {
        /// <summary>
        /// Static fields shared by all Player instances. Only the local player passes the guard, so
        /// the timer acts per process. The welcome flag stays set as long as the class lives, so
        /// the welcome runs once per game process, not once per world.
        /// </summary>
        private static float nextRegenTick = 0f;
        private static bool s_welcomeShown = false;

        static void Postfix(Player __instance)
        {
            // Dead or remote players skip both the welcome and the passive ticks.
            if (__instance == null || __instance != Player.m_localPlayer || __instance.IsDead()) return;

            // ==========================================
            // TRIGGER DE MENSAJE DE BIENVENIDA (Primera vez en la sesión)
            // ==========================================
            if (!s_welcomeShown)
            {
                // The flag is set before the calls, so a failure inside them cannot start the
                // welcome again on the next frame.
                s_welcomeShown = true;
                TameMate.TameMateGuidebook.RegisterValheimCompendiumLore();
                TameMate.TameMateRavenAdvice.TriggerWelcomeAdvice();
                __instance.Message(MessageHud.MessageType.Center, "<color=#FFD700>⚔ ¡Bienvenido a TameMate 0.7.0!</color>\n<size=15>Pulsa <color=#55FF88>[F11]</color> para seleccionar tu Dificultad Global o consultar la Guía del Códice.</size>");
            }
            // Passives run at most once per second of game time. Because the timer starts at 0,
            // the first tick fires on the first qualifying frame.
            if (Time.time < nextRegenTick) return;
            nextRegenTick = Time.time + 1.0f;

            // -------------------------------------------------------------
            // 1. REGENERACIÓN PASIVA DEL SEÑOR GREYDWARF
            // -------------------------------------------------------------
            float regenBonus = BossPassiveEngine.GetGreydwarfLordPassiveHealing(__instance);
            // Each heal checks health against max on its own, and amounts are per tick, so per
            // second. Example: a Vrykolathas value of 2 heals 3, and a Neck Lord value of 2 heals
            // 2.
            if (regenBonus > 0f && __instance.GetHealth() < __instance.GetMaxHealth())
            {
                __instance.Heal(regenBonus, true);
            }

            // VRYKOLATHAS - Regeneración de Vida durante la Noche
            float nightVitalityA = BossPassiveEngine.GetVrykolathasNightHealthRegenBonus(__instance);
            if (nightVitalityA > 0f && __instance.GetHealth() < __instance.GetMaxHealth())
                __instance.Heal(nightVitalityA * 1.5f, false);

            // NECK LORD - Regeneración de Vida
            float neckLordHealth = BossPassiveEngine.GetNeckLordHealthRegenBonus(__instance);
            if (neckLordHealth > 0f && __instance.GetHealth() < __instance.GetMaxHealth())
                __instance.Heal(neckLordHealth * 1.0f, false);

            // THE SEEKER QUEEN - Regeneración de Eitr acelerada
            float queenEitrMult = BossPassiveEngine.GetQueenEitrRegenMultiplier(__instance);
            // Adds flat eitr per tick equal to the excess over 1 times 1.5, e.g. 1.2 gives 0.3.
            // The 1.001 threshold ignores values that are effectively neutral.
            if (queenEitrMult > 1.001f && __instance.GetEitr() < __instance.GetMaxEitr())
            {
                __instance.AddEitr((queenEitrMult - 1f) * 1.5f);
            }

        }
    }

    [HarmonyPatch(typeof(Vegvisir), "GetHoverText")]
    static class VegvisirHoverPatch
    {
        /// <summary>
        /// Same readiness text as the offering bowls, taken at the Vegvisir's position.
        /// </summary>
        static void Postfix(Vegvisir __instance, ref string __result)
        {
            if (__instance == null) return;

            // Lectura instantánea de preparación del bioma mediante el motor BiomeReadinessEngine
            if (TameMateConfig.ReadinessAltarHover.Value)
            {
                string vegText = BiomeReadinessEngine.GetAltarHoverText(SupremeTierEngine.GetBiomeAt(__instance.transform.position));
                if (!string.IsNullOrEmpty(vegText))
                {
                    __result += vegText;
                }
            }
        }
    }

    // ==========================================
    // 6. VELOCIDADES Y REDUCCIONES DE FATIGA
    // ==========================================
    [HarmonyPatch(typeof(Player), "GetEquipmentRunStaminaModifier")]
    static class PlayerRunStaminaPatch
    {
        static void Postfix(Player __instance, ref float __result)
        {
            if (!__instance) return;
            // The discount is a fraction, e.g. 0.2 multiplies the equipment modifier by 0.8. Zero
            // or less leaves it unchanged.
            float discount = BossPassiveEngine.GetEikthyrStaminaDiscount(__instance);
            if (discount > 0f) __result *= (1f - discount);
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentJumpStaminaModifier")]
    static class PlayerJumpStaminaPatch
    {
        static void Postfix(Player __instance, ref float __result)
        {
            if (!__instance) return;
            float discount = BossPassiveEngine.GetEikthyrStaminaDiscount(__instance);
            if (discount > 0f) __result *= (1f - discount);
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentSwimStaminaModifier")]
    static class PlayerSwimStaminaPatch
    {
        static void Postfix(Player __instance, ref float __result)
        {
            if (!__instance) return;

            // 1. Descuento de fatiga al nadar (océano)
            float oceanDiscount = BossPassiveEngine.GetOceanSwimStaminaDiscount(__instance);
            // The two discounts stack by multiplication, and the wet one counts at a quarter.
            // Example: ocean 0.2 and wet 0.4 give 0.8 × 0.9 = 0.72 of the original.
            if (oceanDiscount > 0f) __result *= (1f - oceanDiscount);

            // 2. NECK LORD: descuento de natación estando mojado
            float wetDiscount = BossPassiveEngine.GetNeckLordWetStaminaDiscount(__instance);
            if (wetDiscount > 0f) __result *= (1f - wetDiscount * 0.25f); // Aplicado al 25%
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentDodgeStaminaModifier")]
    static class PlayerDodgeStaminaPatch
    {
        static void Postfix(Player __instance, ref float __result)
        {
            if (!__instance) return;
            
            // THE SEEKER LORD - Reducción del coste de stamina por esquivar
            float seekerLordDodge = BossPassiveEngine.GetSeekerLordDodgeStaminaDiscount(__instance);
            if (seekerLordDodge > 0f)
            {
                __result *= (1f - seekerLordDodge);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentAttackStaminaModifier")]
    static class PlayerAttackStaminaPatch
    {
        static void Postfix(Player __instance, ref float __result)
        {
            if (!__instance) return;

            // MODER - Reduce el coste de fatiga de los ataques con arco
            float moderBow = BossPassiveEngine.GetModerBowStaminaDiscount(__instance);
            // Applies only while the current weapon is a bow. Other weapons keep the game's
            // modifier.
            if (moderBow > 0f && __instance.GetCurrentWeapon() != null && __instance.GetCurrentWeapon().m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
            {
                __result *= (1f - moderBow);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "GetJogSpeedFactor")]
    static class PlayerJogSpeedPatch
    {
        static void Postfix(Player __instance, ref float __result)
        {
            if (!__instance) return;

            // Applied without a threshold, and jog and run share the same multiplier, so the ratio
            // between the two speeds stays the same.
            float comboDivine = BossPassiveEngine.GetCombinedSpeedMultiplier(__instance);
            __result *= comboDivine;
        }
    }

    [HarmonyPatch(typeof(Player), "GetRunSpeedFactor")]
    static class PlayerRunSpeedPatch
    {
        static void Postfix(Player __instance, ref float __result)
        {
            if (!__instance) return;

            float comboDivine = BossPassiveEngine.GetCombinedSpeedMultiplier(__instance);
            __result *= comboDivine;
        }
    }

    [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
    static class PlayerCarryWeightPatch
    {
        static void Postfix(Player __instance, ref float __result)
        {
            if (!__instance) return;
            // A flat addition on top of the game's computed carry weight.
            __result += BossPassiveEngine.GetFaderCarryWeightBonus(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "GetMaxStamina")]
    static class PlayerGetMaxStaminaPatch
    {
        /// <summary>
        /// No instance is taken, so the difficulty bonus applies to every Player's max stamina, not
        /// only the local one.
        /// </summary>
        static void Postfix(ref float __result)
        {
            // Aplicar la bonificación base de fatiga según la dificultad
            float boost = TameMate.DifficultyManager.ExtraBaseStamina;
            if (boost > 0f)
            {
                __result += boost;
            }
        }
    }

    // ==========================================
    // 7. OVERRIDE PASIVO UNIVERSAL DEL SLOT DE GUARDIANES (USE CON 0 TIEMPO DE ACTIVACIÓN)
    // ==========================================
    [HarmonyPatch(typeof(Player), "StartGuardianPower")]
    static class PlayerStartGuardianPowerPatch
    {
        static bool Prefix(Player __instance)
        {
            // Any non-empty power name blocks the game's activation, whether or not ResolveBossKey
            // maps it to a boss. Only the message is shown.
            if (__instance == null || __instance != Player.m_localPlayer) return true;

            string gpName = __instance.GetGuardianPowerName();
            if (!string.IsNullOrEmpty(gpName))
            {
                string bossKey = BossPassiveEngine.ResolveBossKey(gpName);
                string bName = BossPassiveEngine.GetBossName(bossKey);
                int rank = BossPassiveEngine.GetActiveRank(__instance, bossKey);

                __instance.Message(MessageHud.MessageType.Center, string.Format(
                    "<color=#55FF88>✨ ¡Pacto con {0} (Rango {1}/3)!\nEs una BENDICIÓN PASIVA permanente activa al 100% (sin tiempo de recarga).</color>", bName, rank));

                return false; // No iniciar animaciones ni efectos del guardián
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Player), "GetGuardianPowerHUD")]
    static class PlayerGetGuardianPowerHUDPatch
    {
        /// <summary>
        /// The cooldown output is overwritten after the original runs, so the HUD always reads zero
        /// while a power is set.
        /// </summary>
        static void Postfix(Player __instance, ref float cooldown)
        {
            if (__instance != null && !string.IsNullOrEmpty(__instance.GetGuardianPowerName()))
            {
                // Forzar a 0 el enfriamiento del poder del guardián en el HUD
                cooldown = 0f;
            }
        }
    }

    [HarmonyPatch(typeof(Hud), "UpdateGuardianPower")]
    static class HudUpdateGuardianPowerPatch
    {
        /// <summary>
        /// Caches the last power name and its resolved key, so ResolveBossKey runs only when the
        /// equipped power changes. The rank is still read on every call.
        /// </summary>
        private static string s_lastGpName;
        private static string s_lastBossKey;
        /// <summary>
        /// One prebuilt label per rank, indexed 0 to 3, so each update compares existing strings
        /// instead of formatting new ones.
        /// </summary>
        private static readonly string[] s_gpLabels = new[] {
            "<color=#55FF88>Pasivo R0 (100%)</color>",
            "<color=#55FF88>Pasivo R1 (100%)</color>",
            "<color=#55FF88>Pasivo R2 (100%)</color>",
            "<color=#55FF88>Pasivo R3 (100%)</color>"
        };

        static void Postfix(Hud __instance, Player player)
        {
            if (__instance == null || player == null || player != Player.m_localPlayer) return;

            // Asegurar texto estático elegante informando de la maestría pasiva permanente
            if (__instance.m_gpRoot != null && __instance.m_gpRoot.gameObject.activeSelf && __instance.m_gpCooldown != null)
            {
                string gpName = player.GetGuardianPowerName();
                if (!string.IsNullOrEmpty(gpName))
                {
                    // Solo resolvemos las llaves y grados si el bóton del guardián ha cambiado
                    if (gpName != s_lastGpName)
                    {
                        s_lastGpName = gpName;
                        s_lastBossKey = BossPassiveEngine.ResolveBossKey(gpName);
                    }

                    // The clamp keeps the index inside the label array, e.g. a negative rank shows
                    // R0 and anything above 3 shows R3.
                    int rank = Mathf.Clamp(BossPassiveEngine.GetActiveRank(player, s_lastBossKey), 0, 3);
                    // The text component is written only when the label differs, so an unchanged
                    // rank leaves it untouched.
                    string targetLabel = s_gpLabels[rank];
                    
                    // Solo se re-aloca y se pinta el string si cambió el grado de adoración
                    if (__instance.m_gpCooldown.text != targetLabel)
                    {
                        __instance.m_gpCooldown.text = targetLabel;
                    }
                }
            }
        }
    }
}

/*
 * Harmony patches that rework vanilla Valheim behaviour for the mod: taming and growth timers,
 * boss trophy offerings at altars, chat commands, stamina, speed, carry weight and regen bonuses,
 * and a guardian power shown as a permanent passive. Most patches read values from
 * BossPassiveEngine, TameMateConfig or DifficultyManager and either adjust the game's result in a
 * postfix or take over the action in a prefix that returns false. Offering-bowl hover and interact
 * resolve the boss key the same way, so the prompt matches what a press will do. SeasonBridge
 * turns season global keys into a cached season and flat multipliers.
 */
namespace TameMate {
    using System;
    using BepInEx;
    using BepInEx.Configuration;
    using Jotunn.Managers;
    using Jotunn.Utils;
    using UnityEngine;
    using HarmonyLib;
    using TameMate.SoldaVia;
    using TMPro;

    [HarmonyPatch(typeof(Tameable), "Awake")]
    internal static class TamingTunePatch {
        /// <summary>
        /// Runs before Tameable.Awake so the configured time is set before the original method uses
        /// it. The config is in minutes and the field is in seconds: 5 minutes becomes 300.
        /// </summary>
        static void Prefix(Tameable __instance) {
            __instance.m_tamingTime = TameMateConfig.TamingMinutes.Value * 60f;
        }
    }

    [HarmonyPatch(typeof(Growup), "Start")]
    internal static class GrowthTunePatch {
        /// <summary>
        /// Runs before Growup.Start with the same minutes-to-seconds conversion, so 2 minutes
        /// becomes 120 seconds of growth.
        /// </summary>
        static void Prefix(Growup __instance) {
            __instance.m_growTime = TameMateConfig.GrowthMinutes.Value * 60f;
        }
    }

    [HarmonyPatch(typeof(OfferingBowl), "GetHoverText")]
    internal static class OfferingBowlHoverPatch {
        /// <summary>
        /// Adds lines to the altar tooltip for the local player only; the readiness hint at the end
        /// is added even when there is no local player.
        /// </summary>
        static void Postfix(OfferingBowl __instance, ref string __result) {
            if (__instance == null) return;
            Player player = Player.m_localPlayer;
            if (player != null) {
                if (__instance.name.IndexOf("TM_OceanAltar", StringComparison.OrdinalIgnoreCase) >= 0) {
                    // A missing inventory counts as zero trophies, so the hint still shows.
                    int trophies = player.GetInventory()?.CountItems("TrophySerpent") ?? 0;
                    __result += string.Format(ModLanguage.Text("\n<color=#00FFFF>[E] Despertar a Jörmungandr (Ofrendar 2x Trofeo de Serpiente Marina - Llevas {0})</color>"), trophies);
                }

                // The key comes from the bowl's global key first and falls back to its boss item
                // name. Interact uses the same order, so the prompt matches what a press will do.
                string bossKey = BossPassiveEngine.ResolveBossKey(__instance.m_setGlobalKey);
                if (string.IsNullOrEmpty(bossKey) && __instance.m_bossItem != null) {
                    bossKey = BossPassiveEngine.ResolveBossKey(__instance.m_bossItem.name);
                }

                if (!string.IsNullOrEmpty(bossKey)) {
                    int currentRank = BossPassiveEngine.GetActiveRank(player, bossKey);
                    string prefab = BossPassiveEngine.GetPrimaryTrophyPrefab(bossKey);
                    int total = BossPassiveEngine.CountBossTrophies(player, bossKey);
                    if (currentRank < 3) {
                        // A rank of zero or below shows 1 as the next rank; otherwise it is one
                        // higher, so rank 2 shows 3.
                        int nextRank = currentRank <= 0 ? 1 : (currentRank + 1);
                        int needed = BossPassiveEngine.GetTrophiesNeededForNextRank(currentRank);
                        __result += string.Format(ModLanguage.Text("\n<color=#FFD700>[E] Ofrendar Trofeo de Jefe para consagrar Rango {0}/3 (Requiere {1}x {2} - Llevas {3})</color>"), nextRank, needed, prefab, total);
                    } else {
                        // Rank 3 is the cap, so a finished pact shows a mastery line instead of a
                        // cost.
                        __result += "\n<color=#55FF88>👑 " + BossPassiveEngine.GetBossName(bossKey) + ModLanguage.Text(": Maestría Suprema Consagrada (Rango 3/3)</color>");
                    }
                }
            }

            if (!TameMateConfig.ReadinessAltarHover.Value) return;
            // The hint depends on the biome at the altar's position, not the player's, and is
            // skipped when the config toggle is off.
            string seriesAltarHint = BiomeReadinessEngine.GetAltarHoverText(SupremeTierEngine.GetBiomeAt(__instance.transform.position));
            if (!string.IsNullOrEmpty(seriesAltarHint)) {
                __result += seriesAltarHint;
            }
        }
    }

    [HarmonyPatch(typeof(OfferingBowl), "Interact")]
    internal static class OfferingBowlInteractPatch {
        /// <summary>
        /// Returning false skips the vanilla Interact. Any case this patch does not handle returns
        /// true, so normal summoning and other players' interactions still go through.
        /// </summary>
        static bool Prefix(OfferingBowl __instance, Humanoid user, bool hold, bool alt) {
            if (!__instance) return true;
            if (!(user is Player player) || player != Player.m_localPlayer) return true;

            // The ocean altar only takes over once the player holds at least two serpent trophies.
            // With fewer, control falls through to the boss-trophy check and then to vanilla.
            if (__instance.name.IndexOf("TM_OceanAltar", StringComparison.OrdinalIgnoreCase) >= 0) {
                Inventory inv = player.GetInventory();
                if (inv != null && inv.CountItems("TrophySerpent") >= 2) {
                    OceanBossEngine.TrySummonInOcean(player, __instance.transform.position);
                    return false;
                }
            }

            string bossKey = BossPassiveEngine.ResolveBossKey(__instance.m_setGlobalKey);
            if (string.IsNullOrEmpty(bossKey) && __instance.m_bossItem != null) {
                bossKey = BossPassiveEngine.ResolveBossKey(__instance.m_bossItem.name);
            }

            if (!string.IsNullOrEmpty(bossKey)) {
                int currentRank = BossPassiveEngine.GetActiveRank(player, bossKey);
                if (currentRank < 3) {
                    // The trophy count is checked here before the engine call, so a press without
                    // enough trophies reaches vanilla Interact untouched.
                    if (BossPassiveEngine.CountBossTrophies(player, bossKey) >= BossPassiveEngine.GetTrophiesNeededForNextRank(currentRank)) {
                        // If the offer fails, vanilla Interact still runs.
                        if (BossPassiveEngine.TryOfferTrophyForUpgrade(player, bossKey)) {
                            return false;
                        }
                    }
                }
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(ItemStand), "GetHoverText")]
    internal static class ItemStandHoverPatch {
        static void Postfix(ItemStand __instance, ref string __result) {
            // Both item stand patches hand off to PassiveRuntime0736, which may append to or
            // replace the hover text through the ref parameter.
            PassiveRuntime0736.StandHover(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(ItemStand), "Interact")]
    internal static class ItemStandInteractPatch {
        static bool Prefix(ItemStand __instance, Humanoid user, bool hold, bool alt) {
            // The runtime's return value decides whether vanilla ItemStand.Interact runs.
            return PassiveRuntime0736.StandPrefix(__instance, user, hold, alt);
        }
    }

    [HarmonyPatch(typeof(Chat), "InputText")]
    internal static class ChatInputPatch {
        /// <summary>
        /// Intercepts chat input before it is sent. Each handled command clears the input box and
        /// returns false, so the command text is never posted as a chat message.
        /// </summary>
        static bool Prefix(Chat __instance) {
            if (__instance == null || __instance.m_input == null) return true;
            string text = __instance.m_input.text;
            if (string.IsNullOrEmpty(text)) return true;

            // Trimming first lets "  /pactos " match the exact-equality checks below.
            text = text.Trim();

            if (text.Equals("/pactos", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("/bosses", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("/pasivas", StringComparison.OrdinalIgnoreCase)) {
                BossPassiveEngine.PrintAllPassivesToChat(Player.m_localPlayer);
                __instance.m_input.text = "";
                return false;
            }

            if (text.StartsWith("/consagrar ", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("/pacto ", StringComparison.OrdinalIgnoreCase)) {
                int space = text.IndexOf(' ');
                // The argument is everything after the first space, so "/pacto The Elder" passes
                // "The Elder". The trailing space in the prefix check ensures such a space exists.
                string keyOrName = text.Substring(space + 1).Trim();
                BossPassiveEngine.TryOfferViaCommand(Player.m_localPlayer, keyOrName);
                __instance.m_input.text = "";
                return false;
            }

            // This prefix match also accepts longer words that start with the command. With no
            // space the whole text is the command, and the guidebook opens instead of the
            // difficulty changing.
            if (text.StartsWith("/dificultad", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("/difficulty", StringComparison.OrdinalIgnoreCase)) {
                int space = text.IndexOf(' ');
                if (space > 0) {
                    string diffStr = text.Substring(space + 1).Trim();
                    GameDifficulty newDiff;
                    // An unrecognised argument leaves the difficulty unchanged and shows usage
                    // text, but only if a local player exists.
                    if (DifficultyManager.TryParseDifficulty(diffStr, out newDiff)) {
                        DifficultyManager.SetDifficulty(newDiff, true);
                    } else if (Player.m_localPlayer) {
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModLanguage.Text("Uso: /dificultad <facil|normal|dificil|supreme>"));
                    }
                } else {
                    TameMateGuidebook.Open();
                }
                __instance.m_input.text = "";
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class PlayerUpdatePatch {
        /// <summary>
        /// Static, so the welcome runs once per loaded process, not once per world or character.
        /// </summary>
        static bool s_welcomeShown;

        static void Postfix(Player __instance) {
            // Only the living local player gets the welcome and the regen ticks; dead players skip
            // both.
            if (__instance == null || __instance != Player.m_localPlayer || __instance.IsDead()) return;

            if (!s_welcomeShown) {
                s_welcomeShown = true;
                TameMateGuidebook.RegisterValheimCompendiumLore();
                TameMateRavenAdvice.TriggerWelcomeAdvice();
                __instance.Message(MessageHud.MessageType.Center, ModLanguage.Text("<color=#FFD700>⚔ ¡Bienvenido a TameMate 0.7.45!</color>\n<size=15>Pulsa <color=#55FF88>[F11]</color> para seleccionar tu Dificultad Global o consultar la Guía del Códice.</size>"));
            }

            // Regen is throttled to one tick per second of game time, so each value below is an
            // amount per second. The timer is shared static state, read after the welcome so the
            // first frame can still greet the player.
            if (Time.time < nextRegenTick) return;
            nextRegenTick = Time.time + 1f;

            // Each source heals on its own and only while health is below max. Several pacts can
            // stack within one tick.
            float greydwarfHeal = BossPassiveEngine.GetGreydwarfLordPassiveHealing(__instance);
            if (greydwarfHeal > 0f && __instance.GetHealth() < __instance.GetMaxHealth()) {
                __instance.Heal(greydwarfHeal);
            }

            float vrykolathasRegen = BossPassiveEngine.GetVrykolathasNightHealthRegenBonus(__instance);
            if (vrykolathasRegen > 0f && __instance.GetHealth() < __instance.GetMaxHealth()) {
                // The Vrykolathas bonus is scaled by 1.5, so a bonus of 2 heals 3 health per
                // second.
                __instance.Heal(vrykolathasRegen * 1.5f, false);
            }

            float neckRegen = BossPassiveEngine.GetNeckLordHealthRegenBonus(__instance);
            if (neckRegen > 0f && __instance.GetHealth() < __instance.GetMaxHealth()) {
                __instance.Heal(neckRegen * 1.0f, false);
            }

            float queenEitr = BossPassiveEngine.GetQueenEitrRegenMultiplier(__instance);
            // Only the part above 1 counts, times 1.5: a multiplier of 1.2 adds 0.3 eitr per
            // second. The 1.001 threshold ignores multipliers that are effectively 1.
            if (queenEitr > 1.001f && __instance.GetEitr() < __instance.GetMaxEitr()) {
                __instance.AddEitr((queenEitr - 1f) * 1.5f);
            }
        }

        static float nextRegenTick;
    }

    [HarmonyPatch(typeof(Vegvisir), "GetHoverText")]
    internal static class VegvisirHoverPatch {
        static void Postfix(Vegvisir __instance, ref string __result) {
            if (__instance == null || !TameMateConfig.ReadinessAltarHover.Value) return;
            // Same biome readiness hint as the offering bowl, using the Vegvisir's position.
            string seriesVegvisirHint = BiomeReadinessEngine.GetAltarHoverText(SupremeTierEngine.GetBiomeAt(__instance.transform.position));
            if (!string.IsNullOrEmpty(seriesVegvisirHint)) {
                __result += seriesVegvisirHint;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentRunStaminaModifier")]
    internal static class PlayerRunStaminaPatch {
        static void Postfix(Player __instance, ref float __result) {
            if (__instance == null) return;
            // The discount is a fraction. 0.25 cuts the equipment run-stamina modifier to 75% of
            // its value; zero or negative leaves it unchanged.
            float discount = BossPassiveEngine.GetEikthyrStaminaDiscount(__instance);
            if (discount > 0f) __result *= (1f - discount);
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentJumpStaminaModifier")]
    internal static class PlayerJumpStaminaPatch {
        static void Postfix(Player __instance, ref float __result) {
            if (__instance == null) return;
            // Jump stamina uses the same Eikthyr discount as running.
            float discount = BossPassiveEngine.GetEikthyrStaminaDiscount(__instance);
            if (discount > 0f) __result *= (1f - discount);
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentSwimStaminaModifier")]
    internal static class PlayerSwimStaminaPatch {
        static void Postfix(Player __instance, ref float __result) {
            if (__instance == null) return;
            float oceanDiscount = BossPassiveEngine.GetOceanSwimStaminaDiscount(__instance);
            // The two discounts multiply rather than add, and the Neck Lord one is quartered. With
            // an ocean discount of 0.2 and a Neck Lord discount of 0.4 the modifier becomes result
            // × 0.8 × 0.9 = 0.72 of the original.
            if (oceanDiscount > 0f) __result *= (1f - oceanDiscount);

            float neckDiscount = BossPassiveEngine.GetNeckLordWetStaminaDiscount(__instance);
            if (neckDiscount > 0f) __result *= (1f - (neckDiscount * 0.25f));
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentDodgeStaminaModifier")]
    internal static class PlayerDodgeStaminaPatch {
        static void Postfix(Player __instance, ref float __result) {
            if (__instance == null) return;
            // Only dodge stamina is reduced by the Seeker Lord discount.
            float discount = BossPassiveEngine.GetSeekerLordDodgeStaminaDiscount(__instance);
            if (discount > 0f) __result *= (1f - discount);
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentAttackStaminaModifier")]
    internal static class PlayerAttackStaminaPatch {
        static void Postfix(Player __instance, ref float __result) {
            if (__instance == null) return;
            float discount = BossPassiveEngine.GetModerBowStaminaDiscount(__instance);
            // The Moder discount applies only while the current weapon is a bow. Other weapons and
            // bare hands keep the original modifier.
            if (discount > 0f && __instance.GetCurrentWeapon() != null && __instance.GetCurrentWeapon().m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow) {
                __result *= (1f - discount);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "GetJogSpeedFactor")]
    internal static class PlayerJogSpeedPatch {
        static void Postfix(Player __instance, ref float __result) {
            if (__instance == null) return;
            // Jog and run speed use the same combined multiplier, so one value from the engine
            // scales both.
            __result *= BossPassiveEngine.GetCombinedSpeedMultiplier(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "GetRunSpeedFactor")]
    internal static class PlayerRunSpeedPatch {
        static void Postfix(Player __instance, ref float __result) {
            if (__instance == null) return;
            __result *= BossPassiveEngine.GetCombinedSpeedMultiplier(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
    internal static class PlayerCarryWeightPatch {
        static void Postfix(Player __instance, ref float __result) {
            if (__instance == null) return;
            // A flat addition to max carry weight, applied after vanilla's own bonuses.
            __result += BossPassiveEngine.GetFaderCarryWeightBonus(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetMaxStamina))]
    internal static class PlayerGetMaxStaminaPatch {
        static void Postfix(ref float __result) {
            // Applies to every Player, not only the local one, and adds only when the difficulty
            // grants a positive amount.
            float extraBase = DifficultyManager.ExtraBaseStamina;
            if (extraBase > 0f) {
                __result += extraBase;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "StartGuardianPower")]
    internal static class PlayerStartGuardianPowerPatch {
        /// <summary>
        /// For the local player with any guardian power selected, activation is blocked and
        /// replaced by a pact message. Vanilla StartGuardianPower never runs for them, so no timed
        /// buff or cooldown starts.
        /// </summary>
        static bool Prefix(Player __instance) {
            if (__instance == null || __instance != Player.m_localPlayer) return true;

            string gpName = __instance.GetGuardianPowerName();
            if (!string.IsNullOrEmpty(gpName)) {
                string bossKey = BossPassiveEngine.ResolveBossKey(gpName);
                string bossName = BossPassiveEngine.GetBossName(bossKey);
                int rank = BossPassiveEngine.GetActiveRank(__instance, bossKey);
                __instance.Message(MessageHud.MessageType.Center, string.Format(ModLanguage.Text("<color=#55FF88>✨ ¡Pacto con {0} (Rango {1}/3)!\nEs una BENDICIÓN PASIVA permanente activa al 100% (sin tiempo de recarga).</color>"), bossName, rank));
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Player), "GetGuardianPowerHUD")]
    internal static class PlayerGetGuardianPowerHUDPatch {
        /// <summary>
        /// Forcing the cooldown to zero keeps the HUD from showing a recharge timer for a power
        /// that is never activated.
        /// </summary>
        static void Postfix(Player __instance, ref float cooldown) {
            if (__instance != null && !string.IsNullOrEmpty(__instance.GetGuardianPowerName())) {
                cooldown = 0f;
            }
        }
    }

    [HarmonyPatch(typeof(Hud), "UpdateGuardianPower")]
    internal static class HudUpdateGuardianPowerPatch {
        static string s_lastGpName;
        static string s_lastBossKey;
        /// <summary>
        /// One label per rank 0 to 3. The labels are built once, when the class is first
        /// initialised.
        /// </summary>
        static readonly string[] s_gpLabels = new string[] {
            ModLanguage.Text("<color=#55FF88>Pasivo R0 (100%)</color>"),
            ModLanguage.Text("<color=#55FF88>Pasivo R1 (100%)</color>"),
            ModLanguage.Text("<color=#55FF88>Pasivo R2 (100%)</color>"),
            ModLanguage.Text("<color=#55FF88>Pasivo R3 (100%)</color>")
        };

        static void Postfix(Hud __instance, Player player) {
            if (__instance == null || player == null || player != Player.m_localPlayer) return;

            if (__instance.m_gpRoot != null && __instance.m_gpRoot.gameObject.activeSelf && __instance.m_gpCooldown != null) {
                string gpName = player.GetGuardianPowerName();
                if (!string.IsNullOrEmpty(gpName)) {
                    // The boss key is resolved only when the power name changes, which avoids a
                    // lookup every frame.
                    if (gpName != s_lastGpName) {
                        s_lastGpName = gpName;
                        s_lastBossKey = BossPassiveEngine.ResolveBossKey(gpName);
                    }
                    // Clamping keeps the index inside the four-element label array even if the
                    // engine returns a rank below 0 or above 3.
                    int rank = Mathf.Clamp(BossPassiveEngine.GetActiveRank(player, s_lastBossKey), 0, 3);
                    string label = s_gpLabels[rank];
                    // The text is written only when it differs, which avoids reassigning the TMP
                    // text every frame.
                    if (__instance.m_gpCooldown.text != label) {
                        __instance.m_gpCooldown.text = label;
                    }
                }
            }
        }
    }

    static class SeasonBridge {
        static WorldSeason s_cachedSeason;
        static float s_nextSeasonCheck;

        /// <summary>
        /// The season is re-read from global keys at most every two seconds and cached in between.
        /// Without a ZoneSystem it returns Unknown and leaves the cache untouched.
        /// </summary>
        internal static WorldSeason CurrentSeason {
            get {
                if (ZoneSystem.instance == null) return WorldSeason.Unknown;
                float now = Time.time;
                if (now < s_nextSeasonCheck) return s_cachedSeason;
                s_nextSeasonCheck = now + 2f;

                // If several season keys are set, the first match wins in the order winter,
                // spring, summer, fall.
                if (ZoneSystem.instance.GetGlobalKey("Season_Winter")) s_cachedSeason = WorldSeason.Winter;
                else if (ZoneSystem.instance.GetGlobalKey("Season_Spring")) s_cachedSeason = WorldSeason.Spring;
                else if (ZoneSystem.instance.GetGlobalKey("Season_Summer")) s_cachedSeason = WorldSeason.Summer;
                else if (ZoneSystem.instance.GetGlobalKey("Season_Fall")) s_cachedSeason = WorldSeason.Fall;
                else s_cachedSeason = WorldSeason.Unknown;

                return s_cachedSeason;
            }
        }

        /// <summary>
        /// Each multiplier is 1 outside its matching season, so callers can always multiply by it.
        /// </summary>
        internal static float XpMultiplier { get { return CurrentSeason == WorldSeason.Spring ? 1.25f : 1f; } }
        internal static float MountSpeedMultiplier { get { return CurrentSeason == WorldSeason.Summer ? 1.10f : 1f; } }
        internal static float LootRadiusMultiplier { get { return CurrentSeason == WorldSeason.Fall ? 1.50f : 1f; } }
        internal static float FoodConsumptionMultiplier { get { return CurrentSeason == WorldSeason.Winter ? 1.20f : 1f; } }

        internal static void ApplySeasonalAttackBonus(Character attacker, HitData hit) {
            if (!attacker || hit == null) return;
            // The bonus is based on the total before the extra damage is added. In winter a
            // 100-damage hit gains 10 frost, so its total becomes 110.
            float dmgTotal = hit.GetTotalDamage();
            if (dmgTotal <= 0f) return;

            switch (CurrentSeason) {
                case WorldSeason.Winter: hit.m_damage.m_frost += dmgTotal * 0.10f; break;
                case WorldSeason.Summer: hit.m_damage.m_fire += dmgTotal * 0.10f; break;
                case WorldSeason.Fall: hit.m_damage.m_slash += dmgTotal * 0.05f; break;
                case WorldSeason.Spring: hit.m_damage.m_blunt += dmgTotal * 0.05f; break;
            }
        }

        /// <summary>
        /// Returns an empty string for a null character or an unknown season, so callers can append
        /// it without checks.
        /// </summary>
        internal static string Describe(Character c) {
            if (!c) return "";
            switch (CurrentSeason) {
                case WorldSeason.Winter: return ModLanguage.Text("<color=#A0E0FF>❄\uFE0F Invierno:</color> Pelaje escarchado (+10% daño gélido y resistencia)");
                case WorldSeason.Spring: return ModLanguage.Text("<color=#A0FFA0>🌱 Primavera:</color> Fertilidad (+25% XP y vitalidad)");
                case WorldSeason.Summer: return ModLanguage.Text("<color=#FFA040>☀\uFE0F Verano:</color> Furia solar (+10% velocidad y daño ígneo)");
                case WorldSeason.Fall: return ModLanguage.Text("<color=#FFD070>🍂 Otoño:</color> Cosecha (recolección montada +50% radio)");
                default: return "";
            }
        }
    }
}

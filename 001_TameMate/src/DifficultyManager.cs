/*
 * Applies a chosen difficulty preset to the mod's own static multipliers and config entries, to
 * the game's world-rate statics and zone global keys, and to other loaded plugins' config entries
 * and .cfg files. SetDifficulty checks authority, stores the preset in config and calls
 * ApplyDifficultyPreset, which picks per-preset constants and hands them to SetTameMateValues,
 * ApplyValheimWorldRates and SyncExternalMods. ApplyValheimWorldRates caches the world rates in
 * static target fields. Harmony postfixes on Game.UpdateWorldRates and ZoneSystem.Start push those
 * cached values again, so the game's own recomputation does not leave them replaced. A static flag
 * stops re-entry while config writes raise change events. Two extra prefixes skip tail updates and
 * portal registration while the game or zone system instances are missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TameMate
{
    /// <summary>
    /// All state here is static, so one preset's values are active for the whole process at a time.
    /// </summary>
    public static class DifficultyManager
    {
        /// <summary>
        /// These initializers hold only until a preset is applied. Each of the four preset cases
        /// overwrites all six, setting both player damage multipliers to 1.00 and ExtraBaseStamina
        /// to 0.
        /// </summary>
        public static float PlayerDamageDealtMultiplier { get; private set; } = 1.0f;
        public static float PlayerDamageTakenMultiplier { get; private set; } = 1.0f;
        public static float WildTierStatScale { get; private set; } = 0.75f;
        public static float LootBonusMultiplier { get; private set; } = 1.50f;
        public static float TamingRequirementScale { get; private set; } = 0.85f;
        public static float ExtraBaseStamina { get; private set; } = 15.0f;

        // Protección contra bucles de actualización de evento de Configuración de BepInEx
        private static bool s_updatingConfig = false;

        // Valores globales cacheados para mantenerlos inyectados en Game.UpdateWorldRates
        private static float s_targetPlayerDmg = 1.0f;
        /// <summary>
        /// Cached world-rate targets, written only by ApplyValheimWorldRates. They keep their
        /// neutral defaults of 1.0 and false until the first preset is applied, and are read by
        /// both the rate re-push and the zone-key sync.
        /// </summary>
        private static float s_targetEnemyDmg = 1.0f;
        private static float s_targetResourceRate = 1.0f;
        private static float s_targetCarryWeightRate = 1.0f;
        private static float s_targetStaminaRate = 1.0f;
        private static float s_targetStaminaRegenRate = 1.0f;
        private static float s_targetDurabilityRate = 1.0f;
        private static float s_targetSkillReductionRate = 1.0f;
        private static bool s_targetTeleportAll = false;
        private static bool s_targetDeathKeepEquip = false;

        /// <summary>
        /// Falls back to Normal when the config entry has not been bound yet.
        /// </summary>
        public static GameDifficulty Current => TameMateConfig.DifficultyPreset?.Value ?? GameDifficulty.Normal;

        /// <summary>Refuerzo enemigos de bioma por nivel Ascendido (+5/15/25/40% por paso, según dificultad).</summary>
        public static float AscendedBiomeStepBonus =>
            Current switch
            {
                GameDifficulty.Facil => 0.05f,
                GameDifficulty.Normal => 0.15f,
                GameDifficulty.Dificil => 0.25f,
                GameDifficulty.Supreme => 0.40f,
                _ => 0.15f,
            };

        /// <summary>
        /// The bonus grows linearly per ascension step: on Dificil at level 3 the result is 1 +
        /// 0.25 × 3 = 1.75. A level of 0 or below gives a neutral 1.
        /// </summary>
        public static float GetAscendedBiomeDamageMultiplier(int ascensionLevel)
        {
            if (ascensionLevel <= 0)
                return 1f;
            return 1f + AscendedBiomeStepBonus * ascensionLevel;
        }

        /// <summary>Compat: multiplicador del paso 1 de Ascendido (biomas).</summary>
        public static float AscendedBiomeWildMultiplier =>
            GetAscendedBiomeDamageMultiplier(1);

        /// <summary>
        /// The on-disk rewrite runs before the preset, so those two keys are forced even if
        /// applying the preset fails later. The preset is applied silently, without a center
        /// message.
        /// </summary>
        public static void Init()
        {
            ApplyCrimsonBloodHotfixOnDisk();
            ApplyDifficultyPreset(Current, false);
        }

        /// <summary>
        /// Values outside the four cases get the Normal label whatever the english flag is. For
        /// Normal and Supreme, both languages return the same text.
        /// </summary>
        public static string GetDisplayName(GameDifficulty preset, bool english = false)
        {
            switch (preset)
            {
                case GameDifficulty.Facil:
                    return english ? "🟢 Easy (Fácil)" : "🟢 Fácil";
                case GameDifficulty.Normal:
                    return english ? "🟡 Normal" : "🟡 Normal";
                case GameDifficulty.Dificil:
                    return english ? "🟠 Hard (Difícil)" : "🟠 Difícil";
                case GameDifficulty.Supreme:
                    return english ? "🔴 Supreme" : "🔴 Supreme";
                default:
                    return "🟡 Normal";
            }
        }

        public static string GetSummaryDescription(GameDifficulty preset, bool english = false)
        {
            return TameMate.SoldaVia.GlobalBalance.Summary((int)preset, english);
        }

        /// <summary>
        /// result is Normal even when parsing fails, so callers must check the return value. The
        /// input is trimmed and lowercased invariantly, so "  HARD " parses as Dificil. The digits
        /// 0 to 3 map to the presets in enum order.
        /// </summary>
        public static bool TryParseDifficulty(string input, out GameDifficulty result)
        {
            result = GameDifficulty.Normal;
            if (string.IsNullOrWhiteSpace(input)) return false;

            string lower = input.Trim().ToLowerInvariant();
            if (lower == "facil" || lower == "fácil" || lower == "easy" || lower == "0") { result = GameDifficulty.Facil; return true; }
            if (lower == "normal" || lower == "medio" || lower == "medium" || lower == "1") { result = GameDifficulty.Normal; return true; }
            if (lower == "dificil" || lower == "difícil" || lower == "hard" || lower == "2") { result = GameDifficulty.Dificil; return true; }
            if (lower == "supreme" || lower == "supremo" || lower == "extremo" || lower == "extreme" || lower == "3") { result = GameDifficulty.Supreme; return true; }
            return false;
        }

        /// <summary>
        /// With no ZNet instance the local process is treated as having authority. Otherwise only
        /// the host or an admin qualifies.
        /// </summary>
        public static bool HasAuthority()
        {
            if (ZNet.instance == null) return true;
            return ZNet.instance.LocalPlayerIsAdminOrHost();
        }

        /// <summary>
        /// This is the entry point for changing difficulty. It shows a center-screen refusal to
        /// players without authority. It returns immediately while another config update is in
        /// progress, which keeps config change events from looping back into it.
        /// </summary>
        public static void SetDifficulty(GameDifficulty preset, bool notifyPlayer = true)
        {
            if (s_updatingConfig) return;

            if (!HasAuthority())
            {
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "<color=#FF5555>🛡 Solo el anfitrión o administrador del servidor puede modificar la dificultad global.</color>");
                return;
            }

            // Config is only written and saved when the stored preset differs. The preset is
            // re-applied either way, so choosing the current difficulty still refreshes every
            // value.
            if (TameMateConfig.DifficultyPreset != null && TameMateConfig.DifficultyPreset.Value != preset)
            {
                // Writing Value can raise the entry's change event. With the flag set, any
                // SetDifficulty or ApplyDifficultyPreset reached from that event stops early, and
                // the explicit apply below does the work once.
                s_updatingConfig = true;
                try
                {
                    TameMateConfig.DifficultyPreset.Value = preset;
                    Plugin.Instance?.Config?.Save();
                }
                finally
                {
                    s_updatingConfig = false;
                }
            }

            ApplyDifficultyPreset(preset, notifyPlayer);
        }

        /// <summary>
        /// Per-preset constants flow to three sinks: the tame settings, then the world rates, then
        /// the external plugins. The guard flag stays set for the whole run so the many config
        /// writes cannot restart this method.
        /// </summary>
        public static void ApplyDifficultyPreset(GameDifficulty preset, bool notifyPlayer = false)
        {
            // This runs before the re-entry check, so a nested call triggered by a config change
            // still updates the selection even though it applies nothing else.
            TameMate.SoldaVia.GlobalBalance.Select((int)preset);

            if (s_updatingConfig) return;
            s_updatingConfig = true;

            try
            {
                // An enum value outside these four cases matches nothing. The collider strip, the
                // log and the notification still run, but no values change.
                switch (preset)
                {
                    case GameDifficulty.Facil:
                        PlayerDamageDealtMultiplier = 1.00f;
                        PlayerDamageTakenMultiplier = 1.00f;
                        WildTierStatScale = 0.50f;
                        LootBonusMultiplier = 2.00f;
                        TamingRequirementScale = 0.50f;
                        ExtraBaseStamina = 0.0f;

                        // The positional arguments are, in order: XP ×2.0, taming 900 s (stored as
                        // 15 minutes), subdue at 45% health, ProtectTames off, 30 s recovery, a
                        // 40% damage floor, parry ×2.5, blood moon off every 7 days at ×1.15, a 3%
                        // undead chance, and drop caps of 8 and 14.
                        SetTameMateValues(2.0f, 900.0f, 0.45f, false, 30f, 0.40f, 2.5f, false, 7, 1.15f, 0.03f, faunaCap: 8, beastCap: 14);
                        // The order is player damage, enemy damage, resources, carry weight,
                        // stamina, stamina regen, durability, skill reduction, teleport-all and
                        // keep-equipment-on-death. This easiest preset alone sets skill reduction
                        // to 0 and enables both flags.
                        ApplyValheimWorldRates(0.90f, 0.90f, 2.0f, 1.5f, 1.0f, 1.0f, 0.50f, 0.00f, true, true);
                        
                        SyncExternalMods(
                            bleedEnabled: false, bleedPerTick: 0.15f, epicMmoRateExp: 1.5f, epicMmoLossExp: false,
                            epicMmoPointsPerLevel: 5, starMaxLevel: 3, cataclysmDamage: 3.0f, biomeLordCharges: 8, 
                            mmoHealth: 0, mmoStamina: 1.10f, mmoStaminaReg: 0.50f, mmoEitr: 0, mmoWeight: 50f, mmoAllowEitrWithoutFood: false
                        );
                        TameMate.SoldaVia.GlobalBalance.ApplyPreset((int)preset);
                        TameMate.SoldaVia.GuideEvents.Difficulty((int)preset, notifyPlayer);
                        break;

                    case GameDifficulty.Normal:
                        PlayerDamageDealtMultiplier = 1.00f;
                        PlayerDamageTakenMultiplier = 1.00f;
                        WildTierStatScale = 1.00f;
                        LootBonusMultiplier = 1.50f;
                        TamingRequirementScale = 0.85f;
                        ExtraBaseStamina = 0.0f;
                        
                        SetTameMateValues(1.35f, 900.0f, 0.35f, false, 45f, 0.32f, 2.0f, true, 5, 1.25f, 0.05f, faunaCap: 5, beastCap: 9);
                        // On the server these become global key values of 88 for player damage and
                        // 115 for enemy damage, because the rates are scaled by 100.
                        ApplyValheimWorldRates(0.88f, 1.15f, 1.5f, 1.25f, 1.0f, 1.0f, 1.00f, 1.00f, true, false);
                        
                        SyncExternalMods(
                            bleedEnabled: false, bleedPerTick: 0.2f, epicMmoRateExp: 1.25f, epicMmoLossExp: false,
                            epicMmoPointsPerLevel: 5, starMaxLevel: 5, cataclysmDamage: 5.0f, biomeLordCharges: 6, 
                            mmoHealth: 0, mmoStamina: 1.0f, mmoStaminaReg: 0.4f, mmoEitr: 0, mmoWeight: 25f, mmoAllowEitrWithoutFood: false
                        );
                        TameMate.SoldaVia.GlobalBalance.ApplyPreset((int)preset);
                        TameMate.SoldaVia.GuideEvents.Difficulty((int)preset, notifyPlayer);
                        break;

                    case GameDifficulty.Dificil:
                        PlayerDamageDealtMultiplier = 1.00f;
                        PlayerDamageTakenMultiplier = 1.00f;
                        WildTierStatScale = 1.00f;
                        LootBonusMultiplier = 1.25f;
                        TamingRequirementScale = 1.00f;
                        ExtraBaseStamina = 0.0f;
                        
                        SetTameMateValues(1.15f, 900.0f, 0.25f, false, 60f, 0.25f, 2.0f, true, 4, 1.45f, 0.07f, faunaCap: 4, beastCap: 8);
                        ApplyValheimWorldRates(0.80f, 1.65f, 1.25f, 1.10f, 1.0f, 1.0f, 1.00f, 1.00f, false, false);
                        
                        SyncExternalMods(
                            bleedEnabled: true, bleedPerTick: 0.2f, epicMmoRateExp: 1.1f, epicMmoLossExp: true,
                            epicMmoPointsPerLevel: 5, starMaxLevel: 8, cataclysmDamage: 7.0f, biomeLordCharges: 5, 
                            mmoHealth: 0, mmoStamina: 0.9f, mmoStaminaReg: 0.35f, mmoEitr: 0, mmoWeight: 10f, mmoAllowEitrWithoutFood: false
                        );
                        TameMate.SoldaVia.GlobalBalance.ApplyPreset((int)preset);
                        TameMate.SoldaVia.GuideEvents.Difficulty((int)preset, notifyPlayer);
                        break;

                    case GameDifficulty.Supreme:
                        PlayerDamageDealtMultiplier = 1.00f;
                        PlayerDamageTakenMultiplier = 1.00f;
                        WildTierStatScale = 1.25f;
                        LootBonusMultiplier = 1.75f;
                        TamingRequirementScale = 1.00f;
                        ExtraBaseStamina = 0.0f;
                        
                        SetTameMateValues(1.60f, 900.0f, 0.20f, false, 75f, 0.22f, 2.25f, true, 3, 1.75f, 0.10f, faunaCap: 6, beastCap: 12);
                        ApplyValheimWorldRates(0.65f, 2.15f, 1.75f, 1.00f, 1.0f, 1.0f, 1.00f, 1.00f, false, false);
                        
                        SyncExternalMods(
                            bleedEnabled: true, bleedPerTick: 0.25f, epicMmoRateExp: 1.0f, epicMmoLossExp: true,
                            epicMmoPointsPerLevel: 5, starMaxLevel: 12, cataclysmDamage: 9.0f, biomeLordCharges: 5, 
                            mmoHealth: 0, mmoStamina: 0.8f, mmoStaminaReg: 0.30f, mmoEitr: 0, mmoWeight: 0f, mmoAllowEitrWithoutFood: false
                        );
                        TameMate.SoldaVia.GlobalBalance.ApplyPreset((int)preset);
                        TameMate.SoldaVia.GuideEvents.Difficulty((int)preset, notifyPlayer);
                        break;
                }

                // Runs after every apply, including when no case matched, so components already on
                // spawned characters are removed each time a preset is applied.
                StripCrimsonBloodBodyMarkColliders();

                Plugin.Log?.LogInfo($"[TameMate] Dificultad global aplicada: {preset} ({GetSummaryDescription(preset)})");

                if (notifyPlayer && Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, 
                        $"<color=#FFD700>⚔ Dificultad Global: {GetDisplayName(preset)}</color>\n" +
                        $"<size=15>{GetSummaryDescription(preset)}</size>");
                }
            }
            catch (Exception ex)
            {
                // An exception here leaves the preset partly applied: whatever ran before the
                // throw stays in effect. The finally block still clears the guard so later calls
                // are not blocked.
                Plugin.Log?.LogWarning($"[TameMate] Error aplicando preset de dificultad {preset}: {ex.Message}");
            }
            finally
            {
                s_updatingConfig = false;
            }
        }

        /// <summary>
        /// Does nothing without authority, so clients without host or admin rights never overwrite
        /// the mod's own config. Each entry is null-checked individually because any of them may be
        /// unbound.
        /// </summary>
        private static void SetTameMateValues(float xpMult, float tameSeconds, float subdueHp, bool protectTames, float recoverySecs, float minDamageRatio, float parryBonus, bool bloodMoonEnabled, int bloodMoonDays, float bloodMoonDmg, float undeadChance, int faunaCap, int beastCap)
        {
            if (!HasAuthority()) return;

            if (TameMateConfig.XpMultiplier != null) TameMateConfig.XpMultiplier.Value = xpMult;
            // The config stores minutes. 900 seconds becomes 15, and anything under 60 seconds is
            // clamped up to 1 minute.
            if (TameMateConfig.TamingMinutes != null) TameMateConfig.TamingMinutes.Value = Mathf.Max(1f, tameSeconds / 60f);
            if (TameMateConfig.CombatSubdueHealthThreshold != null) TameMateConfig.CombatSubdueHealthThreshold.Value = subdueHp;
            if (TameMateConfig.ProtectTames != null) TameMateConfig.ProtectTames.Value = protectTames;
            // The entry takes an integer, so fractional seconds are rounded, for example 44.6
            // becomes 45.
            if (TameMateConfig.RecoverySeconds != null) TameMateConfig.RecoverySeconds.Value = Mathf.RoundToInt(recoverySecs);
            if (TameMateConfig.MinimumDamageFloorPercent != null) TameMateConfig.MinimumDamageFloorPercent.Value = minDamageRatio;
            if (TameMateConfig.ParryRiposteMultiplier != null) TameMateConfig.ParryRiposteMultiplier.Value = parryBonus;
            if (TameMateConfig.BloodMoonEnabled != null) TameMateConfig.BloodMoonEnabled.Value = bloodMoonEnabled;
            if (TameMateConfig.BloodMoonIntervalDays != null) TameMateConfig.BloodMoonIntervalDays.Value = bloodMoonDays;
            if (TameMateConfig.BloodMoonDamageMultiplier != null) TameMateConfig.BloodMoonDamageMultiplier.Value = bloodMoonDmg;
            if (TameMateConfig.UndeadBaseChance != null) TameMateConfig.UndeadBaseChance.Value = undeadChance;
            if (TameMateConfig.MaxFaunaDrop != null) TameMateConfig.MaxFaunaDrop.Value = faunaCap;
            if (TameMateConfig.MaxCreatureDrop != null) TameMateConfig.MaxCreatureDrop.Value = beastCap;

            // One save after all writes, rather than one per entry.
            Plugin.Instance?.Config?.Save();
        }

        /// <summary>
        /// Writes the cached targets into the game's static rate fields. The UpdateWorldRates
        /// postfix calls it after the game recomputes its rates, so these values take the final
        /// word.
        /// </summary>
        public static void ReapplyWorldRates()
        {
            try
            {
                if (Game.instance != null)
                {
                    // Skipped while no Game instance exists. Any exception from these writes is
                    // swallowed so the combat step below still runs.
                    Game.m_playerDamageRate = s_targetPlayerDmg;
                    Game.m_enemyDamageRate = s_targetEnemyDmg;
                    Game.m_resourceRate = s_targetResourceRate;
                    Game.m_carryWeightRate = s_targetCarryWeightRate;
                    Game.m_staminaRate = s_targetStaminaRate;
                    Game.m_staminaRegenRate = s_targetStaminaRegenRate;
                    Game.m_durabilityRate = s_targetDurabilityRate;
                    Game.m_skillReductionRate = s_targetSkillReductionRate;
                }
            }
            catch { }

            // Runs even when Game.instance is null or the writes above threw.
            TameMate.SoldaVia.GlobalBalance.ApplyNativeCombat();
        }

        /// <summary>
        /// Pushes the cached targets, not fresh preset values, so calling it from ZoneSystem.Start
        /// reproduces the last applied preset.
        /// </summary>
        public static void SyncZoneSystemWithCurrentDifficulty()
        {
            SyncZoneSystemGlobalKeys(s_targetPlayerDmg, s_targetEnemyDmg, s_targetResourceRate, s_targetCarryWeightRate, s_targetStaminaRate, s_targetStaminaRegenRate, s_targetDurabilityRate, s_targetSkillReductionRate, s_targetTeleportAll, s_targetDeathKeepEquip);
            TameMate.SoldaVia.GlobalBalance.SyncNativeCombat();
        }

        /// <summary>
        /// The targets must be cached before both calls below, because each of them reads the
        /// static fields rather than these parameters.
        /// </summary>
        private static void ApplyValheimWorldRates(float playerDmg, float enemyDmg, float resourceRate, float carryWeightRate, float staminaRate, float staminaRegenRate, float durabilityRate, float skillReductionRate, bool teleportAll, bool deathKeepEquip)
        {
            s_targetPlayerDmg = playerDmg;
            s_targetEnemyDmg = enemyDmg;
            s_targetResourceRate = resourceRate;
            s_targetCarryWeightRate = carryWeightRate;
            s_targetStaminaRate = staminaRate;
            s_targetStaminaRegenRate = staminaRegenRate;
            s_targetDurabilityRate = durabilityRate;
            s_targetSkillReductionRate = skillReductionRate;
            s_targetTeleportAll = teleportAll;
            s_targetDeathKeepEquip = deathKeepEquip;

            ReapplyWorldRates();
            SyncZoneSystemWithCurrentDifficulty();
        }

        /// <summary>
        /// Float rates are stored as global keys scaled to percent. The two flags become keys that
        /// are present or absent.
        /// </summary>
        private static void SyncZoneSystemGlobalKeys(float playerDmg, float enemyDmg, float resourceRate, float carryWeightRate, float staminaRate, float staminaRegenRate, float durabilityRate, float skillReductionRate, bool teleportAll, bool deathKeepEquip)
        {
            try
            {
                if (ZoneSystem.instance == null) return;
                // Connected clients return here, so only a server, or a process without
                // networking, changes global keys.
                if (ZNet.instance != null && !ZNet.instance.IsServer()) return;

                // A rate of 1.65 becomes a key value of 165, and 0.00 becomes 0.
                ZoneSystem.instance.SetGlobalKey(GlobalKeys.PlayerDamage, playerDmg * 100f);
                ZoneSystem.instance.SetGlobalKey(GlobalKeys.EnemyDamage, enemyDmg * 100f);
                ZoneSystem.instance.SetGlobalKey(GlobalKeys.ResourceRate, resourceRate * 100f);
                ZoneSystem.instance.SetGlobalKey(GlobalKeys.CarryWeight, carryWeightRate * 100f);
                ZoneSystem.instance.SetGlobalKey(GlobalKeys.Stamina, staminaRate * 100f);
                ZoneSystem.instance.SetGlobalKey(GlobalKeys.StaminaRegen, staminaRegenRate * 100f);
                ZoneSystem.instance.SetGlobalKey(GlobalKeys.Durability, durabilityRate * 100f);
                ZoneSystem.instance.SetGlobalKey(GlobalKeys.SkillReduction, skillReductionRate * 100f);

                // The flag keys carry no value. Removing them when the flag is false is what turns
                // the setting back off after an easier preset.
                if (teleportAll) ZoneSystem.instance.SetGlobalKey(GlobalKeys.TeleportAll);
                else ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.TeleportAll);

                if (deathKeepEquip) ZoneSystem.instance.SetGlobalKey(GlobalKeys.DeathKeepEquip);
                else ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.DeathKeepEquip);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogDebug($"[TameMate] Nota sincronizando ZoneSystem GlobalKeys: {ex.Message}");
            }
        }

        /// <summary>
        /// Two passes: loaded plugins get their live ConfigFile entries changed and saved, then
        /// known .cfg files are edited as text. The text edit works even if that plugin never
        /// loaded, as long as its file exists.
        /// </summary>
        private static void SyncExternalMods(bool bleedEnabled, float bleedPerTick, float epicMmoRateExp, bool epicMmoLossExp, int epicMmoPointsPerLevel, int starMaxLevel, float cataclysmDamage, int biomeLordCharges, float mmoHealth, float mmoStamina, float mmoStaminaReg, float mmoEitr, float mmoWeight, bool mmoAllowEitrWithoutFood)
        {
            // Computed before the write gate, and only used by the on-disk pass further down.
            int bossStars = TameMate.SoldaVia.GlobalBalance.BossStarsForCap(starMaxLevel);
            // When the balance gate refuses, neither pass runs.
            if (!TameMate.SoldaVia.GlobalBalance.MayWriteExternal()) return;

            // 1. Aplicación vía BepInEx ConfigFile en memoria para mods activos con actualización dinámica
            try
            {
                if (BepInEx.Bootstrap.Chainloader.PluginInfos != null)
                {
                    // Plugin ids are matched by case-insensitive substring, and only the first
                    // matching branch applies to each plugin.
                    foreach (var kvp in BepInEx.Bootstrap.Chainloader.PluginInfos)
                    {
                        var info = kvp.Value;
                        if (info?.Instance?.Config == null) continue;
                        string id = kvp.Key ?? "";
                        var cfg = info.Instance.Config;

                        if (id.IndexOf("crimsonblood", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // Apart from the two bleed values, these entries get the same
                            // constants in every preset.
                            SetConfigEntryValue(cfg, "3 - Decals & Splatters", "EnableWoundBodyMarks", false);
                            SetConfigEntryValue(cfg, "3 - Decals & Splatters", "MaximumPersistentSurfaceSplats", 80);
                            SetConfigEntryValue(cfg, "8 - Advanced Spray & Pool Tuning", "DropletPoolSize", 96);
                            SetConfigEntryValue(cfg, "2 - Blood Intensity", "MaximumDropletsPerHit", 16);
                            SetConfigEntryValue(cfg, "5 - Bleeding & Bandaging", "EnablePlayerBleedDamage", bleedEnabled);
                            SetConfigEntryValue(cfg, "5 - Bleeding & Bandaging", "PlayerBleedCanKill", false);
                            SetConfigEntryValue(cfg, "5 - Bleeding & Bandaging", "PlayerBleedDamagePerTick", bleedPerTick);
                            SetConfigEntryValue(cfg, "5 - Bleeding & Bandaging", "MinimumDamageToStartPlayerBleed", 12f);
                            // Each matched plugin's file is saved right after its own entries
                            // change.
                            cfg.Save();
                        }
                        else if (id.IndexOf("EpicMMOSystem", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            SetConfigEntryValue(cfg, "0.General---------------", "Force Server Config", true);
                            SetConfigEntryValue(cfg, "1.LevelSystem-----------", "RateExp", epicMmoRateExp);
                            SetConfigEntryValue(cfg, "1.LevelSystem-----------", "LossExp", epicMmoLossExp);
                            SetConfigEntryValue(cfg, "1.LevelSystem-----------", "FreePointForLevel", epicMmoPointsPerLevel);
                            SetConfigEntryValue(cfg, "5.Optional perk---------", "AddDefaultHealth", mmoHealth);
                            SetConfigEntryValue(cfg, "5.Optional perk---------", "AddDefaultWeight", mmoWeight);
                            SetConfigEntryValue(cfg, "5.Optional perk---------", "addDefaultEitr", mmoEitr);
                            SetConfigEntryValue(cfg, "1.LevelSystem Endurance------", "AddStamina", mmoStamina);
                            SetConfigEntryValue(cfg, "1.LevelSystem Endurance------", "StaminaReg", mmoStaminaReg);
                            SetConfigEntryValue(cfg, "1.LevelSystem Intellect-----", "AllowEitrWithoutFood", mmoAllowEitrWithoutFood);
                            cfg.Save();
                        }
                        else if (id.IndexOf("StarLevelSystem", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            SetConfigEntryValue(cfg, "LevelSystem", "MaxLevel", starMaxLevel);
                            // Uses the same boss-level helper as the disk pass, so the in-memory
                            // value and the on-disk value agree.
                            SetConfigEntryValue(cfg, "LevelSystem", "MaxBossLevel", TameMate.SoldaVia.GlobalBalance.BossStarsForCap(starMaxLevel));
                            cfg.Save();
                        }
                        else if (id.IndexOf("worldcataclysms", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            SetConfigEntryValue(cfg, "Blizzard", "PlayerDamage", cataclysmDamage);
                            SetConfigEntryValue(cfg, "Blizzard", "CreatureDamage", cataclysmDamage);
                            SetConfigEntryValue(cfg, "Blizzard", "EnableStructureDamage", false);
                            // The same key exists in two sections, so each is set by its full
                            // definition here.
                            SetConfigEntryValue(cfg, "Damage", "EnableStructureDamage", false);
                            cfg.Save();
                        }
                        else if (id.IndexOf("BiomeLords", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            SetConfigEntryValue(cfg, "Blessings", "ChargesPerTrophy", biomeLordCharges);
                            cfg.Save();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // One failing plugin aborts the rest of the in-memory loop, but the disk pass
                // below still runs.
                Plugin.Log?.LogWarning($"[TameMate] Aviso al sincronizar configs en memoria: {ex.Message}");
            }

            // 2. Aplicación vía Texto Plano en disco (persistencia inmediata obligatoria para mods que solo leen en tiempo de arranque)
            UpdateCfgFileOnDisk("marc.valheim.crimsonblood.cfg", new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) 
            { 
                { "EnableWoundBodyMarks", "false" },
                { "MaximumPersistentSurfaceSplats", "80" },
                { "DropletPoolSize", "96" },
                { "MaximumDropletsPerHit", "16" },
                { "EnablePlayerBleedDamage", bleedEnabled ? "true" : "false" },
                { "PlayerBleedCanKill", "false" },
                { "PlayerBleedDamagePerTick", bleedPerTick.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                { "MinimumDamageToStartPlayerBleed", "12" }
            });

            // Only these two keys are written for this file on disk. The boss level uses the value
            // computed at the top of the method.
            UpdateCfgFileOnDisk("MidnightsFX.StarLevelSystem.cfg", new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) 
            { 
                { "MaxLevel", starMaxLevel.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                { "MaxBossLevel", bossStars.ToString(System.Globalization.CultureInfo.InvariantCulture) }
            });

            // Keys such as "Force Server Config" contain spaces. The line matcher trims only
            // around the key, so inner spaces still match.
            UpdateCfgFileOnDisk("WackyMole.EpicMMOSystem.cfg", new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) 
            { 
                { "Force Server Config", "true" },
                { "RateExp", epicMmoRateExp.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                { "LossExp", epicMmoLossExp ? "true" : "false" },
                { "FreePointForLevel", epicMmoPointsPerLevel.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                { "AddDefaultHealth", mmoHealth.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                { "AddDefaultWeight", mmoWeight.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                { "addDefaultEitr", mmoEitr.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                { "AddStamina", mmoStamina.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                { "StaminaReg", mmoStaminaReg.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                { "AllowEitrWithoutFood", mmoAllowEitrWithoutFood ? "true" : "false" }
            });

            UpdateCfgFileOnDisk("TaegukGaming.BiomeLords.cfg", new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "ChargesPerTrophy", biomeLordCharges.ToString(System.Globalization.CultureInfo.InvariantCulture) } });
            // Only structure damage is forced on disk for this file. Because the matcher ignores
            // sections, every EnableStructureDamage line is rewritten, including both the Blizzard
            // and the Damage entries.
            UpdateCfgFileOnDisk("mitsu.worldcataclysms.cfg", new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "EnableStructureDamage", "false" } });
        }

        /// <summary>
        /// Touches only two keys, and runs from Init before any preset or plugin event has
        /// happened.
        /// </summary>
        private static void ApplyCrimsonBloodHotfixOnDisk()
        {
            // Forzamos valores seguros de estabilidad al arranque directo del juego sin esperar a BepInEx events
            UpdateCfgFileOnDisk("marc.valheim.crimsonblood.cfg", new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) 
            { 
                { "EnableWoundBodyMarks", "false" },
                { "PlayerBleedCanKill", "false" }
            });
        }

        /// <summary>
        /// Only entries the plugin has already bound are changed. Missing sections or keys, and
        /// values that cannot be converted, are silently ignored.
        /// </summary>
        private static void SetConfigEntryValue(ConfigFile cfg, string section, string key, object newValue)
        {
            if (cfg == null) return;
            try
            {
                var def = new ConfigDefinition(section, key);
                if (cfg.ContainsKey(def))
                {
                    ConfigEntryBase entry = cfg[def];
                    if (entry != null)
                    {
                        // The value is converted to the entry's own type. For example, the int 80
                        // sent to a float entry becomes 80.0, and floats are converted with
                        // invariant culture.
                        entry.BoxedValue = Convert.ChangeType(newValue, entry.SettingType, System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A minimal line editor for BepInEx-style .cfg text. Every non-comment, non-header line
        /// whose key appears in the dictionary is rewritten, whatever section it sits in. Missing
        /// folders or files, and any I/O exception, leave the file untouched.
        /// </summary>
        private static void UpdateCfgFileOnDisk(string fileName, Dictionary<string, string> keyValues)
        {
            try
            {
                string configFolder = BepInEx.Paths.ConfigPath;
                if (string.IsNullOrEmpty(configFolder) || !Directory.Exists(configFolder)) return;
                string filePath = Path.Combine(configFolder, fileName);
                if (!File.Exists(filePath)) return;

                string[] lines = File.ReadAllLines(filePath);
                bool modified = false;

                for (int i = 0; i < lines.Length; i++)
                {
                    string trimmed = lines[i].Trim();
                    // Comment lines and [section] headers are skipped, so only key = value lines
                    // are examined.
                    if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("#") || trimmed.StartsWith("[")) continue;
                    int eqIndex = trimmed.IndexOf('=');
                    // A line with no '=' (-1) or with '=' first (0) has no key and is skipped.
                    if (eqIndex <= 0) continue;
                    
                    string key = trimmed.Substring(0, eqIndex).Trim();
                    // The dictionary was built with an ordinal ignore-case comparer, so
                    // "adddefaulteitr" in the file matches "addDefaultEitr".
                    if (keyValues.TryGetValue(key, out string newVal))
                    {
                        // The line is normalized to "key = value" using the key's spelling from
                        // the file. Leading indentation and any trailing content are dropped.
                        string newLine = $"{key} = {newVal}";
                        // Lines that already match exactly do not count as changes, so an
                        // unchanged file is not rewritten.
                        if (lines[i] != newLine)
                        {
                            lines[i] = newLine;
                            modified = true;
                        }
                    }
                }

                if (modified) File.WriteAllLines(filePath, lines);
            }
            catch { }
        }

        /// <summary>
        /// Scans every registered character, including inactive children, and destroys only the
        /// MeshCollider components on objects whose name starts with the body-mark prefix. The
        /// GameObjects themselves are kept. All exceptions are swallowed.
        /// </summary>
        public static void StripCrimsonBloodBodyMarkColliders()
        {
            try
            {
                List<Character> allChars = Character.GetAllCharacters();
                if (allChars == null) return;

                for (int i = 0; i < allChars.Count; i++)
                {
                    Character c = allChars[i];
                    if (!c) continue;

                    // Passing true also returns colliders on inactive child objects.
                    UnityEngine.MeshCollider[] bodyMarkColliders = c.GetComponentsInChildren<UnityEngine.MeshCollider>(true);
                    if (bodyMarkColliders != null)
                    {
                        for (int j = 0; j < bodyMarkColliders.Length; j++)
                        {
                            UnityEngine.MeshCollider mc = bodyMarkColliders[j];
                            if (mc != null && mc.gameObject != null && mc.gameObject.name.StartsWith("CrimsonBlood_BodyMark", StringComparison.OrdinalIgnoreCase))
                            {
                                // Unity's Object.Destroy removes the component at the end of the
                                // current frame, not immediately.
                                UnityEngine.Object.Destroy(mc);
                            }
                        }
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// After the game recomputes its world rates, this re-imposes the cached preset rates over
    /// them.
    /// </summary>
    [HarmonyPatch(typeof(Game), "UpdateWorldRates")]
    internal static class GameUpdateWorldRatesPatch
    {
        private static void Postfix()
        {
            DifficultyManager.ReapplyWorldRates();
        }
    }

    /// <summary>
    /// Once the zone system exists, the last applied rates are written as global keys (server side
    /// only).
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), "Start")]
    internal static class ZoneSystemStartPatch
    {
        private static void Postfix()
        {
            DifficultyManager.SyncZoneSystemWithCurrentDifficulty();
        }
    }

    /// <summary>
    /// Skip-original guards. A Harmony prefix that returns false stops the original method from
    /// running.
    /// </summary>
    internal static class EngineOptimizationPatches
    {
        /// <summary>
        /// Priority 600 matches Harmony's High priority, so this prefix runs before normal-priority
        /// prefixes on the same method.
        /// </summary>
        [HarmonyPatch(typeof(Tail), "CustomLateUpdate")]
        [HarmonyPriority(600)]
        private static class Tail_CustomLateUpdate_Guard
        {
            /// <summary>
            /// Skips the update for a destroyed or null Tail, and skips tails that check the ground
            /// while no ZoneSystem instance exists.
            /// </summary>
            private static bool Prefix(Tail __instance)
            {
                if ((UnityEngine.Object)__instance == (UnityEngine.Object)null)
                    return false;
                if (__instance.m_groundCheck && (UnityEngine.Object)ZoneSystem.instance == (UnityEngine.Object)null)
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Guarda ZDOMan.AddIfPortal contra Game.instance nulo (arranque/sync).
        /// </summary>
        [HarmonyPatch(typeof(ZDOMan), "AddIfPortal")]
        [HarmonyPriority(600)]
        private static class ZDOMan_AddIfPortal_Guard
        {
            /// <summary>
            /// Returning false skips portal registration entirely, so a portal seen while
            /// Game.instance is null is not added by this call.
            /// </summary>
            private static bool Prefix()
            {
                if ((UnityEngine.Object)Game.instance == (UnityEngine.Object)null)
                    return false;
                return true;
            }
        }
    }
}

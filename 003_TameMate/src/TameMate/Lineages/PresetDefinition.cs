/*
 * Holds an immutable set of tuning values for one difficulty preset and builds the four stock
 * sets. Get switches on the preset, creates a fresh per-biome star-cap table, and passes the
 * values to the full constructor; any value not given falls back to that constructor's defaults.
 * The two shorter constructors chain into the full one, the eight-argument one also fixing a star
 * creature rate of 0.15 and a global ceiling of 5. Every property has a private setter, so values
 * stay fixed after construction, although the DefaultStarCaps dictionary itself can still be
 * modified.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TameMate.Lineages
{
public sealed class PresetDefinition
{
    public DifficultyPreset Preset { get; private set; }
    public string DisplayName { get; private set; }
    public float PlayerDamageRate { get; private set; }
    public float EnemyDamageRate { get; private set; }
    public float ResourceRate { get; private set; }
    public bool RaidsEnabled { get; private set; }
    public float EventRate { get; private set; }
    /// <summary>
    /// Reads EventRate and has no storage of its own, so the two always report the same value.
    /// </summary>
    public float RaidRate { get { return EventRate; } }
    public float StarCreatureRate { get; private set; }
    public int GlobalCeilingStars { get; private set; }
    /// <summary>
    /// Keys are biome names; every stock preset lists the same eight, and the highest cap equals
    /// GlobalCeilingStars.
    /// </summary>
    public Dictionary<string, int> DefaultStarCaps { get; private set; }

    /// <summary>
    /// Every stock preset passes Normal for both the portal and death-penalty modes, and those are
    /// also the constructor defaults.
    /// </summary>
    public PortalMode PortalMode { get; private set; }
    public DeathPenaltyMode DeathPenalty { get; private set; }
    public bool FreeBuild { get; private set; }
    public bool FreeCraft { get; private set; }
    /// <summary>
    /// The four stock presets raise the enemy speed/size and base health scales together: 1.0, 1.0,
    /// 1.05, 1.1 and 1.0, 1.0, 1.1, 1.2.
    /// </summary>
    public float EnemySpeedSize { get; private set; }
    public float EnemyBaseHealth { get; private set; }
    public float StarHealthMultiplier { get; private set; }
    public float StarDamageMultiplier { get; private set; }
    /// <summary>
    /// The EpicMmo and EpicLoot values are only stored here; no code in this class reads or applies
    /// them.
    /// </summary>
    public float EpicMmoExpRate { get; private set; }
    public int EpicMmoMaxLevel { get; private set; }
    public int EpicMmoFreePoints { get; private set; }
    public bool EpicMmoLowDamageLevel { get; private set; }
    public float EpicMmoPhysicDamage { get; private set; }
    public float EpicMmoPhysicArmor { get; private set; }
    public float EpicMmoHealthPerPoint { get; private set; }
    public float EpicLootDropRate { get; private set; }
    public float EpicLootStarScaling { get; private set; }
    public float EpicLootItemRatio { get; private set; }
    public float EpicLootSetChance { get; private set; }

    // Stamina / fatigue scale properties
    public float StaminaRate { get; private set; }
    /// <summary>
    /// Every stock preset passes 1.0 for all three stamina scales, matching their defaults.
    /// </summary>
    public float MoveStaminaRate { get; private set; }
    public float StaminaRegenRate { get; private set; }

    /// <summary>
    /// The full constructor stores each value as given without range checks, so a zero or negative
    /// rate is kept unchanged; for example, starDamageMultiplier stays 0.5 unless a caller sets it.
    /// </summary>
    public PresetDefinition(
        DifficultyPreset preset,
        string displayName,
        float playerDmg,
        float enemyDmg,
        float resourceRate,
        bool raidsEnabled,
        float eventRate,
        float starCreatureRate,
        int globalCeilingStars,
        Dictionary<string, int> defaultStarCaps,
        PortalMode portalMode = PortalMode.Normal,
        DeathPenaltyMode deathPenalty = DeathPenaltyMode.Normal,
        bool freeBuild = false,
        bool freeCraft = false,
        float enemySpeedSize = 1f,
        float enemyBaseHealth = 1f,
        float starHealthMultiplier = 1f,
        float starDamageMultiplier = 0.5f,
        float epicMmoExpRate = 1f,
        int epicMmoMaxLevel = 100,
        int epicMmoFreePoints = 5,
        bool epicMmoLowDamageLevel = false,
        float epicMmoPhysicDamage = 0.7f,
        float epicMmoPhysicArmor = 0.25f,
        float epicMmoHealthPerPoint = 1f,
        float epicLootDropRate = 1f,
        float epicLootStarScaling = 1f,
        float epicLootItemRatio = 0.7f,
        float epicLootSetChance = 0.15f,
        float staminaRate = 1f,
        float moveStaminaRate = 1f,
        float staminaRegenRate = 1f)
    {
        Preset = preset;
        DisplayName = displayName;
        PlayerDamageRate = playerDmg;
        EnemyDamageRate = enemyDmg;
        ResourceRate = resourceRate;
        RaidsEnabled = raidsEnabled;
        EventRate = eventRate;
        StarCreatureRate = starCreatureRate;
        GlobalCeilingStars = globalCeilingStars;
        // Copied into a new case-insensitive dictionary, so later changes to the caller's
        // dictionary are not seen and a lookup of "meadows" finds "Meadows"; a null argument makes
        // the copy throw ArgumentNullException, and two keys differing only in case throw
        // ArgumentException.
        DefaultStarCaps = new Dictionary<string, int>(defaultStarCaps, StringComparer.OrdinalIgnoreCase);

        PortalMode = portalMode;
        DeathPenalty = deathPenalty;
        FreeBuild = freeBuild;
        FreeCraft = freeCraft;
        EnemySpeedSize = enemySpeedSize;
        EnemyBaseHealth = enemyBaseHealth;
        StarHealthMultiplier = starHealthMultiplier;
        StarDamageMultiplier = starDamageMultiplier;
        EpicMmoExpRate = epicMmoExpRate;
        EpicMmoMaxLevel = epicMmoMaxLevel;
        EpicMmoFreePoints = epicMmoFreePoints;
        EpicMmoLowDamageLevel = epicMmoLowDamageLevel;
        EpicMmoPhysicDamage = epicMmoPhysicDamage;
        EpicMmoPhysicArmor = epicMmoPhysicArmor;
        EpicMmoHealthPerPoint = epicMmoHealthPerPoint;
        EpicLootDropRate = epicLootDropRate;
        EpicLootStarScaling = epicLootStarScaling;
        EpicLootItemRatio = epicLootItemRatio;
        EpicLootSetChance = epicLootSetChance;
        StaminaRate = staminaRate;
        MoveStaminaRate = moveStaminaRate;
        StaminaRegenRate = staminaRegenRate;
    }

    // Legacy constructor for backward compatibility
    public PresetDefinition(
        DifficultyPreset preset,
        string displayName,
        float playerDmg,
        float enemyDmg,
        float resourceRate,
        bool raidsEnabled,
        float eventRate,
        float starCreatureRate,
        int globalCeilingStars,
        Dictionary<string, int> defaultStarCaps)
        : this(preset, displayName, playerDmg, enemyDmg, resourceRate, raidsEnabled, eventRate, starCreatureRate, globalCeilingStars, defaultStarCaps,
            portalMode: PortalMode.Normal,
            deathPenalty: DeathPenaltyMode.Normal)
    {
    }

    // Legacy constructor for backward compatibility
    public PresetDefinition(
        DifficultyPreset preset,
        string displayName,
        float playerDmg,
        float enemyDmg,
        float resourceRate,
        bool raidsEnabled,
        float eventRate,
        Dictionary<string, int> defaultStarCaps)
        : this(preset, displayName, playerDmg, enemyDmg, resourceRate, raidsEnabled, eventRate, 0.15f, 5, defaultStarCaps,
            portalMode: PortalMode.Normal,
            deathPenalty: DeathPenaltyMode.Normal)
    {
    }

    /// <summary>
    /// Builds a new instance on every call, so changes to one result's DefaultStarCaps never reach
    /// other callers.
    /// </summary>
    public static PresetDefinition Get(DifficultyPreset preset)
    {
        switch (preset)
        {
            // Facil is the only stock preset with enemy damage below 1 (0.9), and it has the
            // highest resource rate (2.0) and EpicMmo experience rate (1.5).
            case DifficultyPreset.Facil:
                // The caps rise from 1 to 3 across the biomes, and their maximum of 3 matches the
                // global ceiling passed below.
                var facilCaps = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
                {
                    { "Meadows", 1 },
                    { "BlackForest", 1 },
                    { "Swamp", 2 },
                    { "Mountain", 2 },
                    { "Plains", 3 },
                    { "Mistlands", 3 },
                    { "Ashlands", 3 },
                    { "DeepNorth", 3 }
                };
                // The positional values are, in order: player damage, enemy damage, resource rate,
                // raids enabled, event rate, star creature rate, then the global star ceiling.
                return new PresetDefinition(
                    DifficultyPreset.Facil,
                    "Fácil",
                    0.9f, 0.9f, 2.0f, true, 1.0f, 0.10f,
                    3, facilCaps,
                    portalMode: PortalMode.Normal,
                    deathPenalty: DeathPenaltyMode.Normal,
                    freeBuild: false,
                    freeCraft: false,
                    enemySpeedSize: 1.0f,
                    enemyBaseHealth: 1.0f,
                    starHealthMultiplier: 0.8f,
                    starDamageMultiplier: 0.35f,
                    epicMmoExpRate: 1.5f,
                    epicMmoMaxLevel: 100,
                    epicMmoFreePoints: 5,
                    epicMmoLowDamageLevel: false,
                    epicMmoPhysicDamage: 0.8f,
                    epicMmoPhysicArmor: 0.3f,
                    epicMmoHealthPerPoint: 1.5f,
                    epicLootDropRate: 1.25f,
                    epicLootStarScaling: 1.0f,
                    epicLootItemRatio: 0.7f,
                    epicLootSetChance: 0.2f,
                    staminaRate: 1.0f,
                    moveStaminaRate: 1.0f,
                    staminaRegenRate: 1.0f);

            // Normal is the fallback for unknown presets in both Get and SetDifficultyPrefix.
            case DifficultyPreset.Normal:
                // Caps run from 1 to 5, and the ceiling of 5 equals the Ashlands and DeepNorth
                // entry.
                var normalCaps = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
                {
                    { "Meadows", 1 },
                    { "BlackForest", 2 },
                    { "Swamp", 3 },
                    { "Mountain", 3 },
                    { "Plains", 4 },
                    { "Mistlands", 4 },
                    { "Ashlands", 5 },
                    { "DeepNorth", 5 }
                };
                // Player damage is 0.88 against enemy damage of 1.15, and star creatures appear at
                // 0.15; the star and EpicMmo values match the constructor defaults.
                return new PresetDefinition(
                    DifficultyPreset.Normal,
                    "Normal",
                    0.88f, 1.15f, 1.5f, true, 1.0f, 0.15f,
                    5, normalCaps,
                    portalMode: PortalMode.Normal,
                    deathPenalty: DeathPenaltyMode.Normal,
                    freeBuild: false,
                    freeCraft: false,
                    enemySpeedSize: 1.0f,
                    enemyBaseHealth: 1.0f,
                    starHealthMultiplier: 1.0f,
                    starDamageMultiplier: 0.5f,
                    epicMmoExpRate: 1.0f,
                    epicMmoMaxLevel: 100,
                    epicMmoFreePoints: 5,
                    epicMmoLowDamageLevel: false,
                    epicMmoPhysicDamage: 0.7f,
                    epicMmoPhysicArmor: 0.25f,
                    epicMmoHealthPerPoint: 1.0f,
                    epicLootDropRate: 1.0f,
                    epicLootStarScaling: 1.0f,
                    epicLootItemRatio: 0.7f,
                    epicLootSetChance: 0.15f,
                    staminaRate: 1.0f,
                    moveStaminaRate: 1.0f,
                    staminaRegenRate: 1.0f);

            // Dificil lowers EpicMmo free points to 4 and scales loot down, with a drop rate of
            // 0.85 and star scaling of 0.8.
            case DifficultyPreset.Dificil:
                // Caps climb one step per biome, from 2 to 8, reaching the ceiling of 8 in
                // Ashlands and DeepNorth.
                var dificilCaps = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
                {
                    { "Meadows", 2 },
                    { "BlackForest", 3 },
                    { "Swamp", 4 },
                    { "Mountain", 5 },
                    { "Plains", 6 },
                    { "Mistlands", 7 },
                    { "Ashlands", 8 },
                    { "DeepNorth", 8 }
                };
                // Player damage drops to 0.8 and enemy damage rises to 1.65, with star creatures
                // at 0.25.
                return new PresetDefinition(
                    DifficultyPreset.Dificil,
                    "Difícil",
                    0.8f, 1.65f, 1.25f, true, 1.0f, 0.25f,
                    8, dificilCaps,
                    portalMode: PortalMode.Normal,
                    deathPenalty: DeathPenaltyMode.Normal,
                    freeBuild: false,
                    freeCraft: false,
                    enemySpeedSize: 1.05f,
                    enemyBaseHealth: 1.1f,
                    starHealthMultiplier: 1.1f,
                    starDamageMultiplier: 0.6f,
                    epicMmoExpRate: 0.85f,
                    epicMmoMaxLevel: 100,
                    epicMmoFreePoints: 4,
                    epicMmoLowDamageLevel: false,
                    epicMmoPhysicDamage: 0.6f,
                    epicMmoPhysicArmor: 0.2f,
                    epicMmoHealthPerPoint: 1.0f,
                    epicLootDropRate: 0.85f,
                    epicLootStarScaling: 0.8f,
                    epicLootItemRatio: 0.6f,
                    epicLootSetChance: 0.1f,
                    staminaRate: 1.0f,
                    moveStaminaRate: 1.0f,
                    staminaRegenRate: 1.0f);

            // Supreme is the harshest stock preset, with player damage 0.65 against enemy damage
            // 2.15; its resource rate of 1.75 sits between Normal and Facil.
            case DifficultyPreset.Supreme:
                // The caps hit the ceiling of 10 from Plains onward.
                var supremeCaps = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
                {
                    { "Meadows", 2 },
                    { "BlackForest", 4 },
                    { "Swamp", 6 },
                    { "Mountain", 8 },
                    { "Plains", 10 },
                    { "Mistlands", 10 },
                    { "Ashlands", 10 },
                    { "DeepNorth", 10 }
                };
                // EpicMmo health per point is 0.8, the only stock value below 1.0.
                return new PresetDefinition(
                    DifficultyPreset.Supreme,
                    "Supreme",
                    0.65f, 2.15f, 1.75f, true, 1.0f, 0.35f,
                    10, supremeCaps,
                    portalMode: PortalMode.Normal,
                    deathPenalty: DeathPenaltyMode.Normal,
                    freeBuild: false,
                    freeCraft: false,
                    enemySpeedSize: 1.1f,
                    enemyBaseHealth: 1.2f,
                    starHealthMultiplier: 1.15f,
                    starDamageMultiplier: 0.7f,
                    epicMmoExpRate: 0.75f,
                    epicMmoMaxLevel: 100,
                    epicMmoFreePoints: 4,
                    epicMmoLowDamageLevel: false,
                    epicMmoPhysicDamage: 0.5f,
                    epicMmoPhysicArmor: 0.2f,
                    epicMmoHealthPerPoint: 0.8f,
                    epicLootDropRate: 0.7f,
                    epicLootStarScaling: 0.7f,
                    epicLootItemRatio: 0.5f,
                    epicLootSetChance: 0.1f,
                    staminaRate: 1.0f,
                    moveStaminaRate: 1.0f,
                    staminaRegenRate: 1.0f);

            // Unknown preset values recurse once into the Normal case, which always returns, so
            // the recursion cannot repeat.
            default:
                return Get(DifficultyPreset.Normal);
        }
    }
}
}

using System;
using System.Collections.Generic;

namespace TameMate.Lineages
{
    /// <summary>
    /// Aggregated state of all resolved difficulty settings for the active world.
    /// </summary>
    public sealed class ResolvedDifficultyState
    {
        /// <summary>Current world identifier.</summary>
        public string WorldId { get; set; }

        /// <summary>The base preset this state derived from.</summary>
        public DifficultyPreset BasePreset { get; set; }

        // Shared difficulty settings

        /// <summary>Player damage multiplier.</summary>
        public ResolvedSetting<float> PlayerDamage { get; set; }

        /// <summary>Enemy damage multiplier.</summary>
        public ResolvedSetting<float> EnemyDamage { get; set; }

        /// <summary>Resource drop rate multiplier.</summary>
        public ResolvedSetting<float> ResourceRate { get; set; }

        /// <summary>Raids enabled flag.</summary>
        public ResolvedSetting<bool> RaidsEnabled { get; set; }

        /// <summary>Raid frequency rate.</summary>
        public ResolvedSetting<float> RaidRate { get; set; }

        /// <summary>Star creature spawn rate.</summary>
        public ResolvedSetting<float> StarCreatureRate { get; set; }

        /// <summary>Portal mode for this world.</summary>
        public ResolvedSetting<PortalMode> PortalMode { get; set; }

        /// <summary>Death penalty mode.</summary>
        public ResolvedSetting<DeathPenaltyMode> DeathPenalty { get; set; }

        /// <summary>Free-build mode.</summary>
        public ResolvedSetting<bool> FreeBuild { get; set; }

        /// <summary>Free-craft mode.</summary>
        public ResolvedSetting<bool> FreeCraft { get; set; }

        // Side-resource effective values

        /// <summary>Enemy speed/size multiplier from Star Level System.</summary>
        public ResolvedSetting<float> EnemySpeedSize { get; set; }

        /// <summary>Enemy base health multiplier from Star Level System.</summary>
        public ResolvedSetting<float> EnemyBaseHealth { get; set; }

        /// <summary>Star level health bonus.</summary>
        public ResolvedSetting<float> StarHealthMultiplier { get; set; }

        /// <summary>Star level damage bonus.</summary>
        public ResolvedSetting<float> StarDamageMultiplier { get; set; }

        /// <summary>EpicMMOSystem exp rate.</summary>
        public ResolvedSetting<float> EpicMmoExpRate { get; set; }

        /// <summary>EpicMMOSystem level cap applied to this world.</summary>
        public ResolvedSetting<int> EpicMmoMaxLevel { get; set; }

        /// <summary>EpicMMOSystem free points granted per level.</summary>
        public ResolvedSetting<int> EpicMmoFreePoints { get; set; }

        /// <summary>EpicMMOSystem low-damage level toggle.</summary>
        public ResolvedSetting<bool> EpicMmoLowDamageLevel { get; set; }

        /// <summary>EpicMMOSystem physical damage multiplier.</summary>
        public ResolvedSetting<float> EpicMmoPhysicDamage { get; set; }

        /// <summary>EpicMMOSystem physical armor value.</summary>
        public ResolvedSetting<float> EpicMmoPhysicArmor { get; set; }

        /// <summary>EpicMMOSystem health bonus per point.</summary>
        public ResolvedSetting<float> EpicMmoHealthPerPoint { get; set; }

        /// <summary>EpicLoot drop chance multiplier.</summary>
        public ResolvedSetting<float> EpicLootDropRate { get; set; }

        /// <summary>EpicLoot star-level scaling factor.</summary>
        public ResolvedSetting<float> EpicLootStarScaling { get; set; }

        /// <summary>EpicLoot magic item ratio.</summary>
        public ResolvedSetting<float> EpicLootItemRatio { get; set; }

        /// <summary>EpicLoot set-item chance.</summary>
        public ResolvedSetting<float> EpicLootSetChance { get; set; }

        /// <summary>Stamina usage rate multiplier.</summary>
        public ResolvedSetting<float> StaminaRate { get; set; }

        /// <summary>Move action stamina rate.</summary>
        public ResolvedSetting<float> MoveStaminaRate { get; set; }

        /// <summary>Stamina regeneration rate.</summary>
        public ResolvedSetting<float> StaminaRegenRate { get; set; }

        /// <summary>
        /// Global fallback star ceiling.
        /// </summary>
        public int GlobalCeilingStars { get; set; }

        /// <summary>Per-biome star cap. Key = biome name, compared case-insensitively.</summary>
        public Dictionary<string, ResolvedSetting<int>> BiomeStarCaps { get; private set; }

        // Adapter availability flags

        /// <summary>True when the vanilla adapter is available.</summary>
        public bool VanillaAdapterAvailable { get; set; }

        /// <summary>True when the Star Level System adapter resolved.</summary>
        public bool SlsAdapterAvailable { get; set; }

        /// <summary>True when the EpicMMOSystem adapter is resolved.</summary>
        public bool EpicMmoAdapterAvailable { get; set; }

        /// <summary>True when the EpicLoot adapter is resolved.</summary>
        public bool EpicLootAdapterAvailable { get; set; }

        /// <summary>Whether the local player has admin/authority rights.</summary>
        public bool HasAuthority { get; set; }

        /// <summary>Non-fatal warnings encountered during resolution.</summary>
        public List<string> Warnings { get; private set; }

        /// <summary>Errors that prevent full resolution.</summary>
        public List<string> Errors { get; private set; }

        /// <summary>
        /// Sets only the defaults below. Every ResolvedSetting property and GlobalCeilingStars (0)
        /// stays at its type default until resolution assigns it, so a consumer must allow for null
        /// settings.
        /// </summary>
        public ResolvedDifficultyState()
        {
            // An empty rather than null id lets callers compare or format WorldId before a world
            // is known without a null check.
            WorldId = string.Empty;
            // The state reports Normal as its base when nothing else has been assigned.
            BasePreset = DifficultyPreset.Normal;
            // With OrdinalIgnoreCase, "Meadows" and "meadows" name the same entry. Add with a
            // second casing throws ArgumentException, while the indexer overwrites the entry. The
            // setter is private, so this comparer is kept for the life of the object.
            BiomeStarCaps = new Dictionary<string, ResolvedSetting<int>>(StringComparer.OrdinalIgnoreCase);
            // Warnings and Errors are created once and have private setters, so they are never
            // null. Callers append to them rather than replace them.
            Warnings = new List<string>();
            Errors = new List<string>();
        }
    }
}

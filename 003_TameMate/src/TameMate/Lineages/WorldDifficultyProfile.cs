/*
 * Keeps one world's difficulty settings as a base preset plus optional overrides, where null means
 * the setting is inherited, and a map of per-biome star caps. Callers set the properties directly.
 * HasAnyOverrides, ClearOverride and ClearAllOverrides inspect or reset them, and Clone makes an
 * independent copy. ToJson writes every field in a fixed order as hand-built JSON text. FromJson
 * reads that text back with one regular expression per key, so key order does not matter, and a
 * missing or unreadable key leaves that field at its default. For a new override to behave like
 * the existing ones, it has to be added to each of these methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TameMate.Lineages
{
    /// <summary>
    /// Stores world-local difficulty overrides and their JSON persistence.
    /// </summary>
    public sealed class WorldDifficultyProfile
    {
        /// <summary>
        /// Identifier of the world this profile belongs to; the three-argument constructor turns
        /// null into an empty string, and it is written to and read from JSON as a plain string.
        /// </summary>
        public string WorldId { get; set; }
        public string WorldName { get; set; }
        /// <summary>
        /// Starting point that the overrides below are layered on; defaults to Normal and falls
        /// back to Normal when FromJson cannot parse the stored name.
        /// </summary>
        public DifficultyPreset BasePreset { get; set; }

        // Explicit overrides (null = inherit default)
        public float? PlayerDamageOverride { get; set; }
        public float? EnemyDamageOverride { get; set; }
        public float? ResourceRateOverride { get; set; }
        /// <summary>
        /// Three states: null inherits, true forces raids on, false forces them off; ToJson writes
        /// these as null, true and false.
        /// </summary>
        public bool? RaidsEnabledOverride { get; set; }
        public float? RaidRateOverride { get; set; }
        public float? StarCreatureRateOverride { get; set; }
        /// <summary>
        /// Enum overrides are stored in JSON as their quoted member names, not as numbers, and are
        /// parsed back case-insensitively.
        /// </summary>
        public PortalMode? PortalModeOverride { get; set; }
        public DeathPenaltyMode? DeathPenaltyOverride { get; set; }

        public bool? FreeBuildOverride { get; set; }
        public bool? FreeCraftOverride { get; set; }

        public float? EnemySpeedSizeOverride { get; set; }
        public float? EnemyBaseHealthOverride { get; set; }
        public float? StarHealthMultiplierOverride { get; set; }
        public float? StarDamageMultiplierOverride { get; set; }

        public float? EpicMmoExpRateOverride { get; set; }
        /// <summary>
        /// Integer overrides are written without decimals, unlike the float overrides, which ToJson
        /// always rounds to two places.
        /// </summary>
        public int? EpicMmoMaxLevelOverride { get; set; }
        public int? EpicMmoFreePointsOverride { get; set; }
        public bool? EpicMmoLowDamageLevelOverride { get; set; }
        public float? EpicMmoPhysicDamageOverride { get; set; }
        public float? EpicMmoPhysicArmorOverride { get; set; }
        public float? EpicMmoHealthPerPointOverride { get; set; }

        public float? EpicLootDropRateOverride { get; set; }
        public float? EpicLootStarScalingOverride { get; set; }
        public float? EpicLootItemRatioOverride { get; set; }
        public float? EpicLootSetChanceOverride { get; set; }

        public float? StaminaRateOverride { get; set; }
        public float? MoveStaminaRateOverride { get; set; }
        public float? StaminaRegenRateOverride { get; set; }

        // Per-Biome Star caps
        public Dictionary<string, int> BiomeStarCapOverrides { get; private set; }

        /// <summary>
        /// Written by ToJson in the round-trip "o" format; the constructor stamps the current UTC
        /// time, and nothing in this class updates it when an override changes, so callers must set
        /// it themselves.
        /// </summary>
        public DateTime LastModifiedUtc { get; set; }

        /// <summary>
        /// Every other constructor and FromJson start here, so BiomeStarCapOverrides is always a
        /// non-null, case-insensitive map; "Meadows" and "meadows" are the same key.
        /// </summary>
        public WorldDifficultyProfile()
        {
            WorldId = string.Empty;
            WorldName = string.Empty;
            BasePreset = DifficultyPreset.Normal;
            BiomeStarCapOverrides = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            LastModifiedUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Null names become empty strings so ToJson and EscapeJson never receive a null from these
        /// fields.
        /// </summary>
        public WorldDifficultyProfile(string worldId, string worldName, DifficultyPreset basePreset) : this()
        {
            WorldId = worldId ?? string.Empty;
            WorldName = worldName ?? string.Empty;
            BasePreset = basePreset;
        }

        /// <summary>
        /// True as soon as any single override has a value or at least one biome star cap is
        /// stored; WorldId, WorldName, BasePreset and LastModifiedUtc are not overrides and never
        /// count.
        /// </summary>
        public bool HasAnyOverrides()
        {
            return PlayerDamageOverride.HasValue || EnemyDamageOverride.HasValue || ResourceRateOverride.HasValue ||
                   RaidsEnabledOverride.HasValue || RaidRateOverride.HasValue || StarCreatureRateOverride.HasValue ||
                   PortalModeOverride.HasValue || DeathPenaltyOverride.HasValue ||
                   FreeBuildOverride.HasValue || FreeCraftOverride.HasValue ||
                   EnemySpeedSizeOverride.HasValue || EnemyBaseHealthOverride.HasValue || StarHealthMultiplierOverride.HasValue || StarDamageMultiplierOverride.HasValue ||
                   EpicMmoExpRateOverride.HasValue || EpicMmoMaxLevelOverride.HasValue || EpicMmoFreePointsOverride.HasValue || EpicMmoLowDamageLevelOverride.HasValue || EpicMmoPhysicDamageOverride.HasValue || EpicMmoPhysicArmorOverride.HasValue || EpicMmoHealthPerPointOverride.HasValue ||
                   EpicLootDropRateOverride.HasValue || EpicLootStarScalingOverride.HasValue || EpicLootItemRatioOverride.HasValue || EpicLootSetChanceOverride.HasValue ||
                   StaminaRateOverride.HasValue || MoveStaminaRateOverride.HasValue || StaminaRegenRateOverride.HasValue ||
                   (BiomeStarCapOverrides != null && BiomeStarCapOverrides.Count > 0);
        }

        /// <summary>
        /// Accepts the setting's short name or one of its aliases, trimmed and compared
        /// case-insensitively, and returns true only if a value was actually set before clearing;
        /// clearing an already-null override returns false. If no alias matches, the name is tried
        /// as a biome key, so "  Swamp " removes a "swamp" cap. A biome key that equals an alias
        /// such as "Stamina" is shadowed and cannot be removed here.
        /// </summary>
        public bool ClearOverride(string settingName)
        {
            // Null or empty input returns false before any field is touched; a string of only
            // spaces trims to empty and falls through to a biome lookup that finds nothing.
            if (string.IsNullOrEmpty(settingName)) return false;
            // The trimmed value is used both for alias matching and for the biome lookup.
            string k = settingName.Trim();
            // Each line reads HasValue before nulling the field so the return value reports
            // whether anything changed.
            if (k.Equals("PlayerDamage", StringComparison.OrdinalIgnoreCase)) { bool r = PlayerDamageOverride.HasValue; PlayerDamageOverride = null; return r; }
            if (k.Equals("EnemyDamage", StringComparison.OrdinalIgnoreCase)) { bool r = EnemyDamageOverride.HasValue; EnemyDamageOverride = null; return r; }
            if (k.Equals("ResourceRate", StringComparison.OrdinalIgnoreCase) || k.Equals("Resources", StringComparison.OrdinalIgnoreCase)) { bool r = ResourceRateOverride.HasValue; ResourceRateOverride = null; return r; }
            if (k.Equals("Raids", StringComparison.OrdinalIgnoreCase) || k.Equals("RaidsEnabled", StringComparison.OrdinalIgnoreCase)) { bool r = RaidsEnabledOverride.HasValue; RaidsEnabledOverride = null; return r; }
            if (k.Equals("RaidRate", StringComparison.OrdinalIgnoreCase) || k.Equals("EventRate", StringComparison.OrdinalIgnoreCase)) { bool r = RaidRateOverride.HasValue; RaidRateOverride = null; return r; }
            if (k.Equals("StarCreatureRate", StringComparison.OrdinalIgnoreCase) || k.Equals("StarFrequency", StringComparison.OrdinalIgnoreCase) || k.Equals("StarRate", StringComparison.OrdinalIgnoreCase)) { bool r = StarCreatureRateOverride.HasValue; StarCreatureRateOverride = null; return r; }
            if (k.Equals("PortalMode", StringComparison.OrdinalIgnoreCase) || k.Equals("Portals", StringComparison.OrdinalIgnoreCase)) { bool r = PortalModeOverride.HasValue; PortalModeOverride = null; return r; }
            if (k.Equals("DeathPenalty", StringComparison.OrdinalIgnoreCase) || k.Equals("DeathPenaltyMode", StringComparison.OrdinalIgnoreCase)) { bool r = DeathPenaltyOverride.HasValue; DeathPenaltyOverride = null; return r; }
            if (k.Equals("FreeBuild", StringComparison.OrdinalIgnoreCase) || k.Equals("NoBuildCost", StringComparison.OrdinalIgnoreCase)) { bool r = FreeBuildOverride.HasValue; FreeBuildOverride = null; return r; }
            if (k.Equals("FreeCraft", StringComparison.OrdinalIgnoreCase) || k.Equals("NoCraftCost", StringComparison.OrdinalIgnoreCase)) { bool r = FreeCraftOverride.HasValue; FreeCraftOverride = null; return r; }
            if (k.Equals("EnemySpeedSize", StringComparison.OrdinalIgnoreCase) || k.Equals("EnemySpeed", StringComparison.OrdinalIgnoreCase)) { bool r = EnemySpeedSizeOverride.HasValue; EnemySpeedSizeOverride = null; return r; }
            if (k.Equals("EnemyBaseHealth", StringComparison.OrdinalIgnoreCase) || k.Equals("BaseHealth", StringComparison.OrdinalIgnoreCase)) { bool r = EnemyBaseHealthOverride.HasValue; EnemyBaseHealthOverride = null; return r; }
            if (k.Equals("StarHealthMultiplier", StringComparison.OrdinalIgnoreCase) || k.Equals("HealthPerLevel", StringComparison.OrdinalIgnoreCase) || k.Equals("StarHealth", StringComparison.OrdinalIgnoreCase)) { bool r = StarHealthMultiplierOverride.HasValue; StarHealthMultiplierOverride = null; return r; }
            if (k.Equals("StarDamageMultiplier", StringComparison.OrdinalIgnoreCase) || k.Equals("DamagePerLevel", StringComparison.OrdinalIgnoreCase) || k.Equals("StarDamage", StringComparison.OrdinalIgnoreCase)) { bool r = StarDamageMultiplierOverride.HasValue; StarDamageMultiplierOverride = null; return r; }
            if (k.Equals("EpicMmoExpRate", StringComparison.OrdinalIgnoreCase) || k.Equals("ExpRate", StringComparison.OrdinalIgnoreCase) || k.Equals("RateExp", StringComparison.OrdinalIgnoreCase)) { bool r = EpicMmoExpRateOverride.HasValue; EpicMmoExpRateOverride = null; return r; }
            if (k.Equals("EpicMmoMaxLevel", StringComparison.OrdinalIgnoreCase) || k.Equals("MaxLevel", StringComparison.OrdinalIgnoreCase)) { bool r = EpicMmoMaxLevelOverride.HasValue; EpicMmoMaxLevelOverride = null; return r; }
            if (k.Equals("EpicMmoFreePoints", StringComparison.OrdinalIgnoreCase) || k.Equals("FreePoints", StringComparison.OrdinalIgnoreCase) || k.Equals("FreePointForLevel", StringComparison.OrdinalIgnoreCase)) { bool r = EpicMmoFreePointsOverride.HasValue; EpicMmoFreePointsOverride = null; return r; }
            if (k.Equals("EpicMmoLowDamageLevel", StringComparison.OrdinalIgnoreCase) || k.Equals("LowDamageLevel", StringComparison.OrdinalIgnoreCase) || k.Equals("Low_damage_level", StringComparison.OrdinalIgnoreCase)) { bool r = EpicMmoLowDamageLevelOverride.HasValue; EpicMmoLowDamageLevelOverride = null; return r; }
            if (k.Equals("EpicMmoPhysicDamage", StringComparison.OrdinalIgnoreCase) || k.Equals("PhysicDamage", StringComparison.OrdinalIgnoreCase)) { bool r = EpicMmoPhysicDamageOverride.HasValue; EpicMmoPhysicDamageOverride = null; return r; }
            if (k.Equals("EpicMmoPhysicArmor", StringComparison.OrdinalIgnoreCase) || k.Equals("PhysicArmor", StringComparison.OrdinalIgnoreCase)) { bool r = EpicMmoPhysicArmorOverride.HasValue; EpicMmoPhysicArmorOverride = null; return r; }
            if (k.Equals("EpicMmoHealthPerPoint", StringComparison.OrdinalIgnoreCase) || k.Equals("HealthPerPoint", StringComparison.OrdinalIgnoreCase) || k.Equals("AddHp", StringComparison.OrdinalIgnoreCase)) { bool r = EpicMmoHealthPerPointOverride.HasValue; EpicMmoHealthPerPointOverride = null; return r; }
            if (k.Equals("EpicLootDropRate", StringComparison.OrdinalIgnoreCase) || k.Equals("DropRate", StringComparison.OrdinalIgnoreCase) || k.Equals("GlobalDropRateModifier", StringComparison.OrdinalIgnoreCase)) { bool r = EpicLootDropRateOverride.HasValue; EpicLootDropRateOverride = null; return r; }
            if (k.Equals("EpicLootStarScaling", StringComparison.OrdinalIgnoreCase) || k.Equals("StarLootScaling", StringComparison.OrdinalIgnoreCase) || k.Equals("StarScaling", StringComparison.OrdinalIgnoreCase)) { bool r = EpicLootStarScalingOverride.HasValue; EpicLootStarScalingOverride = null; return r; }
            if (k.Equals("EpicLootItemRatio", StringComparison.OrdinalIgnoreCase) || k.Equals("ItemDropRatio", StringComparison.OrdinalIgnoreCase) || k.Equals("ItemRatio", StringComparison.OrdinalIgnoreCase)) { bool r = EpicLootItemRatioOverride.HasValue; EpicLootItemRatioOverride = null; return r; }
            if (k.Equals("EpicLootSetChance", StringComparison.OrdinalIgnoreCase) || k.Equals("SetItemDropChance", StringComparison.OrdinalIgnoreCase) || k.Equals("SetChance", StringComparison.OrdinalIgnoreCase)) { bool r = EpicLootSetChanceOverride.HasValue; EpicLootSetChanceOverride = null; return r; }
            if (k.Equals("StaminaRate", StringComparison.OrdinalIgnoreCase) || k.Equals("Stamina", StringComparison.OrdinalIgnoreCase)) { bool r = StaminaRateOverride.HasValue; StaminaRateOverride = null; return r; }
            if (k.Equals("MoveStaminaRate", StringComparison.OrdinalIgnoreCase) || k.Equals("MoveStamina", StringComparison.OrdinalIgnoreCase)) { bool r = MoveStaminaRateOverride.HasValue; MoveStaminaRateOverride = null; return r; }
            if (k.Equals("StaminaRegenRate", StringComparison.OrdinalIgnoreCase) || k.Equals("StaminaRegen", StringComparison.OrdinalIgnoreCase)) { bool r = StaminaRegenRateOverride.HasValue; StaminaRegenRateOverride = null; return r; }
            // Biome caps are the last resort: checks run top to bottom, and the first alias match
            // wins, so any name matching an alias never reaches this line.
            if (BiomeStarCapOverrides.ContainsKey(k)) { BiomeStarCapOverrides.Remove(k); return true; }
            return false;
        }

        /// <summary>
        /// Resets every override and empties the biome caps, but leaves WorldId, WorldName,
        /// BasePreset and LastModifiedUtc as they were. Afterwards HasAnyOverrides returns false.
        /// </summary>
        public void ClearAllOverrides()
        {
            PlayerDamageOverride = null; EnemyDamageOverride = null; ResourceRateOverride = null;
            RaidsEnabledOverride = null; RaidRateOverride = null; StarCreatureRateOverride = null;
            PortalModeOverride = null; DeathPenaltyOverride = null;
            FreeBuildOverride = null; FreeCraftOverride = null;
            EnemySpeedSizeOverride = null; EnemyBaseHealthOverride = null; StarHealthMultiplierOverride = null; StarDamageMultiplierOverride = null;
            EpicMmoExpRateOverride = null; EpicMmoMaxLevelOverride = null; EpicMmoFreePointsOverride = null; EpicMmoLowDamageLevelOverride = null; EpicMmoPhysicDamageOverride = null; EpicMmoPhysicArmorOverride = null; EpicMmoHealthPerPointOverride = null;
            EpicLootDropRateOverride = null; EpicLootStarScalingOverride = null; EpicLootItemRatioOverride = null; EpicLootSetChanceOverride = null;
            StaminaRateOverride = null; MoveStaminaRateOverride = null; StaminaRegenRateOverride = null;
            // Clear empties the existing dictionary instead of replacing it, since the property
            // setter is private and the same instance is kept for the object's lifetime.
            BiomeStarCapOverrides.Clear();
        }

        /// <summary>
        /// The nullable overrides are value types and are copied by value. LastModifiedUtc is
        /// copied from the source, replacing the current time the parameterless constructor would
        /// set.
        /// </summary>
        public WorldDifficultyProfile Clone()
        {
            var clone = new WorldDifficultyProfile
            {
                WorldId = WorldId,
                WorldName = WorldName,
                BasePreset = BasePreset,
                PlayerDamageOverride = PlayerDamageOverride,
                EnemyDamageOverride = EnemyDamageOverride,
                ResourceRateOverride = ResourceRateOverride,
                RaidsEnabledOverride = RaidsEnabledOverride,
                RaidRateOverride = RaidRateOverride,
                StarCreatureRateOverride = StarCreatureRateOverride,
                PortalModeOverride = PortalModeOverride,
                DeathPenaltyOverride = DeathPenaltyOverride,
                FreeBuildOverride = FreeBuildOverride,
                FreeCraftOverride = FreeCraftOverride,
                EnemySpeedSizeOverride = EnemySpeedSizeOverride,
                EnemyBaseHealthOverride = EnemyBaseHealthOverride,
                StarHealthMultiplierOverride = StarHealthMultiplierOverride,
                StarDamageMultiplierOverride = StarDamageMultiplierOverride,
                EpicMmoExpRateOverride = EpicMmoExpRateOverride,
                EpicMmoMaxLevelOverride = EpicMmoMaxLevelOverride,
                EpicMmoFreePointsOverride = EpicMmoFreePointsOverride,
                EpicMmoLowDamageLevelOverride = EpicMmoLowDamageLevelOverride,
                EpicMmoPhysicDamageOverride = EpicMmoPhysicDamageOverride,
                EpicMmoPhysicArmorOverride = EpicMmoPhysicArmorOverride,
                EpicMmoHealthPerPointOverride = EpicMmoHealthPerPointOverride,
                EpicLootDropRateOverride = EpicLootDropRateOverride,
                EpicLootStarScalingOverride = EpicLootStarScalingOverride,
                EpicLootItemRatioOverride = EpicLootItemRatioOverride,
                EpicLootSetChanceOverride = EpicLootSetChanceOverride,
                StaminaRateOverride = StaminaRateOverride,
                MoveStaminaRateOverride = MoveStaminaRateOverride,
                StaminaRegenRateOverride = StaminaRegenRateOverride,
                LastModifiedUtc = LastModifiedUtc
            };
            // Copies entries one by one into the clone's own dictionary, so adding or removing
            // caps on either profile does not affect the other.
            foreach (var kvp in BiomeStarCapOverrides) clone.BiomeStarCapOverrides[kvp.Key] = kvp.Value;
            return clone;
        }

        /// <summary>
        /// Builds indented JSON by hand. Floats are formatted with "F2" and the invariant culture,
        /// so 1.234 becomes 1.23 and 0.5 becomes 0.50, and a decimal point is used regardless of
        /// system locale. A null override is written as the bare literal null.
        /// </summary>
        public string ToJson()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("{");
            // Free-text names go through EscapeJson; enum names and numbers are written unescaped
            // because they contain no quote characters.
            sb.AppendFormat("  \"WorldId\": \"{0}\",\n", EscapeJson(WorldId));
            sb.AppendFormat("  \"WorldName\": \"{0}\",\n", EscapeJson(WorldName));
            sb.AppendFormat("  \"BasePreset\": \"{0}\",\n", BasePreset.ToString());
            sb.AppendFormat("  \"PlayerDamageOverride\": {0},\n", PlayerDamageOverride.HasValue ? PlayerDamageOverride.Value.ToString("F2", CultureInfo.InvariantCulture) : "null");
            sb.AppendFormat("  \"EnemyDamageOverride\": {0},\n", EnemyDamageOverride.HasValue ? EnemyDamageOverride.Value.ToString("F2", CultureInfo.InvariantCulture) : "null");
            sb.AppendFormat("  \"ResourceRateOverride\": {0},\n", ResourceRateOverride.HasValue ? ResourceRateOverride.Value.ToString("F2", CultureInfo.InvariantCulture) : "null");
            sb.AppendFormat("  \"RaidsEnabledOverride\": {0},\n", RaidsEnabledOverride.HasValue ? (RaidsEnabledOverride.Value ? "true" : "false") : "null");
            sb.AppendFormat("  \"RaidRateOverride\": {0},\n", RaidRateOverride.HasValue ? RaidRateOverride.Value.ToString("F2", CultureInfo.InvariantCulture) : "null");
            sb.AppendFormat("  \"StarCreatureRateOverride\": {0},\n", StarCreatureRateOverride.HasValue ? StarCreatureRateOverride.Value.ToString("F2", CultureInfo.InvariantCulture) : "null");
            sb.AppendFormat("  \"PortalModeOverride\": {0},\n", PortalModeOverride.HasValue ? "\"" + PortalModeOverride.Value.ToString() + "\"" : "null");
            sb.AppendFormat("  \"DeathPenaltyOverride\": {0},\n", DeathPenaltyOverride.HasValue ? "\"" + DeathPenaltyOverride.Value.ToString() + "\"" : "null");
            sb.AppendFormat("  \"FreeBuildOverride\": {0},\n", FreeBuildOverride.HasValue ? (FreeBuildOverride.Value ? "true" : "false") : "null");
            sb.AppendFormat("  \"FreeCraftOverride\": {0},\n", FreeCraftOverride.HasValue ? (FreeCraftOverride.Value ? "true" : "false") : "null");
            sb.AppendFormat("  \"EnemySpeedSizeOverride\": {0},\n", EnemySpeedSizeOverride.HasValue ? EnemySpeedSizeOverride.Value.ToString("F2", CultureInfo.InvariantCulture) : "null");
            sb.AppendFormat("  \"EnemyBaseHealthOverride\": {0},\n", EnemyBaseHealthOverride.HasValue ? EnemyBaseHealthOverride.Value.ToString("F2", CultureInfo.InvariantCulture) : "null");
            sb.AppendFormat("  \"StarHealthMultiplierOverride\": {0},\n", StarHealthMultiplierOverride.HasValue ? StarHealthMultiplierOverride.Value.ToString("F2", CultureInfo.InvariantCulture) : "null");
            sb.AppendFormat("  \"StarDamageMultiplierOverride\": {0},\n", StarDamageMultiplierOverride.HasValue ? StarDamageMultiplierOverride.Value.ToString("F2", CultureInfo.InvariantCulture) : "null");
            sb.AppendFormat("  \"EpicMmoExpRateOverride\": {0},\n", EpicMmoExpRateOverride.HasValue ? EpicMmoExpRateOverride.Value.ToString("F2", CultureInfo.InvariantCulture) : "null");
            sb.AppendFormat("  \"EpicMmoMaxLevelOverride\": {0},\n", EpicMmoMaxLevelOverride.HasValue ? EpicMmoMaxLevelOverride.Value.ToString(CultureInfo.InvariantCulture) : "null");
            sb.AppendFormat("  \"EpicMmoFreePointsOverride\": {0},\n", EpicMmoFreePointsOverride.HasValue ? EpicMmoFreePointsOverride.Value.ToString(CultureInfo.InvariantCulture) : "null");
            sb.AppendFormat("  \"EpicMmoLowDamageLevelOverride\": {0},\n", EpicMmoLowDamageLevelOverride.HasValue ? (EpicMmoLowDamageLevelOverride.Value ? "true" : "false") : "null");
            sb.AppendFormat("  \"EpicMmoPhysicDamageOverride\": {0},\n", EpicMmoPhysicDamageOverride.HasValue ? EpicMmoPhysicDamageOverride.Value.ToString("F2", CultureInfo.InvariantCulture) : "null");
            sb.AppendFormat("  \"EpicMmoPhysicArmorOverride\": {0},\n", EpicMmoPhysicArmorOverride.HasValue ? EpicMmoPhysicArmorOverride.Value.ToString("F2", CultureInfo.InvariantCulture) : "null");
            sb.AppendFormat("  \"EpicMmoHealthPerPointOverride\": {0},\n", EpicMmoHealthPerPointOverride.HasValue ? EpicMmoHealthPerPointOverride.Value.ToString("F2", CultureInfo.InvariantCulture) : "null");
            sb.AppendFormat("  \"EpicLootDropRateOverride\": {0},\n", EpicLootDropRateOverride.HasValue ? EpicLootDropRateOverride.Value.ToString("F2", CultureInfo.InvariantCulture) : "null");
            sb.AppendFormat("  \"EpicLootStarScalingOverride\": {0},\n", EpicLootStarScalingOverride.HasValue ? EpicLootStarScalingOverride.Value.ToString("F2", CultureInfo.InvariantCulture) : "null");
            sb.AppendFormat("  \"EpicLootItemRatioOverride\": {0},\n", EpicLootItemRatioOverride.HasValue ? EpicLootItemRatioOverride.Value.ToString("F2", CultureInfo.InvariantCulture) : "null");
            sb.AppendFormat("  \"EpicLootSetChanceOverride\": {0},\n", EpicLootSetChanceOverride.HasValue ? EpicLootSetChanceOverride.Value.ToString("F2", CultureInfo.InvariantCulture) : "null");
            sb.AppendFormat("  \"StaminaRateOverride\": {0},\n", StaminaRateOverride.HasValue ? StaminaRateOverride.Value.ToString("F2", CultureInfo.InvariantCulture) : "null");
            sb.AppendFormat("  \"MoveStaminaRateOverride\": {0},\n", MoveStaminaRateOverride.HasValue ? MoveStaminaRateOverride.Value.ToString("F2", CultureInfo.InvariantCulture) : "null");
            sb.AppendFormat("  \"StaminaRegenRateOverride\": {0},\n", StaminaRegenRateOverride.HasValue ? StaminaRegenRateOverride.Value.ToString("F2", CultureInfo.InvariantCulture) : "null");
            // Timestamps use the "o" round-trip format, for example 2024-01-02T03:04:05.0000000Z
            // for a UTC value.
            sb.AppendFormat("  \"LastModifiedUtc\": \"{0}\",\n", LastModifiedUtc.ToString("o", CultureInfo.InvariantCulture));
            // The biome map is written last and without a trailing comma after its closing brace,
            // because it is the final property of the object.
            sb.AppendLine("  \"BiomeStarCapOverrides\": {");
            // Counts written entries so the comma can be left off the last one; JSON does not
            // allow a trailing comma.
            int count = 0;
            foreach (var kvp in BiomeStarCapOverrides)
            {
                // With two caps, the first entry sees count 0 < 1 and gets a comma, and the second
                // sees 1 < 1 and gets none. An empty map writes just the opening and closing
                // braces.
                sb.AppendFormat("    \"{0}\": {1}{2}\n", EscapeJson(kvp.Key), kvp.Value, (count < BiomeStarCapOverrides.Count - 1 ? "," : ""));
                count++;
            }
            sb.AppendLine("  }");
            sb.AppendLine("}");
            return sb.ToString();
        }

        /// <summary>
        /// Returns null for null or empty input; any other string yields a profile, even one with
        /// no recognizable keys, whose fields then keep their constructor defaults. Each key is
        /// located with its own search across the whole text, so nesting and order are not checked.
        /// </summary>
        public static WorldDifficultyProfile FromJson(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            var p = new WorldDifficultyProfile();
            // The quotes around the key name are part of the pattern, so a key only matches when
            // written in full, quotes included. The captured value stops at the first quote
            // character.
            var m = Regex.Match(json, "\"WorldId\"\\s*:\\s*\"([^\"]*)\"");
            if (m.Success) p.WorldId = m.Groups[1].Value;
            m = Regex.Match(json, "\"WorldName\"\\s*:\\s*\"([^\"]*)\"");
            if (m.Success) p.WorldName = m.Groups[1].Value;
            var m2 = Regex.Match(json, "\"BasePreset\"\\s*:\\s*\"([^\"]*)\"");
            // A stored preset name is parsed case-insensitively; a name that is present but not a
            // DifficultyPreset member throws, is caught, and resets to Normal.
            if (m2.Success) { try { p.BasePreset = (DifficultyPreset)Enum.Parse(typeof(DifficultyPreset), m2.Groups[1].Value, true); } catch { p.BasePreset = DifficultyPreset.Normal; } }
            p.PlayerDamageOverride = ParseNullableFloat(json, "PlayerDamageOverride");
            p.EnemyDamageOverride = ParseNullableFloat(json, "EnemyDamageOverride");
            p.ResourceRateOverride = ParseNullableFloat(json, "ResourceRateOverride");
            p.RaidsEnabledOverride = ParseNullableBool(json, "RaidsEnabledOverride");
            p.RaidRateOverride = ParseNullableFloat(json, "RaidRateOverride");
            p.StarCreatureRateOverride = ParseNullableFloat(json, "StarCreatureRateOverride");
            p.PortalModeOverride = ParseNullableEnum<PortalMode>(json, "PortalModeOverride");
            p.DeathPenaltyOverride = ParseNullableEnum<DeathPenaltyMode>(json, "DeathPenaltyOverride");
            p.FreeBuildOverride = ParseNullableBool(json, "FreeBuildOverride");
            p.FreeCraftOverride = ParseNullableBool(json, "FreeCraftOverride");
            p.EnemySpeedSizeOverride = ParseNullableFloat(json, "EnemySpeedSizeOverride");
            p.EnemyBaseHealthOverride = ParseNullableFloat(json, "EnemyBaseHealthOverride");
            p.StarHealthMultiplierOverride = ParseNullableFloat(json, "StarHealthMultiplierOverride");
            p.StarDamageMultiplierOverride = ParseNullableFloat(json, "StarDamageMultiplierOverride");
            p.EpicMmoExpRateOverride = ParseNullableFloat(json, "EpicMmoExpRateOverride");
            p.EpicMmoMaxLevelOverride = ParseNullableInt(json, "EpicMmoMaxLevelOverride");
            p.EpicMmoFreePointsOverride = ParseNullableInt(json, "EpicMmoFreePointsOverride");
            p.EpicMmoLowDamageLevelOverride = ParseNullableBool(json, "EpicMmoLowDamageLevelOverride");
            p.EpicMmoPhysicDamageOverride = ParseNullableFloat(json, "EpicMmoPhysicDamageOverride");
            p.EpicMmoPhysicArmorOverride = ParseNullableFloat(json, "EpicMmoPhysicArmorOverride");
            p.EpicMmoHealthPerPointOverride = ParseNullableFloat(json, "EpicMmoHealthPerPointOverride");
            p.EpicLootDropRateOverride = ParseNullableFloat(json, "EpicLootDropRateOverride");
            p.EpicLootStarScalingOverride = ParseNullableFloat(json, "EpicLootStarScalingOverride");
            p.EpicLootItemRatioOverride = ParseNullableFloat(json, "EpicLootItemRatioOverride");
            p.EpicLootSetChanceOverride = ParseNullableFloat(json, "EpicLootSetChanceOverride");
            // The leading quote in the pattern keeps "StaminaRateOverride" from matching inside
            // "MoveStaminaRateOverride".
            p.StaminaRateOverride = ParseNullableFloat(json, "StaminaRateOverride");
            p.MoveStaminaRateOverride = ParseNullableFloat(json, "MoveStaminaRateOverride");
            p.StaminaRegenRateOverride = ParseNullableFloat(json, "StaminaRegenRateOverride");
            // Captures everything between the opening brace after the key and the first closing
            // brace, which is enough because the map holds only flat name-to-number pairs.
            var m3 = Regex.Match(json, "\"BiomeStarCapOverrides\"\\s*:\\s*\\{([^\\}]*)\\}");
            if (m3.Success)
            {
                string inner = m3.Groups[1].Value;
                // Only unsigned digit runs are matched as values, so an entry such as "Swamp": -1
                // is skipped rather than stored.
                var ms = Regex.Matches(inner, "\"([^\"]+)\"\\s*:\\s*(\\d+)");
                // TryParse guards against digit runs too long for an int. Repeated names that
                // differ only in case land on the same key, and the later one wins.
                foreach (Match mi in ms) { string b = mi.Groups[1].Value; if (int.TryParse(mi.Groups[2].Value, out int v)) p.BiomeStarCapOverrides[b] = v; }
            }
            return p;
        }

        /// <summary>
        /// The value pattern allows digits and minus signs, so -5 is read; text like 5- matches the
        /// pattern but fails TryParse and yields null, the same as a missing key.
        /// </summary>
        private static int? ParseNullableInt(string json, string propName)
        {
            // propName is placed into the pattern as written; the property names passed in are
            // plain identifiers with no regex metacharacters.
            var m = Regex.Match(json, "\"" + propName + "\"\\s*:\\s*([0-9\\-]+|null)");
            if (m.Success) { string v = m.Groups[1].Value.Trim(); if (v.Equals("null", StringComparison.OrdinalIgnoreCase)) return null; if (int.TryParse(v, out int r)) return r; }
            return null;
        }

        /// <summary>
        /// Only digits and dots are matched, so 1.50 reads as 1.5, while a signed value like -0.5
        /// or exponent text like 1e3 does not match fully and yields null or a truncated number.
        /// </summary>
        private static float? ParseNullableFloat(string json, string propName)
        {
            var m = Regex.Match(json, "\"" + propName + "\"\\s*:\\s*([0-9\\.]+|null)");
            // Parsing with the invariant culture keeps the decimal point meaning the same as in
            // ToJson on any system locale.
            if (m.Success) { string v = m.Groups[1].Value.Trim(); if (v.Equals("null", StringComparison.OrdinalIgnoreCase)) return null; if (float.TryParse(v, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out float r)) return r; }
            return null;
        }

        /// <summary>
        /// The literals must be lowercase to match the pattern; a value like True is not matched
        /// and the override comes back null.
        /// </summary>
        private static bool? ParseNullableBool(string json, string propName)
        {
            var m = Regex.Match(json, "\"" + propName + "\"\\s*:\\s*(true|false|null)");
            if (m.Success) { string v = m.Groups[1].Value.Trim().ToLowerInvariant(); if (v == "true") return true; if (v == "false") return false; }
            return null;
        }

        /// <summary>
        /// Accepts a quoted member name or the bare literal null. For bare null the capture group
        /// does not succeed and the method returns null.
        /// </summary>
        private static T? ParseNullableEnum<T>(string json, string propName) where T : struct
        {
            var m = Regex.Match(json, "\"" + propName + "\"\\s*:\\s*(?:\"([^\"]*)\"|null)");
            // Parsing is case-insensitive. An empty string, a quoted "null", or an unknown name
            // (which makes Enum.Parse throw) all give null, so unreadable input falls back to
            // inheriting rather than failing the whole load.
            if (m.Success && m.Groups[1].Success) { string v = m.Groups[1].Value.Trim(); if (string.IsNullOrEmpty(v) || v.Equals("null", StringComparison.OrdinalIgnoreCase)) return null; try { return (T)Enum.Parse(typeof(T), v, true); } catch { return null; } }
            return null;
        }

        /// <summary>
        /// Backslashes are doubled first so the backslashes added for quotes and line breaks are
        /// not doubled again; a"b becomes a\"b. Null or empty input gives an empty string.
        /// </summary>
        private static string EscapeJson(string s) { if (string.IsNullOrEmpty(s)) return string.Empty; return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r"); }
    }
}

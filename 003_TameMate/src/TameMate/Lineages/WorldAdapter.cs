/*
 * Holds world modifier settings as a mutable snapshot, plus an immutable result record for
 * applying one setting. A new snapshot sets every rate to 1, the flags to false and the name to an
 * empty string, and creates case-insensitive collections for raw scalar and flag keys. Clone
 * copies every property and refills fresh collections, so changes to a copy never reach the
 * original. WorldAdapterResult can only be built through Ok or Fail, which fix the success flag
 * and normalize the error text.
 */
using System;
using System.Collections.Generic;

namespace TameMate.Lineages
{
    public sealed class VanillaWorldSnapshot
    {
        /// <summary>
        /// The constructor stamps the current UTC time, and Clone overwrites it with the source's
        /// time, so a copy keeps the original capture moment.
        /// </summary>
        public DateTime CapturedAtUtc { get; set; }
        public string WorldName { get; set; }
        public float ResourceRate { get; set; }
        public float EventRate { get; set; }
        public float PlayerDamageRate { get; set; }
        public float EnemyDamageRate { get; set; }
        public float EnemySpeedSize { get; set; }
        public float EnemyLevelUpRate { get; set; }
        public float SkillReductionRate { get; set; }
        public float StaminaRate { get; set; }
        public float MoveStaminaRate { get; set; }
        public float StaminaRegenRate { get; set; }
        public bool TeleportAll { get; set; }
        public bool NoPortals { get; set; }
        public bool NoBossPortals { get; set; }
        public bool DeathKeepInventory { get; set; }
        public bool DeathKeepEquip { get; set; }
        public bool DeathDeleteItems { get; set; }
        public bool DeathSkillsReset { get; set; }
        public bool NoBuildCost { get; set; }
        public bool NoCraftCost { get; set; }
        public bool PassiveMobs { get; set; }
        /// <summary>
        /// The private setter fixes which collection instance is used, but its entries stay
        /// mutable. Keys are matched ignoring case, so adding "Foo" and then "foo" replaces the
        /// same entry.
        /// </summary>
        public Dictionary<string, string> RawScalarKeys { get; private set; }
        public HashSet<string> RawFlagKeys { get; private set; }

        public VanillaWorldSnapshot()
        {
            CapturedAtUtc = DateTime.UtcNow;
            WorldName = string.Empty;
            ResourceRate = 1f;
            EventRate = 1f;
            PlayerDamageRate = 1f;
            EnemyDamageRate = 1f;
            EnemySpeedSize = 1f;
            EnemyLevelUpRate = 1f;
            SkillReductionRate = 1f;
            StaminaRate = 1f;
            MoveStaminaRate = 1f;
            StaminaRegenRate = 1f;
            RawScalarKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            RawFlagKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        public VanillaWorldSnapshot Clone()
        {
            // The object initializer runs after the constructor, so each copied value replaces the
            // defaults, including the fresh capture time.
            VanillaWorldSnapshot copy = new VanillaWorldSnapshot
            {
                CapturedAtUtc = this.CapturedAtUtc,
                WorldName = this.WorldName,
                ResourceRate = this.ResourceRate,
                EventRate = this.EventRate,
                PlayerDamageRate = this.PlayerDamageRate,
                EnemyDamageRate = this.EnemyDamageRate,
                EnemySpeedSize = this.EnemySpeedSize,
                EnemyLevelUpRate = this.EnemyLevelUpRate,
                SkillReductionRate = this.SkillReductionRate,
                StaminaRate = this.StaminaRate,
                MoveStaminaRate = this.MoveStaminaRate,
                StaminaRegenRate = this.StaminaRegenRate,
                TeleportAll = this.TeleportAll,
                NoPortals = this.NoPortals,
                NoBossPortals = this.NoBossPortals,
                DeathKeepInventory = this.DeathKeepInventory,
                DeathKeepEquip = this.DeathKeepEquip,
                DeathDeleteItems = this.DeathDeleteItems,
                DeathSkillsReset = this.DeathSkillsReset,
                NoBuildCost = this.NoBuildCost,
                NoCraftCost = this.NoCraftCost,
                PassiveMobs = this.PassiveMobs
            };
            // The copy's dictionary is a new instance built with the same OrdinalIgnoreCase
            // comparer, and indexer assignment cannot throw on keys that differ only in case.
            foreach (var kv in this.RawScalarKeys)
            {
                copy.RawScalarKeys[kv.Key] = kv.Value;
            }
            foreach (var flag in this.RawFlagKeys)
            {
                copy.RawFlagKeys.Add(flag);
            }
            return copy;
        }
    }

    /// <summary>
    /// The private constructor means every instance comes from Ok or Fail, and the private setters
    /// keep it unchanged afterwards.
    /// </summary>
    public sealed class WorldAdapterResult
    {
        public bool Success { get; private set; }
        public string ErrorMessage { get; private set; }
        public string SettingName { get; private set; }
        public float RequestedValue { get; private set; }
        public float EffectiveValue { get; private set; }
        public bool RequiresReload { get; private set; }

        private WorldAdapterResult() { }

        /// <summary>
        /// On success, ErrorMessage is an empty string rather than null, so callers can read it
        /// without a null check.
        /// </summary>
        public static WorldAdapterResult Ok(string setting, float requested, float effective, bool requiresReload = false)
        {
            return new WorldAdapterResult
            {
                Success = true,
                ErrorMessage = string.Empty,
                SettingName = setting,
                RequestedValue = requested,
                EffectiveValue = effective,
                RequiresReload = requiresReload
            };
        }

        /// <summary>
        /// A null reason becomes "Unknown failure", and RequiresReload is always false on failure,
        /// whatever the caller expected. Requested and effective values are still recorded for
        /// reporting.
        /// </summary>
        public static WorldAdapterResult Fail(string setting, float requested, float effective, string reason)
        {
            return new WorldAdapterResult
            {
                Success = false,
                ErrorMessage = reason ?? "Unknown failure",
                SettingName = setting,
                RequestedValue = requested,
                EffectiveValue = effective,
                RequiresReload = false
            };
        }
    }
}

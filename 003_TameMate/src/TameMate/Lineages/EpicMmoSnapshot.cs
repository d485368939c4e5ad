/*
 * Holds the EpicMMO settings as a plain data object with a default for each field and a
 * member-wise Clone. A result type pairs a success flag and message with an optional snapshot.
 * Nothing in this file reads or writes a config file; the snapshot only carries values and the raw
 * text that other code assigns. Because every property has a public setter, callers fill a fresh
 * instance and copy it with Clone when they need to keep an unchanged version.
 */
using System;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Splatform;

namespace TameMate.Lineages
{
    /// <summary>
    /// Pure-data copy of the EpicMMO System configuration parameters.
    /// Contains zero references to Unity containers, GameObjects, or scene types.
    /// </summary>
    public sealed class EpicMmoSnapshot
    {
        public DateTime CapturedAtUtc { get; set; }
        public string FilePath { get; set; }
        /// <summary>
        /// Empty by default and never computed here, so it holds a hash only if a caller sets one.
        /// </summary>
        public string ContentHashSha256 { get; set; }

        // XP and Leveling
        public float ExpRate { get; set; }
        public int MaxLevel { get; set; }
        public int FreePointsPerLevel { get; set; }
        public int StartFreePoints { get; set; }
        public int PriceResetPoints { get; set; }
        public bool LossExp { get; set; }
        /// <summary>
        /// Defaults of 0.05 and 0.25 keep MinLossExp below MaxLossExp, but nothing here enforces
        /// that order.
        /// </summary>
        public float MinLossExp { get; set; }
        public float MaxLossExp { get; set; }

        // Max Stat Values
        public int MaxValueStrength { get; set; }
        public int MaxValueDexterity { get; set; }
        public int MaxValueIntelligence { get; set; }
        public int MaxValueEndurance { get; set; }
        public int MaxValueVigour { get; set; }
        public int MaxValueSpecializing { get; set; }

        // Stat Scaling
        public float PhysicDamage { get; set; }
        public float PhysicArmor { get; set; }
        public float AddHp { get; set; }
        public float AddStamina { get; set; }
        public float MagicDamage { get; set; }
        public float CritChance { get; set; }
        public float CritDmg { get; set; }

        // Level Control
        public bool EnabledLevelControl { get; set; }
        public bool LowDamageLevel { get; set; }
        public int MinLevelRange { get; set; }
        public int MaxLevelRange { get; set; }

        // Raw file content
        public string RawCfgContent { get; set; }

        /// <summary>
        /// The snapshot holds these values until something assigns others. For example, each stat
        /// cap starts at 200, MaxLevel at 100, and both level-range bounds at 10.
        /// </summary>
        public EpicMmoSnapshot()
        {
            CapturedAtUtc = DateTime.UtcNow;
            FilePath = string.Empty;
            ContentHashSha256 = string.Empty;
            ExpRate = 1.0f;
            MaxLevel = 100;
            FreePointsPerLevel = 5;
            StartFreePoints = 5;
            PriceResetPoints = 3;
            LossExp = true;
            MinLossExp = 0.05f;
            MaxLossExp = 0.25f;
            MaxValueStrength = 200;
            MaxValueDexterity = 200;
            MaxValueIntelligence = 200;
            MaxValueEndurance = 200;
            MaxValueVigour = 200;
            MaxValueSpecializing = 200;
            PhysicDamage = 0.7f;
            PhysicArmor = 0.25f;
            AddHp = 1.0f;
            AddStamina = 0.9f;
            MagicDamage = 0.4f;
            CritChance = 0.5f;
            CritDmg = 1.5f;
            EnabledLevelControl = true;
            LowDamageLevel = false;
            MinLevelRange = 10;
            MaxLevelRange = 10;
            RawCfgContent = string.Empty;
        }

        /// <summary>
        /// Copies every property, including CapturedAtUtc, so the clone keeps the original capture
        /// time. Strings are immutable, so sharing them links nothing between the two objects.
        /// </summary>
        public EpicMmoSnapshot Clone()
        {
            return new EpicMmoSnapshot
            {
                CapturedAtUtc = this.CapturedAtUtc,
                FilePath = this.FilePath,
                ContentHashSha256 = this.ContentHashSha256,
                ExpRate = this.ExpRate,
                MaxLevel = this.MaxLevel,
                FreePointsPerLevel = this.FreePointsPerLevel,
                StartFreePoints = this.StartFreePoints,
                PriceResetPoints = this.PriceResetPoints,
                LossExp = this.LossExp,
                MinLossExp = this.MinLossExp,
                MaxLossExp = this.MaxLossExp,
                MaxValueStrength = this.MaxValueStrength,
                MaxValueDexterity = this.MaxValueDexterity,
                MaxValueIntelligence = this.MaxValueIntelligence,
                MaxValueEndurance = this.MaxValueEndurance,
                MaxValueVigour = this.MaxValueVigour,
                MaxValueSpecializing = this.MaxValueSpecializing,
                PhysicDamage = this.PhysicDamage,
                PhysicArmor = this.PhysicArmor,
                AddHp = this.AddHp,
                AddStamina = this.AddStamina,
                MagicDamage = this.MagicDamage,
                CritChance = this.CritChance,
                CritDmg = this.CritDmg,
                EnabledLevelControl = this.EnabledLevelControl,
                LowDamageLevel = this.LowDamageLevel,
                MinLevelRange = this.MinLevelRange,
                MaxLevelRange = this.MaxLevelRange,
                RawCfgContent = this.RawCfgContent
            };
        }
    }

    /// <summary>
    /// Resultado tipado de las operaciones de configuración del sistema EpicMMO.
    /// </summary>
    public sealed class EpicMmoResult
    {
        public bool Success { get; private set; }
        public string ErrorMessage { get; private set; }
        public EpicMmoSnapshot Snapshot { get; private set; }

        /// <summary>
        /// The private constructor means instances come only from Ok or Fail.
        /// </summary>
        private EpicMmoResult() { }

        public static EpicMmoResult Ok(EpicMmoSnapshot snapshot)
        {
            // Success sets ErrorMessage to empty rather than null.
            return new EpicMmoResult { Success = true, ErrorMessage = string.Empty, Snapshot = snapshot };
        }

        public static EpicMmoResult Fail(string reason, EpicMmoSnapshot snapshot = null)
        {
            // Unlike EpicLootResult, a failure here can still carry a snapshot. A null reason
            // becomes a generic message, so ErrorMessage is never null.
            return new EpicMmoResult { Success = false, ErrorMessage = reason ?? "Unknown EpicMMO adapter failure", Snapshot = snapshot };
        }
    }
}

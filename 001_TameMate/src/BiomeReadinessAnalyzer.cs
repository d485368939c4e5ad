/*
 * Plain data holders for biome readiness. BiomeBossBenchmark carries per-biome targets for armor,
 * health, stamina, eitr, combat skill, EpicMMO level and companion tier and level.
 * BiomeReadinessReport pairs the player's measured values with those targets, alongside per-area
 * scores, an overall score and text fields. Neither class has any behaviour beyond its fields.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TameMate
{
    internal sealed class BiomeBossBenchmark
    {
        public Heightmap.Biome Biome;
        public string BiomeDisplayName;
        public string BossName;
        public string DefeatedKey;
        public string NextBiomeName;
        public string TransitionDrop;

        public float TargetArmor;
        public float TargetHealth;
        public float TargetStamina;
        public float TargetEitr;
        public float TargetCombatSkill;
        public int TargetMmoLevel;
        public CreatureTier TargetCompanionTier;
        public int TargetCompanionLevel;
        public string RecommendedWeaponType;
        public string TacticalAdvice;
    }

    internal sealed class BiomeReadinessReport
    {
        public Heightmap.Biome Biome;
        public string BiomeDisplayName;
        public string BossName;
        public bool IsAscended;

        public int OverallScore;
        public string StatusRating;
        public string StatusColor;

        public float PlayerArmor;
        public float TargetArmor;
        public float ArmorScore;

        public float PlayerMaxHealth;
        public float TargetHealth;
        public float PlayerMaxStamina;
        public float TargetStamina;
        public float PlayerMaxEitr;
        public float TargetEitr;
        public int ActiveFoods;
        public float VitalityScore;

        public string BestCombatSkillName;
        public float BestCombatSkillLevel;
        public float TargetCombatSkill;
        public float SkillScore;

        public bool HasEpicMMO;
        public int PlayerMmoLevel;
        public int TargetMmoLevel;
        public float MmoScore;

        /// <summary>
        /// A reference with no initializer, so it is null on a newly constructed report until
        /// something assigns it.
        /// </summary>
        public Character StrongestCompanion;
        public CreatureTier CompanionTier;
        public CreatureTier TargetCompanionTier;
        public int CompanionLevel;
        public int TargetCompanionLevel;
        public float CompanionScore;

        /// <summary>
        /// Initialized inline, so a new report starts with an empty list rather than null, and
        /// callers can add to it directly.
        /// </summary>
        public List<string> ActionableRecommendations = new List<string>();
        public string NextBiomeName;
        public string TransitionDrop;
        public string TacticalAdvice;
    }
}

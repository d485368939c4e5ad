/*
 * Works out the world's current season from global keys and turns it into gameplay modifiers.
 * These are flat multipliers for XP, mount speed, loot radius and food use, extra damage added to
 * a hit, and a season label for a character. The season lookup is cached for two seconds of game
 * time. Every property and method here shares that one cached result, so repeated reads cost only
 * a time comparison.
 */
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace TameMate
{
    internal static class SeasonBridge
    {
        /// <summary>
        /// The cached season and the game time after which it is read again. Both start so that the
        /// first read after the zone system exists queries the keys.
        /// </summary>
        private static WorldSeason s_cachedSeason = WorldSeason.Unknown;
        private static float s_nextSeasonCheck = 0f;

        internal static WorldSeason CurrentSeason
        {
            get
            {
                // With no zone system the cache is bypassed and left untouched. Unknown is
                // returned without moving the timer.
                if (ZoneSystem.instance == null) return WorldSeason.Unknown;

                float now = Time.time;
                if (now < s_nextSeasonCheck) return s_cachedSeason;

                // Example: a read at time 10.0 queries the keys and sets the next check to 12.0.
                // Reads before then return the cached value.
                s_nextSeasonCheck = now + 2.0f;

                // Keys are checked in this fixed order. If more than one season key is set, the
                // earliest in the chain wins; with none set the season is Unknown.
                if (ZoneSystem.instance.GetGlobalKey("Season_Winter")) s_cachedSeason = WorldSeason.Winter;
                else if (ZoneSystem.instance.GetGlobalKey("Season_Spring")) s_cachedSeason = WorldSeason.Spring;
                else if (ZoneSystem.instance.GetGlobalKey("Season_Summer")) s_cachedSeason = WorldSeason.Summer;
                else if (ZoneSystem.instance.GetGlobalKey("Season_Fall")) s_cachedSeason = WorldSeason.Fall;
                else s_cachedSeason = WorldSeason.Unknown;

                return s_cachedSeason;
            }
        }

        // ==========================================
        // MULTIPLIERS RELATED TO THE CURRENT SEASON
        // ==========================================
        internal static float XpMultiplier => CurrentSeason == WorldSeason.Spring ? 1.25f : 1.0f;
        /// <summary>
        /// Each multiplier is neutral (1.0) outside its one season, e.g. LootRadiusMultiplier is
        /// 1.5 only in Fall.
        /// </summary>
        internal static float MountSpeedMultiplier => CurrentSeason == WorldSeason.Summer ? 1.10f : 1.0f;
        internal static float LootRadiusMultiplier => CurrentSeason == WorldSeason.Fall ? 1.5f : 1.0f;
        internal static float FoodConsumptionMultiplier => CurrentSeason == WorldSeason.Winter ? 1.2f : 1.0f;

        internal static void ApplySeasonalAttackBonus(Character attacker, HitData hit)
        {
            if (!attacker || hit == null) return;

            // The bonus is taken from the total before anything is added. Example: a hit totalling
            // 100 in Winter gains 10 frost, for 110 in all. A non-positive total is left as is.
            float baseDamage = hit.GetTotalDamage();
            if (baseDamage <= 0f) return;

            // Only one damage type is raised per hit, and an Unknown season adds nothing.
            switch (CurrentSeason)
            {
                case WorldSeason.Winter:
                    hit.m_damage.m_frost += baseDamage * 0.10f;
                    return;
                case WorldSeason.Summer:
                    hit.m_damage.m_fire += baseDamage * 0.10f;
                    return;
                case WorldSeason.Fall:
                    hit.m_damage.m_slash += baseDamage * 0.05f;
                    return;
                case WorldSeason.Spring:
                    hit.m_damage.m_blunt += baseDamage * 0.05f;
                    return;
                default:
                    return;
            }
        }

        internal static string Describe(Character c)
        {
            // The text depends only on the season; the character is only checked for presence. The
            // empty result lets callers skip appending.
            if (!c) return "";
            switch (CurrentSeason)
            {
                case WorldSeason.Winter: return "<color=#A0E0FF>❄\uFE0F Invierno:</color> Pelaje escarchado (+10% daño gélido y resistencia)";
                case WorldSeason.Spring: return "<color=#A0FFA0>🌱 Primavera:</color> Fertilidad (+25% XP y vitalidad)";
                case WorldSeason.Summer: return "<color=#FFA040>☀\uFE0F Verano:</color> Furia solar (+10% velocidad y daño ígneo)";
                case WorldSeason.Fall: return "<color=#FFD070>🍂 Otoño:</color> Cosecha (recolección montada +50% radio)";
                default: return "";
            }
        }
    }
}

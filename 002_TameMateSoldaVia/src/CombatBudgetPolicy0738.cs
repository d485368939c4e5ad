/*
 * Turns a difficulty mode into damage, health and resistance multipliers. Mode clamps the index,
 * and the table methods pick constants for that mode. Factor combines star scaling, compressed
 * growth and the moon multiplier with the GlobalBalancePolicy preset values. The result is one
 * correction multiplier that also scales the total offense down to DamageCap when it is exceeded.
 */
using UnityEngine;
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;


namespace TameMate.SoldaVia
{
    public static class CombatBudgetPolicy0738
    {
        public static int Mode(int d)
        {
            // Any index outside 0–3 falls back to mode 1, so every table below needs only four
            // cases.
            return d >= 0 && d < 4 ? d : 1;
        }

        public static float GrowthLimit(int d, bool boss)
        {
            d = Mode(d);
            return boss ? (d == 0 ? 1.08f : d == 1 ? 1.12f : d == 2 ? 1.16f : 1.22f)
                : (d == 0 ? 1.10f : d == 1 ? 1.15f : d == 2 ? 1.20f : 1.30f);
        }

        public static float DamageCap(int d)
        {
            d = Mode(d);
            return d == 0 ? 2.6f : d == 1 ? 3.6f : d == 2 ? 4.8f : 6.2f;
        }

        public static float StarFactor(int d, int stars, bool boss)
        {
            d = Mode(d); stars = Math.Max(0, stars);
            if (boss) return 1f + stars * GlobalBalancePolicy.Get(d).BossDamagePerStar;
            float up = d == 0 ? .03f : d == 1 ? .05f : d == 2 ? .075f : .1f;
            // Outside boss fights, the first two stars add 0.5 each and later stars add a smaller
            // step for the mode; mode 1 with 4 stars gives 1 + 1.0 + 0.1 = 2.1.
            return 1f + .5f * Math.Min(stars, 2) + up * Math.Max(0, stars - 2);
        }

        public static float Factor(int difficulty, int stars, bool boss, float observedGrowth, float moon)
        {
            int d = Mode(difficulty);
            // Growth that is non-finite or not positive leaves damage unchanged, which also keeps
            // the division below away from zero.
            if (float.IsNaN(observedGrowth) || float.IsInfinity(observedGrowth) || observedGrowth <= 0f) return 1f;
            GlobalBalancePreset p = GlobalBalancePolicy.Get(d);
            float expected = 1f + Math.Max(0, stars) * (boss ? p.BossDamagePerStar : p.DamagePerStar);
            // Growth above 1 keeps a fifth of its excess, then is capped; in mode 1 for a
            // non-boss, observed 2.0 gives min(1.15, 1.2) = 1.15, so the result carries 1.15 /
            // 2.0.
            float growth = observedGrowth <= 1f ? observedGrowth : Math.Min(GrowthLimit(d, boss), 1f + (observedGrowth - 1f) * .2f);
            float star = StarFactor(d, stars, boss);
            float offensive = p.EnemyDamage * star * growth * Math.Max(1f, moon);
            float cap = DamageCap(d);
            return star / expected * growth / observedGrowth * (offensive > cap ? cap / offensive : 1f);
        }

        public static float Health(int difficulty, float original)
        {
            // Values at or below 1 pass through unchanged; in mode 1, 3.0 gives 1 + 2.0 × 0.6 =
            // 2.2, which equals that mode's cap.
            int d = Mode(difficulty); if (original <= 1f) return original;
            float coefficient = d == 0 ? .65f : d == 1 ? .60f : 0.50f;
            float max = d == 0 ? 1.8f : d == 1 ? 2.2f : d == 2 ? 2.6f : 3.2f;
            return Math.Min(max, 1f + (original - 1f) * coefficient);
        }

        public static float Reduction(int difficulty, float original)
        {
            int d = Mode(difficulty); float cap = d == 3 ? .35f : .30f;
            // In mode 3, 0.8 gives 0.8 × 0.55 = 0.44, which is capped to 0.35.
            return Math.Min(cap, original * (d == 0 ? .65f : d == 1 ? .60f : 0.55f));
        }
    }
}

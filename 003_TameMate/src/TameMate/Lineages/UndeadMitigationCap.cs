/*
 * Caps the physical damage mitigation of tamed, non-player undead characters. A low-priority
 * prefix on Character.Damage(HitData) scales up blunt, slash and pierce damage. Install binds
 * optional static helpers from a core assembly through reflection. Each getter falls back to
 * synced ZDO values, or to zero, when its helper is missing or throws. The prefix collects tier
 * reduction, defense points, MMO bonus and equipped armor, and ComputePhysicalCorrectionFactor
 * turns them into one multiplier.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace TameMate.Lineages
{
    public static class UndeadMitigationCap
    {
        /// <summary>
        /// The keys are hashed once and used as ZDO int keys for the synced defense stat and the
        /// undead flag.
        /// </summary>
        private static readonly int s_defenseKey = StringExtensionMethods.GetStableHashCode("tm_stat_defense");
        private static readonly int s_isUndeadKey = StringExtensionMethods.GetStableHashCode("TM_IsUndead");
        /// <summary>
        /// The flag is set before the try block, so a failed install is not retried and a second
        /// call never patches Character.Damage twice.
        /// </summary>
        private static bool s_installed = false;

        private static Func<global::Character, bool> s_isUndeadFunc;
        private static Func<global::Character, float> s_getTierReductionFunc;
        private static Func<global::Character, float> s_getEquippedArmorFunc;
        private static Func<float> s_getMmoDefenseBonusFunc;

        public static void Install(HarmonyLib.Harmony harmony, Assembly coreAssembly)
        {
            if (s_installed) return;
            s_installed = true;

            // Any exception, such as CreateDelegate rejecting a method whose signature doesn't fit
            // the Func type, ends the install at that step. Later delegates, and possibly the
            // Damage patch, are then left unbound, and only a warning is logged.
            try
            {
                // Resolve delegates for faster access
                var undeadSysType = coreAssembly.GetType("TameMate.UndeadSystem");
                if (undeadSysType != null)
                {
                    var mi = AccessTools.Method(undeadSysType, "IsUndead", new Type[] { typeof(global::Character) });
                    if (mi != null) s_isUndeadFunc = (Func<global::Character, bool>)Delegate.CreateDelegate(typeof(Func<global::Character, bool>), mi);
                }

                var tierEngineType = coreAssembly.GetType("TameMate.SupremeTierEngine");
                if (tierEngineType != null)
                {
                    var mi = AccessTools.Method(tierEngineType, "GetTierDamageReduction", new Type[] { typeof(global::Character) });
                    if (mi != null) s_getTierReductionFunc = (Func<global::Character, float>)Delegate.CreateDelegate(typeof(Func<global::Character, float>), mi);
                }

                var equipType = coreAssembly.GetType("TameMate.CompanionEquipment");
                if (equipType != null)
                {
                    var mi = AccessTools.Method(equipType, "GetTotalEquippedArmor", new Type[] { typeof(global::Character) });
                    if (mi != null) s_getEquippedArmorFunc = (Func<global::Character, float>)Delegate.CreateDelegate(typeof(Func<global::Character, float>), mi);
                }

                var mmoType = coreAssembly.GetType("TameMate.EpicMMOBridge");
                if (mmoType != null)
                {
                    var pi = AccessTools.Property(mmoType, "CompanionDefenseBonus");
                    // Passing true to GetGetMethod also finds a non-public getter.
                    if (pi != null && pi.GetGetMethod(true) != null)
                        s_getMmoDefenseBonusFunc = (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), pi.GetGetMethod(true));
                }

                // Harmony patch for Character.Damage
                var damageMethod = AccessTools.Method(typeof(global::Character), nameof(global::Character.Damage), new Type[] { typeof(global::HitData) });
                var prefix = AccessTools.Method(typeof(UndeadMitigationCap), nameof(ApplyPhysicalMitigationCap));
                if (damageMethod != null && prefix != null)
                {
                    // Priority.Low orders this prefix after normal-priority prefixes on
                    // Character.Damage.
                    harmony.Patch(damageMethod, prefix: new HarmonyMethod(prefix) { priority = Priority.Low });
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[TameMate Lineages] UndeadMitigationCap.Install warning: " + ex.Message);
            }
        }

        /// <summary>
        /// The bound helper is used first, and any exception it throws is swallowed. Without it, a
        /// character counts as undead only if its valid ZDO holds TM_IsUndead equal to 1. No view
        /// or an invalid view gives false.
        /// </summary>
        public static bool IsUndead(global::Character c)
        {
            if (c == null) return false;
            if (s_isUndeadFunc != null)
            {
                try { return s_isUndeadFunc(c); } catch { }
            }
            var nview = c.GetComponent<global::ZNetView>();
            var zdo = (nview != null && nview.IsValid()) ? nview.GetZDO() : null;
            if (zdo != null)
            {
                return zdo.GetInt(s_isUndeadKey, 0) == 1;
            }
            return false;
        }

        /// <summary>
        /// Unlike IsUndead, this prefers the ZDO path: with a valid ZDO, the reduction comes from
        /// the cataclysmic pipeline using base tier, cataclysmic state, undead status and tamed
        /// status. The reflected helper is used only when no valid ZDO exists.
        /// </summary>
        public static float GetTierReduction(global::Character c)
        {
            if (c == null) return 0f;
            var nview = c.GetComponent<global::ZNetView>();
            var zdo = (nview != null && !ReferenceEquals(nview, null) && nview.IsValid()) ? nview.GetZDO() : null;
            if (zdo != null)
            {
                int baseTier = CataclysmicStateReader.GetEffectiveBaseTier(zdo);
                bool isCataclysmic = CataclysmicStateReader.IsCataclysmic(zdo);
                bool undead = IsUndead(c);
                return CataclysmicCombatPipeline.ComputeEffectiveDamageReduction(baseTier, isCataclysmic, undead, c.IsTamed());
            }
            if (s_getTierReductionFunc != null)
            {
                try { return s_getTierReductionFunc(c); } catch { }
            }
            return 0f;
        }

        /// <summary>
        /// Returns 0 when the helper is unbound or throws, which also switches off the armor branch
        /// of the correction.
        /// </summary>
        public static float GetEquippedArmor(global::Character c)
        {
            if (c == null) return 0f;
            if (s_getEquippedArmorFunc != null)
            {
                try { return s_getEquippedArmorFunc(c); } catch { }
            }
            return 0f;
        }

        public static float GetMmoBonus()
        {
            if (s_getMmoDefenseBonusFunc != null)
            {
                try { return s_getMmoDefenseBonusFunc(); } catch { }
            }
            return 0f;
        }

        /// <summary>
        /// Reads the synced defense point count and returns 0 when the view or ZDO is unavailable.
        /// </summary>
        public static int GetDefensePoints(global::Character c)
        {
            if (c == null) return 0;
            var nview = c.GetComponent<global::ZNetView>();
            var zdo = (nview != null && nview.IsValid()) ? nview.GetZDO() : null;
            if (zdo == null) return 0;
            return zdo.GetInt(s_defenseKey, 0);
        }

        /// <summary>
        /// Example: tierRed 0.6 and 30 points with no armor give tierFactor 0.4 and defenseFactor
        /// 0.4, so the multiplier is 0.16, below the cap 0.25; the result is 0.25/0.16 = 1.5625.
        /// Adding 50 armor changes defenseReduction to min(0.85, 0.6+0.225) = 0.825. The multiplier
        /// becomes 0.07 against a cap of 0.2, giving about 2.857.
        /// </summary>
        public static float ComputePhysicalCorrectionFactor(float tierRed, int defPoints, float mmoBonus, float equippedArmor, bool isTamed, bool isUndead)
        {
            // A factor of 1 leaves damage unchanged for anything not both tamed and undead.
            if (!isTamed || !isUndead) return 1.0f;

            float tierFactor = Mathf.Clamp01(1.0f - tierRed);

            // Each point gives 2%, capped at 60% before the MMO bonus is added. The bonus itself
            // has no cap here, and the clamp on defenseFactor keeps the factor at 0 or above.
            float defensePct = defPoints * 0.02f;
            float defenseReduction = Mathf.Min(0.6f, defensePct) + mmoBonus;
            bool hasArmor = equippedArmor > 0f;

            if (hasArmor)
            {
                // Armor follows a/(a+50), so 50 armor gives 0.5. It contributes at most 45%, and
                // the total is capped at 85%.
                float armorPct = Mathf.Clamp01(equippedArmor / (equippedArmor + 50.0f));
                defenseReduction = Mathf.Min(0.85f, defenseReduction + (armorPct * 0.45f));
            }

            float defenseFactor = Mathf.Clamp01(1.0f - defenseReduction);
            float currentMultiplier = tierFactor * defenseFactor;
            // The cap is the share of physical damage that must still get through: 0.2 with armor,
            // otherwise 0.25.
            float maxMitigation = hasArmor ? 0.8f : 0.75f;
            float cap = 1.0f - maxMitigation;

            // Scaling by cap/current makes the modeled multiplier equal the cap exactly. A
            // multiplier at or below 0.0001, for example 0 from full reduction, returns 1 rather
            // than dividing by a near-zero value.
            if (currentMultiplier < cap && currentMultiplier > 0.0001f)
                return cap / currentMultiplier;

            return 1.0f;
        }

        [HarmonyPriority(Priority.Low)]
        public static void ApplyPhysicalMitigationCap(global::Character __instance, global::HitData hit)
        {
            if (__instance == null || hit == null) return;
            if (!__instance.IsTamed() || __instance.IsPlayer()) return;

            bool isUndead = IsUndead(__instance);
            if (!isUndead) return;

            // Only blunt, slash and pierce are counted and scaled, so other damage types in the
            // hit are never changed.
            float physTotal = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce;
            if (physTotal <= 0.0001f) return;

            float tierRed = GetTierReduction(__instance);
            int defPoints = GetDefensePoints(__instance);
            float mmoBonus = GetMmoBonus();
            float equippedArmor = GetEquippedArmor(__instance);

            // Both flags are passed as true because the checks above have already returned for
            // untamed, player and non-undead characters.
            float corrFactor = ComputePhysicalCorrectionFactor(tierRed, defPoints, mmoBonus, equippedArmor, true, true);
            // The small margin skips rescaling when the factor is 1 or only differs from it by
            // float noise.
            if (corrFactor > 1.0001f)
            {
                hit.m_damage.m_blunt *= corrFactor;
                hit.m_damage.m_slash *= corrFactor;
                hit.m_damage.m_pierce *= corrFactor;
            }
        }
    }
}

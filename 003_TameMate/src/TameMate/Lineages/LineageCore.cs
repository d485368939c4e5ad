/*
 * Adjusts Valheim hit damage for tamed and wild cataclysmic creatures from a Harmony prefix on
 * Character.Damage, before the game's own damage calculation runs. On each hit, the prefix first
 * handles the attacker: it adds elemental damage scaled from the hit's physical total. It then
 * handles the target: it halves one elemental channel and rescales the whole hit by a tier-based
 * multiplier. Per-thread flags stop each apply method from re-entering itself while it runs. The
 * file also holds pure reduction helpers, a simulation report type that formats a readable
 * comparison, and a ticket type with an expiry check.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TameMate.Lineages
{
    /// <summary>
    /// Holds only static state, so one install and one set of delegates serve every creature in the
    /// process.
    /// </summary>
    public static class CataclysmicCombatPipeline
    {
        /// <summary>
        /// Set before the patch attempt, so any second call to Install does nothing, even when the
        /// first call could not patch.
        /// </summary>
        private static bool s_installed = false;

        /// <summary>
        /// ThreadStatic gives each thread its own copy of the wild-path re-entry guards, so work on
        /// one thread never blocks another.
        /// </summary>
        [ThreadStatic] private static bool s_isProcessingOutgoingWild;
        [ThreadStatic] private static bool s_isProcessingIncomingWild;

        /// <summary>
        /// Public hook checked first by GetNativeTierDamageReduction. If it throws, the exception
        /// is swallowed and the reflection lookup and fallback are used instead.
        /// </summary>
        public static Func<Character, float> NativeTierDamageReductionOverrideFunc;

        /// <summary>
        /// Filled lazily by the assembly scan in GetNativeTierDamageReduction. It stays null when
        /// that scan finds no matching method.
        /// </summary>
        private static Func<Character, float> s_getTierDamageReductionDelegate;
        private static bool s_getTierDamageReductionDelegateInitialized;

        /// <summary>
        /// Re-entry guards for the tamed outgoing and incoming paths, kept separate from the
        /// wild-path flags.
        /// </summary>
        [ThreadStatic] private static bool s_inOutgoingProcessing;
        [ThreadStatic] private static bool s_inIncomingProcessing;

        /// <summary>
        /// Instala parches Harmony tempranos para garantizar que los multiplicadores cataclísmicos y no-muertos apliquen
        /// PRE-mitigación (en raw damage en HitData) antes del cálculo de daño de Valheim.
        /// </summary>
        public static void Install(Harmony harmony, Assembly coreAssembly)
        {
            // Keeps install idempotent, so the same prefix is not added twice to Character.Damage.
            if (s_installed) return;
            s_installed = true;

            try
            {
                // Picks the Damage overload that takes exactly one HitData; if either lookup
                // returns null, nothing is patched.
                var characterDamageMethod = AccessTools.Method(typeof(Character), "Damage", new[] { typeof(HitData) });
                var combatPrefix = AccessTools.Method(typeof(CataclysmicCombatPipeline), "CombatDamagePrefix");

                if (characterDamageMethod != null && combatPrefix != null)
                {
                    harmony.Patch(characterDamageMethod, prefix: new HarmonyMethod(combatPrefix, priority: Priority.VeryHigh));
                }
            }
            catch (Exception ex)
            {
                // Install failures are logged as a warning and never rethrown, so mod startup
                // continues without the combat patch.
                Debug.LogWarning("[TameMate Lineages] CataclysmicCombatPipeline.Install warning: " + ex.Message);
            }
        }

        [HarmonyPriority(Priority.VeryHigh)]
        public static void CombatDamagePrefix(Character __instance, HitData hit)
        {
            // Both sides are processed on the same hit: attacker first, then target. When both
            // sides carry the same event, the elemental bonus just added is halved again by the
            // target's resistance step.
            if (__instance == null || hit == null) return;

            // 1. Procesar ataque saliente del atacante
            Character attacker = hit.GetAttacker();
            // Players are skipped on both sides, so only non-player characters ever get their hits
            // modified.
            if (attacker != null && !attacker.IsPlayer())
            {
                if (attacker.IsTamed())
                {
                    // Synchronizes the tamed creature's live state before its saved ZDO fields are
                    // read by the apply methods.
                    CataclysmicHudFormatter.EnsureLiveStateSynchronized(attacker);
                    ApplyOutgoingCataclysmicAttack(attacker, hit);
                }
                else if (CataclysmicStateReader.IsActiveWildCataclysm(attacker))
                {
                    ApplyOutgoingWildCataclysmicAttack(attacker, hit);
                }
            }

            // 2. Procesar daño entrante al objetivo
            if (!__instance.IsPlayer())
            {
                // A target is never handled by both branches: tamed status is checked first, and
                // the wild-event check runs only when it is false.
                if (__instance.IsTamed())
                {
                    CataclysmicHudFormatter.EnsureLiveStateSynchronized(__instance);
                    ApplyIncomingCataclysmicEffects(__instance, hit);
                    ContextualAdviceEngine.OnCompanionDamaged(__instance);
                }
                else if (CataclysmicStateReader.IsActiveWildCataclysm(__instance))
                {
                    ApplyIncomingWildCataclysmicEffects(__instance, hit);
                }
            }
        }

        /// <summary>
        /// Aplica multiplicador de daño elemental en ataque saliente de monturas salvajes cataclísmicas activas.
        /// </summary>
        public static void ApplyOutgoingWildCataclysmicAttack(Character attacker, HitData hit)
        {
            if (attacker == null || hit == null) return;
            // Returns at once if this thread is already inside this method.
            if (s_isProcessingOutgoingWild) return;

            try
            {
                s_isProcessingOutgoingWild = true;

                // Only blunt, slash and pierce count as the base for the bonus; hits with no
                // physical part (0.001 or less) get nothing.
                float physDmg = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce;
                if (physDmg <= 0.001f) return;

                string eventName = "";
                if (CataclysmicStateReader.ActiveCataclysmEventFunc != null)
                {
                    // The event name comes from a global delegate. If it throws, the name stays
                    // empty and the method returns on the next check.
                    try { eventName = CataclysmicStateReader.ActiveCataclysmEventFunc.Invoke(); } catch { }
                }

                if (string.IsNullOrEmpty(eventName)) return;
                // MagicalAurora and undead attackers add nothing on this wild outgoing path.
                if (string.Equals(eventName, "MagicalAurora", StringComparison.OrdinalIgnoreCase)) return;

                bool isUndead = CataclysmicStateReader.IsUndead(attacker);
                if (isUndead) return;

                // Uses a 5% fraction: a 100-point physical hit during Blizzard gains 5 frost
                // damage.
                ApplyElementalEventDamage(hit, eventName, physDmg, 0.05f);
            }
            finally
            {
                s_isProcessingOutgoingWild = false;
            }
        }

        /// <summary>
        /// Aplica reducción elemental de resistencia y mitigación base antes de calcular el modificador restante de Valheim.
        /// </summary>
        public static void ApplyIncomingWildCataclysmicEffects(Character target, HitData hit)
        {
            if (object.ReferenceEquals(target, null) || hit == null) return;
            // Same per-thread re-entry guard as the outgoing wild path, using its own flag.
            if (s_isProcessingIncomingWild) return;

            try
            {
                s_isProcessingIncomingWild = true;

                string eventName = "";
                if (CataclysmicStateReader.ActiveCataclysmEventFunc != null)
                {
                    try { eventName = CataclysmicStateReader.ActiveCataclysmEventFunc.Invoke(); } catch { }
                }

                if (string.IsNullOrEmpty(eventName)) return;

                // Halves the hit's channel for the current event before the multiplier scales the
                // whole hit.
                ApplyElementalEventResistance(hit, eventName);

                ZNetView nview = target.GetComponent<ZNetView>();
                ZDO zdo = (nview != null && !object.ReferenceEquals(nview, null)) ? SafeGetZDO(nview) : null;
                // Without a valid ZDO the creature is treated as base tier 1.
                int baseTier = zdo != null ? CataclysmicStateReader.GetEffectiveBaseTier(zdo) : 1;
                bool isUndead = CataclysmicStateReader.IsUndead(target);

                float baseReduction = GetBaseTierReduction(baseTier);
                // Being undead adds 0.10 to the base tier reduction. The floor then adds a further
                // 0.08 and is clamped to the range 0 to 1.
                float combinedRed = baseReduction + (isUndead ? 0.10f : 0.0f);
                float magicFloor = Mathf.Clamp01(combinedRed + 0.08f);
                float nativeReduction = GetNativeTierDamageReduction(target);
                // The denominator is floored at 0.001 so a native reduction of 1 cannot divide by
                // zero. Example: tier 1, not undead, fallback native 0.1625 gives floor 0.16 and
                // multiplier 0.84/0.8375 ≈ 1.003.
                float multiplier = (1.0f - magicFloor) / Mathf.Max(0.001f, 1.0f - nativeReduction);

                // If the floor is below the native reduction, the multiplier exceeds 1 and the hit
                // grows.
                hit.ApplyModifier(multiplier);
            }
            finally
            {
                s_isProcessingIncomingWild = false;
            }
        }

        /// <summary>
        /// Resolves a reduction in order: the override hook, then a method found by reflection,
        /// then a fixed formula. Exceptions at any step move on to the next one.
        /// </summary>
        public static float GetNativeTierDamageReduction(Character target)
        {
            if (target == null) return 0.0f;

            if (NativeTierDamageReductionOverrideFunc != null)
            {
                try { return NativeTierDamageReductionOverrideFunc(target); } catch { }
            }

            if (!s_getTierDamageReductionDelegateInitialized)
            {
                // The flag is set before scanning, so the assembly search runs at most once, even
                // if it finds nothing or throws.
                s_getTierDamageReductionDelegateInitialized = true;
                try
                {
                    foreach (var asmScan in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        // Matches the assembly name case-insensitively and stops at the first
                        // match, whether or not the type or method exists there.
                        if (asmScan != null && string.Equals(asmScan.GetName().Name, "TameMate", StringComparison.OrdinalIgnoreCase))
                        {
                            var engineType = asmScan.GetType("TameMate.SupremeTierEngine", false);
                            if (engineType != null)
                            {
                                // The method must be static and take a single Character, or
                                // CreateDelegate cannot bind it to Func<Character, float>.
                                var method = engineType.GetMethod("GetTierDamageReduction", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(Character) }, null);
                                if (method != null)
                                {
                                    s_getTierDamageReductionDelegate = (Func<Character, float>)Delegate.CreateDelegate(typeof(Func<Character, float>), method);
                                }
                            }
                            break;
                        }
                    }
                }
                catch { }
            }

            if (s_getTierDamageReductionDelegate != null)
            {
                try { return s_getTierDamageReductionDelegate(target); } catch { }
            }

            // Fallback matemático si TameMate está compilado en versión previa o no cargada
            bool isUndead = CataclysmicStateReader.IsUndead(target);
            // Undead gives 0.40 × 0.65 = 0.26; any other creature gives 0.25 × 0.65 = 0.1625.
            float nativeRed = isUndead ? 0.40f : 0.25f;
            return nativeRed * 0.65f;
        }

        /// <summary>
        /// Aplica el multiplicador elemental de daño en ataque saliente para bestias cataclísmicas desacopladas (tamed pending).
        /// </summary>
        public static void ApplyOutgoingCataclysmicAttack(Character attacker, HitData hit)
        {
            // Returns at once for a null attacker or hit.
            if (attacker == null || hit == null) return;

            // The guard is raised before the try block; the finally block still clears it on every
            // exit.
            if (s_inOutgoingProcessing) return;
            s_inOutgoingProcessing = true;

            try
            {
                ZNetView nview = attacker.GetComponent<ZNetView>();
                ZDO zdo = (nview != null && !object.ReferenceEquals(nview, null)) ? SafeGetZDO(nview) : null;
                // A creature without a valid ZDO gets no bonus.
                if (zdo == null) return;

                CataclysmicClassification cls = CataclysmicStateReader.Classify(zdo);
                // Only the DecoupledCataclysmic classification adds outgoing damage here; other
                // tamed creatures pass through unchanged.
                if (cls != CataclysmicClassification.DecoupledCataclysmic) return;

                float physDmg = hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce;
                if (physDmg <= 0.001f) return;

                string eventName = zdo.GetString(CataclysmicStateReader.SavedEventKey, "");
                bool isUndead = CataclysmicStateReader.IsUndead(zdo);
                // Undead attackers use a 15% fraction, others 20%. For example, a 100-point
                // physical hit during Thunderstorm adds 20 lightning damage.
                float multiplierFraction = isUndead ? 0.15f : 0.20f;

                // The event comes from the creature's saved ZDO key, not the global event. A
                // missing key uses the GetString default, and that default matches none of the
                // four names.
                ApplyElementalEventDamage(hit, eventName, physDmg, multiplierFraction);
            }
            finally
            {
                s_inOutgoingProcessing = false;
            }
        }

        /// <summary>
        /// Aplica resistencia elemental y reducción de mitigación para bestias desacopladas (tamed pending).
        /// </summary>
        public static void ApplyIncomingCataclysmicEffects(Character target, HitData hit)
        {
            if (target == null || hit == null) return;

            // Blocks nested calls on the same thread while an incoming hit on a tamed creature is
            // processed.
            if (s_inIncomingProcessing) return;

            try
            {
                s_inIncomingProcessing = true;
                ZNetView nview = target.GetComponent<ZNetView>();
                ZDO zdo = (nview != null && !object.ReferenceEquals(nview, null)) ? SafeGetZDO(nview) : null;
                if (zdo == null) return;

                bool isCata = CataclysmicStateReader.IsCataclysmic(zdo);
                // Non-cataclysmic tamed creatures get no change at all, neither resistance nor
                // multiplier.
                if (!isCata) return;

                string eventName = zdo.GetString(CataclysmicStateReader.SavedEventKey, "");
                // Resistance applies to every cataclysmic classification; the tier multiplier
                // below applies only to decoupled ones.
                ApplyElementalEventResistance(hit, eventName);

                CataclysmicClassification cls = CataclysmicStateReader.Classify(zdo);
                if (cls == CataclysmicClassification.DecoupledCataclysmic)
                {
                    int baseTier = CataclysmicStateReader.GetEffectiveBaseTier(zdo);
                    bool isUndead = CataclysmicStateReader.IsUndead(zdo);

                    float baseReduction = GetBaseTierReduction(baseTier);
                    // This path adds 0.08 for undead, not the 0.10 used on the wild path. It
                    // divides by the same combined reduction instead of a native value.
                    float combinedRed = baseReduction + (isUndead ? 0.08f : 0.0f);
                    float magicFloor = Mathf.Clamp01(combinedRed + 0.08f);
                    // Example: tier 4, not undead gives combined 0.33, floor 0.41 and multiplier
                    // 0.59/0.67 ≈ 0.881. The same tier when undead gives 0.51/0.59 ≈ 0.864.
                    float multiplier = (1.0f - magicFloor) / Mathf.Max(0.001f, 1.0f - combinedRed);
                    hit.ApplyModifier(multiplier);
                }
            }
            finally
            {
                s_inIncomingProcessing = false;
            }
        }

        /// <summary>
        /// Maps tiers 1 to 10 to a reduction fraction; any other tier, including 0 and negatives,
        /// gets the tier-1 value 0.08. Tier 9 is 0.28, below both neighbours, and the table matches
        /// the one in ComputeEffectiveDamageReduction.
        /// </summary>
        public static float GetBaseTierReduction(int tier)
        {
            switch (tier)
            {
                case 1: return 0.08f;
                case 2: return 0.12f;
                case 3: return 0.16f;
                case 4: return 0.33f;
                case 5: return 0.38f;
                case 6: return 0.44f;
                case 7: return 0.50f;
                case 8: return 0.55f;
                case 9: return 0.28f;
                case 10: return 0.60f;
                default: return 0.08f;
            }
        }

        /// <summary>
        /// Returns null when the view is invalid or GetZDO throws, so callers only need to check
        /// for null.
        /// </summary>
        private static ZDO SafeGetZDO(ZNetView view)
        {
            try { return view.IsValid() ? view.GetZDO() : null; } catch { return null; }
        }

        /// <summary>
        /// The extra damage is physDmg × fraction, added to the one channel named by the event. Any
        /// name other than the four listed falls to fire.
        /// </summary>
        public static void ApplyElementalEventDamage(HitData hit, string eventName, float physDmg, float fraction = 0.15f)
        {
            if (hit == null || physDmg <= 0.001f) return;
            // MagicalAurora ignores the fraction and always adds 10% of physical damage as spirit.
            float extra = physDmg * fraction;

            if (string.Equals(eventName, "Blizzard", StringComparison.OrdinalIgnoreCase)) hit.m_damage.m_frost += extra;
            else if (string.Equals(eventName, "Thunderstorm", StringComparison.OrdinalIgnoreCase)) hit.m_damage.m_lightning += extra;
            else if (string.Equals(eventName, "ToxicFog", StringComparison.OrdinalIgnoreCase)) hit.m_damage.m_poison += extra;
            else if (string.Equals(eventName, "MagicalAurora", StringComparison.OrdinalIgnoreCase)) hit.m_damage.m_spirit += (physDmg * 0.1f);
            else hit.m_damage.m_fire += extra;
        }

        /// <summary>
        /// Halves exactly one channel chosen by event name, with fire as the default. Other
        /// elemental channels and physical damage are left untouched.
        /// </summary>
        public static void ApplyElementalEventResistance(HitData hit, string eventName)
        {
            if (hit == null) return;

            if (string.Equals(eventName, "Blizzard", StringComparison.OrdinalIgnoreCase)) hit.m_damage.m_frost *= 0.5f;
            else if (string.Equals(eventName, "Thunderstorm", StringComparison.OrdinalIgnoreCase)) hit.m_damage.m_lightning *= 0.5f;
            else if (string.Equals(eventName, "ToxicFog", StringComparison.OrdinalIgnoreCase)) hit.m_damage.m_poison *= 0.5f;
            else if (string.Equals(eventName, "MagicalAurora", StringComparison.OrdinalIgnoreCase)) hit.m_damage.m_spirit *= 0.5f;
            else hit.m_damage.m_fire *= 0.5f;
        }

        /// <summary>
        /// Calcula la reducción unificada de Mitigación Pre-Armor (Motor Supremo), compensando repelencias de No-Muerto y Tamed.
        /// </summary>
        public static float ComputeEffectiveDamageReduction(int baseTier, bool isCataclysmic, bool isUndead, bool isTamed)
        {
            // Starts from the same per-tier table as GetBaseTierReduction.
            float nativeTierRed;
            switch (baseTier)
            {
                case 1: nativeTierRed = 0.08f; break;
                case 2: nativeTierRed = 0.12f; break;
                case 3: nativeTierRed = 0.16f; break;
                case 4: nativeTierRed = 0.33f; break;
                case 5: nativeTierRed = 0.38f; break;
                case 6: nativeTierRed = 0.44f; break;
                case 7: nativeTierRed = 0.50f; break;
                case 8: nativeTierRed = 0.55f; break;
                case 9: nativeTierRed = 0.28f; break; // Nexus Evolutionary
                case 10: nativeTierRed = 0.60f; break;
                default: nativeTierRed = 0.08f; break;
            }

            // Tier 9 never receives the cataclysmic bonus; only the undead bonus can raise it. For
            // example, a tamed undead creature gives 0.28 + 0.08 = 0.36.
            if (baseTier == 9)
            {
                float v9 = nativeTierRed;
                if (isUndead) v9 += isTamed ? 0.08f : 0.10f;
                return Mathf.Clamp01(v9);
            }

            // Other tiers add 0.08 for cataclysmic, then 0.08 if tamed undead or 0.10 if wild
            // undead. For example, tier 8 cataclysmic wild undead gives 0.55 + 0.08 + 0.10 = 0.73.
            float v = nativeTierRed;
            if (isCataclysmic) v += 0.08f;
            if (isUndead) v += isTamed ? 0.08f : 0.10f;

            // The clamp keeps the result between 0 and 1 even when the bonuses stack past full
            // reduction.
            return Mathf.Clamp01(v);
        }

        /// <summary>
        /// Combina la reducción de daño absoluto y la mitigación física sin repeler magnitudes al invertirse.
        /// </summary>
        public static float ComputeCombinedMultiplier(float tierRed, float compMitigation)
        {
            // Each factor is clamped to the range 0 to 1, so a reduction over 1 gives 0 and a
            // negative reduction cannot amplify. Example: 0.33 and 0.5 give 0.67 × 0.5 = 0.335.
            float multTier = Mathf.Clamp01(1.0f - tierRed);
            float multMit = Mathf.Clamp01(1.0f - compMitigation);
            return multTier * multMit;
        }

        /// <summary>
        /// Performs no calculation itself; it passes its values on to UndeadMitigationCap and
        /// returns that result unchanged.
        /// </summary>
        public static float ComputePhysicalCorrectionFactor(float combinedTierRed, int defPoints, float mmoBonus, float equippedArmor, bool isUndead, bool isTamed)
        {
            return UndeadMitigationCap.ComputePhysicalCorrectionFactor(combinedTierRed, defPoints, mmoBonus, equippedArmor, isTamed, isUndead);
        }
    }
    /// <summary>
    /// Reporte tipado de la simulación dry-run de armonización.
    /// </summary>
    public sealed class HarmonizationSimulationReport
    {
        /// <summary>
        /// When false, FormatUserReadableReport prints only ErrorMessage, or a default text if
        /// ErrorMessage is null.
        /// </summary>
        public bool IsValid { get; set; }
        public string ErrorMessage { get; set; }

        public CataclysmicClassification OriginalClassification { get; set; }
        public bool IsUndead { get; set; }

        public string EventName { get; set; }
        public string EventDisplayName { get; set; }

        public int CurrentLegacyTier { get; set; }
        public int TargetBiologicalTier { get; set; }
        public string TargetTierName { get; set; }

        /// <summary>
        /// Salud nativa base (sin mods RPG ni multiplicadores dinámicos aplicados).
        /// </summary>
        public float NativeBaseHealth { get; set; }

        public int WildLevel { get; set; }
        public int RpgHealthPoints { get; set; }

        // Estado Actual
        public float CurrentHealthMult { get; set; }
        public float CurrentDamageMult { get; set; }
        public float CurrentTierReduction { get; set; }
        public float CurrentSpeedMult { get; set; }
        public float CurrentEstimatedMaxHp { get; set; }

        // Estado Proyectado
        public float ProjectedHealthMult { get; set; }
        public float ProjectedDamageMult { get; set; }
        public float ProjectedTierReduction { get; set; }
        public float ProjectedSpeedMult { get; set; }
        public float ProjectedEstimatedMaxHp { get; set; }

        // Diferenciales
        public float DeltaHealthMult => ProjectedHealthMult - CurrentHealthMult;
        /// <summary>
        /// The delta properties are computed on every read as projected minus current, so they are
        /// never stored or set.
        /// </summary>
        public float DeltaDamageMult => ProjectedDamageMult - CurrentDamageMult;
        public float DeltaTierReduction => ProjectedTierReduction - CurrentTierReduction;
        public float DeltaSpeedMult => ProjectedSpeedMult - CurrentSpeedMult;
        public float DeltaEstimatedMaxHp => ProjectedEstimatedMaxHp - CurrentEstimatedMaxHp;

        // Topes MMO P-05
        public bool TriggersP05CapNoArmor { get; set; }
        /// <summary>
        /// These values are printed only when IsUndead is true.
        /// </summary>
        public bool TriggersP05CapWithArmor { get; set; }
        public float EffectivePhysicalMitigationNoArmor { get; set; }
        public float EffectivePhysicalMitigationWithArmor { get; set; }

        /// <summary>
        /// Printed verbatim under its own heading; a null value produces only an empty line.
        /// </summary>
        public string EpistemicNotice { get; set; }

        // Invariantes de preservación
        public bool StarsPreserved { get; set; }
        public bool ExperiencePreserved { get; set; }
        public bool RpgStatsPreserved { get; set; }
        public bool SaddlebagsPreserved { get; set; }
        public bool CustomNamePreserved { get; set; }
        public bool MasteriesPreserved { get; set; }
        public bool CurrentHealthRatioPreserved { get; set; }

        // Control operativo Gate B
        public bool IsSimulationMode { get; set; }
        public bool LiveWriteExecuted { get; set; }
        public bool GuidPersistedDuringSimulation { get; set; }
        public bool HasAuthority { get; set; }

        public string FormatUserReadableReport()
        {
            if (!IsValid)
            {
                return "[ERROR EN RITUAL] " + (ErrorMessage ?? "Entrada inválida.");
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("=== REPORTE DE SIMULACIÓN DE ARMONIZACIÓN CATACLÍSMICA ===");
            // InvariantCulture keeps numeric formatting the same on every client locale.
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "Estado Actual: {0} (Tier Legado {1})", OriginalClassification, CurrentLegacyTier));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "Tier Base a Armonizar: {0} (Tier {1})", TargetTierName, TargetBiologicalTier));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "Afinidad Elemental: {0} ({1})", EventDisplayName, EventName));

            if (IsUndead)
            {
                sb.AppendLine("Estado No-Muerto: COEXISTE (Híbrido Cataclysmic + Undead)");
            }
            sb.AppendLine();

            sb.AppendLine("--- COMPARATIVA DE MULTIPLICADORES Y SALUD REAL ---");
            // In a two-section format, zero uses the first section, so an unchanged value prints
            // as +0.000 rather than 0.000.
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "Salud Mult: x{0:F3} -> x{1:F3} (Delta: {2:+0.000;-0.000})", CurrentHealthMult, ProjectedHealthMult, DeltaHealthMult));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "Salud Máx:  {0:F0} HP -> {1:F0} HP (Delta: {2:+0;-0} HP)", CurrentEstimatedMaxHp, ProjectedEstimatedMaxHp, DeltaEstimatedMaxHp));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "Daño:       x{0:F2} -> x{1:F2} (Delta: {2:+0.00;-0.00})", CurrentDamageMult, ProjectedDamageMult, DeltaDamageMult));
            // The % custom format multiplies by 100, so a delta of 0.05 prints as +5.0%.
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "Mitigación: {0:P0} -> {1:P0} (Delta: {2:+0.0%;-0.0%})", CurrentTierReduction, ProjectedTierReduction, DeltaTierReduction));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "Velocidad:  x{0:F3} -> x{1:F3} (Delta: {2:+0.000;-0.000})", CurrentSpeedMult, ProjectedSpeedMult, DeltaSpeedMult));
            sb.AppendLine();

            // The undead mitigation block appears only for undead creatures; other reports skip it
            // entirely.
            if (IsUndead)
            {
                sb.AppendLine("--- CONTROL DE TOPE FÍSICO P-05 (UNDEAD) ---");
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "Mitigación Física Sin Alforjas: {0:P0} (Tope Máx: 75%) [Cap Activo: {1}]", EffectivePhysicalMitigationNoArmor, TriggersP05CapNoArmor ? "SÍ" : "NO"));
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "Mitigación Física Con Alforjas: {0:P0} (Tope Máx: 80%) [Cap Activo: {1}]", EffectivePhysicalMitigationWithArmor, TriggersP05CapWithArmor ? "SÍ" : "NO"));
                sb.AppendLine();
            }

            sb.AppendLine("--- GARANTÍAS DE PRESERVACIÓN 1:1 ---");
            // Each preservation flag prints only one of two labels; the report shows no other
            // detail about what changed.
            sb.AppendLine($"- Estrellas (Nivel salvaje):    {(StarsPreserved ? "PRESERVADO 100%" : "ALERTA")}");
            sb.AppendLine($"- Nivel y XP de Compañero:     {(ExperiencePreserved ? "PRESERVADO 100%" : "ALERTA")}");
            sb.AppendLine($"- Atributos RPG Asignados:     {(RpgStatsPreserved ? "PRESERVADO 100%" : "ALERTA")}");
            sb.AppendLine($"- Alforjas e Inventario:       {(SaddlebagsPreserved ? "PRESERVADO 100%" : "ALERTA")}");
            sb.AppendLine($"- Nombre y Vínculo:            {(CustomNamePreserved ? "PRESERVADO 100%" : "ALERTA")}");
            sb.AppendLine($"- Maestrías y Pasivas:         {(MasteriesPreserved ? "PRESERVADO 100%" : "ALERTA")}");
            sb.AppendLine($"- Ratio de Salud Actual (%):   {(CurrentHealthRatioPreserved ? "PRESERVADO 100%" : "ALERTA")}");
            sb.AppendLine();

            sb.AppendLine("--- ADVERTENCIA EPISTÉMICA ---");
            sb.AppendLine(EpistemicNotice);
            sb.AppendLine();

            // LiveWriteExecuted alone decides the ZDO write label; IsSimulationMode alone decides
            // the mode label, so the two labels are read independently.
            sb.AppendLine($"MODO: {(IsSimulationMode ? "SIMULACIÓN ESTRICTA (DRY-RUN)" : "EN VIVO")} | ESCRITURA EN ZDO: {(LiveWriteExecuted ? "EJECUTADA" : "BLOQUEADA (0 ESCRITURAS)")}");
            sb.AppendLine("==========================================================");

            return sb.ToString();
        }
    }

    /// <summary>
    /// Ticket de sesión de armonización que expira o se consume tras apply.
    /// </summary>
    public sealed class PendingRitualTicket
    {
        public string TicketId { get; set; }
        public long WorldUid { get; set; }
        public string CompanionGuid { get; set; }
        public int PrefabHash { get; set; }
        public int TargetBiologicalTier { get; set; }
        public string PreStateSha256 { get; set; }
        public string RequestingPlayerId { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public DateTime ExpiresAtUtc { get; set; }
        public bool IsConsumed { get; set; }
        public HarmonizationSimulationReport SimulationReport { get; set; }

        /// <summary>
        /// Expects a UTC time from the caller, to match ExpiresAtUtc.
        /// </summary>
        public bool IsValidAndActive(DateTime nowUtc)
        {
            // The expiry check is inclusive: a ticket checked exactly at ExpiresAtUtc is still
            // active, and any consumed ticket is inactive whatever the time.
            return !IsConsumed && nowUtc <= ExpiresAtUtc;
        }
    }
}

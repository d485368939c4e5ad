/*
 * Scores a player's capability profile against eight fixed combat archetypes and turns the scores
 * into a labelled classification. Both public Classify overloads replace missing vectors with
 * fresh default vectors and hand off to ClassifyInternal. ClassifyInternal derives a power level
 * and tier from the effective profile, gets one score in [0, 1] per archetype from the affinity
 * calculators and ranks the top two. It then picks one of three outcomes: Neutral, a
 * registry-backed Hybrid, or a pure archetype with an optional secondary. Two of the threshold
 * constants also serve as weights or offsets inside the calculators, so changing one shifts both
 * decision boundaries and scores.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// Motor de clasificación de arquetipos de roles táctico-ofensivos.
    /// Evalúa dinámicamente el perfil efectivo de capacidades (PRL) y correlaciona
    /// stats permanentes con doble fuente de armas/equipo.
    /// </summary>
    public static class RpgArchetypeEngine
    {
        // --- Umbrales de Diagnóstico y Balance ---
        public const float MinSpecializationThreshold = 0.18f; // Por encima de este umbral, el jugador tiene un rol definido.
        /// <summary>
        /// Largest gap between the top two affinities that still counts as co-dominant. It is also
        /// a weight in the Mage and Tamer calculators, the offset in the Berserker dominance test,
        /// and the divisor that scales the hybrid score.
        /// </summary>
        public const float HybridCoDominanceMargin = 0.15f;         // Margen máximo entre afinidades primaria y secundaria para declarar un Híbrido.
        /// <summary>
        /// Floor that both top affinities must reach to form a Hybrid. It also divides the affinity
        /// gap when computing hybrid confidence, so a gap of 0.15 halves the confidence.
        /// </summary>
        public const float HybridMinAffinityThreshold = 0.30f; // Ambas afinidades deben superar este piso mínimo.
        /// <summary>
        /// Floor for flagging a secondary affinity and for the power-level half of the Neutral
        /// test. It is reused as the Tank shield bonus and as a 0.20 weight in several calculators.
        /// </summary>
        public const float SecondaryAffinityThreshold = 0.20f; // Umbral mínimo para identificar un subrol secundario.

        /// <summary>
        /// Clasifica el arquetipo de un jugador basado en su snapshot de capacidades PRL.
        /// </summary>
        public static ArchetypeClassificationResult Classify(RpgPlayerCapabilitySnapshot snapshot)
        {
            // A null snapshot short-circuits to a Neutral Novice result with full Neutral
            // affinity, skipping all scoring.
            if (snapshot == null)
            {
                return CreateNeutralResult("Snapshot nulo provisto al motor de arquetipos.");
            }

            // Missing vectors become default vectors so the calculators and magnitude calls can
            // read fields without null checks.
            UniversalCapabilityVector eff = snapshot.EffectiveProfile ?? new UniversalCapabilityVector();
            UniversalCapabilityVector perm = snapshot.PermanentProgression ?? new UniversalCapabilityVector();
            UniversalCapabilityVector equip = snapshot.ActiveEquipment ?? new UniversalCapabilityVector();

            RpgWeaponCategory activeWeapon = snapshot.ActiveWeaponCategory;
            // A null or empty shield type is later treated the same as "None" by the Tank
            // calculator.
            string shieldType = snapshot.ActiveShieldType;

            return ClassifyInternal(eff, perm, equip, activeWeapon, shieldType);
        }

        /// <summary>
        /// Clasificación directa pasando el vector de perfil efectivo.
        /// </summary>
        public static ArchetypeClassificationResult Classify(
            UniversalCapabilityVector effectiveProfile,
            UniversalCapabilityVector permanentProgression,
            UniversalCapabilityVector activeEquipment,
            RpgWeaponCategory activeWeapon = RpgWeaponCategory.None,
            string shieldType = "None")
        {
            // Same null replacement as the snapshot overload; the default shieldType of "None"
            // means no shield bonus for Tank.
            UniversalCapabilityVector eff = effectiveProfile ?? new UniversalCapabilityVector();
            UniversalCapabilityVector perm = permanentProgression ?? new UniversalCapabilityVector();
            UniversalCapabilityVector equip = activeEquipment ?? new UniversalCapabilityVector();

            return ClassifyInternal(eff, perm, equip, activeWeapon, shieldType);
        }

        /// <summary>
        /// Núcleo de clasificación interna.
        /// </summary>
        private static ArchetypeClassificationResult ClassifyInternal(
            UniversalCapabilityVector eff,
            UniversalCapabilityVector perm,
            UniversalCapabilityVector equip,
            RpgWeaponCategory activeWeapon,
            string shieldType)
        {
            ArchetypeClassificationResult result = new ArchetypeClassificationResult();
            result.TimestampUtc = DateTime.UtcNow;

            // 1. Cálculo de Magnitudes Agregadas
            // Consideramos 5.5 como el umbral "Maestro" en una escala unitaria.
            float totalEffMag = eff.GetTotalMagnitude();
            // Power level is the total magnitude divided by 5.5 and clamped, so a total of 2.75
            // gives 0.5 and anything at or above 5.5 gives 1.
            result.EffectivePowerLevel = Mathf.Clamp01(totalEffMag / 5.5f);

            // 2. Clasificación de Rango (SpecializationTier)
            float maxVal = eff.GetPeakCapabilityValue();
            // Tiers are checked in order. Novice needs both a low power level and a low peak,
            // while each later step is blocked if either measure stays low. For example, power 0.5
            // with peak 0.6 fails both Developing tests and lands in Specialized, since 0.5 is
            // below 0.70.
            if (result.EffectivePowerLevel < MinSpecializationThreshold && maxVal < 0.25f)
            {
                result.Tier = ArchetypeSpecializationTier.Novice;
            }
            else if (result.EffectivePowerLevel < 0.40f || maxVal < 0.50f)
            {
                result.Tier = ArchetypeSpecializationTier.Developing;
            }
            else if (result.EffectivePowerLevel < 0.70f || maxVal < 0.80f)
            {
                result.Tier = ArchetypeSpecializationTier.Specialized;
            }
            else
            {
                result.Tier = ArchetypeSpecializationTier.Master;
            }

            // 3. Evaluación de Afinidades en Arquetipos Canónicos del Juego
            float tankAffinity = CalculateTankAffinity(eff, equip, shieldType);
            float warriorAffinity = CalculateWarriorAffinity(eff, perm, equip);
            float berserkerAffinity = CalculateBerserkerAffinity(eff, equip);
            float assassinAffinity = CalculateAssassinAffinity(eff, perm, equip);
            float lancerAffinity = CalculateLancerAffinity(eff, perm, equip);
            float archerAffinity = CalculateArcherAffinity(eff, perm, equip);
            float mageAffinity = CalculateMageAffinity(eff, perm, equip);
            float tamerAffinity = CalculateTamerAffinity(eff, perm);

            // Each score is stored by archetype id so the ranking loop can scan them; later
            // branches also write Neutral and Hybrid entries into the same map.
            result.AllAffinities[RpgArchetypeId.Tank] = tankAffinity;
            result.AllAffinities[RpgArchetypeId.Warrior] = warriorAffinity;
            result.AllAffinities[RpgArchetypeId.Berserker] = berserkerAffinity;
            result.AllAffinities[RpgArchetypeId.Assassin] = assassinAffinity;
            result.AllAffinities[RpgArchetypeId.Lancer] = lancerAffinity;
            result.AllAffinities[RpgArchetypeId.Archer] = archerAffinity;
            result.AllAffinities[RpgArchetypeId.Mage] = mageAffinity;
            result.AllAffinities[RpgArchetypeId.Tamer] = tamerAffinity;

            // 4. Identificar arquetipos primario y secundario (sin LINQ)
            RpgArchetypeId primary = RpgArchetypeId.Neutral;
            // Starting at -1 lets any score, including 0, claim a slot; with eight scores in the
            // map both slots end up filled.
            float primaryVal = -1f;
            RpgArchetypeId secondary = RpgArchetypeId.Neutral;
            float secondaryVal = -1f;

            int highAffinityCount = 0;
            // Single pass over every entry in the map that tracks the top two: a new best pushes
            // the old best down to second. Both comparisons are strict, so ties go to whichever
            // entry is enumerated first and primaryVal never falls below secondaryVal. The same
            // pass counts entries at or above 0.5.
            foreach (KeyValuePair<RpgArchetypeId, float> kvp in result.AllAffinities)
            {
                if (kvp.Value >= 0.5f)
                {
                    highAffinityCount++;
                }

                if (kvp.Value > primaryVal)
                {
                    secondaryVal = primaryVal;
                    secondary = primary;
                    primaryVal = kvp.Value;
                    primary = kvp.Key;
                }
                else if (kvp.Value > secondaryVal)
                {
                    secondaryVal = kvp.Value;
                    secondary = kvp.Key;
                }
            }

            result.HighAffinityCount = highAffinityCount;
            // Needs the Master tier plus at least three affinities of 0.5 or more; within this
            // method it only selects the wording of the hybrid diagnostic.
            result.IsMultidisciplinaryMaster = result.Tier == ArchetypeSpecializationTier.Master && highAffinityCount >= 3;

            // 5. Explicabilidad (Provenance)
            result.ProvenanceSummary = string.Format(CultureInfo.InvariantCulture,
                                       "Capacidades efectivas evaluadas: " +
                                       "Total={0:F2}, Pico={1:F2}. " +
                                       "Permanente={2:F2}, " +
                                       "Equipamiento={3:F2}.",
                                       totalEffMag, maxVal, perm.GetTotalMagnitude(), equip.GetTotalMagnitude());

            // 6. Índice de Especialización
            float mean = totalEffMag / 9f;
            // Spread of the nine effective stats around a mean of total magnitude over nine,
            // scaled by 3.5 and clamped. With a total of 0.9 from one stat at 0.9 and eight at 0,
            // the mean is 0.1 and the squared deviations sum to 0.72. That gives a standard
            // deviation of about 0.283 and an index of about 0.99.
            float varianceSum = 0f;
            varianceSum += Mathf.Pow(eff.Vitality - mean, 2f);
            varianceSum += Mathf.Pow(eff.PhysicalPower - mean, 2f);
            varianceSum += Mathf.Pow(eff.Defense - mean, 2f);
            varianceSum += Mathf.Pow(eff.Mobility - mean, 2f);
            varianceSum += Mathf.Pow(eff.StaminaMastery - mean, 2f);
            varianceSum += Mathf.Pow(eff.Precision - mean, 2f);
            varianceSum += Mathf.Pow(eff.Sorcery - mean, 2f);
            varianceSum += Mathf.Pow(eff.WeaponMastery - mean, 2f);
            varianceSum += Mathf.Pow(eff.CompanionAffinity - mean, 2f);

            float stdDev = Mathf.Sqrt(varianceSum / 9f);
            result.SpecializationIndex = Mathf.Clamp01(stdDev * 3.5f);

            // 7. Lógica de Hibridación
            if (primaryVal < MinSpecializationThreshold && result.EffectivePowerLevel < SecondaryAffinityThreshold)
            {
                // Neutral requires both a top affinity below 0.18 and a power level below 0.20. A
                // weak but high-powered profile, or a low-power profile with one clear affinity,
                // falls through to the ranked outcomes. This branch returns early, so Hybrid is
                // never scored and the Neutral entry is forced to 1.
                result.PrimaryArchetype = RpgArchetypeId.Neutral;
                result.SecondaryArchetype = RpgArchetypeId.Neutral;
                result.HybridIdentity = RpgHybridIdentityId.None;
                result.HybridTitle = string.Empty;
                result.HybridDescription = string.Empty;
                result.HasSecondaryAffinity = false;
                result.Confidence = 0f;
                result.AllAffinities[RpgArchetypeId.Neutral] = 1.0f;
                result.AllAffinities[RpgArchetypeId.Hybrid] = 0f;
                result.DiagnosticExplanation = string.Format(CultureInfo.InvariantCulture,
                                               "Estado [Neutral]: Especialización insuficiente " +
                                               "(Afinidad pico: {0:F2} < {1:F2}). " +
                                               "Perfil balanceado o novicio.",
                                               primaryVal, MinSpecializationThreshold);
                return result;
            }

            // Hybrid needs both top scores at or above 0.30 and no more than 0.15 apart; the id
            // checks keep a Neutral entry out of either slot. Scores of 0.60 and 0.54 qualify with
            // a gap of 0.06, while 0.60 and 0.40 do not.
            bool isHybrid = primaryVal >= HybridMinAffinityThreshold &&
                            secondaryVal >= HybridMinAffinityThreshold &&
                            Mathf.Abs(primaryVal - secondaryVal) <= HybridCoDominanceMargin &&
                            primary != secondary &&
                            primary != RpgArchetypeId.Neutral &&
                            secondary != RpgArchetypeId.Neutral;

            float hybridVal = 0f;
            if (isHybrid)
            {
                // dominanceRatio runs from 1 at equal scores to 0 at the full 0.15 gap, so the
                // averaged score is multiplied by between 0.85 and 1.0. For 0.60 and 0.54 the
                // ratio is 0.6, the factor 0.94 and the average 0.57, giving a hybrid score of
                // about 0.536.
                float dominanceRatio = 1f - (Mathf.Abs(primaryVal - secondaryVal) / HybridCoDominanceMargin);
                hybridVal = Mathf.Clamp01((primaryVal + secondaryVal) * 0.5f * (0.85f + HybridCoDominanceMargin * dominanceRatio));
            }
            // On every non-Neutral path both synthetic entries are overwritten: Hybrid gets its
            // score (0 when not hybrid) and Neutral is cleared.
            result.AllAffinities[RpgArchetypeId.Hybrid] = hybridVal;
            result.AllAffinities[RpgArchetypeId.Neutral] = 0f;

            if (isHybrid)
            {
                result.PrimaryArchetype = RpgArchetypeId.Hybrid;
                // Because the ranking loop keeps primaryVal at or above secondaryVal, the
                // secondary slot carries the top pure archetype while the primary slot says
                // Hybrid.
                result.SecondaryArchetype = (primaryVal >= secondaryVal) ? primary : secondary;

                // The identity comes from the ranked top pair, and the title and description come
                // from that identity's registry definition.
                RpgHybridIdentityId hybridId = RpgHybridRegistry.ResolveIdentity(primary, secondary);
                RpgHybridSpecializationDefinition def = RpgHybridRegistry.GetDefinition(hybridId);

                result.HybridIdentity = hybridId;
                result.HybridTitle = def.DisplayTitleEs;
                result.HybridDescription = def.DescriptionEs;

                result.HasSecondaryAffinity = true;
                // Confidence shrinks linearly with the gap over 0.30. Continuing 0.60 and 0.54,
                // the factor is 0.8 and confidence about 0.429.
                result.Confidence = Mathf.Clamp01(hybridVal * (1f - Mathf.Abs(primaryVal - secondaryVal) / HybridMinAffinityThreshold));

                // Multidisciplinary masters get a message that also reports how many affinities
                // reached 0.5.
                if (result.IsMultidisciplinaryMaster)
                {
                    result.DiagnosticExplanation = string.Format(CultureInfo.InvariantCulture,
                                                   "Reconocido como [Híbrido: {0}] (Maestro Multidisciplinar, {1} disciplinas dominadas). " +
                                                   "Co-dominancia líder entre {2} ({3:F2}) " +
                                                   "y {4} ({5:F2}). " +
                                                   "Margen: {6:F2}.",
                                                   result.HybridTitle, result.HighAffinityCount,
                                                   GetArchetypeDisplayName(primary), primaryVal,
                                                   GetArchetypeDisplayName(secondary), secondaryVal,
                                                   Mathf.Abs(primaryVal - secondaryVal));
                }
                else
                {
                    result.DiagnosticExplanation = string.Format(CultureInfo.InvariantCulture,
                                                   "Reconocido como [Híbrido: {0}]: " +
                                                   "Co-dominancia verificada entre {1} ({2:F2}) " +
                                                   "y {3} ({4:F2}). " +
                                                   "Margen: {5:F2}.",
                                                   result.HybridTitle,
                                                   GetArchetypeDisplayName(primary), primaryVal,
                                                   GetArchetypeDisplayName(secondary), secondaryVal,
                                                   Mathf.Abs(primaryVal - secondaryVal));
                }
            }
            else
            {
                // Pure outcome: the ranked pair is reported as is, and a secondary is only flagged
                // when it reaches 0.20.
                result.PrimaryArchetype = primary;
                result.SecondaryArchetype = secondary;
                result.HybridIdentity = RpgHybridIdentityId.None;
                result.HybridTitle = string.Empty;
                result.HybridDescription = string.Empty;
                result.HasSecondaryAffinity = secondaryVal >= SecondaryAffinityThreshold && secondary != RpgArchetypeId.Neutral;
                // Clamping secondaryVal at 0 keeps a -1 placeholder from inflating the lead.
                // Confidence is the lead over 0.25, weighted from 0.5 to 1.0 as the top score
                // rises. For example, 0.70 over 0.50 gives 0.8 × 0.85 = 0.68.
                float delta = primaryVal - Mathf.Max(0f, secondaryVal);
                result.Confidence = Mathf.Clamp01((delta / 0.25f) * (0.5f + (primaryVal * 0.5f)));

                // Both messages format confidence with P0 under the invariant culture, so 0.68
                // prints as a whole-number percentage of 68.
                if (result.HasSecondaryAffinity)
                {
                    result.DiagnosticExplanation = string.Format(CultureInfo.InvariantCulture,
                                                   "Reconocido como [{0}] con Afinidad Secundaria a " +
                                                   "[{1}] " +
                                                   "(Confianza: {2:P0}, Rango: {3}). " +
                                                   "Afinidad: {4:F2}, Segundo: {5:F2} (Margen: +{6:F2}).",
                                                   GetArchetypeDisplayName(primary),
                                                   GetArchetypeDisplayName(result.SecondaryArchetype),
                                                   result.Confidence, GetTierDisplayName(result.Tier),
                                                   primaryVal, secondaryVal, delta);
                }
                else
                {
                    // Without a qualifying secondary, the runner-up is still named with its score
                    // and the lead.
                    result.DiagnosticExplanation = string.Format(CultureInfo.InvariantCulture,
                                                   "Reconocido como [{0}] " +
                                                   "(Confianza: {1:P0}, Rango: {2}). " +
                                                   "Afinidad: {3:F2}, Segundo: {4} ({5:F2}, Margen: +{6:F2}).",
                                                   GetArchetypeDisplayName(primary),
                                                   result.Confidence, GetTierDisplayName(result.Tier),
                                                   primaryVal, GetArchetypeDisplayName(secondary), secondaryVal, delta);
                }
            }

            return result;
        }

        /// <summary>
        /// Formatea el nombre canónico del arquetipo.
        /// </summary>
        public static string GetArchetypeDisplayName(RpgArchetypeId id)
        {
            // Unlisted enum values fall back to the enum member name.
            switch (id)
            {
                case RpgArchetypeId.Tank: return "Tanque Baluarte";
                case RpgArchetypeId.Warrior: return "Guerrero Marcial";
                case RpgArchetypeId.Berserker: return "Berserker Furioso";
                case RpgArchetypeId.Assassin: return "Asesino Sombrío";
                case RpgArchetypeId.Lancer: return "Lancero Ágil";
                case RpgArchetypeId.Archer: return "Arquero Cazador";
                case RpgArchetypeId.Mage: return "Mago Elemental";
                case RpgArchetypeId.Tamer: return "Domador de Manadas";
                case RpgArchetypeId.Hybrid: return "Híbrido Multidisciplinar";
                case RpgArchetypeId.Neutral: return "Neutral";
                default: return id.ToString();
            }
        }

        /// <summary>
        /// Formatea el nombre del rango de dominio.
        /// </summary>
        public static string GetTierDisplayName(ArchetypeSpecializationTier tier)
        {
            // Same fallback as the archetype names: unlisted tiers print their enum member name.
            switch (tier)
            {
                case ArchetypeSpecializationTier.Novice: return "Novato";
                case ArchetypeSpecializationTier.Developing: return "En Desarrollo";
                case ArchetypeSpecializationTier.Specialized: return "Especializado";
                case ArchetypeSpecializationTier.Master: return "Maestro";
                default: return tier.ToString();
            }
        }

        // --- Cálculos de Afinidad por Arquetipo Puro ---

        private static float CalculateTankAffinity(UniversalCapabilityVector eff, UniversalCapabilityVector equip, string shieldType)
        {
            // Base: Alta defensa y vitalidad.
            float baseAffinity = (eff.Defense * 0.45f) + (eff.Vitality * 0.35f) + (eff.StaminaMastery * 0.15f) + (eff.PhysicalPower * 0.05f);
            // Defense-heavy weights summing to 1. With a shield a flat 0.20 is added; without one
            // the base is cut to 70 %. For example, defense 0.8, vitality 0.6, stamina 0.4 and
            // power 0.2 give 0.64, which becomes 0.84 with a shield or 0.448 without, before the
            // sorcery penalty.
            float shieldBonus = 0f;
            // Null, empty, or "None" in any letter case all count as no shield.
            bool hasShield = !string.IsNullOrEmpty(shieldType) && !shieldType.Equals("None", StringComparison.OrdinalIgnoreCase);
            if (hasShield)
            {
                shieldBonus += SecondaryAffinityThreshold;
            }
            else
            {
                baseAffinity *= 0.7f;
            }

            float magicPenalty = 1.0f;
            // Sorcery above 0.4 lowers the score by half the excess, with a floor of 0.7 reached
            // at sorcery 1.0. Sorcery 0.6 gives 0.9, turning the shielded 0.84 into 0.756.
            if (eff.Sorcery > 0.4f)
            {
                magicPenalty = Mathf.Max(0.7f, 1.0f - ((eff.Sorcery - 0.4f) * 0.5f));
            }

            return Mathf.Clamp01((baseAffinity + shieldBonus) * magicPenalty);
        }

        private static float CalculateWarriorAffinity(UniversalCapabilityVector eff, UniversalCapabilityVector perm, UniversalCapabilityVector equip)
        {
            // Balance polivalente entre ataque y defensa.
            float baseAffinity = (eff.PhysicalPower * 0.35f) + (eff.Defense * 0.30f) + (eff.StaminaMastery * SecondaryAffinityThreshold) + (eff.Vitality * 0.15f);

            // Factor de balance perfecto: si PhysicalPower y Defense están muy cerca, bono Warrior
            float balanceDiff = Mathf.Abs(eff.PhysicalPower - eff.Defense);
            // The factor drops by half the gap between power and defense, so 0.6 against 0.4 keeps
            // 90 % of the base. The weapon bonus is added after this factor and is not reduced by
            // it.
            float balanceFactor = Mathf.Clamp01(1.0f - (balanceDiff * 0.5f));

            // Factor de dominio marcial balanceado
            float swords = eff.GetWeaponAffinity(RpgWeaponCategory.Swords);
            float clubs = eff.GetWeaponAffinity(RpgWeaponCategory.Clubs);
            float axes = eff.GetWeaponAffinity(RpgWeaponCategory.Axes);
            // Only the best of swords, clubs and axes counts, and below 0.1 the base is cut to 70
            // %. For example, power 0.6, defense 0.4, stamina 0.5, vitality 0.5 and swords 0.6
            // give a base of 0.505. Balance brings that to 0.4545, and the 0.15 weapon bonus lifts
            // it to about 0.605.
            float weaponSynergy = Mathf.Max(swords, Mathf.Max(clubs, axes));
            float weaponBonus = weaponSynergy * 0.25f;

            if (weaponSynergy < 0.1f)
            {
                baseAffinity *= 0.7f;
            }

            return Mathf.Clamp01((baseAffinity * balanceFactor) + weaponBonus);
        }

        private static float CalculateBerserkerAffinity(UniversalCapabilityVector eff, UniversalCapabilityVector equip)
        {
            // Especialista intenso en fuerza bruta y golpes contundentes (hachas, mazas).
            float baseAffinity = (eff.PhysicalPower * 0.6f) + (eff.Vitality * SecondaryAffinityThreshold) + (eff.StaminaMastery * SecondaryAffinityThreshold);

            float dominanceBonus = 0f;
            // The bonus starts only once power exceeds defense by more than 0.15 and grows at 0.35
            // per unit beyond that: power 0.8 with defense 0.2 gives 0.45 × 0.35 = 0.1575.
            if (eff.PhysicalPower > eff.Defense + HybridCoDominanceMargin)
            {
                dominanceBonus = Mathf.Clamp01((eff.PhysicalPower - (eff.Defense + HybridCoDominanceMargin)) * 0.35f);
            }

            float axes = eff.GetWeaponAffinity(RpgWeaponCategory.Axes);
            float clubs = eff.GetWeaponAffinity(RpgWeaponCategory.Clubs);
            // Only axes and clubs count; with both under 0.1 the base keeps 65 %.
            float brutalWeaponScore = Mathf.Max(axes, clubs);
            float brutalBonus = brutalWeaponScore * SecondaryAffinityThreshold;

            if (brutalWeaponScore < 0.1f)
            {
                baseAffinity *= 0.65f;
            }

            // Penalización por defensa elevada
            float shieldPenalty = 1.0f;
            // Defense above 0.35 cuts the total by 1.2 per unit of excess, reaching the 0.5 floor
            // at about defense 0.77; defense 0.6 leaves 70 %.
            if (eff.Defense > 0.35f)
            {
                shieldPenalty = Mathf.Max(0.5f, 1.0f - ((eff.Defense - 0.35f) * 1.2f));
            }

            return Mathf.Clamp01((baseAffinity + dominanceBonus + brutalBonus) * shieldPenalty);
        }

        private static float CalculateAssassinAffinity(UniversalCapabilityVector eff, UniversalCapabilityVector perm, UniversalCapabilityVector equip)
        {
            // Letalidad rápida focalizada en precisión, movilidad y cuchillas.
            float baseAffinity = (eff.Precision * 0.35f) + (eff.Mobility * 0.3f) + (eff.PhysicalPower * SecondaryAffinityThreshold) + (eff.StaminaMastery * 0.15f);

            // Knives drive both the additive bonus and the gate: below 0.1 the base keeps 60 %.
            float knives = eff.GetWeaponAffinity(RpgWeaponCategory.Knives);
            float rangeBonus = knives * 0.25f;

            if (knives < 0.1f)
            {
                baseAffinity *= 0.6f;
            }

            float armorPenalty = 1.0f;
            // Defense above 0.5 costs 0.6 per unit of excess, so the 0.7 floor is reached only at
            // defense 1.0.
            if (eff.Defense > 0.5f)
            {
                armorPenalty = Mathf.Max(0.7f, 1.0f - ((eff.Defense - 0.5f) * 0.6f));
            }

            return Mathf.Clamp01((baseAffinity + rangeBonus) * armorPenalty);
        }

        private static float CalculateLancerAffinity(UniversalCapabilityVector eff, UniversalCapabilityVector perm, UniversalCapabilityVector equip)
        {
            // Fuerte presencia y daño de alcance medio usando lanzas y armas de asta.
            float spearAffinity = eff.GetWeaponAffinity(RpgWeaponCategory.Spears);
            float polearmAffinity = eff.GetWeaponAffinity(RpgWeaponCategory.Polearms);
            // The better of spears and polearms supplies 0.4 of the blend while the stat base
            // supplies 0.6. Below 0.1 the whole blend is halved, weapon bonus included.
            float reachWeaponScore = Mathf.Max(spearAffinity, polearmAffinity);

            // Los lanceros equilibran el aguante físico con movilidad
            float baseAffinity = (eff.StaminaMastery * 0.30f) + (eff.PhysicalPower * 0.25f) + (eff.Mobility * 0.25f) + (eff.Defense * SecondaryAffinityThreshold);

            float weaponBonus = reachWeaponScore * 0.4f;
            float combinedScore = (baseAffinity * 0.6f) + weaponBonus;

            if (reachWeaponScore < 0.1f)
            {
                combinedScore *= 0.5f;
            }

            return Mathf.Clamp01(combinedScore);
        }

        private static float CalculateArcherAffinity(UniversalCapabilityVector eff, UniversalCapabilityVector perm, UniversalCapabilityVector equip)
        {
            // Dominio de distancia segura con arcos y ballestas, alta precisión y movilidad.
            float bowAffinity = eff.GetWeaponAffinity(RpgWeaponCategory.Bows);
            float crossbowAffinity = eff.GetWeaponAffinity(RpgWeaponCategory.Crossbows);
            float rangedWeaponScore = Mathf.Max(bowAffinity, crossbowAffinity);

            float baseAffinity = (eff.Precision * 0.35f) + (eff.Mobility * 0.25f) + (eff.StaminaMastery * SecondaryAffinityThreshold) + (eff.PhysicalPower * SecondaryAffinityThreshold);
            float weaponBonus = rangedWeaponScore * 0.45f;

            // The blend is 0.55 of the stat base plus 0.45 of the best ranged weapon. The 0.4
            // multiplier applies only when the weapon score is under 0.1 and precision is under
            // 0.20, so a precise player without a bow or crossbow keeps the full score.
            float finalScore = (baseAffinity * 0.55f) + weaponBonus;
            if (rangedWeaponScore < 0.1f && eff.Precision < SecondaryAffinityThreshold)
            {
                finalScore *= 0.4f;
            }

            return Mathf.Clamp01(finalScore);
        }

        private static float CalculateMageAffinity(UniversalCapabilityVector eff, UniversalCapabilityVector perm, UniversalCapabilityVector equip)
        {
            // Canalizador de poder sobrenatural con armas mágicas elementales o de sangre.
            float magicWeaponElemental = eff.GetWeaponAffinity(RpgWeaponCategory.MagicElemental);
            float magicWeaponBlood = eff.GetWeaponAffinity(RpgWeaponCategory.MagicBlood);
            float magicWeaponScore = Mathf.Max(magicWeaponElemental, magicWeaponBlood);

            // Sorcery carries 0.6, and the two 0.15 weights come from HybridCoDominanceMargin. The
            // score is forced to 0 only when both sorcery and the best magic weapon are under
            // 0.05.
            float baseAffinity = (eff.Sorcery * 0.6f) + (eff.Precision * HybridCoDominanceMargin) + (eff.StaminaMastery * HybridCoDominanceMargin) + (eff.Vitality * 0.10f);
            float weaponSynergy = magicWeaponScore * 0.25f;
            float finalScore = baseAffinity + weaponSynergy;

            if (eff.Sorcery < 0.05f && magicWeaponScore < 0.05f)
            {
                finalScore = 0f;
            }

            return Mathf.Clamp01(finalScore);
        }

        private static float CalculateTamerAffinity(UniversalCapabilityVector eff, UniversalCapabilityVector perm)
        {
            // Guía de compañeros y bestias domadas.
            float baseAffinity = (eff.CompanionAffinity * 0.65f) + (eff.Vitality * SecondaryAffinityThreshold) + (eff.StaminaMastery * HybridCoDominanceMargin);

            // Below 0.05 companion affinity the whole base keeps 30 %, so vitality and stamina
            // still leave a small score.
            if (eff.CompanionAffinity < 0.05f)
            {
                baseAffinity *= 0.30f;
            }

            return Mathf.Clamp01(baseAffinity);
        }

        private static ArchetypeClassificationResult CreateNeutralResult(string explanation)
        {
            // Builds the null-snapshot result: Neutral in both slots, zero confidence, index and
            // power, Novice tier, and a Neutral affinity of 1. Other fields keep the result type's
            // defaults.
            ArchetypeClassificationResult result = new ArchetypeClassificationResult();
            result.PrimaryArchetype = RpgArchetypeId.Neutral;
            result.SecondaryArchetype = RpgArchetypeId.Neutral;
            result.Confidence = 0f;
            result.SpecializationIndex = 0f;
            result.EffectivePowerLevel = 0f;
            result.Tier = ArchetypeSpecializationTier.Novice;
            result.DiagnosticExplanation = explanation;
            result.AllAffinities[RpgArchetypeId.Neutral] = 1.0f;
            return result;
        }
    }
}

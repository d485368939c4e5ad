/*
 * Turns codex enums, capability keys and character profiles into display text in Spanish or
 * English, picking the language again on every call through IsSpanish. Capability lookups trim and
 * lowercase the key and accept both English enum names and Spanish aliases, so one switch serves
 * enum ToString output as well as labels that are already localized. The profile methods build
 * sentences from GetArchetypeName and GetTierName and test the profile's flags in a fixed priority
 * order. Unknown enum values fall back to their ToString name, and unknown capability keys fall
 * back to the input or to the caller's fallback. Nothing is cached between calls.
 */
using System;
using UnityEngine;
using TameMate.SoldaVia;

namespace TameMate.Lineages
{
    public static class RpgCodexLocalization
    {
        /// <summary>
        /// Evaluated on every access with no caching, so a language change takes effect on the next
        /// string requested.
        /// </summary>
        public static bool IsSpanish
        {
            get
            {
                // Any exception thrown while reading ModLanguage is swallowed, and the game's own
                // localization is consulted instead.
                try
                {
                    return !ModLanguage.IsEnglish;
                }
                catch
                {
                    // A null Localization instance counts as Spanish, so Spanish is the default
                    // when neither source is available; otherwise only the exact name "Spanish"
                    // selects Spanish, and every other language reads English.
                    return global::Localization.instance == null || global::Localization.instance.GetSelectedLanguage() == "Spanish";
                }
            }
        }

        public static string GetWindowTitle()
        {
            return IsSpanish ? "Códice del Personaje | Adaptive RPG Archetypes (v0.8.4)" : "Character Codex | Adaptive RPG Archetypes (v0.8.4)";
        }

        public static string GetWindowSubtitle()
        {
            return IsSpanish ? "Perfil Dinámico, Especializaciones y Análisis Dimensional de Capacidades" : "Dynamic Profile, Specializations and Dimensional Capability Analysis";
        }

        /// <summary>
        /// Categories without a case return their enum member name untranslated in both languages.
        /// </summary>
        public static string GetCategoryTitle(RpgCodexCategory cat)
        {
            switch (cat)
            {
                case RpgCodexCategory.Identity: return IsSpanish ? "Identidad" : "Identity";
                case RpgCodexCategory.Attributes: return IsSpanish ? "Atributos" : "Attributes";
                case RpgCodexCategory.Affinities: return IsSpanish ? "Afinidades" : "Affinities";
                case RpgCodexCategory.Masteries: return IsSpanish ? "Maestrías" : "Masteries";
                case RpgCodexCategory.Providers: return IsSpanish ? "Proveedores" : "Providers";
                default: return cat.ToString();
            }
        }

        /// <summary>
        /// Routes through the string overload, so a member name such as PhysicalPower becomes
        /// "physicalpower" after normalization and matches the same cases as text keys.
        /// </summary>
        public static string GetCapabilityDisplayName(RpgCapabilityType type)
        {
            return GetCapabilityDisplayName(type.ToString());
        }

        /// <summary>
        /// Example: "  Precisión " is trimmed and lowercased to "precisión", which matches the
        /// precision case and yields "Precision" in English. A null or empty key returns an empty
        /// string, and an unknown key returns the original capName with its spacing and casing
        /// untouched.
        /// </summary>
        public static string GetCapabilityDisplayName(string capName)
        {
            if (string.IsNullOrEmpty(capName)) return string.Empty;
            // ToLowerInvariant also lowercases accented letters, so Spanish aliases written with
            // capitals still match their lowercase case labels.
            string s = capName.Trim().ToLowerInvariant();
            if (IsSpanish)
            {
                switch (s)
                {
                    // Aliases containing spaces, such as "poder físico", match only when the
                    // internal spacing is exact; trimming removes only outer whitespace.
                    case "vitality": case "vitalidad": return "Vitalidad (Salud Máxima)";
                    case "physicalpower": case "poder físico": case "poder fisico": return "Poder Físico";
                    case "defense": case "defensa": return "Defensa";
                    case "mobility": case "movilidad": return "Movilidad";
                    case "staminamastery": case "estamina": case "aguante": return "Maestría de Aguante";
                    case "precision": case "precisión": return "Precisión";
                    case "sorcery": case "hechicería": case "hechiceria": return "Hechicería";
                    case "companionaffinity": case "afinidad bestias": case "afinidad compañeros": return "Afinidad de Compañeros";
                    // The last four capabilities accept only their English enum name as a key,
                    // unlike the eight above, which also accept Spanish aliases.
                    case "weaponmastery": return "Maestría de Armas";
                    case "blockpower": return "Poder de Bloqueo";
                    case "damagemitigation": return "Mitigación de Daño";
                    case "eitrefficiency": return "Eficiencia de Eitr";
                    default: return capName;
                }
            }
            else
            {
                // The English branch mirrors the Spanish case labels exactly, so any key resolves
                // in both languages or in neither.
                switch (s)
                {
                    case "vitality": case "vitalidad": return "Vitality (Max Health)";
                    case "physicalpower": case "poder físico": case "poder fisico": return "Physical Power";
                    case "defense": case "defensa": return "Defense";
                    case "mobility": case "movilidad": return "Mobility";
                    case "staminamastery": case "estamina": case "aguante": return "Stamina Mastery";
                    case "precision": case "precisión": return "Precision";
                    case "sorcery": case "hechicería": case "hechiceria": return "Sorcery";
                    case "companionaffinity": case "afinidad bestias": case "afinidad compañeros": return "Companion Affinity";
                    case "weaponmastery": return "Weapon Mastery";
                    case "blockpower": return "Block Power";
                    case "damagemitigation": return "Damage Mitigation";
                    case "eitrefficiency": return "Eitr Efficiency";
                    default: return capName;
                }
            }
        }

        /// <summary>
        /// Uses the same normalization as GetCapabilityDisplayName but lists only the first eight
        /// capabilities, so WeaponMastery, BlockPower, DamageMitigation and EitrEfficiency return
        /// the fallback. A null fallback becomes an empty string, so the result is never null.
        /// </summary>
        public static string GetCapabilityProvenance(string capName, string fallback)
        {
            if (string.IsNullOrEmpty(capName)) return fallback ?? string.Empty;
            string lower = capName.Trim().ToLowerInvariant();
            if (IsSpanish)
            {
                switch (lower)
                {
                    case "vitality": case "vitalidad": return "Salud, Vigor, Alimentos y Rasgos";
                    case "physicalpower": case "poder físico": case "poder fisico": return "Fuerza, Habilidades marciales y Armas";
                    case "defense": case "defensa": return "Armadura equipada, Escudos y Bloqueo";
                    case "mobility": case "movilidad": return "Carrera, Salto y Evasión";
                    case "staminamastery": case "estamina": case "aguante": return "Reserva y regeneración de estamina";
                    case "precision": case "precisión": return "Arquería, Sigilo y Cuchillos";
                    case "sorcery": case "hechicería": case "hechiceria": return "Eitr, Elementos y Báculos";
                    case "companionaffinity": case "afinidad bestias": case "afinidad compañeros": return "Maestrías TameMate y Compañeros";
                    default: return fallback ?? string.Empty;
                }
            }
            else
            {
                switch (lower)
                {
                    case "vitality": case "vitalidad": return "Health, Vigor, Food & Traits";
                    case "physicalpower": case "poder físico": case "poder fisico": return "Strength, Martial skills & Weapons";
                    case "defense": case "defensa": return "Equipped armor, Shields & Blocking";
                    case "mobility": case "movilidad": return "Running, Jumping & Evasion";
                    case "staminamastery": case "estamina": case "aguante": return "Stamina reserve & regeneration";
                    case "precision": case "precisión": return "Archery, Stealth & Knives";
                    case "sorcery": case "hechicería": case "hechiceria": return "Eitr, Elements & Staffs";
                    case "companionaffinity": case "afinidad bestias": case "afinidad compañeros": return "TameMate Masteries & Companions";
                    default: return fallback ?? string.Empty;
                }
            }
        }

        public static string GetLocalizedDiagnosticExplanation(RpgCodexCharacterProfile profile)
        {
            // A null profile yields a fixed "no diagnostic" sentence rather than an exception.
            if (profile == null)
            {
                return IsSpanish ? "Sin diagnóstico activo." : "No active diagnostic.";
            }

            // Hybrid profiles are described before the single-archetype wording, so Confidence and
            // Tier never appear in a hybrid explanation.
            if (profile.IsHybrid)
            {
                // Passes the inverse of IsSpanish, so the hybrid title follows the same language
                // choice as the surrounding sentence.
                string hybridTitle = profile.GetLocalizedHybridTitle(!IsSpanish);
                // When the primary archetype is itself Hybrid, the secondary archetype is named
                // first instead of the generic "Hybrid Specialization" label.
                string l1 = GetArchetypeName(profile.PrimaryArchetype == RpgArchetypeId.Hybrid ? profile.SecondaryArchetype : profile.PrimaryArchetype);
                string l2 = GetArchetypeName(profile.SecondaryArchetype);

                // Inside the hybrid branch, a multidisciplinary master also reports
                // HighAffinityCount as the number of mastered disciplines.
                if (profile.IsMultidisciplinaryMaster)
                {
                    return IsSpanish
                        ? string.Format("Reconocido como [Híbrido: {0}] (Maestro Multidisciplinar, {1} disciplinas dominadas). Co-dominancia líder entre {2} y {3}.", hybridTitle, profile.HighAffinityCount, l1, l2)
                        : string.Format("Recognized as [Hybrid: {0}] (Multidisciplinary Master, {1} mastered disciplines). Lead co-dominance between {2} and {3}.", hybridTitle, profile.HighAffinityCount, l1, l2);
                }
                else
                {
                    return IsSpanish
                        ? string.Format("Reconocido como [Híbrido: {0}]: Co-dominancia verificada entre {1} y {2}.", hybridTitle, l1, l2)
                        : string.Format("Recognized as [Hybrid: {0}]: Verified co-dominance between {1} and {2}.", hybridTitle, l1, l2);
                }
            }

            // Reached only by profiles that are not hybrid.
            string prim = GetArchetypeName(profile.PrimaryArchetype);
            string tier = GetTierName(profile.Tier);

            if (profile.HasSecondaryAffinity)
            {
                string second = GetArchetypeName(profile.SecondaryArchetype);
                // {2:P0} formats Confidence as a whole-number percentage in the current culture;
                // for example, 0.734 becomes 73% under en-US.
                return IsSpanish
                    ? string.Format("Reconocido como [{0}] con Afinidad Secundaria a [{1}] (Confianza: {2:P0}, Rango: {3}).", prim, second, profile.Confidence, tier)
                    : string.Format("Recognized as [{0}] with Secondary Affinity towards [{1}] (Confidence: {2:P0}, Tier: {3}).", prim, second, profile.Confidence, tier);
            }
            else
            {
                return IsSpanish
                    ? string.Format("Reconocido como [{0}] (Confianza: {1:P0}, Rango: {2}).", prim, profile.Confidence, tier)
                    : string.Format("Recognized as [{0}] (Confidence: {1:P0}, Tier: {2}).", prim, profile.Confidence, tier);
            }
        }

        public static string GetResponsibilityTitle(ProviderResponsibility resp)
        {
            // English returns the enum member name as is; only the Spanish path translates.
            if (!IsSpanish) return resp.ToString();
            switch (resp)
            {
                case ProviderResponsibility.ConfigurableByTameMate: return "Gobernanza de TameMate";
                case ProviderResponsibility.ReadOnlyDataProvider: return "Proveedor Solo Lectura";
                case ProviderResponsibility.PassiveCoexistence: return "Coexistencia Pasiva";
                case ProviderResponsibility.Exclusive: return "Autoridad Exclusiva";
                case ProviderResponsibility.Cumulative: return "Multiplicador Acumulativo";
                case ProviderResponsibility.ConflictDetected: return "Conflicto Detectado";
                // Values without a Spanish case fall back to their enum name.
                default: return resp.ToString();
            }
        }

        public static string GetCapabilitiesSummary(ExternalProviderCapabilities caps)
        {
            // English returns the enum's own ToString; only Spanish builds a list label by label.
            if (!IsSpanish) return caps.ToString();
            // Each flag is tested on its own in a fixed order, and bits outside these eight are
            // ignored. Example: WorldDifficulty combined with LootScaling yields "Dificultad de
            // Mundo, Escalado de Botín".
            var list = new System.Collections.Generic.List<string>();
            if ((caps & ExternalProviderCapabilities.WorldDifficulty) != 0) list.Add("Dificultad de Mundo");
            if ((caps & ExternalProviderCapabilities.CreatureScaling) != 0) list.Add("Escalado de Criaturas");
            if ((caps & ExternalProviderCapabilities.ProgressionAttributes) != 0) list.Add("Atributos de Progresión");
            if ((caps & ExternalProviderCapabilities.MagicAffixes) != 0) list.Add("Afijos Mágicos");
            if ((caps & ExternalProviderCapabilities.LootScaling) != 0) list.Add("Escalado de Botín");
            if ((caps & ExternalProviderCapabilities.CustomPrefabs) != 0) list.Add("Prefabs Personalizados");
            if ((caps & ExternalProviderCapabilities.BossMechanics) != 0) list.Add("Mecánicas de Jefes");
            if ((caps & ExternalProviderCapabilities.EnginePerformance) != 0) list.Add("Rendimiento del Motor");
            // A value with none of the eight flags set, including zero, returns "Ninguna".
            return list.Count > 0 ? string.Join(", ", list.ToArray()) : "Ninguna";
        }

        public static string GetTierName(ArchetypeSpecializationTier tier)
        {
            switch (tier)
            {
                case ArchetypeSpecializationTier.Novice: return IsSpanish ? "Novato" : "Novice";
                case ArchetypeSpecializationTier.Developing: return IsSpanish ? "En Desarrollo" : "Developing";
                case ArchetypeSpecializationTier.Specialized: return IsSpanish ? "Especializado" : "Specialized";
                case ArchetypeSpecializationTier.Master: return IsSpanish ? "Maestro" : "Master";
                // Tiers without a case show their enum name untranslated.
                default: return tier.ToString();
            }
        }

        public static string GetArchetypeName(RpgArchetypeId id)
        {
            switch (id)
            {
                case RpgArchetypeId.Tank: return IsSpanish ? "Tanque Baluarte" : "Bulwark Tank";
                case RpgArchetypeId.Warrior: return IsSpanish ? "Guerrero Disciplinado" : "Disciplined Warrior";
                case RpgArchetypeId.Berserker: return IsSpanish ? "Berserker Feroz" : "Frenzied Berserker";
                case RpgArchetypeId.Assassin: return IsSpanish ? "Asesino Quirúrgico" : "Surgical Assassin";
                case RpgArchetypeId.Lancer: return IsSpanish ? "Lancero de Choque" : "Vanguard Lancer";
                case RpgArchetypeId.Archer: return IsSpanish ? "Arquero Hostigador" : "Skirmish Archer";
                case RpgArchetypeId.Mage: return IsSpanish ? "Mago Arcano" : "Arcane Mage";
                case RpgArchetypeId.Tamer: return IsSpanish ? "Domador de Manadas" : "Pack Tamer";
                case RpgArchetypeId.Hybrid: return IsSpanish ? "Especialización Híbrida" : "Hybrid Specialization";
                // Neutral shares the default branch, so any archetype id without a case is also
                // shown as Neutral.
                case RpgArchetypeId.Neutral: default: return IsSpanish ? "Neutral (Sin Especialización)" : "Neutral (Unspecialized)";
            }
        }

        /// <summary>
        /// Checks run in priority order: null, multidisciplinary master, hybrid, weak Novice or
        /// Developing profiles, and finally specialist titles. A master is therefore titled by
        /// discipline count even when IsHybrid is also set.
        /// </summary>
        public static string GetStateTitle(RpgCodexCharacterProfile profile)
        {
            if (profile == null) return IsSpanish ? "Sin Datos" : "No Data";

            if (profile.IsMultidisciplinaryMaster)
            {
                return IsSpanish ? string.Format("Maestro Multidisciplinar ({0} disciplinas)", profile.HighAffinityCount) : string.Format("Multidisciplinary Master ({0} disciplines)", profile.HighAffinityCount);
            }

            if (profile.IsHybrid)
            {
                return IsSpanish ? string.Format("Especialización Híbrida: {0}", profile.HybridTitle) : string.Format("Hybrid Specialization: {0}", profile.HybridTitle);
            }

            // Only Novice or Developing profiles with PrimaryAffinity below 0.3 take this branch;
            // a Novice with higher affinity falls through to the specialist titles below.
            if (profile.Tier == ArchetypeSpecializationTier.Novice || profile.Tier == ArchetypeSpecializationTier.Developing)
            {
                if (profile.PrimaryAffinity < 0.3f)
                {
                    // Example: affinities 0.22 and 0.19 differ by 0.03, which is within 0.05, so a
                    // profile with a secondary affinity reads "Novice: Mixed Affinity (A / B)";
                    // with 0.22 and 0.10, the difference of 0.12 gives "Orientation toward A"
                    // instead.
                    float diff = Mathf.Abs(profile.PrimaryAffinity - profile.SecondaryAffinity);
                    if (profile.HasSecondaryAffinity && diff <= 0.05f)
                    {
                        return IsSpanish
                            ? string.Format("{0}: Afinidad Mixta ({1} / {2})", GetTierName(profile.Tier), GetArchetypeName(profile.PrimaryArchetype), GetArchetypeName(profile.SecondaryArchetype))
                            : string.Format("{0}: Mixed Affinity ({1} / {2})", GetTierName(profile.Tier), GetArchetypeName(profile.PrimaryArchetype), GetArchetypeName(profile.SecondaryArchetype));
                    }
                    else if (profile.PrimaryArchetype != RpgArchetypeId.Neutral)
                    {
                        return IsSpanish
                            ? string.Format("{0}: Orientación a {1}", GetTierName(profile.Tier), GetArchetypeName(profile.PrimaryArchetype))
                            : string.Format("{0}: Orientation toward {1}", GetTierName(profile.Tier), GetArchetypeName(profile.PrimaryArchetype));
                    }
                    else
                    {
                        // Weak profiles whose primary is Neutral get this label, which differs
                        // from the final fallback's "No Defined Specialization" wording.
                        return IsSpanish ? "Neutral (Sin Especialización)" : "Neutral (Unspecialized)";
                    }
                }
            }

            // Also reached by Specialized and Master profiles, and by weak-tier profiles whose
            // primary affinity is at least 0.3.
            if (profile.HasSecondaryAffinity)
            {
                return IsSpanish
                    ? string.Format("Especialista en {0} (Afinidad: {1})", GetArchetypeName(profile.PrimaryArchetype), GetArchetypeName(profile.SecondaryArchetype))
                    : string.Format("Specialist in {0} (Affinity: {1})", GetArchetypeName(profile.PrimaryArchetype), GetArchetypeName(profile.SecondaryArchetype));
            }
            else if (profile.PrimaryArchetype != RpgArchetypeId.Neutral)
            {
                return IsSpanish
                    ? string.Format("Especialista Puro en {0}", GetArchetypeName(profile.PrimaryArchetype))
                    : string.Format("Pure Specialist in {0}", GetArchetypeName(profile.PrimaryArchetype));
            }

            // Reached only when there is no secondary affinity and the primary archetype is
            // Neutral.
            return IsSpanish ? "Neutral (Sin Especialización Definida)" : "Neutral (No Defined Specialization)";
        }
    }
}

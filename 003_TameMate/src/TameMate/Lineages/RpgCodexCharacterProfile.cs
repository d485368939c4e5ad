using System;
using System.Collections.Generic;
using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// Diagnostic breakdown for a single universal RPG capability, exposing both the
    /// permanent progression share and the momentary bonus granted by currently worn gear.
    /// </summary>
    public struct RpgArchetypeCapabilityBreakdown
    {
        public readonly string CapabilityName;

        /// <summary>
        /// The combined, effective normalized score for this capability, clamped to a 0.0 to 1.0 scale.
        /// </summary>
        public readonly float EffectiveValue;

        /// <summary>
        /// Normalized score derived from persistent progression, clamped to a 0.0 to 1.0 scale.
        /// </summary>
        public readonly float PermanentShare;

        /// <summary>
        /// Normalized bonus provided by currently worn equipment, clamped to a 0.0 to 1.0 scale.
        /// </summary>
        public readonly float EquipmentShare;

        /// <summary>
        /// Description of the primary sources of this capability.
        /// </summary>
        public readonly string PrimarySourceDescription;

        /// <summary>
        /// Initializes a new capability diagnostic structure.
        /// </summary>
        /// <param name="name">Designer title of the capability.</param>
        /// <param name="effective">Combined clamped normalized capability score [0.0, 1.0].</param>
        /// <param name="permanent">Clamped normalized score from innate traits and learned talents.</param>
        /// <param name="equipment">Clamped normalized momentary bonus from active gear.</param>
        /// <param name="sourceDesc">Breakdown category summary.</param>
        public RpgArchetypeCapabilityBreakdown(string name, float effective, float permanent, float equipment, string sourceDesc)
        {
            // A null name or source text becomes an empty string, so readers of this struct never
            // see null in either field.
            CapabilityName = name ?? string.Empty;
            // Each value is clamped on its own, and the effective score is taken as given rather
            // than summed from the two shares. Permanent plus equipment can therefore differ from
            // EffectiveValue: shares of 0.7 and 0.6 stay as they are even though they add to 1.3.
            EffectiveValue = Mathf.Clamp01(effective);
            PermanentShare = Mathf.Clamp01(permanent);
            EquipmentShare = Mathf.Clamp01(equipment);
            PrimarySourceDescription = sourceDesc ?? string.Empty;
        }

        /// <summary>
        /// Gets the permanent share value in range [0.0, 1.0].
        /// </summary>
        public float PermanentPercent => PermanentShare;

        /// <summary>
        /// Gets the equipment share value in range [0.0, 1.0].
        /// </summary>
        public float EquipmentPercent => EquipmentShare;

        /// <summary>
        /// Human-readable provenence summary string.
        /// </summary>
        public string ProvenanceSummary => PrimarySourceDescription;
    }

    /// <summary>
    /// Presentation-oriented profile for the in-game codex UI.
    /// Copies the classification result and exposes its affinities and capability breakdowns.
    /// </summary>
    public sealed class RpgCodexCharacterProfile
    {
        /// <summary>
        /// Display name or title of the classified character.
        /// </summary>
        public string CharacterName { get; private set; }

        /// <summary>
        /// The dominant single archetype governing equipment selection.
        /// </summary>
        public RpgArchetypeId PrimaryArchetype { get; private set; }

        /// <summary>
        /// The secondary archetype detected.
        /// </summary>
        public RpgArchetypeId SecondaryArchetype { get; private set; }

        /// <summary>
        /// The canonical predefined hybrid identity matched from registry, or None.
        /// </summary>
        public RpgHybridIdentityId HybridIdentity { get; private set; }

        /// <summary>
        /// Resolved hybrid title taken from the classification result.
        /// </summary>
        public string HybridTitle { get; private set; }

        /// <summary>
        /// Detailed descriptive character summary.
        /// </summary>
        public string HybridDescription { get; private set; }

        /// <summary>
        /// True if the character is classified as a hybrid.
        /// </summary>
        public bool IsHybrid { get; private set; }

        /// <summary>
        /// True if a secondary archetype residual affinity exists.
        /// </summary>
        public bool HasSecondaryAffinity { get; private set; }

        /// <summary>
        /// Affinity score corresponding to the primary archetype.
        /// </summary>
        public float PrimaryAffinity { get; private set; }

        /// <summary>
        /// Affinity score corresponding to the secondary archetype, or 0 if absent.
        /// </summary>
        public float SecondaryAffinity { get; private set; }

        /// <summary>
        /// Confidence score of the classification.
        /// </summary>
        public float Confidence { get; private set; }

        /// <summary>
        /// Specialization depth index [0.0, 1.0].
        /// </summary>
        public float SpecializationIndex { get; private set; }

        /// <summary>
        /// Normalized effective power level [0.0, 1.0].
        /// </summary>
        public float EffectivePowerLevel { get; private set; }

        /// <summary>
        /// Specialization tier classification.
        /// </summary>
        public ArchetypeSpecializationTier Tier { get; private set; }

        /// <summary>
        /// Number of archetypes crossing the master affinity baseline.
        /// </summary>
        public int HighAffinityCount { get; private set; }

        /// <summary>
        /// True if the character is classified as a multidisciplinary master.
        /// </summary>
        public bool IsMultidisciplinaryMaster { get; private set; }

        /// <summary>
        /// Diagnostic explanation text.
        /// </summary>
        public string DiagnosticExplanation { get; private set; }

        /// <summary>
        /// Summary of capability origins.
        /// </summary>
        public string ProvenanceSummary { get; private set; }

        /// <summary>
        /// Evaluation timestamp.
        /// </summary>
        public DateTime TimestampUtc { get; private set; }

        /// <summary>
        /// Gets the academic affinity for a specific base archetype.
        /// </summary>
        public float GetAffinity(RpgArchetypeId archetype)
        {
            // An archetype missing from the copied map reads as 0, which is the same answer as for
            // one stored with a score of 0.
            if (m_affinities != null && m_affinities.TryGetValue(archetype, out float v))
            {
                return v;
            }

            return 0.0f;
        }

        /// <summary>
        /// Gets all academic affinities including neutral values.
        /// </summary>
        public ICollection<KeyValuePair<RpgArchetypeId, float>> GetAllAffinities()
        {
            // Returns the map copied in the constructor, so later changes to the source
            // classification result do not show up here. Changes made through this collection do
            // reach GetAffinity.
            return m_affinities;
        }

        /// <summary>
        /// Gets the capability breakdowns, empty if no snapshot was supplied.
        /// </summary>
        public IList<RpgArchetypeCapabilityBreakdown> GetCapabilities()
        {
            // Never null. The list is created in the constructor and stays empty when no snapshot
            // was given. Otherwise it holds the eight rows in fixed order.
            return m_capabilities;
        }

        private readonly Dictionary<RpgArchetypeId, float> m_affinities;

        private readonly List<RpgArchetypeCapabilityBreakdown> m_capabilities;

        /// <summary>
        /// Resolves the hybrid title in English or Spanish from the registry definition,
        /// falling back to the stored title when the definition has none.
        /// </summary>
        /// <param name="isEnglish">True to resolve English title, false to resolve Spanish title.</param>
        /// <returns>The matching localized title.</returns>
        public string GetLocalizedHybridTitle(bool isEnglish)
        {
            // GetDefinition always returns a definition. For None or any unregistered identity it
            // is the sentinel whose titles are "None" and "Ninguno", so a non-hybrid profile shows
            // that text here, not the stored HybridTitle.
            var def = RpgHybridRegistry.GetDefinition(this.HybridIdentity);
            string title = isEnglish ? def.DisplayTitleEn : def.DisplayTitleEs;
            // Every registration shown and the sentinel pass non-empty titles, so the stored title
            // is used only for a definition whose title field is null or empty.
            if (string.IsNullOrEmpty(title))
            {
                return this.HybridTitle;
            }

            return title;
        }

        /// <summary>
        /// Resolves the hybrid description in English or Spanish from the registry definition,
        /// falling back to the stored description when the definition has none.
        /// </summary>
        /// <param name="isEnglish">True to resolve English descriptor, false for Spanish descriptor.</param>
        /// <returns>The matching localized description.</returns>
        public string GetLocalizedHybridDescription(bool isEnglish)
        {
            // This is the same lookup as the title. With the None sentinel it yields "No active
            // hybrid specialization." or its Spanish text.
            var def = RpgHybridRegistry.GetDefinition(this.HybridIdentity);
            string desc = isEnglish ? def.DescriptionEn : def.DescriptionEs;
            if (string.IsNullOrEmpty(desc))
            {
                return this.HybridDescription;
            }

            return desc;
        }

        /// <summary>
        /// Builds an immutable Codex-facing profile from a raw classification result and live capability state.
        /// </summary>
        /// <param name="rawResult">The raw probabilistic classification results.</param>
        /// <param name="snapshot">The active normalized capability state snapshot.</param>
        public RpgCodexCharacterProfile(ArchetypeClassificationResult rawResult, RpgPlayerCapabilitySnapshot snapshot)
        {
            // A null result is swapped for a freshly constructed one. The profile then gets that
            // type's defaults (empty strings, zero scores, an empty affinity map, the current UTC
            // time) instead of a null dereference.
            rawResult = rawResult ?? new ArchetypeClassificationResult();

            // With no snapshot or an empty player name, the display name falls back to "Héroe".
            this.CharacterName = (snapshot != null && !string.IsNullOrEmpty(snapshot.PlayerName))
                ? snapshot.PlayerName
                : "Héroe";

            this.PrimaryArchetype = rawResult.PrimaryArchetype;
            this.SecondaryArchetype = rawResult.SecondaryArchetype;
            this.HybridIdentity = rawResult.HybridIdentity;
            this.HybridTitle = rawResult.HybridTitle;
            // IsHybrid is evaluated on the result once here and stored, so later edits to the
            // result's archetype or identity won't change it.
            this.IsHybrid = rawResult.IsHybrid;

            this.HasSecondaryAffinity = rawResult.HasSecondaryAffinity;
            this.Confidence = rawResult.Confidence;
            this.SpecializationIndex = rawResult.SpecializationIndex;
            this.EffectivePowerLevel = rawResult.EffectivePowerLevel;
            this.Tier = rawResult.Tier;
            this.HighAffinityCount = rawResult.HighAffinityCount;
            this.IsMultidisciplinaryMaster = rawResult.IsMultidisciplinaryMaster;
            this.DiagnosticExplanation = rawResult.DiagnosticExplanation;
            this.ProvenanceSummary = rawResult.ProvenanceSummary;
            this.TimestampUtc = rawResult.TimestampUtc;

            var canonicalDef = RpgHybridRegistry.GetDefinition(this.HybridIdentity);
            // The result's own HybridDescription is never copied. The profile takes the registry's
            // Spanish description, which for None is "Sin especialización híbrida activa.", and
            // GetLocalizedHybridDescription falls back to this value.
            this.HybridDescription = canonicalDef.DescriptionEs;

            // Pass through actual backend academic scalar scores safely
            this.PrimaryAffinity = rawResult.GetAffinity(this.PrimaryArchetype == RpgArchetypeId.Hybrid ? rawResult.SecondaryArchetype : this.PrimaryArchetype);
            // A Neutral secondary gives 0 without a lookup. When the primary is Hybrid, the line
            // above reads the secondary's score instead, so both affinities hold the same value
            // unless the secondary is Neutral.
            this.SecondaryAffinity = this.SecondaryArchetype != RpgArchetypeId.Neutral ? rawResult.GetAffinity(this.SecondaryArchetype) : 0.0f;

            // This is a copy, not a shared reference, so the map stays fixed even if the result's
            // AllAffinities is changed later.
            this.m_affinities = new Dictionary<RpgArchetypeId, float>(rawResult.AllAffinities);

            // Created before the snapshot check so GetCapabilities never returns null.
            this.m_capabilities = new List<RpgArchetypeCapabilityBreakdown>();
            if (snapshot != null)
            {
                // A missing vector is replaced by a default one, so a partially filled snapshot
                // still produces all eight rows.
                var effective = snapshot.EffectiveProfile ?? new UniversalCapabilityVector();
                var permanent = snapshot.PermanentProgression ?? new UniversalCapabilityVector();
                var equip = snapshot.ActiveEquipment ?? new UniversalCapabilityVector();

                // Add order is the display order. Row names and source labels are Spanish only and
                // don't follow the language flag used for the hybrid title and description.
                this.m_capabilities.Add(new RpgArchetypeCapabilityBreakdown(
                    "Vitalidad",
                    effective.Vitality,
                    permanent.Vitality,
                    equip.Vitality,
                    "Salud, Vigor, Alimentos y Rasgos"));

                this.m_capabilities.Add(new RpgArchetypeCapabilityBreakdown(
                    "Poder Físico",
                    effective.PhysicalPower,
                    permanent.PhysicalPower,
                    equip.PhysicalPower,
                    "Fuerza, Habilidades marciales y Armas"));

                this.m_capabilities.Add(new RpgArchetypeCapabilityBreakdown(
                    "Defensa",
                    effective.Defense,
                    permanent.Defense,
                    equip.Defense,
                    "Armadura equipada, Escudos y Bloqueo"));

                this.m_capabilities.Add(new RpgArchetypeCapabilityBreakdown(
                    "Movilidad",
                    effective.Mobility,
                    permanent.Mobility,
                    equip.Mobility,
                    "Carrera, Salto y Evasión"));

                this.m_capabilities.Add(new RpgArchetypeCapabilityBreakdown(
                    "Estamina",
                    effective.StaminaMastery,
                    permanent.StaminaMastery,
                    equip.StaminaMastery,
                    "Reserva y regeneración de estamina"));

                this.m_capabilities.Add(new RpgArchetypeCapabilityBreakdown(
                    "Precisión",
                    effective.Precision,
                    permanent.Precision,
                    equip.Precision,
                    "Arquería, Sigilo y Cuchillos"));

                this.m_capabilities.Add(new RpgArchetypeCapabilityBreakdown(
                    "Hechicería",
                    effective.Sorcery,
                    permanent.Sorcery,
                    equip.Sorcery,
                    "Eitr, Elementos y Báculos"));

                this.m_capabilities.Add(new RpgArchetypeCapabilityBreakdown(
                    "Afinidad Bestias",
                    effective.CompanionAffinity,
                    permanent.CompanionAffinity,
                    equip.CompanionAffinity,
                    "Maestrías TameMate y Compañeros"));
            }
        }
    }
}

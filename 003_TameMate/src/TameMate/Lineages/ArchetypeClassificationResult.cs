using System;
using System.Collections.Generic;

namespace TameMate.Lineages
{
    /// <summary>
    /// Final consolidated diagnostic outcome of character class classification.
    /// </summary>
    public sealed class ArchetypeClassificationResult
    {
        /// <summary>
        /// The dominant single archetype governing equipment selection.
        /// </summary>
        public RpgArchetypeId PrimaryArchetype;

        /// <summary>
        /// The secondary archetype detected.
        /// </summary>
        public RpgArchetypeId SecondaryArchetype;

        /// <summary>
        /// The canonical predefined hybrid identity matched from registry, or None if custom/undefined.
        /// </summary>
        public RpgHybridIdentityId HybridIdentity;

        /// <summary>
        /// True if the primary archetype is Hybrid or a canonical hybrid identity was matched.
        /// </summary>
        public bool IsHybrid => this.PrimaryArchetype == RpgArchetypeId.Hybrid || this.HybridIdentity != RpgHybridIdentityId.None;

        /// <summary>
        /// Resolved hybrid title.
        /// </summary>
        public string HybridTitle = string.Empty;

        /// <summary>
        /// Description of the character's hybrid combat discipline.
        /// </summary>
        public string HybridDescription = string.Empty;

        /// <summary>
        /// Gets the affinity score for a specific canonical archetype.
        /// Returns 0.0 if the requested archetype is absent from evaluation scope.
        /// </summary>
        /// <param name="archetype">The target canonical base archetype.</param>
        /// <returns>Affinity score.</returns>
        public float GetAffinity(RpgArchetypeId archetype)
        {
            // AllAffinities is created with the object and is readonly, so it is never null here.
            // An archetype absent from the map returns 0, the same as a stored 0.
            if (AllAffinities.TryGetValue(archetype, out float v))
            {
                return v;
            }

            return 0.0f;
        }

        /// <summary>
        /// True if a secondary archetype has significant residual affinity.
        /// </summary>
        public bool HasSecondaryAffinity;

        /// <summary>
        /// Confidence score of the classification.
        /// </summary>
        public float Confidence;

        /// <summary>
        /// Specialization depth index on a 0.0 to 1.0 scale.
        /// </summary>
        public float SpecializationIndex;

        /// <summary>
        /// Normalized effective power level of the character on a 0.0 to 1.0 scale.
        /// </summary>
        public float EffectivePowerLevel;

        /// <summary>
        /// Specialization tier classification.
        /// </summary>
        public ArchetypeSpecializationTier Tier;

        /// <summary>
        /// Number of distinct base archetypes crossing the master affinity threshold.
        /// </summary>
        public int HighAffinityCount;

        /// <summary>
        /// True if the character is classified as a multidisciplinary master.
        /// </summary>
        public bool IsMultidisciplinaryMaster;

        /// <summary>
        /// The full academic affinity map of scores for all evaluated archetypes including neutral.
        /// </summary>
        public readonly Dictionary<RpgArchetypeId, float> AllAffinities = new Dictionary<RpgArchetypeId, float>();

        /// <summary>
        /// Natural language diagnostic sentence explaining the character's profile.
        /// </summary>
        public string DiagnosticExplanation = string.Empty;

        /// <summary>
        /// Brief summary describing the origin of the character's advantages.
        /// </summary>
        public string ProvenanceSummary = string.Empty;

        /// <summary>
        /// Evaluation timestamp in UTC.
        /// </summary>
        public DateTime TimestampUtc = DateTime.UtcNow;

        /// <summary>
        /// Constructs a Codex-facing character profile.
        /// </summary>
        public RpgCodexCharacterProfile ToCodexProfile(RpgPlayerCapabilitySnapshot snapshot = null)
        {
            // Each call builds a new profile that copies the current fields and affinity map, so
            // later changes to this result don't reach profiles already built. Without a snapshot
            // the profile has no capability rows.
            return new RpgCodexCharacterProfile(this, snapshot);
        }
    }
}

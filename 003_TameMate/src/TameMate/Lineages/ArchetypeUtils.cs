/*
 * Defines two value types for the archetype code. The first is an affinity score record whose
 * constructor clamps the score into the range 0 to 1 and replaces null text with empty strings.
 * The second is a read-only hybrid specialization that pairs two archetypes and holds Spanish and
 * English titles and descriptions, which it returns based on a language name.
 */
using System;
using UnityEngine;

namespace TameMate.Lineages
{
    public struct ArchetypeAffinityScore
    {
        public RpgArchetypeId Archetype;
        public float Score;
        public string PrimaryFactor;
        public string Details;

        public ArchetypeAffinityScore(RpgArchetypeId archetype, float score, string factor, string details = "")
        {
            Archetype = archetype;
            // Mathf.Clamp01 keeps Score between 0 and 1. For example, a raw score of 1.4 is stored
            // as 1, and -0.2 is stored as 0.
            Score = UnityEngine.Mathf.Clamp01(score);
            PrimaryFactor = factor ?? string.Empty;
            Details = details ?? string.Empty;
        }
    }

    public struct RpgHybridSpecializationDefinition
    {
        public readonly RpgHybridIdentityId IdentityId;
        public readonly RpgArchetypeId AspectA;
        public readonly RpgArchetypeId AspectB;
        public readonly string DisplayTitleEs;
        public readonly string DisplayTitleEn;
        public readonly string DescriptionEs;
        public readonly string DescriptionEn;

        public RpgHybridSpecializationDefinition(
            RpgHybridIdentityId id,
            RpgArchetypeId a,
            RpgArchetypeId b,
            string titleEs,
            string titleEn,
            string descEs,
            string descEn)
        {
            IdentityId = id;
            AspectA = a;
            AspectB = b;
            DisplayTitleEs = titleEs ?? string.Empty;
            DisplayTitleEn = titleEn ?? string.Empty;
            DescriptionEs = descEs ?? string.Empty;
            DescriptionEn = descEn ?? string.Empty;
        }

        public string GetLocalizedTitle(string language)
        {
            // Only "English", compared case-insensitively, selects the English title. Any other
            // value falls back to Spanish, including null or "English " with a trailing space.
            return string.Equals(language, "English", StringComparison.OrdinalIgnoreCase) ? DisplayTitleEn : DisplayTitleEs;
        }

        public string GetLocalizedDescription(string language)
        {
            // Uses the same test as GetLocalizedTitle, so for one language value the title and
            // description always come from the same language.
            return string.Equals(language, "English", StringComparison.OrdinalIgnoreCase) ? DescriptionEn : DescriptionEs;
        }
    }
}

/*
 * Defines the shared capability model that measurements are gathered into. The first part is a
 * vector of nine normalized axes, together with a per-weapon-category breakdown and the raw
 * measurements behind it. The second is a snapshot holding one such vector per information layer.
 * The vector's indexer and SetWeaponBreakdown clamp to 0..1 on write, but direct field assignment
 * does not, and ClampAll restores the range afterwards. Query helpers pick the strongest axis or
 * weapon category, sum or peak the axes, and test whether any axis reaches a threshold. Extension
 * methods accept a typed Player for any IRpgCapabilityProvider and skip a null provider.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// Desacoplado, agnóstico a la plataforma/hardware y neutral respecto a la arquitectura de cada juego específico.
    /// Lo integran, leen y consumen las forjas, cálculos de CSR/CPR o reglas específicas de cada juego.
    /// </summary>
    public sealed class UniversalCapabilityVector
    {
        /// <summary>
        /// The indexer and ClampAll keep these nine axes in 0..1, but assigning a field directly is
        /// not checked.
        /// </summary>
        public float Vitality;
        public float PhysicalPower;
        public float Defense;
        public float Mobility;
        public float StaminaMastery;
        public float Precision;
        public float Sorcery;
        public float WeaponMastery;
        public float CompanionAffinity;

        /// <summary>
        /// Readonly fixes only the reference; the dictionary and list contents stay mutable and are
        /// filled by callers.
        /// </summary>
        public readonly Dictionary<RpgWeaponCategory, float> WeaponBreakdown = new Dictionary<RpgWeaponCategory, float>();
        public readonly List<RpgCapabilityMeasurement> Measurements = new List<RpgCapabilityMeasurement>();

        /// <summary>
        /// ElementalPower shares the Sorcery slot and RangedPower shares WeaponMastery, for both
        /// reads and writes. Any other type reads as 0.
        /// </summary>
        public float this[RpgCapabilityType type]
        {
            get
            {
                switch (type)
                {
                    case RpgCapabilityType.Vitality: return Vitality;
                    case RpgCapabilityType.PhysicalPower: return PhysicalPower;
                    case RpgCapabilityType.Defense: return Defense;
                    case RpgCapabilityType.Mobility: return Mobility;
                    case RpgCapabilityType.StaminaMastery: return StaminaMastery;
                    case RpgCapabilityType.Precision: return Precision;
                    case RpgCapabilityType.Sorcery:
                    case RpgCapabilityType.ElementalPower: return Sorcery;
                    case RpgCapabilityType.WeaponMastery:
                    case RpgCapabilityType.RangedPower: return WeaponMastery;
                    case RpgCapabilityType.CompanionAffinity: return CompanionAffinity;
                    default: return 0f;
                }
            }
            set
            {
                // The value is clamped before the switch, so 1.4 stores 1.0 and -0.2 stores 0. A
                // type with no case is silently ignored.
                float clamped = Mathf.Clamp01(value);
                switch (type)
                {
                    case RpgCapabilityType.Vitality: Vitality = clamped; break;
                    case RpgCapabilityType.PhysicalPower: PhysicalPower = clamped; break;
                    case RpgCapabilityType.Defense: Defense = clamped; break;
                    case RpgCapabilityType.Mobility: Mobility = clamped; break;
                    case RpgCapabilityType.StaminaMastery: StaminaMastery = clamped; break;
                    case RpgCapabilityType.Precision: Precision = clamped; break;
                    case RpgCapabilityType.Sorcery:
                    case RpgCapabilityType.ElementalPower: Sorcery = clamped; break;
                    case RpgCapabilityType.WeaponMastery:
                    case RpgCapabilityType.RangedPower: WeaponMastery = clamped; break;
                    case RpgCapabilityType.CompanionAffinity: CompanionAffinity = clamped; break;
                }
            }
        }

        public void SetWeaponBreakdown(RpgWeaponCategory category, float value)
        {
            // The value is clamped like the indexer, and writing the same category again
            // overwrites the earlier value.
            WeaponBreakdown[category] = Mathf.Clamp01(value);
        }

        public float GetWeaponAffinity(RpgWeaponCategory category)
        {
            // A category that was never set reads as 0 instead of throwing.
            if (WeaponBreakdown.TryGetValue(category, out float val)) return val;
            return 0f;
        }

        public RpgWeaponCategory GetDominantWeaponCategory()
        {
            var dominant = RpgWeaponCategory.None;
            // Starting below zero lets a category stored at 0 still be chosen. With no eligible
            // entries the result is None, and UtilityTool and None entries are never picked.
            float maxVal = -1f;
            foreach (var kv in WeaponBreakdown)
            {
                if (kv.Key == RpgWeaponCategory.UtilityTool || kv.Key == RpgWeaponCategory.None) continue;
                // The strict comparison keeps the first of equal values in the dictionary's
                // enumeration order.
                if (kv.Value > maxVal)
                {
                    maxVal = kv.Value;
                    dominant = kv.Key;
                }
            }
            return dominant;
        }

        public float GetPeakCapabilityValue()
        {
            // Takes the peak of the nine axes only; the breakdown and measurements are ignored.
            return Mathf.Max(Vitality, Mathf.Max(PhysicalPower, Mathf.Max(Defense, Mathf.Max(Mobility, Mathf.Max(StaminaMastery, Mathf.Max(Precision, Mathf.Max(Sorcery, Mathf.Max(WeaponMastery, CompanionAffinity))))))));
        }

        public RpgCapabilityType GetDominantCapability()
        {
            // Vitality is the default, so an all-zero vector reports Vitality. Because comparisons
            // are strict, ties go to the earlier axis in this order. For example, with
            // PhysicalPower and Defense both at 0.4 and the rest lower, PhysicalPower wins.
            // ElementalPower and RangedPower are never returned.
            var dominant = RpgCapabilityType.Vitality;
            float maxVal = Vitality;
            if (PhysicalPower > maxVal) { maxVal = PhysicalPower; dominant = RpgCapabilityType.PhysicalPower; }
            if (Defense > maxVal) { maxVal = Defense; dominant = RpgCapabilityType.Defense; }
            if (Mobility > maxVal) { maxVal = Mobility; dominant = RpgCapabilityType.Mobility; }
            if (StaminaMastery > maxVal) { maxVal = StaminaMastery; dominant = RpgCapabilityType.StaminaMastery; }
            if (Precision > maxVal) { maxVal = Precision; dominant = RpgCapabilityType.Precision; }
            if (Sorcery > maxVal) { maxVal = Sorcery; dominant = RpgCapabilityType.Sorcery; }
            if (WeaponMastery > maxVal) { maxVal = WeaponMastery; dominant = RpgCapabilityType.WeaponMastery; }
            if (CompanionAffinity > maxVal) { maxVal = CompanionAffinity; dominant = RpgCapabilityType.CompanionAffinity; }
            return dominant;
        }

        public void ClampAll()
        {
            // Restores the 0..1 range after direct field writes. Breakdown values are not touched
            // here because they were already clamped on write.
            Vitality = Mathf.Clamp01(Vitality);
            PhysicalPower = Mathf.Clamp01(PhysicalPower);
            Defense = Mathf.Clamp01(Defense);
            Mobility = Mathf.Clamp01(Mobility);
            StaminaMastery = Mathf.Clamp01(StaminaMastery);
            Precision = Mathf.Clamp01(Precision);
            Sorcery = Mathf.Clamp01(Sorcery);
            WeaponMastery = Mathf.Clamp01(WeaponMastery);
            CompanionAffinity = Mathf.Clamp01(CompanionAffinity);
        }

        public float GetTotalMagnitude()
        {
            // Returns a plain sum of the nine axes, which is at most 9 when all are clamped.
            return Vitality + PhysicalPower + Defense + Mobility + StaminaMastery + Precision + Sorcery + WeaponMastery + CompanionAffinity;
        }

        /// <summary>
        /// Returns true when any single axis reaches the threshold. With the default 0.2, a vector
        /// whose only nonzero axis is Defense at exactly 0.2 qualifies.
        /// </summary>
        public bool IsSufficientlySpecialized(float threshold = 0.2f)
        {
            return Vitality >= threshold || PhysicalPower >= threshold || Defense >= threshold ||
                   Mobility >= threshold || StaminaMastery >= threshold || Precision >= threshold ||
                   Sorcery >= threshold || WeaponMastery >= threshold || CompanionAffinity >= threshold;
        }

        public UniversalCapabilityVector Clone()
        {
            var clone = new UniversalCapabilityVector
            {
                Vitality = Vitality,
                PhysicalPower = PhysicalPower,
                Defense = Defense,
                Mobility = Mobility,
                StaminaMastery = StaminaMastery,
                Precision = Precision,
                Sorcery = Sorcery,
                WeaponMastery = WeaponMastery,
                CompanionAffinity = CompanionAffinity
            };
            // The clone gets its own dictionary and list, so adding or removing entries on one
            // does not change the other. The same measurement entries are added to the new list.
            foreach (var kv in WeaponBreakdown)
            {
                clone.WeaponBreakdown[kv.Key] = kv.Value;
            }
            clone.Measurements.AddRange(Measurements);
            return clone;
        }
    }

    /// <summary>
    /// Registra todas las capas informacionales por separado.
    /// </summary>
    public sealed class RpgPlayerCapabilitySnapshot
    {
        public string PlayerName = string.Empty;
        /// <summary>
        /// The timestamp is taken when the snapshot object is constructed, not when its layers are
        /// filled.
        /// </summary>
        public DateTime TimestampUtc = DateTime.UtcNow;

        /// <summary>
        /// There is one vector per information layer, and all three start empty.
        /// </summary>
        public UniversalCapabilityVector PermanentProgression = new UniversalCapabilityVector();
        public UniversalCapabilityVector ActiveEquipment = new UniversalCapabilityVector();
        public UniversalCapabilityVector EffectiveProfile = new UniversalCapabilityVector();
        /// <summary>
        /// Temporary buffs are kept as raw measurements rather than folded into a vector.
        /// </summary>
        public readonly List<RpgCapabilityMeasurement> TemporaryBuffs = new List<RpgCapabilityMeasurement>();

        public RpgWeaponCategory ActiveWeaponCategory;
        /// <summary>
        /// The shield and armor descriptors default to the text "None" rather than null or empty.
        /// </summary>
        public string ActiveShieldType = "None";
        public string ActiveArmorTier = "None";
        public bool HasActiveCompanion;
    }

    public static class RpgCapabilityProviderExtensions
    {
        /// <summary>
        /// Narrows the player argument to Player and forwards it to the interface method of the
        /// same name. A null provider makes the call a no-op.
        /// </summary>
        public static void CollectPermanentCapabilities(this IRpgCapabilityProvider provider, Player player, List<RpgCapabilityMeasurement> destination)
        {
            if (provider != null) provider.CollectPermanentCapabilities(player, destination);
        }

        public static void CollectEquipmentCapabilities(this IRpgCapabilityProvider provider, Player player, List<RpgCapabilityMeasurement> destination)
        {
            if (provider != null) provider.CollectEquipmentCapabilities(player, destination);
        }

        public static void CollectTemporaryCapabilities(this IRpgCapabilityProvider provider, Player player, List<RpgCapabilityMeasurement> destination)
        {
            if (provider != null) provider.CollectTemporaryCapabilities(player, destination);
        }
    }
}

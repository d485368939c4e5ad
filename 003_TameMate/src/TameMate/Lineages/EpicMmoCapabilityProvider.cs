/*
 * Reads EpicMMOSystem attribute points through EpicMMOAdapter and turns them into
 * permanent-progression measurements, while the equipment and temporary layers only report
 * unsupported. Six attributes map onto capabilities: Strength to PhysicalPower, Dexterity to
 * Mobility, Intelligence to Sorcery, Endurance to both Defense and StaminaMastery, Vigour to
 * Vitality, and Specializing to Precision. Every attribute yields either a valid reading or an
 * Unknown entry, so a pass without exceptions adds seven measurements.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// 0% Overhead / Runtime Activation: Consume EpicMMOSystem disponible en el juego.
    /// Toda la interacción pasa por EpicMMOAdapter, sin referencias rígidas.
    /// </summary>
    public sealed class EpicMmoCapabilityProvider : IRpgCapabilityProvider
    {
        public string ProviderId { get => "WackyMole.EpicMMOSystem"; }
        public string DisplayName { get => "EpicMMOSystem"; }
        public string Version { get => "1.x"; }
        /// <summary>
        /// Availability comes from EpicMMOAdapter. When it is false, CollectPermanentCapabilities
        /// adds one NotAvailable PhysicalPower entry and stops.
        /// </summary>
        public bool IsAvailable { get => EpicMMOAdapter.IsAvailable; }
        public ExternalProviderCapabilities Capabilities { get => ExternalProviderCapabilities.ProgressionAttributes; }

        public void CollectPermanentCapabilities(object? playerRef, List<RpgCapabilityMeasurement> destination)
        {
            if (destination == null) return;
            if (!IsAvailable)
            {
                destination.Add(RpgCapabilityMeasurement.CreateUnavailable(RpgCapabilityType.PhysicalPower, InformationLayer.PermanentProgression, ProviderId, CapabilityStatus.NotAvailable));
                return;
            }

            try
            {
                // All six attributes are queried before any measurement is added, so an exception
                // thrown by a query leaves only the single error entry. A false result marks that
                // one attribute as not initialized.
                bool s = EpicMMOAdapter.TryQueryLocalPlayerAttribute("Strength", out int strength);
                bool d = EpicMMOAdapter.TryQueryLocalPlayerAttribute("Dexterity", out int dexterity);
                bool i = EpicMMOAdapter.TryQueryLocalPlayerAttribute("Intelligence", out int intelligence);
                bool e = EpicMMOAdapter.TryQueryLocalPlayerAttribute("Endurance", out int endurance);
                bool v = EpicMMOAdapter.TryQueryLocalPlayerAttribute("Vigour", out int vigour);
                bool spec = EpicMMOAdapter.TryQueryLocalPlayerAttribute("Specializing", out int specializing);

                // Mapeo con normalizacion matematica flexible
                if (s) destination.Add(RpgCapabilityMeasurement.CreateValid(RpgCapabilityType.PhysicalPower, InformationLayer.PermanentProgression, strength, strength / 200f, "Points", ProviderId, "Strength"));
                else destination.Add(RpgCapabilityMeasurement.CreateUnavailable(RpgCapabilityType.PhysicalPower, InformationLayer.PermanentProgression, ProviderId, CapabilityStatus.Unknown, "Attribute not initialized"));

                // Each attribute is scaled as points over 200, with no clamp at this point. For
                // example, 50 Dexterity gives 0.25, 200 gives 1.0 and 300 gives 1.5.
                if (d) destination.Add(RpgCapabilityMeasurement.CreateValid(RpgCapabilityType.Mobility, InformationLayer.PermanentProgression, dexterity, dexterity / 200f, "Points", ProviderId, "Dexterity"));
                else destination.Add(RpgCapabilityMeasurement.CreateUnavailable(RpgCapabilityType.Mobility, InformationLayer.PermanentProgression, ProviderId, CapabilityStatus.Unknown, "Attribute not initialized"));

                // Intelligence is the only attribute that feeds Sorcery from this provider.
                if (i) destination.Add(RpgCapabilityMeasurement.CreateValid(RpgCapabilityType.Sorcery, InformationLayer.PermanentProgression, intelligence, intelligence / 200f, "Points", ProviderId, "Intelligence"));
                else destination.Add(RpgCapabilityMeasurement.CreateUnavailable(RpgCapabilityType.Sorcery, InformationLayer.PermanentProgression, ProviderId, CapabilityStatus.Unknown, "Attribute not initialized"));

                // Endurance is reported twice with the same raw value and ratio, once as Defense
                // and once as StaminaMastery, so it adds two entries whether or not it was read.
                if (e)
                {
                    destination.Add(RpgCapabilityMeasurement.CreateValid(RpgCapabilityType.Defense, InformationLayer.PermanentProgression, endurance, endurance / 200f, "Points", ProviderId, "Endurance (Armor)"));
                    destination.Add(RpgCapabilityMeasurement.CreateValid(RpgCapabilityType.StaminaMastery, InformationLayer.PermanentProgression, endurance, endurance / 200f, "Points", ProviderId, "Endurance (Stamina)"));
                }
                else
                {
                    destination.Add(RpgCapabilityMeasurement.CreateUnavailable(RpgCapabilityType.Defense, InformationLayer.PermanentProgression, ProviderId, CapabilityStatus.Unknown, "Attribute not initialized"));
                    destination.Add(RpgCapabilityMeasurement.CreateUnavailable(RpgCapabilityType.StaminaMastery, InformationLayer.PermanentProgression, ProviderId, CapabilityStatus.Unknown, "Attribute not initialized"));
                }

                if (v) destination.Add(RpgCapabilityMeasurement.CreateValid(RpgCapabilityType.Vitality, InformationLayer.PermanentProgression, vigour, vigour / 200f, "Points", ProviderId, "Vigour"));
                else destination.Add(RpgCapabilityMeasurement.CreateUnavailable(RpgCapabilityType.Vitality, InformationLayer.PermanentProgression, ProviderId, CapabilityStatus.Unknown, "Attribute not initialized"));

                // Specializing feeds Precision; for example, 40 points give 0.2.
                if (spec) destination.Add(RpgCapabilityMeasurement.CreateValid(RpgCapabilityType.Precision, InformationLayer.PermanentProgression, specializing, specializing / 200f, "Points", ProviderId, "Specializing"));
                else destination.Add(RpgCapabilityMeasurement.CreateUnavailable(RpgCapabilityType.Precision, InformationLayer.PermanentProgression, ProviderId, CapabilityStatus.Unknown, "Attribute not initialized"));
            }
            catch (Exception ex)
            {
                // The error entry is filed under PhysicalPower with ReadError status and the
                // exception's message, whichever attribute failed.
                destination.Add(RpgCapabilityMeasurement.CreateUnavailable(RpgCapabilityType.PhysicalPower, InformationLayer.PermanentProgression, ProviderId, CapabilityStatus.ReadError, ex.Message));
            }
        }

        public void CollectEquipmentCapabilities(object? playerRef, List<RpgCapabilityMeasurement> destination)
        {
            // EpicMMO contributes nothing to active equipment here, and one unsupported Defense
            // entry marks that.
            if (destination != null)
                destination.Add(RpgCapabilityMeasurement.CreateUnsupported(RpgCapabilityType.Defense, InformationLayer.ActiveEquipment, ProviderId));
        }

        public void CollectTemporaryCapabilities(object? playerRef, List<RpgCapabilityMeasurement> destination)
        {
            // Temporary buffs likewise get one unsupported Vitality entry.
            if (destination != null)
                destination.Add(RpgCapabilityMeasurement.CreateUnsupported(RpgCapabilityType.Vitality, InformationLayer.TemporaryBuffs, ProviderId));
        }
    }
}

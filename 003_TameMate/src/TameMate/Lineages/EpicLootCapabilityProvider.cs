/*
 * Reports EpicLoot magic gear for a player as a Defense measurement on the active-equipment layer.
 * It reaches the mod only through reflection and HarmonyLib's AccessTools lookups. The public
 * equipment method screens out a null destination, an unavailable adapter and a null player, each
 * with its own status, before handing off to the internal walker. That walker reads the player's
 * inventory, tests each equipped item for magic, and tallies pieces and affixes. It then adds
 * exactly one measurement, or one ReadError entry if reflection throws. The permanent and
 * temporary layers are answered with a single unsupported entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// 0% Overhead / Runtime Activation: Consume EpicLoot disponible en el juego dinámicamente.
    /// Inspecciona el equipamiento, m_customData y afijos mediante reflexión, sin referencias rígidas.
    /// </summary>
    public sealed class EpicLootCapabilityProvider : IRpgCapabilityProvider
    {
        public string ProviderId { get => "randyknapp.mods.epicloot"; }
        public string DisplayName { get => "EpicLoot"; }
        public string Version { get => "1.x"; }
        /// <summary>
        /// Availability is delegated to EpicLootAdapter, and CollectEquipmentCapabilities checks it
        /// before any reflection happens.
        /// </summary>
        public bool IsAvailable { get => EpicLootAdapter.IsAvailable; }
        public ExternalProviderCapabilities Capabilities { get => ExternalProviderCapabilities.MagicAffixes | ExternalProviderCapabilities.LootScaling; }

        public void CollectPermanentCapabilities(object? playerRef, List<RpgCapabilityMeasurement> destination)
        {
            // Only a placeholder Vitality entry marked unsupported is added, so EpicLoot
            // contributes nothing to permanent progression here.
            if (destination != null)
                destination.Add(RpgCapabilityMeasurement.CreateUnsupported(RpgCapabilityType.Vitality, InformationLayer.PermanentProgression, ProviderId));
        }

        public void CollectEquipmentCapabilities(object? playerRef, List<RpgCapabilityMeasurement> destination)
        {
            if (destination == null) return;
            if (!IsAvailable)
            {
                destination.Add(RpgCapabilityMeasurement.CreateUnavailable(RpgCapabilityType.Defense, InformationLayer.ActiveEquipment, ProviderId, CapabilityStatus.NotAvailable));
                return;
            }
            // A null player gets Unknown status rather than NotAvailable, so a missing player can
            // be told apart from a missing mod.
            if (playerRef == null)
            {
                destination.Add(RpgCapabilityMeasurement.CreateUnavailable(RpgCapabilityType.Defense, InformationLayer.ActiveEquipment, ProviderId, CapabilityStatus.Unknown, "Player is null"));
                return;
            }

            CollectEquipmentCapabilitiesInternal(playerRef, destination);
        }

        /// <summary>
        /// NoInlining keeps this body a separate method at runtime, so its reflection work is
        /// compiled and run only after the guards in the caller pass.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void CollectEquipmentCapabilitiesInternal(object? playerRef, List<RpgCapabilityMeasurement> destination)
        {
            try
            {
                int magicItemCount = 0;
                int totalAffixes = 0;

                // Obtenemos Inventory via reflection
                var getInvMethod = playerRef?.GetType().GetMethod("GetInventory", BindingFlags.Public | BindingFlags.Instance);
                // If any method along this chain is missing, inventory stays null and falls
                // through to the zero-item measurement instead of an error.
                object? inventory = getInvMethod?.Invoke(playerRef, null);

                if (inventory != null)
                {
                    var getEquippedMethod = inventory.GetType().GetMethod("GetEquippedItems", BindingFlags.Public | BindingFlags.Instance);
                    var equippedEnumerable = getEquippedMethod?.Invoke(inventory, null) as IEnumerable;

                    if (equippedEnumerable != null)
                    {
                        // EpicLoot tiene extensiones estáticas en EpicLoot.ItemDataExtensions
                        var itemDataExtType = Type.GetType("EpicLoot.ItemDataExtensions, EpicLoot", throwOnError: false);
                        // Both extension methods are looked up once per call, outside the item
                        // loop. If the EpicLoot type cannot be resolved, both stay null and the
                        // loop uses the fallbacks below.
                        var isMagicMethodRef = itemDataExtType != null ? AccessTools.Method(itemDataExtType, "IsMagic") : null;
                        var getMagicEffectsRef = itemDataExtType != null ? AccessTools.Method(itemDataExtType, "GetMagicEffects") : null;

                        foreach (var item in equippedEnumerable)
                        {
                            if (item == null) continue;
                            bool isMagic = false;

                            if (isMagicMethodRef != null)
                            {
                                // The extension method is static, so it is invoked with a null
                                // target and the item as its only argument. A result that is not a
                                // bool leaves the item non-magic.
                                var result = isMagicMethodRef.Invoke(null, new object[] { item });
                                if (result is bool b) isMagic = b;
                            }
                            else
                            {
                                // Fallback directo a m_customData si no se encontró el método de extensión
                                var customDataField = item.GetType().GetField("m_customData");
                                var dict = customDataField?.GetValue(item) as Dictionary<string, string>;
                                // The cast yields null unless the field holds exactly a
                                // Dictionary<string, string>, and in that case the item is treated
                                // as non-magic.
                                if (dict != null && dict.ContainsKey("MagicItemComponent"))
                                    isMagic = true;
                            }

                            if (isMagic)
                            {
                                magicItemCount++;
                                if (getMagicEffectsRef != null)
                                {
                                    // A result that is not an IList adds no affixes, but the item
                                    // still counts as a magic piece.
                                    var effects = getMagicEffectsRef.Invoke(null, new object[] { item }) as IList;
                                    if (effects != null) totalAffixes += effects.Count;
                                }
                                else
                                {
                                    // Without GetMagicEffects, each magic item counts as one
                                    // affix, so the affix total equals the piece count.
                                    totalAffixes += 1;
                                }
                            }
                        }
                    }
                }

                // The ratio is pieces out of six, clamped. For example, 3 magic items give 0.5,
                // and 6 or more give 1.0. The raw value is the piece count, and the note carries
                // the affix total.
                if (magicItemCount > 0)
                {
                    // Reporta énfasis defensivo según el equipamiento mágico
                    destination.Add(RpgCapabilityMeasurement.CreateValid(RpgCapabilityType.Defense, InformationLayer.ActiveEquipment, magicItemCount, Mathf.Clamp01(magicItemCount / 6f), "Items", ProviderId, $"Equipamiento Mágico: {magicItemCount} piezas ({totalAffixes} afijos)"));
                }
                else
                {
                    // A valid zero reading is still reported when no magic item is found,
                    // including when the inventory or the equipped list could not be read.
                    destination.Add(RpgCapabilityMeasurement.CreateValid(RpgCapabilityType.Defense, InformationLayer.ActiveEquipment, 0f, 0f, "Items", ProviderId, "Sin equipamiento mágico activo"));
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a TargetInvocationException wrapping one thrown inside
                // EpicLoot, produces a ReadError entry carrying the message. No other entry was
                // added before it.
                destination.Add(RpgCapabilityMeasurement.CreateUnavailable(RpgCapabilityType.Defense, InformationLayer.ActiveEquipment, ProviderId, CapabilityStatus.ReadError, ex.Message));
            }
        }

        public void CollectTemporaryCapabilities(object? playerRef, List<RpgCapabilityMeasurement> destination)
        {
            // As with the permanent layer, temporary buffs get only a single unsupported Vitality
            // entry.
            if (destination != null)
                destination.Add(RpgCapabilityMeasurement.CreateUnsupported(RpgCapabilityType.Vitality, InformationLayer.TemporaryBuffs, ProviderId));
        }
    }
}

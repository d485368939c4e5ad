/*
 * Contracts for outside providers: stat providers write modifiers into a combat context passed by
 * ref, and capability providers append measurements to a list the caller owns, split into
 * permanent, equipment and temporary sources.
 */
using System.Collections.Generic;

namespace TameMate.Lineages
{
    public interface IExternalStatProvider
    {
        string ProviderId { get; }
        string DisplayName { get; }
        bool IsActive { get; }
        ExternalProviderCapabilities Capabilities { get; }
        ProviderResponsibility Responsibility { get; }
        void CollectModifiers(ref CombatCalculationContext context);
    }

    public interface IRpgCapabilityProvider
    {
        string ProviderId { get; }
        string DisplayName { get; }
        string Version { get; }
        bool IsAvailable { get; }
        ExternalProviderCapabilities Capabilities { get; }
        void CollectPermanentCapabilities(object playerRef, List<RpgCapabilityMeasurement> destination);
        void CollectEquipmentCapabilities(object playerRef, List<RpgCapabilityMeasurement> destination);
        void CollectTemporaryCapabilities(object playerRef, List<RpgCapabilityMeasurement> destination);
    }

    /// <summary>
    /// As with any out parameter, implementations must assign reason on every path, even when they
    /// return true.
    /// </summary>
    public delegate bool RequirementCheck(global::Player player, global::Character target, out string reason);
}

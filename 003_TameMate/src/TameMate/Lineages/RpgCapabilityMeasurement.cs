/*
 * Holds one capability reading: the capability and layer it belongs to, the raw value with its
 * unit, a normalized value, a status, and where the reading came from. The four static factories
 * each fill every field. Each turns a null unit, detail or message into an empty string and a null
 * provider id into "Unknown".
 */
using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// Resultado estructurado de una medición individual de capacidad de un proveedor no-dependiente de IU.
    /// Contiene valores crudos primitivos y proveedor de origen, diseñado para tests y trazabilidad.
    /// </summary>
    public struct RpgCapabilityMeasurement
    {
        public RpgCapabilityType CapabilityType;
        public InformationLayer Layer;
        public float RawValue; // Valor crudo en unidades nativas
        /// <summary>
        /// Of the factories, only CreateValid sets this from input, and it clamps the value, so 1.3
        /// is stored as 1.0 and -0.2 as 0.
        /// </summary>
        public float NormalizedValue; // Valor normalizado en [0.0, 1.0]
        public string Unit; // Unidad del valor crudo
        public CapabilityStatus Status;
        public string ProviderId;
        public string SourceDetail;
        public string ErrorMessage;

        /// <summary>
        /// Status follows the raw value, not the normalized one. A raw value of exactly 0 yields
        /// Zero even when normalized is 0.5, while any nonzero raw value, negative included, yields
        /// Valid.
        /// </summary>
        public static RpgCapabilityMeasurement CreateValid(RpgCapabilityType type, InformationLayer layer, float raw, float normalized, string unit, string providerId, string detail = null)
        {
            return new RpgCapabilityMeasurement
            {
                CapabilityType = type,
                Layer = layer,
                RawValue = raw,
                NormalizedValue = Mathf.Clamp01(normalized),
                Unit = unit ?? string.Empty,
                Status = raw == 0f ? CapabilityStatus.Zero : CapabilityStatus.Valid,
                ProviderId = providerId ?? "Unknown",
                SourceDetail = detail ?? string.Empty,
                ErrorMessage = string.Empty
            };
        }

        public static RpgCapabilityMeasurement CreateZero(RpgCapabilityType type, InformationLayer layer, string providerId)
        {
            return new RpgCapabilityMeasurement
            {
                CapabilityType = type,
                Layer = layer,
                RawValue = 0f,
                NormalizedValue = 0f,
                Unit = string.Empty,
                Status = CapabilityStatus.Zero,
                ProviderId = providerId ?? "Unknown",
                SourceDetail = string.Empty,
                ErrorMessage = string.Empty
            };
        }

        /// <summary>
        /// Same zeroed reading as CreateZero, differing only in its Unsupported status.
        /// </summary>
        public static RpgCapabilityMeasurement CreateUnsupported(RpgCapabilityType type, InformationLayer layer, string providerId)
        {
            return new RpgCapabilityMeasurement
            {
                CapabilityType = type,
                Layer = layer,
                RawValue = 0f,
                NormalizedValue = 0f,
                Unit = string.Empty,
                Status = CapabilityStatus.Unsupported,
                ProviderId = providerId ?? "Unknown",
                SourceDetail = string.Empty,
                ErrorMessage = string.Empty
            };
        }

        /// <summary>
        /// The status is a parameter defaulting to NotAvailable, and this is the only factory that
        /// stores error text.
        /// </summary>
        public static RpgCapabilityMeasurement CreateUnavailable(RpgCapabilityType type, InformationLayer layer, string providerId, CapabilityStatus status = CapabilityStatus.NotAvailable, string message = "")
        {
            return new RpgCapabilityMeasurement
            {
                CapabilityType = type,
                Layer = layer,
                RawValue = 0f,
                NormalizedValue = 0f,
                Unit = string.Empty,
                Status = status,
                ProviderId = providerId ?? "Unknown",
                SourceDetail = string.Empty,
                ErrorMessage = message ?? string.Empty
            };
        }
    }
}

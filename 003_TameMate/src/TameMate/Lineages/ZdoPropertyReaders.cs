using System;
using UnityEngine;

namespace TameMate.Lineages
{
    // Known fields with type-specific defaults. Existing presence is simulation state;
    // missing data is the documented default, not evidence of incompatibility.
    public interface IZdoPropertyReader
    {
        /// <summary>
        /// A Get call returns the same value for an absent field and for a stored value equal to
        /// the default. Use the TryGet forms when those two cases must be told apart.
        /// </summary>
        int GetInt(int hash, int defaultValue = 0);
        string GetString(int hash, string defaultValue = "");
        float GetFloat(int hash, float defaultValue = 0f);
        bool GetBool(int hash, bool defaultValue = false);
        long GetLong(int hash, long defaultValue = 0L);
    }

    // Explicit availability contract for lower-frequency typed extensions.
    // False means this read surface cannot observe the requested field.
    public interface IZdoExtendedPropertyReader : IZdoPropertyReader
    {
        bool TryGetInt(int hash, out int value);
        bool TryGetString(int hash, out string value);
        bool TryGetFloat(int hash, out float value);
        bool TryGetLong(int hash, out long value);
        bool TryGetByteArray(int hash, out byte[] value);
        bool TryGetVec3(int hash, out Vector3 value);
    }

    /// <summary>
    /// The writer extends the extended reader, so a transaction can read the current value of a
    /// field before overwriting it.
    /// </summary>
    public interface IRitualTransactionWriter : IZdoExtendedPropertyReader
    {
        bool IsBoss { get; }
        bool IsTamed { get; }
        float NativeBaseHealth { get; }

        void SetInt(int hash, int value);
        void SetString(int hash, string value);
        void SetFloat(int hash, float value);
        void SetLong(int hash, long value);
        void SetByteArray(int hash, byte[] value);
        void SetVec3(int hash, Vector3 value);
        // Absence deliberately differs from writing the field's typed zero/default value.
        bool RemoveKey(int hash);

        // Test-only seam immediately before a guarded write; no-op in production
        Action<int, string> MidWriteFaultInjector { get; set; }
    }

    /// <summary>
    /// This interface is internal and adds live identity, ownership, authority and liveness values
    /// on top of the writer.
    /// </summary>
    internal interface IRitualLiveTarget : IRitualTransactionWriter
    {
        long ActualWorldUid { get; }
        int ActualPrefabHash { get; }
        long ActualOwnerId { get; }
        bool HasAuthority { get; }
        bool IsAlive { get; }
        float EffectiveMaxHealth { get; }
        /// <summary>
        /// The caller supplies the checkpoint action invoked during the refresh.
        /// </summary>
        void RefreshDerivedState(Action checkpoint);
    }

    // Explicit provenance for tests. Production rituals cannot construct this writer.
    public interface ISyntheticZdoPropertyWriter : IRitualTransactionWriter
    {
        /// <summary>
        /// This flag marks a writer as a test fixture, separate from the live targets used by
        /// rituals.
        /// </summary>
        bool IsSyntheticTestFixture { get; }
    }
}

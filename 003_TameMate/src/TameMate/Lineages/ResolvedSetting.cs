namespace TameMate.Lineages
{
    /// <summary>
    /// Represents a single resolved setting with its final value,
    /// the preset value for comparison, and provenance metadata.
    /// </summary>
    /// <typeparam name="T">The value type (e.g., float, bool, string).</typeparam>
    public sealed class ResolvedSetting<T>
    {
        /// <summary>The final effective value this world should use.</summary>
        public T EffectiveValue { get; set; }

        /// <summary>What the preset alone would say.</summary>
        public T PresetValue { get; set; }

        /// <summary>Where this value originated.</summary>
        public ValueOrigin Origin { get; set; }

        /// <summary>Human-readable description of the source.</summary>
        public string SourceDescription { get; set; }

        /// <summary>
        /// Values are stored as given with no checks, so desc may be null. When EffectiveValue
        /// differs from PresetValue, something other than the preset changed the setting.
        /// </summary>
        public ResolvedSetting(T effective, T preset, ValueOrigin origin, string desc)
        {
            EffectiveValue = effective;
            PresetValue = preset;
            Origin = origin;
            SourceDescription = desc;
        }
    }
}

#nullable enable


namespace TameMate.Lineages
{
    /// <summary>
    /// Snapshot of Bonemass stat multipliers and summoning mechanic parameters.
    /// </summary>
    public struct BossAddSnapshot
    {
        /// <summary>Whether this snapshot contains usable encounter contract data.</summary>
        public bool IsAvailable;

        /// <summary>Multiplier for Bonemass max health (default 1.0).</summary>
        public float BonemassHealthMultiplier;

        /// <summary>Multiplier for Bonemass movement speed (default 1.0).</summary>
        public float BonemassMoveSpeedMultiplier;

        /// <summary>Multiplier for Bonemass attack speed (default 1.0).</summary>
        public float BonemassAttackSpeedMultiplier;

        /// <summary>Whether the original Bonemass summon mechanic is enabled (default true).</summary>
        public bool SummonMechanicEnabled;

        /// <summary>File path to the configuration source (for diagnostics/tracing).</summary>
        public string? ConfigPath;

        /// <summary>Creates a default vanilla Bonemass snapshot contract.</summary>
        public static BossAddSnapshot CreateDefault()
        {
            // IsAvailable false marks this as carrying no encounter data. Each multiplier of 1.0
            // leaves its stat unchanged, and the summon mechanic stays on. ConfigPath is empty
            // rather than null.
            return new BossAddSnapshot
            {
                IsAvailable = false,
                BonemassHealthMultiplier = 1.0f,
                BonemassMoveSpeedMultiplier = 1.0f,
                BonemassAttackSpeedMultiplier = 1.0f,
                SummonMechanicEnabled = true,
                ConfigPath = string.Empty
            };
        }
    }
}

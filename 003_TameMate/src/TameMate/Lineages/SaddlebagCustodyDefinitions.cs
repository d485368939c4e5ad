/*
 * Fixed limits and closed state sets for saddlebag custody records, plus seams for resolving
 * storage paths and observing evidence from the server.
 */
using System.Security.Cryptography;

namespace TameMate.Lineages
{
    internal static class SaddlebagCustodyLimits
    {
        internal const int Format = 1;
        /// <summary>
        /// Byte sizes: 256 KiB per payload (262,144 bytes), 1 MiB per record, and 64 MiB for the
        /// whole store.
        /// </summary>
        internal const int PayloadBytes = 256 * 1024;
        internal const int RecordBytes = 1024 * 1024;
        internal const int Operations = 1024;
        internal const int Revisions = 64;
        internal const long StoreBytes = 64L * 1024L * 1024L;
        internal const int QueuedWork = 8;
        internal const int TextBytes = 1024;
        internal const int AuthorityAgeSeconds = 10;
    }

    /// <summary>
    /// The explicit values 1 and 2 leave 0 without a named layout.
    /// </summary>
    internal enum SaddlebagCustodyDirectoryLayout { LegacyHex = 1, CompactBase32 = 2 }

    // Compare these exact tokens. Nothing else in the system may mint these states.
    internal enum SaddlebagCustodyState
    {
        /// <summary>
        /// Numbering starts at 1, so default(SaddlebagCustodyState), which is 0, matches none of
        /// the named states.
        /// </summary>
        PREPARED = 1, PENDING = 2, APPLIED = 3,
        PERSISTENCE_UNCONFIRMED = 4, RECONCILED = 5, REQUIRES_MANUAL_REVIEW = 6
    }

    internal interface ISaddlebagCustodyPathEnvironment
    {
        string LocalDataDirectory();
        string ConfiguredRoot();
        long AvailableBytes(string directory);
    }

    internal interface ISaddlebagCustodyServerVerifier
    {
        bool TryObserve(SaddlebagCustodyRecord operation, SaddlebagCustodyState next, out SaddlebagCustodyEvidence evidence, out string failure);
    }
}

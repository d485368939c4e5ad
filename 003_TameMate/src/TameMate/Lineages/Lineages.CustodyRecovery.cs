/*
 * Holds the outcome of opening custody in read-only recovery: the records read, issues needing
 * manual review, whether writes are blocked, and the directory, layout and read-only flag they
 * came from.
 */
namespace TameMate.Lineages
{
    // P43: explicit, no-write read-only compatibility for custody created by the
    // original implementation. No archive, relocation, or empty replacement.
    internal sealed class SaddlebagCustodyRecovery
    {
        internal readonly SaddlebagCustodyRecord[] Records;
        internal readonly string[] ManualReview;
        internal readonly bool WritesBlocked;
        internal readonly string StoreDirectory;
        internal readonly SaddlebagCustodyDirectoryLayout Layout;
        internal readonly bool ReadOnly;

        /// <summary>
        /// Keeps the given arrays by reference; later changes to them by the caller are visible
        /// through this object.
        /// </summary>
        internal SaddlebagCustodyRecovery(SaddlebagCustodyRecord[] records, string[] issues, bool blocked, string directory, SaddlebagCustodyDirectoryLayout layout, bool readOnly)
        {
            Records = records; ManualReview = issues; WritesBlocked = blocked; StoreDirectory = directory; Layout = layout; ReadOnly = readOnly;
        }
    }
}

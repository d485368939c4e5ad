/*
 * Carries the expected owner and revision for a custody source and for its destination, all fixed
 * once by the constructor.
 */
namespace TameMate.Lineages
{
    internal sealed class SaddlebagCustodyAuthorityExpectation
    {
        internal readonly long SourceOwner,DestinationOwner;internal readonly ushort SourceRevision,DestinationRevision;
        internal SaddlebagCustodyAuthorityExpectation(long sourceOwner,ushort sourceRevision,long targetOwner,ushort targetRevision){SourceOwner=sourceOwner;SourceRevision=sourceRevision;DestinationOwner=targetOwner;DestinationRevision=targetRevision;}
    }
}

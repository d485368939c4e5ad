/*
 * Ties a prepared or pending custody record to one destination and to the authority snapshot seen
 * when that destination was chosen, and turns the result into a checksummed byte receipt.
 * SaddlebagCustodyDestination keeps private copies of the destination's before and expected
 * snapshots. SaddlebagCustodyBinding refuses, at construction, a parent whose hash or state does
 * not match, a destination equal to the source, and authority that disagrees with the parent or
 * the destination. SaddlebagCustodyBindingCodec embeds the full parent record, and on decode it
 * rebuilds through the same constructors, so every check runs again.
 */
using System;
using System.IO;

namespace TameMate.Lineages
{
    internal sealed class SaddlebagCustodyDestination
    {
        internal readonly SaddlebagCustodyEntity Entity;
        internal readonly long Owner;
        /// <summary>
        /// The snapshot arrays stay private so that callers only ever receive clones through Before
        /// and Expected and cannot alter the stored bytes.
        /// </summary>
        internal readonly ushort OwnerRevision; private readonly byte[] before; private readonly byte[] expected;
        internal SaddlebagCustodyDestination(SaddlebagCustodyEntity entity, long owner, ushort revision, byte[] preimage, byte[] result)
        {
            // Owner 0 is rejected and the expected snapshot must hold at least one byte, while the
            // preimage may be null, which means there is no prior destination state.
            if(entity == null || owner == 0 || result == null || result.Length == 0) throw new ArgumentException("A real destination and expected snapshot are required.");
            Entity=entity; Owner=owner; OwnerRevision=revision; before=Copy(preimage); expected=Copy(result);
        }
        /// <summary>
        /// A null snapshot stays null; anything over MaxBlob (262144 bytes) throws; otherwise a
        /// clone is returned, so later writes to the caller's array never reach the stored copy.
        /// </summary>
        private static byte[] Copy(byte[] bytes){ if(bytes==null) return null; if(bytes.Length>SaddlebagCustodyCodec.MaxBlob) throw new ArgumentException("Destination snapshot limit exceeded."); return (byte[])bytes.Clone(); }
        internal byte[] Before{get{return Copy(before);}} internal byte[] Expected{get{return Copy(expected);}}
        /// <summary>
        /// The snapshots are compared by their SaddlebagCustodyHash.Bytes digests, not element by
        /// element, after entity, owner and owner revision all match.
        /// </summary>
        internal bool Same(SaddlebagCustodyDestination other){ return other!=null && Entity.Same(other.Entity) && Owner==other.Owner && OwnerRevision==other.OwnerRevision && SaddlebagCustodyHash.Bytes(before)==SaddlebagCustodyHash.Bytes(other.before) && SaddlebagCustodyHash.Bytes(expected)==SaddlebagCustodyHash.Bytes(other.expected); }
    }

    internal sealed class SaddlebagCustodyBinding
    {
        internal const string FileName="destination.sbcb";
        internal readonly SaddlebagCustodyRecord Parent; internal readonly string PreparedHash, ParentHash;
        internal readonly SaddlebagCustodyDestination Destination; internal readonly SaddlebagCustodyAuthority Authority;
        internal SaddlebagCustodyBinding(SaddlebagCustodyRecord parent,string preparedHash,string parentHash,SaddlebagCustodyDestination destination,SaddlebagCustodyAuthority authority)
        {
            // The parent must not yet have a binding or an intent destination, must be PREPARED or
            // PENDING, and must re-encode to exactly parentHash, so a parent that changed after
            // hashing is refused.
            if(parent==null || parent.Binding!=null || parent.Intent.Destination!=null || destination==null || authority==null || (parent.State!=SaddlebagCustodyState.PREPARED && parent.State!=SaddlebagCustodyState.PENDING) || !SaddlebagCustodyHash.IsHash(preparedHash) || !SaddlebagCustodyHash.IsHash(parentHash) || parentHash!=SaddlebagCustodyHash.Bytes(SaddlebagCustodyCodec.Encode(parent))) throw new ArgumentException("Invalid binding anchor.");
            // Because && binds tighter than ||, the first clause rejects a destination with the
            // same UserId and ObjectId as the source. The authority must also come from the server
            // itself (ServerPeer equals SenderPeer) and from the parent's server, see both
            // entities present, keep the parent's source owner and revision, and match the
            // destination's owner and revision.
            if(parent.Intent.Source.UserId==destination.Entity.UserId && parent.Intent.Source.ObjectId==destination.Entity.ObjectId || authority.ServerPeer!=authority.SenderPeer || authority.ServerPeer!=parent.Authority.ServerPeer || !authority.SourcePresent || !authority.DestinationPresent || !parent.Authority.SourcePresent || authority.SourceOwner!=parent.Authority.SourceOwner || authority.SourceRevision!=parent.Authority.SourceRevision || authority.DestinationOwner!=destination.Owner || authority.DestinationRevision!=destination.OwnerRevision) throw new ArgumentException("Binding identity/authority contradiction.");
            Parent=parent; PreparedHash=preparedHash; ParentHash=parentHash; Destination=destination; Authority=authority;
        }
        /// <summary>
        /// A null intent yields false; otherwise the check defers to the parent intent's Same.
        /// </summary>
        internal bool IsFor(SaddlebagCustodyIntent intent){ return intent!=null && Parent.Intent.Same(intent); }
        /// <summary>
        /// The hash is recomputed from a full encoding on every read, so repeated use re-serialises
        /// the parent as well.
        /// </summary>
        internal string Hash{get{return SaddlebagCustodyHash.Bytes(SaddlebagCustodyBindingCodec.Encode(this));}}
        /// <summary>
        /// Both records are dereferenced, so neither may be null. Any mismatch in intent, parent
        /// revision, either stored hash, the parent's fresh hash or the source authority throws
        /// InvalidDataException.
        /// </summary>
        internal void ValidateAnchor(SaddlebagCustodyRecord parent,SaddlebagCustodyRecord prepared,string parentHash,string preparedHash){ if(!IsFor(parent.Intent) || !IsFor(prepared.Intent) || parent.Revision!=Parent.Revision || parentHash!=ParentHash || preparedHash!=PreparedHash || SaddlebagCustodyHash.Bytes(SaddlebagCustodyCodec.Encode(parent))!=ParentHash || authorityChanged(prepared.Authority,Authority)) throw new InvalidDataException("Binding contradicts original operation/authority or parent revision."); }
        /// <summary>
        /// A source marked absent in the original counts as changed even when every other field is
        /// equal; destination owner and revision are not compared here.
        /// </summary>
        private static bool authorityChanged(SaddlebagCustodyAuthority original,SaddlebagCustodyAuthority current){ return original.ServerPeer!=current.ServerPeer || !original.SourcePresent || original.SourceOwner!=current.SourceOwner || original.SourceRevision!=current.SourceRevision; }
    }
    internal static class SaddlebagCustodyBindingCodec
    {
        private const int Magic=0x53424342; // SBCB
        private const int Version=1;
        /// <summary>
        /// The body holds the length-prefixed parent encoding, both hashes, the destination fields
        /// and snapshots, then the authority, in the exact order Decode reads them. The envelope is
        /// magic, version, body length, body and the body's hash text, and the whole receipt is
        /// capped at MaxRecord.
        /// </summary>
        internal static byte[] Encode(SaddlebagCustodyBinding binding){ byte[] body;using(MemoryStream m=new MemoryStream()){using(BinaryWriter w=new BinaryWriter(m)){byte[] parent=SaddlebagCustodyCodec.Encode(binding.Parent);w.Write(parent.Length);w.Write(parent);SaddlebagCustodyCodec.Text(w,binding.PreparedHash);SaddlebagCustodyCodec.Text(w,binding.ParentHash);SaddlebagCustodyDestination d=binding.Destination;w.Write(d.Entity.UserId);w.Write(d.Entity.ObjectId);w.Write(d.Entity.Prefab);w.Write(d.Owner);w.Write(d.OwnerRevision);SaddlebagCustodyCodec.Blob(w,d.Before);SaddlebagCustodyCodec.Blob(w,d.Expected);SaddlebagCustodyAuthority a=binding.Authority;w.Write(a.ServerPeer);w.Write(a.SenderPeer);w.Write(a.SourceOwner);w.Write(a.SourceRevision);w.Write(a.DestinationOwner);w.Write(a.DestinationRevision);w.Write(a.SourcePresent);w.Write(a.DestinationPresent);w.Write(a.CapturedUtcTicks);w.Flush();body=m.ToArray();}}using(MemoryStream o=new MemoryStream()){using(BinaryWriter w=new BinaryWriter(o)){w.Write(Magic);w.Write(Version);w.Write(body.Length);w.Write(body);SaddlebagCustodyCodec.Text(w,SaddlebagCustodyHash.Bytes(body));w.Flush();if(o.Length>SaddlebagCustodyCodec.MaxRecord) throw new InvalidDataException("Binding receipt too large.");return o.ToArray();}}}
        /// <summary>
        /// The size is checked before parsing, the body length is bounded by Exact, and the stored
        /// hash must equal a fresh hash of the body with no bytes left over.
        /// </summary>
        internal static SaddlebagCustodyBinding Decode(byte[] bytes){ if(bytes==null || bytes.Length>SaddlebagCustodyCodec.MaxRecord) throw new InvalidDataException("Invalid binding size."); byte[] body;using(MemoryStream m=new MemoryStream(bytes,false)){using(BinaryReader r=new BinaryReader(m)){if(r.ReadInt32()!=Magic || r.ReadInt32()!=Version) throw new InvalidDataException("Unsupported binding format.");body=SaddlebagCustodyCodec.Exact(r,r.ReadInt32(),SaddlebagCustodyCodec.MaxRecord);if(SaddlebagCustodyCodec.Text(r)!=SaddlebagCustodyHash.Bytes(body) || m.Position!=m.Length) throw new InvalidDataException("Binding checksum/trailing data mismatch.");}}
        // The destination and binding constructors run again here, so a body that passes the
        // checksum but breaks a binding rule throws ArgumentException rather than
        // InvalidDataException; trailing bytes are checked only after construction succeeds.
        using(MemoryStream m=new MemoryStream(body,false)){using(BinaryReader r=new BinaryReader(m)){SaddlebagCustodyRecord parent=SaddlebagCustodyCodec.Decode(SaddlebagCustodyCodec.Exact(r,r.ReadInt32(),SaddlebagCustodyCodec.MaxRecord));string prepared=SaddlebagCustodyCodec.Text(r),original=SaddlebagCustodyCodec.Text(r);SaddlebagCustodyEntity d=new SaddlebagCustodyEntity(r.ReadInt64(),r.ReadUInt32(),r.ReadInt32());long owner=r.ReadInt64();ushort drev=r.ReadUInt16();SaddlebagCustodyDestination dest=new SaddlebagCustodyDestination(d,owner,drev,SaddlebagCustodyCodec.Blob(r),SaddlebagCustodyCodec.Blob(r));SaddlebagCustodyAuthority a=new SaddlebagCustodyAuthority(r.ReadInt64(),r.ReadInt64(),r.ReadInt64(),r.ReadUInt16(),r.ReadInt64(),r.ReadUInt16(),r.ReadBoolean(),r.ReadBoolean(),r.ReadInt64());SaddlebagCustodyBinding b=new SaddlebagCustodyBinding(parent,prepared,original,dest,a);if(m.Position!=m.Length) throw new InvalidDataException("Trailing binding body data.");return b;}}}
    }
}

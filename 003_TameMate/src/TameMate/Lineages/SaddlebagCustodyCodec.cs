/*
 * Converts custody records to a versioned byte format and back, and derives change identifiers
 * from the same field writers. Encode writes the intent, revision, state, hashes, creation time,
 * authority and evidence into a body, then wraps that body with magic, version, length and a hash
 * of the body. Decode reverses this and rejects oversized input, a wrong header, a checksum
 * mismatch or leftover bytes. Text, Blob and Exact are shared with the binding codec, so their
 * limits bind both formats.
 */
using System;
using System.IO;
using System.Text;

namespace TameMate.Lineages
{
    internal static class SaddlebagCustodyCodec
    {
        private const int Magic=0x53424331; // SBC1
        private const int Version=1;
        /// <summary>
        /// MaxRecord (1 MiB) caps a whole encoded envelope and MaxBlob (256 KiB) caps each single
        /// payload or snapshot.
        /// </summary>
        internal const int MaxRecord=1048576;
        internal const int MaxBlob=262144;
        internal static byte[] Encode(SaddlebagCustodyRecord record)
        {
            // The field order here is the format: Decode reads the same fields in the same
            // sequence, so a change on one side must be mirrored on the other.
            byte[] body; using(MemoryStream ms=new MemoryStream()){using(BinaryWriter w=new BinaryWriter(ms)){var i=record.Intent;w.Write(i.WorldUid);Entity(w,i.Source);Entity(w,i.Destination);Text(w,i.DeathAttempt);w.Write(i.Generation);Blob(w,i.SourcePayload);Blob(w,i.DestinationBefore);Blob(w,i.DestinationExpected);w.Write(record.Revision);w.Write((int)record.State);Text(w,record.PreviousHash);Text(w,record.ChangeId);w.Write(record.CreatedUtcTicks);var a=record.Authority;w.Write(a.ServerPeer);w.Write(a.SenderPeer);w.Write(a.SourceOwner);w.Write(a.SourceRevision);w.Write(a.DestinationOwner);w.Write(a.DestinationRevision);w.Write(a.SourcePresent);w.Write(a.DestinationPresent);w.Write(a.CapturedUtcTicks);Proof(w,record.Evidence);w.Flush();body=ms.ToArray();}}
            // The size check runs after assembly, so a record that encodes successfully is never
            // too large for Decode's length check.
            using(MemoryStream ms=new MemoryStream()){using(BinaryWriter w=new BinaryWriter(ms)){w.Write(Magic);w.Write(Version);w.Write(body.Length);w.Write(body);Text(w,SaddlebagCustodyHash.Bytes(body));w.Flush();if(ms.Length>MaxRecord) throw new InvalidDataException("Record too large.");return ms.ToArray();}}
        }
        internal static SaddlebagCustodyRecord Decode(byte[] bytes)
        {
            if(bytes==null || bytes.Length>MaxRecord) throw new InvalidDataException("Invalid record length.");
            // The declared body length must be non-negative, at most MaxRecord and no longer than
            // the bytes that remain.
            byte[] body; using(MemoryStream ms=new MemoryStream(bytes,false)){using(BinaryReader r=new BinaryReader(ms)){if(r.ReadInt32()!=Magic || r.ReadInt32()!=Version) throw new InvalidDataException("Unsupported custody format.");int n=r.ReadInt32();body=Exact(r,n,MaxRecord);if(Text(r)!=SaddlebagCustodyHash.Bytes(body) || ms.Position!=ms.Length) throw new InvalidDataException("Custody integrity mismatch.");}}
            // Null is passed for the final constructor argument, so a decoded record carries
            // nothing in that slot.
            using(MemoryStream ms=new MemoryStream(body,false)){using(BinaryReader r=new BinaryReader(ms)){long world=r.ReadInt64();SaddlebagCustodyEntity s=Entity(r),d=Entity(r);string deathAttempt=Text(r);long generation=r.ReadInt64();byte[] sp=Blob(r),b=Blob(r),e=Blob(r);var intent=new SaddlebagCustodyIntent(world,s,d,deathAttempt,generation,sp,b,e);int rev=r.ReadInt32();var st=(SaddlebagCustodyState)r.ReadInt32();string prev=Text(r),proof=Text(r);long created=r.ReadInt64();var a=new SaddlebagCustodyAuthority(r.ReadInt64(),r.ReadInt64(),r.ReadInt64(),r.ReadUInt16(),r.ReadInt64(),r.ReadUInt16(),r.ReadBoolean(),r.ReadBoolean(),r.ReadInt64());var prf=Proof(r);var rec=new SaddlebagCustodyRecord(intent,rev,st,prev,proof,created,a,prf,null);if(ms.Position!=ms.Length) throw new InvalidDataException("Trailing custody data.");return rec;}}
        }
        internal static string ChangeId(string operation,int expectedRevision,SaddlebagCustodyState state,SaddlebagCustodyEvidence proof)
        {
            // The identifier is a hash of operation, expected revision, state and evidence, so
            // identical inputs always yield the same id.
            using(MemoryStream ms=new MemoryStream()){using(BinaryWriter w=new BinaryWriter(ms)){Text(w,operation);w.Write(expectedRevision);w.Write((int)state);Proof(w,proof);w.Flush();return SaddlebagCustodyHash.Bytes(ms.ToArray());}}
        }
        private static void Proof(BinaryWriter w,SaddlebagCustodyEvidence e){w.Write(e.ApplicationObserved);w.Write(e.WorldPersistenceObserved);w.Write(e.ReconciliationObserved);Text(w,e.DestinationHash);Text(w,e.WorldSaveIdentity);Text(w,e.Description);}
        private static SaddlebagCustodyEvidence Proof(BinaryReader r){return new SaddlebagCustodyEvidence(r.ReadBoolean(),r.ReadBoolean(),r.ReadBoolean(),Text(r),Text(r),Text(r));}
        /// <summary>
        /// A leading presence flag lets a null entity be stored as a single false byte.
        /// </summary>
        private static void Entity(BinaryWriter w,SaddlebagCustodyEntity e){w.Write(e!=null);if(e!=null){w.Write(e.UserId);w.Write(e.ObjectId);w.Write(e.Prefab);}}
        private static SaddlebagCustodyEntity Entity(BinaryReader r){return r.ReadBoolean()?new SaddlebagCustodyEntity(r.ReadInt64(),r.ReadUInt32(),r.ReadInt32()):null;}
        /// <summary>
        /// Length is counted in UTF-8 bytes, not characters; for example, "é" writes a length of 2.
        /// </summary>
        internal static void Text(BinaryWriter w,string text){SaddlebagCustodyHash.CheckText(text);byte[] b=Utf8.GetBytes(text);w.Write(b.Length);w.Write(b);}
        /// <summary>
        /// The read side caps any text field at 1024 bytes.
        /// </summary>
        internal static string Text(BinaryReader r){return Utf8.GetString(Exact(r,r.ReadInt32(),1024));}
        /// <summary>
        /// A length of -1 marks null, so an empty array (length 0) stays distinct from null after a
        /// round trip.
        /// </summary>
        internal static void Blob(BinaryWriter w,byte[] bytes){w.Write(bytes==null?-1:bytes.Length);if(bytes!=null) w.Write(bytes);}
        internal static byte[] Blob(BinaryReader r){int n=r.ReadInt32();return n==-1?null:Exact(r,n,MaxBlob);}
        /// <summary>
        /// The count is checked against zero, the maximum and the bytes that remain before any
        /// read, so a count of 10 with 4 bytes left throws InvalidDataException instead of
        /// returning a short array.
        /// </summary>
        internal static byte[] Exact(BinaryReader r,int count,int maximum){if(count<0||count>maximum||count>r.BaseStream.Length-r.BaseStream.Position) throw new InvalidDataException("Invalid bounded field length.");byte[] b=r.ReadBytes(count);if(b.Length!=count) throw new EndOfStreamException();return b;}
        /// <summary>
        /// No byte-order mark is written, and invalid UTF-8 throws instead of being replaced, so
        /// corrupted text fails the decode.
        /// </summary>
        private static readonly UTF8Encoding Utf8=new UTF8Encoding(false,true);
    }
}

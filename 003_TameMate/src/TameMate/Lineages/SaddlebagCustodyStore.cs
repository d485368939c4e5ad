/*
 * Keeps a per-world, append-only journal of custody records on disk. Each operation has one
 * directory of numbered revision files chained by hash, plus an optional destination binding file
 * spliced into that chain. Work runs through Schedule, which bounds the queue, keeps it off the
 * Unity thread and serialises it under one lock. Initialize must succeed before Prepare, Advance,
 * BindDestination or Recovery can be used; it takes an exclusive lock file, replays and checks
 * every chain into the latest map, and records anything unreadable as an issue. Any issue sets
 * blocked, after which the mutating calls refuse while Recovery still reports records and issues.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
namespace TameMate.Lineages {
	internal sealed class SaddlebagCustodyStore {
		/// <summary>
		/// Held for the whole of each scheduled work item, so only one runs at a time against the
		/// shared fields below.
		/// </summary>
		private readonly object serial=new object();
		/// <summary>
		/// Newest record per operation slot, filled by LoadChain and replaced by Append or
		/// BindDestination only after the file on disk has been read back.
		/// </summary>
		private readonly Dictionary<string,SaddlebagCustodyRecord>latest=new Dictionary<string, SaddlebagCustodyRecord>(StringComparer.Ordinal);
		private readonly List<string>issues=new List<string>();
		/// <summary>
		/// root is fixed by the first constructor, or set from the path session during
		/// initialization by the second.
		/// </summary>
		private string root; private readonly SaddlebagCustodyPathRequest pathRequest; private SaddlebagCustodyPathSession pathSession;
		private bool compactNames; private bool readOnly;
		/// <summary>
		/// lease is the open handle on coordinator.lock, held with FileShare.None so another open
		/// of the same lock file fails while this store holds it.
		/// </summary>
		private readonly long world; private readonly int unityThread; private FileStream lease;
		/// <summary>
		/// totalBytes sums the sizes of loaded and written files against the 64 MiB world limit;
		/// queued counts work items accepted but not yet finished.
		/// </summary>
		private bool initialized, initializationAttempted, blocked, closed; private long totalBytes; private int queued;
		internal SaddlebagCustodyStore(string rootDirectory,long worldUid,int mainThread){root=Path.GetFullPath(rootDirectory);world=worldUid;unityThread=mainThread;}
		internal SaddlebagCustodyStore(SaddlebagCustodyPathRequest request,long worldUid,int mainThread){if(request==null)throw new ArgumentNullException("request");pathRequest=request;world=worldUid;unityThread=mainThread;}
		internal Task<T> Schedule<T>(Func<T> work){return Schedule(work,CancellationToken.None);}
		/// <summary>
		/// Cancellation is checked here and again under the lock just before work runs; work
		/// already running is not interrupted.
		/// </summary>
		internal Task<T> Schedule<T>(Func<T> work,CancellationToken cancellation){if(work==null)throw new ArgumentNullException("work");var c=new TaskCompletionSource<T>(); if(cancellation.IsCancellationRequested){c.SetCanceled();return c.Task;}
			// At most 8 items may be pending or running; the ninth caller gets an exception
			// straight away rather than waiting.
			if(Interlocked.Increment(ref queued)>8){Interlocked.Decrement(ref queued);throw new InvalidOperationException("Custody queue is full; no work accepted.");}
			// The delegate runs on the default thread pool; the closed check under the lock makes
			// any item that reaches the lock after Close fail with ObjectDisposedException.
			try{Task.Factory.StartNew(delegate{T result=default(T);Exception error=null;bool canceled=false;try{if(Thread.CurrentThread.ManagedThreadId==unityThread)throw new InvalidOperationException("Filesystem work on Unity thread denied.");lock(serial){if(closed)throw new ObjectDisposedException("SaddlebagCustodyStore");if(cancellation.IsCancellationRequested)canceled=true;else result=work();}}catch(Exception ex){error=ex;}finally{Interlocked.Decrement(ref queued);}
					// If StartNew itself throws, the delegate's finally never runs, so the counter
					// is released here instead.
					if(error!=null)c.SetException(error);else if(canceled)c.SetCanceled();else c.SetResult(result);},CancellationToken.None,TaskCreationOptions.None,TaskScheduler.Default);return c.Task;}catch{Interlocked.Decrement(ref queued);throw;}}
		/// <summary>
		/// Only one attempt is allowed per instance: after a failure the lease and path session are
		/// released, and later calls throw rather than retry over half-loaded state.
		/// </summary>
		internal SaddlebagCustodyRecovery Initialize(){RequireWorker();if(initialized)return Recovery();if(initializationAttempted)throw new InvalidOperationException("Initialization failed; use a new coordinator for recovery.");initializationAttempted=true;try{return InitializeCore();}catch{if(lease!=null){lease.Dispose();lease=null;}if(pathSession!=null){pathSession.Dispose();pathSession=null;}throw;}}
		/// <summary>
		/// With a path request, the world directory, name layout and read-only flag all come from
		/// the opened session rather than the constructor.
		/// </summary>
		private SaddlebagCustodyRecovery InitializeCore(){if(pathRequest!=null){pathSession=SaddlebagCustodyPathSession.Open(pathRequest,world,unityThread);root=pathSession.WorldDirectory;compactNames=pathSession.Layout==SaddlebagCustodyDirectoryLayout.CompactBase32;readOnly=pathSession.ReadOnly;}
			SaddlebagCustodyPaths.WorldBudget(root,compactNames?SaddlebagCustodyDirectoryLayout.CompactBase32:SaddlebagCustodyDirectoryLayout.LegacyHex,readOnly);
			// Every existing ancestor of root is checked as well, so a link higher up the path
			// cannot redirect the store.
			DirectoryInfo a=new DirectoryInfo(root);while(a!=null){if(a.Exists)NoLink(a.FullName);a=a.Parent;}
				// The lock file is taken before anything is enumerated. Read-only mode opens it
				// only if it already exists and raises an issue at once, which blocks all writes.
				if(!readOnly)Directory.CreateDirectory(root);NoLink(root);string lockFile=Path.Combine(root,"coordinator.lock");if(File.Exists(lockFile))NoLink(lockFile);SaddlebagCustodyPaths.FilePath(lockFile);lease=new FileStream(lockFile,readOnly?FileMode.Open:FileMode.OpenOrCreate,readOnly?FileAccess.Read:FileAccess.ReadWrite,FileShare.None);if(pathSession!=null)pathSession.ConfirmBinding();if(readOnly)Issue("Explicit read-only recovery: receipts retained; no journal writes or deliveries allowed.");
			// Scanning stops without a further issue once more than 64 MiB has been read, and with
			// an issue after 1024 entries.
			try{int n=0;foreach(string path in Directory.EnumerateFileSystemEntries(root)){if(totalBytes>64L*1048576L)break; if(Path.GetFileName(path)=="coordinator.lock")continue; if(++n>1024){Issue("Operation/entry limit exceeded.");break;}
					// A bad entry is reported and left out of latest instead of failing the whole
					// load, but the issue still blocks the store.
					try{NoLink(path);string name=Path.GetFileName(path);if(Directory.Exists(path)&&(compactNames?SaddlebagCustodyPaths.IsOperationName(name):SaddlebagCustodyHash.IsHash(name)))LoadChain(path,name);else throw new InvalidDataException("Unknown root entry.");}catch(Exception ex){Issue(Path.GetFileName(path)+": "+ex.GetType().Name+" (retained)");}}
				// Generation checks need every chain loaded first, which is why they run after the
				// scan.
				ValidateGenerations();initialized=true;return Recovery();}catch{lease.Dispose();lease=null;throw;}}
		/// <summary>
		/// destination.sbcb is decoded as the binding; every other entry must be a revision file,
		/// at most 64 per operation.
		/// </summary>
		private void LoadChain(string directory,string slot){var names=new List<string>();SaddlebagCustodyBinding binding=null;foreach(string file in Directory.EnumerateFileSystemEntries(directory)){NoLink(file);if(Path.GetFileName(file)=="destination.sbcb"){var bytes=ReadBounded(file);totalBytes+=bytes.Length;if(totalBytes>64L*1048576L)throw new InvalidDataException("World custody byte limit exceeded.");binding=SaddlebagCustodyBindingCodec.Decode(bytes);}else{if(names.Count>=64)throw new InvalidDataException("Revision/entry limit exceeded.");NoLink(file);names.Add(file);}}
			// Zero-padded names make ordinal order equal numeric order, so revision i+1 must sit
			// at position i, and a leftover incomplete-*.tmp file fails this check and rejects the
			// operation. Revision 1 must have an empty previous hash, and each later one the hash
			// of the prior file's bytes.
			names.Sort(StringComparer.Ordinal);if(names.Count==0)throw new InvalidDataException("Incomplete empty operation directory.");SaddlebagCustodyRecord previous=null,first=null;string previousHash="";string bindingParent="";bool bound=false;for(int i=0;i<names.Count;i++){if(Path.GetFileName(names[i])!=RevisionName(i+1))throw new InvalidDataException("Missing revision or incomplete/unknown file.");var bytes=ReadBounded(names[i]);totalBytes+=bytes.Length;if(totalBytes>64L*1048576L)throw new InvalidDataException("World custody byte limit exceeded.");var record=SaddlebagCustodyCodec.Decode(bytes);if(record.Intent.WorldUid!=world||OperationName(record.Intent.Slot)!=slot||record.Revision!=i+1||record.PreviousHash!=previousHash)throw new InvalidDataException("Identity/revision/hash-chain mismatch.");
				// Revision 1 carries the PREPARE identity hash built by Prepare; later ones must
				// carry the ChangeId that Advance computes from the prior revision number, new
				// state and evidence.
				string expectedChange=previous==null?SaddlebagCustodyHash.Text("PREPARE|"+record.Intent.OperationId+"|"+record.Intent.PayloadHash):SaddlebagCustodyCodec.ChangeId(record.Intent.OperationId,previous.Revision,record.State,record.Evidence);
				// The binding applies only to transitions after its anchor revision. At the
				// anchor, its bytes and revision 1's bytes are checked against the binding, and
				// the next revision must link to the binding's hash instead of the anchor's, so
				// the binding file is part of the chain. A binding whose anchor revision never
				// appears is rejected.
				if(record.ChangeId!=expectedChange)throw new InvalidDataException("Inconsistent change identity.");if(previous!=null&&(!previous.Intent.Same(record.Intent)||!SaddlebagCustodyPolicy.Allows(previous.State,record.State,record.Intent,record.Evidence,bound?binding:null)))throw new InvalidDataException("Inconsistent history.");if(i==0){first=record;bindingParent=SaddlebagCustodyHash.Bytes(bytes);}if(binding!=null&&record.Revision==binding.Parent.Revision){binding.ValidateAnchor(record,first,SaddlebagCustodyHash.Bytes(bytes),bindingParent);bound=true;}if(bound)record=record.WithBinding(binding);previous=record;previousHash=SaddlebagCustodyHash.Bytes(bytes);if(bound&&record.Revision==binding.Parent.Revision)previousHash=binding.Hash;}if(binding!=null&&!bound)throw new InvalidDataException("Orphan destination binding.");latest.Add(previous.Intent.Slot,previous);}
		/// <summary>
		/// Records of one source, keyed by user and object id, must have generations 1, 2, 3 with
		/// no gaps, distinct death attempts and every earlier generation reconciled; with
		/// generations 1 and 3, the second entry fails because 2 is expected. Failures are reported
		/// as issues, not thrown.
		/// </summary>
		private void ValidateGenerations(){var sources=new Dictionary<string,List<SaddlebagCustodyRecord>>(StringComparer.Ordinal);foreach(var r in latest.Values){string key=r.Intent.Source.UserId.ToString(CultureInfo.InvariantCulture)+":"+r.Intent.Source.ObjectId.ToString(CultureInfo.InvariantCulture);List<SaddlebagCustodyRecord> list;if(!sources.TryGetValue(key,out list)){list=new List<SaddlebagCustodyRecord>();sources.Add(key,list);}list.Add(r);}foreach(var values in sources.Values){values.Sort((a,b)=>a.Intent.Generation.CompareTo(b.Intent.Generation));var attempts=new HashSet<string>(StringComparer.Ordinal);for(int i=0;i<values.Count;i++){if(values[i].Intent.Generation!=i+1L||!attempts.Add(values[i].Intent.DeathAttempt)||(i>0&&values[i-1].State!=SaddlebagCustodyState.RECONCILED))Issue(values[i].Intent.OperationId+": conflicting/incomplete source generation history; retained.");}}}
		/// <summary>
		/// Works on a blocked store, reporting the stored issues plus one line per unreconciled
		/// record, with a snapshot array of the latest records.
		/// </summary>
		internal SaddlebagCustodyRecovery Recovery(){if(!initialized)throw new InvalidOperationException("Initialize custody first.");var list=new List<string>(issues);foreach(var r in latest.Values)if(r.State!=SaddlebagCustodyState.RECONCILED)list.Add(r.Intent.OperationId+": "+r.State+"; no automatic delivery; reconciliation required.");var all=new SaddlebagCustodyRecord[latest.Count];latest.Values.CopyTo(all,0);return new SaddlebagCustodyRecovery(all,list.ToArray(),blocked,root,compactNames?SaddlebagCustodyDirectoryLayout.CompactBase32:SaddlebagCustodyDirectoryLayout.LegacyHex,readOnly);}
		/// <summary>
		/// Repeating the same intent for an existing slot returns the stored record after
		/// rechecking it on disk, so a retried Prepare is harmless; a different intent for that
		/// slot is refused. For a new operation, every earlier operation on the same source must be
		/// reconciled and use a different death attempt.
		/// </summary>
		internal SaddlebagCustodyRecord Prepare(SaddlebagCustodyIntent intent,SaddlebagCustodyAuthority authority){Ready(authority);if(intent.WorldUid!=world)throw new InvalidOperationException("Wrong world.");if(!authority.SourcePresent||authority.SenderPeer!=authority.SourceOwner)throw new InvalidOperationException("Preparation requires an authenticated current source owner.");SaddlebagCustodyRecord existing;if(latest.TryGetValue(intent.Slot,out existing)){if(!existing.Intent.Same(intent))throw new InvalidOperationException("Conflicting operation identity/payload; manual review required.");VerifyCurrent(existing);return existing;}if(latest.Count>=1024)throw new InvalidOperationException("Operation limit reached; receipts retained.");long maximum=0;foreach(var r in latest.Values)if(r.Intent.Source.UserId==intent.Source.UserId&&r.Intent.Source.ObjectId==intent.Source.ObjectId){if(r.State!=SaddlebagCustodyState.RECONCILED||r.Intent.DeathAttempt==intent.DeathAttempt)throw new InvalidOperationException("Unresolved custody or reused death attempt; manual review required.");maximum=Math.Max(maximum,r.Intent.Generation);}
			// The first operation on a source must be generation 1; if generations 1 and 2 exist,
			// only 3 is accepted. The MaxValue test stops maximum+1 from overflowing.
			if(maximum==long.MaxValue||intent.Generation!=maximum+1)throw new InvalidOperationException("Obsolete/skipped custody generation.");
			// Revision 1 has an empty previous hash and carries no evidence or binding.
			string change=SaddlebagCustodyHash.Text("PREPARE|"+intent.OperationId+"|"+intent.PayloadHash);SaddlebagCustodyRecord created=new SaddlebagCustodyRecord(intent,1,SaddlebagCustodyState.PREPARED,"",change,DateTime.UtcNow.Ticks,authority,SaddlebagCustodyEvidence.None,null);Append(created);return created;}
		/// <summary>
		/// If disk is already past expected, the call is treated as a replay: it succeeds only when
		/// the very next stored revision has this same change id, and then returns the newest
		/// record.
		/// </summary>
		internal SaddlebagCustodyRecord Advance(SaddlebagCustodyRecord expected,SaddlebagCustodyState next,SaddlebagCustodyAuthority authority,SaddlebagCustodyEvidence proof){Ready(authority);if(authority.SenderPeer!=authority.ServerPeer)throw new InvalidOperationException("Only the server coordinator can advance custody.");SaddlebagCustodyRecord current;if(expected==null||!latest.TryGetValue(expected.Intent.Slot,out current)||!current.Intent.Same(expected.Intent))throw new InvalidOperationException("Unknown or conflicting operation.");VerifyCurrent(current);string change=SaddlebagCustodyCodec.ChangeId(expected.Intent.OperationId,expected.Revision,next,proof);if(current.Revision>expected.Revision){string path=Path.Combine(OperationDirectory(expected.Intent.Slot),RevisionName(expected.Revision+1));SaddlebagCustodyRecord replay=SaddlebagCustodyCodec.Decode(ReadBounded(path));if(replay.Revision==expected.Revision+1&&replay.ChangeId==change&&replay.Intent.Same(expected.Intent))return current;throw new InvalidOperationException("Stale/conflicting operation revision.");}
			// Otherwise expected must be exactly the current record, the chain must hold fewer
			// than 64 revisions to match LoadChain's file limit, and the policy must allow the
			// transition.
			if(current.Revision!=expected.Revision||current.ChangeId!=expected.ChangeId||current.BindingHash!=expected.BindingHash||current.Revision>=64||!SaddlebagCustodyPolicy.Allows(current.State,next,current.Intent,proof,current.Binding))throw new InvalidOperationException("Transition denied.");
			// The stored bytes of the current revision are compared with its re-encoding. If
			// current is the binding anchor, the new revision links to the binding hash, as
			// LoadChain expects.
			string previousHash=SaddlebagCustodyHash.Bytes(ReadBounded(Path.Combine(OperationDirectory(current.Intent.Slot),RevisionName(current.Revision))));if(previousHash!=SaddlebagCustodyHash.Bytes(SaddlebagCustodyCodec.Encode(current)))throw new InvalidDataException("Stored record changed externally.");if(current.Binding!=null&&current.Revision==current.Binding.Parent.Revision)previousHash=current.Binding.Hash;SaddlebagCustodyRecord record=new SaddlebagCustodyRecord(current.Intent,current.Revision+1,next,previousHash,change,DateTime.UtcNow.Ticks,authority,proof,current.Binding);Append(record);return record;}
		/// <summary>
		/// expected may be an earlier revision for a repeat call, but its stored bytes must still
		/// match its encoding exactly.
		/// </summary>
		internal SaddlebagCustodyRecord BindDestination(SaddlebagCustodyRecord expected,SaddlebagCustodyDestination destination,SaddlebagCustodyAuthority authority){Ready(authority);SaddlebagCustodyRecord current;if(authority.ServerPeer!=authority.SenderPeer||expected==null||destination==null||!latest.TryGetValue(expected.Intent.Slot,out current)||!current.Intent.Same(expected.Intent))throw new InvalidOperationException("Only the server can bind a known operation.");VerifyCurrent(current);string anchorPath=Path.Combine(OperationDirectory(current.Intent.Slot),RevisionName(expected.Revision));if(expected.Revision>current.Revision||SaddlebagCustodyHash.Bytes(ReadBounded(anchorPath))!=SaddlebagCustodyHash.Bytes(SaddlebagCustodyCodec.Encode(expected)))throw new InvalidOperationException("Stale/contradictory binding anchor.");
			// A second call with the same destination and matching owners and revisions returns
			// the bound record; anything else leaves the existing binding untouched and throws.
			if(current.Binding!=null){var existing=current.Binding;if(!existing.Destination.Same(destination)||authority.ServerPeer!=existing.Authority.ServerPeer||!authority.SourcePresent||!authority.DestinationPresent||authority.SourceOwner!=existing.Authority.SourceOwner||authority.SourceRevision!=existing.Authority.SourceRevision||authority.DestinationOwner!=existing.Authority.DestinationOwner||authority.DestinationRevision!=existing.Authority.DestinationRevision)throw new InvalidOperationException("Conflicting destination binding; retained unchanged.");return current;}
			// A first binding can only anchor on the newest revision.
			if(current.Revision!=expected.Revision||current.BindingHash!=expected.BindingHash)throw new InvalidOperationException("Capture current operation before first binding.");
			// Written the same way as Append: temp file with write-through, readback, move into
			// place, reread. File.Move fails if destination.sbcb already exists, and VerifyCurrent
			// has just confirmed it did not. Any failure blocks the store.
			var intentBytes=ReadBounded(Path.Combine(OperationDirectory(current.Intent.Slot),RevisionName(1)));var intentRecord=SaddlebagCustodyCodec.Decode(intentBytes);string parentHash=SaddlebagCustodyHash.Bytes(SaddlebagCustodyCodec.Encode(current));var binding=new SaddlebagCustodyBinding(current,SaddlebagCustodyHash.Bytes(intentBytes),parentHash,destination,authority);binding.ValidateAnchor(current,intentRecord,parentHash,SaddlebagCustodyHash.Bytes(intentBytes));byte[] bytes=SaddlebagCustodyBindingCodec.Encode(binding);if(totalBytes+bytes.Length>64L*1048576L)throw new InvalidOperationException("World custody byte limit reached.");string directory=OperationDirectory(current.Intent.Slot),temp=Path.Combine(directory,"incomplete-"+Guid.NewGuid().ToString("N")+".tmp");try{NoLink(directory);SaddlebagCustodyPaths.FilePath(Path.Combine(directory,"destination.sbcb"));SaddlebagCustodyPaths.FilePath(temp);if(pathSession!=null)pathSession.CheckSpace(2L*bytes.Length+4096L);using(var f=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){f.Write(bytes,0,bytes.Length);f.Flush(true);}if(SaddlebagCustodyHash.Bytes(ReadBounded(temp))!=binding.Hash)throw new IOException("Binding readback failed.");File.Move(temp,Path.Combine(directory,"destination.sbcb"));byte[] final=ReadBounded(Path.Combine(directory,"destination.sbcb"));SaddlebagCustodyBindingCodec.Decode(final);if(SaddlebagCustodyHash.Bytes(final)!=binding.Hash)throw new IOException("Binding final readback failed.");current=current.WithBinding(binding);latest[current.Intent.Slot]=current;totalBytes+=bytes.Length;return current;}catch{Issue("Interrupted/unverified destination binding; retain files for review.");throw;}}
		/// <summary>
		/// Every mutating call passes here first; read-only and blocked stores refuse, and a stale
		/// authority must be captured again.
		/// </summary>
		private void Ready(SaddlebagCustodyAuthority authority){RequireWorker();if(!initialized||lease==null||blocked||readOnly)throw new InvalidOperationException("Custody unavailable or retained for manual review.");if(authority==null||!authority.Fresh)throw new InvalidOperationException("Expired server authority observation; capture again on Unity thread.");}
		/// <summary>
		/// Confirms that the revision file and binding file on disk still match the in-memory
		/// record, and that no binding file has appeared for an unbound operation; a mismatch
		/// blocks the store.
		/// </summary>
		private void VerifyCurrent(SaddlebagCustodyRecord record){try{byte[] bytes=ReadBounded(Path.Combine(OperationDirectory(record.Intent.Slot),RevisionName(record.Revision)));SaddlebagCustodyCodec.Decode(bytes);if(SaddlebagCustodyHash.Bytes(bytes)!=SaddlebagCustodyHash.Bytes(SaddlebagCustodyCodec.Encode(record)))throw new InvalidDataException("Stored receipt changed externally.");string bindingPath=Path.Combine(OperationDirectory(record.Intent.Slot),"destination.sbcb");if(record.Binding==null){if(File.Exists(bindingPath)||Directory.Exists(bindingPath))throw new InvalidDataException("Unobserved binding appeared externally.");}else{byte[] bytes2=ReadBounded(bindingPath);SaddlebagCustodyBindingCodec.Decode(bytes2);if(SaddlebagCustodyHash.Bytes(bytes2)!=record.Binding.Hash)throw new InvalidDataException("Binding removed/modified externally.");}}catch{Issue("Custody receipt unavailable/modified; retain for review.");throw;}}
		/// <summary>
		/// The space check allows for both the temp file and the final file plus 4096 bytes. The
		/// record reaches latest only after the renamed file decodes and hashes the same, so a
		/// failed write leaves memory at the previous revision, and a leftover temp file makes the
		/// next load reject this operation.
		/// </summary>
		private void Append(SaddlebagCustodyRecord record){byte[] bytes=SaddlebagCustodyCodec.Encode(record);if(totalBytes+bytes.Length>64L*1048576L)throw new InvalidOperationException("World custody byte limit reached.");string directory=OperationDirectory(record.Intent.Slot),temp=Path.Combine(directory,"incomplete-"+Guid.NewGuid().ToString("N")+".tmp");try{SaddlebagCustodyPaths.FilePath(temp);SaddlebagCustodyPaths.FilePath(Path.Combine(directory,RevisionName(record.Revision)));if(pathSession!=null)pathSession.CheckSpace(2L*bytes.Length+4096L);Directory.CreateDirectory(directory);NoLink(directory);using(var f=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){f.Write(bytes,0,bytes.Length);f.Flush(true);}if(SaddlebagCustodyHash.Bytes(ReadBounded(temp))!=SaddlebagCustodyHash.Bytes(bytes))throw new IOException("Custody write readback failed.");File.Move(temp,Path.Combine(directory,RevisionName(record.Revision)));byte[] final=ReadBounded(Path.Combine(directory,RevisionName(record.Revision)));SaddlebagCustodyCodec.Decode(final);if(SaddlebagCustodyHash.Bytes(final)!=SaddlebagCustodyHash.Bytes(bytes))throw new IOException("Custody final readback failed.");latest[record.Intent.Slot]=record;totalBytes+=bytes.Length;}catch{Issue("Interrupted/unverified append; retain all files and reopen for review.");throw;}}
		/// <summary>
		/// Every issue blocks the store; the message list is capped at 1025 entries, but blocking
		/// still happens past the cap.
		/// </summary>
		private void Issue(string message){blocked=true;if(issues.Count<1025)issues.Add(message);}
		/// <summary>
		/// The legacy layout uses the slot itself as the directory name.
		/// </summary>
		private string OperationName(string slot){return compactNames?SaddlebagCustodyPaths.OperationName(slot):slot;}
		private string OperationDirectory(string slot){return Path.Combine(root,OperationName(slot));}
		/// <summary>
		/// Revision 3 gives 00000003.sbcu.
		/// </summary>
		private static string RevisionName(int revision){return revision.ToString("D8",CultureInfo.InvariantCulture)+".sbcu";}
		/// <summary>
		/// Rejects anything carrying the reparse-point attribute, such as a symbolic link.
		/// </summary>
		private static void NoLink(string path){if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Reparse point denied in custody store.");}
		/// <summary>
		/// Files must be between 1 byte and 1 MiB. The loop keeps reading because one Read may
		/// return fewer bytes than asked, and an early end of stream throws.
		/// </summary>
		private static byte[] ReadBounded(string path){SaddlebagCustodyPaths.FilePath(path);NoLink(path);using(var s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){if(s.Length<=0||s.Length>1048576)throw new InvalidDataException("Invalid custody file size.");var b=new byte[(int)s.Length];int off=0;while(off<b.Length){int n=s.Read(b,off,b.Length-off);if(n<=0)throw new EndOfStreamException();off+=n;}return b;}}
		private void RequireWorker(){if(Thread.CurrentThread.ManagedThreadId==unityThread)throw new InvalidOperationException("Filesystem work on Unity thread denied.");}
		/// <summary>
		/// Sets closed so that work still queued in Schedule fails once it reaches the lock;
		/// returns true in every case.
		/// </summary>
		internal bool Close(){RequireWorker();if(lease!=null){lease.Dispose();lease=null;}if(pathSession!=null){pathSession.Dispose();pathSession=null;}closed=true;return true;}
	}
}

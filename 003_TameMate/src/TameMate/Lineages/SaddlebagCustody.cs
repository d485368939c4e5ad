/*
 * Guards a server-side custody ledger for moving a creature's saddlebag inventory from a source
 * entity to a destination entity. The coordinator checks the thread, Unity context, host session
 * and world, then compares live ZDO owners, owner revisions and SHA-256 hashes of serialized
 * inventory bytes against the caller's expectations. Only after that does it capture an authority
 * snapshot and hand the work to the store through Schedule. Intents, authority snapshots, evidence
 * and records are immutable types whose constructors reject incomplete or inconsistent input.
 * SaddlebagCustodyPolicy decides which state transitions a record may take, and the path types
 * describe where the store is rooted.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// Each instance is tied to the thread, ZNet instance and world UID it was created on. Every
    /// call except CloseAsync re-checks all three before touching ZDOs, so a coordinator left over
    /// from an earlier session refuses work instead of writing into another world's store.
    /// </summary>
    internal sealed class SaddlebagCustodyCoordinator
    {
        private readonly int mainThread; private readonly long world; private readonly ZNet network; private readonly SaddlebagCustodyStore store; private readonly ISaddlebagCustodyServerVerifier verifier;
        private SaddlebagCustodyCoordinator(SaddlebagCustodyPathRequest paths, ZNet net, long worldUid, int thread, ISaddlebagCustodyServerVerifier serverVerifier)
        {
            network = net; world = worldUid; mainThread = thread; verifier = serverVerifier;
            store = new SaddlebagCustodyStore(paths, world, mainThread);
        }
        /// <summary>
        /// Must run on the Unity main thread of a host with a nonzero world UID. The legacy root is
        /// &lt;BepInEx config&gt;/TameMate/saddlebags-custody/v1/world_&lt;uid&gt;, for example
        /// world_123456 for UID 123456. The calling thread's id becomes the owning thread for all
        /// later checks.
        /// </summary>
        internal static SaddlebagCustodyCoordinator CreateForCurrentServer(ISaddlebagCustodyServerVerifier verifier = null, SaddlebagCustodyPathOptions pathOptions = null, ISaddlebagCustodyPathEnvironment pathEnvironment = null)
        {
            RequireUnityContext();
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || net.GetWorldUID() == 0L) throw new InvalidOperationException("Custody coordinator requires the current host/server world.");
            string root = Path.Combine(Path.Combine(Path.Combine(Path.Combine(Paths.ConfigPath, "TameMate"), "saddlebags-custody"), "v1"), "world_" + net.GetWorldUID().ToString(CultureInfo.InvariantCulture));
            return new SaddlebagCustodyCoordinator(new SaddlebagCustodyPathRequest(root, pathOptions, pathEnvironment), net, net.GetWorldUID(), Thread.CurrentThread.ManagedThreadId, verifier);
        }
        /// <summary>
        /// Identifies Unity's context by its full type name. A missing context or any other context
        /// type throws before any Unity API is read.
        /// </summary>
        private static void RequireUnityContext()
        {
            SynchronizationContext context = SynchronizationContext.Current;
            if (context == null || context.GetType().FullName != "UnityEngine.UnitySynchronizationContext") throw new InvalidOperationException("Unity main-thread context required; no Unity API was accessed.");
        }
        /// <summary>
        /// Order matters: the thread id is compared first, then the context, and only then are ZNet
        /// members read. A replaced ZNet.instance, lost server status or a different world UID all
        /// count as a changed session.
        /// </summary>
        private void RequireServer()
        {
            if (Thread.CurrentThread.ManagedThreadId != mainThread) throw new InvalidOperationException("Unity thread required.");
            RequireUnityContext();
            if (ZNet.instance != network || network == null || !network.IsServer() || network.GetWorldUID() != world) throw new InvalidOperationException("Server/world session changed; close the old store.");
        }
        /// <summary>
        /// Neither call reads ZDOs; each only passes the session check and returns the task
        /// produced by store.Schedule.
        /// </summary>
        internal Task<SaddlebagCustodyRecovery> InitializeAsync() { RequireServer(); return store.Schedule(store.Initialize); }
        internal Task<SaddlebagCustodyRecovery> ReadRecoveryAsync() { RequireServer(); return store.Schedule(store.Recovery); }
        /// <summary>
        /// Validates a transfer request against live server state before the store records it. The
        /// sender must be nonzero and be either this server's own session id or a connected peer
        /// whose IsReady is true. The source ZDO must be owned by that same sender and match the
        /// expected owner and revision.
        /// </summary>
        internal Task<SaddlebagCustodyRecord> PrepareFromTransportAsync(SaddlebagCustodyIntent intent, long actualRpcSender, SaddlebagCustodyAuthorityExpectation expected)
        {
            RequireServer();
            if (intent == null || expected == null || intent.WorldUid != world || ZDOMan.instance == null) throw new InvalidOperationException("Invalid world/authority request.");
            long serverPeer = ZDOMan.GetSessionID();
            if (actualRpcSender == 0 || (actualRpcSender != serverPeer && (network.GetPeer(actualRpcSender) == null || !network.GetPeer(actualRpcSender).IsReady()))) throw new InvalidOperationException("Unauthenticated sender.");
            ZDO source=Entity(intent.Source); if(source==null||source.GetOwner()!=actualRpcSender||source.GetOwner()!=expected.SourceOwner||source.OwnerRevision!=expected.SourceRevision)throw new InvalidOperationException("Source owner/revision changed.");
            // Inventory bytes come from the items key, falling back to the tm_saddlebags key when
            // the first is null or empty. The intent constructor rejects an empty source payload,
            // so a source with neither key hashes to "absent" and always fails the comparison.
            // Payloads over 262144 bytes are refused before hashing.
            byte[] observedSource=source.GetByteArray(ZDOVars.s_items,null);if(observedSource==null||observedSource.Length==0)observedSource=source.GetByteArray("tm_saddlebags".GetStableHashCode(),null); if(observedSource!=null&&observedSource.Length>262144)throw new InvalidOperationException("Source payload exceeds custody limits.");if(SaddlebagCustodyHash.Bytes(observedSource)!=SaddlebagCustodyHash.Bytes(intent.SourcePayload))throw new InvalidOperationException("Source payload is not the server-observed serialized inventory.");
            // When the intent has no destination, Entity returns null and the destination check
            // below is skipped. The authority snapshot then records the destination as absent.
            ZDO target=Entity(intent.Destination); byte[] observedTargetBefore=target==null?null:target.GetByteArray(ZDOVars.s_items,null); if(observedTargetBefore!=null&&observedTargetBefore.Length>262144)throw new InvalidOperationException("Destination payload exceeds custody limits.");
            // A target with no items key and an intent whose DestinationBefore is null both hash
            // to "absent". An empty target therefore passes only when the caller also expected it
            // to be empty.
            if(intent.Destination!=null&&(target==null||target.GetOwner()!=expected.DestinationOwner||target.OwnerRevision!=expected.DestinationRevision||SaddlebagCustodyHash.Bytes(observedTargetBefore)!=SaddlebagCustodyHash.Bytes(intent.DestinationBefore)))throw new InvalidOperationException("Destination preimage/authority changed.");
            // Here the actual RPC sender, not the server, is recorded as SenderPeer.
            SaddlebagCustodyAuthority authority=Capture(serverPeer,actualRpcSender,source,target);
            return store.Schedule(()=>store.Prepare(intent,authority));
        }
        /// <summary>
        /// Attaches a destination to an operation that was prepared without one. Both ZDOs must
        /// exist. The source must match both the caller's expectation and the authority stored on
        /// the record, and the target must match both the destination object and the expectation.
        /// </summary>
        internal Task<SaddlebagCustodyRecord> BindDestinationOnServerAsync(SaddlebagCustodyRecord operation, SaddlebagCustodyDestination destination, SaddlebagCustodyAuthorityExpectation expected)
        {
            RequireServer();
            if (operation == null || operation.Intent.WorldUid != world || operation.Intent.Destination != null || destination == null || expected == null || ZDOMan.instance == null) throw new InvalidOperationException("Invalid deferred destination request.");
            ZDO source = Entity(operation.Intent.Source), target = Entity(destination.Entity);
            if (source == null || target == null || source.GetOwner() != expected.SourceOwner || source.OwnerRevision != expected.SourceRevision || source.GetOwner() != operation.Authority.SourceOwner || source.OwnerRevision != operation.Authority.SourceRevision || target.GetOwner() != destination.Owner || target.OwnerRevision != destination.OwnerRevision || target.GetOwner() != expected.DestinationOwner || target.OwnerRevision != expected.DestinationRevision) throw new InvalidOperationException("Destination/source presence, owner or authority revision changed.");
            byte[] sourceBytes = source.GetByteArray(ZDOVars.s_items, null); if (sourceBytes == null || sourceBytes.Length == 0) sourceBytes = source.GetByteArray("tm_saddlebags".GetStableHashCode(), null);
            byte[] targetBytes = target.GetByteArray(ZDOVars.s_items, null);
            // Uses the same 262144-byte cap and fallback read as preparation. Target bytes are
            // compared with destination.Before, so a target whose inventory changed since the
            // caller observed it is refused.
            if ((sourceBytes != null && sourceBytes.Length > 262144) || (targetBytes != null && targetBytes.Length > 262144) || SaddlebagCustodyHash.Bytes(sourceBytes) != SaddlebagCustodyHash.Bytes(operation.Intent.SourcePayload) || SaddlebagCustodyHash.Bytes(targetBytes) != SaddlebagCustodyHash.Bytes(destination.Before)) throw new InvalidOperationException("Server-observed inventory bytes contradict the binding request.");
            // This step is server-initiated, so the server session id fills both the server and
            // sender slots of the snapshot.
            long server = ZDOMan.GetSessionID();SaddlebagCustodyAuthority authority=Capture(server,server,source,target);
            return store.Schedule(()=>store.BindDestination(operation,destination,authority));
        }
        /// <summary>
        /// Moves a record to the next state only after confirming the entities still look the way
        /// the latest authority snapshot saw them.
        /// </summary>
        internal Task<SaddlebagCustodyRecord> AdvanceOnServerAsync(SaddlebagCustodyRecord expected, SaddlebagCustodyState next)
        {
            RequireServer();
            if (expected == null || expected.Intent.WorldUid != world || ZDOMan.instance == null) throw new InvalidOperationException("Invalid operation.");
            ZDO source=Entity(expected.Intent.Source), target=Entity(expected.EffectiveDestination);
            // While the record's revision still equals the revision the binding was attached to,
            // the binding's snapshot is the latest one. Once the record has advanced past that
            // revision, the record's own snapshot is used instead.
            SaddlebagCustodyAuthority expectedAuthority = expected.Binding != null && expected.Revision == expected.Binding.Parent.Revision ? expected.Binding.Authority : expected.Authority;
            // A change in presence counts as a change: (source==null)==SourcePresent is true when
            // a source recorded as present has vanished, or one recorded as absent now exists.
            // Moving to REQUIRES_MANUAL_REVIEW skips all of these checks, so a record can still be
            // parked after ownership has moved.
            if (next != SaddlebagCustodyState.REQUIRES_MANUAL_REVIEW&&((source==null)==expectedAuthority.SourcePresent||(target==null)==expectedAuthority.DestinationPresent||(source!=null&&(source.GetOwner()!=expectedAuthority.SourceOwner||source.OwnerRevision!=expectedAuthority.SourceRevision))||(target!=null&&(target.GetOwner()!=expectedAuthority.DestinationOwner||target.OwnerRevision!=expectedAuthority.DestinationRevision)))) throw new InvalidOperationException("Authority revision changed; retain for review instead of advancing.");
            SaddlebagCustodyEvidence proof=SaddlebagCustodyEvidence.None;string failure="No server application/persistence verifier is installed in A-01.1.";
            // PENDING and REQUIRES_MANUAL_REVIEW proceed with empty evidence. Every other target
            // state needs a verifier that returns true and a non-null proof. With no verifier
            // installed, the default failure text becomes the exception message.
            if (next != SaddlebagCustodyState.PENDING && next != SaddlebagCustodyState.REQUIRES_MANUAL_REVIEW&&(verifier==null||!verifier.TryObserve(expected, next,out proof,out failure)||proof==null))throw new InvalidOperationException(failure??"Server verification denied.");
            // The fresh snapshot captured here, not expectedAuthority, is passed to the store
            // along with the proof.
            long server=ZDOMan.GetSessionID(); SaddlebagCustodyAuthority authority=Capture(server,server,source,target);
            return store.Schedule(()=>store.Advance(expected,next,authority,proof));
        }
        /// <summary>
        /// A null identity yields null, and so does a ZDO that is not found. A ZDO that exists
        /// under the id but has a different prefab throws instead of being treated as missing.
        /// </summary>
        private static ZDO Entity(SaddlebagCustodyEntity identity)
        {
            if (identity == null) return null;
            ZDO entity=ZDOMan.instance.GetZDO(new ZDOID(identity.UserId,identity.ObjectId)); if(entity!=null&&entity.GetPrefab()!=identity.Prefab)throw new InvalidOperationException("Entity prefab identity contradiction."); return entity;
        }
        /// <summary>
        /// An absent entity is recorded as owner 0, revision 0 and present false, which is exactly
        /// what the authority constructor requires of an absent side.
        /// </summary>
        private static SaddlebagCustodyAuthority Capture(long server,long sender,ZDO source,ZDO target){return new SaddlebagCustodyAuthority(server,sender,source==null?0L:source.GetOwner(),source==null?(ushort)0:source.OwnerRevision,target==null?0L:target.GetOwner(),target==null?(ushort)0:target.OwnerRevision,source!=null,target!=null,DateTime.UtcNow.Ticks);}
        /// <summary>
        /// Checks only the owning thread, not the Unity context or ZNet session, so it still runs
        /// after the server or world has changed.
        /// </summary>
        internal Task<bool> CloseAsync()
        {
            if (Thread.CurrentThread.ManagedThreadId != mainThread) throw new InvalidOperationException("Owning thread required.");
            return store.Schedule(store.Close);
        }
    }

    /// <summary>
    /// Identifies a ZDO by user id, object id and prefab hash, all of which must be nonzero. Key
    /// joins them as user:object:prefab, for example 5:17:-42, and Same compares those keys.
    /// </summary>
    internal sealed class SaddlebagCustodyEntity
    {
        internal readonly long UserId; internal readonly uint ObjectId; internal readonly int Prefab;
        internal SaddlebagCustodyEntity(long userId, uint objectId, int prefab) { if (userId == 0 || objectId == 0 || prefab == 0) throw new ArgumentException("Incomplete entity identity."); UserId = userId; ObjectId = objectId; Prefab = prefab; }
        internal string Key => UserId.ToString(CultureInfo.InvariantCulture) + ":" + ObjectId.ToString(CultureInfo.InvariantCulture) + ":" + Prefab.ToString(CultureInfo.InvariantCulture);
        internal bool Same(SaddlebagCustodyEntity other) { return other != null && Key == other.Key; }
    }
    internal sealed class SaddlebagCustodyIntent
    {
        internal readonly long WorldUid; internal readonly SaddlebagCustodyEntity Source, Destination;
        internal readonly string DeathAttempt; internal readonly long Generation;
        private readonly byte[] source,destinationBefore,destinationExpected;
        internal SaddlebagCustodyIntent(long world, SaddlebagCustodyEntity from, SaddlebagCustodyEntity to, string deathAttempt, long generation, byte[] sourcePayload, byte[] targetBefore, byte[] targetExpected)
        {
            // deathAttempt must parse as a 32-hex-digit Guid in N format and must not be
            // Guid.Empty. It is stored re-formatted by Guid.ToString("N"), so uppercase input
            // becomes lowercase and compares equal later.
            Guid guid; if (world == 0 || from == null || generation <= 0 || !Guid.TryParseExact(deathAttempt, "N", out guid) || guid == Guid.Empty) throw new ArgumentException("World, source, death attempt and generation are required.");
            // Only user id and object id are compared, so the same object under a different prefab
            // still counts as the source.
            if (to != null && to.UserId == from.UserId && to.ObjectId == from.ObjectId) throw new ArgumentException("Source equals destination.");
            if (sourcePayload == null || sourcePayload.Length == 0) throw new ArgumentException("Missing source custody payload.");
            if (to == null && (targetBefore != null || targetExpected != null)) throw new ArgumentException("Destination payload without identity.");
            WorldUid = world; Source = from; Destination = to; DeathAttempt = guid.ToString("N"); Generation = generation; source=Copy(sourcePayload); destinationBefore=Copy(targetBefore); destinationExpected=Copy(targetExpected);
        }
        /// <summary>
        /// Arrays are cloned on the way in and on every property read, so callers cannot alter the
        /// stored bytes. Each array is capped at 262144 bytes, and a null array stays null.
        /// </summary>
        private static byte[] Copy(byte[] bytes){if(bytes==null)return null;if(bytes.Length>262144)throw new ArgumentException("Custody payload limit exceeded.");return (byte[])bytes.Clone();}
        internal byte[] SourcePayload=>Copy(source);internal byte[] DestinationBefore=>Copy(destinationBefore);internal byte[] DestinationExpected=>Copy(destinationExpected);
        /// <summary>
        /// Slot hashes the text world|source user|source object|generation, for example "7|5|17|3",
        /// leaving out the death attempt and prefab. OperationId adds the death attempt, so two
        /// attempts on the same slot get different operation ids.
        /// </summary>
        internal string Slot => SaddlebagCustodyHash.Text(WorldUid.ToString(CultureInfo.InvariantCulture) + "|" + Source.UserId.ToString(CultureInfo.InvariantCulture) + "|" + Source.ObjectId.ToString(CultureInfo.InvariantCulture) + "|" + Generation.ToString(CultureInfo.InvariantCulture));
        internal string OperationId => SaddlebagCustodyHash.Text(Slot + "|" + DeathAttempt);
        /// <summary>
        /// Hashes the three component hashes joined with |, where any missing destination array
        /// contributes "absent".
        /// </summary>
        internal string PayloadHash => SaddlebagCustodyHash.Text(SaddlebagCustodyHash.Bytes(source) + "|" + SaddlebagCustodyHash.Bytes(destinationBefore) + "|" + SaddlebagCustodyHash.Bytes(destinationExpected));
        /// <summary>
        /// OperationId and PayloadHash are recomputed on both sides, so equality covers payload
        /// contents as well as identities.
        /// </summary>
        internal bool Same(SaddlebagCustodyIntent other)
        {
            return other != null && WorldUid == other.WorldUid && Generation == other.Generation && DeathAttempt == other.DeathAttempt && OperationId == other.OperationId && Source.Same(other.Source) && ((Destination == null && other.Destination == null) || (Destination != null && Destination.Same(other.Destination))) && PayloadHash == other.PayloadHash;
        }
    }
    /// <summary>
    /// Snapshot of the peers involved and of each side's owner and owner revision at one UTC
    /// instant.
    /// </summary>
    internal sealed class SaddlebagCustodyAuthority
    {
        internal readonly long ServerPeer, SenderPeer, SourceOwner, DestinationOwner; internal readonly ushort SourceRevision, DestinationRevision; internal readonly bool SourcePresent, DestinationPresent; internal readonly long CapturedUtcTicks;
        /// <summary>
        /// Both peer ids must be nonzero and ticks must lie within the DateTime range. An absent
        /// side must carry owner 0 and revision 0.
        /// </summary>
        internal SaddlebagCustodyAuthority(long server,long sender,long sourceOwner,ushort sourceRevision,long targetOwner,ushort targetRevision,bool sourcePresent,bool targetPresent,long ticks){if(server==0||sender==0||ticks<=0||ticks>DateTime.MaxValue.Ticks||(!sourcePresent&&(sourceOwner!=0||sourceRevision!=0))||(!targetPresent&&(targetOwner!=0||targetRevision!=0)))throw new ArgumentException("Invalid authority evidence.");ServerPeer=server;SenderPeer=sender;SourceOwner=sourceOwner;SourceRevision=sourceRevision;DestinationOwner=targetOwner;DestinationRevision=targetRevision;CapturedUtcTicks=ticks;SourcePresent=sourcePresent;DestinationPresent=targetPresent;}
        /// <summary>
        /// True only when the snapshot is between 0 and 10 seconds old inclusive. A capture 3 s ago
        /// is fresh and one 11 s ago is not; a capture time in the future gives a negative age and
        /// is not fresh.
        /// </summary>
        internal bool Fresh{get{long age=DateTime.UtcNow.Ticks-CapturedUtcTicks;return age>=0L&&age<=TimeSpan.FromSeconds(10).Ticks;}}
    }
    /// <summary>
    /// Evidence levels must nest: persistence needs application, and reconciliation needs
    /// persistence. Null strings become empty and each is limited to 1024 UTF-8 bytes. Application
    /// requires a 64-character uppercase hex destination hash, and persistence requires a non-empty
    /// save identity.
    /// </summary>
    internal sealed class SaddlebagCustodyEvidence
    {
        internal readonly bool ApplicationObserved,WorldPersistenceObserved,ReconciliationObserved;internal readonly string DestinationHash,WorldSaveIdentity,Description;
        internal SaddlebagCustodyEvidence(bool applied,bool persisted,bool reconciled,string targetHash,string worldSaveIdentity,string description){ApplicationObserved=applied;WorldPersistenceObserved=persisted;ReconciliationObserved=reconciled;DestinationHash=targetHash??"";WorldSaveIdentity=worldSaveIdentity??"";Description=description??"";if((persisted&&!applied)||(reconciled&&!persisted))throw new ArgumentException("Inconsistent custody evidence.");SaddlebagCustodyHash.CheckText(DestinationHash);SaddlebagCustodyHash.CheckText(WorldSaveIdentity);SaddlebagCustodyHash.CheckText(Description);if(applied&&!SaddlebagCustodyHash.IsHash(DestinationHash))throw new ArgumentException("Missing destination hash.");if(persisted&&WorldSaveIdentity.Length==0)throw new ArgumentException("Missing world save identity.");}
        /// <summary>
        /// Returns a new all-false instance on each read.
        /// </summary>
        internal static SaddlebagCustodyEvidence None{get{return new SaddlebagCustodyEvidence(false,false,false,"","","");}}
    }

    internal static class SaddlebagCustodyPolicy
    {
        /// <summary>
        /// Delegates with no binding, so the destination and expected bytes come from the intent.
        /// </summary>
        internal static bool Allows(SaddlebagCustodyState from, SaddlebagCustodyState to, SaddlebagCustodyIntent intent, SaddlebagCustodyEvidence proof)
        {
            return Allows(from, to, intent, proof, null);
        }
        internal static bool Allows(SaddlebagCustodyState from, SaddlebagCustodyState to, SaddlebagCustodyIntent intent, SaddlebagCustodyEvidence proof, SaddlebagCustodyBinding binding)
        {
            if (intent == null || !Enum.IsDefined(typeof(SaddlebagCustodyState), from) || !Enum.IsDefined(typeof(SaddlebagCustodyState), to)) return false;
            // A binding for another intent refuses the transition. Otherwise the bound destination
            // and its expected bytes replace the intent's own.
            if (binding != null && !binding.IsFor(intent)) return false;
            SaddlebagCustodyEntity destination = binding == null ? intent.Destination : binding.Destination.Entity;
            byte[] expected = binding == null ? intent.DestinationExpected : binding.Destination.Expected;
            // RECONCILED and REQUIRES_MANUAL_REVIEW are final and self-transitions are refused. A
            // null proof refuses everything, including a move to manual review.
            if (from == SaddlebagCustodyState.RECONCILED || from == SaddlebagCustodyState.REQUIRES_MANUAL_REVIEW || from == to || proof == null) return false;
            // Any other non-final state may always be parked for manual review.
            if (to == SaddlebagCustodyState.REQUIRES_MANUAL_REVIEW) return true;
            if (to == SaddlebagCustodyState.PENDING) return from == SaddlebagCustodyState.PREPARED && !proof.ApplicationObserved;
            // APPLIED needs application observed but neither persistence nor reconciliation. The
            // observed destination hash must equal the SHA-256 of the expected bytes.
            if (to == SaddlebagCustodyState.APPLIED) return (from == SaddlebagCustodyState.PREPARED || from == SaddlebagCustodyState.PENDING) && destination != null && expected != null && proof.ApplicationObserved && !proof.WorldPersistenceObserved && !proof.ReconciliationObserved && proof.DestinationHash == SaddlebagCustodyHash.Bytes(expected);
            // With a null expected, Bytes gives "absent". That value never equals the 64-character
            // hash that application evidence must carry, so this returns false.
            if (to == SaddlebagCustodyState.PERSISTENCE_UNCONFIRMED) return from == SaddlebagCustodyState.APPLIED && proof.ApplicationObserved && !proof.WorldPersistenceObserved && proof.DestinationHash == SaddlebagCustodyHash.Bytes(expected);
            // The forward path is PREPARED, optionally PENDING, then APPLIED,
            // PERSISTENCE_UNCONFIRMED and finally RECONCILED. That last step needs all three
            // evidence flags.
            return to == SaddlebagCustodyState.RECONCILED && from == SaddlebagCustodyState.PERSISTENCE_UNCONFIRMED && proof.ApplicationObserved && proof.WorldPersistenceObserved && proof.ReconciliationObserved && expected != null && proof.DestinationHash == SaddlebagCustodyHash.Bytes(expected);
        }
    }

    internal sealed class SaddlebagCustodyRecord
    {
        internal readonly SaddlebagCustodyIntent Intent; internal readonly int Revision; internal readonly SaddlebagCustodyState State; internal readonly string PreviousHash, ChangeId; internal readonly long CreatedUtcTicks; internal readonly SaddlebagCustodyAuthority Authority; internal readonly SaddlebagCustodyEvidence Evidence; internal readonly SaddlebagCustodyBinding Binding;
        /// <summary>
        /// A bound destination takes precedence over the intent's own destination.
        /// </summary>
        internal SaddlebagCustodyEntity EffectiveDestination { get { return Binding != null ? Binding.Destination.Entity : Intent.Destination; } }
        internal string BindingHash { get { return Binding != null ? Binding.Hash : ""; } }
        /// <summary>
        /// Copies every other field unchanged. The constructor re-validates the new binding against
        /// the intent and revision.
        /// </summary>
        internal SaddlebagCustodyRecord WithBinding(SaddlebagCustodyBinding binding) { return new SaddlebagCustodyRecord(Intent, Revision, State, PreviousHash, ChangeId, CreatedUtcTicks, Authority, Evidence, binding); }
        internal SaddlebagCustodyRecord(SaddlebagCustodyIntent intent,int revision,SaddlebagCustodyState state,string previous,string change,long ticks,SaddlebagCustodyAuthority authority,SaddlebagCustodyEvidence evidence,SaddlebagCustodyBinding binding=null)
        {
            // Revision runs from 1 to 64, and ChangeId must be a 64-character uppercase hex hash.
            // Revision 1 must have no previous hash, and every later revision must carry one.
            if(intent==null||authority==null||evidence==null||revision<1||revision>64||!Enum.IsDefined(typeof(SaddlebagCustodyState),state)||ticks<=0||ticks>DateTime.MaxValue.Ticks||!SaddlebagCustodyHash.IsHash(change)||(revision==1?!String.IsNullOrEmpty(previous):!SaddlebagCustodyHash.IsHash(previous)))throw new ArgumentException("Invalid custody record.");
            // The first revision must be PREPARED with no application evidence. An attached
            // binding must belong to this intent and have been made at or before this revision.
            if(revision==1&&(state!=SaddlebagCustodyState.PREPARED||evidence.ApplicationObserved))throw new ArgumentException("Invalid initial state.");if(binding!=null&&(!binding.IsFor(intent)||binding.Parent.Revision>revision))throw new ArgumentException("Invalid attached binding.");Intent=intent;Revision=revision;State=state;PreviousHash=previous??"";ChangeId=change;CreatedUtcTicks=ticks;Authority=authority;Evidence=evidence;Binding=binding;
        }
    }
    internal static class SaddlebagCustodyHash
    {
        /// <summary>
        /// Returns SHA-256 as 64 uppercase hex characters. Null input returns the marker "absent",
        /// which differs from the hash of an empty array.
        /// </summary>
        internal static string Bytes(byte[] bytes){if(bytes==null)return "absent";using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","");}
        internal static string Text(string text){return Bytes(Encoding.UTF8.GetBytes(text));}
        /// <summary>
        /// Accepts exactly 64 characters of 0-9 and A-F. Lowercase hex is rejected, matching the
        /// uppercase output of Bytes.
        /// </summary>
        internal static bool IsHash(string value){if(value==null||value.Length!=64)return false;foreach(char ch in value){bool digit=ch>='0'&&ch<='9';bool upper=ch>='A'&&ch<='F';if(!digit&&!upper)return false;}return true;}
        /// <summary>
        /// Throws on null as well as on text over 1024 UTF-8 bytes.
        /// </summary>
        internal static void CheckText(string value){if(value==null||Encoding.UTF8.GetByteCount(value)>1024)throw new ArgumentException("Custody text limit exceeded.");}
    }
    internal sealed class SaddlebagCustodyPathOptions
    {
        internal readonly string OverrideRoot,RecoveryWorldRoot;internal readonly SaddlebagCustodyDirectoryLayout RecoveryLayout;private readonly string[] previous;
        internal string[] PreviousWorldRoots{get{return (string[])previous.Clone();}}
        /// <summary>
        /// An active override root and a read-only recovery root are mutually exclusive. At most 8
        /// previous world roots are accepted, and the array is cloned both in and out.
        /// </summary>
        internal SaddlebagCustodyPathOptions(string overrideRoot=null,string recoveryWorldRoot=null,SaddlebagCustodyDirectoryLayout recoveryLayout=SaddlebagCustodyDirectoryLayout.LegacyHex,string[] previousWorldRoots=null){if(overrideRoot!=null&&recoveryWorldRoot!=null)throw new ArgumentException("Choose an active root OR read-only recovery.");if(!Enum.IsDefined(typeof(SaddlebagCustodyDirectoryLayout),recoveryLayout))throw new ArgumentException("Unknown directory layout.");if(previousWorldRoots!=null&&previousWorldRoots.Length>8)throw new ArgumentException("Too many previous roots.");OverrideRoot=overrideRoot;RecoveryWorldRoot=recoveryWorldRoot;RecoveryLayout=recoveryLayout;previous=previousWorldRoots==null?new string[0]:(string[])previousWorldRoots.Clone();}
    }
    /// <summary>
    /// Reads the local application data folder and the TAMEMATE_CUSTODY_ROOT environment variable.
    /// AvailableBytes refuses a drive that is not ready or is a network, CD-ROM, unknown or no-root
    /// drive. Otherwise it returns the free space available to the current user.
    /// </summary>
    internal sealed class SaddlebagCustodyNativePathEnvironment:ISaddlebagCustodyPathEnvironment{public string LocalDataDirectory(){return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);}public string ConfiguredRoot(){return Environment.GetEnvironmentVariable("TAMEMATE_CUSTODY_ROOT");}public long AvailableBytes(string directory){DriveInfo d=new DriveInfo(Path.GetPathRoot(directory));if(!d.IsReady)throw new IOException("Custody volume unavailable.");if(d.DriveType==DriveType.Network||d.DriveType==DriveType.CDRom||d.DriveType==DriveType.Unknown||d.DriveType==DriveType.NoRootDirectory)throw new IOException("Custody requires an available local writable volume, not a mapped/network/unknown drive.");return d.AvailableFreeSpace;}}
    internal sealed class SaddlebagCustodyPathRequest
    {
        internal readonly string LegacyWorldRoot;internal readonly SaddlebagCustodyPathOptions Options;internal readonly ISaddlebagCustodyPathEnvironment Environment;
        /// <summary>
        /// Null options become default options, and a null environment becomes the native
        /// environment.
        /// </summary>
        internal SaddlebagCustodyPathRequest(string legacy,SaddlebagCustodyPathOptions options,ISaddlebagCustodyPathEnvironment environment){LegacyWorldRoot=legacy;Options=options??new SaddlebagCustodyPathOptions();Environment=environment??new SaddlebagCustodyNativePathEnvironment();}
    }
}

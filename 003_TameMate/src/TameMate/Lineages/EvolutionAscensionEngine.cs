/*
 * Takes a creature ascension from elixir use through to a committed tier change. Harmony prefixes
 * on AscensionRuntime0736 catch elixir use and open a preview modal whose projected stats are
 * frozen in s_pendingModal; the confirm button then picks a path by network role. A host or single
 * player mutates directly under ZDO lock keys. A remote client using a personal-inventory elixir
 * asks the server for a lock, mutates on grant, then confirms or aborts. Saddlebag elixirs are
 * deducted and applied on the authority's copy of the ZDO. The modal, the pending-request maps
 * keyed by creature ZDOID and the nonce counter are static state shared by every path.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TameMate.SoldaVia;
using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// Evolutionary Ascension Engine.
    /// Provides an interactive centered preview and confirmation window (OnGUI),
    /// detailed stat projection, specific elixir verification, and transactional
    /// ascension mutations for personal inventory and saddlebag elixirs.
    /// </summary>
    public static class EvolutionAscensionEngine
    {
        /// <summary>
        /// Routed RPC names. Each handler is registered under exactly this string in
        /// EnsureRpcsRegistered and invoked with the same string, so every peer must use identical
        /// values or the calls find no handler.
        /// </summary>
        public const string RpcRequestAscensionLock = "TM_RPC_RequestAscensionLock";
        public const string RpcAckAscensionLock = "TM_RPC_AckAscensionLock";
        public const string RpcConfirmAscension = "TM_RPC_ConfirmAscension";
        public const string RpcAbortAscension = "TM_RPC_AbortAscension";
        public const string RpcReleaseAscensionLock = "TM_RPC_ReleaseAscensionLock";
        public const string RpcRequestSaddlebagAscension = "TM_RPC_RequestSaddlebagAscension";
        public const string RpcAckSaddlebagAscension = "TM_RPC_AckSaddlebagAscension";

        // 15 seconds stale lock timeout
        public const long MaxAscensionLockAgeMs = 15000L;

        // --- ZDO Keys for Ascension Transaction ---
        public static readonly int KeyAscensionLock = "tm_asc_lock".GetStableHashCode();
        /// <summary>
        /// Lock start time in Unix milliseconds taken from Now. The lock grant, the local host path
        /// and the stale-lock check subtract it from the current time and compare the result with
        /// MaxAscensionLockAgeMs. Zero means no lock time is recorded.
        /// </summary>
        public static readonly int KeyAscensionTime = "tm_asc_time".GetStableHashCode();
        /// <summary>
        /// Routed-RPC sender ID of the peer that took the lock. The confirm, abort and release
        /// handlers match against it, so only that peer (or sender 0) can close the transaction.
        /// </summary>
        public static readonly int KeyAscensionSession = "tm_asc_session".GetStableHashCode();
        /// <summary>
        /// Holds an AscensionTxState as an int. A creature that has never been locked reads as
        /// Idle, because every read passes Idle (0) as the default.
        /// </summary>
        public static readonly int KeyAscensionTxState = "tm_asc_tx_state".GetStableHashCode();
        /// <summary>
        /// Nonce of the current transaction. Confirm and abort are honoured only when the package
        /// nonce equals this value, and the saddlebag path uses it to detect a repeated request.
        /// </summary>
        public static readonly int KeyAscensionTxId = "tm_asc_tx_id".GetStableHashCode();
        /// <summary>
        /// Target tier of the current or last transaction. The lock grant uses it to refuse a
        /// request for a tier already confirmed, and the abort handler passes it to
        /// ServerRollbackZdo.
        /// </summary>
        public static readonly int KeyAscensionTxTier = "tm_asc_tx_tier".GetStableHashCode();
        /// <summary>
        /// These five keys hold the pre-transaction values that RPC_RequestAscensionLock saves when
        /// it grants a lock and ServerRollbackZdo writes back; only the server lock path fills
        /// them.
        /// </summary>
        public static readonly int KeyAscensionPrevTier = "tm_asc_prev_tier".GetStableHashCode();
        public static readonly int KeyAscensionPrevPoints = "tm_asc_prev_points".GetStableHashCode();
        public static readonly int KeyAscensionPrevTotal = "tm_asc_prev_total".GetStableHashCode();
        public static readonly int KeyAscensionPrevAward = "tm_asc_prev_award".GetStableHashCode();
        public static readonly int KeyAscensionPrevHist = "tm_asc_prev_hist".GetStableHashCode();

        /// <summary>
        /// Per-process nonce counter. Every use pre-increments it, so the first transaction from
        /// this process carries 1 and later ones carry 2, 3 and so on.
        /// </summary>
        private static long s_nextNonce = 0L;
        /// <summary>
        /// Remote personal-inventory requests awaiting a lock ack, keyed by creature. A second
        /// request for the same creature replaces the entry, so an ack that carries the older nonce
        /// no longer matches and is dropped.
        /// </summary>
        private static readonly Dictionary<ZDOID, PendingAscensionRequest> s_pendingRequests = new Dictionary<ZDOID, PendingAscensionRequest>();
        /// <summary>
        /// Saddlebag requests awaiting the server's result ack, keyed by creature and matched by
        /// nonce in the same way as s_pendingRequests.
        /// </summary>
        private static readonly Dictionary<ZDOID, PendingAscensionRequest> s_pendingSaddlebagRequests = new Dictionary<ZDOID, PendingAscensionRequest>();

        /// <summary>
        /// The one open preview. Non-null means the modal is showing, and IsModalOpen tests exactly
        /// that. OpenPreviewModal replaces it and CloseModal clears it.
        /// </summary>
        private static AscensionPendingData s_pendingModal;

        /// <summary>
        /// Pending is written when a lock is taken or a saddlebag transaction starts, Confirmed on
        /// commit, Aborted by any rollback. Idle is only the default for a missing key.
        /// </summary>
        public enum AscensionTxState : int { Idle = 0, Pending = 1, Confirmed = 2, Aborted = 3 }

        /// <summary>
        /// Client-side copy of a creature taken just before a local mutation. A default-constructed
        /// value has Valid false, so RollbackAtomicAscension ignores a snapshot that TakeSnapshot
        /// never filled, including the one it returns for a null target.
        /// </summary>
        public struct AscensionSnapshot
        {
            public int Tier;
            public int Points;
            public int TotalPointsEarned;
            public int AscendedTierFlag;
            public string EvolutionHistory;
            public float Health;
            public float MaxHealth;
            public bool Valid;
        }

        /// <summary>
        /// Everything the modal displays and the confirm path needs, captured once when the preview
        /// opens. Stats are not refreshed afterwards, so ConfirmAscension checks tier, ownership
        /// and item again before acting.
        /// </summary>
        public sealed class AscensionPendingData
        {
            public Player Player;
            public Character Target;
            public AscensionRecipe0736 Recipe;
            public ItemDrop.ItemData Item;
            public bool FromSaddlebag;
            public int OldTier;
            public int NewTier;
            public float OldMaxHp;
            public float NewMaxHpEstimated;
            public float HealthRatio;
            public float OldDmgMult;
            public float NewDmgMult;
            public float OldDmgRed;
            public float NewDmgRed;
            public float OldSpeedMult;
            public float NewSpeedMult;
            public int SpentPoints;
            public int AvailablePoints;
            public int BonusPoints;
            public string TargetName;
            public string TargetSpecies;
            public int Level;
            public int Stars;
        }

        /// <summary>
        /// Links a request sent to the server to the data it came from. The ack handlers match on
        /// Nonce and read Data to finish the local side.
        /// </summary>
        private class PendingAscensionRequest
        {
            public AscensionPendingData Data;
            public ZDOID CreatureId;
            public long Nonce;
            public long RequestTime;
        }

        /// <summary>
        /// Set to true only as the last step of a successful Init. Every prefix and modal entry
        /// point returns early while it is false.
        /// </summary>
        public static bool Active { get; private set; }

        // --- Core Delegates ---
        private static Func<Character, int> s_getTier;
        /// <summary>
        /// Core delegates bound by reflection in BindCoreDelegates. Tier and stat enums are passed
        /// as plain ints. CoreBindingsReady requires all of them except s_emitAudio and
        /// s_refreshVisualAura, which are optional.
        /// </summary>
        private static Func<Character, string> s_getTierBadge;
        private static Func<int, float> s_getTierHpMult;
        private static Func<int, float> s_getTierDmgMult;
        private static Func<int, float> s_getTierDmgRed;
        private static Func<int, float> s_getTierSpeedMult;
        private static Action<Character, bool> s_ensureTierHealthAndScale;
        private static Func<Character, long> s_getOwner;
        private static Func<Character, int> s_getPoints;
        private static Func<Character, int, int> s_getStat;
        private static Action<Character, int> s_setTierOverride;
        /// <summary>
        /// Bound to emit the Confirm whistle kind as a constant. The int argument is not passed
        /// through, so every call plays the same sound.
        /// </summary>
        private static Action<int> s_emitAudio;
        private static Action<Character> s_refreshVisualAura;

        /// <summary>
        /// Registration is remembered together with the ZRoutedRpc instance it was made on. When a
        /// new instance appears, the handlers are registered on it again.
        /// </summary>
        private static bool s_rpcsRegistered = false;
        private static ZRoutedRpc s_rpcsRegisteredOn;

        /// <summary>
        /// Milliseconds since the Unix epoch in UTC. Lock ages are differences of two such values;
        /// for example, a lock taken at 1,000,000 and checked at 1,015,000 is exactly 15000 ms old.
        /// </summary>
        private static long Now => (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;

        /// <summary>
        /// Takes a full state snapshot of a creature before evolutionary ascension mutation.
        /// </summary>
        public static AscensionSnapshot TakeSnapshot(Character target, int targetTier)
        {
            // Returned unfilled (Valid false) for a null target. Otherwise it records tier,
            // points, the per-tier ascended flag, the history string and absolute health.
            var snap = new AscensionSnapshot();
            if (target == null) return snap;

            // Falls back to tier 1 when the tier delegate is not bound. The confirm paths only run
            // after CoreBindingsReady, so there the delegate is bound.
            snap.Tier = s_getTier != null ? s_getTier(target) : 1;

            ZNetView nv = target.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                ZDO zdo = nv.GetZDO();
                if (zdo != null)
                {
                    // Prefers the core points accessor and reads the raw tm_points key only when
                    // that delegate is absent, the same source PerformAtomicAscension uses when it
                    // adds the bonus.
                    snap.Points = s_getPoints != null ? s_getPoints(target) : zdo.GetInt("tm_points", 0);
                    snap.TotalPointsEarned = zdo.GetInt("TM_TotalPointsEarned", 0);
                    // Only the flag for targetTier is saved, because that is the only per-tier
                    // flag PerformAtomicAscension changes.
                    snap.AscendedTierFlag = zdo.GetInt("TM_AscendedTier_" + targetTier, 0);
                    snap.EvolutionHistory = zdo.GetString("TM_EvolutionHistory", "");
                }
            }

            // Absolute health is stored, not a ratio, so a rollback restores the exact
            // pre-ascension value.
            snap.Health = target.GetHealth();
            snap.MaxHealth = target.GetMaxHealth();
            snap.Valid = true;
            return snap;
        }

        /// <summary>
        /// Performs an atomic rollback of a creature to its previous state.
        /// </summary>
        public static void RollbackAtomicAscension(Character target, AscensionSnapshot snap, int targetTier)
        {
            // Does nothing when the snapshot is not Valid or the target is null. Any exception
            // inside is logged and swallowed, so callers continue with their abort handling.
            if (!snap.Valid || target == null) return;
            try
            {
                if (s_setTierOverride != null)
                {
                    // The tier goes back first so that the later rescale works from the restored
                    // tier.
                    s_setTierOverride(target, snap.Tier);
                }

                ZNetView nv = target.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                {
                    ZDO zdo = nv.GetZDO();
                    if (zdo != null)
                    {
                        // Points, total earned, the per-tier flag and the history are overwritten
                        // with the snapshot, which undoes the bonus and the history entry
                        // PerformAtomicAscension added.
                        zdo.Set("tm_points", snap.Points);
                        zdo.Set("TM_TotalPointsEarned", snap.TotalPointsEarned);
                        zdo.Set("TM_AscendedTier_" + targetTier, snap.AscendedTierFlag);
                        zdo.Set("TM_EvolutionHistory", snap.EvolutionHistory);
                    }
                }

                if (s_ensureTierHealthAndScale != null)
                {
                    // Rescale before restoring health. The maximum then matches the old tier
                    // again, and the saved absolute health applies against that restored maximum.
                    s_ensureTierHealthAndScale(target, true);
                }

                target.SetHealth(snap.Health);

                if (s_refreshVisualAura != null)
                {
                    // Refreshes the aura so the visuals match the restored tier.
                    s_refreshVisualAura(target);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[TameMate] RollbackAtomicAscension error: " + ex.Message);
            }
        }

        // ================================================================
        // Server-Side ZDO Rollback (works without GameObject)
        // ================================================================

        public static void ServerRollbackZdo(ZDO zdo, int targetTier)
        {
            // Server-side undo that reads only ZDO keys, so it works even when no creature
            // GameObject is loaded. It restores the values RPC_RequestAscensionLock saved and then
            // ends the transaction.
            if (zdo == null) return;
            try
            {
                int prevTier = zdo.GetInt(KeyAscensionPrevTier, 0);
                // A saved tier of 0 (key missing) means no snapshot exists, so the tier override
                // is left untouched.
                if (prevTier > 0) zdo.Set("tm_tier_override", prevTier);

                // -1 is the sentinel for "not saved". It keeps a real saved value of 0 points
                // distinct from a missing key. The total-earned value below uses the same rule.
                int prevPoints = zdo.GetInt(KeyAscensionPrevPoints, -1);
                if (prevPoints >= 0) zdo.Set("tm_points", prevPoints);

                int prevTotal = zdo.GetInt(KeyAscensionPrevTotal, -1);
                if (prevTotal >= 0) zdo.Set("TM_TotalPointsEarned", prevTotal);

                // Always written. With no saved value, the default 0 clears the ascended flag for
                // targetTier.
                int prevAward = zdo.GetInt(KeyAscensionPrevAward, 0);
                zdo.Set("TM_AscendedTier_" + targetTier, prevAward);

                string prevHist = zdo.GetString(KeyAscensionPrevHist, null);
                // History is restored only when a saved string exists. A null default means no
                // snapshot, and the current history is kept.
                if (prevHist != null) zdo.Set("TM_EvolutionHistory", prevHist);

                // Marks the transaction Aborted and clears lock, time and session, so the creature
                // can be locked again at once.
                zdo.Set(KeyAscensionTxState, (int)AscensionTxState.Aborted);
                zdo.Set(KeyAscensionLock, 0L);
                zdo.Set(KeyAscensionTime, 0L);
                zdo.Set(KeyAscensionSession, 0L);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[TameMate] ServerRollbackZdo error: " + ex.Message);
            }
        }

        // ================================================================
        // RPC Handlers
        // ================================================================

        public static void EnsureRpcsRegistered()
        {
            // Returns without work when there is no RPC instance yet, or when these handlers are
            // already registered on the current instance.
            if (ZRoutedRpc.instance == null || (s_rpcsRegistered && s_rpcsRegisteredOn == ZRoutedRpc.instance)) return;
            try
            {
                ZRoutedRpc.instance.Register<ZPackage>(RpcRequestAscensionLock, RPC_RequestAscensionLock);
                ZRoutedRpc.instance.Register<ZPackage>(RpcAckAscensionLock, RPC_AckAscensionLock);
                ZRoutedRpc.instance.Register<ZPackage>(RpcConfirmAscension, RPC_ConfirmAscension);
                ZRoutedRpc.instance.Register<ZPackage>(RpcAbortAscension, RPC_AbortAscension);
                ZRoutedRpc.instance.Register<ZPackage>(RpcReleaseAscensionLock, RPC_ReleaseAscensionLock);
                ZRoutedRpc.instance.Register<ZPackage>(RpcRequestSaddlebagAscension, RPC_RequestSaddlebagAscension);
                ZRoutedRpc.instance.Register<ZPackage>(RpcAckSaddlebagAscension, RPC_AckSaddlebagAscension);
                // Set only after all seven registrations succeed. If one throws, the empty catch
                // leaves the flag false and a later call tries again.
                s_rpcsRegistered = true;
                s_rpcsRegisteredOn = ZRoutedRpc.instance;
            }
            catch { }
        }

        /// <summary>
        /// Checks that a routed sender really is the claimed player. The server calling itself
        /// passes directly. For anyone else, the peer's character ZDO must carry the same player
        /// ID. A player ID of 0 never passes.
        /// </summary>
        private static bool IsClaimedPlayer(long sender, long playerId)
        {
            if (ZNet.instance == null || ZDOMan.instance == null || playerId == 0L) return false;
            // Comparing with the local session ID covers a host that invokes the RPC on itself,
            // where no peer entry exists for the sender.
            if (sender == ZDOMan.GetSessionID()) return true;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null) return false;
            ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
            // Reads the player ID from the peer's own character ZDO, so the check does not depend
            // on the value written in the request package.
            return character != null && character.GetLong(ZDOVars.s_playerID, 0L) == playerId;
        }

        // --- Server-side RPCs operating purely on ZDO (safe for dedicated server) ---

        private static void RPC_RequestAscensionLock(long sender, ZPackage pkg)
        {
            // Runs only on the server. Clients that receive this routed call ignore it.
            if (pkg == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try
            {
                // Read order must match what ConfirmAscension writes for the remote path: creature
                // ZDOID, player ID, from tier, to tier, nonce.
                ZDOID creatureId = pkg.ReadZDOID();
                long playerId = pkg.ReadLong();
                int fromTier = pkg.ReadInt();
                int toTier = pkg.ReadInt();
                long nonce = pkg.ReadLong();

                if (ZDOMan.instance == null) return;
                // Every rejection below still sends an ack with the request's nonce, so the
                // client's pending entry is removed and the player sees a reason.
                if (!IsClaimedPlayer(sender, playerId))
                {
                    SendAscensionAck(sender, creatureId, playerId, nonce, false, "not_owner");
                    return;
                }
                ZDO zdo = ZDOMan.instance.GetZDO(creatureId);
                if (zdo == null)
                {
                    SendAscensionAck(sender, creatureId, playerId, nonce, false, "missing");
                    return;
                }

                // Rejects untamed or dead creatures before any lock state is touched.
                if (!zdo.GetBool(ZDOVars.s_tamed, false) || zdo.GetBool("dead", false))
                {
                    SendAscensionAck(sender, creatureId, playerId, nonce, false, "dead_or_untamed");
                    return;
                }

                // An owner of 0 means no recorded owner, and any verified player may proceed.
                long creatureOwner = zdo.GetLong("tm_owner", 0L);
                if (creatureOwner != 0L && creatureOwner != playerId)
                {
                    SendAscensionAck(sender, creatureId, playerId, nonce, false, "not_owner");
                    return;
                }

                int currentState = zdo.GetInt(KeyAscensionTxState, (int)AscensionTxState.Idle);
                int currentTxTier = zdo.GetInt(KeyAscensionTxTier, 0);
                long currentLock = zdo.GetLong(KeyAscensionLock, 0L);
                long currentTime = zdo.GetLong(KeyAscensionTime, 0L);
                long now = Now;

                // Stale lock expiration
                if (currentState == (int)AscensionTxState.Pending && (now - currentTime) >= MaxAscensionLockAgeMs)
                {
                    // Rolls back an abandoned Pending transaction once the lock is at least
                    // MaxAscensionLockAgeMs old. For example, a lock taken at t=1000 seen at
                    // t=16000 is 15000 ms old and expires. State is re-read, which now reads
                    // Aborted, and the lock is treated as free.
                    ServerRollbackZdo(zdo, currentTxTier);
                    currentState = zdo.GetInt(KeyAscensionTxState, (int)AscensionTxState.Idle);
                    currentLock = 0L;
                }

                // Already confirmed at or beyond the requested tier
                if (currentState == (int)AscensionTxState.Confirmed && currentTxTier >= toTier)
                {
                    // A committed transaction at or above the requested tier blocks the request.
                    // For example, a Confirmed tier of 4 rejects a request to reach 3 or 4.
                    SendAscensionAck(sender, creatureId, playerId, nonce, false, "already_ascended");
                    return;
                }

                // Validate tier progression
                int expectedCurrentTier = zdo.GetInt("tm_tier_override", 0);
                // The effective tier is the override if one is set, otherwise the natural tier,
                // otherwise 1. ExecuteServerSaddlebagAscensionInternal uses the same rule.
                if (expectedCurrentTier == 0) expectedCurrentTier = zdo.GetInt("tm_natural_tier", 1);

                // The client's view of the current tier must equal the server's. This rejects
                // stale previews, for example a modal opened at tier 2 after the creature already
                // reached 3.
                if (expectedCurrentTier != fromTier)
                {
                    SendAscensionAck(sender, creatureId, playerId, nonce, false, "tier_mismatch");
                    return;
                }

                // Refuses while another player holds a lock younger than the limit. The same
                // player can take a lock again over their own live lock.
                if (currentLock != 0L && currentLock != playerId && (now - currentTime) < MaxAscensionLockAgeMs)
                {
                    SendAscensionAck(sender, creatureId, playerId, nonce, false, "in_progress");
                    return;
                }

                // Lock acquired: save previous values snapshot on ZDO
                zdo.Set(KeyAscensionPrevTier, expectedCurrentTier);
                // The previous values are saved before any lock field is written, so they are the
                // state ServerRollbackZdo will restore if this transaction is aborted or expires.
                zdo.Set(KeyAscensionPrevPoints, zdo.GetInt("tm_points", 0));
                zdo.Set(KeyAscensionPrevTotal, zdo.GetInt("TM_TotalPointsEarned", 0));
                zdo.Set(KeyAscensionPrevAward, zdo.GetInt("TM_AscendedTier_" + toTier, 0));
                zdo.Set(KeyAscensionPrevHist, zdo.GetString("TM_EvolutionHistory", ""));

                // Fills the transaction fields in full: holder, start time, sender session,
                // Pending state, nonce and target tier. The confirm, abort and release handlers
                // check these fields.
                zdo.Set(KeyAscensionLock, playerId);
                zdo.Set(KeyAscensionTime, now);
                zdo.Set(KeyAscensionSession, sender);
                zdo.Set(KeyAscensionTxState, (int)AscensionTxState.Pending);
                zdo.Set(KeyAscensionTxId, nonce);
                zdo.Set(KeyAscensionTxTier, toTier);

                // Transfer ZDO ownership to requesting peer
                if (sender != 0L)
                {
                    // Makes the requesting peer owner of the creature's ZDO and pushes it to that
                    // peer before the grant ack. The client then holds the current ZDO when it
                    // writes the mutation after the grant.
                    zdo.SetOwner(sender);
                    ZDOMan.instance.ForceSendZDO(sender, creatureId);
                }

                // The grant reaches the client through RPC_AckAscensionLock, which performs the
                // mutation and then sends a confirm or an abort.
                SendAscensionAck(sender, creatureId, playerId, nonce, true, "granted");
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[TameMate] RPC_RequestAscensionLock error: " + ex.Message);
            }
        }

        /// <summary>
        /// Package field order here (ZDOID, player ID, nonce, granted, reason) must match what
        /// RPC_AckAscensionLock reads. A null reason is sent as an empty string.
        /// </summary>
        private static void SendAscensionAck(long targetPeer, ZDOID creatureId, long playerId, long nonce, bool granted, string reason)
        {
            if (ZRoutedRpc.instance == null) return;
            try
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(creatureId);
                pkg.Write(playerId);
                pkg.Write(nonce);
                pkg.Write(granted);
                pkg.Write(reason ?? "");
                ZRoutedRpc.instance.InvokeRoutedRPC(targetPeer, RpcAckAscensionLock, pkg);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[TameMate] SendAscensionAck error: " + ex.Message);
            }
        }

        private static void RPC_AckAscensionLock(long sender, ZPackage pkg)
        {
            // Client side of the lock handshake. It runs on every peer that receives the ack but
            // acts only for the local player named in it.
            if (pkg == null) return;
            try
            {
                ZDOID creatureId = pkg.ReadZDOID();
                long playerId = pkg.ReadLong();
                long nonce = pkg.ReadLong();
                bool granted = pkg.ReadBool();
                string reason = pkg.ReadString();

                Player localPlayer = Player.m_localPlayer;
                if (localPlayer == null || localPlayer.GetPlayerID() != playerId) return;

                PendingAscensionRequest pending;
                // Drops acks for creatures with no pending request, and acks whose nonce differs
                // from the latest request, so a reply to a superseded request has no effect.
                if (!s_pendingRequests.TryGetValue(creatureId, out pending) || pending.Nonce != nonce)
                {
                    return;
                }

                // The entry is removed before the outcome is handled, so a duplicate ack with the
                // same nonce finds nothing and is ignored.
                s_pendingRequests.Remove(creatureId);

                if (!granted)
                {
                    // Known reasons get specific text. Any other reason is appended raw to the
                    // generic prefix, for example "missing" or "dead_or_untamed".
                    string msg = ModLanguage.IsEnglish ? "Ascension could not be completed: " : "La ascensión no pudo completarse: ";
                    if (reason == "in_progress")
                    {
                        msg = ModLanguage.IsEnglish ? "Creature is already undergoing ascension by another player." : "La criatura ya está en proceso de ascensión por otro jugador.";
                    }
                    else if (reason == "tier_mismatch" || reason == "already_ascended")
                    {
                        msg = ModLanguage.IsEnglish ? "The creature has already reached or exceeded this tier." : "La criatura ya ha alcanzado o superado este tier.";
                    }
                    else if (reason == "not_owner")
                    {
                        msg = ModLanguage.IsEnglish ? "Only the rightful master can ascend this companion." : "Solo el amo legítimo puede ascender a este compañero.";
                    }
                    else { msg += reason; }

                    localPlayer.Message(MessageHud.MessageType.Center, msg);
                    return;
                }

                // Lock granted: Execute mutation locally and confirm/abort RPC to server
                Character target = pending.Data.Target;
                var recipe = pending.Data.Recipe;
                // Aborts when the creature disappeared or died while waiting. The server then
                // rolls back its snapshot and frees the lock instead of waiting for it to expire.
                if (target == null || target.IsDead() || recipe == null)
                {
                    SendAbort(creatureId, playerId, nonce, "target_lost");
                    return;
                }

                // Looks for the exact ItemData object captured when the modal opened. If it is
                // gone, the server is told to roll back and nothing is mutated.
                if (!localPlayer.GetInventory().GetAllItems().Contains(pending.Data.Item))
                {
                    localPlayer.Message(MessageHud.MessageType.Center, ModLanguage.IsEnglish ? "Required elixir not found in inventory." : "No se encontró el elixir requerido en el inventario.");
                    SendAbort(creatureId, playerId, nonce, "item_missing");
                    return;
                }

                bool mutationOk = false;
                string failReason = null;
                // The snapshot is taken before the mutation so either failure branch below can
                // undo it locally.
                var snap = TakeSnapshot(target, recipe.To);

                try
                {
                    // The mutation is applied before the elixir is deducted. If it throws, the
                    // item was never removed and the player keeps it.
                    PerformAtomicAscension(target, recipe, localPlayer, pending.Data.HealthRatio, pending.Data.BonusPoints);
                    mutationOk = true;
                }
                catch (Exception mutEx)
                {
                    failReason = mutEx.Message;
                }

                if (mutationOk)
                {
                    // Only a successful deduction leads to a confirm. A failed removal undoes the
                    // local mutation and aborts, so the creature never ascends without paying.
                    bool removed = localPlayer.GetInventory().RemoveItem(pending.Data.Item, 1);
                    if (removed)
                    {
                        SendConfirm(creatureId, playerId, nonce, recipe.To);
                    }
                    else
                    {
                        RollbackAtomicAscension(target, snap, recipe.To);
                        SendAbort(creatureId, playerId, nonce, "removal_failed");
                        localPlayer.Message(MessageHud.MessageType.Center, ModLanguage.IsEnglish ? "Failed to deduct elixir; mutation rolled back." : "Error al descontar elixir; mutación revertida.");
                    }
                }
                else
                {
                    // Mutation failure: local state is restored, the server is told to roll back
                    // its copy, and the exception message is shown to the player.
                    RollbackAtomicAscension(target, snap, recipe.To);
                    SendAbort(creatureId, playerId, nonce, "mutation_exception");
                    localPlayer.Message(MessageHud.MessageType.Center, (ModLanguage.IsEnglish ? "Failed to transform creature: " : "Fallo al transformar criatura: ") + failReason + (ModLanguage.IsEnglish ? ". Elixir preserved." : ". Elixir preservado."));
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[TameMate] RPC_AckAscensionLock error: " + ex.Message);
            }
        }

        private static void RPC_ConfirmAscension(long sender, ZPackage pkg)
        {
            // Server commit of a remote transaction. It marks the ZDO Confirmed and frees the
            // lock. The saved previous values are left as they are.
            if (pkg == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try
            {
                ZDOID creatureId = pkg.ReadZDOID();
                long playerId = pkg.ReadLong();
                long nonce = pkg.ReadLong();
                int newTier = pkg.ReadInt();

                if (ZDOMan.instance == null) return;
                ZDO zdo = ZDOMan.instance.GetZDO(creatureId);
                if (zdo == null) return;

                long storedSession = zdo.GetLong(KeyAscensionSession, 0L);
                long storedNonce = zdo.GetLong(KeyAscensionTxId, 0L);
                long storedLock = zdo.GetLong(KeyAscensionLock, 0L);

                // Allow if sender is the ZDO session owner, OR match tx session
                bool authorized = (sender == 0L || (storedSession != 0L && sender == storedSession) || (storedLock == playerId && IsClaimedPlayer(sender, playerId)));
                if (!authorized || storedNonce != nonce)
                {
                    UnityEngine.Debug.LogWarning(string.Format("[TameMate] Unauthorized RPC_ConfirmAscension rejected (sender: {0}, session: {1}, nonce: {2}, expected: {3})", sender, storedSession, nonce, storedNonce));
                    return;
                }

                // Recording Confirmed with the tier makes later lock requests for this tier or
                // lower fail with already_ascended.
                zdo.Set(KeyAscensionTxState, (int)AscensionTxState.Confirmed);
                zdo.Set(KeyAscensionTxTier, newTier);
                zdo.Set(KeyAscensionLock, 0L);
                zdo.Set(KeyAscensionTime, 0L);
                zdo.Set(KeyAscensionSession, 0L);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[TameMate] RPC_ConfirmAscension error: " + ex.Message);
            }
        }

        /// <summary>
        /// Server rollback of a remote transaction, driven by the client's abort.
        /// </summary>
        private static void RPC_AbortAscension(long sender, ZPackage pkg)
        {
            if (pkg == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try
            {
                ZDOID creatureId = pkg.ReadZDOID();
                // Player ID and reason are read only to move past them in the package. Neither
                // affects the outcome.
                pkg.ReadLong(); // playerId
                long nonce = pkg.ReadLong();
                pkg.ReadString(); // reason

                if (ZDOMan.instance == null) return;
                ZDO zdo = ZDOMan.instance.GetZDO(creatureId);
                if (zdo == null) return;

                long storedSession = zdo.GetLong(KeyAscensionSession, 0L);
                long storedNonce = zdo.GetLong(KeyAscensionTxId, 0L);
                int lastTxTier = zdo.GetInt(KeyAscensionTxTier, 0);

                // Only sender 0 or the session that took the lock may abort, and the nonce must
                // still match. A stale abort for an older transaction is therefore ignored.
                bool authorized = (sender == 0L || (storedSession != 0L && sender == storedSession));
                if (!authorized || storedNonce != nonce) return;

                // The rollback uses the tier stored on the ZDO, not a value from the package, so
                // it clears the ascended flag of the transaction it restores.
                ServerRollbackZdo(zdo, lastTxTier);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[TameMate] RPC_AbortAscension error: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears the lock fields without touching the transaction state or any creature values.
        /// </summary>
        private static void RPC_ReleaseAscensionLock(long sender, ZPackage pkg)
        {
            if (pkg == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try
            {
                ZDOID creatureId = pkg.ReadZDOID();
                pkg.ReadLong(); // playerId

                if (ZDOMan.instance == null) return;
                ZDO zdo = ZDOMan.instance.GetZDO(creatureId);
                if (zdo == null) return;

                long currentLock = zdo.GetLong(KeyAscensionLock, 0L);
                long storedSession = zdo.GetLong(KeyAscensionSession, 0L);

                // Allow if sender is the ZDO session owner, OR lock is already released
                bool authorized = (sender == 0L || (storedSession != 0L && sender == storedSession) || currentLock == 0L);
                if (!authorized)
                {
                    UnityEngine.Debug.LogWarning(string.Format("[TameMate] Unauthorized RPC_ReleaseAscensionLock rejected from sender {0}", sender));
                    return;
                }

                zdo.Set(KeyAscensionLock, 0L);
                zdo.Set(KeyAscensionTime, 0L);
                zdo.Set(KeyAscensionSession, 0L);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[TameMate] RPC_ReleaseAscensionLock error: " + ex.Message);
            }
        }

        // ================================================================
        // Saddlebag Transactions
        // ================================================================

        public static bool HasElixirInSaddlebag(ZDO zdo, string elixirPrefab)
        {
            // Reports whether the serialized saddlebag holds at least one stack matching the
            // elixir. Null or empty inputs return false.
            if (zdo == null || string.IsNullOrEmpty(elixirPrefab)) return false;

            // The backup key is read only when the primary items string is empty, the same order
            // ExecuteServerSaddlebagAscensionInternal uses.
            string invContents = zdo.GetString(ZDOVars.s_items, string.Empty);
            if (string.IsNullOrEmpty(invContents))
            {
                invContents = zdo.GetString(CompanionSaddlebagsSync.BackupSaddlebagsKey, string.Empty);
            }

            if (string.IsNullOrEmpty(invContents)) return false;

            try
            {
                // The string is loaded into a throwaway inventory only to inspect it. Nothing is
                // saved back, so this check never changes the saddlebag.
                Inventory tempInv = new Inventory("SaddlebagCheck", null, 10, 10);
                ZPackage pkg = new ZPackage(invContents);
                tempInv.Load(pkg);

                foreach (ItemDrop.ItemData item in tempInv.GetAllItems())
                {
                    if (item == null || item.m_stack < 1) continue;
                    // A stack matches on either its drop prefab name or its shared item name, so
                    // items whose drop prefab was not restored can still be found.
                    if ((item.m_dropPrefab != null && item.m_dropPrefab.name == elixirPrefab) ||
                        (item.m_shared != null && item.m_shared.m_name == elixirPrefab))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // A load failure is logged and treated as "no elixir".
                UnityEngine.Debug.LogWarning("[TameMate] HasElixirInSaddlebag error: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Outcome of a saddlebag transaction. Reason holds either a failure code or
        /// "committed"/"already_confirmed", and BonusPoints is what was actually added.
        /// </summary>
        public struct ServerSaddlebagAscensionResult
        {
            public bool Success;
            public string Reason;
            public int NewTier;
            public int BonusPoints;
        }

        /// <summary>
        /// Whole saddlebag transaction on the authority's ZDO. The order is: idempotency check,
        /// validation, ownership claim, inventory load, elixir search, snapshot, Pending mark,
        /// deduction and save, tier/points/history, commit. Any exception after the snapshot puts
        /// every touched key back.
        /// </summary>
        public static ServerSaddlebagAscensionResult ExecuteServerSaddlebagAscensionInternal(
            ZDO zdo,
            long requestingPlayerId,
            string requiredElixirPrefab,
            int recipeFrom,
            int recipeTo,
            long nonce)
        {
            if (zdo == null) return new ServerSaddlebagAscensionResult { Success = false, Reason = "missing_zdo" };

            // Idempotency: if already committed to the same transaction nonce and target tier, report success
            int currentTxState = zdo.GetInt(KeyAscensionTxState, (int)AscensionTxState.Idle);
            long currentTxId = zdo.GetLong(KeyAscensionTxId, 0L);
            int currentTxTier = zdo.GetInt(KeyAscensionTxTier, 0);
            // A retried request with the same nonce that already committed reports success with 0
            // bonus. The caller still gets a success, and the zero bonus makes its message read
            // "Points preserved".
            if (currentTxState == (int)AscensionTxState.Confirmed && currentTxId == nonce && currentTxTier >= recipeTo)
            {
                return new ServerSaddlebagAscensionResult { Success = true, Reason = "already_confirmed", NewTier = currentTxTier, BonusPoints = 0 };
            }

            if (!zdo.GetBool(ZDOVars.s_tamed, false) || zdo.GetBool("dead", false))
                return new ServerSaddlebagAscensionResult { Success = false, Reason = "dead_or_untamed" };

            // Verify ownership
            long owner = zdo.GetLong("tm_owner", 0L);
            // The owner check is skipped when either the creature has no owner or the caller
            // passes player ID 0.
            if (owner != 0L && requestingPlayerId != 0L && owner != requestingPlayerId)
                return new ServerSaddlebagAscensionResult { Success = false, Reason = "not_owner" };

            int currentTier = zdo.GetInt("tm_tier_override", 0);
            if (currentTier == 0) currentTier = zdo.GetInt("tm_natural_tier", 1);
            // Only the exact from-tier qualifies. A creature that has moved past or has not
            // reached it gets tier_mismatch.
            if (currentTier != recipeFrom) return new ServerSaddlebagAscensionResult { Success = false, Reason = "tier_mismatch" };

            // Refuses while CompanionSaddlebagsSync reports the saddlebag as in use.
            if (CompanionSaddlebagsSync.IsInUseNetwork(zdo, 0L))
                return new ServerSaddlebagAscensionResult { Success = false, Reason = "saddlebag_in_use" };

            bool amIServer = ZNet.instance != null && ZNet.instance.IsServer();

            // Claim ZDO ownership to host before server-side inventory access/mutation
            if (!zdo.IsOwner())
            {
                // Only a server claims the ZDO. A non-server caller continues without ownership.
                if (amIServer)
                    zdo.SetOwner(ZDOMan.instance != null ? ZDOMan.GetSessionID() : 0L);
            }

            string invContents = zdo.GetString(ZDOVars.s_items, string.Empty);
            if (string.IsNullOrEmpty(invContents))
            {
                invContents = zdo.GetString(CompanionSaddlebagsSync.BackupSaddlebagsKey, string.Empty);
            }

            // An empty primary key and an empty backup key both lead to saddlebag_empty before any
            // state is written.
            if (string.IsNullOrEmpty(invContents))
                return new ServerSaddlebagAscensionResult { Success = false, Reason = "saddlebag_empty" };

            // A scratch inventory is used to edit the stacks. The result is written back to the
            // ZDO only inside the transaction below.
            Inventory inv = new Inventory("ServerSaddlebagTx", null, 10, 10);
            try
            {
                ZPackage pkg = new ZPackage(invContents);
                inv.Load(pkg);
            }
            catch (Exception ex)
            {
                return new ServerSaddlebagAscensionResult { Success = false, Reason = "corrupt_inventory: " + ex.Message };
            }

            // The first matching stack with at least one item is the one deducted.
            ItemDrop.ItemData targetElixir = null;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item == null || item.m_stack < 1) continue;
                if ((item.m_dropPrefab != null && item.m_dropPrefab.name == requiredElixirPrefab) ||
                    (item.m_shared != null && item.m_shared.m_name == requiredElixirPrefab))
                {
                    targetElixir = item;
                    break;
                }
            }

            if (targetElixir == null) return new ServerSaddlebagAscensionResult { Success = false, Reason = "elixir_not_found" };

            // Snapshot original state for transaction rollback
            string origInvContents = invContents;
            // Originals are kept in locals because this path does not use the Prev* ZDO keys. The
            // catch block restores from these values.
            int origTierOverride = currentTier;
            int origPoints = zdo.GetInt("tm_points", 0);
            int origTotal = zdo.GetInt("TM_TotalPointsEarned", 0);
            int origAward = zdo.GetInt("TM_AscendedTier_" + recipeTo, 0);
            string origHist = zdo.GetString("TM_EvolutionHistory", "");

            // Update user state & transaction state to Pending
            zdo.Set(CompanionSaddlebagsSync.KeySaddlebagUser, -1L); // Authoritative server
            // Timestamp in Unix milliseconds (UTC ticks divided by ticks per millisecond) stored
            // with the user marker. The user marker goes back to 0 both on commit and on rollback.
            zdo.Set(CompanionSaddlebagsSync.KeySaddlebagTime, DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond);
            zdo.Set(KeyAscensionTxState, (int)AscensionTxState.Pending);
            zdo.Set(KeyAscensionTxId, nonce);
            zdo.Set(KeyAscensionTxTier, recipeTo);

            try
            {
                // Deduct and persist inventory
                bool removed = inv.RemoveItem(targetElixir, 1);
                // Throwing here routes a failed deduction into the rollback block below.
                if (!removed) throw new InvalidOperationException("Failed to deduct elixir from saddlebag inventory.");

                ZPackage savePkg = new ZPackage();
                inv.Save(savePkg);
                // The re-serialized inventory is written to both the primary and the backup key so
                // they always agree after a deduction.
                string updatedContents = savePkg.GetBase64();
                zdo.Set(ZDOVars.s_items, updatedContents);
                zdo.Set(CompanionSaddlebagsSync.BackupSaddlebagsKey, updatedContents);

                // Apply tier, points & history
                zdo.Set("tm_tier_override", recipeTo);
                // The bonus is paid once per tier per creature. For example, with recipeTo 5 and
                // no earlier flag this adds 3. The flag set just below makes any later ascension
                // to tier 5 add 0.
                int bonusPoints = origAward == 1 ? 0 : GetBonusPointsForTier(recipeTo);
                zdo.Set("tm_points", origPoints + bonusPoints);
                zdo.Set("TM_TotalPointsEarned", origTotal + bonusPoints);
                zdo.Set("TM_AscendedTier_" + recipeTo, 1);
                // The entry has the form "[UTC time] from->to (Saddlebag)" and is appended with "
                // | " after any existing history.
                string historyEntry = string.Format("[{0:yyyy-MM-dd HH:mm}] {1}->{2} (Saddlebag)", DateTime.UtcNow, recipeFrom, recipeTo);
                string newHist = string.IsNullOrEmpty(origHist) ? historyEntry : origHist + " | " + historyEntry;
                zdo.Set("TM_EvolutionHistory", newHist);

                // Commit
                zdo.Set(KeyAscensionTxState, (int)AscensionTxState.Confirmed);
                // Confirmed is set before the user marker is cleared, so the transaction is
                // recorded as committed before the saddlebag is released.
                zdo.Set(CompanionSaddlebagsSync.KeySaddlebagUser, 0L);

                // Force propagation to all peers
                if (ZDOMan.instance != null) ZDOMan.instance.ForceSendZDO(zdo.m_uid);

                // A success result carries the new tier and the bonus actually paid, for the
                // caller's message.
                return new ServerSaddlebagAscensionResult { Success = true, Reason = "committed", NewTier = recipeTo, BonusPoints = bonusPoints };
            }
            catch (Exception ex)
            {
                // Rollback explicitly
                zdo.Set(ZDOVars.s_items, origInvContents);
                // Rollback restores both inventory keys, tier, points, total, flag and history
                // from the locals, then marks Aborted and releases the user marker.
                zdo.Set(CompanionSaddlebagsSync.BackupSaddlebagsKey, origInvContents);
                zdo.Set("tm_tier_override", origTierOverride);
                zdo.Set("tm_points", origPoints);
                zdo.Set("TM_TotalPointsEarned", origTotal);
                zdo.Set("TM_AscendedTier_" + recipeTo, origAward);
                zdo.Set("TM_EvolutionHistory", origHist);
                zdo.Set(KeyAscensionTxState, (int)AscensionTxState.Aborted);
                zdo.Set(CompanionSaddlebagsSync.KeySaddlebagUser, 0L);

                // The exception message is included in Reason so the client shows why the
                // transaction failed.
                return new ServerSaddlebagAscensionResult { Success = false, Reason = "exception: " + ex.Message };
            }
        }

        /// <summary>
        /// Server entry point for a saddlebag ascension from a remote client. The whole transaction
        /// runs here, and the client only applies visuals after the ack.
        /// </summary>
        private static void RPC_RequestSaddlebagAscension(long sender, ZPackage pkg)
        {
            if (pkg == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try
            {
                // Read order must match what ConfirmAscension writes for saddlebag requests:
                // ZDOID, player ID, elixir ID, from tier, to tier, nonce.
                ZDOID creatureId = pkg.ReadZDOID();
                long playerId = pkg.ReadLong();
                string requiredElixir = pkg.ReadString();
                int recipeFrom = pkg.ReadInt();
                int recipeTo = pkg.ReadInt();
                long nonce = pkg.ReadLong();

                if (ZDOMan.instance == null) return;
                // The sender must be verified as the claimed player before the player ID is passed
                // on as requestingPlayerId.
                if (!IsClaimedPlayer(sender, playerId))
                {
                    SendSaddlebagAscensionAck(sender, creatureId, nonce, false, 0, 0, "not_owner");
                    return;
                }
                ZDO zdo = ZDOMan.instance.GetZDO(creatureId);
                if (zdo == null)
                {
                    SendSaddlebagAscensionAck(sender, creatureId, nonce, false, 0, 0, "missing");
                    return;
                }

                // Every outcome, success or failure, is returned to the sender with the same nonce
                // so the client can clear its pending entry.
                ServerSaddlebagAscensionResult result = ExecuteServerSaddlebagAscensionInternal(
                    zdo, playerId, requiredElixir, recipeFrom, recipeTo, nonce);

                SendSaddlebagAscensionAck(sender, creatureId, nonce, result.Success, result.NewTier, result.BonusPoints, result.Reason);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[TameMate] RPC_RequestSaddlebagAscension error: " + ex.Message);
            }
        }

        /// <summary>
        /// Package field order (ZDOID, nonce, success, new tier, bonus, reason) must match what
        /// RPC_AckSaddlebagAscension reads.
        /// </summary>
        private static void SendSaddlebagAscensionAck(long targetPeer, ZDOID creatureId, long nonce, bool success, int newTier, int bonusPoints, string reason)
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(creatureId);
            pkg.Write(nonce);
            pkg.Write(success);
            pkg.Write(newTier);
            pkg.Write(bonusPoints);
            pkg.Write(reason ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(targetPeer, RpcAckSaddlebagAscension, pkg);
        }

        /// <summary>
        /// Client side of a saddlebag transaction. The ZDO change is already done on the server, so
        /// this only refreshes the local creature and informs the player.
        /// </summary>
        private static void RPC_AckSaddlebagAscension(long sender, ZPackage pkg)
        {
            if (pkg == null) return;
            try
            {
                ZDOID creatureId = pkg.ReadZDOID();
                long nonce = pkg.ReadLong();
                bool success = pkg.ReadBool();
                int newTier = pkg.ReadInt();
                int bonusPoints = pkg.ReadInt();
                string reason = pkg.ReadString();

                PendingAscensionRequest pending;
                // Acks without a matching pending entry or with a different nonce are dropped.
                if (!s_pendingSaddlebagRequests.TryGetValue(creatureId, out pending)) return;
                if (pending.Nonce != nonce) return;

                // The entry is removed before any handling, so a duplicate ack does nothing.
                s_pendingSaddlebagRequests.Remove(creatureId);

                if (success)
                {
                    // When the stored target reference is null, every loaded character is searched
                    // for the creature's ZDOID. If none matches, no local refresh happens.
                    Character target = pending.Data != null ? pending.Data.Target : null;
                    if (target == null)
                    {
                        foreach (Character c in Character.GetAllCharacters())
                        {
                            if (c != null && c.GetZDOID() == creatureId)
                            {
                                target = c;
                                break;
                            }
                        }
                    }

                    if (target != null)
                    {
                        // The tier and scale are applied locally from the acked tier so the loaded
                        // creature matches the new ZDO values.
                        if (s_setTierOverride != null) s_setTierOverride(target, newTier);
                        if (s_ensureTierHealthAndScale != null) s_ensureTierHealthAndScale(target, true);

                        // Read after rescaling, so this is already the new maximum despite the
                        // name. Current health keeps the ratio from the preview: a 600 maximum at
                        // ratio 0.5 gives 300.
                        float oldMax = target.GetMaxHealth();
                        float hpr = pending.Data.HealthRatio;
                        // The lower bound of 1 keeps a creature at a near-zero ratio from being
                        // set to 0 health. For example, ratio 0.001 on 500 gives 0.5, raised to 1.
                        float newCurrent = Mathf.Clamp(oldMax * hpr, 1f, oldMax);
                        target.SetHealth(newCurrent);

                        try
                        {
                            // Sound and aura are optional, and their exceptions are swallowed so
                            // they cannot stop the message.
                            if (s_emitAudio != null) s_emitAudio(0);
                        }
                        catch { }

                        try
                        {
                            if (s_refreshVisualAura != null) s_refreshVisualAura(target);
                        }
                        catch { }

                        // Falls back to "Tier N" text when the badge delegate is missing.
                        string tBadge = s_getTierBadge != null ? s_getTierBadge(target) : ("Tier " + newTier);
                        string msg = string.Format(ModLanguage.IsEnglish ? "¡{0} has ascended to {1} (Server Custody)!\nHealth: {2:F0}/{3:F0} ({4:F0}%)\n{5}" : "¡{0} ha ascendido a {1} (Custodia del Servidor)!\nSalud: {2:F0}/{3:F0} ({4:F0}%)\n{5}",
                            target.GetHoverName(), tBadge, newCurrent, oldMax, hpr * 100f, bonusPoints > 0
                                ? (ModLanguage.IsEnglish ? string.Format("Points gained: +{0} (Press U to assign)", bonusPoints) : string.Format("Puntos ganados: +{0} (Pulsa U para asignar)", bonusPoints))
                                : (ModLanguage.IsEnglish ? "Points preserved." : "Puntos preservados."));

                        // The message goes only to the player stored with the request.
                        if (pending.Data != null && pending.Data.Player != null)
                        {
                            pending.Data.Player.Message(MessageHud.MessageType.Center, msg);
                        }
                    }
                }
                else
                {
                    // Failure text follows the same reason mapping as the host branch in
                    // ConfirmAscension. Any other reason is appended raw.
                    string msg = (ModLanguage.IsEnglish ? "Server ascension failed: " : "Fallo en ascensión por servidor: ") + reason;
                    if (reason == "saddlebag_in_use")
                    {
                        msg = ModLanguage.IsEnglish ? "Saddlebags are being used by another player." : "Las alforjas están siendo utilizadas por otro jugador.";
                    }
                    else if (reason == "elixir_not_found")
                    {
                        msg = ModLanguage.IsEnglish ? "Required elixir not found in saddlebags." : "No se encontró el elixir requerido en las alforjas.";
                    }
                    else if (reason == "not_owner")
                    {
                        msg = ModLanguage.IsEnglish ? "Only the rightful master can ascend this creature." : "Solo el amo legítimo puede ascender a esta criatura.";
                    }

                    if (pending.Data != null && pending.Data.Player != null)
                    {
                        pending.Data.Player.Message(MessageHud.MessageType.Center, msg);
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[TameMate] RPC_AckSaddlebagAscension error: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends only from a non-server peer. On a host or in single player it does nothing, and
        /// the host's own path sets the state directly.
        /// </summary>
        public static void SendConfirm(ZDOID creatureId, long playerId, long nonce, int newTier)
        {
            if (ZNet.instance != null && !ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(creatureId);
                pkg.Write(playerId);
                pkg.Write(nonce);
                pkg.Write(newTier);
                // Addressed with peer ID 0. The confirm handler acts only where ZNet reports a
                // server.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcConfirmAscension, pkg);
            }
        }

        /// <summary>
        /// Same conditions as SendConfirm. The abort handler then rolls back the server snapshot
        /// for this nonce.
        /// </summary>
        public static void SendAbort(ZDOID creatureId, long playerId, long nonce, string reason)
        {
            if (ZNet.instance != null && !ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(creatureId);
                pkg.Write(playerId);
                pkg.Write(nonce);
                pkg.Write(reason ?? "");
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcAbortAscension, pkg);
            }
        }

        /// <summary>
        /// True for a networked peer that is not the server, which is the case that must go through
        /// RPCs.
        /// </summary>
        public static bool IsRemoteClient()
        {
            return ZNet.instance != null && !ZNet.instance.IsServer();
        }

        /// <summary>
        /// True when there is no network instance, or on a server that is not dedicated, meaning a
        /// host with a local player. A dedicated server and a client both get false.
        /// </summary>
        public static bool IsLocalAuthority()
        {
            return ZNet.instance == null || (ZNet.instance.IsServer() && !ZNet.instance.IsDedicated());
        }

        /// <summary>
        /// Clears the lock fields on the local ZDO and, on a client, also asks the server to clear
        /// them.
        /// </summary>
        public static void ReleaseLock(Character target, Player player)
        {
            if (target == null) return;
            ZNetView netView = target.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid()) return;
            ZDO zdo = netView.GetZDO();
            if (zdo == null) return;

            // The requester is the given player, or else the local player, or else 0.
            long requestor = player != null ? player.GetPlayerID() : (Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L);
            long currentLock = zdo.GetLong(KeyAscensionLock, 0L);

            // Refuses to clear a live lock held by another player. A requester of 0 or an already
            // free lock skips this check.
            if (requestor != 0L && currentLock != 0L && currentLock != requestor)
            {
                return;
            }

            zdo.Set(KeyAscensionLock, 0L);
            zdo.Set(KeyAscensionTime, 0L);
            zdo.Set(KeyAscensionSession, 0L);

            // Only a non-server peer forwards the release. The server handler then checks the
            // stored session.
            if (ZNet.instance != null && !ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(zdo.m_uid);
                pkg.Write(requestor);
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcReleaseAscensionLock, pkg);
            }
        }

        /// <summary>
        /// Binds core delegates, registers RPCs, installs the prefixes and modal input, and creates
        /// the persistent GUI object, in that order. Any failure undoes all of it, including every
        /// patch on this Harmony instance, and rethrows.
        /// </summary>
        public static void Init(Harmony harmony, Type coreType)
        {
            // Does nothing once already active, so a second call does not patch twice.
            if (Active) return;
            GameObject modalGo = null;

            try
            {
                if (coreType == null) throw new ArgumentNullException(nameof(coreType));

                BindCoreDelegates(coreType.Assembly);
                EnsureRpcsRegistered();

                // TryItem must match this exact signature, including the by-ref bool. If it is
                // missing, Init fails and nothing stays installed.
                MethodInfo tryItem = AccessTools.Method(typeof(AscensionRuntime0736), nameof(AscensionRuntime0736.TryItem), new Type[] { typeof(Player), typeof(Character), typeof(ItemDrop.ItemData), typeof(bool).MakeByRefType() });
                if (tryItem == null) throw new MissingMethodException(typeof(AscensionRuntime0736).FullName, nameof(AscensionRuntime0736.TryItem));
                HarmonyMethod tryItemPrefix = new HarmonyMethod(AccessTools.Method(typeof(EvolutionAscensionEngine), nameof(TryItem_Prefix)));
                harmony.Patch(tryItem, prefix: tryItemPrefix);

                // TryInventory is optional. Without it, saddlebag-only ascension cannot start from
                // an inventory attempt.
                MethodInfo tryInv = AccessTools.Method(typeof(AscensionRuntime0736), nameof(AscensionRuntime0736.TryInventory), new Type[] { typeof(Player), typeof(Character) });
                if (tryInv != null)
                {
                    HarmonyMethod tryInvPrefix = new HarmonyMethod(AccessTools.Method(typeof(EvolutionAscensionEngine), nameof(TryInventory_Prefix)));
                    harmony.Patch(tryInv, prefix: tryInvPrefix);
                }

                AscensionModalInput.Install(harmony);

                // The host object survives scene loads, so the modal's component stays alive
                // across loading screens.
                modalGo = new GameObject("TameMate_EvolutionPreviewModal");
                modalGo.AddComponent<EvolutionPreviewModalComponent>();
                UnityEngine.Object.DontDestroyOnLoad(modalGo);

                // Set only after every step above succeeded.
                Active = true;
            }
            catch
            {
                Active = false;
                CloseModal();
                ClearCoreBindings();
                if (modalGo != null)
                    UnityEngine.Object.Destroy(modalGo);
                // UnpatchSelf removes every patch registered under this Harmony instance's ID,
                // including patches installed elsewhere with the same instance.
                if (harmony != null) harmony.UnpatchSelf();
                throw;
            }
        }

        /// <summary>
        /// Looks up a core type by full name and throws TypeLoadException when it is absent, so
        /// Init fails early.
        /// </summary>
        private static Type RequireCoreType(Assembly asm, string name)
        {
            var type = asm.GetType(name);
            return type ?? throw new TypeLoadException("Ascension core type missing: " + name);
        }

        /// <summary>
        /// Finds a static method, public or not, with exactly these parameter types and requires
        /// this exact return type. Anything else throws MissingMethodException.
        /// </summary>
        private static MethodInfo RequireCoreMethod(Type type, string name, Type result, params Type[] parameters)
        {
            var m = type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, parameters, null);
            if (m == null || m.ReturnType != result)
                throw new MissingMethodException(type.FullName, name + " (expected static " + result.Name + ")");
            return m;
        }

        /// <summary>
        /// Lists only the required delegates. Sound and aura are optional, and their absence never
        /// blocks ascension.
        /// </summary>
        private static bool CoreBindingsReady()
        {
            return s_getTier != null && s_getTierBadge != null && s_getTierHpMult != null
                && s_getTierDmgMult != null && s_getTierDmgRed != null && s_getTierSpeedMult != null
                && s_ensureTierHealthAndScale != null && s_getOwner != null && s_getPoints != null
                && s_getStat != null && s_setTierOverride != null;
        }

        private static void ClearCoreBindings()
        {
            s_getTier = null; s_getTierBadge = null; s_getTierHpMult = null;
            s_getTierDmgMult = null; s_getTierDmgRed = null; s_getTierSpeedMult = null;
            s_ensureTierHealthAndScale = null; s_getOwner = null; s_getPoints = null;
            s_getStat = null; s_setTierOverride = null; s_emitAudio = null; s_refreshVisualAura = null;
        }

        /// <summary>
        /// All fields are cleared first, and the required delegates are built into locals and
        /// assigned only after every one succeeds. A failure partway therefore leaves no required
        /// binding set.
        /// </summary>
        private static void BindCoreDelegates(Assembly asm)
        {
            ClearCoreBindings();
            Type engine = RequireCoreType(asm, "TameMate.SupremeTierEngine");
            Type compState = RequireCoreType(asm, "TameMate.CompanionState");
            Type tierEnum = RequireCoreType(asm, "TameMate.CreatureTier");
            Type statEnum = RequireCoreType(asm, "TameMate.CompanionStat");

            // The compiled lambdas below convert between int and these types, which works only
            // while both are enums.
            if (!tierEnum.IsEnum || !statEnum.IsEnum) throw new NotSupportedException("Ascension core enum contract changed");

            var cParam = System.Linq.Expressions.Expression.Parameter(typeof(Character), "c");
            var iParam = System.Linq.Expressions.Expression.Parameter(typeof(int), "i");

            // GetTier returns the tier enum, so the call is wrapped in a conversion to int before
            // it is compiled into Func<Character, int>.
            var getTierExpr = System.Linq.Expressions.Expression.Convert(System.Linq.Expressions.Expression.Call(RequireCoreMethod(engine, "GetTier", tierEnum, typeof(Character)), cParam), typeof(int));
            Func<Character, int> getTier = System.Linq.Expressions.Expression.Lambda<Func<Character, int>>(getTierExpr, cParam).Compile();
            // Methods whose signatures already match the delegate type are bound directly with
            // CreateDelegate, without compiling an expression.
            Func<Character, string> getTierBadge = (Func<Character, string>)Delegate.CreateDelegate(typeof(Func<Character, string>), RequireCoreMethod(engine, "GetTierBadge", typeof(string), typeof(Character)));

            // The four tier multiplier lookups take the tier enum, so each lambda converts its int
            // argument to that enum before the call.
            var getHpMultExpr = System.Linq.Expressions.Expression.Call(RequireCoreMethod(engine, "GetTierHealthMultiplier", typeof(float), tierEnum), System.Linq.Expressions.Expression.Convert(iParam, tierEnum));
            Func<int, float> getHpMult = System.Linq.Expressions.Expression.Lambda<Func<int, float>>(getHpMultExpr, iParam).Compile();

            var getDmgMultExpr = System.Linq.Expressions.Expression.Call(RequireCoreMethod(engine, "GetTierDamageMultiplier", typeof(float), tierEnum), System.Linq.Expressions.Expression.Convert(iParam, tierEnum));
            Func<int, float> getDmgMult = System.Linq.Expressions.Expression.Lambda<Func<int, float>>(getDmgMultExpr, iParam).Compile();

            var getDmgRedExpr = System.Linq.Expressions.Expression.Call(RequireCoreMethod(engine, "GetTierDamageReduction", typeof(float), tierEnum), System.Linq.Expressions.Expression.Convert(iParam, tierEnum));
            Func<int, float> getDmgRed = System.Linq.Expressions.Expression.Lambda<Func<int, float>>(getDmgRedExpr, iParam).Compile();

            var getSpeedMultExpr = System.Linq.Expressions.Expression.Call(RequireCoreMethod(engine, "GetTierSpeedMultiplier", typeof(float), tierEnum), System.Linq.Expressions.Expression.Convert(iParam, tierEnum));
            Func<int, float> getSpeedMult = System.Linq.Expressions.Expression.Lambda<Func<int, float>>(getSpeedMultExpr, iParam).Compile();

            Action<Character, bool> ensureScale = (Action<Character, bool>)Delegate.CreateDelegate(typeof(Action<Character, bool>), RequireCoreMethod(engine, "EnsureTierHealthAndScale", typeof(void), typeof(Character), typeof(bool)));

            Func<Character, long> getOwner = (Func<Character, long>)Delegate.CreateDelegate(typeof(Func<Character, long>), RequireCoreMethod(compState, "Owner", typeof(long), typeof(Character)));
            Func<Character, int> getPoints = (Func<Character, int>)Delegate.CreateDelegate(typeof(Func<Character, int>), RequireCoreMethod(compState, "Points", typeof(int), typeof(Character)));
            Action<Character, int> setTierOverride = (Action<Character, int>)Delegate.CreateDelegate(typeof(Action<Character, int>), RequireCoreMethod(compState, "SetTierOverride", typeof(void), typeof(Character), typeof(int)));
            
            // Stat takes the stat enum, so the lambda converts its int argument before the call.
            // OpenPreviewModal calls it with indices 0 to 5.
            var sParam = System.Linq.Expressions.Expression.Parameter(typeof(int), "s");
            var getStatMethod = RequireCoreMethod(compState, "Stat", typeof(int), typeof(Character), statEnum);
            var getStatBody = System.Linq.Expressions.Expression.Call(getStatMethod, cParam, System.Linq.Expressions.Expression.Convert(sParam, statEnum));
            Func<Character, int, int> getStat = System.Linq.Expressions.Expression.Lambda<Func<Character, int, int>>(getStatBody, cParam, sParam).Compile();

            // Assigned together only after every required lookup and compile above succeeded.
            s_getTier = getTier;
            s_getTierBadge = getTierBadge;
            s_getTierHpMult = getHpMult;
            s_getTierDmgMult = getDmgMult;
            s_getTierDmgRed = getDmgRed;
            s_getTierSpeedMult = getSpeedMult;
            s_ensureTierHealthAndScale = ensureScale;
            s_getOwner = getOwner;
            s_getPoints = getPoints;
            s_setTierOverride = setTierOverride;
            s_getStat = getStat;

            // Optional sound and aura bindings. Any failure here is logged and leaves those
            // delegates null, and ascension still works.
            try
            {
                Type whistleAudioType = asm.GetType("TameMate.WhistleAudio");
                Type whistleKindType = asm.GetType("TameMate.WhistleKind");
                if (whistleAudioType != null && whistleKindType != null && whistleKindType.IsEnum && Enum.IsDefined(whistleKindType, "Confirm"))
                {
                    // The whistle kind is a compiled-in constant, so the lambda's int parameter
                    // does not affect which sound plays.
                    var emitAudioBody = System.Linq.Expressions.Expression.Call(RequireCoreMethod(whistleAudioType, "Emit", typeof(void), whistleKindType), System.Linq.Expressions.Expression.Constant(Enum.Parse(whistleKindType, "Confirm"), whistleKindType));
                    s_emitAudio = System.Linq.Expressions.Expression.Lambda<Action<int>>(emitAudioBody, iParam).Compile();
                }

                Type tierVisualAuraType = asm.GetType("TameMate.TierVisualAura");
                if (tierVisualAuraType != null)
                {
                    // Ensure must be static and return the aura type, otherwise RequireCoreMethod
                    // throws into the catch below. RefreshVisuals must be a parameterless instance
                    // method returning void.
                    MethodInfo ensureAura = RequireCoreMethod(tierVisualAuraType, "Ensure", tierVisualAuraType, typeof(Character));
                    MethodInfo refresh = tierVisualAuraType.GetMethod("RefreshVisuals", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                    if (refresh != null && refresh.ReturnType == typeof(void))
                    {
                        // Invokes by reflection on every refresh and swallows all errors, so a
                        // failing aura cannot break an ascension.
                        s_refreshVisualAura = (Character c) =>
                        {
                            try
                            {
                                object aura = ensureAura.Invoke(null, new object[] { c });
                                if (aura != null)
                                {
                                    refresh.Invoke(aura, null);
                                }
                            }
                            catch { }
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[TameMate] Optional ascension presentation unavailable: " + ex.Message);
            }
        }

        /// <summary>
        /// Calculates bonus runic points granted to a creature after ascending.
        /// Tier 2 -> +1, Tier 3 -> +2, Tier 4 -> +2, Tier 5 -> +3, Tier 6 -> +3, Tier 7 -> +4, Tier 8 -> +4, Tier 10 -> +5, any other tier -> +1.
        /// </summary>
        public static int GetBonusPointsForTier(int toTier)
        {
            // Used for the preview in OpenPreviewModal and at commit in the saddlebag path. Both
            // pay 0 instead when the tier's ascended flag is already 1.
            switch (toTier)
            {
                case 2: return 1;
                case 3: return 2;
                case 4: return 2;
                case 5: return 3;
                case 6: return 3;
                case 7: return 4;
                case 8: return 4;
                case 10: return 5;
                default: return 1;
            }
        }

        /// <summary>
        /// Harmony prefix. Returning true lets the original TryInventory run; returning false skips
        /// it and returns __result. It takes over only when the elixir for the next tier exists
        /// solely in the creature's saddlebag.
        /// </summary>
        public static bool TryInventory_Prefix(Player player, Character target, ref bool __result)
        {
            // Before Init completes, or when core bindings are missing, the original method always
            // runs.
            if (!Active || !CoreBindingsReady()) return true;
            if (player == null || player != Player.m_localPlayer || target == null || !target.IsTamed()) return true;

            int currentTier = s_getTier != null ? s_getTier(target) : 1;
            // The recipe for the creature's next tier. With no next recipe, for example at the
            // highest tier, the original method runs.
            AscensionRecipe0736 expectedRecipe = AscensionCatalogue0736.Next(currentTier);
            if (expectedRecipe == null) return true;

            bool hasDirect = false;
            var items = player.GetInventory().GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item != null && item.m_stack >= 1 && item.m_dropPrefab != null)
                {
                    string itemPrefab = item.m_dropPrefab.name;
                    // Any catalogue elixir in the personal inventory makes this prefix step aside
                    // and run the original method.
                    if (itemPrefab == expectedRecipe.Id || AscensionCatalogue0736.Find(itemPrefab) != null)
                    {
                        hasDirect = true;
                        break;
                    }
                }
            }

            if (hasDirect) return true;

            ZNetView nv = target.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return true;
            ZDO zdo = nv.GetZDO();
            if (zdo == null) return true;

            // Only the expected recipe's elixir is searched in the saddlebag, not every catalogue
            // elixir.
            if (HasElixirInSaddlebag(zdo, expectedRecipe.Id))
            {
                long targetOwner = s_getOwner != null ? s_getOwner(target) : 0L;
                if (targetOwner != 0L && targetOwner != player.GetPlayerID())
                {
                    player.Message(MessageHud.MessageType.Center, ModLanguage.IsEnglish ? "Only the rightful master of this creature can grant it ascension." : "Solo el amo legítimo de esta criatura puede administrarle la ascensión.");
                    // A non-owner is told so and the original is skipped with a false result.
                    __result = false;
                    return false;
                }

                // Opens the preview in saddlebag mode with no item. Returning true as the result
                // marks the attempt as handled.
                OpenPreviewModal(player, target, expectedRecipe, null, true);
                __result = true;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Harmony prefix. result is the original's by-ref bool argument and __result its return
        /// value. It returns true only for items that are neither catalogue nor retired elixirs;
        /// every elixir is handled here and the original is skipped.
        /// </summary>
        public static bool TryItem_Prefix(Player player, Character target, ItemDrop.ItemData item, ref bool result, ref bool __result)
        {
            if (!Active || !CoreBindingsReady()) return true;

            string itemPrefab = item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            AscensionRecipe0736 recipe = AscensionCatalogue0736.Find(itemPrefab);
            // Unknown and non-elixir items pass straight to the original.
            if (recipe == null && !AscensionCatalogue0736.Retired(itemPrefab)) return true;

            // From here on the original never runs and both outputs report true, so even a
            // rejected elixir counts as handled.
            result = true;
            __result = true;
            // These checks return without a message: not the local player, no target, untamed
            // target or empty stack.
            if (player == null || player != Player.m_localPlayer || target == null || !target.IsTamed() || item.m_stack < 1) return false;

            // A retired elixir has no recipe, so the player is only told it is retired.
            if (recipe == null)
            {
                player.Message(MessageHud.MessageType.Center, ModLanguage.IsEnglish ? "This elixir is retired. Cataclysmic and Undead are obtained via special appearances." : "Este elixir está retirado. Cataclísmico y No-muerto se obtienen por sus apariciones especiales.");
                return false;
            }

            int tier = s_getTier != null ? s_getTier(target) : 1;
            // The catalogue decides whether this recipe applies at the creature's current tier. If
            // not, the player sees the required tier and nothing changes.
            if (!AscensionCatalogue0736.Allowed(tier, recipe))
            {
                player.Message(MessageHud.MessageType.Center, ModLanguage.IsEnglish ? string.Format("This elixir requires Tier {0} ({1}). Your companion retains its state.", recipe.From, recipe.Tier) : string.Format("Este elixir requiere Tier {0} ({1}). Tu criatura conserva su estado.", recipe.From, recipe.Tier));
                return false;
            }

            long targetOwner = s_getOwner != null ? s_getOwner(target) : 0L;
            if (targetOwner != 0L && targetOwner != player.GetPlayerID())
            {
                player.Message(MessageHud.MessageType.Center, ModLanguage.IsEnglish ? "Only the rightful master of this creature can grant it ascension." : "Solo el amo legítimo de esta criatura puede administrarle la ascensión.");
                return false;
            }

            // Without a valid network view there is no ZDO to lock or mutate, so no preview opens.
            ZNetView nv = target.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return false;

            OpenPreviewModal(player, target, recipe, item);
            return false;
        }

        /// <summary>
        /// Builds the preview: it reads current health, tier multipliers, allocated and free
        /// points, and whether the tier bonus was already paid, then stores it all as the single
        /// pending modal and takes input focus.
        /// </summary>
        public static void OpenPreviewModal(Player player, Character target, AscensionRecipe0736 recipe, ItemDrop.ItemData item, bool fromSaddlebag = false)
        {
            if (!Active || !CoreBindingsReady()) return;

            int oldTier = s_getTier != null ? s_getTier(target) : 1;
            int newTier = recipe.To;

            // 1. Collect current values
            float oldMaxHp = target.GetMaxHealth();
            float oldHp = target.GetHealth();
            // The health ratio is clamped to 0..1, and the divisor is at least 1 so a zero maximum
            // cannot divide by zero. For example, 300 of 400 gives 0.75.
            float hpRatio = Mathf.Clamp01(oldHp / Mathf.Max(1f, oldMaxHp));

            // 2. Multipliers status & projections
            float oldHpMult = s_getTierHpMult != null ? s_getTierHpMult(oldTier) : 1f;
            // The fallback constants apply only when a delegate is missing, and this method
            // returns above unless all required delegates are bound.
            float newHpMult = s_getTierHpMult != null ? s_getTierHpMult(newTier) : 1.35f;

            // The base health is recovered by dividing out the old multiplier, then the new one is
            // applied. For example, 400 at ×1.2 gives 333.3 base, and ×1.5 gives a 500 estimate.
            // Multipliers at or below 0.01 skip the division.
            float baseMaxHp = oldHpMult > 0.01f ? (oldMaxHp / oldHpMult) : oldMaxHp;
            float newMaxHp = baseMaxHp * newHpMult;

            float oldDmgMult = s_getTierDmgMult != null ? s_getTierDmgMult(oldTier) : 1f;
            float newDmgMult = s_getTierDmgMult != null ? s_getTierDmgMult(newTier) : 1.25f;

            float oldDmgRed = s_getTierDmgRed != null ? s_getTierDmgRed(oldTier) : 0f;
            float newDmgRed = s_getTierDmgRed != null ? s_getTierDmgRed(newTier) : 0.05f;

            float oldSpeedMult = s_getTierSpeedMult != null ? s_getTierSpeedMult(oldTier) : 1f;
            float newSpeedMult = s_getTierSpeedMult != null ? s_getTierSpeedMult(newTier) : 1.05f;

            // 3. Points allocated and total points available
            int spentPoints = 0;
            if (s_getStat != null)
            {
                try
                {
                    // Sums stat indices 0 to 5. An exception stops the sum where it is and keeps
                    // the partial total.
                    for (int stat = 0; stat <= 5; stat++)
                    {
                        spentPoints += s_getStat(target, stat);
                    }
                }
                catch { }
            }

            int availablePoints = s_getPoints != null ? s_getPoints(target) : 0;

            ZNetView nv = target.GetComponent<ZNetView>();
            // A tier already paid shows a bonus of 0, the same rule PerformAtomicAscension applies
            // at commit.
            bool alreadyAscended = nv != null && nv.IsValid() && (nv.GetZDO().GetInt("TM_AscendedTier_" + newTier, 0) == 1);
            int bonusPoints = alreadyAscended ? 0 : GetBonusPointsForTier(newTier);

            // A fresh preview always starts scrolled to the top.
            s_modalScrollPosition = Vector2.zero;

            s_pendingModal = new AscensionPendingData
            {
                Player = player,
                Target = target,
                Recipe = recipe,
                Item = item,
                FromSaddlebag = fromSaddlebag,
                OldTier = oldTier,
                NewTier = newTier,
                OldMaxHp = oldMaxHp,
                NewMaxHpEstimated = newMaxHp,
                HealthRatio = hpRatio,
                OldDmgMult = oldDmgMult,
                NewDmgMult = newDmgMult,
                OldDmgRed = oldDmgRed,
                NewDmgRed = newDmgRed,
                OldSpeedMult = oldSpeedMult,
                NewSpeedMult = newSpeedMult,
                SpentPoints = spentPoints,
                AvailablePoints = availablePoints,
                BonusPoints = bonusPoints,
                TargetName = target.GetHoverName(),
                TargetSpecies = target.m_name,
                Level = target.GetLevel(),
                Stars = Mathf.Max(0, target.GetLevel() - 1)
            };
            // Input capture starts only after the data is stored, so the modal's input handling
            // sees an open modal.
            AscensionModalInput.Acquire(player);
        }

        /// <summary>
        /// The single exit from the modal. It drops the pending data, resets scrolling and releases
        /// input capture.
        /// </summary>
        public static void CloseModal()
        {
            s_pendingModal = null;
            s_modalScrollPosition = Vector2.zero;
            AscensionModalInput.Release();
        }

        public static bool IsModalOpen => s_pendingModal != null;

        /// <summary>
        /// Closes the modal when the engine is inactive, the player changed, died or is
        /// teleporting, or the target died. Otherwise it keeps the cursor visible and closes on
        /// Escape.
        /// </summary>
        public static void UpdateModalInput()
        {
            var data = s_pendingModal;
            if (data == null) return;

            if (!Active
                || data.Player == null || data.Player != Player.m_localPlayer
                || data.Player.IsDead() || data.Player.IsTeleporting()
                || data.Target == null || data.Target.IsDead())
            {
                CloseModal();
                return;
            }

            AscensionModalInput.ShowCursor();
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                CloseModal();
            }
        }

        /// <summary>
        /// Chooses the transaction path by network role after checking everything again.
        /// </summary>
        public static void ConfirmAscension()
        {
            if (s_pendingModal == null) return;
            var data = s_pendingModal;
            // The modal closes before any work is done, so a second confirm click finds no pending
            // data and does nothing.
            CloseModal();

            if (data.Player == null || data.Target == null || data.Target.IsDead()) return;

            if (!Active || !CoreBindingsReady())
            {
                UnityEngine.Debug.LogWarning("[TameMate] Ascension not confirmed: core bindings unavailable; elixir retained.");
                return;
            }

            // Final precondition re-validation before any mutation or RPC sending
            if (data.Player != Player.m_localPlayer || !data.Target.IsTamed() || data.Recipe == null
                || !AscensionCatalogue0736.Allowed(s_getTier(data.Target), data.Recipe))
            {
                // The tier is re-read here because it may have changed while the modal was open. A
                // mismatch, an untamed target or a different local player ends the attempt
                // silently.
                return;
            }

            // Ownership is checked again at confirm time because it may have changed after the
            // preview opened.
            long targetOwner = s_getOwner(data.Target);
            if (targetOwner != 0L && targetOwner != data.Player.GetPlayerID())
            {
                data.Player.Message(MessageHud.MessageType.Center, ModLanguage.IsEnglish ? "Only the rightful master of this creature can grant it ascension." : "Solo el amo legítimo de esta criatura puede administrarle la ascensión.");
                return;
            }

            ZNetView nv = data.Target.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;

            ZDO zdo = nv.GetZDO();
            if (zdo == null) return;

            // A personal-inventory ascension needs the exact item object from the preview to still
            // be in the inventory. Saddlebag ascensions are checked on the saddlebag side.
            if (!data.FromSaddlebag)
            {
                if (data.Item == null || !data.Player.GetInventory().GetAllItems().Contains(data.Item))
                {
                    data.Player.Message(MessageHud.MessageType.Center, ModLanguage.IsEnglish ? "Required elixir not found in inventory." : "No se encontró el elixir requerido en el inventario.");
                    return;
                }
            }

            // Registers again in case the RPC instance changed since Init.
            EnsureRpcsRegistered();
            bool multiplayerClient = IsRemoteClient();
            bool isLocalOrMpHost = IsLocalAuthority();

            // A saddlebag request, or a missing item, takes the saddlebag path.
            if (data.FromSaddlebag || data.Item == null)
            {
                // Saddlebag Ascension always goes through the server to guarantee atomic inventory handling / ZDO pin
                if (isLocalOrMpHost)
                {
                    // Host / LAN Host / SP executes locally
                    ServerSaddlebagAscensionResult result = ExecuteServerSaddlebagAscensionInternal(
                        zdo, data.Player.GetPlayerID(), data.Recipe.Id, data.Recipe.From, data.Recipe.To, ++s_nextNonce);

                    // Reached only on a host or in single player, which runs the saddlebag
                    // transaction itself with a fresh nonce. On success, the tier, scale, health
                    // ratio, sound and aura are applied to the loaded creature as
                    // RPC_AckSaddlebagAscension does on a client.
                    if (result.Success)
                    {
                        if (s_setTierOverride != null) s_setTierOverride(data.Target, result.NewTier);
                        if (s_ensureTierHealthAndScale != null) s_ensureTierHealthAndScale(data.Target, true);

                        // Read after the rescale, so this is the new maximum. Clamping keeps the
                        // creature at 1 health or more, as on the client path.
                        float oldMax = data.Target.GetMaxHealth();
                        float hpr = data.HealthRatio;
                        float newCurrent = Mathf.Clamp(oldMax * hpr, 1f, oldMax);
                        data.Target.SetHealth(newCurrent);

                        try { if (s_emitAudio != null) s_emitAudio(0); } catch { }
                        try { if (s_refreshVisualAura != null) s_refreshVisualAura(data.Target); } catch { }

                        string tBadge = s_getTierBadge != null ? s_getTierBadge(data.Target) : ("Tier " + result.NewTier);
                        string msg = string.Format(ModLanguage.IsEnglish ? "¡{0} has ascended to {1} (Saddlebag Custody)!\nHealth: {2:F0}/{3:F0} ({4:F0}%)\n{5}" : "¡{0} ha ascendido a {1} (Custodia de Alforjas)!\nSalud: {2:F0}/{3:F0} ({4:F0}%)\n{5}",
                            data.Target.GetHoverName(), tBadge, newCurrent, oldMax, hpr * 100f, result.BonusPoints > 0
                                ? (ModLanguage.IsEnglish ? string.Format("Points gained: +{0} (Press U to assign)", result.BonusPoints) : string.Format("Puntos ganados: +{0} (Pulsa U para asignar)", result.BonusPoints))
                                : (ModLanguage.IsEnglish ? "Points preserved." : "Puntos preservados."));
                        data.Player.Message(MessageHud.MessageType.Center, msg);
                    }
                    else
                    {
                        // Failure reasons use the same mapping as RPC_AckSaddlebagAscension;
                        // unknown reasons are appended raw.
                        string msg = (ModLanguage.IsEnglish ? "Saddlebag ascension failed: " : "Fallo en ascensión desde alforjas: ") + result.Reason;
                        if (result.Reason == "saddlebag_in_use")
                        {
                            msg = ModLanguage.IsEnglish ? "Saddlebags are being used by another player." : "Las alforjas están siendo utilizadas por otro jugador.";
                        }
                        else if (result.Reason == "elixir_not_found")
                        {
                            msg = ModLanguage.IsEnglish ? "Required elixir not found in saddlebags." : "No se encontró el elixir requerido en las alforjas.";
                        }
                        else if (result.Reason == "not_owner")
                        {
                            msg = ModLanguage.IsEnglish ? "Only the rightful master can ascend this creature." : "Solo el amo legítimo puede ascender a esta criatura.";
                        }
                        data.Player.Message(MessageHud.MessageType.Center, msg);
                    }
                    return;
                }

                // Dedicated client: route server-side to avoid exploits
                long nonce = ++s_nextNonce;
                // The pending entry is stored before the RPC is sent, so an ack arriving right
                // away still finds a match.
                s_pendingSaddlebagRequests[zdo.m_uid] = new PendingAscensionRequest
                {
                    Data = data,
                    CreatureId = zdo.m_uid,
                    Nonce = nonce,
                    RequestTime = Now
                };

                if (ZRoutedRpc.instance != null)
                {
                    ZPackage pkg = new ZPackage();
                    pkg.Write(zdo.m_uid);
                    pkg.Write(data.Player.GetPlayerID());
                    pkg.Write(data.Recipe.Id);
                    pkg.Write(data.Recipe.From);
                    pkg.Write(data.Recipe.To);
                    pkg.Write(nonce);
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcRequestSaddlebagAscension, pkg);
                }
                return;
            }

            // Personal Inventory Ascension
            if (multiplayerClient)
            {
                // Banned on multiplayer local client (use saddlebag delegation instead)
                data.Player.Message(MessageHud.MessageType.Center, 
                    ModLanguage.IsEnglish ? "For multiplayer transaction safety, deposit the elixir in creature saddlebags to ascend." : "Por seguridad transaccional en multijugador, deposita el elixir en las alforjas de la criatura para ascender.");
                // On a remote client, personal-inventory elixirs are refused outright and the
                // player is told to use the saddlebag. The lock handshake code below this block
                // therefore does not run for a client.
                return;
            }

            // Host or single-player path: it locks, mutates, deducts and always releases on the
            // local ZDO without any RPC.
            if (isLocalOrMpHost)
            {
                // Singleplayer & server authority transaction
                long currentLock = zdo.GetLong(KeyAscensionLock, 0L);
                // A live lock from another player blocks; an own lock or one 15000 ms old or older
                // is taken over.
                long currentTime = zdo.GetLong(KeyAscensionTime, 0L);
                long now = Now;
                long playerId = data.Player.GetPlayerID();

                if (currentLock != 0L && currentLock != playerId && (now - currentTime) < MaxAscensionLockAgeMs)
                {
                    data.Player.Message(MessageHud.MessageType.Center, ModLanguage.IsEnglish ? "Creature is already undergoing ascension." : "La criatura ya está en proceso de ascensión.");
                    return;
                }

                // Session is the local session ID, and the nonce comes from the shared counter so
                // it cannot repeat an earlier local transaction.
                zdo.Set(KeyAscensionLock, playerId);
                zdo.Set(KeyAscensionTime, now);
                zdo.Set(KeyAscensionSession, ZDOMan.instance != null ? ZDOMan.GetSessionID() : 0L);
                zdo.Set(KeyAscensionTxState, (int)AscensionTxState.Pending);
                zdo.Set(KeyAscensionTxId, ++s_nextNonce);
                zdo.Set(KeyAscensionTxTier, data.Recipe.To);

                // Ownership is claimed before the mutation writes to the ZDO.
                if (!nv.IsOwner())
                {
                    if (isLocalOrMpHost)
                        zdo.SetOwner(ZDOMan.instance != null ? ZDOMan.GetSessionID() : 0L);
                }

                // Checked again after locking. A missing item marks the transaction Aborted and
                // releases the lock before returning.
                if (!data.Player.GetInventory().GetAllItems().Contains(data.Item))
                {
                    zdo.Set(KeyAscensionTxState, (int)AscensionTxState.Aborted);
                    ReleaseLock(data.Target, data.Player);
                    data.Player.Message(MessageHud.MessageType.Center, ModLanguage.IsEnglish ? "Required elixir not found in inventory." : "No se encontró el elixir requerido en el inventario.");
                    return;
                }

                bool mutationOk = false;
                // Snapshot before the mutation so either failure branch can restore the creature.
                var snap = TakeSnapshot(data.Target, data.Recipe.To);
                try
                {
                    PerformAtomicAscension(data.Target, data.Recipe, data.Player, data.HealthRatio, data.BonusPoints);
                    mutationOk = true;
                }
                catch (Exception mutEx)
                {
                    UnityEngine.Debug.LogWarning("[TameMate] Local ascension mutation failed: " + mutEx.Message);
                }

                if (mutationOk)
                {
                    // The elixir is removed only after a successful mutation. A failed removal
                    // rolls the creature back, so there is never a free ascension.
                    bool removed = data.Player.GetInventory().RemoveItem(data.Item, 1);
                    if (removed)
                    {
                        zdo.Set(KeyAscensionTxState, (int)AscensionTxState.Confirmed);
                    }
                    else
                    {
                        RollbackAtomicAscension(data.Target, snap, data.Recipe.To);
                        zdo.Set(KeyAscensionTxState, (int)AscensionTxState.Aborted);
                        data.Player.Message(MessageHud.MessageType.Center, ModLanguage.IsEnglish ? "Failed to deduct elixir; mutation rolled back." : "Error al descontar elixir; mutación revertida.");
                    }
                }
                else
                {
                    RollbackAtomicAscension(data.Target, snap, data.Recipe.To);
                    zdo.Set(KeyAscensionTxState, (int)AscensionTxState.Aborted);
                    data.Player.Message(MessageHud.MessageType.Center, ModLanguage.IsEnglish ? "Failed to transform creature. Elixir preserved." : "Fallo al transformar criatura. Elixir preservado.");
                }

                // The lock is released on every outcome of this path, but the Confirmed or Aborted
                // state stays on the ZDO.
                ReleaseLock(data.Target, data.Player);
                return;
            }

            // Remote dedicated server request for personal inventory
            long nonceValue = ++s_nextNonce;
            // Fallback when neither role check matched. It records a pending request and asks the
            // server for a lock, and RPC_AckAscensionLock finishes the transaction when the grant
            // arrives.
            s_pendingRequests[zdo.m_uid] = new PendingAscensionRequest
            {
                Data = data,
                CreatureId = zdo.m_uid,
                Nonce = nonceValue,
                RequestTime = Now
            };

            // Without an RPC instance the request is never sent, and its pending entry stays until
            // a later request replaces it.
            if (ZRoutedRpc.instance != null)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(zdo.m_uid);
                pkg.Write(data.Player.GetPlayerID());
                pkg.Write(data.Recipe.From);
                pkg.Write(data.Recipe.To);
                pkg.Write(nonceValue);
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcRequestAscensionLock, pkg);
            }
        }

        /// <summary>
        /// Applies the atomic transformation locally on the server authority (Host/SP).
        /// </summary>
        public static void PerformAtomicAscension(Character target, AscensionRecipe0736 recipe, Player player, float healthRatio, int bonusPoints)
        {
            // Applies the mutation on whichever peer calls it. It sets the tier, pays the bonus
            // once, appends history, rescales, restores the health ratio and informs the player.
            // It throws on failure, and callers undo it with their snapshot.
            if (!Active || !CoreBindingsReady()) return;

            ZNetView netView = target.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid()) return;

            // Ownership is claimed only on a host or in single player. A client relies on
            // ownership the server gave it when granting the lock.
            if (!netView.IsOwner())
            {
                if (IsLocalAuthority())
                    netView.ClaimOwnership();
            }

            // The tier is set before rescaling so EnsureTierHealthAndScale uses the new tier.
            if (s_setTierOverride != null)
            {
                s_setTierOverride(target, recipe.To);
            }

            string tierKey = "TM_AscendedTier_" + recipe.To;
            // The flag read here decides whether this call pays the bonus. A previously paid tier
            // keeps the player's points unchanged.
            bool alreadyAscended = netView.GetZDO().GetInt(tierKey, 0) == 1;
            int actualBonusAwarded = 0;

            if (!alreadyAscended && bonusPoints > 0)
            {
                // Negative stored values count as 0 before adding. For example, points of 4 with a
                // bonus of 2 become 6, and the flag is then set so the tier never pays again.
                int currentPoints = Mathf.Max(0, s_getPoints != null ? s_getPoints(target) : netView.GetZDO().GetInt("tm_points", 0));
                netView.GetZDO().Set("tm_points", currentPoints + bonusPoints);

                int currentTotalEarned = Mathf.Max(0, netView.GetZDO().GetInt("TM_TotalPointsEarned", 0));
                netView.GetZDO().Set("TM_TotalPointsEarned", currentTotalEarned + bonusPoints);

                netView.GetZDO().Set(tierKey, 1);
                actualBonusAwarded = bonusPoints;
            }

            // Update History
            string history = netView.GetZDO().GetString("TM_EvolutionHistory", "");
            // The entry has the form "[UTC time] from->to (recipe tier)" and is appended with " |
            // " after any existing history.
            string entry = string.Format("[{0:yyyy-MM-dd HH:mm}] {1}->{2} ({3})", DateTime.UtcNow, recipe.From, recipe.To, recipe.Tier);
            if (string.IsNullOrEmpty(history)) history = entry;
            else history += " | " + entry;
            netView.GetZDO().Set("TM_EvolutionHistory", history);

            // Update scale and visual scale transition states
            if (s_ensureTierHealthAndScale != null)
            {
                s_ensureTierHealthAndScale(target, true);
            }

            // Read after the rescale, so it is the new maximum. A 0.75 ratio on a new 500 maximum
            // sets health to 375, clamped to at least 1.
            float oldMax = target.GetMaxHealth();
            float newCurrent = Mathf.Clamp(oldMax * healthRatio, 1f, oldMax);
            target.SetHealth(newCurrent);

            try
            {
                if (s_emitAudio != null) s_emitAudio(0);
            }
            catch { }

            try
            {
                if (s_refreshVisualAura != null) s_refreshVisualAura(target);
            }
            catch { }

            // Visual promotion statistics message
            string tBadge = s_getTierBadge != null ? s_getTierBadge(target) : ("Tier " + recipe.To);
            // The message reports the bonus actually paid, which can be 0 even when the preview
            // promised points.
            string msg = ModLanguage.IsEnglish ? string.Format("{0} has ascended to {1}!\nHealth: {2:F0}/{3:F0} ({4:F0}%)\n{5}", target.GetHoverName(), tBadge, newCurrent, oldMax, healthRatio * 100f,
                actualBonusAwarded > 0 ? string.Format("Points gained: +{0} (Press U to allocate)", actualBonusAwarded) : "Points preserved.")
                : string.Format("¡{0} ha ascendido a {1}!\nSalud: {2:F0}/{3:F0} ({4:F0}%)\n{5}", target.GetHoverName(), tBadge, newCurrent, oldMax, healthRatio * 100f,
                actualBonusAwarded > 0 ? string.Format("Puntos ganados: +{0} (Pulsa U para asignar)", actualBonusAwarded) : "Puntos preservados.");

            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center, msg);
            }

            UnityEngine.Debug.Log(string.Format("[TameMate] Ascension completed: {0} -> Tier {1} ({2}). Proportional HP: {3:F0}/{4:F0}. Bonus Points: +{5}.", target.GetHoverName(), recipe.To, recipe.Tier, newCurrent, oldMax, actualBonusAwarded));
        }

        // ================================================================
        // GUI MODAL
        // ================================================================

        private static Texture2D s_boxBg;
        /// <summary>
        /// Shared GUI resources, created lazily by EnsureStyles and reused for every modal.
        /// </summary>
        private static Texture2D s_btnBg;
        /// <summary>
        /// Scroll offset of the stats area. It persists between GUI calls and is reset whenever the
        /// modal opens or closes.
        /// </summary>
        private static Vector2 s_modalScrollPosition = Vector2.zero;
        private static GUIStyle s_boxStyle;
        private static GUIStyle s_titleStyle;
        private static GUIStyle s_subStyle;
        private static GUIStyle s_statLabelStyle;
        private static GUIStyle s_statValueStyle;
        private static GUIStyle s_confirmBtnStyle;
        private static GUIStyle s_cancelBtnStyle;

        /// <summary>
        /// Draws the modal on each GUI event while one is pending. It handles keys first, then
        /// draws the dimmer, the centred box, the scrollable stats and the fixed buttons.
        /// </summary>
        public static void DrawModalGUI()
        {
            if (s_pendingModal == null) return;
            var data = s_pendingModal;

            // A target that died or vanished closes the modal before anything is drawn.
            if (data.Target == null || data.Target.IsDead())
            {
                CloseModal();
                return;
            }

            // Consume the keyboard event first.
            if (Event.current.type == EventType.KeyDown && AscensionModalInput.HandleKey(Event.current.keyCode))
            {
                // A key that AscensionModalInput handled is consumed so other GUI code does not
                // see it.
                Event.current.Use();
                // If handling the key closed the modal (confirm or cancel), nothing more is drawn
                // this call.
                if (!IsModalOpen) return;
            }

            // Styles are made on first draw because they copy from GUI.skin.
            EnsureStyles();

            float screenW = Screen.width;
            float screenH = Screen.height;

            // Window size: fits comfortably on any resolution
            float winW = Mathf.Min(560f, screenW - 32f);
            // The window is at most 560 by 560, shrunk on small screens and centred. At 1280×720
            // it sits at (360, 80).
            float winH = Mathf.Min(560f, screenH - 40f);

            float winX = (screenW - winW) * 0.5f;
            float winY = (screenH - winH) * 0.5f;

            // Backdrop dimmer
            GUI.color = new Color(0f, 0f, 0f, 0.75f);
            // Dims the whole screen behind the window, and the colour is reset so later controls
            // draw untinted.
            GUI.DrawTexture(new Rect(0, 0, screenW, screenH), Texture2D.whiteTexture);
            GUI.color = Color.white;

            // Main Container Box
            GUI.Box(new Rect(winX, winY, winW, winH), GUIContent.none, s_boxStyle);

            float pad = 20f;
            float vPad = 16f;
            float innerW = winW - pad * 2f;
            float innerH = winH - vPad * 2f;
            float actionH = 68f;
            // The scroll area takes the inner height minus the 68-unit action strip but never less
            // than 100. A 560 window gives 560 − 32 − 68 = 460.
            float scrollH = Mathf.Max(100f, innerH - actionH);

            GUILayout.BeginArea(new Rect(winX + pad, winY + vPad, innerW, innerH));

            // Layout is contained in a ScrollView while buttons remain fixed below it.
            s_modalScrollPosition = GUILayout.BeginScrollView(s_modalScrollPosition, false, false, GUILayout.Width(innerW), GUILayout.Height(scrollH));
            // Header
            GUILayout.Label(ModLanguage.IsEnglish ? "🔮 EVOLUTIONARY ASCENSION" : "🔮 ASCENSIÓN EVOLUTIVA", s_titleStyle);

            // One star for each level above 1. Level 1 shows no stars.
            string starStr = data.Stars > 0 ? new string('★', data.Stars) : "";
            GUILayout.Label(string.Format(ModLanguage.IsEnglish ? "{0} {1} · Level {2}" : "{0} {1} · Nivel {2}", data.TargetName, starStr, data.Level), s_subStyle);

            GUILayout.Space(4f);
            // The banner follows the path ConfirmAscension will take: saddlebag, refused on a
            // remote client, or a local transaction.
            if (data.FromSaddlebag)
            {
                GUILayout.Label(ModLanguage.IsEnglish ? "<color=#00FF7F>★ Server Custody: Elixir available in saddlebags</color>" : "<color=#00FF7F>★ Custodia del Servidor: Elixir disponible en alforjas</color>", s_subStyle);
            }
            else if (IsRemoteClient())
            {
                GUILayout.Label(ModLanguage.IsEnglish ? "<color=#FF6347>⚠ Multiplayer: Deposit elixir in saddlebags to ascend safely.</color>" : "<color=#FF6347>⚠ Multijugador: Deposita el elixir en alforjas para ascender con seguridad.</color>", s_subStyle);
            }
            else
            {
                GUILayout.Label(ModLanguage.IsEnglish ? "<color=#B0E0E6>Personal inventory (Safe local transaction)</color>" : "<color=#B0E0E6>Inventario personal (Transacción local segura)</color>", s_subStyle);
            }
            GUILayout.Space(6f);

            // Tier status
            string oldBadge = s_getTierBadge != null ? s_getTierBadge(data.Target) : ("Tier " + data.OldTier);
            // The current badge is read live from the target, while the new tier comes from the
            // recipe.
            GUILayout.BeginHorizontal();
            GUILayout.Label(string.Format(ModLanguage.IsEnglish ? "Current Tier: <b>{0}</b>" : "Tier Actual: <b>{0}</b>", oldBadge), s_statLabelStyle);
            GUILayout.Label("➔", s_statLabelStyle, GUILayout.Width(25f));
            GUILayout.Label(string.Format(ModLanguage.IsEnglish ? "New Tier: <color=#FFD700><b>Tier {0} [{1}]</b></color>" : "Nuevo Tier: <color=#FFD700><b>Tier {0} [{1}]</b></color>", data.Recipe.To, data.Recipe.Tier), s_statValueStyle);
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);
            DrawSeparator();
            GUILayout.Space(6f);

            // Stat Projections Table
            DrawStatRow(ModLanguage.IsEnglish ? "Max Health:" : "Salud Máxima:", string.Format("{0:F0} HP", data.OldMaxHp), string.Format("➔ {0:F0} HP", data.NewMaxHpEstimated), "#00FF7F");
            // The same ratio is shown against the old and the estimated new maximum. At 0.75 this
            // shows 300 HP before and 375 HP after for 400 → 500.
            DrawStatRow(ModLanguage.IsEnglish ? "Proportional Health:" : "Salud Proporcional:",
                string.Format("{0:F0}% ({1:F0} HP)", data.HealthRatio * 100f, data.OldMaxHp * data.HealthRatio),
                string.Format("➔ {0:F0}% ({1:F0} HP)", data.HealthRatio * 100f, data.NewMaxHpEstimated * data.HealthRatio), "#00E5FF");
            DrawStatRow(ModLanguage.IsEnglish ? "Damage Multiplier:" : "Multiplicador Daño:", string.Format("{0:F0}%", data.OldDmgMult * 100f), string.Format("➔ {0:F0}%", data.NewDmgMult * 100f), "#FFD700");
            DrawStatRow(ModLanguage.IsEnglish ? "Damage Mitigation:" : "Mitigación Daño:", string.Format("{0:F0}%", data.OldDmgRed * 100f), string.Format("➔ {0:F0}%", data.NewDmgRed * 100f), "#FF9933");
            DrawStatRow(ModLanguage.IsEnglish ? "Speed:" : "Velocidad:", string.Format("{0:F0}%", data.OldSpeedMult * 100f), string.Format("➔ {0:F0}%", data.NewSpeedMult * 100f), "#E0B0FF");

            GUILayout.Space(6f);
            DrawSeparator();
            GUILayout.Space(6f);

            // Point Allocation
            GUILayout.Label(ModLanguage.IsEnglish ? "<b>ATTRIBUTE ALLOCATION & POINTS:</b>" : "<b>ASIGNACIÓN Y PUNTOS DE ATRIBUTO:</b>", s_subStyle);
            DrawPointRow(ModLanguage.IsEnglish ? "• Invested points (100% Retained):" : "• Puntos invertidos (Conservados al 100%):", string.Format("{0} pts", data.SpentPoints));
            DrawPointRow(ModLanguage.IsEnglish ? "• Current available points:" : "• Puntos disponibles actuales:", string.Format("{0} pts", data.AvailablePoints));
            DrawPointRow(ModLanguage.IsEnglish ? "• Runic Ascension Bonus:" : "• Bonificación Rúnica por Ascensión:", string.Format("+{0} pts", data.BonusPoints), "#FFD700");
            // The total is available points plus the preview bonus.
            DrawPointRow(ModLanguage.IsEnglish ? "• Total available after ascending:" : "• Total disponible tras ascender:", string.Format("{0} pts", data.AvailablePoints + data.BonusPoints), "#00FF7F");

            GUILayout.EndScrollView();
            // Pushes the hint and buttons to the bottom of the area below the scroll view.
            GUILayout.FlexibleSpace();

            // Navigation affordance
            GUILayout.Label(ModLanguage.IsEnglish
                ? "Mouse: click · Tab / ← →: choose · Enter: accept · Esc: cancel"
                : "Ratón: clic · Tab / ← →: elegir · Intro: aceptar · Esc: cancelar",
                s_subStyle);
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            // Control names let FocusControl below highlight the button that AscensionModalInput
            // has selected.
            GUI.SetNextControlName("TM_AscensionConfirm");
            if (GUILayout.Button(ModLanguage.IsEnglish ? "★ CONFIRM ASCENSION" : "★ CONFIRMAR ASCENSIÓN", s_confirmBtnStyle, GUILayout.Height(38f)))
            {
                // ConfirmAscension closes the modal itself before running the transaction.
                ConfirmAscension();
            }

            GUILayout.Space(16f);
            GUI.SetNextControlName("TM_AscensionCancel");
            if (GUILayout.Button(ModLanguage.IsEnglish ? "✖ CANCEL" : "✖ CANCELAR", s_cancelBtnStyle, GUILayout.Height(38f)))
            {
                CloseModal();
            }
            GUILayout.EndHorizontal();
            // Focus follows the keyboard selection every frame, so Enter and arrow keys act on the
            // highlighted button.
            GUI.FocusControl(AscensionModalInput.ConfirmSelected
                ? "TM_AscensionConfirm" : "TM_AscensionCancel");

            GUILayout.EndArea();

            // ESC close
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            {
                // Escape also closes here for key events that HandleKey did not consume, and the
                // event is used so nothing else reacts to it.
                CloseModal();
                Event.current.Use();
            }
        }

        /// <summary>
        /// One stat line: a fixed-width label, a fixed-width before value, and the after value in
        /// the given rich-text colour.
        /// </summary>
        private static void DrawStatRow(string label, string before, string after, string colorHex)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, s_statLabelStyle, GUILayout.Width(170f));
            GUILayout.Label(before, s_statLabelStyle, GUILayout.Width(110f));
            GUILayout.Label(string.Format("<color={0}><b>{1}</b></color>", colorHex, after), s_statValueStyle);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// One points line. It uses colour when a hex value is given and plain bold otherwise, in a
        /// fixed-width value column.
        /// </summary>
        private static void DrawPointRow(string label, string value, string colorHex = null)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, s_statLabelStyle);
            if (colorHex != null)
            {
                GUILayout.Label(string.Format("<color={0}><b>{1}</b></color>", colorHex, value), s_statValueStyle, GUILayout.Width(110f));
            }
            else
            {
                GUILayout.Label(string.Format("<b>{0}</b>", value), s_statValueStyle, GUILayout.Width(110f));
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// A one-unit tinted box used as a divider. The colour is reset afterwards so following
        /// controls are untinted.
        /// </summary>
        private static void DrawSeparator()
        {
            GUI.color = new Color(0.8f, 0.7f, 0.4f, 0.35f);
            GUILayout.Box(GUIContent.none, GUILayout.Height(1f), GUILayout.ExpandWidth(true));
            GUI.color = Color.white;
        }

        /// <summary>
        /// Builds the textures and styles once, each only when still null. Later calls reuse them
        /// and create no new textures.
        /// </summary>
        private static void EnsureStyles()
        {
            if (s_boxBg == null)
            {
                // A 1×1 texture filled with one colour serves as the stretched background of the
                // box and the buttons.
                s_boxBg = new Texture2D(1, 1);
                s_boxBg.SetPixel(0, 0, new Color(0.08f, 0.09f, 0.12f, 0.96f));
                s_boxBg.Apply();
            }
            if (s_btnBg == null)
            {
                s_btnBg = new Texture2D(1, 1);
                s_btnBg.SetPixel(0, 0, new Color(0.18f, 0.22f, 0.28f, 0.9f));
                s_btnBg.Apply();
            }

            if (s_boxStyle == null)
            {
                s_boxStyle = new GUIStyle(GUI.skin.box);
                s_boxStyle.normal.background = s_boxBg;
            }
            if (s_titleStyle == null)
            {
                s_titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                s_titleStyle.normal.textColor = new Color(1f, 0.85f, 0.3f);
            }
            if (s_subStyle == null)
            {
                s_subStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter };
                s_subStyle.normal.textColor = new Color(0.8f, 0.85f, 0.9f);
            }
            if (s_statLabelStyle == null)
            {
                s_statLabelStyle = new GUIStyle(GUI.skin.label) { fontSize = 13 };
                s_statLabelStyle.normal.textColor = new Color(0.85f, 0.85f, 0.85f);
            }
            if (s_statValueStyle == null)
            {
                s_statValueStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleRight };
                s_statValueStyle.normal.textColor = Color.white;
            }
            if (s_confirmBtnStyle == null)
            {
                s_confirmBtnStyle = new GUIStyle(GUI.skin.button) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                s_confirmBtnStyle.normal.background = s_btnBg;
                s_confirmBtnStyle.normal.textColor = new Color(0.2f, 1f, 0.4f);
            }
            if (s_cancelBtnStyle == null)
            {
                s_cancelBtnStyle = new GUIStyle(GUI.skin.button) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                s_cancelBtnStyle.normal.background = s_btnBg;
                s_cancelBtnStyle.normal.textColor = new Color(1f, 0.4f, 0.4f);
            }
        }
    }
}

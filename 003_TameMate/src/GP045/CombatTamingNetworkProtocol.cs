/*
 * Defines RPC names, per-object storage keys and timing constants for a networked combat-capture
 * lock, plus pure checks and writers over that state. CanInitiateCapture and CanConfirmCapture
 * read the stored actor, state, expiry and nonce. ApplyEncounterLock, ApplyResolution and
 * ApplyCancellation write those values through setter delegates supplied by the caller, so storage
 * is never touched directly. The expected order is to lock when a capture starts, confirm once the
 * lock's until time has passed, and then resolve or cancel.
 */
using System;
namespace GP045 {
 public static class CombatTamingNetworkProtocol {
  public const string RpcRequestCapture = "TM_RPC_RequestCombatCapture";
  public const string RpcAckCapture = "TM_RPC_AckCombatCapture";
  public const string RpcResolveCapture = "TM_RPC_ResolveCombatCapture";
  public const string RpcThreatPing = "TM_RPC_ThreatPing";
  public const string RpcCancelCapture = "TM_RPC_CancelCombatCapture";
  public const string RpcCombatHitAttribution = "TM_RPC_CombatHitAttribution";
  public const string ZdoActor = "tm_combat_actor";
  public const string ZdoState = "tm_combat_state";
  public const string ZdoUntil = "tm_combat_until";
  public const string ZdoNonce = "tm_combat_nonce";
  public const string ZdoThreat = "tm_combat_threat";
  public const string ZdoOwner = "tm_owner";
  public const string ZdoLastAttacker = "tm_hit_actor";
  public const string ZdoLastAttackTime = "tm_hit_time";
  /// <summary>
  /// All durations are in milliseconds.
  /// </summary>
  public const long DefaultGracePeriodMs = 5000;
  public const long DefaultCooldownMs = 30000;
  public const long MaxHitEvidenceAgeMs = 5000;
  public const long MaxHitEvidenceWaitMs = 1500;
  /// <summary>
  /// Evidence is valid only for the same non-zero actor and an age from 0 to 5000 inclusive. With a
  /// hit recorded at 10000, now 15000 passes and 15001 fails.
  /// </summary>
  public static bool IsHitEvidenceValid(long recordedAttacker, long recordedTime, long requestingActor, long now) {
   if (requestingActor == 0 || recordedAttacker == 0) return false;
   if (recordedAttacker != requestingActor) return false;
   if (now < recordedTime) return false;
   if (now - recordedTime > MaxHitEvidenceAgeMs) return false;
   return true;
  }
  /// <summary>
  /// A non-dedicated server counts as singleplayer only when it is not open and has no peers; every
  /// other server case returns CoopHost.
  /// </summary>
  public static GameMode DetectGameMode(bool isServer, bool isDedicated, bool isSingleplayer, bool isOpenServer, int peers) {
   if (isServer) {
    if (isDedicated) return GameMode.DedicatedServer;
    if (isOpenServer || peers > 0) return GameMode.CoopHost;
    if (isSingleplayer && peers == 0) return GameMode.Singleplayer;
    return GameMode.CoopHost;
   }
   return GameMode.RemoteClient;
  }
  public static bool CanInitiateCapture(long existingActor, int existingState, long existingUntil, long requestingActor, long currentTimestamp, bool isTamed, bool isDead, out CombatRejectReason rejection) {
   rejection = CombatRejectReason.None;
   if (isDead || isTamed) { rejection = CombatRejectReason.CreatureDeadOrTamed; return false; }
   // Another actor's challenge blocks a new capture through the grace period after it expires.
   // With until 20000, the block lasts through 25000. The same actor is never blocked here.
   if (existingState == (int)EncounterState.Challenge && existingActor != 0 && existingActor != requestingActor) {
    if (currentTimestamp <= existingUntil + DefaultGracePeriodMs) { rejection = CombatRejectReason.AlreadyEngaged; return false; }
   }
   // A cooldown blocks only strictly before its until time.
   if (existingState == (int)EncounterState.Cooldown && currentTimestamp < existingUntil) { rejection = CombatRejectReason.InCooldown; return false; }
   return true;
  }
  public static void ApplyEncounterLock(Action<string, long> setLong, Action<string, int> setInt, long actorId, long durationMs, long nonce, long now) {
   if (setLong == null || setInt == null) throw new ArgumentNullException("set delegate");
   setInt(ZdoState, (int)EncounterState.Challenge);
   setLong(ZdoActor, actorId);
   // Besides the lock's expiry, the threat key is stamped with the start time.
   setLong(ZdoUntil, now + durationMs);
   setLong(ZdoThreat, now);
   setLong(ZdoNonce, nonce);
  }
  public static bool CanConfirmCapture(long currentActor, int currentState, long currentNonce, long currentUntil, long incomingActor, long incomingNonce, long currentTimestamp, bool actorAlive) {
   if (!actorAlive) return false;
   if (currentState != (int)EncounterState.Challenge) return false;
   if (currentActor == 0 || currentActor != incomingActor) return false;
   if (currentNonce != incomingNonce) return false;
   // Confirmation is allowed only at or after the until time, so the full lock duration must pass.
   if (currentTimestamp < currentUntil) return false;
   return true;
  }
  public static void ApplyResolution(Action<string, long> setLong, Action<string, int> setInt, Action<string, bool> setBool, long actorId, bool success, long cooldownMs, long now) {
   if (setLong == null || setInt == null || setBool == null) throw new ArgumentNullException("set delegate");
   if (success) {
    setInt(ZdoState, (int)EncounterState.Resolved);
    setLong(ZdoOwner, actorId);
    setBool("tamed", true);
   }
   else {
    setInt(ZdoState, (int)EncounterState.Cooldown);
    // A non-positive cooldown falls back to 30000.
    setLong(ZdoUntil, now + (cooldownMs > 0 ? cooldownMs : DefaultCooldownMs));
    setLong(ZdoActor, 0);
   }
   // Both outcomes clear the hit attribution, so old hits cannot support a later request.
   setLong(ZdoLastAttacker, 0);
   setLong(ZdoLastAttackTime, 0);
  }
  public static void ApplyCancellation(Action<string, long> setLong, Action<string, int> setInt) {
   if (setLong == null || setInt == null) throw new ArgumentNullException("set delegate");
   // Cancelling returns every lock field and the hit attribution to zero or Idle.
   setInt(ZdoState, (int)EncounterState.Idle);
   setLong(ZdoActor, 0);
   setLong(ZdoUntil, 0);
   setLong(ZdoNonce, 0);
   setLong(ZdoLastAttacker, 0);
   setLong(ZdoLastAttackTime, 0);
  }
 }
}

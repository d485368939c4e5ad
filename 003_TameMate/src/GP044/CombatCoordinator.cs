/*
 * Tracks one participant's combat encounter as a state machine. Verified threat evidence builds up
 * active time until it reaches the rule minimum. After that, a tame-channel impact can be
 * certified and turned into a pending token, a decision resolves the token, and a commit confirms
 * it and releases a one-time reward receipt. Every public step first calls Advance with the
 * caller's time and authority stamp, which can end the encounter. Verifier calls set a flag that
 * refuses nested calls, and any verifier exception ends the encounter.
 */
using GP041;
using System;
namespace GP044 {
 public sealed class CombatCoordinator {
  readonly Rules rules;
  readonly IProofAuthority proofs;
  readonly Stamp scope;
  readonly string actor;
  readonly long confirmationTimeout;
  readonly long encounterId;
  readonly bool retainChallengeOnRejection;
  /// <summary>
  /// Fixed-size id lists that reject duplicates; filling either one ends the encounter instead of
  /// growing it.
  /// </summary>
  readonly long[] threats;
  readonly long[] impacts;
  int threatCount;
  int impactCount;
  long now;
  long lastActivity;
  long lastEnd;
  long requestTime;
  long nextAttempt;
  /// <summary>
  /// Threats starting before this time are refused; it moves forward on a player attack and on a
  /// rejected decision, so earlier evidence cannot be reused.
  /// </summary>
  long survivalBoundary;
  bool rewardTaken;
  bool verifying;
  long lastCertifiedThreat;
  Token pending;
  public Phase State { get; private set; }
  public Transaction Status { get; private set; }
  public long ActiveTime { get; private set; }
  public long CooldownUntil { get; private set; }
  public long Receipt { get; private set; }
  public string EndReason { get; private set; }
  public bool Live => State != Phase.Ended && State != Phase.Completed;
  public int StoredIds => threatCount + impactCount;
  public Rules ConfigRules => rules;
  public CombatCoordinator(Rules config, Stamp authority, string participant,
   long startedAt, long confirmationDeadline, int idCapacity, long nonce,
   IProofAuthority verifier, bool retainPassedChallenge = false) {
   // The id capacity is limited to 1 through 256, and the nonce must be positive because it
   // becomes the token's Encounter value.
   if (config == null || authority == null ||
    string.IsNullOrWhiteSpace(participant) || startedAt < 0 ||
    confirmationDeadline <= 0 || idCapacity < 1 || idCapacity > 256 ||
    nonce <= 0 || verifier == null) throw new ArgumentException("encounter configuration");
   rules = config;
   scope = authority;
   actor = participant;
   proofs = verifier;
   confirmationTimeout = confirmationDeadline;
   encounterId = nonce;
   retainChallengeOnRejection = retainPassedChallenge;
   threats = new long[idCapacity];
   impacts = new long[idCapacity];
   now = lastActivity = lastEnd = survivalBoundary = startedAt;
   State = Phase.Started;
  }
  void End(string reason) {
   State = Phase.Ended;
   ActiveTime = 0;
   EndReason = reason;
   // An open request or acceptance becomes Reconcile rather than staying open; Rejected and
   // Confirmed statuses are left as they are.
   if (Status == Transaction.Requested || Status == Transaction.Accepted) Status = Transaction.Reconcile;
  }
  public bool Advance(long time, Stamp observedAuthority) {
   if (time < now) {
    if (Live) End("clock-regressed");
    return false;
   }
   // The clock moves forward before the authority check, so a mismatched stamp still advances now.
   now = time;
   if (!scope.Matches(observedAuthority)) {
    if (Live) End("authority-changed");
    return false;
   }
   if (!Live) return false;
   // While a token is open, only the confirmation timeout applies. During a cooldown, activity is
   // refreshed so idle expiry cannot fire. Otherwise, with IdleTimeout 1000 and lastActivity 5000,
   // a call at time 6000 ends the encounter.
   if (Status == Transaction.Requested || Status == Transaction.Accepted) {
    if (now - requestTime >= confirmationTimeout) End("confirmation-timeout");
   } else if (now < CooldownUntil) lastActivity = now;
   else if (now - lastActivity >= rules.IdleTimeout)
    End("expired");
   return Live;
  }
  bool AddId(long id, long[] ids, ref int count) {
   if (id <= 0) return false;
   // Non-positive and duplicate ids are refused without ending the encounter; only a full list
   // ends it.
   for (var i = 0; i < count; i++) if (ids[i] == id) return false;
   if (count == ids.Length) {
    End("id-budget-exhausted");
    return false;
   }
   ids[count++] = id;
   return true;
  }
  public bool ObserveThreat(ThreatEvidence e, long time, Stamp authority) {
   // Evidence must start at or after the survival boundary, end after the last counted end and no
   // later than now, span at most MaxWitness, and be younger than the idle timeout.
   if (verifying || !Advance(time, authority) ||
    Status == Transaction.Requested || Status == Transaction.Accepted ||
    (!retainChallengeOnRejection && now < CooldownUntil) || e.Start < survivalBoundary ||
    (!retainChallengeOnRejection && e.Start < CooldownUntil) ||
    e.End > now || e.End <= e.Start ||
    e.End <= lastEnd || e.End - e.Start > rules.MaxWitness ||
    now - e.End >= rules.IdleTimeout || e.Response < Responses.Stance ||
    e.Response > Responses.Withdrawal) return false;
   verifying = true;
   bool certified;
   try {
    certified = proofs.Threat(e, scope, actor);
   } catch {
    End("threat-verifier-failed");
    return false;
   } finally {
    verifying = false;
   }
   if (!certified || !Live) return false;
   if (retainChallengeOnRejection) {
    // In retain mode, certified threat ids must strictly increase.
    if (e.Id <= lastCertifiedThreat) return false;
    lastCertifiedThreat = e.Id;
   }
   // Once passed in retain mode, a threat only refreshes timestamps; it adds no active time and
   // uses no id slot.
   if (retainChallengeOnRejection && State == Phase.Passed) {
    lastEnd = lastActivity = e.End;
    return true;
   }
   if (!AddId(e.Id, threats, ref threatCount)) return false;
   // Only the part after the last counted end is added, so overlapping windows count once. With
   // lastEnd 100, a threat from 80 to 150 adds 50.
   ActiveTime += e.End - Math.Max(e.Start, lastEnd);
   lastEnd = lastActivity = e.End;
   State = ActiveTime >= rules.MinimumActive ? Phase.Passed : Phase.Active;
   return true;
  }
  public bool ObservePlayerAttack(long time, Stamp authority) {
   // An attack while a verifier is running ends the encounter instead of just being refused.
   if (verifying) { if (Live) End("attack-during-verification"); return false; }
   // Attacking before the challenge is passed resets all progress; once Passed, an attack is
   // refused and changes nothing.
   if (!Advance(time, authority) || (State != Phase.Started && State != Phase.Active)) return false;
   ActiveTime = 0;
   lastEnd = lastActivity = survivalBoundary = now;
   State = Phase.Started;
   return true;
  }
  public bool CombatEnabled => Live && State == Phase.Passed && now >= CooldownUntil;
  public bool RequestNonlethal(ImpactEvidence e, long time, Stamp authority, out Token token) {
   token = default;
   // Nonlethal means the resolved damage leaves some health; otherwise Request is never called.
   return e.ResolvedDamage < e.Health && Request(e, time, authority, out token);
  }
  public bool Request(ImpactEvidence e, long time, Stamp authority, out Token token) {
   token = default;
   // The health after damage must be at most Maximum times HealthFraction. With Maximum 200 and
   // fraction 0.25, health 80 with damage 40 leaves 40, which passes.
   if (verifying || !Advance(time, authority) || e.Channel != Channels.Tame ||
    Status == Transaction.Requested || Status == Transaction.Accepted ||
    ActiveTime < rules.MinimumActive || now < CooldownUntil || e.Action <= 0 ||
    e.Source < Sources.Player || e.Source > Sources.Vehicle ||
    string.IsNullOrWhiteSpace(e.WeaponIdentity) || e.Health <= 0 ||
    e.Maximum <= 0 || e.Health > e.Maximum || e.ResolvedDamage <= 0 ||
    Math.Max(0, e.Health - e.ResolvedDamage) > e.Maximum * rules.HealthFraction) return false;
   verifying = true;
   bool certified;
   try {
    certified = proofs.Impact(e, scope, actor);
   } catch {
    End("impact-verifier-failed");
    return false;
   } finally {
    verifying = false;
   }
   if (!certified || !Live) return false;
   // The impact id is recorded only after certification, so an uncertified impact uses no slot.
   if (!AddId(e.Id, impacts, ref impactCount)) return false;
   State = Phase.Enabled;
   pending = new Token {
    Scope = scope, Actor = actor,
    Encounter = encounterId, Attempt = ++nextAttempt, Impact = e.Id,
    Action = e.Action
   };
   token = pending;
   Status = Transaction.Requested;
   State = Phase.Resolving;
   // This starts the confirmation timeout that Advance checks while the token is Requested or
   // Accepted.
   requestTime = now;
   return true;
  }
  public bool Resolve(DecisionEvidence e, long time, Stamp authority) {
   if (verifying || !Advance(time, authority) || Status != Transaction.Requested ||
    !pending.Matches(e.Token) || (!e.Accepted && e.CooldownUntil < now)) return false;
   verifying = true;
   bool certified;
   try {
    certified = proofs.Decision(e);
   } catch {
    End("decision-verifier-failed");
    return false;
   } finally {
    verifying = false;
   }
   // Status is checked again because the decision may only move a still-Requested token.
   if (!certified || !Live || Status != Transaction.Requested) return false;
   if (e.Accepted) Status = Transaction.Accepted;
   else {
    Status = Transaction.Rejected;
    CooldownUntil = e.CooldownUntil;
    // In retain mode a rejection keeps active time and returns to Passed; otherwise progress
    // resets to Started.
    if (!retainChallengeOnRejection) ActiveTime = 0;
    lastEnd = lastActivity = survivalBoundary = now;
    State = retainChallengeOnRejection ? Phase.Passed : Phase.Started;
   }
   return true;
  }
  public bool Confirm(CommitEvidence e, long time, Stamp authority) {
   if (verifying || !Advance(time, authority) || Status != Transaction.Accepted ||
    !pending.Matches(e.Token) || e.Receipt <= 0) return false;
   verifying = true;
   bool certified;
   try {
    certified = proofs.Commit(e);
   } catch {
    End("commit-verifier-failed");
    return false;
   } finally {
    verifying = false;
   }
   // Unlike the other verifiers, a commit that is not certified ends the encounter instead of just
   // returning false.
   if (!certified) {
    if (Live) End("commit-unproven");
    return false;
   }
   if (!Live || Status != Transaction.Accepted) return false;
   Receipt = e.Receipt;
   Status = Transaction.Confirmed;
   State = Phase.Completed;
   ActiveTime = 0;
   return true;
  }
  public bool TakeRewardTicket(out long receipt) {
   receipt = 0;
   // The receipt can be taken only once after confirmation.
   if (Status != Transaction.Confirmed || State != Phase.Completed || rewardTaken) return false;
   rewardTaken = true;
   receipt = Receipt;
   return true;
  }
  public void Cancel() { if (Live) End("cancelled"); }
  public void Disconnect() { if (Live) End("disconnected"); }
  public void Died() { if (Live) End("dead"); }
  public void EligibilityLost() { if (Live) End("eligibility-lost"); }
 }
}

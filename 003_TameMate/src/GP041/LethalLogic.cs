/*
 * Tracks one creature encounter through a taming lifecycle for one participant under a session
 * stamp. Callers register action origins, feed monotonic time through Advance and threat evidence
 * through Witness, which adds up non-overlapping active time until the Rules minimum is reached.
 * Impact then either applies damage or, when a verified, owned hit would leave health at or below
 * the health fraction, sends a Request to a resolver callback. It completes only when the returned
 * Confirmation echoes the same stamp, actor, hit and attempt. Timeouts, disconnects, ownership
 * changes, deaths and cancellation end the encounter and reset active time.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Reflection.Emit; using System.Threading; using HarmonyLib;
namespace GP041
{
    /// <summary>Immutable encounter thresholds.</summary>
    public sealed class Rules
    {
        /// <summary>
        /// All three are compared against times passed to Machine.Advance: MinimumActive is the
        /// accumulated witnessed time needed before capture, IdleTimeout is the gap after the last
        /// activity that expires the encounter, and MaxWitness is the longest single evidence span.
        /// </summary>
        public readonly long MinimumActive, IdleTimeout, MaxWitness;
        public readonly decimal HealthFraction;
        public Rules(long minimumActive, long idleTimeout, long maxWitness, decimal healthFraction)
        {
            // HealthFraction must lie strictly between 0 and 1; for example 0.25 with a maximum
            // health of 200 puts the capture threshold at 50.
            if (minimumActive <= 0 || idleTimeout <= 0 || maxWitness <= 0 || healthFraction <= 0 || healthFraction >= 1) throw new ArgumentOutOfRangeException("rules");
            MinimumActive = minimumActive; IdleTimeout = idleTimeout; MaxWitness = maxWitness; HealthFraction = healthFraction;
        }
    }

    public sealed class Stamp
    {
        public readonly string Session, Creature, Peer; public readonly long Epoch;
        public Stamp(string session, string creature, string peer, long epoch)
        {
            // Machine.ChangeOwner accepts a new stamp only if it keeps this session and creature
            // and has a strictly larger epoch; the peer may differ.
            if (string.IsNullOrWhiteSpace(session) || string.IsNullOrWhiteSpace(creature) || string.IsNullOrWhiteSpace(peer) || epoch < 0) throw new ArgumentException("identity");
            Session = session; Creature = creature; Peer = peer; Epoch = epoch;
        }
        /// <summary>
        /// Compares all four parts by value, so two separately built stamps with equal fields
        /// match, and a null argument never matches.
        /// </summary>
        public bool Matches(Stamp other) { return other != null && Session == other.Session && Creature == other.Creature && Peer == other.Peer && Epoch == other.Epoch; }
    }

    public sealed class Threat
    {
        /// <summary>
        /// Mutable evidence read by Machine.Witness: every boolean here must be true, and Response
        /// must lie from Defense.Evaded to Defense.SafeRetreat in enum order, for the evidence to
        /// count.
        /// </summary>
        public string Event, Actor; public long Start, End; public Stamp Authority;
        public bool Hostile, Executed, Reachable, CanHarm, Participated, ActorAlive, Provenance;
        public Defense Response;
    }

    public sealed class Origin
    {
        /// <summary>
        /// Actor and Weapon may be null, but Impact treats the action as owned only when Weapon is
        /// non-blank, Actor is the encounter participant and Verified is true.
        /// </summary>
        public readonly string Action, Actor, Weapon; public readonly bool Verified;
        public Origin(string action, string actor, string weapon, bool verified)
        {
            if (string.IsNullOrWhiteSpace(action)) throw new ArgumentException("action");
            Action = action; Actor = actor; Weapon = weapon; Verified = verified;
        }
    }

    public sealed class Hit
    {
        /// <summary>
        /// Event is the hit id that Impact deduplicates; ContinuationOf names an earlier captured
        /// hit whose receipt can suppress this one.
        /// </summary>
        public readonly string Event, Action, ContinuationOf; public readonly decimal Damage;
        public Hit(string id, string action, decimal damage, string continuationOf = null)
        {
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(action) || damage < 0) throw new ArgumentException("hit");
            Event = id; Action = action; Damage = damage; ContinuationOf = continuationOf;
        }
    }

    /// <summary>A capture request whose stamp, actor, hit, action, and attempt
    /// are exchanged as one unit. Old answers therefore cannot pair with a new
    /// request or another peer's authority.</summary>
    public sealed class Request
    {
        public readonly Stamp Authority;
        public readonly string Actor, Hit, Action;
        public readonly long Attempt;
        public Request(Stamp authority, string actor, string hit, string action, long attempt)
        {
            Authority = authority; Actor = actor; Hit = hit; Action = action; Attempt = attempt;
        }
    }

    /// <summary>
    /// The resolver's echo of a Request; Impact accepts it only when stamp, actor, hit and attempt
    /// all equal the issued request, which is exactly what For copies. Action is not part of the
    /// echo.
    /// </summary>
    public sealed class Confirmation
    {
        public readonly Stamp Authority;
        public readonly string Actor, Hit;
        public readonly long Attempt;
        public Confirmation(Stamp authority, string actor, string hit, long attempt)
        {
            Authority = authority; Actor = actor; Hit = hit; Attempt = attempt;
        }
        public static Confirmation For(Request request)
        {
            return new Confirmation(request.Authority, request.Actor, request.Hit, request.Attempt);
        }
    }

    public sealed class Answer
    {
        public readonly bool Accepted;
        /// <summary>
        /// An answer with Accepted true but a missing or mismatched Confirmed still ends the
        /// encounter as rejected-or-unconfirmed.
        /// </summary>
        public readonly Confirmation Confirmed;
        public Answer(bool accepted, Confirmation confirmed)
        { Accepted = accepted; Confirmed = confirmed; }
    }

    /// <summary>Deterministic platform-independent lifecycle. Native adapters
    /// must serialize access per creature. Barrier callbacks execute inline.</summary>
    public sealed class Machine
    {
        private readonly Rules rules;
        private readonly string actor;
        /// <summary>
        /// Keyed by action id and holding the first registered origin; this map is the only way
        /// Impact decides that a hit is owned.
        /// </summary>
        private readonly Dictionary<string, Origin> origins = new Dictionary<string, Origin>();
        /// <summary>
        /// Hit ids are added before any other check, so an id first refused as a closed action or a
        /// suppressed continuation returns Duplicate on every later submission.
        /// </summary>
        private readonly HashSet<string> hits = new HashSet<string>();
        /// <summary>
        /// Evidence ids are added only after every other check passes, so rejected evidence can be
        /// submitted again.
        /// </summary>
        private readonly HashSet<string> witnesses = new HashSet<string>();
        private readonly HashSet<string> closedActions = new HashSet<string>();
        /// <summary>
        /// Maps a captured hit event to its action; Impact uses it to suppress continuations and
        /// CloseAction prunes it.
        /// </summary>
        private readonly Dictionary<string, string> receipts =
            new Dictionary<string, string>();
        private readonly List<string> audit = new List<string>();
        /// <summary>
        /// now is the last time given to Advance; lastEnd is the end of the latest accepted
        /// evidence and keeps overlapping spans from being counted twice; attempt numbers resolver
        /// requests from 1.
        /// </summary>
        private long now, lastActivity, lastEnd, attempt;
        /// <summary>
        /// busy is true only while the resolver callback runs, so a nested Impact throws and a
        /// nested Witness returns false. connected is never set back to true once cleared.
        /// </summary>
        private bool busy, eligible, connected = true;
        public Stamp Authority { get; private set; }
        public Phase State { get; private set; }
        public decimal Health { get; private set; }
        public decimal Maximum { get; private set; }
        public long ActiveTime { get; private set; }
        public int Captures { get; private set; }
        public int Rewards { get; private set; }
        public int Requests { get; private set; }
        /// <summary>
        /// Captures is raised only on a confirmed capture, which also completes the encounter and
        /// blocks later lethal paths, so it cannot pass 1.
        /// </summary>
        public bool Tamed { get { return Captures == 1; } }
        public bool Reserved { get { return busy; } }
        public string EndReason { get; private set; }
        public IEnumerable<string> Audit { get { return audit.AsReadOnly(); } }

        public Machine(Rules config, Stamp authority, string participant,
            decimal health, decimal maximum, bool canTame)
        {
            // Health must lie in (0, maximum]. A creature that cannot be tamed starts Ended with
            // reason ineligible, so every later Witness and lethal hit is refused.
            if (config == null || authority == null || string.IsNullOrWhiteSpace(participant) || maximum <= 0 || health <= 0 || health > maximum)
                throw new ArgumentException("encounter");
            rules = config; Authority = authority; actor = participant;
            Health = health; Maximum = maximum; eligible = canTame;
            State = canTame ? Phase.Eligible : Phase.Ended; EndReason = canTame ? null : "ineligible";
            audit.Add("encounter:" + State);
        }

        public void Advance(long time)
        {
            // Equal time is allowed. Expiry counts from lastActivity, which starts at 0, so with
            // IdleTimeout 30000 an encounter with no accepted evidence ends at the first Advance
            // to 30000 or later.
            if (time < now) throw new ArgumentOutOfRangeException("monotonic time");
            now = time; if (Live && now - lastActivity >= rules.IdleTimeout) End("expired");
        }
        private bool Live { get { return State != Phase.Ended && State != Phase.Completed; } }

        /// <summary>
        /// Registering an identical origin twice does nothing; the first origin for an action is
        /// kept and can never be replaced.
        /// </summary>
        public void Register(Origin origin)
        {
            if (origin == null) throw new ArgumentNullException("origin");
            Origin existing;
            if (origins.TryGetValue(origin.Action, out existing))
            {
                if (existing.Actor != origin.Actor ||
                    existing.Weapon != origin.Weapon ||
                    existing.Verified != origin.Verified)
                    throw new InvalidOperationException("action identity conflict");
                return;
            }
            origins.Add(origin.Action, origin);
        }

        public void CloseAction(string action)
        {
            // Closing is permanent: later hits on the action return ClosedAction. Its receipts are
            // dropped so they no longer suppress continuations; keys are collected first because
            // removing from a dictionary while enumerating it throws.
            closedActions.Add(action);
            var stale = new List<string>();
            foreach (var receipt in receipts)
                if (receipt.Value == action) stale.Add(receipt.Key);
            foreach (var key in stale) receipts.Remove(key);
        }

        public bool Witness(Threat evidence)
        {
            if (evidence == null) throw new ArgumentNullException("evidence");
            // Besides the flags, evidence must end no later than now, last no longer than
            // MaxWitness, not end before the previous accepted evidence, and have ended less than
            // IdleTimeout ago.
            if (!Live || busy || !Authority.Matches(evidence.Authority) ||
                evidence.Actor != actor || !eligible || !connected ||
                string.IsNullOrWhiteSpace(evidence.Event) ||
                !evidence.Provenance || !evidence.Hostile || !evidence.Executed ||
                !evidence.Reachable || !evidence.CanHarm || !evidence.Participated ||
                !evidence.ActorAlive ||
                evidence.Response < Defense.Evaded || evidence.Response > Defense.SafeRetreat ||
                evidence.Start < 0 ||
                evidence.End > now || evidence.End <= evidence.Start ||
                evidence.End - evidence.Start > rules.MaxWitness ||
                evidence.End < lastEnd || now - evidence.End >= rules.IdleTimeout)
                return false;
            if (!witnesses.Add(evidence.Event)) return false;
            // Only the part after lastEnd counts: with lastEnd 100, evidence from 80 to 150 adds
            // 50, and evidence from 120 to 150 adds 30.
            ActiveTime += evidence.End - Math.Max(evidence.Start, lastEnd);
            lastEnd = evidence.End; lastActivity = evidence.End;
            // State is recomputed on each accepted evidence: Witnessed below the minimum, Passed
            // at or above it, and Enabled when health is already at or below the threshold.
            State = ActiveTime >= rules.MinimumActive ? Phase.Passed : Phase.Witnessed;
            if (State == Phase.Passed && Health <= Maximum * rules.HealthFraction) State = Phase.Enabled;
            audit.Add("witness:" + evidence.Response + ":" + ActiveTime);
            return true;
        }

        /// <summary>
        /// Setting valid back to true does not revive an encounter that has already ended.
        /// </summary>
        public void Eligibility(bool valid) { eligible = valid; if (!valid && Live) End("eligibility-lost"); }
        public void Disconnect() { connected = false; if (Live) End("disconnected"); }
        public void ChangeOwner(Stamp next)
        {
            // Accepting a new stamp ends a live encounter, and a request stamped with the old
            // authority then fails validation in Impact.
            if (next == null || next.Session != Authority.Session || next.Creature != Authority.Creature || next.Epoch <= Authority.Epoch)
                throw new ArgumentException("ownership revision");
            Authority = next; if (Live) End("ownership-changed");
        }
        public void Cancel() { if (Live) End("cancelled"); }
        public void ActorDied() { if (Live) End("actor-dead"); }
        public void CreatureDied() { Health = 0; if (Live) End("creature-dead"); }
        /// <summary>
        /// Clearing ActiveTime makes every later lethal check in Impact fail.
        /// </summary>
        private void End(string reason) { State = Phase.Ended; ActiveTime = 0; EndReason = reason; audit.Add("ended:" + reason); }

        public Resolution Impact(Hit hit, Func<Request, Answer> resolve)
        {
            if (hit == null) throw new ArgumentNullException("hit");
            // A resolver that calls Impact again on the same machine reaches this throw.
            if (busy) throw new InvalidOperationException("serialize impacts before submission");
            if (!hits.Add(hit.Event)) return Resolution.Duplicate;
            if (closedActions.Contains(hit.Action)) return Resolution.ClosedAction;
            string resolvedAction;
            // A hit that continues a captured hit of the same action is dropped; one that
            // continues a receipt of another action is processed normally.
            if (hit.ContinuationOf != null &&
                receipts.TryGetValue(hit.ContinuationOf, out resolvedAction) &&
                resolvedAction == hit.Action)
                return Resolution.SuppressedContinuation;
            Origin origin;
            bool owned = origins.TryGetValue(hit.Action, out origin) && origin.Verified &&
                origin.Actor == actor && !string.IsNullOrWhiteSpace(origin.Weapon);
            decimal after = Math.Max(0, Health - hit.Damage);
            // Example: Maximum 200, fraction 0.25, Health 70. Damage 30 leaves 40, which is at
            // most 50, so with enough active time and an owned action the resolver is asked.
            // Damage 10 leaves 60 and only deals damage.
            bool lethal = Live && connected && eligible && ActiveTime >= rules.MinimumActive &&
                Health > 0 && hit.Damage > 0 && owned && after <= Maximum * rules.HealthFraction && resolve != null;
            if (lethal)
            {
                State = Phase.Enabled;
                audit.Add("capture-enabled");
                Request request = new Request(Authority, actor, hit.Event,
                    hit.Action, ++attempt);
                ++Requests; busy = true;
                State = Phase.Resolving; audit.Add("requested:" + attempt);
                Answer answer = null;
                // A resolver exception is recorded by type name and handled as a null answer; busy
                // is cleared either way.
                try { answer = resolve(request); }
                catch (Exception ex) { audit.Add("resolver-failed:" + ex.GetType().Name); }
                finally { busy = false; }
                // Re-checked after the callback because the resolver may have called Disconnect,
                // ChangeOwner, CreatureDied or Eligibility on this machine while it ran.
                bool valid = State == Phase.Resolving && eligible && connected &&
                    Health > 0 && Authority.Matches(request.Authority);
                Confirmation confirmed;
                if (valid && answer != null && answer.Accepted)
                {
                    audit.Add("accepted:" + attempt);
                    confirmed = answer.Confirmed;
                    if (confirmed != null && Authority.Matches(confirmed.Authority) &&
                        confirmed.Actor == actor && confirmed.Hit == hit.Event &&
                        confirmed.Attempt == request.Attempt)
                    {
                        State = Phase.Completed; ++Captures; ++Rewards; ActiveTime = 0;
                        // hit.Event is unique at this point because duplicates were rejected
                        // above, so this Add cannot collide.
                        receipts.Add(hit.Event, hit.Action);
                        audit.Add("confirmed:" + attempt); audit.Add("rewarded:" + attempt);
                        return Resolution.Captured;
                    }
                }
                // A refused or unconfirmed capture ends the encounter, then falls through so the
                // hit's damage is still applied.
                if (Live) End("rejected-or-unconfirmed");
            }
            Health = Math.Max(0, Health - hit.Damage);
            if (Health == 0 && Live) End("creature-dead");
            else if (Live && ActiveTime >= rules.MinimumActive)
                State = Health <= Maximum * rules.HealthFraction ? Phase.Finishable : Phase.Passed;
            audit.Add("damage:" + hit.Event + ":" + Health);
            return Resolution.Damaged;
        }
    }
}

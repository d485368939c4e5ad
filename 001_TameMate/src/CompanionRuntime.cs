/*
 * Per-frame driver for the local player's companion controls, plus shared lookups used by
 * companion logic. Update polls on staggered timers: it finds the looked-at tame every 0.15 s,
 * handles Alt plus a digit to assign that tame a group, and checks recovery every second. The
 * static helpers scan Character.GetAllCharacters and keep short-lived static caches: formation
 * members per owner and group for 1 s, hostile candidates for 1 s, and one owner's threat for 0.5
 * s. Repeated calls within those windows reuse the results. Nearby and FormationMembers return
 * shared lists that later calls overwrite, so callers must copy a list before keeping it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TameMate
{
    internal sealed class CompanionRuntime : MonoBehaviour
    {
        /// <summary>
        /// The tame under the local player's hover, refreshed every 0.15 s. It is null while there
        /// is no local player.
        /// </summary>
        internal static Character Selected { get; private set; }
        /// <summary>
        /// Keyed by owner ID times 16 plus the group (0..8), so each owner and group pair gets its
        /// own slot. Caches are refilled in place and never removed.
        /// </summary>
        private static readonly Dictionary<long, FormationCache> FormationCaches =
            new Dictionary<long, FormationCache>();
        private sealed class FormationCache
        {
            internal float Expires;
            internal readonly List<Character> Members = new List<Character>();
        }
        /// <summary>
        /// Untamed, non-player characters with an AI. FindHostileTarget rebuilds this list at most
        /// once a second.
        /// </summary>
        private static readonly List<Character> HostileCandidates =
            new List<Character>();
        private static float hostileCandidatesExpire;

        // Short-lived cache of the threat assessment, keyed by owner, so the
        // full character enumeration does not run on every call.
        private const float ThreatCacheSeconds = 0.5f;
        private static Character s_cachedThreat;
        private static float s_cachedThreatExpires;
        /// <summary>
        /// The cache holds one owner at a time, so asking about a different owner forces a fresh
        /// scan.
        /// </summary>
        private static long s_cachedThreatOwnerId;
        /// <summary>
        /// The last attacker that triggered an alert and when it did, used to drop repeat alerts
        /// within 0.75 s.
        /// </summary>
        private static float s_lastDefensiveAlertTime;
        private static int s_lastDefensiveAlertAttackerId;

        private float nextSelection;
        private float nextRecovery;

        private void Update()
        {
            if (!Player.m_localPlayer)
            {
                Selected = null;
                return;
            }

            if (TameMateConfig.ReadinessKey != null &&
                TameMateConfig.ReadinessKey.Value.IsDown())
                BiomeReadinessEngine.ShowReadinessHud(Player.m_localPlayer);

            Player localRoller = Player.m_localPlayer;
            if (localRoller)
            {
                // Called on every frame while dodge invincibility lasts, not once per roll.
                if (localRoller.IsDodgeInvincible())
                    SoulsCombatEngine.OnPlayerDodgeRoll(localRoller);
            }

            if (Time.time >= nextSelection)
            {
                nextSelection = Time.time + 0.15f;
                Selected = FindLookedAtTame();
            }
            if (Selected && (Input.GetKey(KeyCode.LeftAlt) ||
                Input.GetKey(KeyCode.RightAlt)))
            {
                // Alt+1 to Alt+8 select groups 1 to 8 and Alt+0 selects group 0. For example,
                // group 3 maps to Alpha1 + 2 = Alpha3, which relies on Alpha1..Alpha8 being
                // consecutive KeyCode values.
                for (int group = 0; group <= 8; group++)
                {
                    KeyCode key = group == 0
                        ? KeyCode.Alpha0
                        : KeyCode.Alpha1 + (group - 1);
                    if (Input.GetKeyDown(key))
                    {
                        CompanionNet.SetGroup(Selected, group);
                        Player.m_localPlayer.Message(
                            MessageHud.MessageType.Center,
                            string.Format("TameMate: grupo {0}", group));
                    }
                }
            }
            if (Time.time >= nextRecovery)
            {
                nextRecovery = Time.time + 1f;
                UpdateRecovery();
            }
        }

        private static Character FindLookedAtTame()
        {
            GameObject hover = Player.m_localPlayer.GetHoverObject();
            Character c = hover ? hover.GetComponentInParent<Character>() : null;
            return c && c.IsTamed() ? c : null;
        }

        private static readonly List<Character> s_nearbyBuffer = new List<Character>(32);

        /// <summary>
        /// Clears and returns the shared s_nearbyBuffer, so a later call empties a list that a
        /// caller may still be iterating. A group of -1 means any group. Encounter bosses are
        /// always excluded.
        /// </summary>
        internal static List<Character> Nearby(float range, int group = -1)
        {
            s_nearbyBuffer.Clear();
            if (!Player.m_localPlayer) return s_nearbyBuffer;
            // Avoid per-frame sqrt: compare squared distances
            float r2 = range * range;
            Vector3 playerPos = Player.m_localPlayer.transform.position;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!c || !c.IsTamed() || TameMate.SoldaVia.TamedBossEncounter.IsEncounterBoss(c) ||
                    (c.transform.position - playerPos).sqrMagnitude > r2) continue;
                if (group >= 0 && CompanionState.Group(c) != group) continue;
                s_nearbyBuffer.Add(c);
            }
            return s_nearbyBuffer;
        }

        /// <summary>
        /// Player ID 0 stands for no owner, so it is never matched to a player.
        /// </summary>
        internal static Player FindPlayer(long id)
        {
            if (id == 0L) return null;
            if (Player.m_localPlayer && Player.m_localPlayer.GetPlayerID() == id)
                return Player.m_localPlayer;
            foreach (Player p in Player.GetAllPlayers())
                if (p && p.GetPlayerID() == id) return p;
            return null;
        }

        internal static List<Character> FormationMembers(
            Player owner, int group)
        {
            // Negative groups are folded into group 0.
            int normalized = group <= 0 ? 0 : group;
            // For example, owner 5 with group 3 gives key 5 * 16 + 3 = 83.
            long cellKey = owner.GetPlayerID() * 16L + normalized;
            FormationCache cache;
            if (!FormationCaches.TryGetValue(cellKey, out cache))
            {
                cache = new FormationCache();
                FormationCaches[cellKey] = cache;
            }
            // Within the 1 s window the shared cached list is returned as it is. It may hold
            // characters that have since changed order or been destroyed.
            if (Time.time < cache.Expires) return cache.Members;

            cache.Expires = Time.time + 1f;
            cache.Members.Clear();
            foreach (Character c in Character.GetAllCharacters())
            {
                // Members are the owner's tamed Follow companions within 80 units (6400 is 80
                // squared). Group 0 also takes companions whose stored group is negative.
                if (!c || !c.IsTamed() ||
                    TameMate.SoldaVia.TamedBossEncounter.IsEncounterBoss(c) ||
                    CompanionState.Owner(c) != owner.GetPlayerID() ||
                    CompanionState.Order(c) != CompanionOrder.Follow ||
                    (c.transform.position - owner.transform.position)
                        .sqrMagnitude > 6400f) continue;
                int companionGroup = CompanionState.Group(c);
                bool eligible = normalized == 0
                    ? companionGroup <= 0
                    : companionGroup == normalized;
                if (!eligible) continue;
                cache.Members.Add(c);
            }
            // Sorting by instance ID keeps each member at the same index across refreshes, as long
            // as the set of members is unchanged.
            cache.Members.Sort((a, b) =>
                a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return cache.Members;
        }

        internal static Character FindThreatToPlayer(Player owner,
            Character companion, float range)
        {
            if (!owner) return null;

            long ownerId = owner.GetPlayerID();
            float now = Time.time;
            // A cached threat is reused only within 0.5 s, for the same owner, and only while it
            // is alive, untamed and within the requested range. For example, with range 10 a
            // threat 11 units away forces a rescan.
            if (now < s_cachedThreatExpires && s_cachedThreatOwnerId == ownerId &&
                s_cachedThreat && s_cachedThreat.GetHealth() > 0f &&
                !s_cachedThreat.IsTamed() &&
                (s_cachedThreat.transform.position - owner.transform.position)
                    .sqrMagnitude <= range * range) return s_cachedThreat;
            // The reuse check needs a live cached threat, so a scan that finds none is repeated on
            // the next call.
            s_cachedThreatExpires = now + ThreatCacheSeconds;
            s_cachedThreatOwnerId = ownerId;

            // The closest live creature whose AI targets the owner is the threat.
            Vector3 center = owner.transform.position;
            Character attacker = null;
            // best starts at range squared and the test uses <=. A creature exactly at range
            // therefore qualifies, and among equally close creatures the later one in the
            // enumeration wins.
            float best = range * range;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!c || c.IsTamed() || c.IsPlayer() || c.GetHealth() <= 0f)
                    continue;
                BaseAI ai = c.GetBaseAI();
                if (!ai) continue;
                bool targets = ReferenceEquals(
                    ai.GetTargetCreature(), owner);
                float d = (c.transform.position - center).sqrMagnitude;
                if (targets && d <= best) { attacker = c; best = d; }
            }
            s_cachedThreat = attacker;
            return attacker;
        }

        internal static void AlertDefensiveCompanions(Player player,
            Character attacker)
        {
            // Repeated alerts for the same attacker within a short window are skipped.
            if (!player || !attacker || attacker.IsTamed() || attacker.IsPlayer())
                return;

            int attackerId = attacker.GetInstanceID();
            float now = Time.time;
            // For example, two hits from the same attacker 0.5 s apart send a single alert, while
            // a different attacker is alerted at once.
            if (s_lastDefensiveAlertAttackerId == attackerId &&
                now - s_lastDefensiveAlertTime < 0.75f) return;
            s_lastDefensiveAlertAttackerId = attackerId;
            s_lastDefensiveAlertTime = now;

            long ownerId = player.GetPlayerID();
            Vector3 center = player.transform.position;
            foreach (Character c in Character.GetAllCharacters())
            {
                // Alerts go only to the player's own companions within 40 units (1600 is 40
                // squared) that are neither ridden nor mounted. Companions in the Passive or Flee
                // stance are left out.
                if (!c || !c.IsTamed() ||
                    TameMate.SoldaVia.TamedBossEncounter.IsEncounterBoss(c) ||
                    CompanionState.Owner(c) != ownerId ||
                    c.HaveRider() || ExternalMountBridge.IsMounted(c) ||
                    (c.transform.position - center).sqrMagnitude > 1600f)
                    continue;
                var stance = CompanionState.Stance(c);
                if ((stance == CompanionStance.Passive ||
                     stance == CompanionStance.Flee)) continue;
                CompanionMotor m = c.GetComponent<CompanionMotor>();
                if (m) m.DefendOwnerFrom(attacker);
            }
        }

        internal static bool IsHostileCandidate(Character source,
            Character target)
        {
            // The target must be alive and distinct from the source. A vanilla enemy match returns
            // true at once; otherwise any untamed non-player with an AI counts, even one the
            // vanilla faction rules do not treat as an enemy.
            if (!source || !target || ReferenceEquals(source, target) ||
                target.GetHealth() <= 0f) return false;
            if (BaseAI.IsEnemy(source, target)) return true;
            // Otherwise any live AI-driven character that is neither tamed nor
            // a player counts as hostile.
            return !target.IsTamed() && !(target is Player) &&
                target.GetBaseAI();
        }

        internal static Character FindHostileTarget(Character source,
            Vector3 center, float range)
        {
            // The vanilla choice comes first.
            Character exact = BaseAI.FindClosestEnemy(source, center, range);
            // If FindClosestEnemy finds nothing, IsHostileCandidate rejects the null result and
            // the search falls through to the cached scan.
            if (IsHostileCandidate(source, exact)) return exact;

            // Fall back to the closest candidate from a cached list of
            // AI-driven characters that are neither tamed nor players.
            if (Time.time >= hostileCandidatesExpire)
            {
                hostileCandidatesExpire = Time.time + 1f;
                HostileCandidates.Clear();
                foreach (Character c in Character.GetAllCharacters())
                    if (c && !c.IsTamed() && !(c is Player) && c.GetBaseAI())
                        HostileCandidates.Add(c);
            }
            Character best = null;
            // The test here is strict <, so a candidate exactly at range is excluded and the first
            // of several equally close candidates is kept.
            float bestDistance = range * range;
            foreach (Character c in HostileCandidates)
            {
                // The cache can be up to 1 s old, so each entry is checked again for being alive
                // and hostile to this source.
                if (!IsHostileCandidate(source, c)) continue;
                float distance = (c.transform.position - center).sqrMagnitude;
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = c;
            }
            return best;
        }

        // Companions whose recovery has ended come back at full health and
        // no longer aggravated.
        private static void UpdateRecovery()
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                // Companions still recovering are skipped. A nonzero RecoverUntilKey on one that
                // is no longer recovering means its recovery has just ended. The key is zeroed
                // before healing, so the heal happens once per recovery.
                if (!c || !c.IsTamed() || CompanionState.Recovering(c)) continue;
                ZDO zdo = CompanionState.Zdo(c);
                if (zdo == null || zdo.GetLong(
                    CompanionState.RecoverUntilKey, 0L) == 0L) continue;
                zdo.Set(CompanionState.RecoverUntilKey, 0L);
                c.SetHealth(c.GetMaxHealth());
                c.GetBaseAI()?.SetAggravated(
                    false, BaseAI.AggravatedReason.Damage);
            }
        }
    }
}

/*
 * While the local player rides a tamed creature's saddle, makes physics ignore contacts between
 * the rider's solid colliders and the creature's solid colliders, and undoes only the pairs it
 * changed when riding stops. Begin points the guard at a creature, saddle and network view and
 * enables it. Update then calls Tick, which runs at most every 0.25 seconds, checks that the ride
 * is valid, builds the collider pairs when a new rider appears and reapplies any ignore that was
 * lost. Restore returns changed pairs to their recorded state and clears the cache; it runs on
 * invalidation, rider change, disable and destroy.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace TameMate.SoldaVia
{
    public sealed class RiderCollisionGuard0739 : MonoBehaviour
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("TameMate Rider Collision");
        private readonly List<Pair> pairs = new List<Pair>(8);
        private Character creature;
        private Sadle saddle;
        private ZNetView view;
        private Player rider;
        private MountContactProbe0739 probe;
        private float nextCheck, deadline, nextLog;
        private bool hadRider;

        /// <summary>
        /// RestoreIgnored is the state a pair returns to in Restore. Changed marks pairs this guard
        /// has set to ignored.
        /// </summary>
        private struct Pair
        {
            public Collider Rider, Mount;
            public bool RestoreIgnored, Changed;
        }

        public void Begin(Character c, Sadle seat, ZNetView net, MountContactProbe0739 contacts = null)
        {
            // Calling Begin again for the same creature and saddle while enabled does nothing; any
            // other target first undoes the previous pairs.
            if (enabled && ReferenceEquals(creature, c) && ReferenceEquals(saddle, seat)) return;
            Restore();
            creature = c; saddle = seat; view = net; probe = contacts; nextCheck = Time.time;
            // A rider has 30 seconds to mount before the guard gives up.
            deadline = Time.time + 30f; hadRider = false; enabled = true;
        }

        private void Update() { Tick(Time.time); }

        public void Tick(float now)
        {
            // Throttles checks: a tick at 10.0 schedules the next one for 10.25.
            if (now < nextCheck) return; nextCheck = now + 0.25f;
            if (!(bool)creature || !(bool)saddle || !(bool)view || !view.IsValid() || !creature.IsTamed() || creature.IsDead()) { Restore(); enabled = false; return; }
            Player candidate = Player.m_localPlayer;
            // The ride counts only if this client owns the creature's view, the saddle has a valid
            // user and the local player's doodad controller is this saddle.
            bool rightful = (bool)candidate && view.IsOwner() && saddle.HaveValidUser() && ReferenceEquals(candidate.GetDoodadController(), saddle);
            // Before the first rider the guard keeps polling until the deadline; after a ride has
            // started, any loss of the rider disables it.
            if (!rightful) { Restore(); if (hadRider || now >= deadline) enabled = false; return; }

            hadRider = true;
            if (!ReferenceEquals(rider, candidate)) { Restore(); rider = candidate; CachePairs(); nextLog = now;
                Log.LogInfo("0.7.45: rider/body contact guard attached; creature=" + ((UnityEngine.Object)creature).name + "; pairs=" + pairs.Count + ". World collisions remain active."); }
            if ((bool)probe) probe.SetActive(true);
            int changed = 0;
            for (int i = 0; i < pairs.Count; i++)
            {
                Pair p = pairs[i];
                // Destroyed, disabled and trigger colliders are left alone until a later tick.
                if (!(bool)p.Rider || !(bool)p.Mount || !p.Rider.enabled || !p.Mount.enabled || p.Rider.isTrigger || p.Mount.isTrigger) continue;
                // Pairs that are already ignored stay unmarked, so Restore never touches them.
                if (Physics.GetIgnoreCollision(p.Rider, p.Mount)) continue;
                Physics.IgnoreCollision(p.Rider, p.Mount, true);
                // Pair is a struct, so the modified copy must be written back to the list.
                p.Changed = true; pairs[i] = p; changed++;
            }
            // Logs repairs at most once every 30 seconds.
            if (changed > 0 && now >= nextLog)
            {
                Log.LogInfo("0.7.45: repaired " + changed + " rider/mount collision exclusions; creature=" + ((UnityEngine.Object)creature).name + ". No terrain or obstacle pair was altered.");
                nextLog = now + 30f;
            }
        }

        private void CachePairs()
        {
            if ((bool)creature) BjornMount0739.AdjustSeat(((Component)creature).GetComponent<Tameable>(), creature);
            Rigidbody ourBody = ((Component)rider).GetComponent<Rigidbody>();
            Rigidbody horseBody = ((Component)creature).GetComponent<Rigidbody>();
            if (!(bool)ourBody || !(bool)horseBody) return;
            Collider own = rider.GetCollider();
            Collider[] ours = ((Component)rider).GetComponentsInChildren<Collider>(true);
            Collider[] theirs = ((Component)creature).GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < ours.Length; i++)
            {
                // Includes inactive children, but keeps only solid colliders driven by the rider's
                // own Rigidbody; the creature side is filtered the same way.
                Collider a = ours[i]; if (!(bool)a || a.isTrigger || a.attachedRigidbody != ourBody) continue;
                for (int j = 0; j < theirs.Length; j++)
                {
                    Collider b = theirs[j]; if (!(bool)b || b == a || b.isTrigger || b.attachedRigidbody != horseBody) continue;
                    // The rider's main collider always restores to colliding; other colliders keep
                    // whatever ignore state they had before.
                    pairs.Add(new Pair { Rider = a, Mount = b, RestoreIgnored = a != own && Physics.GetIgnoreCollision(a, b) });
                }
            }
        }

        private void Restore()
        {
            // Only pairs this guard changed, and whose current state differs from the recorded
            // one, are reset.
            foreach (Pair p in pairs)
                if (p.Changed && (bool)p.Rider && (bool)p.Mount && Physics.GetIgnoreCollision(p.Rider, p.Mount) != p.RestoreIgnored)
                    Physics.IgnoreCollision(p.Rider, p.Mount, p.RestoreIgnored);
            // Clearing the rider forces the pairs to be rebuilt on the next valid tick.
            pairs.Clear(); rider = null;
            if ((bool)probe) probe.SetActive(false);
        }

        private void OnDisable() { Restore(); }
        private void OnDestroy() { Restore(); }
    }
}

/*
 * Gathers item drops around the local player's mount. Items go first into the player's inventory.
 * If the player is encumbered or the inventory is full, they go into the mount's saddlebag
 * inventory instead. Update runs this sweep at most every 0.3 seconds while mounted auto-pickup is
 * enabled, and CollectNow runs the same sweep once on demand. Both share the static Hits buffer,
 * Seen set and cached layer mask, so a sweep must not start while another is running. Each sweep
 * turns every collider hit into its ItemDrop once and stops after 16 successful collections.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TameMate
{
    internal sealed class MountedLootCollector : MonoBehaviour
    {
        /// <summary>
        /// Shared result buffer for OverlapSphereNonAlloc. At most 128 colliders are returned per
        /// sweep, however many drops lie in range.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[128];
        /// <summary>
        /// Instance IDs of drops already handled in the current sweep. A drop with several
        /// colliders is hit once per collider, and this set stops it from being picked up or bagged
        /// twice.
        /// </summary>
        private static readonly HashSet<int> Seen = new HashSet<int>();
        /// <summary>
        /// Cached layer mask; 0 means it has not been looked up yet.
        /// </summary>
        private static int s_itemLayerMask;

        /// <summary>
        /// Time.time at or after which the next periodic sweep may run.
        /// </summary>
        private float nextScan;

        /// <summary>
        /// Looks up the "item" layer once. If that layer is missing, GetMask returns 0 and -1 is
        /// cached instead: as a mask -1 matches every layer, so the ItemDrop lookup does the
        /// filtering, and the lookup is not repeated on later calls.
        /// </summary>
        private static int GetItemMask()
        {
            if (s_itemLayerMask == 0)
            {
                int mask = LayerMask.GetMask("item");
                s_itemLayerMask = mask != 0 ? mask : -1;
            }
            return s_itemLayerMask;
        }

        private void Update()
        {
            if (!TameMateConfig.MountedAutoPickup.Value || Time.time < nextScan)
            {
                return;
            }
            // Throttle independent of frame rate: a scan at t = 10.0 blocks further scans until t
            // >= 10.3.
            nextScan = Time.time + 0.3f;

            Player player = Player.m_localPlayer;
            if (!player || player.IsTeleporting() || player.InCutscene())
            {
                return;
            }

            // Nothing is collected unless MountedCombat reports a mount for the local player.
            Character mount = MountedCombat.FindLocalMount();
            if (!mount)
            {
                return;
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return;
            }

            Seen.Clear();
            int collected = 0;
            Vector3 center = mount.transform.position + Vector3.up * 0.5f;
            // The configured radius, but never less than the mount's own radius plus 3.5, then
            // scaled by the season multiplier. Example: config 4, mount radius 1.5, multiplier 1.2
            // gives max(4, 5.0) * 1.2 = 6.0.
            float radius = Mathf.Max(TameMateConfig.MountedPickupRadius.Value, mount.GetRadius() + 3.5f) * SeasonBridge.LootRadiusMultiplier;
            // QueryTriggerInteraction.Collide also returns trigger colliders.
            int hitCount = Physics.OverlapSphereNonAlloc(center, radius, Hits, GetItemMask(), QueryTriggerInteraction.Collide);

            for (int i = 0; i < hitCount && collected < 16; i++)
            {
                Collider hitCollider = Hits[i];
                // Each slot is cleared as it is read, so the static buffer does not keep
                // references to objects destroyed below.
                Hits[i] = null;
                if (!hitCollider)
                {
                    continue;
                }

                // The collider can sit on a child object, so the ItemDrop is searched for up the
                // parent chain.
                ItemDrop drop = hitCollider.GetComponentInParent<ItemDrop>();
                // Seen.Add returns false for a drop already handled this sweep, which skips
                // duplicates.
                if (!drop || !Seen.Add(drop.GetInstanceID()) || !drop.CanPickup(true) || drop.m_itemData == null)
                {
                    continue;
                }

                // The player's inventory is tried first. If Pickup fails, the loop moves on
                // without trying the saddlebags, and only successful pickups count toward the cap
                // of 16.
                if (!player.IsEncumbered() && inventory.CanAddItem(drop.m_itemData, drop.m_itemData.m_stack))
                {
                    if (player.Pickup(drop.gameObject, false, true))
                    {
                        collected++;
                    }
                    continue;
                }

                // Fallback used when the player is encumbered or the inventory cannot take the
                // whole stack.
                Inventory saddlebags = CompanionSaddlebags.GetInventory(mount, true);
                if (saddlebags != null && saddlebags.CanAddItem(drop.m_itemData, drop.m_itemData.m_stack) && saddlebags.AddItem(drop.m_itemData))
                {
                    collected++;
                    RoutineNotificationPolicy.MessageExceptRoutineTopLeft(player, MessageHud.MessageType.TopLeft, string.Format("Alforjas: +{0} {1}", drop.m_itemData.m_stack, drop.m_itemData.m_shared.m_name), 0, null, false);
                    // The item now lives in the saddlebags, so the world drop is removed to avoid
                    // leaving a copy. For a networked drop, ownership is claimed before the
                    // scene-level destroy.
                    ZNetView view = drop.GetComponent<ZNetView>();
                    if (view && view.IsValid())
                    {
                        view.ClaimOwnership();
                        ZNetScene.instance.Destroy(drop.gameObject);
                    }
                    else
                    {
                        Destroy(drop.gameObject);
                    }
                }
            }

            // Nulls up to four slots after the last hit; with hitCount 10 that is slots 10 to 13.
            // With hitCount 128 the Hits.Length bound makes this loop do nothing.
            for (int i = hitCount; i < Hits.Length && i < hitCount + 4; i++)
            {
                Hits[i] = null;
            }
        }

        /// <summary>
        /// One-off sweep with the same rules as Update, but no interval and no config toggle.
        /// </summary>
        internal static void CollectNow(Character mount, Player player)
        {
            if (!mount || !player)
            {
                return;
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return;
            }

            // Centre and radius are worked out exactly as in Update.
            Vector3 center = mount.transform.position + Vector3.up * 0.5f;
            float radius = Mathf.Max(TameMateConfig.MountedPickupRadius.Value, mount.GetRadius() + 3.5f) * SeasonBridge.LootRadiusMultiplier;
            int hitCount = Physics.OverlapSphereNonAlloc(center, radius, Hits, GetItemMask(), QueryTriggerInteraction.Collide);

            // Seen is cleared after the physics query here, which is equivalent because the query
            // does not touch Seen.
            Seen.Clear();
            int collected = 0;
            for (int i = 0; i < hitCount && collected < 16; i++)
            {
                Collider hitCollider = Hits[i];
                Hits[i] = null;
                if (!hitCollider)
                {
                    continue;
                }

                ItemDrop drop = hitCollider.GetComponentInParent<ItemDrop>();
                if (!drop || !Seen.Add(drop.GetInstanceID()) || !drop.CanPickup(true) || drop.m_itemData == null)
                {
                    continue;
                }

                if (!player.IsEncumbered() && inventory.CanAddItem(drop.m_itemData, drop.m_itemData.m_stack))
                {
                    if (player.Pickup(drop.gameObject, false, true))
                    {
                        collected++;
                    }
                    continue;
                }

                Inventory saddlebags = CompanionSaddlebags.GetInventory(mount, true);
                if (saddlebags != null && saddlebags.CanAddItem(drop.m_itemData, drop.m_itemData.m_stack) && saddlebags.AddItem(drop.m_itemData))
                {
                    collected++;
                    RoutineNotificationPolicy.MessageExceptRoutineTopLeft(player, MessageHud.MessageType.TopLeft, string.Format("Alforjas: +{0} {1}", drop.m_itemData.m_stack, drop.m_itemData.m_shared.m_name), 0, null, false);
                    ZNetView view = drop.GetComponent<ZNetView>();
                    if (view && view.IsValid())
                    {
                        view.ClaimOwnership();
                        ZNetScene.instance.Destroy(drop.gameObject);
                    }
                    else
                    {
                        Object.Destroy(drop.gameObject);
                    }
                }
            }

            for (int i = hitCount; i < Hits.Length && i < hitCount + 4; i++)
            {
                Hits[i] = null;
            }
        }
    }
}

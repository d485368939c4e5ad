/*
 * Moves tamed companions along with the local player whenever the player teleports, so they arrive
 * beside the player instead of being left behind inside or outside dungeons. Three Harmony
 * prefixes each compute a destination and call TransitCompanions: one for dungeon teleport
 * interaction, one for connected portals, and one for any long Character.TeleportTo of the local
 * player. TransitCompanions gathers eligible companions near the origin, claims their network
 * objects and starts one coroutine on the MonoBehaviour Instance. The coroutine waits until the
 * player's teleport finishes and the destination area is ready, then places each companion with
 * FindSafeTransitPosition, updating both the live character and its ZDO. RescueStrandedCompanions
 * separately pulls back companions whose zone or height no longer matches the player, using the
 * s_knownCompanions id set that both paths fill.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TameMate
{
    // ================================================================
    //  GESTOR DE TRANSITOS DE COMPANEROS (DUNGEON / CUEVAS / CRIPTAS v0.6.2)
    // ================================================================
    // Soluciona la dispersion de companeros tras entrar/salir de mazmorras,
    // cuevas y criptas.
    // Se apoya en tres hooks complementarios:
    //   1. Hook directo a Teleport.Interact -> dispara ANTES del teleport para
    //      traducir las coordenadas de los companeros al destino final.
    //   2. Hook directo a TeleportWorld.Teleport -> cubre los portales
    //      conectados entre si.
    //   3. Hook directo a Character.TeleportTo -> cualquier teletransporte
    //      largo del jugador atrae a sus companeros al destino.
    internal sealed class CompanionTeleport : MonoBehaviour
    {
        /// <summary>
        /// Snapshot of one companion taken before the teleport. Zdoid is ZDOID.None when the
        /// character had no valid net view, and then only the live character can be moved.
        /// </summary>
        internal struct FollowerRecord
        {
            public Character Character;
            public ZDOID Zdoid;
            public string PrefabName;
        }

        /// <summary>
        /// ZDO ids of companions seen by transit or rescue. Nothing here removes entries, so a
        /// later rescue can still reach companions whose GameObject has been unloaded.
        /// </summary>
        internal static readonly HashSet<ZDOID> s_knownCompanions = new HashSet<ZDOID>();
        internal static CompanionTeleport Instance { get; private set; }

        /// <summary>
        /// Starts far in the past so the first transit is never debounced.
        /// </summary>
        private static float s_lastTransitTime = -999f;
        /// <summary>
        /// The running transit coroutine. A newer transit stops it, so only the latest destination
        /// is applied.
        /// </summary>
        private static Coroutine s_activeTransitRoutine;
        /// <summary>
        /// Reflected ZNetScene.CreateObject(ZDO), used to instantiate a companion from its ZDO when
        /// no live object exists. Callers use ?.Invoke, so a failed lookup simply skips creation.
        /// </summary>
        private static readonly MethodInfo CreateObjectMethod = AccessTools.Method(typeof(ZNetScene), "CreateObject", new Type[] { typeof(ZDO) });
        private void Awake() { Instance = this; }
        /// <summary>
        /// Instance is cleared only if it still points to this component, so destroying a stale
        /// duplicate cannot null out a newer instance.
        /// </summary>
        private void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// The code treats any position above y 1500 as inside a dungeon. For example, y 5000 is a
        /// dungeon and y 30 is the overworld.
        /// </summary>
        internal static bool IsDungeonPosition(Vector3 pos) { return pos.y > 1500f; }

        /// <summary>
        /// customOrigin replaces the player's current position as the point companions are measured
        /// from. Without Instance, companions are still collected and tagged but nothing is moved.
        /// </summary>
        internal static void TransitCompanions(Player player, Vector3 targetPos, Quaternion targetRot, Vector3? customOrigin = null)
        {
            // During a portal teleport 002's PortalRunner0737 moves the companions instead.
            if (!player || !TameMateConfig.PortalTeleportCompanions.Value || !TameMate.SoldaVia.PortalHooks0737.AllowLegacy()) return;
            // When more than one hook fires for the same jump, only the first call within 0.25 s
            // does any work. The timestamp is set only when companions were found.
            if (Time.time - s_lastTransitTime < 0.25f) return; // Debounce

            long playerId = player.GetPlayerID();
            // Configured range is bounded, for example 10 becomes 15 and 100 becomes 75.
            float maxRange = Mathf.Clamp(TameMateConfig.PortalTeleportRange.Value, 15f, 75f);
            Vector3 originPos = customOrigin ?? player.transform.position;
            // Leaving a dungeon enables the wider horizontal bypass below.
            bool isExitingDungeon = IsDungeonPosition(originPos);

            List<FollowerRecord> records = new List<FollowerRecord>();
            List<Character> active = Character.GetAllCharacters();
            if (active != null)
            {
                for (int i = 0; i < active.Count; i++)
                {
                    Character c = active[i];
                    if (!c || !c.IsTamed() || c.IsPlayer() || c.IsDead()) continue;

                    long owner = CompanionState.Owner(c);
                    MonsterAI ai = c.GetComponent<MonsterAI>();
                    bool isTargetingPlayer = ai != null && ai.GetFollowTarget() == player.gameObject;
                    bool isFollowing = CompanionState.Order(c) == CompanionOrder.Follow;
                    bool isRidden = c.HaveRider() || ExternalMountBridge.IsMounted(c);
                    // Companions owned by another player are kept only if their AI is following
                    // this player.
                    if (owner != 0L && owner != playerId && !isTargetingPlayer) continue;
                    // Owned companions always pass. Unowned ones need a Follow order, a follow
                    // target on this player, or a rider.
                    if (!isFollowing && !isTargetingPlayer && !isRidden && owner != playerId) continue;

                    Vector3 companionPos = c.transform.position;
                    float dist = Vector3.Distance(companionPos, originPos);
                    if (dist > maxRange)
                    {
                        // Beyond range, a companion is kept only when both it and the origin are
                        // in the dungeon band and they are within 160 units on the XZ plane. For
                        // example, with range 75, a companion 100 away horizontally still
                        // qualifies.
                        bool distanceBypass = isExitingDungeon && IsDungeonPosition(companionPos) &&
                                              Vector2.Distance(new Vector2(companionPos.x, companionPos.z), new Vector2(originPos.x, originPos.z)) <= 160f;
                        if (!distanceBypass) continue;
                    }

                    ZNetView nv = CompanionState.NetView(c);
                    if (nv != null && nv.IsValid())
                    {
                        // Ownership is claimed before this client writes the owner key here and
                        // position and order later in the coroutine.
                        if (!nv.IsOwner()) nv.ClaimOwnership();
                        ZDO zdo = nv.GetZDO();
                        if (zdo != null)
                        {
                            // Unowned companions are assigned to the player, so the rescue pass
                            // will later recognise them by owner.
                            if (owner == 0L) zdo.Set(CompanionState.OwnerKey, playerId);
                            s_knownCompanions.Add(zdo.m_uid);
                            records.Add(new FollowerRecord { Character = c, Zdoid = zdo.m_uid, PrefabName = c.gameObject.name });
                        }
                    }
                    else records.Add(new FollowerRecord { Character = c, Zdoid = ZDOID.None, PrefabName = c.gameObject.name });
                }
            }

            // Returning before setting the timestamp lets another hook for the same jump still
            // try.
            if (records.Count == 0) return;
            s_lastTransitTime = Time.time;
            if (Instance != null)
            {
                if (s_activeTransitRoutine != null) Instance.StopCoroutine(s_activeTransitRoutine);
                s_activeTransitRoutine = Instance.StartCoroutine(WaitForAreaAndTransit(player, targetPos, targetRot, records));
            }
        }

        /// <summary>
        /// Both wait loops share one 10 s deadline, so if the teleport itself lasts 10 s the
        /// area-readiness wait is skipped.
        /// </summary>
        private static IEnumerator WaitForAreaAndTransit(Player player, Vector3 targetPos, Quaternion targetRot, List<FollowerRecord> records)
        {
            float timeout = Time.time + 10f;
            // Skipping one frame lets the teleport that the prefix preceded start before
            // IsTeleporting is polled.
            yield return null;
            while (player != null && player.IsTeleporting() && Time.time < timeout) yield return null;

            while (Time.time < timeout)
            {
                Vector3 checkPos = player != null ? player.transform.position : targetPos;
                if (ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(checkPos)) break;
                yield return new WaitForSeconds(0.1f);
            }

            // Waiting for a physics step lets the player's final transform settle before it is
            // read.
            yield return new WaitForFixedUpdate();
            if (!player) yield break;

            // Companions are placed around where the player actually landed, not the target the
            // hook predicted.
            Vector3 finalPlayerPos = player.transform.position;
            Quaternion finalPlayerRot = player.transform.rotation;
            long playerId = player.GetPlayerID();
            int total = records.Count;

            for (int i = 0; i < total; i++)
            {
                FollowerRecord rec = records[i];
                Character c = rec.Character;

                ZDO zdo = null;
                if (ZDOMan.instance != null && rec.Zdoid != ZDOID.None) zdo = ZDOMan.instance.GetZDO(rec.Zdoid);

                // Passing the slot index and count spreads companions so they do not stack on one
                // point.
                Vector3 safeTargetPos = FindSafeTransitPosition(c, finalPlayerPos, finalPlayerRot, i, total);

                // Writing the ZDO also moves companions that are not loaded. OrderKey 1 is one of
                // the values the rescue pass accepts as belonging to the player.
                if (zdo != null && zdo.IsValid())
                {
                    zdo.SetPosition(safeTargetPos);
                    zdo.SetRotation(finalPlayerRot);
                    zdo.Set(CompanionState.OwnerKey, playerId);
                    zdo.Set(CompanionState.OrderKey, 1, false);
                    zdo.Set(CompanionState.CommandActiveKey, 1, false);
                }

                if (c != null && !c.IsDead())
                {
                    Rigidbody rb = c.GetComponent<Rigidbody>();
                    // Velocities are zeroed so pre-teleport momentum is not carried to the new
                    // position.
                    if (rb != null && !rb.isKinematic) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
                    c.TeleportTo(safeTargetPos, finalPlayerRot, true);
                    c.transform.position = safeTargetPos;
                    // After the move, the motor's anchor is cleared and the AI's follow target is
                    // reset to the player.
                    MonsterAI ai = c.GetComponent<MonsterAI>();
                    if (ai)
                    {
                        CompanionMotor cm = c.GetComponent<CompanionMotor>();
                        if (cm) cm.ClearAnchorImmediate();
                        ai.SetFollowTarget(player.gameObject);
                    }
                }
                else if (zdo != null && zdo.IsValid() && ZNetScene.instance != null)
                {
                    // Dead or unloaded companions with a valid ZDO are instantiated at the updated
                    // ZDO position only when no instance exists, avoiding a duplicate.
                    if (ZNetScene.instance.FindInstance(zdo) == null) CreateObjectMethod?.Invoke(ZNetScene.instance, new object[] { zdo });
                }
            }

            if (total > 0 && player != null) TameMateRavenAdvice.OnDungeonTransitOrRescue(player, total);
            s_activeTransitRoutine = null;
        }

        /// <summary>
        /// Two passes run: live characters first, then stored ZDO ids, which also covers unloaded
        /// companions. The return value is the total moved across both passes.
        /// </summary>
        internal static int RescueStrandedCompanions(Player player)
        {
            if (!player) return 0;
            long playerId = player.GetPlayerID();
            Vector3 playerPos = player.transform.position;
            Quaternion playerRot = player.transform.rotation;
            bool playerIsInDungeon = IsDungeonPosition(playerPos);

            int rescued = 0;
            List<Character> active = Character.GetAllCharacters();
            if (active != null)
            {
                for (int i = 0; i < active.Count; i++)
                {
                    Character c = active[i];
                    if (!c || !c.IsTamed() || c.IsPlayer() || c.IsDead()) continue;

                    long owner = CompanionState.Owner(c);
                    bool isFollowing = CompanionState.Order(c) == CompanionOrder.Follow;
                    MonsterAI ai = c.GetComponent<MonsterAI>();
                    bool isTargetingPlayer = ai != null && ai.GetFollowTarget() == player.gameObject;

                    // Unlike transit, unowned companions on Follow are skipped unless their AI
                    // targets this player.
                    if (owner != playerId && !isTargetingPlayer) continue;
                    ZDO zdo = CompanionState.Zdo(c);
                    if (zdo != null) s_knownCompanions.Add(zdo.m_uid);

                    bool companionIsInDungeon = IsDungeonPosition(c.transform.position);
                    float horizDist = Vector3.Distance(c.transform.position, playerPos);
                    float vertDist = Mathf.Abs(c.transform.position.y - playerPos.y);
                    // For example, a player at y 30 and a companion at y 5000 mismatch in zone and
                    // exceed the 300 vertical gap. A Follow companion 60 units away is also pulled
                    // back.
                    bool zoneMismatch = companionIsInDungeon != playerIsInDungeon;
                    bool badVertGap = vertDist > 300f;
                    bool farAndNotArriving = isFollowing && horizDist > 45f;

                    if (zoneMismatch || badVertGap || farAndNotArriving)
                    {
                        // Index is the running rescue count and total is 1, so the lateral offset
                        // and fan angle are always 0. Only the dungeon forward offset grows: 0.8,
                        // 1.15, 1.5 and so on, capped at 2.0.
                        Vector3 safePos = FindSafeTransitPosition(c, playerPos, playerRot, rescued, 1);
                        Rigidbody rb = c.GetComponent<Rigidbody>();
                        if (rb != null && !rb.isKinematic) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
                        c.TeleportTo(safePos, playerRot, true);
                        c.transform.position = safePos;
                        CompanionMotor cm = c.GetComponent<CompanionMotor>();
                        if (cm) cm.ClearAnchorImmediate();
                        if (ai) ai.SetFollowTarget(player.gameObject);
                        rescued++;
                    }
                }
            }

            // The second pass reaches companions known only by ZDO id, including ones with no
            // loaded GameObject.
            if (ZDOMan.instance != null && ZNetScene.instance != null)
            {
                foreach (ZDOID zid in s_knownCompanions)
                {
                    if (zid == ZDOID.None) continue;
                    ZDO zdo = ZDOMan.instance.GetZDO(zid);
                    if (zdo == null || !zdo.IsValid()) continue;

                    long zOwner = zdo.GetLong(CompanionState.OwnerKey, 0L);
                    int zOrder = zdo.GetInt(CompanionState.OrderKey, 0);
                    // A stored OrderKey of 1 counts as ours even when the owner key names someone
                    // else.
                    bool isOurs = zOwner == playerId || zOrder == 1;
                    if (!isOurs) continue;

                    ZNetView netView = ZNetScene.instance.FindInstance(zdo);
                    Vector3 dPos = zdo.GetPosition();
                    bool dIsInDungeon = IsDungeonPosition(dPos);
                    bool zoneMismatch = dIsInDungeon != playerIsInDungeon;
                    bool vertGap = Mathf.Abs(dPos.y - playerPos.y) > 300f;

                    if (zoneMismatch || vertGap)
                    {
                        // Spacing continues from the first pass's count with no ground check. For
                        // example, rescued 2 gives 5.5 units behind the player and 0.5 up.
                        Vector3 fallbackPos = playerPos + (playerRot * Vector3.back * (2.5f + rescued * 1.5f)) + Vector3.up * 0.5f;
                        zdo.SetPosition(fallbackPos);
                        zdo.SetRotation(playerRot);
                        zdo.Set(CompanionState.OrderKey, 1, false);
                        if (netView != null)
                        {
                            Character cc = netView.GetComponent<Character>();
                            if (cc != null && !cc.IsDead())
                            {
                                cc.TeleportTo(fallbackPos, playerRot, true);
                                cc.transform.position = fallbackPos;
                            }
                        }
                        else CreateObjectMethod?.Invoke(ZNetScene.instance, new object[] { zdo });
                        rescued++;
                    }
                }
            }

            if (rescued > 0)
            {
                player.Message(MessageHud.MessageType.Center, $"<color=#55FF88>⚔️ ¡{rescued} compañero(s) rescatados de la cueva/sector!</color>", 0, null);
                TameMateRavenAdvice.OnDungeonTransitOrRescue(player, rescued);
            }
            return rescued;
        }

        /// <summary>
        /// Returns a spot near targetPos for one of totalCount companions. Dungeons get a tight
        /// forward ring with floor snapping. The open world gets a wider fan using terrain height.
        /// </summary>
        internal static Vector3 FindSafeTransitPosition(Character c, Vector3 targetPos, Quaternion targetRot, int index, int totalCount)
        {
            Vector3 forward = targetRot * Vector3.forward;
            forward.y = 0f;
            // A rotation facing straight up or down leaves no horizontal forward, so world forward
            // is used instead.
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            forward.Normalize();

            Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;
            bool isDungeon = IsDungeonPosition(targetPos);

            if (isDungeon)
            {
                // Support close in-dungeon rings: base 0.8m shifting outward to a maximum of 2.0m
                float lateralOffset = totalCount <= 1 ? 0f : ((index % 2 == 0) ? 1f : -1f) * 0.5f * ((index / 2) + 1);
                float forwardOffset = Mathf.Clamp(0.8f + (index * 0.35f), 0.6f, 2.0f);
                
                Vector3 pos = targetPos + forward * forwardOffset + right * Mathf.Clamp(lateralOffset, -1.2f, 1.2f);
                
                Vector3 checkOrigin = targetPos + Vector3.up * 0.8f;
                // The ray runs from chest height toward the slot, 0.4 beyond it, across all layers
                // while ignoring triggers. A hit on a character does not count as a wall.
                if (Physics.Raycast(checkOrigin, (pos - targetPos).normalized, out RaycastHit wallHit, forwardOffset + 0.4f, -1, QueryTriggerInteraction.Ignore))
                {
                    if (!wallHit.collider.GetComponentInParent<Character>())
                    {
                        // If there is a gate, door or wall obstruction, place companions at the port center
                        pos = targetPos;
                    }
                }

                // Find floor/ledge ground-surface contact height locally
                RaycastHit[] hits = Physics.RaycastAll(new Vector3(pos.x, targetPos.y + 2f, pos.z), Vector3.down, 6f, -1, QueryTriggerInteraction.Ignore);
                float bestY = float.MinValue;
                if (hits != null)
                {
                    for (int j = 0; j < hits.Length; j++)
                    {
                        Collider col = hits[j].collider;
                        if (!col || col.GetComponentInParent<Character>() != null) continue;
                        // The result is the highest non-character surface no more than 1.2 above
                        // the target, so ceilings and upper ledges are excluded. For example, hits
                        // at target+1.5 and target+0 choose target+0.
                        if (hits[j].point.y > bestY && hits[j].point.y <= targetPos.y + 1.2f) bestY = hits[j].point.y;
                    }
                }
                
                // The 0.12 lift prevents spawning inside the floor. With no floor found, the
                // target's own height is used.
                pos.y = (bestY > float.MinValue) ? bestY + 0.12f : targetPos.y + 0.12f;
                return pos;
            }
            else
            {
                // Open World Spread Fan: Distributes companions in a 100° fan ahead of the target rotation
                float angle = totalCount <= 1 ? 0f : Mathf.Lerp(-50f, 50f, (float)index / (float)Mathf.Max(1, totalCount - 1));
                // Larger creatures stand farther out: radius 0.5 gives 2.1 and radius 4 is capped
                // at 5.
                float spawnDistance = Mathf.Clamp((c ? c.GetRadius() : 1.0f) + 1.6f, 2.0f, 5.0f);
                
                Vector3 dir = Quaternion.Euler(0f, angle, 0f) * forward;
                Vector3 pos = targetPos + dir * spawnDistance;

                // Pull back in front of obstacles
                if (Physics.Raycast(targetPos + Vector3.up * 1.0f, dir, out RaycastHit hit, spawnDistance, -1, QueryTriggerInteraction.Ignore))
                {
                    if (!hit.collider.GetComponentInParent<Character>())
                    {
                        // The companion stops 0.6 short of the obstacle, but never closer than
                        // 0.5. A hit at 3 gives 2.4, and a hit at 0.8 gives 0.5.
                        pos = targetPos + dir * Mathf.Max(0.5f, hit.distance - 0.6f);
                    }
                }

                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float groundY))
                {
                    // Height never drops below the target's, so terrain under a raised platform
                    // does not pull companions down.
                    pos.y = Mathf.Max(targetPos.y, groundY) + 0.15f;
                }
                else
                {
                    pos.y = targetPos.y + 0.15f;
                }
                return pos;
            }
        }
    }

    // ============================================================
    // CORTE 2 v0.6.3 -- parches sobre los hooks de cueva/criptas de v0.6.2.
    // ============================================================

    // 1. Teleport.Interact: prefix que, antes del teleport, pasa la posicion
    //    actual del jugador como `customOrigin` al metodo de transito.
    [HarmonyPatch(typeof(Teleport), "Interact")]
    internal static class DungeonTeleportInteractPatch
    {
        /// <summary>
        /// Used to read the destination's own spawn point. If it is missing, a spot 1 forward and
        /// 0.5 up from the target point is used.
        /// </summary>
        private static readonly MethodInfo GetTeleportPointMethod = AccessTools.Method(typeof(Teleport), "GetTeleportPoint");
        private static void Prefix(Teleport __instance, Humanoid character, bool hold, bool alt)
        {
            // Only the initial press of an interaction is handled, not a held one.
            if (hold || __instance == null || __instance.m_targetPoint == null) return;
            Player player = character as Player;
            if (player == null || player != Player.m_localPlayer) return;

            if (!TameMateConfig.PortalTeleportCompanions.Value) return;

            try
            {
                Vector3 currentPos = player.transform.position;
                // Target from the game's own teleport point, with a fallback in front of the target point
                Vector3 targetPos = GetTeleportPointMethod != null ? (Vector3)GetTeleportPointMethod.Invoke(__instance.m_targetPoint, null) : (__instance.m_targetPoint.transform.position + __instance.m_targetPoint.transform.forward * 1.0f + Vector3.up * 0.5f);
                Quaternion targetRot = __instance.m_targetPoint.transform.rotation;
                CompanionTeleport.TransitCompanions(player, targetPos, targetRot, currentPos);
            }
            catch (Exception ex) { Plugin.Log?.LogWarning($"[TameMate] Aviso al transportar compañeros en cueva/cripta: {ex.Message}"); }
        }
    }

    // 2. TeleportWorld.Teleport(Player) -- cubre los portales conectados
    //    por ZDO.
    [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
    internal static class TeleportWorldPatch
    {
        /// <summary>
        /// The destination is taken from the connected portal's ZDO, because the remote portal may
        /// not be loaded. Any exception is silently swallowed.
        /// </summary>
        private static void Prefix(TeleportWorld __instance, Player player)
        {
            if (!player || !TameMateConfig.PortalTeleportCompanions.Value) return;
            try
            {
                ZNetView zNetView = __instance.GetComponent<ZNetView>();
                if (zNetView == null || !zNetView.IsValid()) return;
                ZDOID otherZdoId = zNetView.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                if (otherZdoId == ZDOID.None) return;
                ZDO other = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(otherZdoId) : null;
                if (other == null) return;
                Vector3 origin = player.transform.position;
                // For example, a portal at (0,30,0) facing +Z with exit distance 2 gives (0,31,2).
                Vector3 targetPos = other.GetPosition() + other.GetRotation() * Vector3.forward * __instance.m_exitDistance + Vector3.up * 1.0f;
                Quaternion targetRot = other.GetRotation();
                CompanionTeleport.TransitCompanions(player, targetPos, targetRot, origin);
            }
            catch { }
        }
    }

    // 3. Rescate persistente: cualquier TeleportTo del jugador local que
    //    recorra mucha distancia, cambie mucho de altura o sea lejano atrae
    //    a los companeros.
    [HarmonyPatch(typeof(Character), nameof(Character.TeleportTo))]
    internal static class PlayerTeleportToCompanionPatch
    {
        /// <summary>
        /// horiz is a full 3D distance here. For example, a 30 unit jump triggers, a 10 unit jump
        /// with a 120 drop triggers, and so does any distant teleport.
        /// </summary>
        private static void Prefix(Character __instance, Vector3 pos, Quaternion rot, bool distantTeleport)
        {
            var player = __instance as Player;
            if (player == null || player != Player.m_localPlayer) return;
            if (!TameMateConfig.PortalTeleportCompanions.Value) return;
            Vector3 origin = player.transform.position;
            float horiz = Vector3.Distance(origin, pos);
            float vert = Mathf.Abs(origin.y - pos.y);
            if (!((horiz >= 25f || vert >= 100f) || distantTeleport)) return;

            CompanionTeleport.TransitCompanions(player, pos, rot, origin);
        }
    }
}

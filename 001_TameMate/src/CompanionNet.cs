/*
 * Routes companion commands from the local player to whichever peer owns a tamed creature's
 * network object, and sets up each tamed creature to receive them. Sender helpers such as Command
 * and SetGroup broadcast an RPC to everybody with the local player's ID. The handlers that
 * Register attaches to each view act only on the owning peer, accept a sender only when the stored
 * owner is unset or matches, and write clamped values into the ZDO. The Harmony postfixes on
 * Tameable.Awake and Character.SetTamed both call CompanionState.Initialize before Register and
 * add the companion components, and SetTamed also gives a first owner to the nearest player. The
 * RPC_Command patch keeps the stored order in step with the vanilla follow/stay toggle.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TameMate
{
    internal static class CompanionNet
    {
        /// <summary>
        /// Both methods are resolved once by reflection. ClearCombat invokes them through the
        /// null-conditional operator, so if a method is not found that step is simply skipped.
        /// </summary>
        private static readonly System.Reflection.MethodInfo SetTargetMethod =
            AccessTools.Method(typeof(MonsterAI), "SetTarget");

        private static readonly System.Reflection.MethodInfo SetAlertedMethod =
            AccessTools.Method(typeof(MonsterAI), "SetAlerted");

        /// <summary>
        /// These RPC names must match between the Register handlers and the InvokeRPC calls below.
        /// Both sides must also use the same parameter types in the same order, or the call will
        /// not bind.
        /// </summary>
        private const string RpcCommand = "TM_Command";
        private const string RpcStat = "TM_Stat";
        private const string RpcGroup = "TM_Group";
        private const string RpcFormation = "TM_Formation";
        private const string RpcCancelAttack = "TM_CancelAttack";
        /// <summary>
        /// Holds the instance IDs of views that already have handlers. Awake and SetTamed can both
        /// call Register for one creature, and this keeps the handlers from being added twice. This
        /// class never removes entries.
        /// </summary>
        private static readonly HashSet<int> RegisteredViews = new HashSet<int>();

        internal static void Register(Tameable tame)
        {
            // Unity's overloaded bool conversion treats a destroyed object as false. A missing
            // view, or one without a valid ZDO, returns before it is recorded, so a later call can
            // still register it.
            ZNetView view = tame ? tame.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid()) return;
            int viewId = view.GetInstanceID();
            if (RegisteredViews.Contains(viewId)) return;
            RegisteredViews.Add(viewId);
            // Command handler taking order, stance, target point and the sender's player ID. Every
            // peer receives the broadcast and runs the combat-memory hook, but only the owner of
            // the view goes on to write state.
            view.Register<int, int, Vector3, long>(RpcCommand,
                (sender, order, stance, point, playerId) =>
                {
                    TameMate.SoldaVia.CompanionCombatMemory.BeforeCommand(
                        tame, order, playerId);
                    if (!view.IsOwner()) return;
                    Character c = tame.GetComponent<Character>();
                    if (!c || !c.IsTamed()) return;
                    long owner = CompanionState.Owner(c);
                    // A companion owned by another player ignores the command. An unowned one is
                    // claimed by the sender on the next line.
                    if (owner != 0 && owner != playerId) return;
                    if (owner == 0)
                        view.GetZDO().Set(CompanionState.OwnerKey, playerId);
                    // Order is clamped to 0..6 and stance to 0..4, so an out-of-range int from the
                    // wire is stored as the nearest bound. For example, order 9 is stored as 6.
                    view.GetZDO().Set(
                        CompanionState.OrderKey, Mathf.Clamp(order, 0, 6), false);
                    view.GetZDO().Set(
                        CompanionState.StanceKey, Mathf.Clamp(stance, 0, 4), false);
                    view.GetZDO().Set(CompanionState.TargetKey, point);
                    view.GetZDO().Set(CompanionState.CommandActiveKey, 1, false);
                    // Home and MoveTo also move the stored home point to the command point.
                    if (order == (int)CompanionOrder.Home ||
                        order == (int)CompanionOrder.MoveTo)
                        view.GetZDO().Set(CompanionState.HomeKey, point);
                    // Follow, Stay, MoveTo and Home clear the current attack target and alert
                    // state. The other orders leave combat as it is.
                    var cmd = (CompanionOrder)Mathf.Clamp(order, 0, 6);
                    if (cmd == CompanionOrder.Follow ||
                        cmd == CompanionOrder.Stay ||
                        cmd == CompanionOrder.MoveTo ||
                        cmd == CompanionOrder.Home)
                        ClearCombat(c);
                });
            // Stat handler. After the same owner gate and first-owner claim as commands, it clamps
            // the stat index to 0..5 and lets CompanionState spend a point on that stat.
            view.Register<int, long>(RpcStat, (sender, stat, playerId) =>
            {
                if (!view.IsOwner()) return;
                Character c = tame.GetComponent<Character>();
                if (!c) return;
                long owner = CompanionState.Owner(c);
                if (owner != 0 && owner != playerId) return;
                if (owner == 0)
                    view.GetZDO().Set(CompanionState.OwnerKey, playerId);
                CompanionState.SpendPoint(c, (CompanionStat)Mathf.Clamp(stat, 0, 5));
            });
            // Group handler with the same owner gate. SetGroup already clamps, but the value is
            // clamped again here because any peer can invoke the RPC.
            view.Register<int, long>(RpcGroup, (sender, group, playerId) =>
            {
                if (!view.IsOwner()) return;
                Character c = tame.GetComponent<Character>();
                if (!c) return;
                long owner = CompanionState.Owner(c);
                if (owner != 0 && owner != playerId) return;
                if (owner == 0)
                    view.GetZDO().Set(CompanionState.OwnerKey, playerId);
                // 0 is the classic global group; 1-8 are local formation groups.
                view.GetZDO().Set(
                    CompanionState.GroupKey, Mathf.Clamp(group, 0, 8), false);
            });
            // Formation handler. It clamps the formation to 0..3 and the follow distance to 2..15;
            // for example, a distance of 20 is stored as 15.
            view.Register<int, float, long>(RpcFormation,
                (sender, formation, distance, playerId) =>
                {
                    if (!view.IsOwner()) return;
                    Character c = tame.GetComponent<Character>();
                    if (!c) return;
                    long owner = CompanionState.Owner(c);
                    if (owner != 0 && owner != playerId) return;
                    view.GetZDO().Set(CompanionState.FormationKey,
                        Mathf.Clamp(formation, 0, 3), false);
                    view.GetZDO().Set(CompanionState.FollowDistanceKey,
                        Mathf.Clamp(distance, 2f, 15f));
                });
            // Cancel handler. On the owning peer it clears combat only and leaves the stored order
            // unchanged.
            view.Register<long>(RpcCancelAttack, (sender, playerId) =>
            {
                if (!view.IsOwner()) return;
                Character c = tame.GetComponent<Character>();
                if (!c) return;
                long owner = CompanionState.Owner(c);
                if (owner != 0 && owner != playerId) return;
                ClearCombat(c);
            });
        }

        /// <summary>
        /// Each sender helper needs a valid view and a local player, then broadcasts to everybody
        /// with the local player's ID for the handlers' owner check. State changes only when the
        /// owning peer's handler runs, and that peer may be this one.
        /// </summary>
        internal static void Command(Character c, CompanionOrder order,
            CompanionStance stance, Vector3 point)
        {
            ZNetView view = c ? c.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid() || !Player.m_localPlayer) return;
            view.InvokeRPC(ZNetView.Everybody, RpcCommand,
                (int)order, (int)stance, point, Player.m_localPlayer.GetPlayerID());
        }
        internal static void Spend(Character c, CompanionStat stat)
        {
            ZNetView view = c ? c.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid() || !Player.m_localPlayer) return;
            view.InvokeRPC(ZNetView.Everybody, RpcStat,
                (int)stat, Player.m_localPlayer.GetPlayerID());
        }
        internal static void SetGroup(Character c, int group)
        {
            ZNetView view = c ? c.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid() || !Player.m_localPlayer) return;
            view.InvokeRPC(ZNetView.Everybody, RpcGroup,
                Mathf.Clamp(group, 0, 8), Player.m_localPlayer.GetPlayerID());
        }
        internal static void SetFormation(Character c,
            CompanionFormation formation, float distance)
        {
            ZNetView view = c ? c.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid() || !Player.m_localPlayer) return;
            view.InvokeRPC(ZNetView.Everybody, RpcFormation,
                (int)formation, distance, Player.m_localPlayer.GetPlayerID());
        }
        internal static void CancelAttack(Character c)
        {
            ZNetView view = c ? c.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid() || !Player.m_localPlayer) return;
            view.InvokeRPC(ZNetView.Everybody, RpcCancelAttack,
                Player.m_localPlayer.GetPlayerID());
        }

        /// <summary>
        /// Clears combat in two layers. First, for a boss-encounter companion owned on this peer,
        /// it clears the motor's attack target and anchor. Then, for any creature with MonsterAI,
        /// it clears the AI target and alerted flag through the reflected methods.
        /// </summary>
        internal static void ClearCombat(Character c)
        {
            if (TameMate.SoldaVia.TamedBossEncounter.IsCompanion(c) &&
                c.IsOwner())
            {
                CompanionMotor motor = c.GetComponent<CompanionMotor>();
                if (motor != null)
                {
                    motor.attackTarget = null;
                    motor.ClearAnchorImmediate();
                }
            }

            MonsterAI ai = c ? c.GetComponent<MonsterAI>() : null;
            if (!ai) return;
            // Passing null inside the object array clears the target.
            SetTargetMethod?.Invoke(ai, new object[] { null });
            SetAlertedMethod?.Invoke(ai, new object[] { false });
        }
    }

    /// <summary>
    /// Runs each time a Tameable wakes, including creatures loaded as already tamed. Their handlers
    /// and components are therefore restored without a new taming event.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), "Awake")]
    internal static class TameableAwakePatch
    {
        private static void Postfix(Tameable __instance)
        {
            // This is set before the tamed check, so untamed tameables are marked commandable as
            // well.
            __instance.m_commandable = true;
            Character c = __instance.GetComponent<Character>();
            if (!c || !c.IsTamed()) return;
            CompanionState.Initialize(c);
            CompanionNet.Register(__instance);
            // Components are added only when absent, because Awake and SetTamed can both reach
            // this code for the same creature.
            if (!c.GetComponent<CompanionMotor>())
                c.gameObject.AddComponent<CompanionMotor>();
            if (!c.GetComponent<MountedExperience>())
                c.gameObject.AddComponent<MountedExperience>();
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.SetTamed))]
    internal static class CharacterSetTamedPatch
    {
        /// <summary>
        /// Runs after taming completes. A call with tamed false does nothing here.
        /// </summary>
        private static void Postfix(Character __instance, bool tamed)
        {
            if (!tamed || !__instance) return;
            __instance.m_faction = Character.Faction.Players;
            // Clear hostile focus on the tamed creature.
            CompanionNet.ClearCombat(__instance);
            Tameable t = __instance.GetComponent<Tameable>();
            if (!t) return;
            t.m_commandable = true;
            CompanionState.Initialize(__instance);
            CompanionNet.Register(t);
            if (!__instance.GetComponent<CompanionMotor>())
                __instance.gameObject.AddComponent<CompanionMotor>();
            if (!__instance.GetComponent<MountedExperience>())
                __instance.gameObject.AddComponent<MountedExperience>();
            // The nearest player within 35 units becomes owner, but only when the ZDO has no owner
            // yet. That player is also made the AI's follow target and given a Follow order.
            Player p = Player.GetClosestPlayer(__instance.transform.position, 35f);
            if (p)
            {
                ZDO zdo = CompanionState.Zdo(__instance);
                bool firstOwner = zdo != null && zdo.GetLong(CompanionState.OwnerKey, 0L) == 0L;
                if (zdo != null && firstOwner)
                {
                    zdo.Set(CompanionState.OwnerKey, p.GetPlayerID());
                    zdo.Set(CompanionState.OrderKey, (int)CompanionOrder.Follow, false);
                    zdo.Set(CompanionState.CommandActiveKey, 1, false);
                    MonsterAI ai = __instance.GetComponent<MonsterAI>();
                    if (ai) ai.SetFollowTarget(p.gameObject);
                }
                // Rewards are given only with a first claim, so running SetTamed again on an owned
                // creature awards nothing. Undead creatures are excluded. firstOwner is false when
                // the ZDO is null.
                if (firstOwner && !UndeadSystem.IsUndead(__instance))
                {
                    EpicMMOBridge.AwardTamingExp(p, __instance);
                    SkillsEngine.RaisePackMastery(p, 4f);
                }
            }
        }
    }

    /// <summary>
    /// Wraps the vanilla command toggle so the stored order follows whatever follow target the
    /// vanilla code leaves behind.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), "RPC_Command")]
    internal static class TameableCommandSyncPatch
    {
        // A companion anchored to something other than a player drops that
        // anchor before the vanilla command runs.
        private static void Prefix(Tameable __instance)
        {
            Character c = __instance ? __instance.GetComponent<Character>() : null;
            if (!c) return;
            CompanionMotor motor = c.GetComponent<CompanionMotor>();
            MonsterAI ai = __instance.GetComponent<MonsterAI>();
            if (ai && motor)
            {
                GameObject anchor = ai.GetFollowTarget();
                // Only non-player anchors are cleared. Whether to follow a player is left to the
                // vanilla toggle.
                if (anchor && !anchor.GetComponent<Player>())
                    motor.ClearAnchorImmediate();
            }
        }

        /// <summary>
        /// After the toggle, if the AI follows a player, that player becomes owner with a Follow
        /// order and any recovery is cancelled. Otherwise the companion stays at its current
        /// position. The owner is whoever the AI now follows, so this can replace an existing
        /// owner.
        /// </summary>
        private static void Postfix(Tameable __instance)
        {
            Character c = __instance ? __instance.GetComponent<Character>() : null;
            if (!c) return;
            MonsterAI ai = __instance.GetComponent<MonsterAI>();
            ZDO zdo = CompanionState.Zdo(c);
            if (!ai || zdo == null) return;
            GameObject follow = ai.GetFollowTarget();
            Player player = follow ? follow.GetComponent<Player>() : null;
            CompanionMotor motor = c.GetComponent<CompanionMotor>();
            if (player)
            {
                if (motor) motor.ClearAnchorImmediate();
                ai.SetFollowTarget(player.gameObject);
                zdo.Set(CompanionState.OwnerKey, player.GetPlayerID());
                zdo.Set(CompanionState.OrderKey, (int)CompanionOrder.Follow, false);
                zdo.Set(CompanionState.CommandActiveKey, 1, false);
                // A RecoverUntilKey of 0 means no recovery is pending, and UpdateRecovery skips
                // companions whose key is 0.
                zdo.Set(CompanionState.RecoverUntilKey, 0L);
            }
            else
            {
                zdo.Set(CompanionState.OrderKey, (int)CompanionOrder.Stay, false);
                zdo.Set(CompanionState.TargetKey, c.transform.position);
                zdo.Set(CompanionState.CommandActiveKey, 1, false);
            }
        }
    }

}

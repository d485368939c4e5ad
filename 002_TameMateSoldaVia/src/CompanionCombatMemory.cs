/*
 * Keeps per-creature memories in the companion's networked data so that a temporary Attack posture
 * can fall back to the posture held before it. BeforeCommand runs when a player picks an order,
 * and it saves or discards the return posture. Engaged flags an Attack-ordered companion as
 * engaged, and RestoreAfterCombat then reverts it. A separate defense slot covers Attack postures
 * imposed by a defensive response: BeforeDefense fills it and RestoreAfterDefense consumes it.
 * Every method acts only where the local machine owns the data of a living tamed creature.
 */
using HarmonyLib;
using System;
using System.Linq.Expressions;
using System.Reflection;
using UnityEngine;

namespace TameMate.SoldaVia {
    // The native order system stores the Attack order as value 6. Keep enemy engagement
    // separate from the companion's selected posture.
    public static class CompanionCombatMemory {
        /// <summary>
        /// Hashed data keys. The tm_ keys are the creature's current owner, order, target and
        /// patrol leg, and are read or rewritten here. The TM_071 keys hold this class's own return
        /// and defense memories.
        /// </summary>
        private static readonly int OwnerKey = "tm_owner".GetStableHashCode();
        private static readonly int OrderKey = "tm_order".GetStableHashCode();
        private static readonly int TargetKey = "tm_target".GetStableHashCode();
        private static readonly int PatrolLegKey = "tm_patrol_leg".GetStableHashCode();
        private static readonly int ReturnOrderKey = "TM_071_CombatReturnOrder".GetStableHashCode();
        private static readonly int ReturnPointKey = "TM_071_CombatReturnPoint".GetStableHashCode();
        private static readonly int ReturnLegKey = "TM_071_CombatReturnLeg".GetStableHashCode();
        private static readonly int EngagedKey = "TM_071_CombatEngaged".GetStableHashCode();
        private static readonly int DefenseOrderKey = "TM_071_DefenseReturnOrder".GetStableHashCode();
        private static readonly int DefensePointKey = "TM_071_DefenseReturnPoint".GetStableHashCode();
        private static readonly int DefenseLegKey = "TM_071_DefenseReturnLeg".GetStableHashCode();
        /// <summary>
        /// Built once from a compiled field expression, so reading the private m_nview field costs
        /// a delegate call instead of a reflection lookup each time.
        /// </summary>
        private static readonly Func<Character, ZNetView> NetView = BuildNetViewGetter();
        private const int Attack = 6;

        private static Func<Character, ZNetView> BuildNetViewGetter() {
            ParameterExpression instance = Expression.Parameter(typeof(Character));
            FieldInfo field = AccessTools.Field(typeof(Character), "m_nview");
            return Expression.Lambda<Func<Character, ZNetView>>(
                Expression.Field(instance, field), instance).Compile();
        }

        /// <summary>
        /// Yields data only for a living tamed creature whose view is valid and locally owned. A
        /// null result makes every public method do nothing.
        /// </summary>
        private static ZDO OwnedData(Character creature) {
            if (creature == null || !creature.IsTamed() || creature.IsDead()) return null;
            ZNetView view = NetView(creature);
            return view != null && view.IsValid() && view.IsOwner() ? view.GetZDO() : null;
        }

        /// <summary>
        /// Orders are stored shifted by one so that 0 means no memory. Postures 0..5 are saved as
        /// order+1 with the current target as the return point. Anything else, such as Attack
        /// itself, saves 1 (posture 0) at the creature's present position. For example, order 2
        /// stores 3. This also resets the engaged flag.
        /// </summary>
        private static void SaveReturn(ZDO data, Character creature, int order) {
            bool state = order >= 0 && order < Attack;
            data.Set(ReturnOrderKey, state ? order + 1 : 1);
            data.Set(ReturnPointKey,
                state ? data.GetVec3(TargetKey, creature.transform.position) : creature.transform.position);
            data.Set(ReturnLegKey, data.GetInt(PatrolLegKey), false);
            data.Set(EngagedKey, 0, false);
        }

        public static void BeforeCommand(Tameable tame, int order, long playerId) {
            if (tame == null) return;
            Character creature = tame.GetComponent<Character>();
            ZDO data = OwnedData(creature);
            if (data == null) return;
            // A stored combat memory belongs to the current player only. Leave another player's
            // remembered posture untouched.
            long owner = data.GetLong(OwnerKey, 0L);
            if (owner != 0L && owner != playerId) return;
            // Any selected command is the new explicit posture; drop a pending defense return.
            if (data.GetInt(DefenseOrderKey, 0) != 0) data.Set(DefenseOrderKey, 0, false);
            // Out-of-range requests are clamped, so 9 acts as Attack and -1 as posture 0.
            order = Mathf.Clamp(order, 0, Attack);
            if (order == Attack) {
                int current = data.GetInt(OrderKey, 0);
                // Entering Attack saves the prior posture unless the companion is already
                // attacking with a memory in place. In that case re-issuing Attack only clears the
                // engaged flag, so combat must be flagged again before a return. Attack with no
                // memory passes 6 to SaveReturn, which stores posture 0 here.
                if (current != Attack || data.GetInt(ReturnOrderKey, 0) == 0) SaveReturn(data, creature, current);
                else if (data.GetInt(EngagedKey, 0) != 0) data.Set(EngagedKey, 0, false);
            } else if (data.GetInt(ReturnOrderKey, 0) != 0 || data.GetInt(EngagedKey, 0) != 0) {
                // A non-Attack order clears both the return memory and the engaged flag, so
                // RestoreAfterCombat has nothing left to apply.
                data.Set(ReturnOrderKey, 0, false);
                data.Set(EngagedKey, 0, false);
            }
        }

        public static void Engaged(Character creature) {
            ZDO data = OwnedData(creature);
            // Runs once per engagement: the order must be Attack and the flag still clear.
            if (data == null || data.GetInt(OrderKey, 0) != Attack || data.GetInt(EngagedKey, 0) != 0) return;
            // Legacy saves can reach this path with no saved posture.
            if (data.GetInt(ReturnOrderKey, 0) == 0) SaveReturn(data, creature, Attack);
            // Setting this flag is what later lets RestoreAfterCombat act.
            data.Set(EngagedKey, 1);
        }

        // Preserve the current posture before a temporary Attack order replaces it.
        public static void BeforeDefense(Character creature) {
            ZDO data = OwnedData(creature);
            // An existing defense memory is never overwritten by a second defense response.
            if (data == null || data.GetInt(DefenseOrderKey, 0) != 0) return;
            int current = data.GetInt(OrderKey, 0);
            // Only postures 0..5 are remembered. A companion already on Attack stores no defense
            // memory, so RestoreAfterDefense later returns false.
            if (current < 0 || current >= Attack) return;
            data.Set(DefenseOrderKey, current + 1);
            data.Set(DefensePointKey, data.GetVec3(TargetKey, creature.transform.position));
            data.Set(DefenseLegKey, data.GetInt(PatrolLegKey), false);
        }

        public static bool RestoreAfterDefense(Character creature) {
            ZDO data = OwnedData(creature);
            if (data == null) return false;
            int state = data.GetInt(DefenseOrderKey, 0);
            // Stored values 1..6 decode to postures 0..5, and 0 means nothing to restore.
            if (state < 1 || state > Attack) return false;
            int order = state - 1;
            // Falls back to the current position when no point was saved. The target is rewritten
            // either way.
            Vector3 target = data.GetVec3(DefensePointKey, creature.transform.position);
            int leg = data.GetInt(DefenseLegKey, 0);
            // Write the order and patrol leg only when they actually change.
            if (data.GetInt(OrderKey, 0) != order) data.Set(OrderKey, order);
            data.Set(TargetKey, target);
            if (data.GetInt(PatrolLegKey, 0) != leg) data.Set(PatrolLegKey, leg, false);
            // Clearing the slot makes the restore one-shot and lets the next BeforeDefense save
            // again.
            data.Set(DefenseOrderKey, 0, false);
            return true;
        }

        public static bool RestoreAfterCombat(Character creature) {
            ZDO data = OwnedData(creature);
            // Requires the Attack order and the engaged flag, so an Attack order that was never
            // flagged keeps attacking.
            if (data == null || data.GetInt(OrderKey, 0) != Attack || data.GetInt(EngagedKey, 0) == 0) return false;
            int state = data.GetInt(ReturnOrderKey, 0);
            if (state < 1 || state > Attack) return false;
            // For example, a stored 3 restores posture 2 at the saved point and patrol leg; both
            // markers are then cleared.
            data.Set(OrderKey, state - 1);
            data.Set(TargetKey, data.GetVec3(ReturnPointKey, creature.transform.position));
            data.Set(PatrolLegKey, data.GetInt(ReturnLegKey, 0), false);
            data.Set(ReturnOrderKey, 0, false);
            data.Set(EngagedKey, 0, false);
            return true;
        }
    }
}

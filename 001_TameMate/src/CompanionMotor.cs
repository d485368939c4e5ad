/*
 * Drives a tamed creature's movement and combat from stored orders and stances, and keeps the
 * game's MonsterAI from overriding them. CompanionMotor is added to the creature. Every 0.25 s
 * Update scales speed, chases or drops a committed attack target, and moves a hidden anchor object
 * that the AI follows. LateUpdate calls EnforceCommandPriority every 0.1 s while a command is
 * active, steering the creature directly. ActiveMotors lets the Harmony patch on
 * MonsterAI.UpdateTarget find a creature's motor, so it can suppress target picking or restore the
 * committed target. The attackTarget field ties these paths together.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using TameMate.SoldaVia;

namespace TameMate;

internal sealed class CompanionMotor : MonoBehaviour
{
    /// <summary>
    /// Maps each AI to its motor. Awake adds the entry and OnDestroy removes it, so the patch only
    /// acts on creatures that currently have a live motor.
    /// </summary>
    internal static readonly Dictionary<MonsterAI, CompanionMotor> ActiveMotors = new();
    /// <summary>
    /// Handles to private MonsterAI fields. AccessTools yields null when a field is not found, so
    /// every later use goes through null-conditional access.
    /// </summary>
    private static readonly FieldInfo TargetCreatureField = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
    private static readonly FieldInfo TargetStaticField = AccessTools.Field(typeof(MonsterAI), "m_targetStatic");
    private static readonly FieldInfo ConsumeTargetField = AccessTools.Field(typeof(MonsterAI), "m_consumeTarget");
    private static readonly MethodInfo SetTargetMethod = AccessTools.Method(typeof(MonsterAI), "SetTarget", new[] { typeof(Character) });
    /// <summary>
    /// Builds an open-instance delegate once so SetTarget can be called without reflection Invoke
    /// each time; it is null when the method lookup failed.
    /// </summary>
    private static readonly System.Action<MonsterAI, Character> SetTargetFast = SetTargetMethod != null ? (System.Action<MonsterAI, Character>)System.Delegate.CreateDelegate(typeof(System.Action<MonsterAI, Character>), SetTargetMethod) : null;

    private Character character;
    private MonsterAI ai;
    private float baseSpeed;
    private float baseWalk;
    private float baseRun;
    private float baseFlySlow;
    private float baseFlyFast;
    private float nextTick;
    private GameObject orderAnchor;
    private bool anchorAssigned;
    private bool externalMountSupported;
    internal Character attackTarget;
    private float nextPriorityEnforcement;
    private float nextFollowRecoveryCheck;
    private float followStuckSince;
    private float lastFollowDistance;
    private bool hasFollowSample;
    private bool baseAfraidOfFire;
    private bool baseAvoidFire;
    private bool fearSuppressed;
    private float nextAggressiveSearchLocalPerf01;

    /// <summary>
    /// Prefers the compiled delegate and falls back to reflection; if neither handle resolved, the
    /// call does nothing.
    /// </summary>
    private static void SafeSetTarget(MonsterAI ai, Character target)
    {
        if (!ai) return;
        if (SetTargetFast != null) { SetTargetFast(ai, target); return; }
        if (SetTargetMethod != null) SetTargetMethod.Invoke(ai, new object[] { target });
    }

    /// <summary>
    /// Records the unscaled speeds and fire-fear flags before anything changes them. ApplySpeed
    /// always multiplies these bases, so repeated ticks never compound, and
    /// SetFearSuppressed(false) restores the recorded flags.
    /// </summary>
    private void Awake()
    {
        character = GetComponent<Character>();
        ai = GetComponent<MonsterAI>();
        if (character)
        {
            baseSpeed = character.m_speed;
            baseWalk = character.m_walkSpeed;
            baseRun = character.m_runSpeed;
            baseFlySlow = character.m_flySlowSpeed;
            baseFlyFast = character.m_flyFastSpeed;
            if (character.IsTamed()) CompanionSaddlebags.Ensure(character);
            if (character.IsTamed()) CompanionEquipment.RefreshVisualEquipment(character);
        }
        if (ai)
        {
            baseAfraidOfFire = ai.m_afraidOfFire;
            baseAvoidFire = ai.m_avoidFire;
        }
        if (ai) ActiveMotors[ai] = this;
        // Cached once, so a creature counts as externally mountable only if the bridge supported
        // it when the motor woke.
        externalMountSupported = character && ExternalMountBridge.Supports(character);
    }

    internal Character Character => character;
    internal bool HasCommittedTarget() { return ValidEnemy(attackTarget); }
    private void Update()
    {
        // The motor removes itself once the creature is gone or untamed; OnDestroy then
        // unregisters it and releases the anchor.
        if (!character || !character.IsTamed()) { Destroy(this); return; }
        if (Time.time < nextTick) return;
        nextTick = Time.time + 0.25f;
        // Speed is scaled before the ownership check, so clients that do not own the creature also
        // see scaled speeds.
        ApplySpeed();
        // Only the owning client steers the AI; elsewhere fear suppression is just turned off.
        if (!ai || !character.IsOwner()) { SetFearSuppressed(false); return; }
        // While ridden, the anchor is detached so the follow target does not fight the rider's
        // control.
        if (character.HaveRider() || externalMountSupported && ExternalMountBridge.IsMounted(character)) { SetFearSuppressed(false); SuspendAnchor(); return; }
        if (CompanionState.Recovering(character)) { SetFearSuppressed(false); ClearTargets(); ai.StopMoving(); return; }
        var order = CompanionState.Order(character);
        var stance = CompanionState.Stance(character);
        // The committed target is dropped when it is no longer a valid enemy or when neither an
        // Attack order nor an Aggressive or Defensive stance justifies it. If combat memory
        // restores the order held before a defense, the anchor is rebuilt and the order is read
        // again.
        if (!(ValidEnemy(attackTarget) && (order == CompanionOrder.Attack || stance == CompanionStance.Aggressive || stance == CompanionStance.Defensive)))
        {
            attackTarget = null;
            if (CompanionCombatMemory.RestoreAfterDefense(character))
            {
                ClearAnchorImmediate();
                order = CompanionState.Order(character);
            }
        }
        // Resets stuck detection outside Follow, so a later Follow order starts from a fresh
        // distance sample.
        if (order != CompanionOrder.Follow) { hasFollowSample = false; followStuckSince = 0f; }
        var zdo=CompanionState.Zdo(character); if(zdo==null)return;
        long owner=CompanionState.Owner(character);var player=CompanionRuntime.FindPlayer(owner);
        // When the owner is not found, the local player steers; an owner id of 0 also stores that
        // player as the owner.
        if(!player&&Player.m_localPlayer&&character.IsOwner()){player=Player.m_localPlayer;if(owner==0)zdo.Set(CompanionState.OwnerKey,player.GetPlayerID());}
        // In Defensive stance the chase only continues while the target is within 40 units of the
        // owner. A target 45 units out is dropped and the regular order handling below runs. With
        // no player the distance is 0, so the chase always continues.
        if(ValidEnemy(attackTarget)&&(order==CompanionOrder.Attack||stance==CompanionStance.Aggressive||stance==CompanionStance.Defensive)){
            float targetOwnerDist=player?Vector3.Distance(attackTarget.transform.position,player.transform.position):0f;
            if(stance!=CompanionStance.Defensive||!player||targetOwnerDist<=40f){
                SuspendAnchor();
                SetFearSuppressed(true);
                if(ai.GetTargetCreature()!=attackTarget)SafeSetTarget(ai, attackTarget);
                if(!ai.IsAlerted())ai.Alert();
                return;
            }
            attackTarget=null;ClearTargets();
        }
        // Fire fear stays off during attacks and aggression, and in Defensive stance only while
        // the AI holds a valid enemy.
        SetFearSuppressed(order==CompanionOrder.Attack
            || stance==CompanionStance.Aggressive
            || stance==CompanionStance.Defensive && ValidEnemy(ai.GetTargetCreature()));
        // Each order places the anchor, which the AI follows through SetFollowTarget; Attack is
        // the only order that drives movement directly.
        switch(order){
            case CompanionOrder.Follow:
                if(player){
                    RecoverFollower(player);
                    SetAnchor(FormationPoint(player, CompanionState.Group(character)));
                }
                break;
            case CompanionOrder.Stay:
                // Stay and MoveTo both anchor at the stored target and fall back to the current
                // position.
                SetAnchor(zdo.GetVec3(CompanionState.TargetKey,transform.position));
                break;
            case CompanionOrder.MoveTo:
                SetAnchor(zdo.GetVec3(CompanionState.TargetKey,transform.position));
                break;
            case CompanionOrder.Home:
                SetAnchor(CompanionState.Home(character));
                break;
            case CompanionOrder.Guard:
                SetAnchor(CompanionState.Home(character));
                break;
            case CompanionOrder.Patrol:
                // A patrol leg value of 0 heads home and any other value heads to the target.
                // Within 2.5 units of the current point the leg flips and is written to the ZDO,
                // so the creature shuttles between the two points.
                Vector3 home=CompanionState.Home(character),target=zdo.GetVec3(CompanionState.TargetKey,home);
                bool returning=zdo.GetInt(CompanionState.PatrolLegKey)!=0; Vector3 patrolPoint=returning?target:home;
                if(Vector3.Distance(transform.position,patrolPoint)<2.5f){returning=!returning;zdo.Set(CompanionState.PatrolLegKey,returning?1:0,false);patrolPoint=returning?target:home;}
                SetAnchor(patrolPoint);break;
            case CompanionOrder.Attack:
                // The anchor is destroyed rather than suspended, so nothing pulls the creature
                // back while it attacks.
                ClearAnchor();
                AttackAt(zdo.GetVec3(CompanionState.TargetKey,transform.position));break;
        }
        // An Attack order bypasses the stance handling below.
        if(order==CompanionOrder.Attack)return;
        if(stance==CompanionStance.Passive || stance==CompanionStance.Defensive && !ValidEnemy(attackTarget)) ClearTargets();
        else if(stance==CompanionStance.Flee){var enemy=CompanionRuntime.FindHostileTarget(character, transform.position, ai.m_alertRange);if(ValidEnemy(enemy))ai.MoveTowards((transform.position-enemy.transform.position).normalized,true);}
        else if(stance==CompanionStance.Aggressive) ai.Alert();
        // Runs for Aggressive even after Alert above; the search is throttled inside.
        if(stance==CompanionStance.Aggressive) AcquireAggressiveTarget();
    }
    /// <summary>
    /// Runs after every Update of the frame, so the direct steering applied here overrides movement
    /// the AI chose in that frame.
    /// </summary>
    private void LateUpdate() {
        EnforceCommandPriority();
    }

    /// <summary>
    /// Distances are measured on the ground plane: a squared length under 4 means the creature is
    /// within 2 units and stops.
    /// </summary>
    private void MoveTo(Vector3 point, bool run) { var d=point-transform.position;d.y=0;if(d.sqrMagnitude<4){ai.StopMoving();return;}ai.MoveTowards(d.normalized,run);}
    /// <summary>
    /// Creates the hidden anchor on first use and only calls SetFollowTarget when it is not
    /// attached. Later calls just move the anchor.
    /// </summary>
    private void SetAnchor(Vector3 point)
    {
        if (!orderAnchor) { orderAnchor = new GameObject("TameMate_OrderAnchor"); orderAnchor.hideFlags = HideFlags.HideAndDontSave; anchorAssigned = false; }
        orderAnchor.transform.position = point;
        if (!anchorAssigned) { ai.SetFollowTarget(orderAnchor); anchorAssigned = true; }
    }
    internal void ClearAnchorImmediate(){ClearAnchor();}
    /// <summary>
    /// Destroys the anchor outright. SuspendAnchor keeps the object but detaches it, so the next
    /// SetAnchor reattaches it at the new point.
    /// </summary>
    private void ClearAnchor() { if (!orderAnchor) return; if (ai) ai.SetFollowTarget(null); Destroy(orderAnchor); orderAnchor = null; anchorAssigned = false; }
    private void SuspendAnchor() { if (!anchorAssigned || !ai) return; ai.SetFollowTarget(null); anchorAssigned = false; }
    /// <summary>
    /// The anchor is a separate hidden object, not a child of the creature, so it is destroyed here
    /// explicitly.
    /// </summary>
    private void OnDestroy() { if (ai) ActiveMotors.Remove(ai); SetFearSuppressed(false); ClearAnchor(); }

    /// <summary>
    /// Writes null straight into the private target fields instead of going through SetTarget.
    /// </summary>
    internal void ClearTargets(){TargetCreatureField?.SetValue(ai,null);TargetStaticField?.SetValue(ai,null);}
    /// <summary>
    /// Searches 18 units around the ordered point, then 40 units around the creature. On a hit it
    /// locks the target and records the engagement. With no enemy, combat memory may restore the
    /// previous order, which clears targets and the anchor; otherwise the creature runs toward the
    /// point.
    /// </summary>
    private void AttackAt(Vector3 point)
    {
        if (!ValidEnemy(attackTarget)) attackTarget = CompanionRuntime.FindHostileTarget(character, point, 18f);
        if (!ValidEnemy(attackTarget)) attackTarget = CompanionRuntime.FindHostileTarget(character, transform.position, 40f);
        if (ValidEnemy(attackTarget))
        {
            SafeSetTarget(ai, attackTarget);
            CompanionCombatMemory.Engaged(character);
            if (!ai.IsAlerted()) ai.Alert();
        }
        else if (CompanionCombatMemory.RestoreAfterCombat(character))
        {
            attackTarget = null;
            ClearTargets();
            ClearAnchorImmediate();
        }
        else MoveTo(point, true);
    }
    /// <summary>
    /// Searches at most every 0.4 s plus a per-instance offset of 0 to 0.155 s, so nearby
    /// companions do not all search in the same frame. An instance id of 37 gives 37 &amp; 31 = 5,
    /// so the interval is 0.425 s. The radius is at least 35 units.
    /// </summary>
    private void AcquireAggressiveTarget()
    {
        if (ValidEnemy(ai.GetTargetCreature())) { return; }
        if (Time.time < nextAggressiveSearchLocalPerf01) { return; }
        nextAggressiveSearchLocalPerf01 = Time.time + 0.4f + (GetInstanceID() & 31) * 0.005f;
        var target = CompanionRuntime.FindHostileTarget(character, transform.position, Mathf.Max(35f, ai.m_alertRange));
        if (!ValidEnemy(target)) { return; }
        attackTarget = target;
        SafeSetTarget(ai, target);
        if (!ai.IsAlerted()) { ai.Alert(); }
    }
    private bool ValidEnemy(Character target) { return CompanionRuntime.IsHostileCandidate(character, target); }

    /// <summary>
    /// Ignores the current order; only Passive and Flee refuse. BeforeDefense saves the state that
    /// RestoreAfterDefense in Update brings back once the target is no longer valid.
    /// </summary>
    internal void DefendOwnerFrom(Character attacker)
    {
        if (!character || !ai || !character.IsOwner()) { return; }
        if (!ValidEnemy(attacker)) { return; }
        if (character.HaveRider() || externalMountSupported && ExternalMountBridge.IsMounted(character)) { return; }
        var stance = CompanionState.Stance(character);
        if (stance == CompanionStance.Passive || stance == CompanionStance.Flee) { return; }
        attackTarget = attacker;
        CompanionCombatMemory.BeforeDefense(character);
        SetFearSuppressed(true);
        SuspendAnchor();
        // Clears any follow target, not just the anchor, so the AI commits to the attacker.
        if (ai) { ai.SetFollowTarget(null); SafeSetTarget(ai, attacker); if (!ai.IsAlerted()) { ai.Alert(); } }
    }
    /// <summary>
    /// Unlike DefendOwnerFrom, this needs an Attack order or a Defensive or Aggressive stance
    /// before it strikes back.
    /// </summary>
    internal void OnAttacked(Character attacker) {
        if (!character || !ai || !character.IsOwner()
            || !ValidEnemy(attacker)) { return; }
        if (character.HaveRider() || externalMountSupported && ExternalMountBridge.IsMounted(character)) { return; }
        var order = CompanionState.Order(character);
        var stance = CompanionState.Stance(character);
        if (order != CompanionOrder.Attack
            && stance != CompanionStance.Defensive
            && stance != CompanionStance.Aggressive) { return; }
        attackTarget = attacker;
        CompanionCombatMemory.BeforeDefense(character);
        SetFearSuppressed(true);
        SuspendAnchor();
        if (ai) { ai.SetFollowTarget(null); SafeSetTarget(ai, attacker); if (!ai.IsAlerted()) ai.Alert(); }
    }

    /// <summary>
    /// Reapplies the committed target after the AI's own target update. It returns true only when
    /// the target is still justified by the order or stance, which tells the patch to force the
    /// sense flags.
    /// </summary>
    private bool RestoreCommittedTarget()
    {
        if (!character || !ai || !character.IsOwner() || !ValidEnemy(attackTarget)) { return false; }
        if (character.HaveRider() || externalMountSupported && ExternalMountBridge.IsMounted(character)) { return false; }
        CompanionOrder order = CompanionState.Order(character);
        CompanionStance stance = CompanionState.Stance(character);
        bool committed = order == CompanionOrder.Attack
            || stance == CompanionStance.Aggressive
            || stance == CompanionStance.Defensive;
        if (!committed) { return false; }
        if (ai.GetTargetCreature() != attackTarget) { SafeSetTarget(ai, attackTarget); }
        if (!ai.IsAlerted()) { ai.Alert(); }
        return true;
    }

    /// <summary>
    /// Entry point for the patch; a false result means no motor is registered or there is nothing
    /// to restore.
    /// </summary>
    internal static bool RestoreCommittedTarget(MonsterAI ai)
    {
        return ai && ActiveMotors.TryGetValue(ai, out CompanionMotor motor) && motor.RestoreCommittedTarget();
    }

    /// <summary>
    /// Writes only on change. Suppression forces both flags off; lifting it restores the values
    /// recorded in Awake.
    /// </summary>
    private void SetFearSuppressed(bool suppressed)
    {
        if (!ai || fearSuppressed == suppressed) { return; }
        fearSuppressed = suppressed;
        ai.m_afraidOfFire = !suppressed && baseAfraidOfFire;
        ai.m_avoidFire = !suppressed && baseAvoidFire;
    }
    /// <summary>
    /// Checks every 0.5 s. It teleports at once when the creature is 35 or more units away or 100
    /// or more units apart vertically. Otherwise the creature counts as stuck when it is beyond
    /// max(10, follow distance + 4) and has not closed in by more than 0.25 since the last sample,
    /// and it teleports after 3.5 s stuck. With follow distance 5 the limit is 10: at 14 units
    /// after a sample of 14.1 it is not closing (it would need under 13.85), so the timer starts.
    /// </summary>
    private void RecoverFollower(Player owner)
    {
        if (Time.time < nextFollowRecoveryCheck) { return; }
        nextFollowRecoveryCheck = Time.time + 0.5f;
        var distance = Vector3.Distance(transform.position, owner.transform.position);
        var expected = CompanionState.FollowDistance(character);
        var stuckDistance = Mathf.Max(10f, expected + 4f);
        if (distance >= 35f || Mathf.Abs(transform.position.y - owner.transform.position.y) >= 100f) { TeleportToOwner(owner); return; }
        // The first sample counts as closing, so the timer cannot start before there is a previous
        // distance to compare with.
        var closing = !hasFollowSample || distance < lastFollowDistance - 0.25f;
        lastFollowDistance = distance; hasFollowSample = true;
        if (distance > stuckDistance && !closing) { if (followStuckSince <= 0f) followStuckSince = Time.time; }
        else followStuckSince = 0f;
        if (followStuckSince > 0f && Time.time - followStuckSince >= 3.5f) TeleportToOwner(owner);
    }
    private void TeleportToOwner(Player owner)
    {
        // Mathf.Abs keeps the slot in 0 to 5, because a negative instance id gives a negative
        // remainder.
        var slot = Mathf.Abs(character.GetInstanceID() % 6);
        var safe = CompanionTeleport.FindSafeTransitPosition(
            character, owner.transform.position, owner.transform.rotation, slot, 6);
        var rb = GetComponent<Rigidbody>();
        // Stops leftover momentum from carrying the creature away from the landing spot.
        if (rb) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
        character.TeleportTo(safe, owner.transform.rotation, true);
        // Updates the networked position too, so other clients see the jump.
        CompanionState.Zdo(character)?.SetPosition(safe);
        followStuckSince = 0f;
        lastFollowDistance = 2f;
        ClearAnchor();
        // Rebuilds the anchor and reattaches it at the formation slot beside the new position.
        SetAnchor(FormationPoint(owner, CompanionState.Group(character)));
    }
    /// <summary>
    /// Acts only while CommandActive is set, at most every 0.1 s. It steers with MoveTowards
    /// instead of the anchor, so a queued command wins over the AI's own choices.
    /// </summary>
    internal void EnforceCommandPriority()
    {
        if (Time.time < nextPriorityEnforcement || !character || !ai || !character.IsOwner() || !CompanionState.CommandActive(character)) { return; }
        nextPriorityEnforcement = Time.time + 0.1f;
        if (character.HaveRider() || externalMountSupported && ExternalMountBridge.IsMounted(character) || CompanionState.Recovering(character)) { return; }
        var order = CompanionState.Order(character);
        var stance = CompanionState.Stance(character);
        SetFearSuppressed(order == CompanionOrder.Attack
            || stance == CompanionStance.Aggressive
            || stance == CompanionStance.Defensive
                && ValidEnemy(ai.GetTargetCreature()));
        if (order == CompanionOrder.Attack)
        {
            AttackAt(CompanionState.Zdo(character)?.GetVec3(CompanionState.TargetKey, transform.position) ?? transform.position);
            return;
        }
        if (stance == CompanionStance.Passive || stance == CompanionStance.Defensive && !ValidEnemy(attackTarget)) ClearTargets();
        else if (stance == CompanionStance.Aggressive) AcquireAggressiveTarget();
        // When the AI holds a valid enemy outside Passive stance, movement is left to combat; Flee
        // is steered only in Update.
        if (stance != CompanionStance.Passive && ValidEnemy(ai.GetTargetCreature())) return;
        if (stance == CompanionStance.Flee) return;
        // 2.25 is 1.5 squared: an item the AI wants to eat that lies farther than 1.5 units is
        // dropped, so eating does not pull the creature off its command.
        var target = ConsumeTargetField?.GetValue(ai) as ItemDrop;
        if (target && Vector3.SqrMagnitude(target.transform.position - transform.position) > 2.25f) ConsumeTargetField.SetValue(ai, null);

        Vector3 point; float arrivalDistance = 1.5f;
        var zdo = CompanionState.Zdo(character);
        if (zdo == null) { return; }
        switch (order)
        {
            // Uses the creature's radius, at least 0.8. With radius 1 it stops within 3 units of
            // the owner, steps away within 2.2 units, and otherwise counts as arrived within 1.4
            // units of its slot.
            case CompanionOrder.Follow:
            {
                var owner = CompanionRuntime.FindPlayer(CompanionState.Owner(character));
                if (!owner) return;
                var group = CompanionState.Group(character);
                point = FormationPoint(owner, group);
                float radius = Mathf.Max(0.8f,character.GetRadius());
                arrivalDistance = Mathf.Max(1.4f,radius*0.8f);
                float distance = Vector3.Distance(transform.position, owner.transform.position);
                float stopDistance = radius + 2f;
                if (distance < stopDistance)
                {
                    ai.StopMoving();
                    if (distance < radius + 1.2f)
                    {
                        var away = transform.position - owner.transform.position; away.y = 0f;
                        if (away.sqrMagnitude > 0.001f) ai.MoveTowards(away.normalized,false);
                    }
                    return;
                }
                break;
            }
            case CompanionOrder.Stay:
            {
                point = zdo.GetVec3(CompanionState.TargetKey, transform.position);
                break;
            }
            case CompanionOrder.MoveTo:
            {
                point = zdo.GetVec3(CompanionState.TargetKey, transform.position);
                break;
            }
            case CompanionOrder.Guard:
            case CompanionOrder.Home:
            {
                point = CompanionState.Home(character);
                break;
            }
            case CompanionOrder.Patrol:
            {
                var home = CompanionState.Home(character);
                var patrolTarget = zdo.GetVec3(CompanionState.TargetKey,home);
                // Only reads the leg; flipping happens in Update, so both paths head to the same
                // point.
                point = zdo.GetInt(CompanionState.PatrolLegKey)==0 ? home : patrolTarget;
                break;
            }
            default: return;
        }
        // Arrival is measured in full 3D, unlike MoveTo, which ignores height.
        if (Vector3.Distance(transform.position,point) > arrivalDistance)
        {
            ai.MoveTowards((point - transform.position).normalized, true);
        }
        // Patrol is continuous: stopping at an arrival epsilon can leave one
        // leg permanently incomplete. Other one-shot commands need this floor.
        else if (order != CompanionOrder.Patrol)
        {
            ai.StopMoving();
        }
    }

    /// <summary>
    /// Builds an offset in the owner's local space, where negative z is behind the owner. A
    /// creature missing from the member list gets index 0. The distance back is at least radius +
    /// 2.5.
    /// </summary>
    private Vector3 FormationPoint(Player owner, int group)
    {
        var members = CompanionRuntime.FormationMembers(owner, group);
        int index = Mathf.Max(0, members.IndexOf(character));
        float radius = character ? Mathf.Max(0.8f, character.GetRadius()) : 1f;
        float distance = Mathf.Max(CompanionState.FollowDistance(character), radius + 2.5f);
        float spacing = Mathf.Max(2.5f, radius * 1.8f);
        float rowSpacing = Mathf.Max(2.2f, radius * 1.5f);
        Vector3 local;
        switch (CompanionState.Formation(character))
        {
            case CompanionFormation.Line:
                // A centered row behind the owner: with 3 members and spacing 2.5, x is -2.5, 0
                // and 2.5.
                local = new Vector3((index - (members.Count - 1) * 0.5f) * spacing, 0f, -distance);
                break;
            case CompanionFormation.Circle:
                // The radius grows so that members fit around the circumference at the given
                // spacing, but never shrinks below the follow distance.
                float circleRadius = Mathf.Max(distance, members.Count * spacing / (Mathf.PI * 2f));
                float angle = index * (Mathf.PI * 2f / Mathf.Max(1, members.Count));
                local = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * circleRadius;
                break;
            default:
                // A wedge: index 0 stands directly behind. Odd indexes go left and even ones
                // right, each pair one row farther back: index 1 at -spacing, index 2 at +spacing
                // in the same row, index 3 at -2 × spacing one row behind.
                local = index == 0 ? new Vector3(0f, 0f, -distance)
                    : new Vector3((index % 2 == 1 ? -1f : 1f) * ((index + 1) / 2) * spacing, 0f, -(distance + ((index + 1) / 2) * rowSpacing));
                break;
        }
        // Converts the offset to world space, so the formation turns with the owner's facing.
        return owner.transform.TransformPoint(local);
    }
    private void ApplySpeed()
    {
        // The Speed stat counts at most 10 points, 1 % each. It is then multiplied by the tier,
        // integration and mounted-experience factors; with base run 6, stat 5 and all other
        // factors 1, the run speed is 6.3.
        float multiplier = (1f + Mathf.Min(10, CompanionState.Stat(character, CompanionStat.Speed)) * 0.01f) * SupremeTierEngine.GetTierSpeedMultiplier(character)
            * CataclysmIntegration.SpeedMultiplier(character)
            * MountedExperience.SpeedMultiplier(character);
        character.m_speed = baseSpeed * multiplier;
        character.m_walkSpeed = baseWalk * multiplier;
        character.m_runSpeed = baseRun * multiplier;
        character.m_flySlowSpeed = baseFlySlow * multiplier;
        character.m_flyFastSpeed = baseFlyFast * multiplier;
    }
}

/// <summary>
/// Replaces the AI's target picking for registered companions. Ridden or externally mounted
/// creatures keep the normal behavior. Passive and Flee, and Defensive with no committed target,
/// clear targets and skip the original method by returning false.
/// </summary>
[HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
internal static class CompanionForcedTargetPatch
{
    private static bool Prefix(MonsterAI __instance)
    {
        if (__instance && CompanionMotor.ActiveMotors.TryGetValue(__instance, out var motor))
        {
            if (motor.Character && (motor.Character.HaveRider() || ExternalMountBridge.IsMounted(motor.Character))) return true;
            var stance = CompanionState.Stance(motor.Character);
            if (stance == CompanionStance.Passive || stance == CompanionStance.Flee)
            {
                motor.ClearTargets();
                return false;
            }
            if (stance == CompanionStance.Defensive && !motor.HasCommittedTarget())
            {
                motor.ClearTargets();
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Harmony runs the postfix even when the prefix skipped the original. When a committed target
    /// was restored, the method's hear and see flags are forced true so the AI keeps treating the
    /// target as sensed.
    /// </summary>
    private static void Postfix(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
    {
        if (!CompanionMotor.RestoreCommittedTarget(__instance)) { return; }
        canHearTarget = true;
        canSeeTarget = true;
    }
}

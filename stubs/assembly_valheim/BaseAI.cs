// Stand-in for the game's BaseAI, MonsterAI and AnimalAI: plain creature brains (targets, following,
// eating dropped food, attacking) that steer their Character through SetMoveDir/SetRun, and their alert
// and sleep RPCs.
using System;
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public enum AggravatedReason
    {
        Damage,
        Building,
    }

    private static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public float m_viewRange = 50f;
    public float m_hearRange = 9999f;
    public float m_moveMinAngle = 10f;
    public float m_jumpInterval;
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;
    public bool m_avoidFire;
    public bool m_afraidOfFire;
    public bool m_smoothMovement = true;
    public bool m_serpentMovement;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;

    protected Character m_character;
    protected ZNetView m_nview;
    protected Tameable m_tamable;
    protected bool m_alerted;
    protected bool m_aggravated;
    protected bool m_sleeping;
    protected Vector3 m_spawnPoint;
    protected float m_randomMoveUpdateTimer;
    protected Vector3 m_randomMoveTarget;
    protected float m_timeSinceHurt = 99999f;

    public static List<BaseAI> GetAllInstances() => s_instances;

    protected virtual void Awake()
    {
        s_instances.Add(this);
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_tamable = GetComponent<Tameable>();
        m_spawnPoint = transform.position;
        m_randomMoveTarget = m_spawnPoint;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register("Alert", RPC_Alert);
            m_nview.Register<Vector3, float>("OnNearProjectileHit", RPC_OnNearProjectileHit);
            m_nview.Register<bool, int>("SetAggravated", RPC_SetAggravated);
        }
    }

    private void RPC_Alert(long sender) { if (m_nview.IsOwner()) SetAlerted(true); }
    private void RPC_OnNearProjectileHit(long sender, Vector3 center, float range) { if (m_nview.IsOwner()) SetAlerted(true); }
    private void RPC_SetAggravated(long sender, bool aggro, int reason) { if (m_nview.IsOwner()) SetAggravated(aggro, (AggravatedReason)reason); }

    private void Start()
    {
        if (m_character == null) m_character = GetComponent<Character>();
        if (m_tamable == null) m_tamable = GetComponent<Tameable>();
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    private void FixedUpdate()
    {
        if (m_character == null || m_character.IsDead()) return;
        if (m_nview != null && m_nview.GetZDO() != null && !m_nview.IsOwner()) return;
        m_timeSinceHurt += Time.deltaTime;
        UpdateAI(Time.deltaTime);
    }

    public virtual bool UpdateAI(float dt)
    {
        if (m_nview != null && m_nview.GetZDO() != null && !m_nview.IsOwner()) return false;
        return true;
    }

    // ---- enemies ----
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        bool aSide = a.IsPlayer() || a.IsTamed() || a.GetFaction() == Character.Faction.PlayerSpawned;
        bool bSide = b.IsPlayer() || b.IsTamed() || b.GetFaction() == Character.Faction.PlayerSpawned;
        if (aSide && bSide) return false;
        if (aSide != bSide)
        {
            Character wild = aSide ? b : a;
            if (wild.GetFaction() == Character.Faction.AnimalsVeg)
            {
                var ai = wild.GetBaseAI();
                return ai != null && ai.IsAggravated();
            }
            return true;
        }
        // Two wild creatures: different factions fight, except animals and bosses.
        if (a.GetFaction() == b.GetFaction()) return false;
        if (a.GetFaction() == Character.Faction.AnimalsVeg || b.GetFaction() == Character.Faction.AnimalsVeg) return false;
        return a.GetFaction() != Character.Faction.Boss && b.GetFaction() != Character.Faction.Boss;
    }

    public static Character FindClosestEnemy(Character me, Vector3 point, float maxDistance)
    {
        Character best = null;
        float bestDist = maxDistance;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c == me || c.IsDead() || !IsEnemy(me, c)) continue;
            float d = Vector3.Distance(c.transform.position, point);
            if (d < bestDist) { bestDist = d; best = c; }
        }
        return best;
    }

    public virtual Character GetTargetCreature() => null;

    // ---- alert state ----
    public bool IsAlerted() => m_alerted;
    public void Alert() => SetAlerted(true);
    protected virtual void SetAlerted(bool alert) => m_alerted = alert;
    public bool IsAggravated() => m_aggravated;
    public void SetAggravated(bool aggro, AggravatedReason reason)
    {
        m_aggravated = aggro;
        if (aggro) SetAlerted(true);
    }
    public bool IsSleeping() => m_sleeping;

    public virtual void OnDamaged(float damage, Character attacker)
    {
        m_timeSinceHurt = 0f;
        m_sleeping = false;
        SetAlerted(true);
    }

    public float GetTimeSinceHurt() => m_timeSinceHurt;

    // ---- movement ----
    public void StopMoving()
    {
        if (m_character == null) return;
        m_character.SetMoveDir(Vector3.zero);
    }

    /// <summary>
    /// Moves at once, straight along the given direction. m_moveMinAngle, m_smoothMovement and
    /// m_serpentMovement are never read in this stub, though the game's BaseAI uses them to shape
    /// how it turns and steers.
    /// </summary>
    public void MoveTowards(Vector3 dir, bool run)
    {
        if (m_character == null) return;
        if (!m_character.IsFlying()) dir.y = 0f;
        m_character.SetMoveDir(dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.zero);
        m_character.SetRun(run);
        if (dir.sqrMagnitude > 0.0001f) m_character.SetLookDir(dir);
    }

    /// <summary>
    /// Walks straight at the point, ignoring height and obstacles. The game's BaseAI plans a route
    /// through Pathfinding for its agent type, which this stub never does.
    /// </summary>
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 delta = point - transform.position;
        delta.y = 0f;
        if (delta.magnitude <= dist)
        {
            StopMoving();
            return true;
        }
        MoveTowards(delta, run);
        return false;
    }

    public void LookTowards(Vector3 dir)
    {
        if (m_character != null) m_character.SetLookDir(dir);
    }

    protected void Follow(GameObject go, float dt)
    {
        if (go == null) return;
        float distance = Vector3.Distance(go.transform.position, transform.position);
        bool run = distance > 10f;
        if (distance < 3f) StopMoving();
        else MoveTo(dt, go.transform.position, 0f, run);
    }

    protected void IdleMovement(float dt)
    {
        m_randomMoveUpdateTimer += dt;
        if (m_randomMoveUpdateTimer > m_randomMoveInterval)
        {
            m_randomMoveUpdateTimer = 0f;
            Vector2 r = UnityEngine.Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = m_spawnPoint + new Vector3(r.x, 0f, r.y);
        }
        MoveTo(dt, m_randomMoveTarget, 1f, false);
    }

    /// <summary>
    /// Distance alone decides sight here. The game's check also needs the target inside the view
    /// angle and a clear line of sight.
    /// </summary>
    protected bool CanSeeTarget(Character target) => target != null && Vector3.Distance(target.transform.position, transform.position) <= m_viewRange;
    protected bool CanHearTarget(Character target) => target != null && Vector3.Distance(target.transform.position, transform.position) <= Mathf.Min(m_hearRange, target.GetNoiseRange());

    public Character GetCharacter() => m_character;
}

public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;
    public float m_consumeRange = 2f;
    public float m_alertRange = 9999f;
    public float m_fleeTimeSinceHurt = 20f;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public bool m_fleeIfNotAlerted;
    public float m_fleeIfLowHealth;
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public Action<ItemDrop> m_onConsumedItem;

    private Character m_targetCreature;
    private StaticTarget m_targetStatic;
    private ItemDrop m_consumeTarget;
    private GameObject m_follow;
    private bool m_despawnInDay;
    private bool m_huntPlayer;
    private float m_minAttackInterval;
    private float m_consumeSearchTimer;
    private float m_lastAttackTime = -9999f;
    private float m_updateTargetTimer;

    protected override void Awake()
    {
        base.Awake();
        if (m_nview != null && m_nview.IsValid())
        {
            m_despawnInDay = m_nview.GetZDO().GetBool(ZDOVars.s_despawnInDay, m_despawnInDay);
            m_nview.Register("RPC_Wakeup", RPC_Wakeup);
            m_nview.Register("RPC_Sleep", RPC_Sleep);
        }
    }

    private void RPC_Wakeup(long sender) { if (m_nview.IsOwner()) m_sleeping = false; }
    private void RPC_Sleep(long sender) { if (m_nview.IsOwner()) m_sleeping = true; }

    /// <summary>
    /// Only rides, eats, chases and hits its target creature, follows, or wanders. The game's
    /// MonsterAI also flees when hurt or low on health, avoids fire, attacks building pieces and
    /// despawns by day. Fields such as m_fleeIfLowHealth, m_afraidOfFire and m_despawnInDay
    /// therefore change nothing in this loop.
    /// </summary>
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_tamable != null && m_tamable.m_saddle != null && m_tamable.m_saddle.UpdateRiding(dt)) return true;
        Humanoid humanoid = m_character as Humanoid;
        if (UpdateConsumeItem(humanoid, dt)) return true;
        bool canHear, canSee;
        UpdateTarget(humanoid, dt, out canHear, out canSee);
        if (m_targetCreature != null)
        {
            ItemDrop.ItemData weapon = SelectBestAttack(humanoid, dt);
            float range = weapon != null && weapon.m_shared.m_attack != null ? weapon.m_shared.m_attack.m_attackRange : 2f;
            float distance = Vector3.Distance(m_targetCreature.transform.position, transform.position);
            if (distance > range + m_targetCreature.GetRadius()) MoveTo(dt, m_targetCreature.transform.position, range * 0.8f, true);
            else
            {
                StopMoving();
                LookTowards(m_targetCreature.transform.position - transform.position);
                if (Time.time - m_lastAttackTime >= Mathf.Max(m_minAttackInterval, weapon != null ? weapon.m_shared.m_aiAttackInterval : 1f)) DoAttack(m_targetCreature, false);
            }
            return true;
        }
        if (m_follow != null)
        {
            Follow(m_follow, dt);
            return true;
        }
        IdleMovement(dt);
        return true;
    }

    public override Character GetTargetCreature() => m_targetCreature;

    private void SetTarget(Character attacker)
    {
        if (attacker == null || attacker.IsDead()) return;
        m_targetCreature = attacker;
        m_targetStatic = null;
        SetAlerted(true);
    }

    protected override void SetAlerted(bool alert)
    {
        base.SetAlerted(alert);
    }

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker != null && IsEnemy(m_character, attacker)) SetTarget(attacker);
    }

    private bool UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        canHearTarget = false;
        canSeeTarget = false;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_character, m_targetCreature))) m_targetCreature = null;
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 2f;
            Character enemy = FindClosestEnemy(m_character, transform.position, m_viewRange);
            if (enemy != null && (m_alerted || m_huntPlayer || !enemy.IsPlayer() || IsAggravated() || m_character.GetFaction() != Character.Faction.AnimalsVeg))
            {
                if (m_character.GetFaction() != Character.Faction.AnimalsVeg || IsAggravated() || m_character.IsTamed()) m_targetCreature = enemy;
            }
        }
        if (m_targetCreature != null)
        {
            canHearTarget = CanHearTarget(m_targetCreature);
            canSeeTarget = CanSeeTarget(m_targetCreature);
            if (canSeeTarget || canHearTarget) SetAlerted(true);
            else if (Vector3.Distance(m_targetCreature.transform.position, transform.position) > m_viewRange * 2f) m_targetCreature = null;
        }
        return m_targetCreature != null;
    }

    /// <summary>
    /// Always uses the weapon in hand. The game's MonsterAI chooses among the attack items the
    /// creature carries.
    /// </summary>
    private ItemDrop.ItemData SelectBestAttack(Humanoid humanoid, float dt)
    {
        return humanoid != null ? humanoid.GetCurrentWeapon() : null;
    }

    private bool DoAttack(Character target, bool isFriend)
    {
        var humanoid = m_character as Humanoid;
        if (humanoid == null || target == null) return false;
        if (!humanoid.StartAttack(target, false)) return false;
        m_lastAttackTime = Time.time;
        return true;
    }

    private bool UpdateConsumeItem(Humanoid humanoid, float dt)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0) return false;
        if (m_tamable != null && !m_tamable.IsHungry()) { m_consumeTarget = null; return false; }
        m_consumeSearchTimer += dt;
        if (m_consumeSearchTimer > m_consumeSearchInterval || m_consumeTarget == null && m_consumeSearchTimer > 1f)
        {
            m_consumeSearchTimer = 0f;
            if (m_targetCreature == null) m_consumeTarget = FindClosestConsumableItem(m_consumeSearchRange);
        }
        if (m_consumeTarget == null) return false;
        if (MoveTo(dt, m_consumeTarget.transform.position, m_consumeRange, false))
        {
            LookTowards(m_consumeTarget.transform.position - transform.position);
            ItemDrop eaten = m_consumeTarget;
            m_consumeTarget = null;
            if (eaten.RemoveOne()) m_onConsumedItem?.Invoke(eaten);
        }
        return true;
    }

    private ItemDrop FindClosestConsumableItem(float maxRange)
    {
        ItemDrop best = null;
        float bestDist = maxRange;
        foreach (var drop in ItemDrop.GetAllInstances())
        {
            if (drop == null || !CanConsume(drop.m_itemData)) continue;
            float d = Vector3.Distance(drop.transform.position, transform.position);
            if (d < bestDist) { bestDist = d; best = drop; }
        }
        return best;
    }

    public bool CanConsume(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        foreach (var c in m_consumeItems)
            if (c != null && c.m_itemData.m_shared.m_name == item.m_shared.m_name) return true;
        return false;
    }

    public void MakeTame()
    {
        m_character.SetTamed(true);
        SetAlerted(false);
        m_targetCreature = null;
        m_targetStatic = null;
    }

    public void SetFollowTarget(GameObject go) => m_follow = go;
    public GameObject GetFollowTarget() => m_follow;

    public void SetDespawnInDay(bool despawn)
    {
        m_despawnInDay = despawn;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_despawnInDay, despawn);
    }
    public bool DespawnInDay() => m_despawnInDay;

    public void SetHuntPlayer(bool hunt) => m_huntPlayer = hunt;
}

public class AnimalAI : BaseAI
{
    public float m_timeToSafe = 4f;

    private Character m_target;
    private float m_inDangerTimer;

    protected override void Awake()
    {
        base.Awake();
    }

    /// <summary>Flees from enemies close by, otherwise wanders.</summary>
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        Character enemy = FindClosestEnemy(m_character, transform.position, Mathf.Min(m_viewRange, 20f));
        if (enemy == null && !m_aggravated)
        {
            foreach (var p in Player.GetAllPlayers())
                if (p != null && !p.IsDead() && Vector3.Distance(p.transform.position, transform.position) < 10f && !m_character.IsTamed()) { enemy = p; break; }
        }
        if (enemy != null || GetTimeSinceHurt() < m_timeToSafe)
        {
            m_target = enemy;
            m_inDangerTimer = 0f;
            if (enemy != null) MoveTowards(transform.position - enemy.transform.position, true);
            return true;
        }
        m_inDangerTimer += dt;
        m_target = null;
        IdleMovement(dt);
        return true;
    }

    public override Character GetTargetCreature() => m_target;
}

// Stand-in for the game's StaticTarget: a non-creature target (a building piece).
public class StaticTarget : MonoBehaviour
{
}

// Stand-in for the game's Pathfinding (only the agent types are used).
public class Pathfinding : MonoBehaviour
{
    public enum AgentType
    {
        Humanoid = 1,
        Fish,
        Abomination,
        SeekerQueen,
    }

    /// <summary>
    /// Nothing in this stub assigns it, so it stays null. The game's Pathfinding sets it when the
    /// component wakes.
    /// </summary>
    public static Pathfinding instance;
}

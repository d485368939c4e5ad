// Stand-in for the game's Character: a creature or player with health, level, faction, taming flag,
// movement input, swimming and death (plain: damage lowers health and death comes at 0).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        Dverger,
        PlayerSpawned,
    }

    private static readonly List<Character> s_characters = new List<Character>();
    private static float s_takeInputDelay;

    public string m_name = string.Empty;
    public string m_group = string.Empty;
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_defeatSetGlobalKey = string.Empty;
    public float m_health = 10f;
    public bool m_flying;
    public bool m_canSwim = true;
    public float m_swimDepth = 2f;
    public Transform m_eye;

    public float m_speed = 2f;
    public float m_walkSpeed = 1.6f;
    public float m_runSpeed = 4f;
    public float m_flySlowSpeed = 5f;
    public float m_flyFastSpeed = 12f;
    public float m_acceleration = 1f;
    public float m_turnSpeed = 300f;
    public float m_runTurnSpeed = 300f;
    public float m_airControl = 0.1f;
    public float m_jumpForce = 10f;
    public float m_jumpStaminaUsage = 10f;
    public float m_noiseRange = 10f;

    public Action<float, Character> m_onDamaged;
    public Action m_onDeath;
    public Action<int> m_onLevelSet;

    protected ZNetView m_nview;
    protected BaseAI m_baseAI;
    protected Rigidbody m_body;
    protected CapsuleCollider m_collider;
    protected SEMan m_seman;
    protected GameObject m_visual;
    protected bool m_tamed;
    protected bool m_dead;
    protected int m_level = 1;
    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_run;
    protected bool m_walk;
    protected bool m_jumpRequested;
    protected float m_staggerTimer;
    protected float m_staggerDamage;
    protected bool m_blocking;
    protected bool m_onGround = true;

    private Vector3 m_currentVel;
    private Vector3 m_rootMotion;
    private Vector3 m_pushForce;
    private HitData m_lastHit;
    private float m_localHealth = -1f;
    private float m_localMaxHealth = -1f;

    public static List<Character> GetAllCharacters() => s_characters;

    public static bool InInterior(Vector3 position) => position.y > 3000f;

    public static void SetTakeInputDelay(float delay) => s_takeInputDelay = delay;

    // ---- lifecycle ----
    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_seman = new SEMan(this, m_nview);
        if (m_visual == null) m_visual = gameObject;
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<bool>("RPC_SetTamed", RPC_SetTamed);
            ZDO zdo = m_nview.GetZDO();
            m_tamed = zdo.GetBool(ZDOVars.s_tamed, m_tamed);
            m_level = zdo.GetInt(ZDOVars.s_level, m_level);
            if (zdo.GetFloat(ZDOVars.s_maxHealth, -1f) < 0f) SetupMaxHealth();
        }
        else
        {
            SetupMaxHealth();
        }
    }

    protected virtual void Start()
    {
        if (m_baseAI == null) m_baseAI = GetComponent<BaseAI>();
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    protected virtual void Update() { }

    protected virtual void FixedUpdate()
    {
        if (m_nview != null && m_nview.GetZDO() != null && !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        if (m_seman != null) m_seman.Update(dt);
        if (!IsDead() && CanMove()) UpdateWalking(dt);
        if (!IsDead()) UpdateSwimming();
        CheckDeath();
    }

    /// <summary>In water deeper than m_swimDepth a character swims with its feet m_swimDepth under the surface.</summary>
    private void UpdateSwimming()
    {
        if (m_flying || !m_canSwim || ZoneSystem.instance == null) return;
        Vector3 p = transform.position;
        float swimLevel = ZoneSystem.instance.m_waterLevel - m_swimDepth;
        if (ZoneSystem.instance.GetGroundHeight(p) < swimLevel && Mathf.Abs(p.y - swimLevel) > 0.001f)
            transform.position = new Vector3(p.x, swimLevel, p.z);
    }

    // ---- identity ----
    public virtual bool IsPlayer() => false;
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    public bool IsBoss() => m_boss;
    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;
    // Dead at 0 health, so OnDeath's prefixes already see it dead; a prefix that cancels the death and heals it brings it back.
    public virtual bool IsDead() => m_dead || GetHealth() <= 0f;
    public ZDOID GetZDOID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    public BaseAI GetBaseAI() => m_baseAI;
    public SEMan GetSEMan() => m_seman;
    public GameObject GetVisual() => m_visual;
    public CapsuleCollider GetCollider() => m_collider;
    public Faction GetFaction() => m_faction;

    public virtual string GetHoverName() => Localization.instance.Localize(m_name);
    public virtual string GetHoverText() => GetHoverName();

    // ---- taming ----
    public bool IsTamed()
    {
        if (m_nview != null && m_nview.IsValid()) m_tamed = m_nview.GetZDO().GetBool(ZDOVars.s_tamed, m_tamed);
        return m_tamed;
    }

    public void SetTamed(bool tamed)
    {
        if (m_nview == null || !m_nview.IsValid()) { m_tamed = tamed; return; }
        if (m_tamed == tamed && m_nview.GetZDO().GetBool(ZDOVars.s_tamed) == tamed) return;
        m_nview.InvokeRPC("RPC_SetTamed", tamed);
    }

    private void RPC_SetTamed(long sender, bool tamed)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        m_tamed = tamed;
        m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    // ---- level and health ----
    public int GetLevel()
    {
        if (m_nview != null && m_nview.IsValid()) m_level = m_nview.GetZDO().GetInt(ZDOVars.s_level, m_level);
        return m_level;
    }

    public void SetLevel(int level)
    {
        if (level < 1) level = 1;
        m_level = level;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_level, level);
        SetupMaxHealth();
        m_onLevelSet?.Invoke(level);
    }

    /// <summary>Max health from the base health and the level (each level above 1 adds the base once).</summary>
    private void SetupMaxHealth()
    {
        int level = GetLevel();
        SetMaxHealth(m_health * Mathf.Max(1, level));
    }

    public float GetMaxHealthBase() => m_health;

    public float GetMaxHealth()
    {
        if (m_nview != null && m_nview.IsValid()) return m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health);
        return m_localMaxHealth >= 0f ? m_localMaxHealth : m_health;
    }

    public virtual void SetMaxHealth(float health)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        else m_localMaxHealth = health;
        if (GetHealth() > health) SetHealth(health);
    }

    public float GetHealth()
    {
        if (m_nview != null && m_nview.IsValid()) return m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth());
        return m_localHealth >= 0f ? m_localHealth : GetMaxHealth();
    }

    public void SetHealth(float health)
    {
        float max = GetMaxHealth();
        if (health > max) health = max;
        if (health < 0f) health = 0f;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
        else m_localHealth = health;
    }

    public float GetHealthPercentage()
    {
        float max = GetMaxHealth();
        return max > 0f ? GetHealth() / max : 0f;
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || m_dead) return;
        SetHealth(GetHealth() + hp);
        if (showText && DamageText.instance != null) DamageText.instance.ShowText(DamageText.TextType.Heal, GetTopPoint(), hp, IsPlayer());
    }

    // ---- damage and death ----
    public DestructibleType GetDestructibleType() => DestructibleType.Character;

    public void Damage(HitData hit)
    {
        if (hit == null || IsDead()) return;
        if (m_nview != null && m_nview.GetZDO() != null && !m_nview.IsValid()) return;
        Character attacker = hit.GetAttacker();
        if (attacker != null && m_baseAI != null) m_baseAI.OnDamaged(hit.GetTotalDamage(), attacker);
        if (hit.m_blockable && IsBlocking()) BlockAttack(hit, attacker);
        // This stub always passes DamageModifier.Normal, so a hit loses no damage to resistances
        // and gains none from weaknesses. The game's Character scales each damage type by its
        // damage modifiers before lowering health.
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
        if (hit.m_staggerMultiplier > 0f) AddStaggerDamage(hit.GetTotalDamage() * hit.m_staggerMultiplier, hit.m_dir, hit);
    }

    private void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        if (IsDead()) return;
        float total = hit.GetTotalDamage();
        if (mod == HitData.DamageModifier.Immune || mod == HitData.DamageModifier.Ignore) total = 0f;
        float health = GetHealth() - total;
        m_lastHit = hit;
        SetHealth(health);
        if (showDamageText && total > 0f && DamageText.instance != null)
            DamageText.instance.ShowText(mod, hit.m_point, total, IsPlayer());
        if (hit.m_pushForce > 0f) m_pushForce += hit.m_dir * hit.m_pushForce;
        OnDamaged(hit);
        m_onDamaged?.Invoke(total, hit.GetAttacker());
        if (health <= 0f) CheckDeath();
    }

    protected virtual void OnDamaged(HitData hit) { }

    protected virtual bool BlockAttack(HitData hit, Character attacker) => false;

    protected void AddStaggerDamage(float damage, Vector3 forceDirection, HitData hit)
    {
        m_staggerDamage += damage;
        if (m_staggerDamage >= GetMaxHealth() * 0.4f)
        {
            m_staggerDamage = 0f;
            Stagger(forceDirection);
        }
    }

    private void CheckDeath()
    {
        if (m_dead) return;
        if (m_nview != null && m_nview.GetZDO() != null && !m_nview.IsOwner()) return;
        if (GetHealth() <= 0f) OnDeath();
    }

    protected virtual void OnDeath()
    {
        m_dead = true;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        // A boss's defeat key is set by its death, whoever dealt the last hit.
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null)
            ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        m_onDeath?.Invoke();
        if (ZNetScene.instance != null && m_nview != null && m_nview.GetZDO() != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }

    // ---- movement ----
    public Vector3 GetMoveDir() => m_moveDir;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;
    public void SetLookDir(Vector3 dir, float turnSpeed = 0f)
    {
        if (dir.sqrMagnitude <= 0.0001f) return;
        m_lookDir = dir.normalized;
    }
    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : m_currentVel;

    public virtual float GetRunSpeedFactor() => 1f;
    public virtual float GetJogSpeedFactor() => 1f;
    private float GetAttackSpeedFactorMovement() => InAttack() ? 0.5f : 1f;

    public virtual bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().SetPosition(pos);
            m_nview.GetZDO().SetRotation(rot);
        }
        return true;
    }

    public void Jump(bool applyForce = false)
    {
        if (!IsOnGround() && !applyForce) return;
        m_jumpRequested = true;
    }

    public void Stagger(Vector3 forceDirection)
    {
        m_staggerTimer = 1f;
        m_moveDir = Vector3.zero;
    }

    public bool IsStaggering() => m_staggerTimer > 0f;
    public bool IsFlying() => m_flying;
    public bool IsOnGround() => m_onGround || m_flying;
    public virtual bool IsBlocking() => m_blocking;
    public bool IsSwimming() => InWater() && !m_flying;
    public virtual bool IsAttached() => false;
    public bool InWater() => ZoneSystem.instance != null && transform.position.y < ZoneSystem.instance.m_waterLevel - 1f;
    public bool CanMove() => !IsStaggering();
    public virtual bool InAttack() => false;

    public bool HaveRider()
    {
        var tame = GetComponent<Tameable>();
        return tame != null && tame.m_saddle != null && tame.m_saddle.HaveValidUser();
    }

    public float GetNoiseRange() => m_noiseRange;
    public float GetSlideAngle() => m_flying ? 90f : 45f;

    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (GetHeight() * 0.5f);
    public Vector3 GetTopPoint() => transform.position + Vector3.up * GetHeight();
    public float GetRadius() => m_collider != null ? m_collider.radius : 0.5f;
    public float GetHeight() => m_collider != null ? Mathf.Max(m_collider.height, m_collider.radius * 2f) : 2f;

    /// <summary>Moves toward m_moveDir (a flyer also up and down): one velocity write on the ground, an air-control force in the air, and one write for a pending jump.</summary>
    private void UpdateWalking(float dt)
    {
        float speed = m_run ? m_runSpeed * GetRunSpeedFactor() : (m_walk ? m_walkSpeed : m_speed * GetJogSpeedFactor());
        speed *= GetAttackSpeedFactorMovement();
        Vector3 target = m_moveDir * speed;
        m_currentVel = Vector3.Lerp(m_currentVel, target, Mathf.Clamp01(m_acceleration * dt * 10f));
        Vector3 velocity = m_currentVel + m_pushForce + m_rootMotion;
        m_pushForce = Vector3.Lerp(m_pushForce, Vector3.zero, Mathf.Clamp01(dt * 5f));
        if (m_body != null)
        {
            if (IsOnGround())
                m_body.linearVelocity = velocity;
            else
                m_body.AddForce(target * m_airControl, ForceMode.VelocityChange);
            if (m_jumpRequested)
                m_body.linearVelocity = velocity + Vector3.up * m_jumpForce;
        }
        m_jumpRequested = false;
        if (m_moveDir.sqrMagnitude > 0.0001f) m_lookDir = m_moveDir.normalized;
        if (velocity.sqrMagnitude > 0.000001f) transform.position = transform.position + new Vector3(velocity.x, m_flying ? velocity.y : 0f, velocity.z) * dt;
    }

    public virtual bool StartAttack(Character target, bool secondaryAttack) => false;

    /// <summary>The code uses a found character as its GameObject too (BaseAI.FindClosestEnemy result).</summary>
    public static implicit operator GameObject(Character character) => character != null ? character.gameObject : null;

    // ---- messages ----
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool playEffect = true) { }
}

// Stand-in for the game's IDestructible: something that can be hit.
public interface IDestructible
{
    DestructibleType GetDestructibleType();
    void Damage(HitData hit);
}

// Stand-in for the game's DestructibleType flags.
[Flags]
public enum DestructibleType
{
    None = 0,
    Default = 1,
    Tree = 2,
    Character = 4,
    Everything = 7,
}

// Stand-in for the game's Interactable: something the player can use with E.
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

// Stand-in for the game's Hoverable: something that shows a hover text.
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

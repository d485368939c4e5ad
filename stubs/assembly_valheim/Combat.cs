// Stand-in for the game's Attack (one weapon swing) and Projectile (a flying hit).
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class Attack
{
    public enum AttackType
    {
        Horizontal,
        Vertical,
        Projectile,
        None,
        Area,
    }

    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = string.Empty;
    public float m_attackStamina = 10f;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_attackRange = 1.5f;
    public float m_attackHitTime = 0.3f;
    public float m_attackDuration = 0.8f;

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private Character m_target;
    private float m_time;
    private bool m_hitDone;

    public Attack Clone() => (Attack)MemberwiseClone();

    public bool Start(Humanoid character, ItemDrop.ItemData weapon, Character target)
    {
        m_character = character;
        m_weapon = weapon;
        m_target = target;
        m_time = 0f;
        m_hitDone = false;
        var player = character as Player;
        if (player != null && m_attackStamina > 0f)
        {
            if (player.GetStamina() < m_attackStamina) return false;
            player.UseStamina(m_attackStamina);
        }
        return true;
    }

    public bool IsDone() => m_time >= m_attackDuration;

    public void Update(float dt)
    {
        m_time += dt;
        if (!m_hitDone && m_time >= m_attackHitTime && m_character != null && m_character.InAttack())
        {
            m_hitDone = true;
            DoMeleeAttack();
        }
    }

    /// <summary>Hits the target (or the closest enemy) in reach with the weapon's damage.</summary>
    private void DoMeleeAttack()
    {
        if (m_character == null || m_weapon == null) return;
        // This stub hits at most one victim per swing, the given target or else the closest enemy.
        // The game's melee Attack can hit every target inside the swing's arc.
        Character victim = m_target;
        float reach = m_attackRange + 0.5f;
        if (victim == null || Vector3.Distance(victim.transform.position, m_character.transform.position) > reach + victim.GetRadius())
            victim = BaseAI.FindClosestEnemy(m_character, m_character.transform.position, reach + 1f);
        if (victim == null || victim.IsDead()) return;
        var hit = new HitData();
        hit.m_damage = m_weapon.GetDamage();
        hit.ApplyModifier(m_damageMultiplier);
        hit.m_pushForce = m_weapon.m_shared.m_attack != null ? m_forceMultiplier : 0f;
        hit.m_staggerMultiplier = m_staggerMultiplier;
        hit.m_point = victim.GetCenterPoint();
        hit.m_dir = (victim.transform.position - m_character.transform.position).normalized;
        hit.m_toolTier = (short)m_weapon.m_shared.m_toolTier;
        hit.m_skill = m_weapon.m_shared.m_skillType;
        hit.SetAttacker(m_character);
        victim.Damage(hit);
        var player = m_character as Player;
        if (player != null) player.RaiseSkill(m_weapon.m_shared.m_skillType, 1f);
    }

    public Humanoid GetCharacter() => m_character;
}

public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_ttl = 4f;
    public float m_gravity;

    private Character m_owner;
    private ItemDrop.ItemData m_weapon;
    private Vector3 m_vel;
    private HitData m_originalHitData;
    private bool m_didHit;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        m_weapon = item;
    }

    private void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.deltaTime;
        m_ttl -= dt;
        if (m_ttl <= 0f) { UnityEngine.Object.Destroy(gameObject); return; }
        m_vel += Vector3.down * m_gravity * dt;
        transform.position = transform.position + m_vel * dt;
        // This stub finds hits only by the distance from a character's center point, so the
        // projectile passes through terrain and buildings. The game's Projectile uses physics
        // casts and also stops on any solid collider it strikes.
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c == m_owner || c.IsDead()) continue;
            if (Vector3.Distance(c.GetCenterPoint(), transform.position) <= c.GetRadius() + 0.2f)
            {
                OnHit(c.GetCollider(), transform.position, false, -m_vel.normalized);
                return;
            }
        }
    }

    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        m_didHit = true;
        Character victim = collider != null ? collider.GetComponentInParent<Character>() : null;
        if (victim != null)
        {
            HitData hit = m_originalHitData != null ? m_originalHitData.Clone() : new HitData();
            if (m_originalHitData == null) hit.m_damage = m_damage;
            hit.m_point = hitPoint;
            hit.m_dir = m_vel.normalized;
            hit.m_ranged = true;
            hit.SetAttacker(m_owner);
            victim.Damage(hit);
        }
        UnityEngine.Object.Destroy(gameObject);
    }
}

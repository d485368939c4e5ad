// Stand-in for the game's StatusEffect, SE_Rested, SE_Demister and SEMan: timed effects on a Character.
using System.Collections.Generic;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = string.Empty;
    public string m_category = string.Empty;
    public Sprite m_icon;
    public float m_ttl;
    public float m_cooldown;

    public Character m_character;
    protected float m_time;

    public int NameHash() => name.GetStableHashCode();

    public StatusEffect Clone() => (StatusEffect)Instantiate(this);

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void Stop() { }

    public virtual void ResetTime() => m_time = 0f;

    public Character GetCharacter() => m_character;
}

public class SE_Stats : StatusEffect
{
}

/// <summary>The wisp: while the effect lasts, a ball with the Demister follows the character.</summary>
public class SE_Demister : StatusEffect
{
    public GameObject m_ballPrefab;
    private GameObject m_ball;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_ballPrefab != null) m_ball = Instantiate(m_ballPrefab, character.transform.position + Vector3.up * 2f, Quaternion.identity);
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_ball != null) m_ball.transform.position = m_character.transform.position + Vector3.up * 2f;
    }

    public override void Stop()
    {
        if (m_ball != null) Destroy(m_ball);
    }
}

public class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;

    public override void Setup(Character character)
    {
        base.Setup(character);
        UpdateTTL();
    }

    /// <summary>Rest lasts a base time plus a time per comfort level.</summary>
    private void UpdateTTL()
    {
        var player = m_character as Player;
        int comfort = player != null ? player.GetComfortLevel() : 0;
        float ttl = m_baseTTL + (comfort - 1) * m_TTLPerComfortLevel;
        if (ttl > m_ttl - m_time) { m_ttl = ttl; m_time = 0f; }
    }
}

public class SEMan
{
    private readonly Character m_character;
    private readonly ZNetView m_nview;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            var se = m_statusEffects[i];
            se.UpdateStatusEffect(dt);
            if (se.IsDone())
            {
                se.Stop();
                m_statusEffects.RemoveAt(i);
            }
        }
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (var se in m_statusEffects) if (se.NameHash() == nameHash) return se;
        return null;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    /// <summary>
    /// itemLevel and skillLevel are ignored in this stub, while the game's SEMan passes them to the
    /// new effect's SetLevel after Setup.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null) return null;
        var existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        var se = statusEffect.Clone();
        se.name = statusEffect.name;
        se.Setup(m_character);
        m_statusEffects.Add(se);
        return se;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        var se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return AddStatusEffect(se, resetTime, itemLevel, skillLevel);
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        var se = GetStatusEffect(nameHash);
        if (se == null) return false;
        se.Stop();
        m_statusEffects.Remove(se);
        return true;
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => se != null && RemoveStatusEffect(se.NameHash(), quiet);
}

// Stand-in for the game's EffectList: visual/sound effects spawned at a point (kept as spawned copies of prefabs).
public class EffectList
{
    [System.Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID zdoid = default(ZDOID))
    {
        var list = new List<GameObject>();
        foreach (var e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            GameObject go = Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            list.Add(go);
        }
        return list.ToArray();
    }
}

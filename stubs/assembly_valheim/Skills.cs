// Stand-in for the game's Skills: a player's skill levels (0-100) raised by use.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Knives = 2,
        Clubs = 3,
        Polearms = 4,
        Spears = 5,
        Blocking = 6,
        Axes = 7,
        Bows = 8,
        ElementalMagic = 9,
        BloodMagic = 10,
        Unarmed = 11,
        Pickaxes = 12,
        WoodCutting = 13,
        Crossbows = 14,
        Jump = 100,
        Sneak = 101,
        Run = 102,
        Swim = 103,
        Fishing = 104,
        Cooking = 105,
        Farming = 106,
        Crafting = 107,
        Ride = 110,
        All = 999,
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = string.Empty;
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        /// <summary>Adds progress; a level is gained when the accumulator passes the next level's need.</summary>
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            float need = Mathf.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f;
            if (m_accumulator < need) return false;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public float m_DeathLowerFactor = 0.25f;

    internal Player m_player;
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    private Skill GetSkill(SkillType type)
    {
        if (m_skillData.TryGetValue(type, out var s)) return s;
        SkillDef def = null;
        foreach (var d in m_skills) if (d.m_skill == type) { def = d; break; }
        if (def == null) def = new SkillDef { m_skill = type };
        s = new Skill(def);
        m_skillData[type] = s;
        return s;
    }

    public List<Skill> GetSkillList() => new List<Skill>(m_skillData.Values);

    /// <summary>
    /// Returns the stored level as it is, while the game's version also lets the player's status
    /// effects change it.
    /// </summary>
    public float GetSkillLevel(SkillType type) => type == SkillType.None ? 0f : GetSkill(type).m_level;

    public float GetSkillFactor(SkillType type) => type == SkillType.None ? 0f : Mathf.Clamp01(GetSkill(type).m_level / 100f);

    public void RaiseSkill(SkillType type, float factor = 1f)
    {
        if (type == SkillType.None) return;
        var skill = GetSkill(type);
        float before = skill.m_level;
        if (skill.Raise(factor) && m_player != null)
            m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + type.ToString().ToLowerInvariant() + ": " + (int)skill.m_level, 0, skill.m_info.m_icon);
    }

    public void OnDeath()
    {
        // Cuts each stored skill by the factor, so level 40 drops to 30 at 0.25. Unlike the game,
        // this stub leaves each accumulator as it was and sends no message that skills were
        // lowered.
        foreach (var s in m_skillData.Values) s.m_level -= s.m_level * m_DeathLowerFactor;
    }
}

// Stand-in for Jotunn's SkillManager: gives each mod skill its own Skills.SkillType number, derived from its identifier.
using System.Collections.Generic;
using Jotunn.Configs;

namespace Jotunn.Managers
{
    public class SkillManager
    {
        public static SkillManager Instance { get; } = new SkillManager();

        private readonly Dictionary<Skills.SkillType, SkillConfig> skills = new Dictionary<Skills.SkillType, SkillConfig>();

        private SkillManager() { }

        // The same identifier always gives the same number (a stable hash), above the game's own skill numbers.
        public Skills.SkillType AddSkill(SkillConfig skillConfig)
        {
            if (skillConfig == null || string.IsNullOrEmpty(skillConfig.Identifier)) return Skills.SkillType.None;
            int hash = skillConfig.Identifier.GetStableHashCode();
            int number = 1000 + (int)((uint)hash % 1000000u);
            Skills.SkillType type = (Skills.SkillType)number;
            SkillConfig existing;
            if (skills.TryGetValue(type, out existing) && existing.Identifier != skillConfig.Identifier)
                PrefabManager.Log("Skill " + skillConfig.Identifier + " has the same number as " + existing.Identifier);
            skills[type] = skillConfig;
            // The game shows a skill as "$skill_<number>"; its word is the skill's own name token.
            if (!string.IsNullOrEmpty(skillConfig.Name)) Localization.instance.AddWord("skill_" + number, skillConfig.Name);
            return type;
        }
    }
}

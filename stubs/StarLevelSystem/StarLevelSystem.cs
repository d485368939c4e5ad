// Stand-in for the Star Level System mod (MidnightsFX.StarLevelSystem): it gives each new wild creature its level
// (stars) once, rolling LevelUpChance per star up to the cap that its level settings set for the creature or its
// biome, or else the MaxLevel / MaxBossLevel settings; its HUD keeps the level shown per creature until that entry
// is invalidated. A creature whose CreatureConfiguration lists "Modifiers: Summoner" summons a wave of two
// Skeletons every 20 s while it lives. The other settings (health, damage, modifiers, multiplayer) are held as set.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using StarLevelSystem.common;
using StarLevelSystem.modules.CreatureSetup;
using UnityEngine;

namespace StarLevelSystem
{
    [BepInPlugin("MidnightsFX.StarLevelSystem", "StarLevelSystem", "0.14.0")]
    public sealed class StarLevelSystem : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static ConfigEntry<int> MaxLevel, MaxBossLevel;

        private void Awake()
        {
            Log = Logger;
            MaxLevel = Config.Bind("LevelSystem", "MaxLevel", 6, "Most stars a creature can have.");
            MaxBossLevel = Config.Bind("LevelSystem", "MaxBossLevel", 2, "Most stars a boss can have.");
            // This stub binds the health and damage settings from here on but never reads them, so
            // stars give only the game's own per-level scaling. Star Level System applies them.
            Config.Bind("LevelSystem", "EnemyHealthMultiplier", 1f, "Health added a star.");
            Config.Bind("LevelSystem", "EnemyDamageLevelMultiplier", 0.5f, "Damage added a star.");
            Config.Bind("LevelSystem", "BossEnemyHealthMultiplier", 0.3f, "Boss health added a star.");
            Config.Bind("LevelSystem", "BossEnemyDamageMultiplier", 0.05f, "Boss damage added a star.");
            Config.Bind("LevelSystem", "OverLevelTamesGetRerolledOnLoad", true, "Tames above the cap are rolled again on load.");
            Config.Bind("Modifiers", "EnableBossModifiers", true, "Bosses get modifiers.");
            Config.Bind("Modifiers", "MaxBossModifiersPerBoss", 2, "Most modifiers a boss gets.");
            Config.Bind("Modifiers", "ChanceOfBossModifier", 0.5f, "Chance of each boss modifier.");
            Config.Bind("Modifiers", "MaxMajorModifiersPerCreature", 1, "Most major modifiers a creature gets.");
            Config.Bind("Modifiers", "MaxMinorModifiersPerCreature", 1, "Most minor modifiers a creature gets.");
            Config.Bind("Modifiers", "ChanceMajorModifier", 0.15f, "Chance of a major modifier.");
            Config.Bind("Modifiers", "ChanceMinorModifier", 0.25f, "Chance of a minor modifier.");
            Config.Bind("Multiplayer", "MultiplayerEnemyHealthModifier", 0.1f, "Health added for each other player nearby.");
            Config.Bind("Multiplayer", "MultiplayerEnemyDamageModifier", 0.02f, "Damage added for each other player nearby.");
            Config.Bind("Multiplayer", "MultiplayerScalingRequiredPlayersNearby", 2, "Players nearby before scaling starts.");
            Config.Bind("Multiplayer", "MultiplayerEnemyMinDamageTaken", 0.5f, "Least share of damage an enemy takes.");
            YamlConfigManager.Init(Paths.ConfigPath);
        }

        // New creatures are set up in the frame after they appear.
        private void Update()
        {
            foreach (Character c in Character.GetAllCharacters().ToArray())
                if (c && !c.IsPlayer() && !CreatureSetupControl.IsSetUp(c)) CreatureSetupControl.RunCharacterSetup(c);
        }
    }
}

namespace StarLevelSystem.modules.LevelSystem
{
    public static class LevelSelection
    {
        /// <summary>The highest level (stars + 1) a creature may get.</summary>
        public static int GetMaxCreatureLevel(Character character, string creature, Heightmap.Biome biome, int maxStars, bool? isBoss)
        {
            int cap = YamlConfigManager.LevelSettings.StarCap(creature, biome.ToString());
            return (cap >= 0 ? cap : isBoss == true ? StarLevelSystem.MaxBossLevel.Value : maxStars) + 1;
        }

        public static int DetermineLevel(Character character, int maxLevel)
        {
            int level = 1;
            while (level < maxLevel && Random.value < YamlConfigManager.LevelSettings.LevelUpChance) level++;
            return level;
        }
    }
}

namespace StarLevelSystem.modules.CreatureSetup
{
    public static class CreatureSetupControl
    {
        private const string SetUpKey = "SLS_SetUp";

        internal static bool IsSetUp(Character character)
        {
            ZNetView nview = character.GetComponent<ZNetView>();
            return nview == null || !nview.IsValid() || nview.GetZDO().GetBool(SetUpKey);
        }

        /// <summary>Gives a wild creature its level and modifiers, once.</summary>
        public static void RunCharacterSetup(Character character)
        {
            character.GetComponent<ZNetView>().GetZDO().Set(SetUpKey, true);
            if (character.IsTamed()) return;
            string creature = Utils.GetPrefabName(character.gameObject);
            int max = modules.LevelSystem.LevelSelection.GetMaxCreatureLevel(character, creature, Heightmap.FindBiome(character.transform.position),
                StarLevelSystem.MaxLevel.Value, character.IsBoss());
            character.SetLevel(modules.LevelSystem.LevelSelection.DetermineLevel(character, max));
            modules.UI.UIHudControl.InvalidateCacheEntry(character);
            if (System.Array.IndexOf(YamlConfigManager.LevelSettings.Modifiers(creature), "Summoner") >= 0)
                character.gameObject.AddComponent<Modifiers.Summoner.SLSSummoner>().summonerCharacter = character;
        }
    }
}

namespace StarLevelSystem.modules.UI
{
    public static class UIHudControl
    {
        private static readonly Dictionary<int, int> s_shownLevel = new Dictionary<int, int>();

        /// <summary>The level the HUD shows for a creature, cached until its entry is invalidated.</summary>
        public static int ShownLevel(Character chara)
        {
            int level;
            if (!s_shownLevel.TryGetValue(chara.GetInstanceID(), out level)) s_shownLevel[chara.GetInstanceID()] = level = chara.GetLevel();
            return level;
        }

        public static void InvalidateCacheEntry(Character chara) { s_shownLevel.Remove(chara.GetInstanceID()); }
    }
}

namespace StarLevelSystem.Modifiers
{
    public static class Summoner
    {
        public sealed class SLSSummoner : MonoBehaviour
        {
            public Character summonerCharacter;
            private float m_next;

            private void Start() { m_next = Time.time + 20f; }

            private void Update()
            {
                if (Time.time < m_next || !summonerCharacter || summonerCharacter.IsDead()) return;
                m_next = Time.time + 20f;
                SpawnCreaturesBatch();
            }

            public void SpawnCreaturesBatch()
            {
                GameObject prefab = ZNetScene.instance.GetPrefab("Skeleton");
                for (int i = 0; i < 2; i++)
                    Instantiate(prefab, summonerCharacter.transform.position + new Vector3(2f * i - 1f, 0f, 2f), Quaternion.identity);
                StarLevelSystem.Log.LogInfo(Utils.GetPrefabName(summonerCharacter.gameObject) + " summons a wave of 2 Skeleton");
            }
        }
    }
}

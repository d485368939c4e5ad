/*
 * Keeps one difficulty index from 0 to 3 (default 1) and maps it through a fixed preset table. The
 * chosen preset drives Valheim's native combat rates, its zone global keys and the config of any
 * loaded StarLevelSystem plugin. Harmony postfixes on that plugin's level-selection methods then
 * cap the creature levels it returns. Configure reads the core's current difficulty, applies the
 * preset and only then installs the patches. Shared config and global keys are written only
 * offline or on the server, while the level caps read the selected index on every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TameMate.SoldaVia
{
    // When StarLevelSystem is present, its native caps and boss modifiers are
    // kept aligned so both systems describe the same experience.
    public static class GlobalBalance
    {
        static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("TameMate Global Balance");
        /// <summary>
        /// Re-entry guard: while a preset is being written, a nested ApplyPreset call only updates
        /// the selected index and returns.
        /// </summary>
        static bool applying;
        /// <summary>
        /// Out-of-range requests fall back to this default, so the index used by the preset arrays
        /// below always stays within 0..3.
        /// </summary>
        static int selected = 1;

        public static int Current { get { return selected; } }

        // In a network install, the authority owns the native SLS settings.
        // A connecting client must never rewrite those shared caches. Loading
        // the guide registry is allowed; mutating external mods' config is not.
        public static bool MayWriteExternal()
        { return GlobalBalancePolicy.MayWriteExternal(ZNet.instance != null, ZNet.instance != null && ZNet.instance.IsServer()); }

        public static int BossStarsForCap(int stars)
        { return GlobalBalancePolicy.BossStarsForCap(stars); }

        public static void Configure(Assembly core)
        {
            // Runs before the null check, so the combat budget is configured even when no core
            // assembly is passed.
            CombatBudgetRuntime0738.Configure(core);
            if (core == null) return;
            PropertyInfo current = core.GetType("TameMate.DifficultyManager")
                .GetProperty("Current");
            // Convert.ToInt32 with the invariant culture turns whatever boxed integral value the
            // core's Current returns, such as an int or an enum, into the preset index.
            ApplyPreset(Convert.ToInt32(current.GetValue(null, null),
                CultureInfo.InvariantCulture));
            // Patches are installed after the preset is applied, so the first capped call already
            // sees the right selection.
            PatchStarLevels();
        }

        public static void Select(int difficulty)
        { selected = difficulty >= 0 && difficulty < 4 ? difficulty : 1; }
        public static void ApplyNativeCombat()
        {
            // Without a Game instance there are no rates to set. These are local statics, so no
            // authority check is made.
            if ((UnityEngine.Object)Game.instance == (UnityEngine.Object)null)
                return;
            GlobalBalancePreset preset = GlobalBalancePolicy.Get(selected);
            Game.m_playerDamageRate = preset.PlayerDamage;
            Game.m_enemyDamageRate = preset.EnemyDamage;
            Game.m_enemySpeedSize = preset.EnemySpeedSize;
            Game.m_enemyLevelUpRate = preset.LevelUpRate;
        }

        // Valheim stores these percentages in zone globals, not in Game.
        // Sync only when this instance owns it; servers remain final.
        public static void SyncNativeCombat()
        {
            // Global keys are shared world state, so this uses the same offline-or-server rule as
            // the SLS config writes.
            if ((UnityEngine.Object)ZoneSystem.instance == (UnityEngine.Object)null || !MayWriteExternal())
                return;
            GlobalBalancePreset p = GlobalBalancePolicy.Get(selected);
            // Global keys hold percentages, so factors are scaled by 100; for example, preset 2's
            // 1.12 speed/size is stored as 112.
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.EnemySpeedSize,
                p.EnemySpeedSize * 100f);
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.EnemyLevelUpRate,
                p.LevelUpRate * 100f);
        }

        public static void ApplyPreset(int difficulty)
        {
            // Selection happens before both guards, so a client or a nested call still updates
            // Current, which the level caps read.
            Select(difficulty);
            if (applying) return;
            if (!MayWriteExternal()) return;
            applying = true;
            try
            {
                GlobalBalancePreset p = GlobalBalancePolicy.Get(selected);
                foreach (KeyValuePair<string, PluginInfo> pair in Chainloader.PluginInfos)
                {
                    // Matches any plugin whose GUID contains the text case-insensitively. Entries
                    // that are listed but not instantiated have no config and are skipped.
                    if (pair.Key.IndexOf("StarLevelSystem",
                            StringComparison.OrdinalIgnoreCase) < 0
                        || pair.Value.Instance == null) continue;
                    ConfigFile cfg = pair.Value.Instance.Config;
                    bool autoSave = cfg.SaveOnConfigSet;
                    // Turning off per-set autosave means the many Set calls below write the file
                    // only once, at the explicit Save. The finally block restores the plugin's own
                    // setting even if a Set throws.
                    cfg.SaveOnConfigSet = false;
                    try
                    {
                        Set(cfg, "LevelSystem", "MaxLevel", p.Stars);
                        Set(cfg, "LevelSystem", "MaxBossLevel", p.BossStars);
                        Set(cfg, "LevelSystem", "EnemyHealthMultiplier",
                            p.HealthPerStar);
                        Set(cfg, "LevelSystem", "EnemyDamageLevelMultiplier",
                            p.DamagePerStar);
                        Set(cfg, "LevelSystem", "BossEnemyHealthMultiplier",
                            p.BossHealthPerStar);
                        Set(cfg, "LevelSystem", "BossEnemyDamageMultiplier",
                            p.BossDamagePerStar);
                        Set(cfg, "LevelSystem", "OverLevelTamesGetRerolledOnLoad", false);
                        Set(cfg, "Modifiers", "EnableBossModifiers", p.BossModifiers > 0);
                        Set(cfg, "Modifiers", "MaxBossModifiersPerBoss", p.BossModifiers);
                        Set(cfg, "Modifiers", "ChanceOfBossModifier", p.BossModifierChance);
                        // Presets 0 and 1 allow one major and one minor modifier per creature;
                        // presets 2 and 3 allow two.
                        Set(cfg, "Modifiers", "MaxMajorModifiersPerCreature", selected < 2 ? 1 : 2);
                        Set(cfg, "Modifiers", "MaxMinorModifiersPerCreature", selected < 2 ? 1 : 2);
                        // Indexing by selected is in range because Select clamps it to 0..3.
                        Set(cfg, "Modifiers", "ChanceMajorModifier", new[]
                        { 0.08f, 0.15f, 0.2f, 0.25f }[selected]);
                        Set(cfg, "Modifiers", "ChanceMinorModifier", new[]
                        { 0.15f, 0.25f, 0.3f, 0.35f }[selected]);
                        // SLS multiplayer health/damage are cumulative bonuses
                        // per extra player. Keep them preset-bounded and let
                        // TameMate's local-HP budget absorb the raid cost.
                        Set(cfg, "Multiplayer", "MultiplayerEnemyHealthModifier",
                            new[]{0.08f, 0.1f, 0.12f, 0.15f}[selected]);
                        Set(cfg, "Multiplayer", "MultiplayerEnemyDamageModifier",
                            new[]{0.01f, 0.02f, 0.03f, 0.04f}[selected]);
                        // These two multiplayer values are the same for every preset.
                        Set(cfg, "Multiplayer", "MultiplayerScalingRequiredPlayersNearby", 3);
                        Set(cfg, "Multiplayer", "MultiplayerEnemyMinDamageTaken", 0.35f);
                        cfg.Save();
                    }
                    finally { cfg.SaveOnConfigSet = autoSave; }
                    // Logged once per matching plugin. An exception in any Set skips this line and
                    // all remaining plugins, and falls through to the warning below.
                    Log.LogInfo("Preset " + selected.ToString() + ": SLS cap " + p.Stars +
                        " stars, bosses " + p.BossStars + "; HP/star " + p.HealthPerStar +
                        ", damage/star " + p.DamagePerStar +
                        ". Existing caches refresh through SLS; reconnect for a clean comparison.");
                }
            }
            catch (Exception ex)
            { Log.LogWarning("Global balance not fully applied: " + ex.Message); }
            finally { applying = false; }
        }

        /// <summary>
        /// Writes one SLS entry by section and key. A key that is missing is logged and skipped
        /// rather than created.
        /// </summary>
        static void Set(ConfigFile cfg, string section, string key, object value)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            if (!cfg.ContainsKey(definition))
            {
                Log.LogWarning("SLS setting missing: " + section + "/" + key);
                return;
            }
            ConfigEntryBase entry = cfg[definition];
            // ChangeType adapts the literal to the entry's declared type, so an int preset value
            // can fill a float setting. Types that cannot be converted throw into ApplyPreset's
            // catch.
            object converted = Convert.ChangeType(value, entry.SettingType,
                CultureInfo.InvariantCulture);
            // The value is assigned only when it differs, so unchanged entries are left untouched.
            if (!Equals(entry.BoxedValue, converted)) entry.BoxedValue = converted;
        }

        static void PatchStarLevels()
        {
            // Looked up by name, so an install without SLS simply keeps native levels.
            Type type = AccessTools.TypeByName(
                "StarLevelSystem.modules.LevelSystem.LevelSelection");
            if (type == null)
            {
                Log.LogInfo("SLS absent: native creature levels retained.");
                return;
            }

            Harmony harmony = new Harmony("solrerex.tamemate.globalbalance.070");
            MethodInfo cap = AccessTools.Method(type, "GetMaxCreatureLevel");
            if (cap != null)
                harmony.Patch(cap,
                    postfix: new HarmonyMethod(typeof(GlobalBalance),
                        "CapResult"));
            int patchedLevelMethods = 0;
            // Every static DetermineLevel overload whose first parameter is a Character gets the
            // same postfix, and they are counted.
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Static |
                    BindingFlags.Public | BindingFlags.NonPublic))
            {
                ParameterInfo[] parameters = method.GetParameters();
                if (method.Name != "DetermineLevel" || parameters.Length == 0
                    || parameters[0].ParameterType != typeof(Character)) continue;
                harmony.Patch(method,
                    postfix: new HarmonyMethod(typeof(GlobalBalance),
                        "LevelResult"));
                patchedLevelMethods++;
            }
            // The success message appears only when the cap method was found and exactly one
            // DetermineLevel matched; any other shape only logs a warning, and any patches already
            // made stay in place.
            if (cap == null || patchedLevelMethods != 1)
                Log.LogWarning("SLS level bridge shape changed; inspect before publishing.");
            else
                Log.LogInfo("SLS biome/conditional/prefab caps bounded by global preset; tamed creatures excluded.");
        }

        /// <summary>
        /// Null counts as exempt, so Limit returns the level unchanged for it.
        /// </summary>
        static bool Exempt(Character character)
        {
            // Players and tamed monsters are friendly, not hostile
            // spawn/modifier candidates.
            return character == null || character.IsPlayer() || character.IsTamed();
        }

        /// <summary>
        /// Harmony binds __0 and __4 to the first and fifth arguments. When the fifth argument
        /// carries a boss flag it takes precedence over asking the character.
        /// </summary>
        static void CapResult(Character __0, ref int __result, bool? __4)
        {
            __result = GlobalBalancePolicy.Limit(__result, Current,
                __4.HasValue ? __4.Value : __0 != null && __0.IsBoss(), Exempt(__0));
        }

        static void LevelResult(Character __0, ref int __result)
        {
            __result = GlobalBalancePolicy.Limit(__result, Current,
                __0 != null && __0.IsBoss(), Exempt(__0));
        }

        public static string Summary(int difficulty, bool english)
        { return BalanceGuide0738.Summary(difficulty, english); }

        public static string AppendGuide(string content)
        { return BjornMount0739.Guide(BalanceGuide0738.Append(content)); }
    }
    // Single immutable policy shared by native TameMate combat levels and
    // Star Level System caps. Keeping this pure also makes balance tests exact.
    public sealed class GlobalBalancePreset
    {
        public readonly int Stars;
        public readonly int BossStars;
        public readonly int BossModifiers;
        public readonly float HealthPerStar;
        public readonly float DamagePerStar;
        public readonly float BossHealthPerStar;
        public readonly float BossDamagePerStar;
        public readonly float BossModifierChance;
        public readonly float PlayerDamage;
        public readonly float EnemyDamage;
        public readonly float EnemySpeedSize;
        public readonly float LevelUpRate;
        public readonly float PlayerXp;
        internal GlobalBalancePreset(int stars, int bosses, float hp, float damage,
            float bossHp, float bossDamage, int modifiers, float chance,
            float playerDamage, float enemyDamage, float speed, float levelUp,
            float xp)
        {
            Stars = stars; BossStars = bosses; HealthPerStar = hp;
            DamagePerStar = damage; BossHealthPerStar = bossHp;
            BossDamagePerStar = bossDamage; BossModifiers = modifiers;
            BossModifierChance = chance; PlayerDamage = playerDamage;
            EnemyDamage = enemyDamage; EnemySpeedSize = speed;
            LevelUpRate = levelUp; PlayerXp = xp;
        }
    }

    public static class GlobalBalancePolicy
    {
        /// <summary>
        /// Constructor order differs from field order: the modifier count and boss modifier chance
        /// come after boss damage per star, and player XP comes last.
        /// </summary>
        static readonly GlobalBalancePreset[] Presets = {
            new GlobalBalancePreset(3,2,0.75f,0.35f,0.20f,0.03f,0,  0,   0.90f,.90f,.98f,1.05f,1.50f),
            new GlobalBalancePreset(5,3,1.00f,0.50f,0.25f,0.04f,1,  .25f,0.88f,1.15f,1.03f,1.10f,1.25f),
            new GlobalBalancePreset(8,4,1.10f,0.55f,0.30f,0.05f,2,  .50f,0.80f,1.65f,1.12f,1.25f,1.10f),
            new GlobalBalancePreset(12,5,1.20f,0.60f,0.35f,0.06f,3,  .75f,0.65f,2.15f,1.22f,1.45f,1.00f)
        };
        public static GlobalBalancePreset Get(int difficulty)
        { return Presets[difficulty >= 0 && difficulty < 4 ? difficulty : 1]; }
        // Preserve relative danger but prevent arithmetic/rendering extremes;
        // tamed friendlies are intentionally outside this bound.
        public static int Limit(int nativeLevel, int difficulty, bool boss, bool exempt)
        {
            // Levels of zero or below pass through untouched, as do exempt characters.
            if (exempt || nativeLevel <= 0) return nativeLevel;
            GlobalBalancePreset preset = Get(difficulty);
            // The cap is the star count plus one because level 1 has no stars. For example, preset
            // 1 caps a normal creature at level 6 (5 stars) and a boss at level 4 (3 stars), so a
            // native level 9 becomes 6.
            return Math.Min(nativeLevel, (boss ? preset.BossStars : preset.Stars) + 1);
        }

        public static bool MayWriteExternal(bool networkExists, bool server)
        { return !networkExists || server; }

        public static int BossStarsForCap(int stars)
        {
            // Reverse lookup by star count, e.g. 8 gives 4. A count that matches no preset returns
            // itself, clamped at 0, so 6 gives 6 and -2 gives 0.
            foreach (GlobalBalancePreset preset in Presets)
                if (preset.Stars == stars) return preset.BossStars;
            return Math.Max(0, stars);
        }
    }

}

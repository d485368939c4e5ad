using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// Autonomous dependency-free +25% health balance optimized for high performance.
    /// - Caches scaling state during ZNet awake / world transitions (zero per-frame polling).
    /// - Excludes players, bosses, tamed and player-faction creatures, and remains inactive outside the Dificil preset.
    /// - Yields to external health-scaling framework markers when detected (prevents duplicate scaling).
    /// </summary>
    public static class AutonomousDifficultyBalance
    {
        private static bool s_isInstalled = false;
        private static BepInEx.Logging.ManualLogSource s_logger = null;
        private static HarmonyLib.Harmony s_harmonyInstance = null;

        /// <summary>
        /// Written on world events and read on every GetMaxHealth call; volatile so each read sees
        /// the latest write. A preset or plugin change mid-world takes effect only when
        /// InvalidateCache runs again.
        /// </summary>
        private static volatile bool s_isScalingActive = false;

        /// <summary>
        /// True while the game's SetMaxHealth runs: it compares the health (which defaults to the
        /// maximum) with the value it sets, so the maximum is not raised then and a new wild
        /// creature starts at its full, raised health.
        /// </summary>
        private static bool s_gameSetsMaxHealth = false;

        /// <summary>
        /// When true, qualifying creatures report 1.25 times their max health, e.g. 200 becomes
        /// 250. Only the value returned by GetMaxHealth changes.
        /// </summary>
        public static bool IsScalingActive
        {
            get { return s_isScalingActive; }
        }

        /// <summary>
        /// Installs the autonomous difficulty balance patches.
        /// Rolls back on failure to preserve host stability.
        /// </summary>
        public static void Install(HarmonyLib.Harmony harmony, BepInEx.Logging.ManualLogSource logger)
        {
            // A second call does nothing, even with a different Harmony instance or logger.
            if (s_isInstalled)
            {
                return;
            }

            s_logger = logger;
            s_harmonyInstance = harmony;

            try
            {
                // 1. Patch Character.GetMaxHealth (Postfix performs result multiplication when active)
                var charType = typeof(Character);
                // GetMaxHealth is required; if it is missing, this throws and everything rolls
                // back. The ZNet hooks below are optional, and without them the state is set only
                // at install.
                var getMaxHealthMethod = AccessTools.Method(charType, "GetMaxHealth");
                if (getMaxHealthMethod == null)
                {
                    throw new MissingMethodException("Character", "GetMaxHealth");
                }
                var getMaxHealthPostfix = AccessTools.Method(typeof(AutonomousDifficultyBalance), nameof(GetMaxHealthPostfix));
                harmony.Patch(getMaxHealthMethod, null, new HarmonyMethod(getMaxHealthPostfix));
                harmony.Patch(AccessTools.Method(charType, "SetMaxHealth"), new HarmonyMethod(typeof(AutonomousDifficultyBalance), nameof(SetMaxHealthPrefix)),
                    finalizer: new HarmonyMethod(typeof(AutonomousDifficultyBalance), nameof(SetMaxHealthFinalizer)));

                // 2. Pre-emptively cache scaling state on world enter
                var znetType = typeof(ZNet);
                var awakeMethod = AccessTools.Method(znetType, "Awake");
                if (awakeMethod != null)
                {
                    var awakePostfix = AccessTools.Method(typeof(AutonomousDifficultyBalance), nameof(OnWorldEnterPostfix));
                    harmony.Patch(awakeMethod, null, new HarmonyMethod(awakePostfix));
                }

                // 3. Clean state on world exit (e.g. OnDestroy)
                var destroyMethod = AccessTools.Method(znetType, "OnDestroy");
                if (destroyMethod != null)
                {
                    var destroyPrefix = AccessTools.Method(typeof(AutonomousDifficultyBalance), nameof(OnWorldExitPrefix));
                    harmony.Patch(destroyMethod, new HarmonyMethod(destroyPrefix));
                }

                s_isInstalled = true;

                // Initialize cache immediately
                InvalidateCache();

                if (s_logger != null)
                {
                    s_logger.LogInfo("[AutonomousDifficultyBalance] Autonomous +25% wild health balance installed with zero-overhead cached execution.");
                }
            }
            catch (Exception ex)
            {
                if (harmony != null)
                {
                    // UnpatchSelf removes every patch owned by this Harmony ID, not just the ones
                    // added above.
                    try { harmony.UnpatchSelf(); } catch { }
                }
                s_isInstalled = false;
                s_isScalingActive = false;
                if (s_logger != null)
                {
                    s_logger.LogError("[AutonomousDifficultyBalance] Installation failed (rolled back atomically): " + ex.Message);
                }
                // Rethrown so the caller still sees the failure after the rollback.
                throw;
            }
        }

        public static void Uninstall()
        {
            // Uses the instance from the last Install call, which is stored even when that install
            // failed.
            if (s_harmonyInstance != null)
            {
                try { s_harmonyInstance.UnpatchSelf(); } catch { }
            }
            s_isInstalled = false;
            s_isScalingActive = false;
        }

        public static void OnWorldEnterPostfix()
        {
            InvalidateCache();
        }

        public static void OnWorldExitPrefix()
        {
            ResetCache();
        }

        public static void InvalidateCache()
        {
            bool oldState = s_isScalingActive;
            s_isScalingActive = ComputeScalingActive();
            // Logs only on a change. The message re-reads the preset and plugin checks instead of
            // reusing the computed result.
            if (s_logger != null && oldState != s_isScalingActive)
            {
                s_logger.LogInfo(string.Format(
                    "[AutonomousDifficultyBalance] Cached scaling state updated: {0} (Preset: {1}, ExternalScaling: {2})",
                    s_isScalingActive,
                    DifficultyCoordinator.GetActivePreset(),
                    IsExternalHealthScalingActive()));
            }
        }

        /// <summary>
        /// Leaves scaling off between worlds until the next ZNet Awake recomputes it.
        /// </summary>
        public static void ResetCache()
        {
            s_isScalingActive = false;
            if (s_logger != null)
            {
                s_logger.LogInfo("[AutonomousDifficultyBalance] Cached scaling state reset (world exit / clean state).");
            }
        }

        /// <summary>
        /// Evaluates current state once (called on world events, not per frame).
        /// Gate: Dificil preset active, no external health scaling.
        /// </summary>
        private static bool ComputeScalingActive()
        {
            try
            {
                // Gate 1: Must be on Hard (Dificil) preset
                if (DifficultyCoordinator.GetActivePreset() != DifficultyPreset.Dificil)
                {
                    return false;
                }

                // Gate 2: Yield to external health-scaling frameworks (prevents duplicates)
                if (IsExternalHealthScalingActive())
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                if (s_logger != null)
                {
                    s_logger.LogWarning("[AutonomousDifficultyBalance] Error computing scaling state: " + ex.Message);
                }
                // Any error counts as inactive, so a failed check never adds health.
                return false;
            }
        }

        /// <summary>
        /// Determines whether an external health-scaling framework (StarLevelSystem or Creature Level and Loot Control)
        /// is installed or enabled in the game. Used to yield control to prevent duplicate scaling.
        /// </summary>
        public static bool IsExternalHealthScalingActive()
        {
            // Each check has its own try, so one throwing lookup does not skip the rest; a thrown
            // check counts as not found. A matching plugin GUID or type name alone is enough.
            try
            {
                // 1. Check for StarLevelSystem plugin
                if (BepInEx.Bootstrap.Chainloader.PluginInfos != null &&
                    BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("MidnightsFX.StarLevelSystem"))
                {
                    return true;
                }

                // Check runtime types for StarLevelSystem
                if (AccessTools.TypeByName("StarLevelSystem.LevelSystem") != null ||
                    AccessTools.TypeByName("StarLevelSystem.StarLevelSystem") != null)
                {
                    return true;
                }
            }
            catch { }

            // The adapter's config-file flag alone also counts as external scaling.
            try
            {
                // 2. Check internal StarLevelSystem adapter config
                if (StarLevelSystemAdapter.IsConfigFileAvailable)
                {
                    return true;
                }
            }
            catch { }

            try
            {
                // 3. Check for Creature Level and Loot Control plugin (by GUID and runtime type)
                if (BepInEx.Bootstrap.Chainloader.PluginInfos != null &&
                    BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("org.bepinex.plugins.creaturelevelcontrol"))
                {
                    return true;
                }
                if (AccessTools.TypeByName("CreatureLevelControl.CreatureLevelControl") != null)
                {
                    return true;
                }
            }
            catch { }

            return false;
        }

        public static void SetMaxHealthPrefix() { s_gameSetsMaxHealth = true; }

        public static void SetMaxHealthFinalizer() { s_gameSetsMaxHealth = false; }

        /// <summary>
        /// Harmony Postfix for Character.GetMaxHealth. Executes only when cached state is Active.
        /// Near-zero CPU overhead: checks a single cached bool and a few character flags.
        /// Excludes players, bosses, tamed creatures and the player faction.
        /// </summary>
        public static void GetMaxHealthPostfix(Character __instance, ref float __result)
        {
            // Guard 1: Cached state check (O(1), no scanning/polling)
            if (!s_isScalingActive)
            {
                // Checked first so an inactive state costs a single bool read per call.
                return;
            }

            // Guard 2: Null guard, and no raise while the game itself sets the maximum
            if (__instance == null || s_gameSetsMaxHealth)
            {
                return;
            }

            // Guard 3: Exclude players
            if (__instance.IsPlayer())
            {
                return;
            }

            // Guard 4: Exclude bosses to preserve their encounter difficulty
            if (__instance.IsBoss())
            {
                return;
            }

            // Guard 5: Exclude tamed/allied creatures (only apply to wild/hostile creatures)
            if (__instance.IsTamed() || __instance.m_faction == Character.Faction.Players)
            {
                // The faction test also skips untamed creatures that belong to the Players
                // faction.
                return;
            }

            // All guards passed: apply exactly +25% (1.25x) multiplier
            __result = __result * 1.25f;
        }
    }
}

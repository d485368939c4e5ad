/*
 * Reads and changes the game's world modifiers (resource, raid, combat and stamina rates, portal
 * rules, death penalties, free build and free craft) by writing global keys on ZoneSystem and
 * mirroring them into the static rate fields on Game. Each setter first checks that ZoneSystem and
 * Game exist and that this process is the server or has no ZNet, then clamps the request and
 * records a per-world baseline once. It then snapshots the current state, writes the keys,
 * refreshes the Game statics and reads the effective value back; a failed check, where a setter
 * makes one, or an exception restores the snapshot through Rollback. Key writes use the networked
 * ZoneSystem calls when ZRoutedRpc exists and otherwise reflect into ZoneSystem's private key
 * collections. The baseline and its world name are static state shared by all calls, and
 * RestoreToWorldBaseline returns the world to the state captured before the first change made
 * there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// Keeps all of its state in static fields without locking, so every caller in the process
    /// shares one baseline and one reflection cache.
    /// </summary>
    public static class VanillaWorldAdapter
    {
        /// <summary>
        /// One log source for every method: successful applies log at Info, rollbacks and a failed
        /// native rate update at Warning, and a failed rollback at Error.
        /// </summary>
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("TameMate.VanillaWorldAdapter");

        /// <summary>
        /// Snapshot of the world taken before this adapter's first write in the current world. It
        /// stays null until EnsureBaselineCaptured runs with both singletons present, and is
        /// replaced when the world name changes.
        /// </summary>
        private static VanillaWorldSnapshot s_worldBaseline = null;
        /// <summary>
        /// Name of the world that s_worldBaseline belongs to, compared with the current world name
        /// to decide whether the baseline is stale.
        /// </summary>
        private static string s_activeWorldName = string.Empty;

        // Plain reference check that bypasses UnityEngine.Object's overloaded null comparison
        private static bool HasRef(object obj)
        {
            // A destroyed Unity object whose C# reference still exists therefore counts as present
            // here, while the overloaded == would report it as null.
            return !ReferenceEquals(obj, null);
        }

        /// <summary>
        /// True only when both the ZoneSystem and Game singletons are set; every setter and
        /// Rollback refuse to act otherwise, while the readers fall back to defaults.
        /// </summary>
        public static bool IsAvailable => HasRef(ZoneSystem.instance) && HasRef(Game.instance);

        /// <summary>
        /// Ensures the caller is authorized to write world state (Singleplayer, Host Server, or Dedicated Server).
        /// </summary>
        public static bool HasAuthority()
        {
            if (!HasRef(ZNet.instance))
            {
                return true; // Fallback to single-player mode
            }
            // In a session only the server side may write; a connected client gets false and every
            // setter returns a Fail result before touching any key.
            return ZNet.instance.IsServer();
        }

        // ==========================================================
        // Native State Capture & Baseline Management
        // ==========================================================

        public static VanillaWorldSnapshot CaptureCurrentState()
        {
            // Copies every modifier this adapter writes. The copy serves both as the per-world
            // baseline and as the per-call backup for Rollback, and fields whose source singleton
            // is missing keep the snapshot's own defaults.
            var snapshot = new VanillaWorldSnapshot();
            // Timestamp shown in Rollback's log line so a restore can be matched to the capture it
            // came from.
            snapshot.CapturedAtUtc = DateTime.UtcNow;
            snapshot.WorldName = HasRef(ZNet.instance) ? ZNet.instance.GetWorldName() : "UnknownWorld";

            // The rate fields are static on Game, but they are read only once a Game instance
            // exists; before that they stay at the snapshot's defaults.
            if (HasRef(Game.instance))
            {
                snapshot.ResourceRate = Game.m_resourceRate;
                snapshot.EventRate = Game.m_eventRate;
                snapshot.PlayerDamageRate = Game.m_playerDamageRate;
                snapshot.EnemyDamageRate = Game.m_enemyDamageRate;
                snapshot.EnemySpeedSize = Game.m_enemySpeedSize;
                snapshot.EnemyLevelUpRate = Game.m_enemyLevelUpRate;
                snapshot.SkillReductionRate = Game.m_skillReductionRate;
                snapshot.StaminaRate = Game.m_staminaRate;
                snapshot.MoveStaminaRate = Game.m_moveStaminaRate;
                snapshot.StaminaRegenRate = Game.m_staminaRegenRate;
            }

            if (HasRef(ZoneSystem.instance))
            {
                // Each flag records only whether the key is set in the global key collection.
                snapshot.TeleportAll = ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll);
                snapshot.NoPortals = ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals);
                snapshot.NoBossPortals = ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBossPortals);
                snapshot.DeathKeepInventory = ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathKeepInventory);
                snapshot.DeathKeepEquip = ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathKeepEquip);
                snapshot.DeathDeleteItems = ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathDeleteItems);
                snapshot.DeathSkillsReset = ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathSkillsReset);
                snapshot.NoBuildCost = ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost);
                snapshot.NoCraftCost = ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
                snapshot.PassiveMobs = ZoneSystem.instance.GetGlobalKey(GlobalKeys.PassiveMobs);

                // Capture raw scalars
                float val;
                // RawScalarKeys holds the stored percentage as invariant text for each rate key
                // that is actually present, e.g. a resource key of 150 becomes "150". Absent keys
                // get no entry, which separates an unset key from one set to 100.
                if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.ResourceRate, out val))
                    snapshot.RawScalarKeys["resourcerate"] = val.ToString(CultureInfo.InvariantCulture);

                if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.EventRate, out val))
                    snapshot.RawScalarKeys["eventrate"] = val.ToString(CultureInfo.InvariantCulture);

                if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.PlayerDamage, out val))
                    snapshot.RawScalarKeys["playerdamage"] = val.ToString(CultureInfo.InvariantCulture);

                if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.EnemyDamage, out val))
                    snapshot.RawScalarKeys["enemydamage"] = val.ToString(CultureInfo.InvariantCulture);

                if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.SkillReductionRate, out val))
                    snapshot.RawScalarKeys["skillreductionrate"] = val.ToString(CultureInfo.InvariantCulture);

                if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.StaminaRate, out val))
                    snapshot.RawScalarKeys["staminarate"] = val.ToString(CultureInfo.InvariantCulture);

                if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.MoveStaminaRate, out val))
                    snapshot.RawScalarKeys["movestaminarate"] = val.ToString(CultureInfo.InvariantCulture);

                if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.StaminaRegenRate, out val))
                    snapshot.RawScalarKeys["staminaregenrate"] = val.ToString(CultureInfo.InvariantCulture);
            }

            return snapshot;
        }

        public static void EnsureBaselineCaptured()
        {
            // Does nothing until both singletons exist, so a call made before loading leaves the
            // baseline empty and the first call after loading captures it.
            if (!IsAvailable) return;

            // This fallback label differs from CaptureCurrentState's "UnknownWorld" and is used
            // only for the comparison below. Without ZNet every call compares against the same
            // label, so the baseline is captured once.
            string currentWorld = HasRef(ZNet.instance) ? ZNet.instance.GetWorldName() : "ActiveWorld";
            // Recaptures when no baseline exists or the world changed. Every setter calls this
            // before taking its backup, so the first change in a world is preceded by a capture of
            // the untouched state.
            if (s_worldBaseline == null || s_activeWorldName != currentWorld)
            {
                s_activeWorldName = currentWorld;
                s_worldBaseline = CaptureCurrentState();
                Log.LogInfo(string.Format(CultureInfo.InvariantCulture, 
                    "[VanillaWorldAdapter] Captured baseline for world '{0}': Resources x{1:0.##}, Raids x{2:0.##}, Combat Player x{3:0.##}, Enemy x{4:0.##}",
                        s_activeWorldName, s_worldBaseline.ResourceRate, s_worldBaseline.EventRate, 
                        s_worldBaseline.PlayerDamageRate, s_worldBaseline.EnemyDamageRate));
            }
        }

        public static VanillaWorldSnapshot GetBaseline()
        {
            // Returns a clone so callers cannot alter the stored baseline that
            // RestoreToWorldBaseline relies on, and null if nothing has been captured yet.
            return s_worldBaseline?.Clone();
        }

        // ==========================================================
        // 1. Resources & Economy (GlobalKeys.ResourceRate)
        // ==========================================================

        public static float ReadEffectiveResourceRate()
        {
            // Prefers the live Game static, which SyncGameRatesDirectly keeps equal to the key.
            // The key is read only when no Game exists and is converted from percent, e.g. 150
            // gives 1.5.
            if (HasRef(Game.instance))
                return Game.m_resourceRate;

            if (HasRef(ZoneSystem.instance) && ZoneSystem.instance.GetGlobalKey(GlobalKeys.ResourceRate, out float val))
                return val / 100.0f;

            // When neither source is available, or the key is absent, the result is 1.0, the same
            // neutral rate SyncGameRatesDirectly writes for an absent key.
            return 1.0f;
        }

        public static WorldAdapterResult SetResourceRate(float multiplier)
        {
            // The failure still reports the current effective rate so callers can show what
            // remained in force.
            if (!IsAvailable)
                return WorldAdapterResult.Fail("ResourceRate", multiplier, ReadEffectiveResourceRate(), "ZoneSystem or Game instance not ready.");

            // Checked after availability, so a client in a session reaches this branch only once
            // both singletons exist.
            if (!HasAuthority())
            {
                return WorldAdapterResult.Fail("ResourceRate", multiplier, ReadEffectiveResourceRate(),
                    "Unauthorized: World modifiers can only be altered by the server instance (Singleplayer, Host, or Dedicated Server). Remote clients cannot mutate server configuration.");
            }

            // Requests outside 0.25–5 are clamped rather than rejected, e.g. 10 becomes 5 and is
            // stored as 500; the result reports the clamped target, not the raw argument.
            float target = Mathf.Clamp(multiplier, 0.25f, 5.0f);
            // Must run before the backup so the baseline reflects the world before this adapter
            // changed anything.
            EnsureBaselineCaptured();

            // Per-call backup of all modifiers; Rollback restores every field from it, not only
            // the resource rate.
            var backup = CaptureCurrentState();
            try
            {
                float percent = target * 100.0f;
                // Keys store percentages, so a target of 1.25 is written as 125.
                SetNativeKey(GlobalKeys.ResourceRate, percent);
                
                // Force reload local game state (replicates vanilla console behavior)
                ForceLocalWorldRatesUpdate();

                // Read after the refresh, so this reflects what the Game static became from the
                // key.
                float final = ReadEffectiveResourceRate();
                // A 0.05 tolerance absorbs float rounding from the percent round trip. For
                // example, target 1.5 passes with 1.47 but fails with 1.4, which triggers the
                // rollback below.
                if (Mathf.Abs(final - target) > 0.05f)
                {
                    Rollback(backup);
                    return WorldAdapterResult.Fail("ResourceRate", target, final, 
                        string.Format(CultureInfo.InvariantCulture, "Verification failed: requested {0:0.##}x but effective was {1:0.##}x. Rolled back.", target, final));
                }

                Log.LogInfo(string.Format(CultureInfo.InvariantCulture, "[VanillaWorldAdapter] Resource multiplier set to {0:0.##}x (Effective: {1:0.##}x)", target, final));
                return WorldAdapterResult.Ok("ResourceRate", target, final);
            }
            catch (Exception ex)
            {
                // The exception may have come after the key write, so the backup is restored
                // before reporting, and the reported effective rate is read after that restore.
                Rollback(backup);
                return WorldAdapterResult.Fail("ResourceRate", target, ReadEffectiveResourceRate(), "Exception during apply: " + ex.Message);
            }
        }

        // ==========================================================
        // 2. Raids & Events (GlobalKeys.EventRate)
        // ==========================================================

        public static bool ReadAreRaidsEnabled()
        {
            // Raids count as enabled above 0.01, so any stored rate of 1 percent or less reads as
            // disabled.
            if (HasRef(Game.instance))
                return Game.m_eventRate > 0.01f;

            if (HasRef(ZoneSystem.instance) && ZoneSystem.instance.GetGlobalKey(GlobalKeys.EventRate, out float val))
                return val > 0.01f;

            return true; // defaults to enabled
        }

        public static float ReadEffectiveEventRate()
        {
            if (HasRef(Game.instance))
                return Game.m_eventRate;

            // Same fallback order as the resource reader: Game static first, then the key divided
            // by 100, then 1.0.
            if (HasRef(ZoneSystem.instance) && ZoneSystem.instance.GetGlobalKey(GlobalKeys.EventRate, out float val))
                return val / 100.0f;

            return 1.0f;
        }

        public static WorldAdapterResult SetRaidsEnabled(bool enabled, float activeRate = 1.0f)
        {
            if (!IsAvailable)
                return WorldAdapterResult.Fail("EventRate", enabled ? activeRate : 0f, ReadEffectiveEventRate(), "ZoneSystem or Game instance not ready.");

            if (!HasAuthority())
            {
                return WorldAdapterResult.Fail("EventRate", enabled ? activeRate : 0f, ReadEffectiveEventRate(),
                    "Unauthorized: World modifiers can only be altered by the server instance (Singleplayer, Host, or Dedicated Server). Remote clients cannot mutate server configuration.");
            }

            // Disabling writes 0 whatever activeRate is. Enabling clamps activeRate to 0.25–5, so
            // an enable never lands at or below the 0.01 threshold.
            float target = enabled ? Mathf.Clamp(activeRate, 0.25f, 5.0f) : 0f;
            EnsureBaselineCaptured();

            var backup = CaptureCurrentState();
            try
            {
                float percent = target * 100.0f;
                SetNativeKey(GlobalKeys.EventRate, percent);
                ForceLocalWorldRatesUpdate();

                float final = ReadEffectiveEventRate();
                // Only the on/off state is verified, not the exact rate, so asking for 2.0 and
                // reading back 1.8 still succeeds.
                bool finalEnabled = final > 0.01f;
                if (finalEnabled != enabled)
                {
                    Rollback(backup);
                    return WorldAdapterResult.Fail("EventRate", target, final, "Verification failed: raid state mismatch after apply. Rolled back.");
                }

                Log.LogInfo(string.Format(CultureInfo.InvariantCulture, "[VanillaWorldAdapter] Raids {0} (EventRate effective: {1:0.##}x)", enabled ? "ENABLED" : "DISABLED", final));
                return WorldAdapterResult.Ok("EventRate", target, final);
            }
            catch (Exception ex)
            {
                Rollback(backup);
                return WorldAdapterResult.Fail("EventRate", target, ReadEffectiveEventRate(), "Exception during apply: " + ex.Message);
            }
        }

        // ==========================================================
        // 3. Combat & Difficulty (PlayerDamage, EnemyDamage, SpeedSize)
        // ==========================================================

        public static float ReadEffectivePlayerDamage()
        {
            // Combat and stamina readers consult only the Game static and fall back to 1.0; unlike
            // the resource and event readers they never read the key directly.
            if (!HasRef(Game.instance)) return 1.0f;
            return Game.m_playerDamageRate;
        }

        public static float ReadEffectiveEnemyDamage()
        {
            if (!HasRef(Game.instance)) return 1.0f;
            return Game.m_enemyDamageRate;
        }

        public static float ReadEffectiveEnemySpeedSize()
        {
            if (!HasRef(Game.instance)) return 1.0f;
            return Game.m_enemySpeedSize;
        }

        public static WorldAdapterResult SetEnemySpeedSize(float speedSize)
        {
            if (!IsAvailable) return WorldAdapterResult.Fail("EnemySpeedSize", speedSize, ReadEffectiveEnemySpeedSize(), "Instances not ready.");
            if (!HasAuthority())
            {
                return WorldAdapterResult.Fail("EnemySpeedSize", speedSize, ReadEffectiveEnemySpeedSize(),
                    "Unauthorized: World modifiers can only be altered by server.");
            }

            // Speed/size uses the narrower 0.5–2 range, the same one SetCombatRates applies.
            float target = Mathf.Clamp(speedSize, 0.5f, 2.0f);
            EnsureBaselineCaptured();

            var backup = CaptureCurrentState();
            try
            {
                // Unlike the resource and raid setters this has no verification against the
                // target, so only an exception triggers a rollback.
                SetNativeKey(GlobalKeys.EnemySpeedSize, target * 100.0f);
                ForceLocalWorldRatesUpdate();

                float final = ReadEffectiveEnemySpeedSize();
                Log.LogInfo(string.Format(CultureInfo.InvariantCulture, "[VanillaWorldAdapter] EnemySpeedSize set to {0:0.##} (eff: {1:0.##})", target, final));
                return WorldAdapterResult.Ok("EnemySpeedSize", target, final);
            }
            catch (Exception ex)
            {
                Rollback(backup);
                return WorldAdapterResult.Fail("EnemySpeedSize", target, ReadEffectiveEnemySpeedSize(), "Exception: " + ex.Message);
            }
        }

        public static WorldAdapterResult SetCombatRates(float playerDamageRate, float enemyDamageRate, float speedSize = 1.0f, float levelUpRate = 1.0f)
        {
            // Failure paths report the player damage rate as the representative value for the
            // whole group.
            if (!IsAvailable) return WorldAdapterResult.Fail("CombatRates", playerDamageRate, ReadEffectivePlayerDamage(), "Instances not ready.");
            if (!HasAuthority())
            {
                return WorldAdapterResult.Fail("CombatRates", playerDamageRate, ReadEffectivePlayerDamage(),
                    "Unauthorized: World modifiers can only be altered by the server instance (Singleplayer, Host, or Dedicated Server). Remote clients cannot mutate server configuration.");
            }

            // Damage and level-up rates clamp to 0.1–5 and speed/size to 0.5–2. Callers that omit
            // speedSize or levelUpRate reset those two to 1.0 rather than leaving them unchanged.
            float targetP = Mathf.Clamp(playerDamageRate, 0.1f, 5.0f);
            float targetE = Mathf.Clamp(enemyDamageRate, 0.1f, 5.0f);
            float targetS = Mathf.Clamp(speedSize, 0.5f, 2.0f);
            float targetL = Mathf.Clamp(levelUpRate, 0.1f, 5.0f);

            EnsureBaselineCaptured();
            var backup = CaptureCurrentState();

            try
            {
                // All four keys are written before a single refresh. An exception partway through
                // leaves the earlier keys written until the catch restores the backup.
                SetNativeKey(GlobalKeys.PlayerDamage, targetP * 100.0f);
                SetNativeKey(GlobalKeys.EnemyDamage, targetE * 100.0f);
                SetNativeKey(GlobalKeys.EnemySpeedSize, targetS * 100.0f);
                SetNativeKey(GlobalKeys.EnemyLevelUpRate, targetL * 100.0f);

                ForceLocalWorldRatesUpdate();

                float finP = ReadEffectivePlayerDamage();
                float finE = ReadEffectiveEnemyDamage();

                Log.LogInfo(string.Format(CultureInfo.InvariantCulture, "[VanillaWorldAdapter] Combat rates applied: Player x{0:0.##} (eff: {1:0.##}), Enemy x{2:0.##} (eff: {3:0.##})", 
                    targetP, finP, targetE, finE));
                // Only the player damage target and its effective value go into the result; the
                // enemy rate appears only in the log.
                return WorldAdapterResult.Ok("CombatRates", targetP, finP);
            }
            catch (Exception ex)
            {
                Rollback(backup);
                return WorldAdapterResult.Fail("CombatRates", targetP, ReadEffectivePlayerDamage(), "Exception: " + ex.Message);
            }
        }

        // ==========================================================
        // 4. Stamina (StaminaRate, MoveStaminaRate, StaminaRegenRate)
        // ==========================================================

        public static float ReadEffectiveStaminaRate()
        {
            if (!HasRef(Game.instance)) return 1.0f;
            return Game.m_staminaRate;
        }

        public static float ReadEffectiveMoveStaminaRate()
        {
            if (!HasRef(Game.instance)) return 1.0f;
            return Game.m_moveStaminaRate;
        }

        public static float ReadEffectiveStaminaRegenRate()
        {
            if (!HasRef(Game.instance)) return 1.0f;
            return Game.m_staminaRegenRate;
        }

        public static WorldAdapterResult SetStaminaRates(float staminaRate, float moveStaminaRate, float staminaRegenRate)
        {
            if (!IsAvailable) return WorldAdapterResult.Fail("StaminaRates", staminaRate, ReadEffectiveStaminaRate(), "Instances not ready.");
            if (!HasAuthority())
            {
                return WorldAdapterResult.Fail("StaminaRates", staminaRate, ReadEffectiveStaminaRate(),
                    "Unauthorized: World modifiers can only be altered by the server instance.");
            }

            // All three stamina rates share the 0.25–2 range.
            float ts = Mathf.Clamp(staminaRate, 0.25f, 2.0f);
            float tm = Mathf.Clamp(moveStaminaRate, 0.25f, 2.0f);
            float tr = Mathf.Clamp(staminaRegenRate, 0.25f, 2.0f);

            EnsureBaselineCaptured();
            var backup = CaptureCurrentState();

            try
            {
                // The three writes are followed by one refresh; an exception on any of them
                // restores the whole backup.
                SetNativeKey(GlobalKeys.StaminaRate, ts * 100.0f);
                SetNativeKey(GlobalKeys.MoveStaminaRate, tm * 100.0f);
                SetNativeKey(GlobalKeys.StaminaRegenRate, tr * 100.0f);

                ForceLocalWorldRatesUpdate();

                float finS = ReadEffectiveStaminaRate();
                float finM = ReadEffectiveMoveStaminaRate();
                float finR = ReadEffectiveStaminaRegenRate();

                Log.LogInfo(string.Format(CultureInfo.InvariantCulture, "[VanillaWorldAdapter] Stamina rates applied: Attack x{0:0.##} (eff: {1:0.##}), Move x{2:0.##} (eff: {3:0.##}), Regen x{4:0.##} (eff: {5:0.##})", 
                    ts, finS, tm, finM, tr, finR));
                // The result carries only the attack stamina rate; the move and regen rates appear
                // only in the log.
                return WorldAdapterResult.Ok("StaminaRates", ts, finS);
            }
            catch (Exception ex)
            {
                Rollback(backup);
                return WorldAdapterResult.Fail("StaminaRates", ts, ReadEffectiveStaminaRate(), "Exception: " + ex.Message);
            }
        }

        // Shorthand setters that change a single stamina rate
        public static WorldAdapterResult SetStaminaRate(float staminaRate) => SetStaminaRates(staminaRate, ReadEffectiveMoveStaminaRate(), ReadEffectiveStaminaRegenRate());
        /// <summary>
        /// The untouched rates are passed back in from their current values and go through the same
        /// clamp, so a current value outside 0.25–2, e.g. 3.0, is written back as 2.0.
        /// </summary>
        public static WorldAdapterResult SetMoveStaminaRate(float moveStaminaRate) => SetStaminaRates(ReadEffectiveStaminaRate(), moveStaminaRate, ReadEffectiveStaminaRegenRate());
        public static WorldAdapterResult SetStaminaRegenRate(float staminaRegenRate) => SetStaminaRates(ReadEffectiveStaminaRate(), ReadEffectiveMoveStaminaRate(), staminaRegenRate);

        // ==========================================================
        // 5. Portals & Logistics (TeleportAll, NoPortals, NoBossPortals)
        // ==========================================================

        public static PortalMode ReadEffectivePortalMode()
        {
            // Keys are checked in a fixed order (NoPortals, then TeleportAll, then NoBossPortals),
            // so a world with several set reports only the first.
            if (HasRef(ZoneSystem.instance))
            {
                if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals)) return PortalMode.NoPortals;
                if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll)) return PortalMode.TeleportAll;
                if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBossPortals)) return PortalMode.NoBossPortals;
            }
            // Also returned when ZoneSystem is missing.
            return PortalMode.Normal;
        }

        public static WorldAdapterResult SetPortalMode(PortalMode mode)
        {
            // PortalMode is cast to float so the enum fits WorldAdapterResult's numeric requested
            // and effective fields.
            if (!IsAvailable)
                return WorldAdapterResult.Fail("PortalMode", (float)mode, (float)ReadEffectivePortalMode(), "ZoneSystem or Game instance not ready.");

            if (!HasAuthority())
            {
                return WorldAdapterResult.Fail("PortalMode", (float)mode, (float)ReadEffectivePortalMode(),
                    "Unauthorized: World modifiers can only be altered by the server instance.");
            }

            EnsureBaselineCaptured();
            var backup = CaptureCurrentState();

            try
            {
                // Set the requested portal restriction and clear the conflicting ones
                SetNativeFlag(GlobalKeys.TeleportAll, mode == PortalMode.TeleportAll);
                // For PortalMode.Normal every comparison is false, so all three keys are removed.
                SetNativeFlag(GlobalKeys.NoPortals, mode == PortalMode.NoPortals);
                SetNativeFlag(GlobalKeys.NoBossPortals, mode == PortalMode.NoBossPortals);

                ForceLocalWorldRatesUpdate();

                PortalMode final = ReadEffectivePortalMode();
                // A mode whose key did not take, or that is outranked in the read order, reads
                // back differently and is rolled back.
                if (final != mode)
                {
                    Rollback(backup);
                    return WorldAdapterResult.Fail("PortalMode", (float)mode, (float)final, "Verification failed: portal mode mismatch after apply.");
                }

                Log.LogInfo(string.Format(CultureInfo.InvariantCulture, "[VanillaWorldAdapter] Portal mode set to {0}", mode));
                return WorldAdapterResult.Ok("PortalMode", (float)mode, (float)final);
            }
            catch (Exception ex)
            {
                Rollback(backup);
                return WorldAdapterResult.Fail("PortalMode", (float)mode, (float)ReadEffectivePortalMode(), "Exception: " + ex.Message);
            }
        }

        // ==========================================================
        // 6. Death Penalty (DeathKeepInventory, DeathKeepEquip, DeathDeleteItems, DeathSkillsReset, SkillReductionRate)
        // ==========================================================

        public static DeathPenaltyMode ReadEffectiveDeathPenalty()
        {
            // Classifies the key combination into one mode by precedence. Item deletion or skill
            // reset means Hardcore, then kept inventory means Casual, then kept equipment means
            // VeryEasy, and otherwise the skill reduction rate decides between Hard and Normal.
            if (HasRef(ZoneSystem.instance))
            {
                bool deleteItems = ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathDeleteItems);
                bool resetSkills = ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathSkillsReset);
                bool keepInv = ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathKeepInventory);
                bool keepEq = ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathKeepEquip);

                if (deleteItems || resetSkills) return DeathPenaltyMode.Hardcore;
                if (keepInv) return DeathPenaltyMode.Casual;
                if (keepEq) return DeathPenaltyMode.VeryEasy;

                // Starts at 1.0 and prefers the stored key over the Game static, the reverse of
                // the order the rate readers use.
                float rate = 1.0f;
                if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.SkillReductionRate, out float val))
                    rate = val / 100.0f;
                else if (HasRef(Game.instance)) rate = Game.m_skillReductionRate;

                // Hard writes 200 (2.0) and Normal writes 100 (1.0), so each reads back as itself.
                // Rates of 25 or 0 would also read as Normal here, which is why Casual and
                // VeryEasy are told apart by their flags.
                if (rate >= 1.5f) return DeathPenaltyMode.Hard;
                return DeathPenaltyMode.Normal;
            }
            // Without ZoneSystem the penalty is reported as Normal.
            return DeathPenaltyMode.Normal;
        }

        public static WorldAdapterResult SetDeathPenaltyMode(DeathPenaltyMode mode)
        {
            if (!IsAvailable)
                return WorldAdapterResult.Fail("DeathPenalty", (float)mode, (float)ReadEffectiveDeathPenalty(), "ZoneSystem or Game instance not ready.");

            if (!HasAuthority())
            {
                return WorldAdapterResult.Fail("DeathPenalty", (float)mode, (float)ReadEffectiveDeathPenalty(),
                    "Unauthorized: World modifiers can only be altered by the server instance.");
            }

            EnsureBaselineCaptured();
            var backup = CaptureCurrentState();

            try
            {
                // Each case writes all four flags and the skill rate, so flags left from a
                // previous mode cannot change the classification. A value with no case writes
                // nothing, and since the reader only returns the five listed modes, verification
                // then fails and rolls back.
                switch (mode)
                {
                    case DeathPenaltyMode.Casual:
                        SetNativeFlag(GlobalKeys.DeathKeepInventory, true);
                        SetNativeFlag(GlobalKeys.DeathKeepEquip, false);
                        SetNativeFlag(GlobalKeys.DeathDeleteItems, false);
                        SetNativeFlag(GlobalKeys.DeathSkillsReset, false);
                        // Casual stores a skill reduction of 0, which becomes 0.0 in the Game
                        // static after the refresh.
                        SetNativeKey(GlobalKeys.SkillReductionRate, 0.0f);
                        break;
                    case DeathPenaltyMode.VeryEasy:
                        SetNativeFlag(GlobalKeys.DeathKeepInventory, false);
                        SetNativeFlag(GlobalKeys.DeathKeepEquip, true);
                        SetNativeFlag(GlobalKeys.DeathDeleteItems, false);
                        SetNativeFlag(GlobalKeys.DeathSkillsReset, false);
                        SetNativeKey(GlobalKeys.SkillReductionRate, 25.0f);
                        break;
                    case DeathPenaltyMode.Normal:
                        SetNativeFlag(GlobalKeys.DeathKeepInventory, false);
                        SetNativeFlag(GlobalKeys.DeathKeepEquip, false);
                        SetNativeFlag(GlobalKeys.DeathDeleteItems, false);
                        SetNativeFlag(GlobalKeys.DeathSkillsReset, false);
                        SetNativeKey(GlobalKeys.SkillReductionRate, 100.0f);
                        break;
                    case DeathPenaltyMode.Hard:
                        SetNativeFlag(GlobalKeys.DeathKeepInventory, false);
                        SetNativeFlag(GlobalKeys.DeathKeepEquip, false);
                        SetNativeFlag(GlobalKeys.DeathDeleteItems, false);
                        SetNativeFlag(GlobalKeys.DeathSkillsReset, false);
                        SetNativeKey(GlobalKeys.SkillReductionRate, 200.0f);
                        break;
                    case DeathPenaltyMode.Hardcore:
                        SetNativeFlag(GlobalKeys.DeathKeepInventory, false);
                        SetNativeFlag(GlobalKeys.DeathKeepEquip, false);
                        SetNativeFlag(GlobalKeys.DeathDeleteItems, true);
                        SetNativeFlag(GlobalKeys.DeathSkillsReset, true);
                        // Hardcore keeps the normal 100 rate because its classification comes from
                        // the two flags, which outrank the rate in the reader.
                        SetNativeKey(GlobalKeys.SkillReductionRate, 100.0f);
                        break;
                }

                ForceLocalWorldRatesUpdate();

                // Read through the same classifier used for reporting, so success means the reader
                // now returns exactly the requested mode.
                DeathPenaltyMode final = ReadEffectiveDeathPenalty();
                if (final != mode)
                {
                    Rollback(backup);
                    return WorldAdapterResult.Fail("DeathPenalty", (float)mode, (float)final, "Verification failed: death penalty mode mismatch after apply.");
                }

                Log.LogInfo(string.Format(CultureInfo.InvariantCulture, "[VanillaWorldAdapter] Death penalty set to {0}", mode));
                return WorldAdapterResult.Ok("DeathPenalty", (float)mode, (float)final);
            }
            catch (Exception ex)
            {
                Rollback(backup);
                return WorldAdapterResult.Fail("DeathPenalty", (float)mode, (float)ReadEffectiveDeathPenalty(), "Exception: " + ex.Message);
            }
        }

        // ==========================================================
        // 7. Free Build (NoBuildCost)
        // ==========================================================

        public static bool ReadEffectiveFreeBuild()
        {
            // The presence of the key alone means free build; with no ZoneSystem it reads as
            // false.
            return HasRef(ZoneSystem.instance) && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost);
        }

        public static WorldAdapterResult SetFreeBuild(bool free)
        {
            // Booleans are encoded as 1 or 0 in the result's numeric fields.
            if (!IsAvailable) return WorldAdapterResult.Fail("FreeBuild", free ? 1f : 0f, ReadEffectiveFreeBuild() ? 1f : 0f, "ZoneSystem or Game instance not ready.");
            if (!HasAuthority()) return WorldAdapterResult.Fail("FreeBuild", free ? 1f : 0f, ReadEffectiveFreeBuild() ? 1f : 0f, "Unauthorized.");

            EnsureBaselineCaptured();
            var backup = CaptureCurrentState();

            try
            {
                SetNativeFlag(GlobalKeys.NoBuildCost, free);
                ForceLocalWorldRatesUpdate();
                bool final = ReadEffectiveFreeBuild();
                // Verified by key presence after the refresh; a mismatch restores the whole
                // backup, not only this flag.
                if (final != free)
                {
                    Rollback(backup);
                    return WorldAdapterResult.Fail("FreeBuild", free ? 1f : 0f, final ? 1f : 0f, "Verification failed.");
                }
                Log.LogInfo(string.Format("[VanillaWorldAdapter] FreeBuild set to {0}", free));
                return WorldAdapterResult.Ok("FreeBuild", free ? 1f : 0f, final ? 1f : 0f);
            }
            catch (Exception ex)
            {
                Rollback(backup);
                return WorldAdapterResult.Fail("FreeBuild", free ? 1f : 0f, ReadEffectiveFreeBuild() ? 1f : 0f, "Exception: " + ex.Message);
            }
        }

        // ==========================================================
        // 8. Free Craft (NoCraftCost)
        // ==========================================================

        public static bool ReadEffectiveFreeCraft()
        {
            // Same presence rule as free build, applied to NoCraftCost.
            return HasRef(ZoneSystem.instance) && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
        }

        public static WorldAdapterResult SetFreeCraft(bool free)
        {
            // Follows the same guard, backup, write, verify and rollback flow as SetFreeBuild.
            if (!IsAvailable) return WorldAdapterResult.Fail("FreeCraft", free ? 1f : 0f, ReadEffectiveFreeCraft() ? 1f : 0f, "ZoneSystem or Game instance not ready.");
            if (!HasAuthority()) return WorldAdapterResult.Fail("FreeCraft", free ? 1f : 0f, ReadEffectiveFreeCraft() ? 1f : 0f, "Unauthorized.");

            EnsureBaselineCaptured();
            var backup = CaptureCurrentState();

            try
            {
                SetNativeFlag(GlobalKeys.NoCraftCost, free);
                ForceLocalWorldRatesUpdate();
                bool final = ReadEffectiveFreeCraft();
                if (final != free)
                {
                    Rollback(backup);
                    return WorldAdapterResult.Fail("FreeCraft", free ? 1f : 0f, final ? 1f : 0f, "Verification failed.");
                }
                Log.LogInfo(string.Format("[VanillaWorldAdapter] FreeCraft set to {0}", free));
                return WorldAdapterResult.Ok("FreeCraft", free ? 1f : 0f, final ? 1f : 0f);
            }
            catch (Exception ex)
            {
                Rollback(backup);
                return WorldAdapterResult.Fail("FreeCraft", free ? 1f : 0f, ReadEffectiveFreeCraft() ? 1f : 0f, "Exception: " + ex.Message);
            }
        }

        // ==========================================================
        // Combined Transactional Apply & Rollback
        // ==========================================================

        public static WorldAdapterResult CombinePresetWithOverrides(float playerDamage, float enemyDamage, float? customResources, bool? raidsEnabled)
        {
            // Availability and authority are checked together, so the failure reports 0 for both
            // values and does not say which check failed.
            if (!IsAvailable || !HasAuthority()) return WorldAdapterResult.Fail("CombinePreset", 0f, 0f, "Unavailable or unauthorized.");

            // The outer backup is taken before any step, so a failure in a later step also undoes
            // earlier steps that had already succeeded.
            EnsureBaselineCaptured();
            var backup = CaptureCurrentState();

            try
            {
                // 1. Combat
                var cres = SetCombatRates(playerDamage, enemyDamage);
                // Each nested setter takes its own backup and catches its own exceptions,
                // returning a Fail. Turning that Fail into an exception here sends every step
                // failure to the single outer rollback.
                if (!cres.Success) throw new InvalidOperationException("Combat apply failed: " + cres.ErrorMessage);

                // 2. Resources
                if (customResources.HasValue)
                {
                    // Skipped when customResources is null, which leaves the resource rate as it
                    // was.
                    var rres = SetResourceRate(customResources.Value);
                    if (!rres.Success) throw new InvalidOperationException("Resource apply failed: " + rres.ErrorMessage);
                }

                // 3. Raids
                if (raidsEnabled.HasValue)
                {
                    // Calls SetRaidsEnabled with its default activeRate of 1.0, so enabling raids
                    // here also sets the event rate to 1.0.
                    var raidres = SetRaidsEnabled(raidsEnabled.Value);
                    if (!raidres.Success) throw new InvalidOperationException("Raids apply failed: " + raidres.ErrorMessage);
                }

                // The requested value is customResources, or 1.0 when none was given; the
                // effective value is the resource rate after all steps.
                return WorldAdapterResult.Ok("CombinePreset", customResources ?? 1.0f, ReadEffectiveResourceRate());
            }
            catch (Exception ex)
            {
                // A nested setter may already have restored its own backup; this restores the
                // state from before the first step.
                Rollback(backup);
                return WorldAdapterResult.Fail("CombinePreset", 0f, 0f, "Transaction aborted, rolled back: " + ex.Message);
            }
        }

        public static bool Rollback(VanillaWorldSnapshot snapshot)
        {
            // Refuses a null snapshot, or a process lacking either singleton or authority, and
            // returns false without writing.
            if (snapshot == null || !IsAvailable || !HasAuthority()) return false;

            try
            {
                // Restore raw floats & scalars
                SetNativeKey(GlobalKeys.ResourceRate, snapshot.ResourceRate * 100.0f);
                // Rates are written back as percentages without checking whether the key was set
                // at capture. An unset resource rate recorded as 1.0 therefore comes back as a
                // stored 100.
                SetNativeKey(GlobalKeys.EventRate, snapshot.EventRate * 100.0f);
                SetNativeKey(GlobalKeys.PlayerDamage, snapshot.PlayerDamageRate * 100.0f);
                SetNativeKey(GlobalKeys.EnemyDamage, snapshot.EnemyDamageRate * 100.0f);
                SetNativeKey(GlobalKeys.EnemySpeedSize, snapshot.EnemySpeedSize * 100.0f);
                SetNativeKey(GlobalKeys.EnemyLevelUpRate, snapshot.EnemyLevelUpRate * 100.0f);
                SetNativeKey(GlobalKeys.SkillReductionRate, snapshot.SkillReductionRate * 100.0f);
                SetNativeKey(GlobalKeys.StaminaRate, snapshot.StaminaRate * 100.0f);
                SetNativeKey(GlobalKeys.MoveStaminaRate, snapshot.MoveStaminaRate * 100.0f);
                SetNativeKey(GlobalKeys.StaminaRegenRate, snapshot.StaminaRegenRate * 100.0f);

                // Restore boolean flags
                SetNativeFlag(GlobalKeys.TeleportAll, snapshot.TeleportAll);
                // Flags are set or removed to match the snapshot exactly, including ones the
                // failed operation never touched.
                SetNativeFlag(GlobalKeys.NoPortals, snapshot.NoPortals);
                SetNativeFlag(GlobalKeys.NoBossPortals, snapshot.NoBossPortals);
                SetNativeFlag(GlobalKeys.DeathKeepInventory, snapshot.DeathKeepInventory);
                SetNativeFlag(GlobalKeys.DeathKeepEquip, snapshot.DeathKeepEquip);
                SetNativeFlag(GlobalKeys.DeathDeleteItems, snapshot.DeathDeleteItems);
                SetNativeFlag(GlobalKeys.DeathSkillsReset, snapshot.DeathSkillsReset);
                SetNativeFlag(GlobalKeys.NoBuildCost, snapshot.NoBuildCost);
                SetNativeFlag(GlobalKeys.NoCraftCost, snapshot.NoCraftCost);

                // Refreshes after all writes so the Game statics match the restored keys before
                // callers read them back.
                ForceLocalWorldRatesUpdate();
                Log.LogWarning("[VanillaWorldAdapter] World modifiers rolled back to snapshot from " + snapshot.CapturedAtUtc.ToString("o"));
                return true;
            }
            catch (Exception ex)
            {
                // Writes made before the failing one stay in place, so the world can be left
                // partly restored while the caller only sees false.
                Log.LogError("[VanillaWorldAdapter] Catastrophic failure during rollback: " + ex.Message);
                return false;
            }
        }

        public static bool RestoreToWorldBaseline()
        {
            // Passes the stored baseline itself rather than a clone, since Rollback only reads it.
            // Returns false when no baseline exists or Rollback declines.
            if (s_worldBaseline == null) return false;
            return Rollback(s_worldBaseline);
        }

        // ==========================================================
        // Native Router & Update Helpers
        // ==========================================================

        private static void ForceLocalWorldRatesUpdate()
        {
            // Runs only when both singletons exist; otherwise neither the native update nor the
            // sync runs and the Game statics keep their previous values.
            if (HasRef(ZoneSystem.instance) && HasRef(Game.instance))
            {
                try
                {
                    // 1. Try vanilla path (replicates console behavior)
                    ZoneSystem.instance.UpdateWorldRates();
                }
                catch (Exception ex)
                {
                    // The exception is logged and swallowed so the direct sync below still runs.
                    Log.LogWarning("[VanillaWorldAdapter] Native UpdateWorldRates GUI/achievement reflection deferred: " + ex.Message);
                }

                // 2. ALWAYS force-sync back to Game statics directly from GlobalKeys
                // to guarantee absolute, fail-safe bridging in both Online and Offline contexts.
                SyncGameRatesDirectly();
            }
        }

        private static void SyncGameRatesDirectly()
        {
            // Copies each rate key into its Game static, dividing the stored percent by 100, e.g.
            // 150 becomes 1.5. A missing key resets the static to 1.0, so removing a key amounts
            // to a neutral rate.
            if (!HasRef(ZoneSystem.instance) || !HasRef(Game.instance)) return;

            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.ResourceRate, out float val))
                Game.m_resourceRate = val / 100.0f;
            else
                Game.m_resourceRate = 1.0f;

            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.EventRate, out val))
                Game.m_eventRate = val / 100.0f;
            else
                Game.m_eventRate = 1.0f;

            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.PlayerDamage, out val))
                Game.m_playerDamageRate = val / 100.0f;
            else
                Game.m_playerDamageRate = 1.0f;

            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.EnemyDamage, out val))
                Game.m_enemyDamageRate = val / 100.0f;
            else
                Game.m_enemyDamageRate = 1.0f;

            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.EnemySpeedSize, out val))
                Game.m_enemySpeedSize = val / 100.0f;
            else
                Game.m_enemySpeedSize = 1.0f;

            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.EnemyLevelUpRate, out val))
                Game.m_enemyLevelUpRate = val / 100.0f;
            else
                Game.m_enemyLevelUpRate = 1.0f;

            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.SkillReductionRate, out val))
                Game.m_skillReductionRate = val / 100.0f;
            else
                Game.m_skillReductionRate = 1.0f;

            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.StaminaRate, out val))
                Game.m_staminaRate = val / 100.0f;
            else
                Game.m_staminaRate = 1.0f;

            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.MoveStaminaRate, out val))
                Game.m_moveStaminaRate = val / 100.0f;
            else
                Game.m_moveStaminaRate = 1.0f;

            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.StaminaRegenRate, out val))
                Game.m_staminaRegenRate = val / 100.0f;
            else
                Game.m_staminaRegenRate = 1.0f;
        }

        /// <summary>
        /// Routes a numeric key write: with ZRoutedRpc present it calls ZoneSystem.SetGlobalKey,
        /// otherwise it writes ZoneSystem's collections through reflection. ZoneSystem.instance is
        /// dereferenced without a check, so callers must already have passed IsAvailable.
        /// </summary>
        private static void SetNativeKey(GlobalKeys key, float value)
        {
            if (HasRef(ZRoutedRpc.instance))
                ZoneSystem.instance.SetGlobalKey(key, value);
            else
                DirectSetKeyOffline(key, value);
        }

        /// <summary>
        /// Flag counterpart of SetNativeKey: true adds the key and false removes it, choosing the
        /// path on ZRoutedRpc the same way.
        /// </summary>
        private static void SetNativeFlag(GlobalKeys key, bool enabled)
        {
            if (HasRef(ZRoutedRpc.instance))
            {
                if (enabled) ZoneSystem.instance.SetGlobalKey(key);
                else ZoneSystem.instance.RemoveGlobalKey(key);
            }
            else
                DirectSetFlagOffline(key, enabled);
        }

        // Reflection-based direct map access for fail-safe bridging
        private static FieldInfo s_fGlobalKeysValues;
        /// <summary>
        /// These and the field above hold cached lookups of ZoneSystem's private key collections,
        /// filled by EnsureReflectionFields. If any stays null, the offline writers skip that
        /// collection.
        /// </summary>
        private static FieldInfo s_fGlobalKeys;
        private static FieldInfo s_fGlobalKeysEnums;

        /// <summary>
        /// Offline numeric write into all three collections. It stores the value in the map under
        /// the lower-cased enum name as invariant-culture text, adds the enum to the enum set, and
        /// adds the enum name and value joined by a space to the legacy set, e.g. "ResourceRate
        /// 150".
        /// </summary>
        private static void DirectSetKeyOffline(GlobalKeys key, float value)
        {
            if (!HasRef(ZoneSystem.instance)) return;
            EnsureReflectionFields();

            string keyStr = key.ToString().ToLowerInvariant();
            string valStr = value.ToString(CultureInfo.InvariantCulture);

            // The as casts yield null if a field holds a different type, and that collection is
            // then skipped without error.
            var values = s_fGlobalKeysValues?.GetValue(ZoneSystem.instance) as Dictionary<string, string>;
            if (values != null) values[keyStr] = valStr;

            var enums = s_fGlobalKeysEnums?.GetValue(ZoneSystem.instance) as HashSet<GlobalKeys>;
            if (enums != null) enums.Add(key);

            var legacy = s_fGlobalKeys?.GetValue(ZoneSystem.instance) as HashSet<string>;
            if (legacy != null) legacy.Add($"{key} {valStr}");
        }

        /// <summary>
        /// Offline flag write: adds or removes the key in the enum set and its bare enum name in
        /// the legacy string set, leaving the value map untouched.
        /// </summary>
        private static void DirectSetFlagOffline(GlobalKeys key, bool enabled)
        {
            if (!HasRef(ZoneSystem.instance)) return;
            EnsureReflectionFields();

            var enums = s_fGlobalKeysEnums?.GetValue(ZoneSystem.instance) as HashSet<GlobalKeys>;
            if (enums != null)
            {
                if (enabled) enums.Add(key);
                else enums.Remove(key);
            }

            var legacy = s_fGlobalKeys?.GetValue(ZoneSystem.instance) as HashSet<string>;
            if (legacy != null)
            {
                if (enabled) legacy.Add(key.ToString());
                else legacy.Remove(key.ToString());
            }
        }

        /// <summary>
        /// Looks up the three fields once per process. The guard tests only s_fGlobalKeysValues, so
        /// the lookups repeat on each call while that field stays unresolved.
        /// </summary>
        private static void EnsureReflectionFields()
        {
            if (s_fGlobalKeysValues == null && HasRef(ZoneSystem.instance))
            {
                Type type = typeof(ZoneSystem);
                // Public and non-public instance binding flags let the lookup succeed whether or
                // not the field is exposed.
                s_fGlobalKeysValues = type.GetField("m_globalKeysValues", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                s_fGlobalKeys = type.GetField("m_globalKeys", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                s_fGlobalKeysEnums = type.GetField("m_globalKeysEnums", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            }
        }
    }
}

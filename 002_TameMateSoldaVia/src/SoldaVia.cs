/*
 * Temporarily raises night-time spawn pressure during a blood moon, remembers and restores tamed
 * companions' standing orders around combat and defense sidetrips, and applies one of four global
 * difficulty presets to Valheim, to any loaded StarLevelSystem plugin and to creature level caps.
 * The spawn prefix boosts eligible spawners and hands snapshots through Harmony state to the
 * postfix and finalizer, which put the original values back. Companion memory lives in each
 * creature's ZDO and is written only by the network owner. Balance values all come from the preset
 * table, indexed by the host-selected difficulty.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TameMate.SoldaVia
{
    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
    internal static class BloodMoonSpawns
    {
        /// <summary>
        /// Copy of the four spawner fields the prefix changes, kept so they can be written back
        /// unchanged after the original method runs.
        /// </summary>
        internal struct Snapshot { public SpawnSystem.SpawnData Data; public float Chance, Interval; public int Maximum, GroupMaximum; }
        /// <summary>
        /// Bound by Configure to the core assembly's IsActive getter; while it is null, Active
        /// reports false and no boosting happens.
        /// </summary>
        private static Func<bool> active;
        private static ConfigEntry<float> multiplier;
        /// <summary>
        /// Spawns counted since the last on-screen report; reset whenever the blood moon is
        /// inactive and after each report.
        /// </summary>
        private static int spawned;
        /// <summary>
        /// Time.time before which no new report is shown; reset to 0 while inactive, so the first
        /// report of a new blood moon appears at once.
        /// </summary>
        private static float nextReport;
        /// <summary>
        /// Must run before spawning for boosts to apply; a missing type, getter or field makes it
        /// throw rather than fall back.
        /// </summary>
        public static void Configure(Assembly core)
        {
            var manager = core.GetType("TameMate.BloodMoonManager");
            active = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>),
                AccessTools.PropertyGetter(manager, "IsActive"));
            multiplier = (ConfigEntry<float>)AccessTools.Field(
                core.GetType("TameMate.TameMateConfig"), "BloodMoonSpawnMultiplier").GetValue(null);
        }
        internal static bool Active => active != null && active();
        [HarmonyPriority(Priority.Last)]
        [HarmonyPrefix]
        private static void Prefix(List<SpawnSystem.SpawnData> spawners, bool eventSpawners,
            out List<Snapshot> __state)
        {
            // Postfix and finalizer receive null unless at least one spawner was changed, so a
            // pass that boosts nothing also restores nothing.
            __state = null;
            if (!Active) { spawned = 0; nextReport = 0f; return; }
            if (eventSpawners || spawners == null) return;
            // A null config entry falls back to 2; any value is clamped to 1..3, so a setting of 5
            // acts as 3.
            float factor = Mathf.Clamp(multiplier == null ? 2f : multiplier.Value, 1f, 3f);
            // At factor 1 every boost below would leave the values unchanged, so the pass is
            // skipped and no report is shown.
            if (factor <= 1f) return;
            foreach (SpawnSystem.SpawnData item in spawners)
            {
                // Only enabled night spawners with a prefab are boosted; day spawners and empty
                // slots keep their values.
                if (item == null || !item.m_enabled || !item.m_spawnAtNight || item.m_prefab == null) continue;
                Character character = item.m_prefab.GetComponent<Character>();
                // Bosses and prefabs that are tamed never get boosted.
                if (character == null || character.IsBoss() || character.IsTamed()) continue;
                // The list is created lazily, so it stays null when nothing qualifies.
                if (__state == null) __state = new List<Snapshot>();
                // The snapshot is taken before any field changes, so Restore brings back the exact
                // prior values.
                __state.Add(new Snapshot { Data = item, Chance = item.m_spawnChance,
                    Interval = item.m_spawnInterval, Maximum = item.m_maxSpawned,
                    GroupMaximum = item.m_groupSizeMax });
                // Chance is scaled and capped at 100: with factor 2, a chance of 40 becomes 80 and
                // a chance of 60 becomes 100.
                item.m_spawnChance = Mathf.Min(100f, item.m_spawnChance * factor);
                item.m_spawnInterval = RevisionPolicy.SpawnInterval(item.m_spawnInterval, factor);
                item.m_maxSpawned = RevisionPolicy.SpawnCap(item.m_maxSpawned, factor);
                // Group size grows to at most 4 but never shrinks: 3 at factor 2 gives min(4, 6) =
                // 4, while 5 stays 5 because max(5, 4) = 5.
                item.m_groupSizeMax = Math.Max(item.m_groupSizeMax, Math.Min(4,
                    Mathf.CeilToInt(item.m_groupSizeMax * factor)));
            }
            // Reached on every boosting pass, even one that changed no spawner; Report throttles
            // itself.
            Report(factor);
        }
        /// <summary>
        /// Undoes the prefix from the snapshots, then clears the list, so a second call with the
        /// same list changes nothing.
        /// </summary>
        private static void Restore(List<Snapshot> snapshots)
        {
            if (snapshots == null) return;
            foreach (Snapshot item in snapshots)
            {
                item.Data.m_spawnChance = item.Chance; item.Data.m_spawnInterval = item.Interval;
                item.Data.m_maxSpawned = item.Maximum; item.Data.m_groupSizeMax = item.GroupMaximum;
            }
            snapshots.Clear();
        }
        [HarmonyPostfix]
        private static void Postfix(List<Snapshot> __state) { Restore(__state); }
        [HarmonyFinalizer]
        private static void Finalizer(List<Snapshot> __state) { Restore(__state); }
        internal static void RecordSpawn() { if (Active) spawned++; }
        private static void Report(float factor)
        {
            // Shows at most one message every 30 seconds of game time.
            if (Time.time < nextReport) return; nextReport = Time.time + 30f;
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "Luna de Sangre: intensidad x" + factor.ToString("0.##")
                    + " | criaturas aparecidas desde el aviso anterior: " + spawned
                    + ". Se respetan bioma y zonas protegidas.");
            // The counter resets even when no local player received the message, so counts are
            // lost on a dedicated server.
            spawned = 0;
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    internal static class BloodMoonSpawnCounter
    {
        [HarmonyPostfix]
        private static void Postfix(bool __runOriginal)
        {
            // Harmony sets __runOriginal to false when a prefix skipped Spawn; only calls that
            // really ran are counted, and only while the blood moon is active.
            if (__runOriginal) BloodMoonSpawns.RecordSpawn();
        }
    }

    public static class CompanionCombatMemory
    {
        /// <summary>
        /// Compiled once from an expression tree to read the non-public m_nview field, which avoids
        /// reflection on every call.
        /// </summary>
        private static readonly Func<Character, ZNetView> NetView = BuildNetViewGetter();

        private static Func<Character, ZNetView> BuildNetViewGetter()
        {
            var parameter = Expression.Parameter(typeof(Character));
            Expression body = Expression.Field(parameter, AccessTools.Field(typeof(Character), "m_nview"));
            return Expression.Lambda<Func<Character, ZNetView>>(body, parameter).Compile();
        }

        /// <summary>
        /// Order value that means attack. Orders 0..5 are the ones a sidetrip can return to; 6 is
        /// never stored as a return order.
        /// </summary>
        private const int Attack = 6;
        private static readonly int OwnerKey = "tm_owner".GetStableHashCode();
        private static readonly int OrderKey = "tm_order".GetStableHashCode();
        private static readonly int TargetKey = "tm_target".GetStableHashCode();
        private static readonly int PatrolLegKey = "tm_patrol_leg".GetStableHashCode();
        /// <summary>
        /// The return and defense order keys hold the order plus one, so 0 means nothing saved:
        /// order 0 is stored as 1 and order 5 as 6.
        /// </summary>
        private static readonly int ReturnOrderKey = "TM_071_CombatReturnOrder".GetStableHashCode();
        private static readonly int ReturnPointKey = "TM_071_CombatReturnPoint".GetStableHashCode();
        private static readonly int ReturnLegKey = "TM_071_CombatReturnLeg".GetStableHashCode();
        private static readonly int EngagedKey = "TM_071_CombatEngaged".GetStableHashCode();
        private static readonly int DefenseOrderKey = "TM_071_DefenseReturnOrder".GetStableHashCode();
        private static readonly int DefensePointKey = "TM_071_DefenseReturnPoint".GetStableHashCode();
        private static readonly int DefenseLegKey = "TM_071_DefenseReturnLeg".GetStableHashCode();

        /// <summary>
        /// Returns the ZDO only for a living tamed creature whose valid net view this peer owns;
        /// every method below does nothing when it returns null, so only the owner writes companion
        /// memory.
        /// </summary>
        private static ZDO OwnedData(Character creature)
        {
            if (creature == null || !creature.IsTamed() || creature.IsDead()) return null;
            ZNetView view = NetView(creature);
            return view != null && view.IsValid() && view.IsOwner() ? view.GetZDO() : null;
        }

        /// <summary>
        /// Remembers where to go back after a combat sidetrip. For a returnable order the saved
        /// point is the current target, falling back to the creature's position; for any other
        /// order it saves order 0 at the current position. The engaged flag is cleared, so the
        /// sidetrip counts only once Engaged fires.
        /// </summary>
        private static void SaveReturn(ZDO data, Character creature, int order)
        {
            bool protectedMove = order >= 0 && order < Attack;
            data.Set(ReturnOrderKey, protectedMove ? order + 1 : 1);
            data.Set(ReturnPointKey, protectedMove
                ? data.GetVec3(TargetKey, creature.transform.position) : creature.transform.position);
            data.Set(ReturnLegKey, data.GetInt(PatrolLegKey, 0));
            data.Set(EngagedKey, 0);
        }

        /// <summary>
        /// Must run before a new command is stored, because it reads the old order from the ZDO.
        /// Commands from someone other than the recorded tamer are ignored; a tamer of 0 lets
        /// anyone command.
        /// </summary>
        public static void BeforeCommand(Tameable tame, int order, long playerId)
        {
            if (tame == null) return;
            Character creature = tame.GetComponent<Character>(); ZDO data = OwnedData(creature);
            if (data == null) return;
            long tamer = data.GetLong(OwnerKey, 0L);
            if (tamer != 0L && tamer != playerId) return;
            // Any accepted command drops a pending defense memory, so a later RestoreAfterDefense
            // cannot override the new order.
            if (data.GetInt(DefenseOrderKey, 0) != 0) data.Set(DefenseOrderKey, 0);
            // Out-of-range orders are clamped to 0..6, so 9 is treated as attack and -1 as order
            // 0.
            order = Mathf.Clamp(order, 0, Attack);
            if (order == Attack)
            {
                int current = data.GetInt(OrderKey, 0);
                // Switching to attack from order 2 saves packed order 3 and the current target. A
                // repeated attack command keeps the first anchor and only clears engaged; an
                // attack order without a saved return gets a new anchor here.
                if (current != Attack || data.GetInt(ReturnOrderKey, 0) == 0) SaveReturn(data, creature, current);
                else if (data.GetInt(EngagedKey, 0) != 0) data.Set(EngagedKey, 0);
            }
            else if (data.GetInt(ReturnOrderKey, 0) != 0 || data.GetInt(EngagedKey, 0) != 0)
            {
                // A pasivo/defender/seguir command supersedes the combat sidetrip.
                // The explicit new order remains and no old anchor should return.
                data.Set(ReturnOrderKey, 0); data.Set(EngagedKey, 0);
            }
        }

        /// <summary>
        /// Marks the first engagement under an attack order. Later calls return early while the
        /// flag is set.
        /// </summary>
        public static void Engaged(Character creature)
        {
            ZDO data = OwnedData(creature);
            if (data == null || data.GetInt(OrderKey, 0) != Attack
                || data.GetInt(EngagedKey, 0) != 0) return;
            // Covers an attack order set without BeforeCommand: SaveReturn with Attack stores
            // order 0 at the current position.
            if (data.GetInt(ReturnOrderKey, 0) == 0) SaveReturn(data, creature, Attack);
            data.Set(EngagedKey, 1);
        }

        /// <summary>
        /// Saves the current returnable order, target and patrol leg before a defense sidetrip. An
        /// existing defense memory is never overwritten, and nothing is saved while attacking.
        /// </summary>
        public static void BeforeDefense(Character creature)
        {
            ZDO data = OwnedData(creature);
            if (data == null || data.GetInt(DefenseOrderKey, 0) != 0) return;
            int order = data.GetInt(OrderKey, 0);
            if (order < 0 || order >= Attack) return;
            data.Set(DefenseOrderKey, order + 1);
            data.Set(DefensePointKey, data.GetVec3(TargetKey, creature.transform.position));
            data.Set(DefenseLegKey, data.GetInt(PatrolLegKey, 0));
        }

        /// <summary>
        /// Returns true only when a saved defense order was written back. Order and leg are written
        /// only when they differ, but the target is always reset; the memory is then cleared so it
        /// is used once.
        /// </summary>
        public static bool RestoreAfterDefense(Character creature)
        {
            ZDO data = OwnedData(creature); if (data == null) return false;
            // Valid packed values are 1..6, which unpack to orders 0..5.
            int packed = data.GetInt(DefenseOrderKey, 0); if (packed < 1 || packed > Attack) return false;
            int order = packed - 1; Vector3 target = data.GetVec3(DefensePointKey, creature.transform.position);
            int leg = data.GetInt(DefenseLegKey, 0);
            if (data.GetInt(OrderKey, 0) != order) data.Set(OrderKey, order);
            data.Set(TargetKey, target); if (data.GetInt(PatrolLegKey, 0) != leg) data.Set(PatrolLegKey, leg);
            data.Set(DefenseOrderKey, 0); return true;
        }

        /// <summary>
        /// Succeeds only when the creature is still under attack orders and has actually engaged.
        /// It then writes back the saved order, point and leg and clears both flags; for example,
        /// packed 3 restores order 2.
        /// </summary>
        public static bool RestoreAfterCombat(Character creature)
        {
            ZDO data = OwnedData(creature);
            if (data == null || data.GetInt(OrderKey, 0) != Attack
                || data.GetInt(EngagedKey, 0) == 0) return false;
            int packed = data.GetInt(ReturnOrderKey, 0);
            if (packed < 1 || packed > Attack) return false;
            data.Set(OrderKey, packed - 1);
            data.Set(TargetKey, data.GetVec3(ReturnPointKey, creature.transform.position));
            data.Set(PatrolLegKey, data.GetInt(ReturnLegKey, 0));
            data.Set(ReturnOrderKey, 0); data.Set(EngagedKey, 0);
            return true;
        }
    }

    public static class GlobalBalance
    {
        private static readonly ManualLogSource Log =
            BepInEx.Logging.Logger.CreateLogSource("TameMate Global Balance");
        /// <summary>
        /// Selected difficulty index 0..3, defaulting to 1; every preset lookup reads it.
        /// </summary>
        private static int selected = 1;
        public static int Current => selected;
        /// <summary>
        /// Re-entry guard: while a run of ApplyPreset is writing plugin settings, a nested call
        /// only updates the selection.
        /// </summary>
        private static bool applying;

        /// <summary>
        /// True in single-player, when no network exists, and on the server; false on a connected
        /// client, so clients never write shared settings.
        /// </summary>
        public static bool MayWriteExternal()
        {
            return GlobalBalancePolicy.MayWriteExternal(
                ZNet.instance != null, ZNet.instance != null && ZNet.instance.IsServer());
        }

        public static int BossStarsForCap(int stars)
        {
            return GlobalBalancePolicy.BossStarsForCap(stars);
        }

        /// <summary>
        /// Reads the core assembly's current difficulty by reflection. Convert.ToInt32 accepts
        /// either an int or an enum value. It applies the preset, then installs the level-cap
        /// patches.
        /// </summary>
        public static void Configure(Assembly core)
        {
            if (core == null) return;
            PropertyInfo current = core.GetType("TameMate.DifficultyManager").GetProperty("Current");
            // Throws if the DifficultyManager type or its Current property is not found.
            ApplyPreset(Convert.ToInt32(current.GetValue(null, null), System.Globalization.CultureInfo.InvariantCulture));
            PatchStarLevels();
        }
        /// <summary>
        /// Any value outside 0..3 selects 1.
        /// </summary>
        public static void Select(int difficulty) { selected = difficulty >= 0 && difficulty < 4 ? difficulty : 1; }
        /// <summary>
        /// Overwrites Game's static damage, speed/size and level-up rates with the selected preset.
        /// It has no server check, so each peer sets its own values.
        /// </summary>
        public static void ApplyNativeCombat()
        {
            if (Game.instance == null) return;
            GlobalBalancePreset p = GlobalBalancePolicy.Get(selected);
            Game.m_playerDamageRate = p.PlayerDamage;
            Game.m_enemyDamageRate = p.EnemyDamage;
            Game.m_enemySpeedSize = p.EnemySpeedSize;
            Game.m_enemyLevelUpRate = p.LevelUpRate;
        }
        public static void SyncNativeCombat()
        {
            if (ZoneSystem.instance == null || !MayWriteExternal()) return;
            GlobalBalancePreset p = GlobalBalancePolicy.Get(selected);
            // Global keys receive percentages, so a speed/size of 1.03 is sent as 103 and a
            // level-up rate of 1.10 as 110.
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.EnemySpeedSize, p.EnemySpeedSize * 100f);
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.EnemyLevelUpRate, p.LevelUpRate * 100f);
        }

        /// <summary>
        /// The selection changes even when the guard or a client check stops the rest, so Current
        /// still reflects the request.
        /// </summary>
        public static void ApplyPreset(int difficulty)
        {
            Select(difficulty);
            if (applying || !MayWriteExternal()) return;
            applying = true;
            try
            {
                GlobalBalancePreset p = GlobalBalancePolicy.Get(selected);
                foreach (KeyValuePair<string, PluginInfo> info in Chainloader.PluginInfos)
                {
                    // Matches each loaded plugin whose GUID contains StarLevelSystem, ignoring
                    // case, and skips entries with no instance.
                    if (info.Key.IndexOf("StarLevelSystem", StringComparison.OrdinalIgnoreCase) < 0
                        || info.Value.Instance == null) continue;
                    ConfigFile cfg = info.Value.Instance.Config;
                    // Automatic saving is turned off during the batch, so the file is written once
                    // by cfg.Save; finally restores the previous flag even if a Set throws.
                    bool before = cfg.SaveOnConfigSet; cfg.SaveOnConfigSet = false;
                    try
                    {
                        Set(cfg, "LevelSystem", "MaxLevel", p.Stars);
                        Set(cfg, "LevelSystem", "MaxBossLevel", p.BossStars);
                        Set(cfg, "LevelSystem", "EnemyHealthMultiplier", p.HealthPerStar);
                        Set(cfg, "LevelSystem", "EnemyDamageLevelMultiplier", p.DamagePerStar);
                        Set(cfg, "LevelSystem", "BossEnemyHealthMultiplier", p.BossHealthPerStar);
                        Set(cfg, "LevelSystem", "BossEnemyDamageMultiplier", p.BossDamagePerStar);
                        Set(cfg, "LevelSystem", "OverLevelTamesGetRerolledOnLoad", false);
                        Set(cfg, "Modifiers", "EnableBossModifiers", p.BossModifiers > 0);
                        Set(cfg, "Modifiers", "MaxBossModifiersPerBoss", p.BossModifiers);
                        Set(cfg, "Modifiers", "ChanceOfBossModifier", p.BossModifierChance);
                        // Indexing by selected is safe because Select keeps it in 0..3; with
                        // selected 2, for example, the major modifier chance is .20.
                        Set(cfg, "Modifiers", "MaxMajorModifiersPerCreature", selected < 2 ? 1 : 2);
                        Set(cfg, "Modifiers", "MaxMinorModifiersPerCreature", selected < 2 ? 1 : 2);
                        Set(cfg, "Modifiers", "ChanceMajorModifier", new[] { .08f, .15f, .20f, .25f }[selected]);
                        Set(cfg, "Modifiers", "ChanceMinorModifier", new[] { .15f, .25f, .30f, .35f }[selected]);
                        Set(cfg, "Multiplayer", "MultiplayerEnemyHealthModifier",
                            new[] { .08f, .10f, .12f, .15f }[selected]);
                        Set(cfg, "Multiplayer", "MultiplayerEnemyDamageModifier",
                            new[] { .01f, .02f, .03f, .04f }[selected]);
                        Set(cfg, "Multiplayer", "MultiplayerScalingRequiredPlayersNearby", 3);
                        Set(cfg, "Multiplayer", "MultiplayerEnemyMinDamageTaken", .35f);
                        cfg.Save();
                    }
                    finally { cfg.SaveOnConfigSet = before; }
                    Log.LogInfo("Preset " + selected + ": SLS cap " + p.Stars + " stars, bosses " + p.BossStars
                        + "; HP/star " + p.HealthPerStar + ", damage/star " + p.DamagePerStar
                        + ". Existing caches refresh through SLS; reconnect for a clean comparison.");
                }
            }
            catch (Exception exception) { Log.LogWarning("Global balance not fully applied: " + exception.Message); }
            finally { applying = false; }
        }

        /// <summary>
        /// Unknown section/key pairs are skipped with a warning. The value is converted to the
        /// entry's own type with the invariant culture, so the int 3 can fill a float setting. The
        /// entry is written only when the converted value differs, leaving unchanged settings
        /// untouched.
        /// </summary>
        private static void Set(ConfigFile cfg, string section, string key, object value)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            if (!cfg.ContainsKey(definition)) { Log.LogWarning("SLS setting missing: " + section + "/" + key); return; }
            ConfigEntryBase entry = cfg[definition];
            object converted = Convert.ChangeType(value, entry.SettingType,
                System.Globalization.CultureInfo.InvariantCulture);
            if (!Equals(entry.BoxedValue, converted)) entry.BoxedValue = converted;
        }

        /// <summary>
        /// Returns without patching when the StarLevelSystem type is absent. Otherwise it postfixes
        /// GetMaxCreatureLevel and every static DetermineLevel whose first parameter is a
        /// Character. A shape other than one such overload plus the max method produces a warning,
        /// but any patches already applied remain.
        /// </summary>
        private static void PatchStarLevels()
        {
            Type type = AccessTools.TypeByName("StarLevelSystem.modules.LevelSystem.LevelSelection");
            if (type == null) { Log.LogInfo("SLS absent: native creature levels retained."); return; }
            Harmony harmony = new Harmony("solrerex.tamemate.globalbalance.070");
            MethodInfo max = AccessTools.Method(type, "GetMaxCreatureLevel");
            if (max != null) harmony.Patch(max, postfix: new HarmonyMethod(
                typeof(GlobalBalance), "CapResult"));
            int levelMethods = 0;
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public
                | BindingFlags.NonPublic | BindingFlags.Static))
            {
                ParameterInfo[] parameters = method.GetParameters();
                if (method.Name != "DetermineLevel" || parameters.Length == 0
                    || parameters[0].ParameterType != typeof(Character)) continue;
                harmony.Patch(method, postfix: new HarmonyMethod(
                    typeof(GlobalBalance), "LevelResult"));
                levelMethods++;
            }
            if (max == null || levelMethods != 1) Log.LogWarning(
                "SLS level bridge shape changed; inspect before publishing.");
            else Log.LogInfo("SLS biome/conditional/prefab caps bounded by global preset; tamed creatures excluded.");
        }
        /// <summary>
        /// Players, tamed creatures and a null character are never capped.
        /// </summary>
        private static bool Exempt(Character character)
        {
            return character == null || character.IsPlayer() || character.IsTamed();
        }
        /// <summary>
        /// Harmony binds __0 and __4 to the first and fifth arguments of the patched method. The
        /// boss flag comes from the fifth argument when it is not null, and otherwise from the
        /// character itself.
        /// </summary>
        private static void CapResult(Character __0, ref int __result, bool? __4)
        {
            __result = GlobalBalancePolicy.Limit(__result, Current,
                (bool)(__4 ?? __0 != null && __0.IsBoss()), Exempt(__0));
        }
        private static void LevelResult(Character __0, ref int __result)
        {
            __result = GlobalBalancePolicy.Limit(__result, Current,
                __0 != null && __0.IsBoss(), Exempt(__0));
        }
        /// <summary>
        /// Values are formatted with "0.##" in the invariant culture, so 1.50 prints as 1.5 and
        /// 0.88 as 0.88.
        /// </summary>
        public static string Summary(int difficulty, bool english)
        {
            GlobalBalancePreset p = GlobalBalancePolicy.Get(difficulty);
            return english
                ? "Player damage x" + p.PlayerDamage.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                    + "; enemy damage x" + p.EnemyDamage.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                    + " (once); caps " + p.Stars + " stars / bosses " + p.BossStars
                    + "; MMO XP x" + p.PlayerXp.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + ". Host controls global difficulty."
                : "Daño jugador x" + p.PlayerDamage.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                    + "; enemigo x" + p.EnemyDamage.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                    + " (una vez); topes " + p.Stars + " estrellas / jefes " + p.BossStars
                    + "; XP MMO x" + p.PlayerXp.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + ". El anfitrión controla la dificultad global.";
        }

        /// <summary>
        /// The preset figures in this text are literal and are not read from Presets, so changing
        /// the table leaves this text unchanged.
        /// </summary>
        public static string AppendGuide(string content)
        {
            return content
                + "\n\n<b>Balance global 0.7.0</b>\nUn mundo usa una dificultad global del anfitrión; no se mezcla"
                + " Fácil para un jugador y Difícil para otro. Cambiar el preset ajusta Valheim, SLS y EpicMMO"
                + " instalados.\nFácil: daño jugador/enemigo x0.90/x0.90; máximo 3 estrellas / jefes 2; vida por"
                + " estrella +75% / jefes +20%; daño por estrella +35% / jefes +3%; XP MMO x1.5.\nNormal:"
                + " daño jugador/enemigo x0.88/x1.15; máximo 5 / jefes 3; vida por estrella +100% / jefes +25%;"
                + " daño por estrella +50% / jefes +4%; XP MMO x1.25.\nDifícil: daño jugador/enemigo"
                + " x0.80/x1.65; máximo 8 / jefes 4; vida por estrella +110% / jefes +30%; daño por estrella"
                + " +55% / jefes +5%; XP MMO x1.1.\nSupreme: daño jugador/enemigo x0.65/x2.15; máximo 12 /"
                + " jefes 5; vida por estrella +120% / jefes +35%; daño por estrella +60% / jefes +6%; XP MMO x1."
                + "\nBase de combate superior a Fácil/Normal/Difícil/Muy difícil vanilla, comparando el mismo"
                + " enemigo y equipo. Sin regalos de vida, aguante base ni Eitr sin comida; 5 puntos MMO por nivel."
                + " Las builds, equipo, domas y pasivas pueden cambiar el resultado del combate.\nLos topes no"
                + " garantizan estrellas: bioma, distancia, noche y progreso siguen influyendo, dentro del"
                + " techo global. Las domas existentes conservan estrellas. Vida y daño base se combinan con"
                + " equipo, atributos MMO, tiers, ascensión, Luna de Sangre y modificadores. No son"
                + " porcentajes finales de todo el combate.\nEl daño del preset se aplica una sola vez en"
                + " Valheim. SLS gestiona las estrellas sin añadir encima el escalado vanilla. Cambia la"
                + " dificultad y reentra para comparar criaturas con cachés nuevas. Los puntos MMO ya"
                + " ganados no se retiran ni se regalan al cambiar preset.";
        }
    }

    /// <summary>
    /// Immutable set of values for one difficulty. Constructor arguments run in this order: stars,
    /// boss stars, health per star, damage per star, boss health, boss damage, boss modifier count,
    /// modifier chance, player damage, enemy damage, speed/size, level-up rate, XP.
    /// </summary>
    public sealed class GlobalBalancePreset
    {
        public readonly int Stars, BossStars, BossModifiers;
        public readonly float HealthPerStar, DamagePerStar, BossHealthPerStar,
            BossDamagePerStar, BossModifierChance, PlayerDamage, EnemyDamage,
            EnemySpeedSize, LevelUpRate, PlayerXp;
        internal GlobalBalancePreset(int stars, int bosses, float hp, float damage, float bossHp,
            float bossDamage, int modifiers, float chance, float playerDamage,
            float enemyDamage, float speed, float levelUp, float xp)
        {
            Stars = stars; BossStars = bosses; HealthPerStar = hp; DamagePerStar = damage;
            BossHealthPerStar = bossHp; BossDamagePerStar = bossDamage;
            BossModifiers = modifiers; BossModifierChance = chance;
            PlayerDamage = playerDamage; EnemyDamage = enemyDamage;
            EnemySpeedSize = speed; LevelUpRate = levelUp; PlayerXp = xp;
        }
    }

    public static class GlobalBalancePolicy
    {
        /// <summary>
        /// Indexed by difficulty 0..3; index 1 is the fallback for any out-of-range value.
        /// </summary>
        private static readonly GlobalBalancePreset[] Presets =
        {
            new GlobalBalancePreset(3, 2, 0.75f, 0.35f, 0.20f, 0.03f, 0, 0.00f, 0.90f, 0.90f, 0.98f, 1.05f, 1.50f),
            new GlobalBalancePreset(5, 3, 1.00f, 0.50f, 0.25f, 0.04f, 1, 0.25f, 0.88f, 1.15f, 1.03f, 1.10f, 1.25f),
            new GlobalBalancePreset(8, 4, 1.10f, 0.55f, 0.30f, 0.05f, 2, 0.50f, 0.80f, 1.65f, 1.12f, 1.25f, 1.10f),
            new GlobalBalancePreset(12, 5, 1.20f, 0.60f, 0.35f, 0.06f, 3, 0.75f, 0.65f, 2.15f, 1.22f, 1.45f, 1.00f)
        };
        public static GlobalBalancePreset Get(int difficulty) => Presets[difficulty >= 0 && difficulty < 4 ? difficulty : 1];
        /// <summary>
        /// Levels are capped at stars + 1. For difficulty 1 a normal creature at level 8 drops to 6
        /// and a boss is held to 4; levels of 0 or below, and exempt characters, pass through
        /// unchanged.
        /// </summary>
        public static int Limit(int nativeLevel, int difficulty, bool boss, bool exempt)
        {
            if (exempt || nativeLevel <= 0) return nativeLevel;
            GlobalBalancePreset p = Get(difficulty);
            return Math.Min(nativeLevel, (boss ? p.BossStars : p.Stars) + 1);
        }
        /// <summary>
        /// Writes are allowed when there is no network or when running as the server.
        /// </summary>
        public static bool MayWriteExternal(bool networkExists, bool server) { return !networkExists || server; }
        /// <summary>
        /// Maps a star cap to the boss cap of the preset with that cap: 8 gives 4. A cap that
        /// matches no preset is returned unchanged, and negative caps become 0, so 7 gives 7 and -2
        /// gives 0.
        /// </summary>
        public static int BossStarsForCap(int stars)
        {
            foreach (GlobalBalancePreset preset in Presets) if (preset.Stars == stars) return preset.BossStars;
            return Math.Max(0, stars);
        }
    }

    public static class GuideEvents
    {
        /// <summary>
        /// The advice key includes the preset, so each difficulty gets its own key.
        /// </summary>
        public static void Difficulty(int preset, bool announce)
        {
            if (!announce || Player.m_localPlayer == null) return;
            AdviceFeature.Queue("tamemate_difficulty_vanilla_challenge_" + preset,
                "Dificultad global", GlobalBalance.Summary(preset, false), "tamemate_guide");
        }
        public static void BloodMoon(bool active, bool announce)
        {
            if (!announce || Player.m_localPlayer == null) return;
            // The key combines the day and the start or end state, falling back to day "0" when
            // EnvMan is missing.
            string day = EnvMan.instance == null ? "0" : EnvMan.instance.GetDay().ToString();
            AdviceFeature.Queue("tamemate_bloodmoon_" + day + "_" + active, "Luna de Sangre",
                active
                    ? "La Luna de Sangre aumenta la presión de enemigos nocturnos mediante frecuencia, grupos y capacidad de aparición. Se respetan biomas y zonas protegidas. Los jefes y tus domas no se multiplican. Consulta el evento y sus reglas en F11. Hugin espera un momento seguro para hablar."
                    : "La Luna de Sangre ha terminado. Los ajustes temporales de aparición vuelven a sus valores habituales. Consulta F11 para conocer el evento y preparar a tu manada.",
                "tamemate_guide");
        }
        /// <summary>
        /// Unlike the two methods above, this and the following methods check neither an announce
        /// flag nor the local player before queueing.
        /// </summary>
        public static void Rejected()
        {
            AdviceFeature.Queue("tamemate_taming_rejected", "La criatura ha rechazado el vínculo",
                "La doma de combate comienza con 30% al nivel mínimo efectivo; Cataclysm o No-muerto comienzan con 20%, y ambos combinados con 10%. Cada nivel adicional suma 5 puntos. Un rechazo añade +10% vida y daño, hasta +30%, y bloquea otro intento durante 30 segundos. Esa furia desaparece al aceptar la doma. Consulta requisitos y dificultad en F11.",
                "tamemate_guide");
        }
        /// <summary>
        /// The altar identifier forms the key, and the display name appears in the title and text.
        /// </summary>
        public static void Altar(string altar, string name)
        {
            AdviceFeature.Queue("tamemate_altar_" + altar, "Un nuevo rival: " + name,
                "Has cumplido el requisito de progreso y el altar existente más cercano de " + name + " está señalado en el mapa. Conserva sus trofeos para consagrar su pasiva desde el inventario. F11 explica requisitos, pasivas y progresión de biomas.",
                "tamemate_guide");
        }
        public static void OceanSummoned()
        {
            AdviceFeature.Queue("tamemate_ocean_summoned", "Jörmungandr ha emergido",
                "El Cuerno de las Mareas es reutilizable: los materiales y trofeos se pagan al fabricarlo. Derrota a Jörmungandr y recoge su trofeo flotante para consagrar Dominio Abisal. Consulta F11 para ver beneficios y costes por rango.",
                "tamemate_guide");
        }
    }
}

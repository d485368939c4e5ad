/*
 * During an active blood moon, temporarily scales night spawn settings for each SpawnSystem
 * spawn-list update and reports how many creatures spawned. Configure binds the activity flag and
 * the multiplier from the core assembly by reflection; until it runs, Active is false and nothing
 * is scaled. Prefix snapshots and scales each qualifying entry. Postfix and Finalizer write the
 * snapshot back and clear it, so whichever runs second does nothing. A Spawn postfix counts
 * spawns, which Report shows at most every 30 seconds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TameMate.SoldaVia
{
    // A nightly multiplier only. Bosses and event spawners are left untouched, and the
    // original spawn data is restored after every update.
    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
    internal static class BloodMoonSpawns
    {
        private static Func<bool> active;
        private static ConfigEntry<float> multiplier;
        private static int spawned;
        private static float nextReport;
        /// <summary>
        /// Original values of the four spawn fields that Prefix changes.
        /// </summary>
        internal struct Snapshot { public SpawnSystem.SpawnData Data; public float Chance, Interval; public int Maximum, GroupMaximum; }

        public static void Configure(Assembly core)
        {
            Type manager = core.GetType("TameMate.BloodMoonManager");
            active = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), AccessTools.PropertyGetter(manager, "IsActive"));
            multiplier = (ConfigEntry<float>)AccessTools.Field(core.GetType("TameMate.TameMateConfig"), "BloodMoonSpawnMultiplier").GetValue(null);
        }
        internal static bool Active { get { return active != null && active(); } }

        /// <summary>
        /// Runs after every other prefix on this method.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.Last)]
        private static void Prefix(List<SpawnSystem.SpawnData> spawners, bool eventSpawners, out List<Snapshot> __state)
        {
            __state = null;
            // Outside a blood moon, the counter and report timer reset, so the next blood moon
            // reports on its first update.
            if (!Active) { spawned = 0; nextReport = 0f; return; }
            if (eventSpawners || spawners == null) return;
            // The multiplier is clamped to 1–3 and defaults to 2 when unbound. A factor of 1
            // changes nothing.
            float factor = Mathf.Clamp(multiplier == null ? 2f : multiplier.Value, 1f, 3f);
            if (factor <= 1f) return;
            foreach (SpawnSystem.SpawnData data in spawners)
            {
                // Only enabled night entries whose prefab has a Character and is not a boss are
                // scaled.
                if (data == null || !data.m_enabled || !data.m_spawnAtNight || data.m_prefab == null) continue;
                Character prefab = data.m_prefab.GetComponent<Character>();
                if (prefab == null || prefab.IsBoss()) continue;
                if (__state == null) __state = new List<Snapshot>();
                __state.Add(new Snapshot { Data = data, Chance = data.m_spawnChance, Interval = data.m_spawnInterval, Maximum = data.m_maxSpawned, GroupMaximum = data.m_groupSizeMax });
                // Example with factor 2: chance 30 becomes 60, while 70 is capped at 100. Group
                // maximum 3 becomes ceil(6) limited to 4, so 4; a group maximum of 5 stays 5
                // because Max keeps the larger value.
                data.m_spawnChance = Mathf.Min(100f, data.m_spawnChance * factor);
                data.m_spawnInterval = RevisionPolicy.SpawnInterval(data.m_spawnInterval, factor);
                data.m_maxSpawned = RevisionPolicy.SpawnCap(data.m_maxSpawned, factor);
                data.m_groupSizeMax = Math.Max(data.m_groupSizeMax, Math.Min(4, (int)Mathf.Ceil(data.m_groupSizeMax * factor)));
            }
            // Report is called even when no entry qualified.
            Report(factor);
        }

        private static void Restore(List<Snapshot> snapshots)
        {
            if (snapshots == null) return;
            foreach (Snapshot item in snapshots)
            {
                item.Data.m_spawnChance = item.Chance; item.Data.m_spawnInterval = item.Interval;
                item.Data.m_maxSpawned = item.Maximum; item.Data.m_groupSizeMax = item.GroupMaximum;
            }
            // Clearing the list makes the later of Postfix and Finalizer a no-op.
            snapshots.Clear();
        }

        [HarmonyPostfix] private static void Postfix(List<Snapshot> __state) { Restore(__state); }
        [HarmonyFinalizer] private static void Finalizer(List<Snapshot> __state) { Restore(__state); }
        /// <summary>
        /// Spawns are counted only while a blood moon is active.
        /// </summary>
        internal static void RecordSpawn() { if (Active) spawned++; }
        private static void Report(float factor)
        {
            if (Time.time < nextReport) return;
            // The next report comes at least 30 s later. The counter resets after each report
            // slot, even when there is no local player to show it to.
            nextReport = Time.time + 30f;
            if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                ModLanguage.Text("Luna de Sangre: intensidad x") + factor.ToString("0.##") + ModLanguage.Text(" | criaturas aparecidas desde el aviso anterior: ") + spawned + ModLanguage.Text(". Se respetan bioma y zonas protegidas."));
            spawned = 0;
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    internal static class BloodMoonSpawnCounter
    {
        /// <summary>
        /// Counts only when the original Spawn actually ran, not when a prefix skipped it.
        /// </summary>
        [HarmonyPostfix] private static void Postfix(bool __runOriginal) { if (__runOriginal) BloodMoonSpawns.RecordSpawn(); }
    }
}

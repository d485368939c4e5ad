/*
 * Runs a recurring blood moon: a component polls once a second and decides from the in-game day,
 * the night flag, config and a force flag whether the event should run. The server mirrors that
 * decision into the "BloodMoon" global key, and every peer turns the event on if either the key or
 * its own decision says so. Each change of state forces or clears a cloned red environment and
 * shows a one-time message. While IsActive is set, Harmony postfixes repaint lighting after each
 * SetEnv and block sleeping, and creatures that are neither tamed nor players deal more damage and
 * run and jog faster.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TameMate
{
    /// <summary>
    /// Nighttime blood moon. It works by forcing a red environment and by making hostile
    /// creatures stronger and faster.
    /// </summary>
    internal sealed class BloodMoonManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; nothing here reads it.
        /// </summary>
        internal static BloodMoonManager? Instance { get; private set; }
        /// <summary>
        /// The local state every patch below reads; only StartBloodMoon and StopBloodMoon change
        /// it.
        /// </summary>
        internal static bool IsActive { get; private set; }
        /// <summary>
        /// Makes the event run regardless of day or night, though BloodMoonEnabled can still turn
        /// it off.
        /// </summary>
        internal static bool ForceActive { get; set; }

        /// <summary>
        /// Built once by EnsureEnvironment and reused; it stays null until some source environment
        /// exists.
        /// </summary>
        private static EnvSetup? bloodMoonEnv;
        private static float nextCheck;
        /// <summary>
        /// Works with announcedEnd so each transition message shows only once; showing one message
        /// resets the other flag.
        /// </summary>
        private static bool announcedStart;
        private static bool announcedEnd;

        private void Awake() => Instance = this;
        /// <summary>
        /// Stops without a message so the forced environment is cleared when the component goes
        /// away.
        /// </summary>
        private void OnDestroy() { if (IsActive) StopBloodMoon(false); Instance = null; }

        private void Update()
        {
            // Throttles the check to once per second; nextCheck is static, so it is shared by any
            // instances.
            if (Time.time < nextCheck) return;
            nextCheck = Time.time + 1f;
            if (ZNet.instance == null || EnvMan.instance == null) return;

            EnsureEnvironment();

            int day = EnvMan.instance.GetDay();
            bool night = EnvMan.IsNight();
            // Clamped to at least 1 so the modulo below never divides by zero; it falls back to 5
            // when the config entry is missing.
            int interval = Mathf.Max(1, TameMateConfig.BloodMoonIntervalDays?.Value ?? 5);
            // With interval 5, the night of day 10 is scheduled but the daytime of day 10 is not,
            // and day 0 never is.
            bool scheduled = day > 0 && day % interval == 0 && night;
            bool shouldBeActive = (TameMateConfig.BloodMoonEnabled?.Value ?? true) && (scheduled || ForceActive);

            // Only the server writes the key, and only when it disagrees with shouldBeActive.
            if (ZNet.instance.IsServer() && ZoneSystem.instance != null)
            {
                bool keyActive = ZoneSystem.instance.GetGlobalKey("BloodMoon");
                if (shouldBeActive && !keyActive) ZoneSystem.instance.SetGlobalKey("BloodMoon");
                else if (!shouldBeActive && keyActive) ZoneSystem.instance.RemoveGlobalKey("BloodMoon");
            }

            bool networkActive = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("BloodMoon");
            // Because of the OR, a peer whose own decision is true (for example with ForceActive)
            // activates even while the server key is absent.
            bool localActive = networkActive || shouldBeActive;
            if (localActive && !IsActive) StartBloodMoon(true);
            else if (!localActive && IsActive) StopBloodMoon(true);
        }

        private static void EnsureEnvironment()
        {
            // Called on every check and again on start; once the clone exists it returns at once.
            if (bloodMoonEnv != null || EnvMan.instance == null) return;
            try
            {
                // Uses the current environment, or else the first registered one; if neither
                // exists it tries again on the next check.
                EnvSetup? source = EnvMan.instance.GetCurrentEnvironment() ?? (EnvMan.instance.m_environments != null && EnvMan.instance.m_environments.Count > 0 ? EnvMan.instance.m_environments[0] : null);
                if (source == null) return;
                bloodMoonEnv = source.Clone();
                // SetForceEnvironment in StartBloodMoon looks the environment up by this name.
                bloodMoonEnv.m_name = "BloodMoon";
                bloodMoonEnv.m_alwaysDark = false;
                bloodMoonEnv.m_isWet = false;
                bloodMoonEnv.m_isFreezing = false;
                bloodMoonEnv.m_isFreezingAtNight = false;
                bloodMoonEnv.m_isColdAtNight = true;
                bloodMoonEnv.m_sunColorNight = new Color(0.98f, 0.05f, 0.04f, 1f);
                bloodMoonEnv.m_lightIntensityNight = 1.35f;
                bloodMoonEnv.m_fogColorNight = new Color(0.35f, 0.035f, 0.035f, 1f);
                bloodMoonEnv.m_fogColorSunNight = new Color(0.98f, 0.1f, 0.05f, 1f);
                bloodMoonEnv.m_fogDensityNight = 0.038f;
                bloodMoonEnv.m_ambColorNight = new Color(0.14f, 0.02f, 0.02f, 1f);
                bloodMoonEnv.m_ambientOcclusionColor = new Color(0.04f, 0.005f, 0.005f, 1f);
                bloodMoonEnv.m_cloudOpacityNight = 0.90f;
                // Registers the clone with EnvMan so the name "BloodMoon" can be resolved.
                EnvMan.instance.AppendEnvironment(bloodMoonEnv);
            }
            catch { }
        }

        private static void StartBloodMoon(bool announce)
        {
            // Set before the environment is forced so the SetEnv postfix already sees the event as
            // active.
            IsActive = true;
            TameMate.SoldaVia.GuideEvents.BloodMoon(true, announce);
            EnsureEnvironment();
            try { if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("BloodMoon"); } catch { }
            if (announce && !announcedStart)
            {
                announcedStart = true; announcedEnd = false;
                try { if (MessageHud.instance != null && Player.m_localPlayer != null) MessageHud.instance.ShowBiomeFoundMsg(TameMate.SoldaVia.ModLanguage.Text("¡LA LUNA DE SANGRE SE ALZA!"), true); } catch { }
            }
        }

        private static void StopBloodMoon(bool announce)
        {
            IsActive = false;
            TameMate.SoldaVia.GuideEvents.BloodMoon(false, announce);
            // An empty name clears the forced environment and returns to normal weather selection.
            try { if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment(""); } catch { }
            if (announce && !announcedEnd)
            {
                announcedEnd = true; announcedStart = false;
                try { if (MessageHud.instance != null && Player.m_localPlayer != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, TameMate.SoldaVia.ModLanguage.Text("<color=#ffcccc>El amanecer disipa la Luna de Sangre...</color>"), 0, null, false, true); } catch { }
            }
        }
    }

    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SetEnv))]
    internal static class BloodMoonSetEnvPatch
    {
        // Vanilla WeatherTransition keeps writing sky, fog and sun colours while an
        // environment transition is running. A postfix catches those writes after every
        // EnvMan.SetEnv call, including at sunset, midday, transitions and other mods.
        private static void Postfix(EnvMan __instance)
        {
            // Does nothing unless the event is active, so normal lighting is left alone.
            if (!BloodMoonManager.IsActive || __instance == null) return;
            // Final safety net after every vanilla SetEnv/transition write.
            Color skyCore = new Color(0.98f, 0.05f, 0.04f, 1f);
            Color fogFar = new Color(0.35f, 0.035f, 0.035f, 1f);
            Color amb = new Color(0.14f, 0.02f, 0.02f, 1f);
            if (__instance.m_dirLight != null)
            {
                __instance.m_dirLight.color = skyCore;
                __instance.m_dirLight.intensity = 1.35f;
            }
            RenderSettings.fogColor = fogFar;
            // Fog density is only raised to at least 0.035, so denser vanilla fog is kept.
            RenderSettings.fogDensity = Mathf.Max(RenderSettings.fogDensity, 0.035f);
            RenderSettings.ambientLight = amb;
            Shader.SetGlobalColor("_SunColor", skyCore);
            Shader.SetGlobalColor("_SunFogColor", new Color(0.98f, 0.10f, 0.05f, 1f));
            Shader.SetGlobalColor("_AmbientColor", amb);
        }
    }

    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.CanSleep))]
    internal static class BloodMoonCanSleepPatch
    {
        /// <summary>
        /// Refuses sleep for as long as the event is active, whatever vanilla decided.
        /// </summary>
        private static void Postfix(ref bool __result) { if (BloodMoonManager.IsActive) __result = false; }
    }

    /// <summary>Minimal spawn patch. No multiplication, no UpdateSpawnList replacement,
    /// no extra environment objects: the normal vanilla spawn rules stay authoritative.</summary>
    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawnList))]
    internal static class BloodMoonSpawnPatch
    {
        private struct SpawnerBackup { public SpawnSystem.SpawnData data; public float origChance; public float origInterval; public int origMax; }
        private static readonly List<SpawnerBackup> backups = new();
        private static void Prefix(List<SpawnSystem.SpawnData> spawners) { }
        private static void Postfix() { }
    }

    /// <summary>Damage bonus for hostile creatures while the blood moon is active.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class BloodMoonDamagePatch
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Character __instance, HitData hit)
        {
            // Hits without an attacker, such as environmental damage, pass through unchanged.
            if (!BloodMoonManager.IsActive || hit == null) return;
            Character attacker = hit.GetAttacker();
            if (attacker != null && !attacker.IsTamed() && !attacker.IsPlayer())
            {
                // Clamped to the range 1 to 3 with a default of 1.4; values up to 1.01 are
                // skipped, so a setting of 1.0 leaves hits unchanged.
                float mult = Mathf.Clamp(TameMateConfig.BloodMoonDamageMultiplier?.Value ?? 1.4f, 1f, 3f);
                if (mult > 1.01f) hit.ApplyModifier(mult);
            }
        }
    }

    /// <summary>Run speed bonus for hostile creatures. AIs calling GetJogSpeedFactor
    /// are covered by its equivalent postfix.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.GetRunSpeedFactor))]
    internal static class BloodMoonRunSpeedPatch
    {
        private static void Postfix(Character __instance, ref float __result)
        {
            // Tamed creatures and players keep their normal speed.
            if (!BloodMoonManager.IsActive || __instance == null || __instance.IsTamed() || __instance.IsPlayer()) return;
            // Clamped to the range 1 to 2 with a default of 1.25; for example, a run factor of 2
            // becomes 2.5.
            float mult = Mathf.Clamp(TameMateConfig.BloodMoonSpeedMultiplier?.Value ?? 1.25f, 1f, 2f);
            __result *= mult;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetJogSpeedFactor))]
    internal static class BloodMoonJogSpeedPatch
    {
        private static void Postfix(Character __instance, ref float __result)
        {
            // Uses the same filter and multiplier as the run-speed postfix, so creatures speed up
            // the same way when jogging.
            if (!BloodMoonManager.IsActive || __instance == null || __instance.IsTamed() || __instance.IsPlayer()) return;
            float mult = Mathf.Clamp(TameMateConfig.BloodMoonSpeedMultiplier?.Value ?? 1.25f, 1f, 2f);
            __result *= mult;
        }
    }
}

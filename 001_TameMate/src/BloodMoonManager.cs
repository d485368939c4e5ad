/*
 * Runs a periodic "blood moon" event and the game-side effects that follow from it. A
 * MonoBehaviour checks once per second whether the event should run, based on the day count, night
 * time, config and a force flag. On the server it mirrors that decision into a world global key,
 * then switches its local state and forces a cloned red environment. Harmony patches read the
 * shared static IsActive flag rather than the instance. While it is set, they recolor lighting
 * after each environment update, refuse sleep, raise damage from untamed non-player attackers and
 * scale their run and jog speed factors.
 */
using BepInEx;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace TameMate
{
    // -------------------------------------------------------------------------
    // BLOOD MOON SYSTEM
    // Events every N nights (configurable interval).
    // Hostile creatures deal more damage and move faster,
    // red/black visual atmosphere, sleeping disabled.
    // -------------------------------------------------------------------------
    internal sealed class BloodMoonManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy.
        /// </summary>
        internal static BloodMoonManager Instance { get; private set; }
        /// <summary>
        /// Changes only through StartBloodMoon and StopBloodMoon; every patch below reads it.
        /// </summary>
        internal static bool IsActive { get; private set; }
        /// <summary>
        /// Makes the event wanted on any day or time, but only while BloodMoonEnabled is not turned
        /// off.
        /// </summary>
        internal static bool ForceActive { get; set; }

        /// <summary>
        /// Built once by EnsureEnvironment and reused afterwards; stays null until some reference
        /// environment can be found.
        /// </summary>
        private static EnvSetup bloodMoonEnv;
        private static float nextCheck;
        /// <summary>
        /// The two announcement flags alternate, so each start or end message is shown once per
        /// transition and re-armed by the opposite one.
        /// </summary>
        private static bool  announcedStart;
        private static bool  announcedEnd;

        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            // Stops without a message so the forced environment is released when the component
            // goes away mid-event.
            if (IsActive) StopBloodMoon(announce: false);
            Instance = null;
        }

        private void Update()
        {
            // Throttles the whole check to once per second of Time.time.
            if (Time.time < nextCheck) return;
            nextCheck = Time.time + 1.0f;

            if (ZNet.instance == null || EnvMan.instance == null) return;

            // Called every tick, so the clone is retried until a reference environment exists.
            EnsureEnvironment();

            int day   = EnvMan.instance.GetDay();
            bool isNight = EnvMan.IsNight();
            // A floor of 1 keeps the modulo below from dividing by zero; a null config entry falls
            // back to 5.
            int interval = Mathf.Max(1, TameMateConfig.BloodMoonIntervalDays?.Value ?? 5);

            // Natural event: every N days, during night phase
            bool naturalEvent = day > 0 && (day % interval) == 0 && isNight;

            // A disabled config entry turns the event off even when ForceActive is set.
            bool shouldBeActive = (TameMateConfig.BloodMoonEnabled?.Value ?? true) &&
                                  (naturalEvent || ForceActive);

            // Server drives the global key
            if (ZNet.instance.IsServer() && ZoneSystem.instance != null)
            {
                // The key is written only when it differs from the wanted state, so steady ticks
                // do not rewrite it.
                bool hasKey = ZoneSystem.instance.GetGlobalKey("BloodMoon");
                if (shouldBeActive && !hasKey)
                    ZoneSystem.instance.SetGlobalKey("BloodMoon");
                else if (!shouldBeActive && hasKey)
                    ZoneSystem.instance.RemoveGlobalKey("BloodMoon");
            }

            // Clients follow the server's key, and the local decision can also start the event on
            // its own; it ends only when both are false.
            bool globalActive = (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("BloodMoon"))
                                || shouldBeActive;

            // Start and Stop run only on a change of state, not on every tick.
            if (globalActive && !IsActive)
                StartBloodMoon(announce: true);
            else if (!globalActive && IsActive)
                StopBloodMoon(announce: true);
        }

        private static void EnsureEnvironment()
        {
            // Nothing is rebuilt once the clone exists.
            if (bloodMoonEnv != null || EnvMan.instance == null) return;
            try
            {
                // Uses the current environment, or else the first registered one, as the template.
                EnvSetup reference = EnvMan.instance.GetCurrentEnvironment() ??
                                     (EnvMan.instance.m_environments != null && EnvMan.instance.m_environments.Count > 0
                                         ? EnvMan.instance.m_environments[0] : null);
                if (reference == null) return;

                // The clone keeps the template's other values, including its daytime settings;
                // only the night-related fields below are overridden.
                bloodMoonEnv = reference.Clone();
                bloodMoonEnv.m_name         = "BloodMoon";
                bloodMoonEnv.m_alwaysDark   = false;
                bloodMoonEnv.m_isWet        = false;
                bloodMoonEnv.m_isFreezing   = false;
                bloodMoonEnv.m_isFreezingAtNight = false;
                bloodMoonEnv.m_isColdAtNight = true;
                // These night colors and intensity match the values the SetEnv postfix reapplies.
                bloodMoonEnv.m_sunColorNight = new Color(0.98f, 0.05f, 0.04f, 1f);
                bloodMoonEnv.m_lightIntensityNight = 1.35f;
                bloodMoonEnv.m_fogColorNight = new Color(0.35f, 0.035f, 0.035f, 1f);
                bloodMoonEnv.m_fogColorSunNight = new Color(0.98f, 0.1f, 0.05f, 1f);
                bloodMoonEnv.m_fogDensityNight = 0.038f;
                bloodMoonEnv.m_ambColorNight = new Color(0.14f, 0.02f, 0.02f, 1f);
                bloodMoonEnv.m_ambientOcclusionColor = new Color(0.04f, 0.005f, 0.005f, 1f);
                bloodMoonEnv.m_cloudOpacityNight = 0.9f;
                EnvMan.instance.AppendEnvironment(bloodMoonEnv);
            }
            catch { }
        }

        private static void StartBloodMoon(bool announce)
        {
            // The flag is set first, so the patches apply even if the environment steps below
            // fail.
            IsActive = true;
            SoldaVia.GuideEvents.BloodMoon(true, announce);
            // The environment must be registered before it can be forced by its name.
            EnsureEnvironment();

            try
            {
                if (EnvMan.instance != null)
                    EnvMan.instance.SetForceEnvironment("BloodMoon");
            }
            catch { }

            // Only the first announced start after an end shows the message; unannounced starts do
            // not re-arm it.
            if (announce && !announcedStart)
            {
                announcedStart = true;
                announcedEnd   = false;
                try
                {
                    // Instances without a HUD or local player show no message.
                    if (MessageHud.instance != null && Player.m_localPlayer != null)
                        MessageHud.instance.ShowBiomeFoundMsg("¡LA LUNA DE SANGRE SE ALZA!", true);
                }
                catch { }
            }
        }

        private static void StopBloodMoon(bool announce)
        {
            IsActive = false;
            // Passes the new state and the announce flag on to SoldaVia.GuideEvents.
            SoldaVia.GuideEvents.BloodMoon(false, announce);
            try
            {
                if (EnvMan.instance != null)
                    EnvMan.instance.SetForceEnvironment("");
            }
            catch { }

            if (announce && !announcedEnd)
            {
                announcedEnd   = true;
                announcedStart = false;
                try
                {
                    if (MessageHud.instance != null && Player.m_localPlayer != null)
                        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                            "<color=#ffcccc>El amanecer disipa la Luna de Sangre...</color>");
                }
                catch { }
            }
        }
    }

    // -------------------------------------------------------------------------
    // BLOOD MOON ATMOSPHERE PATCH
    // Forces red sky after Valheim's TOD system processes each update.
    // -------------------------------------------------------------------------
    [HarmonyPatch(typeof(EnvMan), "SetEnv")]
    internal static class BloodMoonSetEnvPatch
    {
        /// <summary>
        /// Runs after every SetEnv call and overwrites what the environment blending just set, so
        /// the red look holds during the whole event.
        /// </summary>
        private static void Postfix(EnvMan __instance)
        {
            if (!BloodMoonManager.IsActive || __instance == null) return;

            Color bloodRed = new Color(0.98f, 0.05f, 0.04f, 1f);
            Color fogRed   = new Color(0.35f, 0.035f, 0.035f, 1f);
            Color ambRed   = new Color(0.14f, 0.02f, 0.02f, 1f);

            if (__instance.m_dirLight != null)
            {
                __instance.m_dirLight.color     = bloodRed;
                __instance.m_dirLight.intensity = 1.35f;
            }
            RenderSettings.fogColor    = fogRed;
            // Fog is only raised to at least 0.035, never lowered: 0.02 becomes 0.035, and 0.05
            // stays 0.05.
            RenderSettings.fogDensity  = Mathf.Max(RenderSettings.fogDensity, 0.035f);
            RenderSettings.ambientLight = ambRed;

            // Force shader colors too.
            Shader.SetGlobalColor("_SunColor", bloodRed);
            Shader.SetGlobalColor("_SunFogColor", new Color(0.98f, 0.1f, 0.05f, 1f));
            Shader.SetGlobalColor("_AmbientColor", ambRed);
        }
    }

    [HarmonyPatch(typeof(EnvMan), "CanSleep")]
    internal static class BloodMoonCanSleepPatch
    {
        private static void Postfix(ref bool __result)
        {
            // Sleep is refused for as long as the event is active, whatever the original result
            // was.
            if (BloodMoonManager.IsActive) __result = false;
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
    internal static class BloodMoonSpawnPatch
    {
        private struct SpawnerBackup
        {
            public SpawnSystem.SpawnData data;
            public float origChance;
            public float origInterval;
            public int origMax;
        }
        private static readonly List<SpawnerBackup> backups = new List<SpawnerBackup>();

        private static void Prefix(List<SpawnSystem.SpawnData> spawners)
        {
        }

        private static void Postfix()
        {
        }
    }

    // -------------------------------------------------------------------------
    // BLOOD MOON ENEMY BUFF
    // Configurable extra damage dealt by non-tamed creatures during the event.
    // -------------------------------------------------------------------------
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class BloodMoonDamagePatch
    {
        /// <summary>
        /// Only the attacker is checked, so tamed creatures and players on the receiving end take
        /// the extra damage, and so do untamed creatures hit by other untamed creatures. Hits with
        /// no resolved attacker are left unchanged.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            if (!BloodMoonManager.IsActive || hit == null) return;

            Character attacker = hit.GetAttacker();
            if (attacker != null && !attacker.IsTamed() && !attacker.IsPlayer())
            {
                // The multiplier is clamped to 1–3, so a config of 5 gives 3; values up to 1.01
                // skip the modifier entirely.
                float mult = Mathf.Clamp(TameMateConfig.BloodMoonDamageMultiplier?.Value ?? 1.4f, 1.0f, 3.0f);
                if (mult > 1.01f)
                    hit.ApplyModifier(mult);
            }
        }
    }

    // -------------------------------------------------------------------------
    // BLOOD MOON SPEED BOOST
    // Configurable run/jog speed boost for hostile creatures during the event,
    // using Valheim's own speed factors.
    // -------------------------------------------------------------------------
    [HarmonyPatch(typeof(Character), "GetRunSpeedFactor")]
    internal static class BloodMoonRunSpeedPatch
    {
        private static void Postfix(Character __instance, ref float __result)
        {
            // Applies to every untamed non-player character, hostile or not.
            if (BloodMoonManager.IsActive && __instance != null && !__instance.IsTamed() && !__instance.IsPlayer())
            {
                // Clamped to 1–2; with the default 1.25, a factor of 1.0 becomes 1.25, and a
                // config of 4 gives 2.
                float mult = Mathf.Clamp(TameMateConfig.BloodMoonSpeedMultiplier?.Value ?? 1.25f, 1.0f, 2.0f);
                __result *= mult;
            }
        }
    }

    [HarmonyPatch(typeof(Character), "GetJogSpeedFactor")]
    internal static class BloodMoonJogSpeedPatch
    {
        private static void Postfix(Character __instance, ref float __result)
        {
            // Same rule and clamp as the run patch, so jogging and running are scaled by the same
            // amount.
            if (BloodMoonManager.IsActive && __instance != null && !__instance.IsTamed() && !__instance.IsPlayer())
            {
                float mult = Mathf.Clamp(TameMateConfig.BloodMoonSpeedMultiplier?.Value ?? 1.25f, 1.0f, 2.0f);
                __result *= mult;
            }
        }
    }
}

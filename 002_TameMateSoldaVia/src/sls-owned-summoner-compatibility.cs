/*
 * Finds the first loaded BepInEx plugin whose assembly defines the StarLevelSystem summoner type
 * and adds a prefix to its SpawnCreaturesBatch that skips the batch when the summoner is tamed.
 * Any mismatch or patch error is logged as a warning instead of thrown.
 */
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using System;
using UnityEngine;

namespace TameMate.SoldaVia;

internal static class TamedSummonerCompatibility
{
    /// <summary>
    /// Harmony fills this parameter from the private summonerCharacter field, and returning false
    /// skips the original spawn.
    /// </summary>
    internal static bool Prefix(Character ___summonerCharacter) => TamedSummonerPolicy.MaySpawnHostileWave(___summonerCharacter);
    internal static void Install()
    {
        foreach (var plugin in Chainloader.PluginInfos)
        {
            if (plugin.Value.Instance == null) continue;
            // The false argument makes GetType return null rather than throw, so plugins without
            // the type are skipped.
            var type = plugin.Value.Instance.GetType().Assembly.GetType("StarLevelSystem.Modifiers.Summoner+SLSSummoner", false);
            if (type == null) continue;
            var log = BepInEx.Logging.Logger.CreateLogSource("TameMate Summoner Compatibility");
            try
            {
                var target = AccessTools.DeclaredMethod(type, "SpawnCreaturesBatch", Type.EmptyTypes);
                var field = AccessTools.Field(type, "summonerCharacter");
                // Prefix relies on this exact shape, so any other form is rejected before
                // patching.
                if (target == null || target.ReturnType != typeof(void) || field == null || field.FieldType != typeof(Character))
                    throw new InvalidOperationException("Unsupported SLS summoner contract");
                new Harmony("solrerex.tamemate.tamed-summoner").Patch(
                    target,
                    prefix: new HarmonyMethod(typeof(TamedSummonerCompatibility), nameof(Prefix))
                );
                log.LogInfo("Hostile SLS summon waves blocked for tamed creatures; wild summoners unchanged.");
            }
            catch (Exception error)
            {
                log.LogWarning("Summoner compatibility unavailable: " + error.GetBaseException().Message);
            }
            // Install stops at the first matching plugin whether patching succeeded or failed.
            return;
        }
    }
}

internal static class TamedSummonerPolicy
{
    /// <summary>
    /// A null summoner counts as wild, so the original spawn runs.
    /// </summary>
    internal static bool MaySpawnHostileWave(Character summoner) => summoner == null || !summoner.IsTamed();
}

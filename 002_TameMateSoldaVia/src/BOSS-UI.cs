/*
 * Changes boss handling for tamed creatures in two places. It rewrites the enemy HUD's boss
 * selection so that it uses the encounter-boss check instead of the plain boss check. When another
 * plugin that defines a summoner type is loaded, it also blocks that summoner's hostile waves
 * while the summoner is tamed.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace TameMate.SoldaVia;
[HarmonyPatch]
internal static class TamedBossEncounterSelection
{
    [HarmonyTargetMethods]
    internal static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(EnemyHud), nameof(EnemyHud.GetActiveBoss));
        yield return AccessTools.Method(typeof(EnemyHud), nameof(EnemyHud.ShowingBossHud));
    }
    /// <summary>
    /// Harmony runs this once for each target method. Each target must contain exactly one IsBoss
    /// call.
    /// </summary>
    [HarmonyTranspiler]   internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo isBoss = AccessTools.Method(typeof(Character), nameof(Character.IsBoss));
        MethodInfo isEncounter = AccessTools.Method(typeof(TamedBossEncounter), nameof(TamedBossEncounter.IsEncounterBoss));
        int replaced = 0; foreach (CodeInstruction instruction in instructions)
        {
            // The opcode becomes Call so the replacement method is invoked directly rather than
            // through the original virtual dispatch.
            if (instruction.Calls(isBoss)) { instruction.opcode = OpCodes.Call; instruction.operand = isEncounter; replaced++; }
            yield return instruction;
        }
        // This runs only after every instruction has been yielded, so a mismatch fails the whole
        // patch instead of leaving a partly rewritten method.
        if (replaced != 1) throw new InvalidOperationException("TameMate: unexpected EnemyHud boss selection; expected one IsBoss call.");
    }
}

internal static class TamedSummonerPolicy
{
    /// <summary>
    /// A missing summoner still allows the wave; only a tamed summoner blocks it.
    /// </summary>
    internal static bool MaySpawnHostileWave(Character summoner) => summoner == null || !summoner.IsTamed();
}

internal static class TamedSummonerCompatibility
{
    /// <summary>
    /// Harmony fills the triple-underscore parameter from the private summonerCharacter field.
    /// Returning false skips SpawnCreaturesBatch.
    /// </summary>
    internal static bool Prefix(Character ___summonerCharacter) => TamedSummonerPolicy.MaySpawnHostileWave(___summonerCharacter);

    internal static void Install()
    {
        // Stops at the first loaded plugin whose assembly defines the summoner type. Nothing is
        // patched if no plugin defines it.
        foreach (KeyValuePair<string, BepInEx.PluginInfo> item in BepInEx.Bootstrap.Chainloader.PluginInfos)
        {
            if (item.Value.Instance == null) continue;
            Type type = item.Value.Instance.GetType().Assembly.GetType("StarLevelSystem.Modifiers.Summoner+SLSSummoner", false);
            if (type == null) continue;
            BepInEx.Logging.ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource("TameMate Summoner Compatibility");
            try
            {
                MethodInfo target = AccessTools.DeclaredMethod(type, "SpawnCreaturesBatch", Type.EmptyTypes);
                FieldInfo owner = AccessTools.Field(type, "summonerCharacter");
                // Checks the expected method signature and field type before patching, so a
                // changed contract only produces a warning.
                if (target == null || target.ReturnType != typeof(void) || owner == null || owner.FieldType != typeof(Character)) throw new InvalidOperationException("Unsupported SLS summoner contract");
                new Harmony("solrerex.tamemate.tamed-summoner").Patch(target, prefix: new HarmonyMethod(typeof(TamedSummonerCompatibility), nameof(Prefix)));
                log.LogInfo("Hostile SLS summon waves blocked for tamed creatures; wild summoners unchanged.");
            }
            catch (Exception exception) { log.LogWarning("Summoner compatibility unavailable: " + exception.GetBaseException().Message); }
            // Returns after the first matching assembly, whether patching succeeded or failed.
            return;
        }
    }
}

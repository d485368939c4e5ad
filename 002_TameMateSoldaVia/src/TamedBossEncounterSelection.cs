/*
 * Redirects how the enemy HUD picks its boss: a Harmony transpiler rewrites EnemyHud.GetActiveBoss
 * and EnemyHud.ShowingBossHud so their Character.IsBoss call becomes a call to
 * TamedBossEncounter.IsEncounterBoss.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace TameMate.SoldaVia;

[HarmonyPatch]
internal static class TamedBossEncounterSelection
{
    /// <summary>
    /// Both methods pass through the same transpiler, so each must hold exactly one IsBoss call.
    /// </summary>
    [HarmonyTargetMethods]
    internal static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(EnemyHud), nameof(EnemyHud.GetActiveBoss));
        yield return AccessTools.Method(typeof(EnemyHud), nameof(EnemyHud.ShowingBossHud));
    }

    [HarmonyTranspiler]
    internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var isBoss = AccessTools.Method(typeof(Character), nameof(Character.IsBoss));
        var encounterBoss = AccessTools.Method(typeof(TamedBossEncounter), nameof(TamedBossEncounter.IsEncounterBoss));
        int replaced = 0;
        foreach (var instruction in instructions)
        {
            // Only the call target changes, so the value IsBoss was called on stays on the stack
            // for the new call.
            if (instruction.Calls(isBoss))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = encounterBoss;
                replaced++;
            }
            yield return instruction;
        }
        // This check runs only after the last instruction has been yielded, and zero or several
        // matches abort patching that method.
        if (replaced != 1) throw new System.InvalidOperationException("TameMate: unexpected EnemyHud boss selection; expected one IsBoss call.");
    }
}

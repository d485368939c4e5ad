/*
 * Gives direct saddle steering to Eikthyr and Bjorn when they use the virtual saddle. After
 * VirtualMount.TryAttach, Configure attaches a QuadrupedDrive0737 holding the character, AI and
 * view. A transpiler swaps the one BaseAI.MoveTowards call in Sadle.UpdateRiding for Move, passing
 * the saddle as an extra argument. Move steers with SetMoveDir and SetRun when the drive is valid
 * and locally owned, and otherwise calls MoveTowards as before.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

namespace TameMate.SoldaVia
{
    // Eikthyr/Bjorn saddle steering; other creatures retain native motion.
    public sealed class QuadrupedDrive0737 : MonoBehaviour
    {
        public Character Creature;
        public BaseAI Ai;
        public ZNetView View;
    }

    public static class QuadrupedControls0737
    {
        private static readonly int Eikthyr = "Eikthyr".GetStableHashCode();
        private static readonly int Bjorn = "Bjorn".GetStableHashCode();

        /// <summary>
        /// Compared against the ZDO prefab hash.
        /// </summary>
        public static bool Supported(int prefab)
        {
            return prefab == Eikthyr || prefab == Bjorn;
        }

        public static void Configure(Tameable tame)
        {
            // BjornMount0739.Configure runs for every tame, before the virtual-saddle check.
            BjornMount0739.Configure(tame);
            if (!tame || !tame.m_saddle ||
                tame.m_saddle.gameObject.name != "TameMate_VirtualMount")
                return;
            Character c = tame.GetComponent<Character>();
            ZNetView view = c ? c.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid() || !Supported(view.GetZDO().GetPrefab()) ||
                !c.IsTamed())
                return;
            BaseAI ai = c.GetComponent<MonsterAI>();
            if (!ai) return;
            QuadrupedDrive0737 drive = tame.m_saddle.GetComponent<QuadrupedDrive0737>();
            if (!drive) drive = tame.m_saddle.gameObject.AddComponent<QuadrupedDrive0737>();
            drive.Creature = c;
            drive.Ai = ai;
            drive.View = view;
            // The component only holds references, which Move reads while it stays disabled.
            drive.enabled = false;
        }

        public static void Move(BaseAI ai, Vector3 direction, bool run, Sadle saddle)
        {
            QuadrupedDrive0737 drive = saddle
                ? saddle.GetComponent<QuadrupedDrive0737>() : null;
            // A different saddle or AI, remote ownership, an untamed or riderless creature, or
            // flight all fall back to the native call unchanged.
            if (!drive || !drive.Creature || drive.Ai != ai || !drive.View ||
                !drive.View.IsValid() || !drive.View.IsOwner() ||
                !drive.Creature.IsTamed() || !drive.Creature.HaveRider() ||
                drive.Creature.IsFlying())
            {
                ai.MoveTowards(direction, run);
                return;
            }
            // Normalizing keeps input length from changing speed; a zero vector stays zero.
            direction = direction.normalized;
            ai.LookTowards(direction);
            drive.Creature.SetMoveDir(direction);
            drive.Creature.SetRun(run);
        }
    }

    [HarmonyPatch]
    internal static class QuadrupedSeatSetup0737
    {
        [HarmonyTargetMethod]
        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(AccessTools.TypeByName("TameMate.VirtualMount"), "TryAttach");
        }

        [HarmonyPostfix]
        private static void Postfix(Tameable tame)
        {
            QuadrupedControls0737.Configure(tame);
        }
    }

    [HarmonyPatch(typeof(Sadle), "UpdateRiding")]
    internal static class QuadrupedRiding0737
    {
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(source);
            int replaced = 0;
            System.Reflection.MethodInfo move = AccessTools.Method(
                typeof(BaseAI), "MoveTowards");
            System.Reflection.MethodInfo wrapper = AccessTools.Method(
                typeof(QuadrupedControls0737), "Move");
            for (int i = 0; i < code.Count; i++)
            {
                // The wrapper is static and takes the AI instance, direction and run flag, then
                // the saddle, so pushing ldarg.0 (the Sadle) just before the call completes its
                // argument list.
                if (!object.Equals(code[i].operand, move)) continue;
                CodeInstruction saddle = new CodeInstruction(OpCodes.Ldarg_0);
                // Jump labels move to the inserted push, so branches into the call still load the
                // saddle.
                saddle.labels.AddRange(code[i].labels);
                code[i].labels.Clear();
                code.Insert(i, saddle);
                i++; // original call now follows the inserted argument push
                // The instruction becomes a plain call because the wrapper is static.
                code[i].opcode = OpCodes.Call;
                code[i].operand = wrapper;
                replaced++;
            }
            // Exactly one match is required; zero or several throw, and the patch is not applied.
            if (replaced != 1)
                throw new System.InvalidOperationException("TameMate: native saddle movement call changed; refusing quadruped patch.");
            return code;
        }
    }
}

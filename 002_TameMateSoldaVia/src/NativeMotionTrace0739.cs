/*
 * Records, for each watched character, what one call to Character.UpdateWalking did to its
 * Rigidbody. A Harmony prefix and postfix snapshot the body's velocity and attachment state around
 * the call. A transpiler sends the method's single AddForce call and its two linearVelocity writes
 * through static wrappers that also receive the Character. The wrappers store their arguments in
 * that character's frame and then perform the same Rigidbody operation. Callers register a frame
 * with Watch and remove it with Forget; all hooks share the static Watched map.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TameMate.SoldaVia
{
    public static class NativeMotionTrace0739
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("TameMate Native Motion");
        /// <summary>
        /// Holds one frame per character; calling Watch again for the same character replaces its
        /// frame.
        /// </summary>
        private static readonly Dictionary<Character, NativeMotionFrame0739> Watched = new Dictionary<Character, NativeMotionFrame0739>();
        /// <summary>
        /// These readers are compiled once, when the class initialises, so Before can read the
        /// private fields without reflection on every step.
        /// </summary>
        private static readonly Func<Character, Vector3> Root = ReadVector("m_rootMotion");
        private static readonly Func<Character, Vector3> Push = ReadVector("m_pushForce");
        private static bool ready;

        /// <summary>
        /// Builds and compiles the lambda c =&gt; c.&lt;field&gt; for a Character field found by
        /// name.
        /// </summary>
        private static Func<Character, Vector3> ReadVector(string field)
        {
            var c = Expression.Parameter(typeof(Character), "c");
            return Expression
                .Lambda<Func<Character, Vector3>>(Expression.Field(c, AccessTools.Field(typeof(Character), field)), c)
                .Compile();
        }

        /// <summary>
        /// The bool cast is Unity's liveness check, so destroyed characters and null frames are
        /// never registered.
        /// </summary>
        public static void Watch(Character c, NativeMotionFrame0739 frame) { if ((bool)c && frame != null) Watched[c] = frame; }

        public static void Ready()
        {
            // The flag limits the log line to the first successful rewrite, even if the transpiler
            // runs again.
            if (ready) return; ready = true;
            Log.LogInfo("0.7.45 native motion trace: one force call and two velocity write sites instrumented; original arguments preserved.");
        }

        /// <summary>
        /// Returns "missing" or "none", or up to 16 entries of the form name/TypeName joined by " |
        /// ". Destroyed entries are skipped but still count toward the 16.
        /// </summary>
        public static string Statuses(Character c)
        {
            SEMan man = c.GetSEMan(); if (man == null) return "missing";
            List<StatusEffect> all = man.GetStatusEffects(); if (all.Count == 0) return "none";
            var b = new System.Text.StringBuilder();
            for (int i = 0; i < all.Count && i < 16; i++)
            {
                StatusEffect e = all[i]; if (!(bool)e) continue;
                if (b.Length > 0) b.Append(" | "); b.Append(((UnityEngine.Object)e).name).Append('/').Append(e.GetType().Name);
            }
            return b.ToString();
        }

        public static void Forget(Character c, NativeMotionFrame0739 frame)
        {
            // ReferenceEquals is used instead of Unity's bool check, so a destroyed character can
            // still be removed from the map.
            if (ReferenceEquals(c, null)) return;
            // Removes the entry only if it still holds the caller's frame, so an older owner
            // cannot unregister a newer frame.
            NativeMotionFrame0739 found; if (Watched.TryGetValue(c, out found) && ReferenceEquals(found, frame)) Watched.Remove(c);
        }

        public static void Before(Character c)
        {
            NativeMotionFrame0739 f; if (Watched.Count == 0 || !Watched.TryGetValue(c, out f)) return;
            // The seen flags and captured values are reset on every step, so after After they
            // describe only this UpdateWalking call.
            f.Steps++; f.AttachedBefore = c.IsAttached(); f.RootMotion = Root(c); f.Push = Push(c); f.ForceSeen = f.WriteSeen = false;
            f.Impulse = f.VelocityWrite = Vector3.zero; f.Before = (bool)f.Body ? f.Body.linearVelocity : Vector3.zero;
        }

        public static void After(Character c)
        {
            NativeMotionFrame0739 f; if (Watched.Count == 0 || !Watched.TryGetValue(c, out f)) return;
            f.AttachedAfter = c.IsAttached(); f.After = (bool)f.Body ? f.Body.linearVelocity : Vector3.zero;
        }

        /// <summary>
        /// The parameter order matches the evaluation stack at the rewritten call: body, impulse
        /// and mode are already pushed, and the inserted Ldarg_0 adds the Character last. The force
        /// is applied whether or not the character is watched.
        /// </summary>
        public static void AddForce(Rigidbody body, Vector3 impulse, ForceMode mode, Character c)
        {
            NativeMotionFrame0739 f;
            if (Watched.Count > 0 && Watched.TryGetValue(c, out f))
            {
                f.ForceSeen = true; f.Impulse = impulse; f.Mode = mode; f.ForceBodyMatches = ReferenceEquals(f.Body, body);
            }
            body.AddForce(impulse, mode);
        }

        /// <summary>
        /// Follows the same stack layout as AddForce, and always assigns the velocity.
        /// </summary>
        public static void SetVelocity(Rigidbody body, Vector3 velocity, Character c)
        {
            NativeMotionFrame0739 f;
            if (Watched.Count > 0 && Watched.TryGetValue(c, out f))
            {
                f.WriteSeen = true; f.VelocityWrite = velocity; f.WriteBodyMatches = ReferenceEquals(f.Body, body);
            }
            body.linearVelocity = velocity;
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateWalking")]
    internal static class NativeWalkingTracePatch0739
    {
        [HarmonyPrefix] private static void Prefix(Character __instance) { NativeMotionTrace0739.Before(__instance); }
        [HarmonyPostfix] private static void Postfix(Character __instance) { NativeMotionTrace0739.After(__instance); }

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
        {
            // These are the exact Rigidbody methods whose call sites get redirected.
            MethodInfo add = AccessTools.Method(typeof(Rigidbody), "AddForce", new[] { typeof(Vector3), typeof(ForceMode) });
            MethodInfo set = AccessTools.Method(typeof(Rigidbody), "set_linearVelocity", new[] { typeof(Vector3) });
            int forces = 0, writes = 0;
            foreach (CodeInstruction x in source)
            {
                MethodInfo replacement = null;
                if (object.Equals(x.operand, add)) { replacement = AccessTools.Method(typeof(NativeMotionTrace0739), "AddForce"); forces++; }
                else if (object.Equals(x.operand, set)) { replacement = AccessTools.Method(typeof(NativeMotionTrace0739), "SetVelocity"); writes++; }
                if (replacement != null)
                {
                    // The Character is loaded just before the call so it becomes the last
                    // argument. Branch labels move onto this load; otherwise a jump to the call
                    // would skip it and leave the stack one argument short.
                    yield return new CodeInstruction(OpCodes.Ldarg_0) { labels = new List<Label>(x.labels) };
                    x.labels.Clear();
                    // The instance callvirt becomes a plain call because the wrappers are static.
                    x.opcode = OpCodes.Call;
                    x.operand = replacement;
                }
                yield return x;
            }
            // This check runs only after every instruction has been yielded. If the method does
            // not contain exactly one AddForce and two velocity writes, the exception propagates
            // out of patching and Ready is never logged.
            if (forces != 1 || writes != 2) throw new InvalidOperationException("TameMate native walking trace: installed movement calls changed; refusing ambiguous tracing.");
            NativeMotionTrace0739.Ready();
        }
    }
}

/*
 * Queues up to sixteen tips and hands them one at a time to Valheim's Raven helper, then keeps
 * them readable longer. Queue creates a persistent host object on first use and versions the key
 * through AdvicePolicy. It drops tips that were already seen or are already pending, and starts a
 * repeating Deliver every three seconds. Deliver registers the head tip as a Raven temp text,
 * forces it to spawn first, and asks the Raven to check spawning; it removes the tip once the
 * player has seen it, and stops the timer when the queue is empty. The Say patch lengthens the
 * dialog only for texts whose key starts with "tamemate", and the MessageHud transpiler routes a
 * 4-second constant through WelcomeDuration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TameMate.SoldaVia
{
    // Queued, paced TameMate guidance delivered through Valheim's own Raven.
    public sealed class AdviceFeature : MonoBehaviour
    {
        private static AdviceFeature instance;
        /// <summary>
        /// Reflection handles into Raven's private members. Any of them may be null if the member
        /// is absent, and each place that uses one checks for that first.
        /// </summary>
        private static readonly FieldInfo RavenInstance = AccessTools.Field(typeof(Raven), "m_instance");
        private static readonly FieldInfo TempTexts = AccessTools.Field(typeof(Raven), "m_tempTexts");
        private static readonly FieldInfo CurrentText = AccessTools.Field(typeof(Raven), "m_currentText");
        private static readonly MethodInfo CheckSpawn = AccessTools.Method(typeof(Raven), "CheckSpawn");
        private static readonly FieldInfo DialogTime = AccessTools.Field(typeof(Raven), "m_longDialogVisibleTime");
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("TameMate Advice");
        /// <summary>
        /// First-in first-out queue: the head is pending[0]. Queue caps it at 16 entries.
        /// </summary>
        private readonly List<Advice> pending = new List<Advice>();

        private sealed class Advice
        {
            public string Key, Topic, Text, Label;
            /// <summary>
            /// Set once the tip's entry has been found in Raven's temp-text list and promoted.
            /// Later ticks then skip re-adding it and only repeat the spawn check.
            /// </summary>
            public bool Added;
        }

        public static void Queue(string key, string topic, string text, string label)
        {
            // Null or empty keys are ignored before any host object is created.
            if (string.IsNullOrEmpty(key)) return;
            if (instance == null)
            {
                GameObject host = new GameObject("TameMate Advice Queue");
                UnityEngine.Object.DontDestroyOnLoad(host);
                instance = host.AddComponent<AdviceFeature>();
            }
            // Dedup and the seen check both use the versioned key, so "tamemate_guide" is stored
            // and compared as "tamemate_guide_070".
            string stableKey = AdvicePolicy.Key(key);
            Player localPlayer = Player.m_localPlayer;
            // With no local player yet, the seen check is skipped here; Deliver repeats it once a
            // player exists.
            if (localPlayer != null && localPlayer.HaveSeenTutorial(stableKey)) return;
            foreach (Advice it in instance.pending) if (it.Key == stableKey) return;
            if (instance.pending.Count >= 16) { Log.LogWarning("Advice queue full; tip not accepted: " + key); return; }
            instance.pending.Add(new Advice { Key = stableKey, Topic = AdvicePolicy.Topic(topic), Text = AdvicePresentation0737.Clean(AdvicePolicy.Text(key, text)), Label = label });
            // The first Deliver runs 3 s after queuing and then every 3 s. The IsInvoking check
            // keeps a later Queue call from stacking a second repeating timer.
            if (!instance.IsInvoking("Deliver")) instance.InvokeRepeating("Deliver", 3f, 3f);
        }

        private void Deliver()
        {
            Player player = Player.m_localPlayer;
            // With no player, or a dead one, this tick is skipped but the timer keeps running, so
            // tips wait.
            if (player == null || player.IsDead()) return;
            // The timer stops on an empty queue; the next Queue call restarts it.
            if (pending.Count == 0) { CancelInvoke("Deliver"); return; }

            try
            {
                Advice advice = pending[0];
                // A tip that was already read is removed, and the next tip waits for the following
                // tick.
                if (player.HaveSeenTutorial(advice.Key)) { pending.RemoveAt(0); return; }

                if (!advice.Added)
                {
                    Raven.AddTempText(advice.Key, advice.Topic, advice.Text, advice.Label, false);
                    IEnumerable texts = TempTexts == null ? null : TempTexts.GetValue(null) as IEnumerable;
                    if (texts == null) return;

                    object entry = null;
                    // Finds the entry by key in Raven's static temp-text list. It then forces
                    // m_alwaysSpawn and priority 150 so this entry is picked over other texts.
                    foreach (object candidate in texts)
                    {
                        Traverse source = Traverse.Create(candidate);
                        if (source.Field("m_key").GetValue<string>() != advice.Key) continue;
                        source.Field("m_alwaysSpawn").SetValue(true);
                        source.Field("m_priority").SetValue(150);
                        entry = candidate;
                        advice.Added = true;
                        break;
                    }

                    IList ordered = texts as IList;
                    // Moves the found entry to index 0 when it is not already first. This happens
                    // only if the list implements IList.
                    if (entry != null && ordered != null && ordered.IndexOf(entry) > 0)
                    {
                        ordered.Remove(entry);
                        ordered.Insert(0, entry);
                    }
                    if (advice.Added) Log.LogInfo("Advice queued for reading: " + advice.Key);
                }

                Raven raven = RavenInstance == null ? null : RavenInstance.GetValue(null) as Raven;
                // Asks the Raven to evaluate spawning now. The tip stays at the head until
                // HaveSeenTutorial reports it, so this is retried on every tick.
                if (raven != null && advice.Added && CheckSpawn != null) CheckSpawn.Invoke(raven, null);
            }
            catch (Exception ex)
            {
                // Any failure stops the timer. Remaining tips stay queued until the next Queue
                // call restarts delivery.
                CancelInvoke("Deliver");
                Log.LogWarning("Advice delivery stopped: " + ex.Message);
            }
        }

        internal static bool IsOurCurrentAdvice(Raven raven)
        {
            object current = CurrentText == null ? null : CurrentText.GetValue(raven);
            string key = current == null ? null : Traverse.Create(current).Field("m_key").GetValue<string>();
            // Case-insensitive prefix match. It covers versioned keys such as
            // "tamemate_dungeon_rescue_070", and also any other Raven text whose key begins with
            // "tamemate".
            return key != null && key.StartsWith("tamemate", StringComparison.OrdinalIgnoreCase);
        }

        // A message screen is presentation, not a game action: long guidance is read,
        // while normal Valheim Ravens remain untouched, and the native timer is always restored.
        internal static float BeginLongDialog(Raven raven)
        {
            if (DialogTime == null) return -1f;
            // Returns the previous visible time so EndLongDialog can restore it; -1 means nothing
            // was changed. Example: an old value of 20 becomes 45 and 20 is returned, while an old
            // value of 60 stays 60.
            float old = (float)DialogTime.GetValue(raven);
            DialogTime.SetValue(raven, Math.Max(old, 45f));
            return old;
        }

        internal static void EndLongDialog(Raven raven, float old)
        {
            // A negative value means BeginLongDialog left the field alone, so there is nothing to
            // restore.
            if (old >= 0f && DialogTime != null) DialogTime.SetValue(raven, old);
        }

        // The welcome is presentation, not an action: give it a generous reading time.
        public static float WelcomeDuration(float original, string text)
        {
            // Gives 12 seconds only when the message contains the localized welcome prefix.
            // Otherwise it returns the original duration, which is 4 when called from the
            // transpiler.
            return text != null && text.Contains(ModLanguage.Text("Bienvenido a TameMate ")) ? 12f : original;
        }
    }

    [HarmonyPatch(typeof(Raven), "Say")]
    internal static class AdviceReadingTime
    {
        private static void Prefix(Raven __instance, ref bool longTimeout, out float __state)
        {
            // -1 tells Postfix that nothing was changed, so its restore does nothing.
            __state = -1f;
            if (!AdviceFeature.IsOurCurrentAdvice(__instance)) return;
            // Forces the long-timeout path and at least 45 s of visible time for this call only;
            // Postfix puts the old time back.
            longTimeout = true;
            __state = AdviceFeature.BeginLongDialog(__instance);
        }

        private static void Postfix(Raven __instance, float __state)
        {
            AdviceFeature.EndLongDialog(__instance, __state);
        }
    }

    [HarmonyPatch(typeof(MessageHud), "ShowMessage")]
    internal static class WelcomeReadingTime
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                // Every original instruction is kept. After each ldc.r4 4.0, argument 2 is loaded
                // and passed with the 4 to WelcomeDuration as its text. Each matching constant is
                // wrapped, not just the first.
                yield return instruction;
                if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldc_R4 &&
                    instruction.operand is float && (float)instruction.operand == 4f)
                {
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_2);
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                        AccessTools.Method(typeof(AdviceFeature), "WelcomeDuration"));
                }
            }
        }
    }
}

/*
 * Queues one-off guide tips and feeds them into the Raven helper's private temporary-text list,
 * working on one tip per 3-second tick and then asking Raven to spawn. Queue creates a persistent
 * host on first use, tags and filters each tip through AdvicePolicy, and starts the repeating
 * Deliver tick. Deliver stops itself when the queue is empty or any step throws. The Say prefix
 * and postfix lengthen the dialog time only while the current Raven text has a key starting with
 * "tamemate", then restore the previous value. The MessageHud transpiler routes each 4-second
 * constant through WelcomeDuration.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
namespace TameMate.SoldaVia
{
    /// <summary>Queues fixed native Raven tips; it never rewrites the game's texts.</summary>
    public sealed class AdviceFeature : MonoBehaviour
    {
        /// <summary>
        /// Single host shared by every static Queue call; it is created on first use and survives
        /// scene loads.
        /// </summary>
        private static AdviceFeature instance;
        /// <summary>
        /// FIFO of tips not yet reported as seen; only the head is worked on each tick, and Queue
        /// caps it at 16 entries.
        /// </summary>
        private readonly List<Advice> pending = new List<Advice>();
        /// <summary>
        /// Private Raven members resolved once by reflection; each use below checks for null, so a
        /// missing member disables only the step that needs it.
        /// </summary>
        private static readonly FieldInfo RavenInstance = AccessTools.Field(typeof(Raven), "m_instance");
        private static readonly FieldInfo TempTexts = AccessTools.Field(typeof(Raven), "m_tempTexts");
        private static readonly FieldInfo CurrentText = AccessTools.Field(typeof(Raven), "m_currentText");
        private static readonly MethodInfo CheckSpawn = AccessTools.Method(typeof(Raven), "CheckSpawn");
        private static readonly FieldInfo DialogTime = AccessTools.Field(typeof(Raven), "m_longDialogVisibleTime");
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("TameMate Advice");

        private sealed class Advice
        {
            public string Key, Topic, Text, Label;
            /// <summary>
            /// Set once the entry is found in Raven's list and boosted, so later ticks only retry
            /// the spawn instead of adding the text again.
            /// </summary>
            public bool Added;
        }

        /// <summary>Enqueue a fixed native tip without blocking or rewriting another mod.</summary>
        public static void Queue(string key, string topic, string text, string label)
        {
            // Empty or null keys are dropped before the host is even created.
            if (string.IsNullOrEmpty(key)) return;
            if (instance == null)
            {
                GameObject host = new GameObject("TameMate Advice Queue");
                DontDestroyOnLoad(host); instance = host.AddComponent<AdviceFeature>();
            }
            // All later checks use the tagged key, e.g. "tamemate_duel_tame" becomes
            // "tamemate_duel_tame_070".
            string taggedKey = AdvicePolicy.Key(key);
            Player player = Player.m_localPlayer;
            // With no local player yet, the seen check is left to Deliver.
            if (player != null && player.HaveSeenTutorial(taggedKey)) return;
            // A duplicate tagged key is ignored silently, keeping the first queued text.
            foreach (Advice item in instance.pending) if (item.Key == taggedKey) return;
            if (instance.pending.Count >= 16) { Log.LogWarning("Advice queue full; tip not accepted: " + key); return; }
            instance.pending.Add(new Advice {
                Key = taggedKey,
                Topic = AdvicePolicy.Topic(topic),
                Text = AdvicePolicy.Text(key, text),
                Label = label
            });
            // Starting only when not already invoking keeps a single 3 s repeat; the first
            // delivery happens 3 s after queuing.
            if (!instance.IsInvoking("Deliver")) instance.InvokeRepeating("Deliver", 3f, 3f);
        }

        private void Deliver()
        {
            Player player = Player.m_localPlayer;
            // The tick waits while there is no living local player, without consuming the queue.
            if (player == null || player.IsDead()) return;
            // Stopping here is enough because the next Queue call restarts the repeat.
            if (pending.Count == 0) { CancelInvoke("Deliver"); return; }
            try
            {
                Advice advice = pending[0];
                // Tips already seen are dropped one per tick, so the next tip waits for the
                // following tick.
                if (player.HaveSeenTutorial(advice.Key)) { pending.RemoveAt(0); return; }
                if (!advice.Added)
                {
                    // Until the entry is found and marked Added, each tick calls AddTempText
                    // again.
                    Raven.AddTempText(advice.Key, advice.Topic, advice.Text, advice.Label, false);
                    // The field is read with a null target, treating the temporary-text list as
                    // static.
                    IEnumerable entries = TempTexts == null ? null : TempTexts.GetValue(null) as IEnumerable;
                    if (entries == null) return;
                    object added = null;
                    foreach (object entry in entries)
                    {
                        Traverse traverse = Traverse.Create(entry);
                        if (traverse.Field("m_key").GetValue<string>() != advice.Key) continue;
                        // AddTempText deliberately defaults always-spawn false and
                        // priority zero; TameMate tips are fixed user guidance.
                        traverse.Field("m_alwaysSpawn").SetValue(true);
                        traverse.Field("m_priority").SetValue(150);
                        added = entry; advice.Added = true; break;
                    }
                    IList listEntries = entries as IList;
                    // IndexOf > 0 moves the tip to the head only when it is present and not
                    // already first.
                    if (added != null && listEntries != null && listEntries.IndexOf(added) > 0)
                    { listEntries.Remove(added); listEntries.Insert(0, added); }
                    if (advice.Added) Log.LogInfo("Advice queued for reading: " + advice.Key);
                }
                Raven raven = RavenInstance == null ? null : RavenInstance.GetValue(null) as Raven;
                // The tip stays at pending[0] until HaveSeenTutorial reports it, so the spawn
                // attempt repeats every tick until then.
                if (raven != null && advice.Added && CheckSpawn != null) CheckSpawn.Invoke(raven, null);
            }
            catch (System.Exception exception)
            {
                // Any exception halts the repeat but keeps the queue; the next Queue call starts
                // it again.
                CancelInvoke("Deliver");
                Log.LogWarning("Advice delivery stopped: " + exception.Message);
            }
        }


        /// <summary>True only while native Raven is displaying a TameMate tip.</summary>
        internal static bool IsOurCurrentAdvice(Raven raven)
        {
            object text = CurrentText == null ? null : CurrentText.GetValue(raven);
            string key = text == null ? null : Traverse.Create(text).Field("m_key").GetValue<string>();
            // Ordinal prefix test, so any key beginning with "tamemate" counts, with or without
            // the tag suffix.
            return key != null && key.StartsWith("tamemate", System.StringComparison.Ordinal);
        }

        /// <summary>Give our tutorials their full length while leaving the game global alone.
        /// Returns the native timer so arbitrary third-party tutorials are never shortened.</summary>
        internal static float BeginLongDialog(Raven raven)
        {
            // -1 means nothing was changed, and EndLongDialog then leaves the field alone.
            if (DialogTime == null) return -1f;
            float old = (float)DialogTime.GetValue(raven);
            // Max only raises the time: 30 becomes 45, while 60 stays 60.
            DialogTime.SetValue(raven, System.Math.Max(old, 45f));
            return old;
        }

        internal static void EndLongDialog(Raven raven, float old)
        {
            // Restores only a real value returned by BeginLongDialog.
            if (old >= 0f && DialogTime != null) DialogTime.SetValue(raven, old);
        }

        /// <summary>Hold native Valheim welcome text for 12 s and release it immediately after them.</summary>
        public static float WelcomeDuration(float original, string text)
        {
            // Any other message passes its original duration through, e.g. 4 stays 4.
            return text != null && text.Contains("Bienvenido a TameMate ") ? 12f : original;
        }
    }

    /// <summary>Temporarily lets our native advice text select its longer pause.</summary>
    [HarmonyPatch(typeof(Raven), "Say")]
    internal static class AdviceReadingTime
    {
        private static void Prefix(Raven __instance, ref bool longTimeout, out float __state)
        {
            // The -1 default makes the Postfix restore a no-op for texts that are not tips.
            __state = -1f;
            if (!AdviceFeature.IsOurCurrentAdvice(__instance)) return;
            longTimeout = true;
            __state = AdviceFeature.BeginLongDialog(__instance);
        }
        /// <summary>
        /// Runs after Say, putting back the timer that the Prefix raised.
        /// </summary>
        private static void Postfix(Raven __instance, float __state) { AdviceFeature.EndLongDialog(__instance, __state); }
    }

    /// <summary>Native welcome: keep it for 12 seconds, preserve its original visual tail.</summary>
    [HarmonyPatch(typeof(MessageHud), "ShowMessage")]
    internal static class WelcomeReadingTime
    {
        /// <summary>
        /// After every ldc.r4 4.0 in the method, it pushes argument 2 and calls
        /// WelcomeDuration(float, string), which leaves either 4 or 12 on the stack in place of the
        /// constant.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                if (instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float
                    && (float)instruction.operand == 4f)
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_2);
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(AdviceFeature), "WelcomeDuration"));
                }
            }
        }
    }
}

/*
 * Replaces the fixed reanimation threshold inside UndeadSystem.TryReanimateDefeated with a chance
 * chosen from tamed state, night and blood moon, by rewriting that method's IL through Harmony.
 * Install finds the target in the given core assembly and patches it in one call. The
 * CompanionSaddlebagsSync scope hooks become its prefix, postfix and finalizer, and
 * TryReanimateDefeated_Transpiler rewrites the body. The transpiler replaces the local load after
 * Random.value with a call into GetReanimationChanceForCharacter, and redirects the saddlebag
 * transfer call to an adapter. At run time the chance comes from EnvMan's night state and a blood
 * moon flag found by reflection, mapped through the eight-case table in
 * GetReanimationChanceExplicit. Install also adds a prefix to RiderCollisionGuard0739.Restore that
 * clears the guard's state instead of restoring when its creature is gone or dead.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using TameMate.SoldaVia;

namespace TameMate.Lineages
{
    /// <summary>
    /// Reanimation Rebalance & Last Breath Sync.
    /// Sets the reanimation odds of defeated tamed and untamed creatures from night and blood moon state.
    /// Rolled EXACTLY ONCE using the 8-scenario table.
    /// </summary>
    public static class ReanimationSync
    {
        /// <summary>
        /// Set only at the end of Install, after the main Patch call has returned; a repeat call
        /// then returns at once. If Patch throws, the flag stays false and a later Install tries
        /// again.
        /// </summary>
        private static bool s_installed = false;
        /// <summary>
        /// Null until SetLogger is called; while it is null, the three LogDiagnostic helpers write
        /// to UnityEngine.Debug.
        /// </summary>
        private static ManualLogSource s_log;
        /// <summary>
        /// Set by the transpiler only after both the threshold rewrite and the single adapter
        /// redirect succeeded, so IsApplied reports false if any check threw.
        /// </summary>
        private static bool s_transpilerApplied = false;

        public static bool IsApplied => s_transpilerApplied;

        public static void SetLogger(ManualLogSource log)
        {
            s_log = log;
        }

        private static void LogDiagnostic(string message)
        {
            if (s_log != null)
            {
                s_log.LogInfo(message);
            }
            else
            {
                UnityEngine.Debug.Log(message);
            }
        }

        private static void LogDiagnosticWarning(string message)
        {
            if (s_log != null)
            {
                s_log.LogWarning(message);
            }
            else
            {
                UnityEngine.Debug.LogWarning(message);
            }
        }

        private static void LogDiagnosticError(string message)
        {
            if (s_log != null)
            {
                s_log.LogError(message);
            }
            else
            {
                UnityEngine.Debug.LogError(message);
            }
        }

        // ─── Reflection-wired BloodMoonManager Accessor ───
        // Resolved once by reflection; any failure is treated as "no blood moon"
        private static bool s_bloodMoonResolved = false;
        /// <summary>
        /// Stays null when no loaded assembly defines TameMate.BloodMoonManager with a static
        /// IsActive property, and IsBloodMoonActive then returns false from then on.
        /// </summary>
        private static PropertyInfo s_bloodMoonActiveProp = null;

        private static bool IsBloodMoonActive()
        {
            if (!s_bloodMoonResolved)
            {
                // Marked as resolved before the search, so a failed or throwing lookup is never
                // retried, and an assembly loaded after the first call is not seen.
                s_bloodMoonResolved = true;
                try
                {
                    Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                    for (int i = 0; i < assemblies.Length; i++)
                    {
                        // GetType with a full name returns null for assemblies that lack the type,
                        // so the loop moves on; it stops at the first type that has the property.
                        Type bmType = assemblies[i].GetType("TameMate.BloodMoonManager");
                        if (bmType != null)
                        {
                            s_bloodMoonActiveProp = bmType.GetProperty("IsActive", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                            if (s_bloodMoonActiveProp != null) break;
                        }
                    }
                }
                catch { }
            }

            if (s_bloodMoonActiveProp != null)
            {
                try
                {
                    // IsActive is read as a static property, so the target is null. A non-bool
                    // value or a throwing getter lands in the catch and counts as no blood moon.
                    return (bool)s_bloodMoonActiveProp.GetValue(null, null);
                }
                catch { }
            }

            return false;
        }

        public static bool IsTestEnvironment()
        {
            // Strict production policy: test shortcuts do not exist
            return false;
        }

        /// <summary>
        /// Gets the reanimation chance for a given defeated character.
        /// Delegates to GetReanimationChance(bool).
        /// </summary>
        public static float GetReanimationChanceForCharacter(Character c, bool isTamed)
        {
            // Its (Character, bool) signature matches the two arguments the transpiler pushes
            // before calling it; the result comes from GetReanimationChance with isTamed plus the
            // current world state.
            return GetReanimationChance(isTamed);
        }

        /// <summary>
        /// Gets the exact reanimation chance for a defeated entity based on the precision-rebalanced table.
        /// </summary>
        public static float GetReanimationChance(bool isTamed)
        {
            bool isNight = false;
            // A missing EnvMan instance or an exception from IsNight leaves isNight false, so the
            // daytime rows of the table apply.
            try
            {
                isNight = EnvMan.instance != null && EnvMan.IsNight();
            }
            catch { }

            bool isBloodMoon = IsBloodMoonActive();

            return GetReanimationChanceExplicit(isTamed, isNight, isBloodMoon);
        }

        /// <summary>
        /// Explicit case-by-case threshold mapping (pure and deterministic for unit tests).
        /// </summary>
        public static float GetReanimationChanceExplicit(bool isTamed, bool isNight, bool isBloodMoon)
        {
            // Eight fixed outcomes: a blood moon raises each value, night raises it again, and
            // untamed creatures get the larger chance in every case. Example: tamed at night with
            // no blood moon gives 0.02; untamed at night during a blood moon gives 0.10.
            if (isTamed)
            {
                if (isBloodMoon)
                    return isNight ? 0.04f : 0.03f;
                else
                    return isNight ? 0.02f : 0.01f;
            }
            else
            {
                if (isBloodMoon)
                    return isNight ? 0.10f : 0.07f;
                else
                    return isNight ? 0.05f : 0.03f;
            }
        }

        /// <summary>
        /// IL Transpiler for UndeadSystem.TryReanimateDefeated(Character, bool, long, int).
        /// The threshold local loaded right after the UnityEngine.Random.value call is replaced
        /// with a call to GetReanimationChanceForCharacter(arg0, arg1), and the single
        /// CompanionSaddlebags.TransferToReanimated call is redirected to the authorized adapter.
        /// </summary>
        public static IEnumerable<CodeInstruction> TryReanimateDefeated_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Copied into a list so instructions can be found by index and new ones inserted.
            List<CodeInstruction> codes = new List<CodeInstruction>(instructions);

            // 1. Find call UnityEngine.Random::get_value() which is the unique RNG evaluation point
            int randomValueIndex = -1;
            // Only the first call to UnityEngine.Random.get_value is used.
            for (int i = 0; i < codes.Count; i++)
            {
                CodeInstruction code = codes[i];
                if (code.opcode == OpCodes.Call && code.operand is MethodInfo mi)
                {
                    if (mi.DeclaringType == typeof(UnityEngine.Random) && mi.Name == "get_value")
                    {
                        randomValueIndex = i;
                        break;
                    }
                }
            }

            // Also fails when that call is the last instruction, because the next one must be
            // read. A throw here makes the Harmony Patch in Install throw, so none of this rewrite
            // is applied.
            if (randomValueIndex == -1 || randomValueIndex + 1 >= codes.Count)
            {
                string msg = "[ReanimationSync] Transpiler FAILED: call UnityEngine.Random::get_value() not found in TryReanimateDefeated. Patch NOT applied.";
                LogDiagnosticError(msg);
                throw new NotSupportedException(msg);
            }

            // 2. Locate the ldloc instruction after Random.value (num threshold variable load)
            CodeInstruction ldlocThresholdInstruction = codes[randomValueIndex + 1];
            // Every ldloc form is accepted: the general and short forms, which carry an operand,
            // and the four fixed-index forms.
            if (ldlocThresholdInstruction.opcode != OpCodes.Ldloc && 
                ldlocThresholdInstruction.opcode != OpCodes.Ldloc_S &&
                ldlocThresholdInstruction.opcode != OpCodes.Ldloc_0 &&
                ldlocThresholdInstruction.opcode != OpCodes.Ldloc_1 &&
                ldlocThresholdInstruction.opcode != OpCodes.Ldloc_2 &&
                ldlocThresholdInstruction.opcode != OpCodes.Ldloc_3)
            {
                string msg = $"[ReanimationSync] Transpiler FAILED: Instruction after Random::get_value() is not ldloc (found {ldlocThresholdInstruction.opcode}). Patch NOT applied.";
                LogDiagnosticError(msg);
                throw new NotSupportedException(msg);
            }

            // 3. Get the calculation method
            MethodInfo calcMethod = AccessTools.Method(typeof(ReanimationSync), nameof(GetReanimationChanceForCharacter), new Type[] { typeof(Character), typeof(bool) });
            if (calcMethod == null)
            {
                calcMethod = AccessTools.Method(typeof(ReanimationSync), nameof(GetReanimationChance), new Type[] { typeof(bool) });
            }
            if (calcMethod == null)
            {
                string msg = "[ReanimationSync] Transpiler FAILED: ReanimationSync.GetReanimationChanceForCharacter method not found.";
                LogDiagnosticError(msg);
                throw new NotSupportedException(msg);
            }

            // 4. Replace the ldloc operand with a call to our precise calculation method
            ldlocThresholdInstruction.opcode = OpCodes.Ldarg_0;
            ldlocThresholdInstruction.operand = null;

            // Insert our precise ldarg.1 and call instructions after randomValueIndex + 1
            codes.Insert(randomValueIndex + 2, new CodeInstruction(OpCodes.Ldarg_1, null));
            codes.Insert(randomValueIndex + 3, new CodeInstruction(OpCodes.Call, calcMethod));

            // A null adapter does not stop the transpiler here; it causes a throw only once a
            // matching transfer call is found.
            MethodInfo adapter = AccessTools.Method(typeof(CompanionSaddlebagsSync),
                "AuthorizedReanimationTransfer");
            int deliverySites = 0;
            // Each plain Call to a void
            // TameMate.CompanionSaddlebags.TransferToReanimated(Character, Character) gets the
            // adapter as its target, keeping the two Character arguments already on the stack. A
            // call by that name with any other shape aborts the patch.
            foreach (var code in codes)
            {
                var called = code.operand as MethodInfo;
                if (code.opcode != OpCodes.Call || called == null || called.DeclaringType == null ||
                    called.DeclaringType.FullName != "TameMate.CompanionSaddlebags" ||
                    called.Name != "TransferToReanimated") continue;
                var parameters = called.GetParameters();
                if (called.ReturnType != typeof(void) || parameters.Length != 2 ||
                    parameters[0].ParameterType != typeof(Character) ||
                    parameters[1].ParameterType != typeof(Character) || adapter == null)
                    throw new NotSupportedException(
                        "Unrecognized reanimation delivery call signature; adapter not installed.");
                code.operand = adapter;
                deliverySites++;
            }
            // Zero matches and several matches both abort, so the rewrite is returned only when
            // exactly one transfer site was redirected.
            if (deliverySites != 1)
                throw new NotSupportedException(
                    "Expected exactly one frozen reanimation transfer site; adapter not installed.");

            s_transpilerApplied = true;
            LogDiagnostic("[ReanimationSync] Transpiler SUCCESS: Replaced probability threshold with exact 8-scenario table and targeted companion evaluation. Single RNG roll guaranteed.");

            return codes;
        }

        public static void Install(Harmony harmony, Assembly coreAssembly)
        {
            if (s_installed)
            {
                return;
            }

            // A missing type or method is logged and Install returns without setting s_installed,
            // so it can be called again.
            Type udType = coreAssembly.GetType("TameMate.UndeadSystem");
            if (udType == null)
            {
                LogDiagnosticError("[ReanimationSync] UndeadSystem type not found in core assembly.");
                return;
            }

            MethodInfo original = AccessTools.Method(
                udType,
                "TryReanimateDefeated",
                new Type[] { typeof(Character), typeof(bool), typeof(long), typeof(int) });

            if (original == null)
            {
                LogDiagnosticError("[ReanimationSync] TryReanimateDefeated method not found on UndeadSystem.");
                return;
            }

            MethodInfo transpilerMethod = AccessTools.Method(typeof(ReanimationSync), nameof(TryReanimateDefeated_Transpiler));
            if (transpilerMethod == null)
            {
                LogDiagnosticError("[ReanimationSync] TryReanimateDefeated_Transpiler method not found.");
                return;
            }

            // Delivery scope hooks wrap exactly this reanimation attempt;
            // without all three the patch is not installed.
            MethodInfo beginScope = AccessTools.Method(typeof(CompanionSaddlebagsSync),
                "BeginDeliveryReanimationScope");
            MethodInfo completeScope = AccessTools.Method(typeof(CompanionSaddlebagsSync),
                "CompleteDeliveryReanimationScope");
            MethodInfo endScope = AccessTools.Method(typeof(CompanionSaddlebagsSync),
                "EndDeliveryReanimationScope");
            // Unlike the lookups above, a missing hook throws instead of returning, and the
            // exception leaves Install to its caller.
            if (beginScope == null || completeScope == null || endScope == null)
                throw new NotSupportedException(
                    "Prior-delivery scope hooks unavailable; adapter not installed.");

            // One Patch call applies all four parts together. Harmony runs the prefix before the
            // body, the postfix after a normal return and the finalizer even when the body throws,
            // while the transpiler runs now, during patching. A NotSupportedException from the
            // transpiler propagates from here, leaving both flags false.
            harmony.Patch(
                original,
                prefix: new HarmonyMethod(beginScope),
                postfix: new HarmonyMethod(completeScope),
                transpiler: new HarmonyMethod(transpilerMethod),
                finalizer: new HarmonyMethod(endScope));

            // A failure here is only logged; the reanimation patch above stays in place and
            // installation still counts as done.
            try { CompanionSaddlebagsSync.InstallDefinitiveDeathAdapter(harmony, coreAssembly, original); }
            catch (Exception e)
            { LogDiagnosticError("[A-01M.4] Definitive drops remain blocked: " + e.Message); }

            s_installed = true;
            LogDiagnostic("[ReanimationSync] Successfully installed TryReanimateDefeated Transpiler.");

            // ─── SoldaVia RiderCollisionGuard0739 Restore Protector ───
            try
            {
                // TypeByName searches the loaded assemblies. When the guard type or its Restore
                // method is absent, the protector is not installed, and any exception is reduced
                // to a warning.
                Type guardType = AccessTools.TypeByName("TameMate.SoldaVia.RiderCollisionGuard0739");
                if (guardType != null)
                {
                    MethodInfo restoreMethod = AccessTools.Method(guardType, "Restore");
                    if (restoreMethod != null)
                    {
                        MethodInfo prefixMethod = AccessTools.Method(typeof(ReanimationSync), nameof(RiderCollisionGuard_Restore_Prefix));
                        harmony.Patch(restoreMethod, prefix: new HarmonyMethod(prefixMethod));
                        LogDiagnostic("[ReanimationSync] Successfully installed RiderCollisionGuard mount death crash protection.");
                    }
                }
            }
            catch (Exception gex)
            {
                LogDiagnosticWarning("[ReanimationSync] RiderCollisionGuard patch skipped: " + gex.Message);
            }
        }

        /// <summary>
        /// Harmony prefix: returning false skips Restore, returning true lets it run. A missing
        /// creature field gives a null mount, which takes the skip path.
        /// </summary>
        public static bool RiderCollisionGuard_Restore_Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;
            try
            {
                Type t = __instance.GetType();
                FieldInfo creatureField = AccessTools.Field(t, "creature");
                // A creature field holding something other than a Character throws on the cast;
                // the catch then logs a warning and lets Restore run.
                Character mount = creatureField != null ? (Character)creatureField.GetValue(__instance) : null;
                
                // If the mount is null, destroyed, or dead,
                // neutralize the guard state safely WITHOUT calling the original Restore!
                if (mount == null || mount.IsDead() || mount.gameObject == null)
                {
                    // Clears whatever list the pairs field holds, nulls the rider reference and
                    // calls SetActive(false) on the probe object. Each step is skipped if its
                    // field or value is missing.
                    FieldInfo pairsField = AccessTools.Field(t, "pairs");
                    if (pairsField != null)
                    {
                        var pairsList = pairsField.GetValue(__instance) as System.Collections.IList;
                        if (pairsList != null)
                        {
                            pairsList.Clear();
                        }
                    }

                    FieldInfo riderField = AccessTools.Field(t, "rider");
                    if (riderField != null)
                    {
                        riderField.SetValue(__instance, null);
                    }

                    FieldInfo probeField = AccessTools.Field(t, "probe");
                    if (probeField != null)
                    {
                        var probeObj = probeField.GetValue(__instance);
                        if (probeObj != null)
                        {
                            MethodInfo setActiveMethod = AccessTools.Method(probeObj.GetType(), "SetActive", new Type[] { typeof(bool) });
                            if (setActiveMethod != null)
                            {
                                setActiveMethod.Invoke(probeObj, new object[] { false });
                            }
                        }
                    }

                    return false; // Skip original Restore() completely!
                }
            }
            catch (Exception ex)
            {
                LogDiagnosticWarning("[ReanimationSync] RiderCollisionGuard safe restore fallback: " + ex.Message);
            }
            // Reached for a live mount and after a caught exception; both let the original Restore
            // run.
            return true;
        }


        public static bool TryInstallServerDevcommandsBypass(Harmony harmonyInstance = null)
        {
            return false;
        }
    }
}

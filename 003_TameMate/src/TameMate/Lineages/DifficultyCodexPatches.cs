/*
 * Redirects the core difficulty flow to the codex by patching members found by exact name and
 * signature. Install must run first: it patches the two required DifficultyManager methods, then
 * the optional Current getter, guidebook Update, GlobalBalance.MayWriteExternal and zone-resync
 * hooks, and sets IsFullyInstalled only at the very end. Every prefix and postfix checks that
 * flag, so until then each lets the original run unchanged. If a required member is missing or
 * patching throws, this Harmony instance is unpatched and the exception reaches the caller.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// Harmony-based subsystem patches for the Advanced Difficulty / Experience Modifier Codex.
    /// Uses exact string matching via AccessTools.Method/Field and fails installation atomically
    /// if any method cannot be resolved, preventing integration corruption.
    /// </summary>
    public static class DifficultyCodexPatches
    {
        public static bool SuppressLegacyApply = false;

        /// <summary>
        /// Gate read by every hook in this class; it is true only between the end of a successful
        /// Install and the next Install call or failure, and the private setter keeps other classes
        /// from changing it.
        /// </summary>
        public static bool IsFullyInstalled
        {
            get { return s_isFullyInstalled; }
            private set { s_isFullyInstalled = value; }
        }

        private static bool s_isFullyInstalled = false;
        /// <summary>
        /// Cached by Install for the F11 branch of GuidebookUpdatePrefix; it stays null when the
        /// guidebook type or its Close method cannot be found, and that branch then closes only the
        /// codex.
        /// </summary>
        private static MethodInfo s_guidebookCloseMethod = null;

        /// <summary>
        /// Atomically installs the subsystem patches. If any exact method signature is missing,
        /// rolls back the patches and rethrows so the caller can keep the mod initialized with degraded
        /// functionality (avoiding script corruption or invasive reflection hooks).
        /// </summary>
        public static void Install(Harmony harmony, Assembly coreAssembly)
        {
            // Cleared before anything is patched, so a repeated or failing Install never leaves
            // the flag set, and hooks that go live during installation pass through to the
            // originals.
            IsFullyInstalled = false;
            if (harmony == null) throw new ArgumentNullException("harmony");
            if (coreAssembly == null) throw new ArgumentNullException("coreAssembly");

            // Progress flags that feed the final check and the success log line; the optional
            // getter and zone hooks are not tracked here.
            bool setDiffPatched = false;
            bool applyPresetPatched = false;
            bool guidebookPatched = false;
            bool mayWritePatched = false;

            try
            {
                // 1. DifficultyManager.SetDifficulty(GameDifficulty, bool)
                var dmType = coreAssembly.GetType("TameMate.DifficultyManager");
                if (dmType == null) throw new InvalidOperationException("Type 'TameMate.DifficultyManager' not found in core assembly.");

                // Looked up in the core assembly first, then by full name across loaded assemblies
                // as a fallback.
                var gdType = coreAssembly.GetType("TameMate.GameDifficulty");
                if (gdType == null) gdType = HarmonyLib.AccessTools.TypeByName("TameMate.GameDifficulty");
                if (gdType == null) throw new InvalidOperationException("Type 'TameMate.GameDifficulty' not found.");

                // The parameter array makes the match exact, so an overload with different
                // parameters is not picked up and the lookup returns null instead.
                var setDiffMethod = HarmonyLib.AccessTools.Method(dmType, "SetDifficulty", new Type[] { gdType, typeof(bool) });
                if (setDiffMethod == null) throw new MissingMethodException("Method 'DifficultyManager.SetDifficulty(GameDifficulty, bool)' not found.");

                var prefix1 = HarmonyLib.AccessTools.Method(typeof(DifficultyCodexPatches), "SetDifficultyPrefix");
                // The patch is active as soon as this returns, but because IsFullyInstalled is
                // still false the prefix returns true and the original keeps running until
                // installation completes.
                harmony.Patch(setDiffMethod, new HarmonyMethod(prefix1));
                setDiffPatched = true;
                if (DifficultyCodexGui.Log != null) DifficultyCodexGui.Log.LogInfo("[DifficultyCodexPatches] SetDifficultyPrefix patched successfully with exact signature (preset, notifyPlayer).");

                // 2. DifficultyManager.ApplyDifficultyPreset(GameDifficulty, bool)
                var applyPresetMethod = HarmonyLib.AccessTools.Method(dmType, "ApplyDifficultyPreset", new Type[] { gdType, typeof(bool) });
                if (applyPresetMethod == null) throw new MissingMethodException("Method 'DifficultyManager.ApplyDifficultyPreset(GameDifficulty, bool)' not found.");

                var prefix2 = HarmonyLib.AccessTools.Method(typeof(DifficultyCodexPatches), "ApplyDifficultyPresetPrefix");
                harmony.Patch(applyPresetMethod, new HarmonyMethod(prefix2));
                applyPresetPatched = true;
                if (DifficultyCodexGui.Log != null) DifficultyCodexGui.Log.LogInfo("[DifficultyCodexPatches] ApplyDifficultyPresetPrefix patched successfully with exact signature (preset, notifyPlayer).");

                // 2.1 DifficultyManager.get_Current() authority override
                var currentGetter = HarmonyLib.AccessTools.PropertyGetter(dmType, "Current") ?? HarmonyLib.AccessTools.Method(dmType, "get_Current");
                if (currentGetter != null)
                {
                    var prefixCurrent = HarmonyLib.AccessTools.Method(typeof(DifficultyCodexPatches), "GetCurrentDifficultyPrefix");
                    harmony.Patch(currentGetter, new HarmonyMethod(prefixCurrent));
                    if (DifficultyCodexGui.Log != null) DifficultyCodexGui.Log.LogInfo("[DifficultyCodexPatches] DifficultyManager.get_Current patched successfully (DifficultyCoordinator authority).");
                }

                // 3. TameMateGuidebook.Update()
                var guidebookType = coreAssembly.GetType("TameMate.TameMateGuidebook");
                if (guidebookType != null)
                {
                    // Close is resolved on its own, so it can be cached even when Update is not
                    // found.
                    s_guidebookCloseMethod = HarmonyLib.AccessTools.Method(guidebookType, "Close");
                    var updateMethod = HarmonyLib.AccessTools.Method(guidebookType, "Update");
                    if (updateMethod != null)
                    {
                        var prefix3 = HarmonyLib.AccessTools.Method(typeof(DifficultyCodexPatches), "GuidebookUpdatePrefix");
                        harmony.Patch(updateMethod, new HarmonyMethod(prefix3));
                        guidebookPatched = true;
                        if (DifficultyCodexGui.Log != null) DifficultyCodexGui.Log.LogInfo("[DifficultyCodexPatches] GuidebookUpdatePrefix patched successfully.");
                    }
                    else
                    {
                        if (DifficultyCodexGui.Log != null) DifficultyCodexGui.Log.LogWarning("[DifficultyCodexPatches] Guidebook.Update method not found.");
                    }
                }
                else
                {
                    if (DifficultyCodexGui.Log != null) DifficultyCodexGui.Log.LogWarning("[DifficultyCodexPatches] TameMateGuidebook type not found.");
                }

                // 4. GlobalBalance.MayWriteExternal()
                var gbType = HarmonyLib.AccessTools.TypeByName("TameMate.SoldaVia.GlobalBalance");
                if (gbType == null) gbType = coreAssembly.GetType("TameMate.SoldaVia.GlobalBalance");

                if (gbType != null)
                {
                    var mayWriteMethod = HarmonyLib.AccessTools.Method(gbType, "MayWriteExternal");
                    if (mayWriteMethod != null)
                    {
                        var postfix4 = HarmonyLib.AccessTools.Method(typeof(DifficultyCodexPatches), "GlobalBalanceMayWriteExternalPostfix");
                        // Passing null as the prefix attaches only a postfix, so the original
                        // MayWriteExternal always runs and the postfix then overrides its result.
                        harmony.Patch(mayWriteMethod, null, new HarmonyMethod(postfix4));
                        mayWritePatched = true;
                        if (DifficultyCodexGui.Log != null) DifficultyCodexGui.Log.LogInfo("[DifficultyCodexPatches] GlobalBalanceMayWriteExternalPostfix patched successfully.");
                    }
                }

                // 5. DifficultyManager.SyncZoneSystemWithCurrentDifficulty() optional resync hook
                var syncZoneMethod = HarmonyLib.AccessTools.Method(dmType, "SyncZoneSystemWithCurrentDifficulty", Type.EmptyTypes);
                if (syncZoneMethod != null)
                {
                    // Wrapped locally so a failure in this optional hook is only logged and does
                    // not reach the outer catch, which would roll back every patch.
                    try
                    {
                        var postfix5 = HarmonyLib.AccessTools.Method(typeof(DifficultyCodexPatches), "SyncZoneSystemWithCurrentDifficultyPostfix");
                        harmony.Patch(syncZoneMethod, null, new HarmonyMethod(postfix5));
                        if (DifficultyCodexGui.Log != null) DifficultyCodexGui.Log.LogInfo("[DifficultyCodexPatches] SyncZoneSystemWithCurrentDifficultyPostfix patched successfully.");
                    }
                    catch (Exception exSync)
                    {
                        if (DifficultyCodexGui.Log != null) DifficultyCodexGui.Log.LogWarning("[DifficultyCodexPatches] Optional SyncZoneSystem hook warning: " + exSync.Message);
                    }
                }

                // Both set difficulty and apply preset must be patched successfully
                if (!setDiffPatched || !applyPresetPatched)
                {
                    throw new InvalidOperationException("Critical patches missing: SetDifficulty=" + setDiffPatched + ", ApplyDifficultyPreset=" + applyPresetPatched);
                }

                // From this point the hooks stop passing through and begin overriding the original
                // methods.
                IsFullyInstalled = true;
                if (DifficultyCodexGui.Log != null) DifficultyCodexGui.Log.LogInfo("[DifficultyCodexPatches] All patches verified and active (SetDifficulty=" + setDiffPatched + ", ApplyDifficultyPreset=" + applyPresetPatched + ", GuidebookUpdate=" + guidebookPatched + ", MayWriteExternal=" + mayWritePatched + "). Advanced difficulty codex enabled.");
            }
            catch (Exception ex)
            {
                IsFullyInstalled = false;
                // UnpatchSelf removes every patch made under this Harmony instance's id, including
                // any the caller applied with the same instance; its own failure is swallowed so
                // the original exception is the one rethrown.
                try { harmony.UnpatchSelf(); } catch { }
                if (DifficultyCodexGui.Log != null) DifficultyCodexGui.Log.LogError("[DifficultyCodexPatches] Installation failed. Rolling back subsystem patches: " + ex.ToString());
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// An explicit static constructor stops the type from being marked beforefieldinit, so the
        /// static field initializers run right before the class is first used.
        /// </summary>
        static DifficultyCodexPatches() { }

        /// <summary>
        /// Prefix on DifficultyManager.Current: returning false skips the original getter, so
        /// callers receive the coordinator's active preset instead.
        /// </summary>
        public static bool GetCurrentDifficultyPrefix(ref GameDifficulty __result)
        {
            if (!IsFullyInstalled) return true;
            try
            {
                DifficultyPreset active = DifficultyCoordinator.GetActivePreset();
                // Converted by the enums' underlying numbers, with no name mapping, unlike the
                // switch in SetDifficultyPrefix.
                __result = (GameDifficulty)active;
                return false;
            }
            catch
            {
                // If the coordinator throws, the original getter supplies the value.
                return true;
            }
        }

        /// <summary>
        /// Prefix for DifficultyManager.SetDifficulty.
        /// Intercepts Normal/Easy/Hard/Brutal and opens the Difficulty Codex instead.
        /// </summary>
        public static bool SetDifficultyPrefix(GameDifficulty preset, bool notifyPlayer)
        {
            if (!IsFullyInstalled) return true;

            try
            {
                // Map the clicked vanilla difficulty preset
                int val = (int)preset;
                DifficultyPreset targetPreset = DifficultyPreset.Normal;
                // Maps by underlying number: 0 to Facil, 1 to Normal, 2 to Dificil, 3 to Supreme;
                // any other value, such as 7, falls back to Normal.
                switch (val)
                {
                    case 0: targetPreset = DifficultyPreset.Facil; break;
                    case 1: targetPreset = DifficultyPreset.Normal; break;
                    case 2: targetPreset = DifficultyPreset.Dificil; break;
                    case 3: targetPreset = DifficultyPreset.Supreme; break;
                    default: targetPreset = DifficultyPreset.Normal; break;
                }

                // Update and save the active world profile with the selected base preset
                string worldId = DifficultyCoordinator.GetActiveWorldId();
                // The profile for the active world is loaded, given the new base preset and
                // applied; when no profile is returned this step is skipped, but the codex still
                // opens.
                WorldDifficultyProfile currentProfile = DifficultyCoordinator.LoadWorldProfile(worldId);
                if (currentProfile != null)
                {
                    currentProfile.BasePreset = targetPreset;
                    DifficultyCoordinator.ApplyConfiguration(currentProfile, true);
                }
                
                // Open the Codex tabbed interface under the Difficulties tab
                DifficultyCodexGui.OpenWithPreset(targetPreset);

                // Skip original SetDifficulty to let the tabbed Codex handle the commit
                return false;
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the original SetDifficulty is skipped even on
                // error.
                if (DifficultyCodexGui.Log != null) DifficultyCodexGui.Log.LogError("[DifficultyCodexPatches] SetDifficultyPrefix error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Prefix for DifficultyManager.ApplyDifficultyPreset.
        /// Skips legacy preset application. Character and world saves remain managed by Codex.
        /// </summary>
        public static bool ApplyDifficultyPresetPrefix(GameDifficulty preset, bool notifyPlayer)
        {
            // Once installed, the preset is never applied by the original method; the arguments
            // are ignored.
            if (!IsFullyInstalled) return true;

            // Skip all legacy preset applications
            return false;
        }

        /// <summary>
        /// Prefix for TameMateGuidebook.Update.
        /// When the Difficulty Codex is open, it intercepts Update(), processes the Close key,
        /// and returns false to prevent the guidebook from auto-closing on vanilla key presses.
        /// Otherwise, it calls the original method.
        /// </summary>
        public static bool GuidebookUpdatePrefix()
        {
            if (!IsFullyInstalled) return true;

            try
            {
                // While the codex is open this prefix returns false on every path, so the
                // guidebook's own Update never runs during that time.
                if (DifficultyCodexGui.IsOpen)
                {
                    // Process Escape key close cleanly
                    if (SafeIsEscapePressed())
                    {
                        DifficultyCodexGui.Close();
                        // Skip original Update() so the guidebook stays open
                        return false;
                    }

                    // Process close chord F11 cleanly and close both
                    if (SafeIsF11Pressed())
                    {
                        DifficultyCodexGui.Close();
                        if (s_guidebookCloseMethod != null)
                        {
                            try { s_guidebookCloseMethod.Invoke(null, null); } catch { }
                        }
                        return false;
                    }

                    // While modal is open, skip original Update to avoid auto-close conflicts
                    return false;
                }
            }
            catch { }

            // Reached when the codex is closed or when the checks above throw; the guidebook's
            // Update then runs normally.
            return true;
        }

        /// <summary>
        /// Calls Input.GetKeyDown(Escape) through reflection, resolving Input by name with typeof
        /// as a fallback; GetKeyDown is true only on the frame the key goes down, and any failure
        /// reports false.
        /// </summary>
        private static bool SafeIsEscapePressed()
        {
            try
            {
                var inputType = AccessTools.TypeByName("UnityEngine.Input");
                if (inputType == null) inputType = typeof(UnityEngine.Input);
                var keyDownMethod = AccessTools.Method(inputType, "GetKeyDown", new Type[] { typeof(UnityEngine.KeyCode) });
                if (keyDownMethod != null)
                {
                    return (bool)keyDownMethod.Invoke(null, new object[] { UnityEngine.KeyCode.Escape });
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Same reflective lookup as SafeIsEscapePressed, checking F11 instead of Escape; a missing
        /// method or an exception also yields false.
        /// </summary>
        private static bool SafeIsF11Pressed()
        {
            try
            {
                var inputType = AccessTools.TypeByName("UnityEngine.Input");
                if (inputType == null) inputType = typeof(UnityEngine.Input);
                var keyDownMethod = AccessTools.Method(inputType, "GetKeyDown", new Type[] { typeof(UnityEngine.KeyCode) });
                if (keyDownMethod != null)
                {
                    return (bool)keyDownMethod.Invoke(null, new object[] { UnityEngine.KeyCode.F11 });
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Postfix for GlobalBalance.MayWriteExternal.
        /// Forces GlobalBalance to always deny external difficulty writes if Codex is installed.
        /// </summary>
        public static void GlobalBalanceMayWriteExternalPostfix(ref bool __result)
        {
            // Runs after the original, so once installed every call returns false whatever the
            // original computed; before that the original result is left untouched.
            if (IsFullyInstalled) __result = false;
        }

        /// <summary>
        /// Optional postfix for DifficultyManager.SyncZoneSystemWithCurrentDifficulty.
        /// Forces a zone system resync using the Codex preset's exact difficulty scales.
        /// </summary>
        public static void SyncZoneSystemWithCurrentDifficultyPostfix()
        {
            // The original resync has already run; this adds the codex resync afterward.
            if (!IsFullyInstalled) return;
            try
            {
                // The world is resynchronized only when both adapters report authority.
                if (VanillaWorldAdapter.HasAuthority() && StarLevelSystemAdapter.HasAuthority())
                {
                    string wId = DifficultyCoordinator.GetActiveWorldId();
                    DifficultyCoordinator.EnsureWorldDifficultySynchronized(wId);
                }
                // The balance cache is invalidated whenever the postfix is enabled, even when the
                // authority check skipped the resync.
                AutonomousDifficultyBalance.InvalidateCache();
            }
            catch (Exception ex)
            {
                if (DifficultyCodexGui.Log != null) DifficultyCodexGui.Log.LogWarning("[DifficultyCodexPatches] SyncZoneSystemWithCurrentDifficultyPostfix warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Nested postfix holder that forwards to GlobalBalanceMayWriteExternalPostfix, so both
        /// routes share the same gate and result override.
        /// </summary>
        public static class GlobalBalanceMayWriteExternalPatch
        {
            public static void Postfix(ref bool __result)
            {
                DifficultyCodexPatches.GlobalBalanceMayWriteExternalPostfix(ref __result);
            }
        }
    }
}

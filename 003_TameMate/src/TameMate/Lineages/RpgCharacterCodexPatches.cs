using System;
using HarmonyLib;
using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// Harmony patches that block all vanilla game input while the codex panel is open.
    /// Neutralises: movement (WASD), jumping, attacking, sprinting, mouse scrolling
    /// (hotbar cycling), camera orbit/zoom, and the inventory-menu interaction flag.
    /// Prefixes return false to skip the original method.
    /// </summary>
    public static class RpgCharacterCodexPatches
    {
        private static bool s_installed;
        public static bool IsInstalled => s_installed;

        /// <summary>
        /// A repeat call or a null Harmony instance is a no-op.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            if (s_installed || harmony == null)
            {
                return;
            }

            try
            {
                // 1) Player.TakeInput(bool) — gates WASD & space jump
                var playerTakeInput = AccessTools.Method(typeof(Player), "TakeInput", new Type[] { typeof(bool) });
                var playerTakeInputPrefix = AccessTools.Method(typeof(RpgCharacterCodexPatches), nameof(PlayerTakeInputPrefix));
                // Each target is patched only when both the game method and the hook resolve; a
                // missing one is skipped without an error.
                if (playerTakeInput != null && playerTakeInputPrefix != null)
                {
                    harmony.Patch(playerTakeInput, prefix: new HarmonyMethod(playerTakeInputPrefix));
                }

                // 2) PlayerController.TakeInput(bool) — fallback guard
                var ctrlTakeInput = AccessTools.Method(typeof(PlayerController), "TakeInput", new Type[] { typeof(bool) });
                var ctrlTakeInputPrefix = AccessTools.Method(typeof(RpgCharacterCodexPatches), nameof(PlayerControllerTakeInputPrefix));
                if (ctrlTakeInput != null && ctrlTakeInputPrefix != null)
                {
                    harmony.Patch(ctrlTakeInput, prefix: new HarmonyMethod(ctrlTakeInputPrefix));
                }

                // 3) PlayerController.InInventoryEtc() — claim inventory-menu state to freeze attacks + camera
                var inInventoryEtc = AccessTools.Method(typeof(PlayerController), "InInventoryEtc");
                var inInventoryEtcPostfix = AccessTools.Method(typeof(RpgCharacterCodexPatches), nameof(PlayerControllerInInventoryEtcPostfix));
                if (inInventoryEtc != null && inInventoryEtcPostfix != null)
                {
                    harmony.Patch(inInventoryEtc, postfix: new HarmonyMethod(inInventoryEtcPostfix));
                }

                // 4) ZInput.GetMouseScrollWheel() — kills scroll input for hotbar cycling
                var getMouseScroll = AccessTools.Method(typeof(ZInput), "GetMouseScrollWheel");
                var getMouseScrollPrefix = AccessTools.Method(typeof(RpgCharacterCodexPatches), nameof(ZInputGetMouseScrollWheelPrefix));
                if (getMouseScroll != null && getMouseScrollPrefix != null)
                {
                    harmony.Patch(getMouseScroll, prefix: new HarmonyMethod(getMouseScrollPrefix));
                }

                // 5) GameCamera.UpdateMouseCapture() — forces cursor visible and free while open
                var camUpdate = AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture");
                var camUpdatePostfix = AccessTools.Method(typeof(RpgCharacterCodexPatches), nameof(GameCameraUpdateMouseCapturePostfix));
                if (camUpdate != null && camUpdatePostfix != null)
                {
                    harmony.Patch(camUpdate, postfix: new HarmonyMethod(camUpdatePostfix));
                }

                // Set only when no patch call threw; after an exception the flag stays false and
                // the error is only logged.
                s_installed = true;
            }
            catch (Exception ex)
            {
                if (RpgCharacterCodexGui.Log != null)
                    RpgCharacterCodexGui.Log.LogWarning($"[RpgCharacterCodexPatches] Error installing input patches: {ex.Message}");
            }
        }

        /// <summary>
        /// Clearing the flag leaves every hook in place; each one still checks IsOpen on every
        /// call.
        /// </summary>
        public static void Uninstall()
        {
            // Patches are not removed; they do nothing while the codex is closed.
            s_installed = false;
        }

        // ---- Prefixes & Postfixes ----

        public static bool PlayerTakeInputPrefix(ref bool __result)
        {
            // Returning false makes Harmony skip the original and hand __result back to the
            // caller. Returning true runs the original untouched.
            if (RpgCharacterCodexGui.IsOpen)
            {
                __result = false;
                return false; // skip original (WASD etc blocked)
            }
            return true;
        }

        public static bool PlayerControllerTakeInputPrefix(ref bool __result)
        {
            if (RpgCharacterCodexGui.IsOpen)
            {
                __result = false;
                return false; // skip original
            }
            return true;
        }

        /// <summary>
        /// Postfix, so the game's own result stands while closed and is only forced to true while
        /// the panel is open.
        /// </summary>
        public static void PlayerControllerInInventoryEtcPostfix(ref bool __result)
        {
            if (RpgCharacterCodexGui.IsOpen)
            {
                __result = true;
            }
        }

        /// <summary>
        /// A 0 result means no scroll happened, so nothing that reads the wheel through this method
        /// sees movement.
        /// </summary>
        public static bool ZInputGetMouseScrollWheelPrefix(ref float __result)
        {
            if (RpgCharacterCodexGui.IsOpen)
            {
                __result = 0f;
                return false; // skip original, blocks hotbar scroll
            }
            return true;
        }

        /// <summary>
        /// Runs after the camera's own capture logic, so the free cursor is reapplied every time
        /// the camera would lock it.
        /// </summary>
        public static void GameCameraUpdateMouseCapturePostfix()
        {
            if (RpgCharacterCodexGui.IsOpen)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }
    }
}

/*
 * Holds back local player input while the Ascension confirmation modal is open and through the
 * frame on which it closes. Install hooks six game methods with Harmony. Acquire clears the
 * player's controls and frees the cursor. Release records the closing frame and delays input. The
 * hooks read BlocksInput to deny input, report the inventory as open, and skip camera and menu
 * updates. HandleKey turns keys into selection changes, confirmation or closing.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TameMate.Lineages
{
    // Centralized local-input lease for the Ascension confirmation screen.
    internal static class AscensionModalInput
    {
        private static bool s_captured;
        /// <summary>
        /// Frame on which Release last ran. It starts at -10 so that frame counts from zero upward
        /// are never blocked before a first release.
        /// </summary>
        private static int s_closedFrame = -10;

        internal static bool ConfirmSelected
        {
            get;
            private set;
        }

        private static bool BlocksInput
        {
            get { return EvolutionAscensionEngine.IsModalOpen || Time.frameCount <= s_closedFrame; }
        }

        internal static void Install(Harmony harmony)
        {
            Patch(harmony, typeof(PlayerController), "TakeInput", new Type[] { typeof(bool) }, "TakeInputPostfix", false);
            Patch(harmony, typeof(Player), "TakeInput", Type.EmptyTypes, "PlayerInputPostfix", false);
            Patch(harmony, typeof(PlayerController), "InInventoryEtc", Type.EmptyTypes, "InventoryPostfix", false);
            Patch(harmony, typeof(GameCamera), "UpdateMouseCapture", Type.EmptyTypes, "MouseCapturePostfix", false);
            Patch(harmony, typeof(GameCamera), "UpdateCamera", new Type[] { typeof(float) }, "CameraPrefix", true);
            Patch(harmony, typeof(Menu), "Update", Type.EmptyTypes, "MenuPrefix", true);
        }

        private static void Patch(Harmony harmony, Type type, string name, Type[] parameters, string handler, bool prefix)
        {
            var method = AccessTools.Method(type, name, parameters);
            // A missing target stops Install with an exception rather than leaving a partial set
            // of hooks silently absent.
            if (method == null) throw new MissingMethodException(type.FullName, name);
            // Priority.Last makes each hook run after other patches on the same method, so the
            // result it sets is the one that stands.
            var patch = new HarmonyMethod(AccessTools.Method(typeof(AscensionModalInput), handler)) { priority = Priority.Last };
            harmony.Patch(method, prefix ? patch : null, prefix ? null : patch);
        }

        internal static void Acquire(Player player)
        {
            s_captured = true;
            ConfirmSelected = false;
            player.m_autoRun = false;
            player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            ShowCursor();
        }

        internal static void ShowCursor()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }

        internal static void Release()
        {
            // Without a capture this returns early, so a second call does not move s_closedFrame
            // forward.
            if (!s_captured) return;
            s_captured = false; s_closedFrame = Time.frameCount;
            PlayerController.SetTakeInputDelay(0.2f);
            if (GameCamera.instance != null) GameCamera.instance.UpdateMouseCapture();
        }

        internal static bool HandleKey(KeyCode key)
        {
            if (!EvolutionAscensionEngine.IsModalOpen) return false;
            // Left selects confirm and Right selects cancel. Enter confirms only when confirm is
            // selected and otherwise closes. Any other key returns false.
            if (key == KeyCode.Tab) ConfirmSelected = !ConfirmSelected;
            else if (key == KeyCode.LeftArrow) ConfirmSelected = true;
            else if (key == KeyCode.RightArrow) ConfirmSelected = false;
            else if (key == KeyCode.Escape) EvolutionAscensionEngine.CloseModal();
            else if (key == KeyCode.Return || key == KeyCode.KeypadEnter)
            {
                if (ConfirmSelected) EvolutionAscensionEngine.ConfirmAscension(); else EvolutionAscensionEngine.CloseModal();
            }
            else return false;
            return true;
        }

        private static void TakeInputPostfix(ref bool __result) { if (BlocksInput) __result = false; }
        private static void PlayerInputPostfix(Player __instance, ref bool __result) { if (__instance == Player.m_localPlayer && BlocksInput) __result = false; }
        /// <summary>
        /// Reporting true makes the game treat the player as inside a menu while blocked.
        /// </summary>
        private static void InventoryPostfix(ref bool __result) { if (BlocksInput) __result = true; }
        private static void MouseCapturePostfix() { if (EvolutionAscensionEngine.IsModalOpen) ShowCursor(); }
        private static bool CameraPrefix() { return !BlocksInput; }
        private static bool MenuPrefix() { return !EvolutionAscensionEngine.IsModalOpen && Time.frameCount > s_closedFrame; }
    }
}

using System;
using HarmonyLib;
using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// Difficulty codex overlay component.
    /// Managed as an inner MonoBehaviour lifecycle for IMGUI rendering.
    /// </summary>
    public class DifficultyCodexComponent : MonoBehaviour
    {
        /// <summary>
        /// Runs only while the codex is open. All three steps repeat every frame, and each has its
        /// own try so one failure does not skip the others.
        /// </summary>
        private void Update()
        {
            if (DifficultyCodexGui.IsOpen)
            {
                // Suppress player input while modal is open
                try
                {
                    var characterType = HarmonyLib.AccessTools.TypeByName("Character");
                    if (characterType != null)
                    {
                        var setInputDelay = HarmonyLib.AccessTools.Method(characterType, "SetTakeInputDelay", new Type[] { typeof(float) });
                        if (setInputDelay != null)
                        {
                            // Static call on Character with 0.15, sent again every frame while the
                            // codex is open.
                            setInputDelay.Invoke(null, new object[] { 0.15f });
                        }
                    }
                }
                catch { }

                // Unlock the mouse cursor so UI components are visible and interactive
                try
                {
                    // Set every frame rather than once on open, so the cursor stays free even if
                    // something relocks it in between.
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                }
                catch { }

                // Close with Escape key
                try
                {
                    if (Input.GetKeyDown(KeyCode.Escape))
                    {
                        DifficultyCodexGui.Close();
                    }
                }
                catch { }
            }
        }

        private void OnGUI()
        {
            if (DifficultyCodexGui.IsOpen)
            {
                // Unity calls OnGUI once per IMGUI event, often several times a frame, so Draw
                // must tolerate repeated calls.
                DifficultyCodexGui.Draw();
            }
        }
    }
}

using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// Unity MonoBehaviour component that owns the hotkey polling and GUI rendering for the
    /// character codex panel.
    /// </summary>
    public class RpgCharacterCodexComponent : MonoBehaviour
    {
        private void Update()
        {
            // Any exception from the game calls below is swallowed, so a failure never stops this
            // component's Update from running on later frames.
            try
            {
                // Listen for the hotkey in any state.
                KeyCode hotkey = RpgCharacterCodexGui.EffectiveHotkey;
                if (Input.GetKeyDown(hotkey))
                {
                    // Toggle runs before the IsOpen check, so the suppression below already
                    // applies on the frame the panel opens.
                    RpgCharacterCodexGui.Toggle();
                }

                if (RpgCharacterCodexGui.IsOpen)
                {
                    // Keep character input suppressed while the panel is open.
                    Character.SetTakeInputDelay(0.25f);

                    // Release mouse cursor lock so we can interact with GUI buttons.
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;

                    // ZCursor calls have their own guard, so a failure there still lets ESC
                    // closing and the refresh run.
                    try
                    {
                        ZCursor.LockState = CursorLockMode.None;
                        ZCursor.Show();
                    }
                    catch {}

                    // Handle ESC closing
                    if (Input.GetKeyDown(KeyCode.Escape))
                    {
                        RpgCharacterCodexGui.Close();
                    }

                    // Refresh open data periodically (every 0.5s) in case stats/effects change
                    if ((RpgCharacterCodexGui.SafeGetTime() - RpgCharacterCodexGui.LastRefreshTime) > 0.5f)
                    {
                        RpgCharacterCodexGui.RefreshSnapshot(false);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unity can call OnGUI several times per frame, so drawing is gated on IsOpen each time.
        /// </summary>
        private void OnGUI()
        {
            if (RpgCharacterCodexGui.IsOpen)
            {
                RpgCharacterCodexGui.Draw();
            }
        }
    }
}

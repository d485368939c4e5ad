/*
 * Replaces the saddle's control handling while the local player rides a flying mount within 10 m
 * and holds the ascend or descend key. It sends a "Controls" RPC carrying a direction tilted up or
 * down by the key, an animation index and the rider's skill, then skips the original handling. In
 * all other cases it returns true and the game handles controls as usual.
 */
using HarmonyLib;
using UnityEngine;
namespace TameMate
{
    [HarmonyPatch(typeof(Sadle), nameof(Sadle.ApplyControlls))]
    internal static class MountedFlightControlPatch
    {
        /// <summary>
        /// Typed accessor for the saddle's non-public network view field.
        /// </summary>
        private static readonly AccessTools.FieldRef<Sadle, ZNetView> NetworkView = AccessTools.FieldRefAccess<Sadle, ZNetView>("m_nview");

        private static bool Prefix(Sadle __instance, Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
        {
            if (!TameMateConfig.FlightControls.Value || !Player.m_localPlayer || !Player.m_localPlayer.IsRiding())
            {
                return true;
            }

            Character mount = __instance ? __instance.GetCharacter() : null;
            // Any failed check hands control back to the original method.
            if (!mount || !mount.HaveRider() || !mount.IsFlying() || Vector3.Distance(mount.transform.position, Player.m_localPlayer.transform.position) > 10f)
            {
                return true;
            }

            // When both keys are held, ascend wins.
            float ascend = Input.GetKey(TameMateConfig.AscendKey.Value) ? 1f : Input.GetKey(TameMateConfig.DescendKey.Value) ? -1f : 0f;
            if (Mathf.Abs(ascend) < 0.01f)
            {
                return true;
            }

            // Index 2 if running, 1 for forward, 0 for backward, 3 for blocking, and otherwise 1.
            int animation = run ? 2 : moveDir.z > 0.5f ? 1 : moveDir.z < -0.5f ? 0 : block ? 3 : 1;
            // The vertical part of the look direction is replaced by ±1; for example, a look of
            // (0,0,1) with ascend becomes (0,0.707,0.707) after normalising.
            Vector3 displaySift = lookDir;
            displaySift.y = ascend;
            if (displaySift.sqrMagnitude < 0.01f)
            {
                displaySift = ascend > 0f ? Vector3.up : Vector3.down;
            }

            displaySift.Normalize();
            ZNetView view = NetworkView(__instance);
            if (view != null && view.IsValid())
            {
                view.InvokeRPC("Controls", new object[] { displaySift, animation, __instance.GetRiderSkill() });
            }

            // Returns false even when the view is invalid, so in that case no control message is
            // sent on this call.
            return false;
        }
    }
}

/*
 * Widens the game camera's maximum and flying distances each frame while the local player rides a
 * mount, and puts back the values seen before the first change once the mount, the player or the
 * camera goes away. The target distance comes from the mount's size profile when it has one, else
 * from the configured mounted distance, and is cached per mount.
 */
using UnityEngine;
namespace TameMate
{
    internal sealed class MountedCameraController : MonoBehaviour
    {
        /// <summary>
        /// True while originalMax and originalFlying hold values that Restore must write back.
        /// </summary>
        private bool adjusted;
        private float originalMax;
        private float originalFlying;
        private Character lastMount;
        private float cachedCameraDistance;

        private void LateUpdate()
        {
            if (!Player.m_localPlayer || !GameCamera.instance)
            {
                Restore();
                return;
            }

            Character mount = MountedCombat.FindLocalMount();
            if (!mount)
            {
                Restore();
                return;
            }

            // The mount's component is looked up once per mount switch, not every frame.
            if (mount != lastMount)
            {
                lastMount = mount;
                MountedExperience exp = mount.GetComponent<MountedExperience>();
                cachedCameraDistance = exp ? exp.CameraDistance : TameMateConfig.MountedCameraDistance.Value;
            }

            if (!adjusted)
            {
                adjusted = true;
                // Captured only once per riding session, so later frames never capture the widened
                // distance as the original.
                originalMax = GameCamera.instance.m_maxDistance;
                originalFlying = GameCamera.instance.m_flyingDistance;
            }

            // Only ever pull the camera further back than the original distance
            float targetDist = cachedCameraDistance;

            // A target at or below the original maximum leaves both camera distances untouched;
            // for example, original 6 and target 12 set both to 12.
            if (targetDist > originalMax)
            {
                GameCamera.instance.m_maxDistance = targetDist;
                GameCamera.instance.m_flyingDistance = targetDist;
            }
        }

        private void Restore()
        {
            lastMount = null;
            // lastMount is cleared before this check so the next mount re-reads its distance even
            // when nothing was changed.
            if (!adjusted || !GameCamera.instance) { return; }
            GameCamera.instance.m_maxDistance = originalMax;
            GameCamera.instance.m_flyingDistance = originalFlying;
            adjusted = false;
        }

        private void OnDisable() { Restore(); }
    }
}

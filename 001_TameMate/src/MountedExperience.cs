/*
 * Gives each creature a weight class from its size at Awake. While it carries a rider, its
 * acceleration, turning and air control are scaled by that class, and the base values are put back
 * once it has no rider. It also exposes a camera distance and a speed multiplier, which other code
 * reads. Rider state is polled every 0.2 s rather than every frame.
 */
using UnityEngine;
namespace TameMate
{
    internal enum MountWeightClass { Light, Medium, Heavy }

    // Size-based profiles (light/medium/heavy) for mounted acceleration, turning and air control,
    // plus a size-scaled camera distance.
    internal sealed class MountedExperience : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; without a Character the component destroys itself, so the later methods
        /// never run on a missing one.
        /// </summary>
        private Character character;
        private float baseAcceleration;
        private float baseTurnSpeed;
        private float baseRunTurnSpeed;
        private float baseAirControl;
        /// <summary>
        /// True between ApplyHandling and RestoreHandling, including when the size config is off.
        /// </summary>
        private bool adjusted;
        private float nextMountedCheck;

        internal MountWeightClass WeightClass { get; private set; }
        internal float CameraDistance { get; private set; }
        internal string Description
        {
            get { return WeightClass == MountWeightClass.Light ? "Ágil" : WeightClass == MountWeightClass.Heavy ? "Pesada" : "Equilibrada"; }
        }

        private void Awake()
        {
            character = GetComponent<Character>();
            if (!character) { Destroy(this); return; }
            // Base values are taken once here, and RestoreHandling writes back exactly these
            // values.
            baseAcceleration = character.m_acceleration;
            baseTurnSpeed = character.m_turnSpeed;
            baseRunTurnSpeed = character.m_runTurnSpeed;
            baseAirControl = character.m_airControl;

            // Size classes (radius + height) for handling & camera
            float mass = Mathf.Max(character.GetHeight(), character.GetRadius() * 2f);
            // Size is max(height, 2×radius); for example, height 2 with radius 0.8 gives 2, which
            // is Medium. Camera distance is 7 + 2×height + 1.5×radius, clamped between 10 and the
            // configured distance; height 2 with radius 1 gives 12.5.
            WeightClass = mass < 1.9f ? MountWeightClass.Light : mass > 3.2f ? MountWeightClass.Heavy : MountWeightClass.Medium;

            // Camera distance scales with mount size
            CameraDistance = Mathf.Clamp(7f + character.GetHeight() * 2.0f + character.GetRadius() * 1.5f, 10f, TameMateConfig.MountedCameraDistance.Value);
        }

        private void Update()
        {
            if (Time.time < nextMountedCheck) return;
            nextMountedCheck = Time.time + 0.2f;

            // A component without a character counts as not ridden.
            bool riding = character && character.HaveRider();
            if (riding && !adjusted)
            {
                ApplyHandling();
            }
            else if (!riding && adjusted)
            {
                RestoreHandling();
            }
        }

        private void ApplyHandling()
        {
            // Set before the config check, so a later dismount still runs RestoreHandling even
            // when nothing was scaled.
            adjusted = true;

            if (!TameMateConfig.SizeBasedHandling.Value) return;

            // Light mounts get ×1.22 acceleration and ×1.18 turning, Heavy get ×0.68 and ×0.72,
            // and Medium are unchanged.
            float accelMult = WeightClass == MountWeightClass.Light ? 1.22f : WeightClass == MountWeightClass.Heavy ? 0.68f : 1.0f;
            float turnMult = WeightClass == MountWeightClass.Light ? 1.18f : WeightClass == MountWeightClass.Heavy ? 0.72f : 1.0f;

            character.m_acceleration = baseAcceleration * accelMult;
            character.m_turnSpeed = baseTurnSpeed * turnMult;
            character.m_runTurnSpeed = baseRunTurnSpeed * turnMult;
            // Air control is reduced only for Heavy mounts, to 65%.
            character.m_airControl = baseAirControl * (WeightClass == MountWeightClass.Heavy ? 0.65f : 1f);
        }

        private void RestoreHandling()
        {
            adjusted = false;
            character.m_acceleration = baseAcceleration;
            character.m_turnSpeed = baseTurnSpeed;
            character.m_runTurnSpeed = baseRunTurnSpeed;
            character.m_airControl = baseAirControl;
        }

        private void OnDestroy()
        {
            // Puts the base values back if the component goes away while a rider is still on.
            if (adjusted && character) RestoreHandling();
        }

        // Speed multiplier hook used by other systems
        internal static float SpeedMultiplier(Character c)
        {
            // Returns 1 when there is no rider, the size config is off, or the creature has no
            // profile.
            if (!c || !c.HaveRider() || !TameMateConfig.SizeBasedHandling.Value) return 1f;
            MountedExperience me = c.GetComponent<MountedExperience>();
            if (!me) return 1f;
            // Every class gets a small boost, the largest for Light.
            return me.WeightClass == MountWeightClass.Light ? 1.08f : me.WeightClass == MountWeightClass.Heavy ? 1.04f : 1.06f;
        }
    }
}

/*
 * Harmony prefix on Player.SetControls that, while the player rides a valid, living, tamed mount,
 * turns jump presses into a mount jump and blanks the attack, secondary attack and dodge inputs.
 * Install registers the prefix, and SetControls_Prefix checks the ride through GetValidSadle.
 * ExecuteMountJump then charges saddle stamina through MountedSpecialAttack's helpers and either
 * lifts a flying mount or calls Jump on a grounded one. The static s_lastJumpTime enforces a 0.35
 * s gap between jumps across all calls.
 */
using System;
using UnityEngine;
using HarmonyLib;

namespace TameMate.Lineages
{
    public static class MountedJumpPriority
    {
        /// <summary>
        /// Time.time of the last accepted jump, set only after the stamina check passes. A press
        /// less than 0.35 s later is swallowed without effect.
        /// </summary>
        private static float s_lastJumpTime = 0f;

        public static void Install(Harmony harmony)
        {
            // Without a Harmony instance nothing is patched. If SetControls cannot be found, the
            // prefix is simply not installed, and any exception is logged as a warning.
            if (harmony == null) return;

            try
            {
                var setControlsMethod = AccessTools.Method(typeof(Player), "SetControls");
                if (setControlsMethod != null)
                {
                    harmony.Patch(setControlsMethod, prefix: new HarmonyMethod(AccessTools.Method(typeof(MountedJumpPriority), nameof(SetControls_Prefix))));
                }
            }
            catch (Exception ex)
            {
                ZLog.LogWarning($"[MountedJumpPriority] Install failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns null unless the player's current doodad controller is a valid Sadle whose
        /// character exists, is alive and is tamed.
        /// </summary>
        public static Sadle GetValidSadle(Player player)
        {
            if (player == null) return null;
            Sadle saddle = player.GetDoodadController() as Sadle;
            if (saddle == null || !saddle.IsValid()) return null;
            Character character = saddle.GetCharacter();
            if (character == null || character.IsDead() || !character.IsTamed()) return null;
            return saddle;
        }

        public static void SetControls_Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool jump, ref bool dodge)
        {
            if (__instance == null) return;
            Sadle saddle = GetValidSadle(__instance);
            if (saddle == null) return;
            Character mount = saddle.GetCharacter();
            if (mount == null) return;

            // Jump is cleared on every mounted frame, so the rider never jumps. During the
            // cooldown the press is dropped entirely.
            if (jump)
            {
                jump = false;
                if (Time.time - s_lastJumpTime >= 0.35f)
                {
                    ExecuteMountJump(__instance, saddle, mount);
                }
            }

            // The prefix returns void, so the original SetControls still runs with these inputs
            // forced to false on every mounted frame; movement arguments pass through unchanged.
            attack = false;
            attackHold = false;
            secondaryAttack = false;
            secondaryAttackHold = false;
            dodge = false;
        }

        private static void ExecuteMountJump(Player player, Sadle sadle, Character mount)
        {
            // Example: with m_jumpStaminaUsage at 0 the base cost is 15; a Ride skill factor of
            // 0.5 gives a 0.2 discount and a cost of 15 × 0.8 = 12. The clamp keeps the multiplier
            // between 0 and 1.
            float baseCost = (mount.m_jumpStaminaUsage > 0f) ? mount.m_jumpStaminaUsage : 15f;
            float ridingDiscount = player.GetSkillFactor(Skills.SkillType.Ride) * 0.40f;
            float discountedCost = baseCost * Mathf.Clamp01(1f - ridingDiscount);

            if (!MountedSpecialAttack.SaddleHasStamina(sadle, discountedCost))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_nostamina", 0, null);
                if (Hud.instance != null)
                {
                    Hud.instance.StaminaBarEmptyFlash();
                }
                return;
            }

            // The cooldown starts once stamina suffices, even if the mount is neither flying nor
            // grounded, in which case no stamina is spent and no jump happens.
            s_lastJumpTime = Time.time;

            // For a flying mount, vertical speed is raised to at least 6.5 but a faster climb is
            // never reduced.
            if (mount.IsFlying())
            {
                MountedSpecialAttack.SaddleUseStamina(sadle, discountedCost);
                Rigidbody rb = mount.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    Vector3 currentVelocity = rb.velocity;
                    currentVelocity.y = Mathf.Max(currentVelocity.y, 6.5f);
                    rb.velocity = currentVelocity;
                }
                ZSyncAnimation anim = mount.GetComponent<ZSyncAnimation>();
                if (anim != null)
                {
                    anim.SetTrigger("jump");
                }
            }
            else if (mount.IsOnGround())
            {
                MountedSpecialAttack.SaddleUseStamina(sadle, discountedCost);
                // A zero or negative jump force is overwritten on the mount itself, so the 8.5
                // value persists for later jumps.
                if (mount.m_jumpForce <= 0f)
                {
                    mount.m_jumpForce = 8.5f;
                }
                mount.Jump(false);
            }
        }
    }
}

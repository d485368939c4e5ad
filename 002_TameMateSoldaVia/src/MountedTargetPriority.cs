/*
 * Prefix on MonsterAI.UpdateTarget for a tamed creature carrying a rider on its owning client. It
 * clears the creature and static targets, sets both perception flags false, and returns false so
 * Harmony skips the original method; other creatures run it unchanged.
 */
using HarmonyLib;
using UnityEngine;

namespace TameMate.SoldaVia
{
    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    internal static class MountedTargetPriority
    {
        [HarmonyPrefix]
        internal static bool Prefix(Character ___m_character, ZNetView ___m_nview, ref Character ___m_targetCreature, ref StaticTarget ___m_targetStatic, ref bool canHearTarget, ref bool canSeeTarget)
        {
            if (___m_character == null || !___m_character.IsTamed() || !___m_character.HaveRider() || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner()) return true;
            ___m_targetCreature = null;
            ___m_targetStatic = null;
            canHearTarget = false;
            canSeeTarget = false;
            return false;
        }
    }
}

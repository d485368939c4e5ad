/*
 * Postfix on Sadle.UpdateRiding. When riding returned false for a tamed creature with a valid
 * rider, on the client owning its network view, it stops movement and running and reports true.
 */
using HarmonyLib;

namespace TameMate.SoldaVia
{
    [HarmonyPatch(typeof(Sadle), "UpdateRiding")]
    internal static class MountedIdlePriority
    {
        [HarmonyPostfix]
        internal static void Postfix(Sadle __instance, Character ___m_character, ZNetView ___m_nview, MonsterAI ___m_monsterAI, ref bool __result)
        {
            if (__result || !__instance.isActiveAndEnabled || ___m_character == null || !___m_character.IsTamed() || !___m_character.HaveRider() || !__instance.HaveValidUser() || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner() || ___m_monsterAI == null) return;
            ___m_monsterAI.StopMoving();
            ___m_character.SetRun(false);
            __result = true;
        }
    }
}

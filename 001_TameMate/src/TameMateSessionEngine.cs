/*
 * Adjusts breeding in two places. After each Procreate call, creatures within 5 m of the parent
 * that are tamed, not players, have a Growup component and are owned by this client get one
 * lifetime roll at a genetic mutation. The first that succeeds gains a level and 25% more max
 * health and spawns an effect, and a centre message appears if the local player is near. A prefix
 * on Procreation.Awake lowers the love points needed and ties pregnancy length to the configured
 * growth time.
 */
using HarmonyLib;
using UnityEngine;

namespace TameMate
{
    // =======================================================================
    // MUTACIONES GENÉTICAS AL PROCREAR
    // =======================================================================

    internal static class BreedingMutationEngine {
        [HarmonyPatch(typeof(Procreation), "Procreate")]
        internal static class BreedingMutationPatch {
            private static void Postfix(Procreation __instance) {
                if (__instance == null || !TameMateConfig.BreedingMutationsEnabled.Value) return;

                Vector3 origin = __instance.transform.position;
                Collider[] cols = Physics.OverlapSphere(origin, 5f);
                if (cols == null) return;

                for (int i = 0; i < cols.Length; i++) {
                    Collider col = cols[i];
                    if (!col) continue;

                    Character pet = col.GetComponentInParent<Character>();
                    if (pet == null || !pet.IsTamed() || pet.IsPlayer() || pet.GetComponent<Growup>() == null) continue;

                    ZNetView view = pet.GetComponent<ZNetView>();
                    // Pets already flagged by an earlier roll are skipped. Only the ZDO owner gets
                    // past this check and writes the flag, so only one client rolls for each pet.
                    if (view == null || !view.IsValid() || !view.IsOwner() || view.GetZDO().GetInt("tm_mutation_checked", 0) != 0) continue;

                    // The flag is written before the roll, so a pet that fails never gets another
                    // chance from later breedings.
                    view.GetZDO().Set("tm_mutation_checked", 1);
                    // Chance is built in a fixed order: clamp, add the nearby player's skill
                    // bonus, then multiply, capping at 1. Example: config 0.2 with no bonus gives
                    // 0.2, a blood moon raises it to 0.44, and an active cataclysm event on top
                    // raises it to 0.66.
                    float chance = Mathf.Clamp(TameMateConfig.MutationChance?.Value ?? 0.2f, 0.05f, 1f);
                    if (Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, origin) < 45f) {
                        chance += SkillsEngine.GetBreedingMutationBonus(Player.m_localPlayer);
                        SkillsEngine.RaisePackMastery(Player.m_localPlayer, 2f);
                    }
                    if (BloodMoonManager.IsActive) {
                        chance = Mathf.Min(1f, chance * 2.2f);
                    }
                    if (!string.IsNullOrEmpty(CataclysmIntegration.ActiveEvent)) {
                        chance = Mathf.Min(1f, chance * 1.5f);
                    }
                    if (Random.value > chance) continue;

                    int level = pet.GetLevel();
                    pet.SetLevel(level + 1);
                    view.GetZDO().Set("tm_mutated", 1);

                    // The new maximum is taken from the current maximum after the level change,
                    // and health is refilled to it.
                    float maxH = pet.GetMaxHealth() * 1.25f;
                    pet.SetMaxHealth(maxH);
                    pet.SetHealth(maxH);

                    // Visual effect
                    if (ZNetScene.instance != null) {
                        GameObject fx = ZNetScene.instance.GetPrefab("fx_crit") ?? ZNetScene.instance.GetPrefab("vfx_Levelup");
                        if (fx != null) Object.Destroy(Object.Instantiate(fx, pet.GetCenterPoint(), Quaternion.identity), 3.5f);
                    }

                    // This break and the return below both end the loop, so at most one nearby pet
                    // mutates per Procreate call. The message only shows when the local player is
                    // within 35 m.
                    if (Player.m_localPlayer == null || !(Vector3.Distance(Player.m_localPlayer.transform.position, origin) < 35f)) break;

                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                        $"<color=#00ffff><b>¡MUTACIÓN GENÉTICA!</b></color>\n<color=#ffffff>Una cría de {pet.GetHoverName()} nació con nivel {level + 1} y vitalidad aumentada.</color>", 0, null, false, true);
                    return;
                }
            }
        }
    }

    // =======================================================================
    // AJUSTE DE PROCREACIÓN
    // =======================================================================

    [HarmonyPatch(typeof(Procreation), "Awake")]
    internal static class ProcreationTunePatch {
        private static void Prefix(Procreation __instance) {
            __instance.m_requiredLovePoints = 3;
            // Example: GrowthMinutes 4 gives 120 s; any value of 2 or less is floored to 60 s.
            __instance.m_pregnancyDuration = Mathf.Max(60f, TameMateConfig.GrowthMinutes.Value * 30f);
        }
    }
}

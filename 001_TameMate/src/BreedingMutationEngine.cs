/*
 * Gives a newborn tamed offspring a chance to gain one level and a quarter more health when a
 * parent's pregnancy ends. The prefix records whether the parent was pregnant before Procreate
 * runs. The postfix goes on only if the parent was pregnant and no longer is. It then scans
 * colliders within 5 m for tamed creatures of the offspring prefab, marks each one once in its
 * ZDO, and rolls a chance built from config, the nearby local player's skill, the blood moon and
 * any cataclysm event.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace TameMate
{
    internal static class BreedingMutationEngine
    {
        [HarmonyPatch(typeof(Procreation), "Procreate")]
        internal static class BreedingMutationPatch
        {
            // Whether the parent was pregnant when the current Procreate call began. The Postfix
            // keeps its one-argument form, which Lineages looks up to replace it.
            private static bool s_wasPregnant;

            private static void Prefix(Procreation __instance)
            {
                s_wasPregnant = __instance != null && Traverse.Create(__instance).Method("IsPregnant").GetValue<bool>();
            }

            /// <summary>
            /// Runs after every Procreate call that ends a pregnancy. Tamed offspring within 5 m of
            /// the parent are candidates, and at most one of them mutates per call.
            /// </summary>
            private static void Postfix(Procreation __instance)
            {
                if (__instance == null || !s_wasPregnant || !TameMateConfig.BreedingMutationsEnabled.Value) return;
                // Both reads call IsPregnant by name through Harmony's Traverse. If the parent was
                // pregnant before the call and is not pregnant after it, this call ended the
                // pregnancy.
                if (__instance.m_offspring == null || Traverse.Create(__instance).Method("IsPregnant").GetValue<bool>()) return;

                Vector3 pos = __instance.transform.position;
                Collider[] hits = Physics.OverlapSphere(pos, 5.0f);
                if (hits == null) return;

                for (int i = 0; i < hits.Length; i++)
                {
                    Collider col = hits[i];
                    if (!col) continue;
                    Character ch = col.GetComponentInParent<Character>();
                    if (ch == null || !ch.IsTamed() || ch.IsPlayer()) continue;
                    // A candidate must have the same prefab name as the parent's m_offspring, and
                    // the parent itself is skipped.
                    if (ch.gameObject == __instance.gameObject || Utils.GetPrefabName(ch.gameObject) != Utils.GetPrefabName(__instance.m_offspring)) continue;

                    ZNetView zn = ch.GetComponent<ZNetView>();
                    // Only the ZDO owner goes on, so the writes below are made by one client.
                    if (zn == null || !zn.IsValid() || !zn.IsOwner()) continue;

                    if (zn.GetZDO().GetInt("tm_mutation_checked", 0) != 0) continue;
                    // The flag is set before the roll, so a creature that fails its roll is never
                    // rolled again.
                    zn.GetZDO().Set("tm_mutation_checked", 1);

                    // A missing config entry falls back to 0.20, and the value is clamped to
                    // 0.05–1.0 before any bonus is added. Example: 0.20 doubled by 2.2 in a blood
                    // moon gives 0.44, and an active cataclysm raises that to 0.66.
                    float mutationChance = Mathf.Clamp(TameMateConfig.MutationChance?.Value ?? 0.20f, 0.05f, 1.0f);

                    if (Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, pos) < 45.0f)
                    {
                        mutationChance += SkillsEngine.GetBreedingMutationBonus(Player.m_localPlayer);
                        // Pack mastery rises once for each candidate checked while the local
                        // player is within 45 m.
                        SkillsEngine.RaisePackMastery(Player.m_localPlayer, 2.0f);
                    }

                    if (BloodMoonManager.IsActive)
                    {
                        mutationChance = Mathf.Min(1.0f, mutationChance * 2.2f);
                    }

                    if (!string.IsNullOrEmpty(CataclysmIntegration.ActiveEvent))
                    {
                        mutationChance = Mathf.Min(1.0f, mutationChance * 1.5f);
                    }

                    if (Random.value <= mutationChance)
                    {
                        int newLevel = ch.GetLevel();
                        ch.SetLevel(newLevel + 1);
                        zn.GetZDO().Set("tm_mutated", 1);

                        // Max health is read after SetLevel, raised by 25%, and the creature is
                        // healed to that new maximum.
                        float hp = ch.GetMaxHealth() * 1.25f;
                        ch.SetMaxHealth(hp);
                        ch.SetHealth(hp);

                        if (ZNetScene.instance != null)
                        {
                            GameObject fx = ZNetScene.instance.GetPrefab("fx_crit") 
                                ?? ZNetScene.instance.GetPrefab("vfx_Levelup");
                            if (fx != null)
                            {
                                GameObject spawn = Object.Instantiate(fx, ch.GetCenterPoint(), Quaternion.identity);
                                Object.Destroy(spawn, 3.5f);
                            }
                        }

                        if (Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, pos) < 35.0f)
                        {
                            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                                string.Format(global::TameMate.SoldaVia.ModLanguage.Text("<color=#00ffff><b>¡MUTACIÓN GENÉTICA!</b></color>\n<color=#ffffff>Una cría de {0} nació con nivel {1} y vitalidad aumentada.</color>"), ch.GetHoverName(), newLevel + 1));
                        }

                        // Stops the scan, so candidates after this one stay unchecked and can
                        // still roll on a later call.
                        break;
                    }
                }
            }
        }
    }
}

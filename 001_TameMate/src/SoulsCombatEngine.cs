/*
 * Applies Souls-style damage rules when a player hits a character, using three dictionaries keyed
 * by the target's instance id: the time of the last parry, the time of the last companion hit and
 * the posture built up so far. The block patch at the end records parries, and RecordCompanionHit
 * records companion hits. ApplySoulsCombatModifiers reads both in a fixed order: riposte, or else
 * backstab, flank and companion focus; then pack posture, boss weakness and the damage floor. Each
 * step multiplies the same HitData in place and may give skill XP through SkillsEngine.
 * OnCharacterDestroyed must be called for each id, or its entries stay in the dictionaries.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TameMate
{
    /// <summary>
    /// Motor de Combate Estilo Souls y Supervivencia Nórdica para TameMate.
    /// Implementa el Contragolpe Visceral (Parry), Daño por Espalda, Flanqueo Coordinado,
    /// Ruptura de Postura y Piso de Daño Mínimo contra Jefes/Elites, y Maestría Apex.
    /// </summary>
    internal static class SoulsCombatEngine
    {
        // ==========================================
        // 1. ESTADO Y CONTROLADORES EN MEMORIA
        // ==========================================
        private static readonly Dictionary<int, float> LastParriedTime = new Dictionary<int, float>(32);
        /// <summary>
        /// Holds Time.time values compared against a 2.5 second window in
        /// ApplySoulsCombatModifiers.
        /// </summary>
        private static readonly Dictionary<int, float> LastCompanionHitTime = new Dictionary<int, float>(32);
        /// <summary>
        /// Holds accumulated push force per target; reset to zero on each posture break.
        /// </summary>
        private static readonly Dictionary<int, float> PostureDamage = new Dictionary<int, float>(32);

        /// <summary>
        /// A single static value, so the dodge cooldown is shared by every player passed in, not
        /// kept per player.
        /// </summary>
        private static float lastDodgeAdrenalineTime = 0f;

        // ==========================================
        // 2. MANEJADORES DE EVENTOS
        // ==========================================
        internal static void OnCharacterDestroyed(int id)
        {
            // Remove does nothing for missing keys, so calling this for a character that never
            // fought is harmless.
            LastParriedTime.Remove(id);
            LastCompanionHitTime.Remove(id);
            PostureDamage.Remove(id);
        }

        internal static void OnPlayerParry(Character attacker)
        {
            if (!attacker) return;
            int id = attacker.GetInstanceID();
            // A later hit within the visceral window of this timestamp becomes a riposte.
            LastParriedTime[id] = Time.time;

            if (Player.m_localPlayer)
            {
                SkillsEngine.RaiseVisceralArts(Player.m_localPlayer, 2.0f);
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "<color=#FFD700>🛡️ ¡PARADA PERFECTA! (Ventana de Contragolpe Abierta)</color>");
            }
        }

        internal static void RecordCompanionHit(Character target)
        {
            if (!target) return;
            // Overwrites any earlier time, so only the latest companion hit counts for the 2.5
            // second posture window.
            LastCompanionHitTime[target.GetInstanceID()] = Time.time;
        }

        internal static void OnPlayerDodgeRoll(Player player)
        {
            if (!player || !TameMateConfig.DodgeAdrenalineEnabled.Value) return;

            float now = Time.time;
            // Example: a roll at 10.0 is handled, one at 11.0 is ignored, and one at 11.2 is
            // handled again.
            if (now < lastDodgeAdrenalineTime + 1.2f) return;
            lastDodgeAdrenalineTime = now;

            // Recuperar aguante al evadir con un enemigo cerca
            var enemy = BaseAI.FindClosestEnemy(player, player.transform.position, 25f);
            // The cooldown timestamp is already spent even when no enemy is within 25 units.
            if (enemy != null)
            {
                // 15 plus 10 times the Visceral Arts factor, so a factor of 0.5 gives 20 stamina.
                float staminaGain = SkillsEngine.GetDodgeStamina(player, 15f);
                player.AddStamina(staminaGain);
                SkillsEngine.RaiseVisceralArts(player, 1.0f);
            }
        }

        // ==========================================
        // 3. MODIFICACIÓN CONSCIENTE DE DAÑO (Souls-like)
        // ==========================================
        internal static void ApplySoulsCombatModifiers(Player player, Character target, HitData hit)
        {
            if (!player || !target || hit == null || !TameMateConfig.SoulsCombatEnabled.Value) return;

            bool isBoss = target.IsBoss();
            CreatureTier tier = SupremeTierEngine.GetTier(target);
            float totalDamage = hit.GetTotalDamage();
            // Hits with no damage leave early, so they give no XP and build no posture.
            if (totalDamage <= 0.001f) return;

            int id = target.GetInstanceID();
            bool parryAssisted = false;

            // A) CONTRAGOLPE VISCERAL (Parry/Riposte)
            float parryWindow = SkillsEngine.GetVisceralWindow(player, 3.5f);
            // The window is 3.5 plus 1.5 times the factor. A staggering target counts as a riposte
            // even with no parry record.
            if ((LastParriedTime.TryGetValue(id, out float lastRiposte) && Time.time - lastRiposte <= parryWindow) || target.IsStaggering())
            {
                parryAssisted = true;
                // Removing the record allows only one riposte per parry.
                LastParriedTime.Remove(id);

                // The riposte multiplier is at least 1.5 whatever the config holds.
                float parryMult = Mathf.Max(1.5f, TameMateConfig.ParryRiposteMultiplier.Value);
                hit.ApplyModifier(parryMult);
                hit.m_pushForce *= 1.8f;

                player.Message(MessageHud.MessageType.Center, "<color=#FF4444>⚔️ ¡CONTRAGOLPE VISCERAL!</color>");
                SkillsEngine.RaiseVisceralArts(player, 3.0f);
            }

            // Backstab, flank and companion focus are skipped on a riposte, so they never stack
            // with it.
            if (!parryAssisted)
            {
                // B) DAÑO POR LA ESPALDA / FLANQUEO
                Vector3 dirFromTarget = (player.transform.position - target.transform.position).normalized;
                // The dot is -1 when the player stands straight behind the target and 1 in front.
                // Below -0.2 is a backstab, from -0.2 up to 0.35 is a flank, and anything higher
                // gets no bonus.
                float dot = Vector3.Dot(target.transform.forward, dirFromTarget);

                if (dot < -0.2f)
                {
                    // ATAQUE POR LA ESPALDA
                    float backstabMult = SkillsEngine.GetBackstabBonus(player, TameMateConfig.BackstabDamageBonus.Value);
                    // Example: a config bonus of 0.3 with a factor of 0.5 gives 0.4, so damage is
                    // multiplied by 1.4 and the message shows +40%.
                    hit.ApplyModifier(1f + backstabMult);
                    hit.m_pushForce *= 1.4f;

                    int percent = Mathf.RoundToInt(backstabMult * 100f);
                    player.Message(MessageHud.MessageType.TopLeft, $"<color=#FF9900>🗡️ ¡Golpe por la Espalda! (+{percent}%)</color>");
                    SkillsEngine.RaiseVisceralArts(player, 0.8f);
                }
                else if (dot < 0.35f)
                {
                    // ATAQUE POR LOS FLANCOS
                    float flankMult = TameMateConfig.FlankDamageBonus.Value;
                    hit.ApplyModifier(1f + flankMult);
                }

                // FLANQUEO COORDINADO DE COMPAÑEROS
                var ai = target.GetBaseAI();
                if (ai != null)
                {
                    Character targetTarget = ai.GetTargetCreature();
                    // Applies when the target's AI is focused on a tamed creature rather than on
                    // this player.
                    if (targetTarget != null && targetTarget.IsTamed() && targetTarget != player)
                    {
                        hit.ApplyModifier(1.15f);
                        SkillsEngine.RaisePackMastery(player, 0.5f);
                    }
                }
            }

            // C) RUPTURA DE POSTURA COOPERATIVA (Pack Posture Break)
            if (LastCompanionHitTime.TryGetValue(id, out float lastCompHit) && Time.time - lastCompHit <= 2.5f)
            {
                // Runs whether or not the hit was a riposte, as long as a companion hit this
                // target within the last 2.5 seconds.
                float packBonus = SkillsEngine.GetPackStrikeBonus(player, TameMateConfig.PackStrikeBonus.Value);
                hit.ApplyModifier(1f + packBonus);
                SkillsEngine.RaisePackMastery(player, 1.5f);

                // Push force has already been scaled by 1.8 or 1.4 above, and 25 is used when it
                // is zero or less. Example: four hits with the fallback add 100, which reaches the
                // non-boss threshold of 90 on the fourth hit.
                float pushF = (hit.m_pushForce > 0) ? hit.m_pushForce : 25f;
                float postureState;
                PostureDamage.TryGetValue(id, out postureState);

                postureState += pushF;
                PostureDamage[id] = postureState;

                float threshold = isBoss ? 260f : 90f;
                if (postureState >= threshold)
                {
                    // Posture is reset before the stagger, so the next break has to build up from
                    // zero.
                    PostureDamage[id] = 0f;
                    // The target is staggered against the direction of the hit.
                    target.Stagger(-hit.m_dir);
                    player.Message(MessageHud.MessageType.TopLeft, "<color=#00FFAA>💥 ¡RUPTURA DE POSTURA! (Enemigo Desestabilizado)</color>");
                }
                else
                {
                    int percent = Mathf.RoundToInt(packBonus * 100f);
                    player.Message(MessageHud.MessageType.TopLeft, $"<color=#76C7FF>🐾 ¡Ataque Combinado de Manada! (+{percent}%)</color>");
                }
            }

            if (isBoss)
            {
                // Boss weakness is applied before the floor, so the floor check sees the boosted
                // damage.
                ApplyBossWeaknessSurge(target, hit, player);
            }

            // D) PISO DE DAÑO MINIMO CONTRA JEFES Y CONTROL DE MINIBOSSES (Apex Instinct)
            if (isBoss || tier >= CreatureTier.Legendary)
            {
                // totalDamage was read before any modifier in this method, so the floor is a
                // fraction of the hit's original damage.
                float baseFloor = Mathf.Clamp(TameMateConfig.MinimumDamageFloorPercent.Value, 0.15f, 0.60f);
                float floorPercent = SkillsEngine.GetMinDamageFloorPercent(player, baseFloor);
                float minDamage = totalDamage * floorPercent;

                if (parryAssisted)
                {
                    // After a riposte the target becomes 1.5 times the original damage instead.
                    minDamage = totalDamage * 1.5f;
                }

                if (hit.GetTotalDamage() < minDamage)
                {
                    // Example: current damage 40 against a minimum of 60 gives a multiplier of
                    // 1.5. The Max keeps the divisor from being zero.
                    float multiplierNeeded = minDamage / Mathf.Max(0.01f, hit.GetTotalDamage());
                    hit.ApplyModifier(multiplierNeeded);
                }

                SkillsEngine.RaiseApexInstinct(player, 0.4f);
            }
        }

        private static void ApplyBossWeaknessSurge(Character boss, HitData hit, Player player)
        {
            // The "(Clone)" suffix is stripped and the name lowercased. Matching is by substring
            // and the first matching branch wins, so any name containing "elder" counts.
            string nameL = boss.name.Replace("(Clone)", "").Trim().ToLowerInvariant();
            bool weaknessHit = false;

            if (nameL.Contains("eikthyr") && (hit.m_damage.m_fire > 0 || hit.m_damage.m_pierce > 0))
            {
                weaknessHit = true;
            }
            else if ((nameL.Contains("gd_king") || nameL.Contains("theelder") || nameL.Contains("elder")) && hit.m_damage.m_fire > 0)
            {
                weaknessHit = true;
            }
            else if (nameL.Contains("bonemass") && (hit.m_damage.m_blunt > 0 || hit.m_damage.m_frost > 0))
            {
                weaknessHit = true;
            }
            else if ((nameL.Contains("dragon") || nameL.Contains("moder")) && (hit.m_damage.m_fire > 0 || hit.m_damage.m_pierce > 0))
            {
                weaknessHit = true;
            }
            else if ((nameL.Contains("goblinking") || nameL.Contains("yagluth")) && (hit.m_damage.m_spirit > 0 || hit.m_damage.m_frost > 0))
            {
                weaknessHit = true;
            }
            else if ((nameL.Contains("queen") || nameL.Contains("seekerqueen")) && hit.m_damage.m_blunt > 0)
            {
                weaknessHit = true;
            }
            else if (nameL.Contains("fader") && (hit.m_damage.m_frost > 0 || hit.m_damage.m_lightning > 0))
            {
                weaknessHit = true;
            }
            else if ((nameL.Contains("frozenking") || nameL.Contains("deepnorth") || nameL.Contains("frostking") || nameL.Contains("winter")) && (hit.m_damage.m_fire > 0 || hit.m_damage.m_lightning > 0))
            {
                weaknessHit = true;
            }

            if (weaknessHit)
            {
                // 1.3 plus 0.2 times the Apex Instinct factor; a factor of 1 gives 1.5, shown as
                // +50%.
                float multiplier = SkillsEngine.GetElementalOverloadMultiplier(player, 1.3f);
                hit.ApplyModifier(multiplier);

                SkillsEngine.RaiseApexInstinct(player, 1.5f);

                int percent = Mathf.RoundToInt((multiplier - 1.0f) * 100f);
                player.Message(MessageHud.MessageType.TopLeft, $"<color=#FF66FF>⚡ ¡DEBILIDAD ELEMENTAL EXPLOTADA! (+{percent}%)</color>");
            }
        }
    }

    // ==========================================
    // PARCHE HARMONY PARA PARRY LOCAL
    // ==========================================
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class HumanoidBlockAttackPatch
    {
        private static void Postfix(Humanoid __instance, HitData hit, Character attacker, ref bool __result)
        {
            // Only successful blocks by the local player against a non-null attacker go further.
            if (!__result || __instance != Player.m_localPlayer || attacker == null) return;
            // The block counts as a parry only when the attacker is staggering at the moment this
            // postfix runs.
            if (attacker.IsStaggering())
            {
                SoulsCombatEngine.OnPlayerParry(attacker);
            }
        }
    }
}

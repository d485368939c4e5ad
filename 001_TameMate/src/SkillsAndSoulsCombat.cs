/*
 * Registers twelve custom skills through Jotunn's SkillManager, turns each skill's 0 to 1 factor
 * into gameplay numbers, and uses several of those numbers to reshape a player's melee hit.
 * SkillsEngine.Init must run first; until it does, every skill type stays 0, and every getter
 * returns 0 or a base-only value while every raise call does nothing. SoulsCombatEngine keeps
 * per-character parry times, companion-hit times and posture totals keyed by Unity instance ID.
 * Parry, companion-hit and dodge events fill that state, and ApplySoulsCombatModifiers reads it to
 * scale a HitData. A Harmony postfix on Humanoid.BlockAttack reports parries, and the experience
 * earned along the way goes back through SkillsEngine.RaiseSkill.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using TameMate.SoldaVia;
using Debug = UnityEngine.Debug;

namespace TameMate
{
    /// <summary>
    /// Static registry of the mod's skills plus formulas that map a skill factor (0 to 1) onto
    /// bonuses; getters with a base value return that base at factor 0.
    /// </summary>
    internal static class SkillsEngine
    {
        /// <summary>
        /// Each identifier is handed to Jotunn to register one skill, so the twelve strings must
        /// stay distinct from each other.
        /// </summary>
        public const string PackMasteryId    = "com.solrerex.tamemate.skill.packmastery";
        public const string VisceralArtsId   = "com.solrerex.tamemate.skill.visceralarts";
        public const string NecroticLoreId   = "com.solrerex.tamemate.skill.necroticlore";
        public const string ApexInstinctId   = "com.solrerex.tamemate.skill.apexinstinct";
        public const string PrimalResilienceId = "com.solrerex.tamemate.skill.primalresilience";
        public const string CulinaryArtsId    = "com.solrerex.tamemate.skill.culinaryarts";
        public const string HomesteadMasteryId= "com.solrerex.tamemate.skill.homesteadmastery";
        public const string CraftingId        = "com.solrerex.tamemate.skill.crafting";
        public const string SailingId         = "com.solrerex.tamemate.skill.sailing";
        public const string StrengthId        = "com.solrerex.tamemate.skill.strength";
        public const string VitalityId        = "com.solrerex.tamemate.skill.vitality";
        public const string HuntingId         = "com.solrerex.tamemate.skill.hunting";

        /// <summary>
        /// A value of 0 means the skill is not registered; GetFactor, GetLevel and RaiseSkill test
        /// for 0 and return 0 or return early.
        /// </summary>
        public static Skills.SkillType PackMastery { get; private set; } = (Skills.SkillType)0;
        public static Skills.SkillType VisceralArts { get; private set; } = (Skills.SkillType)0;
        public static Skills.SkillType NecroticLore { get; private set; } = (Skills.SkillType)0;
        public static Skills.SkillType ApexInstinct { get; private set; } = (Skills.SkillType)0;
        public static Skills.SkillType PrimalResilience { get; private set; } = (Skills.SkillType)0;
        public static Skills.SkillType CulinaryArts     { get; private set; } = (Skills.SkillType)0;
        public static Skills.SkillType HomesteadMastery { get; private set; } = (Skills.SkillType)0;
        public static Skills.SkillType Crafting         { get; private set; } = (Skills.SkillType)0;
        public static Skills.SkillType Sailing          { get; private set; } = (Skills.SkillType)0;
        public static Skills.SkillType Strength         { get; private set; } = (Skills.SkillType)0;
        public static Skills.SkillType Vitality         { get; private set; } = (Skills.SkillType)0;
        public static Skills.SkillType Hunting          { get; private set; } = (Skills.SkillType)0;

        /// <summary>
        /// Per-skill state used only for the local player: a short-lived factor cache and a raise
        /// throttle with buffered experience.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Skills.SkillType, SkillCacheEntry> s_skillCache = new System.Collections.Generic.Dictionary<Skills.SkillType, SkillCacheEntry>(8);
        /// <summary>
        /// A missing entry reads as all zeros, which means no cached factor (Expiry 0 is already
        /// past) and no throttle (NextRaiseTime 0), so the first raise goes straight through.
        /// </summary>
        private struct SkillCacheEntry { public float Factor; public float Expiry; public float NextRaiseTime; public float PendingXp; }

        private static bool initialized = false;
        internal static void Init()
        {
            // The flag is set before registration, so a second call returns at once even if the
            // first one threw partway.
            if (initialized) return;
            initialized = true;

            // If one AddSkill throws, the skills registered before it keep their types and the
            // rest stay 0, which the getters then treat as unregistered.
            try
            {
                PackMastery     = SkillManager.Instance.AddSkill(new SkillConfig { Identifier = PackMasteryId,   Name = "$tm071_text_884", Description = "$tm071_text_668", IncreaseStep = 1f });
                VisceralArts    = SkillManager.Instance.AddSkill(new SkillConfig { Identifier = VisceralArtsId,  Name = "$tm071_text_413", Description = "$tm071_text_401", IncreaseStep = 1f });
                NecroticLore    = SkillManager.Instance.AddSkill(new SkillConfig { Identifier = NecroticLoreId,  Name = "$tm071_text_816", Description = "$tm071_text_752", IncreaseStep = 1f });
                ApexInstinct    = SkillManager.Instance.AddSkill(new SkillConfig { Identifier = ApexInstinctId,  Name = "$tm071_text_720", Description = "$tm071_text_419", IncreaseStep = 1f });
                PrimalResilience = SkillManager.Instance.AddSkill(new SkillConfig { Identifier = PrimalResilienceId, Name = "$tm071_text_856", Description = "$tm071_text_678", IncreaseStep = 1f });
                CulinaryArts   = SkillManager.Instance.AddSkill(new SkillConfig { Identifier = CulinaryArtsId,   Name = "$tm071_text_412", Description = "$tm071_text_669", IncreaseStep = 1f });
                HomesteadMastery = SkillManager.Instance.AddSkill(new SkillConfig { Identifier = HomesteadMasteryId, Name = "$tm071_text_649", Description = "$tm071_text_511", IncreaseStep = 1f });
                Crafting       = SkillManager.Instance.AddSkill(new SkillConfig { Identifier = CraftingId,       Name = "$tm071_text_598", Description = "$tm071_text_523", IncreaseStep = 1f });
                Sailing        = SkillManager.Instance.AddSkill(new SkillConfig { Identifier = SailingId,        Name = "$tm071_text_698", Description = "$tm071_text_420", IncreaseStep = 1f });
                Strength       = SkillManager.Instance.AddSkill(new SkillConfig { Identifier = StrengthId,       Name = "$tm071_text_746", Description = "$tm071_text_418", IncreaseStep = 1f });
                Vitality       = SkillManager.Instance.AddSkill(new SkillConfig { Identifier = VitalityId,       Name = "$tm071_text_887", Description = "$tm071_text_606", IncreaseStep = 1f });
                Hunting        = SkillManager.Instance.AddSkill(new SkillConfig { Identifier = HuntingId,        Name = "$tm071_text_447", Description = "$tm071_text_751", IncreaseStep = 1f });

                Plugin.Log?.LogInfo(ModLanguage.Text("TameMate SkillsEngine: 12 habilidades registradas con éxito vía Jotunn."));
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning(ModLanguage.Text("Error registrando habilidades en SkillsEngine: ") + ex.Message);
            }
        }

        /// <summary>
        /// Returns the player's skill factor clamped to 0..1, or 0 for a missing player, an
        /// unregistered skill or any exception.
        /// </summary>
        public static float GetFactor(Player player, Skills.SkillType skill)
        {
            if (!player || skill == (Skills.SkillType)0) return 0f;
            float now = Time.time;
            // Only the local player is cached, and a cached value is served for up to one second;
            // other players are queried every call.
            if (player == Player.m_localPlayer && s_skillCache.TryGetValue(skill, out SkillCacheEntry e) && now < e.Expiry) return e.Factor;
            try
            {
                float f = Mathf.Clamp01(player.GetSkillFactor(skill));
                // The entry is read first so that NextRaiseTime and PendingXp survive while only
                // Factor and Expiry are refreshed.
                if (player == Player.m_localPlayer) { s_skillCache.TryGetValue(skill, out SkillCacheEntry c); c.Factor = f; c.Expiry = now + 1.0f; s_skillCache[skill] = c; }
                return f;
            }
            catch { return 0f; }
        }

        /// <summary>
        /// Reads the raw level with no cache and no clamp; unlike GetFactor it returns 0 when the
        /// player has no Skills component.
        /// </summary>
        public static float GetLevel(Player player, Skills.SkillType skill)
        {
            if (!player || skill == (Skills.SkillType)0) return 0f;
            try
            {
                Skills skills = player.GetSkills();
                return skills != null ? skills.GetSkillLevel(skill) : 0f;
            }
            catch { return 0f; }
        }

        /// <summary>
        /// Adds experience to a skill; zero or negative xp is ignored and failures are only logged
        /// at debug level.
        /// </summary>
        public static void RaiseSkill(Player player, Skills.SkillType skill, float xp)
        {
            if (!player || skill == (Skills.SkillType)0 || xp <= 0f) return;
            try
            {
                float now = Time.time;
                if (player == Player.m_localPlayer)
                {
                    s_skillCache.TryGetValue(skill, out SkillCacheEntry e);
                    // For the local player, raises are spaced at least 0.75 s apart; an earlier
                    // call only banks its xp. Example: raise 1 at t=10 goes through, 2 at t=10.3
                    // is banked, then 1 at t=10.8 raises 3.
                    if (now < e.NextRaiseTime) { e.PendingXp += xp; s_skillCache[skill] = e; return; }
                    float total = xp + e.PendingXp;
                    // Expiry is set to 0 so the next GetFactor rereads the factor after the level
                    // change instead of serving the cached one.
                    e.PendingXp = 0f; e.NextRaiseTime = now + 0.75f; e.Expiry = 0f; s_skillCache[skill] = e;
                    player.RaiseSkill(skill, total);
                }
                else
                {
                    // Other players are not throttled or buffered; each call raises at once.
                    player.RaiseSkill(skill, xp);
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogDebug(string.Format(ModLanguage.Text("Error al subir habilidad {0}: {1}"), skill, e.Message));
            }
        }

        public static void RaisePackMastery(Player player, float xp = 1f) => RaiseSkill(player, PackMastery, xp);

        /// <summary>
        /// Example: factor 0.5 gives 1 + 0.25 × 0.5 = 1.125, so the multiplier runs from 1.0 to
        /// 1.25.
        /// </summary>
        public static float GetPackSpeedMultiplier(Player player)
        {
            float f = GetFactor(player, PackMastery);
            return 1f + (0.25f * f);
        }

        public static float GetRidingStaminaDiscount(Player player)
        {
            float f = GetFactor(player, PackMastery);
            return 0.40f * f; // 0.00 to 0.40 discount (40%)
        }

        /// <summary>
        /// The configured base bonus is passed in, and mastery adds up to 0.15 on top; at factor 1
        /// with base 0.2 the result is 0.35.
        /// </summary>
        public static float GetPackStrikeBonus(Player player, float baseBonus)
        {
            float f = GetFactor(player, PackMastery);
            return baseBonus + (0.15f * f);
        }

        public static float GetBreedingMutationBonus(Player player)
        {
            float f = GetFactor(player, PackMastery);
            return 0.10f * f; // 0.00 to 0.10 added target mutation probability
        }

        public static void RaiseVisceralArts(Player player, float xp = 1f) => RaiseSkill(player, VisceralArts, xp);

        /// <summary>
        /// Seconds after a parry in which a hit counts as a riposte: 3.5 s at factor 0, up to 5 s
        /// at factor 1 with the default base.
        /// </summary>
        public static float GetVisceralWindow(Player player, float baseWindow = 3.5f)
        {
            float f = GetFactor(player, VisceralArts);
            return baseWindow + (1.5f * f);
        }

        /// <summary>
        /// Stamina given back by a dodge near enemies: 15 at factor 0, up to 25 at factor 1 with
        /// the default base.
        /// </summary>
        public static float GetDodgeStamina(Player player, float baseStamina = 15f)
        {
            float f = GetFactor(player, VisceralArts);
            return baseStamina + (10f * f);
        }

        public static float GetBackstabBonus(Player player, float baseBonus)
        {
            float f = GetFactor(player, VisceralArts);
            return baseBonus + (0.20f * f);
        }

        public static void RaiseNecroticLore(Player player, float xp = 1f) => RaiseSkill(player, NecroticLore, xp);

        /// <summary>
        /// Default range runs from 0.15 to 0.25.
        /// </summary>
        public static float GetLifeLeechRatio(Player player, float baseLeech = 0.15f)
        {
            float f = GetFactor(player, NecroticLore);
            return baseLeech + (0.10f * f);
        }

        /// <summary>
        /// The base is multiplied by 1 + factor, so the default 600 rises to 1200 at factor 1.
        /// </summary>
        public static float GetUndeadBuffDuration(Player player, float baseDuration = 600f)
        {
            float f = GetFactor(player, NecroticLore);
            return baseDuration * (1f + f);
        }

        public static void RaiseApexInstinct(Player player, float xp = 1f) => RaiseSkill(player, ApexInstinct, xp);

        /// <summary>
        /// Adds up to 0.15 to a floor fraction; with base 0.3 and factor 0.5 the result is 0.375.
        /// </summary>
        public static float GetMinDamageFloorPercent(Player player, float baseFloor)
        {
            float f = GetFactor(player, ApexInstinct);
            return baseFloor + (0.15f * f);
        }

        /// <summary>
        /// Default range is 1.30 to 1.50, and the result is applied as a damage multiplier on a
        /// weakness hit.
        /// </summary>
        public static float GetElementalOverloadMultiplier(Player player, float baseMultiplier = 1.30f)
        {
            float f = GetFactor(player, ApexInstinct);
            return baseMultiplier + (0.20f * f);
        }

        public static void RaisePrimalResilience(Player player, float xp = 1f) => RaiseSkill(player, PrimalResilience, xp);

        /// <summary>
        /// Returns a fraction from 0 to 0.20 with no base term.
        /// </summary>
        public static float GetBloodMoonDamageReduction(Player player)
        {
            float f = GetFactor(player, PrimalResilience);
            return 0.20f * f;
        }

        public static float GetFoodNutrientBonus(Player player)
        {
            float f = GetFactor(player, PrimalResilience);
            return 0.15f * f;
        }

        public static void RaiseCulinaryArts(Player player, float xp = 1.5f) => RaiseSkill(player, CulinaryArts, xp);

        /// <summary>
        /// Unlike most getters this one has a fixed floor: 0.15 at factor 0, 0.35 at factor 1.
        /// </summary>
        public static float GetCulinaryDurationBonus(Player player)
        {
            float f = GetFactor(player, CulinaryArts);
            return 0.15f + (0.20f * f);
        }

        public static float GetCulinaryStatBonus(Player player)
        {
            float f = GetFactor(player, CulinaryArts);
            return 0.10f + (0.15f * f);
        }

        public static void RaiseHomesteadMastery(Player player, float xp = 1.5f) => RaiseSkill(player, HomesteadMastery, xp);

        /// <summary>
        /// Chance from 0.05 up to 0.35.
        /// </summary>
        public static float GetHomesteadHarvestBonusChance(Player player)
        {
            float f = GetFactor(player, HomesteadMastery);
            return 0.05f + (0.30f * f);
        }

        public static float GetHomesteadStaminaDiscount(Player player)
        {
            float f = GetFactor(player, HomesteadMastery);
            return 0.15f + (0.25f * f);
        }

        /// <summary>
        /// Seconds from 180 up to 720.
        /// </summary>
        public static float GetHomesteadRestedBonusSeconds(Player player)
        {
            float f = GetFactor(player, HomesteadMastery);
            return 180f + (540f * f);
        }

        /// <summary>
        /// True when the player stands within 60 m of the profile's custom spawn point or is
        /// sheltered with comfort level 2 or higher.
        /// </summary>
        public static bool IsAtHomestead(Player player)
        {
            if (!player) return false;
            Vector3 pos = player.transform.position;

            // A missing game, profile or spawn point collapses to Vector3.zero, which is then
            // treated as no spawn point.
            Vector3 nullableSpawnPos = Game.instance?.GetPlayerProfile()?.GetCustomSpawnPoint() ?? Vector3.zero;
            Vector3 spawnPos = (nullableSpawnPos != Vector3.zero) ? nullableSpawnPos : Vector3.zero;
            if (spawnPos != Vector3.zero)
            {
                // 3600 is 60 squared, so this is a 60 m radius checked without a square root.
                if (Vector3.SqrMagnitude(pos - spawnPos) <= 3600f) return true;
            }

            if (player.InShelter() && player.GetComfortLevel() >= 2) return true;

            return false;
        }

        public static void RaiseCrafting(Player player, float xp = 2.0f) => RaiseSkill(player, Crafting, xp);

        public static float GetCraftingDurabilityMultiplier(Player player)
        {
            float f = GetFactor(player, Crafting);
            return 1f + (0.50f * f); // 1.0x to 1.5x durability multiplier
        }

        public static void RaiseSailing(Player player, float xp = 1.0f) => RaiseSkill(player, Sailing, xp);

        public static float GetSailingSpeedMultiplier(Player player)
        {
            float f = GetFactor(player, Sailing);
            return 1f + (0.35f * f); // 1.0x to 1.35x ship speed multiplier
        }

        public static void RaiseStrength(Player player, float xp = 1.0f) => RaiseSkill(player, Strength, xp);

        public static float GetStrengthWeightBonus(Player player)
        {
            float f = GetFactor(player, Strength);
            return 25f + (75f * f); // 25kg to 100kg free weight threshold
        }

        public static float GetStrengthPushBonus(Player player)
        {
            float f = GetFactor(player, Strength);
            return 0.10f + (0.15f * f); // 10% to 25% push force bonus
        }

        public static void RaiseVitality(Player player, float xp = 1.0f) => RaiseSkill(player, Vitality, xp);

        public static float GetVitalityHealthBonus(Player player)
        {
            float f = GetFactor(player, Vitality);
            return 15f + (35f * f); // 15 to 50 max health
        }

        public static float GetVitalityRegenBonus(Player player)
        {
            float f = GetFactor(player, Vitality);
            return 0.10f + (0.20f * f); // 10% to 30% hp regeneration multiplier
        }

        public static void RaiseHunting(Player player, float xp = 1.5f) => RaiseSkill(player, Hunting, xp);

        public static float GetHuntingLootMultiplier(Player player)
        {
            float f = GetFactor(player, Hunting);
            return 1f + (0.50f * f); // 1.0x to 1.5x extra loot drop multiplier
        }

        public static float GetHuntingTrophyBonusChance(Player player)
        {
            float f = GetFactor(player, Hunting);
            return 0.10f + (0.25f * f); // 10% to 35% chance for double trophies
        }
    }

    /// <summary>
    /// Holds the combat state and the damage pipeline for player hits; all dictionaries are keyed
    /// by Character.GetInstanceID.
    /// </summary>
    internal static class SoulsCombatEngine
    {
        /// <summary>
        /// Time of the last successful parry against each attacker, consumed by the next riposte on
        /// that attacker.
        /// </summary>
        private static readonly Dictionary<int, float> LastParriedTime = new Dictionary<int, float>(32);
        /// <summary>
        /// Time a companion last hit each target, used for the 2.5 s pack strike window.
        /// </summary>
        private static readonly Dictionary<int, float> LastCompanionHitTime = new Dictionary<int, float>(32);
        /// <summary>
        /// Posture damage built up on each target by pack strikes, reset to 0 whenever it breaks.
        /// </summary>
        private static readonly Dictionary<int, float> PostureDamage = new Dictionary<int, float>(32);
        /// <summary>
        /// A single timestamp shared by every player who dodges, so the 1.2 s cooldown is global
        /// rather than per player.
        /// </summary>
        private static float lastDodgeAdrenalineTime = 0f;

        /// <summary>
        /// Drops all three entries for a character; without it the dictionaries keep entries for
        /// IDs that are gone.
        /// </summary>
        internal static void OnCharacterDestroyed(int id)
        {
            LastParriedTime.Remove(id);
            LastCompanionHitTime.Remove(id);
            PostureDamage.Remove(id);
        }

        /// <summary>
        /// Opens the riposte window against the attacker and gives the local player 2 Visceral Arts
        /// xp.
        /// </summary>
        internal static void OnPlayerParry(Character attacker)
        {
            if (!attacker) return;
            LastParriedTime[attacker.GetInstanceID()] = Time.time;
            if (Player.m_localPlayer)
            {
                SkillsEngine.RaiseVisceralArts(Player.m_localPlayer, 2.0f);
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModLanguage.Text("<color=#FFD700>🛡️ ¡PARADA PERFECTA! (Ventana de Contragolpe Abierta)</color>"));
            }
        }

        internal static void RecordCompanionHit(Character target)
        {
            if (!target) return;
            LastCompanionHitTime[target.GetInstanceID()] = Time.time;
        }

        /// <summary>
        /// Refunds stamina on a dodge only when the feature is enabled, the cooldown has passed and
        /// an enemy is within 25 m.
        /// </summary>
        internal static void OnPlayerDodgeRoll(Player player)
        {
            if (!player || !TameMateConfig.DodgeAdrenalineEnabled.Value) return;
            // The cooldown timestamp is written before the enemy search, so a dodge with no enemy
            // nearby still uses up the 1.2 s.
            if (Time.time < lastDodgeAdrenalineTime + 1.2f) return; // Cooldown de 1.2s por esquive
            lastDodgeAdrenalineTime = Time.time;

            // Detectamos si hay enemigos hostiles en 25m de radio
            GameObject enemyObj = BaseAI.FindClosestEnemy(player, player.transform.position, 25f);
            if (enemyObj != null)
            {
                float stamina = SkillsEngine.GetDodgeStamina(player, 15f);
                player.AddStamina(stamina);
                SkillsEngine.RaiseVisceralArts(player, 1f);
            }
        }

        /// <summary>
        /// Scales a player's hit on a target in a fixed order: riposte or positional bonus, pack
        /// aggression bonus, pack strike and posture, boss weakness, and finally the damage floor.
        /// </summary>
        internal static void ApplySoulsCombatModifiers(Player player, Character target, HitData hit)
        {
            if (!player || !target || hit == null || !TameMateConfig.SoulsCombatEnabled.Value) return;
            bool isBoss = target.IsBoss();
            CreatureTier tier = SupremeTierEngine.GetTier(target);
            // This total is taken before any modifier and stays the reference for the damage floor
            // at the end.
            float rawDam = hit.GetTotalDamage();
            if (rawDam <= 0.001f) return;

            int targetId = target.GetInstanceID();
            bool isRiposteHit = false;

            // 1. RIPOSTE PARRY CHECK VISCERAL
            float visceralWindow = SkillsEngine.GetVisceralWindow(player, 3.5f);
            // A hit is a riposte either inside the parry window or whenever the target is already
            // staggering, even with no recorded parry.
            if ((LastParriedTime.TryGetValue(targetId, out float pTime) && Time.time - pTime <= visceralWindow) || target.IsStaggering())
            {
                isRiposteHit = true;
                // The parry entry is removed so one parry grants only one riposte.
                LastParriedTime.Remove(targetId);
                // The configured multiplier is raised to at least 1.5 if set lower.
                float riposteMult = Mathf.Max(1.5f, TameMateConfig.ParryRiposteMultiplier.Value);
                hit.ApplyModifier(riposteMult);
                hit.m_pushForce *= 1.8f;
                
                player.Message(MessageHud.MessageType.Center, ModLanguage.Text("<color=#FF4444>⚔️ ¡CONTRAGOLPE VISCERAL!</color>"));
                SkillsEngine.RaiseVisceralArts(player, 3.0f);
            }

            // 2. VENTANA DE BACKSTAB / FLANQUEO VISCERAL (Si no fue Riposte de Parry)
            if (!isRiposteHit)
            {
                // The dot product of the target's facing and the direction to the player is below
                // -0.2 when the player is behind the target.
                Vector3 dirToPlayer = (player.transform.position - target.transform.position).normalized;
                float dot = Vector3.Dot(target.transform.forward, dirToPlayer);

                if (dot < -0.2f) // Back attack (target not facing player)
                {
                    float backstabBonus = SkillsEngine.GetBackstabBonus(player, TameMateConfig.BackstabDamageBonus.Value);
                    hit.ApplyModifier(1f + backstabBonus);
                    hit.m_pushForce *= 1.4f;
                    int bPer = Mathf.RoundToInt(backstabBonus * 100f);
                    player.Message(MessageHud.MessageType.TopLeft, string.Format(ModLanguage.Text("<color=#FF9900>🗡️ ¡Golpe por la Espalda! (+{0}%)</color>"), bPer));
                    SkillsEngine.RaiseVisceralArts(player, 0.8f);
                }
                else if (dot < 0.35f) // Side attack
                {
                    // Side hits fall in the band from -0.2 up to 0.35 and use the flat configured
                    // bonus with no skill scaling.
                    float flankBonus = TameMateConfig.FlankDamageBonus.Value;
                    hit.ApplyModifier(1f + flankBonus);
                }

                // Artes de Manada Armónicas: Si la criatura está atacando a tu mascota, tu daño recibe un aumento del 15%
                BaseAI ai = target.GetBaseAI();
                if (ai != null)
                {
                    // Gives a flat 15% when the target's AI is aimed at a tamed creature other
                    // than this player; riposte hits skip this bonus.
                    Character targetCreature = ai.GetTargetCreature();
                    if (targetCreature != null && targetCreature.IsTamed() && targetCreature != player)
                    {
                        hit.ApplyModifier(1.15f); // +15% damage
                        SkillsEngine.RaisePackMastery(player, 0.5f);
                    }
                }
            }

            // 3. HUNTER'S LETHALITY: ¡PACK STRIKE (SINERGIA)!
            if (LastCompanionHitTime.TryGetValue(targetId, out float cTime))
            {
                // Only companion hits from the last 2.5 s count; older entries are left in place
                // and simply ignored.
                if (Time.time - cTime <= 2.5f)
                {
                    float packStrikeBonus = SkillsEngine.GetPackStrikeBonus(player, TameMateConfig.PackStrikeBonus.Value);
                    hit.ApplyModifier(1f + packStrikeBonus); // Bonus dynamically scaled
                    SkillsEngine.RaisePackMastery(player, 1.5f);

                    // Acumular postura causada por la manada sinérgica
                    float pAdd = hit.m_pushForce > 0f ? hit.m_pushForce : 25f;
                    // Posture grows by the hit's push force, or by 25 when that is 0. Example:
                    // four pushless strikes on a normal target give 100, which passes the
                    // threshold of 90.
                    if (!PostureDamage.TryGetValue(targetId, out float cur)) cur = 0f;
                    cur += pAdd;
                    PostureDamage[targetId] = cur;

                    // Bosses need 260 posture, other targets 90.
                    float pThreshold = isBoss ? 260f : 90f;
                    if (cur >= pThreshold)
                    {
                        PostureDamage[targetId] = 0f;
                        // The stagger is sent opposite to the hit direction, and the total is
                        // reset first so the next break starts from zero.
                        target.Stagger(-hit.m_dir);
                        player.Message(MessageHud.MessageType.TopLeft, ModLanguage.Text("<color=#00FFAA>💥 ¡RUPTURA DE POSTURA! (Enemigo Desestabilizado)</color>"));
                    }
                    else
                    {
                        int perPer = Mathf.RoundToInt(packStrikeBonus * 100f);
                        player.Message(MessageHud.MessageType.TopLeft, string.Format(ModLanguage.Text("<color=#76C7FF>🐾 ¡Ataque Combinado de Manada! (+{0}%)</color>"), perPer));
                    }
                }
            }

            // 4. APEX INSTINK - WEAKNESSES HUNTER
            if (isBoss)
            {
                // Bosses get the weakness check before the floor so that the floor sees the
                // boosted total.
                ApplyBossWeaknessSurge(target, hit, player);
            }

            // 5. MINIMUM DAMAGE FLOOR
            if (isBoss || (int)tier >= (int)CreatureTier.Apex)
            {
                // The configured floor is clamped to 0.15..0.60 before the skill bonus is added,
                // so the effective floor can reach 0.75.
                float baseFloorPct = Mathf.Clamp(TameMateConfig.MinimumDamageFloorPercent.Value, 0.15f, 0.60f);
                float effectiveFloorPct = SkillsEngine.GetMinDamageFloorPercent(player, baseFloorPct);
                // Example: raw 100, floor 0.3, factor 0.5 gives 0.375, so at least 37.5 damage.
                float minRequiredDam = rawDam * effectiveFloorPct;

                // A riposte replaces the floor with 1.5 times the unmodified damage.
                if (isRiposteHit) minRequiredDam = rawDam * 1.5f;

                if (hit.GetTotalDamage() < minRequiredDam)
                {
                    // The multiplier lifts the current total to exactly the minimum; the 0.01
                    // lower bound avoids dividing by zero.
                    float multiFix = minRequiredDam / Mathf.Max(0.01f, hit.GetTotalDamage());
                    hit.ApplyModifier(multiFix);
                }
                SkillsEngine.RaiseApexInstinct(player, 0.4f);
            }
        }

        /// <summary>
        /// Multiplies the hit when its damage types include one listed for the boss whose prefab
        /// name matches.
        /// </summary>
        private static void ApplyBossWeaknessSurge(Character boss, HitData hit, Player player)
        {
            // The clone suffix is stripped and the name lowercased, so the checks below are
            // case-insensitive substring tests.
            string dName = boss.name.Replace("(Clone)", "").Trim().ToLowerInvariant();
            bool hitsWeakness = false;

            if (dName.Contains("eikthyr"))
            {
                if (hit.m_damage.m_fire > 0f || hit.m_damage.m_pierce > 0f) hitsWeakness = true;
            }
            // The plain "elder" test also matches any name that merely contains that text.
            if (dName.Contains("gd_king") || dName.Contains("theelder") || dName.Contains("elder"))
            {
                if (hit.m_damage.m_fire > 0f) hitsWeakness = true;
            }
            if (dName.Contains("bonemass"))
            {
                if (hit.m_damage.m_blunt > 0f || hit.m_damage.m_frost > 0f) hitsWeakness = true;
            }
            if (dName.Contains("dragon") || dName.Contains("moder"))
            {
                if (hit.m_damage.m_fire > 0f || hit.m_damage.m_pierce > 0f) hitsWeakness = true;
            }
            if (dName.Contains("goblinking") || dName.Contains("yagluth"))
            {
                if (hit.m_damage.m_spirit > 0f || hit.m_damage.m_frost > 0f) hitsWeakness = true;
            }
            if (dName.Contains("queen") || dName.Contains("seekerqueen"))
            {
                if (hit.m_damage.m_blunt > 0f) hitsWeakness = true; // Soft armor
            }
            if (dName.Contains("fader"))
            {
                if (hit.m_damage.m_frost > 0f || hit.m_damage.m_lightning > 0f) hitsWeakness = true;
            }
            if (dName.Contains("frozenking") || dName.Contains("deepnorth") || dName.Contains("frostking") || dName.Contains("winter"))
            {
                if (hit.m_damage.m_fire > 0f || hit.m_damage.m_lightning > 0f) hitsWeakness = true; // Armor break!
            }

            // Several name checks can match, but they only set one flag, so the multiplier is
            // applied at most once per hit.
            if (hitsWeakness)
            {
                float exploitMult = SkillsEngine.GetElementalOverloadMultiplier(player, 1.30f);
                hit.ApplyModifier(exploitMult);
                SkillsEngine.RaiseApexInstinct(player, 1.5f);
                // Shows the bonus as a percent: 1.30 becomes +30.
                int ePer = Mathf.RoundToInt((exploitMult - 1f) * 100f);
                player.Message(MessageHud.MessageType.TopLeft, string.Format(ModLanguage.Text("<color=#FF66FF>⚡ ¡DEBILIDAD ELEMENTAL EXPLOTADA! (+{0}%)</color>"), ePer));
            }
        }
    }

    /// <summary>
    /// Postfix on Humanoid.BlockAttack that reports a parry when the local player's block succeeded
    /// and left the attacker staggering.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class HumanoidBlockAttackPatch
    {
        static void Postfix(Humanoid __instance, HitData hit, Character attacker, ref bool __result)
        {
            // Harmony runs this after the original method, so __result is the block outcome;
            // failed blocks, other humanoids and missing attackers are ignored.
            if (!__result || __instance != Player.m_localPlayer || attacker == null) return;
            if (attacker.IsStaggering())
            {
                SoulsCombatEngine.OnPlayerParry(attacker);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace TameMate
{
    /// <summary>
    /// Motor centralizado de Habilidades (Skills) para TameMate.
    /// Registra, calcula y gestiona las progresiones de habilidad del jugador mediante Jotunn.
    /// Cachea los factores del jugador local durante un segundo.
    /// </summary>
    internal static class SkillsEngine
    {
        /// <summary>
        /// Zero is the "not registered" sentinel; every getter and raiser treats a zero skill type
        /// as absent and returns 0 or does nothing, so a failed Init leaves all bonuses at their
        /// base values.
        /// </summary>
        public static Skills.SkillType PackMastery { get; private set; } = (Skills.SkillType)0;
        public static Skills.SkillType VisceralArts { get; private set; } = (Skills.SkillType)0;
        public static Skills.SkillType NecroticLore { get; private set; } = (Skills.SkillType)0;
        public static Skills.SkillType ApexInstinct { get; private set; } = (Skills.SkillType)0;
        public static Skills.SkillType PrimalResilience { get; private set; } = (Skills.SkillType)0;
        public static Skills.SkillType CulinaryArts { get; private set; } = (Skills.SkillType)0;
        public static Skills.SkillType HomesteadMastery { get; private set; } = (Skills.SkillType)0;
        public static Skills.SkillType Crafting { get; private set; } = (Skills.SkillType)0;
        public static Skills.SkillType Sailing { get; private set; } = (Skills.SkillType)0;
        public static Skills.SkillType Strength { get; private set; } = (Skills.SkillType)0;
        public static Skills.SkillType Vitality { get; private set; } = (Skills.SkillType)0;
        public static Skills.SkillType Hunting { get; private set; } = (Skills.SkillType)0;

        /// <summary>
        /// These identifiers are what Jotunn hashes into the skill type, so renaming one yields a
        /// new skill and strands saved progress under the old one.
        /// </summary>
        public const string PackMasteryId = "com.solrerex.tamemate.skill.packmastery";
        public const string VisceralArtsId = "com.solrerex.tamemate.skill.visceralarts";
        public const string NecroticLoreId = "com.solrerex.tamemate.skill.necroticlore";
        public const string ApexInstinctId = "com.solrerex.tamemate.skill.apexinstinct";
        public const string PrimalResilienceId = "com.solrerex.tamemate.skill.primalresilience";
        public const string CulinaryArtsId = "com.solrerex.tamemate.skill.culinaryarts";
        public const string HomesteadMasteryId = "com.solrerex.tamemate.skill.homesteadmastery";
        public const string CraftingId = "com.solrerex.tamemate.skill.crafting";
        public const string SailingId = "com.solrerex.tamemate.skill.sailing";
        public const string StrengthId = "com.solrerex.tamemate.skill.strength";
        public const string VitalityId = "com.solrerex.tamemate.skill.vitality";
        public const string HuntingId = "com.solrerex.tamemate.skill.hunting";

        /// <summary>
        /// Estructura en memoria para cachear progresiones del jugador local
        /// y acumular la experiencia pendiente entre subidas.
        /// </summary>
        private struct SkillCacheEntry
        {
            /// <summary>
            /// Factor and Expiry serve GetFactor; NextRaiseTime and PendingXp serve RaiseSkill.
            /// Both share one entry per skill, so each writer must read the entry first and keep
            /// the other's fields.
            /// </summary>
            public float Factor;
            public float Expiry;
            public float NextRaiseTime; // ANTI-SPAM protection
            public float PendingXp;
        }

        /// <summary>
        /// Keyed only by skill, not by player: entries describe the local player alone, and both
        /// GetFactor and RaiseSkill touch the cache only when the player is Player.m_localPlayer.
        /// </summary>
        private static readonly Dictionary<Skills.SkillType, SkillCacheEntry> s_skillCache = new Dictionary<Skills.SkillType, SkillCacheEntry>(8);

        private static bool initialized = false;

        internal static void Init()
        {
            // Registering the same identifiers twice with Jotunn is avoided by this guard, so
            // repeated Init calls are harmless.
            if (initialized) return;
            initialized = true;

            // A single try wraps all twelve registrations, so an exception partway leaves the
            // later skills at zero and silently disabled.
            try
            {
                // 1. Vínculo de Manada (packmastery)
                PackMastery = SkillManager.Instance.AddSkill(new SkillConfig
                {
                    Identifier = PackMasteryId,
                    Name = "Vínculo de Manada",
                    Description = "Mejora la coordinación, velocidad, ataque coordinado y crianza con tus bestias domesticadas.",
                    IncreaseStep = 1.0f
                });

                // 2. Artes Viscerales (visceralarts)
                VisceralArts = SkillManager.Instance.AddSkill(new SkillConfig
                {
                    Identifier = VisceralArtsId,
                    Name = "Artes Viscerales",
                    Description = "Amplía la ventana de Contragolpe Visceral, el daño por la espalda y el aguante en esquiva.",
                    IncreaseStep = 1.0f
                });

                // 3. Susurro de Ultratumba (necroticlore)
                NecroticLore = SkillManager.Instance.AddSkill(new SkillConfig
                {
                    Identifier = NecroticLoreId,
                    Name = "Susurro de Ultratumba",
                    Description = "Potencia el Robo de Vida de criaturas Undead, extiende los manjares necróticos y calma a los resucitados.",
                    IncreaseStep = 1.0f
                });

                // 4. Ojo del Cazador Apex (apexinstinct)
                ApexInstinct = SkillManager.Instance.AddSkill(new SkillConfig
                {
                    Identifier = ApexInstinctId,
                    Name = "Ojo del Cazador Apex",
                    Description = "Aumenta la penetración de armadura contra jefes, potencia la sobrecarga elemental y desvela la postura.",
                    IncreaseStep = 1.0f
                });

                // 5. Temple Primal (primalresilience)
                PrimalResilience = SkillManager.Instance.AddSkill(new SkillConfig
                {
                    Identifier = PrimalResilienceId,
                    Name = "Temple Primal",
                    Description = "Mitiga penalizaciones climáticas y cataclismos, resiste la Luna de Sangre y mejora la nutrición.",
                    IncreaseStep = 1.0f
                });

                // A1. ARTES CULINARIAS (culinaryarts)
                CulinaryArts = SkillManager.Instance.AddSkill(new SkillConfig
                {
                    Identifier = CulinaryArtsId,
                    Name = "Artes Culinarias",
                    Description = "Mejora la duración, nutrición y regeneración de los alimentos preparados. Otorga maestría en asadores, calderos y hornos.",
                    IncreaseStep = 1.0f
                });

                // A2. MAESTRÍA DEL HOGAR (homesteadmastery)
                HomesteadMastery = SkillManager.Instance.AddSkill(new SkillConfig
                {
                    Identifier = HomesteadMasteryId,
                    Name = "Maestría del Hogar",
                    Description = "Dominio de la vida en el asentamiento: agricultura, apicultura, fermentación, reducción de aguante doméstico y extensión del descanso.",
                    IncreaseStep = 1.0f
                });

                // A3. HERRERÍA Y FORJA (crafting)
                Crafting = SkillManager.Instance.AddSkill(new SkillConfig
                {
                    Identifier = CraftingId,
                    Name = "Herrería y Forja",
                    Description = "Eleva la durabilidad máxima de armas y armaduras (+15% a +50%) y mejora la forja.",
                    IncreaseStep = 1.0f
                });

                // A4. NAVEGACIÓN NÓRDICA (sailing)
                Sailing = SkillManager.Instance.AddSkill(new SkillConfig
                {
                    Identifier = SailingId,
                    Name = "Navegación Nórdica",
                    Description = "Aumenta la velocidad del barco a vela y remo (+10% a +35%), aceleración y maniobrabilidad.",
                    IncreaseStep = 1.0f
                });

                // A5. PODER PRIMITIVO (strength)
                Strength = SkillManager.Instance.AddSkill(new SkillConfig
                {
                    Identifier = StrengthId,
                    Name = "Poder Primitivo",
                    Description = "Aumenta la capacidad de carga máxima (+25kg a +100kg) y el desequilibrio de impactos.",
                    IncreaseStep = 1.0f
                });

                // A6. VITALIDAD VIKINGA (vitality)
                Vitality = SkillManager.Instance.AddSkill(new SkillConfig
                {
                    Identifier = VitalityId,
                    Name = "Vitalidad Vikinga",
                    Description = "Incrementa la salud máxima base (+15 a +50 HP) y acelera la regeneración pasiva de vida.",
                    IncreaseStep = 1.0f
                });

                // A7. CAZA ANCESTRAL (hunting)
                Hunting = SkillManager.Instance.AddSkill(new SkillConfig
                {
                    Identifier = HuntingId,
                    Name = "Caza Ancestral",
                    Description = "Potencia el botín de fauna salvaje (+20% a +50% carnes, cueros y trofeos) y daño furtivo.",
                    IncreaseStep = 1.0f
                });

                // The message claims twelve skills regardless of how many AddSkill calls actually
                // succeeded before this line.
                Plugin.Log?.LogInfo("TameMate SkillsEngine: 12 habilidades registradas con éxito vía Jotunn.");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"Error registrando habilidades en SkillsEngine: {ex.Message}");
            }
        }

        /// <summary>
        /// Obtiene el factor de progresión (0.0 a 1.0) de una habilidad, cacheado durante un segundo para el jugador local.
        /// </summary>
        public static float GetFactor(Player player, Skills.SkillType skill)
        {
            // A destroyed Unity object compares false here, so a dead player reference yields 0
            // instead of throwing.
            if (!player || skill == (Skills.SkillType)0) return 0f;

            float now = Time.time;

            // Acceso seguro al diccionario estático pre-registrado
            if (player == Player.m_localPlayer && s_skillCache.TryGetValue(skill, out var cached))
            {
                if (now < cached.Expiry)
                {
                    return cached.Factor;
                }
            }

            try
            {
                // Clamp01 keeps every bonus formula inside its documented range even if the game
                // returns a factor above 1 or below 0.
                float factor = Mathf.Clamp01(player.GetSkillFactor(skill));

                if (player == Player.m_localPlayer)
                {
                    // TryGetValue leaves a default entry on a miss; copying the existing entry
                    // keeps NextRaiseTime and PendingXp written by RaiseSkill.
                    s_skillCache.TryGetValue(skill, out var entry);
                    entry.Factor = factor;
                    // One-second lifetime: a skill raised meanwhile would show stale numbers,
                    // which is why RaiseSkill zeroes Expiry.
                    entry.Expiry = now + 1.0f;
                    s_skillCache[skill] = entry;
                }

                return factor;
            }
            catch { return 0f; }
        }

        /// <summary>
        /// Obtiene el nivel de habilidad directo (1.0 a 100.0) de un jugador.
        /// </summary>
        public static float GetLevel(Player player, Skills.SkillType skill)
        {
            if (!player || skill == (Skills.SkillType)0) return 0f;

            try
            {
                Skills playerSkills = player.GetSkills();
                return playerSkills != null ? playerSkills.GetSkillLevel(skill) : 0f;
            }
            catch { return 0f; }
        }

        /// <summary>
        /// Sube el nivel de una habilidad sumando XP de forma dinámica con protección Anti-Spam.
        /// </summary>
        public static void RaiseSkill(Player player, Skills.SkillType skill, float xp)
        {
            // Zero or negative XP is ignored outright and is never queued as pending XP.
            if (!player || skill == (Skills.SkillType)0 || xp <= 0f) return;

            try
            {
                float now = Time.time;

                if (player == Player.m_localPlayer)
                {
                    s_skillCache.TryGetValue(skill, out var cached);

                    // Within 0.75 s of the last real raise, XP is banked instead of applied.
                    // Example: hits of 1, 1 and 2 XP at t=10.0, 10.3 and 10.9 raise 1 at t=10.0,
                    // bank 1 at 10.3, then raise 2+1=3 at 10.9.
                    if (now < cached.NextRaiseTime)
                    {
                        // Banked XP is applied only by the next call that arrives after the
                        // window; if no further call comes, it stays pending.
                        cached.PendingXp += xp;
                        s_skillCache[skill] = cached;
                        return;
                    }

                    float totalXp = xp + cached.PendingXp;
                    // Pending XP is cleared and the entry stored before the game call, so an
                    // exception in player.RaiseSkill drops that XP rather than retrying it.
                    cached.PendingXp = 0f;
                    cached.NextRaiseTime = now + 0.75f; // Anti-spam clamp
                    // Expiry 0 makes the next GetFactor miss the cache and read the newly raised
                    // level.
                    cached.Expiry = 0f; // Forzar refresco
                    s_skillCache[skill] = cached;

                    player.RaiseSkill(skill, totalXp);
                }
                else
                {
                    // Non-local players bypass the throttle and the cache entirely.
                    player.RaiseSkill(skill, xp);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogDebug($"Error al subir habilidad {skill}: {ex.Message}");
            }
        }

        /// <summary>
        /// Sube la habilidad Vínculo de Manada.
        /// </summary>
        public static void RaisePackMastery(Player player, float xp = 1.0f)
        {
            RaiseSkill(player, PackMastery, xp);
        }

        /// <summary>
        /// Obtiene el multiplicador de velocidad de monturas gracias al Vínculo de Manada (+0.0% a +25.0%).
        /// </summary>
        public static float GetPackSpeedMultiplier(Player player)
        {
            float factor = GetFactor(player, PackMastery);
            // Factor 1 gives 1.25, a 25% speed bonus; factor 0.4 gives 1.10.
            return 1f + (0.25f * factor);
        }

        /// <summary>
        /// Obtiene el descuento de aguante requerido por segundo al cabalgar (0.0% a 40.0% de reducción).
        /// </summary>
        public static float GetRidingStaminaDiscount(Player player)
        {
            float factor = GetFactor(player, PackMastery);
            return 0.4f * factor;
        }

        /// <summary>
        /// Obtiene el bono de ataque por coordinación de manada (+0.0% a +15.0% extra).
        /// </summary>
        public static float GetPackStrikeBonus(Player player, float baseBonus)
        {
            float factor = GetFactor(player, PackMastery);
            // Added on top of the configured base, so with base 0.2 and factor 1 the result is
            // 0.35.
            return baseBonus + (0.15f * factor);
        }

        /// <summary>
        /// Obtiene la probabilidad adicional de mutación genética dorada SSS+ al criar (+0.0% a +10.0% extra).
        /// </summary>
        public static float GetBreedingMutationBonus(Player player)
        {
            float factor = GetFactor(player, PackMastery);
            return 0.1f * factor;
        }

        /// <summary>
        /// Sube la habilidad Artes Viscerales.
        /// </summary>
        public static void RaiseVisceralArts(Player player, float xp = 1.0f)
        {
            RaiseSkill(player, VisceralArts, xp);
        }

        /// <summary>
        /// Obtiene la ampliación de la ventana de parada perfecta en segundos (+0.0s a +1.5s extra).
        /// </summary>
        public static float GetVisceralWindow(Player player, float baseWindow = 3.5f)
        {
            float factor = GetFactor(player, VisceralArts);
            // Default 3.5 s plus up to 1.5 s: factor 0.5 gives a 4.25 s riposte window.
            return baseWindow + (1.5f * factor);
        }

        /// <summary>
        /// Obtiene la cantidad de reembolso de aguante al caer rodando con éxito (+0.0 a +10.0 extra).
        /// </summary>
        public static float GetDodgeStamina(Player player, float baseStamina = 15f)
        {
            float factor = GetFactor(player, VisceralArts);
            return baseStamina + (10f * factor);
        }

        /// <summary>
        /// Obtiene el multiplicador de daño adicional por ataque furtivo por la espalda (+0.0% a +20.0% extra).
        /// </summary>
        public static float GetBackstabBonus(Player player, float baseBonus)
        {
            float factor = GetFactor(player, VisceralArts);
            return baseBonus + (0.2f * factor);
        }

        /// <summary>
        /// Sube la habilidad Susurro de Ultratumba.
        /// </summary>
        public static void RaiseNecroticLore(Player player, float xp = 1.0f)
        {
            RaiseSkill(player, NecroticLore, xp);
        }

        /// <summary>
        /// Obtiene la fracción del daño robado que regresa como salud al atacante (+0.15 a +0.25 ratio).
        /// </summary>
        public static float GetLifeLeechRatio(Player player, float baseLeech = 0.15f)
        {
            float factor = GetFactor(player, NecroticLore);
            // Ranges from the base up to base + 0.1; with the default this is 0.15 to 0.25.
            return baseLeech + (0.1f * factor);
        }

        /// <summary>
        /// Obtiene la duración prolongada de buffs de manjares necróticos y exhumación (+0s a +600s extra).
        /// </summary>
        public static float GetUndeadBuffDuration(Player player, float baseDuration = 600f)
        {
            float factor = GetFactor(player, NecroticLore);
            // Multiplies rather than adds: factor 1 doubles the duration, 600 s becomes 1200 s.
            return baseDuration * (1.0f + factor);
        }

        /// <summary>
        /// Sube la habilidad Ojo del Cazador Apex.
        /// </summary>
        public static void RaiseApexInstinct(Player player, float xp = 1.0f)
        {
            RaiseSkill(player, ApexInstinct, xp);
        }

        /// <summary>
        /// Obtiene el porcentaje de piso de daño mínimo garantizado contra bosses/élites (+0.0% a +15.0% extra).
        /// </summary>
        public static float GetMinDamageFloorPercent(Player player, float baseFloor)
        {
            float factor = GetFactor(player, ApexInstinct);
            // Added to the clamped configured floor in ApplySoulsCombatModifiers, so the result
            // can reach 0.75 at most.
            return baseFloor + (0.15f * factor);
        }

        /// <summary>
        /// Obtiene el multiplicador extra de sobrecarga elemental (+0.0% a +20.0% extra).
        /// </summary>
        public static float GetElementalOverloadMultiplier(Player player, float baseMultiplier = 1.3f)
        {
            float factor = GetFactor(player, ApexInstinct);
            return baseMultiplier + (0.2f * factor);
        }

        /// <summary>
        /// Sube la habilidad Temple Primal.
        /// </summary>
        public static void RaisePrimalResilience(Player player, float xp = 1.0f)
        {
            RaiseSkill(player, PrimalResilience, xp);
        }

        /// <summary>
        /// Obtiene la mitigación de daño ambiental climático y cataclismos (0.0% a 20.0% de reducción).
        /// </summary>
        public static float GetBloodMoonDamageReduction(Player player)
        {
            float factor = GetFactor(player, PrimalResilience);
            return 0.2f * factor;
        }

        /// <summary>
        /// Obtiene el aumento de nutrientes base al consumir alimentos (0.0% a 15.0% extra).
        /// </summary>
        public static float GetFoodNutrientBonus(Player player)
        {
            float factor = GetFactor(player, PrimalResilience);
            return 0.15f * factor;
        }

        // ==========================================
        // A1. ARTES CULINARIAS
        // ==========================================
        public static void RaiseCulinaryArts(Player player, float xp = 1.5f) => RaiseSkill(player, CulinaryArts, xp);
        public static float GetCulinaryDurationBonus(Player player)
        {
            float factor = GetFactor(player, CulinaryArts);
            // Unlike the earlier bonuses, these have a non-zero floor: an unskilled player still
            // gets 0.15 here, rising to 0.35.
            return 0.15f + (0.20f * factor);
        }

        public static float GetCulinaryStatBonus(Player player)
        {
            float factor = GetFactor(player, CulinaryArts);
            return 0.10f + (0.15f * factor);
        }

        // ==========================================
        // A2. MAESTRÍA DEL HOGAR
        // ==========================================
        public static void RaiseHomesteadMastery(Player player, float xp = 1.5f) => RaiseSkill(player, HomesteadMastery, xp);
        public static float GetHomesteadHarvestBonusChance(Player player)
        {
            float factor = GetFactor(player, HomesteadMastery);
            return 0.05f + (0.30f * factor);
        }

        public static float GetHomesteadStaminaDiscount(Player player)
        {
            float factor = GetFactor(player, HomesteadMastery);
            return 0.15f + (0.25f * factor);
        }

        public static float GetHomesteadRestedBonusSeconds(Player player)
        {
            float factor = GetFactor(player, HomesteadMastery);
            // 180 s at factor 0, up to 720 s at factor 1.
            return 180f + (540f * factor);
        }

        public static bool IsAtHomestead(Player player)
        {
            if (!player) return false;
            Vector3 pos = player.transform.position;
            // Vector3.zero stands for "no custom spawn point", so that check is skipped; the
            // null-conditionals cover a missing game or profile.
            Vector3 spawnPoint = Game.instance?.GetPlayerProfile()?.GetCustomSpawnPoint() ?? Vector3.zero;
            // 3600 is a squared distance, so this means within 60 units of the spawn point.
            if (spawnPoint != Vector3.zero && Vector3.SqrMagnitude(pos - spawnPoint) <= 3600f) return true;
            // Outside that radius, being sheltered with comfort level 2 or more also counts.
            if (player.InShelter() && player.GetComfortLevel() >= 2) return true;
            return false;
        }

        // ==========================================
        // A3. HERRERÍA Y FORJA
        // ==========================================
        public static void RaiseCrafting(Player player, float xp = 2f) => RaiseSkill(player, Crafting, xp);
        public static float GetCraftingDurabilityMultiplier(Player player)
        {
            float factor = GetFactor(player, Crafting);
            return 1f + (0.50f * factor);
        }

        // ==========================================
        // A4. NAVEGACIÓN NÓRDICA
        // ==========================================
        public static void RaiseSailing(Player player, float xp = 1f) => RaiseSkill(player, Sailing, xp);
        public static float GetSailingSpeedMultiplier(Player player)
        {
            float factor = GetFactor(player, Sailing);
            return 1f + (0.35f * factor);
        }

        // ==========================================
        // A5. PODER PRIMITIVO
        // ==========================================
        public static void RaiseStrength(Player player, float xp = 1f) => RaiseSkill(player, Strength, xp);
        public static float GetStrengthWeightBonus(Player player)
        {
            float factor = GetFactor(player, Strength);
            // A flat 25 plus up to 75, so 25 to 100 extra weight.
            return 25f + (75f * factor);
        }

        public static float GetStrengthPushBonus(Player player)
        {
            float factor = GetFactor(player, Strength);
            return 0.1f + (0.15f * factor);
        }

        // ==========================================
        // A6. VITALIDAD VIKINGA
        // ==========================================
        public static void RaiseVitality(Player player, float xp = 1f) => RaiseSkill(player, Vitality, xp);
        public static float GetVitalityHealthBonus(Player player)
        {
            float factor = GetFactor(player, Vitality);
            // 15 to 50 extra health; factor 0.6 gives 36.
            return 15f + (35f * factor);
        }

        public static float GetVitalityRegenBonus(Player player)
        {
            float factor = GetFactor(player, Vitality);
            return 0.1f + (0.2f * factor);
        }

        // ==========================================
        // A7. CAZA ANCESTRAL
        // ==========================================
        public static void RaiseHunting(Player player, float xp = 1.5f) => RaiseSkill(player, Hunting, xp);
        public static float GetHuntingLootMultiplier(Player player)
        {
            float factor = GetFactor(player, Hunting);
            return 1f + (0.50f * factor);
        }

        public static float GetHuntingTrophyBonusChance(Player player)
        {
            float factor = GetFactor(player, Hunting);
            return 0.10f + (0.25f * factor);
        }
    }
}

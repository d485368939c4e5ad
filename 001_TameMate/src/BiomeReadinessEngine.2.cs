/*
 * Holds a fixed table of per-biome boss targets and turns a player's current stats into a 0–100
 * readiness score, a status label and a list of advice lines. Evaluate does the core work: it
 * finds the player's biome and looks up its targets through GetBenchmark. It then scores armor,
 * vitality, best combat skill, EpicMMO level and the strongest owned companion nearby, and calls
 * GenerateRecommendations to fill the advice list. ShowReadinessHud, PrintConsoleReport,
 * GetReadinessShortSummary and GetAltarHoverText each run a fresh Evaluate and format its report
 * for the HUD, the console and log, a dashboard line or altar hover text. The only shared state is
 * the benchmark table, which the static constructor fills once and later code only reads.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using HarmonyLib;

namespace TameMate
{
    /// <summary>
    /// Curated benchmarks for Valheim bosses and biomes, and logic to compute player/companion readiness.
    /// </summary>
    internal static class BiomeReadinessEngine
    {
        /// <summary>
        /// Maps each biome to its boss targets. Keys are single biome values, so a lookup for any
        /// biome not added below goes through the Meadows fallback in GetBenchmark.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome, BiomeBossBenchmark> Benchmarks = new();

        /// <summary>
        /// Runs once before the class is first used and adds eight entries. Meadows must stay in
        /// the table, because GetBenchmark indexes it directly as the fallback and would throw
        /// KeyNotFoundException without it. These target numbers feed Evaluate's ratios, so raising
        /// one lowers every player's score for that biome; the companion tier target is also used
        /// there as a divisor.
        /// </summary>
        static BiomeReadinessEngine()
        {
            // Meadows - Eikthyr
            Benchmarks[Heightmap.Biome.Meadows] = new BiomeBossBenchmark
            {
                Biome = Heightmap.Biome.Meadows,
                BiomeDisplayName = "Praderas",
                BossName = "Eikthyr",
                DefeatedKey = "defeated_eikthyr",
                NextBiomeName = "Bosque Negro",
                TransitionDrop = "Cornamenta dura (desbloquea el Pico de asta para minar Cobre y Estaño)",
                TargetArmor = 12f,
                TargetHealth = 85f,
                TargetStamina = 80f,
                TargetEitr = 0f,
                TargetCombatSkill = 12f,
                TargetMmoLevel = 6,
                TargetCompanionTier = CreatureTier.Feral,
                TargetCompanionLevel = 3,
                RecommendedWeaponType = "Arco crudo o lanza de sílex con escudo de madera",
                TacticalAdvice = "Mantén distancia con flechas durante sus descargas eléctricas y aprovecha los huecos con lanza o porra."
            };

            // Black Forest - The Elder
            Benchmarks[Heightmap.Biome.BlackForest] = new BiomeBossBenchmark
            {
                Biome = Heightmap.Biome.BlackForest,
                BiomeDisplayName = "Bosque Negro",
                BossName = "El Sabio (The Elder)",
                DefeatedKey = "defeated_gdking",
                NextBiomeName = "Pantano",
                TransitionDrop = "Llave del Pantano (abre Criptas Hundidas para extraer Hierro)",
                TargetArmor = 32f,
                TargetHealth = 120f,
                TargetStamina = 110f,
                TargetEitr = 0f,
                TargetCombatSkill = 22f,
                TargetMmoLevel = 18,
                TargetCompanionTier = CreatureTier.Alpha,
                TargetCompanionLevel = 8,
                RecommendedWeaponType = "Arco de madera noble con flechas de fuego, o hacha/espada de bronce",
                TacticalAdvice = "¡El Sabio es vulnerable al Fuego! Usa los pilares de piedra del altar como cobertura contra sus espinas y raíces."
            };

            // Swamp - Bonemass
            Benchmarks[Heightmap.Biome.Swamp] = new BiomeBossBenchmark
            {
                Biome = Heightmap.Biome.Swamp,
                BiomeDisplayName = "Pantano",
                BossName = "Masaósea (Bonemass)",
                DefeatedKey = "defeated_bonemass",
                NextBiomeName = "Montaña",
                TransitionDrop = "Fíbula / Horquilla de los Deseos (Wishbone para hallar vetas de Plata oculta)",
                TargetArmor = 54f,
                TargetHealth = 145f,
                TargetStamina = 125f,
                TargetEitr = 0f,
                TargetCombatSkill = 32f,
                TargetMmoLevel = 35,
                TargetCompanionTier = CreatureTier.Apex,
                TargetCompanionLevel = 14,
                RecommendedWeaponType = "Maza de hierro (Daño contundente masivo) y Escudo de hierro",
                TacticalAdvice = "¡CRÍTICO! Lleva Hidromiel de Resistencia al Veneno. Masaósea resiste corte y perforación; solo sufre con daño contundente y escarcha."
            };

            // Mountain - Moder
            Benchmarks[Heightmap.Biome.Mountain] = new BiomeBossBenchmark
            {
                Biome = Heightmap.Biome.Mountain,
                BiomeDisplayName = "Montaña",
                BossName = "Moder (Madre Dragona)",
                DefeatedKey = "defeated_dragon",
                NextBiomeName = "Planicies",
                TransitionDrop = "Lágrima de Dragón (Mesa de artesano: horno de fundición y telar para metal negro)",
                TargetArmor = 72f,
                TargetHealth = 170f,
                TargetStamina = 140f,
                TargetEitr = 0f,
                TargetCombatSkill = 42f,
                TargetMmoLevel = 50,
                TargetCompanionTier = CreatureTier.Frostborn,
                TargetCompanionLevel = 20,
                RecommendedWeaponType = "Arco Colmillo de Draugr con flechas de obsidiana / veneno / aguja",
                TacticalAdvice = "Capa de lobo o hidromiel anticongelante obligatoria. Esquiva su aliento de ventisca en el aire y ataca sus flancos al aterrizar."
            };

            // Plains - Yagluth
            Benchmarks[Heightmap.Biome.Plains] = new BiomeBossBenchmark
            {
                Biome = Heightmap.Biome.Plains,
                BiomeDisplayName = "Planicies",
                BossName = "Yagluth",
                DefeatedKey = "defeated_goblinking",
                NextBiomeName = "Tierras Brumosas",
                TransitionDrop = "Espíritus Desgarrados (Fuentes de Fuegos Fatuos para disipar la niebla)",
                TargetArmor = 92f,
                TargetHealth = 195f,
                TargetStamina = 155f,
                TargetEitr = 0f,
                TargetCombatSkill = 52f,
                TargetMmoLevel = 65,
                TargetCompanionTier = CreatureTier.Primal,
                TargetCompanionLevel = 26,
                RecommendedWeaponType = "Espada de plata (daño Espíritu) o maza de metal negro",
                TacticalAdvice = "¡CRÍTICO! Vino de cebada de resistencia al fuego obligatorio. Yagluth es esquelético y vulnerable a daño de espíritu y contundente."
            };

            // Mistlands - The Queen
            Benchmarks[Heightmap.Biome.Mistlands] = new BiomeBossBenchmark
            {
                Biome = Heightmap.Biome.Mistlands,
                BiomeDisplayName = "Tierras Brumosas",
                BossName = "La Reina (The Queen)",
                DefeatedKey = "defeated_queen",
                NextBiomeName = "Tierras de Ceniza",
                TransitionDrop = "Caparazón Majestuoso (Maquinaria y forjas de Eitr avanzadas)",
                TargetArmor = 104f,
                TargetHealth = 215f,
                TargetStamina = 170f,
                TargetEitr = 100f,
                TargetCombatSkill = 65f,
                TargetMmoLevel = 80,
                TargetCompanionTier = CreatureTier.Astral,
                TargetCompanionLevel = 32,
                RecommendedWeaponType = "Demoledor, Gran Espada Krom, o Báculo de ascuas / escarcha",
                TacticalAdvice = "Lleva un Fuego Fatuo (Wisplight) activo. Usa armas con daño contundente de área para aniquilar los enjambres de crías."
            };

            // Ashlands - Fader
            Benchmarks[Heightmap.Biome.AshLands] = new BiomeBossBenchmark
            {
                Biome = Heightmap.Biome.AshLands,
                BiomeDisplayName = "Tierras de Ceniza",
                BossName = "Fader (El Desvanecido)",
                DefeatedKey = "defeated_fader",
                NextBiomeName = "Norte Profundo",
                TransitionDrop = "Reliquia del Desvanecido (Fader Relic)",
                TargetArmor = 120f,
                TargetHealth = 240f,
                TargetStamina = 190f,
                TargetEitr = 120f,
                TargetCombatSkill = 75f,
                TargetMmoLevel = 95,
                TargetCompanionTier = CreatureTier.Infernal,
                TargetCompanionLevel = 38,
                RecommendedWeaponType = "Armas de flametal celestiales imbuidas de escarcha o relámpago",
                TacticalAdvice = "Protección máxima contra fuego y relámpagos. Mantente en movimiento constante para esquivar sus invocaciones de magma."
            };

            // Ocean - Serpent
            Benchmarks[Heightmap.Biome.Ocean] = new BiomeBossBenchmark
            {
                Biome = Heightmap.Biome.Ocean,
                BiomeDisplayName = "Océano",
                BossName = "Serpiente Abisal",
                DefeatedKey = "defeated_bonemass",
                NextBiomeName = "Montaña / Alta Mar",
                TransitionDrop = "Escamas de serpiente (Escudo de escamas) y Carne de serpiente",
                TargetArmor = 40f,
                TargetHealth = 120f,
                TargetStamina = 120f,
                TargetEitr = 0f,
                TargetCombatSkill = 30f,
                TargetMmoLevel = 30,
                TargetCompanionTier = CreatureTier.Alpha,
                TargetCompanionLevel = 10,
                RecommendedWeaponType = "Arpón del Abismo con flechas de escarcha o veneno",
                TacticalAdvice = "Navega en Karve o Drakkar con buen viento. Arpona a la serpiente para remolcarla a aguas someras o a la orilla."
            };
        }

        /// <summary>
        /// Returns the curated entry for the biome, or the Meadows entry for any biome not in the
        /// table, so callers never receive null. For example, a position whose biome value is not
        /// one of the eight keys is scored against Eikthyr's targets.
        /// </summary>
        internal static BiomeBossBenchmark GetBenchmark(Heightmap.Biome biome)
        {
            if (Benchmarks.TryGetValue(biome, out var bench))
                return bench;

            // Fallback to Meadows
            return Benchmarks[Heightmap.Biome.Meadows];
        }

        /// <summary>
        /// Decides which skills compete for the best combat skill in Evaluate. The default branch
        /// returns true, so any skill type not named in either list, including values outside the
        /// named set, counts as combat; only the eight gathering and movement skills listed below
        /// are excluded.
        /// </summary>
        private static bool IsCombatSkill(Skills.SkillType skillType)
        {
            switch (skillType)
            {
                case Skills.SkillType.Swords:
                case Skills.SkillType.Knives:
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Polearms:
                case Skills.SkillType.Spears:
                case Skills.SkillType.Blocking:
                case Skills.SkillType.Axes:
                case Skills.SkillType.Bows:
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic:
                case Skills.SkillType.Unarmed:
                case Skills.SkillType.Crossbows:
                    return true;
                case Skills.SkillType.Pickaxes:
                case Skills.SkillType.WoodCutting:
                case Skills.SkillType.Jump:
                case Skills.SkillType.Sneak:
                case Skills.SkillType.Run:
                case Skills.SkillType.Swim:
                case Skills.SkillType.Fishing:
                case Skills.SkillType.Ride:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Builds the label shown for the best skill: for Swords the key becomes "$skill_swords",
        /// which Localization turns into a translated label. When Localization is not ready, the
        /// enum name is used as is.
        /// </summary>
        private static string GetSkillDisplayName(Skills.Skill skill)
        {
            // A missing skill or missing skill info yields the generic label instead of throwing
            // on m_info.
            if (skill == null || skill.m_info == null) return "Combate";
            string enumName = skill.m_info.m_skill.ToString();
            string locKey = "$skill_" + enumName.ToLowerInvariant();
            string translated = Localization.instance != null ? Localization.instance.Localize(locKey) : enumName;
            // A result that is empty or still begins with "$" is treated as untranslated, so the
            // raw enum name is shown rather than the token.
            if (string.IsNullOrEmpty(translated) || translated.StartsWith("$"))
                return enumName;
            return translated;
        }

        /// <summary>
        /// Evaluates the player's current readiness for their current biome boss.
        /// </summary>
        internal static BiomeReadinessReport Evaluate(Player player)
        {
            // Unity's bool conversion treats both null and destroyed players as false; every
            // caller below checks for this null return before formatting.
            if (!player) return null;

            // The biome comes from the player's position, so walking into another biome changes
            // which boss is scored.
            Heightmap.Biome currentBiome = SupremeTierEngine.GetBiomeAt(player.transform.position);
            // Never null thanks to the Meadows fallback, so the property reads below need no
            // checks.
            BiomeBossBenchmark bench = GetBenchmark(currentBiome);
            // An ascended biome later forces a score of 100 and switches the advice, though every
            // component score below is still computed and stored.
            bool isAscended = SupremeTierEngine.IsBiomeAscended(currentBiome);

            // Copies every target from the benchmark into the report, so formatters can print
            // targets without a second lookup.
            var report = new BiomeReadinessReport
            {
                Biome = currentBiome,
                BiomeDisplayName = bench.BiomeDisplayName,
                BossName = bench.BossName,
                IsAscended = isAscended,
                NextBiomeName = bench.NextBiomeName,
                TransitionDrop = bench.TransitionDrop,
                TacticalAdvice = bench.TacticalAdvice,
                TargetArmor = bench.TargetArmor,
                TargetHealth = bench.TargetHealth,
                TargetStamina = bench.TargetStamina,
                TargetEitr = bench.TargetEitr,
                TargetCombatSkill = bench.TargetCombatSkill,
                TargetMmoLevel = bench.TargetMmoLevel,
                TargetCompanionTier = bench.TargetCompanionTier,
                TargetCompanionLevel = bench.TargetCompanionLevel
            };

            // 1. Armor evaluation
            report.PlayerArmor = player.GetBodyArmor();
            // Mathf.Max(1f, ...) keeps the divisor at least 1, and Clamp01 caps the ratio, so
            // beating the target earns no extra points. Example: 24 armor against a target of 32
            // gives 0.75, worth 18.75 of 25.
            float armorRatio = Mathf.Clamp01(report.PlayerArmor / Mathf.Max(1f, bench.TargetArmor));
            report.ArmorScore = armorRatio * 25f;

            // 2. Vitality & nutrition evaluation
            report.PlayerMaxHealth = player.GetMaxHealth();
            report.PlayerMaxStamina = player.GetMaxStamina();
            report.PlayerMaxEitr = player.GetMaxEitr();
            // A null food list counts as zero foods.
            report.ActiveFoods = player.GetFoods()?.Count ?? 0;

            float healthRatio = Mathf.Clamp01(report.PlayerMaxHealth / Mathf.Max(1f, bench.TargetHealth));
            float staminaRatio = Mathf.Clamp01(report.PlayerMaxStamina / Mathf.Max(1f, bench.TargetStamina));
            // Three active foods give the full food share; the clamp means a fourth would add
            // nothing.
            float foodRatio = Mathf.Clamp01(report.ActiveFoods / 3f);
            // Vitality is worth up to 20: health 10, stamina 5 and food 5. Example: 100 of 120
            // health (0.83), 110 of 110 stamina (1.0) and two foods (0.67) give 8.33 + 5 + 3.33 =
            // 16.67.
            report.VitalityScore = (healthRatio * 10f) + (staminaRatio * 5f) + (foodRatio * 5f);

            // 3. Weapon skill evaluation
            float bestSkill = 0f;
            // This default label stays when no combat skill has a level above zero, because the
            // comparison below is strictly greater.
            string bestSkillName = "Armas";
            var skills = player.GetSkills();
            // A null skills object or a null list leaves bestSkill at 0, which then scores 0.
            if (skills != null)
            {
                var skillList = skills.GetSkillList();
                if (skillList != null)
                {
                    foreach (var s in skillList)
                    {
                        if (s == null || s.m_info == null) continue;
                        // Non-combat skills such as Pickaxes or Run are skipped even when they are
                        // the player's highest.
                        if (IsCombatSkill(s.m_info.m_skill))
                        {
                            // With a strict comparison, the first skill in list order keeps the
                            // title among equal top levels. The display name is looked up only
                            // when a new best is found.
                            if (s.m_level > bestSkill)
                            {
                                bestSkill = s.m_level;
                                bestSkillName = GetSkillDisplayName(s);
                            }
                        }
                    }
                }
            }

            report.BestCombatSkillLevel = bestSkill;
            report.BestCombatSkillName = bestSkillName;
            // Skill is worth up to 20. Example: level 18 against a target of 22 gives 0.82, about
            // 16.4 points.
            float skillRatio = Mathf.Clamp01(bestSkill / Mathf.Max(1f, bench.TargetCombatSkill));
            report.SkillScore = skillRatio * 20f;

            // 4. EpicMMO evaluation
            report.HasEpicMMO = EpicMMOBridge.IsInstalled;
            // With EpicMMO, level is worth up to 15 points. Without it, those 15 points move onto
            // armor (8) and skill (7) using the same ratios, so the maximum total stays 100 either
            // way: 25+20+20+15+20 or 33+20+27+0+20.
            if (report.HasEpicMMO)
            {
                report.PlayerMmoLevel = EpicMMOBridge.PlayerLevel;
                // Mathf.Max(1, ...) uses the int overload before the float division. Example:
                // level 40 against a target of 50 gives 0.8, or 12 points.
                float mmoRatio = Mathf.Clamp01((float)report.PlayerMmoLevel / Mathf.Max(1, bench.TargetMmoLevel));
                report.MmoScore = mmoRatio * 15f;
            }
            else
            {
                // Sin EpicMMO, el puntaje se compensa con armadura y habilidades
                report.ArmorScore += armorRatio * 8f;
                report.SkillScore += skillRatio * 7f;
                report.MmoScore = 0f;
            }

            // 5. Strongest companion evaluation
            Character strongestCompanion = null;
            // These starting values only reach the report when no companion qualifies; the first
            // qualifying companion always replaces them because strongestCompanion is still null.
            CreatureTier strongestTier = CreatureTier.Feral;
            int strongestLevel = 0;
            long playerId = player.GetPlayerID();
            // Candidates come from CompanionRuntime.Nearby and are filtered one by one below.
            var companions = CompanionRuntime.Nearby(35f, -1);
            foreach (var comp in companions)
            {
                // Skips destroyed entries and creatures that are not tamed.
                if (!comp || !comp.IsTamed()) continue;
                long owner = CompanionState.Owner(comp);
                // An owner of 0 is counted as the player's own, so unowned tamed creatures nearby
                // are scored too.
                if (owner != playerId && owner != 0L) continue; // Skip other players' companions

                CreatureTier tier = SupremeTierEngine.GetTier(comp);
                int level = CompanionState.Level(comp);

                // A higher tier wins by its underlying enum value; level only breaks ties within
                // the same tier, and an exact tie keeps the earlier companion. Example: of two
                // same-tier companions at levels 5 and 9, the level 9 one wins, but any
                // higher-tier companion beats both whatever its level.
                if (strongestCompanion == null || (int)tier > (int)strongestTier || (tier == strongestTier && level > strongestLevel))
                {
                    strongestCompanion = comp;
                    strongestTier = tier;
                    strongestLevel = level;
                }
            }

            // When none qualifies, the report holds a null companion with Feral tier and level 0.
            report.StrongestCompanion = strongestCompanion;
            report.CompanionTier = strongestTier;
            report.CompanionLevel = strongestLevel;

            if (strongestCompanion != null)
            {
                // The tier ratio divides the enum's underlying values, so it depends on how
                // CreatureTier is numbered. Tier is worth up to 12 and level up to 8; level 6
                // against a target of 8 gives 0.75, worth 6 points.
                float tierRatio = Mathf.Clamp01((float)strongestTier / (float)bench.TargetCompanionTier);
                float compLvlRatio = Mathf.Clamp01((float)strongestLevel / Mathf.Max(1, bench.TargetCompanionLevel));
                report.CompanionScore = (tierRatio * 12f) + (compLvlRatio * 8f);
            }
            else
            {
                // With no owned tamed companion nearby there are no companion points, which caps
                // the total at 80.
                report.CompanionScore = 0f;
            }

            // Determined ranking
            if (isAscended)
            {
                // Ascension overrides the summed total entirely; the component scores stay in the
                // report for display but do not affect this value.
                report.OverallScore = 100;
                report.StatusRating = "BIOMA ASCENDIDO (Superado)";
                report.StatusColor = "#55FF55";
            }
            else
            {
                float total = report.ArmorScore + report.VitalityScore + report.SkillScore + report.MmoScore + report.CompanionScore;
                // The total is rounded to the nearest integer and clamped to 0–100. Example: 64.6
                // rounds to 65 and lands in the acceptable band, while 64.4 rounds to 64 and falls
                // into the regular band.
                report.OverallScore = Mathf.Clamp(Mathf.RoundToInt(total), 0, 100);

                // Bands are checked from the top down: 85 and above, then 65–84, then 45–64, then
                // anything below 45.
                if (report.OverallScore >= 85)
                {
                    report.StatusRating = "¡LISTO PARA EL COMBATE!";
                    report.StatusColor = "#00FFAA";
                }
                else if (report.OverallScore >= 65)
                {
                    report.StatusRating = "PREPARACIÓN ACEPTABLE";
                    report.StatusColor = "#E8C673"; // Gold
                }
                else if (report.OverallScore >= 45)
                {
                    report.StatusRating = "PREPARACIÓN REGULAR (Riesgo)";
                    report.StatusColor = "#FFA050"; // Orange
                }
                else
                {
                    report.StatusRating = "NO PREPARADO (Mortal)";
                    report.StatusColor = "#FF4444"; // Red
                }
            }

            // Runs after scoring so the advice reflects the same report; it reads IsAscended and
            // the measured values set above.
            GenerateRecommendations(report, bench);
            return report;
        }

        /// <summary>
        /// Appends advice in priority order: armor, then food or health, skill, MMO level,
        /// companion, and finally the battle tips. ShowReadinessHud shows only the first entry, so
        /// this order decides the HUD hint. Most checks allow a small shortfall before they fire.
        /// </summary>
        private static void GenerateRecommendations(BiomeReadinessReport report, BiomeBossBenchmark b)
        {
            // For a beaten biome, only the victory and reward lines are added, and the method
            // returns before the battle tips.
            if (report.IsAscended)
            {
                report.ActionableRecommendations.Add($"Has vencido a {b.BossName}. Estás capacitado para avanzar a: {b.NextBiomeName}.");
                report.ActionableRecommendations.Add($"Recompensa obtenida: {b.TransitionDrop}.");
                return;
            }

            // Fires below 90% of the target. Example: against a target of 12, armor 11 passes the
            // 10.8 threshold while 10 triggers the line.
            if (report.PlayerArmor < b.TargetArmor * 0.9f)
            {
                report.ActionableRecommendations.Add($"🛡️ Armadura insuficiente: Tienes {report.PlayerArmor:F0}, se recomienda {b.TargetArmor:F0} (Forja o sube de nivel la armadura de {b.BiomeDisplayName}).");
            }

            // Food takes precedence: health is checked only when three foods are active, so a
            // player with two foods and low health gets only the food line.
            if (report.ActiveFoods < 3)
            {
                report.ActionableRecommendations.Add($"🍖 Comidas activas: Tienes {report.ActiveFoods}/3. ¡Nunca invoques al jefe con el estómago vacío! Come 3 platos cocinados.");
            }
            else if (report.PlayerMaxHealth < b.TargetHealth * 0.9f)
            {
                report.ActionableRecommendations.Add($"❤️ Salud baja: Tienes {report.PlayerMaxHealth:F0} HP (Recomendado {b.TargetHealth:F0} HP). Cocina recetas avanzadas en el caldero.");
            }

            // Skill allows a wider margin of 85%: with a target of 22, the line appears below
            // 18.7.
            if (report.BestCombatSkillLevel < b.TargetCombatSkill * 0.85f)
            {
                report.ActionableRecommendations.Add($"⚔️ Destreza baja: Tu mejor maestría es {report.BestCombatSkillName} ({report.BestCombatSkillLevel:F0}), recomendada nivel {b.TargetCombatSkill:F0}.");
            }

            // Compared only when EpicMMO is installed; any level under the target, with no margin,
            // adds the line.
            if (report.HasEpicMMO && report.PlayerMmoLevel < b.TargetMmoLevel)
            {
                report.ActionableRecommendations.Add($"⭐ Nivel MMO bajo: Eres Nv. {report.PlayerMmoLevel} (Recomendado Nv. {b.TargetMmoLevel}). Caza enemigos en {b.BiomeDisplayName} para subir atributos.");
            }

            // Companion advice is one of three exclusive lines: none nearby, tier too low, or
            // level too low once the tier is met.
            if (report.StrongestCompanion == null)
            {
                report.ActionableRecommendations.Add($"🐾 Sin compañero bestia: Doma y lleva un compañero Tier {b.TargetCompanionTier} para absorber daño y recibir bonificaciones de combate.");
            }
            else if (report.CompanionTier < b.TargetCompanionTier)
            {
                // The enum comparison uses underlying values, the same ordering used when the
                // strongest companion was picked.
                report.ActionableRecommendations.Add($"🐺 Compañero débil: {report.StrongestCompanion.GetHoverName()} es Tier {report.CompanionTier}. Se aconseja Tier {b.TargetCompanionTier} ({b.BiomeDisplayName}).");
            }
            else if (report.CompanionLevel < b.TargetCompanionLevel)
            {
                report.ActionableRecommendations.Add($"📈 Sube de nivel a tu compañero: Tiene Nv. {report.CompanionLevel} (Recomendado Nv. {b.TargetCompanionLevel}+). Entrénalo cazando.");
            }

            // Always add tactical advice
            report.ActionableRecommendations.Add($"💡 Consejo de Batalla: {b.TacticalAdvice}");
            // These two lines end every non-ascended list, so a report that reaches this point
            // always carries at least two recommendations.
            report.ActionableRecommendations.Add($"🏆 Recompensa clave: {b.TransitionDrop}");
        }

        /// <summary>
        /// Muestra un aviso sutil en el HUD con el resumen de preparación.
        /// </summary>
        internal static void ShowReadinessHud(Player player)
        {
            // Each call evaluates from scratch; nothing is cached between calls.
            var report = Evaluate(player);
            if (report == null) return;

            // The band's status color wraps the whole headline, so the HUD line takes the color of
            // the readiness band.
            string hudText = $"<color={report.StatusColor}>[TameMate] Preparación {report.BiomeDisplayName} vs {report.BossName}: {report.OverallScore}% ({report.StatusRating})</color>";
            // Only the highest-priority recommendation is shown here; for an ascended biome that
            // is the victory line.
            string advice = report.ActionableRecommendations.Count > 0 ? report.ActionableRecommendations[0] : "";
            
            string fullMsg = hudText + "\n" + advice + "\n<color=#A0FFA0>Usa consola 'tm readiness' para ver el informe completo.</color>";
            if (player) player.Message(MessageHud.MessageType.Center, fullMsg);
        }

        /// <summary>
        /// Imprime el informe detallado en la consola del juego y en el log de BepInEx.
        /// </summary>
        internal static void PrintConsoleReport(Player player)
        {
            // Uses the same Evaluate as the HUD, so both views agree when called at the same
            // moment.
            var report = Evaluate(player);
            if (report == null) return;

            var sb = new StringBuilder();
            sb.AppendLine("================================================================================");
            sb.AppendLine("           [TAMEMATE] REPORTE DE PREPARACIÓN DE BIOMA Y PROGRESIÓN");
            sb.AppendLine("================================================================================");
            sb.AppendLine($" Bioma Actual: {report.BiomeDisplayName} | Jefe del Bioma: {report.BossName}");
            sb.AppendLine($" Estado: {(report.IsAscended ? "SUPERADO / ASCENDIDO" : "PENDIENTE")}");
            sb.AppendLine($" Índice de Preparación General: {report.OverallScore}% [{report.StatusRating}]");
            sb.AppendLine("--------------------------------------------------------------------------------");
            // The printed maxima are the base caps; without EpicMMO, ArmorScore can reach 33 and
            // SkillScore 27 because the compensation is added into them.
            sb.AppendLine($" 1. Armadura y Equipo:  {report.PlayerArmor:F0} / {report.TargetArmor:F0} objetivo  (Puntaje: {report.ArmorScore:F1}/25)");
            sb.AppendLine($" 2. Vitalidad y Nutrición: {report.PlayerMaxHealth:F0} HP / {report.TargetHealth:F0} obj. | {report.PlayerMaxStamina:F0} Aguante | {report.ActiveFoods}/3 comidas (Puntaje: {report.VitalityScore:F1}/20)");
            sb.AppendLine($" 3. Destreza de Armas:  {report.BestCombatSkillName} Nv. {report.BestCombatSkillLevel:F0} / {report.TargetCombatSkill:F0} obj. (Puntaje: {report.SkillScore:F1}/20)");
            
            if (report.HasEpicMMO)
            {
                sb.AppendLine($" 4. Nivel y Stats MMO:  Nivel {report.PlayerMmoLevel} / {report.TargetMmoLevel} obj. (Puntaje: {report.MmoScore:F1}/15)");
                // Bonus fractions from EpicMMOBridge are shown as whole percentages, so 0.12
                // prints as 12%.
                sb.AppendLine($"    Sinergias Bestia:   +{Mathf.RoundToInt(EpicMMOBridge.CompanionPhysicalDamageBonus * 100)}% Daño | +{Mathf.RoundToInt(EpicMMOBridge.CompanionDefenseBonus * 100)}% Defensa");
            }
            else
            {
                sb.AppendLine($" 4. Nivel y Stats MMO:  [EpicMMO no instalado - bonos compensados en Equipo y Habilidades]");
            }

            // Mirrors the companion scoring; the fallback text says 0/20 because a missing
            // companion scores zero.
            if (report.StrongestCompanion != null)
            {
                sb.AppendLine($" 5. Compañero Activo:   {report.StrongestCompanion.GetHoverName()} (Tier {report.CompanionTier}, Nv. {report.CompanionLevel}) / Obj: Tier {report.TargetCompanionTier} Nv. {report.TargetCompanionLevel} (Puntaje: {report.CompanionScore:F1}/20)");
            }
            else
            {
                sb.AppendLine($" 5. Compañero Activo:   Ninguno cerca (Puntaje: 0/20) - [Se recomienda domesticar una bestia]");
            }

            sb.AppendLine("--------------------------------------------------------------------------------");
            sb.AppendLine(" HABILIDADES NATIVAS NÓRDICAS (12 Árboles):");
            // Each skill line calls SkillsEngine getters. Multipliers become percentage gains by
            // subtracting 1 and scaling by 100, so 1.25 prints as +25%, while plain fractions are
            // only scaled by 100. Literal numbers passed to some getters are arguments to those
            // getters and are not interpreted here.
            sb.AppendLine($" • Vínculo de Manada:   Nv. {SkillsEngine.GetLevel(player, SkillsEngine.PackMastery):F0} (+{Mathf.RoundToInt((SkillsEngine.GetPackSpeedMultiplier(player) - 1f) * 100)}% Vel. Bestia, -{Mathf.RoundToInt(SkillsEngine.GetRidingStaminaDiscount(player) * 100)}% Aguante Monta)");
            sb.AppendLine($" • Artes Viscerales:    Nv. {SkillsEngine.GetLevel(player, SkillsEngine.VisceralArts):F0} (Ventana Riposte {SkillsEngine.GetVisceralWindow(player, 3.5f):F1}s, +{SkillsEngine.GetDodgeStamina(player, 15f):F0} Aguante Esquiva)");
            // Durations in seconds are divided by 60 and rounded to print minutes, so a value of
            // 600 prints as 10m.
            sb.AppendLine($" • Susurro Ultratumba:  Nv. {SkillsEngine.GetLevel(player, SkillsEngine.NecroticLore):F0} (Robo de Vida {Mathf.RoundToInt(SkillsEngine.GetLifeLeechRatio(player, 0.15f) * 100)}%, Toppings {Mathf.RoundToInt(SkillsEngine.GetUndeadBuffDuration(player, 600f) / 60f)}m)");
            sb.AppendLine($" • Ojo Cazador Apex:    Nv. {SkillsEngine.GetLevel(player, SkillsEngine.ApexInstinct):F0} (Suelo Daño {Mathf.RoundToInt(SkillsEngine.GetMinDamageFloorPercent(player, 0.25f) * 100)}%, Sobrecarga {Mathf.RoundToInt(SkillsEngine.GetElementalOverloadMultiplier(player, 1.3f) * 100)}%)");
            sb.AppendLine($" • Temple Primal:       Nv. {SkillsEngine.GetLevel(player, SkillsEngine.PrimalResilience):F0} (Mitigación Asedio -{Mathf.RoundToInt(SkillsEngine.GetBloodMoonDamageReduction(player) * 100)}%, Nutrición +{Mathf.RoundToInt(SkillsEngine.GetFoodNutrientBonus(player) * 100)}%)");
            sb.AppendLine($" • Artes Culinarias:    Nv. {SkillsEngine.GetLevel(player, SkillsEngine.CulinaryArts):F0} (Duración Comida +{Mathf.RoundToInt(SkillsEngine.GetCulinaryDurationBonus(player) * 100)}%, Nutrición +{Mathf.RoundToInt(SkillsEngine.GetCulinaryStatBonus(player) * 100)}%)");
            sb.AppendLine($" • Maestría del Hogar:  Nv. {SkillsEngine.GetLevel(player, SkillsEngine.HomesteadMastery):F0} (Doble Cosecha {Mathf.RoundToInt(SkillsEngine.GetHomesteadHarvestBonusChance(player) * 100)}%, Descanso +{Mathf.RoundToInt(SkillsEngine.GetHomesteadRestedBonusSeconds(player) / 60f)}m)");
            sb.AppendLine($" • Herrería y Forja:    Nv. {SkillsEngine.GetLevel(player, SkillsEngine.Crafting):F0} (Durabilidad Equipo +{Mathf.RoundToInt((SkillsEngine.GetCraftingDurabilityMultiplier(player) - 1f) * 100)}%)");
            sb.AppendLine($" • Navegación Nórdica:  Nv. {SkillsEngine.GetLevel(player, SkillsEngine.Sailing):F0} (Velocidad Barco +{Mathf.RoundToInt((SkillsEngine.GetSailingSpeedMultiplier(player) - 1f) * 100)}%)");
            sb.AppendLine($" • Poder Primitivo:     Nv. {SkillsEngine.GetLevel(player, SkillsEngine.Strength):F0} (Peso Máximo +{Mathf.RoundToInt(SkillsEngine.GetStrengthWeightBonus(player))}kg, Empuje +{Mathf.RoundToInt(SkillsEngine.GetStrengthPushBonus(player) * 100)}%)");
            sb.AppendLine($" • Vitalidad Vikinga:   Nv. {SkillsEngine.GetLevel(player, SkillsEngine.Vitality):F0} (Salud Máx. +{Mathf.RoundToInt(SkillsEngine.GetVitalityHealthBonus(player))} HP, Regen. +{Mathf.RoundToInt(SkillsEngine.GetVitalityRegenBonus(player) * 100)}%)");
            sb.AppendLine($" • Caza Ancestral:      Nv. {SkillsEngine.GetLevel(player, SkillsEngine.Hunting):F0} (Botín Fauna +{Mathf.RoundToInt((SkillsEngine.GetHuntingLootMultiplier(player) - 1f) * 100)}%, Trofeos +{Mathf.RoundToInt(SkillsEngine.GetHuntingTrophyBonusChance(player) * 100)}%)");
            sb.AppendLine("--------------------------------------------------------------------------------");
            sb.AppendLine(" RECOMENDACIONES TÁCTICAS PARA AVANZAR:");
            // The full recommendation list is printed here, whereas the HUD shows only its first
            // entry.
            foreach (var rec in report.ActionableRecommendations)
            {
                sb.AppendLine($" • {rec}");
            }
            sb.AppendLine("================================================================================");

            string output = sb.ToString();
            // Prints to the in-game console only when one exists, but always writes the same text
            // to the plugin log.
            if (Console.instance) Console.instance.Print(output);
            Plugin.Log.LogInfo(output);
        }

        /// <summary>
        /// Obtiene un resumen corto en texto plano para el Combat Dashboard.
        /// </summary>
        internal static string GetReadinessShortSummary()
        {
            // Checks for a local player first, so the dashboard gets a placeholder rather than a
            // call with no player.
            if (!Player.m_localPlayer) return "Preparación: --";
            var report = Evaluate(Player.m_localPlayer);
            if (report == null) return "Preparación: --";
            // Only the boss name and the colored percentage are shown; the status label and advice
            // are left out.
            return $"Preparación {report.BossName}: <color={report.StatusColor}>{report.OverallScore}%</color>";
        }

        /// <summary>
        /// Obtiene el texto HoverText dinámico para el altar de cada bioma según la preparación local.
        /// </summary>
        internal static string GetAltarHoverText(Heightmap.Biome biome)
        {
            // Returns an empty string, adding nothing to the altar text, when there is no local
            // player.
            if (!Player.m_localPlayer) return "";
            // The boss name comes from the altar's biome argument, while the score and status come
            // from Evaluate, which rates the player against the biome at their own position; the
            // two match when the player stands in the altar's biome.
            var bench = GetBenchmark(biome);
            var report = Evaluate(Player.m_localPlayer);
            if (report == null) return "";

            // Starts with a newline so it can be appended below existing hover text.
            string hover = $"\n<color={report.StatusColor}>[TameMate] Preparación para {bench.BossName}: {report.OverallScore}% ({report.StatusRating})</color>";
            hover += "\n<color=#A0FFA0>[F8] o 'tm readiness' para ver recomendaciones.</color>";
            return hover;
        }
    }
}

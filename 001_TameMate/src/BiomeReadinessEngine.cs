/*
 * Scores how ready the player is for the boss of the biome they are standing in, and turns that
 * score into a rating, a colour and a list of advice lines. A static table maps each biome to
 * fixed targets for armor, health, stamina, best combat skill, EpicMMO level, and companion tier
 * and level. GetBenchmark reads that table and falls back to Meadows. Evaluate is the only method
 * that measures the player: it fills a BiomeReadinessReport with five weighted sub-scores that sum
 * to at most 100, then calls GenerateRecommendations to append advice. ShowReadinessHud,
 * PrintConsoleReport, GetReadinessShortSummary and GetAltarHoverText each call Evaluate afresh and
 * only format its report, so nothing is kept between calls except the read-only table.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TameMate.SoldaVia;
using UnityEngine;

namespace TameMate
{
    /// <summary>
    /// Evaluates player preparation for the next boss/biome using dynamic metrics
    /// including Epic MMO levels, equipment armor, skill levels,
    /// active consumables, and companion tier/level.
    /// </summary>
    internal static class BiomeReadinessEngine
    {
        /// <summary>
        /// Per-biome targets, read only through GetBenchmark. Each entry's Biome field repeats its
        /// key. The ModLanguage.Text calls run once, when this static field is initialised, so the
        /// stored texts are whatever Text returned at that moment. Evaluate divides by the armor,
        /// health, stamina, skill, MMO-level and companion-level targets through a Mathf.Max(1, …)
        /// guard, so a zero entered here is scored against 1 rather than dividing by zero.
        /// </summary>
        private static readonly Dictionary<Heightmap.Biome, BiomeBossBenchmark> Benchmarks = new Dictionary<Heightmap.Biome, BiomeBossBenchmark>
        {
            {
                Heightmap.Biome.Meadows, new BiomeBossBenchmark
                {
                    Biome = Heightmap.Biome.Meadows,
                    BiomeDisplayName = ModLanguage.Text("Praderas"),
                    BossName = "Eikthyr",
                    DefeatedKey = "defeated_eikthyr",
                    NextBiomeName = ModLanguage.Text("Bosque Negro"),
                    TransitionDrop = ModLanguage.Text("Cornamenta dura (desbloquea el Pico de asta para minar Cobre y Estaño)"),
                    TargetArmor = 12f,
                    TargetHealth = 85f,
                    TargetStamina = 80f,
                    TargetEitr = 0f,
                    TargetCombatSkill = 12f,
                    TargetMmoLevel = 6,
                    TargetCompanionTier = CreatureTier.Feral,
                    TargetCompanionLevel = 3,
                    RecommendedWeaponType = ModLanguage.Text("Arco crudo o lanza de sílex con escudo de madera"),
                    TacticalAdvice = ModLanguage.Text("Mantén distancia con flechas durante sus descargas eléctricas y aprovecha los huecos con lanza o porra.")
                }
            },
            {
                Heightmap.Biome.BlackForest, new BiomeBossBenchmark
                {
                    Biome = Heightmap.Biome.BlackForest,
                    BiomeDisplayName = ModLanguage.Text("Bosque Negro"),
                    BossName = ModLanguage.Text("El Sabio (The Elder)"),
                    DefeatedKey = "defeated_gdking",
                    NextBiomeName = ModLanguage.Text("Pantano"),
                    TransitionDrop = ModLanguage.Text("Llave del Pantano (abre Criptas Hundidas para extraer Hierro)"),
                    TargetArmor = 32f,
                    TargetHealth = 120f,
                    TargetStamina = 110f,
                    TargetEitr = 0f,
                    TargetCombatSkill = 22f,
                    TargetMmoLevel = 18,
                    TargetCompanionTier = CreatureTier.Alpha,
                    TargetCompanionLevel = 8,
                    RecommendedWeaponType = ModLanguage.Text("Arco de madera noble con flechas de fuego, o hacha/espada de bronce"),
                    TacticalAdvice = ModLanguage.Text("¡El Sabio es vulnerable al Fuego! Usa los pilares de piedra del altar como cobertura contra sus espinas y raíces.")
                }
            },
            {
                Heightmap.Biome.Swamp, new BiomeBossBenchmark
                {
                    Biome = Heightmap.Biome.Swamp,
                    BiomeDisplayName = ModLanguage.Text("Pantano"),
                    BossName = ModLanguage.Text("Masaósea (Bonemass)"),
                    DefeatedKey = "defeated_bonemass",
                    NextBiomeName = ModLanguage.Text("Montaña"),
                    TransitionDrop = ModLanguage.Text("Fíbula / Horquilla de los Deseos (Wishbone para hallar vetas de Plata oculta)"),
                    TargetArmor = 54f,
                    TargetHealth = 145f,
                    TargetStamina = 125f,
                    TargetEitr = 0f,
                    TargetCombatSkill = 32f,
                    TargetMmoLevel = 35,
                    TargetCompanionTier = CreatureTier.Apex,
                    TargetCompanionLevel = 14,
                    RecommendedWeaponType = ModLanguage.Text("Maza de hierro (Daño contundente masivo) y Escudo de hierro"),
                    TacticalAdvice = ModLanguage.Text("¡CRÍTICO! Lleva Hidromiel de Resistencia al Veneno. Masaósea resiste corte y perforación; solo sufre con daño contundente y escarcha.")
                }
            },
            {
                Heightmap.Biome.Mountain, new BiomeBossBenchmark
                {
                    Biome = Heightmap.Biome.Mountain,
                    BiomeDisplayName = ModLanguage.Text("Montaña"),
                    BossName = ModLanguage.Text("Moder (Madre Dragona)"),
                    DefeatedKey = "defeated_dragon",
                    NextBiomeName = ModLanguage.Text("Planicies"),
                    TransitionDrop = ModLanguage.Text("Lágrima de Dragón (Mesa de artesano: horno de fundición y telar para metal negro)"),
                    TargetArmor = 72f,
                    TargetHealth = 170f,
                    TargetStamina = 140f,
                    TargetEitr = 0f,
                    TargetCombatSkill = 42f,
                    TargetMmoLevel = 50,
                    TargetCompanionTier = CreatureTier.Frostborn,
                    TargetCompanionLevel = 20,
                    RecommendedWeaponType = ModLanguage.Text("Arco Colmillo de Draugr con flechas de obsidiana / veneno / aguja"),
                    TacticalAdvice = ModLanguage.Text("Capa de lobo o hidromiel anticongelante obligatoria. Esquiva su aliento de ventisca en el aire y ataca sus flancos al aterrizar.")
                }
            },
            {
                Heightmap.Biome.Plains, new BiomeBossBenchmark
                {
                    Biome = Heightmap.Biome.Plains,
                    BiomeDisplayName = ModLanguage.Text("Planicies"),
                    BossName = "Yagluth",
                    DefeatedKey = "defeated_goblinking",
                    NextBiomeName = ModLanguage.Text("Tierras Brumosas"),
                    TransitionDrop = ModLanguage.Text("Espíritus Desgarrados (Fuentes de Fuegos Fatuos para disipar la niebla)"),
                    TargetArmor = 92f,
                    TargetHealth = 195f,
                    TargetStamina = 155f,
                    TargetEitr = 0f,
                    TargetCombatSkill = 52f,
                    TargetMmoLevel = 65,
                    TargetCompanionTier = CreatureTier.Primal,
                    TargetCompanionLevel = 26,
                    RecommendedWeaponType = ModLanguage.Text("Espada de plata (daño Espíritu) o maza de metal negro"),
                    TacticalAdvice = ModLanguage.Text("¡CRÍTICO! Vino de cebada de resistencia al fuego obligatorio. Yagluth es esquelético y vulnerable a daño de espíritu y contundente.")
                }
            },
            {
                Heightmap.Biome.Mistlands, new BiomeBossBenchmark
                {
                    Biome = Heightmap.Biome.Mistlands,
                    BiomeDisplayName = ModLanguage.Text("Tierras Brumosas"),
                    BossName = ModLanguage.Text("La Reina (The Queen)"),
                    DefeatedKey = "defeated_queen",
                    NextBiomeName = ModLanguage.Text("Tierras de Ceniza"),
                    TransitionDrop = ModLanguage.Text("Caparazón Majestuoso (Maquinaria y forjas de Eitr avanzadas)"),
                    TargetArmor = 104f,
                    TargetHealth = 215f,
                    TargetStamina = 170f,
                    TargetEitr = 100f,
                    TargetCombatSkill = 65f,
                    TargetMmoLevel = 80,
                    TargetCompanionTier = CreatureTier.Astral,
                    TargetCompanionLevel = 32,
                    RecommendedWeaponType = ModLanguage.Text("Demoledor, Gran Espada Krom, o Báculo de ascuas / escarcha"),
                    TacticalAdvice = ModLanguage.Text("Lleva un Fuego Fatuo (Wisplight) activo. Usa armas con daño contundente de área para aniquilar los enjambres de crías.")
                }
            },
            {
                Heightmap.Biome.AshLands, new BiomeBossBenchmark
                {
                    Biome = Heightmap.Biome.AshLands,
                    BiomeDisplayName = ModLanguage.Text("Tierras de Ceniza"),
                    BossName = ModLanguage.Text("Fader (El Desvanecido)"),
                    DefeatedKey = "defeated_fader",
                    NextBiomeName = ModLanguage.Text("Norte Profundo"),
                    TransitionDrop = ModLanguage.Text("Reliquia del Desvanecido (Fader Relic)"),
                    TargetArmor = 120f,
                    TargetHealth = 240f,
                    TargetStamina = 190f,
                    TargetEitr = 120f,
                    TargetCombatSkill = 75f,
                    TargetMmoLevel = 95,
                    TargetCompanionTier = CreatureTier.Infernal,
                    TargetCompanionLevel = 38,
                    RecommendedWeaponType = ModLanguage.Text("Armas de flametal celestiales imbuidas de escarcha o relámpago"),
                    TacticalAdvice = ModLanguage.Text("Protección máxima contra fuego y relámpagos. Mantente en movimiento constante para esquivar sus invocaciones de magma.")
                }
            },
            {
                Heightmap.Biome.Ocean, new BiomeBossBenchmark
                {
                    Biome = Heightmap.Biome.Ocean,
                    BiomeDisplayName = ModLanguage.Text("Océano"),
                    BossName = ModLanguage.Text("Serpiente Abisal"),
                    DefeatedKey = "defeated_bonemass",
                    NextBiomeName = ModLanguage.Text("Montaña / Alta Mar"),
                    TransitionDrop = ModLanguage.Text("Escamas de serpiente (Escudo de escamas) y Carne de serpiente"),
                    TargetArmor = 40f,
                    TargetHealth = 120f,
                    TargetStamina = 120f,
                    TargetEitr = 0f,
                    TargetCombatSkill = 30f,
                    TargetMmoLevel = 30,
                    TargetCompanionTier = CreatureTier.Alpha,
                    TargetCompanionLevel = 10,
                    RecommendedWeaponType = ModLanguage.Text("Arpón del Abismo con flechas de escarcha o veneno"),
                    TacticalAdvice = ModLanguage.Text("Navega en Karve o Drakkar con buen viento. Arpona a la serpiente para remolcarla a aguas someras o a la orilla.")
                }
            }
        };

        /// <summary>
        /// Never returns null. A biome found in the table gets its own entry, and every other biome
        /// gets the Meadows entry, so an unlisted biome is scored against Eikthyr's targets (12
        /// armor, 85 HP, skill 12).
        /// </summary>
        internal static BiomeBossBenchmark GetBenchmark(Heightmap.Biome biome)
        {
            if (Benchmarks.TryGetValue(biome, out var bench))
            {
                return bench;
            }
            return Benchmarks[Heightmap.Biome.Meadows];
        }

        /// <summary>
        /// Chooses which skills compete for the single combat-skill score in Evaluate. The
        /// gathering and movement skills listed in the second group return false. The default
        /// branch returns true, so any skill type named in neither group is counted as combat.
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
        /// Gives a readable skill name for the skill line of the report and for recommendations. A
        /// null skill or a skill without m_info returns the localized text for "Combate" instead.
        /// </summary>
        private static string GetSkillDisplayName(Skills.Skill skill)
        {
            if (skill == null || skill.m_info == null)
            {
                return ModLanguage.Text("Combate");
            }
            string s = skill.m_info.m_skill.ToString();
            // The lookup token is "$skill_" plus the lower-cased enum name, so Swords becomes
            // "$skill_swords". Without a Localization instance the raw enum name is used directly.
            string localized = Localization.instance != null ? Localization.instance.Localize("$skill_" + s.ToLowerInvariant()) : s;
            // A lookup that comes back empty, or still starting with "$", is treated as
            // untranslated, and the raw enum name is returned in its place.
            if (string.IsNullOrEmpty(localized) || localized.StartsWith("$"))
            {
                return s;
            }
            return localized;
        }

        /// <summary>
        /// Evaluates the player's progress and readiness for the next tier boss.
        /// </summary>
        internal static BiomeReadinessReport Evaluate(Player player)
        {
            // Unity's bool conversion is false for both null and destroyed objects. Every caller
            // in this class treats the null report as "nothing to show".
            if (!player)
            {
                return null;
            }

            // The targets depend on where the player stands, not on which bosses they have beaten.
            // Walking into another biome changes the benchmark the same gear is scored against.
            Heightmap.Biome biome = SupremeTierEngine.GetBiomeAt(player.transform.position);
            BiomeBossBenchmark bench = GetBenchmark(biome);
            // Ascended status only overrides the final score and the recommendations. All
            // sub-scores below are still computed and stored in the report.
            bool ascended = SupremeTierEngine.IsBiomeAscended(biome);

            // Targets are copied into the report so that the formatting methods can print each
            // target beside the actual value without looking up the benchmark again.
            BiomeReadinessReport report = new BiomeReadinessReport
            {
                Biome = biome,
                BiomeDisplayName = bench.BiomeDisplayName,
                BossName = bench.BossName,
                IsAscended = ascended,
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

            // 1. Armor evaluation (25 points)
            report.PlayerArmor = player.GetBodyArmor();
            // Every category follows the same pattern: actual divided by target, clamped to 0..1,
            // then multiplied by the category weight. Meadows example: 9 armor / 12 target = 0.75,
            // which gives 18.75 of 25 points. Any armor of 12 or more earns the full 25.
            float armorRatio = Mathf.Clamp01(report.PlayerArmor / Mathf.Max(1f, bench.TargetArmor));
            report.ArmorScore = armorRatio * 25f;

            // 2. Vitality and Consumables evaluation (20 points)
            report.PlayerMaxHealth = player.GetMaxHealth();
            report.PlayerMaxStamina = player.GetMaxStamina();
            report.PlayerMaxEitr = player.GetMaxEitr();
            // A null food list counts as zero active foods, which also triggers the food advice
            // later.
            var activeFoods = player.GetFoods();
            report.ActiveFoods = activeFoods != null ? activeFoods.Count : 0;

            // Vitality is split into 10 points for health, 5 for stamina and 5 for food, with
            // three foods as full credit. Black Forest example: 100/120 HP gives 8.33, 110/110
            // stamina gives 5, and 2 foods give 3.33, for about 16.67 of 20. Max eitr is recorded
            // in the report but does not enter this sum.
            float healthRatio = Mathf.Clamp01(report.PlayerMaxHealth / Mathf.Max(1f, bench.TargetHealth));
            float staminaRatio = Mathf.Clamp01(report.PlayerMaxStamina / Mathf.Max(1f, bench.TargetStamina));
            float foodRatio = Mathf.Clamp01(report.ActiveFoods / 3f);
            report.VitalityScore = (healthRatio * 10f) + (staminaRatio * 5f) + (foodRatio * 5f);

            // 3. Combat Skills maestría (20 points)
            float highestSkillLevel = 0f;
            // The fallback name and zero level stay in place when no combat skill has a level
            // above 0, because the comparison below is strictly greater.
            string bestSkillName = "Armas";
            Skills skills = player.GetSkills();
            if (skills != null)
            {
                List<Skills.Skill> skillList = skills.GetSkillList();
                // A missing Skills object or skill list leaves the best level at 0, so the skill
                // score becomes 0.
                if (skillList != null)
                {
                    foreach (var skill in skillList)
                    {
                        // Null entries and skills without info are skipped. Only skills that
                        // IsCombatSkill accepts take part.
                        if (skill != null && skill.m_info != null && IsCombatSkill(skill.m_info.m_skill))
                        {
                            // The strict comparison keeps the first skill found when two share the
                            // top level. GetSkillDisplayName is called only when a new maximum
                            // appears.
                            if (skill.m_level > highestSkillLevel)
                            {
                                highestSkillLevel = skill.m_level;
                                bestSkillName = GetSkillDisplayName(skill);
                            }
                        }
                    }
                }
            }
            report.BestCombatSkillLevel = highestSkillLevel;
            report.BestCombatSkillName = bestSkillName;

            // Only the single best combat skill is scored; there is no average. Example: Swords at
            // 18 against a target of 22 gives 0.818, about 16.36 of 20.
            float skillRatio = Mathf.Clamp01(highestSkillLevel / Mathf.Max(1f, bench.TargetCombatSkill));
            report.SkillScore = skillRatio * 20f;

            // 4. MMO Level & Synergy (15 points)
            report.HasEpicMMO = EpicMMOBridge.IsInstalled;
            // EpicMMOBridge.IsInstalled selects one of two weightings, and both top out at 100.
            // With EpicMMO: 25 armor + 20 vitality + 20 skill + 15 MMO + 20 companion. Without it,
            // armor can reach 33 and skill 27, which absorbs the 15 MMO points.
            if (report.HasEpicMMO)
            {
                report.PlayerMmoLevel = EpicMMOBridge.PlayerLevel;
                // Both operands are cast to float, so the ratio is a fraction rather than integer
                // division. Level 30 against target 35 gives 0.857, or about 12.86 of 15.
                float mmoRatio = Mathf.Clamp01((float)report.PlayerMmoLevel / (float)Mathf.Max(1, bench.TargetMmoLevel));
                report.MmoScore = mmoRatio * 15f;
            }
            else
            {
                // If MMO is not installed, its points are redistributed to armor and skills
                report.ArmorScore += (armorRatio * 8f);
                // The extra points reuse the ratios already computed. An armor ratio of 0.75 adds
                // 6 more (18.75 + 6 = 24.75), and a full skill ratio adds 7 (20 + 7 = 27).
                report.SkillScore += (skillRatio * 7f);
                report.MmoScore = 0f;
            }

            // 5. Companion analysis (20 points)
            Character strongestCompanion = null;
            // These are the values reported when no companion qualifies: Feral tier and level 0.
            // In that case CompanionScore is set to 0 rather than computed from them.
            CreatureTier highestTier = CreatureTier.Feral;
            int highestLevel = 0;
            long playerId = player.GetPlayerID();

            // Candidates are whatever CompanionRuntime.Nearby(35f) yields. Each must be non-null,
            // tamed, and either owned by this player's ID or have owner 0, which is accepted as
            // well.
            foreach (var companion in CompanionRuntime.Nearby(35f))
            {
                if (companion == null || !companion.IsTamed())
                    continue;

                long owner = CompanionState.Owner(companion);
                if (owner != playerId && owner != 0)
                    continue;

                CreatureTier tier = SupremeTierEngine.GetTier(companion);
                int lvl = CompanionState.Level(companion);

                // The first qualifying companion always becomes the current best. After that, a
                // higher tier wins regardless of level, comparing CreatureTier underlying values.
                // Within the same tier a higher level wins, so levels 7 and 9 give the level-9
                // one. Exact ties keep the earlier companion.
                if (strongestCompanion == null || tier > highestTier || (tier == highestTier && lvl > highestLevel))
                {
                    strongestCompanion = companion;
                    highestTier = tier;
                    highestLevel = lvl;
                }
            }

            // The best companion is stored as a Character reference, so the formatting methods can
            // later read its hover name.
            report.StrongestCompanion = strongestCompanion;
            report.CompanionTier = highestTier;
            report.CompanionLevel = highestLevel;

            if (strongestCompanion != null)
            {
                // Tier earns up to 12 points and level up to 8. The tier part is the ratio of the
                // enum values, and the level part is the ratio to the target level. Example: level
                // 4 against the Black Forest target of 8 gives 0.5, or 4 points.
                float tierRatio = Mathf.Clamp01((float)highestTier / (float)bench.TargetCompanionTier);
                float lvlRatio = Mathf.Clamp01((float)highestLevel / (float)Mathf.Max(1, bench.TargetCompanionLevel));
                report.CompanionScore = (tierRatio * 12f) + (lvlRatio * 8f);
            }
            else
            {
                report.CompanionScore = 0f;
            }

            // 6. OVERALL READINESS CALCULATION
            if (ascended)
            {
                // Ascended biomes skip the sum completely and report 100 with the green
                // "surpassed" rating, whatever the sub-scores are.
                report.OverallScore = 100;
                report.StatusRating = ModLanguage.Text("BIOMA ASCENDIDO (Superado)");
                report.StatusColor = "#55FF55";
            }
            else
            {
                // The weights cap the raw total at 100. RoundToInt and the clamp keep OverallScore
                // an integer within 0..100.
                float rawTotal = report.ArmorScore + report.VitalityScore + report.SkillScore + report.MmoScore + report.CompanionScore;
                report.OverallScore = Mathf.Clamp(Mathf.RoundToInt(rawTotal), 0, 100);

                // Bands are checked from the top: 85 and above is ready, 65–84 acceptable, 45–64
                // risky, and below 45 not prepared. Example: a raw total of 64.7 rounds to 65 and
                // lands in the acceptable band.
                if (report.OverallScore >= 85)
                {
                    report.StatusRating = ModLanguage.Text("¡LISTO PARA EL COMBATE!");
                    report.StatusColor = "#00FFAA";
                }
                else if (report.OverallScore >= 65)
                {
                    report.StatusRating = ModLanguage.Text("PREPARACIÓN ACEPTABLE");
                    report.StatusColor = "#E8C673";
                }
                else if (report.OverallScore >= 45)
                {
                    report.StatusRating = ModLanguage.Text("PREPARACIÓN REGULAR (Riesgo)");
                    report.StatusColor = "#FFA050";
                }
                else
                {
                    report.StatusRating = ModLanguage.Text("NO PREPARADO (Mortal)");
                    report.StatusColor = "#FF4444";
                }
            }

            // 7. Generate custom Nordic recommendations
            GenerateRecommendations(report, bench);

            // The report is returned after GenerateRecommendations has run, so every caller
            // receives a filled ActionableRecommendations list.
            return report;
        }

        /// <summary>
        /// Appends advice in a fixed order, and that order matters because ShowReadinessHud shows
        /// only the first entry. Ascended biomes get the "defeated" and "reward" lines and return
        /// early. Otherwise each failing check adds one line, and the tactical advice and
        /// transition reward are always added last, so this path never leaves the list empty.
        /// </summary>
        private static void GenerateRecommendations(BiomeReadinessReport report, BiomeBossBenchmark bench)
        {
            if (report.IsAscended)
            {
                report.ActionableRecommendations.Add(ModLanguage.Text("Has vencido a ") + bench.BossName + ModLanguage.Text(". Estás capacitado para avanzar a: ") + bench.NextBiomeName + ".");
                report.ActionableRecommendations.Add(ModLanguage.Text("Recompensa obtenida: ") + bench.TransitionDrop + ".");
                return;
            }

            // Armor Recommendation
            if (report.PlayerArmor < (bench.TargetArmor * 0.90f))
            {
                // Advice starts below 90% of the target, which is looser than the score. 11 armor
                // against a target of 12 (91.7%) produces no advice yet earns only 22.9 of 25
                // armor points.
                report.ActionableRecommendations.Add(
                    string.Format(ModLanguage.Text("🛡️ Armadura insuficiente: Tienes {0:F0}, se recomienda {1:F0} (Forja o sube de nivel la armadura de {2})."),
                    report.PlayerArmor, bench.TargetArmor, bench.BiomeDisplayName));
            }

            // Consumables Recommendation
            if (report.ActiveFoods < 3)
            {
                // Food and health share one else-if chain. Health advice appears only once all
                // three food slots are filled, so a player with two foods and low health sees just
                // the food line.
                report.ActionableRecommendations.Add(
                    string.Format(ModLanguage.Text("🍖 Comidas activas: Tienes {0}/3. ¡Nunca invoques al jefe con el estómago vacío! Come 3 platos cocinados."),
                    report.ActiveFoods));
            }
            else if (report.PlayerMaxHealth < (bench.TargetHealth * 0.90f))
            {
                // Like armor, health uses a 90% threshold: against a 120 HP target, advice appears
                // below 108 HP.
                report.ActionableRecommendations.Add(
                    string.Format(ModLanguage.Text("❤️ Salud baja: Tienes {0:F0} HP (Recomendado {1:F0} HP). Cocina recetas avanzadas en el caldero."),
                    report.PlayerMaxHealth, bench.TargetHealth));
            }

            // Skills Recommendation
            if (report.BestCombatSkillLevel < (bench.TargetCombatSkill * 0.85f))
            {
                // Skill advice uses an 85% threshold. With a target of 22, a best skill below 18.7
                // triggers it.
                report.ActionableRecommendations.Add(
                    string.Format(ModLanguage.Text("⚔️ Destreza baja: Tu mejor maestría es {0} ({1:F0}), recomendada nivel {2:F0}."),
                    report.BestCombatSkillName, report.BestCombatSkillLevel, bench.TargetCombatSkill));
            }

            // MMO Level Recommendation
            if (report.HasEpicMMO && report.PlayerMmoLevel < bench.TargetMmoLevel)
            {
                // Applies only when EpicMMO is installed. Without it the MMO level is never read,
                // so no MMO advice can appear.
                report.ActionableRecommendations.Add(
                    string.Format(ModLanguage.Text("⭐ Nivel MMO bajo: Eres Nv. {0} (Recomendado Nv. {1}). Caza enemigos en {2} para subir atributos."),
                    report.PlayerMmoLevel, bench.TargetMmoLevel, bench.BiomeDisplayName));
            }

            // Companion Recommendation
            if (report.StrongestCompanion == null)
            {
                // The companion checks are exclusive and ordered: no companion, then tier below
                // target, then level below target. At most one companion line is added, and level
                // advice waits until the tier target is met.
                report.ActionableRecommendations.Add(
                    string.Format(ModLanguage.Text("🐾 Sin compañero bestia: Doma y lleva un compañero Tier {0} para absorber daño y recibir bonificaciones de combate."),
                    bench.TargetCompanionTier));
            }
            else if (report.CompanionTier < bench.TargetCompanionTier)
            {
                // The tier arguments are enum values, so string.Format prints their names.
                report.ActionableRecommendations.Add(
                    string.Format(ModLanguage.Text("🐺 Compañero débil: {0} es Tier {1}. Se aconseja Tier {2} ({3})."),
                    report.StrongestCompanion.GetHoverName(), report.CompanionTier, bench.TargetCompanionTier, bench.BiomeDisplayName));
            }
            else if (report.CompanionLevel < bench.TargetCompanionLevel)
            {
                report.ActionableRecommendations.Add(
                    string.Format(ModLanguage.Text("📈 Sube de nivel a tu compañero: Tiene Nv. {0} (Recomendado Nv. {1}+). Entrénalo cazando."),
                    report.CompanionLevel, bench.TargetCompanionLevel));
            }

            // Biome Tactical Advice
            report.ActionableRecommendations.Add(ModLanguage.Text("💡 Consejo de Batalla: ") + bench.TacticalAdvice);
            // These two lines are added unconditionally. When every check passes, the tactical
            // advice becomes the first entry and is the one the HUD shows.
            report.ActionableRecommendations.Add(ModLanguage.Text("🏆 Recompensa clave: ") + bench.TransitionDrop);
        }

        /// <summary>
        /// Print readiness status to the center of the screen.
        /// </summary>
        internal static void ShowReadinessHud(Player player)
        {
            // Each call runs a full Evaluate, including the skill scan and the nearby-companion
            // search.
            BiomeReadinessReport report = Evaluate(player);
            if (report == null)
            {
                return;
            }

            // The status colour wraps the whole header, so the score band also colours the biome
            // and boss names.
            string header = string.Format(ModLanguage.Text("<color={0}>[TameMate] Preparación {1} vs {2}: {3}% ({4})</color>"),
                report.StatusColor, report.BiomeDisplayName, report.BossName, report.OverallScore, report.StatusRating);

            // Shows the single highest-priority line. In order, that is armor, then food or
            // health, skill, MMO level, companion, and finally the tactical advice if nothing
            // fails. For an ascended biome it is the "defeated" line.
            string primaryAction = report.ActionableRecommendations.Count > 0 ? report.ActionableRecommendations[0] : "";
            // The console hint is always appended, so the message reads correctly even when
            // primaryAction is empty.
            string message = header + "\n" + primaryAction + ModLanguage.Text("\n<color=#A0FFA0>Usa consola 'tm readiness' para ver el informe completo.</color>");

            if (player)
            {
                player.Message(MessageHud.MessageType.Center, message, 0, null);
            }
        }

        /// <summary>
        /// Writes detailed console report of readiness, character stats, MMO levels, and boss prep advice.
        /// </summary>
        internal static void PrintConsoleReport(Player player)
        {
            BiomeReadinessReport report = Evaluate(player);
            if (report == null)
            {
                return;
            }

            // The whole report is built in one StringBuilder so the identical text can go to both
            // the in-game console and the log.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("================================================================================");
            sb.AppendLine(ModLanguage.Text("           [TAMEMATE] REPORTE DE PREPARACIÓN DE BIOMA Y PROGRESIÓN"));
            sb.AppendLine("================================================================================");
            sb.AppendLine(ModLanguage.Text(" Bioma Actual: ") + report.BiomeDisplayName + ModLanguage.Text(" | Jefe del Bioma: ") + report.BossName);
            // Ascended state is shown as its own line, separate from the score, which is forced to
            // 100 in that case.
            sb.AppendLine(ModLanguage.Text(" Estado: ") + (report.IsAscended ? ModLanguage.Text("SUPERADO / ASCENDIDO") : ModLanguage.Text("PENDIENTE")));
            sb.AppendLine(string.Format(ModLanguage.Text(" Índice de Preparación General: {0}% [{1}]"), report.OverallScore, report.StatusRating));
            sb.AppendLine("--------------------------------------------------------------------------------");

            sb.AppendLine(string.Format(ModLanguage.Text(" 1. Armadura y Equipo:  {0:F0} / {1:F0} objetivo  (Puntaje: {2:F1}/25)"),
                report.PlayerArmor, report.TargetArmor, report.ArmorScore));
            sb.AppendLine(string.Format(ModLanguage.Text(" 2. Vitalidad y Nutrición: {0:F0} HP / {1:F0} obj. | {2:F0} Aguante | {3}/3 comidas (Puntaje: {4:F1}/20)"),
                report.PlayerMaxHealth, report.TargetHealth, report.PlayerMaxStamina, report.ActiveFoods, report.VitalityScore));
            sb.AppendLine(string.Format(ModLanguage.Text(" 3. Destreza de Armas:  {0} Nv. {1:F0} / {2:F0} obj. (Puntaje: {3:F1}/20)"),
                report.BestCombatSkillName, report.BestCombatSkillLevel, report.TargetCombatSkill, report.SkillScore));

            // With EpicMMO, the companion synergy bonuses are printed as well. They are read from
            // EpicMMOBridge as fractions and rounded to whole percentages, so 0.12 prints as 12.
            if (report.HasEpicMMO)
            {
                sb.AppendLine(string.Format(ModLanguage.Text(" 4. Nivel y Stats MMO:  Nivel {0} / {1} obj. (Puntaje: {2:F1}/15)"),
                    report.PlayerMmoLevel, report.TargetMmoLevel, report.MmoScore));
                sb.AppendLine(string.Format(ModLanguage.Text("    Sinergias Bestia:   +{0}% Daño | +{1}% Defensa"),
                    Mathf.RoundToInt(EpicMMOBridge.CompanionPhysicalDamageBonus * 100f),
                    Mathf.RoundToInt(EpicMMOBridge.CompanionDefenseBonus * 100f)));
            }
            else
            {
                // Without EpicMMO, this line replaces the MMO score and points to the
                // redistribution of its points into armor and skill.
                sb.AppendLine(ModLanguage.Text(" 4. Nivel y Stats MMO:  [EpicMMO no instalado - bonos compensados en Equipo y Habilidades]"));
            }

            // Reads the companion Evaluate picked. When none qualified, a fixed 0/20 line is
            // printed instead of its fields.
            if (report.StrongestCompanion != null)
            {
                sb.AppendLine(string.Format(ModLanguage.Text(" 5. Compañero Activo:   {0} (Tier {1}, Nv. {2}) / Obj: Tier {3} Nv. {4} (Puntaje: {5:F1}/20)"),
                    report.StrongestCompanion.GetHoverName(), report.CompanionTier, report.CompanionLevel,
                    report.TargetCompanionTier, report.TargetCompanionLevel, report.CompanionScore));
            }
            else
            {
                sb.AppendLine(ModLanguage.Text(" 5. Compañero Activo:   Ninguno cerca (Puntaje: 0/20) - [Se recomienda domesticar una bestia]"));
            }

            sb.AppendLine("--------------------------------------------------------------------------------");
            sb.AppendLine(ModLanguage.Text(" HABILIDADES NATIVAS NÓRDICAS (12 Árboles):"));
            // Multipliers become percent gains by subtracting 1 and scaling by 100, so a
            // multiplier of 1.15 prints +15. Discounts and bonuses that are already fractions are
            // only scaled.
            sb.AppendLine(string.Format(ModLanguage.Text(" • Vínculo de Manada:   Nv. {0:F0} (+{1}% Vel. Bestia, -{2}% Aguante Monta)"),
                SkillsEngine.GetLevel(player, SkillsEngine.PackMastery),
                Mathf.RoundToInt((SkillsEngine.GetPackSpeedMultiplier(player) - 1f) * 100f),
                Mathf.RoundToInt(SkillsEngine.GetRidingStaminaDiscount(player) * 100f)));
            // The second arguments go straight to the SkillsEngine getters, and only their
            // returned values are formatted here.
            sb.AppendLine(string.Format(ModLanguage.Text(" • Artes Viscerales:    Nv. {0:F0} (Ventana Riposte {1:F1}s, +{2:F0} Aguante Esquiva)"),
                SkillsEngine.GetLevel(player, SkillsEngine.VisceralArts),
                SkillsEngine.GetVisceralWindow(player, 3.5f),
                SkillsEngine.GetDodgeStamina(player, 15f)));
            // Durations returned in seconds are divided by 60 to print minutes, so 600 seconds
            // would print 10.
            sb.AppendLine(string.Format(ModLanguage.Text(" • Susurro Ultratumba:  Nv. {0:F0} (Robo de Vida {1}%, Toppings {2}m)"),
                SkillsEngine.GetLevel(player, SkillsEngine.NecroticLore),
                Mathf.RoundToInt(SkillsEngine.GetLifeLeechRatio(player, 0.15f) * 100f),
                Mathf.RoundToInt(SkillsEngine.GetUndeadBuffDuration(player, 600f) / 60f)));
            sb.AppendLine(string.Format(ModLanguage.Text(" • Ojo Cazador Apex:    Nv. {0:F0} (Suelo Daño {1}%, Sobrecarga {2}%)"),
                SkillsEngine.GetLevel(player, SkillsEngine.ApexInstinct),
                Mathf.RoundToInt(SkillsEngine.GetMinDamageFloorPercent(player, 0.25f) * 100f),
                Mathf.RoundToInt(SkillsEngine.GetElementalOverloadMultiplier(player, 1.30f) * 100f)));
            sb.AppendLine(string.Format(ModLanguage.Text(" • Temple Primal:       Nv. {0:F0} (Mitigación Asedio -{1}%, Nutrición +{2}%)"),
                SkillsEngine.GetLevel(player, SkillsEngine.PrimalResilience),
                Mathf.RoundToInt(SkillsEngine.GetBloodMoonDamageReduction(player) * 100f),
                Mathf.RoundToInt(SkillsEngine.GetFoodNutrientBonus(player) * 100f)));
            sb.AppendLine(string.Format(ModLanguage.Text(" • Artes Culinarias:    Nv. {0:F0} (Duración Comida +{1}%, Nutrición +{2}%)"),
                SkillsEngine.GetLevel(player, SkillsEngine.CulinaryArts),
                Mathf.RoundToInt(SkillsEngine.GetCulinaryDurationBonus(player) * 100f),
                Mathf.RoundToInt(SkillsEngine.GetCulinaryStatBonus(player) * 100f)));
            // The rested bonus is also converted from seconds to minutes, and the harvest chance
            // from a fraction to a percent.
            sb.AppendLine(string.Format(ModLanguage.Text(" • Maestría del Hogar:  Nv. {0:F0} (Doble Cosecha {1}%, Descanso +{2}m)"),
                SkillsEngine.GetLevel(player, SkillsEngine.HomesteadMastery),
                Mathf.RoundToInt(SkillsEngine.GetHomesteadHarvestBonusChance(player) * 100f),
                Mathf.RoundToInt(SkillsEngine.GetHomesteadRestedBonusSeconds(player) / 60f)));
            sb.AppendLine(string.Format(ModLanguage.Text(" • Herrería y Forja:    Nv. {0:F0} (Durabilidad Equipo +{1}%)"),
                SkillsEngine.GetLevel(player, SkillsEngine.Crafting),
                Mathf.RoundToInt((SkillsEngine.GetCraftingDurabilityMultiplier(player) - 1f) * 100f)));
            sb.AppendLine(string.Format(ModLanguage.Text(" • Navegación Nórdica:  Nv. {0:F0} (Velocidad Barco +{1}%)"),
                SkillsEngine.GetLevel(player, SkillsEngine.Sailing),
                Mathf.RoundToInt((SkillsEngine.GetSailingSpeedMultiplier(player) - 1f) * 100f)));
            // The weight bonus is printed as returned, rounded, with no percent scaling, unlike
            // the push bonus beside it.
            sb.AppendLine(string.Format(ModLanguage.Text(" • Poder Primitivo:     Nv. {0:F0} (Peso Máximo +{1}kg, Empuje +{2}%)"),
                SkillsEngine.GetLevel(player, SkillsEngine.Strength),
                Mathf.RoundToInt(SkillsEngine.GetStrengthWeightBonus(player)),
                Mathf.RoundToInt(SkillsEngine.GetStrengthPushBonus(player) * 100f)));
            sb.AppendLine(string.Format(ModLanguage.Text(" • Vitalidad Vikinga:   Nv. {0:F0} (Salud Máx. +{1} HP, Regen. +{2}%)"),
                SkillsEngine.GetLevel(player, SkillsEngine.Vitality),
                Mathf.RoundToInt(SkillsEngine.GetVitalityHealthBonus(player)),
                Mathf.RoundToInt(SkillsEngine.GetVitalityRegenBonus(player) * 100f)));
            sb.AppendLine(string.Format(ModLanguage.Text(" • Caza Ancestral:      Nv. {0:F0} (Botín Fauna +{1}%, Trofeos +{2}%)"),
                SkillsEngine.GetLevel(player, SkillsEngine.Hunting),
                Mathf.RoundToInt((SkillsEngine.GetHuntingLootMultiplier(player) - 1f) * 100f),
                Mathf.RoundToInt(SkillsEngine.GetHuntingTrophyBonusChance(player) * 100f)));

            sb.AppendLine("--------------------------------------------------------------------------------");
            sb.AppendLine(ModLanguage.Text(" RECOMENDACIONES TÁCTICAS PARA AVANZAR:"));
            // Recommendations are printed in the order GenerateRecommendations added them, so the
            // HUD's single line comes first here too.
            foreach (string rec in report.ActionableRecommendations)
            {
                sb.AppendLine(" • " + rec);
            }
            sb.AppendLine("================================================================================");

            // The finished text is printed to the in-game console only when Console.instance
            // exists, but it is always written to the plugin log.
            string output = sb.ToString();

            // Print to Console Window
            if (Console.instance)
            {
                Console.instance.Print(output);
            }

            // Log to BepInEx LogOutput.log
            Plugin.Log.LogInfo(output);
        }

        /// <summary>
        /// Returns a short HUD summary string for status UI displays.
        /// </summary>
        internal static string GetReadinessShortSummary()
        {
            // Uses the local player. A missing player and a null report both return the same
            // placeholder text.
            if (!Player.m_localPlayer)
            {
                return ModLanguage.Text("Preparación: --");
            }

            // Runs a full evaluation on every call, so any UI that polls this string repeats the
            // skill scan and the companion search each time.
            BiomeReadinessReport report = Evaluate(Player.m_localPlayer);
            if (report == null)
            {
                return ModLanguage.Text("Preparación: --");
            }

            // Only the percentage is coloured by the status band. The boss name is left in the
            // surrounding text colour.
            return string.Format(ModLanguage.Text("Preparación {0}: <color={1}>{2}%</color>"),
                report.BossName, report.StatusColor, report.OverallScore);
        }

        /// <summary>
        /// Returns readiness hover text for the boss of the given biome.
        /// </summary>
        internal static string GetAltarHoverText(Heightmap.Biome biome)
        {
            if (!Player.m_localPlayer)
            {
                // An empty string lets callers append the result to existing hover text without
                // any check.
                return "";
            }

            // The boss name comes from the biome passed in, while the score, colour and rating
            // come from Evaluate's report.
            BiomeBossBenchmark bench = GetBenchmark(biome);
            BiomeReadinessReport report = Evaluate(Player.m_localPlayer);
            if (report == null)
            {
                return "";
            }

            // The leading newline places this text on its own line under whatever hover text it is
            // appended to, followed by the key and console hint.
            return string.Format(ModLanguage.Text("\n<color={0}>[TameMate] Preparación para {1}: {2}% ({3})</color>"),
                report.StatusColor, bench.BossName, report.OverallScore, report.StatusRating) +
                ModLanguage.Text("\n<color=#A0FFA0>[F8] o 'tm readiness' para ver recomendaciones.</color>");
        }
    }
}

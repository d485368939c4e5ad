/*
 * Gives sea creatures behaviour that depends on the nearest land biome, and registers an ocean
 * boss together with its trophy and offering altar. OceanBiomeEngine treats a creature as an ocean
 * creature if its name says so or if it is swimming in the Ocean biome. It works out a position's
 * coastal influence by sampling nearby biomes, caching the result per cell. That biome then sets
 * the creature's tier, adds elemental damage to its hits, and makes its AI more aggressive and
 * keeps it from despawning by day. OceanBossEngine subscribes once to Jotunn's vanilla-prefab
 * event. There it clones the serpent into a larger boss with fixed drops, builds a trophy item and
 * a workbench-based offering altar, and registers the boss with SoldaVia.Feature, which also
 * handles summoning.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TameMate
{
    internal static class OceanBiomeEngine
    {
        /// <summary>
        /// Sample distances, tried from nearest to farthest.
        /// </summary>
        private static readonly float[] SampleRadii = { 50f, 100f, 160f };

        /// <summary>
        /// Eight horizontal unit directions: the four axes and four diagonals normalised to length
        /// 1.
        /// </summary>
        private static readonly Vector3[] SampleDirections =
        {
            Vector3.forward,
            Vector3.back,
            Vector3.right,
            Vector3.left,
            new Vector3(0.7071f, 0f, 0.7071f),
            new Vector3(-0.7071f, 0f, 0.7071f),
            new Vector3(0.7071f, 0f, -0.7071f),
            new Vector3(-0.7071f, 0f, -0.7071f)
        };

        /// <summary>
        /// Caches the resolved biome for each 32 x 32 unit cell. The cache starts with capacity for
        /// 128 entries and is wiped once it exceeds 512.
        /// </summary>
        private static readonly Dictionary<long, Heightmap.Biome> s_coastalCache = new Dictionary<long, Heightmap.Biome>(128);
        /// <summary>
        /// May be null if the field is missing; then only the ZDO value below is written.
        /// </summary>
        private static readonly FieldInfo DespawnInDayField = AccessTools.Field(typeof(MonsterAI), "m_despawnInDay");

        internal static bool IsOceanCreature(Character c)
        {
            if (!c) return false;

            // A name containing "serpent" or "shark" (any case) counts anywhere; any other
            // creature counts only while swimming in the Ocean biome.
            string cleanName = SupremeTierEngine.GetCleanName(c);
            if (cleanName.IndexOf("serpent", StringComparison.OrdinalIgnoreCase) >= 0 ||
                cleanName.IndexOf("shark", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return c.IsSwimming() && Heightmap.FindBiome(c.transform.position) == Heightmap.Biome.Ocean;
        }

        internal static Heightmap.Biome GetCoastalInfluence(Vector3 pos)
        {
            // Floor division gives negative coordinates their own cells: x = -10 gives
            // floor(-0.3125) = -1.
            int cellX = Mathf.FloorToInt(pos.x / 32f);
            int cellZ = Mathf.FloorToInt(pos.z / 32f);
            // Packs both cell indices into one key, X in the upper 32 bits and Z in the lower 32.
            // Casting Z to uint stops a negative Z from sign-extending into X: cellX 1 and cellZ
            // -1 give 0x00000001FFFFFFFF.
            long cellKey = (long)cellX << 32 | (uint)cellZ;

            if (s_coastalCache.TryGetValue(cellKey, out Heightmap.Biome cached))
            {
                return cached;
            }

            // No eviction: past 512 entries the whole cache is emptied, and lookups start over.
            if (s_coastalCache.Count > 512)
            {
                s_coastalCache.Clear();
            }

            // A position already on land is its own influence.
            Heightmap.Biome here = Heightmap.FindBiome(pos);
            if (here != Heightmap.Biome.Ocean && here != Heightmap.Biome.None)
            {
                s_coastalCache[cellKey] = here;
                return here;
            }

            // Radius is the outer loop, so all eight directions at 50 are tried before any at 100.
            // The first land biome found wins, after at most 24 samples.
            foreach (float radius in SampleRadii)
            {
                foreach (Vector3 direction in SampleDirections)
                {
                    Heightmap.Biome sampled = Heightmap.FindBiome(pos + direction * radius);
                    if (sampled != Heightmap.Biome.Ocean && sampled != Heightmap.Biome.None)
                    {
                        s_coastalCache[cellKey] = sampled;
                        return sampled;
                    }
                }
            }

            // All-water results are cached too, so open sea costs 24 lookups only once per cell
            // until the cache is wiped.
            s_coastalCache[cellKey] = Heightmap.Biome.Ocean;
            return Heightmap.Biome.Ocean;
        }

        /// <summary>
        /// Each land influence maps to a fixed tier. Pure ocean, and any biome not listed, falls to
        /// the default: Ancestral once the Ocean biome has ascended, otherwise Primal. A null
        /// creature gets Frostborn.
        /// </summary>
        internal static CreatureTier GetOceanCreatureTier(Character c)
        {
            if (!c) return CreatureTier.Frostborn;

            switch (GetCoastalInfluence(c.transform.position))
            {
                case Heightmap.Biome.Meadows:
                    return CreatureTier.Alpha;
                case Heightmap.Biome.BlackForest:
                    return CreatureTier.Apex;
                case Heightmap.Biome.Swamp:
                    return CreatureTier.Apex;
                case Heightmap.Biome.Mountain:
                case Heightmap.Biome.DeepNorth:
                    return CreatureTier.Frostborn;
                case Heightmap.Biome.Plains:
                    return CreatureTier.Primal;
                case Heightmap.Biome.Mistlands:
                    return CreatureTier.Astral;
                case Heightmap.Biome.AshLands:
                    return CreatureTier.Infernal;
                default:
                    return SupremeTierEngine.IsBiomeAscended(Heightmap.Biome.Ocean) ? CreatureTier.Ancestral : CreatureTier.Primal;
            }
        }

        /// <summary>
        /// Only untamed ocean creatures are affected, and the bonus uses the hit's total measured
        /// before any change. Example: with Swamp influence, a 60-damage hit gains max(25, 15) = 25
        /// poison and a 200-damage hit gains 50. In open ocean the hit is multiplied by 1.25, then
        /// lightning is added from the earlier total. Meadows and BlackForest influences leave the
        /// hit unchanged.
        /// </summary>
        internal static void ApplyOceanCombatModifiers(Character attacker, Character target, HitData hit)
        {
            if (!attacker || attacker.IsTamed() || hit == null) return;
            if (!IsOceanCreature(attacker)) return;

            Heightmap.Biome influence = GetCoastalInfluence(attacker.transform.position);
            float total = hit.GetTotalDamage();

            switch (influence)
            {
                case Heightmap.Biome.Swamp:
                    hit.m_damage.m_poison += Mathf.Max(25f, total * 0.25f);
                    break;
                case Heightmap.Biome.Mountain:
                case Heightmap.Biome.DeepNorth:
                    hit.m_damage.m_frost += Mathf.Max(35f, total * 0.25f);
                    break;
                case Heightmap.Biome.Plains:
                    hit.ApplyModifier(1.2f);
                    break;
                case Heightmap.Biome.Mistlands:
                    hit.m_damage.m_spirit += Mathf.Max(30f, total * 0.25f);
                    break;
                case Heightmap.Biome.AshLands:
                    hit.m_damage.m_fire += Mathf.Max(45f, total * 0.3f);
                    break;
                case Heightmap.Biome.Ocean:
                    hit.ApplyModifier(1.25f);
                    hit.m_damage.m_lightning += Mathf.Max(20f, total * 0.15f);
                    break;
            }
        }

        /// <summary>
        /// Applies only to untamed ocean creatures. It stops them despawning in daytime, removes
        /// fleeing, lets them hunt players and attack player objects, and widens their senses.
        /// </summary>
        internal static void TuneOceanAI(MonsterAI ai, Character c)
        {
            if (!ai || !c || c.IsTamed()) return;
            if (!IsOceanCreature(c)) return;

            // Despawn-in-day is cleared both on the AI field and on the networked ZDO. Any
            // exception here is swallowed so the AI settings below are still applied.
            try
            {
                DespawnInDayField?.SetValue(ai, false);
                c.GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_despawnInDay, false);
            }
            catch
            {
            }

            ai.m_fleeIfNotAlerted = false;
            ai.m_fleeIfLowHealth = 0f;
            ai.m_enableHuntPlayer = true;
            ai.m_attackPlayerObjects = true;
            // Ranges are only ever raised: an alert range of 40 becomes 65, while 80 stays 80.
            ai.m_alertRange = Mathf.Max(ai.m_alertRange, 65f);
            ai.m_viewRange = Mathf.Max(ai.m_viewRange, 65f);
            ai.m_hearRange = Mathf.Max(ai.m_hearRange, 45f);
        }
    }

    public static class OceanBossEngine
    {
        public const string OceanBossPrefab = "TM_OceanBoss";
        public const string OceanBossTrophyPrefab = "TM_TrophyOceanBoss";
        public const string OceanAltarPrefab = "TM_OceanAltar";

        /// <summary>
        /// registered stops Init from subscribing twice; s_contentRegistered makes the content
        /// build run only once even if the event fires again.
        /// </summary>
        private static bool registered;
        private static bool s_contentRegistered;

        public static void Init()
        {
            if (registered) return;
            registered = true;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterOceanContent;
        }

        private static void RegisterOceanContent()
        {
            if (s_contentRegistered) return;
            s_contentRegistered = true;
            // Unsubscribes from inside the handler so later firings of the event do nothing.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterOceanContent;

            // All registration shares one try block: an exception at any step logs a warning and
            // skips every step after it.
            try
            {
                var trophyConfig = new ItemConfig
                {
                    Name = "Trofeo de Jörmungandr",
                    Description = "La colosal cabeza cornada de Jörmungandr, Señor de las Mareas.\nOfrendar este trofeo en el Altar de las Mareas eleva el Poder Pasivo de Dominio Abisal.",
                    CraftingStation = null
                };
                // The trophy item is a clone of the vanilla serpent trophy.
                ItemManager.Instance.AddItem(new CustomItem(OceanBossTrophyPrefab, "TrophySerpent", trophyConfig));

                GameObject bossPrefab = PrefabManager.Instance.CreateClonedPrefab(OceanBossPrefab, "Serpent");
                if (bossPrefab)
                {
                    Character boss = bossPrefab.GetComponent<Character>();
                    if (boss)
                    {
                        boss.m_name = "Jörmungandr, Señor de las Mareas";
                        boss.m_boss = true;
                        boss.m_defeatSetGlobalKey = "defeated_oceanboss";
                        boss.m_health = 6500f;
                        boss.m_health = 6500f;
                    }

                    MonsterAI bossAi = bossPrefab.GetComponent<MonsterAI>();
                    if (bossAi)
                    {
                        bossAi.m_enableHuntPlayer = true;
                        bossAi.m_attackPlayerObjects = true;
                        bossAi.m_alertRange = 80f;
                        bossAi.m_viewRange = 80f;
                        bossAi.m_fleeIfNotAlerted = false;
                        bossAi.m_fleeIfLowHealth = 0f;
                    }

                    // The boss is scaled uniformly to 2.2 times the serpent's size.
                    bossPrefab.transform.localScale = Vector3.one * 2.2f;

                    CharacterDrop drops = bossPrefab.GetComponent<CharacterDrop>();
                    if (drops)
                    {
                        // Replaces the inherited serpent drops with three guaranteed drops. The
                        // trophy entry falls back to the vanilla serpent trophy if the custom one
                        // cannot be found.
                        drops.m_drops.Clear();
                        drops.m_drops.Add(new CharacterDrop.Drop
                        {
                            m_prefab = PrefabManager.Instance.GetPrefab(OceanBossTrophyPrefab) ?? PrefabManager.Instance.GetPrefab("TrophySerpent"),
                            m_amountMin = 1,
                            m_amountMax = 1,
                            m_chance = 1f,
                            m_onePerPlayer = false
                        });
                        drops.m_drops.Add(new CharacterDrop.Drop
                        {
                            m_prefab = PrefabManager.Instance.GetPrefab("SerpentMeat"),
                            m_amountMin = 12,
                            m_amountMax = 16,
                            m_chance = 1f,
                            m_onePerPlayer = false
                        });
                        drops.m_drops.Add(new CharacterDrop.Drop
                        {
                            m_prefab = PrefabManager.Instance.GetPrefab("SerpentScale"),
                            m_amountMin = 16,
                            m_amountMax = 22,
                            m_chance = 1f,
                            m_onePerPlayer = false
                        });
                    }
                }

                var altarConfig = new PieceConfig
                {
                    Enabled = false,
                    Name = "Altar de las Mareas",
                    Description = "Altar ceremonial marino para ofrendar 2 Trofeos de Serpiente Marina y despertar a Jörmungandr, Señor de las Mareas.",
                    PieceTable = "_HammerPieceTable",
                    Category = "Crafting",
                    Requirements = new[]
                    {
                        new RequirementConfig { Item = "Stone", Amount = 15, Recover = true },
                        new RequirementConfig { Item = "Chitin", Amount = 4, Recover = true },
                        new RequirementConfig { Item = "SurtlingCore", Amount = 1, Recover = true }
                    }
                };

                // The altar is a clone of the workbench with its crafting station removed and an
                // OfferingBowl reused or added.
                GameObject altar = PrefabManager.Instance.CreateClonedPrefab(OceanAltarPrefab, "piece_workbench");
                if (altar)
                {
                    Piece piece = altar.GetComponent<Piece>();
                    if (piece)
                    {
                        piece.m_name = "Altar de las Mareas";
                        piece.m_description = "Altar ceremonial marino para ofrendar 2 Trofeos de Serpiente Marina y despertar a Jörmungandr.";
                        piece.m_waterPiece = false;
                    }

                    CraftingStation station = altar.GetComponent<CraftingStation>();
                    if (station)
                    {
                        // Removes the station so the clone does not work as a crafting bench.
                        UnityEngine.Object.Destroy(station);
                    }

                    OfferingBowl bowl = altar.GetComponent<OfferingBowl>() ?? altar.AddComponent<OfferingBowl>();
                    bowl.m_name = "Altar de las Mareas";
                    bowl.m_useItemText = "Despertar a Jörmungandr (Ofrendar 2x Trofeo de Serpiente Marina)";
                    // The offering takes 2 of the bowl's boss item, and the boss appears 3 seconds
                    // after the offering.
                    bowl.m_bossItems = 2;
                    bowl.m_spawnBossDelay = 3f;
                    bowl.m_setGlobalKey = "";

                    // The item offered is the vanilla serpent trophy, not the custom boss trophy.
                    ItemDrop serpentTrophy = PrefabManager.Instance.GetPrefab("TrophySerpent")?.GetComponent<ItemDrop>();
                    if (serpentTrophy)
                    {
                        bowl.m_bossItem = serpentTrophy;
                    }

                    GameObject summonedBoss = PrefabManager.Instance.GetPrefab(OceanBossPrefab);
                    if (summonedBoss)
                    {
                        bowl.m_bossPrefab = summonedBoss;
                    }

                    PieceManager.Instance.AddPiece(new CustomPiece(altar, false, altarConfig));
                }

                // Registers the boss prefab with SoldaVia.Feature, along with the callback that
                // handles offering a trophy for an upgrade.
                TameMate.SoldaVia.Feature.Register(bossPrefab, new Func<Player, string, bool>(BossPassiveEngine.TryOfferTrophyForUpgrade));
                Plugin.Log?.LogInfo("TameMate: Jefe del Océano, trofeo y Cuerno de las Mareas registrados con éxito; altar legado sin receta.");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning(string.Format("Error registrando contenido del Océano en TameMate: {0}", ex));
            }
        }

        /// <summary>
        /// Summoning is handed to SoldaVia.Feature, and its result is returned unchanged.
        /// </summary>
        public static bool TrySummonInOcean(Player player, Vector3 spawnCenter)
        {
            return TameMate.SoldaVia.Feature.TrySummon(player, spawnCenter);
        }
    }
}

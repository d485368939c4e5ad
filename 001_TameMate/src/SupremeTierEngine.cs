/*
 * Assigns each non-player creature a CreatureTier from its biome, star level, name group and the
 * ascension level of its biome, then turns that tier into health, damage, damage-reduction, speed
 * and visual-scale multipliers, badges and summary text. ComputeTier does the classification.
 * GetOrComputeTierEntry wraps it with the undead, tamed and wild-scale adjustments and caches the
 * result per instance ID for 45 seconds, and most per-Character getters read that entry. Ascension
 * levels count defeated bosses through world global keys and a boss-defeat check, and are cached
 * for every biome and refreshed at most every 4 seconds. EnsureTierHealthAndScale and
 * TuneTierCreatureAI apply the tier to a creature's body, health and AI, ApplyTierCombatModifiers
 * rewrites a hit's damage, and GetBestiaryTamingInfo builds taming text gated by an intellect
 * value.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using TameMate.SoldaVia;
using UnityEngine;

namespace TameMate
{
    /// <summary>
    /// Engine that classifies wild and hostile creatures into tiers according to their biome, level, and defeated boss status.
    /// </summary>
    internal static class SupremeTierEngine
    {
        /// <summary>
        /// Names of harmless animals, matched case-insensitively against the clone-stripped name.
        /// ComputeTier caps these at Alpha, whatever the biome or ascension.
        /// </summary>
        private static readonly HashSet<string> PeacefulFauna = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "Deer", "Seagull", "Crow", "Hare", "Boar", "Boar_piggy", "Neck", "Chicken", "Hen"
        };

        /// <summary>
        /// Maps Unity instance IDs to names with "(Clone)" removed, so the string work runs once
        /// per creature instead of on every tier lookup.
        /// </summary>
        private static readonly Dictionary<int, string> s_cleanNameCache = new System.Collections.Generic.Dictionary<int, string>(128);

        /// <summary>
        /// Returns the prefab-like name of a character by stripping the "(Clone)" suffix that
        /// instantiation adds. All of the fauna, colossi and elite sets are looked up with this
        /// value.
        /// </summary>
        internal static string GetCleanName(Character c)
        {
            // The Unity bool conversion also treats destroyed objects as missing, so they get an
            // empty name and are never cached.
            if (!c) return string.Empty;
            int id = c.GetInstanceID();
            // Instance IDs are unique only while the object lives, so a cached name is trusted for
            // as long as the ID maps to it.
            if (s_cleanNameCache.TryGetValue(id, out string cached)) return cached;
            // Once the cache holds more than 500 entries it is emptied completely rather than
            // trimmed, which keeps its size bounded; the next lookups simply rebuild it.
            if (s_cleanNameCache.Count > 500) s_cleanNameCache.Clear();
            string clean = c.name.Replace("(Clone)", "").Trim();
            s_cleanNameCache[id] = clean;
            return clean;
        }

        /// <summary>
        /// True only for a live character whose cleaned name is in PeacefulFauna; a null character
        /// gives false without touching the cache.
        /// </summary>
        internal static bool IsPeaceful(Character c) => c != null && PeacefulFauna.Contains(GetCleanName(c));

        // Curated Colossi groups by biome
        private static readonly HashSet<string> MeadowsColossi = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "Monstrum_Bear", "Monstrum_Grizzly", "Monstrum_BlackBear"
        };

        /// <summary>
        /// Each biome has a "colossi" set and most have an "elites" set. In ComputeTier a colossus
        /// starts at the highest base tier for its biome and an elite one step lower, and ascension
        /// raises both. Only the set for the creature's current biome is checked, so a name such as
        /// Monstrum_Bear is tiered by whichever biome it stands in.
        /// </summary>
        private static readonly HashSet<string> BlackForestColossi = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "Troll", "Troll_Log", "Monstrum_Bear", "Monstrum_Grizzly", "Monstrum_BlackBear", "Monstrum_DireWolf"
        };

        private static readonly HashSet<string> BlackForestElites = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "Greydwarf_Shaman", "Greydwarf_Elite", "Ghost", "Skeleton_Poison"
        };

        private static readonly HashSet<string> SwampColossi = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "Abomination"
        };

        private static readonly HashSet<string> SwampElites = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "Draugr_Elite", "Wraith", "BlobElite"
        };

        private static readonly HashSet<string> MountainColossi = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "StoneGolem"
        };

        private static readonly HashSet<string> MountainElites = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "Fenring", "Fenring_Cultist", "Cultist", "Ulv"
        };

        private static readonly HashSet<string> PlainsColossi = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "Lox"
        };

        private static readonly HashSet<string> PlainsElites = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "GoblinBrute", "GoblinShaman", "Fuling_Berserker", "Fuling_Shaman"
        };

        private static readonly HashSet<string> MistlandsColossi = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "SeekerBrute", "SeekerSoldier", "Gjall"
        };

        private static readonly HashSet<string> AshlandsColossi = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "Asksvin", "Morgen", "FallenValkyrie", "BonemawSerpent", "Charred_Warlock"
        };

        /// <summary>
        /// The biome is read at a world position. Tier computation calls this with the creature's
        /// position when the entry is built, so the cached biome is the one the creature stood in
        /// at that moment.
        /// </summary>
        internal static Heightmap.Biome GetBiomeAt(Vector3 pos)
        {
            return Heightmap.FindBiome(pos);
        }

        // Synchronous static cache of biome ascension levels cached from global keys every 4s
        private static readonly int[] s_biomeAscensionCache = new int[1024];
        /// <summary>
        /// Time.time at which the next refresh of s_biomeAscensionCache is due. Zero forces a
        /// refresh on the next call, and InvalidateAllTiers sets it back to zero.
        /// </summary>
        private static float s_nextAscensionCacheRefresh = 0f;

        /// <summary>
        /// Returns how many of the bosses tied to a biome count as defeated, read from a per-biome
        /// array indexed by the biome's integer value.
        /// </summary>
        internal static int GetBiomeAscensionLevel(Heightmap.Biome biome)
        {
            // Without a ZoneSystem there are no global keys, so every biome reports level 0 and
            // the refresh timer is left untouched.
            if (ZoneSystem.instance == null) return 0;
            float now = Time.time;
            // Each biome is recomputed together at most once every 4 seconds, because each
            // computation makes several global-key lookups. A boss kill therefore shows up in
            // tiers after up to 4 seconds, and after the 45-second tier cache expires.
            if (now >= s_nextAscensionCacheRefresh)
            {
                s_nextAscensionCacheRefresh = now + 4f;
                RefreshBiomeAscensionCache();
            }
            int b = (int)biome;
            // Values outside the array's 1024 slots return 0. So do biomes that
            // RefreshBiomeAscensionCache never writes, such as None or combined flag values,
            // because their slots stay zero.
            if (b >= 0 && b < s_biomeAscensionCache.Length) return s_biomeAscensionCache[b];
            return 0;
        }

        /// <summary>
        /// Writes the nine biomes that ComputeBiomeAscensionLevel knows. Any other slot keeps its
        /// initial zero.
        /// </summary>
        private static void RefreshBiomeAscensionCache()
        {
            s_biomeAscensionCache[(int)Heightmap.Biome.Meadows] = ComputeBiomeAscensionLevel(Heightmap.Biome.Meadows);
            s_biomeAscensionCache[(int)Heightmap.Biome.BlackForest] = ComputeBiomeAscensionLevel(Heightmap.Biome.BlackForest);
            s_biomeAscensionCache[(int)Heightmap.Biome.Swamp] = ComputeBiomeAscensionLevel(Heightmap.Biome.Swamp);
            s_biomeAscensionCache[(int)Heightmap.Biome.Mountain] = ComputeBiomeAscensionLevel(Heightmap.Biome.Mountain);
            s_biomeAscensionCache[(int)Heightmap.Biome.Plains] = ComputeBiomeAscensionLevel(Heightmap.Biome.Plains);
            s_biomeAscensionCache[(int)Heightmap.Biome.Mistlands] = ComputeBiomeAscensionLevel(Heightmap.Biome.Mistlands);
            s_biomeAscensionCache[(int)Heightmap.Biome.AshLands] = ComputeBiomeAscensionLevel(Heightmap.Biome.AshLands);
            s_biomeAscensionCache[(int)Heightmap.Biome.DeepNorth] = ComputeBiomeAscensionLevel(Heightmap.Biome.DeepNorth);
            s_biomeAscensionCache[(int)Heightmap.Biome.Ocean] = ComputeBiomeAscensionLevel(Heightmap.Biome.Ocean);
        }

        /// <summary>
        /// Counts how many of up to three bosses are dead for the given biome. Meadows, Black
        /// Forest, Swamp, Mountain, Plains and Ocean can reach 3, while Mistlands, Ash Lands and
        /// Deep North can reach 2. Each check is independent, so for example Eikthyr and the
        /// neck-lord key alone give Meadows level 2.
        /// </summary>
        private static int ComputeBiomeAscensionLevel(Heightmap.Biome biome)
        {
            if (ZoneSystem.instance == null) return 0;

            int level = 0;
            switch (biome)
            {
                case Heightmap.Biome.Meadows:
                    if (IsBossDead("defeated_eikthyr", "Eikthyr")) level++;
                    if (IsBossDead("defeated_asmodeus", "Asmodeus")) level++;
                    if (IsBossDead("defeated_neck_lord", "NeckLord")) level++;
                    break;

                case Heightmap.Biome.BlackForest:
                    if (IsBossDead("defeated_gdking", "TheElder")) level++;
                    if (IsBossDead("defeated_svalt", "Svalt")) level++;
                    if (IsBossDead("defeated_greydwarf_lord", "GreydwarfLord")) level++;
                    break;

                case Heightmap.Biome.Swamp:
                    if (IsBossDead("defeated_bonemass", "Bonemass")) level++;
                    if (IsBossDead("defeated_vrykolathas", "Vrykolathas")) level++;
                    if (IsBossDead("defeated_draugr_lord", "DraugrLord")) level++;
                    break;

                case Heightmap.Biome.Mountain:
                    if (IsBossDead("defeated_dragon", "Moder")) level++;
                    if (IsBossDead("defeated_brutalis", "Brutalis")) level++;
                    if (IsBossDead("defeated_fenring_lord", "FenringLord")) level++;
                    break;

                case Heightmap.Biome.Plains:
                    if (IsBossDead("defeated_goblinking", "Yagluth")) level++;
                    if (IsBossDead("defeated_sythrak", "Sythrak")) level++;
                    if (IsBossDead("defeated_lox_lord", "LoxLord")) level++;
                    break;

                case Heightmap.Biome.Mistlands:
                    if (IsBossDead("defeated_queen", "Queen")) level++;
                    if (IsBossDead("defeated_seeker_lord", "SeekerLord")) level++;
                    break;

                case Heightmap.Biome.AshLands:
                    if (IsBossDead("defeated_fader", "Fader")) level++;
                    // This second Ash Lands check also accepts the separate
                    // "defeated_valkyrie_lord" key, so either key counts for the same single
                    // level.
                    if (IsBossDead("defeated_faller_valkyrie_lord", "ValkyrieLord") || ZoneSystem.instance.GetGlobalKey("defeated_valkyrie_lord")) level++;
                    break;

                case Heightmap.Biome.DeepNorth:
                    if (IsBossDead("defeated_frozenking_p3", "FrozenKing")) level++;
                    if (IsBossDead("defeated_gammeltroll_lord", "DeepNorth")) level++;
                    break;

                case Heightmap.Biome.Ocean:
                    if (IsBossDead("defeated_oceanboss", "Ocean")) level++;
                    // The Ocean level reuses the Bonemass and Moder checks that also count for
                    // Swamp and Mountain, so one kill can raise several biomes at once.
                    if (IsBossDead("defeated_bonemass", "Bonemass")) level++;
                    if (IsBossDead("defeated_dragon", "Moder")) level++;
                    break;
            }

            return level;
        }

        /// <summary>
        /// A boss counts as dead when its global key is set, when the same key with every
        /// underscore removed is set (so both spellings are accepted), or when BossPassiveEngine
        /// reports the boss key as defeated in the world.
        /// </summary>
        private static bool IsBossDead(string globalKey, string bossKey)
        {
            if (ZoneSystem.instance != null)
            {
                if (ZoneSystem.instance.GetGlobalKey(globalKey)) return true;
                string noUnderscore = globalKey.Replace("_", "");
                if (ZoneSystem.instance.GetGlobalKey(noUnderscore)) return true;
            }
            // The world check runs even without a ZoneSystem, so it can still report a kill when
            // no global keys are readable.
            if (!string.IsNullOrEmpty(bossKey) && BossPassiveEngine.IsBossDefeatedInWorld(bossKey)) return true;
            return false;
        }

        /// <summary>
        /// Any single defeated boss for the biome makes it ascended.
        /// </summary>
        internal static bool IsBiomeAscended(Heightmap.Biome biome) => GetBiomeAscensionLevel(biome) > 0;

        /// <summary>
        /// Players get their live position's biome. Other creatures get the biome stored in their
        /// tier entry, which can lag their real position by up to 45 seconds.
        /// </summary>
        internal static Heightmap.Biome GetCharacterBiome(Character c)
        {
            if (c == null) return Heightmap.Biome.None;
            if (c.IsPlayer()) return GetBiomeAt(c.transform.position);
            return GetOrComputeTierEntry(c).Biome;
        }

        /// <summary>
        /// Everything derived for one creature in a single pass, so combat and speed queries reuse
        /// the values instead of reclassifying the creature on every hit.
        /// </summary>
        private struct TierCacheEntry
        {
            public CreatureTier Tier;
            public Heightmap.Biome Biome;
            /// <summary>
            /// Already passed through SpecialTiers.Speed and the undead and pack adjustments.
            /// </summary>
            public float SpeedMultiplier;
            public float DamageMultiplier;
            public float DamageReduction;
            /// <summary>
            /// A multiplier from DifficultyManager that is applied to hits. It is 1 for tamed
            /// creatures, bosses and unascended biomes.
            /// </summary>
            public float AscensionMultiplier;
            /// <summary>
            /// Time.time after which the entry is recomputed, 45 seconds after it was built.
            /// </summary>
            public float Expiry;
        }

        /// <summary>
        /// Per-instance tier entries keyed by GetInstanceID.
        /// </summary>
        private static readonly Dictionary<int, SupremeTierEngine.TierCacheEntry> s_tierCache = new System.Collections.Generic.Dictionary<int, SupremeTierEngine.TierCacheEntry>(256);
        /// <summary>
        /// Mirrors each entry's SpeedMultiplier. GetTierSpeedMultiplier reads it without checking
        /// expiry, so a speed value stays in use until the entry is invalidated or cleaned out,
        /// even past 45 seconds.
        /// </summary>
        private static readonly Dictionary<int, float> s_fastSpeedCache = new System.Collections.Generic.Dictionary<int, float>(256);

        /// <summary>
        /// Drops one creature's entry and cached speed, so its next query reclassifies it. Both
        /// dictionaries are cleared together to keep them in step.
        /// </summary>
        internal static void InvalidateTier(Character c)
        {
            if (c != null)
            {
                int id = c.GetInstanceID();
                s_tierCache.Remove(id);
                s_fastSpeedCache.Remove(id);
            }
        }

        /// <summary>
        /// Forces a fresh ascension read and reclassification of every creature on the next query.
        /// </summary>
        internal static void InvalidateAllTiers()
        {
            s_nextAscensionCacheRefresh = 0f;
            s_tierCache.Clear();
            s_fastSpeedCache.Clear();
        }

        /// <summary>
        /// Returns a cached entry while it is unexpired; otherwise it reclassifies the creature and
        /// rebuilds every multiplier. Callers must exclude null characters, because the instance ID
        /// is read without a check.
        /// </summary>
        private static TierCacheEntry GetOrComputeTierEntry(Character c)
        {
            int id = c.GetInstanceID();
            float now = UnityEngine.Time.time;
            if (s_tierCache.TryGetValue(id, out TierCacheEntry entry) && now < entry.Expiry)
            {
                return entry;
            }

            // Cleanup is attempted only when more than 1024 entries exist, so small caches never
            // pay for a full scan.
            if (s_tierCache.Count > 1024) CleanExpiredTierCache(now);

            CreatureTier tier = ComputeTier(c, out Heightmap.Biome biome);
            float rawSpeed = GetTierSpeedMultiplier(tier);
            float speedMult = TameMate.SoldaVia.SpecialTiers.Speed(rawSpeed, (int)tier, c);
            // Undead-tier creatures get an extra 10% on top of their tier speed. For example, a
            // speed of 1.25 coming back from SpecialTiers.Speed becomes 1.375.
            if (tier == CreatureTier.Undead) speedMult *= 1.1f;

            // Tamed creatures scale with the local player's pack-speed skill, whoever tamed them.
            if (c.IsTamed() && Player.m_localPlayer != null)
            {
                speedMult *= SkillsEngine.GetPackSpeedMultiplier(Player.m_localPlayer);
            }

            // A difficulty factor for wild creatures; tamed ones are never scaled.
            float wildScale = c.IsTamed() ? 1.0f : DifficultyManager.WildTierStatScale;

            float dmgMult = GetTierDamageMultiplier(tier);
            // Undead creatures get 25% more damage multiplier, whatever their tier.
            if (UndeadSystem.IsUndead(c)) dmgMult *= 1.25f;
            // For wild creatures only the bonus above 1 is scaled, and only when the factor
            // differs from 1 by more than 0.01. For example, 1.5 with a factor of 0.5 becomes 1 +
            // 0.5 × 0.5 = 1.25, so the multiplier never drops below 1.
            if (!c.IsTamed() && System.Math.Abs(wildScale - 1.0f) > 0.01f && dmgMult > 1.0f)
                dmgMult = 1.0f + (dmgMult - 1.0f) * wildScale;
            
            float dmgReduct = GetTierDamageReduction(tier);
            // Undead creatures gain 10 points of reduction, clamped into 0..1. For example,
            // Primal's 0.32 becomes 0.42.
            if (UndeadSystem.IsUndead(c)) dmgReduct = Mathf.Clamp01(dmgReduct + 0.1f);
            // Wild reduction is scaled directly and capped at 0.7. For example, 0.50 × 1.5 gives
            // 0.75, which is clamped to 0.7.
            if (!c.IsTamed() && System.Math.Abs(wildScale - 1.0f) > 0.01f)
                dmgReduct = Mathf.Clamp(dmgReduct * wildScale, 0f, 0.7f);

            float ascensionMult = 1.0f;
            // Bosses and tamed creatures are exempt from the ascended-biome damage bonus.
            if (!c.IsTamed() && !c.IsBoss())
            {
                int ascLevel = GetBiomeAscensionLevel(biome);
                if (ascLevel > 0)
                    ascensionMult = DifficultyManager.GetAscendedBiomeDamageMultiplier(ascLevel);
            }

            // The damage and reduction values are passed through SpecialTiers before they are
            // stored, so cached values already include those adjustments. Speed was adjusted
            // earlier.
            entry = new SupremeTierEngine.TierCacheEntry
            {
                Tier = tier,
                Biome = biome,
                SpeedMultiplier = speedMult,
                DamageMultiplier = TameMate.SoldaVia.SpecialTiers.Damage(dmgMult, (int)tier, c),
                DamageReduction = TameMate.SoldaVia.SpecialTiers.Reduction(dmgReduct, (int)tier, c),
                AscensionMultiplier = ascensionMult,
                Expiry = now + 45f
            };
            // Both caches are written together, which keeps the fast speed lookup consistent with
            // the entry.
            s_tierCache[id] = entry;
            s_fastSpeedCache[id] = speedMult;
            return entry;
        }

        /// <summary>
        /// Removes the expired entries from both caches. If none are expired, both caches are
        /// cleared entirely, so a cache full of live entries cannot keep growing and every creature
        /// is recomputed instead.
        /// </summary>
        private static void CleanExpiredTierCache(float now)
        {
            List<int> toRemove = null;
            foreach (var kv in s_tierCache)
            {
                if (now >= kv.Value.Expiry)
                {
                    if (toRemove == null) toRemove = new System.Collections.Generic.List<int>();
                    toRemove.Add(kv.Key);
                }
            }
            if (toRemove != null)
            {
                for (int i = 0; i < toRemove.Count; i++)
                {
                    int key = toRemove[i];
                    s_tierCache.Remove(key);
                    s_fastSpeedCache.Remove(key);
                }
            }
            else
            {
                s_tierCache.Clear();
                s_fastSpeedCache.Clear();
            }
        }

        /// <summary>
        /// Players always read as Feral and bosses always as Supreme, without touching the cache.
        /// Every other creature gets its cached or freshly computed tier.
        /// </summary>
        internal static CreatureTier GetTier(Character c)
        {
            if (!c || c.IsPlayer()) return CreatureTier.Feral;
            if (c.IsBoss()) return CreatureTier.Supreme;
            return GetOrComputeTierEntry(c).Tier;
        }

        /// <summary>
        /// Decides the tier in a fixed order of precedence: the SpecialTiers undead gate, a stored
        /// companion override, an active cataclysm for wild outdoor creatures, ocean creatures,
        /// peaceful fauna, and then the biome tables. The biome is assigned first because the out
        /// value has to be set on every return path.
        /// </summary>
        private static CreatureTier ComputeTier(Character c, out Heightmap.Biome biome)
        {
            biome = GetBiomeAt(c.transform.position);
            if (TameMate.SoldaVia.SpecialTiers.RemovedUndeadGate(c)) return CreatureTier.Undead;
            int forced = TameMate.SoldaVia.SpecialTiers.NormalizeOverride(CompanionState.TierOverride(c), c);
            // A positive override, after SpecialTiers normalizes it, is clamped into 1..11 and
            // cast straight to the enum. Zero or a negative value means no override.
            if (forced > 0) return (CreatureTier)Mathf.Clamp(forced, 1, 11);
            // While any cataclysm event name is active, every wild creature outside an interior
            // becomes Cataclysmic, whatever its biome.
            if (!c.IsTamed() && !string.IsNullOrEmpty(CataclysmIntegration.ActiveEvent) && !Character.InInterior(c.transform.position)) return CreatureTier.Cataclysmic;
            if (OceanBiomeEngine.IsOceanCreature(c))
            {
                return OceanBiomeEngine.GetOceanCreatureTier(c);
            }

            string cleanName = GetCleanName(c);
            if (PeacefulFauna.Contains(cleanName))
            {
                // Star level is the game level minus one, floored at 0. A level-3 deer has star
                // level 2 and becomes Alpha; levels 1 and 2 stay Feral.
                if (Mathf.Max(0, c.GetLevel() - 1) < 2) return CreatureTier.Feral;
                return CreatureTier.Alpha;
            }

            int ascLevel = GetBiomeAscensionLevel(biome);
            bool isAscended = ascLevel > 0;
            int starLevel = Mathf.Max(0, c.GetLevel() - 1);

            switch (biome)
            {
                case Heightmap.Biome.Meadows:
                    if (MeadowsColossi.Contains(cleanName))
                    {
                        if (ascLevel >= 2) return CreatureTier.Frostborn;
                        if (ascLevel >= 1) return CreatureTier.Apex;
                        return CreatureTier.Alpha;
                    }
                    // Generic Meadows creatures climb with both ascension and stars. For example,
                    // at ascension 2 a two-star creature is Apex, and at ascension 3 it is Primal.
                    if (ascLevel >= 3) return starLevel >= 2 ? CreatureTier.Primal : (starLevel >= 1 ? CreatureTier.Frostborn : CreatureTier.Apex);
                    if (ascLevel == 2) return starLevel >= 3 ? CreatureTier.Frostborn : (starLevel >= 2 ? CreatureTier.Apex : (starLevel >= 1 ? CreatureTier.Alpha : CreatureTier.Feral));
                    if (ascLevel == 1) return starLevel >= 3 ? CreatureTier.Apex : (starLevel >= 2 ? CreatureTier.Alpha : CreatureTier.Feral);
                    return starLevel >= 2 ? CreatureTier.Alpha : CreatureTier.Feral;

                case Heightmap.Biome.BlackForest:
                    // From here each biome follows the same pattern: colossi get the top tier,
                    // elites one less, and other creatures start lowest and need two or more stars
                    // to climb. For colossi a star and any ascension are both required for the
                    // middle step; for elites either one is enough.
                    if (BlackForestColossi.Contains(cleanName))
                    {
                        if (ascLevel >= 3) return CreatureTier.Astral;
                        if (ascLevel >= 2) return CreatureTier.Primal;
                        return (starLevel >= 2 && isAscended) ? CreatureTier.Frostborn : CreatureTier.Apex;
                    }
                    // Greylings stay Feral until they reach two stars or the Black Forest reaches
                    // ascension 2. Other Black Forest creatures start at Alpha.
                    if (cleanName.Equals("Greyling", System.StringComparison.OrdinalIgnoreCase))
                    {
                        if (starLevel < 2 && ascLevel < 2) return CreatureTier.Feral;
                        return CreatureTier.Alpha;
                    }
                    if (BlackForestElites.Contains(cleanName))
                    {
                        if (ascLevel >= 3) return CreatureTier.Primal;
                        if (ascLevel >= 2) return CreatureTier.Frostborn;
                        return (starLevel >= 1 || isAscended) ? CreatureTier.Apex : CreatureTier.Alpha;
                    }
                    if (ascLevel >= 3 && starLevel >= 2) return CreatureTier.Primal;
                    if (ascLevel >= 2 && starLevel >= 2) return CreatureTier.Frostborn;
                    return (starLevel >= 2 && isAscended) ? CreatureTier.Apex : CreatureTier.Alpha;

                case Heightmap.Biome.Swamp:
                    if (SwampColossi.Contains(cleanName))
                    {
                        if (ascLevel >= 3) return CreatureTier.Infernal;
                        if (ascLevel >= 2) return CreatureTier.Astral;
                        return (starLevel >= 1 && isAscended) ? CreatureTier.Frostborn : CreatureTier.Apex;
                    }
                    if (SwampElites.Contains(cleanName))
                    {
                        if (ascLevel >= 3) return CreatureTier.Astral;
                        if (ascLevel >= 2) return CreatureTier.Primal;
                        return (starLevel >= 1 || isAscended) ? CreatureTier.Frostborn : CreatureTier.Apex;
                    }
                    if (ascLevel >= 3 && starLevel >= 2) return CreatureTier.Astral;
                    if (ascLevel >= 2 && starLevel >= 2) return CreatureTier.Primal;
                    return (starLevel >= 2 && isAscended) ? CreatureTier.Frostborn : CreatureTier.Apex;

                case Heightmap.Biome.Mountain:
                    if (MountainColossi.Contains(cleanName))
                    {
                        if (ascLevel >= 3) return CreatureTier.Ancestral;
                        if (ascLevel >= 2) return CreatureTier.Infernal;
                        return (starLevel >= 1 && isAscended) ? CreatureTier.Primal : CreatureTier.Frostborn;
                    }
                    if (MountainElites.Contains(cleanName))
                    {
                        if (ascLevel >= 3) return CreatureTier.Infernal;
                        if (ascLevel >= 2) return CreatureTier.Astral;
                        return (starLevel >= 1 || isAscended) ? CreatureTier.Primal : CreatureTier.Frostborn;
                    }
                    if (ascLevel >= 3 && starLevel >= 2) return CreatureTier.Infernal;
                    if (ascLevel >= 2 && starLevel >= 2) return CreatureTier.Astral;
                    return (starLevel >= 2 && isAscended) ? CreatureTier.Primal : CreatureTier.Frostborn;

                case Heightmap.Biome.Plains:
                    if (PlainsColossi.Contains(cleanName))
                    {
                        if (ascLevel >= 3) return CreatureTier.Supreme;
                        if (ascLevel >= 2) return CreatureTier.Ancestral;
                        return (starLevel >= 1 && isAscended) ? CreatureTier.Astral : CreatureTier.Primal;
                    }
                    if (PlainsElites.Contains(cleanName))
                    {
                        if (ascLevel >= 3) return CreatureTier.Ancestral;
                        if (ascLevel >= 2) return CreatureTier.Infernal;
                        return (starLevel >= 1 || isAscended) ? CreatureTier.Astral : CreatureTier.Primal;
                    }
                    if (ascLevel >= 3 && starLevel >= 2) return CreatureTier.Ancestral;
                    if (ascLevel >= 2 && starLevel >= 2) return CreatureTier.Infernal;
                    return (starLevel >= 2 && isAscended) ? CreatureTier.Astral : CreatureTier.Primal;

                case Heightmap.Biome.Mistlands:
                    // Mistlands and the Ash Lands can reach at most ascension level 2, so their
                    // checks stop at 2.
                    if (MistlandsColossi.Contains(cleanName))
                    {
                        if (ascLevel >= 2) return CreatureTier.Supreme;
                        return (starLevel >= 1 && isAscended) ? CreatureTier.Infernal : CreatureTier.Astral;
                    }
                    if (ascLevel >= 2 && starLevel >= 2) return CreatureTier.Ancestral;
                    return (starLevel >= 2 && isAscended) ? CreatureTier.Infernal : CreatureTier.Astral;

                case Heightmap.Biome.AshLands:
                    if (AshlandsColossi.Contains(cleanName))
                    {
                        if (ascLevel >= 2) return CreatureTier.Supreme;
                        return (starLevel >= 1 && isAscended) ? CreatureTier.Ancestral : CreatureTier.Infernal;
                    }
                    if (ascLevel >= 2 && starLevel >= 2) return CreatureTier.Supreme;
                    return (starLevel >= 2 && isAscended) ? CreatureTier.Ancestral : CreatureTier.Infernal;

                case Heightmap.Biome.DeepNorth:
                    // Deep North creatures are Ancestral at levels 0 and 1 and Supreme at level 2,
                    // whatever their name or stars.
                    if (ascLevel >= 2) return CreatureTier.Supreme;
                    if (ascLevel >= 1) return CreatureTier.Ancestral;
                    return CreatureTier.Ancestral;

                case Heightmap.Biome.Ocean:
                    if (ascLevel >= 2) return CreatureTier.Supreme;
                    if (ascLevel >= 1) return CreatureTier.Ancestral;
                    // This branch is reached only by creatures that OceanBiomeEngine did not
                    // already treat as ocean creatures. Below level 1 they still get its tier.
                    return OceanBiomeEngine.GetOceanCreatureTier(c);

                default:
                    return CreatureTier.Feral;
            }
        }

        /// <summary>
        /// Builds the colored rich-text tier label that is shown for a creature. Players and
        /// missing characters get an empty string.
        /// </summary>
        internal static string GetTierBadge(Character c)
        {
            if (!c || c.IsPlayer()) return "";
            var tier = GetTier(c);

            // Undead status takes precedence over the tier-specific labels and shows the actual
            // tier name inside the undead label.
            if (UndeadSystem.IsUndead(c)) return $"<color=#44FF77>[Undead · {tier}]</color>";

            switch (tier)
            {
                case CreatureTier.Cataclysmic:
                    string ev = TameMate.SoldaVia.SpecialTiers.EventFor(c);
                    // Cataclysmic creatures are labelled by the event SpecialTiers reports for
                    // them. Unrecognized events fall back to a generic label.
                    string label = ev == "MeteorShower" ? ModLanguage.Text("Ígneo") : ev == "Blizzard" ? ModLanguage.Text("Gélido") : ev == "Thunderstorm" ? "Tormenta" : ev == "ToxicFog" ? ModLanguage.Text("Tóxico") : ev == "MagicalAurora" ? ModLanguage.Text("Místico") : "Elemental";
                    return ModLanguage.Text("<color=#FF3300>[Tier Cataclísmico · ") + label + "]</color>";
                case CreatureTier.Undead: return ModLanguage.Text("<color=#44FF77>[Tier Undead · Reanimado]</color>");
                case CreatureTier.Supreme: return ModLanguage.Text("<color=#FF0055>[Tier Supreme · Señor del Mundo]</color>");
                case CreatureTier.Ancestral: return ModLanguage.Text("<color=#E0FFFF>[Tier 8 · Ancestral]</color>");
                case CreatureTier.Infernal: return "<color=#FF2200>[Tier 7 · Infernal]</color>";
                case CreatureTier.Astral: return "<color=#C880FF>[Tier 6 · Astral / Eitr]</color>";
                case CreatureTier.Primal: return "<color=#FF9900>[Tier 5 · Primal]</color>";
                case CreatureTier.Frostborn: return "<color=#70E0FF>[Tier 4 · Frostborn]</color>";
                case CreatureTier.Apex: return "<color=#FF8800>[Tier 3 · Apex]</color>";
                case CreatureTier.Alpha: return "<color=#FFD700>[Tier 2 · Alpha]</color>";
                default: return "<color=#A0FFA0>[Tier 1 · Feral]</color>";
            }
        }

        /// <summary>
        /// Base health factor per tier; Feral and unknown values give 1.
        /// </summary>
        internal static float GetTierHealthMultiplier(CreatureTier tier)
        {
            switch (tier)
            {
                case CreatureTier.Alpha: return 1.35f;
                case CreatureTier.Apex: return 1.70f;
                case CreatureTier.Frostborn: return 2.10f;
                case CreatureTier.Primal: return 2.60f;
                case CreatureTier.Astral: return 3.20f;
                case CreatureTier.Infernal: return 3.90f;
                case CreatureTier.Ancestral: return 4.80f;
                case CreatureTier.Cataclysmic: return 2.0f;
                case CreatureTier.Supreme: return 5.50f;
                case CreatureTier.Undead: return 1.45f;
                default: return 1.0f;
            }
        }

        /// <summary>
        /// Per-creature health factor. Every return path goes through SpecialTiers.Health and then
        /// CombatBudgetRuntime0738.Health, so those two always have the last word.
        /// </summary>
        internal static float GetTierHealthMultiplier(Character c)
        {
            if (!c || c.IsPlayer()) return TameMate.SoldaVia.CombatBudgetRuntime0738.Health(TameMate.SoldaVia.SpecialTiers.Health(1f, c), c);
            float wildScale = c.IsTamed() ? 1.0f : DifficultyManager.WildTierStatScale;
            // Bosses get a flat 30% bonus scaled by the wild factor; at a factor of 1 this is
            // 1.30.
            if (c.IsBoss()) return TameMate.SoldaVia.CombatBudgetRuntime0738.Health(TameMate.SoldaVia.SpecialTiers.Health(1.0f + 0.30f * wildScale, c), c);
            float m = GetTierHealthMultiplier(GetTier(c));
            // Undead multiply the tier value by 1.25, and the wild factor then scales only the
            // part above 1. For example, Frostborn's 2.10 becomes 2.625, and with a factor of 0.8
            // becomes 1 + 1.625 × 0.8 = 2.3.
            if (UndeadSystem.IsUndead(c)) m *= 1.25f;
            if (!c.IsTamed() && System.Math.Abs(wildScale - 1.0f) > 0.01f && m > 1.0f)
                m = 1.0f + (m - 1.0f) * wildScale;
            return TameMate.SoldaVia.CombatBudgetRuntime0738.Health(TameMate.SoldaVia.SpecialTiers.Health(m, c), c);
        }

        /// <summary>
        /// Base outgoing damage factor per tier; Feral and unknown values give 1.
        /// </summary>
        internal static float GetTierDamageMultiplier(CreatureTier tier)
        {
            switch (tier)
            {
                case CreatureTier.Alpha: return 1.25f;
                case CreatureTier.Apex: return 1.50f;
                case CreatureTier.Frostborn: return 1.75f;
                case CreatureTier.Primal: return 2.10f;
                case CreatureTier.Astral: return 2.50f;
                case CreatureTier.Infernal: return 3.00f;
                case CreatureTier.Ancestral: return 3.60f;
                case CreatureTier.Cataclysmic: return 1.85f;
                case CreatureTier.Supreme: return 4.50f;
                case CreatureTier.Undead: return 2.6f;
                default: return 1.0f;
            }
        }

        /// <summary>
        /// Bosses get 25% more damage, scaled by the wild factor unless tamed. Other creatures read
        /// the cached entry, which already includes the undead, wild and SpecialTiers adjustments.
        /// </summary>
        internal static float GetTierDamageMultiplier(Character c)
        {
            if (!c || c.IsPlayer()) return 1.0f;
            if (c.IsBoss()) return 1.0f + 0.25f * (c.IsTamed() ? 1.0f : DifficultyManager.WildTierStatScale);
            return GetOrComputeTierEntry(c).DamageMultiplier;
        }

        /// <summary>
        /// Base fraction of incoming damage removed per tier, from 0 for Feral up to 0.60 for
        /// Supreme.
        /// </summary>
        internal static float GetTierDamageReduction(CreatureTier tier)
        {
            switch (tier)
            {
                case CreatureTier.Alpha: return 0.10f;
                case CreatureTier.Apex: return 0.18f;
                case CreatureTier.Frostborn: return 0.25f;
                case CreatureTier.Primal: return 0.32f;
                case CreatureTier.Astral: return 0.38f;
                case CreatureTier.Infernal: return 0.44f;
                case CreatureTier.Ancestral: return 0.50f;
                case CreatureTier.Cataclysmic: return 0.25f;
                case CreatureTier.Supreme: return 0.60f;
                case CreatureTier.Undead: return 0.4f;
                default: return 0.0f;
            }
        }

        /// <summary>
        /// Every result passes through CombatBudgetRuntime0738.Reduction. Bosses get 0.10 times the
        /// wild factor, kept within 0..0.25.
        /// </summary>
        internal static float GetTierDamageReduction(Character c)
        {
            if (!c || c.IsPlayer()) return TameMate.SoldaVia.CombatBudgetRuntime0738.Reduction(0f, c);
            if (c.IsBoss()) return TameMate.SoldaVia.CombatBudgetRuntime0738.Reduction(Mathf.Clamp(0.10f * (c.IsTamed() ? 1.0f : DifficultyManager.WildTierStatScale), 0f, 0.25f), c);
            return TameMate.SoldaVia.CombatBudgetRuntime0738.Reduction(GetOrComputeTierEntry(c).DamageReduction, c);
        }

        /// <summary>
        /// Base movement speed factor per tier; Feral and unknown values give 1.
        /// </summary>
        internal static float GetTierSpeedMultiplier(CreatureTier tier)
        {
            switch (tier)
            {
                case CreatureTier.Alpha: return 1.10f;
                case CreatureTier.Apex: return 1.18f;
                case CreatureTier.Frostborn: return 1.25f;
                case CreatureTier.Primal: return 1.32f;
                case CreatureTier.Astral: return 1.38f;
                case CreatureTier.Infernal: return 1.45f;
                case CreatureTier.Ancestral: return 1.50f;
                case CreatureTier.Cataclysmic: return 1.20f;
                case CreatureTier.Supreme: return 1.40f;
                case CreatureTier.Undead: return 1.25f;
                default: return 1.0f;
            }
        }

        /// <summary>
        /// Bosses get a fixed 1.1 and players 1. Other creatures read the fast speed cache first
        /// and fall back to building the full entry.
        /// </summary>
        internal static float GetTierSpeedMultiplier(Character c)
        {
            if (!c || c.IsPlayer()) return 1.0f;
            if (c.IsBoss()) return 1.1f;
            int id = c.GetInstanceID();
            if (s_fastSpeedCache.TryGetValue(id, out float cachedSpd)) return cachedSpd;
            return GetOrComputeTierEntry(c).SpeedMultiplier;
        }

        /// <summary>
        /// Visual size factor per tier, used by EnsureTierHealthAndScale to enlarge the model.
        /// </summary>
        internal static float GetTierScaleMultiplier(CreatureTier tier)
        {
            switch (tier)
            {
                case CreatureTier.Alpha: return 1.22f;
                case CreatureTier.Apex: return 1.45f;
                case CreatureTier.Frostborn: return 1.65f;
                case CreatureTier.Primal: return 1.85f;
                case CreatureTier.Astral: return 2.05f;
                case CreatureTier.Infernal: return 2.25f;
                case CreatureTier.Ancestral: return 2.50f;
                case CreatureTier.Cataclysmic: return 1.70f;
                case CreatureTier.Supreme: return 2.85f;
                case CreatureTier.Undead: return 1.15f;
                default: return 1.0f;
            }
        }

        /// <summary>
        /// Bosses and players keep their size; other creatures use the table value for their
        /// current tier.
        /// </summary>
        internal static float GetTierScaleMultiplier(Character c)
        {
            if (!c || c.IsPlayer()) return 1.0f;
            if (c.IsBoss()) return 1.0f;
            return GetTierScaleMultiplier(GetTier(c));
        }

        /// <summary>
        /// Compact colored tag for a tier. Values outside the named cases fall back to the Feral
        /// tag.
        /// </summary>
        internal static string GetTierShortTag(CreatureTier tier)
        {
            switch (tier)
            {
                case CreatureTier.Cataclysmic: return ModLanguage.Text("<color=#FF3300>[Cataclísmico]</color>");
                case CreatureTier.Supreme: return "<color=#FF0055>[Supreme]</color>";
                case CreatureTier.Undead: return "<color=#44FF77>[Undead]</color>";
                case CreatureTier.Ancestral: return "<color=#E0FFFF>[Ancestral]</color>";
                case CreatureTier.Infernal: return "<color=#FF2200>[Infernal]</color>";
                case CreatureTier.Astral: return "<color=#C880FF>[Astral]</color>";
                case CreatureTier.Primal: return "<color=#FF9900>[Primal]</color>";
                case CreatureTier.Frostborn: return "<color=#70E0FF>[Frostborn]</color>";
                case CreatureTier.Apex: return "<color=#FF8800>[Apex]</color>";
                case CreatureTier.Alpha: return "<color=#FFD700>[Alpha]</color>";
                case CreatureTier.Feral: return "<color=#A0FFA0>[Feral]</color>";
                default: return "<color=#A0FFA0>[Feral]</color>";
            }
        }

        /// <summary>
        /// Builds the descriptive summary for a creature. Bosses and Feral creatures get fixed
        /// text; other tiers get percentages computed from the base tables only, so the undead,
        /// wild-scale and SpecialTiers adjustments are not reflected in the numbers. For example,
        /// Apex shows health +70%, damage +50%, reduction 18% and speed +18%. A null character
        /// reaches GetTier, which returns Feral.
        /// </summary>
        internal static string GetTierAttributesSummary(Character c)
        {
            if (c && c.IsBoss()) return SpecialTiers.SummaryWithOriginal(ModLanguage.Text("<color=#FF0055>Jefe Supremo de Mundo:</color> Vitalidad +15% · Daño +15% · Resistencia +5% · Calibrado para combate épico justo"), c);
            var tier = GetTier(c);
            if (tier == CreatureTier.Feral) return SpecialTiers.SummaryWithOriginal(ModLanguage.Text("<color=#A0FFA0>Fauna Silvestre (Feral):</color> Estadísticas naturales del bioma"), c);
            int hp = Mathf.RoundToInt((GetTierHealthMultiplier(tier) - 1f) * 100f);
            int dmg = Mathf.RoundToInt((GetTierDamageMultiplier(tier) - 1f) * 100f);
            int relief = Mathf.RoundToInt(GetTierDamageReduction(tier) * 100f);
            int spd = Mathf.RoundToInt((GetTierSpeedMultiplier(tier) - 1f) * 100f);
            return SpecialTiers.SummaryWithOriginal(string.Format(ModLanguage.Text("<color=#FFD700>Peligro {0}:</color> Salud +{1}% · Daño +{2}% · Resistencia +{3}% · Velocidad +{4}%"), tier, hp, dmg, relief, spd), c);
        }

        /// <summary>
        /// Applies a creature's tier to its model and health. The model is enlarged and the arms
        /// stretched, then maximum health is set once per network object (or again when forceUpdate
        /// is true), and SpecialTiers.NormalizeHealth runs last on every path.
        /// </summary>
        internal static void EnsureTierHealthAndScale(Character c, bool forceUpdate = false)
        {
            if (!c || c.IsPlayer()) { TameMate.SoldaVia.SpecialTiers.NormalizeHealth(c); return; }
            var tier = GetTier(c);
            GameObject visual = c.GetVisual();
            // Only tiers above Feral, with a visual, that are not bosses are reshaped. The enum
            // comparison depends on Feral being the lowest value used here.
            if (tier > CreatureTier.Feral && visual != null && !c.IsBoss())
            {
                float scale = GetTierScaleMultiplier(c);
                if (scale > 1.001f)
                {
                    // Scaling happens only while the x scale lies within 0.25 of 1 and does not
                    // already match the tier scale.
                    bool isDefault = Mathf.Abs(visual.transform.localScale.x - 1.0f) < 0.25f && Mathf.Abs(visual.transform.localScale.x - scale) > 0.01f;
                    // All three axes are multiplied. Afterwards the x scale is either outside the
                    // 0.25 window or equal to the target scale, so repeated calls do not compound.
                    // For example, Apex turns 1.0 into 1.45, and the next call sees 0.45 away from
                    // 1 and skips.
                    if (isDefault) visual.transform.localScale *= scale;
                }

                // Arm bones are looked up under several naming schemes. The arms are stretched
                // only when both a left and a right match are found.
                Transform lArm = Utils.FindChild(visual.transform, "Arm_L") ?? Utils.FindChild(visual.transform, "LeftArm") ?? Utils.FindChild(visual.transform, "Arm1.l") ?? Utils.FindChild(visual.transform, "Hand_L");
                Transform rArm = Utils.FindChild(visual.transform, "Arm_R") ?? Utils.FindChild(visual.transform, "RightArm") ?? Utils.FindChild(visual.transform, "Arm1.r") ?? Utils.FindChild(visual.transform, "Hand_R");
                if (lArm != null && rArm != null)
                {
                    // Arm length grows by 4% per enum step, capped at 35%. An enum value of 5
                    // gives 1.20, and any value of 9 or more gives 1.35. Setting the local scale
                    // directly makes this idempotent.
                    float lmul = 1.0f + Mathf.Min(0.35f, (int)tier * 0.04f);
                    lArm.localScale = new Vector3(1f, lmul, 1f);
                    rArm.localScale = new Vector3(1f, lmul, 1f);
                }
            }

            var zn = c.GetComponent<ZNetView>();
            // Only the owner of the network object writes health, and the ZDO flag
            // "tm_tier_hp_init" limits this to the first call unless forceUpdate is set. The flag
            // is set before the multiplier is checked, so a creature whose multiplier is 1 is also
            // marked done.
            if (zn && zn.IsValid() && zn.IsOwner() && (zn.GetZDO().GetInt("tm_tier_hp_init", 0) == 0 || forceUpdate))
            {
                zn.GetZDO().Set("tm_tier_hp_init", 1);
                float hpMul = GetTierHealthMultiplier(c);
                if (hpMul > 1.001f)
                {
                    // The target is the base health times the creature's level, times the
                    // multiplier. For example, base 100 at level 3 is 300, and Frostborn's 2.10
                    // gives 630. Current health is refilled only if it was already at least 95% of
                    // 300, here 285.
                    float baseSingleMax = c.GetMaxHealthBase() * c.GetLevel();
                    float targetMax = baseSingleMax * hpMul;
                    float oldCur = c.GetHealth();
                    c.SetMaxHealth(targetMax);
                    // If at or near full health, ensure full health is maintained (the maximum as
                    // read, with what other patches add to it)
                    if (oldCur >= baseSingleMax * 0.95f)
                        c.SetHealth(c.GetMaxHealth());
                }
            }
            TameMate.SoldaVia.SpecialTiers.NormalizeHealth(c);
        }

        /// <summary>
        /// Makes tiered wild creatures more aggressive. Tamed creatures, players and bosses are
        /// left untouched. Ocean tuning runs first for every monster AI, including Feral ones.
        /// </summary>
        internal static void TuneTierCreatureAI(BaseAI baseAI, Character c)
        {
            if (!baseAI || !c || c.IsTamed() || c.IsPlayer() || c.IsBoss()) return;
            if (baseAI is MonsterAI legacyForAI) OceanBiomeEngine.TuneOceanAI(legacyForAI, c);
            var tier = GetTier(c);
            bool bm = BloodMoonManager.IsActive;
            // Feral creatures are changed only during a blood moon; any other tier is always
            // changed.
            if (tier == CreatureTier.Feral && !bm) return;

            baseAI.m_avoidFire = false;
            baseAI.m_afraidOfFire = false;
            // Mathf.Max only ever widens the view and hearing ranges, so prefabs that already see
            // farther keep their value.
            baseAI.m_viewRange = Mathf.Max(baseAI.m_viewRange, bm ? 38f : 28f);
            baseAI.m_hearRange = Mathf.Max(baseAI.m_hearRange, bm ? 26f : 18f);

            if (baseAI is MonsterAI m)
            {
                m.m_fleeIfHurtWhenTargetCantBeReached = false;
                m.m_fleeIfNotAlerted = false;
                m.m_fleeIfLowHealth = 0f;
                m.m_fleeTimeSinceHurt = 0f;
                // The hunt and attack-structure flags are overwritten with the blood moon state,
                // so outside a blood moon they are set to false.
                m.m_enableHuntPlayer = bm;
                m.m_attackPlayerObjects = bm;
                m.m_alertRange = Mathf.Max(m.m_alertRange, bm ? 32f : 18f);
            }
        }

        /// <summary>
        /// Rewrites an outgoing hit from the attacker's tier in a fixed order: tier damage
        /// multiplier, element bonuses and life steal for the tier, the undead bonus, the cataclysm
        /// bonus, the ascension multiplier, then the tier-difference multiplier against a non-boss
        /// creature target. Ocean modifiers follow, and CombatBudgetRuntime0738 rebalances against
        /// the damage captured before any change.
        /// </summary>
        internal static void ApplyTierCombatModifiers(Character attacker, Character target, HitData hit)
        {
            // The baseline is captured before anything is modified, and Rebalance runs on both
            // exit paths so every hit is rebalanced against it.
            float budgetBaseline = TameMate.SoldaVia.CombatBudgetRuntime0738.Capture(hit);
            if (!attacker || hit == null) {
                TameMate.SoldaVia.CombatBudgetRuntime0738.Rebalance(attacker, target, hit, budgetBaseline);
                return;
            }
            // Players and bosses use a default entry, whose AscensionMultiplier of 0 fails the
            // later greater-than-1.001 check, so they never get the ascension bonus.
            var entry = (attacker.IsPlayer() || attacker.IsBoss()) ? default(TierCacheEntry) : GetOrComputeTierEntry(attacker);
            CreatureTier tier = GetTier(attacker);

            float tierDmgMult = GetTierDamageMultiplier(attacker);
            if (tierDmgMult > 1.001f) hit.ApplyModifier(tierDmgMult);

            // Total damage is read after the tier multiplier, so element bonuses scale with the
            // boosted hit. All later bonuses reuse this value instead of re-reading the growing
            // total.
            float dmg = hit.GetTotalDamage();
            if (dmg > 0f)
            {
                // Each elemental tier adds a share of the current total as extra damage of one
                // type. For example, a 100-damage Infernal hit gains 30 fire before
                // SpecialTiers.Element adjusts the fraction. Tiers not listed add nothing.
                switch (tier)
                {
                    case CreatureTier.Frostborn: hit.m_damage.m_frost += dmg * TameMate.SoldaVia.SpecialTiers.Element(0.20f, attacker); break;
                    case CreatureTier.Astral: hit.m_damage.m_spirit += dmg * TameMate.SoldaVia.SpecialTiers.Element(0.25f, attacker); break;
                    case CreatureTier.Infernal: hit.m_damage.m_fire += dmg * TameMate.SoldaVia.SpecialTiers.Element(0.30f, attacker); break;
                    case CreatureTier.Ancestral: hit.m_damage.m_frost += dmg * TameMate.SoldaVia.SpecialTiers.Element(0.35f, attacker); break;
                    case CreatureTier.Undead:
                        hit.m_damage.m_poison += dmg * TameMate.SoldaVia.SpecialTiers.Element(0.25f, attacker);
                        float lifeStealRatio = TameMate.SoldaVia.SpecialTiers.Leech(0.15f, attacker);
                        if (attacker.IsTamed() && Player.m_localPlayer != null)
                        {
                            // For a tamed undead, the leech ratio comes from the local player's
                            // skill, with the default ratio as input, and each hit raises that
                            // player's necrotic skill by 0.5.
                            lifeStealRatio = TameMate.SoldaVia.SpecialTiers.Leech(SkillsEngine.GetLifeLeechRatio(Player.m_localPlayer, TameMate.SoldaVia.SpecialTiers.Leech(0.15f, attacker)), attacker);
                            SkillsEngine.RaiseNecroticLore(Player.m_localPlayer, 0.5f);
                        }
                        // The attacker heals by the hit's damage times the leech ratio. For
                        // example, 100 damage at 0.15 heals 15.
                        attacker.Heal(dmg * lifeStealRatio, true);
                        break;
                    case CreatureTier.Cataclysmic:
                        string ev = TameMate.SoldaVia.SpecialTiers.EventFor(attacker);
                        if (ev == "MeteorShower") hit.m_damage.m_fire += dmg * TameMate.SoldaVia.SpecialTiers.Element(0.30f, attacker);
                        else if (ev == "Blizzard") hit.m_damage.m_frost += dmg * TameMate.SoldaVia.SpecialTiers.Element(0.30f, attacker);
                        else if (ev == "Thunderstorm") hit.m_damage.m_lightning += dmg * TameMate.SoldaVia.SpecialTiers.Element(0.30f, attacker);
                        else if (ev == "ToxicFog") hit.m_damage.m_poison += dmg * TameMate.SoldaVia.SpecialTiers.Element(0.30f, attacker);
                        else if (ev == "MagicalAurora") hit.m_damage.m_spirit += dmg * TameMate.SoldaVia.SpecialTiers.Element(0.25f, attacker);
                        else hit.m_damage.m_lightning += dmg * TameMate.SoldaVia.SpecialTiers.Element(0.25f, attacker);
                        break;
                }
            }

            // Undead creatures whose tier is not Undead get the same poison and life-steal bonus
            // here, so an Undead-tier attacker does not receive it twice.
            if (UndeadSystem.IsUndead(attacker) && tier != CreatureTier.Undead)
            {
                hit.m_damage.m_poison += dmg * TameMate.SoldaVia.SpecialTiers.Element(0.25f, attacker);
                float lR = TameMate.SoldaVia.SpecialTiers.Leech(0.15f, attacker);
                if (attacker.IsTamed() && Player.m_localPlayer != null)
                {
                    lR = TameMate.SoldaVia.SpecialTiers.Leech(SkillsEngine.GetLifeLeechRatio(Player.m_localPlayer, TameMate.SoldaVia.SpecialTiers.Leech(0.15f, attacker)), attacker);
                    SkillsEngine.RaiseNecroticLore(Player.m_localPlayer, 0.5f);
                }
                attacker.Heal(dmg * lR, true);
            }

            // During any cataclysm, wild outdoor attackers add an event-typed share of damage
            // using the Leech-adjusted 0.15 fraction; MagicalAurora uses a fixed 0.10. This stacks
            // with the Cataclysmic tier bonus above.
            if (!attacker.IsTamed() && !string.IsNullOrEmpty(CataclysmIntegration.ActiveEvent) && !Character.InInterior(attacker.transform.position) && dmg > 0f)
            {
                string ev = CataclysmIntegration.ActiveEvent;
                if (ev == "MeteorShower") hit.m_damage.m_fire += dmg * TameMate.SoldaVia.SpecialTiers.Leech(0.15f, attacker);
                else if (ev == "Blizzard") hit.m_damage.m_frost += dmg * TameMate.SoldaVia.SpecialTiers.Leech(0.15f, attacker);
                else if (ev == "Thunderstorm") hit.m_damage.m_lightning += dmg * TameMate.SoldaVia.SpecialTiers.Leech(0.15f, attacker);
                else if (ev == "ToxicFog") hit.m_damage.m_poison += dmg * TameMate.SoldaVia.SpecialTiers.Leech(0.15f, attacker);
                else if (ev == "MagicalAurora") hit.m_damage.m_spirit += dmg * 0.10f;
            }

            // Applied after the elemental additions, so the ascension multiplier also scales them.
            if (entry.AscensionMultiplier > 1.001f) hit.ApplyModifier(entry.AscensionMultiplier);

            // Tier difference applies only between non-boss creature targets, using the same enum
            // values. Each step up adds 10% up to 40%, and each step down removes 8% up to 35%.
            // For example, 3 steps up gives 1.3, and 2 steps down gives 0.84.
            if (target && !target.IsPlayer() && !target.IsBoss())
            {
                CreatureTier a = tier;
                CreatureTier b = GetTier(target);
                int diff = (int)a - (int)b;
                if (diff > 0) hit.ApplyModifier(1f + Mathf.Min(0.4f, diff * 0.1f));
                else if (diff < 0) hit.ApplyModifier(Mathf.Clamp01(1f - Mathf.Min(0.35f, -diff * 0.08f)));
            }
            OceanBiomeEngine.ApplyOceanCombatModifiers(attacker, target, hit);
            TameMate.SoldaVia.CombatBudgetRuntime0738.Rebalance(attacker, target, hit, budgetBaseline);
        }
        /// <summary>
        /// Returns taming details for an untamed creature, revealed in stages by intellect: below 5
        /// only a hint, from 5 the diet, from 12 the progress and hunger state, and from 20 the
        /// estimated meals. Without EpicMMOBridge, intellect counts as 10.
        /// </summary>
        internal static string GetBestiaryTamingInfo(Tameable tame, Character c)
        {
            if (!tame || !c || c.IsTamed()) return "";
            int intellect = EpicMMOBridge.IsInstalled ? EpicMMOBridge.Intellect : 10;

            var ai = c.GetComponent<MonsterAI>() ?? c.GetBaseAI() as MonsterAI;
            var consumeList = ai ? ai.m_consumeItems : null;
            var sb = new System.Text.StringBuilder();

            if (intellect < 5)
            {
                sb.Append(ModLanguage.Text("\n<color=#888888>👁️ Bestiario: [Requiere Inteligencia Nv. 5 para analizar dieta]</color>"));
                return sb.ToString();
            }

            var foodList = new List<string>();
            if (consumeList != null)
            {
                foreach (ItemDrop it in consumeList)
                {
                    if (it && it.m_itemData != null && it.m_itemData.m_shared != null)
                    {
                        string name = Localization.instance != null ? Localization.instance.Localize(it.m_itemData.m_shared.m_name) : it.m_itemData.m_shared.m_name;
                        // Food names are localized when possible and duplicates are dropped, so
                        // items that share a display name appear once.
                        if (!string.IsNullOrEmpty(name) && !foodList.Contains(name)) foodList.Add(name);
                    }
                }
            }

            string eatsStr = foodList.Count > 0 ? string.Join(", ", foodList) : ModLanguage.Text("Desconocida");
            sb.Append(ModLanguage.Text("\n<color=#A0E0FF>📖 Dieta:</color> ") + eatsStr);

            // The remaining taming time comes from the network object. It falls back to the full
            // taming time when the object or its data is missing, which shows 0% progress.
            float timeLeft = tame.GetComponent<ZNetView>()?.GetZDO()?.GetFloat(ZDOVars.s_tameTimeLeft, tame.m_tamingTime) ?? tame.m_tamingTime;
            float maxTime = Mathf.Max(1f, tame.m_tamingTime);

            if (intellect >= 12)
            {
                // Progress is the elapsed share of the taming time. For example, 900 seconds left
                // out of 1800 gives 50% and 15 minutes; the max-time floor of 1 avoids dividing by
                // zero.
                int pct = Mathf.Clamp(Mathf.RoundToInt((1f - (timeLeft / maxTime)) * 100f), 0, 100);
                int mins = Mathf.CeilToInt(timeLeft / 60f);
                string hungerLabel = tame.IsHungry() ? "<color=#FF6666>Hambriento</color>" : "<color=#88FF88>Saciado</color>";
                sb.Append(string.Format(ModLanguage.Text("\n<color=#A0FFA0>⏳ Progreso:</color> {0}% (~{1} min) · Estado: {2}"), pct, mins, hungerLabel));
            }
            if (intellect >= 20)
            {
                float fedDur = Mathf.Max(30f, tame.m_fedDuration);
                // Meals are the remaining time divided by the fed duration, with that duration
                // floored at 30 seconds. For example, 900 seconds left with a 300-second duration
                // needs 3 meals.
                int meals = Mathf.CeilToInt(timeLeft / fedDur);
                sb.Append(string.Format(ModLanguage.Text("\n<color=#FFD700>👑 Análisis Maestro:</color> ~{0} raciones para completar"), meals));
            }

            return sb.ToString();
        }
    }
}

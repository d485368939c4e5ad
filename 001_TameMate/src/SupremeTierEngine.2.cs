/*
 * Assigns wild creatures a strength tier from where they stand, their level and how many bosses
 * the world has recorded as defeated for that biome, then turns the tier into health, damage,
 * damage reduction, speed, body scale, AI tuning, elemental hit bonuses and display text. Boss
 * progress is read from global keys, with BossPassiveEngine as a fallback, and stored per biome in
 * an array that is refreshed at most every four seconds. Per-creature results live in a tier cache
 * keyed by Unity instance ID with a 45-second expiry, plus a speed-only cache for per-frame reads.
 * InvalidateTier and InvalidateAllTiers drop those entries. The stat getters answer players and
 * bosses before they touch the cache.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using TameMate.SoldaVia;

namespace TameMate
{
    internal static class SupremeTierEngine
    {
        /// <summary>
        /// Names, compared case-insensitively after "(Clone)" is stripped, that ComputeTier caps at
        /// Feral or Alpha. It only does so when none of the earlier checks (undead gate, override,
        /// cataclysm, ocean creature) has already returned a tier.
        /// </summary>
        private static readonly HashSet<string> PeacefulFauna = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Deer", "Seagull", "Crow", "Hare", "Boar", "Boar_piggy", "Neck", "Chicken", "Hen"
        };

        /// <summary>
        /// Maps a Unity instance ID to the creature's stripped name. Within this class, entries
        /// leave only through the wholesale clear in GetCleanName once the count passes 500.
        /// </summary>
        private static readonly Dictionary<int, string> s_cleanNameCache = new Dictionary<int, string>(128);

        /// <summary>
        /// Unity's implicit bool makes a destroyed object count as missing here, so it gets an
        /// empty string. The first call per instance removes the "(Clone)" suffix and trims, so
        /// "Troll(Clone)" becomes "Troll". Later calls return the cached string, which means a
        /// rename after the first call is not seen.
        /// </summary>
        internal static string GetCleanName(Character c)
        {
            if (!c) return string.Empty;
            int key = c.GetInstanceID();
            if (s_cleanNameCache.TryGetValue(key, out string val)) return val;

            // Defensive: guard against runaway growth if cache cleanup is missed.
            if (s_cleanNameCache.Count > 500) s_cleanNameCache.Clear();

            string cleaned = c.name.Replace("(Clone)", "").Trim();
            s_cleanNameCache[key] = cleaned;
            return cleaned;
        }

        internal static bool IsPeaceful(Character c)
        {
            // The explicit null check is redundant with GetCleanName's own guard. A destroyed
            // creature yields an empty name, which is not in the set.
            return c != null && PeacefulFauna.Contains(GetCleanName(c));
        }

        internal static Heightmap.Biome GetBiomeAt(Vector3 pos)
        {
            // Samples the biome at a world position. ComputeTier and GetCharacterBiome both go
            // through this wrapper.
            return Heightmap.FindBiome(pos);
        }

        /// <summary>
        /// Names that get the strongest bracket in Meadows tiering. The same bear names also appear
        /// in BlackForestColossi, so which bracket applies depends on the biome under the creature
        /// at compute time.
        /// </summary>
        private static readonly HashSet<string> MeadowsColossi = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Monstrum_Bear", "Monstrum_Grizzly", "Monstrum_BlackBear"
        };

        private static readonly HashSet<string> BlackForestColossi = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Troll", "Troll_Log", "Monstrum_Bear", "Monstrum_Grizzly", "Monstrum_BlackBear", "Monstrum_DireWolf"
        };

        /// <summary>
        /// Black Forest's middle bracket: above ordinary Black Forest creatures, below its colossi.
        /// </summary>
        private static readonly HashSet<string> BlackForestElites = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Greydwarf_Shaman", "Greydwarf_Elite", "Ghost", "Skeleton_Poison"
        };

        private static readonly HashSet<string> SwampColossi = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Abomination"
        };

        private static readonly HashSet<string> SwampElites = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Draugr_Elite", "Wraith", "BlobElite"
        };

        private static readonly HashSet<string> MountainColossi = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "StoneGolem"
        };

        private static readonly HashSet<string> MountainElites = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Fenring", "Fenring_Cultist", "Cultist", "Ulv"
        };

        private static readonly HashSet<string> PlainsColossi = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Lox"
        };

        private static readonly HashSet<string> PlainsElites = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "GoblinBrute", "GoblinShaman", "Fuling_Berserker", "Fuling_Shaman"
        };

        /// <summary>
        /// Mistlands and Ashlands have only a colossus list. Every other creature there falls to
        /// the general rule of the biome.
        /// </summary>
        private static readonly HashSet<string> MistlandsColossi = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SeekerBrute", "SeekerSoldier", "Gjall"
        };

        private static readonly HashSet<string> AshlandsColossi = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Asksvin", "Morgen", "FallenValkyrie", "BonemawSerpent", "Charred_Warlock"
        };

        // Biome ascension cache: refreshed lazily at most every 4 seconds (throttled)
        private static readonly int[] s_biomeAscensionCache = new int[1024];
        /// <summary>
        /// Time.time at which the next refresh is allowed. Starting at 0 makes the first query
        /// refresh, and InvalidateAllTiers resets it to 0 to force an early refresh.
        /// </summary>
        private static float s_nextAscensionCacheRefresh = 0f;

        /// <summary>
        /// The array is indexed directly by the biome enum's integer value, so any value at or
        /// beyond the array length, or a biome that RefreshBiomeAscensionCache never writes, reads
        /// as 0. Without a ZoneSystem the method returns 0 and leaves the cache and the timer
        /// untouched. A boss kill can therefore take up to four seconds to show up here.
        /// </summary>
        internal static int GetBiomeAscensionLevel(Heightmap.Biome biome)
        {
            if (ZoneSystem.instance == null) return 0;

            float now = Time.time;
            if (now >= s_nextAscensionCacheRefresh)
            {
                // The timer moves forward before the refresh runs, so a second call in the same
                // frame reuses the freshly filled array instead of refreshing again.
                s_nextAscensionCacheRefresh = now + 4f; // throttle to 4s per refresh
                RefreshBiomeAscensionCache();
            }

            int bi = (int)biome;
            if (bi >= 0 && bi < s_biomeAscensionCache.Length)
                return s_biomeAscensionCache[bi];
            return 0;
        }

        /// <summary>
        /// Recomputes all nine single biomes on every refresh. Each write costs a few global-key
        /// lookups plus possible BossPassiveEngine calls.
        /// </summary>
        private static void RefreshBiomeAscensionCache()
        {
            // Populate cache for all known biomes (avoids global-key lookups on every frame)
            s_biomeAscensionCache[(int)Heightmap.Biome.Meadows]   = ComputeBiomeAscensionLevel(Heightmap.Biome.Meadows);
            s_biomeAscensionCache[(int)Heightmap.Biome.BlackForest] = ComputeBiomeAscensionLevel(Heightmap.Biome.BlackForest);
            s_biomeAscensionCache[(int)Heightmap.Biome.Swamp]      = ComputeBiomeAscensionLevel(Heightmap.Biome.Swamp);
            s_biomeAscensionCache[(int)Heightmap.Biome.Mountain]   = ComputeBiomeAscensionLevel(Heightmap.Biome.Mountain);
            s_biomeAscensionCache[(int)Heightmap.Biome.Plains]     = ComputeBiomeAscensionLevel(Heightmap.Biome.Plains);
            s_biomeAscensionCache[(int)Heightmap.Biome.Mistlands]  = ComputeBiomeAscensionLevel(Heightmap.Biome.Mistlands);
            s_biomeAscensionCache[(int)Heightmap.Biome.AshLands]   = ComputeBiomeAscensionLevel(Heightmap.Biome.AshLands);
            s_biomeAscensionCache[(int)Heightmap.Biome.DeepNorth]  = ComputeBiomeAscensionLevel(Heightmap.Biome.DeepNorth);
            s_biomeAscensionCache[(int)Heightmap.Biome.Ocean]      = ComputeBiomeAscensionLevel(Heightmap.Biome.Ocean);
        }

        /// <summary>
        /// Adds one per boss in the biome's list that IsBossDead reports as defeated. The result is
        /// at most 3 for Meadows through Plains and for Ocean, and at most 2 for Mistlands,
        /// AshLands and DeepNorth. For example, a world where only the Eikthyr key is set gives
        /// Meadows 1 and every other biome 0. Ocean reuses the Bonemass and Moder checks, so those
        /// kills also raise Ocean.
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
                    // The second AshLands step also counts when a third, separately named global
                    // key is set.
                    if (IsBossDead("defeated_faller_valkyrie_lord", "ValkyrieLord") || ZoneSystem.instance.GetGlobalKey("defeated_valkyrie_lord")) level++;
                    break;
                case Heightmap.Biome.DeepNorth:
                    if (IsBossDead("defeated_frozenking_p3", "FrozenKing")) level++;
                    if (IsBossDead("defeated_gammeltroll_lord", "DeepNorth")) level++;
                    break;
                case Heightmap.Biome.Ocean:
                    if (IsBossDead("defeated_oceanboss", "Ocean")) level++;
                    if (IsBossDead("defeated_bonemass", "Bonemass")) level++;
                    if (IsBossDead("defeated_dragon", "Moder")) level++;
                    break;
            }
            return level;
        }

        /// <summary>
        /// Tries the exact global key first, then the same key with underscores removed
        /// ("defeated_gdking" becomes "defeatedgdking"), and finally asks BossPassiveEngine by the
        /// boss name. It returns false only after all three fail. A missing ZoneSystem skips the
        /// key checks but still allows the fallback.
        /// </summary>
        private static bool IsBossDead(string globalKey, string bossKey)
        {
            if (ZoneSystem.instance != null)
            {
                if (ZoneSystem.instance.GetGlobalKey(globalKey)) return true;
                string expected = globalKey.Replace("_", "");
                if (ZoneSystem.instance.GetGlobalKey(expected)) return true;
            }
            // Fallback: ask the boss passive engine whether this boss was defeated in the world
            if (!string.IsNullOrEmpty(bossKey) && BossPassiveEngine.IsBossDefeatedInWorld(bossKey))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True as soon as any one boss in the biome's list counts as defeated.
        /// </summary>
        internal static bool IsBiomeAscended(Heightmap.Biome biome)
        {
            return GetBiomeAscensionLevel(biome) > 0;
        }

        // ── Tier determination cache ───────────────────────
        private struct TierCacheEntry
        {
            /// <summary>
            /// Tier and Biome are sampled once when the entry is built. A creature that walks into
            /// another biome keeps its old tier until Expiry passes or it is invalidated.
            /// </summary>
            public CreatureTier        Tier;
            public Heightmap.Biome     Biome;
            public float               SpeedMultiplier;
            public float               DamageMultiplier;
            public float               DamageReduction;
            public float               AscensionMultiplier;
            /// <summary>
            /// Time.time plus 45 seconds. Reads at or after this moment recompute the entry.
            /// </summary>
            public float               Expiry;
        }

        /// <summary>
        /// Keyed by Unity instance ID. Entries go away through InvalidateTier, InvalidateAllTiers,
        /// or the bulk pass in CleanExpiredTierCache.
        /// </summary>
        private static readonly Dictionary<int, TierCacheEntry> s_tierCache = new Dictionary<int, TierCacheEntry>(256);
        /// <summary>
        /// Mirrors TierCacheEntry.SpeedMultiplier for the per-frame speed getter. That getter does
        /// not check Expiry, so this value can stay in use after its tier entry has expired, until
        /// one of the removal paths runs.
        /// </summary>
        private static readonly Dictionary<int, float> s_fastSpeedCache = new Dictionary<int, float>(256);

        /// <summary>
        /// Drops both cached entries for one creature. Otherwise a change in its tame state or tier
        /// override would only show after the 45-second expiry, and its cached speed would persist
        /// even longer.
        /// </summary>
        internal static void InvalidateTier(Character c)
        {
            if (c)
            {
                int id = c.GetInstanceID();
                s_tierCache.Remove(id);
                s_fastSpeedCache.Remove(id);
            }
        }

        /// <summary>
        /// Also zeroes the ascension timer, so boss progress is re-read on the next query. The
        /// clean-name cache is left as it is.
        /// </summary>
        internal static void InvalidateAllTiers()
        {
            s_nextAscensionCacheRefresh = 0f;
            s_tierCache.Clear();
            s_fastSpeedCache.Clear();
        }

        /// <summary>
        /// Players are sampled live. Every other character, bosses included, returns the biome
        /// stored in its tier entry, which can be up to 45 seconds old. The caller must pass a live
        /// character, because the cache path does not check for null.
        /// </summary>
        internal static Heightmap.Biome GetCharacterBiome(Character c)
        {
            if (c == null) return Heightmap.Biome.None;
            if (c.IsPlayer()) return GetBiomeAt(c.transform.position);
            return GetOrComputeTierEntry(c).Biome;
        }

        /// <summary>
        /// Returns the cached entry while it is fresh. Otherwise it computes the tier and folds
        /// undead, difficulty, taming, ascension and SpecialTiers adjustments into stored
        /// multipliers, so later getters and combat hits only read fields. Before inserting, a
        /// cache of more than 1024 entries is swept by CleanExpiredTierCache.
        /// </summary>
        private static TierCacheEntry GetOrComputeTierEntry(Character c)
        {
            int id = c.GetInstanceID();
            float now = Time.time;
            if (s_tierCache.TryGetValue(id, out TierCacheEntry cached) && now < cached.Expiry)
                return cached;

            // Evict expired entries in bulk instead of per-access cleanup
            if (s_tierCache.Count > 1024) CleanExpiredTierCache(now);

            // ComputeTier also reports the biome it sampled. That biome is stored in the entry and
            // drives the ascension lookup below.
            CreatureTier tier = ComputeTier(c, out Heightmap.Biome biome);

            // Pre-compute all stat multipliers
            float speedMultiplier = SpecialTiers.Speed(GetTierSpeedMultiplier(tier), (int)tier, c);
            // Undead-tier creatures get a further 10% on top of the value SpecialTiers.Speed
            // returned. This happens before the taming multiplier.
            if (tier == CreatureTier.Undead)
                speedMultiplier *= 1.10f;
            // Any tamed creature takes its pack speed bonus from the local player's skills.
            if (c.IsTamed())
            {
                Player owner = Player.m_localPlayer;
                if (owner) speedMultiplier *= SkillsEngine.GetPackSpeedMultiplier(owner);
            }

            // Only wild creatures are affected by the difficulty setting; tamed ones always use a
            // scale of 1.
            float difficultyScale = c.IsTamed() ? 1f : DifficultyManager.WildTierStatScale;

            float damageMultiplier = GetTierDamageMultiplier(tier);
            // UndeadSystem's flag is separate from the Undead tier and stacks with it. An
            // Undead-tier undead creature goes from 2.6 to 3.25.
            if (UndeadSystem.IsUndead(c)) damageMultiplier *= 1.25f;
            // Only the bonus above 1 is scaled, and only for wild creatures whose scale differs
            // from 1 by more than 0.01. Apex's 1.5 at scale 0.5 becomes 1 + 0.5 × 0.5 = 1.25,
            // while a multiplier of 1 stays 1.
            if (!c.IsTamed() && Mathf.Abs(difficultyScale - 1f) > 0.01f && damageMultiplier > 1f)
                damageMultiplier = 1f + (damageMultiplier - 1f) * difficultyScale;

            float damageReduction = GetTierDamageReduction(tier);
            // Undead adds a flat 0.1, kept within 0 to 1.
            if (UndeadSystem.IsUndead(c)) damageReduction = Mathf.Clamp01(damageReduction + 0.1f);
            // Unlike damage, the whole reduction is scaled and then capped at 0.7. Supreme's 0.60
            // at scale 1.5 gives 0.9, which is cut to 0.7.
            if (!c.IsTamed() && Mathf.Abs(difficultyScale - 1f) > 0.01f)
                damageReduction = Mathf.Clamp(damageReduction * difficultyScale, 0f, 0.7f);

            // Tamed creatures and bosses keep 1. Wild creatures in a biome with at least one
            // defeated boss take DifficultyManager's multiplier for that level, and
            // ApplyTierCombatModifiers later applies it to their hits.
            float ascensionMultiplier = 1f;
            if (!c.IsTamed() && !c.IsBoss())
            {
                int ascensionLevel = GetBiomeAscensionLevel(biome);
                if (ascensionLevel > 0)
                    ascensionMultiplier = DifficultyManager.GetAscendedBiomeDamageMultiplier(ascensionLevel);
            }

            // Damage and reduction pass through SpecialTiers at this point, after the undead and
            // difficulty steps. Speed already went through SpecialTiers.Speed before its own
            // adjustments.
            TierCacheEntry entry = new TierCacheEntry
            {
                Tier               = tier,
                Biome              = biome,
                SpeedMultiplier    = speedMultiplier,
                DamageMultiplier   = SpecialTiers.Damage(damageMultiplier, (int)tier, c),
                DamageReduction    = SpecialTiers.Reduction(damageReduction, (int)tier, c),
                AscensionMultiplier = ascensionMultiplier,
                Expiry             = now + 45f
            };
            s_tierCache[id] = entry;
            // Written with the same value as the entry, so both caches agree right after a
            // compute.
            s_fastSpeedCache[id] = speedMultiplier;
            return entry;
        }

        /// <summary>
        /// Expired keys are collected first because a Dictionary cannot be changed while it is
        /// being enumerated. If nothing has expired, both caches are emptied outright, so the count
        /// drops below the 1024 trigger either way. Keys are removed from the speed cache alongside
        /// the tier cache.
        /// </summary>
        private static void CleanExpiredTierCache(float now)
        {
            List<int> expired = null;
            foreach (var kvp in s_tierCache)
                if (now >= kvp.Value.Expiry) { (expired ??= new List<int>()).Add(kvp.Key); }
            if (expired != null) { for (int i = 0; i < expired.Count; i++) { s_tierCache.Remove(expired[i]); s_fastSpeedCache.Remove(expired[i]); } }
            else { s_tierCache.Clear(); s_fastSpeedCache.Clear(); }
        }

        /// <summary>
        /// Missing or destroyed characters and players count as Feral, and bosses as Supreme. These
        /// answers are never cached, so only ordinary creatures reach the tier cache.
        /// </summary>
        internal static CreatureTier GetTier(Character c)
        {
            if (!c || c.IsPlayer())
                return CreatureTier.Feral;
            if (c.IsBoss())
                return CreatureTier.Supreme;

            return GetOrComputeTierEntry(c).Tier;
        }

        /// <summary>
        /// Checks run in a fixed order of precedence: removed-undead gate, tier override, wild
        /// outdoor cataclysm, ocean creature, peaceful fauna, then the biome table. Whichever
        /// matches first wins. The biome out parameter is assigned before any return, so callers
        /// always receive the sampled biome.
        /// </summary>
        private static CreatureTier ComputeTier(Character c, out Heightmap.Biome biome)
        {
            biome = GetBiomeAt(c.transform.position);
            if (SpecialTiers.RemovedUndeadGate(c)) return CreatureTier.Undead;
            int configuredTier = SpecialTiers.NormalizeOverride(CompanionState.TierOverride(c), c);
            // A positive override, after SpecialTiers.NormalizeOverride, wins over everything
            // except the undead gate. It is clamped to 1 through 11 before the cast to
            // CreatureTier.
            if (configuredTier > 0) return (CreatureTier)Mathf.Clamp(configuredTier, 1, 11);

            // Wild creatures outdoors during a cataclysm become Cataclysmic
            // Check this BEFORE ocean tier so cataclysm overrides ocean bonus
            if (!c.IsTamed() && !string.IsNullOrEmpty(CataclysmIntegration.ActiveEvent)
                && !Character.InInterior(c.transform.position))
            {
                return CreatureTier.Cataclysmic;
            }

            // 🌊 Ocean creatures have dedicated tier mapping
            if (OceanBiomeEngine.IsOceanCreature(c))
            {
                // Ocean creatures take OceanBiomeEngine's tier whatever biome they stand in. The
                // Ocean case in the switch below only sees creatures that this check rejected.
                return OceanBiomeEngine.GetOceanCreatureTier(c);
            }

            // Peaceful fauna returns just below: Alpha once GetLevel() is 3 or more, otherwise
            // Feral.
            string cleanName = GetCleanName(c);

            if (PeacefulFauna.Contains(cleanName))
                return Mathf.Max(0, c.GetLevel() - 1) >= 2 ? CreatureTier.Alpha : CreatureTier.Feral;

            // level is the game level minus one, floored at 0. GetLevel() 1 gives 0 and GetLevel()
            // 3 gives 2. In the biome table, a creature at game level 3 or above counts as "level
            // >= 2".
            int ascensionLevel = GetBiomeAscensionLevel(biome);
            bool isAscended = ascensionLevel > 0;
            int level = Mathf.Max(0, c.GetLevel() - 1);

            // Each biome has a base tier, and higher brackets for its elite and colossus lists.
            // Ascension level, and partly creature level, push the result upward. The later a
            // biome comes in the switch, the higher its base. Example: an ordinary Meadows
            // creature at level 2 is Alpha with no ascension, Alpha at ascension 1, Apex at 2 and
            // Primal at 3.
            switch (biome)
            {
                case Heightmap.Biome.Meadows:
                    // Meadows colossi ignore creature level: Alpha at ascension 0, Apex at 1,
                    // Frostborn at 2 or more.
                    if (MeadowsColossi.Contains(cleanName))
                    {
                        if (ascensionLevel >= 2) return CreatureTier.Frostborn;
                        return ascensionLevel >= 1 ? CreatureTier.Apex : CreatureTier.Alpha;
                    }
                    // With all three Meadows bosses down, even a level-0 creature is Apex.
                    if (ascensionLevel >= 3)
                    {
                        if (level >= 2) return CreatureTier.Primal;
                        if (level >= 1) return CreatureTier.Frostborn;
                        return CreatureTier.Apex;
                    }
                    if (ascensionLevel == 2)
                    {
                        if (level >= 3) return CreatureTier.Frostborn;
                        if (level >= 2) return CreatureTier.Apex;
                        if (level >= 1) return CreatureTier.Alpha;
                        return CreatureTier.Feral;
                    }
                    if (ascensionLevel == 1)
                    {
                        if (level >= 3) return CreatureTier.Apex;
                        if (level >= 2) return CreatureTier.Alpha;
                        return CreatureTier.Feral;
                    }
                    return level >= 2 ? CreatureTier.Alpha : CreatureTier.Feral;

                case Heightmap.Biome.BlackForest:
                    // At ascension 0 every Black Forest colossus is Apex. The Frostborn branch can
                    // only be reached at ascension 1 with level 2 or more, because ascension 2 and
                    // above return earlier.
                    if (BlackForestColossi.Contains(cleanName))
                    {
                        if (ascensionLevel >= 3) return CreatureTier.Astral;
                        if (ascensionLevel >= 2) return CreatureTier.Primal;
                        return (level >= 2 && isAscended) ? CreatureTier.Frostborn : CreatureTier.Apex;
                    }
                    // Greylings stay Feral until either level or ascension reaches 2. Both values
                    // are needed here because Greyling is not in any bracket list.
                    if (cleanName.Equals("Greyling", StringComparison.OrdinalIgnoreCase))
                        return (level < 2 && ascensionLevel < 2) ? CreatureTier.Feral : CreatureTier.Alpha;
                    // At ascension 1, isAscended alone lifts every Black Forest elite to Apex. At
                    // ascension 0, Apex needs level 1 or more.
                    if (BlackForestElites.Contains(cleanName))
                    {
                        if (ascensionLevel >= 3) return CreatureTier.Primal;
                        if (ascensionLevel >= 2) return CreatureTier.Frostborn;
                        return (level >= 1 || isAscended) ? CreatureTier.Apex : CreatureTier.Alpha;
                    }
                    // Ordinary Black Forest creatures start at Alpha. They need level 2 or more to
                    // climb: Apex at ascension 1, Frostborn at 2, Primal at 3.
                    if (ascensionLevel >= 3 && level >= 2) return CreatureTier.Primal;
                    if (ascensionLevel >= 2 && level >= 2) return CreatureTier.Frostborn;
                    return (level >= 2 && isAscended) ? CreatureTier.Apex : CreatureTier.Alpha;

                case Heightmap.Biome.Swamp:
                    // Swamp follows the Black Forest pattern one tier higher. The colossus is Apex
                    // unascended, Frostborn at ascension 1 with level 1 or more, Astral at 2 and
                    // Infernal at 3.
                    if (SwampColossi.Contains(cleanName))
                    {
                        if (ascensionLevel >= 3) return CreatureTier.Infernal;
                        if (ascensionLevel >= 2) return CreatureTier.Astral;
                        return (level >= 1 && isAscended) ? CreatureTier.Frostborn : CreatureTier.Apex;
                    }
                    if (SwampElites.Contains(cleanName))
                    {
                        if (ascensionLevel >= 3) return CreatureTier.Astral;
                        if (ascensionLevel >= 2) return CreatureTier.Primal;
                        return (level >= 1 || isAscended) ? CreatureTier.Frostborn : CreatureTier.Apex;
                    }
                    // Ordinary Swamp creatures start at Apex and, at level 2 or more, become
                    // Frostborn, Primal or Astral as ascension reaches 1, 2 or 3.
                    if (ascensionLevel >= 3 && level >= 2) return CreatureTier.Astral;
                    if (ascensionLevel >= 2 && level >= 2) return CreatureTier.Primal;
                    return (level >= 2 && isAscended) ? CreatureTier.Frostborn : CreatureTier.Apex;

                case Heightmap.Biome.Mountain:
                    // Mountain shifts the pattern up once more. The colossus starts at Frostborn
                    // and ends at Ancestral with three Mountain bosses down.
                    if (MountainColossi.Contains(cleanName))
                    {
                        if (ascensionLevel >= 3) return CreatureTier.Ancestral;
                        if (ascensionLevel >= 2) return CreatureTier.Infernal;
                        return (level >= 1 && isAscended) ? CreatureTier.Primal : CreatureTier.Frostborn;
                    }
                    if (MountainElites.Contains(cleanName))
                    {
                        if (ascensionLevel >= 3) return CreatureTier.Infernal;
                        if (ascensionLevel >= 2) return CreatureTier.Astral;
                        return (level >= 1 || isAscended) ? CreatureTier.Primal : CreatureTier.Frostborn;
                    }
                    // Ordinary Mountain creatures start at Frostborn. At level 2 or more they
                    // become Primal, Astral or Infernal by ascension level.
                    if (ascensionLevel >= 3 && level >= 2) return CreatureTier.Infernal;
                    if (ascensionLevel >= 2 && level >= 2) return CreatureTier.Astral;
                    return (level >= 2 && isAscended) ? CreatureTier.Primal : CreatureTier.Frostborn;

                case Heightmap.Biome.Plains:
                    // The Plains colossus starts at Primal and becomes Supreme once ascension
                    // reaches 3.
                    if (PlainsColossi.Contains(cleanName))
                    {
                        if (ascensionLevel >= 3) return CreatureTier.Supreme;
                        if (ascensionLevel >= 2) return CreatureTier.Ancestral;
                        return (level >= 1 && isAscended) ? CreatureTier.Astral : CreatureTier.Primal;
                    }
                    if (PlainsElites.Contains(cleanName))
                    {
                        if (ascensionLevel >= 3) return CreatureTier.Ancestral;
                        if (ascensionLevel >= 2) return CreatureTier.Infernal;
                        return (level >= 1 || isAscended) ? CreatureTier.Astral : CreatureTier.Primal;
                    }
                    // Ordinary Plains creatures start at Primal. At level 2 or more they become
                    // Astral, Infernal or Ancestral by ascension level.
                    if (ascensionLevel >= 3 && level >= 2) return CreatureTier.Ancestral;
                    if (ascensionLevel >= 2 && level >= 2) return CreatureTier.Infernal;
                    return (level >= 2 && isAscended) ? CreatureTier.Astral : CreatureTier.Primal;

                case Heightmap.Biome.Mistlands:
                    // Mistlands counts at most two bosses, so its colossi reach Supreme at
                    // ascension 2, the highest Mistlands value.
                    if (MistlandsColossi.Contains(cleanName))
                    {
                        if (ascensionLevel >= 2) return CreatureTier.Supreme;
                        return (level >= 1 && isAscended) ? CreatureTier.Infernal : CreatureTier.Astral;
                    }
                    // With no elite list, every other Mistlands creature starts at Astral. At
                    // level 2 or more it becomes Infernal at ascension 1 and Ancestral at 2.
                    if (ascensionLevel >= 2 && level >= 2) return CreatureTier.Ancestral;
                    return (level >= 2 && isAscended) ? CreatureTier.Infernal : CreatureTier.Astral;

                case Heightmap.Biome.AshLands:
                    // AshLands colossi start at Infernal, become Ancestral at ascension 1 with
                    // level 1 or more, and Supreme at 2.
                    if (AshlandsColossi.Contains(cleanName))
                    {
                        if (ascensionLevel >= 2) return CreatureTier.Supreme;
                        return (level >= 1 && isAscended) ? CreatureTier.Ancestral : CreatureTier.Infernal;
                    }
                    // Ordinary AshLands creatures at level 2 or more also reach Supreme once both
                    // AshLands bosses count as defeated.
                    if (ascensionLevel >= 2 && level >= 2) return CreatureTier.Supreme;
                    return (level >= 2 && isAscended) ? CreatureTier.Ancestral : CreatureTier.Infernal;

                case Heightmap.Biome.DeepNorth:
                    // Deep North creatures are Ancestral below ascension 2 and Supreme at 2; the
                    // ascension-1 branch returns the same tier as the fallthrough.
                    if (ascensionLevel >= 2) return CreatureTier.Supreme;
                    if (ascensionLevel >= 1) return CreatureTier.Ancestral;
                    return CreatureTier.Ancestral;

                case Heightmap.Biome.Ocean:
                    // Used only for creatures in Ocean terrain that OceanBiomeEngine did not
                    // classify as ocean creatures. Ascension overrides its tier from level 1.
                    if (ascensionLevel >= 2) return CreatureTier.Supreme;
                    if (ascensionLevel >= 1) return CreatureTier.Ancestral;
                    return OceanBiomeEngine.GetOceanCreatureTier(c);

                default:
                    // Any other biome value, such as None or one not listed above, gives Feral.
                    return CreatureTier.Feral;
            }
        }

        /// <summary>
        /// A creature flagged by UndeadSystem shows its computed tier inside a green Undead label,
        /// before any per-tier text. For Cataclysmic, the event name from SpecialTiers.EventFor is
        /// mapped to a Spanish word, and any unknown event shows as "Elemental". The strings use
        /// Unity rich-text color tags.
        /// </summary>
        internal static string GetTierBadge(Character c)
        {
            if (!c || c.IsPlayer()) return "";

            CreatureTier tier = GetTier(c);
            if (UndeadSystem.IsUndead(c))
                return $"<color=#44FF77>[Undead · {tier}]</color>";

            switch (tier)
            {
                case CreatureTier.Cataclysmic: {
                    string ev = SpecialTiers.EventFor(c);
                    string evName = ev == "MeteorShower" ? "Ígneo"
                        : ev == "Blizzard" ? "Gélido"
                        : ev == "Thunderstorm" ? "Tormenta"
                        : ev == "ToxicFog" ? "Tóxico"
                        : ev == "MagicalAurora" ? "Místico"
                        : "Elemental";
                    return $"<color=#FF3300>[Tier Cataclísmico · {evName}]</color>";
                }
                case CreatureTier.Undead:
                    return "<color=#44FF77>[Tier Undead · Reanimado]</color>";
                case CreatureTier.Supreme:
                    return "<color=#FF0055>[Tier Supreme · Señor del Mundo]</color>";
                case CreatureTier.Ancestral:
                    return "<color=#E0FFFF>[Tier 8 · Ancestral]</color>";
                case CreatureTier.Infernal:
                    return "<color=#FF2200>[Tier 7 · Infernal]</color>";
                case CreatureTier.Astral:
                    return "<color=#C880FF>[Tier 6 · Astral / Eitr]</color>";
                case CreatureTier.Primal:
                    return "<color=#FF9900>[Tier 5 · Primal]</color>";
                case CreatureTier.Frostborn:
                    return "<color=#70E0FF>[Tier 4 · Frostborn]</color>";
                case CreatureTier.Apex:
                    return "<color=#FF8800>[Tier 3 · Apex]</color>";
                case CreatureTier.Alpha:
                    return "<color=#FFD700>[Tier 2 · Alpha]</color>";
                case CreatureTier.Feral:
                default:
                    return "<color=#A0FFA0>[Tier 1 · Feral]</color>";
            }
        }

        /// <summary>
        /// Base health factor per tier. Cataclysmic (2.0) sits between Frostborn and Primal, and
        /// Feral or any unlisted value gives 1.
        /// </summary>
        internal static float GetTierHealthMultiplier(CreatureTier tier)
        {
            switch (tier)
            {
                case CreatureTier.Alpha: return 1.35f;
                case CreatureTier.Apex: return 1.7f;
                case CreatureTier.Frostborn: return 2.1f;
                case CreatureTier.Primal: return 2.6f;
                case CreatureTier.Astral: return 3.2f;
                case CreatureTier.Infernal: return 3.9f;
                case CreatureTier.Ancestral: return 4.8f;
                case CreatureTier.Cataclysmic: return 2.0f;
                case CreatureTier.Supreme: return 5.5f;
                case CreatureTier.Undead: return 1.45f;
                default: return 1.0f;
            }
        }

        /// <summary>
        /// Bosses get 1 + 0.30 × difficulty scale, so 1.3 at scale 1. Other creatures follow the
        /// same undead and excess-only scaling as damage in GetOrComputeTierEntry, but health is
        /// computed fresh on each call rather than cached. Every path ends in SpecialTiers.Health.
        /// </summary>
        internal static float GetTierHealthMultiplier(Character c)
        {
            if (!c || c.IsPlayer()) return SpecialTiers.Health(1f, c);
            float difficultyScale = c.IsTamed() ? 1f : DifficultyManager.WildTierStatScale;
            if (c.IsBoss()) return SpecialTiers.Health(1f + (0.30f * difficultyScale), c);
            float baseMult = GetTierHealthMultiplier(GetTier(c));
            if (UndeadSystem.IsUndead(c)) baseMult *= 1.25f;
            if (!c.IsTamed() && Mathf.Abs(difficultyScale - 1f) > 0.01f && baseMult > 1f)
                baseMult = 1f + (baseMult - 1f) * difficultyScale;
            return SpecialTiers.Health(baseMult, c);
        }

        /// <summary>
        /// Base outgoing-damage factor per tier. ApplyTierCombatModifiers applies it only when the
        /// final cached value exceeds 1.001.
        /// </summary>
        internal static float GetTierDamageMultiplier(CreatureTier tier)
        {
            switch (tier)
            {
                case CreatureTier.Alpha: return 1.25f;
                case CreatureTier.Apex: return 1.5f;
                case CreatureTier.Frostborn: return 1.75f;
                case CreatureTier.Primal: return 2.1f;
                case CreatureTier.Astral: return 2.5f;
                case CreatureTier.Infernal: return 3.0f;
                case CreatureTier.Ancestral: return 3.6f;
                case CreatureTier.Cataclysmic: return 1.85f;
                case CreatureTier.Supreme: return 4.5f;
                case CreatureTier.Undead: return 2.6f;
                default: return 1.0f;
            }
        }

        /// <summary>
        /// Bosses get 1 + 0.25 × difficulty scale. Others get the cached value, which already
        /// includes undead, difficulty and SpecialTiers adjustments.
        /// </summary>
        internal static float GetTierDamageMultiplier(Character c)
        {
            if (!c || c.IsPlayer()) return 1f;
            if (c.IsBoss())
            {
                float difficultyScale = c.IsTamed() ? 1f : DifficultyManager.WildTierStatScale;
                return 1.0f + (0.25f * difficultyScale);
            }
            return GetOrComputeTierEntry(c).DamageMultiplier;
        }

        /// <summary>
        /// Fractions of incoming damage removed, from 0 for Feral up to 0.60 for Supreme.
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
                case CreatureTier.Undead: return 0.40f;
                default: return 0f;
            }
        }

        /// <summary>
        /// Boss reduction is 0.10 × difficulty scale, capped at 0.25, so a scale of 3 still gives
        /// 0.25.
        /// </summary>
        internal static float GetTierDamageReduction(Character c)
        {
            if (!c || c.IsPlayer()) return 0f;
            if (c.IsBoss())
            {
                float difficultyScale = c.IsTamed() ? 1f : DifficultyManager.WildTierStatScale;
                return Mathf.Clamp(0.10f * difficultyScale, 0f, 0.25f);
            }
            return GetOrComputeTierEntry(c).DamageReduction;
        }

        /// <summary>
        /// Base movement factor per tier. Supreme (1.40) is below Infernal and Ancestral in this
        /// table.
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

        // Lighter-weight path for per-frame calls: returns the cached speed multiplier
        // when one exists for this instance.
        internal static float GetTierSpeedMultiplier(Character c)
        {
            // Bosses always move at 1.1 here; the speed table's Supreme row does not apply to
            // them. On a speed-cache miss, the full entry is computed, and that also fills the
            // speed cache.
            if (!c || c.IsPlayer()) return 1f;
            if (c.IsBoss()) return 1.1f;
            int instanceId = c.GetInstanceID();
            if (s_fastSpeedCache.TryGetValue(instanceId, out float speed))
                return speed;
            return GetOrComputeTierEntry(c).SpeedMultiplier;
        }

        /// <summary>
        /// Visual size factor per tier, applied by EnsureTierHealthAndScale.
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
                case CreatureTier.Cataclysmic: return 1.7f;
                case CreatureTier.Supreme: return 2.85f;
                case CreatureTier.Undead: return 1.15f;
                default: return 1.0f;
            }
        }

        /// <summary>
        /// Bosses keep their own size.
        /// </summary>
        internal static float GetTierScaleMultiplier(Character c)
        {
            if (!c || c.IsPlayer()) return 1f;
            if (c.IsBoss()) return 1.0f;
            return GetTierScaleMultiplier(GetTier(c));
        }

        /// <summary>
        /// Short colored label per tier. Feral and any unlisted value share the same tag.
        /// </summary>
        internal static string GetTierShortTag(CreatureTier tier)
        {
            switch (tier)
            {
                case CreatureTier.Cataclysmic: return "<color=#FF3300>[Cataclísmico]</color>";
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
        /// A boss gets a fixed descriptive string, and Feral (which includes a null character) gets
        /// the natural-stats line. Other tiers show percentages from the raw tier tables, not the
        /// per-creature cached values, so undead, difficulty and SpecialTiers effects are not
        /// reflected. Apex, for example, reads health +70, damage +50, resistance +18, speed +18.
        /// </summary>
        internal static string GetTierAttributesSummary(Character c)
        {
            if (c && c.IsBoss())
            {
                return SpecialTiers.SummaryWithOriginal("<color=#FF0055>Jefe Supremo de Mundo:</color> Vitalidad +15% · Daño +15% · Resistencia +5% · Calibrado para combate épico justo", c);
            }

            CreatureTier tier = GetTier(c);
            if (tier == CreatureTier.Feral)
            {
                return SpecialTiers.SummaryWithOriginal("<color=#A0FFA0>Fauna Silvestre (Feral):</color> Estadísticas naturales del bioma", c);
            }

            int healthPct = Mathf.RoundToInt((GetTierHealthMultiplier(tier) - 1f) * 100f);
            int dmgPct = Mathf.RoundToInt((GetTierDamageMultiplier(tier) - 1f) * 100f);
            int redPct = Mathf.RoundToInt(GetTierDamageReduction(tier) * 100f);
            int speedPct = Mathf.RoundToInt((GetTierSpeedMultiplier(tier) - 1f) * 100f);

            return SpecialTiers.SummaryWithOriginal(
                string.Format("<color=#FFD700>Peligro {0}:</color> Salud +{1}% · Daño +{2}% · Resistencia +{3}% · Velocidad +{4}%", tier, healthPct, dmgPct, redPct, speedPct), c);
        }

        /// <summary>
        /// Non-Feral, non-boss creatures are scaled up only while localScale.x is within 0.25 of 1.
        /// Both arms are stretched on Y only when a matching child is found for each side. The arm
        /// factor grows with the tier's enum integer value and is capped at 1.35. Players and
        /// missing characters skip straight to SpecialTiers.NormalizeHealth.
        /// </summary>
        internal static void EnsureTierHealthAndScale(Character c, bool forceUpdate = false)
        {
            if (!c || c.IsPlayer()) { SpecialTiers.NormalizeHealth(c); return; }

            CreatureTier tier = GetTier(c);
            GameObject gameObject = c.GetVisual();
            if (tier > CreatureTier.Feral && gameObject != null && !c.IsBoss())
            {
                float scaleMult = GetTierScaleMultiplier(c);
                if (scaleMult > 1.001f && Mathf.Abs(gameObject.transform.localScale.x - 1f) < 0.25f)
                    gameObject.transform.localScale *= scaleMult;

                // Visual rage indicators: thicken the arms by tier
                Transform armL = 
                    Utils.FindChild(gameObject.transform, "Arm_L") ??
                    Utils.FindChild(gameObject.transform, "LeftArm") ??
                    Utils.FindChild(gameObject.transform, "Arm1.l") ??
                    Utils.FindChild(gameObject.transform, "Hand_L");
                Transform armR = 
                    Utils.FindChild(gameObject.transform, "Arm_R") ??
                    Utils.FindChild(gameObject.transform, "RightArm") ??
                    Utils.FindChild(gameObject.transform, "Arm1.r") ??
                    Utils.FindChild(gameObject.transform, "Hand_R");
                if (armL != null && armR != null)
                {
                    float armPulp = 1f + Mathf.Min(0.35f, ((int)tier) * 0.04f);
                    armL.localScale = new Vector3(1f, armPulp, 1f);
                    armR.localScale = new Vector3(1f, armPulp, 1f);
                }
            }

            // Only the ZDO owner changes health, once per ZDO unless forceUpdate is set. The flag
            // is written before the multiplier is checked, so a creature whose multiplier is 1 is
            // also marked as done.
            ZNetView zNetView = c.GetComponent<ZNetView>();
            if (zNetView && zNetView.IsValid() && zNetView.IsOwner()
                && ((zNetView.GetZDO().GetInt("tm_tier_hp_init", 0) == 0) || forceUpdate))
            {
                zNetView.GetZDO().Set("tm_tier_hp_init", 1);

                // Boost base HP only on first initialization or when forced
                float tierMult = GetTierHealthMultiplier(c);

                if (tierMult > 1.001f)
                {
                    // Max health is rebuilt from the base times the game level, so repeated forced
                    // calls do not compound. With base 100, level 2 and a multiplier of 1.7, the
                    // maximum goes from 200 to 340. Current health is raised to 340 only if it was
                    // at least 190, 95% of the unboosted maximum.
                    float baseMax = c.GetMaxHealthBase() * c.GetLevel();
                    float boostedMax = baseMax * tierMult;
                    float currentHp = c.GetHealth();

                    c.SetMaxHealth(boostedMax);
                    // Only set current HP to max if it was already near full (just spawned or was full)
                    if (currentHp >= baseMax * 0.95f)
                        c.SetHealth(boostedMax);
                }
            }
            // Runs on every path through this method, including after a skipped or completed
            // boost.
            SpecialTiers.NormalizeHealth(c);
        }

        /// <summary>
        /// Only wild, non-boss creatures are tuned. The ocean tuning runs for any MonsterAI before
        /// the Feral check, so Feral ocean creatures get it too. Feral creatures return early
        /// unless a blood moon is active.
        /// </summary>
        internal static void TuneTierCreatureAI(BaseAI baseAI, Character c)
        {
            if (!baseAI || !c || c.IsTamed() || c.IsPlayer() || c.IsBoss()) return;

            // Detect and tune ocean creatures first
            if (baseAI is MonsterAI oceanMAI)
                OceanBiomeEngine.TuneOceanAI(oceanMAI, c);

            CreatureTier tier = GetTier(c);
            bool isBloodMoon = BloodMoonManager.IsActive;

            if (tier == CreatureTier.Feral && !isBloodMoon) return;

            // Tier creatures stop avoiding or fearing fire.
            baseAI.m_avoidFire = false;
            baseAI.m_afraidOfFire = false;

            // Math.Max only raises the ranges and never shortens ones that are already longer. The
            // blood-moon values are larger.
            baseAI.m_viewRange = Mathf.Max(baseAI.m_viewRange, isBloodMoon ? 38f : 28f);
            baseAI.m_hearRange = Mathf.Max(baseAI.m_hearRange, isBloodMoon ? 26f : 18f);

            if (baseAI is MonsterAI mai)
            {
                // Every flee trigger is turned off, so tier creatures keep fighting when hurt or
                // unable to reach a target.
                mai.m_fleeIfHurtWhenTargetCantBeReached = false;
                mai.m_fleeIfNotAlerted = false;
                mai.m_fleeIfLowHealth = 0f;
                mai.m_fleeTimeSinceHurt = 0f;

                // These are written on every call. Outside a blood moon they are set to false even
                // if the prefab had them on, and calling again after a blood moon ends switches
                // them back off.
                mai.m_enableHuntPlayer = isBloodMoon;
                mai.m_attackPlayerObjects = isBloodMoon;

                mai.m_alertRange = Mathf.Max(mai.m_alertRange, isBloodMoon ? 32f : 18f);
            }
        }

        /// <summary>
        /// Steps run in this order: tier damage multiplier, one elemental bonus based on the total
        /// after that multiplier, an extra poison-and-leech step for UndeadSystem creatures outside
        /// the Undead tier, a cataclysm element, the ascension multiplier, tier-difference scaling,
        /// and finally ocean modifiers. Players and bosses get a throwaway entry with an ascension
        /// multiplier of 1 instead of a cache lookup. A null target is allowed.
        /// </summary>
        internal static void ApplyTierCombatModifiers(Character attacker, Character target, HitData hit)
        {
            if (!attacker || hit == null) return;

            // Get/compute tier for this attacker (cached, 45s TTL)
            TierCacheEntry attackerTier = (attacker.IsPlayer() || attacker.IsBoss())
                ? new TierCacheEntry { Tier = GetTier(attacker), DamageMultiplier = GetTierDamageMultiplier(attacker), AscensionMultiplier = 1f }
                : GetOrComputeTierEntry(attacker);
            CreatureTier tier = attackerTier.Tier;

            // ── Pre-computed damage scaling from cache ──
            if (attackerTier.DamageMultiplier > 1.001f)
            {
                hit.ApplyModifier(attackerTier.DamageMultiplier);
            }

            // Compute elemental bonus once (single read, no per-branch recalc)
            float currentDamage = hit.GetTotalDamage();
            // currentDamage is read once after the tier multiplier, and every later elemental
            // addition uses this same snapshot, not the growing total. At 100 damage, an Infernal
            // attacker adds 100 × the factor that SpecialTiers.Element returns for 0.30 as fire.
            if (currentDamage > 0f)
            {
                switch (tier)
                {
                    case CreatureTier.Frostborn:
                        hit.m_damage.m_frost += currentDamage * SpecialTiers.Element(0.20f, attacker);
                        break;

                    case CreatureTier.Astral:
                        hit.m_damage.m_spirit += currentDamage * SpecialTiers.Element(0.25f, attacker);
                        break;

                    case CreatureTier.Infernal:
                        hit.m_damage.m_fire += currentDamage * SpecialTiers.Element(0.30f, attacker);
                        break;

                    case CreatureTier.Ancestral:
                        hit.m_damage.m_frost += currentDamage * SpecialTiers.Element(0.35f, attacker);
                        break;

                    case CreatureTier.Undead:
                        hit.m_damage.m_poison += currentDamage * SpecialTiers.Element(0.25f, attacker);
                        float leech = SpecialTiers.Leech(0.15f, attacker);
                        if (attacker.IsTamed() && Player.m_localPlayer)
                        {
                            leech = SpecialTiers.Leech(SkillsEngine.GetLifeLeechRatio(Player.m_localPlayer, SpecialTiers.Leech(0.15f, attacker)), attacker);
                            SkillsEngine.RaiseNecroticLore(Player.m_localPlayer, 0.5f);
                        }
                        // The heal equals the snapshot damage times the leech ratio. Tamed undead
                        // with a local player present take the ratio from the player's skill, and
                        // each such hit raises that player's necrotic lore by 0.5.
                        attacker.Heal(currentDamage * leech, true);
                        break;

                    case CreatureTier.Cataclysmic:
                        string cataclysmType = SpecialTiers.EventFor(attacker);
                        if (cataclysmType == "MeteorShower")
                            hit.m_damage.m_fire += currentDamage * SpecialTiers.Element(0.30f, attacker);
                        else if (cataclysmType == "Blizzard")
                            hit.m_damage.m_frost += currentDamage * SpecialTiers.Element(0.30f, attacker);
                        else if (cataclysmType == "Thunderstorm")
                            hit.m_damage.m_lightning += currentDamage * SpecialTiers.Element(0.30f, attacker);
                        else if (cataclysmType == "ToxicFog")
                            hit.m_damage.m_poison += currentDamage * SpecialTiers.Element(0.30f, attacker);
                        else if (cataclysmType == "MagicalAurora")
                            hit.m_damage.m_spirit += currentDamage * SpecialTiers.Element(0.25f, attacker);
                        else
                            hit.m_damage.m_lightning += currentDamage * SpecialTiers.Element(0.25f, attacker);
                        break;
                }
            }

            // Undead attackers of other tiers add poison damage and leech life
            if (UndeadSystem.IsUndead(attacker) && tier != CreatureTier.Undead)
            {
                // Applies the same poison and leech rules as the Undead tier case to UndeadSystem
                // creatures of any other tier. The Undead tier itself is excluded here to avoid
                // applying them twice.
                hit.m_damage.m_poison += currentDamage * SpecialTiers.Element(0.25f, attacker);
                float leech = SpecialTiers.Leech(0.15f, attacker);
                if (attacker.IsTamed() && Player.m_localPlayer)
                {
                    leech = SpecialTiers.Leech(SkillsEngine.GetLifeLeechRatio(Player.m_localPlayer, SpecialTiers.Leech(0.15f, attacker)), attacker);
                    SkillsEngine.RaiseNecroticLore(Player.m_localPlayer, 0.5f);
                }
                attacker.Heal(currentDamage * leech, true);
            }

            // Wild creature attacks outdoors during a cataclysm also apply elemental damage
            if (!attacker.IsTamed() && !string.IsNullOrEmpty(CataclysmIntegration.ActiveEvent)
                && !Character.InInterior(attacker.transform.position))
            {
                // This stacks with the Cataclysmic tier bonus. Four events use the 0.15 factor
                // passed through SpecialTiers.Leech, the aurora adds a flat 10% spirit, and any
                // other event name adds nothing.
                if (currentDamage > 0f)
                {
                    string evtType = CataclysmIntegration.ActiveEvent;
                    if (evtType == "MeteorShower")
                        hit.m_damage.m_fire += currentDamage * SpecialTiers.Leech(0.15f, attacker);
                    else if (evtType == "Blizzard")
                        hit.m_damage.m_frost += currentDamage * SpecialTiers.Leech(0.15f, attacker);
                    else if (evtType == "Thunderstorm")
                        hit.m_damage.m_lightning += currentDamage * SpecialTiers.Leech(0.15f, attacker);
                    else if (evtType == "ToxicFog")
                        hit.m_damage.m_poison += currentDamage * SpecialTiers.Leech(0.15f, attacker);
                    else if (evtType == "MagicalAurora")
                        hit.m_damage.m_spirit += currentDamage * 0.10f;
                }
            }

            // ── Ascension modifier from cache ──
            if (attackerTier.AscensionMultiplier > 1.001f)
            {
                // The ascension multiplier is applied after all elemental additions, as the last
                // multiplier before the tier comparison.
                hit.ApplyModifier(attackerTier.AscensionMultiplier);
            }

            // Tier difference scaling against non-boss creature targets
            if (target && !target.IsPlayer() && !target.IsBoss())
            {
                CreatureTier attCharTier = tier;
                CreatureTier targetTier = GetTier(target);
                // The difference is the gap between the enums' integer values, so Cataclysmic and
                // Undead compare by wherever they sit in the enum. Players and bosses as targets
                // skip this step.
                int tierDiff = (int)attCharTier - (int)targetTier;

                if (tierDiff > 0)
                {
                    // Rango Superior: +10% damage per tier above target (cap at +40%)
                    float advantageBoost = 1f + Mathf.Min(0.4f, (float)tierDiff * 0.1f);
                    // Two tiers above the target gives 1.2. From four tiers up it stays at the 1.4
                    // cap.
                    hit.ApplyModifier(advantageBoost);
                }
                else if (tierDiff < 0)
                {
                    // Rango Inferior: -8% damage per tier below target (cap at -35% reduction)
                    float inferiorPenalty = Mathf.Clamp01(1f - Mathf.Min(0.35f, (float)(-tierDiff) * 0.08f));
                    // Three tiers below gives 1 − 0.24 = 0.76. Five or more tiers below hits the
                    // 0.35 cap and gives 0.65.
                    hit.ApplyModifier(inferiorPenalty);
                }
            }

            // Apply biome-specific combat mechanics
            OceanBiomeEngine.ApplyOceanCombatModifiers(attacker, target, hit);
        }

        /// <summary>
        /// Returns empty text for a missing tameable, a missing character or a creature that is
        /// already tamed. Intellect defaults to 10 without EpicMMO, which shows the diet only.
        /// Below 5 only a locked notice is shown. At 12 and above, progress and hunger are added,
        /// and at 20 and above, an estimate of feedings left.
        /// </summary>
        internal static string GetBestiaryTamingInfo(Tameable tame, Character c)
        {
            if (!tame || !c || c.IsTamed()) return "";
            int intellect = EpicMMOBridge.IsInstalled ? EpicMMOBridge.Intellect : 10;
            MonsterAI monsterAI = c.GetComponent<MonsterAI>() ?? c.GetBaseAI() as MonsterAI;
            List<ItemDrop> consumeItems = monsterAI ? monsterAI.m_consumeItems : null;

            StringBuilder sb = new StringBuilder();

            if (intellect < 5)
            {
                sb.Append("\n<color=#888888>👁\uFE0F Bestiario: [Requiere Inteligencia Nv. 5 para analizar dieta]</color>");
                return sb.ToString();
            }

            List<string> preferredNames = new List<string>();
            if (consumeItems != null)
            {
                foreach (ItemDrop itemDrop in consumeItems)
                {
                    if (itemDrop && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null)
                    {
                        // Item names are localized when Localization exists, and duplicates are
                        // skipped. If no names remain, the diet shows "Desconocida".
                        string itemName = Localization.instance != null ? Localization.instance.Localize(itemDrop.m_itemData.m_shared.m_name) : itemDrop.m_itemData.m_shared.m_name;
                        if (!string.IsNullOrEmpty(itemName) && !preferredNames.Contains(itemName))
                        {
                            preferredNames.Add(itemName);
                        }
                    }
                }
            }
            string foodList = preferredNames.Count > 0 ? string.Join(", ", preferredNames) : "Desconocida";
            sb.Append("\n<color=#A0E0FF>📖 Dieta:</color> " + foodList);

            ZNetView zNetView = tame.GetComponent<ZNetView>();
            // Remaining taming time comes from the ZDO, falling back to the prefab's full taming
            // time. totalTime is floored at 1 so the percentage below never divides by zero.
            float timeLeft = zNetView?.GetZDO()?.GetFloat(ZDOVars.s_tameTimeLeft, tame.m_tamingTime) ?? tame.m_tamingTime;
            float totalTime = Mathf.Max(1f, tame.m_tamingTime);

            if (intellect >= 12)
            {
                // With a taming time of 1800 and 600 seconds left, progress is 67% and about 10
                // minutes remain. The percentage is kept within 0 to 100.
                int pct = Mathf.Clamp(Mathf.RoundToInt((1f - (timeLeft / totalTime)) * 100f), 0, 100);
                int minutesLeft = Mathf.CeilToInt(timeLeft / 60f);
                string hungerState = tame.IsHungry() ? "<color=#FF6666>Hambriento</color>" : "<color=#88FF88>Saciado</color>";
                sb.Append(string.Format("\n<color=#A0FFA0>⏳ Progreso:</color> {0}% (~{1} min) · Estado: {2}", pct, minutesLeft, hungerState));
            }

            if (intellect >= 20)
            {
                // Feed duration is floored at 30 seconds. With 600 seconds left and a 100-second
                // feed duration, the estimate is 6 portions.
                float feedDuration = Mathf.Max(30f, tame.m_fedDuration);
                int totalFeedingsLeft = Mathf.CeilToInt(timeLeft / feedDuration);
                sb.Append(string.Format("\n<color=#FFD700>👑 Análisis Maestro:</color> ~{0} raciones para completar", totalFeedingsLeft));
            }

            return sb.ToString();
        }
    }
}

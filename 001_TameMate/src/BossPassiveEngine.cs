/*
 * Tracks a rank from 0 to 3 per player for each of twenty boss keys and turns those ranks into
 * gameplay bonuses. Guardian power names, trophy names and loose text are normalized to a boss key
 * through a case-insensitive alias table. The stored rank lives as a one-digit string in the
 * player's custom data and is raised by offering trophies. GetActiveRank rebuilds a one-second
 * table of all ranks, promoting unranked bosses to rank 1 from the active guardian power or world
 * state. The stat lookups, the half-second combat profile and the quarter-second speed cache all
 * read through that table, and writing a rank clears every timed cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TameMate.SoldaVia;

namespace TameMate
{
    /// <summary>
    /// All state is static. The rank table and the combat profile each remember the instance id of
    /// only one player, so calls that alternate between two players rebuild on every call.
    /// </summary>
    public static class BossPassiveEngine
    {
        // Keys
        public const string KeyEikthyr = "Eikthyr";
        /// <summary>
        /// Each key's string value is also part of the custom-data slot name ("TM_BossRank_" +
        /// key). Changing a value therefore leaves ranks already saved under the old name unread.
        /// </summary>
        public const string KeyElder = "TheElder";
        public const string KeyBonemass = "Bonemass";
        public const string KeyModer = "Moder";
        public const string KeyYagluth = "Yagluth";
        public const string KeyQueen = "Queen";
        public const string KeyFader = "Fader";
        public const string KeyOcean = "Ocean";
        public const string KeyNeckLord = "NeckLord";
        public const string KeyGreydwarfLord = "GreydwarfLord";
        public const string KeyDraugrLord = "DraugrLord";
        public const string KeyFenringLord = "FenringLord";
        public const string KeyLoxLord = "LoxLord";
        public const string KeySeekerLord = "SeekerLord";
        public const string KeyValkyrieLord = "ValkyrieLord";
        public const string KeyDeepNorth = "DeepNorth";
        public const string KeyAsmodeus = "Asmodeus";
        public const string KeySvalt = "Svalt";
        public const string KeyVrykolathas = "Vrykolathas";
        public const string KeySythrak = "Sythrak";

        /// <summary>
        /// This array fixes the order in which the rank table is rebuilt and in which the chat
        /// dashboard lists bosses. A key left out of it never enters the rank table, so
        /// GetActiveRank returns 0 for it even when custom data holds a rank.
        /// </summary>
        public static readonly string[] AllBossKeys = new string[]
        {
            KeyEikthyr, KeyElder, KeyBonemass, KeyModer, KeyYagluth, KeyQueen, KeyFader, KeyOcean,
            KeyNeckLord, KeyGreydwarfLord, KeyDraugrLord, KeyFenringLord, KeyLoxLord, KeySeekerLord, KeyValkyrieLord, KeyDeepNorth,
            KeyAsmodeus, KeySvalt, KeyVrykolathas, KeySythrak
        };

        // Dictionary mapping Guardian Power universal names (from Guardian Power Mod & Vanilla) to our normalized boss keys
        private static readonly Dictionary<string, string> PowerToKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "GP_Eikthyr", KeyEikthyr }, { KeyEikthyr, KeyEikthyr },
            { "GP_TheElder", KeyElder }, { KeyElder, KeyElder }, { "gd_king", KeyElder },
            { "GP_Bonemass", KeyBonemass }, { KeyBonemass, KeyBonemass },
            { "GP_Moder", KeyModer }, { KeyModer, KeyModer }, { "DragonQueen", KeyModer },
            { "GP_Yagluth", KeyYagluth }, { KeyYagluth, KeyYagluth }, { "GoblinKing", KeyYagluth },
            { "GP_Queen", KeyQueen }, { KeyQueen, KeyQueen }, { "SeekerQueen", KeyQueen },
            { "GP_Fader", KeyFader }, { KeyFader, KeyFader },
            { "GP_OceanBoss", KeyOcean }, { "TM_OceanBoss", KeyOcean }, { KeyOcean, KeyOcean }, { "Jormungandr", KeyOcean },
            { "GP_NeckLord", KeyNeckLord }, { "NeckLordGP", KeyNeckLord }, { KeyNeckLord, KeyNeckLord }, { "BuildNeckLord", KeyNeckLord },
            { "GP_GreydwarfLord", KeyGreydwarfLord }, { "GreydwarfLordGP", KeyGreydwarfLord }, { KeyGreydwarfLord, KeyGreydwarfLord }, { "GreydwarfShamanLord", KeyGreydwarfLord },
            { "GP_DraugrLord", KeyDraugrLord }, { "DraugrLordGP", KeyDraugrLord }, { KeyDraugrLord, KeyDraugrLord }, { "DraugrEliteLord", KeyDraugrLord },
            { "GP_FenringLord", KeyFenringLord }, { "FenringLordGP", KeyFenringLord }, { KeyFenringLord, KeyFenringLord },
            { "GP_LoxLord", KeyLoxLord }, { "LoxLordGP", KeyLoxLord }, { KeyLoxLord, KeyLoxLord },
            { "GP_SeekerLord", KeySeekerLord }, { "SeekerLordGP", KeySeekerLord }, { KeySeekerLord, KeySeekerLord },
            { "GP_ValkyrieLord", KeyValkyrieLord }, { "ValkyrieLordGP", KeyValkyrieLord }, { KeyValkyrieLord, KeyValkyrieLord }, { "FallerValkyrieLord", KeyValkyrieLord },
            { "GP_GammeltrollLord", KeyDeepNorth }, { "GammeltrollLordGP", KeyDeepNorth }, { "GammeltrollLord", KeyDeepNorth }, { "gammeltroll_lord", KeyDeepNorth }, { KeyDeepNorth, KeyDeepNorth },
            { KeyAsmodeus, KeyAsmodeus }, { "trophy_asmodeus_TW", KeyAsmodeus },
            { KeySvalt, KeySvalt }, { "trophy_svalt_TW", KeySvalt },
            { KeyVrykolathas, KeyVrykolathas }, { "trophy_vrykolathas_TW", KeyVrykolathas },
            { KeySythrak, KeySythrak }, { "trophy_sythrak_TW", KeySythrak }
        };

        // Trophies required to upgrade from Rank N to N+1. (Rank 1 is unlocked by victory). 
        // Rank 2 requires 1 trophy, Rank 3 requires 2 total trophies.
        // We map common prefab names directly for fast searching in inventory.
        private static readonly Dictionary<string, string[]> KeyToTrophies = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { KeyEikthyr, new[] { "TrophyEikthyr" } },
            { KeyElder, new[] { "TrophyTheElder" } },
            { KeyBonemass, new[] { "TrophyBonemass" } },
            { KeyModer, new[] { "TrophyDragonQueen" } },
            { KeyYagluth, new[] { "TrophyGoblinKing" } },
            { KeyQueen, new[] { "TrophySeekerQueen" } },
            { KeyFader, new[] { "TrophyFader" } },
            { KeyOcean, new[] { "TM_TrophyOceanBoss" } },
            { KeyNeckLord, new[] { "NeckLordTrophy", "TrophyNeckLord" } },
            { KeyGreydwarfLord, new[] { "GreydwarfShamanLordTrophy", "GreydwarfLordTrophy", "TrophyGreydwarfLord" } },
            { KeyDraugrLord, new[] { "DraugrEliteLordTrophy", "DraugrLordTrophy", "TrophyDraugrLord" } },
            { KeyFenringLord, new[] { "FenringLordTrophy", "TrophyFenringLord" } },
            { KeyLoxLord, new[] { "LoxLordTrophy", "TrophyLoxLord" } },
            { KeySeekerLord, new[] { "SeekerLordTrophy", "TrophySeekerLord" } },
            { KeyValkyrieLord, new[] { "ValkyrieLordTrophy", "FallerValkyrieLordTrophy", "TrophyFallenValkyrieLord" } },
            { KeyDeepNorth, new[] { "GammeltrollLordTrophy", "TrophyGammeltrollLord" } },
            { KeyAsmodeus, new[] { "trophy_asmodeus_TW", "TrophyAsmodeus_TW" } },
            { KeySvalt, new[] { "trophy_svalt_TW", "TrophySvalt_TW" } },
            { KeyVrykolathas, new[] { "trophy_vrykolathas_TW", "TrophyVrykolathas_TW" } },
            { KeySythrak, new[] { "TrophySythrak_TW", "trophy_sythrak_TW" } }
        };

        // Global state keys mapping boss keys to worldwide defeated flags
        private static readonly Dictionary<string, string> KeyToGlobalKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { KeyEikthyr, "defeated_eikthyr" },
            { KeyElder, "defeated_gdking" },
            { KeyBonemass, "defeated_bonemass" },
            { KeyModer, "defeated_dragon" },
            { KeyYagluth, "defeated_goblinking" },
            { KeyQueen, "defeated_queen" },
            { KeyFader, "defeated_fader" },
            { KeyOcean, "defeated_oceanboss" },
            { KeyNeckLord, "defeated_neck_lord" },
            { KeyGreydwarfLord, "defeated_greydwarf_lord" },
            { KeyDraugrLord, "defeated_draugr_lord" },
            { KeyFenringLord, "defeated_fenring_lord" },
            { KeyLoxLord, "defeated_lox_lord" },
            { KeySeekerLord, "defeated_seeker_lord" },
            { KeyValkyrieLord, "defeated_faller_valkyrie_lord" },
            { KeyDeepNorth, "defeated_gammeltroll_lord" },
            { KeyAsmodeus, "defeated_asmodeus" },
            { KeySvalt, "defeated_svalt" },
            { KeyVrykolathas, "defeated_vrykolathas" },
            { KeySythrak, "defeated_sythrak" }
        };

        // Custom names for display
        private static readonly Dictionary<string, string> KeyToName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { KeyEikthyr, ModLanguage.Text("Eikthyr (Ágilidad del Ciervo)") },
            { KeyElder, ModLanguage.Text("El Sabio (Arraigo Forestal)") },
            { KeyBonemass, ModLanguage.Text("Masaósea (Carapacho de Peste)") },
            { KeyModer, ModLanguage.Text("Moder (Viento Helado & Vuelo de Proyectil)") },
            { KeyYagluth, ModLanguage.Text("Yagluth (Furia de los Caídos)") },
            { KeyQueen, ModLanguage.Text("La Reina (Clarividencia de la Colmena)") },
            { KeyFader, ModLanguage.Text("Fader (Dominio Calcinado)") },
            { KeyOcean, ModLanguage.Text("Jörmungandr (Dominio Abisal de las Mareas)") },
            { KeyNeckLord, ModLanguage.Text("Señor de los Cuellos (Vigor Anfibio & Vitalidad)") },
            { KeyGreydwarfLord, ModLanguage.Text("Chamán Ancestral (Resonancia Silvestre & Regeneración)") },
            { KeyDraugrLord, ModLanguage.Text("Caudillo Draugr (Tenacidad Cadavérica & Drenaje)") },
            { KeyFenringLord, ModLanguage.Text("Señor Fenring (Acechador de las Cumbres & Salto Lupino)") },
            { KeyLoxLord, ModLanguage.Text("Coloso Lox (Piel Pétrea & Firmeza Inquebrantable)") },
            { KeySeekerLord, ModLanguage.Text("Soberano Buscador (Caparazón Reactivo & Evasión)") },
            { KeyValkyrieLord, ModLanguage.Text("Valquiria Caída (Gracia Alada & Ascensión Ígnea)") },
            { KeyDeepNorth, ModLanguage.Text("Gammeltroll Lord (Bastión Polar del Norte Profundo)") },
            { KeyAsmodeus, ModLanguage.Text("Asmodeus (Ponzoña Abisal & Mordedura Tóxica)") },
            { KeySvalt, ModLanguage.Text("Svålt (Furia Berserker & Vigor Voraz)") },
            { KeyVrykolathas, ModLanguage.Text("Vrykolathas (Manto Vampírico & Cosecha Nocturna)") },
            { KeySythrak, ModLanguage.Text("Sythrak (Terror del Trueno & Chispa Celestial)") }
        };

        // Player Data Keys
        private static Dictionary<string, string> BuildDataKeys()
        {
            // Example: "Fader" maps to "TM_BossRank_Fader". The dictionary ignores case, so
            // "fader" finds the same slot.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string key in AllBossKeys) dict[key] = "TM_BossRank_" + key;
            return dict;
        }

        private static Dictionary<string, string> BuildAltGlobalKeys()
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Strips every underscore from the world flag, so "defeated_neck_lord" becomes
            // "defeatednecklord". IsBossDefeatedInWorld checks it only after the underscored flag
            // is not set.
            foreach (var kvp in KeyToGlobalKey) dict[kvp.Key] = kvp.Value.Replace("_", "");
            return dict;
        }

        /// <summary>
        /// Static initializers run in textual order. These two builders read AllBossKeys and
        /// KeyToGlobalKey, so they must stay below both declarations; otherwise they would iterate
        /// null and the type initializer would throw.
        /// </summary>
        private static readonly Dictionary<string, string> KeyToDataKey = BuildDataKeys();
        private static readonly Dictionary<string, string> KeyToAltGlobalKey = BuildAltGlobalKeys();

        /// <summary>
        /// Zeroing the three deadlines forces the next rank, speed and profile read to rebuild,
        /// because Time.time is never below zero. The cached player ids are left unchanged.
        /// </summary>
        public static void InvalidateCache()
        {
            s_nextRankCacheRefresh = 0f;
            s_nextSpeedCacheRefresh = 0f;
            s_nextProfileRefresh = 0f;
        }

        public static PlayerCombatProfile GetPlayerProfile(Player player)
        {
            // Unity's overloaded null test also catches destroyed players. Every field of the
            // returned default struct is zero, including the multiplier fields whose rank-0 value
            // is otherwise 1.0.
            if (!player)
                return default(PlayerCombatProfile);

            int pid = player.GetInstanceID();
            float curr = Time.time;

            // The cache is reused only for the same player instance within half a second. A call
            // for any other player overwrites it.
            if (pid == s_profilePlayerId && curr < s_nextProfileRefresh)
                return s_cachedProfile;

            s_profilePlayerId = pid;
            s_nextProfileRefresh = curr + 0.5f;

            // Each of these calls goes through GetActiveRank's one-second table, so a rank change
            // that does not go through SetBossRank can take up to that table's refresh before it
            // shows here.
            int elderR = GetActiveRank(player, KeyElder);
            int bonemassR = GetActiveRank(player, KeyBonemass);
            int moderR = GetActiveRank(player, KeyModer);
            int yagluthR = GetActiveRank(player, KeyYagluth);
            int queenR = GetActiveRank(player, KeyQueen);
            int faderR = GetActiveRank(player, KeyFader);
            int oceanR = GetActiveRank(player, KeyOcean);

            int draugrR = GetActiveRank(player, KeyDraugrLord);
            int fenringR = GetActiveRank(player, KeyFenringLord);
            int loxR = GetActiveRank(player, KeyLoxLord);
            int seekerR = GetActiveRank(player, KeySeekerLord);
            int valkyrieR = GetActiveRank(player, KeyValkyrieLord);
            int deepNorthR = GetActiveRank(player, KeyDeepNorth);

            int asmodeusR = GetActiveRank(player, KeyAsmodeus);
            int svaltR = GetActiveRank(player, KeySvalt);
            int sythrakR = GetActiveRank(player, KeySythrak);

            // The profile covers sixteen of the twenty bosses; the rest are read through their own
            // accessors. DeepNorthArmorBonus uses an inline 15/25/35 ladder with no weather test,
            // so it can be non-zero in weather where GetDeepNorthArmorBonusByRank returns 0.
            // Poison immunity is true from Asmodeus rank 1 upward.
            PlayerCombatProfile prof = new PlayerCombatProfile
            {
                FireRatio = GetYagluthBonusFireRatioByRank(yagluthR),
                FaderPhysicalMultiplier = GetFaderPhysicalDamageMultiplierByRank(faderR),
                ElderChopMultiplier = GetElderChopMultiplierByRank(elderR),
                QueenMiningMultiplier = GetQueenMiningMultiplierByRank(queenR),
                OceanCombatMultiplier = GetOceanCombatBonusByRank(oceanR),
                ModerProjectileMultiplier = GetModerProjectileMultiplierByRank(moderR),
                LoxBluntMultiplier = GetLoxLordBluntDamageMultiplierByRank(loxR),
                ValkAerialMultiplier = GetValkyrieLordAerialDamageMultiplierByRank(valkyrieR),
                FenringBackstabBonus = GetFenringLordBackstabBonusByRank(fenringR),
                AsmodeusPoisonBonus = GetAsmodeusBonusPoisonByRank(asmodeusR),
                SvaltBerserkerMaxBonus = GetSvaltBerserkerMaxBonusByRank(svaltR),
                SythrakLightningBonus = GetSythrakBonusLightningByRank(sythrakR),
                DraugrLifestealRatio = GetDraugrLordLifestealRatioByRank(draugrR),
                BonemassPhysicalMitigation = GetBonemassPhysicalMitigationByRank(bonemassR),
                BonemassPoisonResistance = GetBonemassPoisonResistanceByRank(bonemassR),
                IsAsmodeusPoisonImmune = asmodeusR >= 1,
                YagluthElementalMitigation = GetYagluthElementalMitigationByRank(yagluthR),
                ValkFireMitigation = GetValkyrieLordFireMitigationByRank(valkyrieR),
                SythrakLightningMitigation = GetSythrakLightningMitigationByRank(sythrakR),
                DeepNorthFrostMitigation = GetDeepNorthFrostMitigationByRank(deepNorthR),
                DeepNorthArmorBonus = deepNorthR >= 3 ? 35f : (deepNorthR >= 2 ? 25f : (deepNorthR >= 1 ? 15f : 0f)),
                LoxArmorBonus = GetLoxLordArmorBonusByRank(loxR),
                DraugrArmorBonus = GetDraugrLordArmorBonusByRank(draugrR),
                FenringFallDiscount = GetFenringLordFallDamageDiscountByRank(fenringR),
                SeekerThornsRatio = GetSeekerLordThornsRatioByRank(seekerR)
            };

            // Stored before returning so that later calls within the half-second window return
            // this same snapshot. Being a struct, each caller receives its own copy.
            s_cachedProfile = prof;
            return s_cachedProfile;
        }

        public static string ResolveBossKey(string powerOrBoss)
        {
            // Callers treat the empty string as "unrecognized", for example TryOfferViaCommand and
            // TryOfferTrophyForUpgrade.
            if (string.IsNullOrEmpty(powerOrBoss))
                return "";

            // The exact lookup ignores case. Every canonical key is also listed as its own alias,
            // so an already normalized key passes through unchanged.
            if (PowerToKey.TryGetValue(powerOrBoss, out string key))
                return key;

            // Check contains substring for safety
            foreach (var kvp in PowerToKey)
            {
                // Fallback that returns the first alias, in the dictionary's enumeration order,
                // found anywhere inside the input. "GP_Eikthyr_Ext" contains both "GP_Eikthyr" and
                // "Eikthyr", and both give Eikthyr. Input that contains aliases of two bosses,
                // such as "DragonQueen" and therefore also "Queen", resolves by enumeration order,
                // not by the longest match.
                if (powerOrBoss.IndexOf(kvp.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                    return kvp.Value;
            }
            // No alias occurs anywhere in the input.
            return "";
        }

        public static string GetActiveBossKey(Player player)
        {
            if (!player)
                return "";

            // The game's active guardian power name is resolved through the same alias rules. The
            // result is empty when the player has no power or an unrecognized one.
            string power = player.GetGuardianPowerName();
            return ResolveBossKey(power);
        }

        public static int GetBossRank(Player player, string bossKey)
        {
            if (!player || string.IsNullOrEmpty(bossKey))
                return 0;

            string dataKey;
            // Keys outside AllBossKeys use the same formula, so reads and writes for them still
            // land in one consistent slot.
            if (!KeyToDataKey.TryGetValue(bossKey, out dataKey))
                dataKey = "TM_BossRank_" + bossKey;

            if (player.m_customData != null && player.m_customData.TryGetValue(dataKey, out string valStr))
            {
                // Fast path that reads only the first character. "2" gives 2, and so does "25".
                if (!string.IsNullOrEmpty(valStr) && valStr[0] >= '1' && valStr[0] <= '3')
                    return valStr[0] - '0';

                // Any other integer is clamped into 1..3, so "0" or "-4" gives 1 and "9" gives 3.
                // Empty or unparseable text falls through to 0.
                if (int.TryParse(valStr, out int val))
                    return Mathf.Clamp(val, 1, 3);
            }

            return 0;
        }

        public static void SetBossRank(Player player, string bossKey, int rank)
        {
            if (!player || string.IsNullOrEmpty(bossKey))
                return;

            string dataKey;
            if (!KeyToDataKey.TryGetValue(bossKey, out dataKey))
                dataKey = "TM_BossRank_" + bossKey;

            // Creates the custom-data dictionary on first write so the assignment below cannot hit
            // null.
            if (player.m_customData == null)
                player.m_customData = new Dictionary<string, string>();

            // The clamp means this method cannot store rank 0: a request for 0 is saved as "1",
            // and a request for 5 is saved as "3".
            int clamped = Mathf.Clamp(rank, 1, 3);
            // Written as a single digit so that GetBossRank always takes its fast path.
            player.m_customData[dataKey] = clamped == 2 ? "2" : (clamped == 1 ? "1" : "3");
            // Clears all timed caches so that the rank table, profile and speed reflect the new
            // rank on their next read.
            InvalidateCache();
        }

        /// <summary>
        /// Checks if the boss has been defeated in the current world session.
        /// </summary>
        public static bool IsBossDefeatedInWorld(string bossKey)
        {
            // With no ZoneSystem, world flags cannot be read, so false and the key go straight to
            // BiomeProgression.Defeated.
            if (ZoneSystem.instance == null || string.IsNullOrEmpty(bossKey))
                return BiomeProgression.Defeated(false, bossKey);

            string globalKey;
            // Keys without a world flag skip both flag checks and end at the final false branch.
            if (KeyToGlobalKey.TryGetValue(bossKey, out globalKey))
            {
                // The underscored flag is checked first, then its underscore-free variant. The
                // first one that is set returns at once.
                if (ZoneSystem.instance.GetGlobalKey(globalKey))
                    return BiomeProgression.Defeated(true, bossKey);

                string altKey;
                if (KeyToAltGlobalKey.TryGetValue(bossKey, out altKey) && ZoneSystem.instance.GetGlobalKey(altKey))
                    return BiomeProgression.Defeated(true, bossKey);
            }

            // Every path, set or not, returns through BiomeProgression.Defeated with the raw flag
            // and the key. Callers get its answer, not the raw flag.
            return BiomeProgression.Defeated(false, bossKey);
        }

        /// <summary>
        /// Maps every key in AllBossKeys to its effective rank. The whole table is replaced on each
        /// rebuild, never updated one entry at a time.
        /// </summary>
        private static Dictionary<string, int> s_activeRankCache = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Instance id of the player the table was last built for. A different id triggers a
        /// rebuild even inside the one-second window.
        /// </summary>
        private static int s_cachedPlayerId = 0;
        /// <summary>
        /// Time.time deadline for the next rebuild. InvalidateCache sets it to zero.
        /// </summary>
        private static float s_nextRankCacheRefresh = 0f;

        /// <summary>
        /// Retrieves current rank (0-3) of the player for a given normalized boss key.
        /// Ranks: 0 = Not Unlocked, 1 = Blessed, 2 = Empowered, 3 = Apex
        /// </summary>
        public static int GetActiveRank(Player player, string targetKey)
        {
            if (!player || string.IsNullOrEmpty(targetKey))
                return 0;

            int pid = player.GetInstanceID();
            float curr = Time.time;
            // Rebuilds when the player changes or the one-second deadline has passed. Otherwise
            // the lookup below reads the existing table.
            if (pid != s_cachedPlayerId || curr >= s_nextRankCacheRefresh)
            {
                s_cachedPlayerId = pid;
                s_nextRankCacheRefresh = curr + 1.0f;

                // Resolves the player's current guardian power once per rebuild, and
                // RevisionRuntime.VanillaActiveKey maps it to the key compared below.
                string vanillaKey = RevisionRuntime.VanillaActiveKey(GetActiveBossKey(player));
                for (int i = 0; i < AllBossKeys.Length; i++)
                {
                    string key = AllBossKeys[i];
                    int rank = GetBossRank(player, key);
                    // A stored rank of 1 to 3 is always kept as is. Only bosses with no stored
                    // rank are considered for promotion.
                    if (rank <= 0)
                    {
                        // Promotion never goes above 1. It happens when the boss matches the
                        // vanilla-active key (compared ignoring case) or when
                        // RevisionRuntime.AutoRankFromWorld reports it for that key.
                        if (!string.IsNullOrEmpty(vanillaKey) && string.Equals(vanillaKey, key, StringComparison.OrdinalIgnoreCase))
                            rank = 1;
                        else if (RevisionRuntime.AutoRankFromWorld(key))
                            rank = 1;
                    }
                    s_activeRankCache[key] = rank;
                }
            }

            int result;
            // Keys that are not in AllBossKeys are absent from the table and give 0. The lookup
            // ignores case.
            if (!s_activeRankCache.TryGetValue(targetKey, out result))
                return 0;
            return result;
        }

        public static string GetPrimaryTrophyPrefab(string bossKey)
        {
            string[] tros;
            // The first name in a boss's trophy list counts as the primary trophy, used for
            // display. Dictionary lookups throw on a null key, so bossKey must be non-null here.
            if (KeyToTrophies.TryGetValue(bossKey, out tros) && tros != null && tros.Length > 0)
                return tros[0];
            return "";
        }

        public static string[] GetTrophyPrefabs(string bossKey)
        {
            string[] tros;
            // Returns the table's own array, so a caller that writes into it changes the table.
            // Unknown keys get an empty array, which is what TrophyTransactions then receives.
            if (KeyToTrophies.TryGetValue(bossKey, out tros))
                return tros;
            return new string[0];
        }

        public static string GetBossName(string bossKey)
        {
            string name;
            // Display names were passed through ModLanguage.Text once, during static
            // initialization, and are served from that stored text. Unknown keys are echoed back
            // unchanged.
            if (KeyToName.TryGetValue(bossKey, out name))
                return name;
            return bossKey;
        }

        /// <summary>
        /// Trophies required to Rank Up:
        /// 1st Upgrade (Rank 1 -> 2) requires 1 trophy.
        /// 2nd Upgrade (Rank 2 -> 3) requires 2 total trophies.
        /// </summary>
        public static int GetTrophiesNeededForNextRank(int currentRank)
        {
            // Worked costs: rank 0 or 1 needs 1 trophy in that offering, rank 2 needs 2, and rank
            // 3 or higher gives 0, which TryOfferTrophyForUpgrade never reaches because it stops
            // at rank 3 first.
            if (currentRank <= 1) return 1;
            if (currentRank == 2) return 2;
            return 0;
        }

        /// <summary>
        /// Counts boss trophies in player's inventory.
        /// </summary>
        public static int CountBossTrophies(Player player, string bossKey)
        {
            // Counts across every prefab alias listed for the boss, not only the primary trophy.
            return TrophyTransactions.Count(player, GetTrophyPrefabs(bossKey));
        }

        /// <summary>
        /// Consumes boss trophies from player's inventory.
        /// </summary>
        public static bool ConsumeBossTrophies(Player player, string bossKey, int amount)
        {
            // Passes the same alias list, so any mix of the listed prefabs can pay the cost.
            return TrophyTransactions.Consume(player, GetTrophyPrefabs(bossKey), amount);
        }

        /// <summary>
        /// Normalized boss-key entry point for upgrades (used by PassivesPanel and vision rendering).
        /// </summary>
        public static bool TryOfferTrophyForUpgrade(Player player, string bossKey)
        {
            // Resolving first lets guardian power names and trophy names reach the rank code,
            // while canonical keys map to themselves.
            bossKey = ResolveBossKey(bossKey); // Safely resolve if a GP guardian power key was passed
            if (!player || string.IsNullOrEmpty(bossKey))
                return false;

            // Uses the effective rank, so a boss promoted to 1 by its guardian power or world
            // state, with nothing stored, starts from 1; its first offering then stores rank 2.
            int currentRank = GetActiveRank(player, bossKey);
            if (currentRank >= 3)
            {
                // At rank 3 the player only gets a message; nothing is counted or consumed.
                player.Message(MessageHud.MessageType.Center, $"<color=#FFD700>👑 " + GetBossName(bossKey) + ModLanguage.Text(" ya ha alcanzado la Maestría Suprema (Rango 3/3).</color>"));
                return false;
            }

            // Example: from rank 0 the target is 1 and the cost 1 trophy; from rank 2 the target
            // is 3 and the cost 2 trophies.
            int desiredRank = currentRank <= 0 ? 1 : (currentRank + 1);
            int needed = GetTrophiesNeededForNextRank(currentRank);
            int count = CountBossTrophies(player, bossKey);

            // On a shortfall nothing is consumed. The message shows the cost, the trophy name, the
            // target rank and the current count.
            if (count < needed)
            {
                // Localizes the trophy's shared name (already a "$" token). Without a Localization
                // instance, the prefab name is shown instead.
                string trophyDisplayName = Localization.instance?.Localize(TrophyTransactions.SharedName(GetPrimaryTrophyPrefab(bossKey))) ?? GetPrimaryTrophyPrefab(bossKey);
                player.Message(MessageHud.MessageType.Center,
                    string.Format(
                        ModLanguage.Text("<color=#FF7777>Requiere {0}x {1} para consagrar Rango {2}/3 (Tienes {3}).</color>"),
                        needed,
                        trophyDisplayName,
                        desiredRank,
                        count));
                return false;
            }

            // Trophies are taken before the rank is written. If TrophyTransactions.Consume reports
            // failure, the method returns false with no rank change and no message.
            if (!ConsumeBossTrophies(player, bossKey, needed))
                return false;

            // The rank is written, and the caches cleared, before PassiveGuide.OnConsecrated runs,
            // so anything it reads through GetActiveRank sees the new rank.
            SetBossRank(player, bossKey, desiredRank);
            PassiveGuide.OnConsecrated(player, bossKey);
            
            // Natural fire particle effect and toast when upgrade succeeds
            Vector3 spawnPos = player.transform.position + Vector3.up * 1.2f;
            // Tries the first effect prefab and falls back to the second. If ZNetScene is missing
            // or neither prefab exists, no effect appears but the upgrade still counts as done.
            var burst = ZNetScene.instance?.GetPrefab("vfx_draugr_spawn") ?? ZNetScene.instance?.GetPrefab("fx_crit");
            GameObject fxPrefab = burst;
            // Unity's truthiness test on the prefab skips Instantiate when nothing was found.
            if (fxPrefab)
                UnityEngine.Object.Instantiate(fxPrefab, spawnPos, Quaternion.identity);

            string msg = string.Format(ModLanguage.Text("<color=#FFD700>👑 ¡PACTO CONSAGRADO!\n{0} ha ascendido a Rango {1}/3.</color>"),
                GetBossName(bossKey), desiredRank);
            player.Message(MessageHud.MessageType.Center, msg);

            // Log is null-conditional, so a missing logger does not stop the method from returning
            // true.
            Plugin.Log?.LogInfo(string.Format(ModLanguage.Text("Jugador {0} consagró {1} a Rango {2}."), player.GetPlayerName(), bossKey, desiredRank));
            return true;
        }

        /// <summary>
        /// Legacy entry point for text commands /boss_pacto.
        /// </summary>
        public static void TryOfferViaCommand(Player player, string query)
        {
            if (!player) return;
            
            // Free text such as a command argument goes through the same exact and substring
            // matching.
            string bossKey = ResolveBossKey(query);
            if (string.IsNullOrEmpty(bossKey))
            {
                // The unrecognized query is echoed back inside the error message.
                player.Message(MessageHud.MessageType.Center, ModLanguage.Text("<color=#FF8888>Jefe no reconocido: '") + query + ModLanguage.Text("'. Escribe /pactos para ver la lista.</color>"));
                return;
            }

            // The key is resolved again inside the upgrade method, which leaves a canonical key
            // unchanged.
            TryOfferTrophyForUpgrade(player, bossKey);
        }

        /// <summary>
        /// Prints a full dashboard to player chat log.
        /// </summary>
        public static void PrintAllPassivesToChat(Player player)
        {
            if (!player) return;

            // Only the banner goes to the center of the screen; the per-boss lines below go to the
            // top-left feed.
            player.Message(MessageHud.MessageType.Center, ModLanguage.Text("<color=#FFD700>📜 --- CÓDICE DE BENDICIONES Y PACTOS DE JEFES --- 📜\n(Revisa la ventana de mensajes/chat para el desglose completo)</color>"));
            
            foreach (string key in AllBossKeys)
            {
                // All twenty calls share the rank table, so it is rebuilt at most once during the
                // loop.
                int rank = GetActiveRank(player, key);
                string name = GetBossName(key);
                string unlock = rank > 0 ? string.Format(ModLanguage.Text("<color=#55FF88>[ACTIVO - RANGO {0}/3]</color>"), rank) : ModLanguage.Text("<color=#888888>[BLOQUEADO - Derrota al jefe u ofrenda su trofeo]</color>");
                string desc = GetBonusDescription(key, rank);

                string line = $"{unlock} <b>{name}</b>\n  ↳ {desc}";
                player.Message(MessageHud.MessageType.TopLeft, line);
            }
        }

        public static string GetBonusDescription(string bossKey, int rank)
        {
            // Rank 0 or below gets the locked text before any boss is matched.
            if (rank <= 0)
                return ModLanguage.Text("Poder latente sin consagrar.");

            // Case labels compare ordinally and match case, unlike the dictionaries, so "eikthyr"
            // in lower case falls to the default text.
            switch (bossKey)
            {
                case KeyEikthyr:
                    return string.Format(ModLanguage.Text("-{0}% estamina en correr/saltar | +{1}% velocidad a pie"), Mathf.RoundToInt(GetEikthyrStaminaDiscountByRank(rank) * 100f), Mathf.RoundToInt(GetEikthyrSpeedBonus(rank) * 100f));
                case KeyElder:
                    // Multipliers are shown as their excess over 1: rank 2 gives (1.40 - 1) * 100
                    // = 40, printed as "+40%".
                    return string.Format(ModLanguage.Text("+{0}% daño al talar madera y daño forestal"), Mathf.RoundToInt((GetElderChopMultiplierByRank(rank) - 1.0f) * 100f));
                case KeyBonemass:
                    return string.Format(ModLanguage.Text("-{0}% daño físico | -{1}% daño de veneno"), Mathf.RoundToInt(GetBonemassPhysicalMitigationByRank(rank) * 100f), Mathf.RoundToInt(GetBonemassPoisonResistanceByRank(rank) * 100f));
                case KeyModer:
                    return string.Format(ModLanguage.Text("+{0}% daño de arcos y proyectiles | -{1}% estamina de arco | Viento favorable"), Mathf.RoundToInt((GetModerProjectileMultiplierByRank(rank) - 1.0f) * 100f), Mathf.RoundToInt(GetModerBowStaminaDiscountByRank(rank) * 100f));
                case KeyYagluth:
                    return string.Format(ModLanguage.Text("-{0}% daño elemental (fuego/hielo/rayo) | +{1}% daño de fuego en ataques"), Mathf.RoundToInt(GetYagluthElementalMitigationByRank(rank) * 100f), Mathf.RoundToInt(GetYagluthBonusFireRatioByRank(rank) * 100f));
                case KeyQueen:
                    return string.Format(ModLanguage.Text("+{0}% daño de minería | +{1}% regeneración de Eitr (magia)"), Mathf.RoundToInt((GetQueenMiningMultiplierByRank(rank) - 1.0f) * 100f), Mathf.RoundToInt((GetQueenEitrRegenMultiplierByRank(rank) - 1.0f) * 100f));
                case KeyFader:
                    // Carry weight is printed as the raw value, so rank 3 shows "+200kg".
                    return string.Format(ModLanguage.Text("+{0}kg carga máxima | +{1}% daño físico"), GetFaderCarryWeightBonusByRank(rank), Mathf.RoundToInt((GetFaderPhysicalDamageMultiplierByRank(rank) - 1.0f) * 100f));
                case KeyOcean:
                    return string.Format(ModLanguage.Text("-{0}% estamina de nado | +{1}% velocidad marítima/nado | +{2}% daño acuático/lluvia"), Mathf.RoundToInt(GetOceanSwimStaminaDiscountByRank(rank) * 100f), Mathf.RoundToInt(GetOceanSpeedBonusByRank(rank) * 100f), Mathf.RoundToInt((GetOceanCombatBonusByRank(rank) - 1.0f) * 100f));
                case KeyNeckLord:
                    return string.Format(ModLanguage.Text("+{0}% regeneración de salud | -{1}% penalización de estamina mojado"), Mathf.RoundToInt(GetNeckLordHealthRegenBonusByRank(rank) * 100f), Mathf.RoundToInt(GetNeckLordWetStaminaDiscountByRank(rank) * 100f));
                case KeyGreydwarfLord:
                    // Healing uses one decimal: rank 1 gives "+0.5 HP/seg".
                    return string.Format(ModLanguage.Text("+{0:F1} HP/seg curación constante | +{1}% regeneración de estamina"), GetGreydwarfLordPassiveHealingByRank(rank), Mathf.RoundToInt(GetGreydwarfLordStaminaRegenByRank(rank) * 100f));
                case KeyDraugrLord:
                    return string.Format(ModLanguage.Text("+{0}% drenaje de vida en impactos | +{1} armadura cadavérica"), Mathf.RoundToInt(GetDraugrLordLifestealRatioByRank(rank) * 100f), GetDraugrLordArmorBonusByRank(rank));
                case KeyFenringLord:
                    return string.Format(ModLanguage.Text("+{0}% daño por la espalda/sigilo | -{1}% daño por caída | +{2}% velocidad nocturna"), Mathf.RoundToInt(GetFenringLordBackstabBonusByRank(rank) * 100f), Mathf.RoundToInt(GetFenringLordFallDamageDiscountByRank(rank) * 100f), Mathf.RoundToInt(GetFenringLordNightSpeedByRank(rank) * 100f));
                case KeyLoxLord:
                    return string.Format(ModLanguage.Text("+{0} armadura natural | +{1}% umbral de tambaleo | +{2}% daño contundente"), GetLoxLordArmorBonusByRank(rank), Mathf.RoundToInt(GetLoxLordStaggerThresholdBonusByRank(rank) * 100f), Mathf.RoundToInt((GetLoxLordBluntDamageMultiplierByRank(rank) - 1.0f) * 100f));
                case KeySeekerLord:
                    return string.Format(ModLanguage.Text("+{0}% daño reflejado al bloquear (espinas) | -{1}% estamina esquivar"), Mathf.RoundToInt(GetSeekerLordThornsRatioByRank(rank) * 100f), Mathf.RoundToInt(GetSeekerLordDodgeStaminaDiscountByRank(rank) * 100f));
                case KeyValkyrieLord:
                    return string.Format(ModLanguage.Text("-{0}% daño por fuego/lava | +{1}% velocidad de ataque | +{2}% daño aéreo"), Mathf.RoundToInt(GetValkyrieLordFireMitigationByRank(rank) * 100f), Mathf.RoundToInt(GetValkyrieLordAttackSpeedBonusByRank(rank) * 100f), Mathf.RoundToInt((GetValkyrieLordAerialDamageMultiplierByRank(rank) - 1.0f) * 100f));
                case KeyDeepNorth:
                    // Armor comes from the weather-dependent calculator, so the line shows 0
                    // outside cold or freezing weather.
                    return string.Format(ModLanguage.Text("-{0}% daño por frío/escarcha | +{1} armadura polar en clima gélido"), Mathf.RoundToInt(GetDeepNorthFrostMitigationByRank(rank) * 100f), GetDeepNorthArmorBonusByRank(rank));
                case KeyAsmodeus:
                    return string.Format(ModLanguage.Text("Inmunidad absoluta al veneno | +{0} daño de veneno prolongado en todos tus ataques físicos"), GetAsmodeusBonusPoisonByRank(rank));
                case KeySvalt:
                    return string.Format(ModLanguage.Text("Hasta +{0}% daño berserker con poca vida | +{1}% duración de comida"), Mathf.RoundToInt(GetSvaltBerserkerMaxBonusByRank(rank) * 100f), Mathf.RoundToInt((GetSvaltFoodDurationMultiplierByRank(rank) - 1.0f) * 100f));
                case KeyVrykolathas:
                    // Night regeneration also depends on time of day, so it shows 0 during the
                    // day.
                    return string.Format(ModLanguage.Text("+{0} HP instantáneos al matar a cualquier enemigo | +{1}% regeneración de salud nocturna"), GetVrykolathasHealOnKillByRank(rank), Mathf.RoundToInt(GetVrykolathasNightHealthRegenBonusByRank(rank) * 100f));
                case KeySythrak:
                    return string.Format(ModLanguage.Text("-{0}% daño de rayo | +{1} daño de rayo adicional en ataques"), Mathf.RoundToInt(GetSythrakLightningMitigationByRank(rank) * 100f), GetSythrakBonusLightningByRank(rank));
                default:
                    // Reached for any key without a case, including valid keys in different letter
                    // case.
                    return ModLanguage.Text("Poder activo de Rango ") + rank.ToString();
            }
        }

        // --- Ranked Stat Calculators ---

        public static float GetEikthyrStaminaDiscount(Player player) => GetEikthyrStaminaDiscountByRank(GetActiveRank(player, KeyEikthyr));
        /// <summary>
        /// Pattern for every calculator below: ranks 1 to 3 map to fixed values, and any other rank
        /// (0, negative or above 3) gives the baseline, 0 for ratios and 1.00 for multipliers.
        /// </summary>
        public static float GetEikthyrStaminaDiscountByRank(int rank) => rank switch { 3 => 0.25f, 2 => 0.18f, 1 => 0.12f, _ => 0f };

        /// <summary>
        /// Takes a rank instead of a player; GetCombinedSpeedMultiplier passes in the Eikthyr rank.
        /// </summary>
        public static float GetEikthyrSpeedBonus(int rank) => rank switch { 3 => 0.10f, 2 => 0.07f, 1 => 0.04f, _ => 0f };

        public static float GetElderChopMultiplier(Player player) => GetElderChopMultiplierByRank(GetActiveRank(player, KeyElder));
        /// <summary>
        /// Rank 1 gives 1.25, which callers multiply with damage; the "+25%" text is derived from
        /// it.
        /// </summary>
        public static float GetElderChopMultiplierByRank(int rank) => rank switch { 3 => 1.60f, 2 => 1.40f, 1 => 1.25f, _ => 1.00f };

        public static float GetBonemassPhysicalMitigation(Player player) => GetBonemassPhysicalMitigationByRank(GetActiveRank(player, KeyBonemass));
        public static float GetBonemassPhysicalMitigationByRank(int rank) => rank switch { 3 => 0.20f, 2 => 0.14f, 1 => 0.08f, _ => 0f };

        public static float GetBonemassPoisonResistance(Player player) => GetBonemassPoisonResistanceByRank(GetActiveRank(player, KeyBonemass));
        public static float GetBonemassPoisonResistanceByRank(int rank) => rank switch { 3 => 0.40f, 2 => 0.25f, 1 => 0.15f, _ => 0f };

        public static float GetModerBowStaminaDiscount(Player player) => GetModerBowStaminaDiscountByRank(GetActiveRank(player, KeyModer));
        public static float GetModerBowStaminaDiscountByRank(int rank) => rank switch { 3 => 0.30f, 2 => 0.20f, 1 => 0.12f, _ => 0f };

        public static float GetModerProjectileMultiplier(Player player) => GetModerProjectileMultiplierByRank(GetActiveRank(player, KeyModer));
        public static float GetModerProjectileMultiplierByRank(int rank) => rank switch { 3 => 1.22f, 2 => 1.15f, 1 => 1.08f, _ => 1.00f };

        public static float GetYagluthElementalMitigation(Player player) => GetYagluthElementalMitigationByRank(GetActiveRank(player, KeyYagluth));
        public static float GetYagluthElementalMitigationByRank(int rank) => rank switch { 3 => 0.25f, 2 => 0.18f, 1 => 0.10f, _ => 0f };

        public static float GetYagluthBonusFireRatio(Player player) => GetYagluthBonusFireRatioByRank(GetActiveRank(player, KeyYagluth));
        public static float GetYagluthBonusFireRatioByRank(int rank) => rank switch { 3 => 0.15f, 2 => 0.10f, 1 => 0.05f, _ => 0f };

        public static float GetQueenMiningMultiplier(Player player) => GetQueenMiningMultiplierByRank(GetActiveRank(player, KeyQueen));
        public static float GetQueenMiningMultiplierByRank(int rank) => rank switch { 3 => 1.60f, 2 => 1.40f, 1 => 1.25f, _ => 1.00f };

        public static float GetQueenEitrRegenMultiplier(Player player) => GetQueenEitrRegenMultiplierByRank(GetActiveRank(player, KeyQueen));
        public static float GetQueenEitrRegenMultiplierByRank(int rank) => rank switch { 3 => 1.35f, 2 => 1.25f, 1 => 1.15f, _ => 1.00f };

        public static float GetFaderCarryWeightBonus(Player player) => GetFaderCarryWeightBonusByRank(GetActiveRank(player, KeyFader));
        public static float GetFaderCarryWeightBonusByRank(int rank) => rank switch { 3 => 200f, 2 => 140f, 1 => 80f, _ => 0f };

        public static float GetFaderPhysicalDamageMultiplier(Player player) => GetFaderPhysicalDamageMultiplierByRank(GetActiveRank(player, KeyFader));
        public static float GetFaderPhysicalDamageMultiplierByRank(int rank) => rank switch { 3 => 1.15f, 2 => 1.10f, 1 => 1.05f, _ => 1.00f };

        public static float GetOceanSwimStaminaDiscount(Player player) => GetOceanSwimStaminaDiscountByRank(GetActiveRank(player, KeyOcean));
        /// <summary>
        /// At rank 3 the swim stamina discount reaches 1.00, the whole cost.
        /// </summary>
        public static float GetOceanSwimStaminaDiscountByRank(int rank) => rank switch { 3 => 1.00f, 2 => 0.60f, 1 => 0.35f, _ => 0f };

        public static float GetOceanSpeedBonus(Player player) => GetOceanSpeedBonusByRank(GetActiveRank(player, KeyOcean));
        public static float GetOceanSpeedBonusByRank(int rank) => rank switch { 3 => 0.40f, 2 => 0.25f, 1 => 0.15f, _ => 0f };

        public static float GetOceanCombatBonus(Player player) => GetOceanCombatBonusByRank(GetActiveRank(player, KeyOcean));
        public static float GetOceanCombatBonusByRank(int rank) => rank switch { 3 => 1.25f, 2 => 1.18f, 1 => 1.10f, _ => 1.00f };

        public static float GetNeckLordHealthRegenBonus(Player player) => GetNeckLordHealthRegenBonusByRank(GetActiveRank(player, KeyNeckLord));
        public static float GetNeckLordHealthRegenBonusByRank(int rank) => rank switch { 3 => 0.35f, 2 => 0.20f, 1 => 0.10f, _ => 0f };

        public static float GetNeckLordWetStaminaDiscount(Player player) => GetNeckLordWetStaminaDiscountByRank(GetActiveRank(player, KeyNeckLord));
        /// <summary>
        /// At rank 3 the wet stamina discount reaches 1.00 as well.
        /// </summary>
        public static float GetNeckLordWetStaminaDiscountByRank(int rank) => rank switch { 3 => 1.00f, 2 => 0.60f, 1 => 0.30f, _ => 0f };

        public static float GetGreydwarfLordPassiveHealing(Player player) => GetGreydwarfLordPassiveHealingByRank(GetActiveRank(player, KeyGreydwarfLord));
        public static float GetGreydwarfLordPassiveHealingByRank(int rank) => rank switch { 3 => 2.0f, 2 => 1.0f, 1 => 0.5f, _ => 0f };

        public static float GetGreydwarfLordStaminaRegen(Player player) => GetGreydwarfLordStaminaRegenByRank(GetActiveRank(player, KeyGreydwarfLord));
        public static float GetGreydwarfLordStaminaRegenByRank(int rank) => rank switch { 3 => 0.20f, 2 => 0.14f, 1 => 0.08f, _ => 0f };

        public static float GetDraugrLordLifestealRatio(Player player) => GetDraugrLordLifestealRatioByRank(GetActiveRank(player, KeyDraugrLord));
        public static float GetDraugrLordLifestealRatioByRank(int rank) => rank switch { 3 => 0.10f, 2 => 0.06f, 1 => 0.03f, _ => 0f };

        public static float GetDraugrLordArmorBonus(Player player) => GetDraugrLordArmorBonusByRank(GetActiveRank(player, KeyDraugrLord));
        public static float GetDraugrLordArmorBonusByRank(int rank) => rank switch { 3 => 15f, 2 => 10f, 1 => 5f, _ => 0f };

        public static float GetFenringLordBackstabBonus(Player player) => GetFenringLordBackstabBonusByRank(GetActiveRank(player, KeyFenringLord));
        public static float GetFenringLordBackstabBonusByRank(int rank) => rank switch { 3 => 0.50f, 2 => 0.35f, 1 => 0.20f, _ => 0f };

        public static float GetFenringLordFallDamageDiscount(Player player) => GetFenringLordFallDamageDiscountByRank(GetActiveRank(player, KeyFenringLord));
        public static float GetFenringLordFallDamageDiscountByRank(int rank) => rank switch { 3 => 0.80f, 2 => 0.50f, 1 => 0.25f, _ => 0f };

        public static float GetFenringLordNightSpeed(Player player) => GetFenringLordNightSpeedByRank(GetActiveRank(player, KeyFenringLord));
        public static float GetFenringLordNightSpeedByRank(int rank) => rank switch { 3 => 0.15f, 2 => 0.10f, 1 => 0.05f, _ => 0f };

        public static float GetLoxLordArmorBonus(Player player) => GetLoxLordArmorBonusByRank(GetActiveRank(player, KeyLoxLord));
        public static float GetLoxLordArmorBonusByRank(int rank) => rank switch { 3 => 20f, 2 => 12f, 1 => 6f, _ => 0f };

        public static float GetLoxLordStaggerThresholdBonus(Player player) => GetLoxLordStaggerThresholdBonusByRank(GetActiveRank(player, KeyLoxLord));
        public static float GetLoxLordStaggerThresholdBonusByRank(int rank) => rank switch { 3 => 0.50f, 2 => 0.35f, 1 => 0.20f, _ => 0f };

        public static float GetLoxLordBluntDamageMultiplier(Player player) => GetLoxLordBluntDamageMultiplierByRank(GetActiveRank(player, KeyLoxLord));
        public static float GetLoxLordBluntDamageMultiplierByRank(int rank) => rank switch { 3 => 1.18f, 2 => 1.12f, 1 => 1.06f, _ => 1.00f };

        public static float GetSeekerLordThornsRatio(Player player) => GetSeekerLordThornsRatioByRank(GetActiveRank(player, KeySeekerLord));
        public static float GetSeekerLordThornsRatioByRank(int rank) => rank switch { 3 => 0.50f, 2 => 0.35f, 1 => 0.20f, _ => 0f };

        public static float GetSeekerLordDodgeStaminaDiscount(Player player) => GetSeekerLordDodgeStaminaDiscountByRank(GetActiveRank(player, KeySeekerLord));
        public static float GetSeekerLordDodgeStaminaDiscountByRank(int rank) => rank switch { 3 => 0.35f, 2 => 0.25f, 1 => 0.15f, _ => 0f };

        public static float GetValkyrieLordFireMitigation(Player player) => GetValkyrieLordFireMitigationByRank(GetActiveRank(player, KeyValkyrieLord));
        public static float GetValkyrieLordFireMitigationByRank(int rank) => rank switch { 3 => 0.40f, 2 => 0.25f, 1 => 0.15f, _ => 0f };

        public static float GetValkyrieLordAttackSpeedBonus(Player player) => GetValkyrieLordAttackSpeedBonusByRank(GetActiveRank(player, KeyValkyrieLord));
        public static float GetValkyrieLordAttackSpeedBonusByRank(int rank) => rank switch { 3 => 0.15f, 2 => 0.10f, 1 => 0.05f, _ => 0f };

        public static float GetValkyrieLordAerialDamageMultiplier(Player player) => GetValkyrieLordAerialDamageMultiplierByRank(GetActiveRank(player, KeyValkyrieLord));
        public static float GetValkyrieLordAerialDamageMultiplierByRank(int rank) => rank switch { 3 => 1.40f, 2 => 1.25f, 1 => 1.15f, _ => 1.00f };

        public static float GetDeepNorthFrostMitigation(Player player) => GetDeepNorthFrostMitigationByRank(GetActiveRank(player, KeyDeepNorth));
        public static float GetDeepNorthFrostMitigationByRank(int rank) => rank switch { 3 => 0.50f, 2 => 0.35f, 1 => 0.20f, _ => 0f };

        public static float GetDeepNorthArmorBonus(Player player) => GetDeepNorthArmorBonusByRank(GetActiveRank(player, KeyDeepNorth));
        public static float GetDeepNorthArmorBonusByRank(int rank)
        {
            if (rank <= 0) return 0f;
            // Returns armor only while EnvMan exists and reports cold or freezing weather;
            // otherwise every rank gives 0.
            if (EnvMan.instance != null && (EnvMan.IsFreezing() || EnvMan.IsCold()))
            {
                // The default arm covers rank 3 and any higher rank, so rank 4 also gives 35.
                return rank switch { 2 => 25f, 1 => 15f, _ => 35f };
            }
            return 0f;
        }

        /// <summary>
        /// True for any rank from 1 upward; the ranks do not change the immunity itself.
        /// </summary>
        public static bool IsAsmodeusPoisonImmune(Player player) => GetActiveRank(player, KeyAsmodeus) >= 1;
        public static float GetAsmodeusBonusPoison(Player player) => GetAsmodeusBonusPoisonByRank(GetActiveRank(player, KeyAsmodeus));
        public static float GetAsmodeusBonusPoisonByRank(int rank) => rank switch { 3 => 28f, 2 => 16f, 1 => 8f, _ => 0f };

        public static float GetSvaltBerserkerDamageMultiplier(Player player)
        {
            if (!player) return 1f;
            int rank = GetActiveRank(player, KeySvalt);
            if (rank <= 0) return 1f;
            
            // Fraction of health lost, clamped to 0..1. The max-health floor of 1 prevents
            // division by zero.
            float hpPercentLost = 1.0f - Mathf.Clamp01(player.GetHealth() / Mathf.Max(1f, player.GetMaxHealth()));
            float maxMult = GetSvaltBerserkerMaxBonusByRank(rank);
            // Example: rank 3 at 25 of 100 health gives 0.75 * 0.45 = 0.3375, a multiplier of
            // 1.3375. At full health it is 1.0.
            return 1.0f + (hpPercentLost * maxMult);
        }

        public static float GetSvaltBerserkerMaxBonusByRank(int rank) => rank switch { 3 => 0.45f, 2 => 0.30f, 1 => 0.15f, _ => 0f };

        public static float GetSvaltFoodDurationMultiplier(Player player) => GetSvaltFoodDurationMultiplierByRank(GetActiveRank(player, KeySvalt));
        public static float GetSvaltFoodDurationMultiplierByRank(int rank) => rank switch { 3 => 1.40f, 2 => 1.25f, 1 => 1.15f, _ => 1.00f };

        public static float GetVrykolathasHealOnKill(Player player) => GetVrykolathasHealOnKillByRank(GetActiveRank(player, KeyVrykolathas));
        public static float GetVrykolathasHealOnKillByRank(int rank) => rank switch { 3 => 50f, 2 => 30f, 1 => 15f, _ => 0f };

        public static float GetVrykolathasNightHealthRegenBonus(Player player) => GetVrykolathasNightHealthRegenBonusByRank(GetActiveRank(player, KeyVrykolathas));
        public static float GetVrykolathasNightHealthRegenBonusByRank(int rank)
        {
            if (rank <= 0) return 0f;
            // Applies only at night while EnvMan exists; by day every rank gives 0.
            if (EnvMan.instance != null && EnvMan.IsNight())
            {
                // As with the armor ladder, the default arm covers rank 3 and above.
                return rank switch { 2 => 1.0f, 1 => 0.5f, _ => 1.5f };
            }
            return 0f;
        }

        public static float GetSythrakLightningMitigation(Player player) => GetSythrakLightningMitigationByRank(GetActiveRank(player, KeySythrak));
        public static float GetSythrakLightningMitigationByRank(int rank) => rank switch { 3 => 0.60f, 2 => 0.40f, 1 => 0.25f, _ => 0f };

        public static float GetSythrakBonusLightning(Player player) => GetSythrakBonusLightningByRank(GetActiveRank(player, KeySythrak));
        public static float GetSythrakBonusLightningByRank(int rank) => rank switch { 3 => 40f, 2 => 24f, 1 => 12f, _ => 0f };

        /// <summary>
        /// Deadline for the shared speed result. InvalidateCache zeroes it.
        /// </summary>
        private static float s_nextSpeedCacheRefresh = 0f;
        /// <summary>
        /// The last computed speed multiplier. It is not tied to a player, so any caller within the
        /// window receives it.
        /// </summary>
        private static float s_cachedSpeedMult = 1.0f;

        public static float GetCombinedSpeedMultiplier(Player player)
        {
            if (!player) return 1.0f;
            
            float currTime = Time.time;
            // Returns the cached value for a quarter second, whichever player is asking.
            if (currTime < s_nextSpeedCacheRefresh) return s_cachedSpeedMult;
            s_nextSpeedCacheRefresh = currTime + 0.25f;
            
            float mult = 1.0f;
            
            // Eikthyr
            mult += GetEikthyrSpeedBonus(GetActiveRank(player, KeyEikthyr));
            
            // Fader Pyroclasm Swiftness
            int faderRank = GetActiveRank(player, KeyFader);
            // Fader speed uses its own inline values of 5, 8 and 12 percent rather than a rank
            // calculator.
            if (faderRank == 1) mult += 0.05f;
            else if (faderRank == 2) mult += 0.08f;
            else if (faderRank == 3) mult += 0.12f;
            
            // Fenring Lone Stalker
            if (EnvMan.instance != null && EnvMan.IsNight())
            {
                // The night test is made here; GetFenringLordNightSpeed itself returns its bonus
                // at any time of day.
                mult += GetFenringLordNightSpeed(player);
            }
            
            // Jormungandr Ocean Sailing
            if (player.InWater() || player.InLiquid() || player.GetStandingOnShip() != null)
            {
                // The ocean bonus applies while in water, in any liquid, or standing on a ship.
                mult += GetOceanSpeedBonus(player);
            }
            
            // Example: Eikthyr rank 2 (0.07), Fader rank 3 (0.12) and Fenring rank 1 at night
            // (0.05) give 1.24.
            s_cachedSpeedMult = mult;
            return mult;
        }

        // Optimized Profile Cache for Harmony Patches
        private static PlayerCombatProfile s_cachedProfile = default;
        /// <summary>
        /// Profile deadline, zeroed by InvalidateCache so the next profile read rebuilds.
        /// </summary>
        private static float s_nextProfileRefresh = 0f;
        /// <summary>
        /// Instance id of the player the cached profile belongs to.
        /// </summary>
        private static int s_profilePlayerId = 0;

        /// <summary>
        /// Value-type snapshot of rank-derived bonuses. Fields named Multiplier hold factors with a
        /// baseline of 1.0; ratios, mitigations and flat bonuses have a baseline of 0.
        /// </summary>
        public struct PlayerCombatProfile
        {
            /// <summary>
            /// Yagluth's added fire share: 0.05, 0.10 or 0.15 by rank.
            /// </summary>
            public float FireRatio;
            public float FaderPhysicalMultiplier;
            public float ElderChopMultiplier;
            public float QueenMiningMultiplier;
            public float OceanCombatMultiplier;
            public float ModerProjectileMultiplier;
            public float LoxBluntMultiplier;
            public float ValkAerialMultiplier;
            public float FenringBackstabBonus;
            public float AsmodeusPoisonBonus;
            public float SvaltBerserkerMaxBonus;
            public float SythrakLightningBonus;
            public float DraugrLifestealRatio;
            public float BonemassPhysicalMitigation;
            public float BonemassPoisonResistance;
            public bool IsAsmodeusPoisonImmune;
            public float YagluthElementalMitigation;
            public float ValkFireMitigation;
            public float SythrakLightningMitigation;
            public float DeepNorthFrostMitigation;
            /// <summary>
            /// Filled from the profile's inline ladder, which has no weather test.
            /// </summary>
            public float DeepNorthArmorBonus;
            public float LoxArmorBonus;
            public float DraugrArmorBonus;
            public float FenringFallDiscount;
            public float SeekerThornsRatio;
        }
    }
}

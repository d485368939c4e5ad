/*
 * Tracks a rank from 0 to 3 per player for each of twenty boss keys, and turns those ranks into
 * passive bonus values for the rest of the mod. ResolveBossKey first maps power names, prefab
 * names and trophy names to an internal key. Ranks are stored as one-digit strings in the player's
 * m_customData and read back through GetActiveRank, which can also grant rank 1 from the equipped
 * power or from world state. Offering trophies raises a rank: the trophies are consumed, then
 * SetBossRank writes the rank and clears the time-based caches behind GetActiveRank,
 * GetPlayerProfile and GetCombinedSpeedMultiplier, so the next call sees the new rank. The many
 * ByRank methods are fixed lookup tables shared by those readers and by GetBonusDescription.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Extensions;
using Jotunn.Utils;
using UnityEngine;
using TameMate.SoldaVia;
using System.Linq;

namespace TameMate
{
    /// <summary>
    /// Everything here is static and process-wide. The rank and profile caches each remember one
    /// player instance id at a time, and the speed cache remembers none, so calls that alternate
    /// between players rebuild or share cached values.
    /// </summary>
    public static class BossPassiveEngine
    {
        // Llaves internas de los 20 Jefes
        public const string KeyEikthyr = "Eikthyr";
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
        /// This order fixes how GetActiveRank fills its cache and how PrintAllPassivesToChat lists
        /// bosses. BuildDataKeys also walks this array, so a key left out here gets no KeyToDataKey
        /// entry and is never cached by GetActiveRank, which then reports it as rank 0.
        /// </summary>
        public static readonly string[] AllBossKeys =
        {
            KeyEikthyr, KeyElder, KeyBonemass, KeyModer, KeyYagluth, KeyQueen, KeyFader, KeyOcean,
            KeyNeckLord, KeyGreydwarfLord, KeyDraugrLord, KeyFenringLord, KeyLoxLord, KeySeekerLord, KeyValkyrieLord, KeyDeepNorth,
            KeyAsmodeus, KeySvalt, KeyVrykolathas, KeySythrak
        };

        // Mapeo de nombres de Boss Powers del core a nuestras llaves internas (o el nombre del prefab del trofeo)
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

        // Prefabs de trofeos que desbloquean/ofrecen cada jefe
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

        /// <summary>
        /// World global key names that mark each boss as beaten. IsBossDefeatedInWorld checks the
        /// value here first and then the underscore-free variant from KeyToAltGlobalKey. Keys are
        /// compared ignoring case.
        /// </summary>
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

        /// <summary>
        /// Display names used in center-screen and chat messages. GetBossName falls back to the raw
        /// key when a key is absent here.
        /// </summary>
        private static readonly Dictionary<string, string> KeyToName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { KeyEikthyr, "Eikthyr (Ágilidad del Ciervo)" },
            { KeyElder, "El Sabio (Arraigo Forestal)" },
            { KeyBonemass, "Masaósea (Carapacho de Peste)" },
            { KeyModer, "Moder (Viento Helado & Vuelo de Proyectil)" },
            { KeyYagluth, "Yagluth (Furia de los Caídos)" },
            { KeyQueen, "La Reina (Clarividencia de la Colmena)" },
            { KeyFader, "Fader (Dominio Calcinado)" },
            { KeyOcean, "Jörmungandr (Dominio Abisal de las Mareas)" },
            { KeyNeckLord, "Señor de los Cuellos (Vigor Anfibio & Vitalidad)" },
            { KeyGreydwarfLord, "Chamán Ancestral (Resonancia Silvestre & Regeneración)" },
            { KeyDraugrLord, "Caudillo Draugr (Tenacidad Cadavérica & Drenaje)" },
            { KeyFenringLord, "Señor Fenring (Acechador de las Cumbres & Salto Lupino)" },
            { KeyLoxLord, "Coloso Lox (Piel Pétrea & Firmeza Inquebrantable)" },
            { KeySeekerLord, "Soberano Buscador (Caparazón Reactivo & Evasión)" },
            { KeyValkyrieLord, "Valquiria Caída (Gracia Alada & Ascensión Ígnea)" },
            { KeyDeepNorth, "Gammeltroll Lord (Bastión Polar del Norte Profundo)" },
            { KeyAsmodeus, "Asmodeus (Ponzoña Abisal & Mordedura Tóxica)" },
            { KeySvalt, "Svålt (Furia Berserker & Vigor Voraz)" },
            { KeyVrykolathas, "Vrykolathas (Manto Vampírico & Cosecha Nocturna)" },
            { KeySythrak, "Sythrak (Terror del Trueno & Chispa Celestial)" }
        };

        /// <summary>
        /// Custom-data field name per boss; for example, Eikthyr maps to TM_BossRank_Eikthyr.
        /// Static field initializers run in textual order, so AllBossKeys, declared above, is
        /// already filled when BuildDataKeys runs.
        /// </summary>
        private static readonly Dictionary<string, string> KeyToDataKey = BuildDataKeys();
        private static Dictionary<string, string> BuildDataKeys()
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var k in AllBossKeys) d[k] = "TM_BossRank_" + k;
            return d;
        }

        /// <summary>
        /// Built from KeyToGlobalKey by deleting every underscore, so defeated_neck_lord becomes
        /// defeatednecklord. This initializer must stay below KeyToGlobalKey: static initializers
        /// run in textual order, and placed earlier it would iterate a null dictionary and throw
        /// when the class is first used.
        /// </summary>
        private static readonly Dictionary<string, string> KeyToAltGlobalKey = BuildAltGlobalKeys();
        private static Dictionary<string, string> BuildAltGlobalKeys()
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in KeyToGlobalKey) d[kvp.Key] = kvp.Value.Replace("_", "");
            return d;
        }

        /// <summary>
        /// Holds the effective rank of every key in AllBossKeys for the player whose id is in
        /// s_cachedPlayerId. GetActiveRank always rebuilds it whole and never updates it partly.
        /// </summary>
        private static Dictionary<string, int> s_activeRankCache = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Instance id of the player the rank cache belongs to; a different id in GetActiveRank
        /// forces a rebuild.
        /// </summary>
        private static int s_cachedPlayerId = 0;
        /// <summary>
        /// Time.time after which the rank cache is stale. A value of 0 makes it stale at once,
        /// which is how InvalidateCache forces a rebuild.
        /// </summary>
        private static float s_nextRankCacheRefresh = 0f;
        /// <summary>
        /// Resets only the three refresh times, not the cached ids or values. Time.time is never
        /// negative, so each cache rebuilds on its next read. SetBossRank calls this after every
        /// rank write.
        /// </summary>
        public static void InvalidateCache() { s_nextRankCacheRefresh = 0f; s_nextSpeedCacheRefresh = 0f; s_nextProfileRefresh = 0f; }

        /// <summary>
        /// Snapshot of combat values derived from ranks, built by GetPlayerProfile so that frequent
        /// callers read one struct instead of calling a getter per value. At rank 0, multiplier
        /// fields are 1.0 and bonus or mitigation fields are 0. In a default struct, however, every
        /// field is 0, including the multipliers.
        /// </summary>
        public struct PlayerCombatProfile
        {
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
            /// <summary>
            /// True from rank 1 upward; the rank does not scale it.
            /// </summary>
            public bool IsAsmodeusPoisonImmune;
            public float YagluthElementalMitigation;
            public float ValkFireMitigation;
            public float SythrakLightningMitigation;
            public float DeepNorthFrostMitigation;
            /// <summary>
            /// Filled straight from the Deep North rank (1 → 15, 2 → 25, 3 → 35, otherwise 0), with
            /// no cold-weather condition, so it can differ from GetDeepNorthArmorBonusByRank.
            /// </summary>
            public float DeepNorthArmorBonus;
            public float LoxArmorBonus;
            public float DraugrArmorBonus;
            public float FenringFallDiscount;
            public float SeekerThornsRatio;
        }

        /// <summary>
        /// State for the profile cache: owner instance id, expiry time and the last struct built.
        /// It is kept apart from the rank cache, so the two expire on their own clocks.
        /// </summary>
        private static int s_profilePlayerId = 0;
        private static float s_nextProfileRefresh = 0f;
        private static PlayerCombatProfile s_cachedProfile;

        /// <summary>
        /// Returns the cached struct when the same player asks again within half a second;
        /// otherwise it rebuilds from GetActiveRank, which has its own one-second cache. A rank
        /// change that does not go through SetBossRank can therefore take up to about 1.5 s to show
        /// here.
        /// </summary>
        public static PlayerCombatProfile GetPlayerProfile(Player player)
        {
            // A null or destroyed player gets a default struct, so callers multiplying by its
            // multiplier fields get 0, not 1.
            if (!player) return default;
            int id = player.GetInstanceID();
            float now = Time.time;
            if (id == s_profilePlayerId && now < s_nextProfileRefresh) return s_cachedProfile;
            s_profilePlayerId = id;
            // The expiry is set before the ranks are read, so the struct built below is served for
            // 0.5 s from this moment.
            s_nextProfileRefresh = now + 0.5f;

            // Only sixteen ranks are read. Eikthyr, Neck Lord, Greydwarf Lord and Vrykolathas
            // values are not in the profile and are reached only through their own getters.
            int eR = GetActiveRank(player, KeyElder);
            int bR = GetActiveRank(player, KeyBonemass);
            int mR = GetActiveRank(player, KeyModer);
            int yR = GetActiveRank(player, KeyYagluth);
            int qR = GetActiveRank(player, KeyQueen);
            int fR = GetActiveRank(player, KeyFader);
            int oR = GetActiveRank(player, KeyOcean);
            int draR = GetActiveRank(player, KeyDraugrLord);
            int fenR = GetActiveRank(player, KeyFenringLord);
            int loxR = GetActiveRank(player, KeyLoxLord);
            int seekR = GetActiveRank(player, KeySeekerLord);
            int valkR = GetActiveRank(player, KeyValkyrieLord);
            int deepR = GetActiveRank(player, KeyDeepNorth);
            int asmR = GetActiveRank(player, KeyAsmodeus);
            int svaR = GetActiveRank(player, KeySvalt);
            int sytR = GetActiveRank(player, KeySythrak);

            s_cachedProfile = new PlayerCombatProfile
            {
                FireRatio = GetYagluthBonusFireRatioByRank(yR),
                FaderPhysicalMultiplier = GetFaderPhysicalDamageMultiplierByRank(fR),
                ElderChopMultiplier = GetElderChopMultiplierByRank(eR),
                QueenMiningMultiplier = GetQueenMiningMultiplierByRank(qR),
                OceanCombatMultiplier = GetOceanCombatBonusByRank(oR),
                ModerProjectileMultiplier = GetModerProjectileMultiplierByRank(mR),
                LoxBluntMultiplier = GetLoxLordBluntDamageMultiplierByRank(loxR),
                ValkAerialMultiplier = GetValkyrieLordAerialDamageMultiplierByRank(valkR),
                FenringBackstabBonus = GetFenringLordBackstabBonusByRank(fenR),
                AsmodeusPoisonBonus = GetAsmodeusBonusPoisonByRank(asmR),
                SvaltBerserkerMaxBonus = GetSvaltBerserkerMaxBonusByRank(svaR),
                SythrakLightningBonus = GetSythrakBonusLightningByRank(sytR),
                DraugrLifestealRatio = GetDraugrLordLifestealRatioByRank(draR),
                BonemassPhysicalMitigation = GetBonemassPhysicalMitigationByRank(bR),
                BonemassPoisonResistance = GetBonemassPoisonResistanceByRank(bR),
                IsAsmodeusPoisonImmune = asmR >= 1,
                YagluthElementalMitigation = GetYagluthElementalMitigationByRank(yR),
                ValkFireMitigation = GetValkyrieLordFireMitigationByRank(valkR),
                SythrakLightningMitigation = GetSythrakLightningMitigationByRank(sytR),
                DeepNorthFrostMitigation = GetDeepNorthFrostMitigationByRank(deepR),
                DeepNorthArmorBonus = deepR == 3 ? 35f : (deepR == 2 ? 25f : (deepR == 1 ? 15f : 0f)),
                LoxArmorBonus = GetLoxLordArmorBonusByRank(loxR),
                DraugrArmorBonus = GetDraugrLordArmorBonusByRank(draR),
                FenringFallDiscount = GetFenringLordFallDamageDiscountByRank(fenR),
                SeekerThornsRatio = GetSeekerLordThornsRatioByRank(seekR)
            };
            return s_cachedProfile;
        }

        /// <summary>
        /// Maps a power name, boss name or trophy prefab to one of the twenty keys, or returns an
        /// empty string when nothing matches. An exact case-insensitive hit in PowerToKey wins.
        /// Otherwise the first PowerToKey entry, in enumeration order, whose key appears anywhere
        /// inside the input is used. Example: TrophyFader is not a key, but it contains Fader, so
        /// it resolves to Fader. Every internal key maps to itself, so resolving an already
        /// resolved key returns it unchanged.
        /// </summary>
        public static string ResolveBossKey(string powerOrBoss)
        {
            if (string.IsNullOrEmpty(powerOrBoss)) return "";
            if (PowerToKey.TryGetValue(powerOrBoss, out string key)) return key;
            
            foreach (var kvp in PowerToKey)
            {
                if (powerOrBoss.IndexOf(kvp.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                    return kvp.Value;
            }
            return "";
        }

        /// <summary>
        /// Resolves the player's current guardian power name. An empty result means either no power
        /// or a power with no mapping.
        /// </summary>
        public static string GetActiveBossKey(Player player)
        {
            if (!player) return "";
            return ResolveBossKey(player.GetGuardianPowerName());
        }

        /// <summary>
        /// Reads only the stored rank and ignores world state and the equipped power. A value whose
        /// first character is 1, 2 or 3 yields that digit without further parsing. Other strings
        /// are parsed and clamped into 1..3, so "7" gives 3. A missing field, null custom data or a
        /// non-numeric string yields 0.
        /// </summary>
        public static int GetBossRank(Player player, string bossKey)
        {
            if (!player || string.IsNullOrEmpty(bossKey)) return 0;
            // A key outside KeyToDataKey still gets a field name with the same prefix, so this
            // method and SetBossRank agree on the field for any key string.
            string dataKey = KeyToDataKey.TryGetValue(bossKey, out string dk) ? dk : ("TM_BossRank_" + bossKey);
            if (player.m_customData != null && player.m_customData.TryGetValue(dataKey, out string val) && !string.IsNullOrEmpty(val))
            {
                if (val[0] >= '1' && val[0] <= '3') return val[0] - '0';
                if (int.TryParse(val, out int r)) return Mathf.Clamp(r, 1, 3);
            }
            return 0;
        }

        public static void SetBossRank(Player player, string bossKey, int rank)
        {
            if (!player || string.IsNullOrEmpty(bossKey)) return;
            string dataKey = KeyToDataKey.TryGetValue(bossKey, out string dk) ? dk : ("TM_BossRank_" + bossKey);
            if (player.m_customData == null) player.m_customData = new Dictionary<string, string>();
            int cl = Mathf.Clamp(rank, 1, 3);
            // The rank is always written as a single digit 1, 2 or 3, so GetBossRank takes its
            // first-character path. A requested rank of 0 or below is stored as 1, and anything
            // above 3 as 3.
            player.m_customData[dataKey] = cl == 2 ? "2" : (cl == 1 ? "1" : "3");
            // Clears every refresh timer, so the next GetActiveRank, GetPlayerProfile and
            // GetCombinedSpeedMultiplier calls rebuild from the new value instead of serving the
            // old one for up to a second.
            InvalidateCache();
        }

        /// <summary>
        /// Decides whether a boss counts as beaten by passing BiomeProgression.Defeated a flag that
        /// says whether a matching world global key was found. With no ZoneSystem or an empty key,
        /// it passes false directly. Otherwise it checks the underscored global key first and then
        /// its underscore-free variant.
        /// </summary>
        public static bool IsBossDefeatedInWorld(string bossKey)
        {
            if (ZoneSystem.instance == null || string.IsNullOrEmpty(bossKey)) return BiomeProgression.Defeated(false, bossKey);
            if (KeyToGlobalKey.TryGetValue(bossKey, out string globalKey))
            {
                if (ZoneSystem.instance.GetGlobalKey(globalKey)) return BiomeProgression.Defeated(true, bossKey);
                // Second attempt with underscores removed; for example, defeated_oceanboss is also
                // tried as defeatedoceanboss.
                if (KeyToAltGlobalKey.TryGetValue(bossKey, out string altKey) && ZoneSystem.instance.GetGlobalKey(altKey)) return BiomeProgression.Defeated(true, bossKey);
            }
            return BiomeProgression.Defeated(false, bossKey);
        }

        /// <summary>
        /// Effective rank read by every bonus getter. On a rebuild, each key in AllBossKeys gets
        /// its stored rank. A key with no stored rank is raised to 1 when it equals the active
        /// power key after RevisionRuntime.VanillaActiveKey, or when
        /// RevisionRuntime.AutoRankFromWorld returns true for it. Stored ranks of 2 or 3 are never
        /// lowered. A target key outside AllBossKeys returns 0.
        /// </summary>
        public static int GetActiveRank(Player player, string targetKey)
        {
            if (!player || string.IsNullOrEmpty(targetKey)) return 0;
            int currentId = player.GetInstanceID();
            float now = Time.time;

            // The whole table is rebuilt when the asking player differs from the cached one or the
            // one-second window has passed. Between rebuilds, each call costs only a dictionary
            // lookup.
            if (currentId != s_cachedPlayerId || now >= s_nextRankCacheRefresh)
            {
                s_cachedPlayerId = currentId;
                s_nextRankCacheRefresh = now + 1.0f; // Refresca cada segundo como máximo en el cache interno

                // Computed once per rebuild, outside the loop, because it depends only on the
                // player and not on the key.
                string activeBoss = RevisionRuntime.VanillaActiveKey(GetActiveBossKey(player));
                
                foreach (var k in AllBossKeys)
                {
                    int r = GetBossRank(player, k);
                    // Only unranked bosses can get the implicit rank 1. The active-power check
                    // runs first, so AutoRankFromWorld is not called for the active boss.
                    if (r <= 0)
                    {
                        if (!string.IsNullOrEmpty(activeBoss) && string.Equals(activeBoss, k, StringComparison.OrdinalIgnoreCase))
                        {
                            r = 1;
                        }
                        else if (RevisionRuntime.AutoRankFromWorld(k))
                        {
                            r = 1;
                        }
                    }
                    s_activeRankCache[k] = r;
                }
            }

            return s_activeRankCache.TryGetValue(targetKey, out int final) ? final : 0;
        }

        /// <summary>
        /// Returns the first listed trophy prefab, which is used in messages, or an empty string
        /// when the key has no entry. The lookup ignores case.
        /// </summary>
        public static string GetPrimaryTrophyPrefab(string bossKey)
        {
            if (KeyToTrophies.TryGetValue(bossKey, out var arr) && arr != null && arr.Length > 0) return arr[0];
            return "";
        }

        /// <summary>
        /// Returns the array stored in KeyToTrophies itself, so a caller that writes into it
        /// changes the table for every later lookup. An unknown key gets a new empty array.
        /// </summary>
        public static string[] GetTrophyPrefabs(string bossKey)
        {
            return KeyToTrophies.TryGetValue(bossKey, out var arr) ? arr : new string[0];
        }

        /// <summary>
        /// A key with no display name is shown as itself.
        /// </summary>
        public static string GetBossName(string bossKey)
        {
            return KeyToName.TryGetValue(bossKey, out string n) ? n : bossKey;
        }

        // ── Progresión de Rango por Trofeos ──
        // Rango 1 -> 2: Requiere 1 Trofeo
        // Rango 2 -> 3: Requiere 2 Trofeos (Apilables)
        public static int GetTrophiesNeededForNextRank(int currentRank)
        {
            // Rank 0 also costs one trophy, because this first check covers every rank up to 1.
            // From rank 2 the step costs 2, and rank 3 or above returns 0 because no step remains.
            if (currentRank <= 1) return 1;
            if (currentRank == 2) return 2;
            return 0; // Máximo alcanzado
        }

        /// <summary>
        /// Passes every accepted prefab name for the boss, so each alternative name listed in
        /// KeyToTrophies is included in the count.
        /// </summary>
        public static int CountBossTrophies(Player player, string bossKey)
        {
            return TrophyTransactions.Count(player, GetTrophyPrefabs(bossKey));
        }

        /// <summary>
        /// Hands the full list of accepted prefabs and the amount to TrophyTransactions.Consume and
        /// returns its success flag unchanged.
        /// </summary>
        public static bool ConsumeBossTrophies(Player player, string bossKey, int amount)
        {
            var validTrophies = GetTrophyPrefabs(bossKey);
            return TrophyTransactions.Consume(player, validTrophies, amount);
        }

        /// <summary>
        /// Raises a boss rank one step in exchange for trophies and shows the outcome on screen.
        /// The order is: resolve the key, reject at rank 3, check the count, consume, then write
        /// the rank, so a failed consume leaves the rank untouched. The start rank comes from
        /// GetActiveRank, so an implicit rank 1 counts. Example: with no stored rank but the boss's
        /// power active, the current rank is 1, the target is 2 and 1 trophy is needed. From rank
        /// 2, the target is 3 and 2 trophies are needed.
        /// </summary>
        public static bool TryOfferTrophyForUpgrade(Player player, string bossKey)
        {
            // The argument may be a power or trophy name and is replaced by the internal key
            // before any other use. An unrecognized name makes the method return false with no
            // message.
            bossKey = ResolveBossKey(bossKey);
            
            if (player == null || string.IsNullOrEmpty(bossKey)) return false;

            int currentRank = GetActiveRank(player, bossKey);
            
            if (currentRank >= 3)
            {
                player.Message(MessageHud.MessageType.Center,
                    $"<color=#FFD700>👑 {GetBossName(bossKey)} ya ha alcanzado la Maestría Suprema (Rango 3/3).</color>");
                return false;
            }

            // Rank 0 and below go to 1 and other ranks step up by one, so the target here is
            // always 1, 2 or 3.
            int targetRank = (currentRank <= 0) ? 1 : (currentRank + 1);
            int needed = GetTrophiesNeededForNextRank(currentRank);
            int have = CountBossTrophies(player, bossKey);

            string primaryTrophy = GetPrimaryTrophyPrefab(bossKey);

            // When the count is short, nothing is consumed; the message reports the number needed,
            // the target rank and the current count.
            if (have < needed)
            {
                // Falls back to the raw prefab name when Localization has no instance or Localize
                // returns null.
                string trophyName = Localization.instance?.Localize("" + TrophyTransactions.SharedName(primaryTrophy)) ?? primaryTrophy;
                player.Message(MessageHud.MessageType.Center,
                    $"<color=#FF7777>Requiere {needed}x {trophyName} para consagrar Rango {targetRank}/3 (Tienes {have}).</color>");
                return false;
            }

            // Consumir los trofeos requeridos
            bool consumed = ConsumeBossTrophies(player, bossKey, needed);
            // This method shows no message when consumption fails; it only returns false.
            if (!consumed) return false;

            // Promover de Rango
            SetBossRank(player, bossKey, targetRank);
            // Runs after SetBossRank has cleared the caches, so any GetActiveRank call made from
            // here returns the new rank.
            PassiveGuide.OnConsecrated(player, bossKey);

            // Efectos cinematográficos: vfx_draugr_spawn o fx_crit
            Vector3 pos = player.transform.position + Vector3.up * 1.2f;
            // The second prefab name is tried when the first lookup gives null. With no ZNetScene
            // both lookups are null and no effect is spawned. The effect appears 1.2 units above
            // the player.
            GameObject vfx = ZNetScene.instance?.GetPrefab("vfx_draugr_spawn") ?? ZNetScene.instance?.GetPrefab("fx_crit");
            if (vfx) UnityEngine.Object.Instantiate(vfx, pos, Quaternion.identity);

            string successMsg = $"<color=#FFD700>👑 ¡PACTO CONSAGRADO!\n{GetBossName(bossKey)} ha ascendido a Rango {targetRank}/3.</color>";
            player.Message(MessageHud.MessageType.Center, successMsg);
            Plugin.Log?.LogInfo($"Jugador {player.GetPlayerName()} consagró {bossKey} a Rango {targetRank}.");
            
            return true;
        }

        /// <summary>
        /// Entry point for the chat command. Unlike TryOfferTrophyForUpgrade, it tells the player
        /// when a name is not recognized. The key is resolved again inside
        /// TryOfferTrophyForUpgrade, which returns the same key because every internal key maps to
        /// itself.
        /// </summary>
        public static void TryOfferViaCommand(Player player, string query)
        {
            if (!player) return;
            string key = ResolveBossKey(query);
            if (string.IsNullOrEmpty(key))
            {
                player.Message(MessageHud.MessageType.Center, $"<color=#FF8888>Jefe no reconocido: '{query}'. Escribe /pactos para ver la lista.</color>");
                return;
            }
            TryOfferTrophyForUpgrade(player, key);
        }

        /// <summary>
        /// Sends one center header, then one top-left message per boss in AllBossKeys order, twenty
        /// in all. Each message combines the active-rank state, the display name and the
        /// GetBonusDescription text for that rank. The twenty rank reads are served from the rank
        /// cache.
        /// </summary>
        public static void PrintAllPassivesToChat(Player player)
        {
            if (!player) return;
            player.Message(MessageHud.MessageType.Center, "<color=#FFD700>📜 --- CÓDICE DE BENDICIONES Y PACTOS DE JEFES --- 📜\n(Revisa la ventana de mensajes/chat para el desglose completo)</color>");
            foreach (var k in AllBossKeys)
            {
                int r = GetActiveRank(player, k);
                string name = GetBossName(k);
                string state = (r > 0) ? $"<color=#55FF88>[ACTIVO - RANGO {r}/3]</color>" : "<color=#888888>[BLOQUEADO - Derrota al jefe u ofrenda su trofeo]</color>";
                string desc = GetBonusDescription(k, r);
                string line = state + $" <b>{name}</b>\n  ↳ {desc}";
                player.Message(MessageHud.MessageType.TopLeft, line);
            }
        }

        /// <summary>
        /// Builds the readable bonus text from the same ByRank tables the game logic uses, so
        /// retuning a table also changes the text. The switch matches the constants exactly and
        /// case-sensitively, unlike the dictionaries, so a differently cased key falls through to
        /// the default text. Multipliers are shown as (value − 1) × 100 rounded, so Elder rank 2
        /// (1.40) shows +40%; ratios are shown as value × 100.
        /// </summary>
        public static string GetBonusDescription(string bossKey, int rank)
        {
            if (rank <= 0) return "Poder latente sin consagrar.";

            switch (bossKey)
            {
                case KeyEikthyr:
                    return $"-{Mathf.RoundToInt(GetEikthyrStaminaDiscountByRank(rank) * 100)}% estamina en correr/saltar | +{Mathf.RoundToInt(GetEikthyrSpeedBonus(rank) * 100)}% velocidad a pie";
                case KeyElder:
                    return $"+{Mathf.RoundToInt((GetElderChopMultiplierByRank(rank) - 1.0f) * 100)}% daño al talar madera y daño forestal";
                case KeyBonemass:
                    return $"-{Mathf.RoundToInt(GetBonemassPhysicalMitigationByRank(rank) * 100)}% daño físico | -{Mathf.RoundToInt(GetBonemassPoisonResistanceByRank(rank) * 100)}% daño de veneno";
                case KeyModer:
                    return $"+{Mathf.RoundToInt((GetModerProjectileMultiplierByRank(rank) - 1.0f) * 100)}% daño de arcos y proyectiles | -{Mathf.RoundToInt(GetModerBowStaminaDiscountByRank(rank) * 100)}% estamina de arco | Viento favorable";
                case KeyYagluth:
                    return $"-{Mathf.RoundToInt(GetYagluthElementalMitigationByRank(rank) * 100)}% daño elemental (fuego/hielo/rayo) | +{Mathf.RoundToInt(GetYagluthBonusFireRatioByRank(rank) * 100)}% daño de fuego en ataques";
                case KeyQueen:
                    return $"+{Mathf.RoundToInt((GetQueenMiningMultiplierByRank(rank) - 1.0f) * 100)}% daño de minería | +{Mathf.RoundToInt((GetQueenEitrRegenMultiplierByRank(rank) - 1.0f) * 100)}% regeneración de Eitr (magia)";
                case KeyFader:
                    // Carry weight is printed as the raw float, so rank 1 shows +80kg.
                    return $"+{GetFaderCarryWeightBonusByRank(rank)}kg carga máxima | +{Mathf.RoundToInt((GetFaderPhysicalDamageMultiplierByRank(rank) - 1.0f) * 100)}% daño físico";
                case KeyOcean:
                    return $"-{Mathf.RoundToInt(GetOceanSwimStaminaDiscountByRank(rank) * 100)}% estamina de nado | +{Mathf.RoundToInt(GetOceanSpeedBonusByRank(rank) * 100)}% velocidad marítima/nado | +{Mathf.RoundToInt((GetOceanCombatBonusByRank(rank) - 1.0f) * 100)}% daño acuático/lluvia";
                case KeyNeckLord:
                    return $"+{Mathf.RoundToInt(GetNeckLordHealthRegenBonusByRank(rank) * 100)}% regeneración de salud | -{Mathf.RoundToInt(GetNeckLordWetStaminaDiscountByRank(rank) * 100)}% penalización de estamina mojado";
                case KeyGreydwarfLord:
                    // Healing is an absolute amount printed with one decimal, so rank 1 shows +0.5
                    // HP/seg.
                    return $"+{GetGreydwarfLordPassiveHealingByRank(rank):F1} HP/seg curación constante | +{Mathf.RoundToInt(GetGreydwarfLordStaminaRegenByRank(rank) * 100)}% regeneración de estamina";
                case KeyDraugrLord:
                    return $"+{Mathf.RoundToInt(GetDraugrLordLifestealRatioByRank(rank) * 100)}% drenaje de vida en impactos | +{GetDraugrLordArmorBonusByRank(rank)} armadura cadavérica";
                case KeyFenringLord:
                    return $"+{Mathf.RoundToInt(GetFenringLordBackstabBonusByRank(rank) * 100)}% daño por la espalda/sigilo | -{Mathf.RoundToInt(GetFenringLordFallDamageDiscountByRank(rank) * 100)}% daño por caída | +{Mathf.RoundToInt(GetFenringLordNightSpeedByRank(rank) * 100)}% velocidad nocturna";
                case KeyLoxLord:
                    return $"+{GetLoxLordArmorBonusByRank(rank)} armadura natural | +{Mathf.RoundToInt(GetLoxLordStaggerThresholdBonusByRank(rank) * 100)}% umbral de tambaleo | +{Mathf.RoundToInt((GetLoxLordBluntDamageMultiplierByRank(rank) - 1.0f) * 100)}% daño contundente";
                case KeySeekerLord:
                    return $"+{Mathf.RoundToInt(GetSeekerLordThornsRatioByRank(rank) * 100)}% daño reflejado al bloquear (espinas) | -{Mathf.RoundToInt(GetSeekerLordDodgeStaminaDiscountByRank(rank) * 100)}% estamina esquivar";
                case KeyValkyrieLord:
                    return $"-{Mathf.RoundToInt(GetValkyrieLordFireMitigationByRank(rank) * 100)}% daño por fuego/lava | +{Mathf.RoundToInt(GetValkyrieLordAttackSpeedBonusByRank(rank) * 100)}% velocidad de ataque | +{Mathf.RoundToInt((GetValkyrieLordAerialDamageMultiplierByRank(rank) - 1.0f) * 100)}% daño aéreo";
                case KeyDeepNorth:
                    // The armor figure comes from the weather-dependent table, so outside cold or
                    // freezing weather this line shows +0.
                    return $"-{Mathf.RoundToInt(GetDeepNorthFrostMitigationByRank(rank) * 100)}% daño por frío/escarcha | +{GetDeepNorthArmorBonusByRank(rank)} armadura polar en clima gélido";
                case KeyAsmodeus:
                    return $"Inmunidad absoluta al veneno | +{GetAsmodeusBonusPoisonByRank(rank)} daño de veneno prolongado en todos tus ataques físicos";
                case KeySvalt:
                    return $"Hasta +{Mathf.RoundToInt(GetSvaltBerserkerMaxBonusByRank(rank) * 100)}% daño berserker con poca vida | +{Mathf.RoundToInt((GetSvaltFoodDurationMultiplierByRank(rank) - 1.0f) * 100)}% duración de comida";
                case KeyVrykolathas:
                    // Night regeneration is 0 during the day, so this text shows +0% for it then.
                    return $"+{GetVrykolathasHealOnKillByRank(rank)} HP instantáneos al matar a cualquier enemigo | +{Mathf.RoundToInt(GetVrykolathasNightHealthRegenBonusByRank(rank) * 100)}% regeneración de salud nocturna";
                case KeySythrak:
                    return $"-{Mathf.RoundToInt(GetSythrakLightningMitigationByRank(rank) * 100)}% daño de rayo | +{GetSythrakBonusLightningByRank(rank)} daño de rayo adicional en ataques";
                default: return "Poder activo de Rango " + rank;
            }
        }

        // Métodos puente públicos y directos
        public static float GetEikthyrStaminaDiscount(Player p) => GetEikthyrStaminaDiscountByRank(GetActiveRank(p, KeyEikthyr));
        /// <summary>
        /// In these switch tables, any rank other than 1, 2 or 3 falls to the default branch, which
        /// returns the no-bonus value: 0 for discounts and bonuses, 1.0 for multipliers. Each
        /// Player overload reads its rank through GetActiveRank.
        /// </summary>
        public static float GetEikthyrStaminaDiscountByRank(int rank) { switch (rank) { case 3: return 0.25f; case 2: return 0.18f; case 1: return 0.12f; default: return 0.0f; } }
        /// <summary>
        /// Takes a rank, not a player, even though its name lacks the ByRank suffix;
        /// GetCombinedSpeedMultiplier and GetBonusDescription both pass a rank.
        /// </summary>
        public static float GetEikthyrSpeedBonus(int rank) { switch (rank) { case 3: return 0.10f; case 2: return 0.07f; case 1: return 0.04f; default: return 0.0f; } }

        public static float GetElderChopMultiplier(Player p) => GetElderChopMultiplierByRank(GetActiveRank(p, KeyElder));
        public static float GetElderChopMultiplierByRank(int rank) { switch (rank) { case 3: return 1.60f; case 2: return 1.40f; case 1: return 1.25f; default: return 1.0f; } }

        public static float GetBonemassPhysicalMitigation(Player p) => GetBonemassPhysicalMitigationByRank(GetActiveRank(p, KeyBonemass));
        public static float GetBonemassPhysicalMitigationByRank(int rank) { switch (rank) { case 3: return 0.20f; case 2: return 0.14f; case 1: return 0.08f; default: return 0.0f; } }
        public static float GetBonemassPoisonResistance(Player p) => GetBonemassPoisonResistanceByRank(GetActiveRank(p, KeyBonemass));
        public static float GetBonemassPoisonResistanceByRank(int rank) { switch (rank) { case 3: return 0.40f; case 2: return 0.25f; case 1: return 0.15f; default: return 0.0f; } }

        public static float GetModerBowStaminaDiscount(Player p) => GetModerBowStaminaDiscountByRank(GetActiveRank(p, KeyModer));
        public static float GetModerBowStaminaDiscountByRank(int rank) { switch (rank) { case 3: return 0.30f; case 2: return 0.20f; case 1: return 0.12f; default: return 0.0f; } }
        public static float GetModerProjectileMultiplier(Player p) => GetModerProjectileMultiplierByRank(GetActiveRank(p, KeyModer));
        public static float GetModerProjectileMultiplierByRank(int rank) { switch (rank) { case 3: return 1.22f; case 2: return 1.15f; case 1: return 1.08f; default: return 1.0f; } }

        public static float GetYagluthElementalMitigation(Player p) => GetYagluthElementalMitigationByRank(GetActiveRank(p, KeyYagluth));
        public static float GetYagluthElementalMitigationByRank(int rank) { switch (rank) { case 3: return 0.25f; case 2: return 0.18f; case 1: return 0.10f; default: return 0.0f; } }
        public static float GetYagluthBonusFireRatio(Player p) => GetYagluthBonusFireRatioByRank(GetActiveRank(p, KeyYagluth));
        public static float GetYagluthBonusFireRatioByRank(int rank) { switch (rank) { case 3: return 0.15f; case 2: return 0.10f; case 1: return 0.05f; default: return 0.0f; } }

        public static float GetQueenMiningMultiplier(Player p) => GetQueenMiningMultiplierByRank(GetActiveRank(p, KeyQueen));
        public static float GetQueenMiningMultiplierByRank(int rank) { switch (rank) { case 3: return 1.60f; case 2: return 1.40f; case 1: return 1.25f; default: return 1.0f; } }
        public static float GetQueenEitrRegenMultiplier(Player p) => GetQueenEitrRegenMultiplierByRank(GetActiveRank(p, KeyQueen));
        public static float GetQueenEitrRegenMultiplierByRank(int rank) { switch (rank) { case 3: return 1.35f; case 2: return 1.25f; case 1: return 1.15f; default: return 1.0f; } }

        public static float GetFaderCarryWeightBonus(Player p) => GetFaderCarryWeightBonusByRank(GetActiveRank(p, KeyFader));
        public static float GetFaderCarryWeightBonusByRank(int rank) { switch (rank) { case 3: return 200f; case 2: return 140f; case 1: return 80f; default: return 0f; } }
        public static float GetFaderPhysicalDamageMultiplier(Player p) => GetFaderPhysicalDamageMultiplierByRank(GetActiveRank(p, KeyFader));
        public static float GetFaderPhysicalDamageMultiplierByRank(int rank) { switch (rank) { case 3: return 1.15f; case 2: return 1.10f; case 1: return 1.05f; default: return 1.0f; } }

        public static float GetOceanSwimStaminaDiscount(Player p) => GetOceanSwimStaminaDiscountByRank(GetActiveRank(p, KeyOcean));
        /// <summary>
        /// Rank 3 returns 1.0, a full discount, which the description shows as -100% swim stamina.
        /// </summary>
        public static float GetOceanSwimStaminaDiscountByRank(int rank) { switch (rank) { case 3: return 1.0f; case 2: return 0.6f; case 1: return 0.35f; default: return 0f; } }
        public static float GetOceanSpeedBonus(Player p) => GetOceanSpeedBonusByRank(GetActiveRank(p, KeyOcean));
        public static float GetOceanSpeedBonusByRank(int rank) { switch (rank) { case 3: return 0.40f; case 2: return 0.25f; case 1: return 0.15f; default: return 0f; } }
        public static float GetOceanCombatBonus(Player p) => GetOceanCombatBonusByRank(GetActiveRank(p, KeyOcean));
        public static float GetOceanCombatBonusByRank(int rank) { switch (rank) { case 3: return 1.25f; case 2: return 1.18f; case 1: return 1.10f; default: return 1.0f; } }

        public static float GetNeckLordHealthRegenBonus(Player p) => GetNeckLordHealthRegenBonusByRank(GetActiveRank(p, KeyNeckLord));
        public static float GetNeckLordHealthRegenBonusByRank(int rank) { switch (rank) { case 3: return 0.35f; case 2: return 0.20f; case 1: return 0.10f; default: return 0f; } }
        public static float GetNeckLordWetStaminaDiscount(Player p) => GetNeckLordWetStaminaDiscountByRank(GetActiveRank(p, KeyNeckLord));
        /// <summary>
        /// Rank 3 returns 1.0, so the description shows the wet stamina penalty as fully removed at
        /// -100%.
        /// </summary>
        public static float GetNeckLordWetStaminaDiscountByRank(int rank) { switch (rank) { case 3: return 1.0f; case 2: return 0.6f; case 1: return 0.3f; default: return 0f; } }

        public static float GetGreydwarfLordPassiveHealing(Player p) => GetGreydwarfLordPassiveHealingByRank(GetActiveRank(p, KeyGreydwarfLord));
        public static float GetGreydwarfLordPassiveHealingByRank(int rank) { switch (rank) { case 3: return 2.0f; case 2: return 1.0f; case 1: return 0.5f; default: return 0f; } }
        public static float GetGreydwarfLordStaminaRegen(Player p) => GetGreydwarfLordStaminaRegenByRank(GetActiveRank(p, KeyGreydwarfLord));
        public static float GetGreydwarfLordStaminaRegenByRank(int rank) { switch (rank) { case 3: return 0.20f; case 2: return 0.14f; case 1: return 0.08f; default: return 0f; } }

        public static float GetDraugrLordLifestealRatio(Player p) => GetDraugrLordLifestealRatioByRank(GetActiveRank(p, KeyDraugrLord));
        public static float GetDraugrLordLifestealRatioByRank(int rank) { switch (rank) { case 3: return 0.10f; case 2: return 0.06f; case 1: return 0.03f; default: return 0f; } }
        public static float GetDraugrLordArmorBonus(Player p) => GetDraugrLordArmorBonusByRank(GetActiveRank(p, KeyDraugrLord));
        public static float GetDraugrLordArmorBonusByRank(int rank) { switch (rank) { case 3: return 15f; case 2: return 10f; case 1: return 5f; default: return 0f; } }

        public static float GetFenringLordBackstabBonus(Player p) => GetFenringLordBackstabBonusByRank(GetActiveRank(p, KeyFenringLord));
        public static float GetFenringLordBackstabBonusByRank(int rank) { switch (rank) { case 3: return 0.50f; case 2: return 0.35f; case 1: return 0.20f; default: return 0f; } }
        public static float GetFenringLordFallDamageDiscount(Player p) => GetFenringLordFallDamageDiscountByRank(GetActiveRank(p, KeyFenringLord));
        public static float GetFenringLordFallDamageDiscountByRank(int rank) { switch (rank) { case 3: return 0.80f; case 2: return 0.50f; case 1: return 0.25f; default: return 0f; } }
        public static float GetFenringLordNightSpeed(Player p) => GetFenringLordNightSpeedByRank(GetActiveRank(p, KeyFenringLord));
        public static float GetFenringLordNightSpeedByRank(int rank) { switch (rank) { case 3: return 0.15f; case 2: return 0.10f; case 1: return 0.05f; default: return 0f; } }

        public static float GetLoxLordArmorBonus(Player p) => GetLoxLordArmorBonusByRank(GetActiveRank(p, KeyLoxLord));
        public static float GetLoxLordArmorBonusByRank(int rank) { switch (rank) { case 3: return 20f; case 2: return 12f; case 1: return 6f; default: return 0f; } }
        public static float GetLoxLordStaggerThresholdBonus(Player p) => GetLoxLordStaggerThresholdBonusByRank(GetActiveRank(p, KeyLoxLord));
        public static float GetLoxLordStaggerThresholdBonusByRank(int rank) { switch (rank) { case 3: return 0.50f; case 2: return 0.35f; case 1: return 0.20f; default: return 0f; } }
        public static float GetLoxLordBluntDamageMultiplier(Player p) => GetLoxLordBluntDamageMultiplierByRank(GetActiveRank(p, KeyLoxLord));
        public static float GetLoxLordBluntDamageMultiplierByRank(int rank) { switch (rank) { case 3: return 1.18f; case 2: return 1.12f; case 1: return 1.06f; default: return 1.0f; } }

        public static float GetSeekerLordThornsRatio(Player p) => GetSeekerLordThornsRatioByRank(GetActiveRank(p, KeySeekerLord));
        public static float GetSeekerLordThornsRatioByRank(int rank) { switch (rank) { case 3: return 0.50f; case 2: return 0.35f; case 1: return 0.20f; default: return 0f; } }
        public static float GetSeekerLordDodgeStaminaDiscount(Player p) => GetSeekerLordDodgeStaminaDiscountByRank(GetActiveRank(p, KeySeekerLord));
        public static float GetSeekerLordDodgeStaminaDiscountByRank(int rank) { switch (rank) { case 3: return 0.35f; case 2: return 0.25f; case 1: return 0.15f; default: return 0f; } }

        public static float GetValkyrieLordFireMitigation(Player p) => GetValkyrieLordFireMitigationByRank(GetActiveRank(p, KeyValkyrieLord));
        public static float GetValkyrieLordFireMitigationByRank(int rank) { switch (rank) { case 3: return 0.40f; case 2: return 0.25f; case 1: return 0.15f; default: return 0f; } }
        public static float GetValkyrieLordAttackSpeedBonus(Player p) => GetValkyrieLordAttackSpeedBonusByRank(GetActiveRank(p, KeyValkyrieLord));
        public static float GetValkyrieLordAttackSpeedBonusByRank(int rank) { switch (rank) { case 3: return 0.15f; case 2: return 0.10f; case 1: return 0.05f; default: return 0f; } }
        public static float GetValkyrieLordAerialDamageMultiplier(Player p) => GetValkyrieLordAerialDamageMultiplierByRank(GetActiveRank(p, KeyValkyrieLord));
        public static float GetValkyrieLordAerialDamageMultiplierByRank(int rank) { switch (rank) { case 3: return 1.40f; case 2: return 1.25f; case 1: return 1.15f; default: return 1.0f; } }

        public static float GetDeepNorthFrostMitigation(Player p) => GetDeepNorthFrostMitigationByRank(GetActiveRank(p, KeyDeepNorth));
        public static float GetDeepNorthFrostMitigationByRank(int rank) { switch (rank) { case 3: return 0.50f; case 2: return 0.35f; case 1: return 0.20f; default: return 0f; } }
        public static float GetDeepNorthArmorBonus(Player p) => GetDeepNorthArmorBonusByRank(GetActiveRank(p, KeyDeepNorth));
        /// <summary>
        /// Returns armor only while EnvMan reports cold or freezing weather. With no EnvMan
        /// instance or in milder weather it returns 0 even at rank 3. Here any rank above 2 takes
        /// the default branch and gets 35, unlike the plain tables, where unknown ranks get 0.
        /// </summary>
        public static float GetDeepNorthArmorBonusByRank(int rank)
        {
            if (rank <= 0) return 0f;
            if (EnvMan.instance != null)
            {
                if (EnvMan.IsFreezing() || EnvMan.IsCold())
                {
                    switch (rank) { case 2: return 25f; case 1: return 15f; default: return 35f; }
                }
            }
            return 0f;
        }

        /// <summary>
        /// Immunity is on at every rank from 1; the rank scales only the bonus poison damage.
        /// </summary>
        public static bool IsAsmodeusPoisonImmune(Player p) => GetActiveRank(p, KeyAsmodeus) >= 1;
        public static float GetAsmodeusBonusPoison(Player p) => GetAsmodeusBonusPoisonByRank(GetActiveRank(p, KeyAsmodeus));
        public static float GetAsmodeusBonusPoisonByRank(int rank) { switch (rank) { case 3: return 28f; case 2: return 16f; case 1: return 8f; default: return 0f; } }

        /// <summary>
        /// Damage multiplier that grows linearly as health drops. Example: 25 of 100 HP at rank 2
        /// gives a ratio of 0.75 and a result of 1 + 0.75 × 0.30 = 1.225. At full health it is 1.0,
        /// and health above maximum clamps the ratio to 0. Max(1, maxHealth) keeps a zero maximum
        /// from dividing by zero.
        /// </summary>
        public static float GetSvaltBerserkerDamageMultiplier(Player player)
        {
            if (!player) return 1f;
            int rank = GetActiveRank(player, KeySvalt);
            if (rank <= 0) return 1f;
            float healthPct = player.GetHealth() / Mathf.Max(1f, player.GetMaxHealth());
            float ratioBerserker = Mathf.Clamp01(1f - healthPct);
            float maxBonus = GetSvaltBerserkerMaxBonusByRank(rank);
            return 1.0f + (ratioBerserker * maxBonus);
        }
        public static float GetSvaltBerserkerMaxBonusByRank(int rank) { switch (rank) { case 3: return 0.45f; case 2: return 0.30f; case 1: return 0.15f; default: return 0f; } }
        public static float GetSvaltFoodDurationMultiplier(Player p) => GetSvaltFoodDurationMultiplierByRank(GetActiveRank(p, KeySvalt));
        public static float GetSvaltFoodDurationMultiplierByRank(int rank) { switch (rank) { case 3: return 1.40f; case 2: return 1.25f; case 1: return 1.15f; default: return 1.0f; } }

        public static float GetVrykolathasHealOnKill(Player p) => GetVrykolathasHealOnKillByRank(GetActiveRank(p, KeyVrykolathas));
        public static float GetVrykolathasHealOnKillByRank(int rank) { switch (rank) { case 3: return 50f; case 2: return 30f; case 1: return 15f; default: return 0f; } }
        public static float GetVrykolathasNightHealthRegenBonus(Player p) => GetVrykolathasNightHealthRegenBonusByRank(GetActiveRank(p, KeyVrykolathas));
        /// <summary>
        /// Applies only at night according to EnvMan; in daytime, or with no EnvMan, it is 0. As in
        /// the Deep North armor table, ranks above 2 use the default branch, here 1.5.
        /// </summary>
        public static float GetVrykolathasNightHealthRegenBonusByRank(int rank)
        {
            if (rank <= 0) return 0f;
            if (EnvMan.instance != null && EnvMan.IsNight())
            {
                switch (rank) { case 2: return 1.0f; case 1: return 0.5f; default: return 1.50f; }
            }
            return 0f;
        }

        public static float GetSythrakLightningMitigation(Player p) => GetSythrakLightningMitigationByRank(GetActiveRank(p, KeySythrak));
        public static float GetSythrakLightningMitigationByRank(int rank) { switch (rank) { case 3: return 0.60f; case 2: return 0.40f; case 1: return 0.25f; default: return 0f; } }
        public static float GetSythrakBonusLightning(Player p) => GetSythrakBonusLightningByRank(GetActiveRank(p, KeySythrak));
        public static float GetSythrakBonusLightningByRank(int rank) { switch (rank) { case 3: return 40f; case 2: return 24f; case 1: return 12f; default: return 0f; } }

        /// <summary>
        /// Speed cache: expiry time and the last combined multiplier. Neither records which player
        /// it was built for, so any player asking within the 0.25 s window gets the value computed
        /// for whoever asked last.
        /// </summary>
        private static float s_nextSpeedCacheRefresh = 0f;
        private static float s_cachedSpeedMult = 1f;

        /// <summary>
        /// Adds speed bonuses to a base of 1.0: Eikthyr by rank, Fader from its own inline values,
        /// Fenring only at night, and Ocean only while in water or liquid or standing on a ship.
        /// Example: Eikthyr rank 2 (0.07), Fader rank 3 (0.12) and Fenring rank 1 at night (0.05),
        /// on land, give 1.24.
        /// </summary>
        public static float GetCombinedSpeedMultiplier(Player player)
        {
            if (!player) return 1f;
            float now = Time.time;
            if (now < s_nextSpeedCacheRefresh) return s_cachedSpeedMult;
            s_nextSpeedCacheRefresh = now + 0.25f;

            float mult = 1.0f;
            int eR = GetActiveRank(player, KeyEikthyr);
            mult += GetEikthyrSpeedBonus(eR);

            int fR = GetActiveRank(player, KeyFader);
            // The Fader speed values are written inline here and appear in no ByRank table, so
            // GetBonusDescription does not mention them.
            if (fR == 1) mult += 0.05f; else if (fR == 2) mult += 0.08f; else if (fR == 3) mult += 0.12f;

            if (EnvMan.instance != null && EnvMan.IsNight()) mult += GetFenringLordNightSpeed(player);
            // The Ocean bonus goes through the Player overload and so through GetActiveRank again;
            // that read is served from the rank cache, not from custom data.
            if (player.InWater() || player.InLiquid() || player.GetStandingOnShip() != null) mult += GetOceanSpeedBonus(player);

            s_cachedSpeedMult = mult;
            return mult;
        }
    }
}

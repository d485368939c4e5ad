/*
 * Keeps each companion's progress, orders and timed effects as fields on its network object, each
 * under a key hashed from a fixed name. Every read goes through Zdo, falls back to a default when
 * there is no network object, and clamps the stored value to a range. The health stat alone is
 * cached per character for 1.5 s, and SpendPoint drops that entry so a spent point shows at once.
 * Buffs and recovery are stored as absolute expiry times in milliseconds and compared with NowMs.
 * AddXp raises the level and grants one point per level gained.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace TameMate
{
    /// <summary>
    /// Persistencia y stats de compañeros en campos propios del ZDO.
    /// </summary>
    internal static class CompanionState
    {
        // El acceso a ZDO usa la FieldRef del campo privado m_nview de Character.
        private static readonly AccessTools.FieldRef<Character, ZNetView> CharNetView =
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

        /// <summary>
        /// GetStableHashCode turns each name into the same int on every run and client, so these
        /// ints work as field keys of the shared ZDO.
        /// </summary>
        internal static readonly int LevelKey = "tm_level".GetStableHashCode();
        internal static readonly int XpKey = "tm_xp".GetStableHashCode();
        internal static readonly int PointsKey = "tm_points".GetStableHashCode();
        internal static readonly int OwnerKey = "tm_owner".GetStableHashCode();
        internal static readonly int GroupKey = "tm_group".GetStableHashCode();
        internal static readonly int OrderKey = "tm_order".GetStableHashCode();
        internal static readonly int StanceKey = "tm_stance".GetStableHashCode();
        internal static readonly int TargetKey = "tm_target".GetStableHashCode();
        internal static readonly int HomeKey = "tm_home".GetStableHashCode();
        internal static readonly int RecoverUntilKey = "tm_recover_until".GetStableHashCode();
        internal static readonly int PatrolLegKey = "tm_patrol_leg".GetStableHashCode();
        internal static readonly int FormationKey = "tm_formation".GetStableHashCode();
        internal static readonly int FollowDistanceKey = "tm_follow_distance".GetStableHashCode();
        internal static readonly int CommandActiveKey = "tm_command_active".GetStableHashCode();
        // Cache corto (1.5 s) para CompanionStat.Health. Los demás stats se siguen leyendo
        // siempre desde el ZDO.
        private struct HealthStatCacheEntry { public int Value; public float Expiry; }
        /// <summary>
        /// Keyed by the Unity instance ID of the Character; each entry keeps the value read and the
        /// Time.time at which it expires.
        /// </summary>
        private static readonly Dictionary<int, HealthStatCacheEntry> s_healthStatCache = new Dictionary<int, HealthStatCacheEntry>(64);
        internal static readonly int HealthKey = "tm_stat_health".GetStableHashCode();
        internal static readonly int StaminaKey = "tm_stat_stamina".GetStableHashCode();
        internal static readonly int DamageKey = "tm_stat_damage".GetStableHashCode();
        internal static readonly int DefenseKey = "tm_stat_defense".GetStableHashCode();
        internal static readonly int SpeedKey = "tm_stat_speed".GetStableHashCode();
        internal static readonly int FoodKey = "tm_stat_food".GetStableHashCode();
        internal static readonly int TierOverrideKey = "tm_tier_override".GetStableHashCode();
        internal static readonly int NecroFuryKey = "tm_buff_necro_fury".GetStableHashCode();
        internal static readonly int SpectralVeilKey = "tm_buff_spectral_veil".GetStableHashCode();

        // Usa el campo m_nview del Character y, si está vacío, su componente ZNetView.
        internal static ZNetView NetView(Character c)
        {
            if (!c) return null;
            // The private m_nview field is read first; the GetComponent lookup is used only when
            // that field is unset.
            var nv = CharNetView(c);
            return nv ? nv : c.GetComponent<ZNetView>();
        }

        internal static ZDO Zdo(Character c)
        {
            var nv = NetView(c);
            // Returns null when there is no net view or it is not valid, and every reader below
            // then falls back to its default.
            return nv && nv.IsValid() ? nv.GetZDO() : null;
        }

        private const int MaxTierOverride = 11;

        internal static int TierOverride(Character c)
        {
            // A missing ZDO or an unset key gives 0; stored values are clamped to 0..11.
            return Mathf.Clamp(Zdo(c)?.GetInt(TierOverrideKey) ?? 0, 0, MaxTierOverride);
        }

        internal static void SetTierOverride(Character c, int tier)
        {
            var z = Zdo(c);
            if (z == null) return;
            var nv = NetView(c);
            // Ownership is claimed before writing, and InvalidateTier runs after the write so the
            // next tier lookup reads the new value.
            if (nv != null && !nv.IsOwner()) nv.ClaimOwnership();
            z.Set(TierOverrideKey, Mathf.Clamp(tier, 0, MaxTierOverride), false);
            // El tier está cacheado: se invalida tras el cambio.
            SupremeTierEngine.InvalidateTier(c);
        }

        internal static bool HasNecroFury(Character c)
        {
            // The key holds an expiry in milliseconds, so the buff is active only while that time
            // is later than now; an unset key reads 0 and means inactive.
            return (Zdo(c)?.GetLong(NecroFuryKey) ?? 0L) > NowMs();
        }

        internal static bool HasSpectralVeil(Character c)
        {
            return (Zdo(c)?.GetLong(SpectralVeilKey) ?? 0L) > NowMs();
        }

        internal static void ApplyNecroFury(Character c, float durationSeconds)
        {
            var z = Zdo(c);
            if (z == null) return;
            // A 2.5 s duration stores NowMs() + 2500. Applying again overwrites the expiry, so a
            // later call can shorten it as well as extend it.
            long until = NowMs() + (long)(durationSeconds * 1000f);
            z.Set(NecroFuryKey, until);
        }

        internal static void ApplySpectralVeil(Character c, float durationSeconds)
        {
            var z = Zdo(c);
            if (z == null) return;
            long until = NowMs() + (long)(durationSeconds * 1000f);
            z.Set(SpectralVeilKey, until);
        }

        internal static int Level(Character c)
        {
            // Both the ZDO default and the Max force a level of at least 1, even when a value of 0
            // or less is stored.
            return Mathf.Max(1, Zdo(c)?.GetInt(LevelKey, 1) ?? 1);
        }

        internal static int Xp(Character c)
        {
            return Mathf.Max(0, Zdo(c)?.GetInt(XpKey) ?? 0);
        }

        internal static int Points(Character c)
        {
            return Mathf.Max(0, Zdo(c)?.GetInt(PointsKey) ?? 0);
        }

        internal static int Group(Character c)
        {
            return Mathf.Clamp(Zdo(c)?.GetInt(GroupKey) ?? 0, 0, 8);
        }

        internal static CompanionOrder Order(Character c)
        {
            // Values outside 0..6 are clamped before the cast, so the result always falls inside
            // that range of the enum.
            return (CompanionOrder)Mathf.Clamp(Zdo(c)?.GetInt(OrderKey) ?? 0, 0, 6);
        }

        internal static CompanionStance Stance(Character c)
        {
            // The default stance is 2, the same value Initialize writes when the key is unset.
            return (CompanionStance)Mathf.Clamp(Zdo(c)?.GetInt(StanceKey, 2) ?? 2, 0, 4);
        }

        internal static long Owner(Character c)
        {
            return Zdo(c)?.GetLong(OwnerKey) ?? 0L;
        }

        internal static CompanionFormation Formation(Character c)
        {
            return (CompanionFormation)Mathf.Clamp(Zdo(c)?.GetInt(FormationKey, 1) ?? 1, 0, 3);
        }

        internal static float FollowDistance(Character c)
        {
            // Defaults to 5 and is always kept within 2..15.
            return Mathf.Clamp(Zdo(c)?.GetFloat(FollowDistanceKey, 5f) ?? 5f, 2f, 15f);
        }

        internal static bool CommandActive(Character c)
        {
            return (Zdo(c)?.GetInt(CommandActiveKey) ?? 0) != 0;
        }

        internal static Vector3 Home(Character c)
        {
            // An unset key gives the character's current position; without a ZDO the result is
            // Vector3.zero.
            return Zdo(c)?.GetVec3(HomeKey, c ? c.transform.position : Vector3.zero) ?? Vector3.zero;
        }

        internal static Vector3 Target(Character c)
        {
            // The point of the current order; without one, the character's own position.
            return Zdo(c)?.GetVec3(TargetKey, c.transform.position) ?? c.transform.position;
        }

        internal static bool Recovering(Character c)
        {
            return (Zdo(c)?.GetLong(RecoverUntilKey) ?? 0L) > NowMs();
        }

        internal static float RecoveryRemaining(Character c)
        {
            // With an expiry of 10500 ms and a current time of 9000 ms, this gives 1.5 s; once the
            // expiry has passed, it gives 0.
            return Mathf.Max(0f, ((Zdo(c)?.GetLong(RecoverUntilKey) ?? 0L) - NowMs()) / 1000f);
        }

        internal static int Stat(Character c, CompanionStat stat)
        {
            if (!c) return 0;
            if (stat == CompanionStat.Health)
            {
                int id = c.GetInstanceID();
                float now = Time.time;
                HealthStatCacheEntry entry;
                // A hit inside the 1.5 s window returns the cached value even if the ZDO changed
                // meanwhile, except after SpendPoint, which removes the entry.
                if (s_healthStatCache.TryGetValue(id, out entry) && now < entry.Expiry)
                    return entry.Value;
                var hz = Zdo(c);
                int healthValue = hz != null ? Mathf.Max(0, hz.GetInt(HealthKey)) : 0;
                // The whole dictionary is cleared once it grows past 256 entries, so entries for
                // characters that no longer exist cannot pile up.
                if (s_healthStatCache.Count > 256) s_healthStatCache.Clear();
                s_healthStatCache[id] = new HealthStatCacheEntry { Value = healthValue, Expiry = now + 1.5f };
                return healthValue;
            }
            var z = Zdo(c);
            return z == null ? 0 : Mathf.Max(0, z.GetInt(Key(stat)));
        }

        internal static int XpForLevel(int level)
        {
            // This is the cumulative XP needed to leave a level: level 1 gives 200, level 2 gives
            // 550, and level 3 gives 1050.
            return Mathf.RoundToInt(75f * level * level + 125f * level);
        }

        internal static float XpProgress(Character c)
        {
            int level = Level(c);
            // For level 2 with 375 XP: floor = 200, ceiling = 550, so progress = 175 / 350 = 0.5.
            int floor = level <= 1 ? 0 : XpForLevel(level - 1);
            int ceiling = XpForLevel(level);
            return Mathf.Clamp01((Xp(c) - floor) / (float)Mathf.Max(1, ceiling - floor));
        }

        internal static void Initialize(Character c)
        {
            var z = Zdo(c);
            if (z == null) return;
            var nv = NetView(c);
            // Only the owner writes the defaults; a client that does not own the object leaves the
            // ZDO unchanged.
            if (nv != null && !nv.IsOwner()) return;
            if (z.GetInt(LevelKey, 0) <= 0) z.Set(LevelKey, 1, false);
            if (z.GetInt(StanceKey, -1) < 0) z.Set(StanceKey, 2, false);
            // A Home of exactly Vector3.zero counts as unset and is replaced by the current
            // position.
            if (z.GetVec3(HomeKey, Vector3.zero) == Vector3.zero) z.Set(HomeKey, c.transform.position);
        }

        internal static void AddXp(Character c, int amount)
        {
            var z = Zdo(c);
            if (z == null || amount <= 0) return;
            // The amount is scaled by both multipliers and then rounded, so 10 × 1.5 × 1 adds 15.
            int xp = Mathf.Max(0, z.GetInt(XpKey) + Mathf.RoundToInt(amount * TameMateConfig.XpMultiplier.Value * SeasonBridge.XpMultiplier));
            int level = Mathf.Max(1, z.GetInt(LevelKey, 1));
            int gained = 0;
            // A single call can raise several levels: at level 1 with 600 XP, the loop passes 200
            // and 550 and stops below 1050, so gained = 2. The loop never goes past MaxLevel.
            while (level < TameMateConfig.MaxLevel.Value && xp >= XpForLevel(level))
            {
                level++;
                gained++;
            }
            z.Set(XpKey, xp, false);
            z.Set(LevelKey, level, false);
            if (gained > 0)
            {
                // Each level gained adds one point, and any level-up heals to full health.
                z.Set(PointsKey, z.GetInt(PointsKey) + gained, false);
                c.Heal(c.GetMaxHealth());
            }
        }

        internal static bool SpendPoint(Character c, CompanionStat stat)
        {
            var z = Zdo(c);
            // Returns false without writing anything when no points are left.
            if (z == null || z.GetInt(PointsKey) <= 0) return false;
            z.Set(PointsKey, z.GetInt(PointsKey) - 1, false);
            int key = Key(stat);
            z.Set(key, z.GetInt(key) + 1, false);
            // Invalida la entrada cacheada de HealthKey en el mismo frame (el cache es de 1.5 s).
            if (c) s_healthStatCache.Remove(c.GetInstanceID());
            return true;
        }

        /// <summary>
        /// Food, and any value not listed, maps to FoodKey.
        /// </summary>
        internal static int Key(CompanionStat stat)
        {
            switch (stat)
            {
                case CompanionStat.Health: return HealthKey;
                case CompanionStat.Stamina: return StaminaKey;
                case CompanionStat.Damage: return DamageKey;
                case CompanionStat.Defense: return DefenseKey;
                case CompanionStat.Speed: return SpeedKey;
                default: return FoodKey;
            }
        }

        internal static long NowMs()
        {
            // Uses the world time from ZNet when it exists, so that stored expiries and
            // comparisons use the same clock; otherwise it falls back to the local
            // realtimeSinceStartup.
            return ZNet.instance ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : (long)(Time.realtimeSinceStartup * 1000f);
        }
    }
}

/*
 * Holds taming, passive and spawn rules, and the runtime that applies them. RevisionPolicy is pure
 * arithmetic: level caps, success chance, clamps and spawn scaling. RevisionRuntime.Configure
 * binds to types in the core assembly by reflection. It reads the EpicMMOSystem level cap and maps
 * non-vanilla boss trophies to boss keys. It must run before Attempt, which invokes the reflected
 * methods directly. A failed Attempt stores a rejection count and a cooldown deadline on the
 * creature's ZDO. Accept undoes that penalty. RejectedTameDamage scales damage dealt by a creature
 * according to its stored count.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace TameMate.SoldaVia
{
    public static class RevisionPolicy
    {
        /// <summary>
        /// Clamps raw into [1, max(1, maximum−14)]. With maximum 100 the cap is 86, so raw 120
        /// gives 86 and raw 0 gives 1. With maximum 15 every requirement becomes 1.
        /// </summary>
        public static int RequiredLevel(int raw, int maximum)
        {
            return Math.Max(1, Math.Min(raw, Math.Max(1, maximum - 14)));
        }

        public static float Chance(int level, int required)
        {
            // Below the required level the chance is 0. At that level it is 30%, rising 5% per
            // extra level and reaching 1 at 14 levels over. Level 50 against 40 gives 0.8.
            return level < required ? 0f : Math.Min(1f, 0.3f + 0.05f * (level - required));
        }

        public static bool VanillaPassive(string key)
        {
            // Exactly these seven keys count as vanilla passives, compared case-sensitively.
            return key == "Eikthyr" || key == "TheElder" || key == "Bonemass" ||
                   key == "Moder" || key == "Yagluth" || key == "Queen" || key == "Fader";
        }

        public static float CombatThreshold(float unusedFloor, float configured)
        {
            // The configured value is clamped to [0.1, 0.6], so 0.8 becomes 0.6.
            return Math.Max(0.1f, Math.Min(0.6f, configured));
        }

        public static int SpawnCap(int original, float multiplier)
        {
            // Caps of zero or less, or of 16 and up, pass through unchanged. Otherwise the result
            // is the ceiling of original×multiplier, never below original and never above 16. So
            // 5×1.5 gives 8 and 10×2 gives 16. A multiplier below 1 cannot lower a cap.
            if (original <= 0 || original >= 16) return original;
            return Math.Min(16, Math.Max(original,
                (int)Math.Ceiling((double)(original * multiplier))));
        }
        public static float SpawnInterval(float original, float multiplier)
        {
            // The interval is divided by the multiplier, but never falls below min(8, original).
            // So 20 s ×4 gives 8 rather than 5, and intervals of 8 s or less never shrink.
            return original <= 0f ? original
                : Math.Max(Math.Min(8f, original), original / Math.Max(1f, multiplier));
        }
    }

    public static class RevisionRuntime
    {
        /// <summary>
        /// Bound in Configure. The trophy delegate also marks configuration as done.
        /// </summary>
        private static Func<Character, string> trophy;
        private static Func<string, string[]> trophies;
        private static Func<string, bool> defeated;
        private static Func<int> level;
        private static Func<bool> mmoInstalled;
        private static Func<Character, bool> blocked;
        private static Func<float> requirementScale;
        /// <summary>
        /// Stays 100 unless an EpicMMOSystem config supplies an integer MaxLevel, which is then
        /// floored at 15.
        /// </summary>
        private static int maximumLevel = 100;
        private static MethodInfo requirements, getTier;
        /// <summary>
        /// Maps trophy prefab names to non-vanilla boss keys, ignoring case.
        /// </summary>
        private static readonly Dictionary<string, string> TrophyKeys =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both values live on the creature's ZDO: the cooldown deadline in ticks and the rejection
        /// count, clamped to 0–3 when read.
        /// </summary>
        private static readonly int RejectUntil = StringExtensionMethods.GetStableHashCode("TM_070_RejectUntil");
        private static readonly int RejectCount = StringExtensionMethods.GetStableHashCode("TM_070_RejectCount");

        public static void Configure(Type core)
        {
            // If core is null or configuration has already run, the call does nothing, so the
            // watcher object is created only once.
            if (core == null || trophy != null) return;
            Assembly assembly = core.Assembly;
            Type engine = assembly.GetType("TameMate.UniversalTamingEngine");
            Type requirement = assembly.GetType("TameMate.TamingRequirements");
            Type mmo = assembly.GetType("TameMate.EpicMMOBridge");
            Type difficulty = assembly.GetType("TameMate.DifficultyManager");
            trophy = (Func<Character, string>)Delegate.CreateDelegate(typeof(Func<Character, string>),
                AccessTools.Method(engine, "GetCreatureTrophy"));
            trophies = (Func<string, string[]>)Delegate.CreateDelegate(typeof(Func<string, string[]>),
                AccessTools.Method(core, "GetTrophyPrefabs"));
            defeated = (Func<string, bool>)Delegate.CreateDelegate(typeof(Func<string, bool>),
                AccessTools.Method(core, "IsBossDefeatedInWorld"));
            level = (Func<int>)Delegate.CreateDelegate(typeof(Func<int>),
                AccessTools.PropertyGetter(mmo, "PlayerLevel"));
            mmoInstalled = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>),
                AccessTools.PropertyGetter(mmo, "IsInstalled"));
            blocked = (Func<Character, bool>)Delegate.CreateDelegate(typeof(Func<Character, bool>),
                AccessTools.Method(assembly.GetType("TameMate.BiomeLordsPolicy"), "IsBlocked"));
            requirementScale = (Func<float>)Delegate.CreateDelegate(typeof(Func<float>),
                AccessTools.PropertyGetter(difficulty, "TamingRequirementScale"));
            requirements = AccessTools.Method(requirement, "GetRequirements");
            getTier = AccessTools.Method(assembly.GetType("TameMate.SupremeTierEngine"), "GetTier");
            // PluginInfos is keyed by plugin GUID, so this matches any GUID containing that text.
            foreach (var plugin in Chainloader.PluginInfos)
            {
                if (plugin.Key.IndexOf("EpicMMOSystem", StringComparison.OrdinalIgnoreCase) < 0 ||
                    plugin.Value.Instance == null) continue;
                foreach (var entry in plugin.Value.Instance.Config)
                    if (entry.Key.Key == "MaxLevel" && entry.Value.BoxedValue is int)
                        maximumLevel = Math.Max(15, (int)entry.Value.BoxedValue);
            }
            foreach (string key in (string[])AccessTools.Field(core, "AllBossKeys").GetValue(null))
            {
                if (RevisionPolicy.VanillaPassive(key)) continue;
                foreach (string item in trophies(key))
                {
                    string previous;
                    // A trophy listed under two different bosses throws and aborts Configure. The
                    // same boss listing it twice is accepted.
                    if (TrophyKeys.TryGetValue(item, out previous) && previous != key)
                        throw new InvalidOperationException("Trofeo ambiguo: " + item);
                    TrophyKeys[item] = key;
                }
            }
            // DontDestroyOnLoad keeps the object hosting MonstrumDiscovery alive across scene
            // loads.
            var watcher = new GameObject("TameMate Progression Discovery");
            UnityEngine.Object.DontDestroyOnLoad(watcher);
            watcher.AddComponent<MonstrumDiscovery>();
        }

        public static int NormalizeRequirement(int raw)
        {
            return RevisionPolicy.RequiredLevel(raw, maximumLevel);
        }

        public static int SpecialRequirement(int raw, Character creature)
        {
            return SpecialTiers.EffectiveRequirement(raw, creature, maximumLevel);
        }

        public static bool AutoRankFromWorld(string key)
        {
            // True only for vanilla keys whose boss the world reports as defeated. Before
            // Configure it returns false.
            return RevisionPolicy.VanillaPassive(key) && defeated != null && defeated(key);
        }
        public static string VanillaActiveKey(string key)
        {
            return RevisionPolicy.VanillaPassive(key) ? key : "";
        }

        public static string TrophyKey(ItemDrop.ItemData item)
        {
            string key;
            // Returns null for a null item, an item with no drop prefab, or a prefab that is not
            // mapped.
            return item != null && item.m_dropPrefab != null &&
                TrophyKeys.TryGetValue(item.m_dropPrefab.name, out key) ? key : null;
        }

        public static bool HasTrophy(Player player, Character creature, out string name)
        {
            // The out name is set before the null checks, so callers get it even when the method
            // returns false.
            name = trophy == null ? null : trophy(creature);
            if (player == null || creature == null || player.GetInventory() == null) return false;
            // A creature with no trophy passes unless it is a boss, which then fails.
            if (string.IsNullOrEmpty(name)) return !creature.IsBoss();
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item == null || item.m_stack <= 0 || item.m_dropPrefab == null) continue;
                string owned = item.m_dropPrefab.name;
                // Names match ignoring case. The troll and frost troll trophies also stand in for
                // each other, but only with exact casing.
                if (string.Equals(owned, name, StringComparison.OrdinalIgnoreCase) ||
                    ((name == "TrophyFrostTroll" || name == "TrophyTroll") &&
                     (owned == "TrophyFrostTroll" || owned == "TrophyTroll"))) return true;
            }
            return false;
        }

        public static bool HasPrefab(Player player, string prefab)
        {
            if (player == null || player.GetInventory() == null) return false;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (item != null && item.m_stack > 0 && item.m_dropPrefab != null &&
                    string.Equals(item.m_dropPrefab.name, prefab, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static bool HasInventoryPrefab(Inventory inventory, string prefab, bool ignored)
        {
            if (inventory == null) return false;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (item != null && item.m_stack > 0 && item.m_dropPrefab != null &&
                    string.Equals(item.m_dropPrefab.name, prefab, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Uses network time ticks when ZNet exists and UTC wall-clock ticks otherwise.
        /// </summary>
        private static long Now { get { return ZNet.instance == null ? DateTime.UtcNow.Ticks : ZNet.instance.GetTime().Ticks; } }
        public static bool CoolingDown(Character creature)
        {
            var view = creature == null ? null : creature.GetComponent<ZNetView>();
            // With no stored deadline the value is 0, so an unrejected creature is never cooling
            // down.
            return view != null && view.IsValid() && view.GetZDO().GetLong(RejectUntil, 0L) > Now;
        }
        public static bool SkipSubdue(Character creature)
        {
            var view = creature == null ? null : creature.GetComponent<ZNetView>();
            // Skips when this client does not own a valid network view, or while the creature is
            // cooling down.
            return !(view != null && view.IsValid() && view.IsOwner()) || CoolingDown(creature);
        }

        public static bool Attempt(Character creature, Player player)
        {
            if (creature == null || player == null || creature.IsDead() || creature.IsTamed() ||
                (blocked != null && blocked(creature))) return false;
            var view = creature.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner() || CoolingDown(creature)) return false;
            // Without EpicMMO, a creature that is not special is accepted with no level check.
            if ((mmoInstalled == null || !mmoInstalled()) && !SpecialTiers.Special(creature)) return Accept(creature, view.GetZDO());
            string name = Utils.GetPrefabName(creature.gameObject);
            object tier = getTier.Invoke(null, new object[] { creature });
            // Slots 5–10 are out parameters. Invoke copies their results back into args, and slot
            // 5 is read as the raw level.
            object[] args = { creature, name, name.ToLowerInvariant(), tier, creature.IsBoss(), 0, 0, 0, 0, 0, 0 };
            requirements.Invoke(null, args);
            // The raw level is scaled by difficulty and rounded, with a minimum of 1. Raw 20 at
            // scale 1.5 gives 30.
            int rawRequired = Mathf.Max(1, Mathf.RoundToInt((int)args[5] * requirementScale()));
            int required = SpecialRequirement(rawRequired, creature);
            // Without EpicMMO, the player counts as exactly at the required level.
            int current = mmoInstalled != null && mmoInstalled() ? level() : required;
            float chance = SpecialTiers.Chance(current, required, creature);
            // A chance of 1 or more is accepted without a roll.
            if (chance >= 1f || (chance > 0f && UnityEngine.Random.value < chance)) return Accept(creature, view.GetZDO());
            ZDO zdo = view.GetZDO();
            int count = Mathf.Clamp(zdo.GetInt(RejectCount, 0), 0, 3);
            int next = Math.Min(3, count + 1);
            // The health ratio replaces the previous rage bonus rather than stacking on it. A
            // base-100 creature at count 1 has 110 maximum health, so count 2 gives 110×1.2/1.1 =
            // 120. At count 3 the ratio is 1 and health stays the same.
            float health = creature.GetMaxHealth() * (1f + next * 0.10f) / (1f + count * 0.10f);
            zdo.Set(RejectCount, next, false);
            zdo.Set(RejectUntil, Now + TimeSpan.FromSeconds(30d).Ticks);
            creature.SetMaxHealth(health);
            // Current health is raised to at least half the new maximum.
            creature.SetHealth(Mathf.Max(creature.GetHealth(), health * 0.5f));
            if (player == Player.m_localPlayer) GuideEvents.Rejected();
            player.Message(MessageHud.MessageType.Center,
                "Doma rechazada (" + Mathf.RoundToInt(chance * 100f) + "% de éxito).\n" +
                "Furia: +" + (next * 10) + "% vida y daño. Nuevo intento en 30 s.", 0, null);
            return false;
        }

        /// <summary>
        /// Undoes the rage bonus but keeps the health fraction. At count 2 with 60/120 health, the
        /// creature returns to 50/100. It also clears both ZDO values.
        /// </summary>
        private static bool Accept(Character creature, ZDO zdo)
        {
            int count = Mathf.Clamp(zdo.GetInt(RejectCount, 0), 0, 3);
            if (count > 0)
            {
                float percentage = creature.GetHealth() / creature.GetMaxHealth();
                float maximum = creature.GetMaxHealth() / (1f + count * 0.10f);
                creature.SetMaxHealth(maximum);
                creature.SetHealth(maximum * percentage);
                zdo.Set(RejectCount, 0, false);
                zdo.Set(RejectUntil, 0L);
            }
            return true;
        }

        public static float Rage(Character attacker)
        {
            // Players, tamed creatures and creatures without a valid view deal unscaled damage.
            // Others get 1 + 0.1 × count.
            if (attacker == null || attacker.IsPlayer() || attacker.IsTamed()) return 1f;
            var view = attacker.GetComponent<ZNetView>();
            return view == null || !view.IsValid() ? 1f :
                1f + 0.10f * Mathf.Clamp(view.GetZDO().GetInt(RejectCount, 0), 0, 3);
        }
    }

    /// <summary>
    /// A prefix on Character.ApplyDamage that scales the whole hit by the attacker's rage
    /// multiplier before the damage is applied.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    static class RejectedTameDamage
    {
        [HarmonyPrefix]
        static void Prefix(HitData hit)
        {
            if (hit == null) return;
            float rage = RevisionRuntime.Rage(hit.GetAttacker());
            if (rage > 1f) hit.ApplyModifier(rage);
        }
    }
}

/*
 * Builds one combat-math snapshot from whichever stat providers report themselves active, then
 * derives player damage, creature health and time-to-kill from it. BuildUnifiedContext starts from
 * CombatCalculationContext.CreateDefault and asks the catalog for the active providers. Each
 * provider writes its own fields into the same context through a ref parameter, in registration
 * order. The catalog is a lock-guarded static list that the static constructor seeds with eight
 * providers, keyed case-insensitively by ProviderId. A provider that throws during collection is
 * skipped, so it does not stop the others. The Calculate and Simulate methods read only the
 * struct's own fields.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// Structured simulator context representing the low-level math modifiers
    /// for a single creature/battle tuple. Completely isolated from game instances.
    /// </summary>
    public struct CombatCalculationContext
    {
        public float BasePlayerDamage;
        public float BaseCreatureHealth;
        public float BaseCreatureDamage;

        // Global player/world multipliers
        public float PlayerDamageRate;
        public float EnemyDamageRate;
        public float EnemyHealthRate;

        // StarLevelSystem (SLS) multipliers per star level
        public int CreatureStars;
        /// <summary>
        /// This is added once per star, not compounded: with the default 1.0 and 2 stars, health
        /// scales by 1 + 2 × 1.0 = 3.
        /// </summary>
        public float HealthMultiplierPerStar;
        /// <summary>
        /// The default is 0.5 per star, so 2 stars give a damage factor of 1 + 2 × 0.5 = 2.
        /// </summary>
        public float DamageMultiplierPerStar;

        // EpicMMOSystem attributes
        public int PlayerStrengthPoints;
        /// <summary>
        /// This is read as a percentage per point, because CalculateEffectivePlayerDamage divides
        /// it by 100: the default 0.7 with 10 strength points gives a factor of 1.07.
        /// </summary>
        public float PhysicalDamagePerPoint;
        public int PlayerEndurancePoints;
        public float ArmorPerPoint;
        public int PlayerVigorPoints;
        public float HealthPerPoint;
        /// <summary>
        /// When true, CalculateEffectivePlayerDamage scales damage by LevelPenaltyFactor, floored
        /// at 0.01.
        /// </summary>
        public bool LowDamageLevelPenaltyActive;
        public float LevelPenaltyFactor;

        // EpicLoot affix bonuses
        public float EpicLootDamageBonusPercent;
        public float EpicLootArmorFlatBonus;
        public float EpicLootHealthFlatBonus;

        // BossAdd / BossMechanics mechanics
        public float BossHealthMultiplier;
        public float BossAttackSpeedMultiplier;

        // CllcStatProvider & MonsterDbStatProvider extensions
        public bool HasCustomPrefabProvider;
        /// <summary>
        /// MonsterDbStatProvider sets this together with HasCustomPrefabProvider; it defaults to an
        /// empty string, not null.
        /// </summary>
        public string CustomPrefabProviderName;

        /// <summary>
        /// Creates a default context representing standard vanilla baseline.
        /// </summary>
        public static CombatCalculationContext CreateDefault()
        {
            // The defaults are neutral: rates and boss factors are 1, with no stars, no points and
            // no penalty. A context that no provider touches therefore yields 50 player damage,
            // 100 creature health and 30 creature damage. A context created with new instead has
            // every rate at zero, so all three results collapse to the 1.0 floors.
            return new CombatCalculationContext
            {
                BasePlayerDamage = 50f,
                BaseCreatureHealth = 100f,
                BaseCreatureDamage = 30f,
                PlayerDamageRate = 1.0f,
                EnemyDamageRate = 1.0f,
                EnemyHealthRate = 1.0f,
                CreatureStars = 0,
                HealthMultiplierPerStar = 1.0f,
                DamageMultiplierPerStar = 0.5f,
                PlayerStrengthPoints = 0,
                PhysicalDamagePerPoint = 0.7f,
                PlayerEndurancePoints = 0,
                ArmorPerPoint = 0.25f,
                PlayerVigorPoints = 0,
                HealthPerPoint = 1.0f,
                LowDamageLevelPenaltyActive = false,
                LevelPenaltyFactor = 0.1f,
                EpicLootDamageBonusPercent = 0f,
                EpicLootArmorFlatBonus = 0f,
                EpicLootHealthFlatBonus = 0f,
                BossHealthMultiplier = 1.0f,
                BossAttackSpeedMultiplier = 1.0f,
                HasCustomPrefabProvider = false,
                CustomPrefabProviderName = string.Empty
            };
        }

        /// <summary>
        /// Computes effective player output damage based on composite rates and traits.
        /// </summary>
        public float CalculateEffectivePlayerDamage()
        {
            // The rate is applied unclamped, while the strength and affix factors are each floored
            // at 0.1. Example: 50 base damage, 10 strength at 0.7, a 0.2 affix bonus and no
            // penalty give 50 × 1.07 × 1.2 = 64.2.
            float damage = BasePlayerDamage * PlayerDamageRate;

            // EpicMMO Strength: adds physical damage scaling
            float strengthScale = 1.0f + (PlayerStrengthPoints * (PhysicalDamagePerPoint / 100.0f));
            damage *= Math.Max(0.1f, strengthScale);

            // EpicLoot bonus
            float affixBonus = 1.0f + EpicLootDamageBonusPercent;
            // The bonus is added to 1 as it stands, so 0.2 means +20%. A bonus of -0.95 would give
            // 0.05, which is raised to the 0.1 floor.
            damage *= Math.Max(0.1f, affixBonus);

            // Level penalty (LowDamageLevel active)
            if (LowDamageLevelPenaltyActive)
            {
                // With the default 0.1 the penalty cuts damage to a tenth; a factor of zero or
                // below still keeps 1% of it.
                damage *= Math.Max(0.01f, LevelPenaltyFactor);
            }

            // The final floor means callers never receive damage below 1.
            return Math.Max(1.0f, damage);
        }

        /// <summary>
        /// Computes effective creature defense and health pool.
        /// </summary>
        public float CalculateEffectiveCreatureHealth()
        {
            // The health rate is applied unclamped, the star factor is floored at 0.1 and the
            // result at 1. Example: 100 × 1.0 × (1 + 2 × 1.0) = 300 for a two-star creature.
            float hp = BaseCreatureHealth * EnemyHealthRate;

            // SLS star multiplier
            float starMultiplier = 1.0f + (CreatureStars * HealthMultiplierPerStar);
            hp *= Math.Max(0.1f, starMultiplier);

            return Math.Max(1.0f, hp);
        }

        /// <summary>
        /// Computes effective boss health pool (including SLS stars, vanilla progress, and custom BossAdd multipliers).
        /// </summary>
        public float CalculateEffectiveBossHealth(bool isBoss)
        {
            // This starts from star-scaled creature health, so the boss multiplier compounds on
            // top of it: 300 × 2.0 = 600 for a two-star boss with a 2x multiplier.
            float hp = CalculateEffectiveCreatureHealth();

            // Multipliers at or below 0.01 are skipped rather than applied, so a zero value leaves
            // boss health at plain creature health.
            if (isBoss && BossHealthMultiplier > 0.01f)
            {
                hp *= BossHealthMultiplier;
            }

            return Math.Max(1.0f, hp);
        }

        /// <summary>
        /// Computes effective creature attack power.
        /// </summary>
        public float CalculateEffectiveCreatureDamage()
        {
            // This follows the same shape as health: 30 × 1.0 × (1 + 2 × 0.5) = 60 for a two-star
            // creature at default rates.
            float dmg = BaseCreatureDamage * EnemyDamageRate;

            // SLS star multiplier
            float starMultiplier = 1.0f + (CreatureStars * DamageMultiplierPerStar);
            dmg *= Math.Max(0.1f, starMultiplier);

            return Math.Max(1.0f, dmg);
        }

        /// <summary>
        /// Runs a deterministic simulation of Time To Kill (TTK) using current attacks per second.
        /// </summary>
        public float SimulateTimeToKill(float attacksPerSecond)
        {
            // Non-boss shortcut; it is equivalent to passing isBoss as false.
            return SimulateTimeToKill(attacksPerSecond, false);
        }

        /// <summary>
        /// Runs a deterministic simulation of Time To Kill (TTK) using current attacks per second,
        /// allowing for optional BossAdd compound HP multipliers.
        /// </summary>
        public float SimulateTimeToKill(float attacksPerSecond, bool isBoss)
        {
            // A zero, negative or near-zero attack rate returns the 9999 sentinel instead of
            // dividing.
            if (attacksPerSecond <= 0.001f)
            {
                return 9999.0f; // Infinity / Impossible
            }

            float playerDmg = CalculateEffectivePlayerDamage();
            float creatureHp = isBoss
                ? CalculateEffectiveBossHealth(true)
                : CalculateEffectiveCreatureHealth();

            // Damage per second is floored at 1 before the division, so the result never exceeds
            // the health value in seconds. Example: 300 health, 50 damage and 2 attacks per second
            // give 300 / 100 = 3 seconds, or 6 seconds against the 600-health boss.
            float totalDmgPerSec = playerDmg * attacksPerSecond;
            return creatureHp / Math.Max(1.0f, totalDmgPerSec);
        }

        /// <summary>
        /// Detects if compound cumulative stacking, SLS, and BossAdd multipliers conflict.
        /// </summary>
        public bool DetectMultiplierConflict(out string conflictDescription)
        {
            // The rules are checked in order and the first match wins. The first needs all three
            // conditions: a boss multiplier above 1.05, a health rate above 1.05 and at least one
            // star. The second needs both multipliers above 1.5, with any star count. Boss 1.6,
            // rate 1.6 and 0 stars fail the first rule and report 1.6 × 1.6 = 2.56x.
            if (BossHealthMultiplier > 1.05f && EnemyHealthRate > 1.05f && CreatureStars > 0)
            {
                conflictDescription = $"SLS + BossAdd + Dificultad Vanilla: Multiplicación compuesta acumulativa detectada (BossAdd={BossHealthMultiplier:F2}x, VanillaHP={EnemyHealthRate:F2}x, Estrellas={CreatureStars}★).";
                return true;
            }

            if (BossHealthMultiplier > 1.5f && EnemyHealthRate > 1.5f)
            {
                conflictDescription = $"BossAdd + Vanilla: Escalado de salud extrema en jefes detectado ({BossHealthMultiplier:F2}x * {EnemyHealthRate:F2}x = {BossHealthMultiplier * EnemyHealthRate:F2}x base).";
                return true;
            }

            // When no rule matches, the out string is empty, never null.
            conflictDescription = string.Empty;
            return false;
        }
    }

    /// <summary>
    /// Providers Isolated Implementations for Ecosystem Adaptation.
    /// </summary>
    public sealed class VanillaWorldStatProvider : IExternalStatProvider
    {
        public string ProviderId => "VanillaWorld";
        public string DisplayName => "Valheim Vanilla World Modifiers";
        public bool IsActive => VanillaWorldAdapter.IsAvailable;
        public ExternalProviderCapabilities Capabilities => ExternalProviderCapabilities.WorldDifficulty;
        public ProviderResponsibility Responsibility => ProviderResponsibility.ConfigurableByTameMate;

        public void CollectModifiers(ref CombatCalculationContext context)
        {
            // Only the player and enemy damage rates come from the snapshot; this provider leaves
            // EnemyHealthRate untouched.
            var state = VanillaWorldAdapter.CaptureCurrentState();
            context.PlayerDamageRate = state.PlayerDamageRate;
            context.EnemyDamageRate = state.EnemyDamageRate;
        }
    }

    public sealed class SlsStatProvider : IExternalStatProvider
    {
        public string ProviderId => "MidnightsFX.StarLevelSystem";
        public string DisplayName => "StarLevelSystem";
        public bool IsActive => StarLevelSystemAdapter.IsConfigFileAvailable;
        public ExternalProviderCapabilities Capabilities => ExternalProviderCapabilities.CreatureScaling;
        public ProviderResponsibility Responsibility => ProviderResponsibility.ConfigurableByTameMate;

        public void CollectModifiers(ref CombatCalculationContext context)
        {
            // Both per-star multipliers are overwritten from the snapshot, while CreatureStars
            // keeps the context's value.
            var state = StarLevelSystemAdapter.CaptureCurrentState();
            context.HealthMultiplierPerStar = state.StarHealthMultiplier;
            context.DamageMultiplierPerStar = state.StarDamageMultiplier;
        }
    }

    public sealed class CllcStatProvider : IExternalStatProvider
    {
        /// <summary>
        /// IsActive checks this key alongside ProviderId, so the plugin counts as loaded under
        /// either one.
        /// </summary>
        public const string CllcPluginGuid = "org.bepinex.plugins.creaturelevelcontrol";

        public string ProviderId => "SmoothBrain.CreatureLevelControl";
        public string DisplayName => "CreatureLevelControl";
        public bool IsActive
        {
            get
            {
                // Any exception while reading the loaded-plugin table reports the provider as
                // inactive instead of propagating into the catalog.
                try
                {
                    return Chainloader.PluginInfos != null &&
                           (Chainloader.PluginInfos.ContainsKey(CllcPluginGuid) ||
                            Chainloader.PluginInfos.ContainsKey(ProviderId));
                }
                catch
                {
                    // ignore reflection load exceptions
                }

                return false;
            }
        }

        public ExternalProviderCapabilities Capabilities => ExternalProviderCapabilities.CreatureScaling;
        public ProviderResponsibility Responsibility => ProviderResponsibility.ReadOnlyDataProvider;

        /// <summary>
        /// Leaves the context unchanged; the provider shows up only through IsActive and the
        /// catalog lookups.
        /// </summary>
        public void CollectModifiers(ref CombatCalculationContext context)
        {
            // Read-only diagnostic extension.
        }
    }

    public sealed class EpicMmoStatProvider : IExternalStatProvider
    {
        public string ProviderId => "WackyMole.EpicMMOSystem";
        public string DisplayName => "EpicMMOSystem";
        public bool IsActive => EpicMMOAdapter.IsAvailable;
        public ExternalProviderCapabilities Capabilities => ExternalProviderCapabilities.ProgressionAttributes;
        public ProviderResponsibility Responsibility => ProviderResponsibility.ConfigurableByTameMate;

        public void CollectModifiers(ref CombatCalculationContext context)
        {
            // Copies the per-point rates and the penalty flag; point counts and LevelPenaltyFactor
            // keep the values they already had.
            var state = EpicMMOAdapter.CaptureCurrentState();
            context.PhysicalDamagePerPoint = state.PhysicDamage;
            context.ArmorPerPoint = state.PhysicArmor;
            context.HealthPerPoint = state.AddHp;
            context.LowDamageLevelPenaltyActive = state.LowDamageLevel;
        }
    }

    public sealed class EpicLootStatProvider : IExternalStatProvider
    {
        public string ProviderId => "randyknapp.mods.epicloot";
        public string DisplayName => "EpicLoot";
        public bool IsActive => EpicLootAdapter.IsAvailable;
        public ExternalProviderCapabilities Capabilities => ExternalProviderCapabilities.MagicAffixes | ExternalProviderCapabilities.LootScaling;
        public ProviderResponsibility Responsibility => ProviderResponsibility.ConfigurableByTameMate;

        public void CollectModifiers(ref CombatCalculationContext context)
        {
            // Passive read lookup
            EpicLootAdapter.CaptureCurrentState();
        }
    }

    public sealed class MonsterDbStatProvider : IExternalStatProvider
    {
        public string ProviderId => "RustyMods.MonsterDB";
        public string DisplayName => "MonsterDB (RustyMods)";
        public bool IsActive => MonsterDbAdapter.IsAvailable;
        public ExternalProviderCapabilities Capabilities => ExternalProviderCapabilities.CreatureScaling | ExternalProviderCapabilities.CustomPrefabs;
        public ProviderResponsibility Responsibility => ProviderResponsibility.ReadOnlyDataProvider;

        public void CollectModifiers(ref CombatCalculationContext context)
        {
            // The IsActive recheck makes a direct call on an inactive provider leave the context
            // unchanged; BuildUnifiedContext already filters on it.
            if (IsActive)
            {
                context.HasCustomPrefabProvider = true;
                context.CustomPrefabProviderName = "MonsterDB";
            }
        }
    }

    public sealed class BossAddStatProvider : IExternalStatProvider
    {
        public string ProviderId => "bossadd";
        public string DisplayName => "BossAdd";
        public bool IsActive => BossAddAdapter.IsAvailable;
        public ExternalProviderCapabilities Capabilities => ExternalProviderCapabilities.CreatureScaling | ExternalProviderCapabilities.BossMechanics;
        public ProviderResponsibility Responsibility => ProviderResponsibility.Cumulative;

        public void CollectModifiers(ref CombatCalculationContext context)
        {
            if (IsActive)
            {
                // Only the two boss fields are written, and they are taken from the adapter's
                // Bonemass-specific values.
                var state = BossAddAdapter.CaptureCurrentState();
                context.BossHealthMultiplier = state.BonemassHealthMultiplier;
                context.BossAttackSpeedMultiplier = state.BonemassAttackSpeedMultiplier;
            }
        }
    }

    public sealed class EnhancedEditionStatProvider : IExternalStatProvider
    {
        public string ProviderId => "com.chase.valheimenhancededition";
        public string DisplayName => "Valheim Enhanced Edition";
        public bool IsActive => EnhancedEditionAdapter.IsAvailable;
        public ExternalProviderCapabilities Capabilities => ExternalProviderCapabilities.EnginePerformance;
        public ProviderResponsibility Responsibility => ProviderResponsibility.PassiveCoexistence;

        public void CollectModifiers(ref CombatCalculationContext context)
        {
            // Performance/Passive coexistence: stats data is unaffected.
        }
    }

    /// <summary>
    /// Central catalog inventory for active stat providers.
    /// </summary>
    public static class ExternalStatCatalog
    {
        /// <summary>
        /// Registration order is the order in which BuildUnifiedContext applies providers, and a
        /// replacement keeps the slot of the provider it replaces. Every read and write of this
        /// list goes through s_lock.
        /// </summary>
        private static readonly List<IExternalStatProvider> s_providers = new List<IExternalStatProvider>();
        private static readonly object s_lock = new object();

        static ExternalStatCatalog()
        {
            // Runs once, before the catalog is first used. The eight built-in ids are distinct, so
            // each provider is appended rather than replacing another.
            RegisterProvider(new VanillaWorldStatProvider());
            RegisterProvider(new SlsStatProvider());
            RegisterProvider(new CllcStatProvider());
            RegisterProvider(new EpicMmoStatProvider());
            RegisterProvider(new EpicLootStatProvider());
            RegisterProvider(new MonsterDbStatProvider());
            RegisterProvider(new BossAddStatProvider());
            RegisterProvider(new EnhancedEditionStatProvider());
        }

        /// <summary>
        /// Registers a provider, replacing any registered provider with the same id.
        /// </summary>
        public static void RegisterProvider(IExternalStatProvider provider)
        {
            // A null provider is ignored without error.
            if (provider == null)
            {
                return;
            }

            lock (s_lock)
            {
                for (int i = 0; i < s_providers.Count; i++)
                {
                    // Ids compare case-insensitively, so registering an id of "BOSSADD" replaces
                    // the built-in "bossadd" in place.
                    if (string.Equals(s_providers[i].ProviderId, provider.ProviderId, StringComparison.OrdinalIgnoreCase))
                    {
                        s_providers[i] = provider;
                        return;
                    }
                }

                s_providers.Add(provider);
            }
        }

        /// <summary>
        /// Unregisters previously registered external provider.
        /// </summary>
        public static bool UnregisterProvider(string providerId)
        {
            if (string.IsNullOrEmpty(providerId))
            {
                return false;
            }

            lock (s_lock)
            {
                // RegisterProvider keeps ids unique, so removing the first match removes the only
                // one. The method returns false when nothing matched.
                for (int i = 0; i < s_providers.Count; i++)
                {
                    if (string.Equals(s_providers[i].ProviderId, providerId, StringComparison.OrdinalIgnoreCase))
                    {
                        s_providers.RemoveAt(i);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Retrieves a specific provider by its ProviderId or DisplayName.
        /// </summary>
        public static IExternalStatProvider GetProvider(string providerId)
        {
            if (string.IsNullOrEmpty(providerId))
            {
                return null;
            }

            lock (s_lock)
            {
                for (int i = 0; i < s_providers.Count; i++)
                {
                    // Each provider is tested on id and then on display name, in list order. An id
                    // that equals another provider's display name resolves to whichever of the two
                    // comes first.
                    if (string.Equals(s_providers[i].ProviderId, providerId, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(s_providers[i].DisplayName, providerId, StringComparison.OrdinalIgnoreCase))
                    {
                        return s_providers[i];
                    }
                }

                // Automated aliasing lookups
                if (providerId.Equals("SLS", StringComparison.OrdinalIgnoreCase) ||
                    providerId.Equals("StarLevelSystem", StringComparison.OrdinalIgnoreCase) ||
                    providerId.Equals("MidnightsFX.StarLevelSystem", StringComparison.OrdinalIgnoreCase))
                {
                    // Aliases fall back to a type search and return the first registered
                    // SlsStatProvider, whatever id it was registered under.
                    for (int i = 0; i < s_providers.Count; i++)
                    {
                        if (s_providers[i] is SlsStatProvider)
                        {
                            return s_providers[i];
                        }
                    }
                }

                if (providerId.Equals("CLLC", StringComparison.OrdinalIgnoreCase) ||
                    providerId.Equals("CreatureLevelControl", StringComparison.OrdinalIgnoreCase) ||
                    providerId.Equals("org.bepinex.plugins.creaturelevelcontrol", StringComparison.OrdinalIgnoreCase) ||
                    providerId.Equals("SmoothBrain.CreatureLevelControl", StringComparison.OrdinalIgnoreCase))
                {
                    // The CLLC aliases work the same way and return the first CllcStatProvider
                    // instance in the list.
                    for (int i = 0; i < s_providers.Count; i++)
                    {
                        if (s_providers[i] is CllcStatProvider)
                        {
                            return s_providers[i];
                        }
                    }
                }
            }

            // Reached when no id, display name or alias matched.
            return null;
        }

        /// <summary>
        /// Returns copy of all registered providers.
        /// </summary>
        public static List<IExternalStatProvider> GetAllProviders()
        {
            List<IExternalStatProvider> copy;
            lock (s_lock)
            {
                // The copy lets callers iterate or modify the list without holding the lock; the
                // provider objects inside it are shared.
                copy = new List<IExternalStatProvider>(s_providers);
            }
            return copy;
        }

        /// <summary>
        /// Returns list of currently active & detected providers.
        /// </summary>
        public static List<IExternalStatProvider> GetActiveProviders()
        {
            var active = new List<IExternalStatProvider>();
            lock (s_lock)
            {
                for (int i = 0; i < s_providers.Count; i++)
                {
                    // IsActive is evaluated under the lock on every call, so a provider whose
                    // plugin loads later appears from the next call onward. An IsActive that
                    // throws propagates out of this method.
                    if (s_providers[i].IsActive)
                    {
                        active.Add(s_providers[i]);
                    }
                }
            }
            return active;
        }

        /// <summary>
        /// Aggregates modifiers from all active adapters into a safe deterministic calculation context.
        /// </summary>
        public static CombatCalculationContext BuildUnifiedContext()
        {
            // The active list is taken once, so registrations made during collection do not affect
            // this run.
            var context = CombatCalculationContext.CreateDefault();
            var active = GetActiveProviders();

            for (int i = 0; i < active.Count; i++)
            {
                try
                {
                    // The context is passed by ref, so any fields a provider wrote before throwing
                    // stay in place. The exception is discarded and the next provider still runs.
                    active[i].CollectModifiers(ref context);
                }
                catch
                {
                    // Adapter execution safe catch
                }
            }

            return context;
        }
    }
}

/*
 * Collects capability measurements from registered providers into a per-player snapshot, and
 * captures live combat, mastery and provider data for display. The registry keeps providers in a
 * lock-guarded, case-insensitive dictionary. CaptureSnapshot copies the provider list and calls
 * each provider's permanent, equipment and temporary collectors. It averages the permanent and
 * equipment measurements into one vector per layer, blends those two into an effective profile,
 * and appends temporary measurements as raw entries. The Live* structs read game state directly
 * and catch exceptions step by step, so a failed read leaves only the affected fields at their
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// Reports a single companion-affinity measurement taken from a rank stored in the player's
    /// custom data. Equipment and temporary layers are reported as unsupported.
    /// </summary>
    public sealed class TameMateMasteriesCapabilityProvider : IRpgCapabilityProvider
    {
        public const string ProviderGuid = "tamemate.masteries";
        public string ProviderId => ProviderGuid;
        public string DisplayName => "TameMate Masteries & Lineages";
        public string Version => "0.8.0";
        public bool IsAvailable => true;
        public ExternalProviderCapabilities Capabilities => ExternalProviderCapabilities.CreatureScaling;

        /// <summary>
        /// The normalized value is the rank divided by 5, so rank 3 gives 0.6 and ranks above 5
        /// give values above 1 here. A null player still yields a valid measurement of 0. Any
        /// exception is turned into a ReadError measurement carrying the exception message, so the
        /// destination always receives exactly one entry unless it is null.
        /// </summary>
        public void CollectPermanentCapabilities(object playerRef, List<RpgCapabilityMeasurement> destination)
        {
            if (destination is null) return;
            try
            {
                float tamerRank = 0f;
                if (playerRef != null) tamerRank = ExtractTamerRank(playerRef);
                destination.Add(RpgCapabilityMeasurement.CreateValid(RpgCapabilityType.CompanionAffinity, InformationLayer.PermanentProgression, tamerRank, tamerRank / 5f, "MasteryRank", ProviderId, "Tamer Rank"));
            }
            catch (System.Exception ex)
            {
                destination.Add(RpgCapabilityMeasurement.CreateUnavailable(RpgCapabilityType.CompanionAffinity, InformationLayer.PermanentProgression, ProviderId, CapabilityStatus.ReadError, ex.Message));
            }
        }

        /// <summary>
        /// NoInlining keeps the Player-dependent code in its own JIT-compiled method, so a failure
        /// to resolve it surfaces as an exception at the call inside the caller's try block.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private float ExtractTamerRank(object playerRef)
        {
            var p = playerRef as Player;
            if (p != null && p.m_customData != null)
            {
                // The MasterTamer key takes precedence. BeastKing is read only when that key is
                // absent, so a present but unparsable MasterTamer value returns 0 without
                // consulting BeastKing.
                if (p.m_customData.TryGetValue("TM_Rank_MasterTamer", out string rankStr))
                {
                    if (int.TryParse(rankStr, out int r)) return r;
                }
                else if (p.m_customData.TryGetValue("TM_Rank_BeastKing", out string rankBk))
                {
                    if (int.TryParse(rankBk, out int r)) return r;
                }
            }
            // Reached for non-Player objects, missing custom data, missing keys or non-integer
            // text.
            return 0f;
        }

        /// <summary>
        /// A single Unsupported entry is added. Aggregation skips statuses other than Valid and
        /// Zero, so this entry never changes the averaged Defense value.
        /// </summary>
        public void CollectEquipmentCapabilities(object playerRef, List<RpgCapabilityMeasurement> destination)
        {
            if (destination is null) return;
            destination.Add(RpgCapabilityMeasurement.CreateUnsupported(RpgCapabilityType.Defense, InformationLayer.ActiveEquipment, ProviderId));
        }

        /// <summary>
        /// Same pattern as the equipment layer: one Unsupported Vitality entry, ignored by
        /// averaging.
        /// </summary>
        public void CollectTemporaryCapabilities(object playerRef, List<RpgCapabilityMeasurement> destination)
        {
            if (destination is null) return;
            destination.Add(RpgCapabilityMeasurement.CreateUnsupported(RpgCapabilityType.Vitality, InformationLayer.TemporaryBuffs, ProviderId));
        }
    }

    /// <summary>
    /// Global provider registry shared by snapshot capture. Every access to the dictionary goes
    /// through s_registryLock.
    /// </summary>
    public static class RpgCapabilityRegistry
    {
        private static readonly object s_registryLock = new object();
        /// <summary>
        /// Keys are compared ignoring case, so registering "ABC" after "abc" replaces the earlier
        /// provider.
        /// </summary>
        private static readonly Dictionary<string, IRpgCapabilityProvider> s_providers = new Dictionary<string, IRpgCapabilityProvider>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Runs on the first use of the class, so the four default providers exist before any
        /// lookup.
        /// </summary>
        static RpgCapabilityRegistry()
        {
            RegisterDefaultProviders();
        }

        public static void Initialize() => RegisterDefaultProviders();

        /// <summary>
        /// Clearing first drops any provider added through RegisterProvider, so calling Initialize
        /// later also removes custom registrations.
        /// </summary>
        public static void RegisterDefaultProviders()
        {
            lock (s_registryLock)
            {
                s_providers.Clear();
                RegisterProviderInternal(new VanillaRpgCapabilityProvider());
                RegisterProviderInternal(new EpicMmoCapabilityProvider());
                RegisterProviderInternal(new EpicLootCapabilityProvider());
                RegisterProviderInternal(new TameMateMasteriesCapabilityProvider());
            }
        }

        public static void RegisterProvider(IRpgCapabilityProvider provider)
        {
            // Providers with a null or empty ProviderId are silently ignored.
            if (provider is null || string.IsNullOrEmpty(provider.ProviderId)) return;
            lock (s_registryLock)
            {
                RegisterProviderInternal(provider);
            }
        }

        /// <summary>
        /// Indexer assignment replaces an existing entry with the same ID instead of throwing.
        /// Callers must already hold the lock.
        /// </summary>
        private static void RegisterProviderInternal(IRpgCapabilityProvider provider) => s_providers[provider.ProviderId] = provider;

        /// <summary>
        /// Returns false for an empty ID or an ID that is not registered.
        /// </summary>
        public static bool UnregisterProvider(string providerId)
        {
            if (string.IsNullOrEmpty(providerId)) return false;
            lock (s_registryLock)
            {
                return s_providers.Remove(providerId);
            }
        }

        /// <summary>
        /// Tries a direct key lookup first. It then scans for a DisplayName match, a type-name
        /// prefix, or a substring of the key, and the first provider in enumeration order wins. For
        /// example, "masteries" matches the key "tamemate.masteries" by substring, and "TameMate"
        /// matches the class name prefix. Returns null when nothing matches.
        /// </summary>
        public static IRpgCapabilityProvider GetProvider(string providerIdOrAlias)
        {
            if (string.IsNullOrEmpty(providerIdOrAlias)) return null;
            lock (s_registryLock)
            {
                if (s_providers.TryGetValue(providerIdOrAlias, out var provider)) return provider;
                foreach (var kvp in s_providers)
                {
                    if (string.Equals(kvp.Key, providerIdOrAlias, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(kvp.Value.DisplayName, providerIdOrAlias, StringComparison.OrdinalIgnoreCase) ||
                        kvp.Value.GetType().Name.StartsWith(providerIdOrAlias, StringComparison.OrdinalIgnoreCase) ||
                        kvp.Key.IndexOf(providerIdOrAlias, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return kvp.Value;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Returns a copy, so callers can iterate without holding the lock while the registry
        /// changes.
        /// </summary>
        public static List<IRpgCapabilityProvider> GetAllProviders()
        {
            lock (s_registryLock)
            {
                return new List<IRpgCapabilityProvider>(s_providers.Values);
            }
        }

        public static RpgPlayerCapabilitySnapshot CapturePlayerSnapshot(object playerRef = null)
        {
            return CaptureSnapshot(playerRef);
        }

        /// <summary>
        /// Provider calls run outside the lock on the copied list. Each of the three layers has its
        /// own try block, so a provider that throws in one layer still contributes to the other
        /// two. A failure is recorded as a ReadError with a fixed capability type per layer.
        /// </summary>
        public static RpgPlayerCapabilitySnapshot CaptureSnapshot(object playerRef = null)
        {
            var snap = new RpgPlayerCapabilitySnapshot();
            // Name, weapon and shield fields are filled only for a non-null player reference.
            if (playerRef != null) PopulatePlayerVisuals(snap, playerRef);

            var permMeasurements = new List<RpgCapabilityMeasurement>();
            var equipMeasurements = new List<RpgCapabilityMeasurement>();
            var buffMeasurements = new List<RpgCapabilityMeasurement>();

            var providers = GetAllProviders();
            for (int i = 0; i < providers.Count; i++)
            {
                var p = providers[i];
                if (p is null) continue;
                try { p.CollectPermanentCapabilities(playerRef, permMeasurements); } catch (Exception ex) { permMeasurements.Add(RpgCapabilityMeasurement.CreateUnavailable(RpgCapabilityType.PhysicalPower, InformationLayer.PermanentProgression, p.ProviderId, CapabilityStatus.ReadError, ex.Message)); }
                try { p.CollectEquipmentCapabilities(playerRef, equipMeasurements); } catch (Exception ex) { equipMeasurements.Add(RpgCapabilityMeasurement.CreateUnavailable(RpgCapabilityType.Defense, InformationLayer.ActiveEquipment, p.ProviderId, CapabilityStatus.ReadError, ex.Message)); }
                try { p.CollectTemporaryCapabilities(playerRef, buffMeasurements); } catch (Exception ex) { buffMeasurements.Add(RpgCapabilityMeasurement.CreateUnavailable(RpgCapabilityType.Vitality, InformationLayer.TemporaryBuffs, p.ProviderId, CapabilityStatus.ReadError, ex.Message)); }
            }

            // Both vectors must be aggregated before the effective profile is built, because the
            // blend reads their averaged fields. Temporary buffs are not averaged and are appended
            // as the raw list.
            AggregateVector(snap.PermanentProgression, permMeasurements);
            AggregateVector(snap.ActiveEquipment, equipMeasurements);
            SynthesizeEffectiveProfile(snap);
            snap.TemporaryBuffs.AddRange(buffMeasurements);
            return snap;
        }

        /// <summary>
        /// NoInlining isolates the Player-dependent code, as in ExtractTamerRank.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void PopulatePlayerVisuals(RpgPlayerCapabilitySnapshot snap, object playerRef)
        {
            var p = playerRef as Player;
            if (p == null) return;
            snap.PlayerName = p.GetPlayerName() ?? "Unknown";
            var weapon = p.GetCurrentWeapon();
            if (weapon != null) snap.ActiveWeaponCategory = VanillaRpgCapabilityProvider.ResolveWeaponCategory(weapon);
            // When there is no left-hand item, the current weapon is used, so ActiveShieldType can
            // hold the weapon's name.
            var shield = p.LeftItem ?? p.GetCurrentWeapon();
            if (shield != null && shield.m_shared != null) snap.ActiveShieldType = shield.m_shared.m_name;
        }

        /// <summary>
        /// Every measurement is kept in the Measurements list, including unavailable ones. Only
        /// Valid and Zero entries are averaged per capability, and Sorcery and ElementalPower share
        /// one average. For example, PhysicalPower entries of 0.4 and 0.8 (Valid) plus one
        /// ReadError give 0.6. A capability with no usable entries keeps whatever value the vector
        /// already held.
        /// </summary>
        private static void AggregateVector(UniversalCapabilityVector target, List<RpgCapabilityMeasurement> measurements)
        {
            if (target is null || measurements is null) return;
            target.Measurements.AddRange(measurements);

            float vit = 0f, phys = 0f, def = 0f, mob = 0f, stam = 0f, prec = 0f, sorc = 0f, wep = 0f, comp = 0f;
            int cVit = 0, cPhys = 0, cDef = 0, cMob = 0, cStam = 0, cPrec = 0, cSorc = 0, cWep = 0, cComp = 0;

            for (int i = 0; i < measurements.Count; i++)
            {
                var m = measurements[i];
                if ((m.Status != CapabilityStatus.Valid && m.Status != CapabilityStatus.Zero)) continue;
                switch (m.CapabilityType)
                {
                    case RpgCapabilityType.Vitality: vit += m.NormalizedValue; cVit++; break;
                    case RpgCapabilityType.PhysicalPower: phys += m.NormalizedValue; cPhys++; break;
                    case RpgCapabilityType.Defense: def += m.NormalizedValue; cDef++; break;
                    case RpgCapabilityType.Mobility: mob += m.NormalizedValue; cMob++; break;
                    case RpgCapabilityType.StaminaMastery: stam += m.NormalizedValue; cStam++; break;
                    case RpgCapabilityType.Precision: prec += m.NormalizedValue; cPrec++; break;
                    case RpgCapabilityType.Sorcery:
                    case RpgCapabilityType.ElementalPower: sorc += m.NormalizedValue; cSorc++; break;
                    case RpgCapabilityType.WeaponMastery: wep += m.NormalizedValue; cWep++; break;
                    case RpgCapabilityType.CompanionAffinity: comp += m.NormalizedValue; cComp++; break;
                }
            }
            if (cVit > 0) target.Vitality = vit / (float)cVit;
            if (cPhys > 0) target.PhysicalPower = phys / (float)cPhys;
            if (cDef > 0) target.Defense = def / (float)cDef;
            if (cMob > 0) target.Mobility = mob / (float)cMob;
            if (cStam > 0) target.StaminaMastery = stam / (float)cStam;
            if (cPrec > 0) target.Precision = prec / (float)cPrec;
            if (cSorc > 0) target.Sorcery = sorc / (float)cSorc;
            if (cWep > 0) target.WeaponMastery = wep / (float)cWep;
            if (cComp > 0) target.CompanionAffinity = comp / (float)cComp;
            target.ClampAll();
        }

        /// <summary>
        /// Blends the two layers with fixed weights per capability that sum to 1. For example, a
        /// permanent Defense of 0.5 and an equipment Defense of 1.0 give 0.5×0.4 + 1.0×0.6 = 0.8.
        /// CompanionAffinity comes only from the permanent layer. Null inputs are replaced with
        /// fresh vectors.
        /// </summary>
        public static UniversalCapabilityVector CalculateEffectiveVector(UniversalCapabilityVector permanent, UniversalCapabilityVector equipment)
        {
            var p = permanent ?? new UniversalCapabilityVector();
            var e = equipment ?? new UniversalCapabilityVector();
            var eff = new UniversalCapabilityVector
            {
                Vitality = Mathf.Clamp01((p.Vitality * 0.7f) + (e.Vitality * 0.3f)),
                PhysicalPower = Mathf.Clamp01((p.PhysicalPower * 0.5f) + (e.PhysicalPower * 0.5f)),
                Defense = Mathf.Clamp01((p.Defense * 0.4f) + (e.Defense * 0.6f)),
                Mobility = Mathf.Clamp01((p.Mobility * 0.7f) + (e.Mobility * 0.3f)),
                StaminaMastery = Mathf.Clamp01((p.StaminaMastery * 0.7f) + (e.StaminaMastery * 0.3f)),
                Precision = Mathf.Clamp01((p.Precision * 0.6f) + (e.Precision * 0.4f)),
                Sorcery = Mathf.Clamp01((p.Sorcery * 0.6f) + (e.Sorcery * 0.4f)),
                WeaponMastery = Mathf.Clamp01((p.WeaponMastery * 0.6f) + (e.WeaponMastery * 0.4f)),
                CompanionAffinity = Mathf.Clamp01(p.CompanionAffinity)
            };
            // Weapon breakdown merge: permanent entries are copied first, then each equipment
            // entry keeps the larger of the two values for its key.
            foreach (var kvp in p.WeaponBreakdown) eff.WeaponBreakdown[kvp.Key] = kvp.Value;
            foreach (var kvp in e.WeaponBreakdown)
            {
                float curr = eff.GetWeaponAffinity(kvp.Key);
                eff.WeaponBreakdown[kvp.Key] = Mathf.Max(curr, kvp.Value);
            }
            eff.ClampAll();
            return eff;
        }

        private static void SynthesizeEffectiveProfile(RpgPlayerCapabilitySnapshot snap)
        {
            snap.EffectiveProfile = CalculateEffectiveVector(snap.PermanentProgression, snap.ActiveEquipment);
        }
    }

    /// <summary>
    /// Point-in-time copy of the player's combat numbers. All fields stay at their default values
    /// when the reference is null or is not a Player.
    /// </summary>
    public struct LiveCombatStats
    {
        public float CurrentHealth;
        public float MaxHealth;
        public float CurrentStamina;
        public float MaxStamina;
        public float CurrentEitr;
        public float MaxEitr;
        public float BodyArmor;
        public float BlockPower;
        public string EquippedWeaponName;
        public string EquippedShieldName;

        public static LiveCombatStats Capture(object playerRef)
        {
            var s = new LiveCombatStats();
            if (playerRef == null) return s;
            CaptureInternal(playerRef, ref s);
            return s;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CaptureInternal(object playerRef, ref LiveCombatStats stats)
        {
            var p = playerRef as Player;
            if (p == null) return;
            // Each getter group has its own try block, so one failing read leaves only its own
            // fields at default. If a max getter throws, the current value in that pair has
            // already been set.
            try { stats.CurrentHealth = p.GetHealth(); stats.MaxHealth = p.GetMaxHealth(); } catch {}
            try { stats.CurrentStamina = p.GetStamina(); stats.MaxStamina = p.GetMaxStamina(); } catch {}
            try { stats.CurrentEitr = p.GetEitr(); stats.MaxEitr = p.GetMaxEitr(); } catch {}
            try { stats.BodyArmor = p.GetBodyArmor(); } catch {}
            try
            {
                var weapon = p.GetCurrentWeapon();
                // Uses the localized name when a Localization instance exists, otherwise the raw
                // name token.
                if (weapon != null && weapon.m_shared != null) stats.EquippedWeaponName = Localization.instance != null ? Localization.instance.Localize(weapon.m_shared.m_name) : weapon.m_shared.m_name;
            }
            catch {}
            try
            {
                var shield = p.LeftItem;
                if (shield != null && shield.m_shared != null)
                {
                    stats.EquippedShieldName = Localization.instance != null ? Localization.instance.Localize(shield.m_shared.m_name) : shield.m_shared.m_name;
                    // BlockPower is computed only when a left-hand item is present. The skill
                    // factor falls back to 0 when the player has no skills object.
                    float blockSkill = p.GetSkills() != null ? p.GetSkills().GetSkillFactor(Skills.SkillType.Blocking) : 0f;
                    stats.BlockPower = shield.GetBlockPower(blockSkill);
                }
            }
            catch {}
        }
    }

    /// <summary>
    /// Display record for one mastery: its definition text plus the player's rank and progress.
    /// </summary>
    public struct LiveMasteryInfo
    {
        public MasteryId Id;
        public string Name;
        public string Category;
        public string Summary;
        public MasteryRank CurrentRank;
        public int CurrentProgress;
        public int RequiredProgress;
        public string RankTitle;
        public string RankPerks;
        public string NextQuest;

        /// <summary>
        /// Builds one entry per non-null catalog definition. An exception ends the loop but keeps
        /// the entries already added. The fallback list is used only when nothing was added: a null
        /// catalog, an empty catalog, or a failure before the first entry.
        /// </summary>
        public static List<LiveMasteryInfo> CaptureAll(object playerRef)
        {
            var list = new List<LiveMasteryInfo>();
            try
            {
                if (MasteriesSystem.Catalog == null) return list;
                foreach (var kvp in MasteriesSystem.Catalog)
                {
                    var def = kvp.Value;
                    if (def == null) continue;
                    var info = new LiveMasteryInfo
                    {
                        Id = def.Id,
                        Name = def.GetName(),
                        Category = def.GetCategory(),
                        Summary = def.GetSummary()
                    };
                    // Without a player reference, every mastery is shown as Locked with zero
                    // progress.
                    if (playerRef != null) CapturePlayerMasteryRank(def, playerRef, out info.CurrentRank, out info.CurrentProgress);
                    else { info.CurrentRank = MasteryRank.Locked; info.CurrentProgress = 0; }
                    // Title, perks, required amount and quest text come from the rank entry
                    // matching the current rank. If that entry is missing, the rank's enum name
                    // becomes the title and the other fields are emptied.
                    if (def.Ranks.TryGetValue(info.CurrentRank, out var rInfo) && rInfo != null)
                    {
                        info.RankTitle = rInfo.GetTitle();
                        info.RankPerks = rInfo.GetPerks();
                        info.RequiredProgress = rInfo.RequiredAmount;
                        info.NextQuest = rInfo.GetQuestDesc();
                    }
                    else { info.RankTitle = info.CurrentRank.ToString(); info.RankPerks = string.Empty; info.RequiredProgress = 0; info.NextQuest = string.Empty; }
                    list.Add(info);
                }
            }
            catch {}
            if (list.Count == 0) PopulateFallbackMasteryList(list);
            return list;
        }

        /// <summary>
        /// Fills exactly eight hard-coded masteries in Spanish. All are Locked, with progress 0 of
        /// 100.
        /// </summary>
        private static void PopulateFallbackMasteryList(List<LiveMasteryInfo> list)
        {
            var tuples = new System.Tuple<MasteryId, string, string, string>[]
            {
                System.Tuple.Create(MasteryId.BeastKing, "Rey de las Bestias", "Criaturas", "Liderazgo sobre fieras salvajes."),
                System.Tuple.Create(MasteryId.FeralBastion, "Baluarte Feral", "Criaturas", "Resistencia y mitigación para compañeros."),
                System.Tuple.Create(MasteryId.AlphaBloodline, "Linaje Alfa", "Criaturas", "Mejora genética en crianza."),
                System.Tuple.Create(MasteryId.StormBeasts, "Bestias de Tormenta", "Criaturas", "Poder elemental en bestias."),
                System.Tuple.Create(MasteryId.MasterTamer, "Maestro Domador", "Jugador", "Velocidad y eficacia en doma."),
                System.Tuple.Create(MasteryId.GrandCavalier, "Gran Jinete", "Jugador", "Dominio absoluto de monturas."),
                System.Tuple.Create(MasteryId.ApexTracker, "Rastreador Ápice", "Jugador", "Detección y velocidad en exploración."),
                System.Tuple.Create(MasteryId.BeastShaman, "Chamán Bestial", "Jugador", "Vínculo místico con manadas.")
            };
            for (int i = 0; i < tuples.Length; i++)
            {
                var t = tuples[i];
                list.Add(new LiveMasteryInfo { Id = t.Item1, Name = t.Item2, Category = t.Item3, Summary = t.Item4, CurrentRank = MasteryRank.Locked, RankTitle = "Bloqueado", RankPerks = string.Empty, CurrentProgress = 0, RequiredProgress = 100, NextQuest = "Desbloquear rango Iniciado" });
            }
        }

        /// <summary>
        /// NoInlining isolates the Player-dependent code. Both out values are always assigned, with
        /// Locked and 0 for non-Player references or a null definition.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CapturePlayerMasteryRank(MasteryDefinition def, object playerRef, out MasteryRank rank, out int progress)
        {
            var p = playerRef as Player;
            if (p != null && def != null)
            {
                rank = def.GetRank(p);
                progress = def.GetProgress(p);
            }
            else { rank = MasteryRank.Locked; progress = 0; }
        }
    }

    /// <summary>
    /// Display record for one external stat provider and a text summary of its active modifiers.
    /// </summary>
    public struct LiveProviderInfo
    {
        public string ProviderId;
        public string DisplayName;
        public bool IsActive;
        public ExternalProviderCapabilities Capabilities;
        public ProviderResponsibility Responsibility;
        public string ActiveMetrics;

        /// <summary>
        /// Reads from ExternalStatCatalog, not RpgCapabilityRegistry. One context is shared and
        /// passed by ref to every active provider, so metrics shown for a later provider include
        /// changes made by earlier ones. An exception outside the per-provider call stops the loop
        /// and returns the entries gathered so far.
        /// </summary>
        public static List<LiveProviderInfo> CaptureAll()
        {
            var list = new List<LiveProviderInfo>();
            try
            {
                var providers = ExternalStatCatalog.GetAllProviders();
                var ctx = CombatCalculationContext.CreateDefault();
                for (int i = 0; i < providers.Count; i++)
                {
                    var p = providers[i];
                    if (p is null) continue;
                    var info = new LiveProviderInfo
                    {
                        ProviderId = p.ProviderId,
                        DisplayName = p.DisplayName,
                        IsActive = p.IsActive,
                        Capabilities = p.Capabilities,
                        Responsibility = p.Responsibility
                    };
                    if (p.IsActive)
                    {
                        // A failed CollectModifiers is ignored, and the metrics are then formatted
                        // from the context as it stands.
                        try { p.CollectModifiers(ref ctx); } catch {}
                        info.ActiveMetrics = FormatActiveMetrics(p, ctx);
                    }
                    else
                    {
                        // Language is chosen by RpgCodexLocalization.IsSpanish.
                        info.ActiveMetrics = RpgCodexLocalization.IsSpanish ? "No detectado en el perfil activo (capacidades aisladas)" : "Not detected in active profile (capabilities isolated)";
                    }
                    list.Add(info);
                }
            }
            catch {}
            return list;
        }

        /// <summary>
        /// Type checks run in order and the first match wins. Unrecognized provider types get a
        /// generic line. F2 prints two decimals, and P0 prints a whole percentage, so 0.15 appears
        /// as 15 percent.
        /// </summary>
        private static string FormatActiveMetrics(IExternalStatProvider provider, CombatCalculationContext ctx)
        {
            if (provider is VanillaWorldStatProvider) return $"PlayerDmg: {ctx.PlayerDamageRate:F2}x | EnemyDmg: {ctx.EnemyDamageRate:F2}x";
            if (provider is SlsStatProvider) return $"HP/★: +{ctx.HealthMultiplierPerStar:P0} | Dmg/★: +{ctx.DamageMultiplierPerStar:P0}";
            if (provider is EpicMmoStatProvider) return $"PhysDmg/Pto: +{ctx.PhysicalDamagePerPoint:F2} | Armor/Pto: +{ctx.ArmorPerPoint:F2} | HP/Pto: +{ctx.HealthPerPoint:F1}";
            if (provider is EpicLootStatProvider) return "Afijos Mágicos y Botín Progresivo Activos";
            if (provider is BossAddStatProvider) return $"Boss HP Mult: {ctx.BossHealthMultiplier:F2}x | Speed: {ctx.BossAttackSpeedMultiplier:F2}x";
            if (provider is MonsterDbStatProvider) return "Prefabs Personalizados y Variantes MonsterDB";
            return "Coexistencia pasiva verificada sin conflictos";
        }
    }
}

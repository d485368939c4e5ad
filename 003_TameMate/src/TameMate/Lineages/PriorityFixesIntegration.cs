/*
 * Installs Harmony patches on the TameMate core and on Valheim's Character and Procreation. Core
 * members are bound by name through reflection, and each patch's outcome goes into a report whose
 * feature states follow from which patches were installed. Tier identity (origin biome, natural
 * tier, seal and spawn flags) lives in each creature's ZDO behind IEvolutionaryStateStore, so the
 * pure resolve, lock, prepare and inherit methods also run on the in-memory double. ComputeTier's
 * prefix parks the character in a thread-static field that GetBiomeAt_Postfix reads and
 * ComputeTier_Postfix clears. Procreate's prefix snapshots all characters, two postfix passes
 * stamp inherited identity on eligible newcomers, and the mutation prefix rolls for the first
 * qualifying tamed one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using TameMate.SoldaVia;

namespace TameMate.Lineages
{
    /// <summary>
    /// Isolated module for Priority Fixes integration.
    /// Installs guarded Harmony patches for evolutionary tier identity, procreation inheritance,
    /// breeding mutations and companion rescue at the owner's corpse, and reports their state.
    /// </summary>
    public static class PriorityFixesIntegration
    {
        // ─── Diagnostics & Deterministic Report ──────────────────────────────

        /// <summary>
        /// Structured deterministic report of the PriorityFixes installation state.
        /// </summary>
        public sealed class PriorityFixesDiagnosticReport
        {
            /// <summary>
            /// Starts as NotInitialized and is replaced by EvaluateFeatureStates with Failed,
            /// Degraded or FullyOperational. Install compares against these exact strings when
            /// choosing its log level.
            /// </summary>
            public string OverallState { get; set; }
            /// <summary>
            /// Patch ids in the order they first succeeded. Both TryInstallPatchIsolated and the
            /// simulator add an id only when it is absent, so the list never holds duplicates.
            /// </summary>
            public List<string> InstalledPatches { get; private set; }
            /// <summary>
            /// Maps a patch id to its reason text. An id can appear here and in InstalledPatches at
            /// once, for example a simulated step listed twice that succeeds and then fails.
            /// EvaluateFeatureStates counts any such id as failed.
            /// </summary>
            public Dictionary<string, string> RejectedPatches { get; private set; }
            /// <summary>
            /// Filled only by EvaluateFeatureStates, with one entry per key of
            /// FeatureRequiredPatches. IsFeatureOperational treats an absent key as false.
            /// </summary>
            public Dictionary<string, bool> FeatureStates { get; private set; }
            public Dictionary<string, string[]> FeatureRequiredPatches { get; private set; }

            /// <summary>
            /// A new report lists no patches and no feature states. The requirement map is built
            /// per instance, so editing one report's map leaves other reports unchanged.
            /// </summary>
            public PriorityFixesDiagnosticReport()
            {
                OverallState = "NotInitialized";
                InstalledPatches = new List<string>();
                RejectedPatches = new Dictionary<string, string>(StringComparer.Ordinal);
                FeatureStates = new Dictionary<string, bool>(StringComparer.Ordinal);

                // Each feature lists the patch ids it needs. These ids must match the patchId
                // strings passed to TryInstallPatchIsolated in Install character for character,
                // because lookups are ordinal. SupremeTierEngine.ComputeTier and
                // Procreation.Procreate each feed two features, so one rejected patch can switch
                // off several features.
                FeatureRequiredPatches = new Dictionary<string, string[]>(StringComparer.Ordinal)
                {
                    { "BUG003_EliteConjunctions", new[] { "SupremeTierEngine.ComputeTier" } },

                    { "D0995_EvolutionaryIdentity", new[] { "SupremeTierEngine.GetBiomeAt", "SupremeTierEngine.ComputeTier", "Character.SetTamed", "Character.SetLevel", "Procreation.Procreate" } },

                    { "C02_DescendantOnlyMutations", new[] { "Procreation.Procreate", "BreedingMutationPatch.Postfix" } },

                    { "BUG004_CorpseRescueSafeguard", new[] { "PelroliaBridge.RescueCompanionsAtCorpseRoutine" } }
                };
            }

            public bool IsPatchInstalled(string patchId)
            {
                return !string.IsNullOrEmpty(patchId) && InstalledPatches.Contains(patchId);
            }

            public bool IsFeatureOperational(string featureId)
            {
                // A feature counts only after EvaluateFeatureStates has stored true for it. Before
                // that first evaluation, every feature reads as not operational.
                return !string.IsNullOrEmpty(featureId) && FeatureStates.TryGetValue(featureId, out bool v) && v;
            }

            public void EvaluateFeatureStates()
            {
                // Tracks whether every feature passed. It is combined with the rejection count
                // below to pick the overall state.
                bool all = true;
                foreach (var kvp in FeatureRequiredPatches)
                {
                    string featureId = kvp.Key;
                    string[] requirements = kvp.Value;
                    // A feature with a null or empty requirement list is never operational, rather
                    // than vacuously true.
                    bool featureOk = requirements != null && requirements.Length > 0;
                    if (featureOk)
                    {
                        for (int i = 0; i < requirements.Length; i++)
                        {
                            // A requirement fails if its patch never reached InstalledPatches or
                            // if a rejection exists under the same id. Example: BUG004 needs only
                            // the rescue routine patch, so it stays true when Character.SetTamed
                            // is rejected, while D0995 turns false.
                            if (!InstalledPatches.Contains(requirements[i]) || RejectedPatches.ContainsKey(requirements[i]))
                            {
                                featureOk = false;
                                break;
                            }
                        }
                    }
                    FeatureStates[featureId] = featureOk;
                    if (!featureOk) all = false;
                }

                // Failed takes precedence whenever nothing is installed, even with no rejection
                // recorded, as in an empty simulation. FullyOperational needs every feature true
                // and no rejection at all, so a rejected id that no feature requires still yields
                // Degraded.
                if (InstalledPatches.Count == 0)
                    OverallState = "Failed";
                else if (all && RejectedPatches.Count == 0)
                    OverallState = "FullyOperational";
                else
                    OverallState = "Degraded";
            }
        }

        /// <summary>
        /// The current report is replaced wholesale by Install and ResetForTesting. A reference
        /// taken from Diagnostics before a reinstall keeps pointing at the older object.
        /// </summary>
        private static PriorityFixesDiagnosticReport s_diagnostics = new PriorityFixesDiagnosticReport();
        public static PriorityFixesDiagnosticReport Diagnostics => s_diagnostics;

        // ─── Framework Bindings ───────────────────────────────────────────────

        public static class RuntimeBindings
        {
            /// <summary>
            /// Created lazily by the private Log property on first use and reused afterwards.
            /// </summary>
            public static ManualLogSource Log = null;
            /// <summary>
            /// Install sets this only when at least one patch was installed. A run in which every
            /// patch was rejected leaves it false, so Install can be called again.
            /// </summary>
            public static bool Installed = false;

            /// <summary>
            /// Both stay null when the PelroliaBridge type is missing. The rescue coroutine then
            /// grants no shield and sends no raven advice.
            /// </summary>
            public static FieldInfo GodShieldDictField = null;
            public static MethodInfo RavenAdviceMethod = null;

            /// <summary>
            /// Bound from CompanionState. The rescue routine calls these only when a companion has
            /// no ZDO from which to read owner, order and command flag directly.
            /// </summary>
            public static Func<Character, long> GetOwnerFunc = null;
            public static Func<Character, int> GetOrderFunc = null;
            public static Func<Character, bool> GetCommandActiveFunc = null;

            /// <summary>
            /// Resolved by full type name. When null, the rescue routine finds no motor component,
            /// so anchor clearing and the committed-target check are skipped.
            /// </summary>
            public static Type CompanionMotorType = null;
            public static MethodInfo ClearAnchorImmediateMethod = null;
            public static MethodInfo HasCommittedTargetMethod = null;

            /// <summary>
            /// GetTierFunc goes through MethodInfo.Invoke and Convert.ToInt32, mapping a null
            /// result to 1, so any integer-convertible return type works. The health and invalidate
            /// delegates are direct and need exact static signatures.
            /// </summary>
            public static Func<Character, int> GetTierFunc = null;
            public static Func<Character, float> GetHealthMultiplierFunc = null;
            public static Action<Character> InvalidateTierAction = null;
            public static Type CreatureTierType = null;
            /// <summary>
            /// Sixteen pre-boxed values of the core tier enum, indexed by numeric tier.
            /// ConvertTierToRuntimeReturnObject returns the same boxed object for a given tier
            /// instead of boxing a new one.
            /// </summary>
            public static object[] BoxedCreatureTiers = null;

            /// <summary>
            /// Inputs for BreedingMutationPatch_Prefix. A null entry drops its effect: no bonus, no
            /// pack mastery, no blood moon or cataclysm multiplier, and a 0.2 base chance when the
            /// chance reader itself is missing.
            /// </summary>
            public static Func<float> GetMutationChanceFunc = null;
            public static Func<Player, float> GetBreedingMutationBonusFunc = null;
            public static Action<Player, float> RaisePackMasteryAction = null;
            public static Func<bool> IsBloodMoonActiveFunc = null;
            public static Func<string> GetActiveCataclysmEventFunc = null;

            /// <summary>
            /// Used only in the 9-state branch of ResolveAndPersistEvolutionaryTier. There a null
            /// delegate or a throw means ascension level 0.
            /// </summary>
            public static Func<Heightmap.Biome, int> GetBiomeAscensionLevelFunc = null;

            /// <summary>
            /// Procreation's m_offspring prefab, whose name candidates are compared against. When
            /// this is null, every candidate passes the species check.
            /// </summary>
            public static FieldInfo ProcreationOffspringField = null;
        }

        // ─── Persistent ZDO Key Hashes ────────────────────────────────────────

        public static readonly int OwnerHash          = ComputeStableHash("tm_owner");
        /// <summary>
        /// Stores one of the OrderStay..OrderAttack constants below. The rescue routine clamps any
        /// value it reads back into 0..6.
        /// </summary>
        public static readonly int OrderHash          = ComputeStableHash("tm_order");
        /// <summary>
        /// Nonzero means a player command is active. Rescue eligibility rejects a companion whose
        /// active command is anything other than Follow.
        /// </summary>
        public static readonly int CommandActiveHash  = ComputeStableHash("tm_command_active");
        /// <summary>
        /// Every key is hashed once, at type initialisation, with ComputeStableHash, so the ZDO
        /// slot is fixed by the literal text. Changing a literal moves the slot and leaves values
        /// stored under the old hash unread.
        /// </summary>
        public static readonly int TierHash           = ComputeStableHash("tm_tier");
        /// <summary>
        /// Override slot, read with different ranges. Tier resolution uses values above 0 clamped
        /// to 1..11, the displayed tier accepts only 1..10, and ValidateTierAgainstBiomeProgression
        /// returns any value of 0 or more as is.
        /// </summary>
        public static readonly int TierOverrideHash   = ComputeStableHash("tm_tier_override");
        /// <summary>
        /// Saved base tier of a tamed creature, valid only in 1..10. The SetTamed prefix writes it
        /// for tames made during a cataclysm.
        /// </summary>
        public static readonly int SavedTierHash      = ComputeStableHash("TM_070_BaseTier");
        /// <summary>
        /// A value of 1 forces tier 11 in ResolveAndPersistEvolutionaryTier, before any override is
        /// read.
        /// </summary>
        public static readonly int IsUndeadHash       = ComputeStableHash("TM_IsUndead");
        public static readonly int IsCataclysmicHash  = ComputeStableHash("TM_IsCataclysmic");
        /// <summary>
        /// When this is 1, a wild creature's natural tier is sealed at its next resolution, and
        /// PrepareForSetLevel leaves the seal in place.
        /// </summary>
        public static readonly int TierHpInitHash     = ComputeStableHash("tm_tier_hp_init");
        public static readonly int MutatedHash        = ComputeStableHash("tm_mutated");
        /// <summary>
        /// Once-only latch for the mutation roll. A nonzero value makes a newborn ineligible for
        /// identity propagation and for any further roll.
        /// </summary>
        public static readonly int MutationCheckedHash = ComputeStableHash("tm_mutation_checked");
        /// <summary>
        /// The XP, level and stat slots are read only to tell a progressed companion from a
        /// newborn. Any positive value, or a level above 1, disqualifies it.
        /// </summary>
        public static readonly int XpHash             = ComputeStableHash("tm_xp");
        public static readonly int CompanionLevelHash = ComputeStableHash("tm_level");
        public static readonly int StatHealthHash     = ComputeStableHash("tm_stat_health");
        public static readonly int StatDamageHash     = ComputeStableHash("tm_stat_damage");
        public static readonly int StatSpeedHash      = ComputeStableHash("tm_stat_speed");

        // D-09.9.5 Evolutionary Identity Hashes
        public static readonly int NaturalTierHash          = ComputeStableHash("tm_natural_tier");
        /// <summary>
        /// Holds the integer value of Heightmap.Biome. 0 (None) means unset, so every reader treats
        /// only values above 0 as a pinned origin.
        /// </summary>
        public static readonly int OriginBiomeHash          = ComputeStableHash("tm_origin_biome");
        /// <summary>
        /// A value of 1 freezes the natural tier. ResolveAndPersistEvolutionaryTier then returns
        /// the stored tier instead of recomputing it for a wild creature.
        /// </summary>
        public static readonly int NaturalTierSealedHash    = ComputeStableHash("tm_natural_sealed");
        /// <summary>
        /// Records that the first natural SetLevel was seen. PrepareForSetLevel unseals a wild
        /// creature only while this flag is unset.
        /// </summary>
        public static readonly int SpawnLevelInitHash       = ComputeStableHash("tm_spawn_lvl_init");

        /// <summary>
        /// Values persisted under OrderHash. Rescue eligibility treats Follow specially and
        /// excludes MoveTo, Guard, Patrol and Home for direct followers, while Stay and Attack pass
        /// there.
        /// </summary>
        public const int OrderStay   = 0;
        public const int OrderFollow = 1;
        public const int OrderMoveTo = 2;
        public const int OrderGuard  = 3;
        public const int OrderPatrol = 4;
        public const int OrderHome   = 5;
        public const int OrderAttack = 6;

        /// <summary>
        /// Creates the TameMate.PriorityFixes source on first access and caches it in
        /// RuntimeBindings.Log. Later reads return the same source.
        /// </summary>
        private static ManualLogSource Log
        {
            get
            {
                if (RuntimeBindings.Log == null)
                    RuntimeBindings.Log = BepInEx.Logging.Logger.CreateLogSource("TameMate.PriorityFixes");
                return RuntimeBindings.Log;
            }
        }

        // ─── FrameworkStringHash Polyfill ────────────────────────────────────
        
        /// <summary>
        /// Computes a stable 32-bit hash of a string identical to Valheim's Utils.GetStableHashCode().
        /// </summary>
        public static int ComputeStableHash(string str)
        {
            // Null maps to 0, which differs from the hash of the empty string.
            if (str == null) return 0;
            // Two djb2-style accumulators start at 5381 and run in lockstep. Even-indexed
            // characters feed num and odd-indexed characters feed num2.
            int num = 5381;
            int num2 = num;
            // Advances two characters per step and stops at the end or at the first '\0'. Text
            // after an embedded NUL therefore does not affect the hash.
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                // (num << 5) + num equals num * 33, and it wraps silently because C# integer
                // arithmetic is unchecked by default. Example: 'a' (97) on the seed gives 5381*33
                // = 177573, and XOR 97 gives 177604.
                num = ((num << 5) + num) ^ (int)str[i];
                // An odd-length string leaves through this break, so its last character reaches
                // only num. For "a", num2 stays at 5381.
                if (i == str.Length - 1 || str[i + 1] == '\0')
                    break;
                num2 = ((num2 << 5) + num2) ^ (int)str[i + 1];
            }
            // Mixes the two accumulators with a fixed odd multiplier. The product and the sum both
            // wrap, so the result can be any int, including a negative one.
            return num + num2 * 1566083941;
        }

        // ─── Evolutionary State Store Interface & Model ──────────────────────

        /// <summary>
        /// Testable decoupling model for evolutionary persistence state.
        /// Isolates the patching logic from ZDO objects.
        /// </summary>
        public interface IEvolutionaryStateStore
        {
            /// <summary>
            /// IsValid gates everything: both implementations return defaultValue from GetInt and
            /// drop SetInt while it is false.
            /// </summary>
            bool IsValid { get; }
            bool IsOwner { get; }
            /// <summary>
            /// Called only by LockNaturalIdentityOnTame, so that the writes which follow the claim
            /// are accepted.
            /// </summary>
            void ClaimOwnership();
            int GetInt(int keyHash, int defaultValue);
            void SetInt(int keyHash, int value);
        }

        /// <summary>
        /// Production implementation of IEvolutionaryStateStore backed by real Valheim ZDO.
        /// Only the owner writes.
        /// </summary>
        public sealed class ValheimEvolutionaryStateStore : IEvolutionaryStateStore
        {
            /// <summary>
            /// Both references are kept as given. A null or invalid view makes IsValid false, after
            /// which the store returns defaults and writes nothing.
            /// </summary>
            private readonly ZNetView m_znv;
            private readonly ZDO m_zdo;

            public ValheimEvolutionaryStateStore(ZNetView znv, ZDO zdo)
            {
                m_znv = znv;
                m_zdo = zdo;
            }

            public bool IsValid => m_znv != null && m_znv.IsValid() && m_zdo != null;
            /// <summary>
            /// Recomputed from the view on every access, so ownership changes between calls are
            /// picked up.
            /// </summary>
            public bool IsOwner => IsValid && m_znv.IsOwner();

            public void ClaimOwnership()
            {
                // Claims only when the store is valid and not already owned. The transfer itself
                // is left to ZNetView.
                if (IsValid && !m_znv.IsOwner())
                    m_znv.ClaimOwnership();
            }

            public int GetInt(int keyHash, int defaultValue)
            {
                // An invalid store returns the caller's default. A valid ZDO returns that same
                // default for a key that was never set.
                if (!IsValid) return defaultValue;
                return m_zdo.GetInt(keyHash, defaultValue);
            }

            public void SetInt(int keyHash, int value)
            {
                if (!IsValid) return;
                // Writes from non-owners are skipped.
                if (!m_znv.IsOwner()) return;
                m_zdo.Set(keyHash, value, false);
            }
        }

        /// <summary>
        /// Deterministic headless double implementing IEvolutionaryStateStore.
        /// Simulates valid ZDO slots, remote non-owners, authority switching, and synchronized writes in memory.
        /// </summary>
        public sealed class InMemoryEvolutionaryStateStore : IEvolutionaryStateStore
        {
            /// <summary>
            /// Both flags have public setters, so tests can flip validity and ownership between
            /// calls to simulate authority changes.
            /// </summary>
            private bool m_isValid;
            private bool m_isOwner;
            /// <summary>
            /// These counters record successful claims, writes dropped for lack of ownership, and
            /// applied writes. Writes to an invalid store touch none of them.
            /// </summary>
            private int m_claimCount;
            private int m_blockedWriteCount;
            private int m_writeCount;

            /// <summary>
            /// An unset key returns the caller's default, like a fresh ZDO slot.
            /// </summary>
            private readonly Dictionary<int, int> m_values = new Dictionary<int, int>();

            public InMemoryEvolutionaryStateStore(bool isValid, bool isOwner)
            {
                m_isValid = isValid;
                m_isOwner = isOwner;
            }

            public bool IsValid
            {
                get => m_isValid;
                set => m_isValid = value;
            }

            public bool IsOwner
            {
                get => m_isOwner;
                set => m_isOwner = value;
            }

            public int ClaimCount => m_claimCount;
            public int BlockedWriteCount => m_blockedWriteCount;
            public int WriteCount => m_writeCount;

            public void ClaimOwnership()
            {
                // Counts only real transitions. Claiming while already owner, or while invalid,
                // leaves ClaimCount unchanged.
                if (m_isValid && !m_isOwner)
                {
                    m_isOwner = true;
                    m_claimCount++;
                }
            }

            public int GetInt(int keyHash, int defaultValue)
            {
                // Turning IsValid off hides stored values: reads return the default even though
                // m_values keeps its entries.
                if (!m_isValid) return defaultValue;
                if (m_values.TryGetValue(keyHash, out int val))
                    return val;
                return defaultValue;
            }

            public void SetInt(int keyHash, int value)
            {
                if (!m_isValid) return;
                // A non-owner write is counted as blocked and discarded, following the same
                // owner-only rule as the ZDO-backed store.
                if (!m_isOwner)
                {
                    m_blockedWriteCount++;
                    return;
                }
                m_values[keyHash] = value;
                m_writeCount++;
            }

            /// <summary>
            /// Copies every stored value into a new store with the same validity, zeroed counters
            /// and the chosen owner flag. This models reloading the same saved state under
            /// different authority.
            /// </summary>
            public InMemoryEvolutionaryStateStore CloneForReload(bool newIsOwner)
            {
                var clone = new InMemoryEvolutionaryStateStore(m_isValid, newIsOwner);
                foreach (var kvp in m_values)
                    clone.m_values[kvp.Key] = kvp.Value;
                return clone;
            }
        }

        // ─── Isolated, Non-Throwing Harmony Installer ────────────────────────

        /// <summary>
        /// Safely installs a Harmony patch on a target method wrapped in a try-catch.
        /// Verifies patch installation and records rejections.
        /// </summary>
        private static bool TryInstallPatchIsolated(
            PriorityFixesDiagnosticReport report,
            string patchId,
            MethodBase targetMethod,
            Action applyPatch)
        {
            // A missing target is recorded as a rejection before applyPatch runs. A failed lookup
            // therefore shows up in the report under its patch id.
            if (targetMethod == null)
            {
                report.RejectedPatches[patchId] = "Target method not found on assembly.";
                Log.LogWarning($"[PriorityFixes] Patch '{patchId}' skipped: target method not found.");
                return false;
            }

            // applyPatch is expected to call harmony.Patch on targetMethod. Afterwards the target
            // must carry at least one prefix, postfix or transpiler; otherwise the id is recorded
            // as rejected even though Patch returned normally.
            try
            {
                // Apply harmony patch
                applyPatch();

                // Post-install verification using Harmony APIs
                var patchInfo = Harmony.GetPatchInfo(targetMethod);
                bool hasActivePatches = patchInfo != null &&
                    ((patchInfo.Prefixes != null && patchInfo.Prefixes.Count > 0) ||
                     (patchInfo.Postfixes != null && patchInfo.Postfixes.Count > 0) ||
                     (patchInfo.Transpilers != null && patchInfo.Transpilers.Count > 0));

                if (!hasActivePatches)
                {
                    report.RejectedPatches[patchId] = "Harmony.GetPatchInfo returned no active patches after Patch().";
                    Log.LogError($"[PriorityFixes] Patch '{patchId}' failed post-install verification.");
                    return false;
                }

                // Repeated calls for the same id do not duplicate the entry.
                if (!report.InstalledPatches.Contains(patchId))
                    report.InstalledPatches.Add(patchId);

                return true;
            }
            catch (Exception ex)
            {
                // The innermost exception's message is recorded, which for a wrapper such as
                // TargetInvocationException is the message of the underlying error.
                string errorMsg = ex.GetBaseException() != null ? ex.GetBaseException().Message : ex.Message;
                report.RejectedPatches[patchId] = errorMsg;
                Log.LogError($"[PriorityFixes] Patch '{patchId}' rejected by Harmony: {errorMsg}");
                return false;
            }
        }

        /// <summary>
        /// Simulates patch installation steps in memory and evaluates the resulting feature states.
        /// </summary>
        public static PriorityFixesDiagnosticReport SimulateIsolatedPatchInstallation(
            IEnumerable<KeyValuePair<string, Func<bool>>> patchSteps)
        {
            // The simulation builds a private report and never touches s_diagnostics, so it leaves
            // the live installation state unchanged.
            var report = new PriorityFixesDiagnosticReport();
            // A null sequence gives an empty report, which EvaluateFeatureStates marks Failed with
            // every feature false.
            if (patchSteps == null)
            {
                report.EvaluateFeatureStates();
                return report;
            }

            foreach (var step in patchSteps)
            {
                string patchId = step.Key;
                try
                {
                    // A null delegate counts as a failure, and a step that throws is recorded with
                    // its own message. Steps run in sequence order, so a later failure of an id
                    // that succeeded earlier leaves that id in both collections.
                    bool success = step.Value != null && step.Value();
                    if (success)
                    {
                        if (!report.InstalledPatches.Contains(patchId))
                            report.InstalledPatches.Add(patchId);
                    }
                    else
                    {
                        report.RejectedPatches[patchId] = "Simulated patch returned false.";
                    }
                }
                catch (Exception ex)
                {
                    report.RejectedPatches[patchId] = ex.Message;
                }
            }

            // Example: steps for GetBiomeAt, ComputeTier, SetTamed, SetLevel and Procreate, all
            // returning true, make D0995 and BUG003 true and C02 and BUG004 false. With no
            // rejections but not every feature true, the state is Degraded.
            report.EvaluateFeatureStates();
            return report;
        }

        /// <summary>
        /// Resets static installation flags and diagnostics for deterministic headless testing.
        /// </summary>
        public static void ResetForTesting()
        {
            // The RuntimeBindings delegates and the log source are left untouched. Only the
            // install flag and the report are reset, so Install runs again on its next call.
            RuntimeBindings.Installed = false;
            s_diagnostics = new PriorityFixesDiagnosticReport();
        }

        // ─── Installation ─────────────────────────────────────────────────────

        public static void Install(Harmony harmony, Assembly coreAssembly)
        {
            // After a successful install, later calls do nothing. A null Harmony or assembly
            // returns before the report is replaced, so Diagnostics keeps showing the previous
            // state.
            if (RuntimeBindings.Installed || harmony == null || coreAssembly == null) return;

            // The new report is published before any work starts. Diagnostics therefore reflects
            // this attempt, including one cut short by the outer catch.
            var report = new PriorityFixesDiagnosticReport();
            s_diagnostics = report;

            try
            {
                // Resolve core types
                RuntimeBindings.CreatureTierType = coreAssembly.GetType("TameMate.CreatureTier");
                // Values 0..15 are boxed even if the enum declares fewer names, because
                // Enum.ToObject accepts any underlying value.
                if (RuntimeBindings.CreatureTierType != null && RuntimeBindings.CreatureTierType.IsEnum)
                {
                    RuntimeBindings.BoxedCreatureTiers = new object[16];
                    for (int t = 0; t < RuntimeBindings.BoxedCreatureTiers.Length; t++)
                        RuntimeBindings.BoxedCreatureTiers[t] = Enum.ToObject(RuntimeBindings.CreatureTierType, t);
                }

                // Null when the field is missing, in which case offspring name matching is
                // skipped.
                RuntimeBindings.ProcreationOffspringField = AccessTools.Field(typeof(Procreation), "m_offspring");

                // Each block below checks its type for null, and a missing type leaves its
                // bindings null. For SupremeTierEngine, the two patches are then never attempted,
                // so they appear in neither list and their features go false.
                var supremeTierEngineType   = coreAssembly.GetType("TameMate.SupremeTierEngine");
                var pelroliaBridgeType        = coreAssembly.GetType("TameMate.PelroliaBridge");
                var companionStateType      = coreAssembly.GetType("TameMate.CompanionState");
                var tameMateConfigType      = coreAssembly.GetType("TameMate.TameMateConfig");
                var skillsEngineType        = coreAssembly.GetType("TameMate.SkillsEngine");
                var bloodMoonManagerType    = coreAssembly.GetType("TameMate.BloodMoonManager");
                var cataclysmIntegrationType = coreAssembly.GetType("TameMate.CataclysmIntegration");
                var breedingMutationEngineType = coreAssembly.GetType("TameMate.BreedingMutationEngine");

                // ─── Bind Delegates via AccessTools ───
                RuntimeBindings.CompanionMotorType = coreAssembly.GetType("TameMate.CompanionMotor");

                // The inner try keeps a signature mismatch here from aborting the install. Owner
                // and CommandActive need exact static signatures. Order is invoked through
                // reflection and converted, so a null return reads as OrderStay (0).
                if (companionStateType != null)
                {
                    try
                    {
                        var ownerMethod = AccessTools.Method(companionStateType, "Owner", new[] { typeof(Character) });
                        if (ownerMethod != null) 
                            RuntimeBindings.GetOwnerFunc = (Func<Character, long>)Delegate.CreateDelegate(typeof(Func<Character, long>), ownerMethod);
                        
                        var orderMethod = AccessTools.Method(companionStateType, "Order", new[] { typeof(Character) });
                        if (orderMethod != null) RuntimeBindings.GetOrderFunc = (c) => { object r = orderMethod.Invoke(null, new object[] { c }); return r == null ? 0 : Convert.ToInt32(r); };

                        var commandActiveMethod = AccessTools.Method(companionStateType, "CommandActive", new[] { typeof(Character) });
                        if (commandActiveMethod != null) 
                            RuntimeBindings.GetCommandActiveFunc = (Func<Character, bool>)Delegate.CreateDelegate(typeof(Func<Character, bool>), commandActiveMethod);
                    }
                    catch (Exception ex) 
                    { 
                        Log.LogWarning("[PriorityFixes] CompanionState binding warning: " + ex.Message); 
                    }
                }

                // Both are parameterless instance methods, invoked later on the motor component.
                // Either one may be null independently of the other.
                if (RuntimeBindings.CompanionMotorType != null)
                {
                    RuntimeBindings.ClearAnchorImmediateMethod = AccessTools.Method(RuntimeBindings.CompanionMotorType, "ClearAnchorImmediate", Type.EmptyTypes);
                    RuntimeBindings.HasCommittedTargetMethod = AccessTools.Method(RuntimeBindings.CompanionMotorType, "HasCommittedTarget", Type.EmptyTypes);
                }

                if (tameMateConfigType != null)
                {
                    // The two fields are read each time the delegate runs, not once here, so
                    // config changes made after install take effect.
                    var mutChanceField = AccessTools.Field(tameMateConfigType, "MutationChance");
                    var mutEnabledField = AccessTools.Field(tameMateConfigType, "BreedingMutationsEnabled");
                    // A null config field, or the core's mutation toggle turned off, yields 0, which
                    // disables mutation. A missing Value property or any read error yields the 0.2
                    // default instead.
                    if (mutChanceField != null) RuntimeBindings.GetMutationChanceFunc = () =>
                    {
                        try
                        {
                            object on = mutEnabledField != null ? mutEnabledField.GetValue(null) : null;
                            if (on != null && false.Equals(on.GetType().GetProperty("Value")?.GetValue(on, null))) return 0f;
                            object mut = mutChanceField.GetValue(null);
                            if (mut == null) return 0f;
                            var valProp = mut.GetType().GetProperty("Value");
                            if (valProp != null)
                                return Convert.ToSingle(valProp.GetValue(mut, null));
                        }
                        catch { }
                        return 0.2f;
                    };
                }

                // These delegates are created outside any inner try. A signature mismatch throws
                // to the outer catch and ends Install with only the patches applied so far.
                if (skillsEngineType != null)
                {
                    var bonusMethod = AccessTools.Method(skillsEngineType, "GetBreedingMutationBonus", new[] { typeof(Player) });
                    if (bonusMethod != null) 
                        RuntimeBindings.GetBreedingMutationBonusFunc = (Func<Player, float>)Delegate.CreateDelegate(typeof(Func<Player, float>), bonusMethod);
                    
                    var raisePackMethod = AccessTools.Method(skillsEngineType, "RaisePackMastery", new[] { typeof(Player), typeof(float) });
                    if (raisePackMethod != null) 
                        RuntimeBindings.RaisePackMasteryAction = (Action<Player, float>)Delegate.CreateDelegate(typeof(Action<Player, float>), raisePackMethod);
                }

                // GetGetMethod(true) also returns a non-public getter. The property must be
                // static, because the getter is bound as a Func<bool> with no target.
                if (bloodMoonManagerType != null)
                {
                    var isActiveProp = AccessTools.Property(bloodMoonManagerType, "IsActive");
                    if (isActiveProp != null && isActiveProp.GetGetMethod(true) != null)
                        RuntimeBindings.IsBloodMoonActiveFunc = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), isActiveProp.GetGetMethod(true));
                }

                if (cataclysmIntegrationType != null)
                {
                    // When bound, the same delegate is also handed to CataclysmicStateReader, so
                    // both read one source.
                    var eventProp = AccessTools.Property(cataclysmIntegrationType, "ActiveEvent");
                    if (eventProp != null)
                    {
                        var getter = eventProp.GetGetMethod(nonPublic: true);
                        if (getter != null)
                        {
                            RuntimeBindings.GetActiveCataclysmEventFunc = (Func<string>)Delegate.CreateDelegate(typeof(Func<string>), getter);
                            CataclysmicStateReader.ActiveCataclysmEventFunc = RuntimeBindings.GetActiveCataclysmEventFunc;
                        }
                    }
                }

                // Used only when the core exposes no ActiveEvent getter. AccessTools.TypeByName
                // searches loaded assemblies for the type and yields null when none has it, which
                // leaves the cataclysm reader unbound.
                if (RuntimeBindings.GetActiveCataclysmEventFunc == null)
                {
                    var worldEventManagerType = AccessTools.TypeByName("WorldCataclysms.Core.WorldEventManager");
                    if (worldEventManagerType != null)
                    {
                        var instanceProp = AccessTools.Property(worldEventManagerType, "Instance");
                        var phaseProp = AccessTools.Property(worldEventManagerType, "Phase");
                        var eventTypeProp = AccessTools.Property(worldEventManagerType, "EventType");

                        if (instanceProp != null && phaseProp != null && eventTypeProp != null)
                        {
                            var instGetter = instanceProp.GetGetMethod(nonPublic: true);
                            var phaseGetter = phaseProp.GetGetMethod(nonPublic: true);
                            var typeGetter = eventTypeProp.GetGetMethod(nonPublic: true);

                            if (instGetter != null && phaseGetter != null && typeGetter != null)
                            {
                                // Reads Instance, Phase and EventType on every call. An event
                                // counts only while Phase prints as Active or Warning, and the
                                // delegate then returns the EventType text. Any other phase, a
                                // null along the way, or an exception returns null.
                                RuntimeBindings.GetActiveCataclysmEventFunc = () =>
                                {
                                    try
                                    {
                                        var inst = instGetter.Invoke(null, null);
                                        if (inst == null) return null;

                                        var phase = phaseGetter.Invoke(inst, null);
                                        if (phase == null) return null;

                                        string phaseStr = phase.ToString();
                                        if (phaseStr == "Active" || phaseStr == "Warning")
                                        {
                                            var type = typeGetter.Invoke(inst, null);
                                            return type?.ToString();
                                        }
                                    }
                                    catch { }
                                    return null;
                                };
                                CataclysmicStateReader.ActiveCataclysmEventFunc = RuntimeBindings.GetActiveCataclysmEventFunc;
                            }
                        }
                    }
                }

                // The two SupremeTierEngine patches are attempted only when this type exists.
                if (supremeTierEngineType != null)
                {
                    var getTierMethod = AccessTools.Method(supremeTierEngineType, "GetTier", new[] { typeof(Character) });
                    // GetTier is wrapped the same way as Order, with a null result mapping to tier
                    // 1.
                    if (getTierMethod != null) RuntimeBindings.GetTierFunc = (c) => { object r = getTierMethod.Invoke(null, new object[] { c }); return r == null ? 1 : Convert.ToInt32(r); };

                    var healthMethod = AccessTools.Method(supremeTierEngineType, "GetTierHealthMultiplier", new[] { typeof(Character) });
                    if (healthMethod != null) 
                        RuntimeBindings.GetHealthMultiplierFunc = (Func<Character, float>)Delegate.CreateDelegate(typeof(Func<Character, float>), healthMethod);
                    
                    var invalidateMethod = AccessTools.Method(supremeTierEngineType, "InvalidateTier", new[] { typeof(Character) });
                    if (invalidateMethod != null) 
                        RuntimeBindings.InvalidateTierAction = (Action<Character>)Delegate.CreateDelegate(typeof(Action<Character>), invalidateMethod);
                    
                    var biomeAscensionMethod = AccessTools.Method(supremeTierEngineType, "GetBiomeAscensionLevel", new[] { typeof(Heightmap.Biome) });
                    if (biomeAscensionMethod != null) 
                        RuntimeBindings.GetBiomeAscensionLevelFunc = (Func<Heightmap.Biome, int>)Delegate.CreateDelegate(typeof(Func<Heightmap.Biome, int>), biomeAscensionMethod);
                    
                    // ─── D-09.9.5: Patch SupremeTierEngine.GetBiomeAt postfix ───
                    var getBiomeAtMethod = AccessTools.Method(supremeTierEngineType, "GetBiomeAt", new[] { typeof(Vector3) });
                    // The postfix depends on ComputeTier_Prefix having stored the character. If
                    // this patch is installed without the ComputeTier patch, it finds no character
                    // and leaves every biome untouched.
                    TryInstallPatchIsolated(report, "SupremeTierEngine.GetBiomeAt", getBiomeAtMethod, () =>
                    {
                        var postGetBiomeAt = AccessTools.Method(typeof(PriorityFixesIntegration), nameof(GetBiomeAt_Postfix));
                        harmony.Patch(getBiomeAtMethod, postfix: new HarmonyMethod(postGetBiomeAt));
                    });

                    // ─── D-09.9.5: Patch SupremeTierEngine.ComputeTier (Prefix setup, Postfix validation, Transpiler Or substitution) ───
                    var computeTierMethod = AccessTools.Method(supremeTierEngineType, "ComputeTier", 
                        new[] { typeof(Character), typeof(Heightmap.Biome).MakeByRefType() });
                    // Prefix, transpiler and postfix are registered in one Patch call, so they are
                    // verified together and recorded under one id.
                    TryInstallPatchIsolated(report, "SupremeTierEngine.ComputeTier", computeTierMethod, () =>
                    {
                        var preCompute = AccessTools.Method(typeof(PriorityFixesIntegration), nameof(ComputeTier_Prefix));
                        var transpile = AccessTools.Method(typeof(PriorityFixesIntegration), nameof(ComputeTier_Transpiler));
                        var postCompute = AccessTools.Method(typeof(PriorityFixesIntegration), nameof(ComputeTier_Postfix));
                        harmony.Patch(computeTierMethod, prefix: new HarmonyMethod(preCompute), postfix: new HarmonyMethod(postCompute), transpiler: new HarmonyMethod(transpile));
                    });
                }

                // ─── D-09.9.5: Patch Character.SetTamed & Character.SetLevel ───
                var setTamedMethod = AccessTools.Method(typeof(Character), nameof(Character.SetTamed), new[] { typeof(bool) });
                // The High-priority prefix runs before normal-priority prefixes on SetTamed. The
                // Low-priority postfix runs after normal-priority postfixes, so its sealing comes
                // last.
                TryInstallPatchIsolated(report, "Character.SetTamed", setTamedMethod, () =>
                {
                    var preSetTamed = AccessTools.Method(typeof(PriorityFixesIntegration), nameof(Character_SetTamed_Prefix));
                    var postSetTamed = AccessTools.Method(typeof(PriorityFixesIntegration), nameof(Character_SetTamed_Postfix));
                    harmony.Patch(setTamedMethod, 
                        prefix: new HarmonyMethod(preSetTamed) { priority = Priority.High }, 
                        postfix: new HarmonyMethod(postSetTamed) { priority = Priority.Low });
                });

                // Same priority layout as SetTamed. PrepareForSetLevel runs ahead of other
                // prefixes, and the tier recompute runs after other postfixes.
                var setLevelMethod = AccessTools.Method(typeof(Character), nameof(Character.SetLevel), new[] { typeof(int) });
                TryInstallPatchIsolated(report, "Character.SetLevel", setLevelMethod, () =>
                {
                    var preSetLevel = AccessTools.Method(typeof(PriorityFixesIntegration), nameof(Character_SetLevel_Prefix));
                    var postSetLevel = AccessTools.Method(typeof(PriorityFixesIntegration), nameof(Character_SetLevel_Postfix));
                    harmony.Patch(setLevelMethod, 
                        prefix: new HarmonyMethod(preSetLevel) { priority = Priority.High }, 
                        postfix: new HarmonyMethod(postSetLevel) { priority = Priority.Low });
                });

                // ─── D-09.9.5: Register Procreation.Procreate Prefix, Postfix_High, Postfix_Low ───
                var procreateMethod = AccessTools.Method(typeof(Procreation), "Procreate", Type.EmptyTypes);
                // The first Patch call registers the snapshot prefix and the High postfix, and the
                // second adds the Low postfix. Both postfixes propagate identity, so the later
                // pass also catches newborns created by normal-priority postfixes. Verification
                // runs only after both calls.
                TryInstallPatchIsolated(report, "Procreation.Procreate", procreateMethod, () =>
                {
                    var preProcreate = AccessTools.Method(typeof(PriorityFixesIntegration), nameof(Procreation_Procreate_Prefix));
                    var postHigh = AccessTools.Method(typeof(PriorityFixesIntegration), nameof(Procreation_Procreate_Postfix_High));
                    var postLow = AccessTools.Method(typeof(PriorityFixesIntegration), nameof(Procreation_Procreate_Postfix_Low));
                    harmony.Patch(procreateMethod, 
                        prefix: new HarmonyMethod(preProcreate) { priority = Priority.High }, 
                        postfix: new HarmonyMethod(postHigh) { priority = Priority.High });
                    harmony.Patch(procreateMethod, 
                        postfix: new HarmonyMethod(postLow) { priority = Priority.Low });
                });

                // ─── Register BreedingMutationPatch.Postfix Prefix with Priority First ───
                Type breedingMutationPatchType = null;
                // The nested type is found through the engine type first, then by its CLR name
                // with '+'. Either route is enough.
                if (breedingMutationEngineType != null)
                {
                    breedingMutationPatchType = breedingMutationEngineType.GetNestedType("BreedingMutationPatch", BindingFlags.Public | BindingFlags.NonPublic);
                }
                if (breedingMutationPatchType == null)
                {
                    breedingMutationPatchType = coreAssembly.GetType("TameMate.BreedingMutationEngine+BreedingMutationPatch");
                }
                var breedingMutationPostfixMethod = breedingMutationPatchType != null 
                    ? AccessTools.Method(breedingMutationPatchType, "Postfix", new[] { typeof(Procreation) }) : null;

                // A null target, from either type lookup failing, is recorded as a rejection and
                // turns C02_DescendantOnlyMutations off.
                TryInstallPatchIsolated(report, "BreedingMutationPatch.Postfix", breedingMutationPostfixMethod, () =>
                {
                    var preMutation = AccessTools.Method(typeof(PriorityFixesIntegration), nameof(BreedingMutationPatch_Prefix));
                    // Priority.First places this prefix ahead of other prefixes on the core
                    // postfix. Because it returns false, the core postfix body does not run.
                    harmony.Patch(breedingMutationPostfixMethod, prefix: new HarmonyMethod(preMutation) { priority = Priority.First });
                });

                // ─── Patch PelroliaBridge.RescueCompanionsAtCorpseRoutine Prefix ───
                MethodInfo rescueRoutineMethod = null;
                // The shield dictionary, the raven advice method and the rescue target are all
                // resolved here. Without the bridge type, the rescue patch is rejected as target
                // not found.
                if (pelroliaBridgeType != null)
                {
                    RuntimeBindings.GodShieldDictField = AccessTools.Field(pelroliaBridgeType, "s_companionGodShieldUntil");
                    RuntimeBindings.RavenAdviceMethod = AccessTools.Method(coreAssembly.GetType("TameMate.TameMateRavenAdvice"), "TriggerAdvice", new[] { typeof(string), typeof(string), typeof(string), typeof(string) });
                    rescueRoutineMethod = AccessTools.Method(pelroliaBridgeType, "RescueCompanionsAtCorpseRoutine", new[] { typeof(Player) });
                }

                // The prefix replaces the routine's enumerator with SafeRescueCompanionsRoutine,
                // so the core routine's body does not run while this patch is active.
                TryInstallPatchIsolated(report, "PelroliaBridge.RescueCompanionsAtCorpseRoutine", rescueRoutineMethod, () =>
                {
                    var safeEnum = AccessTools.Method(typeof(PriorityFixesIntegration), nameof(RescueCompanionsAtCorpseRoutine_Prefix));
                    harmony.Patch(rescueRoutineMethod, prefix: new HarmonyMethod(safeEnum) { priority = Priority.High });
                });

                // Feature states are evaluated once, after every patch attempt. Installed then
                // becomes true only if at least one patch was installed.
                report.EvaluateFeatureStates();
                RuntimeBindings.Installed = report.InstalledPatches.Count > 0;

                // The summary lists installed ids in install order and each rejection as id
                // (reason). It is logged as info only for FullyOperational, and as a warning
                // otherwise.
                string installedStr = report.InstalledPatches.Count > 0 ? string.Join(", ", report.InstalledPatches.ToArray()) : "none";
                string rejectedStr = "none";
                if (report.RejectedPatches.Count > 0)
                {
                    var rejectedParts = new List<string>();
                    foreach (var kvp in report.RejectedPatches)
                        rejectedParts.Add($"{kvp.Key} ({kvp.Value})");
                    rejectedStr = string.Join("; ", rejectedParts.ToArray());
                }
                var featureParts = new List<string>();
                foreach (var kvp in report.FeatureStates)
                    featureParts.Add($"{kvp.Key}={(kvp.Value ? "ACTIVE" : "INACTIVE")}");

                if (report.OverallState == "FullyOperational")
                {
                    Log.LogInfo($"[PriorityFixes] D-09.9.8 Initialization State: {report.OverallState} | Installed ({report.InstalledPatches.Count}): [{installedStr}] | Rejected: [{rejectedStr}] | Features: [{string.Join(", ", featureParts.ToArray())}]");
                }
                else
                {
                    Log.LogWarning($"[PriorityFixes] D-09.9.8 Initialization State: {report.OverallState} | Installed ({report.InstalledPatches.Count}): [{installedStr}] | Rejected ({report.RejectedPatches.Count}): [{rejectedStr}] | Features: [{string.Join(", ", featureParts.ToArray())}]");
                }
            }
            catch (Exception ex)
            {
                // After an unexpected throw, feature states are still evaluated for whatever was
                // installed so far. Installed stays false on this path, so a later Install call
                // runs the whole sequence again.
                report.EvaluateFeatureStates();
                Log.LogError("[PriorityFixes] Unexpected error in Install coordinator: " + ex);
            }
        }

        // ─── ComputeTier Transpiler ───

        public static IEnumerable<CodeInstruction> ComputeTier_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Looks for a bitwise Or directly after ldloc.3 in ComputeTier, then inspects the
            // following instructions for the constants 2 to 6 and for return opcodes.
            var list = new List<CodeInstruction>(instructions);
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].opcode == OpCodes.Or)
                {
                    if (i >= 1 && list[i - 1].opcode == OpCodes.Ldloc_3)
                    {
                        bool has2 = false, has3 = false, has4 = false, has5 = false, has6 = false;
                        // The window is at most the next five instructions, and it ends early at
                        // the second ret.
                        int limit = Math.Min(list.Count, i + 6);
                        int returnsSeen = 0;

                        for (int j = i + 1; j < limit; j++)
                        {
                            var op = list[j].opcode;
                            if (op == OpCodes.Ldc_I4_2) has2 = true;
                            else if (op == OpCodes.Ldc_I4_3) has3 = true;
                            else if (op == OpCodes.Ldc_I4_4) has4 = true;
                            else if (op == OpCodes.Ldc_I4_5) has5 = true;
                            else if (op == OpCodes.Ldc_I4_6) has6 = true;
                            else if (op == OpCodes.Ret)
                            {
                                returnsSeen++;
                                if (returnsSeen >= 2) break;
                            }
                        }

                        // Example: a window holding ldc.i4.3 and ldc.i4.4 turns the Or into And. A
                        // window with only 2 and 3, or only 2 and 4, is left alone, since none of
                        // the pairs 3-4, 4-5 or 5-6 is present.
                        bool isLowPairOnly = has2 && has3 && !has4 && !has5 && !has6;
                        if (!isLowPairOnly && ((has3 && has4) || (has4 && has5) || (has5 && has6)))
                        {
                            // Only the opcode is swapped; labels and operands stay. The stack is
                            // unchanged because And and Or both pop two values and push one.
                            list[i].opcode = OpCodes.And;
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// D-09.9.5: Pure deterministic mapping from biome, stars and ascension level to a biome elite tier.
        /// </summary>
        public static int EvaluateBiomeEliteTier(global::Heightmap.Biome biome, int stars, int biomeAscensionLevel)
        {
            // Any ascension level of 1 or more counts as ascended. Levels 2 and 3 decide the tier
            // regardless of stars, and any biome not listed returns tier 1.
            bool isBiomeAscended = biomeAscensionLevel >= 1;
            switch (biome)
            {
                case Heightmap.Biome.BlackForest:
                    if (biomeAscensionLevel >= 3) return 5;
                    if (biomeAscensionLevel >= 2) return 4;
                    if (stars < 1 && !isBiomeAscended) return 2;
                    return 3;

                case Heightmap.Biome.Swamp:
                    if (biomeAscensionLevel >= 3) return 6;
                    if (biomeAscensionLevel >= 2) return 5;
                    if (stars < 1 || !isBiomeAscended) return 3;
                    return 4;

                case Heightmap.Biome.Mountain:
                    if (biomeAscensionLevel >= 3) return 7;
                    if (biomeAscensionLevel >= 2) return 6;
                    if (stars < 1 || !isBiomeAscended) return 4;
                    return 5;

                // Example for Plains: ascension 0 gives 5 whatever the stars. Ascension 1 gives 6
                // with one star and 5 with none, and ascension 2 gives 7.
                case Heightmap.Biome.Plains:
                    if (biomeAscensionLevel >= 3) return 8;
                    if (biomeAscensionLevel >= 2) return 7;
                    if (stars < 1 || !isBiomeAscended) return 5;
                    return 6;

                default:
                    return 1;
            }
        }

        /// <summary>
        /// D-09.9.5: Resolves and persists the Origin Biome.
        /// Extracted from the postfix to be purely deterministic and headless-testable.
        /// </summary>
        public static Heightmap.Biome ResolveAndPersistOriginBiome(IEvolutionaryStateStore store, Heightmap.Biome currentPositionBiome)
        {
            // An invalid store returns the live biome unchanged and persists nothing.
            if (store == null || !store.IsValid) return currentPositionBiome;

            int savedOrigin = store.GetInt(OriginBiomeHash, 0);
            // A stored origin always wins over the current position, so a creature pinned to Swamp
            // keeps resolving as Swamp after walking into Plains.
            if (savedOrigin > 0)
                return (Heightmap.Biome)savedOrigin;

            // None is never stored, which keeps 0 as the unset marker. A non-owner gets the live
            // biome back without storing it, so a later owner call still pins the origin.
            if (currentPositionBiome != Heightmap.Biome.None && store.IsOwner)
                store.SetInt(OriginBiomeHash, (int)currentPositionBiome);
            
            return currentPositionBiome;
        }

        /// <summary>
        /// D-09.9.5: Core deterministic evolutionary identity resolution.
        /// Covers the Undead override, manual overrides, the tamed persisted tier,
        /// natural tier caching and the 9-state escape.
        /// </summary>
        public static int ResolveAndPersistEvolutionaryTier(
            IEvolutionaryStateStore store,
            bool isTamed,
            int level,
            Heightmap.Biome currentPositionBiome,
            int rawComputedTierInOriginBiome,
            out Heightmap.Biome effectiveOriginBiome)
        {
            // The origin is resolved before the validity check, so effectiveOriginBiome is always
            // assigned. For an invalid store it equals the live biome.
            effectiveOriginBiome = ResolveAndPersistOriginBiome(store, currentPositionBiome);

            // Without a usable store the raw tier is returned untouched, including 9 and 11.
            if (store == null || !store.IsValid)
                return rawComputedTierInOriginBiome;

            // 1. Undead Override (Absolute Precedence)
            if (rawComputedTierInOriginBiome == 11 || store.GetInt(IsUndeadHash, 0) == 1)
                return 11;

            // 2. Developer / Admin Manual Override
            int tierOverride = store.GetInt(TierOverrideHash, 0);
            // Any positive override is honoured after clamping, so 15 becomes 11.
            if (tierOverride > 0)
                return Mathf.Clamp(tierOverride, 1, 11);

            // 3. Tamed persisted base tier
            int savedTier = store.GetInt(SavedTierHash, 0);
            // Only tamed creatures use the saved base tier, and only within 1..10. A saved 0 or 11
            // falls through to natural resolution.
            if (isTamed && savedTier >= 1 && savedTier <= 10)
                return savedTier;

            // 4. Natural Identity Resolution (WILD & NEWBORNS)
            int naturalTier;
            // A wild creature whose raw tier is 9 keeps reporting 9. The first such call also
            // stores a natural tier computed from stars and ascension, which the SetTamed prefix
            // and GetDisplayedCompanionBaseTier read later.
            if (!isTamed && rawComputedTierInOriginBiome == 9)
            {
                // 9-state: record an honestly computed natural tier without caching 9
                naturalTier = store.GetInt(NaturalTierHash, 0);
                if (naturalTier < 1 || naturalTier > 10)
                {
                    int ascensionLvl = 0;
                    if (RuntimeBindings.GetBiomeAscensionLevelFunc != null)
                    {
                        try { ascensionLvl = RuntimeBindings.GetBiomeAscensionLevelFunc(effectiveOriginBiome); } catch { }
                    }
                    // Stars are level minus one, floored at 0. Example: level 3 in Swamp at
                    // ascension 1 gives 2 stars, so tier 4 is stored while 9 is still returned.
                    int stars = Mathf.Max(0, level - 1);
                    naturalTier = ComputeStandardNaturalTierInBiome(effectiveOriginBiome, stars, ascensionLvl);
                    if (naturalTier < 1 || naturalTier > 10) naturalTier = 1;

                    // A non-owner computes the tier but does not store it, so it repeats the
                    // computation on each call until an owner writes.
                    if (store.IsOwner)
                        store.SetInt(NaturalTierHash, naturalTier);
                }
                return 9;
            }

            naturalTier = store.GetInt(NaturalTierHash, 0);
            // Tamed creatures always count as sealed, so a stored natural tier wins for them over
            // any raw value.
            bool isSealed = isTamed || store.GetInt(NaturalTierSealedHash, 0) == 1;

            // Example: a wild creature sealed at natural tier 5 keeps returning 5 even when its
            // raw tier later computes as 7.
            if (naturalTier >= 1 && naturalTier <= 10 && isSealed)
                return naturalTier;

            // Compute fresh raw tier and clamp whitelist (9 -> natural tier or 1)
            int clampedRaw = Mathf.Clamp(rawComputedTierInOriginBiome, 1, 10);
            // Raw values are clamped to 1..10 first, so 0 becomes 1 and 12 becomes 10. A 9 here
            // can come only from a tamed creature, because wild 9 returned above. It is replaced
            // by the stored natural tier when that is valid, else 1.
            if (clampedRaw == 9)
                clampedRaw = naturalTier >= 1 && naturalTier <= 10 ? naturalTier : 1;

            if (store.IsOwner)
            {
                store.SetInt(NaturalTierHash, clampedRaw);
                
                // Sealing happens when the creature is tamed, when its level is above 1, or when
                // its tier HP was initialised. A level-1 wild creature stays unsealed, and its
                // natural tier follows each fresh raw value.
                bool shouldSeal = isTamed || level > 1 || store.GetInt(TierHpInitHash, 0) == 1;
                if (shouldSeal)
                    store.SetInt(NaturalTierSealedHash, 1);
            }

            return clampedRaw;
        }

        /// <summary>
        /// D-09.9.5: Extracted taming logic for Character.SetTamed testability.
        /// </summary>
        public static void LockNaturalIdentityOnTame(
            IEvolutionaryStateStore store,
            Heightmap.Biome currentPositionBiome,
            int preTameNaturalTier,
            bool claimOwnershipIfNeeded)
        {
            // Ownership is claimed first only when asked. A store that is still not owned
            // afterwards writes nothing.
            if (store == null || !store.IsValid) return;
            if (claimOwnershipIfNeeded && !store.IsOwner)
                store.ClaimOwnership();
            if (!store.IsOwner) return;

            // The origin is written only when none is pinned yet and the live biome is known.
            if (store.GetInt(OriginBiomeHash, 0) <= 0 && currentPositionBiome != Heightmap.Biome.None)
                store.SetInt(OriginBiomeHash, (int)currentPositionBiome);

            int naturalTier = store.GetInt(NaturalTierHash, 0);
            // An existing natural tier within 1..10 is kept. Otherwise the pre-tame value is
            // clamped, so 0 becomes 1 and 11 becomes 10.
            if (naturalTier < 1 || naturalTier > 10)
            {
                int cleanTier = Mathf.Clamp(preTameNaturalTier, 1, 10);
                store.SetInt(NaturalTierHash, cleanTier);
            }

            // Both flags are set on every call, so a tamed creature stays sealed and later
            // SetLevel calls do not unseal it.
            store.SetInt(NaturalTierSealedHash, 1);
            store.SetInt(SpawnLevelInitHash, 1);
        }

        /// <summary>
        /// D-09.9.5: Extracted pre-level setup logic for Character.SetLevel testability.
        /// </summary>
        public static bool PrepareForSetLevel(IEvolutionaryStateStore store, bool isTamed)
        {
            // The result tells whether this call opened a fresh unsealed window. Non-owners and
            // invalid stores always get false.
            if (store == null || !store.IsValid || !store.IsOwner) return false;

            // Tamed, spawn-initialised or HP-initialised creatures keep their identity, and the
            // seal is reasserted whenever a natural tier exists.
            if (isTamed || store.GetInt(SpawnLevelInitHash, 0) == 1 || store.GetInt(TierHpInitHash, 0) == 1)
            {
                if (store.GetInt(NaturalTierHash, 0) > 0)
                    store.SetInt(NaturalTierSealedHash, 1);
                return false;
            }

            // First natural SetLevel of a wild creature. Clearing the seal lets the next tier
            // resolution store a natural tier for the new level, and setting SpawnLevelInit limits
            // this to once.
            store.SetInt(NaturalTierSealedHash, 0);
            store.SetInt(SpawnLevelInitHash, 1);
            return true;
        }

        /// <summary>
        /// D-09.9.5: Extracted offspring identity inheritance from parent to newborn.
        /// </summary>
        public static void InheritOffspringEvolutionaryIdentity(
            IEvolutionaryStateStore parentStore,
            int parentFallbackNaturalTier,
            Heightmap.Biome parentFallbackBiome,
            IEvolutionaryStateStore offspringStore)
        {
            // Only the newborn's owner writes. The parent store may be null or invalid, in which
            // case the fallbacks apply.
            if (offspringStore == null || !offspringStore.IsValid || !offspringStore.IsOwner) return;

            // The fallbacks come from the Procreate prefix's snapshot, and the natural fallback is
            // clamped to 1..10.
            int assignedOrigin = (int)parentFallbackBiome;
            int assignedNatural = Mathf.Clamp(parentFallbackNaturalTier, 1, 10);

            if (parentStore != null && parentStore.IsValid)
            {
                int pOrigin = parentStore.GetInt(OriginBiomeHash, 0);
                if (pOrigin > 0)
                    assignedOrigin = pOrigin;

                int pNat = parentStore.GetInt(NaturalTierHash, 0);
                int pSav = parentStore.GetInt(SavedTierHash, 0);
                // The parent's natural tier takes precedence over its saved tier, and each must
                // lie within 1..10. Example: a parent with natural 0 and saved 6 gives the newborn
                // 6.
                if (pNat >= 1 && pNat <= 10)
                    assignedNatural = pNat;
                else if (pSav >= 1 && pSav <= 10)
                    assignedNatural = pSav;
            }

            // An origin of 0 is not written, so the newborn's first tier resolution pins its own
            // biome.
            if (assignedOrigin > 0)
                offspringStore.SetInt(OriginBiomeHash, assignedOrigin);

            offspringStore.SetInt(NaturalTierHash, assignedNatural);
            offspringStore.SetInt(NaturalTierSealedHash, 1); // Offspring gene is now sealed
            offspringStore.SetInt(SpawnLevelInitHash, 1);
        }

        /// <summary>
        /// D-09.9.5: Standard natural companion tier mapping in an explicit origin biome.
        /// Pure, deterministic, and unit-testable with no map hardware or game dependencies.
        /// </summary>
        public static int ComputeStandardNaturalTierInBiome(global::Heightmap.Biome originBiome, int stars, int biomeAscensionLevel)
        {
            // No branch returns 9, so the 9-state path in ResolveAndPersistEvolutionaryTier never
            // stores 9. Ascension levels outside 1..3, including 0 and negative values, fall to
            // each biome's base tier.
            switch (originBiome)
            {
                case global::Heightmap.Biome.Meadows:
                    // Example: Meadows at ascension 2 gives 2 with no stars, 3 with one or two
                    // stars, and 4 from three stars.
                    switch (biomeAscensionLevel)
                    {
                        case 1: return stars < 2 ? 1 : 2;
                        case 2: return stars < 3 ? (stars < 1 ? 2 : 3) : 4;
                        case 3: return stars < 3 ? (stars < 1 ? 3 : 4) : 5;
                        default: return 1;
                    }
                case global::Heightmap.Biome.BlackForest:
                    switch (biomeAscensionLevel)
                    {
                        case 1: return stars < 2 ? 2 : 3;
                        case 2: return stars < 2 ? 3 : 4;
                        case 3: return stars < 2 ? 4 : 5;
                        default: return 2;
                    }
                case global::Heightmap.Biome.Swamp:
                    switch (biomeAscensionLevel)
                    {
                        case 1: return stars < 2 ? 3 : 4;
                        case 2: return stars < 2 ? 4 : 5;
                        case 3: return stars < 2 ? 5 : 6;
                        default: return 3;
                    }
                case global::Heightmap.Biome.Mountain:
                    switch (biomeAscensionLevel)
                    {
                        case 1: return stars < 2 ? 4 : 5;
                        case 2: return stars < 2 ? 5 : 6;
                        case 3: return stars < 2 ? 6 : 7;
                        default: return 4;
                    }
                case global::Heightmap.Biome.Plains:
                    switch (biomeAscensionLevel)
                    {
                        case 1: return stars < 2 ? 5 : 6;
                        case 2: return stars < 2 ? 6 : 7;
                        case 3: return stars < 2 ? 7 : 8;
                        default: return 5;
                    }
                // Mistlands and the AshLands/Ocean group skip 9 at their top step, going from 8
                // straight to 10.
                case global::Heightmap.Biome.Mistlands:
                    switch (biomeAscensionLevel)
                    {
                        case 1: return stars < 2 ? 6 : 7;
                        case 2: return stars < 2 ? 7 : 8;
                        case 3: return stars < 2 ? 8 : 10;
                        default: return 6;
                    }
                case global::Heightmap.Biome.AshLands:
                case global::Heightmap.Biome.Ocean:
                    switch (biomeAscensionLevel)
                    {
                        case 1: return stars < 2 ? 7 : 8;
                        case 2: return stars < 2 ? 8 : 10;
                        case 3: return 10;
                        default: return 7;
                    }
                // DeepNorth ignores both stars and ascension.
                case global::Heightmap.Biome.DeepNorth: return 4;
                default: return 1;
            }
        }

        // ─── Harmony Patch Methods ────────────────────────────────────────────

        public static void ComputeTier_Prefix(Character c) => s_computingCharacter = c;

        /// <summary>
        /// Thread-static, so a tier computation on one thread cannot hand its character to
        /// GetBiomeAt on another thread. It holds the character only between ComputeTier's prefix
        /// and postfix.
        /// </summary>
        [ThreadStatic] private static object s_computingCharacter = null;

        /// <summary>
        /// Pins the origin biome (tm_origin_biome) of the character whose tier is being computed.
        /// </summary>
        public static void GetBiomeAt_Postfix(Vector3 pos, ref global::Heightmap.Biome __result)
        {
            // For a player, or when no ComputeTier is in progress on this thread, the biome stays
            // as computed.
            var c = s_computingCharacter as global::Character;
            if (c == null || c.IsPlayer()) return;

            try
            {
                var znv = c.GetComponent<global::ZNetView>();
                if (znv == null || !znv.IsValid()) return;
                var zdo = znv.GetZDO();
                if (zdo == null) return;

                var store = new ValheimEvolutionaryStateStore(znv, zdo);
                // When GetBiomeAt runs during ComputeTier, the caller receives the persisted
                // origin instead of the live biome. The first such call also pins the live biome
                // as the origin.
                __result = ResolveAndPersistOriginBiome(store, __result);
            }
            catch { }
        }

        /// <summary>
        /// Evaluates and persists evolutionary identity, native tier caching, and Undead override.
        /// </summary>
        public static void ComputeTier_Postfix(Character c, ref global::Heightmap.Biome biome, ref object __result)
        {
            // Cleared first, even when the rest of the postfix returns early, so later GetBiomeAt
            // calls are not tied to this character.
            s_computingCharacter = null;
            if (c == null || c.IsPlayer()) return;

            try
            {
                var znv = c.GetComponent<global::ZNetView>();
                if (znv == null || !znv.IsValid()) return;
                var zdo = znv.GetZDO();
                if (zdo == null) return;

                // The raw result is read as an integer whatever its enum type, and null counts as
                // tier 1.
                int rawTier = __result != null ? Convert.ToInt32(__result) : 1;

                var store = new ValheimEvolutionaryStateStore(znv, zdo);
                // The biome out-parameter is rewritten to the effective origin, so ComputeTier's
                // caller receives the same biome the tier was resolved against.
                int finalTier = ResolveAndPersistEvolutionaryTier(store, c.IsTamed(), c.GetLevel(), biome, rawTier, out global::Heightmap.Biome effBiome);
                biome = effBiome;
                // An exception before this assignment leaves __result as ComputeTier produced it,
                // because the catch swallows the error.
                __result = ConvertTierToRuntimeReturnObject(finalTier, __result);
            }
            catch { }
        }

        /// <summary>
        /// Converts resolved integer tier to the exact enum type expected by SupremeTierEngine.ComputeTier
        /// eliminating InvalidCastException dependencies on runtime reflection invocations.
        /// </summary>
        public static object ConvertTierToRuntimeReturnObject(int resolvedTier, object currentResult)
        {
            // Tiers are clamped to 0..12 before boxing, so the 16-entry pre-boxed array always
            // covers the index.
            int safeTier = Mathf.Clamp(resolvedTier, 0, 12);
            if (currentResult != null)
            {
                Type rtType = currentResult.GetType();
                if (rtType.IsEnum)
                {
                    // When the result is the core tier enum, the cached boxed value is reused. Any
                    // other enum type gets a fresh Enum.ToObject box with the same number.
                    if (RuntimeBindings.CreatureTierType == rtType && RuntimeBindings.BoxedCreatureTiers != null && safeTier >= 0 && safeTier < RuntimeBindings.BoxedCreatureTiers.Length && RuntimeBindings.BoxedCreatureTiers[safeTier] != null)
                        return RuntimeBindings.BoxedCreatureTiers[safeTier];
                    return Enum.ToObject(rtType, safeTier);
                }
            }
            // With no current result, the core enum is still preferred when it is known. Only
            // without it is a plain boxed int returned.
            if (RuntimeBindings.CreatureTierType != null)
            {
                if (RuntimeBindings.BoxedCreatureTiers != null && safeTier >= 0 && safeTier < RuntimeBindings.BoxedCreatureTiers.Length && RuntimeBindings.BoxedCreatureTiers[safeTier] != null)
                    return RuntimeBindings.BoxedCreatureTiers[safeTier];
                return Enum.ToObject(RuntimeBindings.CreatureTierType, safeTier);
            }
            return safeTier;
        }

        /// <summary>
        /// Taming Prefix: captures the pre-tame natural tier, records an active cataclysm event,
        /// and locks the natural identity (natural tier & origin biome) of the creature.
        /// </summary>
        public static void Character_SetTamed_Prefix(global::Character __instance, bool tamed)
        {
            // Only taming is handled; untaming and players are ignored.
            if (!tamed || __instance == null || __instance.IsPlayer()) return;
            try
            {
                var znv = __instance.GetComponent<global::ZNetView>();
                if (znv == null || !znv.IsValid()) return;
                var zdo = znv.GetZDO();
                if (zdo == null) return;

                var store = new ValheimEvolutionaryStateStore(znv, zdo);

                // The pre-tame natural tier comes from the ZDO, else from the core's GetTier. A
                // GetTier that throws gives 1.
                int capturedNatural = store.GetInt(NaturalTierHash, 0);
                if (capturedNatural <= 0 && RuntimeBindings.GetTierFunc != null)
                {
                    try { capturedNatural = RuntimeBindings.GetTierFunc(__instance); }
                    catch { capturedNatural = 1; }
                }
                // Tiers 9 and 11 are not accepted as a natural identity. A valid saved tier
                // replaces them, otherwise 1 does.
                if (capturedNatural == 9 || capturedNatural == 11)
                {
                    int saved = store.GetInt(SavedTierHash, 0);
                    capturedNatural = saved >= 1 && saved <= 10 ? saved : 1;
                }

                // Cataclysm Synchronization
                string cataclysmEvent = null;
                if (RuntimeBindings.GetActiveCataclysmEventFunc != null)
                {
                    try { cataclysmEvent = RuntimeBindings.GetActiveCataclysmEventFunc(); }
                    catch { }
                }

                // Cataclysm tames are recorded only outdoors, and only if this peer already owns
                // the creature. The ownership claim happens later in LockNaturalIdentityOnTame, so
                // a non-owner skips these writes.
                if (!string.IsNullOrEmpty(cataclysmEvent) && !global::Character.InInterior(__instance.transform.position))
                {
                    if (store.IsOwner)
                    {
                        store.SetInt(IsCataclysmicHash, 1);
                        store.SetInt(SavedTierHash, capturedNatural > 0 ? capturedNatural : 1);
                        // The event name is written straight to the ZDO because the store
                        // interface handles only ints.
                        zdo.Set(CataclysmicStateReader.SavedEventKey, cataclysmEvent);
                    }
                }

                // Origin Biome Resolution
                Heightmap.Biome currentBiome = Heightmap.Biome.None;
                // The live biome is queried only when HeightmapBuilder and WorldGenerator both
                // exist. Otherwise None is passed, and no origin is written.
                if (global::HeightmapBuilder.instance != null)
                {
                    try { currentBiome = global::WorldGenerator.instance != null ? global::WorldGenerator.instance.GetBiome(__instance.transform.position) : Heightmap.Biome.None; }
                    catch { }
                }

                // Delegate to tested core
                LockNaturalIdentityOnTame(store, currentBiome, capturedNatural > 0 ? capturedNatural : 1, claimOwnershipIfNeeded: true);
            }
            catch { }
        }

        public static void Character_SetTamed_Postfix(global::Character __instance, bool tamed)
        {
            if (!tamed || __instance == null || __instance.IsPlayer()) return;
            try
            {
                var znv = __instance.GetComponent<global::ZNetView>();
                if (znv == null || !znv.IsValid()) return;
                var zdo = znv.GetZDO();
                if (zdo == null) return;

                var store = new ValheimEvolutionaryStateStore(znv, zdo);
                // Reasserts the seal after the original SetTamed and the other postfixes, but only
                // when a natural tier exists.
                if (store.IsOwner && store.GetInt(NaturalTierHash, 0) > 0)
                {
                    store.SetInt(NaturalTierSealedHash, 1);
                    store.SetInt(SpawnLevelInitHash, 1);
                }

                // Called whether or not this peer owns the creature; only the seal writes above
                // depend on ownership.
                CataclysmicHudFormatter.EnsureLiveStateSynchronized(__instance);
            }
            catch { }
        }

        /// <summary>
        /// SetLevel Prefix: Synchronize evolutionary invariants before natural level assignment.
        /// </summary>
        public static void Character_SetLevel_Prefix(global::Character __instance, int level)
        {
            if (__instance == null || __instance.IsPlayer()) return;
            try
            {
                var znv = __instance.GetComponent<global::ZNetView>();
                if (znv == null || !znv.IsValid()) return;
                var zdo = znv.GetZDO();
                if (zdo == null) return;

                var store = new ValheimEvolutionaryStateStore(znv, zdo);
                // The bool result is not used here. The seal and spawn flags it writes are what
                // the postfix reads.
                PrepareForSetLevel(store, __instance.IsTamed());
            }
            catch { }
        }

        /// <summary>
        /// SetLevel Postfix: for unsealed wild creatures, invalidates and recomputes the tier, then seals the natural tier.
        /// </summary>
        public static void Character_SetLevel_Postfix(global::Character __instance, int level)
        {
            if (__instance == null || __instance.IsPlayer()) return;
            try
            {
                var znv = __instance.GetComponent<global::ZNetView>();
                if (znv == null || !znv.IsValid()) return;
                var zdo = znv.GetZDO();
                if (zdo == null) return;

                var store = new ValheimEvolutionaryStateStore(znv, zdo);
                if (!__instance.IsTamed() && store.IsOwner && store.GetInt(NaturalTierSealedHash, 0) == 0)
                {
                    // The core's cached tier is invalidated, then GetTier is called and its result
                    // discarded. The seal is set only afterwards, so any tier resolution inside
                    // that call still runs unsealed and stores a natural tier for the new level.
                    if (RuntimeBindings.InvalidateTierAction != null)
                    {
                        try { RuntimeBindings.InvalidateTierAction(__instance); }
                        catch { }
                    }

                    if (RuntimeBindings.GetTierFunc != null)
                    {
                        try { RuntimeBindings.GetTierFunc(__instance); }
                        catch { }
                    }

                    // Set even when both delegates are missing or throw, so the unsealed window
                    // closes after one SetLevel.
                    store.SetInt(NaturalTierSealedHash, 1);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns a safe display-only base tier for a companion, never the 9 state.
        /// </summary>
        public static int GetDisplayedCompanionBaseTier(global::Character c, global::ZDO zdo)
        {
            // A null ZDO is looked up from the character. If both are null, the result is 1.
            if (zdo == null && c != null)
            {
                var znv = c.GetComponent<global::ZNetView>();
                if (znv != null && znv.IsValid())
                    zdo = znv.GetZDO();
            }

            if (zdo != null)
            {
                // Checked in the order override, saved tier, natural tier, each accepted only
                // within 1..10. An override of 11 is therefore skipped here.
                int tierOverride = zdo.GetInt(TierOverrideHash, 0);
                if (tierOverride >= 1 && tierOverride <= 10)
                    return tierOverride;

                int savedTier = zdo.GetInt(SavedTierHash, 0);
                if (savedTier >= 1 && savedTier <= 10)
                    return savedTier;

                int naturalTier = zdo.GetInt(NaturalTierHash, 0);
                if (naturalTier >= 1 && naturalTier <= 10)
                    return naturalTier;
            }

            // The live tier comes last, and a 9 is rejected just like out-of-range values. The
            // result is always within 1..10 and never 9.
            if (c != null && RuntimeBindings.GetTierFunc != null)
            {
                try
                {
                    int t = RuntimeBindings.GetTierFunc(c);
                    if (t >= 1 && t <= 10 && t != 9)
                        return t;
                }
                catch { }
            }

            return 1;
        }

        /// <summary>
        /// Swamp elite tier: Undead first, then a manual override, then a persisted tier;
        /// otherwise 4 when a swamp boss is defeated during night or storm, else 3.
        /// </summary>
        public static int EvaluateSwampEliteTierWithOverrides(
            bool isUndead,
            int tierOverride,
            int persistedTier,
            bool defeatedBonemass,
            bool defeatedVrykolathas,
            bool defeatedDraugrLord,
            bool nightOrStorm)
        {
            // isUndead beats everything. After that, any value in 0..11 counts as a real override
            // or persisted tier, so callers pass a negative number for none. Example: override -1,
            // persisted -1, Bonemass defeated at night gives 4; the same by day gives 3.
            if (isUndead) return 11;

            if (tierOverride >= 0 && tierOverride <= 11)
                return tierOverride;

            if (persistedTier >= 0 && persistedTier <= 11)
                return persistedTier;

            // Any one of the three bosses is enough, but only during night or storm.
            bool swampBossDefeated = defeatedBonemass || defeatedVrykolathas || defeatedDraugrLord;
            if (!swampBossDefeated || !nightOrStorm)
                return 3;
            return 4;
        }

        /// <summary>
        /// Validates or clamps computed tier guards by biome evolutionary prefixes.
        /// </summary>
        public static int ValidateTierAgainstBiomeProgression(int rawTier, global::Character c, global::Heightmap.Biome biome)
        {
            // Wild creatures keep isTamed false and persistedTier 0, so only the tamed path reads
            // the ZDO.
            bool isTamed = false;
            int persistedTier = 0;
            int stars = 0;

            if (c != null)
            {
                stars = Mathf.Max(0, c.GetLevel() - 1);
                if (c.IsTamed())
                {
                    isTamed = true;
                    var znv = c.GetComponent<global::ZNetView>();
                    if (znv != null && znv.IsValid())
                    {
                        var zdo = znv.GetZDO();
                        if (zdo != null)
                        {
                            // Any override of 0 or more is returned immediately, without clamping
                            // and before the biome rules. The default -1 means none.
                            int rawOverride = zdo.GetInt(TierOverrideHash, -1);
                            if (rawOverride >= 0)
                                return rawOverride;

                            // The persisted tier here comes from tm_tier, not from the saved base
                            // tier slot.
                            persistedTier = zdo.GetInt(TierHash, 0);
                        }
                    }
                }
            }

            // Swamp counts as ascended when any of the three global defeat keys is set. Without
            // ZoneSystem it stays false.
            bool isSwampAscended = false;
            if (global::ZoneSystem.instance != null)
            {
                isSwampAscended = global::ZoneSystem.instance.GetGlobalKey("defeated_bonemass") ||
                                  global::ZoneSystem.instance.GetGlobalKey("defeated_vrykolathas") ||
                                  global::ZoneSystem.instance.GetGlobalKey("defeated_draugr_lord");
            }

            int validated = ValidateTierCore(rawTier, isTamed, persistedTier, biome, isSwampAscended, stars);
            return validated;
        }

        /// <summary>
        /// Returns the deterministic validated tier according to biome progression rules.
        /// </summary>
        public static int ValidateTierCore(int rawTier, bool isTamed, int persistedTier, Heightmap.Biome biome, bool isSwampAscended, int stars)
        {
            // Only the Undead tier (11) is unconditional.
            if (rawTier == 11) return 11;

            // Only tier 4 is validated.
            if (rawTier != 4) return rawTier;

            // A tamed companion with a persisted tier keeps its tier.
            if (isTamed && persistedTier > 0) return rawTier;

            // Mountain and DeepNorth accept tier 4 as is.
            if (biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.DeepNorth) return 4;

            // Example: raw 4 in Swamp with a boss key set but at level 1 (0 stars) returns 3. With
            // one star it stays 4.
            if (biome == Heightmap.Biome.Swamp)
            {
                if (!isSwampAscended) return 3;
                if (stars < 1) return 3;
                return 4;
            }

            // Meadows and Black Forest cap tier 4 at 3, while other biomes keep 4.
            if (biome == Heightmap.Biome.Meadows || biome == Heightmap.Biome.BlackForest)
                return Math.Min(rawTier, 3);

            return rawTier;
        }

        // ─── D-09.9.5: Full Inheritance Broadcast to All Newborns ──────────────

        /// <summary>
        /// Individual descendant mutation eligibility gate.
        /// Unit-testable pure predicate verifying strict parent-child lineage conditions.
        /// </summary>
        public static bool EvaluateNewbornDescendantEligibility(
            bool existedBeforeProcreateCall,
            bool isParentItself,
            bool isPlayerOrBossOrDead,
            bool hasValidZNetViewAndOwner,
            float distanceFromParentMeters,
            bool alreadyMutationChecked,
            bool alreadyMutated,
            bool hasAdultCompanionProgression,
            bool hasActivePlayerOrder,
            bool hasGrowupComponent,
            bool matchesOffspringOrParentSpecies)
        {
            // Each check can veto on its own; the method returns true only when every check
            // passes.
            if (existedBeforeProcreateCall) return false;
            if (isParentItself || isPlayerOrBossOrDead) return false;
            if (!hasValidZNetViewAndOwner) return false;

            // Only a distance strictly greater than 6 m disqualifies, so exactly 6 m is accepted.
            if (distanceFromParentMeters > 6.0f) return false;
            if (alreadyMutationChecked || alreadyMutated) return false;
            if (hasAdultCompanionProgression || hasActivePlayerOrder) return false;

            // Either a Growup component or a matching prefab or species name is enough.
            if (!hasGrowupComponent && !matchesOffspringOrParentSpecies) return false;

            return true;
        }

        /// <summary>
        /// Atomic mutation roll and level application lock.
        /// Testable under pure .NET without Unity hardware dependencies.
        /// </summary>
        public static bool TryRollNewbornMutation(
            IEvolutionaryStateStore candidateStore,
            bool isEligibleNewborn,
            float effectiveMutationChance,
            float randomRoll01,
            ref int creatureLevel)
        {
            // Non-owners and invalid stores are refused before the latch, so they never use up the
            // single roll.
            if (candidateStore == null || !candidateStore.IsValid || !candidateStore.IsOwner)
                return false;

            if (!isEligibleNewborn) return false;

            if (candidateStore.GetInt(MutationCheckedHash, 0) != 0)
                return false;

            // The latch is written before the chance is checked. A newborn seen with chance 0 is
            // still marked and never rolls later.
            candidateStore.SetInt(MutationCheckedHash, 1);

            if (effectiveMutationChance <= 0.0f) return false;

            // The comparison is inclusive, so chance 0.25 with roll 0.25 mutates. A chance of 1 or
            // more always mutates.
            if (randomRoll01 <= effectiveMutationChance)
            {
                // Level is floored at 1 before the star is added, so both 0 and 1 become 2.
                creatureLevel = Mathf.Max(1, creatureLevel) + 1;
                candidateStore.SetInt(MutatedHash, 1);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Idempotent, isolated guard HP & max level calculation.
        /// Guarantees no compounding growth or multiplication on server restarts.
        /// </summary>
        public static void ComputeIdempotentCompanionHealth(
            float prefabBaseHealth,
            int level,
            float tierHealthMultiplier,
            bool isMutated,
            int healthStatPoints,
            out float targetZdoBaseMaxHealth,
            out float expectedEffectiveMaxHealth)
        {
            // Inputs are floored: base health, level and tier multiplier at 1, stat points at 0. A
            // tier multiplier below 1 therefore never reduces health.
            float pBase = Mathf.Max(1f, prefabBaseHealth);
            int lvl = Mathf.Max(1, level);
            float tierMult = Mathf.Max(1f, tierHealthMultiplier);
            
            // Isolated component: mutation factor (+25% if mutated)
            float mutationFactor = isMutated ? 1.25f : 1.0f;
            
            // Isolated component: artisan investment factor (+5% per invested stat point)
            int statHealth = Mathf.Max(0, healthStatPoints);
            // Example: base 100, level 2, tier 1.5, mutated, 4 health points. The ZDO base is
            // 100*2*1.5*1.25 = 375, the artisan factor is 1.2, and the effective value is 450.
            // Stat points never enter the stored base, so repeating the call gives the same
            // numbers.
            float artisanFactor = 1.0f + (statHealth * 0.05f);
            
            // 1. ZDO BASE target: level * tier multiplier * mutation factor (Idempotent, no stat points)
            targetZdoBaseMaxHealth = Mathf.Max(1f, pBase * lvl * tierMult * mutationFactor);
            
            // 2. EFFECTIVE max health: Biological Base * Artisan stat points multiplier (Non-compounding)
            expectedEffectiveMaxHealth = targetZdoBaseMaxHealth * artisanFactor;
        }

        /// <summary>
        /// Pure mathematical bridge that reconstructs the historical compounded multiplier 
        /// of a legacy companion saved state.
        /// </summary>
        public static float ReconstructHistoricalCompoundedMutationHealth(float preMutationZdoBaseHealth, int healthStatPoints)
        {
            // 1. Identify the historical artisan factor from stat points
            float artisanFactor = 1.0f + (Mathf.Max(0, healthStatPoints) * 0.05f);
            
            // 2. Apply the artisan factor once to the base health
            float cleanBaseHealth = preMutationZdoBaseHealth * artisanFactor;
            
            // 3. Apply mutation factor (+25%)
            float cleanMutatedBaseHealth = cleanBaseHealth * 1.25f;
            
            // 4. The legacy state applied the artisan factor a second time
            float corruptedEffectiveMaxHealth = cleanMutatedBaseHealth * artisanFactor;
            // Example: base 300 with 4 points gives 300*1.2 = 360, then *1.25 = 450, then *1.2
            // again = 540. ComputeIdempotentCompanionHealth at level 1 and tier 1 on the same base
            // gives 450, because it applies the artisan factor once.
            return corruptedEffectiveMaxHealth;
        }

        /// <summary>
        /// Descendant Allowlist Prefix: Snapshot pre-existing character instances on procreate call.
        /// </summary>
        public static void Procreation_Procreate_Prefix(Procreation __instance)
        {
            // When the Procreation has no Character, no new snapshot is taken.
            if (__instance == null) return;
            try
            {
                var parentChar = __instance.GetComponent<Character>();
                if (parentChar == null) return;

                // Fresh collections are made for each call, and the Low postfix sets both to null
                // afterwards.
                s_preProcreateInstanceIds = new HashSet<int>();
                s_currentProcreateNewborns = new List<global::Character>();

                // Records the instance ID of every live character. Any character present
                // afterwards but absent here is a candidate newborn.
                var preExisting = global::Character.GetAllCharacters();
                if (preExisting != null)
                {
                    for (int i = 0; i < preExisting.Count; i++)
                    {
                        var item = preExisting[i];
                        if (item != null)
                            s_preProcreateInstanceIds.Add(item.GetInstanceID());
                    }
                }

                // The parent tier follows the display rules (override, saved, natural, then live
                // tier), so it is always within 1..10 and never 9. It is the fallback when the
                // parent store cannot be read later.
                s_procreateParentNaturalTier = PriorityFixesIntegration.GetDisplayedCompanionBaseTier(parentChar, null);
                // Reset to 0 (None) before reading, so a missing parent ZDO means no origin
                // fallback.
                s_procreateParentOriginBiome = 0;
                var parentZnv = parentChar.GetComponent<ZNetView>();
                if (parentZnv != null && parentZnv.IsValid() && parentZnv.GetZDO() != null)
                    s_procreateParentOriginBiome = parentZnv.GetZDO().GetInt(OriginBiomeHash, 0);
            }
            catch { }
        }

        /// <summary>
        /// The High-priority pass runs ahead of normal-priority postfixes, so identity is already
        /// written when those postfixes see the newborns.
        /// </summary>
        public static void Procreation_Procreate_Postfix_High(Procreation __instance)
        {
            PropagateProcreationIdentityToNewborns(__instance);
        }

        /// <summary>
        /// The Low-priority pass repeats the scan to catch characters spawned by earlier postfixes,
        /// then drops the snapshot so a later call cannot reuse it.
        /// </summary>
        public static void Procreation_Procreate_Postfix_Low(Procreation __instance)
        {
            PropagateProcreationIdentityToNewborns(__instance);
            s_preProcreateInstanceIds = null;
            s_currentProcreateNewborns = null;
        }

        public static List<global::Character> GetConfirmedNewbornsForCurrentProcreate(global::Procreation procreation)
        {
            // If the mutation prefix runs before the High pass has filled the list, the scan runs
            // on demand. Without a snapshot, an empty list is returned.
            if (s_currentProcreateNewborns == null && procreation != null && s_preProcreateInstanceIds != null)
                PropagateProcreationIdentityToNewborns(procreation);
            return s_currentProcreateNewborns ?? new List<global::Character>();
        }

        /// <summary>
        /// Per-thread state for one Procreate call. The prefix writes it, and both postfix passes
        /// and the mutation prefix read it.
        /// </summary>
        [ThreadStatic] private static HashSet<int> s_preProcreateInstanceIds = null;
        [ThreadStatic] private static List<global::Character> s_currentProcreateNewborns = null;
        [ThreadStatic] private static int s_procreateParentNaturalTier = 0;
        [ThreadStatic] private static int s_procreateParentOriginBiome = 0;

        private static bool IsCharacterAdultCompanionWithProgression(global::ZDO zdo)
        {
            if (zdo == null) return false;
            // Any sign of progression marks an adult, which is never stamped as a newborn: XP, a
            // companion level above 1, stat points, an override or a saved tier.
            return zdo.GetInt(XpHash, 0) > 0 ||
                   zdo.GetInt(CompanionLevelHash, 1) > 1 ||
                   zdo.GetInt(StatHealthHash, 0) > 0 ||
                   zdo.GetInt(StatDamageHash, 0) > 0 ||
                   zdo.GetInt(StatSpeedHash, 0) > 0 ||
                   zdo.GetInt(TierOverrideHash, 0) > 0 ||
                   zdo.GetInt(SavedTierHash, 0) > 0;
        }

        /// <summary>
        /// D-09.9.5: Scans characters created during Procreate, skips adult leveled companions,
        /// and writes the identity anchors (tm_natural_tier, tm_origin_biome) onto each eligible
        /// offspring, also when its Growup component is missing but the prefab or species matches.
        /// </summary>
        private static void PropagateProcreationIdentityToNewborns(global::Procreation procreation)
        {
            // Needs the prefix snapshot. After the Low pass, or without a prefix, it returns at
            // once.
            if (procreation == null || s_preProcreateInstanceIds == null) return;

            try
            {
                var parentChar = procreation.GetComponent<global::Character>();
                if (parentChar == null) return;

                var parentZnv = parentChar.GetComponent<global::ZNetView>();
                var parentZdo = (parentZnv != null && parentZnv.IsValid()) ? parentZnv.GetZDO() : null;
                // The parent store is null when its ZDO is unavailable, and inheritance then uses
                // the prefix fallbacks.
                var parentStore = (parentZnv != null && parentZdo != null) ? new ValheimEvolutionaryStateStore(parentZnv, parentZdo) : null;

                string offspringPrefabName = null;
                if (RuntimeBindings.ProcreationOffspringField != null)
                {
                    try
                    {
                        var offspringObj = RuntimeBindings.ProcreationOffspringField.GetValue(procreation) as global::UnityEngine.GameObject;
                        if (offspringObj != null)
                            offspringPrefabName = offspringObj.name;
                    }
                    catch { }
                }

                // Every character is rescanned on each pass; the snapshot and distance filters
                // decide which ones count.
                var currentCharacters = global::Character.GetAllCharacters();
                if (currentCharacters == null) return;

                // The list survives between the High and Low passes so both add to it, and
                // duplicates are prevented below.
                if (s_currentProcreateNewborns == null)
                    s_currentProcreateNewborns = new List<global::Character>();

                Vector3 parentPos = procreation.transform.position;

                for (int i = 0; i < currentCharacters.Count; i++)
                {
                    var candidate = currentCharacters[i];
                    if (candidate == null || candidate == parentChar || candidate.IsPlayer()) continue;

                    bool existedBefore = s_preProcreateInstanceIds.Contains(candidate.GetInstanceID());

                    if (existedBefore) continue;

                    float dist = Vector3.Distance(candidate.transform.position, parentPos);
                    // Distance is measured from the Procreation's own transform, using the same 6
                    // m limit as the eligibility check.
                    if (dist > 6.0f) continue;

                    var candidateZnv = candidate.GetComponent<global::ZNetView>();
                    if (candidateZnv == null || !candidateZnv.IsValid()) continue;

                    var candidateZdo = candidateZnv.GetZDO();
                    if (candidateZdo == null) continue;

                    bool hasGrowup = candidate.GetComponent<global::Growup>() != null;
                    
                    bool matchesPrefab = true;
                    if (!string.IsNullOrEmpty(offspringPrefabName) && candidate.gameObject != null && !string.IsNullOrEmpty(candidate.gameObject.name))
                    {
                        // Unity names instantiated objects after their prefab followed by a
                        // suffix, hence StartsWith: prefab X matches candidate X(Clone). A display
                        // name equal to the parent's also passes.
                        matchesPrefab = candidate.gameObject.name.StartsWith(offspringPrefabName, StringComparison.OrdinalIgnoreCase) || 
                                        string.Equals(candidate.m_name, parentChar.m_name, StringComparison.OrdinalIgnoreCase);
                    }

                    // The existedBefore and isParent flags are passed as false because the loop
                    // already filtered out both cases above. So is the active order: a creature
                    // the player commanded existed before the call, and a newborn's order is the
                    // one the core gives every creature it tames near a player.
                    bool isEligible = PriorityFixesIntegration.EvaluateNewbornDescendantEligibility(
                        existedBeforeProcreateCall: false,
                        isParentItself: false,
                        isPlayerOrBossOrDead: candidate.IsPlayer() || candidate.IsBoss() || candidate.IsDead(),
                        hasValidZNetViewAndOwner: candidateZnv.IsOwner(),
                        distanceFromParentMeters: dist,
                        alreadyMutationChecked: candidateZdo.GetInt(MutationCheckedHash, 0) != 0,
                        alreadyMutated: candidateZdo.GetInt(MutatedHash, 0) != 0,
                        hasAdultCompanionProgression: IsCharacterAdultCompanionWithProgression(candidateZdo),
                        hasActivePlayerOrder: false,
                        hasGrowupComponent: hasGrowup,
                        matchesOffspringOrParentSpecies: matchesPrefab);

                    if (isEligible)
                    {
                        // Guards against duplicates from the second pass, which sees the same
                        // newborns again.
                        if (!s_currentProcreateNewborns.Contains(candidate))
                            s_currentProcreateNewborns.Add(candidate);

                        // Identity broadcast onto descendant ZDO
                        var candStore = new ValheimEvolutionaryStateStore(candidateZnv, candidateZdo);
                        // Falls back to tier 1 when the parent tier snapshot is missing.
                        int parentNatFallback = s_procreateParentNaturalTier > 0 ? s_procreateParentNaturalTier : 1;
                        Heightmap.Biome parentOrigFallback = (Heightmap.Biome)s_procreateParentOriginBiome;
                        
                        // Written on every pass in which a newborn is eligible, so the Low pass
                        // rewrites the same parent data. A newborn that was mutation-checked in
                        // between is no longer eligible and keeps its values.
                        PriorityFixesIntegration.InheritOffspringEvolutionaryIdentity(
                            parentStore,
                            parentNatFallback,
                            parentOrigFallback,
                            candStore);

                        // The core's cached tier for the newborn is invalidated after its identity
                        // has been written.
                        if (RuntimeBindings.InvalidateTierAction != null)
                        {
                            try { RuntimeBindings.InvalidateTierAction(candidate); }
                            catch { }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Replaces the breeding mutation postfix: rolls a mutation for the first unchecked,
        /// tamed newborn of the current Procreate call. __0 is the postfix's own Procreation
        /// argument; the postfix is static, so Harmony would give __instance as null.
        /// </summary>
        public static bool BreedingMutationPatch_Prefix(global::Procreation __0)
        {
            // Every path returns false, which skips the core postfix body, so mutation is decided
            // here alone.
            if (__0 == null) return false;

            try
            {
                // The base chance is 0.2 when the config could not be bound. A zero or negative
                // configured chance, or the core's toggle off, disables mutation before any newborn
                // is examined.
                float baseChance = RuntimeBindings.GetMutationChanceFunc != null ? RuntimeBindings.GetMutationChanceFunc() : 0.2f;
                if (baseChance <= 0.0f) return false;

                // The list comes from the Procreate passes or from an on-demand scan. With no
                // newborn there is no roll and no pack mastery gain.
                var confirmedNewborns = GetConfirmedNewbornsForCurrentProcreate(__0);
                if (confirmedNewborns == null || confirmedNewborns.Count == 0) return false;

                for (int i = 0; i < confirmedNewborns.Count; i++)
                {
                    var candidate = confirmedNewborns[i];
                    if (candidate == null) continue;

                    if (candidate.IsDead()) continue;
                    // Only live, tamed newborns whose ZDO this peer owns are considered. The
                    // mutation-checked latch skips, without modifying, any newborn handled
                    // earlier.
                    if (!candidate.IsTamed()) continue;

                    var candidateZnv = candidate.GetComponent<global::ZNetView>();
                    if (candidateZnv == null || !candidateZnv.IsValid() || !candidateZnv.IsOwner()) continue;

                    var candidateZdo = candidateZnv.GetZDO();
                    if (candidateZdo == null) continue;

                    // Non-destructive pre-checks before consuming idempotency latch
                    if (candidateZdo.GetInt(MutationCheckedHash, 0) != 0) continue;

                    {
                        // The nearest player within 30 m of the parent receives the skill bonus,
                        // the pack mastery gain and the message. With no player nearby, the base
                        // chance is used unchanged.
                        var closestPlayer = global::Player.GetClosestPlayer(__0.transform.position, 30.0f);
                        float chance = baseChance;

                        if (closestPlayer != null)
                        {
                            if (RuntimeBindings.GetBreedingMutationBonusFunc != null)
                            {
                                try { chance += RuntimeBindings.GetBreedingMutationBonusFunc(closestPlayer); }
                                catch { }
                            }
                            // Pack mastery rises by 1.5 whenever a roll is attempted near a
                            // player, whether or not it mutates.
                            if (RuntimeBindings.RaisePackMasteryAction != null)
                            {
                                try { RuntimeBindings.RaisePackMasteryAction(closestPlayer, 1.5f); }
                                catch { }
                            }
                        }

                        // Example: base 0.2 plus a 0.05 bonus gives 0.25, a blood moon raises it
                        // to 0.55, and an active cataclysm to 0.825. Values above 1 guarantee a
                        // mutation.
                        if (RuntimeBindings.IsBloodMoonActiveFunc != null)
                        {
                            try
                            {
                                if (RuntimeBindings.IsBloodMoonActiveFunc())
                                    chance *= 2.20f;
                            }
                            catch { }
                        }

                        if (RuntimeBindings.GetActiveCataclysmEventFunc != null)
                        {
                            try
                            {
                                string cataClysmEvent = RuntimeBindings.GetActiveCataclysmEventFunc();
                                if (!string.IsNullOrEmpty(cataClysmEvent))
                                    chance *= 1.50f;
                            }
                            catch { }
                        }

                        var store = new ValheimEvolutionaryStateStore(candidateZnv, candidateZdo);
                        int creatureLevel = candidate.GetLevel();
                        // UnityEngine.Random.value lies in 0..1 inclusive, matching the inclusive
                        // comparison in TryRollNewbornMutation.
                        float roll = UnityEngine.Random.value;

                        if (TryRollNewbornMutation(store, isEligibleNewborn: true, effectiveMutationChance: chance, randomRoll01: roll, ref creatureLevel))
                        {
                            // This SetLevel call passes through this class's SetLevel patches.
                            // Because the newborn is tamed, the prefix only reasserts the seal and
                            // the postfix skips the recompute.
                            candidate.SetLevel(creatureLevel);
                            
                            float tierHealthMultiplier = 1.0f;
                            if (RuntimeBindings.GetHealthMultiplierFunc != null)
                            {
                                // A multiplier below 1, or one whose read throws, becomes 1.
                                try { tierHealthMultiplier = Mathf.Max(1f, RuntimeBindings.GetHealthMultiplierFunc(candidate)); }
                                catch { tierHealthMultiplier = 1f; }
                            }

                            int healthStatPoints = Mathf.Max(0, candidateZdo.GetInt(StatHealthHash, 0));

                            ComputeIdempotentCompanionHealth(
                                prefabBaseHealth: candidate.GetMaxHealthBase(),
                                level: creatureLevel,
                                tierHealthMultiplier: tierHealthMultiplier,
                                isMutated: true,
                                healthStatPoints: healthStatPoints,
                                out float targetZdoBaseMaxHealth,
                                out float expectedEffectiveMaxHealth);

                            // Max health is set to the base without stat points, and current
                            // health is then filled to whatever GetMaxHealth reports.
                            candidate.SetMaxHealth(targetZdoBaseMaxHealth);
                            candidate.SetHealth(candidate.GetMaxHealth());

                            if (closestPlayer != null)
                            {
                                closestPlayer.Message(global::MessageHud.MessageType.Center, $"<color=#FF00FF>¡MUTACIÓN GENÉTICA! (+1 Estrella: {candidate.m_name})</color>");
                            }

                            // The level-up effect is spawned locally, and only when ZNetScene and
                            // the prefab both exist.
                            if (global::ZNetScene.instance != null)
                            {
                                var vfxPrefab = global::ZNetScene.instance.GetPrefab("vfx_LevelUp");
                                if (vfxPrefab != null)
                                    global::UnityEngine.Object.Instantiate(vfxPrefab, candidate.transform.position, global::UnityEngine.Quaternion.identity);
                            }
                        }

                        // The first rolled newborn ends this Procreate frame.
                        break;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Simplified rescue eligibility for a companion that either follows this player or stays.
        /// </summary>
        public static bool ShouldRescueCompanion(bool isDead, bool isTamed, bool isBoss, bool isPlayer, bool hasValidZNetView, bool hasMonsterAi, bool isFollowingThisPlayer, long ownerId, long playerId)
        {
            // When isFollowingThisPlayer is false, the companion is passed as Stay with an active
            // command, which the full check always rejects. The result is true only for a follower
            // whose ownerId is 0 or equals playerId.
            return EvaluateCompanionRescueEligibility(
                isDead,
                isTamed,
                isBoss,
                isPlayer,
                hasValidZNetView,
                hasMonsterAi,
                isFollowingThisPlayer,
                isOrderAnchorFollowTarget: false,
                hasCommittedCombatTarget: false,
                ownerId,
                persistedOrder: isFollowingThisPlayer ? OrderFollow : OrderStay,
                commandActive: !isFollowingThisPlayer,
                playerId);
        }

        /// <summary>
        /// Platform-agnostic predicate gate for corpse recovery.
        /// Accepts owned companions with a persisted Follow order and direct followers of the local
        /// player without a MoveTo/Guard/Patrol/Home order; rejects other players' companions and
        /// active non-follow commands.
        /// </summary>
        public static bool EvaluateCompanionRescueEligibility(
            bool isDead,
            bool isTamed,
            bool isBoss,
            bool isPlayer,
            bool hasValidZNetView,
            bool hasMonsterAi,
            bool isDirectFollowTargetLocalPlayer,
            bool isOrderAnchorFollowTarget,
            bool hasCommittedCombatTarget,
            long ownerId,
            int persistedOrder,
            bool commandActive,
            long playerId)
        {
            // 1. Basic safety checks
            if (isDead || !isTamed || isBoss || isPlayer)
                return false;

            // Eligible companions have their view and MonsterAI used unconditionally by the rescue
            // routine, so both are required here.
            if (!hasValidZNetView || !hasMonsterAi)
                return false;

            // 2. Reject companions belonging to other players
            if (playerId != 0 && ownerId != 0 && ownerId != playerId)
                return false;

            // 3. An active command other than Follow keeps the companion where it is
            if (commandActive && persistedOrder != OrderFollow)
                return false;

            // 4. Owned companions with a persisted Follow order
            if (playerId != 0 && ownerId == playerId && persistedOrder == OrderFollow)
                return true;

            // Anchor followers and companions with a committed combat target also need the Follow
            // order.
            if (playerId != 0 && ownerId == playerId)
            {
                if (isOrderAnchorFollowTarget || hasCommittedCombatTarget)
                {
                    if (persistedOrder == OrderFollow)
                        return true;
                }
            }

            // 5. Direct followers of the local player
            if (isDirectFollowTargetLocalPlayer)
            {
                // Unowned or self-owned direct followers pass unless their order is one of the
                // four positional orders, so Stay and Attack pass. Example: owner 0, order Stay,
                // no active command returns true.
                if (ownerId == 0 || ownerId == playerId)
                {
                    if (persistedOrder != OrderMoveTo &&
                        persistedOrder != OrderGuard &&
                        persistedOrder != OrderPatrol &&
                        persistedOrder != OrderHome)
                        return true;
                }
            }

            // Everything else is left alone. For example, a companion owned by this player, with
            // an inactive Guard order, that follows someone else is rejected.
            return false;
        }

        /// <summary>
        /// Returns a heal of 25% of max health when current health is below 35% of max health.
        /// </summary>
        public static bool ShouldApplyEmergencyHealing(float currentHealth, float maxHealth, out float healAmount)
        {
            healAmount = 0.0f;
            // A non-positive max health never heals.
            if (maxHealth <= 0.0f) return false;

            // The threshold is strictly below 35%. With max 200, health 69 heals 50, while health
            // 70 does not heal.
            if (currentHealth < maxHealth * 0.35f)
            {
                healAmount = maxHealth * 0.25f;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces the original corpse rescue routine with SafeRescueCompanionsRoutine.
        /// </summary>
        public static bool RescueCompanionsAtCorpseRoutine_Prefix(global::Player jugador, ref IEnumerator __result)
        {
            // The replacement enumerator is returned in place of the original's, so whoever starts
            // the routine runs SafeRescueCompanionsRoutine instead.
            __result = SafeRescueCompanionsRoutine(jugador);
            return false; // Skip the original routine
        }

        public static IEnumerator SafeRescueCompanionsRoutine(global::Player jugador)
        {
            // A short delay comes before the scan. If the player is gone or dead by then, nothing
            // happens.
            yield return new WaitForSeconds(0.4f);

            if (jugador == null || jugador.IsDead()) yield break;

            // The regroup point is the player's position after the delay.
            Vector3 startPosition = jugador.transform.position;
            long playerId = jugador.GetPlayerID();

            // One expiry time, 15 s after the scan starts, is shared by every companion rescued in
            // this run.
            float rescueDuration = 15.0f;
            float expireTimestamp = Time.time + rescueDuration;
            int rescuedCount = 0;

            // A single pass over the characters with no further yields, so all rescues happen in
            // one frame.
            var characters = global::Character.GetAllCharacters();
            if (characters == null) yield break;

            // The shield dictionary is read from a static field. A missing field, or a value of
            // another type, leaves it null, and no shield is granted.
            Dictionary<int, float> godShieldDict = null;
            if (RuntimeBindings.GodShieldDictField != null)
            {
                try { godShieldDict = RuntimeBindings.GodShieldDictField.GetValue(null) as Dictionary<int, float>; }
                catch { }
            }

            for (int i = 0; i < characters.Count; i++)
            {
                var chara = characters[i];
                if (chara == null) continue;

                var znv = chara.GetComponent<global::ZNetView>();
                bool hasValidZNetView = znv != null && znv.IsValid();
                var zdo = hasValidZNetView ? znv.GetZDO() : null;

                var monsterAI = chara.GetComponent<global::MonsterAI>();
                bool hasMonsterAI = monsterAI != null;
                // Without MonsterAI there is no follow target, and the anchor check matches the
                // target GameObject's exact name.
                GameObject followTargetObj = hasMonsterAI ? monsterAI.GetFollowTarget() : null;

                bool isFollowingThisPlayer = followTargetObj != null && followTargetObj == jugador.gameObject;
                bool isOrderAnchorFollowTarget = followTargetObj != null && followTargetObj.name == "TameMate_OrderAnchor";

                long companionOwnerId = 0;
                int persistedOrder = OrderStay;
                bool commandActive = false;
                // The ZDO is preferred. Orders outside 0..6 are clamped, so a stored 9 reads as
                // Attack.
                if (zdo != null)
                {
                    companionOwnerId = zdo.GetLong(OwnerHash, 0L);
                    persistedOrder = Mathf.Clamp(zdo.GetInt(OrderHash, OrderStay), OrderStay, OrderAttack);
                    commandActive = zdo.GetInt(CommandActiveHash, 0) != 0;
                }
                else
                {
                    // The CompanionState delegates are used only without a ZDO. A failure in any
                    // of them keeps its default: no owner, Stay, inactive.
                    if (RuntimeBindings.GetOwnerFunc != null)
                    {
                        try { companionOwnerId = RuntimeBindings.GetOwnerFunc(chara); }
                        catch { }
                    }

                    if (RuntimeBindings.GetOrderFunc != null)
                    {
                        try { persistedOrder = RuntimeBindings.GetOrderFunc(chara); }
                        catch { }
                    }

                    if (RuntimeBindings.GetCommandActiveFunc != null)
                    {
                        try { commandActive = RuntimeBindings.GetCommandActiveFunc(chara); }
                        catch { }
                    }
                }

                // Resolve CompanionMotor priority target (if present)
                bool hasCommittedCombatTarget = false;
                // The motor component is found by the type resolved at install. HasCommittedTarget
                // must return a bool, or it counts as no target.
                Component motorComponent = RuntimeBindings.CompanionMotorType != null ? chara.GetComponent(RuntimeBindings.CompanionMotorType) : null;
                if (motorComponent != null && RuntimeBindings.HasCommittedTargetMethod != null)
                {
                    try
                    {
                        object hasCommittedObj = RuntimeBindings.HasCommittedTargetMethod.Invoke(motorComponent, null);
                        hasCommittedCombatTarget = hasCommittedObj is bool b && b;
                    }
                    catch { }
                }

                bool isEligibleFollower = EvaluateCompanionRescueEligibility(
                    chara.IsDead(),
                    chara.IsTamed(),
                    chara.IsBoss(),
                    chara.IsPlayer(),
                    hasValidZNetView,
                    hasMonsterAI,
                    isFollowingThisPlayer,
                    isOrderAnchorFollowTarget,
                    hasCommittedCombatTarget,
                    companionOwnerId,
                    persistedOrder,
                    commandActive,
                    playerId);

                if (isEligibleFollower)
                {
                    // Request ownership
                    if (!znv.IsOwner())
                        znv.ClaimOwnership();

                    // An unowned companion is bound to this player with an active Follow order.
                    if (zdo != null && companionOwnerId == 0 && playerId != 0)
                    {
                        // Binding happens only for an unowned companion and a known player id,
                        // right after ownership was requested.
                        zdo.Set(OwnerHash, playerId);
                        zdo.Set(OrderHash, OrderFollow, false);
                        zdo.Set(CommandActiveHash, 1, false);
                    }

                    // Clear any lingering anchor before assigning follow target
                    if (motorComponent != null && RuntimeBindings.ClearAnchorImmediateMethod != null)
                    {
                        // The anchor is cleared before SetFollowTarget. A failure here is
                        // swallowed, and the follow target is still set.
                        try { RuntimeBindings.ClearAnchorImmediateMethod.Invoke(motorComponent, null); }
                        catch { }
                    }

                    // Assign follow target
                    monsterAI.SetFollowTarget(jugador.gameObject);

                    // Register animal in God Shield dictionary
                    if (godShieldDict != null)
                        godShieldDict[chara.GetInstanceID()] = expireTimestamp;

                    // Emergency healing for critically injured animals
                    if (ShouldApplyEmergencyHealing(chara.GetHealth(), chara.GetMaxHealth(), out float healAmount))
                    {
                        // Heals by the amount from ShouldApplyEmergencyHealing, a quarter of max
                        // health.
                        chara.Heal(healAmount, true);
                    }

                    // Teleport only if distant (> 12m, using squared magnitude to avoid redundant sqrt calculation)
                    float distSq = (chara.transform.position - startPosition).sqrMagnitude;
                    // A squared distance above 144 means more than 12 m away. Closer companions
                    // keep their position and simply follow.
                    if (distSq > 144.0f)
                    {
                        // Scaling insideUnitSphere by 3.5 gives a point up to 3.5 m away
                        // horizontally, and y is then fixed at 0.2 above the start.
                        Vector3 offset = UnityEngine.Random.insideUnitSphere * 3.5f;
                        offset.y = 0.2f; // Lava-safe vertical preservation!
                        Vector3 safeTarget = startPosition + offset;
                        if (global::ZoneSystem.instance != null &&
                            global::ZoneSystem.instance.GetGroundHeight(safeTarget, out float ground))
                        {
                            // When the ground height is known, the target is raised to at least
                            // 0.2 above it. Otherwise the start height plus 0.2 is used.
                            safeTarget.y = Mathf.Max(safeTarget.y, ground + 0.2f);
                        }

                        // Velocities are zeroed before the move, so the body carries no momentum
                        // into the new spot.
                        var rb = chara.GetComponent<global::UnityEngine.Rigidbody>();
                        if (rb != null)
                        {
                            rb.velocity = Vector3.zero;
                            rb.angularVelocity = Vector3.zero;
                        }

                        chara.TeleportTo(safeTarget, jugador.transform.rotation, true);
                        // The transform and the ZDO position are set in addition to TeleportTo, so
                        // the new position is already applied on this peer and in the synced
                        // object.
                        chara.transform.position = safeTarget;
                        
                        if (zdo != null)
                            zdo.SetPosition(safeTarget);
                    }

                    rescuedCount++;
                }
            }

            // Messages and advice appear only if at least one companion was rescued.
            if (rescuedCount > 0)
            {
                if (MessageHud.instance != null)
                {
                    // ModLanguage.Text receives the whole template before the count is formatted
                    // in, so a translated text must keep the {0} placeholder.
                    string toastMsg = string.Format(ModLanguage.Text("<color=#FFD700>✦ RESCATE SAGRADO DE PELROLIA ✦</color>\n<color=#87CEFA>{0} compañero(s) protegido(s) con Escudo Divino (15s)</color>"), rescuedCount);
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, toastMsg, 0, null, false, true);
                }

                string chatMsg = string.Format(ModLanguage.Text("Pelrolia ha reagrupado y bendecido a {0} compañero(s) cerca de tu tumba."), rescuedCount);
                ((global::Character)jugador).Message(MessageHud.MessageType.TopLeft, chatMsg, 0, null);
                
                // The Raven's TriggerAdvice(key, topic, text, label) is found by name and
                // reflection; a null topic shows as "TameMate". An invocation failure is
                // swallowed, so the toast and chat messages still appear.
                if (RuntimeBindings.RavenAdviceMethod != null)
                {
                    try {
                        string advice = ModLanguage.Text("<color=#FFD700>Pelrolia — Rescate Sagrado:</color> Tus compañeros han sido reagrupados y bendecidos con un <color=#87CEFA>Escudo Divino de 15 segundos</color>.");
                        RuntimeBindings.RavenAdviceMethod.Invoke(null, new object[] { "tamemate_companion_rescue", null, advice, "tamemate_guide" });
                    } catch { }
                }
            }
        }
    }
}

/*
 * Gates a live, multi-step rewrite of a tamed companion's lineage keys behind authorization,
 * identity, uniqueness and backup checks. RitualLiveSession runs a two-step Prepare then Confirm
 * flow and consults the backup and journal files before anything is written.
 * RitualExecutionContext.Validate re-checks the authorization and the target's identity each time
 * it is called. RitualGuardedWriter is the writer handed to the ritual code, and it re-runs
 * Validate before each write and accepts only a small set of keys. RitualValheimTarget adapts a
 * game Character and its ZDO, and during its health recomputation RitualNativeWriteScope
 * intercepts native ZDO Set/Remove calls so only four derived keys can change.
 */
namespace TameMate.Lineages
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Globalization;
    using HarmonyLib;
    using UnityEngine;

    // ── Live identity/authority context (fail-closed). The fixture GUID must be a persistent
    //    tm_ritual_lab_* marker present on the target. The diagnostic build switch is a plain
    //    field, not a constant. Zero writes here. ──
    internal sealed class RitualExecutionContext
    {
        /// <summary>
        /// Validate compares ProfileName to this exact string ordinally, so any other profile name,
        /// including one differing only in case or spacing, is rejected.
        /// </summary>
        internal const string TestProfile = "Valheim Supreme - Test 0752";
        /// <summary>
        /// Must be set to true at runtime; Validate refuses every target while it is false.
        /// </summary>
        internal bool DiagnosticBuild;          // false by default
        internal bool ExplicitAuthorization;
        internal string ProfileName;
        internal string FixtureGuid;            // MUST be a persistent tm_ritual_lab_* marker present on the target
        internal string FixtureNonce;           // MUST be present on the target
        internal string RequestingPlayerId;     // must equal the target's native owner id (CataclysmicStateReader.OwnerIdKey)
        internal long WorldUid;
        internal long AuthorizedWorldUid;
        internal int PrefabHash;
        internal DateTime AuthorizationExpiresUtc;
        internal ZdoInspectionScope Scope;
        internal IEnumerable<IZdoPropertyReader> WorldReaders;
        internal string ScopeEvidence;
        /// <summary>
        /// When null or empty, Validate skips the census comparison entirely.
        /// </summary>
        internal string CensusSnapshotHash;     // session-independent signature recorded at census; a mismatch invalidates the lease
        internal int CensusTotalZdoCount;
        internal Func<bool> SessionStillValid;

        /// <summary>
        /// Stable hashes of the fixture marker key names; Validate reads the target's string, long
        /// and string values under these keys.
        /// </summary>
        internal static readonly int FixtureKey = StringExtensionMethods.GetStableHashCode("tm_ritual_lab_fixture");
        internal static readonly int FixtureWorldKey = StringExtensionMethods.GetStableHashCode("tm_ritual_lab_world");
        internal static readonly int FixtureNonceKey = StringExtensionMethods.GetStableHashCode("tm_ritual_lab_nonce");

        // Conditions every session must re-satisfy before ANY backup/write/test:
        // same world UID, same target instance, tm_ritual_lab_* identity, authority still held,
        // native owner match, tamed evidence, global uniqueness.
        internal bool Validate(IRitualLiveTarget target, out string reason)
        {
            // Checks run in order and the first failure sets reason and returns false. For
            // ownership, a native owner of 12345 matches only the RequestingPlayerId "12345"
            // (invariant culture, exact string), so "012345" or an owner of 0 fails.
            reason = null;
            // The diagnostic switch is checked first, so nothing about the target is read while it
            // is off.
            if (!DiagnosticBuild) { reason = "Compilación sin autorización diagnóstica de ejecución."; return false; }
            if (!string.Equals(ProfileName, TestProfile, StringComparison.Ordinal)) { reason = "Perfil de producción/no autorizado."; return false; }
            // Authorization needs a nonzero world UID equal to the authorized one and an expiry
            // still in the future in UTC; an expiry equal to the current instant still passes.
            if (!ExplicitAuthorization || WorldUid == 0L || AuthorizedWorldUid != WorldUid || DateTime.UtcNow > AuthorizationExpiresUtc) { reason = "Falta autorización explícita vigente del mundo de pruebas."; return false; }
            // A missing SessionStillValid callback fails closed, the same as one that returns
            // false.
            if (SessionStillValid == null || !SessionStillValid()) { reason = "La sesión autorizada cambió."; return false; }
            // A null target is rejected here, before any member of it is read.
            if (target == null || !target.IsAlive || !target.IsTamed || target.IsBoss) { reason = "Solo se admite un compañero de laboratorio vivo, domesticado y no jefe."; return false; }
            if (!target.HasAuthority) { reason = "Autoridad de red ausente; no se solicita ClaimOwnership."; return false; }
            // PrefabHash == 0 is rejected even when the target also reports 0, so an unset hash
            // cannot match an unresolved ZDO.
            if (target.ActualWorldUid != WorldUid || target.ActualPrefabHash != PrefabHash || PrefabHash == 0) { reason = "WorldUid/PrefabHash reales no coinciden con la autorización."; return false; }
            // Ownership comparison uses ONLY the native owner long. A zero native owner fails closed.
            if (string.IsNullOrEmpty(RequestingPlayerId) || target.ActualOwnerId <= 0L || target.ActualOwnerId.ToString(CultureInfo.InvariantCulture) != RequestingPlayerId) { reason = "Propietario nativo (tm_owner long) ajeno o ausente."; return false; }
            // NEVER invent an identity: the persistent fixture marker is the authority.
            if (!CataclysmicStateReader.IsValidCompanionGuid(FixtureGuid)
                || target.GetString(CataclysmicStateReader.CompanionGuidKey, "") != FixtureGuid
                || target.GetLong(CataclysmicStateReader.CompanionWorldUidKey, 0L) != WorldUid
                || target.GetInt(CataclysmicStateReader.CompanionPrefabHashKey, 0) != PrefabHash) {
                // The persistent companion GUID, world UID and prefab hash on the target must all
                // equal the context values; a missing key reads as the default and fails.
                reason = "Identidad persistente ausente o contradictoria; no se asigna GUID durante el ritual.";
                return false;
            }
            // Test target must carry the fixture marker, fixture world and a unique fixture nonce.
            if (target.GetString(FixtureKey, "") != FixtureGuid || target.GetLong(FixtureWorldKey, 0L) != WorldUid || !CataclysmicStateReader.IsValidCompanionGuid(FixtureNonce) || target.GetString(FixtureNonceKey, "") != FixtureNonce) { reason = "Falta la marca exclusiva de criatura sintética de armonización."; return false; }
            // Runs a scan over WorldReaders within Scope to confirm the fixture GUID resolves to
            // exactly one companion.
            CompanionIdentityResolution uniqueness = CataclysmicStateReader.ResolveCompanionIdentity(FixtureGuid, WorldUid, PrefabHash, WorldReaders, Scope);
            // ReferenceEquals requires the resolved match to be this same target object, so
            // another reader holding an equal GUID does not count. When the resolver gives no
            // reason, ScopeEvidence is used in the message.
            if (!uniqueness.IsGlobalUniquenessProven || !uniqueness.IsUnambiguousAndSafe || !ReferenceEquals(uniqueness.MatchedReader, target)) { reason = "Unicidad global no demostrada: " + (uniqueness.FailureReason ?? ScopeEvidence); return false; }
            // Snapshot coherence: the target must match the state seen at census, otherwise the
            // lease is stale.
            if (!string.IsNullOrEmpty(CensusSnapshotHash))
            {
                // Rebuilds a snapshot from the live target and compares its session-independent
                // SHA-256 ordinally with the census value; a null snapshot also invalidates the
                // lease.
                CompanionZdoSnapshot now = CompanionZdoSnapshot.CreateFromReader(target, WorldUid, 0L, 0U, PrefabHash);
                if (now == null || !string.Equals(now.ComputeSessionIndependentContentSha256(), CensusSnapshotHash, StringComparison.Ordinal)) { reason = "El estado del compañero cambió después del censo de laboratorio; lease invalidada."; return false; }
            }
            // Reached only when every check above passed.
            return true;
        }
    }

    // ── The ONLY writer used by the ritual: a transaction-scoped, allowlist-bound writer over a
    //    target that is re-validated through RitualExecutionContext.Validate before every write.
    //    Every state key outside the allowlist is rejected. No write is accepted unless the lease
    //    is active. ──
    internal sealed class RitualGuardedWriter : IRitualTransactionWriter, IZdoExtendedPropertyReader, IZdoPropertyReader
    {
        /// <summary>
        /// Set from the ticket id by RitualLiveSession.Confirm; null when the constructor is given
        /// none.
        /// </summary>
        internal string TransactionId { get; private set; }

        /// <summary>
        /// The wrapped live target; every read is forwarded to it and every allowed write goes to
        /// it after a Checkpoint.
        /// </summary>
        private readonly IRitualLiveTarget target;
        private readonly RitualExecutionContext context;
        /// <summary>
        /// Lease flag: true between Begin and End. Checkpoint throws while it is false, so no write
        /// gets through outside a transaction.
        /// </summary>
        private bool active;
        // Exact whitelist of writable lineage keys.
        private readonly HashSet<int> ints;
        /// <summary>
        /// String keys the ritual may set or remove; RestoreOriginalLineage also iterates this set
        /// to restore strings.
        /// </summary>
        private readonly HashSet<int> strings;

        internal RitualGuardedWriter(IRitualLiveTarget subject, RitualExecutionContext permit, string transactionId = null)
        {
            target = subject; context = permit; TransactionId = transactionId;
            // Both allowlists are fixed at construction; RemoveKey accepts a key found in either
            // set.
            ints = new HashSet<int> { CataclysmicStateReader.SavedTierKey, CataclysmicStateReader.TierOverrideKey, CataclysmicStateReader.IsCataclysmicKey, CataclysmicStateReader.RitualTxStateKey, CataclysmicStateReader.HarmonizedFromLegacyKey, CataclysmicStateReader.HarmonizedTargetTierKey };
            strings = new HashSet<int> { CataclysmicStateReader.RitualTxIdKey, CataclysmicStateReader.HarmonizedTimestampKey };
        }
        /// <summary>
        /// Opening the lease validates right away, so a target that is already invalid throws here
        /// before any write.
        /// </summary>
        internal void Begin() { active = true; Checkpoint(); }
        /// <summary>
        /// Closing the lease makes every later Checkpoint, and so every later write, throw.
        /// </summary>
        internal void End() { active = false; }
        internal void Checkpoint()
        {
            string failure = null;
            // When the lease is closed the message says so; otherwise it is the reason Validate
            // gave.
            if (!active || !context.Validate(target, out failure)) throw new InvalidOperationException(active ? failure : "Lease de ritual cerrada.");
        }
        /// <summary>
        /// Passing Checkpoint into the target lets the native write scope re-validate before each
        /// derived ZDO write, in addition to the checks before and after the whole refresh.
        /// </summary>
        internal void RefreshDerivedState()
        {
            Checkpoint();
            target.RefreshDerivedState(Checkpoint);
            Checkpoint();
        }
        /// <summary>
        /// Read-only pass-through from the target; no checkpoint is run for reads.
        /// </summary>
        internal float EffectiveMaxHealth { get { return target.EffectiveMaxHealth; } }

        /// <summary>
        /// Writes a verified backup snapshot's lineage back onto the target through the guarded
        /// setters, so each write is checkpointed and allowlisted.
        /// </summary>
        internal void RestoreOriginalLineage(CompanionZdoSnapshot origin)
        {
            // The backup must pass its integrity check and belong to the same world UID, fixture
            // GUID and prefab hash as the context before anything is written.
            if (origin == null || !origin.VerifyIntegrity() || origin.WorldUid != context.WorldUid || origin.CompanionGuid != context.FixtureGuid || origin.PrefabHash != context.PrefabHash) throw new InvalidOperationException("Respaldo Legacy contradictorio.");
            int key; int value; string text;
            // RitualTxStateKey is left out here on purpose and is set to 0 at the end instead of
            // taken from the backup.
            int[] intKeys = { CataclysmicStateReader.SavedTierKey, CataclysmicStateReader.TierOverrideKey, CataclysmicStateReader.IsCataclysmicKey, CataclysmicStateReader.HarmonizedFromLegacyKey, CataclysmicStateReader.HarmonizedTargetTierKey };
            // For each key, a stored value is written back, a recorded absent token ('I' plus the
            // key) removes the key, and a key with neither throws. Keys earlier in the array may
            // already be written when it throws.
            for (int i = 0; i < intKeys.Length; i++) { key = intKeys[i]; if (origin.IntValues.TryGetValue(key, out value)) SetInt(key, value); else if (origin.AbsentKeys.Contains(CompanionZdoSnapshot.FormatAbsentToken('I', key))) RemoveKey(key); else throw new InvalidOperationException("Respaldo incompleto para la clave de linaje."); }
            // String keys follow the same rule, with the 'S' absent token.
            foreach (int stringKey in strings)
            {
                if (origin.StringValues.TryGetValue(stringKey, out text)) SetString(stringKey, text); else if (origin.AbsentKeys.Contains(CompanionZdoSnapshot.FormatAbsentToken('S', stringKey))) RemoveKey(stringKey); else throw new InvalidOperationException("Respaldo incompleto para la clave de linaje.");
            }
            // Clearing the transaction state last marks the target as having no pending
            // transaction once every lineage key is restored.
            SetInt(CataclysmicStateReader.RitualTxStateKey, 0);
        }

        public bool IsBoss { get { return target.IsBoss; } }
        public bool IsTamed { get { return target.IsTamed; } }
        public float NativeBaseHealth { get { return target.NativeBaseHealth; } }
        /// <summary>
        /// Fault injection cannot be installed on the live writer: reading gives null and setting
        /// throws.
        /// </summary>
        public Action<int, string> MidWriteFaultInjector { get { return null; } set { throw new InvalidOperationException("No live fault injection."); } }
        /// <summary>
        /// Validation runs before the allowlist check, so an expired lease is reported even for a
        /// key that is also disallowed.
        /// </summary>
        public void SetInt(int k, int v) { Checkpoint(); if (!ints.Contains(k)) throw new InvalidOperationException("Clave int fuera de allowlist."); target.SetInt(k, v); }
        public void SetString(int k, string v) { Checkpoint(); if (!strings.Contains(k)) throw new InvalidOperationException("Clave string fuera de allowlist."); target.SetString(k, v); }
        /// <summary>
        /// Accepts a key from either allowlist; the target decides whether it is removed as a
        /// string or as an int.
        /// </summary>
        public bool RemoveKey(int k) { Checkpoint(); if (!ints.Contains(k) && !strings.Contains(k)) throw new InvalidOperationException("Borrado fuera de allowlist."); return target.RemoveKey(k); }
        /// <summary>
        /// Float, long, byte-array and vector writes always throw whatever the key, so health,
        /// identity, inventory and position can change only through the native recalculation.
        /// </summary>
        public void SetFloat(int k, float v) { throw new InvalidOperationException("Derivados solo mediante recálculo nativo."); }
        public void SetLong(int k, long v) { throw new InvalidOperationException("Identidad/propietario inmutables."); }
        public void SetByteArray(int k, byte[] v) { throw new InvalidOperationException("Inventario protegido."); }
        public void SetVec3(int k, Vector3 v) { throw new InvalidOperationException("Posición protegida."); }
        /// <summary>
        /// Reads go straight to the target without a checkpoint, so they work even when the lease
        /// is closed.
        /// </summary>
        public int GetInt(int k, int d = 0) { return target.GetInt(k, d); }
        public string GetString(int k, string d = "") { return target.GetString(k, d); }
        public float GetFloat(int k, float d = 0f) { return target.GetFloat(k, d); }
        public bool GetBool(int k, bool d = false) { return target.GetBool(k, d); }
        public long GetLong(int k, long d = 0L) { return target.GetLong(k, d); }
        public bool TryGetInt(int k, out int v) { return target.TryGetInt(k, out v); }
        public bool TryGetString(int k, out string v) { return target.TryGetString(k, out v); }
        public bool TryGetFloat(int k, out float v) { return target.TryGetFloat(k, out v); }
        public bool TryGetLong(int k, out long v) { return target.TryGetLong(k, out v); }
        public bool TryGetByteArray(int k, out byte[] v) { return target.TryGetByteArray(k, out v); }
        public bool TryGetVec3(int k, out Vector3 v) { return target.TryGetVec3(k, out v); }
    }

    // ── Session object: at most one pending ticket. Any confirmation attempt consumes the
    //    pending ticket; a failed transaction quarantines the session. ──
    internal sealed class RitualLiveSession
    {
        /// <summary>
        /// The live target and authorization this session operates on, shared with every writer it
        /// creates.
        /// </summary>
        private readonly IRitualLiveTarget target;
        private readonly RitualExecutionContext context;
        /// <summary>
        /// At most one ticket; it is cleared at the start of both Prepare and Confirm.
        /// </summary>
        private PendingRitualTicket pending;
        /// <summary>
        /// The action recorded by the last successful Prepare, and used by Confirm.
        /// </summary>
        private RitualOperation operation;
        /// <summary>
        /// Set by Quarantine; cleared only by a successful Recovery commit.
        /// </summary>
        private bool quarantined;

        internal RitualLiveSession(IRitualLiveTarget subject, RitualExecutionContext permit)
        {
            target = subject; context = permit;
        }
        /// <summary>
        /// Snapshot of the live target taken the same way as in Validate's census check, so the
        /// hashes compare like for like.
        /// </summary>
        private CompanionZdoSnapshot Snapshot() { return CompanionZdoSnapshot.CreateFromReader(target, context.WorldUid, 0L, 0U, context.PrefabHash); }
        /// <summary>
        /// Shared gate for Prepare and Confirm; it returns on the first failed condition.
        /// </summary>
        private bool Preconditions(RitualOperation action, out string reason)
        {
            if (!context.Validate(target, out reason)) return false;
            // A quarantined session refuses Harmonize and Rollback but still lets Recovery
            // through.
            if (quarantined && action != RitualOperation.Recovery) { reason = "Sesión en cuarentena; solo diagnóstico/recuperación explícita."; return false; }
            CataclysmicClassification classification = CataclysmicStateReader.Classify(target);
            // Harmonize starts only from one of the two Legacy-ambiguous classifications.
            if (action == RitualOperation.Harmonize && classification != CataclysmicClassification.LegacyAmbiguous && classification != CataclysmicClassification.LegacyAmbiguousUndead) { reason = "La armonización solo acepta LegacyAmbiguous o LegacyAmbiguousUndead."; return false; }
            // A nonzero transaction state on the ZDO means an earlier write did not finish, so a
            // new harmonization is blocked.
            if (action == RitualOperation.Harmonize && target.GetInt(CataclysmicStateReader.RitualTxStateKey, 0) != 0) { reason = "Existe una transacción pendiente en el ZDO; bloquear y revisar recuperación."; return false; }
            // Rollback needs the target already classified as decoupled cataclysmic.
            if (action == RitualOperation.Rollback && classification != CataclysmicClassification.DecoupledCataclysmic) { reason = "Rollback requiere una armonización existente."; return false; }
            // Every action needs the persisted Legacy origin backup for this world, fixture GUID
            // and prefab hash.
            CompanionZdoSnapshot backup = CompanionPersistentBackup.LoadLegacyOriginBackup(context.WorldUid, context.FixtureGuid, context.PrefabHash, out reason);
            if (backup == null || !backup.VerifyIntegrity()) { reason = "Falta respaldo Legacy original íntegro: " + reason; return false; }
            int savedTier;
            // The backup must store SavedTierKey and its value must be exactly 9; a missing key
            // fails the same way.
            if (!backup.IntValues.TryGetValue(CataclysmicStateReader.SavedTierKey, out savedTier) || savedTier != 9) { reason = "El respaldo original no acredita Tier 9 Legacy."; return false; }
            // Journal presence decides what is allowed: if present, it must verify and match the
            // prefab hash; if absent, only Harmonize may continue.
            string journalPath = CompanionPersistentBackup.GetJournalFilePath(context.WorldUid, context.FixtureGuid);
            if (File.Exists(journalPath))
            {
                RitualTransactionJournal existing = CompanionPersistentBackup.LoadJournal(context.WorldUid, context.FixtureGuid, out reason);
                // A journal that is unreadable or contradictory is left in place and blocks every
                // action.
                if (existing == null || !existing.VerifyIntegrity() || existing.PrefabHash != context.PrefabHash) { reason = "Journal corrupto o contradictorio; bloqueado sin reemplazarlo."; return false; }
                // Any existing journal, even a valid one, blocks a second Harmonize.
                if (action == RitualOperation.Harmonize) { reason = "Ya existe un journal; revisar persistencia/recuperación antes de otra armonización."; return false; }
                // Rollback needs the journal in CommittedInMemory; Recovery accepts any verified
                // journal state.
                if (action == RitualOperation.Rollback && existing.State != RitualJournalState.CommittedInMemory) { reason = "Journal interrumpido o no confirmado para rollback; requiere revisión de recuperación."; return false; }
            }
            else if (action != RitualOperation.Harmonize) { reason = "No existe journal de transacción para revertir/recuperar."; return false; }
            reason = null; return true;
        }
        /// <summary>
        /// Step one of two: validates, builds a ticket and stores it, without writing to the
        /// target.
        /// </summary>
        internal bool Prepare(RitualOperation action, int tier, out string ticketId, out string reason)
        {
            // Clearing any earlier ticket first means a failed Prepare leaves nothing to confirm.
            ticketId = null; pending = null;
            if (!Preconditions(action, out reason)) return false;
            // Harmonize accepts tiers 1 to 8 or 10; for example 9, 0 and 11 are rejected.
            if (action == RitualOperation.Harmonize && (tier < 1 || tier > 10 || tier == 9)) { reason = "Tier biológico inválido (1..8 o 10)."; return false; }
            // For Rollback and Recovery the requested tier is ignored and 9 is passed to the
            // ticket builder.
            PendingRitualTicket ticket = CataclysmicHarmonizationRitual.PrepareHarmonizationTicket(target, action == RitualOperation.Harmonize ? tier : 9, context.RequestingPlayerId, context.WorldUid, context.PrefabHash, target.NativeBaseHealth, target.HasAuthority);
            // Only Harmonize needs a valid simulation report; the ticket is used for the other
            // actions without that check.
            if (action == RitualOperation.Harmonize && (ticket == null || !ticket.SimulationReport.IsValid)) { reason = ticket == null ? "Prepare no disponible." : ticket.SimulationReport.ErrorMessage; return false; }
            // The ticket and action are stored together so Confirm runs the action that was
            // prepared.
            pending = ticket; operation = action; ticketId = ticket.TicketId; reason = "Preparado sin escrituras. Confirmar explícitamente el ticket y tier antes de 60 s."; return true;
        }
        internal bool Confirm(string ticketId, int confirmedTier, string playerId, bool explicitConfirmation, out string reason)
        {
            // The ticket is taken and cleared before any check, so a wrong or failed confirmation
            // still uses it up and a new Prepare is needed.
            PendingRitualTicket ticket = pending; pending = null;
            // Ticket id, player id, confirmed tier, explicit confirmation and ticket expiry must
            // all match.
            if (ticket == null || !explicitConfirmation || ticket.TicketId != ticketId || ticket.RequestingPlayerId != playerId || !ticket.IsValidAndActive(DateTime.UtcNow) || ticket.TargetBiologicalTier != confirmedTier)
            {
                reason = "Confirmación inválida, expirada, reutilizada o de otro jugador/tier.";
                return false;
            }
            // Preconditions run again because state may have changed since Prepare.
            if (!Preconditions(operation, out reason)) return false;
            // The target's current content hash must equal the pre-state hash recorded in the
            // ticket; any change since Prepare forces a new ticket.
            if (Snapshot().ComputeSessionIndependentContentSha256() != ticket.PreStateSha256) { reason = "El estado original cambió desde Prepare; se requiere otro ticket."; return false; }
            // No-op recovery: a companion that is already intact Legacy with no pending
            // transaction needs no mutation; the ticket is consumed and nothing is written.
            CataclysmicClassification preWriteClassification = CataclysmicStateReader.Classify(target);
            // Recovery on a target that is already Legacy-ambiguous with no pending transaction
            // writes nothing and returns success.
            if (operation == RitualOperation.Recovery && target.GetInt(CataclysmicStateReader.RitualTxStateKey, 0) == 0 && (preWriteClassification == CataclysmicClassification.LegacyAmbiguous || preWriteClassification == CataclysmicClassification.LegacyAmbiguousUndead))
            {
                ticket.IsConsumed = true;
                reason = "Legacy intacto: recuperación innecesaria, cero escrituras. Se conserva journal; guardado no acreditado.";
                return true;
            }
            // A fresh writer bound to this ticket; its lease lasts only for this call.
            RitualGuardedWriter transactionWriter = new RitualGuardedWriter(target, context, ticket.TicketId);
            try
            {
                // Begin validates once more; a failure throws into the catch below and quarantines
                // the session.
                transactionWriter.Begin();
                bool committed;
                if (operation == RitualOperation.Harmonize)
                {
                    // Harmonize backs up and commits through the guarded writer.
                    committed = CataclysmicHarmonizationRitual.BackupAndCommit(transactionWriter, ticket, confirmedTier, playerId, context.WorldReaders, context.Scope, true, out reason);
                }
                else
                {
                    // Rollback and Recovery both go through this branch; the ticket is marked
                    // consumed before the revert starts.
                    ticket.IsConsumed = true; committed = CataclysmicHarmonizationRitual.RollbackLineageOnly(transactionWriter, context.WorldUid, context.PrefabHash, context.WorldReaders, context.Scope, playerId, true, out reason);
                }
                // A commit that reports failure quarantines the session just as an exception does.
                if (!committed) { Quarantine(reason); return false; }
                // A successful recovery is the only path back to a non-quarantined session.
                if (operation == RitualOperation.Recovery) quarantined = false;
                reason = "Transacción controlada verificada EN MEMORIA (" + operation + "). Guardado del mundo NO confirmado. Identidad, linaje y datos protegidos comprobados; revisar journal y persistencia antes de continuar.";
            }
            catch (Exception exception) { reason = "Operación interrumpida: " + exception.Message + ". Sin restauración automática; revisar journal/respaldo."; Quarantine(reason); return false; }
            finally { transactionWriter.End(); }
            return true;
        }
        /// <summary>
        /// Sets the in-memory quarantine flag, then marks the journal as interrupted if one can be
        /// loaded; with no journal only the flag changes.
        /// </summary>
        private void Quarantine(string reason)
        {
            quarantined = true;
            string detail; RitualTransactionJournal journal = CompanionPersistentBackup.LoadJournal(context.WorldUid, context.FixtureGuid, out detail);
            if (journal == null) { return; }
            journal.State = RitualJournalState.QuarantinedInterrupted;
            // The journal is saved again with the new state; any save failure detail is discarded
            // here.
            CompanionPersistentBackup.SaveJournal(journal, out detail, out detail);
        }
        /// <summary>
        /// Read-only report: validates the target and describes the journal state without writing
        /// or restoring anything.
        /// </summary>
        internal string RecoveryStatus()
        {
            string failure;
            if (!context.Validate(target, out failure)) return "BLOQUEADO: " + failure;
            RitualTransactionJournal journal = CompanionPersistentBackup.LoadJournal(context.WorldUid, context.FixtureGuid, out failure);
            if (journal != null) return "Journal=" + journal.State + "; guardado del mundo NO confirmado. Inspección sin restauración automática.";
            return "Journal ausente/inválido: " + failure;
        }
    }

    // Allowlisted native write scope: every native ZDO Set/Remove on the subject is checkpointed
    // through a prefix guard, and any key outside the derived subset (tier HP init, special
    // profile, max health, health) throws. tm_ritual_* keys are NOT allowlisted.
    internal sealed class RitualNativeWriteScope : IDisposable
    {
        /// <summary>
        /// The one active scope; BeforeWrite reads it from a static Harmony prefix, and the
        /// constructor rejects a second scope while it is set.
        /// </summary>
        private static RitualNativeWriteScope current;
        private readonly HarmonyLib.Harmony harmony;
        private readonly ZDO subject;
        private readonly Action checkpoint;
        /// <summary>
        /// The first guard failure message; Dispose rethrows it even if host code swallowed the
        /// exception thrown inside the patch.
        /// </summary>
        private string violation;
        /// <summary>
        /// Maps each patched ZDO method to its value parameter type, or to null for Remove methods
        /// and for Set overloads without exactly two parameters.
        /// </summary>
        private readonly Dictionary<System.Reflection.MethodBase, Type> valueTypes = new Dictionary<System.Reflection.MethodBase, Type>();
        /// <summary>
        /// Installs prefixes on ZDO write methods for the life of this object; it must be disposed
        /// to remove them.
        /// </summary>
        internal RitualNativeWriteScope(ZDO target, Action validate)
        {
            if (current != null) throw new InvalidOperationException("Recálculo de ritual reentrante.");
            subject = target;
            checkpoint = validate;
            // A new GUID per instance gives each scope its own Harmony id, so UnpatchSelf removes
            // only this scope's patches.
            harmony = new HarmonyLib.Harmony("solrerex.tamemate.ritual.nativewrite." + Guid.NewGuid().ToString("N"));
            current = this;
            try
            {
                int patched = 0;
                foreach (System.Reflection.MethodInfo method in typeof(ZDO).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                {
                    System.Reflection.ParameterInfo[] parameters = method.GetParameters();
                    // Only instance methods whose first parameter is an int key are considered.
                    if (parameters.Length == 0 || parameters[0].ParameterType != typeof(int)) continue;
                    // All Set overloads and every method named Remove... are patched.
                    if (method.Name == "Set" || method.Name.StartsWith("Remove", StringComparison.Ordinal))
                    {
                        // Remove methods map to null, so BeforeWrite rejects any removal on the
                        // subject while the scope is active.
                        valueTypes[method] = method.Name == "Set" && parameters.Length == 2 ? parameters[1].ParameterType : null;
                        // Priority.First puts this guard ahead of other prefixes on the same
                        // method.
                        harmony.Patch(method, new HarmonyMethod(typeof(RitualNativeWriteScope), nameof(BeforeWrite)) { priority = Priority.First }, null, null, null, null);
                        patched++;
                    }
                }
                // Finding nothing to patch is an error, since the scope would then guard nothing.
                if (patched == 0) throw new MissingMethodException("No se pudieron vigilar las escrituras nativas ZDO.");
            }
            catch { Dispose(); throw; }
        }
        /// <summary>
        /// Harmony prefix: __instance is the ZDO written to, __0 the int key and __originalMethod
        /// the patched overload.
        /// </summary>
        private static void BeforeWrite(ZDO __instance, int __0, System.Reflection.MethodBase __originalMethod)
        {
            // Only writes on the scope's own subject are guarded.
            RitualNativeWriteScope scope = current;
            // Writes to any other ZDO, or writes made when no scope is active, pass through
            // unchecked.
            if (scope == null || !ReferenceEquals(scope.subject, __instance)) return;
            // The authorization checkpoint runs before each guarded write; its failure is recorded
            // and rethrown so the native write does not run.
            try { scope.checkpoint(); } catch (Exception exception) { scope.violation = exception.Message; throw; }
            Type valueType;
            // Only int writes to TierHpInitKey or SpecialProfileKey and float writes to
            // MaxHealthKey or HealthKey are allowed. For example, Set(MaxHealthKey, 150f) passes,
            // while Set with an int value on the same key is rejected.
            bool allowed = scope.valueTypes.TryGetValue(__originalMethod, out valueType) && ((valueType == typeof(int) && (__0 == CataclysmicStateReader.TierHpInitKey || __0 == CataclysmicStateReader.SpecialProfileKey)) || (valueType == typeof(float) && (__0 == CataclysmicStateReader.MaxHealthKey || __0 == CataclysmicStateReader.HealthKey)));
            if (!allowed) { scope.violation = "El recálculo intentó modificar una clave fuera del subconjunto derivado: " + __0; throw new InvalidOperationException(scope.violation); }
        }
        /// <summary>
        /// Patches are removed and the static slot cleared even if unpatching throws; a recorded
        /// violation is then rethrown.
        /// </summary>
        public void Dispose() { try { harmony.UnpatchSelf(); } finally { if (ReferenceEquals(current, this)) current = null; } if (violation != null) throw new InvalidOperationException(violation); }
    }

    // ── Production live target wrapper. Every authority decision stays outside this class; it only
    //    exposes a fixed projection and checkpoints immediately before each host write. ──
    internal sealed class RitualValheimTarget : IRitualLiveTarget, IRitualTransactionWriter, IZdoExtendedPropertyReader, IZdoPropertyReader
    {
        /// <summary>
        /// The wrapped creature and its network view and ZDO, captured once in the constructor; zdo
        /// stays null if the view was missing or invalid at that moment.
        /// </summary>
        private readonly Character character;
        private readonly ZNetView view;
        private readonly ZDO zdo;
        private readonly ValheimZdoReader reader;
        /// <summary>
        /// Cached delegate to the tier health multiplier, shared by every instance and resolved on
        /// first refresh.
        /// </summary>
        private static Func<Character, float> healthMultiplier;
        /// <summary>
        /// A null character gives a null view and ZDO, and every getter below then fails closed.
        /// </summary>
        internal RitualValheimTarget(Character c) { character = c; view = c == null ? null : c.GetComponent<ZNetView>(); zdo = view != null && view.IsValid() ? view.GetZDO() : null; reader = new ValheimZdoReader(zdo); }
        /// <summary>
        /// Returns 0 when no network instance exists, which Validate rejects.
        /// </summary>
        public long ActualWorldUid { get { return ZNet.instance == null ? 0L : ZNet.instance.GetWorldUID(); } }
        public int ActualPrefabHash { get { return zdo == null ? 0 : zdo.GetPrefab(); } }
        // Native owner (CataclysmicStateReader.OwnerIdKey) — the only owner authority
        // RitualExecutionContext.Validate compares.
        public long ActualOwnerId { get { return reader.GetLong(CataclysmicStateReader.OwnerIdKey, 0L); } }
        /// <summary>
        /// Authority also requires the view to still hold the same ZDO captured at construction.
        /// </summary>
        public bool HasAuthority { get { return view != null && view.IsValid() && view.GetZDO() == zdo && view.IsOwner(); } }
        /// <summary>
        /// Players never count as alive targets.
        /// </summary>
        public bool IsAlive { get { return character != null && zdo != null && !character.IsPlayer() && !character.IsDead(); } }
        // Fail-closed: a missing character counts as a boss.
        public bool IsBoss { get { return character == null || character.IsBoss() || reader.GetBool(StringExtensionMethods.GetStableHashCode("is_boss"), false); } }
        // Both the character's tamed state and the native tamed bool must hold.
        public bool IsTamed { get { return character != null && character.IsTamed() && reader.GetBool(CataclysmicStateReader.TamedBoolKey, false); } }
        public float NativeBaseHealth { get { return character == null ? 0f : character.GetMaxHealthBase(); } }
        public float EffectiveMaxHealth { get { return character == null ? 0f : character.GetMaxHealth(); } }

        internal ZDO IdentityHandle { get { return zdo; } }

        internal Character Subject { get { return character; } }

        /// <summary>
        /// Recomputes derived health inside a native write scope; every checkpoint call
        /// re-validates through the caller's context.
        /// </summary>
        public void RefreshDerivedState(Action checkpoint)
        {
            // Authority is checked before anything else in this method, including the multiplier
            // lookup.
            if (!HasAuthority) throw new InvalidOperationException("Autoridad perdida antes del recálculo.");
            if (healthMultiplier == null)
            {
                // GetType with throwOnError true throws if the engine type cannot be found.
                Type engine = Type.GetType("TameMate.SupremeTierEngine, TameMate", true);
                // The lookup requires a static method taking exactly one Character and returning
                // float.
                System.Reflection.MethodInfo method = engine.GetMethod("GetTierHealthMultiplier", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static, null, new Type[] { typeof(Character) }, null);
                if (method == null || method.ReturnType != typeof(float)) throw new MissingMethodException("GetTierHealthMultiplier(Character)");
                healthMultiplier = (Func<Character, float>)Delegate.CreateDelegate(typeof(Func<Character, float>), method);
            }
            // The health ratio is captured before any derived write.
            float ratio = Mathf.Clamp01(character.GetHealth() / Mathf.Max(1f, character.GetMaxHealth()));
            float multiplier;
            // Every ZDO Set/Remove on this subject inside the block is guarded; leaving the block
            // unpatches and surfaces any recorded violation.
            using (RitualNativeWriteScope scope = new RitualNativeWriteScope(zdo, checkpoint))
            {
                // The live-state refresh runs inside the scope, so any ZDO writes it makes are
                // limited to the derived keys.
                CataclysmicHudFormatter.RefreshCompanionLiveState(character, true);
                multiplier = healthMultiplier(character);
                // NaN, infinite, zero or negative multipliers abort before the explicit writes.
                if (float.IsNaN(multiplier) || float.IsInfinity(multiplier) || multiplier <= 0f) throw new InvalidOperationException("Multiplicador nativo inválido.");
                // Values above 1.001 skip the writes below; only what the live-state refresh wrote
                // remains.
                if (multiplier <= 1.001f)
                {
                    // Neutral multiplier: reset the tier HP init and special profile keys, then
                    // rewrite max health and health, checkpointing before each write.
                    checkpoint();
                    zdo.Set(CataclysmicStateReader.TierHpInitKey, 1);
                    checkpoint();
                    zdo.Set(CataclysmicStateReader.SpecialProfileKey, 0);
                    checkpoint();
                    // Example: base 100, level 2 and multiplier 1.0 give max health 200.
                    character.SetMaxHealth(NativeBaseHealth * character.GetLevel() * multiplier);
                    checkpoint();
                    // The health ratio taken before the writes is reapplied: with ratio 0.25 and
                    // max 200 health becomes 50, clamped to at least 1. Dividing by Max(1, max)
                    // earlier avoided dividing by zero.
                    character.SetHealth(Mathf.Clamp(character.GetMaxHealth() * ratio, 1f, character.GetMaxHealth()));
                }
            }
            // Authority and a positive, non-NaN max health are checked again after the scope has
            // closed.
            if (!HasAuthority) throw new InvalidOperationException("Autoridad perdida durante el recálculo.");
            if (character.GetMaxHealth() <= 0f || float.IsNaN(character.GetMaxHealth())) throw new InvalidOperationException("Recálculo inválido.");
        }
        /// <summary>
        /// Fault injection cannot be set on the live target.
        /// </summary>
        public Action<int, string> MidWriteFaultInjector { get { return null; } set { throw new InvalidOperationException(); } }
        /// <summary>
        /// Int and string writes go straight to the ZDO with no check here; callers reach them
        /// through RitualGuardedWriter.
        /// </summary>
        public void SetInt(int k, int v) { zdo.Set(k, v); }
        public void SetString(int k, string v) { zdo.Set(k, v); }
        public void SetFloat(int k, float v) { throw new InvalidOperationException(); }
        public void SetLong(int k, long v) { throw new InvalidOperationException(); }
        public void SetByteArray(int k, byte[] v) { throw new InvalidOperationException(); }
        public void SetVec3(int k, Vector3 v) { throw new InvalidOperationException(); }
        // Keys stored via SetString are removed as strings; every other key as an int.
        public bool RemoveKey(int k) { if (k == CataclysmicStateReader.RitualTxIdKey || k == CataclysmicStateReader.HarmonizedTimestampKey) zdo.RemoveString(k); else zdo.RemoveInt(k); return true; }
        /// <summary>
        /// Reads go through the ZDO reader built in the constructor.
        /// </summary>
        public int GetInt(int k, int d = 0) { return reader.GetInt(k, d); }
        public string GetString(int k, string d = "") { return reader.GetString(k, d); }
        public float GetFloat(int k, float d = 0f) { return reader.GetFloat(k, d); }
        public bool GetBool(int k, bool d = false) { return reader.GetBool(k, d); }
        public long GetLong(int k, long d = 0L) { return reader.GetLong(k, d); }
        public bool TryGetInt(int k, out int v) { return reader.TryGetInt(k, out v); }
        public bool TryGetString(int k, out string v) { return reader.TryGetString(k, out v); }
        public bool TryGetFloat(int k, out float v) { return reader.TryGetFloat(k, out v); }
        public bool TryGetLong(int k, out long v) { return reader.TryGetLong(k, out v); }
        public bool TryGetByteArray(int k, out byte[] v) { return reader.TryGetByteArray(k, out v); }
        public bool TryGetVec3(int k, out Vector3 v) { return reader.TryGetVec3(k, out v); }
    }
}

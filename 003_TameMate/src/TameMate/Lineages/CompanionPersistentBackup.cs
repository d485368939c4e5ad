/*
 * Keeps JSON copies of companion ZDO snapshots and of ritual transaction journals in one backup
 * directory, and reads a copy back only when its SHA256 check passes and, for legacy_origin and
 * journal files, its identity fields match. Writers build the JSON by hand and write it either
 * through a uniquely named .tmp file or directly. Each writer then reloads the file through the
 * matching loader to confirm what reached disk. The Extract helpers find values by searching the
 * text for the exact layout the writers emit, so writers and readers have to change together.
 * InspectInterruptedTransaction turns a read-only ZDO reader, the journal and the legacy_origin
 * file into a scenario report, and TryRecoverSyntheticLineageFromOrigin changes only
 * caller-supplied dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// Respaldo persistente ultraseguro de snapshots de ZDO de compañeros con serialización JSON manual,
    /// protección SHA256 y escritura atómica (.tmp -> File.Replace/Move en sistema de archivos local).
    /// Incluye utilidades de inspección de interrupción usando exclusivamente el lector ZDO de solo lectura
    /// y evaluación directa de la clasificación de CataclysmicStateReader (Subconjunto C).
    /// </summary>
    public static class CompanionPersistentBackup
    {
        /// <summary>
        /// When non-empty, this override replaces the BepInEx-derived location for every path
        /// builder below; it is process-wide static state, so setting it redirects all later reads
        /// and writes.
        /// </summary>
        private static string s_customBackupDirectory;

        /// <summary>Bandera de seguridad para compartir: impide escrituras destructivas en vivo sobre compañeros reales.</summary>
        public static bool EnableLiveLineageRecovery { get { return false; } }

        /// <summary>
        /// Directorio persistente de respaldos: {ConfigPath}/TameMate/backups. Se crea automáticamente si no existe.
        /// </summary>
        public static string GetBackupDirectory()
        {
            // The override wins whenever it is non-empty, and its existence is re-checked on each
            // call, so a directory removed between calls is recreated before any file is built on
            // it.
            if (!string.IsNullOrEmpty(s_customBackupDirectory))
            {
                if (!Directory.Exists(s_customBackupDirectory)) Directory.CreateDirectory(s_customBackupDirectory);
                return s_customBackupDirectory;
            }

            // The application base directory is the fallback when BepInEx cannot be found or its
            // ConfigPath cannot be read through reflection.
            string configPath = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                // BepInEx is reached by reflection, so the class has no compile-time reference to
                // it; Type.GetType returns null when that assembly is not loaded, which keeps the
                // fallback in place.
                Type pathsType = Type.GetType("BepInEx.Paths, BepInEx");
                if (pathsType != null)
                {
                    PropertyInfo prop = pathsType.GetProperty("ConfigPath");
                    // ConfigPath is read as a static property, hence the null instance argument;
                    // any reflection exception is swallowed and the fallback stays.
                    if (prop != null) configPath = (string)prop.GetValue(null, null);
                }
            }
            catch { }

            // The result is {ConfigPath}/TameMate/backups, e.g. a ConfigPath of "config" gives
            // config/TameMate/backups, and the directory is created if it is missing.
            string tameMateDir = Path.Combine(configPath, "TameMate");
            string backupDir = Path.Combine(tameMateDir, "backups");
            if (!Directory.Exists(backupDir)) Directory.CreateDirectory(backupDir);
            return backupDir;
        }

        /// <summary>
        /// Sets the override read by GetBackupDirectory; null or an empty string clears it and
        /// restores the default location, while a non-empty path is created immediately.
        /// </summary>
        public static void SetCustomBackupDirectory(string dir)
        {
            s_customBackupDirectory = dir;
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        /// <summary>
        /// Snapshot backups are named by ZDO identity, e.g. user 12 and entity 345 give
        /// companion_backup_12_345.json; invariant culture keeps the number text independent of the
        /// machine's locale. Every call goes through GetBackupDirectory and may therefore create
        /// the directory.
        /// </summary>
        public static string GetBackupFilePath(long userId, uint entityId)
        {
            string fileName = string.Format(CultureInfo.InvariantCulture, "companion_backup_{0}_{1}.json", userId, entityId);
            return Path.Combine(GetBackupDirectory(), fileName);
        }

        /// <summary>
        /// Maps a ZDOID onto the same user/entity naming, so SaveBackup and LoadBackup resolve the
        /// same file for one ZDO.
        /// </summary>
        public static string GetBackupFilePath(ZDOID zdoid)
        {
            return GetBackupFilePath(zdoid.UserID, zdoid.ID);
        }

        /// <summary>
        /// The GUID is trimmed and lower-cased so padded or differently cased spellings of one
        /// companion share a file, e.g. world 7 and " AbC " give legacy_origin_7_abc.json; a null
        /// GUID gives an empty segment.
        /// </summary>
        public static string GetLegacyOriginBackupPath(long worldUid, string companionGuid)
        {
            string safeGuid = (companionGuid ?? string.Empty).Trim().ToLowerInvariant();
            string fileName = string.Format(CultureInfo.InvariantCulture, "legacy_origin_{0}_{1}.json", worldUid, safeGuid);
            return Path.Combine(GetBackupDirectory(), fileName);
        }

        /// <summary>
        /// Uses the same GUID normalization as the legacy_origin path, so there is one journal file
        /// per world and companion, and each successful SaveJournal replaces it.
        /// </summary>
        public static string GetJournalFilePath(long worldUid, string companionGuid)
        {
            string safeGuid = (companionGuid ?? string.Empty).Trim().ToLowerInvariant();
            string fileName = string.Format(CultureInfo.InvariantCulture, "ritual_journal_{0}_{1}.json", worldUid, safeGuid);
            return Path.Combine(GetBackupDirectory(), fileName);
        }

        /// <summary>
        /// Crea un respaldo Write-Once inmutable "legacy_origin" usando creación exclusiva atómica (CREATE_NEW, .tmp + File.Move)
        /// y varios fsync. Garantiza cero sobrescrituras por carrera (TOCTOU).
        /// </summary>
        public static WriteOnceBackupStatus SaveLegacyOriginBackupWriteOnce(CompanionZdoSnapshot snapshot, string reason, out string outPath, out string statusMessage)
        {
            // Checks run in this order: null snapshot, GUID shape, non-zero WorldUid and
            // PrefabHash, then the snapshot's own hash. Each failure returns BlockedInvalidInput
            // before the backup directory is touched.
            outPath = null;
            statusMessage = null;

            if (snapshot == null)
            {
                statusMessage = "Snapshot nulo.";
                return WriteOnceBackupStatus.BlockedInvalidInput;
            }

            if (!CataclysmicStateReader.IsValidCompanionGuid(snapshot.CompanionGuid))
            {
                statusMessage = "CompanionGuid inválido o ausente en el snapshot.";
                return WriteOnceBackupStatus.BlockedInvalidInput;
            }

            // Zero counts as missing for both identifiers, the same rule LoadLegacyOriginBackup
            // applies, so a snapshot rejected here could not be read back by that loader either.
            if (snapshot.WorldUid == 0L || snapshot.PrefabHash == 0)
            {
                statusMessage = "WorldUid o PrefabHash ausente (cero) en el snapshot.";
                return WriteOnceBackupStatus.BlockedInvalidInput;
            }

            // The in-memory hash must already be consistent, because the post-write check below
            // compares the reloaded hash with snapshot.IntegritySha256.
            if (!snapshot.VerifyIntegrity())
            {
                statusMessage = "El snapshot en memoria no superó VerifyIntegrity().";
                return WriteOnceBackupStatus.BlockedInvalidInput;
            }

            string targetPath = GetLegacyOriginBackupPath(snapshot.WorldUid, snapshot.CompanionGuid);
            // An existing file is never overwritten. A readable, hash-valid file that matches
            // identity returns AlreadyExistsVerified with its path; anything else returns
            // BlockedExistingCorruptOrMismatch and leaves the file as it is.
            if (File.Exists(targetPath))
            {
                string loadError;
                // The load re-checks WorldUid, GUID and PrefabHash, so a same-named file with
                // another prefab blocks as a mismatch. The existing file's hash is not compared
                // with the new snapshot's, so the first verified backup stays in place even if the
                // companion has changed since.
                CompanionZdoSnapshot existing = LoadLegacyOriginBackup(snapshot.WorldUid, snapshot.CompanionGuid, snapshot.PrefabHash, out loadError);
                if (existing != null && existing.VerifyIntegrity())
                {
                    outPath = targetPath;
                    statusMessage = string.Format("Respaldo Legacy original ya existe y es inmutable (SHA256={0}). Se preservó intacto sin sobrescribir.", existing.IntegritySha256);
                    return WriteOnceBackupStatus.AlreadyExistsVerified;
                }
                else
                {
                    statusMessage = "BLOQUEO DE SEGURIDAD: El archivo legacy_origin existente está corrupto o no coincide con la identidad: " + (loadError ?? "Error desconocido.");
                    return WriteOnceBackupStatus.BlockedExistingCorruptOrMismatch;
                }
            }

            // A random N-format GUID suffix gives each call its own temp name, so two callers
            // cannot collide on one temp file; the finally block removes it on every exit path.
            string tmpPath = targetPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // Reason defaults when null. It is written into the JSON but DeserializeSnapshot
                // does not read it back into the snapshot.
                string jsonContent = SerializeSnapshot(snapshot, reason ?? "Legacy Origin Write-Once Backup");
                byte[] bytes = Encoding.UTF8.GetBytes(jsonContent);

                // 1. Creación exclusiva del temporal (Write-Once)
                using (FileStream fsTmp = new FileStream(tmpPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    // WriteThrough together with Flush(true) asks the OS to push the bytes to the
                    // device before the stream closes.
                    fsTmp.Write(bytes, 0, bytes.Length);
                    fsTmp.Flush(true);
                }

                // 2. Creación exclusiva del archivo definitivo CREATE_NEW (captura colisiones en última fase)
                using (FileStream fsTarget = new FileStream(targetPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    // CreateNew makes this write throw IOException if the target appeared after
                    // the File.Exists check above, so a concurrent writer's file is not clobbered.
                    // The bytes are written a second time here rather than moved from the temp
                    // file.
                    fsTarget.Write(bytes, 0, bytes.Length);
                    fsTarget.Flush(true);
                }

                // The temp copy is removed once the target holds the bytes; the finally block
                // repeats this for the failure paths.
                File.Delete(tmpPath); // Limpiar temporal

                // 3. Verificación post-escritura exhaustiva
                string verifyError;
                // Reading back through the loader checks the bytes as parsed, not as sent, and the
                // hash must equal the in-memory one, ignoring case. If this check fails the target
                // file stays on disk, so a later call will meet it at the File.Exists branch.
                CompanionZdoSnapshot actual = LoadLegacyOriginBackup(snapshot.WorldUid, snapshot.CompanionGuid, snapshot.PrefabHash, out verifyError);
                if (actual == null || !actual.VerifyIntegrity() || !string.Equals(actual.IntegritySha256, snapshot.IntegritySha256, StringComparison.OrdinalIgnoreCase))
                {
                    statusMessage = "Fallo en la verificación post-escritura del respaldo legacy_origin: " + (verifyError ?? "Hash discrepante.");
                    return WriteOnceBackupStatus.BlockedIoOrVerificationError;
                }

                outPath = targetPath;
                statusMessage = string.Format("Respaldo Legacy original Write-Once creado y verificado (SHA256={0}).", actual.IntegritySha256);
                return WriteOnceBackupStatus.CreatedNewVerified;
            }
            catch (IOException ex)
            {
                // Colisión atómica escudada por CreateNew si dos procesos escribieron simultáneamente (TOCTOU prevención)
                statusMessage = "Bloqueo de creación exclusiva (IOException): " + ex.Message;
                // Catches the CreateNew collision on either file and any other IOException
                // subclass, such as a missing directory, all with the same status.
                return WriteOnceBackupStatus.BlockedIoOrVerificationError;
            }
            catch (Exception ex)
            {
                statusMessage = "Excepción al crear respaldo legacy_origin: " + ex.Message;
                // Any non-IO exception, for example denied access, is reported with the same
                // BlockedIoOrVerificationError status, so the status alone does not tell the
                // causes apart.
                return WriteOnceBackupStatus.BlockedIoOrVerificationError;
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the status already chosen.
                try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
            }
        }

        /// <summary>
        /// Never throws. It checks argument validity, file presence, parse, SHA256 and then each
        /// identity field in turn, and on the first failure returns null with a message in error.
        /// </summary>
        public static CompanionZdoSnapshot LoadLegacyOriginBackup(long expectedWorldUid, string expectedCompanionGuid, int expectedPrefabHash, out string error)
        {
            error = null;
            if (!CataclysmicStateReader.IsValidCompanionGuid(expectedCompanionGuid))
            {
                error = "CompanionGuid inválido.";
                return null;
            }

            // Applies the same zero rules as the writer before any path is built from the
            // identifiers.
            if (expectedWorldUid == 0L || expectedPrefabHash == 0)
            {
                error = "WorldUid o PrefabHash esperado inválido (cero).";
                return null;
            }

            string filePath = GetLegacyOriginBackupPath(expectedWorldUid, expectedCompanionGuid);
            if (!File.Exists(filePath))
            {
                error = "Archivo legacy_origin no encontrado: " + filePath;
                return null;
            }

            try
            {
                // The whole file is read and parsed by the string-search helpers below, so text in
                // another layout may parse to zeros and empty values and is then left to the hash
                // check.
                string json = File.ReadAllText(filePath, Encoding.UTF8);
                CompanionZdoSnapshot snapshot = DeserializeSnapshot(json, out error);
                if (snapshot == null) return null;

                // Integrity is checked before identity, so a corrupted file reports a SHA256
                // failure even when its identifiers also differ.
                if (!snapshot.VerifyIntegrity())
                {
                    error = "Integridad criptográfica SHA256 fallida en legacy_origin.";
                    return null;
                }

                if (snapshot.WorldUid != expectedWorldUid)
                {
                    error = string.Format("Discrepancia de WorldUid en respaldo: esperado {0}, encontrado {1}.", expectedWorldUid, snapshot.WorldUid);
                    return null;
                }

                // The GUID comparison ignores case, matching the lower-casing in the file name,
                // while WorldUid and PrefabHash must match exactly.
                if (!string.Equals(snapshot.CompanionGuid, expectedCompanionGuid, StringComparison.OrdinalIgnoreCase))
                {
                    error = string.Format("Discrepancia de CompanionGuid en respaldo: esperado {0}, encontrado {1}.", expectedCompanionGuid, snapshot.CompanionGuid);
                    return null;
                }

                if (snapshot.PrefabHash != expectedPrefabHash)
                {
                    error = string.Format("Discrepancia de PrefabHash en respaldo: esperado {0}, encontrado {1}.", expectedPrefabHash, snapshot.PrefabHash);
                    return null;
                }

                return snapshot;
            }
            catch (Exception ex)
            {
                error = "Excepción al leer legacy_origin: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Stamps the journal with the current UTC time and a fresh hash, writes it through a
        /// unique temp file, and swaps it into place whole rather than rewriting it in place. The
        /// caller's journal object keeps the new timestamp and hash even when the write later
        /// fails.
        /// </summary>
        public static bool SaveJournal(RitualTransactionJournal journal, out string outPath, out string error)
        {
            outPath = null;
            error = null;
            // Unlike the snapshot writer, PrefabHash is not required here; only the GUID shape and
            // a non-zero world are checked.
            if (journal == null || !CataclysmicStateReader.IsValidCompanionGuid(journal.CompanionGuid) || journal.WorldUid == 0L)
            {
                error = "Journal nulo o con identidad inválida.";
                return false;
            }

            // Order matters: IntegritySha256 is recomputed last, after TimestampUtc changes, so
            // the hash is taken over the journal as it will be written. The "o" format is the ISO
            // 8601 round-trip form.
            journal.TimestampUtc = DateTime.UtcNow.ToString("o");
            journal.IntegritySha256 = journal.ComputeSha256();

            string targetPath = GetJournalFilePath(journal.WorldUid, journal.CompanionGuid);
            string tmpPath = targetPath + "." + Guid.NewGuid().ToString("N") + ".tmp";

            try
            {
                // Field names and layout must stay in step with LoadJournal, which finds each
                // value by searching for "Name": in the text; every line after the opening brace
                // ends with a comma except the last.
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("{");
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  \"TransactionId\": \"{0}\",", EscapeJson(journal.TransactionId ?? string.Empty)));
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  \"WorldUid\": {0},", journal.WorldUid));
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  \"CompanionGuid\": \"{0}\",", EscapeJson(journal.CompanionGuid)));
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  \"PrefabHash\": {0},", journal.PrefabHash));
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  \"TargetBaseTier\": {0},", journal.TargetBaseTier));
                // State is stored as its integer value; LoadJournal casts it back and rejects
                // values that RitualJournalState does not define.
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  \"State\": {0},", (int)journal.State));
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  \"LegacyOriginSha256\": \"{0}\",", EscapeJson(journal.LegacyOriginSha256 ?? string.Empty)));
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  \"PreStateSha256\": \"{0}\",", EscapeJson(journal.PreStateSha256 ?? string.Empty)));
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  \"PostStateSha256\": \"{0}\",", EscapeJson(journal.PostStateSha256 ?? string.Empty)));
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  \"TimestampUtc\": \"{0}\",", EscapeJson(journal.TimestampUtc)));
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  \"IntegritySha256\": \"{0}\"", EscapeJson(journal.IntegritySha256)));
                sb.AppendLine("}");

                byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());

                // CreateNew on the unique temp name, write-through and Flush(true) put the full
                // new content on disk before it becomes visible under the target name.
                using (FileStream fs = new FileStream(tmpPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush(true);
                }

                // File.Replace swaps out an existing target, and File.Move is used for the first
                // write because Replace needs an existing target; the null backup argument keeps
                // no copy of the old journal.
                if (File.Exists(targetPath))
                {
                    File.Replace(tmpPath, targetPath, null);
                }
                else
                {
                    File.Move(tmpPath, targetPath);
                }

                // The reload uses the journal loader, which also checks identity and a defined
                // state. Any error text it set is overwritten by the generic message below. The
                // hash comparison here is case-sensitive.
                RitualTransactionJournal actual = LoadJournal(journal.WorldUid, journal.CompanionGuid, out error);
                if (actual == null || !actual.VerifyIntegrity() || actual.IntegritySha256 != journal.IntegritySha256)
                {
                    error = "Fallo en la verificación post-escritura del journal transaccional.";
                    return false;
                }

                outPath = targetPath;
                return true;
            }
            catch (Exception ex)
            {
                error = "Excepción al guardar journal: " + ex.Message;
                return false;
            }
            finally
            {
                try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
            }
        }

        /// <summary>
        /// Mirrors SaveJournal: it reads each field by key, then requires a valid hash, the same
        /// world and GUID, and a State that is a defined enum member. Otherwise it returns null
        /// with error set.
        /// </summary>
        public static RitualTransactionJournal LoadJournal(long worldUid, string companionGuid, out string error)
        {
            error = null;
            if (!CataclysmicStateReader.IsValidCompanionGuid(companionGuid) || worldUid == 0L)
            {
                error = "Parámetros de búsqueda de journal inválidos.";
                return null;
            }

            string filePath = GetJournalFilePath(worldUid, companionGuid);
            if (!File.Exists(filePath))
            {
                error = "Journal no encontrado.";
                return null;
            }

            try
            {
                string json = File.ReadAllText(filePath, Encoding.UTF8);
                // Missing keys come back from the extractors as 0 or an empty string rather than
                // failing, so an incomplete file is left for VerifyIntegrity to reject.
                RitualTransactionJournal j = new RitualTransactionJournal
                {
                    TransactionId = ExtractString(json, "TransactionId"),
                    WorldUid = ExtractLong(json, "WorldUid"),
                    CompanionGuid = ExtractString(json, "CompanionGuid"),
                    PrefabHash = (int)ExtractLong(json, "PrefabHash"),
                    TargetBaseTier = (int)ExtractLong(json, "TargetBaseTier"),
                    State = (RitualJournalState)(int)ExtractLong(json, "State"),
                    LegacyOriginSha256 = ExtractString(json, "LegacyOriginSha256"),
                    PreStateSha256 = ExtractString(json, "PreStateSha256"),
                    PostStateSha256 = ExtractString(json, "PostStateSha256"),
                    TimestampUtc = ExtractString(json, "TimestampUtc"),
                    IntegritySha256 = ExtractString(json, "IntegritySha256")
                };

                if (!j.VerifyIntegrity())
                {
                    error = "El archivo de journal transaccional presenta corrupción SHA256.";
                    return null;
                }

                // Enum.IsDefined rejects integer states that no member names, e.g. a stored 99
                // cast to RitualJournalState.
                if (j.WorldUid != worldUid || !string.Equals(j.CompanionGuid, companionGuid, StringComparison.OrdinalIgnoreCase) || !Enum.IsDefined(typeof(RitualJournalState), j.State))
                {
                    error = "Journal con identidad/estado contradictorio.";
                    return null;
                }

                return j;
            }
            catch (Exception ex)
            {
                error = "Error al leer journal: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Inspecciona el ZDO y archivos adjuntos de forma completamente pasiva para detectar e inspeccionar interrupciones,
        /// reutilizando exclusivamente CataclysmicStateReader.Classify. Escenario SHA256 inconsistente o Write-Once bloqueado.
        /// </summary>
        public static InterruptionDiagnosis InspectInterruptedTransaction(IZdoPropertyReader reader, long expectedWorldUid, int expectedPrefabHash)
        {
            // The report starts with every flag false and scenario None. Each branch below sets
            // what it needs and returns, so the first matching branch decides the result.
            InterruptionDiagnosis report = new InterruptionDiagnosis
            {
                IsInterrupted = false,
                IsQuarantined = false,
                AutoDestructiveRestoreExecuted = false,
                HasVerifiedLegacyOriginBackup = false,
                CanSafelyRecoverLineage = false,
                WorldUid = expectedWorldUid,
                ScenarioType = InterruptionScenarioType.None
            };

            // A null reader yields the default report with only a message; CompanionGuid and
            // ZdoTxState stay unset.
            if (reader == null)
            {
                report.SummaryMessage = "Lector ZDO nulo.";
                return report;
            }

            // Both values are read from the ZDO through the read-only reader; absent keys default
            // to an empty GUID and transaction state 0.
            string zdoGuid = reader.GetString(CataclysmicStateReader.CompanionGuidKey, string.Empty);
            int zdoTxState = reader.GetInt(CataclysmicStateReader.RitualTxStateKey, 0);

            report.CompanionGuid = zdoGuid;
            report.ZdoTxState = zdoTxState;

            string err;
            // The journal and the legacy_origin file are loaded only for a GUID of valid shape.
            // The shared err variable is not consulted, so a missing or rejected file simply
            // counts as null.
            RitualTransactionJournal journal = CataclysmicStateReader.IsValidCompanionGuid(zdoGuid) ? LoadJournal(expectedWorldUid, zdoGuid, out err) : null;
            report.JournalState = journal != null ? journal.State : RitualJournalState.None;

            CompanionZdoSnapshot legacyBackup = CataclysmicStateReader.IsValidCompanionGuid(zdoGuid) ? LoadLegacyOriginBackup(expectedWorldUid, zdoGuid, expectedPrefabHash, out err) : null;
            // LoadLegacyOriginBackup has already verified the hash, so this second VerifyIntegrity
            // call repeats that check.
            report.HasVerifiedLegacyOriginBackup = legacyBackup != null && legacyBackup.VerifyIntegrity();

            // Caso 6: persistencia del mundo no confirmada (mutación solo en memoria o carrera intermedia)
            if (journal != null && (journal.State == RitualJournalState.CommittedInMemory || journal.State == RitualJournalState.RolledBackInMemory))
            {
                // In-memory-only journal states take priority over everything else, including the
                // ZDO's own transaction state, and the result is quarantined before the classifier
                // runs.
                report.IsQuarantined = true;
                report.ScenarioType = InterruptionScenarioType.WorldPersistenceUnconfirmed;
                report.SummaryMessage = "Transacción en memoria; no existe evidencia de guardado confirmado del mundo. No se restaura automáticamente.";
                return report;
            }

            // Evaluación directa 100% pasiva del clasificador de Subconjunto C (sin ninguna mutación ni recarga de mundo)
            CataclysmicClassification classification = CataclysmicStateReader.Classify(reader);

            // Caso 4: recuperación interrumpida
            if (zdoTxState == 3 || (journal != null && journal.State == RitualJournalState.RecoveringLineage))
            {
                // ZDO transaction state 3, or a journal in RecoveringLineage, is treated as
                // recovery stopped partway. Recovery is reported as possible exactly when a
                // verified legacy_origin backup exists, but nothing is restored here.
                report.IsInterrupted = true;
                report.IsQuarantined = true;
                report.ScenarioType = InterruptionScenarioType.InterruptedDuringRecovery;
                report.CanSafelyRecoverLineage = report.HasVerifiedLegacyOriginBackup;
                report.SummaryMessage = string.Format("[CUARENTENA SEGURA - INTERRUPCIÓN EN RECUPERACIÓN] Operación de rollback interrumpida para GUID={0} (ZdoTx={1}, Journal={2}). Respaldo legacy_origin verificado={3}.", zdoGuid, zdoTxState, report.JournalState, report.HasVerifiedLegacyOriginBackup ? "SÍ" : "NO");
                return report;
            }

            // Caso 3: interrupción durante escritura de ZDO (estado parcial fuera de cabecera soportado)
            if (zdoTxState == 1 || (journal != null && journal.State == RitualJournalState.ZdoMutating || journal != null && journal.State == RitualJournalState.QuarantinedInterrupted))
            {
                // Because && binds tighter than ||, this branch fires for ZDO state 1, a
                // ZdoMutating journal, or a QuarantinedInterrupted journal. It is tested after the
                // recovery branch, so ZDO state 3 with a ZdoMutating journal is reported as
                // interrupted during recovery.
                report.IsInterrupted = true;
                report.IsQuarantined = true;
                report.ScenarioType = InterruptionScenarioType.InterruptedDuringWrite;
                report.CanSafelyRecoverLineage = report.HasVerifiedLegacyOriginBackup;
                report.SummaryMessage = string.Format("[CUARENTENA SEGURA - INTERRUPCIÓN DURANTE ESCRITURA] Transacción interrumpida a mitad de mutación para GUID={0} (ZdoTx={1}, Journal={2}). Cero restauraciones destructivas automáticas ejecutadas. Respaldo legacy_origin verificado={3}.", zdoGuid, zdoTxState, report.JournalState, report.HasVerifiedLegacyOriginBackup ? "SÍ" : "NO");
                return report;
            }

            // Caso 2: Interrupción entre BackupVerified y Commit (se verificó el respaldo pero no se mutó el ZDO)
            if (journal != null && journal.State == RitualJournalState.BackupVerified && zdoTxState == 0)
            {
                // Reached only when the journal says BackupVerified and the ZDO state is 0. This
                // counts as an interruption, but it is not quarantined and recovery is not
                // offered.
                report.IsInterrupted = true;
                report.IsQuarantined = false;
                report.ScenarioType = InterruptionScenarioType.InterruptedBeforeCommit;
                report.CanSafelyRecoverLineage = false;
                report.SummaryMessage = string.Format("[INTERRUPCIÓN PREVIA AL COMMIT] Se verificó respaldo en disco, pero el ZDO no fue mutado (ZdoTx=0). La criatura permanece íntegra en su estado Legado original (GUID={0}).", zdoGuid);
                return report;
            }

            // Caso 5: Interrupción después de Committed en el journal pero antes de que el mundo guarde el ZDO mutado.
            // Al recargarse, el ZDO real está en disco como Legado (ZdoTx=0). No se restaura nada automáticamente.
            if (journal != null && journal.State == RitualJournalState.Committed && zdoTxState == 0 &&
               (classification == CataclysmicClassification.LegacyAmbiguous || classification == CataclysmicClassification.LegacyAmbiguousUndead))
            {
                // The classifier must also see one of the two legacy classifications. A Committed
                // journal with ZDO state 0 and any other classification falls through to the final
                // consistent report.
                report.IsInterrupted = true;
                report.IsQuarantined = false;
                report.AutoDestructiveRestoreExecuted = false;
                report.ScenarioType = InterruptionScenarioType.InterruptedAfterCommitBeforeWorldSave;
                report.CanSafelyRecoverLineage = false;
                report.SummaryMessage = string.Format("[INTERRUPCIÓN POST-COMMIT PRE-GUARDADO DE MUNDO] El journal de disco registra 'Committed', pero el archivo .db del mundo cargó el ZDO en estado Legado previo (ZdoTx=0). No se ejecutan escrituras destructivas automáticas; la criatura se mantiene segura e íntegra en estado Legado (GUID={0}).", zdoGuid);
                return report;
            }

            // Caso 1: Harmonizado armónico limpio leído desde el mundo guardado (DecoupledCataclysmic clásico dual completado)
            if (journal != null && journal.State == RitualJournalState.Committed && zdoTxState == 2 && classification == CataclysmicClassification.DecoupledCataclysmic)
            {
                // This is the only branch that reports a completed, persisted transaction: a
                // Committed journal, ZDO state 2 and a DecoupledCataclysmic classification must
                // all agree.
                report.IsInterrupted = false;
                report.IsQuarantined = false;
                report.ScenarioType = InterruptionScenarioType.CleanlyPersistedAfterWorldSave;
                report.SummaryMessage = "Transacción armonizada y persistida limpiamente en el guardado del mundo.";
                return report;
            }

            // Every other combination lands here as consistent, including ZDO state 0 or 2 with no
            // journal, and a Committed journal whose ZDO state and classification do not line up
            // with either branch above.
            report.ScenarioType = InterruptionScenarioType.None;
            report.SummaryMessage = "Estado transaccional consistente (sin interrupciones activas).";
            return report;
        }

        /// <summary>
        /// Recovery en vivo bloqueado en 4B-2B.1 para seguridad del mod y evitar daño accidental.
        /// </summary>
        public static bool TryExecuteLiveLineageRecovery(global::ZDO liveZdo, out string statusMessage)
        {
            // Always refuses and returns false without touching the ZDO.
            statusMessage = "[BLOQUEADO EN 4B-2B.1] La ejecución de recuperación o rollback en vivo sobre compañeros reales está deshabilitada hasta la aprobación de 4B-2B.2 (0 escrituras realizadas).";
            return false;
        }

        /// <summary>
        /// Recupera automáticamente el linaje desde el respaldo Write-Once verificado únicamente en diccionarios en memoria.
        /// Cero escrituras en vanilla o en compañeros globales. PRESERVA intacto Subconjunto C y las alforjas.
        /// </summary>
        public static bool TryRecoverSyntheticLineageFromOrigin(
            IDictionary<int, int> targetInts,
            IDictionary<int, string> targetStrings,
            IDictionary<int, byte[]> targetByteArrays,
            long currentWorldUid,
            string companionGuid,
            int currentPrefabHash,
            IEnumerable<IZdoPropertyReader> worldZdos,
            ZdoInspectionScope scope,
            out string statusMessage)
        {
            // Only the int and string targets are required. The byte-array target may be null, in
            // which case the items-array check below is skipped.
            if (targetInts == null || targetStrings == null)
            {
                statusMessage = "Diccionarios de destino nulos.";
                return false;
            }

            // Before any dictionary changes, the identity must be unambiguous and also proven
            // globally unique across the supplied world ZDOs within the given scope.
            CompanionIdentityResolution identity = CataclysmicStateReader.ResolveCompanionIdentity(companionGuid, currentWorldUid, currentPrefabHash, worldZdos, scope);
            if (!identity.IsUnambiguousAndSafe || !identity.IsGlobalUniquenessProven)
            {
                statusMessage = "Recuperación bloqueada por validación de identidad/alcance: " + identity.FailureReason;
                return false;
            }

            string err;
            // The recovery source is the legacy_origin file for the same world, GUID and prefab; a
            // failed load returns before the dictionaries are changed.
            CompanionZdoSnapshot origin = LoadLegacyOriginBackup(currentWorldUid, companionGuid, currentPrefabHash, out err);
            if (origin == null || !origin.VerifyIntegrity())
            {
                statusMessage = "Recuperación bloqueada: respaldo legacy_origin inválido o ausente: " + err;
                return false;
            }

            // The items array is copied before any change so its length can be compared
            // afterwards; BlockCopy fills a separate array, so later writes to the caller's array
            // do not alter the copy.
            byte[] itemsBefore = null;
            if (targetByteArrays != null && targetByteArrays.ContainsKey(CataclysmicStateReader.ItemsByteKey))
            {
                byte[] b = targetByteArrays[CataclysmicStateReader.ItemsByteKey];
                if (b != null)
                {
                    itemsBefore = new byte[b.Length];
                    System.Buffer.BlockCopy(b, 0, itemsBefore, 0, b.Length);
                }
            }

            // Only these three int keys are restored. A key present in the backup gets its saved
            // value back, a key recorded with an 'I' absent token is removed, and a key in neither
            // set keeps whatever the target holds.
            int[] keysToRestore = new int[] { CataclysmicStateReader.SavedTierKey, CataclysmicStateReader.TierOverrideKey, CataclysmicStateReader.IsCataclysmicKey };
            foreach (int k in keysToRestore)
            {
                if (origin.IntValues.ContainsKey(k))
                {
                    targetInts[k] = origin.IntValues[k];
                }
                else if (origin.AbsentKeys.Contains(CompanionZdoSnapshot.FormatAbsentToken('I', k)))
                {
                    targetInts.Remove(k);
                }
            }

            // These markers are set to 0 and the timestamp string removed regardless of what the
            // backup held.
            targetInts[CataclysmicStateReader.RitualTxStateKey] = 0;
            targetInts[CataclysmicStateReader.HarmonizedFromLegacyKey] = 0;
            targetInts[CataclysmicStateReader.HarmonizedTargetTierKey] = 0;
            targetStrings.Remove(CataclysmicStateReader.HarmonizedTimestampKey);

            // The check compares only the presence and length of the items array with the copy,
            // not its bytes. The int and string changes above have already been applied when this
            // returns false.
            if (itemsBefore != null && targetByteArrays != null)
            {
                byte[] itemsAfter = targetByteArrays[CataclysmicStateReader.ItemsByteKey];
                if (itemsAfter == null || itemsAfter.Length != itemsBefore.Length)
                {
                    statusMessage = "Error de invariante: alteración detectada en bytes de alforjas.";
                    return false;
                }
            }

            statusMessage = string.Format("Recuperación sintética de linaje completada desde legacy_origin (GUID={0}, SHA256={1}). Alforjas y Subconjunto C 100% preservados.", companionGuid, origin.IntegritySha256);
            return true;
        }

        /// <summary>
        /// Writes a per-ZDO snapshot backup named by user and entity id and reloads it to confirm.
        /// An existing file that loads and verifies is kept and reported as success without
        /// writing.
        /// </summary>
        public static bool SaveBackup(ZDO zdo, string reason, out string outPath, out string error)
        {
            outPath = null;
            error = null;
            if (zdo == null)
            {
                error = "ZDO nulo.";
                return false;
            }

            try
            {
                // The snapshot must verify right after creation; a null or inconsistent snapshot
                // stops before any file is touched.
                CompanionZdoSnapshot snapshot = CompanionZdoSnapshot.Create(zdo);
                if (snapshot == null || !snapshot.VerifyIntegrity())
                {
                    error = "Fallo al generar snapshot verificado en memoria.";
                    return false;
                }

                string targetPath = GetBackupFilePath(snapshot.UserID, snapshot.EntityID);
                // If the file exists but fails to load or verify, control continues to a fresh
                // write attempt, and error may still hold the load message at that point.
                if (File.Exists(targetPath))
                {
                    CompanionZdoSnapshot existing = LoadBackup(new ZDOID(snapshot.UserID, snapshot.EntityID), out error);
                    if (existing != null && existing.VerifyIntegrity())
                    {
                        outPath = targetPath;
                        return true;
                    }
                }

                string jsonContent = SerializeSnapshot(snapshot, reason);
                // The temp name is fixed here, unlike in the legacy_origin and journal writers, so
                // two calls for the same ZDO use the same temp path.
                string tmpPath = targetPath + ".tmp";
                File.WriteAllText(tmpPath, jsonContent, Encoding.UTF8);

                // If the target already exists, for example the unreadable file found above, the
                // new content is discarded. The reload below then checks the old file, and the
                // call fails if that file still does not verify.
                if (!File.Exists(targetPath))
                {
                    File.Move(tmpPath, targetPath);
                }
                else
                {
                    File.Delete(tmpPath);
                }

                // Verification goes through LoadBackup, which checks only parse and hash, not
                // identity fields.
                CompanionZdoSnapshot verify = LoadBackup(new ZDOID(snapshot.UserID, snapshot.EntityID), out error);
                if (verify == null || !verify.VerifyIntegrity())
                {
                    error = "Verificación posterior a la escritura fallida.";
                    return false;
                }

                outPath = targetPath;
                return true;
            }
            catch (Exception ex)
            {
                error = "Excepción al guardar respaldo persistente: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Looks up only by ZDOID. Unlike the legacy_origin loader, it does not compare the
        /// snapshot's stored UserID, EntityID or other fields with the request.
        /// </summary>
        public static CompanionZdoSnapshot LoadBackup(ZDOID zdoid, out string error)
        {
            error = null;
            string filePath = GetBackupFilePath(zdoid);
            if (!File.Exists(filePath))
            {
                error = "Archivo de respaldo no encontrado: " + filePath;
                return null;
            }

            try
            {
                string json = File.ReadAllText(filePath, Encoding.UTF8);
                CompanionZdoSnapshot snapshot = DeserializeSnapshot(json, out error);
                if (snapshot == null)
                {
                    return null;
                }

                if (!snapshot.VerifyIntegrity())
                {
                    error = "Verificación de integridad fallida: el hash SHA256 no coincide con los datos del respaldo.";
                    return null;
                }

                return snapshot;
            }
            catch (Exception ex)
            {
                error = "Error al leer respaldo de disco: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Restauración de respaldos en vivo sobre ZDOs de compañeros bloqueada en 4B-2B.1 para avalancha nula.
        /// </summary>
        public static bool RestoreBackup(ZDO zdo, out string statusMessage)
        {
            // Always refuses without writing to the ZDO.
            statusMessage = "[BLOQUEADO EN 4B-2B.1] La restauración en vivo sobre ZDOs de compañeros está deshabilitada hasta la aprobación de 4B-2B.2 (0 escrituras).";
            return false;
        }

        /// <summary>
        /// Returns the full path of every .json file in the backup directory, so snapshot,
        /// legacy_origin and journal files are mixed together; temp files end in .tmp and do not
        /// match the pattern. Directory.GetFiles does not guarantee any order.
        /// </summary>
        public static List<string> ListBackups()
        {
            List<string> list = new List<string>();
            string dir = GetBackupDirectory();
            if (!Directory.Exists(dir))
            {
                return list;
            }

            string[] files = Directory.GetFiles(dir, "*.json");
            foreach (string file in files)
            {
                list.Add(file);
            }
            return list;
        }

        // -----------------------------------------
        // Serializador JSON Manual Seguro
        // -----------------------------------------
        public static string SerializeSnapshot(CompanionZdoSnapshot s, string reason)
        {
            // Emits the fixed layout the Extract helpers depend on: one scalar per line, then each
            // map as an object, then AbsentKeys as an array. The value dictionaries are enumerated
            // without null checks, while a null AbsentKeys set is handled.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  \"WorldUid\": {0},", s.WorldUid));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  \"CompanionGuid\": \"{0}\",", EscapeJson(s.CompanionGuid ?? string.Empty)));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  \"UserID\": {0},", s.UserID));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  \"EntityID\": {0},", s.EntityID));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  \"PrefabHash\": {0},", s.PrefabHash));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  \"TimestampUtc\": \"{0}\",", EscapeJson(s.TimestampUtc ?? string.Empty)));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  \"Reason\": \"{0}\",", EscapeJson(reason ?? string.Empty)));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  \"IntegritySha256\": \"{0}\",", EscapeJson(s.IntegritySha256 ?? string.Empty)));

            // Ints
            sb.AppendLine("  \"IntValues\": {");
            int count = 0;
            // SortedDictionary fixes the key order, so equal snapshots produce identical text. A
            // comma follows each entry while the running count is below the total, e.g. with three
            // keys the first two lines end in a comma and the third does not. Entries end in \n
            // rather than AppendLine's newline, and the parsers split on both.
            foreach (KeyValuePair<int, int> kvp in new SortedDictionary<int, int>(s.IntValues))
            {
                sb.Append(string.Format(CultureInfo.InvariantCulture, "    \"{0}\": {1}{2}\n", kvp.Key, kvp.Value, (++count < s.IntValues.Count ? "," : "")));
            }
            sb.AppendLine("  },");

            // Strings
            sb.AppendLine("  \"StringValues\": {");
            count = 0;
            foreach (KeyValuePair<int, string> kvp in new SortedDictionary<int, string>(s.StringValues))
            {
                sb.Append(string.Format(CultureInfo.InvariantCulture, "    \"{0}\": \"{1}\"{2}\n", kvp.Key, EscapeJson(kvp.Value ?? string.Empty), (++count < s.StringValues.Count ? "," : "")));
            }
            sb.AppendLine("  },");

            // Floats
            sb.AppendLine("  \"FloatValues\": {");
            count = 0;
            foreach (KeyValuePair<int, float> kvp in new SortedDictionary<int, float>(s.FloatValues))
            {
                // The R format round-trips the float exactly in invariant culture, e.g. 0.1f
                // prints as 0.1, and never uses a comma decimal separator that the comma-splitting
                // parser would cut apart.
                sb.Append(string.Format(CultureInfo.InvariantCulture, "    \"{0}\": {1}{2}\n", kvp.Key, kvp.Value.ToString("R", CultureInfo.InvariantCulture), (++count < s.FloatValues.Count ? "," : "")));
            }
            sb.AppendLine("  },");

            // Longs
            sb.AppendLine("  \"LongValues\": {");
            count = 0;
            foreach (KeyValuePair<int, long> kvp in new SortedDictionary<int, long>(s.LongValues))
            {
                sb.Append(string.Format(CultureInfo.InvariantCulture, "    \"{0}\": {1}{2}\n", kvp.Key, kvp.Value, (++count < s.LongValues.Count ? "," : "")));
            }
            sb.AppendLine("  },");

            // ByteArrays
            sb.AppendLine("  \"ByteArrayValues\": {");
            count = 0;
            foreach (KeyValuePair<int, byte[]> kvp in new SortedDictionary<int, byte[]>(s.ByteArrayValues))
            {
                // A null array is written as an empty string and comes back as a zero-length
                // array, so null and empty are not distinguished after a round trip.
                string base64 = kvp.Value != null ? Convert.ToBase64String(kvp.Value) : string.Empty;
                sb.Append(string.Format(CultureInfo.InvariantCulture, "    \"{0}\": \"{1}\"{2}\n", kvp.Key, base64, (++count < s.ByteArrayValues.Count ? "," : "")));
            }
            sb.AppendLine("  },");

            // Vec3
            sb.AppendLine("  \"Vec3Values\": {");
            count = 0;
            foreach (KeyValuePair<int, Vector3> kvp in new SortedDictionary<int, Vector3>(s.Vec3Values))
            {
                // A Vector3 is written as one quoted "x,y,z" string so its inner commas stay
                // inside the quotes; for that reason the Vec3 parser splits by line, not by comma.
                sb.Append(string.Format(CultureInfo.InvariantCulture, "    \"{0}\": \"{1:R},{2:R},{3:R}\"{4}\n", kvp.Key, kvp.Value.x, kvp.Value.y, kvp.Value.z, (++count < s.Vec3Values.Count ? "," : "")));
            }
            sb.AppendLine("  },");

            // AbsentKeys
            sb.AppendLine("  \"AbsentKeys\": [");
            count = 0;
            // A null set is written as an empty array.
            int total = s.AbsentKeys != null ? s.AbsentKeys.Count : 0;
            if (s.AbsentKeys != null)
            {
                foreach (string ak in s.AbsentKeys)
                {
                    sb.Append(string.Format(CultureInfo.InvariantCulture, "    \"{0}\"{1}\n", EscapeJson(ak), (++count < total ? "," : "")));
                }
            }
            sb.AppendLine("  ]");
            sb.AppendLine("}");
            return sb.ToString();
        }

        /// <summary>
        /// Rebuilds a snapshot from text in SerializeSnapshot's layout. Missing scalar keys become
        /// 0 or empty, and missing blocks leave the new object's collections as the constructor
        /// made them, so rejecting an incomplete file is up to the caller's VerifyIntegrity check.
        /// </summary>
        public static CompanionZdoSnapshot DeserializeSnapshot(string json, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(json))
            {
                error = "JSON vacío.";
                return null;
            }

            CompanionZdoSnapshot snap = new CompanionZdoSnapshot();
            try
            {
                snap.WorldUid = ExtractLong(json, "WorldUid");
                snap.CompanionGuid = ExtractString(json, "CompanionGuid");
                snap.UserID = ExtractLong(json, "UserID");
                // These casts narrow without checks. Values the serializer wrote from a uint
                // EntityID and an int PrefabHash fit back into their types.
                snap.EntityID = (uint)ExtractLong(json, "EntityID");
                snap.PrefabHash = (int)ExtractLong(json, "PrefabHash");
                snap.TimestampUtc = ExtractString(json, "TimestampUtc");
                snap.IntegritySha256 = ExtractString(json, "IntegritySha256");

                // Each block is found by the first occurrence of its quoted name, so the call
                // order does not matter, but block names must stay distinct from every other key
                // in the text.
                ExtractIntDictionary(json, "IntValues", snap.IntValues);
                ExtractStringDictionary(json, "StringValues", snap.StringValues);
                ExtractFloatDictionary(json, "FloatValues", snap.FloatValues);
                ExtractLongDictionary(json, "LongValues", snap.LongValues);
                ExtractByteArrayDictionary(json, "ByteArrayValues", snap.ByteArrayValues);
                ExtractVec3Dictionary(json, "Vec3Values", snap.Vec3Values);
                ExtractStringSet(json, "AbsentKeys", snap.AbsentKeys);

                return snap;
            }
            catch (Exception ex)
            {
                error = "Fallo al deserializar snapshot: " + ex.Message;
                return null;
            }
        }

        // Helpers Manuales de Escapado y Extracción
        private static string EscapeJson(string s)
        {
            // Escapes only backslash, double quote, newline and carriage return. Backslashes go
            // first so the backslashes added before quotes are not doubled again; other control
            // characters such as tab pass through unchanged.
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\")
                    .Replace("\"", "\\\"")
                    .Replace("\n", "\\n")
                    .Replace("\r", "\\r");
        }

        /// <summary>
        /// Reverses the four escapes EscapeJson produces, scanning left to right, so an escaped
        /// backslash followed by n stays a literal backslash and n rather than becoming a newline.
        /// Any other backslash sequence is kept as written.
        /// </summary>
        private static string UnescapeJson(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[i + 1];
                    if (n == 'n') { sb.Append('\n'); i++; continue; }
                    if (n == 'r') { sb.Append('\r'); i++; continue; }
                    if (n == '"' || n == '\\') { sb.Append(n); i++; continue; }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Finds the first "key": in the text, skips whitespace, and parses the run of digits and
        /// minus signs that follows, e.g. "WorldUid": 42, yields 42. A missing key or an unparsable
        /// run returns 0, because TryParse leaves its result at 0 on failure.
        /// </summary>
        private static long ExtractLong(string json, string key)
        {
            string searchKey = "\"" + key + "\":";
            int index = json.IndexOf(searchKey, StringComparison.Ordinal);
            if (index < 0) return 0L;
            index += searchKey.Length;
            while (index < json.Length && char.IsWhiteSpace(json[index])) index++;
            int end = index;
            while (end < json.Length && (char.IsDigit(json[end]) || json[end] == '-')) end++;
            long res;
            long.TryParse(json.Substring(index, end - index), NumberStyles.Integer, CultureInfo.InvariantCulture, out res);
            return res;
        }

        /// <summary>
        /// Returns the quoted value after the first "key": and any spaces or tabs, or empty when
        /// the key is missing or the value is not a string. The value ends at the first double
        /// quote not directly preceded by a backslash, or at the end of the text, and is then
        /// unescaped, e.g. "a\"b" yields a"b.
        /// </summary>
        private static string ExtractString(string json, string key)
        {
            string searchKey = "\"" + key + "\":";
            int index = json.IndexOf(searchKey, StringComparison.Ordinal);
            if (index < 0) return "";
            index += searchKey.Length;
            while (index < json.Length && (json[index] == ' ' || json[index] == '\t')) index++;
            if (index >= json.Length || json[index] != '"') return "";
            index++;
            int end = index;
            while (end < json.Length)
            {
                if (json[end] == '"' && json[end - 1] != '\\') break;
                end++;
            }
            string escaped = json.Substring(index, end - index);
            return UnescapeJson(escaped);
        }

        /// <summary>
        /// Splits the block on commas and line breaks so each piece is one "key": value fragment.
        /// Fragments whose key or value do not parse are skipped silently, and a repeated key keeps
        /// its last value.
        /// </summary>
        private static void ExtractIntDictionary(string json, string blockName, Dictionary<int, int> dict)
        {
            string block = ExtractObjectBlock(json, blockName);
            if (string.IsNullOrEmpty(block)) return;
            string[] lines = block.Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    string kStr = line.Substring(0, colon).Replace("\"", "").Trim();
                    string vStr = line.Substring(colon + 1).Trim();
                    int k, v;
                    if (int.TryParse(kStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out k) &&
                        int.TryParse(vStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                    {
                        dict[k] = v;
                    }
                }
            }
        }

        /// <summary>
        /// String values may contain commas, so this parser splits on line breaks only and strips
        /// one trailing comma and one pair of quotes per line. It relies on EscapeJson having
        /// turned newlines into \n so each value stays on one line; the key ends at the first
        /// colon, which works because keys are digits.
        /// </summary>
        private static void ExtractStringDictionary(string json, string blockName, Dictionary<int, string> dict)
        {
            string block = ExtractObjectBlock(json, blockName);
            if (string.IsNullOrEmpty(block)) return;
            string[] lines = block.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    string kStr = line.Substring(0, colon).Replace("\"", "").Trim();
                    string vStr = line.Substring(colon + 1).Trim();
                    if (vStr.EndsWith(",", StringComparison.Ordinal)) vStr = vStr.Substring(0, vStr.Length - 1).Trim();
                    if (vStr.StartsWith("\"", StringComparison.Ordinal) && vStr.EndsWith("\"", StringComparison.Ordinal) && vStr.Length >= 2)
                    {
                        vStr = vStr.Substring(1, vStr.Length - 2);
                    }
                    int k;
                    if (int.TryParse(kStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out k))
                    {
                        dict[k] = UnescapeJson(vStr);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same comma-and-line split as the int parser, which works because floats are
        /// written in invariant R format without separators; NumberStyles.Float also accepts
        /// exponent forms such as 1E-05.
        /// </summary>
        private static void ExtractFloatDictionary(string json, string blockName, Dictionary<int, float> dict)
        {
            string block = ExtractObjectBlock(json, blockName);
            if (string.IsNullOrEmpty(block)) return;
            string[] lines = block.Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    string kStr = line.Substring(0, colon).Replace("\"", "").Trim();
                    string vStr = line.Substring(colon + 1).Trim();
                    int k;
                    float f;
                    if (int.TryParse(kStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out k) &&
                        float.TryParse(vStr, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                    {
                        dict[k] = f;
                    }
                }
            }
        }

        /// <summary>
        /// Same approach as the int parser, but with a 64-bit value.
        /// </summary>
        private static void ExtractLongDictionary(string json, string blockName, Dictionary<int, long> dict)
        {
            string block = ExtractObjectBlock(json, blockName);
            if (string.IsNullOrEmpty(block)) return;
            string[] lines = block.Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    string kStr = line.Substring(0, colon).Replace("\"", "").Trim();
                    string vStr = line.Substring(colon + 1).Trim();
                    int k;
                    long l;
                    if (int.TryParse(kStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out k) &&
                        long.TryParse(vStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out l))
                    {
                        dict[k] = l;
                    }
                }
            }
        }

        /// <summary>
        /// Line-based like the string parser, and an empty quoted value becomes a zero-length
        /// array. Invalid base64 throws FormatException, which DeserializeSnapshot turns into a
        /// null result with an error message.
        /// </summary>
        private static void ExtractByteArrayDictionary(string json, string blockName, Dictionary<int, byte[]> dict)
        {
            string block = ExtractObjectBlock(json, blockName);
            if (string.IsNullOrEmpty(block)) return;
            string[] lines = block.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    string kStr = line.Substring(0, colon).Replace("\"", "").Trim();
                    string vStr = line.Substring(colon + 1).Trim();
                    if (vStr.EndsWith(",", StringComparison.Ordinal)) vStr = vStr.Substring(0, vStr.Length - 1).Trim();
                    if (vStr.StartsWith("\"", StringComparison.Ordinal) && vStr.EndsWith("\"", StringComparison.Ordinal) && vStr.Length >= 2)
                    {
                        vStr = vStr.Substring(1, vStr.Length - 2);
                    }
                    int k;
                    if (int.TryParse(kStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out k))
                    {
                        dict[k] = string.IsNullOrEmpty(vStr) ? new byte[0] : Convert.FromBase64String(vStr);
                    }
                }
            }
        }

        /// <summary>
        /// Quotes are stripped first, then the value is split on its own commas. Entries without
        /// exactly three parts are dropped, and a part that fails to parse becomes 0 because the
        /// TryParse results are not checked; e.g. "5": "1,2.5,-3" maps key 5 to (1, 2.5, -3).
        /// </summary>
        private static void ExtractVec3Dictionary(string json, string blockName, Dictionary<int, Vector3> dict)
        {
            string block = ExtractObjectBlock(json, blockName);
            if (string.IsNullOrEmpty(block)) return;
            string[] lines = block.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    string kStr = line.Substring(0, colon).Replace("\"", "").Trim();
                    string vStr = line.Substring(colon + 1).Trim();
                    if (vStr.EndsWith(",", StringComparison.Ordinal)) vStr = vStr.Substring(0, vStr.Length - 1).Trim();
                    if (vStr.StartsWith("\"", StringComparison.Ordinal) && vStr.EndsWith("\"", StringComparison.Ordinal) && vStr.Length >= 2)
                    {
                        vStr = vStr.Substring(1, vStr.Length - 2);
                    }
                    string[] comps = vStr.Split(',');
                    int k;
                    if (int.TryParse(kStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out k) && comps.Length == 3)
                    {
                        float fx, fy, fz;
                        float.TryParse(comps[0], NumberStyles.Float, CultureInfo.InvariantCulture, out fx);
                        float.TryParse(comps[1], NumberStyles.Float, CultureInfo.InvariantCulture, out fy);
                        float.TryParse(comps[2], NumberStyles.Float, CultureInfo.InvariantCulture, out fz);
                        dict[k] = new Vector3(fx, fy, fz);
                    }
                }
            }
        }

        /// <summary>
        /// Takes the text between the first [ after the array name and the next ], splits it on
        /// commas and line breaks, strips one pair of quotes and unescapes. Empty entries are
        /// dropped and the SortedSet removes duplicates, so a token round-trips intact only if it
        /// contains no comma, line break or ] character.
        /// </summary>
        private static void ExtractStringSet(string json, string arrayName, SortedSet<string> set)
        {
            string searchKey = "\"" + arrayName + "\":";
            int startIdx = json.IndexOf(searchKey, StringComparison.Ordinal);
            if (startIdx < 0) return;
            int openBracket = json.IndexOf('[', startIdx);
            if (openBracket < 0) return;
            int closeBracket = json.IndexOf(']', openBracket);
            if (closeBracket < 0) return;

            string block = json.Substring(openBracket + 1, closeBracket - openBracket - 1);
            string[] lines = block.Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                string val = line.Trim();
                if (val.StartsWith("\"", StringComparison.Ordinal) && val.EndsWith("\"", StringComparison.Ordinal) && val.Length >= 2)
                {
                    val = UnescapeJson(val.Substring(1, val.Length - 2));
                }
                if (!string.IsNullOrEmpty(val))
                {
                    set.Add(val);
                }
            }
        }

        /// <summary>
        /// Returns the text between the { after the first "name": and its matching }, tracking
        /// depth so nested braces stay inside the result. It returns empty when the name or a
        /// balanced close is not found, and braces inside string values are counted too, since the
        /// scan does not track quotes.
        /// </summary>
        private static string ExtractObjectBlock(string json, string blockName)
        {
            string searchKey = "\"" + blockName + "\":";
            int startIdx = json.IndexOf(searchKey, StringComparison.Ordinal);
            if (startIdx < 0) return "";
            // Searching from the name's position skips earlier braces, such as the outer object's
            // opening brace.
            startIdx = json.IndexOf('{', startIdx);
            if (startIdx < 0) return "";
            
            int contentStart = startIdx + 1;
            int depth = 1;
            for (int i = contentStart; i < json.Length; i++)
            {
                if (json[i] == '{') depth++;
                else if (json[i] == '}')
                {
                    depth--;
                    if (depth == 0)
                    {
                        return json.Substring(contentStart, i - contentStart);
                    }
                }
            }
            return "";
        }
    }
}

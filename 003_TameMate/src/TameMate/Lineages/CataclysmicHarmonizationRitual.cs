/*
 * Projects, performs and reverses the retroactive re-tiering of a legacy tier-9 companion to a
 * chosen biological tier. SimulateHarmonization reads ZDO properties and computes current and
 * projected stats without writing anything. PrepareHarmonizationTicket wraps that report in a
 * single-use ticket that carries a pre-state hash. BackupAndCommit consumes the ticket, writes a
 * write-once backup and a journal, then mutates the tier keys and re-verifies the result.
 * RollbackLineageOnly restores tier 9 from that backup, and RecoverInterruptedSynthetic sends
 * interrupted transactions to it. Writes happen only through a RitualGuardedWriter or a synthetic
 * fixture, and the live-ZDO entry points always refuse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// Ritual determinista de Armonización Biológica retroactiva (Etapa 4B-2B.1).
    /// Separa en tres capas: 1) Simulación pura (Dry-Run), 2) Confirmed (Confirmación simulada), 3) Committed (Confirmación nativa).
    /// </summary>
    public static class CataclysmicHarmonizationRitual
    {
        /// <summary>
        /// Copied into every simulation report as EpistemicNotice, whether the simulation succeeds
        /// or fails.
        /// </summary>
        public const string StandardEpistemicDisclaimer = "Aviso de Linaje: Esta armonización representa una elección de invocación del jugador, no la reconstrucción de un registro histórico demostrado. Los guardados legados 0.7.52/0.7.53 consolidaban a la criatura en Tier 9 sin conservar el tier biológico previo a la tormenta.";

        /// <summary>
        /// The getter returns true no matter what was assigned, because the setter discards its
        /// value.
        /// </summary>
        public static bool StrictSimulationOnly
        {
            get { return true; }
            set { }
        }

        /// <summary>
        /// Set to true before the lookup runs. A failed or partial binding is therefore never
        /// retried, and later calls fall straight through to the fallback tables.
        /// </summary>
        private static bool s_reflectionInitialized;
        /// <summary>
        /// Each of these four handles stays null unless both the engine type and the CreatureTier
        /// enum were found. The tier getters check them before every use.
        /// </summary>
        private static System.Reflection.MethodInfo s_coreHealthMultMethod;
        private static System.Reflection.MethodInfo s_coreDamageMultMethod;
        private static System.Reflection.MethodInfo s_coreReductionMethod;
        private static System.Reflection.MethodInfo s_coreSpeedMultMethod;
        /// <summary>
        /// The enum type is needed to turn an int tier into the argument type that the bound engine
        /// methods expect.
        /// </summary>
        private static Type s_creatureTierEnumType;

        /// <summary>
        /// Resolves the engine's tier-stat methods by reflection, once per AppDomain. Each
        /// GetBiologicalTier* method calls it first, so the first stat request pays the cost of
        /// scanning the loaded assemblies.
        /// </summary>
        private static void EnsureCoreEngineBindings()
        {
            // This check and the assignment below are not synchronized. Two threads arriving
            // together could both scan, and one of them could see the flag set before the handles
            // are filled.
            if (s_reflectionInitialized) return;
            s_reflectionInitialized = true;
            try
            {
                // The scan covers only assemblies already loaded at the first call. If the
                // TameMate assembly loads later, it is not found, because the flag is already set.
                System.Reflection.Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                foreach (var a in assemblies)
                {
                    if (a == null) continue;
                    string name = a.GetName().Name;
                    // The name comparison ignores case. Every other assembly is skipped without
                    // being inspected.
                    if (!string.Equals(name, "TameMate", StringComparison.OrdinalIgnoreCase)) continue;

                    // The false argument makes GetType return null instead of throwing when the
                    // type is absent.
                    Type t = a.GetType("TameMate.SupremeTierEngine", false);
                    s_creatureTierEnumType = a.GetType("TameMate.CreatureTier", false);
                    // A method is bound only if it is static and takes exactly one CreatureTier
                    // parameter. A public or non-public overload with any other signature leaves
                    // that handle null.
                    if (t != null && s_creatureTierEnumType != null)
                    {
                        s_coreHealthMultMethod = t.GetMethod("GetTierHealthMultiplier", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static, null, new Type[] { s_creatureTierEnumType }, null);
                        s_coreDamageMultMethod = t.GetMethod("GetTierDamageMultiplier", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static, null, new Type[] { s_creatureTierEnumType }, null);
                        s_coreReductionMethod = t.GetMethod("GetTierDamageReduction", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static, null, new Type[] { s_creatureTierEnumType }, null);
                        s_coreSpeedMultMethod = t.GetMethod("GetTierSpeedMultiplier", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static, null, new Type[] { s_creatureTierEnumType }, null);
                    }
                    // Stops at the first assembly named TameMate, whether or not its types
                    // resolved. A second assembly with that name is never tried.
                    break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Simula la Armonización Biológica Retroactiva (Dry-Run) calculando los efectos proyectados
        /// sin mutar el ZDO bajo ninguna circunstancia.
        /// </summary>
        public static HarmonizationSimulationReport SimulateHarmonization(IZdoPropertyReader reader, int targetBaseTier, bool hasWriteAuthority = true, float nativeBaseHealth = 1000f)
        {
            // These flags are fixed before any check runs, so even an invalid report states that
            // nothing was written and no GUID was persisted.
            var report = new HarmonizationSimulationReport
            {
                IsSimulationMode = true,
                LiveWriteExecuted = false,
                GuidPersistedDuringSimulation = false, // Etapa 4B-2B.1: Cero GUIDs generados en el primer clic
                HasAuthority = hasWriteAuthority,
                EpistemicNotice = StandardEpistemicDisclaimer
            };

            // Each validation failure returns the partly filled report with IsValid false. Callers
            // read ErrorMessage from it rather than catching exceptions.
            if (reader == null)
            {
                report.IsValid = false;
                report.ErrorMessage = "ZDO nulo o inválido.";
                return report;
            }

            // Only creatures that the state reader classifies as a legacy ambiguous case, undead
            // or not, can be harmonized. Every other classification is rejected and named in the
            // message.
            CataclysmicClassification cls = CataclysmicStateReader.Classify(reader);
            if (cls != CataclysmicClassification.LegacyAmbiguous && cls != CataclysmicClassification.LegacyAmbiguousUndead)
            {
                report.IsValid = false;
                report.ErrorMessage = $"La criatura no es un Cataclysmic legado apto para armonización (Clasificación: {cls}).";
                return report;
            }

            // Comprobar tier destino válido (estrictamente biológico tiers 1-8 o 10)
            if (targetBaseTier < 1 || targetBaseTier > 10 || targetBaseTier == 9)
            {
                // The check above accepts tiers 1 through 8 and 10. Tier 9 is refused because it
                // is the legacy tier that the ritual moves away from.
                report.IsValid = false;
                report.ErrorMessage = $"El tier destino {targetBaseTier} no es un tier biológico válido para armonización.";
                return report;
            }

            // Undead status changes every stat below, through the multipliers in
            // ComputeTamedSpecialTierStat.
            bool isUndead = CataclysmicStateReader.IsUndead(reader);
            string eventName = reader.GetString(CataclysmicStateReader.SavedEventKey, "");
            // A missing wild level defaults to 3, and a stored value of 0 or below is raised to 1,
            // so the HP product can never become zero or negative through this factor.
            int wildLvl = Math.Max(1, reader.GetInt(CataclysmicStateReader.WildLevelKey, 3));
            // Negative health points are floored to 0, so the RPG health factor 1 + points × 0.05
            // is never below 1. For example, 4 points give a factor of 1.2.
            int rpgHealthPoints = Math.Max(0, reader.GetInt(CataclysmicStateReader.StatHealthKey, 0));

            // A non-positive base health passed in is replaced by 1000, the same default used by
            // the write paths.
            float nativeBase = nativeBaseHealth > 0 ? nativeBaseHealth : 1000f;

            // Legacy state
            report.IsValid = true;
            report.OriginalClassification = cls;
            report.IsUndead = isUndead;
            report.EventName = eventName;
            report.EventDisplayName = CataclysmicHudFormatter.GetEventDisplayName(eventName);
            // The current tier is always reported as 9, because only legacy-classified creatures
            // get this far.
            report.CurrentLegacyTier = 9;
            report.TargetBiologicalTier = targetBaseTier;
            report.TargetTierName = CataclysmicHudFormatter.GetTierName(targetBaseTier);
            report.NativeBaseHealth = nativeBase;
            report.WildLevel = wildLvl;
            report.RpgHealthPoints = rpgHealthPoints;

            // Calculate legacy stat inputs (virtual base legacy stats)
            float curHpMult = ComputeTamedSpecialTierStat(2.0f, 9, isUndead, 0); // 2.4 legacy
            // For tier 9 the first argument is ignored, because ComputeTamedSpecialTierStat
            // substitutes fixed values. Without undead status the results are 2.4, 1.92, 0.28 and
            // 1.2; with it they are 3.24, 2.4, 0.36 and 1.272.
            float curDmgMult = ComputeTamedSpecialTierStat(1.85f, 9, isUndead, 1); // 1.92 legacy
            float curReduc = ComputeTamedSpecialTierStat(0.25f, 9, isUndead, 2); // 0.28 legacy
            float curSpeed = ComputeTamedSpecialTierStat(1.2f, 9, isUndead, 3); // 1.2 legacy

            report.CurrentHealthMult = curHpMult;
            report.CurrentDamageMult = curDmgMult;
            report.CurrentTierReduction = curReduc;
            report.CurrentSpeedMult = curSpeed;
            // Current max HP uses the same formula as the synthetic commit path: base × wild level
            // × HP multiplier × RPG factor. For example, 1000 × 3 × 2.4 × 1.0 gives 7200 for a
            // non-undead creature.
            report.CurrentEstimatedMaxHp = nativeBase * wildLvl * curHpMult * (1.0f + (rpgHealthPoints * 0.05f));

            // Calculate target biological projected stats
            float subHp = GetBiologicalTierHealthMultiplier(targetBaseTier);
            // These lookups go through the engine bindings first and use the fallback tables only
            // if the bindings are missing or throw.
            float subDmg = GetBiologicalTierDamageMultiplier(targetBaseTier);
            float subReduc = GetBiologicalTierReduction(targetBaseTier);
            float subSpeed = GetBiologicalTierSpeedMultiplier(targetBaseTier);

            // Because targetBaseTier is never 9 here, these calls change the values only for
            // undead creatures. For non-undead creatures the table values pass through unchanged.
            float projHp = ComputeTamedSpecialTierStat(subHp, targetBaseTier, isUndead, 0);
            float projDmg = ComputeTamedSpecialTierStat(subDmg, targetBaseTier, isUndead, 1);
            float projReduc = ComputeTamedSpecialTierStat(subReduc, targetBaseTier, isUndead, 2);
            float projSpeed = ComputeTamedSpecialTierStat(subSpeed, targetBaseTier, isUndead, 3);

            // Bonus de seguridad 4B-2A: +0.08 con clamp a [0, 1]
            float projReducFinal = Mathf.Clamp01(projReduc + 0.08f);

            // The projected reduction stored in the report includes the extra 0.08 and is clamped
            // to 0–1. For example, an undead tier 10 gets 0.60 + 0.08 = 0.68 from
            // ComputeTamedSpecialTierStat, then 0.76 after the bonus.
            report.ProjectedHealthMult = projHp;
            report.ProjectedDamageMult = projDmg;
            report.ProjectedTierReduction = projReducFinal;
            report.ProjectedSpeedMult = projSpeed;
            // This projection is what the guarded commit path later compares against the engine's
            // recomputed max health, with a 0.5 HP tolerance. For example, tier 5 non-undead at
            // base 1000 and wild level 3 gives 1000 × 3 × 2.6 = 7800.
            report.ProjectedEstimatedMaxHp = nativeBase * wildLvl * projHp * (1.0f + (rpgHealthPoints * 0.05f));

            // Confirm effective cap / status exposure calculations
            if (isUndead)
            {
                // Caps apply only to undead creatures: 0.75 without armor. For example, a
                // projected reduction of 0.76 trips the cap, and the effective mitigation becomes
                // 0.75.
                report.TriggersP05CapNoArmor = report.ProjectedTierReduction > 0.75f;
                report.EffectivePhysicalMitigationNoArmor = Mathf.Min(0.75f, report.ProjectedTierReduction);

                // Armor is modelled as multiplying the damage left over by 0.9. For example, a
                // reduction of 0.76 leaves 0.24, armor brings it to 0.216, and mitigation becomes
                // 0.784. That stays under the 0.80 cap, so no cap is triggered.
                float withArmor = 1.0f - ((1.0f - report.ProjectedTierReduction) * 0.9f);
                report.TriggersP05CapWithArmor = withArmor > 0.80f;
                report.EffectivePhysicalMitigationWithArmor = Mathf.Min(0.80f, withArmor);
            }
            else
            {
                // Non-undead creatures never trigger either cap, and both mitigation figures equal
                // the projected reduction, with no armor factor applied.
                report.TriggersP05CapNoArmor = false;
                report.TriggersP05CapWithArmor = false;
                report.EffectivePhysicalMitigationNoArmor = report.ProjectedTierReduction;
                report.EffectivePhysicalMitigationWithArmor = report.ProjectedTierReduction;
            }

            // These preservation flags are set to true unconditionally on every valid report. They
            // are not computed from the ZDO.
            report.StarsPreserved = true;
            report.ExperiencePreserved = true;
            report.RpgStatsPreserved = true;
            report.SaddlebagsPreserved = true;
            report.CustomNamePreserved = true;
            report.MasteriesPreserved = true;
            report.CurrentHealthRatioPreserved = true;

            return report;
        }

        /// <summary>
        /// Calcula el stat de tiers especiales (legado 9 y no-muertos) desde perspectiva domesticada.
        /// </summary>
        public static float ComputeTamedSpecialTierStat(float original, int tier, bool undead, int kind)
        {
            // Ordinary tiers with no undead status return the input unchanged. Any other case goes
            // through the overrides and multipliers below.
            if (tier != 9 && !undead) return original;

            // kind selects the stat: 0 for HP, 1 for damage, 2 for reduction, and any other value
            // for speed.
            float mv = original;
            if (tier == 9)
            {
                // Legacy: valores consolidados del tier 9
                switch (kind)
                {
                    // For tier 9 the original argument is discarded and a fixed legacy value is
                    // used, so callers passing 2.0f or 1.85f still get 2.4 or 1.92.
                    case 0: mv = 2.4f; break; // HP Mult legacy
                    case 1: mv = 1.92f; break; // Dmg Mult legacy
                    case 2: mv = 0.28f; break; // Reduc legacy
                    default: mv = 1.2f; break; // Speed legacy
                }
            }

            // The undead adjustment is applied after the tier-9 override, so both stack. For
            // example, a tier-9 undead creature gets HP 2.4 × 1.35 = 3.24.
            if (undead)
            {
                switch (kind)
                {
                    case 0: mv *= 1.35f; break;
                    case 1: mv *= 1.25f; break;
                    // Undead reduction adds 0.08 and is capped at 0.7. For example, tier 8 gives
                    // 0.50 + 0.08 = 0.58, and tier 10 gives 0.68; both stay under the cap.
                    case 2: mv = Math.Min(0.7f, mv + 0.08f); break;
                    default: mv *= 1.06f; break;
                }
            }

            return mv;
        }

        /// <summary>
        /// Prepara y genera un Ticket de Ritual pendiente para compañeros reales.
        /// </summary>
        public static PendingRitualTicket PrepareHarmonizationTicket(IZdoPropertyReader reader, int targetBaseTier, string requestingPlayerId, long worldUid, int prefabHash, float nativeBaseHealth = 1000f, bool hasWriteAuthority = true)
        {
            // Apart from a null reader, this method always returns a ticket. Failed checks mark
            // the embedded report invalid, and BackupAndCommit rejects such tickets at its step 4.
            if (reader == null) return null;

            // Only the simulation's validity is recorded. The checks below can invalidate an
            // otherwise valid report, and they overwrite its ErrorMessage.
            HarmonizationSimulationReport report = SimulateHarmonization(reader, targetBaseTier, hasWriteAuthority, nativeBaseHealth);
            
            // The boss and tamed checks use the writer's own flags only when the reader is also a
            // synthetic writer. Otherwise only the tamed key is read, and a missing key defaults
            // to 1, which counts as tamed.
            var writer = reader as ISyntheticZdoPropertyWriter;
            if (writer != null && writer.IsBoss)
            {
                report.IsValid = false;
                report.ErrorMessage = "Operación bloqueada en criaturas tipo jefe (Boss).";
            }
            else if ((writer != null && !writer.IsTamed) || reader.GetInt(CataclysmicStateReader.TamedBoolKey, 1) == 0)
            {
                report.IsValid = false;
                report.ErrorMessage = "Operación bloqueada en criaturas salvajes (no domesticadas).";
            }
            else
            {
                // The owner check is skipped when either the stored owner or the requesting id is
                // empty. Ids are compared ignoring case.
                string owner = reader.GetString(CataclysmicStateReader.OwnerIdKey, string.Empty);
                if (!string.IsNullOrEmpty(owner) && !string.IsNullOrEmpty(requestingPlayerId) && !string.Equals(owner, requestingPlayerId, StringComparison.OrdinalIgnoreCase))
                {
                    report.IsValid = false;
                    report.ErrorMessage = "El jugador solicitante no tiene permisos de propietario sobre el compañero.";
                }
            }

            // Subconjunto C Pre-Hash
            CompanionZdoSnapshot snapshot = CompanionZdoSnapshot.CreateFromReader(reader, worldUid, 0L, 0u, prefabHash);
            // The snapshot is built with the same zeroed arguments that BackupAndCommit uses. This
            // lets the later pre-state hash comparison match when nothing has changed. A null
            // snapshot stores an empty hash, which will not match a real one.
            string preHash = snapshot != null ? snapshot.ComputeSessionIndependentContentSha256() : string.Empty;

            // Ensure GUID
            string guid = reader.GetString(CataclysmicStateReader.CompanionGuidKey, string.Empty);
            // A freshly generated GUID is placed only in the ticket here. BackupAndCommit writes
            // it to the ZDO if the ZDO still lacks a valid one.
            if (!CataclysmicStateReader.IsValidCompanionGuid(guid))
            {
                guid = CataclysmicStateReader.GenerateCompanionGuid();
            }

            // The ticket expires 60 seconds after creation. Its id is "TKT_" followed by the first
            // 16 hex digits of a new GUID.
            System.DateTime now = DateTime.UtcNow;
            return new PendingRitualTicket
            {
                TicketId = "TKT_" + Guid.NewGuid().ToString("N").Substring(0, 16),
                WorldUid = worldUid,
                CompanionGuid = guid,
                PrefabHash = prefabHash,
                TargetBiologicalTier = targetBaseTier,
                PreStateSha256 = preHash,
                RequestingPlayerId = requestingPlayerId ?? string.Empty,
                CreatedAtUtc = now,
                ExpiresAtUtc = now.AddSeconds(60),
                IsConsumed = false,
                SimulationReport = report
            };
        }

        /// <summary>
        /// Ejecuta la Armonización Biológica Retroactiva (API pública estándar para UI/Reflexión). Simula el ritual sin tocar ZDOs reales.
        /// </summary>
        public static bool TryExecuteHarmonization(IZdoPropertyReader reader, int targetBaseTier, out HarmonizationSimulationReport report, out string statusMessage)
        {
            // Uses the same defaults as SimulateHarmonization: write authority true and base
            // health 1000.
            return TryExecuteHarmonization(reader, targetBaseTier, true, 1000f, out report, out statusMessage);
        }

        /// <summary>
        /// Ejecuta la Armonización Biológica Retroactiva pasando parámetros opcionales de autoridad de red.
        /// </summary>
        public static bool TryExecuteHarmonization(IZdoPropertyReader reader, int targetBaseTier, bool hasWriteAuthority, float nativeBaseHealth, out HarmonizationSimulationReport report, out string statusMessage)
        {
            // This path never writes. It returns true only when the simulation is valid, with a
            // fixed dry-run message, and otherwise passes the simulation's error message out.
            report = SimulateHarmonization(reader, targetBaseTier, hasWriteAuthority, nativeBaseHealth);
            if (!report.IsValid)
            {
                statusMessage = report.ErrorMessage;
                return false;
            }

            statusMessage = "[SIMULACIÓN ACTIVA] El ritual operó en modo simulación dry-run (Etapa 4B-2B.1). No se realizaron escrituras en ZDO ni en disco.";
            return true;
        }

        public static bool TryConfirmHarmonization(IZdoPropertyReader reader, int targetBaseTier, out string statusMessage)
        {
            // Always returns false with a fixed blocking message and makes no writes.
            statusMessage = "[BLOQUEADO EN 4B-2B.1] Confirm sobre ZDO real de Valheim deshabilitado hasta la Etapa 4B-2B.2 (0 escrituras realizadas).";
            return false;
        }

        public static bool TryCommitHarmonization(global::ZDO liveZdo, int targetBaseTier, out string statusMessage)
        {
            // Always returns false without touching the passed ZDO.
            statusMessage = "[BLOQUEADO EN 4B-2B.1] Commit sobre ZDO real de Valheim deshabilitado hasta la Etapa 4B-2B.2 (0 escrituras realizadas).";
            return false;
        }

        public static bool TryRollbackHarmonization(global::ZDO liveZdo, out string statusMessage)
        {
            // Always returns false without touching the passed ZDO.
            statusMessage = "[BLOQUEADO EN 4B-2B.1] Rollback sobre ZDO real de Valheim deshabilitado hasta la Etapa 4B-2B.2 (0 escrituras realizadas).";
            return false;
        }

        /// <summary>
        /// Ejecuta y confirma la Armonización Biológica Retroactiva sintética (fixture 4B-2A).
        /// </summary>
        public static bool ConfirmAndExecuteSyntheticHarmonization(ISyntheticZdoPropertyWriter writer, PendingRitualTicket ticket, int confirmedTargetTier, string confirmingPlayerId, IEnumerable<IZdoPropertyReader> worldZdos, ZdoInspectionScope scope, bool hasWriteAuthority, out string statusMessage)
        {
            // Only a writer flagged as a synthetic test fixture is passed on to BackupAndCommit. A
            // null writer or a non-fixture is refused before any validation.
            statusMessage = null;
            if (writer == null || !writer.IsSyntheticTestFixture)
            {
                statusMessage = "[BLOQUEADO EN 4B-2A] Solo se admiten fixtures de prueba sintéticos en 4B-2A. Operaciones sobre criaturas reales de Valheim deshabilitadas.";
                return false;
            }
            // Runs the full ticket validation, backup, journal and mutation sequence. The outcome
            // and message come straight from BackupAndCommit.
            return BackupAndCommit(writer, ticket, confirmedTargetTier, confirmingPlayerId, worldZdos, scope, hasWriteAuthority, out statusMessage);
        }

        internal static bool BackupAndCommit(IRitualTransactionWriter writer, PendingRitualTicket ticket, int confirmedTargetTier, string confirmingPlayerId, IEnumerable<IZdoPropertyReader> worldZdos, ZdoInspectionScope scope, bool hasWriteAuthority, out string statusMessage)
        {
            statusMessage = null;
            // Two kinds of writer are accepted: a RitualGuardedWriter, which also gets
            // checkpoints, the engine-side HP check and a Committed journal, or a synthetic
            // fixture, which computes HP itself. Any other writer is refused.
            var guardedWriter = writer as RitualGuardedWriter;
            var syntheticWriter = writer as ISyntheticZdoPropertyWriter;
            // Checks run in a fixed order, and each returns false with its own message. No ZDO
            // write happens until the identity checks at step 12 pass.
            if (guardedWriter == null && (syntheticWriter == null || !syntheticWriter.IsSyntheticTestFixture)) 
            { 
                statusMessage = "Transaction writer is not authorized."; 
                return false; 
            }

            if (guardedWriter != null)
            {
                // Checkpoint is called at the start and again before every journal save on the
                // guarded path.
                guardedWriter.Checkpoint();
            }

            // 1. Validar existencia de ticket
            if (ticket == null)
            {
                statusMessage = "Fallo de confirmación: ticket de ritual nulo o no preparado previamente.";
                return false;
            }

            // 2. Validar ticket consumido
            if (ticket.IsConsumed)
            {
                statusMessage = "Fallo de confirmación: el ticket de ritual ya fue consumido o invalidado previamente (uso único).";
                return false;
            }

            // 3. Validar expiración
            ticket.IsConsumed = true; // Consumida preventivamente para evitar reuso
            // The ticket is marked consumed before the expiry check and every later check. Any
            // failure from here on, or a success, uses it up, and a retry needs a new ticket from
            // PrepareHarmonizationTicket.
            if (DateTime.UtcNow > ticket.ExpiresAtUtc)
            {
                statusMessage = $"Fallo de confirmación: el ticket de ritual ha expirado (expiró en {ticket.ExpiresAtUtc:o}, actual {DateTime.UtcNow:o}).";
                return false;
            }

            // 4. Validar tier confirmado
            if (ticket.SimulationReport != null && !ticket.SimulationReport.IsValid)
            {
                statusMessage = "Fallo de confirmación: la simulación del ticket no es válida: " + ticket.SimulationReport.ErrorMessage;
                return false;
            }
            // A ticket with a null report passes the validity check above, and only the tier
            // comparison applies to it.
            if (confirmedTargetTier != ticket.TargetBiologicalTier)
            {
                statusMessage = $"Discrepancia de tier: el tier confirmado ({confirmedTargetTier}) difiere del tier preparado en el ticket ({ticket.TargetBiologicalTier}).";
                return false;
            }

            // 5. Validar jugador solicitante
            if (!string.Equals(confirmingPlayerId, ticket.RequestingPlayerId, StringComparison.OrdinalIgnoreCase))
            {
                statusMessage = $"Discrepancia de jugador: el confirmante '{confirmingPlayerId}' no coincide con el solicitante '{ticket.RequestingPlayerId}'.";
                return false;
            }

            // 6. Validar autoridad de server/host
            if (!hasWriteAuthority)
            {
                statusMessage = "Fallo de confirmación: pérdida de autoridad de red (hasWriteAuthority == false).";
                return false;
            }

            // 7. Validar que la criatura NO sea Boss ni Salvaje en mutación confirmada
            if (writer.IsBoss)
            {
                statusMessage = "Operación bloqueada en criaturas tipo jefe.";
                return false;
            }
            // The tamed check mirrors the one in PrepareHarmonizationTicket but is re-read here
            // from the writer. A creature released between preparation and confirmation is
            // therefore refused.
            if (!writer.IsTamed || writer.GetInt(CataclysmicStateReader.TamedBoolKey, 1) == 0)
            {
                statusMessage = "Operación bloqueada en criaturas no domesticadas (salvajes).";
                return false;
            }

            // 8. Validar dueño de la criatura
            string owner = writer.GetString(CataclysmicStateReader.OwnerIdKey, string.Empty);
            // As in preparation, an empty stored owner or an empty confirming id skips the
            // ownership test.
            if (!string.IsNullOrEmpty(owner) && !string.IsNullOrEmpty(confirmingPlayerId) && !string.Equals(owner, confirmingPlayerId, StringComparison.OrdinalIgnoreCase))
            {
                statusMessage = "Operación bloqueada: el jugador confirmante no tiene permisos de propietario sobre el compañero.";
                return false;
            }

            // 9. Validar WorldUid si está presente
            long currentWorldUid = writer.GetLong(CataclysmicStateReader.CompanionWorldUidKey, 0L);
            // A stored world UID of 0 counts as not yet recorded and is accepted. Any other value
            // must equal the ticket's world UID.
            if (currentWorldUid != 0L && currentWorldUid != ticket.WorldUid)
            {
                statusMessage = $"Discrepancia de WorldUid: el ZDO registra {currentWorldUid}, pero el ticket corresponde a {ticket.WorldUid}.";
                return false;
            }

            // 10. Capturar E_pre (Subconjunto C pre-mutación)
            var preSnapshot = CompanionZdoSnapshot.CreateFromReader(writer, ticket.WorldUid, 0L, 0u, ticket.PrefabHash);
            // The snapshot uses the same arguments as the one in PrepareHarmonizationTicket, so
            // any change to the creature in the meantime shows up as a hash mismatch.
            string E_pre = preSnapshot.ComputeSessionIndependentContentSha256();

            // 11. Validar coincidencia exacta con PreStateSha256 del ticket para evitar Time-Of-Check Time-Of-Use (TOCTOU)
            if (!string.Equals(E_pre, ticket.PreStateSha256, StringComparison.OrdinalIgnoreCase))
            {
                statusMessage = $"Discrepancia de estado pre-ritual: el hash actual ({E_pre}) difiere del hash preparado ({ticket.PreStateSha256}). El estado fue modificado antes de confirmar.";
                return false;
            }

            // 12. Generación / Validación de CompanionGUID obligatoria
            string guid = writer.GetString(CataclysmicStateReader.CompanionGuidKey, string.Empty);
            // The GUID is taken from the ZDO if valid, otherwise from the ticket, and a new one is
            // generated only if both are invalid. World UID and prefab hash are written only
            // alongside a newly written GUID.
            if (!CataclysmicStateReader.IsValidCompanionGuid(guid))
            {
                guid = ticket.CompanionGuid;
                if (!CataclysmicStateReader.IsValidCompanionGuid(guid))
                {
                    guid = CataclysmicStateReader.GenerateCompanionGuid();
                }
                // These identity writes happen before the legacy snapshot below is taken. The
                // later Subset C comparison therefore starts from a state that already includes
                // them.
                writer.SetString(CataclysmicStateReader.CompanionGuidKey, guid);
                writer.SetLong(CataclysmicStateReader.CompanionWorldUidKey, ticket.WorldUid);
                writer.SetInt(CataclysmicStateReader.CompanionPrefabHashKey, ticket.PrefabHash);
            }

            // 13. Validar identidad global única y alcance autorizado
            CompanionIdentityResolution resolution = CataclysmicStateReader.ResolveCompanionIdentity(
                guid,
                ticket.WorldUid,
                ticket.PrefabHash,
                worldZdos,
                scope);

            // Both conditions are required, so an identity that is unambiguous but not proven
            // globally unique is still refused.
            if (!resolution.IsUnambiguousAndSafe || !resolution.IsGlobalUniquenessProven)
            {
                statusMessage = "Fallo de validación de identidad y alcance: " + (resolution.FailureReason ?? "Identidad ambigua o alcance no verificado.");
                return false;
            }

            // 14. Crear/Verificar Write-Once legacy_origin_pre_ritual
            var legacySnapshot = CompanionZdoSnapshot.CreateFromReader(writer, ticket.WorldUid, 0L, 0u, ticket.PrefabHash);
            string message;
            string absoluteBackupPath;
            // The backup is write-once. An existing verified backup counts as success, so
            // re-running after a failure later in this method reuses the first backup.
            var backupStatus = CompanionPersistentBackup.SaveLegacyOriginBackupWriteOnce(
                legacySnapshot,
                "RitualHarmonization_4B2A",
                out message,
                out absoluteBackupPath);

            // Only the two verified statuses continue. The message from the backup call is not
            // used; the status text includes the backup path instead.
            if (backupStatus != WriteOnceBackupStatus.CreatedNewVerified && backupStatus != WriteOnceBackupStatus.AlreadyExistsVerified)
            {
                statusMessage = "Fallo crítico al crear/verificar el respaldo Write-Once legacy_origin: " + absoluteBackupPath;
                return false;
            }

            // 15. Cargar y verificar hash íntegro del respaldo para asociarlo al journal
            string legacyOriginSha256 = legacySnapshot.ComputeSessionIndependentContentSha256();
            string loadMsg;
            // On the guarded path the journal records the hash of the backup as reloaded from
            // persistence. A fixture records the hash of the in-memory snapshot.
            if (guardedWriter != null)
            {
                var backupSnap = CompanionPersistentBackup.LoadLegacyOriginBackup(ticket.WorldUid, guid, ticket.PrefabHash, out loadMsg);
                if (backupSnap == null)
                {
                    statusMessage = loadMsg;
                    return false;
                }
                // If the reload fails, the method stops before any journal is written.
                legacyOriginSha256 = backupSnap.ComputeSessionIndependentContentSha256();
            }

            // 16. Guardar Journal como BackupVerified
            string journalPath;
            string journalMsg;
            // The transaction id reuses the ticket id, which ties the journal to the id written
            // under RitualTxIdKey below.
            var journal = new RitualTransactionJournal
            {
                TransactionId = ticket.TicketId,
                WorldUid = ticket.WorldUid,
                CompanionGuid = guid,
                PrefabHash = ticket.PrefabHash,
                TargetBaseTier = confirmedTargetTier,
                State = RitualJournalState.BackupVerified,
                LegacyOriginSha256 = legacyOriginSha256,
                PreStateSha256 = ticket.PreStateSha256,
                TimestampUtc = DateTime.UtcNow.ToString("o")
            };
            // The journal is saved as BackupVerified before any tier key changes, so a failure at
            // the first fault point leaves only the backup and this journal behind.
            if (guardedWriter != null)
            {
                guardedWriter.Checkpoint();
            }
            if (!CompanionPersistentBackup.SaveJournal(journal, out journalPath, out journalMsg))
            {
                statusMessage = "Fallo al guardar journal BackupVerified: " + journalMsg;
                return false;
            }

            // The fault hook at stage 1 runs after the backup journal is saved and before the
            // journal moves to ZdoMutating.
            if (writer.MidWriteFaultInjector != null) writer.MidWriteFaultInjector(1, "PreMutationFault");

            // 17. Actualizar Journal a ZdoMutating y marcar estado en memoria
            journal.State = RitualJournalState.ZdoMutating;
            if (guardedWriter != null)
            {
                guardedWriter.Checkpoint();
            }
            if (!CompanionPersistentBackup.SaveJournal(journal, out journalPath, out journalMsg))
            {
                statusMessage = "Fallo al actualizar journal a ZdoMutating: " + journalMsg;
                return false;
            }

            // The transaction state key is set to 1 before the tier keys change and to 2 after. A
            // stop between the two leaves 1 in the ZDO while the journal reads ZdoMutating.
            writer.SetInt(CataclysmicStateReader.RitualTxStateKey, 1);

            // The fault hook at stage 2 fires after the state marker is set and before any tier
            // key is written.
            if (writer.MidWriteFaultInjector != null) writer.MidWriteFaultInjector(2, "MidMutationFault");

            // 18. Mutar solo llaves nativas ZDO (Subconjuntos A / B)
            // Mapeo de Tiers de Sprint 4B-2A: Tier Legacy 9 -> Tier Biológico Nativo TargetTier
            writer.SetInt(CataclysmicStateReader.SavedTierKey, confirmedTargetTier);
            // The saved tier and the override receive the same confirmed tier. Post-verification
            // reads them back through GetEffectiveBaseTier.
            writer.SetInt(CataclysmicStateReader.TierOverrideKey, confirmedTargetTier);
            writer.SetInt(CataclysmicStateReader.IsCataclysmicKey, 1);
            writer.SetString(CataclysmicStateReader.RitualTxIdKey, ticket.TicketId);
            // Llaves auxiliares de Armonización
            writer.SetInt(CataclysmicStateReader.HarmonizedFromLegacyKey, 1);
            writer.SetInt(CataclysmicStateReader.HarmonizedTargetTierKey, confirmedTargetTier);
            writer.SetString(CataclysmicStateReader.HarmonizedTimestampKey, DateTime.UtcNow.ToString("o"));

            // Any return after this point leaves the tier keys already mutated and the journal at
            // ZdoMutating.
            writer.SetInt(CataclysmicStateReader.RitualTxStateKey, 2);

            float effMaxHp;
            if (guardedWriter != null)
            {
                // The engine recomputes derived state, and its max health must match the ticket's
                // projection within 0.5 HP. NaN or infinity also fail this check.
                guardedWriter.RefreshDerivedState();
                effMaxHp = guardedWriter.EffectiveMaxHealth;
                // ticket.SimulationReport is read here without a null check, unlike the validity
                // check at step 4.
                if (float.IsNaN(effMaxHp) || float.IsInfinity(effMaxHp) || Math.Abs(effMaxHp - ticket.SimulationReport.ProjectedEstimatedMaxHp) > 0.5f)
                {
                    statusMessage = "El recálculo nativo no coincide con la proyección; cuarentena.";
                    return false;
                }
            }
            else
            {
                // The synthetic path computes health itself. It sets the HP-init flag and a
                // special profile, then rescales health.
                writer.SetInt(CataclysmicStateReader.TierHpInitKey, 1);
                bool legacyUndead = CataclysmicStateReader.IsUndead(writer);

                // The profile is 0 for ordinary tiers; otherwise it is 10100 + tier, plus 1000
                // when undead. For example, undead at target tier 5 gives 11105, and undead at
                // tier 9 gives 11109.
                int specialProfile = (legacyUndead || confirmedTargetTier == 9) 
                    ? 10100 + confirmedTargetTier + (legacyUndead ? 1000 : 0) 
                    : 0;
                writer.SetInt(CataclysmicStateReader.SpecialProfileKey, specialProfile);

                // Base health, wild level and health points use the same defaults and floors as
                // the simulation, so the result matches ProjectedEstimatedMaxHp when the inputs
                // match.
                float nativeBase = writer.NativeBaseHealth > 0 ? writer.NativeBaseHealth : 1000f;
                int wildLvl = Math.Max(1, writer.GetInt(CataclysmicStateReader.WildLevelKey, 3));
                int healthPts = Math.Max(0, writer.GetInt(CataclysmicStateReader.StatHealthKey, 0));

                // Capturar ratio health previo a cambiar MaxHealth (1B)
                float oldMax = writer.GetFloat(CataclysmicStateReader.MaxHealthKey, 0.0f);
                float healthVal = writer.GetFloat(CataclysmicStateReader.HealthKey, oldMax);
                // The current health fraction is kept across the change. With no stored max, the
                // creature is treated as at full health.
                float ratio = oldMax > 0f ? Mathf.Clamp01(healthVal / oldMax) : 1.0f;

                // Health is rescaled to the new max. For example, if the old max was 7200 and
                // health was 3600, the ratio is 0.5; a new max of 7800 then gives 3900. The clamp
                // keeps health at 1 or more.
                float hpMult = ComputeTamedSpecialTierStat(GetBiologicalTierHealthMultiplier(confirmedTargetTier), confirmedTargetTier, legacyUndead, 0);
                effMaxHp = nativeBase * wildLvl * hpMult * (1.0f + (healthPts * 0.05f));

                writer.SetFloat(CataclysmicStateReader.MaxHealthKey, effMaxHp);
                writer.SetFloat(CataclysmicStateReader.HealthKey, Mathf.Clamp(effMaxHp * ratio, 1f, effMaxHp));
            }

            // 20. Capturar post-mutación y revalidar invariancia del Subconjunto C
            var postSnapshot = CompanionZdoSnapshot.CreateFromReader(writer, ticket.WorldUid, 0L, 0u, ticket.PrefabHash);
            // The comparison is against the legacy snapshot taken after the GUID writes, so only
            // changes made since step 14 count as Subset C violations.
            string subsetVioms;
            if (!CataclysmicStateReader.VerifySubsetCUnchanged(legacySnapshot, postSnapshot, out subsetVioms))
            {
                statusMessage = "Violación de integridad: Subconjunto C modificado durante la armonización: " + subsetVioms;
                return false;
            }

            // Confirmar clasificación
            CataclysmicClassification postCls = CataclysmicStateReader.Classify(writer);
            // Success requires the decoupled classification and an effective base tier equal to
            // the confirmed tier. Both values are read back from the writer rather than assumed.
            int baseTier = CataclysmicStateReader.GetEffectiveBaseTier(writer);
            if (postCls != CataclysmicClassification.DecoupledCataclysmic || baseTier != confirmedTargetTier)
            {
                statusMessage = $"Fallo de post-verificación: estado esperado DecoupledCataclysmic Tier {confirmedTargetTier}, pero se obtuvo {postCls} Tier {baseTier}.";
                return false;
            }

            // 21. Finalizar Journal a Committed
            journal.State = guardedWriter != null ? RitualJournalState.Committed : RitualJournalState.BackupVerified;
            // The final hash is taken from the post-mutation snapshot. The journal ends as
            // Committed only on the guarded path; a fixture's journal stays at BackupVerified.
            journal.PostStateSha256 = postSnapshot.ComputeSessionIndependentContentSha256();
            if (guardedWriter != null)
            {
                guardedWriter.Checkpoint();
            }
            // If this save fails, the ZDO is already mutated but the journal still reads
            // ZdoMutating.
            if (!CompanionPersistentBackup.SaveJournal(journal, out journalPath, out journalMsg))
            {
                statusMessage = "Fallo al finalizar journal a Committed: " + journalMsg;
                return false;
            }

            // Max HP is formatted as F0, with no decimal places, using the current culture.
            statusMessage = $"Armonización sintética exitosa: compañero GUID={guid} armonizado a DecoupledCataclysmic Tier {confirmedTargetTier} ({effMaxHp:F0} HP). Subconjunto C 100% preservado.";
            return true;
        }

        /// <summary>
        /// Reversa la Armonización Biológica Retroactiva restaurando el respaldo write-once legacy_origin (fixture 4B-2A).
        /// </summary>
        public static bool RollbackLineageOnlySynthetic(ISyntheticZdoPropertyWriter writer, long worldUid, int prefabHash, IEnumerable<IZdoPropertyReader> worldZdos, ZdoInspectionScope scope, string requestingPlayerId, bool hasWriteAuthority, out string statusMessage)
        {
            statusMessage = null;
            // Like the commit wrapper, this admits only synthetic fixtures before delegating.
            if (writer == null || !writer.IsSyntheticTestFixture)
            {
                statusMessage = "[BLOQUEADO EN 4B-2A] Solo se admiten fixtures sintéticos en 4B-2A.";
                return false;
            }
            // No ticket is needed for rollback. Authority, ownership and identity are checked
            // inside.
            return RollbackLineageOnly(writer, worldUid, prefabHash, worldZdos, scope, requestingPlayerId, hasWriteAuthority, out statusMessage);
        }

        internal static bool RollbackLineageOnly(IRitualTransactionWriter writer, long worldUid, int prefabHash, IEnumerable<IZdoPropertyReader> worldZdos, ZdoInspectionScope scope, string requestingPlayerId, bool hasWriteAuthority, out string statusMessage)
        {
            statusMessage = null;
            // Writer authorization mirrors BackupAndCommit: a guarded writer or a synthetic
            // fixture only.
            var guardedWriter = writer as RitualGuardedWriter;
            var syntheticWriter = writer as ISyntheticZdoPropertyWriter;
            if (guardedWriter == null && (syntheticWriter == null || !syntheticWriter.IsSyntheticTestFixture)) 
            { 
                statusMessage = "Transaction writer is not authorized."; 
                return false; 
            }

            if (guardedWriter != null)
            {
                guardedWriter.Checkpoint();
            }

            // Authority is checked after the first checkpoint and before anything is read for
            // identity.
            if (!hasWriteAuthority)
            {
                statusMessage = "Rollback abortado: falta de autoridad de red (hasWriteAuthority == false).";
                return false;
            }

            // An empty requesting id skips ownership. RecoverInterruptedSynthetic relies on this
            // by passing string.Empty.
            string owner = writer.GetString(CataclysmicStateReader.OwnerIdKey, string.Empty);
            if (!string.IsNullOrEmpty(owner) && !string.IsNullOrEmpty(requestingPlayerId) && !string.Equals(owner, requestingPlayerId, StringComparison.OrdinalIgnoreCase))
            {
                statusMessage = "Rollback abortado: el jugador no es el propietario del compañero.";
                return false;
            }

            // Validar alcance de identidad
            string guid = writer.GetString(CataclysmicStateReader.CompanionGuidKey, string.Empty);
            // Identity is resolved from the GUID currently in the ZDO. A creature without a valid
            // GUID cannot pass this step.
            CompanionIdentityResolution resolution = CataclysmicStateReader.ResolveCompanionIdentity(guid, worldUid, prefabHash, worldZdos, scope);
            if (!resolution.IsUnambiguousAndSafe || !resolution.IsGlobalUniquenessProven)
            {
                statusMessage = "Rollback bloqueado por validación de identidad/alcance: " + (resolution.FailureReason ?? "Identidad no probada.");
                return false;
            }

            // Cargar el respaldo legacy_origin Write-Once (no creamos backup nuevo en rollback)
            string loadMsg;
            // Only an existing backup that passes VerifyIntegrity is used. Rollback never creates
            // a new one.
            var backupSnap = CompanionPersistentBackup.LoadLegacyOriginBackup(worldUid, guid, prefabHash, out loadMsg);
            if (backupSnap == null || !backupSnap.VerifyIntegrity())
            {
                statusMessage = "Rollback bloqueado: no se encontró respaldo legacy_origin íntegro: " + loadMsg;
                return false;
            }

            // Capturar pre-rollback snapshot
            var preRollbackSnapshot = CompanionZdoSnapshot.CreateFromReader(writer, worldUid, 0L, 0u, prefabHash);

            // Cargar o crear journal de recuperación
            string jPath;
            string jMsg;
            // An existing journal for this world and GUID is reused and moved to
            // RecoveringLineage. Otherwise a new one is created with an "RBK_" id and 16 hex
            // digits.
            RitualTransactionJournal journal = CompanionPersistentBackup.LoadJournal(worldUid, guid, out jMsg);
            if (journal == null)
            {
                // A new journal carries no hashes or target tier unless the guarded block below
                // fills them.
                journal = new RitualTransactionJournal
                {
                    TransactionId = "RBK_" + Guid.NewGuid().ToString("N").Substring(0, 16),
                    WorldUid = worldUid,
                    CompanionGuid = guid,
                    PrefabHash = prefabHash
                };
            }

            journal.State = RitualJournalState.RecoveringLineage;
            if (guardedWriter != null)
            {
                // On the guarded path the journal takes the writer's transaction id and target
                // tier 9. Its pre-state and backup hashes are refreshed, and the post hash is
                // cleared until restore succeeds.
                journal.TransactionId = guardedWriter.TransactionId;
                journal.TargetBaseTier = 9;
                journal.PreStateSha256 = preRollbackSnapshot.ComputeSessionIndependentContentSha256();
                journal.LegacyOriginSha256 = backupSnap.ComputeSessionIndependentContentSha256();
                journal.PostStateSha256 = string.Empty;
            }
            if (guardedWriter != null)
            {
                guardedWriter.Checkpoint();
            }
            if (!CompanionPersistentBackup.SaveJournal(journal, out jPath, out jMsg))
            {
                statusMessage = jMsg;
                return false;
            }

            // Restaurar ZDO mutable Subconjuntos A/B desde el respaldo write-once
            writer.SetInt(CataclysmicStateReader.RitualTxStateKey, 3); // RecoveringLineage
            // The transaction state key was just set to 3 as the recovery marker. The synthetic
            // branch resets it to 0; the guarded branch leaves it to RestoreOriginalLineage.
            float effMaxHp;
            if (guardedWriter != null)
            {
                // The guarded path restores from the backup snapshot and takes max health from the
                // engine's refreshed state. No projection comparison is made here.
                guardedWriter.RestoreOriginalLineage(backupSnap);
                guardedWriter.RefreshDerivedState();
                effMaxHp = guardedWriter.EffectiveMaxHealth;
            }
            else
            {
                // The synthetic path writes fixed legacy values rather than reading from the
                // backup: tier 9, not cataclysmic, and cleared harmonization markers.
                writer.SetInt(CataclysmicStateReader.SavedTierKey, 9);
                writer.SetInt(CataclysmicStateReader.TierOverrideKey, 9);
                writer.SetInt(CataclysmicStateReader.IsCataclysmicKey, 0);
                writer.SetInt(CataclysmicStateReader.RitualTxStateKey, 0);
                writer.SetInt(CataclysmicStateReader.HarmonizedFromLegacyKey, 0);
                writer.SetInt(CataclysmicStateReader.HarmonizedTargetTierKey, 0);
                writer.SetString(CataclysmicStateReader.HarmonizedTimestampKey, string.Empty);

                bool undeadMode = CataclysmicStateReader.IsUndead(writer);
                // This yields 10109, or 11109 when undead — the same value the commit formula
                // gives for tier 9.
                int originalProfile = 10109 + (undeadMode ? 1000 : 0);
                writer.SetInt(CataclysmicStateReader.SpecialProfileKey, originalProfile);

                float nativeBase = writer.NativeBaseHealth > 0 ? writer.NativeBaseHealth : 1000f;
                int wildLvl = Math.Max(1, writer.GetInt(CataclysmicStateReader.WildLevelKey, 3));
                int healthPts = Math.Max(0, writer.GetInt(CataclysmicStateReader.StatHealthKey, 0));

                float oldMax = writer.GetFloat(CataclysmicStateReader.MaxHealthKey, 0.0f);
                float healthVal = writer.GetFloat(CataclysmicStateReader.HealthKey, oldMax);
                float ratio = oldMax > 0f ? Mathf.Clamp01(healthVal / oldMax) : 1.0f;

                // The 2.0f argument is replaced by the tier-9 override, so the multiplier is 2.4,
                // or 3.24 when undead. For example, 1000 × 3 × 2.4 gives 7200.
                float hpMult = ComputeTamedSpecialTierStat(2.0f, 9, undeadMode, 0);
                effMaxHp = nativeBase * wildLvl * hpMult * (1.0f + (healthPts * 0.05f));
                writer.SetFloat(CataclysmicStateReader.MaxHealthKey, effMaxHp);
                // Health keeps its fraction of the old max. For example, 3900 of 7800 becomes 3600
                // of 7200, and health never drops below 1.
                writer.SetFloat(CataclysmicStateReader.HealthKey, Mathf.Clamp(effMaxHp * ratio, 1f, effMaxHp));
            }

            // Revalidar invariancia del Subconjunto C
            var restoredSnapshot = CompanionZdoSnapshot.CreateFromReader(writer, worldUid, 0L, 0u, prefabHash);
            string subsetVoim;
            // Here Subset C is compared between the state just before rollback and the restored
            // state, not against the backup.
            if (!CataclysmicStateReader.VerifySubsetCUnchanged(preRollbackSnapshot, restoredSnapshot, out subsetVoim))
            {
                statusMessage = "Violación de integridad durante rollback de linaje: Subconjunto C afectado: " + subsetVoim;
                return false;
            }

            // Verificar clasificación post-rollback
            CataclysmicClassification postCls = CataclysmicStateReader.Classify(writer);
            // Rollback counts as successful only if the creature classifies again as a legacy
            // ambiguous case, undead or not.
            if (postCls != CataclysmicClassification.LegacyAmbiguous && postCls != CataclysmicClassification.LegacyAmbiguousUndead)
            {
                statusMessage = "Fallo post-rollback: clasificación no volvió a LegacyAmbiguous: " + postCls;
                return false;
            }

            // The guarded path ends at RecoveredToLegacy and the synthetic one at RolledBackInMemory.
            journal.State = guardedWriter != null ? RitualJournalState.RecoveredToLegacy : RitualJournalState.RolledBackInMemory;
            // Only the guarded path records a post-restore hash. The synthetic journal keeps
            // whatever post hash it was loaded with.
            if (guardedWriter != null)
            {
                journal.PostStateSha256 = restoredSnapshot.ComputeSessionIndependentContentSha256();
            }
            if (guardedWriter != null)
            {
                guardedWriter.Checkpoint();
            }
            // A failed save here returns the raw journal message even though the ZDO has already
            // been restored.
            if (!CompanionPersistentBackup.SaveJournal(journal, out jPath, out jMsg))
            {
                statusMessage = jMsg;
                return false;
            }

            // The HP figure is formatted with the invariant culture, unlike the commit message.
            statusMessage = string.Format(CultureInfo.InvariantCulture, "Rollback sintético de linaje completado exitosamente: criatura restaurada a Tier 9 Legado ({0:F0} HP). Alforjas (items byte[]) e historial preservados.", effMaxHp);
            return true;
        }

        /// <summary>
        /// Recupera criaturas en estados transitorios interrumpidos sintéticamente.
        /// </summary>
        public static bool RecoverInterruptedSynthetic(ISyntheticZdoPropertyWriter writer, long worldUid, int prefabHash, IEnumerable<IZdoPropertyReader> worldZdos, ZdoInspectionScope scope, out string statusMessage)
        {
            statusMessage = null;
            // Only synthetic fixtures are accepted, as in the other synthetic entry points.
            if (writer == null || !writer.IsSyntheticTestFixture)
            {
                statusMessage = "[BLOQUEADO EN 4B-2A] Solo se admiten fixtures sintéticos en 4B-2A.";
                return false;
            }

            // The diagnosis decides the branch. A clean state and both no-recovery scenarios
            // return true without writing anything.
            InterruptionDiagnosis diag = CompanionPersistentBackup.InspectInterruptedTransaction(writer, worldUid, prefabHash);
            if (!diag.IsInterrupted)
            {
                statusMessage = "No se detectó ninguna interrupción que requiera recuperación.";
                return true;
            }

            // This scenario returns success with no writes, trusting the diagnosis that the world
            // save still holds the legacy state.
            if (diag.ScenarioType == InterruptionScenarioType.InterruptedAfterCommitBeforeWorldSave)
            {
                statusMessage = "[RECUPERACIÓN NO REQUERIDA] La criatura ya está intacta en estado Legado en el guardado del mundo. Cero escrituras destructivas ejecutadas.";
                return true;
            }

            // Interrupted before commit also returns true with no writes.
            if (diag.ScenarioType == InterruptionScenarioType.InterruptedBeforeCommit)
            {
                statusMessage = "[RECUPERACIÓN NO REQUERIDA] La criatura no fue mutada en el ZDO. Permanece intacta en estado Legado.";
                return true;
            }

            // Only an interruption during the write or during a previous recovery leads to a
            // rollback, and only when the diagnosis confirms a recoverable backup.
            if (diag.ScenarioType == InterruptionScenarioType.InterruptedDuringWrite || 
                diag.ScenarioType == InterruptionScenarioType.InterruptedDuringRecovery)
            {
                // Sólo se permite recovery/ejecución si existe respaldo verificado
                if (!diag.CanSafelyRecoverLineage)
                {
                    // Without a verified backup the method returns false and leaves the creature
                    // as it is.
                    statusMessage = "Recuperación bloqueada: no se cuenta con un respaldo Write-Once legacy_origin íntegro y verificado.";
                    return false;
                }

                // Ejecutar rollback controlado en 4B-2A
                return RollbackLineageOnlySynthetic(writer, worldUid, prefabHash, worldZdos, scope, string.Empty, true, out statusMessage);
            }

            // Any other scenario type is reported by name and returns false.
            statusMessage = "Escenario de interrupción no accionable: " + diag.ScenarioType;
            return false;
        }

        /// <summary>
        /// Multiplicador de vida biológico interno (Capa 1 Biológica - Tabla balanceada canónica).
        /// </summary>
        public static float GetBiologicalTierHealthMultiplier(int tier)
        {
            // Every stat getter follows the same pattern: bind once, try the engine method, and
            // fall back to the table if the binding is missing or the call throws.
            EnsureCoreEngineBindings();
            // When the binding succeeds, the engine's value is returned for any int, including
            // tiers that the fallback table does not list.
            if (s_coreHealthMultMethod != null && s_creatureTierEnumType != null)
            {
                try
                {
                    // Enum.ToObject accepts an int even if it matches no named enum member.
                    object enumVal = Enum.ToObject(s_creatureTierEnumType, tier);
                    return (float)s_coreHealthMultMethod.Invoke(null, new object[] { enumVal });
                }
                catch { }
            }

            // Tabla canónica de respaldo
            switch (tier)
            {
                // Fallback health multipliers rise from 1.00 at tier 1 to 4.80 at tier 8, and 5.50
                // at tier 10. Tier 9 has no entry.
                case 1: return 1.00f;
                case 2: return 1.35f;
                case 3: return 1.70f;
                case 4: return 2.10f;
                case 5: return 2.60f;
                case 6: return 3.20f;
                case 7: return 3.90f;
                case 8: return 4.80f;
                case 10: return 5.50f;
            }
            // Unlisted tiers, including 9, 0 and negative values, get the neutral multiplier 1.00.
            return 1.00f;
        }

        /// <summary>
        /// Multiplicador de daño biológico interno (Tabla balanceada canónica).
        /// </summary>
        public static float GetBiologicalTierDamageMultiplier(int tier)
        {
            // Uses the same binding-then-fallback pattern as the health getter.
            EnsureCoreEngineBindings();
            if (s_coreDamageMultMethod != null && s_creatureTierEnumType != null)
            {
                try
                {
                    object enumVal = Enum.ToObject(s_creatureTierEnumType, tier);
                    return (float)s_coreDamageMultMethod.Invoke(null, new object[] { enumVal });
                }
                catch { }
            }

            // Fallback damage multipliers run from 1.00 at tier 1 to 3.60 at tier 8, and 4.50 at
            // tier 10.
            switch (tier)
            {
                case 1: return 1.00f;
                case 2: return 1.25f;
                case 3: return 1.50f;
                case 4: return 1.75f;
                case 5: return 2.10f;
                case 6: return 2.50f;
                case 7: return 3.00f;
                case 8: return 3.60f;
                case 10: return 4.50f;
            }
            // Unlisted tiers get a damage multiplier of 1.00.
            return 1.00f;
        }

        /// <summary>
        /// Reducción biológica interna (Tabla balanceada canónica).
        /// </summary>
        public static float GetBiologicalTierReduction(int tier)
        {
            // Uses the same binding-then-fallback pattern, returning the engine's reduction when
            // it is bound.
            EnsureCoreEngineBindings();
            if (s_coreReductionMethod != null && s_creatureTierEnumType != null)
            {
                try
                {
                    object enumVal = Enum.ToObject(s_creatureTierEnumType, tier);
                    return (float)s_coreReductionMethod.Invoke(null, new object[] { enumVal });
                }
                catch { }
            }

            // Fallback reduction runs from 0 at tier 1 to 0.50 at tier 8, and 0.60 at tier 10. The
            // simulation then adds undead and safety bonuses to it.
            switch (tier)
            {
                case 1: return 0f;
                case 2: return 0.10f;
                case 3: return 0.18f;
                case 4: return 0.25f;
                case 5: return 0.32f;
                case 6: return 0.38f;
                case 7: return 0.44f;
                case 8: return 0.50f;
                case 10: return 0.60f;
            }
            // Unlisted tiers get no reduction.
            return 0f;
        }

        /// <summary>
        /// Multiplicador de velocidad biológico interno (Tabla balanceada canónica).
        /// </summary>
        public static float GetBiologicalTierSpeedMultiplier(int tier)
        {
            // Uses the same binding-then-fallback pattern for speed.
            EnsureCoreEngineBindings();
            if (s_coreSpeedMultMethod != null && s_creatureTierEnumType != null)
            {
                try
                {
                    object enumVal = Enum.ToObject(s_creatureTierEnumType, tier);
                    return (float)s_coreSpeedMultMethod.Invoke(null, new object[] { enumVal });
                }
                catch { }
            }

            // Fallback speed runs from 1.00 at tier 1 to 1.50 at tier 8. Tier 10 is 1.40, lower
            // than tier 8.
            switch (tier)
            {
                case 1: return 1.00f;
                case 2: return 1.10f;
                case 3: return 1.18f;
                case 4: return 1.25f;
                case 5: return 1.32f;
                case 6: return 1.38f;
                case 7: return 1.45f;
                case 8: return 1.50f;
                case 10: return 1.40f;
            }
            // Unlisted tiers get a speed multiplier of 1.00.
            return 1.00f;
        }
    }
}

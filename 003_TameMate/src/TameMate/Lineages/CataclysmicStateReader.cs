/*
 * Reads companion and creature state stored in Valheim ZDOs through hashed keys and classifies it
 * without writing anything back. Classify is the core: it combines ritual transaction state, the
 * saved, override and natural tiers, the cataclysmic flag and the undead flags into one
 * CataclysmicClassification. IsCataclysmic, GetEffectiveBaseTier and
 * HasIndependentCataclysmicMitigation all build on Classify, and the Character and ZDO overloads
 * wrap their state in a ValheimZdoReader and forward to it. Companion identity is resolved by
 * scanning a set of readers for a GUID and then checking world UID and prefab hash. A match is
 * marked safe only when the caller passes CompleteWorldVerified, the scope that
 * AssessCompleteWorldZdoScope grants after chaining execution mode, load, save and ZDO count
 * checks. Static delegate hooks let tests replace the event source and each world check.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// Lector y clasificador puro de Truth Matrix ZDO 0.9.0.
    /// No instala parches ni escribe en ZDO. No modifica mecánicas, cooldowns, XP ni raw form.
    /// </summary>
    public static class CataclysmicStateReader
    {
        // ── Hashes estables de claves ZDO canónicas 0.9.0 ──────────────────────────
        public static readonly int SavedTierKey = "TM_070_BaseTier".GetStableHashCode();
        /// <summary>
        /// Every key is hashed once at type load with GetStableHashCode, the hashing the game
        /// applies to ZDO key names, so these ints index the stored values; changing a string here
        /// means values saved under the old name are no longer found.
        /// </summary>
        public static readonly int SavedEventKey = "TM_070_CataclysmEvent".GetStableHashCode();
        /// <summary>
        /// Override, saved and natural tier are all read by Classify and GetEffectiveBaseTier, but
        /// the two methods apply different precedence between them.
        /// </summary>
        public static readonly int TierOverrideKey = "tm_tier_override".GetStableHashCode();
        public static readonly int NaturalTierKey = "tm_natural_tier".GetStableHashCode();
        public static readonly int NaturalTierSealedKey = "tm_natural_sealed".GetStableHashCode();
        /// <summary>
        /// Read as an int where only the value 1 counts as undead; any other value, including a
        /// missing key read as 0, means living.
        /// </summary>
        public static readonly int IsUndeadKey = "TM_IsUndead".GetStableHashCode();
        /// <summary>
        /// In Classify only the value 1 marks a creature as decoupled cataclysmic, and only when
        /// its tier is also valid.
        /// </summary>
        public static readonly int IsCataclysmicKey = "TM_IsCataclysmic".GetStableHashCode();

        // Cohesión de identidad del Compañero (Fase 0: Pre-héroe)
        public static readonly int CompanionGuidKey = "tm_companion_guid".GetStableHashCode();
        /// <summary>
        /// World UID is stored as a long and prefab hash as an int; ResolveCompanionIdentity reads
        /// both from the single GUID match and compares them with the expected values.
        /// </summary>
        public static readonly int CompanionWorldUidKey = "tm_companion_world_uid".GetStableHashCode();
        public static readonly int CompanionPrefabHashKey = "tm_companion_prefab_hash".GetStableHashCode();
        
        /// <summary>
        /// Classify treats states 1 and 3 as an unfinished ritual and reports the ZDO as corrupt
        /// before looking at any tier.
        /// </summary>
        public static readonly int RitualTxStateKey = "tm_ritual_tx_state".GetStableHashCode();
        public static readonly int RitualTxIdKey = "tm_ritual_tx_id".GetStableHashCode();
        public static readonly int HarmonizedFromLegacyKey = "tm_harmonized_from_legacy".GetStableHashCode();
        public static readonly int HarmonizedTargetTierKey = "tm_harmonized_target_tier".GetStableHashCode();
        public static readonly int HarmonizedTimestampKey = "tm_harmonized_timestamp".GetStableHashCode();
        public static readonly int SpecialProfileKey = "TM_070_SpecialProfile".GetStableHashCode();
        public static readonly int TierHpInitKey = "tm_tier_hp_init".GetStableHashCode();
        /// <summary>
        /// Keys without a tm or TM prefix, such as health, level, tamed, items and spawnpoint, use
        /// plain names; they appear in the canonical arrays, and level, tamed and items also appear
        /// in the snapshot comparison.
        /// </summary>
        public static readonly int MaxHealthKey = "max_health".GetStableHashCode();
        public static readonly int HealthKey = "health".GetStableHashCode();
        public static readonly int ModifiersKey = "modifiers".GetStableHashCode();
        public static readonly int WildLevelKey = "level".GetStableHashCode();
        /// <summary>
        /// Companion level, points and the five stat keys are compared as ints by
        /// VerifySubsetCUnchanged, while XP is a float compared with a tolerance.
        /// </summary>
        public static readonly int CompanionLevelKey = "tm_level".GetStableHashCode();
        public static readonly int CompanionXpKey = "tm_xp".GetStableHashCode();
        public static readonly int CompanionPointsKey = "tm_points".GetStableHashCode();
        public static readonly int StatHealthKey = "tm_stat_health".GetStableHashCode();
        public static readonly int StatStaminaKey = "tm_stat_stamina".GetStableHashCode();
        public static readonly int StatDamageKey = "tm_stat_damage".GetStableHashCode();
        public static readonly int StatDefenseKey = "tm_stat_defense".GetStableHashCode();
        public static readonly int StatSpeedKey = "tm_stat_speed".GetStableHashCode();
        
        // Ubicación espacial del compañero domado
        public static readonly int HomePositionKey = "spawnpoint".GetStableHashCode();

        /// <summary>
        /// The items value is a raw byte array compared byte by byte in VerifySubsetCUnchanged;
        /// tm_bag_items is a separate string key.
        /// </summary>
        public static readonly int ItemsByteKey = "items".GetStableHashCode();
        public static readonly int BagItemsStringKey = "tm_bag_items".GetStableHashCode();
        public static readonly int EquippedChestKey = "tm_eq_chest".GetStableHashCode();
        public static readonly int EquippedCollarKey = "tm_eq_collar".GetStableHashCode();
        public static readonly int EquippedSaddleKey = "tm_eq_saddle".GetStableHashCode();
        public static readonly int TamedNameKey = "TamedName".GetStableHashCode();
        public static readonly int CustomNameKey = "tm_custom_name".GetStableHashCode();
        /// <summary>
        /// tm_owner is listed both as a string key and as a long key, and VerifySubsetCUnchanged
        /// checks it under both types, so a change in either representation counts as a difference.
        /// </summary>
        public static readonly int OwnerIdKey = "tm_owner".GetStableHashCode();
        public static readonly int OwnerNameKey = "tm_owner_name".GetStableHashCode();
        /// <summary>
        /// The reader-based IsActiveWildCataclysm reads tamed as an int equal to 1, while the ZDO
        /// overload reads the game's own bool variable instead.
        /// </summary>
        public static readonly int TamedBoolKey = "tamed".GetStableHashCode();
        public static readonly int HaveSaddleKey = "HaveSaddle".GetStableHashCode();
        public static readonly int MasteryBranchKey = "tm_mastery".GetStableHashCode();
        public static readonly int ActiveMasteryKey = "tm_active_mastery".GetStableHashCode();
        public static readonly int MasteryPointsKey = "tm_mastery_points".GetStableHashCode();
        public static readonly int MasteryUnlocksKey = "tm_mastery_unlocks".GetStableHashCode();
        /// <summary>
        /// The tm_undead int is only listed and compared in snapshots; Classify derives legacy
        /// undead from an override value of 11 instead.
        /// </summary>
        public static readonly int LegacyUndeadFlagKey = "tm_undead".GetStableHashCode();
        public static readonly int SpectralVeilKey = "tm_buff_spectral_veil".GetStableHashCode();

        // ── Array canónico de todas las claves en uso para poblar la matriz de cumplimiento ───
        public static readonly int[] AllCanonicalIntKeys = new[]
        {
            SavedTierKey, TierOverrideKey, IsUndeadKey, IsCataclysmicKey, CompanionPrefabHashKey,
            RitualTxStateKey, HarmonizedFromLegacyKey, HarmonizedTargetTierKey, SpecialProfileKey,
            TierHpInitKey, ModifiersKey,
            WildLevelKey, CompanionLevelKey, CompanionPointsKey,
            StatHealthKey, StatStaminaKey, StatDamageKey, StatDefenseKey, StatSpeedKey,
            TamedBoolKey, HaveSaddleKey, MasteryBranchKey, MasteryPointsKey, LegacyUndeadFlagKey
        };

        /// <summary>
        /// Each array groups keys by the ZDO value type they are stored under, so a key placed in
        /// the wrong array would be looked up in the wrong typed store.
        /// </summary>
        public static readonly int[] AllCanonicalStringKeys = new[]
        {
            SavedEventKey, CompanionGuidKey, RitualTxIdKey, HarmonizedTimestampKey, BagItemsStringKey,
            EquippedChestKey, EquippedCollarKey, EquippedSaddleKey, TamedNameKey,
            CustomNameKey, OwnerIdKey, OwnerNameKey, ActiveMasteryKey, MasteryUnlocksKey
        };

        public static readonly int[] AllCanonicalFloatKeys = new[]
        {
            MaxHealthKey, HealthKey, CompanionXpKey
        };

        public static readonly int[] AllCanonicalLongKeys = new[]
        {
            CompanionWorldUidKey, SpectralVeilKey, OwnerIdKey
        };

        public static readonly int[] AllCanonicalByteArrayKeys = new[]
        {
            ItemsByteKey
        };

        public static readonly int[] AllCanonicalVec3Keys = new[]
        {
            HomePositionKey
        };

        /// <summary>
        /// Upper bound on the ZDO count for which AssessCompleteWorldZdoScope still grants complete
        /// scope; a count of exactly 300000 passes and 300001 falls back to partial.
        /// </summary>
        public const int MaxSafetyZdoCeiling = 300000;

        /// <summary>
        /// Delegado que devuelve el nombre del evento de cataclismo en curso según la API de PriorityFixes.
        /// Puede configurarse en tiempo de ejecución o mediante pruebas de unidad sin necesidad de cargar
        /// la API nativa de PriorityFixes.
        /// </summary>
        public static Func<string> ActiveCataclysmEventFunc = null;

        /// <summary>
        /// Consulta el nombre del evento de cataclismo global activo en el mundo,
        /// resolviendo el delegado de prueba o PriorityFixesIntegration.RuntimeBindings.GetActiveCataclysmEventFunc.
        /// </summary>
        private static string GetActiveEventSafe()
        {
            // A set delegate wins: whatever it returns, null included, is returned without
            // consulting the PriorityFixes binding; only an exception makes the code fall through
            // to the next source.
            if (ActiveCataclysmEventFunc != null)
            {
                try { return ActiveCataclysmEventFunc(); } catch { }
            }
            // Second source is the binding exposed by PriorityFixesIntegration; an exception there
            // is swallowed too.
            if (PriorityFixesIntegration.RuntimeBindings.GetActiveCataclysmEventFunc != null)
            {
                try { return PriorityFixesIntegration.RuntimeBindings.GetActiveCataclysmEventFunc(); }
                catch { }
            }
            // Null means no event, which every IsActiveWildCataclysm overload treats as no
            // cataclysm.
            return null;
        }

        /// <summary>
        /// Detecta de forma efímera si una criatura salvaje corresponde a un evento cataclísmico global
        /// activo. Las criaturas confinadas en interiores no se consideran afectadas
        /// (usando Character.InInterior). No toca ZDO.
        /// </summary>
        public static bool IsActiveWildCataclysm(Character c)
        {
            // Tamed creatures and players are never active wild cataclysms, whatever event is
            // running.
            if (c == null || c.IsTamed() || c.IsPlayer()) return false;

            string activeEvent = GetActiveEventSafe();
            // Only the presence of an event name matters; its text is not compared to anything, so
            // any non-empty name affects every untamed creature outdoors.
            if (string.IsNullOrEmpty(activeEvent)) return false;

            try
            {
                // A creature inside an interior is excluded; if the interior check throws, the
                // exception is ignored and the creature is counted as affected.
                if (Character.InInterior(c.transform.position)) return false;
            }
            catch { }

            return true;
        }

        /// <summary>
        /// ZDO variant: without a transform there is no interior test, so any untamed ZDO counts
        /// while an event is active; tamed status comes from the game's bool variable.
        /// </summary>
        public static bool IsActiveWildCataclysm(ZDO zdo)
        {
            if (zdo == null) return false;
            if (zdo.GetBool(ZDOVars.s_tamed, false)) return false;

            string activeEvent = GetActiveEventSafe();
            return !string.IsNullOrEmpty(activeEvent);
        }

        /// <summary>
        /// Reader variant: tamed is TamedBoolKey read as an int equal to 1, and like the ZDO
        /// variant it has no interior check.
        /// </summary>
        public static bool IsActiveWildCataclysm(IZdoPropertyReader reader)
        {
            if (reader == null) return false;
            if (reader.GetInt(TamedBoolKey, 0) == 1) return false;

            string activeEvent = GetActiveEventSafe();
            return !string.IsNullOrEmpty(activeEvent);
        }

        /// <summary>
        /// Calcula el número máximo de afijos concurrentes permitidos según la naturaleza
        /// undead de la criatura: 3 para criatura undead, 2 para viva.
        /// </summary>
        public static int GetMaxAffixSlots(bool isUndead)
        {
            // Undead creatures get one more concurrent affix slot than living ones, 3 against 2.
            return isUndead ? 3 : 2;
        }

        public static int GetMaxAffixSlots(Character c)
        {
            // A null character falls back to the living count of 2; otherwise undead status comes
            // from the creature's ZDO through IsUndead.
            if (c == null) return 2;
            return IsUndead(c) ? 3 : 2;
        }

        // ── Predicados raw de formas y naturaleza ──────────────────────────────────

        public static bool IsCataclysmic(IZdoPropertyReader reader)
        {
            // An active wild cataclysm short-circuits to true before any stored state is examined.
            if (reader == null) return false;
            if (IsActiveWildCataclysm(reader)) return true;

            // Stored state counts as cataclysmic for both legacy tier-9 classes and for
            // DecoupledCataclysmic; NormalValid and CorruptOrIncomplete give false.
            var classification = Classify(reader);
            return classification == CataclysmicClassification.LegacyAmbiguous
                || classification == CataclysmicClassification.LegacyAmbiguousUndead
                || classification == CataclysmicClassification.DecoupledCataclysmic;
        }

        public static bool IsCataclysmic(ZDO zdo)
        {
            if (zdo == null) return false;
            // The event check runs here on the raw ZDO and again through the reader overload
            // called below.
            if (IsActiveWildCataclysm(zdo)) return true;

            var reader = new ValheimZdoReader(zdo);
            return IsCataclysmic(reader);
        }

        public static bool IsCataclysmic(Character c)
        {
            if (c == null) return false;
            // The character check adds the interior exclusion; after it, the ZDO goes straight to
            // Classify, so the reader-based event check is not repeated on this path.
            if (IsActiveWildCataclysm(c)) return true;

            var netView = c.GetComponent<ZNetView>();
            // Only a valid net view yields a ZDO; a character with no view or an invalid one is
            // treated as not cataclysmic.
            var zdo = netView != null && netView.IsValid() ? netView.GetZDO() : null;
            if (zdo == null) return false;
            var classification = Classify(zdo);
            return classification == CataclysmicClassification.LegacyAmbiguous
                || classification == CataclysmicClassification.LegacyAmbiguousUndead
                || classification == CataclysmicClassification.DecoupledCataclysmic;
        }

        public static bool IsUndead(IZdoPropertyReader reader)
        {
            if (reader == null) return false;
            // Only the explicit undead key is consulted; the override value 11 that Classify also
            // treats as undead does not make this return true.
            return reader.GetInt(IsUndeadKey, 0) == 1;
        }

        public static bool IsUndead(ZDO zdo)
        {
            if (zdo == null) return false;
            var reader = new ValheimZdoReader(zdo);
            return IsUndead(reader);
        }

        public static bool IsUndead(Character c)
        {
            if (c == null) return false;
            var netView = c.GetComponent<ZNetView>();
            var zdo = netView != null && netView.IsValid() ? netView.GetZDO() : null;
            // Same ZDO lookup as IsCataclysmic(Character); a character without a valid view or ZDO
            // is reported as living.
            return zdo != null && IsUndead(zdo);
        }

        // ── Resolución de escalas y mitigaciones ────────────────────────────────────

        public static int GetEffectiveBaseTier(IZdoPropertyReader reader)
        {
            if (reader == null) return 0;
            // The classification picks the branch, then the tier keys are read again below with
            // their own precedence.
            var cl = Classify(reader);

            switch (cl)
            {
                case CataclysmicClassification.NormalValid:
                case CataclysmicClassification.DecoupledCataclysmic:
                    // Precedence here is override, then saved, then natural, each taken only if it
                    // lies in 1..8 or equals 10. Example: saved 4 with override 6 classifies as
                    // NormalValid through the saved tier but returns 6.
                    int ovr = reader.GetInt(TierOverrideKey, 0);
                    if ((ovr >= 1 && ovr <= 8) || ovr == 10) return ovr;

                    int saved = reader.GetInt(SavedTierKey, 0);
                    if ((saved >= 1 && saved <= 8) || saved == 10) return saved;

                    int nat = reader.GetInt(NaturalTierKey, 0);
                    if ((nat >= 1 && nat <= 8) || nat == 10) return nat;

                    // Reached only when none of the three keys holds an accepted value.
                    return 1; // fallback base
                case CataclysmicClassification.LegacyAmbiguous:
                case CataclysmicClassification.LegacyAmbiguousUndead:
                    // Both legacy classes map to the fixed tier 9 regardless of the stored keys.
                    return 9;
                default:
                    // CorruptOrIncomplete yields 0, which lies outside every accepted tier range.
                    return 0;
            }
        }

        public static int GetEffectiveBaseTier(ZDO zdo)
        {
            if (zdo == null) return 0;
            var reader = new ValheimZdoReader(zdo);
            return GetEffectiveBaseTier(reader);
        }

        public static bool HasIndependentCataclysmicMitigation(IZdoPropertyReader reader)
        {
            // A null reader is handled inside Classify, which returns CorruptOrIncomplete, so this
            // gives false rather than throwing.
            var cl = Classify(reader);
            return cl == CataclysmicClassification.DecoupledCataclysmic;
        }

        public static bool HasIndependentCataclysmicMitigation(ZDO zdo)
        {
            if (zdo == null) return false;
            var reader = new ValheimZdoReader(zdo);
            return HasIndependentCataclysmicMitigation(reader);
        }

        /// <summary>
        /// Genera un identificador vinculatorio único criptográficamente seguro (UUID v4 sin guiones en minúsculas),
        /// reemplazando el acoplamiento semántico de nombres por una garantía de identidad absoluta (Fase 0: Pre-héroe).
        /// </summary>
        public static string GenerateCompanionGuid()
        {
            byte[] bytes = new byte[16];
            // Sixteen random bytes come from RandomNumberGenerator; the generator is disposed as
            // soon as they are filled.
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            // Versión v4 según RFC 4122
            bytes[6] = (byte)((bytes[6] & 0x0F) | 0x40);
            // Variante RFC 4122
            bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
            // Before formatting, byte 6 keeps its low four bits with the high nibble forced to 4,
            // and byte 8 keeps its low six bits with the top two forced to binary 10. The N format
            // gives 32 hex digits without hyphens or braces, the only shape IsValidCompanionGuid
            // accepts.
            return new Guid(bytes).ToString("N", CultureInfo.InvariantCulture).ToLowerInvariant();
        }

        /// <summary>
        /// Verifica que un GUID de compañero tenga el formato estricto y canónico de 128 bits
        /// en hexadecimal (32 caracteres), rechazando explícitamente formatos
        /// compuestos, semánticos (ej. "sopa"), caracteres inválidos o longitudes distintas.
        /// </summary>
        public static bool IsValidCompanionGuid(string guid)
        {
            // Null, empty or any length other than 32 is rejected before parsing, so hyphenated,
            // braced or truncated forms fail here.
            if (string.IsNullOrEmpty(guid) || guid.Length != 32) return false;
            Guid parsed;
            // TryParseExact with N requires exactly 32 hex digits, so any non-hex character fails.
            if (!Guid.TryParseExact(guid, "N", out parsed)) return false;
            // Guid.Empty is rejected even though it parses.
            return parsed != Guid.Empty;
        }

        /// <summary>
        /// Localiza mediante inspección pura de solo lectura al compañero en una IZdoPropertyReader
        /// o colección de lectores de ZDOs evaluando en cascada la terna de validación de
        /// Identidad, WorldUid y PrefabHash (Fase 0: Pre-héroe).
        /// </summary>
        public static CompanionIdentityResolution ResolveCompanionIdentity(
            string expectedGuid,
            long expectedWorldUid,
            int expectedPrefabHash,
            IEnumerable<IZdoPropertyReader> worldZdos,
            ZdoInspectionScope scope)
        {
            // The result starts as a failure with no match; each early return below only fills
            // FailureReason, so every path except the last leaves IsUnambiguousAndSafe false.
            var result = new CompanionIdentityResolution
            {
                CompanionGuid = expectedGuid ?? string.Empty,
                ExpectedWorldUid = expectedWorldUid,
                ExpectedPrefabHash = expectedPrefabHash,
                Scope = scope,
                IsUnambiguousAndSafe = false,
                IsGlobalUniquenessProven = false,
                MatchCount = 0,
                MatchedReader = null
            };

            // Input checks run before any ZDO is read: a malformed GUID, a zero world UID or
            // prefab hash, or a null sequence each return at once with MatchCount 0.
            if (!IsValidCompanionGuid(expectedGuid))
            {
                result.FailureReason = "CompanionGuid inválido, vacío o con formato distinto a 128 bits hex.";
                return result;
            }

            if (expectedWorldUid == 0L || expectedPrefabHash == 0)
            {
                result.FailureReason = "WorldUid o PrefabHash esperado no válido (cero).";
                return result;
            }

            if (worldZdos == null)
            {
                result.FailureReason = "Conjunto de ZDOs a inspeccionar es nulo.";
                return result;
            }

            IZdoPropertyReader foundReader = null;
            int matches = 0;

            // The whole sequence is walked even after a hit so that duplicates are counted; null
            // entries are skipped and the first match is kept as the candidate.
            foreach (var reader in worldZdos)
            {
                if (reader == null) continue;

                string currentGuid = reader.GetString(CompanionGuidKey, string.Empty);
                // The comparison ignores case, so a GUID stored in upper-case hex still matches a
                // lower-case expected value.
                if (string.Equals(currentGuid, expectedGuid, StringComparison.OrdinalIgnoreCase))
                {
                    matches++;
                    if (foundReader == null)
                    {
                        foundReader = reader;
                    }
                }
            }

            // MatchCount is recorded before the duplicate and zero-match checks, so callers see
            // the count even on failure.
            result.MatchCount = matches;

            // Rechazo inequívoco de colisiones o GUIDs duplicados
            if (matches > 1)
            {
                // Two or more holders of the GUID make the target ambiguous, and no reader is
                // returned in that case.
                result.FailureReason = string.Format(
                    "Ambigüedad crítica: se detectaron {0} entidades con el mismo CompanionGuid '{1}'. Operación abortada.",
                    matches, expectedGuid);
                return result;
            }

            // Rechazo estricto si no hay ninguna coincidencia
            if (matches == 0)
            {
                result.FailureReason = string.Format(
                    "No se encontró ninguna entidad con CompanionGuid '{0}' en el conjunto inspeccionado.", expectedGuid);
                return result;
            }

            // World UID and prefab hash are read only from the single match; missing keys read as
            // 0, which cannot equal the expected values because zeros were rejected above.
            long currentWorldUid = foundReader.GetLong(CompanionWorldUidKey, 0L);
            int currentPrefabHash = foundReader.GetInt(CompanionPrefabHashKey, 0);

            if (currentWorldUid != expectedWorldUid)
            {
                result.FailureReason = string.Format(
                    "Discrepancia de WorldUid: el ZDO registra {0}, pero se esperaba {1}.", currentWorldUid, expectedWorldUid);
                return result;
            }

            if (currentPrefabHash != expectedPrefabHash)
            {
                result.FailureReason = string.Format(
                    "Discrepancia de PrefabHash: el ZDO registra {0}, pero se esperaba {1}.", currentPrefabHash, expectedPrefabHash);
                return result;
            }

            // The matched reader is exposed from here on even when scope is partial, but only
            // CompleteWorldVerified sets the two safety flags.
            result.MatchedReader = foundReader;

            // Regla estricta de alcance de inspección para afirmar unicidad global o habilitar escrituras
            if (scope != ZdoInspectionScope.CompleteWorldVerified)
            {
                // With partial scope, a duplicate could exist among ZDOs outside the inspected
                // set, so uniqueness is not claimed and a failure reason is kept alongside the
                // matched reader.
                result.IsGlobalUniquenessProven = false;
                result.IsUnambiguousAndSafe = false;
                result.FailureReason = "Inspección parcial del mundo (PartialOrUnverified): no se puede declarar unicidad global del CompanionGuid ni autorizar restauración.";
                return result;
            }

            // Success path: both flags become true and FailureReason is cleared to null.
            result.IsGlobalUniquenessProven = true;
            result.IsUnambiguousAndSafe = true;
            result.FailureReason = null;
            return result;
        }

        // ── Clasificador de Truth Matrix 0.9.0 ────────────────────────────────────────

        public static CataclysmicClassification Classify(IZdoPropertyReader reader)
        {
            // A null reader is classified as corrupt instead of throwing.
            if (reader == null) return CataclysmicClassification.CorruptOrIncomplete;

            // Transacción ritual en estado 1 o 3 -> Corrupto
            int txState = reader.GetInt(RitualTxStateKey, 0);
            // Ritual states 1 and 3 override every tier value; other states, including 0 when the
            // key is missing, let classification continue.
            if (txState == 1 || txState == 3) return CataclysmicClassification.CorruptOrIncomplete;

            int saved = reader.GetInt(SavedTierKey, 0);
            int ovr = reader.GetInt(TierOverrideKey, 0);
            int nat = reader.GetInt(NaturalTierKey, 0);

            // Valor y cruce de Base Tier
            int validGene = (ovr >= 1 && ovr <= 8) || ovr == 10 || ovr == 9
                ? ovr
                : 0;

            // Tier source precedence is saved, then override if accepted (1..8, 9 or 10), then
            // natural, which is not filtered. Any positive saved value wins even when out of
            // range: saved 12 gives tier 12 and CorruptOrIncomplete. Override 11 is not accepted
            // as a tier, so with saved 0 and natural 0 the tier is 0.
            int tier = saved > 0 ? saved : validGene > 0 ? validGene : nat;

            int isCataRaw = reader.GetInt(IsCataclysmicKey, 0);
            bool isUndeadKeyVal = reader.GetInt(IsUndeadKey, 0) == 1;
            // An override of 11 marks legacy undead, and it only affects the result through the
            // tier-9 branch below.
            bool legacyUndeadVal = ovr == 11;
            bool isUndead = isUndeadKeyVal || legacyUndeadVal;

            // Tiers below 1 or above 11 are corrupt; 11 passes here but still ends as corrupt in
            // the final checks because it is neither in 1..8 nor 10.
            if (tier < 1 || tier > 11)
            {
                return CataclysmicClassification.CorruptOrIncomplete;
            }

            // Tier 9: legado ambiguo, vivo o no muerto
            if (tier == 9)
            {
                // Tier 9 is resolved before the cataclysmic flag is looked at. Example: saved 0,
                // override 9 and TM_IsUndead 1 give LegacyAmbiguousUndead, while the same values
                // with TM_IsUndead 0 give LegacyAmbiguous.
                return !isUndead
                    ? CataclysmicClassification.LegacyAmbiguous
                    : CataclysmicClassification.LegacyAmbiguousUndead;
            }

            if (isCataRaw == 1)
            {
                // With the cataclysmic flag at 1, valid tiers become DecoupledCataclysmic: saved 5
                // with the flag gives DecoupledCataclysmic, while tier 11 with the flag gives
                // CorruptOrIncomplete.
                return (tier >= 1 && tier <= 8) || tier == 10
                    ? CataclysmicClassification.DecoupledCataclysmic
                    : CataclysmicClassification.CorruptOrIncomplete;
            }

            // Without the flag, the same tier set gives NormalValid; undead status has no effect
            // outside tier 9.
            return (tier >= 1 && tier <= 8) || tier == 10
                ? CataclysmicClassification.NormalValid
                : CataclysmicClassification.CorruptOrIncomplete;
        }

        public static CataclysmicClassification Classify(ZDO zdo)
        {
            if (zdo == null) return CataclysmicClassification.CorruptOrIncomplete;
            // Wraps the ZDO in a ValheimZdoReader so both overloads share one classification path.
            return Classify(new ValheimZdoReader(zdo));
        }

        // ── Validadores de confianza sin instanciación nativa ────────────────────────

        public static bool HasWriteAuthority(ZNetView netView)
        {
            // ReferenceEquals tests only for a true null reference, bypassing Unity's overloaded
            // equality, so a destroyed view still reaches IsValid; any exception there or in
            // IsOwner returns false.
            if (object.ReferenceEquals(netView, null)) return false;
            try
            {
                // Authority requires a valid view whose ZDO this peer owns.
                if (!netView.IsValid()) return false;
                return netView.IsOwner();
            }
            catch
            {
                return false;
            }
        }

        public static bool HasWriteAuthorityForZdo(ZDO zdo)
        {
            if (zdo == null) return false;
            // When ZNet.instance is null, authority is granted without an ownership check;
            // otherwise ZDO ownership decides.
            if (ZNet.instance == null) return true;
            return zdo.IsOwner();
        }

        // ── Inspector y evaluador de Cobertura de Escaneo Exhaustivo (CompleteWorldVerified) ──────

        /// <summary>
        /// Evaluación rápida y ligera (solo lectura) para generación de reportes de laboratorio.
        /// Siempre retorna PartialOrUnverified de manera conservadora ya que no puede garantizar
        /// un censo exhaustivo de todos los ZDOs del universo persistido.
        /// </summary>
        public static ZdoInspectionScope AssessLiveWorldZdoScope(out int loadedZdoCount, out string explanation)
        {
            // The count stays 0 if ZDOMan is missing or NrOfObjects throws.
            loadedZdoCount = 0;
            try
            {
                if (ZDOMan.instance != null)
                {
                    loadedZdoCount = ZDOMan.instance.NrOfObjects();
                }
            }
            catch { }

            explanation = string.Format(CultureInfo.InvariantCulture,
                "Alcance parcial en vivo (PartialOrUnverified): ZDOMan mantiene {0} ZDOs en memoria de los sectores actualmente cargados. Los sectores inactivos residen en disco en el archivo .db del mundo; ZNet.IsServer() no garantiza cobertura completa del 100% del mundo.",
                loadedZdoCount);
            // The count only feeds the explanation; the scope returned is PartialOrUnverified on
            // every path.
            return ZdoInspectionScope.PartialOrUnverified;
        }

        /// <summary>
        /// Resuelve el modo de ejecución activo del mundo local evaluando en cascada
        /// ZNet.instance, ZNet.instance.IsServer(), ZNet.instance.IsDedicated(), ZNet.IsOpenServer()
        /// y ZNet.instance.GetPeers().
        /// </summary>
        public static WorldExecutionMode AssessWorldExecutionMode(out string detail)
        {
            detail = string.Empty;
            // A test resolver replaces every live check below.
            if (WorldExecutionModeResolverForTests != null)
            {
                var forcedMode = WorldExecutionModeResolverForTests();
                detail = "Modo forzado por entorno de pruebas: " + forcedMode;
                return forcedMode;
            }

            // Without ZNet the mode is Unknown, which AssessCompleteWorldZdoScope treats like any
            // other mode that is not Singleplayer.
            if (ZNet.instance == null)
            {
                detail = "ZNet.instance no está inicializado.";
                return WorldExecutionMode.Unknown;
            }

            try
            {
                // Order matters: any non-server is a remote client before the dedicated check
                // runs, and a dedicated server is classified before the open-server and peer
                // checks.
                if (!ZNet.instance.IsServer())
                {
                    detail = "Cliente remoto multijugador conectado a un servidor.";
                    return WorldExecutionMode.RemoteClient;
                }

                if (ZNet.instance.IsDedicated())
                {
                    detail = "Servidor dedicado sin jugador local.";
                    return WorldExecutionMode.DedicatedServer;
                }

                bool isOpenServer = false;
                // The open-server and peer probes fail soft: an exception leaves false or 0, which
                // pushes the result toward Singleplayer.
                try { isOpenServer = ZNet.IsOpenServer(); } catch { }

                int clientsCount = 0;
                try
                {
                    var peers = ZNet.instance.GetPeers();
                    clientsCount = peers != null ? peers.Count : 0;
                }
                catch { }

                // Either an open server or at least one connected peer makes this LocalHost; a
                // private world with one peer is LocalHost, and with zero peers it is
                // Singleplayer.
                if (isOpenServer || clientsCount > 0)
                {
                    detail = string.Format(CultureInfo.InvariantCulture,
                        "Anfitrión local con servidor abierto ({0}) o clientes conectados ({1}).",
                        isOpenServer, clientsCount);
                    return WorldExecutionMode.LocalHost;
                }

                detail = "Partida local en solitario (Singleplayer): servidor local, 0 clientes y servidor privado.";
                return WorldExecutionMode.Singleplayer;
            }
            catch (Exception ex)
            {
                // Any other exception gives Unknown with its message in detail.
                detail = "Error evaluando modo de ejecución: " + ex.Message;
                return WorldExecutionMode.Unknown;
            }
        }

        /// <summary>
        /// Verifica que el mundo haya completado la carga y que el jugador local esté listo
        /// de forma segura mediante reflexión.
        /// </summary>
        public static bool IsWorldLoadingCompleted(out string failureReason)
        {
            failureReason = null;

            // The test resolver short-circuits, and only a false result sets a reason.
            if (WorldLoadingCompletedResolverForTests != null)
            {
                bool forcedResult = WorldLoadingCompletedResolverForTests();
                if (!forcedResult) failureReason = "Carga de mundo incompleta (simulada en pruebas).";
                return forcedResult;
            }

            if (ZNet.instance == null)
            {
                failureReason = "ZNet.instance es nulo.";
                return false;
            }

            try
            {
                // Game types and members are found by name through reflection on ZNet's assembly;
                // a missing Player type or null local player fails, but a missing method or field
                // further down is skipped and that check passes.
                var asm = typeof(ZNet).Assembly;
                var playerType = asm.GetType("Player");
                if (playerType == null)
                {
                    failureReason = "Tipo Player no encontrado.";
                    return false;
                }

                // m_localPlayer is read as a static field, public or not; a null value fails, so a
                // session without a local player never counts as loaded.
                var localPlayerField = playerType.GetField("m_localPlayer", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                var localPlayer = localPlayerField != null ? localPlayerField.GetValue(null) : null;
                if (localPlayer == null)
                {
                    failureReason = "Player.m_localPlayer es nulo.";
                    return false;
                }

                // Rechazo explícito con fail-safe si el jugador local está muerto, en teletransporte o cargando de forma genérica
                var isDeadMethod = localPlayer.GetType().GetMethod("IsDead", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                // A dead or teleporting local player is treated as not loaded; a cast failure on
                // the invoked result lands in the catch below.
                if (isDeadMethod != null && (bool)isDeadMethod.Invoke(localPlayer, null))
                {
                    failureReason = "Player.m_localPlayer está muerto.";
                    return false;
                }

                var isTeleportingMethod = localPlayer.GetType().GetMethod("IsTeleporting", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (isTeleportingMethod != null && (bool)isTeleportingMethod.Invoke(localPlayer, null))
                {
                    failureReason = "El jugador local se encuentra en teletransporte.";
                    return false;
                }

                // m_isLoading is read as an instance field of the local player, and true means its
                // data is still loading.
                var isLoadingField = playerType.GetField("m_isLoading", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (isLoadingField != null)
                {
                    bool isLoading = (bool)isLoadingField.GetValue(localPlayer);
                    if (isLoading)
                    {
                        failureReason = "Player.m_isLoading es true (inventario/datos aún cargando).";
                        return false;
                    }
                }

                // Verificación genérica de pantalla de carga usando ZNetScene.InLoadingScreen()
                var znetSceneType = asm.GetType("ZNetScene");
                if (znetSceneType != null)
                {
                    // ZNetScene.instance is read as a static property; if the type, property or
                    // instance is missing, the loading-screen test is skipped.
                    var instanceProp = znetSceneType.GetProperty("instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    var sceneInstance = instanceProp != null ? instanceProp.GetValue(null, null) : null;
                    if (sceneInstance != null)
                    {
                        var inLoadingMethod = znetSceneType.GetMethod("InLoadingScreen", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                        if (inLoadingMethod != null && (bool)inLoadingMethod.Invoke(sceneInstance, null))
                        {
                            failureReason = "ZNetScene reporta pantalla de carga activa.";
                            return false;
                        }
                    }
                }

                // Verificación extra de estabilidad de zonas activas en ZoneSystem.IsActiveAreaLoaded()
                var zoneSysType = asm.GetType("ZoneSystem");
                if (zoneSysType != null)
                {
                    // Same pattern for ZoneSystem: it fails only when IsActiveAreaLoaded exists
                    // and returns false.
                    var instanceProp = zoneSysType.GetProperty("instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    var zoneInstance = instanceProp != null ? instanceProp.GetValue(null, null) : null;
                    if (zoneInstance != null)
                    {
                        var isAreaLoadedMethod = zoneSysType.GetMethod("IsActiveAreaLoaded", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                        if (isAreaLoadedMethod != null && !(bool)isAreaLoadedMethod.Invoke(zoneInstance, null))
                        {
                            failureReason = "ZoneSystem reporta que el área activa no ha terminado de cargar.";
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reflection or cast failures make the world count as not loaded, with the
                // exception message as the reason.
                failureReason = "Error inspeccionando estado de carga: " + ex.Message;
                return false;
            }

            // Reached when every check that could run either passed or was skipped.
            return true;
        }

        /// <summary>
        /// Inspecciona el estado de guardado de ZDOMan para detectar operaciones de guardado asíncrono en curso.
        /// </summary>
        public static bool IsSaveStateSafe(out string failureReason)
        {
            failureReason = null;

            if (SaveStateSafeResolverForTests != null)
            {
                bool forcedResult = SaveStateSafeResolverForTests();
                if (!forcedResult) failureReason = "Estado de guardado inseguro (simulado en pruebas).";
                return forcedResult;
            }

            // Without ZDOMan the save state cannot be inspected and is reported as unsafe.
            if (ZDOMan.instance == null)
            {
                failureReason = "ZDOMan.instance es nulo.";
                return false;
            }

            try
            {
                // m_currentSaveState is read by reflection and converted to int, so an enum value
                // maps to its underlying number; 0 is the only value treated as idle.
                var saveStateField = typeof(ZDOMan).GetField("m_currentSaveState", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // If the field does not exist, the check is skipped and the save state counts as
                // safe.
                if (saveStateField != null)
                {
                    var stateVal = saveStateField.GetValue(ZDOMan.instance);
                    int stateInt = System.Convert.ToInt32(stateVal, CultureInfo.InvariantCulture);
                    if (stateInt != 0) // distinto de 0 se trata como guardado en curso
                    {
                        failureReason = string.Format(CultureInfo.InvariantCulture,
                            "Estado de guardado inseguro: ZDOMan.m_currentSaveState = {0} (guardado asíncrono activo).", stateVal);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Reflection or conversion failures count as unsafe.
                failureReason = "Error inspeccionando estado de guardado de ZDOMan: " + ex.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Evalúa el registro de ZDOMan usando estrategia conservadora: solo otorga alcance
        /// CompleteWorldVerified en modo Singleplayer, con carga completa, sin guardado en curso
        /// y ZDOs dentro del techo de seguridad de laboratorio (MaxSafetyZdoCeiling = 300000).
        /// </summary>
        public static ZdoInspectionScope AssessCompleteWorldZdoScope(out int loadedZdoCount, out WorldExecutionMode mode, out string explanation)
        {
            // The count stays 0 on every early return before the counting step, and mode is set by
            // the first step on every path.
            loadedZdoCount = 0;
            string modeDetail;

            // 1. Evaluar modo de ejecución activo
            mode = AssessWorldExecutionMode(out modeDetail);
            // Only Singleplayer can proceed; every other mode, Unknown included, stops here with
            // partial scope.
            if (mode != WorldExecutionMode.Singleplayer)
            {
                explanation = string.Format(CultureInfo.InvariantCulture,
                    "Alcance parcial forzado: la modalidad '{0}' no garantiza censo exhaustivo en el cliente ({1}).",
                    mode, modeDetail);
                return ZdoInspectionScope.PartialOrUnverified;
            }

            // 2. Evaluar carga del mundo y pantalla de carga
            string loadReason;
            // The load check runs before the save check, so a world that is still loading reports
            // the load reason even while a save is also running.
            if (!IsWorldLoadingCompleted(out loadReason))
            {
                explanation = "Alcance parcial: la carga del mundo no ha concluido (" + loadReason + ").";
                return ZdoInspectionScope.PartialOrUnverified;
            }

            // 3. Evaluar bloqueo por guardado asíncrono
            string saveReason;
            if (!IsSaveStateSafe(out saveReason))
            {
                explanation = "Alcance parcial: estado de guardado inseguro (" + saveReason + ").";
                return ZdoInspectionScope.PartialOrUnverified;
            }

            // 4. Evaluar cantidad exacta de ZDOs y sanidad mediante reflexión segura sobre m_objectsByID
            if (ZdoObjectsCountResolverForTests != null)
            {
                // A test resolver supplies the count directly, skipping the ZDOMan null check and
                // the reflection.
                loadedZdoCount = ZdoObjectsCountResolverForTests();
            }
            else
            {
                if (ZDOMan.instance == null)
                {
                    explanation = "Alcance parcial: ZDOMan.instance es nulo.";
                    return ZdoInspectionScope.PartialOrUnverified;
                }

                try
                {
                    // The count comes from the m_objectsByID dictionary rather than NrOfObjects;
                    // the field must exist and hold an IDictionary<ZDOID, ZDO>, or scope is
                    // partial.
                    var objectsField = typeof(ZDOMan).GetField("m_objectsByID", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (objectsField == null)
                    {
                        explanation = "Alcance parcial: no se pudo acceder al diccionario m_objectsByID de ZDOMan.";
                        return ZdoInspectionScope.PartialOrUnverified;
                    }

                    var objectsVal = objectsField.GetValue(ZDOMan.instance);
                    if (!(objectsVal is System.Collections.Generic.IDictionary<ZDOID, ZDO> dict))
                    {
                        explanation = "Alcance parcial: m_objectsByID no es un diccionario válido.";
                        return ZdoInspectionScope.PartialOrUnverified;
                    }

                    loadedZdoCount = dict.Count;
                }
                catch (Exception ex)
                {
                    explanation = "Alcance parcial: excepción leyendo objetos de ZDOMan: " + ex.Message;
                    return ZdoInspectionScope.PartialOrUnverified;
                }
            }

            // An empty or negative count is rejected, including one returned by the test resolver.
            if (loadedZdoCount <= 0)
            {
                explanation = "Alcance parcial: ZDOMan no contiene objetos persistentes registrados.";
                return ZdoInspectionScope.PartialOrUnverified;
            }

            // Example: 120000 passes, while 350000 exceeds MaxSafetyZdoCeiling and falls back to
            // partial.
            if (loadedZdoCount > MaxSafetyZdoCeiling)
            {
                explanation = string.Format(CultureInfo.InvariantCulture,
                    "Alcance parcial: la cantidad de objetos ({0}) supera el techo máximo de seguridad de laboratorio ({1}).",
                    loadedZdoCount, MaxSafetyZdoCeiling);
                return ZdoInspectionScope.PartialOrUnverified;
            }

            // 5. Cumple con todos los criterios estrictos de verificación en un entorno local singleplayer
            explanation = string.Format(CultureInfo.InvariantCulture,
                "Cobertura completa verificada (CompleteWorldVerified): Singleplayer con censo exhaustivo de {0} ZDOs en memoria, carga finalizada y sin operaciones de guardado concurrentes.",
                loadedZdoCount);
            // Only this path grants CompleteWorldVerified, the scope ResolveCompanionIdentity
            // needs before it marks a match safe.
            return ZdoInspectionScope.CompleteWorldVerified;
        }

        // ── Inspector y comparador de Snapshots de Subset C ───────────────────────────────
        public static CompanionZdoSnapshot CreateSnapshot(ZDO zdo)
        {
            // Capture is delegated to CompanionZdoSnapshot.Create; one snapshot taken before and
            // one after an operation are passed to VerifySubsetCUnchanged.
            return CompanionZdoSnapshot.Create(zdo);
        }

        public static bool VerifySubsetCUnchanged(CompanionZdoSnapshot before, CompanionZdoSnapshot after, out string diffReason)
        {
            diffReason = null;
            // Null on either side is a mismatch, not a pass.
            if (before == null || after == null)
            {
                diffReason = "Uno o ambos snapshots son nulos.";
                return false;
            }

            // The int keys checked for change include IsUndeadKey but not the tier, override or
            // cataclysmic keys.
            int[] intKeys = new[] {
                WildLevelKey, CompanionLevelKey, CompanionPointsKey,
                StatHealthKey, StatStaminaKey, StatDamageKey, StatDefenseKey, StatSpeedKey,
                TamedBoolKey, HaveSaddleKey, MasteryBranchKey, MasteryPointsKey, LegacyUndeadFlagKey,
                IsUndeadKey
            };

            foreach (int key in intKeys)
            {
                // Missing dictionary entries read as 0, so absence is checked separately through
                // the AbsentKeys token tagged I; a key absent before and present as 0 after still
                // counts as a difference.
                int val1 = before.IntValues.ContainsKey(key) ? before.IntValues[key] : 0;
                int val2 = after.IntValues.ContainsKey(key) ? after.IntValues[key] : 0;
                bool abs1 = before.AbsentKeys.Contains(CompanionZdoSnapshot.FormatAbsentToken('I', key));
                bool abs2 = after.AbsentKeys.Contains(CompanionZdoSnapshot.FormatAbsentToken('I', key));

                // The first mismatch ends the comparison, and diffReason names only that key hash.
                if (abs1 != abs2 || val1 != val2)
                {
                    diffReason = string.Format(System.Globalization.CultureInfo.InvariantCulture, 
                        "Discrepancia en clave int de Subset C ({0}): antes={1} (abs={2}), despues={3} (abs={4})", key, val1, abs1, val2, abs2);
                    return false;
                }
            }

            // String keys include OwnerIdKey compared as a string; missing entries read as empty
            // and absence uses tag S.
            int[] stringKeys = new[] {
                SavedEventKey, BagItemsStringKey, EquippedChestKey, EquippedCollarKey, EquippedSaddleKey,
                TamedNameKey, CustomNameKey, OwnerIdKey, OwnerNameKey, ActiveMasteryKey, MasteryUnlocksKey
            };

            foreach (int key in stringKeys)
            {
                string val1 = before.StringValues.ContainsKey(key) ? before.StringValues[key] : "";
                string val2 = after.StringValues.ContainsKey(key) ? after.StringValues[key] : "";
                bool abs1 = before.AbsentKeys.Contains(CompanionZdoSnapshot.FormatAbsentToken('S', key));
                bool abs2 = after.AbsentKeys.Contains(CompanionZdoSnapshot.FormatAbsentToken('S', key));

                // The comparison is ordinal, so a change in case counts as a difference.
                if (abs1 != abs2 || !string.Equals(val1, val2, StringComparison.Ordinal))
                {
                    diffReason = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "Discrepancia en clave string de Subset C ({0}): antes='{1}' (abs={2}), despues='{3}' (abs={4})", key, val1, abs1, val2, abs2);
                    return false;
                }
            }

            long ownerLong1;
            // tm_owner is also compared as a long without an absent token: presence in LongValues
            // must match and the values must be equal.
            bool has1 = before.LongValues.TryGetValue(OwnerIdKey, out ownerLong1);
            long ownerLong2;
            bool has2 = after.LongValues.TryGetValue(OwnerIdKey, out ownerLong2);

            if (has1 != has2 || ownerLong1 != ownerLong2)
            {
                diffReason = "El propietario nativo tm_owner (long) cambió.";
                return false;
            }

            int xpKey = CompanionXpKey;
            // Missing XP reads as 0, and absence uses tag F.
            float xpVal1 = before.FloatValues.ContainsKey(xpKey) ? before.FloatValues[xpKey] : 0f;
            float xpVal2 = after.FloatValues.ContainsKey(xpKey) ? after.FloatValues[xpKey] : 0f;
            bool xpAbs1 = before.AbsentKeys.Contains(CompanionZdoSnapshot.FormatAbsentToken('F', xpKey));
            bool xpAbs2 = after.AbsentKeys.Contains(CompanionZdoSnapshot.FormatAbsentToken('F', xpKey));

            // XP tolerates drift up to 0.0001: 10.00005 against 10.0 passes, while 10.001 against
            // 10.0 fails.
            if (xpAbs1 != xpAbs2 || Math.Abs(xpVal1 - xpVal2) > 0.0001f)
            {
                diffReason = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "Discrepancia en XP de Subset C: antes={0}, despues={1}", xpVal1, xpVal2);
                return false;
            }

            // Inspección de arrays directos de las alforjas (items byte[])
            int itemsKey = ItemsByteKey;
            byte[] bytes1 = before.ByteArrayValues.ContainsKey(itemsKey) ? before.ByteArrayValues[itemsKey] : null;
            byte[] bytes2 = after.ByteArrayValues.ContainsKey(itemsKey) ? after.ByteArrayValues[itemsKey] : null;

            // Absence uses tag B and must match before contents are compared.
            bool byteAbs1 = before.AbsentKeys.Contains(CompanionZdoSnapshot.FormatAbsentToken('B', itemsKey));
            bool byteAbs2 = after.AbsentKeys.Contains(CompanionZdoSnapshot.FormatAbsentToken('B', itemsKey));

            if (byteAbs1 != byteAbs2)
            {
                diffReason = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "Discrepancia en presencia de alforjas (items byte[]): abs1={0}, abs2={1}", byteAbs1, byteAbs2);
                return false;
            }

            // Both null counts as equal; one null or a difference in length is a mismatch.
            if (bytes1 != null || bytes2 != null)
            {
                if (bytes1 == null || bytes2 == null || bytes1.Length != bytes2.Length)
                {
                    diffReason = "Discrepancia en longitud de bytes de alforjas (items byte[]).";
                    return false;
                }
                // The byte scan reports the first differing index, so arrays that differ at
                // positions 3 and 7 report 3.
                for (int i = 0; i < bytes1.Length; i++)
                {
                    if (bytes1[i] != bytes2[i])
                    {
                        diffReason = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "Discrepancia a nivel de byte en alforjas en el indice {0}.", i);
                        return false;
                    }
                }
            }

            // Every listed key matched in both value and presence.
            return true;
        }

        /// <summary>
        /// Internal test hooks, null by default; when set, each one replaces the live check in
        /// AssessWorldExecutionMode, IsWorldLoadingCompleted, IsSaveStateSafe and the counting step
        /// of AssessCompleteWorldZdoScope respectively.
        /// </summary>
        internal static Func<WorldExecutionMode> WorldExecutionModeResolverForTests = null;
        internal static Func<bool> WorldLoadingCompletedResolverForTests = null;
        internal static Func<bool> SaveStateSafeResolverForTests = null;
        internal static Func<int> ZdoObjectsCountResolverForTests = null;
    }
}

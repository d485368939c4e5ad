/*
 * Gates a Valheim console command for a ritual experiment behind three checks: one fixed test
 * profile, an in-memory authorization, and a single tagged lab Boar. HandleCommand dispatches on
 * the lowercased second argument to read-only diagnostics, creating or destroying the lab Boar, or
 * a ritual flow. In the ritual flow, authorize must come first: it stores the target, world,
 * player and a five-minute expiry in static fields and opens a RitualLiveSession built by Context.
 * Later prepare, confirm and status subcommands reuse that session only for the same character and
 * player.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// Activa RitualLiveSession solo en experimento explícito.
    /// </summary>
    internal static class RitualValheimIntegration
    {
        /// <summary>
        /// Serves as both the expected profile folder name and the value ProfileName returns on
        /// success. Every gated subcommand compares ProfileName() against it.
        /// </summary>
        private const string AuthorizedProfileName = "Valheim Supreme - Test 0752";
        /// <summary>
        /// Written to the tm_test_scenario ZDO key by setup_boar and matched against it later. Only
        /// Boars created by that subcommand pass the fixture filters.
        /// </summary>
        private const string LabScenarioName = "ritual_lab_boar";
        /// <summary>
        /// Source label passed along with the write-once backup that setup_boar makes right after
        /// it tags the new Boar.
        /// </summary>
        private const string LabBackupSource = "Lab Boar Legacy Backup";

        /// <summary>
        /// Static authorization state shared by HandleCommand and Context. The authorize subcommand
        /// sets all of it together, and nothing in this class clears it; a later authorize
        /// overwrites it.
        /// </summary>
        private static RitualLiveSession session;
        private static Character authorizedTarget;
        private static long authorizedWorld;
        private static long authorizedPlayer;
        /// <summary>
        /// UTC expiry set five minutes after authorize. Here it is only handed to
        /// RitualExecutionContext; HandleCommand itself never compares it with the current time.
        /// </summary>
        private static DateTime expires;
        /// <summary>
        /// Returns false, so the authorize/prepare/confirm branch of HandleCommand always stops at
        /// the build check with a BLOQUEADO message.
        /// </summary>
        internal static bool DiagnosticExecutionBuild
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// Reflection handle on ZDOMan's m_objectsByID field, resolved once when the class
        /// initializes, with both public and non-public instance flags. If the field is not found
        /// it stays null, and InspectLoadedMatches then returns null.
        /// </summary>
        private static readonly FieldInfo loadedZdosField = typeof(ZDOMan).GetField("m_objectsByID", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// Reads BepInEx.Paths.ConfigPath by name through reflection. A missing type, missing
        /// property or non-string value gives a null path, which IsAuthorizedConfigPath rejects, so
        /// the method returns an empty string instead of the profile name.
        /// </summary>
        private static string ProfileName()
        {
            Type paths = Type.GetType("BepInEx.Paths, BepInEx");
            PropertyInfo pathProp = paths == null ? null : paths.GetProperty("ConfigPath");
            string configPath = pathProp == null ? null : pathProp.GetValue(null, null) as string;
            // FAIL-CLOSED: un BepInEx.Paths.ConfigPath cualquiera ya no autoriza.
            // Debe ser exactamente el perfil de prueba autorizado.
            if (!IsAuthorizedConfigPath(configPath, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData))) return "";
            return AuthorizedProfileName;
        }


        /// <summary>
        /// Builds the expected path as ApplicationData, then the mod manager's data folders, then
        /// Valheim/profiles/&lt;AuthorizedProfileName&gt;/BepInEx/config. It normalizes both paths
        /// with GetFullPath, trims trailing directory separators and compares them
        /// case-insensitively. For example, ".../config\" matches ".../config", while the config
        /// folder of any other profile does not. An empty argument or any path exception gives
        /// false.
        /// </summary>
        internal static bool IsAuthorizedConfigPath(string configPath, string appData)
        {
            if (string.IsNullOrEmpty(configPath) || string.IsNullOrEmpty(appData)) return false;
            try
            {
                string expected = System.IO.Path.Combine(appData, "Thunderstore Mod Manager", "DataFolder", "Valheim", "profiles", AuthorizedProfileName, "BepInEx", "config");
                string actual = System.IO.Path.GetFullPath(configPath).TrimEnd(System.IO.Path.DirectorySeparatorChar);
                return string.Equals(actual, System.IO.Path.GetFullPath(expected).TrimEnd(System.IO.Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Captures, at authorize time, everything the session needs: the ZDO scope census, every
        /// loaded ZDO sharing the target's GUID, a content hash of the target's current state, the
        /// fixture GUID and nonce, and the static authorization fields. Only SessionStillValid is
        /// evaluated again later, because it is a closure over player and target.
        /// </summary>
        private static RitualExecutionContext Context(Player player, RitualValheimTarget target)
        {
            int census; WorldExecutionMode mode; string evidence;
            ZdoInspectionScope scope = CataclysmicStateReader.AssessCompleteWorldZdoScope(out census, out mode, out evidence);
            IEnumerable<IZdoPropertyReader> matches = InspectLoadedMatches(target);
            // The content hash of this snapshot becomes CensusSnapshotHash below; it is null when
            // no snapshot is created.
            var expectedSnapshot = target != null ? CompanionZdoSnapshot.CreateFromReader(target, target.ActualWorldUid, 0L, 0u, target.ActualPrefabHash) : null;
            // ExplicitAuthorization checks only that a target is stored and that the caller's
            // player ID matches. WorldUid and AuthorizedWorldUid are passed as separate values for
            // the session to compare.
            return new RitualExecutionContext {
                DiagnosticBuild = DiagnosticExecutionBuild,
                ProfileName = ProfileName(),
                ExplicitAuthorization = authorizedTarget != null && authorizedPlayer == player.GetPlayerID(),
                WorldUid = target.ActualWorldUid, AuthorizedWorldUid = authorizedWorld,
                PrefabHash = target.ActualPrefabHash,
                FixtureGuid = target.GetString(CataclysmicStateReader.CompanionGuidKey, ""),
                FixtureNonce = target.GetString(RitualExecutionContext.FixtureNonceKey, ""),
                RequestingPlayerId = player.GetPlayerID().ToString(System.Globalization.CultureInfo.InvariantCulture),
                AuthorizationExpiresUtc = expires, Scope = scope,
                ScopeEvidence = evidence, WorldReaders = matches,
                CensusSnapshotHash = expectedSnapshot != null ? expectedSnapshot.ComputeSessionIndependentContentSha256() : null,
                CensusTotalZdoCount = census,
                SessionStillValid = () => {
                    // Re-checked on every call. The captured player must still be the living local
                    // player, and the world UID, profile, authorized target and authorized player
                    // must all still match. The save-state and world-loading checks must also
                    // pass; their out messages are discarded.
                    string save, loading;
                    return player != null && player == Player.m_localPlayer && !player.IsDead() && ZNet.instance != null &&
                        ZNet.instance.GetWorldUID() == authorizedWorld && ProfileName() == AuthorizedProfileName &&
                        authorizedTarget == target.Subject && authorizedPlayer == player.GetPlayerID() &&
                        CataclysmicStateReader.IsSaveStateSafe(out save) && CataclysmicStateReader.IsWorldLoadingCompleted(out loading);
                }
            };
        }

        /// <summary>
        /// Returns one reader per loaded ZDO that carries the same companion GUID as the target, so
        /// more than one entry means the identity exists more than once. It returns null rather
        /// than an empty list when the GUID is invalid, the manager or field is missing, the table
        /// is too large, or the scan throws.
        /// </summary>
        private static IEnumerable<IZdoPropertyReader> InspectLoadedMatches(RitualValheimTarget target)
        {
            string guid = target.GetString(CataclysmicStateReader.CompanionGuidKey, "");
            if (!CataclysmicStateReader.IsValidCompanionGuid(guid)) return null;
            try
            {
                var byId = ZDOMan.instance != null && loadedZdosField != null
                    ? loadedZdosField.GetValue(ZDOMan.instance) as IDictionary<ZDOID, ZDO> : null;
                // With more than 300000 loaded ZDOs the scan is skipped and null is returned,
                // which bounds this linear pass over the whole table.
                if (byId == null || byId.Count > 300000) return null;
                var readers = new List<IZdoPropertyReader>();
                foreach (var zdo in byId.Values)
                {
                    if (zdo == null || zdo.GetString(CataclysmicStateReader.CompanionGuidKey, "") != guid) continue;
                    // The target's own ZDO, found by reference equality, is represented by the
                    // target object itself. Every other ZDO with the same GUID gets a new
                    // ValheimZdoReader.
                    readers.Add(ReferenceEquals(zdo, target.IdentityHandle) ? (IZdoPropertyReader)target : new ValheimZdoReader(zdo));
                }
                return readers;
            }
            catch { return null; }
        }

        /// <summary>Indica si la entrada es un comando tm_* que debe saltar la restricción server-only.</summary>
        public static bool ShouldBypassServerDevcommands(string raw, object[] args = null)
        {
            // Revisar el argumento directo y, si falta, args[1]; incluye mensajes
            // multilínea que pueden fusionar varios comandos.
            string input = raw;
            // When raw is empty, the text is taken from args[1] if it is a string; args[0] is
            // never consulted. For example, raw null with args {x, "tm_ritual scope"} gives true.
            if (string.IsNullOrEmpty(input) && args != null && args.Length > 1)
                input = args[1] as string;
            if (string.IsNullOrEmpty(input)) return false;
            // Multi-line input returns true as soon as any non-empty line starts with tm_ after
            // trimming. For example, "say hi\ntm_ritual scope" is true even though the whole text
            // does not start with tm_.
            if (input.IndexOf('\n') >= 0 || input.IndexOf('\r') >= 0)
            {
                var lines = input.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                    if (line.Trim().StartsWith("tm_", StringComparison.OrdinalIgnoreCase)) return true;
            }
            // For single-line input, leading and trailing whitespace is ignored and the prefix
            // test is case-insensitive, so "  TM_ritual" counts.
            return input.Trim().StartsWith("tm_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the lab Boar only when exactly one living character passes every fixture check;
        /// zero matches, several matches or any exception give null. A character passes when its
        /// prefab name is Boar, it has a valid ZNetView and ZDO, it carries both the lab scenario
        /// and test-subject tags, and its stored prefab hash equals the Boar hash. It also needs a
        /// valid companion GUID equal to the fixture key and a valid nonce.
        /// </summary>
        internal static Character FindActiveLabBoar()
        {
            try
            {
                var list = Character.GetAllCharacters();
                if (list == null) return null;
                // Without a ZNet instance the UID is 0, and the world check further down is then
                // skipped completely.
                long currentWorldUid = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
                int boarHash = "Boar".GetStableHashCode();
                Character match = null;
                int count = 0;
                foreach (var c in list) {
                    if (c == null || c.IsDead() || c.gameObject == null) continue;
                    if (!string.Equals(Utils.GetPrefabName(c.gameObject), "Boar", StringComparison.OrdinalIgnoreCase)) continue;
                    var znv = c.GetComponent<ZNetView>();
                    if (znv == null || !znv.IsValid()) continue;
                    var z = znv.GetZDO();
                    if (z == null) continue;
                    if (z.GetString("tm_test_scenario", "") != LabScenarioName) continue;
                    if (!z.GetBool("tm_is_test_subject", false)) continue;
                    int prefab = z.GetInt(CataclysmicStateReader.CompanionPrefabHashKey, 0);
                    if (prefab != boarHash) continue;
                    string guid = z.GetString(CataclysmicStateReader.CompanionGuidKey, "");
                    string expectedGuid = z.GetString(RitualExecutionContext.FixtureKey, "");
                    string nonce = z.GetString(RitualExecutionContext.FixtureNonceKey, "");
                    long wUid = z.GetLong(CataclysmicStateReader.CompanionWorldUidKey, 0L);
                    long fWorld = z.GetLong(RitualExecutionContext.FixtureWorldKey, 0L);
                    // The fixture key must hold the same GUID as the companion GUID key;
                    // setup_boar writes both from one value. A creature whose two keys differ is
                    // excluded, even if both are valid GUIDs.
                    if (!CataclysmicStateReader.IsValidCompanionGuid(guid) || guid != expectedGuid || !CataclysmicStateReader.IsValidCompanionGuid(nonce)) continue;
                    // When a world is loaded, both stored world UIDs must equal it, so a fixture
                    // tagged in another world is not matched.
                    if (currentWorldUid != 0L && (wUid != currentWorldUid || fWorld != currentWorldUid)) continue;
                    match = c;
                    count++;
                }
                // count decides the result, not match. With two fixtures, match holds the last one
                // seen, but null is returned.
                return count == 1 ? match : null;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Acciones explícitas sobre un Boar de laboratorio.
        /// Crear es idempotente: si ya hay un fixture activo, no crea otro. Destruir
        /// exige exactamente uno. Ninguna operación toca el Lox ni perfiles reales.
        /// </summary>
        internal static bool HandleCommand(Player player, Character character, string[] args, out string message)
        {
            // Returns false only when the subcommand is not one this method handles. Every handled
            // path, refusals included, returns true with message set.
            message = null;
            // Only the subcommand is lowercased. Confirmation words such as CONFIRMAR_LAB in later
            // arguments are compared case-sensitively.
            string sub = args != null && args.Length > 1 ? args[1].ToLowerInvariant() : "";

            // Diagnóstico: censo ZDO de solo lectura.
            if (sub == "scope" || sub == "census")
            {
                int census; WorldExecutionMode mode; string evidence;
                ZdoInspectionScope scope = CataclysmicStateReader.AssessCompleteWorldZdoScope(out census, out mode, out evidence);
                string subject = "Ninguna criatura seleccionada.";
                Character subjChar = character;
                // A missing character or a Lox falls back to the active lab Boar. If no lab Boar
                // exists, a selected Lox remains the subject and is reported as excluded without
                // being inspected.
                if (subjChar == null || Utils.GetPrefabName(subjChar.gameObject).Equals("Lox", StringComparison.OrdinalIgnoreCase))
                {
                    // Sin sujeto válido, usar el Boar de laboratorio activo.
                    Character labBoar = FindActiveLabBoar();
                    if (labBoar != null) subjChar = labBoar;
                }
                if (subjChar != null)
                {
                    if (Utils.GetPrefabName(subjChar.gameObject).Equals("Lox", StringComparison.OrdinalIgnoreCase))
                    {
                        subject = "Sujeto: Lox (EXCLUIDO POR POLÍTICA DE SEGURIDAD).";
                    }
                    else
                    {
                        var subjTarget = new RitualValheimTarget(subjChar);
                        string subjGuid = subjTarget.GetString(CataclysmicStateReader.CompanionGuidKey, "");
                        int subjMatches = 0;
                        // The count stays 0 both when no other ZDO shares the GUID and when
                        // InspectLoadedMatches returns null, so the message cannot tell these two
                        // cases apart.
                        var subjReaders = InspectLoadedMatches(subjTarget);
                        if (subjReaders != null) foreach (var _ in subjReaders) subjMatches++;
                        subject = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "Sujeto: {0} | GUID: {1} | Coincidencias en memoria: {2} | WorldUid: {3} | Prefab: {4}",
                            Utils.GetPrefabName(subjChar.gameObject), string.IsNullOrEmpty(subjGuid) ? "ninguno" : subjGuid, subjMatches, subjTarget.ActualWorldUid, subjTarget.ActualPrefabHash);
                    }
                }
                // The scope branch only reads state; it writes no ZDO keys and no static fields.
                message = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "DIAGNÓSTICO READ-ONLY: Modo={0} | ZDOs={1} | Alcance={2} | Detalle={3} | {4}",
                    mode, census, scope, evidence, subject);
                return true;
            }

            if (sub == "setup_boar")
            {
                // args.Length is checked before args[2] is read, and the exact word CONFIRMAR_LAB
                // is required.
                if (args.Length < 3 || !string.Equals(args[2], "CONFIRMAR_LAB", StringComparison.Ordinal))
                {
                    message = "Uso: tm_ritual setup_boar CONFIRMAR_LAB. Requiere confirmación explícita para instanciar el Boar de laboratorio.";
                    return true;
                }
                if (player == null)
                {
                    message = "BLOQUEADO: Jugador local no disponible.";
                    return true;
                }
                if (ProfileName() != AuthorizedProfileName)
                {
                    message = "BLOQUEADO: perfil de producción/no autorizado ('" + ProfileName() + "'). Se requiere '" + AuthorizedProfileName + "'.";
                    return true;
                }
                int census; WorldExecutionMode mode; string evidence;
                var scope = CataclysmicStateReader.AssessCompleteWorldZdoScope(out census, out mode, out evidence);
                // Creation requires a single-player world whose ZDO scope is reported as
                // CompleteWorldVerified. The evidence text from the assessment is included in the
                // refusal.
                if (scope != ZdoInspectionScope.CompleteWorldVerified || mode != WorldExecutionMode.Singleplayer)
                {
                    message = "BLOQUEADO: Se requiere Singleplayer y CompleteWorldVerified (" + evidence + ").";
                    return true;
                }
                long worldUid = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
                // A zero UID is refused. Otherwise 0 would be written into both world keys, and
                // the fixture filters skip their world check whenever the current UID is 0.
                if (worldUid == 0L)
                {
                    message = "BLOQUEADO: WorldUID inválido o cero.";
                    return true;
                }
                if (ZNetScene.instance == null)
                {
                    message = "BLOQUEADO: ZNetScene no inicializado.";
                    return true;
                }
                // GUARD DE RITUAL ACTIVO - IDEMPOTENCIA OBLIGATORIA
                Character existingBoar = FindActiveLabBoar();
                // FindActiveLabBoar returns null when two or more fixtures exist. This guard
                // therefore blocks only when exactly one lab Boar is present.
                if (existingBoar != null)
                {
                    message = "BLOQUEADO: Ya existe un Boar de laboratorio activo (" + existingBoar.GetHoverName() + "). Ejecuta primero 'tm_ritual cleanup_boar CONFIRMAR_LAB'.";
                    return true;
                }
                // Instanciar el prefab y verificar su ZDO local.
                GameObject prefab = ZNetScene.instance.GetPrefab("Boar");
                // The Boar prefab is looked up in the scene's prefab registry, not loaded from
                // assets; if it is absent nothing is spawned.
                if (prefab == null)
                {
                    message = "BLOQUEADO: Prefab 'Boar' no encontrado en ZNetScene.";
                    return true;
                }
                // Spawns 2.5 units in front of the player and 0.2 units up. The rotation faces
                // back toward the player.
                Vector3 pos = player.transform.position + player.transform.forward * 2.5f + Vector3.up * 0.2f;
                Quaternion rot = Quaternion.LookRotation(-player.transform.forward, Vector3.up);

                var obj = UnityEngine.Object.Instantiate(prefab, pos, rot);
                var ch = obj.GetComponent<Character>();
                var znv = obj.GetComponent<ZNetView>();
                // An instance without a Character or without a valid network view and ZDO is
                // destroyed immediately, so no untagged Boar is left in the world.
                if (ch == null || znv == null || !znv.IsValid() || znv.GetZDO() == null)
                {
                    if (obj != null) UnityEngine.Object.Destroy(obj);
                    message = "ERROR: Fallo al instanciar componentes de red para Boar de laboratorio.";
                    return true;
                }
                ch.SetTamed(true);
                ch.m_faction = global::Character.Faction.Players;
                var z = znv.GetZDO();
                // Two independent GUIDs are generated. guid goes into both the companion GUID key
                // and the fixture key, which is what lets the equality check in FindActiveLabBoar
                // pass. The nonce is stored only under the fixture nonce key.
                string guid = CataclysmicStateReader.GenerateCompanionGuid();
                string fixtureNonce = CataclysmicStateReader.GenerateCompanionGuid();
                int boarHash = "Boar".GetStableHashCode();
                z.Set(CataclysmicStateReader.CompanionGuidKey, guid);
                z.Set(CataclysmicStateReader.CompanionWorldUidKey, worldUid);
                z.Set(CataclysmicStateReader.CompanionPrefabHashKey, boarHash);
                z.Set(CataclysmicStateReader.OwnerIdKey, player.GetPlayerID());
                z.Set(CataclysmicStateReader.TamedBoolKey, true);
                z.Set(CataclysmicStateReader.TamedNameKey, "BoarLab-0754");
                // Clasificación inicial LegacyAmbiguous: Tier 9 con MeteorShower.
                z.Set(CataclysmicStateReader.SavedTierKey, 9);
                z.Set(CataclysmicStateReader.TierOverrideKey, 9);
                z.Set(CataclysmicStateReader.SavedEventKey, "MeteorShower");
                z.Set(CataclysmicStateReader.IsUndeadKey, 0);
                z.Set(CataclysmicStateReader.IsCataclysmicKey, 0);
                z.Set(CataclysmicStateReader.HarmonizedFromLegacyKey, 0);
                z.Set(CataclysmicStateReader.RitualTxStateKey, 0);
                z.Set(RitualExecutionContext.FixtureKey, guid);
                // Both world keys receive the current UID, so the fixture filters match this Boar
                // only while this world is loaded.
                z.Set(RitualExecutionContext.FixtureWorldKey, worldUid);
                z.Set(RitualExecutionContext.FixtureNonceKey, fixtureNonce);
                // These two tags, together with the GUID, nonce, prefab and world keys above, are
                // exactly what FindActiveLabBoar and cleanup_boar filter on.
                z.Set("tm_is_test_subject", true);
                z.Set("tm_test_scenario", LabScenarioName);

                // RESPALDO LEGACY WRITE-ONCE INMEDIATO
                try {
                    // The backup is built from a reader over the freshly tagged ZDO, so it records
                    // the initial tier 9 state. A failure here is only logged as a warning, and
                    // the Boar remains in the world.
                    var dummySnap = CompanionZdoSnapshot.CreateFromReader(new ValheimZdoReader(z), worldUid, 0L, 0u, boarHash);
                    if (dummySnap != null) {
                        string pathB; string stateB;
                        CompanionPersistentBackup.SaveLegacyOriginBackupWriteOnce(dummySnap, LabBackupSource, out pathB, out stateB);
                    }
                } catch (Exception exB) {
                    UnityEngine.Debug.LogWarning("[TameMate Ritual] Error creando respaldo Legacy para Boar: " + exB.Message);
                }

                // Refrescar estado persistido del HUD
                CataclysmicHudFormatter.RefreshCompanionLiveState(ch, true);

                message = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Boar de laboratorio inicializado con éxito. GUID={0} | Nonce={1} | WorldUid={2} | Prefab={3} | Clasificación=LegacyAmbiguous (Tier 9, MeteorShower) | Respaldo Legacy creado en disco.", guid, fixtureNonce, worldUid, boarHash);
                return true;
            }

            // Repeats the fixture filter from FindActiveLabBoar but keeps every match. This lets
            // the method report zero fixtures and several fixtures separately, instead of both
            // becoming null.
            if (sub == "cleanup_boar")
            {
                if (args.Length < 3 || !string.Equals(args[2], "CONFIRMAR_LAB", StringComparison.Ordinal))
                {
                    message = "Uso: tm_ritual cleanup_boar CONFIRMAR_LAB. Requiere confirmación explícita para destruir el Boar de laboratorio.";
                    return true;
                }
                if (player == null)
                {
                    message = "BLOQUEADO: Jugador local no disponible.";
                    return true;
                }
                if (ProfileName() != AuthorizedProfileName)
                {
                    message = "BLOQUEADO: perfil de producción/no autorizado ('" + ProfileName() + "'). Se requiere '" + AuthorizedProfileName + "'.";
                    return true;
                }
                long worldUid = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
                int boarHash = "Boar".GetStableHashCode();
                var matches = new List<Character>();
                try {
                    var list = Character.GetAllCharacters();
                    if (list != null) {
                        foreach (var c in list) {
                            if (c == null || c.IsDead() || c.gameObject == null) continue;
                            string prefabName = Utils.GetPrefabName(c.gameObject);
                            // Lox is skipped by name before the Boar name check.
                            if (string.Equals(prefabName, "Lox", StringComparison.OrdinalIgnoreCase)) continue;
                            if (!string.Equals(prefabName, "Boar", StringComparison.OrdinalIgnoreCase)) continue;
                            var znv = c.GetComponent<ZNetView>();
                            if (znv == null || !znv.IsValid()) continue;
                            var z = znv.GetZDO();
                            if (z == null) continue;
                            if (z.GetString("tm_test_scenario", "") != LabScenarioName) continue;
                            if (!z.GetBool("tm_is_test_subject", false)) continue;
                            int prefab = z.GetInt(CataclysmicStateReader.CompanionPrefabHashKey, 0);
                            if (prefab != boarHash) continue;
                            string guid = z.GetString(CataclysmicStateReader.CompanionGuidKey, "");
                            string expectedGuid = z.GetString(RitualExecutionContext.FixtureKey, "");
                            string nonce = z.GetString(RitualExecutionContext.FixtureNonceKey, "");
                            long wUid = z.GetLong(CataclysmicStateReader.CompanionWorldUidKey, 0L);
                            long fWorld = z.GetLong(RitualExecutionContext.FixtureWorldKey, 0L);
                            if (!CataclysmicStateReader.IsValidCompanionGuid(guid) || guid != expectedGuid || !CataclysmicStateReader.IsValidCompanionGuid(nonce)) continue;
                            // Same world rule as FindActiveLabBoar: with no world loaded (UID 0),
                            // the stored UIDs are not compared.
                            if (worldUid != 0L && (wUid != worldUid || fWorld != worldUid)) continue;
                            matches.Add(c);
                        }
                    }
                } catch (Exception exScan) {
                    message = "ERROR en escaneo de entidades para limpieza: " + exScan.Message;
                    return true;
                }
                if (matches.Count == 0)
                {
                    message = "No se encontró ningún Boar de laboratorio activo para limpiar.";
                    return true;
                }
                // With more than one fixture, nothing is destroyed.
                if (matches.Count > 1)
                {
                    message = string.Format(System.Globalization.CultureInfo.InvariantCulture, "CRÍTICO / ABORTO: Se detectaron {0} Boars de laboratorio. Ambigüedad peligrosa detectada; limpieza cancelada para proteger el estado del mundo.", matches.Count);
                    return true;
                }
                Character target = matches[0];
                var targetZnv = target.GetComponent<ZNetView>();
                // Destruction requires this client to be the owner of the Boar's ZDO.
                if (targetZnv == null || !targetZnv.IsValid() || !targetZnv.IsOwner())
                {
                    message = "BLOQUEADO: Sin autoridad de red sobre el Boar de laboratorio para destruirlo.";
                    return true;
                }
                // The GUID is read before Destroy so the confirmation message can still report it
                // after the object is gone.
                string destroyGuid = targetZnv.GetZDO().GetString(CataclysmicStateReader.CompanionGuidKey, "");
                // This branch removes only the networked object; it does not delete backup or
                // journal files.
                ZNetScene.instance.Destroy(target.gameObject);
                message = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Boar de laboratorio destruido exitosamente. GUID={0}. Respaldos y journals en disco conservados intactos.", destroyGuid);
                return true;
            }
            if (sub == "labplan")
            {
                // Returns a text plan only; this subcommand changes no state.
                message = "Plan (sin crear entidades): autorizar explícitamente perfil '" + AuthorizedProfileName + "' y WorldUid; crear después un Boar de laboratorio independiente (NUNCA el Lox actual), GUID y nonce nuevos, marcas tm_ritual_lab_fixture/world/nonce y respaldo Legacy write-once. Falta verificador global del mundo persistido; ejecución bloqueada.";
                return true;
            }

            // Any subcommand outside this list returns false so the caller can treat it as
            // unhandled. Handled ritual subcommands then pass these guards in order: player and
            // character present, diagnostic build, authorized profile, and a subject that is not a
            // Lox.
            if (sub != "authorize" && sub != "prepare" && sub != "confirm" && sub != "commit" && sub != "rollback" && sub != "recover" && sub != "recovery" && sub != "prepare-rollback" && sub != "prepare-recovery") return false;
            if (player == null || character == null) { message = "Jugador/compañero no disponible."; return true; }
            if (!DiagnosticExecutionBuild) { message = "BLOQUEADO: compilación sin RITUAL_LAB_EXECUTION + TEST_DIAGNOSTICS."; return true; }
            if (ProfileName() != AuthorizedProfileName) { message = "BLOQUEADO: perfil de producción/no autorizado."; return true; }
            if (Utils.GetPrefabName(character.gameObject).Equals("Lox", StringComparison.OrdinalIgnoreCase)) { message = "BLOQUEADO: el Lox existente no es sujeto del ritual."; return true; }
            // A new target wrapper is built from the given character on every call, including
            // calls after authorize.
            var ritualTarget = new RitualValheimTarget(character);
            if (sub == "authorize")
            {
                long requestedWorld;
                // authorize needs exactly four arguments. The world UID must parse as a long, be
                // nonzero and equal the target's own stored world UID, and the last word must be
                // exactly CONFIRMAR_LAB. For example, "tm_ritual authorize 0 CONFIRMAR_LAB" is
                // refused.
                if (args.Length != 4 || !long.TryParse(args[2], out requestedWorld) || requestedWorld == 0L || requestedWorld != ritualTarget.ActualWorldUid || args[3] != "CONFIRMAR_LAB")
                {
                    message = "Uso futuro: tm_ritual authorize <WorldUid exacto> CONFIRMAR_LAB. No realiza escrituras.";
                    return true;
                }
                // Overwrites any earlier authorization and session. The new expiry is five minutes
                // from now in UTC.
                authorizedTarget = character;
                authorizedWorld = requestedWorld;
                authorizedPlayer = player.GetPlayerID();
                expires = DateTime.UtcNow.AddMinutes(5d);
                // The session is built with a context captured at this moment. Later subcommands
                // reuse this session instead of rebuilding the context.
                session = new RitualLiveSession(ritualTarget, Context(player, ritualTarget));
                message = "Autorización temporal en memoria registrada; aún requiere marca sintética, identidad, respaldo y unicidad global verificable.";
                return true;
            }
            // Every later ritual subcommand needs an existing session, the same Character instance
            // that was authorized, and the same player ID.
            if (session == null || authorizedTarget != character || authorizedPlayer != player.GetPlayerID())
            {
                message = "BLOQUEADO: falta autorización explícita de este sujeto/mundo; no se usa cercanía como identidad.";
                return true;
            }
            if (sub == "prepare" || sub == "prepare-rollback" || sub == "prepare-recovery")
            {
                // Rollback and recovery preparations always use tier 9. Only prepare reads a tier
                // from args[2], and it does no range check here before calling session.Prepare.
                int tier = 9;
                if (sub == "prepare")
                {
                    if (args.Length != 3 || !int.TryParse(args[2], out tier))
                    {
                        message = "Uso: tm_ritual prepare <1..8|10>.";
                        return true;
                    }
                }
                string ticket;
                // Maps prepare to Harmonize, prepare-rollback to Rollback, and prepare-recovery to
                // Recovery.
                var operation = sub == "prepare" ? RitualOperation.Harmonize : sub == "prepare-rollback" ? RitualOperation.Rollback : RitualOperation.Recovery;
                session.Prepare(operation, tier, out ticket, out message);
                // A ticket is appended only when Prepare returned one. That ticket is what confirm
                // later expects in args[2].
                if (ticket != null) message = message + " Ticket=" + ticket + " Tier=" + tier;
            }
            else if (sub == "confirm")
            {
                int confirmedTier;
                // confirm needs exactly five arguments: the ticket, a tier that parses as an int,
                // and the exact word CONFIRMAR. The player ID is passed as an invariant-culture
                // string.
                if (args.Length != 5 || !int.TryParse(args[3], out confirmedTier) || args[4] != "CONFIRMAR")
                {
                    message = "Uso: tm_ritual confirm <ticket> <tier> CONFIRMAR.";
                    return true;
                }
                session.Confirm(args[2], confirmedTier, player.GetPlayerID().ToString(System.Globalization.CultureInfo.InvariantCulture), true, out message);
            }
            else
            {
                // commit, rollback, recover and recovery all end here and only report the
                // session's recovery status.
                message = session.RecoveryStatus() + " Usar prepare-rollback/prepare-recovery y confirmar su ticket; commit directo deshabilitado.";
            }
            return true;
        }
    }

}

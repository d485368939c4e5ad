using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using TameMate.SoldaVia;
using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// Adaptador de compatibilidad defensivo para la mod de terceros BossAdd v1.2.4.
    /// Detecta la mod (plugin BepInEx cargado o archivo de configuración presente), lee su configuración de Bonemass
    /// y parchea ZNetScene.RemoveObjects, Player.UpdateTeleport y Game.UpdateRespawn para retirar ZDOs inválidos
    /// y purgar ZDOs huérfanos de 'vfx_corpse_destruction_large' que bloquean la carga de sectores.
    /// </summary>
    public static class BossAddAdapter
    {
        // ====================================================================
        // 1. ESTRUCTURA DE DETECCIÓN OPTIMIZADA
        // ====================================================================

        /// <summary>Identificador explícito de plugin BepInEx de BossAdd.</summary>
        public const string BossAddPluginGuid = "bossadd";

        /// <summary>Nombre exacto del archivo de configuración de BossAdd.</summary>
        private const string ConfigFileName = "bossadd.cfg";

        /// <summary>Nombre del prefab de efecto gestionado por el adaptador.</summary>
        public const string AuthorizedPrefabName = "vfx_corpse_destruction_large";

        /// <summary>Hash de prefab comparado con los ZDOs para identificar el efecto gestionado.</summary>
        public const int AuthorizedPrefabHash = 1848449852;

        /// <summary>Número mínimo de observaciones consecutivas estancadas para considerar un ZDO huérfano y purgarlo de forma segura.</summary>
        public const int RequiredConsecutiveSamples = 3;

        /// <summary>RAM cache.True if the plugin is loaded, False if not, or null if we haven't checked yet.</summary>
        private static bool? s_isPluginLoadedCached = null;

        /// <summary>Ruta de prueba privada opcional inyectable dinámicamente para evitar llamadas reales directas a Paths.ConfigPath durante pruebas unitarias.</summary>
        private static string s_customConfigPath = null;

        /// <summary>Registrador opcional del adaptador para logs de diagnóstico profundos.</summary>
        private static ManualLogSource s_logger = null;

        /// <summary>Verifica si el adaptador se ha instalado quirúrgicamente.</summary>
        private static bool s_isInstalled = false;

        /// <summary>Diccionario de observaciones sucesivas de ZDOs sospechosos de estancamiento. Mapea ZDOID -> conteo.</summary>
        private static readonly Dictionary<ZDOID, int> s_stagnantObservations = new Dictionary<ZDOID, int>();

        /// <summary>Diccionario que almacena el tiempo de primera observación de cada ZDO sospechoso.</summary>
        private static readonly Dictionary<ZDOID, float> s_firstObservedTime = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Indica si los parches del adaptador están instalados.
        /// </summary>
        public static bool IsInstalled => s_isInstalled;
        /// <summary>
        /// Permite fijar una ruta de configuración alternativa en las pruebas unitarias.
        /// </summary>
        public static void SetCustomConfigPathForTesting(string path)
        {
            s_customConfigPath = path;
        }

        /// <summary>Permite simular la carga/descarga del plugin en las pruebas unitarias independientemente del entorno.</summary>
        public static void SetPluginLoadedForTesting(bool? loaded)
        {
            s_isPluginLoadedCached = loaded;
        }

        /// <summary>Verifica si BossAdd está disponible (mediante deteccion por plugin BepInEx cargado u origen de archivo fisico).</summary>
        public static bool IsAvailable => IsPluginLoaded || IsConfigFileAvailable;

        /// <summary>Verifica si el plugin BossAdd está cargado en memoria. Resolvemos identidad oficial BepInEx al guid exacto: 'bossadd', y respaldamos por posible fusion con ensamblado 'bossadd.merged'.</summary>
        public static bool IsPluginLoaded
        {
            get
            {
                // The cached answer, true or false, is reused until ResetCache or
                // SetPluginLoadedForTesting clears or replaces it. So the version warning below is
                // logged at most once per reset, and every patch pays the detection cost only on
                // its first call.
                if (s_isPluginLoadedCached.HasValue)
                {
                    return s_isPluginLoadedCached.Value;
                }

                try
                {
                    // PluginInfos is keyed by plugin GUID, so this only finds a plugin registered
                    // exactly as "bossadd".
                    if (Chainloader.PluginInfos != null && Chainloader.PluginInfos.TryGetValue(BossAddPluginGuid, out PluginInfo pluginInfo))
                    {
                        if (pluginInfo != null && pluginInfo.Metadata != null && pluginInfo.Metadata.Version != null)
                        {
                            // Only exactly 1.2.4 is accepted here. Any other version caches false,
                            // and every patch and purge in this class then stays inactive.
                            if (pluginInfo.Metadata.Version.Major == 1 && pluginInfo.Metadata.Version.Minor == 2 && pluginInfo.Metadata.Version.Build == 4)
                            {
                                s_isPluginLoadedCached = true;
                                return true;
                            }

                            if (s_logger != null)
                            {
                                s_logger.LogWarning($"[TameMate BossAddAdapter] BossAdd versión {pluginInfo.Metadata.Version} detectada. Compatibilidad validada exclusivamente para versión 1.2.4; adaptador inactivo.");
                            }

                            s_isPluginLoadedCached = false;
                            return false;
                        }
                        else
                        {
                            // A registered plugin without metadata or version is cached as false,
                            // and the assembly scan below is skipped for it.
                            s_isPluginLoadedCached = false;
                            return false;
                        }
                    }
                }
                catch { }

                // Búsqueda secundaria por ensamblado cargado
                try
                {
                    // Reached only when the GUID is not registered or the lookup threw. The match
                    // here is looser: a null assembly version or any 1.2 build counts as loaded.
                    Assembly[] loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
                    for (int i = 0; i < loadedAssemblies.Length; i++)
                    {
                        string name = loadedAssemblies[i].GetName().Name;
                        if (string.Equals(name, BossAddPluginGuid, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(name, "bossadd.merged", StringComparison.OrdinalIgnoreCase))
                        {
                            Version asmVersion = loadedAssemblies[i].GetName().Version;
                            if (asmVersion == null || (asmVersion.Major == 1 && asmVersion.Minor == 2))
                            {
                                s_isPluginLoadedCached = true;
                                return true;
                            }
                        }
                    }
                }
                catch { }

                // Both searches failed, and false is cached so later calls do not rescan the
                // assemblies.
                s_isPluginLoadedCached = false;
                return false;
            }
        }

        /// <summary>Verifica si el archivo de configuración bossadd.cfg existe físicamente en disco.</summary>
        public static bool IsConfigFileAvailable
        {
            get
            {
                // An empty resolved path counts as unavailable without touching the disk.
                string resolvedPath = ResolveConfigFilePath();
                return !string.IsNullOrEmpty(resolvedPath) && File.Exists(resolvedPath);
            }
        }

        /// <summary>
        /// Resuelve la ruta real del archivo de configuración de BossAdd usando BepInEx.Paths, con una ruta de perfil fija como respaldo.
        /// </summary>
        public static string ResolveConfigFilePath()
        {
            // A test path wins even when no file exists there; callers then see the config as
            // unavailable.
            if (!string.IsNullOrEmpty(s_customConfigPath))
            {
                return s_customConfigPath;
            }

            try
            {
                string configPathBase = Paths.ConfigPath;
                if (!string.IsNullOrEmpty(configPathBase))
                {
                    string directPath = Path.Combine(configPathBase, ConfigFileName);
                    if (File.Exists(directPath))
                    {
                        return directPath;
                    }
                }
            }
            catch { }

            // Ruta estándar y fija del perfil activo del usuario como respaldo de compatibilidad
            string profileConfigBase = "C:\\Users\\Solrerex\\AppData\\Roaming\\Thunderstore Mod Manager\\DataFolder\\Valheim\\profiles\\Valheim Supreme\\BepInEx\\config";
            if (Directory.Exists(profileConfigBase))
            {
                string fallbackPath = Path.Combine(profileConfigBase, ConfigFileName);
                if (File.Exists(fallbackPath))
                {
                    return fallbackPath;
                }
            }

            // Empty means neither location holds the file, and every caller treats empty as
            // unavailable.
            return string.Empty;
        }

        /// <summary>Obtiene un snapshot de solo lectura de la configuración efectiva leída actualmente desde el archivo en disco.</summary>
        public static BossAddSnapshot CaptureCurrentState()
        {
            BossAddSnapshot snapshot = BossAddSnapshot.CreateDefault();
            string effectivePath = ResolveConfigFilePath();
            snapshot.ConfigPath = effectivePath;
            // Without a file the snapshot keeps its defaults, and availability depends only on
            // plugin detection.
            if (string.IsNullOrEmpty(effectivePath) || !File.Exists(effectivePath))
            {
                snapshot.IsAvailable = IsPluginLoaded;
                return snapshot;
            }

            snapshot.IsAvailable = true;
            try
            {
                // Parsing rules: lines are trimmed, lines starting with '#' are skipped, and
                // "[name]" switches the section. Only keys in the Bonemass section are read,
                // compared case-insensitively. A repeated key overwrites the earlier value.
                string[] lines = File.ReadAllLines(effectivePath);
                string currentSection = string.Empty;

                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();
                    if (string.IsNullOrEmpty(line) || line.StartsWith("#")) continue;

                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        currentSection = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }

                    int eqIndex = line.IndexOf('=');
                    // The split is at the first '=', so a value may itself contain '='. A line
                    // starting with '=' is ignored.
                    if (eqIndex > 0)
                    {
                        string key = line.Substring(0, eqIndex).Trim();
                        string val = line.Substring(eqIndex + 1).Trim();

                        if (string.Equals(currentSection, "Bonemass", StringComparison.OrdinalIgnoreCase))
                        {
                            if (string.Equals(key, "(Boss Stat) HealthMultiplier", StringComparison.OrdinalIgnoreCase))
                            {
                                // The invariant culture makes "1.5" parse the same under every
                                // system locale. A value that fails to parse keeps the default.
                                if (float.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out float parsedVal))
                                    snapshot.BonemassHealthMultiplier = parsedVal;
                            }
                            else if (string.Equals(key, "(Boss Stat) MoveSpeedMultiplier", StringComparison.OrdinalIgnoreCase))
                            {
                                if (float.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out float parsedVal))
                                    snapshot.BonemassMoveSpeedMultiplier = parsedVal;
                            }
                            else if (string.Equals(key, "(Boss Stat) AttackSpeedMultiplier", StringComparison.OrdinalIgnoreCase))
                            {
                                if (float.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out float parsedVal))
                                    snapshot.BonemassAttackSpeedMultiplier = parsedVal;
                            }
                            else if (string.Equals(key, "(Summon) Enabled", StringComparison.OrdinalIgnoreCase))
                            {
                                // Any value other than "true", in any case, yields false,
                                // including typos such as "yes".
                                snapshot.SummonMechanicEnabled = string.Equals(val, "true", StringComparison.OrdinalIgnoreCase);
                            }
                        }
                    }
                }
            }
            catch { }

            // If reading fails partway, values parsed before the failure are kept and IsAvailable
            // stays true.
            return snapshot;
        }

        /// <summary>Limpia la memoria caché del estado de detección del plugin.</summary>
        public static void ResetCache()
        {
            // Only plugin detection is reset. The stagnation counters are cleared only by
            // Uninstall or when a scanned area becomes ready.
            s_isPluginLoadedCached = null;
        }

        // ====================================================================
        // 2. INSTALACION Y DESINSTALACION SEGURA DE PARCHES DE HARMONY
        // ====================================================================
        /// <summary>Instala los parches de Harmony para la limpieza de ZDOs de escena y la transición de Player/Game.</summary>
        public static void Install(Harmony harmony, ManualLogSource logger)
        {
            // A second Install is ignored and keeps the logger from the first call. A null Harmony
            // instance leaves the adapter not installed.
            if (s_isInstalled || harmony == null) return;
            s_logger = logger;

            try
            {
                // 1. Parchear ZNetScene.RemoveObjects con Prioridad Primera (First/800)
                MethodInfo targetRemove = typeof(ZNetScene).GetMethod("RemoveObjects", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // A method not found by this name is skipped silently. The adapter still counts as
                // installed with the remaining patches.
                if (targetRemove != null)
                {
                    MethodInfo prefixRemove = typeof(BossAddAdapter).GetMethod("RemoveObjectsPrefix", BindingFlags.Static | BindingFlags.NonPublic);
                    // Priority.First makes this prefix run ahead of other prefixes on
                    // RemoveObjects, so they never see the entries it removes.
                    harmony.Patch(targetRemove, prefix: new HarmonyMethod(prefixRemove, Priority.First));
                }

                // 2. Parchear Player.UpdateTeleport para purgar efectos huérfanos en el destino del teletransporte
                MethodInfo targetTeleport = typeof(Player).GetMethod("UpdateTeleport", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (targetTeleport != null)
                {
                    MethodInfo postfixTeleport = typeof(BossAddAdapter).GetMethod("UpdateTeleportPostfix", BindingFlags.Static | BindingFlags.NonPublic);
                    harmony.Patch(targetTeleport, postfix: new HarmonyMethod(postfixTeleport));
                }

                // 3. Parchear Game.UpdateRespawn para purgar efectos huérfanos en el punto de reaparición
                MethodInfo targetRespawn = typeof(Game).GetMethod("UpdateRespawn", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (targetRespawn != null)
                {
                    MethodInfo postfixRespawn = typeof(BossAddAdapter).GetMethod("UpdateRespawnPostfix", BindingFlags.Static | BindingFlags.NonPublic);
                    harmony.Patch(targetRespawn, postfix: new HarmonyMethod(postfixRespawn));
                }

                // Set only if no Patch call threw. Patches applied before an exception remain in
                // place.
                s_isInstalled = true;
                if (s_logger != null) s_logger.LogInfo("BossAddAdapter: salvaguardas de limpieza de escena y recuperación de VFX instaladas con éxito.");
            }
            catch (Exception ex)
            {
                if (s_logger != null) s_logger.LogError($"Fallo al instalar BossAddAdapter: {ex}");
            }
        }

        /// <summary>Marca el adaptador como desinstalado y limpia su estado en memoria.</summary>
        public static void Uninstall()
        {
            // The Harmony patches stay applied. The patch methods check IsPluginLoaded, not this
            // flag, and run on with logging silenced because s_logger is now null.
            s_isInstalled = false;
            s_logger = null;
            s_stagnantObservations.Clear();
            s_firstObservedTime.Clear();
        }

        // ====================================================================
        // 3. LOGICA DE PARCHEOS
        // ====================================================================

        /// <summary>Prefijo estático de prioridad alta para ZNetScene.RemoveObjects. Retira de las instancias los ZDOs cuya vista ya no es válida
        /// y destruye en el servidor los del efecto gestionado.</summary>
        private static void RemoveObjectsPrefix(ZNetScene __instance)
        {
            if (!IsPluginLoaded || __instance == null) return;

            // Accedemos a ZNetScene.m_instances vía reflexión
            FieldInfo instancesField = typeof(ZNetScene).GetField("m_instances", BindingFlags.NonPublic | BindingFlags.Instance);
            if (instancesField == null) return;

            Dictionary<ZDO, ZNetView> instances = instancesField.GetValue(__instance) as Dictionary<ZDO, ZNetView>;
            if (instances == null || instances.Count == 0) return;

            List<ZDO> invalidZDOs = null;
            // Invalid entries are collected first and removed afterwards, since removing from a
            // Dictionary during foreach throws InvalidOperationException.
            foreach (KeyValuePair<ZDO, ZNetView> kvp in instances)
            {
                if (kvp.Value == null || kvp.Value.GetZDO() == null)
                {
                    if (invalidZDOs == null) invalidZDOs = new List<ZDO>();
                    invalidZDOs.Add(kvp.Key);
                }
            }

            if (invalidZDOs != null && invalidZDOs.Count > 0)
            {
                bool isServer = ZNet.instance != null && ZNet.instance.IsServer();
                int purgedCount = 0;
                for (int i = 0; i < invalidZDOs.Count; i++)
                {
                    ZDO z = invalidZDOs[i];
                    // Removed from m_instances before the original RemoveObjects runs, so that
                    // method never processes these entries.
                    instances.Remove(z);
                    int prefabHash = z.GetPrefab();
                    if (prefabHash == AuthorizedPrefabHash)
                    {
                        // Only the server destroys the ZDO. It first assigns the ZDO to this
                        // session, then calls DestroyZDO.
                        if (isServer && ZDOMan.instance != null)
                        {
                            z.SetOwner(ZDOMan.GetSessionID());
                            ZDOMan.instance.DestroyZDO(z);
                            purgedCount++;
                        }
                        else
                        {
                            // A client only resets Created and leaves the ZDO in ZDOMan.
                            z.Created = false;
                        }
                    }
                    else
                    {
                        // Los ZDOs que no son del efecto gestionado solo se marcan como no creados
                        z.Created = false;
                    }
                }

                // Only server-side destructions are counted. Created resets are never logged.
                if (purgedCount > 0 && s_logger != null)
                {
                    s_logger.LogInfo($"[TameMate BossAddAdapter] Prevenido fallo en RemoveObjects: {purgedCount} ZDO(s) de efectos efímeros purgados limpiamente.");
                }
            }
        }


        /// <summary>Postfijo de Player.UpdateTeleport. Purga ZDOs huérfanos del efecto gestionado en el área de destino mientras el teletransporte espera la carga del sector.</summary>
        private static void UpdateTeleportPostfix(Player __instance, float dt)
        {
            if (!IsPluginLoaded || __instance == null) return;

            // Accedemos a los campos de instancia de Player por reflexión
            FieldInfo teleportingField = typeof(Player).GetField("m_teleporting", BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo teleportTimerField = typeof(Player).GetField("m_teleportTimer", BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo teleportTargetPosField = typeof(Player).GetField("m_teleportTargetPos", BindingFlags.NonPublic | BindingFlags.Instance);

            if (teleportingField == null || teleportTimerField == null || teleportTargetPosField == null) return;

            // The casts assume the fields are bool, float and Vector3; any other field type throws
            // here, inside the patched game method.
            bool isTeleporting = (bool)teleportingField.GetValue(__instance);
            if (!isTeleporting) return;

            float timer = (float)teleportTimerField.GetValue(__instance);

            // Solo actuamos cuando el teletransporte lleva al menos 3s en curso
            if (timer < 3f) return;

            // At timer 2.9 nothing runs. From 3.0 on, the scan runs on every call during the wait,
            // and each call counts as one stagnation observation.
            Vector3 targetPos = (Vector3)teleportTargetPosField.GetValue(__instance);
            RecoverOrphanedVFXInTargetArea(targetPos);
        }

        /// <summary>Postfijo de Game.UpdateRespawn. Purga ZDOs huérfanos del efecto gestionado en el punto de reaparición mientras se espera el respawn.</summary>
        private static void UpdateRespawnPostfix(Game __instance, float dt)
        {
            if (!IsPluginLoaded || __instance == null) return;

            // Accedemos a los campos de instancia de Game por reflexión
            FieldInfo requestRespawnField = typeof(Game).GetField("m_requestRespawn", BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo respawnWaitField = typeof(Game).GetField("m_respawnWait", BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo playerProfileField = typeof(Game).GetField("m_playerProfile", BindingFlags.NonPublic | BindingFlags.Instance);

            if (requestRespawnField == null || respawnWaitField == null) return;

            bool requestRespawn = (bool)requestRespawnField.GetValue(__instance);
            if (!requestRespawn) return;

            float respawnWait = (float)respawnWaitField.GetValue(__instance);

            // Solo actuamos cuando la espera de respawn alcanza al menos 3s
            if (respawnWait < 3f) return;

            // Stays at the origin when there is no custom spawn point and no start location can be
            // asked for, so the scan then covers the zone containing (0, 0, 0).
            Vector3 spawnPoint = Vector3.zero;
            // m_playerProfile is optional. Without it the start location is used.
            PlayerProfile profile = playerProfileField != null ? playerProfileField.GetValue(__instance) as PlayerProfile : null;
            if (profile != null && profile.HaveCustomSpawnPoint())
            {
                spawnPoint = profile.GetCustomSpawnPoint();
            }
            else if (ZoneSystem.instance != null && !string.IsNullOrEmpty(__instance.m_StartLocation))
            {
                ZoneSystem.instance.GetLocationIcon(__instance.m_StartLocation, out spawnPoint);
            }

            RecoverOrphanedVFXInTargetArea(spawnPoint);
        }

        // ====================================================================
        // 4. LÓGICA DE RECUPERACIÓN LOCAL ATÓMICA CON LÓGICA INLINE-NEVER
        // ====================================================================

        /// <summary>Envoltura sin inlining del escaneo de ZDOs. Si BossAdd está cargado, purga en el sector no listo los ZDOs de
        /// vfx_corpse_destruction_large estancados durante 3 observaciones consecutivas.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int RecoverOrphanedVFXInTargetArea(Vector3 targetPos)
        {
            if (!IsPluginLoaded) return 0;

            // Both the teleport and the respawn postfix land here, and they share one set of
            // counters.
            return RecoverOrphanedVFXInTargetAreaInternal(targetPos);
        }

        /// <summary>Lógica de purga de efectos huérfanos en un sector dado. Solo actúa en el servidor y si el área aún no está lista.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int RecoverOrphanedVFXInTargetAreaInternal(Vector3 targetPos)
        {
            if (ZoneSystem.instance == null || ZNetScene.instance == null || ZDOMan.instance == null) return 0;

            // Si el área de destino ya está lista, limpiamos contadores estancados y retornamos
            if (ZNetScene.instance.IsAreaReady(targetPos))
            {
                // A ready area clears every counter, including counters gathered for a different
                // target position.
                if (s_stagnantObservations.Count > 0)
                {
                    s_stagnantObservations.Clear();
                    s_firstObservedTime.Clear();
                }
                return 0;
            }

            bool isServer = ZNet.instance != null && ZNet.instance.IsServer();
            // Clients return before any counting, so only the server ever accumulates
            // observations.
            if (!isServer) return 0;

            Vector2s zone = ZoneSystem.GetZone(targetPos);
            List<ZDO> objectsInSector = new List<ZDO>();
            SimulationDistance dist = new SimulationDistance(1, 0, false);

            ZDOMan.instance.FindSectorObjects(zone, dist, objectsInSector, null);

            int purgedCount = 0;
            HashSet<ZDOID> currentVisibleStagnant = new HashSet<ZDOID>();

            for (int i = 0; i < objectsInSector.Count; i++)
            {
                ZDO z = objectsInSector[i];
                if (z == null || z.GetPrefab() != AuthorizedPrefabHash) continue;

                // Every managed ZDO found is recorded, even a live one, so the sweep at the end
                // keeps exactly the IDs seen in this scan.
                currentVisibleStagnant.Add(z.m_uid);

                // Si el componente nativo existe localmente, el efecto es válido y ya no está estancado
                if (ZNetScene.instance.FindInstance(z) != null)
                {
                    // A live local instance resets the count, so only uninterrupted stagnation
                    // reaches the purge.
                    s_stagnantObservations.Remove(z.m_uid);
                    s_firstObservedTime.Remove(z.m_uid);
                    continue;
                }

                // A ZDO with Created false keeps its current count without advancing it. Its ID
                // was already recorded above, so the sweep does not drop it.
                if (!z.Created) continue;

                // The count advances once per call, not per second. Three consecutive calls give
                // counts 1, 2 and 3, and the third call purges the ZDO.
                if (!s_stagnantObservations.TryGetValue(z.m_uid, out int currentCount))
                {
                    s_stagnantObservations[z.m_uid] = 1;
                    s_firstObservedTime[z.m_uid] = Time.realtimeSinceStartup;
                    continue;
                }

                currentCount++;
                s_stagnantObservations[z.m_uid] = currentCount;

                // Tras 3 observaciones consecutivas estancado, purgamos validando el nombre y los componentes del prefab
                if (currentCount >= RequiredConsecutiveSamples)
                {
                    // The purge is skipped if the prefab is missing, carries another name, or has
                    // any listed component. The count then keeps growing and the check repeats on
                    // every later call.
                    GameObject prefab = ZNetScene.instance.GetPrefab(AuthorizedPrefabHash);
                    if (prefab != null && string.Equals(prefab.name, AuthorizedPrefabName, StringComparison.Ordinal))
                    {
                        // Validamos que no es un componente legítimo para evitar purgar estructuras propias
                        if (prefab.GetComponent<Piece>() == null &&
                            prefab.GetComponent<Character>() == null &&
                            prefab.GetComponent<Container>() == null &&
                            prefab.GetComponent<ItemDrop>() == null &&
                            prefab.GetComponent<TombStone>() == null &&
                            prefab.GetComponent<TeleportWorld>() == null &&
                            prefab.GetComponent<Bed>() == null &&
                            prefab.GetComponent<Door>() == null)
                        {
                            // The same ownership-then-destroy order as in RemoveObjectsPrefix.
                            z.SetOwner(ZDOMan.GetSessionID());
                            ZDOMan.instance.DestroyZDO(z);

                            // The counter entries are dropped at once. The ID left in
                            // currentVisibleStagnant has no effect on the sweep.
                            s_stagnantObservations.Remove(z.m_uid);
                            s_firstObservedTime.Remove(z.m_uid);
                            purgedCount++;
                        }
                    }
                }
            }

            // Limpiamos memoria estructural limpiando sospechosos que ya no están en el escaneo
            List<ZDOID> toRemove = null;
            // IDs not seen in this scan are dropped, so a ZDO that leaves the scanned sector
            // starts again from 1. A scan at a different target also drops the previous target's
            // counters. The keys are collected first because a dictionary cannot change during
            // enumeration.
            foreach (KeyValuePair<ZDOID, int> kvp in s_stagnantObservations)
            {
                if (!currentVisibleStagnant.Contains(kvp.Key))
                {
                    if (toRemove == null) toRemove = new List<ZDOID>();
                    toRemove.Add(kvp.Key);
                }
            }
            if (toRemove != null)
            {
                for (int i = 0; i < toRemove.Count; i++)
                {
                    s_stagnantObservations.Remove(toRemove[i]);
                    s_firstObservedTime.Remove(toRemove[i]);
                }
            }

            if (purgedCount > 0 && s_logger != null)
            {
                s_logger.LogWarning($"[TameMate BossAddAdapter] Recuperado sector ({zone.x}, {zone.y}): purgados {purgedCount} ZDO(s) huérfanos estancados de {AuthorizedPrefabName}. Transición de carga desbloqueada.");
            }

            // 0 also covers the cases where the plugin is not loaded, the caller is a client, or
            // the area is ready.
            return purgedCount;
        }
    }
}

/*
 * Coordinates difficulty per world. It works out the running world's id and loads or builds a
 * WorldDifficultyProfile from a world_<id>.json file in the storage folder. It merges that
 * profile's overrides with the preset's PresetDefinition into a ResolvedDifficultyState and pushes
 * the result to the vanilla, star level, EpicMMO and EpicLoot adapters. ApplyConfiguration is the
 * write path: it checks authority, snapshots the adapters, applies in a fixed order, re-reads
 * values to verify them and rolls back the adapters it touched on failure. Only a fully verified
 * run saves the profile and caches it in s_activeProfile, which s_lock guards. Worlds without a
 * profile file take their base preset from .cfg files or the loaded TameMate config.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;

namespace TameMate.Lineages
{
    /// <summary>
    /// Needs no setup call: the active profile is loaded on first use, and storage paths fall back
    /// to the BepInEx config folder unless the two override paths are set.
    /// </summary>
    public static class DifficultyCoordinator
    {
        /// <summary>
        /// Used only for the profile-load warning, the save error and the
        /// distribution-inconsistency notice in EnsureWorldDifficultySynchronized. Each use is
        /// guarded by a null check.
        /// </summary>
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("TameMate.DifficultyCoordinator");
        /// <summary>
        /// When non-empty, this replaces the default storage folder. It also limits the .cfg search
        /// in ResolveConfiguredBasePresetForWorldWithoutSidecar to the folder's parent and
        /// grandparent, with no fallback to the BepInEx config folder. It is read and written
        /// without taking s_lock.
        /// </summary>
        private static string s_customStoragePath = null;
        /// <summary>
        /// When non-empty, this is the first .cfg file consulted for a world's base preset. If it
        /// yields no readable preset, the search goes on to the other locations.
        /// </summary>
        private static string s_customTamemateCfgPath = null;
        /// <summary>
        /// Guards s_activeProfile and serialises LoadWorldProfile and SaveWorldProfile, so within
        /// this class a load cannot interleave with the temp-file swap of a save. Monitor locks are
        /// reentrant, so GetActivePreset can call LoadWorldProfile while already holding this lock.
        /// </summary>
        private static readonly object s_lock = new object();
        /// <summary>
        /// Cached profile for the current world. Null means not loaded yet, and the next
        /// GetActivePreset call then loads it from disk. It is replaced by SetActiveProfile, which
        /// ApplyConfiguration calls on success and SwitchWorldContext calls on every switch.
        /// </summary>
        private static WorldDifficultyProfile s_activeProfile = null;

        /// <summary>
        /// Shorthand for GetActivePreset, so the first read may touch disk and use reflection on
        /// the running game to find the world id.
        /// </summary>
        public static DifficultyPreset CurrentPreset
        {
            get
            {
                return GetActivePreset();
            }
        }

        /// <summary>
        /// Returns the cached profile's base preset, loading and caching the active world's profile
        /// on first use. LoadWorldProfile falls back to a fresh profile built from the .cfg chain,
        /// so a world without a profile file still gets a cached preset. That cache stays until
        /// ResetActiveProfile or a setter replaces it.
        /// </summary>
        public static DifficultyPreset GetActivePreset()
        {
            lock (s_lock)
            {
                if (s_activeProfile != null)
                    return s_activeProfile.BasePreset;

                // The world id lookup and the load both run inside the lock, so concurrent first
                // callers load and cache the profile only once.
                string worldId = GetActiveWorldId();
                s_activeProfile = LoadWorldProfile(worldId);
                return s_activeProfile != null ? s_activeProfile.BasePreset : DifficultyPreset.Normal;
            }
        }

        /// <summary>
        /// Replaces the cached profile without saving it and without syncing TameMate's config.
        /// Callers that need either, such as ApplyConfiguration, do those steps themselves.
        /// </summary>
        public static void SetActiveProfile(WorldDifficultyProfile profile)
        {
            lock (s_lock)
            {
                s_activeProfile = profile;
            }
        }

        /// <summary>
        /// Clears the cached profile so the next GetActivePreset call reloads it from disk. This
        /// also resets the balance cache.
        /// </summary>
        public static void ResetActiveProfile()
        {
            lock (s_lock)
            {
                s_activeProfile = null;
            }
            // Called after s_lock is released, so the balance cache reset does not run while this
            // class's lock is held.
            AutonomousDifficultyBalance.ResetCache();
        }

        /// <summary>
        /// Uses reflection to write the preset, and when resolved is given the two damage
        /// multipliers, into TameMate's static config and DifficultyManager. Every loaded assembly
        /// is scanned, and each one that defines those types is updated. A missing type, field or
        /// property skips that part quietly. Any exception ends the whole sync without being
        /// reported, so callers never see a failure from here.
        /// </summary>
        public static void SyncInMemoryTameMateState(DifficultyPreset preset, ResolvedDifficultyState resolved = null)
        {
            try
            {
                // The loop does not stop at the first match, so if several assemblies define these
                // type names, all of them are written.
                Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < asms.Length; i++)
                {
                    // The type is looked up by full name in this assembly only. Assemblies that
                    // lack it return null and skip the config part, but they are still checked for
                    // DifficultyManager below.
                    var cfgType = asms[i].GetType("TameMate.TameMateConfig");
                    if (cfgType != null)
                    {
                        var prefField = cfgType.GetField("DifficultyPreset", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                        if (prefField != null)
                        {
                            // The static field holds an entry object whose Value property carries
                            // the setting. The entry's type is not referenced here, so Value is
                            // found by name at run time.
                            var entryObj = prefField.GetValue(null);
                            if (entryObj != null)
                            {
                                var valProp = entryObj.GetType().GetProperty("Value");
                                if (valProp != null)
                                {
                                    var gameDiffType = asms[i].GetType("TameMate.GameDifficulty");
                                    if (gameDiffType != null)
                                    {
                                        // The conversion goes by ordinal: DifficultyPreset's
                                        // integer value is boxed as the GameDifficulty enum, so
                                        // the two enums must keep matching numbering. For example,
                                        // preset value 2 becomes whichever GameDifficulty member
                                        // has the value 2.
                                        var newVal = Enum.ToObject(gameDiffType, (int)preset);
                                        valProp.SetValue(entryObj, newVal, null);
                                    }
                                }
                            }
                        }
                    }

                    // Actualizar valores en DifficultyManager (Lineages)
                    var diffManagerType = asms[i].GetType("TameMate.DifficultyManager");
                    // Skipped when resolved is null, which is what SwitchWorldContext passes, so
                    // in that case only the preset is synced and the multipliers keep their
                    // previous values.
                    if (diffManagerType != null && resolved != null)
                    {
                        // PlayerDamageDealtMultiplier takes the resolved PlayerDamage effective
                        // value, and PlayerDamageTakenMultiplier takes EnemyDamage's effective
                        // value. Either property is skipped if it is not found.
                        var playerDmgProp = diffManagerType.GetProperty("PlayerDamageDealtMultiplier", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                        if (playerDmgProp != null)
                        {
                            playerDmgProp.SetValue(null, resolved.PlayerDamage.EffectiveValue, null);
                        }
                        var enemyDmgProp = diffManagerType.GetProperty("PlayerDamageTakenMultiplier", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                        if (enemyDmgProp != null)
                        {
                            enemyDmgProp.SetValue(null, resolved.EnemyDamage.EffectiveValue, null);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Redirects profile storage and changes the .cfg search for worlds without a profile file.
        /// An already cached active profile is not reloaded.
        /// </summary>
        public static void SetCustomStoragePathForTesting(string path)
        {
            s_customStoragePath = path;
        }

        /// <summary>
        /// Sets the .cfg file consulted first when a world has no profile file. It takes effect on
        /// the next call that resolves a base preset.
        /// </summary>
        public static void SetCustomTamemateConfigPathForTesting(string cfgPath)
        {
            s_customTamemateCfgPath = cfgPath;
        }

        /// <summary>
        /// Clears both overrides, so storage and .cfg lookups go back to the BepInEx config folder.
        /// The cached active profile is not cleared.
        /// </summary>
        public static void ResetStoragePath()
        {
            s_customStoragePath = null;
            s_customTamemateCfgPath = null;
        }

        /// <summary>
        /// Parsea enum o entero leidos de solrerex.tamemate.cfg (valores crudos / ordinales).
        /// </summary>
        public static bool TryParseDifficultyPresetString(string rawValue, out DifficultyPreset preset)
        {
            // preset is set to Normal before any check, so callers that ignore the return value
            // still get Normal when parsing fails.
            preset = DifficultyPreset.Normal;
            // Null or empty input fails at once. Whitespace-only input passes this check, becomes
            // empty after Trim, matches nothing and also fails.
            if (string.IsNullOrEmpty(rawValue))
                return false;
            // The value is trimmed before matching, so ' Hard ' parses as Dificil. Names compare
            // case-insensitively, but digits compare exactly: '2' gives Dificil, while '02' or
            // '2.0' fail.
            string t = rawValue.Trim();
            // Accepts the Spanish spelling with or without its accent, the English word and the
            // ordinal '0'. The other presets below follow the same pattern.
            if (string.Equals(t, "Facil", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t, "Fácil", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t, "Easy", StringComparison.OrdinalIgnoreCase) ||
                t == "0")
            {
                preset = DifficultyPreset.Facil;
                return true;
            }
            if (string.Equals(t, "Normal", StringComparison.OrdinalIgnoreCase) || t == "1")
            {
                preset = DifficultyPreset.Normal;
                return true;
            }
            if (string.Equals(t, "Dificil", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t, "Difícil", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t, "Hard", StringComparison.OrdinalIgnoreCase) ||
                t == "2")
            {
                preset = DifficultyPreset.Dificil;
                return true;
            }
            // Supreme has no alternate spelling: only 'Supreme' in any letter case, or '3',
            // selects it. Every other input reaches the false return below.
            if (string.Equals(t, "Supreme", StringComparison.OrdinalIgnoreCase) || t == "3")
            {
                preset = DifficultyPreset.Supreme;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Extrae Difficulty preset (o DifficultyPreset) de un archivo .cfg BepInEx.
        /// </summary>
        public static bool TryReadPresetFromTamemateConfigFile(string cfgPath, out DifficultyPreset preset)
        {
            // Returns false with preset Normal when the path is empty or the file is missing.
            // Otherwise it scans the file line by line and stops at the first key line whose value
            // parses.
            preset = DifficultyPreset.Normal;
            if (string.IsNullOrEmpty(cfgPath) || !File.Exists(cfgPath))
                return false;
            try
            {
                // The whole file is read at once as UTF-8. Read errors, such as a locked file,
                // land in the empty catch below and give false.
                string[] lines = File.ReadAllLines(cfgPath, Encoding.UTF8);
                foreach (string line in lines)
                {
                    string t = line.Trim();
                    // Blank lines, '#' comment lines and '[Section]' headers are skipped, so the
                    // key is found in any section. A key in a later section is used only if
                    // earlier matches fail to parse.
                    if (t.Length == 0 || t.StartsWith("#", StringComparison.Ordinal) || t.StartsWith("[", StringComparison.Ordinal))
                        continue;
                    // Matches 'Difficulty preset' with one or more spaces, or 'DifficultyPreset',
                    // in any case, with optional spaces around '='. Group 1 takes the rest of the
                    // line; for example, 'difficulty preset = Hard # note' captures 'Hard # note'.
                    Match m = Regex.Match(t, @"^(?:Difficulty\s+preset|DifficultyPreset)\s*=\s*(.+)$", RegexOptions.IgnoreCase);
                    if (!m.Success)
                        continue;
                    string val = m.Groups[1].Value.Trim();
                    // Strips a trailing inline comment, so 'Hard # note' becomes 'Hard'. A value
                    // that starts with '#' becomes empty and fails to parse.
                    int hash = val.IndexOf('#');
                    if (hash >= 0)
                        val = val.Substring(0, hash).Trim();
                    // A matching line whose value does not parse does not end the scan; later
                    // matching lines are still tried.
                    if (TryParseDifficultyPresetString(val, out preset))
                        return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Preset base para un mundo sin world_*.json: se lee de solrerex.tamemate.cfg (overlay del mundo o DifficultyPreset=)
        /// o de la configuración de TameMate cargada. Si no se puede obtener, <see cref="DifficultyPreset.Normal"/>.
        /// </summary>
        public static DifficultyPreset ResolveConfiguredBasePresetForWorldWithoutSidecar()
        {
            // Sources are tried in a fixed order, and the first one that yields a preset wins.
            // First comes the custom .cfg path. Then, when a custom storage path is set, the .cfg
            // files beside and above that folder. Otherwise the .cfg in the BepInEx config folder
            // is tried, and finally the live TameMate config entry.
            DifficultyPreset fromCfg;
            if (!string.IsNullOrEmpty(s_customTamemateCfgPath) &&
                TryReadPresetFromTamemateConfigFile(s_customTamemateCfgPath, out fromCfg))
                return fromCfg;

            // With a custom storage path, only its parent and grandparent are searched, and Normal
            // is returned after that. The BepInEx folder and the loaded config are never reached.
            // Example: storage '/t/TameMate/difficulty_worlds' checks
            // '/t/TameMate/solrerex.tamemate.cfg', then '/t/solrerex.tamemate.cfg'.
            if (!string.IsNullOrEmpty(s_customStoragePath))
            {
                try
                {
                    string parent = Path.GetDirectoryName(s_customStoragePath);
                    if (!string.IsNullOrEmpty(parent))
                    {
                        string inDiff = Path.Combine(parent, "solrerex.tamemate.cfg");
                        if (TryReadPresetFromTamemateConfigFile(inDiff, out fromCfg))
                            return fromCfg;
                        string grand = Path.GetDirectoryName(parent);
                        if (!string.IsNullOrEmpty(grand))
                        {
                            string sib = Path.Combine(grand, "solrerex.tamemate.cfg");
                            if (TryReadPresetFromTamemateConfigFile(sib, out fromCfg))
                                return fromCfg;
                        }
                    }
                }
                catch
                {
                }
                // Reached when neither nearby file yields a preset or when a path call threw.
                return DifficultyPreset.Normal;
            }

            try
            {
                // ConfigPath is read by reflection. If the property is absent, the folder is taken
                // to be BepInEx/config under the current directory.
                PropertyInfo cfgPathProp = typeof(Paths).GetProperty("ConfigPath", BindingFlags.Static | BindingFlags.Public);
                string bepinexConfig = cfgPathProp != null
                    ? (string)cfgPathProp.GetValue(null, null)
                    : Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
                if (!string.IsNullOrEmpty(bepinexConfig))
                {
                    // This file is read with the same key rules as the custom path, so a preset
                    // stored under either key name resolves.
                    string overlayPath = Path.Combine(bepinexConfig, "solrerex.tamemate.cfg");
                    if (TryReadPresetFromTamemateConfigFile(overlayPath, out fromCfg))
                        return fromCfg;
                }
            }
            catch
            {
            }

            try
            {
                // Only the first assembly that defines TameMate.TameMateConfig is used. Any
                // failure after that point breaks out of the loop instead of trying other
                // assemblies.
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type cfgType = asm.GetType("TameMate.TameMateConfig");
                    if (cfgType == null)
                        continue;
                    FieldInfo fi = cfgType.GetField("DifficultyPreset", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (fi == null)
                        break;
                    object entry = fi.GetValue(null);
                    if (entry == null)
                        break;
                    PropertyInfo valProp = entry.GetType().GetProperty("Value");
                    if (valProp == null)
                        break;
                    object val = valProp.GetValue(entry, null);
                    if (val == null)
                        break;
                    // The entry's current value is turned into text and parsed like a .cfg value.
                    // It resolves only if that text is one of the spellings or ordinals
                    // TryParseDifficultyPresetString accepts.
                    if (TryParseDifficultyPresetString(val.ToString(), out fromCfg))
                        return fromCfg;
                    break;
                }
            }
            catch
            {
            }

            // Default when no source yielded a preset or reflection failed.
            return DifficultyPreset.Normal;
        }

        /// <summary>
        /// Returns the folder that holds the world_*.json files, creating it if needed so callers
        /// can write without checking. A custom path is returned as given; otherwise the folder is
        /// &lt;BepInEx config&gt;/TameMate/difficulty_worlds.
        /// </summary>
        public static string GetStorageDirectory()
        {
            if (!string.IsNullOrEmpty(s_customStoragePath))
            {
                if (!Directory.Exists(s_customStoragePath))
                    Directory.CreateDirectory(s_customStoragePath);
                return s_customStoragePath;
            }

            string bepinexConfig;
            try
            {
                // Same ConfigPath lookup as the base-preset search. A reflection exception falls
                // back to the current-directory path in the catch.
                PropertyInfo cfgPathProp = typeof(Paths).GetProperty("ConfigPath", BindingFlags.Static | BindingFlags.Public);
                bepinexConfig = cfgPathProp != null
                    ? (string)cfgPathProp.GetValue(null, null)
                    : Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            }
            catch
            {
                bepinexConfig = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            }

            string dir = Path.Combine(Path.Combine(bepinexConfig, "TameMate"), "difficulty_worlds");
            // CreateDirectory also creates missing parent folders, so a fresh install gets both
            // TameMate and difficulty_worlds in one call.
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Finds an id for the running world through reflection on the game's ZNet singleton,
        /// preferring the numeric m_uid, then m_name, then m_worldName. A missing type, field,
        /// instance or world yields 'default_world'. So does any exception, such as an m_uid that
        /// is not a long. All such cases share one profile file.
        /// </summary>
        public static string GetActiveWorldId()
        {
            try
            {
                // Resolved by assembly-qualified name, so this returns null and falls through to
                // the default whenever that assembly is not loaded.
                Type znetType = Type.GetType("ZNet, assembly_valheim");
                if (znetType != null)
                {
                    FieldInfo instField = znetType.GetField("m_instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    object znetInst = instField != null ? instField.GetValue(null) : null;
                    if (znetInst != null)
                    {
                        // GetWorld is found by name and invoked with no arguments. If it returns
                        // null, the id lookup falls through to 'default_world'.
                        MethodInfo getWorldMethod = znetType.GetMethod("GetWorld", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        object worldObj = getWorldMethod != null ? getWorldMethod.Invoke(znetInst, null) : null;
                        if (worldObj != null)
                        {
                            FieldInfo uidField = worldObj.GetType().GetField("m_uid", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                            // A uid of 0 counts as absent and falls through to the name fields.
                            // Invariant 'D' formatting keeps the id the same across locales; for
                            // example, uid -42 becomes '-42', which the file-name filter keeps
                            // unchanged.
                            long uid = uidField != null ? (long)uidField.GetValue(worldObj) : 0L;
                            if (uid != 0L)
                                return uid.ToString("D", CultureInfo.InvariantCulture);

                            FieldInfo nameField = worldObj.GetType().GetField("m_name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                            string name = nameField != null ? (string)nameField.GetValue(worldObj) : null;
                            if (!string.IsNullOrEmpty(name))
                                return name;

                            FieldInfo worldNameField = worldObj.GetType().GetField("m_worldName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                            string worldName = worldNameField != null ? (string)worldNameField.GetValue(worldObj) : null;
                            if (!string.IsNullOrEmpty(worldName))
                                return worldName;
                        }
                    }
                }
            }
            catch
            {
            }

            return "default_world";
        }

        /// <summary>
        /// Builds the profile path for a world id, treating null or empty as 'default_world'. Every
        /// character other than a letter, digit, '_' or '-' becomes '_', so 'My World!' maps to
        /// world_My_World_.json. Ids that differ only in replaced characters map to the same file.
        /// GetStorageDirectory also creates the storage folder as a side effect.
        /// </summary>
        public static string GetProfileFilePath(string worldId)
        {
            if (string.IsNullOrEmpty(worldId))
                worldId = "default_world";

            string safeId = Regex.Replace(worldId, @"[^a-zA-Z0-9_\-]", "_");
            return Path.Combine(GetStorageDirectory(), string.Format("world_{0}.json", safeId));
        }

        /// <summary>
        /// Returns the world's profile and never writes it. That is the JSON file's profile when
        /// the file exists and deserialises to non-null. Otherwise it is a new profile whose base
        /// preset comes from ResolveConfiguredBasePresetForWorldWithoutSidecar. The whole method
        /// runs under s_lock, so it cannot interleave with SaveWorldProfile's temp-file swap.
        /// </summary>
        public static WorldDifficultyProfile LoadWorldProfile(string worldId)
        {
            lock (s_lock)
            {
                if (string.IsNullOrEmpty(worldId))
                    worldId = GetActiveWorldId();

                string filePath = GetProfileFilePath(worldId);
                if (File.Exists(filePath))
                {
                    try
                    {
                        string content = File.ReadAllText(filePath, Encoding.UTF8);
                        // A null result from FromJson is treated like a missing file and falls
                        // through to the default profile without a warning. Only exceptions are
                        // logged.
                        WorldDifficultyProfile profile = WorldDifficultyProfile.FromJson(content);
                        if (profile != null)
                            return profile;
                    }
                    catch (Exception ex)
                    {
                        if (Log != null)
                            Log.LogWarning(string.Format("[TameMate] Error leyendo perfil para mundo {0}: {1}", worldId, ex.Message));
                    }
                }

                DifficultyPreset basePreset = ResolveConfiguredBasePresetForWorldWithoutSidecar();
                // The world id is passed as both of the first two constructor arguments. This
                // profile stays in memory only; it reaches disk only when ApplyConfiguration saves
                // it.
                return new WorldDifficultyProfile(worldId, worldId, basePreset);
            }
        }

        /// <summary>
        /// Writes the profile to its world file and returns whether that worked; a null profile
        /// returns false without touching disk. Before serialising, it stamps the caller's profile
        /// with the current UTC time in LastModifiedUtc, so the saved JSON and the in-memory object
        /// agree.
        /// </summary>
        public static bool SaveWorldProfile(WorldDifficultyProfile profile)
        {
            if (profile == null)
                return false;

            lock (s_lock)
            {
                try
                {
                    string filePath = GetProfileFilePath(profile.WorldId);
                    profile.LastModifiedUtc = DateTime.UtcNow;
                    string json = profile.ToJson();

                    string tmpPath = filePath + ".tmp";
                    File.WriteAllText(tmpPath, json, Encoding.UTF8);
                    // File.Move throws when the target exists, so the old file is deleted first.
                    // Between the delete and the move, only the .tmp file holds the profile.
                    if (File.Exists(filePath))
                        File.Delete(filePath);
                    File.Move(tmpPath, filePath);

                    return true;
                }
                catch (Exception ex)
                {
                    if (Log != null)
                        Log.LogError(string.Format("[TameMate] Error guardando perfil para mundo {0}: {1}", profile.WorldId, ex.Message));
                    return false;
                }
            }
        }

        /// <summary>
        /// Merges a profile with its preset's defaults into a ResolvedDifficultyState and writes
        /// nothing; a null profile loads the current world's. For each setting, an override becomes
        /// the value in effect, tagged CustomOverride. Otherwise the preset value fills both slots,
        /// tagged InheritedFromPreset. The preset value always travels alongside, so callers can
        /// show what an override replaced.
        /// </summary>
        public static ResolvedDifficultyState ResolveState(WorldDifficultyProfile profile)
        {
            if (profile == null)
                profile = LoadWorldProfile(GetActiveWorldId());

            // Adapter availability and authority are sampled once, here. The state reflects them
            // as they were at resolve time and is not refreshed later.
            ResolvedDifficultyState state = new ResolvedDifficultyState
            {
                WorldId = profile.WorldId,
                BasePreset = profile.BasePreset,
                VanillaAdapterAvailable = VanillaWorldAdapter.IsAvailable,
                SlsAdapterAvailable = StarLevelSystemAdapter.IsConfigFileAvailable,
                EpicMmoAdapterAvailable = EpicMMOAdapter.IsConfigFileAvailable,
                EpicLootAdapterAvailable = EpicLootAdapter.IsConfigFileAvailable,
                HasAuthority = VanillaWorldAdapter.HasAuthority()
            };

            PresetDefinition def = PresetDefinition.Get(profile.BasePreset);
            // The global star ceiling has no override and always comes from the preset.
            // ApplyConfiguration passes it to the star distribution step.
            state.GlobalCeilingStars = def.GlobalCeilingStars;

            // 1. Player Damage
            if (profile.PlayerDamageOverride.HasValue)
            {
                // Example: with PlayerDamageOverride = 1.5 and a preset rate of 1.0, the setting
                // holds 1.5 first and 1.0 second, with the user-override reason. Without the
                // override, it would hold 1.0 in both slots.
                state.PlayerDamage = new ResolvedSetting<float>(
                    profile.PlayerDamageOverride.Value,
                    def.PlayerDamageRate,
                    ValueOrigin.CustomOverride,
                    "Personalizado por usuario");
            }
            else
            {
                state.PlayerDamage = new ResolvedSetting<float>(
                    def.PlayerDamageRate,
                    def.PlayerDamageRate,
                    ValueOrigin.InheritedFromPreset,
                    string.Format("Heredado de preset {0}", def.DisplayName));
            }

            // 2. Enemy Damage
            if (profile.EnemyDamageOverride.HasValue)
            {
                state.EnemyDamage = new ResolvedSetting<float>(
                    profile.EnemyDamageOverride.Value,
                    def.EnemyDamageRate,
                    ValueOrigin.CustomOverride,
                    "Personalizado por usuario");
            }
            else
            {
                state.EnemyDamage = new ResolvedSetting<float>(
                    def.EnemyDamageRate,
                    def.EnemyDamageRate,
                    ValueOrigin.InheritedFromPreset,
                    string.Format("Heredado de preset {0}", def.DisplayName));
            }

            // 3. Resource Rate
            if (profile.ResourceRateOverride.HasValue)
            {
                state.ResourceRate = new ResolvedSetting<float>(
                    profile.ResourceRateOverride.Value,
                    def.ResourceRate,
                    ValueOrigin.CustomOverride,
                    "Personalizado por usuario");
            }
            else
            {
                state.ResourceRate = new ResolvedSetting<float>(
                    def.ResourceRate,
                    def.ResourceRate,
                    ValueOrigin.InheritedFromPreset,
                    string.Format("Heredado de preset {0}", def.DisplayName));
            }

            // 4. Raids
            if (profile.RaidsEnabledOverride.HasValue)
            {
                state.RaidsEnabled = new ResolvedSetting<bool>(
                    profile.RaidsEnabledOverride.Value,
                    def.RaidsEnabled,
                    ValueOrigin.CustomOverride,
                    "Personalizado por usuario");
            }
            else
            {
                state.RaidsEnabled = new ResolvedSetting<bool>(
                    def.RaidsEnabled,
                    def.RaidsEnabled,
                    ValueOrigin.InheritedFromPreset,
                    string.Format("Heredado de preset {0}", def.DisplayName));
            }

            // 5. Raid Rate
            if (profile.RaidRateOverride.HasValue)
            {
                // The raid rate's preset value is the preset's EventRate, not a field named after
                // raids.
                state.RaidRate = new ResolvedSetting<float>(
                    profile.RaidRateOverride.Value,
                    def.EventRate,
                    ValueOrigin.CustomOverride,
                    "Personalizado por usuario");
            }
            else
            {
                state.RaidRate = new ResolvedSetting<float>(
                    def.EventRate,
                    def.EventRate,
                    ValueOrigin.InheritedFromPreset,
                    string.Format("Heredado de preset {0}", def.DisplayName));
            }

            // 5.5 Star Creature Rate
            if (profile.StarCreatureRateOverride.HasValue)
            {
                state.StarCreatureRate = new ResolvedSetting<float>(
                    profile.StarCreatureRateOverride.Value,
                    def.StarCreatureRate,
                    ValueOrigin.CustomOverride,
                    "Personalizado por usuario");
            }
            else
            {
                state.StarCreatureRate = new ResolvedSetting<float>(
                    def.StarCreatureRate,
                    def.StarCreatureRate,
                    ValueOrigin.InheritedFromPreset,
                    string.Format("Heredado de preset {0}", def.DisplayName));
            }

            // 6. Portal Mode
            if (profile.PortalModeOverride.HasValue)
            {
                state.PortalMode = new ResolvedSetting<PortalMode>(
                    profile.PortalModeOverride.Value,
                    def.PortalMode,
                    ValueOrigin.CustomOverride,
                    "Personalizado por usuario");
            }
            else
            {
                state.PortalMode = new ResolvedSetting<PortalMode>(
                    def.PortalMode,
                    def.PortalMode,
                    ValueOrigin.InheritedFromPreset,
                    string.Format("Heredado de preset {0}", def.DisplayName));
            }

            // 7. Death Penalty
            if (profile.DeathPenaltyOverride.HasValue)
            {
                state.DeathPenalty = new ResolvedSetting<DeathPenaltyMode>(
                    profile.DeathPenaltyOverride.Value,
                    def.DeathPenalty,
                    ValueOrigin.CustomOverride,
                    "Personalizado por usuario");
            }
            else
            {
                state.DeathPenalty = new ResolvedSetting<DeathPenaltyMode>(
                    def.DeathPenalty,
                    def.DeathPenalty,
                    ValueOrigin.InheritedFromPreset,
                    string.Format("Heredado de preset {0}", def.DisplayName));
            }

            // 8. Free Build
            if (profile.FreeBuildOverride.HasValue)
            {
                state.FreeBuild = new ResolvedSetting<bool>(
                    profile.FreeBuildOverride.Value,
                    def.FreeBuild,
                    ValueOrigin.CustomOverride,
                    "Personalizado por usuario");
            }
            else
            {
                state.FreeBuild = new ResolvedSetting<bool>(
                    def.FreeBuild,
                    def.FreeBuild,
                    ValueOrigin.InheritedFromPreset,
                    string.Format("Heredado de preset {0}", def.DisplayName));
            }

            // 9. Free Craft
            if (profile.FreeCraftOverride.HasValue)
            {
                state.FreeCraft = new ResolvedSetting<bool>(
                    profile.FreeCraftOverride.Value,
                    def.FreeCraft,
                    ValueOrigin.CustomOverride,
                    "Personalizado por usuario");
            }
            else
            {
                state.FreeCraft = new ResolvedSetting<bool>(
                    def.FreeCraft,
                    def.FreeCraft,
                    ValueOrigin.InheritedFromPreset,
                    string.Format("Heredado de preset {0}", def.DisplayName));
            }

            // 10. Enemy Speed & Size
            if (profile.EnemySpeedSizeOverride.HasValue)
            {
                state.EnemySpeedSize = new ResolvedSetting<float>(
                    profile.EnemySpeedSizeOverride.Value,
                    def.EnemySpeedSize,
                    ValueOrigin.CustomOverride,
                    "Personalizado por usuario");
            }
            else
            {
                state.EnemySpeedSize = new ResolvedSetting<float>(
                    def.EnemySpeedSize,
                    def.EnemySpeedSize,
                    ValueOrigin.InheritedFromPreset,
                    string.Format("Heredado de preset {0}", def.DisplayName));
            }

            // 10.2 SLS Base Health
            if (profile.EnemyBaseHealthOverride.HasValue)
            {
                state.EnemyBaseHealth = new ResolvedSetting<float>(
                    profile.EnemyBaseHealthOverride.Value,
                    def.EnemyBaseHealth,
                    ValueOrigin.CustomOverride,
                    "Personalizado por usuario");
            }
            else
            {
                state.EnemyBaseHealth = new ResolvedSetting<float>(
                    def.EnemyBaseHealth,
                    def.EnemyBaseHealth,
                    ValueOrigin.InheritedFromPreset,
                    string.Format("Heredado de preset {0}", def.DisplayName));
            }

            // 10.3 SLS Star Health Multiplier
            if (profile.StarHealthMultiplierOverride.HasValue)
            {
                state.StarHealthMultiplier = new ResolvedSetting<float>(
                    profile.StarHealthMultiplierOverride.Value,
                    def.StarHealthMultiplier,
                    ValueOrigin.CustomOverride,
                    "Personalizado por usuario");
            }
            else
            {
                state.StarHealthMultiplier = new ResolvedSetting<float>(
                    def.StarHealthMultiplier,
                    def.StarHealthMultiplier,
                    ValueOrigin.InheritedFromPreset,
                    string.Format("Heredado de preset {0}", def.DisplayName));
            }

            // 10.4 SLS Star Damage Multiplier
            if (profile.StarDamageMultiplierOverride.HasValue)
            {
                state.StarDamageMultiplier = new ResolvedSetting<float>(
                    profile.StarDamageMultiplierOverride.Value,
                    def.StarDamageMultiplier,
                    ValueOrigin.CustomOverride,
                    "Personalizado por usuario");
            }
            else
            {
                state.StarDamageMultiplier = new ResolvedSetting<float>(
                    def.StarDamageMultiplier,
                    def.StarDamageMultiplier,
                    ValueOrigin.InheritedFromPreset,
                    string.Format("Heredado de preset {0}", def.DisplayName));
            }

            // 11. Biome Star Caps
            foreach (KeyValuePair<string, int> kv in def.DefaultStarCaps)
            {
                // Only biomes listed in the preset's DefaultStarCaps are resolved. An override for
                // a biome missing from that map is ignored, and a null override map means every
                // biome inherits its preset cap.
                string biome = kv.Key;
                int presetCap = kv.Value;
                if (profile.BiomeStarCapOverrides != null && profile.BiomeStarCapOverrides.ContainsKey(biome))
                {
                    // Example: a biome with preset cap 3 and an override of 5 resolves to 5, with
                    // 3 as its preset value. ApplyConfiguration then writes 5 only if the star
                    // level config currently reads something else.
                    state.BiomeStarCaps[biome] = new ResolvedSetting<int>(
                        profile.BiomeStarCapOverrides[biome],
                        presetCap,
                        ValueOrigin.CustomOverride,
                        "Personalizado por usuario");
                }
                else
                {
                    state.BiomeStarCaps[biome] = new ResolvedSetting<int>(
                        presetCap,
                        presetCap,
                        ValueOrigin.InheritedFromPreset,
                        string.Format("Heredado de preset {0}", def.DisplayName));
                }
            }

            // Integraciones de Terceros: Exp en Brazos (EpicMMO) y Elite con Botín (EpicLoot)
            if (profile.EpicMmoExpRateOverride.HasValue)
            {
                // EpicMMO and EpicLoot values are resolved even when those adapters are
                // unavailable; ApplyConfiguration skips them in that case.
                state.EpicMmoExpRate = new ResolvedSetting<float>(
                    profile.EpicMmoExpRateOverride.Value,
                    def.EpicMmoExpRate,
                    ValueOrigin.CustomOverride,
                    "Personalizado por usuario");
            }
            else
            {
                state.EpicMmoExpRate = new ResolvedSetting<float>(
                    def.EpicMmoExpRate,
                    def.EpicMmoExpRate,
                    ValueOrigin.InheritedFromPreset,
                    string.Format("Heredado de preset {0}", def.DisplayName));
            }

            if (profile.EpicLootDropRateOverride.HasValue)
            {
                state.EpicLootDropRate = new ResolvedSetting<float>(
                    profile.EpicLootDropRateOverride.Value,
                    def.EpicLootDropRate,
                    ValueOrigin.CustomOverride,
                    "Personalizado por usuario");
            }
            else
            {
                state.EpicLootDropRate = new ResolvedSetting<float>(
                    def.EpicLootDropRate,
                    def.EpicLootDropRate,
                    ValueOrigin.InheritedFromPreset,
                    string.Format("Heredado de preset {0}", def.DisplayName));
            }

            // D-09.4: Niveles, distribución de estrellas (rareza) y mod de party escalado
            // 1. EpicMmoMaxLevel
            if (profile.EpicMmoMaxLevelOverride.HasValue)
            {
                state.EpicMmoMaxLevel = new ResolvedSetting<int>(
                    profile.EpicMmoMaxLevelOverride.Value,
                    def.EpicMmoMaxLevel,
                    ValueOrigin.CustomOverride,
                    "Personalizado por usuario");
            }
            else
            {
                state.EpicMmoMaxLevel = new ResolvedSetting<int>(
                    def.EpicMmoMaxLevel,
                    def.EpicMmoMaxLevel,
                    ValueOrigin.InheritedFromPreset,
                    string.Format("Heredado de preset {0}", def.DisplayName));
            }

            // 2. EpicMmoFreePoints
            if (profile.EpicMmoFreePointsOverride.HasValue)
            {
                state.EpicMmoFreePoints = new ResolvedSetting<int>(
                    profile.EpicMmoFreePointsOverride.Value,
                    def.EpicMmoFreePoints,
                    ValueOrigin.CustomOverride,
                    "Personalizado por usuario");
            }
            else
            {
                state.EpicMmoFreePoints = new ResolvedSetting<int>(
                    def.EpicMmoFreePoints,
                    def.EpicMmoFreePoints,
                    ValueOrigin.InheritedFromPreset,
                    string.Format("Heredado de preset {0}", def.DisplayName));
            }

            // 2.5 EpicMmoLowDamageLevel
            if (profile.EpicMmoLowDamageLevelOverride.HasValue)
            {
                state.EpicMmoLowDamageLevel = new ResolvedSetting<bool>(
                    profile.EpicMmoLowDamageLevelOverride.Value,
                    def.EpicMmoLowDamageLevel,
                    ValueOrigin.CustomOverride,
                    "Personalizado por usuario");
            }
            else
            {
                state.EpicMmoLowDamageLevel = new ResolvedSetting<bool>(
                    def.EpicMmoLowDamageLevel,
                    def.EpicMmoLowDamageLevel,
                    ValueOrigin.InheritedFromPreset,
                    string.Format("Heredado de preset {0}", def.DisplayName));
            }

            // 2.6 EpicMmoPhysicDamage
            if (profile.EpicMmoPhysicDamageOverride.HasValue)
            {
                state.EpicMmoPhysicDamage = new ResolvedSetting<float>(
                    profile.EpicMmoPhysicDamageOverride.Value,
                    def.EpicMmoPhysicDamage,
                    ValueOrigin.CustomOverride,
                    "Personalizado por usuario");
            }
            else
            {
                state.EpicMmoPhysicDamage = new ResolvedSetting<float>(
                    def.EpicMmoPhysicDamage,
                    def.EpicMmoPhysicDamage,
                    ValueOrigin.InheritedFromPreset,
                    string.Format("Heredado de preset {0}", def.DisplayName));
            }

            // 2.7 EpicMmoPhysicArmor
            if (profile.EpicMmoPhysicArmorOverride.HasValue)
            {
                state.EpicMmoPhysicArmor = new ResolvedSetting<float>(
                    profile.EpicMmoPhysicArmorOverride.Value,
                    def.EpicMmoPhysicArmor,
                    ValueOrigin.CustomOverride,
                    "Personalizado por usuario");
            }
            else
            {
                state.EpicMmoPhysicArmor = new ResolvedSetting<float>(
                    def.EpicMmoPhysicArmor,
                    def.EpicMmoPhysicArmor,
                    ValueOrigin.InheritedFromPreset,
                    string.Format("Heredado de preset {0}", def.DisplayName));
            }

            // 2.8 EpicMmoHealthPerPoint
            if (profile.EpicMmoHealthPerPointOverride.HasValue)
            {
                state.EpicMmoHealthPerPoint = new ResolvedSetting<float>(
                    profile.EpicMmoHealthPerPointOverride.Value,
                    def.EpicMmoHealthPerPoint,
                    ValueOrigin.CustomOverride,
                    "Personalizado por usuario");
            }
            else
            {
                state.EpicMmoHealthPerPoint = new ResolvedSetting<float>(
                    def.EpicMmoHealthPerPoint,
                    def.EpicMmoHealthPerPoint,
                    ValueOrigin.InheritedFromPreset,
                    string.Format("Heredado de preset {0}", def.DisplayName));
            }

            // 3. EpicLootStarScaling
            if (profile.EpicLootStarScalingOverride.HasValue)
            {
                state.EpicLootStarScaling = new ResolvedSetting<float>(
                    profile.EpicLootStarScalingOverride.Value,
                    def.EpicLootStarScaling,
                    ValueOrigin.CustomOverride,
                    "Personalizado por usuario");
            }
            else
            {
                state.EpicLootStarScaling = new ResolvedSetting<float>(
                    def.EpicLootStarScaling,
                    def.EpicLootStarScaling,
                    ValueOrigin.InheritedFromPreset,
                    string.Format("Heredado de preset {0}", def.DisplayName));
            }

            // 4. EpicLootItemRatio
            if (profile.EpicLootItemRatioOverride.HasValue)
            {
                state.EpicLootItemRatio = new ResolvedSetting<float>(
                    profile.EpicLootItemRatioOverride.Value,
                    def.EpicLootItemRatio,
                    ValueOrigin.CustomOverride,
                    "Personalizado por usuario");
            }
            else
            {
                state.EpicLootItemRatio = new ResolvedSetting<float>(
                    def.EpicLootItemRatio,
                    def.EpicLootItemRatio,
                    ValueOrigin.InheritedFromPreset,
                    string.Format("Heredado de preset {0}", def.DisplayName));
            }

            // 5. EpicLootSetChance
            if (profile.EpicLootSetChanceOverride.HasValue)
            {
                state.EpicLootSetChance = new ResolvedSetting<float>(
                    profile.EpicLootSetChanceOverride.Value,
                    def.EpicLootSetChance,
                    ValueOrigin.CustomOverride,
                    "Personalizado por usuario");
            }
            else
            {
                state.EpicLootSetChance = new ResolvedSetting<float>(
                    def.EpicLootSetChance,
                    def.EpicLootSetChance,
                    ValueOrigin.InheritedFromPreset,
                    string.Format("Heredado de preset {0}", def.DisplayName));
            }

            // 12. Stamina (Vanilla Integration)
            if (profile.StaminaRateOverride.HasValue)
            {
                // The three stamina settings follow the same override rule and are applied
                // together by a single vanilla call.
                state.StaminaRate = new ResolvedSetting<float>(
                    profile.StaminaRateOverride.Value,
                    def.StaminaRate,
                    ValueOrigin.CustomOverride,
                    "Personalizado por usuario");
            }
            else
            {
                state.StaminaRate = new ResolvedSetting<float>(
                    def.StaminaRate,
                    def.StaminaRate,
                    ValueOrigin.InheritedFromPreset,
                    string.Format("Heredado de preset {0}", def.DisplayName));
            }

            if (profile.MoveStaminaRateOverride.HasValue)
            {
                state.MoveStaminaRate = new ResolvedSetting<float>(
                    profile.MoveStaminaRateOverride.Value,
                    def.MoveStaminaRate,
                    ValueOrigin.CustomOverride,
                    "Personalizado por usuario");
            }
            else
            {
                state.MoveStaminaRate = new ResolvedSetting<float>(
                    def.MoveStaminaRate,
                    def.MoveStaminaRate,
                    ValueOrigin.InheritedFromPreset,
                    string.Format("Heredado de preset {0}", def.DisplayName));
            }

            if (profile.StaminaRegenRateOverride.HasValue)
            {
                state.StaminaRegenRate = new ResolvedSetting<float>(
                    profile.StaminaRegenRateOverride.Value,
                    def.StaminaRegenRate,
                    ValueOrigin.CustomOverride,
                    "Personalizado por usuario");
            }
            else
            {
                state.StaminaRegenRate = new ResolvedSetting<float>(
                    def.StaminaRegenRate,
                    def.StaminaRegenRate,
                    ValueOrigin.InheritedFromPreset,
                    string.Format("Heredado de preset {0}", def.DisplayName));
            }

            return state;
        }

        /// <summary>
        /// Applies a profile to every available adapter as one all-or-nothing transaction. It
        /// refuses unless all four adapters report authority. It snapshots each available adapter,
        /// applies vanilla, star levels, EpicMMO and EpicLoot in that order, then re-reads values
        /// to verify. A failed write or mismatch throws into the catch, which can restore snapshots
        /// of changed adapters. Only a clean run saves the profile, caches it and syncs TameMate's
        /// state.
        /// </summary>
        public static CoordinatorResult ApplyConfiguration(WorldDifficultyProfile profile, bool rollbackOnPartialFailure = true)
        {
            if (profile == null)
                return CoordinatorResult.Fail(CoordinatorStatus.InvalidRequest, "Perfil nulo", null);

            // All four authority checks must pass, whether or not each adapter is available. The
            // failure result still carries a resolved state for display.
            if (!VanillaWorldAdapter.HasAuthority() ||
                !StarLevelSystemAdapter.HasAuthority() ||
                !EpicMMOAdapter.HasAuthority() ||
                !EpicLootAdapter.HasAuthority())
            {
                ResolvedDifficultyState failState = ResolveState(profile);
                return CoordinatorResult.Fail(
                    CoordinatorStatus.Unauthorized,
                    "Unauthorized: Solo el host/servidor puede aplicar cambios de dificultad y mundo.",
                    failState);
            }

            ResolvedDifficultyState resolved = ResolveState(profile);
            List<string> appliedSteps = new List<string>();
            List<string> failureReasons = new List<string>();
            List<string> rollbackSteps = new List<string>();

            // Snapshots are taken before any write, and only for available adapters. A null
            // snapshot disables rollback for that adapter. For star levels, EpicMMO and EpicLoot,
            // it also means their writes are sent with a null expected hash.
            VanillaWorldSnapshot vanillaSnapshot = null;
            if (VanillaWorldAdapter.IsAvailable)
                vanillaSnapshot = VanillaWorldAdapter.CaptureCurrentState();

            SlsConfigSnapshot slsSnapshot = null;
            if (StarLevelSystemAdapter.IsConfigFileAvailable)
                slsSnapshot = StarLevelSystemAdapter.CaptureCurrentState();

            EpicMmoSnapshot epicMmoSnapshot = null;
            if (EpicMMOAdapter.IsConfigFileAvailable)
                epicMmoSnapshot = EpicMMOAdapter.CaptureCurrentState();

            EpicLootSnapshot epicLootSnapshot = null;
            if (EpicLootAdapter.IsConfigFileAvailable)
                epicLootSnapshot = EpicLootAdapter.CaptureCurrentState();

            // Each flag turns true only after that adapter's first successful write, so the catch
            // rolls back only adapters that were actually touched. An adapter that failed on its
            // first write is left alone.
            bool vanillaChanged = false;
            bool slsChanged = false;
            bool epicMmoChanged = false;
            bool epicLootChanged = false;

            try
            {
                // 1. Apply Vanilla Settings
                if (VanillaWorldAdapter.IsAvailable)
                {
                    float playerDmg = resolved.PlayerDamage.EffectiveValue;
                    float enemyDmg = resolved.EnemyDamage.EffectiveValue;
                    float resRate = resolved.ResourceRate.EffectiveValue;
                    bool raidEnabled = resolved.RaidsEnabled.EffectiveValue;
                    float raidRate = resolved.RaidRate.EffectiveValue;
                    PortalMode portalMode = resolved.PortalMode.EffectiveValue;
                    DeathPenaltyMode deathMode = resolved.DeathPenalty.EffectiveValue;
                    bool freeBuild = resolved.FreeBuild.EffectiveValue;
                    bool freeCraft = resolved.FreeCraft.EffectiveValue;
                    float enemySpeedSize = resolved.EnemySpeedSize.EffectiveValue;

                    // Combat rates go first, and the fourth argument is a fixed 1.0f rather than a
                    // resolved setting. A failure here throws before vanillaChanged is set, so no
                    // vanilla rollback is attempted.
                    var combatRes = VanillaWorldAdapter.SetCombatRates(playerDmg, enemyDmg, enemySpeedSize, 1.0f);
                    if (!combatRes.Success)
                    {
                        failureReasons.Add(string.Format("VanillaWorldAdapter Combat falló: {0}", combatRes.ErrorMessage));
                        // Each failing step records a reason and throws, so later steps never run
                        // and the catch decides on rollback. The remaining vanilla steps below
                        // follow the same pattern.
                        throw new InvalidOperationException("Fallo al aplicar combate vanilla: " + combatRes.ErrorMessage);
                    }
                    // Set once the combat rates are in, so a later vanilla step's failure rolls them back too.
                    vanillaChanged = true;

                    var resourceRes = VanillaWorldAdapter.SetResourceRate(resRate);
                    if (!resourceRes.Success)
                    {
                        failureReasons.Add(string.Format("VanillaWorldAdapter Recursos falló: {0}", resourceRes.ErrorMessage));
                        throw new InvalidOperationException("Fallo al aplicar recursos vanilla: " + resourceRes.ErrorMessage);
                    }

                    var raidRes = VanillaWorldAdapter.SetRaidsEnabled(raidEnabled, raidRate);
                    if (!raidRes.Success)
                    {
                        failureReasons.Add(string.Format("VanillaWorldAdapter Incursiones falló: {0}", raidRes.ErrorMessage));
                        throw new InvalidOperationException("Fallo al aplicar incursiones vanilla: " + raidRes.ErrorMessage);
                    }

                    var portalRes = VanillaWorldAdapter.SetPortalMode(portalMode);
                    if (!portalRes.Success)
                    {
                        failureReasons.Add(string.Format("VanillaWorldAdapter Portales falló: {0}", portalRes.ErrorMessage));
                        throw new InvalidOperationException("Fallo al aplicar portales vanilla: " + portalRes.ErrorMessage);
                    }

                    var deathRes = VanillaWorldAdapter.SetDeathPenaltyMode(deathMode);
                    if (!deathRes.Success)
                    {
                        failureReasons.Add(string.Format("VanillaWorldAdapter Penalizaciones de muerte falló: {0}", deathRes.ErrorMessage));
                        throw new InvalidOperationException("Fallo al aplicar penalización de muerte vanilla: " + deathRes.ErrorMessage);
                    }

                    var buildRes = VanillaWorldAdapter.SetFreeBuild(freeBuild);
                    if (!buildRes.Success)
                    {
                        failureReasons.Add(string.Format("VanillaWorldAdapter Construcción libre falló: {0}", buildRes.ErrorMessage));
                        throw new InvalidOperationException("Fallo al aplicar construcción libre vanilla: " + buildRes.ErrorMessage);
                    }

                    var craftRes = VanillaWorldAdapter.SetFreeCraft(freeCraft);
                    if (!craftRes.Success)
                    {
                        failureReasons.Add(string.Format("VanillaWorldAdapter Fabricación libre falló: {0}", craftRes.ErrorMessage));
                        throw new InvalidOperationException("Fallo al aplicar fabricación libre vanilla: " + craftRes.ErrorMessage);
                    }

                    float stamina = resolved.StaminaRate.EffectiveValue;
                    float moveStamina = resolved.MoveStaminaRate.EffectiveValue;
                    float staminaRegen = resolved.StaminaRegenRate.EffectiveValue;

                    var stamRes = VanillaWorldAdapter.SetStaminaRates(stamina, moveStamina, staminaRegen);
                    if (!stamRes.Success)
                    {
                        failureReasons.Add(string.Format("VanillaWorldAdapter Estamina falló: {0}", stamRes.ErrorMessage));
                        throw new InvalidOperationException("Fallo al aplicar estamina vanilla: " + stamRes.ErrorMessage);
                    }

                    // The vanilla summary step is recorded only after all eight vanilla calls have
                    // succeeded.
                    appliedSteps.Add(string.Format("Vanilla aplicado: PlayerDmg={0:F2}, EnemyDmg={1:F2}, Resources={2:F2}, Raids={3} (x{4:F2}), Portals={5}, Death={6}, FreeBuild={7}, FreeCraft={8}, Stamina={9:F2}, MoveStamina={10:F2}, StaminaRegen={11:F2}",
                        playerDmg, enemyDmg, resRate, raidEnabled, raidRate, portalMode, deathMode, freeBuild, freeCraft, stamina, moveStamina, staminaRegen));
                }

                // 2. Apply SLS Settings
                if (StarLevelSystemAdapter.IsConfigFileAvailable)
                {
                    // expectedHash carries the content hash of the star level config as last seen.
                    // Each write receives it, and after a successful write a fresh snapshot
                    // supplies the new hash. That way the next write's check matches the file this
                    // method just wrote.
                    string expectedHash = slsSnapshot != null ? slsSnapshot.ContentHashSha256 : null;

                    foreach (KeyValuePair<string, ResolvedSetting<int>> kv in resolved.BiomeStarCaps)
                    {
                        string biome = kv.Key;
                        int target = kv.Value.EffectiveValue;
                        // Biomes already at their target are not written. A cap that cannot be
                        // read, which the verify phase treats as -1, differs from any target and
                        // is therefore written.
                        int current = StarLevelSystemAdapter.ReadBiomeStarCap(biome);
                        if (current != target)
                        {
                            var slsRes = StarLevelSystemAdapter.SetBiomeMaxLevelOverride(biome, target, expectedHash);
                            if (!slsRes.Success)
                            {
                                failureReasons.Add(string.Format("StarLevelSystemAdapter falló en {0}: {1}", biome, slsRes.ErrorMessage));
                                throw new InvalidOperationException(string.Format("Fallo al actualizar estrella en {0}: {1}", biome, slsRes.ErrorMessage));
                            }
                            slsChanged = true;
                            SlsConfigSnapshot afterSnapshot = StarLevelSystemAdapter.CaptureCurrentState();
                            expectedHash = afterSnapshot != null ? afterSnapshot.ContentHashSha256 : null;
                            appliedSteps.Add(string.Format("SLS aplicado: {0} = {1}★", biome, target));
                        }
                    }

                    float starRate = resolved.StarCreatureRate.EffectiveValue;
                    int slsCeiling = resolved.GlobalCeilingStars;
                    string distReason;
                    // The distribution is rewritten only when the adapter reports that the current
                    // one does not fit this rate and ceiling.
                    bool needsDist = !StarLevelSystemAdapter.HasValidExponentialStarDistribution(starRate, slsCeiling, out distReason);

                    if (needsDist)
                    {
                        var slsDistRes = StarLevelSystemAdapter.SetDefaultStarDistribution(starRate, slsCeiling, expectedHash);
                        if (!slsDistRes.Success)
                        {
                            failureReasons.Add(string.Format("StarLevelSystemAdapter falló en distribución de estrellas: {0}", slsDistRes.ErrorMessage));
                            throw new InvalidOperationException(string.Format("Fallo al actualizar distribución de estrellas: {0}", slsDistRes.ErrorMessage));
                        }
                        slsChanged = true;
                        SlsConfigSnapshot afterDistSnapshot = StarLevelSystemAdapter.CaptureCurrentState();
                        expectedHash = afterDistSnapshot != null ? afterDistSnapshot.ContentHashSha256 : null;
                        appliedSteps.Add(string.Format("SLS distribución aplicada: Frecuencia={0:P0}, Techo={1}★", starRate, slsCeiling));
                    }

                    // 2.5 SLS Scalings (Health & Damage)
                    float bHealth = resolved.EnemyBaseHealth.EffectiveValue;
                    float hMult = resolved.StarHealthMultiplier.EffectiveValue;
                    float dMult = resolved.StarDamageMultiplier.EffectiveValue;

                    // Defaults to writing: if the scaling values cannot be read, they are written.
                    // They are skipped only when all three are within 0.005 of their targets; for
                    // example, 1.502 against 1.5 is skipped.
                    bool scalingNeedsUpdate = true;
                    float actualHealth, actualHMult, actualDMult;
                    if (StarLevelSystemAdapter.ReadCreatureScalingRates(out actualHealth, out actualHMult, out actualDMult))
                    {
                        if (Math.Abs(actualHealth - bHealth) < 0.005f &&
                            Math.Abs(actualHMult - hMult) < 0.005f &&
                            Math.Abs(actualDMult - dMult) < 0.005f)
                        {
                            scalingNeedsUpdate = false;
                        }
                    }

                    if (scalingNeedsUpdate)
                    {
                        var scalingRes = StarLevelSystemAdapter.SetCreatureScalingRates(bHealth, hMult, dMult, expectedHash);
                        if (!scalingRes.Success)
                        {
                            failureReasons.Add(string.Format("StarLevelSystemAdapter falló en escalado de criaturas: {0}", scalingRes.ErrorMessage));
                            throw new InvalidOperationException(string.Format("Fallo al actualizar escalado de criaturas SLS: {0}", scalingRes.ErrorMessage));
                        }
                        slsChanged = true;
                        SlsConfigSnapshot afterScalingSnapshot = StarLevelSystemAdapter.CaptureCurrentState();
                        expectedHash = afterScalingSnapshot != null ? afterScalingSnapshot.ContentHashSha256 : null;
                        appliedSteps.Add(string.Format("SLS escalado aplicado: BaseHealth={0:F2}x, Health/lvl={1:F2}x, Dmg/lvl={2:F2}x", bHealth, hMult, dMult));
                    }
                }

                // 3. Apply EpicMMO Settings
                if (EpicMMOAdapter.IsConfigFileAvailable)
                {
                    float expRate = resolved.EpicMmoExpRate.EffectiveValue;
                    int eMmoMaxLvl = resolved.EpicMmoMaxLevel.EffectiveValue;
                    int eMmoFreePt = resolved.EpicMmoFreePoints.EffectiveValue;
                    bool eMmoLowDmg = resolved.EpicMmoLowDamageLevel.EffectiveValue;
                    float ePhysDmg = resolved.EpicMmoPhysicDamage.EffectiveValue;
                    float ePhysArmor = resolved.EpicMmoPhysicArmor.EffectiveValue;
                    float eAddHp = resolved.EpicMmoHealthPerPoint.EffectiveValue;

                    bool eMmoNeedsUpdate = true;
                    // Compares against the snapshot taken before any write, using a 0.005
                    // tolerance for rates and exact matches for levels, points and the flag. A
                    // missing snapshot forces a write.
                    if (epicMmoSnapshot != null &&
                        Math.Abs(epicMmoSnapshot.ExpRate - expRate) < 0.005f &&
                        epicMmoSnapshot.MaxLevel == eMmoMaxLvl &&
                        epicMmoSnapshot.FreePointsPerLevel == eMmoFreePt &&
                        epicMmoSnapshot.LowDamageLevel == eMmoLowDmg &&
                        Math.Abs(epicMmoSnapshot.PhysicDamage - ePhysDmg) < 0.005f &&
                        Math.Abs(epicMmoSnapshot.PhysicArmor - ePhysArmor) < 0.005f &&
                        Math.Abs(epicMmoSnapshot.AddHp - eAddHp) < 0.005f)
                    {
                        eMmoNeedsUpdate = false;
                    }

                    if (eMmoNeedsUpdate)
                    {
                        // EpicMMO is written once, so the pre-apply hash is enough and no fresh
                        // snapshot is taken afterwards.
                        string emmoExpectedHash = epicMmoSnapshot != null ? epicMmoSnapshot.ContentHashSha256 : null;
                        var emmoRes = EpicMMOAdapter.SetConfiguration(expRate, eMmoMaxLvl, eMmoFreePt, eMmoLowDmg, ePhysDmg, ePhysArmor, eAddHp, emmoExpectedHash);
                        if (!emmoRes.Success)
                        {
                            failureReasons.Add(string.Format("EpicMMOAdapter falló: {0}", emmoRes.ErrorMessage));
                            throw new InvalidOperationException("Fallo al aplicar configuración EpicMMO: " + emmoRes.ErrorMessage);
                        }
                        epicMmoChanged = true;
                        appliedSteps.Add(string.Format("EpicMMO aplicado: Exp={0:F2}x, MaxLvl={1}, Points/lvl={2}, LowDmg={3}, PhysDmg={4:F2}x, PhysArmor={5:F2}x, Hp/pt={6:F2}",
                            expRate, eMmoMaxLvl, eMmoFreePt, eMmoLowDmg, ePhysDmg, ePhysArmor, eAddHp));
                    }
                }

                // 4. Apply EpicLoot Settings
                if (EpicLootAdapter.IsConfigFileAvailable)
                {
                    float eLootDrop = resolved.EpicLootDropRate.EffectiveValue;
                    float eLootScale = resolved.EpicLootStarScaling.EffectiveValue;
                    float eLootRatio = resolved.EpicLootItemRatio.EffectiveValue;
                    float eLootSetChance = resolved.EpicLootSetChance.EffectiveValue;

                    // Same skip rule as EpicMMO: all four values within 0.005 of the pre-apply
                    // snapshot means no write, and a missing snapshot forces one.
                    bool loreNeedsUpdate = true;
                    if (epicLootSnapshot != null &&
                        Math.Abs(epicLootSnapshot.GlobalDropRateModifier - eLootDrop) < 0.005f &&
                        Math.Abs(epicLootSnapshot.StarLootScaling - eLootScale) < 0.005f &&
                        Math.Abs(epicLootSnapshot.ItemDropRatio - eLootRatio) < 0.005f &&
                        Math.Abs(epicLootSnapshot.SetItemDropChance - eLootSetChance) < 0.005f)
                    {
                        loreNeedsUpdate = false;
                    }

                    if (loreNeedsUpdate)
                    {
                        string elootExpectedHash = epicLootSnapshot != null ? epicLootSnapshot.ContentHashSha256 : null;
                        var lootRes = EpicLootAdapter.ApplyConfiguration(eLootDrop, eLootScale, eLootRatio, eLootSetChance, elootExpectedHash);
                        if (!lootRes.Success)
                        {
                            failureReasons.Add(string.Format("EpicLootAdapter falló: {0}", lootRes.ErrorMessage));
                            throw new InvalidOperationException("Fallo al aplicar configuración EpicLoot: " + lootRes.ErrorMessage);
                        }
                        epicLootChanged = true;
                        appliedSteps.Add(string.Format("EpicLoot aplicado: DropRate={0:F2}x, StarScaling={1:F2}x, ItemRatio={2:F2}, SetChance={3:F2}",
                            eLootDrop, eLootScale, eLootRatio, eLootSetChance));
                    }
                }

                // 5. Defensive Verify Phase
                if (VanillaWorldAdapter.IsAvailable)
                {
                    // Verification re-reads live values and collects mismatches instead of
                    // throwing, so every discrepancy is reported at once. Vanilla checks the
                    // resource rate, raids, enemy speed/size and the three stamina rates, with a
                    // 0.05 tolerance for floats. For example, a resource rate of 1.5 read back as
                    // 1.53 passes, but 1.56 fails.
                    float actualRes = VanillaWorldAdapter.ReadEffectiveResourceRate();
                    bool actualRaids = VanillaWorldAdapter.ReadAreRaidsEnabled();
                    float actualPDmg = VanillaWorldAdapter.ReadEffectivePlayerDamage();
                    float actualEDmg = VanillaWorldAdapter.ReadEffectiveEnemyDamage();
                    float actualESpeed = VanillaWorldAdapter.ReadEffectiveEnemySpeedSize();

                    if (Math.Abs(actualRes - resolved.ResourceRate.EffectiveValue) > 0.05f)
                    {
                        failureReasons.Add(string.Format("Discrepancia en Recursos: esperado {0}, efectivo {1}",
                            resolved.ResourceRate.EffectiveValue, actualRes));
                    }
                    if (actualRaids != resolved.RaidsEnabled.EffectiveValue)
                    {
                        failureReasons.Add(string.Format("Discrepancia en Incursiones: esperado {0}, efectivo {1}",
                            resolved.RaidsEnabled.EffectiveValue, actualRaids));
                    }
                    if (Math.Abs(actualESpeed - resolved.EnemySpeedSize.EffectiveValue) > 0.05f)
                    {
                        failureReasons.Add(string.Format("Discrepancia en EnemySpeedSize: esperado {0}, efectivo {1}",
                            resolved.EnemySpeedSize.EffectiveValue, actualESpeed));
                    }

                    // D-09.2 / D-09.4: Verify Stamina settings
                    float actualStamina = VanillaWorldAdapter.ReadEffectiveStaminaRate();
                    float actualMoveStamina = VanillaWorldAdapter.ReadEffectiveMoveStaminaRate();
                    float actualStaminaRegen = VanillaWorldAdapter.ReadEffectiveStaminaRegenRate();

                    if (Math.Abs(actualStamina - resolved.StaminaRate.EffectiveValue) > 0.05f)
                    {
                        failureReasons.Add(string.Format("Discrepancia en StaminaRate: esperado {0}, efectivo {1}",
                            resolved.StaminaRate.EffectiveValue, actualStamina));
                    }
                    if (Math.Abs(actualMoveStamina - resolved.MoveStaminaRate.EffectiveValue) > 0.05f)
                    {
                        failureReasons.Add(string.Format("Discrepancia en MoveStaminaRate: esperado {0}, efectivo {1}",
                            resolved.MoveStaminaRate.EffectiveValue, actualMoveStamina));
                    }
                    if (Math.Abs(actualStaminaRegen - resolved.StaminaRegenRate.EffectiveValue) > 0.05f)
                    {
                        failureReasons.Add(string.Format("Discrepancia en StaminaRegenRate: esperado {0}, efectivo {1}",
                            resolved.StaminaRegenRate.EffectiveValue, actualStaminaRegen));
                    }
                }

                if (StarLevelSystemAdapter.IsConfigFileAvailable)
                {
                    foreach (KeyValuePair<string, ResolvedSetting<int>> kv in resolved.BiomeStarCaps)
                    {
                        int actualStar = StarLevelSystemAdapter.ReadBiomeStarCap(kv.Key);
                        // A read of -1 is treated as unreadable and skipped rather than reported.
                        if (actualStar != -1 && actualStar != kv.Value.EffectiveValue)
                        {
                            failureReasons.Add(string.Format("Discrepancia en SLS {0}: esperado {1}★, efectivo {2}★",
                                kv.Key, kv.Value.EffectiveValue, actualStar));
                        }
                    }

                    float actualFreq;
                    int actualCeil;
                    // Frequency is compared only when it can be read, with a tighter 0.01
                    // tolerance than the 0.05 used for the scaling checks below.
                    if (StarLevelSystemAdapter.ReadDefaultStarFrequency(out actualFreq, out actualCeil) &&
                        Math.Abs(actualFreq - resolved.StarCreatureRate.EffectiveValue) > 0.01f)
                    {
                        failureReasons.Add(string.Format("Discrepancia en SLS Frecuencia: esperado {0:P0}, efectivo {1:P0}",
                            resolved.StarCreatureRate.EffectiveValue, actualFreq));
                    }

                    float actualBaseHealth, actualHealthMult, actualDmgMult;
                    if (StarLevelSystemAdapter.ReadCreatureScalingRates(out actualBaseHealth, out actualHealthMult, out actualDmgMult))
                    {
                        if (Math.Abs(actualBaseHealth - resolved.EnemyBaseHealth.EffectiveValue) > 0.05f)
                        {
                            failureReasons.Add(string.Format("Discrepancia en SLS BaseHealth: esperado {0:F2}, efectivo {1:F2}",
                                resolved.EnemyBaseHealth.EffectiveValue, actualBaseHealth));
                        }
                        if (Math.Abs(actualHealthMult - resolved.StarHealthMultiplier.EffectiveValue) > 0.05f)
                        {
                            failureReasons.Add(string.Format("Discrepancia en SLS StarHealthMultiplier: esperado {0:F2}, efectivo {1:F2}",
                                resolved.StarHealthMultiplier.EffectiveValue, actualHealthMult));
                        }
                        if (Math.Abs(actualDmgMult - resolved.StarDamageMultiplier.EffectiveValue) > 0.05f)
                        {
                            failureReasons.Add(string.Format("Discrepancia en SLS StarDamageMultiplier: esperado {0:F2}, efectivo {1:F2}",
                                resolved.StarDamageMultiplier.EffectiveValue, actualDmgMult));
                        }
                    }
                }

                if (EpicMMOAdapter.IsConfigFileAvailable)
                {
                    // A fresh snapshot is captured for verification. If capture returns null, all
                    // of this adapter's checks are skipped.
                    EpicMmoSnapshot currentEmmo = EpicMMOAdapter.CaptureCurrentState();
                    if (currentEmmo != null)
                    {
                        if (Math.Abs(currentEmmo.ExpRate - resolved.EpicMmoExpRate.EffectiveValue) > 0.01f)
                        {
                            failureReasons.Add(string.Format("Discrepancia en EpicMMO ExpRate: esperado {0:F2}, efectivo {1:F2}",
                                resolved.EpicMmoExpRate.EffectiveValue, currentEmmo.ExpRate));
                        }
                        if (currentEmmo.MaxLevel != resolved.EpicMmoMaxLevel.EffectiveValue)
                        {
                            failureReasons.Add(string.Format("Discrepancia en EpicMMO MaxLevel: esperado {0}, efectivo {1}",
                                resolved.EpicMmoMaxLevel.EffectiveValue, currentEmmo.MaxLevel));
                        }
                        if (currentEmmo.FreePointsPerLevel != resolved.EpicMmoFreePoints.EffectiveValue)
                        {
                            failureReasons.Add(string.Format("Discrepancia en EpicMMO FreePoints: esperado {0}, efectivo {1}",
                                resolved.EpicMmoFreePoints.EffectiveValue, currentEmmo.FreePointsPerLevel));
                        }
                        if (currentEmmo.LowDamageLevel != resolved.EpicMmoLowDamageLevel.EffectiveValue)
                        {
                            failureReasons.Add(string.Format("Discrepancia en EpicMMO LowDamageLevel: esperado {0}, efectivo {1}",
                                resolved.EpicMmoLowDamageLevel.EffectiveValue, currentEmmo.LowDamageLevel));
                        }
                        if (Math.Abs(currentEmmo.PhysicDamage - resolved.EpicMmoPhysicDamage.EffectiveValue) > 0.01f)
                        {
                            failureReasons.Add(string.Format("Discrepancia en EpicMMO PhysicDamage: esperado {0:F2}, efectivo {1:F2}",
                                resolved.EpicMmoPhysicDamage.EffectiveValue, currentEmmo.PhysicDamage));
                        }
                        if (Math.Abs(currentEmmo.PhysicArmor - resolved.EpicMmoPhysicArmor.EffectiveValue) > 0.01f)
                        {
                            failureReasons.Add(string.Format("Discrepancia en EpicMMO PhysicArmor: esperado {0:F2}, efectivo {1:F2}",
                                resolved.EpicMmoPhysicArmor.EffectiveValue, currentEmmo.PhysicArmor));
                        }
                        if (Math.Abs(currentEmmo.AddHp - resolved.EpicMmoHealthPerPoint.EffectiveValue) > 0.01f)
                        {
                            failureReasons.Add(string.Format("Discrepancia en EpicMMO HealthPerPoint: esperado {0:F2}, efectivo {1:F2}",
                                resolved.EpicMmoHealthPerPoint.EffectiveValue, currentEmmo.AddHp));
                        }
                    }
                }

                if (EpicLootAdapter.IsConfigFileAvailable)
                {
                    EpicLootSnapshot currentLoot = EpicLootAdapter.CaptureCurrentState();
                    if (currentLoot != null)
                    {
                        if (Math.Abs(currentLoot.GlobalDropRateModifier - resolved.EpicLootDropRate.EffectiveValue) > 0.01f)
                        {
                            failureReasons.Add(string.Format("Discrepancia en EpicLoot DropRate: esperado {0:F2}, efectivo {1:F2}",
                                resolved.EpicLootDropRate.EffectiveValue, currentLoot.GlobalDropRateModifier));
                        }
                        if (Math.Abs(currentLoot.StarLootScaling - resolved.EpicLootStarScaling.EffectiveValue) > 0.01f)
                        {
                            failureReasons.Add(string.Format("Discrepancia en EpicLoot StarScaling: esperado {0:F2}, efectivo {1:F2}",
                                resolved.EpicLootStarScaling.EffectiveValue, currentLoot.StarLootScaling));
                        }
                        if (Math.Abs(currentLoot.ItemDropRatio - resolved.EpicLootItemRatio.EffectiveValue) > 0.01f)
                        {
                            failureReasons.Add(string.Format("Discrepancia en EpicLoot ItemRatio: esperado {0:F2}, efectivo {1:F2}",
                                resolved.EpicLootItemRatio.EffectiveValue, currentLoot.ItemDropRatio));
                        }
                        if (Math.Abs(currentLoot.SetItemDropChance - resolved.EpicLootSetChance.EffectiveValue) > 0.01f)
                        {
                            failureReasons.Add(string.Format("Discrepancia en EpicLoot SetChance: esperado {0:F2}, efectivo {1:F2}",
                                resolved.EpicLootSetChance.EffectiveValue, currentLoot.SetItemDropChance));
                        }
                    }
                }

                // The mismatches found above are turned into one exception, so they take the same
                // rollback path as a failed write.
                if (failureReasons.Count > 0)
                    throw new InvalidOperationException("Discrepancias detectadas tras la aplicación");

                // 6. Success: Save persistence & Update active profile
                SaveWorldProfile(profile);
                SetActiveProfile(profile);
                SyncInMemoryTameMateState(profile.BasePreset, resolved);
                AutonomousDifficultyBalance.InvalidateCache();

                return CoordinatorResult.Ok("", resolved, appliedSteps);
            }
            catch (Exception ex)
            {
                // Rollback runs in apply order, and only for adapters whose changed flag is set
                // and whose snapshot exists. Each failed rollback is recorded and makes the status
                // PartialFailureUnrecovered. Exceptions thrown by the adapters themselves also
                // land here; their message appears in the result even when failureReasons has no
                // entry for them.
                if (rollbackOnPartialFailure)
                {
                    bool rbSuccess = true;

                    if (vanillaChanged && vanillaSnapshot != null)
                    {
                        bool r = VanillaWorldAdapter.Rollback(vanillaSnapshot);
                        if (r) rollbackSteps.Add("VanillaWorldAdapter revertido al checkpoint previo");
                        else { rbSuccess = false; failureReasons.Add("Fallo al revertir VanillaWorldAdapter"); }
                    }

                    if (slsChanged && slsSnapshot != null)
                    {
                        bool r = StarLevelSystemAdapter.Rollback(slsSnapshot);
                        if (r) rollbackSteps.Add("StarLevelSystemAdapter revertido al checkpoint previo");
                        else { rbSuccess = false; failureReasons.Add("Fallo al revertir StarLevelSystemAdapter"); }
                    }

                    if (epicMmoChanged && epicMmoSnapshot != null)
                    {
                        bool r = EpicMMOAdapter.Rollback(epicMmoSnapshot);
                        if (r) rollbackSteps.Add("EpicMMOAdapter revertido al checkpoint previo");
                        else { rbSuccess = false; failureReasons.Add("Fallo al revertir EpicMMOAdapter"); }
                    }

                    if (epicLootChanged && epicLootSnapshot != null)
                    {
                        bool r = EpicLootAdapter.Rollback(epicLootSnapshot);
                        if (r) rollbackSteps.Add("EpicLootAdapter revertido al checkpoint previo");
                        else { rbSuccess = false; failureReasons.Add("Fallo al revertir EpicLootAdapter"); }
                    }

                    CoordinatorStatus status = rbSuccess ? CoordinatorStatus.PartialFailureRecovered : CoordinatorStatus.PartialFailureUnrecovered;
                    return CoordinatorResult.Fail(
                        status,
                        string.Format("Transacción abortada: {0}", ex.Message),
                        resolved,
                        failureReasons,
                        rollbackSteps);
                }
                else
                {
                    // Without rollback the status is always PartialFailureUnrecovered, even when
                    // no adapter had been changed yet.
                    return CoordinatorResult.Fail(
                        CoordinatorStatus.PartialFailureUnrecovered,
                        string.Format("Transacción fallida sin reversión: {0}", ex.Message),
                        resolved,
                        failureReasons);
                }
            }
        }

        /// <summary>
        /// Switches to another world: loads its profile, caches it, syncs only the preset into
        /// TameMate's config and invalidates the balance cache. The damage multipliers keep their
        /// previous values. Adapters are written only when autoApply is true and vanilla authority
        /// holds. ApplyConfiguration's own checks and result then take over, including its need for
        /// all four adapters to have authority.
        /// </summary>
        public static CoordinatorResult SwitchWorldContext(string newWorldId, bool autoApply = false)
        {
            if (string.IsNullOrEmpty(newWorldId))
                newWorldId = GetActiveWorldId();

            WorldDifficultyProfile profile = LoadWorldProfile(newWorldId);
            SetActiveProfile(profile);
            SyncInMemoryTameMateState(profile.BasePreset, null);
            AutonomousDifficultyBalance.InvalidateCache();

            // Resolved for the success result; on the autoApply path, ApplyConfiguration resolves
            // the profile again.
            ResolvedDifficultyState resolved = ResolveState(profile);

            if (autoApply && VanillaWorldAdapter.HasAuthority())
                return ApplyConfiguration(profile);

            return CoordinatorResult.Ok(
                string.Format("Contexto de mundo cambiado a {0}", newWorldId),
                resolved);
        }

        /// <summary>
        /// Brings the world's adapters in line with its profile. When the world has no profile file
        /// yet, it first seeds the profile from the current star level config. It always ends in
        /// ApplyConfiguration, which saves the profile on success, so the first successful run
        /// whose save works creates the world's file.
        /// </summary>
        public static CoordinatorResult EnsureWorldDifficultySynchronized(string worldId = null)
        {
            if (string.IsNullOrEmpty(worldId))
                worldId = GetActiveWorldId();

            string filePath = GetProfileFilePath(worldId);
            // Existence is checked before LoadWorldProfile, which never creates the file. This
            // tells a stored profile apart from a default one built from the .cfg chain.
            bool exists = System.IO.File.Exists(filePath);

            WorldDifficultyProfile profile = LoadWorldProfile(worldId);

            // Only vanilla and star level authority are checked here; ApplyConfiguration later
            // also requires EpicMMO and EpicLoot authority.
            if (!VanillaWorldAdapter.HasAuthority() || !StarLevelSystemAdapter.HasAuthority())
            {
                ResolvedDifficultyState failState = ResolveState(profile);
                return CoordinatorResult.Fail(
                    CoordinatorStatus.Unauthorized,
                    "Unauthorized: Solo el servidor/host puede sincronizar la configuración del mundo y StarLevelSystem.",
                    failState);
            }

            // The import runs only for worlds without a profile file, and only when the star level
            // config exists. Stored profiles are applied as they are.
            if (!exists && StarLevelSystemAdapter.IsConfigFileAvailable)
            {
                string distInconsistencyReason;
                bool hasInconsistency = StarLevelSystemAdapter.HasDemonstratedDistributionInconsistency(out distInconsistencyReason);

                // When the current distribution is consistent, values already set in the star
                // level config are kept. They are copied into the profile as overrides, so the
                // apply below does not reset them to preset defaults.
                if (!hasInconsistency)
                {
                    // El YAML es coherente. Solo importamos lo que sea fiel a la teoria pura exponencial de D-09.2.
                    PresetDefinition def = PresetDefinition.Get(profile.BasePreset);
                    Dictionary<string, int> actualSls = StarLevelSystemAdapter.ReadAllBiomeStarCaps();

                    if (actualSls != null && def.DefaultStarCaps != null)
                    {
                        int defaultCap;
                        foreach (KeyValuePair<string, int> kv in actualSls)
                        {
                            // Only biomes the preset knows are imported, only with caps from 0 to
                            // 16, and only when they differ from the preset default. Example: with
                            // preset cap 3, a read of 5 becomes an override of 5. A read of 3 adds
                            // nothing, and a read of -1 is skipped.
                            if (def.DefaultStarCaps.TryGetValue(kv.Key, out defaultCap) && kv.Value >= 0 && kv.Value <= 16)
                            {
                                if (kv.Value != defaultCap)
                                {
                                    profile.BiomeStarCapOverrides[kv.Key] = kv.Value;
                                }
                            }
                        }
                    }

                    float actualStarRate;
                    int actualStarCeil;
                    if (StarLevelSystemAdapter.ReadDefaultStarFrequency(out actualStarRate, out actualStarCeil))
                    {
                        // The frequency is imported when it lies between 0.01 and 0.99 and is at
                        // least 0.005 away from the preset rate. For example, with a preset of
                        // 0.2, a read of 0.35 becomes an override, while a read of 0.203 does not.
                        if (actualStarRate >= 0.01f && actualStarRate <= 0.99f && Math.Abs(actualStarRate - def.StarCreatureRate) >= 0.005f)
                        {
                            profile.StarCreatureRateOverride = actualStarRate;
                        }
                    }
                }
                else
                {
                    // With an inconsistent distribution nothing is imported, so the apply below
                    // overwrites the star level config with the preset's values.
                    if (Log != null)
                        Log.LogInfo(string.Format("[DifficultyCoordinator] D-09.9.8 detected LevelSettings.yaml distribution inconsistency in sidecar-less world '{0}' (Preset={1}): {2} Repairing to D-09.2 matrix.",
                            worldId, profile.BasePreset, distInconsistencyReason));
                }
            }

            // Both branches end here, so the profile, whether seeded or not, goes through the full
            // cycle of authority check, apply, verify and rollback.
            return ApplyConfiguration(profile);
        }
    }
}

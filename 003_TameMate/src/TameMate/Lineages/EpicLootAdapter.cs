/*
 * Reads, rewrites and restores the EpicLoot plugin's balance settings without a compile-time
 * reference to it, and forwards item queries to its API by reflection. CaptureCurrentState reads
 * the cfg file under a shared lock, hashes and parses it, then overlays any live values from the
 * loaded plugin's config entries. The first capture is kept as a baseline. ApplyConfiguration
 * checks authority and an optional expected hash, rewrites four float keys in place, writes a .bak
 * copy, pushes the values into live memory and returns a fresh capture. Rollback writes a
 * snapshot's raw text back and syncs memory again. Changing the config path clears the baseline,
 * so the next capture becomes the new one.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// Pure-data copy of the EpicLoot configuration parameters.
    /// Contains zero references to Unity containers, GameObjects, or scene types.
    /// </summary>
    public sealed class EpicLootSnapshot
    {
        /// <summary>
        /// Set in the constructor to the time of creation. Clone copies it instead of taking a new
        /// time.
        /// </summary>
        public DateTime CapturedAtUtc { get; set; }
        public string FilePath { get; set; }
        /// <summary>
        /// Uppercase hex SHA-256 of the file text, as produced by ComputeSha256. It is empty when
        /// no file was read.
        /// </summary>
        public string ContentHashSha256 { get; set; }

        // Balance parameters
        public float GlobalDropRateModifier { get; set; }
        public float StarLootScaling { get; set; }
        public float ItemDropRatio { get; set; }
        public float SetItemDropChance { get; set; }
        public bool HealthCriticalEnchantments { get; set; }

        // Raw file content
        public string RawCfgContent { get; set; }

        /// <summary>
        /// These defaults remain for any key that the file lacks or that fails to parse.
        /// </summary>
        public EpicLootSnapshot()
        {
            CapturedAtUtc = DateTime.UtcNow;
            FilePath = string.Empty;
            ContentHashSha256 = string.Empty;
            GlobalDropRateModifier = 1.0f;
            StarLootScaling = 1.0f;
            ItemDropRatio = 0.7f;
            SetItemDropChance = 0.15f;
            HealthCriticalEnchantments = true;
            RawCfgContent = string.Empty;
        }

        /// <summary>
        /// Member-wise copy. Strings are immutable, so the copy shares no mutable state with the
        /// original.
        /// </summary>
        public EpicLootSnapshot Clone()
        {
            return new EpicLootSnapshot
            {
                CapturedAtUtc = this.CapturedAtUtc,
                FilePath = this.FilePath,
                ContentHashSha256 = this.ContentHashSha256,
                GlobalDropRateModifier = this.GlobalDropRateModifier,
                StarLootScaling = this.StarLootScaling,
                ItemDropRatio = this.ItemDropRatio,
                SetItemDropChance = this.SetItemDropChance,
                HealthCriticalEnchantments = this.HealthCriticalEnchantments,
                RawCfgContent = this.RawCfgContent
            };
        }
    }

    /// <summary>
    /// Result status of EpicLoot configuration operations, carrying snapshots.
    /// </summary>
    public sealed class EpicLootResult
    {
        public bool Success { get; private set; }
        public EpicLootSnapshot Snapshot { get; private set; }
        public string ErrorMessage { get; private set; }

        private EpicLootResult(bool success, EpicLootSnapshot snapshot, string errorMessage)
        {
            Success = success;
            Snapshot = snapshot;
            // A null message becomes empty, so ErrorMessage is never null.
            ErrorMessage = errorMessage ?? string.Empty;
        }

        public static EpicLootResult Ok(EpicLootSnapshot snapshot)
        {
            return new EpicLootResult(true, snapshot, null);
        }

        public static EpicLootResult Fail(string error)
        {
            // Failures carry no snapshot.
            return new EpicLootResult(false, null, error);
        }
    }

    /// <summary>
    /// Adapter and thin facade for EpicLoot. Provides free-standing detection and safe parameters read/write 
    /// without importing any types or compilation constants from the EpicLoot runtime.
    /// </summary>
    public static class EpicLootAdapter
    {
        public const string EpicLootPluginGuid = "randyknapp.mods.epicloot";
        public const string EpicLootConfigFileName = "randyknapp.mods.epicloot.cfg";

        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("TameMate.EpicLootAdapter");
        private static string s_customConfigPath = null;
        /// <summary>
        /// First snapshot captured since start or since the path last changed. Only
        /// CaptureCurrentState sets it.
        /// </summary>
        private static EpicLootSnapshot s_baselineSnapshot = null;
        /// <summary>
        /// Serializes reads and writes of the cfg file in CaptureCurrentState, ApplyConfiguration
        /// and Rollback within this process.
        /// </summary>
        private static readonly object s_fileLock = new object();

        /// <summary>
        /// Set a custom configuration file path for E2E/unit testing.
        /// </summary>
        /// <param name="path">Absolute or relative path to test config file, or null to reset to BepInEx default.</param>
        public static void SetCustomConfigPathForTesting(string path)
        {
            // Clearing the baseline makes the next capture record the state of the new file.
            s_customConfigPath = path;
            s_baselineSnapshot = null;
        }

        public static void ResetConfigPath()
        {
            s_customConfigPath = null;
            s_baselineSnapshot = null;
        }

        /// <summary>
        /// Returns a path whether or not the file exists. The order is test override, then BepInEx
        /// config directory, then the current working directory.
        /// </summary>
        public static string GetConfigFilePath()
        {
            if (!string.IsNullOrEmpty(s_customConfigPath))
            {
                return s_customConfigPath;
            }

            try
            {
                string bepConfigPath = BepInEx.Paths.ConfigPath;
                if (!string.IsNullOrEmpty(bepConfigPath))
                {
                    return Path.Combine(bepConfigPath, EpicLootConfigFileName);
                }
            }
            catch { }

            // Reached when Paths.ConfigPath is empty or throws.
            return Path.Combine(Directory.GetCurrentDirectory(), EpicLootConfigFileName);
        }

        /// <summary>
        /// Free-standing detection of the EpicLoot plugin presence at runtime.
        /// </summary>
        public static bool IsInstalled
        {
            get
            {
                // 1. Check BepInEx registry first
                try
                {
                    // Not cached, so each read repeats the registry lookup and possibly the
                    // assembly scan.
                    if (Chainloader.PluginInfos != null && Chainloader.PluginInfos.ContainsKey(EpicLootPluginGuid))
                    {
                        return true;
                    }
                }
                catch { }

                // 2. Tolerant scan over loaded assemblies as a robust fallback
                try
                {
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        string asmName = asm.GetName().Name;
                        if (string.Equals(asmName, "EpicLoot", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
                catch { }

                return false;
            }
        }

        public static bool IsConfigFileAvailable
        {
            get
            {
                try
                {
                    string path = GetConfigFilePath();
                    // Any exception while resolving the path or checking the file counts as
                    // unavailable.
                    return !string.IsNullOrEmpty(path) && File.Exists(path);
                }
                catch
                {
                    return false;
                }
            }
        }

        public static bool IsAvailable => IsInstalled || IsConfigFileAvailable;

        /// <summary>
        /// Checks the raw reference and bypasses Unity's overloaded == operator, which treats
        /// destroyed objects as null. A destroyed instance that is still referenced counts as
        /// present here.
        /// </summary>
        private static bool HasRef(UnityEngine.Object obj)
        {
            return !object.ReferenceEquals(obj, null);
        }

        /// <summary>
        /// Confirms whether local context holds server authority (e.g. host or dedicated server).
        /// </summary>
        public static bool HasAuthority()
        {
            // When ZNet.instance exists, authority follows IsServer(). With no instance, or when
            // an exception is thrown, the method returns true.
            try
            {
                if (HasRef(ZNet.instance))
                {
                    return ZNet.instance.IsServer();
                }
            }
            catch { }
            return true; // Default to true to allow single-player and unit testing
        }

        public static string ComputeSha256(string content)
        {
            // Null gives an empty string. An empty string is hashed normally.
            if (content == null) return string.Empty;
            using (var sha256 = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(content);
                byte[] hash = sha256.ComputeHash(bytes);
                var sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                {
                    // X2 writes each byte as two uppercase hex digits, so a SHA-256 hash gives 64
                    // characters.
                    sb.Append(hash[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Read and deserialize current configuration into a snapshot.
        /// </summary>
        public static EpicLootSnapshot CaptureCurrentState()
        {
            // Starts from the defaults. If the file is missing or unreadable they stay in place,
            // with FilePath still set.
            var snap = new EpicLootSnapshot();
            string filePath = GetConfigFilePath();
            snap.FilePath = filePath;

            lock (s_fileLock)
            {
                try
                {
                    if (File.Exists(filePath))
                    {
                        string content = File.ReadAllText(filePath, Encoding.UTF8);
                        snap.RawCfgContent = content;
                        snap.ContentHashSha256 = ComputeSha256(content);
                        // Raw text, hash and parsed values all come from the same read, so the
                        // hash matches RawCfgContent.
                        ParseCfgContent(content, snap);
                    }
                }
                catch (Exception ex)
                {
                    if (Log != null) Log.LogWarning($"[EpicLootAdapter] Error leyendo {filePath}: {ex.Message}");
                }
            }

            // Overlay live values from reflection if assembly is loaded in memory
            OverlayLiveMemoryValues(snap);

            // Cache baseline snapshot on first capture for rollback
            if (s_baselineSnapshot == null)
            {
                // Stored as a clone so that later changes to the returned snapshot do not alter
                // the baseline.
                s_baselineSnapshot = snap.Clone();
            }

            return snap;
        }

        private static void ParseCfgContent(string content, EpicLootSnapshot snap)
        {
            // Only fields whose keys appear with a parsable value are updated; the others keep
            // what snap already holds.
            if (string.IsNullOrEmpty(content) || snap == null) return;

            // Splitting on all three newline forms handles mixed line endings. "\r\n" comes first
            // so it is not split into two breaks.
            var lines = content.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            string currentSection = string.Empty;

            foreach (var line in lines)
            {
                string trimmed = line.Trim();
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    currentSection = trimmed.Substring(1, trimmed.Length - 2).Trim();
                    continue;
                }

                if (trimmed.StartsWith("#") || string.IsNullOrEmpty(trimmed) || !trimmed.Contains("="))
                {
                    continue;
                }

                int eqIndex = trimmed.IndexOf('=');
                string key = trimmed.Substring(0, eqIndex).Trim();
                string valStr = trimmed.Substring(eqIndex + 1).Trim();

                // StartsWith lets a header with more text after "2 - Balance" still match. Keys in
                // other sections are ignored.
                if (currentSection.StartsWith("2 - Balance", StringComparison.OrdinalIgnoreCase))
                {
                    if (key.Equals("Global Drop Rate Modifier", StringComparison.OrdinalIgnoreCase))
                    {
                        // NumberStyles.Any with the invariant culture reads "1.50" as 1.5 whatever
                        // the system locale. A failed parse leaves the current value.
                        if (float.TryParse(valStr, NumberStyles.Any, CultureInfo.InvariantCulture, out float val))
                            snap.GlobalDropRateModifier = val;
                    }
                    else if (key.Equals("Star Loot Scaling", StringComparison.OrdinalIgnoreCase))
                    {
                        if (float.TryParse(valStr, NumberStyles.Any, CultureInfo.InvariantCulture, out float val))
                            snap.StarLootScaling = val;
                    }
                    else if (key.Equals("Item Drop Ratio", StringComparison.OrdinalIgnoreCase))
                    {
                        if (float.TryParse(valStr, NumberStyles.Any, CultureInfo.InvariantCulture, out float val))
                            snap.ItemDropRatio = val;
                    }
                    else if (key.Equals("Set Item Drop Chance", StringComparison.OrdinalIgnoreCase))
                    {
                        if (float.TryParse(valStr, NumberStyles.Any, CultureInfo.InvariantCulture, out float val))
                            snap.SetItemDropChance = val;
                    }
                    else if (key.Equals("Health Critical Enchantments", StringComparison.OrdinalIgnoreCase))
                    {
                        // bool.TryParse accepts true or false in any case. Anything else keeps the
                        // current value.
                        if (bool.TryParse(valStr, out bool val))
                            snap.HealthCriticalEnchantments = val;
                    }
                }
            }
        }

        /// <summary>
        /// Each live field read here replaces the value parsed from the file, and the file value is
        /// the fallback when the read fails.
        /// </summary>
        private static void OverlayLiveMemoryValues(EpicLootSnapshot snap)
        {
            if (snap == null) return;

            try
            {
                // Assembly-qualified lookup that returns null instead of throwing when the plugin
                // is not loaded, leaving the file values untouched.
                Type elConfigType = Type.GetType("EpicLoot.Config.ELConfig, EpicLoot", throwOnError: false);
                if (elConfigType == null) return;

                snap.GlobalDropRateModifier = GetConfigEntryValue(elConfigType, "GlobalDropRateModifier", snap.GlobalDropRateModifier);
                snap.StarLootScaling = GetConfigEntryValue(elConfigType, "StarLootScaling", snap.StarLootScaling);
                snap.ItemDropRatio = GetConfigEntryValue(elConfigType, "ItemDropRatio", snap.ItemDropRatio);
                snap.SetItemDropChance = GetConfigEntryValue(elConfigType, "SetItemDropChance", snap.SetItemDropChance);
                // The live field name differs from the cfg key name for this setting.
                snap.HealthCriticalEnchantments = GetConfigEntryValue(elConfigType, "HealthCriticalEffectsEnabled", snap.HealthCriticalEnchantments);
            }
            catch { }
        }

        /// <summary>
        /// Reads a static field holding an entry object, then that object's public Value, and
        /// converts it to T with the invariant culture. For example, a double 1.25 becomes float
        /// 1.25. A missing field, null entry or value, or failed conversion returns fallback.
        /// </summary>
        private static T GetConfigEntryValue<T>(Type type, string fieldName, T fallback)
        {
            try
            {
                FieldInfo field = type.GetField(fieldName, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                if (field != null)
                {
                    object entryObj = field.GetValue(null);
                    if (entryObj != null)
                    {
                        PropertyInfo valProp = entryObj.GetType().GetProperty("Value", BindingFlags.Instance | BindingFlags.Public);
                        if (valProp != null)
                        {
                            object val = valProp.GetValue(entryObj, null);
                            if (val != null)
                            {
                                return (T)Convert.ChangeType(val, typeof(T), CultureInfo.InvariantCulture);
                            }
                        }
                    }
                }
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Converts value to the Value property's own type before setting it. Does nothing if the
        /// field, entry or a writable Value is missing, or if conversion fails.
        /// </summary>
        private static void SetConfigEntryValue(Type type, string fieldName, object value)
        {
            try
            {
                FieldInfo field = type.GetField(fieldName, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                if (field != null)
                {
                    object entryObj = field.GetValue(null);
                    if (entryObj != null)
                    {
                        PropertyInfo valProp = entryObj.GetType().GetProperty("Value", BindingFlags.Instance | BindingFlags.Public);
                        if (valProp != null && valProp.CanWrite)
                        {
                            object converted = Convert.ChangeType(value, valProp.PropertyType, CultureInfo.InvariantCulture);
                            valProp.SetValue(entryObj, converted, null);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Surgically updates matching INI keys under the [2 - Balance] section, 
        /// preserving comments, metadata notes, blank lines, and structure.
        /// </summary>
        public static bool TryUpdateIniContent(
            string originalContent,
            float dropRate,
            float starScaling,
            float itemRatio,
            float setChance,
            out string modifiedContent)
        {
            // modifiedContent starts as the input, so on the false path the caller gets the
            // original back. False is returned only for null or empty input.
            modifiedContent = originalContent;
            if (string.IsNullOrEmpty(originalContent)) return false;

            // The output uses CRLF if any CRLF appears in the input, otherwise LF. Lines that
            // ended with a lone CR are rejoined with that choice.
            string newLine = originalContent.Contains("\r\n") ? "\r\n" : "\n";
            string[] lines = originalContent.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            var resultLines = new List<string>(lines);

            string currentSection = string.Empty;

            for (int i = 0; i < resultLines.Count; i++)
            {
                string trimmed = resultLines[i].Trim();
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    currentSection = trimmed.Substring(1, trimmed.Length - 2).Trim();
                    continue;
                }

                if (trimmed.StartsWith("#") || string.IsNullOrEmpty(trimmed) || !trimmed.Contains("="))
                {
                    continue;
                }

                // The index is taken on the untrimmed line, so the key and indent are cut from the
                // original text.
                int eqIndex = resultLines[i].IndexOf('=');
                string keyRaw = resultLines[i].Substring(0, eqIndex).Trim();
                // The indent is the length difference between the line and its TrimStart, and it
                // is put back on the rewritten line.
                string leadingWhitespace = resultLines[i].Substring(0, resultLines[i].Length - resultLines[i].TrimStart().Length);

                if (currentSection.StartsWith("2 - Balance", StringComparison.OrdinalIgnoreCase))
                {
                    if (keyRaw.Equals("Global Drop Rate Modifier", StringComparison.OrdinalIgnoreCase))
                    {
                        // Written as key = value with two decimals, so a dropRate of 1.256 gives
                        // "Global Drop Rate Modifier = 1.26". The key keeps its original casing,
                        // and any text after the old value on that line is not kept.
                        resultLines[i] = string.Format(CultureInfo.InvariantCulture, "{0}{1} = {2:F2}", leadingWhitespace, keyRaw, dropRate);
                    }
                    else if (keyRaw.Equals("Star Loot Scaling", StringComparison.OrdinalIgnoreCase))
                    {
                        resultLines[i] = string.Format(CultureInfo.InvariantCulture, "{0}{1} = {2:F2}", leadingWhitespace, keyRaw, starScaling);
                    }
                    else if (keyRaw.Equals("Item Drop Ratio", StringComparison.OrdinalIgnoreCase))
                    {
                        resultLines[i] = string.Format(CultureInfo.InvariantCulture, "{0}{1} = {2:F2}", leadingWhitespace, keyRaw, itemRatio);
                    }
                    else if (keyRaw.Equals("Set Item Drop Chance", StringComparison.OrdinalIgnoreCase))
                    {
                        resultLines[i] = string.Format(CultureInfo.InvariantCulture, "{0}{1} = {2:F2}", leadingWhitespace, keyRaw, setChance);
                    }
                }
            }

            // Keys absent from the file are not added, and Health Critical Enchantments is left
            // unchanged. The result is true even when no key matched.
            modifiedContent = string.Join(newLine, resultLines.ToArray());
            return true;
        }

        /// <summary>
        /// Applies and persists new balance parameters, protected by concurrency hash checks.
        /// </summary>
        public static EpicLootResult ApplyConfiguration(float dropRate, float starScaling, float itemRatio, float setChance, string expectedHash = null)
        {
            // Authority is checked before the file is touched.
            if (!HasAuthority())
            {
                return EpicLootResult.Fail("Acceso denegado: solo el anfitrión/servidor posee autoridad para modificar parámetros de EpicLoot.");
            }

            // CaptureCurrentState takes this same lock later. C# locks are reentrant on one
            // thread, so that nested call does not block.
            lock (s_fileLock)
            {
                try
                {
                    string filePath = GetConfigFilePath();
                    if (!File.Exists(filePath))
                    {
                        return EpicLootResult.Fail($"Archivo de configuración de EpicLoot no encontrado en: {filePath}");
                    }

                    string rawContent = File.ReadAllText(filePath, Encoding.UTF8);
                    // Hash of the text just read. It is compared with what the caller saw earlier,
                    // typically a snapshot's ContentHashSha256.
                    string currentHash = ComputeSha256(rawContent);

                    // Concurrency collision check
                    if (!string.IsNullOrEmpty(expectedHash) && !string.Equals(expectedHash, currentHash, StringComparison.OrdinalIgnoreCase))
                    {
                        return EpicLootResult.Fail($"Conflicto de concurrencia: se esperaba hash {expectedHash}, pero el archivo tiene hash {currentHash}.");
                    }

                    if (!TryUpdateIniContent(rawContent, dropRate, starScaling, itemRatio, setChance, out string modifiedContent))
                    {
                        return EpicLootResult.Fail("Fallo al mutar quirúrgicamente el archivo randyknapp.mods.epicloot.cfg.");
                    }

                    // Write backups and persist modified content
                    string backupPath = filePath + ".bak";
                    // The old text is saved to .bak before the new content is written, replacing
                    // any earlier .bak.
                    File.WriteAllText(backupPath, rawContent, Encoding.UTF8);
                    File.WriteAllText(filePath, modifiedContent, Encoding.UTF8);

                    // Sync in-memory config if running in dedicated server/client with EpicLoot active
                    SyncLiveMemory(dropRate, starScaling, itemRatio, setChance);

                    // Read again after writing, so the returned snapshot's hash is the one the
                    // next ApplyConfiguration should pass as expectedHash.
                    EpicLootSnapshot snapAfter = CaptureCurrentState();

                    if (Log != null)
                    {
                        Log.LogInfo($"[EpicLootAdapter] Configuración aplicada: DropRate={dropRate:F2}x, StarScaling={starScaling:F2}x, ItemRatio={itemRatio:F2}, SetChance={setChance:F2}");
                    }

                    return EpicLootResult.Ok(snapAfter);
                }
                catch (Exception ex)
                {
                    // Any IO or other exception becomes a failed result. By then the .bak file may
                    // already have been written.
                    return EpicLootResult.Fail($"Error aplicando configuración EpicLoot: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Pushes only the four float settings into the loaded plugin's config entries. A missing
        /// plugin or field is skipped without error.
        /// </summary>
        private static void SyncLiveMemory(float dropRate, float starScaling, float itemRatio, float setChance)
        {
            try
            {
                Type elConfigType = Type.GetType("EpicLoot.Config.ELConfig, EpicLoot", throwOnError: false);
                if (elConfigType != null)
                {
                    SetConfigEntryValue(elConfigType, "GlobalDropRateModifier", dropRate);
                    SetConfigEntryValue(elConfigType, "StarLootScaling", starScaling);
                    SetConfigEntryValue(elConfigType, "ItemDropRatio", itemRatio);
                    SetConfigEntryValue(elConfigType, "SetItemDropChance", setChance);
                }
            }
            catch { }
        }

        /// <summary>
        /// Rollback to a previously captured snapshot.
        /// </summary>
        public static bool Rollback(EpicLootSnapshot snapshot)
        {
            if (snapshot == null) return false;

            lock (s_fileLock)
            {
                try
                {
                    string filePath = GetConfigFilePath();
                    // Raw text is written back only if the file still exists and the snapshot
                    // holds text. A snapshot captured when no file existed therefore restores only
                    // the in-memory values.
                    if (File.Exists(filePath) && !string.IsNullOrEmpty(snapshot.RawCfgContent))
                    {
                        File.WriteAllText(filePath, snapshot.RawCfgContent, Encoding.UTF8);
                    }

                    // Memory is synced from the snapshot's fields either way. This path checks
                    // neither authority nor hashes.
                    SyncLiveMemory(snapshot.GlobalDropRateModifier, snapshot.StarLootScaling, snapshot.ItemDropRatio, snapshot.SetItemDropChance);

                    if (Log != null) Log.LogInfo("[EpicLootAdapter] Rollback atómico ejecutado exitosamente.");
                    // True even when the file was not rewritten.
                    return true;
                }
                catch (Exception ex)
                {
                    if (Log != null) Log.LogError($"[EpicLootAdapter] Error en rollback: {ex.Message}");
                    return false;
                }
            }
        }

        // --- ITEM QUERY API WRAPPER ---

        public static bool IsMagicItem(ItemDrop.ItemData item)
        {
            // Each query looks up the plugin API type by name on every call. It returns a neutral
            // value, false or -1, if the plugin, the method or the call is unavailable.
            if (item == null) return false;
            try
            {
                Type apiType = Type.GetType("EpicLoot.API, EpicLoot", throwOnError: false);
                if (apiType != null)
                {
                    MethodInfo isMagicMethod = apiType.GetMethod("IsMagicItem", BindingFlags.Static | BindingFlags.Public);
                    if (isMagicMethod != null)
                    {
                        return (bool)isMagicMethod.Invoke(null, new object[] { item });
                    }
                }
            }
            catch { }
            return false;
        }

        public static int GetItemRarity(ItemDrop.ItemData item)
        {
            if (item == null) return -1;
            try
            {
                Type apiType = Type.GetType("EpicLoot.API, EpicLoot", throwOnError: false);
                if (apiType != null)
                {
                    MethodInfo rarityMethod = apiType.GetMethod("TryGetRarity", BindingFlags.Static | BindingFlags.Public);
                    if (rarityMethod != null)
                    {
                        // The second slot holds the out parameter, and Invoke writes the result
                        // back into args[1].
                        object[] args = new object[] { item, 0 };
                        bool success = (bool)rarityMethod.Invoke(null, args);
                        // Returns -1 when TryGetRarity reports failure or the out value is not an
                        // int.
                        if (success && args[1] is int rarityVal)
                        {
                            return rarityVal;
                        }
                    }
                }
            }
            catch { }
            return -1;
        }

        public static bool ItemHasMagicEffect(ItemDrop.ItemData item, string effectType, bool includeSocketed = true)
        {
            if (item == null || string.IsNullOrEmpty(effectType)) return false;
            try
            {
                Type apiType = Type.GetType("EpicLoot.API, EpicLoot", throwOnError: false);
                if (apiType != null)
                {
                    MethodInfo hasEffectMethod = apiType.GetMethod("ItemHasMagicEffect", BindingFlags.Static | BindingFlags.Public);
                    if (hasEffectMethod != null)
                    {
                        // includeSocketed is passed through unchanged, and a non-bool return is
                        // caught and becomes false.
                        return (bool)hasEffectMethod.Invoke(null, new object[] { item, effectType, includeSocketed });
                    }
                }
            }
            catch { }
            return false;
        }
    }
}

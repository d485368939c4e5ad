/*
 * Reads, rewrites and backs up an external plugin's .cfg file, and mirrors a subset of its values
 * into that plugin's in-memory config entries through reflection. CaptureCurrentState builds a
 * snapshot by parsing the file text and then overlaying the live values it finds on the plugin's
 * static fields; the first snapshot after startup or after a path reset is kept as a baseline.
 * SetConfiguration checks host authority and compares the file's SHA-256 with an optional expected
 * hash. It then rewrites seven keys line by line, saves the prior text to a .bak file, pushes the
 * same values into memory and returns a fresh snapshot. Rollback writes a snapshot's raw text back
 * and pushes its values again, and read-only queries for the local player's level and attributes
 * go through a static API type found by reflection, returning defaults on any failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Bootstrap;
using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// Adaptador de lectura/escritura runtime para el plugin opcional EpicMMO System (WackyMole.EpicMMOSystem).
    /// Implementa una arquitectura optimista con detección de conflictos mediante hashes SHA-256 y respaldos con sufijo .bak.
    /// </summary>
    public static class EpicMMOAdapter
    {
        /// <summary>
        /// Used both as the Chainloader key in IsInstalled and, through the file name below, to
        /// locate the config under the BepInEx config folder.
        /// </summary>
        public const string EpicMmoPluginGuid = "WackyMole.EpicMMOSystem";
        public const string EpicMmoConfigFileName = "WackyMole.EpicMMOSystem.cfg";

        /// <summary>
        /// Created once per domain; the null checks on Log further down are only guards, since
        /// CreateLogSource returns an instance here.
        /// </summary>
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("TameMate.EpicMMOAdapter");
        /// <summary>
        /// When non-empty this overrides every path lookup in GetConfigFilePath, so tests can point
        /// capture, set and rollback at a local file.
        /// </summary>
        private static string s_customConfigPath = null;
        /// <summary>
        /// Holds a clone of the first snapshot captured after startup or after either path setter
        /// runs; it is only written when still null.
        /// </summary>
        private static EpicMmoSnapshot s_baselineSnapshot = null;
        /// <summary>
        /// Serializes CaptureCurrentState, SetConfiguration and Rollback so a read, hash check and
        /// rewrite cannot interleave with another thread's. C# locks are reentrant, which lets
        /// SetConfiguration call CaptureCurrentState while still holding this lock.
        /// </summary>
        private static readonly object s_fileLock = new object();

        /// <summary>
        /// Permite redirigir la lectura/escritura de tests automatizados a un archivo .cfg local.
        /// </summary>
        public static void SetCustomConfigPathForTesting(string path)
        {
            // Clearing the baseline makes the next CaptureCurrentState record a fresh baseline
            // from the new file instead of one read from the previous path.
            s_customConfigPath = path;
            s_baselineSnapshot = null;
        }

        public static void ResetConfigPath()
        {
            // Same baseline reset as above, so the next capture against the real config path
            // becomes the new baseline.
            s_customConfigPath = null;
            s_baselineSnapshot = null;
        }

        public static string GetConfigFilePath()
        {
            // A test override wins over any BepInEx path, even when that path does not exist.
            if (!string.IsNullOrEmpty(s_customConfigPath))
            {
                return s_customConfigPath;
            }

            try
            {
                // Reading Paths.ConfigPath is wrapped because outside a BepInEx host it may throw;
                // any failure falls through to the working-directory path.
                string configPath = BepInEx.Paths.ConfigPath;
                if (!string.IsNullOrEmpty(configPath))
                {
                    return Path.Combine(configPath, EpicMmoConfigFileName);
                }
            }
            catch
            {
            }

            // Fallback when BepInEx gives no usable path, for example in standalone tests run from
            // a build folder.
            return Path.Combine(Directory.GetCurrentDirectory(), EpicMmoConfigFileName);
        }

        public static bool IsInstalled
        {
            get
            {
                try
                {
                    // First check: the plugin registered with the BepInEx chainloader under its
                    // GUID. Exceptions are swallowed so that the reflection probe below still
                    // runs.
                    if (Chainloader.PluginInfos != null && Chainloader.PluginInfos.ContainsKey(EpicMmoPluginGuid))
                    {
                        return true;
                    }
                }
                catch
                {
                }

                try
                {
                    // Second check: the plugin's main type can be resolved by assembly-qualified
                    // name; throwOnError is false, so a missing assembly yields null rather than
                    // an exception.
                    Type t = Type.GetType("EpicMMOSystem.EpicMMOSystem, EpicMMOSystem", false);
                    if (t != null) return true;
                }
                catch
                {
                }

                return false;
            }
        }

        public static bool IsConfigFileAvailable
        {
            get
            {
                try
                {
                    // Any IO or path exception is reported as "not available" rather than thrown
                    // to the caller.
                    string path = GetConfigFilePath();
                    return !string.IsNullOrEmpty(path) && File.Exists(path);
                }
                catch
                {
                    return false;
                }
            }
        }

        public static bool IsAvailable
        {
            get
            {
                // True if either the plugin is loaded or its .cfg exists, so file-only editing is
                // still possible while the plugin itself is absent.
                return IsInstalled || IsConfigFileAvailable;
            }
        }

        private static bool HasRef(UnityEngine.Object obj)
        {
            // Compares against C# null directly, bypassing Unity's overloaded equality; a
            // destroyed but still referenced Unity object therefore counts as present.
            return !object.ReferenceEquals(obj, null);
        }

        public static bool HasAuthority()
        {
            // With no network instance, or if IsServer throws, the method grants authority, so
            // only a live non-server client is refused.
            if (!HasRef(ZNet.instance)) return true; // local tests/standalone mode
            try
            {
                return ZNet.instance.IsServer();
            }
            catch
            {
            }
            return true;
        }

        public static string ComputeSha256(string content)
        {
            // A null input maps to an empty hash, and in SetConfiguration an empty expected hash
            // disables the conflict check.
            if (content == null) return string.Empty;
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(content);
                // The text is hashed as UTF-8 bytes of the decoded string, so a byte-order mark
                // stripped by ReadAllText does not affect the result; capture and set both read
                // the file the same way, so their hashes are comparable.
                byte[] hashBytes = sha256.ComputeHash(inputBytes);
                StringBuilder sb = new StringBuilder(hashBytes.Length * 2);
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    // Each of the 32 hash bytes becomes two uppercase hex digits, giving a
                    // 64-character string; SetConfiguration compares hashes ignoring case, so
                    // lowercase expected hashes also match.
                    sb.Append(hashBytes[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Lee el archivo físico y superpone los campos runtime del plugin EpicMMO.
        /// </summary>
        public static EpicMmoSnapshot CaptureCurrentState()
        {
            // Held for the whole capture, including the live overlay and the baseline write, so a
            // concurrent SetConfiguration cannot change the file between the read and the parse.
            lock (s_fileLock)
            {
                string path = GetConfigFilePath();
                EpicMmoSnapshot snapshot = new EpicMmoSnapshot
                {
                    FilePath = path,
                    CapturedAtUtc = DateTime.UtcNow
                };

                // A missing file leaves RawCfgContent and the hash unset, and the snapshot then
                // carries only its default values plus whatever the live overlay supplies.
                if (File.Exists(path))
                {
                    try
                    {
                        // A read or parse error is logged and swallowed; the snapshot is still
                        // returned, with the live overlay applied on top of any fields parsed
                        // before the failure.
                        string content = File.ReadAllText(path, Encoding.UTF8);
                        snapshot.RawCfgContent = content;
                        // This hash is what a caller later passes as expectedHash to
                        // SetConfiguration to detect edits made since this capture.
                        snapshot.ContentHashSha256 = ComputeSha256(content);
                        ParseCfgContent(content, snapshot);
                    }
                    catch (Exception ex)
                    {
                        if (Log != null) Log.LogWarning($"[EpicMMOAdapter] Error leyendo archivo de config {path}: {ex.Message}");
                    }
                }

                // Sobrecarga con valores en memoria activos para capturar estado en vivo del plugin
                OverlayLiveMemoryValues(snapshot);

                // Only the first capture sets the baseline; later captures, including the one
                // inside SetConfiguration, leave it untouched until a path setter clears it.
                if (s_baselineSnapshot == null)
                {
                    s_baselineSnapshot = snapshot.Clone();
                }

                return snapshot;
            }
        }

        private static void ParseCfgContent(string content, EpicMmoSnapshot snap)
        {
            if (string.IsNullOrEmpty(content) || snap == null) return;
            // Splits on all three newline forms so files with mixed line endings parse the same;
            // empty lines produced by the split are skipped below.
            string[] lines = content.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            string currentSection = string.Empty;

            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                // A bracketed line switches the current section; keys are then matched only within
                // the section whose name prefix is tested below.
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    currentSection = trimmed.Substring(1, trimmed.Length - 2).Trim();
                    continue;
                }

                // Comment lines, blank lines and lines without '=' are ignored, so a key with no
                // value is never parsed.
                if (trimmed.StartsWith("#") || string.IsNullOrEmpty(trimmed) || !trimmed.Contains("=")) continue;

                // Splitting at the first '=' keeps any later '=' inside the value, e.g. "A = b=c"
                // gives key "A" and value "b=c".
                int eqIndex = trimmed.IndexOf('=');
                string key = trimmed.Substring(0, eqIndex).Trim();
                string val = trimmed.Substring(eqIndex + 1).Trim();

                // Section names are matched by prefix, ignoring case. A key whose value fails to
                // parse, e.g. "MaxLevel = abc", leaves the snapshot field at its previous value.
                if (currentSection.StartsWith("1.LevelSystem-----------", StringComparison.OrdinalIgnoreCase))
                {
                    if (key.Equals("MaxLevel", StringComparison.OrdinalIgnoreCase) && int.TryParse(val, out int ml)) snap.MaxLevel = ml;
                    else if (key.Equals("FreePointForLevel", StringComparison.OrdinalIgnoreCase) && int.TryParse(val, out int fp)) snap.FreePointsPerLevel = fp;
                    else if (key.Equals("StartFreePoint", StringComparison.OrdinalIgnoreCase) && int.TryParse(val, out int sfp)) snap.StartFreePoints = sfp;
                    else if (key.Equals("PriceResetPoints", StringComparison.OrdinalIgnoreCase) && int.TryParse(val, out int prp)) snap.PriceResetPoints = prp;
                    else if (key.Equals("RateExp", StringComparison.OrdinalIgnoreCase) && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float re)) snap.ExpRate = re;
                    else if (key.Equals("LossExp", StringComparison.OrdinalIgnoreCase) && bool.TryParse(val, out bool le)) snap.LossExp = le;
                    else if (key.Equals("MinLossExp", StringComparison.OrdinalIgnoreCase) && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float mle)) snap.MinLossExp = mle;
                    else if (key.Equals("MaxLossExp", StringComparison.OrdinalIgnoreCase) && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float mxle)) snap.MaxLossExp = mxle;
                    else if (key.Equals("maxValueStrength", StringComparison.OrdinalIgnoreCase) && int.TryParse(val, out int mvs)) snap.MaxValueStrength = mvs;
                    else if (key.Equals("maxValueDexterity", StringComparison.OrdinalIgnoreCase) && int.TryParse(val, out int mvd)) snap.MaxValueDexterity = mvd;
                    else if (key.Equals("maxValueIntelligence", StringComparison.OrdinalIgnoreCase) && int.TryParse(val, out int mvi)) snap.MaxValueIntelligence = mvi;
                    else if (key.Equals("maxValueEndurance", StringComparison.OrdinalIgnoreCase) && int.TryParse(val, out int mve)) snap.MaxValueEndurance = mve;
                    else if (key.Equals("maxValueVigour", StringComparison.OrdinalIgnoreCase) && int.TryParse(val, out int mvv)) snap.MaxValueVigour = mvv;
                    else if (key.Equals("maxValueSpecializing", StringComparison.OrdinalIgnoreCase) && int.TryParse(val, out int mvsp)) snap.MaxValueSpecializing = mvsp;
                }
                else if (currentSection.StartsWith("1.LevelSystem Strength", StringComparison.OrdinalIgnoreCase))
                {
                    // Floats are parsed with the invariant culture, so "1.5" reads as 1.5
                    // regardless of the game's locale, while "1,5" fails and is skipped.
                    if (key.Equals("PhysicDamage", StringComparison.OrdinalIgnoreCase) && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float pd)) snap.PhysicDamage = pd;
                    else if (key.Equals("CriticalDmg", StringComparison.OrdinalIgnoreCase) && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float cd)) snap.CritDmg = cd;
                }
                else if (currentSection.StartsWith("1.LevelSystem Endurance", StringComparison.OrdinalIgnoreCase))
                {
                    if (key.Equals("PhysicArmor", StringComparison.OrdinalIgnoreCase) && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float pa)) snap.PhysicArmor = pa;
                    else if (key.Equals("AddStamina", StringComparison.OrdinalIgnoreCase) && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float ads)) snap.AddStamina = ads;
                }
                else if (currentSection.StartsWith("1.LevelSystem Vigour", StringComparison.OrdinalIgnoreCase))
                {
                    if (key.Equals("AddHp", StringComparison.OrdinalIgnoreCase) && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float ah)) snap.AddHp = ah;
                }
                else if (currentSection.StartsWith("1.LevelSystem Intellect", StringComparison.OrdinalIgnoreCase))
                {
                    if (key.Equals("MagicAttack", StringComparison.OrdinalIgnoreCase) && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float mda)) snap.MagicDamage = mda;
                }
                else if (currentSection.StartsWith("1.LevelSystem Specializing", StringComparison.OrdinalIgnoreCase))
                {
                    // This key contains a space, matching the key exactly as it stands in that
                    // section.
                    if (key.Equals("Critical Chance", StringComparison.OrdinalIgnoreCase) && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float cc)) snap.CritChance = cc;
                }
                else if (currentSection.StartsWith("2.Creature level control", StringComparison.OrdinalIgnoreCase))
                {
                    // bool.TryParse accepts "true" or "false" in any letter case; other spellings
                    // such as "1" leave the field unchanged.
                    if (key.Equals("Enabled_creature_level", StringComparison.OrdinalIgnoreCase) && bool.TryParse(val, out bool elc)) snap.EnabledLevelControl = elc;
                    else if (key.Equals("Low_damage_level", StringComparison.OrdinalIgnoreCase) && bool.TryParse(val, out bool ldl)) snap.LowDamageLevel = ldl;
                    else if (key.Equals("MinLevelRange", StringComparison.OrdinalIgnoreCase) && int.TryParse(val, out int minlr)) snap.MinLevelRange = minlr;
                    else if (key.Equals("MaxLevelRange", StringComparison.OrdinalIgnoreCase) && int.TryParse(val, out int maxlr)) snap.MaxLevelRange = maxlr;
                }
            }
        }

        private static void OverlayLiveMemoryValues(EpicMmoSnapshot snap)
        {
            // Any reflection failure is swallowed, so the snapshot keeps whatever the file
            // provided.
            if (snap == null) return;
            try
            {
                // When the plugin type is not loaded the overlay is skipped and the snapshot
                // reflects only the file.
                Type t = Type.GetType("EpicMMOSystem.EpicMMOSystem, EpicMMOSystem", false);
                if (t == null) return;

                // Each call passes the file-parsed value as fallback, so a live value replaces it
                // only when the field exists and its Value has exactly type T.
                snap.ExpRate = GetConfigEntryValue<float>(t, "rateExp", snap.ExpRate);
                snap.MaxLevel = GetConfigEntryValue<int>(t, "maxLevel", snap.MaxLevel);
                snap.FreePointsPerLevel = GetConfigEntryValue<int>(t, "freePointForLevel", snap.FreePointsPerLevel);
                snap.StartFreePoints = GetConfigEntryValue<int>(t, "startFreePoint", snap.StartFreePoints);
                snap.PriceResetPoints = GetConfigEntryValue<int>(t, "priceResetPoints", snap.PriceResetPoints);
                snap.LossExp = GetConfigEntryValue<bool>(t, "lossExp", snap.LossExp);
                snap.MinLossExp = GetConfigEntryValue<float>(t, "minLossExp", snap.MinLossExp);
                snap.MaxLossExp = GetConfigEntryValue<float>(t, "maxLossExp", snap.MaxLossExp);

                snap.PhysicDamage = GetConfigEntryValue<float>(t, "physicDamage", snap.PhysicDamage);
                snap.PhysicArmor = GetConfigEntryValue<float>(t, "physicArmor", snap.PhysicArmor);
                snap.AddHp = GetConfigEntryValue<float>(t, "addHp", snap.AddHp);
                snap.AddStamina = GetConfigEntryValue<float>(t, "addStamina", snap.AddStamina);
                snap.MagicDamage = GetConfigEntryValue<float>(t, "magicDamage", snap.MagicDamage);
                snap.CritChance = GetConfigEntryValue<float>(t, "critChance", snap.CritChance);
                snap.CritDmg = GetConfigEntryValue<float>(t, "critDmg", snap.CritDmg);

                snap.EnabledLevelControl = GetConfigEntryValue<bool>(t, "enabledLevelControl", snap.EnabledLevelControl);
                snap.LowDamageLevel = GetConfigEntryValue<bool>(t, "lowDamageLevel", snap.LowDamageLevel);
                // The live field names used for the level range differ from the .cfg keys parsed
                // above, but both fill MinLevelRange and MaxLevelRange.
                snap.MinLevelRange = GetConfigEntryValue<int>(t, "minLevelExp", snap.MinLevelRange);
                snap.MaxLevelRange = GetConfigEntryValue<int>(t, "maxLevelExp", snap.MaxLevelRange);
            }
            catch
            {
            }
        }

        private static T GetConfigEntryValue<T>(Type pluginType, string fieldName, T fallback)
        {
            try
            {
                // Looks up a static field of any visibility holding a config entry object, then
                // reads that object's public Value property.
                FieldInfo fi = pluginType.GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (fi != null)
                {
                    object entry = fi.GetValue(null);
                    if (entry != null)
                    {
                        PropertyInfo pi = entry.GetType().GetProperty("Value", BindingFlags.Public | BindingFlags.Instance);
                        if (pi != null)
                        {
                            object val = pi.GetValue(entry, null);
                            // The type test means a Value of a different type, e.g. an int entry
                            // read as float, returns the fallback rather than converting.
                            if (val is T)
                            {
                                return (T)val;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return fallback;
        }

        private static void SetConfigEntryValue<T>(Type pluginType, string fieldName, T newValue)
        {
            try
            {
                // Mirror of GetConfigEntryValue: finds the same static entry object and writes its
                // Value property.
                FieldInfo fi = pluginType.GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (fi != null)
                {
                    object entry = fi.GetValue(null);
                    if (entry != null)
                    {
                        PropertyInfo pi = entry.GetType().GetProperty("Value", BindingFlags.Public | BindingFlags.Instance);
                        // A read-only Value is skipped silently, and a type mismatch in SetValue
                        // throws and is swallowed, so the caller cannot tell whether a write
                        // happened.
                        if (pi != null && pi.CanWrite)
                        {
                            pi.SetValue(entry, newValue, null);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Modificador de líneas de texto que preserva comentarios y la sangría de cada línea.
        /// </summary>
        public static bool TryUpdateIniContent(string originalContent, float expRate, int maxLevel, int freePoints, bool lowDamageLevel,
            float physicDamage, float physicArmor, float healthPerPoint, out string modifiedContent)
        {
            // On empty input the content is returned unchanged with false, which SetConfiguration
            // reports as a failed rewrite.
            modifiedContent = originalContent;
            if (string.IsNullOrEmpty(originalContent)) return false;

            // If any CRLF exists the whole output uses CRLF; otherwise LF, so a lone-CR line
            // ending is rewritten as LF.
            string newline = originalContent.Contains("\r\n") ? "\r\n" : "\n";
            // A trailing newline yields an empty last element, and joining it back keeps the
            // file's final newline.
            string[] lines = originalContent.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            List<string> lineList = new List<string>(lines);

            string currentSection = string.Empty;

            for (int i = 0; i < lineList.Count; i++)
            {
                string raw = lineList[i];
                string trimmed = raw.Trim();
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    currentSection = trimmed.Substring(1, trimmed.Length - 2).Trim();
                    continue;
                }

                // Comment and blank lines are passed through untouched, which keeps the file's
                // comments intact.
                if (trimmed.StartsWith("#") || string.IsNullOrEmpty(trimmed) || !trimmed.Contains("=")) continue;

                // The key is taken from the raw line; since the trimmed line contains '=', the raw
                // one does too and eqIndex is never negative.
                int eqIndex = raw.IndexOf('=');
                string key = raw.Substring(0, eqIndex).Trim();
                // Captures the original indentation, e.g. "  RateExp = 1" gives "  ", so the
                // rewritten line keeps its leading spaces.
                string leadingWhitespace = raw.Substring(0, raw.Length - raw.TrimStart().Length);

                // Mutación de variables dentro de secciones numéricas específicas
                if (currentSection.StartsWith("1.LevelSystem-----------", StringComparison.OrdinalIgnoreCase))
                {
                    if (key.Equals("RateExp", StringComparison.OrdinalIgnoreCase))
                    {
                        // The whole line is replaced, so anything after the value is dropped, and
                        // floats are written with two decimals, e.g. 1.5 becomes "  RateExp =
                        // 1.50" and 1.234 becomes "1.23".
                        lineList[i] = $"{leadingWhitespace}{key} = {expRate.ToString("F2", CultureInfo.InvariantCulture)}";
                    }
                    else if (key.Equals("MaxLevel", StringComparison.OrdinalIgnoreCase))
                    {
                        lineList[i] = string.Format(CultureInfo.InvariantCulture, "{0}{1} = {2}", leadingWhitespace, key, maxLevel);
                    }
                    else if (key.Equals("FreePointForLevel", StringComparison.OrdinalIgnoreCase))
                    {
                        lineList[i] = string.Format(CultureInfo.InvariantCulture, "{0}{1} = {2}", leadingWhitespace, key, freePoints);
                    }
                }
                else if (currentSection.StartsWith("1.LevelSystem Strength", StringComparison.OrdinalIgnoreCase))
                {
                    if (key.Equals("PhysicDamage", StringComparison.OrdinalIgnoreCase))
                    {
                        lineList[i] = $"{leadingWhitespace}{key} = {physicDamage.ToString("F2", CultureInfo.InvariantCulture)}";
                    }
                }
                else if (currentSection.StartsWith("1.LevelSystem Endurance", StringComparison.OrdinalIgnoreCase))
                {
                    if (key.Equals("PhysicArmor", StringComparison.OrdinalIgnoreCase))
                    {
                        lineList[i] = $"{leadingWhitespace}{key} = {physicArmor.ToString("F2", CultureInfo.InvariantCulture)}";
                    }
                }
                else if (currentSection.StartsWith("1.LevelSystem Vigour", StringComparison.OrdinalIgnoreCase))
                {
                    if (key.Equals("AddHp", StringComparison.OrdinalIgnoreCase))
                    {
                        lineList[i] = $"{leadingWhitespace}{key} = {healthPerPoint.ToString("F2", CultureInfo.InvariantCulture)}";
                    }
                }
                else if (currentSection.StartsWith("2.Creature level control", StringComparison.OrdinalIgnoreCase))
                {
                    if (key.Equals("Low_damage_level", StringComparison.OrdinalIgnoreCase))
                    {
                        // Booleans are written in lowercase to match what bool.TryParse reads back
                        // in ParseCfgContent.
                        lineList[i] = $"{leadingWhitespace}{key} = {(lowDamageLevel ? "true" : "false")}";
                    }
                }
            }

            // Only matching key lines changed; every other line, including unknown keys and
            // sections, is joined back as it was.
            modifiedContent = string.Join(newline, lineList.ToArray());
            return true;
        }

        /// <summary>
        /// Actualiza el modificador activo con protección de acceso exclusivo de host y detección de colisiones.
        /// </summary>
        public static EpicMmoResult SetConfiguration(float expRate, int maxLevel, int freePoints, bool lowDamageLevel,
            float physicDamage, float physicArmor, float healthPerPoint, string expectedHash = null)
        {
            // Checked before taking the lock, so a refused client never touches the file.
            if (!HasAuthority())
            {
                return EpicMmoResult.Fail("Unauthorized: Solo el host/servidor puede modificar la configuración de EpicMMO.", null);
            }

            // The existence check, read, hash comparison, backup and write all happen under one
            // lock so no other capture or rollback can slip between them.
            lock (s_fileLock)
            {
                string path = GetConfigFilePath();
                // Without a file but with the plugin loaded, only the live values are changed and
                // the hash check is skipped.
                if (!File.Exists(path))
                {
                    if (IsInstalled)
                    {
                        // Live-only path: values reach the running plugin but are not persisted,
                        // and the returned snapshot has no raw content or hash.
                        SyncLiveMemory(expRate, maxLevel, freePoints, lowDamageLevel, physicDamage, physicArmor, healthPerPoint);
                        EpicMmoSnapshot runtimeSnap = CaptureCurrentState();
                        return EpicMmoResult.Ok(runtimeSnap);
                    }
                    return EpicMmoResult.Fail($"Archivo de configuración EpicMMO no encontrado en: {path}", null);
                }

                try
                {
                    string currentContent = File.ReadAllText(path, Encoding.UTF8);
                    string currentHash = ComputeSha256(currentContent);

                    // The check runs only when a hash was supplied; a mismatch means the file
                    // changed since the caller's capture and nothing is written.
                    if (!string.IsNullOrEmpty(expectedHash) && !string.Equals(currentHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                    {
                        return EpicMmoResult.Fail($"Concurrent modification conflict: expected hash {expectedHash}, but file hash is {currentHash}.", null);
                    }

                    string modified;
                    // TryUpdateIniContent fails only for empty content, so an empty existing file
                    // is rejected here rather than overwritten.
                    if (!TryUpdateIniContent(currentContent, expRate, maxLevel, freePoints, lowDamageLevel, physicDamage, physicArmor, healthPerPoint, out modified))
                    {
                        return EpicMmoResult.Fail("Fallo al mutar quirúrgicamente el archivo WackyMole.EpicMMOSystem.cfg.", null);
                    }

                    // Escribimos el archivo original en .bak y guardamos las modificaciones
                    string backupPath = path + ".bak";
                    // The backup is written before the main file, so if the second write fails the
                    // previous text still exists in the .bak copy.
                    File.WriteAllText(backupPath, currentContent, Encoding.UTF8);
                    File.WriteAllText(path, modified, Encoding.UTF8);

                    // Actualización inmediata de memoria runtime para aplicaciones sin requerir reinicio
                    SyncLiveMemory(expRate, maxLevel, freePoints, lowDamageLevel, physicDamage, physicArmor, healthPerPoint);

                    // Re-capturing after both the file write and the memory sync returns the
                    // persisted text, its new hash and the live values together.
                    EpicMmoSnapshot updatedSnap = CaptureCurrentState();
                    if (Log != null)
                    {
                        Log.LogInfo($"[EpicMMOAdapter] Configuración aplicada: ExpRate={expRate:F2}x, MaxLvl={maxLevel}, Pts/Lvl={freePoints}, LowDmg={lowDamageLevel}, PhysDmg={physicDamage:F2}x, PhysArmor={physicArmor:F2}x, Hp/Pt={healthPerPoint:F2}");
                    }

                    return EpicMmoResult.Ok(updatedSnap);
                }
                catch (Exception ex)
                {
                    return EpicMmoResult.Fail($"Error aplicando configuración EpicMMO: {ex.Message}", null);
                }
            }
        }

        private static void SyncLiveMemory(float expRate, int maxLevel, int freePoints, bool lowDamageLevel,
            float physicDamage, float physicArmor, float healthPerPoint)
        {
            try
            {
                // Only the seven values that SetConfiguration accepts are pushed; the other
                // snapshot fields are not written to memory.
                Type t = Type.GetType("EpicMMOSystem.EpicMMOSystem, EpicMMOSystem", false);
                if (t != null)
                {
                    SetConfigEntryValue<float>(t, "rateExp", expRate);
                    SetConfigEntryValue<int>(t, "maxLevel", maxLevel);
                    SetConfigEntryValue<int>(t, "freePointForLevel", freePoints);
                    SetConfigEntryValue<bool>(t, "lowDamageLevel", lowDamageLevel);
                    SetConfigEntryValue<float>(t, "physicDamage", physicDamage);
                    SetConfigEntryValue<float>(t, "physicArmor", physicArmor);
                    SetConfigEntryValue<float>(t, "addHp", healthPerPoint);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rollback restaurando valores y archivos a un snapshot validado.
        /// </summary>
        public static bool Rollback(EpicMmoSnapshot snapshot)
        {
            // A null snapshot is refused before any locking or file access.
            if (snapshot == null) return false;

            lock (s_fileLock)
            {
                try
                {
                    string path = GetConfigFilePath();
                    // The file is restored only when it still exists and the snapshot holds raw
                    // text, so a snapshot taken when no file existed changes memory only.
                    if (File.Exists(path) && !string.IsNullOrEmpty(snapshot.RawCfgContent))
                    {
                        File.WriteAllText(path, snapshot.RawCfgContent, Encoding.UTF8);
                    }

                    // Memory is pushed even when the file was not rewritten, restoring the seven
                    // values SyncLiveMemory handles.
                    SyncLiveMemory(snapshot.ExpRate, snapshot.MaxLevel, snapshot.FreePointsPerLevel, snapshot.LowDamageLevel,
                        snapshot.PhysicDamage, snapshot.PhysicArmor, snapshot.AddHp);

                    if (Log != null) Log.LogInfo("[EpicMMOAdapter] Rollback atómico ejecutado exitosamente.");
                    // SyncLiveMemory swallows its own errors, so true only means the file write,
                    // if any, did not throw.
                    return true;
                }
                catch (Exception ex)
                {
                    if (Log != null) Log.LogError("[EpicMMOAdapter] Error en rollback: " + ex.Message);
                    return false;
                }
            }
        }

        public static int QueryLocalPlayerLevel()
        {
            try
            {
                // Resolved by assembly-qualified name on every call; if the API type or method is
                // missing the result is -1.
                Type t = Type.GetType("API.EpicMMOSystem_API, EpicMMOSystem", false);
                if (t != null)
                {
                    MethodInfo mi = t.GetMethod("GetLevel", BindingFlags.Public | BindingFlags.Static);
                    if (mi != null)
                    {
                        // The unboxing cast throws if the method returns anything other than int,
                        // and that case also ends in -1.
                        return (int)mi.Invoke(null, null);
                    }
                }
            }
            catch
            {
            }
            return -1;
        }

        public static bool TryQueryLocalPlayerAttribute(string attributeName, out int value)
        {
            value = 0;
            try
            {
                Type t = Type.GetType("API.EpicMMOSystem_API, EpicMMOSystem", false);
                if (t != null)
                {
                    // Passing the parameter types selects the overload that takes a single string.
                    MethodInfo mi = t.GetMethod("GetAttributeRusty", 
                        BindingFlags.Public | BindingFlags.Static, 
                        null, 
                        new Type[] { typeof(string) }, 
                        null);
                    if (mi != null)
                    {
                        object result = mi.Invoke(null, new object[] { attributeName });
                        // Only an int result counts as success; any other result or exception
                        // returns false with value 0.
                        if (result is int)
                        {
                            value = (int)result;
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        public static int QueryLocalPlayerAttribute(string attributeName)
        {
            try
            {
                Type t = Type.GetType("API.EpicMMOSystem_API, EpicMMOSystem", false);
                if (t != null)
                {
                    MethodInfo mi = t.GetMethod("GetAttributeRusty", 
                        BindingFlags.Public | BindingFlags.Static, 
                        null, 
                        new Type[] { typeof(string) }, 
                        null);
                    if (mi != null)
                    {
                        // Unlike TryQueryLocalPlayerAttribute, a real 0 and a failure both return
                        // 0 here, so callers cannot tell them apart.
                        return (int)mi.Invoke(null, new object[] { attributeName });
                    }
                }
            }
            catch
            {
            }
            return 0;
        }
    }
}

/*
 * Reports whether the MonsterDB mod is present and reads a few of its settings without linking to
 * its API. IsAvailable combines a cached plugin probe with a check for the config file. The two
 * resolvers each try a test override, then the BepInEx config directory, then a fixed absolute
 * directory, and return an empty string when nothing exists. CaptureCurrentState starts from
 * defaults, parses key=value lines from the resolved config file and counts .json and .yml files
 * under an Import subfolder. The probe result stays in static state until ResetCache, while
 * override paths apply on the next resolve call.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;

namespace TameMate.Lineages
{
    /// <summary>
    /// Defensive read-only adapter for RustyMods.MonsterDB.
    /// Avoids hard dependency on MonsterDB API to monitor custom monster integration status.
    /// </summary>
    public struct MonsterDbSnapshot
    {
        /// <summary>
        /// Set to true when the config file resolves and exists; otherwise CaptureCurrentState
        /// copies IsPluginLoaded into it.
        /// </summary>
        public bool IsAvailable;
        /// <summary>
        /// Defaults to true. A parsed value turns it on only for "On" or "true" (case-insensitive),
        /// so a value such as "Off" or "1" yields false.
        /// </summary>
        public bool LockConfiguration;
        /// <summary>
        /// Raw trimmed text after '=' on the "Log Levels" line, stored without validation. It stays
        /// "All" when the key is absent.
        /// </summary>
        public string LogLevels;
        public bool DetailedDebugLogs;
        /// <summary>
        /// Sum of .json and .yml files in the Import folder and all its subfolders. It stays 0 when
        /// the folder is missing or enumeration throws.
        /// </summary>
        public int CustomMonsterDefinitionCount;
        /// <summary>
        /// Empty string when no file was found, even if IsAvailable is true because the plugin is
        /// loaded.
        /// </summary>
        public string ConfigPath;

        /// <summary>
        /// These values survive for any key that is missing from the file and for every field when
        /// the file cannot be read.
        /// </summary>
        public static MonsterDbSnapshot CreateDefault()
        {
            return new MonsterDbSnapshot
            {
                IsAvailable = false,
                LockConfiguration = true,
                LogLevels = "All",
                DetailedDebugLogs = false,
                CustomMonsterDefinitionCount = 0,
                ConfigPath = string.Empty
            };
        }
    }

    public static class MonsterDbAdapter
    {
        /// <summary>
        /// Key looked up in Chainloader.PluginInfos by IsPluginLoaded.
        /// </summary>
        public const string MonsterDbPluginGuid = "RustyMods.MonsterDB";
        private const string ConfigFileName = "RustyMods.MonsterDB.cfg";
        /// <summary>
        /// Also serves as the assembly simple name matched in the fallback scan of loaded
        /// assemblies.
        /// </summary>
        private const string ConfigDirectoryName = "MonsterDB";

        /// <summary>
        /// A null value means the plugin has not been probed yet. A true or false answer is reused
        /// until ResetCache, so a false cached before the plugin loads stays false.
        /// </summary>
        private static bool? s_isPluginLoadedCached = null;
        /// <summary>
        /// When non-empty, ResolveConfigFilePath returns this as-is without checking that it
        /// exists; IsConfigFileAvailable still calls File.Exists on it.
        /// </summary>
        private static string s_customConfigPath = null;
        /// <summary>
        /// Honoured only if it names an existing directory; otherwise normal directory resolution
        /// runs.
        /// </summary>
        private static string s_customMonsterDbDir = null;

        /// <summary>
        /// Path override for unit testing bypass of absolute Windows profile directory.
        /// </summary>
        public static void SetCustomConfigPathForTesting(string path, string dir = null)
        {
            // Passing null or empty restores normal resolution. The cached plugin probe is left
            // untouched.
            s_customConfigPath = path;
            s_customMonsterDbDir = dir;
        }

        /// <summary>
        /// True if MonsterDB is loaded or its configuration file exists.
        /// </summary>
        public static bool IsAvailable => IsPluginLoaded || IsConfigFileAvailable;

        /// <summary>
        /// True if RustyMods.MonsterDB plugin is currently loaded in the BepInEx manager.
        /// </summary>
        public static bool IsPluginLoaded
        {
            get
            {
                // Skips both probes once an answer is cached.
                if (s_isPluginLoadedCached.HasValue)
                {
                    return s_isPluginLoadedCached.Value;
                }

                try
                {
                    // First probe is the BepInEx plugin registry keyed by GUID. If it throws
                    // outside a BepInEx host, the assembly scan below still runs.
                    if (BepInEx.Bootstrap.Chainloader.PluginInfos != null &&
                        BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(MonsterDbPluginGuid))
                    {
                        s_isPluginLoadedCached = true;
                        return true;
                    }
                }
                catch
                {
                    // Ignore reflection anomalies in headless/mock environments
                }

                try
                {
                    // Second probe: any loaded assembly whose simple name equals "MonsterDB",
                    // compared case-insensitively, counts as the plugin being loaded.
                    foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        string name = asm.GetName().Name;
                        if (string.Equals(name, ConfigDirectoryName, StringComparison.OrdinalIgnoreCase))
                        {
                            s_isPluginLoadedCached = true;
                            return true;
                        }
                    }
                }
                catch
                {
                    // Ignore reflection anomalies in headless/mock environments
                }

                // A negative answer is cached too, so later calls skip both probes.
                s_isPluginLoadedCached = false;
                return false;
            }
        }

        /// <summary>
        /// True if MonsterDB configuration file exists in bepinex config directory.
        /// </summary>
        public static bool IsConfigFileAvailable
        {
            get
            {
                string path = ResolveConfigFilePath();
                // An empty resolve result short-circuits to false before touching the file system.
                return !string.IsNullOrEmpty(path) && File.Exists(path);
            }
        }

        /// <summary>
        /// Resolves the configuration file path dynamically.
        /// </summary>
        public static string ResolveConfigFilePath()
        {
            // Test override wins outright, even if the file is absent.
            if (!string.IsNullOrEmpty(s_customConfigPath))
            {
                return s_customConfigPath;
            }

            try
            {
                // Paths.ConfigPath can throw when BepInEx paths are not initialised. The catch
                // below lets resolution continue to the absolute fallback.
                string configPath = Paths.ConfigPath;
                if (!string.IsNullOrEmpty(configPath))
                {
                    string resolved = Path.Combine(configPath, ConfigFileName);
                    // The BepInEx location is returned only when the file really exists there;
                    // otherwise the absolute directory is tried next.
                    if (File.Exists(resolved))
                    {
                        return resolved;
                    }
                }
            }
            catch
            {
                // Fallback
            }

            // User profile absolute fallback
            string userProfileConfigDir = @"C:\Users\Solrerex\AppData\Roaming\Thunderstore Mod Manager\DataFolder\Valheim\profiles\Valheim Supreme\BepInEx\config";
            // The fixed directory is used only when both it and the config file inside it exist.
            if (Directory.Exists(userProfileConfigDir))
            {
                string absolutePath = Path.Combine(userProfileConfigDir, ConfigFileName);
                if (File.Exists(absolutePath))
                {
                    return absolutePath;
                }
            }

            // Empty string means "not found"; every caller in this class tests the result with
            // IsNullOrEmpty.
            return string.Empty;
        }

        /// <summary>
        /// Resolves MonsterDB configuration directory.
        /// </summary>
        public static string ResolveMonsterDbDirectory()
        {
            // Unlike the config-path override, a directory override that does not exist is
            // ignored.
            if (!string.IsNullOrEmpty(s_customMonsterDbDir) && Directory.Exists(s_customMonsterDbDir))
            {
                return s_customMonsterDbDir;
            }

            try
            {
                string configPath = Paths.ConfigPath;
                if (!string.IsNullOrEmpty(configPath))
                {
                    string resolved = Path.Combine(configPath, ConfigDirectoryName);
                    if (Directory.Exists(resolved))
                    {
                        return resolved;
                    }
                }
            }
            catch
            {
                // Fallback
            }

            // User profile absolute fallback
            string userProfileDir = @"C:\Users\Solrerex\AppData\Roaming\Thunderstore Mod Manager\DataFolder\Valheim\profiles\Valheim Supreme\BepInEx\config\MonsterDB";
            if (Directory.Exists(userProfileDir))
            {
                return userProfileDir;
            }

            // Empty string means no MonsterDB directory was found, which leaves
            // CustomMonsterDefinitionCount at 0.
            return string.Empty;
        }

        /// <summary>
        /// Parses the current state of the MonsterDB configuration file.
        /// Safely catches exceptions to support running inside headless tests.
        /// </summary>
        public static MonsterDbSnapshot CaptureCurrentState()
        {
            // Every field starts from the defaults, so any partial failure below still returns a
            // usable snapshot.
            MonsterDbSnapshot snapshot = MonsterDbSnapshot.CreateDefault();
            string path = ResolveConfigFilePath();
            snapshot.ConfigPath = path;

            // When there is no file, availability falls back to the plugin probe. Every other
            // field, including the definition count, keeps its default.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                snapshot.IsAvailable = IsPluginLoaded;
                return snapshot;
            }

            // An existing config file counts as availability even if the plugin itself is not
            // loaded.
            snapshot.IsAvailable = true;

            try
            {
                // The whole file is read first, so a read error skips the loop entirely and every
                // parsed field keeps its default.
                string[] lines = File.ReadAllLines(path);
                foreach (string rawLine in lines)
                {
                    string line = rawLine.Trim();
                    // Drops blank lines and '#' comments. Section headers such as "[General]"
                    // contain no '=' and are dropped by the separator check.
                    if (line.StartsWith("#") || string.IsNullOrEmpty(line))
                    {
                        continue;
                    }

                    int separator = line.IndexOf('=');
                    // Skips lines with no '=' (-1) and lines with an empty key (0). Example: "Lock
                    // Configuration = Off" splits at 19 into key "Lock Configuration" and value
                    // "Off".
                    if (separator <= 0)
                    {
                        continue;
                    }

                    // Splitting at the first '=' keeps any later '=' characters inside the value.
                    string key = line.Substring(0, separator).Trim();
                    string value = line.Substring(separator + 1).Trim();

                    // Keys match case-insensitively. If a key repeats, the last occurrence wins.
                    // Other keys are ignored.
                    if (string.Equals(key, "Lock Configuration", StringComparison.OrdinalIgnoreCase))
                    {
                        snapshot.LockConfiguration = string.Equals(value, "On", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                    }
                    else if (string.Equals(key, "Log Levels", StringComparison.OrdinalIgnoreCase))
                    {
                        snapshot.LogLevels = value;
                    }
                    else if (string.Equals(key, "Detailed Debug Logs", StringComparison.OrdinalIgnoreCase))
                    {
                        snapshot.DetailedDebugLogs = string.Equals(value, "On", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            catch
            {
                // Ignore IO or serialization errors
            }

            try
            {
                // The count is computed only when the config file exists, because of the early
                // return above, and it is independent of whether parsing succeeded.
                string mdbDir = ResolveMonsterDbDirectory();
                if (!string.IsNullOrEmpty(mdbDir) && Directory.Exists(mdbDir))
                {
                    string importDir = Path.Combine(mdbDir, "Import");
                    if (Directory.Exists(importDir))
                    {
                        // Example: Import/a.json and Import/sub/b.yml give a count of 2.
                        string[] jsonFiles = Directory.GetFiles(importDir, "*.json", SearchOption.AllDirectories);
                        string[] ymlFiles = Directory.GetFiles(importDir, "*.yml", SearchOption.AllDirectories);
                        snapshot.CustomMonsterDefinitionCount = jsonFiles.Length + ymlFiles.Length;
                    }
                }
            }
            catch
            {
                // Ignore IO errors
            }

            return snapshot;
        }

        /// <summary>
        /// Clears the cached plugin detection result.
        /// </summary>
        public static void ResetCache()
        {
            // Forces the next IsPluginLoaded call to probe again; the override paths are not
            // cleared.
            s_isPluginLoadedCached = null;
        }
    }
}

/*
 * Detects whether an enhanced-edition plugin is present and reads its far-builds settings into a
 * value snapshot. Detection first checks the BepInEx plugin registry, then scans the names of
 * loaded assemblies. It caches the first answer until ResetCache is called. The config file is
 * found through a test override, then the BepInEx config directory, then a fixed fallback
 * directory, in that order. CaptureCurrentState parses that file line by line and keeps the
 * defaults for anything missing or unreadable.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;

namespace TameMate.Lineages
{
    /// <summary>
    /// Plain value copy of the far-builds settings. Because it is a struct, every assignment or
    /// return hands out a separate copy.
    /// </summary>
    public struct EnhancedEditionSnapshot
    {
        public bool IsAvailable;
        public bool FarBuildsEnabled;
        public bool WholeWorldEnabled;
        public bool TerrainEditsEnabled;
        public string ConfigPath;

        /// <summary>
        /// Defaults used when no config is found or a key is absent: not available, far builds off,
        /// whole-world and terrain edits on, and an empty path.
        /// </summary>
        public static EnhancedEditionSnapshot CreateDefault()
        {
            return new EnhancedEditionSnapshot
            {
                IsAvailable = false,
                FarBuildsEnabled = false,
                WholeWorldEnabled = true,
                TerrainEditsEnabled = true,
                ConfigPath = string.Empty
            };
        }
    }

    public static class EnhancedEditionAdapter
    {
        public const string EnhancedEditionPluginGuid = "com.chase.valheimenhancededition";
        private const string ConfigFileName = "com.chase.valheimenhancededition.cfg";

        /// <summary>
        /// Tri-state cache. Null means detection has not run yet. Once it is set, IsPluginLoaded
        /// returns it without rescanning until ResetCache clears it.
        /// </summary>
        private static bool? s_isPluginLoadedCached = null;
        /// <summary>
        /// When non-empty, ResolveConfigFilePath returns this path as is, without checking that the
        /// file exists.
        /// </summary>
        private static string s_customConfigPath = null;

        public static void SetCustomConfigPathForTesting(string path)
        {
            s_customConfigPath = path;
        }

        /// <summary>
        /// True if either the plugin is loaded or its config file exists, so a config file on disk
        /// counts as available even without the plugin.
        /// </summary>
        public static bool IsAvailable => IsPluginLoaded || IsConfigFileAvailable;

        public static bool IsPluginLoaded
        {
            get
            {
                if (s_isPluginLoadedCached.HasValue)
                {
                    return s_isPluginLoadedCached.Value;
                }

                // Registry lookup by GUID, and a hit is cached as true. A miss is not cached here;
                // it falls through to the assembly scan.
                try
                {
                    // Check BepInEx registry first
                    if (Chainloader.PluginInfos != null)
                    {
                        if (Chainloader.PluginInfos.ContainsKey(EnhancedEditionPluginGuid))
                        {
                            s_isPluginLoadedCached = true;
                            return true;
                        }
                    }
                }
                catch
                {
                    // Ignore reflection errors in restricted environments
                }

                // Fallback: scan loaded assemblies directly
                try
                {
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        var name = asm.GetName().Name;
                        // Assembly names are compared case-insensitively, and the first match
                        // caches true.
                        if (string.Equals(name, "ValheimEnhancedEdition", StringComparison.OrdinalIgnoreCase))
                        {
                            s_isPluginLoadedCached = true;
                            return true;
                        }
                    }
                }
                catch
                {
                    // Ignore scanning errors
                }

                // Reached when both checks missed or threw, so false is cached and returned until
                // ResetCache.
                s_isPluginLoadedCached = false;
                return false;
            }
        }

        public static bool IsConfigFileAvailable
        {
            get
            {
                var path = ResolveConfigFilePath();
                // An empty path from ResolveConfigFilePath means no candidate file was found.
                return !string.IsNullOrEmpty(path) && File.Exists(path);
            }
        }

        /// <summary>
        /// Returns the first existing candidate, in this order: test override, BepInEx config
        /// directory, fixed fallback directory. Returns an empty string when none exists.
        /// </summary>
        public static string ResolveConfigFilePath()
        {
            if (!string.IsNullOrEmpty(s_customConfigPath))
            {
                return s_customConfigPath;
            }

            // Primary: BepInEx config path
            try
            {
                // Reading Paths.ConfigPath may throw outside a BepInEx run. The catch then moves
                // on to the fallback directory.
                var bepConfigPath = Paths.ConfigPath;
                if (!string.IsNullOrEmpty(bepConfigPath))
                {
                    var path = Path.Combine(bepConfigPath, ConfigFileName);
                    if (File.Exists(path))
                    {
                        return path;
                    }
                }
            }
            catch
            {
                // Ignore Paths access errors in static contexts
            }

            // Fallback: explicit Thunderstore profile configuration path
            var explicitConfigDir = @"C:\Users\Solrerex\AppData\Roaming\Thunderstore Mod Manager\DataFolder\Valheim\profiles\Valheim Supreme\BepInEx\config";
            // The fallback directory is checked before the file, and only a file that exists is
            // returned.
            if (Directory.Exists(explicitConfigDir))
            {
                var explicitPath = Path.Combine(explicitConfigDir, ConfigFileName);
                if (File.Exists(explicitPath))
                {
                    return explicitPath;
                }
            }

            return string.Empty;
        }

        public static EnhancedEditionSnapshot CaptureCurrentState()
        {
            var snapshot = EnhancedEditionSnapshot.CreateDefault();
            var path = ResolveConfigFilePath();
            // ConfigPath is set even when empty, so callers can see the outcome of the lookup.
            snapshot.ConfigPath = path;

            // Gracefully default to inactive when config file cannot be located
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                // With no config, availability rests only on plugin detection, and the far-builds
                // flags keep their defaults.
                snapshot.IsAvailable = IsPluginLoaded;
                return snapshot;
            }

            snapshot.IsAvailable = true;

            try
            {
                var lines = File.ReadAllLines(path);
                var currentSection = string.Empty;

                foreach (var rawLine in lines)
                {
                    var line = rawLine.Trim();
                    // Blank lines and # comments are skipped before the header check.
                    if (string.IsNullOrEmpty(line) || line.StartsWith("#"))
                    {
                        continue;
                    }

                    // Parse section header: [Section Name]
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        // Strips the brackets, so "[Far builds]" becomes "Far builds". Keys that
                        // follow belong to this section until the next header.
                        currentSection = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }

                    // Parse key = value within [Far builds]
                    var eqIndex = line.IndexOf('=');
                    // eqIndex > 0 skips lines with no '=' and lines whose key would be empty.
                    if (eqIndex > 0)
                    {
                        var key = line.Substring(0, eqIndex).Trim();
                        var valueStr = line.Substring(eqIndex + 1).Trim();

                        // Keys outside the Far builds section are ignored even if their names
                        // match. A repeated key overwrites the earlier value.
                        if (string.Equals(currentSection, "Far builds", StringComparison.OrdinalIgnoreCase))
                        {
                            if (string.Equals(key, "Enabled", StringComparison.OrdinalIgnoreCase))
                            {
                                // Only the word true, in any case, gives true. Any other value,
                                // such as "1" or "yes", gives false, and the same rule applies to
                                // the next two keys.
                                snapshot.FarBuildsEnabled = string.Equals(valueStr, "true", StringComparison.OrdinalIgnoreCase);
                            }
                            else if (string.Equals(key, "WholeWorld", StringComparison.OrdinalIgnoreCase))
                            {
                                snapshot.WholeWorldEnabled = string.Equals(valueStr, "true", StringComparison.OrdinalIgnoreCase);
                            }
                            else if (string.Equals(key, "TerrainEdits", StringComparison.OrdinalIgnoreCase))
                            {
                                snapshot.TerrainEditsEnabled = string.Equals(valueStr, "true", StringComparison.OrdinalIgnoreCase);
                            }
                        }
                    }
                }
            }
            catch
            {
                // Treat read or parse exceptions as inactive/default state
            }

            // If reading or parsing throws, the snapshot is returned with IsAvailable still true
            // and whatever values were set before the error.
            return snapshot;
        }

        /// <summary>
        /// Forces the next IsPluginLoaded read to detect again. The config path is never cached, so
        /// it needs no reset.
        /// </summary>
        public static void ResetCache()
        {
            s_isPluginLoadedCached = null;
        }
    }
}

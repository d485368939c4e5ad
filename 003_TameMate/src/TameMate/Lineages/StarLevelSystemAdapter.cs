/*
 * Reads, rewrites and restores the level plugin's LevelSettings.yaml so that biome star caps, the
 * default star distribution and "All"-biome creature scaling can be set from here, and models the
 * star odds those settings produce. The three setters share one path: check that the file exists
 * and that this process has authority, capture a once-per-path baseline plus a fresh pre-apply
 * snapshot, optionally compare a caller-supplied content hash, build the edited text with
 * line-based regex helpers, keep a timestamped backup, write the file, then try a reflection-based
 * in-memory reload. The static baseline and the config-path override are shared by every method,
 * and changing the path discards the baseline. No YAML library is used, so every parser and editor
 * depends on exact indentation: top-level keys at column 0, biome keys at two spaces, and
 * creature-modifier sub-keys at four.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// TameMate-owned adapter bridging Lineage biome star caps to the
    /// StarLevelSystem LevelSettings.yaml configuration.
    /// Provides pre-apply baseline capture, server-authority validation, file-based
    /// read/write, in-memory sync triggers, and typed safe apply/revert contracts.
    /// </summary>
    public static class StarLevelSystemAdapter
    {
        // ─── Constants ───────────────────────────────────────────────────────
        private static readonly ManualLogSource Log = Logger.CreateLogSource("TameMate.StarLevelSystemAdapter");

        /// <summary>
        /// Discovered GUID and config path for StarLevelSystem.
        /// </summary>
        public const string SlsPluginGuid = "MidnightsFX.StarLevelSystem";
        /// <summary>
        /// Also serves as the assembly simple name that IsSlsInstalled and TryReloadSlsInMemory
        /// look for, as well as the folder under the BepInEx config directory.
        /// </summary>
        public const string SlsConfigSubFolder = "StarLevelSystem";
        public const string SlsLevelSettingsFileName = "LevelSettings.yaml";

        /// <summary>
        /// When non-empty, GetLevelSettingsPath returns this path unchanged, whether or not a file
        /// exists there; null or empty means the BepInEx-derived location is used.
        /// </summary>
        private static string s_customConfigPath = null;

        /// <summary>
        /// Points every read, write, snapshot and backup at another file, such as a temporary YAML.
        /// The baseline is dropped so that RestoreToBaseline can never write content taken from one
        /// file into another.
        /// </summary>
        public static void SetCustomConfigPathForTesting(string path)
        {
            s_customConfigPath = path;
            s_baselineSnapshot = null;
        }

        /// <summary>
        /// Returns to the default location. The baseline is cleared for the same reason, so the
        /// next setter call captures a new one from the default file.
        /// </summary>
        public static void ResetConfigPath()
        {
            s_customConfigPath = null;
            s_baselineSnapshot = null;
        }

        // ─── Baseline Capture & Retention ──────────────────────────────────
        private static SlsConfigSnapshot s_baselineSnapshot = null;
        /// <summary>
        /// Both the distribution setter and the scaling setter hold this lock across their whole
        /// read, edit and write, so two of those calls in this process cannot interleave on the
        /// file.
        /// </summary>
        private static readonly object s_fileLock = new object();

        /// <summary>
        /// Detects whether StarLevelSystem is loaded in this lifetime.
        /// </summary>
        public static bool IsSlsInstalled
        {
            get
            {
                // Any exception from the plugin registry or from the assembly scan is swallowed,
                // and the property then reports false instead of throwing.
                try
                {
                    // Check BepInEx plugin registry
                    if (Chainloader.PluginInfos != null && Chainloader.PluginInfos.ContainsKey(SlsPluginGuid))
                    {
                        return true;
                    }
                    
                    // Fall back to loaded assembly scan
                    foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        // An assembly whose simple name matches the subfolder constant counts as
                        // installed even when the registry does not list the GUID. The same name
                        // test is how the reload path finds the plugin's types.
                        if (string.Equals(assembly.GetName().Name, SlsConfigSubFolder, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// Returns the resolved absolute path to StarLevelSystem/LevelSettings.yaml.
        /// </summary>
        public static string GetLevelSettingsPath()
        {
            if (!string.IsNullOrEmpty(s_customConfigPath))
            {
                return s_customConfigPath;
            }
            try
            {
                if (BepInEx.Paths.ConfigPath != null)
                {
                    return Path.Combine(BepInEx.Paths.ConfigPath, SlsConfigSubFolder, SlsLevelSettingsFileName);
                }
            }
            catch { }
            // Reached when the BepInEx config path is null or throws. It assumes the standard
            // BepInEx/config layout under the application base directory.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BepInEx", "config", SlsConfigSubFolder, SlsLevelSettingsFileName);
        }

        /// <summary>
        /// Returns true if LevelSettings.yaml was found on disk.
        /// </summary>
        public static bool IsConfigFileAvailable
        {
            get
            {
                string path = GetLevelSettingsPath();
                // Each setter tests this before any snapshot, backup or write, so a missing file
                // makes them fail early with "LevelSettings.yaml not found.".
                return !string.IsNullOrEmpty(path) && File.Exists(path);
            }
        }

        /// <summary>
        /// Returns true if this process has authority to mutate StarLevelSystem.
        /// Without a ZNet instance the local process is authoritative;
        /// otherwise only the server has authority.
        /// </summary>
        public static bool HasAuthority()
        {
            // HasRef compares by plain reference, which bypasses any == overload the type may
            // define. With no ZNet instance there is no network session, and the local process is
            // treated as the authority.
            if (!HasRef(ZNet.instance)) return true; // Single-player local process acts as server
            return ZNet.instance.IsServer();
        }
        private static bool HasRef(object obj) { return !ReferenceEquals(obj, null); }

        /// <summary>
        /// Captures a single-file pre-apply snapshot of StarLevelSystem's LevelSettings
        /// state once, and retains it until the config path is reset.
        /// </summary>
        public static void EnsureBaselineCaptured()
        {
            // Only the first successful capture is kept. Later calls do nothing until
            // SetCustomConfigPathForTesting or ResetConfigPath clears it, so the baseline is the
            // state from before the first change this adapter made.
            if (s_baselineSnapshot != null)
            {
                return;
            }
            // A missing file leaves the baseline null, and so does a failed capture below. The
            // next setter call then tries again.
            if (!IsConfigFileAvailable)
            {
                return;
            }
            s_baselineSnapshot = CaptureCurrentState();
            if (s_baselineSnapshot != null)
            {
                Log.LogInfo($"[StarLevelSystemAdapter] Captured SLS baseline from '{s_baselineSnapshot.FilePath}' (SHA256: {s_baselineSnapshot.ContentHashSha256})");
            }
        }

        /// <summary>
        /// Returns a copy of the retained pre-apply baseline snapshot, or null if none captured.
        /// </summary>
        public static SlsConfigSnapshot GetBaseline()
        {
            // Returns the result of Clone() rather than the retained instance itself, and null
            // when nothing has been captured.
            return s_baselineSnapshot != null ? s_baselineSnapshot.Clone() : null;
        }

        // ─── Integrity Helpers ────────────────────────────────────────────
        /// <summary>
        /// Computes a deterministic uppercase-hex SHA256 digest of the provided file path.
        /// Returns empty string if file is missing.
        /// </summary>
        public static string ComputeFileSha256(string filePath)
        {
            // A missing file yields an empty string rather than an exception.
            if (!File.Exists(filePath)) return string.Empty;
            // FileShare.ReadWrite allows hashing even while another handle has the file open for
            // writing.
            using (var sha256 = SHA256.Create())
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // SHA-256 yields 32 bytes and each one becomes two uppercase hex digits through
                // "X2", so the result is always 64 characters.
                byte[] hash = sha256.ComputeHash(stream);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Computes a deterministic uppercase-hex SHA256 digest of the provided text content.
        /// </summary>
        public static string ComputeContentSha256(string content)
        {
            // Null yields an empty string. An empty string still gets hashed to a full
            // 64-character digest.
            if (content == null) return string.Empty;
            using (var sha256 = SHA256.Create())
            {
                // Hashes the UTF-8 bytes of the decoded text, not the file's bytes. ReadAllText
                // strips a UTF-8 BOM, so for a file that starts with one this value differs from
                // ComputeFileSha256. The setters compare expectedBaseHash against this content
                // hash, so callers must obtain it the same way, for example from a snapshot's
                // ContentHashSha256.
                byte[] bytes = Encoding.UTF8.GetBytes(content);
                byte[] hash = sha256.ComputeHash(bytes);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }

        // ─── Typed YAML Read / Parse ──────────────────────────────────────
        /// <summary>
        /// Returns a dictionary of Biome display name -> star cap override.
        /// Only biomes with explicitly declared overrides are returned.
        /// </summary>
        public static Dictionary<string, int> ReadAllBiomeStarCaps()
        {
            // Keys are case-insensitive, so "meadows" finds "Meadows". Both ReadBiomeStarCap and
            // the read-back check in SetBiomeMaxLevelOverride rely on this.
            Dictionary<string, int> dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            string path = GetLevelSettingsPath();
            if (!File.Exists(path)) return dict;

            // Read or parse errors are logged, and whatever was parsed before the failure is
            // returned. Callers get an empty or partial map, never an exception.
            try
            {
                string content = File.ReadAllText(path, Encoding.UTF8);
                ParseBiomeCapsFromYaml(content, dict);
            }
            catch (Exception ex)
            {
                Log.LogError($"[StarLevelSystemAdapter] Failed to read biome caps: {ex.Message}");
            }
            return dict;
        }

        /// <summary>
        /// Returns exact declared BiomeMaxLevelOverride for a biome, or -1 if not overridden.
        /// </summary>
        public static int ReadBiomeStarCap(string biomeName)
        {
            // -1 means no override because 0 is a valid cap (creatures with no stars).
            if (string.IsNullOrEmpty(biomeName)) return -1;
            Dictionary<string, int> caps = ReadAllBiomeStarCaps();
            // Reads and parses the whole file again on every call, so the value always reflects
            // what is on disk now.
            if (caps.TryGetValue(biomeName, out var val)) return val;
            return -1;
        }

        // ─── Full Pre-Apply Config Snapshot Capture ─────────────────────────
        /// <summary>
        /// Captures a full pre-apply snapshot of LevelSettings.yaml including biome caps,
        /// default generator frequency/max level, and creature base/per-level rates.
        /// Used by TameMate to guard concurrent configuration drift before applying star rates.
        /// </summary>
        public static SlsConfigSnapshot CaptureCurrentState()
        {
            // With no file this returns null. EnsureBaselineCaptured and the setters treat null as
            // "no snapshot".
            string path = GetLevelSettingsPath();
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                string content = File.ReadAllText(path, Encoding.UTF8);
                // RawYamlContent is the decoded text that Rollback writes back verbatim, and the
                // hash is computed over that same text.
                SlsConfigSnapshot snapshot = new SlsConfigSnapshot
                {
                    CapturedAtUtc = DateTime.UtcNow,
                    FilePath = path,
                    ContentHashSha256 = ComputeContentSha256(content),
                    RawYamlContent = content
                };
                ParseBiomeCapsFromYaml(content, snapshot.BiomeStarCaps);
                // Sections missing from the file leave the parser defaults in the snapshot:
                // frequency 0.15, MaxLevel 6, base health 1, health per level 1 and damage per
                // level 0.5. A snapshot therefore cannot show whether a value was actually present
                // in the file.
                ParseDefaultStarFrequencyFromYaml(content, out float freq, out int maxLvl);
                snapshot.DefaultStarFrequency = freq;
                snapshot.DefaultMaxLevel = maxLvl;
                ParseCreatureScalingFromYaml(content, out float baseHealth, out float starHealth, out float starDamage);
                snapshot.BaseHealthMultiplier = baseHealth;
                snapshot.StarHealthMultiplier = starHealth;
                snapshot.StarDamageMultiplier = starDamage;
                return snapshot;
            }
            catch (Exception ex)
            {
                Log.LogError($"[StarLevelSystemAdapter] CaptureCurrentState failed: {ex.Message}");
                return null;
            }
        }

        // ─── Safe Atomic Per-Biome MaxLevel Adjust ─────────────────────────
        /// <summary>
        /// Safely writes the requested BiomeMaxLevelOverride for targetBiome in LevelSettings.yaml.
        /// Validates server authority, captures pre-apply baseline once per session,
        /// rewrites only the target biome's star cap, verifies effective star cap by reread,
        /// rolls back automatically on verify failure, and reports exact effective value.
        /// </summary>
        public static SlsAdapterResult SetBiomeMaxLevelOverride(string biomeName, int starCap, string expectedBaseHash = null)
        {
            // Validation runs before anything is written. Only the authority failure reports the
            // biome's current on-disk cap; the other two report -1.
            if (string.IsNullOrEmpty(biomeName))
            {
                return SlsAdapterResult.Fail(biomeName, starCap, -1, "Invalid biome name.");
            }
            if (!IsConfigFileAvailable)
            {
                return SlsAdapterResult.Fail(biomeName, starCap, -1, "LevelSettings.yaml not found.");
            }
            if (!HasAuthority())
            {
                return SlsAdapterResult.Fail(biomeName, starCap, ReadBiomeStarCap(biomeName),
                    "Unauthorized: StarLevelSystem configuration is server-authoritative. Remote clients cannot alter server settings.");
            }

            int providedCap = starCap; 
            // Out-of-range caps are clamped, not rejected. A request of 20 becomes 16 and -3
            // becomes 0, and the clamped value is what gets written, verified and reported.
            int clampedCap = Mathf.Clamp(providedCap, 0, 16);

            // The baseline is taken only on the first setter call. preApply is taken on every
            // call, and it is what the catch block below restores.
            EnsureBaselineCaptured();
            string path = GetLevelSettingsPath();
            SlsConfigSnapshot preApply = CaptureCurrentState();
            if (preApply == null)
            {
                return SlsAdapterResult.Fail(biomeName, clampedCap, -1, "Could not capture pre-apply snapshot.");
            }

            try
            {
                // Reads the file again rather than reusing preApply.RawYamlContent, so the hash
                // check sees the content as it is right now.
                string originalContent = File.ReadAllText(path, Encoding.UTF8);
                string currentHash = ComputeContentSha256(originalContent);

                // The check runs only when a hash was supplied, and it compares case-insensitively
                // against the content hash. A mismatch returns before any backup or write.
                if (!string.IsNullOrEmpty(expectedBaseHash) && !string.Equals(currentHash, expectedBaseHash, StringComparison.OrdinalIgnoreCase))
                {
                    return SlsAdapterResult.Fail(biomeName, clampedCap, ReadBiomeStarCap(biomeName),
                        "Concurrent modification detected: LevelSettings.yaml was changed externally. Aborting to protect user edits.");
                }

                // Fails without writing when the file has no BiomeConfiguration section or has
                // more than one.
                if (!TryUpdateBiomeCapInYaml(originalContent, biomeName, clampedCap, out string modifiedContent, out string error))
                {
                    return SlsAdapterResult.Fail(biomeName, clampedCap, ReadBiomeStarCap(biomeName), $"YAML update failed: {error}");
                }

                // The backup is taken only after the edit succeeds in memory. If the backup cannot
                // be written, backupPath is null and the restore after a failed read-back below
                // does nothing.
                string backupPath = CreateBackupFile(path, originalContent, preApply.ContentHashSha256);
                WriteTextPreservingEncoding(path, originalContent, modifiedContent);

                // Verify exact effective result: SLS caps star at max 16.
                int effectiveCap = ReadBiomeStarCap(biomeName);
                // Re-parses the written file. A request of 4 passes only if the biome now reads
                // back 4. An override the parser cannot see, for example one under a biome key
                // with the wrong indentation, reads back -1 and the file is restored from the
                // backup.
                if (effectiveCap != clampedCap)
                {
                    RestoreFromBackup(path, backupPath);
                    return SlsAdapterResult.Fail(biomeName, clampedCap, effectiveCap,
                        $"Verification failed: star cap mismatch after write. Rolled back.");
                }

                // The file is already saved at this point. The reload only decides whether running
                // code sees the new value before a restart.
                bool live = TryReloadSlsInMemory();
                if (IsSlsInstalled && !live)
                {
                    Log.LogWarning("[StarLevelSystemAdapter] File saved but live in-memory reload deferred; server restart will apply changes.");
                }

                Log.LogInfo($"[StarLevelSystemAdapter] Biome '{biomeName}' star cap set to {clampedCap}★ (Effective: {effectiveCap}★)");
                // The last argument is true only when the plugin is loaded and the reflection
                // reload failed.
                return SlsAdapterResult.Ok(biomeName, clampedCap, effectiveCap, IsSlsInstalled && !live);
            }
            catch (Exception ex)
            {
                // Any exception from the read, the write or the read-back restores the pre-apply
                // snapshot text directly rather than the backup file.
                Rollback(preApply);
                return SlsAdapterResult.Fail(biomeName, clampedCap, ReadBiomeStarCap(biomeName), "Exception during SLS update: " + ex.Message);
            }
        }

        // ─── Global Default Star Frequency & Creature Scaling Reads ──────────
        /// <summary>
        /// Returns the DefaultStarFrequency and DefaultMaxLevel from LevelSettings.yaml.
        /// </summary>
        public static bool ReadDefaultStarFrequency(out float frequency, out int maxLevel)
        {
            // The defaults are assigned before the file check, so these are the values callers see
            // when the method returns false.
            frequency = 0.15f;
            maxLevel = 6;
            string path = GetLevelSettingsPath();
            if (!File.Exists(path)) return false;
            try
            {
                string content = File.ReadAllText(path, Encoding.UTF8);
                // Returns true even when the file has no DefaultLevelupGenerators section. The out
                // values are then the parser's defaults.
                ParseDefaultStarFrequencyFromYaml(content, out frequency, out maxLevel);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the CreatureBaseValueModifiers and CreaturePerLevelValueModifiers for the "All" biome.
        /// </summary>
        public static bool ReadCreatureScalingRates(out float baseHealth, out float starHealth, out float starDamage)
        {
            // Same pattern as ReadDefaultStarFrequency, with the same defaults that
            // ParseCreatureScalingFromYaml uses.
            baseHealth = 1f;
            starHealth = 1f;
            starDamage = 0.5f;
            string path = GetLevelSettingsPath();
            if (!File.Exists(path)) return false;
            try
            {
                string content = File.ReadAllText(path, Encoding.UTF8);
                ParseCreatureScalingFromYaml(content, out baseHealth, out starHealth, out starDamage);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Computes a decreasing exponential probability curve mapping level -> raw weight.
        /// weight(L) = chance_0 * r^(L - minLevel), where r = (epsilon / chance_0)^(1 / (maxLevel - minLevel)),
        /// floored at epsilon; the last level is exactly epsilon.
        /// </summary>
        public static SortedDictionary<int, float> ComputeExponentialCurve(int minLevel, int maxLevel, float initialChance, float epsilon = 0.01f)
        {
            SortedDictionary<int, float> table = new SortedDictionary<int, float>();
            // levels is the number of steps from the first level to the last; for example, the
            // range 1..7 gives 6.
            int levels = maxLevel - minLevel;
            // A single level or an inverted range yields only {minLevel: 0}.
            if (levels <= 0)
            {
                table[minLevel] = 0f;
                return table;
            }

            // Clamping keeps the ratio finite, since an initial chance of 0 would divide by zero
            // in epsilon / c0.
            float c0 = Mathf.Clamp(initialChance, 0.01f, 100f);
            // Worked example with minLevel 1, maxLevel 7, initialChance 15 and epsilon 0.01: r =
            // (0.01/15)^(1/6) ≈ 0.2956. Levels 1 to 6 then get about 15, 4.43, 1.31, 0.387, 0.114
            // and 0.0339, and level 7 gets exactly 0.01.
            float r = Mathf.Pow(epsilon / c0, 1f / levels);

            for (int level = minLevel; level <= maxLevel; level++)
            {
                // The last level is set to epsilon directly. Computed, it would be c0·r^levels,
                // which equals epsilon only up to float rounding.
                if (level == maxLevel)
                {
                    table[level] = epsilon;
                }
                else
                {
                    float weight = c0 * Mathf.Pow(r, level - minLevel);
                    // The floor matters only if Pow undershoots epsilon at an intermediate level.
                    // Values are in the units of initialChance, which is a percentage when callers
                    // pass frequency × 100.
                    table[level] = Mathf.Max(weight, epsilon);
                }
            }
            return table;
        }

        /// <summary>
        /// Writes a decreasing exponential star distribution curve:
        /// LevelupGenerator.MinLevel = 1
        /// LevelupGenerator.MaxLevel = maxCeilingStar + 1  (i.e. 7 for max 6★)
        /// LevelupGenerator.LevelUpChance = starFrequency
        /// DefaultCreatureLevelUpChance computed from the exponential curve
        /// </summary>
        public static SlsAdapterResult SetDefaultStarDistribution(float starFrequency, int maxCeilingStar, string expectedBaseHash = null)
        {
            // No clamping happens in this method. The result reports maxCeilingStar as given,
            // while TryUpdateDefaultStarDistributionInYaml writes the value clamped to 1..16.
            if (!IsConfigFileAvailable)
                return SlsAdapterResult.Fail("Global", maxCeilingStar, -1, "LevelSettings.yaml not found.");
            if (!HasAuthority())
                return SlsAdapterResult.Fail("Global", maxCeilingStar, -1, "Unauthorized: StarLevelSystem configuration is server-authoritative. Remote clients cannot alter server settings.");

            EnsureBaselineCaptured();
            string path = GetLevelSettingsPath();
            // Unlike the biome setter, a null snapshot does not abort here. In that case the catch
            // below calls Rollback(null), which returns false without writing anything.
            SlsConfigSnapshot preApply = CaptureCurrentState();

            // The hash check, backup, edit and write below all run under the lock, so the content
            // that was hashed is the content that gets replaced, as far as callers in this process
            // are concerned.
            lock (s_fileLock)
            {
                try
                {
                    string originalContent = File.ReadAllText(path, Encoding.UTF8);
                    string currentHash = ComputeContentSha256(originalContent);
                    if (!string.IsNullOrEmpty(expectedBaseHash) && !string.Equals(currentHash, expectedBaseHash, StringComparison.OrdinalIgnoreCase))
                    {
                        return SlsAdapterResult.Fail("Global", maxCeilingStar, -1, $"Concurrent modification conflict: expected hash {expectedBaseHash}, but file hash is {currentHash}.");
                    }

                    // The backup is written before the new text is built, so every call that
                    // passes the hash check leaves a .bak file, even when the YAML update then
                    // fails.
                    string backupPath = CreateBackupFile(path, originalContent, currentHash);

                    if (!TryUpdateDefaultStarDistributionInYaml(originalContent, starFrequency, maxCeilingStar, out string modifiedContent, out string error))
                    {
                        return SlsAdapterResult.Fail("Global", maxCeilingStar, -1, $"YAML update error: {error}");
                    }

                    try
                    {
                        // Only a failure of the write itself is repaired from the backup. Other
                        // exceptions fall through to the outer catch and the snapshot rollback.
                        WriteTextPreservingEncoding(path, originalContent, modifiedContent);
                    }
                    catch (Exception ex)
                    {
                        RestoreFromBackup(path, backupPath);
                        return SlsAdapterResult.Fail("Global", maxCeilingStar, -1, $"File write failure: {ex.Message}");
                    }

                    // The last argument to Ok is !live here, so it is also true when the plugin is
                    // not loaded at all.
                    bool live = TryReloadSlsInMemory();
                    // The requested and effective values are both maxCeilingStar. This setter does
                    // not read the file back to verify.
                    return SlsAdapterResult.Ok("Global", maxCeilingStar, maxCeilingStar, !live);
                }
                catch (Exception ex)
                {
                    // Covers exceptions outside the write step, such as a failed read, by
                    // rewriting the pre-apply text.
                    Rollback(preApply);
                    return SlsAdapterResult.Fail("Global", maxCeilingStar, -1, $"Exception during SLS distribution update: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Writes exclusive CreatureBaseValueModifiers and CreaturePerLevelValueModifiers for creature growth rates.
        /// </summary>
        public static SlsAdapterResult SetCreatureScalingRates(float? baseHealth, float? starHealth, float? starDamage, string expectedBaseHash = null)
        {
            // Mirrors SetDefaultStarDistribution step for step. The label "Scaling" and the fixed
            // numbers 1 and -1 fill the star-cap fields of the result.
            if (!IsConfigFileAvailable)
                return SlsAdapterResult.Fail("Scaling", -1, -1, "LevelSettings.yaml not found.");
            if (!HasAuthority())
                return SlsAdapterResult.Fail("Scaling", -1, -1, "Unauthorized: StarLevelSystem configuration is server-authoritative. Remote clients cannot alter server settings.");

            EnsureBaselineCaptured();
            string path = GetLevelSettingsPath();
            SlsConfigSnapshot preApply = CaptureCurrentState();

            lock (s_fileLock)
            {
                try
                {
                    string originalContent = File.ReadAllText(path, Encoding.UTF8);
                    string currentHash = ComputeContentSha256(originalContent);
                    if (!string.IsNullOrEmpty(expectedBaseHash) && !string.Equals(currentHash, expectedBaseHash, StringComparison.OrdinalIgnoreCase))
                    {
                        return SlsAdapterResult.Fail("Scaling", -1, -1, $"Concurrent modification conflict: expected hash {expectedBaseHash}, but file hash is {currentHash}.");
                    }

                    string backupPath = CreateBackupFile(path, originalContent, currentHash);

                    // A null argument keeps the file's current value for that field; see
                    // TryUpdateCreatureScalingInYaml.
                    if (!TryUpdateCreatureScalingInYaml(originalContent, baseHealth, starHealth, starDamage, out string modifiedContent, out string error))
                    {
                        return SlsAdapterResult.Fail("Scaling", -1, -1, $"YAML update error: {error}");
                    }

                    try
                    {
                        WriteTextPreservingEncoding(path, originalContent, modifiedContent);
                    }
                    catch (Exception ex)
                    {
                        RestoreFromBackup(path, backupPath);
                        return SlsAdapterResult.Fail("Scaling", -1, -1, $"File write failure: {ex.Message}");
                    }

                    bool live = TryReloadSlsInMemory();
                    return SlsAdapterResult.Ok("Scaling", 1, 1, !live);
                }
                catch (Exception ex)
                {
                    Rollback(preApply);
                    return SlsAdapterResult.Fail("Scaling", -1, -1, $"Exception during SLS creature scaling update: {ex.Message}");
                }
            }
        }

        // ─── Rollback & Restore ────────────────────────────────────────────
        /// <summary>
        /// Restores LevelSettings.yaml to a prior snapshot.
        /// Only executes if local process has authority and the snapshot's file exists.
        /// </summary>
        public static bool Rollback(SlsConfigSnapshot snapshot)
        {
            // Refuses when this process lacks authority, so neither Rollback nor RestoreToBaseline
            // changes the file on a remote client.
            if (snapshot == null || string.IsNullOrEmpty(snapshot.FilePath) || !HasAuthority()) return false;
            try
            {
                // Does nothing and returns false if the file was deleted after the snapshot or the
                // snapshot text is empty.
                if (File.Exists(snapshot.FilePath) && !string.IsNullOrEmpty(snapshot.RawYamlContent))
                {
                    // Writes the whole snapshot text back, which discards every change made since
                    // capture, including edits made outside this adapter.
                    File.WriteAllText(snapshot.FilePath, snapshot.RawYamlContent, Encoding.UTF8);
                    TryReloadSlsInMemory();
                    Log.LogWarning($"[StarLevelSystemAdapter] Restored LevelSettings.yaml to snapshot from {snapshot.CapturedAtUtc:o}");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.LogError($"[StarLevelSystemAdapter] Catastrophic failure during rollback: {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// Restores LevelSettings.yaml to the retained pre-apply baseline captured
        /// during this authority session.
        /// </summary>
        public static bool RestoreToBaseline()
        {
            // A baseline exists only after a setter or EnsureBaselineCaptured has run with the
            // file present under the current path setting.
            if (s_baselineSnapshot == null) return false;
            return Rollback(s_baselineSnapshot);
        }

        // ─── YAML Manipulation Helpers ──────────────────────────────────────
        /// <summary>
        /// Parses BiomeConfiguration blocks capturing BiomeMaxLevelOverride values.
        /// Uses key-based indentation regex grouping.
        /// </summary>
        internal static void ParseBiomeCapsFromYaml(string yaml, Dictionary<string, int> targetDict)
        {
            if (string.IsNullOrEmpty(yaml) || targetDict == null) return;
            // Normalizing CRLF to LF lets Split('\n') and the $ anchors in the patterns work on
            // bare lines.
            string normalized = yaml.Replace("\r\n", "\n");
            string[] lines = normalized.Split('\n');

            bool inBiomeBlock = false;
            string currentBiome = null;

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                string stripped = line.Trim();
                // Comment and blank lines are skipped before the top-level test, so they never end
                // the BiomeConfiguration section.
                if (stripped.StartsWith("#", StringComparison.Ordinal) || stripped.Length == 0) continue;

                // Any line that starts without whitespace is a top-level key. It either opens the
                // section or closes it.
                if (line.Length > 0 && !char.IsWhiteSpace(line[0]))
                {
                    if (Regex.IsMatch(line, @"^BiomeConfiguration:\s*(?:#.*)?$"))
                    {
                        inBiomeBlock = true;
                        currentBiome = null;
                        continue;
                    }
                    else if (inBiomeBlock)
                    {
                        inBiomeBlock = false;
                        currentBiome = null;
                    }
                }

                if (inBiomeBlock)
                {
                    // Exactly two spaces, an identifier, a colon and nothing but an optional
                    // comment marks a biome key. A four-space "    X:" fails the pattern, so
                    // nested mappings do not change currentBiome.
                    Match bm = Regex.Match(line, @"^  ([A-Za-z_]\w*):\s*(?:#.*)?$");
                    if (bm.Success)
                    {
                        currentBiome = bm.Groups[1].Value;
                    }
                    else if (currentBiome != null)
                    {
                        // The override may sit at any depth under the current biome. For example,
                        // "  Meadows:" followed by "    BiomeMaxLevelOverride: 3 # note" stores
                        // Meadows → 3, and a later override under the same biome overwrites it.
                        Match om = Regex.Match(line, @"^\s+BiomeMaxLevelOverride:\s*(\d+)\s*(?:#.*)?$");
                        // "\d+" admits no sign, so a negative override line is ignored rather than
                        // parsed.
                        if (om.Success && int.TryParse(om.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int cap))
                        {
                            targetDict[currentBiome] = cap;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Modifies the original YAML text in memory: inserts or replaces BiomeMaxLevelOverride
        /// for targetBiome inside its exact 2-space indented block scope, preserving all
        /// comments and blank lines.
        /// </summary>
        internal static bool TryUpdateBiomeCapInYaml(string originalYaml, string targetBiome, int newCap, out string modifiedYaml, out string error)
        {
            modifiedYaml = null;
            error = null;
            if (string.IsNullOrEmpty(originalYaml))
            {
                error = "Original YAML content is empty.";
                return false;
            }

            // The input's line-ending style is recorded and used again in the final join, so a
            // CRLF file stays CRLF.
            string eol = originalYaml.Contains("\r\n") ? "\r\n" : "\n";
            string normalized = originalYaml.Replace("\r\n", "\n");
            List<string> lines = new List<string>(normalized.Split('\n'));

            // 1. Locate top-level BiomeConfiguration boundaries
            int bcStartIdx = -1;
            // Every header match is counted, not just the first, so duplicates can be detected
            // below.
            int bcOccurrences = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                if (Regex.IsMatch(lines[i], @"^BiomeConfiguration:\s*(?:#.*)?$"))
                {
                    bcStartIdx = i;
                    bcOccurrences++;
                }
            }

            if (bcOccurrences == 0)
            {
                error = "BiomeConfiguration section not found in LevelSettings.yaml.";
                return false;
            }
            // With two sections it is unclear which one the level plugin would use, so the edit is
            // refused instead of guessed.
            if (bcOccurrences > 1)
            {
                error = "Multiple BiomeConfiguration sections found; file is ambiguous.";
                return false;
            }

            // The section ends at the first later line that starts without whitespace and is not a
            // comment. Empty lines and column-0 comments stay inside it.
            int bcEndIdx = lines.Count;
            for (int i = bcStartIdx + 1; i < lines.Count; i++)
            {
                if (lines[i].Length > 0 && !char.IsWhiteSpace(lines[i][0]) && !lines[i].TrimStart().StartsWith("#", StringComparison.Ordinal))
                {
                    bcEndIdx = i;
                    break;
                }
            }

            // 2. Locate target biome block inside BiomeConfiguration (2-space indent key)
            int biomeStartIdx = -1;
            // biomeEndIdx starts at the section end, so the last biome in the section extends to
            // that end.
            int biomeEndIdx = bcEndIdx;
            for (int i = bcStartIdx + 1; i < bcEndIdx; i++)
            {
                Match bm = Regex.Match(lines[i], @"^  ([A-Za-z_]\w*):\s*(?:#.*)?$");
                if (bm.Success)
                {
                    string key = bm.Groups[1].Value;
                    // The match is case-insensitive: "meadows" edits an existing "Meadows" key,
                    // and that key keeps its spelling.
                    if (string.Equals(key, targetBiome, StringComparison.OrdinalIgnoreCase))
                    {
                        biomeStartIdx = i;
                    }
                    else if (biomeStartIdx >= 0 && biomeEndIdx == bcEndIdx)
                    {
                        // Only the first other biome key after the target ends the target's block.
                        // Later keys leave biomeEndIdx unchanged.
                        biomeEndIdx = i;
                    }
                }
            }

            if (biomeStartIdx >= 0)
            {
                int overrideIdx = -1;
                for (int i = biomeStartIdx + 1; i < biomeEndIdx; i++)
                {
                    // Only the first override line inside the target's block is edited.
                    if (Regex.IsMatch(lines[i], @"^\s+BiomeMaxLevelOverride:\s*\d+"))
                    {
                        overrideIdx = i;
                        break;
                    }
                }

                if (overrideIdx >= 0)
                {
                    string oldLine = lines[overrideIdx];
                    // Only the digits change, so indentation and any trailing comment are kept.
                    // With newCap 4, "    BiomeMaxLevelOverride: 2  # x" becomes "
                    // BiomeMaxLevelOverride: 4  # x".
                    string newLine = Regex.Replace(oldLine, @"(BiomeMaxLevelOverride:\s*)\d+", m => m.Groups[1].Value + newCap.ToString(CultureInfo.InvariantCulture));
                    lines[overrideIdx] = newLine;
                }
                else
                {
                    // The new line goes directly under the biome key with four-space indentation,
                    // which ParseBiomeCapsFromYaml accepts.
                    lines.Insert(biomeStartIdx + 1, "    BiomeMaxLevelOverride: " + newCap.ToString(CultureInfo.InvariantCulture));
                }
            }
            else
            {
                // A biome not yet listed is added at the end of the section, just before the next
                // top-level key or at the end of the file, with targetBiome's spelling as given.
                lines.Insert(bcEndIdx, "  " + targetBiome + ":");
                lines.Insert(bcEndIdx + 1, "    BiomeMaxLevelOverride: " + newCap.ToString(CultureInfo.InvariantCulture));
            }

            modifiedYaml = string.Join(eol, lines.ToArray());
            return true;
        }


        // ─── Biome Effective Starring Probability Report Model ──────────────────
        /// <summary>
        /// Expected-value model of a biome's effective starring distribution derived from
        /// the star frequency, global ceiling, and biome star cap.
        /// </summary>
        public sealed class BiomeStarProbabilityReport
        {
            /// <summary>Difficulty preset applied for this simulation.</summary>
            public DifficultyPreset Preset { get; set; }

            /// <summary>Biome name (e.g. Meadows, Plains, Swamp, All).</summary>
            public string BiomeName { get; set; }

            /// <summary>Effective global ceiling star cap applied (1..16).</summary>
            public int GlobalCeilingStars { get; set; }

            /// <summary>Effective biome star cap applied (0..16).</summary>
            public int BiomeStarCap { get; set; }

            /// <summary>Internal MaxLevel derived from biome cap (BiomeCap + 1).</summary>
            public int InternalMaxLevel => BiomeStarCap + 1;

            /// <summary>Creature star-up threshold (e.g. 0.15, 0.30, 0.50, 0.60).</summary>
            public float StarCreatureRate { get; set; }

            /// <summary>Sorted dictionary of individual star level probabilities (fraction 0..1).</summary>
            public SortedDictionary<int, float> IndividualStarProbabilities { get; private set; }

            /// <summary>Sorted dictionary of cumulative individual star distribution (probability AT or BELOW level).</summary>
            public SortedDictionary<int, float> CumulativeAtOrBelowProbabilities { get; private set; }

            /// <summary>Sorted dictionary of cumulative exceedance probabilities (probability AT or ABOVE level).</summary>
            public SortedDictionary<int, float> CumulativeAtOrAboveProbabilities { get; private set; }

            /// <summary>Total sum of individual probabilities.</summary>
            public float TotalProbabilitySum { get; set; }

            /// <summary>True if probabilities are strictly monotonically decreasing over the internal MaxLevel index range.</summary>
            public bool IsStrictlyMonotonicDecreasing { get; set; }

            /// <summary>
            /// The three dictionaries start empty and are filled only by
            /// ComputeNormalizedStarProbabilities, where they share the same keys: star counts from
            /// 0 up to the collapse level.
            /// </summary>
            public BiomeStarProbabilityReport()
            {
                IndividualStarProbabilities = new SortedDictionary<int, float>();
                CumulativeAtOrBelowProbabilities = new SortedDictionary<int, float>();
                CumulativeAtOrAboveProbabilities = new SortedDictionary<int, float>();
            }
        }

        /// <summary>
        /// Computes the star probability distribution over StarLevelSystem's internal
        /// discrete levels, collapsing mass above the biome cap into the cap level.
        /// </summary>
        public static BiomeStarProbabilityReport ComputeNormalizedStarProbabilities(
            DifficultyPreset preset,
            string biomeName,
            float starFrequency,
            int globalCeilingStars,
            int biomeStarCap)
        {
            // Inputs are clamped when stored in the report, and all later arithmetic uses the
            // clamped values. For example, frequency 1.5 becomes 0.99, ceiling 0 becomes 1 and
            // biome cap 20 becomes 16.
            BiomeStarProbabilityReport report = new BiomeStarProbabilityReport
            {
                Preset = preset,
                BiomeName = biomeName ?? "Unknown",
                GlobalCeilingStars = Mathf.Clamp(globalCeilingStars, 1, 16),
                BiomeStarCap = Mathf.Clamp(biomeStarCap, 0, 16),
                StarCreatureRate = Mathf.Clamp(starFrequency, 0.01f, 0.99f)
            };

            // Levels here sit one above stars. A ceiling of 6 gives curve levels 1..7, and a biome
            // cap of 2 gives internalMaxLevel 3.
            int maxLevel = report.GlobalCeilingStars + 1;
            int internalMaxLevel = report.BiomeStarCap + 1;

            // Continuous exponential decay curve at minimum epsilon threshold (1%)
            SortedDictionary<int, float> continuousCurve = ComputeExponentialCurve(1, maxLevel, report.StarCreatureRate * 100f, 0.01f);

            // The loop treats each curve value as the percentage chance of rising past that level.
            // The chance of stopping at a level is therefore the drop from the previous value,
            // starting from 100.
            float remaining = 100f;
            int total = continuousCurve.Count;
            int idx = 0;

            foreach (var kv in continuousCurve)
            {
                idx++;
                int level = kv.Key;
                float cumulativeChance = kv.Value;

                // Report keys are star counts, so level 1 is stored as 0★.
                int internalLevel = level - 1;

                // The loop stops at the biome's level, or at the last curve entry when the biome
                // cap is at or above the global ceiling. All remaining mass goes to that final
                // key.
                if (level >= internalMaxLevel || idx == total)
                {
                    // Level clamped at or above internalMaxLevel -> collapses remaining mass into internalMaxLevel
                    int clampTarget = Mathf.Min(level, internalMaxLevel) - 1;
                    // Worked example with frequency 0.15, ceiling 6 and biome cap 2: level 1 gives
                    // (100 − 15)/100 = 0.85 for 0★, and level 2 gives (15 − 4.43)/100 ≈ 0.106 for
                    // 1★. Level 3 reaches the cap, so 2★ gets the remaining 4.43/100 ≈ 0.044. A
                    // biome cap of 0 puts 1.0 on 0★.
                    float prob = Mathf.Max(0f, remaining / 100f);

                    if (report.IndividualStarProbabilities.TryGetValue(clampTarget, out float existing))
                    {
                        report.IndividualStarProbabilities[clampTarget] = existing + prob;
                    }
                    else
                    {
                        report.IndividualStarProbabilities[clampTarget] = prob;
                    }
                    break;
                }

                // Strict monotonic interval subtraction
                float p = Mathf.Max(0f, (remaining - cumulativeChance) / 100f);
                // remaining becomes this level's value, ready for the next subtraction.
                report.IndividualStarProbabilities[internalLevel] = p;
                remaining = cumulativeChance;
            }

            // Check strict monotonicity over internal range
            float sum = 0f;
            // The first entry is compared against float.MaxValue, so only later entries can break
            // monotonicity. Equal neighbours count as a break.
            float prevProb = float.MaxValue;
            bool strictlyMonotonic = true;

            foreach (var kv in report.IndividualStarProbabilities)
            {
                sum += kv.Value;
                report.CumulativeAtOrBelowProbabilities[kv.Key] = sum;

                if (kv.Value >= prevProb) strictlyMonotonic = false;
                prevProb = kv.Value;
            }

            // Cumulative at or above
            float accAbove = 0f;
            // Keys are walked from highest to lowest, so each entry sums its own level and every
            // level above it. In the example above, 2★ ≈ 0.044, 1★ ≈ 0.150 and 0★ = 1.0.
            List<int> levelsDescending = new List<int>(report.IndividualStarProbabilities.Keys);
            for (int i = levelsDescending.Count - 1; i >= 0; i--)
            {
                int lvl = levelsDescending[i];
                accAbove += report.IndividualStarProbabilities[lvl];
                report.CumulativeAtOrAboveProbabilities[lvl] = accAbove;
            }

            // The collapse step always runs on the last iteration at the latest and assigns all
            // remaining mass, so the total is 1 up to float rounding.
            report.TotalProbabilitySum = sum;
            report.IsStrictlyMonotonicDecreasing = strictlyMonotonic;

            return report;
        }

        /// <summary>
        /// Computes normalized probability report from raw DifficultyPreset enum,
        /// using the preset's default star cap for the biome if defined.
        /// </summary>
        public static BiomeStarProbabilityReport ComputeNormalizedBiomeStarProbabilities(DifficultyPreset preset, string biomeName)
        {
            // Without a preset entry for the biome, its cap equals the preset's global ceiling, so
            // it is limited only by the ceiling.
            PresetDefinition def = PresetDefinition.Get(preset);
            int effGlobalCap = def.GlobalCeilingStars;
            int effBiomeCap = def.GlobalCeilingStars;

            if (!string.IsNullOrEmpty(biomeName) && def.DefaultStarCaps != null && def.DefaultStarCaps.TryGetValue(biomeName, out int cap))
            {
                effBiomeCap = cap;
            }

            return ComputeNormalizedStarProbabilities(preset, biomeName, def.StarCreatureRate, effGlobalCap, effBiomeCap);
        }

        /// <summary>
        /// Parses DefaultLevelupGenerators MinLevel, MaxLevel, LevelUpChance,
        /// LevelupCalculationStyle, and DefaultCreatureLevelUpChance dictionary from LevelSettings.yaml.
        /// </summary>
        public static void ParseDefaultGeneratorDetailsFromYaml(string yaml, out int minLevel, out int maxLevel, out float levelUpChance, out string calculationStyle, out SortedDictionary<int, float> chanceTable)
        {
            // These defaults are what callers get for empty input or for keys missing from the
            // file.
            minLevel = 1;
            maxLevel = 6;
            levelUpChance = 0.15f;
            calculationStyle = string.Empty;
            chanceTable = new SortedDictionary<int, float>();

            if (string.IsNullOrEmpty(yaml)) return;

            string normalized = yaml.Replace("\r\n", "\n");
            string[] lines = normalized.Split('\n');

            bool inGenerators = false;
            bool inCreatureChances = false;
            bool hasMinLevel = false;

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];

                // Section headers are recognized on any line, and entering one section closes the
                // other.
                if (Regex.IsMatch(line, @"^DefaultLevelupGenerators:\s*(?:#.*)?$"))
                {
                    inGenerators = true;
                    inCreatureChances = false;
                    continue;
                }
                else if (Regex.IsMatch(line, @"^DefaultCreatureLevelUpChance:\s*(?:#.*)?$"))
                {
                    inCreatureChances = true;
                    inGenerators = false;
                    continue;
                }

                if (inGenerators)
                {
                    // The generator section ends at the next top-level key. Column-0 list items
                    // ("- ...") and comments stay inside it.
                    if (line.Length > 0 && !char.IsWhiteSpace(line[0]) && !line.TrimStart().StartsWith("-", StringComparison.Ordinal) && !line.TrimStart().StartsWith("#", StringComparison.Ordinal))
                    {
                        inGenerators = false;
                        continue;
                    }

                    // Each field is matched with or without a leading "- ", so "- MinLevel: 1" and
                    // "  MinLevel: 1" both count. If several generator items are listed, the last
                    // value seen wins.
                    Match minLevelMatch = Regex.Match(line, @"^\s*(?:-\s*)?MinLevel:\s*(\d+)");
                    if (minLevelMatch.Success && int.TryParse(minLevelMatch.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out minLevel))
                    {
                        hasMinLevel = true;
                    }

                    Match maxLevelMatch = Regex.Match(line, @"^\s*(?:-\s*)?MaxLevel:\s*(\d+)");
                    if (maxLevelMatch.Success)
                    {
                        int.TryParse(maxLevelMatch.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out maxLevel);
                    }

                    // "[0-9\.]+" admits no sign or exponent: "0.15" parses, while "-0.1" does not
                    // match.
                    Match chanceMatch = Regex.Match(line, @"^\s*(?:-\s*)?LevelUpChance:\s*([0-9\.]+)");
                    if (chanceMatch.Success && float.TryParse(chanceMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float lc))
                    {
                        levelUpChance = lc;
                    }

                    Match calcMatch = Regex.Match(line, @"^\s*(?:-\s*)?LevelupCalculationStyle:\s*([A-Za-z0-9_]+)");
                    if (calcMatch.Success)
                    {
                        calculationStyle = calcMatch.Groups[1].Value.Trim();
                    }
                }
                else if (inCreatureChances)
                {
                    // The creature-chance section has no list items, so any top-level non-comment
                    // line ends it.
                    if (line.Length > 0 && !char.IsWhiteSpace(line[0]) && !line.TrimStart().StartsWith("#", StringComparison.Ordinal))
                    {
                        inCreatureChances = false;
                        continue;
                    }

                    // Entries take the form "<level>: <percent>" at any indentation, for example "
                    // 2: 4.43". A repeated level overwrites the earlier entry.
                    Match entryMatch = Regex.Match(line, @"^\s+(\d+):\s*([0-9\.]+)");
                    if (entryMatch.Success && int.TryParse(entryMatch.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int lvl) &&
                        float.TryParse(entryMatch.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float val))
                    {
                        chanceTable[lvl] = val;
                    }
                }
            }

            // Without an explicit MinLevel, the smallest table key is used instead, because a
            // SortedDictionary enumerates in ascending order.
            if (!hasMinLevel && chanceTable.Count > 0)
            {
                foreach (var kv in chanceTable)
                {
                    minLevel = kv.Key;
                    break;
                }
            }
        }

        /// <summary>
        /// Reads the file and delegates to ParseDefaultGeneratorDetailsFromYaml. A missing or
        /// unreadable file returns false along with the defaults.
        /// </summary>
        public static bool ReadDefaultGeneratorDetails(out int minLevel, out int maxLevel, out float levelUpChance, out string calculationStyle, out SortedDictionary<int, float> chanceTable)
        {
            minLevel = 1;
            maxLevel = 6;
            levelUpChance = 0.15f;
            calculationStyle = string.Empty;
            chanceTable = new SortedDictionary<int, float>();

            string path = GetLevelSettingsPath();
            if (!File.Exists(path)) return false;

            try
            {
                string content = File.ReadAllText(path, Encoding.UTF8);
                ParseDefaultGeneratorDetailsFromYaml(content, out minLevel, out maxLevel, out levelUpChance, out calculationStyle, out chanceTable);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Applies the rules in a fixed order and reports only the first one that fails. A missing
        /// or unreadable file counts as no inconsistency and returns false.
        /// </summary>
        public static bool HasDemonstratedDistributionInconsistency(out string inconsistencyReason)
        {
            inconsistencyReason = null;
            if (!ReadDefaultGeneratorDetails(out int minLevel, out int maxLevel, out float levelUpChance, out string calcStyle, out var table))
            {
                return false;
            }

            if (minLevel != 1)
            {
                inconsistencyReason = string.Format(CultureInfo.InvariantCulture, "MinLevel is {0} instead of 1 (causes star floor saturation).", minLevel);
                return true;
            }

            // The parser returns an empty string rather than null when no style line exists, so
            // the message then shows '' instead of 'unset'.
            if (!string.Equals(calcStyle, "Exponential", StringComparison.OrdinalIgnoreCase))
            {
                inconsistencyReason = $"LevelupCalculationStyle is '{calcStyle ?? "unset"}' instead of 'Exponential'.";
                return true;
            }

            if (table == null || !table.ContainsKey(1))
            {
                inconsistencyReason = "DefaultCreatureLevelUpChance is missing key 1 (0-star threshold).";
                return true;
            }

            // Starting at 100 forces the first entry below 100. {1: 15, 2: 4.43, 3: 1.31} passes,
            // while {1: 15, 2: 15} fails with "at level 2 (15 >= 15)".
            float prevVal = 100f;
            foreach (var kv in table)
            {
                if (kv.Value >= prevVal)
                {
                    inconsistencyReason = string.Format(CultureInfo.InvariantCulture, "DefaultCreatureLevelUpChance is not strictly decreasing at level {0} ({1} >= {2}).", kv.Key, kv.Value, prevVal);
                    return true;
                }
                prevVal = kv.Value;
            }

            return false;
        }

        /// <summary>
        /// Verifies that current configuration represents a valid exponential star distribution.
        /// Returns diagnostic reason if invalid or saturated.
        /// </summary>
        public static bool HasValidExponentialStarDistribution(float expectedStarFrequency, int expectedCeilingStars, out string diagnosticReason)
        {
            // The structural rules run first, so past this point the table is known to contain key
            // 1, which the table check below indexes.
            if (HasDemonstratedDistributionInconsistency(out diagnosticReason))
            {
                return false;
            }

            // The file is read a second time. A change between the two reads could make the checks
            // see different content.
            if (!ReadDefaultGeneratorDetails(out int minLevel, out int maxLevel, out float actualFrequency, out string currentStyle, out var currentTable))
            {
                diagnosticReason = "Could not read LevelSettings.yaml generator details.";
                return false;
            }

            // For example, an expected ceiling of 6 requires MaxLevel 7.
            int expectedInternalMaxLevel = expectedCeilingStars + 1;
            if (maxLevel != expectedInternalMaxLevel)
            {
                diagnosticReason = string.Format(CultureInfo.InvariantCulture, "MaxLevel mismatch: expected {0}, found {1}.", expectedInternalMaxLevel, maxLevel);
                return false;
            }

            // The 0.005 tolerance absorbs the two-decimal format used when writing. Setting 0.153
            // stores "0.15", which still passes against 0.153.
            if (Math.Abs(actualFrequency - expectedStarFrequency) >= 0.005f)
            {
                diagnosticReason = string.Format(CultureInfo.InvariantCulture, "LevelUpChance mismatch: expected {0:F2}, found {1:F2}.", expectedStarFrequency, actualFrequency);
                return false;
            }

            // Evaluate whether the current table matches expected exponential curve
            if (!currentTable.ContainsKey(expectedInternalMaxLevel) || Math.Abs(currentTable[1] - expectedStarFrequency * 100f) >= 0.5f)
            {
                // Reached when the expected last level is missing, or when the level-1 percentage
                // is not within 0.5 of frequency × 100 (14.5 to 15.5, exclusive, for 0.15). The
                // values between the first and last level are not compared.
                diagnosticReason = "DefaultCreatureLevelUpChance table does not match expected frequency/ceiling.";
                return false;
            }

            diagnosticReason = null;
            return true;
        }

        /// <summary>
        /// A lighter parser used by snapshots and ReadDefaultStarFrequency. It keeps 0.15 and 6
        /// when the keys are absent.
        /// </summary>
        public static void ParseDefaultStarFrequencyFromYaml(string yaml, out float frequency, out int maxLevel)
        {
            frequency = 0.15f;
            maxLevel = 6;
            if (string.IsNullOrEmpty(yaml)) return;

            string normalized = yaml.Replace("\r\n", "\n");
            string[] lines = normalized.Split('\n');

            bool inDefaultGenerators = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                // Once entered, the section is left only at a top-level line that is neither a
                // list item nor a comment. A later header enters it again.
                if (Regex.IsMatch(line, @"^DefaultLevelupGenerators:\s*(?:#.*)?$"))
                {
                    inDefaultGenerators = true;
                    continue;
                }

                if (inDefaultGenerators)
                {
                    if (line.Length > 0 && !char.IsWhiteSpace(line[0]) && !line.TrimStart().StartsWith("-", StringComparison.Ordinal) && !line.TrimStart().StartsWith("#", StringComparison.Ordinal))
                    {
                        inDefaultGenerators = false;
                        continue;
                    }

                    // The "- MaxLevel" list-head form is tried first, then the indented
                    // continuation form.
                    Match m1 = Regex.Match(line, @"^\s*-\s*MaxLevel:\s*(\d+)");
                    if (!m1.Success)
                    {
                        m1 = Regex.Match(line, @"^\s+MaxLevel:\s*(\d+)");
                    }

                    if (m1.Success)
                    {
                        int.TryParse(m1.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out maxLevel);
                    }

                    // Only indented LevelUpChance lines match. A "- LevelUpChance:" list-item head
                    // is not read by this parser.
                    Match m2 = Regex.Match(line, @"^\s+LevelUpChance:\s*([0-9\.]+)");
                    if (m2.Success && float.TryParse(m2.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                    {
                        frequency = f;
                    }
                }
            }

            // The fallback runs only when a LevelUpChance of 0 was read, because the default is
            // 0.15 and the pattern admits no minus sign. It then takes the level-1 percentage from
            // the creature-chance table.
            if (frequency <= 0f)
            {
                bool inCreatureChance = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    if (Regex.IsMatch(line, @"^DefaultCreatureLevelUpChance:\s*(?:#.*)?$"))
                    {
                        inCreatureChance = true;
                        continue;
                    }
                    if (inCreatureChance)
                    {
                        if (line.Length > 0 && !char.IsWhiteSpace(line[0]) && !line.TrimStart().StartsWith("#", StringComparison.Ordinal))
                        {
                            inCreatureChance = false;
                            continue;
                        }
                        // Only key 1 is read. For example, "  1: 15" gives a frequency of 0.15.
                        Match m = Regex.Match(line, @"^\s+1:\s*([0-9\.]+)");
                        if (m.Success && float.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                        {
                            frequency = f / 100f; // Convert 15 -> 0.15
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the DefaultCreatureLevelUpChance and DefaultLevelupGenerators sections as whole
        /// blocks, or appends them when absent. Every other line of the file is kept as it was.
        /// </summary>
        public static bool TryUpdateDefaultStarDistributionInYaml(string originalYaml, float starFrequency, int maxCeilingStar, out string modifiedYaml, out string error)
        {
            modifiedYaml = null;
            error = null;
            if (string.IsNullOrEmpty(originalYaml))
            {
                error = "Original YAML content is empty.";
                return false;
            }

            // Clamp star frequency to valid range (1% to 99%)
            float clampedFreq = Mathf.Clamp(starFrequency, 0.01f, 0.99f);
            
            // The internal MaxLevel is the star ceiling + 1.
            // For max 6★ ceiling, MaxLevel is 7.
            int clampedCap = Mathf.Clamp(maxCeilingStar, 1, 16);
            // For example, maxCeilingStar 20 clamps to 16 and gives MaxLevel 17, while 0 clamps to
            // 1 and gives MaxLevel 2.
            int internalMaxLevel = clampedCap + 1;
            
            // The curve works in percent, so frequency 0.15 becomes an initial chance of 15.
            float targetChancePercent = clampedFreq * 100f;

            // Generate decreasing exponential probability curve
            SortedDictionary<int, float> curve = ComputeExponentialCurve(1, internalMaxLevel, targetChancePercent, 0.01f);

            string eol = originalYaml.Contains("\r\n") ? "\r\n" : "\n";
            string normalized = originalYaml.Replace("\r\n", "\n");
            List<string> lines = new List<string>(normalized.Split('\n'));

            // 1. Construct new DefaultCreatureLevelUpChance block (top-level)
            List<string> newCreatureChanceBlock = new List<string>();
            newCreatureChanceBlock.Add("DefaultCreatureLevelUpChance:");
            foreach (var kv in curve)
            {
                // "0.#####" keeps up to five decimals and drops trailing zeros, so 15 prints as
                // "15" and the final 0.01 prints as "0.01".
                newCreatureChanceBlock.Add(string.Format(CultureInfo.InvariantCulture, "  {0}: {1:0.#####}", kv.Key, kv.Value));
            }

            // 2. Construct new DefaultLevelupGenerators block (top-level list)
            List<string> newGeneratorsBlock = new List<string>();
            newGeneratorsBlock.Add("DefaultLevelupGenerators:");
            newGeneratorsBlock.Add("- MinLevel: 1"); // Force MinLevel to 1 so SLS includes level 1 (0★)
            // MaxLevel is the clamped ceiling plus one, matching what
            // HasValidExponentialStarDistribution expects.
            newGeneratorsBlock.Add(string.Format(CultureInfo.InvariantCulture, "  MaxLevel: {0}", internalMaxLevel));
            // "0.##" rounds to two decimals, so 0.333 is stored as "0.33". The validator's 0.005
            // tolerance accepts that rounding.
            newGeneratorsBlock.Add(string.Format(CultureInfo.InvariantCulture, "  LevelUpChance: {0:0.##}", clampedFreq));
            newGeneratorsBlock.Add("  LevelupCalculationStyle: Exponential");

            // Locate and replace DefaultCreatureLevelUpChance block in `lines`
            int ccStart = -1;
            int ccEnd = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                if (Regex.IsMatch(lines[i], @"^DefaultCreatureLevelUpChance:\s*(?:#.*)?$"))
                {
                    ccStart = i;
                    break;
                }
            }
            // The old section is removed from its header down to the next top-level non-comment
            // line. Blank lines and comments inside that range go with it.
            if (ccStart >= 0)
            {
                ccEnd = lines.Count;
                for (int i = ccStart + 1; i < lines.Count; i++)
                {
                    if (lines[i].Length > 0 && !char.IsWhiteSpace(lines[i][0]) && !lines[i].TrimStart().StartsWith("#", StringComparison.Ordinal))
                    {
                        ccEnd = i;
                        break;
                    }
                }
                lines.RemoveRange(ccStart, ccEnd - ccStart);
                lines.InsertRange(ccStart, newCreatureChanceBlock);
            }
            else
            {
                // A missing section is appended at the end of the file. If the file ended with a
                // newline, an empty line separates it from the previous content.
                lines.AddRange(newCreatureChanceBlock);
            }

            // Locate and replace DefaultLevelupGenerators block in `lines`
            int glStart = -1;
            // Searched after the first replacement, so these indices refer to the already edited
            // list.
            int glEnd = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                if (Regex.IsMatch(lines[i], @"^DefaultLevelupGenerators:\s*(?:#.*)?$"))
                {
                    glStart = i;
                    break;
                }
            }
            if (glStart >= 0)
            {
                glEnd = lines.Count;
                for (int i = glStart + 1; i < lines.Count; i++)
                {
                    // The end test skips over column-0 "-" items, so every list item of the old
                    // section is removed and only the single generated item remains.
                    if (lines[i].Length > 0 && !char.IsWhiteSpace(lines[i][0]) && !lines[i].TrimStart().StartsWith("-", StringComparison.Ordinal) && !lines[i].TrimStart().StartsWith("#", StringComparison.Ordinal))
                    {
                        glEnd = i;
                        break;
                    }
                }
                lines.RemoveRange(glStart, glEnd - glStart);
                lines.InsertRange(glStart, newGeneratorsBlock);
            }
            else
            {
                lines.AddRange(newGeneratorsBlock);
            }

            modifiedYaml = string.Join(eol, lines.ToArray());
            return true;
        }

        /// <summary>
        /// Reads BaseHealth, HealthPerLevel and DamagePerLevel from the "All" biome's
        /// CreatureBaseValueModifiers and CreaturePerLevelValueModifiers. Other biomes are ignored,
        /// and missing values keep the defaults 1, 1 and 0.5.
        /// </summary>
        internal static void ParseCreatureScalingFromYaml(string yaml, out float baseHealth, out float starHealth, out float starDamage)
        {
            baseHealth = 1.0f;
            starHealth = 1.0f;
            starDamage = 0.5f;
            if (string.IsNullOrEmpty(yaml)) return;

            string normalized = yaml.Replace("\r\n", "\n");
            string[] lines = normalized.Split('\n');

            bool inBiomeBlock = false;
            bool inAllBlock = false;
            bool inBaseMod = false;
            bool inPerLevelMod = false;

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                string stripped = line.Trim();
                // Comment and blank lines are skipped up front, so they neither end a section nor
                // close a sub-block.
                if (stripped.StartsWith("#", StringComparison.Ordinal) || stripped.Length == 0) continue;

                if (line.Length > 0 && !char.IsWhiteSpace(line[0]))
                {
                    if (Regex.IsMatch(line, @"^BiomeConfiguration:\s*(?:#.*)?$"))
                    {
                        inBiomeBlock = true;
                        inAllBlock = false;
                        continue;
                    }
                    else if (inBiomeBlock)
                    {
                        inBiomeBlock = false;
                        inAllBlock = false;
                    }
                }

                if (inBiomeBlock)
                {
                    // Any two-space key switches biome: inAllBlock is set only for "All"
                    // (case-insensitive), and both sub-block flags are reset.
                    if (Regex.IsMatch(line, @"^  ([A-Za-z_]\w*):\s*(?:#.*)?$"))
                    {
                        Match m = Regex.Match(line, @"^  ([A-Za-z_]\w*):\s*(?:#.*)?$");
                        inAllBlock = string.Equals(m.Groups[1].Value, "All", StringComparison.OrdinalIgnoreCase);
                        inBaseMod = false;
                        inPerLevelMod = false;
                        continue;
                    }

                    if (inAllBlock)
                    {
                        // Sub-block headers must be indented by exactly four whitespace
                        // characters.
                        if (Regex.IsMatch(line, @"^\s{4}CreatureBaseValueModifiers:\s*(?:#.*)?$"))
                        {
                            inBaseMod = true;
                            inPerLevelMod = false;
                            continue;
                        }
                        else if (Regex.IsMatch(line, @"^\s{4}CreaturePerLevelValueModifiers:\s*(?:#.*)?$"))
                        {
                            inPerLevelMod = true;
                            inBaseMod = false;
                            continue;
                        }

                        // A line with exactly four leading spaces and a non-space fifth character
                        // is a sibling key of the sub-blocks and closes whichever one is open.
                        // Deeper lines such as "      BaseHealth: 2" keep it open.
                        if (line.Length > 4 && line.Substring(0, 4) == "    ")
                        {
                            if (line.Length <= 4 || !char.IsWhiteSpace(line[4]))
                            {
                                inBaseMod = false;
                                inPerLevelMod = false;
                            }
                        }

                        // Value lines match at any indentation inside the open sub-block, and
                        // later occurrences overwrite earlier ones.
                        if (inBaseMod)
                        {
                            Match mHealth = Regex.Match(line, @"^\s+BaseHealth:\s*([0-9\.]+)");
                            if (mHealth.Success && float.TryParse(mHealth.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float hv))
                            {
                                baseHealth = hv;
                            }
                        }
                        else if (inPerLevelMod)
                        {
                            Match mPerHealth = Regex.Match(line, @"^\s+HealthPerLevel:\s*([0-9\.]+)");
                            if (mPerHealth.Success && float.TryParse(mPerHealth.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float phv))
                            {
                                starHealth = phv;
                            }
                            Match mPerDamage = Regex.Match(line, @"^\s+DamagePerLevel:\s*([0-9\.]+)");
                            if (mPerDamage.Success && float.TryParse(mPerDamage.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float pdv))
                            {
                                starDamage = pdv;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites the two modifier sub-blocks under BiomeConfiguration.All, creating the All key
        /// and either sub-block if needed. Any other keys inside those sub-blocks are replaced
        /// along with them.
        /// </summary>
        public static bool TryUpdateCreatureScalingInYaml(string originalYaml, float? baseHealth, float? starHealth, float? starDamage, out string modifiedYaml, out string error)
        {
            modifiedYaml = null;
            error = null;
            if (string.IsNullOrEmpty(originalYaml))
            {
                error = "Original YAML content is empty.";
                return false;
            }

            string eol = originalYaml.Contains("\r\n") ? "\r\n" : "\n";
            string normalized = originalYaml.Replace("\r\n", "\n");
            List<string> lines = new List<string>(normalized.Split('\n'));

            // Only the first BiomeConfiguration header is used. Unlike the biome-cap editor, this
            // method does not reject duplicates.
            int bcStartIdx = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                if (Regex.IsMatch(lines[i], @"^BiomeConfiguration:\s*(?:#.*)?$"))
                {
                    bcStartIdx = i;
                    break;
                }
            }
            if (bcStartIdx == -1)
            {
                error = "BiomeConfiguration section not found in LevelSettings.yaml.";
                return false;
            }

            int bcEndIdx = lines.Count;
            for (int i = bcStartIdx + 1; i < lines.Count; i++)
            {
                if (lines[i].Length > 0 && !char.IsWhiteSpace(lines[i][0]) && !lines[i].TrimStart().StartsWith("#", StringComparison.Ordinal))
                {
                    bcEndIdx = i;
                    break;
                }
            }

            // The All block's bounds are found the same way as a biome block in
            // TryUpdateBiomeCapInYaml: it ends at the next two-space key or at the section end.
            int allStartIdx = -1;
            int allEndIdx = bcEndIdx;
            for (int i = bcStartIdx + 1; i < bcEndIdx; i++)
            {
                Match bm = Regex.Match(lines[i], @"^  ([A-Za-z_]\w*):\s*(?:#.*)?$");
                if (bm.Success)
                {
                    string key = bm.Groups[1].Value;
                    if (string.Equals(key, "All", StringComparison.OrdinalIgnoreCase))
                    {
                        allStartIdx = i;
                    }
                    else if (allStartIdx >= 0 && allEndIdx == bcEndIdx)
                    {
                        allEndIdx = i;
                    }
                }
            }

            if (allStartIdx == -1)
            {
                // Insert default All block if not found
                List<string> defaultAll = new List<string> { "  All:" };
                // A new All key becomes the first entry of the section. Setting allEndIdx right
                // after it means the sub-block search below finds nothing, so both sub-blocks are
                // inserted.
                lines.InsertRange(bcStartIdx + 1, defaultAll);
                allStartIdx = bcStartIdx + 1;
                allEndIdx = allStartIdx + 1;
            }

            // Define target creature values (fall back to existing if null)
            ParseCreatureScalingFromYaml(originalYaml, out float curBase, out float curHealth, out float curDamage);
            // Null fields keep the currently parsed value. If starHealth is null and the file says
            // 1.5, then 1.5 is written back; if the file has no value, the default is written.
            float targetBase = baseHealth ?? curBase;
            float targetHealth = starHealth ?? curHealth;
            float targetDamage = starDamage ?? curDamage;

            // Find sub-blocks CreatureBaseValueModifiers and CreaturePerLevelValueModifiers inside All block
            int baseStart = -1;
            int baseEnd = -1;
            int perStart = -1;
            int perEnd = -1;

            for (int i = allStartIdx + 1; i < allEndIdx; i++)
            {
                if (Regex.IsMatch(lines[i], @"^\s{4}CreatureBaseValueModifiers:\s*(?:#.*)?$"))
                {
                    baseStart = i;
                    int end = i + 1;
                    // A sub-block extends over blank lines and over lines whose fifth character is
                    // whitespace, meaning lines indented deeper than four. It stops at the next
                    // four-space sibling or any shallower line.
                    while (end < allEndIdx && (lines[end].Trim().Length == 0 || (lines[end].Length > 4 && char.IsWhiteSpace(lines[end][4]))))
                    {
                        end++;
                    }
                    baseEnd = end;
                }
                else if (Regex.IsMatch(lines[i], @"^\s{4}CreaturePerLevelValueModifiers:\s*(?:#.*)?$"))
                {
                    perStart = i;
                    int end = i + 1;
                    while (end < allEndIdx && (lines[end].Trim().Length == 0 || (lines[end].Length > 4 && char.IsWhiteSpace(lines[end][4]))))
                    {
                        end++;
                    }
                    perEnd = end;
                }
            }

            // Build updated replacement blocks
            List<string> newBaseBlock = new List<string>();
            newBaseBlock.Add("    CreatureBaseValueModifiers:");
            // "0.##" writes at most two decimals, so 2.5 prints as "2.5" and 1 prints as "1".
            newBaseBlock.Add(string.Format(CultureInfo.InvariantCulture, "      BaseHealth: {0:0.##}", targetBase));

            List<string> newPerBlock = new List<string>();
            newPerBlock.Add("    CreaturePerLevelValueModifiers:");
            newPerBlock.Add(string.Format(CultureInfo.InvariantCulture, "      HealthPerLevel: {0:0.##}", targetHealth));
            newPerBlock.Add(string.Format(CultureInfo.InvariantCulture, "      DamagePerLevel: {0:0.##}", targetDamage));

            // Replace block sub-ranges
            if (perStart >= 0)
            {
                // The per-level block is replaced first. This shifts line positions, so the base
                // block indices found earlier may be stale and are searched for again below.
                lines.RemoveRange(perStart, perEnd - perStart);
                lines.InsertRange(perStart, newPerBlock);
            }
            else
            {
                // Insert at the start of All block
                lines.InsertRange(allStartIdx + 1, newPerBlock);
            }

            // Re-evaluate indices since lines mutated above
            baseStart = -1;
            // The rescan stops at a top-level line or at another two-space biome key, so it
            // searches only the All block.
            for (int i = allStartIdx + 1; i < lines.Count; i++)
            {
                if ((lines[i].Length > 0 && !char.IsWhiteSpace(lines[i][0])) || (Regex.IsMatch(lines[i], @"^  ([A-Za-z_]\w*):\s*(?:#.*)?$") && !Regex.IsMatch(lines[i], @"^  All:\s*(?:#.*)?$"))) break;

                if (Regex.IsMatch(lines[i], @"^\s{4}CreatureBaseValueModifiers:\s*(?:#.*)?$"))
                {
                    baseStart = i;
                    int end = i + 1;
                    while (end < lines.Count && (lines[end].Trim().Length == 0 || (lines[end].Length > 4 && char.IsWhiteSpace(lines[end][4]))))
                    {
                        end++;
                    }
                    baseEnd = end;
                    break;
                }
            }

            // A missing base block is inserted right under "  All:". When both sub-blocks are new,
            // the base block therefore ends up above the per-level block.
            if (baseStart >= 0)
            {
                lines.RemoveRange(baseStart, baseEnd - baseStart);
                lines.InsertRange(baseStart, newBaseBlock);
            }
            else
            {
                // Insert at beginning of All block
                lines.InsertRange(allStartIdx + 1, newBaseBlock);
            }

            modifiedYaml = string.Join(eol, lines.ToArray());
            return true;
        }

        // ─── File I/O Helpers ────────────────────────────────────────────────
        private static string CreateBackupFile(string originalPath, string content, string hash)
        {
            try
            {
                string dir = Path.GetDirectoryName(originalPath);
                string name = Path.GetFileName(originalPath);
                string timestamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
                // Hashes of eight characters or fewer, including an empty one, are used whole.
                string shortHash = hash.Length > 8 ? hash.Substring(0, 8) : hash;
                string backupName = $"{name}.{timestamp}.{shortHash}.bak";
                string backupPath = Path.Combine(dir, backupName);
                File.WriteAllText(backupPath, content, Encoding.UTF8);
                return backupPath;
            }
            catch (Exception ex)
            {
                Log.LogWarning($"[StarLevelSystemAdapter] Failed to create backup file: {ex.Message}");
                // A null return makes a later RestoreFromBackup call do nothing.
                return null;
            }
        }

        private static void RestoreFromBackup(string targetPath, string backupPath)
        {
            if (!string.IsNullOrEmpty(backupPath) && File.Exists(backupPath))
            {
                try
                {
                    // Copies the backup's bytes over the target, with overwrite enabled.
                    File.Copy(backupPath, targetPath, true);
                    Log.LogWarning($"[StarLevelSystemAdapter] Restored original file from backup: {backupPath}");
                }
                catch (Exception ex)
                {
                    Log.LogError($"[StarLevelSystemAdapter] Catastrophic backup restore failure: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Writes the file with the original encoding (assumes UTF-8 BOM-less or detects BOM).
        /// </summary>
        private static void WriteTextPreservingEncoding(string path, string referenceText, string newText)
        {
            // The encoding is detected from the current file before it is overwritten. A file that
            // starts with EF BB BF keeps its BOM; anything else is written as UTF-8 without one.
            Encoding enc = DetectEncoding(path);
            File.WriteAllText(path, newText, enc);
        }

        /// <summary>
        /// Only the UTF-8 BOM is recognized. Files shorter than three bytes or unreadable files
        /// fall back to UTF-8 without a BOM.
        /// </summary>
        private static Encoding DetectEncoding(string path)
        {
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    // Files shorter than three bytes cannot hold the BOM, so they skip the check.
                    if (fs.Length >= 3)
                    {
                        byte[] bom = new byte[3];
                        fs.Read(bom, 0, 3);
                        if (bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF)
                        {
                            return new UTF8Encoding(true);
                        }
                    }
                }
            }
            catch { }
            return new UTF8Encoding(false);
        }

        // ─── In-Memory Live Reload Trigger ─────────────────────────────────
        private static bool TryReloadSlsInMemory()
        {
            // The reload goes through reflection: find the plugin's assembly by name, take its
            // YamlConfigManager type, read the static LevelSettings field, then call the static
            // ReloadFromDisk with that value and true. A missing piece returns false without
            // throwing.
            try
            {
                Type mgrType = null;
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (string.Equals(asm.GetName().Name, SlsConfigSubFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        mgrType = asm.GetType("StarLevelSystem.common.YamlConfigManager");
                        break;
                    }
                }

                if (mgrType == null) return false;

                FieldInfo fi = mgrType.GetField("LevelSettings", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (fi == null) return false;

                object configObj = fi.GetValue(null);
                if (configObj == null) return false;

                MethodInfo mi = mgrType.GetMethod("ReloadFromDisk", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (mi == null) return false;

                // The argument list must match ReloadFromDisk's parameters. A mismatch, or an
                // exception inside the method, throws and is caught below.
                mi.Invoke(null, new object[] { configObj, true });
                Log.LogInfo("[StarLevelSystemAdapter] Successfully triggered StarLevelSystem live reload and client broadcast.");
                return true;
            }
            catch (Exception ex)
            {
                Log.LogWarning($"[StarLevelSystemAdapter] TryReloadSlsInMemory failed (non-critical if offline): {ex.Message}");
                // A false result never undoes the file write. The setters only use it to decide
                // the deferred flag they report.
                return false;
            }
        }
    }
}

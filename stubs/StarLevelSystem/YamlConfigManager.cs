// Stand-in for the Star Level System mod's level settings file (config/StarLevelSystem/LevelSettings.yaml): it is
// read at start (a missing file is written with the defaults), parsed as plain YAML (nested keys by two-space indent,
// "- " list items) and checked; a file that does not parse leaves the defaults in force and LastLoadFailed set.
// DryRun checks a text without loading it, ApplyEdited backs the file up, writes the checked text and reloads it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace StarLevelSystem.common
{
    public sealed class ValidationReport
    {
        public List<string> Errors { get; } = new List<string>();
        public bool HasErrors => Errors.Count > 0;
    }

    public abstract class YamlSettingsFile
    {
        protected Dictionary<string, object> m_root = new Dictionary<string, object>();

        public string Path { get; internal set; }
        public bool LastLoadFailed { get; private set; }
        public string LastError { get; private set; }

        internal void Load()
        {
            string error;
            Dictionary<string, object> root;
            ValidationReport report = Read(File.ReadAllText(Path), out root, out error);
            LastLoadFailed = report == null || report.HasErrors;
            LastError = error ?? string.Join("; ", report.Errors);
            m_root = LastLoadFailed ? new Dictionary<string, object>() : root;
        }

        /// <summary>Parses and checks a text; error is set (and null returned) when it is not YAML this file reads.</summary>
        public ValidationReport DryRun(string text, out string error)
        {
            Dictionary<string, object> root;
            return Read(text, out root, out error);
        }

        private ValidationReport Read(string text, out Dictionary<string, object> root, out string error)
        {
            root = Parse(text, out error);
            if (root == null) return null;
            ValidationReport report = new ValidationReport();
            Check(root, report);
            return report;
        }

        protected abstract void Check(Dictionary<string, object> root, ValidationReport report);

        // The map under key, or null.
        protected static Dictionary<string, object> Map(Dictionary<string, object> map, string key)
        {
            object v;
            return map != null && map.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
        }

        protected static bool TryInt(Dictionary<string, object> map, string key, out int value)
        {
            object v;
            value = 0;
            return map != null && map.TryGetValue(key, out v) && int.TryParse(v as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        private static Dictionary<string, object> Parse(string text, out string error)
        {
            error = null;
            Dictionary<string, object> root = new Dictionary<string, object>();
            // Open containers with the indent of their entries.
            List<KeyValuePair<int, object>> open = new List<KeyValuePair<int, object>> { new KeyValuePair<int, object>(0, root) };
            Dictionary<string, object> pendingMap = null;
            string pendingKey = null;
            int pendingIndent = 0;
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            for (int n = 0; n < lines.Length; n++)
            {
                string raw = lines[n];
                string content = raw.TrimStart(' ');
                if (content.Length == 0 || content.StartsWith("#")) continue;
                int comment = content.IndexOf(" #", StringComparison.Ordinal);
                if (comment >= 0) content = content.Substring(0, comment);
                content = content.TrimEnd();
                int indent = raw.Length - raw.TrimStart(' ').Length;
                if (content.StartsWith("\t")) { error = "line " + (n + 1) + ": tabs are not allowed"; return null; }
                if (pendingKey != null)
                {
                    // A list may sit at its key's own indent.
                    if (indent > pendingIndent || (indent == pendingIndent && content.StartsWith("- ")))
                    {
                        object child = content.StartsWith("- ") ? (object)new List<object>() : new Dictionary<string, object>();
                        pendingMap[pendingKey] = child;
                        open.Add(new KeyValuePair<int, object>(indent, child));
                    }
                    else pendingMap[pendingKey] = string.Empty;
                    pendingKey = null;
                }
                while (open[open.Count - 1].Key > indent || (open[open.Count - 1].Key == indent && open[open.Count - 1].Value is List<object> && !content.StartsWith("- ")))
                    open.RemoveAt(open.Count - 1);
                if (open[open.Count - 1].Key != indent) { error = "line " + (n + 1) + ": unexpected indentation"; return null; }
                Dictionary<string, object> map = open[open.Count - 1].Value as Dictionary<string, object>;
                List<object> list = open[open.Count - 1].Value as List<object>;
                if (list != null)
                {
                    if (!content.StartsWith("- ")) { error = "line " + (n + 1) + ": a list item was expected"; return null; }
                    content = content.Substring(2).TrimStart();
                    indent += 2;
                    if (content.IndexOf(':') < 0) { list.Add(content); continue; }
                    map = new Dictionary<string, object>();
                    list.Add(map);
                    open.Add(new KeyValuePair<int, object>(indent, map));
                }
                int colon = content.IndexOf(':');
                if (colon <= 0 || content.StartsWith("- ")) { error = "line " + (n + 1) + ": 'key: value' was expected"; return null; }
                string key = content.Substring(0, colon).Trim(), value = content.Substring(colon + 1).Trim();
                if (map.ContainsKey(key)) { error = "line " + (n + 1) + ": duplicate key " + key; return null; }
                if (value.Length > 0) map[key] = value;
                else { map[key] = string.Empty; pendingMap = map; pendingKey = key; pendingIndent = indent; }
            }
            return root;
        }
    }

    /// <summary>LevelSettings.yaml: level-up chance, and star caps by biome and by creature.</summary>
    public sealed class LevelSettingsFile : YamlSettingsFile
    {
        internal const string Defaults =
            "# Star Level System level settings\n" +
            "DefaultLevelupGenerators:\n" +
            "  - MinLevel: 1\n" +
            "    MaxLevel: 6\n" +
            "    LevelUpChance: 0.15\n" +
            "BiomeConfiguration:\n" +
            "  Meadows:\n" +
            "    BiomeMaxLevelOverride: 2\n" +
            "CreatureConfiguration:\n" +
            "  Troll:\n" +
            "    CreatureMaxLevelOverride: 4\n";

        public float LevelUpChance
        {
            get
            {
                object gens;
                float chance;
                List<object> list = m_root.TryGetValue("DefaultLevelupGenerators", out gens) ? gens as List<object> : null;
                Dictionary<string, object> first = list != null && list.Count > 0 ? list[0] as Dictionary<string, object> : null;
                object v = null;
                return first != null && first.TryGetValue("LevelUpChance", out v) && float.TryParse(v as string, NumberStyles.Float, CultureInfo.InvariantCulture, out chance) ? chance : 0.15f;
            }
        }

        /// <summary>The star cap set for a creature (CreatureMaxLevelOverride, -1 for none) or its biome, or -1.</summary>
        public int StarCap(string creature, string biome)
        {
            int cap;
            if (TryInt(Map(Map(m_root, "CreatureConfiguration"), creature), "CreatureMaxLevelOverride", out cap) && cap >= 0) return cap;
            return TryInt(Map(Map(m_root, "BiomeConfiguration"), biome), "BiomeMaxLevelOverride", out cap) ? cap : -1;
        }

        /// <summary>The modifiers listed for a creature ("Modifiers: Summoner, ...").</summary>
        public string[] Modifiers(string creature)
        {
            object v;
            Dictionary<string, object> entry = Map(Map(m_root, "CreatureConfiguration"), creature);
            return entry != null && entry.TryGetValue("Modifiers", out v) ? ((string)v).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
        }

        protected override void Check(Dictionary<string, object> root, ValidationReport report)
        {
            int cap;
            foreach (string section in new[] { "CreatureConfiguration", "BiomeConfiguration" })
            {
                object v;
                if (!root.TryGetValue(section, out v) || (v as string) == string.Empty) continue;
                Dictionary<string, object> entries = v as Dictionary<string, object>;
                if (entries == null) { report.Errors.Add(section + " must be a map"); continue; }
                string capKey = section == "CreatureConfiguration" ? "CreatureMaxLevelOverride" : "BiomeMaxLevelOverride";
                foreach (KeyValuePair<string, object> e in entries)
                {
                    Dictionary<string, object> entry = e.Value as Dictionary<string, object>;
                    if (entry == null) { report.Errors.Add(section + "." + e.Key + " must be a map"); continue; }
                    if (entry.ContainsKey(capKey) && (!TryInt(entry, capKey, out cap) || cap < -1))
                        report.Errors.Add(section + "." + e.Key + "." + capKey + " must be a whole number of -1 or more");
                }
            }
        }
    }

    public static class YamlConfigManager
    {
        public static LevelSettingsFile LevelSettings;

        internal static void Init(string configPath)
        {
            LevelSettings = new LevelSettingsFile { Path = System.IO.Path.Combine(configPath, "StarLevelSystem", "LevelSettings.yaml") };
            if (!File.Exists(LevelSettings.Path))
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LevelSettings.Path));
                File.WriteAllText(LevelSettings.Path, LevelSettingsFile.Defaults);
            }
            ReloadFromDisk(LevelSettings, false);
        }

        /// <summary>Reads the file again; broadcast sends it on to the connected clients (there are none in a local game).</summary>
        public static void ReloadFromDisk(YamlSettingsFile file, bool broadcast)
        {
            file.Load();
            if (file.LastLoadFailed) StarLevelSystem.Log.LogError("Could not load " + file.Path + ": " + file.LastError + "; the defaults stay in force.");
        }

        /// <summary>Writes an edited text after checking it, keeping the old file as .bak.</summary>
        public static bool ApplyEdited(YamlSettingsFile file, string text, out string message)
        {
            string error;
            ValidationReport report = file.DryRun(text, out error);
            if (error != null || report.HasErrors) { message = error ?? string.Join("; ", report.Errors); return false; }
            string backup = file.Path + ".bak";
            File.Copy(file.Path, backup, true);
            File.WriteAllText(file.Path, text);
            ReloadFromDisk(file, true);
            message = "Backup: " + backup;
            return !file.LastLoadFailed;
        }
    }
}

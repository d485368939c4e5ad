// Stand-in for BepInEx's ConfigFile: the settings of one plug-in, kept in an INI-style .cfg file ("[Section]", "Key = value", "#" comments).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly object ioLock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file whose settings are not bound (yet); they are kept on save.
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin owner;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (string.IsNullOrEmpty(configPath)) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        // When true (the default), every bind and every change of a value rewrites the file.
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (ioLock) return entries[key]; }
        }

        public ICollection<ConfigDefinition> Keys
        {
            get { lock (ioLock) return entries.Keys.ToList(); }
        }

        public bool ContainsKey(ConfigDefinition key)
        {
            lock (ioLock) return entries.ContainsKey(key);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return BindEntry(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return BindEntry(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        private ConfigEntry<T> BindEntry<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry;
            lock (ioLock)
            {
                ConfigEntryBase existing;
                if (entries.TryGetValue(configDefinition, out existing))
                {
                    entry = existing as ConfigEntry<T>;
                    if (entry == null)
                        throw new ArgumentException("The setting " + configDefinition + " is already bound with type " + existing.SettingType.Name);
                    return entry;
                }
                // BepInEx refuses to bind a type its converter does not support; this stub binds
                // any T, so a failure shows only when a value is read from text.
                entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                entries[configDefinition] = entry;
                string stored;
                if (orphans.TryGetValue(configDefinition, out stored))
                {
                    orphans.Remove(configDefinition);
                    // A value the file holds but that cannot be read keeps the default.
                    try { entry.SetSerializedValueQuiet(stored); }
                    catch (Exception) { }
                }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Reads the file again; bound settings take the values it holds.
        public void Reload()
        {
            List<KeyValuePair<ConfigEntryBase, string>> changes = new List<KeyValuePair<ConfigEntryBase, string>>();
            lock (ioLock)
            {
                orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    ConfigDefinition def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    ConfigEntryBase entry;
                    if (entries.TryGetValue(def, out entry)) changes.Add(new KeyValuePair<ConfigEntryBase, string>(entry, value));
                    else orphans[def] = value;
                }
            }
            // BepInEx raises its ConfigReloaded event after a reload; this stub has no such event.
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                foreach (KeyValuePair<ConfigEntryBase, string> change in changes)
                {
                    try { change.Key.SetSerializedValue(change.Value); }
                    catch (Exception) { }
                }
            }
            finally { SaveOnConfigSet = save; }
        }

        public void Save()
        {
            lock (ioLock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                StringBuilder sb = new StringBuilder();
                if (owner != null)
                {
                    sb.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                    sb.AppendLine("## Plugin GUID: " + owner.GUID);
                    sb.AppendLine();
                }
                var all = entries.Select(e => new { Def = e.Key, Entry = e.Value, Text = e.Value.GetSerializedValue() })
                    .Concat(orphans.Select(o => new { Def = o.Key, Entry = (ConfigEntryBase)null, Text = o.Value }));
                foreach (var group in all.GroupBy(x => x.Def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.AppendLine("[" + group.Key + "]");
                    sb.AppendLine();
                    foreach (var item in group.OrderBy(x => x.Def.Key, StringComparer.Ordinal))
                    {
                        if (item.Entry != null)
                        {
                            foreach (string descLine in item.Entry.Description.Description.Replace("\r", "").Split('\n'))
                                if (descLine.Length > 0) sb.AppendLine("## " + descLine);
                            sb.AppendLine("# Setting type: " + item.Entry.SettingType.Name);
                            sb.AppendLine("# Default value: " + TypeConverter.ToText(item.Entry.DefaultValue));
                            // For an enum setting without acceptable values, BepInEx also writes a
                            // line listing the enum's names; this stub writes nothing extra.
                            if (item.Entry.Description.AcceptableValues != null)
                                sb.AppendLine(item.Entry.Description.AcceptableValues.ToDescriptionString());
                        }
                        sb.AppendLine(item.Def.Key + " = " + item.Text);
                        sb.AppendLine();
                    }
                }
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (SaveOnConfigSet) Save();
            changedEntry.RaiseOwnSettingChanged(sender);
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> copy;
            lock (ioLock) copy = entries.ToList();
            return copy.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

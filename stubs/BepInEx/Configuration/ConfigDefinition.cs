// Stand-in for BepInEx's ConfigDefinition: the (section, key) name of one setting.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // BepInEx throws for a null, padded or otherwise invalid section or key; this stub
            // trims it and treats null as empty.
            Section = (section ?? "").Trim();
            Key = (key ?? "").Trim();
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);
        }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }

        public override int GetHashCode() { return (Section.GetHashCode() * 397) ^ Key.GetHashCode(); }

        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) { return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b)); }

        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) { return !(a == b); }

        public override string ToString() { return Section + "." + Key; }
    }
}

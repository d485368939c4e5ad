// Stand-in for BepInEx's plug-in attributes: BepInPlugin (identity) and BepInDependency (load order and requirements).
using System;
using System.Linq;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = TryParseLongVersion(Version);
        }

        public string GUID { get; protected set; }

        public string Name { get; protected set; }

        public Version Version { get; protected set; }

        // "1.2" and "1.2.3.4" parse as they are; a missing or bad version reads as null.
        private static Version TryParseLongVersion(string version)
        {
            Version parsed;
            return System.Version.TryParse(version, out parsed) ? parsed : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
            MinimumVersion = new Version(0, 0);
        }

        // A dependency with a minimum version is a hard one.
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            Version parsed;
            MinimumVersion = System.Version.TryParse(MinimumDependencyVersion, out parsed) ? parsed : new Version(0, 0);
        }

        public string DependencyGUID { get; protected set; }

        public DependencyFlags Flags { get; protected set; }

        public Version MinimumVersion { get; protected set; }
    }

    internal static class MetadataHelper
    {
        internal static BepInPlugin GetMetadata(Type pluginType)
        {
            return (BepInPlugin)pluginType.GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();
        }

        internal static BepInDependency[] GetDependencies(Type pluginType)
        {
            return pluginType.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToArray();
        }
    }
}

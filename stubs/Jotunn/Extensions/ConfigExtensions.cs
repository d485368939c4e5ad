// Stand-in for Jotunn's config extension BindConfig: binds a setting and marks it as synced with the server (admin only) or local.
using BepInEx.Configuration;

namespace Jotunn.Extensions
{
    public static class ConfigExtensions
    {
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile configFile, string section, string key, T defaultValue, string description,
            bool synced = true, int? order = null, AcceptableValueBase acceptableValues = null)
        {
            ConfigurationManagerAttributes attributes = new ConfigurationManagerAttributes { IsAdminOnly = synced, Order = order };
            return configFile.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues, attributes));
        }
    }
}

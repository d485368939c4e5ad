// Stand-in for BepInEx's Paths: the folders of the loader (config files and plug-in assemblies).
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        // Until the Chainloader is started, both folders sit under the working directory, as in a
        // game folder with BepInEx/config and BepInEx/plugins.
        public static string ConfigPath { get; private set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");

        public static string PluginPath { get; private set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "plugins");

        // Stand-in only: the Chainloader sets the folders it was started with.
        internal static void Set(string pluginPath, string configPath)
        {
            if (!string.IsNullOrEmpty(pluginPath)) PluginPath = Path.GetFullPath(pluginPath);
            if (!string.IsNullOrEmpty(configPath)) ConfigPath = Path.GetFullPath(configPath);
        }
    }
}

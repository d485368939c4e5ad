// Stand-in for Jotunn's plug-in class: Jotunn is itself a BepInEx plug-in ("com.jotunn.jotunn"), so mods can depend on it.
using BepInEx;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.30.2";
    }

    // Jotunn's own log helper; the code only names the type (as an alias).
    public static class Logger
    {
    }
}

/*
 * Detects which other plugins are loaded, either by GUID in the BepInEx chainloader table or by
 * looking up a type by name, and reports them to the plugin log. The Has properties answer
 * detection checks, and LogInstalledMods turns them into warnings for overlapping plugins and info
 * lines for integrations.
 */
using BepInEx.Bootstrap;
using HarmonyLib;

namespace TameMate
{
    internal static class CompatibilityAudit
    {
        internal static bool HasWorldCataclysms { get { return Chainloader.PluginInfos.ContainsKey("mitsu.worldcataclysms"); } }
        internal static bool HasMyLittleUI { get { return Chainloader.PluginInfos.ContainsKey("shudnal.MyLittleUI"); } }

        private static bool rideCacheReady068;
        private static bool rideCacheValue068;
        private static int rideCachePluginCount068;
        /// <summary>
        /// The type lookup is cached and redone only when the chainloader's plugin count changes.
        /// For example, a plugin registered after the first query forces a fresh lookup.
        /// </summary>
        internal static bool HasRideOnTroll
        {
            get
            {
                int count = Chainloader.PluginInfos.Count;
                if (rideCacheReady068 && count == rideCachePluginCount068) return rideCacheValue068;
                rideCacheValue068 = AccessTools.TypeByName("TrollTamerMod.TrollRideManager") != null;
                rideCachePluginCount068 = count;
                rideCacheReady068 = true;
                return rideCacheValue068;
            }
        }
        internal static bool HasEpicMMO { get { return EpicMMOBridge.IsInstalled; } }
        /// <summary>
        /// Counts as present only when SeasonBridge reports a non-zero season.
        /// </summary>
        internal static bool HasSeasonality { get { return SeasonBridge.CurrentSeason != 0; } }

        /// <summary>
        /// Only writes log lines and changes no settings. Warnings mark plugins whose features
        /// overlap this one's.
        /// </summary>
        internal static void LogInstalledMods()
        {
            if (Chainloader.PluginInfos.ContainsKey("xtav1m.BetterTames"))
                Plugin.Log.LogWarning("BetterTames está activo. Desactívalo al probar las funciones equivalentes de TameMate para evitar órdenes y cuidados duplicados.");
            if (Chainloader.PluginInfos.ContainsKey("Ygg.BetterRiding"))
                Plugin.Log.LogWarning("BetterRiding está activo. TameMate conservará compatibilidad, pero ambos pueden competir por controles de montura.");
            if (HasMyLittleUI) Plugin.Log.LogInfo("My Little UI detectado: la información de TameMate se integra al texto normal de la criatura sin crear otro panel.");
            if (HasWorldCataclysms) Plugin.Log.LogInfo("WorldCataclysms detectado: integración ambiental habilitada.");
            if (HasRideOnTroll) Plugin.Log.LogInfo("RideOnTroll detectado: la orden Montar de TameMate usará su controlador nativo para los trolls.");
            if (HasEpicMMO) Plugin.Log.LogInfo("EpicMMOSystem detectado: progresión compartida de jugador y bestia activa.");
            if (HasSeasonality) Plugin.Log.LogInfo("Seasonality detectado: estación activa [" + SeasonBridge.CurrentSeason + "].");
        }
    }
}

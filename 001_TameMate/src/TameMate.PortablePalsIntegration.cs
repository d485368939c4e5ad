using HarmonyLib;
using System;
using System.Reflection;

namespace TameMate
{
    /// <summary>
    /// Integration with PortablePals.
    ///
    /// Registers the TameMate ZDO keys through `PortablePals.API.AddZDOToSavedValues(string)`
    /// so a TameMate pal keeps its saved data when stored in and released from a Pal Stone.
    ///
    /// The method is invoked via reflection with a (string) signature so TameMate has no
    /// compile-time dependency on PortablePals: if the `PortablePals.API` type is not present,
    /// registration is skipped. Registration runs only once.
    /// </summary>
    internal static class PortablePalsIntegration
    {
        private static bool registered;

        /// <summary>
        /// Registers TameMate ZDO keys with PortablePals' API. Does nothing if
        /// PortablePals is not loaded.
        /// </summary>
        internal static void RegisterKeys()
        {
            if (registered) return;
            // The flag is set before the lookup, so a missing API or method is never retried on
            // later calls; a later-loaded PortablePals would be missed.
            registered = true;

            Type apiType = AccessTools.TypeByName("PortablePals.API");
            if (apiType == null) return;
            // Matching on the exact (string) parameter list avoids picking a different overload; a
            // null result ends registration silently.
            MethodInfo addZdo = AccessTools.Method(apiType, "AddZDOToSavedValues", new[] { typeof(string) });
            if (addZdo == null) return;

            // Mutable TameMate ZDO keys PortablePals should carry across Pal Stone round-trips.
            string[] keys =
            {
                "tm_level", "tm_xp", "tm_points", "tm_owner", "tm_group", "tm_order",
                "tm_stance", "tm_target", "tm_home", "tm_recover_until", "tm_patrol_leg",
                "tm_formation", "tm_follow_distance",
                "tm_command_active", "tm_stat_health", "tm_stat_stamina", "tm_stat_damage",
                "tm_stat_defense", "tm_stat_speed", "tm_stat_food", "tm_tier_override",
                "TM_IsUndead", "tm_necro_fury", "tm_spectral_veil",
                // Inventories.
                "items", "addedDefaultItems", "tm_saddlebags",
                // Equipped gear.
                "tm_eq_right", "tm_eq_left", "tm_eq_helm", "tm_eq_chest", "tm_eq_legs", "tm_eq_shoulder"
            };

            // Counts only successful invokes, so the summary can report fewer keys than the list
            // holds, e.g. 31 of 33 if two throw.
            int registeredCount = 0;
            foreach (string key in keys)
            {
                try
                {
                    // Passing null as the target requires the method to be static; a throwing key
                    // is logged and skipped so the remaining keys still register.
                    addZdo.Invoke(null, new object[] { key });
                    registeredCount++;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"No se pudo registrar la clave ZDO '{key}' en PortablePals: {ex.Message}");
                }
            }

            Plugin.Log.LogInfo($"PortablePals detectado: {registeredCount} claves ZDO de TameMate registradas para conservación en Pal Stones.");
        }
    }
}

/*
 * Stops Floating.TerrainCheck from running on objects whose ZNetView cannot be found, and clears
 * its warning bookkeeping when the ZNetScene is destroyed. Install must run first: it stores the
 * report callback, checks that every target member exists, and then adds two Harmony prefixes.
 * BeforeTerrain tries to recover the view from the same GameObject before it gives up. Warnings
 * are sent at most once per instance ID, for up to 256 distinct objects between teardowns.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TameMate.Lineages
{
    public static class FloatingSafety0740
    {
        private static Action<string> warning;
        public static void Install(Harmony h, Action<string> report)
        {
            warning = report;
            var terrain = AccessTools.Method(typeof(Floating), "TerrainCheck", Type.EmptyTypes);
            var viewField = AccessTools.Field(typeof(Floating), "m_nview");
            var teardown = AccessTools.Method(typeof(ZNetScene), "OnDestroy", Type.EmptyTypes);
            // All members are checked before the first Patch call, so a signature mismatch throws
            // without leaving just one of the two prefixes installed.
            if (terrain == null || viewField == null || viewField.FieldType != typeof(ZNetView) || teardown == null)
                throw new NotSupportedException("Floating.TerrainCheck/m_nview or scene teardown signature changed");
            h.Patch(terrain, prefix: new HarmonyMethod(typeof(FloatingSafety0740), nameof(BeforeTerrain)));
            h.Patch(teardown, prefix: new HarmonyMethod(typeof(FloatingSafety0740), nameof(Clear)));
        }
        private static readonly HashSet<int> Reported = new HashSet<int>();
        /// <summary>
        /// The Harmony prefix writes through the ref parameter back into the private m_nview field.
        /// When it returns false, the original TerrainCheck is skipped for that call.
        /// </summary>
        public static bool BeforeTerrain(Floating __instance, ref ZNetView ___m_nview)
        {
            if (!__instance) return false;
            if (!___m_nview) ___m_nview = __instance.GetComponent<ZNetView>();
            if (!___m_nview)
            {
                // Count is checked before Add, so the set stops growing after 256 IDs. Add returns
                // false for an ID already seen, which keeps each object to one warning.
                if (Reported.Count < 256 && Reported.Add(__instance.GetInstanceID()))
                    warning?.Invoke("Floating.TerrainCheck deferred: object='" + __instance.gameObject.name +
                        "' position=" + __instance.transform.position + "; missing ZNetView. " +
                        "No object removed; native check resumes if the view becomes available.");
                return false;
            }
            // With a view present, the original check still runs only when ZoneSystem.instance
            // exists.
            return ZoneSystem.instance != null;
        }
        public static void Clear()
        {
            Reported.Clear();
        }
    }
}

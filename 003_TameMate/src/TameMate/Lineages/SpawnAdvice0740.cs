/*
 * Adds a Harmony postfix to Player.OnSpawned(bool), so each spawned player is passed to
 * TamingRules0740.Advice while TamingActive is true. Install stores the report callback and resets
 * its flags before patching.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace TameMate.Lineages
{
    public static class SpawnAdvice0740
    {
        /// <summary>
        /// The static flag is read on every spawn, so changing it takes effect at the next
        /// OnSpawned without patching again.
        /// </summary>
        public static bool TamingActive;

        private static Action<string> warning;
        private static bool tamingFailed;
        private static bool raceFailed;

        public static void Install(Harmony h, Action<string> report)
        {
            warning = report;
            tamingFailed = raceFailed = false;
            var spawned = AccessTools.Method(typeof(Player), "OnSpawned", new[] { typeof(bool) });
            // Throws before patching if the OnSpawned(bool) overload can't be resolved.
            if (spawned == null) throw new MissingMethodException("Player", "OnSpawned(bool)");
            h.Patch(spawned, postfix: new HarmonyMethod(typeof(SpawnAdvice0740), nameof(Spawned)));
        }

        public static void Spawned(Player __instance)
        {
            if (TamingActive) TamingRules0740.Advice(__instance);
        }
    }
}

using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TameMate.Lineages
{
    /// <summary>
    /// Adapter for LinejaeserasRace 1.0.7: racial eligibility, exact tamer, companion boss credit
    /// protection and a passenger key in place of U. Ready stays false unless Install completes.
    /// </summary>
    internal static class Bridge
    {
        /// <summary>The player-passenger key used instead of U while the adapter is active.</summary>
        public static ConfigEntry<KeyCode> PassengerKey;
        public static bool Ready;

        /// <summary>
        /// The classes and methods of LinejaeserasRace that this adapter would patch are not named
        /// anywhere in this build, so none are guessed: Install refuses, and the plug-in's catch
        /// reports the adapter as inactive.
        /// </summary>
        public static void Install(Harmony harmony, Assembly race, Assembly core)
        {
            Ready = false;
            throw new NotSupportedException("LinejaeserasRace 1.0.7 adapter is not available in this build: the race mod's patch targets are unknown, so nothing was patched.");
        }
    }
}

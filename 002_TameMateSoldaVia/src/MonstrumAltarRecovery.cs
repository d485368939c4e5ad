/*
 * On the server, generates one missing altar location when a client's closest-location discovery
 * request finds none, then sends that client the new position. A Harmony postfix on
 * Game.RPC_DiscoverClosestLocation passes each request to Request, which checks the preconditions
 * and starts the Recover coroutine on a component attached to the ZoneSystem object. Configure
 * must run first, because it builds delegates and compiled accessors for private ZoneSystem
 * members; Request returns false while the location delegate is unset. The component's running
 * flag allows one recovery at a time, and its attempted set allows one try per altar name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TameMate.SoldaVia
{
    public sealed class MonstrumAltarRecovery : MonoBehaviour
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("TameMate Altar Recovery");
        private bool running;
        /// <summary>
        /// Altar names already tried. Entries are never removed, so each name is recovered at most
        /// once while this component exists.
        /// </summary>
        private readonly HashSet<string> attempted = new HashSet<string>();
        private static Func<ZoneSystem, string, ZoneSystem.ZoneLocation> location;
        private static Func<ZoneSystem, ZoneSystem.ZoneLocation, Stopwatch, ZPackage, IEnumerator> generate;
        private static Func<ZoneSystem, bool> busy;
        private static Func<ZoneSystem, float> budget;
        private static Action<ZoneSystem, float> setBudget;

        public static void Configure()
        {
            // Once the location delegate is built, later calls return here without rebuilding
            // anything.
            if (location != null) return;
            var type = typeof(ZoneSystem);
            location = (Func<ZoneSystem, string, ZoneSystem.ZoneLocation>)Delegate.CreateDelegate(typeof(Func<ZoneSystem, string, ZoneSystem.ZoneLocation>), AccessTools.Method(type, "GetLocation", new[] { typeof(string) }));
            generate = (Func<ZoneSystem, ZoneSystem.ZoneLocation, Stopwatch, ZPackage, IEnumerator>)Delegate.CreateDelegate(typeof(Func<ZoneSystem, ZoneSystem.ZoneLocation, Stopwatch, ZPackage, IEnumerator>), AccessTools.Method(type, "GenerateLocationsTimeSliced", new[] { typeof(ZoneSystem.ZoneLocation), typeof(Stopwatch), typeof(ZPackage) }));
            var z = Expression.Parameter(type, "z");
            var value = Expression.Parameter(typeof(float), "value");
            var coroutine = Expression.Field(z, AccessTools.Field(type, "m_generateLocationsCoroutine"));
            // True while the native location generation coroutine field is non-null.
            busy = Expression.Lambda<Func<ZoneSystem, bool>>(Expression.NotEqual(coroutine, Expression.Constant(null, coroutine.Type)), z).Compile();
            var slice = Expression.Field(z, AccessTools.Field(type, "m_timeSlicedGenerationTimeBudget"));
            budget = Expression.Lambda<Func<ZoneSystem, float>>(slice, z).Compile();
            setBudget = Expression.Lambda<Action<ZoneSystem, float>>(Expression.Assign(slice, value), z, value).Compile();
        }

        private static string Prerequisite(string name)
        {
            // Each altar is tied to a global boss key. Any other name yields null, which makes
            // Request refuse it.
            return name == "AltarAsmodeus_TW" ? "defeated_eikthyr" : name == "AltarSvalt_TW" ? "defeated_gdking" : name == "AltarVrykolathas_TW" ? "defeated_bonemass" : null;
        }

        public static bool Request(long sender, string name, Vector3 point, int pinType, bool showMap, bool discoverAll)
        {
            // Only requests with pin type 9 and without discoverAll, handled on the server, are
            // considered.
            if (location == null || discoverAll || pinType != 9 || ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null) return false;
            string required = Prerequisite(name);
            var zones = ZoneSystem.instance;
            if (required == null || !zones.GetGlobalKey(required) || !zones.LocationsGenerated || busy(zones)) return false;
            ZoneSystem.LocationInstance _;
            // An existing instance of this location means nothing is missing, so no recovery
            // starts.
            if (zones.FindClosestLocation(name, point, out _)) return false;
            var definition = location(zones, name);
            if (definition == null || !definition.m_enable || definition.m_prefabName != name) return false;
            var recovery = zones.GetComponent<MonstrumAltarRecovery>();
            if (recovery == null) recovery = zones.gameObject.AddComponent<MonstrumAltarRecovery>();
            if (recovery.running || recovery.attempted.Contains(name)) return false;
            recovery.running = true;
            recovery.attempted.Add(name);
            recovery.StartCoroutine(recovery.Recover(zones, definition, name, point, sender, showMap));
            return true;
        }

        private IEnumerator Recover(ZoneSystem zones, ZoneSystem.ZoneLocation definition, string name, Vector3 point, long sender, bool showMap)
        {
            int quantity = definition.m_quantity;
            float previousBudget = budget(zones);
            IEnumerator generation = null;
            long world = ZNet.instance.GetWorldUID();
            Log.LogInfo("Recovering missing unlocked " + name + " using native Monstrum location rules, ungenerated zones only, one location, 2ms time slices.");
            try
            {
                definition.m_quantity = 1;
                // Clamps the slice budget to the range 0.0001 to 0.002. For example, 0.01 becomes
                // 0.002 and 0 becomes 0.0001.
                setBudget(zones, Math.Max(0.0001f, Math.Min(previousBudget, 0.002f)));
                generation = generate(zones, definition, Stopwatch.StartNew(), new ZPackage());
                // The generator is stepped by hand, one MoveNext per frame. It stops if the server
                // role or world changes, or if a native generation coroutine starts.
                while (zones != null && ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.GetWorldUID() == world && !busy(zones))
                {
                    bool more = false;
                    Exception error = null;
                    // Saving and restoring UnityEngine.Random.state around each step leaves the
                    // global random sequence as it was before generation drew from it.
                    UnityEngine.Random.State state = UnityEngine.Random.state;
                    try { more = generation.MoveNext(); }
                    catch (Exception e) { error = e; }
                    finally { UnityEngine.Random.state = state; }
                    if (error != null)
                    {
                        Log.LogError("Altar recovery failed for " + name + ": " + error);
                        yield break;
                    }
                    if (!more) break;
                    yield return null;
                }
                // The world UID captured at the start prevents reporting a location from a
                // different world.
                if (zones == null || ZNet.instance == null || ZNet.instance.GetWorldUID() != world) yield break;
                ZoneSystem.LocationInstance found;
                if (!zones.FindClosestLocation(name, point, out found))
                {
                    Log.LogWarning("No valid unexplored location found for " + name + ". Monstrum biome, spacing, terrain and existing locations were preserved; no repeated generation this session.");
                    yield break;
                }
                string altar = name == "AltarAsmodeus_TW" ? "Asmodeus" : name == "AltarSvalt_TW" ? "Svålt" : "Vrykolathas";
                // Answers only the requesting client, with the altar's display name, pin type 9
                // and the found position.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "RPC_DiscoverLocationResponse", new object[] { altar, 9, found.m_position, showMap });
                Log.LogInfo("Missing altar registered and discovery response sent: " + name + ". No global regeneration or explored-zone edits.");
            }
            finally
            {
                // Runs on normal completion and on each yield break. It disposes the generator,
                // restores the original quantity and time budget, and clears running so another
                // request can start.
                var disposable = generation as IDisposable;
                if (disposable != null) disposable.Dispose();
                definition.m_quantity = quantity;
                if (zones != null) setBudget(zones, previousBudget);
                running = false;
            }
        }
    }

    [HarmonyPatch(typeof(Game), "RPC_DiscoverClosestLocation")]
    internal static class MonstrumNativeDiscoveryRecovery
    {
        [HarmonyPostfix]
        private static void Postfix(long __0, string __1, UnityEngine.Vector3 __2, string __3, int __4, bool __5, bool __6)
        {
            // The positional parameters follow the patched method's argument order. The fourth
            // argument is not forwarded.
            MonstrumAltarRecovery.Request(__0, __1, __2, __4, __5, __6);
        }
    }
}

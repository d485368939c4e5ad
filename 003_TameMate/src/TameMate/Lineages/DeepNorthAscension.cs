/*
 * Works out the Deep North ascension level, from 0 to 3, by counting defeated bosses, and writes
 * it into SupremeTierEngine's biome ascension result with a Harmony postfix. Install has to run
 * first. It applies the patch and caches the IsBossDead and RefreshBiomeAscensionCache methods by
 * reflection. Without them, boss checks fall back to world global keys and ForceRefreshCache does
 * nothing. An optional hook can add to the count before it is capped.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using TameMate.SoldaVia;

namespace TameMate.Lineages
{
    /// <summary>
    /// Ascensión dinámica del Profundo Norte según los jefes derrotados.
    /// Parchea SupremeTierEngine mediante reflection para no depender de él directamente.
    /// </summary>
    public static class DeepNorthAscension
    {
        /// <summary>
        /// Global keys for boss kills. The phase-3 key and the plain key both stand for the same
        /// boss and count once together.
        /// </summary>
        public const string KeyFrozenKingP3 = "defeated_frozenking_p3";
        public const string KeyFrozenKing = "defeated_frozenking";
        public const string KeyGammeltrollLord = "defeated_gammeltroll_lord";

        /// <summary>
        /// Receives the active boss checker and returns extra levels. These are added before the
        /// cap, and any exception it throws is ignored.
        /// </summary>
        public static Func<System.Func<string, string, bool>, int> CustomAscensionHook = null;

        /// <summary>
        /// Filled by Install and null until then, or when the method is not found.
        /// </summary>
        private static MethodInfo s_isBossDeadMethod = null;
        private static MethodInfo s_refreshCacheMethod = null;

        public static void Install(Harmony h, Assembly core)
        {
            // 1. Patchear SupremeTierEngine.ComputeBiomeAscensionLevel para el bioma DeepNorth (64)
            try
            {
                // Passing true for throwOnError makes a missing type throw. The catch below turns
                // that into a logged warning.
                Type supremeType = core.GetType("TameMate.SupremeTierEngine", true);
                if (supremeType != null)
                {
                    // Obtener el método original
                    MethodInfo compInfo = AccessTools.Method(supremeType, "ComputeBiomeAscensionLevel", new Type[] { typeof(Heightmap.Biome) });
                    if (compInfo != null)
                    {
                        MethodInfo postf = typeof(DeepNorthAscension).GetMethod(nameof(ComputeBiomeAscensionLevel_Postfix), BindingFlags.Static | BindingFlags.Public);
                        h.Patch(compInfo, postfix: new HarmonyMethod(postf));
                    }

                    // Recolectar métodos de SupremeTierEngine para refrescar caché
                    s_isBossDeadMethod = AccessTools.Method(supremeType, "IsBossDead", new Type[] { typeof(string), typeof(string) });
                    // Only the parameterless overload is looked up. ForceRefreshCache invokes it
                    // with a null target because it is static.
                    s_refreshCacheMethod = AccessTools.Method(supremeType, "RefreshBiomeAscensionCache", Type.EmptyTypes);

                    Debug.Log("[TameMate 0.7.53] Deep North Dynamic Ascension active (FrozenKing, GammeltrollLord; max level 3).");
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[TameMate] DeepNorthAscension install error: " + ex.Message);
            }
        }

        /// <summary>
        /// Consulta si un jefe ha sido derrotado.
        /// </summary>
        public static bool IsBossDead(string key, string passiveName)
        {
            if (s_isBossDeadMethod != null)
            {
                try
                {
                    // Invocation errors are swallowed and the global-key fallback below runs
                    // instead.
                    return (bool)s_isBossDeadMethod.Invoke(null, new object[] { key, passiveName });
                }
                catch { }
            }

            // Fallback: verificar directamente ZoneSystem Global Key
            if (ZoneSystem.instance == null) return false;
            if (ZoneSystem.instance.GetGlobalKey(key)) return true;
            // The key is tried again with its underscores removed. For example,
            // "defeated_frozenking" also matches "defeatedfrozenking".
            if (!string.IsNullOrEmpty(key) && ZoneSystem.instance.GetGlobalKey(key.Replace("_", ""))) return true;

            if (!string.IsNullOrEmpty(passiveName))
            {
                try
                {
                    // As a last resort, the boss passive engine is asked by passive name. Any
                    // lookup or invoke failure ends with false.
                    Type passiveType = AccessTools.TypeByName("TameMate.BossPassiveEngine");
                    if (passiveType != null)
                    {
                        MethodInfo pInfo = AccessTools.Method(passiveType, "IsBossDefeatedInWorld", new Type[] { typeof(string) });
                        if (pInfo != null)
                        {
                            return (bool)pInfo.Invoke(null, new object[] { passiveName });
                        }
                    }
                }
                catch { }
            }

            return false;
        }

        /// <summary>
        /// Calcula el nivel de ascensión dinámico (0 a 3) en el Profundo Norte basado en jefes derrotados.
        /// </summary>
        public static int ComputeDeepNorthAscension(Func<string, string, bool> isDeadFunc = null)
        {
            // A caller can pass a custom checker. Otherwise IsBossDead is used, and the same
            // checker is handed on to the hook.
            Func<string, string, bool> checkerFunc = isDeadFunc ?? new Func<string, string, bool>(IsBossDead);

            int count = 0;

            // Frozen King (fase 3 o fase 1)
            if (checkerFunc(KeyFrozenKingP3, "FrozenKing") || checkerFunc(KeyFrozenKing, "FrozenKing"))
            {
                // Either Frozen King key adds one, so killing both phases still counts as one
                // boss.
                count++;
            }

            // Gammeltroll Lord
            if (checkerFunc(KeyGammeltrollLord, "DeepNorth"))
            {
                count++;
            }

            // Permitir expansión mediante hook personalizado
            if (CustomAscensionHook != null)
            {
                try
                {
                    // The hook's value is not checked. With 2 bosses and a hook returning 2, the
                    // count is 4 and is capped to 3, while a negative value lowers the count.
                    count += CustomAscensionHook(checkerFunc);
                }
                catch { }
            }

            // Escala máxima de 0 a 3
            return Math.Min(3, count);
        }

        /// <summary>
        /// Forza la recarga del caché de ascensión en SupremeTierEngine.
        /// </summary>
        public static void ForceRefreshCache()
        {
            try
            {
                if (s_refreshCacheMethod != null)
                {
                    s_refreshCacheMethod.Invoke(null, null);
                }
            }
            catch { }
        }

        public static void ComputeBiomeAscensionLevel_Postfix(Heightmap.Biome biome, ref int __result)
        {
            // Only Deep North results are replaced, with the freshly computed count. Every other
            // biome keeps the original method's value.
            if (biome == Heightmap.Biome.DeepNorth)
            {
                __result = ComputeDeepNorthAscension();
            }
        }
    }
}

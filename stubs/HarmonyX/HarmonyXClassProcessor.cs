// Stand-in for HarmonyX's class-processor rule: CreateClassProcessor(type).Patch() on a type that carries no
// Harmony attribute (on the class or on one of its methods) patches nothing and runs none of its methods.
// Lib.Harmony 2.4.3 would still call such a type's Prepare/Cleanup-named methods. And HarmonyX's stack-trace
// rule: a stack frame of a patched method reports the original method (Lib.Harmony reports its nameless
// replacement). BepInEx's loader (the Chainloader stand-in) installs both rules once, as BepInEx runs on HarmonyX.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace HarmonyLib
{
    public static class HarmonyXRuntime
    {
        private static readonly object gate = new object();
        private static bool installed;
        private static FieldInfo typeField;
        [ThreadStatic] private static bool mapping;

        public static void Install()
        {
            lock (gate)
            {
                if (installed) return;
                installed = true;
                new Harmony("HarmonyX.StackTraceRule").Patch(AccessTools.Method(typeof(StackFrame), nameof(StackFrame.GetMethod)),
                    postfix: new HarmonyMethod(typeof(HarmonyXRuntime), nameof(OriginalMethod)));
                typeField = AccessTools.GetDeclaredFields(typeof(PatchClassProcessor)).FirstOrDefault(f => f.FieldType == typeof(Type));
                if (typeField == null) return;
                new Harmony("HarmonyX.ClassProcessorRule").Patch(AccessTools.Method(typeof(PatchClassProcessor), nameof(PatchClassProcessor.Patch)),
                    prefix: new HarmonyMethod(typeof(HarmonyXRuntime), nameof(SkipUnannotated)));
            }
        }

        private static void OriginalMethod(StackFrame __instance, ref MethodBase __result)
        {
            if (mapping || !(__result is DynamicMethod)) return;
            mapping = true;
            try { __result = Harmony.GetOriginalMethodFromStackframe(__instance) ?? __result; }
            finally { mapping = false; }
        }

        private static bool SkipUnannotated(PatchClassProcessor __instance, ref List<MethodInfo> __result)
        {
            Type type = typeField.GetValue(__instance) as Type;
            if (type == null || Annotated(type)) return true;
            __result = new List<MethodInfo>();
            return false;
        }

        private static bool Annotated(Type type)
        {
            if (type.GetCustomAttributes(true).OfType<HarmonyAttribute>().Any()) return true;
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            return type.GetMethods(all).Any(m => m.GetCustomAttributes(true).OfType<HarmonyAttribute>().Any());
        }
    }
}

// Stand-in for HarmonyX's class-processor rule: CreateClassProcessor(type).Patch() on a type that carries no
// Harmony attribute (on the class or on one of its methods) patches nothing and runs none of its methods.
// Lib.Harmony 2.4.3 would still call such a type's Prepare/Cleanup-named methods. BepInEx's loader (the
// Chainloader stand-in) installs the rule once, as BepInEx runs on HarmonyX.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXRuntime
    {
        private static readonly object gate = new object();
        private static bool installed;
        private static FieldInfo typeField;

        public static void Install()
        {
            lock (gate)
            {
                if (installed) return;
                installed = true;
                typeField = AccessTools.GetDeclaredFields(typeof(PatchClassProcessor)).FirstOrDefault(f => f.FieldType == typeof(Type));
                if (typeField == null) return;
                new Harmony("HarmonyX.ClassProcessorRule").Patch(AccessTools.Method(typeof(PatchClassProcessor), nameof(PatchClassProcessor.Patch)),
                    prefix: new HarmonyMethod(typeof(HarmonyXRuntime), nameof(SkipUnannotated)));
            }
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

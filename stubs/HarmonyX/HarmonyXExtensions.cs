// Stand-in for the HarmonyX-only members of Harmony that this code calls; each hands on to the real Lib.Harmony 2.4.3.
using System;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Removes every patch made under this instance's id.
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }

        // Applies the patch attributes of one class.
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }

        // The six-argument Patch. Lib.Harmony has no IL manipulators, so a non-null one is refused.
        public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix,
            HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator)
        {
            if (ilmanipulator != null)
                throw new NotSupportedException("IL manipulators are not supported: Lib.Harmony 2.4.3 has no ILManipulator patch type.");
            return harmony.Patch(original, prefix, postfix, transpiler, finalizer);
        }
    }
}

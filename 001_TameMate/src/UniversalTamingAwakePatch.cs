using HarmonyLib;
using UnityEngine;

namespace TameMate
{
    // Runs after MonsterAI.Awake on every instance and makes the creature
    // tameable through the shared taming engine.
    [HarmonyPatch(typeof(MonsterAI), "Awake")]
    internal static class UniversalTamingAwakePatch
    {
        private static void Postfix(MonsterAI __instance)
        {
            // Unity overloads == so a destroyed object also compares equal to null, and
            // GetComponent would then throw.
            if (__instance == null) return;
            var character = __instance.GetComponent<Character>();
            // Creatures without a Character component are skipped, since the taming engine takes
            // both.
            if (character == null) return;
            UniversalTamingEngine.EnsureTameable(__instance, character);
        }
    }
}

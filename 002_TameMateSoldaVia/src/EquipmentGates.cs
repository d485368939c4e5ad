/*
 * Gates the core's companion equipment methods behind EquipmentCompatibility.Allowed, using
 * Harmony prefixes on methods found by name on its core type. When a character is not allowed,
 * each prefix skips the original and supplies a replacement result. The manual equip path also
 * explains the refusal to the player. Hover text becomes a notice, and legacy prefab getters
 * return an empty string. A postfix on the guidebook adds an equipment paragraph to chapter 3 in
 * the active language.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TameMate.SoldaVia
{
    [HarmonyPatch]
    [HarmonyPriority(Priority.First)] // ahead of Lineages' TryEquip prefix, which is patched earlier and replaces the original
    internal static class EquipmentManualGate
    {
        [HarmonyTargetMethod]
        static MethodBase TargetMethod() => AccessTools.Method(EquipmentCompatibility.CoreType, "TryEquip");
        [HarmonyPrefix]
        internal static bool Prefix(Player player, Character c, ref bool __result)
        {
            if (EquipmentCompatibility.Allowed(c)) return true;
            // The forced false result tells the caller nothing was equipped; Explain then tells
            // the player why.
            __result = false;
            EquipmentCompatibility.Explain(player);
            return false;
        }
    }

    [HarmonyPatch]
    internal static class EquipmentAutomaticGate
    {
        /// <summary>
        /// One prefix serves all three targets: a false return from Allowed skips the original.
        /// Harmony still runs postfixes when a prefix skips, so other postfixes on AttachVisual
        /// keep running.
        /// </summary>
        [HarmonyPrefix] internal static bool Prefix(Character c) => EquipmentCompatibility.Allowed(c);
        [HarmonyTargetMethods]
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in new[]{"AutoEquipFromInventory", "RefreshVisualEquipment", "AttachVisual"})
                yield return AccessTools.Method(EquipmentCompatibility.CoreType, name);
        }
    }

    [HarmonyPatch]
    internal static class EquipmentHoverGate
    {
        [HarmonyTargetMethod]
        static MethodBase TargetMethod() => AccessTools.Method(EquipmentCompatibility.CoreType, "GetEquipmentHoverSummary");
        [HarmonyPrefix]
        internal static bool Prefix(Character c, ref string __result)
        {
            if (EquipmentCompatibility.Allowed(c)) return true;
            // Replaces the whole summary with a single colored notice line, starting with a
            // newline so it sits below the existing hover text.
            __result = "\n<color=#FFE082>" + EquipmentCompatibility.Notice() + "</color>";
            return false;
        }
    }

    [HarmonyPatch]
    internal static class EquipmentLegacyStatGate
    {
        [HarmonyPrefix]
        internal static bool Prefix(Character c, ref string __result)
        {
            if (EquipmentCompatibility.Allowed(c)) return true;
            // An empty string reports no equipped prefab for each of the six slot getters listed
            // below.
            __result = string.Empty;
            return false;
        }
        [HarmonyTargetMethods]
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string suffix in new[]{"Right", "Left", "Helmet", "Chest", "Legs", "Shoulder"})
                yield return AccessTools.Method(EquipmentCompatibility.CoreType, "GetEquipped" + suffix + "Prefab");
        }
    }

    [HarmonyPatch]
    internal static class EquipmentGuideGate
    {
        /// <summary>
        /// One slot per language, where 0 is Spanish and 1 is English. Each slot holds the last
        /// chapter text that came in and the text built from it.
        /// </summary>
        static readonly string[] Bases = new string[2];
        static readonly string[] Results = new string[2];
        [HarmonyTargetMethod]
        static MethodBase TargetMethod()
            => AccessTools.Method(AccessTools.TypeByName("TameMate.TameMateGuidebook"), "GetChapterSpanish");

        [HarmonyPostfix]
        static void Postfix(int chapter, ref string content)
        {
            // Only chapter 3 gets the equipment note; null content is left alone.
            if (content == null || chapter != 3) return;
            int language = ModLanguage.IsEnglish ? 1 : 0;
            // Reference equality: if the exact same string object as last time comes in, the
            // cached result is reused instead of building a new one. A different string with the
            // same text is rebuilt.
            if (ReferenceEquals(content, Bases[language])) { content = Results[language]; return; }
            string suffix = ModLanguage.IsEnglish
                ? "\n\nEQUIPMENT: only companions with native equipment visuals and hand anchors can equip items; greydwarfs are excluded. Incompatible companions keep saddlebags as storage without auto-equipping. Alt + E remains available to remove older assignments. No automatic item migration is performed."
                : "\n\nEQUIPO: solo las criaturas con visuales nativos de equipo y anclajes de manos pueden equiparse; los grisucios quedan excluidos. Las incompatibles conservan las alforjas como almacenamiento sin autoequipado. Alt + E permite retirar asignaciones anteriores. No se realiza una migración automática de objetos.";
            Bases[language] = content; content += suffix; Results[language] = content;
        }
    }
}

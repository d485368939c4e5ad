/*
 * Adjusts the core's companion equipment visuals for tamed characters, using two Harmony patches
 * on TameMate.CompanionEquipment methods found by name. One patch skips the colossal weapon
 * scaling for tamed characters. The other, after a visual is attached, resets the attached
 * object's scale to the item prefab's own scale, but only for hand and helmet slots on tamed
 * characters that have no VisEquipment component.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TameMate.SoldaVia
{
    [HarmonyPatch]
    internal static class CompanionHandScalePatch
    {
        [HarmonyTargetMethod]
        static MethodBase TargetMethod()
        {
            Type equipment = AccessTools.TypeByName("TameMate.CompanionEquipment");
            return AccessTools.Method(equipment, "ApplyColossalWeaponScale");
        }

        [HarmonyPrefix]
        internal static bool Prefix(Character c) => c == null || !c.IsTamed();
    }

    [HarmonyPatch]
    internal static class CompanionAttachmentScalePatch
    {
        [HarmonyTargetMethod]
        static MethodBase TargetMethod()
        {
            Type equipment = AccessTools.TypeByName("TameMate.CompanionEquipment");
            return AccessTools.Method(equipment, "AttachVisual");
        }

        [HarmonyPostfix]
        internal static void Postfix(Character c, string prefabName, string slot)
        {
            if (c == null || !c.IsTamed() || string.IsNullOrEmpty(prefabName)
                || (slot != "right" && slot != "left" && slot != "helmet")) return;
            // Characters with a VisEquipment component are left as the original attached them.
            if (c.GetComponentInChildren<VisEquipment>() != null) return;

            // The prefab is looked up in ObjectDB first, then in ZNetScene; if neither has it,
            // nothing is changed.
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            if (item == null && ZNetScene.instance != null) item = ZNetScene.instance.GetPrefab(prefabName);
            if (item == null) return;

            string wanted = "TM_Visual_" + slot;
            // Passing true includes inactive children, so hidden visuals are rescaled too. Every
            // transform with the matching name gets the prefab's scale.
            Transform[] transforms = c.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform visual = transforms[i];
                if (visual != null && visual.name == wanted) visual.localScale = item.transform.localScale;
            }
        }
    }
}

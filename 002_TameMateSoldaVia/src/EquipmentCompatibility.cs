/*
 * Decides whether a tamed creature may wear companion equipment and shows a notice when it may
 * not. Allowed finds the creature's prefab by name and checks its hand attachment points. It
 * caches the answer per prefab and per creature instance. Explain shows the notice at screen
 * center and queues it as advice.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace TameMate.SoldaVia {
    internal static class EquipmentCompatibility {
        /// <summary>
        /// Resolved by name on every read; null if the core type cannot be found.
        /// </summary>
        internal static Type CoreType { get { return AccessTools.TypeByName("TameMate.CompanionEquipment"); } }
        /// <summary>
        /// Per-prefab answers. The whole map is cleared once it holds more than 256 entries, which
        /// bounds its size.
        /// </summary>
        private static readonly Dictionary<GameObject, bool> Prefabs = new Dictionary<GameObject, bool>();
        /// <summary>
        /// Per-instance answers. A ConditionalWeakTable's entries do not keep a creature object
        /// alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, Eligibility> Creatures = new ConditionalWeakTable<Character, Eligibility>();
        private sealed class Eligibility { internal bool Allowed; }

        // Only exact creature prefabs that publish both VisEquipment hands are allowed.
        internal static bool Allowed(Character c) {
            // Untamed creatures and a missing scene are rejected before any cache lookup.
            if (c == null || !c.IsTamed() || ZNetScene.instance == null) return false;
            Eligibility cached;
            if (Creatures.TryGetValue(c, out cached)) return cached.Allowed;

            string name = Utils.GetPrefabName(c.gameObject);
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            // An unknown prefab returns false without caching, so a later call tries again.
            if (prefab == null) return false;
            bool allowed;
            if (!Prefabs.TryGetValue(prefab, out allowed)) {
                // Inactive children are searched too. A name containing greydwarf, in any case, is
                // refused even when both hands exist.
                VisEquipment visuals = prefab.GetComponentInChildren<VisEquipment>(true);
                allowed = name.IndexOf("greydwarf", StringComparison.OrdinalIgnoreCase) < 0 &&
                    visuals != null && visuals.m_rightHand != null && visuals.m_leftHand != null;
                if (Prefabs.Count > 256) Prefabs.Clear();
                Prefabs[prefab] = allowed;
            }
            // Later calls for this instance return the stored answer without a prefab lookup.
            Creatures.Add(c, new Eligibility { Allowed = allowed });
            return allowed;
        }

        internal static string Notice() {
            return ModLanguage.IsEnglish ?
                "This companion cannot wear equipment. Saddlebags remain storage. Use Alt + E to remove previous equipment." :
                "Esta criatura no admite equipo. Las alforjas son almacenamiento. Usa Alt + E para retirar el equipo anterior.";
        }

        // Show one short message, then queue the same notice via the guidebook advice feature.
        internal static void Explain(Player player) {
            // A null player gets no message and no queued advice.
            if (player == null) return;
            player.Message(MessageHud.MessageType.Center, Notice());
            AdviceFeature.Queue("tamemate_equipment_0731",
                ModLanguage.IsEnglish ? "Companion equipment" : "Equipo de compañeros", Notice(), "tamemate_guide");
        }
    }
}

/*
 * Each call updates minimap pins for nearby creatures around the local player, gated by the
 * ApexTracker mastery. Without that mastery, without its catalog entry, or below Maestro rank, it
 * removes earlier pins and stops. Otherwise, at most once per 2.5 seconds, it replaces the
 * previous scan's pins with up to 12 new ones. The static pin list carries state between calls so
 * each scan or ClearRadarPins can remove what was added before.
 */
using System.Collections.Generic;
using UnityEngine;
using Splatform;

namespace TameMate
{
    public static class ApexPreyRadar
    {
        // Internal tracker for active radar pins
        private static float lastScanTime = 0f;
        /// <summary>
        /// Static, so all calls share it; it is emptied before every fresh scan.
        /// </summary>
        private static readonly List<Minimap.PinData> activeRadarPins = new List<Minimap.PinData>();

        public static void Update(Player local)
        {
            if (local == null)
            {
                ClearRadarPins();
                return;
            }

            if (!MasteriesSystem.HasMastery(local, MasteryId.ApexTracker))
            {
                if (activeRadarPins.Count > 0) ClearRadarPins();
                return;
            }

            if (!MasteriesSystem.Catalog.TryGetValue(MasteryId.ApexTracker, out var def))
            {
                if (activeRadarPins.Count > 0) ClearRadarPins();
                return;
            }

            var r = def.GetRank(local);
            if (r < MasteryRank.Maestro)
            {
                if (activeRadarPins.Count > 0) ClearRadarPins();
                return;
            }

            // Throttle scanning to every 2.5 seconds
            if (Time.time - lastScanTime < 2.5f)
                return;
            // The timestamp is set before the minimap check, so a missing minimap still waits 2.5
            // seconds before retrying.
            lastScanTime = Time.time;

            if (Minimap.instance == null) return;

            // Clean up previous scan's pins
            ClearRadarPins();

            // Radar scan radius
            float radarRadius = (r >= MasteryRank.GranMaestro) ? 50f : 30f;

            List<Character> chars = Character.GetAllCharacters();
            int count = 0;

            // The scan stops at 12 pins, and which creatures get them follows the order
            // GetAllCharacters returns.
            for (int i = 0; i < chars.Count && count < 12; i++)
            {
                Character c = chars[i];
                if (c == null || c.IsDead() || c.IsTamed() || c.IsPlayer()) continue;

                // The distance is measured in 3D, so height counts. A creature 30 units across and
                // 40 units up is 50 away, so only GranMaestro's 50 radius reaches it.
                float dist = Vector3.Distance(c.transform.position, local.transform.position);
                if (dist > radarRadius) continue;

                string label = c.GetHoverName();
                if (r >= MasteryRank.GranMaestro)
                {
                    // At Legend rank, highlight elite/boss-level (level >= 2) with star mark
                    if (c.GetLevel() >= 2 || c.IsBoss())
                    {
                        label = "★ " + label;
                    }
                }

                // Add radar pin on the minimap at the character's position
                Minimap.PinData pin = Minimap.instance.AddPin(c.transform.position, Minimap.PinType.Icon3, label, false, false, 0L, default(PlatformUserID));
                activeRadarPins.Add(pin);
                count++;
            }
        }

        public static void ClearRadarPins()
        {
            if (Minimap.instance != null && activeRadarPins.Count > 0)
            {
                for (int i = 0; i < activeRadarPins.Count; i++)
                {
                    if (activeRadarPins[i] != null)
                    {
                        Minimap.instance.RemovePin(activeRadarPins[i]);
                    }
                }
            }
            // The list is emptied even when no minimap exists, and its pins are then dropped
            // without RemovePin.
            activeRadarPins.Clear();
        }
    }
}

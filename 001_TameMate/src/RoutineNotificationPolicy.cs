/*
 * Holds two small filters. One forwards a character message unless it is a top-left message. The
 * other matches prefab names against a fixed list of lord creatures, ignoring case, to mark those
 * creatures as blocked.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace TameMate
{
    internal static class RoutineNotificationPolicy
    {
        /// <summary>
        /// Takes the arguments of Character.Message plus the target character. Only TopLeft
        /// messages are dropped; every other type is passed on unchanged.
        /// </summary>
        internal static void MessageExceptRoutineTopLeft(Character character, MessageHud.MessageType type, string text, int amount, Sprite icon, bool playEffect)
        {
            // Los mensajes de rutina de la esquina superior izquierda se descartan.
            if (type != MessageHud.MessageType.TopLeft)
            {
                character.Message(type, text, amount, icon, playEffect);
            }
        }
    }

    /// <summary>
    /// Criaturas de bioma "lord": jefes y líderes cuyo prefab queda bloqueado.
    /// </summary>
    public static class BiomeLordsPolicy
    {
        /// <summary>
        /// Returns true only for the listed names. Case is ignored, so "necklord" matches, and a
        /// null prefab matches nothing and returns false. The two gammeltroll spellings differ by
        /// an underscore, so case-insensitivity alone would not cover both.
        /// </summary>
        public static bool IsBlockedPrefab(string prefab)
        {
            if (string.Equals(prefab, "NeckLord",      StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(prefab, "GreydwarfLord", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(prefab, "GreydwarfShamanLord", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(prefab, "DraugrLord",          StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(prefab, "DraugrEliteLord",     StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(prefab, "FenringLord",         StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(prefab, "LoxLord",             StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(prefab, "SeekerLord",          StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(prefab, "ValkyrieLord",        StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(prefab, "FallerValkyrieLord",  StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(prefab, "GammeltrollLord",     StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(prefab, "gammeltroll_lord",    StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static bool IsBlocked(Character character)
        {
            // The bool cast is Unity's object test, so a null or destroyed character returns false
            // before its prefab name is read.
            return (bool)character && IsBlockedPrefab(Utils.GetPrefabName(character.gameObject));
        }
    }
}

/*
 * Provides small helpers for companion features: stripping fixed openings from advice text,
 * queuing the Blood Moon tutorial, and plain data and predicates for taking companions through
 * portals. The portal types carry no behaviour, and PortalPolicy0737 only combines the values it
 * is given, so callers supply heights, distances and ownership.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
namespace TameMate.SoldaVia
{
    public static class AdvicePresentation0737
    {
        /// <summary>
        /// Advice key for the Blood Moon tutorial, public so other code can refer to the same
        /// entry.
        /// </summary>
        public const String BloodMoonKey = "tamemate_bloodmoon_guide";
        /// <summary>
        /// One of the fixed opening sentences (Nora, Marta, Brisa) in either language is stripped,
        /// then leading line breaks and spaces. Null becomes an empty string.
        /// </summary>
        public static String Clean(String text) { if (text == null) return ""; foreach (String name in new String[] { "Nora", "Marta", "Brisa" }) { String es = "Por si eres como la " + name + " toda olvidadisa aqui estoy yo para ensarte!", en = "In case you're as forgetful as " + name + ", I'm here to teach you!"; if (text.StartsWith(es, StringComparison.Ordinal)) { text = text.Substring(es.Length); break; } if (text.StartsWith(en, StringComparison.Ordinal)) { text = text.Substring(en.Length); break; } } return text.TrimStart('\r', '\n', ' '); }
        /// <summary>
        /// Queues the tutorial only when the event is active, an announcement is requested and a
        /// local player exists; any other call does nothing.
        /// </summary>
        public static void BloodMoon(bool active, bool announce) { if (!active || !announce || Player.m_localPlayer == null) return; AdviceFeature.Queue(BloodMoonKey, ModLanguage.IsEnglish ? "Blood Moon" : "Luna de Sangre", ModLanguage.IsEnglish ? "During a Blood Moon, more nighttime enemies can appear. Biome and protected-area restrictions still apply; bosses and your companions are not multiplied. Prepare your pack and consult F11. This tutorial is shown once per character after you read it." : "Durante la Luna de Sangre pueden aparecer más enemigos nocturnos. Se respetan los biomas y las zonas protegidas; los jefes y tus domas no se multiplican. Prepara a tu manada y consulta F11. Este consejo se muestra una sola vez por personaje después de leerlo.", "tamemate_guide"); }
    }
    /// <summary>
    /// Per-creature portal record holding its ZDO id, whether it was mounted, and the owner id it
    /// had.
    /// </summary>
    public sealed class PortalRecord0737 { public ZDOID Id; public Boolean Mounted; public Int64 OriginalOwner; }
    /// <summary>
    /// Records starts as an empty list, so a trip can collect creatures without a null check.
    /// </summary>
    public sealed class PortalTrip0737 { public Player Player; public Vector3 Origin; public Vector3 Destination; public Quaternion Rotation; public Int64 Owner; public List<PortalRecord0737> Records = new List<PortalRecord0737>(); }
    public static class PortalPolicy0737
    {
        /// <summary>
        /// Both heights must be 1500 or less; a value above that on either side fails.
        /// </summary>
        public static Boolean Surface(Single origin, Single destination) { return origin <= 1500f && destination <= 1500f; }
        /// <summary>
        /// Unowned creatures qualify only when following or serving as a mount. Mounts qualify at
        /// any distance; others only within range. Example: owner 0, follows true, distance 10,
        /// range 20 gives true, while the same at distance 25 gives false.
        /// </summary>
        public static Boolean Eligible(Boolean tamed, Boolean dead, Boolean isPlayer, Int64 owner, Int64 player, Boolean follows, Boolean mount, Boolean otherRider, Single distance, Single range) { return tamed && !dead && !isPlayer && !otherRider && (owner == player || (owner == 0L && (follows || mount))) && (mount || distance <= range); }
        /// <summary>
        /// Ready only when not already teleporting, the area flag is set, and the distance is at
        /// most 32.
        /// </summary>
        public static Boolean Ready(Boolean teleporting, Boolean area, Single distance) { return !teleporting && area && distance <= 32f; }
    }
}

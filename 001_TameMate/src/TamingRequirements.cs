/*
 * Decides whether a player may tame a given creature and, when the answer is no, builds a
 * localized reason for the player. CanTame runs its gates in a fixed order: the BiomeLords block,
 * null and already-tamed checks, the peaceful shortcut from IsPeacefulTameOnly, a boss conquest
 * check for boss-like creatures, and then the attribute requirements from GetRequirements, scaled
 * by DifficultyManager. If EpicMMOBridge reports itself installed, those requirements are compared
 * with the player's EpicMMO level and attributes. Otherwise only the world progression keys
 * checked by CheckVanillaBiomeProgression apply. Creatures are matched by substring tests on the
 * lowercased prefab name, so the order of the tests decides which rule a name falls under.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Utils;
using UnityEngine;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using TameMate.SoldaVia;

namespace TameMate
{
    /// <summary>
    /// Stateless apart from the read-only name set below, so its methods can be called from
    /// anywhere without setup or ordering concerns.
    /// </summary>
    internal static class TamingRequirements
    {
        /// <summary>
        /// Case-insensitive set, so "boar" and "Boar" both match. It is tested against both the
        /// prefab name and SupremeTierEngine's clean name, which lets a renamed or variant creature
        /// still hit an exact entry.
        /// </summary>
        private static readonly HashSet<string> PeacefulTames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Deer", "Hare", "Seagull", "Crow", "Chicken", "Hen", "Boar", "Boar_piggy", "Neck" };

        /// <summary>
        /// Reports whether a creature falls into the peaceful group that CanTame lets through with
        /// no boss, level or stat checks. Every return passes its candidate answer through
        /// SpecialTiers.Peaceful together with the creature, so the final value is whatever that
        /// call yields, not the raw boolean computed here.
        /// </summary>
        internal static bool IsPeacefulTameOnly(Character c)
        {
            // A destroyed or missing Character fails Unity's implicit bool check. It is given a
            // false candidate rather than being dereferenced below.
            if (!c) return SpecialTiers.Peaceful(false, c);
            // Undead creatures are never offered as peaceful candidates, even if their names would
            // match the lists below.
            if (UndeadSystem.IsUndead(c)) return SpecialTiers.Peaceful(false, c);
            string pfb = Utils.GetPrefabName(c.gameObject);
            string cleanName = SupremeTierEngine.GetCleanName(c);
            // The exact-name route: a prefab name or clean name in the set, or SupremeTierEngine's
            // own peaceful verdict, is enough on its own.
            if (PeacefulTames.Contains(pfb) || PeacefulTames.Contains(cleanName) || SupremeTierEngine.IsPeaceful(c)) return SpecialTiers.Peaceful(true, c);

            // The fallback route joins the object name and the displayed hover name and lowercases
            // them, so a match in either language or either name counts. For example, a creature
            // whose name includes "Neck" gives "neck" and is accepted, while "NeckLord" is
            // rejected by the "lord" guard first.
            string fullId = (c.name + " " + c.GetHoverName()).ToLowerInvariant();
            // Names containing "lord" are mini-bosses and are left to the boss checks in CanTame.
            if (!fullId.Contains("lord") && (fullId.Contains("boar") || fullId.Contains("jabali") || fullId.Contains(ModLanguage.Text("jabalí")) || 
                fullId.Contains("pig") || fullId.Contains("cerdo") || 
                fullId.Contains("deer") || fullId.Contains("ciervo") || 
                fullId.Contains("neck") || fullId.Contains("cuello") || 
                fullId.Contains("hare") || fullId.Contains("liebre") || 
                fullId.Contains("chicken") || fullId.Contains("gallina") || fullId.Contains("hen")))
            {
                return SpecialTiers.Peaceful(true, c);
            }

            return SpecialTiers.Peaceful(false, c);
        }

        /// <summary>
        /// Returns true when taming is allowed. Otherwise it returns false and usually fills
        /// failReason with a colored, localized message. An empty reason is possible when the
        /// player or creature is missing, or when a non-boss fails a check that sets no reason.
        /// </summary>
        internal static bool CanTame(Player player, Character c, out string failReason)
        {
            // Runs before the null checks and before failReason gets its default, so a blocked
            // creature always gets this message, even one that is already tamed or peaceful.
            if (BiomeLordsPolicy.IsBlocked(c))
            {
                failReason = ModLanguage.Text("Los jefes de BiomeLords no se pueden domesticar.");
                return false;
            }
            // The out parameter must be set on every path. The empty default covers the early
            // exits that follow.
            failReason = "";
            if (!player || !c) return false;

            // A creature that is already tamed is accepted with no further checks, so commands on
            // existing pets are never blocked by requirements the player no longer meets.
            if (c.IsTamed()) return true;

            // Peaceful creatures skip the boss, difficulty, EpicMMO and biome checks entirely.
            if (IsPeacefulTameOnly(c)) return true;

            string pfb = Utils.GetPrefabName(c.gameObject);
            string lower = pfb.ToLowerInvariant();
            CreatureTier tier = SupremeTierEngine.GetTier(c);
            // Treats a creature as a boss if the game flags it as one, if its tier's numeric value
            // is 10 or more, or if its prefab name starts with "boss" or contains "lord". The last
            // rule sends every "...lord" mini-boss through the conquest check.
            bool isBoss = c.IsBoss() || (int)tier >= 10 || lower.StartsWith("boss") || lower.Contains("lord");

            // 1. Boss Conquest Check
            if (isBoss)
            {
                // The conquest check applies to bosses whether or not EpicMMO is installed. A
                // failure here returns before the requirements are computed.
                if (!CheckBossConquest(player, c, pfb, lower, out failReason)) return false;
            }

            // 2. Resolve Requirements
            GetRequirements(c, pfb, lower, tier, isBoss, out int reqLevel, out int reqStr, out int reqAgi, out int reqInt, out int reqBody, out int reqVig);

            // The scale is applied only when it differs from 1 by more than 0.01, so a
            // near-neutral setting leaves the table values exactly as written.
            float diffScale = DifficultyManager.TamingRequirementScale;
            if (Mathf.Abs(diffScale - 1f) > 0.01f)
            {
                // Each value is rounded to the nearest integer, and the level is floored at 1. For
                // example, with a scale of 0.5, level 1 becomes 0.5, which rounds to 0 and is
                // lifted back to 1. With a scale of 1.2, the draugr_elite row (38/26/26) becomes
                // 46/31/31. Attributes have no floor, so a small one can round to 0, and a 0
                // attribute skips its check below.
                reqLevel = Mathf.Max(1, Mathf.RoundToInt(reqLevel * diffScale));
                reqStr = Mathf.RoundToInt(reqStr * diffScale);
                reqAgi = Mathf.RoundToInt(reqAgi * diffScale);
                reqInt = Mathf.RoundToInt(reqInt * diffScale);
                reqBody = Mathf.RoundToInt(reqBody * diffScale);
                reqVig = Mathf.RoundToInt(reqVig * diffScale);
            }

            // All five attribute checks live only in this branch. Without EpicMMO the computed
            // requirements are discarded and only biome progression is checked.
            if (EpicMMOBridge.IsInstalled)
            {
                // The level is passed through RevisionRuntime.SpecialRequirement after difficulty
                // scaling, so its result is the value that is compared and shown in the message.
                // The attributes are not passed through it.
                reqLevel = RevisionRuntime.SpecialRequirement(reqLevel, c);
                int playerLvl = EpicMMOBridge.PlayerLevel;
                if (playerLvl < reqLevel)
                {
                    failReason = string.Format(ModLanguage.Text("<color=#FF5555>Nivel insuficiente</color> para someter a {0} (Requiere Nivel {1} de EpicMMO, actual: {2})."), c.GetHoverName(), reqLevel, playerLvl);
                    return false;
                }

                // Each attribute is checked only when its requirement is above 0. The checks run
                // in a fixed order (strength, agility, intellect, body, vigour), so only the first
                // shortfall is reported even when several are missing.
                if (reqStr > 0 && EpicMMOBridge.Strength < reqStr)
                {
                    failReason = string.Format(ModLanguage.Text("<color=#FFAA00>Fuerza insuficiente</color> para dominar a {0} (Requiere Fuerza {1}, actual: {2})."), c.GetHoverName(), reqStr, EpicMMOBridge.Strength);
                    return false;
                }
                if (reqAgi > 0 && EpicMMOBridge.Agility < reqAgi)
                {
                    failReason = string.Format(ModLanguage.Text("<color=#00FFAA>Agilidad insuficiente</color> para dominar a {0} (Requiere Agilidad {1}, actual: {2})."), c.GetHoverName(), reqAgi, EpicMMOBridge.Agility);
                    return false;
                }
                if (reqInt > 0 && EpicMMOBridge.Intellect < reqInt)
                {
                    failReason = string.Format(ModLanguage.Text("<color=#00AAFF>Intelecto/Poder mental insuficiente</color> para conectar con {0} (Requiere Intelecto {1}, actual: {2})."), c.GetHoverName(), reqInt, EpicMMOBridge.Intellect);
                    return false;
                }
                if (reqBody > 0 && EpicMMOBridge.Body < reqBody)
                {
                    failReason = string.Format(ModLanguage.Text("<color=#FF8800>Cuerpo/Resistencia física insuficiente</color> para doblegar a {0} (Requiere Cuerpo {1}, actual: {2})."), c.GetHoverName(), reqBody, EpicMMOBridge.Body);
                    return false;
                }
                if (reqVig > 0 && EpicMMOBridge.Vigour < reqVig)
                {
                    failReason = string.Format(ModLanguage.Text("<color=#FF00FF>Vigor insuficiente</color> para resistir el aura de {0} (Requiere Vigor {1}, actual: {2})."), c.GetHoverName(), reqVig, EpicMMOBridge.Vigour);
                    return false;
                }
            }
            else
            {
                // In the vanilla path, the tier decides which world boss must already be defeated.
                // The prefab name is passed in for the greydwarf exception.
                if (!CheckVanillaBiomeProgression(tier, lower, out failReason)) return false;
            }

            return true;
        }

        /// <summary>
        /// Checks whether the boss that gates this creature has been defeated in the world, or
        /// whether the player carries that boss's trophy instead. Bosses whose names match none of
        /// the patterns pass freely.
        /// </summary>
        private static bool CheckBossConquest(Player player, Character c, string name, string lower, out string failReason)
        {
            failReason = "";
            // Without a ZoneSystem instance no global keys can be read, so the check passes
            // instead of blocking.
            if (ZoneSystem.instance == null) return true;

            string checkKey = null;
            string trophyItem = null;

            // The branches are tested top to bottom and the first match wins. Named bosses come
            // first, and "moder"/"dragon" comes before "queen". A name that contains both "dragon"
            // and "queen" is therefore tied to the dragon key and the TrophyDragonQueen trophy,
            // not to the queen key.
            if (lower.Contains("asmodeus"))
            {
                checkKey = "defeated_eikthyr";
                trophyItem = "TrophyAsmodeus_TW";
            }
            else if (lower.Contains("svalt"))
            {
                checkKey = "defeated_gdking";
                trophyItem = "TrophySvalt_TW";
            }
            else if (lower.Contains("vrykolathas"))
            {
                checkKey = "defeated_bonemass";
                trophyItem = "TrophyVrykolathas_TW";
            }
            else if (lower.Contains("sythrak"))
            {
                checkKey = "defeated_dragon";
                trophyItem = "TrophySythrak_TW";
            }
            else if (lower.Contains("brutalis"))
            {
                checkKey = "defeated_dragon";
                trophyItem = "TrophyBrutalis_TW";
            }
            else if (lower.Contains("eikthyr"))
            {
                checkKey = "defeated_eikthyr";
                trophyItem = "TrophyEikthyr";
            }
            else if (lower.Contains("elder") || lower.Contains("gdking") || lower.Contains("gd_king"))
            {
                checkKey = "defeated_gdking";
                trophyItem = "TrophyTheElder";
            }
            else if (lower.Contains("bonemass"))
            {
                checkKey = "defeated_bonemass";
                trophyItem = "TrophyBonemass";
            }
            else if (lower.Contains("moder") || lower.Contains("dragon"))
            {
                checkKey = "defeated_dragon";
                trophyItem = "TrophyDragonQueen";
            }
            else if (lower.Contains("yagluth") || lower.Contains("goblinking"))
            {
                checkKey = "defeated_goblinking";
                trophyItem = "TrophyGoblinKing";
            }
            else if (lower.Contains("queen"))
            {
                checkKey = "defeated_queen";
                trophyItem = "TrophySeekerQueen";
            }
            else if (lower.Contains("fader"))
            {
                checkKey = "defeated_fader";
                trophyItem = "TrophyFader";
            }
            else if (lower.Contains("ocean") || lower.Contains("jormungandr"))
            {
                // An ocean or jormungandr boss is gated by the same world key as bonemass but has
                // its own trophy item.
                checkKey = "defeated_bonemass";
                trophyItem = "TM_TrophyOceanBoss";
            }

            // Mini-bosses can be tamed if the respective main boss is defeated
            else if (lower.Contains("necklord")) checkKey = "defeated_eikthyr";
            else if (lower.Contains("greydwarflord")) checkKey = "defeated_gdking";
            else if (lower.Contains("draugrlord")) checkKey = "defeated_bonemass";
            else if (lower.Contains("fenringlord")) checkKey = "defeated_dragon";
            else if (lower.Contains("loxlord")) checkKey = "defeated_goblinking";
            else if (lower.Contains("seekerlord")) checkKey = "defeated_queen";
            else if (lower.Contains("valkyrielord")) checkKey = "defeated_fader";
            else if (lower.Contains("gammeltrolllord") || lower.Contains("deepnorth")) checkKey = "defeated_fader";
            // The mini-boss branches set only a key and no trophy, so for them only the global key
            // can unlock taming. A name that matched nothing leaves the key null and passes
            // through to the final true.
            if (!string.IsNullOrEmpty(checkKey))
            {
                // When the global key is already set, the world has met the requirement and the
                // trophy is not looked at.
                if (!ZoneSystem.instance.GetGlobalKey(checkKey))
                {
                    // Carrying the matching trophy substitutes for the world key, which lets a
                    // player tame in a world where the key was never set. It requires both a
                    // trophy name and a non-null inventory.
                    if (trophyItem != null && player.GetInventory() != null && RevisionRuntime.HasInventoryPrefab(player.GetInventory(), trophyItem, true))
                    {
                        return true;
                    }
                    // The message is the same for every boss. Only the creature's hover name at
                    // the end changes.
                    failReason = ModLanguage.Text("<color=#FF5555>Voluntad inquebrantable:</color> Debes derrotar al jefe de este reino antes de poder someter el espíritu de ") + c.GetHoverName() + ".";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Used only when EpicMMO is absent. Each tier from Alpha to Ancestral is tied to one world
        /// boss key, and any other tier, including Feral, Supreme and untiered creatures, passes
        /// without a key.
        /// </summary>
        private static bool CheckVanillaBiomeProgression(CreatureTier tier, string lower, out string failReason)
        {
            failReason = "";
            // As in the conquest check, a missing ZoneSystem lets the creature pass.
            if (ZoneSystem.instance == null) return true;

            switch (tier)
            {
                case CreatureTier.Alpha:
                    // Plain greydwarves are exempt from the Alpha gate, but elites are not. For
                    // example, "greydwarf_shaman" passes with no key, while "greydwarf_elite"
                    // still needs defeated_eikthyr.
                    if (lower.Contains("greydwarf") && !lower.Contains("elite")) return true;
                    if (!ZoneSystem.instance.GetGlobalKey("defeated_eikthyr")) { failReason = ModLanguage.Text("Debes derrotar a Eikthyr para dominar a las criaturas superiores del Bosque Negro."); return false; }
                    break;
                case CreatureTier.Apex:
                    if (!ZoneSystem.instance.GetGlobalKey("defeated_gdking")) { failReason = ModLanguage.Text("Debes derrotar a El Sabio para dominar a las criaturas del Pantano."); return false; }
                    break;
                case CreatureTier.Frostborn:
                    if (!ZoneSystem.instance.GetGlobalKey("defeated_bonemass")) { failReason = ModLanguage.Text("Debes derrotar a Masaósea para dominar a las bestias de la Montaña."); return false; }
                    break;
                case CreatureTier.Primal:
                    if (!ZoneSystem.instance.GetGlobalKey("defeated_dragon")) { failReason = ModLanguage.Text("Debes derrotar a Moder para dominar a las criaturas de las Planicies."); return false; }
                    break;
                case CreatureTier.Astral:
                    if (!ZoneSystem.instance.GetGlobalKey("defeated_goblinking")) { failReason = ModLanguage.Text("Debes derrotar a Yagluth para dominar a las criaturas de las Tierras Brumosas."); return false; }
                    break;
                case CreatureTier.Infernal:
                    if (!ZoneSystem.instance.GetGlobalKey("defeated_queen")) { failReason = ModLanguage.Text("Debes derrotar a La Reina para dominar a las criaturas de las Tierras de Ceniza."); return false; }
                    break;
                case CreatureTier.Ancestral:
                    if (!ZoneSystem.instance.GetGlobalKey("defeated_fader")) { failReason = ModLanguage.Text("Debes derrotar a Fader para dominar a los seres del Norte Profundo."); return false; }
                    break;
            }
            // Reached after the tier's key has been confirmed, or for a tier with no gate.
            return true;
        }

        /// <summary>
        /// Fills the six requirement values from the first name pattern that matches the lowercased
        /// prefab name, or from the creature's tier if none match. Every branch, including the tier
        /// fallback, hands the values by reference to SpecialTiers.Requirements before returning,
        /// so that call may change any of them.
        /// </summary>
        private static void GetRequirements(Character c, string name, string lower, CreatureTier tier, bool isBoss, out int reqLevel, out int reqStr, out int reqAgi, out int reqInt, out int reqBody, out int reqVig)
        {
            // Defaults of level 1 and zero for every attribute, so any requirement a branch leaves
            // unset is skipped by the checks in CanTame.
            reqLevel = 1; reqStr = 0; reqAgi = 0; reqInt = 0; reqBody = 0; reqVig = 0;

            // Super Bosses / World Conquerors
            if (lower.Contains("asmodeus")) { reqLevel = 16; reqAgi = 15; reqVig = 15; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            // Each line sets only the attributes that creature needs and returns at once. A later
            // pattern can never override an earlier match.
            if (lower.Contains("svalt")) { reqLevel = 26; reqStr = 25; reqBody = 20; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("vrykolathas")) { reqLevel = 36; reqVig = 30; reqInt = 25; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("sythrak")) { reqLevel = 86; reqStr = 55; reqAgi = 50; reqInt = 45; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("brutalis")) { reqLevel = 86; reqStr = 60; reqBody = 55; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }

            // Bosses
            if (lower.Contains("eikthyr")) { reqLevel = 18; reqAgi = 18; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            // "elder" is a bare substring test, so any prefab name containing it lands on this row
            // before the mini-boss and regular-creature rows below.
            if (lower.Contains("elder") || lower.Contains("gdking") || lower.Contains("gd_king")) { reqLevel = 35; reqStr = 25; reqInt = 20; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("bonemass")) { reqLevel = 48; reqBody = 32; reqVig = 32; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("moder") || lower.Contains("dragon")) { reqLevel = 65; reqAgi = 40; reqStr = 35; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("yagluth") || lower.Contains("goblinking")) { reqLevel = 80; reqInt = 50; reqStr = 40; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("queen")) { reqLevel = 92; reqInt = 60; reqAgi = 50; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("fader")) { reqLevel = 98; reqStr = 65; reqInt = 55; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("ocean") || lower.Contains("jormungandr")) { reqLevel = 65; reqStr = 45; reqAgi = 40; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }

            // Mini-Bosses (Tameable versions)
            if (lower.Contains("necklord")) { reqLevel = 20; reqAgi = 15; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("greydwarflord")) { reqLevel = 30; reqStr = 22; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("draugrlord")) { reqLevel = 45; reqBody = 28; reqVig = 28; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("fenringlord")) { reqLevel = 60; reqAgi = 38; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("loxlord")) { reqLevel = 72; reqStr = 45; reqBody = 42; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("seekerlord")) { reqLevel = 82; reqInt = 48; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("valkyrielord")) { reqLevel = 92; reqAgi = 52; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("gammeltrolllord") || lower.Contains("deepnorth")) { reqLevel = 98; reqStr = 65; reqBody = 58; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            // Specific names must come before the general ones that contain them: "necklord"
            // before "neck", "greydwarflord" before "greydwarf", "draugrlord" before "draugr".
            // Moving a line changes which row a creature gets.
            if (lower.Contains("boar") || lower.Contains("neck")) { reqLevel = 1; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("deer")) { reqLevel = 5; reqAgi = 8; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("troll")) { reqLevel = 20; reqStr = 18; reqBody = 15; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("bear") || lower.Contains("grizzly")) { reqLevel = 15; reqStr = 14; reqBody = 12; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            // The elite and shaman rows must stay above the plain "greydwarf" row, or every
            // greydwarf variant would fall to level 1 with no attribute needs.
            if (lower.Contains("greydwarf_elite")) { reqLevel = 10; reqStr = 8; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("greydwarf_shaman")) { reqLevel = 5; reqInt = 5; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("greydwarf")) { reqLevel = 1; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("skeleton")) { reqLevel = 10; reqVig = 8; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("ghost")) { reqLevel = 12; reqInt = 10; reqVig = 10; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("abomination")) { reqLevel = 42; reqStr = 32; reqBody = 26; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("draugr_elite")) { reqLevel = 38; reqBody = 26; reqVig = 26; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            // Reached only after "draugrlord" and "draugr_elite" failed to match, so this row
            // covers the remaining draugr variants.
            if (lower.Contains("draugr")) { reqLevel = 32; reqBody = 22; reqVig = 22; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("wraith")) { reqLevel = 38; reqInt = 28; reqVig = 22; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("surtling")) { reqLevel = 30; reqInt = 20; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("blob") || lower.Contains("leech")) { reqLevel = 28; reqVig = 18; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("stonegolem") || lower.Contains("golem")) { reqLevel = 55; reqStr = 40; reqBody = 35; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("fenring") || lower.Contains("cultist")) { reqLevel = 50; reqAgi = 30; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("wolf")) { reqLevel = 45; reqAgi = 22; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("drake") || lower.Contains("hatchling")) { reqLevel = 48; reqAgi = 30; reqInt = 24; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("lox")) { reqLevel = 60; reqStr = 32; reqBody = 28; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("goblinbrute") || lower.Contains("berserker")) { reqLevel = 68; reqStr = 38; reqBody = 32; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("goblinshaman")) { reqLevel = 65; reqInt = 36; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("goblin") || lower.Contains("fuling")) { reqLevel = 58; reqAgi = 30; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("deathsquito")) { reqLevel = 56; reqAgi = 38; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            // "seekerbrute" and "soldiers" are tested before the broader "seeker" row.
            // "seekerlord" was already caught above, and "queen" was caught in the boss section.
            if (lower.Contains("seekerbrute") || lower.Contains("soldiers")) { reqLevel = 80; reqStr = 42; reqBody = 38; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("seeker")) { reqLevel = 75; reqInt = 36; reqStr = 34; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("gjall")) { reqLevel = 82; reqInt = 46; reqVig = 38; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("tick")) { reqLevel = 70; reqVig = 30; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("hare")) { reqLevel = 62; reqAgi = 34; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("asksvin")) { reqLevel = 85; reqAgi = 40; reqStr = 35; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("morgen")) { reqLevel = 88; reqStr = 46; reqBody = 44; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("valkyrie")) { reqLevel = 90; reqAgi = 46; reqInt = 40; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("charred")) { reqLevel = 86; reqInt = 44; reqStr = 40; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            if (lower.Contains("bonemaw")) { reqLevel = 88; reqStr = 45; reqAgi = 40; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }
            // After this point no name pattern matched, and the creature's tier alone decides the
            // values.
            if (lower.Contains("serpent")) { reqLevel = 35; reqAgi = 28; reqStr = 28; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return; }

            // General Tier fallback
            switch (tier)
            {
                // The tier fallback requirements rise with the tier, from level 5 for Feral to
                // level 98 with 55 strength for Supreme. Each tier requires a single attribute, or
                // none for Feral.
                case CreatureTier.Feral: reqLevel = 5; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return;
                case CreatureTier.Alpha: reqLevel = 18; reqStr = 12; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return;
                case CreatureTier.Apex: reqLevel = 32; reqBody = 20; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return;
                case CreatureTier.Frostborn: reqLevel = 46; reqAgi = 25; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return;
                case CreatureTier.Primal: reqLevel = 60; reqStr = 30; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return;
                case CreatureTier.Astral: reqLevel = 75; reqInt = 35; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return;
                case CreatureTier.Infernal: reqLevel = 88; reqStr = 40; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return;
                case CreatureTier.Ancestral: reqLevel = 94; reqStr = 48; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return;
                case CreatureTier.Supreme: reqLevel = 98; reqStr = 55; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return;
                // Any tier not listed, including an untiered creature, gets level 10 and no
                // attribute needs. SpecialTiers.Requirements still runs afterwards.
                default: reqLevel = 10; SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig); return;
            }
        }
    }
}

/*
 * Decides whether a player may tame a given creature and, when the answer is no, builds a colored
 * Spanish message saying why. CanTame is the entry point. It refuses blocked biome lords, lets
 * already-tamed and peaceful creatures through, and puts bosses and lords behind a world-progress
 * gate. It then looks up level and attribute thresholds by name keyword or, failing that, by tier.
 * Those thresholds are scaled by the taming difficulty and checked against EpicMMO stats when that
 * mod is present; otherwise a biome gate keyed on defeated-boss global keys decides instead. Every
 * lookup matches substrings of the lowercased prefab name and takes the first match, so the order
 * of the checks decides which rule a creature gets.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using System.Linq;
using System.Collections.Generic;
using Jotunn.Utils;
using Jotunn.Managers;
using Jotunn.Extensions;
using Jotunn.Entities;
using Jotunn.Configs;
using Object = UnityEngine.Object;
using TMPro;
using AccessTools = HarmonyLib.AccessTools;

namespace TameMate
{
    // [INTEGRACIÓN SOLDAVIA / EPICMMO] Requisitos especiales de domesticación:
    // - Asmodeus: Nivel 16 + Agilidad 15 + Vigor 15
    // - Svaltmor: Nivel 26 + Fuerza 25 + Cuerpo 20
    // - Vrykolathas: Nivel 36 + Vigor 30 + Intelecto 25
    // - Sythrak: Nivel 86 + Fuerza 55 + Agilidad 50 + Intelecto 45
    // - Brutalis: Nivel 86 + Fuerza 60 + Cuerpo 55
    // - Eikthyr: Nivel 18 + Agilidad 18
    // - El Sabio (Elder/GD_King): Nivel 35 + Fuerza 25 + Intelecto 20
    // - Masaósea (Bonemass): Nivel 48 + Cuerpo 32 + Vigor 32
    // - Moder: Nivel 65 + Agilidad 40 + Fuerza 35
    // - Yagluth: Nivel 80 + Intelecto 50 + Fuerza 40
    // - La Reina (Queen): Nivel 92 + Intelecto 60 + Agilidad 50
    // - Fader/Ra: Nivel 98 + Fuerza 65 + Intelecto 55
    // - Jormungandr (Ocean Boss): Nivel 65 + Fuerza 45 + Agilidad 40
    internal static class TamingRequirements
    {
        /// <summary>
        /// Prefab or clean names that count as peaceful tames. The comparer ignores case, so "boar"
        /// and "Boar" both match, but an entry must equal the whole name rather than a part of it.
        /// </summary>
        private static readonly HashSet<string> PeacefulTames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Deer", "Hare", "Seagull", "Crow", "Chicken", "Hen", "Boar", "Boar_piggy", "Neck"
        };

        /// <summary>
        /// Reports whether a creature belongs to the peaceful group that CanTame lets through with
        /// no boss, stat or biome checks. Every exit sends its proposed true or false, together
        /// with the creature, through SoldaVia.SpecialTiers.Peaceful, so the value returned is
        /// whatever that call gives back.
        /// </summary>
        internal static bool IsPeacefulTameOnly(Character c)
        {
            // A null creature proposes false and passes null on, so no member of c is read.
            if (c == null) return SoldaVia.SpecialTiers.Peaceful(false, null);
            // Undead creatures are excluded before any name test, so an undead boar still proposes
            // false.
            if (UndeadSystem.IsUndead(c)) return SoldaVia.SpecialTiers.Peaceful(false, c);
            string prefab = Utils.GetPrefabName(c.gameObject);
            // Lords are never treated as peaceful here either, so they still face the conquest gate.
            if (prefab.ToLowerInvariant().Contains("lord")) return SoldaVia.SpecialTiers.Peaceful(false, c);
            // The prefab and the engine's clean name are each matched exactly against the set, and
            // the engine's own peaceful flag is also consulted; any one of the three is enough.
            string eng = SupremeTierEngine.GetCleanName(c);
            if (PeacefulTames.Contains(prefab) || PeacefulTames.Contains(eng) || SupremeTierEngine.IsPeaceful(c))
                return SoldaVia.SpecialTiers.Peaceful(true, c);
            // Fallback substring test over the object name and hover name together, lowercased,
            // with Spanish words so that localized hover names still match; for example "Jabalí"
            // lowercases to "jabalí" and hits. Lords returned earlier, so a name such as
            // "NeckLord" never reaches this test.
            string combined = (c.name + " " + c.GetHoverName()).ToLowerInvariant();
        if (combined.Contains("boar") || combined.Contains("jabali") || combined.Contains("jabalí") ||
            combined.Contains("pig") || combined.Contains("cerdo") || combined.Contains("deer") ||
            combined.Contains("ciervo") || combined.Contains("neck") || combined.Contains("cuello") ||
            combined.Contains("hare") || combined.Contains("liebre") || combined.Contains("chicken") ||
            combined.Contains("gallina") || combined.Contains("hen"))
            return SoldaVia.SpecialTiers.Peaceful(true, c);
            // No peaceful rule matched.
            return SoldaVia.SpecialTiers.Peaceful(false, c);
        }

        /// <summary>
        /// Returns true when the player may tame c; otherwise returns false with failReason set for
        /// display. The checks run in a fixed order and stop at the first failure, so a player
        /// short on both level and strength is told only about level.
        /// </summary>
        internal static bool CanTame(Player player, Character c, out string failReason)
        {
            // This runs before the null guard and before the tamed shortcut, so a blocked creature
            // is refused even when it is already tamed.
            if (BiomeLordsPolicy.IsBlocked(c))
            {
                failReason = "Los jefes de BiomeLords no se pueden domesticar.";
                return false;
            }
            // Cleared here so that every later success path returns an empty reason; a null player
            // or creature also returns false with this empty text.
            failReason = "";
            if (player == null || c == null) return false;

            // Si ya está domada de alguna forma autorizada, la dejamos pasar (sticky).
            if (c.IsTamed()) return true;

            // Peaceful creatures skip the boss gate, the stat thresholds, the difficulty scaling
            // and the biome gate.
            if (IsPeacefulTameOnly(c)) return true;

            string prefab = Utils.GetPrefabName(c.gameObject);
            string lower = prefab.ToLowerInvariant();
            CreatureTier tier = SupremeTierEngine.GetTier(c);
            // A creature counts as a boss through the game flag, a tier at or above Supreme, a
            // prefab starting with "boss", or "lord" anywhere in the prefab. The last rule keeps
            // lords under the conquest gate, because IsPeacefulTameOnly never clears them.
            bool isBoss = c.IsBoss() || tier >= CreatureTier.Supreme || lower.StartsWith("boss") || lower.Contains("lord");

            if (isBoss)
            {
                // The conquest gate applies whether or not EpicMMO is installed, and it runs
                // before the stat checks, so an unconquered realm is reported first.
                if (!CheckBossConquest(player, c, prefab, lower, out failReason))
                    return false;
            }

            int reqLevel, reqStr, reqAgi, reqInt, reqBody, reqVig;
            // A zero attribute in the result means that attribute is not checked below.
            GetRequirements(c, prefab, lower, tier, isBoss, out reqLevel, out reqStr, out reqAgi, out reqInt, out reqBody, out reqVig);

            // Ajuste por dificultad (Multiplicador de dificultad del juego de domesticación).
            float diffScale = DifficultyManager.TamingRequirementScale;
            // Scaling happens only when the factor differs from 1 by more than 0.01, so a factor
            // of 1.005 leaves every value as it was.
            if (Mathf.Abs(diffScale - 1f) > 0.01f)
            {
                // Level is clamped to at least 1 but attributes are not. At scale 0.5, level 1
                // gives 0.5, which rounds to 0 and is raised to 1, and level 16 becomes 8. An
                // agility of 1 rounds to 0 at that scale, and its check is then skipped.
                reqLevel = Mathf.Max(1, Mathf.RoundToInt(reqLevel * diffScale));
                reqStr = Mathf.RoundToInt(reqStr * diffScale);
                reqAgi = Mathf.RoundToInt(reqAgi * diffScale);
                reqInt = Mathf.RoundToInt(reqInt * diffScale);
                reqBody = Mathf.RoundToInt(reqBody * diffScale);
                reqVig = Mathf.RoundToInt(reqVig * diffScale);
            }

            // EpicMMOBridge.IsInstalled picks either the stat checks or the biome gate; the two
            // paths never both run.
            if (EpicMMOBridge.IsInstalled)
            {
                // Only the level requirement goes through this player-aware adjustment, and it
                // receives the value after difficulty scaling.
                reqLevel = SoldaVia.RevisionRuntime.SpecialRequirement(reqLevel, player);
                // The checks run in the order level, strength, agility, intellect, body, vigor,
                // and each attribute is tested only when its requirement is above zero.
                int playerLevel = EpicMMOBridge.PlayerLevel;
                if (playerLevel < reqLevel)
                {
                    // Each message wraps its heading in a rich-text color tag and names the
                    // creature by its hover name, with the required and current values.
                    failReason = $"<color=#FF5555>Nivel insuficiente</color> para someter a {c.GetHoverName()} (Requiere Nivel {reqLevel} de EpicMMO, actual: {playerLevel}).";
                    return false;
                }
                if (reqStr > 0 && EpicMMOBridge.Strength < reqStr)
                {
                    failReason = $"<color=#FFAA00>Fuerza insuficiente</color> para dominar a {c.GetHoverName()} (Requiere Fuerza {reqStr}, actual: {EpicMMOBridge.Strength}).";
                    return false;
                }
                if (reqAgi > 0 && EpicMMOBridge.Agility < reqAgi)
                {
                    failReason = $"<color=#00FFAA>Agilidad insuficiente</color> para dominar a {c.GetHoverName()} (Requiere Agilidad {reqAgi}, actual: {EpicMMOBridge.Agility}).";
                    return false;
                }
                if (reqInt > 0 && EpicMMOBridge.Intellect < reqInt)
                {
                    failReason = $"<color=#00AAFF>Intelecto/Poder mental insuficiente</color> para conectar con {c.GetHoverName()} (Requiere Intelecto {reqInt}, actual: {EpicMMOBridge.Intellect}).";
                    return false;
                }
                if (reqBody > 0 && EpicMMOBridge.Body < reqBody)
                {
                    failReason = $"<color=#FF8800>Cuerpo/Resistencia física insuficiente</color> para doblegar a {c.GetHoverName()} (Requiere Cuerpo {reqBody}, actual: {EpicMMOBridge.Body}).";
                    return false;
                }
                if (reqVig > 0 && EpicMMOBridge.Vigour < reqVig)
                {
                    failReason = $"<color=#FF00FF>Vigor insuficiente</color> para resistir el aura de {c.GetHoverName()} (Requiere Vigor {reqVig}, actual: {EpicMMOBridge.Vigour}).";
                    return false;
                }
            }
            else
            {
                // Si EpicMMO NO está instalado, aplicamos restricciones vanilla de progresión estricta por bioma.
                if (!CheckVanillaBiomeProgression(tier, lower, out failReason))
                    return false;
            }

            // Reached only when every gate that applied has passed; without EpicMMO, the boss gate
            // and the biome gate are the only checks that can refuse.
            return true;
        }

        /// <summary>
        /// Maps a boss or lord name to the global key of the realm boss that must already be
        /// defeated, and for bosses also to a trophy that can stand in for that key. The first
        /// matching keyword wins, so named bosses are tested before the lords list, and "gd_king"
        /// or "dragon" map the same way as their bosses. A name that matches no keyword passes.
        /// </summary>
        private static bool CheckBossConquest(Player player, Character c, string name, string lower, out string failReason)
        {
            failReason = "";
            // Without a ZoneSystem there are no global keys to read, so the gate stays open.
            if (ZoneSystem.instance == null) return true;

            string mustDefeat = null;
            string bossTrophy = null;

            // Mapeo estricto de Jefe de Checkpoint -> Global Key & Trophy requerido
            if (lower.Contains("asmodeus")) { mustDefeat = "defeated_eikthyr"; bossTrophy = "TrophyAsmodeus_TW"; }
            else if (lower.Contains("svalt")) { mustDefeat = "defeated_gdking"; bossTrophy = "TrophySvalt_TW"; }
            else if (lower.Contains("vrykolathas")) { mustDefeat = "defeated_bonemass"; bossTrophy = "TrophyVrykolathas_TW"; }
            else if (lower.Contains("sythrak")) { mustDefeat = "defeated_dragon"; bossTrophy = "TrophySythrak_TW"; }
            else if (lower.Contains("brutalis")) { mustDefeat = "defeated_dragon"; bossTrophy = "TrophyBrutalis_TW"; }
            else if (lower.Contains("eikthyr")) { mustDefeat = "defeated_eikthyr"; bossTrophy = "TrophyEikthyr"; }
            else if (lower.Contains("elder") || lower.Contains("gdking") || lower.Contains("gd_king")) { mustDefeat = "defeated_gdking"; bossTrophy = "TrophyTheElder"; }
            else if (lower.Contains("bonemass")) { mustDefeat = "defeated_bonemass"; bossTrophy = "TrophyBonemass"; }
            else if (lower.Contains("moder") || lower.Contains("dragon")) { mustDefeat = "defeated_dragon"; bossTrophy = "TrophyDragonQueen"; }
            else if (lower.Contains("yagluth") || lower.Contains("goblinking")) { mustDefeat = "defeated_goblinking"; bossTrophy = "TrophyGoblinKing"; }
            else if (lower.Contains("queen")) { mustDefeat = "defeated_queen"; bossTrophy = "TrophySeekerQueen"; }
            else if (lower.Contains("fader")) { mustDefeat = "defeated_fader"; bossTrophy = "TrophyFader"; }
            else if (lower.Contains("ocean") || lower.Contains("jormungandr")) { mustDefeat = "defeated_bonemass"; bossTrophy = "TM_TrophyOceanBoss"; }
            
            // Miniboss Lords de SoldaVia
            else if (lower.Contains("necklord")) { mustDefeat = "defeated_eikthyr"; }
            else if (lower.Contains("greydwarflord")) { mustDefeat = "defeated_gdking"; }
            else if (lower.Contains("draugrlord")) { mustDefeat = "defeated_bonemass"; }
            else if (lower.Contains("fenringlord")) { mustDefeat = "defeated_dragon"; }
            else if (lower.Contains("loxlord")) { mustDefeat = "defeated_goblinking"; }
            else if (lower.Contains("seekerlord")) { mustDefeat = "defeated_queen"; }
            else if (lower.Contains("valkyrielord")) { mustDefeat = "defeated_fader"; }
            else if (lower.Contains("gammeltrolllord") || lower.Contains("deepnorth")) { mustDefeat = "defeated_fader"; }

            // Sythrak and Brutalis both need the dragon key, and the ocean boss needs the bonemass
            // key. For example, a prefab containing "svalt" needs defeated_gdking, or
            // TrophySvalt_TW in the player's inventory.
            if (!string.IsNullOrEmpty(mustDefeat) && !ZoneSystem.instance.GetGlobalKey(mustDefeat))
            {
                // Lords set no trophy, so for them only the global key counts. For bosses, holding
                // the trophy passes even while the key is missing.
                if (bossTrophy != null && player.GetInventory() != null && SoldaVia.RevisionRuntime.HasInventoryPrefab(player.GetInventory(), bossTrophy, true))
                {
                    return true;
                }

                // The message names the creature but not which boss must be defeated.
                failReason = $"<color=#FF5555>Voluntad inquebrantable:</color> Debes derrotar al jefe de este reino antes de poder someter el espíritu de {c.GetHoverName()}.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Biome gate used when EpicMMO is absent: each tier from Alpha to Ancestral needs the
        /// global key of the previous biome's boss. Feral, Supreme and any other tier have no case
        /// and pass, as does any call made with no ZoneSystem.
        /// </summary>
        private static bool CheckVanillaBiomeProgression(CreatureTier tier, string lower, out string failReason)
        {
            failReason = "";
            if (ZoneSystem.instance == null) return true;

            switch (tier)
            {
                case CreatureTier.Alpha:
                    // Plain greydwarves in the Alpha tier pass without the Eikthyr key; anything
                    // with "elite" in its name, such as greydwarf_elite, still needs the key.
                    if (lower.Contains("greydwarf") && !lower.Contains("elite")) 
                        return true; // Greydwarves base sin requisitos
                    
                    if (!ZoneSystem.instance.GetGlobalKey("defeated_eikthyr"))
                    {
                        failReason = "Debes derrotar a Eikthyr para dominar a las criaturas superiores del Bosque Negro.";
                        return false;
                    }
                    break;
                case CreatureTier.Apex:
                    if (!ZoneSystem.instance.GetGlobalKey("defeated_gdking"))
                    {
                        failReason = "Debes derrotar a El Sabio para dominar a las criaturas del Pantano.";
                        return false;
                    }
                    break;
                case CreatureTier.Frostborn:
                    if (!ZoneSystem.instance.GetGlobalKey("defeated_bonemass"))
                    {
                        failReason = "Debes derrotar a Masaósea para dominar a las bestias de la Montaña.";
                        return false;
                    }
                    break;
                case CreatureTier.Primal:
                    if (!ZoneSystem.instance.GetGlobalKey("defeated_dragon"))
                    {
                        failReason = "Debes derrotar a Moder para dominar a las criaturas de las Planicies.";
                        return false;
                    }
                    break;
                case CreatureTier.Astral:
                    if (!ZoneSystem.instance.GetGlobalKey("defeated_goblinking"))
                    {
                        failReason = "Debes derrotar a Yagluth para dominar a las criaturas de las Tierras Brumosas.";
                        return false;
                    }
                    break;
                case CreatureTier.Infernal:
                    if (!ZoneSystem.instance.GetGlobalKey("defeated_queen"))
                    {
                        failReason = "Debes derrotar a La Reina para dominar a las criaturas de las Tierras de Ceniza.";
                        return false;
                    }
                    break;
                // Ancestral is the last gated tier; Supreme creatures are bosses and were already
                // judged by the conquest gate.
                case CreatureTier.Ancestral:
                    if (!ZoneSystem.instance.GetGlobalKey("defeated_fader"))
                    {
                        failReason = "Debes derrotar a Fader para dominar a los seres del Norte Profundo.";
                        return false;
                    }
                    break;
            }

            return true;
        }

        /// <summary>
        /// Fills the six requirement outputs from the first keyword that matches the lowercased
        /// prefab, and falls back to the creature's tier when none does. Every branch sets its base
        /// values, passes all six by ref to SoldaVia.SpecialTiers.Requirements, which can change
        /// them, and returns. Because matching is by substring, a longer or more specific name must
        /// be tested before any shorter name it contains.
        /// </summary>
        private static void GetRequirements(Character c, string name, string lower, CreatureTier tier, bool isBoss,
            out int reqLevel, out int reqStr, out int reqAgi, out int reqInt, out int reqBody, out int reqVig)
        {
            // Defaults for every output; a branch sets only the values it needs, so the rest stay
            // 0 (not checked) and level stays 1 unless assigned.
            reqLevel = 1;
            reqStr = 0;
            reqAgi = 0;
            reqInt = 0;
            reqBody = 0;
            reqVig = 0;

            // 1. Jefes especiales de SoldaVia
            if (lower.Contains("asmodeus"))
            {
                // SoldaVia bosses come first so that no generic keyword further down can capture
                // their names; these base values match the table at the top of the class.
                reqLevel = 16;
                reqAgi = 15;
                reqVig = 15;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("svalt"))
            {
                reqLevel = 26;
                reqStr = 25;
                reqBody = 20;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("vrykolathas"))
            {
                reqLevel = 36;
                reqVig = 30;
                reqInt = 25;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("sythrak"))
            {
                reqLevel = 86;
                reqStr = 55;
                reqAgi = 50;
                reqInt = 45;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("brutalis"))
            {
                reqLevel = 86;
                reqStr = 60;
                reqBody = 55;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }

            // 2. Jefes Vanilla
            if (lower.Contains("eikthyr"))
            {
                // Vanilla bosses: "elder", "gdking" and "gd_king" all select one row, as do
                // "moder" and "dragon". "goblinking" is caught here before the generic "goblin"
                // rule further down.
                reqLevel = 18;
                reqAgi = 18;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("elder") || lower.Contains("gdking") || lower.Contains("gd_king"))
            {
                reqLevel = 35;
                reqStr = 25;
                reqInt = 20;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("bonemass"))
            {
                reqLevel = 48;
                reqBody = 32;
                reqVig = 32;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("moder") || lower.Contains("dragon"))
            {
                reqLevel = 65;
                reqAgi = 40;
                reqStr = 35;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("yagluth") || lower.Contains("goblinking"))
            {
                reqLevel = 80;
                reqInt = 50;
                reqStr = 40;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("queen"))
            {
                reqLevel = 92;
                reqInt = 60;
                reqAgi = 50;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("fader"))
            {
                reqLevel = 98;
                reqStr = 65;
                reqInt = 55;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("ocean") || lower.Contains("jormungandr"))
            {
                // The ocean boss row shares level 65 with Moder but takes strength 45 and agility
                // 40 instead of agility 40 and strength 35.
                reqLevel = 65;
                reqStr = 45;
                reqAgi = 40;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }

            // 3. Miniboss Lords SoldaVia
            if (lower.Contains("necklord"))
            {
                // Lords are tested before the base creatures whose names they contain. So
                // "greydwarflord" gets level 30 here rather than the plain greydwarf row, and the
                // valkyrie, seeker, fenring and lox lords likewise take precedence over their base
                // rows.
                reqLevel = 20;
                reqAgi = 15;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("greydwarflord"))
            {
                reqLevel = 30;
                reqStr = 22;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("draugrlord"))
            {
                reqLevel = 45;
                reqBody = 28;
                reqVig = 28;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("fenringlord"))
            {
                reqLevel = 60;
                reqAgi = 38;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("loxlord"))
            {
                reqLevel = 72;
                reqStr = 45;
                reqBody = 42;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("seekerlord"))
            {
                reqLevel = 82;
                reqInt = 48;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("valkyrielord"))
            {
                reqLevel = 92;
                reqAgi = 52;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("gammeltrolllord") || lower.Contains("deepnorth"))
            {
                // Either "gammeltrolllord" or "deepnorth" selects this row, which is checked
                // before the generic "troll" row below.
                reqLevel = 98;
                reqStr = 65;
                reqBody = 58;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }

            // 4. Criaturas iniciales (Praderas y Bosque Negro)
            if (lower.Contains("boar") || lower.Contains("neck"))
            {
                // Boar and neck keep the level-1 default and no attributes; any remaining name
                // containing "boar" or "neck" lands here.
                reqLevel = 1;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("deer"))
            {
                reqLevel = 5;
                reqAgi = 8;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("troll"))
            {
                // Any remaining name containing "troll" lands here, since the troll lord was taken
                // earlier.
                reqLevel = 20;
                reqStr = 18;
                reqBody = 15;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("bear") || lower.Contains("grizzly"))
            {
                reqLevel = 15;
                reqStr = 14;
                reqBody = 12;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }

            // 5. Bosque Negro, Pantano y Montaña (Greydwarfs, Skeletons, Draugr, Golems)
            if (lower.Contains("greydwarf_elite"))
            {
                // The elite and shaman rows must come before the bare "greydwarf" row, which would
                // otherwise match them at level 1.
                reqLevel = 10;
                reqStr = 8;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("greydwarf_shaman"))
            {
                reqLevel = 5;
                reqInt = 5;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("greydwarf"))
            {
                // Plain greydwarves get level 1, consistent with the biome gate's exemption for
                // non-elite greydwarves.
                reqLevel = 1;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("skeleton"))
            {
                reqLevel = 10;
                reqVig = 8;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("ghost"))
            {
                reqLevel = 12;
                reqInt = 10;
                reqVig = 10;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("abomination"))
            {
                reqLevel = 42;
                reqStr = 32;
                reqBody = 26;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("draugr_elite"))
            {
                // "draugr_elite" comes before "draugr" for the same substring reason; the elite
                // row adds 6 to level and 4 to body and vigor.
                reqLevel = 38;
                reqBody = 26;
                reqVig = 26;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("draugr"))
            {
                reqLevel = 32;
                reqBody = 22;
                reqVig = 22;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("wraith"))
            {
                reqLevel = 38;
                reqInt = 28;
                reqVig = 22;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("surtling"))
            {
                reqLevel = 30;
                reqInt = 20;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("blob") || lower.Contains("leech"))
            {
                reqLevel = 28;
                reqVig = 18;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("stonegolem") || lower.Contains("golem"))
            {
                // "stonegolem" already contains "golem", so the second test alone decides this
                // row.
                reqLevel = 55;
                reqStr = 40;
                reqBody = 35;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("fenring") || lower.Contains("cultist"))
            {
                // Fenring and cultist share a row; "fenringlord" was taken earlier.
                reqLevel = 50;
                reqAgi = 30;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }

            // 6. Montaña, Planicies y Tierras Brumosas (Wolf, Drake, Lox, Fuling, Seeker, Valkyrie, etc.)
            if (lower.Contains("wolf"))
            {
                reqLevel = 45;
                reqAgi = 22;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("drake") || lower.Contains("hatchling"))
            {
                reqLevel = 48;
                reqAgi = 30;
                reqInt = 24;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("lox"))
            {
                reqLevel = 60;
                reqStr = 32;
                reqBody = 28;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("goblinbrute") || lower.Contains("berserker"))
            {
                // Brute and shaman goblins are tested before the generic "goblin" row that would
                // otherwise capture them.
                reqLevel = 68;
                reqStr = 38;
                reqBody = 32;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("goblinshaman"))
            {
                reqLevel = 65;
                reqInt = 36;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("goblin") || lower.Contains("fuling"))
            {
                // Generic goblin or fuling row, reached only by names that matched no earlier
                // goblin keyword, including "goblinking".
                reqLevel = 58;
                reqAgi = 30;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("deathsquito"))
            {
                reqLevel = 56;
                reqAgi = 38;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("seekerbrute") || lower.Contains("soldiers"))
            {
                // "seekerbrute" and "soldiers" come before the generic "seeker" row.
                reqLevel = 80;
                reqStr = 42;
                reqBody = 38;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("seeker"))
            {
                reqLevel = 75;
                reqInt = 36;
                reqStr = 34;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("gjall"))
            {
                reqLevel = 82;
                reqInt = 46;
                reqVig = 38;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("tick"))
            {
                reqLevel = 70;
                reqVig = 30;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("hare"))
            {
                // When called from CanTame, this row is reached only if IsPeacefulTameOnly did not
                // report the creature as peaceful, because names containing "hare" otherwise
                // return earlier.
                reqLevel = 62;
                reqAgi = 34;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("asksvin"))
            {
                reqLevel = 85;
                reqAgi = 40;
                reqStr = 35;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("morgen"))
            {
                reqLevel = 88;
                reqStr = 46;
                reqBody = 44;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("valkyrie"))
            {
                reqLevel = 90;
                reqAgi = 46;
                reqInt = 40;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }

            // 7. Cenizas y Océano (Charred, Bonemaw, Serpent)
            if (lower.Contains("charred"))
            {
                // Ashlands and ocean rows are the last keyword rules before the tier fallback.
                reqLevel = 86;
                reqInt = 44;
                reqStr = 40;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("bonemaw"))
            {
                reqLevel = 88;
                reqStr = 45;
                reqAgi = 40;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }
            if (lower.Contains("serpent"))
            {
                reqLevel = 35;
                reqAgi = 28;
                reqStr = 28;
                SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                return;
            }

            // 8. Rangos de Tier Generales (Fallback)
            switch (tier)
            {
                // Fallback for names that match no keyword: the tier alone sets the level and,
                // above Feral, one attribute.
                case CreatureTier.Feral:
                    reqLevel = 5;
                    SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                    return;
                case CreatureTier.Alpha:
                    reqLevel = 18;
                    reqStr = 12;
                    SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                    return;
                case CreatureTier.Apex:
                    reqLevel = 32;
                    reqBody = 20;
                    SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                    return;
                case CreatureTier.Frostborn:
                    reqLevel = 46;
                    reqAgi = 25;
                    SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                    return;
                case CreatureTier.Primal:
                    reqLevel = 60;
                    reqStr = 30;
                    SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                    return;
                case CreatureTier.Astral:
                    reqLevel = 75;
                    reqInt = 35;
                    SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                    return;
                case CreatureTier.Infernal:
                    reqLevel = 88;
                    reqStr = 40;
                    SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                    return;
                case CreatureTier.Ancestral:
                    reqLevel = 94;
                    reqStr = 48;
                    SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                    return;
                // CanTame already treats every creature at this tier as a boss, so it has also
                // passed the conquest gate.
                case CreatureTier.Supreme:
                    reqLevel = 98;
                    reqStr = 55;
                    SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                    return;
                default:
                    // Any tier without a case gets level 10 and no attributes.
                    reqLevel = 10;
                    SoldaVia.SpecialTiers.Requirements(c, ref reqLevel, ref reqStr, ref reqAgi, ref reqInt, ref reqBody, ref reqVig);
                    return;
            }
        }
    }
}

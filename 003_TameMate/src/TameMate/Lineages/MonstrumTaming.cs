/*
 * Extends the taming system to a fixed roster of prefabs by patching methods in two other
 * assemblies at runtime with Harmony. Install finds the target methods by reflection and attaches
 * the patches: a boss gate on the conquest check, diet remapping, support and observation checks
 * that accept any listed prefab, saddle placement from a per-prefab table, and a paragraph
 * appended to the guide text. It also registers ApplyRequirements as the requirements hook, which
 * sets level and attribute thresholds by prefab name. SeatOffsets is the roster source: its keys
 * are hashed once into the set that IsMonstrum checks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using TameMate;
using TameMate.SoldaVia;

namespace TameMate.Lineages
{
    /// <summary>
    /// Saddle placement for one prefab. Y and Z become the saddle's local height and depth. Reach
    /// becomes the saddle's max use range and also scales its detach offset.
    /// </summary>
    public struct SeatCalibration
    {
        public readonly float Y;
        public readonly float Z;
        public readonly float Reach;

        public SeatCalibration(float y, float z, float reach)
        {
            Y = y;
            Z = z;
            Reach = reach;
        }
    }

    public static class MonstrumTaming
    {
        /// <summary>
        /// Keyed by prefab name with case ignored, because AdjustSeatPostfix looks up the name from
        /// Utils.GetPrefabName. The static constructor hashes every key into MonstrumPrefabs, so
        /// adding an entry here also makes that prefab pass SupportedPostfix and ObservesPostfix.
        /// </summary>
        private static readonly Dictionary<string, SeatCalibration> SeatOffsets = new Dictionary<string, SeatCalibration>(StringComparer.OrdinalIgnoreCase)
        {
            { "ArcticMammoth_TW", new SeatCalibration(3.85f, -0.3f, 6.5f) },
            { "ArcticBear_TW", new SeatCalibration(2.45f, -0.15f, 5.0f) },
            { "ArcticBearCub_TW", new SeatCalibration(1.2f, -0.1f, 3.5f) },
            { "DaggerFang_TW", new SeatCalibration(1.45f, -0.2f, 4.5f) },
            { "JotunnWolf_TW", new SeatCalibration(1.4f, -0.15f, 4.5f) },
            { "StormWolf_TW", new SeatCalibration(1.4f, -0.15f, 4.5f) },
            { "ArcticWolf_TW", new SeatCalibration(1.25f, -0.15f, 4.5f) },
            { "ArcticWolfCub_TW", new SeatCalibration(0.95f, -0.1f, 3.0f) },
            { "FrostFenring_TW", new SeatCalibration(1.85f, -0.2f, 4.5f) },
            { "StormFenring_TW", new SeatCalibration(1.85f, -0.2f, 4.5f) },
            { "StormCultist_TW", new SeatCalibration(1.8f, -0.2f, 4.5f) },
            { "ArcticGolem_TW", new SeatCalibration(3.2f, -0.25f, 5.5f) },
            { "JotunnBrute_TW", new SeatCalibration(4.2f, -0.3f, 6.5f) },
            { "JotunnBladefist_TW", new SeatCalibration(4.2f, -0.3f, 6.5f) },
            { "JotunnJuggernaut_TW", new SeatCalibration(4.2f, -0.3f, 6.5f) },
            { "JotunnShaman_TW", new SeatCalibration(4.2f, -0.3f, 6.5f) },
            { "ArcticSerpent_TW", new SeatCalibration(1.5f, -0.5f, 5.0f) },
            { "ArcticBat_TW", new SeatCalibration(1.0f, -0.15f, 3.5f) },
            { "SurtrHound_TW", new SeatCalibration(1.25f, -0.15f, 4.5f) },
            { "SurtrImp_TW", new SeatCalibration(1.0f, -0.1f, 3.5f) },
            { "SurtrLegionnaire_TW", new SeatCalibration(2.2f, -0.2f, 4.5f) },
            { "SurtrDrake_TW", new SeatCalibration(2.1f, -0.3f, 4.8f) },
            { "FireFenring_TW", new SeatCalibration(1.85f, -0.2f, 4.5f) },
            { "SurtrBrute_TW", new SeatCalibration(2.8f, -0.25f, 5.0f) },
            { "SurtrSeer_TW", new SeatCalibration(2.4f, -0.2f, 4.8f) },
            { "SurtrWarbringer_TW", new SeatCalibration(3.1f, -0.25f, 5.5f) },
            { "SurtrBones_TW", new SeatCalibration(1.3f, -0.15f, 4.5f) },
            { "BossBrutalis_TW", new SeatCalibration(4.5f, -0.35f, 7.5f) },
            { "BossGorr_TW", new SeatCalibration(5.2f, -0.4f, 8.5f) },
            { "BossSythrak_TW", new SeatCalibration(4.8f, -0.8f, 8.0f) },
            { "BossStormHerald_TW", new SeatCalibration(4.6f, -0.7f, 8.0f) }
        };

        /// <summary>
        /// Holds the stable hash codes of the roster names, because Supported and Observes receive
        /// an int prefab rather than a name.
        /// </summary>
        private static readonly HashSet<int> MonstrumPrefabs = new HashSet<int>();
        /// <summary>
        /// Runs before the class is first used, so the set is filled before IsMonstrum or any patch
        /// reads it.
        /// </summary>
        static MonstrumTaming()
        {
            foreach (var kvp in SeatOffsets)
            {
                MonstrumPrefabs.Add(kvp.Key.GetStableHashCode());
            }
        }

        /// <summary>
        /// Expects the same stable hash of the prefab name that the static constructor stored. Any
        /// other int returns false.
        /// </summary>
        public static bool IsMonstrum(int prefab)
        {
            return MonstrumPrefabs.Contains(prefab);
        }

        /// <summary>
        /// The types are resolved with throwOnError set to true, so a missing type raises an
        /// exception here. A missing method only makes AccessTools return null, and then just that
        /// patch is skipped.
        /// </summary>
        public static void Install(Harmony h, Assembly core, Assembly soldaVia)
        {
            var TameableType = core.GetType("TameMate.TamingRequirements", true);
            var StatusType = core.GetType("TameMate.UniversalTamingEngine", true);
            var QuadrupedType = soldaVia.GetType("TameMate.SoldaVia.QuadrupedControls0737", true);
            var MountType = soldaVia.GetType("TameMate.SoldaVia.BjornMount0739", true);

            // The argument types must match the target exactly, including the by-ref string.
            // CheckBossConquestPrefix binds c and failReason by name, so the target's parameters
            // must carry those names.
            var requirementsMethod = AccessTools.Method(TameableType, "CheckBossConquest", new Type[] { typeof(Player), typeof(Character), typeof(string), typeof(string), typeof(string).MakeByRefType() });
            // AssignDietPrefix binds through __0 and __1, which Harmony maps by position, so it
            // does not depend on the target's parameter names.
            var dietMethod = AccessTools.Method(StatusType, "AssignDiet", new Type[] { typeof(MonsterAI), typeof(string) });
            var supportedMethod = AccessTools.Method(QuadrupedType, "Supported", new Type[] { typeof(int) });
            var observesMethod = AccessTools.Method(MountType, "Observes", new Type[] { typeof(int) });
            var adjustSeatMethod = AccessTools.Method(MountType, "AdjustSeat", new Type[] { typeof(Tameable), typeof(Character) });
            var guideMethod = AccessTools.Method(typeof(GlobalBalance), "AppendGuide", new Type[] { typeof(string) });

            if (requirementsMethod != null)
                h.Patch(requirementsMethod, prefix: new HarmonyMethod(typeof(MonstrumTaming), "CheckBossConquestPrefix"));
            if (dietMethod != null)
                h.Patch(dietMethod, prefix: new HarmonyMethod(typeof(MonstrumTaming), "AssignDietPrefix"));
            if (supportedMethod != null)
                h.Patch(supportedMethod, postfix: new HarmonyMethod(typeof(MonstrumTaming), "SupportedPostfix"));
            if (observesMethod != null)
                h.Patch(observesMethod, postfix: new HarmonyMethod(typeof(MonstrumTaming), "ObservesPostfix"));
            if (adjustSeatMethod != null)
                h.Patch(adjustSeatMethod, postfix: new HarmonyMethod(typeof(MonstrumTaming), "AdjustSeatPostfix"));
            if (guideMethod != null)
                h.Patch(guideMethod, postfix: new HarmonyMethod(typeof(MonstrumTaming), "GuidePostfix"));
            // Assigned even when some patches were skipped, so the requirement overrides still
            // apply in that case.
            TamingRules0740.CustomRequirementsHook = ApplyRequirements;
        }

        /// <summary>
        /// When the prefab name matches a case, all six values are overwritten and the method
        /// returns true. Otherwise the refs are left untouched and it returns false. Every
        /// SeatOffsets key has a case here, but this switch compares with case, unlike the
        /// dictionary. Example: "FireFenring_TW" and "FrostFenring_TW" share one case and both get
        /// level 82, strength 35, agility 45 and zero for the other attributes.
        /// </summary>
        public static bool ApplyRequirements(Character c, ref int level, ref int strength, ref int agility, ref int intellect, ref int body, ref int vigour)
        {
            // Unity's bool conversion treats a destroyed object as missing as well as null.
            if (!c) return false;
            string name = Utils.GetPrefabName(c.gameObject);

            switch (name)
            {
                case "BossGorr_TW":
                    level = 95; strength = 65; agility = 35; intellect = 30; body = 60; vigour = 50; return true;
                case "BossStormHerald_TW":
                    level = 95; strength = 35; agility = 60; intellect = 65; body = 40; vigour = 55; return true;
                case "BossBrutalis_TW":
                    level = 88; strength = 60; agility = 30; intellect = 35; body = 55; vigour = 45; return true;
                case "BossSythrak_TW":
                    level = 88; strength = 55; agility = 50; intellect = 45; body = 40; vigour = 45; return true;
                case "ArcticMammoth_TW":
                    level = 85; strength = 50; agility = 0; intellect = 0; body = 45; vigour = 0; return true;
                case "ArcticGolem_TW":
                    level = 85; strength = 52; agility = 0; intellect = 0; body = 50; vigour = 0; return true;
                case "JotunnJuggernaut_TW":
                    level = 88; strength = 55; agility = 0; intellect = 0; body = 48; vigour = 0; return true;
                case "JotunnBrute_TW":
                    level = 86; strength = 52; agility = 0; intellect = 0; body = 45; vigour = 0; return true;
                case "JotunnBladefist_TW":
                    level = 86; strength = 50; agility = 45; intellect = 0; body = 0; vigour = 0; return true;
                case "JotunnShaman_TW":
                    level = 86; strength = 0; agility = 0; intellect = 55; body = 0; vigour = 45; return true;
                case "SurtrWarbringer_TW":
                    level = 88; strength = 52; agility = 0; intellect = 0; body = 46; vigour = 0; return true;
                case "SurtrSeer_TW":
                    level = 86; strength = 0; agility = 0; intellect = 52; body = 0; vigour = 44; return true;
                case "SurtrBrute_TW":
                    level = 84; strength = 48; agility = 0; intellect = 0; body = 44; vigour = 0; return true;
                case "SurtrLegionnaire_TW":
                    level = 80; strength = 42; agility = 0; intellect = 0; body = 40; vigour = 0; return true;
                case "SurtrDrake_TW":
                    level = 82; strength = 0; agility = 45; intellect = 38; body = 0; vigour = 0; return true;
                case "FireFenring_TW":
                case "FrostFenring_TW":
                    level = 82; strength = 35; agility = 45; intellect = 0; body = 0; vigour = 0; return true;
                case "StormFenring_TW":
                    level = 85; strength = 0; agility = 48; intellect = 40; body = 0; vigour = 0; return true;
                case "StormCultist_TW":
                    level = 84; strength = 0; agility = 0; intellect = 50; body = 0; vigour = 40; return true;
                case "DaggerFang_TW":
                    level = 82; strength = 40; agility = 46; intellect = 0; body = 0; vigour = 0; return true;
                case "ArcticBear_TW":
                    level = 75; strength = 42; agility = 0; intellect = 0; body = 38; vigour = 0; return true;
                case "ArcticBearCub_TW":
                    level = 75; strength = 30; agility = 0; intellect = 0; body = 25; vigour = 0; return true;
                case "JotunnWolf_TW":
                    level = 78; strength = 36; agility = 42; intellect = 0; body = 0; vigour = 0; return true;
                case "StormWolf_TW":
                    level = 80; strength = 0; agility = 45; intellect = 35; body = 0; vigour = 0; return true;
                case "ArcticWolf_TW":
                    level = 72; strength = 0; agility = 38; intellect = 0; body = 0; vigour = 0; return true;
                case "ArcticWolfCub_TW":
                    level = 72; strength = 0; agility = 25; intellect = 0; body = 0; vigour = 0; return true;
                case "SurtrHound_TW":
                    level = 75; strength = 34; agility = 40; intellect = 0; body = 0; vigour = 0; return true;
                case "SurtrImp_TW":
                    level = 70; strength = 0; agility = 35; intellect = 35; body = 0; vigour = 0; return true;
                case "SurtrBones_TW":
                    level = 72; strength = 36; agility = 0; intellect = 0; body = 0; vigour = 36; return true;
                case "ArcticSerpent_TW":
                    level = 80; strength = 46; agility = 42; intellect = 0; body = 0; vigour = 0; return true;
                case "ArcticBat_TW":
                    level = 65; strength = 0; agility = 36; intellect = 0; body = 0; vigour = 0; return true;
            }

            return false;
        }

        /// <summary>
        /// Returning false skips the original method and uses __result instead. Returning true lets
        /// the original run. Names outside the four boss cases pass through unchanged. Gorr and
        /// Storm Herald need the defeated_fader key. Brutalis and Sythrak need defeated_dragon, or
        /// defeated_fader as a fallback. Example: Sythrak with defeated_dragon unset and
        /// defeated_fader set counts as defeated and is allowed.
        /// </summary>
        public static bool CheckBossConquestPrefix(Character c, ref string failReason, ref bool __result)
        {
            if (!c) return true;

            string name = Utils.GetPrefabName(c.gameObject);
            string bossKey = null;
            string trophyPrefab = null;
            switch (name)
            {
                case "BossGorr_TW": bossKey = "defeated_fader"; trophyPrefab = "TrophyGorr_TW"; break;
                case "BossStormHerald_TW": bossKey = "defeated_fader"; trophyPrefab = "TrophyStormHerald_TW"; break;
                case "BossBrutalis_TW": bossKey = "defeated_dragon"; trophyPrefab = "TrophyBrutalis_TW"; break;
                case "BossSythrak_TW": bossKey = "defeated_dragon"; trophyPrefab = "TrophySythrak_TW"; break;
                default:
                    return true;
            }

            // With no ZoneSystem instance the global keys cannot be read, so the check is treated
            // as passed.
            if (ZoneSystem.instance == null)
            {
                failReason = null;
                __result = true;
                return false;
            }

            bool defeated = ZoneSystem.instance.GetGlobalKey(bossKey);
            if (!defeated && (name == "BossBrutalis_TW" || name == "BossSythrak_TW"))
            {
                defeated = ZoneSystem.instance.GetGlobalKey("defeated_fader");
            }

            // The trophy alternative reads the local player's inventory, not the Player passed to
            // the original, because this prefix does not take that parameter.
            bool hasTrophy = false;
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer != null && localPlayer.GetInventory() != null && !string.IsNullOrEmpty(trophyPrefab))
            {
                hasTrophy = RevisionRuntime.HasInventoryPrefab(localPlayer.GetInventory(), trophyPrefab, false);
            }

            // Either condition is enough: a recorded defeat or a trophy in the inventory.
            if (defeated || hasTrophy)
            {
                failReason = null;
                __result = true;
                return false;
            }

            // The message goes through ModLanguage.Text with color markup, then the creature's
            // hover name is added. The original is still skipped, so this result stands.
            failReason = ModLanguage.Text("<color=#FF5555>Voluntad inquebrantable:</color> Debes derrotar al jefe de este reino antes de poder someter el espíritu de ") + c.GetHoverName() + ".";
            __result = false;
            return false;
        }

        /// <summary>
        /// Rewrites the second argument before the original runs. It matches lowercase substrings,
        /// and the first matching branch wins. Example: "SurtrBones_TW" becomes "undead" only
        /// because that branch comes before the broader "surtr" test, which would give "fire".
        /// "JotunnShaman_TW" reaches "seeker" because the giant list does not include shaman.
        /// "StormFenring_TW" and "JotunnWolf_TW" match no branch and keep their value.
        /// </summary>
        public static void AssignDietPrefix(MonsterAI __0, ref string __1)
        {
            // Null or empty input returns at once and the value passes through unchanged.
            if (string.IsNullOrEmpty(__1)) return;
            string name = __1.ToLowerInvariant();

            if (name.Contains("surtrbones"))
            {
                __1 = "undead";
            }
            else if (name.Contains("surtr") || name.Contains("firefenring"))
            {
                __1 = "fire";
            }
            else if (name.Contains("mammoth"))
            {
                __1 = "deer";
            }
            else if (name.Contains("gorr") || name.Contains("jotunnbrute") || name.Contains("jotunnbladefist") || name.Contains("jotunnjuggernaut"))
            {
                __1 = "giant";
            }
            else if (name.Contains("stormherald") || name.Contains("cultist") || name.Contains("shaman"))
            {
                __1 = "seeker";
            }
            else if (name.Contains("daggerfang") || name.Contains("bat"))
            {
                // Any name containing "bat" lands here, not just the listed bat prefab.
                __1 = "wolf";
            }
        }

        /// <summary>
        /// Can only turn false into true. A true result from the original is never reversed.
        /// </summary>
        public static void SupportedPostfix(int prefab, ref bool __result)
        {
            if (__result) return;
            if (IsMonstrum(prefab)) __result = true;
        }

        /// <summary>
        /// Uses the same rule as SupportedPostfix, so the mount code observes every roster prefab
        /// in addition to whatever the original accepts.
        /// </summary>
        public static void ObservesPostfix(int prefab, ref bool __result)
        {
            if (__result) return;
            if (IsMonstrum(prefab)) __result = true;
        }

        /// <summary>
        /// Runs after the original's own seat adjustment and overwrites it only for roster prefabs.
        /// Other creatures keep whatever the original set.
        /// </summary>
        public static void AdjustSeatPostfix(Tameable tame, Character c)
        {
            // Needs a saddle component as well as live objects. A tame without a saddle is left
            // alone.
            if (!tame || !tame.m_saddle || !c) return;
            string name = Utils.GetPrefabName(c.gameObject);
            if (SeatOffsets.TryGetValue(name, out SeatCalibration cal))
            {
                // X is forced to 0 so the seat stays centred on the creature's spine.
                tame.m_saddle.transform.localPosition = new Vector3(0f, cal.Y, cal.Z);
                // The attach point is reset only when it is a separate transform. If it were the
                // saddle transform itself, zeroing it would undo the position just set.
                if (tame.m_saddle.m_attachPoint != null && tame.m_saddle.m_attachPoint != tame.m_saddle.transform)
                {
                    tame.m_saddle.m_attachPoint.localPosition = Vector3.zero;
                }
                tame.m_saddle.m_maxUseRange = cal.Reach;
                // The rider is placed 0.5 up and behind by 40% of the reach. Example:
                // ArcticMammoth_TW with reach 6.5 gives (0, 0.5, -2.6). BossGorr_TW with 8.5 gives
                // (0, 0.5, -3.4).
                tame.m_saddle.m_detachOffset = new Vector3(0f, 0.5f, -cal.Reach * 0.4f);
            }
        }

        /// <summary>
        /// Appends one localized paragraph to each AppendGuide result. ModLanguage.IsEnglish picks
        /// between the English and Spanish text.
        /// </summary>
        public static void GuidePostfix(ref string __result)
        {
            __result += ModLanguage.IsEnglish ? "\n\n<b>Monstrum Fire and Ice (0.7.41)</b>\nAll 24 creatures and 4 bosses (Brutalis, Gorr, Sythrak, Storm Herald) are tameable and mountable. Mounts feature calibrated virtual saddles, rider collision guarding, and direct quadruped steering. Ashlands and Deep North bosses require conquering the realm's apex guardian (Fader/Moder) or presenting their conquest trophy."
                                            : "\n\n<b>Monstrum Fire and Ice (0.7.41)</b>\nLas 24 criaturas y 4 jefes (Brutalis, Gorr, Sythrak, Storm Herald) son domesticables y montables. Las monturas cuentan con montura virtual calibrada, protección contra colisiones de jinete y control de marcha cuadrúpedo directo. Los jefes de Ashlands y Deep North requieren la derrota del guardián del reino (Fader/Moder) o presentar su trofeo de conquista.";
        }
    }
}

/*
 * Stops TameMate's automatic companion teleports while a Teleport interaction is running or when a
 * height above 1500 is involved, and tells the player why. A thread-static flag is raised for the
 * duration of Teleport.Interact. Prefixes on the core transit and recovery methods, both resolved
 * by name, consult DungeonTravelPolicy and skip the original when it blocks. A queued transit
 * coroutine is wrapped so it stops if a block appears while it waits. Two more postfixes rewrite
 * one advice text and put the same explanation before guidebook chapter 2.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TameMate.SoldaVia {
    internal static class DungeonTravelCompatibility {
        private static readonly int ActiveKey = "tm_command_active".GetStableHashCode();
        private static readonly int OrderKey = "tm_order".GetStableHashCode();
        /// <summary>
        /// True only between the Teleport.Interact prefix and its finalizer. ThreadStatic gives
        /// each thread its own value.
        /// </summary>
        [ThreadStatic] internal static bool DungeonInteraction;
        /// <summary>
        /// Resolves a core method from a type name in the TameMate namespace plus a method name.
        /// </summary>
        internal static MethodBase Core(string type, string method) {
            return AccessTools.Method(AccessTools.TypeByName("TameMate." + type), method);
        }
        /// <summary>
        /// A creature counts as staying when it is tamed, has valid data, has its active-command
        /// flag set and has order 0. Recovery is then blocked.
        /// </summary>
        internal static bool Staying(Character c) {
            if (c == null || !c.IsTamed()) return false;
            ZNetView view = c.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            ZDO data = view.GetZDO();
            return data != null && data.GetInt(ActiveKey, 0) != 0 &&
                   data.GetInt(OrderKey, 0) == 0;
        }
        internal static string Advice() {
            return ModLanguage.IsEnglish ?
                "Companions no longer teleport automatically into or out of dungeons. Use Stay outside: they keep their saved position until you give another order. Regroup remains an explicit manual rescue. Ordinary surface portal travel keeps its existing behavior. See F11." :
                "Las domas ya no se teletransportan automáticamente al entrar o salir de mazmorras. Usa Quédate afuera: conservan su punto hasta que des otra orden. Reunir sigue siendo un rescate manual explícito. Los portales normales de superficie conservan su funcionamiento. Consulta F11.";
        }
        /// <summary>
        /// Checks the block before each step, so the original is never advanced once a check
        /// blocks; a null player also ends it. Both heights passed are the player's current y. The
        /// finally block disposes the original however iteration ends.
        /// </summary>
        internal static IEnumerator GuardQueued(IEnumerator original, Player player) {
            try {
                while (player != null && !DungeonTravelPolicy.BlockTransit(player.transform.position.y,
                    player.transform.position.y, DungeonInteraction)) {
                    if (!original.MoveNext()) yield break;
                    yield return original.Current;
                }
            } finally {
                IDisposable disposable = original as IDisposable;
                if (disposable != null) disposable.Dispose();
            }
        }
    }

    [HarmonyPatch(typeof(Teleport), "Interact")]
    internal static class DungeonInteractionContext {
        /// <summary>
        /// Priority 800 runs this before default-priority prefixes. The previous flag is kept in
        /// __state so that nested calls can restore it.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(800)]
        internal static void Prefix(Humanoid character, bool hold, out bool __state) {
            __state = DungeonTravelCompatibility.DungeonInteraction;
            DungeonTravelCompatibility.DungeonInteraction = true;
            // Advice is queued only for the local player, and only when hold is false.
            if (!hold && character is Player && character == Player.m_localPlayer)
                AdviceFeature.Queue("tamemate_dungeon_wait_0732",
                    ModLanguage.IsEnglish ? "Waiting outside" : "Esperar afuera",
                    DungeonTravelCompatibility.Advice(), "tamemate_guide");
        }
        /// <summary>
        /// A finalizer runs even when Interact throws, so the flag is put back in every case.
        /// </summary>
        [HarmonyFinalizer]
        internal static void Finalizer(bool __state) { DungeonTravelCompatibility.DungeonInteraction = __state; }
    }

    [HarmonyPatch]
    internal static class DungeonAutomaticTransitGate {
        [HarmonyTargetMethod]
        private static MethodBase TargetMethod() {
            return DungeonTravelCompatibility.Core("CompanionTeleport", "TransitCompanions");
        }
        [HarmonyPrefix]
        internal static bool Prefix(Player player, Vector3 targetPos, Vector3? customOrigin) {
            // Returning false skips the core transit, and a null player skips it too. The origin
            // defaults to the player's position. For example, origin y 30 to target y 4000 is
            // blocked, while 30 to 80 passes unless the flag is set.
            if (player == null) return false;
            Vector3 origin = customOrigin ?? player.transform.position;
            return !DungeonTravelPolicy.BlockTransit(origin.y, targetPos.y,
                DungeonTravelCompatibility.DungeonInteraction);
        }
    }
    [HarmonyPatch]
    internal static class DungeonAutomaticRecoveryGate {
        [HarmonyTargetMethod]
        private static MethodBase TargetMethod() {
            return DungeonTravelCompatibility.Core("CompanionMotor", "TeleportToOwner");
        }
        [HarmonyPrefix]
        internal static bool Prefix(Character ___character, Player owner) {
            // ___character is the core motor's private field, injected by Harmony. Recovery is
            // skipped for staying companions or when either height exceeds 1500; the interaction
            // flag is not consulted.
            if (___character == null || owner == null) return false;
            return !DungeonTravelPolicy.BlockRecovery(___character.transform.position.y,
                owner.transform.position.y, DungeonTravelCompatibility.Staying(___character));
        }
    }
    [HarmonyPatch]
    internal static class DungeonQueuedTransitGate {
        [HarmonyTargetMethod]
        private static MethodBase TargetMethod() {
            return DungeonTravelCompatibility.Core("CompanionTeleport", "WaitForAreaAndTransit");
        }
        [HarmonyPostfix]
        private static void Postfix(Player player, ref IEnumerator __result) {
            // Wraps the result rather than blocking, because the queued transit runs as a
            // coroutine after this method returns.
            if (__result != null) __result = DungeonTravelCompatibility.GuardQueued(__result, player);
        }
    }

    [HarmonyPatch(typeof(AdvicePolicy), "Text")]
    internal static class DungeonAdviceCorrection {
        [HarmonyPostfix]
        private static void Postfix(string key, ref string __result) {
            // Only this key is rewritten. The Spanish line passes through ModLanguage.Text before
            // the shared advice is appended.
            if (key != "tamemate_dungeon_rescue") return;
            __result = (ModLanguage.IsEnglish ?
                "In case you're as forgetful as Brisa, I'm here to teach you!" :
                ModLanguage.Text("Por si eres como la Brisa toda olvidadisa aqui estoy yo para ensarte!"))
                + "\n\n" + DungeonTravelCompatibility.Advice();
        }
    }
    [HarmonyPatch]
    internal static class DungeonGuideCorrection {
        private static readonly string[] Bases = new string[2], Results = new string[2];
        [HarmonyTargetMethod]
        private static MethodBase TargetMethod() {
            return DungeonTravelCompatibility.Core("TameMateGuidebook", "GetChapterSpanish");
        }
        [HarmonyPostfix]
        private static void Postfix(int chapter, ref string content) {
            // Only a non-null chapter 2 is changed.
            if (chapter != 2 || content == null) return;
            int language = ModLanguage.IsEnglish ? 1 : 0;
            // A reference-equal base reuses the stored result. Any other string is rebuilt with
            // the advice placed before the chapter text, and then recached.
            if (ReferenceEquals(content, Bases[language])) { content = Results[language]; return; }
            Bases[language] = content;
            content = DungeonTravelCompatibility.Advice() + "\n\n" + content;
            Results[language] = content;
        }
    }
    internal static class DungeonTravelPolicy {
        /// <summary>
        /// Blocks when the flag is set or either height exceeds 1500. Exactly 1500 still passes.
        /// </summary>
        internal static bool BlockTransit(float originY, float targetY, bool dungeonInteraction) {
            return dungeonInteraction || originY > 1500f || targetY > 1500f;
        }
        /// <summary>
        /// Recovery adds the stay state and always passes false for the interaction flag.
        /// </summary>
        internal static bool BlockRecovery(float creatureY, float ownerY, bool stay) {
            return stay || BlockTransit(creatureY, ownerY, false);
        }
    }
}

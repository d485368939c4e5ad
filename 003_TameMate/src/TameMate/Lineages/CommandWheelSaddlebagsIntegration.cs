using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace TameMate.Lineages {
    /// <summary>
    /// CompanionSaddlebagsSync.Open refuses every open that does not come through OpenAuthorized.
    /// The core opens the bags only from its Shift+E interact prefix (TameMate.TameInteractPatch),
    /// so that call site is rewritten to go through OpenAuthorized. The core wheel has no bags
    /// entry, so none is added here.
    /// </summary>
    public static class CommandWheelSaddlebagsIntegration {
        private static MethodInfo s_coreOpen;
        private static bool s_installed = false;

        public static void Install(Harmony harmony, Assembly core) {
            if (s_installed) return;
            if (harmony == null || core == null) throw new ArgumentNullException(harmony == null ? "harmony" : "core");
            Type bagsType = core.GetType("TameMate.CompanionSaddlebags");
            Type interactType = core.GetType("TameMate.TameInteractPatch");
            s_coreOpen = bagsType != null ? AccessTools.Method(bagsType, "Open", new Type[] { typeof(Player), typeof(Character) }) : null;
            MethodInfo interactPrefix = interactType != null ? AccessTools.Method(interactType, "Prefix") : null;
            if (s_coreOpen == null || interactPrefix == null)
                throw new MissingMethodException("TameMate.CompanionSaddlebags.Open(Player, Character) or TameMate.TameInteractPatch.Prefix not found.");
            // The transpiler throws when the call is missing, so harmony.Patch fails and nothing is kept.
            harmony.Patch(interactPrefix, transpiler: new HarmonyMethod(AccessTools.Method(typeof(CommandWheelSaddlebagsIntegration), nameof(InteractTranspiler))));
            s_installed = true;
            CompanionSaddlebagsSync.LogDiagnostic("[Sync] Shift+E saddlebag open routed through OpenAuthorized.");
        }

        private static IEnumerable<CodeInstruction> InteractTranspiler(IEnumerable<CodeInstruction> instructions) {
            MethodInfo authorized = AccessTools.Method(typeof(CommandWheelSaddlebagsIntegration), nameof(OpenFromInteract));
            List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
            int sites = 0;
            foreach (CodeInstruction code in codes) {
                if (code.Calls(s_coreOpen)) { code.operand = authorized; sites++; }
            }
            if (sites == 0) throw new NotSupportedException("CompanionSaddlebags.Open call not found in TameInteractPatch.Prefix.");
            return codes;
        }

        /// <summary>
        /// Takes the place of the core call. The saddlebags tip is a postfix on the core Open, which
        /// no longer runs on this path, so it is given the result here.
        /// </summary>
        public static bool OpenFromInteract(Player player, Character c) {
            bool opened = CompanionSaddlebagsSync.OpenAuthorized(player, c);
            ContextualAdviceEngine.Saddlebag_Open_Postfix(player, c, opened);
            return opened;
        }
    }
}

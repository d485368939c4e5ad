/*
 * Routes mod guidance through Valheim's Raven tutorial bird, and restyles the bird when it carries
 * that guidance. Event helpers such as OnCreatureTamed or OnBossDefeated build localized headings
 * and bodies and pass them, with a fixed key, to AdviceFeature.Queue. Harmony patches on Raven
 * treat any text whose key starts with "tamemate" specially: Spawn and CheckSpawn switch the
 * global tutorial flag on for the duration of the call so such texts can appear with tutorials
 * disabled, Spawn tints the bird gold, GetHoverName renames it, and Talk marks the text as seen.
 * Private Raven members are reached through reflection handles resolved once when the type loads.
 * Two further patches open the guidebook item and free the cursor while the guidebook or command
 * wheel is open.
 */
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TameMate {
    /// <summary>
    /// Native Valheim tutorial bird adapter.
    /// </summary>
    internal static class TameMateRavenAdvice {
        /// <summary>
        /// Base tint written to every material of a bird carrying mod advice, both through
        /// mat.color and through the _Color property when the shader has one.
        /// </summary>
        private static readonly Color GoldenFeathers = new Color(1.0f, 0.84f, 0.22f, 1f);
        /// <summary>
        /// Tint used for the aura light and the exclamation marker; the emission colour uses this
        /// value scaled by 1.6, so its channels can exceed 1 for a brighter glow.
        /// </summary>
        private static readonly Color GoldenGlow = new Color(1.0f, 0.78f, 0.15f, 1f);
        private static readonly HashSet<string> DispatchedAdvices = new HashSet<string>();

        // Raven private fields/methods.
        private static readonly FieldInfo CurrentTextField = AccessTools.Field(typeof(Raven), "m_currentText");
        /// <summary>
        /// Reflection handles for private Raven members, resolved once when the class loads; the
        /// helpers below check them for null or use ?. so a member the game lacks makes them return
        /// a default rather than throw.
        /// </summary>
        private static readonly FieldInfo InstanceField = AccessTools.Field(typeof(Raven), "m_instance");
        private static readonly FieldInfo TempTextsField = AccessTools.Field(typeof(Raven), "m_tempTexts");
        private static readonly MethodInfo CheckSpawnMethod = AccessTools.Method(typeof(Raven), "CheckSpawn");
        private static readonly FieldInfo HasTalkedField = AccessTools.Field(typeof(Raven), "m_hasTalked");
        private static readonly MethodInfo FlyAwayMethod = AccessTools.Method(typeof(Raven), "FlyAway", new[] { typeof(bool) });

        /// <summary>
        /// Reads the private m_hasTalked flag, reporting false when there is no bird or the field
        /// could not be resolved.
        /// </summary>
        internal static bool GetHasTalked(Raven raven) {
            if (raven == null || HasTalkedField == null) return false;
            return (bool)HasTalkedField.GetValue(raven);
        }

        /// <summary>
        /// Writes m_hasTalked; the Talk patch sets it to true after the bird delivers a mod text.
        /// </summary>
        internal static void SetHasTalked(Raven raven, bool value) {
            if (raven == null || HasTalkedField == null) return;
            HasTalkedField.SetValue(raven, value);
        }

        /// <summary>
        /// Calls the private FlyAway with true; any exception from the reflected call is swallowed,
        /// so a failed dismissal leaves the bird in place without an error.
        /// </summary>
        internal static void DismissRaven(Raven raven) {
            if (raven == null) return;
            try { FlyAwayMethod?.Invoke(raven, new object[] { true }); }
            catch { }
        }

        /// <summary>
        /// Returns the key of the text the bird is currently showing, read from m_currentText and
        /// then its m_key field, or null when there is no bird or no current text. The spawn,
        /// hover-name and Talk patches all decide through this key.
        /// </summary>
        internal static string GetCurrentTextKey(Raven raven) {
            if (raven == null) return null;
            object rt = CurrentTextField?.GetValue(raven);
            if (rt == null) return null;
            return Traverse.Create(rt).Field("m_key").GetValue<string>();
        }

        /// <summary>
        /// Scans the bird's queued m_tempTexts and returns true on the first entry whose key starts
        /// with "tamemate", skipping null entries and empty keys; an unreadable or non-enumerable
        /// field gives false.
        /// </summary>
        internal static bool HasPendingAdvice(Raven raven) {
            if (raven == null) return false;
            IEnumerable texts = TempTextsField?.GetValue(raven) as IEnumerable;
            if (texts == null) return false;
            foreach (var text in texts) {
                if (text == null) continue;
                string key = Traverse.Create(text).Field("m_key").GetValue<string>();
                if (!string.IsNullOrEmpty(key) && key.StartsWith("tamemate")) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Single entry point for every piece of advice in this class; each caller supplies a fixed
        /// key, such as "tamemate_first_tame", and the label defaults to "tamemate_guide".
        /// </summary>
        public static void TriggerAdvice(string key, string topic, string text, string label = "tamemate_guide") {
            TameMate.SoldaVia.AdviceFeature.Queue(key, topic, text, label);
        }

        /// <summary>
        /// Queues the passive help first and then the welcome advice, so both reach the queue in
        /// that order.
        /// </summary>
        public static void TriggerWelcomeAdvice() {
            TameMate.SoldaVia.PassiveGuide.QueueHelp();
            TriggerAdvice(
                "tamemate_welcome",
                TameMate.SoldaVia.ModLanguage.Text("<color=#FFD700>⚔ TameMate 0.7.45 · Guía Nórdica</color>"),
                TameMate.SoldaVia.ModLanguage.Text("¡Saludos, noble guerrero! Has despertado bajo el manto de Odín con el don de vincularte con las bestias del décimo mundo.\n\n"
                    + "• Pulsa <color=#55FF88>[F11]</color> en cualquier momento para ajustar la <color=#FFD700>Dificultad Global</color> (Fácil, Normal, Difícil, Supreme) y consultar el Códice completo.\n"
                    + "• Apunta a cualquier bestia para ver si la doma está desbloqueada o someterla bajando su vida al umbral del preset.\n"
                    + "• Rueda <color=#55FF88>[U]</color>: tus compañeros en postura <color=#55FF88>Defensiva</color> escoltan en cuña sin estorbar y solo atacan si tú o ellos son agredidos, o si tú golpeas a un enemigo.\n\n"
                    + "• Consagra pasivas con trofeos: consulta Jefes en F11. El trofeo oceánico se usa desde inventario. Los consejos de Hugin quedan pendientes hasta poder hablar contigo."),
                "tamemate_guide"
            );
        }

        /// <summary>
        /// The Unity bool conversion on player and c also rejects destroyed objects, not only null
        /// references.
        /// </summary>
        public static void OnCreatureTamed(Player player, Character c) {
            if (!player || !c) return;
            TriggerAdvice(
                "tamemate_first_tame",
                TameMate.SoldaVia.ModLanguage.Text("<color=#FFD700>🐺 Vínculo Forjado · Comandos y Manada</color>"),
                TameMate.SoldaVia.ModLanguage.Text("¡Has domesticado a <color=#FFD700>") + c.GetHoverName() + TameMate.SoldaVia.ModLanguage.Text("</color>!\n\n"
                    + "• Apunta a tu compañero y pulsa <color=#55FF88>[U]</color> para abrir la <color=#FFD700>Rueda Rúnica de Órdenes</color>.\n"
                    + "• En postura <color=#55FF88>Defensiva</color>, tus bestias escoltan en formación de cuña detrás de ti respetando tu espacio personal, no persiguen enemigos por proximidad y defenderán ferozmente a la manada cuando haya combate real.\n"
                    + "• Pulsa <color=#55FF88>[Mayús + E]</color> para abrir sus alforjas; los compañeros heridos se alimentarán y curarán solos desde su inventario."),
                "tamemate_guide"
            );
        }

        /// <summary>
        /// Boss creatures are excluded, so a boss fight never queues the combat-taming advice.
        /// </summary>
        public static void OnCombatDuelStarted(Player player, Character c) {
            if (!player || !c || c.IsBoss()) return;
            TriggerAdvice(
                "tamemate_duel_tame",
                TameMate.SoldaVia.ModLanguage.Text("<color=#FFD700>⚔ Doma por Combate · Prueba de Trofeos</color>"),
                TameMate.SoldaVia.ModLanguage.Text("¡Estás batiéndote en duelo con una bestia salvaje!\n\n"
                    + "• <color=#55FF88>Criaturas Fuertes</color> (Trolls, Lobos, Lox, Abominaciones): Para someter su espíritu en combate, debes <color=#FFD700>llevar en tu inventario el Trofeo de su especie</color> como prueba de supremacía y debilitarla por debajo del 35% de salud.\n"
                    + "• <color=#55FF88>Farmeo Limpio</color>: Si no portas su trofeo, las bestias lucharán a muerte para que puedas cazar cuero, carne y materiales sin domesticaciones indeseadas.\n"
                    + "• <color=#55FF88>Fauna Pequeña</color> (Jabalí, Nix, Ciervo): Se domestica pacíficamente con comida en el suelo o cofres (o a puño limpio)."),
                "tamemate_guide"
            );
        }

        public static void OnChestFeedingObserved(Character c) {
            if (!c) return;
            TriggerAdvice(
                "tamemate_chest_tame",
                TameMate.SoldaVia.ModLanguage.Text("<color=#FFD700>📦 Doma Autónoma por Cofres</color>"),
                TameMate.SoldaVia.ModLanguage.Text("¡Las bestias perciben el aroma de comida dentro de tus almacenes!\n\n"
                    + "• Si colocas cofres de madera en corrales o a campo abierto con comida adecuada (bayas, carne, setas, etc.), las criaturas hambrientas comerán de ellos directamente sin que tengas que tirar comida al suelo."),
                "tamemate_guide"
            );
        }

        /// <summary>
        /// PassiveGuide.OnBossDefeated is called before the null check, so it receives the boss
        /// even when the boss is null or destroyed; only the advice below depends on the check.
        /// </summary>
        public static void OnBossDefeated(Character boss) {
            TameMate.SoldaVia.PassiveGuide.OnBossDefeated(boss);
            if (!boss) return;
            TriggerAdvice(
                "tamemate_boss_trinity",
                TameMate.SoldaVia.ModLanguage.Text("<color=#FFD700>🗝\uFE0F La Trinidad de Jefes y Artefactos</color>"),
                TameMate.SoldaVia.ModLanguage.Text("隆Un gran jefe ha ca铆do! Consulta F11 para sus pasivas. Los artefactos de progresi贸n conservan ingredientes de Valheim y Monstrum, sin exigir trofeos de BiomeLords. Los se帽ores de BiomeLords no se pueden domesticar. El pico normal se fabrica con madera y cornamenta de Eikthyr y funciona con sus reglas nativas."),
                "tamemate_guide"
            );
        }

        public static void OnCompanionReanimatedAsUndead(Character victim, Character reanimated) {
            if (!victim || !reanimated) return;
            TriggerAdvice(
                "tamemate_undead_companion",
                TameMate.SoldaVia.ModLanguage.Text("<color=#FFD700>💀 Pacto de Ultratumba · Renacer No-Muerto</color>"),
                TameMate.SoldaVia.ModLanguage.Text("¡Tu compañero <color=#FFD700>") + victim.GetHoverName() + TameMate.SoldaVia.ModLanguage.Text("</color> ha renacido de entre los muertos!\n\n"
                    + "• Gracias a las artes oscuras de TameMate, tu compañero conserva el 100% de su lealtad, su nivel original y <color=#55FF88>todo el inventario de sus alforjas</color>.\n"
                    + "• Los No-Muertos poseen un <color=#55FF88>15% de robo de vida</color> por golpe e inmunidad total al veneno y a la escarcha."),
                "tamemate_guide"
            );
        }

        /// <summary>
        /// Only the player is checked; the advice body is the same however many companions were
        /// rescued.
        /// </summary>
        public static void OnDungeonTransitOrRescue(Player player, int rescuedCount) {
            if (!player) return;
            TriggerAdvice(
                "tamemate_dungeon_rescue",
                TameMate.SoldaVia.ModLanguage.Text("<color=#FFD700>🚪 Mazmorras y Rescate Antiatasco</color>"),
                TameMate.SoldaVia.ModLanguage.Text("¡Tus compañeros te acompañan a través de las profundidades de Midgard!\n\n"
                    + "• Al cruzar puertas de cuevas, criptas o cámaras, tus seguidores transitan contigo entre la superficie y el interior.\n"
                    + "• Si alguno se rezaga o queda atrapado dentro de una cueva, abre la Rueda Rúnica <color=#55FF88>[U]</color> y selecciona <color=#FFD700>'Reunir'</color> (o silba para reagrupar): el mod rescatará de inmediato a todos los compañeros rezagados teletransportándolos a tu lado."),
                "tamemate_guide"
            );
        }

        /// <summary>
        /// Takes no arguments and has no guard; each call queues the same key and texts.
        /// </summary>
        public static void TriggerWheelHotbarAdvice() {
            TriggerAdvice(
                "tamemate_wheel_hotbar",
                TameMate.SoldaVia.ModLanguage.Text("<color=#FFD700>☸ Rueda Rúnica [U] y Selección 1-8</color>"),
                TameMate.SoldaVia.ModLanguage.Text("¡Has desplegado la Rueda Rúnica de Órdenes!\n\n"
                    + "• Pulsa <color=#55FF88>[U]</color> para alternar la rueda. Mientras esté visible, puedes pulsar directamente las teclas del <color=#FFD700>1 al 8</color> para elegir tu orden al instante.\n"
                    + "• <color=#55FF88>Protección Total de Inventario</color>: TameMate aísla la barra rápida para que pulsar 1-8 nunca consuma tus pociones, comidas ni cambie tus armas por error mientras das órdenes."),
                "tamemate_guide"
            );
        }

        public static void TriggerPelroliaSynergyAdvice() {
            TriggerAdvice(
                "tamemate_pelrolia_synergy",
                TameMate.SoldaVia.ModLanguage.Text("<color=#FFD700>📦 Cofres y Alforjas Inteligentes [J / F9]</color>"),
                TameMate.SoldaVia.ModLanguage.Text("¡Sinergia de Base y Almacenamiento Activa!\n\n"
                    + "• Al pulsar <color=#55FF88>[J]</color> en tu base, no solo guardas tus objetos en los cofres organizados: ¡las <color=#FFD700>alforjas de todos tus compañeros que te siguen también se vacían automáticamente</color> en sus respectivos cofres!\n"
                    + "• La tecla <color=#55FF88>[U]</color> queda 100% limpia para tu Rueda Rúnica de Órdenes.\n"
                    + "• Si mueres y usas <color=#55FF88>[F9]</color> para regresar a tu cadáver, tus compañeros que luchaban contigo reciben <color=#FFD700>15s de invulnerabilidad divina</color> y son rescatados a tu lado."),
                "tamemate_guide"
            );
        }

        /// <summary>
        /// Restyles the bird only when its current text key starts with "tamemate", so ordinary
        /// tutorial ravens keep their look. Renderers are searched under m_visual, falling back to
        /// the bird's own GameObject, and inactive children are included.
        /// </summary>
        internal static void ApplyGoldenAppearance(Raven raven) {
            if (raven == null) return;
            string key = GetCurrentTextKey(raven);
            if (string.IsNullOrEmpty(key) || !key.StartsWith("tamemate")) return;

            GameObject visual = raven.m_visual ? raven.m_visual : raven.gameObject;
            foreach (var renderer in visual.GetComponentsInChildren<Renderer>(true)) {
                if (renderer == null) continue;
                // Reading renderer.materials gives this renderer its own material instances in
                // Unity, so the tint does not spread to shared materials used by other objects.
                var materials = renderer.materials;
                foreach (var mat in materials) {
                    if (mat == null) continue;
                    mat.color = GoldenFeathers;
                    if (mat.HasProperty("_Color")) mat.SetColor("_Color", GoldenFeathers);
                    // Emission is turned on only when the shader exposes _EmissionColor, by
                    // enabling the _EMISSION keyword before setting the colour.
                    if (mat.HasProperty("_EmissionColor")) {
                        mat.EnableKeyword("_EMISSION");
                        mat.SetColor("_EmissionColor", GoldenGlow * 1.6f);
                    }
                }
            }

            // Looking up the light by name keeps repeated calls on the same bird from stacking
            // extra lights; only the first call creates one.
            var existingLight = visual.transform.Find("TameMate_RavenAuraLight");
            if (existingLight == null) {
                GameObject lightObj = new GameObject("TameMate_RavenAuraLight");
                lightObj.transform.SetParent(visual.transform, false);
                // The point light sits 0.35 units above the visual's origin, with a 4-unit range
                // and intensity 2.
                lightObj.transform.localPosition = new Vector3(0f, 0.35f, 0f);
                Light point = lightObj.AddComponent<Light>();
                point.type = LightType.Point;
                point.color = GoldenGlow;
                point.range = 4.0f;
                point.intensity = 2.0f;
            }

            // The exclamation marker's renderers are tinted through r.material, which also makes
            // per-renderer copies.
            if (raven.m_exclamation != null) {
                foreach (var r in raven.m_exclamation.GetComponentsInChildren<Renderer>(true)) {
                    if (r != null && r.material != null) r.material.color = GoldenGlow;
                }
            }
        }
    }

    /// <summary>
    /// Lets mod texts spawn the bird even when the player has turned tutorials off, and applies the
    /// golden look after each spawn.
    /// </summary>
    [HarmonyPatch(typeof(Raven), "Spawn")]
    internal static class RavenGoldenSpawnPatch {
        /// <summary>
        /// Records whether Prefix switched the global tutorial flag on, so Postfix restores only a
        /// change this patch made; it is shared static state that relies on Prefix and Postfix
        /// running as a pair around one Spawn call.
        /// </summary>
        private static bool s_forcedSpawnTutorials = false;

        [HarmonyPrefix]
        private static void Prefix(Raven.RavenText text) {
            // For keys starting with "tamemate", m_alwaysSpawn is set on the text itself and the
            // global flag is forced on only if it was off. Example: with tutorials disabled, the
            // flag becomes true and s_forcedSpawnTutorials becomes true; with tutorials enabled,
            // neither changes.
            if (text != null && !string.IsNullOrEmpty(text.m_key) && text.m_key.StartsWith("tamemate")) {
                text.m_alwaysSpawn = true;
                if (!Raven.m_tutorialsEnabled) {
                    Raven.m_tutorialsEnabled = true;
                    s_forcedSpawnTutorials = true;
                }
            }
        }

        /// <summary>
        /// Harmony recognises this method as a postfix by its name. The flag is restored before the
        /// appearance is applied, and ApplyGoldenAppearance checks the key itself, so calling it
        /// after every spawn is harmless for other texts.
        /// </summary>
        private static void Postfix(Raven __instance) {
            if (s_forcedSpawnTutorials) {
                Raven.m_tutorialsEnabled = false;
                s_forcedSpawnTutorials = false;
            }
            if (__instance != null) TameMateRavenAdvice.ApplyGoldenAppearance(__instance);
        }
    }

    /// <summary>
    /// Replaces the bird's hover name with the localized guide title while its current text is a
    /// mod text; other texts keep the game's name.
    /// </summary>
    [HarmonyPatch(typeof(Raven), "GetHoverName")]
    internal static class RavenGoldenHoverNamePatch {
        private static void Postfix(Raven __instance, ref string __result) {
            if (__instance != null) {
                string key = TameMateRavenAdvice.GetCurrentTextKey(__instance);
                if (!string.IsNullOrEmpty(key) && key.StartsWith("tamemate")) {
                    __result = TameMate.SoldaVia.ModLanguage.Text("<color=#FFD700>Hugin · Guía TameMate</color>");
                }
            }
        }
    }

    /// <summary>
    /// Runs after any Tameable.Tame call and reports the taming for the local player, whoever the
    /// creature is; the event is skipped when the creature has no Character or there is no local
    /// player.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), "Tame")]
    internal static class TameableTameAdvicePatch {
        private static void Postfix(Tameable __instance) {
            if (__instance != null) {
                Character c = __instance.GetComponent<Character>();
                Player p = Player.m_localPlayer;
                if (c != null && p != null) TameMateRavenAdvice.OnCreatureTamed(p, c);
            }
        }
    }

    /// <summary>
    /// While a mod text is queued on the bird, CheckSpawn runs with the tutorial flag on, so the
    /// bird can appear for that text even when tutorials are disabled.
    /// </summary>
    [HarmonyPatch(typeof(Raven), "CheckSpawn")]
    internal static class RavenCheckSpawnOverridePatch {
        /// <summary>
        /// Same pairing rule as the Spawn patch: set only when Prefix forced the flag on, cleared
        /// by Postfix after restoring it.
        /// </summary>
        private static bool s_forcedTutorials = false;

        [HarmonyPrefix]
        private static void Prefix(Raven __instance) {
            // The queue is scanned only when tutorials are off; with tutorials on, CheckSpawn runs
            // without any change.
            if (!Raven.m_tutorialsEnabled && TameMateRavenAdvice.HasPendingAdvice(__instance)) {
                Raven.m_tutorialsEnabled = true;
                s_forcedTutorials = true;
            }
        }

        [HarmonyPostfix]
        private static void Postfix(Raven __instance) {
            if (s_forcedTutorials) {
                Raven.m_tutorialsEnabled = false;
                s_forcedTutorials = false;
            }
        }
    }

    /// <summary>
    /// After the bird talks, a mod text is marked as talked and recorded as a seen tutorial under
    /// its own key, so the game's seen-tutorial handling applies to it; other texts are left to the
    /// game.
    /// </summary>
    [HarmonyPatch(typeof(Raven), "Talk")]
    internal static class RavenTalkAdvicePatch {
        private static void Postfix(Raven __instance) {
            if (__instance == null) return;
            string key = TameMateRavenAdvice.GetCurrentTextKey(__instance);
            if (!string.IsNullOrEmpty(key) && key.StartsWith("tamemate")) {
                TameMateRavenAdvice.SetHasTalked(__instance, true);
                if (Player.m_localPlayer != null) Player.m_localPlayer.SetSeenTutorial(key);
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    internal static class GuidebookUsePatch {
        /// <summary>
        /// Using the item whose drop prefab is named "TM_TomeOfBeasts" toggles the guidebook for
        /// the local player; returning false makes Harmony skip the original UseItem, so the item
        /// is not used in the normal way. Every other use returns true and proceeds unchanged.
        /// </summary>
        private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui) {
            Player player = __instance as Player;
            if (player != null && player == Player.m_localPlayer && item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == "TM_TomeOfBeasts") {
                TameMateGuidebook.Toggle();
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Runs after the camera updates its mouse capture, so while the guidebook or command wheel is
    /// open the unlocked, visible cursor overrides whatever the game just set; when both are
    /// closed, the game's own capture stands.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class GuidebookMouseCapturePatch {
        private static void Postfix() {
            if (TameMateGuidebook.IsOpen || CommandWheel.IsOpen) {
                UnityEngine.Cursor.lockState = UnityEngine.CursorLockMode.None;
                UnityEngine.Cursor.visible = true;
            }
        }
    }
}

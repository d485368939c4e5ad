/*
 * Hooks the mod's guidebook and its advice into the game's raven tutorial system through Harmony
 * patches. Using the tome item opens or closes the guidebook instead of running the normal item
 * use, and the cursor is kept free while the guidebook or the command wheel is open. Advice is
 * queued by key through AdviceFeature, and any raven text whose key starts with "tamemate" counts
 * as the mod's own. The Spawn and CheckSpawn prefixes turn tutorials on for a moment so that such
 * advice appears even when the player has tutorials off, and the matching postfixes turn them off
 * again. A mod raven is recolored gold when it spawns, renamed on hover, and marked as talked and
 * seen after it speaks.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using TameMate.SoldaVia;

namespace TameMate
{
    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    internal static class GuidebookUsePatch
    {
        /// <summary>
        /// Returning false skips Humanoid.UseItem entirely, so the tome only toggles the guidebook
        /// and is never equipped or consumed. The check passes only when the local player uses an
        /// item whose drop prefab is named exactly TM_TomeOfBeasts. Any other humanoid or item
        /// returns true and runs the game's own code.
        /// </summary>
        private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
        {
            if (__instance is Player player && player == Player.m_localPlayer && item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == "TM_TomeOfBeasts")
            {
                TameMateGuidebook.Toggle();
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class GuidebookMouseCapturePatch
    {
        /// <summary>
        /// Runs after the camera's own capture update on each call, so it overrides any lock that
        /// update just set. When neither panel is open, the camera's choice is left as it is.
        /// </summary>
        private static void Postfix()
        {
            if (TameMateGuidebook.IsOpen || CommandWheel.IsOpen)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }
    }

    internal static class TameMateRavenAdvice
    {
        private static readonly Color GoldenFeathers = new Color(1.0f, 0.84f, 0.22f, 1.0f);
        private static readonly Color GoldenGlow = new Color(1.0f, 0.78f, 0.15f, 1.0f);

        private static readonly HashSet<string> DispatchedAdvices = new HashSet<string>();
        /// <summary>
        /// Raven keeps these members private, so they are looked up by reflection once, when the
        /// type loads. Any lookup can be null if the member is absent, which is why each helper
        /// below checks for null before using it.
        /// </summary>
        private static readonly FieldInfo CurrentTextField = AccessTools.Field(typeof(Raven), "m_currentText");
        private static readonly FieldInfo InstanceField = AccessTools.Field(typeof(Raven), "m_instance");
        private static readonly FieldInfo TempTextsField = AccessTools.Field(typeof(Raven), "m_tempTexts");
        private static readonly MethodInfo CheckSpawnMethod = AccessTools.Method(typeof(Raven), "CheckSpawn");
        private static readonly FieldInfo HasTalkedField = AccessTools.Field(typeof(Raven), "m_hasTalked");
        private static readonly MethodInfo FlyAwayMethod = AccessTools.Method(typeof(Raven), "FlyAway", new Type[] { typeof(bool) });

        /// <summary>
        /// Returns false when the raven or the field lookup is missing, so callers treat an unknown
        /// state as not yet talked.
        /// </summary>
        internal static bool GetHasTalked(Raven raven)
        {
            if (raven == null || HasTalkedField == null) return false;
            return (bool)HasTalkedField.GetValue(raven);
        }

        /// <summary>
        /// Does nothing when the raven or the field is missing, matching the getter's fallback.
        /// </summary>
        internal static void SetHasTalked(Raven raven, bool value)
        {
            if (raven == null || HasTalkedField == null) return;
            HasTalkedField.SetValue(raven, value);
        }

        /// <summary>
        /// Calls FlyAway(true) through reflection. A missing method is a no-op, and any exception
        /// thrown by the invoked method is swallowed.
        /// </summary>
        internal static void DismissRaven(Raven raven)
        {
            if (raven == null) return;
            try { FlyAwayMethod?.Invoke(raven, new object[] { true }); } catch { }
        }

        /// <summary>
        /// Reads the raven's current text object, then its m_key through Traverse. It returns null
        /// when there is no raven, no current text or no field. Every patch below tests this key
        /// with StartsWith("tamemate") to tell mod advice from the game's tutorials.
        /// </summary>
        internal static string GetCurrentTextKey(Raven raven)
        {
            if (raven == null) return null;
            object text = CurrentTextField?.GetValue(raven);
            if (text == null) return null;
            return Traverse.Create(text).Field("m_key").GetValue<string>();
        }

        /// <summary>
        /// Walks the raven's queued temporary texts and returns true at the first key starting with
        /// "tamemate". Null entries and empty keys are skipped, and a missing list counts as
        /// nothing pending. The CheckSpawn prefix uses this result to decide whether to force
        /// tutorials on.
        /// </summary>
        internal static bool HasPendingAdvice(Raven raven)
        {
            if (raven == null) return false;
            var tempTexts = TempTextsField?.GetValue(raven) as System.Collections.IEnumerable;
            if (tempTexts == null) return false;
            foreach (var rt in tempTexts)
            {
                if (rt == null) continue;
                string key = Traverse.Create(rt).Field("m_key").GetValue<string>();
                if (!string.IsNullOrEmpty(key) && key.StartsWith("tamemate")) return true;
            }
            return false;
        }

        /// <summary>
        /// All advice is sent to AdviceFeature.Queue as key, topic, body text and label. Every
        /// caller in this class passes the same label as the default.
        /// </summary>
        public static void TriggerAdvice(string key, string topic, string text, string label = "tamemate_guide")
        {
            SoldaVia.AdviceFeature.Queue(key, topic, text, label);
        }

        /// <summary>
        /// The passive-guide help is queued first, and the welcome text follows under the key
        /// tamemate_welcome.
        /// </summary>
        public static void TriggerWelcomeAdvice()
        {
            TameMate.SoldaVia.PassiveGuide.QueueHelp();
            TriggerAdvice(
                "tamemate_welcome",
                "<color=#FFD700>⚔ TameMate 0.7.0 · Guía Nórdica</color>",
                "¡Saludos, noble guerrero! Has despertado bajo el manto de Odín con el don de vincularte con las bestias del décimo mundo.\n\n" +
                "• Pulsa <color=#55FF88>[F11]</color> en cualquier momento para ajustar la <color=#FFD700>Dificultad Global</color> (Fácil, Normal, Difícil, Supreme) y consultar el Códice completo.\n" +
                "• Apunta a cualquier bestia para ver si la doma está desbloqueada o someterla bajando su vida al umbral del preset.\n" +
                "• Rueda <color=#55FF88>[U]</color>: tus compañeros en postura <color=#55FF88>Defensiva</color> escoltan en cuña sin estorbar y solo atacan si tú o ellos son agredidos, o si tú golpeas a un enemigo.\n\n" +
                "• Consagra pasivas con trofeos: consulta Jefes en F11. El trofeo oceánico se usa desde inventario. Los consejos de Hugin quedan pendientes hasta poder hablar contigo.",
                "tamemate_guide"
            );
        }

        /// <summary>
        /// Unity's bool conversion rejects both null and destroyed objects, so no advice is queued
        /// unless the player and the creature both still exist. The creature's hover name is read
        /// when the call runs and baked into the text.
        /// </summary>
        public static void OnCreatureTamed(Player player, Character c)
        {
            if (!player || !c) return;
            TriggerAdvice(
                "tamemate_first_tame",
                "<color=#FFD700>🐺 Vínculo Forjado · Comandos y Manada</color>",
                "¡Has domesticado a <color=#FFD700>" + c.GetHoverName() + "</color>!\n\n" +
                "• Apunta a tu compañero y pulsa <color=#55FF88>[U]</color> para abrir la <color=#FFD700>Rueda Rúnica de Órdenes</color>.\n" +
                "• En postura <color=#55FF88>Defensiva</color>, tus bestias escoltan en formación de cuña detrás de ti respetando tu espacio personal, no persiguen enemigos por proximidad y defenderán ferozmente a la manada cuando haya combate real.\n" +
                "• Pulsa <color=#55FF88>[Mayús + E]</color> para abrir sus alforjas; los compañeros heridos se alimentarán y curarán solos desde su inventario.",
                "tamemate_guide"
            );
        }

        /// <summary>
        /// Bosses return early, so this duel advice only covers ordinary creatures.
        /// </summary>
        public static void OnCombatDuelStarted(Player player, Character c)
        {
            if (!player || !c) return;
            if (c.IsBoss()) return;
            TriggerAdvice(
                "tamemate_duel_tame",
                "<color=#FFD700>⚔ Doma por Combate · Prueba de Trofeos</color>",
                "¡Estás batiéndote en duelo con una bestia salvaje!\n\n" +
                "• <color=#55FF88>Criaturas Fuertes</color> (Trolls, Lobos, Lox, Abominaciones): Para someter su espíritu en combate, debes <color=#FFD700>llevar en tu inventario el Trofeo de su especie</color> como prueba de supremacía y debilitarla por debajo del 35% de salud.\n" +
                "• <color=#55FF88>Farmeo Limpio</color>: Si no portas su trofeo, las bestias lucharán a muerte para que puedas cazar cuero, carne y materiales sin domesticaciones indeseadas.\n" +
                "• <color=#55FF88>Fauna Pequeña</color> (Jabalí, Nix, Ciervo): Se domestica pacíficamente con comida en el suelo o cofres (o a puño limpio).",
                "tamemate_guide"
            );
        }

        /// <summary>
        /// Only the creature is checked; no player is involved in this advice.
        /// </summary>
        public static void OnChestFeedingObserved(Character c)
        {
            if (!c) return;
            TriggerAdvice(
                "tamemate_chest_tame",
                "<color=#FFD700>📦 Doma Autónoma por Cofres</color>",
                "¡Las bestias perciben el aroma de comida dentro de tus almacenes!\n\n" +
                "• Si colocas cofres de madera en corrales o a campo abierto con comida adecuada (bayas, carne, setas, etc.), las criaturas hambrientas comerán de ellos directamente sin que tengas que tirar comida al suelo.",
                "tamemate_guide"
            );
        }

        /// <summary>
        /// The passive guide is told about the boss before the null check, so it receives the call
        /// even when boss is null or destroyed. Only the advice itself is skipped in that case.
        /// </summary>
        public static void OnBossDefeated(Character boss)
        {
            TameMate.SoldaVia.PassiveGuide.OnBossDefeated(boss);
            if (!boss) return;
            TriggerAdvice(
                "tamemate_boss_trinity",
                "<color=#FFD700>🗝️ La Trinidad de Jefes y Artefactos</color>",
                "隆Un gran jefe ha ca铆do! Consulta F11 para sus pasivas. Los artefactos de progresi贸n conservan ingredientes de Valheim y Monstrum, sin exigir trofeos de BiomeLords. Los se帽ores de BiomeLords no se pueden domesticar. El pico normal se fabrica con madera y cornamenta de Eikthyr y funciona con sus reglas nativas.",
                "tamemate_guide"
            );
        }

        /// <summary>
        /// The victim's hover name goes into the text, so the victim must still exist here, along
        /// with the reanimated creature.
        /// </summary>
        public static void OnCompanionReanimatedAsUndead(Character victim, Character reanimated)
        {
            if (!victim || !reanimated) return;
            TriggerAdvice(
                "tamemate_undead_companion",
                "<color=#FFD700>💀 Pacto de Ultratumba · Renacer No-Muerto</color>",
                "¡Tu compañero <color=#FFD700>" + victim.GetHoverName() + "</color> ha renacido de entre los muertos!\n\n" +
                "• Gracias a las artes oscuras de TameMate, tu compañero conserva el 100% de su lealtad, su nivel original y <color=#55FF88>todo el inventario de sus alforjas</color>.\n" +
                "• Los No-Muertos poseen un <color=#55FF88>15% de robo de vida</color> por golpe e inmunidad total al veneno y a la escarcha.",
                "tamemate_guide"
            );
        }

        /// <summary>
        /// Only the player is checked before the fixed rescue advice is queued.
        /// </summary>
        public static void OnDungeonTransitOrRescue(Player player, int rescuedCount)
        {
            if (!player) return;
            TriggerAdvice(
                "tamemate_dungeon_rescue",
                "<color=#FFD700>🚪 Mazmorras y Rescate Antiatasco</color>",
                "¡Tus compañeros te acompañan a través de las profundidades de Midgard!\n\n" +
                "• Al cruzar puertas de cuevas, criptas o cámaras, tus seguidores transitan contigo entre la superficie y el interior.\n" +
                "• Si alguno se rezaga o queda atrapado dentro de una cueva, abre la Rueda Rúnica <color=#55FF88>[U]</color> y selecciona <color=#FFD700>'Reunir'</color> (o silba para reagrupar): el mod rescatará de inmediato a todos los compañeros rezagados teletransportándolos a tu lado.",
                "tamemate_guide"
            );
        }

        /// <summary>
        /// Has no guard and queues the wheel advice on every call, leaving any repeat handling to
        /// AdviceFeature.
        /// </summary>
        public static void TriggerWheelHotbarAdvice()
        {
            TriggerAdvice(
                "tamemate_wheel_hotbar",
                "<color=#FFD700>☸ Rueda Rúnica [U] y Selección 1-8</color>",
                "¡Has desplegado la Rueda Rúnica de Órdenes!\n\n" +
                "• Pulsa <color=#55FF88>[U]</color> para alternar la rueda. Mientras esté visible, puedes pulsar directamente las teclas del <color=#FFD700>1 al 8</color> para elegir tu orden al instante.\n" +
                "• <color=#55FF88>Protección Total de Inventario</color>: TameMate aísla la barra rápida para que pulsar 1-8 nunca consuma tus pociones, comidas ni cambie tus armas por error mientras das órdenes.",
                "tamemate_guide"
            );
        }

        public static void TriggerPelroliaSynergyAdvice()
        {
            TriggerAdvice(
                "tamemate_pelrolia_synergy",
                "<color=#FFD700>📦 Cofres y Alforjas Inteligentes [J / F9]</color>",
                "¡Sinergia de Base y Almacenamiento Activa!\n\n" +
                "• Al pulsar <color=#55FF88>[J]</color> en tu base, no solo guardas tus objetos en los cofres organizados: ¡las <color=#FFD700>alforjas de todos tus compañeros que te siguen también se vacían automáticamente</color> en sus respectivos cofres!\n" +
                "• La tecla <color=#55FF88>[U]</color> queda 100% limpia para tu Rueda Rúnica de Órdenes.\n" +
                "• Si mueres y usas <color=#55FF88>[F9]</color> para regresar a tu cadáver, tus compañeros que luchaban contigo reciben <color=#FFD700>15s de invulnerabilidad divina</color> y son rescatados a tu lado.",
                "tamemate_guide"
            );
        }

        /// <summary>
        /// Recolors a raven only while its current text key starts with "tamemate", so the game's
        /// tutorial ravens keep their normal look. When m_visual is unset, it falls back to the
        /// raven's own GameObject, and it also collects inactive child renderers.
        /// </summary>
        internal static void ApplyGoldenAppearance(Raven raven)
        {
            if (raven == null) return;
            string key = GetCurrentTextKey(raven);
            if (string.IsNullOrEmpty(key) || !key.StartsWith("tamemate")) return;

            GameObject visual = raven.m_visual ? raven.m_visual : raven.gameObject;
            var renderers = visual.GetComponentsInChildren<Renderer>(true);
            foreach (var r in renderers)
            {
                if (r == null) continue;
                // Renderer.materials hands back per-renderer material instances, so the gold tint
                // changes this raven only and not the shared assets.
                var mats = r.materials;
                foreach (var mat in mats)
                {
                    if (mat == null) continue;
                    mat.color = GoldenFeathers;
                    if (mat.HasProperty("_Color"))
                    {
                        mat.SetColor("_Color", GoldenFeathers);
                    }
                    if (mat.HasProperty("_EmissionColor"))
                    {
                        // Emission only renders with the _EMISSION keyword enabled. The 1.6 factor
                        // lifts the glow above its base color: the red channel goes from 1.0 to
                        // 1.6, and green goes from 0.78 to about 1.25.
                        mat.EnableKeyword("_EMISSION");
                        mat.SetColor("_EmissionColor", GoldenGlow * 1.6f);
                    }
                }
            }

            // The light is created under a fixed child name, and that name is looked up first, so
            // calling this again on the same raven never adds a second light.
            if (visual.transform.Find("TameMate_RavenAuraLight") == null)
            {
                var auraGo = new GameObject("TameMate_RavenAuraLight");
                auraGo.transform.SetParent(visual.transform, false);
                // Puts a point light 0.35 units above the visual's origin, reaching 4 units at
                // intensity 2.
                auraGo.transform.localPosition = new Vector3(0f, 0.35f, 0f);
                var light = auraGo.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = GoldenGlow;
                light.range = 4.0f;
                light.intensity = 2.0f;
            }

            if (raven.m_exclamation != null)
            {
                var exRenderers = raven.m_exclamation.GetComponentsInChildren<Renderer>(true);
                foreach (var r in exRenderers)
                {
                    // Tints the exclamation marker with the glow color instead of the feather
                    // color.
                    if (r != null && r.material != null)
                    {
                        r.material.color = GoldenGlow;
                    }
                }
            }
        }

    }

    [HarmonyPatch(typeof(Raven), "Spawn")]
    internal static class RavenGoldenSpawnPatch
    {
        /// <summary>
        /// Records that this patch, and not the player, turned tutorials on, so the Postfix
        /// restores only what the Prefix changed.
        /// </summary>
        private static bool s_forcedSpawnTutorials;

        [HarmonyPrefix]
        private static void Prefix(Raven.RavenText text)
        {
            if (text != null && !string.IsNullOrEmpty(text.m_key) && text.m_key.StartsWith("tamemate"))
            {
                text.m_alwaysSpawn = true;
                if (!Raven.m_tutorialsEnabled)
                {
                    Raven.m_tutorialsEnabled = true;
                    s_forcedSpawnTutorials = true;
                }
            }
        }

        /// <summary>
        /// Puts the tutorial setting back first and then applies the gold look. The recolor has an
        /// effect only if the raven's current text key is a mod key at this point.
        /// </summary>
        private static void Postfix(Raven __instance)
        {
            if (s_forcedSpawnTutorials)
            {
                Raven.m_tutorialsEnabled = false;
                s_forcedSpawnTutorials = false;
            }
            if (__instance != null)
            {
                TameMateRavenAdvice.ApplyGoldenAppearance(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Raven), "GetHoverName")]
    internal static class RavenGoldenHoverNamePatch
    {
        /// <summary>
        /// Swaps in the golden name only while the raven carries a mod text, and leaves the game's
        /// hover name otherwise.
        /// </summary>
        private static void Postfix(Raven __instance, ref string __result)
        {
            if (__instance != null)
            {
                string key = TameMateRavenAdvice.GetCurrentTextKey(__instance);
                if (!string.IsNullOrEmpty(key) && key.StartsWith("tamemate"))
                {
                    __result = "<color=#FFD700>Hugin · Guía TameMate</color>";
                }
            }
        }
    }

    [HarmonyPatch(typeof(Tameable), "Tame")]
    internal static class TameableTameAdvicePatch
    {
        /// <summary>
        /// Runs after each Tame call and sends the advice to the local player rather than to any
        /// specific tamer. Nothing is queued when the tamed object has no Character or no local
        /// player exists.
        /// </summary>
        private static void Postfix(Tameable __instance)
        {
            if (__instance != null)
            {
                Character c = __instance.GetComponent<Character>();
                Player p = Player.m_localPlayer;
                if (c != null && p != null)
                {
                    TameMateRavenAdvice.OnCreatureTamed(p, c);
                }
            }
        }
    }

    [HarmonyPatch(typeof(Raven), "CheckSpawn")]
    internal static class RavenCheckSpawnOverridePatch
    {
        /// <summary>
        /// Works like the Spawn flag: it marks a forced enable so that only this patch's own change
        /// is undone.
        /// </summary>
        private static bool s_forcedTutorials;

        [HarmonyPrefix]
        private static void Prefix(Raven __instance)
        {
            // Forces tutorials on only when they are off and mod advice is waiting. With nothing
            // pending, the player's setting is left untouched.
            if (!Raven.m_tutorialsEnabled && TameMateRavenAdvice.HasPendingAdvice(__instance))
            {
                Raven.m_tutorialsEnabled = true;
                s_forcedTutorials = true;
            }
        }

        [HarmonyPostfix]
        private static void Postfix(Raven __instance)
        {
            // Clears the flag together with the setting, so a later CheckSpawn starts again from
            // the player's real choice.
            if (s_forcedTutorials)
            {
                Raven.m_tutorialsEnabled = false;
                s_forcedTutorials = false;
            }
        }
    }

    [HarmonyPatch(typeof(Raven), "Talk")]
    internal static class RavenTalkAdvicePatch
    {
        /// <summary>
        /// After a raven speaks a mod text, it is marked as talked, and the key is stored as a seen
        /// tutorial on the local player. Ravens with game tutorial keys are left alone.
        /// </summary>
        private static void Postfix(Raven __instance)
        {
            if (__instance == null) return;
            string key = TameMateRavenAdvice.GetCurrentTextKey(__instance);
            if (!string.IsNullOrEmpty(key) && key.StartsWith("tamemate"))
            {
                TameMateRavenAdvice.SetHasTalked(__instance, true);
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.SetSeenTutorial(key);
                }
            }
        }
    }
}

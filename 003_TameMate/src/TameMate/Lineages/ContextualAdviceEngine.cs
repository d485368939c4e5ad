/*
 * Shows one-time contextual tips to the local player for taming, wildlife, saddlebags, the mastery
 * codex, mounting and companion damage, and queues each tip through AdviceFeature.Queue. Every
 * trigger runs the same gate, CanDeliverAdvice, and then stamps the shared s_lastAdviceTime, so
 * any tip that is delivered blocks every other topic for the next 20 seconds of game time. A tip
 * is also skipped once player.HaveSeenTutorial reports the key that AdvicePolicy.Key builds from
 * its topic key. Init hooks the saddlebags Open method through Harmony. The remaining triggers are
 * public methods for other code to call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using TameMate.SoldaVia;

namespace TameMate.Lineages
{
    /// <summary>
    /// Motor de Avisos Contextuales TameMate
    /// Envía avisos en cola una sola vez por personaje, con un intervalo mínimo entre avisos:
    /// 1. Marcado de objetivos (taming hover)
    /// 2. Alforjas
    /// 3. Códice de Maestrías
    /// 4. Montura
    /// 5. Compañero dañado
    /// </summary>
    public static class ContextualAdviceEngine
    {
        /// <summary>
        /// Seconds of Time.time that must pass after any delivered tip before the next one,
        /// whatever its topic.
        /// </summary>
        private const float MinAdviceInterval = 20f;
        /// <summary>
        /// Starting at 0 means nothing can be delivered until Time.time reaches 20. For example, at
        /// Time.time 12, the difference 12 - 0 is below 20, so the tip is rejected.
        /// </summary>
        private static float s_lastAdviceTime = 0f;

        /// <summary>
        /// Inicializa parches Harmony auxiliares para detectar momentos contextuales.
        /// </summary>
        public static void Init(Harmony harmony)
        {
            // Any reflection or patching failure is logged as a warning and swallowed, so the
            // other tips keep working without the saddlebags hook.
            try
            {
                // Patch Saddlebags (CompanionSaddlebags) if found in TameMate
                System.Type saddlebagsType = System.Type.GetType("TameMate.CompanionSaddlebags, TameMate");
                // Type.GetType with an assembly-qualified name returns null when the type is
                // absent, and then nothing is patched.
                if (saddlebagsType != null)
                {
                    // Only the overload taking (Player, Character) is patched. If it does not
                    // exist, AccessTools.Method returns null and the patch is skipped.
                    MethodInfo originalOpen = AccessTools.Method(saddlebagsType, "Open", new System.Type[] { typeof(Player), typeof(Character) });
                    if (originalOpen != null)
                    {
                        // The lookup asks for a public static method, so the postfix must keep
                        // that visibility or the lookup returns null.
                        HarmonyMethod postfixOpen = new HarmonyMethod(typeof(ContextualAdviceEngine).GetMethod(nameof(Saddlebag_Open_Postfix), BindingFlags.Static | BindingFlags.Public));
                        harmony.Patch(originalOpen, postfix: postfixOpen);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[TameMate] ContextualAdviceEngine saddlebags patch warning: " + ex.Message);
            }
        }

        private static bool CanDeliverAdvice(Player player, string key)
        {
            // Tips go only to the local player's own Player instance. Remote players and null are
            // rejected.
            if (player == null || player != Player.m_localPlayer) return false;

            // Respetar cooldown general
            if (Time.time - s_lastAdviceTime < MinAdviceInterval) return false;

            // Revisar si ya se vio en personaje
            string tutorialKey = AdvicePolicy.Key(key);
            if (player.HaveSeenTutorial(tutorialKey)) return false;

            // Passing the check does not reserve the slot. Each caller sets s_lastAdviceTime
            // itself, right after this returns true.
            return true;
        }

        /// <summary>
        /// Aviso al apuntar a una criatura domable.
        /// </summary>
        public static void OnHoverTameable(Player player, Character target)
        {
            // Null targets, tamed creatures and players never trigger a taming tip and leave the
            // cooldown untouched.
            if (target == null || target.IsTamed() || target.IsPlayer()) return;

            // A null name becomes empty, which matches none of the fauna words, so the creature
            // falls through to the general taming rules tip.
            string name = target.m_name ?? "";
            // Check if it is wildlife fauna
            bool isFauna = name.IndexOf("Deer", StringComparison.OrdinalIgnoreCase) >= 0 ||
                          name.IndexOf("Hare", StringComparison.OrdinalIgnoreCase) >= 0 ||
                          name.IndexOf("Ciervo", StringComparison.OrdinalIgnoreCase) >= 0 ||
                          name.IndexOf("Liebre", StringComparison.OrdinalIgnoreCase) >= 0;

            // Matching is a case-insensitive substring test in English and Spanish. A name with
            // "hare" anywhere in it, in any letter case, counts as fauna.
            if (isFauna)
            {
                TriggerWildlifeAdvice(player);
            }
            else
            {
                TriggerTamingRulesAdvice(player);
            }
        }

        public static void TriggerTamingRulesAdvice(Player player)
        {
            if (!CanDeliverAdvice(player, "tamemate_taming_rules_0742")) return;
            // The cooldown starts here, before queuing, and the result of Queue is not checked.
            s_lastAdviceTime = Time.time;

            string title = "TameMate · Doma de Criaturas";
            // Only the body is chosen by ModLanguage.IsEnglish. This title is the same in both
            // languages.
            string body = ModLanguage.IsEnglish
                ? "Starter Feral animals remain accessible. Higher tiers and Monstrum creatures require progression. Combat uses real health loss, bare fists for starter knockouts, and a sustained trial. See the target's hover and F11."
                : "Los animales Feral iniciales siguen siendo accesibles. Los tiers superiores y criaturas de Monstrum requieren progresión. La doma de combate usa pérdida real de salud, puños sin arma para los noqueos iniciales y una prueba sostenida. Consulta los requisitos al apuntar y en F11.";

            // This key and the one given to CanDeliverAdvice are the same literal, so they must be
            // changed together or the seen check will test a different tip.
            AdviceFeature.Queue("tamemate_taming_rules_0742", title, body, "tamemate_guide");
        }

        public static void TriggerWildlifeAdvice(Player player)
        {
            if (!CanDeliverAdvice(player, "tamemate_wildlife_fauna_0744")) return;
            s_lastAdviceTime = Time.time;

            string title = ModLanguage.IsEnglish ? "Wildlife Fauna" : "Fauna Silvestre";
            string body = ModLanguage.IsEnglish
                ? "Deer and hares can be knocked out and tamed with bare fists. They follow you and carry saddlebags, but are too delicate to be ridden. Check F11."
                : "Los ciervos y liebres se domestican noqueándolos a puño limpio. Te seguirán y llevarán alforjas, pero son demasiado delicados para montarlos. Consulta F11.";

            AdviceFeature.Queue("tamemate_wildlife_fauna_0744", title, body, "tamemate_guide");
        }

        /// <summary>
        /// This is a Harmony postfix. __result is Open's return value, so a failed open gives no
        /// tip. __1 is Open's second argument by position and is not used.
        /// </summary>
        public static void Saddlebag_Open_Postfix(Player player, Character __1, bool __result)
        {
            if (!__result) return;
            if (player == null || player != Player.m_localPlayer) return;
            TriggerSaddlebagsAdvice(player);
        }

        public static void TriggerSaddlebagsAdvice(Player player)
        {
            // The saddlebags tip shares the global cooldown, so opening bags within 20 seconds of
            // another tip shows nothing and can be retried on a later open.
            if (!CanDeliverAdvice(player, "tamemate_passive_saddlebags_0743")) return;
            s_lastAdviceTime = Time.time;

            string title = ModLanguage.IsEnglish ? "Saddlebags & Resources" : "Alforjas y Recursos";
            string body = ModLanguage.IsEnglish
                ? "Tamed companions autonomously generate unique world resources into their saddlebags. Aim at your companion and press Shift + E to open its inventory. Check F11 for species catalogue."
                : "Tus criaturas domesticadas generan recursos del mundo de forma autónoma en sus alforjas. Apunta a tu compañero y pulsa Shift + E para abrir su inventario. Consulta F11 para ver el catálogo de recursos.";

            AdviceFeature.Queue("tamemate_passive_saddlebags_0743", title, body, "tamemate_guide");
        }

        /// <summary>
        /// Aviso: Códice de Maestrías abierto.
        /// </summary>
        public static void OnOpenMasteryCodex(Player player)
        {
            // Like the other triggers, this one stays silent while the cooldown runs or after the
            // codex tip has been seen.
            if (!CanDeliverAdvice(player, "tamemate_masteries_codex_0745")) return;
            s_lastAdviceTime = Time.time;

            string title = ModLanguage.IsEnglish ? "Mastery Codex" : "Códice de Maestrías";
            string body = ModLanguage.IsEnglish
                ? "Ancient spirits grant you mastery paths. Press F7 to open the Mastery Codex and choose up to 2 active masteries for you and your beasts. Drag HUD medallions with Shift + Click. Check F11."
                : "Los espíritus antiguos te otorgan sus Maestrías rúnicas. Pulsa F7 para abrir el Códice y equipar hasta 2 sendas activas para ti y tus bestias. Arrastra los medallones del HUD con Shift + Clic. Consulta F11.";

            AdviceFeature.Queue("tamemate_masteries_codex_0745", title, body, "tamemate_guide");
        }

        /// <summary>
        /// Aviso: Subida a montura.
        /// </summary>
        public static void OnMount(Player player, Character mount)
        {
            // While Bridge is not ready, the mount tip is withheld before any checks run, so
            // neither the cooldown nor the seen state is affected.
            if (!Bridge.Ready) return;
            if (!CanDeliverAdvice(player, "tamemate_lineages_0740")) return;
            s_lastAdviceTime = Time.time;

            string title = "TameMate · LinejaeserasRace";
            string body = ModLanguage.IsEnglish
                ? "Your racial taming ability now respects TameMate requirements and trophies. Its chance and food speed bonus remain racial benefits. You own creatures you tame. U opens the companion wheel; the conflicting player-passenger shortcut uses Y by default. See F11."
                : "Tu habilidad racial de doma respeta los requisitos y trofeos de TameMate. Conservas su probabilidad y la ventaja de alimentación. Las criaturas que domesticas te pertenecen. U abre la rueda; el atajo de transporte entre jugadores que coincidía con U usa Y por defecto. Consulta F11.";

            AdviceFeature.Queue("tamemate_lineages_0740", title, body, "tamemate_guide");
        }

        /// <summary>
        /// Aviso: Compañero dañado.
        /// </summary>
        public static void OnCompanionDamaged(Character companion)
        {
            // The local player is taken here instead of being passed in. The companion argument
            // does not affect whether the tip shows or what it says.
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // Frequent damage events are held back by the shared cooldown, and the seen check
            // stops them after the first time the tip shows.
            if (!CanDeliverAdvice(player, "tamemate_survival_0741")) return;
            s_lastAdviceTime = Time.time;

            string title = ModLanguage.IsEnglish ? "Your companions can hold their ground" : "Tus compañeros pueden defenderse";
            string body = ModLanguage.IsEnglish
                ? "Fragile ordinary companions now receive more useful health and modest level growth. Assign health and defense points, feed them and choose their battles. Wild bonuses are softened against companions without making them invulnerable. F11 explains the changes."
                : "Las domas ordinarias frágiles reciben una salud más útil y crecimiento moderado por nivel. Reparte puntos de salud y defensa, aliméntalas y elige sus combates. Los bonos salvajes se moderan contra compañeros sin hacerlos invulnerables. Consulta los detalles en F11.";

            AdviceFeature.Queue("tamemate_survival_0741", title, body, "tamemate_guide");
        }
    }
}

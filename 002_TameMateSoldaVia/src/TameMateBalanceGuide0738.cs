/*
 * Builds the player-facing text for the 0.7.38 combat balance: guide sections on the shared damage
 * budget and biome ascension, a short summary per mode with preset star caps, and an advice popup.
 * Most methods pick English or Spanish from ModLanguage.IsEnglish at call time, so a language
 * change shows on the next call. Summary instead takes the language as a parameter. A Harmony
 * postfix on Player.OnSpawned queues the advice for the local player.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TameMate.SoldaVia
{
    public static class BalanceGuide0738
    {
        public static string Append(string content)
        {
            // The section is appended after the given content; a null content concatenates as an
            // empty string.
            return content + (ModLanguage.IsEnglish
                ? "\n\n<b>Combat balance 0.7.38</b>\nEach preset retains a stronger combat baseline than its vanilla counterpart. The host controls global difficulty. Wild tiers, stars, biome ascension and Blood Moon share an offensive budget against players. Up to two stars retain native star scaling; further stars add smaller damage increments. High-star enemies still have more health and rewards.\nParry and armor use native rules. Blood Moon increases the incoming hit before defenses. Heavy attacks and strong elites may require better food, an upgraded shield or dodging.\nWild tier health and damage resistance grow more gently. Existing companions keep their stars, stats, gear, commands and progression. Skills and boss passives still provide their normal benefits; no automatic player stat boost was added.\nActual difficulty also depends on equipment, food, skills, creature attributes and other mods."
                : "\n\n<b>Balance de combate 0.7.38</b>\nCada preset conserva una base de combate superior a su equivalente vanilla. El anfitrión controla la dificultad global. Tiers salvajes, estrellas, ascensión de biomas y Luna de Sangre comparten un presupuesto ofensivo contra el jugador. Hasta dos estrellas conservan el escalado nativo por estrellas; las siguientes añaden menos daño. Las criaturas de muchas estrellas mantienen más vida y recompensas.\nParry y armadura siguen las reglas nativas. La Luna de Sangre aumenta el golpe antes de las defensas. Los golpes pesados y élites fuertes pueden exigir mejor comida, un escudo mejorado o esquivar.\nLa vida y resistencia adicional de los tiers salvajes crecen con más suavidad. Las domas conservan estrellas, estadísticas, equipo, órdenes y progreso. Habilidades y pasivas siguen dando sus beneficios normales; no se añadió un aumento automático de estadísticas al jugador.\nEl resultado también depende del equipo, comida, habilidades, atributos de criaturas y otros mods.");
        }

        public static string Summary(int mode, bool english)
        {
            // Reads BossStars and Stars from the preset, passing the raw mode to
            // GlobalBalancePolicy.Get.
            GlobalBalancePreset p = GlobalBalancePolicy.Get(mode);
            // The language is chosen by the english argument, not by ModLanguage.
            string text = english
                ? "Above vanilla combat baseline. Shared wild damage budget; gentler tier health and resistance. Your companions and skills retain their stats. Reconnect after changing difficulty. Boss/star caps: " + p.BossStars + "/" + p.Stars + "."
                : "Base de combate superior a vanilla. Presupuesto conjunto de daño salvaje; vida y resistencia de tier más suaves. Tus domas y habilidades conservan sus estadísticas. Reentra tras cambiar dificultad. Topes de jefes/estrellas: " + p.BossStars + "/" + p.Stars + ".";
            return text;
        }

        public static string Biomes(string content)
        {
            // Like Append, it adds the biome ascension section after the caller's content.
            return content + (ModLanguage.IsEnglish
                ? "\n\n<b>Biome ascension</b>\nEach first world victory against an associated boss adds a stage to its biome. Repeated kills add no stages. Meadows: Eikthyr, Asmodeus, Neck Lord; Black Forest: The Elder, Svalt, Greydwarf Lord; Swamp: Bonemass, Vrykolathas, Draugr Lord; Mountain: Moder, Brutalis, Fenring Lord; Plains: Yagluth, Sythrak, Lox Lord; Mistlands: Queen, Seeker Lord; Ashlands: Fader, Valkyrie Lord; North: final Frozen King, Gammeltroll Lord; Ocean: Jormungandr, Bonemass, Moder. Only installed bosses count.\nAscension and tier promotions share the wild offensive budget against players; their intermediate percentages are not final damage. Companion stats are preserved.\nEikthyr reveals Asmodeus, The Elder reveals Svalt, and Bonemass reveals Vrykolathas when their altars exist in the world. The server may recover a missing Monstrum altar using its original generator in unexplored zones. It never forces a false marker or changes explored zones. See the log if no valid terrain exists."
                : "\n\n<b>Ascensión de biomas</b>\nCada primera victoria mundial de un jefe asociado suma una etapa a su bioma. Repetir un jefe no suma etapas. Praderas: Eikthyr, Asmodeus, Neck Lord; Bosque Negro: El Sabio, Svalt, Greydwarf Lord; Pantano: Masaósea, Vrykolathas, Draugr Lord; Montaña: Moder, Brutalis, Fenring Lord; Planicies: Yagluth, Sythrak, Lox Lord; Brumosas: Reina, Seeker Lord; Cenizas: Fader, Valquiria Lord; Norte: Frozen King final, Gammeltroll Lord; Océano: Jörmungandr, Masaósea, Moder. Solo cuentan los jefes instalados.\nAscensión y promociones de tier comparten el presupuesto ofensivo salvaje contra el jugador; sus porcentajes intermedios no son el daño final. Las domas conservan sus estadísticas.\nEikthyr revela Asmodeus, El Sabio revela Svalt y Masaósea revela Vrykolathas cuando sus altares existen en el mundo. El servidor puede recuperar un altar Monstrum ausente con su generador original en zonas sin explorar. No fuerza un marcador falso ni cambia zonas exploradas. Consulta el log si no existe terreno válido.");
        }

        public static void Advice(int mode, bool announce)
        {
            // Does nothing when announce is false; the mode argument is not used.
            if (!announce) return;
            // The advice is queued under a fixed key and links to the guide entry.
            AdviceFeature.Queue("tamemate_balance_0738", "TameMate 0.7.38",
                ModLanguage.IsEnglish
                    ? "Wild enemy bonuses now share a damage budget. Parry and armor remain useful, while strong elites still require preparation. Blood Moon damage is evaluated before defenses. Your companions, skills and passives retain their progression. See F11."
                    : "Las bonificaciones salvajes ahora comparten un presupuesto de daño. El parry y la armadura siguen siendo útiles; los élites fuertes aún requieren preparación. La Luna de Sangre se evalúa antes de las defensas. Tus domas, habilidades y pasivas conservan su progreso. Consulta F11.", "tamemate_guide");
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class BalanceAdviceOnSpawn0738
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            // Runs on every spawn of the local player, passing GlobalBalance.Current with announce
            // set to true.
            if (__instance == Player.m_localPlayer) BalanceGuide0738.Advice(GlobalBalance.Current, true);
        }
    }
}

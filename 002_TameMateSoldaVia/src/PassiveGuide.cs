/*
 * Writes the boss-passive chapter of the in-game guide and queues advice entries. Configure must
 * run first: it binds delegates to static members of the core type by name. TryChapter builds the
 * chapter text once per local player instance and caches it. OnBossDefeated and OnConsecrated
 * clear that cache through Invalidate, so the next time the guide opens it reads fresh ranks.
 * Effect supplies the rank text: hard-coded figures for "Ocean", the core's description for every
 * other key.
 */
using System;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace TameMate.SoldaVia
{
    // Builds the boss-passives chapter of the guide and queues advice about
    // boss pacts by delegating to the core's boss descriptions and rank state.
    public static class PassiveGuide
    {
        /// <summary>
        /// Null until Configure runs, and while it is null TryChapter declines every chapter.
        /// </summary>
        private static string[] keys;
        private static Func<string, string> name, resolve;
        private static Func<string, int, string> description;
        private static Func<Player, string, int> rank;
        /// <summary>
        /// Holds the last built chapter text and the instance id of the player it was built for. If
        /// either is missing or the player changes, the text is rebuilt.
        /// </summary>
        private static string cached;
        private static int cachedPlayer;

        /// <summary>
        /// CreateDelegate throws if a named method is missing or its signature does not match the
        /// Func type. Invalidate at the end drops any text built with earlier bindings.
        /// </summary>
        public static void Configure(Type core)
        {
            if (core == null) return;
            keys = (string[])AccessTools.Field(core, "AllBossKeys").GetValue(null);
            name = (Func<string, string>)Delegate.CreateDelegate(typeof(Func<string, string>),
                AccessTools.Method(core, "GetBossName"));
            resolve = (Func<string, string>)Delegate.CreateDelegate(typeof(Func<string, string>),
                AccessTools.Method(core, "ResolveBossKey"));
            description = (Func<string, int, string>)Delegate.CreateDelegate(typeof(Func<string, int, string>),
                AccessTools.Method(core, "GetBonusDescription"));
            rank = (Func<Player, string, int>)Delegate.CreateDelegate(typeof(Func<Player, string, int>),
                AccessTools.Method(core, "GetActiveRank"));
            Invalidate();
        }

        public static void Invalidate() { cached = null; }

        /// <summary>
        /// For "Ocean", level 3 gives 100/40/25, level 2 gives 60/25/18, and any other level gives
        /// 35/15/10. So level 2 reads "-60% … +25% … +18%".
        /// </summary>
        private static string Effect(string key, int level)
        {
            if (key == "Ocean")
            {
                int stamina = level == 3 ? 100 : level == 2 ? 60 : 35;
                int speed = level == 3 ? 40 : level == 2 ? 25 : 15;
                int damage = level == 3 ? 25 : level == 2 ? 18 : 10;
                return "-" + stamina + "% gasto de aguante al nadar | +" + speed +
                       "% velocidad del personaje en agua o sobre un barco | +" + damage +
                       "% daño de combate. No aumenta la velocidad del barco.";
            }
            return description(key, level);
        }

        /// <summary>
        /// Any chapter other than 7 returns false and leaves title and text untouched. The incoming
        /// text is placed under the progression heading when the cache is built. Later calls return
        /// that cached copy, whatever text they pass, until Invalidate runs or the player changes.
        /// </summary>
        public static bool TryChapter(int chapter, ref string title, ref string text)
        {
            if (chapter != 7 || keys == null || Player.m_localPlayer == null) return false;
            Player player = Player.m_localPlayer;
            int id = player.GetInstanceID();
            // Ranks are read only here, so the chapter shows ranks as they stood at the last
            // rebuild.
            if (cached == null || cachedPlayer != id)
            {
                StringBuilder text_builder = new StringBuilder();
                text_builder.Append("<b>TUS PASIVAS DE JEFES</b>\nSe aplican automáticamente cuando cumples las condiciones indicadas. No necesitas activar el poder de Valheim para usar la pasiva. El estado se actualiza al abrir esta guía.\n\n");
                text_builder.Append("<b>Consagrar:</b> los jefes vanilla conservan el trofeo colgado y Mayús + E. Para Jörmungandr, Monstrum y BiomeLords usa el trofeo directamente desde tu inventario o barra rápida: 1 trofeo para rango 1, 1 para rango 2 y 2 para rango 3. Esas pasivas requieren consagración; derrotar al jefe por sí solo no las activa. Los rangos ya comprados se conservan.\n\n");
                foreach (string key in keys)
                {
                    // A rank above 0 shows as active with its number. Zero or a negative value
                    // shows as locked.
                    int level = rank(player, key);
                    text_builder.Append("<b>").Append(name(key)).Append("</b>\n");
                    text_builder.Append(level > 0
                        ? "<color=#55FF88>ACTIVA · RANGO " + level + "/3</color>"
                        : "<color=#AAAAAA>BLOQUEADA · RANGO 0/3</color>").Append('\n');
                    // All three ranks are listed, and only the current one is bolded and marked. A
                    // level outside 1–3 marks none of them.
                    for (int rank_level = 1; rank_level <= 3; rank_level++)
                        text_builder.Append(rank_level == level ? "<b>► " : "  ")
                            .Append("Rango ").Append(rank_level).Append(": ")
                            .Append(Effect(key, rank_level))
                            .Append(rank_level == level ? "</b>" : "").Append('\n');
                    text_builder.Append('\n');
                }
                text_builder.Append("<b>CÓMO CONSAGRAR</b>\nLleva trofeos adicionales en tu inventario. En la piedra o soporte del jefe, usa Mayús + E sobre el trofeo colgado. E normal selecciona el poder de Valheim. El Trofeo de Jörmungandr se usa directamente desde inventario/barra rápida. El trofeo normal de serpiente NO mejora Dominio Abisal.\n\nCoste desde rango 0: 1 trofeo para rango 1. Desde rango 1: 1 para rango 2; desde rango 2: 2 para rango 3. El rango inicial puede estar desbloqueado por la derrota del jefe. El trofeo colgado no cuenta como material. Sin suficientes trofeos no se consume nada.\n\nTambién puedes consultar /pasivas. Reabre F11 para actualizar tu estado.");
                text_builder.Append("\n\n<b>PROGRESIÓN DE BIOMAS Y JEFES</b>\n").Append(text);
                cached = text_builder.ToString();
                cachedPlayer = id;
            }
            title = "7. PASIVAS DE JEFES · BENEFICIOS Y TUS RANGOS";
            text = cached;
            return true;
        }

        /// <summary>
        /// Uses one fixed advice id, the same on every call.
        /// </summary>
        public static void QueueHelp()
        {
            AdviceFeature.Queue("tamemate_passive_codex",
                "Tus pactos, siempre a mano",
                "Abre F11 y entra en 7. Pasivas de jefes. Allí verás cada pasiva, sus beneficios en los tres rangos y tu estado ACTIVA/BLOQUEADA. Se aplican automáticamente.\n\nPara mejorarlas, lleva trofeos adicionales y usa Mayús + E sobre el trofeo colgado. E normal selecciona el poder de Valheim. El Trofeo de Jörmungandr se usa desde inventario; no lo confundas con el de serpiente normal.\n\nDominio Abisal al rango 3: no gastas aguante al nadar, +40% de velocidad del personaje en agua o sobre barcos y +25% de daño. Reabre la guía para actualizar tus rangos.",
                "tamemate_guide");
        }

        /// <summary>
        /// The boss's object name is resolved to a key. A null or empty key means the boss is not
        /// tracked, and nothing is queued. The advice id is built from the key, so each boss has
        /// its own entry. Invalidate makes the guide pick up the new state.
        /// </summary>
        public static void OnBossDefeated(Character boss)
        {
            if (boss == null || resolve == null) return;
            string key = resolve(boss.name);
            if (string.IsNullOrEmpty(key)) return;
            StringBuilder b = new StringBuilder("Has descubierto el pacto de ")
                .Append(name(key)).Append(".\n\n");
            for (int level = 1; level <= 3; level++)
                b.Append("Rango ").Append(level).Append(": ").Append(Effect(key, level)).Append('\n');
            b.Append("\nConsulta tu rango y las condiciones en F11 → 7. Pasivas de jefes. Conserva trofeos adicionales para consagrar los rangos siguientes.");
            AdviceFeature.Queue("tamemate_passive_" + key, "Pacto de " + name(key), b.ToString(), "tamemate_guide");
            Invalidate();
        }

        public static void OnConsecrated(Player player, string bossKey)
        {
            // Only the local player's consecrations produce advice, because the guide shows that
            // player's state.
            if (player == null || player != Player.m_localPlayer || resolve == null || rank == null) return;
            string key = resolve(bossKey);
            if (string.IsNullOrEmpty(key)) return;
            int level = rank(player, key);
            // A rank outside 1–3 returns before Invalidate, so the cache is kept. The advice id
            // includes the level, so each rank reached gets its own entry.
            if (level < 1 || level > 3) return;
            Invalidate();
            AdviceFeature.Queue("tamemate_consecrated_" + key + "_" + level,
                "Pacto consagrado: " + name(key),
                "Has alcanzado el rango " + level + "/3.\n" + Effect(key, level) +
                "\n\nLa pasiva se aplica automáticamente bajo sus condiciones. Abre F11 → Pasivas de jefes para ver tu estado, los siguientes rangos y sus costes.",
                "tamemate_guide");
        }
    }
}

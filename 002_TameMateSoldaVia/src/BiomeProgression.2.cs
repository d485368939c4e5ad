/*
 * Records the first world defeat of eight specific boss prefabs as global keys. RecordDeath maps a
 * prefab name to a boss key and that to a global key. It sets the key only when neither it nor its
 * prefixed variant is already set, notifies SpecialTiers, and on the host queues a tip. Defeated
 * lets a caller's own result be overridden by those global keys. A postfix on RPC_GlobalKeys
 * notifies SpecialTiers whenever global keys arrive.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
namespace TameMate.SoldaVia
{
    public static class BiomeProgression
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("TameMate Progression");
        /// <summary>
        /// Case-insensitive map from prefab name to boss key; most map to themselves, but e.g.
        /// "DraugrEliteLord" gives "DraugrLord".
        /// </summary>
        private static readonly Dictionary<string, string> PrefabKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"NeckLord","NeckLord"},{"GreydwarfShamanLord","GreydwarfLord"},{"DraugrEliteLord","DraugrLord"},
            {"FenringLord","FenringLord"},{"LoxLord","LoxLord"},{"SeekerLord","SeekerLord"},
            {"FallerValkyrieLord","ValkyrieLord"},{"GammeltrollLord","DeepNorth"}
        };
        /// <summary>
        /// Every value of PrefabKeys has an entry here, so the indexer lookup in RecordDeath cannot
        /// miss.
        /// </summary>
        private static readonly Dictionary<string, string> GlobalKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"NeckLord","defeated_neck_lord"},{"GreydwarfLord","defeated_greydwarf_lord"},
            {"DraugrLord","defeated_draugr_lord"},{"FenringLord","defeated_fenring_lord"},
            {"LoxLord","defeated_lox_lord"},{"SeekerLord","defeated_seeker_lord"},
            {"ValkyrieLord","defeated_faller_valkyrie_lord"},{"DeepNorth","defeated_gammeltroll_lord"}
        };

        /// <summary>Accept either BiomeLords' native Lord key or the equivalent global kill key.</summary>
        public static bool Defeated(bool nativeResult, string bossKey)
        {
            // A true native result always wins; only false results are rechecked against global
            // keys.
            if (nativeResult) return true;
            string globalKey;
            // Either the plain key or its prefixed variant counts; with no zone system, a null
            // boss key or an unknown key the answer is false.
            return ZoneSystem.instance != null && bossKey != null && GlobalKeys.TryGetValue(bossKey, out globalKey)
                && (ZoneSystem.instance.GetGlobalKey(globalKey)
                    || ZoneSystem.instance.GetGlobalKey("biomelords_" + globalKey));
        }

        /// <summary>
        /// Appends the fixed guide text after a blank line each time it is called, without checking
        /// whether it is already present.
        /// </summary>
        public static string AppendGuide(string text)
        {
            return text + "\n\n" +
                "ASCENSIÓN DE BIOMAS: cada primera victoria mundial de un jefe asociado suma una etapa. "
                + "Praderas: Eikthyr, Asmodeus, Neck Lord; Bosque Negro: El Sabio, Svålt, Greydwarf Lord; "
                + "Pantano: Masaósea, Vrykolathas, Draugr Lord; Montaña: Moder, Brutalis, Fenring Lord; "
                + "Planicies: Yagluth, Sythrak, Lox Lord; Brumosas: Reina, Seeker Lord; Ceniza: Fader, "
                + "Valquiria Lord; Norte: Frozen King final, Gammeltroll Lord; Océano: Jörmungandr, "
                + "Masaósea, Moder. Solo cuentan jefes presentes y derrotados.\n"
                + "Daño salvaje adicional por etapa: Fácil +5%, Normal +15%, Difícil +25%, Supreme +40%; "
                + "se suman etapas distintas (en Difícil, tres etapas: x1.75). Repetir un jefe no suma otra "
                + "etapa. Las promociones de tier dependen de especie y estrellas; la vida de nuevas "
                + "apariciones refleja el tier. Las nuevas derrotas de Lords cuentan globalmente aunque su "
                + "mod use progreso personal.\n"
                + "ALTARES MONSTRUM: Eikthyr revela Asmodeus, El Sabio revela Svålt y Masaósea revela "
                + "Vrykolathas, siempre que el altar exista registrado en el mundo. Si falta su registro, "
                + "el servidor intenta recuperar automáticamente un solo altar con el generador nativo y las "
                + "reglas originales de Monstrum, únicamente en zonas sin explorar. Después lo revela al "
                + "jugador. No necesitas volver a matar al jefe ni ejecutar Upgrade World. No se regeneran "
                + "otras ubicaciones ni se alteran zonas exploradas. Si no existe terreno válido, el log "
                + "explica el fallo; no se fuerza un marcador falso.";
        }

        /// <summary>Record the first world defeat of a Lord as a native global key.</summary>
        public static void RecordDeath(Character creature)
        {
            // Only dead, untamed, non-player creatures count, and only while the zone system and
            // network exist.
            if (creature == null || creature.IsPlayer() || creature.IsTamed() || !creature.IsDead()
                || ZoneSystem.instance == null || ZNet.instance == null) return;
            ZNetView view = creature.GetComponent<ZNetView>();
            // Only the network owner continues, so one peer records each death.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            // Any boss death notifies SpecialTiers, including bosses that have no mapping below.
            if (creature.IsBoss()) SpecialTiers.EventChangedForBoss();
            string prefab = Utils.GetPrefabName(creature.gameObject), bossKey;
            // Prefabs outside the map stop here, after the boss notification.
            if (!PrefabKeys.TryGetValue(prefab, out bossKey)) return;
            string globalKey = GlobalKeys[bossKey];
            // Passing false checks only the global keys, so repeat kills return here without
            // adding a stage.
            if (Defeated(false, bossKey)) return;
            ZoneSystem.instance.SetGlobalKey(globalKey);
            // A second notification follows the new key so that tiers see the change.
            SpecialTiers.EventChangedForBoss();
            Log.LogInfo("World biome ascension submitted through native global-key route: " + bossKey + " -> "
                + globalKey + ". Repeated kills do not add stages.");
            // The tip is queued only on the server with a local player; world UID and boss key in
            // the tip key give each world and boss its own tip, which Queue skips once it has been
            // seen.
            if (ZNet.instance.IsServer() && Player.m_localPlayer != null)
                AdviceFeature.Queue("tamemate_lord_ascension_" + ZNet.instance.GetWorldUID() + "_" + bossKey,
                    "El bioma se fortalece", "La primera derrota mundial de " + bossKey
                    + " añade un nivel de ascensión a su bioma. Se suma a los otros jefes de esa región, aunque BiomeLords use progreso personal. Repetir el mismo jefe no añade otro nivel. El preset determina el daño adicional; los tiers y las nuevas apariciones reflejan la progresión. Consulta F11.", "tamemate_guide");
        }
    }

    [HarmonyPatch(typeof(ZoneSystem), "RPC_GlobalKeys")]
    internal static class BiomeProgressionSync
    {
        [HarmonyPostfix] private static void Postfix()
        {
            // Runs after every received global-key update, so tier state is refreshed on that peer
            // as well.
            SpecialTiers.EventChangedForBoss();
        }
    }
}

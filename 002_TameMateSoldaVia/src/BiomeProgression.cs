/*
 * Records the first kill of each listed lord as a world global key. A stage counts as defeated if
 * either that key or a copy prefixed with "biomelords_" is set. PrefabKeys maps creature prefab
 * names to stage names, and GlobalKeys maps stage names to key names. RecordDeath runs only on the
 * owner of a dead, untamed, non-player creature. It refreshes boss tiers and sets the key if
 * neither form exists; on the server with a local player, it also queues a tip once per world and
 * stage. BiomeProgressionSync refreshes tiers again whenever global keys arrive.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using BepInEx.Logging;

namespace TameMate.SoldaVia
{
    // A world boss is a shared biome phase. Either the global key or BiomeLords'
    // prefixed key counts as defeated.
    public static class BiomeProgression
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("TameMate Progression");
        /// <summary>
        /// Lookups ignore case. GammeltrollLord maps to the stage "DeepNorth", whose key is
        /// defeated_gammeltroll_lord.
        /// </summary>
        private static readonly Dictionary<string, string> PrefabKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "NeckLord","NeckLord" }, { "GreydwarfShamanLord","GreydwarfLord" },
            { "DraugrEliteLord","DraugrLord" }, { "FenringLord","FenringLord" },
            { "LoxLord","LoxLord" }, { "SeekerLord","SeekerLord" },
            { "FallerValkyrieLord","ValkyrieLord" }, { "GammeltrollLord","DeepNorth" }
        };
        private static readonly Dictionary<string, string> GlobalKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "NeckLord","defeated_neck_lord" }, { "GreydwarfLord","defeated_greydwarf_lord" },
            { "DraugrLord","defeated_draugr_lord" }, { "FenringLord","defeated_fenring_lord" },
            { "LoxLord","defeated_lox_lord" }, { "SeekerLord","defeated_seeker_lord" },
            { "ValkyrieLord","defeated_faller_valkyrie_lord" }, { "DeepNorth","defeated_gammeltroll_lord" }
        };

        public static bool Defeated(bool nativeResult, string bossKey)
        {
            // The game's own answer wins first; a true native result skips the key lookups.
            if (nativeResult) return true;
            string key;
            // Example: "LoxLord" is defeated if "defeated_lox_lord" or
            // "biomelords_defeated_lox_lord" is set. Stages not listed in GlobalKeys always return
            // false.
            return ZoneSystem.instance != null && bossKey != null && GlobalKeys.TryGetValue(bossKey, out key)
                && (ZoneSystem.instance.GetGlobalKey(key) || ZoneSystem.instance.GetGlobalKey("biomelords_" + key));
        }

        public static string AppendGuide(string text)
        {
            return BalanceGuide0738.Biomes(text);
        }

        // The first defeat of a world lord is recorded once through the native global-key route.
        public static void RecordDeath(Character creature)
        {
            if (creature == null || creature.IsPlayer() || creature.IsTamed() || !creature.IsDead()) return;
            if (ZoneSystem.instance == null || ZNet.instance == null) return;
            ZNetView view = creature.GetComponent<ZNetView>();
            // Only the network owner of the creature continues, so each kill is handled on one
            // peer.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            // Any boss death refreshes tiers, even when its prefab is not one of the listed lords.
            if (creature.IsBoss()) SpecialTiers.EventChangedForBoss();
            string stage;
            if (!PrefabKeys.TryGetValue(Utils.GetPrefabName(creature.gameObject), out stage)) return;
            string key = GlobalKeys[stage];
            // A stage already defeated in either key form returns here, so repeated kills set no
            // key and queue no tip.
            if (Defeated(false, stage)) return;
            ZoneSystem.instance.SetGlobalKey(key);
            SpecialTiers.EventChangedForBoss();
            Log.LogInfo("World biome ascension submitted through native global-key route: " + stage + " -> " + key + ". Repeated kills do not add stages.");
            // The tip key contains the world UID and the stage, so each world shows its own tip
            // for each stage.
            if (ZNet.instance.IsServer() && Player.m_localPlayer != null)
                AdviceFeature.Queue("tamemate_lord_ascension_" + ZNet.instance.GetWorldUID() + "_" + stage, ModLanguage.Text("El bioma se fortalece"),
                    ModLanguage.Text("La primera derrota mundial de ") + stage + ModLanguage.Text(" añade un nivel de ascensión a su bioma. Se suma a los otros jefes de esa región, aunque BiomeLords use progreso personal. Repetir el mismo jefe no añade otro nivel. El preset determina el daño adicional; los tiers y las nuevas apariciones reflejan la progresión. Consulta F11."), "tamemate_guide");
        }
    }

    // Boss tiers are refreshed whenever global keys arrive.
    [HarmonyPatch(typeof(ZoneSystem), "RPC_GlobalKeys")]
    internal static class BiomeProgressionSync
    {
        [HarmonyPostfix] private static void Postfix() { SpecialTiers.EventChangedForBoss(); }
    }
}

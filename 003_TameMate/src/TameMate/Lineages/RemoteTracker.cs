/*
 * Shows the taming state of an untamed creature under the crosshair by adding to the game's
 * crosshair update. Init binds two config entries, adds a postfix to Hud.UpdateCrosshair, and
 * caches a tier badge method and delegates for Tameable's tameness and remaining-time getters. On
 * each crosshair update the postfix calls UpdateRemoteHover, which filters the hover target and
 * calls InspectCreature to fill a TamingStatusInfo. It then writes FormatRemoteHoverText's rich
 * text into the hover name and tints the crosshair. Chest food counts come from ChestFoodQuery and
 * are cached for one creature at a time, for up to two seconds, in static fields shared by every
 * caller, including ScanLocalTamingCreatures.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TameMate.Lineages
{
    /// <summary>
    /// Estructura de datos pura de inspección remota de doma.
    /// </summary>
    public sealed class TamingStatusInfo
    {
        public Character Target;
        public Tameable Tameable;
        public string Name;
        public string Species;
        public string TierBadge;
        /// <summary>
        /// Creature level minus one, never below zero.
        /// </summary>
        public int Stars;
        public float Distance;
        /// <summary>
        /// Tameness divided by 100 and clamped to 0..1; sets the length of the progress bar.
        /// </summary>
        public float TamingProgress01;
        public int Tameness;
        public float TimeRemaining;
        public bool IsHungry;
        public bool IsAlerted;
        /// <summary>
        /// True only with a valid network view while the creature is neither alerted nor hungry;
        /// the remaining-time text is shown only then.
        /// </summary>
        public bool IsSimulating;
        public string FedStatusText;
        public string SimulationStatusText;
        public int CompatibleFoodInChests;
        /// <summary>
        /// Localized food name with the chest count appended, or a fixed no-food text in the
        /// current language.
        /// </summary>
        public string ChestFoodName;
        public float ChestFeedingRange;
        public bool ChestFeedingEnabled;
    }

    /// <summary>
    /// Rastreador de criaturas en doma remota (Estilo Pokémon GO).
    /// </summary>
    public static class RemoteTamingTracker
    {
        // ─── SOLDAVIA MASTER SWITCHES & CONFIGURATIONS ───
        public static ConfigEntry<float> TameInspectionRange;
        public static ConfigEntry<bool> ShowRemoteTamingHud;

        // ─── CACHING STATE ───
        private static float s_lastChestScanTime = 0f;
        /// <summary>
        /// Cache for ScanChestsForFood, keyed by the last creature's instance ID and by the chest
        /// range, enabled flag and food-only flag seen at scan time. It holds one creature, so
        /// alternating targets cause a fresh query each time.
        /// </summary>
        private static int s_cachedFoodCount = 0;
        private static int s_lastScannedCreatureId = -1;
        private static float s_cachedChestRange = 0f;
        private static bool s_cachedFeedingEnabled = false;
        private static bool s_cachedOnlyFood = false;

        // ─── REFLECTION CACHE ───
        private static MethodInfo s_getTierBadgeMethod = null;
        /// <summary>
        /// Open-instance delegates over Tameable's GetTameness and GetRemainingTime; while either
        /// is null, InspectCreature reports 0 for that value.
        /// </summary>
        private static Func<Tameable, int> s_getTameness = null;
        private static Func<Tameable, float> s_getRemainingTime = null;

        public static void Init(Harmony harmony, ConfigFile config)
        {
            if (config != null)
            {
                // Entries are bound only when a config file is given. Otherwise they stay null,
                // the range falls back to 30 m and the HUD counts as enabled.
                TameInspectionRange = config.Bind("RemoteTaming", "InspectionRange", 30.0f, "Distancia máxima en metros para consultar el porcentaje y estado de domesticación apuntando a la criatura (se sincroniza con el alcance de cofres).");
                ShowRemoteTamingHud = config.Bind("RemoteTaming", "ShowRemoteTamingHud", true, "Muestra el estado detallado de domesticación, hambre y cofres en el punto de mira.");
            }

            if (harmony != null)
            {
                try
                {
                    // The postfix runs after the game has filled the hover text, so the text
                    // written in UpdateRemoteHover replaces it.
                    MethodInfo hudUpdateCrosshair = AccessTools.Method(typeof(global::Hud), "UpdateCrosshair", new Type[] { typeof(global::Player), typeof(float) });
                    if (hudUpdateCrosshair != null)
                    {
                        HarmonyMethod postfix = new HarmonyMethod(AccessTools.Method(typeof(RemoteTamingTracker), nameof(Hud_UpdateCrosshair_Postfix)));
                        harmony.Patch(hudUpdateCrosshair, postfix: postfix);
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[TameMate] RemoteTamingTracker crosshair patch warning: " + ex.Message);
                }
            }

            // Inicializar ChestFoodQuery
            try
            {
                // All these steps share one try. An exception from Initialize or from any binding,
                // including a CreateDelegate signature mismatch, skips every binding after it and
                // is dropped silently.
                TameMate.Lineages.ChestFoodQuery.Initialize();

                // Binding reflection caché para métodos del core
                Type seType = Type.GetType("TameMate.SupremeTierEngine, TameMate");
                // Assembly-qualified lookup in the assembly named TameMate; a null result leaves
                // the tier badge empty.
                if (seType != null)
                {
                    s_getTierBadgeMethod = seType.GetMethod("GetTierBadge", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(Character) }, null);
                }

                MethodInfo getTamenessInfo = AccessTools.Method(typeof(Tameable), "GetTameness");
                if (getTamenessInfo != null)
                {
                    s_getTameness = (Func<Tameable, int>)Delegate.CreateDelegate(typeof(Func<Tameable, int>), getTamenessInfo);
                }

                MethodInfo getRemainingInfo = AccessTools.Method(typeof(Tameable), "GetRemainingTime");
                if (getRemainingInfo != null)
                {
                    s_getRemainingTime = (Func<Tameable, float>)Delegate.CreateDelegate(typeof(Func<Tameable, float>), getRemainingInfo);
                }
            }
            catch { }
        }

        public static float GetMaxInspectionRange()
        {
            // Values of 5 or less fall back to 30; for example, a configured 3 gives 30, while 45
            // is used as is.
            if (TameInspectionRange != null && TameInspectionRange.Value > 5f)
            {
                return TameInspectionRange.Value;
            }
            return 30.0f;
        }

        public static void Hud_UpdateCrosshair_Postfix(global::Hud __instance, global::Player player, float bowDrawPercentage)
        {
            UpdateRemoteHover(__instance, player);
        }

        /// <summary>
        /// Lógica pura de inspección remota apuntando a criaturas con Tame.
        /// Se desacopla de Harmony (permitiendo testeo unitario in-game y offline) y gestiona 
        /// la prioridad explícita de Ray 2: si Ray 1 (recursos/objetos) está ocupado, Ray 2 NO se inspecciona.
        /// </summary>
        public static void UpdateRemoteHover(global::Hud hud, global::Player player)
        {
            // Only the local player's own crosshair update is handled.
            if (hud == null || player == null || player != global::Player.m_localPlayer)
            {
                return;
            }

            if (ShowRemoteTamingHud != null && !ShowRemoteTamingHud.Value)
            {
                return;
            }

            // ─── ESTRICTA PRIORIDAD: Si el Ray 1 está sobre un objeto colocable o recurso de naturaleza, 
            // el jugador está construyendo/atacando un objeto, NO inspeccionamos doma remota.
            if (player.GetHoverObject() != null)
            {
                return;
            }

            Character hoverCreature = player.GetHoverCreature();

            if (hoverCreature == null || hoverCreature.IsPlayer())
            {
                return;
            }

            Tameable tameable = hoverCreature.GetComponent<Tameable>();
            // Creatures without a Tameable component, and ones already tamed, keep the game's own
            // hover text.
            if (tameable == null || hoverCreature.IsTamed())
            {
                return;
            }

            // Called before the range check, so advice fires for tameable creatures both inside
            // and beyond the inspection range.
            ContextualAdviceEngine.OnHoverTameable(player, hoverCreature);

            float dist = Vector3.Distance(player.transform.position, hoverCreature.transform.position);
            float maxRange = GetMaxInspectionRange();
            if (dist > maxRange)
            {
                return;
            }

            // Inspeccionar estado de la criatura
            TamingStatusInfo info = InspectCreature(hoverCreature, tameable, player, dist);
            if (info == null)
            {
                return;
            }

            // Formatear y asignar al texto flotante del crosshair
            string formattedText = FormatRemoteHoverText(info);
            if (!string.IsNullOrEmpty(formattedText))
            {
                // Overwrites the hover name set by the game; an empty result leaves the game's
                // text and crosshair colour untouched.
                hud.m_hoverName.text = formattedText;

                // Tinte cian distintivo
                if (hud.m_crosshair != null)
                {
                    hud.m_crosshair.color = new Color(0.2f, 0.9f, 1.0f, 0.95f);
                }
            }
        }

        /// <summary>
        /// Inspecciona los parámetros de doma y hambre de una criatura individual.
        /// </summary>
        public static TamingStatusInfo InspectCreature(Character c, Tameable t, Player p, float dist)
        {
            if (c == null || t == null) return null;

            // Example: tameness 57 gives progress 0.57; a tameness above 100 is still clamped to 1
            // for the bar, while the raw number is shown as the percentage.
            int tame = s_getTameness != null ? s_getTameness(t) : 0;
            float prog01 = Mathf.Clamp01(tame / 100f);
            float timeRem = s_getRemainingTime != null ? s_getRemainingTime(t) : 0f;

            bool hungry = t.IsHungry();

            BaseAI ai = c.GetComponent<BaseAI>();
            bool alerted = ai != null && ai.IsAlerted();

            ZNetView nview = c.GetComponent<ZNetView>();
            bool validNetView = nview != null && nview.IsValid();
            // Simulation counts as running only with a valid network view while the creature is
            // calm and fed.
            bool simulating = validNetView && !alerted && !hungry;

            // Escanear cofres del corral dentro del rango compartido.
            int foodInChests;
            string chestFoodName;
            // Goes through the two-second cache, so repeated crosshair frames on the same creature
            // do not query chests again.
            ScanChestsForFood(c, out foodInChests, out chestFoodName);

            // Example: level 3 gives two stars; level 1 or lower gives none.
            int stars = Mathf.Max(0, c.GetLevel() - 1);
            string badge = GetTierBadge(c);

            string fedStatus;
            if (hungry)
            {
                fedStatus = TameMate.SoldaVia.ModLanguage.IsEnglish
                    ? ("<color=#FF6666>Hungry</color>")
                    : ("<color=#FF6666>Hambriento</color>");
            }
            else
            {
                fedStatus = TameMate.SoldaVia.ModLanguage.IsEnglish
                    ? ("<color=#00FF7F>Full (eating)</color>")
                    : ("<color=#00FF7F>Saciado (comiendo)</color>");
            }

            string simStatus;
            // Checks run in priority order: a missing or invalid network view wins over alerted,
            // and alerted wins over hungry.
            if (!validNetView)
            {
                simStatus = TameMate.SoldaVia.ModLanguage.IsEnglish
                    ? ("<color=#FFCC00>Waiting for creature state</color>")
                    : ("<color=#FFCC00>Esperando estado de la criatura</color>");
            }
            else if (alerted)
            {
                simStatus = TameMate.SoldaVia.ModLanguage.IsEnglish
                    ? ("<color=#FF4444>Paused (Alerted / Panicked)</color>")
                    : ("<color=#FF4444>Pausado (Asustado / En alerta)</color>");
            }
            else if (hungry)
            {
                simStatus = TameMate.SoldaVia.ModLanguage.IsEnglish
                    ? ("<color=#FF8844>Paused (Waiting for food)</color>")
                    : ("<color=#FF8844>Pausado (Esperando alimento)</color>");
            }
            else
            {
                simStatus = TameMate.SoldaVia.ModLanguage.IsEnglish
                    ? ("<color=#00FF7F>Active (Taming...)</color>")
                    : ("<color=#00FF7F>Activo (Domesticándose...)</color>");
            }

            return new TamingStatusInfo
            {
                Target = c,
                Tameable = t,
                Name = c.GetHoverName(),
                Species = c.m_name,
                TierBadge = badge,
                Stars = stars,
                Distance = dist,
                TamingProgress01 = prog01,
                Tameness = tame,
                TimeRemaining = timeRem,
                IsHungry = hungry,
                IsAlerted = alerted,
                IsSimulating = simulating,
                FedStatusText = fedStatus,
                SimulationStatusText = simStatus,
                CompatibleFoodInChests = foodInChests,
                ChestFoodName = string.IsNullOrEmpty(chestFoodName)
                    ? (TameMate.SoldaVia.ModLanguage.IsEnglish ? "No food in chests" : "Sin comida en cofres")
                    : chestFoodName,
                ChestFeedingRange = TameMate.Lineages.ChestFoodQuery.Range,
                ChestFeedingEnabled = TameMate.Lineages.ChestFoodQuery.Enabled(c)
            };
        }

        /// <summary>
        /// Escanea cofres cercanos buscando comida compatible. Se cachea cada 2 segundos para evitar lag.
        /// </summary>
        private static void ScanChestsForFood(Character c, out int totalCount, out string sampleName)
        {
            // Outputs are reset first, so the early return for a null creature yields zero and an
            // empty name.
            totalCount = 0;
            sampleName = "";
            if (c == null) return;

            int cid = c.GetInstanceID();
            float currentRange = TameMate.Lineages.ChestFoodQuery.Range;
            bool enabled = TameMate.Lineages.ChestFoodQuery.Enabled(c);
            bool onlyFood = TameMate.Lineages.ChestFoodQuery.OnlyFoodChests;

            // Si ya escaneamos esta misma criatura hace menos de 2s y no han cambiado configuraciones
            if (cid == s_lastScannedCreatureId && Time.time - s_lastChestScanTime < 2f &&
                currentRange == s_cachedChestRange && enabled == s_cachedFeedingEnabled && onlyFood == s_cachedOnlyFood)
            {
                // A cache hit needs the same creature instance, under two seconds of game time
                // since the last scan, and unchanged range, enabled and food-only settings. The
                // stored name already carries its count suffix.
                totalCount = s_cachedFoodCount;
                sampleName = s_cachedFoodName;
                return;
            }

            // Cache keys are stored before the query, so even an empty result is reused for the
            // next two seconds.
            s_lastScannedCreatureId = cid;
            s_lastChestScanTime = Time.time;
            s_cachedChestRange = currentRange;
            s_cachedFeedingEnabled = enabled;
            s_cachedOnlyFood = onlyFood;

            // Consulta de comida en cofres
            Container unusedContainer;
            ItemDrop.ItemData unusedItem;
            // Only the total count and a sample item name are kept from the query.
            totalCount = TameMate.Lineages.ChestFoodQuery.Find(c, false, out unusedContainer, out unusedItem, out sampleName);

            // Localizar nombre del item si se encontró comida
            if (!string.IsNullOrEmpty(sampleName) && Localization.instance != null)
            {
                sampleName = Localization.instance.Localize(sampleName);
            }

            if (totalCount > 0 && !string.IsNullOrEmpty(sampleName))
            {
                // Example: a localized name Raspberries with a count of 12 becomes Raspberries
                // (12).
                sampleName = sampleName + " (" + totalCount + ")";
            }

            s_cachedFoodCount = totalCount;
            s_cachedFoodName = sampleName;
        }

        /// <summary>
        /// Declared apart from the other cache fields but written together with s_cachedFoodCount.
        /// </summary>
        private static string s_cachedFoodName = "";

        private static string GetTierBadge(Character c)
        {
            try
            {
                if (s_getTierBadgeMethod != null)
                {
                    // Reflection call into the tier engine; an exception or a missing method gives
                    // an empty badge, which FormatRemoteHoverText omits.
                    return (string)s_getTierBadgeMethod.Invoke(null, new object[] { c });
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Formatea el texto para el crosshair usando un formato compacto y responsivo con marcado Unity Rich Text.
        /// </summary>
        public static string FormatRemoteHoverText(TamingStatusInfo info)
        {
            if (info == null) return "";

            StringBuilder sb = new StringBuilder();
            sb.Append("<color=#00E5FF><b>").Append(info.Name).Append("</b></color>");

            // One gold star glyph per star, written only when the creature has any.
            if (info.Stars > 0)
            {
                sb.Append(" <color=#FFD700>");
                for (int i = 0; i < info.Stars; i++)
                {
                    sb.Append("★");
                }
                sb.Append("</color>");
            }

            if (!string.IsNullOrEmpty(info.TierBadge))
            {
                sb.Append(" ").Append(info.TierBadge);
            }

            sb.Append("  <size=12><color=#A0A0A0>(").Append(info.Distance.ToString("F1")).Append("m)</color></size>\n");

            // Barra de progreso premium de píldoras (16 segmentos)
            int barWidth = 16;
            // Example: progress 0.57 times 16 is 9.12, rounded to 9 filled and 7 empty segments;
            // the Max guard keeps the empty count from going negative.
            int safeProg = Mathf.RoundToInt(info.TamingProgress01 * barWidth);
            string strBar = new string('█', safeProg) + new string('░', Mathf.Max(0, barWidth - safeProg));

            // Colour by raw tameness: #00FF7F at 80 or above, #00E5FF from 40 to 79, #FFD700 below
            // 40.
            string colorHex = info.Tameness >= 80 ? "#00FF7F" : (info.Tameness >= 40 ? "#00E5FF" : "#FFD700");
            sb.Append("<color=").Append(colorHex).Append(">")
              .Append(TameMate.SoldaVia.ModLanguage.IsEnglish ? "Taming: [" : "Doma: [")
              .Append(strBar).Append("] ")
              .Append(info.Tameness).Append("%</color>");

            // Example: 125.7 seconds shows as ~2m 5s; the text is hidden when the time is zero or
            // the creature is not simulating.
            if (info.TimeRemaining > 0 && info.IsSimulating)
            {
                int mins = Mathf.FloorToInt(info.TimeRemaining / 60);
                int secs = Mathf.FloorToInt(info.TimeRemaining % 60);
                sb.Append("  <size=11><color=#A0A0A0>(~")
                  .Append(mins).Append("m ")
                  .Append(secs).Append("s)</color></size>");
            }

            sb.Append("\n");

            sb.Append(TameMate.SoldaVia.ModLanguage.IsEnglish ? "<size=12>• Feeding: " : "<size=12>• Alimentación: ")
              .Append(info.FedStatusText).Append("</size>\n");

            sb.Append(TameMate.SoldaVia.ModLanguage.IsEnglish ? "<size=12>• Simulation: " : "<size=12>• Simulación: ")
              .Append(info.SimulationStatusText).Append("</size>\n");

            // Inventario de cofres compatible
            if (!info.ChestFeedingEnabled)
            {
                // Disabled chest feeding takes precedence over any count. Otherwise a positive
                // count shows the food name, and zero shows the range, formatted so 30 reads as 30
                // and 12.5 as 12.5.
                sb.Append(TameMate.SoldaVia.ModLanguage.IsEnglish
                    ? ("<size=12>• Corral chests: disabled in settings</size>")
                    : ("<size=12>• Cofres de corral: desactivados en configuración</size>"));
            }
            else if (info.CompatibleFoodInChests > 0)
            {
                sb.Append(TameMate.SoldaVia.ModLanguage.IsEnglish ? "<size=12>• Corral chests: <color=#00FF7F>" : "<size=12>• Cofres de corral: <color=#00FF7F>")
                  .Append(info.ChestFoodName)
                  .Append(TameMate.SoldaVia.ModLanguage.IsEnglish ? " available</color></size>" : " disponibles</color></size>");
            }
            else
            {
                sb.Append(TameMate.SoldaVia.ModLanguage.IsEnglish ? "<size=12>• Corral chests: <color=#FF8844>No compatible food within " : "<size=12>• Cofres de corral: <color=#FF8844>Sin alimento compatible en ")
                  .Append(info.ChestFeedingRange.ToString("0.#"))
                  .Append(" m</color></size>");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Utilidad para filtrar la lista compartida de criaturas locales apuntando solo a tameables en doma.
        /// </summary>
        public static List<TamingStatusInfo> ScanLocalTamingCreatures(float radius)
        {
            // Returns an empty list, never null, when there is no local player or no character
            // list.
            List<TamingStatusInfo> results = new List<TamingStatusInfo>();
            Player p = Player.m_localPlayer;
            if (p == null) return results;

            Vector3 pos = p.transform.position;
            List<Character> allChars = Character.GetAllCharacters();
            if (allChars == null) return results;

            for (int i = 0; i < allChars.Count; i++)
            {
                Character c = allChars[i];
                // Unlike the crosshair path, dead creatures are skipped here, and there is no
                // inspection-range cap, only the given radius, compared inclusively.
                if (c == null || c.IsPlayer() || c.IsTamed() || c.IsDead())
                {
                    continue;
                }

                Tameable t = c.GetComponent<Tameable>();
                if (t == null)
                {
                    continue;
                }

                float d = Vector3.Distance(pos, c.transform.position);
                if (d <= radius)
                {
                    // Each inspection queries chests through the single-entry cache, so a scan
                    // over several creatures runs a chest query for each one that differs from the
                    // previous.
                    TamingStatusInfo info = InspectCreature(c, t, p, d);
                    if (info != null)
                    {
                        results.Add(info);
                    }
                }
            }

            // Nearest first.
            results.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            return results;
        }
    }
}

/*
 * Recolors and enlarges the game's floating damage numbers according to who dealt the hit. A
 * Harmony prefix on Character.ApplyDamage records the attacker, the target and a critical flag in
 * a per-thread context. A postfix on DamageText.AddInworldText restyles the text entry just
 * created from that context, and a postfix on ApplyDamage clears it again. Coloring by attacker
 * therefore needs AddInworldText to run on the same thread between the two ApplyDamage hooks; text
 * created outside that window is colored only from its mySelf flag. Scale and colors come from
 * BepInEx config entries and are cached in static fields that are refreshed whenever an entry
 * changes.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TameMate.Lineages
{
    public static class FloatingCombatDamage
    {
        /// <summary>
        /// Keeps Install from patching twice; it is set only after both hooks are in place, and
        /// cleared on failure or by Uninstall.
        /// </summary>
        private static bool s_isInstalled = false;
        private static ManualLogSource s_logger = null;
        private static Harmony s_harmonyInstance = null;
        /// <summary>
        /// Cap on warnings from the hook bodies, so a hook that throws on every hit logs at most
        /// three times until Install or Uninstall resets the counter.
        /// </summary>
        private const int MaxVisualErrorLogs = 3;
        private static int s_visualErrorLogCount = 0;

        /// <summary>
        /// Each thread has its own copy and starts with the default struct, where HasContext is
        /// false, so damage handled on one thread cannot tint text created on another.
        /// </summary>
        [ThreadStatic]
        private static CombatDamageContext s_currentContext;

        // Reflection fields
        private static readonly FieldInfo s_worldTextsField = AccessTools.Field(typeof(DamageText), "m_worldTexts");
        /// <summary>
        /// Resolved lazily from the runtime type of the first world-text entry seen, because that
        /// type is only reached through the list, then reused on every later call.
        /// </summary>
        private static FieldInfo s_textFieldField = null;

        public static ConfigEntry<bool> ConfigEnabled;
        public static ConfigEntry<float> ConfigScale;
        public static ConfigEntry<float> ConfigOutlineWidth;
        public static ConfigEntry<string> ConfigColorPlayer;
        public static ConfigEntry<string> ConfigColorCompanion;
        public static ConfigEntry<string> ConfigColorWild;
        public static ConfigEntry<string> ConfigColorCritical;

        /// <summary>
        /// Treated as enabled until InitializeConfig has bound the entry.
        /// </summary>
        public static bool Enabled => ConfigEnabled != null ? ConfigEnabled.Value : true;
        public static float DamageScale => s_cachedScale;
        public static Color ColorPlayer => s_cachedColorPlayer;
        public static Color ColorCompanion => s_cachedColorCompanion;
        public static Color ColorWild => s_cachedColorWild;
        public static Color ColorCritical => s_cachedColorCritical;

        /// <summary>
        /// These defaults match the config defaults, so styling works even before any config is
        /// bound.
        /// </summary>
        private static float s_cachedScale = 2.0f;
        private static Color s_cachedColorPlayer = Color.white;
        private static Color s_cachedColorCompanion = new Color(0.27f, 0.98f, 0.27f, 1f);
        private static Color s_cachedColorWild = new Color(1.0f, 0.2f, 0.2f, 1f);
        private static Color s_cachedColorCritical = new Color(1.0f, 0.84f, 0.0f, 1f);

        public static void UpdateCachedSettings()
        {
            // Scale is clamped to 0.5–4.0, so a configured 6.0 becomes 4.0 and 0.1 becomes 0.5;
            // each color falls back to its built-in default when its entry is unbound or its
            // string does not parse.
            s_cachedScale = ConfigScale != null ? Mathf.Clamp(ConfigScale.Value, 0.5f, 4.0f) : 2.0f;
            s_cachedColorPlayer = ParseColor(ConfigColorPlayer != null ? ConfigColorPlayer.Value : "#FFFFFF", Color.white);
            s_cachedColorCompanion = ParseColor(ConfigColorCompanion != null ? ConfigColorCompanion.Value : "#44FF44", new Color(0.27f, 0.98f, 0.27f, 1f));
            s_cachedColorWild = ParseColor(ConfigColorWild != null ? ConfigColorWild.Value : "#FF3333", new Color(1.0f, 0.2f, 0.2f, 1f));
            s_cachedColorCritical = ParseColor(ConfigColorCritical != null ? ConfigColorCritical.Value : "#FFD700", new Color(1.0f, 0.84f, 0.0f, 1f));
        }

        /// <summary>
        /// Returns fallback for null, empty or unparsable strings; parsing uses Unity's
        /// ColorUtility.TryParseHtmlString, so a value such as "#FF3333" is accepted.
        /// </summary>
        private static Color ParseColor(string hex, Color fallback)
        {
            if (string.IsNullOrEmpty(hex))
                return fallback;
            if (ColorUtility.TryParseHtmlString(hex, out Color parsed))
                return parsed;
            return fallback;
        }

        /// <summary>
        /// Binds every entry under the "FloatingDamage" section and subscribes the scale and color
        /// entries so runtime edits refresh the cache, then fills the cache once from the loaded
        /// values. A null config leaves the entries unbound and the defaults in effect.
        /// </summary>
        public static void InitializeConfig(ConfigFile config)
        {
            if (config == null)
                return;

            ConfigEnabled = config.Bind<bool>("FloatingDamage", "Enabled", true, "Habilitar indicadores flotantes de daño inspirados en ARK (sistema nativo).");
            ConfigScale = config.Bind<float>("FloatingDamage", "Scale", 2.0f, "Tamaño de los números de daño relativo al original (2.0 = 200%).");
            ConfigOutlineWidth = config.Bind<float>("FloatingDamage", "OutlineWidth", 0.25f, "Configuración preservada para compatibilidad de archivo.");
            ConfigColorPlayer = config.Bind<string>("FloatingDamage", "ColorPlayer", "#FFFFFF", "Color hexadecimal para daño infligido por el jugador (Blanco).");
            ConfigColorCompanion = config.Bind<string>("FloatingDamage", "ColorCompanion", "#44FF44", "Color hexadecimal para daño infligido por compañeros domesticados propios (Verde).");
            ConfigColorWild = config.Bind<string>("FloatingDamage", "ColorWild", "#FF3333", "Color hexadecimal para daño infligido por criaturas salvajes (Rojo).");
            ConfigColorCritical = config.Bind<string>("FloatingDamage", "ColorCritical", "#FFD700", "Color hexadecimal para golpes críticos verificados (Dorado).");

            // Enabled is not subscribed, because every hook call reads it straight from its entry.
            ConfigScale.SettingChanged += (object sender, EventArgs args) => UpdateCachedSettings();
            ConfigColorPlayer.SettingChanged += (object sender, EventArgs args) => UpdateCachedSettings();
            ConfigColorCompanion.SettingChanged += (object sender, EventArgs args) => UpdateCachedSettings();
            ConfigColorWild.SettingChanged += (object sender, EventArgs args) => UpdateCachedSettings();
            ConfigColorCritical.SettingChanged += (object sender, EventArgs args) => UpdateCachedSettings();

            UpdateCachedSettings();
        }

        /// <summary>
        /// Patches the two game methods and marks the system installed; once installation has
        /// succeeded, later calls are ignored. On any failure it removes the patches made through
        /// this Harmony instance, clears the state and rethrows, so the caller still sees the
        /// exception.
        /// </summary>
        public static void Install(Harmony harmony, ManualLogSource logger, ConfigFile config = null)
        {
            if (s_isInstalled)
                return;

            s_logger = logger;
            s_harmonyInstance = harmony;
            s_visualErrorLogCount = 0;
            if (config != null)
                InitializeConfig(config);
            else
                UpdateCachedSettings();

            try
            {
                // 1. Target ApplyDamage(HitData hit, bool showDamageText, HitData.DamageModifier damageModifier)
                MethodInfo targetApplyDamage = AccessTools.Method(typeof(Character), "ApplyDamage", new Type[] { typeof(HitData), typeof(bool), typeof(HitData.DamageModifier) });
                if (targetApplyDamage == null)
                    targetApplyDamage = AccessTools.Method(typeof(Character), "ApplyDamage");

                if (targetApplyDamage == null)
                    throw new MissingMethodException("Character", "ApplyDamage");

                MethodInfo prefixMethod = AccessTools.Method(typeof(FloatingCombatDamage), nameof(ApplyDamagePrefix));
                MethodInfo postfixMethod = AccessTools.Method(typeof(FloatingCombatDamage), nameof(ApplyDamagePostfix));

                harmony.Patch(targetApplyDamage,
                              prefix: new HarmonyMethod(prefixMethod),
                              postfix: new HarmonyMethod(postfixMethod));

                if (s_logger != null)
                    s_logger.LogInfo("[FloatingCombatDamage] Character.ApplyDamage context hook installed.");

                // 2. Target AddInworldText(DamageText.TextType type, Vector3 pos, float distance, string text, bool mySelf)
                MethodInfo targetInworldText = AccessTools.Method(typeof(DamageText), "AddInworldText", new Type[] { typeof(DamageText.TextType), typeof(Vector3), typeof(float), typeof(string), typeof(bool) });
                if (targetInworldText == null)
                    targetInworldText = AccessTools.Method(typeof(DamageText), "AddInworldText");

                if (targetInworldText == null)
                    throw new MissingMethodException("DamageText", "AddInworldText");

                MethodInfo postfixInworld = AccessTools.Method(typeof(FloatingCombatDamage), nameof(AddInworldTextPostfix));
                harmony.Patch(targetInworldText, postfix: new HarmonyMethod(postfixInworld));

                if (s_logger != null)
                    s_logger.LogInfo("[FloatingCombatDamage] DamageText.AddInworldText styling hook installed.");

                s_isInstalled = true;
                if (s_logger != null)
                    s_logger.LogInfo("[FloatingCombatDamage] ARK-style floating damage system active (RC6 Visual Safety Certified).");
            }
            catch (Exception ex)
            {
                // UnpatchSelf also undoes the ApplyDamage hook if it was applied before the
                // failure; exceptions during rollback are swallowed, so the original exception is
                // the one rethrown.
                if (harmony != null)
                {
                    try
                    {
                        harmony.UnpatchSelf();
                    }
                    catch { }
                }

                s_isInstalled = false;
                s_currentContext = default;
                if (s_logger != null)
                    s_logger.LogError("[FloatingCombatDamage] Installation failed (rolled back atomically): " + ex.Message);

                throw;
            }
        }

        /// <summary>
        /// Unpatches through the stored Harmony instance and resets the flag, the context and the
        /// warning counter, so a later Install starts from a clean count.
        /// </summary>
        public static void Uninstall()
        {
            if (s_harmonyInstance != null)
            {
                try
                {
                    s_harmonyInstance.UnpatchSelf();
                }
                catch { }
            }

            s_isInstalled = false;
            s_currentContext = default;
            s_visualErrorLogCount = 0;
        }

        /// <summary>
        /// Increments before logging, so messages read "1/3", "2/3", "3/3"; after that, exceptions
        /// are dropped silently.
        /// </summary>
        private static void LogVisualError(string hookName, Exception ex)
        {
            if (s_visualErrorLogCount < MaxVisualErrorLogs)
            {
                s_visualErrorLogCount++;
                if (s_logger != null)
                    s_logger.LogWarning("[FloatingCombatDamage] Visual hook " + hookName + " non-fatal warning (" + s_visualErrorLogCount + "/" + MaxVisualErrorLogs + "): " + ex.Message);
            }
        }

        /// <summary>
        /// Harmony fills __instance and hit by parameter name. A hit counts as critical if it is a
        /// backstab on an AI-driven target that is not alerted, with a backstab bonus above 1, if
        /// the target is staggering, or if it struck a weak spot. An exception is logged and leaves
        /// the context unchanged.
        /// </summary>
        public static void ApplyDamagePrefix(Character __instance, HitData hit)
        {
            if (!Enabled)
                return;

            try
            {
                if (hit == null || __instance == null)
                    return;

                Character attacker = hit.GetAttacker();

                // Targets without a BaseAI can never register a backstab.
                BaseAI ai = __instance.GetComponent<BaseAI>();
                bool isAlerted = ai != null && ai.IsAlerted();
                
                bool isBackstab = ai != null && !isAlerted && hit.m_backstabBonus > 1.0f;
                bool isStagger = __instance.IsStaggering();
                bool isWeakspot = hit.m_weakSpot > 0;

                bool finalIsCritical = isBackstab || isStagger || isWeakspot;

                s_currentContext.Attacker = attacker;
                s_currentContext.Target = __instance;
                s_currentContext.IsCritical = finalIsCritical;
                s_currentContext.HasContext = true;
            }
            catch (Exception ex)
            {
                LogVisualError("ApplyDamagePrefix", ex);
            }
        }

        /// <summary>
        /// Runs even when Enabled is off, so a context recorded before the setting was switched is
        /// still cleared.
        /// </summary>
        public static void ApplyDamagePostfix()
        {
            try
            {
                s_currentContext.HasContext = false;
                s_currentContext.Attacker = null;
                s_currentContext.Target = null;
                s_currentContext.IsCritical = false;
            }
            catch (Exception ex)
            {
                LogVisualError("ApplyDamagePostfix", ex);
            }
        }

        /// <summary>
        /// The newest entry in the world-text list is taken to be the one AddInworldText just
        /// created. Its font size is multiplied by the cached scale, so a 10-point text becomes 20
        /// at the default 2.0, and made bold before a color is chosen.
        /// </summary>
        public static void AddInworldTextPostfix(DamageText __instance, DamageText.TextType type, Vector3 pos, float distance, string text, bool mySelf)
        {
            if (!Enabled)
                return;

            try
            {
                if (__instance == null || s_worldTextsField == null)
                    return;

                IList worldTexts = s_worldTextsField.GetValue(__instance) as IList;
                if (worldTexts == null || worldTexts.Count == 0)
                    return;

                object textInstance = worldTexts[worldTexts.Count - 1];
                if (textInstance == null)
                    return;

                if (s_textFieldField == null)
                    s_textFieldField = AccessTools.Field(textInstance.GetType(), "m_textField");

                if (s_textFieldField == null)
                    return;

                TMP_Text tmpText = s_textFieldField.GetValue(textInstance) as TMP_Text;
                if (tmpText == null)
                    return;

                tmpText.fontSize *= s_cachedScale;
                tmpText.fontStyle = TMPro.FontStyles.Bold;

                Color targetColor;
                // Critical takes priority over attacker identity: a weak-spot hit by a wild
                // creature is shown in the critical color, not the wild one.
                if (s_currentContext.HasContext && s_currentContext.IsCritical)
                {
                    targetColor = s_cachedColorCritical;
                }
                else if (s_currentContext.HasContext && s_currentContext.Attacker != null)
                {
                    Character attacker = s_currentContext.Attacker;
                    // A player attacker or the local player gets the player color; a tamed
                    // creature or anything in the Players faction gets the companion color; every
                    // other attacker gets the wild color.
                    if (attacker.IsPlayer() || attacker == Player.m_localPlayer)
                    {
                        targetColor = s_cachedColorPlayer;
                    }
                    else if (attacker.IsTamed() || attacker.m_faction == Character.Faction.Players)
                    {
                        targetColor = s_cachedColorCompanion;
                    }
                    else
                    {
                        targetColor = s_cachedColorWild;
                    }
                }
                else
                {
                    // With no recorded attacker, text flagged mySelf is colored as wild damage and
                    // all other text as player damage.
                    if (mySelf)
                    {
                        targetColor = s_cachedColorWild;
                    }
                    else
                    {
                        targetColor = s_cachedColorPlayer;
                    }
                }

                tmpText.color = targetColor;
            }
            catch (Exception ex)
            {
                LogVisualError("AddInworldTextPostfix", ex);
            }
        }

        /// <summary>
        /// Record of the hit currently being applied on this thread; HasContext is true only
        /// between the ApplyDamage prefix and postfix.
        /// </summary>
        private struct CombatDamageContext
        {
            public Character Attacker;
            public Character Target;
            public bool IsCritical;
            public bool HasContext;
        }
    }
}

/*
 * Builds and draws a modal IMGUI codex window for the local player, and caches every piece of data
 * it shows in static properties. Open and the Refresh button call RefreshSnapshot. RefreshSnapshot
 * finds the player through reflection, captures combat stats, masteries, providers and a conflict
 * warning, then passes a capability snapshot to the shared Tracker and stores the resulting
 * profile. Draw runs inside an OnGUI pass and only reads those caches, so nothing is recaptured
 * while a frame is drawn. Styles are built lazily on the first Draw, and CurrentCategory selects
 * which of five panel renderers fills the scroll area. Init must run first, because it creates the
 * persistent host object that carries the component.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using BepInEx.Logging;

namespace TameMate.Lineages
{
    /// <summary>
    /// Unified modal UI for the TameMate Adaptive RPG Archetype Engine.
    /// Provides initialization, runtime capability analysis, archetype classification,
    /// and live inspection across five tactical panels (Identity, Attributes, Affinities, Masteries, Providers).
    /// </summary>
    public static class RpgCharacterCodexGui
    {
        // =====================================================================
        // 1. Sealed Singletons & State Variables
        // =====================================================================

        private static GameObject s_hostObject;
        /// <summary>
        /// Reference to the component added to the host object; it is assigned only in Init, and
        /// only when the host object is first created.
        /// </summary>
        private static RpgCharacterCodexComponent s_component;
        /// <summary>
        /// Stays null until Init runs, which is why every logging site in this class checks it for
        /// null first.
        /// </summary>
        private static ManualLogSource s_logger;
        private static Assembly s_coreAssembly;

        /// <summary>
        /// Set last in InitStyles. InitStyles checks it together with s_windowStyle, so styles are
        /// rebuilt if the flag is set but the window style is still missing.
        /// </summary>
        private static bool s_stylesInitialized;
        /// <summary>
        /// The GUIStyle fields below are all created from GUI.skin by InitStyles and are null until
        /// the first Draw call.
        /// </summary>
        private static GUIStyle s_windowStyle;
        private static GUIStyle s_titleStyle;
        private static GUIStyle s_subtitleStyle;
        private static GUIStyle s_sectionHeaderStyle;
        private static GUIStyle s_cardStyle;
        private static GUIStyle s_labelStyle;
        private static GUIStyle s_valueStyle;
        private static GUIStyle s_buttonStyle;
        private static GUIStyle s_tabStyle;
        private static GUIStyle s_activeTabStyle;
        private static GUIStyle s_barLabelStyle;
        private static GUIStyle s_barValueStyle;
        private static GUIStyle s_badgeStyle;

        /// <summary>
        /// Static and never reset, so the scroll offset carries over when switching tabs and when
        /// the window is closed and reopened.
        /// </summary>
        private static Vector2 s_scrollPosition = Vector2.zero;

        // =====================================================================
        // 2. Public API Properties & Methods
        // =====================================================================

        public static bool IsOpen { get; private set; }

        /// <summary>
        /// Hotkey config entry; falls back to F10 when not set.
        /// </summary>
        public static ConfigEntry<KeyCode> HotkeyConfig { get; set; }
        /// <summary>
        /// With no config entry bound, the hotkey resolves to F10. The footer reads this property,
        /// so the shown key always matches the resolved value.
        /// </summary>
        public static KeyCode EffectiveHotkey => HotkeyConfig == null ? KeyCode.F10 : HotkeyConfig.Value;

        /// <summary>
        /// Persists across Close and Open, so the window reopens on the last selected tab. It
        /// starts on Identity.
        /// </summary>
        public static RpgCodexCategory CurrentCategory { get; set; } = RpgCodexCategory.Identity;
        /// <summary>
        /// Null until a refresh or debug injection assigns it. Every renderer that reads it
        /// substitutes default values when it is null.
        /// </summary>
        public static RpgCodexCharacterProfile CachedProfile { get; private set; }
        public static RpgPlayerCapabilitySnapshot CachedSnapshot { get; private set; }
        // Instancia estática de rastreo temporal compartida
        public static RpgPlayerArchetypeTracker Tracker { get; private set; } = new RpgPlayerArchetypeTracker(5f);
        /// <summary>
        /// Starts at 0. A non-forced refresh measures its elapsed time from this value, and it is
        /// updated only when a refresh or injection completes.
        /// </summary>
        public static float LastRefreshTime { get; private set; }

        // Live data snapshots (captured on-demand)
        public static LiveCombatStats CachedCombatStats { get; private set; }
        /// <summary>
        /// Initialised to empty lists so the Masteries and Providers tabs show their empty-state
        /// message before the first refresh instead of reading null. Each refresh replaces a list
        /// rather than editing it.
        /// </summary>
        public static List<LiveMasteryInfo> CachedMasteries { get; private set; } = new List<LiveMasteryInfo>();
        public static List<LiveProviderInfo> CachedProviders { get; private set; } = new List<LiveProviderInfo>();

        // Composition overlap warning
        public static string ConflictNotice { get; private set; }

        /// <summary>
        /// Returns the logger passed to Init, or null before Init has run.
        /// </summary>
        public static ManualLogSource Log => s_logger;

        /// <summary>
        /// Safe time wrapper. Isolates UnityEngine.Time.time behind a NoInlining JIT barrier.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static float GetUnityTimeInternal()
        {
            // NoInlining keeps the UnityEngine.Time access in its own method. A failure to load or
            // call it then surfaces as an exception at this call, inside SafeGetTime's try block,
            // rather than when the caller is JIT-compiled.
            return UnityEngine.Time.time;
        }

        /// <summary>
        /// Returns Unity's game time when it is available. Otherwise it returns seconds elapsed
        /// since a fixed UTC epoch, so values from the two branches share no common origin.
        /// </summary>
        public static float SafeGetTime()
        {
            try
            {
                return GetUnityTimeInternal();
            }
            catch
            {
                // Fallback path: the wall-clock seconds since the fixed epoch, cast to float.
                return (float)((DateTime.UtcNow - new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);
            }
        }

        /// <summary>
        /// Live player death probe using reflection. Safe against missing types or IsDead members.
        /// </summary>
        public static bool IsPlayerDeadSafe(object playerRef)
        {
            // A null reference counts as not dead.
            if (playerRef == null) return false;
            try
            {
                // Matches only a public, parameterless instance method named IsDead. Any overloads
                // that take parameters are ignored.
                MethodInfo m = playerRef.GetType().GetMethod("IsDead", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    object res = m.Invoke(playerRef, null);
                    // A result that is not a bool falls through to the final false.
                    if (res is bool isDead) return isDead;
                }
            }
            catch { }
            // Reached when the method is missing, returns something other than a bool, or the
            // reflection call throws. In each of those cases the player is treated as alive.
            return false;
        }

        /// <summary>
        /// Directly injects a raw profile classification into the cache bypassing the temporal tracker.
        /// </summary>
        public static void SetDebugProfile(RpgCodexCharacterProfile profile, LiveCombatStats stats = default)
        {
            // Overwrites the profile and combat stats directly and leaves CachedSnapshot
            // untouched. Omitting stats stores default(LiveCombatStats).
            CachedProfile = profile;
            CachedCombatStats = stats;
            // Moving the timestamp means the next non-forced refresh measures its elapsed time
            // from this injection.
            LastRefreshTime = SafeGetTime();
        }

        /// <summary>
        /// Directly injects a pre-calculated snapshot and classifies it via the temporal tracker.
        /// </summary>
        public static void SetDebugSnapshot(RpgPlayerCapabilitySnapshot snapshot)
        {
            // A null snapshot still clears CachedSnapshot, but it skips classification, so the
            // previous CachedProfile stays displayed.
            CachedSnapshot = snapshot;
            if (snapshot != null)
            {
                // Evaluates with a fixed 5.0 elapsed, the same value a forced RefreshSnapshot
                // uses.
                Tracker.Evaluate(snapshot, 5.0f);
                CachedProfile = Tracker.LastClassification.ToCodexProfile(snapshot);
            }
            LastRefreshTime = SafeGetTime();
        }

        // =====================================================================
        // 3. Reflection Resolvers & Loop Initialization
        // =====================================================================

        private static object GetLocalPlayerSafe()
        {
            try
            {
                // Tries the bare type name first, then the assembly-qualified form, through
                // Harmony's AccessTools. If neither resolves, there is no player.
                Type tPlayer = AccessTools.TypeByName("Player") ?? AccessTools.TypeByName("Player, assembly_valheim");
                if (tPlayer == null) return null;
                // m_localPlayer is read as a static field, hence the null target. A missing field
                // makes the null-conditional call return null.
                FieldInfo fLocalPlayer = AccessTools.Field(tPlayer, "m_localPlayer");
                return fLocalPlayer?.GetValue(null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Capture order: live stats, masteries and providers, then the conflict check, and finally
        /// the classified profile. Forced calls (Open, the Refresh button) always use 5.0 s of
        /// elapsed time. Otherwise the elapsed time is the time since the last refresh, with a 0.1
        /// s minimum. For example, a last refresh at 12.00 and now at 12.03 gives 0.03, which is
        /// raised to 0.1; now at 15.5 gives 3.5.
        /// </summary>
        public static void RefreshSnapshot(bool force = false)
        {
            try
            {
                // May be null. The capture calls below still receive it, and only the
                // classification branch checks it.
                object player = GetLocalPlayerSafe();

                // Live combat stats
                CachedCombatStats = LiveCombatStats.Capture(player);

                // Captura Maestrías y Proveedores
                CachedMasteries = LiveMasteryInfo.CaptureAll(player);
                CachedProviders = LiveProviderInfo.CaptureAll();

                // Detección de conflictos y overlaps
                CombatCalculationContext ctx = CombatCalculationContext.CreateDefault();
                // A detected conflict stores the warning text. Otherwise the notice becomes an
                // empty string, which hides the warning card in the Providers tab.
                if (ctx.DetectMultiplierConflict(out string warning))
                {
                    ConflictNotice = warning;
                }
                else
                {
                    ConflictNotice = string.Empty;
                }

                // Three outcomes. With a player, a fresh snapshot goes through the Tracker.
                // Without a player and with no profile yet, an empty snapshot is classified
                // directly, bypassing the Tracker. Without a player but with an existing profile,
                // the old profile and snapshot are kept.
                if (player != null)
                {
                    CachedSnapshot = RpgCapabilityRegistry.CapturePlayerSnapshot(player);
                    // Mathf.Max keeps the elapsed time passed to the Tracker at 0.1 s or more,
                    // even when refreshes happen in rapid succession.
                    float elapsed = force ? 5.0f : Mathf.Max(0.1f, SafeGetTime() - LastRefreshTime);
                    
                    // Evaluación temporal
                    Tracker.Evaluate(CachedSnapshot, elapsed);
                    CachedProfile = Tracker.LastClassification.ToCodexProfile(CachedSnapshot);
                }
                else if (CachedProfile == null)
                {
                    var emptySnapshot = new RpgPlayerCapabilitySnapshot();
                    // Goes straight to RpgArchetypeEngine.Classify, so this placeholder profile
                    // leaves the shared Tracker's state unchanged.
                    var classification = RpgArchetypeEngine.Classify(emptySnapshot);
                    CachedProfile = classification.ToCodexProfile(emptySnapshot);
                }

                // Reached only when nothing above threw. After an exception, the previous
                // timestamp remains for the next elapsed calculation.
                LastRefreshTime = SafeGetTime();
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. Caches assigned before the failing step
                // keep their new values, and later ones keep their old values.
                if (s_logger != null)
                    s_logger.LogWarning("[RpgCharacterCodexGui] RefreshSnapshot exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Initializes the singleton Unity host object and attaches the render layer component.
        /// </summary>
        public static void Init(Assembly coreAssembly, ManualLogSource logger)
        {
            // The assembly and logger are replaced on every call, even when the host object
            // already exists.
            s_coreAssembly = coreAssembly;
            s_logger = logger;

            try
            {
                // The host is created only once, so repeated Init calls do not add duplicate
                // objects or components. DontDestroyOnLoad keeps it alive across scene loads.
                if (s_hostObject == null)
                {
                    s_hostObject = new GameObject("_TameMate_RpgCharacterCodexUI");
                    UnityEngine.Object.DontDestroyOnLoad(s_hostObject);

                    s_component = s_hostObject.AddComponent<RpgCharacterCodexComponent>();
                    if (logger != null)
                        logger.LogInfo("[RpgCharacterCodexGui] UI host initialized successfully.");
                }
            }
            catch (Exception ex)
            {
                // Initialisation failures are logged as errors through the logger argument rather
                // than the static field, but only when that logger is non-null.
                if (logger != null)
                    logger.LogError("[RpgCharacterCodexGui] UI host initialization failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Marks the window open and forces a full refresh, so the first frame shows data captured
        /// at opening time.
        /// </summary>
        public static void Open()
        {
            IsOpen = true;
            RefreshSnapshot(force: true);
        }

        /// <summary>
        /// Only clears the flag. The cached data stays in memory, and the next Open refreshes it
        /// anyway.
        /// </summary>
        public static void Close()
        {
            IsOpen = false;
        }

        /// <summary>
        /// Switches to whichever of Open or Close matches the current IsOpen state, so opening
        /// through the toggle also forces a refresh.
        /// </summary>
        public static void Toggle()
        {
            if (IsOpen)
                Close();
            else
                Open();
        }

        // =====================================================================
        // 4. OnGUI Orchestrator (5 Panels Modal)
        // =====================================================================

        /// <summary>
        /// Drawing routine executed by the registered GUI component.
        /// </summary>
        public static void Draw()
        {
            // Must run before any drawing, because every panel helper passes the s_ styles to
            // GUILayout. It also needs GUI.skin, which is only valid during OnGUI.
            InitStyles();

            float screenW = GetScreenWidth();
            float screenH = GetScreenHeight();

            // 1. Dim dark background overlay
            Color prevColor = GUI.color;
            // A translucent black overlay at 75% alpha covers the whole screen behind the window.
            GUI.color = new Color(0.0f, 0.0f, 0.0f, 0.75f);
            GUI.DrawTexture(new Rect(0.0f, 0.0f, screenW, screenH), Texture2D.whiteTexture);
            GUI.color = prevColor;

            // 2. Center window dimensions
            float windowWidth = Mathf.Clamp(screenW * 0.88f, 860.0f, 1140.0f);
            // The size is 88% of the screen, clamped to 860–1140 wide and 620–780 tall. At
            // 1920x1080 this gives 1689.6 clamped to 1140 and 950.4 clamped to 780.
            float windowHeight = Mathf.Clamp(screenH * 0.88f, 620.0f, 780.0f);
            // On small screens the window is then shrunk to leave a 10 px margin on each side. At
            // 800x600, the 860 width becomes 780 and the 620 height becomes 580.
            if (windowWidth > screenW - 20.0f) windowWidth = screenW - 20.0f;
            if (windowHeight > screenH - 20.0f) windowHeight = screenH - 20.0f;

            // Centres the window. At 1920x1080 with a 1140x780 window, x is 390 and y is 150.
            float x = (screenW - windowWidth) * 0.5f;
            float y = (screenH - windowHeight) * 0.5f;
            Rect windowRect = new Rect(x, y, windowWidth, windowHeight);

            // 3. Render modal background box
            GUI.backgroundColor = new Color(0.1f, 0.1f, 0.11f, 0.98f);
            // The window style uses a white texture, so this backgroundColor fully sets the fill.
            // The tint stays active until DrawHeader assigns its own button colours.
            GUI.Box(windowRect, GUIContent.none, s_windowStyle);

            // Frame borders
            GUI.color = new Color(0.85f, 0.72f, 0.35f, 0.85f);
            // Four 2 px gold strips, for the top, bottom, left and right edges, frame the window.
            GUI.DrawTexture(new Rect(x, y, windowWidth, 2f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(x, y + windowHeight - 2f, windowWidth, 2f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(x, y, 2f, windowHeight), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(x + windowWidth - 2f, y, 2f, windowHeight), Texture2D.whiteTexture);
            // Resets the tint before layout. The content area is then inset 16 px horizontally and
            // 14 px vertically, which GetWindowContentWidth mirrors.
            GUI.color = Color.white;

            // 4. Inside Layout
            GUILayout.BeginArea(new Rect(x + 16f, y + 14f, windowWidth - 32f, windowHeight - 28f));

            // Row 1: Header (Title + Context + Controls)
            DrawHeader();
            GUILayout.Space(8f);

            // Row 2: Navigation Tabs
            DrawTabs();
            GUILayout.Space(10f);

            // Row 3: Scroll Area wrapping active panel content
            s_scrollPosition = GUILayout.BeginScrollView(
                s_scrollPosition,
                new GUILayoutOption[] { GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true) }
            );

            // Resolve cached profile
            RpgCodexCharacterProfile activeProfile = CachedProfile;

            // Only the active panel is drawn inside the single shared scroll view. A category
            // value not listed here leaves the scroll area empty.
            switch (CurrentCategory)
            {
                case RpgCodexCategory.Identity:
                    DrawIdentityTab(activeProfile);
                    break;
                case RpgCodexCategory.Attributes:
                    DrawAttributesTab(activeProfile);
                    break;
                case RpgCodexCategory.Affinities:
                    DrawAffinitiesTab(activeProfile);
                    break;
                case RpgCodexCategory.Masteries:
                    DrawMasteriesTab();
                    break;
                case RpgCodexCategory.Providers:
                    DrawProvidersTab();
                    break;
            }

            // Closes the scroll view, so the footer after it stays pinned below the panel rather
            // than scrolling.
            GUILayout.EndScrollView();
            GUILayout.Space(6f);

            // Footer
            DrawFooter();

            // Ends the layout area opened above. Every Begin call in Draw has its matching End
            // before this returns.
            GUILayout.EndArea();
        }

        // =====================================================================
        // 5. Panel Renderers
        // =====================================================================

        private static void DrawHeader()
        {
            // Title and subtitle on the left, with Refresh and Close buttons pushed to the right
            // by the flexible space.
            GUILayout.BeginHorizontal();
            {
                GUILayout.BeginVertical();
                GUILayout.Label(RpgCodexLocalization.GetWindowTitle(), s_titleStyle);
                GUILayout.Label(RpgCodexLocalization.GetWindowSubtitle(), s_subtitleStyle);
                GUILayout.EndVertical();

                GUILayout.FlexibleSpace();

                // Refresh button
                GUI.backgroundColor = new Color(0.25f, 0.3f, 0.38f);
                // Refresh forces a full recapture with the fixed 5.0 s evaluation, the same path
                // Open uses.
                if (GUILayout.Button(RpgCodexLocalization.IsSpanish ? "Actualizar" : "Refresh", s_buttonStyle, GUILayout.Width(110f), GUILayout.Height(26f)))
                {
                    RefreshSnapshot(force: true);
                }
                GUILayout.Space(8f);

                // Close button
                GUI.backgroundColor = new Color(0.65f, 0.2f, 0.2f);
                if (GUILayout.Button(RpgCodexLocalization.IsSpanish ? "Cerrar (Esc)" : "Close (Esc)", s_buttonStyle, GUILayout.Width(115f), GUILayout.Height(26f)))
                {
                    // Close only clears IsOpen, so the rest of this frame still finishes drawing.
                    Close();
                }
                // Resets the tint so the tab row starts from white before choosing its own
                // colours.
                GUI.backgroundColor = Color.white;
            }
            GUILayout.EndHorizontal();
        }

        private static void DrawTabs()
        {
            GUILayout.BeginHorizontal();
            // Casts the integers 0 to 4 to RpgCodexCategory, so the buttons follow those enum
            // values in numeric order.
            for (int i = 0; i < 5; i++)
            {
                RpgCodexCategory cat = (RpgCodexCategory)i;
                bool isActive = CurrentCategory == cat;

                // The active tab gets a gold tint and the bold style; inactive tabs get a dark
                // slate tint.
                GUI.backgroundColor = isActive ? new Color(0.85f, 0.7f, 0.25f) : new Color(0.18f, 0.2f, 0.24f);
                GUIStyle style = isActive ? s_activeTabStyle : s_tabStyle;

                if (GUILayout.Button(RpgCodexLocalization.GetCategoryTitle(cat), style, GUILayout.Height(30f)))
                {
                    // Clicking changes the category immediately. Draw reads CurrentCategory after
                    // DrawTabs, so the new panel is drawn in the same frame.
                    CurrentCategory = cat;
                }
            }
            GUI.backgroundColor = Color.white;
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// With a null profile, every field falls back: "Unknown Hero", Novice tier, Neutral
        /// archetypes and zero for all numbers.
        /// </summary>
        private static void DrawIdentityTab(RpgCodexCharacterProfile profile)
        {
            GUILayout.Label("<b>" + (RpgCodexLocalization.IsSpanish ? "Perfil de Identidad y Rango de Especialización" : "Identity Profile and Specialization Tier") + "</b>", s_sectionHeaderStyle);
            GUILayout.Space(6f);

            // Card
            GUI.backgroundColor = new Color(0.14f, 0.16f, 0.18f, 0.95f);
            GUILayout.BeginVertical(s_cardStyle);
            {
                GUILayout.BeginHorizontal();
                {
                    string pName = (profile != null && !string.IsNullOrEmpty(profile.CharacterName))
                        ? profile.CharacterName
                        : (RpgCodexLocalization.IsSpanish ? "Héroe Desconocido" : "Unknown Hero");
                    GUILayout.Label("<b>" + pName + "</b>", s_titleStyle);
                    GUILayout.FlexibleSpace();

                    // Diegetic Tier Badge
                    ArchetypeSpecializationTier tier = profile != null ? profile.Tier : ArchetypeSpecializationTier.Novice;
                    // Picks the badge colour from the tier switch. The tier name itself comes from
                    // the localization helper.
                    Color tierColor = GetTierColor(tier);
                    DrawBadge(RpgCodexLocalization.GetTierName(tier), tierColor, Color.black);
                    GUILayout.Space(6f);

                    // Operational State Badge
                    string stateTitle = RpgCodexLocalization.GetStateTitle(profile);
                    // The state badge always uses the same gold, whatever text the localization
                    // helper returns.
                    DrawBadge(stateTitle, new Color(0.85f, 0.70f, 0.25f), Color.black);
                }
                GUILayout.EndHorizontal();
                GUILayout.Space(6f);

                DrawSeparator();
                GUILayout.Space(6f);

                // Centered architecture presentation
                GUILayout.BeginHorizontal();
                {
                    // Each column takes 48% of the content width, computed from the screen width
                    // by GetWindowContentWidth.
                    GUILayout.BeginVertical(GUILayout.Width(GetWindowContentWidth() * 0.48f));
                    GUILayout.Label(RpgCodexLocalization.IsSpanish ? "<b>Arquetipo Primario (Líder):</b>" : "<b>Primary Archetype (Lead):</b>", s_labelStyle);
                    RpgArchetypeId prim = profile != null ? profile.PrimaryArchetype : RpgArchetypeId.Neutral;
                    float primAff = profile != null ? profile.PrimaryAffinity : 0f;
                    // P0 formatting turns a 0.734 affinity into "73%". The bar fill is clamped to
                    // 0–1, but the text is not.
                    DrawProgressBar(RpgCodexLocalization.GetArchetypeName(prim), primAff, new Color(0.85f, 0.70f, 0.25f), string.Format("{0:P0}", primAff), 22f);
                    GUILayout.EndVertical();

                    GUILayout.FlexibleSpace();

                    GUILayout.BeginVertical(GUILayout.Width(GetWindowContentWidth() * 0.48f));
                    GUILayout.Label(RpgCodexLocalization.IsSpanish ? "<b>Arquetipo Secundario:</b>" : "<b>Secondary Archetype:</b>", s_labelStyle);
                    RpgArchetypeId sec = profile != null ? profile.SecondaryArchetype : RpgArchetypeId.Neutral;
                    float secAff = profile != null ? profile.SecondaryAffinity : 0f;
                    // A Neutral secondary is drawn grey with "N/A" in place of a percentage.
                    Color secColor = sec != RpgArchetypeId.Neutral ? new Color(0.40f, 0.70f, 0.95f) : new Color(0.45f, 0.45f, 0.45f);
                    DrawProgressBar(RpgCodexLocalization.GetArchetypeName(sec), secAff, secColor, sec != RpgArchetypeId.Neutral ? string.Format("{0:P0}", secAff) : "N/A", 22f);
                    GUILayout.EndVertical();
                }
                GUILayout.EndHorizontal();

                GUILayout.Space(10f);
                GUILayout.BeginHorizontal();
                {
                    // Effective Power
                    float pEff = profile != null ? profile.EffectivePowerLevel : 0f;
                    // Each metric box shows its value unclamped in text, while its bar clamps. A
                    // value of 1.25 draws a full bar labelled "125%".
                    DrawMetricBox(RpgCodexLocalization.IsSpanish ? "Poder Efectivo" : "Effective Power", pEff, new Color(0.35f, 0.85f, 0.45f));
                    GUILayout.Space(8f);

                    // Specialization Index
                    float pSpec = profile != null ? profile.SpecializationIndex : 0f;
                    DrawMetricBox(RpgCodexLocalization.IsSpanish ? "Índice Especialización" : "Specialization Index", pSpec, new Color(0.95f, 0.65f, 0.25f));
                    GUILayout.Space(8f);

                    // Classification Confidence
                    float pConf = profile != null ? profile.Confidence : 0f;
                    DrawMetricBox(RpgCodexLocalization.IsSpanish ? "Confianza Clasificación" : "Classification Confidence", pConf, new Color(0.45f, 0.75f, 1.0f));
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();

            GUILayout.Space(12f);
            GUILayout.Label("<b>" + (RpgCodexLocalization.IsSpanish ? "Descripción Táctica y Semántica" : "Tactical and Semantic Narrative") + "</b>", s_sectionHeaderStyle);
            GUILayout.Space(4f);

            GUI.backgroundColor = new Color(0.12f, 0.13f, 0.15f, 0.95f);
            GUILayout.BeginVertical(s_cardStyle);
            {
                // Hybrid notice if active
                if (profile != null && profile.IsHybrid && !string.IsNullOrEmpty(profile.HybridTitle))
                {
                    // This block appears only when the profile is flagged hybrid and carries a
                    // non-empty hybrid title.
                    GUI.color = new Color(0.95f, 0.80f, 0.30f);
                    // If the primary archetype is Hybrid, the secondary's name is used on both
                    // sides. Otherwise the text reads primary + secondary.
                    string synergyText = string.Format("{0} + {1}", RpgCodexLocalization.GetArchetypeName(profile.PrimaryArchetype == RpgArchetypeId.Hybrid ? profile.SecondaryArchetype : profile.PrimaryArchetype), RpgCodexLocalization.GetArchetypeName(profile.SecondaryArchetype));
                    // The localized getters take a flag that is true for English, hence the
                    // negated IsSpanish.
                    string localHybridTitle = profile.GetLocalizedHybridTitle(!RpgCodexLocalization.IsSpanish);
                    GUILayout.Label("<b>[+] " + localHybridTitle + " (" + synergyText + ")</b>", s_titleStyle);
                    GUI.color = Color.white;
                    GUILayout.Space(4f);

                    string localHybridDesc = profile.GetLocalizedHybridDescription(!RpgCodexLocalization.IsSpanish);
                    // A generic combined-specialization line stands in when the localized
                    // description is empty.
                    if (string.IsNullOrEmpty(localHybridDesc)) localHybridDesc = RpgCodexLocalization.IsSpanish ? "Especialización táctica combinada." : "Combined tactical specialization.";
                    GUILayout.Label(localHybridDesc, s_labelStyle);
                    GUILayout.Space(6f);
                    DrawSeparator();
                    GUILayout.Space(6f);
                }

                // The profile is passed even when it is null, so the localization helper produces
                // the diagnostic text for that case.
                string explanation = RpgCodexLocalization.GetLocalizedDiagnosticExplanation(profile);
                GUILayout.Label("<b>" + (RpgCodexLocalization.IsSpanish ? "Diagnóstico del Motor:" : "Engine Diagnostic:") + "</b> " + explanation, s_labelStyle);

                // Provenance row
                string provenance = (profile != null && !string.IsNullOrEmpty(profile.ProvenanceSummary)) ? profile.ProvenanceSummary : string.Empty;
                // The provenance row is omitted entirely when the profile is null or its summary
                // is empty.
                if (!string.IsNullOrEmpty(provenance))
                {
                    GUILayout.Space(4f);
                    GUILayout.Label("<b>" + (RpgCodexLocalization.IsSpanish ? "Procedencia de Atributos:" : "Attribute Provenance:") + "</b> " + provenance, s_subtitleStyle);
                }
            }
            GUILayout.EndVertical();
        }

        private static void DrawAttributesTab(RpgCodexCharacterProfile profile)
        {
            GUILayout.Label("<b>" + (RpgCodexLocalization.IsSpanish ? "Estadísticas Vivas de Combate" : "Live Combat Statistics") + "</b>", s_sectionHeaderStyle);
            GUILayout.Space(6f);

            // 1. Live character core stats row (5 cards)
            LiveCombatStats stats = CachedCombatStats;

            GUILayout.BeginHorizontal();
            {
                // Card 1
                DrawStatCard(RpgCodexLocalization.IsSpanish ? "Salud Vital" : "Vital Health", string.Format("{0:F0} / {1:F0}", stats.CurrentHealth, stats.MaxHealth), new Color(0.35f, 0.85f, 0.45f), stats.MaxHealth > 0f ? string.Format("{0:P0}", stats.CurrentHealth / stats.MaxHealth) : "100%");
                GUILayout.Space(6f);

                // Card 2
                DrawStatCard(RpgCodexLocalization.IsSpanish ? "Aguante / Estamina" : "Stamina Reserve", string.Format("{0:F0} / {1:F0}", stats.CurrentStamina, stats.MaxStamina), new Color(0.95f, 0.80f, 0.25f), stats.MaxStamina > 0f ? string.Format("{0:P0}", stats.CurrentStamina / stats.MaxStamina) : "100%");
                GUILayout.Space(6f);

                // Card 3
                DrawStatCard(RpgCodexLocalization.IsSpanish ? "Esencia Eitr" : "Eitr Essence", string.Format("{0:F0} / {1:F0}", stats.CurrentEitr, stats.MaxEitr), new Color(0.7f, 0.45f, 1.0f), stats.MaxEitr > 0f ? string.Format("{0:P0}", stats.CurrentEitr / stats.MaxEitr) : "0%");
                GUILayout.Space(6f);

                // Card 4 (Armor)
                DrawStatCard(RpgCodexLocalization.IsSpanish ? "Armadura Total" : "Total Armor", string.Format("{0:F1}", stats.BodyArmor), new Color(0.4f, 0.75f, 0.95f), RpgCodexLocalization.IsSpanish ? "Mitigación base" : "Base mitigation");
                // The block card's caption is the equipped shield name, or a "no shield" label
                // when that name is empty.
                GUILayout.Space(6f);

                // Card 5 (Block)
                DrawStatCard(RpgCodexLocalization.IsSpanish ? "Bloqueo / Escudo" : "Block Power", string.Format("{0:F1}", stats.BlockPower), new Color(0.95f, 0.55f, 0.3f), !string.IsNullOrEmpty(stats.EquippedShieldName) ? stats.EquippedShieldName : (RpgCodexLocalization.IsSpanish ? "Sin escudo" : "No shield"));
            }
            GUILayout.EndHorizontal();

            // 2. Dynamic capabilities table
            GUILayout.Space(14f);
            GUILayout.Label("<b>" + (RpgCodexLocalization.IsSpanish ? "Desglose Universal de Capacidades y Procedencia (12 Dimensiones)" : "Universal Capability Breakdown and Provenance (12 Dimensions)") + "</b>", s_sectionHeaderStyle);
            GUILayout.Space(6f);

            // A null profile yields no rows, and the empty-state message is shown instead.
            IList<RpgArchetypeCapabilityBreakdown> caps = profile != null ? profile.GetCapabilities() : null;
            if (caps != null && caps.Count > 0)
            {
                for (int k = 0; k < caps.Count; k++)
                {
                    RpgArchetypeCapabilityBreakdown row = caps[k];

                    // Row card
                    GUI.backgroundColor = (k % 2 == 0) ? new Color(0.13f, 0.14f, 0.16f, 0.95f) : new Color(0.10f, 0.11f, 0.13f, 0.95f);
                    // Rows alternate between two dark tints by index parity.
                    GUILayout.BeginVertical(s_cardStyle);
                    {
                        GUILayout.BeginHorizontal();
                        {
                            // A fixed 180 px name column keeps the bars aligned across rows.
                            GUILayout.Label("<b>" + RpgCodexLocalization.GetCapabilityDisplayName(row.CapabilityName) + "</b>", s_labelStyle, GUILayout.Width(180f));

                            // Progress bar
                            Color barColor = GetCapabilityColor(row.CapabilityName);
                            // The bar has no inner label; the row's name column above serves as
                            // the label.
                            DrawProgressBar(string.Empty, row.EffectiveValue, barColor, string.Format("{0:P0}", row.EffectiveValue), 16f);

                            GUILayout.Space(12f);
                            // The permanent and equipment shares are formatted with P0 and are not
                            // clamped.
                            string pctBreakdown = string.Format("Perm: {0:P0} | Equip: {1:P0}", row.PermanentPercent, row.EquipmentPercent);
                            GUILayout.Label(pctBreakdown, s_subtitleStyle, GUILayout.Width(160f));
                        }
                        GUILayout.EndHorizontal();

                        // Provenance subrow
                        string localized = RpgCodexLocalization.GetCapabilityProvenance(row.CapabilityName, row.ProvenanceSummary);
                        // The provenance sub-row appears only when localization returns a
                        // non-empty string for this capability.
                        if (!string.IsNullOrEmpty(localized))
                        {
                            GUILayout.Space(2f);
                            GUI.color = new Color(0.85f, 0.88f, 0.92f);
                            GUILayout.Label("  ↳ " + localized, s_subtitleStyle);
                            GUI.color = Color.white;
                        }
                    }
                    GUILayout.EndVertical();
                    GUILayout.Space(2f);
                }
            }
            else
            {
                // Shown when the profile is null or when it reports no capabilities.
                GUILayout.Label(RpgCodexLocalization.IsSpanish ? "No se registraron capacidades activas en el snapshot actual." : "No active capabilities recorded in current snapshot.", s_labelStyle);
            }

            GUILayout.Space(8f);
            GUI.color = new Color(0.75f, 0.75f, 0.75f);
            GUILayout.Label(RpgCodexLocalization.IsSpanish ? "Nota: Los índices [0..100%] representan la magnitud relativa del vector universal de capacidades y no deben confundirse con estadísticas directas ni probabilidades." : "Note: Indices [0..100%] represent the relative magnitude of the universal capability vector and must not be confused with direct combat stats or roll probabilities.", s_subtitleStyle);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Always renders the eight archetypes listed below in this fixed order. Archetypes outside
        /// the list, such as Neutral or Hybrid, get no row.
        /// </summary>
        private static void DrawAffinitiesTab(RpgCodexCharacterProfile profile)
        {
            GUILayout.Label("<b>" + (RpgCodexLocalization.IsSpanish ? "Matriz Dimensional de Afinidades de Combate (8 Arquetipos Primarios)" : "Dimensional Combat Affinity Matrix (8 Primary Archetypes)") + "</b>", s_sectionHeaderStyle);
            GUILayout.Space(6f);

            // Loop through exactly 8 canonical archetypes
            RpgArchetypeId[] order = new RpgArchetypeId[]
            {
                RpgArchetypeId.Tank,
                RpgArchetypeId.Warrior,
                RpgArchetypeId.Berserker,
                RpgArchetypeId.Assassin,
                RpgArchetypeId.Lancer,
                RpgArchetypeId.Archer,
                RpgArchetypeId.Mage,
                RpgArchetypeId.Tamer
            };

            for (int i = 0; i < order.Length; i++)
            {
                RpgArchetypeId arch = order[i];
                // With a null profile every bar reads 0%, and every archetype falls into the MINOR
                // badge.
                float val = profile != null ? profile.GetAffinity(arch) : 0f;

                // Both flags come from the profile's primary and secondary. If both match the same
                // archetype, the primary branch wins in the badge and colour choices below.
                bool isPrim = profile != null && profile.PrimaryArchetype == arch;
                bool isSec = profile != null && profile.SecondaryArchetype == arch;

                // Card overlay background tint for active prominent archetypes
                GUI.backgroundColor = isPrim ? new Color(0.22f, 0.18f, 0.10f, 0.95f) : (isSec ? new Color(0.12f, 0.18f, 0.22f, 0.95f) : new Color(0.12f, 0.13f, 0.15f, 0.95f));

                // Row tint priority: primary gets a warm tint, secondary a cool tint, and every
                // other row a neutral dark tint.
                GUILayout.BeginVertical(s_cardStyle);
                {
                    GUILayout.BeginHorizontal();
                    {
                        // Badge status
                        if (isPrim)
                        {
                            // Badge precedence is LEAD, then SECONDARY, then COMPATIBLE for a
                            // value of 0.30 or more, then MINOR. A value of 0.30 is COMPATIBLE,
                            // and 0.29 is MINOR.
                            DrawBadge(RpgCodexLocalization.IsSpanish ? "LÍDER" : "LEAD", new Color(0.95f, 0.75f, 0.2f), Color.black);
                        }
                        else if (isSec)
                        {
                            DrawBadge(RpgCodexLocalization.IsSpanish ? "SECUNDARIO" : "SECONDARY", new Color(0.4f, 0.75f, 0.95f), Color.black);
                        }
                        else if (val >= 0.30f)
                        {
                            DrawBadge(RpgCodexLocalization.IsSpanish ? "COMPLEMENTO" : "COMPATIBLE", new Color(0.5f, 0.8f, 0.5f), Color.black);
                        }
                        else
                        {
                            DrawBadge(RpgCodexLocalization.IsSpanish ? "MENOR" : "MINOR", new Color(0.35f, 0.35f, 0.35f), Color.white);
                        }

                        GUILayout.Space(8f);
                        // A fixed 190 px name column aligns the bars across all eight rows.
                        GUILayout.Label("<b>" + RpgCodexLocalization.GetArchetypeName(arch) + "</b>", s_labelStyle, GUILayout.Width(190f));

                        // Progress bar
                        Color barColor = isPrim ? new Color(0.95f, 0.75f, 0.2f) : (isSec ? new Color(0.4f, 0.75f, 0.95f) : new Color(0.6f, 0.65f, 0.7f));
                        DrawProgressBar(string.Empty, val, barColor, string.Format("{0:P0}", val), 20f);
                    }
                    GUILayout.EndHorizontal();

                    // Factors explanation
                    GUILayout.Space(2f);
                    GUI.color = new Color(0.85f, 0.88f, 0.92f);
                    // The explanation text is fixed per archetype and does not depend on the
                    // profile's values.
                    GUILayout.Label("  ↳ " + GetAffinityFactorsExplanation(arch), s_subtitleStyle);
                    GUI.color = Color.white;
                }
                GUILayout.EndVertical();
                GUILayout.Space(4f);
            }

            GUILayout.Space(8f);
            GUI.color = new Color(0.75f, 0.75f, 0.75f);
            GUILayout.Label(RpgCodexLocalization.IsSpanish ? "Aviso: Cada afinidad mide de forma independiente la alineación táctica del personaje. No son probabilidades de tirada, no son mutuamente excluyentes ni suman 100%." : "Notice: Each affinity independently measures the character's tactical alignment. They are not roll probabilities, are not mutually exclusive, and do not sum to 100%.", s_subtitleStyle);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Reads only CachedMasteries, so the content reflects the last refresh rather than the
        /// current frame.
        /// </summary>
        private static void DrawMasteriesTab()
        {
            GUILayout.Label("<b>" + (RpgCodexLocalization.IsSpanish ? "Códice de Maestrías Nórdicas de TameMate (Solo Lectura)" : "TameMate Nordic Masteries Codex (Read-Only)") + "</b>", s_sectionHeaderStyle);
            GUILayout.Space(6f);

            List<LiveMasteryInfo> masteries = CachedMasteries;
            // A null or empty list shows the not-loaded message.
            if (masteries != null && masteries.Count > 0)
            {
                for (int i = 0; i < masteries.Count; i++)
                {
                    LiveMasteryInfo m = masteries[i];

                    GUI.backgroundColor = new Color(0.12f, 0.13f, 0.16f, 0.95f);
                    GUILayout.BeginVertical(s_cardStyle);
                    {
                        // Header
                        GUILayout.BeginHorizontal();
                        // The mastery name and the tinted category tag use fixed widths of 220 px
                        // and 140 px.
                        GUILayout.Label("<b>" + m.Name + "</b>", s_titleStyle, GUILayout.Width(220f));
                        GUILayout.Label("<color=#88CCFF>[" + m.Category + "]</color>", s_subtitleStyle, GUILayout.Width(140f));
                        GUILayout.FlexibleSpace();

                        // Badge rank
                        Color rankColor = GetMasteryRankColor(m.CurrentRank);
                        // The rank badge colour comes from GetMasteryRankColor; its text is the
                        // mastery's own rank title.
                        DrawBadge(m.RankTitle, rankColor, Color.black);
                        GUILayout.EndHorizontal();

                        GUILayout.Space(4f);

                        // Summary descriptions
                        if (!string.IsNullOrEmpty(m.Summary))
                        {
                            // The summary line is skipped when it is empty.
                            GUILayout.Label(m.Summary, s_subtitleStyle);
                            GUILayout.Space(4f);
                        }

                        // Progress row
                        if (m.RequiredProgress > 0)
                        {
                            // Drawn only when the requirement is positive, which avoids dividing
                            // by zero. Clamping caps any overshoot: 30/120 shows "30 / 120 (25%)",
                            // while 150/120 fills the bar and shows 100%.
                            float frag = Mathf.Clamp01((float)m.CurrentProgress / m.RequiredProgress);
                            string progText = string.Format("{0} / {1} ({2:P0})", m.CurrentProgress, m.RequiredProgress, frag);
                            DrawProgressBar(RpgCodexLocalization.IsSpanish ? "Progreso de Rango:" : "Rank Progress:", frag, new Color(0.35f, 0.8f, 0.45f), progText, 16f);
                            GUILayout.Space(4f);
                        }

                        // Perks & Quests
                        if (!string.IsNullOrEmpty(m.RankPerks))
                        {
                            GUI.color = new Color(0.85f, 0.9f, 0.7f);
                            // Perks and the unlock quest are each drawn only when their text is
                            // non-empty, each with its own tint.
                            GUILayout.Label("<b>" + (RpgCodexLocalization.IsSpanish ? "Beneficios Activos:" : "Active Perks:") + "</b> " + m.RankPerks, s_subtitleStyle);
                            GUI.color = Color.white;
                        }

                        if (!string.IsNullOrEmpty(m.NextQuest))
                        {
                            GUI.color = new Color(1.0f, 0.85f, 0.5f);
                            GUILayout.Label("<b>" + (RpgCodexLocalization.IsSpanish ? "Misión de Desbloqueo:" : "Unlock Quest:") + "</b> " + m.NextQuest, s_subtitleStyle);
                            GUI.color = Color.white;
                        }
                    }
                    GUILayout.EndVertical();
                    GUILayout.Space(4f);
                }
            }
            else
            {
                // Shown when the cached mastery list is null or empty.
                GUILayout.Label(RpgCodexLocalization.IsSpanish ? "No se pudieron consultar las definiciones de Maestrías o el catálogo aún no está cargado." : "Mastery definitions could not be inspected or catalog is not yet loaded.", s_labelStyle);
            }

            GUILayout.Space(8f);
            GUI.color = new Color(0.75f, 0.75f, 0.75f);
            GUILayout.Label(RpgCodexLocalization.IsSpanish ? "Consulta de Solo Lectura: Información sincronizada directamente con MasteriesSystem de TameMate. Cero modificaciones a los datos o progresión." : "Read-Only Inspection: Synchronized directly from TameMate's MasteriesSystem. Zero mutations to progression data.", s_subtitleStyle);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Reads the cached provider list and conflict text. Neither is recomputed here.
        /// </summary>
        private static void DrawProvidersTab()
        {
            GUILayout.Label("<b>" + (RpgCodexLocalization.IsSpanish ? "Ecosistema de Proveedores RPG y Compatibilidad" : "RPG Provider Ecosystem and Compatibility") + "</b>", s_sectionHeaderStyle);
            GUILayout.Space(6f);

            // 1. Display Conflict Notice if any
            if (!string.IsNullOrEmpty(ConflictNotice))
            {
                // The conflict card appears first and only when ConflictNotice is non-empty.
                // RefreshSnapshot sets it to an empty string when there is no conflict.
                GUI.backgroundColor = new Color(0.5f, 0.15f, 0.15f, 0.95f);
                GUILayout.BeginVertical(s_cardStyle);
                GUI.color = new Color(1.0f, 0.6f, 0.6f);
                GUILayout.Label("<b>[!] " + (RpgCodexLocalization.IsSpanish ? "ADVERTENCIA DE COMPOSICIÓN:" : "COMPOSITION WARNING:") + "</b>", s_titleStyle);
                GUILayout.Label(ConflictNotice, s_labelStyle);
                GUI.color = Color.white;
                GUILayout.EndVertical();
                GUILayout.Space(8f);
            }

            // 2. Providers list
            List<LiveProviderInfo> providers = CachedProviders;
            // A null or empty provider list falls through to the "no providers" message.
            if (providers != null && providers.Count > 0)
            {
                for (int i = 0; i < providers.Count; i++)
                {
                    LiveProviderInfo p = providers[i];

                    // Active providers get a green-tinted card; absent ones get a grey tint.
                    GUI.backgroundColor = p.IsActive ? new Color(0.12f, 0.16f, 0.14f, 0.95f) : new Color(0.11f, 0.11f, 0.12f, 0.95f);
                    GUILayout.BeginVertical(s_cardStyle);
                    {
                        GUILayout.BeginHorizontal();
                        // Status active badge
                        if (p.IsActive)
                        {
                            // The badge text and colour follow IsActive alone.
                            DrawBadge(RpgCodexLocalization.IsSpanish ? "ACTIVO" : "ACTIVE", new Color(0.3f, 0.85f, 0.4f), Color.black);
                        }
                        else
                        {
                            DrawBadge(RpgCodexLocalization.IsSpanish ? "NO PRESENTE" : "NOT PRESENT", new Color(0.4f, 0.4f, 0.4f), Color.white);
                        }

                        GUILayout.Space(8f);
                        GUILayout.Label("<b>" + p.DisplayName + "</b>", s_titleStyle, GUILayout.Width(260f));

                        GUILayout.FlexibleSpace();
                        // The responsibility tag sits right-aligned, after the flexible space.
                        GUILayout.Label("<color=#FFDD88>[" + RpgCodexLocalization.GetResponsibilityTitle(p.Responsibility) + "]</color>", s_subtitleStyle);
                        GUILayout.EndHorizontal();

                        GUILayout.Space(4f);
                        // The capability set is turned into readable text by the localization
                        // helper.
                        GUILayout.Label("<b>" + (RpgCodexLocalization.IsSpanish ? "Capacidades" : "Capabilities") + ":</b> " + RpgCodexLocalization.GetCapabilitiesSummary(p.Capabilities), s_subtitleStyle);
                        GUILayout.Space(2f);
                        // The in-game state line is tinted by active status and shows the
                        // provider's ActiveMetrics text as stored.
                        GUI.color = p.IsActive ? new Color(0.8f, 0.95f, 0.8f) : new Color(0.85f, 0.85f, 0.88f);
                        GUILayout.Label("<b>" + (RpgCodexLocalization.IsSpanish ? "Estado en Juego" : "In-Game State") + ":</b> " + p.ActiveMetrics, s_labelStyle);
                        GUI.color = Color.white;
                    }
                    GUILayout.EndVertical();
                    GUILayout.Space(4f);
                }
            }
            else
            {
                // Shown when no provider info was captured.
                GUILayout.Label(RpgCodexLocalization.IsSpanish ? "No hay proveedores registrados en el catálogo de estadísticas." : "No providers registered in stat catalog.", s_labelStyle);
            }

            GUILayout.Space(8f);
            GUI.color = new Color(0.75f, 0.75f, 0.75f);
            GUILayout.Label(RpgCodexLocalization.IsSpanish ? "Gobernanza Modular: TameMate introspecciona proveedores sin dependencias duras. Los mods ausentes no generan lecturas ficticias." : "Modular Governance: TameMate introspects providers without hard dependencies. Absent mods generate zero mock readings.", s_subtitleStyle);
            GUI.color = Color.white;
        }

        /// <summary>
        /// The hotkey text comes from EffectiveHotkey, so it shows F10 when no config entry is
        /// bound.
        /// </summary>
        private static void DrawFooter()
        {
            GUILayout.BeginHorizontal();
            GUI.color = new Color(0.85f, 0.70f, 0.25f);
            // The product label and version string are literal text; they are not read from any
            // assembly.
            GUILayout.Label(string.Format("<b>TameMate {0}</b> — Adaptive RPG Archetypes", "0.8.5"), s_subtitleStyle);
            GUI.color = Color.white;
            GUILayout.FlexibleSpace();

            string footerText = string.Format(
                RpgCodexLocalization.IsSpanish ? "Acceso: [{0}] | Cerrar: [Esc]" : "Access: [{0}] | Close: [Esc]", 
                EffectiveHotkey.ToString()
            );
            GUILayout.Label(footerText, s_subtitleStyle);
            GUILayout.EndHorizontal();
        }

        // =====================================================================
        // 6. Design Primitives
        // =====================================================================

        private static void DrawProgressBar(string label, float fraction, Color barColor, string valueText, float height = 18f)
        {
            // Clamping keeps the fill inside the bar for any input. The caller's own text is left
            // as passed.
            fraction = Mathf.Clamp01(fraction);
            // Reserves a full-width row of the given height in the current layout group.
            // Everything below then draws with absolute GUI calls inside that rectangle.
            Rect bgRect = GUILayoutUtility.GetRect(GUIContent.none, GUIStyle.none, GUILayout.ExpandWidth(true), GUILayout.Height(height));

            // Backdrop box
            Color prevColor = GUI.color;
            // The dark backdrop fills the whole rectangle before the coloured fill is drawn over
            // it.
            GUI.color = new Color(0.12f, 0.13f, 0.15f, 0.95f);
            GUI.DrawTexture(bgRect, Texture2D.whiteTexture);

            // Fill proportional bar
            if (fraction > 0.001f)
            {
                // The fill is inset by 1 px on every side. With a 202 px bar and a fraction of
                // 0.5, the fill is 100 px wide. Fractions at or below 0.001 draw no fill.
                Rect fillRect = new Rect(bgRect.x + 1f, bgRect.y + 1f, (bgRect.width - 2f) * fraction, bgRect.height - 2f);
                GUI.color = barColor;
                GUI.DrawTexture(fillRect, Texture2D.whiteTexture);
            }

            // Outlines
            GUI.color = new Color(0.35f, 0.32f, 0.25f, 0.85f);
            // 1 px outlines are drawn on all four edges after the fill, so they stay visible on
            // top of it.
            GUI.DrawTexture(new Rect(bgRect.x, bgRect.y, bgRect.width, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(bgRect.x, bgRect.yMax - 1f, bgRect.width, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(bgRect.x, bgRect.y, 1f, bgRect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(bgRect.xMax - 1f, bgRect.y, 1f, bgRect.height), Texture2D.whiteTexture);
            // Text is drawn under a white GUI.color so the style text colours apply unmodified.
            GUI.color = Color.white;

            // Label text inside bar left
            if (!string.IsNullOrEmpty(label))
            {
                // The label occupies the left 55% of the bar, starting 6 px in.
                Rect textRect = new Rect(bgRect.x + 6f, bgRect.y, bgRect.width * 0.55f, bgRect.height);
                GUI.Label(textRect, label, s_barLabelStyle);
            }

            // Value label right
            if (!string.IsNullOrEmpty(valueText))
            {
                // The value occupies the right half, minus a 6 px margin, and is right-aligned by
                // its style.
                Rect valRect = new Rect(bgRect.x + bgRect.width * 0.5f, bgRect.y, bgRect.width * 0.5f - 6f, bgRect.height);
                GUI.Label(valRect, valueText, s_barValueStyle);
            }

            // Restores the GUI.color captured on entry, so the caller's tint survives the bar.
            GUI.color = prevColor;
        }

        /// <summary>
        /// A fixed 62 px card: title, a value tinted with the accent colour, then an optional
        /// caption. It leaves GUI.backgroundColor set to the card tint.
        /// </summary>
        private static void DrawStatCard(string title, string value, Color accentColor, string subtext = null)
        {
            GUI.backgroundColor = new Color(0.14f, 0.15f, 0.18f, 0.95f);
            GUILayout.BeginVertical(s_cardStyle, GUILayout.ExpandWidth(true), GUILayout.Height(62f));
            GUI.color = new Color(0.8f, 0.85f, 0.9f);
            GUILayout.Label(title, s_subtitleStyle);
            GUI.color = accentColor;
            GUILayout.Label("<b>" + value + "</b>", s_titleStyle);
            GUI.color = Color.white;
            if (!string.IsNullOrEmpty(subtext))
            {
                GUI.color = new Color(0.85f, 0.88f, 0.92f);
                GUILayout.Label(subtext, s_subtitleStyle);
                GUI.color = Color.white;
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// A titled card around a 16 px bar. The percentage text is formatted from the raw value
        /// before DrawProgressBar clamps it.
        /// </summary>
        private static void DrawMetricBox(string label, float fraction, Color barColor)
        {
            GUI.backgroundColor = new Color(0.13f, 0.14f, 0.16f, 0.95f);
            GUILayout.BeginVertical(s_cardStyle, GUILayout.ExpandWidth(true));
            GUILayout.Label(label, s_subtitleStyle);
            GUILayout.Space(2f);
            DrawProgressBar(string.Empty, fraction, barColor, string.Format("{0:P0}", fraction), 16f);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// The text colour is derived from the background's luminance. Gold (0.85, 0.70, 0.25)
        /// gives about 0.694, which is at least 0.55, so the text is dark. Grey at 0.35 gives 0.35,
        /// so the text is light.
        /// </summary>
        private static void DrawBadge(string text, Color bgColor, Color textColor)
        {
            // The backgroundColor and color values are saved here and restored at the end, so
            // badges do not leak tint into the surrounding layout.
            Color prevBG = GUI.backgroundColor;
            Color prevText = GUI.color;

            GUI.backgroundColor = bgColor;
            
            // Auto-calculate contrasting text color based on badge background luminance (Y = 0.299R + 0.587G + 0.114B)
            float luminance = bgColor.r * 0.299f + bgColor.g * 0.587f + bgColor.b * 0.114f;
            Color textC = luminance < 0.55f
                ? new Color(0.96f, 0.95f, 0.92f)  // Parchment light text on dark backgrounds
                : new Color(0.12f, 0.12f, 0.14f); // Nearly black text on golden/bright backgrounds

            if (s_badgeStyle != null)
            {
                // All badges share one style object, so each call sets the text colour before
                // drawing.
                s_badgeStyle.normal.textColor = textC;
            }

            GUI.color = Color.white;
            // Falls back to the button style if the badge style is missing. The text is bolded and
            // padded with spaces.
            GUILayout.Box("<b> " + text + " </b>", s_badgeStyle ?? s_buttonStyle, GUILayout.Height(20f));
            GUI.backgroundColor = prevBG;
            GUI.color = prevText;
        }

        /// <summary>
        /// Reserves a full-width 1 px layout row and fills it with a translucent grey.
        /// </summary>
        private static void DrawSeparator(float space = 4f)
        {
            Color prev = GUI.color;
            GUI.color = new Color(0.35f, 0.35f, 0.38f, 0.5f);
            Rect lineRect = GUILayoutUtility.GetRect(GUIContent.none, GUIStyle.none, GUILayout.ExpandWidth(true), GUILayout.Height(1f));
            GUI.DrawTexture(lineRect, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        // =====================================================================
        // 7. Style Helpers
        // =====================================================================

        private static Color GetTierColor(ArchetypeSpecializationTier tier)
        {
            // Any tier not listed falls to white.
            switch (tier)
            {
                case ArchetypeSpecializationTier.Novice: return new Color(0.7f, 0.7f, 0.7f);
                case ArchetypeSpecializationTier.Developing: return new Color(0.4f, 0.7f, 1.0f);
                case ArchetypeSpecializationTier.Specialized: return new Color(0.95f, 0.75f, 0.2f);
                case ArchetypeSpecializationTier.Master: return new Color(0.85f, 0.45f, 1.0f);
                default: return Color.white;
            }
        }

        private static Color GetMasteryRankColor(MasteryRank rank)
        {
            // Each listed rank has its own colour; any other value draws white.
            switch (rank)
            {
                case MasteryRank.Locked: return new Color(0.4f, 0.4f, 0.4f);
                case MasteryRank.Iniciado: return new Color(0.4f, 0.8f, 0.5f);
                case MasteryRank.Veterano: return new Color(0.35f, 0.7f, 1.0f);
                case MasteryRank.Experto: return new Color(0.95f, 0.75f, 0.2f);
                case MasteryRank.Maestro: return new Color(0.9f, 0.4f, 0.9f);
                case MasteryRank.GranMaestro: return new Color(1.0f, 0.35f, 0.35f);
                default: return Color.white;
            }
        }

        /// <summary>
        /// Matches English and Spanish substrings in the lower-cased name, testing categories in
        /// order so the first hit wins. "Poder Físico" matches "poder" and gets the red tone. A
        /// null, empty or unmatched name gets the default gold.
        /// </summary>
        private static Color GetCapabilityColor(string capName)
        {
            if (string.IsNullOrEmpty(capName)) return new Color(0.85f, 0.70f, 0.25f);
            // ToLowerInvariant keeps matching independent of the current culture.
            string lower = capName.ToLowerInvariant();
            if (lower.Contains("vital") || lower.Contains("salud"))
                return new Color(0.35f, 0.85f, 0.45f);
            if (lower.Contains("poder") || lower.Contains("físic") || lower.Contains("physic") || lower.Contains("power"))
                return new Color(0.95f, 0.45f, 0.35f);
            if (lower.Contains("defens") || lower.Contains("armadur"))
                return new Color(0.40f, 0.75f, 0.95f);
            if (lower.Contains("estamina") || lower.Contains("aguant") || lower.Contains("stamina"))
                return new Color(0.95f, 0.80f, 0.25f);
            if (lower.Contains("movil") || lower.Contains("carrer") || lower.Contains("mobil"))
                return new Color(0.35f, 0.90f, 0.80f);
            if (lower.Contains("precis") || lower.Contains("arquer"))
                return new Color(0.85f, 0.65f, 0.95f);
            if (lower.Contains("hechic") || lower.Contains("eitr") || lower.Contains("sorcer"))
                return new Color(0.70f, 0.45f, 1.0f);
            if (lower.Contains("bestia") || lower.Contains("domad") || lower.Contains("companion"))
                return new Color(0.85f, 0.60f, 0.35f);
            return new Color(0.85f, 0.70f, 0.25f);
        }

        /// <summary>
        /// Returns a fixed descriptive line per archetype in the current language. Archetypes
        /// outside the eight listed return an empty string.
        /// </summary>
        private static string GetAffinityFactorsExplanation(RpgArchetypeId arch)
        {
            switch (arch)
            {
                case RpgArchetypeId.Tank:
                    return RpgCodexLocalization.IsSpanish ? "Impulsado por: Escudo equipado, Armadura pesada, Vitalidad y Mitigación." : "Driven by: Equipped shield, Heavy armor, Vitality, and Damage mitigation.";
                case RpgArchetypeId.Warrior:
                    return RpgCodexLocalization.IsSpanish ? "Impulsado por: Espadas, Mazas, Hachas marciales y Equilibrio ofensivo/defensivo." : "Driven by: Swords, Clubs, Martial axes, and Balanced offense/defense.";
                case RpgArchetypeId.Berserker:
                    return RpgCodexLocalization.IsSpanish ? "Impulsado por: Hachas de combate, Poder físico asimétrico y Armadura ligera/media." : "Driven by: Battle axes, Asymmetric physical power, and Light/medium armor.";
                case RpgArchetypeId.Assassin:
                    return RpgCodexLocalization.IsSpanish ? "Impulsado por: Cuchillos, Precisión quirúrgica, Movilidad y Ataques por la espalda." : "Driven by: Knives, Surgical precision, High mobility, and Backstab potency.";
                case RpgArchetypeId.Lancer:
                    return RpgCodexLocalization.IsSpanish ? "Impulsado por: Lanzas, Armas de asta, Control de distancias y Aguante en movimiento." : "Driven by: Spears, Polearms, Distance control, and Stamina on the move.";
                case RpgArchetypeId.Archer:
                    return RpgCodexLocalization.IsSpanish ? "Impulsado por: Arcos, Ballestas, Precisión a distancia y Hostigamiento táctico." : "Driven by: Bows, Crossbows, Ranged precision, and Tactical kiting.";
                case RpgArchetypeId.Mage:
                    return RpgCodexLocalization.IsSpanish ? "Impulsado por: Báculos elementales, Sangre, Hechicería y Reserva de Eitr." : "Driven by: Elemental staffs, Blood magic, Sorcery, and Eitr reserves.";
                case RpgArchetypeId.Tamer:
                    return RpgCodexLocalization.IsSpanish ? "Impulsado por: Dominio de bestias, Manadas activas y Sinergia con compañeros." : "Driven by: Beast mastery, Active packs, and Companion coordination.";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Uses Screen.width when it is positive. If it is zero, negative, or throws, 1920 is used.
        /// </summary>
        private static float GetScreenWidth()
        {
            try
            {
                return Screen.width > 0 ? Screen.width : 1920f;
            }
            catch
            {
                return 1920f;
            }
        }

        /// <summary>
        /// Same rule for height, with 1080 as the fallback.
        /// </summary>
        private static float GetScreenHeight()
        {
            try
            {
                return Screen.height > 0 ? Screen.height : 1080f;
            }
            catch
            {
                return 1080f;
            }
        }

        /// <summary>
        /// Repeats Draw's width clamp and subtracts the 32 px of horizontal inset. At 1920 wide,
        /// this gives 1140 − 32 = 1108; 48% of that is about 532 px per Identity column.
        /// </summary>
        private static float GetWindowContentWidth()
        {
            float screenW = GetScreenWidth();
            float windowWidth = Mathf.Clamp(screenW * 0.88f, 860f, 1140f);
            return windowWidth - 32f;
        }

        /// <summary>
        /// Builds every style once. Because it reads GUI.skin, it must be called from inside OnGUI,
        /// which Draw guarantees by calling it first.
        /// </summary>
        private static void InitStyles()
        {
            if (s_stylesInitialized && s_windowStyle != null)
                return;

            // When no font is found, the styles keep the skin's default font.
            Font fnt = GetSafeFont();

            // The window, card and badge styles use a white texture, so GUI.backgroundColor alone
            // decides their fill colour.
            s_windowStyle = new GUIStyle(GUI.skin.box);
            s_windowStyle.normal.background = Texture2D.whiteTexture;

            s_cardStyle = new GUIStyle(GUI.skin.box);
            s_cardStyle.normal.background = Texture2D.whiteTexture;
            s_cardStyle.padding = new RectOffset(10, 10, 8, 8);

            // The title text is gold. Any GUI.color set by a caller multiplies with it, so accent
            // tints in stat cards combine with this colour.
            s_titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 15,
                fontStyle = FontStyle.Bold
            };
            s_titleStyle.normal.textColor = new Color(0.95f, 0.80f, 0.3f);
            if (fnt != null) s_titleStyle.font = fnt;

            s_subtitleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                fontStyle = FontStyle.Normal
            };
            s_subtitleStyle.normal.textColor = new Color(0.88f, 0.90f, 0.94f);
            if (fnt != null) s_subtitleStyle.font = fnt;

            s_sectionHeaderStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                fontStyle = FontStyle.Bold
            };
            s_sectionHeaderStyle.normal.textColor = new Color(0.9f, 0.75f, 0.35f);
            if (fnt != null) s_sectionHeaderStyle.font = fnt;

            s_labelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12
            };
            s_labelStyle.normal.textColor = Color.white;
            if (fnt != null) s_labelStyle.font = fnt;

            // Bold, right-aligned value text in the same gold as titles.
            s_valueStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleRight
            };
            s_valueStyle.normal.textColor = new Color(0.95f, 0.80f, 0.3f);
            if (fnt != null) s_valueStyle.font = fnt;

            s_buttonStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 11
            };
            if (fnt != null) s_buttonStyle.font = fnt;

            // The normal and active tab styles differ only in bold weight; the active tab's colour
            // comes from the tint in DrawTabs.
            s_tabStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 12
            };
            if (fnt != null) s_tabStyle.font = fnt;

            s_activeTabStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 12,
                fontStyle = FontStyle.Bold
            };
            if (fnt != null) s_activeTabStyle.font = fnt;

            // The left-aligned bar label and right-aligned bar value match the two text areas
            // DrawProgressBar lays out.
            s_barLabelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 10,
                alignment = TextAnchor.MiddleLeft
            };
            s_barLabelStyle.normal.textColor = Color.white;
            if (fnt != null) s_barLabelStyle.font = fnt;

            s_barValueStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 10,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleRight
            };
            s_barValueStyle.normal.textColor = Color.white;
            if (fnt != null) s_barValueStyle.font = fnt;

            // Badge padding of 8 px horizontally and 2 px vertically, with centred bold text,
            // sized to sit in a 20 px high box.
            s_badgeStyle = new GUIStyle(GUI.skin.box);
            s_badgeStyle.normal.background = Texture2D.whiteTexture;
            s_badgeStyle.fontSize = 11;
            s_badgeStyle.fontStyle = FontStyle.Bold;
            s_badgeStyle.alignment = TextAnchor.MiddleCenter;
            s_badgeStyle.padding = new RectOffset(8, 8, 2, 2);
            if (fnt != null) s_badgeStyle.font = fnt;

            // Set only after every style is built, so an exception part-way through leaves the
            // flag false and the next Draw tries again.
            s_stylesInitialized = true;
        }

        /// <summary>
        /// Tries the engine's built-in Arial first, then the current skin's font, and returns null
        /// if neither is available. An exception from either lookup is swallowed and the next
        /// option is tried.
        /// </summary>
        private static Font GetSafeFont()
        {
            try
            {
                Font engineDefault = Resources.GetBuiltinResource<Font>("Arial.ttf");
                if (engineDefault != null) return engineDefault;
            }
            catch { }

            try
            {
                if (GUI.skin != null && GUI.skin.font != null)
                    return GUI.skin.font;
            }
            catch { }

            return null;
        }
    }
}

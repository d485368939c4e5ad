/*
 * Runs an in-game IMGUI panel where a host edits a world's difficulty settings in a staging copy
 * and then commits them in one step. Open or OpenWithPreset loads the active world's profile
 * through DifficultyCoordinator into s_stagedProfile. Every Stage and Clear call edits that copy
 * and recomputes s_resolvedState, and Draw rebuilds tabs, rows and footer buttons from the
 * resolved values on each GUI pass. Nothing reaches the world until ApplyStagedChanges passes its
 * checks and DifficultyCoordinator.ApplyConfiguration succeeds. The legacy config preset is then
 * synced by reflection and the buffer reloaded, while Close and Cancel simply drop the buffers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using TameMate.SoldaVia;
using UnityEngine;
using Type = System.Type;

namespace TameMate.Lineages
{
    /// <summary>
    /// Difficulty & Experience Codex (F11) — SoldaVia UI v0.8.4.
    /// Interactive IMGUI panel to configure World Difficulty Profile and governance parameters.
    /// Rigorously uses Staging architecture (Cancel/Reset) and ApplyConfiguration coordinator.
    /// </summary>
    public static class DifficultyCodexGui
    {
        /// <summary>
        /// Dedicated log source used by Open, OpenWithPreset, Close and SyncTameMateConfigPreset;
        /// Init instead writes to whatever logger its caller passes in, which may be null.
        /// </summary>
        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("TameMate.DifficultyCodex");

        /// <summary>
        /// Persistent host object created by Init; a non-null value is what stops a second Init
        /// call from building another host and attaching another component.
        /// </summary>
        private static GameObject? s_uiHostObject = null;
        /// <summary>
        /// Reference to the component Init attached to the host object; this class only stores it
        /// and never reads it back.
        /// </summary>
        private static DifficultyCodexComponent? s_component = null;
        /// <summary>
        /// Assembly handed to Init; SyncTameMateConfigPreset looks up the config class and
        /// difficulty enum in it by name and returns without doing anything while it is null.
        /// </summary>
        private static Assembly? s_coreAssembly = null;

        /// <summary>
        /// Panel visibility flag: Draw returns at once while it is false, and the IsOpen setter
        /// compares against it so Open or Close runs only on a real change.
        /// </summary>
        private static bool s_isOpen = false;
        /// <summary>
        /// Selected tab, kept across Close and Open; only OpenWithPreset puts it back to Combat.
        /// Its numeric value also matches the tab index used by DrawCategoryTabs.
        /// </summary>
        private static CodexCategory s_currentCategory = CodexCategory.Combat;

        // Staging state (non-destructive editing buffer)
        private static WorldDifficultyProfile? s_stagedProfile = null;
        /// <summary>
        /// Effective values with their origins, computed by DifficultyCoordinator.ResolveState from
        /// the staged profile. Every method that changes the staged profile re-resolves right
        /// after, and Close sets both buffers back to null, so outside an open panel neither
        /// exists.
        /// </summary>
        private static ResolvedDifficultyState? s_resolvedState = null;

        // UI interaction state
        private static Vector2 s_scrollPosition = Vector2.zero;
        /// <summary>
        /// Text and kind shown by DrawStatusBanner; an empty message hides the banner entirely.
        /// Close leaves both fields untouched, and Open replaces them with its own ready message.
        /// </summary>
        private static string s_statusMessage = string.Empty;
        private static MessageType s_statusType = MessageType.Info;

        // GUI styles
        private static bool s_stylesInitialized = false;
        /// <summary>
        /// Styles built by EnsureStyles on the first Draw; they stay null until then, so no draw
        /// helper may run before EnsureStyles.
        /// </summary>
        private static GUIStyle? s_windowStyle;
        private static GUIStyle? s_titleStyle;
        private static GUIStyle? s_subtitleStyle;
        private static GUIStyle? s_sectionHeaderStyle;
        private static GUIStyle? s_labelStyle;
        private static GUIStyle? s_valueStyle;
        private static GUIStyle? s_buttonStyle;
        private static GUIStyle? s_activeButtonStyle;
        private static GUIStyle? s_tabStyle;
        private static GUIStyle? s_activeTabStyle;
        private static GUIStyle? s_statusBannerStyle;

        /// <summary>
        /// Case-insensitive ordinal map from internal biome identifiers to Spanish labels, read by
        /// GetBiomeDisplayName whenever ModLanguage.IsEnglish is false.
        /// </summary>
        private static readonly Dictionary<string, string> s_biomeDisplayNamesEs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Meadows", "Praderas" },
            { "BlackForest", "Bosque Negro" },
            { "Swamp", "Pantano" },
            { "Mountain", "Montañas" },
            { "Plains", "Llanuras" },
            { "Mistlands", "Tierras Brumosas" },
            { "Ashlands", "Tierras Cenicientas" },
            { "DeepNorth", "Norte Profundo" },
            { "Ocean", "Océano" }
        };

        /// <summary>
        /// English counterpart with the same keys; a biome identifier missing from the selected map
        /// is displayed by its raw name instead.
        /// </summary>
        private static readonly Dictionary<string, string> s_biomeDisplayNamesEn = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Meadows", "Meadows" },
            { "BlackForest", "Black Forest" },
            { "Swamp", "Swamp" },
            { "Mountain", "Mountain" },
            { "Plains", "Plains" },
            { "Mistlands", "Mistlands" },
            { "Ashlands", "Ashlands" },
            { "DeepNorth", "Deep North" },
            { "Ocean", "Ocean" }
        };

        /// <summary>
        /// Cached dynamic font shared by every text style; null until GetSafeFont first succeeds.
        /// </summary>
        private static Font? s_safeFont = null;

        /// <summary>Returns a safe cross-platform Font (Tahoma, Segoe UI, Arial, Lucida Sans Unicode) compatible with Mono/Linux Dynamic Fonts.</summary>
        private static Font? GetSafeFont()
        {
            // Creation is tried only while nothing is cached, so a failed attempt is tried again
            // on the next call; EnsureStyles makes that call once per style build.
            if (s_safeFont == null)
            {
                try
                {
                    // Unity builds one dynamic font from the listed OS font names at size 12; if
                    // this throws, the exception is swallowed, null is returned and each style
                    // keeps the default skin font.
                    s_safeFont = Font.CreateDynamicFontFromOSFont(new[]
                    {
                        "Arial",
                        "Segoe UI",
                        "Tahoma",
                        "Lucida Sans Unicode"
                    }, 12);
                }
                catch { }
            }
            return s_safeFont;
        }

        /// <summary>
        /// Banner severity: DrawStatusBanner gives Success a green, Warning an amber and Error a
        /// red background, and Info or any other value a neutral blue-grey one. ApplyStagedChanges
        /// is the only place that sets Success, Warning or Error.
        /// </summary>
        public enum MessageType
        {
            Info,
            Success,
            Warning,
            Error
        }

        /// <summary>Gets or sets whether the configurator panel is open.</summary>
        public static bool IsOpen
        {
            get { return s_isOpen; }
            set
            {
                // Assigning the value it already has does nothing, so setting IsOpen to true on an
                // open panel does not reload the buffer and lose staged edits.
                if (s_isOpen != value)
                {
                    if (value)
                        Open();
                    else
                        Close();
                }
            }
        }

        /// <summary>Returns true if the advanced configurator is fully operational.</summary>
        public static bool IsOperational
        {
            // Delegates to DifficultyCodexPatches.IsFullyInstalled. Open, OpenWithPreset and
            // ApplyStagedChanges refuse to proceed while it is false, but Draw does not check it.
            get { return DifficultyCodexPatches.IsFullyInstalled; }
        }

        /// <summary>Gets the currently selected category tab.</summary>
        public static CodexCategory CurrentCategory
        {
            get { return s_currentCategory; }
            set { s_currentCategory = value; }
        }

        /// <summary>Gets the currently staged world profile buffer.</summary>
        public static WorldDifficultyProfile? StagedProfile
        {
            // Returns the staging buffer itself; it is null before the first Open and after every
            // Close.
            get { return s_stagedProfile; }
        }

        /// <summary>Gets the resolved parameters model buffer for UI rendering.</summary>
        public static ResolvedDifficultyState? ResolvedState
        {
            // Same lifetime as the staged profile: it is rebuilt after every staged change and
            // cleared by Close.
            get { return s_resolvedState; }
        }

        /// <summary>Gets the current localized status message for the action banner.</summary>
        public static string StatusMessage
        {
            get { return s_statusMessage; }
        }

        /// <summary>Gets the current status message type.</summary>
        public static MessageType StatusType
        {
            get { return s_statusType; }
        }

        /// <summary>
        /// Initializes and registers the advanced subsystem UI host.
        /// </summary>
        public static void Init(Assembly coreAssembly, ManualLogSource? logger)
        {
            // The assembly is stored on every call, even when the host already exists, so a later
            // Init can replace it without creating a second host.
            s_coreAssembly = coreAssembly;
            try
            {
                // Only the first successful call builds the host; later calls skip creation and
                // log nothing.
                if (s_uiHostObject == null)
                {
                    s_uiHostObject = new GameObject("_TameMate_DifficultyCodexUI");
                    // DontDestroyOnLoad keeps the host object and the component attached to it
                    // alive across scene loads.
                    UnityEngine.Object.DontDestroyOnLoad(s_uiHostObject);

                    s_component = s_uiHostObject.AddComponent<DifficultyCodexComponent>();
                    if (logger != null)
                        logger.LogInfo("[DifficultyCodexGui] UI host initialized successfully.");
                }
            }
            catch (Exception ex)
            {
                // A failure is reported only through the supplied logger, so with a null logger it
                // passes silently. Fields assigned before the exception keep their values, and if
                // s_uiHostObject was set, a retry will not try again.
                if (logger != null)
                    logger.LogError("[DifficultyCodexGui] UI host initialization failed: " + ex.Message);
            }
        }

        /// <summary>Opens the configurator panel and loads current world state into the staging buffer.</summary>
        public static void Open()
        {
            // Without a full installation the panel stays closed and the staging buffer is left as
            // it was.
            if (!IsOperational)
            {
                if (Log != null)
                    Log.LogWarning("[DifficultyCodexGui] Open cancelled: subsystem is not fully operational.");
                return;
            }

            s_isOpen = true;
            // Opening always starts from the world's current stored profile, so edits left in an
            // earlier buffer are replaced rather than resumed.
            ReloadStagedProfileFromActiveWorld();
            // The first banner reminds the user that staged edits have no effect until the Apply
            // button is pressed.
            s_statusMessage = ModLanguage.IsEnglish
                ? "Ready. Staged changes will apply only when clicking 'Apply Changes'."
                : "Listo. Los cambios preparados se aplicarán solo al pulsar 'Aplicar Cambios'.";
            s_statusType = MessageType.Info;

            if (Log != null)
                Log.LogInfo("[DifficultyCodexGui] Códice de dificultad F11 abierto.");
        }

        /// <summary>Opens the configurator panel with a specific preset loaded in the staging buffer.</summary>
        public static void OpenWithPreset(DifficultyPreset preset)
        {
            if (!IsOperational)
            {
                if (Log != null)
                    Log.LogWarning("[DifficultyCodexGui] OpenWithPreset cancelled: subsystem is not fully operational.");
                return;
            }

            s_isOpen = true;
            // The reload comes before StagePreset so the chosen preset is placed on top of the
            // world's current overrides. StagePreset then only changes BasePreset, so custom
            // values already stored for the world remain in the buffer.
            ReloadStagedProfileFromActiveWorld();
            StagePreset(preset);
            s_currentCategory = CodexCategory.Combat;
            // This message replaces the one StagePreset has just written, and the category has
            // already been reset to Combat so the preset buttons are visible.
            s_statusMessage = ModLanguage.IsEnglish
                ? string.Format("Base preset changed to {0}. Customize values and click 'Apply Changes'.", GetPresetDisplayName(preset))
                : string.Format("Preset base cambiado a {0}. Personaliza los valores y pulsa 'Aplicar Cambios'.", GetPresetDisplayName(preset));
            s_statusType = MessageType.Info;

            if (Log != null)
                Log.LogInfo(string.Format("[DifficultyCodexGui] Códice de dificultad F11 abierto con preset {0}.", preset));
        }

        /// <summary>Closes the configurator panel and discards staged changes.</summary>
        public static void Close()
        {
            // Dropping both buffers discards unapplied edits; nothing is written anywhere, and the
            // next Open loads from the world again.
            s_isOpen = false;
            s_stagedProfile = null;
            s_resolvedState = null;

            if (Log != null)
                Log.LogInfo("[DifficultyCodexGui] Códice de dificultad F11 cerrado.");
        }

        /// <summary>Toggles the configurator panel visibility.</summary>
        public static void Toggle()
        {
            if (s_isOpen)
                Close();
            else
                Open();
        }

        /// <summary>
        /// Reloads staging profile from active world coordinator profile.
        /// </summary>
        public static void ReloadStagedProfileFromActiveWorld()
        {
            // The stored profile is looked up by the active world id that DifficultyCoordinator
            // reports.
            string activeWorldId = DifficultyCoordinator.GetActiveWorldId();
            WorldDifficultyProfile? loaded = DifficultyCoordinator.LoadWorldProfile(activeWorldId);

            // Edits are made on the object Clone returns instead of the one LoadWorldProfile
            // returned. When no profile is stored, a new one uses the world id as both id and
            // name, with the Normal preset.
            if (loaded != null)
                s_stagedProfile = loaded.Clone();
            else
                s_stagedProfile = new WorldDifficultyProfile(activeWorldId, activeWorldId, DifficultyPreset.Normal);

            // Resolving right away keeps s_resolvedState in step with the buffer; the draw methods
            // read their numbers only from the resolved state.
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>
        /// Stages a base preset change (initializes stage with chosen preset, preserving existing customizations).
        /// </summary>
        public static void StagePreset(DifficultyPreset newPreset)
        {
            // Every Stage method loads the buffer lazily when it is missing, so it can be called
            // even before Open.
            if (s_stagedProfile == null)
                ReloadStagedProfileFromActiveWorld();

            // Only BasePreset is assigned; override fields set earlier are left in the buffer
            // untouched.
            s_stagedProfile.BasePreset = newPreset;
            // Re-resolving after the assignment lets the rows and origin tags reflect the new
            // preset on the very next pass.
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
            s_statusMessage = ModLanguage.IsEnglish
                ? string.Format("Base preset changed to {0}. Existing customizations preserved.", GetPresetDisplayName(newPreset))
                : string.Format("Preset base cambiado a {0}. Las personalizaciones existentes se conservan.", GetPresetDisplayName(newPreset));
            s_statusType = MessageType.Info;
        }

        /// <summary>Stages player damage multiplier override (snap to 0.05 step).</summary>
        public static void StagePlayerDamage(float rate)
        {
            if (s_stagedProfile == null) ReloadStagedProfileFromActiveWorld();
            // Snaps the input to the nearest multiple of 0.05 before clamping: 1.23 / 0.05 = 24.6,
            // rounded to 25, times 0.05 gives 1.25. Math.Round without a mode sends exact halves
            // to the even neighbour.
            float quantized = (float)Math.Round(rate / 0.05) * 0.05f;
            // Rounding to two decimals strips float noise left by the multiplication, such as
            // 1.2500001. The clamp then keeps the stored override between 0.1 and 5.0, so an input
            // of 7 stores 5.0 and an input of 0 stores 0.1.
            s_stagedProfile.PlayerDamageOverride = Mathf.Clamp((float)Math.Round(quantized, 2), 0.1f, 5.0f);
            // Each Stage method ends by re-resolving the whole profile, so the effective value and
            // its origin tag change in the same GUI pass as the edit.
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>Stages enemy damage multiplier override (snap to 0.05 step).</summary>
        public static void StageEnemyDamage(float rate)
        {
            if (s_stagedProfile == null) ReloadStagedProfileFromActiveWorld();
            // Same 0.05 grid as player damage: 0.87 gives 17.4, rounded to 17, so 0.85.
            float quantized = (float)Math.Round(rate / 0.05) * 0.05f;
            // Range 0.1 to 5.0; 5.2 snaps to 5.20 and is cut to 5.0.
            s_stagedProfile.EnemyDamageOverride = Mathf.Clamp((float)Math.Round(quantized, 2), 0.1f, 5.0f);
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>Stages enemy movement speed & scale multiplier override (snap to 0.05 step).</summary>
        public static void StageEnemySpeedSize(float rate)
        {
            if (s_stagedProfile == null) ReloadStagedProfileFromActiveWorld();
            // Still a 0.05 grid: 0.42 gives 8.4, rounded to 8, so 0.40.
            float quantized = (float)Math.Round(rate / 0.05) * 0.05f;
            // The 0.5 floor then lifts that 0.40 to 0.5, while 2.3 is cut to the 2.0 ceiling.
            s_stagedProfile.EnemySpeedSizeOverride = Mathf.Clamp((float)Math.Round(quantized, 2), 0.5f, 2.0f);
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>Stages enemy base health multiplier override (snap to 0.05 step).</summary>
        public static void StageEnemyBaseHealth(float rate)
        {
            if (s_stagedProfile == null) ReloadStagedProfileFromActiveWorld();
            // 2.98 / 0.05 = 59.6, rounded to 60, so 3.00.
            float quantized = (float)Math.Round(rate / 0.05) * 0.05f;
            // Range 0.5 to 3.0, so the 3.00 above stays, and 3.1 would be cut to 3.0.
            s_stagedProfile.EnemyBaseHealthOverride = Mathf.Clamp((float)Math.Round(quantized, 2), 0.5f, 3.0f);
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>Stages star health scaling multiplier override (snap to 0.05 step).</summary>
        public static void StageStarHealthMultiplier(float rate)
        {
            if (s_stagedProfile == null) ReloadStagedProfileFromActiveWorld();
            // 0.18 / 0.05 = 3.6, rounded to 4, so 0.20.
            float quantized = (float)Math.Round(rate / 0.05) * 0.05f;
            // Range 0.2 to 2.5; the 0.20 above sits exactly on the floor.
            s_stagedProfile.StarHealthMultiplierOverride = Mathf.Clamp((float)Math.Round(quantized, 2), 0.2f, 2.5f);
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>Stages star damage scaling multiplier override (snap to 0.05 step).</summary>
        public static void StageStarDamageMultiplier(float rate)
        {
            if (s_stagedProfile == null) ReloadStagedProfileFromActiveWorld();
            float quantized = (float)Math.Round(rate / 0.05) * 0.05f;
            // Range 0.1 to 1.5 on the 0.05 grid, so 1.62 snaps to 1.60 and is cut to 1.5.
            s_stagedProfile.StarDamageMultiplierOverride = Mathf.Clamp((float)Math.Round(quantized, 2), 0.1f, 1.5f);
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>Stages player stamina attack cost multiplier override (snap to 0.05 step).</summary>
        public static void StageStaminaRate(float rate)
        {
            if (s_stagedProfile == null) ReloadStagedProfileFromActiveWorld();
            // 0.27 / 0.05 = 5.4, rounded to 5, so 0.25.
            float quantized = (float)Math.Round(rate / 0.05) * 0.05f;
            // Range 0.25 to 2.0, so the lowest storable value is the 0.25 reached above.
            s_stagedProfile.StaminaRateOverride = Mathf.Clamp((float)Math.Round(quantized, 2), 0.25f, 2.0f);
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>Stages player movement stamina cost multiplier override (snap to 0.05 step).</summary>
        public static void StageMoveStaminaRate(float rate)
        {
            if (s_stagedProfile == null) ReloadStagedProfileFromActiveWorld();
            float quantized = (float)Math.Round(rate / 0.05) * 0.05f;
            // Same 0.05 grid and 0.25 to 2.0 range as the attack stamina rate.
            s_stagedProfile.MoveStaminaRateOverride = Mathf.Clamp((float)Math.Round(quantized, 2), 0.25f, 2.0f);
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>Stages player stamina regeneration rate override (snap to 0.05 step).</summary>
        public static void StageStaminaRegenRate(float rate)
        {
            if (s_stagedProfile == null) ReloadStagedProfileFromActiveWorld();
            float quantized = (float)Math.Round(rate / 0.05) * 0.05f;
            // Same 0.05 grid and 0.25 to 2.0 range as the two other stamina settings.
            s_stagedProfile.StaminaRegenRateOverride = Mathf.Clamp((float)Math.Round(quantized, 2), 0.25f, 2.0f);
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>Stages resource drops multiplier override (snap to 0.25 step).</summary>
        public static void StageResourceRate(float rate)
        {
            if (s_stagedProfile == null) ReloadStagedProfileFromActiveWorld();
            // This setting uses a 0.25 grid: 1.6 / 0.25 = 6.4, rounded to 6, gives 1.50. The range
            // is 0.25 to 5.0, so 5.1 snaps to 5.00 and stays.
            float quantized = (float)Math.Round(rate / 0.25) * 0.25f;
            s_stagedProfile.ResourceRateOverride = Mathf.Clamp((float)Math.Round(quantized, 2), 0.25f, 5.0f);
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>Stages raids enabled/disabled override.</summary>
        public static void StageRaidsEnabled(bool enabled)
        {
            if (s_stagedProfile == null) ReloadStagedProfileFromActiveWorld();
            // Boolean overrides need no snapping; the value is stored as given, even when it
            // equals what the preset would supply.
            s_stagedProfile.RaidsEnabledOverride = enabled;
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>Stages raid rate multiplier override (snap to 0.5 step).</summary>
        public static void StageRaidRate(float rate)
        {
            if (s_stagedProfile == null) ReloadStagedProfileFromActiveWorld();
            // A 0.5 grid: 1.3 / 0.5 = 2.6, rounded to 3, gives 1.5.
            float quantized = (float)Math.Round(rate / 0.5) * 0.5f;
            // With the 0.5 to 2.0 clamp, only 0.5, 1.0, 1.5 and 2.0 can ever be stored.
            s_stagedProfile.RaidRateOverride = Mathf.Clamp((float)Math.Round(quantized, 2), 0.5f, 2.0f);
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>Stages portal transportation mode override.</summary>
        public static void StagePortalMode(PortalMode mode)
        {
            if (s_stagedProfile == null) ReloadStagedProfileFromActiveWorld();
            // The enum value is stored as given, with no range check.
            s_stagedProfile.PortalModeOverride = mode;
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>Stages death penalty governance mode override.</summary>
        public static void StageDeathPenalty(DeathPenaltyMode mode)
        {
            if (s_stagedProfile == null) ReloadStagedProfileFromActiveWorld();
            // Stored as given, like the portal mode.
            s_stagedProfile.DeathPenaltyOverride = mode;
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>Stages free build (no resource cost) override.</summary>
        public static void StageFreeBuild(bool free)
        {
            if (s_stagedProfile == null) ReloadStagedProfileFromActiveWorld();
            // Stored as given; the World tab stages the opposite of the value it currently shows.
            s_stagedProfile.FreeBuildOverride = free;
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>Stages free craft (no recipe cost) override.</summary>
        public static void StageFreeCraft(bool free)
        {
            if (s_stagedProfile == null) ReloadStagedProfileFromActiveWorld();
            // Stored as given, mirroring StageFreeBuild.
            s_stagedProfile.FreeCraftOverride = free;
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>Stages star creature frequency rate override (snap to 0.05 step, range 0.05 - 0.90).</summary>
        public static void StageStarFrequency(float rate)
        {
            if (s_stagedProfile == null) ReloadStagedProfileFromActiveWorld();
            // 0.12 / 0.05 = 2.4, rounded to 2, gives 0.10.
            float quantized = (float)Math.Round(rate / 0.05) * 0.05f;
            // Range 0.05 to 0.9, so 0.92 snaps to 0.90 and stays, and 0.01 rises to 0.05.
            s_stagedProfile.StarCreatureRateOverride = Mathf.Clamp((float)Math.Round(quantized, 2), 0.05f, 0.9f);
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>Stages biome star cap override (ceiling caps at 16).</summary>
        public static void StageBiomeStarCap(string biome, int starCap)
        {
            // A null or empty biome name is rejected before anything is loaded, so no override is
            // ever stored under an empty key.
            if (string.IsNullOrEmpty(biome))
                return;

            if (s_stagedProfile == null) ReloadStagedProfileFromActiveWorld();
            // Caps are clamped to 0..16, so 20 stores 16 and -1 stores 0; this is what bounds the
            // plus and minus buttons of DrawBiomeStarCapRow.
            int safeCap = Mathf.Clamp(starCap, 0, 16);
            // The dictionary indexer adds the biome or replaces its earlier cap, so repeated edits
            // keep a single entry per key.
            s_stagedProfile.BiomeStarCapOverrides[biome] = safeCap;
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>Stages EpicMMO experience rate multiplier override (snap to 0.05 step).</summary>
        public static void StageEpicMmoExpRate(float rate)
        {
            if (s_stagedProfile == null) ReloadStagedProfileFromActiveWorld();
            // 1.33 / 0.05 = 26.6, rounded to 27, gives 1.35.
            float quantized = (float)Math.Round(rate / 0.05) * 0.05f;
            // Range 0.1 to 5.0 on the 0.05 grid.
            s_stagedProfile.EpicMmoExpRateOverride = Mathf.Clamp((float)Math.Round(quantized, 2), 0.1f, 5.0f);
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>Stages EpicMMO max level override.</summary>
        public static void StageEpicMmoMaxLevel(int maxLevel)
        {
            if (s_stagedProfile == null) ReloadStagedProfileFromActiveWorld();
            // Max level is an integer clamp to 10..200 with no grid, so 250 stores 200 and 5
            // stores 10.
            s_stagedProfile.EpicMmoMaxLevelOverride = Mathf.Clamp(maxLevel, 10, 200);
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>Stages EpicMMO free points per level override.</summary>
        public static void StageEpicMmoFreePoints(int freePoints)
        {
            if (s_stagedProfile == null) ReloadStagedProfileFromActiveWorld();
            // Points per level are clamped to 1..20, so 0 stores 1.
            s_stagedProfile.EpicMmoFreePointsOverride = Mathf.Clamp(freePoints, 1, 20);
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>Stages EpicMMO low damage level mechanic toggle override.</summary>
        public static void StageEpicMmoLowDamageLevel(bool enabled)
        {
            if (s_stagedProfile == null) ReloadStagedProfileFromActiveWorld();
            // Stored as given; the RPG tab stages the opposite of the value it shows.
            s_stagedProfile.EpicMmoLowDamageLevelOverride = enabled;
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>Stages EpicMMO physical damage per point multiplier override (snap to 0.05 step).</summary>
        public static void StageEpicMmoPhysicDamage(float dmg)
        {
            if (s_stagedProfile == null) ReloadStagedProfileFromActiveWorld();
            // 0.57 / 0.05 = 11.4, rounded to 11, gives 0.55.
            float quantized = (float)Math.Round(dmg / 0.05) * 0.05f;
            // Range 0.1 to 3.0.
            s_stagedProfile.EpicMmoPhysicDamageOverride = Mathf.Clamp((float)Math.Round(quantized, 2), 0.1f, 3.0f);
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>Stages EpicMMO physical armor per point multiplier override (snap to 0.05 step).</summary>
        public static void StageEpicMmoPhysicArmor(float armor)
        {
            if (s_stagedProfile == null) ReloadStagedProfileFromActiveWorld();
            // Same 0.05 grid.
            float quantized = (float)Math.Round(armor / 0.05) * 0.05f;
            // Range 0.05 to 2.0, so the smallest step is also the floor.
            s_stagedProfile.EpicMmoPhysicArmorOverride = Mathf.Clamp((float)Math.Round(quantized, 2), 0.05f, 2.0f);
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>Stages EpicMMO health per vigor point multiplier override (snap to 0.1 step).</summary>
        public static void StageEpicMmoHealthPerPoint(float hp)
        {
            if (s_stagedProfile == null) ReloadStagedProfileFromActiveWorld();
            // Health per point uses a 0.1 grid: 2.34 / 0.1 = 23.4, rounded to 23, gives 2.30.
            float quantized = (float)Math.Round(hp / 0.1) * 0.1f;
            // Range 0.1 to 10.0.
            s_stagedProfile.EpicMmoHealthPerPointOverride = Mathf.Clamp((float)Math.Round(quantized, 2), 0.1f, 10.0f);
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>Stages EpicLoot global drop rate modifier override (snap to 0.05 step).</summary>
        public static void StageEpicLootDropRate(float rate)
        {
            if (s_stagedProfile == null) ReloadStagedProfileFromActiveWorld();
            // 0.33 / 0.05 = 6.6, rounded to 7, gives 0.35.
            float quantized = (float)Math.Round(rate / 0.05) * 0.05f;
            // Range 0.1 to 5.0.
            s_stagedProfile.EpicLootDropRateOverride = Mathf.Clamp((float)Math.Round(quantized, 2), 0.1f, 5.0f);
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>Stages EpicLoot drop star scaling multiplier override (snap to 0.05 step).</summary>
        public static void StageEpicLootStarScaling(float scaling)
        {
            if (s_stagedProfile == null) ReloadStagedProfileFromActiveWorld();
            // Same 0.05 grid.
            float quantized = (float)Math.Round(scaling / 0.05) * 0.05f;
            // Zero is allowed here, so a value of 0 is stored as 0.00 instead of being raised to a
            // floor.
            s_stagedProfile.EpicLootStarScalingOverride = Mathf.Clamp((float)Math.Round(quantized, 2), 0.0f, 3.0f);
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>Stages EpicLoot gear/item ratio versus materials override (snap to 0.05 step).</summary>
        public static void StageEpicLootItemRatio(float ratio)
        {
            if (s_stagedProfile == null) ReloadStagedProfileFromActiveWorld();
            // Same 0.05 grid.
            float quantized = (float)Math.Round(ratio / 0.05) * 0.05f;
            // Range 0.05 to 1.0, so 1.2 is cut to 1.0.
            s_stagedProfile.EpicLootItemRatioOverride = Mathf.Clamp((float)Math.Round(quantized, 2), 0.05f, 1.0f);
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>Stages EpicLoot legendary set piece drop chance override (snap to 0.01 step).</summary>
        public static void StageEpicLootSetChance(float chance)
        {
            if (s_stagedProfile == null) ReloadStagedProfileFromActiveWorld();
            // A finer 0.01 grid: 0.137 / 0.01 = 13.7, rounded to 14, gives 0.14.
            float quantized = (float)Math.Round(chance / 0.01) * 0.01f;
            // Range 0.01 to 0.5.
            s_stagedProfile.EpicLootSetChanceOverride = Mathf.Clamp((float)Math.Round(quantized, 2), 0.01f, 0.5f);
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
        }

        /// <summary>Gets user-friendly localized biome name display (fallback to raw ID).</summary>
        public static string GetBiomeDisplayName(string internalBiomeName)
        {
            // Null or empty input returns an empty string without any lookup.
            if (string.IsNullOrEmpty(internalBiomeName))
                return string.Empty;

            // Trimming together with the case-insensitive maps lets " blackforest " find "Black
            // Forest" in English.
            string key = internalBiomeName.Trim();
            Dictionary<string, string> map = ModLanguage.IsEnglish ? s_biomeDisplayNamesEn : s_biomeDisplayNamesEs;
            string localized;
            if (map.TryGetValue(key, out localized))
                return localized;

            // On a miss the original text is returned, surrounding spaces included, not the
            // trimmed key.
            return internalBiomeName;
        }

        /// <summary>Gets localized name of difficulty preset.</summary>
        public static string GetPresetDisplayName(DifficultyPreset preset)
        {
            // Maps the four listed presets to readable labels in each language; any other value
            // falls back to the enum member's own name.
            if (ModLanguage.IsEnglish)
            {
                switch (preset)
                {
                    case DifficultyPreset.Facil: return "Easy";
                    case DifficultyPreset.Normal: return "Normal";
                    case DifficultyPreset.Dificil: return "Hard";
                    case DifficultyPreset.Supreme: return "Supreme";
                    default: return preset.ToString();
                }
            }
            else
            {
                switch (preset)
                {
                    case DifficultyPreset.Facil: return "Fácil";
                    case DifficultyPreset.Normal: return "Normal";
                    case DifficultyPreset.Dificil: return "Difícil";
                    case DifficultyPreset.Supreme: return "Supreme";
                    default: return preset.ToString();
                }
            }
        }

        /// <summary>Gets maximum system ceiling (stars) allowed by active global preset.</summary>
        public static int GetGlobalPresetCeiling(DifficultyPreset preset)
        {
            // Star ceiling per preset: 3, 5, 8 and 10, with 5 for any other value. The Creatures
            // tab uses it to show each biome's effective cap as the smaller of the configured cap
            // and this ceiling.
            switch (preset)
            {
                case DifficultyPreset.Facil: return 3;
                case DifficultyPreset.Normal: return 5;
                case DifficultyPreset.Dificil: return 8;
                case DifficultyPreset.Supreme: return 10;
                default: return 5;
            }
        }

        /// <summary>
        /// Discrete step decrement logic that snaps down to the next grid step (avoids snap-back float errors like 0.95 -> 1.0).
        /// </summary>
        public static float StepDown(float val, float step, float min)
        {
            // Dividing by the step and rounding to four decimals turns float noise such as
            // 18.99999 into 19 before the floor is taken.
            float stepsUnrounded = (float)Math.Round(val / step, 4);
            // Subtracting 0.001 before Floor makes an on-grid value move a full step: 0.95 with
            // step 0.05 gives 19, floor(18.999) = 18, so 0.90. An off-grid 0.97 gives 19.4,
            // floor(19.399) = 19, so it drops only to 0.95, the grid point below.
            float stepsFloor = (float)Math.Floor(stepsUnrounded - 0.001f);
            float downVal = stepsFloor * step;
            // The result is clamped to min and then rounded to two decimals; every step used by
            // the panel, from 0.01 to 0.5, fits in two decimals.
            if (downVal < min) downVal = min;
            return (float)Math.Round(downVal, 2);
        }

        /// <summary>
        /// Discrete step increment logic that snaps up to the next grid step (avoids snap-back float errors like 1.05 -> 1.1).
        /// </summary>
        public static float StepUp(float val, float step, float max)
        {
            // Same four-decimal rounding as StepDown, so float noise cannot push an on-grid value
            // past the next ceiling.
            float stepsUnrounded = (float)Math.Round(val / step, 4);
            // Adding 0.001 before Ceiling moves an on-grid value a full step: 1.05 gives 21,
            // ceil(21.001) = 22, so 1.10. An off-grid 1.07 gives 21.4 and rises to 1.10.
            float stepsCeil = (float)Math.Ceiling(stepsUnrounded + 0.001f);
            float upVal = stepsCeil * step;
            // The result is capped at max, then rounded to two decimals like StepDown.
            if (upVal > max) upVal = max;
            return (float)Math.Round(upVal, 2);
        }

        /// <summary>
        /// Clears a specific setting override in the staging buffer and reverts it to preset default.
        /// </summary>
        public static bool ClearStagedOverride(string settingName)
        {
            // Without a buffer nothing is cleared, false is returned and the status banner is left
            // unchanged.
            if (s_stagedProfile == null) return false;
            // settingName is the key the row passes, such as PlayerDamage, Raids, Portals,
            // Resources or a biome identifier. The return value comes straight from the profile's
            // ClearOverride.
            bool removed = s_stagedProfile.ClearOverride(settingName);
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
            // The banner is updated whether or not anything was actually removed.
            s_statusMessage = ModLanguage.IsEnglish
                ? string.Format("Setting '{0}' reset to preset value.", settingName)
                : string.Format("Ajuste '{0}' restablecido al valor del preset.", settingName);
            s_statusType = MessageType.Info;
            return removed;
        }

        /// <summary>
        /// Clears all custom overrides in the staging buffer.
        /// </summary>
        public static void ClearAllStagedOverrides()
        {
            // Does nothing without a buffer; the Reset All button is also disabled unless the
            // buffer reports overrides.
            if (s_stagedProfile == null) return;
            s_stagedProfile.ClearAllOverrides();
            s_resolvedState = DifficultyCoordinator.ResolveState(s_stagedProfile);
            s_statusMessage = ModLanguage.IsEnglish
                ? "All customizations were reset to base preset values."
                : "Todas las personalizaciones fueron restablecidas a los valores del preset base.";
            s_statusType = MessageType.Info;
        }

        /// <summary>
        /// Commits staging buffer through DifficultyCoordinator transaction coordinator.
        /// </summary>
        public static CoordinatorResult ApplyStagedChanges()
        {
            // The checks run in a fixed order: subsystem installed, buffer present, caller has
            // authority. Each failure sets an Error banner and returns a failed result before
            // anything is written.
            if (!IsOperational)
            {
                s_statusMessage = ModLanguage.IsEnglish
                    ? "Subsystem error: Advanced configurator is disabled due to initialization failure."
                    : "Error de subsistema: El configurador avanzado está deshabilitado por fallo de inicialización.";
                s_statusType = MessageType.Error;
                return CoordinatorResult.Fail(CoordinatorStatus.InvalidRequest, s_statusMessage, null);
            }

            if (s_stagedProfile == null)
            {
                s_statusMessage = ModLanguage.IsEnglish ? "No staged profile to apply." : "No hay perfil preparado para aplicar.";
                s_statusType = MessageType.Error;
                return CoordinatorResult.Fail(CoordinatorStatus.InvalidRequest, s_statusMessage, null);
            }

            // Only the authority failure passes s_resolvedState into the result; the other two
            // failures pass null.
            if (!VanillaWorldAdapter.HasAuthority())
            {
                s_statusMessage = ModLanguage.IsEnglish
                    ? "Authorization error: Only server or host can apply difficulty changes."
                    : "Error de autorización: Solo el servidor o anfitrión puede aplicar cambios de dificultad.";
                s_statusType = MessageType.Error;
                return CoordinatorResult.Fail(CoordinatorStatus.Unauthorized, s_statusMessage, s_resolvedState);
            }

            // The commit goes through the coordinator, with rollback requested if only part of the
            // configuration could be applied.
            CoordinatorResult result = DifficultyCoordinator.ApplyConfiguration(s_stagedProfile, rollbackOnPartialFailure: true);

            if (result.Success)
            {
                s_statusMessage = ModLanguage.IsEnglish
                   ? "✔ Configuration applied and verified successfully across world and adapters."
                    : "✔ Configuración aplicada y verificada exitosamente en el mundo y adaptadores.";
                s_statusType = MessageType.Success;

                // Both follow-ups use the preset that was just applied, read before the reload
                // replaces the buffer.
                SyncTameMateConfigPreset(s_stagedProfile.BasePreset);
                NotifyPlayerIfPresent(s_stagedProfile.BasePreset);

                // Reloading replaces the staged copy with what the coordinator now returns for the
                // world, so the panel shows the stored state rather than the edits as typed.
                ReloadStagedProfileFromActiveWorld();
            }
            else
            {
                s_statusMessage = ModLanguage.IsEnglish
                    ? string.Format("✖ Error applying changes: {0}", result.Message)
                    : string.Format("✖ Error al aplicar: {0}", result.Message);
                // A recovered partial failure gets an amber Warning banner and every other failure
                // a red Error banner. The buffer is kept in both cases, so the user can retry.
                s_statusType = result.Status == CoordinatorStatus.PartialFailureRecovered ? MessageType.Warning : MessageType.Error;
            }

            return result;
        }

        /// <summary>
        /// Shows a centred message to the local player by reflection; every step is wrapped so that
        /// a reflection or invocation failure cannot affect the apply result that has already been
        /// set.
        /// </summary>
        private static void NotifyPlayerIfPresent(DifficultyPreset preset)
        {
            try
            {
                // The Player type is looked up by simple name first and then assembly-qualified. A
                // miss on either, a missing m_localPlayer field, or a null value ends the method
                // quietly.
                Type? playerType = AccessTools.TypeByName("Player") ?? AccessTools.TypeByName("Player, assembly_valheim");
                if (playerType == null) return;
                FieldInfo? instanceField = AccessTools.Field(playerType, "m_localPlayer");
                object? player = instanceField != null ? instanceField.GetValue(null) : null;
                if (player == null) return;

                // Message is resolved by its exact parameter types (MessageHud.MessageType,
                // string); when no such overload exists, nothing is shown.
                MethodInfo? msgMethod = AccessTools.Method(player.GetType(), "Message", new[] { typeof(MessageHud.MessageType), typeof(string) });
                if (msgMethod != null)
                {
                    string msg = ModLanguage.IsEnglish
                        ? string.Format("<color=#55FF55>🛡 TameMate: Difficulty '{0}' applied successfully.</color>", GetPresetDisplayName(preset))
                        : string.Format("<color=#55FF55>🛡 TameMate: Dificultad '{0}' aplicada con éxito.</color>", GetPresetDisplayName(preset));
                    // Shown in the centre slot, with a rich-text green colour tag around the
                    // localized preset name.
                    msgMethod.Invoke(player, new object[] { MessageHud.MessageType.Center, msg });
                }
            }
            catch { }
        }

        /// <summary>
        /// Discards staged changes, reverts to active world profile, and closes panel.
        /// </summary>
        public static void CancelStagedChanges()
        {
            // The buffer is reloaded and then dropped by Close, so the next Open starts from the
            // world profile either way. The banner message set here survives Close.
            ReloadStagedProfileFromActiveWorld();
            s_statusMessage = ModLanguage.IsEnglish ? "Staged changes discarded. Values restored from world profile." : "Cambios preparados descartados. Valores restaurados desde el perfil del mundo.";
            s_statusType = MessageType.Info;
            Close();
        }

        /// <summary>
        /// Synchronizes internal TameMateConfig.DifficultyPreset enum without applying environment twice (SuppressLegacyApply = true).
        /// </summary>
        public static void SyncTameMateConfigPreset(DifficultyPreset preset)
        {
            try
            {
                // Every reflective lookup returns silently on a miss: assembly,
                // TameMate.TameMateConfig, the static DifficultyPreset field, its value, or the
                // TameMate.GameDifficulty enum.
                if (s_coreAssembly == null) return;

                Type? configType = s_coreAssembly.GetType("TameMate.TameMateConfig");
                if (configType == null) return;

                FieldInfo? presetField = configType.GetField("DifficultyPreset", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (presetField == null) return;

                object? wrapper = presetField.GetValue(null);
                if (wrapper == null) return;

                Type? diffEnumType = s_coreAssembly.GetType("TameMate.GameDifficulty");
                if (diffEnumType == null) return;

                // The preset is converted by its underlying integer, so each DifficultyPreset
                // lands on the GameDifficulty member with the same numeric value.
                object enumObj = Enum.ToObject(diffEnumType, (int)preset);

                // Value is read from the wrapper's runtime type, so any wrapper exposing a
                // settable Value property works; without one, nothing is set.
                PropertyInfo? valueProp = wrapper.GetType().GetProperty("Value");
                if (valueProp != null)
                {
                    // SuppressLegacyApply is raised only around the setter. The finally block
                    // lowers it even if SetValue throws, so the flag cannot stay on after this
                    // call.
                    DifficultyCodexPatches.SuppressLegacyApply = true;
                    try
                    {
                        valueProp.SetValue(wrapper, enumObj, null);
                    }
                    finally
                    {
                        DifficultyCodexPatches.SuppressLegacyApply = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged as warnings and not rethrown, so a sync problem never
                // changes the result ApplyStagedChanges returns.
                if (Log != null)
                    Log.LogWarning("[DifficultyCodexGui] SyncTameMateConfigPreset warning: " + ex.Message);
            }
        }

        /// <summary>Draws the IMGUI configurator panel.</summary>
        public static void Draw()
        {
            // Nothing is drawn or changed while the panel is closed.
            if (!s_isOpen) return;
            // Styles are created here, inside a GUI pass, the first time the panel draws.
            EnsureStyles();

            // The cursor is unlocked and made visible on every pass while the panel is open.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // A depth of -200 makes Unity draw this GUI above GUI code with higher depth values.
            GUI.depth = -200;

            Color oldColor = GUI.color;
            Color oldBg = GUI.backgroundColor;

            // A full-screen white texture tinted 75% black dims the game behind the panel.
            GUI.color = new Color(0, 0, 0, 0.75f);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            // GUI.color is restored right away so the dark tint does not spread into the panel
            // contents.
            GUI.color = oldColor;

            // The panel is at most 820x640 and keeps 20 px clear on each side. On 1920x1080 it is
            // 820x640 at (550, 220); on 800x600 it shrinks to 760x560 at (20, 20).
            float panelWidth = Mathf.Min(820f, Screen.width - 40f);
            float panelHeight = Mathf.Min(640f, Screen.height - 40f);
            float startX = (Screen.width - panelWidth) * 0.5f;
            float startY = (Screen.height - panelHeight) * 0.5f;

            GUI.backgroundColor = new Color(0.08f, 0.10f, 0.12f, 0.98f);
            Rect windowRect = new Rect(startX, startY, panelWidth, panelHeight);
            GUI.Box(windowRect, GUIContent.none, s_windowStyle);

            // The layout area sits 14 px inside the box on every side, and each Begin call below
            // must be closed before EndArea.
            GUILayout.BeginArea(new Rect(startX + 14f, startY + 14f, panelWidth - 28f, panelHeight - 28f));

            DrawHeader();

            GUILayout.Space(6f);

            DrawCategoryTabs();

            GUILayout.Space(6f);

            // One scroll position is shared by all tabs, so switching tabs keeps the current
            // offset; the vertical bar is always shown.
            s_scrollPosition = GUILayout.BeginScrollView(s_scrollPosition, false, true);

            // Each category method draws only its own rows; any value not listed draws nothing
            // between the tabs and the banner.
            switch (s_currentCategory)
            {
                case CodexCategory.Combat: DrawCombatCategory(); break;
                case CodexCategory.Creatures: DrawCreaturesCategory(); break;
                case CodexCategory.World: DrawWorldCategory(); break;
                case CodexCategory.TameMate: DrawTameMateCategory(); break;
                case CodexCategory.RpgProgression: DrawRpgProgressionCategory(); break;
                case CodexCategory.ModCompatibility: DrawModCompatibilityCategory(); break;
            }

            GUILayout.EndScrollView();

            GUILayout.Space(6f);
            DrawStatusBanner();

            GUILayout.Space(6f);
            DrawFooterActions();

            GUILayout.EndArea();

            // Only the background colour needs restoring here, because the helpers reset GUI.color
            // themselves.
            GUI.backgroundColor = oldBg;
        }

        /// <summary>
        /// Title row with an authority badge and a close button; authority is queried again from
        /// VanillaWorldAdapter on every pass.
        /// </summary>
        private static void DrawHeader()
        {
            GUILayout.BeginHorizontal();
            string title = ModLanguage.IsEnglish ? "📜 DIFFICULTY & EXPERIENCE CODEX v0.8.4" : "📜 CÓDICE DE DIFICULTAD Y EXPERIENCIA v0.8.4";
            GUILayout.Label(title, s_titleStyle);
            GUILayout.FlexibleSpace();

            bool hasAuth = VanillaWorldAdapter.HasAuthority();
            if (hasAuth)
            {
                GUI.color = new Color(0.35f, 1.0f, 0.55f);
                string authLabel = ModLanguage.IsEnglish ? "[👑 Server / Host - Editing Enabled]" : "[👑 Servidor / Host - Edición Habilitada]";
                GUILayout.Label(authLabel, s_subtitleStyle);
            }
            else
            {
                GUI.color = new Color(1.0f, 0.65f, 0.35f);
                string authLabel = ModLanguage.IsEnglish ? "[👁️ Remote Client - Read Only]" : "[👁️ Cliente Remoto - Solo Lectura]";
                GUILayout.Label(authLabel, s_subtitleStyle);
            }
            // Resets GUI.color so the badge tint does not carry into the close button.
            GUI.color = Color.white;

            GUILayout.Space(10f);
            // The close button calls Close and discards staged edits, exactly like Close Codex in
            // the footer.
            if (GUILayout.Button("✕", s_buttonStyle, GUILayout.Width(28f), GUILayout.Height(24f)))
            {
                Close();
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Draws one button per category; clicking only switches s_currentCategory and never
        /// touches the staging buffer.
        /// </summary>
        private static void DrawCategoryTabs()
        {
            GUILayout.BeginHorizontal();
            string[] tabNames = ModLanguage.IsEnglish 
                ? new[] { "⚔️ Combat", "🐺 Creatures & Stars", "🌍 World & Survival", "🛡️ TameMate & State", "✨ RPG & Progression", "🧩 Compatibility" }
                : new[] { "⚔️ Combate", "🐺 Criaturas y Estrellas", "🌍 Mundo y Supervivencia", "🛡️ TameMate y Estado", "✨ RPG y Progresión", "🧩 Compatibilidad" };

            for (int i = 0; i < tabNames.Length; i++)
            {
                // Tab i selects the category whose numeric value is i, so the label order has to
                // follow the enum's numbering.
                CodexCategory cat = (CodexCategory)i;
                bool isActive = (s_currentCategory == cat);
                // The active tab gets an amber background and the bold style; the others get dark
                // grey.
                GUI.backgroundColor = isActive ? new Color(0.9f, 0.65f, 0.15f) : new Color(0.18f, 0.22f, 0.25f);
                GUIStyle style = isActive ? s_activeTabStyle : s_tabStyle;

                if (GUILayout.Button(tabNames[i], style, GUILayout.Height(28f)))
                {
                    s_currentCategory = cat;
                }
            }
            GUI.backgroundColor = Color.white;
            GUILayout.EndHorizontal();
        }

        private static void DrawCombatCategory()
        {
            // Missing buffers are reloaded here, so a tab drawn right after a Close-and-reopen, or
            // before any Open, still has data.
            if (s_stagedProfile == null || s_resolvedState == null)
                ReloadStagedProfileFromActiveWorld();

            // Authority is checked once per pass; without it every edit control is disabled, but
            // values still display.
            bool hasAuth = VanillaWorldAdapter.HasAuthority();

            string combateLabel = ModLanguage.IsEnglish ? "Category: Combat & Damage Scaling" : "Categoría: Combate y Escalado de Daño";
            GUILayout.Label(combateLabel, s_sectionHeaderStyle);
            GUILayout.Space(4f);

            GUILayout.BeginHorizontal();
            string presetLabel = ModLanguage.IsEnglish ? "<b>Base Preset:</b>" : "<b>Preset Base:</b>";
            GUILayout.Label(presetLabel, s_labelStyle, GUILayout.Width(130f));
            // Presets are listed in fixed order, and the one equal to the staged BasePreset is
            // highlighted.
            DifficultyPreset[] presets = { DifficultyPreset.Facil, DifficultyPreset.Normal, DifficultyPreset.Dificil, DifficultyPreset.Supreme };
            foreach (var p in presets)
            {
                bool active = (s_stagedProfile.BasePreset == p);
                GUI.backgroundColor = active ? new Color(0.95f, 0.7f, 0.15f) : new Color(0.16f, 0.2f, 0.24f);
                GUIStyle style = active ? s_activeButtonStyle : s_buttonStyle;
                // GUI.enabled is set for each button and reset to true straight after, so the
                // disabled state does not spread to later controls.
                GUI.enabled = hasAuth;
                if (GUILayout.Button(GetPresetDisplayName(p), style, GUILayout.Height(25f)))
                {
                    StagePreset(p);
                }
                GUI.enabled = true;
            }
            GUI.backgroundColor = Color.white;
            GUILayout.EndHorizontal();

            GUILayout.Space(10f);

            // Each row receives the resolved effective value and origin, the slider range and
            // step, a Stage callback, and a reset callback naming the override key.
            DrawSliderRow(
                ModLanguage.IsEnglish ? "Player Damage:" : "Daño del Jugador:",
                ModLanguage.IsEnglish ? "Outgoing damage multiplier dealt by player to creatures and bosses." : "Multiplicador de daño saliente infligido por el jugador a criaturas y jefes.",
                s_resolvedState!.PlayerDamage.EffectiveValue, 0.1f, 3.0f, 0.05f, "{0:F2}x",
                s_resolvedState.PlayerDamage.Origin, "Valheim Vanilla (GlobalKeys.PlayerDamage)",
                hasAuth, val => StagePlayerDamage(val), () => ClearStagedOverride("PlayerDamage")
            );

            GUILayout.Space(6f);

            DrawSliderRow(
                ModLanguage.IsEnglish ? "Enemy Damage:" : "Daño de Enemigos:",
                ModLanguage.IsEnglish ? "Incoming damage multiplier received from creatures and bosses." : "Multiplicador de daño entrante recibido de criaturas y jefes.",
                s_resolvedState.EnemyDamage.EffectiveValue, 0.1f, 5.0f, 0.05f, "{0:F2}x",
                s_resolvedState.EnemyDamage.Origin, "Valheim Vanilla (GlobalKeys.EnemyDamage)",
                hasAuth, val => StageEnemyDamage(val), () => ClearStagedOverride("EnemyDamage")
            );

            GUILayout.Space(6f);

            DrawSliderRow(
                ModLanguage.IsEnglish ? "Native Speed & Scale:" : "Velocidad y Tamaño Nativo:",
                ModLanguage.IsEnglish ? "Native Valheim modifier (GlobalKeys.EnemySpeedSize). Jointly scales movement speed and outer scale of non-player creatures." : "Modificador nativo de Valheim (GlobalKeys.EnemySpeedSize). Escala conjuntamente la velocidad de marcha y el tamaño exterior de criaturas no-jugador.",
                s_resolvedState.EnemySpeedSize.EffectiveValue, 0.5f, 2.0f, 0.05f, "{0:F2}x",
                s_resolvedState.EnemySpeedSize.Origin, "Valheim Vanilla (GlobalKeys.EnemySpeedSize)",
                hasAuth, val => StageEnemySpeedSize(val), () => ClearStagedOverride("EnemySpeedSize")
            );

            GUILayout.Space(12f);
            GUILayout.Label(ModLanguage.IsEnglish ? "<b>Advanced Creature & Health Scaling (StarLevelSystem):</b>" : "<b>Escalado Avanzado de Criaturas y Salud (StarLevelSystem):</b>", s_labelStyle);
            GUILayout.Space(4f);

            // The health and star scaling rows appear only when StarLevelSystemAdapter reports its
            // config file; otherwise a fixed grey note takes their place.
            bool slsConfigAvailable = StarLevelSystemAdapter.IsConfigFileAvailable;
            if (slsConfigAvailable)
            {
                DrawSliderRow(
                    ModLanguage.IsEnglish ? "Enemy Base Health:" : "Salud Base de Enemigos:",
                    ModLanguage.IsEnglish ? "Multiplier applied to base health (level 1 / 0★) of all creatures before star scaling." : "Multiplicador aplicado a la salud base (nivel 1 / 0★) de todas las criaturas antes del escalado por estrellas.",
                    s_resolvedState.EnemyBaseHealth.EffectiveValue, 0.5f, 3.0f, 0.05f, "{0:F2}x",
                    s_resolvedState.EnemyBaseHealth.Origin, "StarLevelSystem (BaseHealth)",
                    hasAuth, val => StageEnemyBaseHealth(val), () => ClearStagedOverride("EnemyBaseHealth")
                );

                GUILayout.Space(6f);

                DrawSliderRow(
                    ModLanguage.IsEnglish ? "Star Health Scaling:" : "Escalado Salud por Estrella:",
                    ModLanguage.IsEnglish ? "Additional health per star above level 1 (Vanilla equals +100% / 1.00x per star)." : "Salud adicional por cada estrella por encima del nivel 1 (Vanilla equivale a +100% / 1.00x por estrella).",
                    s_resolvedState.StarHealthMultiplier.EffectiveValue, 0.2f, 2.5f, 0.05f, "{0:F2}x",
                    s_resolvedState.StarHealthMultiplier.Origin, "StarLevelSystem (HealthPerLevel)",
                    hasAuth, val => StageStarHealthMultiplier(val), () => ClearStagedOverride("StarHealthMultiplier")
                );

                GUILayout.Space(6f);

                DrawSliderRow(
                    ModLanguage.IsEnglish ? "Star Damage Scaling:" : "Escalado Daño por Estrella:",
                    ModLanguage.IsEnglish ? "Additional damage per star above level 1 (Vanilla equals +50% / 0.50x per star)." : "Daño adicional por cada estrella por encima del nivel 1 (Vanilla equivale a +50% / 0.50x por estrella).",
                    s_resolvedState.StarDamageMultiplier.EffectiveValue, 0.1f, 1.5f, 0.05f, "{0:F2}x",
                    s_resolvedState.StarDamageMultiplier.Origin, "StarLevelSystem (DamagePerLevel)",
                    hasAuth, val => StageStarDamageMultiplier(val), () => ClearStagedOverride("StarDamageMultiplier")
                );
            }
            else
            {
                GUI.color = new Color(0.85f, 0.85f, 0.85f);
                GUILayout.BeginVertical(GUI.skin.box);
                GUILayout.Label(ModLanguage.IsEnglish
                    ? "⚪ StarLevelSystem not detected. Creature scaling uses fixed Valheim formulas (+100% HP and +50% Damage per star)."
                    : "⚪ StarLevelSystem no detectado. El escalado de criaturas utiliza las fórmulas fijas de Valheim (+100% HP y +50% Daño por estrella).", s_labelStyle);
                GUILayout.EndVertical();
                GUI.color = Color.white;
            }

            GUILayout.Space(12f);
            GUILayout.Label(ModLanguage.IsEnglish ? "<b>Stamina & Physical Endurance:</b>" : "<b>Estamina y resistencia física:</b>", s_sectionHeaderStyle);
            GUILayout.Space(4f);

            // Stamina rows are drawn regardless of the star-system check.
            DrawSliderRow(
                ModLanguage.IsEnglish ? "Attack Cost:" : "Consumo en Ataque:",
                ModLanguage.IsEnglish ? "Native Valheim modifier (GlobalKeys.StaminaRate). Multiplies stamina cost of attacks with weapons and combat tools." : "Modificador nativo de Valheim (GlobalKeys.StaminaRate). Multiplica el coste de estamina de ataques con armas y herramientas de combate.",
                s_resolvedState.StaminaRate.EffectiveValue, 0.25f, 2.0f, 0.05f, "{0:F2}x",
                s_resolvedState.StaminaRate.Origin, "Valheim Vanilla (GlobalKeys.StaminaRate)",
                hasAuth, val => StageStaminaRate(val), () => ClearStagedOverride("StaminaRate")
            );

            GUILayout.Space(6f);

            DrawSliderRow(
                ModLanguage.IsEnglish ? "Movement Cost:" : "Consumo en Movimiento:",
                ModLanguage.IsEnglish ? "Native Valheim modifier (GlobalKeys.MoveStaminaRate). Multiplies stamina cost when running, jumping, and swimming." : "Modificador nativo de Valheim (GlobalKeys.MoveStaminaRate). Multiplica el coste de estamina al correr, saltar y nadar.",
                s_resolvedState.MoveStaminaRate.EffectiveValue, 0.25f, 2.0f, 0.05f, "{0:F2}x",
                s_resolvedState.MoveStaminaRate.Origin, "Valheim Vanilla (GlobalKeys.MoveStaminaRate)",
                hasAuth, val => StageMoveStaminaRate(val), () => ClearStagedOverride("MoveStaminaRate")
            );

            GUILayout.Space(6f);

            DrawSliderRow(
                ModLanguage.IsEnglish ? "Stamina Regeneration:" : "Regeneración de Estamina:",
                ModLanguage.IsEnglish ? "Native Valheim modifier (GlobalKeys.StaminaRegenRate). Multiplies player stamina recovery rate." : "Modificador nativo de Valheim (GlobalKeys.StaminaRegenRate). Multiplica la tasa de recuperación de estamina del jugador.",
                s_resolvedState.StaminaRegenRate.EffectiveValue, 0.25f, 2.0f, 0.05f, "{0:F2}x",
                s_resolvedState.StaminaRegenRate.Origin, "Valheim Vanilla (GlobalKeys.StaminaRegenRate)",
                hasAuth, val => StageStaminaRegenRate(val), () => ClearStagedOverride("StaminaRegenRate")
            );
        }

        /// <summary>
        /// Draws the Creatures & Star limits configuration category.
        /// </summary>
        private static void DrawCreaturesCategory()
        {
            // Star limits tab: shows whether the star system is present, the preset ceiling, the
            // star frequency row and one cap row per biome.
            if (s_stagedProfile == null || s_resolvedState == null)
                ReloadStagedProfileFromActiveWorld();

            bool hasAuth = VanillaWorldAdapter.HasAuthority();
            bool slsAvailable = StarLevelSystemAdapter.IsConfigFileAvailable;

            string creaturesLabel = ModLanguage.IsEnglish ? "Category: Creatures, Stars & Biomes" : "Categoría: Criaturas, Estrellas y Biomas";
            GUILayout.Label(creaturesLabel, s_sectionHeaderStyle);
            GUILayout.Space(4f);

            if (slsAvailable)
            {
                GUI.color = new Color(0.35f, 1.0f, 0.55f);
                GUILayout.Label(ModLanguage.IsEnglish
                    ? "🟢 StarLevelSystem detected and active. Biome star caps are governed in real time."
                    : "🟢 StarLevelSystem detectado y activo. Los topes de estrellas por bioma son gobernados en tiempo real.", s_labelStyle);
            }
            else
            {
                GUI.color = new Color(0.85f, 0.85f, 0.85f);
                GUILayout.Label(ModLanguage.IsEnglish
                    ? "⚪ StarLevelSystem not detected. Star caps will remain at native Valheim values."
                    : "⚪ StarLevelSystem no detectado. Los límites de estrellas permanecerán en los valores nativos de Valheim.", s_labelStyle);
            }
            GUI.color = Color.white;

            // The ceiling comes from the staged preset, not the applied one, so it changes as soon
            // as a preset button is pressed on the Combat tab.
            int globalCeiling = GetGlobalPresetCeiling(s_stagedProfile!.BasePreset);
            GUILayout.Space(4f);
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(ModLanguage.IsEnglish ? "<b>Global Star Limits by Preset in TameMate:</b>" : "<b>Límites Globales de Estrellas por Preset en TameMate:</b>", s_labelStyle);
            GUILayout.Label(ModLanguage.IsEnglish ? "• Easy: 3★ max | Normal: 5★ max | Hard: 8★ max | Supreme: 10★ max" : "• Fácil: 3★ máx | Normal: 5★ máx | Difícil: 8★ máx | Supreme: 10★ máx", s_labelStyle);
            GUILayout.Label(string.Format(ModLanguage.IsEnglish
                ? "• Active Base Preset: <b>{0}</b> — Engine effective global ceiling: <b>{1}★</b>"
                : "• Preset Base Activo: <b>{0}</b> — Techo global efectivo del motor: <b>{1}★</b>", GetPresetDisplayName(s_stagedProfile.BasePreset), globalCeiling), s_labelStyle);
            GUILayout.Label(ModLanguage.IsEnglish
                ? "• Progressive Distribution Active: Each higher star is exponentially rarer than the previous (P(0★) > P(1★) > P(2★) > ...)."
                : "• Distribución Progresiva Activa: Cada estrella superior es exponencialmente más rara que la anterior (P(0★) > P(1★) > P(2★) > ...).", s_labelStyle);
            GUILayout.EndVertical();

            GUILayout.Space(6f);

            // The frequency row is skipped when the resolved StarCreatureRate is null. Its {0:P0}
            // format is applied with invariant culture, so 0.15 displays as "15 %".
            if (slsAvailable && s_resolvedState.StarCreatureRate != null)
            {
                DrawSliderRow(
                    ModLanguage.IsEnglish ? "Star Creature Frequency:" : "Frecuencia Criaturas con Estrellas:",
                    ModLanguage.IsEnglish ? "Base chance for a creature to spawn with stars (Easy 10%, Normal 15%, Hard 25%, Supreme 35%)." : "Probabilidad base de que una criatura aparezca con estrellas al spawnear (Fácil 10%, Normal 15%, Difícil 25%, Supreme 35%).",
                    s_resolvedState.StarCreatureRate.EffectiveValue, 0.05f, 0.5f, 0.05f, "{0:P0}",
                    s_resolvedState.StarCreatureRate.Origin, "StarLevelSystem (DefaultLevelupGenerators)",
                    hasAuth, val => StageStarFrequency(val), () => ClearStagedOverride("StarCreatureRate")
                );

                GUILayout.Space(8f);
            }

            GUILayout.Label(ModLanguage.IsEnglish
                ? "<color=#FFFF88>⚠️ Engine note:</color> New star limits will apply to creatures spawned after application. Already instantiated creatures keep their level."
                : "<color=#FFFF88>⚠️ Nota de motor:</color> Los nuevos límites de estrellas aplicarán a las criaturas que aparezcan a partir del momento de aplicación. Las criaturas ya instanciadas conservan su nivel.", s_labelStyle);
            GUILayout.Space(8f);

            if (slsAvailable)
            {
                // One row per entry in the resolved BiomeStarCaps, in the dictionary's enumeration
                // order; cap rows appear only when the star system's config file is available.
                foreach (var kvp in s_resolvedState.BiomeStarCaps)
                {
                    string internalBiome = kvp.Key;
                    ResolvedSetting<int> capSetting = kvp.Value;
                    string displayName = GetBiomeDisplayName(internalBiome);

                    int configuredCap = capSetting.EffectiveValue;
                    // Effective cap is the smaller of the configured cap and the ceiling; 8
                    // configured under Normal (5) shows 5 effective.
                    int effectiveGameCap = Math.Min(configuredCap, globalCeiling);

                    DrawBiomeStarCapRow(internalBiome, displayName, configuredCap, effectiveGameCap, globalCeiling, capSetting.Origin, hasAuth);
                    GUILayout.Space(4f);
                }
            }
        }

        /// <summary>
        /// World tab: raid toggle and rate, portal and death-penalty modes, free build and craft
        /// toggles, and the resource multiplier, each backed by its own override key.
        /// </summary>
        private static void DrawWorldCategory()
        {
            if (s_stagedProfile == null || s_resolvedState == null)
                ReloadStagedProfileFromActiveWorld();

            bool hasAuth = VanillaWorldAdapter.HasAuthority();

            GUILayout.Label(ModLanguage.IsEnglish ? "Category: World, Raids & Survival" : "Categoría: Mundo, Incursiones y Supervivencia", s_sectionHeaderStyle);
            GUILayout.Space(6f);

            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();
            string raidsLabel = ModLanguage.IsEnglish ? "<b>Base Raids:</b>" : "<b>Incursiones a Base:</b>";
            GUILayout.Label(raidsLabel, s_labelStyle, GUILayout.Width(170f));

            // Current raid flag and rate come from the resolved state, and the toggle stages the
            // opposite of the flag shown.
            bool isEnabled = s_resolvedState.RaidsEnabled.EffectiveValue;
            float currentRaidRate = s_resolvedState.RaidRate.EffectiveValue;

            // Invariant culture keeps a dot decimal separator, so a rate of 1.5 reads "(1.5x)".
            string stateLabel = isEnabled
                ? (ModLanguage.IsEnglish
                   ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "🟢 Enabled ({0:F1}x)", currentRaidRate)
                   : string.Format(System.Globalization.CultureInfo.InvariantCulture, "🟢 Habilitadas ({0:F1}x)", currentRaidRate))
                : (ModLanguage.IsEnglish ? "🔴 Disabled (0.0x)" : "🔴 Desactivadas (0.0x)");
            GUI.backgroundColor = isEnabled ? new Color(0.2f, 0.6f, 0.25f) : new Color(0.6f, 0.2f, 0.2f);

            GUI.enabled = hasAuth;
            if (GUILayout.Button(stateLabel, s_activeButtonStyle, GUILayout.Width(180f), GUILayout.Height(24f)))
            {
                StageRaidsEnabled(!isEnabled);
            }
            GUI.enabled = true;
            GUI.backgroundColor = Color.white;

            DrawOriginTag(s_resolvedState.RaidsEnabled.Origin);
            // The reset button appears only for a custom override and only with authority; it
            // clears the Raids key.
            if (s_resolvedState.RaidsEnabled.Origin == ValueOrigin.CustomOverride)
            {
                if (hasAuth)
                {
                    if (GUILayout.Button("↺ Preset", s_buttonStyle, GUILayout.Width(70f), GUILayout.Height(22f)))
                    {
                        ClearStagedOverride("Raids");
                    }
                }
            }
            GUILayout.EndHorizontal();

            // The rate slider is disabled while raids are off, but its staged value is kept, and
            // the description switches to say so.
            DrawSliderRow(
                ModLanguage.IsEnglish ? "Raid Frequency:" : "Frecuencia Incursiones:",
                isEnabled ? (ModLanguage.IsEnglish ? "Interval and probability multiplier for native sieges." : "Multiplicador de intervalo y probabilidad de asedios nativos.") : (ModLanguage.IsEnglish ? "Memorized frequency; will apply when reactivating raids." : "Frecuencia memorizada; se aplicará al reactivar las incursiones."),
                currentRaidRate, 0.5f, 2.0f, 0.5f, "{0:F1}x",
                s_resolvedState.RaidRate.Origin, "Valheim Vanilla (GlobalKeys.EventRate)",
                hasAuth && isEnabled, val => StageRaidRate(val), () => ClearStagedOverride("RaidRate")
            );
            GUILayout.EndVertical();

            GUILayout.Space(6f);

            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();
            string portalLabel = ModLanguage.IsEnglish ? "<b>Portal Restriction:</b>" : "<b>Restricción Portales:</b>";
            GUILayout.Label(portalLabel, s_labelStyle, GUILayout.Width(170f));
            PortalMode currentPortal = s_resolvedState.PortalMode.EffectiveValue;

            // Four mode buttons, each highlighted when its mode equals the resolved one; the label
            // Metals stages TeleportAll.
            DrawPortalOptionButton(ModLanguage.IsEnglish ? "Original" : "Original", PortalMode.Normal, currentPortal, hasAuth);
            DrawPortalOptionButton(ModLanguage.IsEnglish ? "Metals" : "Metales", PortalMode.TeleportAll, currentPortal, hasAuth);
            DrawPortalOptionButton(ModLanguage.IsEnglish ? "No Portals" : "Sin Portales", PortalMode.NoPortals, currentPortal, hasAuth);
            DrawPortalOptionButton(ModLanguage.IsEnglish ? "Block Boss" : "Bloq. Jefes", PortalMode.NoBossPortals, currentPortal, hasAuth);
            DrawOriginTag(s_resolvedState.PortalMode.Origin);
            if (s_resolvedState.PortalMode.Origin == ValueOrigin.CustomOverride)
            {
                if (hasAuth)
                {
                    if (GUILayout.Button("↺ Preset", s_buttonStyle, GUILayout.Width(70f), GUILayout.Height(22f)))
                    {
                        ClearStagedOverride("Portals");
                    }
                }
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Space(20f);
            GUI.color = new Color(0.72f, 0.72f, 0.72f);
            string portalDesc;
            // The description follows the resolved mode; Normal and any value not named here fall
            // to the default vanilla text.
            switch (currentPortal)
            {
                case PortalMode.TeleportAll:
                    portalDesc = ModLanguage.IsEnglish ? "Allows transporting metals, ores, and any item through portals." : "Permite transportar metales, minerales y cualquier objeto a través de portales.";
                    break;

                case PortalMode.NoPortals:
                    portalDesc = ModLanguage.IsEnglish ? "Portals completely disabled in the world (immersive style)." : "Portales completamente desactivados en el mundo (estilo inmersivo).";
                    break;

                case PortalMode.NoBossPortals:
                    portalDesc = ModLanguage.IsEnglish ? "Portals operate normally, but blocked during raids or boss fights." : "Portales operativos normalmente, pero bloqueados durante asedios o peleas de jefes.";
                    break;

                default:
                    portalDesc = ModLanguage.IsEnglish ? "Standard vanilla restrictions: metals and ores cannot pass through portals." : "Restricciones vanilla estándar: metales y minerales no pueden atravesar portales.";
                    break;
            }
            GUILayout.Label(portalDesc, s_labelStyle);
            GUI.color = Color.white;
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            GUILayout.Space(6f);

            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();
            string deathLabel = ModLanguage.IsEnglish ? "<b>Death Penalty:</b>" : "<b>Penalización Muerte:</b>";
            GUILayout.Label(deathLabel, s_labelStyle, GUILayout.Width(170f));
            DeathPenaltyMode currentDeath = s_resolvedState.DeathPenalty.EffectiveValue;
            
            // Five mode buttons; the label Safe Gear stages VeryEasy and Severe stages Hard.
            DrawDeathOptionButton(ModLanguage.IsEnglish ? "Casual" : "Casual", DeathPenaltyMode.Casual, currentDeath, hasAuth);
            DrawDeathOptionButton(ModLanguage.IsEnglish ? "Safe Gear" : "Eq. Seguro", DeathPenaltyMode.VeryEasy, currentDeath, hasAuth);
            DrawDeathOptionButton(ModLanguage.IsEnglish ? "Standard" : "Estándar", DeathPenaltyMode.Normal, currentDeath, hasAuth);
            DrawDeathOptionButton(ModLanguage.IsEnglish ? "Severe" : "Severa", DeathPenaltyMode.Hard, currentDeath, hasAuth);
            DrawDeathOptionButton(ModLanguage.IsEnglish ? "Hardcore" : "Hardcore", DeathPenaltyMode.Hardcore, currentDeath, hasAuth);
            DrawOriginTag(s_resolvedState.DeathPenalty.Origin);
            if (s_resolvedState.DeathPenalty.Origin == ValueOrigin.CustomOverride)
            {
                if (hasAuth)
                {
                    if (GUILayout.Button("↺ Preset", s_buttonStyle, GUILayout.Width(70f), GUILayout.Height(22f)))
                    {
                        ClearStagedOverride("DeathPenalty");
                    }
                }
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Space(20f);
            GUI.color = new Color(0.72f, 0.72f, 0.72f);
            string deathDesc;
            // Casual, VeryEasy, Hard and Hardcore have their own text, while Normal and any other
            // value use the default text.
            switch (currentDeath)
            {
                case DeathPenaltyMode.Casual: 
                    deathDesc = ModLanguage.IsEnglish ? "Keep all inventory on death. Skill loss: 0%." : "Conserva todo el inventario al morir. Pérdida de habilidades: 0%."; 
                    break;
                case DeathPenaltyMode.VeryEasy: 
                    deathDesc = ModLanguage.IsEnglish ? "Keep equipped gear. Rest placed in tombstone. Skill loss: 1.25%." : "Conserva el equipo equipado puesto. Resto en tumba. Pérdida hab.: 1.25%."; 
                    break;
                case DeathPenaltyMode.Hard: 
                    deathDesc = ModLanguage.IsEnglish ? "Inventory to tombstone. Severe skill loss: 10% (x2 vanilla)." : "Inventario a la tumba. Pérdida severa de habilidades: 10% (x2 vanilla)."; 
                    break;
                case DeathPenaltyMode.Hardcore: 
                    deathDesc = ModLanguage.IsEnglish ? "Total destruction of items (no tombstone) and reset of all skills to 0." : "Destrucción total de objetos (sin tumba) y reseteo de todas las habilidades a 0."; 
                    break;
                default: 
                    deathDesc = ModLanguage.IsEnglish ? "Standard vanilla: all inventory goes to tombstone. Skill loss: 5%." : "Estándar vanilla: todo el inventario va a la tumba. Pérdida de habilidades: 5%."; 
                    break;
            }
            GUILayout.Label(deathDesc, s_labelStyle);
            GUI.color = Color.white;
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            GUILayout.Space(6f);

            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();
            string buildLabel = ModLanguage.IsEnglish ? "<b>Free Build:</b>" : "<b>Construcción Libre:</b>";
            GUILayout.Label(buildLabel, s_labelStyle, GUILayout.Width(170f));
            
            // The toggle stages the opposite of the resolved value; green means free, grey means
            // normal costs.
            bool currentFreeBuild = s_resolvedState.FreeBuild.EffectiveValue;
            string buildLabelStr = currentFreeBuild 
                ? (ModLanguage.IsEnglish ? "🟢 Free (No piece cost)" : "🟢 Gratuita (Sin coste de piezas)") 
                : (ModLanguage.IsEnglish ? "⚪ Normal costs" : "⚪ Costos normales");
            GUI.backgroundColor = currentFreeBuild ? new Color(0.2f, 0.6f, 0.25f) : new Color(0.35f, 0.35f, 0.35f);
            
            GUI.enabled = hasAuth;
            if (GUILayout.Button(buildLabelStr, s_activeButtonStyle, GUILayout.Width(220f), GUILayout.Height(22f)))
            {
                StageFreeBuild(!currentFreeBuild);
            }
            GUI.enabled = true;
            GUI.backgroundColor = Color.white;
            
            DrawOriginTag(s_resolvedState.FreeBuild.Origin);
            if (s_resolvedState.FreeBuild.Origin == ValueOrigin.CustomOverride)
            {
                if (hasAuth)
                {
                    if (GUILayout.Button("↺ Preset", s_buttonStyle, GUILayout.Width(70f), GUILayout.Height(22f)))
                    {
                        ClearStagedOverride("FreeBuild");
                    }
                }
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            string craftLabel = ModLanguage.IsEnglish ? "<b>Free Craft:</b>" : "<b>Fabricación Libre:</b>";
            GUILayout.Label(craftLabel, s_labelStyle, GUILayout.Width(170f));
            
            // Same toggle pattern as free build, reset through the FreeCraft key.
            bool currentFreeCraft = s_resolvedState.FreeCraft.EffectiveValue;
            string craftLabelStr = currentFreeCraft 
                ? (ModLanguage.IsEnglish ? "🟢 Free (No recipe cost)" : "🟢 Gratuita (Sin coste de recetas)") 
                : (ModLanguage.IsEnglish ? "⚪ Normal costs" : "⚪ Costos normales");
            GUI.backgroundColor = currentFreeCraft ? new Color(0.2f, 0.6f, 0.25f) : new Color(0.35f, 0.35f, 0.35f);
            
            GUI.enabled = hasAuth;
            if (GUILayout.Button(craftLabelStr, s_activeButtonStyle, GUILayout.Width(220f), GUILayout.Height(22f)))
            {
                StageFreeCraft(!currentFreeCraft);
            }
            GUI.enabled = true;
            GUI.backgroundColor = Color.white;
            
            DrawOriginTag(s_resolvedState.FreeCraft.Origin);
            if (s_resolvedState.FreeCraft.Origin == ValueOrigin.CustomOverride)
            {
                if (hasAuth)
                {
                    if (GUILayout.Button("↺ Preset", s_buttonStyle, GUILayout.Width(70f), GUILayout.Height(22f)))
                    {
                        ClearStagedOverride("FreeCraft");
                    }
                }
            }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            GUILayout.Space(6f);

            // Resources use a 0.25 step, matching StageResourceRate, and reset through the
            // Resources key.
            DrawSliderRow(
                ModLanguage.IsEnglish ? "Resource Multiplier:" : "Multiplicador Recursos:",
                ModLanguage.IsEnglish ? "Global rate for gathering, drops, and world rewards." : "Tasa global de recolección, drop y recompensas en el mundo.",
                s_resolvedState.ResourceRate.EffectiveValue, 0.25f, 5.0f, 0.25f, "{0:F2}x",
                s_resolvedState.ResourceRate.Origin, "Valheim Vanilla (GlobalKeys.ResourceRate)",
                hasAuth, val => StageResourceRate(val), () => ClearStagedOverride("Resources")
            );
        }

        /// <summary>
        /// Shared button for one portal mode: highlighted when it equals the resolved mode,
        /// disabled without authority, and staging that mode on click. It restores GUI.enabled and
        /// the background colour afterwards.
        /// </summary>
        private static void DrawPortalOptionButton(string label, PortalMode mode, PortalMode current, bool hasAuth)
        {
            bool isActive = (current == mode);
            GUI.backgroundColor = isActive ? new Color(0.2f, 0.65f, 0.3f) : new Color(0.3f, 0.3f, 0.3f);
            GUI.enabled = hasAuth;
            if (GUILayout.Button(label, isActive ? s_activeButtonStyle : s_buttonStyle, GUILayout.Width(88f), GUILayout.Height(22f)))
            {
                StagePortalMode(mode);
            }
            GUI.enabled = true;
            GUI.backgroundColor = Color.white;
        }

        /// <summary>
        /// Same pattern as the portal button, 72 px wide so five death-penalty options fit in one
        /// row.
        /// </summary>
        private static void DrawDeathOptionButton(string label, DeathPenaltyMode mode, DeathPenaltyMode current, bool hasAuth)
        {
            bool isActive = (current == mode);
            GUI.backgroundColor = isActive ? new Color(0.2f, 0.65f, 0.3f) : new Color(0.3f, 0.3f, 0.3f);
            GUI.enabled = hasAuth;
            if (GUILayout.Button(label, isActive ? s_activeButtonStyle : s_buttonStyle, GUILayout.Width(72f), GUILayout.Height(22f)))
            {
                StageDeathPenalty(mode);
            }
            GUI.enabled = true;
            GUI.backgroundColor = Color.white;
        }

        /// <summary>
        /// Read-only summary of the staged profile; it needs only the profile, not the resolved
        /// state.
        /// </summary>
        private static void DrawTameMateCategory()
        {
            if (s_stagedProfile == null)
                ReloadStagedProfileFromActiveWorld();

            string tamemateLabel = ModLanguage.IsEnglish ? "Category: TameMate State & Persistence" : "Categoría: Estado de TameMate y Persistencia";
            GUILayout.Label(tamemateLabel, s_sectionHeaderStyle);
            GUILayout.Space(6f);

            GUILayout.Label(string.Format(ModLanguage.IsEnglish ? "<b>Active World:</b> {0} (ID: {1})" : "<b>Mundo Activo:</b> {0} (ID: {1})", s_stagedProfile!.WorldName, s_stagedProfile.WorldId), s_labelStyle);
            GUILayout.Label(string.Format(ModLanguage.IsEnglish ? "<b>Active Preset:</b> {0}" : "<b>Preset Activo:</b> {0}", GetPresetDisplayName(s_stagedProfile.BasePreset)), s_labelStyle);
            // LastModifiedUtc is printed with a fixed date-time pattern and no time-zone
            // conversion.
            GUILayout.Label(string.Format(ModLanguage.IsEnglish ? "<b>Last Update UTC:</b> {0}" : "<b>Última Actualización UTC:</b> {0}", s_stagedProfile.LastModifiedUtc.ToString("yyyy-MM-dd HH:mm:ss")), s_labelStyle);
            // The file name shown is built here from WorldId as world_{id}.json.
            GUILayout.Label(string.Format(ModLanguage.IsEnglish ? "<b>Sidecar Save File:</b> world_{0}.json" : "<b>Archivo de Guardado Sidecar:</b> world_{0}.json", s_stagedProfile.WorldId), s_labelStyle);

            GUILayout.Space(8f);
            GUILayout.Label(ModLanguage.IsEnglish ? "<b>Non-Destructive Architecture:</b>" : "<b>Arquitectura de No Destructividad:</b>", s_sectionHeaderStyle);
            GUILayout.Label(ModLanguage.IsEnglish
                ? "• Zero automatic modifications when loading the game or opening the codex.\n" +
                  "• Persistence in an isolated JSON file without modifying Valheim binary save files (.db / .fwl).\n" +
                  "• Modification of LevelSettings.yaml with absolute preservation of comments and external keys.\n" +
                  "• Cryptographic SHA-256 detection of external modifications prior to applying writes.\n" +
                  "• Automatic atomic rollback in case of partial failures in any of the adapters."
                : "• Cero modificaciones automáticas al cargar el juego o abrir el códice.\n" +
                  "• Persistencia en archivo JSON aislado sin alterar archivos de guardado binarios de Valheim (.db / .fwl).\n" +
                  "• Modificación de LevelSettings.yaml con preservación absoluta de comentarios y claves externas.\n" +
                  "• Detección criptográfica SHA-256 de modificaciones externas antes de aplicar escrituras.\n" +
                  "• Reversión atómica automática en caso de fallos parciales en cualquiera de los adaptadores.", s_labelStyle);
        }

        /// <summary>
        /// RPG tab: a button to the character codex, EpicMMO rows when that adapter's config
        /// exists, and EpicLoot rows when that one's does.
        /// </summary>
        private static void DrawRpgProgressionCategory()
        {
            if (s_stagedProfile == null || s_resolvedState == null)
                ReloadStagedProfileFromActiveWorld();

            // Editing needs authority from the vanilla adapter as well as from EpicMMOAdapter and
            // EpicLootAdapter, so a single refusal disables every RPG control.
            bool rpgAuth = VanillaWorldAdapter.HasAuthority() && EpicMMOAdapter.HasAuthority() && EpicLootAdapter.HasAuthority();
            bool emAvailable = EpicMMOAdapter.IsConfigFileAvailable;
            bool elAvailable = EpicLootAdapter.IsConfigFileAvailable;

            string rpgLabel = ModLanguage.IsEnglish
                ? "Category: RPG Progression, Attributes & Magic Loot"
                : "Categoría: Progresión RPG, Atributos y Botín Mágico";
            GUILayout.Label(rpgLabel, s_sectionHeaderStyle);
            GUILayout.Space(4f);

            GUILayout.BeginHorizontal();
            GUI.backgroundColor = new Color(0.95f, 0.75f, 0.2f);
            // The character codex button is not gated by authority; it calls
            // RpgCharacterCodexGui.Open directly.
            if (GUILayout.Button(ModLanguage.IsEnglish ? "[+] Open Character Codex (F10)" : "[+] Abrir Códice del Personaje (F10)", s_buttonStyle, GUILayout.Height(28f)))
            {
                RpgCharacterCodexGui.Open();
            }
            GUI.backgroundColor = Color.white;
            GUILayout.EndHorizontal();
            GUILayout.Space(8f);

            GUILayout.Label(ModLanguage.IsEnglish
                ? "<b>⚔️ Character Progression & Attributes (EpicMMO):</b>"
                : "<b>⚔️ Progresión de Personaje y Atributos (EpicMMO):</b>", s_sectionHeaderStyle);
            GUILayout.Space(4f);

            // Without the config file, an info box reusing s_windowStyle replaces the rows, and
            // the previous background colour is restored after it.
            if (!emAvailable)
            {
                Color prevBg = GUI.backgroundColor;
                GUI.backgroundColor = new Color(0.18f, 0.22f, 0.28f, 0.95f);
                GUILayout.BeginVertical(s_windowStyle);
                GUI.color = new Color(1.0f, 0.85f, 0.35f);
                GUILayout.Label(ModLanguage.IsEnglish
                    ? "⚔️ <b>EpicMMOSystem not detected in active mod profile</b>"
                    : "⚔️ <b>EpicMMOSystem no detectado en el perfil de mods activo</b>", s_sectionHeaderStyle);
                GUI.color = Color.white;
                GUILayout.Space(4f);
                GUILayout.Label(ModLanguage.IsEnglish
                    ? "TameMate operates 100% autonomously in native/SLS mode with no required dependencies on EpicMMO.\n\n" +
                      "If you choose to install <b>WackyMole-EpicMMOSystem</b>:\n" +
                      "• You can govern XP rate, maximum level, points per level, and combat formulas from this configurator.\n" +
                      "• Difficulty presets (Easy, Normal, Hard, Supreme) dynamically coordinate both survival and RPG progression.\n" +
                      "• Zero decalibration: TameMate automatically synchronizes attributes with companions and mounts."
                    : "TameMate opera de forma 100% autónoma en modo nativo/SLS sin dependencias obligatorias hacia EpicMMO.\n\n" +
                      "Si decides instalar <b>WackyMole-EpicMMOSystem</b>:\n" +
                      "• Podrás gobernar la tasa de XP, nivel máximo, puntos por nivel y fórmulas de combate desde este configurador.\n" +
                      "• Los presets de dificultad (Fácil, Normal, Difícil, Supreme) coordinarán dinámicamente tanto la supervivencia como la progresión RPG.\n" +
                      "• Cero descalibración: TameMate sincronizará automáticamente los atributos con compañeros y monturas.", s_labelStyle);
                GUILayout.EndVertical();
                GUI.backgroundColor = prevBg;
            }
            else
            {
                GUILayout.Label(ModLanguage.IsEnglish
                    ? "Coordinated configuration with <b>WackyMole.EpicMMOSystem.cfg</b> and live memory."
                    : "Configuración coordinada con <b>WackyMole.EpicMMOSystem.cfg</b> y memoria viva.", s_labelStyle);
                GUILayout.Space(8f);

                GUILayout.Label(ModLanguage.IsEnglish ? "<b>1. Experience & Max Level:</b>" : "<b>1. Experiencia y Nivel Máximo:</b>", s_sectionHeaderStyle);
                GUILayout.Space(4f);

                DrawSliderRow(
                    ModLanguage.IsEnglish ? "XP Multiplier:" : "Multiplicador de XP:",
                    ModLanguage.IsEnglish ? "Global rate of experience gained from defeated monsters and activities." : "Tasa global de experiencia obtenida por monstruos derrotados y actividades.",
                    s_resolvedState!.EpicMmoExpRate.EffectiveValue, 0.1f, 3.0f, 0.05f, "{0:F2}x",
                    s_resolvedState.EpicMmoExpRate.Origin, "EpicMMO (RateExp)",
                    rpgAuth, val => StageEpicMmoExpRate(val), () => ClearStagedOverride("EpicMmoExpRate")
                );

                GUILayout.Space(6f);

                // Integer rows step by one; DrawIntSliderRow does not clamp, leaving the 10..200
                // bound to StageEpicMmoMaxLevel.
                DrawIntSliderRow(
                    ModLanguage.IsEnglish ? "Max Level:" : "Nivel Máximo:",
                    s_resolvedState.EpicMmoMaxLevel.EffectiveValue, 10, 200, "{0}",
                    s_resolvedState.EpicMmoMaxLevel.Origin, "EpicMMO (MaxLevel)",
                    rpgAuth, val => StageEpicMmoMaxLevel(val), () => ClearStagedOverride("EpicMmoMaxLevel")
                );

                GUILayout.Space(12f);
                GUILayout.Label(ModLanguage.IsEnglish ? "<b>2. Attributes & Character Development:</b>" : "<b>2. Atributos y Desarrollo del Personaje:</b>", s_sectionHeaderStyle);
                GUILayout.Space(4f);

                DrawIntSliderRow(
                    ModLanguage.IsEnglish ? "Points per Level:" : "Puntos por Nivel:",
                    s_resolvedState.EpicMmoFreePoints.EffectiveValue, 1, 20, "{0}",
                    s_resolvedState.EpicMmoFreePoints.Origin, "EpicMMO (FreePointForLevel)",
                    rpgAuth, val => StageEpicMmoFreePoints(val), () => ClearStagedOverride("EpicMmoFreePoints")
                );

                GUILayout.Space(6f);

                DrawSliderRow(
                    ModLanguage.IsEnglish ? "Health per Pt. (Vigor):" : "Salud por Pto. (Vigor):",
                    ModLanguage.IsEnglish ? "Maximum HP amount granted per point allocated to Vigor (Body)." : "Cantidad de HP máxima otorgada por cada punto asignado al atributo Vigor (Body).",
                    s_resolvedState.EpicMmoHealthPerPoint.EffectiveValue, 0.2f, 5.0f, 0.1f, "{0:F2}",
                    s_resolvedState.EpicMmoHealthPerPoint.Origin, "EpicMMO (AddHp)",
                    rpgAuth, val => StageEpicMmoHealthPerPoint(val), () => ClearStagedOverride("EpicMmoHealthPerPoint")
                );

                GUILayout.Space(12f);
                GUILayout.Label(ModLanguage.IsEnglish ? "<b>3. Combat Formulas & Scaling:</b>" : "<b>3. Fórmulas de Combate y Escalado:</b>", s_sectionHeaderStyle);
                GUILayout.Space(4f);

                DrawSliderRow(
                    ModLanguage.IsEnglish ? "Physical Damage per Pt.:" : "Daño Físico por Pto.:",
                    ModLanguage.IsEnglish ? "Percentage bonus to physical damage dealt per point allocated to Strength." : "Bonificación porcentual de daño físico infligido por cada punto asignado a Fuerza (Strength).",
                    s_resolvedState.EpicMmoPhysicDamage.EffectiveValue, 0.1f, 2.0f, 0.05f, "{0:F2}x",
                    s_resolvedState.EpicMmoPhysicDamage.Origin, "EpicMMO (PhysicDamage)",
                    rpgAuth, val => StageEpicMmoPhysicDamage(val), () => ClearStagedOverride("EpicMmoPhysicDamage")
                );

                GUILayout.Space(6f);

                DrawSliderRow(
                    ModLanguage.IsEnglish ? "Armor per Pt.:" : "Armadura por Pto.:",
                    ModLanguage.IsEnglish ? "Physical armor bonus granted per point allocated to Endurance." : "Bonificación de armadura física otorgada por cada punto asignado a Aguante (Endurance).",
                    s_resolvedState.EpicMmoPhysicArmor.EffectiveValue, 0.05f, 1.0f, 0.05f, "{0:F2}x",
                    s_resolvedState.EpicMmoPhysicArmor.Origin, "EpicMMO (PhysicArmor)",
                    rpgAuth, val => StageEpicMmoPhysicArmor(val), () => ClearStagedOverride("EpicMmoPhysicArmor")
                );

                GUILayout.Space(12f);
                GUILayout.Label(ModLanguage.IsEnglish ? "<b>4. Creature Control & Level Restriction:</b>" : "<b>4. Control de Criaturas y Restricción por Nivel:</b>", s_sectionHeaderStyle);
                GUILayout.Space(4f);

                GUILayout.BeginVertical();
                GUILayout.BeginHorizontal();
                GUILayout.Label(ModLanguage.IsEnglish ? "<b>Level Penalty:</b>" : "<b>Penalización por Nivel:</b>", s_labelStyle, GUILayout.Width(170f));
                bool currentLowDamage = s_resolvedState.EpicMmoLowDamageLevel.EffectiveValue;
                string lowDmgLabel = currentLowDamage
                    ? (ModLanguage.IsEnglish ? "✔ Enabled (Supreme)" : "✔ Habilitada (Supreme)")
                    : (ModLanguage.IsEnglish ? "✕ Disabled" : "✕ Deshabilitada");
                // Colours are reversed compared with the other toggles: enabled shows red and
                // disabled shows green.
                GUI.backgroundColor = currentLowDamage ? new Color(0.75f, 0.25f, 0.25f) : new Color(0.2f, 0.65f, 0.3f);
                GUI.enabled = rpgAuth;
                if (GUILayout.Button(lowDmgLabel, s_activeButtonStyle, GUILayout.Width(220f), GUILayout.Height(22f)))
                {
                    StageEpicMmoLowDamageLevel(!currentLowDamage);
                }
                GUI.enabled = true;
                GUI.backgroundColor = Color.white;
                DrawOriginTag(s_resolvedState.EpicMmoLowDamageLevel.Origin);
                if (s_resolvedState.EpicMmoLowDamageLevel.Origin == ValueOrigin.CustomOverride)
                {
                    if (rpgAuth)
                    {
                        if (GUILayout.Button("↺ Preset", s_buttonStyle, GUILayout.Width(70f), GUILayout.Height(22f)))
                        {
                            ClearStagedOverride("EpicMmoLowDamageLevel");
                        }
                    }
                }
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                GUILayout.Space(20f);
                GUI.color = new Color(0.72f, 0.72f, 0.72f);
                GUILayout.Label(ModLanguage.IsEnglish
                    ? "Drastically reduces damage to creatures if level difference exceeds configured threshold (Souls-like style in Supreme)."
                    : "Reduce drásticamente el daño a criaturas si la diferencia de nivel supera el umbral configurado (estilo Souls-like en Supreme).", s_labelStyle);
                GUI.color = Color.white;
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
            }

            GUILayout.Space(16f);

            GUILayout.Label(ModLanguage.IsEnglish
                ? "<b>✨ Magic Equipment & Loot (EpicLoot):</b>"
                : "<b>✨ Equipamiento Mágico y Botín (EpicLoot):</b>", s_sectionHeaderStyle);
            GUILayout.Space(4f);

            // Same fallback box pattern as the EpicMMO block, keyed on EpicLootAdapter's config
            // file.
            if (!elAvailable)
            {
                Color prevBg = GUI.backgroundColor;
                GUI.backgroundColor = new Color(0.18f, 0.22f, 0.28f, 0.95f);
                GUILayout.BeginVertical(s_windowStyle);
                GUI.color = new Color(1.0f, 0.85f, 0.35f);
                GUILayout.Label(ModLanguage.IsEnglish
                    ? "✨ <b>EpicLoot not detected in active mod profile</b>"
                    : "✨ <b>EpicLoot no detectado en el perfil de mods activo</b>", s_sectionHeaderStyle);
                GUI.color = Color.white;
                GUILayout.Space(4f);
                GUILayout.Label(ModLanguage.IsEnglish
                    ? "TameMate operates 100% autonomously in native/SLS mode with no required dependencies on EpicLoot.\n\n" +
                      "If you choose to install <b>RandyKnapp-EpicLoot</b>:\n" +
                      "• You can govern the global magic drop rate, creature star scaling, and equipment proportions.\n" +
                      "• Presets coordinate RPG progression balance and gear enchantments in a balanced manner."
                    : "TameMate opera de forma 100% autónoma en modo nativo/SLS sin dependencias obligatorias hacia EpicLoot.\n\n" +
                      "Si decides instalar <b>RandyKnapp-EpicLoot</b>:\n" +
                      "• Podrás gobernar la tasa global de botín mágico, el escalado por estrellas de criaturas y las proporciones de equipamiento.\n" +
                      "• Los presets coordinarán de manera equilibrada el balance de progresión RPG y los encantamientos de equipo.", s_labelStyle);
                GUILayout.EndVertical();
                GUI.backgroundColor = prevBg;
            }
            else
            {
                GUILayout.Label(ModLanguage.IsEnglish
                    ? "Coordinated configuration with <b>randyknapp.mods.epicloot.cfg</b> and live memory."
                    : "Configuración coordinada con <b>randyknapp.mods.epicloot.cfg</b> y memoria viva.", s_labelStyle);
                GUILayout.Space(8f);

                DrawSliderRow(
                    ModLanguage.IsEnglish ? "Loot Drop Multiplier:" : "Multiplicador de Botín:",
                    ModLanguage.IsEnglish ? "Global probability and quantity of magical items dropped by creatures and chests." : "Multiplicador global de probabilidad de caída de objetos mágicos por criaturas.",
                    s_resolvedState.EpicLootDropRate.EffectiveValue, 0.2f, 3.0f, 0.05f, "{0:F2}x",
                    s_resolvedState.EpicLootDropRate.Origin, "EpicLoot (Global Drop Rate Modifier)",
                    rpgAuth, val => StageEpicLootDropRate(val), () => ClearStagedOverride("EpicLootDropRate")
                );

                GUILayout.Space(6f);

                DrawSliderRow(
                    ModLanguage.IsEnglish ? "Star Drop Scaling:" : "Escalado por Estrellas:",
                    ModLanguage.IsEnglish ? "Increase in magic drop chances for each star above level 1." : "Multiplicador de probabilidad de botín mágico por cada estrella de criatura SLS.",
                    s_resolvedState.EpicLootStarScaling.EffectiveValue, 0.0f, 2.5f, 0.05f, "{0:F2}x",
                    s_resolvedState.EpicLootStarScaling.Origin, "EpicLoot (Star Loot Scaling)",
                    rpgAuth, val => StageEpicLootStarScaling(val), () => ClearStagedOverride("EpicLootStarScaling")
                );

                GUILayout.Space(6f);

                DrawSliderRow(
                    ModLanguage.IsEnglish ? "Gear Drop Proportion:" : "Proporción de Equipos:",
                    ModLanguage.IsEnglish ? "Preference weight for usable weapons and armor over crafting materials." : "Proporción de objetos equipables (armas/armaduras) respecto a esquirlas y materiales.",
                    s_resolvedState.EpicLootItemRatio.EffectiveValue, 0.1f, 1.0f, 0.05f, "{0:F2}",
                    s_resolvedState.EpicLootItemRatio.Origin, "EpicLoot (Item Drop Ratio)",
                    rpgAuth, val => StageEpicLootItemRatio(val), () => ClearStagedOverride("EpicLootItemRatio")
                );

                GUILayout.Space(6f);

                DrawSliderRow(
                    ModLanguage.IsEnglish ? "Set Item Chance:" : "Probabilidad de Set:",
                    ModLanguage.IsEnglish ? "Probability that a dropped legendary item belongs to an equipment set." : "Probabilidad de que un objeto legendario dropeado pertenezca a un set de equipamiento.",
                    s_resolvedState.EpicLootSetChance.EffectiveValue, 0.01f, 0.5f, 0.01f, "{0:F2}",
                    s_resolvedState.EpicLootSetChance.Origin, "EpicLoot (Set Item Drop Chance)",
                    rpgAuth, val => StageEpicLootSetChance(val), () => ClearStagedOverride("EpicLootSetChance")
                );
            }
        }

        /// <summary>
        /// Read-only diagnostics rebuilt on every pass: lists each provider from
        /// ExternalStatCatalog, checks a unified context for multiplier conflicts and shows
        /// simulated numbers. Staged state is neither read nor changed.
        /// </summary>
        private static void DrawModCompatibilityCategory()
        {
            GUILayout.Space(4f);
            GUILayout.Label(ModLanguage.IsEnglish
                ? "🧩 <b>Compatibility Governance & Mod Ecosystem</b>"
                : "🧩 <b>Gobernanza de Compatibilidad y Ecosistema de Mods</b>", s_sectionHeaderStyle);
            GUILayout.Label(ModLanguage.IsEnglish
                ? "TameMate acts as the Central Director of Difficulty and RPG Balance. External mods provide affixes, scaling, or prefabs without destructive overwrites or duplicate multipliers."
                : "TameMate actúa como el Director Central de Dificultad y Balance RPG. Los mods externos suministran afijos, escalado o prefabs sin sobrescrituras destructivas ni duplicación de multiplicadores.", s_subtitleStyle);

            GUILayout.Space(8f);

            GUILayout.Label(ModLanguage.IsEnglish
                ? "<b>External Statistics Providers Catalog (ExternalStatCatalog)</b>"
                : "<b>Catálogo de Proveedores de Estadísticas (ExternalStatCatalog)</b>", s_sectionHeaderStyle);
            GUILayout.Space(4f);

            // The provider list is fetched on every pass, so providers that become active show up
            // without reopening the panel.
            List<IExternalStatProvider> providers = ExternalStatCatalog.GetAllProviders();
            for (int i = 0; i < providers.Count; i++)
            {
                IExternalStatProvider prov = providers[i];
                bool activeState = prov.IsActive;
                
                GUILayout.BeginVertical(GUI.skin.box);
                GUILayout.BeginHorizontal();
                string indicatorHex = activeState ? "#66FF66" : "#AAAAAA";
                string statusText = activeState
                    ? (ModLanguage.IsEnglish ? "[ACTIVE]" : "[ACTIVO]")
                    : (ModLanguage.IsEnglish ? "[NOT DETECTED]" : "[NO DETECTADO]");
                GUILayout.Label(string.Format("<color={0}><b>{1}</b></color> <b>{2}</b>",
                    indicatorHex,
                    statusText,
                    prov.DisplayName), s_labelStyle, GUILayout.Width(260f));

                string respText = string.Empty;
                // Each responsibility gets its own label, and any other value shows as unmanaged.
                switch (prov.Responsibility)
                {
                    case ProviderResponsibility.ConfigurableByTameMate:
                        respText = ModLanguage.IsEnglish ? "Governed in F11 (Safe write & Staging)" : "Gobernado en F11 (Escritura segura y Staging)";
                        break;
                    case ProviderResponsibility.ReadOnlyDataProvider:
                        respText = ModLanguage.IsEnglish ? "Data Provider (Read-Only)" : "Proveedor de Datos (Solo Lectura)";
                        break;
                    case ProviderResponsibility.PassiveCoexistence:
                        respText = ModLanguage.IsEnglish ? "Passive Coexistence (No combat conflict)" : "Coexistencia Pasiva (Sin conflicto de combate)";
                        break;
                    case ProviderResponsibility.Exclusive:
                        respText = ModLanguage.IsEnglish ? "Exclusive Prefab Authority" : "Autoridad Exclusiva de Prefab";
                        break;
                    case ProviderResponsibility.Cumulative:
                        respText = ModLanguage.IsEnglish ? "Cumulative Boss Multiplier" : "Multiplicador Acumulativo de Jefes";
                        break;
                    case ProviderResponsibility.ConflictDetected:
                        respText = ModLanguage.IsEnglish ? "⚠️ Multiplier Conflict Detected" : "⚠️ Conflicto de Multiplicador Detectado";
                        break;
                    default:
                        respText = ModLanguage.IsEnglish ? "Unmanaged" : "No administrado";
                        break;
                }
                GUILayout.Label(string.Format("<i>{0}</i>", respText), s_labelStyle);
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                GUILayout.Space(15f);
                GUI.color = new Color(0.7f, 0.7f, 0.7f);
                GUILayout.Label(string.Format(ModLanguage.IsEnglish ? "Capabilities: {0} | ID: {1}" : "Capacidades: {0} | ID: {1}", prov.Capabilities, prov.ProviderId), s_labelStyle);
                GUI.color = Color.white;
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
                GUILayout.Space(2f);
            }

            GUILayout.Space(8f);

            GUILayout.Label(ModLanguage.IsEnglish
                ? "<b>Coexistence Analysis & Duplication Prevention</b>"
                : "<b>Análisis de Coexistencia y Prevención de Duplicación</b>", s_sectionHeaderStyle);
            GUILayout.Space(4f);

            // A fresh unified context is built on every pass, so the conflict check and the
            // simulator always use current values.
            CombatCalculationContext unifiedCtx = ExternalStatCatalog.BuildUnifiedContext();
            string conflictDesc;
            // The context fills the out description, which is displayed only when a conflict is
            // reported.
            bool hasConflict = unifiedCtx.DetectMultiplierConflict(out conflictDesc);

            if (hasConflict)
            {
                GUILayout.BeginVertical(GUI.skin.box);
                GUI.color = new Color(1.0f, 0.65f, 0.15f);
                GUILayout.Label(string.Format(ModLanguage.IsEnglish
                    ? "⚠️ <b>MULTIPLICATIVE COEXISTENCE WARNING:</b>\n{0}"
                    : "⚠️ <b>ADVERTENCIA DE COEXISTENCIA MULTIPLICATIVA:</b>\n{0}", conflictDesc), s_labelStyle);
                GUI.color = Color.white;
                GUILayout.Label(ModLanguage.IsEnglish
                    ? "Recommendation: Moderate health multipliers in the F11 Codex or external config to prevent unsustainable scaling."
                    : "Recomendación: Modera los multiplicadores de vida en el Códice F11 o en la configuración externa para evitar un escalado insostenible.", s_labelStyle);
                GUILayout.EndVertical();
            }
            else
            {
                GUILayout.BeginVertical(GUI.skin.box);
                GUI.color = new Color(0.4f, 1.0f, 0.4f);
                GUILayout.Label(ModLanguage.IsEnglish
                    ? "✅ <b>ZERO CONFLICTS DETECTED</b>"
                    : "✅ <b>CERO CONFLICTOS DETECTADOS</b>", s_labelStyle);
                GUI.color = Color.white;
                GUILayout.Label(ModLanguage.IsEnglish
                    ? "The combat pipeline applies multipliers in strict canonical order: Base -> World Difficulty -> RPG Attributes -> Loot Affixes -> Boss Modifiers. No multiplication hook operates duplicated at runtime."
                    : "La canalización de combate aplica multiplicadores en orden canónico estricto: Base -> Dificultad de Mundo -> Atributos RPG -> Afijos de Botín -> Modificadores de Jefe. Ningún gancho de multiplicación opera duplicado en runtime.", s_labelStyle);
                GUILayout.EndVertical();
            }

            GUILayout.Space(8f);
            GUILayout.Label(ModLanguage.IsEnglish
                ? "<b>Unified In-Memory Combat Simulator</b>"
                : "<b>Simulador de Combate Unificado en Memoria</b>", s_sectionHeaderStyle);
            GUILayout.Space(4f);

            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.BeginHorizontal();
            GUILayout.Label(string.Format(ModLanguage.IsEnglish
                ? "• Effective Player Damage: <b>{0:F1}</b> (Base 50)"
                : "• Daño Efectivo Jugador: <b>{0:F1}</b> (Base 50)", unifiedCtx.CalculateEffectivePlayerDamage()), s_labelStyle, GUILayout.Width(220f));
            GUILayout.Label(string.Format(ModLanguage.IsEnglish
                ? "• Effective Creature Health (0★): <b>{0:F1}</b> (Base 100)"
                : "• Salud Efectiva Criatura (0★): <b>{0:F1}</b> (Base 100)", unifiedCtx.CalculateEffectiveCreatureHealth()), s_labelStyle, GUILayout.Width(220f));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label(string.Format(ModLanguage.IsEnglish
                ? "• Effective Boss Health: <b>{0:F1}</b> (Base 1000)"
                : "• Salud Efectiva Jefe: <b>{0:F1}</b> (Base 1000)", unifiedCtx.CalculateEffectiveBossHealth(true)), s_labelStyle, GUILayout.Width(220f));
            // Time-to-kill figures come from SimulateTimeToKill at one attack per second, once for
            // a regular creature (false) and once for a boss (true).
            GUILayout.Label(string.Format(ModLanguage.IsEnglish
                ? "• Creature TTK: <b>{0:F1}s</b> | Boss TTK: <b>{1:F1}s</b> (1 atk/s)"
                : "• TTK Criatura: <b>{0:F1}s</b> | TTK Jefe: <b>{1:F1}s</b> (1 atk/s)", unifiedCtx.SimulateTimeToKill(1.0f, false), unifiedCtx.SimulateTimeToKill(1.0f, true)), s_labelStyle, GUILayout.Width(220f));
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Draws one float setting: label, minus button, slider, plus button, formatted value,
        /// origin tag, optional reset button and a grey description line. Every call site passes a
        /// Stage method as onNewValue, which snaps and clamps the value again.
        /// </summary>
        private static void DrawSliderRow(string label, string description, float currentValue, float min, float max, float step, string format, ValueOrigin origin, string provider, bool enabled, Action<float> onNewValue, Action onReset)
        {
            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();
            GUILayout.Label("<b>" + label + "</b>", s_labelStyle, GUILayout.Width(170f));

            // Minus is disabled at or below min, so StepDown is never called at the floor.
            GUI.enabled = enabled && currentValue > min;
            if (GUILayout.Button("-", s_buttonStyle, GUILayout.Width(24f), GUILayout.Height(22f)))
            {
                float newValue = StepDown(currentValue, step, min);
                onNewValue(newValue);
            }
            GUI.enabled = enabled;

            // IMGUI returns the dragged value on the pass where the handle moves and otherwise
            // returns currentValue.
            float slideVal = GUILayout.HorizontalSlider(currentValue, min, max, GUILayout.Width(130f));
            // Differences under 0.001 count as no movement, so redrawing at the same position
            // stages nothing.
            if (Math.Abs(slideVal - currentValue) > 0.001f)
            {
                // Dragging to 1.23 with step 0.05 gives 24.6, rounded to 25, so 1.25 after
                // rounding and clamping to the row's range.
                float snapped = (float)Math.Round(slideVal / step) * step;
                snapped = Mathf.Clamp((float)Math.Round(snapped, 2), min, max);
                // The callback is skipped when the snapped value equals the current one, so small
                // drags inside one step do not restage the same number on every pass.
                if (Math.Abs(snapped - currentValue) > 0.0001f)
                {
                    onNewValue(snapped);
                }
            }

            // Plus is disabled at or above max, so StepUp is never called at the ceiling.
            GUI.enabled = enabled && currentValue < max;
            if (GUILayout.Button("+", s_buttonStyle, GUILayout.Width(24f), GUILayout.Height(22f)))
            {
                float newValue = StepUp(currentValue, step, max);
                onNewValue(newValue);
            }
            GUI.enabled = true;

            // The value text uses invariant culture, so decimals always use a dot whatever the
            // system locale.
            GUILayout.Label(string.Format(System.Globalization.CultureInfo.InvariantCulture, format, currentValue), s_valueStyle, GUILayout.Width(60f));
            DrawOriginTag(origin);
            if (origin == ValueOrigin.CustomOverride)
            {
                if (enabled)
                {
                    if (GUILayout.Button("↺ Preset", s_buttonStyle, GUILayout.Width(70f), GUILayout.Height(22f)))
                    {
                        onReset();
                    }
                }
            }
            GUILayout.EndHorizontal();

            // The description line is drawn only when text is given, indented 20 px in light grey.
            if (!string.IsNullOrEmpty(description))
            {
                GUILayout.BeginHorizontal();
                GUILayout.Space(20f);
                GUI.color = new Color(0.72f, 0.72f, 0.72f);
                GUILayout.Label(description, s_labelStyle);
                GUI.color = Color.white;
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(4f);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Integer row for one biome's star cap from 0 to 16. The buttons and slider call
        /// StageBiomeStarCap with the internal name, and a note below compares the configured cap
        /// with the preset ceiling.
        /// </summary>
        private static void DrawBiomeStarCapRow(string internalBiome, string displayName, int configuredCap, int effectiveGameCap, int globalCeiling, ValueOrigin origin, bool enabled)
        {
            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();
            GUILayout.Label("<b>" + displayName + ":</b>", s_labelStyle, GUILayout.Width(140f));

            // Minus is disabled at 0 and plus at 16, matching the clamp in StageBiomeStarCap.
            GUI.enabled = enabled && configuredCap > 0;
            if (GUILayout.Button("-", s_buttonStyle, GUILayout.Width(24f), GUILayout.Height(22f)))
            {
                StageBiomeStarCap(internalBiome, configuredCap - 1);
            }
            GUI.enabled = enabled;

            float slideVal = GUILayout.HorizontalSlider(configuredCap, 0f, 16f, GUILayout.Width(130f));
            // The slider value is rounded to the nearest integer, and only a changed integer is
            // staged: dragging to 6.4 stores 6 only if the cap is not already 6.
            int snapped = Mathf.RoundToInt(slideVal);
            if (snapped != configuredCap)
            {
                StageBiomeStarCap(internalBiome, snapped);
            }

            GUI.enabled = enabled && configuredCap < 16;
            if (GUILayout.Button("+", s_buttonStyle, GUILayout.Width(24f), GUILayout.Height(22f)))
            {
                StageBiomeStarCap(internalBiome, configuredCap + 1);
            }
            GUI.enabled = true;

            GUILayout.Label(string.Format("{0}★", configuredCap), s_valueStyle, GUILayout.Width(45f));
            DrawOriginTag(origin);
            if (origin == ValueOrigin.CustomOverride)
            {
                if (enabled)
                {
                    if (GUILayout.Button("↺ Preset", s_buttonStyle, GUILayout.Width(70f), GUILayout.Height(22f)))
                    {
                        // The reset clears the override keyed by the internal biome name, the same
                        // key StageBiomeStarCap writes.
                        ClearStagedOverride(internalBiome);
                    }
                }
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Space(20f);
            // Above the ceiling the note turns amber: 8 under Hard (8) is within range, while 9
            // under Hard reads 9 configured / 8 effective.
            if (configuredCap > globalCeiling)
            {
                GUI.color = new Color(1.0f, 0.7f, 0.2f);
                GUILayout.Label(string.Format(ModLanguage.IsEnglish
                    ? "⚠️ {0}★ configured / {1}★ effective — Capped by {2} ceiling ({1}★)"
                    : "⚠️ {0}★ configuradas / {1}★ efectivas — Acotado por el tope de {2} ({1}★)", configuredCap, effectiveGameCap, GetPresetDisplayName(s_stagedProfile!.BasePreset)), s_labelStyle);
            }
            else
            {
                GUI.color = new Color(0.7f, 0.85f, 0.7f);
                GUILayout.Label(string.Format(ModLanguage.IsEnglish
                    ? "{0}★ configured / {1}★ effective — Within range of {2}"
                    : "{0}★ configuradas / {1}★ efectivas — Dentro del rango de {2}", configuredCap, effectiveGameCap, GetPresetDisplayName(s_stagedProfile!.BasePreset)), s_labelStyle);
            }
            GUI.color = Color.white;
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();
        }

        /// <summary>
        /// Integer version of DrawSliderRow without a description line; plus and minus pass value
        /// plus or minus one.
        /// </summary>
        private static void DrawIntSliderRow(string label, int currentValue, int min, int max, string format, ValueOrigin origin, string provider, bool enabled, Action<int> onNewValue, Action onReset)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("<b>" + label + "</b>", s_labelStyle, GUILayout.Width(170f));

            GUI.enabled = enabled && currentValue > min;
            if (GUILayout.Button("-", s_buttonStyle, GUILayout.Width(24f), GUILayout.Height(22f)))
            {
                // The unclamped value is passed on, and the Stage callback bounds it.
                onNewValue(currentValue - 1);
            }
            GUI.enabled = enabled;

            // The slider result is rounded to an integer and staged only when it differs from the
            // current value.
            float slideVal = GUILayout.HorizontalSlider(currentValue, min, max, GUILayout.Width(130f));
            int snapped = Mathf.RoundToInt(slideVal);
            if (snapped != currentValue)
            {
                onNewValue(snapped);
            }

            GUI.enabled = enabled && currentValue < max;
            if (GUILayout.Button("+", s_buttonStyle, GUILayout.Width(24f), GUILayout.Height(22f)))
            {
                onNewValue(currentValue + 1);
            }
            GUI.enabled = true;

            GUILayout.Label(string.Format(format, currentValue), s_valueStyle, GUILayout.Width(60f));
            DrawOriginTag(origin);
            if (origin == ValueOrigin.CustomOverride)
            {
                if (enabled)
                {
                    if (GUILayout.Button("↺ Preset", s_buttonStyle, GUILayout.Width(70f), GUILayout.Height(22f)))
                    {
                        onReset();
                    }
                }
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Fixed-width origin badge: gold [Custom] for CustomOverride, blue [Base Preset] for
        /// InheritedFromPreset, and the grey enum name for any other origin. GUI.color is reset to
        /// white afterwards.
        /// </summary>
        private static void DrawOriginTag(ValueOrigin origin)
        {
            if (origin == ValueOrigin.CustomOverride)
            {
                GUI.color = new Color(1.0f, 0.85f, 0.35f);
                GUILayout.Label(ModLanguage.IsEnglish ? "[Custom]" : "[Personalizado]", s_labelStyle, GUILayout.Width(110f));
            }
            else if (origin == ValueOrigin.InheritedFromPreset)
            {
                GUI.color = new Color(0.65f, 0.85f, 1.0f);
                GUILayout.Label(ModLanguage.IsEnglish ? "[Base Preset]" : "[Preset Base]", s_labelStyle, GUILayout.Width(110f));
            }
            else
            {
                GUI.color = new Color(0.8f, 0.8f, 0.8f);
                GUILayout.Label(string.Format("[{0}]", origin), s_labelStyle, GUILayout.Width(110f));
            }
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws the current status message on a tinted box; the previous background colour is
        /// restored afterwards.
        /// </summary>
        private static void DrawStatusBanner()
        {
            // An empty message hides the banner entirely.
            if (string.IsNullOrEmpty(s_statusMessage)) return;

            Color bg;
            switch (s_statusType)
            {
                case MessageType.Success: bg = new Color(0.2f, 0.55f, 0.3f, 0.95f); break;
                case MessageType.Warning: bg = new Color(0.7f, 0.55f, 0.15f, 0.95f); break;
                case MessageType.Error: bg = new Color(0.65f, 0.2f, 0.2f, 0.95f); break;
                default: bg = new Color(0.18f, 0.24f, 0.3f, 0.95f); break;
            }

            Color oldBg = GUI.backgroundColor;
            GUI.backgroundColor = bg;
            GUILayout.BeginVertical(s_statusBannerStyle);
            GUILayout.Label(s_statusMessage, s_labelStyle);
            GUILayout.EndVertical();
            GUI.backgroundColor = oldBg;
        }

        /// <summary>
        /// Footer buttons: Reset All needs authority and a buffer with overrides; Cancel and Close
        /// Codex are always clickable. Apply needs authority only, and ApplyStagedChanges repeats
        /// its own checks.
        /// </summary>
        private static void DrawFooterActions()
        {
            GUILayout.BeginHorizontal();
            bool hasAuth = VanillaWorldAdapter.HasAuthority();

            // HasAnyOverrides is evaluated only when a buffer exists, because the null check comes
            // first in the expression.
            GUI.enabled = hasAuth && s_stagedProfile != null && s_stagedProfile.HasAnyOverrides();
            string resetLabel = ModLanguage.IsEnglish ? "↺ Reset All" : "↺ Restablecer Todo";
            if (GUILayout.Button(resetLabel, s_buttonStyle, GUILayout.Width(140f), GUILayout.Height(26f)))
            {
                ClearAllStagedOverrides();
            }
            GUI.enabled = true;

            string cancelLabel = ModLanguage.IsEnglish ? "✖ Cancel" : "✖ Cancelar";
            // Cancel sets a banner message, then closes the panel.
            if (GUILayout.Button(cancelLabel, s_buttonStyle, GUILayout.Width(100f), GUILayout.Height(26f)))
            {
                CancelStagedChanges();
            }

            GUILayout.FlexibleSpace();

            // Apply is disabled without authority; the green background marks it as the commit
            // action.
            GUI.enabled = hasAuth;
            GUI.backgroundColor = new Color(0.2f, 0.65f, 0.35f);
            string applyLabel = ModLanguage.IsEnglish ? "✔ Apply Changes" : "✔ Aplicar Cambios";
            if (GUILayout.Button(applyLabel, s_activeButtonStyle, GUILayout.Width(150f), GUILayout.Height(26f)))
            {
                ApplyStagedChanges();
            }
            GUI.backgroundColor = Color.white;
            GUI.enabled = true;

            string closeLabel = ModLanguage.IsEnglish ? "Close Codex" : "Cerrar Códice";
            if (GUILayout.Button(closeLabel, s_buttonStyle, GUILayout.Width(110f), GUILayout.Height(26f)))
            {
                Close();
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Built on the first Draw rather than at load, since the styles copy GUI.skin, which Unity
        /// provides to GUI code while OnGUI runs. The styles are rebuilt if the flag is set but
        /// s_windowStyle is null.
        /// </summary>
        private static void EnsureStyles()
        {
            if (s_stylesInitialized && s_windowStyle != null) return;

            Font? safeFont = GetSafeFont();

            s_windowStyle = new GUIStyle(GUI.skin.box);
            // A white background texture lets the GUI.backgroundColor set in Draw tint the panel
            // box.
            s_windowStyle.normal.background = Texture2D.whiteTexture;

            s_titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold };
            s_titleStyle.normal.textColor = new Color(1.0f, 0.85f, 0.35f);
            if (safeFont != null) s_titleStyle.font = safeFont;

            s_subtitleStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold };
            if (safeFont != null) s_subtitleStyle.font = safeFont;

            s_sectionHeaderStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold };
            s_sectionHeaderStyle.normal.textColor = new Color(0.75f, 0.9f, 1.0f);
            if (safeFont != null) s_sectionHeaderStyle.font = safeFont;

            s_labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 12 };
            s_labelStyle.normal.textColor = Color.white;
            if (safeFont != null) s_labelStyle.font = safeFont;

            s_valueStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight };
            s_valueStyle.normal.textColor = new Color(1.0f, 0.85f, 0.35f);
            if (safeFont != null) s_valueStyle.font = safeFont;

            s_buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 11 };
            if (safeFont != null) s_buttonStyle.font = safeFont;

            s_activeButtonStyle = new GUIStyle(GUI.skin.button) { fontSize = 11, fontStyle = FontStyle.Bold };
            if (safeFont != null) s_activeButtonStyle.font = safeFont;

            s_tabStyle = new GUIStyle(GUI.skin.button) { fontSize = 12 };
            if (safeFont != null) s_tabStyle.font = safeFont;

            s_activeTabStyle = new GUIStyle(GUI.skin.button) { fontSize = 12, fontStyle = FontStyle.Bold };
            if (safeFont != null) s_activeTabStyle.font = safeFont;

            s_statusBannerStyle = new GUIStyle(GUI.skin.box);
            // The banner uses the same white texture, so DrawStatusBanner can tint it by message
            // type; 6 px horizontal and 4 px vertical padding keep the text off the edges.
            s_statusBannerStyle.normal.background = Texture2D.whiteTexture;
            s_statusBannerStyle.padding = new RectOffset(6, 6, 4, 4);

            s_stylesInitialized = true;
        }
    }
}

/*
 * Replaces the hover names, tier badges, attribute summaries and hover text of tamed and wild
 * creatures, and keeps a tamed companion's tier, max health and visuals in step with its synced
 * ZDO data before that text is built. Install runs once. It binds optional core-assembly methods
 * into delegates or reflection handles and attaches Harmony patches to game and other-mod methods.
 * Hover prefixes call EnsureLiveStateSynchronized, which hashes ZDO values and calls
 * RefreshCompanionLiveState when the hash changed. Hover postfixes then swap in a compact HUD
 * built by FormatCompactNordicHover behind a 0.2 s cache. InvalidateHoverCaches resets all shared
 * hover state together.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Splatform;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using TameMate.SoldaVia;
using UnityEngine;

namespace TameMate.Lineages;

/// <summary>
/// Every member is static, so the dictionaries, the re-entrancy flag and the single hover snapshot
/// below are shared by all creatures and all callers in the process.
/// </summary>
public static class CataclysmicHudFormatter
{
    /// <summary>
    /// Set on the first Install call before any patching starts, so a second call returns at once
    /// even when the first one threw partway through and left some hooks unpatched.
    /// </summary>
    private static bool s_installed = false;

    // --- Icon Glyphs for Compact Nordic HUD ---
    private static readonly string s_heartGlyph = "<color=#FF4444>❤</color>";
    /// <summary>
    /// These glyph strings, with the heart one above, are written verbatim into HUD lines. The
    /// heart and snowflake forms are also matched literally in IsInternalTameMateOrVanillaLine, so
    /// changing one here needs that check changed too, or the HUD's own lines would be copied back
    /// as external lines.
    /// </summary>
    private static readonly string s_lightningGlyph = "<color=#FFD700>⚡</color>";
    private static readonly string s_starGlyph = "<color=#FFD700>★</color>";
    private static readonly string s_snowflakeGlyph = "<color=#70E0FF>❄</color>";
    private static readonly string s_linkGlyph = "<color=#C8A2C8>🔗</color>";

    // --- ZDO keys for health initialization, special profile, equipment and stats ---
    private static readonly int s_hpInitKey = "tm_tier_hp_init".GetStableHashCode();
    /// <summary>
    /// Keys are stable hashes of their string names, so every peer gets the same int for the same
    /// name. The string must match exactly what other code writes, or reads here silently return
    /// the defaults.
    /// </summary>
    private static readonly int s_specialProfileKey = "TM_070_SpecialProfile".GetStableHashCode();
    private static readonly int s_eqChestKey = "tm_eq_chest".GetStableHashCode();
    private static readonly int s_statHealthKey = "tm_stat_health".GetStableHashCode();
    
    // New LineageProgression and TamingOverhaul keys for Compact Nordic Hover
    private static readonly int s_levelKey = "tm_level".GetStableHashCode();
    /// <summary>
    /// These progression, command and buff keys are only read in this class. The defaults passed at
    /// each read apply when a key was never written, for example RPG level 1, stance 2 and order 0.
    /// </summary>
    private static readonly int s_xpKey = "tm_xp".GetStableHashCode();
    private static readonly int s_pointsKey = "tm_points".GetStableHashCode();
    private static readonly int s_orderKey = "tm_order".GetStableHashCode();
    private static readonly int s_stanceKey = "tm_stance".GetStableHashCode();
    private static readonly int s_groupKey = "tm_group".GetStableHashCode();
    private static readonly int s_recoverUntilKey = "tm_recover_until".GetStableHashCode();
    private static readonly int s_necroFuryKey = "tm_buff_necro_fury".GetStableHashCode();
    private static readonly int s_spectralVeilKey = "tm_buff_spectral_veil".GetStableHashCode();

    // Cache absolute last signature and level per Character InstanceID to eliminate redundant property invocations
    private static readonly Dictionary<int, int> s_liveStateSignatures = new Dictionary<int, int>();
    /// <summary>
    /// s_liveStateSignatures maps a Unity instance ID to the ComputeLiveStateSignature value last
    /// stored by RefreshCompanionLiveState. This map holds the last game level seen per instance
    /// ID, and CheckCharacterLevelChange empties it whenever it reaches 1024 entries.
    /// </summary>
    private static readonly Dictionary<int, int> s_lastKnownCharacterLevels = new Dictionary<int, int>();
    /// <summary>
    /// RefreshCompanionLiveState sets this for its whole run. While it is true,
    /// EnsureLiveStateSynchronized and RefreshCompanionLiveState return at once, so a call reaching
    /// them from code run during a refresh cannot start a nested refresh of the same or another
    /// creature.
    /// </summary>
    private static bool s_isRefreshing = false;

    // Cache last observed hover element and creature for local player in Player.UpdateHover
    private static int s_lastObservedHoverId = 0;
    /// <summary>
    /// Instance IDs of the hover object and hover creature from the previous
    /// Player_UpdateHover_Postfix run, with 0 recorded when nothing was hovered. A difference in
    /// either one is treated as a hover transition.
    /// </summary>
    private static int s_lastObservedHoverCreatureId = 0;

    // Short-lived caching of hover text to avoid flicker and spam during UpdateHover cycles
    private static int s_cachedTargetCharacterId = 0;
    /// <summary>
    /// One-entry snapshot for GetOrFormatCompactNordicHover: the key values and the text last built
    /// for one character. InvalidateHoverCaches writes the -1, 0 and null values back, and a null
    /// text alone is enough to force the next call to rebuild.
    /// </summary>
    private static int s_cachedTargetZdoSig = 0;
    private static int s_cachedTargetHp = -1;
    private static int s_cachedTargetMaxHp = -1;
    private static int s_cachedTargetStamina = -1;
    private static bool s_cachedTargetAttached = false;
    private static float s_cachedTargetNextRefresh = 0f;
    private static string s_cachedTargetHoverText = null;

    // Internal HUD integrations resolved via reflection into delegates
    private static Func<bool> s_isCommandWheelOpen = null;
    /// <summary>
    /// Each delegate stays null when its type or method is not found in the core assembly, and each
    /// use checks for null first, so a missing core method skips that step instead of failing the
    /// hover.
    /// </summary>
    private static Action<Character> s_invalidateTier = null;
    private static Func<Character, float> s_getHealthMult = null;
    private static Func<Character, float> s_getDamageMult = null;
    private static Func<Character, float> s_getReductionMult = null;
    private static Func<Character, float> s_getSpeedMult = null;
    private static Action<Character> s_applyUndeadVisuals = null;
    private static MethodInfo s_ensureAuraMethod = null;
    private static MethodInfo s_refreshAuraMethod = null;

    // Cache associated FieldInfo references for EnemyHud LOS-independent suppression
    private static FieldInfo s_enemyHudsField = null;
    /// <summary>
    /// Filled lazily on first use in EnemyHud_UpdateHuds_Postfix. s_hudDataGuiField is resolved
    /// from the runtime type of the first HUD entry met and then reused for every entry and every
    /// later call.
    /// </summary>
    private static FieldInfo s_hudDataGuiField = null;

    // Cache FieldInfo references for internal timer cache invalidation
    private static FieldInfo s_lastHoveredIdField = null;
    /// <summary>
    /// Handles to static fields in other core-assembly classes, plus the private Player field
    /// m_hovering. InvalidateHoverCaches writes -1 into the ID fields and 0 into the time fields; a
    /// field that was not found stays null and is skipped.
    /// </summary>
    private static FieldInfo s_nextHoverComputeTimeField = null;
    private static FieldInfo s_lastUntamedHoveredIdField = null;
    private static FieldInfo s_nextUntamedHoverComputeTimeField = null;
    private static FieldInfo s_cachedHoverNameIdField = null;
    private static FieldInfo s_hoverNameCacheExpiryField = null;
    private static FieldInfo s_playerHoveringField = null;

    // External ecosystem delegates
    private static Func<int> s_getCurrentSeason = null;
    /// <summary>
    /// These wrap reflected property getters in lambdas rather than typed delegates, so every call
    /// goes through MethodInfo.Invoke and casts the boxed result; callers invoke them inside try
    /// blocks, so a failing getter only drops its HUD entry.
    /// </summary>
    private static Func<bool> s_getMmoInstalled = null;
    private static Func<int> s_getMmoPlayerLevel = null;
    private static Func<float> s_getMmoDmgBonus = null;
    private static Func<Character, bool> s_externalMountSupports = null;

    /// <summary>
    /// Each patch is attached only when both the target method and this class's handler resolve.
    /// Any exception ends the remaining steps, logs a warning and keeps the patches already
    /// applied; because s_installed is already true, no later call retries the missing ones.
    /// </summary>
    public static void Install(Harmony harmony, Assembly coreAssembly)
    {
        if (s_installed) return;
        s_installed = true;

        try
        {
            // 1. Resolve TameMate internal hooks
            if (coreAssembly != null)
            {
                // Core types are looked up by full name in the given assembly only. Passing null
                // leaves every core delegate and field handle null, while the SoldaVia, game and
                // StarLevelSystem patches further down are still attempted.
                var tierType = coreAssembly.GetType("TameMate.SupremeTierEngine");
                if (tierType != null)
                {
                    // Delegate.CreateDelegate needs a static method with exactly this signature; a
                    // mismatch throws, and the outer catch then ends Install with the later steps
                    // unpatched.
                    var invalidateMethod = AccessTools.Method(tierType, "InvalidateTier", new[] { typeof(Character) });
                    if (invalidateMethod != null) s_invalidateTier = (Action<Character>)Delegate.CreateDelegate(typeof(Action<Character>), invalidateMethod);

                    var healthMultMethod = AccessTools.Method(tierType, "GetTierHealthMultiplier", new[] { typeof(Character) });
                    if (healthMultMethod != null) s_getHealthMult = (Func<Character, float>)Delegate.CreateDelegate(typeof(Func<Character, float>), healthMultMethod);

                    var dmgMultMethod = AccessTools.Method(tierType, "GetTierDamageMultiplier", new[] { typeof(Character) });
                    if (dmgMultMethod != null) s_getDamageMult = (Func<Character, float>)Delegate.CreateDelegate(typeof(Func<Character, float>), dmgMultMethod);

                    var redMultMethod = AccessTools.Method(tierType, "GetTierDamageReduction", new[] { typeof(Character) });
                    if (redMultMethod != null) s_getReductionMult = (Func<Character, float>)Delegate.CreateDelegate(typeof(Func<Character, float>), redMultMethod);

                    var speedMultMethod = AccessTools.Method(tierType, "GetTierSpeedMultiplier", new[] { typeof(Character) });
                    if (speedMultMethod != null) s_getSpeedMult = (Func<Character, float>)Delegate.CreateDelegate(typeof(Func<Character, float>), speedMultMethod);

                    var getBadgeMethod = AccessTools.Method(tierType, "GetTierBadge", new[] { typeof(Character) });
                    var badgePostfix = AccessTools.Method(typeof(CataclysmicHudFormatter), nameof(GetTierBadge_Postfix));
                    if (getBadgeMethod != null && badgePostfix != null)
                    {
                        // Priority 200 is below Harmony's default of 400, and higher priorities
                        // run first, so this postfix runs after default-priority postfixes on
                        // GetTierBadge and its rewritten badge is what callers receive unless a
                        // lower-priority postfix changes it again.
                        harmony.Patch(getBadgeMethod, postfix: new HarmonyMethod(badgePostfix) { priority = 200 });
                    }

                    var getAttrMethod = AccessTools.Method(tierType, "GetTierAttributesSummary", new[] { typeof(Character) });
                    var attrPostfix = AccessTools.Method(typeof(CataclysmicHudFormatter), nameof(GetTierAttributesSummary_Postfix));
                    if (getAttrMethod != null && attrPostfix != null)
                    {
                        // The attributes summary gets the same late priority, so
                        // GetTierAttributesSummary_Postfix can blank or rewrite the text after
                        // default-priority postfixes have run.
                        harmony.Patch(getAttrMethod, postfix: new HarmonyMethod(attrPostfix) { priority = 200 });
                    }
                }

                var undeadSystemType = coreAssembly.GetType("TameMate.UndeadSystem");
                if (undeadSystemType != null)
                {
                    var applyVisualsMethod = AccessTools.Method(undeadSystemType, "ApplyUndeadVisuals", new[] { typeof(Character) });
                    if (applyVisualsMethod != null) s_applyUndeadVisuals = (Action<Character>)Delegate.CreateDelegate(typeof(Action<Character>), applyVisualsMethod);

                    var setUndeadMethod = AccessTools.Method(undeadSystemType, "SetUndead", new[] { typeof(Character), typeof(bool) });
                    // SetUndead, SetTierOverride, NormalizeHealth and AfterTame all share this
                    // postfix. Harmony binds its __0 parameter to the patched method's first
                    // argument, the Character, so the extra bool or int arguments are ignored and
                    // each call ends in a full live-state refresh for tamed non-player creatures.
                    var setUndeadPostfix = AccessTools.Method(typeof(CataclysmicHudFormatter), nameof(OnCompanionStateChanged_Postfix));
                    if (setUndeadMethod != null && setUndeadPostfix != null)
                    {
                        harmony.Patch(setUndeadMethod, postfix: new HarmonyMethod(setUndeadPostfix));
                    }
                }

                var compStateType = coreAssembly.GetType("TameMate.CompanionState");
                if (compStateType != null)
                {
                    var setTierMethod = AccessTools.Method(compStateType, "SetTierOverride", new[] { typeof(Character), typeof(int) });
                    var setTierPostfix = AccessTools.Method(typeof(CataclysmicHudFormatter), nameof(OnCompanionStateChanged_Postfix));
                    if (setTierMethod != null && setTierPostfix != null)
                    {
                        harmony.Patch(setTierMethod, postfix: new HarmonyMethod(setTierPostfix));
                    }
                }

                var auraType = coreAssembly.GetType("TameMate.TierVisualAura");
                if (auraType != null)
                {
                    // Kept as MethodInfo: RefreshCompanionLiveState invokes Ensure statically with
                    // the character and then calls RefreshVisuals on whatever object Ensure
                    // returned, which is why both must resolve for that step to run.
                    s_ensureAuraMethod = AccessTools.Method(auraType, "Ensure", new[] { typeof(Character) });
                    s_refreshAuraMethod = AccessTools.Method(auraType, "RefreshVisuals", Type.EmptyTypes);
                }

                // Resolve Tameable hover timer cache FieldInfos in TameHoverPatch
                var tameHoverType = coreAssembly.GetType("TameMate.TameHoverPatch");
                if (tameHoverType != null)
                {
                    // AccessTools.Field returns null for a missing field, and
                    // InvalidateHoverCaches skips null handles, so a renamed field only leaves
                    // that other class's hover cache uncleared.
                    s_lastHoveredIdField = AccessTools.Field(tameHoverType, "s_lastHoveredId");
                    s_nextHoverComputeTimeField = AccessTools.Field(tameHoverType, "s_nextHoverComputeTime");
                    s_lastUntamedHoveredIdField = AccessTools.Field(tameHoverType, "s_lastUntamedHoveredId");
                    s_nextUntamedHoverComputeTimeField = AccessTools.Field(tameHoverType, "s_nextUntamedHoverComputeTime");
                }

                // Resolve Character hover name cache FieldInfos in ProgressionPatches
                var progType = coreAssembly.GetType("TameMate.ProgressionPatches");
                if (progType != null)
                {
                    s_cachedHoverNameIdField = AccessTools.Field(progType, "s_cachedHoverNameId");
                    s_hoverNameCacheExpiryField = AccessTools.Field(progType, "s_hoverNameCacheExpiry");
                }

                // Resolve Season, MMO, Mount, and Wheel External Ecosystem Bridges
                var seasonType = coreAssembly.GetType("TameMate.SeasonBridge");
                if (seasonType != null)
                {
                    var propSeason = seasonType.GetProperty("CurrentSeason", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (propSeason != null)
                    {
                        // GetGetMethod(true) also returns a non-public getter. The lambda captures
                        // that MethodInfo; if the getter returns another type the cast throws at
                        // call time, and the HUD code calling it catches the exception and leaves
                        // the season entry out.
                        var m = propSeason.GetGetMethod(true);
                        if (m != null) s_getCurrentSeason = () => (int)m.Invoke(null, null);
                    }
                }

                var mmoType = coreAssembly.GetType("TameMate.EpicMMOBridge");
                if (mmoType != null)
                {
                    var p1 = mmoType.GetProperty("IsInstalled", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (p1 != null) { var m = p1.GetGetMethod(true); if (m != null) s_getMmoInstalled = () => (bool)m.Invoke(null, null); }

                    var p2 = mmoType.GetProperty("PlayerLevel", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (p2 != null) { var m = p2.GetGetMethod(true); if (m != null) s_getMmoPlayerLevel = () => (int)m.Invoke(null, null); }

                    var p3 = mmoType.GetProperty("CompanionPhysicalDamageBonus", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    // The damage bonus is read as a fraction and later shown as a rounded
                    // percentage, for example 0.12 as +12%.
                    if (p3 != null) { var m = p3.GetGetMethod(true); if (m != null) s_getMmoDmgBonus = () => (float)m.Invoke(null, null); }
                }

                var mountType = coreAssembly.GetType("TameMate.ExternalMountBridge");
                if (mountType != null)
                {
                    // Supports is consulted only by FormatCompactNordicHover, and only when the
                    // companion has neither a saddle nor a saddle item.
                    var supportsMethod = AccessTools.Method(mountType, "Supports", new[] { typeof(Character) });
                    if (supportsMethod != null) s_externalMountSupports = (Func<Character, bool>)Delegate.CreateDelegate(typeof(Func<Character, bool>), supportsMethod);
                }

                var wheelType = coreAssembly.GetType("TameMate.CommandWheel");
                if (wheelType != null)
                {
                    var isOpenProp = wheelType.GetProperty("IsOpen", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (isOpenProp != null)
                    {
                        var getIsOpen = isOpenProp.GetGetMethod(true);
                        // All three hover-text postfixes check this first and blank the hover text
                        // while the wheel is open.
                        if (getIsOpen != null) s_isCommandWheelOpen = () => (bool)getIsOpen.Invoke(null, null);
                    }
                }
            }

            // 2. RPG and Alphas (SoldaVia)
            var rpgType = AccessTools.TypeByName("TameMate.SoldaVia.SpecialTiers");
            // AccessTools.TypeByName searches every loaded assembly, so this step does not depend
            // on coreAssembly and is just skipped when the type is absent.
            if (rpgType != null)
            {
                var normMethod = AccessTools.Method(rpgType, "NormalizeHealth", new[] { typeof(Character) });
                var normPostfix = AccessTools.Method(typeof(CataclysmicHudFormatter), nameof(OnCompanionStateChanged_Postfix));
                if (normMethod != null && normPostfix != null)
                {
                    harmony.Patch(normMethod, postfix: new HarmonyMethod(normPostfix));
                }
                // AfterTame reuses the same postfix handler; that handler reads only the first
                // argument, so the extra bool parameter does not affect it.
                var afterTameMethod = AccessTools.Method(rpgType, "AfterTame", new[] { typeof(Character), typeof(bool) });
                if (afterTameMethod != null && normPostfix != null)
                {
                    harmony.Patch(afterTameMethod, postfix: new HarmonyMethod(normPostfix));
                }
            }

            // 3. Patch Character.GetHoverName (centralized) for wild/undead/cataclysmic level tracking & hover tags
            var charHoverNameMethod = AccessTools.Method(typeof(Character), "GetHoverName");
            var charHoverNamePostfix = AccessTools.Method(typeof(CataclysmicHudFormatter), nameof(GetHoverNamePostfix));
            if (charHoverNameMethod != null && charHoverNamePostfix != null)
            {
                // Priority 200 lets default-priority GetHoverName postfixes run first; this one
                // then strips the leading color and bracket tags they added whenever it has its
                // own tag to put in front.
                harmony.Patch(charHoverNameMethod, postfix: new HarmonyMethod(charHoverNamePostfix) { priority = 200 });
            }

            // 3b. Synchronize live companion state (or track wild level changes) before Tameable hover text is built.
            var tameableHoverText = AccessTools.Method(typeof(Tameable), nameof(Tameable.GetHoverText));
            var tameableHoverPrefix = AccessTools.Method(typeof(CataclysmicHudFormatter), nameof(Tameable_GetHoverText_Prefix));
            if (tameableHoverText != null && tameableHoverPrefix != null)
            {
                // Each hover-text method gets a priority-600 prefix, run before default-priority
                // prefixes, that syncs state before the text is built. A priority-0 postfix, run
                // after higher-priority postfixes, then replaces the text and still sees the lines
                // those other postfixes appended.
                harmony.Patch(tameableHoverText,
                    prefix: new HarmonyMethod(tameableHoverPrefix) { priority = 600 });
            }

            // 3c. Replace Tameable and Character hover text with the compact companion HUD.
            var tameableHoverTextPostfix = AccessTools.Method(typeof(CataclysmicHudFormatter), nameof(Tameable_GetHoverText_Postfix));
            if (tameableHoverText != null && tameableHoverTextPostfix != null)
            {
                harmony.Patch(tameableHoverText, postfix: new HarmonyMethod(tameableHoverTextPostfix) { priority = 0 });
            }
            var charHoverText = AccessTools.Method(typeof(Character), nameof(Character.GetHoverText));
            var charHoverPrefix = AccessTools.Method(typeof(CataclysmicHudFormatter), nameof(Character_GetHoverText_Prefix));
            if (charHoverText != null && charHoverPrefix != null)
            {
                harmony.Patch(charHoverText,
                    prefix: new HarmonyMethod(charHoverPrefix) { priority = 600 });
            }

            var charHoverTextPostfix = AccessTools.Method(typeof(CataclysmicHudFormatter), nameof(Character_GetHoverText_Postfix));
            if (charHoverText != null && charHoverTextPostfix != null)
            {
                harmony.Patch(charHoverText, postfix: new HarmonyMethod(charHoverTextPostfix) { priority = 0 });
            }

            // 4. Track hover-object and hover-creature changes in Player.UpdateHover to invalidate caches and disambiguate overlapping mounts
            var playerUpdateHoverMethod = AccessTools.Method(typeof(Player), "UpdateHover");
            var playerUpdateHoverPostfix = AccessTools.Method(typeof(CataclysmicHudFormatter), nameof(Player_UpdateHover_Postfix));
            if (playerUpdateHoverMethod != null && playerUpdateHoverPostfix != null)
            {
                // Priority 0 places this after higher-priority UpdateHover postfixes, so the hover
                // object it may overwrite is the one left after their changes.
                harmony.Patch(playerUpdateHoverMethod, postfix: new HarmonyMethod(playerUpdateHoverPostfix) { priority = 0 });
            }

            // 5. Replace saddle hover text with the compact companion HUD
            var sadleHoverMethod = AccessTools.Method(typeof(Sadle), "GetHoverText");
            var sadleHoverPostfix = AccessTools.Method(typeof(CataclysmicHudFormatter), nameof(Sadle_GetHoverText_Postfix));
            if (sadleHoverMethod != null && sadleHoverPostfix != null)
            {
                // Sadle is the game's saddle class; patching its hover text makes aiming at a
                // saddle show the same compact HUD as aiming at the creature.
                harmony.Patch(sadleHoverMethod, postfix: new HarmonyMethod(sadleHoverPostfix) { priority = 0 });
            }

            // 6. LOS-Independent Vanilla HealthBar (EnemyHud) Suppression via private field reflection
            var enemyHudType = typeof(EnemyHud);
            // The three-argument overload is requested explicitly; when the game's signature
            // differs the lookup yields null and this step is skipped.
            var updateHudsMethod = AccessTools.Method(enemyHudType, "UpdateHuds", new[] { typeof(Player), typeof(Sadle), typeof(float) });
            var updateHudsPostfix = AccessTools.Method(typeof(CataclysmicHudFormatter), nameof(EnemyHud_UpdateHuds_Postfix));
            if (updateHudsMethod != null && updateHudsPostfix != null)
            {
                harmony.Patch(updateHudsMethod, postfix: new HarmonyMethod(updateHudsPostfix) { priority = 0 });
            }

            // 7. Instant SetLevel Hook for real-time hover tag updates (e.g. milk consumption level up)
            var setLevelMethod = AccessTools.Method(typeof(Character), nameof(Character.SetLevel), new[] { typeof(int) });
            // The SetLevel postfix records the requested level and invalidates tier and hover
            // caches immediately, rather than waiting for the next hover to notice the level
            // change.
            var setLevelPostfix = AccessTools.Method(typeof(CataclysmicHudFormatter), nameof(Character_SetLevel_Postfix));
            if (setLevelMethod != null && setLevelPostfix != null)
            {
                harmony.Patch(setLevelMethod, postfix: new HarmonyMethod(setLevelPostfix));
            }

            // 8. Live MaxHealth Refresh Hook for AI Iterative Health Scaling
            var setMaxHealthMethod = AccessTools.Method(typeof(Character), "SetupMaxHealth", Type.EmptyTypes);
            // The SetupMaxHealth postfix only invalidates when the level differs from the recorded
            // one, so repeated health setup at an unchanged level costs just a dictionary lookup.
            var setMaxHealthPostfix = AccessTools.Method(typeof(CataclysmicHudFormatter), nameof(Character_SetupMaxHealth_Postfix));
            if (setMaxHealthMethod != null && setMaxHealthPostfix != null)
            {
                harmony.Patch(setMaxHealthMethod, postfix: new HarmonyMethod(setMaxHealthPostfix));
            }

            // 9. StarLevelSystem automatic encounter level scaling synchronizations
            var slsHudType = AccessTools.TypeByName("StarLevelSystem.modules.UI.UIHudControl");
            // StarLevelSystem types resolve only when that mod is loaded. Both of its hooks record
            // the creature's current level and invalidate its tier and the shared hover caches.
            if (slsHudType != null)
            {
                var invalidateMethod = AccessTools.Method(slsHudType, "InvalidateCacheEntry", new[] { typeof(Character) });
                var invalidatePostfix = AccessTools.Method(typeof(CataclysmicHudFormatter), nameof(Sls_InvalidateCacheEntry_Postfix));
                if (invalidateMethod != null && invalidatePostfix != null)
                {
                    harmony.Patch(invalidateMethod, postfix: new HarmonyMethod(invalidatePostfix));
                }
            }

            var slsSetupType = AccessTools.TypeByName("StarLevelSystem.modules.CreatureSetup.CreatureSetupControl");
            if (slsSetupType != null)
            {
                var setupMethod = AccessTools.Method(slsSetupType, "RunCharacterSetup");
                var setupPostfix = AccessTools.Method(typeof(CataclysmicHudFormatter), nameof(Sls_RunCharacterSetup_Postfix));
                if (setupMethod != null && setupPostfix != null)
                {
                    harmony.Patch(setupMethod, postfix: new HarmonyMethod(setupPostfix));
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[TameMate Lineages] CataclysmicHudFormatter.Install warning: " + ex.Message);
        }
    }

    /// <summary>
    /// preserveHealthFraction true keeps the companion's health percentage across any max-health
    /// change made by the refresh. Players, wild creatures and null arguments are ignored.
    /// </summary>
    public static void OnCompanionStateChanged_Postfix(Character __0)
    {
        if (__0 == null || __0.IsPlayer() || !__0.IsTamed())
            return;
        RefreshCompanionLiveState(__0, preserveHealthFraction: true);
    }

    /// <summary>
    /// Runs before the hover text is built so that text, and any max-health change, come from fresh
    /// state: tamed creatures get the signature check, wild ones only the level-change check.
    /// Players and dead creatures are left alone.
    /// </summary>
    [HarmonyPriority(600)]
    public static void Character_GetHoverText_Prefix(Character __instance)
    {
        if (__instance == null || __instance.IsPlayer() || __instance.IsDead())
            return;
        if (__instance.IsTamed())
        {
            EnsureLiveStateSynchronized(__instance);
        }
        else
        {
            CheckCharacterLevelChange(__instance);
        }
    }

    /// <summary>
    /// The Character is looked up on the Tameable's own object first and then up the hierarchy,
    /// followed by the same tamed or wild split as the Character prefix.
    /// </summary>
    [HarmonyPriority(600)]
    public static void Tameable_GetHoverText_Prefix(Tameable __instance)
    {
        if (__instance == null)
            return;
        var c = __instance.GetComponent<Character>();
        if (c == null)
            c = __instance.GetComponentInParent<Character>();
        if (c != null && !c.IsPlayer() && !c.IsDead())
        {
            if (c.IsTamed())
            {
                EnsureLiveStateSynchronized(c);
            }
            else
            {
                CheckCharacterLevelChange(c);
            }
        }
    }

    /// <summary>
    /// Drops the tier cached by the core engine for this creature, ignoring any error it throws,
    /// then resets all hover caches. The reset is global, so the next hover of any creature also
    /// recomputes.
    /// </summary>
    public static void InvalidateCreatureTierAndPresentation(Character c)
    {
        if (c == null) return;
        if (s_invalidateTier != null)
        {
            try { s_invalidateTier.Invoke(c); } catch {}
        }
        InvalidateHoverCaches();
    }

    /// <summary>
    /// The first sighting of an instance only records its level without invalidating anything;
    /// later calls invalidate when the level differs. Example: first seen at level 1, then GetLevel
    /// returns 3, so the entry becomes 3 and tier plus hover caches are dropped once; another call
    /// at 3 does nothing.
    /// </summary>
    public static void CheckCharacterLevelChange(Character c)
    {
        if (c == null || c.IsPlayer() || c.IsDead()) return;
        int instanceId = c.GetInstanceID();
        int currentLevel = c.GetLevel();
        if (s_lastKnownCharacterLevels.TryGetValue(instanceId, out int lastLevel))
        {
            if (lastLevel != currentLevel)
            {
                s_lastKnownCharacterLevels[instanceId] = currentLevel;
                InvalidateCreatureTierAndPresentation(c);
            }
        }
        else
        {
            // Once 1024 instance IDs are stored the whole map is emptied before adding, which
            // bounds its size. Creatures dropped this way count as first sightings again, so their
            // next level check records without invalidating.
            if (s_lastKnownCharacterLevels.Count >= 1024) s_lastKnownCharacterLevels.Clear();
            s_lastKnownCharacterLevels[instanceId] = currentLevel;
        }
    }

    /// <summary>
    /// Unlike CheckCharacterLevelChange, this writes the level and invalidates unconditionally,
    /// even when the level is unchanged or the creature is dead.
    /// </summary>
    public static void Sls_InvalidateCacheEntry_Postfix(Character chara)
    {
        if (chara == null || chara.IsPlayer()) return;
        int instanceId = chara.GetInstanceID();
        int currentLevel = chara.GetLevel();
        s_lastKnownCharacterLevels[instanceId] = currentLevel;
        InvalidateCreatureTierAndPresentation(chara);
    }

    public static void Sls_RunCharacterSetup_Postfix(Character __instance)
    {
        if (__instance == null || __instance.IsPlayer()) return;
        int instanceId = __instance.GetInstanceID();
        int currentLevel = __instance.GetLevel();
        s_lastKnownCharacterLevels[instanceId] = currentLevel;
        InvalidateCreatureTierAndPresentation(__instance);
    }

    /// <summary>
    /// Stores the level argument passed to SetLevel rather than reading GetLevel, then invalidates,
    /// so a later CheckCharacterLevelChange at that level sees no change and does not invalidate
    /// again.
    /// </summary>
    public static void Character_SetLevel_Postfix(Character __instance, int level)
    {
        if (__instance == null || __instance.IsPlayer()) return;
        int instanceId = __instance.GetInstanceID();
        s_lastKnownCharacterLevels[instanceId] = level;
        InvalidateCreatureTierAndPresentation(__instance);
    }

    public static void Character_SetupMaxHealth_Postfix(Character __instance)
    {
        if (__instance == null || __instance.IsPlayer()) return;
        int instanceId = __instance.GetInstanceID();
        int currentLevel = __instance.GetLevel();
        // A missing entry counts as a change here, unlike in CheckCharacterLevelChange, so the
        // first health setup of a creature also invalidates its tier and the hover caches.
        if (!s_lastKnownCharacterLevels.TryGetValue(instanceId, out int lastLevel) || lastLevel != currentLevel)
        {
            s_lastKnownCharacterLevels[instanceId] = currentLevel;
            InvalidateCreatureTierAndPresentation(__instance);
        }
    }

    /// <summary>
    /// Cheap per-hover check. It refreshes when the stored signature differs or is missing; with
    /// the signature unchanged, it still compares the current max health with the expected value
    /// and refreshes when max health has fallen clearly below it.
    /// </summary>
    public static void EnsureLiveStateSynchronized(Character c)
    {
        if (s_isRefreshing || c == null || c.IsPlayer() || c.IsDead() || !c.IsTamed()) return;
        ZNetView nv = c.GetComponent<ZNetView>();
        // Without a valid network view and ZDO there is nothing to hash, so such creatures are
        // skipped entirely.
        if (nv == null || !nv.IsValid()) return;
        ZDO zdo = nv.GetZDO();
        if (zdo == null) return;

        int instanceId = c.GetInstanceID();
        int sig = ComputeLiveStateSignature(c, zdo);

        // A missing entry counts as changed, so the first check of each companion instance in a
        // session always runs a full refresh.
        if (!s_liveStateSignatures.TryGetValue(instanceId, out int lastSig) || lastSig != sig)
        {
            RefreshCompanionLiveState(c, preserveHealthFraction: true);
            return;
        }

        if (c.IsTamed() && s_getHealthMult != null)
        {
            float healthMult = s_getHealthMult.Invoke(c);
            // The expected health uses the same inputs as the refresh would: the saved health
            // bonus with negative values floored at 0, and the SoldaVia flag taken from a non-zero
            // mutated key.
            int savedHpBonus = Mathf.Max(0, zdo.GetInt(s_statHealthKey, 0));
            bool isSoldaViaCompanion = (zdo.GetInt(PriorityFixesIntegration.MutatedHash, 0) != 0);
            PriorityFixesIntegration.ComputeIdempotentCompanionHealth(c.GetMaxHealthBase(), c.GetLevel(), healthMult, isSoldaViaCompanion, savedHpBonus, out float expectedMax, out float expectedNext);
            // The 1.5 slack absorbs small differences: with expectedNext 300, a max of 298
            // triggers a refresh (299.5 < 300) but 298.6 does not (300.1).
            if (c.GetMaxHealth() + 1.5f < expectedNext)
            {
                RefreshCompanionLiveState(c, preserveHealthFraction: true);
            }
        }
    }

    /// <summary>
    /// Folds the ZDO values for saved tier, override, natural tier, biome, mutation, cataclysmic
    /// and undead flags, health bonus, event and chest, plus tamed state and game level, into one
    /// int with the multiply-by-31 scheme. unchecked lets it wrap instead of throwing. Two
    /// different states can collide, and a collision hides that change until another value moves.
    /// </summary>
    private static int ComputeLiveStateSignature(Character c, ZDO zdo)
    {
        unchecked
        {
            int hash = 17;
            hash = (hash * 31) + zdo.GetInt(CataclysmicStateReader.SavedTierKey, 0);
            hash = (hash * 31) + zdo.GetInt(CataclysmicStateReader.TierOverrideKey, 0);
            hash = (hash * 31) + zdo.GetInt(PriorityFixesIntegration.NaturalTierHash, 0);
            hash = (hash * 31) + zdo.GetInt(PriorityFixesIntegration.OriginBiomeHash, 0);
            hash = (hash * 31) + zdo.GetInt(PriorityFixesIntegration.MutatedHash, 0);
            hash = (hash * 31) + zdo.GetInt(CataclysmicStateReader.IsCataclysmicKey, 0);
            hash = (hash * 31) + zdo.GetInt(CataclysmicStateReader.IsUndeadKey, 0);
            hash = (hash * 31) + (c.IsTamed() ? 1 : 0);
            hash = (hash * 31) + c.GetLevel();
            hash = (hash * 31) + zdo.GetInt(s_statHealthKey, 0);
            string storedEvent = zdo.GetString(CataclysmicStateReader.SavedEventKey, "");
            // String hashes here come from string.GetHashCode and are only compared within the
            // running process, in the in-memory signature map and hover snapshot, so they need not
            // stay the same across sessions.
            hash = (hash * 31) + (storedEvent != null ? storedEvent.GetHashCode() : 0);
            string chestPath = zdo.GetString(s_eqChestKey, "");
            hash = (hash * 31) + (chestPath != null ? chestPath.GetHashCode() : 0);
            return hash;
        }
    }

    /// <summary>
    /// Full resync in a fixed order: drop the cached tier, recompute and apply max health on the
    /// ZDO owner, reapply undead visuals and the aura, then store the new signature. The tier is
    /// invalidated first so that step 2 reads the health multiplier after this creature's cached
    /// tier was dropped.
    /// </summary>
    public static void RefreshCompanionLiveState(Character c, bool preserveHealthFraction = true)
    {
        if (s_isRefreshing || c == null || c.IsPlayer() || c.IsDead() || !c.IsTamed()) return;
        ZNetView nv = c.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid()) return;
        ZDO zdo = nv.GetZDO();
        if (zdo == null) return;

        int instanceId = c.GetInstanceID();
        // Whether a signature was already stored decides isFirstEnter below: on the first refresh
        // of an instance in this session, a larger stored max health can be left untouched.
        bool hasCached = s_liveStateSignatures.ContainsKey(instanceId);

        // Set before any work and cleared in finally, so an exception part-way still releases the
        // guard for the next call.
        s_isRefreshing = true;
        try
        {
            // 1. Re-evaluate tier
            if (s_invalidateTier != null)
            {
                s_invalidateTier.Invoke(c);
            }

            // Hover caches are cleared both before the health change and after the final signature
            // store.
            InvalidateHoverCaches();

            // 2. Recalculate MaxHealth & fix stale vanilla HealthBar ratios
            if (s_getHealthMult != null && !c.IsBoss())
            {
                float oldMaxHealth = Mathf.Max(1f, c.GetMaxHealth());
                float oldHealth = c.GetHealth();
                // Example: 150 of 200 health gives healthFrac 0.75. With preserveHealthFraction
                // false the fraction is 1, and the companion ends at full health if max health is
                // rewritten. oldMaxHealth is floored at 1 so the division never uses zero.
                float healthFrac = preserveHealthFraction ? Mathf.Clamp01(oldHealth / oldMaxHealth) : 1f;

                // A living creature at 0.01 health or less is treated as full, so a rewrite sets
                // it to the new max instead of keeping it near zero.
                if (oldHealth <= 0.01f && !c.IsDead())
                {
                    healthFrac = 1f;
                }

                float healthMult = s_getHealthMult.Invoke(c);
                bool isSoldaViaCompanion = (zdo.GetInt(PriorityFixesIntegration.MutatedHash, 0) != 0);
                // Apply if the tier raises health, or if it is an SoldaVia companion
                if (healthMult > 1.001f || isSoldaViaCompanion)
                {
                    int savedHpBonus = c.IsTamed() ? Mathf.Max(0, zdo.GetInt(s_statHealthKey, 0)) : 0;
                    PriorityFixesIntegration.ComputeIdempotentCompanionHealth(c.GetMaxHealthBase(), c.GetLevel(), healthMult, isSoldaViaCompanion, savedHpBonus, out float expectedMax, out float expectedNext);

                    // Only the ZDO owner writes max health and the profile keys; on other peers
                    // the refresh still reapplies visuals and stores the signature.
                    if (nv.IsOwner())
                    {
                        bool wasInit = zdo.GetInt(s_hpInitKey, 0) == 1;

                        // SpecialProfile signature:
                        // 10000 + isTamed (+100) + effBaseTier (+0..9) + undeadFlag (+1000)
                        int effBaseTier = CataclysmicStateReader.GetEffectiveBaseTier(zdo);
                        bool isUnd = CataclysmicStateReader.IsUndead(zdo);
                        // Example: a tamed undead at base tier 3 gives 10000 + 100 + 3 + 1000 =
                        // 11103; a tamed non-undead at tier 9 gives 10109; every other case writes
                        // 0.
                        int specialSig = (isUnd || effBaseTier == 9)
                            ? (10000 + (c.IsTamed() ? 100 : 0) + effBaseTier + (isUnd ? 1000 : 0))
                            : 0;

                        // wasInit was read before this write, so it tells whether the key was
                        // already 1 before this refresh.
                        zdo.Set(s_hpInitKey, 1);
                        zdo.Set(s_specialProfileKey, specialSig);

                        bool isFirstEnter = !hasCached;
                        // The update is skipped only on the first refresh of this instance when
                        // the ZDO was already initialised and the current max exceeds expectedNext
                        // by more than 0.5, leaving a higher max such as 320 against 300 as it is.
                        // Otherwise max health is rewritten when it differs from expectedNext by
                        // more than 0.5, or always when preserveHealthFraction is false.
                        bool preserveFraction = wasInit != false && preserveHealthFraction != false && oldMaxHealth > expectedNext + 0.5f;

                        if (!isFirstEnter || !preserveFraction)
                        {
                            if (Mathf.Abs(oldMaxHealth - expectedNext) > 0.5f || !preserveHealthFraction)
                            {
                                // SetMaxHealth receives expectedMax while the comparisons above
                                // use expectedNext. The max is read back afterwards so health
                                // scales against the stored value: a new max of 400 with
                                // healthFrac 0.75 gives 300 health, clamped to 1..400.
                                c.SetMaxHealth(expectedMax);
                                float newMax = Mathf.Max(1f, c.GetMaxHealth());
                                float targetHealth = preserveHealthFraction ? Mathf.Clamp(newMax * healthFrac, 1f, newMax) : newMax;
                                c.SetHealth(targetHealth);
                            }
                        }
                    }
                }
            }

            // 3. Apply visual mutations
            if (s_applyUndeadVisuals != null)
            {
                // Errors from visuals and the aura are swallowed so that a failing visual step
                // cannot prevent the signature from being stored.
                try { s_applyUndeadVisuals.Invoke(c); } catch { }
            }

            // 4. Unify TierVisualAura
            if (s_ensureAuraMethod != null && s_refreshAuraMethod != null)
            {
                try
                {
                    // Ensure is invoked as a static method with the character; RefreshVisuals is
                    // then called as an instance method on the object it returned, and a null
                    // return skips it.
                    object mk = s_ensureAuraMethod.Invoke(null, new object[] { c });
                    if (mk != null)
                    {
                        s_refreshAuraMethod.Invoke(mk, null);
                    }
                }
                catch { }
            }

            // 5. Update dirty-signature cache
            s_liveStateSignatures[c.GetInstanceID()] = ComputeLiveStateSignature(c, zdo);
            // The signature just stored is computed after all writes, so the next
            // EnsureLiveStateSynchronized sees a match and does not refresh again. If an exception
            // occurred earlier it is never stored, and the next hover tries the refresh again.
            InvalidateHoverCaches();
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[TameMate Lineages] RefreshCompanionLiveState warning: " + ex.Message);
        }
        finally
        {
            s_isRefreshing = false;
        }
    }

    /// <summary>
    /// Resets every hover cache at once: the other classes' static hover IDs and timers through
    /// reflection, and this class's compact HUD snapshot. Because it is global, invalidating for
    /// one creature also forces a rebuild for whatever is hovered next; reflection errors are
    /// swallowed.
    /// </summary>
    public static void InvalidateHoverCaches()
    {
        try
        {
            if (s_lastHoveredIdField != null) s_lastHoveredIdField.SetValue(null, -1);
            if (s_nextHoverComputeTimeField != null) s_nextHoverComputeTimeField.SetValue(null, 0f);
            if (s_lastUntamedHoveredIdField != null) s_lastUntamedHoveredIdField.SetValue(null, -1);
            if (s_nextUntamedHoverComputeTimeField != null) s_nextUntamedHoverComputeTimeField.SetValue(null, 0f);
            if (s_cachedHoverNameIdField != null) s_cachedHoverNameIdField.SetValue(null, -1);
            if (s_hoverNameCacheExpiryField != null) s_hoverNameCacheExpiryField.SetValue(null, 0f);

            s_cachedTargetCharacterId = 0;
            s_cachedTargetZdoSig = 0;
            s_cachedTargetHp = -1;
            s_cachedTargetMaxHp = -1;
            s_cachedTargetStamina = -1;
            s_cachedTargetAttached = false;
            s_cachedTargetNextRefresh = 0f;
            s_cachedTargetHoverText = null;
        }
        catch {}
    }

    /// <summary>
    /// Tamed creatures get a rewritten badge only when their ZDO classifies as
    /// DecoupledCataclysmic; other tamed companions keep the core badge. Wild creatures get a
    /// cataclysmic badge while an active wild cataclysm applies to them. [Undead] is placed in
    /// front when the undead flag is set.
    /// </summary>
    [HarmonyPriority(200)]
    public static void GetTierBadge_Postfix(Character c, ref string __result)
    {
        if (c == null || c.IsPlayer()) return;

        if (c.IsTamed())
        {
            // Syncing first means the classification below reads state already refreshed during
            // this hover.
            EnsureLiveStateSynchronized(c);

            ZNetView netView = c.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid()) return;
            ZDO zdo = netView.GetZDO();
            if (zdo == null) return;

            CataclysmicClassification classification = CataclysmicStateReader.Classify(zdo);
            if (classification == CataclysmicClassification.DecoupledCataclysmic)
            {
                int baseTier = CataclysmicStateReader.GetEffectiveBaseTier(zdo);
                bool undeadFlag = CataclysmicStateReader.IsUndead(zdo);
                string evtName = zdo.GetString(CataclysmicStateReader.SavedEventKey, "");
                string eventDisplay = GetEventDisplayName(evtName);
                string tierTag = GetTierTag(baseTier);

                // An event mapped to Elemental gives the plain [Cataclysmic] label; any other
                // gives a named one, for example MeteorShower becomes [Cataclysmic - Igneous] in
                // English and [Cataclísmico - Ígneo] otherwise.
                string eventDisplayName = (string.IsNullOrEmpty(eventDisplay) || eventDisplay == "Elemental")
                    ? (ModLanguage.IsEnglish ? "<color=#FF3300>[Cataclysmic]</color>" : "<color=#FF3300>[Cataclísmico]</color>")
                    : (ModLanguage.IsEnglish ? $"<color=#FF3300>[Cataclysmic - {eventDisplay}]</color>" : $"<color=#FF3300>[Cataclísmico - {eventDisplay}]</color>");
                __result = undeadFlag
                    ? $"<color=#44FF77>[Undead]</color> {eventDisplayName} {tierTag}"
                    : $"{eventDisplayName} {tierTag}";
                return;
            }
        }
        else if (CataclysmicStateReader.IsActiveWildCataclysm(c))
        {
            // Wild creature in an active cataclysm: build the Cataclysmic tag
            ZNetView netView = c.GetComponent<ZNetView>();
            ZDO zdo = (netView != null && netView.IsValid()) ? netView.GetZDO() : null;
            if (zdo == null) return;

            int baseTier = CataclysmicStateReader.GetEffectiveBaseTier(zdo);
            // The tier falls back from the effective base tier to the natural tier key and finally
            // to 1, so the tag is never built from a zero tier.
            if (baseTier <= 0)
            {
                baseTier = zdo.GetInt(PriorityFixesIntegration.NaturalTierHash, 0);
            }
            if (baseTier <= 0)
            {
                baseTier = 1; // Fallback floor
            }

            bool undeadFlag = CataclysmicStateReader.IsUndead(zdo);
            string evtName = "";
            // For wild creatures the event name comes from the live cataclysm, not the saved ZDO
            // key: the state reader's function is tried first, then the runtime binding when the
            // first gave nothing or threw.
            if (CataclysmicStateReader.ActiveCataclysmEventFunc != null)
            {
                try { evtName = CataclysmicStateReader.ActiveCataclysmEventFunc.Invoke(); } catch { }
            }
            if (string.IsNullOrEmpty(evtName) && PriorityFixesIntegration.RuntimeBindings.GetActiveCataclysmEventFunc != null)
            {
                try { evtName = PriorityFixesIntegration.RuntimeBindings.GetActiveCataclysmEventFunc.Invoke(); } catch { }
            }

            string eventDisplay = GetEventDisplayName(evtName);
            string tierTag = GetTierTag(baseTier);
            string eventDisplayName = (string.IsNullOrEmpty(eventDisplay) || eventDisplay == "Elemental")
                ? (ModLanguage.IsEnglish ? "<color=#FF3300>[Cataclysmic]</color>" : "<color=#FF3300>[Cataclísmico]</color>")
                : (ModLanguage.IsEnglish ? $"<color=#FF3300>[Cataclysmic - {eventDisplay}]</color>" : $"<color=#FF3300>[Cataclísmico - {eventDisplay}]</color>");

            __result = undeadFlag
                ? $"<color=#44FF77>[Undead]</color> {eventDisplayName} {tierTag}"
                : $"{eventDisplayName} {tierTag}";
        }
    }

    /// <summary>
    /// Tamed creatures get an empty summary. Wild creatures keep the core text unless they are
    /// undead, decoupled cataclysmic or one of the two legacy classes, in which case a one-line
    /// list of tier multipliers and damage reduction replaces it. Bosses and players are untouched.
    /// </summary>
    [HarmonyPriority(200)]
    public static void GetTierAttributesSummary_Postfix(Character c, ref string __result)
    {
        if (c == null || c.IsPlayer() || c.IsBoss()) return;

        if (c.IsTamed())
        {
            __result = "";
            return;
        }

        ZNetView nv = c.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid()) return;
        ZDO zdo = nv.GetZDO();
        if (zdo == null) return;

        CataclysmicClassification classification = CataclysmicStateReader.Classify(zdo);
        bool isUndead = CataclysmicStateReader.IsUndead(zdo);
        bool isCataclysmic = CataclysmicStateReader.IsCataclysmic(zdo);
        if (classification != CataclysmicClassification.DecoupledCataclysmic &&
            !isUndead &&
            classification != CataclysmicClassification.LegacyAmbiguous &&
            classification != CataclysmicClassification.LegacyAmbiguousUndead)
        {
            return;
        }

        // All three multiplier delegates must be bound; if any failed to resolve, the core text
        // stays.
        if (s_getHealthMult == null || s_getDamageMult == null || s_getSpeedMult == null) return;

        int baseTier = CataclysmicStateReader.GetEffectiveBaseTier(zdo);
        float healthMult = s_getHealthMult.Invoke(c);
        float damageMult = s_getDamageMult.Invoke(c);
        float speedMult = s_getSpeedMult.Invoke(c);
        float dr = CataclysmicCombatPipeline.ComputeEffectiveDamageReduction(
            baseTier, isCataclysmic, isUndead, c.IsTamed());
        // Reduction is a fraction turned into a whole percentage, for example 0.437 is shown as
        // 44%.
        int drPercent = Mathf.RoundToInt(dr * 100f);
        string drStr = drPercent + "%";

        // Show the P-05 reduction cap for tamed undead companions
        if (isUndead && c.IsTamed())
        {
            bool hasSaddle = !string.IsNullOrEmpty(zdo.GetString(s_eqChestKey, ""));
            int capPercent = hasSaddle ? 80 : 75;

            if (drPercent > capPercent)
            {
                drStr = $"{drPercent}% (Tope P-05: {capPercent}%)";
            }
        }

        string groupTag = c.IsTamed() ? (ModLanguage.IsEnglish ? "Companion" : "Compañero") : (ModLanguage.IsEnglish ? "Wild" : "Salvaje");
        if (isUndead) groupTag += ModLanguage.IsEnglish ? " Undead" : " No-muerto";
        if (classification == CataclysmicClassification.DecoupledCataclysmic) groupTag += ModLanguage.IsEnglish ? " Cataclysmic" : " Cataclísmico";

        string cataBonusStr = "";
        if (classification == CataclysmicClassification.DecoupledCataclysmic)
        {
            string evt = zdo.GetString(CataclysmicStateReader.SavedEventKey, "");
            bool isAurora = string.Equals(evt, "MagicalAurora", StringComparison.OrdinalIgnoreCase);
            // The extra elemental damage shown is 10% for the MagicalAurora event, compared
            // ignoring case, otherwise 15% for undead and 20% for everything else.
            int extraDmg = isAurora ? 10 : (isUndead ? 15 : 20);
            cataBonusStr = $" (+{extraDmg}% elem.)";
        }

        // Multipliers print with two decimals, for example a health multiplier of 1.5 appears as
        // x1.50.
        __result = ModLanguage.IsEnglish
            ? $"{groupTag}: health x{healthMult:0.00}, damage x{damageMult:0.00}{cataBonusStr}, reduction {drStr}, speed x{speedMult:0.00} (tier modifiers)."
            : $"{groupTag}: vida x{healthMult:0.00}, daño x{damageMult:0.00}{cataBonusStr}, reducción {drStr}, velocidad x{speedMult:0.00} (modificadores del tier).";
    }

    /// <summary>
    /// Wild creatures get a level check and a cataclysmic or undead prefix. Tamed ones are synced
    /// first so the tag reflects current ZDO state, then prefixed according to their
    /// classification; without a valid ZDO a tamed name is left unchanged.
    /// </summary>
    [HarmonyPriority(200)]
    public static void GetHoverNamePostfix(Character __instance, ref string __result)
    {
        if (__instance == null || __instance.IsPlayer()) return;
        if (!__instance.IsTamed())
        {
            CheckCharacterLevelChange(__instance);
            __result = FormatWildHoverTag(__instance, __result);
            return;
        }

        // Live sync state for companions
        EnsureLiveStateSynchronized(__instance);

        ZNetView nv = __instance.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid()) return;
        ZDO zdo = nv.GetZDO();
        if (zdo == null) return;

        __result = FormatCompanionHoverTag(zdo, __result);
    }

    /// <summary>
    /// Returns the name unchanged unless the creature is in an active wild cataclysm or is undead.
    /// The tier comes from the ZDO, or from the runtime tier function when that value is 0 or less,
    /// with 1 if the function throws. Example: a wild undead at tier 2 gives a green [Undead •
    /// Alpha] before the name.
    /// </summary>
    public static string FormatWildHoverTag(Character c, string originalName)
    {
        if (c == null) return originalName ?? "";

        ZNetView nv = c.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid()) return originalName ?? "";
        ZDO zdo = nv.GetZDO();
        if (zdo == null) return originalName ?? "";

        bool wildCataclysmic = CataclysmicStateReader.IsActiveWildCataclysm(c);
        bool wildUndead = CataclysmicStateReader.IsUndead(zdo);
        int wildTier = CataclysmicStateReader.GetEffectiveBaseTier(zdo);
        if (wildTier <= 0 && PriorityFixesIntegration.RuntimeBindings.GetTierFunc != null)
        {
            try { wildTier = PriorityFixesIntegration.RuntimeBindings.GetTierFunc(c); } catch { wildTier = 1; }
        }

        if (!wildCataclysmic && !wildUndead)
        {
            return originalName ?? "";
        }

        string wildEvent = "";
        if (wildCataclysmic && CataclysmicStateReader.ActiveCataclysmEventFunc != null)
        {
            try { wildEvent = CataclysmicStateReader.ActiveCataclysmEventFunc(); } catch { }
        }

        string wildEventDisplay = GetEventDisplayName(wildEvent);
        string tag = "";
        string wildTierTag = GetTierTag(wildTier);

        if (wildCataclysmic && wildUndead)
        {
            string cataName = (string.IsNullOrEmpty(wildEventDisplay) || wildEventDisplay == "Elemental")
                ? (ModLanguage.IsEnglish ? "<color=#FF3300>[Cataclysmic]</color>" : "<color=#FF3300>[Cataclísmico]</color>")
                : (ModLanguage.IsEnglish ? $"<color=#FF3300>[Cataclysmic - {wildEventDisplay}]</color>" : $"<color=#FF3300>[Cataclísmico - {wildEventDisplay}]</color>");
            tag = $"<color=#44FF77>[Undead]</color> {cataName} {wildTierTag}";
        }
        else if (wildCataclysmic)
        {
            string cataName = (string.IsNullOrEmpty(wildEventDisplay) || wildEventDisplay == "Elemental")
                ? (ModLanguage.IsEnglish ? "<color=#FF3300>[Cataclysmic]</color>" : "<color=#FF3300>[Cataclísmico]</color>")
                : (ModLanguage.IsEnglish ? $"<color=#FF3300>[Cataclysmic - {wildEventDisplay}]</color>" : $"<color=#FF3300>[Cataclísmico - {wildEventDisplay}]</color>");
            tag = $"{cataName} {wildTierTag}";
        }
        else if (wildUndead)
        {
            tag = $"<color=#44FF77>[Undead • {GetTierName(wildTier)}]</color>";
        }

        if (string.IsNullOrEmpty(tag)) return originalName ?? "";

        // Leading tags already on the name are removed first, so applying this to a name that
        // carries an earlier tag replaces it instead of stacking a second one.
        string cleanName = StripExistingTags(originalName);
        return $"{tag} {cleanName}";
    }

    public static string FormatCompanionHoverTag(ZDO zdo, string originalName)
    {
        if (zdo == null) return originalName ?? "";
        // Wraps the ZDO in ValheimZdoReader so the formatting below works against
        // IZdoPropertyReader, the same reader type GetStatusSummary takes.
        return FormatCompanionHoverTag(new ValheimZdoReader(zdo), originalName);
    }

    /// <summary>
    /// Classification decides the tag. CorruptOrIncomplete and any class without a case below keep
    /// the original name. The legacy classes get a fixed cataclysmic label without a tier;
    /// DecoupledCataclysmic adds event and tier; NormalValid shows the tier alone or a green
    /// undead-and-tier label.
    /// </summary>
    public static string FormatCompanionHoverTag(IZdoPropertyReader reader, string originalName)
    {
        if (reader == null) return originalName ?? "";

        var classification = CataclysmicStateReader.Classify(reader);
        if (classification == CataclysmicClassification.CorruptOrIncomplete)
        {
            return originalName ?? "";
        }

        int baseTier = CataclysmicStateReader.GetEffectiveBaseTier(reader);
        bool undeadFlag = CataclysmicStateReader.IsUndead(reader);
        string evtName = reader.GetString(CataclysmicStateReader.SavedEventKey, "");
        string eventDisplayName = GetEventDisplayName(evtName);

        string tag = "";
        switch (classification)
        {
            case CataclysmicClassification.LegacyAmbiguous:
                tag = ModLanguage.IsEnglish ? "<color=#FF3300>[Cataclysmic]</color>" : "<color=#FF3300>[Cataclísmico]</color>";
                break;
            case CataclysmicClassification.LegacyAmbiguousUndead:
                tag = ModLanguage.IsEnglish ? "<color=#44FF77>[Undead • Cataclysmic]</color>" : "<color=#44FF77>[Undead • Cataclísmico]</color>";
                break;
            case CataclysmicClassification.DecoupledCataclysmic:
                {
                    string tierTag = GetTierTag(baseTier);
                    // Unlike the wild path of GetTierBadge, this uses the saved event name from
                    // the ZDO, not the live cataclysm.
                    string eventDisplay = (string.IsNullOrEmpty(eventDisplayName) || eventDisplayName == "Elemental")
                        ? (ModLanguage.IsEnglish ? "<color=#FF3300>[Cataclysmic]</color>" : "<color=#FF3300>[Cataclísmico]</color>")
                        : (ModLanguage.IsEnglish ? $"<color=#FF3300>[Cataclysmic - {eventDisplayName}]</color>" : $"<color=#FF3300>[Cataclísmico - {eventDisplayName}]</color>");
                    if (undeadFlag)
                    {
                        tag = $"<color=#44FF77>[Undead]</color> {eventDisplay} {tierTag}";
                    }
                    else
                    {
                        tag = $"{eventDisplay} {tierTag}";
                    }
                }
                break;
            case CataclysmicClassification.NormalValid:
                if (undeadFlag)
                {
                    tag = $"<color=#44FF77>[Undead • {GetTierName(baseTier)}]</color>";
                }
                else
                {
                    tag = GetTierTag(baseTier);
                }
                break;
        }

        if (string.IsNullOrEmpty(tag))
        {
            return originalName ?? "";
        }

        string cleanName = StripExistingTags(originalName);
        return $"{tag} {cleanName}";
    }

    /// <summary>
    /// Maps known event IDs, ignoring case, to a short localized affinity name. An empty name gives
    /// Elemental, and unknown IDs are returned unchanged. Example: "blizzard" gives Glacial in
    /// English and Gélido otherwise.
    /// </summary>
    public static string GetEventDisplayName(string eventName)
    {
        bool eng = ModLanguage.IsEnglish;
        if (string.IsNullOrEmpty(eventName)) return eng ? "Elemental" : "Elemental";
        if (string.Equals(eventName, "MeteorShower", StringComparison.OrdinalIgnoreCase)) return eng ? "Igneous" : "Ígneo";
        if (string.Equals(eventName, "Blizzard", StringComparison.OrdinalIgnoreCase))    return eng ? "Glacial"  : "Gélido";
        if (string.Equals(eventName, "Thunderstorm", StringComparison.OrdinalIgnoreCase)) return eng ? "Storm"   : "Tormenta";
        if (string.Equals(eventName, "ToxicFog", StringComparison.OrdinalIgnoreCase))    return eng ? "Toxic"    : "Tóxico";
        if (string.Equals(eventName, "MagicalAurora", StringComparison.OrdinalIgnoreCase)) return eng ? "Mystic"  : "Místico";
        return eventName;
    }

    /// <summary>
    /// Tiers 1 to 10 map to names; any other value, including 0 and negatives, falls back to Feral.
    /// Only tier 9 is localized.
    /// </summary>
    public static string GetTierName(int tier)
    {
        switch (tier)
        {
            case 1: return "Feral";
            case 2: return "Alpha";
            case 3: return "Apex";
            case 4: return "Frostborn";
            case 5: return "Primal";
            case 6: return "Astral";
            case 7: return "Infernal";
            case 8: return "Ancestral";
            case 9: return ModLanguage.IsEnglish ? "Cataclysmic" : "Cataclísmico";
            case 10: return "Supreme";
            default: return "Feral";
        }
    }

    /// <summary>
    /// Same mapping and Feral fallback as GetTierName, wrapped in a colored bracket tag.
    /// IsInternalTameMateOrVanillaLine matches these bracket words in lower case, so a new tier
    /// name needs adding there too.
    /// </summary>
    public static string GetTierTag(int tier)
    {
        switch (tier)
        {
            case 1: return "<color=#A0FFA0>[Feral]</color>";
            case 2: return "<color=#FFD700>[Alpha]</color>";
            case 3: return "<color=#FF8800>[Apex]</color>";
            case 4: return "<color=#70E0FF>[Frostborn]</color>";
            case 5: return "<color=#FF9900>[Primal]</color>";
            case 6: return "<color=#C880FF>[Astral]</color>";
            case 7: return "<color=#FF2200>[Infernal]</color>";
            case 8: return "<color=#E0FFFF>[Ancestral]</color>";
            case 9: return ModLanguage.IsEnglish ? "<color=#FF3300>[Cataclysmic]</color>" : "<color=#FF3300>[Cataclísmico]</color>";
            case 10: return "<color=#FF0055>[Supreme]</color>";
            default: return "<color=#A0FFA0>[Feral]</color>";
        }
    }

    /// <summary>
    /// Repeatedly removes a leading color block up to its first closing tag, or a leading bracket
    /// group, then trims. Example: "&lt;color=#FFD700&gt;[Alpha]&lt;/color&gt; [Undead] Wolf"
    /// becomes "Wolf".
    /// </summary>
    public static string StripExistingTags(string name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        string result = name.Trim();
        while (result.StartsWith("<color=") || result.StartsWith("["))
        {
            int closeTagIndex = -1;
            if (result.StartsWith("<color="))
            {
                int endTagIdx = result.IndexOf("</color>");
                if (endTagIdx >= 0) closeTagIndex = endTagIdx + 8;
            }
            else if (result.StartsWith("["))
            {
                int closeBracketIdx = result.IndexOf("]");
                if (closeBracketIdx >= 0) closeTagIndex = closeBracketIdx + 1;
            }

            // A closing marker at or past the end would leave nothing, so the loop stops there and
            // a name made only of tags is returned whole rather than emptied.
            if (closeTagIndex <= 0 || closeTagIndex >= result.Length) break;
            result = result.Substring(closeTagIndex).Trim();
        }
        return result;
    }

    /// <summary>
    /// Builds a Spanish multi-line status text from a reader: base tier, then cataclysmic and
    /// undead sections when flagged, then the combined mitigation from the combat pipeline computed
    /// as for a tamed creature. Apart from the tier and event names, the section lines are fixed
    /// text. A null reader gives a fixed Spanish message.
    /// </summary>
    public static string GetStatusSummary(IZdoPropertyReader reader)
    {
        if (reader == null) return "Estado no disponible.";
        var classification = CataclysmicStateReader.Classify(reader);
        int baseTier = CataclysmicStateReader.GetEffectiveBaseTier(reader);
        bool isCata = CataclysmicStateReader.IsCataclysmic(reader);
        bool isUndead = CataclysmicStateReader.IsUndead(reader);
        string evt = reader.GetString(CataclysmicStateReader.SavedEventKey, "");
        float dr = CataclysmicCombatPipeline.ComputeEffectiveDamageReduction(baseTier, isCata, isUndead, true);

        string summary = $"Tier Base: {GetTierName(baseTier)} (Tier {baseTier})\n";
        if (isCata)
        {
            summary += $"Estado Cataclísmico: Activo (Afinidad: {GetEventDisplayName(evt)})\n";
            summary += "  - Daño elemental saliente: +15% / +20%\n";
            summary += "  - Resistencia elemental: 50%\n";
            summary += "  - Capa de mitigación: +8%\n";
        }
        if (isUndead)
        {
            summary += "Estado No-Muerto: Activo\n";
            summary += "  - Mitigación Undead: +8%\n";
            summary += "  - Robo de vida: 10%\n";
            summary += "  - Resistencia Veneno/Frío: 75%\n";
            summary += "  - Límite P-05: 75% máx (80% con alforjas)\n";
        }
        // P0 formats with the current culture and no decimals, for example 0.35 becomes 35%.
        summary += $"Mitigación Base Compuesta: {dr:P0}";
        return summary;
    }

    // Localizes text through the game's Localization instance, resolved via reflection
    private static string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        try
        {
            // The game's Localization type is resolved by reflection on every call, not cached. A
            // missing type, instance or method, or any exception, returns the text unchanged, so
            // the HUD then shows unresolved $-tokens such as $KEY_Use.
            var locType = Type.GetType("Localization, assembly_guiutils");
            if (locType != null)
            {
                var instanceProp = locType.GetProperty("instance", BindingFlags.Public | BindingFlags.Static);
                object locInst = instanceProp?.GetValue(null, null);
                if (locInst != null)
                {
                    var localizeMethod = locType.GetMethod("Localize", new[] { typeof(string) });
                    if (localizeMethod != null)
                    {
                        return (string)localizeMethod.Invoke(locInst, new object[] { text });
                    }
                }
            }
        }
        catch {}
        return text;
    }

    // Hides the vanilla enemy HUD health bar for hovered tamed companions
    [HarmonyPriority(0)]
    public static void EnemyHud_UpdateHuds_Postfix(EnemyHud __instance, Player player)
    {
        // Runs after the game has updated its enemy HUDs and hides the health bar GUI of the
        // hovered tamed creature, and of the tamed creature behind the hover object such as a
        // mount reached through its saddle, whatever line of sight the game used. Entries come
        // from the private m_huds dictionary keyed by Character; all errors are swallowed.
        if (__instance == null || player == null) return;

        try
        {
            if (s_enemyHudsField == null)
            {
                s_enemyHudsField = AccessTools.Field(typeof(EnemyHud), "m_huds");
            }
            if (s_enemyHudsField == null) return;

            // Read through the non-generic IDictionary so the HUD entry type never has to be named
            // here.
            var hudsDict = s_enemyHudsField.GetValue(__instance) as System.Collections.IDictionary;
            if (hudsDict == null) return;

            // 1. Suppress vanilla HealthBar for hover creature (HUD is driven by player.GetHoverCreature())
            var hoverCreature = player.GetHoverCreature();
            if (hoverCreature != null && hoverCreature.IsTamed() && !hoverCreature.IsPlayer() && !hoverCreature.IsDead())
            {
                if (hudsDict.Contains(hoverCreature))
                {
                    var hudData = hudsDict[hoverCreature];
                    if (hudData != null)
                    {
                        if (s_hudDataGuiField == null)
                        {
                            // Resolved once from the runtime type of the first entry, then reused
                            // for every entry and every later call.
                            s_hudDataGuiField = AccessTools.Field(hudData.GetType(), "m_gui");
                        }
                        if (s_hudDataGuiField != null)
                        {
                            var guiObj = s_hudDataGuiField.GetValue(hudData) as GameObject;
                            if (guiObj != null && guiObj.activeSelf)
                            {
                                guiObj.SetActive(false);
                            }
                        }
                    }
                }
            }

            // 2. Also check the aimed target (including mount saddles)
            var target = ResolveTargetCharacter(player.GetHoverObject());
            // Skipped when it is the same creature as hoverCreature, whose bar the block above
            // already handled.
            if (target != null && target != hoverCreature && target.IsTamed() && !target.IsPlayer() && !target.IsDead())
            {
                if (hudsDict.Contains(target))
                {
                    var hudData = hudsDict[target];
                    if (hudData != null)
                    {
                        if (s_hudDataGuiField == null)
                        {
                            s_hudDataGuiField = AccessTools.Field(hudData.GetType(), "m_gui");
                        }
                        if (s_hudDataGuiField != null)
                        {
                            var guiObj = s_hudDataGuiField.GetValue(hudData) as GameObject;
                            if (guiObj != null && guiObj.activeSelf)
                            {
                                guiObj.SetActive(false);
                            }
                        }
                    }
                }
            }
        }
        catch {}
    }

    // Player.UpdateHover postfix keeps m_hovering synced and invalidates caches on hover transitions
    [HarmonyPriority(0)]
    public static void Player_UpdateHover_Postfix(Player __instance)
    {
        // Only the local player is handled, and not while attached. When disambiguation picks a
        // saddle, the private m_hovering field is overwritten so the game's later use of the hover
        // object targets that saddle.
        if (__instance == null || __instance != Player.m_localPlayer || __instance.IsAttached()) return;

        var curHover = __instance.GetHoverObject();
        var hoverCreature = __instance.GetHoverCreature();

        GameObject disambiguatedHover = TryDisambiguateOverlappingMount(__instance, curHover, hoverCreature);
        if (disambiguatedHover != null && disambiguatedHover != curHover)
        {
            if (s_playerHoveringField == null)
            {
                s_playerHoveringField = AccessTools.Field(typeof(Player), "m_hovering");
            }
            if (s_playerHoveringField != null)
            {
                s_playerHoveringField.SetValue(__instance, disambiguatedHover);
                curHover = disambiguatedHover;
            }
        }

        int curHoverId = curHover != null ? curHover.GetInstanceID() : 0;
        int curCreatureId = hoverCreature != null ? hoverCreature.GetInstanceID() : 0;

        // Comparing both IDs means moving between a creature and its own saddle, which changes the
        // hover object but not the hover creature, still counts as a transition and clears all
        // hover caches.
        if (curHoverId != s_lastObservedHoverId || curCreatureId != s_lastObservedHoverCreatureId)
        {
            s_lastObservedHoverId = curHoverId;
            s_lastObservedHoverCreatureId = curCreatureId;

            InvalidateHoverCaches();

            if (curHover != null)
            {
                var creature = ResolveTargetCharacter(curHover);
                if (creature != null && creature.IsTamed() && !creature.IsPlayer() && !creature.IsDead())
                {
                    // Only a newly aimed living tamed creature is synced; repeated frames on the
                    // same target skip this.
                    EnsureLiveStateSynchronized(creature);
                }
            }
        }
    }

    // Mount-priority disambiguation: when the hover object resolves to a different tamed creature than the
    // hover creature, and the hover creature's saddle is within use range, prefer that saddle so using it
    // mounts the hover creature.
    // Rules (all required):
    //   - visualCreature is valid, tamed, alive, not a player
    //   - current hover resolves to another tamed, living creature
    //   - visualCreature has a saddle that belongs to it
    //   - player is closer than max(2.5m, saddle.m_maxUseRange) to the saddle's attach point
    //   - the saddle has an Interactable
    // Returns curHover when no swap should occur.
    public static GameObject TryDisambiguateOverlappingMount(Player player, GameObject curHover, Character visualCreature)
    {
        if (player == null || curHover == null || visualCreature == null) return curHover;
        if (visualCreature.IsDead() || visualCreature.IsPlayer() || !visualCreature.IsTamed()) return curHover;

        // Only disambiguate when the hover object belongs to a different tamed creature
        var curResolvedCharacter = ResolveTargetCharacter(curHover);
        if (curResolvedCharacter == null || curResolvedCharacter.IsPlayer() || curResolvedCharacter.IsDead() || !curResolvedCharacter.IsTamed()) return curHover;
        // When the hover object already resolves to the visual creature there is nothing to swap.
        if (curResolvedCharacter == visualCreature) return curHover;

        var tameable = visualCreature.GetComponent<Tameable>();
        if (tameable == null) return curHover;
        var saddle = tameable.m_saddle;
        // Falls back to a Sadle found under the creature when the Tameable's saddle reference is
        // empty.
        if (saddle == null)
        {
            saddle = visualCreature.GetComponentInChildren<Sadle>();
        }
        if (saddle == null || saddle.gameObject == null) return curHover;

        // Also ensure that saddle's parent creature is our visualCreature
        bool sameCreature = saddle.GetCharacter() == visualCreature ||
                            saddle.transform.IsChildOf(visualCreature.transform) ||
                            tameable.m_saddle == saddle;
        if (!sameCreature) return curHover;

        // Distance is measured to the attach point when set, otherwise to the saddle's transform.
        // Example: a saddle with m_maxUseRange 2 is checked at 2.5 m, so a player 2.4 m away gets
        // the swap and one 2.6 m away does not.
        Vector3 attachPos = saddle.m_attachPoint != null ? saddle.m_attachPoint.position : saddle.transform.position;
        float dist = Vector3.Distance(player.transform.position, attachPos);

        // Use range is at least 2.5m
        float checkRange = Mathf.Max(2.5f, saddle.m_maxUseRange);
        if (dist >= checkRange) return curHover;

        // If the saddle has an interactable, swap to it so vanilla Interact call hits our saddle
        var interactable = saddle.gameObject.GetComponentInParent<Interactable>();
        if (interactable == null) return curHover;
        return saddle.gameObject;
    }

    // Resolves a hovered GameObject (creature part, saddle or tameable) back to its Character
    public static Character ResolveTargetCharacter(GameObject go)
    {
        // Lookup order: a Character on the object or its parents, then a Sadle's character, then a
        // Character above the saddle's parent, then a Tameable's own Character. Returns null when
        // none is found, for example on a building piece.
        if (go == null) return null;
        var character = go.GetComponentInParent<Character>();
        if (character != null) return character;
        var saddle = go.GetComponentInParent<Sadle>();
        if (saddle != null)
        {
            character = saddle.GetCharacter();
            if (character != null) return character;
            if (saddle.transform.parent != null)
            {
                character = saddle.transform.parent.GetComponentInParent<Character>();
                if (character != null) return character;
            }
        }
        var tameable = go.GetComponentInParent<Tameable>();
        if (tameable != null)
        {
            character = tameable.GetComponent<Character>();
            if (character != null) return character;
        }
        return null;
    }

    // Throttled Compact Nordic HUD hover text compilation
    public static string GetOrFormatCompactNordicHover(Tameable tameable, Character c, string originalHoverText)
    {
        // The Character, Tameable and Sadle hover postfixes all call this. The key values are
        // computed and compared on every call; for example a companion at 120.3 health reads as
        // 121, so a drop to 120.0 changes the key and forces a rebuild even inside the 0.2 s
        // window.
        if (tameable == null || c == null || c.IsDead())
        {
            return originalHoverText ?? "";
        }

        int charId = c.GetInstanceID();
        float now = Time.time;

        // Calculate dynamic signature
        ZNetView nv = c.GetComponent<ZNetView>();
        ZDO zdo = (nv != null && nv.IsValid()) ? nv.GetZDO() : null;
        // Without a valid ZDO the signature is 0, and -1 below stands for no saddle, so creatures
        // lacking either still share consistent keys.
        int sig = (zdo != null) ? ComputeLiveStateSignature(c, zdo) : 0;
        int hp = Mathf.CeilToInt(c.GetHealth());
        int maxHp = Mathf.CeilToInt(c.GetMaxHealth());
        Sadle s = (tameable.m_saddle != null) ? tameable.m_saddle : c.GetComponentInChildren<Sadle>();
        int stam = (s != null) ? Mathf.CeilToInt(s.GetStamina()) : -1;
        Player lp = Player.m_localPlayer;
        bool attached = lp != null && lp.IsAttached();

        if (charId == s_cachedTargetCharacterId &&
            s_cachedTargetHoverText != null &&
            sig == s_cachedTargetZdoSig &&
            hp == s_cachedTargetHp &&
            maxHp == s_cachedTargetMaxHp &&
            stam == s_cachedTargetStamina &&
            attached == s_cachedTargetAttached &&
            now < s_cachedTargetNextRefresh)
        {
            return s_cachedTargetHoverText;
        }

        string result = FormatCompactNordicHover(tameable, c, originalHoverText);

        s_cachedTargetCharacterId = charId;
        s_cachedTargetZdoSig = sig;
        s_cachedTargetHp = hp;
        s_cachedTargetMaxHp = maxHp;
        s_cachedTargetStamina = stam;
        s_cachedTargetAttached = attached;
        // The expiry uses Time.time, so values outside the key, such as XP, points and buff
        // timers, still refresh at least every 0.2 s. The snapshot holds a single character, so
        // alternating between two targets rebuilds each time.
        s_cachedTargetNextRefresh = now + 0.2f;
        s_cachedTargetHoverText = result;

        return result;
    }

    // Replaces Character hover text for tamed companions
    [HarmonyPriority(0)]
    public static void Character_GetHoverText_Postfix(Character __instance, ref string __result)
    {
        // While the command wheel is open the hover text is blanked for every character, tamed or
        // not. Otherwise only living tamed non-players are replaced, and only when a Tameable is
        // found on the object, its children or its parents.
        try
        {
            if (s_isCommandWheelOpen != null && s_isCommandWheelOpen.Invoke())
            {
                __result = "";
                return;
            }

            if (__instance == null || !__instance.IsTamed() || __instance.IsPlayer() || __instance.IsDead()) return;

            Tameable t = __instance.GetComponent<Tameable>();
            if (t == null) t = __instance.GetComponentInChildren<Tameable>();
            if (t == null) t = __instance.GetComponentInParent<Tameable>();
            if (t == null) return;

            __result = GetOrFormatCompactNordicHover(t, __instance, __result);
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning("[TameMate Lineages] Character_GetHoverText_Postfix warning: " + ex.Message);
        }
    }

    // Replaces Tameable hover text for tamed companions
    [HarmonyPriority(0)]
    public static void Tameable_GetHoverText_Postfix(Tameable __instance, ref string __result)
    {
        try
        {
            // Same wheel check and tamed filter as the Character postfix, resolving the Character
            // from the Tameable's own object or its parents.
            if (s_isCommandWheelOpen != null && s_isCommandWheelOpen.Invoke())
            {
                __result = "";
                return;
            }

            if (__instance == null) return;

            Character c = __instance.GetComponent<Character>();
            if (c == null) c = __instance.GetComponentInParent<Character>();
            if (c == null || !c.IsTamed() || c.IsPlayer() || c.IsDead()) return;

            __result = GetOrFormatCompactNordicHover(__instance, c, __result);
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning("[TameMate Lineages] FormatCompactNordicHover warning: " + ex.Message);
        }
    }

    // Replaces saddle hover text with the companion's compact HUD
    [HarmonyPriority(0)]
    public static void Sadle_GetHoverText_Postfix(Sadle __instance, ref string __result)
    {
        try
        {
            // The character comes from the saddle, or from above its parent; the Tameable from the
            // saddle or else the character. With either missing, the saddle's own hover text
            // stays.
            if (s_isCommandWheelOpen != null && s_isCommandWheelOpen.Invoke())
            {
                __result = "";
                return;
            }

            if (__instance == null) return;

            Character c = __instance.GetCharacter();
            if (c == null && __instance.transform.parent != null)
            {
                c = __instance.transform.parent.GetComponentInParent<Character>();
            }
            if (c == null || !c.IsTamed() || c.IsPlayer() || c.IsDead()) return;

            Tameable t = __instance.GetTameable();
            if (t == null) t = c.GetComponent<Tameable>();
            if (t == null) return;

            __result = GetOrFormatCompactNordicHover(t, c, __result);
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning("[TameMate Lineages] Sadle_GetHoverText_Postfix warning: " + ex.Message);
        }
    }

    // Helper to resolve the clean companion name (tamed name, localized prefab name or hover name)
    public static string GetCompanionCleanName(Character c, ZDO zdo)
    {
        // Name priority: the tamed name stored in the ZDO, then the localized m_name, then
        // GetHoverName. The result goes through StripExistingTags because GetHoverName is itself
        // patched by GetHoverNamePostfix and can carry tags.
        if (c == null) return "";
        if (zdo == null)
        {
            var nv = c.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) zdo = nv.GetZDO();
        }

        string baseName = "";
        if (zdo != null)
        {
            string storedName = zdo.GetString(ZDOVars.s_tamedName, "");
            if (!string.IsNullOrEmpty(storedName))
            {
                baseName = storedName;
            }
        }

        if (string.IsNullOrEmpty(baseName))
        {
            baseName = !string.IsNullOrEmpty(c.m_name) ? Localize(c.m_name) : c.GetHoverName();
        }
        return StripExistingTags(baseName);
    }

    // Helper to compile combined Undead + Cataclysmic + Tier lineage tags
    public static string FormatLineageTags(Character c, ZDO zdo)
    {
        // Always ends with a tier tag, using the displayed companion tier when the ZDO gives none.
        // Example, colors omitted: undead, cataclysmic, saved event Blizzard, tier 4 gives
        // [Undead] [Cataclysmic - Glacial] [Frostborn] in English.
        if (c == null) return "";
        if (zdo == null)
        {
            var nv = c.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) zdo = nv.GetZDO();
        }

        var effBase = (zdo != null) ? CataclysmicStateReader.GetEffectiveBaseTier(zdo) : 0;
        if (effBase <= 0)
        {
            effBase = PriorityFixesIntegration.GetDisplayedCompanionBaseTier(c, zdo);
        }
        bool undeadFlag = (zdo != null) && CataclysmicStateReader.IsUndead(zdo);
        bool cataFlag = (zdo != null) && CataclysmicStateReader.IsCataclysmic(zdo);
        string evtName = (zdo != null) ? zdo.GetString(CataclysmicStateReader.SavedEventKey, "") : "";
        string eventDisplayName = (string.IsNullOrEmpty(evtName) || evtName == "Elemental")
            ? (ModLanguage.IsEnglish ? "<color=#FF3300>[Cataclysmic]</color>" : "<color=#FF3300>[Cataclísmico]</color>")
            : (ModLanguage.IsEnglish ? $"<color=#FF3300>[Cataclysmic - {GetEventDisplayName(evtName)}]</color>" : $"<color=#FF3300>[Cataclísmico - {GetEventDisplayName(evtName)}]</color>");

        var tags = new List<string>();
        if (undeadFlag)
        {
            tags.Add("<color=#44FF77>[Undead]</color>");
        }
        if (cataFlag)
        {
            tags.Add(eventDisplayName);
        }
        tags.Add(GetTierTag(effBase));
        return string.Join(" ", tags.ToArray());
    }

    /// <summary>
    /// Builds the HUD in this order: lineage tags, name and stars; RPG level and XP with a points
    /// notice; health and saddle stamina; active buffs; group, stance and order; hunger or
    /// pregnancy; a key-hint footer; then other mods' lines kept from the original text. The whole
    /// text is localized once at the end.
    /// </summary>
    public static string FormatCompactNordicHover(Tameable tameable, Character c, string originalHoverText)
    {
        if (tameable == null || c == null)
        {
            return originalHoverText ?? "";
        }

        // Synced before reading, so max health and tags include any refresh this call triggers.
        EnsureLiveStateSynchronized(c);

        ZNetView nv = c.GetComponent<ZNetView>();
        ZDO zdo = (nv != null && nv.IsValid()) ? nv.GetZDO() : null;

        string cleanName = GetCompanionCleanName(c, zdo);
        string lineage = FormatLineageTags(c, zdo);
        int vanillaStars = c.GetLevel();
        string starGlyphsVanilla = "";
        // Game level 1 shows no stars; level 3 shows two star glyphs after the name.
        if (vanillaStars > 1)
        {
            starGlyphsVanilla = " " + RepeatString(s_starGlyph, vanillaStars - 1);
        }

        string nordicName = $"{lineage} {cleanName}{starGlyphsVanilla}";
        bool isEn = ModLanguage.IsEnglish;

        int lvl = zdo != null ? Mathf.Max(1, zdo.GetInt(s_levelKey, 1)) : 1;
        int xp = zdo != null ? Mathf.Max(0, zdo.GetInt(s_xpKey, 0)) : 0;
        // RPG level comes from tm_level, separate from the game level used for stars. Example:
        // level 2 with 500 XP needs 550; the previous threshold is 200, so progress is (500 - 200)
        // / (550 - 200) ≈ 0.857, shown as 86%.
        int xpReq = GetXpForLevel(lvl);
        float xpFrac = GetXpProgress(lvl, xp);
        int xpPct = Mathf.Clamp(Mathf.RoundToInt(xpFrac * 100f), 0, 100);
        string xpLine = isEn
            ? $"RPG Lv. {lvl}   •   {xp:N0} / {xpReq:N0} EXP  ({xpPct}%)"
            : $"Nv. RPG {lvl}   •   {xp:N0} / {xpReq:N0} EXP  ({xpPct}%)";

        int pts = zdo != null ? Mathf.Max(0, zdo.GetInt(s_pointsKey, 0)) : 0;
        string ptLine = (pts > 0)
            ? (isEn ? $"\n<color=#55FF55>{s_starGlyph} {pts} POINTS AVAILABLE! [U Wheel]</color>" : $"\n<color=#55FF55>{s_starGlyph} ¡{pts} PUNTOS DISPONIBLES! [Rueda U]</color>")
            : "";

        float currentHealth = c.GetHealth();
        float maxHealth = c.GetMaxHealth();
        string hLine = $"{s_heartGlyph} {Mathf.CeilToInt(currentHealth):N0} / {Mathf.CeilToInt(maxHealth):N0}";

        string sLine = hLine;
        try
        {
            Sadle s = tameable != null && tameable.m_saddle != null ? tameable.m_saddle : c.GetComponentInChildren<Sadle>();
            if (s != null)
            {
                float maxStam = s.GetMaxStamina();
                float stam = s.GetStamina();
                // Stamina is shown only when the saddle reports a max above 1 and neither value is
                // NaN; an exception leaves just the health line.
                if (maxStam > 1f && !float.IsNaN(maxStam) && !float.IsNaN(stam))
                {
                    sLine += $"   {s_lightningGlyph} {Mathf.CeilToInt(stam):N0} / {Mathf.CeilToInt(maxStam):N0}";
                }
            }
        }
        catch {}

        var activeBuffs = new List<string>();
        try
        {
            // A season value of 4 (WorldSeason.Winter) is shown as the winter buff.
            if (s_getCurrentSeason != null && s_getCurrentSeason.Invoke() == 4)
            {
                activeBuffs.Add(isEn ? $"{s_snowflakeGlyph} Winter (Vetrbarn)" : $"{s_snowflakeGlyph} Invierno (Vetrbarn)");
            }
        }
        catch {}

        try
        {
            if (s_getMmoInstalled != null && s_getMmoInstalled.Invoke() && s_getMmoPlayerLevel != null && s_getMmoDmgBonus != null)
            {
                int mmoLvl = s_getMmoPlayerLevel.Invoke();
                // A player level of 0 or less hides the MMO bond entry even when the bridge
                // reports the mod installed.
                if (mmoLvl > 0)
                {
                    int mmoPct = Mathf.RoundToInt(s_getMmoDmgBonus.Invoke() * 100f);
                    activeBuffs.Add(string.Format(ModLanguage.IsEnglish ? "{0} MMO Bond (Player Lv. {1} • Damage +{2}%)" : "{0} Vínculo MMO (Jugador Nv. {1} • Daño +{2}%)", s_linkGlyph, mmoLvl, mmoPct));
                }
            }
        }
        catch {}

        try
        {
            // Milliseconds of the game's network time, the base tm_recover_until and the buff
            // expiries are written on. Example: 4,500 ms left gives CeilToInt(4.5) = 5 s.
            long nowMs = ZNet.instance ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : (long)(Time.realtimeSinceStartup * 1000f);
            long recoverUntil = zdo != null ? zdo.GetLong(s_recoverUntilKey, 0L) : 0L;
            if (recoverUntil > nowMs)
            {
                int secLeft = Mathf.CeilToInt((recoverUntil - nowMs) / 1000f);
                activeBuffs.Add(string.Format(ModLanguage.IsEnglish ? "<color=#FFDD88>Recovering: {0} s</color>" : "<color=#FFDD88>Recuperándose: {0} s</color>", secLeft));
            }
            // Buff keys hold expiry times on the same millisecond clock; only those still in the
            // future are listed, and a missing key reads as 0 and shows nothing.
            if (zdo != null && zdo.GetLong(s_necroFuryKey, 0L) > nowMs)
            {
                activeBuffs.Add(ModLanguage.IsEnglish ? "<color=#FF7700>Necrotic Fury active (+25% Damage)</color>" : "<color=#FF7700>Furia Necrótica activa (+25% Daño)</color>");
            }
            if (zdo != null && zdo.GetLong(s_spectralVeilKey, 0L) > nowMs)
            {
                activeBuffs.Add(ModLanguage.IsEnglish ? "<color=#00FFAA>Spectral Veil active (+35% Evasion)</color>" : "<color=#00FFAA>Velo Espectral activo (+35% Evasión)</color>");
            }
        }
        catch {}
        string buffsLine = activeBuffs.Count > 0 ? string.Join("   ", activeBuffs.ToArray()) : "";

        int group = zdo != null ? Mathf.Max(1, zdo.GetInt(s_groupKey, 1)) : 1;
        // Out-of-range values are clamped, for example a stored stance of 7 shows Aggressive and
        // an order of -1 shows Stay. Missing keys give group 1, stance 2 (Defensive) and order 0
        // (Stay).
        int stance = zdo != null ? Mathf.Clamp(zdo.GetInt(s_stanceKey, 2), 0, 4) : 2;
        int order = zdo != null ? Mathf.Clamp(zdo.GetInt(s_orderKey, 0), 0, 6) : 0;

        string stanceStr = FormatStanceName(stance);
        string orderStr = FormatOrderName(order);
        string compactLine = string.Format(
            isEn ? "Group {0}  |  {1}  |  Order: {2}" : "Grupo {0}  |  {1}  |  Orden: {2}",
            group, stanceStr, orderStr);

        // Hunger and pregnancy are detected in the original text by lowercase English or Spanish
        // words or the game's $hud_ keys; hunger wins when both appear, so only one condition line
        // is shown.
        string orgl = (originalHoverText ?? "").ToLowerInvariant();
        string extraCondition = "";
        if (orgl.Contains("hambrient") || orgl.Contains("hungry") || orgl.Contains("$hud_tamehungry"))
        {
            extraCondition = isEn ? "<color=#FFCC00>(Hungry)</color>" : "<color=#FFCC00>(Hambriento)</color>";
        }
        else if (orgl.Contains("embarazad") || orgl.Contains("pregnant") || orgl.Contains("$hud_tamepregnant"))
        {
            extraCondition = isEn ? "<color=#FF99CC>(Pregnant)</color>" : "<color=#FF99CC>(Embarazada)</color>";
        }

        Player lp = Player.m_localPlayer;
        bool attached = lp != null && lp.IsAttached();
        string footerLine;
        // While the local player is attached, the footer always shows the dismount hints,
        // whichever companion is hovered.
        if (attached)
        {
            footerLine = isEn
                ? "[<color=yellow><b>$KEY_Use</b></color>] Dismount  |  [<color=yellow><b>U → 8</b></color>] Saddlebags"
                : "[<color=yellow><b>$KEY_Use</b></color>] Desmontar  |  [<color=yellow><b>U → 8</b></color>] Alforjas";
        }
        else
        {
            bool hasSaddle = tameable != null && tameable.m_saddle != null;
            bool hasSaddleItem = !hasSaddle && tameable != null && tameable.m_saddleItem != null;
            // Only an attached saddle in m_saddle gives the Mount footer; a companion with only a
            // saddle item or external mount support gets the Pet footer.
            bool supportsMountExternal = !hasSaddle && !hasSaddleItem && s_externalMountSupports != null && s_externalMountSupports.Invoke(c);
            bool supportsMount = hasSaddle || hasSaddleItem || supportsMountExternal;
            // A non-empty chest equipment entry switches the last hint from the command wheel to
            // the saddlebags shortcut.
            bool hasChest = zdo != null && !string.IsNullOrEmpty(zdo.GetString(s_eqChestKey, ""));

            if (supportsMount && hasSaddle)
            {
                if (isEn)
                {
                    footerLine = hasChest
                        ? "[<color=yellow><b>$KEY_Use</b></color>] Mount  |  [<color=yellow><b>Shift+$KEY_Use</b></color>] Rename  |  [<color=yellow><b>U → 8</b></color>] Saddlebags"
                        : "[<color=yellow><b>$KEY_Use</b></color>] Mount  |  [<color=yellow><b>Shift+$KEY_Use</b></color>] Rename  |  [<color=yellow><b>U</b></color>] Command Wheel";
                }
                else
                {
                    footerLine = hasChest
                        ? "[<color=yellow><b>$KEY_Use</b></color>] Montar  |  [<color=yellow><b>Shift+$KEY_Use</b></color>] Renombrar  |  [<color=yellow><b>U → 8</b></color>] Alforjas"
                        : "[<color=yellow><b>$KEY_Use</b></color>] Montar  |  [<color=yellow><b>Shift+$KEY_Use</b></color>] Renombrar  |  [<color=yellow><b>U</b></color>] Rueda Táctica";
                }
            }
            else
            {
                if (isEn)
                {
                    footerLine = hasChest
                        ? "[<color=yellow><b>$KEY_Use</b></color>] Pet  |  [<color=yellow><b>Shift+$KEY_Use</b></color>] Rename  |  [<color=yellow><b>U → 8</b></color>] Saddlebags"
                        : "[<color=yellow><b>$KEY_Use</b></color>] Pet  |  [<color=yellow><b>Shift+$KEY_Use</b></color>] Rename  |  [<color=yellow><b>U</b></color>] Command Wheel";
                }
                else
                {
                    footerLine = hasChest
                        ? "[<color=yellow><b>$KEY_Use</b></color>] Acariciar  |  [<color=yellow><b>Shift+$KEY_Use</b></color>] Renombrar  |  [<color=yellow><b>U → 8</b></color>] Alforjas"
                        : "[<color=yellow><b>$KEY_Use</b></color>] Acariciar  |  [<color=yellow><b>Shift+$KEY_Use</b></color>] Renombrar  |  [<color=yellow><b>U</b></color>] Rueda Táctica";
                }
            }
        }

        // Lines of the original text that are neither the companion's name nor recognised by
        // IsInternalTameMateOrVanillaLine are appended after the footer, so other mods' additions
        // survive the replacement.
        string extraLines = ExtractExternalModLines(originalHoverText, cleanName);

        StringBuilder sb = new StringBuilder(256);
        sb.AppendLine(nordicName);
        sb.Append(xpLine);
        if (!string.IsNullOrEmpty(ptLine)) sb.Append(ptLine);
        sb.AppendLine();
        sb.AppendLine(sLine);
        if (!string.IsNullOrEmpty(buffsLine)) sb.AppendLine(buffsLine);
        sb.AppendLine(compactLine);
        if (!string.IsNullOrEmpty(extraCondition))
        {
            sb.AppendLine(extraCondition);
        }
        sb.Append(footerLine);

        if (!string.IsNullOrEmpty(extraLines))
        {
            sb.AppendLine();
            sb.Append(extraLines);
        }

        // TrimEnd drops trailing whitespace and newlines; Localize runs last so the $KEY_Use
        // tokens in the footer go through the game's localizer.
        return Localize(sb.ToString().TrimEnd());
    }

    /// <summary>
    /// Cumulative XP threshold for finishing a level, 75·L² + 125·L: level 1 needs 200, level 2
    /// needs 550 and level 3 needs 1050.
    /// </summary>
    public static int GetXpForLevel(int level)
    {
        return Mathf.RoundToInt((75f * level * level) + (125f * level));
    }

    /// <summary>
    /// Fraction of the way from the previous level's threshold to this level's, clamped to 0..1,
    /// with the divisor kept at least 1. Example: level 1 with 50 XP gives 50 / 200 = 0.25.
    /// </summary>
    public static float GetXpProgress(int level, int xp)
    {
        int prev = level > 1 ? GetXpForLevel(level - 1) : 0;
        int nextReq = GetXpForLevel(level);
        return Mathf.Clamp01((float)(xp - prev) / Mathf.Max(1, nextReq - prev));
    }

    /// <summary>
    /// Stance codes 0 to 4; unknown values show Defensive, the same as the default stance 2 read in
    /// FormatCompactNordicHover.
    /// </summary>
    public static string FormatStanceName(int stance)
    {
        bool isEn = ModLanguage.IsEnglish;
        switch (stance)
        {
            case 0: return isEn ? "Passive" : "Pasivo";
            case 1: return isEn ? "Flee" : "Huir";
            case 2: return isEn ? "Defensive" : "Defensivo";
            case 3: return isEn ? "Neutral" : "Neutral";
            case 4: return isEn ? "Aggressive" : "Agresivo";
            default: return isEn ? "Defensive" : "Defensivo";
        }
    }

    /// <summary>
    /// Order codes 0 to 6; unknown values show Follow, while the caller clamps to 0..6 and defaults
    /// a missing key to Stay.
    /// </summary>
    public static string FormatOrderName(int order)
    {
        bool isEn = ModLanguage.IsEnglish;
        switch (order)
        {
            case 0: return isEn ? "Stay" : "Quédate";
            case 1: return isEn ? "Follow" : "Seguir";
            case 2: return isEn ? "Go To" : "Ir allí";
            case 3: return isEn ? "Protect" : "Proteger";
            case 4: return isEn ? "Patrol" : "Patrullar";
            case 5: return isEn ? "Home" : "A casa";
            case 6: return isEn ? "Attack" : "Atacar";
            default: return isEn ? "Follow" : "Seguir";
        }
    }

    private static string RepeatString(string s, int count)
    {
        // Returns an empty string for a non-positive count or empty input; otherwise concatenates
        // count copies into a builder sized for the result.
        if (count <= 0 || string.IsNullOrEmpty(s)) return "";
        if (count == 1) return s;
        var sb = new StringBuilder(s.Length * count);
        for (int i = 0; i < count; i++) sb.Append(s);
        return sb.ToString();
    }

    /// <summary>
    /// Decides by text patterns alone which lines of an original hover text come from the game,
    /// from this mod's other parts, SoldaVia or StarLevelSystem, so ExtractExternalModLines can
    /// drop them. Matching is broad substring work in English and Spanish: a line containing words
    /// such as Equip, Winter, Biome or Damage + is dropped whoever wrote it.
    /// </summary>
    public static bool IsInternalTameMateOrVanillaLine(string trimmed)
    {
        if (string.IsNullOrEmpty(trimmed)) return false;

        // 1. Stock English/Spanish localization keys
        if (trimmed.Contains("$hud_") || trimmed.Contains("$piece_") || trimmed.Contains("$KEY_")) return true;
        // Key-hint lines are recognised by their bracketed prefix forms or by $ tokens.
        if (trimmed.StartsWith("[<color=yellow><b>") ||
            trimmed.StartsWith("[<color=#FFE082>") ||
            trimmed.StartsWith("[$KEY_") ||
            trimmed.StartsWith("[<color=#FFCC00><b>") ||
            trimmed.StartsWith("[E] ") ||
            trimmed.StartsWith("[Mayús + E] ") ||
            trimmed.StartsWith("[Shift + E] ")) return true;

        // 2. Stock Tameness & Status Tags (parentheses tags exclusive to stock Tameable)
        int openParen = trimmed.IndexOf('(');
        // Only the text between the first '(' and the last ')' is checked, lowercased and trimmed;
        // for example "Wolf ( Tamed, Hungry )" matches on tamed.
        int closeParen = trimmed.LastIndexOf(')');
        if (openParen >= 0 && closeParen > openParen)
        {
            string parenContent = trimmed.Substring(openParen + 1, closeParen - openParen - 1).Trim().ToLowerInvariant();
            if (parenContent.Contains("domesticad") || parenContent.Contains("tamed") || parenContent.Contains("salvaje") || parenContent.Contains("wild") ||
                parenContent.Contains("hambrient") || parenContent.Contains("hungry") ||
                parenContent.Contains("satisfech") || parenContent.Contains("satisfied") ||
                parenContent.Contains("embarazad") || parenContent.Contains("pregnant") || parenContent.Contains("tameness"))
            {
                return true;
            }
        }

        // 3. TameMate Header / Group count line & Footer tips
        if (trimmed.Contains("<color=#E8C673>TameMate</color>") || trimmed.Contains("· TameMate ·")) return true;
        // Any line starting with Health or Salud counts as a header line here, whatever follows.
        if (trimmed.Contains(" · Grupo ") || trimmed.Contains(" · Group ") ||
            trimmed.StartsWith("Salud ") || trimmed.StartsWith("Health ")) return true;

        // Block internal capability descriptions and attributes from TameMate/SoldaVia/StarLevelSystem
        if (trimmed.StartsWith("Atributos:") ||
            trimmed.StartsWith("Attributes:") ||
            trimmed.Contains("Atributos:") ||
            trimmed.Contains("Attributes:") ||
            trimmed.Contains("Salud +") ||
            trimmed.Contains("Health +") ||
            trimmed.Contains("Aguante +") ||
            trimmed.Contains("Stamina +") ||
            trimmed.Contains("Defensa +") ||
            trimmed.Contains("Defense +") ||
            trimmed.Contains("Velocidad +") ||
            trimmed.Contains("Speed +") ||
            trimmed.Contains("Alimento +") ||
            trimmed.Contains("Food +") ||
            trimmed.Contains("Daño +") ||
            trimmed.Contains("Damage +"))
        {
            return true;
        }

        // point and available are matched case-sensitively, so the uppercase points notice written
        // by the HUD is caught only by its own check further down.
        if (trimmed.Contains("en Atributos") ||
            trimmed.Contains("in Attributes") ||
            (trimmed.Contains("punto") && trimmed.Contains("disponible")) ||
            (trimmed.Contains("point") && trimmed.Contains("available")))
        {
            return true;
        }

        if (trimmed.StartsWith("Equipamiento:") ||
            trimmed.StartsWith("Equipment:") ||
            trimmed.Contains("Equipar") ||
            trimmed.Contains("Equip") ||
            trimmed.Contains("Desequipar") ||
            trimmed.Contains("Unequip") ||
            trimmed.Contains("auto-equipa") ||
            trimmed.Contains("auto-equips") ||
            trimmed.Contains("[Alt + E]") ||
            trimmed.Contains("[1-8"))
        {
            return true;
        }
        if (trimmed.Contains("Alforjas") ||
            trimmed.Contains("Saddlebags") ||
            trimmed.Contains("[Shift + E]") ||
            trimmed.Contains("[Mayús + E]"))
        {
            return true;
        }
        if (trimmed.Contains("Bioma") || trimmed.Contains("Biome") ||
            trimmed.Contains("Clima") || trimmed.Contains("Climate") ||
            trimmed.Contains("Vetrbarn") || trimmed.Contains("Winter") || trimmed.Contains("Invierno") ||
            trimmed.Contains("Maremoto") || trimmed.Contains("MagicalAurora"))
        {
            return true;
        }
        if (trimmed.Contains("Evolución") || trimmed.Contains("Evolution") ||
            trimmed.Contains("Ascensión") || trimmed.Contains("Ascension") ||
            trimmed.Contains("Ofrenda") || trimmed.Contains("Offering"))
        {
            return true;
        }

        if (trimmed.StartsWith("Aguante:") || trimmed.StartsWith("Stamina:")) return true;
        if (trimmed.StartsWith("Recuperándose:") || trimmed.StartsWith("Recovering:") ||
            trimmed.Contains("Recuperándose:") || trimmed.Contains("Recovering:"))
        {
            // Recovery lines are dropped only when they end in s or s</color>, the two shapes a
            // seconds countdown takes, including the HUD's own recovery entry.
            if (trimmed.EndsWith("s") || trimmed.EndsWith("s</color>")) return true;
        }
        if (trimmed.Contains("Furia Necrótica activa") || trimmed.Contains("Necrotic Fury active") || 
            trimmed.Contains("Velo Espectral activo") || trimmed.Contains("Spectral Veil active") ||
            trimmed.Contains("Vínculo MMO:") || trimmed.Contains("MMO Bond:"))
        {
            return true;
        }

        if (trimmed.Contains("[DOMA PACÍFICA CON COMIDA]") || trimmed.Contains("[PEACEFUL FOOD TAMING]") ||
            trimmed.Contains("[DOMA POR COMBATE AUTORIZADA]") || trimmed.Contains("[COMBAT TAMING AUTHORIZED]") ||
            trimmed.Contains("[REQUIERE PORTAR SU TROFEO]") || trimmed.Contains("[REQUIRES HOLDING TROPHY]") ||
            trimmed.Contains("[DOMA BLOQUEADA]") || trimmed.Contains("[TAMING BLOCKED]") ||
            trimmed.Contains("Modificadores del Tier") || trimmed.Contains("Tier Modifiers") ||
            trimmed.Contains("Bonus de Tier") || trimmed.Contains("Tier Bonus") ||
            trimmed.Contains("[E] Doma por Combate") || trimmed.Contains("[E] Combat Taming"))
        {
            return true;
        }

        // Explicit blocks for compact Nordic header lines (group/order, XP, points, health, season, tier tags)
        if ((trimmed.StartsWith("Group ") || trimmed.StartsWith("Grupo ")) && trimmed.Contains("  |  ") &&
            (trimmed.Contains("Order:") || trimmed.Contains("Orden:"))) return true;
        if ((trimmed.StartsWith("RPG Lv.") || trimmed.StartsWith("Nv. RPG")) && trimmed.Contains("EXP")) return true;
        if (trimmed.Contains("POINTS AVAILABLE! [U Wheel]") || trimmed.Contains("PUNTOS DISPONIBLES! [Rueda U]")) return true;
        if (trimmed.StartsWith("❤") || trimmed.StartsWith("<color=#FF4444>❤</color>")) return true;
        if (trimmed.StartsWith("❄") || trimmed.StartsWith("<color=#70E0FF>❄</color>"))
        {
            if (trimmed.Contains("(Vetrbarn)")) return true;
        }
        // Tag-only lines: a colored block containing a bracket, or a fully bracketed line, naming
        // a tier or undead, shorter than 60 characters and without bonus, damage or armor. For
        // example "<color=#FFD700>[Alpha]</color>" is dropped.
        if ((trimmed.StartsWith("<color=") && trimmed.EndsWith("</color>") && trimmed.Contains("[")) || (trimmed.StartsWith("[") && trimmed.EndsWith("]")))
        {
            string lwrTrimmed = trimmed.ToLowerInvariant();
            if (lwrTrimmed.Contains("[feral]") || lwrTrimmed.Contains("[alpha]") || lwrTrimmed.Contains("[apex]") ||
                lwrTrimmed.Contains("[frostborn]") || lwrTrimmed.Contains("[primal]") || lwrTrimmed.Contains("[astral]") ||
                lwrTrimmed.Contains("[infernal]") || lwrTrimmed.Contains("[ancestral]") || lwrTrimmed.Contains("[cataclísmico]") ||
                lwrTrimmed.Contains("[cataclysmic]") || lwrTrimmed.Contains("[supreme]") || lwrTrimmed.Contains("[undead]"))
            {
                if (trimmed.Length < 60 && !lwrTrimmed.Contains("bonus") && !lwrTrimmed.Contains("damage") && !lwrTrimmed.Contains("armor"))
                {
                    return true;
                }
            }
        }


        return false;
    }

    public static string ExtractExternalModLines(string original)
    {
        // Overload without a name: no line is skipped for matching the creature name, only by the
        // pattern checks.
        return ExtractExternalModLines(original, null);
    }

    public static string ExtractExternalModLines(string original, string cleanName)
    {
        if (string.IsNullOrEmpty(original)) return "";

        // Splits on both newline characters with empty entries removed, so CRLF text yields no
        // blank lines; each line is trimmed, compared to the clean name ignoring case, then
        // filtered. The kept lines are joined by newlines, or an empty string is returned when
        // none remain.
        string[] lines = original.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        var externalLines = new List<string>();

        foreach (string line in lines)
        {
            string trimmed = line.Trim();
            if (string.IsNullOrEmpty(trimmed)) continue;

            // Skip creature display names
            if (!string.IsNullOrEmpty(cleanName) && trimmed.Equals(cleanName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Skip anything coming from TameMate or vanilla stock
            if (IsInternalTameMateOrVanillaLine(trimmed))
            {
                continue;
            }

            // Otherwise, preserve external/other mod lines
            externalLines.Add(trimmed);
        }

        if (externalLines.Count <= 0) return "";
        return string.Join("\n", externalLines.ToArray());
    }
}

/*
 * Lets a creature be tamed through combat. The component hooks the game's attack, damage, hover,
 * death, ownership and disconnect methods and keeps one Session per creature. A session accrues
 * "survived" time from proximity and attack pressure, and once combat is enabled it catches a low
 * or lethal health write. At that point it holds the creature alive at low health and drives the
 * host plugin's completion call through the prefix, transpiler and finalizer chain in this class.
 * Session state is mirrored in shared ZDO keys and coordinated with a server over routed RPCs.
 * Config changes are queued and applied only from Update when Quiescent reports no resolution is
 * in flight; the static origin, damage and completion state carry data from one hook to the next
 * within a single attack.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace GP045
{
    /// <summary>
    /// Unity component attached to the host plugin's GameObject. Almost all state is static because
    /// Harmony hook methods are static; the config, logger and HUD members belong to the one
    /// attached instance, which is reachable statically as `attached` and `instance`.
    /// </summary>
    public sealed class NativeAdapters : MonoBehaviour
    {
        /// <summary>
        /// Harmony id for every patch installed here. HooksPresent only counts patches carrying
        /// this owner, and WatchRequirements treats a plugin with this key as one whose config
        /// affects requirements.
        /// </summary>
        internal const string Owner = "solrerex.tamemate.gp04.development081";
        /// <summary>
        /// Component created by Attach; Attach returns it rather than adding a second one, and
        /// Shutdown clears it only when it is still this instance.
        /// </summary>
        private static NativeAdapters attached;
        /// <summary>
        /// Holds the requested and applied enabled state. Request queues a wish, Take consumes it,
        /// and Change runs the install or uninstall delegate passed by TryActivation.
        /// </summary>
        private static readonly IntegrationActivation activation = new IntegrationActivation();
        /// <summary>
        /// Monotonic local milliseconds since load, read through Now. Every local throttle and
        /// expiry (polls, pending requests, presenter timing) uses it; it is not comparable between
        /// machines, which is why shared ZDO times use WorldNow instead.
        /// </summary>
        private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Random per-process id formatted as 32 hex digits with no dashes; it prefixes session
        /// stamps and notice scopes so they cannot match those of another run.
        /// </summary>
        private static readonly string sessionId = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Encounter sessions keyed by the creature's Unity instance id. Find also checks the
        /// stored Creature reference, so a reused id with a different object is not matched. Get
        /// never lets the count exceed 32.
        /// </summary>
        private static readonly Dictionary<int, Session> sessions = new Dictionary<int, Session>(32);
        /// <summary>
        /// Scratch buffer for Get's sweep of ended sessions; its 32 slots are enough because Get
        /// refuses to add a session once 32 exist, so the sweep never collects more than 32 keys.
        /// </summary>
        private static readonly int[] cleanup = new int[32];
        /// <summary>
        /// Expected hooks per patched game method, recorded by TrackHook before patching and
        /// checked by HooksPresent against Harmony's live patch info.
        /// </summary>
        private static readonly Dictionary<MethodBase, List<string>> observedHooks = new Dictionary<MethodBase, List<string>>();
        private BepInEx.Configuration.ConfigFile Config;
        private BepInEx.Logging.ManualLogSource Logger;
        /// <summary>
        /// Makes Shutdown run once, since both OnDestroy and external callers may invoke it.
        /// </summary>
        private bool shutdown;
        /// <summary>
        /// Local time before which ApplyActivationRequest skips its periodic mode checks; it
        /// advances by 500 ms per check.
        /// </summary>
        private long nextAutoPoll;
        /// <summary>
        /// Shared counter for session nonces, attack action ids and evidence ids. It is
        /// pre-incremented, so the first value is 1 and 0 stays free to mean "no action" in
        /// origin.Action.
        /// </summary>
        private static long nextId;
        /// <summary>
        /// Managed thread id captured in Initialize; Active and TryActivation refuse work on any
        /// other thread so hook state is touched from one thread.
        /// </summary>
        private static int thread;
        /// <summary>
        /// Count of exceptions swallowed by hooks and RPC handlers, shown by gp04dev_status.
        /// </summary>
        private static int errors;
        /// <summary>
        /// True from the install delegate until uninstall or Shutdown; Active requires it, and
        /// Update skips presentation without it.
        /// </summary>
        private static bool installed;
        /// <summary>
        /// Set true in Initialize; it is passed to AllowedMultiplayer and checked in CanEnable.
        /// </summary>
        private static bool testProfile;
        private static Harmony harmony;
        /// <summary>
        /// Describes the attack currently resolving. MeleePre or ProjectilePre sets it and
        /// SourceExit restores the previous value, so a hit caused inside another hit unwinds
        /// correctly. Action 0 means no attack is in flight.
        /// </summary>
        private static OriginFrame origin;
        /// <summary>
        /// Session whose completion call is in progress. CompletePre sets it and CompleteExit
        /// clears it; AttemptPre, EvaluateAccept, EvaluateReject, TamedPre and the transpiler
        /// callbacks use it to recognise the pilot's own call.
        /// </summary>
        private static Session completing;
        /// <summary>
        /// Character and hit of the ApplyDamage call currently running. PilotWriteHealth acts only
        /// when its character matches; DamageExit restores the values saved by DamagePre so nested
        /// calls unwind.
        /// </summary>
        private static Character damageTarget;
        private static HitData damageHit;
        /// <summary>
        /// The delegates from here on are bound once in BindNative, either as compiled getters for
        /// private game fields or as direct delegates to the host plugin's static methods; a
        /// missing one makes BindNative throw.
        /// </summary>
        private static Func<Character, ZNetView> view;
        private static Func<Character, bool> localTamed;
        private static Func<World, string> worldFile;
        private static Action<Character, bool> writeLocalTamed;
        private static Func<Humanoid, Attack> currentAttack;
        private static Func<Attack, Humanoid> attackActor;
        private static Func<Attack, ItemDrop.ItemData> attackWeapon;
        private static Func<Attack, float> attackRange;
        private static Func<Projectile, Character> projectileActor;
        private static Func<Projectile, ItemDrop.ItemData> projectileWeapon;
        private static Func<MonsterAI, Character> target;
        private static Func<Character, bool> peaceful;
        private static Func<Character, bool> blocked;
        private static Func<bool> tamingEnabled;
        private static Func<Character, int> tier;
        private static Func<int> difficulty;
        private static Func<int, bool, float> threshold;
        /// <summary>
        /// Arguments are difficulty, tier and boss flag; returns required survival milliseconds by
        /// combining the config floors with the native rules duration in PressureClock.Duration.
        /// </summary>
        private static Func<int, int, bool, long> approvedSurvivalDuration;
        private static BepInEx.Configuration.ConfigEntry<bool> pilotEnabled;
        private static BepInEx.Configuration.ConfigEntry<int> survivalSeconds;
        private static BepInEx.Configuration.ConfigEntry<int> survivalBase;
        private static Action<string> transitionLog;
        /// <summary>
        /// Native "can tame" rule rebuilt with an out reason parameter so requirement failures can
        /// be shown on the panel.
        /// </summary>
        private static Requirement requirements;
        private static Action<Character, Player> complete;
        private static Action<Character, Player> registerTamed;
        private static Action<Player, float> nativePack;
        private static Action<Player, Character> nativeXp;
        private static Action<int> nativeWhistle;
        /// <summary>
        /// Method handles kept as patch targets and as call sites that the transpilers replace with
        /// the scoped wrappers below.
        /// </summary>
        private static MethodInfo packMethod;
        private static MethodInfo xpMethod;
        private static MethodInfo whistleMethod;
        private static MethodInfo completeMethod;
        private static MethodInfo beforeMethod;
        private static MethodInfo attemptMethod;
        private static MethodInfo registerTamedMethod;
        private static MethodInfo afterMethod;
        private static MethodInfo acceptMethod;
        /// <summary>
        /// Original Accept, called by EvaluateAccept whenever no pilot session claims the call.
        /// </summary>
        private static Func<Character, ZDO, bool> nativeAccept;
        /// <summary>
        /// Creature that PilotWriteHealth just kept alive for a remote actor; DamagePost treats it
        /// as a lethal observation, and DamageExit clears it.
        /// </summary>
        private static Character lastLethalTarget;
        private static Func<Player, float> interactionDistance;
        /// <summary>
        /// Get creates new sessions only while this is true; VisualDetectionPost sets it around its
        /// single Get call, so attack and damage hooks can reach existing sessions but cannot start
        /// one.
        /// </summary>
        private static bool visualDetectionOpen;
        /// <summary>
        /// Local time of the next hover sample; VisualDetectionPost runs its body at most every 250
        /// ms.
        /// </summary>
        private static long nextPhaseOneSample;
        private static Func<MonsterAI, float> minimumAttackInterval;
        /// <summary>
        /// Inventory whose change event is subscribed for panel refreshes; WatchRequirements moves
        /// the subscription when the player's inventory object changes.
        /// </summary>
        private static Inventory requirementInventory;
        /// <summary>
        /// Set once config SettingChanged handlers are attached, so WatchRequirements does not walk
        /// the plugin list again.
        /// </summary>
        private static bool requirementSubscriptions;

        /// <summary>
        /// Idempotent entry point for the host plugin. Unity's bool conversion treats a destroyed
        /// component as false, so a destroyed instance is replaced. Config and Logger are assigned
        /// before Initialize because Initialize reads both.
        /// </summary>
        public static NativeAdapters Attach(BepInEx.BaseUnityPlugin host, BepInEx.Configuration.ConfigFile config)
        {
            if (attached) return attached;
            NativeAdapters adapter = host.gameObject.AddComponent<NativeAdapters>();
            attached = adapter;
            adapter.Config = config;
            adapter.Logger = BepInEx.Logging.Logger.CreateLogSource("TameMate Combat Taming 0.8.5");
            adapter.Logger.LogInfo("TameMate 0.8.5 Combat Taming active: default ON; multiplayer network protocol enabled.");
            adapter.Initialize();
            return adapter;
        }

        /// <summary>
        /// Setting changes only queue a request; Update applies it once nothing is mid-resolution,
        /// so patches are never removed in the middle of a hooked call.
        /// </summary>
        private void ActivationChanged(object sender, EventArgs args)
        {
            activation.Request(pilotEnabled.Value);
        }

        /// <summary>
        /// True when no completion, ApplyDamage or attack origin is in flight and no session is
        /// held, busy or evaluating. Activation changes wait for this because uninstalling mid-call
        /// would leave hook state half-written.
        /// </summary>
        private static bool Quiescent()
        {
            if (completing != null || damageTarget != null || origin.Action != 0L) return false;
            foreach (Session s in sessions.Values)
                if (s.Held || s.PilotBusy || s.EvaluationInFlight) return false;
            return true;
        }

        /// <summary>
        /// Confirms the rules module is active by looking for a prefix on the completion method
        /// whose owner is the taming-rules Harmony id and whose patch method is exactly
        /// BeforeComplete. Returns false when the method has no patches at all.
        /// </summary>
        private static bool OwnsRules()
        {
            Patches p = Harmony.GetPatchInfo(completeMethod);
            if (p == null) return false;
            foreach (Patch x in p.Prefixes)
                if (x.owner == "solrerex.tamemate.taming0740" && (object)x.PatchMethod==(object)beforeMethod) return true;
            return false;
        }

        /// <summary>
        /// Scans every method Harmony has patched for an owner equal to the standalone runtime
        /// plugin id; finding one makes AllowedMultiplayer refuse activation.
        /// </summary>
        private static bool LegacyHooks()
        {
            foreach (MethodBase m in Harmony.GetAllPatchedMethods())
            {
                Patches p = Harmony.GetPatchInfo(m);
                if (p != null && p.Owners.Contains("solrerex.gp045.runtime")) return true;
            }
            return false;
        }

        /// <summary>
        /// Classification is delegated to CombatTamingNetworkProtocol.DetectGameMode from five ZNet
        /// facts; without a ZNet instance (menus, loading) the mode is Unsupported.
        /// </summary>
        private static GameMode CurrentGameMode
        {
            get
            {
                if (ZNet.instance == null) return GameMode.Unsupported;
                bool isServer = ZNet.instance.IsServer();
                bool isDedicated = ZNet.instance.IsDedicated();
                bool isSinglePlayer = ZNet.IsSinglePlayer;
                bool isOpenServer = ZNet.IsOpenServer();
                int peerConnections = ZNet.instance.GetPeerConnections();
                return CombatTamingNetworkProtocol.DetectGameMode(isServer, isDedicated, isSinglePlayer, isOpenServer, peerConnections);
            }
        }

        /// <summary>
        /// Applies one enable or disable change. It must run on the captured thread while
        /// Quiescent, and enabling also needs an allowed mode and authority. It returns whether
        /// activation.Change reported a change, with a reason string when it refuses.
        /// </summary>
        private static bool TryActivation(bool enabled, out string reason)
        {
            reason = "";
            if (Thread.CurrentThread.ManagedThreadId != thread) { reason = "main-thread required"; return false; }
            if (!Quiescent()) { reason = "synchronous resolution still in flight; change deferred"; return false; }
            // Left true when disabling, so turning the feature off is never blocked by mode, owner
            // or rules checks.
            bool allowedMultiplayer = true;
            if (enabled)
            {
                GameMode gm = CurrentGameMode;
                Player p = Player.m_localPlayer;
                ZNetView pv = p ? view((Character)p) : null;
                // Authority holds on a dedicated server, or when the local player exists, is alive
                // and owns a valid ZNetView.
                bool authorityOk = (gm == GameMode.DedicatedServer) || (p && !p.IsDead() && pv && pv.IsValid() && pv.IsOwner());
                allowedMultiplayer = IntegrationActivation.AllowedMultiplayer(
                    testProfile,
                    TestSaveScope(),
                    gm,
                    authorityOk,
                    OwnsRules(),
                    BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("solrerex.gp045.runtime"),
                    LegacyHooks());
                if (!allowedMultiplayer) { reason = "valid session mode/owner/rules required; standalone pilot plugin forbidden"; return false; }
            }
            // The first delegate installs and the second uninstalls. The install delegate throws
            // when HooksPresent finds a missing patch, so a partial install reaches the caller as
            // an exception, which ApplyActivationRequest logs as a closed failure.
            bool changed = activation.Change(
                enabled,
                true,
                allowedMultiplayer,
                delegate ()
                {
                    // installed must be set before HooksPresent, which returns false while it is
                    // false.
                    Install(); installed = true; RegisterRpcs();
                    if (!HooksPresent()) throw new InvalidOperationException("incomplete GP04 hook installation");
                },
                delegate ()
                {
                    // Uninstall order: drop RPC handlers, end every session through DisconnectPre,
                    // mark uninstalled, remove this owner's patches, then forget the expected
                    // hooks.
                    UnregisterRpcs(); DisconnectPre(); installed = false; if (harmony != null) harmony.UnpatchSelf(); observedHooks.Clear();
                });
            if (changed)
            {
                // Audio is built lazily on the first successful enable; SetupPresentation prepares
                // it only when hooks were already installed.
                if (enabled && instance != null && instance.clips.Count == 0) instance.PrepareAudio();
                SafeLog(null, enabled ? "INTEGRATED_ON" : "INTEGRATED_OFF", 0, "mode=" + CurrentGameMode);
            }
            return changed;
        }

        /// <summary>
        /// Called every frame from Update. First it applies a queued request once quiescent; if
        /// something is in flight it returns at once and the request stays queued. Then every 500
        /// ms it reconciles the config flag with the session: auto-enable on a valid session, drop
        /// on an invalid one, disable when the config is off.
        /// </summary>
        private void ApplyActivationRequest()
        {
            if (activation.HasPending)
            {
                if (!Quiescent()) return;
                if (activation.Take(out bool requested))
                {
                    try
                    {
                        if (!TryActivation(requested, out string reason))
                            Logger.LogWarning("GP04 remains unchanged: " + reason);
                    }
                    catch (Exception exception)
                    {
                        Logger.LogWarning("GP04 activation failed closed: " + exception.GetType().Name);
                    }
                }
            }

            // Example: Now=1200 with nextAutoPoll=1000 runs the checks and sets nextAutoPoll to
            // 1700; calls until then return here.
            long now = Now;
            if (now < nextAutoPoll) return;
            nextAutoPoll = now + 500L;

            // Ensure RPCs are registered in case of delayed ZRoutedRpc.instance creation
            if (activation.Enabled && !rpcsRegistered && ZRoutedRpc.instance != null)
            {
                RegisterRpcs();
            }

            // A null entry means Initialize failed before binding, which is treated as "off".
            bool pilotRequested = pilotEnabled != null && pilotEnabled.Value;
            if (pilotRequested)
            {
                GameMode gm = CurrentGameMode;
                bool modeSupported = gm != GameMode.Unsupported;
                // A dedicated server has no local player, so its session counts as loaded from the
                // mode alone.
                bool sessionLoaded = gm == GameMode.DedicatedServer || Player.m_localPlayer != null;
                // Auto-enable runs only when nothing is active, the mode is supported, a world is
                // loaded and TestSaveScope accepts the world and profile.
                if (!activation.Enabled && Quiescent() && modeSupported && sessionLoaded && TestSaveScope())
                {
                    try
                    {
                        if (TryActivation(true, out _))
                            Logger.LogInfo("GP04 auto-activated on " + gm + " session load.");
                    }
                    catch (Exception exception)
                    {
                        Logger.LogWarning("GP04 auto-activation failed closed: " + exception.GetType().Name);
                    }
                }
                else if (activation.Enabled && Quiescent())
                {
                    // The same three conditions used for auto-enable; losing any of them while
                    // active drops activation.
                    bool sessionOk = modeSupported && sessionLoaded && TestSaveScope();
                    if (!sessionOk)
                    {
                        try { TryActivation(false, out _); Logger.LogWarning("GP04 fail-closed safety drop: world session exited or no longer valid (" + gm + ")"); }
                        catch (Exception exception) { Logger.LogWarning("GP04 safety drop failed: " + exception.GetType().Name); }
                    }
                }
            }
            else if (activation.Enabled && Quiescent())
            {
                // Config is off but hooks are still active, so they are removed at the next
                // quiescent poll.
                try { TryActivation(false, out _); }
                catch (Exception exception) { Logger.LogWarning("GP04 config disable failed: " + exception.GetType().Name); }
            }
        }

        /// <summary>
        /// Tears everything down once. A queued request is discarded and activation abandoned
        /// before anything else so no later Update can reinstall. Presentation disposal errors are
        /// swallowed so the finally block still unpatches and releases `attached`.
        /// </summary>
        public void Shutdown()
        {
            if (shutdown) return;
            shutdown = true;
            activation.Take(out _);
            activation.Abandon();
            installed = false;
            if (pilotEnabled != null) pilotEnabled.SettingChanged -= ActivationChanged;
            UnregisterRpcs();
            try { DisposePresentation(); } catch { }
            finally
            {
                DisconnectPre();
                if (harmony != null) harmony.UnpatchSelf();
                observedHooks.Clear();
                if (ReferenceEquals(attached, this)) attached = null;
            }
        }

        /// <summary>
        /// Local monotonic milliseconds; see clock.
        /// </summary>
        private static long Now { get { return clock.ElapsedMilliseconds; } }
        /// <summary>
        /// Checked by every hook and handler: when false they fall through to native behaviour, and
        /// the thread test keeps off-thread calls away from shared static state.
        /// </summary>
        private static bool Active { get { return installed && activation.Enabled && Thread.CurrentThread.ManagedThreadId == thread; } }

        /// <summary>
        /// Collects the world name through the reflected m_worldName getter and the profile
        /// filename, using empty strings when either is unavailable, and leaves the decision to
        /// NativePolicy.MultiplayerSaveScope. It returns false without ZNet.
        /// </summary>
        private static bool TestSaveScope()
        {
            if (ZNet.instance == null) return false;
            GameMode mode = CurrentGameMode;
            string worldName = (ZNet.instance.GetWorld() != null && worldFile!=null ? (worldFile(ZNet.instance.GetWorld()) ?? "") : "");
            string profile = Game.instance != null && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetFilename() : "";
            return NativePolicy.MultiplayerSaveScope(mode, worldName, profile);
        }

        /// <summary>
        /// Compiles an expression that reads a private instance field. The field's type must equal
        /// V exactly, so a base or derived type also throws MissingFieldException and stops
        /// BindNative.
        /// </summary>
        private static Func<T, V> Getter<T, V>(string field)
        {
            FieldInfo f = AccessTools.Field(typeof(T), field);
            if (f == null || f.FieldType != typeof(V)) throw new MissingFieldException(typeof(T).FullName, field);
            var parameter = System.Linq.Expressions.Expression.Parameter(typeof(T), "instance");
            return System.Linq.Expressions.Expression.Lambda<Func<T, V>>(System.Linq.Expressions.Expression.Field(parameter, f), parameter).Compile();
        }

        /// <summary>
        /// SHA-256 of the file's bytes as uppercase hex with the dashes from BitConverter removed,
        /// the format the hash comparisons in BindNative use.
        /// </summary>
        private static string Hash(string path)
        {
            using (System.IO.FileStream stream=System.IO.File.OpenRead(path))
            using (System.Security.Cryptography.SHA256 sha256=System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "");
        }

        /// <summary>
        /// Reads a static field and casts it to T; a missing field, a null value or a wrong type
        /// all throw, so a rules module without the expected members stops binding.
        /// </summary>
        private static T Field<T>(Type type, string name) where T : class
        {
            FieldInfo f = AccessTools.Field(type, name);
            T value = f == null ? null : f.GetValue(null) as T;
            if (value == null) throw new MissingFieldException(type.FullName, name);
            return value;
        }

        /// <summary>
        /// Binds a static method to delegate type T. A null method throws here, and
        /// Delegate.CreateDelegate throws when the signature does not fit T.
        /// </summary>
        private static T Bind<T>(MethodInfo m) where T : class
        {
            if (m == null) throw new MissingMethodException();
            return Delegate.CreateDelegate(typeof(T), m) as T;
        }

        /// <summary>
        /// One-time setup in a fixed order: capture the thread, bind config, migrate, bind native
        /// members, check deployment approval, register console commands and presentation, then
        /// subscribe to the setting and queue the initial request. Any exception unpatches and
        /// leaves the component inert.
        /// </summary>
        private void Initialize()
        {
            try
            {
                thread = Thread.CurrentThread.ManagedThreadId;
        
                testProfile = true;
                // Schema-versioned migration: run once on version bump, then respect user's permanent choice.
                BepInEx.Configuration.ConfigEntry<int> schemaVersion = Config.Bind("CombatTaming", "ConfigSchemaVersion", 0, "Internal schema version for automatic CombatTaming settings migration.");
                // Enabled defaults to true; the migration below forces it true once for configs
                // written before schema 1.
                pilotEnabled=Config.Bind("CombatTaming", "Enabled", true, "Singleplayer combat taming (GP-04); enabled by default. No durable recovery or prelethal XP/Pack/Whistle.");
                // Example: an old config with Enabled=false and schema 0 becomes Enabled=true and
                // schema 1 and is saved. On later loads schema is 1, so a user's false is kept.
                if (schemaVersion.Value < 1)
                {
                    if (!pilotEnabled.Value)
                    {
                        pilotEnabled.Value = true;
                        if (Logger != null) Logger.LogInfo("Migrated legacy configuration to CombatTaming.Enabled = true (Schema v1).");
                    }
                    schemaVersion.Value = 1;
                    Config.Save();
                }
                // Defensive-time floor combined with the native duration in
                // PressureClock.Duration; the base value below is limited to 10 to 60 seconds by
                // its AcceptableValueRange.
                survivalSeconds = Config.Bind("Pilot", "MinimumSurvivalSeconds", 10, "TEST-only active defensive time floor; max with native difficulty/boss duration. Not final balance.");
                survivalBase = Config.Bind("Pilot", "SurvivalBaseSeconds", 15, new BepInEx.Configuration.ConfigDescription("Experimental real-pressure base, plus tier and native difficulty offsets; not final balance.", new BepInEx.Configuration.AcceptableValueRange<int>(10, 60)));
                transitionLog = message => Logger.LogWarning("GP04 " + message);
        
                BindNative();
                // Returning here leaves no hooks, no controls and no activation request, so the
                // feature stays off for the whole run.
                if (!NativePolicy.DeploymentApproved) { Logger.LogWarning("GP04 SAFETY BLOCKED: pilot capability disabled. No hooks installed."); return; }
                SetupControls();
                // Presentation failure only sets hudFailed; gameplay hooks can still be installed.
                try { SetupPresentation(); }
                catch (Exception exception) { hudFailed = true; Logger.LogWarning("GP04 presentation unavailable; gameplay hooks retained: " + exception.GetType().Name); }
                pilotEnabled.SettingChanged += ActivationChanged;
                // Only queues the request; Update installs hooks once the session allows it.
                if (pilotEnabled.Value) activation.Request(true);
            }
            catch (Exception initializationException) { installed = false; if (harmony != null) harmony.UnpatchSelf(); Logger.LogWarning("GP045 disabled: " + initializationException.GetType().Name); }
        }

        /// <summary>
        /// Activation is evaluated before presentation so a frame never draws notices for hooks
        /// that were just removed.
        /// </summary>
        private void Update() { ApplyActivationRequest(); if (!installed) return; PresentationUpdate(); }
        /// <summary>
        /// Refuses to bind unless the game assembly matches one of three accepted hashes, the host
        /// and companion plugin assemblies match their hashes and this assembly is version 0.8.5.0.
        /// After that, every rule, policy, reward, field and method reference is bound; any missing
        /// member throws and Initialize disables the feature.
        /// </summary>
        private static void BindNative()
        {
            if (Hash(typeof(Character).Assembly.Location)!="9F959C0396EC4240D47FCBE5D0D062C428CC627244506DB5EA567F9D77B2B769" && Hash(typeof(Character).Assembly.Location)!="B885C68E7F4865BB398543D4A36246B68B547DED9A0FCB8D1CEFE5F762EA3BA0" && Hash(typeof(Character).Assembly.Location)!="4299A2E2C22CBDBE52C1985E20319CB6F7C602945EDCC703AC48E4C153BA2373") throw new InvalidOperationException("native hash");
            // Dictionary indexer, so a missing host plugin throws KeyNotFoundException and aborts
            // binding.
            Assembly c = BepInEx.Bootstrap.Chainloader.PluginInfos["solrerex.tamemate"].Instance.GetType().Assembly;
            Assembly assembly = typeof(NativeAdapters).Assembly;
            Assembly ocean = typeof(TameMate.SoldaVia.RevisionRuntime).Assembly;
            if (Hash(c.Location) != "23B101096CD78740CCE019E4C6CB361BC34B20B359510AE8532BBC11F43DACEE" ||
                !ReferenceEquals(assembly, typeof(NativeAdapters).Assembly) || assembly.GetName().Version != new Version("0.8.5.0") ||
                Hash(ocean.Location) != "7D92871CBA5C0C2FDF43C2B51A93E8A7B247451661C8499022D43ADF08497111") throw new InvalidOperationException("module hash");
            Type ruleType = assembly.GetType("TameMate.Lineages.TamingRules0740", true);
            Type policyType = assembly.GetType("TameMate.Lineages.TamingPolicy0740", true);
            peaceful = Bind<Func<Character, bool>>(AccessTools.Method(ruleType, "PeacefulTarget"));
            blocked = Field<Func<Character, bool>>(ruleType, "Blocked");
            tamingEnabled = Field<Func<bool>>(ruleType, "Enabled");
            tier = Field<Func<Character, int>>(ruleType, "Tier");
            difficulty = Field<Func<int>>(ruleType, "Difficulty");
            Delegate requirementDelegate = Field<Delegate>(ruleType, "CanTame");
            // The stored CanTame delegate is rebuilt from its target and method so it can be
            // called through the Requirement signature with its out reason.
            requirements = (Requirement)Delegate.CreateDelegate(typeof(Requirement), requirementDelegate.Target, requirementDelegate.Method);
            threshold = Bind<Func<int, bool, float>>(AccessTools.Method(policyType, "Threshold"));
            Func<int, bool, float> duration = Bind<Func<int, bool, float>>(AccessTools.Method(policyType, "Duration"));
            // Config values are read at each call, so edits apply to sessions created afterwards.
            // Example: difficulty 2, tier 3, not boss passes both config values, tier 3 and the
            // native Duration(2,false) to PressureClock.Duration.
            approvedSurvivalDuration = delegate (int d, int t, bool b) { return PressureClock.Duration(survivalSeconds.Value, survivalBase.Value, t, duration(d, b)); };
            minimumAttackInterval = Getter<MonsterAI, float>("m_minAttackInterval");
            interactionDistance = Getter<Player, float>("m_maxInteractDistance");
            beforeMethod = AccessTools.Method(ruleType, "BeforeComplete");
            afterMethod = AccessTools.Method(ruleType, "AfterDamage");
            completeMethod = AccessTools.Method(c.GetType("TameMate.UniversalTamingEngine", true), "CompleteCombatTaming");
            complete = Bind<Action<Character, Player>>(completeMethod);
            registerTamedMethod = AccessTools.Method(assembly.GetType("TameMate.MasteriesSystem", true), "RegisterTamedCreature");
            registerTamed = Bind<Action<Character, Player>>(registerTamedMethod);
            attemptMethod = AccessTools.Method(typeof(TameMate.SoldaVia.RevisionRuntime), "Attempt");
            acceptMethod = AccessTools.Method(typeof(TameMate.SoldaVia.RevisionRuntime), "Accept");
            nativeAccept = Bind<Func<Character, ZDO, bool>>(acceptMethod);
            packMethod = AccessTools.Method(c.GetType("TameMate.SkillsEngine", true), "RaisePackMastery");
            xpMethod = AccessTools.Method(c.GetType("TameMate.EpicMMOBridge", true), "AwardTamingExp");
            whistleMethod = AccessTools.Method(c.GetType("TameMate.WhistleAudio", true), "Emit");
            nativePack = Bind<Action<Player, float>>(packMethod);
            nativeXp = Bind<Action<Player, Character>>(xpMethod);
            // The whistle's first parameter must be an int-backed enum on a static void method;
            // otherwise the compiled call below could not convert from int.
            Type kind = whistleMethod.GetParameters()[0].ParameterType;
            if (!kind.IsEnum || Enum.GetUnderlyingType(kind) != typeof(int) || !whistleMethod.IsStatic || whistleMethod.ReturnType != typeof(void)) throw new InvalidOperationException("whistle signature");
            var whistleKind = System.Linq.Expressions.Expression.Parameter(typeof(int), "kind");
            // Compiles kind => Emit((EnumType)kind), so ScopedWhistle can forward an int without
            // naming the host's enum type.
            nativeWhistle = System.Linq.Expressions.Expression.Lambda<Action<int>>(System.Linq.Expressions.Expression.Call(whistleMethod, System.Linq.Expressions.Expression.Convert(whistleKind, kind)), whistleKind).Compile();
            view = Getter<Character, ZNetView>("m_nview");
            currentAttack = Getter<Humanoid, Attack>("m_currentAttack");
            localTamed = Getter<Character, bool>("m_tamed");
            worldFile = Getter<World, string>("m_worldName");
            { var character = System.Linq.Expressions.Expression.Parameter(typeof(Character),"character"); var tm = System.Linq.Expressions.Expression.Parameter(typeof(bool),"tamed"); writeLocalTamed = System.Linq.Expressions.Expression.Lambda<Action<Character,bool>>(System.Linq.Expressions.Expression.Assign(System.Linq.Expressions.Expression.Field(character,AccessTools.Field(typeof(Character),"m_tamed")),tm),character,tm).Compile(); }
            attackActor = Getter<Attack, Humanoid>("m_character");
            attackWeapon = Getter<Attack, ItemDrop.ItemData>("m_weapon");
            attackRange = Getter<Attack, float>("m_attackRange");
            projectileActor = Getter<Projectile, Character>("m_owner");
            projectileWeapon = Getter<Projectile, ItemDrop.ItemData>("m_weapon");
            target = Getter<MonsterAI, Character>("m_targetCreature");
        }

        /// <summary>
        /// Records the expected names before patching so HooksPresent can tell whether Harmony kept
        /// every one. Null names mean "no hook of that kind".
        /// </summary>
        private static void Patch(MethodBase method, string pre, string post, string finalizer = null)
        {
            if (method == null) throw new MissingMethodException();
            TrackHook(method, pre, post, finalizer);
            harmony.Patch(method, pre == null ? null : Hook(pre), post == null ? null : Hook(post), null, finalizer == null ? null : Hook(finalizer));
        }

        /// <summary>
        /// Maximum priority plus an explicit "before" the rules owner makes these hooks run ahead
        /// of the rules module's own patches on shared targets.
        /// </summary>
        private static HarmonyMethod Hook(string name)
        {
            return new HarmonyMethod(typeof(NativeAdapters), name) { priority = int.MaxValue, before = new string[] { "solrerex.tamemate.taming0740" } };
        }

        /// <summary>
        /// Creates a fresh Harmony instance and hooks every target. Patch has no transpiler slot,
        /// so Attack.Update, ApplyDamage, the completion method and Attempt get their transpilers
        /// through harmony.Patch with a separate TrackHook. A missing target throws
        /// MissingMethodException into the install delegate.
        /// </summary>
        private static void Install()
        {
            harmony = new Harmony(Owner);
            observedHooks.Clear();
            // Hover sampling drives session creation through VisualDetectionPost.
            Patch(AccessTools.Method(typeof(Player), "UpdateHover", Type.EmptyTypes), null, "VisualDetectionPost");
            Patch(AccessTools.Method(typeof(MonsterAI), "UpdateTarget", new Type[] { typeof(Humanoid), typeof(float), typeof(bool).MakeByRefType(), typeof(bool).MakeByRefType() }), null, "SensedPost");
            MethodInfo attackUpdate = AccessTools.Method(typeof(Attack), "Update", new Type[] { typeof(float) });
            TrackHook(attackUpdate, "AttackTimeTranspiler");
            // Records monster threat attacks and local player attacks when StartAttack reports
            // success.
            Patch(AccessTools.Method(typeof(Humanoid), "StartAttack", new Type[] { typeof(Character), typeof(bool) }), null, "AttackPost");
            harmony.Patch(AccessTools.Method(typeof(Attack), "Update", new Type[] { typeof(float) }), null, null, Hook("AttackTimeTranspiler"));
            // Finalizer SourceExit restores origin even if the melee or projectile code throws.
            Patch(AccessTools.Method(typeof(Attack), "DoMeleeAttack", Type.EmptyTypes), "MeleePre", null, "SourceExit");
            Patch(AccessTools.Method(typeof(Projectile), "OnHit", new Type[] { typeof(Collider), typeof(Vector3), typeof(bool), typeof(Vector3) }), "ProjectilePre", null, "SourceExit");
            Patch(AccessTools.Method(typeof(Humanoid), "BlockAttack", new Type[] { typeof(HitData), typeof(Character) }), "BlockPre", "BlockPost");
            Patch(AccessTools.Method(typeof(Player), "HitWhileDodging", Type.EmptyTypes), "DodgePre", null);
            // ApplyDamage gets a prefix, postfix, transpiler and finalizer: DamagePre records
            // context, the transpiler sends SetHealth through PilotWriteHealth, DamagePost records
            // attribution, and DamageExit runs completion after the native call returns.
            Patch(AccessTools.Method(typeof(Character), "ApplyDamage", new Type[] { typeof(HitData), typeof(bool), typeof(bool), typeof(HitData.DamageModifier) }), "DamagePre", "DamagePost");
            MethodInfo damage = AccessTools.Method(typeof(Character), "ApplyDamage", new Type[] { typeof(HitData), typeof(bool), typeof(bool), typeof(HitData.DamageModifier) });
            TrackHook(damage, "LethalTranspiler", "DamageExit");
            harmony.Patch(damage, null, null, Hook("LethalTranspiler"), Hook("DamageExit"));
            // Prefixes on the rules module's own methods keep it from acting on creatures this
            // pilot owns.
            Patch(afterMethod, "LegacyDamageGate", null);
            Patch(beforeMethod, "LegacyCompleteGate", null);
            Patch(completeMethod, "CompletePre", null, "CompleteExit");
            TrackHook(completeMethod, "CompleteGuardTranspiler");
            harmony.Patch(completeMethod, null, null, Hook("CompleteGuardTranspiler"));
            Patch(attemptMethod, "AttemptPre", "AttemptPost", "AttemptExit");
            TrackHook(attemptMethod, "DecisionTranspiler");
            harmony.Patch(attemptMethod, null, null, Hook("DecisionTranspiler"));
            // Observes the native tamed RPC to mark the session's tame transition.
            Patch(AccessTools.Method(typeof(Character), "RPC_SetTamed", new Type[] { typeof(long), typeof(bool) }), "TamedPre", "TamedPost");
            // Follows ZDO ownership changes so a session's stamp tracks its owner or ends when
            // ownership is lost.
            Patch(AccessTools.Method(typeof(ZDO), "SetOwnerInternal", new Type[] { typeof(long) }), "OwnerPre", null);
            Patch(AccessTools.Method(typeof(ZNet), "Disconnect", new Type[] { typeof(ZNetPeer) }), "DisconnectPre", null);
            Patch(AccessTools.Method(typeof(Character), "OnDestroy", Type.EmptyTypes), "DestroyedPre", null);
            Patch(AccessTools.Method(typeof(Character), "OnDeath", Type.EmptyTypes), "DeathPre", null);
            Patch(AccessTools.Method(typeof(Player), "OnDeath", Type.EmptyTypes), "PlayerDiedPre", null);
            // Idempotent; the install delegate calls it again.
            RegisterRpcs();
        }

        /// <summary>
        /// Adds each non-null name once per target; repeated installs after observedHooks.Clear
        /// start fresh.
        /// </summary>
        private static void TrackHook(MethodBase targetMethod, params string[] names)
        {
            List<string> hooks;
            if (!observedHooks.TryGetValue(targetMethod, out hooks))
            {
                hooks = new List<string>();
                observedHooks.Add(targetMethod, hooks);
            }
            foreach (string name in names)
                if (name != null && !hooks.Contains(name)) hooks.Add(name);
        }

        /// <summary>
        /// Returns true only if every tracked method still has every expected hook name among this
        /// owner's prefixes, postfixes, transpilers or finalizers. An empty map or an uninstalled
        /// state counts as absent.
        /// </summary>
        private static bool HooksPresent()
        {
            if (!installed || observedHooks.Count == 0) return false;
            foreach (KeyValuePair<MethodBase, List<string>> hook in observedHooks)
            {
                Patches p = Harmony.GetPatchInfo(hook.Key);
                if (p == null) return false;
                foreach (string name in hook.Value)
                {
                    bool found = false;
                    foreach (var group in new[] { p.Prefixes, p.Postfixes, p.Transpilers, p.Finalizers })
                        foreach (Patch x in group)
                            if (x.owner == Owner && x.PatchMethod.Name == name) found = true;
                    if (!found) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reports whether the current session would allow enabling; in this class only
        /// gp04dev_status calls it. A dedicated server skips the player checks.
        /// </summary>
        private static bool CanEnable()
        {
            GameMode mode = CurrentGameMode;
            if (!testProfile || !TestSaveScope() || mode == GameMode.Unsupported) return false;
            if (mode == GameMode.DedicatedServer) return HooksPresent();
            if (!Player.m_localPlayer) return false;
            ZNetView pv = view(Player.m_localPlayer);
            return pv && pv.IsValid() && pv.IsOwner() && !Player.m_localPlayer.IsDead() && HooksPresent();
        }

        // ============================================================================
        // MULTIPLAYER NETWORK PROTOCOL (GP04.4): ZRoutedRpc Custom Registration & Handlers
        // ============================================================================
        private static readonly Dictionary<ZDOID, PendingCaptureRequest> pendingCaptureRequests = new Dictionary<ZDOID, PendingCaptureRequest>();
        /// <summary>
        /// Set when all six handlers registered; reset in UnregisterRpcs even if removal fails.
        /// </summary>
        private static bool rpcsRegistered = false;

        /// <summary>
        /// Request queued by RPC_RequestCombatCapture; its times are local Now milliseconds and
        /// ExpiresAt is 1500 ms after receipt.
        /// </summary>
        public sealed class PendingCaptureRequest
        {
            public ZDOID TargetUid;
            public long ActorId;
            public long SenderPeer;
            public long Nonce;
            public int Tier;
            public int Difficulty;
            public long ReceivedTime;
            public long ExpiresAt;
        }

        /// <summary>
        /// Harmony state passed from CompletePre to CompleteExit; Rewards is the scope CompleteExit
        /// must exit even when no session was claimed.
        /// </summary>
        public struct CompletionFrame
        {
            public Session Session;
            public RewardCallScope.Frame Rewards;
        }

        /// <summary>
        /// Harmony state passed from DamagePre to DamagePost and DamageExit. It keeps the previous
        /// damage context for restoration, pre-hit health for comparisons, and attribution data for
        /// creatures this machine owns.
        /// </summary>
        public struct DamageFrame
        {
            public Session Session;
            public float Health;
            public float Maximum;
            public OriginFrame Origin;
            public Character PreviousTarget;
            public HitData PreviousHit;
            public long AttackerPlayerId;
            public bool IsOwner;
        }

        /// <summary>
        /// One attack's identity; Ranged selects whether Object (a Projectile) or Attack is the
        /// source.
        /// </summary>
        public struct OriginFrame
        {
            public long Action;
            public Character Actor;
            public ItemDrop.ItemData Weapon;
            public Attack Attack;
            public UnityEngine.Object Object;
            public bool Ranged;
        }

        /// <summary>
        /// Signature the native CanTame delegate is rebound to, so requirement checks also return a
        /// readable reason.
        /// </summary>
        private delegate bool Requirement(Player p, Character c, out string reason);

        /// <summary>
        /// State from TamedPre to TamedPost: the session and whether the creature was already tamed
        /// before the RPC ran.
        /// </summary>
        public struct RpcFrame
        {
            public Session Session;
            public bool Tamed;
        }

        /// <summary>
        /// Registers the six routed handlers by name; it does nothing once registered or while
        /// ZRoutedRpc is missing. A failure is counted and leaves the flag false, so the 500 ms
        /// poll retries.
        /// </summary>
        private static void RegisterRpcs()
        {
            if (rpcsRegistered || ZRoutedRpc.instance == null) return;
            try
            {
                ZRoutedRpc.instance.Register<ZPackage>("TM_RPC_RequestCombatCapture", RPC_RequestCombatCapture);
                ZRoutedRpc.instance.Register<ZPackage>("TM_RPC_AckCombatCapture", RPC_AckCombatCapture);
                ZRoutedRpc.instance.Register<ZPackage>("TM_RPC_ThreatPing", RPC_ThreatPing);
                ZRoutedRpc.instance.Register<ZPackage>("TM_RPC_ResolveCombatCapture", RPC_ResolveCombatCapture);
                ZRoutedRpc.instance.Register<ZPackage>("TM_RPC_CancelCombatCapture", RPC_CancelCombatCapture);
                ZRoutedRpc.instance.Register<ZPackage>("TM_RPC_CombatHitAttribution", RPC_CombatHitAttribution);
                rpcsRegistered = true;
            }
            catch { errors++; }
        }

        /// <summary>
        /// Removes the six handlers by reflecting into ZRoutedRpc's private m_functions dictionary
        /// and deleting the keys given by each name's GetStableHashCode. Errors are counted, and
        /// the flag is cleared either way so a later install registers again.
        /// </summary>
        private static void UnregisterRpcs()
        {
            if (!rpcsRegistered || ZRoutedRpc.instance == null) return;
            try
            {
                System.Reflection.FieldInfo funField = AccessTools.Field(typeof(ZRoutedRpc), "m_functions");
                if (funField != null)
                {
                    object dict = funField.GetValue(ZRoutedRpc.instance);
                    System.Collections.IDictionary dictionary = dict as System.Collections.IDictionary;
                    if (dictionary != null)
                    {
                        dictionary.Remove("TM_RPC_RequestCombatCapture".GetStableHashCode());
                        dictionary.Remove("TM_RPC_AckCombatCapture".GetStableHashCode());
                        dictionary.Remove("TM_RPC_ThreatPing".GetStableHashCode());
                        dictionary.Remove("TM_RPC_ResolveCombatCapture".GetStableHashCode());
                        dictionary.Remove("TM_RPC_CancelCombatCapture".GetStableHashCode());
                        dictionary.Remove("TM_RPC_CombatHitAttribution".GetStableHashCode());
                    }
                }
            }
            catch { errors++; }
            finally { rpcsRegistered = false; }
        }

        /// <summary>
        /// Wire order is uid, actor, nonce, accepted, reason code, survival ms, until (world
        /// ticks); RPC_AckCombatCapture reads in the same order.
        /// </summary>
        private static void SendAck(long targetPeer, ZDOID targetUid, long actorId, long nonce, bool accepted, CombatRejectReason reason, long survivalMs, long until)
        {
            if (ZRoutedRpc.instance == null) return;
            try
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(targetUid);
                pkg.Write(actorId);
                pkg.Write(nonce);
                pkg.Write(accepted);
                pkg.Write((int)reason);
                pkg.Write(survivalMs);
                pkg.Write(until);
                ZRoutedRpc.instance.InvokeRoutedRPC(targetPeer, "TM_RPC_AckCombatCapture", new object[] { pkg });
            }
            catch { errors++; }
        }

        /// <summary>
        /// Sent to every peer; RPC_ResolveCombatCapture reads the same order and skips the nonce.
        /// cd is a cooldown in milliseconds.
        /// </summary>
        private static void BroadcastResolution(ZDOID targetUid, long actorId, long nonce, bool success, int reason, long cd)
        {
            if (ZRoutedRpc.instance == null) return;
            try
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(targetUid);
                pkg.Write(actorId);
                pkg.Write(nonce);
                pkg.Write(success);
                pkg.Write(reason);
                pkg.Write(cd);
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "TM_RPC_ResolveCombatCapture", new object[] { pkg });
            }
            catch { errors++; }
        }

        /// <summary>
        /// Drops server-side requests whose local expiry has passed and tells each sender it was
        /// rejected. Keys are collected first because the dictionary cannot change while being
        /// enumerated. Example: ExpiresAt 2500 and now 2501 expires; now 2500 does not.
        /// </summary>
        private static void CleanupPendingRequests(long now)
        {
            if (pendingCaptureRequests.Count == 0) return;
            List<ZDOID> expired = null;
            foreach (KeyValuePair<ZDOID, PendingCaptureRequest> kvp in pendingCaptureRequests)
            {
                if (now > kvp.Value.ExpiresAt)
                {
                    if (expired == null) expired = new List<ZDOID>();
                    expired.Add(kvp.Key);
                }
            }
            if (expired != null)
            {
                foreach (ZDOID uid in expired)
                {
                    if (pendingCaptureRequests.TryGetValue(uid, out PendingCaptureRequest req))
                    {
                        pendingCaptureRequests.Remove(uid);
                        SendAck(req.SenderPeer, req.TargetUid, req.ActorId, req.Nonce, false, CombatRejectReason.PeacefulOrExempt, 0L, 0L);
                    }
                }
            }
        }

        // The shared record (tm_combat_until, tm_hit_time, tm_combat_threat) is read by other
        // machines, so its times are world milliseconds, which every peer shares.
        private static long WorldNow { get { return ZNet.instance.GetTime().Ticks / 10000L; } }

        /// <summary>
        /// Starts a server-approved encounter: duration defaults to 15000 ms unless policy returns
        /// one (boss is passed as false). The lock is written through zdo.Set overloads, the hit
        /// evidence is cleared so it cannot start another encounter, and the sender is acked.
        /// Example: 20000 ms gives until = now ticks + 200,000,000.
        /// </summary>
        private static void ExecuteServerCaptureInitiation(ZDO zdo, long senderPeer, ZDOID targetUid, long actorId, long nonce, int tier, int difficultyVal)
        {
            long dur = 15000L;
            if (approvedSurvivalDuration != null && NativePolicy.TrySurvivalDuration(approvedSurvivalDuration, difficultyVal, tier, false, out long d))
                dur = d;

            CombatTamingNetworkProtocol.ApplyEncounterLock(zdo.Set, zdo.Set, actorId, dur, nonce, WorldNow);
            zdo.Set("tm_hit_actor", 0L);
            zdo.Set("tm_hit_time", 0L);

            SendAck(senderPeer, targetUid, actorId, nonce, true, CombatRejectReason.None, dur, ZNet.instance.GetTime().Ticks + dur * 10000L);
        }

        /// <summary>
        /// Server handler for a client's capture request. It reads the fixed fields and the
        /// optional trailing ones, takes the actor from the peer record rather than the client's
        /// claim, and rejects on identity, clock skew, missing target, distance or lock state. It
        /// then starts the encounter if fresh hit evidence exists, or queues the request for
        /// RPC_CombatHitAttribution.
        /// </summary>
        private static void RPC_RequestCombatCapture(long sender, ZPackage pkg)
        {
            if (!Active || pkg == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try
            {
                ZDOID targetUid = pkg.ReadZDOID();
                long nonce = pkg.ReadLong();
                long clientNowTicks = pkg.ReadLong();
                int requestTier = pkg.ReadInt();
                int requestDifficulty = pkg.ReadInt();

                ZDOID clientMasterUid = ZDOID.None;
                long clientPlayerId = 0L;
                // Trailing fields are read only when bytes remain, so shorter packets from senders
                // that omit them are still accepted.
                if (pkg.Size() > pkg.GetPos()) clientMasterUid = pkg.ReadZDOID();
                if (pkg.Size() > pkg.GetPos()) clientPlayerId = pkg.ReadLong();

                // Detect protocol v2 extension field containing client-attested origin and weapon identity
                if (pkg.Size() > pkg.GetPos()) pkg.ReadString();
                // Both strings are consumed but not used.
                if (pkg.Size() > pkg.GetPos()) pkg.ReadString();

                long actorId = 0L;
                ZDOID actorZdoid = ZDOID.None;

                if (sender == ZRoutedRpc.Everybody) // Listen-server local host path
                {
                    if (Player.m_localPlayer == null) return;
                    actorId = Player.m_localPlayer.GetPlayerID();
                    actorZdoid = Player.m_localPlayer.GetZDOID();
                }
                else
                {
                    ZNetPeer peer = ZNet.instance.GetPeer(sender);
                    if (peer == null) return;

                    // Authentication guard: Peer character must not be none
                    if (peer.m_characterID.IsNone())
                    {
                        // The peer has no character yet, so the sender peer id stands in for the
                        // actor; the client handler accepts an actor equal to its player id or its
                        // owner id.
                        SendAck(sender, targetUid, sender, nonce, false, CombatRejectReason.ActorDeadOrMissing, 0L, 0L);
                        return;
                    }

                    // Optional defensive check: ensure claimed character ID matches session peer character
                    if (!clientMasterUid.IsNone() && clientMasterUid != peer.m_characterID)
                    {
                        SendAck(sender, targetUid, sender, nonce, false, CombatRejectReason.ActorDeadOrMissing, 0L, 0L);
                        return;
                    }
                    if (clientPlayerId != 0L && peer.m_playerID != 0L && clientPlayerId != peer.m_playerID)
                    {
                        SendAck(sender, targetUid, sender, nonce, false, CombatRejectReason.ActorDeadOrMissing, 0L, 0L);
                        return;
                    }

                    // The peer record's player id wins; the client-sent id is used only when the
                    // peer has none.
                    actorId = peer.m_playerID != 0L ? peer.m_playerID : clientPlayerId;
                    actorZdoid = peer.m_characterID;
                }

                if (actorId == 0L || actorZdoid.IsNone()) return;

                // Active 15000 ms protection window of request message
                if (clientNowTicks > 0L && Math.Abs(ZNet.instance.GetTime().Ticks - clientNowTicks) > 15000L * 10000L)
                {
                    SendAck(sender, targetUid, actorId, nonce, false, CombatRejectReason.TimeoutExpired, 0L, 0L);
                    return;
                }

                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(targetUid) : null;
                if (zdo == null)
                {
                    SendAck(sender, targetUid, actorId, nonce, false, CombatRejectReason.ActorDeadOrMissing, 0L, 0L);
                    return;
                }

                // Server-side authoritative XY distance validation (skip for listen-server host)
                if (sender != ZRoutedRpc.Everybody && ZDOMan.instance != null)
                {
                    ZDO actorZdo = ZDOMan.instance.GetZDO(actorZdoid);
                    if (actorZdo != null)
                    {
                        float sqrDist = (actorZdo.GetPosition() - zdo.GetPosition()).sqrMagnitude;
                        if (sqrDist > 1600.0f) // 40m squared
                        {
                            SendAck(sender, targetUid, actorId, nonce, false, CombatRejectReason.ActorDeadOrMissing, 0L, 0L);
                            return;
                        }
                    }
                }

                long ownerActor = zdo.GetLong("tm_combat_actor", 0L);
                int state = zdo.GetInt("tm_combat_state", 0);
                long until = zdo.GetLong("tm_combat_until", 0L);
                bool tamed = zdo.GetBool(ZDOVars.s_tamed, false);
                bool dead = zdo.GetBool("dead", false);

                CombatRejectReason initReason;
                // Shared rule also used by Get on the client: lock owner, state, expiry, tamed and
                // dead decide whether this actor may start.
                bool canInit = CombatTamingNetworkProtocol.CanInitiateCapture(ownerActor, state, until, actorId, WorldNow, tamed, dead, out initReason);
                if (!canInit)
                {
                    SendAck(sender, targetUid, actorId, nonce, false, initReason, 0L, until);
                    return;
                }

                // Runs before the lookup so an expired request from another actor does not cause
                // an AlreadyEngaged rejection.
                CleanupPendingRequests(Now);

                long hitActor = zdo.GetLong("tm_hit_actor", 0L);
                long hitTime = zdo.GetLong("tm_hit_time", 0L);

                // Evidence is the tm_hit_actor and tm_hit_time pair written by the creature's
                // owner when that actor damaged it.
                bool evidenceValid = CombatTamingNetworkProtocol.IsHitEvidenceValid(hitActor, hitTime, actorId, WorldNow);

                if (evidenceValid)
                {
                    // Evidence found: clear and execute initiation immediately
                    pendingCaptureRequests.Remove(targetUid);
                    ExecuteServerCaptureInitiation(zdo, sender, targetUid, actorId, nonce, requestTier, requestDifficulty);
                }
                else
                {
                    // Evidence delayed: pending queue protocol
                    PendingCaptureRequest existing;
                    if (pendingCaptureRequests.TryGetValue(targetUid, out existing))
                    {
                        // Another accepted pending request for this creature
                        if (existing.ActorId != actorId && Now <= existing.ExpiresAt)
                        {
                            SendAck(sender, targetUid, actorId, nonce, false, CombatRejectReason.AlreadyEngaged, 0L, 0L);
                            return;
                        }
                    }

                    // Stores or replaces the request for this creature; a repeat from the same
                    // actor overwrites the earlier nonce, and it waits at most 1500 ms of local
                    // time.
                    PendingCaptureRequest pending = new PendingCaptureRequest
                    {
                        TargetUid = targetUid,
                        ActorId = actorId,
                        SenderPeer = sender,
                        Nonce = nonce,
                        Tier = requestTier,
                        Difficulty = requestDifficulty,
                        ReceivedTime = Now,
                        ExpiresAt = Now + 1500L
                    };
                    pendingCaptureRequests[targetUid] = pending;
                }
            }
            catch { errors++; }
        }

        /// <summary>
        /// Client handler for the server's answer. It ignores acks meant for another actor and
        /// matches the session by creature uid and nonce, so an answer to an earlier encounter on
        /// the same creature is dropped. Acceptance adopts the server's duration and lock expiry;
        /// rejection fails the session and picks a notice.
        /// </summary>
        private static void RPC_AckCombatCapture(long sender, ZPackage pkg)
        {
            if (!Active || pkg == null) return;
            try
            {
                ZDOID targetUid = pkg.ReadZDOID();
                long expectedActor = pkg.ReadLong();
                long nonce = pkg.ReadLong();
                bool accepted = pkg.ReadBool();
                int reasonCode = pkg.ReadInt();
                long survivalMs = pkg.ReadLong();
                long until = pkg.ReadLong();

                Player local = Player.m_localPlayer;
                // expectedActor may be the player id or, for early rejections, the sender peer id,
                // which matches the player's owner id.
                if (local == null || (expectedActor != local.GetPlayerID() && expectedActor != local.GetOwner())) return;

                Session targetSession = null;
                foreach (Session s in sessions.Values)
                {
                    if (s.Zdo != null && s.Zdo.m_uid == targetUid && s.Nonce == nonce)
                    {
                        targetSession = s; break;
                    }
                }
                if (targetSession == null) return;

                if (accepted)
                {
                    targetSession.RequiredSurvivalMs = survivalMs;
                    // The server's until (world ticks) is written to the creature's reject-until
                    // key, which presenters read as the remaining time.
                    targetSession.UntilTo(until);
                    Show(targetSession, GP04.Presentation.NoticeKind.Progress);
                    SafeLog(targetSession, "REMOTE_ACK_ACCEPTED", 0L, "survival-ms=" + survivalMs);
                }
                else
                {
                    FailPilot(targetSession, "server-rejected-" + (CombatRejectReason)reasonCode);
                    if ((CombatRejectReason)reasonCode == CombatRejectReason.AlreadyEngaged)
                        Show(targetSession, GP04.Presentation.NoticeKind.Cooldown);
                    else
                        Show(targetSession, GP04.Presentation.NoticeKind.Rejected);
                    SafeLog(targetSession, "REMOTE_ACK_REJECTED", 0L, "reason=" + (CombatRejectReason)reasonCode);
                }
            }
            catch { errors++; }
        }

        /// <summary>
        /// Server handler refreshing tm_combat_threat with world time; it applies only while state
        /// is 1 and the stored actor and nonce equal the sender value and the packet nonce. The
        /// third long is read and ignored.
        /// </summary>
        private static void RPC_ThreatPing(long sender, ZPackage pkg)
        {
            if (!Active || pkg == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try
            {
                ZDOID targetUid = pkg.ReadZDOID();
                long nonce = pkg.ReadLong();
                pkg.ReadLong();

                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(targetUid) : null;
                if (zdo == null) return;

                long ownerActor = zdo.GetLong("tm_combat_actor", 0L);
                long zdoNonce = zdo.GetLong("tm_combat_nonce", 0L);
                int state = zdo.GetInt("tm_combat_state", 0);

                if (state == 1 && ownerActor == sender && zdoNonce == nonce)
                {
                    zdo.Set("tm_combat_threat", WorldNow);
                }
            }
            catch { errors++; }
        }

        /// <summary>
        /// Client handler for a broadcast resolution. The session is matched by creature uid only.
        /// The actor's client shows confirmation, or rejection plus a cooldown; any other client
        /// with a local session on that creature fails it, because someone else resolved the
        /// encounter.
        /// </summary>
        private static void RPC_ResolveCombatCapture(long sender, ZPackage pkg)
        {
            if (!Active || pkg == null) return;
            try
            {
                ZDOID targetUid = pkg.ReadZDOID();
                long actorId = pkg.ReadLong();
                pkg.ReadLong();
                bool success = pkg.ReadBool();
                int reasonCode = pkg.ReadInt();
                long cd = pkg.ReadLong();

                Player local = Player.m_localPlayer;
                if (local == null) return;

                Session targetSession = null;
                foreach (Session s in sessions.Values)
                {
                    if (s.Zdo != null && s.Zdo.m_uid == targetUid)
                    {
                        targetSession = s; break;
                    }
                }

                // If this client was the actor
                if (actorId == local.GetPlayerID())
                {
                    if (targetSession != null)
                    {
                        if (success)
                        {
                            SafeLog(targetSession, "REMOTE_CONFIRMED", 0L, "actor=" + actorId);
                            Show(targetSession, GP04.Presentation.NoticeKind.Confirmed);
                        }
                        else
                        {
                            SafeLog(targetSession, "REMOTE_REJECTED", 0L, "reason=" + reasonCode);
                            targetSession.Cooling = true;
                            // A cooldown of 0 or less falls back to 30000 ms. Example: cd 0 gives
                            // until = now ticks + 300,000,000.
                            targetSession.UntilTo(ZNet.instance.GetTime().Ticks + (cd > 0L ? cd : 30000L) * 10000L);
                            Show(targetSession, GP04.Presentation.NoticeKind.Rejected);
                            Show(targetSession, GP04.Presentation.NoticeKind.Cooldown);
                        }
                    }
                }
                else if (targetSession != null && targetSession.ActorId == local.GetPlayerID())
                {
                    // Local pilot was preempted by remote actor
                    FailPilot(targetSession, "preempted-by-remote-actor");
                }
            }
            catch { errors++; }
        }

        /// <summary>
        /// On the server it clears the encounter lock when the sender is the stored actor, the
        /// local host, or a peer whose resolved player id equals both the stored and claimed actor.
        /// On the actor's own client it then fails the matching session.
        /// </summary>
        private static void RPC_CancelCombatCapture(long sender, ZPackage pkg)
        {
            if (!Active || pkg == null) return;
            try
            {
                ZDOID targetUid = pkg.ReadZDOID();
                long actorId = pkg.ReadLong();
                pkg.ReadLong();
                int reason = pkg.ReadInt();

                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(targetUid) : null;
                    if (zdo != null)
                    {
                        long ownerActor = zdo.GetLong("tm_combat_actor", 0L);
                        if (ownerActor == sender || sender == ZRoutedRpc.Everybody || (ownerActor != 0L && ownerActor == actorId && SenderPlayerId(sender) == actorId))
                        {
                            CombatTamingNetworkProtocol.ApplyCancellation(zdo.Set, zdo.Set);
                        }
                    }
                }

                Player local = Player.m_localPlayer;
                if (local != null && actorId == local.GetPlayerID())
                {
                    Session targetSession = null;
                    foreach (Session s in sessions.Values)
                    {
                        if (s.Zdo != null && s.Zdo.m_uid == targetUid)
                        {
                            targetSession = s; break;
                        }
                    }
                    if (targetSession != null)
                    {
                        FailPilot(targetSession, "remote-cancelled-" + reason);
                    }
                }
            }
            catch { errors++; }
        }

        /// <summary>
        /// Resolves a peer's player id: the local player when the peer is unknown (local call), the
        /// peer record's id when set, otherwise the id stored on the peer's character ZDO, or 0.
        /// </summary>
        private static long SenderPlayerId(long sender)
        {
            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            if (peer == null) return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            if (peer.m_playerID != 0L) return peer.m_playerID;
            ZDO character = ZDOMan.instance != null && !peer.m_characterID.IsNone() ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            return character != null ? character.GetLong(ZDOVars.s_playerID, 0L) : 0L;
        }

        /// <summary>
        /// Server handler storing hit evidence reported by the creature's ZDO owner or by the host
        /// itself. A matching queued request from the same player that has not expired is then
        /// started at once, so a capture request that arrives before the evidence still succeeds
        /// within 1500 ms.
        /// </summary>
        private static void RPC_CombatHitAttribution(long sender, ZPackage pkg)
        {
            if (!Active || pkg == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try
            {
                ZDOID targetUid = pkg.ReadZDOID();
                long playerId = pkg.ReadLong();
                long time = pkg.ReadLong();

                if (ZDOMan.instance == null) return;
                ZDO zdo = ZDOMan.instance.GetZDO(targetUid);
                if (zdo == null) return;

                if (sender != zdo.GetOwner() && sender != ZRoutedRpc.Everybody) return;

                zdo.Set("tm_hit_actor", playerId);
                zdo.Set("tm_hit_time", time);

                CleanupPendingRequests(Now);
                PendingCaptureRequest pending;
                if (pendingCaptureRequests.TryGetValue(targetUid, out pending))
                {
                    if (pending.ActorId == playerId && Now <= pending.ExpiresAt)
                    {
                        pendingCaptureRequests.Remove(targetUid);
                        ExecuteServerCaptureInitiation(zdo, pending.SenderPeer, targetUid, pending.ActorId, pending.Nonce, pending.Tier, pending.Difficulty);
                    }
                }
            }
            catch { errors++; }
        }

        /// <summary>
        /// Combines session scope, liveness, the native rule delegates, cooldown and trophy checks.
        /// A broken session stays ineligible. A session whose stored difficulty or tier no longer
        /// matches the current rules is told EligibilityLost, so a rules change cannot carry
        /// progress across.
        /// </summary>
        private static bool Eligible(Character c, Player p)
        {
            if (!TestSaveScope() || !c || !p || p != Player.m_localPlayer || c.IsPlayer() || c.IsDead() || c.IsTamed() || p.IsDead()
                || !tamingEnabled() || blocked(c) || peaceful(c) || TameMate.SoldaVia.RevisionRuntime.CoolingDown(c)) return false;
            Session existing = Find(c);
            if (existing != null && existing.Broken) return false;
            if (existing != null && (existing.RuleDifficulty!=difficulty() || existing.RuleTier!=tier(c))) { existing.Coordinator.EligibilityLost(); return false; }
            string reason; string trophy;
            return requirements(p,c,out reason) && TameMate.SoldaVia.RevisionRuntime.HasTrophy(p,c,out trophy);
        }

        /// <summary>
        /// Null for a destroyed or null character, or when the stored session belongs to a
        /// different object with the same instance id.
        /// </summary>
        private static Session Find(Character c)
        {
            Session s;
            return c && sessions.TryGetValue(c.GetInstanceID(), out s) && ReferenceEquals(s.Creature, c) ? s : null;
        }

        /// <summary>
        /// Returns the live session for a creature or creates one. Existing sessions in Requested,
        /// Accepted or Reconcile return null so nothing restarts mid-transaction; other ended
        /// sessions are closed and replaced. Creation needs visual detection, eligibility, valid
        /// views, session scope, room under 32, a free shared lock and an approved duration. A
        /// remote client then asks the server for the encounter.
        /// </summary>
        private static Session Get(Character c)
        {
            Session existing = Find(c);
            if (existing != null)
            {
                if (existing.Broken || !existing.Valid()) return null;
                if (existing.Coordinator.Live) return existing;
                if (existing.Coordinator.Status == GP044.Transaction.Reconcile || existing.Coordinator.Status == GP044.Transaction.Accepted || existing.Coordinator.Status == GP044.Transaction.Requested) return null;
                Show(existing, GP04.Presentation.NoticeKind.Ended);
                sessions.Remove(c.GetInstanceID());
            }

            Player p = Player.m_localPlayer;
            if (!visualDetectionOpen || !Eligible(c, p)) return null;
            ZNetView v = view(c), pv = view(p);
            if (!v || !pv || !v.IsValid() || !pv.IsValid() || !NativePolicy.SessionScope(CurrentGameMode, ZNet.instance && ZNet.instance.IsServer(),
                ZNet.instance && ZNet.instance.IsDedicated(), ZNet.instance ? ZNet.instance.GetPeerConnections() : -1, pv.IsOwner(), v.IsOwner())) return null;
            int t = 0;
            // Removes sessions whose creature is gone or that are neither broken nor live. Broken
            // ones with a living creature are kept so Eligible and the damage gates keep refusing
            // that creature.
            foreach (var entry in sessions) if (!entry.Value.Creature || (!entry.Value.Broken && !entry.Value.Coordinator.Live)) cleanup[t++] = entry.Key;
            for (int i = 0; i < t; i++) sessions.Remove(cleanup[i]);
            if (sessions.Count >= 32) return null;
            ZDO z = v.GetZDO();
            CombatRejectReason init;
            // Same rule the server applies, checked locally against the creature's ZDO lock before
            // any state is created.
            if (!CombatTamingNetworkProtocol.CanInitiateCapture(z.GetLong("tm_combat_actor",0L), z.GetInt("tm_combat_state",0), z.GetLong("tm_combat_until",0L), p.GetPlayerID(), WorldNow, c.IsTamed(), c.IsDead(), out init)) return null;
            long n = ++nextId;
            int tr = tier(c); int dif = difficulty();
            long req; if (!NativePolicy.TrySurvivalDuration(approvedSurvivalDuration, dif, tr, c.IsBoss(), out req)) return null;
            // OwnerPeer and Revision snapshot the ZDO's owner; Session.Valid cancels the session
            // when either changes, except through OwnerPre, which updates them.
            Session s = new Session { Creature = c, Player = p, View = v, PlayerView = pv, Zdo = z, OwnerPeer = z.GetOwner(), Revision = z.OwnerRevision, ActorId = p.GetPlayerID(), Nonce = n, RequiredSurvivalMs = req };
            s.AI = c.GetComponent<MonsterAI>(); s.CreatureTransform = c.transform; s.PlayerTransform = p.transform;
            s.Scope = new GP041.Stamp(sessionId, z.m_uid.ToString(), s.OwnerPeer.ToString(), s.Revision);
            // Bosses and tier 10 or above select the "active" threshold variant from the policy.
            bool active = c.IsBoss() || tr >= 10; int currentDif = dif; s.RuleDifficulty=currentDif; s.RuleTier=tr;
            // Rules carry the required survival, two 15000 ms values and the threshold fraction as
            // a decimal; PilotWriteHealth reads that fraction as HealthFraction.
            s.Coordinator = new GP044.CombatCoordinator(new GP041.Rules(req, 15000L, 15000L, (decimal)threshold(currentDif, active)), s.Scope, s.ActorId.ToString(), Now, 30000L, 256, n, s, true);
            sessions.Add(c.GetInstanceID(), s);
            BindPresentation(s, req);
            SafeLog(s, "ENCOUNTER", 0L, "required-active-ms=" + req);
            
            // MULTIPLAYER NETWORK REQUEST INITIATION
            if (CurrentGameMode == GameMode.RemoteClient && ZRoutedRpc.instance != null)
            {
                try
                {
                    ZPackage pkg = new ZPackage();
                    pkg.Write(z.m_uid);
                    pkg.Write(n);
                    pkg.Write(ZNet.instance.GetTime().Ticks);
                    pkg.Write(tr);
                    pkg.Write(currentDif);
                    pkg.Write(p.GetZDOID());
                    pkg.Write(p.GetPlayerID());
                    // The server reads and discards these two strings; empty strings are written
                    // when no attack is in flight.
                    pkg.Write(origin.Action != 0L ? origin.Action.ToString() : "");
                    pkg.Write((origin.Weapon != null && origin.Weapon.m_dropPrefab != null) ? origin.Weapon.m_dropPrefab.name : "");
                    ZRoutedRpc.instance.InvokeRoutedRPC("TM_RPC_RequestCombatCapture", new object[] { pkg });
                }
                catch { errors++; }
            }
            
            return s;
        }

        /// <summary>
        /// Postfix on a successful StartAttack. A local player attack restarts timing through
        /// PlayerAttacked. A hostile monster attack aimed at the local player, on a creature that
        /// already has a session, records the attack, its reach and start time, and arms the
        /// pressure clock.
        /// </summary>
        private static void AttackPost(Humanoid __instance, bool __result)
        {
            try
            {
                if (!Active || !__result) return;
                if (__instance == Player.m_localPlayer) { PlayerAttacked(); return; }
                if (__instance.IsPlayer()) return;
                MonsterAI ai = __instance.GetComponent<MonsterAI>();
                if (!ai || target(ai) != Player.m_localPlayer || !BaseAI.IsEnemy(__instance, Player.m_localPlayer)) return;
                Session s = Get(__instance);
                if (s == null) return;
                s.ThreatAttack = currentAttack(__instance); s.ThreatStart = Now; s.ThreatUsed = false;
                // Reach is squared once for distance tests. Example: range 2.5 gives ReachSquared
                // 6.25; a missing attack gives 0, which SensedPost treats as no pressure.
                float reach = s.ThreatAttack == null ? 0 : Math.Max(0, attackRange(s.ThreatAttack));
                s.ReachSquared = reach * reach; s.Budget.Begin(s.ThreatStart); ArmPressure(s);
            }
            catch { errors++; }
        }

        /// <summary>
        /// Restarts timing on every valid session of the local player whose coordinator accepts the
        /// attack. A restart notice appears only when time had already accrued and the session is
        /// not in cooldown.
        /// </summary>
        private static void PlayerAttacked()
        {
            long n = Now;
            foreach (Session s in sessions.Values)
            {
                long oldTime = s.Coordinator.ActiveTime;
                if (s.Player == Player.m_localPlayer && s.Valid() && s.Coordinator.ObservePlayerAttack(n, s.Scope))
                {
                    s.Budget.Begin(n); s.Pressure.Reset(n); s.Proximity.Restart(n); s.ThreatStart = n; s.ThreatUsed = true;
                    if (oldTime > 0L && !s.Cooling)
                    {
                        Show(s, GP04.Presentation.NoticeKind.Restarted);
                        SafeLog(s, "RESTARTED", origin.Action, "player-attacked");
                    }
                }
            }
        }

        /// <summary>
        /// Saves the outer origin in __state and starts a new action id; SourceExit puts the saved
        /// value back even if the attack throws.
        /// </summary>
        private static void MeleePre(Attack __instance, out OriginFrame __state)
        {
            __state = origin;
            try { origin = Active ? new OriginFrame { Action = ++nextId, Actor = attackActor(__instance), Weapon = attackWeapon(__instance), Attack = __instance } : new OriginFrame(); }
            catch { origin = new OriginFrame(); errors++; }
        }

        private static void ProjectilePre(Projectile __instance, out OriginFrame __state)
        {
            __state = origin;
            try
            {
                origin = Active ? new OriginFrame { Action = ++nextId, Actor = projectileActor(__instance), Weapon = projectileWeapon(__instance), Object = __instance, Ranged = true } : new OriginFrame();
            }
            catch { origin = new OriginFrame(); errors++; }
        }

        /// <summary>
        /// Finalizer: returning the received exception leaves Harmony's rethrow behaviour
        /// unchanged.
        /// </summary>
        private static Exception SourceExit(Exception __exception, OriginFrame __state) { origin = __state; return __exception; }

        /// <summary>
        /// Records only the most recent defense; validation failures are counted, not thrown.
        /// </summary>
        private static void Witness(Session s, GP041.Defense response, HitData hit)
        {
            try { if (s != null && s.Valid()) s.LastDefense = response; } catch { errors++; }
        }

        /// <summary>
        /// Only a damaging hit on the local player from the creature currently attacking, as
        /// recorded in origin, is tied to that creature's session.
        /// </summary>
        private static void BlockPre(Humanoid __instance, HitData __0, Character __1, out DamageFrame __state)
        {
            __state = new DamageFrame();
            try { if (Active && __instance == Player.m_localPlayer && __1 && __0 != null && __0.GetTotalDamage() > 0 && origin.Actor == __1) __state.Session = Find(__1); } catch { errors++; }
        }
        /// <summary>
        /// Harmony's __result is BlockAttack's return; true means the block succeeded.
        /// </summary>
        private static void BlockPost(Humanoid __instance, HitData __0, bool __result, DamageFrame __state)
        {
            try { if (Active && __result) Witness(__state.Session, GP041.Defense.Block, __0); } catch { errors++; }
        }
        private static void DodgePre(Player __instance)
        {
            try { if (Active && __instance == Player.m_localPlayer && origin.Actor) Witness(Find(origin.Actor), GP041.Defense.Dodge, null); } catch { errors++; }
        }

        /// <summary>
        /// The previous damage context is saved into __state before being overwritten and before
        /// the try, so DamageExit can restore it even if the rest throws. This makes nested
        /// ApplyDamage calls safe.
        /// </summary>
        private static void DamagePre(Character __instance, HitData __0, out DamageFrame __state)
        {
            __state = new DamageFrame { PreviousTarget = damageTarget, PreviousHit = damageHit, Health = __instance ? __instance.GetHealth() : 0, Maximum = __instance ? __instance.GetMaxHealth() : 0, AttackerPlayerId = 0L, IsOwner = false };
            damageTarget = __instance; damageHit = __0;
            try
            {
                if (!Active || __0 == null) return;

                // Multiplayer protocol ownership attribution correlation
                if (__0.GetAttacker() == Player.m_localPlayer && __0.GetTotalDamage() > 0f)
                {
                    // Any damaging hit by the local player counts as a player attack for timing
                    // restarts.
                    PlayerAttacked();
                }
                if (__instance != null && !__instance.IsPlayer() && __0.GetTotalDamage() > 0f)
                {
                    ZNetView vTarget = view(__instance);
                    // Only the machine owning the creature's view records attribution, using the
                    // attacker Player or, for remote attackers, the player id on the attacker's
                    // ZDO.
                    if (vTarget != null && vTarget.IsOwner())
                    {
                        __state.IsOwner = true;
                        Character attacker = __0.GetAttacker();
                        Player pAttacker = attacker as Player;
                        if (pAttacker != null) __state.AttackerPlayerId = pAttacker.GetPlayerID();
                        else if (!__0.m_attacker.IsNone() && ZDOMan.instance != null)
                        {
                            ZDO zAttacker = ZDOMan.instance.GetZDO(__0.m_attacker);
                            if (zAttacker != null) __state.AttackerPlayerId = zAttacker.GetLong(ZDOVars.s_playerID, 0L);
                        }
                    }
                }

                // The remaining work applies only to hits from the attack recorded in origin.
                if (!origin.Actor || __0.GetAttacker() != origin.Actor) return;

                // Local player hit by a creature: use that creature's existing session. Creature
                // hit by the local player: Get, which cannot create one here because
                // visualDetectionOpen is false.
                Session s = __instance == Player.m_localPlayer ? Find(origin.Actor) : origin.Actor == Player.m_localPlayer ? Get(__instance) : null;
                if (s != null) { __state.Session = s; __state.Origin = origin; }
            }
            catch { errors++; }
        }
        /// <summary>
        /// Postfix on ApplyDamage. On the owner it publishes hit attribution for hits that lowered
        /// health, killed, or were held alive for a remote actor. It then records a survived hit
        /// when the local player lost health but lived.
        /// </summary>
        private static void DamagePost(Character __instance, DamageFrame __state)
        {
            try
            {
                if (!Active || __instance == null) return;
                
                // Multiplayer protocol: Attribution correlation capture point
                if (__state.IsOwner && __state.AttackerPlayerId != 0L)
                {
                    float healthAfter = __instance.GetHealth();
                    // lastLethalTarget covers the remote-actor hold, where health was clamped and
                    // may not have dropped.
                    bool observedLethal = healthAfter < __state.Health || __instance.IsDead() || lastLethalTarget == __instance;
                    if (observedLethal)
                    {
                        ZNetView v = view(__instance);
                        ZDO z = v ? v.GetZDO() : null;
                        if (z != null)
                        {
                            z.Set("tm_hit_actor", __state.AttackerPlayerId);
                            z.Set("tm_hit_time", WorldNow);
                            
                            // Client-side initiative: Send RPC to server immediately if shared ownership short-circuits network replication
                            if (ZNet.instance != null && !ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
                            {
                                // Packet order is uid, player id, world ms, matching
                                // RPC_CombatHitAttribution.
                                ZPackage pkg = new ZPackage();
                                pkg.Write(z.m_uid);
                                pkg.Write(__state.AttackerPlayerId);
                                pkg.Write(WorldNow);
                                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "TM_RPC_CombatHitAttribution", new object[] { pkg });
                            }
                        }
                    }
                }

                Session s = __state.Session;
                // Survive is witnessed only when the player is the damaged character, still alive,
                // has strictly less health and an unchanged maximum.
                if (!Active || s == null || !s.Valid() || __instance != s.Player || __instance.IsDead() || __instance.GetHealth() <= 0 || __instance.GetHealth() >= __state.Health || __instance.GetMaxHealth() != __state.Maximum) return;
                Witness(s, GP041.Defense.Survive, null);
            }
            catch { errors++; }
        }

        /// <summary>
        /// Redirects SetHealth(float) calls inside ApplyDamage to PilotWriteHealth, which receives
        /// the same character and value and performs the write itself.
        /// </summary>
        private static IEnumerable<CodeInstruction> LethalTranspiler(IEnumerable<CodeInstruction> code)
        {
            return NativeLethalPatch.Inject(code, AccessTools.Method(typeof(Character), "SetHealth", new Type[] { typeof(float) }),
                AccessTools.Method(typeof(NativeAdapters), "PilotWriteHealth"));
        }

        /// <summary>
        /// Ends a session permanently: marks it broken, clears the hold flags, cancels the
        /// coordinator (ignoring failures), clears the shared ZDO lock and shows Ended. The log
        /// line is best effort.
        /// </summary>
        private static void FailPilot(Session s, string stage)
        {
            if (s == null) return;
            s.Broken = true; s.Held = false; s.PilotBusy = false;
            try { s.Coordinator.Cancel(); } catch { }
            if (s.Zdo != null) CombatTamingNetworkProtocol.ApplyCancellation(s.Zdo.Set, s.Zdo.Set);
            Show(s, GP04.Presentation.NoticeKind.Ended);
            try { transitionLog("DISABLED target=" + s.Scope.Creature + " stage=" + stage + " state=" + s.Coordinator.Status + " local=" + (s.Creature && s.Creature.IsTamed()) + " zdo=" + s.Zdo.GetBool(ZDOVars.s_tamed, false) + " actor=" + s.Zdo.GetLong("tm_owner", 0L) + " health=" + (s.Creature ? s.Creature.GetHealth() : -1f)); } catch { }
        }

        /// <summary>
        /// Replacement for SetHealth inside ApplyDamage. Ordinary writes go straight through. On
        /// the creature's owner, a lethal hit by the locked remote actor is kept alive and
        /// resolved. For the local player's own attack, a write at or below the threshold opens a
        /// capture request and holds the creature at 1 health or more until DamageExit completes
        /// it.
        /// </summary>
        private static void PilotWriteHealth(Character c, float value)
        {
            Session s = null;
            bool inPilotHold = false;
            try
            {
                // Passes the value through when inactive, for NaN or infinite values, for writes
                // outside the current ApplyDamage, or when no hit is recorded.
                if (!Active || float.IsNaN(value) || float.IsInfinity(value) || damageTarget != c || damageHit == null) { c.SetHealth(value); return; }
                Character attacker = damageHit.GetAttacker(); Player pa = attacker as Player;
                // Non-player attackers never trigger a capture.
                if (pa == null) { c.SetHealth(value); return; }
                bool localCapture = Player.m_localPlayer != null && pa == Player.m_localPlayer;

                // MULTIPLAYER NETWORK OWNERSHIP GUARD: Remote ownership blocks local hardcap
                if (!localCapture)
                {
                    ZNetView v = view(c);
                    if (v != null && v.IsOwner() && value <= 0f)
                    {
                        ZDO z = v.GetZDO();
                        if (z != null)
                        {
                            int state = z.GetInt("tm_combat_state", 0);
                            long actorId = z.GetLong("tm_combat_actor", 0L);
                            long nonce = z.GetLong("tm_combat_nonce", 0L);
                            long until = z.GetLong("tm_combat_until", 0L);

                            // State 1 with a non-zero actor is the shared encounter lock written
                            // by ApplyEncounterLock.
                            if (state == 1 && actorId != 0L)
                            {
                                long hitterId = 0L;
                                if (pa != null) hitterId = pa.GetPlayerID();
                                else if (ZDOMan.instance != null && !damageHit.m_attacker.IsNone())
                                {
                                    ZDO zAttacker = ZDOMan.instance.GetZDO(damageHit.m_attacker);
                                    if (zAttacker != null) hitterId = zAttacker.GetLong(ZDOVars.s_playerID, 0L);
                                }

                                bool isRemoteAttacker = (hitterId != 0L && hitterId == actorId);
                                if (isRemoteAttacker)
                                {
                                    float max = c.GetMaxHealth();
                                    lastLethalTarget = c;
                                    // Keeps the creature at 1 health, or at half its maximum when
                                    // that is smaller. Example: max 200 gives 1; max 1 gives 0.5.
                                    c.SetHealth(Math.Min(1f, max / 2f)); // Keep alive locally

                                    // Both sides are world milliseconds, so the comparison holds
                                    // across machines.
                                    bool survivalMet = WorldNow >= until;
                                    if (survivalMet)
                                    {
                                        // Server can execute immediately
                                        CombatTamingNetworkProtocol.ApplyResolution(z.Set, z.Set, z.Set, actorId, true, 0L, WorldNow);
                                        c.SetTamed(true); // Force apply local native visuals & owner ID

                                        // Broadcast resolution to clients
                                        BroadcastResolution(z.m_uid, actorId, nonce, true, 0, 0L);
                                    }
                                    else
                                    {
                                        // Failure cooldown is 30000 ms.
                                        long cd = 30000L;
                                        CombatTamingNetworkProtocol.ApplyResolution(z.Set, z.Set, z.Set, actorId, false, cd, WorldNow);
                                        BroadcastResolution(z.m_uid, actorId, nonce, false, (int)CombatRejectReason.TimeoutExpired, cd);
                                    }
                                    return;
                                }
                            }
                        }
                    }
                    c.SetHealth(value);
                    return;
                }

                // From here, capture is on this local player
                if ((origin.Ranged ? !(origin.Object is Projectile) : origin.Attack == null) ||
                    origin.Actor != Player.m_localPlayer || origin.Weapon == null || !origin.Weapon.m_dropPrefab) { c.SetHealth(value); return; }

                // The candidate log line only appears for writes of 0 or less on a creature with a
                // session.
                s = Find(c);
                LogLethalCandidate(s, c, value);
                // After a session resolved on one attack, further health writes from that same
                // action are dropped instead of applied.
                if (s != null && !s.Broken && NativePolicy.SameActionContinuation(s.ResolvedAction, origin.Action, s.Valid(),
                    s.Coordinator.Status == GP044.Transaction.Confirmed || s.Coordinator.Status == GP044.Transaction.Rejected)) return;

                float before = c.GetHealth(), max2 = c.GetMaxHealth();
                // The trigger line comes from the session's rules, or 0.35 without a session.
                // Example: max 300 at 0.35 gives cap 105; a write of 120 is applied normally, one
                // of 90 or −40 proceeds.
                float pct = s != null && s.Coordinator != null ? (float)s.Coordinator.ConfigRules.HealthFraction : 0.35f;
                float cap = max2 * pct;
                if (value > cap) { c.SetHealth(value); return; }

                // Every hold flag is cleared and the session is valid, combat-enabled and still
                // eligible; otherwise the write is applied unchanged.
                if (s == null || s.Broken || s.Held || s.PilotBusy || !s.Valid() || !s.Coordinator.CombatEnabled || !Eligible(c, s.Player)) { c.SetHealth(value); return; }

                s.ImpactValue = new GP044.ImpactEvidence { Id = ++nextId, Action = origin.Action, WeaponIdentity = origin.Weapon.m_dropPrefab.name,
                    Health = (decimal)before, Maximum = (decimal)max2, ResolvedDamage = (decimal)(before - Math.Max(0, value)), Source = origin.Ranged ? GP044.Source.Projectile : GP044.Source.Melee };
                // ImpactOpen is true only during Request, so Session.Impact accepts the evidence
                // only as part of this exact call; out s.Pending receives the token used later.
                s.ImpactOpen = true; bool ok; try { ok = s.Coordinator.Request(s.ImpactValue, Now, s.Scope, out s.Pending); } finally { s.ImpactOpen = false; }
                if (!ok) { c.SetHealth(value); return; }

                // From here an exception must not write the raw, possibly lethal value, because
                // the hold has begun.
                inPilotHold = true;
                s.ExperimentalPrelethal = true; s.DecisionEvaluated = false; s.EvaluationInFlight = false; s.Effects = null; s.Held = true;
                if (s.Zdo != null)
                {
                    // Publishes the lock with this session's actor, duration and nonce so other
                    // machines see the creature as engaged.
                    CombatTamingNetworkProtocol.ApplyEncounterLock(s.Zdo.Set, s.Zdo.Set, s.ActorId, s.RequiredSurvivalMs, s.Nonce, WorldNow);
                }
                // Example: a resolved value of −40 is written as 1, so ApplyDamage does not kill
                // the creature.
                c.SetHealth(Math.Max(1f, value));
                
                // Reading the health back catches a write that other code undid.
                if (!s.Valid() || c.GetHealth() <= 0f) { FailPilot(s, "hold-readback"); return; }
                SafeLog(s, "HELD", origin.Action, "health=" + c.GetHealth());
                Show(s, GP04.Presentation.NoticeKind.Resolving);
            }
            catch { errors++; if (s != null) FailPilot(s, "hold-exception"); if (!inPilotHold) c.SetHealth(value); }
        }

        /// <summary>
        /// Finalizer on ApplyDamage that runs the held capture once the native damage code has
        /// returned. It calls the host's completion, then either publishes confirmation, publishes
        /// rejection with a cooldown, or fails the session. The finally block restores the outer
        /// damage context for nested calls.
        /// </summary>
        private static Exception DamageExit(Exception __exception, DamageFrame __state)
        {
            Session s = __state.Session;
            try
            {
                // Only the session held by this ApplyDamage call, for the same creature, is
                // resolved here.
                if (s == null || !s.Held || damageTarget != s.Creature) return __exception;
                s.Held = false;
                if (__exception != null || !Active || !s.Valid() || s.Creature.IsDead()) { FailPilot(s, "damage-exit"); return __exception; }
                // PilotBusy stays set for the whole completion call; AttemptPost and
                // BeforeNativePublication require it for prelethal sessions.
                s.PilotBusy = true; complete(s.Creature, s.Player);
                if (!s.Broken && s.Coordinator.Status == GP044.Transaction.Confirmed && s.Creature.IsTamed() && s.ActorOwner())
                {
                    s.ResolvedAction = __state.Origin.Action;
                    if (s.Zdo != null)
                    {
                        CombatTamingNetworkProtocol.ApplyResolution(s.Zdo.Set, s.Zdo.Set, s.Zdo.Set, s.ActorId, true, 0L, WorldNow);
                        BroadcastResolution(s.Zdo.m_uid, s.ActorId, s.Nonce, true, 0, 0L);
                    }
                    SafeLog(s, "CONFIRMED", s.ResolvedAction, "actor=" + s.ActorId); Show(s, GP04.Presentation.NoticeKind.Confirmed);
                }
                else if (!s.Broken && s.Coordinator.Status == GP044.Transaction.Rejected && s.Effects != null && s.Effects.Done && s.Creature.GetHealth() > 0f)
                {
                    s.ResolvedAction = __state.Origin.Action;
                    long worldTicks = ZNet.instance.GetTime().Ticks;
                    // Cooldown in ms from the creature's reject-until time, or 30000 when it has
                    // passed. Example: 120,000,000 ticks left gives 12000 ms.
                    long cd = s.Until > worldTicks ? (s.Until - worldTicks) / 10000L : 30000L;
                    if (s.Zdo != null)
                    {
                        CombatTamingNetworkProtocol.ApplyResolution(s.Zdo.Set, s.Zdo.Set, s.Zdo.Set, s.ActorId, false, cd, WorldNow);
                        BroadcastResolution(s.Zdo.m_uid, s.ActorId, s.Nonce, false, (int)CombatRejectReason.TimeoutExpired, cd);
                    }
                    SafeLog(s, "REJECTED", s.ResolvedAction, "critical=" + s.Creature.GetHealth() + " fury=" + s.Fury + " cooldown-until-world-ticks=" + s.Until);
                    s.Cooling = true;
                    Show(s, GP04.Presentation.NoticeKind.Rejected); Show(s, GP04.Presentation.NoticeKind.Cooldown);
                }
                else FailPilot(s, "resolution-" + (s.Effects == null ? "no-plan" : s.Effects.Stage));
            }
            catch { errors++; FailPilot(s, "resolution-exception"); }
            finally { if (s != null) s.PilotBusy = false; damageTarget = __state.PreviousTarget; damageHit = __state.PreviousHit; lastLethalTarget = null; }
            return __exception;
        }

        /// <summary>
        /// Prefix on the rules module's AfterDamage: false skips the original. It is skipped for
        /// broken sessions and for creatures this pilot would handle, and runs for everything else,
        /// including when a check throws.
        /// </summary>
        private static bool LegacyDamageGate(Character __0)
        {
            try
            {
                if (!Active || !__0 || peaceful(__0) || CurrentGameMode == GameMode.Unsupported) return true;
                Session s = Find(__0);
                if (s != null && s.Broken) return false;
                return !Eligible(__0, Player.m_localPlayer);
            }
            catch { errors++; return true; }
        }

        /// <summary>
        /// Prefix on BeforeComplete. A broken session makes it return false. During the pilot's own
        /// completion for the same creature and player it answers true, so the rules module does
        /// not block the call the pilot started.
        /// </summary>
        private static bool LegacyCompleteGate(Character __0, Player __1, ref bool __result)
        {
            if (Active && __0) { Session s = Find(__0); if (s != null && s.Broken) { __result = false; return false; } }
            if (completing == null || completing.Creature != __0 || completing.Player != __1) return true;
            __result = true; return false;
        }

        /// <summary>
        /// Prefix on the completion method. Reward scope is entered first so CompleteExit can
        /// always exit it. Non-pilot calls run natively; calls on broken sessions, concurrent
        /// completions or sessions not in Requested are blocked. A valid pilot call becomes
        /// `completing`.
        /// </summary>
        private static bool CompletePre(Character __0, Player __1, out CompletionFrame __state)
        {
            __state = new CompletionFrame { Rewards = RewardCallScope.Enter() };
            try
            {
                if (!Active || !TestSaveScope() || peaceful(__0)) return true;
                if (CurrentGameMode == GameMode.Unsupported) return true;
                Session s0 = Find(__0);
                if (s0 == null && !Eligible(__0, __1)) return true;
                if (completing != null && completing.Creature != __0) return true;
                if (s0 != null && s0.Broken) return false;
                if (completing != null || s0 == null || !s0.Valid() || s0.Player != __1 || s0.Coordinator.Status != GP044.Transaction.Requested || !Eligible(__0, __1)) return false;
                // Marks the reward scope as pilot-owned; prelethal completions let the scope
                // decide whether XP, pack and whistle calls are skipped.
                completing = __state.Session = s0; RewardCallScope.SetCurrent(true, s0.ExperimentalPrelethal); return true;
            }
            catch { errors++; return false; }
        }

        /// <summary>
        /// Prefix on Attempt. It acts only for the prelethal pilot session and presets __result to
        /// false, so a skipped original yields a rejection. TryEnter admits one evaluation; any
        /// failure skips the original.
        /// </summary>
        private static bool AttemptPre(Character __0, Player __1, ref bool __result, out Session __state)
        {
            __state = null; Session s = completing;
            if (s == null || s.Creature != __0 || !s.ExperimentalPrelethal) return true;
            __result = false;
            try
            {
                if (!NativeDecisionPatch.TryEnter(ref s.EvaluationInFlight, s.DecisionEvaluated,
                    s.Player == __1 && s.Valid() && s.Coordinator.Status == GP044.Transaction.Requested)) return false;
                __state = s; return true;
            }
            catch { errors++; return false; }
        }
        /// <summary>
        /// Finalizer pairing TryEnter with Leave; an exception also cancels the coordinator.
        /// </summary>
        private static Exception AttemptExit(Exception __exception, Session __state)
        {
            if (__state != null)
            {
                NativeDecisionPatch.Leave(ref __state.EvaluationInFlight, ref __state.DecisionEvaluated, __exception != null);
                if (__exception != null) __state.Coordinator.Cancel();
            }
            return __exception;
        }
        /// <summary>
        /// Postfix on Attempt for the session being completed. For prelethal sessions it checks
        /// that the injected decision matches Attempt's result, then applies the pilot effects. It
        /// finally hands the decision, with the remaining native reject time as cooldown, to the
        /// coordinator inside a DecisionOpen window.
        /// </summary>
        private static void AttemptPost(Character __0, Player __1, bool __result, Session __state)
        {
            try
            {
                Session s = completing;
                if (s == null || s.Creature != __0 || s.Player != __1 || !s.Valid()) return;
                if (s.ExperimentalPrelethal)
                {
                    if (!ReferenceEquals(__state, s)) return;
                    // The decision hook must have run, agree with __result and happen while
                    // PilotBusy; any mismatch fails the session.
                    if (!s.DecisionEvaluated || s.EvaluatedAcceptance != __result || !s.PilotBusy) { FailPilot(s, "decision-correlation"); return; }
                    s.Effects = new PilotEffects(__result, s.Maximum, s.Health, s.Fury, ZNet.instance.GetTime().Ticks);
                    if (!s.Effects.Apply(s)) { FailPilot(s, "effects-" + s.Effects.Stage); return; }
                }
                // Milliseconds left in the creature's reject-until time, never negative; ticks are
                // divided by 10,000.
                long remaining = Math.Max(0L, s.Zdo.GetLong("TM_070_RejectUntil", 0L) - ZNet.instance.GetTime().Ticks) / 10000L;
                s.DecisionOpen = true; long at = Now;
                try { s.Coordinator.Resolve(new GP044.DecisionEvidence { Token = s.Pending, Accepted = __result, CooldownUntil = at + remaining }, at, s.Scope); } finally { s.DecisionOpen = false; }
            }
            catch { errors++; if (completing != null) completing.Coordinator.Cancel(); }
        }

        /// <summary>
        /// Rewrites Attempt so its Accept call, and its rejection path near GetZDO, go through
        /// EvaluateAccept and EvaluateReject.
        /// </summary>
        private static IEnumerable<CodeInstruction> DecisionTranspiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            return NativeDecisionPatch.Inject(instructions, generator, acceptMethod,
                AccessTools.Method(typeof(NativeAdapters), "EvaluateAccept"), AccessTools.Method(typeof(ZNetView), "GetZDO"),
                AccessTools.Method(typeof(NativeAdapters), "EvaluateReject"));
        }

        /// <summary>
        /// For the pilot session it records an acceptance instead of running native acceptance. It
        /// refuses when already evaluated, outside Requested or on another ZDO, so one Attempt
        /// yields at most one decision.
        /// </summary>
        private static bool EvaluateAccept(Character c, ZDO zdo)
        {
            Session s = completing;
            if (s == null || s.Creature != c || !s.ExperimentalPrelethal) return nativeAccept(c, zdo);
            try
            {
                if (!s.Valid() || s.Zdo != zdo || s.Coordinator.Status != GP044.Transaction.Requested || s.DecisionEvaluated) return false;
                s.DecisionEvaluated = true; s.EvaluatedAcceptance = true; return true;
            }
            catch { errors++; return false; }
        }
        /// <summary>
        /// Records a rejection for the pilot session if none was recorded yet; it returns true
        /// whenever a pilot session claims the call and false otherwise.
        /// </summary>
        private static bool EvaluateReject(Character c, Player p)
        {
            Session s = completing; if (s == null || s.Creature != c || !s.ExperimentalPrelethal) return false;
            try { if (s.Valid() && s.Player == p && s.Coordinator.Status == GP044.Transaction.Requested && !s.DecisionEvaluated) { s.DecisionEvaluated = true; s.EvaluatedAcceptance = false; } }
            catch { errors++; }
            return true;
        }

        /// <summary>
        /// Snapshots whether the creature was tamed before the RPC, only for the session being
        /// completed.
        /// </summary>
        private static void TamedPre(Character __instance, out RpcFrame __state)
        {
            __state = new RpcFrame(); try { if (completing != null && completing.Creature == __instance && completing.Valid()) __state = new RpcFrame { Session = completing, Tamed = __instance.IsTamed() }; } catch { errors++; }
        }
        /// <summary>
        /// Transition is set only when the RPC changed the creature from untamed to tamed and the
        /// ZDO agrees.
        /// </summary>
        private static void TamedPost(Character __instance, RpcFrame __state)
        {
            try { if (__state.Session != null && !__state.Tamed && __instance.IsTamed() && __state.Session.Zdo.GetBool(ZDOVars.s_tamed, false) && __state.Session.Valid()) __state.Session.Transition = true; } catch { errors++; } // Provisional ZDO state; reconciliation/commit remains separate.
        }

        /// <summary>
        /// Rewrites the completion method: SetTamed gains an AfterSetTamed check, reward calls go
        /// through the scoped wrappers, and guard calls are placed before the native decision and
        /// before publication.
        /// </summary>
        private static IEnumerable<CodeInstruction> CompleteGuardTranspiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            return NativeFlowPatch.Inject(instructions, generator,
                AccessTools.Method(typeof(Character), "SetTamed", new Type[] { typeof(bool) }), AccessTools.Method(typeof(NativeAdapters), "AfterSetTamed"),
                packMethod, AccessTools.Method(typeof(NativeAdapters), "ScopedPack"), xpMethod, AccessTools.Method(typeof(NativeAdapters), "ScopedXp"),
                AccessTools.Method(typeof(NativeAdapters), "BeforeNativeDecision"), AccessTools.Method(typeof(NativeAdapters), "BeforeNativePublication"),
                whistleMethod, AccessTools.Method(typeof(NativeAdapters), "ScopedWhistle"));
        }

        /// <summary>
        /// Reward wrappers call the native reward only when the current RewardCallScope does not
        /// skip it.
        /// </summary>
        private static bool SkipRewards { get { return RewardCallScope.Skip; } }
        private static void ScopedPack(Player p, float amount) { if (!SkipRewards) nativePack(p, amount); }
        private static void ScopedXp(Player p, Character c) { if (!SkipRewards) nativeXp(p, c); }
        private static void ScopedWhistle(int kind) { if (!SkipRewards) nativeWhistle(kind); }
        /// <summary>
        /// Guard before the native decision; a failed check cancels the coordinator and returns
        /// false.
        /// </summary>
        private static bool BeforeNativeDecision(Character c)
        {
            Session s = completing; if (s == null || s.Creature != c) return true;
            try
            {
                bool valid=NativePolicy.MayEnterNativeCapture(true,s.Valid(),Eligible(c,s.Player),s.Coordinator.Status==GP044.Transaction.Requested);
                if (!valid) s.Coordinator.Cancel(); return valid;
            }
            catch { errors++; s.Coordinator.Cancel(); return false; }
        }
        /// <summary>
        /// Guard before publishing. Prelethal sessions also need PilotBusy, finished effects and a
        /// recorded acceptance, and the coordinator must be Accepted. A failure cancels the
        /// coordinator.
        /// </summary>
        private static bool BeforeNativePublication(Character c)
        {
            Session s = completing; if (s == null || s.Creature != c) return true;
            try
            {
                bool valid = !s.Broken && (!s.ExperimentalPrelethal || (s.PilotBusy && s.Effects != null && s.Effects.Done && s.EvaluatedAcceptance)) &&
                    NativePolicy.MayPublishNativeCapture(true, s.Valid(), s.Coordinator.Status == GP044.Transaction.Accepted);
                if (!valid) s.Coordinator.Cancel(); return valid;
            }
            catch { errors++; s.Coordinator.Cancel(); return false; }
        }

        /// <summary>
        /// Replaces InAttack() calls in Attack.Update with RecordInAttack.
        /// </summary>
        private static IEnumerable<CodeInstruction> AttackTimeTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            return NativeTimePatch.Inject(instructions, AccessTools.Method(typeof(Character), "InAttack", Type.EmptyTypes),
                AccessTools.Method(typeof(NativeAdapters), "RecordInAttack"));
        }

        /// <summary>
        /// Returns the native InAttack result unchanged and notes when the threat attack was seen
        /// active; SensedPost treats that sighting as current for 250 ms.
        /// </summary>
        private static bool RecordInAttack(Character c, Attack attack, float dt)
        {
            bool result = c.InAttack();
            try
            {
                if (!Active) return result;
                Session s = Find(c);
                if (s != null && ReferenceEquals(s.ThreatAttack, attack))
                {
                    s.AttackObservedActive = result; s.AttackObservedAt = Now;
                }
            }
            catch { errors++; }
            return result;
        }

        /// <summary>
        /// Runs after SetTamed inside completion. Prelethal sessions first repair local and ZDO
        /// tame state and set Transition when the repair completes. The result is true only if the
        /// session is valid, Accepted and tamed both locally and in the ZDO.
        /// </summary>
        private static bool AfterSetTamed(Character c)
        {
            try
            {
                Session s = completing; if (s == null || s.Creature != c) return true;
                if (s.ExperimentalPrelethal) { s.LastRepair = TameStateReconciliation.TryRepair(s); if (!TameStateReconciliation.Complete(s.LastRepair)) return false; s.Transition = true; }
                return s.Valid() && s.Transition && s.Coordinator.Status == GP044.Transaction.Accepted && c.IsTamed() && s.Zdo.GetBool(ZDOVars.s_tamed, false);
            }
            catch { errors++; return false; }
        }

        /// <summary>
        /// Finalizer on the completion method. It commits and confirms the session when the call
        /// succeeded with a tame transition, and cancels otherwise unless already rejected. The
        /// finally block always clears `completing` and exits the reward scope.
        /// </summary>
        private static Exception CompleteExit(Exception __exception, CompletionFrame __state)
        {
            Session s = __state.Session;
            try
            {
                if (s == null) return __exception;
                if (__exception != null || !s.ActorOwner() || !s.Transition || s.Coordinator.Status != GP044.Transaction.Accepted)
                {
                    if (s.Coordinator.Status != GP044.Transaction.Rejected) s.Coordinator.Cancel(); return __exception;
                }
                GP044.CommitEvidence proof = new GP044.CommitEvidence { Token = s.Pending, Receipt = s.Nonce };
                // Commit rechecks liveness, the token, ownership and tamed state; a false result
                // leaves the coordinator untouched.
                if (!s.Commit(proof)) return __exception;
                if (!s.Coordinator.Confirm(proof, Now, s.Scope)) { s.Broken = true; return __exception; }
                registerTamed(s.Creature, s.Player);
            }
            catch { errors++; if (s != null) s.Broken = true; }
            finally { if (ReferenceEquals(completing, s)) completing = null; RewardCallScope.Exit(__state.Rewards); }
            return __exception;
        }

        /// <summary>
        /// Prefix on ZDO.SetOwnerInternal. New owner 0 fails the session. A different owner updates
        /// OwnerPeer, Revision and the stamp, so Valid keeps passing after a legitimate handover.
        /// </summary>
        private static void OwnerPre(ZDO __instance, long __0)
        {
            try
            {
                if (Active) foreach (Session s in sessions.Values) if (s.Zdo == __instance)
                {
                    if (__0 == 0L) FailPilot(s, "owner-lost");
                    else if (__0 != s.OwnerPeer) { s.OwnerPeer = __0; s.Revision = __instance.OwnerRevision; s.Scope = new GP041.Stamp(s.Scope.Session, s.Scope.Creature, __0.ToString(), s.Revision); }
                }
            }
            catch { errors++; }
        }

        /// <summary>
        /// Clears the lock, broadcasts a failed resolution and forgets every session whose ActorId
        /// equals the given value. Removal is deferred until enumeration ends.
        /// </summary>
        private static void BroadcastDisconnectionCancellation(long disconnectedActor)
        {
            try
            {
                if (sessions.Count > 0)
                {
                    List<int> toRemove = new List<int>();
                    foreach (KeyValuePair<int, Session> kvp in sessions)
                    {
                        Session s = kvp.Value;
                        if (s.Zdo != null && s.ActorId == disconnectedActor)
                        {
                            CombatTamingNetworkProtocol.ApplyCancellation(s.Zdo.Set, s.Zdo.Set);
                            BroadcastResolution(s.Zdo.m_uid, disconnectedActor, s.Nonce, false, (int)CombatRejectReason.PeacefulOrExempt, 0L);
                            toRemove.Add(kvp.Key);
                        }
                    }
                    foreach (int key in toRemove) sessions.Remove(key);
                }
            }
            catch { errors++; }
        }

        /// <summary>
        /// Prefix on ZNet.Disconnect and also a plain reset (the parameter defaults to null). On a
        /// server it cancels the peer's encounters and queued requests. In every case it closes
        /// presenters, tells each coordinator it disconnected and clears all sessions.
        /// </summary>
        private static void DisconnectPre(ZNetPeer __0 = null)
        {
            try
            {
                if (__0 != null && ZNet.instance != null && ZNet.instance.IsServer())
                {
                    BroadcastDisconnectionCancellation(__0.m_uid);

                    if (pendingCaptureRequests.Count > 0)
                    {
                        List<ZDOID> toRemove = null;
                        foreach (var kvp in pendingCaptureRequests)
                        {
                            if (kvp.Value.SenderPeer == __0.m_uid || kvp.Value.ActorId == __0.m_playerID)
                            {
                                if (toRemove == null) toRemove = new List<ZDOID>();
                                toRemove.Add(kvp.Key);
                            }
                        }
                        if (toRemove != null)
                        {
                            foreach (ZDOID u in toRemove) pendingCaptureRequests.Remove(u);
                        }
                    }
                }
                ClosePresentations();
                foreach (Session s in sessions.Values) s.Coordinator.Disconnect();
                sessions.Clear();
            }
            catch { errors++; }
        }
        /// <summary>
        /// Player death shows a restart notice first, while focus still exists, then drops every
        /// session.
        /// </summary>
        private static void PlayerDiedPre() { NoticePlayerDeath(); DisconnectPre(); }
        private static void DeathPre(Character __instance) { LifeEnded(__instance, "DEATH"); }
        private static void DestroyedPre(Character __instance) { LifeEnded(__instance, "DESTROYED"); }
        /// <summary>
        /// Ends a dying or destroyed creature's session and removes any queued server request for
        /// its ZDO. If the character is the local player, every session is dropped.
        /// </summary>
        private static void LifeEnded(Character __instance, string lifeEvent)
        {
            try
            {
                if (ReferenceEquals(__instance, null)) return;
                int instanceID = __instance.GetInstanceID();
                Session s;
                if (sessions.TryGetValue(instanceID, out s) && ReferenceEquals(s.Creature, __instance))
                {
                    LogLifeEnded(s, __instance, lifeEvent); Show(s, GP04.Presentation.NoticeKind.Ended); s.Cooling = false;
                    s.Coordinator.Died(); sessions.Remove(instanceID);
                }
                ZNetView v = view(__instance);
                if (v != null && v.GetZDO() != null) pendingCaptureRequests.Remove(v.GetZDO().m_uid);
                if (ReferenceEquals(__instance, Player.m_localPlayer)) DisconnectPre();
            }
            catch { errors++; }
        }

        private void OnDestroy() { Shutdown(); }

        /// <summary>
        /// Phase one means a default state or Active; only these sessions are advanced by the
        /// proximity loop.
        /// </summary>
        private static bool IsPhaseOne(Session s)
        {
            return s != null && (s.Coordinator.State == default(GP041.Phase) || s.Coordinator.State == GP041.Phase.Active);
        }

        /// <summary>
        /// Postfix on UpdateHover, sampled every 250 ms. It refreshes the requirement panel. A
        /// hostile hovered creature within range is detected and its session starts the proximity
        /// clock. Then every phase-one session advances, loses eligibility, or submits a proximity
        /// threat window to its coordinator.
        /// </summary>
        private static void VisualDetectionPost(Player __instance)
        {
            try
            {
                if (!Active || __instance != Player.m_localPlayer) return;
                long n = Now;
                if (n < nextPhaseOneSample) return;
                nextPhaseOneSample = n + 250L;
                if (!TestSaveScope()) return;
                // Paused or zero-delta frames are passed to Proximity.Step as not running.
                bool running = UnityEngine.Time.timeScale > 0f && UnityEngine.Time.deltaTime > 0f;
                if (!__instance.IsDead() && running)
                {
                    Character c = __instance.GetHoverCreature();
                    ObserveRequirements(c, __instance, n);
                    if (c && !c.IsPlayer() && !c.IsDead() && !c.IsTamed())
                    {
                        Session existing = Find(c);
                        if (existing == null || IsPhaseOne(existing) || !existing.Coordinator.Live)
                        {
                            // Detection range comes from ProximitySurvivalClock.Range applied to
                            // the player's interaction distance, or to 10 if that getter is
                            // unbound.
                            float range = ProximitySurvivalClock.Range(interactionDistance != null ? interactionDistance(__instance) : 10f);
                            float distanceSquared = (c.transform.position - __instance.transform.position).sqrMagnitude;
                            if (ProximitySurvivalClock.CanDetect(true, BaseAI.IsEnemy(c, __instance), true, distanceSquared, range))
                            {
                                Session detected;
                                visualDetectionOpen = true;
                                // The only place the creation flag opens; finally closes it even
                                // if Get throws.
                                try { detected = Get(c); } finally { visualDetectionOpen = false; }
                                if (IsPhaseOne(detected) && !detected.Proximity.Detected)
                                {
                                    detected.Proximity.Begin(Now); detected.ProximityRangeSquared = range * range;
                                    SafeLog(detected, "VISUAL_START", 0L, "radius=" + range + " native-hover; no enemy attack required");
                                }
                            }
                        }
                    }
                }
                n = Now;
                foreach (Session s in sessions.Values)
                {
                    if (!IsPhaseOne(s) || !s.Proximity.Detected || !s.Valid()) continue;
                    if (!s.Creature || s.Creature.IsDead() || s.Player.IsDead())
                    {
                        s.Coordinator.Died(); Show(s, GP04.Presentation.NoticeKind.Ended);
                        continue;
                    }
                    // Distance is compared squared against the range stored at detection.
                    bool near = (s.CreatureTransform.position - s.PlayerTransform.position).sqrMagnitude <= s.ProximityRangeSquared;
                    bool hostile = near && BaseAI.IsEnemy(s.Creature, s.Player);
                    if (hostile && !Eligible(s.Creature, s.Player)) { s.Coordinator.EligibilityLost(); Show(s, GP04.Presentation.NoticeKind.Ended); }
                    else if (!s.Coordinator.Advance(n, s.Scope)) Show(s, GP04.Presentation.NoticeKind.Ended);
                    else
                    {
                        long start, end;
                        // Step reports a completed window only at some samples; other samples
                        // continue without evidence.
                        if (!s.Proximity.Step(n, hostile, running, out start, out end)) continue;
                        s.Witness = new GP044.ThreatEvidence { Id = ++nextId, Start = start, End = end, Response = GP041.Defense.Survive };
                        s.WitnessOpen = true; bool accepted;
                        try { accepted = s.Coordinator.ObserveThreat(s.Witness, n, s.Scope); } finally { s.WitnessOpen = false; }
                        if (!accepted) continue;
                        if (s.Coordinator.CombatEnabled) { Show(s, GP04.Presentation.NoticeKind.CombatEnabled); SafeLog(s, "COMBAT_ENABLED", 0L, "visual/proximity phase1 active-ms=" + s.Coordinator.ActiveTime); }
                        else Show(s, GP04.Presentation.NoticeKind.Progress);
                    }
                }
            }
            catch { errors++; }
            finally { visualDetectionOpen = false; }
        }

        /// <summary>
        /// Per-creature encounter record. It also acts as the coordinator's proof authority, the
        /// tame-repair target, the effects target and the notice verifier. Its checks rerun Valid,
        /// so each proof is tied to the snapshot of creature, player, views, ZDO owner and revision
        /// taken in Get.
        /// </summary>
        public sealed class Session : GP044.IProofAuthority, IAcceptedTameState, IPilotEffects, GP04.Presentation.INoticeAuthority
        {
            public bool ExperimentalPrelethal;
            public TameRepair LastRepair;
            public bool DecisionEvaluated;
            public bool EvaluatedAcceptance;
            public bool EvaluationInFlight;
            public bool Held;
            public bool PilotBusy;
            public long ResolvedAction;
            public PilotEffects Effects;
            public Character Creature;
            public Player Player;
            public ZNetView View;
            public ZNetView PlayerView;
            public ZDO Zdo;
            public long OwnerPeer;
            public long ActorId;
            public long Nonce;
            public int Revision;
            public int RuleDifficulty;
            public int RuleTier;
            public long RequiredSurvivalMs;
            public GP041.Stamp Scope;
            public GP044.CombatCoordinator Coordinator;
            public Attack ThreatAttack;
            public ActiveAttackBudget Budget;
            public MonsterAI AI;
            public Transform CreatureTransform;
            public Transform PlayerTransform;
            public float ReachSquared;
            public long ThreatStart;
            public bool ThreatUsed;
            public bool WitnessOpen;
            public bool ImpactOpen;
            public bool DecisionOpen;
            public bool Transition;
            public bool Broken;
            public GP044.ThreatEvidence Witness;
            public GP044.ImpactEvidence ImpactValue;
            public GP044.Token Pending;
            public ProximitySurvivalClock Proximity;
            public float ProximityRangeSquared;
            public PressureClock Pressure;
            public bool AttackObservedActive;
            public long AttackObservedAt;
            public GP041.Defense LastDefense;
            public GP04.Presentation.PhasePresenter Presenter;
            public long RequiredActive;
            public long NoticeSequence;
            public long NoticeTransition;
            public string NoticeScope;
            public string Prefab;
            public bool NoticeOpen;
            public bool Cooling;
            public GP04.Presentation.PhaseNotice Notice;
            public bool Reconciling { get; set; }
            public bool ValidAuthority() { return !Broken && Valid() && !Creature.IsDead() && !Player.IsDead(); }
            public float Health { get { return Creature.GetHealth(); } }
            public float Maximum { get { return Creature.GetMaxHealth(); } }
            /// <summary>
            /// Fury and Until live in the creature's ZDO under the rules module's keys, so they are
            /// shared with that module and visible on other machines.
            /// </summary>
            public int Fury { get { return Zdo.GetInt("TM_070_RejectCount",0); } }
            public long Until { get { return Zdo.GetLong("TM_070_RejectUntil",0L); } }
            public void MaximumTo(float value) { Creature.SetMaxHealth(value); }
            public void HealthTo(float value) { Creature.SetHealth(value); }
            public void FuryTo(int value) { Zdo.Set("TM_070_RejectCount",value); }
            public void UntilTo(long value) { Zdo.Set("TM_070_RejectUntil",value); }
            public bool LocalTamed { get { return localTamed(Creature); } }
            public bool ZdoTamed { get { return Zdo.GetBool(ZDOVars.s_tamed,false); } }
            public long ExpectedActor { get { return ActorId; } }
            public long AttributedActor { get { return Zdo.GetLong("tm_owner",0L); } }
            /// <summary>
            /// Accepts state repair only for an Accepted prelethal session whose pending token
            /// matches this encounter's nonce, stamp and actor.
            /// </summary>
            public bool VerifyAcceptedScope() { return NativeAdapters.Active && !Broken && ExperimentalPrelethal && Coordinator.Status==GP044.Transaction.Accepted && Pending.Encounter==Nonce && Pending.Scope!=null && Pending.Scope.Matches(Scope) && Pending.Actor==ActorId.ToString() && Valid() && !Creature.IsDead() && !Player.IsDead(); }
            public void WriteActor() { Zdo.Set("tm_owner",ActorId); }
            public void WriteZdoTamed() { Zdo.Set(ZDOVars.s_tamed,true); }
            public void WriteLocalTamed() { writeLocalTamed(Creature,true); }
            /// <summary>
            /// Dedicated servers check only the creature side; otherwise the player, its view,
            /// session scope, unchanged ZDO owner and revision, and the local player id must all
            /// still match. A false result also cancels the coordinator as a side effect.
            /// </summary>
            public bool Valid() { GameMode mode = CurrentGameMode; bool baseValid = Active && TestSaveScope() && Creature && View && View.IsValid() && ReferenceEquals(view(Creature),View) && object.ReferenceEquals(Zdo,View.GetZDO());
                if (mode == GameMode.DedicatedServer) return baseValid;
                bool valid = baseValid
                    && Player && PlayerView && PlayerView.IsValid() && ReferenceEquals(view(Player),PlayerView)
                    && NativePolicy.SessionScope(mode, ZNet.instance && ZNet.instance.IsServer(), ZNet.instance && ZNet.instance.IsDedicated(),
                        ZNet.instance ? ZNet.instance.GetPeerConnections() : -1, PlayerView.IsOwner(), View.IsOwner())
                    && Zdo.GetOwner()==OwnerPeer && Zdo.OwnerRevision==Revision && Player==Player.m_localPlayer && Player.GetPlayerID()==ActorId;
                if (!valid && Coordinator != null) Coordinator.Cancel(); return valid;
            }
            public bool ActorOwner() { return Valid() && Zdo.GetLong("tm_owner",0L)==ActorId; }
            /// <summary>
            /// Threat evidence is accepted only while WitnessOpen is set by the caller and only if
            /// it equals the stored witness field by field.
            /// </summary>
            public bool Threat(GP044.ThreatEvidence e, GP041.Stamp s, string actor) { return NativePolicy.ThreatWindowCertified && Valid() && WitnessOpen && Scope.Matches(s) && e.Id==Witness.Id && e.Start==Witness.Start && e.End==Witness.End && e.Response==Witness.Response; }
            public bool Impact(GP044.ImpactEvidence e, GP041.Stamp s, string actor) { return Valid() && ImpactOpen && Scope.Matches(s) && e.Id==ImpactValue.Id && e.Action==ImpactValue.Action && NativeAdapters.Eligible(Creature,Player); }
            public bool Decision(GP044.DecisionEvidence e) { return Valid() && DecisionOpen && Pending.Matches(e.Token); }
            public bool Commit(GP044.CommitEvidence e) { return !Creature.IsDead() && Creature.GetHealth()>0f && !Player.IsDead() && Pending.Matches(e.Token) && NativePolicy.Commit(Coordinator.Status==GP044.Transaction.Accepted,Transition,Creature.IsTamed(),Zdo.GetBool(ZDOVars.s_tamed,false),Valid(),ActorOwner()) && e.Receipt == Nonce; }
            /// <summary>
            /// Presenter callback: a notice must be the one Show just opened. Ended and Restarted
            /// always pass; other kinds must match live session facts, such as a Confirmed notice
            /// needing tamed state in both places with the actor attributed.
            /// </summary>
            public bool Verify(GP04.Presentation.PhaseNotice e) { if (!NoticeOpen || e.Scope!=NoticeScope || e.Sequence!=Notice.Sequence || e.Transition!=Notice.Transition || e.Kind!=Notice.Kind) return false;
                if (e.Kind == GP04.Presentation.NoticeKind.Ended || e.Kind == GP04.Presentation.NoticeKind.Restarted) return true;
                if (!NativeAdapters.CanPresent(this) || Broken) return false;
                if (e.Kind==GP04.Presentation.NoticeKind.Confirmed) return Coordinator.Status==GP044.Transaction.Confirmed && Transition && Creature.IsTamed() && ZdoTamed && AttributedActor==ActorId && Creature.GetHealth()>0f;
                if (e.Kind==GP04.Presentation.NoticeKind.Rejected || e.Kind==GP04.Presentation.NoticeKind.Cooldown) return Coordinator.Status==GP044.Transaction.Rejected && Effects!=null && Effects.Done && Creature.GetHealth()>0f;
                if (e.Kind==GP04.Presentation.NoticeKind.CombatEnabled) return Coordinator.CombatEnabled;
                if (e.Kind==GP04.Presentation.NoticeKind.Resolving) return Held && Coordinator.Status==GP044.Transaction.Requested;
                if (e.Kind==GP04.Presentation.NoticeKind.RetryAvailable) return Coordinator.Status==GP044.Transaction.Rejected && Until <= ZNet.instance.GetTime().Ticks && NativeAdapters.CanShowRetry(this);
                return true; } }

        /// <summary>
        /// Arms the pressure clock with the longer of the monster's minimum attack interval and the
        /// weapon's AI interval. Example: 1.5 s and 2 s arm 2000 ms. NaN, infinite or negative
        /// intervals leave it unarmed.
        /// </summary>
        private static void ArmPressure(Session s)
        {
            try
            {
                if (s.ThreatAttack == null || !s.AI) return;
                ItemDrop.ItemData weapon = attackWeapon(s.ThreatAttack);
                if (weapon == null || weapon.m_shared == null) return;
                float interval = Math.Max(minimumAttackInterval(s.AI), weapon.m_shared.m_aiAttackInterval);
                if (float.IsNaN(interval) || float.IsInfinity(interval) || interval < 0f) return;
                s.Pressure.Arm(Now, (long)(interval * 1000f));
            }
            catch { errors++; }
        }

        /// <summary>
        /// Postfix on MonsterAI.UpdateTarget for sessions past phase one. Pressure counts while the
        /// creature senses, targets and can reach the player; attack activity counts when the
        /// threat attack was seen within 250 ms. A completed window goes to the coordinator, with
        /// notices when combat becomes enabled or progress advances.
        /// </summary>
        private static void SensedPost(MonsterAI __instance, Humanoid __0, float __1, ref bool __3)
        {
            try
            {
                if (!Active) return;
                Session s = Find(__0);
                if (s == null || s.AI != __instance || s.Broken) return;

                if (IsPhaseOne(s)) return;

                long n = Now;
                bool baseline = !s.Creature.IsDead() && !s.Creature.IsTamed() && !s.Player.IsDead();
                bool pressure = baseline && s.Valid() && __3 && target(__instance) == s.Player && BaseAI.IsEnemy(s.Creature, s.Player)
                    && !__instance.IsSleeping() && s.Creature.CanMove() && !s.Creature.IsStaggering() && s.ReachSquared > 0f
                    && (s.CreatureTransform.position - s.PlayerTransform.position).sqrMagnitude <= s.ReachSquared;
                bool attackActive = s.AttackObservedActive && n - s.AttackObservedAt <= 250L &&
                    ReferenceEquals(currentAttack(__0), s.ThreatAttack);
                long start, end;
                if (!s.Pressure.Step(n, pressure, attackActive, __1, out start, out end)) return;
                s.Witness = new GP044.ThreatEvidence { Id = ++nextId, Start = start, End = end, Response = GP041.Defense.Survive };
                s.WitnessOpen = true; bool wasEnabled = s.Coordinator.CombatEnabled; bool accepted;
                try { accepted = s.Coordinator.ObserveThreat(s.Witness, n, s.Scope); } finally { s.WitnessOpen = false; }
                if (!accepted) return;
                if (!wasEnabled && s.Coordinator.CombatEnabled && !s.Cooling) { Show(s, GP04.Presentation.NoticeKind.CombatEnabled); SafeLog(s, "COMBAT_ENABLED", 0L, "pressure-clock active-ms=" + s.Coordinator.ActiveTime); }
                else if (!s.Coordinator.CombatEnabled && !s.Cooling) Show(s, GP04.Presentation.NoticeKind.Progress);
            }
            catch { errors++; }
        }

        private static void RequirementChanged() { requirementPanel.Invalidate(); }
        private static void RequirementConfigChanged(object sender, BepInEx.Configuration.SettingChangedEventArgs args) { RequirementChanged(); }

        /// <summary>
        /// Subscribes panel refreshes to inventory changes and to config changes of the host,
        /// lineage, this plugin and the companion assembly's plugins. Headless or dedicated runs
        /// skip it.
        /// </summary>
        private static void WatchRequirements(Player player)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || (ZNet.instance != null && ZNet.instance.IsDedicated())) return;
            Inventory inventory = player.GetInventory();
            if (!ReferenceEquals(inventory, requirementInventory)) { if (requirementInventory != null) requirementInventory.m_onChanged -= RequirementChanged; requirementInventory = inventory; if (inventory != null) inventory.m_onChanged += RequirementChanged; requirementPanel.Invalidate(); }
            if (requirementSubscriptions) return;
            foreach (KeyValuePair<string, BepInEx.PluginInfo> item in BepInEx.Bootstrap.Chainloader.PluginInfos)
            {
                BepInEx.PluginInfo info = item.Value; if (info.Instance == null) continue;
                if (item.Key != "solrerex.tamemate" && item.Key != "solrerex.tamemate.lineages" && item.Key != NativeAdapters.Owner &&
                    info.Instance.GetType().Assembly != typeof(TameMate.SoldaVia.RevisionRuntime).Assembly) continue;
                BepInEx.Configuration.ConfigFile file = info.Instance.Config;
                if (!requirementConfigs.Contains(file)) { file.SettingChanged += RequirementConfigChanged; requirementConfigs.Add(file); }
            }
            requirementSubscriptions = true;
        }

        /// <summary>
        /// Null means the rule threw, so the panel can show that a fact is unknown instead of
        /// false.
        /// </summary>
        private static bool? ReadRequirement(Func<bool> read) { try { return read(); } catch { return null; } }
        /// <summary>
        /// Gathers requirement facts for the hovered creature within interaction reach and
        /// publishes them to the panel cache. Each rule is read separately so one failure does not
        /// hide the rest. Any outer failure publishes null.
        /// </summary>
        private static void ObserveRequirements(Character creature, Player player, long now)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || (ZNet.instance != null && ZNet.instance.IsDedicated())) return;
            try
            {
                if (!Active || !displayOptions.NoticesVisible || !displayOptions.IndicatorVisible || !player || player.IsDead()) { requirementPanel.Clear(); return; }
                if (!creature || creature.IsPlayer() || creature.IsDead() || creature.IsTamed()) return;
                float reach = ProximitySurvivalClock.Range(interactionDistance(player));
                if ((creature.transform.position - player.transform.position).sqrMagnitude > reach*reach) return;
                WatchRequirements(player);
                if (!requirementPanel.Observe(creature, player, now)) return;
                RequirementFacts facts = new RequirementFacts();
                facts.Enabled = ReadRequirement(delegate () { return tamingEnabled(); });
                facts.Blocked = ReadRequirement(delegate () { return blocked(creature); });
                facts.Peaceful = ReadRequirement(delegate () { return peaceful(creature); });
                facts.Cooling = ReadRequirement(delegate () { return TameMate.SoldaVia.RevisionRuntime.CoolingDown(creature); });
                facts.Authority = ReadRequirement(delegate ()
                {
                    ZNetView cv = view(creature), pv = view(player); return cv && pv && cv.IsValid() && pv.IsValid() &&
                        NativePolicy.SessionScope(CurrentGameMode, ZNet.instance && ZNet.instance.IsServer(),
                            ZNet.instance && ZNet.instance.IsDedicated(), ZNet.instance ? ZNet.instance.GetPeerConnections() : -1, pv.IsOwner(), cv.IsOwner());
                });
                // Native and trophy checks are skipped when the creature is already known blocked
                // or peaceful.
                if (facts.Blocked != true && facts.Peaceful != true)
                {
                    string native, trophyPrefab;
                    try { facts.NativeAllowed = requirements(player, creature, out native); facts.NativeReason = native; } catch { }
                    try { facts.Trophy = TameMate.SoldaVia.RevisionRuntime.HasTrophy(player, creature, out trophyPrefab); facts.TrophyName = ResolveTrophyLabel(trophyPrefab); } catch { }
                }
                requirementPanel.Publish(facts);
            }
            catch { requirementPanel.Publish(null); }
        }

        /// <summary>
        /// Turns a trophy prefab name into "Localized name (prefab)" when localization produced
        /// real text. Otherwise, including null or empty input, it returns the prefab as given.
        /// </summary>
        private static string ResolveTrophyLabel(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return prefab;
            try
            {
                GameObject go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
                if (drop && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                {
                    string rawName = drop.m_itemData.m_shared.m_name;
                    string localized = Localization.instance == null ? null : Localization.instance.Localize(rawName);
                    if (!string.IsNullOrEmpty(localized) && localized != rawName && localized.IndexOf('$') < 0) return localized + " (" + prefab + ")";
                }
            }
            catch { }
            return prefab;
        }

        /// <summary>
        /// Removes every requirement subscription and resets the flag so WatchRequirements can
        /// subscribe again later.
        /// </summary>
        private static void DisposeRequirements()
        {
            try { if (requirementInventory != null) requirementInventory.m_onChanged -= RequirementChanged; } catch { }
            requirementInventory = null;
            foreach (BepInEx.Configuration.ConfigFile file in requirementConfigs) { try { file.SettingChanged -= RequirementConfigChanged; } catch { } }
            requirementConfigs.Clear(); requirementSubscriptions = false; requirementPanel.Clear();
        }

        /// <summary>
        /// Banner accent per style; rejection and cooldown share a colour, and unknown styles use
        /// the gold frame colour.
        /// </summary>
        private static Color Accent(GP04.Presentation.VisualStyle style)
        {
            switch (style)
            {
                case GP04.Presentation.VisualStyle.Warning: return new Color(0.32f,0.82f,0.9f,1.0f);
                case GP04.Presentation.VisualStyle.Combat: return new Color(1.0f,0.76f,0.32f,1.0f);
                case GP04.Presentation.VisualStyle.Success: return new Color(0.48f,0.88f,0.58f,1.0f);
                case GP04.Presentation.VisualStyle.Rejection:
                case GP04.Presentation.VisualStyle.Cooldown: return new Color(1.0f,0.44f,0.25f,1.0f);
                case GP04.Presentation.VisualStyle.Restart: return new Color(1.0f,0.64f,0.32f,1.0f);
                default: return hudGold;
            }
        }

        /// <summary>
        /// Per-instance HUD state; GUIContent and GUIStyle objects are reused, and layout
        /// rectangles are recomputed only when text or screen size changes.
        /// </summary>
        private readonly GUIContent titleContent = new GUIContent();
        private readonly GUIContent bodyContent = new GUIContent();
        private readonly GUIContent indicatorContent = new GUIContent();
        private readonly GUIContent eyebrowContent = new GUIContent("T A M E M A T E   /   D O M E S T I C A C I Ó N");
        private GUIStyle bodyStyle;
        private GUIStyle eyebrowStyle;
        private string lastTitle;
        private string lastBody;
        private string lastIndicator;
        private int hudWidth;
        private int hudHeight;
        private Rect bannerRect;
        private Rect compactRect;
        private Rect titleRect;
        private Rect bodyRect;
        private Rect eyebrowRect;
        private static NativeAdapters instance;
        /// <summary>
        /// Session whose notices drive the HUD and audio; Show changes it, and sound requests from
        /// other sessions are ignored.
        /// </summary>
        private static Session focus;
        private readonly Dictionary<GP04.Presentation.SoundCue, AudioClip> clips = new Dictionary<GP04.Presentation.SoundCue, AudioClip>();
        private BepInEx.Configuration.ConfigEntry<bool> sounds;
        private BepInEx.Configuration.ConfigEntry<bool> notices;
        private BepInEx.Configuration.ConfigEntry<bool> indicators;
        private BepInEx.Configuration.ConfigEntry<float> volume;
        private AudioSource audioOutput;
        private GUIStyle bannerStyle;
        private GUIStyle compactStyle;
        private long nextPresentationPoll;
        private bool audioFailed;
        private bool hudFailed;
        private static readonly Color hudGold=new Color(0.76f,0.6f,0.32f,1.0f);
        /// <summary>
        /// Shared by all presenters, so config edits take effect on the next read without
        /// rebuilding them.
        /// </summary>
        private static readonly GP04.Presentation.PresentationOptions displayOptions = new GP04.Presentation.PresentationOptions();
        /// <summary>
        /// Frame frozen at player death and shown for 2000 ms instead of the focus session's live
        /// frame.
        /// </summary>
        private static GP04.Presentation.DisplayFrame detached;
        private static long detachedUntil;
        private readonly GUIContent requirementHeading = new GUIContent("DOMESTICACIÓN BLOQUEADA");
        private readonly GUIContent requirementSubheading = new GUIContent("Requisitos pendientes");
        private GUIStyle requirementTitle;
        private GUIStyle requirementSubtitle;
        private GUIStyle requirementBody;
        private static readonly RequirementPanelCache requirementPanel = new RequirementPanelCache();
        private static readonly List<BepInEx.Configuration.ConfigFile> requirementConfigs = new List<BepInEx.Configuration.ConfigFile>(4);
        private RequirementLine[] drawnRequirements;
        private GUIContent[] requirementContents;
        private Rect[] requirementRows;
        private Rect requirementRect;
        private int requirementWidth;
        private int requirementHeight;

        /// <summary>
        /// Binds display settings and subscribes to their changes. Headless or dedicated runs mark
        /// the HUD as failed and bind nothing, which also keeps sounds null for PresentationUpdate.
        /// </summary>
        private void SetupPresentation()
        {
            instance=this;
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || (ZNet.instance != null && ZNet.instance.IsDedicated()))
            {
                hudFailed = true;
                Logger.LogInfo("GP04 presentation skipped: headless dedicated server environment detected.");
                return;
            }
            sounds = Config.Bind("Presentation", "SoundsEnabled", true, "Original local tones only; no gameplay effects.");
            notices = Config.Bind("Presentation", "NoticesVisible", true, "Show transition banners.");
            indicators = Config.Bind("Presentation", "IndicatorVisible", true, "Show compact phase and authoritative cooldown.");
            volume = Config.Bind("Presentation", "Volume", 0.5f, new BepInEx.Configuration.ConfigDescription("Local notice volume.", new BepInEx.Configuration.AcceptableValueRange<float>(0f,1f)));
            PresentationConfigurationChanged(null, EventArgs.Empty);
            sounds.SettingChanged += PresentationConfigurationChanged;
            notices.SettingChanged += PresentationConfigurationChanged;
            indicators.SettingChanged += PresentationConfigurationChanged;
            volume.SettingChanged += PresentationConfigurationChanged;
            if (installed) PrepareAudio();
        }

        /// <summary>
        /// Copies config into displayOptions; an exception leaves the previous values.
        /// </summary>
        private void PresentationConfigurationChanged(object sender, EventArgs args)
        {
            try
            {
                displayOptions.SoundsEnabled = sounds.Value;
                displayOptions.NoticesVisible = notices.Value;
                displayOptions.IndicatorVisible = indicators.Value;
                displayOptions.Volume = volume.Value;
                displayOptions.English = TameMate.SoldaVia.ModLanguage.IsEnglish;
            }
            catch { }
        }

        private void SetupControls()
        {
            new Terminal.ConsoleCommand("gp04dev_status","GP04 pilot state and installed hooks.",StatusControl);
            new Terminal.ConsoleCommand("gp04dev_on","Enable GP04 in authorized gameplay sessions.",OnControl);
            new Terminal.ConsoleCommand("gp04dev_off","Disable new GP04 attempts; no rollback of published states.",OffControl);
            Logger.LogInfo("GP04 integrated 0.8.5 controls: gp04dev_status / gp04dev_on / gp04dev_off. Enabled by default; no console command required.");
        }

        /// <summary>
        /// Builds one mono 22050 Hz clip per sound cue from generated PCM. AudioClip.SetData is
        /// called through a delegate so a false return can be treated as failure. Any error
        /// disables audio without affecting the HUD.
        /// </summary>
        private void PrepareAudio()
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || (ZNet.instance != null && ZNet.instance.IsDedicated()))
            {
                return;
            }
            try
            {
                audioOutput = gameObject.AddComponent<AudioSource>();
                audioOutput.playOnAwake = false;
                audioOutput.loop = false;
                audioOutput.spatialBlend = 0f;
                Func<AudioClip,float[],int,bool> setData = (Func<AudioClip,float[],int,bool>)Delegate.CreateDelegate(typeof(Func<AudioClip,float[],int,bool>), typeof(AudioClip).GetMethod("SetData", new Type[]{typeof(float[]),typeof(int)}));
                foreach (GP04.Presentation.SoundCue cue in new GP04.Presentation.SoundCue[]{GP04.Presentation.SoundCue.Warning,GP04.Presentation.SoundCue.CombatReady,GP04.Presentation.SoundCue.Rejected,GP04.Presentation.SoundCue.Fanfare,GP04.Presentation.SoundCue.Restart})
                {
                    float[] pcm = GP04.Presentation.OriginalTones.Create(cue);
                    AudioClip clip = AudioClip.Create("GP04-original-" + cue, pcm.Length, 1, 22050, false);
                    clips.Add(cue, clip);
                    if (!setData(clip, pcm, 0)) throw new InvalidOperationException("PCM upload");
                }
            }
            catch (Exception exception) { audioFailed=true; Logger.LogWarning("GP04 audio unavailable; HUD remains active: "+exception.GetType().Name); }
        }

        /// <summary>
        /// Prints a one-line summary of mode, request, activation, hooks, authorization, session
        /// count and error count.
        /// </summary>
        private static void StatusControl(Terminal.ConsoleEventArgs args)
        {
            try
            {
                args.Context.AddString("GP04 0.8.5 mode=" + CurrentGameMode + " requested=" + (pilotEnabled != null && pilotEnabled.Value) + " active=" + activation.Enabled + " hooks=" + HooksPresent() + " authorized=" + CanEnable() +
                    " encounters=" + sessions.Count + " observer-errors=" + errors + "; no F10 binding. Off does not undo published changes.");
            }
            catch { args.Context.AddString("GP04 status unavailable; no gameplay operation performed."); }
        }

        /// <summary>
        /// Tries to enable immediately and writes the config flag only on success, so a blocked
        /// attempt leaves the saved setting unchanged.
        /// </summary>
        private static void OnControl(Terminal.ConsoleEventArgs args)
        {
            try
            {
                string reason;
                if (!TryActivation(true, out reason)) { args.Context.AddString("GP04 BLOCKED: " + reason); return; }
                pilotEnabled.Value = true;
                args.Context.AddString("GP04 combat taming enabled for this " + CurrentGameMode + " session. No durable recovery or prelethal XP/Pack/Whistle.");
            }
            catch (Exception exception) { args.Context.AddString("GP04 remains disabled: " + exception.GetType().Name); }
        }
        /// <summary>
        /// Writes the config, queues the disable and tries to apply it now; if something is still
        /// resolving, the change waits for a later Update and the message says so.
        /// </summary>
        private static void OffControl(Terminal.ConsoleEventArgs args)
        {
            if (pilotEnabled != null) pilotEnabled.Value = false;
            activation.Request(false);
            if (attached) attached.ApplyActivationRequest();
            args.Context.AddString(activation.Enabled ? "GP04 disable pending until synchronous resolution returns." : "GP04 disabled; published states are not rolled back.");
        }

        /// <summary>
        /// Single log line per transition; s may be null. Formatting failures are ignored so
        /// logging never affects gameplay.
        /// </summary>
        private static void SafeLog(Session s, string stage, long action, string detail)
        {
            try { transitionLog("" + stage + " mono-ms=" + Now + " target=" + (s == null ? "none" : s.Scope.Creature) + " prefab=" + (s == null ? "none" : s.Prefab) + " encounter=" + (s == null ? 0L : s.Nonce) + " attempt=" + (s == null ? 0L : s.Pending.Attempt) + " action=" + action + " phase=" + (s == null ? "none" : s.Coordinator.State.ToString()) + " transaction=" + (s == null ? "none" : s.Coordinator.Status.ToString()) + " end-reason=" + (s == null ? "none" : s.Coordinator.EndReason) + " active-ms=" + (s == null ? 0L : s.Coordinator.ActiveTime) + " required-ms=" + (s == null ? 0L : s.RequiredActive) + " owner=" + (s == null ? 0L : s.Zdo.GetOwner()) + " revision=" + (s == null ? 0 : s.Zdo.OwnerRevision) + " " + detail); }
            catch { }
        }
        private static void LogLethalCandidate(Session s, Character creature, float value)
        {
            try { if (value <= 0f && s != null) SafeLog(s, "LETHAL_CANDIDATE", origin.Action, "health=" + creature.GetHealth() + " resolved-health=" + value + " cooldown-until-world-ticks=" + s.Until); }
            catch { }
        }
        private static void LogLifeEnded(Session s, Character creature, string lifeEvent)
        {
            try { SafeLog(s, lifeEvent, damageTarget == creature ? origin.Action : 0L, "last-resolved-action=" + s.ResolvedAction + " health=" + creature.GetHealth() + " cooldown-until-world-ticks=" + s.Until); }
            catch { }
        }

        /// <summary>
        /// Creates the session's presenter with a scope of sessionId/creature/nonce, which Verify
        /// later compares. Sounds play only while this session holds focus. Headless runs create
        /// nothing.
        /// </summary>
        private static void BindPresentation(Session s, long required)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || (ZNet.instance != null && ZNet.instance.IsDedicated()))
            {
                return;
            }
            try
            {
                s.RequiredActive = required;
                s.Prefab = Utils.GetPrefabName(s.Creature.gameObject);
                s.NoticeScope = sessionId + "/" + s.Scope.Creature + "/" + s.Nonce;
                s.Presenter = new GP04.Presentation.PhasePresenter(s.NoticeScope, s, displayOptions);
                s.Presenter.SoundRequested += delegate(GP04.Presentation.SoundRequest request) { if (instance != null && ReferenceEquals(focus,s)) instance.PlayNotice(request); };
                Show(s, GP04.Presentation.NoticeKind.Started);
            }
            catch { }
        }
        /// <summary>
        /// Builds and submits one notice. Focus moves to this session unless another session in
        /// cooldown holds it, except for Rejected. Cooldown-bearing notices need CanPresent and
        /// carry remaining ms. Progress keeps the current transition number while other kinds
        /// advance it. NoticeOpen is set only during Consume, which is when Verify accepts.
        /// </summary>
        private static void Show(Session s, GP04.Presentation.NoticeKind kind)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || (ZNet.instance != null && ZNet.instance.IsDedicated()))
            {
                return;
            }
            try
            {
                if (s == null || s.Presenter == null) return;
                bool focusNow = focus == null || ReferenceEquals(focus,s) || !focus.Cooling || kind == GP04.Presentation.NoticeKind.Rejected;
                bool carriesCooldown = kind == GP04.Presentation.NoticeKind.Rejected || kind == GP04.Presentation.NoticeKind.Cooldown ||
                    (kind == GP04.Presentation.NoticeKind.Progress && s.Cooling);
                long remaining = 0L;
                if (carriesCooldown)
                {
                    if (!CanPresent(s) || !ZNet.instance) return;
                    // Example: 50,000,000 ticks left gives 5000 ms; a past time gives 0.
                    remaining = Math.Max(0L,s.Until-ZNet.instance.GetTime().Ticks)/10000L;
                }
                s.Notice = new GP04.Presentation.PhaseNotice { Scope=s.NoticeScope, Sequence=++s.NoticeSequence,
                    Transition=kind==GP04.Presentation.NoticeKind.Progress?s.NoticeTransition:++s.NoticeTransition,
                    Kind=kind, ActiveMilliseconds=s.Coordinator.ActiveTime, RequiredMilliseconds=s.RequiredActive,
                    CooldownKnown=carriesCooldown, CooldownRemaining=remaining };
                s.NoticeOpen = true;
                if (focusNow) focus = s;
                try { s.Presenter.Consume(s.Notice, Now); }
                finally { s.NoticeOpen = false; }
            }
            catch { }
        }

        /// <summary>
        /// Plays the requested cue's clip at the requested volume; an audio failure disables
        /// further sounds.
        /// </summary>
        private void PlayNotice(GP04.Presentation.SoundRequest request)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || (ZNet.instance != null && ZNet.instance.IsDedicated()))
            {
                return;
            }
            if (audioFailed || !sounds.Value || !audioOutput)
            {
                return;
            }
            try { AudioClip clip; if (clips.TryGetValue(request.Cue,out clip)) audioOutput.PlayOneShot(clip,request.Volume); }
            catch (Exception exception) { audioFailed=true; Logger.LogWarning("GP04 audio disabled; HUD unaffected: "+exception.GetType().Name); }
        }
        /// <summary>
        /// Every 250 ms it checks the focus session: an invalid or finished one gets Ended. In
        /// cooldown it refreshes progress, and once the cooldown expires and retry is allowed it
        /// leaves cooldown and announces RetryAvailable.
        /// </summary>
        private void PresentationUpdate()
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || (ZNet.instance != null && ZNet.instance.IsDedicated()))
            {
                return;
            }
            try
            {
                if (this.sounds == null) return;
                if (!Active) { ClosePresentations(); detachedUntil=0L; requirementPanel.Clear(); return; }
                if (Now < nextPresentationPoll) return;
                nextPresentationPoll = Now+250L;
                Session s = focus;
                if (s == null) return;
                if (!CanPresent(s) || s.Creature.IsDead() || (!s.Coordinator.Live && s.Coordinator.Status!=GP044.Transaction.Confirmed))
                {
                    Show(s,GP04.Presentation.NoticeKind.Ended); s.Cooling=false; return;
                }
                if (!s.Cooling) return;
                if (s.Until > ZNet.instance.GetTime().Ticks) Show(s,GP04.Presentation.NoticeKind.Progress);
                else if (CanShowRetry(s)) { s.Cooling=false; Show(s,GP04.Presentation.NoticeKind.RetryAvailable); }
            }
            catch { }
        }

        /// <summary>
        /// Presentation-side validity check mirroring Session.Valid but without cancelling
        /// anything; headless runs always get false.
        /// </summary>
        private static bool CanPresent(Session s)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || (ZNet.instance != null && ZNet.instance.IsDedicated()))
            {
                return false;
            }
            if (!Active || !TestSaveScope() || !s.Creature || !s.Player || !s.View || !s.PlayerView || !s.View.IsValid() || !s.PlayerView.IsValid()) return false;
            GameMode mode = CurrentGameMode;
            return NativePolicy.SessionScope(mode,ZNet.instance && ZNet.instance.IsServer(),ZNet.instance && ZNet.instance.IsDedicated(),
                    ZNet.instance ? ZNet.instance.GetPeerConnections() : -1,s.PlayerView.IsOwner(),s.View.IsOwner())
                && ReferenceEquals(view(s.Creature),s.View) && ReferenceEquals(view(s.Player),s.PlayerView) && ReferenceEquals(s.View.GetZDO(),s.Zdo) && s.Zdo.GetOwner()==s.OwnerPeer && s.Zdo.OwnerRevision==s.Revision && s.Player==Player.m_localPlayer && s.Player.GetPlayerID()==s.ActorId;
        }

        /// <summary>
        /// Retry is offered only if the creature is alive and untamed, the rules tier and
        /// difficulty still match the session's, and combat was enabled.
        /// </summary>
        private static bool CanShowRetry(Session s)
        {
            return CanPresent(s) && !s.Broken && !s.Creature.IsDead() && !s.Player.IsDead() && !s.Creature.IsTamed()
                && s.RuleDifficulty==difficulty() && s.RuleTier==tier(s.Creature) && s.Coordinator.CombatEnabled;
        }

        /// <summary>
        /// Draws the frozen death frame while it lasts, otherwise the focus presenter's frame. A
        /// drawing exception disables the HUD for the rest of the run.
        /// </summary>
        private void OnGUI()
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || (ZNet.instance != null && ZNet.instance.IsDedicated()))
            {
                return;
            }
            if (hudFailed || !Active) return;
            try
            {
                GP04.Presentation.DisplayFrame frame = Now<detachedUntil ? detached : focus!=null && focus.Presenter!=null ? focus.Presenter.Read(Now) : new GP04.Presentation.DisplayFrame();
                if (!string.IsNullOrEmpty(frame.Banner) || !string.IsNullOrEmpty(frame.Indicator)) DrawHud(frame);
                try { DrawRequirementPanel(frame); } catch { }
            }
            catch (Exception exception) { hudFailed = true; Logger.LogWarning("GP04 HUD unavailable; combat unchanged: " + exception.GetType().Name); }
        }

        /// <summary>
        /// Disposes every presenter, clears cooldown flags and drops focus; sessions themselves
        /// remain.
        /// </summary>
        private static void ClosePresentations()
        {
            foreach (Session s in sessions.Values) { if (s.Presenter!=null) s.Presenter.Dispose(); s.Presenter=null; s.Cooling=false; }
            focus=null;
        }
        /// <summary>
        /// Freezes the focus frame without its indicator for 2000 ms so the restart banner survives
        /// the session teardown that follows.
        /// </summary>
        private static void NoticePlayerDeath()
        {
            if (focus==null) return;
            Show(focus,GP04.Presentation.NoticeKind.Restarted);
            SafeLog(focus,"RESTARTED",0L,"player-death");
            if (focus.Presenter != null)
            {
                detached=focus.Presenter.Read(Now);
                detached.Indicator="";
                detachedUntil=Now+2000L;
            }
        }
        /// <summary>
        /// Unsubscribes requirement and presentation handlers, closes presenters and destroys the
        /// audio clips and source created in PrepareAudio.
        /// </summary>
        private void DisposePresentation()
        {
            DisposeRequirements();
            if (sounds!=null) sounds.SettingChanged-=PresentationConfigurationChanged;
            if (notices!=null) notices.SettingChanged-=PresentationConfigurationChanged;
            if (indicators!=null) indicators.SettingChanged-=PresentationConfigurationChanged;
            if (volume!=null) volume.SettingChanged-=PresentationConfigurationChanged;
            ClosePresentations();
            foreach(AudioClip clip in clips.Values)
            {
                if(clip)
                {
                    UnityEngine.Object.Destroy(clip);
                }
            }
            clips.Clear();
            if(audioOutput)
            {
                UnityEngine.Object.Destroy(audioOutput);
            }
            instance=null;
        }

        private static Color RequirementColor(RequirementKind kind)
        {
            switch (kind)
            {
                case RequirementKind.Excluded: return new Color(0.96f,0.47f,0.4f);
                case RequirementKind.Temporary: return new Color(1.0f,0.6f,0.36f);
                case RequirementKind.Pending: return new Color(0.96f,0.83f,0.57f);
                default: return new Color(0.7f,0.77f,0.8f);
            }
        }

        /// <summary>
        /// Draws the requirement panel on repaint only. Layout is rebuilt when the cache returns a
        /// new line array or the screen size changes. The panel is then shifted up to stay 24 px
        /// above the bottom, but never above y=12.
        /// </summary>
        private void DrawRequirementPanel(GP04.Presentation.DisplayFrame frame)
        {
            if (Event.current.type != EventType.Repaint || !TestSaveScope() || !Player.m_localPlayer || Player.m_localPlayer.IsDead()) return;
            if (!RequirementPanelCache.CanDraw(Active, displayOptions.NoticesVisible, displayOptions.IndicatorVisible,
                !string.IsNullOrEmpty(frame.Banner))) return;
            RequirementLine[] lines = requirementPanel.Read(Now);
            if (lines.Length==0) return;
            bool english = TameMate.SoldaVia.ModLanguage.IsEnglish;
            requirementHeading.text = english ? "TAMING BLOCKED" : "DOMESTICACIÓN BLOQUEADA";
            requirementSubheading.text = english ? "Pending Requirements" : "Requisitos pendientes";
            if (requirementBody == null)
            {
                requirementBody = new GUIStyle(GUI.skin.label) { font = GUI.skin.font, fontSize = 14, wordWrap = true, richText = false, alignment = TextAnchor.UpperLeft };
                requirementTitle = new GUIStyle(requirementBody) { fontSize = 17, fontStyle = FontStyle.Bold };
                requirementSubtitle = new GUIStyle(requirementBody) { fontSize = 13 };
            }
            if (!ReferenceEquals(drawnRequirements,lines) || requirementWidth!=Screen.width || requirementHeight!=Screen.height)
            {
                drawnRequirements = lines; requirementWidth=Screen.width; requirementHeight=Screen.height;
                // Width is 29% of the screen clamped to 240–420. Example: 1920 gives 556.8,
                // clamped to 420; 800 gives 232, raised to 240.
                float width = Math.Max(240,Math.Min(420,Screen.width*0.29f));
                requirementTitle.fontSize = (int)Math.Max(12, Math.Min(17, width/24f));
                requirementContents = new GUIContent[lines.Length]; requirementRows = new Rect[lines.Length];
                float y = Screen.height*0.33f+68f;
                for (int i=0;i<lines.Length;i++)
                {
                    string prefix = english
                        ? (lines[i].Kind == RequirementKind.Pending ? "PENDING · " : lines[i].Kind == RequirementKind.Temporary ? "TEMPORARY · " : lines[i].Kind == RequirementKind.Excluded ? "RESTRICTION · " : "NO DETAIL · ")
                        : (lines[i].Kind == RequirementKind.Pending ? "PENDIENTE · " : lines[i].Kind == RequirementKind.Temporary ? "TEMPORAL · " : lines[i].Kind == RequirementKind.Excluded ? "RESTRICCIÓN · " : "SIN DETALLE · ");
                    requirementContents[i] = new GUIContent(prefix + lines[i].Text);
                    float height = requirementBody.CalcHeight(requirementContents[i],width-40)+8;
                    requirementRows[i]=new Rect(42,y,width-40,height); y+=height;
                }
                requirementRect = new Rect(24,Screen.height*0.33f,width,y-Screen.height*0.33f+10);
                // Example: panel bottom at 1100 on a 1080 screen gives maxBottom 1056 and shift
                // 44, applied to the panel and each row.
                float maxBottom = Screen.height-24, shift = Math.Max(0, requirementRect.yMax-maxBottom);
                requirementRect.y -= shift; if (requirementRect.y < 12) { float correction=12-requirementRect.y; requirementRect.y=12; shift-=correction; }
                for (int i=0;i<requirementRows.Length;i++) requirementRows[i].y-=shift;
            }
            Color previous = GUI.color;
            try
            {
                Panel(requirementRect,hudGold);
                GUI.color = hudGold;
                GUI.Label(new Rect(requirementRect.x+18,requirementRect.y+16,requirementRect.width-36,26),requirementHeading,requirementTitle);
                GUI.color = new Color(0.86f,0.83f,0.75f);
                GUI.Label(new Rect(requirementRect.x+18,requirementRect.y+43,requirementRect.width-36,23),requirementSubheading,requirementSubtitle);
                for (int i=0;i<lines.Length;i++) { GUI.color = RequirementColor(lines[i].Kind); GUI.Label(requirementRows[i],requirementContents[i],requirementBody); }
            }
            finally { GUI.color=previous; }
        }

        /// <summary>
        /// Leaves GUI.color set to the fill colour; drawing methods save and restore it around
        /// their calls.
        /// </summary>
        private static void Ink(Rect rect, Color color)
        {
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
        }

        /// <summary>
        /// Draws a drop shadow offset by 3,4, a dark fill, a 1 px gold border, a 3 px left accent
        /// bar and two short accent marks at the top.
        /// </summary>
        private static void Panel(Rect r,Color accent)
        {
            Ink(new Rect(r.x + 3f, r.y + 4f, r.width, r.height), new Color(0f, 0f, 0f, 0.34f));
            Ink(r, new Color(0.035f, 0.044f, 0.047f, 0.94f));
            Ink(new Rect(r.x, r.y, r.width, 1f), hudGold);
            Ink(new Rect(r.x, r.yMax - 1f, r.width, 1f), hudGold);
            Ink(new Rect(r.x, r.y, 1f, r.height), hudGold);
            Ink(new Rect(r.xMax - 1f, r.y, 1f, r.height), hudGold);
            Ink(new Rect(r.x + 1f, r.y + 1f, 3f, r.height - 2f), accent);
            Ink(new Rect(r.x + 8f, r.y + 6f, 18f, 2f), accent);
            Ink(new Rect(r.xMax - 26f, r.y + 6f, 18f, 2f), accent);
        }

        /// <summary>
        /// Lays out the banner centred at 17% of screen height and the indicator below it,
        /// recomputing only on size or text change. Text comparison uses references, matching how
        /// frames reuse strings. Without a banner the indicator moves up into the banner's slot.
        /// </summary>
        private void DrawHud(GP04.Presentation.DisplayFrame frame)
        {
            if (Event.current.type != EventType.Repaint) return;
            if(bannerStyle == null)
            {
                Font font=GUI.skin.font;
                bannerStyle = new GUIStyle(GUI.skin.label) { font = font, fontSize = 27, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };
                bodyStyle = new GUIStyle(bannerStyle) { fontSize = 17, fontStyle = FontStyle.Normal };
                compactStyle = new GUIStyle(bodyStyle) { fontSize = 16 };
                eyebrowStyle = new GUIStyle(bodyStyle) { fontSize = 10 };
            }
            eyebrowContent.text = TameMate.SoldaVia.ModLanguage.IsEnglish ? "T A M E M A T E   /   T A M I N G" : "T A M E M A T E   /   D O M E S T I C A C I Ó N";
            bool visualTextChanged=!ReferenceEquals(lastTitle,frame.Title)||!ReferenceEquals(lastBody,frame.Body);
            if (!ReferenceEquals(lastTitle,frame.Title)) { lastTitle=frame.Title; titleContent.text = lastTitle; }
            if (!ReferenceEquals(lastBody,frame.Body)) { lastBody=frame.Body; bodyContent.text = lastBody; }
            if (!ReferenceEquals(lastIndicator,frame.Indicator)) { lastIndicator=frame.Indicator; indicatorContent.text = lastIndicator; }
            if(hudWidth!=Screen.width || hudHeight!=Screen.height || visualTextChanged)
            {
                hudWidth=Screen.width;
                hudHeight=Screen.height;
                // Example: a 1920-wide screen gives width 680 and x=620; a 300-wide screen gives
                // 268, raised to 280.
                float width=Math.Max(280,Math.Min(680,hudWidth-32));
                float x=(hudWidth-width)/2f;
                float y=hudHeight*0.17f;
                float titleHeight=Math.Max(36f,bannerStyle.CalcHeight(titleContent,width-40));
                float bodyHeight=string.IsNullOrEmpty(bodyContent.text)?0f:Math.Max(28f,bodyStyle.CalcHeight(bodyContent,width-48));
                float bannerHeight=28+titleHeight+(bodyHeight>0?bodyHeight+12:12);
                bannerRect=new Rect(x,y,width,bannerHeight);
                eyebrowRect=new Rect(x+20,y+8,width-40,18);
                titleRect=new Rect(x+20,y+26,width-40,titleHeight);
                bodyRect=new Rect(x+24,y+30+titleHeight,width-48,bodyHeight);
                compactRect=new Rect((hudWidth-Math.Min(470,width))/2,y+bannerHeight+10,Math.Min(470,width),62);
            }
            Color previous=GUI.color;
            try
            {
                Color accent = Accent(frame.Style);
                if(!string.IsNullOrEmpty(frame.Banner))
                {
                    Panel(bannerRect,accent);
                    GUI.color=hudGold; GUI.Label(eyebrowRect,eyebrowContent,eyebrowStyle);
                    GUI.color=accent; GUI.Label(titleRect,titleContent,bannerStyle);
                    GUI.color=new Color(0.94f, 0.92f, 0.86f, 1.0f);
                    GUI.Label(bodyRect,bodyContent,bodyStyle);
                }
                if(!string.IsNullOrEmpty(frame.Indicator))
                {
                    Rect compact=compactRect;
                    if(string.IsNullOrEmpty(frame.Banner))
                    {
                        compact.y=bannerRect.y;
                    }
                    Panel(compact,accent);
                    GUI.color = new Color(0.94f, 0.92f, 0.86f, 1.0f);
                    GUI.Label(new Rect(compact.x+16,compact.y+6,compact.width-32,30),indicatorContent,compactStyle);
                    Rect rail = new Rect(compact.x+20,compact.y+43,compact.width-40,6);
                    Ink(rail, new Color(0.12f, 0.16f, 0.17f, 1.0f));
                    // Progress is clamped to 0–1; frames without progress draw a full bar.
                    float progress=frame.HasProgress ? Math.Max(0,Math.Min(1,frame.Progress)) : 1;
                    Ink(new Rect(rail.x,rail.y,rail.width*progress,rail.height),accent);
                    // Nine separators divide a progress rail into tenths.
                    if (frame.HasProgress) for(int tick=1;tick<10;tick++) Ink(new Rect(rail.x+rail.width*tick/10f,rail.y,1,rail.height), new Color(0.035f, 0.044f, 0.047f, 0.8f));
                }
            }
            finally { GUI.color=previous; }
        }
    }
}

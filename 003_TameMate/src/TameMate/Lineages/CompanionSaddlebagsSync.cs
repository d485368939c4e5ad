/*
 * Keeps companion saddlebag inventories consistent between host and clients, and decides where a
 * tamed creature's bags and gear go when it dies. Install replaces the core assembly's saddlebag
 * methods and hooks Container.Save, Character.OnDeath, ZDOMan.HandleDestroyedZDO and the inventory
 * GUI. Loading, saving and opening therefore all pass through a lock stored in the creature's ZDO
 * (user, time, session, in-use) and through the open, ack and release RPCs. On death, the OnDeath
 * prefix snapshots bags and equipment into s_dyingSnapshots and, on the server, registers a hashed
 * DeliveryPermit. The death postfix is then wrapped so that permit is spent once: by moving the
 * bags to a reanimated creature, or by a grave or verified ground drops, with clients handing that
 * work to the server over RPC. Any failed check marks the permit and bag operation Ambiguous and
 * logs instead of retrying.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using TameMate.SoldaVia;
using UnityEngine;

namespace TameMate.Lineages {
    /// <summary>
    /// All state is static and lives for the process. Snapshots are keyed by the dying Character's
    /// Unity instance id, permits by session epoch plus instance id, and bag operations by source
    /// instance id. Most delivery paths refuse to run off Unity's main thread or without an
    /// authoritative server session.
    /// </summary>
    public static class CompanionSaddlebagsSync {
        /// <summary>
        /// RegisterRpcs hashes these five names with GetStableHashCode, and UnregisterRpcs removes
        /// the same five hashes from ZRoutedRpc's handler table. A name added here must be added to
        /// both methods.
        /// </summary>
        public const string RpcRequestSaddlebagOpen = "TM_RPC_RequestSaddlebagOpen";
        public const string RpcAckSaddlebagOpen = "TM_RPC_AckSaddlebagOpen";
        public const string RpcReleaseSaddlebagLock = "TM_RPC_ReleaseSaddlebagLock";
        public const string RpcRequestDeathDelivery = "TM_RPC_RequestDeathDelivery";
        public const string RpcAckDeathDelivery = "TM_RPC_AckDeathDelivery";
        /// <summary>
        /// A lock is live only while now minus its stored time is under 15000 ms. The GUI heartbeat
        /// rewrites the time every 4000 ms, so an open bag's lock rarely ages much past 4000 ms,
        /// while an abandoned lock lapses after 15 s.
        /// </summary>
        public const long MaxSaddlebagLockAgeMs = 15000;
        public const long HeartbeatIntervalMs = 4000;
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("TameMate.Saddlebags");
        private const BindingFlags MemberFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// These are game members reached by reflection. Each FieldInfo or MethodInfo is null if
        /// the member is not found; callers either test for null and skip that step, or throw
        /// before relying on it.
        /// </summary>
        private static readonly FieldInfo InvWidthField = typeof(Inventory).GetField("m_width", MemberFlags);
        private static readonly FieldInfo InvHeightField = typeof(Inventory).GetField("m_height", MemberFlags);
        private static readonly FieldInfo InvNameField = typeof(Inventory).GetField("m_name", MemberFlags);
        private static readonly MethodInfo ContainerLoadMethod = typeof(Container).GetMethod("Load", MemberFlags, null, Type.EmptyTypes, null);
        private static readonly MethodInfo ContainerSaveMethod = typeof(Container).GetMethod("Save", MemberFlags, null, Type.EmptyTypes, null);
        private static readonly FieldInfo ContainerInUseField = typeof(Container).GetField("m_inUse", MemberFlags);
        private static readonly FieldInfo ContainerLastRevisionField = typeof(Container).GetField("m_lastRevision", MemberFlags);
        /// <summary>
        /// m_loading is raised around direct Inventory.Load calls and around clearing a source.
        /// ApplyAuthorizedDelivery refuses to write when this FieldInfo is null, because it then
        /// cannot raise the flag.
        /// </summary>
        private static readonly FieldInfo ContainerLoadingField = typeof(Container).GetField("m_loading", MemberFlags);

        /// <summary>
        /// Tells whether the inventory GUI currently shows a given creature's container. On clients
        /// that decides lock refresh, save permission and forced closing.
        /// </summary>
        private static readonly FieldInfo CurrentContainerField = typeof(InventoryGui).GetField("m_currentContainer", MemberFlags);
        private static readonly MethodInfo CloseContainerMethod = typeof(InventoryGui).GetMethod("CloseContainer", MemberFlags);

        /// <summary>
        /// Second ZDO key holding the same Base64 inventory string as ZDOVars.s_items.
        /// ReadBagPacket throws when the two disagree, and GetSaddlebagBytes copies the backup into
        /// the primary key when the primary is empty.
        /// </summary>
        public static readonly int BackupSaddlebagsKey = StringExtensionMethods.GetStableHashCode("tm_saddlebags");
        /// <summary>
        /// Instance ids of containers that ForceLoad has filled. An empty inventory in a container
        /// not listed here is treated as not yet loaded, and ContainerSavePrefix then loads it
        /// instead of saving an empty bag over stored data.
        /// </summary>
        private static readonly HashSet<int> s_loadedContainers = new HashSet<int>();
        /// <summary>
        /// Written by the OnDeath prefix and removed when a delivery completes or the client
        /// delegates it. Entries older than 60 s are pruned only when more than 10 are held.
        /// </summary>
        private static readonly Dictionary<int, DyingTameInventorySnapshot> s_dyingSnapshots = new Dictionary<int, DyingTameInventorySnapshot>();
        /// <summary>
        /// Server copies of a tamed creature's bag bytes and equipment, taken just before its ZDO
        /// is destroyed. RPC_RequestDeathDelivery uses them when a client's request arrives after
        /// the ZDO is already gone.
        /// </summary>
        private static readonly Dictionary<ZDOID, CachedServerZdoData> s_serverDyingZDOs = new Dictionary<ZDOID, CachedServerZdoData>();

        /// <summary>
        /// RegisterPreDeathDelivery copies these ZDO values into a permit. ApplyAuthorizedDelivery
        /// writes them to the reanimated creature, and the reanimation postfix and finalizer
        /// compare them again afterwards.
        /// </summary>
        public static readonly int EquippedRightKey = StringExtensionMethods.GetStableHashCode("tm_eq_right");
        public static readonly int EquippedLeftKey = StringExtensionMethods.GetStableHashCode("tm_eq_left");
        public static readonly int EquippedHelmetKey = StringExtensionMethods.GetStableHashCode("tm_eq_helm");
        public static readonly int EquippedChestKey = StringExtensionMethods.GetStableHashCode("tm_eq_chest");
        public static readonly int EquippedLegsKey = StringExtensionMethods.GetStableHashCode("tm_eq_legs");
        public static readonly int EquippedShoulderKey = StringExtensionMethods.GetStableHashCode("tm_eq_shoulder");
        public static readonly int LevelKey = StringExtensionMethods.GetStableHashCode("tm_level");
        public static readonly int XpKey = StringExtensionMethods.GetStableHashCode("tm_xp");
        public static readonly int PointsKey = StringExtensionMethods.GetStableHashCode("tm_points");
        public static readonly int HealthKey = StringExtensionMethods.GetStableHashCode("tm_stat_health");
        public static readonly int StaminaKey = StringExtensionMethods.GetStableHashCode("tm_stat_stamina");
        public static readonly int DamageKey = StringExtensionMethods.GetStableHashCode("tm_stat_damage");
        public static readonly int DefenseKey = StringExtensionMethods.GetStableHashCode("tm_stat_defense");
        public static readonly int SpeedKey = StringExtensionMethods.GetStableHashCode("tm_stat_speed");
        public static readonly int FoodKey = StringExtensionMethods.GetStableHashCode("tm_stat_food");
        public static readonly int SavedTierKey = StringExtensionMethods.GetStableHashCode("TM_070_BaseTier");

        /// <summary>
        /// The lock triple in the creature ZDO: the holding player id, the last refresh time in
        /// milliseconds, and the peer session that took it. ZDOVars.s_inUse mirrors it as 1 or 0.
        /// </summary>
        public static readonly int KeySaddlebagUser = StringExtensionMethods.GetStableHashCode("tm_sb_user");
        public static readonly int KeySaddlebagTime = StringExtensionMethods.GetStableHashCode("tm_sb_time");
        public static readonly int KeySaddlebagSession = StringExtensionMethods.GetStableHashCode("tm_sb_session");

        /// <summary>
        /// Open requests a client has sent but not yet seen acknowledged, keyed by creature ZDOID.
        /// A newer request for the same creature replaces the older entry, so an ack carrying the
        /// older nonce is ignored.
        /// </summary>
        private static readonly Dictionary<ZDOID, PendingOpenRequest> s_pendingOpenRequests = new Dictionary<ZDOID, PendingOpenRequest>();

        /// <summary>
        /// ZDOMan's list of ZDOIDs queued for destruction. BeginDeliveryReanimationScope binds a
        /// permit only when the dead source's id is already in it.
        /// </summary>
        private static readonly FieldInfo DeliveryDestroyQueue = typeof(ZDOMan).GetField("m_destroySendList", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Keyed by PermitKey, compared ordinally. A second registration for the same key is
        /// refused and marks the first permit Ambiguous unless it is already Consumed.
        /// </summary>
        private static readonly Dictionary<string, DeliveryPermit> s_deliveryPermits = new Dictionary<string, DeliveryPermit>(StringComparer.Ordinal);

        /// <summary>
        /// Per-thread stack of death-postfix scopes, linked through Previous.
        /// BeginDefinitiveDeathScope pushes a scope and EndDefinitiveDeathScope pops it, so nested
        /// deaths on one thread each check against their own scope.
        /// </summary>
        [ThreadStatic] private static DefinitiveDeathScope s_definitiveDeath;
        /// <summary>
        /// Bound to the reanimation helper by InstallDefinitiveDeathAdapter.
        /// InvokeDefinitiveDeathHelper calls the helper only through this delegate, passing its
        /// arguments unchanged.
        /// </summary>
        private static Func<Character, bool, long, int, Character> s_frozenDeathHelper;
        private static MethodInfo s_definitiveHelperMethod;
        private static DeliverySession s_deliverySession;
        /// <summary>
        /// The flags record order inside one death postfix. HelperInvoked and InHelper cover the
        /// helper call, HelperCompleted and NullResult record its return, and DropInvoked and
        /// DropCallSite cover the drop call. Invalid is set by a repeated, foreign or failing call
        /// and blocks every later step.
        /// </summary>
        private sealed class DefinitiveDeathScope {
            internal DefinitiveDeathScope Previous;
            internal Character Source;
            internal DeliveryPermit Permit;
            internal BagOperation Operation;
            internal bool HelperInvoked;
            internal bool InHelper;
            internal bool HelperCompleted;
            internal bool NullResult;
            internal bool WasTamed;
            internal bool DropInvoked;
            internal bool DropCallSite;
            internal bool Invalid;
        }
        /// <summary>
        /// Describes one spawned ground item: the expected serialized bytes and manifest of its
        /// single item, and the prefab hash. After spawning it also holds the ItemDrop, its ZDOID
        /// and the owner revision seen then, which VerifyDeathDrop requires to stay unchanged.
        /// </summary>
        private sealed class DeathDropReceipt {
            internal byte[] ExpectedBytes;
            internal Dictionary<string, long> Expected;
            internal int Prefab;
            internal ItemDrop Output;
            internal ZDOID Id;
            internal ushort OwnerRevision;
            internal bool Attempted;
            internal bool Identified;
        }
        /// <summary>
        /// One authoritative server session. Epoch is a fresh GUID per instance, so once
        /// CurrentDeliverySession replaces the session, permits stored under the old epoch can no
        /// longer be found.
        /// </summary>
        private sealed class DeliverySession {
            internal readonly string Epoch = Guid.NewGuid().ToString("N");
            internal ZNet Network;
            internal ZDOMan Registry;
            internal long World;
            internal long Peer;
        }
        /// <summary>
        /// Lifecycle: Registered on capture; Bound once reanimation starts writing; DropReady when
        /// the helper returned null; DropBound while drops are made; Consumed on verified
        /// completion. Ambiguous is terminal and is set on any failure or doubt.
        /// </summary>
        private enum DeliveryPermitState { Registered, Bound, DropReady, DropBound, Consumed, Ambiguous }
        /// <summary>
        /// Holds the inventory captured before death, tied to one source instance, ZDOID, prefab,
        /// owner peer and owner revision. The bytes are cloned in and hashed with SHA-256, so any
        /// later change is detected when they are read back.
        /// </summary>
        private sealed class DeliveryPermit {
            internal readonly DeliverySession Session;
            internal readonly Character Source;
            internal readonly int Instance;
            internal readonly ZDOID SourceId;
            internal readonly int Prefab;
            internal readonly long Owner;
            internal readonly ushort Revision;
            internal readonly int Width;
            internal readonly int Height;
            internal readonly string Nonce;
            internal readonly string Digest;
            private byte[] inventory;
            internal readonly Dictionary<int, int> Integers;
            internal readonly Dictionary<int, string> Strings;
            internal DeliveryPermitState State = DeliveryPermitState.Registered;
            internal DeliveryFrame Frame;
            internal DefinitiveDeathScope DeathScope;
            internal readonly Vector3 DropPosition;
            internal readonly List<DeathDropReceipt> Drops = new List<DeathDropReceipt>();
            /// <summary>
            /// Instance is read from the source at construction. Nonce is a fresh GUID that is
            /// logged on completion and copied into the snapshot. Integers and Strings are stored
            /// by reference, not cloned.
            /// </summary>
            internal DeliveryPermit(DeliverySession session, Character source, ZDOID id, int prefab, long owner, ushort revision, int width, int height, byte[] bytes, Dictionary<int, int> integers, Dictionary<int, string> strings, Vector3 dropPosition) {
                Session = session; Source = source; Instance = source.GetInstanceID(); SourceId = id; Prefab = prefab; Owner = owner; Revision = revision; Width = width; Height = height; Nonce = Guid.NewGuid().ToString("N"); inventory = (byte[])bytes.Clone(); DropPosition = dropPosition;
                Digest = DeliveryHash(inventory); Integers = integers; Strings = strings;
            }
            /// <summary>
            /// Rechecks the digest on every read and returns a new clone, so no caller can alter
            /// the stored copy. After ReleaseVerifiedPayload the array is null and any further read
            /// throws.
            /// </summary>
            internal byte[] InventoryBytes() { if (inventory == null || DeliveryHash(inventory) != Digest) throw new InvalidOperationException("Delivery payload unavailable or altered."); return (byte[])inventory.Clone(); }
            internal void ReleaseVerifiedPayload() { inventory = null; }
        }
        /// <summary>
        /// Per-thread stack of reanimation frames. BeginDeliveryReanimationScope pushes a frame and
        /// EndDeliveryReanimationScope pops it in its finally block.
        /// </summary>
        [ThreadStatic] private static DeliveryFrame s_deliveryFrame;
        /// <summary>
        /// State for one reanimation call: the bound permit, the destination identity captured at
        /// binding (ZDOID, prefab, owner revision), its bag size and bytes before writing, and the
        /// expected combined manifest. CallSite, Seen, Applied, Returned and ReturnedNull record
        /// how far the call got.
        /// </summary>
        private sealed class DeliveryFrame {
            internal DeliveryFrame Previous;
            internal Character Source;
            internal Character Destination;
            internal DeliveryPermit Permit;
            internal BagOperation Operation;
            internal ZDOID DestinationId;
            internal int DestinationPrefab;
            internal int Width;
            internal int Height;
            internal ushort DestinationRevision;
            internal byte[] Before;
            internal Dictionary<string, long> Expected;
            internal bool CallSite;
            internal bool Seen;
            internal bool Applied;
            internal bool Returned;
            internal bool ReturnedNull;
        }

        /// <summary>
        /// Rejects NaN or infinity on any axis. Drop and grave positions come either from
        /// transforms or from RPC payloads.
        /// </summary>
        private static bool FiniteDropPosition(Vector3 p) { return !float.IsNaN(p.x) && !float.IsInfinity(p.x) && !float.IsNaN(p.y) && !float.IsInfinity(p.y) && !float.IsNaN(p.z) && !float.IsInfinity(p.z); }

        /// <summary>
        /// ProgressionPatches.DeathPostfix(Character) must be static and void. The helper must be a
        /// static method of the same core assembly returning Character, otherwise this throws and
        /// no definitive drop path exists. The delegate creation also throws unless the helper
        /// takes (Character, bool, long, int).
        /// </summary>
        internal static void InstallDefinitiveDeathAdapter(Harmony harmony, Assembly core, MethodInfo helper) {
            Type pp = core.GetType("TameMate.ProgressionPatches"); MethodInfo postfix = pp == null ? null : AccessTools.Method(pp, "DeathPostfix", new[] { typeof(Character) });
            if (postfix == null || !postfix.IsStatic || postfix.ReturnType != typeof(void) || helper == null || helper.DeclaringType == null || helper.DeclaringType.Assembly != core || !helper.IsStatic || helper.ReturnType != typeof(Character)) throw new NotSupportedException("Frozen death adapter signature unavailable; no definitive drops authorized.");
            s_frozenDeathHelper = (Func<Character, bool, long, int, Character>)Delegate.CreateDelegate(typeof(Func<Character, bool, long, int, Character>), helper); s_definitiveHelperMethod = helper;
            // The prefix pushes the scope and the transpiler reroutes two calls inside the
            // postfix. The finalizer marks an unconsumed permit Ambiguous and pops the scope, even
            // when the postfix throws.
            harmony.Patch(postfix, prefix: new HarmonyMethod(AccessTools.Method(typeof(CompanionSaddlebagsSync), "BeginDefinitiveDeathScope")), transpiler: new HarmonyMethod(AccessTools.Method(typeof(CompanionSaddlebagsSync), "DefinitiveDeathPostfixTranspiler")), finalizer: new HarmonyMethod(AccessTools.Method(typeof(CompanionSaddlebagsSync), "EndDefinitiveDeathScope")));
        }
        /// <summary>
        /// Looks only at direct call instructions. The TryReanimateDefeated call must be exactly
        /// the installed helper with four parameters; it becomes InvokeDefinitiveDeathHelper. The
        /// DropOnDeath call must be a static void (Character) method from the same assembly; it
        /// becomes InvokeDefinitiveDeathDrop. Either mismatch throws while patching.
        /// </summary>
        private static IEnumerable<CodeInstruction> DefinitiveDeathPostfixTranspiler(IEnumerable<CodeInstruction> instructions) {
            List<CodeInstruction> list = new List<CodeInstruction>(instructions); var helperAdapter = AccessTools.Method(typeof(CompanionSaddlebagsSync), "InvokeDefinitiveDeathHelper"); var dropAdapter = AccessTools.Method(typeof(CompanionSaddlebagsSync), "InvokeDefinitiveDeathDrop"); int helpers = 0, drops = 0, helperIndex = -1, dropIndex = -1;
            for (int i = 0; i < list.Count; i++) { var instruction = list[i]; MethodInfo called = instruction.operand as MethodInfo;
                if (instruction.opcode != OpCodes.Call || called == null || called.DeclaringType == null) continue; ParameterInfo[] pars = called.GetParameters();
                if (called.DeclaringType.FullName == "TameMate.UndeadSystem" && called.Name == "TryReanimateDefeated") { if (called != s_definitiveHelperMethod || pars.Length != 4 || helperAdapter == null) throw new NotSupportedException("Unknown frozen death helper call site."); instruction.operand = helperAdapter; helpers++; helperIndex = i; }
                if (called.DeclaringType.FullName == "TameMate.CompanionSaddlebags" && called.Name == "DropOnDeath") { if (called.DeclaringType.Assembly != s_definitiveHelperMethod.DeclaringType.Assembly || !called.IsStatic || called.ReturnType != typeof(void) || pars.Length != 1 || pars[0].ParameterType != typeof(Character) || dropAdapter == null) throw new NotSupportedException("Unknown frozen definitive drop call site."); instruction.operand = dropAdapter; drops++; dropIndex = i; }
            }
            // Requires exactly one helper call and one drop call, with the helper earlier in the
            // instruction list. For example, helperIndex 12 and dropIndex 30 pass, while two drop
            // calls, or a drop before the helper, abort the patch.
            if (helpers != 1 || drops != 1 || helperIndex >= dropIndex) throw new NotSupportedException("Expected one ordered helper/drop pair; definitive adapter not installed.");
            return list;
        }
        /// <summary>
        /// Harmony prefix: __0 is the dying Character, and __state carries the new scope to the
        /// finalizer. The previous thread scope is kept in Previous so it can be restored.
        /// </summary>
        private static void BeginDefinitiveDeathScope(Character __0, out DefinitiveDeathScope __state) { __state = new DefinitiveDeathScope { Previous = s_definitiveDeath, Source = __0 }; s_definitiveDeath = __state; }
        /// <summary>
        /// Runs the helper at most once per scope, and only for the scope's own source. A repeated
        /// or foreign call marks the scope Invalid and throws without calling the helper.
        /// </summary>
        private static Character InvokeDefinitiveDeathHelper(Character source, bool wasTamed, long owner, int group) {
            DefinitiveDeathScope scope = s_definitiveDeath; bool valid = scope != null && ReferenceEquals(scope.Source, source) && !scope.Invalid && !scope.HelperInvoked && !scope.DropInvoked; if (!valid || s_frozenDeathHelper == null) { if (scope != null) scope.Invalid = true; throw new InvalidOperationException("Foreign or repeated frozen helper call; no additional RNG invocation."); }
            // InHelper stays true for the whole call. That is what lets
            // RequireDefinitiveHelperContext accept a null result reported from inside the helper.
            scope.HelperInvoked = true; scope.InHelper = true; scope.WasTamed = wasTamed;
            // A null return is recorded in NullResult. CheckDefinitiveDropPermission requires it,
            // so drops can follow only a helper run that produced no creature.
            try { Character r = s_frozenDeathHelper(source, wasTamed, owner, group); if (valid) { scope.HelperCompleted = true; scope.NullResult = ReferenceEquals(r, null); } return r; }
            catch { if (scope != null) scope.Invalid = true; throw; }
            finally { if (scope != null) scope.InHelper = false; }
        }
        /// <summary>
        /// Accepts a frame only if its source matches the scope, the helper is still running and
        /// has not completed, the creature was tamed, and no drop has happened. The permit must
        /// still be Registered and not yet tied to a death scope.
        /// </summary>
        private static DefinitiveDeathScope RequireDefinitiveHelperContext(DeliveryFrame frame) {
            DefinitiveDeathScope scope = s_definitiveDeath; if (scope == null || scope.Invalid || !scope.WasTamed || !scope.HelperInvoked || !scope.InHelper || scope.HelperCompleted || scope.DropInvoked || !ReferenceEquals(scope.Source, frame.Source) || frame.Permit.State != DeliveryPermitState.Registered || frame.Permit.DeathScope != null) throw new InvalidOperationException("Null result is not from the authenticated frozen death postfix."); return scope;
        }
        /// <summary>
        /// Runs the drop at most once per scope. DropCallSite is true only during this call, so
        /// CheckDefinitiveDropPermission fails for a drop reached by any other route.
        /// </summary>
        private static void InvokeDefinitiveDeathDrop(Character source) {
            DefinitiveDeathScope scope = s_definitiveDeath; if (scope == null || scope.DropInvoked || scope.Invalid || !ReferenceEquals(scope.Source, source)) { LogDiagnosticWarning("[A-01M.4] Foreign or repeated definitive drop call rejected."); return; }
            scope.DropInvoked = true; scope.DropCallSite = true; try { DropOnDeath(source); } finally { scope.DropCallSite = false; }
        }
        /// <summary>
        /// Full precondition for a definitive drop, rechecked before and after each item. It needs
        /// the main thread and the current scope, a tamed source whose helper returned null, and
        /// the drop call in progress. The permit must be tied to this scope in the current session
        /// and be in DropReady or DropBound. No operation may be finished, and the source must be
        /// dead with a detached view.
        /// </summary>
        private static void CheckDefinitiveDropPermission(DefinitiveDeathScope death) {
            DeliveryThread(); DeliveryPermit permit = death == null ? null : death.Permit;
            if (death == null || !ReferenceEquals(death, s_definitiveDeath) || death.Invalid || !death.WasTamed || !death.HelperCompleted || !death.NullResult || death.InHelper || !death.DropInvoked || !death.DropCallSite || permit == null || !ReferenceEquals(permit.DeathScope, death) || !ReferenceEquals(permit.Source, death.Source) || !ReferenceEquals(CurrentDeliverySession(), permit.Session) || ((permit.State != DeliveryPermitState.DropReady && permit.State != DeliveryPermitState.DropBound) || (death.Operation != null && death.Operation.Result != BagOperationResult.Pending) || !DetachedDeathView(permit))) throw new InvalidOperationException("No unused server permission for definitive drops in this session.");
        }
        /// <summary>
        /// Checks one receipt. It must be spawned and identified, with a ZDOID that is not None,
        /// not the source's, and not already in identities. The registry ZDO must be the view's
        /// ZDO, owned by this server peer, with the owner revision and prefab hash recorded at
        /// spawn. The item's manifest must equal the expected one.
        /// </summary>
        private static void VerifyDeathDrop(DefinitiveDeathScope death, DeathDropReceipt receipt, HashSet<ZDOID> identities) {
            CheckDefinitiveDropPermission(death);
            if (!receipt.Attempted || !receipt.Identified || receipt.Output == null || receipt.Output.m_itemData == null || receipt.Id == ZDOID.None || receipt.Id == death.Permit.SourceId || !identities.Add(receipt.Id)) throw new InvalidOperationException("Drop absent, unidentifiable or duplicated.");
            ZDO zdo = death.Permit.Session.Registry.GetZDO(receipt.Id); ZNetView view = receipt.Output.GetComponent<ZNetView>();
            if (zdo == null || zdo.m_uid != receipt.Id || view == null || !view.IsValid() || !view.IsOwner() || view.GetZDO() != zdo || zdo.GetOwner() != death.Permit.Session.Peer || zdo.OwnerRevision != receipt.OwnerRevision || zdo.GetPrefab() != receipt.Prefab) throw new InvalidOperationException("Drop registry identity, prefab or authority changed.");
            SaddlebagSemanticInventory.Require(receipt.Expected, new[] { receipt.Output.m_itemData }); CheckDefinitiveDropPermission(death);
        }
        /// <summary>
        /// Makes the death drops for one dead source. A client in a multiplayer session hands the
        /// work to the server and returns. Otherwise it spends the DropReady permit: it decodes the
        /// captured bytes, then puts everything in a grave or creates one verified ground item per
        /// expected item. Any failure marks the permit Ambiguous and logs through RetainBagFailure.
        /// </summary>
        private static void ApplyAuthorizedDeathDrops(Character source) {
            DefinitiveDeathScope death = s_definitiveDeath; BagOperation operation = null; try {
                if (death == null || !ReferenceEquals(death.Source, source)) throw new InvalidOperationException("Definitive drop lacks authenticated postfix context.");
                // Single player means no ZNet, or a non-server ZNet with no peers. Only a client
                // that has peers delegates to the server.
                bool isServer = ZNet.instance != null && ZNet.instance.IsServer(); bool isSingle = ZNet.instance == null || (!isServer && ZNet.instance.GetPeers().Count == 0);
                if (!isSingle && !isServer) { DelegateDeathDeliveryToServer(source, death); return; }
                // The permit must be DropReady, with no operation or receipts yet, so a second
                // call for the same death is refused.
                CheckDefinitiveDropPermission(death); DeliveryPermit permit = death.Permit; if (death.Operation != null || permit.Drops.Count > 0 || permit.State != DeliveryPermitState.DropReady) throw new InvalidOperationException("Definitive delivery already reserved.");
                // BeginBagOperation keys on the source instance id, so any earlier operation for
                // this source blocks this one. Once bound, the permit moves to DropBound.
                if (!BeginBagOperation(source, null, out operation)) throw new InvalidOperationException("Repeated source delivery."); death.Operation = operation; operation.SourceId = permit.SourceId; permit.State = DeliveryPermitState.DropBound;
                // InventoryBytes checks the digest before the bytes are decoded into the grid size
                // captured with the permit.
                operation.SourceBytes = permit.InventoryBytes(); long world = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0; operation.RetainedSource = SaddlebagSemanticInventory.Decode(operation.SourceBytes, permit.Width, permit.Height, world, permit.SourceId);
                List<ItemDrop.ItemData> expected = SaddlebagSemanticInventory.Copy(operation.RetainedSource.GetAllItems()); Dictionary<string, long> expectedManifest = SaddlebagSemanticInventory.Manifest(expected);
                // With graves enabled, the grave gets the captured bag items plus the equipment
                // cached in the OnDeath snapshot, skipping entries without a drop prefab. A
                // created grave consumes the permit and no ground items are made. If no grave is
                // created, execution continues to ground drops.
                if (CompanionGraveRecovery.IsGraveEnabled()) {
                    DyingTameInventorySnapshot graveSnap = null; s_dyingSnapshots.TryGetValue(source.GetInstanceID(), out graveSnap); List<ItemDrop.ItemData> fullItems = new List<ItemDrop.ItemData>();
                    if (expected != null) { for (int i = 0; i < expected.Count; i++) { if (expected[i] != null && expected[i].m_dropPrefab != null) fullItems.Add(expected[i].Clone()); } }
                    if (graveSnap != null && graveSnap.CachedEquippedItems != null) { for (int i = 0; i < graveSnap.CachedEquippedItems.Count; i++) { if (graveSnap.CachedEquippedItems[i] != null && graveSnap.CachedEquippedItems[i].m_dropPrefab != null) fullItems.Add(graveSnap.CachedEquippedItems[i].Clone()); } }
                    if (fullItems.Count > 0) {
                        // Owner preference for the grave: the snapshot's player id, then the local
                        // player, then the permit's owner peer id.
                        long graveOwner = (graveSnap != null && graveSnap.SourcePlayerId != 0) ? graveSnap.SourcePlayerId : (Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : permit.Owner);
                        string name = (graveSnap != null && !string.IsNullOrEmpty(graveSnap.CreatureName)) ? graveSnap.CreatureName : source.GetHoverName();
                        GameObject graveObj; bool graveCreated = CompanionGraveRecovery.TryCreateCompanionGrave(permit.DropPosition, source.transform.rotation, name, permit.SourceId, graveOwner, fullItems, out graveObj);
                        if (graveCreated) {
                            permit.State = DeliveryPermitState.Consumed; operation.Result = BagOperationResult.Completed; s_dyingSnapshots.Remove(permit.Instance); operation.Snapshot = null;
                            operation.RetainedSource = null; operation.SourceBytes = null; operation.Source = null; operation.Target = null; permit.ReleaseVerifiedPayload();
                            LogDiagnostic($"[CompanionGraveRecovery] Definitive death grave verified for '{name}' with {fullItems.Count} total belongings. Loose drops suppressed."); return;
                        }
                    }
                }
                // The gear read in the OnDeath prefix drops with the bags: DropEquippedOnDeath runs once the view is detached and finds no record.
                DyingTameInventorySnapshot gearSnap; if (s_dyingSnapshots.TryGetValue(source.GetInstanceID(), out gearSnap) && gearSnap != null && gearSnap.CachedEquippedItems.Count > 0) { expected.AddRange(SaddlebagSemanticInventory.Copy(gearSnap.CachedEquippedItems)); expectedManifest = SaddlebagSemanticInventory.Manifest(expected); }
                // Every prefab is checked before any item spawns, so an unregistered prefab aborts
                // the delivery with nothing on the ground.
                ZNetScene scene = ZNetScene.instance; if (scene == null || !FiniteDropPosition(permit.DropPosition)) throw new InvalidOperationException("World cannot create verifiable drops."); HashSet<ZDOID> acceptedIds = new HashSet<ZDOID>();
                foreach (ItemDrop.ItemData source2 in expected) { GameObject prefab = scene.GetPrefab(source2.m_dropPrefab.name); if (prefab == null || prefab.GetComponent<ItemDrop>() == null || prefab.GetComponent<ZNetView>() == null) throw new InvalidOperationException("Drop prefab is not registered in the current world."); }
                // For each item: recheck permission and that the scene is unchanged, record a
                // receipt, spawn a clone at the captured position, then read and verify the new
                // ZDO identity. The receipt is added and MayHaveApplied set before DropItem, so a
                // failure after spawning is retained as Ambiguous rather than repeated.
                foreach (ItemDrop.ItemData item in expected) {
                    CheckDefinitiveDropPermission(death);
                    if (ZNetScene.instance != scene) throw new InvalidOperationException("World scene changed before drop creation.");
                    // A one-slot inventory gives each item its own serialized bytes for the
                    // receipt.
                    Inventory one = SaddlebagSemanticInventory.Empty(1, 1); one.GetAllItems().Add(SaddlebagSemanticInventory.Copy(new[] { item })[0]);
                    DeathDropReceipt receipt = new DeathDropReceipt { ExpectedBytes = SaddlebagSemanticInventory.Save(one), Expected = SaddlebagSemanticInventory.Manifest(new[] { item }), Prefab = item.m_dropPrefab.name.GetStableHashCode() };
                    permit.Drops.Add(receipt);
                    ItemDrop.ItemData clone = SaddlebagSemanticInventory.Copy(new[] { item })[0]; operation.MayHaveApplied = true; receipt.Attempted = true;
                    receipt.Output = ItemDrop.DropItem(clone, item.m_stack, permit.DropPosition, Quaternion.identity);
                    // A null result does not prove nothing was spawned, so the delivery stops here
                    // instead of trying the same item again.
                    if (receipt.Output == null) throw new InvalidOperationException("DropItem result unknown; automatic replay prohibited.");
                    operation.Delivered.Add(receipt.Output);
                    ZNetView view = receipt.Output.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid()) throw new InvalidOperationException("Generated drop has no live network identity.");
                    ZDO zdo = view.GetZDO();
                    if (zdo == null) throw new InvalidOperationException("Generated drop has no verifiable record.");
                    receipt.Id = zdo.m_uid;
                    if (receipt.Id == ZDOID.None || receipt.Id == permit.SourceId || permit.Session.Registry.GetZDO(receipt.Id) != zdo) throw new InvalidOperationException("Drop identity is absent, reused or not registered.");
                    receipt.OwnerRevision = zdo.OwnerRevision; receipt.Identified = true; VerifyDeathDrop(death, receipt, acceptedIds);
                }
                // Every receipt is checked again against a fresh id set, and the combined items
                // must match the full expected manifest, gear included. For example, three bag
                // items plus two gear items need exactly five receipts with five distinct ZDOIDs.
                if (permit.Drops.Count != expected.Count) throw new InvalidOperationException("Incomplete definitive delivery.");
                HashSet<ZDOID> finalIds = new HashSet<ZDOID>(); List<ItemDrop.ItemData> final = new List<ItemDrop.ItemData>();
                foreach (DeathDropReceipt receipt in permit.Drops) { VerifyDeathDrop(death, receipt, finalIds); final.Add(receipt.Output.m_itemData); }
                SaddlebagSemanticInventory.Require(expectedManifest, final); CheckDefinitiveDropPermission(death);
                // Completion drops the snapshot and every retained copy and clears the permit
                // payload, so any later read of it throws.
                permit.State = DeliveryPermitState.Consumed; operation.Result = BagOperationResult.Completed; s_dyingSnapshots.Remove(permit.Instance); operation.Snapshot = null; operation.RetainedSource = null; operation.SourceBytes = null; operation.Source = null; operation.Target = null; permit.ReleaseVerifiedPayload();
                LogDiagnostic("[A-01M.4] Definitive delivery verified once: " + permit.Nonce + ". Session evidence only, not a world-save guarantee.");
            } catch (Exception ex) { if (death != null && death.Permit != null && death.Permit.State != DeliveryPermitState.Consumed) death.Permit.State = DeliveryPermitState.Ambiguous; RetainBagFailure(operation, ex); }
        }

        /// <summary>
        /// Client path. Sends the creature id, drop position, rotation, owner, name and inventory
        /// digest to the server as peer 0, then treats the local drop permission as used. Values
        /// come from the OnDeath snapshot when one exists, otherwise from the live transform and
        /// view. Without any ZDOID nothing is sent.
        /// </summary>
        private static void DelegateDeathDeliveryToServer(Character source, DefinitiveDeathScope death) {
            if (source == null || death == null) return;
            try {
                DyingTameInventorySnapshot snap = null; s_dyingSnapshots.TryGetValue(source.GetInstanceID(), out snap);
                ZNetView view = source.GetComponent<ZNetView>(); ZDO zdo = (view != null && view.IsValid()) ? view.GetZDO() : null;
                ZDOID creatureId = (snap != null) ? snap.Zdoid : (zdo != null ? zdo.m_uid : ZDOID.None);
                if (creatureId == ZDOID.None) { LogDiagnosticWarning("[Sync] Cannot delegate death delivery: missing creature ZDOID."); return; }
                Vector3 pos = (snap != null) ? snap.DropPosition : source.transform.position + Vector3.up * 0.75f;
                Quaternion rot = source.transform.rotation;
                long owner = (snap != null) ? snap.SourcePlayerId : (Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0);
                string name = (snap != null) ? snap.CreatureName : source.GetHoverName();
                string digest = (snap != null) ? snap.InventoryDigest : string.Empty;
                if (ZRoutedRpc.instance != null) {
                    ZPackage pkg = new ZPackage();
                    // This field order must match the reads in RPC_RequestDeathDelivery: ZDOID,
                    // Vector3, Quaternion, long, string, string.
                    pkg.Write(creatureId); pkg.Write(pos); pkg.Write(rot); pkg.Write(owner); pkg.Write(name ?? string.Empty); pkg.Write(digest ?? string.Empty);
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcRequestDeathDelivery, new object[] { pkg });
                    LogDiagnostic($"[Sync] Client delegated definitive death delivery to server for creature {creatureId} ('{name}').");
                }
                death.DropInvoked = true; // Consume local client permission; execution moved server-side
                s_dyingSnapshots.Remove(source.GetInstanceID());
            } catch (Exception ex) { LogDiagnosticWarning("[Sync] DelegateDeathDeliveryToServer error: " + ex.Message); }
        }
        /// <summary>
        /// Harmony finalizer for the death postfix. A permit tied to this scope that is not
        /// Consumed becomes Ambiguous, and its operation is retained. The thread's scope is popped
        /// in every case. Returning __exception passes any exception from the postfix through as it
        /// was.
        /// </summary>
        private static Exception EndDefinitiveDeathScope(Exception __exception, DefinitiveDeathScope __state) {
            try {
                if (__state != null && __state.Permit != null && __state.Permit.State != DeliveryPermitState.Consumed) { __state.Permit.State = DeliveryPermitState.Ambiguous; RetainBagFailure(__state.Operation, new InvalidOperationException("Postfix ended without a fully verified definitive delivery; retained without replay.")); }
            } finally { if (__state != null) s_definitiveDeath = __state.Previous; }
            return __exception;
        }
        /// <summary>
        /// Recognizes the main thread by the synchronization context Unity installs there. Worker
        /// threads, which lack that context, throw.
        /// </summary>
        private static void DeliveryThread() {
            var context = System.Threading.SynchronizationContext.Current; if (context == null || context.GetType().FullName != "UnityEngine.UnitySynchronizationContext") throw new InvalidOperationException("Delivery authorization requires Unity's main thread.");
        }
        /// <summary>
        /// Requires a server ZNet with a nonzero world id, a ZDOMan and a nonzero session id. The
        /// cached session is kept while network, registry, world and peer all match. Any change,
        /// such as a new ZNet instance, creates a new session with a new epoch.
        /// </summary>
        private static DeliverySession CurrentDeliverySession() {
            DeliveryThread(); ZNet net = ZNet.instance; ZDOMan registry = ZDOMan.instance; if (net == null || !net.IsServer() || registry == null || net.GetWorldUID() == 0) throw new InvalidOperationException("No authoritative server session for delivery."); long world = net.GetWorldUID(); long peer = ZDOMan.GetSessionID(); if (peer == 0) throw new InvalidOperationException("Missing server peer identity.");
            if (s_deliverySession == null || s_deliverySession.Network != net || !ReferenceEquals(s_deliverySession.Registry, registry) || s_deliverySession.World != world || s_deliverySession.Peer != peer) s_deliverySession = new DeliverySession { Network = net, Registry = registry, World = world, Peer = peer };
            return s_deliverySession;
        }
        /// <summary>
        /// Example: epoch E and instance id -4120 give the key "E|-4120", so the same creature
        /// instance maps to a different key in each session.
        /// </summary>
        private static string PermitKey(DeliverySession session, int instance) { return session.Epoch + "|" + instance; }
        private static string DeliveryHash(byte[] bytes) { using (var sha = System.Security.Cryptography.SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(bytes)); }
        /// <summary>
        /// True only when the source is dead and its ZNetView exists but is no longer valid,
        /// meaning its ZDO has been detached.
        /// </summary>
        private static bool DetachedDeathView(DeliveryPermit permit) {
            if (permit.Source == null || !permit.Source.IsDead()) return false;
            ZNetView view = permit.Source.GetComponent<ZNetView>(); return view != null && !view.IsValid();
        }
        /// <summary>
        /// Server-only capture of a death permit, called from the OnDeath prefix after the snapshot
        /// is stored. It confirms this server owns a dead, non-player source, reads its bag, checks
        /// it against the snapshot, and records bytes, metadata and drop position. Any failure is
        /// logged and leaves no permit, so later reanimation and drop paths have no permission.
        /// </summary>
        private static void RegisterPreDeathDelivery(Character source, DyingTameInventorySnapshot snapshot) {
            try {
                DeliveryThread(); if (ZNet.instance == null || !ZNet.instance.IsServer()) return; DeliverySession session = CurrentDeliverySession(); string key = PermitKey(session, source.GetInstanceID());
                // A second death of the same instance in one session never gets a new permit. The
                // earlier permit is set to Ambiguous unless already Consumed.
                if (s_deliveryPermits.TryGetValue(key, out DeliveryPermit old)) { if (old.State != DeliveryPermitState.Consumed) old.State = DeliveryPermitState.Ambiguous; throw new InvalidOperationException("A prior death authorization already exists; no replacement or stale-attempt reuse."); }
                ZNetView view = source.GetComponent<ZNetView>(); ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (source.IsPlayer() || !source.IsDead() || source.GetHealth() > 0 || zdo == null || !view.IsOwner() || zdo.GetOwner() != session.Peer || !ReferenceEquals(session.Registry.GetZDO(zdo.m_uid), zdo) || zdo.m_uid == ZDOID.None) throw new InvalidOperationException("No pre-destruction server ownership validation; client-owned/absent source remains blocked.");
                ZDOID id = zdo.m_uid; ushort revision = zdo.OwnerRevision; int prefab = zdo.GetPrefab(); if (prefab == 0 || snapshot.Zdoid != id) throw new InvalidOperationException("Snapshot entity identity mismatch.");
                int width, height; Inventory live = ReadBagModel(source, zdo, out width, out height); VerifyDyingSnapshot(new BagOperation { Snapshot = snapshot }, live, width, height);
                // Round-trips the saved bytes through Decode and requires the same manifest, so
                // the permit never holds bytes that decode to different items.
                byte[] bytes = SaddlebagSemanticInventory.Save(live); SaddlebagSemanticInventory.Require(SaddlebagSemanticInventory.Manifest(live.GetAllItems()), SaddlebagSemanticInventory.Decode(bytes, width, height, 0, default(ZDOID)).GetAllItems());
                // Level is clamped to at least 1, and XP and points to at least 0. Stats default
                // to 0 and the saved tier to 1 when absent.
                Dictionary<int, int> metadata = new Dictionary<int, int>(); metadata.Add(LevelKey, Math.Max(1, zdo.GetInt(LevelKey, 1))); metadata.Add(XpKey, Math.Max(0, zdo.GetInt(XpKey, 0))); metadata.Add(PointsKey, Math.Max(0, zdo.GetInt(PointsKey, 0)));
                foreach (int key2 in new[] { HealthKey, StaminaKey, DamageKey, DefenseKey, SpeedKey, FoodKey }) metadata.Add(key2, zdo.GetInt(key2, 0)); metadata.Add(SavedTierKey, zdo.GetInt(SavedTierKey, 1));
                // Empty strings are stored here but skipped when writing and comparing, so an
                // empty value never overwrites the destination's.
                Dictionary<int, string> strings = new Dictionary<int, string>(); foreach (int key3 in new[] { EquippedRightKey, EquippedLeftKey, EquippedHelmetKey, EquippedChestKey, EquippedLegsKey, EquippedShoulderKey, ZDOVars.s_tamedName, ZDOVars.s_tamedNameAuthor }) strings.Add(key3, zdo.GetString(key3, string.Empty));
                // A second read must give identical bytes and dimensions, with session, ownership,
                // owner revision and prefab unchanged. Otherwise the capture is abandoned.
                int width2, height2; Inventory proof = ReadBagModel(source, zdo, out width2, out height2);
                if (!SaddlebagSemanticInventory.BytesEqual(bytes, SaddlebagSemanticInventory.Save(proof)) || width != width2 || height != height2 || !ReferenceEquals(CurrentDeliverySession(), session) || !view.IsValid() || !view.IsOwner() || !ReferenceEquals(view.GetZDO(), zdo) || !ReferenceEquals(session.Registry.GetZDO(id), zdo) || zdo.GetOwner() != session.Peer || zdo.OwnerRevision != revision || zdo.GetPrefab() != prefab) throw new InvalidOperationException("Source changed during authorization capture.");
                Vector3 safeDropPos = source.transform.position + Vector3.up * 0.75f;
                if (!FiniteDropPosition(safeDropPos)) throw new InvalidOperationException("Unverifiable pre-death drop position.");
                DeliveryPermit permit = new DeliveryPermit(session, source, id, prefab, session.Peer, revision, width, height, bytes, metadata, strings, safeDropPos); s_deliveryPermits.Add(key, permit);
                // Copies the permit's identity, nonce and digest into the snapshot and replaces
                // SerializedBytes with the verified bytes.
                snapshot.WorldUid = session.World; snapshot.ServerSession = session.Peer; snapshot.SourceOwner = permit.Owner; snapshot.SourceRevision = revision; snapshot.SourcePrefab = prefab; snapshot.DeathNonce = permit.Nonce; snapshot.InventoryDigest = permit.Digest; snapshot.InventoryVerified = true; snapshot.SerializedBytes = (byte[])bytes.Clone();
            } catch (Exception ex) { LogDiagnosticWarning("[A-01M.2] No prior delivery authorization: " + ex.Message); }
        }
        /// <summary>
        /// Harmony prefix for the reanimation helper. It always pushes a frame, but binds a permit
        /// only on the server, and only when a Registered, unbound permit exists for this source.
        /// Binding also requires a detached view and the source ZDOID queued in ZDOMan's destroy
        /// list; otherwise the permit becomes Ambiguous.
        /// </summary>
        private static void BeginDeliveryReanimationScope(Character __0, out DeliveryFrame __state) {
            __state = new DeliveryFrame { Previous = s_deliveryFrame, Source = __0 }; s_deliveryFrame = __state;
            try {
                DeliveryThread(); if (__0 == null || ZNet.instance == null || !ZNet.instance.IsServer()) return; DeliverySession session = CurrentDeliverySession();
                // No permit means nothing to deliver for this source. The frame stays unbound, and
                // the postfix and finalizer return early.
                if (!s_deliveryPermits.TryGetValue(PermitKey(session, __0.GetInstanceID()), out DeliveryPermit permit)) return;
                if (!ReferenceEquals(permit.Source, __0) || permit.State != DeliveryPermitState.Registered || permit.Frame != null) throw new InvalidOperationException("No unused, previously registered permission for a detached death source.");
                // If the reflected list is unavailable, destroyed stays null and the permit is
                // marked Ambiguous below.
                List<ZDOID> destroyed = DeliveryDestroyQueue == null ? null : DeliveryDestroyQueue.GetValue(session.Registry) as List<ZDOID>;
                if (!DetachedDeathView(permit) || destroyed == null || !destroyed.Contains(permit.SourceId)) { permit.State = DeliveryPermitState.Ambiguous; throw new InvalidOperationException("Death view/destruction queue not observed; resurrection, authority loss or unknown deletion retained."); }
                permit.Frame = __state; __state.Permit = permit;
            } catch (Exception ex) { LogDiagnosticWarning("[A-01M.2] Reanimation delivery unavailable: " + ex.Message); }
        }
        /// <summary>
        /// Transfer entry for the reanimation call site; ApplyAuthorizedDelivery requires CallSite,
        /// which is true only during this method. With graves enabled and an unprocessed snapshot,
        /// bags and gear go to a grave, and the risen creature's container and equipment keys are
        /// emptied. Otherwise the recorded equipment is copied to the risen ZDO before the bag
        /// transfer.
        /// </summary>
        private static void AuthorizedReanimationTransfer(Character from, Character to) {
            DeliveryFrame frame = s_deliveryFrame; if (frame == null) { LogDiagnosticWarning("[A-01M.2] Missing authenticated transfer scope; delivery blocked."); return; }
            frame.CallSite = true; try { if (CompanionGraveRecovery.IsGraveEnabled() && from != null) {
                DyingTameInventorySnapshot snap = null; s_dyingSnapshots.TryGetValue(from.GetInstanceID(), out snap);
                ZDOID rawCreationId = snap != null ? snap.Zdoid : ZDOID.None;
                if (rawCreationId != ZDOID.None && !CompanionGraveRecovery.HasGraveBeenProcessed(rawCreationId, null)) {
                    List<ItemDrop.ItemData> fullItems = new List<ItemDrop.ItemData>();
                    if (snap != null && snap.CachedItems != null) { for (int i = 0; i < snap.CachedItems.Count; i++) { if (snap.CachedItems[i] != null && snap.CachedItems[i].m_dropPrefab != null) fullItems.Add(snap.CachedItems[i].Clone()); } }
                    if (snap != null && snap.CachedEquippedItems != null) { for (int i = 0; i < snap.CachedEquippedItems.Count; i++) { if (snap.CachedEquippedItems[i] != null && snap.CachedEquippedItems[i].m_dropPrefab != null) fullItems.Add(snap.CachedEquippedItems[i].Clone()); } }
                    if (fullItems.Count > 0) {
                        Vector3 dropPos = (snap != null) ? snap.DropPosition : from.transform.position + Vector3.up * 0.5f;
                        long owner = (snap != null && snap.SourcePlayerId != 0) ? snap.SourcePlayerId : (Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0);
                        string name = (snap != null && !string.IsNullOrEmpty(snap.CreatureName)) ? snap.CreatureName : from.GetHoverName();
                        GameObject graveObj; bool graveCreated = CompanionGraveRecovery.TryCreateCompanionGrave(dropPos, from.transform.rotation, name, rawCreationId, owner, fullItems, out graveObj);
                        if (graveCreated) {
                            // Clears every slot's equipment byte array and its string key, so the
                            // risen creature starts without gear.
                            if (to != null) { Container dc = to.GetComponent<Container>(); if (dc != null && dc.GetInventory() != null) dc.GetInventory().RemoveAll(); ZNetView dv = to.GetComponent<ZNetView>(); if (dv != null && dv.IsValid()) { ZDO dzdo = dv.GetZDO(); if (dzdo != null) { CompanionEquipmentData.EquipSlot[] allSlots = (CompanionEquipmentData.EquipSlot[])Enum.GetValues(typeof(CompanionEquipmentData.EquipSlot)); foreach (CompanionEquipmentData.EquipSlot slot in allSlots) { dzdo.RemoveByteArray(CompanionEquipmentData.GetDataKey(slot)); dzdo.Set(CompanionEquipmentData.GetLegacyKey(slot), string.Empty); } } } }
                            LogDiagnostic($"[CompanionGraveRecovery] Diverted {fullItems.Count} belongings to grave on reanimation of '{name}'. Undead reanimates with empty bags."); return;
                        }
                    }
                }
                }
                // The detached source has no records left to move: the ones read before death go to the risen companion.
                DyingTameInventorySnapshot gear; ZDO risen = CompanionEquipmentData.GetZdo(to);
                // Each record is cloned, so the snapshot and the risen ZDO never share an array.
                if (from != null && risen != null && s_dyingSnapshots.TryGetValue(from.GetInstanceID(), out gear) && gear != null) foreach (var record in gear.EquipmentRecords) risen.Set(record.Key, (byte[])record.Value.Clone());
                TransferToReanimated(from, to); CompanionEquipmentData.TransferEquipmentToReanimated(from, to);
            } finally { frame.CallSite = false; } }
        /// <summary>
        /// Permission to write during reanimation. It needs the main thread and the current frame,
        /// and a permit bound to that frame in Registered or Bound. No operation may be finished,
        /// the session and source must match, and the source must still be dead and detached.
        /// </summary>
        private static void CheckDeliveryPermission(DeliveryFrame frame) {
            DeliveryThread(); DeliveryPermit permit = frame == null ? null : frame.Permit;
            if (frame == null || !ReferenceEquals(frame, s_deliveryFrame) || permit == null || !ReferenceEquals(permit.Frame, frame) || (permit.State != DeliveryPermitState.Registered && permit.State != DeliveryPermitState.Bound) || (frame.Operation != null && frame.Operation.Result != BagOperationResult.Pending) || (!ReferenceEquals(CurrentDeliverySession(), permit.Session) || !ReferenceEquals(frame.Source, permit.Source) || !DetachedDeathView(permit))) throw new InvalidOperationException("Missing, replayed or wrong-session delivery permission.");
        }
        /// <summary>
        /// Revalidates the destination against the identity captured when the frame was bound: same
        /// ZDOID, prefab and owner revision, owned by this server peer, still the registry's ZDO,
        /// and not the source. It runs before every write, so a change of owner or entity stops the
        /// transfer mid-way.
        /// </summary>
        private static ZDO CheckDeliveryDestination(DeliveryFrame frame) {
            CheckDeliveryPermission(frame); if (frame.Destination == null) throw new InvalidOperationException("Destination disappeared.");
            ZNetView view = frame.Destination.GetComponent<ZNetView>(); ZDO zdo = frame.Permit.Session.Registry.GetZDO(frame.DestinationId);
            if (frame.DestinationId == ZDOID.None || frame.DestinationPrefab == 0 || zdo == null || view == null || !view.IsValid() || !view.IsOwner() || !ReferenceEquals(view.GetZDO(), zdo) || zdo.m_uid != frame.DestinationId || zdo.m_uid == frame.Permit.SourceId || zdo.GetOwner() != frame.Permit.Session.Peer || zdo.OwnerRevision != frame.DestinationRevision || zdo.GetPrefab() != frame.DestinationPrefab || !ReferenceEquals(frame.Permit.Session.Registry.GetZDO(frame.DestinationId), zdo)) throw new InvalidOperationException("Destination identity/authority changed.");
            return zdo;
        }
        /// <summary>
        /// Moves the captured bag into the reanimated creature. It merges the destination's current
        /// items with the source items and proves the destination did not change while the result
        /// was prepared. It loads the result with m_loading raised, stores it as Base64 under both
        /// keys, then writes metadata, verifying container and stored bytes after each stage.
        /// </summary>
        private static void ApplyAuthorizedDelivery(Character from, Character to) {
            DeliveryFrame frame = s_deliveryFrame; BagOperation operation = null; try {
             if (frame == null || !frame.CallSite || frame.Seen || !ReferenceEquals(frame.Source, from)) throw new InvalidOperationException("Transfer did not originate at the authenticated frozen call site.");
             frame.Seen = true; if (from == null) throw new InvalidOperationException("Missing source character.");
             // With neither a permit nor a snapshot there is nothing to move, and the call ends
             // quietly. With a snapshot but no permit, CheckDeliveryPermission below throws.
             if (frame.Permit == null && !s_dyingSnapshots.ContainsKey(from.GetInstanceID())) return;
             if (!BeginBagOperation(from, to, out operation)) throw new InvalidOperationException("Repeated bag operation."); frame.Operation = operation; CheckDeliveryPermission(frame); DeliveryPermit permit = frame.Permit;
             if (to == null || ReferenceEquals(from, to)) throw new InvalidOperationException("Invalid destination."); ZNetView view = to.GetComponent<ZNetView>(); ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null; if (zdo == null || !view.IsOwner() || zdo.GetOwner() != permit.Session.Peer || zdo.m_uid == permit.SourceId) throw new InvalidOperationException("Destination requires actual server ownership.");
             frame.Destination = to; frame.DestinationId = zdo.m_uid; frame.DestinationPrefab = zdo.GetPrefab(); frame.DestinationRevision = zdo.OwnerRevision; zdo = CheckDeliveryDestination(frame);
             // Expected is the combined manifest of destination and source. For example, 3 wood
             // already in the destination plus 5 wood from the source must read back as 8 wood
             // after the write.
             int width, height; Inventory current = ReadBagModel(to, zdo, out width, out height); frame.Width = width; frame.Height = height; frame.Before = SaddlebagSemanticInventory.Save(current); operation.RetainedDestination = current; long world = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0; operation.RetainedSource = SaddlebagSemanticInventory.Decode(permit.InventoryBytes(), permit.Width, permit.Height, world, permit.SourceId); operation.SourceBytes = permit.InventoryBytes(); operation.DestinationBytes = (byte[])frame.Before.Clone(); operation.SourceId = permit.SourceId; operation.TargetId = frame.DestinationId; frame.Expected = SaddlebagSemanticInventory.Combined(current.GetAllItems(), operation.RetainedSource.GetAllItems());
             Inventory target = SaddlebagSemanticInventory.Prepare(current, operation.RetainedSource.GetAllItems(), frame.Width, frame.Height); byte[] after = SaddlebagSemanticInventory.Save(target); zdo = CheckDeliveryDestination(frame);
             // The destination is read again and must serialize to the same bytes as Before, so an
             // item that arrived meanwhile is never overwritten.
             int width2, height2; Inventory proof = ReadBagModel(to, zdo, out width2, out height2); if (width2 != frame.Width || height2 != frame.Height || !SaddlebagSemanticInventory.BytesEqual(frame.Before, SaddlebagSemanticInventory.Save(proof))) throw new InvalidOperationException("Destination preimage changed.");
             Container current3 = to.GetComponent<Container>(); if ((current3 != null && current3.IsInUse()) || ContainerLoadingField == null) throw new InvalidOperationException("Destination unavailable for safe application.");
             // From here the write may have taken effect, so any failure marks the operation
             // Ambiguous instead of leaving it Pending.
             permit.State = DeliveryPermitState.Bound; operation.MayHaveApplied = true; Container container = Ensure(to); if (container == null || container.GetInventory() == null) throw new InvalidOperationException("Destination container missing."); SaddlebagSemanticInventory.Require(SaddlebagSemanticInventory.Manifest(current.GetAllItems()), container.GetInventory().GetAllItems());
             // m_loading is raised only for the Load call and is restored to its earlier value in
             // finally.
             zdo = CheckDeliveryDestination(frame); bool loading = (bool)ContainerLoadingField.GetValue(container); try { ContainerLoadingField.SetValue(container, true); container.GetInventory().Load(new ZPackage(after)); } finally { ContainerLoadingField.SetValue(container, loading); }
             // Writes the Base64 string under both keys, then removes the byte-array forms so that
             // ReadBagPacket finds no conflicting encoding.
             SaddlebagSemanticInventory.Require(frame.Expected, container.GetInventory().GetAllItems()); zdo = CheckDeliveryDestination(frame); zdo.Set(ZDOVars.s_items, Convert.ToBase64String(after)); zdo = CheckDeliveryDestination(frame); zdo.Set(BackupSaddlebagsKey, Convert.ToBase64String(after)); zdo.RemoveByteArray(ZDOVars.s_items); zdo.RemoveByteArray(BackupSaddlebagsKey); VerifyAuthorizedOutput(frame);
             foreach (var metadata in permit.Integers) { zdo = CheckDeliveryDestination(frame); zdo.Set(metadata.Key, metadata.Value, false); }
             foreach (var metadata in permit.Strings) { if (!string.IsNullOrEmpty(metadata.Value)) { zdo = CheckDeliveryDestination(frame); zdo.Set(metadata.Key, metadata.Value); } }
             RefreshVisual(to); VerifyAuthorizedOutput(frame); frame.Applied = true;
            } catch (Exception ex) { if (frame != null && frame.Permit != null) frame.Permit.State = DeliveryPermitState.Ambiguous; RetainBagFailure(operation, ex); }
        }
        private static void VerifyAuthorizedOutput(DeliveryFrame frame) { ZDO zdo = CheckDeliveryDestination(frame); Container container = frame.Destination.GetComponent<Container>(); if (container == null || container.GetInventory() == null) throw new InvalidOperationException("Applied inventory unavailable."); SaddlebagSemanticInventory.Require(frame.Expected, container.GetInventory().GetAllItems()); SaddlebagSemanticInventory.Require(frame.Expected, SaddlebagSemanticInventory.Decode(ReadBagPacket(zdo), frame.Width, frame.Height, 0, default(ZDOID)).GetAllItems()); CheckDeliveryDestination(frame); }
        /// <summary>
        /// Harmony postfix for the reanimation helper. It does nothing when no permit was bound,
        /// and records either ReturnedNull or Returned for the finalizer.
        /// </summary>
        private static void CompleteDeliveryReanimationScope(Character __result, DeliveryFrame __state, bool __runOriginal) {
            try { if (__state == null || __state.Permit == null) return;
                // A null result with nothing written is accepted only from inside the helper's own
                // call. ReturnedNull then lets the finalizer hand the permit to the drop path.
                if (__runOriginal && ReferenceEquals(__result, null) && !__state.Seen && !__state.Applied && __state.Operation == null) { CheckDeliveryPermission(__state); RequireDefinitiveHelperContext(__state); __state.ReturnedNull = true; return; }
                // Any other result must be the destination that received the items. The integer
                // values and non-empty string values are then reread and must equal the captured
                // ones.
                if (!__state.Applied || !ReferenceEquals(__result, __state.Destination)) throw new InvalidOperationException("No verified matching reanimation result; permission cannot be replayed.");
                VerifyAuthorizedOutput(__state); DeliveryPermit permit = __state.Permit; ZDO zdo = CheckDeliveryDestination(__state);
                foreach (var metadata in permit.Integers) if (zdo.GetInt(metadata.Key, int.MinValue) != metadata.Value) throw new InvalidOperationException("Captured metadata mismatch.");
                foreach (var metadata in permit.Strings) if (!string.IsNullOrEmpty(metadata.Value) && zdo.GetString(metadata.Key, string.Empty) != metadata.Value) throw new InvalidOperationException("Captured metadata mismatch.");
                CheckDeliveryDestination(__state); __state.Returned = true;
            } catch (Exception ex) { if (__state != null && __state.Permit != null) __state.Permit.State = DeliveryPermitState.Ambiguous; RetainBagFailure(__state == null ? null : __state.Operation, ex); }
        }
        /// <summary>
        /// Harmony finalizer that settles the permit. A null result recorded by the postfix ties
        /// the permit to the current death scope and sets DropReady. A verified non-null result
        /// sets Consumed and frees all retained data. Anything else, including an exception, marks
        /// it Ambiguous. The frame is popped in every case.
        /// </summary>
        private static Exception EndDeliveryReanimationScope(Exception __exception, Character __result, DeliveryFrame __state) { try { if (__state != null && __state.Permit != null) { if (__state.ReturnedNull && __exception == null && ReferenceEquals(__result, null) && !__state.Seen && !__state.Applied && __state.Operation == null) { CheckDeliveryPermission(__state); DefinitiveDeathScope death = RequireDefinitiveHelperContext(__state); __state.Permit.DeathScope = death; death.Permit = __state.Permit; __state.Permit.State = DeliveryPermitState.DropReady; return __exception; }
                if (!__state.Returned || __exception != null || !ReferenceEquals(__result, __state.Destination)) throw new InvalidOperationException("Unfinished, exceptional or changed helper result; retain permission as ambiguous.");
                VerifyAuthorizedOutput(__state); DeliveryPermit permit = __state.Permit; ZDO zdo = CheckDeliveryDestination(__state);
                foreach (var metadata in permit.Integers) if (zdo.GetInt(metadata.Key, int.MinValue) != metadata.Value) throw new InvalidOperationException("Final metadata mismatch.");
                foreach (var metadata in permit.Strings) if (!string.IsNullOrEmpty(metadata.Value) && zdo.GetString(metadata.Key, string.Empty) != metadata.Value) throw new InvalidOperationException("Final metadata mismatch.");
                CheckDeliveryDestination(__state); permit.State = DeliveryPermitState.Consumed; __state.Operation.Result = BagOperationResult.Completed; s_dyingSnapshots.Remove(permit.Instance); 
                __state.Operation.Snapshot = null; __state.Operation.SourceBytes = null; __state.Operation.DestinationBytes = null; __state.Operation.RetainedSource = null; __state.Operation.RetainedDestination = null; __state.Operation.Source = null; __state.Operation.Target = null; __state.Before = null; __state.Expected = null; permit.ReleaseVerifiedPayload(); LogDiagnostic("[A-01M.2] Prior permission consumed once after verified delivery: " + permit.Nonce + ". No world-save guarantee."); } }
            catch (Exception ex) { if (__state != null && __state.Permit != null) __state.Permit.State = DeliveryPermitState.Ambiguous; RetainBagFailure(__state == null ? null : __state.Operation, ex); }
            finally { if (__state != null) s_deliveryFrame = __state.Previous; } return __exception; }

        /// <summary>
        /// Rebuilds equipped items from each slot's byte array, or from the string key alone when
        /// no bytes exist, and fills a missing drop prefab by name. An error is logged and the
        /// items built so far are returned.
        /// </summary>
        public static List<ItemDrop.ItemData> ExtractEquippedItemsFromZdo(ZDO zdo) {
            var list = new List<ItemDrop.ItemData>();
            if (zdo == null) return list;
            try {
                var slots = (CompanionEquipmentData.EquipSlot[])Enum.GetValues(typeof(CompanionEquipmentData.EquipSlot));
                foreach (var slot in slots) {
                    int dKey = CompanionEquipmentData.GetDataKey(slot);
                    int lKey = CompanionEquipmentData.GetLegacyKey(slot);
                    byte[] raw = zdo.GetByteArray(dKey, null);
                    string legacy = zdo.GetString(lKey, string.Empty);
                    if (raw != null && raw.Length > 0) {
                        var item = CompanionEquipmentData.DeserializeItem(raw, legacy);
                        if (item != null) {
                            if (item.m_dropPrefab == null) item.m_dropPrefab = ResolveDropPrefab(item);
                            list.Add(item);
                        }
                    } else if (!string.IsNullOrEmpty(legacy)) {
                        var item = CompanionEquipmentData.DeserializeItem(null, legacy);
                        if (item != null) {
                            if (item.m_dropPrefab == null) item.m_dropPrefab = ResolveDropPrefab(item);
                            list.Add(item);
                        }
                    }
                }
            } catch (Exception ex) { LogDiagnosticWarning("[Sync] ExtractEquippedItemsFromZdo error: " + ex.Message); }
            return list;
        }

        /// <summary>
        /// True on bag data or on any non-empty equipment entry in any slot. A read error is
        /// swallowed and counts as no equipment.
        /// </summary>
        public static bool HasSaddlebagOrEquipmentData(ZDO zdo) {
            if (zdo == null) return false;
            if (HasSaddlebagData(zdo)) return true;
            try {
                var slots = (CompanionEquipmentData.EquipSlot[])Enum.GetValues(typeof(CompanionEquipmentData.EquipSlot));
                foreach (var slot in slots) {
                    byte[] raw = zdo.GetByteArray(CompanionEquipmentData.GetDataKey(slot), null);
                    if (raw != null && raw.Length > 0) return true;
                    string legacy = zdo.GetString(CompanionEquipmentData.GetLegacyKey(slot), string.Empty);
                    if (!string.IsNullOrEmpty(legacy)) return true;
                }
            } catch { }
            return false;
        }

        /// <summary>
        /// Server only. Stores the bag packet, equipment, position, owner peer, owner player id,
        /// prefab and name; a creature with neither bags nor equipment is skipped. The owner player
        /// id comes from the tm_owner key, falling back to ZDOVars.s_owner.
        /// </summary>
        private static void CacheDyingZdo(ZDO zdo) {
            if (zdo == null || zdo.m_uid == ZDOID.None) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // ReadBagPacket throws on conflicting encodings; the caller swallows the exception and
            // nothing is cached.
            byte[] inv = ReadBagPacket(zdo);
            var equipped = ExtractEquippedItemsFromZdo(zdo);
            if ((inv == null || inv.Length == 0) && (equipped == null || equipped.Count == 0)) return;

            long ownerPlayerId = zdo.GetLong(StringExtensionMethods.GetStableHashCode("tm_owner"), 0L);
            if (ownerPlayerId == 0L) ownerPlayerId = zdo.GetLong(ZDOVars.s_owner, 0L);

            s_serverDyingZDOs[zdo.m_uid] = new CachedServerZdoData {
                CreatureId = zdo.m_uid,
                InventoryBytes = inv,
                EquippedItems = equipped,
                ServerPosition = zdo.GetPosition(),
                OwnerPeer = zdo.GetOwner(),
                OwnerPlayerId = ownerPlayerId,
                Prefab = zdo.GetPrefab(),
                CreatureName = zdo.GetString(ZDOVars.s_tamedName, string.Empty),
                Timestamp = DateTime.UtcNow
            };

            // With more than 10 entries, those older than 60 s are removed. At 10 or fewer nothing
            // is pruned, however old.
            if (s_serverDyingZDOs.Count > 10) {
                List<ZDOID> toRemove = null;
                DateTime threshold = DateTime.UtcNow.AddSeconds(-60);
                foreach (var kv in s_serverDyingZDOs) {
                    if (kv.Value.Timestamp < threshold) {
                        if (toRemove == null) toRemove = new List<ZDOID>();
                        toRemove.Add(kv.Key);
                    }
                }
                if (toRemove != null) {
                    for (int i = 0; i < toRemove.Count; i++) s_serverDyingZDOs.Remove(toRemove[i]);
                }
            }
        }

        /// <summary>
        /// Harmony prefix on ZDOMan.HandleDestroyedZDO. It caches tamed ZDOs that still hold bags
        /// or equipment while they are still in the registry, so RPC_RequestDeathDelivery can serve
        /// them after destruction.
        /// </summary>
        public static void HandleDestroyedZDO_Prefix(ZDOMan __instance, ZDOID uid) {
            if (__instance == null || uid == ZDOID.None) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try {
                ZDO zdo = __instance.GetZDO(uid);
                if (zdo != null && zdo.GetBool(ZDOVars.s_tamed, false) && HasSaddlebagOrEquipmentData(zdo)) {
                    CacheDyingZdo(zdo);
                }
            } catch { }
        }

        /// <summary>
        /// Spawns one ground item per non-null item around dropPos. Every prefab is resolved and
        /// checked before anything spawns. If a spawn fails, the drops already made are destroyed
        /// and false is returned with the reason. Null entries are skipped, and a list of only
        /// nulls fails.
        /// </summary>
        public static bool TryEmitAuthoritativeLooseDrops(Vector3 dropPos, List<ItemDrop.ItemData> items, out List<ItemDrop> createdDrops, out string failureReason) {
            createdDrops = null;
            failureReason = null;
            if (items == null || items.Count == 0) {
                failureReason = "No items to drop.";
                return false;
            }
            if (!FiniteDropPosition(dropPos)) {
                failureReason = "Invalid non-finite drop position.";
                return false;
            }
            if (ZNetScene.instance == null) {
                failureReason = "ZNetScene unavailable on server.";
                return false;
            }

            List<ItemDrop.ItemData> resolved = new List<ItemDrop.ItemData>();
            for (int i = 0; i < items.Count; i++) {
                var it = items[i];
                if (it == null) continue;
                if (it.m_dropPrefab == null) it.m_dropPrefab = ResolveDropPrefab(it);
                if (it.m_dropPrefab == null) {
                    failureReason = "Unresolvable drop prefab for item: " + (it.m_shared != null ? it.m_shared.m_name : "unknown");
                    return false;
                }
                if (it.m_dropPrefab.GetComponent<ItemDrop>() == null || it.m_dropPrefab.GetComponent<ZNetView>() == null) {
                    failureReason = "Drop prefab lacks ItemDrop or ZNetView: " + it.m_dropPrefab.name;
                    return false;
                }
                resolved.Add(it);
            }

            if (resolved.Count == 0) {
                failureReason = "All items were null.";
                return false;
            }

            var tempDrops = new List<ItemDrop>();
            try {
                for (int i = 0; i < resolved.Count; i++) {
                    var itemData = resolved[i];
                    var clone = itemData.Clone();
                    clone.m_dropPrefab = itemData.m_dropPrefab;
                    // Spreads items on a 3 by 3 grid with 0.35 spacing and lifts each by 0.05 per
                    // index. Index 0 sits at (-0.35, 0, -0.35), index 4 at (0, 0.2, 0), and index
                    // 9 returns to index 0's column at height 0.45.
                    Vector3 offset = dropPos + new Vector3((i % 3 - 1) * 0.35f, 0.05f * i, ((i / 3) % 3 - 1) * 0.35f);
                    var drop = ItemDrop.DropItem(clone, clone.m_stack, offset, Quaternion.identity);
                    // A drop is recorded before the null and identity checks, so the rollback also
                    // removes a drop that failed its identity check.
                    if (drop != null && drop.gameObject != null) tempDrops.Add(drop);
                    if (drop == null) {
                        throw new InvalidOperationException("ItemDrop.DropItem returned null for " + (clone.m_shared != null ? clone.m_shared.m_name : "item"));
                    }
                    ZNetView dropView = drop.GetComponent<ZNetView>();
                    if (dropView == null || !dropView.IsValid() || dropView.GetZDO() == null || dropView.GetZDO().m_uid == ZDOID.None) {
                        throw new InvalidOperationException("Spawned drop lacks valid server ZDO for " + (clone.m_shared != null ? clone.m_shared.m_name : "item"));
                    }
                }
                createdDrops = tempDrops;
                return true;
            } catch (Exception ex) {
                LogDiagnosticWarning("[A-01M.4] Partial drop instantiation failure: " + ex.Message + ". Rolling back spawned drops.");
                for (int j = 0; j < tempDrops.Count; j++) {
                    if (tempDrops[j] != null && tempDrops[j].gameObject != null) {
                        try {
                            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(tempDrops[j].gameObject);
                            else UnityEngine.Object.Destroy(tempDrops[j].gameObject);
                        } catch { }
                    }
                }
                tempDrops.Clear();
                failureReason = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Records server authority over a source and an optional target: network, world, session
        /// peer, views, ZDOs, owner revisions and prefabs. Check throws unless every one is still
        /// current, so it can be called between steps to stop on any change of owner or entity.
        /// </summary>
        private sealed class BagAuthority {
            internal ZNet Network;
            internal long World;
            internal long Peer;
            internal ZNetView SourceView;
            internal ZNetView TargetView;
            internal ZDO Source;
            internal ZDO Target;
            internal ushort SourceRevision, TargetRevision;
            internal int SourcePrefab, TargetPrefab;
            internal void Check() { if (World == 0 || SourcePrefab == 0 || (Target != null && TargetPrefab == 0) || ZNet.instance != Network || Network == null || !Network.IsServer() || Network.GetWorldUID() != World || ZDOMan.instance == null || ZDOMan.GetSessionID() != Peer || SourceView == null || !SourceView.IsValid() || !SourceView.IsOwner() || !ReferenceEquals(SourceView.GetZDO(), Source) || Source.GetOwner() != Peer || Source.OwnerRevision != SourceRevision || Source.GetPrefab() != SourcePrefab || !ReferenceEquals(ZDOMan.instance.GetZDO(Source.m_uid), Source) || (Target != null && (TargetView == null || !TargetView.IsValid() || !TargetView.IsOwner() || !ReferenceEquals(TargetView.GetZDO(), Target) || Target.GetOwner() != Peer || Target.OwnerRevision != TargetRevision || Target.GetPrefab() != TargetPrefab || !ReferenceEquals(ZDOMan.instance.GetZDO(Target.m_uid), Target)))) throw new InvalidOperationException("Current server ownership/revision is not verifiable; delivery retained."); }
        }
        /// <summary>
        /// Pending until finished. Completed forbids any replay. Ambiguous means a write may have
        /// happened, and it is never retried.
        /// </summary>
        private enum BagOperationResult { Pending, Completed, Ambiguous }
        /// <summary>
        /// One source's delivery, kept in s_bagOperations. It retains the bytes and decoded
        /// inventories needed to account for a failed attempt until completion clears them.
        /// </summary>
        private sealed class BagOperation {
            internal string Id = Guid.NewGuid().ToString("N");
            internal BagOperationResult Result = BagOperationResult.Pending;
            internal Character Source, Target;
            internal ZDOID SourceId, TargetId;
            internal DyingTameInventorySnapshot Snapshot;
            internal Inventory RetainedSource, RetainedDestination;
            internal byte[] SourceBytes, DestinationBytes;
            internal bool MayHaveApplied;
            internal readonly List<ItemDrop> Delivered = new List<ItemDrop>();
        }
        /// <summary>
        /// Captured in Character.OnDeath before the ZDO is detached. CachedItems and
        /// SerializedBytes describe the bag, and EquipmentRecords hold the raw slot bytes. The
        /// fields from WorldUid onward are filled only when the server registers a permit.
        /// </summary>
        public class DyingTameInventorySnapshot {
            public int InstanceId;
            public ZDOID Zdoid;
            public ZDO ZdoRef;
            public Vector3 DropPosition;
            public byte[] SerializedBytes;
            public List<ItemDrop.ItemData> CachedItems = new List<ItemDrop.ItemData>();
            public List<ItemDrop.ItemData> CachedEquippedItems = new List<ItemDrop.ItemData>();
            public Dictionary<int, byte[]> EquipmentRecords = new Dictionary<int, byte[]>();
            public long SourcePlayerId;
            public bool IsOwner;
            public DateTime CreatedAt = DateTime.UtcNow;
            public string CreatureName;
            public long WorldUid;
            public long ServerSession;
            public long SourceOwner;
            public ushort SourceRevision;
            public int SourcePrefab;
            public string DeathNonce;
            public string InventoryDigest;
            public bool InventoryVerified;
        }
        /// <summary>
        /// What CacheDyingZdo keeps of a destroyed tamed ZDO for a later death-delivery request.
        /// </summary>
        private sealed class CachedServerZdoData {
            internal ZDOID CreatureId;
            internal byte[] InventoryBytes;
            internal List<ItemDrop.ItemData> EquippedItems;
            internal Vector3 ServerPosition;
            internal long OwnerPeer;
            internal long OwnerPlayerId;
            internal int Prefab;
            internal string CreatureName;
            internal DateTime Timestamp;
        }
        /// <summary>
        /// Keyed by source instance id. Nothing in this class removes entries, so a source instance
        /// gets at most one operation and BeginBagOperation refuses any later one.
        /// </summary>
        private static readonly Dictionary<int, BagOperation> s_bagOperations = new Dictionary<int, BagOperation>();

        /// <summary>
        /// Builds a BagAuthority from the live views. It requires the server, valid views, ZDOIDs
        /// matching those the operation recorded, and a target distinct from the source. A ZDO
        /// reference saved earlier is not accepted in place of a live view.
        /// </summary>
        private static BagAuthority ObserveBagAuthority(Character from, Character to, BagOperation operation) {
            BagAuthority authority = new BagAuthority();
            authority.Network = ZNet.instance;
            if (authority.Network == null || !authority.Network.IsServer() || ZDOMan.instance == null) throw new InvalidOperationException("A-01M requires the authoritative host/server.");
            authority.World = authority.Network.GetWorldUID(); authority.Peer = ZDOMan.GetSessionID();
            authority.SourceView = from.GetComponent<ZNetView>(); authority.TargetView = to == null ? null : to.GetComponent<ZNetView>();
            if (authority.SourceView == null || !authority.SourceView.IsValid() || (to != null && (authority.TargetView == null || !authority.TargetView.IsValid()))) throw new InvalidOperationException("Detached source/target has no current authority; a saved ZDO reference is insufficient.");
            authority.Source = authority.SourceView.GetZDO(); authority.Target = to == null ? null : authority.TargetView.GetZDO();
            if (authority.Source == null || (to != null && authority.Target == null) || authority.Source.m_uid != operation.SourceId || (authority.Target != null && (authority.Target.m_uid != operation.TargetId || authority.Target.m_uid == authority.Source.m_uid))) throw new InvalidOperationException("Operation entity identity changed.");
            authority.SourceRevision = authority.Source.OwnerRevision; authority.TargetRevision = authority.Target == null ? (ushort)0 : authority.Target.OwnerRevision;
            authority.SourcePrefab = authority.Source.GetPrefab(); authority.TargetPrefab = authority.Target == null ? 0 : authority.Target.GetPrefab();
            authority.Check();
            return authority;
        }
        /// <summary>
        /// Registers a new operation for the source and refuses overlap. A source that already has
        /// any operation, even a completed one, returns false. The new operation is added before
        /// the overlap scan, so if it shares a character or ZDOID with another unresolved
        /// operation, the throw leaves it registered and the source stays blocked.
        /// </summary>
        private static bool BeginBagOperation(Character from, Character to, out BagOperation operation) {
            operation = null;
            var context = System.Threading.SynchronizationContext.Current; if (context == null || context.GetType().FullName != "UnityEngine.UnitySynchronizationContext") throw new InvalidOperationException("Bag delivery requires the Unity main thread.");
            int key = from.GetInstanceID();
            if (s_bagOperations.TryGetValue(key, out operation)) { LogDiagnosticWarning("[A-01M] Repeated delivery blocked: " + operation.Id + " (" + operation.Result + ")."); return false; }
            DyingTameInventorySnapshot snapshot; s_dyingSnapshots.TryGetValue(key, out snapshot);
            ZNetView fromView = from.GetComponent<ZNetView>(); ZNetView toView = to == null ? null : to.GetComponent<ZNetView>();
            // SourceId prefers the snapshot's ZDOID, because the source's view may already be
            // detached.
            operation = new BagOperation { Source = from, Target = to, Snapshot = snapshot,
                SourceId = snapshot != null ? snapshot.Zdoid : (fromView != null && fromView.IsValid() && fromView.GetZDO() != null ? fromView.GetZDO().m_uid : ZDOID.None),
                TargetId = toView != null && toView.IsValid() && toView.GetZDO() != null ? toView.GetZDO().m_uid : ZDOID.None };
            s_bagOperations.Add(key, operation);
            foreach (BagOperation other in s_bagOperations.Values) {
                if (ReferenceEquals(other, operation) || other.Result == BagOperationResult.Completed) continue;
                bool sharesCharacter = ReferenceEquals(other.Source, from) || ReferenceEquals(other.Target, from) || (to != null && (ReferenceEquals(other.Source, to) || ReferenceEquals(other.Target, to)));
                bool sharesId = (operation.SourceId != ZDOID.None && (operation.SourceId == other.SourceId || operation.SourceId == other.TargetId)) || (operation.TargetId != ZDOID.None && (operation.TargetId == other.SourceId || operation.TargetId == other.TargetId));
                if (sharesCharacter || sharesId) throw new InvalidOperationException("Entity participates in another unresolved delivery; retained without application.");
            }
            return true;
        }
        /// <summary>
        /// Reads both keys and returns one agreed packet, or null when neither holds data. Under
        /// each key, a Base64 string is decoded and must equal any byte array there; the two keys
        /// must then agree. Strings over 2,097,152 characters, packets over 1,048,576 bytes, empty
        /// packets or any disagreement throw.
        /// </summary>
        private static byte[] ReadBagPacket(ZDO zdo) {
            byte[] result = null;
            foreach (int key in new[] { ZDOVars.s_items, BackupSaddlebagsKey }) {
                byte[] bytes = zdo.GetByteArray(key, null);
                string legacy = zdo.GetString(key, string.Empty);
                if (!string.IsNullOrEmpty(legacy)) {
                    if (legacy.Length > 2097152) throw new InvalidOperationException("Oversized legacy inventory.");
                    byte[] decoded = Convert.FromBase64String(legacy);
                    if (bytes != null && !SaddlebagSemanticInventory.BytesEqual(bytes, decoded)) throw new InvalidOperationException("Conflicting inventory encodings.");
                    bytes = decoded;
                }
                if (bytes != null) {
                    if (bytes.Length == 0 || bytes.Length > 1048576 || (result != null && !SaddlebagSemanticInventory.BytesEqual(result, bytes))) throw new InvalidOperationException("Conflicting or unverifiable inventory replicas.");
                    result = (byte[])bytes.Clone();
                }
            }
            return result;
        }
        /// <summary>
        /// Returns a detached copy of the creature's bag. Size starts from GetDimensions and is
        /// replaced by the live inventory's own fields. If the live container is loaded or holds
        /// items, its contents are copied and must match any stored packet; otherwise the stored
        /// packet is decoded.
        /// </summary>
        private static Inventory ReadBagModel(Character c, ZDO zdo, out int width, out int height) {
            Container container = c.GetComponent<Container>();
            Inventory live = container == null ? null : container.GetInventory();
            GetDimensions(c, out width, out height);
            if (live != null) {
                if (InvWidthField == null || InvHeightField == null) throw new InvalidOperationException("Inventory dimensions unavailable.");
                width = (int)InvWidthField.GetValue(live); height = (int)InvHeightField.GetValue(live);
            }
            byte[] packet = ReadBagPacket(zdo);
            Inventory stored = SaddlebagSemanticInventory.Decode(packet, width, height, 0, default(ZDOID));
            if (live != null && (IsContainerLoaded(container) || live.NrOfItems() > 0)) {
                Inventory copy = SaddlebagSemanticInventory.Decode(SaddlebagSemanticInventory.Save(live), width, height, 0, default(ZDOID));
                if (packet != null) SaddlebagSemanticInventory.Require(SaddlebagSemanticInventory.Manifest(copy.GetAllItems()), stored.GetAllItems());
                return copy;
            }
            return stored;
        }
        /// <summary>
        /// Never changes a Completed operation. One that may have applied becomes Ambiguous, and
        /// one that cannot have applied stays Pending. Either way the failure is only logged, never
        /// retried.
        /// </summary>
        private static void RetainBagFailure(BagOperation operation, Exception error) {
            if (operation != null && operation.Result == BagOperationResult.Completed) { LogDiagnosticWarning("[A-01M] Inventory delivery already completed; subsequent metadata/visual error does not authorize replay: " + operation.Id + ": " + error.Message); return; }
            if (operation != null && operation.MayHaveApplied) operation.Result = BagOperationResult.Ambiguous;
            LogDiagnosticWarning("[A-01M] Delivery retained; automatic retries blocked. " + (operation == null ? "" : operation.Id + " (" + operation.Result + "): ") + error.Message);
        }
        /// <summary>
        /// Compares the live bag's manifest with the snapshot's cached items and its serialized
        /// bytes, each only when present. A missing snapshot passes.
        /// </summary>
        private static void VerifyDyingSnapshot(BagOperation operation, Inventory source, int width, int height) {
            DyingTameInventorySnapshot snapshot = operation.Snapshot;
            if (snapshot == null) return;
            Dictionary<string, long> manifest = SaddlebagSemanticInventory.Manifest(source.GetAllItems());
            if (snapshot.CachedItems.Count > 0) SaddlebagSemanticInventory.Require(manifest, snapshot.CachedItems);
            if (snapshot.SerializedBytes != null) SaddlebagSemanticInventory.Require(manifest, SaddlebagSemanticInventory.Decode(snapshot.SerializedBytes, width, height, 0, default(ZDOID)).GetAllItems());
        }

        /// <summary>
        /// Empties the source only after proving its bag still equals RetainedSource and that
        /// verifyDelivery passes, checking authority between steps. The inventory is cleared with
        /// m_loading raised, then all four ZDO forms are removed. The source must read back as
        /// empty before the operation is marked Completed.
        /// </summary>
        private static void ClearVerifiedBagSource(Character from, BagAuthority authority, BagOperation operation, Action verifyDelivery) {
            authority.Check(); int width, height; Inventory sourceProof = ReadBagModel(from, authority.Source, out width, out height); SaddlebagSemanticInventory.Require(SaddlebagSemanticInventory.Manifest(operation.RetainedSource.GetAllItems()), sourceProof.GetAllItems());
            verifyDelivery(); authority.Check();
            Container source = from.GetComponent<Container>(); bool loading = source != null && ContainerLoadingField != null && (bool)ContainerLoadingField.GetValue(source);
            if (source != null && ContainerLoadingField == null) throw new InvalidOperationException("Cannot suppress source save callbacks safely.");
            try { if (source != null) ContainerLoadingField.SetValue(source, true); authority.Check(); if (source != null && source.GetInventory() != null) source.GetInventory().RemoveAll(); verifyDelivery(); authority.Check(); authority.Source.RemoveByteArray(ZDOVars.s_items); authority.Source.RemoveByteArray(BackupSaddlebagsKey); authority.Source.RemoveString(ZDOVars.s_items); authority.Source.RemoveString(BackupSaddlebagsKey); authority.Check(); if ((source != null && source.GetInventory() != null && source.GetInventory().NrOfItems() != 0) || ReadBagPacket(authority.Source) != null) throw new InvalidOperationException("Source cleanup did not complete."); }
            finally { if (source != null && ContainerLoadingField != null) ContainerLoadingField.SetValue(source, loading); }
            operation.Result = BagOperationResult.Completed; s_dyingSnapshots.Remove(from.GetInstanceID()); operation.Snapshot = null; operation.RetainedSource = null; operation.RetainedDestination = null; operation.SourceBytes = null; operation.DestinationBytes = null; operation.Source = null; operation.Target = null; operation.Delivered.Clear();
        }

        /// <summary>
        /// An outstanding client open request; Nonce ties the server's ack to this request.
        /// </summary>
        private struct PendingOpenRequest {
            public Character Creature;
            public ZDOID CreatureId;
            public long Nonce;
            public long RequestTime;
        }

        private static long s_lastHeartbeatTime;
        private static long s_nextNonce;

        /// <summary>
        /// Milliseconds from DateTime.UtcNow. Lock ages compare values written by different peers,
        /// so they depend on those peers' clocks agreeing.
        /// </summary>
        private static long Now { get { return DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond; } }

        /// <summary>
        /// A lock held by the requesting player never blocks that player. Otherwise it blocks only
        /// if its time is positive, not in the future, and under 15000 ms old. Example: time 100000
        /// and now 110000 give age 10000, so locked; at now 116000 it is free. A set in-use flag
        /// with time 0 does not block.
        /// </summary>
        public static bool IsInUseNetwork(ZDO zdo, long requestingPlayerId) {
            if (zdo == null) return false;
            long user = zdo.GetLong(KeySaddlebagUser, 0L);
            int inUse = zdo.GetInt(ZDOVars.s_inUse, 0);
            if (user == 0L && inUse == 0) return false;
            if (requestingPlayerId != 0L && user == requestingPlayerId) return false;
            long time = zdo.GetLong(KeySaddlebagTime, 0L);
            long now = Now;
            if (time > 0L && now >= time && now - time < MaxSaddlebagLockAgeMs) {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Open returns false unless this flag is set. OpenAuthorized sets it around the call and
        /// clears it in finally.
        /// </summary>
        private static bool s_allowWheelOrCommandOpen = false;

        public static bool OpenAuthorized(Player player, Character c) {
            s_allowWheelOrCommandOpen = true;
            try {
                return Open(player, c);
            } finally {
                s_allowWheelOrCommandOpen = false;
            }
        }

        public static void LogDiagnostic(string message) { if (Log != null) Log.LogInfo(message); }
        public static void LogDiagnosticWarning(string message) { if (Log != null) Log.LogWarning(message); }

        /// <summary>
        /// Returns the view's ZDO only if ZDOMan still maps its id to that same object, so a
        /// detached or replaced record yields null.
        /// </summary>
        public static ZDO GetZdo(Character c) {
            if (c == null) return null;
            ZNetView view = c.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && ZDOMan.instance != null) {
                ZDO zdo = view.GetZDO();
                if (zdo != null && ZDOMan.instance.GetZDO(zdo.m_uid) == zdo) return zdo;
            }
            return null;
        }

        /// <summary>
        /// Looks up the ZDOID captured at death, which stays available after the view is detached.
        /// </summary>
        public static bool TryGetDyingZdoid(Character c, out ZDOID zdoid) {
            zdoid = ZDOID.None;
            if (c == null) return false;
            DyingTameInventorySnapshot snap;
            if (s_dyingSnapshots.TryGetValue(c.GetInstanceID(), out snap) && snap != null && snap.Zdoid != ZDOID.None) {
                zdoid = snap.Zdoid;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the bag bytes and normalizes storage. Byte arrays under either key are removed.
        /// When the primary string is empty, they are rewritten as Base64 under both keys and
        /// migrated is set. Otherwise the primary string is used, or the backup string, which is
        /// then copied into the primary. Invalid Base64 is logged and null returned.
        /// </summary>
        public static byte[] GetSaddlebagBytes(ZDO zdo, out bool migrated) {
            migrated = false;
            if (zdo == null) return null;
            // The game's Container.Save keeps the items as a Base64 string; byte arrays are a legacy form.
            byte[] bytes = zdo.GetByteArray(ZDOVars.s_items, null);
            if (bytes == null || bytes.Length == 0) bytes = zdo.GetByteArray(BackupSaddlebagsKey, null);
            if (bytes != null) {
                zdo.RemoveByteArray(ZDOVars.s_items);
                zdo.RemoveByteArray(BackupSaddlebagsKey);
                // When a primary string already exists, the byte array is discarded and the string
                // read below wins.
                if (bytes.Length > 0 && string.IsNullOrEmpty(zdo.GetString(ZDOVars.s_items, string.Empty))) {
                    string converted = Convert.ToBase64String(bytes);
                    zdo.Set(ZDOVars.s_items, converted);
                    zdo.Set(BackupSaddlebagsKey, converted);
                    migrated = true;
                    LogDiagnostic("[Sync] Migrated legacy byte[] (" + bytes.Length + " bytes) to Base64 string (" + converted.Length + " chars).");
                    return bytes;
                }
            }

            string str = zdo.GetString(ZDOVars.s_items, string.Empty);
            bool restore = string.IsNullOrEmpty(str);
            if (restore) {
                str = zdo.GetString(BackupSaddlebagsKey, string.Empty);
            }

            if (!string.IsNullOrEmpty(str)) {
                try {
                    byte[] converted = Convert.FromBase64String(str);
                    if (converted != null && converted.Length > 0) {
                        if (restore) {
                            zdo.Set(ZDOVars.s_items, str);
                            LogDiagnostic("[Sync] Restored " + converted.Length + " saddlebag bytes from backup key.");
                        }
                        return converted;
                    }
                } catch (FormatException ex) {
                    LogDiagnosticWarning("[Sync] Failed to parse legacy string: " + ex.Message);
                }
            }
            return null;
        }

        /// <summary>
        /// Packets of 6 bytes or fewer count as empty. Otherwise the Int16 at byte offset 4 must be
        /// positive.
        /// </summary>
        public static bool HasSerializedItems(byte[] bytes) {
            if (bytes == null || bytes.Length <= 6) return false;
            try {
                short count = BitConverter.ToInt16(bytes, 4);
                return count > 0;
            } catch {
                return bytes.Length > 6;
            }
        }

        /// <summary>
        /// Byte arrays are tested with HasSerializedItems; a string counts as data only when longer
        /// than 8 characters.
        /// </summary>
        public static bool HasSaddlebagData(ZDO zdo) {
            if (zdo == null) return false;
            if (HasSerializedItems(zdo.GetByteArray(ZDOVars.s_items, null))) return true;
            if (HasSerializedItems(zdo.GetByteArray(BackupSaddlebagsKey, null))) return true;
            string primaryStr = zdo.GetString(ZDOVars.s_items, string.Empty);
            if (!string.IsNullOrEmpty(primaryStr) && primaryStr.Length > 8) return true;
            string backupStr = zdo.GetString(BackupSaddlebagsKey, string.Empty);
            if (!string.IsNullOrEmpty(backupStr) && backupStr.Length > 8) return true;
            return false;
        }

        /// <summary>
        /// The first matching band wins, by height or radius. Example: height 1.0 and radius 1.6
        /// fail the first test but pass radius 1.5 in the second, giving 6 by 4. A null character
        /// gets 3 by 2.
        /// </summary>
        public static void GetDimensions(Character c, out int width, out int height) {
            if (c == null) {
                width = 3;
                height = 2;
                return;
            }
            float h = c.GetHeight();
            float r = c.GetRadius();
            if (h >= 4.0f || r >= 2.2f) {
                width = 8;
                height = 4;
            }
            else if (h >= 2.2f || r >= 1.5f) {
                width = 6;
                height = 4;
            }
            else if (h >= 1.2f || r >= 0.9f) {
                width = 4;
                height = 3;
            }
            else {
                width = 3;
                height = 2;
            }
        }

        /// <summary>
        /// Sizes and names the container from the creature and makes it public with no guard-stone
        /// check and no auto-destroy. The same size and name are written into the inventory's
        /// private fields, so an existing inventory takes them at once.
        /// </summary>
        public static void ApplyDimensions(Container container, Character c) {
            if (container != null && c != null) {
                int w, h;
                GetDimensions(c, out w, out h);
                container.m_width = w;
                container.m_height = h;
                string prefix = ModLanguage.IsEnglish ? "Saddlebags of " : "Alforjas de ";
                container.m_name = prefix + c.GetHoverName();
                container.m_privacy = Container.PrivacySetting.Public;
                container.m_checkGuardStone = false;
                container.m_autoDestroyEmpty = false;

                Inventory inv = container.GetInventory();
                if (inv != null) {
                    if (InvNameField != null) InvNameField.SetValue(inv, container.m_name);
                    if (InvWidthField != null) InvWidthField.SetValue(inv, w);
                    if (InvHeightField != null) InvHeightField.SetValue(inv, h);
                }
            }
        }

        /// <summary>
        /// Loads stored bytes into the container through the game's Load, then loads them directly
        /// if the inventory is still empty. The backup key is brought in line afterwards, and the
        /// container is marked loaded.
        /// </summary>
        public static void ForceLoad(Container container, Character c) {
            if (container == null || c == null) return;
            ApplyDimensions(container, c);
            ZDO zdo = GetZdo(c);
            if (zdo == null) return;

            bool migrated;
            byte[] bytes = GetSaddlebagBytes(zdo, out migrated);
            Inventory inv = container.GetInventory();
            if (inv != null && bytes != null && bytes.Length > 0) {
                bool wasInUse = ContainerInUseField != null && (bool)ContainerInUseField.GetValue(container);
                try {
                    // m_inUse is cleared for the load and restored in finally.
                    if (wasInUse && ContainerInUseField != null) {
                        ContainerInUseField.SetValue(container, false);
                    }
                    // For an empty inventory, m_lastRevision is set to uint.MaxValue before the
                    // game's Load is invoked.
                    if (inv.NrOfItems() == 0 && ContainerLastRevisionField != null) {
                        ContainerLastRevisionField.SetValue(container, uint.MaxValue);
                    }
                    if (ContainerLoadMethod != null) {
                        ContainerLoadMethod.Invoke(container, null);
                    }
                    if (inv.NrOfItems() == 0) {
                        try {
                            ZPackage pkg = new ZPackage(bytes);
                            if (ContainerLoadingField != null) ContainerLoadingField.SetValue(container, true);
                            inv.Load(pkg);
                        } catch (Exception ex) {
                            LogDiagnosticWarning("[Sync] Direct load fallback failed: " + ex.Message);
                        } finally {
                            if (ContainerLoadingField != null) ContainerLoadingField.SetValue(container, false);
                        }
                    }
                } catch (Exception ex) {
                    LogDiagnosticWarning("[Sync] Error loading saddlebags for " + c.name + ": " + ex.Message);
                } finally {
                    if (wasInUse && ContainerInUseField != null) {
                        ContainerInUseField.SetValue(container, true);
                    }
                }
            }

            // The backup is compared by length only; it is rewritten when the two Base64 lengths
            // differ.
            if (bytes != null && bytes.Length > 0) {
                string data = Convert.ToBase64String(bytes);
                if (zdo.GetString(BackupSaddlebagsKey, string.Empty).Length != data.Length) {
                    zdo.Set(BackupSaddlebagsKey, data);
                }
            }
            // Marked loaded even when no bytes were found, so an empty container of a creature
            // without data counts as loaded.
            s_loadedContainers.Add(container.GetInstanceID());
        }

        public static bool IsContainerLoaded(Container container) {
            return container != null && s_loadedContainers.Contains(container.GetInstanceID());
        }

        /// <summary>
        /// Serves only tamed creatures or those with a death snapshot, and adds a Container when
        /// there is none. It reloads when the container was never loaded, or when it is empty while
        /// the ZDO holds data and nobody is using it.
        /// </summary>
        public static Container Ensure(Character c) {
            if (c == null) return null;
            if (!c.IsTamed() && !s_dyingSnapshots.ContainsKey(c.GetInstanceID())) return null;

            Container container = c.GetComponent<Container>();
            if (container == null) {
                container = c.gameObject.AddComponent<Container>();
            }

            ApplyDimensions(container, c);
            Inventory inv = container.GetInventory();

            ZDO zdo = GetZdo(c);
            bool hasDataInZdo = zdo != null && HasSaddlebagData(zdo);

            if (!IsContainerLoaded(container) || (inv != null && inv.NrOfItems() == 0 && hasDataInZdo && !container.IsInUse())) {
                ForceLoad(container, c);
            }

            return container;
        }

        private static bool s_rpcsRegistered = false;
        private static ZRoutedRpc s_lastRegisteredRpcInstance = null;

        /// <summary>
        /// Registers again when no registration has happened, or when ZRoutedRpc.instance is a
        /// different object from the one registered.
        /// </summary>
        public static void EnsureRpcsRegistered() {
            if (ZRoutedRpc.instance == null) return;
            if (s_rpcsRegistered && s_lastRegisteredRpcInstance == ZRoutedRpc.instance) return;
            RegisterRpcs();
        }

        /// <summary>
        /// Removes any existing handlers first, so calling this again for the same instance cannot
        /// leave duplicates. A registration error is logged and leaves the flags unset.
        /// </summary>
        public static void RegisterRpcs() {
            if (ZRoutedRpc.instance == null) return;
            if (s_rpcsRegistered && s_lastRegisteredRpcInstance == ZRoutedRpc.instance) return;

            UnregisterRpcs();
            try {
                ZRoutedRpc.instance.Register<ZPackage>(RpcRequestSaddlebagOpen, RPC_RequestSaddlebagOpen);
                ZRoutedRpc.instance.Register<ZPackage>(RpcAckSaddlebagOpen, RPC_AckSaddlebagOpen);
                ZRoutedRpc.instance.Register<ZPackage>(RpcReleaseSaddlebagLock, RPC_ReleaseSaddlebagLock);
                ZRoutedRpc.instance.Register<ZPackage>(RpcRequestDeathDelivery, RPC_RequestDeathDelivery);
                ZRoutedRpc.instance.Register<ZPackage>(RpcAckDeathDelivery, RPC_AckDeathDelivery);
                s_rpcsRegistered = true;
                s_lastRegisteredRpcInstance = ZRoutedRpc.instance;
                bool isServer = (ZNet.instance != null && ZNet.instance.IsServer());
                LogDiagnostic(string.Format("[Sync] Registered saddlebag RPCs successfully (isServer={0}).", isServer));
            } catch (Exception ex) {
                LogDiagnosticWarning("[Sync] Failed to register saddlebag RPCs: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes the handlers by stable hash from ZRoutedRpc's private m_functions table. Errors
        /// are ignored, and the registered flags are cleared regardless.
        /// </summary>
        public static void UnregisterRpcs() {
            if (ZRoutedRpc.instance == null) return;
            try {
                try {
                    var mFuncs = typeof(ZRoutedRpc).GetField("m_functions", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (mFuncs != null) {
                        var dict = mFuncs.GetValue(ZRoutedRpc.instance) as System.Collections.IDictionary;
                        if (dict != null) {
                            dict.Remove(RpcRequestSaddlebagOpen.GetStableHashCode());
                            dict.Remove(RpcAckSaddlebagOpen.GetStableHashCode());
                            dict.Remove(RpcReleaseSaddlebagLock.GetStableHashCode());
                            dict.Remove(RpcRequestDeathDelivery.GetStableHashCode());
                            dict.Remove(RpcAckDeathDelivery.GetStableHashCode());
                        }
                    }
                } catch { }
            } finally {
                s_rpcsRegistered = false;
                s_lastRegisteredRpcInstance = null;
            }
        }

        /// <summary>
        /// Server side of an open request. A missing, untamed or dead creature, or a lock held by
        /// someone else, yields a refused ack with a reason. Otherwise the lock is written for the
        /// requesting player and sender session, and a granted ack follows.
        /// </summary>
        private static void RPC_RequestSaddlebagOpen(long sender, ZPackage pkg) {
            if (pkg == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try {
                ZDOID creatureId = pkg.ReadZDOID();
                long playerId = pkg.ReadLong();
                long nonce = pkg.ReadLong();

                LogDiagnostic($"[Sync] Received RPC_RequestSaddlebagOpen from sender {sender} for creature {creatureId} (player={playerId}, nonce={nonce}).");

                if (ZDOMan.instance == null) return;
                ZDO zdo = ZDOMan.instance.GetZDO(creatureId);
                if (zdo == null) {
                    SendOpenAck(sender, creatureId, playerId, nonce, false, "missing");
                    return;
                }

                // The dead flag is read under the plain string key "dead".
                if (!zdo.GetBool(ZDOVars.s_tamed, false) || zdo.GetBool("dead", false)) {
                    SendOpenAck(sender, creatureId, playerId, nonce, false, "dead");
                    return;
                }

                if (IsInUseNetwork(zdo, playerId)) {
                    SendOpenAck(sender, creatureId, playerId, nonce, false, "inuse");
                    return;
                }

                long now = Now;
                zdo.Set(KeySaddlebagUser, playerId);
                zdo.Set(KeySaddlebagTime, now);
                zdo.Set(KeySaddlebagSession, sender);
                zdo.Set(ZDOVars.s_inUse, 1);

                // Ownership moves to the requesting peer and the ZDO is pushed to it, so that
                // client can write the bag. Sender 0 leaves ownership as it was.
                if (sender != 0L) {
                    zdo.SetOwner(sender);
                    ZDOMan.instance.ForceSendZDO(sender, creatureId);
                }

                SendOpenAck(sender, creatureId, playerId, nonce, true, "granted");
            } catch (Exception ex) {
                LogDiagnosticWarning("[Sync] RPC_RequestSaddlebagOpen error: " + ex.Message);
            }
        }

        /// <summary>
        /// Field order must match RPC_AckSaddlebagOpen's reads: ZDOID, long, long, bool, string.
        /// </summary>
        private static void SendOpenAck(long targetPeer, ZDOID creatureId, long playerId, long nonce, bool granted, string reason) {
            if (ZRoutedRpc.instance == null) return;
            try {
                LogDiagnostic($"[Sync] Sent RPC_AckSaddlebagOpen to peer {targetPeer} for creature {creatureId} (granted={granted}, reason={reason}).");
                ZPackage ack = new ZPackage();
                ack.Write(creatureId);
                ack.Write(playerId);
                ack.Write(nonce);
                ack.Write(granted);
                ack.Write(reason ?? "");
                ZRoutedRpc.instance.InvokeRoutedRPC(targetPeer, RpcAckSaddlebagOpen, ack);
            } catch (Exception ex) {
                LogDiagnosticWarning("[Sync] SendOpenAck error: " + ex.Message);
            }
        }

        /// <summary>
        /// Client side of an open. Acks meant for another player, or with a nonce that does not
        /// match the pending request, are ignored. A refusal shows the in-use message. A grant
        /// refreshes the lock locally, loads the container, marks it in use and shows it.
        /// </summary>
        private static void RPC_AckSaddlebagOpen(long sender, ZPackage pkg) {
            if (pkg == null) return;
            try {
                ZDOID creatureId = pkg.ReadZDOID();
                long playerId = pkg.ReadLong();
                long nonce = pkg.ReadLong();
                bool granted = pkg.ReadBool();
                string reason = pkg.ReadString();

                LogDiagnostic($"[Sync] Received RPC_AckSaddlebagOpen from sender {sender} for creature {creatureId} (granted={granted}, reason={reason}).");

                Player local = Player.m_localPlayer;
                if (local == null || local.GetPlayerID() != playerId) return;

                PendingOpenRequest req;
                // The pending entry is removed only once the ack matches, so a stale ack leaves a
                // newer request waiting.
                if (!s_pendingOpenRequests.TryGetValue(creatureId, out req) || req.Nonce != nonce) return;

                s_pendingOpenRequests.Remove(creatureId);
                if (!granted) {
                    local.Message(MessageHud.MessageType.Center, "$msg_inuse");
                    return;
                }

                Character creature = req.Creature;
                if (creature == null || creature.IsDead()) return;

                Container container = Ensure(creature);
                if (container == null) return;

                ZDO zdo = GetZdo(creature);
                if (zdo != null) {
                    long now = Now;
                    zdo.Set(KeySaddlebagUser, playerId);
                    zdo.Set(KeySaddlebagTime, now);
                }

                ForceLoad(container, creature);
                container.SetInUse(true);

                if (InventoryGui.instance != null) {
                    InventoryGui.instance.Show(container, 1);
                    EmitWhistle();
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                }
            } catch (Exception ex) {
                LogDiagnosticWarning("[Sync] RPC_AckSaddlebagOpen error: " + ex.Message);
            }
        }

        /// <summary>
        /// Server side of a lock release; it clears all four lock fields for an authorized sender.
        /// </summary>
        private static void RPC_ReleaseSaddlebagLock(long sender, ZPackage pkg) {
            if (pkg == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try {
                ZDOID creatureId = pkg.ReadZDOID();
                long playerId = pkg.ReadLong();

                LogDiagnostic($"[Sync] Received RPC_ReleaseSaddlebagLock from sender {sender} for creature {creatureId} (player={playerId}).");

                if (ZDOMan.instance == null) return;
                ZDO zdo = ZDOMan.instance.GetZDO(creatureId);
                if (zdo == null) return;

                long user = zdo.GetLong(KeySaddlebagUser, 0L);
                long sid = zdo.GetLong(KeySaddlebagSession, 0L);
                // Allowed from sender 0, from the session that took the lock, or when no player
                // holds it. Example: a lock taken by session 77 accepts a release from sender 77
                // and rejects one from sender 91.
                bool authorized = (sender == 0L || (sid != 0L && sender == sid) || user == 0L);
                if (!authorized) {
                    LogDiagnosticWarning($"[Sync] Unauthorized RPC_ReleaseSaddlebagLock rejected from sender {sender} (currentSession: {sid}, currentHolder: {user})");
                    return;
                }

                zdo.Set(KeySaddlebagUser, 0L);
                zdo.Set(KeySaddlebagTime, 0L);
                zdo.Set(KeySaddlebagSession, 0L);
                zdo.Set(ZDOVars.s_inUse, 0);
            } catch (Exception ex) {
                LogDiagnosticWarning("[Sync] RPC_ReleaseSaddlebagLock error: " + ex.Message);
            }
        }

        /// <summary>
        /// Server side of a delegated death delivery. It rejects processed or unknown creatures and
        /// non-owning senders, and settles the drop position. Items are rebuilt from the live ZDO
        /// or the pre-destroy cache, then given to a grave, or as loose drops when the grave fails
        /// or is disabled. Only success marks the creature processed.
        /// </summary>
        private static void RPC_RequestDeathDelivery(long sender, ZPackage pkg) {
            if (pkg == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try {
                ZDOID creatureId = pkg.ReadZDOID();
                Vector3 pos = pkg.ReadVector3();
                Quaternion rot = pkg.ReadQuaternion();
                long ownerPlayer = pkg.ReadLong();
                string name = pkg.ReadString();
                string digest = pkg.ReadString();

                LogDiagnostic($"[Sync] Received RPC_RequestDeathDelivery from peer {sender} for creature {creatureId} (ownerPlayer={ownerPlayer}, name='{name}').");

                // GraveRecovery's processed mark makes a repeated request for the same creature
                // return already_processed.
                if (creatureId == ZDOID.None || CompanionGraveRecovery.HasGraveBeenProcessed(creatureId, null)) {
                    LogDiagnosticWarning($"[A-01M.4] Duplicate or invalid death delivery request rejected for creature {creatureId}.");
                    SendDeathDeliveryAck(sender, creatureId, false, "already_processed");
                    return;
                }

                ZDO serverZdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(creatureId) : null;
                CachedServerZdoData cached = null;
                if (serverZdo == null) {
                    s_serverDyingZDOs.TryGetValue(creatureId, out cached);
                }

                if (serverZdo == null && cached == null) {
                    LogDiagnosticWarning($"[A-01M.4] Death delivery rejected: creature {creatureId} unknown to server ZDOMan and cache.");
                    SendDeathDeliveryAck(sender, creatureId, false, "unknown_entity");
                    return;
                }

                long ownerPeer = serverZdo != null ? serverZdo.GetOwner() : cached.OwnerPeer;
                // An owner peer of 0 is accepted from any sender.
                if (ownerPeer != 0L && ownerPeer != sender) {
                    LogDiagnosticWarning($"[A-01M.4] Death delivery rejected: peer {sender} is not owner of creature {creatureId} (owner: {ownerPeer}).");
                    SendDeathDeliveryAck(sender, creatureId, false, "unauthorized_peer");
                    return;
                }

                // A non-finite client position is replaced by the server position plus 0.75 up, or
                // by 0.75 up from the origin when the server position is zero. A finite one
                // farther than 30 m from the server position is replaced too. Example: a client
                // position 40 m away becomes server position plus 0.75 up.
                Vector3 serverPos = serverZdo != null ? serverZdo.GetPosition() : (cached != null ? cached.ServerPosition : Vector3.zero);
                Vector3 finalDropPos = pos;
                if (!FiniteDropPosition(finalDropPos)) {
                    finalDropPos = serverPos != Vector3.zero ? serverPos + Vector3.up * 0.75f : Vector3.up * 0.75f;
                } else if (serverPos != Vector3.zero) {
                    float dist = Vector3.Distance(finalDropPos, serverPos);
                    if (dist > 30.0f) {
                        LogDiagnosticWarning($"[A-01M.4] Client drop position {pos} exceeds server tolerance (distance: {dist:F1}m from server pos {serverPos}). Enforcing server authoritative position.");
                        finalDropPos = serverPos + Vector3.up * 0.75f;
                    }
                }

                byte[] invBytes = null;
                int invWidth = 0;
                int invHeight = 0;
                long ownerPlayerId = 0L;
                List<ItemDrop.ItemData> equippedList = null;

                if (serverZdo != null) {
                    invBytes = ReadBagPacket(serverZdo);
                    equippedList = ExtractEquippedItemsFromZdo(serverZdo);
                    ownerPlayerId = serverZdo.GetLong(StringExtensionMethods.GetStableHashCode("tm_owner"), 0L);
                    if (ownerPlayerId == 0L) ownerPlayerId = serverZdo.GetLong(ZDOVars.s_owner, 0L);
                } else if (cached != null) {
                    invBytes = cached.InventoryBytes;
                    equippedList = cached.EquippedItems;
                    ownerPlayerId = cached.OwnerPlayerId;
                }

                if (ownerPlayer == 0L && ownerPlayerId != 0L) ownerPlayer = ownerPlayerId;

                List<ItemDrop.ItemData> allItems = new List<ItemDrop.ItemData>();
                if (invBytes != null && invBytes.Length > 0) {
                    // Width and height stay 0 here, so the packet decodes into a 10 by 10 grid.
                    var sb = SaddlebagSemanticInventory.Decode(invBytes, invWidth > 0 ? invWidth : 10, invHeight > 0 ? invHeight : 10, 0L, default(ZDOID));
                    if (sb != null) {
                        var sbItems = sb.GetAllItems();
                        if (sbItems != null) {
                            for (int i = 0; i < sbItems.Count; i++) {
                                if (sbItems[i] != null) allItems.Add(sbItems[i].Clone());
                            }
                        }
                    }
                }
                if (equippedList != null) {
                    for (int i = 0; i < equippedList.Count; i++) {
                        if (equippedList[i] != null) allItems.Add(equippedList[i].Clone());
                    }
                }

                if (allItems.Count == 0) {
                    LogDiagnostic($"[A-01M.4] Creature {creatureId} has empty belongings; delivery resolved without items.");
                    CompanionGraveRecovery.MarkGraveProcessed(creatureId);
                    s_serverDyingZDOs.Remove(creatureId);
                    SendDeathDeliveryAck(sender, creatureId, true, "empty_inventory");
                    return;
                }

                // A disagreeing client digest is only logged; the server's bytes are used either
                // way.
                string serverDigest = invBytes != null ? DeliveryHash(invBytes) : string.Empty;
                if (!string.IsNullOrEmpty(digest) && digest != serverDigest) {
                    LogDiagnosticWarning($"[A-01M.4] Client digest mismatch for creature {creatureId} (client: {digest}, server: {serverDigest}). Server authoritative payload enforced.");
                }

                bool success = false;
                string reason = "failed";

                // TryCreateCompanionGrave receives the clamped position and the client's rotation
                // and name.
                if (CompanionGraveRecovery.IsGraveEnabled()) {
                    GameObject graveObj;
                    bool graveCreated = CompanionGraveRecovery.TryCreateCompanionGrave(finalDropPos, rot, name, creatureId, ownerPlayer, allItems, out graveObj);
                    if (graveCreated) {
                        success = true;
                        reason = "grave_created";
                        LogDiagnostic($"[A-01M.4] Server successfully created definitive death grave for companion '{name}' ({creatureId}) with {allItems.Count} total belongings (saddlebags + equipment).");
                    } else {
                        LogDiagnosticWarning($"[A-01M.4] Grave creation failed for creature {creatureId}. Falling back to atomic server-authoritative loose ground drops.");
                    }
                }

                // Reached when graves are disabled or grave creation failed. The reason string
                // records which case led to loose drops.
                if (!success) {
                    string dropFailureReason;
                    List<ItemDrop> createdItemDrops;
                    bool dropSuccess = TryEmitAuthoritativeLooseDrops(finalDropPos, allItems, out createdItemDrops, out dropFailureReason);
                    if (dropSuccess) {
                        success = true;
                        reason = CompanionGraveRecovery.IsGraveEnabled() ? "grave_fallback_loose_drops_emitted" : "loose_drops_emitted";
                        LogDiagnostic($"[A-01M.4] Server emitted {(createdItemDrops != null ? createdItemDrops.Count : 0)} loose ground drops at {finalDropPos} for companion '{name}' ({creatureId}). Result: {reason}.");
                    } else {
                        success = false;
                        reason = "drops_failed: " + dropFailureReason;
                        LogDiagnosticWarning($"[A-01M.4] Loose ground drops failed for companion '{name}' ({creatureId}): {dropFailureReason}. Delivery NOT consumed.");
                    }
                }

                // A failed delivery is not marked processed, so a later request for the same
                // creature is still accepted.
                if (success) {
                    CompanionGraveRecovery.MarkGraveProcessed(creatureId);
                    s_serverDyingZDOs.Remove(creatureId);
                }

                SendDeathDeliveryAck(sender, creatureId, success, reason);

            } catch (Exception ex) {
                LogDiagnosticWarning("[Sync] RPC_RequestDeathDelivery error: " + ex.Message);
            }
        }

        /// <summary>
        /// Field order must match RPC_AckDeathDelivery's reads: ZDOID, bool, string. Send errors
        /// are swallowed.
        /// </summary>
        private static void SendDeathDeliveryAck(long sender, ZDOID creatureId, bool success, string reason) {
            if (ZRoutedRpc.instance == null) return;
            try {
                ZPackage ack = new ZPackage();
                ack.Write(creatureId);
                ack.Write(success);
                ack.Write(reason ?? string.Empty);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAckDeathDelivery, ack);
            } catch { }
        }

        /// <summary>
        /// The client only logs the result; nothing is retried from here.
        /// </summary>
        private static void RPC_AckDeathDelivery(long sender, ZPackage pkg) {
            if (pkg == null) return;
            try {
                ZDOID creatureId = pkg.ReadZDOID();
                bool success = pkg.ReadBool();
                string reason = pkg.ReadString();
                LogDiagnostic($"[Sync] Received RPC_AckDeathDelivery from peer {sender} for creature {creatureId} (success={success}, reason={reason}).");
            } catch { }
        }

        /// <summary>
        /// Clears the lock unless another player holds it. A client also asks the server to clear
        /// its copy. With no known player id, the lock is cleared whoever holds it.
        /// </summary>
        public static void ReleaseLock(Character c, Player player) {
            if (c == null) return;
            ZDO zdo = GetZdo(c);
            if (zdo == null) return;

            long playerId = player != null ? player.GetPlayerID() : (Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L);
            long currentUser = zdo.GetLong(KeySaddlebagUser, 0L);
            // A lock held by a different player is left untouched.
            if (playerId != 0L && currentUser != 0L && currentUser != playerId) return;

            zdo.Set(KeySaddlebagUser, 0L);
            zdo.Set(KeySaddlebagTime, 0L);
            zdo.Set(KeySaddlebagSession, 0L);
            zdo.Set(ZDOVars.s_inUse, 0);

            // Only a client in a networked session sends the release RPC; the server and single
            // player clear the ZDO directly.
            if (ZNet.instance != null && !ZNet.instance.IsServer() && ZRoutedRpc.instance != null) {
                ZPackage pkg = new ZPackage();
                pkg.Write(zdo.m_uid);
                pkg.Write(playerId);
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcReleaseSaddlebagLock, pkg);
            }
        }

        /// <summary>
        /// Returns the creature's bag inventory, or null for an untamed creature. With
        /// claimOwnership on the server or in single player, it takes view ownership unless another
        /// player's live lock exists, and then returns null.
        /// </summary>
        public static Inventory GetInventory(Character c, bool claimOwnership) {
            if (c == null || !c.IsTamed()) return null;
            if (claimOwnership) {
                bool isServer = (ZNet.instance != null && ZNet.instance.IsServer());
                bool isSingle = (ZNet.instance == null || (!isServer && ZNet.instance.GetPeers().Count == 0));
                if (isSingle || isServer) {
                    ZNetView view = c.GetComponent<ZNetView>();
                    if (view != null && view.IsValid() && !view.IsOwner()) {
                        ZDO zdo = GetZdo(c);
                        long playerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
                        if (zdo != null && IsInUseNetwork(zdo, playerId)) return null;
                        view.ClaimOwnership();
                    }
                }
            }
            Container container = Ensure(c);
            return container != null ? container.GetInventory() : null;
        }

        /// <summary>
        /// Opens the bag only when called through OpenAuthorized for a tamed creature not locked by
        /// another player. The server and single player take the lock and open at once. A client
        /// records a pending request with a new nonce and asks the server, and the bag opens when
        /// the ack arrives.
        /// </summary>
        public static bool Open(Player player, Character c) {
            if (player == null || c == null || !c.IsTamed()) return false;
            if (!s_allowWheelOrCommandOpen) return false;
            EnsureRpcsRegistered();

            ZNetView view = c.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            ZDO zdo = GetZdo(c);
            if (zdo == null) return false;

            long playerId = player.GetPlayerID();
            if (IsInUseNetwork(zdo, playerId)) {
                player.Message(MessageHud.MessageType.Center, "$msg_inuse");
                return false;
            }

            bool isServer = (ZNet.instance != null && ZNet.instance.IsServer());
            bool isSingle = (ZNet.instance == null || (!isServer && ZNet.instance.GetPeers().Count == 0));
            if (isSingle || isServer) {
                long now = Now;
                zdo.Set(KeySaddlebagUser, playerId);
                zdo.Set(KeySaddlebagTime, now);
                zdo.Set(KeySaddlebagSession, ZDOMan.instance != null ? ZDOMan.GetSessionID() : 0L);
                zdo.Set(ZDOVars.s_inUse, 1);
                if (!view.IsOwner()) {
                    if (isServer) zdo.SetOwner(ZDOMan.instance != null ? ZDOMan.GetSessionID() : 0L);
                }

                Container container = Ensure(c);
                if (container == null) return false;
                ForceLoad(container, c);
                container.SetInUse(true);

                if (InventoryGui.instance != null) {
                    InventoryGui.instance.Show(container, 1);
                    EmitWhistle();
                    return true;
                }
            } else {
                // Nonces increase per process; only the latest one per creature is kept in
                // s_pendingOpenRequests.
                long nonce = ++s_nextNonce;
                s_pendingOpenRequests[zdo.m_uid] = new PendingOpenRequest {
                    Creature = c,
                    CreatureId = zdo.m_uid,
                    Nonce = nonce,
                    RequestTime = Now
                };

                if (ZRoutedRpc.instance != null) {
                    ZPackage req = new ZPackage();
                    req.Write(zdo.m_uid);
                    req.Write(playerId);
                    req.Write(nonce);
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcRequestSaddlebagOpen, req);
                }
                // True here means the request was sent, not that the bag opened.
                return true;
            }
            return false;
        }

        private static MethodInfo s_whistleEmitMethod = null;
        private static object s_whistleRegroupVal = null;
        private static MethodInfo s_refreshVisualMethod = null;

        /// <summary>
        /// Calls the core's Emit with the Regroup value found at install. A missing method or
        /// value, or any error, is ignored.
        /// </summary>
        private static void EmitWhistle() {
            try {
                if (s_whistleEmitMethod != null && s_whistleRegroupVal != null) {
                    s_whistleEmitMethod.Invoke(null, new object[] { s_whistleRegroupVal });
                }
            } catch { }
        }

        /// <summary>
        /// Calls the core's RefreshVisualEquipment when Install found it; errors are ignored.
        /// </summary>
        private static void RefreshVisual(Character c) {
            try {
                if (s_refreshVisualMethod != null) {
                    s_refreshVisualMethod.Invoke(null, new object[] { c });
                }
            } catch { }
        }

        /// <summary>
        /// Saves a creature's bag if permitted. A client refuses when another player holds the lock
        /// and the GUI is not showing this container. The server or single player takes ownership
        /// unless another player's live lock exists.
        /// </summary>
        public static void SaveNow(Character c) {
            if (c == null) return;
            Container container = c.GetComponent<Container>();
            if (container == null) return;
            ZNetView view = c.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            ZDO zdo = GetZdo(c);
            long playerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            bool isServer = (ZNet.instance != null && ZNet.instance.IsServer());
            bool isSingle = (ZNet.instance == null || (!isServer && ZNet.instance.GetPeers().Count == 0));
            // The client rule differs from ContainerSavePrefix: here an unlocked bag may be saved,
            // while the prefix still requires the local player to hold a fresh lock.
            if (!isSingle && !isServer) {
                bool holdsActiveContainer = InventoryGui.instance != null && CurrentContainerField != null && ReferenceEquals(CurrentContainerField.GetValue(InventoryGui.instance), container);
                if (!holdsActiveContainer && zdo != null && zdo.GetLong(KeySaddlebagUser, 0L) != 0L && zdo.GetLong(KeySaddlebagUser, 0L) != playerId) { LogDiagnosticWarning("[Sync] SaveNow rejected: player does not hold active authorized lock on " + c.GetHoverName()); return; }
            } else if (!view.IsOwner()) {
                if (zdo != null && IsInUseNetwork(zdo, playerId)) return;
                view.ClaimOwnership();
            }
            // Invoking the game's Save runs ContainerSavePrefix and ContainerSavePostfix around
            // it.
            if (ContainerSaveMethod != null) ContainerSaveMethod.Invoke(container, null);
        }

        /// <summary>
        /// The core's TransferToReanimated is redirected here, so every transfer passes through
        /// ApplyAuthorizedDelivery's frame and permit checks.
        /// </summary>
        public static void TransferToReanimated(Character from, Character to) {
            ApplyAuthorizedDelivery(from, to);
        }

        /// <summary>
        /// Returns the existing drop prefab, else looks ObjectDB up by the shared name. Failing
        /// that, it scans ObjectDB's items for a case-insensitive match of that name, returning
        /// null when none match.
        /// </summary>
        public static GameObject ResolveDropPrefab(ItemDrop.ItemData item) {
            if (item == null) return null;
            if (item.m_dropPrefab != null) return item.m_dropPrefab;
            if (ObjectDB.instance == null) return null;
            string name = item.m_shared != null ? item.m_shared.m_name : null;
            if (!string.IsNullOrEmpty(name)) {
                var p = ObjectDB.instance.GetItemPrefab(name);
                if (p != null) return p;
                if (ObjectDB.instance.m_items != null) {
                    for (var i = 0; i < ObjectDB.instance.m_items.Count; i++) {
                        var go = ObjectDB.instance.m_items[i];
                        if (go == null) continue;
                        var id = go.GetComponent<ItemDrop>();
                        if (id != null && id.m_itemData != null && id.m_itemData.m_shared != null && string.Equals(id.m_itemData.m_shared.m_name, name, StringComparison.OrdinalIgnoreCase)) return go;
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Harmony prefix on Character.OnDeath. It snapshots a dying non-player creature that is
        /// tamed, or untamed but still holding bag data: bag bytes, cached items, equipment
        /// records, owner, name and drop position. On the server it then registers a permit. Errors
        /// are logged and leave no snapshot.
        /// </summary>
        public static void Character_OnDeath_Prefix(Character __instance) {
            if (__instance == null || __instance.IsPlayer()) return;
            int instId = __instance.GetInstanceID();
            bool wasTamed = __instance.IsTamed();
            ZNetView view = __instance.GetComponent<ZNetView>();
            ZDO zdo = (view != null && view.IsValid()) ? view.GetZDO() : null;
            // An untamed creature is captured only when its ZDO still holds bag data.
            if (!wasTamed) {
                if (zdo == null || !HasSaddlebagData(zdo)) return;
            }
            try {
                // Pruning runs before capture: with more than 10 snapshots, those older than 60 s
                // are removed.
                if (s_dyingSnapshots.Count > 10) {
                    List<int> keysToRemove = null;
                    DateTime threshold = DateTime.UtcNow.AddSeconds(-60);
                    foreach (var kv in s_dyingSnapshots) {
                        if (kv.Value.CreatedAt < threshold) {
                            if (keysToRemove == null) keysToRemove = new List<int>();
                            keysToRemove.Add(kv.Key);
                        }
                    }
                    if (keysToRemove != null) {
                        for (int i = 0; i < keysToRemove.Count; i++) s_dyingSnapshots.Remove(keysToRemove[i]);
                    }
                }

                bool isOwner = (view != null && view.IsOwner());
                Vector3 dropPos = __instance.transform.position + Vector3.up * 0.75f;

                Container container = __instance.GetComponent<Container>();
                if (container != null) {
                    // Loading first means the container holds the stored items before they are
                    // read into the snapshot.
                    ForceLoad(container, __instance);
                }

                bool migrated = false;
                byte[] rawBytes = (zdo != null) ? GetSaddlebagBytes(zdo, out migrated) : null;

                long ownerPlayerId = 0L;
                if (zdo != null) {
                    int playerKey = StringExtensionMethods.GetStableHashCode("tm_owner");
                    ownerPlayerId = zdo.GetLong(playerKey, 0L);
                    if (ownerPlayerId == 0L) ownerPlayerId = zdo.GetLong(ZDOVars.s_owner, 0L);
                }
                if (ownerPlayerId == 0L && Player.m_localPlayer != null) {
                    ownerPlayerId = Player.m_localPlayer.GetPlayerID();
                }

                DyingTameInventorySnapshot snap = new DyingTameInventorySnapshot {
                    InstanceId = instId,
                    Zdoid = zdo != null ? zdo.m_uid : ZDOID.None,
                    ZdoRef = null,
                    DropPosition = dropPos,
                    SerializedBytes = rawBytes != null ? (byte[])rawBytes.Clone() : null,
                    IsOwner = isOwner,
                    SourcePlayerId = ownerPlayerId,
                    CreatureName = __instance.GetHoverName()
                };

                // Only slots with byte arrays are recorded. An item without a drop prefab keeps
                // its raw record but is not cached as droppable.
                if (zdo != null) {
                    var slots = (CompanionEquipmentData.EquipSlot[])Enum.GetValues(typeof(CompanionEquipmentData.EquipSlot));
                    foreach (var slot in slots) {
                        int dKey = CompanionEquipmentData.GetDataKey(slot);
                        int lKey = CompanionEquipmentData.GetLegacyKey(slot);
                        byte[] raw = zdo.GetByteArray(dKey, null);
                        string legacy = zdo.GetString(lKey, string.Empty);
                        if (raw != null && raw.Length > 0) {
                            snap.EquipmentRecords[dKey] = (byte[])raw.Clone();
                            var item = CompanionEquipmentData.DeserializeItem(raw, legacy);
                            if (item != null && item.m_dropPrefab != null) {
                                snap.CachedEquippedItems.Add(item);
                            }
                        }
                    }
                }

                // When the live container has items but the stored packet is absent or 6 bytes or
                // fewer, the live inventory is written to s_items as Base64 and becomes the
                // snapshot's bytes and digest.
                if (container != null && container.GetInventory() != null && container.GetInventory().NrOfItems() > 0) {
                    if (zdo != null && (rawBytes == null || rawBytes.Length <= 6)) {
                        var pkg = new ZPackage();
                        container.GetInventory().Save(pkg);
                        byte[] serialized = pkg.GetArray();
                        zdo.Set(ZDOVars.s_items, Convert.ToBase64String(serialized));
                        rawBytes = serialized;
                        snap.SerializedBytes = (byte[])serialized.Clone();
                        snap.InventoryDigest = DeliveryHash(serialized);
                    }
                    foreach (ItemDrop.ItemData item in container.GetInventory().GetAllItems()) {
                        if (item != null) snap.CachedItems.Add(item.Clone());
                    }
                } else if (rawBytes != null && rawBytes.Length > 6) {
                    try {
                        Inventory tempInv = new Inventory("PreDeathInv", null, 10, 10);
                        tempInv.Load(new ZPackage(rawBytes));
                        foreach (ItemDrop.ItemData item in tempInv.GetAllItems()) {
                            if (item != null) snap.CachedItems.Add(item.Clone());
                        }
                    } catch (Exception ex) {
                        LogDiagnosticWarning("[Sync] Pre-death fallback inventory load error: " + ex.Message);
                    }
                }

                // The snapshot is stored before RegisterPreDeathDelivery runs, because that method
                // reads it and fills in the permit fields.
                s_dyingSnapshots[instId] = snap;
                RegisterPreDeathDelivery(__instance, snap);
                LogDiagnostic($"[Sync] Character.OnDeath PREFIX: captured dying companion '{snap.CreatureName}' (ID: {snap.Zdoid}, IsOwner: {snap.IsOwner}, Items: {snap.CachedItems.Count}, RawBytes: {(snap.SerializedBytes != null ? snap.SerializedBytes.Length : 0)}). Protected from ZNetScene.Destroy ZDO detachment.");
            } catch (Exception ex) {
                LogDiagnosticWarning("[Sync] Character.OnDeath PREFIX error capturing dying companion: " + ex.Message);
            }
        }

        /// <summary>
        /// The core's DropOnDeath is redirected here, so drops run only inside an authenticated
        /// death scope.
        /// </summary>
        public static void DropOnDeath(Character c) {
            ApplyAuthorizedDeathDrops(c);
        }

        /// <summary>
        /// Harmony prefix on Container.Save for creature containers; returning false skips the
        /// game's Save. A client may save only while holding a fresh lock. A container shown in its
        /// GUI claims or refreshes a free or own lock first. An empty, never-loaded container over
        /// stored data is loaded instead of saved.
        /// </summary>
        public static bool ContainerSavePrefix(Container __instance) {
            if (__instance == null) return true;
            Character c = __instance.GetComponent<Character>();
            if (c == null || c.IsPlayer()) return true;
            Inventory inv = __instance.GetInventory();
            ZDO zdo = GetZdo(c);
            if (zdo != null) {
                bool isServer = (ZNet.instance != null && ZNet.instance.IsServer());
                bool isSingle = (ZNet.instance == null || (!isServer && ZNet.instance.GetPeers().Count == 0));
                if (!isSingle && !isServer) {
                    long playerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
                    long user = zdo.GetLong(KeySaddlebagUser, 0L);
                    long time = zdo.GetLong(KeySaddlebagTime, 0L);
                    long now = Now;
                    bool isHolderOpen = (InventoryGui.instance != null && CurrentContainerField != null && ReferenceEquals(CurrentContainerField.GetValue(InventoryGui.instance), __instance));
                    // While the GUI shows this container, a free lock or the player's own lock is
                    // refreshed before the age test below.
                    if (isHolderOpen) {
                        if (user == 0L || user == playerId) {
                            if (playerId != 0L) {
                                zdo.Set(KeySaddlebagUser, playerId);
                                zdo.Set(KeySaddlebagTime, now);
                                user = playerId;
                                time = now;
                            }
                        }
                    }
                    // Example: lock time 10000 and now 26000 give age 16000, at least 15000, so
                    // even the holder's save is refused.
                    if (playerId == 0L || user != playerId || (now - time >= MaxSaddlebagLockAgeMs)) {
                        LogDiagnosticWarning($"[Sync] Container.Save REJECTED for {c.GetHoverName()}: player {playerId} lacks active lock (holder: {user}, age: {now - time}ms). Stale overwrite prevented!");
                        return false;
                    }
                }
                // An empty, never-loaded container would write an empty bag over stored data, so
                // the data is loaded and the save skipped.
                if (inv != null && inv.NrOfItems() == 0 && !IsContainerLoaded(__instance) && HasSaddlebagData(zdo)) {
                    LogDiagnostic("[Sync] Prevented empty overwrite on save for " + c.GetHoverName() + "; forcing load first.");
                    ForceLoad(__instance, c);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Harmony postfix on Container.Save. It copies the saved s_items string into the backup
        /// key. When the save left no string and a loaded container is empty, the backup is removed
        /// as well. A client does this only while it holds the lock.
        /// </summary>
        public static void ContainerSavePostfix(Container __instance) {
            if (__instance == null) return;
            Character c = __instance.GetComponent<Character>();
            if (c == null || c.IsPlayer()) return;
            ZDO zdo = GetZdo(c);
            if (zdo != null) {
                bool isServer = (ZNet.instance != null && ZNet.instance.IsServer());
                bool isSingle = (ZNet.instance == null || (!isServer && ZNet.instance.GetPeers().Count == 0));
                if (!isSingle && !isServer) {
                    long playerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
                    long user = zdo.GetLong(KeySaddlebagUser, 0L);
                    if (playerId == 0L || user != playerId) return;
                }

                string data = zdo.GetString(ZDOVars.s_items, string.Empty);
                Inventory inv = __instance.GetInventory();
                // The backup is removed only for a container that was loaded, so an empty bag that
                // was never loaded keeps its backup.
                if (!string.IsNullOrEmpty(data)) {
                    zdo.Set(BackupSaddlebagsKey, data);
                } else if (inv != null && inv.NrOfItems() == 0 && IsContainerLoaded(__instance)) {
                    zdo.RemoveByteArray(BackupSaddlebagsKey);
                    zdo.RemoveString(BackupSaddlebagsKey);
                }
            }
        }

        /// <summary>
        /// Replacement prefixes: each runs this class's version, sets __result where there is one,
        /// and returns false so Harmony skips the core method.
        /// </summary>
        public static bool ForceLoad_Prefix(Container container, Character c) { ForceLoad(container, c); return false; }
        public static bool IsContainerLoaded_Prefix(Container container, ref bool __result) { __result = IsContainerLoaded(container); return false; }
        public static bool Ensure_Prefix(Character c, ref Container __result) { __result = Ensure(c); return false; }
        public static bool GetInventory_Prefix(Character c, bool claimOwnership, ref Inventory __result) { __result = GetInventory(c, claimOwnership); return false; }
        public static bool Open_Prefix(Player player, Character c, ref bool __result) { __result = Open(player, c); return false; }
        public static bool SaveNow_Prefix(Character c) { SaveNow(c); return false; }
        public static bool TransferToReanimated_Prefix(Character from, Character to) { TransferToReanimated(from, to); return false; }
        public static bool DropOnDeath_Prefix(Character c) { DropOnDeath(c); return false; }

        /// <summary>
        /// These make the core's own save patch methods call this class's prefix and postfix
        /// instead of their own bodies.
        /// </summary>
        public static bool OldSavePrefix_Override(Container __instance, ref bool __result) {
            __result = ContainerSavePrefix(__instance);
            return false;
        }

        public static bool OldSavePostfix_Override(Container __instance) {
            ContainerSavePostfix(__instance);
            return false;
        }

        private static bool s_installed = false;

        /// <summary>
        /// Runs once per process. It resolves optional core hooks, replaces the core saddlebag
        /// methods, and patches Container.Save, Character.OnDeath, HandleDestroyedZDO,
        /// Container.SetInUse, InventoryGui.UpdateContainer, Game.Start and ZNet.Awake, then
        /// registers RPCs. A patch whose target or method is not found is skipped.
        /// </summary>
        public static void Install(Harmony harmony, Assembly coreAssembly) {
            if (s_installed) return;
            try {
                Type audioType = coreAssembly.GetType("TameMate.WhistleAudio");
                if (audioType != null) {
                    s_whistleEmitMethod = AccessTools.Method(audioType, "Emit");
                    Type kindType = coreAssembly.GetType("TameMate.WhistleKind");
                    if (kindType != null) {
                        s_whistleRegroupVal = Enum.Parse(kindType, "Regroup");
                    }
                }
            } catch { }
            try {
                Type equipType = coreAssembly.GetType("TameMate.CompanionEquipment");
                if (equipType != null) {
                    s_refreshVisualMethod = AccessTools.Method(equipType, "RefreshVisualEquipment", new Type[] { typeof(Character) });
                }
            } catch { }

            Type syncType = coreAssembly.GetType("TameMate.CompanionSaddlebags");
            if (syncType != null) {
                PatchMethod(harmony, syncType, "ForceLoad", new Type[] { typeof(Container), typeof(Character) }, "ForceLoad_Prefix");
                PatchMethod(harmony, syncType, "IsContainerLoaded", new Type[] { typeof(Container) }, "IsContainerLoaded_Prefix");
                PatchMethod(harmony, syncType, "Ensure", new Type[] { typeof(Character) }, "Ensure_Prefix");
                PatchMethod(harmony, syncType, "GetInventory", new Type[] { typeof(Character), typeof(bool) }, "GetInventory_Prefix");
                PatchMethod(harmony, syncType, "Open", new Type[] { typeof(Player), typeof(Character) }, "Open_Prefix");
                PatchMethod(harmony, syncType, "SaveNow", new Type[] { typeof(Character) }, "SaveNow_Prefix");
                PatchMethod(harmony, syncType, "TransferToReanimated", new Type[] { typeof(Character), typeof(Character) }, "TransferToReanimated_Prefix");
                PatchMethod(harmony, syncType, "DropOnDeath", new Type[] { typeof(Character) }, "DropOnDeath_Prefix");
            }

            Type containerPatchType = coreAssembly.GetType("TameMate.SaddlebagContainerSavePatch");
            if (containerPatchType != null) {
                PatchMethod(harmony, containerPatchType, "Prefix", new Type[] { typeof(Container) }, "OldSavePrefix_Override");
                PatchMethod(harmony, containerPatchType, "Postfix", new Type[] { typeof(Container) }, "OldSavePostfix_Override");
            }

            // Removes the Save prefix and postfix already attached under the mod's Harmony id
            // before adding this class's pair, so saving is not guarded twice.
            MethodInfo origSave = AccessTools.Method(typeof(Container), "Save");
            if (origSave != null) {
                try {
                    harmony.Unpatch(origSave, HarmonyPatchType.Prefix, "solrerex.tamemate");
                    harmony.Unpatch(origSave, HarmonyPatchType.Postfix, "solrerex.tamemate");
                } catch { }

                MethodInfo prefix = AccessTools.Method(typeof(CompanionSaddlebagsSync), "ContainerSavePrefix");
                MethodInfo postfix = AccessTools.Method(typeof(CompanionSaddlebagsSync), "ContainerSavePostfix");
                if (prefix != null && postfix != null) {
                    harmony.Patch(origSave, prefix: new HarmonyMethod(prefix), postfix: new HarmonyMethod(postfix));
                }
            }

            // The OnDeath prefix is what fills s_dyingSnapshots and registers permits; without it,
            // reanimation and drop deliveries find no permission.
            MethodInfo onDeath = AccessTools.Method(typeof(Character), "OnDeath");
            if (onDeath != null) {
                MethodInfo deathPrefix = AccessTools.Method(typeof(CompanionSaddlebagsSync), "Character_OnDeath_Prefix");
                if (deathPrefix != null) {
                    harmony.Patch(onDeath, prefix: new HarmonyMethod(deathPrefix));
                    LogDiagnostic("[Sync] Pre-destruction Character.OnDeath snapshot prefix installed successfully.");
                }
            }

            // Patched by the ZDOID overload, so the prefix runs with the ZDO still in the
            // registry.
            MethodInfo handleDestroyed = AccessTools.Method(typeof(ZDOMan), "HandleDestroyedZDO", new Type[] { typeof(ZDOID) });
            if (handleDestroyed != null) {
                MethodInfo destroyPrefix = AccessTools.Method(typeof(CompanionSaddlebagsSync), "HandleDestroyedZDO_Prefix");
                if (destroyPrefix != null) {
                    harmony.Patch(handleDestroyed, prefix: new HarmonyMethod(destroyPrefix));
                    LogDiagnostic("[Sync] Pre-destruction ZDOMan.HandleDestroyedZDO prefix installed successfully.");
                }
            }

            MethodInfo setInUse = AccessTools.Method(typeof(Container), "SetInUse", new Type[] { typeof(bool) });
            if (setInUse != null) {
                MethodInfo postfix = AccessTools.Method(typeof(CompanionSaddlebagsSync), "Container_SetInUse_Postfix");
                if (postfix != null) {
                    harmony.Patch(setInUse, postfix: new HarmonyMethod(postfix));
                }
            }

            MethodInfo updGui = AccessTools.Method(typeof(InventoryGui), "UpdateContainer", new Type[] { typeof(Player) });
            if (updGui == null) updGui = AccessTools.Method(typeof(InventoryGui), "UpdateContainer");
            if (updGui != null) {
                MethodInfo postfix = AccessTools.Method(typeof(CompanionSaddlebagsSync), "InventoryGui_UpdateContainer_Postfix");
                if (postfix != null) {
                    harmony.Patch(updGui, postfix: new HarmonyMethod(postfix));
                }
            }

            MethodInfo gameStart = AccessTools.Method(typeof(Game), "Start");
            if (gameStart != null) {
                MethodInfo startPostfix = AccessTools.Method(typeof(CompanionSaddlebagsSync), "Game_Start_Postfix");
                if (startPostfix != null) {
                    harmony.Patch(gameStart, postfix: new HarmonyMethod(startPostfix));
                    LogDiagnostic("[Sync] Game.Start postfix registered for RPC lifecycle.");
                }
            }

            MethodInfo ztstart = AccessTools.Method(typeof(ZNet), "Awake");
            if (ztstart != null) {
                MethodInfo awakePostfix = AccessTools.Method(typeof(CompanionSaddlebagsSync), "ZNet_Awake_Postfix");
                if (awakePostfix != null) {
                    harmony.Patch(ztstart, postfix: new HarmonyMethod(awakePostfix));
                    LogDiagnostic("[Sync] ZNet.Awake postfix registered for RPC lifecycle.");
                }
            }

            // RPCs are registered now and again on Game.Start and ZNet.Awake, which catch a new
            // ZRoutedRpc instance.
            RegisterRpcs();
            s_installed = true;
            LogDiagnostic("[Sync] CompanionSaddlebagsSync 0.7.52 installed successfully.");
        }

        public static void Game_Start_Postfix() {
            EnsureRpcsRegistered();
        }

        public static void ZNet_Awake_Postfix() {
            EnsureRpcsRegistered();
        }

        /// <summary>
        /// On closing a creature container, saves the bag and then releases the lock, in that
        /// order, so the save still runs under the lock. Errors are swallowed.
        /// </summary>
        public static void Container_SetInUse_Postfix(Container __instance, bool inUse) {
            if (__instance == null || inUse) return;
            try {
                Character c = __instance.GetComponent<Character>();
                if (c == null || c.IsPlayer()) return;
                SaveNow(c);
                ReleaseLock(c, Player.m_localPlayer);
            } catch { }
        }

        /// <summary>
        /// Runs with the inventory GUI update. A client closes the container and shows the in-use
        /// message if another player holds the lock. The holder refreshes the lock time at most
        /// every 4000 ms.
        /// </summary>
        public static void InventoryGui_UpdateContainer_Postfix(InventoryGui __instance, Player player) {
            if (__instance == null) return;
            try {
                Container container = (CurrentContainerField != null) ? (Container)CurrentContainerField.GetValue(__instance) : null;
                if (container == null) return;
                Character c = container.GetComponent<Character>();
                if (c == null || c.IsPlayer()) return;
                ZDO zdo = GetZdo(c);
                if (zdo == null) return;

                bool isServer = (ZNet.instance != null && ZNet.instance.IsServer());
                bool isSingle = (ZNet.instance == null || (!isServer && ZNet.instance.GetPeers().Count == 0));
                long playerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
                if (!isSingle && !isServer) {
                    long user = zdo.GetLong(KeySaddlebagUser, 0L);
                    if (user != 0L && playerId != 0L && user != playerId) {
                        if (CloseContainerMethod != null) {
                            CloseContainerMethod.Invoke(__instance, null);
                        } else {
                            __instance.Hide();
                        }
                        if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
                        return;
                    }
                }

                long now = Now;
                // s_lastHeartbeatTime is shared by all containers, so at most one lock refresh
                // happens per 4000 ms interval.
                if (now - s_lastHeartbeatTime >= HeartbeatIntervalMs) {
                    s_lastHeartbeatTime = now;
                    if (playerId != 0L && zdo.GetLong(KeySaddlebagUser, 0L) == playerId) {
                        zdo.Set(KeySaddlebagTime, now);
                    }
                }
            } catch { }
        }

        /// <summary>
        /// Attaches the named prefix from this class to the target method. A missing method is
        /// skipped silently; a patch error is logged.
        /// </summary>
        private static void PatchMethod(Harmony harmony, Type targetType, string methodName, Type[] parameters, string prefixName) {
            try {
                MethodInfo orig = AccessTools.Method(targetType, methodName, parameters);
                MethodInfo prefix = AccessTools.Method(typeof(CompanionSaddlebagsSync), prefixName);
                if (orig != null && prefix != null) {
                    harmony.Patch(orig, prefix: new HarmonyMethod(prefix));
                }
            } catch (Exception ex) {
                LogDiagnosticWarning("[Sync] Failed to patch " + targetType.Name + "." + methodName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Clears RPC handlers, pending open requests and loaded marks, and allows Install to run
        /// again. Harmony patches, snapshots, permits and bag operations are left in place.
        /// </summary>
        public static void Uninstall() {
            UnregisterRpcs();
            s_pendingOpenRequests.Clear();
            s_loadedContainers.Clear();
            s_installed = false;
        }
    }
}

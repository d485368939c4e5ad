/*
 * Carries tamed companions near the local player through a portal. TeleportWorld.Teleport raises
 * Active for its duration, so only portal-driven Player.TeleportTo calls capture a trip. Before
 * the teleport, Capture records nearby eligible companions by ZDO id. If the teleport is accepted,
 * the player dismounts and a PortalRunner0737 on the player waits for arrival, moves up to four
 * companions per tick and tries to remount the ridden creature. Another patch prepends the portal
 * help to chapter 2 of the guidebook.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TameMate.SoldaVia
{
    public static class PortalHooks0737
    {
        /// <summary>
        /// Config type and fields are looked up by name; the fields are read as static ConfigEntry
        /// values each time Capture runs.
        /// </summary>
        private static readonly Type Config = AccessTools.TypeByName("TameMate.TameMateConfig");
        private static readonly FieldInfo EnabledField = AccessTools.Field(Config, "PortalTeleportCompanions");
        private static readonly FieldInfo RangeField = AccessTools.Field(Config, "PortalTeleportRange");
        public static readonly MethodInfo ClearAnchor = AccessTools.Method(AccessTools.TypeByName("TameMate.CompanionMotor"), "ClearAnchorImmediate");
        /// <summary>
        /// Delegates are bound once at type initialization; SafePosition receives the character
        /// (possibly null), the player's position, the rotation, the record's index and the record
        /// count.
        /// </summary>
        public static readonly Func<Character, Vector3, Quaternion, int, int, Vector3> SafePosition = (Func<Character, Vector3, Quaternion, int, int, Vector3>)Delegate.CreateDelegate(typeof(Func<Character, Vector3, Quaternion, int, int, Vector3>), AccessTools.Method(AccessTools.TypeByName("TameMate.CompanionTeleport"), "FindSafeTransitPosition"));
        public static readonly Func<Character, bool> Mount = (Func<Character, bool>)Delegate.CreateDelegate(typeof(Func<Character, bool>), AccessTools.Method(AccessTools.TypeByName("TameMate.VirtualMount"), "Mount"));
        /// <summary>
        /// ZDO keys are hashed with the game's stable hash, so every peer resolves the same
        /// integer.
        /// </summary>
        public static readonly int OwnerKey = "tm_owner".GetStableHashCode();
        public static readonly int OrderKey = "tm_order".GetStableHashCode();
        public static readonly int HomeKey = "tm_home".GetStableHashCode();
        public static readonly int TargetKey = "tm_target".GetStableHashCode();
        /// <summary>
        /// True only while TeleportWorld.Teleport is running, because PortalContext0737 sets it and
        /// then restores it; AllowLegacy reports the opposite.
        /// </summary>
        public static bool Active;

        public static bool AllowLegacy() { return !Active; }

        public static PortalTrip0737 Capture(Player player, Vector3 destination, Quaternion rotation)
        {
            // Returns null unless the call came through a portal for the local player, the feature
            // is enabled, and the player and destination heights pass PortalPolicy0737.Surface.
            if (!Active || !player || player != Player.m_localPlayer || !((ConfigEntry<bool>)EnabledField.GetValue(null)).Value || !PortalPolicy0737.Surface(player.transform.position.y, destination.y))
                return null;
            PortalTrip0737 trip = new PortalTrip0737 {
                Player = player, Origin = player.transform.position, Destination = destination,
                Rotation = rotation, Owner = player.GetPlayerID()
            };
            // The configured range is clamped to 5–50 m, so a setting of 100 acts as 50.
            float range = Mathf.Clamp(((ConfigEntry<float>)RangeField.GetValue(null)).Value, 5f, 50f);
            Sadle saddle = player.GetDoodadController() as Sadle;
            // The creature being ridden, if any, is flagged as Mounted so the runner can remount
            // it later.
            Character mount = saddle ? saddle.GetCharacter() : null;
            List<Character> characters = Character.GetAllCharacters();
            if (characters != null)
                foreach (Character candidate in characters)
                {
                    if (!candidate) continue;
                    ZNetView cnv = candidate.GetComponent<ZNetView>();
                    if (!cnv || !cnv.IsValid()) continue;
                    ZDO cz = cnv.GetZDO();
                    MonsterAI ai = candidate.GetComponent<MonsterAI>();
                    bool isMount = candidate == mount;
                    // Eligible weighs the tamed, dead and player flags, the ZDO owner against the
                    // trip owner, following this player, being the mount, being ridden by someone
                    // else, and distance from the origin.
                    if (!PortalPolicy0737.Eligible(
                        candidate.IsTamed(), candidate.IsDead(), candidate.IsPlayer(), cz.GetLong(OwnerKey, 0L), trip.Owner,
                        (bool)ai && ai.GetFollowTarget() == player.gameObject, isMount,
                        candidate.HaveRider() && !isMount,
                        Vector3.Distance(candidate.transform.position, trip.Origin), range))
                        continue;
                    // Each companion must also pass the surface check on its own height.
                    if (!PortalPolicy0737.Surface(candidate.transform.position.y, destination.y)) continue;
                    // Only the ZDO id and the owner at capture are kept, so the runner can find
                    // the companion again after the scene changes.
                    trip.Records.Add(new PortalRecord0737 { Id = cz.m_uid, Mounted = isMount,
                        OriginalOwner = cz.GetLong(OwnerKey, 0L) });
                }
            return trip;
        }

        public static void Accepted(PortalTrip0737 trip, bool accepted)
        {
            // A rejected teleport or a trip with no records starts nothing.
            if (!accepted || trip == null || trip.Records.Count == 0) return;
            // If any record is the ridden mount, the player dismounts once so the mount can be
            // moved as a separate object.
            foreach (PortalRecord0737 r in trip.Records) if (r.Mounted) { trip.Player.StopDoodadControl(); trip.Player.AttachStop(); break; }
            PortalRunner0737 runner = trip.Player.GetComponent<PortalRunner0737>();
            // One runner per player is reused, and Begin resets all its state for the new trip.
            if (!runner) runner = trip.Player.gameObject.AddComponent<PortalRunner0737>();
            runner.Begin(trip);
        }

        public static string Help()
        {
            return ModLanguage.IsEnglish
                ? "Bring your companion close to a portal and give it the Stay order. When you go through the portal, it will travel with you and wait at the destination. You can also cross while mounted. Your companions must be within the configured portal range. Companions still wait outside caves and crypts. More information: F11."
                : "Acércate a un portal con tu criatura y dale la orden «Quédate». Cuando cruces el portal, irá contigo y te esperará al otro lado. También puedes cruzar montado. Tus domas deben estar dentro del alcance configurado para los portales. En cuevas y criptas seguirán esperando afuera. Más información: F11.";
        }
    }

    public sealed class PortalRunner0737 : MonoBehaviour
    {
        /// <summary>
        /// trip is null while idle; index is the next record to move, moved counts completed moves,
        /// and mountId with remountUntil are set by Move when the ridden creature is relocated.
        /// </summary>
        private PortalTrip0737 trip;
        private float deadline;
        private float nextTick;
        private float remountUntil;
        private float nextMountAttempt;
        private int index;
        private int moved;
        private ZDOID mountId = ZDOID.None;
        private bool moving;

        public void Begin(PortalTrip0737 value)
        {
            trip = value;
            // Arrival must be detected within 60 s of the accepted teleport.
            deadline = Time.time + 60f;
            nextTick = Time.time;
            nextMountAttempt = 0f;
            index = 0;
            moved = 0;
            mountId = ZDOID.None;
            moving = false;
            // Re-enables the component that Finish disabled.
            enabled = true;
        }

        private void Update()
        {
            Tick();
        }

        public void Tick()
        {
            // Throttled to one pass every 0.1 s.
            if (trip == null || Time.time < nextTick) return;
            nextTick = Time.time + 0.1f;
            Player player = trip.Player;
            // The trip is dropped if the player changed, died, or no longer passes the surface
            // check against the destination.
            if (!player || player != Player.m_localPlayer || player.IsDead() ||
                !PortalPolicy0737.Surface(player.transform.position.y, trip.Destination.y))
            { Finish(); return; }
            // First phase waits for arrival; once moving is true, later ticks skip this block.
            if (!moving)
            {
                if (Time.time >= deadline)
                {
                    UnityEngine.Debug.LogWarning("TameMate 0.7.37: portal destination not ready; companions remain at their saved positions.");
                    Finish();
                    return;
                }
                // Arrival needs Ready to accept the teleport state and the distance, plus
                // ZNetScene reporting the area as loaded.
                if (!PortalPolicy0737.Ready(player.IsTeleporting(), true,
                    Vector3.Distance(player.transform.position, trip.Destination)) ||
                    !ZNetScene.instance || !ZNetScene.instance.IsAreaReady(player.transform.position))
                    return;
                moving = true;
            }
            // A further teleport, or drifting more than 32 m from the destination, ends the trip
            // and leaves unmoved companions where they were.
            if (player.IsTeleporting() || Vector3.Distance(player.transform.position, trip.Destination) > 32f)
            { Finish(); return; }

            int budget = 0;
            // Up to four records move per tick, so 10 records take three ticks (4, 4, 2); index
            // doubles as the placement slot.
            while (index < trip.Records.Count && budget++ < 4) { Move(trip.Records[index], index); index++; }
            if (index < trip.Records.Count) return;
            // The remount stage applies only if Move relocated the ridden creature.
            if (mountId != ZDOID.None)
            {
                GameObject instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(mountId) : null;
                Character mount = instance ? instance.GetComponent<Character>() : null;
                // If the mount is missing, untamed, dead or farther than 12 m, nothing is
                // attempted and the runner waits for remountUntil to pass.
                if (mount && mount.IsTamed() && !mount.IsDead() && Vector3.Distance(mount.transform.position, player.transform.position) <= 12f)
                {
                    Sadle mounted = player.GetDoodadController() as Sadle;
                    // Already riding this mount means the remount worked.
                    if (mounted && mounted.GetCharacter() == mount) { Finish(); return; }
                    ZNetView mountView = mount.GetComponent<ZNetView>();
                    // Gives up if the player holds another controller, someone else rides the
                    // mount, or it is no longer owned by the trip owner.
                    if (player.GetDoodadController() != null || mount.HaveRider() || !mountView || !mountView.IsValid() || mountView.GetZDO().GetLong(PortalHooks0737.OwnerKey, 0L) != trip.Owner)
                    { Finish(); return; }
                    // Attempts are spaced about 1 s apart inside the 6 s window set by Move.
                    if (Time.time < remountUntil && Time.time >= nextMountAttempt)
                    {
                        nextMountAttempt = Time.time + 1f;
                        PortalHooks0737.Mount(mount);
                        return;
                    }
                }
                if (Time.time < remountUntil) return;
            }
            Finish();
        }

        private void Move(PortalRecord0737 record, int position)
        {
            // Each early return skips the record without counting it in moved.
            if (ZDOMan.instance == null || !ZNetScene.instance) return;
            ZDO z = ZDOMan.instance.GetZDO(record.Id);
            if (z == null || !z.IsValid()) return;
            long owner = z.GetLong(PortalHooks0737.OwnerKey, 0L);
            // Accepts a companion owned by the trip owner, or one that was ownerless both at
            // capture and now.
            if (owner != trip.Owner && !(owner == 0L && record.OriginalOwner == 0L)) return;
            if (!z.GetBool(ZDOVars.s_tamed, false) || z.GetBool(ZDOVars.s_dead, false)) return;
            GameObject instance = ZNetScene.instance.FindInstance(record.Id);
            Character c = instance ? instance.GetComponent<Character>() : null;
            // A loaded creature must still be tamed, alive, not a player and unridden; the ridden
            // mount is already free because Accepted dismounted the player.
            if (c && (!c.IsTamed() || c.IsDead() || c.IsPlayer() || c.HaveRider())) return;
            // A loaded creature is claimed through its ZNetView; an unloaded one takes this
            // session as ZDO owner directly.
            if (c) {
                ZNetView view = c.GetComponent<ZNetView>();
                if (!view || !view.IsValid() || view.GetZDO() != z) return;
                view.ClaimOwnership();
                if (!view.IsOwner()) return;
            } else z.SetOwner(ZDOMan.GetSessionID());
            // Writes go ahead only if this peer now owns the ZDO.
            if (!z.IsOwner()) return;
            // A companion that had no owner is assigned to the trip owner.
            if (owner == 0L) z.Set(PortalHooks0737.OwnerKey, trip.Owner);
            Vector3 old = z.GetPosition();
            Vector3 position_to_apply = PortalHooks0737.SafePosition(c, trip.Player.transform.position, trip.Rotation, position, trip.Records.Count);
            int order = z.GetInt(PortalHooks0737.OrderKey, 0);
            Vector3 delta = position_to_apply - old;
            // Home and target shift by the same offset as the body; for example, old (0,0,0), new
            // (100,0,0) and home (5,0,0) give home (105,0,0), and a missing value defaults to old,
            // so it becomes the new position.
            z.Set(PortalHooks0737.HomeKey, z.GetVec3(PortalHooks0737.HomeKey, old) + delta);
            z.Set(PortalHooks0737.TargetKey, z.GetVec3(PortalHooks0737.TargetKey, old) + delta);
            z.SetPosition(position_to_apply);
            z.SetRotation(trip.Rotation);
            if (c) {
                Rigidbody body = c.GetComponent<Rigidbody>();
                if (body)
                {
                    body.position = position_to_apply;
                    body.rotation = trip.Rotation;
                    // Velocities are cleared only on non-kinematic bodies.
                    if (!body.isKinematic)
                    {
                        body.linearVelocity = Vector3.zero;
                        body.angularVelocity = Vector3.zero;
                    }
                }
                c.transform.SetPositionAndRotation(position_to_apply, trip.Rotation);
                // The motor type is taken from the declaring type of the reflected ClearAnchor
                // method, and its anchor is cleared after the move.
                Component motor = c.GetComponent(PortalHooks0737.ClearAnchor.DeclaringType);
                if (motor) PortalHooks0737.ClearAnchor.Invoke(motor, null);
                MonsterAI ai = c.GetComponent<MonsterAI>();
                // Stored order 1 keeps following this player; any other order clears the follow
                // target.
                if (ai) ai.SetFollowTarget(order == 1 ? trip.Player.gameObject : null);
            }
            moved++;
            // Moving the ridden creature arms the 6 s remount window.
            if (record.Mounted) { mountId = record.Id; remountUntil = Time.time + 6f; }
        }

        private void Finish()
        {
            // A summary such as 3/5 and the guide advice appear only when at least one companion
            // moved.
            if (trip != null && trip.Player && moved > 0)
            {
                trip.Player.Message(MessageHud.MessageType.Center, (ModLanguage.IsEnglish ? "Portal: companions arrived: " : "Portal: domas trasladadas: ") + moved + "/" + trip.Records.Count);
                AdviceFeature.Queue("tamemate_portals_0737", ModLanguage.IsEnglish ? "Travel with your companions" : "Viaja con tus domas",
                    PortalHooks0737.Help(), "tamemate_guide");
            }
            // With trip cleared, Tick does nothing until the next Begin.
            trip = null;
            enabled = false;
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
    internal static class PortalContext0737
    {
        /// <summary>
        /// Runs first; the earlier value is saved in __state and restored by the finalizer even
        /// when the teleport throws, so nested calls keep the outer value.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        [HarmonyPrefix]
        private static void Prefix(out bool __state) { __state = PortalHooks0737.Active; PortalHooks0737.Active = true; }
        [HarmonyFinalizer]
        private static void Finalizer(bool __state) { PortalHooks0737.Active = __state; }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    internal static class PortalAccepted0737
    {
        /// <summary>
        /// Capture runs before the teleport, at the player's starting position; the postfix starts
        /// the runner only when TeleportTo returned true.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(Player __instance, Vector3 pos, Quaternion rot, out PortalTrip0737 __state)
        { __state = PortalHooks0737.Capture(__instance, pos, rot); }
        [HarmonyPostfix]
        private static void Postfix(bool __result, PortalTrip0737 __state) { PortalHooks0737.Accepted(__state, __result); }
    }

    [HarmonyPatch]
    internal static class PortalGuide0737
    {
        /// <summary>
        /// Caches, per language (English at index 1), the last content received and the text
        /// returned; when the same string instance comes back, the cached output is returned
        /// instead of prepending the help again.
        /// </summary>
        private static readonly string[] Inputs = new string[2];
        private static readonly string[] Outputs = new string[2];
        [HarmonyTargetMethod]
        private static MethodBase TargetMethod() { return AccessTools.Method(AccessTools.TypeByName("TameMate.TameMateGuidebook"), "GetChapterSpanish"); }
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(int chapter, ref string content)
        { if (chapter != 2 || content == null) return; int i = ModLanguage.IsEnglish ? 1 : 0;
          if (ReferenceEquals(content, Inputs[i])) { content = Outputs[i]; return; }
          Inputs[i] = content; content = PortalHooks0737.Help() + "\n\n" + content; Outputs[i] = content; }
    }
}

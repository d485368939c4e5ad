/*
 * Gives tamed creatures a rideable seat. TryAttach either reuses an existing saddle or builds an
 * anchor with a Sadle sized from the creature's height and radius, and Mount runs that seat's
 * interaction for the local player. Creatures claimed by the optional RideOnTroll mod go through
 * ExternalMountBridge instead, which finds that mod's types by reflection and calls its manager.
 * The bridge caches its lookups in static fields filled once by Resolve. Any type or member it
 * cannot find stays null, and the calling code then falls back or returns false.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace TameMate
{
    /// <summary>
    /// Monta equina en el lomo virtual anclado al cuerpo de la criatura.
    /// El ancla cuelga del transform de la criatura y sigue su rotación.
    /// Las criaturas sin silla propia usan este asiento.
    /// </summary>
    internal static class VirtualMount
    {
        internal static void TryAttach(Tameable tame)
        {
            if (!TameMateConfig.BarebackEnabled.Value || !(bool)tame) return;

            Character creature = tame.GetComponent<Character>();
            if (!(bool)creature || !creature.IsTamed()) return;
            // Needs either a MonsterAI on the Tameable's object or a base AI on the character; a
            // creature with neither gets no seat.
            if (!(bool)tame.GetComponent<MonsterAI>() && !(bool)creature.GetBaseAI()) return;
            // Creatures the troll mod claims get no seat here; Mount sends them to
            // ExternalMountBridge.TryMount before ever calling this.
            if (ExternalMountBridge.Supports(creature)) return; // RideOnTroll maneja esta criatura

            // Creaturas muy pequeñas no tienen lomo para montar.
            if (creature.GetHeight() < 0.85f) return;

            // Si el Tameable ya trae silla propia, se reactiva; si vive en otro
            // objeto, se ocultan sus mallas.
            if ((bool)tame.m_saddle)
            {
                ((Component)tame.m_saddle).gameObject.SetActive(true);
                // A saddle on another object has its renderers hidden, so it stays usable but
                // unseen. A saddle on the creature's own object is left alone, because hiding it
                // would hide the creature itself.
                if (((Component)tame.m_saddle).gameObject != ((Component)tame).gameObject)
                {
                    HideVisuals(((Component)tame.m_saddle).gameObject);
                }
                return;
            }

            float height = creature.GetHeight();
            float radius = creature.GetRadius();
            // Height 8 gives 5.6; height 2 gives max(0.65, 1.24) = 1.24; height 0.9 gives
            // max(0.65, 0.558) = 0.65. A seat never sits lower than 0.65.
            float seatY = height > 6f ? height * 0.7f : Mathf.Max(0.65f, height * 0.62f);
            // The seat sits slightly behind the centre: radius 1 gives -0.05, radius 4 gives -0.2.
            float seatZ = -Mathf.Max(0.05f, radius * 0.05f);

            GameObject anchorGo = new GameObject("TameMate_VirtualMount");
            // The anchor stays inactive until the end, so the Sadle added below does not run Awake
            // until its fields are set and it is linked to the Tameable.
            anchorGo.SetActive(false);
            anchorGo.transform.SetParent(((Component)tame).transform, false);
            anchorGo.transform.localPosition = new Vector3(0f, seatY, seatZ);

            Transform attachPoint = new GameObject("AttachPoint").transform;
            attachPoint.SetParent(anchorGo.transform, false);

            Sadle saddle = anchorGo.AddComponent<Sadle>();
            saddle.m_attachPoint = attachPoint;
            // The rider steps off sideways by radius plus 1.2, which is 2.2 units for a radius-1
            // creature.
            saddle.m_detachOffset = new Vector3(radius + 1.2f, 0f, 0f);
            saddle.m_attachAnimation = "attach_chair";

            // Margen de uso según el radio de la criatura.
            saddle.m_maxUseRange = Mathf.Max(3.5f, radius + 2.5f);

            // Stamina values are fixed and do not scale with the creature's size.
            saddle.m_maxStamina = 100f;
            saddle.m_runStaminaDrain = 10;
            saddle.m_swimStaminaDrain = 12;
            saddle.m_staminaRegen = 10;
            saddle.m_staminaRegenHungry = 5;

            // Once m_saddle is set, later TryAttach calls take the early branch above and reuse
            // this anchor instead of adding another.
            tame.m_saddle = saddle;
            tame.m_saddleItem = null;

            anchorGo.SetActive(true);
        }

        /// <summary>Activa la montura sin pasar por el prompt E (barebak).</summary>
        internal static bool Mount(Character c)
        {
            if (!(bool)c || !c.IsTamed()) return false;

            // An owner of 0 passes. Any other owner must equal the local player's ID; with no
            // local player, this check is skipped.
            long owner = CompanionState.Owner(c);
            if (owner != 0 && (bool)Player.m_localPlayer
                && owner != Player.m_localPlayer.GetPlayerID()) return false;

            // The troll mod mounts its own creatures and returns true. Other creatures, and failed
            // external mounts, fall through.
            if (ExternalMountBridge.TryMount(c)) return true;

            Tameable t = c.GetComponent<Tameable>();
            if (!(bool)t) return false;

            // TryAttach can leave m_saddle null (setting off, creature too small, no AI, or
            // claimed by the troll mod), which ends here with false.
            TryAttach(t);
            if (!(bool)t.m_saddle) return false;

            // Starts the ride through the seat's own interaction for the local player.
            t.m_saddle.Interact(Player.m_localPlayer, false, false);
            return true;
        }

        private static void HideVisuals(GameObject root)
        {
            // Passing true also collects renderers on inactive children, so nothing under the
            // saddle stays visible.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++) renderers[i].enabled = false;
        }
    }

    /// <summary>Conector opcional con RideOnTroll para mantener una única fuente de verdad en el troll.</summary>
    internal static class ExternalMountBridge
    {
        private const string TrollControllerType = "TrollTamerMod.TrollRideController";
        private const string TrollManagerType = "TrollTamerMod.TrollRideManager";
        private const string TrollStateType = "TrollTamerMod.TrollRideState";
        private static bool resolved;
        private static Type controllerType;
        private static MethodInfo ensureMethod;
        private static FieldInfo managerInstanceField;
        private static MethodInfo mountMethod;
        private static FieldInfo driverField;
        private static FieldInfo mountedIdField;
        private static MethodInfo isTrollMethod;
        private static Func<Character, bool> s_isTrollFast;

        private static void Resolve()
        {
            if (resolved) return;
            // The flag is set before any lookup, so a failed lookup is never retried. If the
            // controller type is absent, nothing else is looked up and every cached member stays
            // null.
            resolved = true;

            controllerType = AccessTools.TypeByName(TrollControllerType);
            if (controllerType == null) return;

            Type managerType = AccessTools.TypeByName(TrollManagerType);
            Type stateType = AccessTools.TypeByName(TrollStateType);
            Type patchesType = AccessTools.TypeByName("TrollTamerMod.TrollTamePatches");
            ensureMethod = AccessTools.Method(managerType, "EnsureCreated");
            managerInstanceField = AccessTools.Field(managerType, "Instance");
            mountMethod = AccessTools.Method(managerType, "Mount", new[] { typeof(Player), typeof(Character) });
            driverField = AccessTools.Field(stateType, "Driver");
            mountedIdField = AccessTools.Field(stateType, "MountedTrollID");
            isTrollMethod = AccessTools.Method(patchesType, "IsTroll", new[] { typeof(Character) });
            if (isTrollMethod != null)
            {
                // A typed delegate skips per-call reflection. If it cannot be bound, the catch
                // keeps it null and Supports falls back to Invoke.
                try { s_isTrollFast = (Func<Character, bool>)Delegate.CreateDelegate(typeof(Func<Character, bool>), isTrollMethod); }
                catch { /* base reflection */ }
            }
        }

        /// <summary>
        /// Checks in order: the bound delegate, then reflective Invoke, then whether the creature
        /// carries the mod's controller component. An exception from either call is logged and
        /// falls through to that last check.
        /// </summary>
        internal static bool Supports(Character c)
        {
            Resolve();
            if (!(bool)c) return false;
            try
            {
                if (s_isTrollFast != null)
                {
                    return s_isTrollFast(c);
                }
                if (isTrollMethod != null)
                {
                    return (bool)isTrollMethod.Invoke(null, new object[] { c });
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"RideOnTroll no pudo identificar {c.name}: {ex.GetBaseException().Message}");
            }
            return controllerType != null && c.GetComponent(controllerType) != null;
        }

        internal static bool HasActiveRide()
        {
            Resolve();
            // True only when the mod's static Driver field holds the local player. A missing field
            // gives false.
            return driverField != null && driverField.GetValue(null) == Player.m_localPlayer;
        }

        internal static bool TryMount(Character c)
        {
            if (!Supports(c) || !(bool)Player.m_localPlayer) return false;

            try
            {
                // EnsureCreated runs before Instance is read, so the manager exists when it is
                // fetched.
                ensureMethod?.Invoke(null, null);
                object manager = managerInstanceField?.GetValue(null);
                if (manager == null || mountMethod == null) return false;

                mountMethod.Invoke(manager, new object[] { Player.m_localPlayer, c });
                Plugin.Log.LogInfo($"Montura externa activada para {c.GetHoverName()} mediante RideOnTroll.");
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"No se pudo activar la montura externa de {c.GetHoverName()}: {ex.GetBaseException().Message}");
                return false;
            }
        }

        internal static bool IsMounted(Character c)
        {
            Resolve();
            if (!(bool)c || !(bool)Player.m_localPlayer) return false;
            if (driverField?.GetValue(null) != Player.m_localPlayer || mountedIdField == null) return false;
            ZDO zdo = CompanionState.Zdo(c);
            object mountedId = mountedIdField.GetValue(null);
            // The mod's mounted ID is compared with this creature's ZDO uid via Equals. A null ZDO
            // or a null ID means not mounted.
            return zdo != null && mountedId != null && mountedId.Equals(zdo.m_uid);
        }
    }
}

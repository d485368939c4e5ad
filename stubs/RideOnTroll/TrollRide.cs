// Stand-in for the RideOnTroll mod (Skarif.RideOnTroll, namespace TrollTamerMod): trolls become tameable,
// and a tamed troll carries its rider on its back until the rider jumps off (Space) or either dies.
// TameMate (ExternalMountBridge) reaches TrollRideManager, TrollRideState, TrollRideController and
// TrollTamePatches.IsTroll by these names.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TrollTamerMod
{
    [BepInPlugin("Skarif.RideOnTroll", "RideOnTroll", "1.0.0")]
    public class RideOnTrollPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("Skarif.RideOnTroll").Patch(AccessTools.Method(typeof(Character), "Awake"),
                postfix: new HarmonyMethod(typeof(TrollTamePatches), nameof(TrollTamePatches.CharacterAwakePostfix)));
        }
    }

    public static class TrollTamePatches
    {
        public static bool IsTroll(Character c) => c != null && !c.IsPlayer() && Utils.GetPrefabName(c.gameObject).Contains("Troll");

        /// <summary>A troll that appears gets a Tameable and this mod's ride controller.</summary>
        public static void CharacterAwakePostfix(Character __instance)
        {
            if (!IsTroll(__instance)) return;
            if (__instance.GetComponent<Tameable>() == null)
            {
                Tameable t = __instance.gameObject.AddComponent<Tameable>();
                t.m_commandable = true;
                t.m_tamingTime = 1800f;
            }
            if (__instance.GetComponent<TrollRideController>() == null) __instance.gameObject.AddComponent<TrollRideController>();
        }
    }

    /// <summary>Who rides which troll (one ride at a time, the local player's).</summary>
    public static class TrollRideState
    {
        public static Player Driver;
        public static ZDOID MountedTrollID;
    }

    public class TrollRideManager : MonoBehaviour
    {
        public static TrollRideManager Instance;

        public static void EnsureCreated()
        {
            if (Instance != null) return;
            GameObject go = new GameObject("TrollRideManager");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<TrollRideManager>();
        }

        public void Mount(Player player, Character troll)
        {
            if (player == null || !TrollTamePatches.IsTroll(troll) || !troll.IsTamed() || troll.IsDead()) return;
            ZNetView view = troll.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            TrollRideState.Driver = player;
            TrollRideState.MountedTrollID = view.GetZDO().m_uid;
        }

        public static void Dismount()
        {
            TrollRideState.Driver = null;
            TrollRideState.MountedTrollID = ZDOID.None;
        }
    }

    /// <summary>On each troll: while it is the mounted one, keeps its rider on its back.</summary>
    public class TrollRideController : MonoBehaviour
    {
        private Character m_troll;
        private ZNetView m_view;

        private void Awake()
        {
            m_troll = GetComponent<Character>();
            m_view = GetComponent<ZNetView>();
        }

        private void LateUpdate()
        {
            Player driver = TrollRideState.Driver;
            if (driver == null || m_view == null || !m_view.IsValid() || !TrollRideState.MountedTrollID.Equals(m_view.GetZDO().m_uid)) return;
            if (driver.IsDead() || m_troll == null || m_troll.IsDead() || Input.GetKeyDown(KeyCode.Space))
            {
                TrollRideManager.Dismount();
                return;
            }
            driver.transform.position = transform.position + Vector3.up * m_troll.GetHeight();
        }
    }
}

// Stand-in for the game's TeleportWorldTrigger: the trigger volume of a portal; the local player walking in is teleported.
using UnityEngine;

public class TeleportWorldTrigger : MonoBehaviour
{
    private TeleportWorld m_teleportWorld;

    private void Awake() { m_teleportWorld = GetComponentInParent<TeleportWorld>(); }

    private void OnTriggerEnter(Collider colliderIn)
    {
        Player player = colliderIn != null ? colliderIn.GetComponentInParent<Player>() : null;
        if (player == null || player != Player.m_localPlayer || m_teleportWorld == null) return;
        m_teleportWorld.Teleport(player);
    }
}

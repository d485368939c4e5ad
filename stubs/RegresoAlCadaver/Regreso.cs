// Stand-in for the RegresoAlCadaver mod (velratec.regresoalcadaver): F9 takes the player back to where
// they last died (the point the game keeps in the player's profile). TameMate (PelroliaBridge) patches
// Regreso.Intentar by that name.
using BepInEx;
using UnityEngine;

namespace RegresoAlCadaver
{
    [BepInPlugin("velratec.regresoalcadaver", "RegresoAlCadaver", "1.0.0")]
    public class RegresoAlCadaverPlugin : BaseUnityPlugin
    {
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.F9) && Player.m_localPlayer != null) Regreso.Intentar(Player.m_localPlayer);
        }
    }

    public static class Regreso
    {
        /// <summary>Moves a living player to their last death point, if there is one.</summary>
        internal static void Intentar(Player jugador)
        {
            if (jugador == null || jugador.IsDead() || Game.instance == null) return;
            PlayerProfile perfil = Game.instance.GetPlayerProfile();
            if (!perfil.HaveDeathPoint()) return;
            jugador.TeleportTo(perfil.GetDeathPoint(), jugador.transform.rotation, false);
        }
    }
}

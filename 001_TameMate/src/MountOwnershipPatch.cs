/*
 * Gates riding a tamed creature on a saddle interaction by a stored owner id. Returning true lets
 * the game's own interaction run, and returning false with a false result cancels it.
 */
using HarmonyLib;
using UnityEngine;
namespace TameMate
{
    // Prevent riding tamed creatures bound to another player.
    // Unbound creatures are bound to the rider when this client owns them.
    [HarmonyPatch(typeof(Sadle), nameof(Sadle.Interact))]
    internal static class MountOwnershipPatch
    {
        private static bool Prefix(Sadle __instance, Humanoid character, ref bool __result)
        {
            Player player = character as Player;
            Character creature = __instance ? __instance.GetCharacter() : null;
            if (!player || !creature || !creature.IsTamed()) { return true; }

            ZDO zdo = CompanionState.Zdo(creature);
            if (zdo == null) { return true; }

            long owner = CompanionState.Owner(creature);
            // An unbound creature is bound only on the client that owns the creature's network
            // object, and riding then proceeds as normal.
            if (owner == 0L && creature.IsOwner())
            {
                zdo.Set(CompanionState.OwnerKey, player.GetPlayerID());
                return true;
            }

            // An unbound creature on a non-owning client can still be ridden without binding, and
            // so can one bound to this rider's id.
            if (owner == 0L || owner == player.GetPlayerID()) { return true; }

            player.Message(MessageHud.MessageType.Center, "TameMate: esta criatura está vinculada a otro jugador");
            __result = false;
            return false;
        }
    }
}

/*
 * Implements the "tm" console command, which picks a subcommand from its first argument; the first
 * branch that matches runs and returns. The difficulty, readiness and bloodmoon branches come
 * first and work without a target. Every later branch acts on CompanionRuntime.Selected and stops
 * with a hint when nothing is selected. With no arguments the command shows the selected
 * companion's status, and any input no branch accepts prints Help. All output goes through Print.
 */
using BepInEx;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Linq;
using UnityEngine;

namespace TameMate
{
    internal sealed class TameMateCommand : ConsoleCommand
    {
        public override string Name => "tm";

        public override string Help =>
            "tm difficulty <facil|normal|dificil|supreme> | tm readiness | tm status | tm bloodmoon <start|stop|status> | tm claim | tm mount | tm group <0-8> | tm order <follow|stay|move|guard|home|patrol|attack> | tm stance <passive|flee|defensive|neutral|aggressive> | tm xp <amount>";

        public override void Run(string[] args)
        {
            // The Length check must come before args[0] is read, because an empty array would
            // throw here. Three aliases, ignoring case, reach the same branch.
            if (args.Length != 0 &&
                (args[0].Equals("difficulty", StringComparison.OrdinalIgnoreCase) ||
                 args[0].Equals("dificultad",  StringComparison.OrdinalIgnoreCase) ||
                 args[0].Equals("diff",        StringComparison.OrdinalIgnoreCase)))
            {
                GameDifficulty diff;
                // A missing or unparsable second argument does not fail. It falls to the else
                // branch, which shows the current difficulty and the usage line.
                if (args.Length > 1 && DifficultyManager.TryParseDifficulty(args[1], out diff))
                {
                    DifficultyManager.SetDifficulty(diff, true);
                    Print("Dificultad global cambiada a: " + DifficultyManager.GetDisplayName(diff, false)
                          + " — " + DifficultyManager.GetSummaryDescription(diff, false));
                }
                else
                {
                    Print("Dificultad actual: " + DifficultyManager.GetDisplayName(DifficultyManager.Current, false)
                          + " (" + DifficultyManager.GetSummaryDescription(DifficultyManager.Current, false) + "). Uso: tm difficulty <facil|normal|dificil|supreme>");
                }
                return;
            }

            if (args.Length != 0 &&
                (args[0].Equals("readiness", StringComparison.OrdinalIgnoreCase) ||
                 args[0].Equals("boss",      StringComparison.OrdinalIgnoreCase) ||
                 args[0].Equals("progreso",  StringComparison.OrdinalIgnoreCase) ||
                 args[0].Equals("preparacion", StringComparison.OrdinalIgnoreCase)))
            {
                // This is a Unity object test, so it is false both when there is no local player
                // and when the player object has been destroyed.
                if (Player.m_localPlayer)
                {
                    BiomeReadinessEngine.PrintConsoleReport(Player.m_localPlayer);

                    BiomeReadinessEngine.ShowReadinessHud(Player.m_localPlayer);
                }
                else
                {
                    Print("No hay jugador local activo.");
                }
                return;
            }

            // Blood Moon control
            if (args.Length != 0 && args[0].Equals("bloodmoon", StringComparison.OrdinalIgnoreCase))
            {
                if (args.Length > 1 && args[1].Equals("start", StringComparison.OrdinalIgnoreCase))
                {
                    // Start and stop only set the forced flag. The status branch prints
                    // BloodMoonManager.IsActive, which is a separate property.
                    BloodMoonManager.ForceActive = true;
                    Print("Luna de Sangre forzada: ACTIVADA.");
                }
                else if (args.Length > 1 && args[1].Equals("stop", StringComparison.OrdinalIgnoreCase))
                {
                    BloodMoonManager.ForceActive = false;
                    Print("Luna de Sangre forzada: DESACTIVADA.");
                }
                else
                {
                    // Status
                    int currentDay   = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
                    // The interval is never below 1, so the modulo below cannot divide by zero. If
                    // the config entry is null, the interval falls back to 5.
                    int interval     = Mathf.Max(1, TameMateConfig.BloodMoonIntervalDays?.Value ?? 5);
                    // The result is always from 1 to the interval. On day 12 with an interval of
                    // 5, 12 % 5 = 2 gives 3 days. On day 10 the remainder is 0, so it reports 5
                    // rather than 0.
                    int daysUntil    = interval - (currentDay % interval);
                    Print(string.Format(
                        "Luna de Sangre: activa={0}, día actual={1}, intervalo={2} días, días para próxima={3}.",
                        BloodMoonManager.IsActive, currentDay, interval, daysUntil));
                }
                return;
            }

            // All branches from here on need a targeted companion, which is why the global
            // subcommands are handled above.
            Character character = CompanionRuntime.Selected;
            if (!character)
            {
                Print("Mira directamente a un compañero domesticado.");
                return;
            }

            // An empty argument list is treated the same as "status".
            if (args.Length == 0 || args[0].Equals("status", StringComparison.OrdinalIgnoreCase))
            {
                Print(
                    character.GetHoverName() +
                    ": nivel=" + CompanionState.Level(character) +
                    ", xp=" + CompanionState.Xp(character) +
                    ", puntos=" + CompanionState.Points(character) +
                    ", grupo=" + CompanionState.Group(character) +
                    ", orden=" + CompanionState.Order(character) +
                    ", conducta=" + CompanionState.Stance(character) +
                    ", dueño=" + CompanionState.Owner(character) +
                    ", evento=" + CataclysmIntegration.ActiveEvent);
                return;
            }

            // The subcommand is lowercased once so the checks below can use plain ==.
            var sub = args[0].ToLowerInvariant();

            if (sub == "claim")
            {
                // Claiming calls SetGroup with the companion's current group, so the group number
                // itself does not change.
                CompanionNet.SetGroup(character, CompanionState.Group(character));
                Print("Compañero vinculado al jugador.");
                return;
            }

            if (sub == "mount")
            {
                Print(VirtualMount.Mount(character) ? "Montando compañero." : "No se pudo montar esta criatura.");
                return;
            }

            // If the number does not parse, no branch matches and Help is printed. The message
            // shows the clamped value, so "tm group 12" prints "Grupo 8".
            if (sub == "group" && args.Length > 1 && int.TryParse(args[1], out var group))
            {
                CompanionNet.SetGroup(character, group);
                Print("Grupo " + Mathf.Clamp(group, 0, 8) + " asignado.");
                return;
            }

            // Enum.TryParse ignores case and also accepts numeric strings. An order equal to the
            // enum's zero value targets the companion's own position; any other order targets the
            // point under the camera.
            if (sub == "order" && args.Length > 1 && Enum.TryParse(args[1], true, out CompanionOrder order))
            {
                CompanionNet.Command(
                    character,
                    order,
                    CompanionState.Stance(character),
                    order == default(CompanionOrder) ? character.transform.position : LookPoint());
                Print("Orden " + order + " enviada.");
                return;
            }

            if (sub == "stance" && args.Length > 1 && Enum.TryParse(args[1], true, out CompanionStance stance))
            {
                // A stance change resends the companion's current order together with its current
                // position, so only the stance changes.
                CompanionNet.Command(character, CompanionState.Order(character), stance, character.transform.position);
                Print("Conducta " + stance + " enviada.");
                return;
            }

            if (sub == "xp" && args.Length > 1 && int.TryParse(args[1], out var xp))
            {
                // Only the server or an admin may add experience. The amount is clamped to
                // 0–100000, so a negative input adds 0.
                if ((ZNet.instance && ZNet.instance.IsServer()) || SynchronizationManager.Instance.PlayerIsAdmin)
                {
                    CompanionState.AddXp(character, Mathf.Clamp(xp, 0, 100000));
                    Print("Experiencia agregada para pruebas.");
                }
                else
                {
                    Print("Solo un administrador puede agregar experiencia.");
                }
                return;
            }

            Print(Help);
        }

        /// <summary>
        /// Casts a ray up to 100 units along the camera's forward direction. If there is no camera
        /// or the ray hits nothing, it returns the local player's position.
        /// </summary>
        private static Vector3 LookPoint()
        {
            if (GameCamera.instance &&
                Physics.Raycast(GameCamera.instance.transform.position, GameCamera.instance.transform.forward, out var hit, 100f))
            {
                return hit.point;
            }

            return Player.m_localPlayer.transform.position;
        }

        /// <summary>
        /// Writes to the in-game console only when one exists, and always writes to the plugin log,
        /// so messages are kept even without a console.
        /// </summary>
        private static void Print(string value)
        {
            if (Console.instance)
            {
                Console.instance.Print(value);
            }

            Plugin.Log.LogInfo(value);
        }
    }
}

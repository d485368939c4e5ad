/*
 * Implements the in-game console command "tm", which picks a branch from its first argument and
 * prints every result to the game console and the plugin log. The difficulty, readiness and blood
 * moon branches act on global managers and run before any companion check. All other subcommands
 * act on the companion returned by CompanionRuntime.Selected and stop early if there is none.
 * Changes to a companion go through CompanionNet or CompanionState, and the current group, order,
 * stance and target are read back from CompanionState.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using TameMate.SoldaVia;
using UnityEngine;

namespace TameMate;

internal sealed class TameMateCommand : ConsoleCommand
{
    public override string Name => "tm";
    public override string Help =>
        "tm difficulty <facil|normal|dificil|supreme> | tm readiness | tm status | tm bloodmoon <start|stop|status> | tm claim | tm mount | tm group <0-8> | tm order <follow|stay|move|guard|home|patrol|attack> | tm stance <passive|flee|defensive|neutral|aggressive> | tm xp <amount>";

    public override void Run(string[] args)
    {
        // Three aliases lead to the same difficulty branch, and the comparison ignores case.
        if (args.Length > 0 && (args[0].Equals("difficulty", StringComparison.OrdinalIgnoreCase) ||
            args[0].Equals("dificultad", StringComparison.OrdinalIgnoreCase) ||
            args[0].Equals("diff", StringComparison.OrdinalIgnoreCase)))
        {
            // A missing or unparsable level does not raise an error; the else branch prints the
            // current difficulty and the usage text.
            if (args.Length > 1 && DifficultyManager.TryParseDifficulty(args[1], out GameDifficulty difficulty))
            {
                DifficultyManager.SetDifficulty(difficulty, notifyPlayer: true);
                Print(ModLanguage.Text("Dificultad global cambiada a: ") + DifficultyManager.GetDisplayName(difficulty, ModLanguage.IsEnglish) + " — " + DifficultyManager.GetSummaryDescription(difficulty, ModLanguage.IsEnglish));
            }
            else
            {
                Print(ModLanguage.Text("Dificultad actual: ") + DifficultyManager.GetDisplayName(DifficultyManager.Current, ModLanguage.IsEnglish) + " (" + DifficultyManager.GetSummaryDescription(DifficultyManager.Current, ModLanguage.IsEnglish) + ModLanguage.Text("). Uso: tm difficulty <facil|normal|dificil|supreme>"));
            }
            return;
        }

        if (args.Length > 0 && (args[0].Equals("readiness", StringComparison.OrdinalIgnoreCase) ||
            args[0].Equals("boss", StringComparison.OrdinalIgnoreCase) ||
            args[0].Equals("progreso", StringComparison.OrdinalIgnoreCase) ||
            args[0].Equals("preparacion", StringComparison.OrdinalIgnoreCase)))
        {
            // Unity's implicit bool conversion treats a missing or destroyed player as false, so
            // the report and HUD are only built for a live local player.
            if (Player.m_localPlayer)
            {
                BiomeReadinessEngine.PrintConsoleReport(Player.m_localPlayer);
                BiomeReadinessEngine.ShowReadinessHud(Player.m_localPlayer);
            }
            else
            {
                Print(ModLanguage.Text("No hay jugador local activo."));
            }
            return;
        }

        if (args.Length > 0 && args[0].Equals("bloodmoon", StringComparison.OrdinalIgnoreCase))
        {
            // Start and stop only set the ForceActive flag; any other second argument, or none,
            // falls through to the schedule report.
            if (args.Length > 1 && args[1].Equals("start", StringComparison.OrdinalIgnoreCase))
            {
                BloodMoonManager.ForceActive = true;
                Print(ModLanguage.Text("Luna de Sangre forzada: ACTIVADA."));
            }
            else if (args.Length > 1 && args[1].Equals("stop", StringComparison.OrdinalIgnoreCase))
            {
                BloodMoonManager.ForceActive = false;
                Print(ModLanguage.Text("Luna de Sangre forzada: DESACTIVADA."));
            }
            else
            {
                // Show schedule status
                int currentDay = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
                // Clamping the interval to at least 1 prevents a modulo by zero, and a missing
                // config entry falls back to 5.
                int interval = Mathf.Max(1, TameMateConfig.BloodMoonIntervalDays?.Value ?? 5);
                // With day 12 and interval 5 this gives 5 - 2 = 3; on day 10 it gives 5, not 0, so
                // the countdown never reaches zero.
                int daysUntilNext = interval - (currentDay % interval);
                Print(string.Format(
                    ModLanguage.Text("Luna de Sangre: activa={0}, día actual={1}, intervalo={2} días, días para próxima={3}."),
                    BloodMoonManager.IsActive, currentDay, interval, daysUntilNext));
            }
            return;
        }

        // Every branch below needs a companion, and a bare "tm" with no arguments shows that
        // companion's status.
        Character selected = CompanionRuntime.Selected;
        if (!selected) { Print(ModLanguage.Text("Mira directamente a un compañero domesticado.")); return; }
        if (args.Length == 0 || args[0].Equals("status", StringComparison.OrdinalIgnoreCase))
        {
            Print(string.Format(ModLanguage.Text("{0}: nivel={1}, xp={2}, puntos={3}, grupo={4}, orden={5}, conducta={6}, dueño={7}, evento={8}"),
                selected.GetHoverName(), CompanionState.Level(selected), CompanionState.Xp(selected),
                CompanionState.Points(selected), CompanionState.Group(selected), CompanionState.Order(selected),
                CompanionState.Stance(selected), CompanionState.Owner(selected), CataclysmIntegration.ActiveEvent));
            return;
        }
        string action = args[0].ToLowerInvariant();
        if (action == "claim")
        {
            // Claim re-sends the companion's current group through SetGroup instead of changing
            // it.
            CompanionNet.SetGroup(selected, CompanionState.Group(selected));
            Print(ModLanguage.Text("Compañero vinculado al jugador."));
        }
        else if (action == "mount")
        {
            Print(VirtualMount.Mount(selected) ? ModLanguage.Text("Montando compañero.") : ModLanguage.Text("No se pudo montar esta criatura."));
        }
        else if (action == "group" && args.Length > 1 && int.TryParse(args[1], out int group))
        {
            CompanionNet.SetGroup(selected, group);
            // The raw number goes to SetGroup, but the message shows it clamped to 0..8, so "tm
            // group 12" prints group 8.
            Print(string.Format(ModLanguage.Text("Grupo {0} asignado."), Mathf.Clamp(group, 0, 8)));
        }
        else if (action == "order" && args.Length > 1 && Enum.TryParse(args[1].Equals("move", StringComparison.OrdinalIgnoreCase) ? nameof(CompanionOrder.MoveTo) : args[1], true, out CompanionOrder order))
        {
            CompanionNet.Command(selected, order, CompanionState.Stance(selected),
                order == CompanionOrder.Follow ? selected.transform.position : LookPoint());
            Print(string.Format(ModLanguage.Text("Orden {0} enviada."), order));
        }
        else if (action == "stance" && args.Length > 1 && Enum.TryParse(args[1], true, out CompanionStance stance))
        {
            // A stance change re-sends the current order and its stored target, so only the stance changes.
            CompanionNet.Command(selected, CompanionState.Order(selected), stance, CompanionState.Target(selected));
            Print(string.Format(ModLanguage.Text("Conducta {0} enviada."), stance));
        }
        else if (action == "xp" && args.Length > 1 && int.TryParse(args[1], out int bonusXp))
        {
            // Adding XP is allowed on the server or for a player that Jotunn's sync reports as
            // admin.
            bool allowed = (ZNet.instance != null && ZNet.instance.IsServer()) || SynchronizationManager.Instance.PlayerIsAdmin;
            if (allowed)
            {
                // The amount is clamped, so a negative value adds 0 and anything above 100000 adds
                // 100000.
                CompanionState.AddXp(selected, Mathf.Clamp(bonusXp, 0, 100000));
                Print(ModLanguage.Text("Experiencia agregada para pruebas."));
            }
            else
            {
                Print(ModLanguage.Text("Solo un administrador puede agregar experiencia."));
            }
        }
        else
        {
            // An unknown action, or a known one with a missing or unparsable argument, prints the
            // help line.
            Print(Help);
        }
    }

    private static Vector3 LookPoint()
    {
        // The ray is cast from the camera along its forward direction up to 100 units; a miss
        // falls back to the local player's position.
        if (GameCamera.instance && Physics.Raycast(GameCamera.instance.transform.position, GameCamera.instance.transform.forward, out RaycastHit hit, 100f))
        {
            return hit.point;
        }
        return Player.m_localPlayer.transform.position;
    }

    private static void Print(string value)
    {
        // The console print is skipped when no console exists, but the message is always written
        // to the log.
        if (Console.instance) Console.instance.Print(value);
        Plugin.Log.LogInfo(value);
    }
}

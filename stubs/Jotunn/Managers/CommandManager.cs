// Stand-in for Jotunn's CommandManager: registers a mod's console command with the game's console (Terminal).
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        private readonly List<ConsoleCommand> commands = new List<ConsoleCommand>();

        private CommandManager() { }

        // The words after the command's name are handed to Run.
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || string.IsNullOrEmpty(cmd.Name)) return;
            if (commands.Any(c => c.Name == cmd.Name))
            {
                PrefabManager.Log("A console command named " + cmd.Name + " was already added");
                return;
            }
            commands.Add(cmd);
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => cmd.Run(args.Args.Skip(1).ToArray()));
        }
    }
}

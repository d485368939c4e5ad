// example/Host: the game's part. `dotnet run --project example/Host [script] [--plugins DIR] [--config DIR] [--language L]`
// starts the game's world, loads the plug-ins through the Chainloader and reads one verb a line from the
// script (or stdin), printing what the game shows. The verbs are in Verbs.cs (README lists them).
using System;
using System.IO;

namespace TameMate.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string script = null, plugins = null, config = null, language = "Spanish";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--plugins" && i + 1 < args.Length) plugins = args[++i];
                else if (args[i] == "--config" && i + 1 < args.Length) config = args[++i];
                else if (args[i] == "--language" && i + 1 < args.Length) language = args[++i];
                else if (args[i] == "--help" || args[i] == "-h")
                {
                    System.Console.WriteLine("usage: TameMate.Host [script] [--plugins DIR] [--config DIR] [--language Spanish|English]   (verbs: type 'help')");
                    return 0;
                }
                else script = args[i];
            }
            if (script != null && !File.Exists(script))
            {
                System.Console.Error.WriteLine("no such script: " + script);
                return 2;
            }
            HostSession session = HostSession.Start(plugins, config, null, language);
            System.Console.WriteLine("[host] world ready; config folder " + session.ConfigDir);
            TextReader input = script != null ? new StreamReader(script) : System.Console.In;
            string line;
            while (!session.Quit && (line = input.ReadLine()) != null) session.Run(line);
            return 0;
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;

namespace TameMate.Tests
{
    // Plays a script in a host of its own (another process, as `dotnet run --project example/Host` does),
    // for the jobs that run only with a chosen set of plug-ins or a fresh start on a kept config folder.
    public static class HostProcess
    {
        /// <summary>A fresh folder under the temp folder.</summary>
        public static string NewFolder(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "TameMateTests", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A plug-ins folder holding these assemblies from beside the tests (or, for a stand-in mod, from standins/).</summary>
        public static string Plugins(params string[] files)
        {
            string dir = NewFolder("plugins");
            foreach (string f in files)
            {
                string from = Path.Combine(AppContext.BaseDirectory, f);
                File.Copy(File.Exists(from) ? from : Path.Combine(AppContext.BaseDirectory, "standins", f), Path.Combine(dir, f));
            }
            return dir;
        }

        /// <summary>Runs the host on the script; returns what it printed.</summary>
        public static string Play(string script, string configDir, string pluginsDir = null)
        {
            string file = Path.Combine(NewFolder("script"), "play.txt");
            File.WriteAllText(file, script);
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TameMate.Host.dll"));
            info.ArgumentList.Add(file);
            info.ArgumentList.Add("--config");
            info.ArgumentList.Add(configDir);
            if (pluginsDir != null) { info.ArgumentList.Add("--plugins"); info.ArgumentList.Add(pluginsDir); }
            using Process p = Process.Start(info);
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            if (!p.WaitForExit(120000)) { p.Kill(true); throw new TimeoutException("the host did not stop"); }
            return output + err.Result;
        }
    }
}

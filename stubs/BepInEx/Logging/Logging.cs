// Stand-in for BepInEx's logging: log sources that write "[Level:Source] text" lines to standard output.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            Logger.Write(level, SourceName, data);
        }

        public void LogInfo(object data) { Log(LogLevel.Info, data); }

        public void LogWarning(object data) { Log(LogLevel.Warning, data); }

        public void LogError(object data) { Log(LogLevel.Error, data); }

        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
    }

    public static class Logger
    {
        private static readonly object gate = new object();
        private static readonly List<ManualLogSource> sources = new List<ManualLogSource>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            ManualLogSource source = new ManualLogSource(sourceName);
            lock (gate) sources.Add(source);
            return source;
        }

        // One line a call, written whole so lines from several threads do not mix.
        internal static void Write(LogLevel level, string source, object data)
        {
            // BepInEx sends each entry through its log listeners with the level and source padded;
            // this stub writes an unpadded line to standard output only.
            string line = "[" + level + ":" + source + "] " + (data == null ? "" : data.ToString());
            lock (gate) Console.Out.WriteLine(line);
        }
    }
}

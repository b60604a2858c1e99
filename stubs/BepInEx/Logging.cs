// Stand-in for BepInEx.Logging (BepInEx): log sources and the log sink. Not the real BepInEx.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public partial class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data?.ToString() ?? "null");
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    /// <summary>The log sink. Stand-in members: LogWritten, Lines, WriteToConsole.</summary>
    public static partial class Logger
    {
        /// <summary>Stand-in: raised for every entry with (level, source name, text).</summary>
        public static event Action<LogLevel, string, string> LogWritten;
        /// <summary>Stand-in: every formatted line, e.g. "[Info   :The Dead Remain] text".</summary>
        public static readonly List<string> Lines = new List<string>();
        /// <summary>Stand-in: print each line with System.Console.WriteLine.</summary>
        public static bool WriteToConsole = true;

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(LogLevel level, string source, string text)
        {
            string line = "[" + level.ToString().PadRight(7) + ":" + source + "] " + text;
            lock (Lines) Lines.Add(line);
            if (WriteToConsole) System.Console.WriteLine(line);
            LogWritten?.Invoke(level, source, text);
        }
    }
}

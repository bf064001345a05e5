// Stand-in for BepInEx.Logging (LogLevel, ManualLogSource, Logger) — writes each line to Console.Out; not BepInEx's code.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public object Source { get; }
        public LogEventArgs(object data, LogLevel level, object source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}: {((Source as ManualLogSource)?.SourceName ?? Source?.ToString())}] {Data}";
    }

    public interface ILogSource : IDisposable
    {
    }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            // Here the line goes straight through Logger.Write into Logger.Lines and, for levels
            // in ConsoleLevels, to Console.Out; in BepInEx the source only raises LogEvent, and
            // the log listeners registered with Logger write it.
            Logger.Write(e);
            LogEvent?.Invoke(this, e);
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void Dispose() { Logger.Sources.Remove(this); }
    }

    public static class Logger
    {
        public static readonly List<ILogSource> Sources = new List<ILogSource>();
        // Every line written by any source, in order (for the host and tests).
        public static readonly List<string> Lines = new List<string>();
        // Levels written to the console.
        public static LogLevel ConsoleLevels = LogLevel.All;
        static readonly object gate = new object();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var s = new ManualLogSource(sourceName);
            Sources.Add(s);
            return s;
        }

        internal static void Write(LogEventArgs e)
        {
            string line = e.ToString();
            lock (gate)
            {
                Lines.Add(line);
                if ((ConsoleLevels & e.Level) != 0) Console.Out.WriteLine(line);
            }
        }
    }
}

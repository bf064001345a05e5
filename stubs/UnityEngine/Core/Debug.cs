// Stand-in for UnityEngine's Debug (log lines to standard output; drawing is a no-op) — not the engine's code.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static partial class Debug
    {
        static readonly object s_Lock = new object();

        internal static void Write(LogType type, object message, string stack = "")
        {
            string text = message == null ? "Null" : message is Object o && !o ? "null" : message.ToString();
            string level = type == LogType.Log ? "Info   " : type == LogType.Warning ? "Warning" : "Error  ";
            lock (s_Lock) Console.Out.WriteLine("[" + level + ": Unity Log] " + text);
            try { Application.RaiseLog(text, stack, type); } catch { }
        }

        /// <summary>
        /// Passes an empty stack trace to the log event, where Unity passes the calling stack.
        /// </summary>
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception, exception?.StackTrace ?? "");
    }
}

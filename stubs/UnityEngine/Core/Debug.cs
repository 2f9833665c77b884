// Stand-in for the Unity engine (UnityEngine): Debug (log lines to the console and Application.logMessageReceived) and LogType; only the members the client calls.
using System;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static partial class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Emit(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "");

        /// <summary>
        /// Plain Log lines reach logMessageReceived with an empty stack trace here. Unity, by
        /// default, passes a script stack trace for every log type.
        /// </summary>
        static void Write(LogType type, object message) => Emit(type, message == null ? "Null" : message.ToString(), type == LogType.Log ? "" : Environment.StackTrace);

        static readonly object gate = new object();
        internal static void Emit(LogType type, string condition, string stackTrace)
        {
            string prefix = type switch { LogType.Warning => "[warning] ", LogType.Error => "[error] ", LogType.Exception => "[exception] ", LogType.Assert => "[assert] ", _ => "" };
            lock (gate) Console.Out.WriteLine(prefix + condition + (type == LogType.Exception ? "\n" + stackTrace : ""));
            Application.RaiseLog(condition, stackTrace, type);
        }
    }
}

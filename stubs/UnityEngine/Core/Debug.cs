// Stand-in for the engine (UnityEngine): Debug (log to the console), Application, UnityException.
using System;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        public static void Log(object message) { Write(LogType.Log, message); }
        public static void LogWarning(object message) { Write(LogType.Warning, message); }
        public static void LogError(object message) { Write(LogType.Error, message); }
        public static void LogException(Exception exception) { Write(LogType.Exception, exception); }

        static void Write(LogType type, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            string stack = message is Exception e ? e.StackTrace ?? "" : "";
            Application.RaiseLog(text, stack, type);
            if (type == LogType.Log) Console.Out.WriteLine(text);
            else Console.Error.WriteLine("[" + type + "] " + text);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }

        static string s_PersistentDataPath;

        // Where the game keeps its saved files; a host (the example, a test) may point it elsewhere.
        public static string persistentDataPath
        {
            // Unity's getter is read-only and platform-specific. Here the default is only a path
            // built under the system temp folder, and no directory is created.
            get { return s_PersistentDataPath ?? (s_PersistentDataPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "engine-persistent")); }
            set { s_PersistentDataPath = value; }
        }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }
}

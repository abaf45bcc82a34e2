// Stand-in for UnityEngine's Application and Debug: quitting, the log and its listeners.
using System;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static bool runInBackground;

        // Stand-in only: set by Quit; the host stops when it sees it.
        public static bool QuitRequested { get; set; }

        public static void Quit() => QuitRequested = true;

        internal static void Log(string condition, string stackTrace, LogType type)
        {
            Console.WriteLine(type == LogType.Log ? condition : "[" + type + "] " + condition);
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Application.Log(message?.ToString(), "", LogType.Warning);

        public static void LogException(Exception exception) =>
            Application.Log(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }
}

// Plain stand-in for Unity's UnityEngine.Debug: log lines go to the console's error stream.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void LogWarning(object message) => Console.Error.WriteLine("[Warning] " + message);

        // How the stand-ins report an error that Unity would log and carry on from.
        internal static void Report(string message) => Console.Error.WriteLine("[Error] " + message);

        internal static void Report(Exception e) => Console.Error.WriteLine("[Exception] " + e);
    }
}

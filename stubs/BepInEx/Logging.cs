// Plain stand-in for BepInEx's ManualLogSource: only what the plugin calls. Lines go to Console.Out.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Write("Info", data);
        }

        public void LogError(object data)
        {
            Write("Error", data);
        }

        private void Write(string level, object data)
        {
            Console.Out.WriteLine("[" + level.PadRight(7) + ": " + _sourceName + "] " + data);
        }
    }
}

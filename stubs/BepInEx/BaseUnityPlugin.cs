// Plain stand-in for BepInEx's BepInPlugin, BaseUnityPlugin and Paths: only what the plugin calls,
// plus Paths.GameRootPath for the host.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is ignored and no Version property is kept, unlike BepInEx, which
        /// parses it into a System.Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (info == null)
            {
                throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
            }
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        private static string _gameRootPath;

        // Set by the host; null (the default) means the current directory.
        public static string GameRootPath
        {
            get { return _gameRootPath ?? Directory.GetCurrentDirectory(); }
            set { _gameRootPath = value; }
        }

        public static string ConfigPath
        {
            get { return Path.Combine(GameRootPath, "BepInEx", "config"); }
        }
    }
}

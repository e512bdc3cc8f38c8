using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using EnemyHudRework.Example;
using TMPro;
using UnityEngine;

namespace EnemyHudRework.Tests
{
    // Each test builds its own world in a fresh folder and unloads the plugin at the end.
    public abstract class TestWorld : IDisposable
    {
        protected readonly string Root;
        protected readonly HostWorld World;

        protected TestWorld()
        {
            Root = Path.Combine(Path.GetTempPath(), "enemyhud-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            World = new HostWorld(Root);
        }

        // The plugin's bound entry (Bind returns the one the plugin made).
        protected ConfigEntry<T> Setting<T>(string section, string key, T value)
        {
            return World.Plugin.Config.Bind(section, key, value, (ConfigDescription)null);
        }

        // The active nameplate under the HUD root whose Name reads name.
        protected GameObject Plate(string name)
        {
            return World.EnemyHud.m_hudRoot.transform.Cast<Transform>()
                .Where(t => t.gameObject.activeSelf && Text(t.gameObject, "Name") == name)
                .Select(t => t.gameObject).FirstOrDefault();
        }

        protected static string Text(GameObject plate, string child)
        {
            Transform t = plate.transform.Find(child);
            return t != null && t.gameObject.activeSelf ? t.GetComponent<TMP_Text>().text : null;
        }

        public void Dispose()
        {
            World.Dispose();
            Directory.Delete(Root, true);
        }
    }
}

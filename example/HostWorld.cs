// The host's part: what BepInEx and the game do around the plugin. It loads the plugin as BepInEx
// does, builds a small world from the stand-ins in stubs/ and steps its frames.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using EnemyHudRework;
using UnityEngine;

namespace EnemyHudRework.Example
{
    /// <summary>
    /// Holds one test world. The calls go in the host's order: constructor, LoadPlugin, StartGame,
    /// Step as often as needed, then Dispose. FrameLoop and Paths.GameRootPath are static, so a new
    /// HostWorld resets the frame loop and root of any other that is still alive.
    /// </summary>
    public sealed class HostWorld : IDisposable
    {
        public EnemyHudReworkPlugin Plugin { get; private set; }
        public Player LocalPlayer { get; private set; }
        public EnemyHud EnemyHud { get; private set; }
        public Hud Hud { get; private set; }
        public Camera Camera { get; private set; }

        public string ConfigFilePath
        {
            // This is the same path BaseUnityPlugin builds from the GUID, so it names the file the
            // plugin's Config reads and writes. It follows Paths.GameRootPath, so after Dispose it
            // points under the current directory.
            get { return Path.Combine(Paths.ConfigPath, EnemyHudReworkPlugin.PluginGuid + ".cfg"); }
        }

        // Starts a fresh world in root: the plugin's config goes to root/BepInEx/config.
        public HostWorld(string root)
        {
            // The root must be set before LoadPlugin, because the plugin's base constructor fixes
            // its config path from Paths.ConfigPath at the moment it is created.
            FrameLoop.Reset();
            Paths.GameRootPath = root;
        }

        // BepInEx makes one GameObject and adds the plugin to it, so its Awake runs at once.
        public EnemyHudReworkPlugin LoadPlugin()
        {
            // AddComponent runs the BaseUnityPlugin constructor, which reads
            // root/BepInEx/config/<GUID>.cfg if it exists. To test loaded settings, write that
            // file before this call.
            Plugin = new GameObject("BepInEx_Manager").AddComponent<EnemyHudReworkPlugin>();
            return Plugin;
        }

        public void UnloadPlugin()
        {
            if (Plugin != null)
            {
                UnityEngine.Object.DestroyImmediate(Plugin.gameObject);
            }
            // Plugin is cleared even when nothing was loaded, so a second call, for example from
            // Dispose after a test has already unloaded, does nothing more.
            Plugin = null;
        }

        // The game starts after the plugins: network, camera, the two HUDs and the local player.
        public void StartGame()
        {
            var net = new GameObject("_ZNet");
            net.AddComponent<ZNet>();
            net.AddComponent<ZNetScene>();
            var game = new GameObject("_GameMain");
            game.AddComponent<Game>();
            game.AddComponent<ObjectDB>();
            var camera = new GameObject("GameCamera");
            // The camera sits 1.6 up and 4 back along z from the origin, where the local player is
            // spawned.
            camera.transform.position = new Vector3(0f, 1.6f, -4f);
            Camera = camera.AddComponent<Camera>();
            camera.AddComponent<GameCamera>();
            Hud = new GameObject("Hud").AddComponent<Hud>();
            EnemyHud = new GameObject("EnemyHud").AddComponent<EnemyHud>();
            // The player comes last, after the camera and both HUDs exist. SetPlayerName replaces
            // the name "Player" given by SpawnPlayer, and SetLocalPlayer runs before OnSpawned.
            LocalPlayer = SpawnPlayer("Player", new Vector3(0f, 0f, 0f));
            LocalPlayer.SetPlayerName("Tester");
            LocalPlayer.SetLocalPlayer();
            LocalPlayer.OnSpawned();
        }

        public Player SpawnPlayer(string name, Vector3 position)
        {
            // The GameObject is named "Player" whatever name is passed; the name argument only
            // reaches SetPlayerName.
            var go = new GameObject("Player");
            go.transform.position = position;
            go.AddComponent<ZNetView>();
            var collider = go.AddComponent<SphereCollider>();
            // A sphere of radius 0.5 centred 1 up spans from 0.5 to 1.5 above the spawn position.
            collider.center = Vector3.up;
            collider.radius = 0.5f;
            var player = go.AddComponent<Player>();
            player.SetPlayerName(name);
            return player;
        }

        public Character SpawnCreature(string name, Vector3 position, float maxHealth, int level = 1, bool boss = false)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            go.AddComponent<ZNetView>();
            var collider = go.AddComponent<SphereCollider>();
            collider.center = Vector3.up;
            collider.radius = 0.5f;
            // Every creature is a ForestMonsters Character with a ZNetView and a BaseAI. Maximum
            // health is set before health, so maxHealth 200 starts it at 200 of 200.
            var c = go.AddComponent<Character>();
            c.m_name = name;
            c.m_faction = Character.Faction.ForestMonsters;
            c.m_boss = boss;
            c.SetMaxHealth(maxHealth);
            c.SetHealth(maxHealth);
            c.SetLevel(level);
            go.AddComponent<BaseAI>();
            return c;
        }

        public void Step(int frames = 1)
        {
            // A frames count of zero or less steps nothing.
            for (int i = 0; i < frames; i++)
            {
                FrameLoop.Step();
            }
        }

        // Every active object under the HUD root, one line each: its path, then its text, bar
        // fill and colour where it has them.
        public List<string> DescribeHud()
        {
            var lines = new List<string>();
            if (EnemyHud != null && EnemyHud.m_hudRoot != null)
            {
                Describe(EnemyHud.m_hudRoot.transform, "", lines);
            }
            return lines;
        }

        private static void Describe(Transform t, string path, List<string> lines)
        {
            // The walk is depth first, with each parent listed before its children, and the
            // transform passed in is not listed itself. A child that is not active is skipped
            // together with its whole subtree. Names join with '/', so a bar whose GetSmoothValue
            // is 2/3 prints as "Bar/Fill fill=0.667", and a colour (1, 0.5, 0, 1) prints as
            // "color=(1, 0.5, 0, 1)".
            foreach (Transform child in t)
            {
                if (!child.gameObject.activeSelf)
                {
                    continue;
                }
                string name = path + child.name;
                string line = name;
                var text = child.GetComponent<TMPro.TMP_Text>();
                if (text != null)
                {
                    line += " text=\"" + text.text + "\"";
                }
                var bar = child.GetComponent<GuiBar>();
                if (bar != null)
                {
                    line += " fill=" + bar.GetSmoothValue().ToString("0.###");
                }
                var graphic = child.GetComponent<UnityEngine.UI.Graphic>();
                if (graphic != null)
                {
                    Color c = graphic.color;
                    line += " color=(" + c.r.ToString("0.##") + ", " + c.g.ToString("0.##") + ", "
                        + c.b.ToString("0.##") + ", " + c.a.ToString("0.##") + ")";
                }
                lines.Add(line);
                Describe(child, name + "/", lines);
            }
        }

        public void Dispose()
        {
            // The plugin is unloaded before the frame loop is reset. Clearing the root makes Paths
            // fall back to the current directory.
            UnloadPlugin();
            FrameLoop.Reset();
            Paths.GameRootPath = null;
        }
    }
}

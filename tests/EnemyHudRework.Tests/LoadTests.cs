/*
 * Checks the plugin's whole life in one test world. Loading writes a config file that has every
 * numbered section and the default preset. The plugin's Harmony GUID owns a patch on the game's
 * EnemyHud.ShowHud, and that patch adds HP numbers to a spawned creature's nameplate. Unloading
 * removes every patch owned by that GUID.
 */
using System.IO;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EnemyHudRework.Tests
{
    public class LoadTests : TestWorld
    {
        [Fact]
        public void LoadsWritesConfigPatchesAndUnpatches()
        {
            World.LoadPlugin();
            string cfg = File.ReadAllText(World.ConfigFilePath);
            foreach (string section in new[] { "01 - General", "02 - Nameplates", "03 - Boss Bar", "04 - Custom Bars",
                "05 - Visibility", "06 - Damage Icons", "07 - Hit Predictions", "08 - Icon Shapes and Colors",
                "09 - Fine Tuning", "10 - Multiplayer", "11 - Debug" })
                Assert.Contains("[" + section + "]", cfg);
            Assert.Contains("Preset = Author's Choice", cfg);

            // A patched game method reaches the plugin: the game's ShowHud makes a nameplate and
            // the plugin's postfix adds its HP numbers to it.
            World.StartGame();
            World.SpawnCreature("Boar", new Vector3(0f, 0f, 4f), 120f);
            World.Step(2);
            Assert.Contains(World.DescribeHud(), line => line.StartsWith("BaseHud(Clone)/HealthValue text=\"120\""));
            var showHud = AccessTools.Method(typeof(EnemyHud), "ShowHud");
            Assert.Contains(EnemyHudReworkPlugin.PluginGuid, Harmony.GetPatchInfo(showHud).Owners);

            World.UnloadPlugin();
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(EnemyHudReworkPlugin.PluginGuid));
            // A second creature with its own HP of 50 is used because the Boar's plate may still
            // hold the "120" written while the plugin was loaded.
            World.SpawnCreature("Neck", new Vector3(1f, 0f, 4f), 50f);
            World.Step(2);
            Assert.DoesNotContain(World.DescribeHud(), line => line.Contains("text=\"50\""));
        }
    }
}

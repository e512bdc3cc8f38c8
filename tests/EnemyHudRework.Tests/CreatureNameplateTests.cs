using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace EnemyHudRework.Tests
{
    public class CreatureNameplateTests : TestWorld
    {
        private Character SpawnAlerted(string name, Vector3 position, float maxHealth, int level = 1)
        {
            Character c = World.SpawnCreature(name, position, maxHealth, level);
            c.GetComponent<BaseAI>().SetAlerted(true);
            return c;
        }

        // J4: the plugin's HP numbers in two modes, the star count past two stars, and the plate
        // of a creature hidden the moment its health reaches 0.
        [Fact]
        public void ShowsHpNumbersStarCountAndHidesOnDeath()
        {
            World.LoadPlugin();
            World.StartGame();
            Character boar = SpawnAlerted("Boar", new Vector3(0f, 0f, 4f), 120f, 5);
            boar.SetHealth(57.3f);
            World.Step(2);
            Assert.Contains(World.DescribeHud(), l => l.StartsWith("BaseHud(Clone)/HealthValue text=\"58\""));

            World.Plugin.Config.Bind("02 - Nameplates", "Creature HP numbers", "", (ConfigDescription)null).Value = "Current HP/Max HP";
            World.Step();
            var hud = World.DescribeHud();
            Assert.Contains(hud, l => l.StartsWith("BaseHud(Clone)/HealthValue text=\"58/120\""));
            Assert.Contains(hud, l => l.StartsWith("BaseHud(Clone)/level_3/WireLevelNumber text=\"4\""));
            Assert.Contains(hud, l => l.StartsWith("BaseHud(Clone)/level_3/star "));
            Assert.DoesNotContain(hud, l => l.StartsWith("BaseHud(Clone)/level_3/star (1)"));

            boar.SetHealth(0f);
            Assert.Empty(World.DescribeHud());
        }

        // The awareness colour follows the side: an alerted enemy's name is pastel red, an
        // alerted ally's pastel green, an enemy that only has a target pastel yellow.
        [Fact]
        public void AwarenessColoursAlertedEnemyAndAllyApart()
        {
            World.LoadPlugin();
            World.StartGame();
            SpawnAlerted("Boar", new Vector3(0f, 0f, 4f), 120f);
            SpawnAlerted("Wolf", new Vector3(2f, 0f, 4f), 80f).SetTamed(true);
            World.SpawnCreature("Neck", new Vector3(-2f, 0f, 4f), 50f).GetComponent<BaseAI>().SetTarget(World.LocalPlayer);
            World.Step(2);
            Assert.Equal((Color)new Color32(255, 122, 118, 255), NameColor("Boar"));
            Assert.Equal((Color)new Color32(131, 229, 167, 255), NameColor("Wolf"));
            // Aware of the player but not alerted.
            Assert.Equal((Color)new Color32(255, 229, 128, 255), NameColor("Neck"));
        }

        private Color NameColor(string name)
        {
            return World.EnemyHud.m_hudRoot.GetComponentsInChildren<TMPro.TMP_Text>(false)
                .Single(t => t.gameObject.name == "Name" && t.text == name).color;
        }
    }
}

/*
 * Checks the plugin's boss nameplate through the test world. Each test loads the plugin and starts
 * a game. It then either spawns a level-1 boss "Moder" with 500 health, 8 units ahead, or turns on
 * the debug test bar. After stepping frames it reads the plate's HealthValue and DpsValue texts,
 * their positions, the name colour or the health bar's GuiBar. Settings are changed through their
 * config entries, and at least one step follows each change before anything is read, so the plugin
 * sees the new value.
 */
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using Xunit;

namespace EnemyHudRework.Tests
{
    // J6: the boss bar's HP numbers, DPS meter and name colour, and the "Test boss bar".
    public class BossBarTests : TestWorld
    {
        [Fact]
        public void BossBarShowsHpAndDpsThatFallsToZeroAfterThreeSeconds()
        {
            World.LoadPlugin();
            World.StartGame();
            Character boss = World.SpawnCreature("Moder", new Vector3(3f, 0f, 8f), 500f, 1, true);
            World.Step(2);
            GameObject plate = Plate("Moder");
            // Two steps let the plugin build the boss plate before it is looked up. At full health
            // it reads as current/max.
            Assert.Equal("500/500", Text(plate, "HealthValue"));

            // The hits deal 100 and then 130 slash damage, 30 steps apart. Health ends at 500 −
            // 100 − 130 = 270, and the meter shows the sum of both hits, 230.
            Hit(boss, 100f);
            World.Step(30);
            Hit(boss, 130f);
            World.Step();
            Assert.Equal("270/500", Text(plate, "HealthValue"));
            Assert.Equal("230 DPS", Text(plate, "DpsValue"));
            // 151 steps after the second hit the meter still holds 230. By 191 steps both hits
            // have dropped out and it reads 0, the three-second fall the test name speaks of.
            World.Step(150);
            Assert.Equal("230 DPS", Text(plate, "DpsValue"));
            World.Step(40);
            Assert.Equal("0 DPS", Text(plate, "DpsValue"));
        }

        [Fact]
        public void DpsCountsHealthLostOutsideHitsAndFollowsItsMode()
        {
            World.LoadPlugin();
            World.StartGame();
            Character boss = World.SpawnCreature("Moder", new Vector3(3f, 0f, 8f), 500f, 1, true);
            ConfigEntry<string> dps = Setting("03 - Boss Bar", "DPS", "On + DPS");
            dps.Value = "On";
            World.Step(2);
            // Health is set directly, with no hit, yet the 120 lost (500 − 380) still reaches the
            // meter. In "On" mode the number carries no " DPS" suffix, unlike the default "On +
            // DPS" seen in the first test.
            boss.SetHealth(380f);
            World.Step();
            GameObject plate = Plate("Moder");
            Assert.Equal("120", Text(plate, "DpsValue"));
            // With "Off" the DpsValue text is expected to be gone, so Text gives null.
            dps.Value = "Off";
            World.Step();
            Assert.Null(Text(plate, "DpsValue"));
        }

        [Fact]
        public void HpNumbersTrackTheFillEndOrStayCentered()
        {
            World.LoadPlugin();
            World.StartGame();
            Character boss = World.SpawnCreature("Moder", new Vector3(3f, 0f, 8f), 500f, 1, true);
            // 150 of 500 leaves the fill at 30%. Its right end therefore lies well left of the
            // bar's centre, so the tracked and centred positions cannot match by chance.
            boss.SetHealth(150f);
            World.Step(2);
            GameObject plate = Plate("Moder");
            var health = (RectTransform)plate.transform.Find("Health");
            var fill = (RectTransform)plate.transform.Find("Health/health_fast/bar");
            var value = (RectTransform)plate.transform.Find("HealthValue");
            var dpsText = (RectTransform)plate.transform.Find("DpsValue");
            // fillEnd is the world-space x of the fill rect's right edge. Both texts must match it
            // to two decimals and sit below the bar, with DPS under HP.
            float fillEnd = fill.TransformPoint(new Vector3(fill.rect.xMax, 0f, 0f)).x;
            Assert.Equal(fillEnd, value.position.x, 2);
            Assert.Equal(fillEnd, dpsText.position.x, 2);
            Assert.True(value.position.y < health.position.y && dpsText.position.y < value.position.y);

            // Centered moves both texts to the health bar's centre x instead.
            Setting("03 - Boss Bar", "HP numbers position", EnemyHudReworkPlugin.BossHealthTextPosition.Tracked).Value = EnemyHudReworkPlugin.BossHealthTextPosition.Centered;
            World.Step();
            Assert.Equal(health.position.x, value.position.x, 2);
            Assert.Equal(health.position.x, dpsText.position.x, 2);
        }

        [Fact]
        public void NameColorIsWhiteVanillaOrPastel()
        {
            World.LoadPlugin();
            World.StartGame();
            Color vanilla = new Color(0.8f, 0.1f, 0.1f, 1f);
            // The vanilla colour is written to the boss template's Name before the boss spawns, so
            // the clone inherits it. The default White mode still paints the name white.
            World.EnemyHud.m_baseHudBoss.transform.Find("Name").GetComponent<TMP_Text>().color = vanilla;
            World.SpawnCreature("Moder", new Vector3(3f, 0f, 8f), 500f, 1, true);
            World.Step(2);
            GameObject plate = Plate("Moder");
            TMP_Text name = plate.transform.Find("Name").GetComponent<TMP_Text>();
            Assert.Equal(Color.white, name.color);

            ConfigEntry<EnemyHudReworkPlugin.BossNameColorMode> mode = Setting("03 - Boss Bar", "Name color", EnemyHudReworkPlugin.BossNameColorMode.White);
            mode.Value = EnemyHudReworkPlugin.BossNameColorMode.Vanilla;
            World.Step();
            Assert.Equal(vanilla, name.color);
            // Pastel takes whatever colour the plate's health_fast bar has.
            mode.Value = EnemyHudReworkPlugin.BossNameColorMode.Pastel;
            World.Step();
            Assert.Equal(plate.transform.Find("Health/health_fast").GetComponent<GuiBar>().GetColor(), name.color);
        }

        [Fact]
        public void TestBossBarFollowsYourHealthUntilSwitchedOff()
        {
            World.LoadPlugin();
            World.StartGame();
            ConfigEntry<bool> test = Setting("11 - Debug", "Test boss bar", false);
            // The debug bar is named "EVIL TESTER ALTER EGO" and mirrors the local player's
            // health, which starts at 100 of 100.
            test.Value = true;
            World.Step(2);
            GameObject plate = Plate("EVIL TESTER ALTER EGO");
            Assert.Equal("100/100", Text(plate, "HealthValue"));

            // 40 of 100 must read "40/100", and the health_fast bar's smooth value must already be
            // 0.4 one step later.
            World.LocalPlayer.SetHealth(40f);
            World.Step();
            Assert.Equal("40/100", Text(plate, "HealthValue"));
            Assert.Equal(0.4f, plate.transform.Find("Health/health_fast").GetComponent<GuiBar>().GetSmoothValue(), 3);

            // Turning the setting off removes the plate, so Plate finds none.
            test.Value = false;
            World.Step();
            Assert.Null(Plate("EVIL TESTER ALTER EGO"));
        }

        /// <summary>
        /// No attacker is set, so these tests only show that any hit counts toward HP and DPS.
        /// </summary>
        private static void Hit(Character target, float slash)
        {
            var hit = new HitData();
            hit.m_damage.m_slash = slash;
            target.Damage(hit);
        }
    }
}

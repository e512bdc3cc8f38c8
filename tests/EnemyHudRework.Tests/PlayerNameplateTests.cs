/*
 * Tests the plugin's handling of player nameplates. Another player's plate shows current/max HP
 * and fades when the crosshair is off it. Turning fading off removes its CanvasGroup. HP numbers
 * depend on the double size bars setting. The local player's own plate appears over the head only
 * while the debug setting is on and the player is not crouching. Each test loads the plugin,
 * starts the game and steps the world before asserting, so the HUD has had frames to update.
 */
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using Xunit;

namespace EnemyHudRework.Tests
{
    // J5: other players' nameplates (HP numbers, fade unless aimed at) and "See your own nameplate".
    public class PlayerNameplateTests : TestWorld
    {
        [Fact]
        public void OtherPlayersPlateShowsHpAndFadesUnlessAimedAt()
        {
            World.LoadPlugin();
            World.StartGame();
            // Its collider's centre (0, 1.6, 4) is on the crosshair ray from the camera at (0, 1.6, -4).
            Player ally = World.SpawnPlayer("Ally", new Vector3(0f, 0.6f, 4f));
            ally.SetMaxHealth(80f);
            ally.SetHealth(57.3f);
            World.Step(3);
            GameObject plate = Plate("Ally");
            // 57.3 of 80 shows as 58, so the current HP is rounded up before it is displayed.
            Assert.Equal("58/80", Text(plate, "HealthValue"));
            Assert.Equal(1f, plate.GetComponent<CanvasGroup>().alpha);

            // At x = 2 the collider is off the crosshair ray, so the plate should fade to the
            // faded alpha of 0.1, compared to three decimals.
            ally.transform.position = new Vector3(2f, 0f, 4f);
            World.Step(2);
            Assert.Equal(0.1f, plate.GetComponent<CanvasGroup>().alpha, 3);

            Setting("05 - Visibility", "Fade player nameplates unless hovered", true).Value = false;
            World.Step();
            // With fading off, the CanvasGroup itself is removed instead of being set back to
            // alpha 1.
            Assert.Null(plate.GetComponent<CanvasGroup>());
        }

        [Fact]
        public void PlayerHpNumbersShowOnlyWithDoubleSizeBars()
        {
            World.LoadPlugin();
            World.StartGame();
            World.SpawnPlayer("Ally", new Vector3(1f, 0f, 4f));
            Setting("02 - Nameplates", "Double size player bars", true).Value = false;
            World.Step(2);
            Assert.DoesNotContain(World.DescribeHud(), line => line.Contains("HealthValue"));
        }

        [Fact]
        public void SeeYourOwnNameplateShowsItOverYourHeadUntilOffOrCrouching()
        {
            World.LoadPlugin();
            World.StartGame();
            World.LocalPlayer.SetHealth(64f);
            World.Step(2);
            // By default the local player, named "Tester" in the test world, has no plate of its
            // own.
            Assert.Null(Plate("Tester"));

            ConfigEntry<bool> own = Setting("11 - Debug", "See your own nameplate", false);
            own.Value = true;
            World.Step(2);
            GameObject plate = Plate("Tester");
            Assert.Equal("64/100", Text(plate, "HealthValue"));
            Vector3 overHead = World.Camera.WorldToScreenPoint(World.LocalPlayer.GetHeadPoint() + Vector3.up * 0.3f);
            // Only the screen y is compared, to two decimals, against the point 0.3 units above
            // the head.
            Assert.Equal(overHead.y, plate.transform.position.y, 2);

            World.LocalPlayer.SetCrouch(true);
            World.Step(2);
            // Crouching hides the plate, and standing again brings it back while the setting stays
            // on.
            Assert.Null(Plate("Tester"));
            World.LocalPlayer.SetCrouch(false);
            World.Step(2);
            Assert.NotNull(Plate("Tester"));
            own.Value = false;
            World.Step(2);
            Assert.Null(Plate("Tester"));
        }
    }
}

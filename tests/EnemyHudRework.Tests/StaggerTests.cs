using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EnemyHudRework.Tests
{
    public class StaggerTests : TestWorld
    {
        private const string Row = "BaseHud(Clone)/Stagger";

        // 100 HP, staggers at 50 stagger damage (which drains in 5 s) and plays a 1.2 s stagger clip.
        private Character SpawnStaggerable()
        {
            Character c = World.SpawnCreature("Greydwarf", new Vector3(0f, 0f, 4f), 100f);
            c.m_staggerDamageFactor = 0.5f;
            var controller = new RuntimeAnimatorController();
            controller.AddState("idle", 1f, true);
            controller.AddState("stagger", 1.2f, false, "stagger", "idle");
            c.gameObject.AddComponent<Animator>().runtimeAnimatorController = controller;
            return c;
        }

        private void Hit(Character target, float slash)
        {
            var hit = new HitData();
            hit.m_damage.m_slash = slash;
            hit.SetAttacker(World.LocalPlayer);
            target.Damage(hit);
        }

        private bool Shown(string path)
        {
            return World.DescribeHud().Any(l => l == path || l.StartsWith(path + " "));
        }

        private Transform Find(string path)
        {
            return World.EnemyHud.m_hudRoot.transform.Find(path);
        }

        private float Fill()
        {
            return Find(Row + "/health_fast").GetComponent<GuiBar>().GetSmoothValue();
        }

        [Fact]
        public void StaggerBarFillsFlashesShowsRecoveryAndHides()
        {
            World.LoadPlugin();
            World.StartGame();
            Character c = SpawnStaggerable();
            World.Step(2);
            Assert.False(Shown(Row));

            // 20 of 50 stagger: the orange bar shows the share left after half a second of draining.
            Hit(c, 20f);
            FrameLoop.Run(0.5f);
            Assert.True(Shown(Row));
            Assert.Equal(0.3f, c.GetStaggerPercentage(), 0.01f);
            Assert.Equal(c.GetStaggerPercentage(), Fill(), 0.02f);
            // "Stagger bar gap" sets how far below the health bar it sits.
            float y = ((RectTransform)Find(Row)).anchoredPosition.y;
            World.Plugin.Config.Bind("09 - Fine Tuning", "Stagger bar gap", 8f, (BepInEx.Configuration.ConfigDescription)null).Value = 16f;
            World.Step();
            Assert.Equal(y - 8f, ((RectTransform)Find(Row)).anchoredPosition.y, 0.01f);

            // Drained to 0 after 1.5 s more; the bar lingers one second, then hides.
            FrameLoop.Run(1.6f);
            Assert.Equal(0f, c.GetStaggerPercentage());
            Assert.True(Shown(Row));
            FrameLoop.Run(1f);
            Assert.False(Shown(Row));

            // A hit past the threshold staggers: the bar shows full, its frame flashes white and
            // the yellow recovery layer recedes over the 1.2 s stagger clip.
            Hit(c, 60f);
            World.Step(2);
            Assert.True(c.IsStaggering());
            Assert.True(Shown(Row));
            Assert.True(Find(Row + "/darken").GetComponent<Image>().color.r > 0.8f);
            Image overlay = Find(Row + "/health_fast/WireStaggerRecovery").GetComponent<Image>();
            Assert.True(overlay.gameObject.activeSelf);
            Assert.True(overlay.fillAmount > 0.95f);
            FrameLoop.Run(0.6f);
            Assert.Equal(0.5f, overlay.fillAmount, 0.05f);
            Assert.Equal(1f, Fill(), 0.01f);
            Assert.Equal(0f, Find(Row + "/darken").GetComponent<Image>().color.r, 0.01f);

            // The stagger ends with the clip: the overlay goes, and the bar (at 0 for over a
            // second by then) hides with it.
            FrameLoop.Run(0.65f);
            Assert.False(c.IsStaggering());
            Assert.False(overlay.gameObject.activeSelf);
            Assert.False(Shown(Row));
        }

        [Fact]
        public void OwnerWritesStaggerToZdoAndOtherPeersBarFollowsIt()
        {
            World.LoadPlugin();
            World.StartGame();
            Character c = SpawnStaggerable();
            ZNet.instance.GetPeers().Add(new ZNetPeer(2L));
            World.Step(2);
            ZDO zdo = c.GetComponent<ZNetView>().GetZDO();

            Hit(c, 20f);
            World.Step();
            Assert.Equal(c.GetStaggerPercentage(), zdo.GetFloat("EnemyHudRework_Stagger"), 0.02f);

            // Another peer runs the creature now: this peer's bar shows the owner's value, not its own.
            zdo.SetOwner(2L);
            zdo.Set("EnemyHudRework_Stagger", 0.9f);
            FrameLoop.Run(0.5f);
            Assert.True(c.GetStaggerPercentage() < 0.4f);
            Assert.Equal(0.9f, Fill(), 0.01f);
        }
    }
}

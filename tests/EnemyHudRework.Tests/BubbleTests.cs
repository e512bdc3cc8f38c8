using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace EnemyHudRework.Tests
{
    // J8: shield bubble bars on nameplates and beside the local player's own health bar.
    public class BubbleTests : TestWorld
    {
        private static readonly int BubbleMaxKey = "wire.enemyhud.bubble.max".GetStableHashCode();
        private static readonly int BubbleDamageKey = "wire.enemyhud.bubble.dmg".GetStableHashCode();

        [Fact]
        public void ShieldedCreatureShowsBubbleBarThatFlashesAndGoesOnPop()
        {
            World.LoadPlugin();
            // HP numbers beside the name (not inside a double-size bar), so both should rise.
            World.Plugin.Config.Bind("02 - Nameplates", "Double size creature bars", true, (ConfigDescription)null).Value = false;
            World.StartGame();
            Character boar = World.SpawnCreature("Boar", new Vector3(0f, 0f, 4f), 120f);
            World.Step(3);
            Assert.Null(Find("WireBubble"));
            float nameY = Rect("Name").anchoredPosition.y, hpY = Rect("HealthValue").anchoredPosition.y;

            boar.GetSEMan().AddStatusEffect(new SE_Shield { name = "Shield", m_ttl = 60f, m_absorbDamage = 100f });
            Hit(boar, 40f);
            World.Step(3);
            // The bubble took the hit: health is untouched, the bubble bar shows 0.6 in the foe colour.
            Assert.Contains(World.DescribeHud(), l => l.StartsWith("BaseHud(Clone)/HealthValue text=\"120\""));
            Assert.Contains("BaseHud(Clone)/WireBubble/health_fast fill=0.6", World.DescribeHud());
            AssertColor(new Color(0.376f, 0.66f, 0.897f, 1f), Find("WireBubble/health_fast/bar"));
            float lift = Rect("WireBubble").anchoredPosition.y - Rect("Health").anchoredPosition.y;
            Assert.True(lift > 0f);
            Assert.Equal(nameY + lift, Rect("Name").anchoredPosition.y, 3);
            Assert.Equal(hpY + lift, Rect("HealthValue").anchoredPosition.y, 3);
            // The owner shares it through the ZDO.
            ZDO zdo = boar.GetComponent<ZNetView>().GetZDO();
            Assert.Equal(100f, zdo.GetFloat(BubbleMaxKey));
            Assert.Equal(40f, zdo.GetFloat(BubbleDamageKey));

            // 70 more pops it: the frame flashes white, then the bar goes and the name comes back down.
            Hit(boar, 70f);
            World.Step(1);
            Assert.Contains("BaseHud(Clone)/WireBubble/health_fast fill=0", World.DescribeHud());
            Assert.Contains("BaseHud(Clone)/WireBubble/darken color=(1, 1, 1, 1)", World.DescribeHud());
            World.Step(90);
            Assert.Null(Find("WireBubble"));
            Assert.Equal(nameY, Rect("Name").anchoredPosition.y, 3);
            Assert.Equal(hpY, Rect("HealthValue").anchoredPosition.y, 3);
        }

        [Fact]
        public void LocalPlayersBubbleFadesInBesideHealthBarAndOutAfterPop()
        {
            World.LoadPlugin();
            World.StartGame();
            World.Step(2);
            Transform bar = World.Hud.m_healthPanel.Find("HealthBubble");
            CanvasGroup group = bar.gameObject.GetComponent<CanvasGroup>();
            GuiBar fill = bar.Find("eitr_fast").gameObject.GetComponent<GuiBar>();
            float gpX = World.Hud.m_gpRoot.anchoredPosition.x;
            Assert.False(bar.gameObject.activeSelf);

            World.LocalPlayer.GetSEMan().AddStatusEffect(new SE_Shield { name = "Shield", m_ttl = 60f, m_absorbDamage = 100f });
            World.Step(3);
            Assert.True(bar.gameObject.activeSelf);
            Assert.InRange(group.alpha, 0.01f, 0.99f); // fading in
            World.Step(20);
            Assert.Equal(1f, group.alpha);
            Assert.True(World.Hud.m_gpRoot.anchoredPosition.x > gpX); // the forsaken power makes room
            Hit(World.LocalPlayer, 40f);
            World.Step(1);
            Assert.Equal(0.6f, fill.GetSmoothValue(), 3);

            // Popped: it stays for the pop flash, then fades out and the forsaken power moves back.
            Hit(World.LocalPlayer, 70f);
            World.Step(30);
            Assert.True(bar.gameObject.activeSelf);
            World.Step(60);
            Assert.False(bar.gameObject.activeSelf);
            Assert.Equal(0f, group.alpha);
            Assert.Equal(gpX, World.Hud.m_gpRoot.anchoredPosition.x);
        }

        [Fact]
        public void BubbleComesFromTheOwnersZdoAndStaysLocalWithSyncOff()
        {
            World.LoadPlugin();
            World.StartGame();
            // Another peer runs this player and has written its bubble into the ZDO.
            Player ally = World.SpawnPlayer("Ally", new Vector3(0f, 0f, 4f));
            ZDO allyZdo = ally.GetComponent<ZNetView>().GetZDO();
            allyZdo.SetOwner(2L);
            allyZdo.Set(BubbleMaxKey, 100f);
            allyZdo.Set(BubbleDamageKey, 25f);
            World.Step(3);
            Assert.Contains("BaseHudPlayer(Clone)/WireBubble/health_fast fill=0.75", World.DescribeHud());
            AssertColor(new Color(1f, 0.294f, 0.939f, 1f), FindUnder("BaseHudPlayer(Clone)/WireBubble/health_fast/bar"));

            // Sync info off: this peer's creature shows its bubble, but the ZDO carries nothing.
            World.Plugin.Config.Bind("10 - Multiplayer", "Sync info", true, (ConfigDescription)null).Value = false;
            Character boar = World.SpawnCreature("Boar", new Vector3(2f, 0f, 4f), 120f);
            World.Step(2);
            boar.GetSEMan().AddStatusEffect(new SE_Shield { name = "Shield", m_ttl = 60f, m_absorbDamage = 100f });
            Hit(boar, 40f);
            World.Step(3);
            Assert.Contains("BaseHud(Clone)/WireBubble/health_fast fill=0.6", World.DescribeHud());
            ZDO zdo = boar.GetComponent<ZNetView>().GetZDO();
            Assert.Equal(-1f, zdo.GetFloat(BubbleMaxKey, -1f));
            Assert.Equal(-1f, zdo.GetFloat(BubbleDamageKey, -1f));
        }

        private static void Hit(Character target, float slash)
        {
            var hit = new HitData();
            hit.m_damage.m_slash = slash;
            target.Damage(hit);
        }

        // An active object under the creature's nameplate, or null.
        private GameObject Find(string path)
        {
            return FindUnder("BaseHud(Clone)/" + path);
        }

        private GameObject FindUnder(string path)
        {
            Transform t = World.EnemyHud.m_hudRoot.transform.Find(path);
            return t != null && t.gameObject.activeInHierarchy ? t.gameObject : null;
        }

        private RectTransform Rect(string path)
        {
            return (RectTransform)Find(path).transform;
        }

        private static void AssertColor(Color expected, GameObject go)
        {
            Color c = go.GetComponent<UnityEngine.UI.Graphic>().color;
            Assert.Equal(expected.r, c.r, 2);
            Assert.Equal(expected.g, c.g, 2);
            Assert.Equal(expected.b, c.b, 2);
            Assert.Equal(expected.a, c.a, 2);
        }
    }
}

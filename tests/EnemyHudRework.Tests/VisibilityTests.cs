using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EnemyHudRework.Tests
{
    public class VisibilityTests : TestWorld
    {
        private static readonly Color Black = new Color(0f, 0f, 0f, 1f);
        private static readonly Color White = new Color(1f, 1f, 1f, 1f);

        private void Hit(Character target, float slash, float backstabBonus = 1f)
        {
            var hit = new HitData { m_backstabBonus = backstabBonus };
            hit.m_damage.m_slash = slash;
            hit.SetAttacker(World.LocalPlayer);
            target.Damage(hit);
        }

        private bool Shown(string name) => Plate(name) != null;

        private Color Frame(string name) => Plate(name).transform.Find("Health/darken").GetComponent<Image>().color;

        // J12: a creature past the game's 10 m shows its plate for 3 s after the player hits it;
        // a plate whose creature stands just past the screen's right edge is kept inside it.
        [Fact]
        public void RevealsHitFarCreatureForThreeSecondsAndKeepsPlatesOnScreen()
        {
            World.LoadPlugin();
            World.StartGame();
            Character troll = World.SpawnCreature("Troll", new Vector3(6f, 0f, 20f), 120f);
            Character boar = World.SpawnCreature("Boar", new Vector3(8.6f, 0f, 4f), 120f);
            World.Step(2);
            Assert.False(Shown("Troll"));
            Assert.True(World.Camera.WorldToScreenPoint(boar.GetTopPoint()).x > Screen.width);
            Assert.True(Shown("Boar"));
            Assert.InRange(Plate("Boar").transform.position.x, 0f, Screen.width - 8f);

            Hit(troll, 30f);
            World.Step();
            Assert.True(Shown("Troll"));
            FrameLoop.Run(2.8f);
            Assert.True(Shown("Troll"));
            FrameLoop.Run(0.3f);
            Assert.False(Shown("Troll"));

            // A parry of the troll's attack reveals it for 3 s too.
            var shield = new ItemDrop.ItemData();
            shield.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Shield;
            shield.m_shared.m_timedBlockBonus = 2f;
            World.LocalPlayer.GetInventory().AddItem(shield);
            World.LocalPlayer.EquipItem(shield);
            World.LocalPlayer.SetBlocking(true);
            var attack = new HitData();
            attack.m_damage.m_blunt = 10f;
            attack.SetAttacker(troll);
            World.LocalPlayer.Damage(attack);
            World.Step();
            Assert.True(Shown("Troll"));
            FrameLoop.Run(3.1f);
            Assert.False(Shown("Troll"));
        }

        // "Show far creatures you look at": a creature looked at 30 m away shows its plate, which
        // stays for the hover delay after looking away.
        [Fact]
        public void FarCreatureLookedAtStaysForHoverDelay()
        {
            World.LoadPlugin();
            World.StartGame();
            Setting("09 - Fine Tuning", "Hover delay", 1f).Value = 1f;
            // In the middle of the view, at the crosshair's height.
            Character troll = World.SpawnCreature("Troll", new Vector3(0f, 0.6f, 30f), 120f);
            World.Step(2);
            Assert.Same(troll, World.LocalPlayer.GetHoverCreature());
            Assert.True(Shown("Troll"));

            troll.transform.position = new Vector3(5f, 0.6f, 30f);
            FrameLoop.Run(0.8f);
            Assert.Null(World.LocalPlayer.GetHoverCreature());
            Assert.True(Shown("Troll"));
            FrameLoop.Run(0.3f);
            Assert.False(Shown("Troll"));
        }

        // The hover settings follow the creature looked at: only it shows its HP numbers and
        // damage icons, and the other plate fades to 10 %.
        [Fact]
        public void HoverSettingsFollowTheCreatureLookedAt()
        {
            World.LoadPlugin();
            Setting("05 - Visibility", "Creature HP numbers only on hover", true).Value = true;
            Setting("05 - Visibility", "Damage icons only on hover", true).Value = true;
            Setting("05 - Visibility", "Fade creature nameplates unless hovered", true).Value = true;
            World.StartGame();
            Character boar = World.SpawnCreature("Boar", new Vector3(0f, 0.6f, 4f), 120f);
            Character neck = World.SpawnCreature("Neck", new Vector3(2f, 0f, 4f), 50f);
            boar.m_damageModifiers.m_fire = neck.m_damageModifiers.m_fire = HitData.DamageModifier.Weak;
            World.Step(3);
            Assert.Same(boar, World.LocalPlayer.GetHoverCreature());
            List<string> hud = World.DescribeHud();
            Assert.Equal(new[] { "BaseHud(Clone)/HealthValue text=\"120\"" },
                hud.Where(l => l.Contains("/HealthValue")).Select(l => l.Substring(0, l.IndexOf(" color"))));
            Assert.Single(hud, l => l.EndsWith("/Damage_fire/Fill color=(1, 0.55, 0.16, 1)"));
            Assert.Equal(1f, Plate("Boar").GetComponent<CanvasGroup>().alpha);
            Assert.Equal(0.1f, Plate("Neck").GetComponent<CanvasGroup>().alpha, 3);

            // The faded plate's lagging trail (right of the current 40 %) is clipped.
            neck.SetHealth(20f);
            World.Step();
            RectMask2D trail = Plate("Neck").transform.Find("Health/health_slow").GetComponent<RectMask2D>();
            Assert.Equal(0f, trail.padding.x);
            Assert.Equal(trail.rectTransform.rect.width * 0.6f, trail.padding.z, 3);
        }

        // J13: a backstab makes the frame of the creature's health bar flash white (through the
        // plugin's RPC, as "Sync info" is on) and fade back; a killing backstab leaves it alone.
        [Fact]
        public void BackstabFlashesFrameButKillingBackstabDoesNot()
        {
            World.LoadPlugin();
            World.StartGame();
            World.SpawnCreature("Boar", new Vector3(0f, 0f, 4f), 120f);
            Character neck = World.SpawnCreature("Neck", new Vector3(2f, 0f, 4f), 20f);
            World.Step(2);
            Character boar = Character.GetAllCharacters().Single(c => c.m_name == "Boar");
            Assert.Equal(Black, Frame("Boar"));

            Hit(boar, 10f, 3f);
            World.Step();
            Assert.Equal("90", Plate("Boar").transform.Find("HealthValue").GetComponent<TMPro.TMP_Text>().text);
            Assert.Equal(White, Frame("Boar"));
            FrameLoop.Run(1f);
            Assert.Equal(Black, Frame("Boar"));

            Image neckFrame = Plate("Neck").transform.Find("Health/darken").GetComponent<Image>();
            Hit(neck, 10f, 3f);
            World.Step();
            Assert.Equal(Black, neckFrame.color);
            Assert.False(Shown("Neck"));
        }

        // A hit on a creature already staggering flashes the frame too.
        [Fact]
        public void HitOnStaggeringCreatureFlashesFrame()
        {
            World.LoadPlugin();
            World.StartGame();
            Character boar = World.SpawnCreature("Boar", new Vector3(0f, 0f, 4f), 120f);
            boar.GetComponent<BaseAI>().SetAlerted(true);
            var controller = new RuntimeAnimatorController();
            controller.AddState("idle", 1f, true);
            controller.AddState("stagger", 2f, false, "stagger", "idle");
            boar.gameObject.AddComponent<Animator>().runtimeAnimatorController = controller;
            boar.m_staggerDamageFactor = 0.1f;
            World.Step(2);
            Hit(boar, 15f);
            World.Step();
            Assert.True(boar.IsStaggering());
            Assert.Equal(Black, Frame("Boar"));

            Hit(boar, 10f);
            World.Step();
            Assert.Equal(White, Frame("Boar"));
        }
    }
}

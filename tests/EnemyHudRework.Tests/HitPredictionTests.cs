using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace EnemyHudRework.Tests
{
    public class HitPredictionTests : TestWorld
    {
        private const string Section = "07 - Hit Predictions";

        // Predictions on; a 100 HP troll weak to slash (x1.5) that staggers at 50, in the crosshair.
        private Character StartLookingAtTroll()
        {
            World.LoadPlugin();
            World.Plugin.Config.Bind(Section, "Hit predictions", false, (ConfigDescription)null).Value = true;
            World.StartGame();
            Character troll = World.SpawnCreature("Troll", new Vector3(0f, 0.6f, 4f), 100f);
            troll.m_staggerDamageFactor = 0.5f;
            troll.m_damageModifiers.m_slash = HitData.DamageModifier.Weak;
            World.LocalPlayer.GetSkills().SetSkillLevel(Skills.SkillType.Swords, 50f);
            World.Step(2);
            Assert.Same(troll, World.LocalPlayer.GetHoverCreature());
            return troll;
        }

        // 20 slash; at Swords 50 a hit rolls 0.55 to 0.85 of it, typically 0.7.
        private void EquipSword()
        {
            var sword = new ItemDrop.ItemData();
            sword.m_shared.m_name = "Sword";
            sword.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            sword.m_shared.m_damages.m_slash = 20f;
            sword.m_shared.m_skillType = Skills.SkillType.Swords;
            World.LocalPlayer.GetInventory().AddItem(sword);
            World.LocalPlayer.EquipItem(sword);
            World.Step(2);
        }

        private RectTransform Overlay(string path)
        {
            var t = World.EnemyHud.m_hudRoot.transform.Find("BaseHud(Clone)/" + path) as RectTransform;
            return t != null && t.gameObject.activeSelf ? t : null;
        }

        // The health a hit lands on the troll, through the player's own attack.
        private float Attack(Character troll)
        {
            float before = troll.GetHealth();
            Assert.True(World.LocalPlayer.StartAttack(troll, false));
            World.Step(2);
            return before - troll.GetHealth();
        }

        [Fact]
        public void LookedAtEnemyShowsWhatTheNextHitTakes()
        {
            Character troll = StartLookingAtTroll();
            Assert.Null(Overlay("Health/health_fast/WireHitPrediction")); // bare hands: nothing

            // 20 x 0.7 x 1.5 = 21 of 100 HP, and 21 of 50 stagger.
            EquipSword();
            RectTransform health = Overlay("Health/health_fast/WireHitPrediction");
            Assert.NotNull(health);
            Assert.Equal(0.79f, health.anchorMin.x, 0.001f);
            Assert.Equal(1f, health.anchorMax.x, 0.001f);
            RectTransform stagger = Overlay("Stagger/health_fast/WireStaggerPrediction");
            Assert.NotNull(stagger);
            Assert.Equal(0f, stagger.anchorMin.x, 0.001f);
            Assert.Equal(0.42f, stagger.anchorMax.x, 0.001f);

            // The hit then deals the predicted share, give or take half the roll's range (0.15 x 30).
            float dealt = Attack(troll);
            Assert.InRange(dealt, 21f - 4.5f, 21f + 4.5f);
            // And the next prediction starts from the health left.
            float now = troll.GetHealth() / 100f;
            Assert.Equal(now - 0.21f, health.anchorMin.x, 0.001f);
            Assert.Equal(now, health.anchorMax.x, 0.001f);
        }

        [Fact]
        public void WeakestPossibleHitPredictsTheBottomOfTheRoll()
        {
            Character troll = StartLookingAtTroll();
            World.Plugin.Config.Bind(Section, "Damage roll", "Typical hit", (ConfigDescription)null).Value = "Weakest possible hit";
            EquipSword();
            for (int i = 0; i < 3; i++)
            {
                // 20 x 0.55 x 1.5 = 16.5: no hit deals less.
                RectTransform health = Overlay("Health/health_fast/WireHitPrediction");
                Assert.Equal(0.165f, health.anchorMax.x - health.anchorMin.x, 0.001f);
                Assert.True(Attack(troll) >= 16.5f - 0.001f);
                World.Step(60);
            }
        }
    }
}

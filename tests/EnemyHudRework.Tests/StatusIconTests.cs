using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EnemyHudRework.Tests
{
    // J11: status effect icons left of a nameplate's health bar, other effects right of it.
    public class StatusIconTests : TestWorld
    {
        // One sprite per effect name for the whole run: the game's icons don't change between worlds.
        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();

        [Fact]
        public void BurningAndWetCreatureShowsIconsLeftAndRightUntilTheyStop()
        {
            World.LoadPlugin();
            World.StartGame();
            StatusEffect burning = Effect("Burning", 5f), wet = Effect("Wet", 0f), rested = Effect("Rested", 0f);
            Character boar = World.SpawnCreature("Boar", new Vector3(0f, 0f, 4f), 120f);
            World.Step(3);
            SEMan man = boar.GetSEMan();
            man.AddStatusEffect(burning);
            man.AddStatusEffect(wet);
            man.AddStatusEffect(rested);
            World.Step(2);

            var bar = (RectTransform)Nameplate("BaseHud(Clone)").Find("Health");
            float left = bar.TransformPoint(new Vector3(bar.rect.xMin, 0f, 0f)).x;
            float right = bar.TransformPoint(new Vector3(bar.rect.xMax, 0f, 0f)).x;
            // Burning: one icon left of the bar in the fire shape's colour.
            Image[] status = Shown("BaseHud(Clone)", "WireStatusEffects", "Status");
            Assert.Single(status);
            Assert.True(status[0].rectTransform.position.x < left);
            Color fire = World.Plugin.Config.Bind("08 - Icon Shapes and Colors", "Fire color", Color.white, (ConfigDescription)null).Value;
            Assert.Equal(fire, status[0].transform.Find("Fill").gameObject.GetComponent<Image>().color);
            // Wet (but not rested, which doesn't change the creature): one icon right of the bar.
            Image[] other = Shown("BaseHud(Clone)", "WireOtherEffects", "Effect");
            Assert.Single(other);
            Assert.NotNull(other[0].sprite);
            Assert.True(other[0].rectTransform.position.x > right);

            World.Step(5 * 60); // burning runs out
            Assert.Empty(Shown("BaseHud(Clone)", "WireStatusEffects", "Status"));
            Assert.Single(Shown("BaseHud(Clone)", "WireOtherEffects", "Effect"));
            man.RemoveStatusEffect(wet.NameHash());
            World.Step(2);
            Assert.Empty(Shown("BaseHud(Clone)", "WireOtherEffects", "Effect"));
        }

        [Fact]
        public void PlayerEffectGroupsCycleEveryHalfSecond()
        {
            World.LoadPlugin();
            World.StartGame();
            Player ally = World.SpawnPlayer("Ally", new Vector3(0f, 0f, 4f));
            World.Step(2);
            SEMan man = ally.GetSEMan();
            // Added out of order: the plate shows power, potion buff, potion cooldown.
            man.AddStatusEffect(Effect("Potion_J11Cooldown", 0f, true));
            man.AddStatusEffect(Effect("Potion_J11Lightfoot", 0f));
            man.AddStatusEffect(Effect("GP_J11Eikthyr", 0f));
            man.AddStatusEffect(Effect("Potion_J11Ratatosk", 0f));
            World.Step(1);
            Assert.Equal(new[] { "GP_J11Eikthyr", "Potion_J11Lightfoot", "Potion_J11Cooldown" }, PlayerEffects());

            // The two potion buffs take turns in their slot every 0.5 s; the others stay.
            World.Step(20);
            Assert.Equal(new[] { "GP_J11Eikthyr", "Potion_J11Lightfoot", "Potion_J11Cooldown" }, PlayerEffects());
            World.Step(15);
            Assert.Equal(new[] { "GP_J11Eikthyr", "Potion_J11Ratatosk", "Potion_J11Cooldown" }, PlayerEffects());
            World.Step(30);
            Assert.Equal(new[] { "GP_J11Eikthyr", "Potion_J11Lightfoot", "Potion_J11Cooldown" }, PlayerEffects());
        }

        // An effect the game knows (in ObjectDB, where the plugin finds its icon).
        private static StatusEffect Effect(string name, float ttl, bool cooldown = false)
        {
            if (!Icons.TryGetValue(name, out Sprite icon))
            {
                icon = Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false), new Rect(0f, 0f, 32f, 32f),
                    new Vector2(0.5f, 0.5f), 100f);
                icon.name = name;
                Icons[name] = icon;
            }
            var se = new StatusEffect { name = name, m_name = name, m_ttl = ttl, m_icon = icon, m_cooldownIcon = cooldown };
            ObjectDB.instance.m_StatusEffects.Add(se);
            return se;
        }

        private Transform Nameplate(string name)
        {
            return World.EnemyHud.m_hudRoot.transform.Find(name);
        }

        // The active icons named icon under a nameplate's row, left to right.
        private Image[] Shown(string plate, string row, string icon)
        {
            Transform root = Nameplate(plate).Find(row);
            if (root == null || !root.gameObject.activeInHierarchy)
                return new Image[0];
            return root.gameObject.GetComponentsInChildren<Image>(false)
                .Where(i => i.name == icon && i.gameObject.activeInHierarchy)
                .OrderBy(i => i.rectTransform.position.x).ToArray();
        }

        private string[] PlayerEffects()
        {
            return Shown("BaseHudPlayer(Clone)", "WireOtherEffects", "Effect").Select(i => i.sprite.name).ToArray();
        }
    }
}

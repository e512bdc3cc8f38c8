/*
 * Checks the plugin's damage-type icons on nameplates and how they react to hits, through the test
 * world. Each test spawns a creature or player with chosen damage modifiers, steps frames and
 * finds the plate by its Name text. It then reads the icons kept under the plate's
 * WireWeaknessIcons child, one Damage_<kind> slot each with a Fill image inside. Settings change
 * in two ways: Entry rebinds a typed key to reach the plugin's own entry, and Set finds an enum
 * setting by reflection and writes its text form. A step follows each change before anything is
 * checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EnemyHudRework.Tests
{
    // J9 damage-type icons and J10 hit response.
    public class DamageIconTests : TestWorld
    {
        /// <summary>
        /// These are config section names. Entry and Set look entries up by these exact strings, so
        /// they must match what the plugin binds.
        /// </summary>
        private const string Icons = "06 - Damage Icons";
        private const string Tuning = "09 - Fine Tuning";
        private const string Colors = "08 - Icon Shapes and Colors";

        [Fact]
        public void CreatureShowsWeaknessResistanceAndImmunityIconsAtTheEndOfItsStarRow()
        {
            // The troll is level 2, 4 units ahead, so its plate has the level_2 star row that the
            // icons share.
            StartWithTroll(new Vector3(0f, 0f, 4f), false);
            World.Step(2);
            Transform hud = Nameplate("Troll");

            // Right to left from the bar's end: weaknesses, then resistances, then immunities.
            List<RectTransform> icons = Shown(hud);
            // pierce and fire are the two weaknesses, slash the resistance and poison the
            // immunity. spirit, also an immunity, is left out under the default immunity filter.
            Assert.Equal(new[] { "pierce", "fire", "slash", "poison" }, icons.Select(Kind));
            RectTransform health = (RectTransform)hud.Find("Health");
            // The first icon's right edge must meet the health bar's right end in world x. The
            // edge is taken as the icon's centre plus half its width, which assumes a centred
            // pivot.
            Assert.Equal(health.TransformPoint(new Vector3(health.rect.xMax, 0f, 0f)).x, icons[0].position.x + icons[0].sizeDelta.x * 0.5f, 2);
            Assert.Equal(hud.Find("level_2/star").position.y, icons[0].position.y, 2);
            Assert.Equal(Entry<Color>(Colors, "Fire color").Value, Fill(icons[1]));
            Assert.Equal(Entry<Color>(Colors, "Pierce color").Value, Fill(icons[0]));
            Color resist = Entry<Color>(Colors, "Resistance color").Value;
            Assert.Equal(resist, Fill(icons[2]));
            // Immunities use the resistance colour with a lower red channel and the same alpha.
            Color immune = Fill(icons[3]);
            Assert.True(immune.r < resist.r && immune.a == resist.a);

            // All adds spirit, and Notable goes back to the default set.
            Set(Icons, "Immunities", "All");
            World.Step(1);
            Assert.Equal(new[] { "pierce", "fire", "slash", "poison", "spirit" }, Shown(hud).Select(Kind));
            Set(Icons, "Immunities", "Notable");
            // The nameplate-icon filter covers only weaknesses and resistances. poison, an
            // immunity, stays under WeaknessesOnly, ResistancesOnly and even Off.
            Set(Icons, "Nameplate icons", "WeaknessesOnly");
            World.Step(1);
            Assert.Equal(new[] { "pierce", "fire", "poison" }, Shown(hud).Select(Kind));
            Set(Icons, "Nameplate icons", "ResistancesOnly");
            World.Step(1);
            Assert.Equal(new[] { "slash", "poison" }, Shown(hud).Select(Kind));
            Set(Icons, "Nameplate icons", "Off");
            World.Step(1);
            Assert.Equal(new[] { "poison" }, Shown(hud).Select(Kind));
            // Both restores the default before the layout checks.
            Set(Icons, "Nameplate icons", "Both");

            // Two per row at 1.5 times star size: slash and poison wrap to a second row.
            Entry<int>(Tuning, "Icons per row").Value = 2;
            Entry<float>(Tuning, "Icon size").Value = 1.5f;
            World.Step(1);
            icons = Shown(hud);
            // 24 = 1.5 × 16, the 16-unit star size of the nameplate templates.
            Assert.All(icons, i => Assert.Equal(24f, i.sizeDelta.x, 2));
            // slash wraps to sit under the first icon: same x, and more than 20 units lower, about
            // one 24-unit row.
            Assert.Equal(icons[0].anchoredPosition.x, Slot(hud, "slash").anchoredPosition.x, 2);
            Assert.True(Slot(hud, "slash").anchoredPosition.y < icons[0].anchoredPosition.y - 20f);
        }

        [Fact]
        public void BossShowsWeaknessesLeftOfItsNameAndResistancesRightOfIt()
        {
            // The boss flag makes the nameplate a clone of the boss template, which Instantiate
            // names with a (Clone) suffix.
            StartWithTroll(new Vector3(0f, 0f, 4f), true);
            World.Step(2);
            Transform hud = Nameplate("Troll");
            Assert.Equal("BaseHudBoss(Clone)", hud.name);
            float name = hud.Find("Name").position.x;
            // Weaknesses run outward to the left of the name, with pierce nearest. Resistances and
            // immunities run outward to the right, with slash nearest.
            Assert.True(Slot(hud, "fire").position.x < Slot(hud, "pierce").position.x && Slot(hud, "pierce").position.x < name);
            Assert.True(Slot(hud, "poison").position.x > Slot(hud, "slash").position.x && Slot(hud, "slash").position.x > name);

            Set(Icons, "Boss icons", "WeaknessesOnly");
            World.Step(1);
            // Read right to left: poison, the immunity right of the name, is kept; then come
            // pierce and fire on the left. slash, a resistance, is dropped.
            Assert.Equal(new[] { "poison", "pierce", "fire" }, Shown(hud).Select(Kind));
        }

        [Fact]
        public void OtherPlayersNameplateShowsTheResistancesItsOwnerShared()
        {
            World.LoadPlugin();
            World.StartGame();
            // The ally's game (the owner) reads its own resistances and shares them; here the
            // ZDO then goes to another peer, whose copy of the ally knows nothing of them.
            Player ally = World.SpawnPlayer("Ally", new Vector3(-30f, 0f, 4f));
            // The ally starts 30 units to the left and is moved to about one unit left only after
            // its data has been shared.
            ally.m_damageModifiers.m_frost = HitData.DamageModifier.Weak;
            ally.m_damageModifiers.m_fire = HitData.DamageModifier.Resistant;
            World.Step(2);
            ally.GetComponent<ZNetView>().GetZDO().SetOwner(2L);
            // Clearing the modifiers on this copy leaves the ZDO as the only source of frost and
            // fire.
            ally.m_damageModifiers = default;
            ally.transform.position = new Vector3(-1f, 0f, 4f);
            World.Step(2);
            Transform hud = Nameplate("Ally");
            // Frost (weak) comes before fire (resisted), the same order as for creatures.
            Assert.Equal(new[] { "frost", "fire" }, Shown(hud).Select(Kind));

            // Turning this setting off hides all of a player's icons.
            Entry<bool>(Icons, "Resistances for player nameplates").Value = false;
            World.Step(1);
            Assert.Empty(Shown(hud));
        }

        [Fact]
        public void WeaponInHandHighlightsOrLimitsTheIcons()
        {
            StartWithTroll(new Vector3(0f, 0f, 4f), false);
            World.Step(2);
            Transform hud = Nameplate("Troll");
            // The weapon is one-handed and deals only 20 fire. It is added to the local player's
            // inventory and equipped.
            Equip(Weapon(fire: 20f));
            World.Step(1);
            // Highlight (the default): fire is bigger and brighter, the others stay.
            Assert.Equal(4, Shown(hud).Count);
            Assert.True(Slot(hud, "fire").sizeDelta.x > Slot(hud, "pierce").sizeDelta.x);
            Color fire = Entry<Color>(Colors, "Fire color").Value;
            // Fire's fill is raised above its configured colour in both the green and blue
            // channels.
            Assert.True(Fill(Slot(hud, "fire")).g > fire.g && Fill(Slot(hud, "fire")).b > fire.b);

            Set(Icons, "Limited mode", "Limited");
            // In Limited mode only icons for the held weapon's damage types stay, here just fire.
            // The delay is cut to one second for the later check.
            Entry<float>(Tuning, "Limited mode delay").Value = 1f;
            World.Step(1);
            Assert.Equal(new[] { "fire" }, Shown(hud).Select(Kind));

            // After switching to a slashing weapon, fire stays for the delay, then goes.
            Equip(Weapon(slash: 20f));
            // Right after the switch both show, with fire still right of slash: a weakness comes
            // before a resistance.
            World.Step(1);
            Assert.Equal(new[] { "fire", "slash" }, Shown(hud).Select(Kind));
            // 1.1 seconds is past the 1 second delay, so fire drops out.
            FrameLoop.Run(1.1f);
            Assert.Equal(new[] { "slash" }, Shown(hud).Select(Kind));
        }

        [Fact]
        public void IconStyleShapeAndColorSettingsChangeTheIcons()
        {
            StartWithTroll(new Vector3(0f, 0f, 4f), false);
            World.Step(2);
            Transform hud = Nameplate("Troll");
            // By default fire and slash are drawn with different sprites.
            Sprite fireShape = Sprite(Slot(hud, "fire"));
            Assert.NotEqual(fireShape, Sprite(Slot(hud, "slash")));

            // Fire drawn as a diamond, slash's own shape; new fire and resistance colours.
            Set(Colors, "Fire icon", "Diamond");
            Entry<Color>(Colors, "Fire color").Value = new Color(0f, 0f, 1f, 1f);
            // Half alpha on the resistance colour checks that alpha reaches slash's fill
            // unchanged.
            Entry<Color>(Colors, "Resistance color").Value = new Color(1f, 0f, 0f, 0.5f);
            World.Step(1);
            Assert.Equal(Sprite(Slot(hud, "slash")), Sprite(Slot(hud, "fire")));
            Assert.Equal(new Color(0f, 0f, 1f, 1f), Fill(Slot(hud, "fire")));
            Assert.Equal(new Color(1f, 0f, 0f, 0.5f), Fill(Slot(hud, "slash")));

            // Game icons: fire takes the game's burning icon, whole and untinted; slash has no
            // game icon here (no sword skill), so it keeps its shape.
            var burning = new StatusEffect { name = "Burning" };
            // A blank 32 by 32 texture is enough, since only the sprite's identity is compared.
            burning.m_icon = UnityEngine.Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f);
            // Adding this effect to ObjectDB's status effects is what gives fire a game icon in
            // this test.
            ObjectDB.instance.m_StatusEffects.Add(burning);
            Set(Icons, "Icon style", "GameIcons");
            World.Step(1);
            Image fire = Slot(hud, "fire").GetComponent<Image>();
            Assert.NotEqual(Sprite(Slot(hud, "slash")), fire.sprite);
            // Fire's Fill child is turned off so the game sprite shows whole, and the outer image
            // is white so the sprite is not tinted.
            Assert.False(Slot(hud, "fire").Find("Fill").GetComponent<Image>().enabled);
            Assert.Equal(Color.white, fire.color);
            Assert.True(Slot(hud, "slash").Find("Fill").GetComponent<Image>().enabled);
        }

        // J10
        [Fact]
        public void HitFlashesTheIconOfATypeItIsWeakToAndDarkensAResistedOne()
        {
            // One hit from the local player deals 10 fire (weak) and 10 slash (resisted). pierce
            // is not hit.
            Character troll = StartWithTroll(new Vector3(0f, 0f, 4f), false);
            World.Step(2);
            Transform hud = Nameplate("Troll");
            Color fireColor = Fill(Slot(hud, "fire"));
            Color slashColor = Fill(Slot(hud, "slash"));

            Hit(troll, fire: 10f, slash: 10f);
            World.Step(1);
            RectTransform fire = Slot(hud, "fire"), slash = Slot(hud, "slash"), pierce = Slot(hud, "pierce");
            // Fire is a weakness, so it flashes: scale above 1.1, the outer image's red above 0.8,
            // and the fill gains more than 0.3 blue.
            Assert.True(fire.localScale.x > 1.1f);
            Assert.True(fire.GetComponent<Image>().color.r > 0.8f);
            Assert.True(Fill(fire).b > fireColor.b + 0.3f);
            // Slash is resisted, so it shrinks below scale 0.9 and its fill loses more than 0.1
            // red. pierce, untouched, stays at scale 1.
            Assert.True(slash.localScale.x < 0.9f);
            Assert.True(Fill(slash).r < slashColor.r - 0.1f);
            Assert.Equal(1f, pierce.localScale.x);

            // After one second every change has worn off: scale 1, original fill, and fire's outer
            // image back to black.
            FrameLoop.Run(1f);
            Assert.Equal(1f, fire.localScale.x);
            Assert.Equal(fireColor, Fill(fire));
            Assert.Equal(Color.black, fire.GetComponent<Image>().color);
            Assert.Equal(1f, slash.localScale.x);
            Assert.Equal(slashColor, Fill(slash));

            // With Hit response off, a further fire hit leaves fire's scale and fill as they were.
            Entry<bool>(Icons, "Hit response").Value = false;
            Hit(troll, fire: 10f, slash: 0f);
            World.Step(1);
            Assert.Equal(1f, fire.localScale.x);
            Assert.Equal(fireColor, Fill(fire));
        }

        // A creature weak to fire and pierce, resistant to slash, immune to poison and spirit.
        private Character StartWithTroll(Vector3 position, bool boss)
        {
            World.LoadPlugin();
            World.StartGame();
            // The troll has 200 health and is level 2. Its modifiers are set before any step, so
            // the first frames already see them.
            Character troll = World.SpawnCreature("Troll", position, 200f, 2, boss);
            troll.m_damageModifiers.m_fire = HitData.DamageModifier.Weak;
            troll.m_damageModifiers.m_pierce = HitData.DamageModifier.Weak;
            troll.m_damageModifiers.m_slash = HitData.DamageModifier.Resistant;
            troll.m_damageModifiers.m_poison = HitData.DamageModifier.Immune;
            troll.m_damageModifiers.m_spirit = HitData.DamageModifier.Immune;
            return troll;
        }

        private void Hit(Character target, float fire, float slash)
        {
            // SetAttacker marks the local player as the source of the hit.
            var hit = new HitData();
            hit.m_damage.m_fire = fire;
            hit.m_damage.m_slash = slash;
            hit.SetAttacker(World.LocalPlayer);
            target.Damage(hit);
        }

        private static ItemDrop.ItemData Weapon(float fire = 0f, float slash = 0f)
        {
            // Only the item type and damages are set. The weapon's damage types decide which icons
            // Highlight and Limited mode pick.
            var item = new ItemDrop.ItemData();
            item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            item.m_shared.m_damages.m_fire = fire;
            item.m_shared.m_damages.m_slash = slash;
            return item;
        }

        private void Equip(ItemDrop.ItemData item)
        {
            World.LocalPlayer.GetInventory().AddItem(item);
            World.LocalPlayer.EquipItem(item);
        }

        /// <summary>
        /// Binding a section and key the plugin already bound returns the plugin's existing entry,
        /// so default(T) and the null description are not applied. T must match the type the plugin
        /// bound, or BepInEx rejects the call.
        /// </summary>
        private ConfigEntry<T> Entry<T>(string section, string key)
        {
            return World.Plugin.Config.Bind(section, key, default(T), (ConfigDescription)null);
        }

        // For settings of the plugin's own enum types: sets the entry as its text in the file reads.
        private void Set(string section, string key, string value)
        {
            // Collects every private instance field of the plugin that holds one ConfigEntryBase
            // or an array of them. First throws if none has the given section and key, and
            // SetSerializedValue parses text such as "Limited" into the enum value.
            IEnumerable<ConfigEntryBase> entries = typeof(EnemyHudReworkPlugin)
                .GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .Select(f => f.GetValue(World.Plugin))
                .SelectMany(v => v is ConfigEntryBase[] many ? many : v is ConfigEntryBase one ? new[] { one } : new ConfigEntryBase[0]);
            entries.First(e => e.Definition.Section == section && e.Definition.Key == key).SetSerializedValue(value);
        }

        /// <summary>
        /// Only live nameplates under m_hudRoot are scanned, inactive ones are skipped, and the
        /// Name text must match exactly. The templates lie outside m_hudRoot and are never matched.
        /// </summary>
        private Transform Nameplate(string name)
        {
            foreach (Transform hud in World.EnemyHud.m_hudRoot.transform)
            {
                if (hud.gameObject.activeSelf && hud.Find("Name").GetComponent<TMPro.TMP_Text>().text == name)
                {
                    return hud;
                }
            }
            throw new InvalidOperationException("No nameplate for " + name);
        }

        // The shown icons, right to left along each row, rows top to bottom.
        private static List<RectTransform> Shown(Transform hud)
        {
            // A missing or hidden icon container counts as no icons.
            Transform root = hud.Find("WireWeaknessIcons");
            if (root == null || !root.gameObject.activeSelf)
            {
                return new List<RectTransform>();
            }
            // y is rounded so that icons in one row with slightly different y still sort together.
            // Higher y first puts rows top to bottom, and higher x first puts icons right to left.
            return root.Cast<Transform>().Where(t => t.gameObject.activeSelf).Cast<RectTransform>()
                .OrderByDescending(t => Math.Round(t.anchoredPosition.y)).ThenByDescending(t => t.anchoredPosition.x).ToList();
        }

        private static RectTransform Slot(Transform hud, string kind)
        {
            // Transform.Find also finds inactive children, so this returns the slot whether it is
            // shown or not. It gives null if the plugin made no slot of that kind.
            return (RectTransform)hud.Find("WireWeaknessIcons/Damage_" + kind);
        }

        private static string Kind(RectTransform icon)
        {
            // Strips the Damage_ prefix, so Damage_fire gives fire.
            return icon.name.Substring("Damage_".Length);
        }

        private static Color Fill(RectTransform icon)
        {
            // Returns the colour of the inner Fill image. The icon's own Image holds the sprite
            // and the flash colour.
            return icon.Find("Fill").GetComponent<Image>().color;
        }

        private static Sprite Sprite(RectTransform icon)
        {
            return icon.GetComponent<Image>().sprite;
        }
    }
}

/*
 * Tests that the plugin puts a damage-kind icon before each damage line of an item tooltip. A
 * UITooltip is given a description with localization tokens and opened twice, once with the
 * setting off and once with it on. With icons on, each damage line gains a leading space tag and
 * one coloured child icon. The test checks each icon's colour and its position against the
 * laid-out text. ShownText reads the game's private static m_tooltip field by reflection, and
 * Icons treats the text object's active children as the icons.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EnemyHudRework.Tests
{
    // J15 tooltip icons.
    public class TooltipTests : TestWorld
    {
        private const string Description = "A fine blade\n$inventory_slash: 20\n$inventory_fire: 5\nWeight: 1";

        [Fact]
        public void WeaponTooltipShowsAKindIconBeforeEachDamageLine()
        {
            World.LoadPlugin();
            World.StartGame();
            // The tokens resolve to Slash and Fire, which the later checks search for in the
            // parsed text.
            Localization.instance.AddWord("inventory_slash", "Slash");
            Localization.instance.AddWord("inventory_fire", "Fire");
            var slot = new GameObject("InventorySlot").AddComponent<UITooltip>();
            slot.Set("Sword", Description);

            // Off: the text is the game's own, with no icons.
            var setting = World.Plugin.Config.Bind("06 - Damage Icons", "Icons in item tooltips", true, (ConfigDescription)null);
            setting.Value = false;
            slot.OpenTooltip();
            Assert.Equal("A fine blade\nSlash: 20\nFire: 5\nWeight: 1", ShownText().text);
            Assert.Empty(Icons(ShownText()));

            setting.Value = true;
            // Slash's own colour, unlike the grey it shares with blunt and pierce by default.
            ColorEntry("Slash").Value = new Color(0.1f, 0.8f, 0.2f, 1f);
            slot.OpenTooltip();
            TMP_Text text = ShownText();
            // The <space=1.3em> tag reserves the gap the icon sits in; the Weight line gets none.
            Assert.Equal("A fine blade\n<space=1.3em>Slash: 20\n<space=1.3em>Fire: 5\nWeight: 1", text.text);
            RectTransform[] icons = Icons(text);
            Assert.Equal(2, icons.Length);
            Assert.Equal(new Color(0.1f, 0.8f, 0.2f, 1f), icons[0].Find("Fill").GetComponent<Image>().color);
            Assert.Equal(ColorEntry("Fire").Value, icons[1].Find("Fill").GetComponent<Image>().color);
            // Each icon sits in the room left of its label, level with the middle of its line.
            TMP_TextInfo info = text.textInfo;
            string parsed = text.GetParsedText();
            for (int i = 0; i < 2; i++)
            {
                // GetParsedText has the space tags stripped, so its index lines up with
                // characterInfo.
                TMP_CharacterInfo label = info.characterInfo[parsed.IndexOf(i == 0 ? "Slash" : "Fire")];
                TMP_LineInfo line = info.lineInfo[label.lineNumber];
                Assert.Equal(i + 1, label.lineNumber);
                // The icon's centre is the mid-line, e.g. ascender 10 and descender -4 give y = 3.
                Assert.Equal((line.ascender + line.descender) * 0.5f, icons[i].localPosition.y, 3);
                float half = icons[i].sizeDelta.x * 0.5f;
                // The icon's right edge must not pass the label's first character, and its left
                // edge must stay inside the text rect.
                Assert.True(icons[i].localPosition.x + half <= label.bottomLeft.x);
                Assert.True(icons[i].localPosition.x - half >= text.rectTransform.rect.xMin);
            }
        }

        private ConfigEntry<Color> ColorEntry(string kind)
        {
            // The plugin already binds this entry, so default(Color) is ignored and the live
            // colour entry is returned.
            return World.Plugin.Config.Bind("08 - Icon Shapes and Colors", kind + " color", default(Color), (ConfigDescription)null);
        }

        // The tooltip the game shows now (its UITooltip.m_tooltip) and its text.
        private static TMP_Text ShownText()
        {
            var tooltip = (GameObject)AccessTools.Field(typeof(UITooltip), "m_tooltip").GetValue(null);
            return tooltip.transform.Find("Text").GetComponent<TMP_Text>();
        }

        private static RectTransform[] Icons(TMP_Text text)
        {
            // Only active children count, so the off state passes only if no icon child is active;
            // every child is cast to RectTransform.
            return text.transform.Cast<Transform>().Where(t => t.gameObject.activeSelf).Cast<RectTransform>().ToArray();
        }
    }
}

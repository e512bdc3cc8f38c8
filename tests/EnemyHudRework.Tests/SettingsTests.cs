/*
 * Tests how the plugin migrates and rewrites its BepInEx config file. WriteConfig puts a file in
 * place before LoadPlugin, so the plugin reads it on load. Each expected value is then checked
 * twice: through the live ConfigFile entry, and in the file as ReadSaved parses it. A value that
 * is changed in memory but never saved therefore fails. The tests cover renamed sections and keys
 * whose values are translated, the Preset entry that rewrites many settings at once, and an old
 * value that cannot be parsed.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace EnemyHudRework.Tests
{
    public class SettingsTests : TestWorld
    {
        [Fact]
        public void OldLayoutCarriesOverAndLeavesTheSavedFile()
        {
            // Old sections and keys from earlier layouts; several values also change form, e.g.
            // Limited mode = true must come out as Limited.
            WriteConfig(
                "[Features]", "NameAwarenessColors = Normal", "UppercaseEnemyNames = true", "HealthNumberMode = Percent",
                "[02 - Enemy Bars]", "Show on damage = false", "Health display = Percentage",
                "[06 - Damage Icons]", "Limited mode = true",
                "[13 - Hit Predictions]", "Hit predictions = true",
                "[14 - Bubble Bar]", "Bubble bar on nameplates = false",
                "[08 - Bar Colors]", "Health color = FF0000FF");
            World.LoadPlugin();

            var expected = new[]
            {
                ("02 - Nameplates", "Awareness display", "Normal"),
                ("02 - Nameplates", "Uppercase creature names", "true"),
                ("02 - Nameplates", "Creature HP numbers", "Percentage"),
                ("05 - Visibility", "Reveal on hit or parry", "false"),
                ("06 - Damage Icons", "Limited mode", "Limited"),
                ("07 - Hit Predictions", "Hit predictions", "true"),
                ("04 - Custom Bars", "Bubble bar on nameplates", "false"),
            };
            var saved = ReadSaved();
            foreach (var (section, key, value) in expected)
            {
                Assert.Equal(value, World.Plugin.Config[section, key].GetSerializedValue());
                Assert.Equal(value, saved[section][key]);
            }
            // Every old section must be gone from the saved file, including 08 - Bar Colors, whose
            // key has no expected counterpart here, and 12 - Bubble Bar, which was never written
            // at all.
            foreach (string old in new[] { "Features", "02 - Enemy Bars", "13 - Hit Predictions", "14 - Bubble Bar", "12 - Bubble Bar", "08 - Bar Colors" })
                Assert.DoesNotContain(old, saved.Keys);
        }

        [Fact]
        public void PresetVanillaThenAuthorsChoiceRewritesSettingsAndSavesThem()
        {
            World.LoadPlugin();
            var config = World.Plugin.Config;
            // Only the preset's own save may write the file now.
            config.SaveOnConfigSet = false;
            // Binding an existing section and key returns the plugin's entry, so the default
            // passed here is ignored and setting Value runs the plugin's handler.
            var preset = config.Bind("01 - General", "Preset", "Author's Choice", null);

            preset.Value = "Vanilla";
            AssertSetting("04 - Custom Bars", "Stagger bar", "false");
            AssertSetting("02 - Nameplates", "Creature HP numbers", "None");
            AssertSetting("06 - Damage Icons", "Immunities", "Off");
            AssertSetting("06 - Damage Icons", "Limited mode", "Off");
            AssertSetting("09 - Fine Tuning", "Text size", "1");

            preset.Value = "Author's Choice";
            AssertSetting("04 - Custom Bars", "Stagger bar", "true");
            AssertSetting("06 - Damage Icons", "Immunities", "Notable");
            AssertSetting("06 - Damage Icons", "Limited mode", "Highlight");
            // Text size serializes as 1.267 under Author's Choice, against 1 under Vanilla.
            AssertSetting("09 - Fine Tuning", "Text size", "1.267");
        }

        [Fact]
        public void OldValueThatDoesNotParseKeepsTheCurrentValueAndIsDropped()
        {
            // The old Stagger Bar section's "wide" cannot be read as a number, so the current
            // value 12 from the new section must survive.
            WriteConfig("[09 - Fine Tuning]", "Stagger bar gap = 12", "[Stagger Bar]", "VerticalOffset = wide");
            World.LoadPlugin();
            // The Bind default of 8 does not apply, because the entry already exists; reading 12
            // shows that "wide" did not overwrite it.
            Assert.Equal(12f, World.Plugin.Config.Bind("09 - Fine Tuning", "Stagger bar gap", 8f, null).Value);
            var saved = ReadSaved();
            Assert.Equal("12", saved["09 - Fine Tuning"]["Stagger bar gap"]);
            Assert.DoesNotContain("Stagger Bar", saved.Keys);
        }

        /// <summary>
        /// Checks the in-memory entry and the file, so the value must be both set and saved.
        /// </summary>
        private void AssertSetting(string section, string key, string value)
        {
            Assert.Equal(value, World.Plugin.Config[section, key].GetSerializedValue());
            Assert.Equal(value, ReadSaved()[section][key]);
        }

        private void WriteConfig(params string[] lines)
        {
            // File.WriteAllLines needs the folder to exist, and the test world may not have
            // created it before the plugin loads.
            Directory.CreateDirectory(Path.GetDirectoryName(World.ConfigFilePath));
            File.WriteAllLines(World.ConfigFilePath, lines);
        }

        // The saved file as section -> key -> value.
        private Dictionary<string, Dictionary<string, string>> ReadSaved()
        {
            var sections = new Dictionary<string, Dictionary<string, string>>();
            Dictionary<string, string> current = null;
            foreach (string raw in File.ReadAllLines(World.ConfigFilePath))
            {
                string line = raw.Trim();
                // A header starts a fresh dictionary for that section; a repeated header replaces
                // the earlier entries.
                if (line.StartsWith("["))
                    sections[line.Trim('[', ']')] = current = new Dictionary<string, string>();
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                    current[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
            return sections;
        }
    }
}

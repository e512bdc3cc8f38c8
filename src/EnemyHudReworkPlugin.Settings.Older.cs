/*
 * Binds all of the plugin's BepInEx settings, carries values over from older keys, and also holds
 * helpers for hit and parry reveals and for sorting status effects. BindConfig runs section by
 * section, and each section resets _order. Before or after a Bind, it reads leftover ("orphaned")
 * entries that BepInEx keeps for keys no plugin has bound, and turns their values into the new
 * settings. Every TakeOrphan removes the entry it reads, and the final Config.Save rewrites the
 * file without them. The reveal helpers share per-character EnemyUiState from _states and
 * HealthSample seeds: RememberTrailBeforeHit records how full the bar was, and RevealOnHit uses
 * that share once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EnemyHudRework
{
    public sealed partial class EnemyHudReworkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Order matters here: each TakeOrphan must run before the Bind that would otherwise leave
        /// the old entry in the file, and the handlers are subscribed early, so the .Value
        /// assignments made while carrying over old values raise them too.
        /// </summary>
        private void BindConfig()
        {
            // MigrateLayout runs first so that the orphan lookups below see its result.
            MigrateLayout();
            string oldNameColors;
            // The old value is only read here and applied after _nameColorMode is bound; a null
            // result means the key was absent.
            TakeOrphan("Features", "NameAwarenessColors", out oldNameColors);
            string oldUppercase;
            TakeOrphan("Features", "UppercaseEnemyNames", out oldUppercase);
            // Order values restart at 1000 in each section, and Bind lowers them step by step.
            _order = 1000;
            _preset = Bind<string>("01 - General", "Preset", "Author's Choice",
                "Author's Choice applies my preferred settings, Vanilla a vanilla-style starting point. "
                + "Picking either one overwrites the settings below.",
                new AcceptableValueList<string>("Author's Choice", "Vanilla"), null,
                "General", "Preset");
            // This handler is subscribed to the whole ConfigFile, so it runs for a change to any
            // entry, not only the preset.
            Config.SettingChanged += OnPresetSettingChanged;

            // Any setting change marks all weakness data dirty, drops cached predictions and bumps
            // _layoutVersion, so code comparing against that version rebuilds its layout.
            Config.SettingChanged += delegate
            {
                MarkAllWeaknessDirty();
                InvalidatePredictions();
                _layoutVersion++;
            };

            _order = 1000;
            _transparentBackground = Bind("02 - Nameplates", "Transparent background", true,
                "Make the gray background behind every bar the mod touches (health, stagger, bubble) see-through, like your own HUD bars.",
                null, null, "Bars", "Transparent bar background");
            _enemyHealthDisplayMode = Bind("02 - Nameplates", "Creature HP numbers", "Current HP",
                "HP numbers on creature bars: current HP, current/max HP, percentage, or None.",
                new AcceptableValueList<string>(HealthTextModes), null, "Enemy Health Bar", "Health display");
            _playerHealthDisplayMode = Bind("02 - Nameplates", "Player HP numbers", "Current HP/Max HP",
                "HP numbers on other players' bars: current HP, current/max HP, percentage, or None.",
                new AcceptableValueList<string>(HealthTextModes), null, "Player Health Bar", "Health display");
            _doubleEnemyHealthBar = Bind("02 - Nameplates", "Double size creature bars", true,
                "Doubles the thickness of creature health bars while keeping their width.",
                null, null, "Enemy Health Bar", "Double size");
            _doublePlayerHealthBar = Bind("02 - Nameplates", "Double size player bars", true,
                "Doubles the thickness of other players' health bars while keeping their width.",
                null, null, "Player Health Bar", "Double size");
            _uppercaseNames = Bind("02 - Nameplates", "Uppercase creature names", false,
                "Show creature names in uppercase.", null, null, "Enemy Health Bar", "Uppercase names");
            _starCount = Bind("02 - Nameplates", "Star count past two stars", true,
                "Creatures with more than two stars (from level mods) show one star and the count next to it, "
                + "instead of the game's nothing. Also keeps other mods from switching the stars around. "
                + "Off is the game's own stars.");
            // Reapplies the level stars to every tracked nameplate right away, so switching this
            // takes effect without waiting for a new nameplate; entries whose state or character
            // is null or destroyed are skipped.
            _starCount.SettingChanged += delegate
            {
                foreach (EnemyUiState s in _states.Values)
                {
                    if (s != null && s.Character != null)
                    {
                        ApplyLevelStars(s, s.Character);
                    }
                }
            };
            _criticalHitFlash = Bind("02 - Nameplates", "Critical hit flash", true,
                "A creature bar's frame flashes white, like the game's own flashes, when a backstab or a hit on a "
                + "staggered creature lands. Never on the killing blow.",
                null, null, "Enemy Health Bar", "Critical hit flash");
            _statusEffects = Bind("02 - Nameplates", "Status effects", true,
                "Icons left of a creature's or player's health bar while they're burning, frozen, shocked, poisoned "
                + "or hit by spirit: the same icons as those damage types. With Icon style on Game icons, the game's "
                + "own status icons instead. Other players need Enemy HUD for theirs to show.");
            _otherEffects = Bind("02 - Nameplates", "Other status effects", true,
                "The game's icons, right of the health bar, for other effects that change the creature or player "
                + "itself: its resistances, speed, damage, stagger or armor (wet, tarred, harpooned, resistance "
                + "meads...). Effects that don't (cold, rested...) aren't shown, except wet, which makes fire "
                + "burn faster. Players have their own list, see Player nameplate effects.");
            _playerEffects = Bind("02 - Nameplates", "Player nameplate effects", true,
                "Status effect icons right of other players' health bars: rested, encumbered, their Forsaken "
                + "power, wet, then cold or freezing, in that order. Other players need Enemy HUD for theirs to show.");
            // The four old locations passed after the defaults are read as two (section, key)
            // pairs by Bind.
            _nameColorMode = Bind("02 - Nameplates", "Awareness display", NameColorMode.Pastel,
                "How a creature shows that it noticed you. Pastel: soft name colors. Normal: stronger Valheim "
                + "name colors. Icons: the vanilla awareness icons. None: nothing.",
                null, null, "Enemy Health Bar", "Awareness display");
            if (oldNameColors != null)
            {
                // Maps the old text to the enum: "Normal" gives Normal, "Pastel" gives Pastel, and
                // any other text, such as "Off" or "false", gives None.
                _nameColorMode.Value = oldNameColors == "Normal" ? NameColorMode.Normal
                    : oldNameColors == "Pastel" ? NameColorMode.Pastel : NameColorMode.None;
            }
            if (oldUppercase != null)
            {
                // The comparison ignores case, so "True" or "TRUE" turns uppercase names on, and
                // any other text turns them off.
                _uppercaseNames.Value = string.Equals(oldUppercase, "true", StringComparison.OrdinalIgnoreCase);
            }

            _order = 1000;
            _bossHealthDisplayMode = Bind("03 - Boss Bar", "HP numbers", "Current HP/Max HP",
                "HP numbers on boss bars: current HP, current/max HP, percentage, or None.",
                new AcceptableValueList<string>(HealthTextModes), null, "Boss Health Bar", "Health display");
            // The read-only check grays this setting out only when the HP numbers are None and the
            // DPS is Off, since the position then places nothing.
            _bossHealthTextPosition = Bind("03 - Boss Bar", "HP numbers position", BossHealthTextPosition.Tracked,
                "Tracked follows the right edge of the boss health fill, never past the bar's left end. "
                + "Centered keeps the HP numbers and DPS in the middle of the bar.",
                null, () => _bossHealthDisplayMode != null && _bossHealthDisplayMode.Value == "None"
                    && _bossDpsMode != null && _bossDpsMode.Value == "Off", "Boss Health Bar", "Health counter position");
            _bossDpsMode = Bind("03 - Boss Bar", "DPS", "On + DPS",
                "Damage per second under the boss HP numbers, from all damage the boss takes. On shows the number "
                + "(230), On + DPS adds the label (230 DPS).",
                new AcceptableValueList<string>("On", "On + DPS", "Off"), null, "DPS Meter", "Boss DPS");
            _bossNameColorMode = Bind("03 - Boss Bar", "Name color", BossNameColorMode.White,
                "Boss name color: Pastel is soft pink, Vanilla is Valheim red, White is white.",
                null, null, "Boss Health Bar", "Boss name color");

            _order = 1000;
            // Made before _staggerBarEnabled is bound, so it checks for null; until then it
            // reports false and nothing is hidden.
            Func<bool> hideStaggerWhenOff = () => _staggerBarEnabled != null && !_staggerBarEnabled.Value;
            _staggerBarEnabled = Bind("04 - Custom Bars", "Stagger bar", true,
                "A stagger meter under creature and player health bars, styled after your own. It fills as they take "
                + "stagger damage and flashes when they stagger.",
                null, null, "Stagger Bar", "Enabled");
            _staggerRecoveryEnabled = Bind("04 - Custom Bars", "Stagger recovery overlay", true,
                "During a stagger, a yellow layer recedes across the stagger bar over the creature's real stagger "
                + "time (the window in which your hits deal double damage).", null, hideStaggerWhenOff,
                "Stagger Bar", "Recovery overlay");
            BindBubbleConfig("04 - Custom Bars");

            _order = 1000;
            string oldDamageReveal;
            string oldParryReveal;
            string oldHealthReveal;
            // Three old keys feed the one reveal setting; each is removed whether or not its value
            // is used.
            bool hadDamageReveal = TakeOrphan(O2, "Show on damage", out oldDamageReveal);
            bool hadParryReveal = TakeOrphan(O2, "Show on parry", out oldParryReveal);
            bool hadLegacyReveal = TakeOrphan("Enemy Health Bar", "Show on damage", out oldHealthReveal);
            _showOnDamage = Bind("05 - Visibility", "Reveal on hit or parry", true,
                "Show a creature's bar for 3 seconds after you hit it or parry its attack; each one restarts the "
                + "timer. While revealed it also counts as hovered for the hover settings below.");
            if (hadDamageReveal || hadParryReveal || hadLegacyReveal)
            {
                // The newer damage key wins over the legacy one, and parry is OR'ed in; for
                // example, damage absent, legacy "true" and parry "false" gives true, while all
                // absent except parry "false" gives false, since IsTrue(null) is false.
                _showOnDamage.Value = IsTrue(hadDamageReveal ? oldDamageReveal : oldHealthReveal)
                    || IsTrue(oldParryReveal);
            }
            _showOnDamage.SettingChanged += delegate { OnShowOnDamageChanged(); };
            // Parry and hit reveal share one entry, so reading either field gives the same value.
            _showOnParry = _showOnDamage;
            _keepNameplatesOnScreen = Bind("05 - Visibility", "Keep nameplates on screen", true,
                "Keep visible creature nameplates within the screen edges. Ones above the screen slide along the top edge.",
                null, null, "Enemy Health Bar", "Keep bars on screen");
            _farHover = Bind("05 - Visibility", "Show far creatures you look at", true,
                "A creature's bar also shows when you look at it from further away than the game shows bars (up to "
                + "50 m, as far as the game lets you look at creatures). It goes away again when you look away "
                + "(after the hover delay).");
            _dynamicHp = Bind("05 - Visibility", "Creature HP numbers only on hover", false,
                "HP numbers only show on the creature you're looking at, or just hit or parried. Bosses always show theirs.");
            _playerDynamicHp = Bind("05 - Visibility", "Player HP numbers only on hover", false,
                "HP numbers on other players' bars only show on the player your crosshair is on.");
            _dynamicMode = Bind("05 - Visibility", "Damage icons only on hover", false,
                "Damage type icons only show on the creature you're looking at, or just hit or parried. Bosses "
                + "always show theirs. Works together with Limited mode.");
            _enemyAimFade = Bind("05 - Visibility", "Fade creature nameplates unless hovered", false,
                "Dim creature nameplates to 10% unless you're looking at that creature, or just hit or parried "
                + "it. Bosses always show fully.");
            _playerNameplateAimFade = Bind("05 - Visibility", "Fade player nameplates unless hovered", true,
                "Dim other players' nameplates to 10% unless your crosshair is on them.",
                null, null, "Player Health Bar", "Fade unfocused player nameplates");

            _order = 1000;
            string oldEnemyWeak;
            string oldEnemyResist;
            string oldBossWeak;
            string oldBossResist;
            string oldSeparateIcons;
            string oldSeparateResist;
            bool hadOldEnemyWeak = TakeOrphan(O3, "Enemy weaknesses", out oldEnemyWeak);
            bool hadOldEnemyResist = TakeOrphan(O3, "Enemy resistances", out oldEnemyResist);
            bool hadOldBossWeak = TakeOrphan(O3, "Boss weaknesses", out oldBossWeak);
            bool hadOldBossResist = TakeOrphan(O3, "Boss resistances", out oldBossResist);
            bool hadLegacyIcons = TakeOrphan("Enemy Health Bar", "Weakness icons", out oldSeparateIcons);
            bool hadLegacyResist = TakeOrphan("Enemy Health Bar", "Resistance icons", out oldSeparateResist);
            string limitedMigrate;
            // The old key is only taken when it holds exactly "true" or "false"; an enum value
            // such as "Limited" stays an orphan, so the Bind below reads it the way BepInEx reads
            // orphans for a newly bound key.
            bool hadOldLimited = PeekOrphan(SecWeak, "Limited mode", out limitedMigrate)
                && (limitedMigrate == "true" || limitedMigrate == "false") && TakeOrphan(SecWeak, "Limited mode", out limitedMigrate);
            // The default Highlight only applies when neither the orphan nor a stored value
            // supplies one.
            _limitedMode = Bind(SecWeak, "Limited mode", WeaponFocus.Highlight,
                "The damage types your weapon in hand (plus its ammo) can deal. Highlight: their icons are a "
                + "little bigger and brighter, every other icon still shows. Limited: only their icons show. "
                + "Off: all icons the same.");
            if (hadOldLimited)
            {
                if (limitedMigrate == "true" || limitedMigrate == "false")
                {
                    // "true" becomes Limited and "false" becomes Off, since the old switch had no
                    // Highlight.
                    _limitedMode.Value = IsTrue(limitedMigrate) ? WeaponFocus.Limited : WeaponFocus.Off;
                }
            }
            _limitedMode.SettingChanged += delegate { OnLimitedModeChanged(); };
            _hitResponse = Bind(SecWeak, "Hit response", true,
                "When a creature is hit by a damage type it's weak to, that icon flashes white and swells for a "
                + "moment; types it resists or is immune to go darker and shrink instead.");
            _enemyIconShow = Bind(SecWeak, "Nameplate icons", IconShow.Both,
                "Damage type icons at the right end of a nameplate's star row: weaknesses in color, resistances "
                + "in faint gray. Read from the creature itself, so modded creatures work too.");
            _playerIcons = Bind(SecWeak, "Resistances for player nameplates", true,
                "Shows other players' damage type icons too, with the same settings as other nameplates: what "
                + "their armor and status effects make them weak or resistant to. Limited mode doesn't apply to "
                + "them, as they're there to help in multiplayer.");
            _bossIconShow = Bind(SecWeak, "Boss icons", IconShow.Both,
                "Damage type icons on boss bars: weaknesses left of the name, resistances right of it.");
            // The old weakness and resistance switches become these two, once, on first run.
            if (hadOldEnemyWeak || hadOldEnemyResist || hadLegacyIcons || hadLegacyResist)
            {
                // An old switch that is missing counts as on: with only "Enemy weaknesses" =
                // "false" in the file, ToIconShow gets false for weaknesses and true for
                // resistances. The newer O3 keys win over the legacy ones under "Enemy Health
                // Bar".
                _enemyIconShow.Value = ToIconShow(
                    (hadOldEnemyWeak || hadLegacyIcons) ? IsTrue(hadOldEnemyWeak ? oldEnemyWeak : oldSeparateIcons) : true,
                    (hadOldEnemyResist || hadLegacyResist) ? IsTrue(hadOldEnemyResist ? oldEnemyResist : oldSeparateResist) : true);
            }
            if (hadOldBossWeak || hadOldBossResist)
            {
                // Same rule for bosses, with no legacy keys: a missing side counts as on.
                _bossIconShow.Value = ToIconShow(
                    hadOldBossWeak ? IsTrue(oldBossWeak) : true,
                    hadOldBossResist ? IsTrue(oldBossResist) : true);
            }
            _immunityShow = Bind(SecWeak, "Immunities", ImmunityShow.Notable,
                "Damage types a creature is immune to, as darker icons after its resistances. Notable only leaves "
                + "out spirit, chop and pickaxe, which most creatures are immune to; All shows every immunity. "
                + "With All, Limited mode is recommended to keep it uncluttered.");
            _iconStyle = Bind(SecWeak, "Icon style", IconStyle.Shapes,
                "The look of every icon the mod draws: weaknesses, resistances, immunities and status effects. "
                + "Shapes are made to be told apart at a glance at this size, with the shapes and colors set in "
                + "Icon Shapes and Colors. Game icons uses the game's own skill and status effect icons instead "
                + "(axe for chop, clubs for blunt, the poison effect for poison, ectoplasm for spirit...). NOT "
                + "recommended: they are detailed pictures, hard to tell apart this small.");
            // Changing the style only refreshes the look of the icons, on top of the global
            // handler.
            _iconStyle.SettingChanged += (s, e) => RefreshIconLook();
            _tooltipIcons = Bind(SecWeak, "Icons in item tooltips", true,
                "Item tooltips show each damage type's icon in front of its line (\"Slash: 20\"), in the icon "
                + "style and colors set here.");
            // Both helpers are bound here, between the weakness section and the tuning section, so
            // their _order values follow this point.
            BindHitPredictionConfig(SecPredict);
            BindColorSections();

            _order = 1000;
            _hpFontScale = Bind(SecTuning, "Text size", 1.267f,
                "Scale of the mod's numbers: HP numbers on all bars and the boss DPS. 1.0 is the original size.",
                new AcceptableValueRange<float>(0.5f, 2.5f), null, "Text", "HP and percent font size");
            // DPS text has no setting of its own and reads the same entry as the HP text.
            _dpsFontScale = _hpFontScale;
            _iconScale = Bind(SecTuning, "Icon size", 1.0f,
                "Size of the damage type icons, relative to the level stars. 1.0 is exactly star size.",
                new AcceptableValueRange<float>(0.5f, 2.0f));
            _iconsPerRow = Bind(SecTuning, "Icons per row", 4,
                "How many icons fit in a creature's star row before the next row starts below.",
                new AcceptableValueRange<int>(1, 9));
            // Negative values move the row down, so the default -2 sits slightly below the vanilla
            // height.
            _starRowHeight = Bind(SecTuning, "Star row height", -2.0f,
                "Height of the level stars and damage type icons under the bar. 0 is the vanilla height; lower "
                + "numbers move them down, higher up. They still drop below the stagger bar when it shows.",
                new AcceptableValueRange<float>(-12f, 12f));
            _staggerVerticalOffset = Bind(SecTuning, "Stagger bar gap", 8.0f,
                "Space between the health bar and the stagger bar. Higher moves the stagger bar lower; the star "
                + "row moves with it.",
                new AcceptableValueRange<float>(0f, 24f), null, "Stagger Bar", "VerticalOffset");
            _bossIconHeight = Bind(SecTuning, "Boss icon height", -2.0f,
                "Height of the boss icons. 0 stands them on the name's baseline; lower moves them down.",
                new AcceptableValueRange<float>(-20f, 20f));
            _bossIconSpacing = Bind(SecTuning, "Boss icon spacing", 3.0f,
                "Space between the boss name and its icons, on both sides. Higher moves weaknesses further left "
                + "and resistances further right.",
                new AcceptableValueRange<float>(-10f, 40f));
            _lookAwayDelay = Bind(SecTuning, "Hover delay", 0.0f,
                "For the hover settings in Visibility: how many seconds a creature or player still counts as "
                + "hovered after you look away (or after a hit or parry reveal ends). 0 is right away.",
                new AcceptableValueRange<float>(0f, 3f));
            // One delay entry backs all four hover delays, so they can't differ.
            _dynamicDelay = _dynamicHpDelay = _playerAimDelay = _lookAwayDelay;
            _limitedDelay = Bind(SecTuning, "Limited mode delay", 0.0f,
                "How many seconds icons for a weapon you switched away from stay shown in Limited mode. 0 hides "
                + "them right away.",
                new AcceptableValueRange<float>(0f, 3f));

            _order = 1000;
            _syncStaggerForMultiplayer = Bind(SecSync, "Sync info", true,
                "Share what only your game knows with other players who have Enemy HUD: stagger, bubbles, status "
                + "effects, critical hits and hit responses of creatures your game runs. Off keeps it all to "
                + "yourself (and others won't see those for your creatures).",
                null, null, "Multiplayer", "SyncStaggerPercentage", "11 - Multiplayer", "Sync stagger");

            _order = 1000;
            _debugBossHealthBar = Bind(SecDebug, "Test boss bar", false,
                "Show a test boss bar using your own character's health and resistances.", null, null,
                "Debug", "(Debug) Player boss health bar", "12 - Debug", "Test boss bar");
            _debugSeeOwnHealthBar = Bind(SecDebug, "See your own nameplate", false,
                "Show your own multiplayer nameplate above your character.", null, null,
                "Debug", "See your own nameplate", "12 - Debug", "See your own nameplate");
            // These two are flagged as advanced in the Configuration Manager attributes attached
            // by Bind.
            MarkAdvanced(_debugBossHealthBar);
            MarkAdvanced(_debugSeeOwnHealthBar);

            // Every orphan removal only changes the dictionary in memory; Save then writes the
            // file, and the removed lines are no longer in it.
            DropRetiredSettings();
            Config.Save();
        }

        private void DropRetiredSettings()
        {
            // Settings this mod once had: their leftovers are dropped from the file on the next start.
            string[] retired =
            {
                "DPS Meter", "Enemy DPS", "DPS Meter", "Player DPS", "Text", "DPS font size", "Stagger Bar", "StarVerticalOffset",
                O4, "Star row drop", "Enemy Health Bar", "Weakness display", "Enemy Health Bar", "Weakness ring",
                "Enemy Health Bar", "Weakness hit flash", "Enemy Health Bar", "Low-health priority threshold (%)",
                "Status Effects", "Enabled", "General", "Enabled", "Features", "HealthNumberMode",
                "Features", "ShowMaxHealth", "Features", "DoubleHealthBarThickness", "Features", "HealthDisplay",
                "Stagger Bar", "Color", "Stagger Bar", "Show recovery overlay", "Boss Health Bar", "Double size",
                O9, "Sync interval (seconds)", O9, "Sync minimum change", O7,   "Health segments", O7, "Boss DPS text size",
                O4, "Hide on unstaggerable enemies", O3, "Damage icons in tooltips", "Stagger Bar", "Hide on unstaggerable enemies",
            };
            string ignored;
            // Reads the array as (section, key) pairs, so it must keep an even length; a stray
            // last element would be skipped by the i + 1 bound.
            for (int i = 0; i + 1 < retired.Length; i += 2)
            {
                // A pair that isn't present is just a false return, so listing keys that no file
                // has is harmless.
                TakeOrphan(retired[i], retired[i + 1], out ignored);
            }
        }

        // Binds a setting and keeps its value under its old names in older config files, for ones that have
        // been moved or renamed, so the value carries over on first start.
        private ConfigEntry<T> Bind<T>(string section, string key, T value, string description,
            AcceptableValueBase range = null, Func<bool> readOnly = null, params string[] oldLocations)
        {
            // If BepInEx finds an orphan under this exact section and key, Config.Bind uses its
            // value itself; the old locations below are then applied on top.
            var entry = Config.Bind(section, key, value,
                new ConfigDescription(description, range, new ConfigurationManagerAttributes
                {
                    Order = _order,
                    ReadOnlyProvider = readOnly,
                }));
            // Each setting in a section gets a lower Order than the previous one, so the Configuration
            // Manager keeps their declaration order instead of listing them alphabetically.
            _order -= DamageKinds;
            // oldLocations holds pairs of section and key; a null section skips its pair, which
            // lets callers fill a slot with nothing.
            for (int i = 0; oldLocations != null && i + 1 < oldLocations.Length; i += 2)
            {
                string raw;
                // TakeOrphan removes the old entry even if its value later fails to convert, so a
                // bad old value is dropped from the file.
                if (oldLocations[i] != null && TakeOrphan(oldLocations[i], oldLocations[i + 1], out raw))
                {
                    try
                    {
                        // The raw text is parsed as the entry's own type, so an old string such as
                        // "true" can load into a bool entry.
                        entry.SetSerializedValue(raw);
                    }
                    catch (Exception)
                    {
                        // An old value that no longer converts, falls back to the new setting's default.
                    }
                }
            }
            return entry;
        }

        // BepInEx keeps in each config file the lines whose setting no longer exists in the plugin, on every
        // save. These read and drop those leftovers.
        private Dictionary<ConfigDefinition, string> Orphans()
        {
            // OrphanedEntries is reached through reflection; if the property is missing or has
            // another type, this yields null and every caller treats that as having no leftovers.
            var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(Config)
                as Dictionary<ConfigDefinition, string>;
            return orphans;
        }

        // Drops every leftover in one section.
        private void DropSection(string section)
        {
            var orphans = Orphans();
            if (orphans == null)
            {
                return;
            }
            // The keys are copied to a list first, since removing from a Dictionary while
            // enumerating it throws.
            foreach (ConfigDefinition key in new List<ConfigDefinition>(orphans.Keys))
            {
                if (key.Section == section)
                {
                    orphans.Remove(key);
                }
            }
        }

        // Moves leftovers from one section to another, keeping values already re-bound in the new one.
        private void MoveSection(string from, string to)
        {
            var orphans = Orphans();
            if (orphans == null)
            {
                return;
            }
            foreach (ConfigDefinition key in new List<ConfigDefinition>(orphans.Keys))
            {
                if (key.Section != from)
                {
                    continue;
                }
                // Same key under the new section name.
                var moved = new ConfigDefinition(to, key.Key);
                // An entry already waiting under the target wins: with "A/x" and "B/x" both
                // present, MoveSection("A", "B") keeps B's value and drops A's.
                if (!orphans.ContainsKey(moved))
                {
                    orphans[moved] = orphans[key];
                }
                // The source entry is removed in both cases, so nothing stays under the old
                // section.
                orphans.Remove(key);
            }
        }

        /// <summary>
        /// Works because Bind puts a ConfigurationManagerAttributes object in the tags; setting
        /// IsAdvanced changes that object in place, and an entry without one is left as it was.
        /// </summary>
        private static void MarkAdvanced(ConfigEntryBase entry)
        {
            foreach (object tag in entry.Description.Tags)
            {
                if (tag is ConfigurationManagerAttributes attributes)
                {
                    attributes.IsAdvanced = true;
                }
            }
        }

        private static bool IsTrue(string value)
        {
            // Trims and ignores case, so " TRUE " counts; null gives false, since the comparison
            // then gets null.
            return string.Equals(value?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Like TakeOrphan but leaves the entry in place, so a caller can check the value before
        /// deciding to take it.
        /// </summary>
        private bool PeekOrphan(string section, string key, out string value)
        {
            value = null;
            var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(Config)
                as Dictionary<ConfigDefinition, string>;
            return orphans != null && orphans.TryGetValue(new ConfigDefinition(section, key), out value);
        }

        // Reads a leftover entry's value, removing the entry so the file stops carrying it.
        private bool TakeOrphan(string section, string key, out string value)
        {
            // The out value is null whenever the result is false.
            value = null;
            var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(Config)
                as Dictionary<ConfigDefinition, string>;
            var definition = new ConfigDefinition(section, key);
            if (orphans == null || !orphans.TryGetValue(definition, out value))
            {
                return false;
            }
            orphans.Remove(definition);
            return true;
        }

        /// <summary>
        /// Looks up the field once and caches it; while HudDataType is null it returns null without
        /// caching, so a later access tries again.
        /// </summary>
        private static FieldInfo HoverTimerField => _hoverTimerField
            ?? (HudDataType != null ? _hoverTimerField = AccessTools.Field(HudDataType, "m_hoverTimer") : null);

        // Called right before this character's health changes: records how full its bar looked, seeding the
        // lag stripe for the hit about to land.
        private static void RememberTrailBeforeHit(HealthSample sample, Character target,
            float previousHp, float currentHp, float now)
        {
            // Only a drop that leaves the target alive seeds anything: a heal, no change or a
            // killing hit returns early.
            if (sample == null || target == null || currentHp <= 0f || previousHp <= currentHp)
            {
                return;
            }
            // A max of zero or less would make the share below undefined, so it returns.
            float maxHp = target.GetMaxHealth();
            if (maxHp <= 0f)
            {
                return;
            }
            // Example: 80 HP to 50 HP with max 100 stores 0.8. The seed is valid for 3 seconds
            // from now, checked against Time.unscaledTime in RevealOnHit.
            sample.TrailBeforeShare = Mathf.Clamp01(previousHp / maxHp);
            sample.TrailSeedPending = true;
            sample.TrailSeedUntil = now + 3f;
            // Keeps the bar up and seeds its lag stripe.
            Instance?.RevealOnHit(target, sample);
        }

        // Keeps the game's own reveal going for the given seconds by holding back its hover timer.
        private static void KeepShownByGame(EnemyUiState state, float seconds)
        {
            // Lowering the timer only ever extends the reveal: if m_hoverShowDuration were 5 and
            // seconds 3, the floor is 2, a timer at 4.1 is set back to 2, and a timer at 1 is left
            // alone.
            EnemyHud hud = EnemyHud.instance;
            // Any missing piece (no HUD, no record, no reader or field) makes this do nothing
            // rather than fail.
            if (hud == null || state == null || state.HudRecord == null || HoverTimer == null
                || HoverTimerField == null)
            {
                return;
            }
            float floor = hud.m_hoverShowDuration - seconds;
            if (HoverTimer(state.HudRecord) > floor)
            {
                HoverTimerField.SetValue(state.HudRecord, floor);
            }
        }

        // Keeps a hit creature's bar up and seeds its lag stripe from the health it had before the hit.
        private void RevealOnHit(Character c, HealthSample sample)
        {
            // Only creature nameplates (EnemyKind.Enemy) with a built GUI take part; players and
            // bosses return here.
            if (c == null || sample == null || !_states.TryGetValue(c, out EnemyUiState state)
                || state == null || state.Gui == null || state.Kind != EnemyKind.Enemy)
            {
                return;
            }
            // The bar is kept up on every hit, even when the trail seed below is stale or used.
            KeepShownByGame(state, 3f);
            if (!sample.TrailSeedPending)
            {
                return;
            }
            // The seed is used once per hit: clearing it here stops a second call from reseeding
            // the same hit.
            sample.TrailSeedPending = false;
            // A seed older than its 3-second window, or a character that died in the meantime,
            // isn't used.
            if (Time.unscaledTime > sample.TrailSeedUntil || c.GetHealth() <= 0f)
            {
                return;
            }
            // Show the nameplate and seed the slow bar from the health before the hit.
            if (!state.Gui.activeSelf)
            {
                // Stars are applied before the GUI is shown, so it doesn't first appear without
                // them.
                ApplyLevelStars(state, c);
                state.Gui.SetActive(true);
            }
            Transform bobj = state.HealthRect != null ? state.HealthRect.Find("health_slow") : null;
            GuiBar bar = bobj != null ? bobj.GetComponent<GuiBar>() : null;
            // Needs the game's slow "health_slow" bar with smooth draining on; otherwise there is
            // no lag stripe to seed.
            if (bar == null || !bar.m_smoothDrain || bar.m_bar == null)
            {
                return;
            }
            float now = c.GetHealthPercentage();
            // Only when the health dropped and the slow bar isn't already trailing.
            float before = sample.TrailBeforeShare;
            // The 0.002 margin ignores tiny drops: before 0.8 and now 0.5 continues, while before
            // 0.501 and now 0.5 returns.
            if (before <= now + 0.002f)
            {
                return;
            }
            // If the slow bar is still above the current health, it is already trailing, and
            // overwriting it would cut its stripe short.
            if (bar.GetSmoothValue() > now + 0.002f)
            {
                return;
            }
            // Sets the slow bar's value, restarts its delay from m_changeDelay (at least 0) and
            // sizes it to match: with before 0.8 the stripe starts at 80% of the bar width.
            SlowSmoothValue(bar) = before;
            SlowDelayTimer(bar) = Mathf.Max(0f, bar.m_changeDelay);
            bar.m_bar.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, SlowBarWidth(bar) * before);
        }

        // Keeps a creature's bar up after you parry its attack.
        private void RevealOnParry(Character c)
        {
            // Same filter as for hits, but a parry has no health sample, so only the game's reveal
            // is extended.
            if (c == null || !_states.TryGetValue(c, out EnemyUiState state) || state == null
                || state.Kind != EnemyKind.Enemy)
            {
                return;
            }
            KeepShownByGame(state, 3f);
        }

        private static bool AffectsTarget(StatusEffect se)
        {
            // Whether an effect changes the character itself: its resistances, speed, damage, stagger or armor.
            if (se == null || se.m_icon == null || StatusBit(se.NameHash()) != 0 || se is SE_Shield)
            {
                return false;
            }
            // Harpooned counts even though it isn't checked by the stat tests below.
            if (se is SE_Harpooned)
            {
                return true;
            }
            if (!(se is SE_Stats stats))
            {
                return false;
            }
            HitData.DamageTypes d = stats.m_percentigeDamageModifiers;
            // Each field is compared to its neutral value: 0 for added or percent values, and 1
            // for m_damageModifier, which multiplies; any one difference, such as +10% slash
            // taken, is enough.
            return stats.m_mods.Count > 0 || stats.m_speedModifier != 0f || stats.m_damageModifier != 1f
                || stats.m_staggerModifier != 0f || stats.m_addArmor != 0f || stats.m_armorMultiplier != 0f
                || d.m_damage != 0f || d.m_blunt != 0f || d.m_slash != 0f || d.m_pierce != 0f || d.m_chop != 0f
                || d.m_pickaxe != 0f || d.m_fire != 0f || d.m_frost != 0f || d.m_lightning != 0f
                || d.m_poison != 0f || d.m_spirit != 0f;
        }

        // Whether an effect shows among the other effects: for creatures, wet and effects that change them;
        // for players, their own list.
        private bool CountsAsOther(StatusEffect se, Character c)
        {
            // The same exclusions as AffectsTarget, checked first so players also skip status-bit
            // effects and shields.
            if (se == null || se.m_icon == null || StatusBit(se.NameHash()) != 0 || se is SE_Shield)
            {
                return false;
            }
            int hash = se.NameHash();
            if (!(c is Player))
            {
                // Creatures also show wet, which has no stat change, alongside the effects that
                // pass AffectsTarget.
                return hash == SEMan.s_statusEffectWet || AffectsTarget(se);
            }
            // For players, only effects with a slot in PlayerSlot count.
            return PlayerSlot(se, (Player)c) >= 0;
        }

        // Where a player's effect sits in the row: Rested, Encumbered, the Forsaken power, Wet, Cold or
        // Freezing.
        private static int PlayerSlot(StatusEffect se, Player p)
        {
            // The checks run in slot order, so a hash that matched two of them would take the
            // lower slot.
            int hash = se.NameHash();
            if (hash == SEMan.s_statusEffectRested)
            {
                return 0;
            }
            if (hash == SEMan.s_statusEffectEncumbered)
            {
                return 1;
            }
            // The Forsaken power is whatever the player's guardian power HUD reports, so its hash
            // is compared at call time.
            p.GetGuardianPowerHUD(out StatusEffect power, out _);
            if (power != null && power.NameHash() == hash)
            {
                return 2;
            }
            if (hash == SEMan.s_statusEffectWet)
            {
                return 3;
            }
            if (hash == SEMan.s_statusEffectCold || hash == SEMan.s_statusEffectFreezing)
            {
                // Cold and freezing share the last slot; -1 means the effect has no place in a
                // player's row.
                return 4;
            }
            return -1;
        }

        // Order of an effect among the other effects: a player's slot, 0 for creatures.
        private int OtherPriority(StatusEffect se, Character c)
        {
            // All creature effects share priority 0, so their order among the other effects is not
            // set here.
            return c is Player ? PlayerSlot(se, (Player)c) : 0;
        }
    }
}

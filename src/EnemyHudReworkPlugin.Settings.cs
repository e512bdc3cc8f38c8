/*
 * Registers every plugin setting with BepInEx and carries values over from older keys, then
 * supplies the helpers that reveal a creature's bar after a hit or parry and that decide which
 * status effects show as other effects. Old values are read from ConfigFile's orphan table, which
 * holds keys found in the file that no entry is bound to. They must be taken before or while the
 * matching new entry is bound, and retired keys are dropped before the final Config.Save. Binding
 * shares the _order counter, which gives each entry its place in the ConfigurationManager list.
 * The reveal helpers use the per-character _states table: a recorded pre-hit health share is
 * turned into a slow-bar trail and a longer show timer on the game's own HUD record.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EnemyHudRework
{
    public sealed partial class EnemyHudReworkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Binds the sections in order, moves each old value into its new entry, then drops retired
        /// keys and saves. _order is reset to 1000 at the start of each section, so every section
        /// numbers its entries from the same top value.
        /// </summary>
        private void BindConfig()
        {
            MigrateLayout();
            // These old keys are read and removed here, but they are only applied further down,
            // once _nameColorMode and _uppercaseNames exist to receive them.
            TakeOrphan("Features", "NameAwarenessColors", out string oldAwareness);
            TakeOrphan("Features", "UppercaseEnemyNames", out string oldUppercase);

            _order = 1000;
            _preset = Bind("01 - General", "Preset", "Author's Choice", "Author's Choice applies my preferred settings, Vanilla a vanilla-style starting point. Picking either one overwrites the settings below.", new AcceptableValueList<string>("Author's Choice", "Vanilla"), null, "General", "Preset");
            Config.SettingChanged += OnPresetSettingChanged;
            // Any change to any setting in this file marks weakness data dirty, drops cached hit
            // predictions and bumps _layoutVersion, so every derived display value is rebuilt
            // however small the change.
            Config.SettingChanged += (s, e) =>
            {
                MarkAllWeaknessDirty();
                InvalidatePredictions();
                _layoutVersion++;
            };

            _order = 1000;
            _transparentBackground = Bind("02 - Nameplates", "Transparent background", true, "Make the gray background behind every bar the mod touches (health, stagger, bubble) see-through, like your own HUD bars.", null, null, "Bars", "Transparent bar background");
            _enemyHealthDisplayMode = Bind("02 - Nameplates", "Creature HP numbers", "Current HP", "HP numbers on creature bars: current HP, current/max HP, percentage, or None.", new AcceptableValueList<string>(HealthTextModes), null, "Enemy Health Bar", "Health display");
            _playerHealthDisplayMode = Bind("02 - Nameplates", "Player HP numbers", "Current HP/Max HP", "HP numbers on other players' bars: current HP, current/max HP, percentage, or None.", new AcceptableValueList<string>(HealthTextModes), null, "Player Health Bar", "Health display");
            _doubleEnemyHealthBar = Bind("02 - Nameplates", "Double size creature bars", true, "Doubles the thickness of creature health bars while keeping their width.", null, null, "Enemy Health Bar", "Double size");
            _doublePlayerHealthBar = Bind("02 - Nameplates", "Double size player bars", true, "Doubles the thickness of other players' health bars while keeping their width.", null, null, "Player Health Bar", "Double size");
            _uppercaseNames = Bind("02 - Nameplates", "Uppercase creature names", false, "Show creature names in uppercase.", null, null, "Enemy Health Bar", "Uppercase names");
            _starCount = Bind("02 - Nameplates", "Star count past two stars", true, "Creatures with more than two stars (from level mods) show one star and the count next to it, instead of the game's nothing. Also keeps other mods from switching the stars around. Off is the game's own stars.", null, null);
            // Turning star counting on or off re-applies the level stars to every tracked state
            // that still has a character, so bars already on screen switch style at once instead
            // of waiting for a new bar.
            _starCount.SettingChanged += (s, e) =>
            {
                foreach (EnemyUiState state in _states.Values)
                {
                    if (state != null && state.Character != null)
                    {
                        ApplyLevelStars(state, state.Character);
                    }
                }
            };
            _criticalHitFlash = Bind("02 - Nameplates", "Critical hit flash", true, "A creature bar's frame flashes white, like the game's own flashes, when a backstab or a hit on a staggered creature lands. Never on the killing blow.", null, null, "Enemy Health Bar", "Critical hit flash");
            _statusEffects = Bind("02 - Nameplates", "Status effects", true, "Icons left of a creature's or player's health bar while they're burning, frozen, shocked, poisoned or hit by spirit: the same icons as those damage types. With Icon style on Game icons, the game's own status icons instead. Other players need Enemy HUD for theirs to show.", null, null);
            _otherEffects = Bind("02 - Nameplates", "Other status effects", true, "The game's icons, right of the health bar, for other effects that change the creature or player itself: its resistances, speed, damage, stagger or armor (wet, tarred, harpooned, resistance meads...). Effects that don't (cold, rested...) aren't shown, except wet, which makes fire burn faster. Players have their own list, see Player nameplate effects.", null, null);
            _playerEffects = Bind("02 - Nameplates", "Player nameplate effects", true, "Up to four icons right of other players' health bars, in this exact order: Rested; active Forsaken powers; active potion buffs (Ratatosk, Lightfoot, etc.); potion cooldowns (healing, stamina, eitr, etc.); Wet/Cold/Freezing; Encumbered/Tarred/Harpooned. No other effects. Forsaken powers, potion buffs and cooldowns cycle independently every 0.5 seconds when needed. Other players need Enemy HUD to share their effects.", null, null);
            _nameColorMode = Bind("02 - Nameplates", "Awareness display", NameColorMode.Pastel, "How a creature shows that it noticed you. Pastel: soft name colors. Normal: stronger Valheim name colors. Icons: the vanilla awareness icons. None: nothing.", null, null, "Enemy Health Bar", "Awareness display");
            // The old value is a string: "Normal" maps to Normal and "Pastel" to Pastel. Any other
            // stored text, for example "Off", falls through to Icons.
            if (oldAwareness != null)
            {
                _nameColorMode.Value = oldAwareness == "Normal" ? NameColorMode.Normal : oldAwareness == "Pastel" ? NameColorMode.Pastel : NameColorMode.Icons;
            }
            if (oldUppercase != null)
            {
                // The comparison ignores case but does not trim, so " true" with a leading space
                // reads as false here, unlike IsTrue.
                _uppercaseNames.Value = string.Equals(oldUppercase, "true", StringComparison.OrdinalIgnoreCase);
            }

            _order = 1000;
            _bossHealthDisplayMode = Bind("03 - Boss Bar", "HP numbers", "Current HP/Max HP", "HP numbers on boss bars: current HP, current/max HP, percentage, or None.", new AcceptableValueList<string>(HealthTextModes), null, "Boss Health Bar", "Health display");
            // Position is greyed out only when HP numbers are "None" and DPS is "Off", since
            // nothing is then drawn to position. _bossDpsMode is bound on the next line, so the
            // null checks keep the provider from failing if it is asked before that.
            _bossHealthTextPosition = Bind("03 - Boss Bar", "HP numbers position", BossHealthTextPosition.Tracked, "Tracked follows the right edge of the boss health fill, never past the bar's left end. Centered keeps the HP numbers and DPS in the middle of the bar.", null, () => _bossHealthDisplayMode != null && _bossHealthDisplayMode.Value == "None" && _bossDpsMode != null && _bossDpsMode.Value == "Off", "Boss Health Bar", "Health counter position");
            _bossDpsMode = Bind("03 - Boss Bar", "DPS", "On + DPS", "Damage per second under the boss HP numbers, from all damage the boss takes. On shows the number (230), On + DPS adds the label (230 DPS).", new AcceptableValueList<string>("On", "On + DPS", "Off"), null, "DPS Meter", "Boss DPS");
            _bossNameColorMode = Bind("03 - Boss Bar", "Name color", BossNameColorMode.White, "Boss name color: Pastel is soft pink, Vanilla is Valheim red, White is white.", null, null, "Boss Health Bar", "Boss name color");

            _order = 1000;
            // The lambda reads the field when it is called, not when it is created, so it can be
            // built before _staggerBarEnabled is bound. Until then it returns false, leaving the
            // overlay editable.
            Func<bool> staggerBarOff = () => _staggerBarEnabled != null && !_staggerBarEnabled.Value;
            _staggerBarEnabled = Bind("04 - Custom Bars", "Stagger bar", true, "A stagger meter under creature and player health bars, styled after your own. It fills as they take stagger damage and flashes when they stagger.", null, null, "Stagger Bar", "Enabled");
            _staggerRecoveryEnabled = Bind("04 - Custom Bars", "Stagger recovery overlay", true, "During a stagger, a yellow layer recedes across the stagger bar over the creature's real stagger time (the window in which your hits deal double damage).", null, staggerBarOff, "Stagger Bar", "Recovery overlay");
            BindBubbleConfig("04 - Custom Bars");

            _order = 1000;
            // All three old visibility keys are taken before binding so they are removed from the
            // orphan table whether or not they end up being used.
            bool hasOldShowOnDamage = TakeOrphan(EnemyBarsLayoutEnemyBars, "Show on damage", out string oldShowOnDamage);
            bool hasOldShowOnParry = TakeOrphan(EnemyBarsLayoutEnemyBars, "Show on parry", out string oldShowOnParry);
            bool hasOldEnemyShowOnDamage = TakeOrphan("Enemy Health Bar", "Show on damage", out string oldEnemyShowOnDamage);
            _showOnDamage = Bind("05 - Visibility", "Reveal on hit or parry", true, "Show a creature's bar for 3 seconds after you hit it or parry its attack; each one restarts the timer. While revealed it also counts as hovered for the hover settings below.", null, null);
            if (hasOldShowOnDamage || hasOldShowOnParry || hasOldEnemyShowOnDamage)
            {
                // The EnemyBarsLayoutEnemyBars damage key wins over the Enemy Health Bar one. The result is on if either
                // old damage or parry was on. For example, damage false and parry true gives true.
                // A missing value reads as false.
                _showOnDamage.Value = IsTrue(hasOldShowOnDamage ? oldShowOnDamage : oldEnemyShowOnDamage) || IsTrue(oldShowOnParry);
            }
            _showOnDamage.SettingChanged += (s, e) => OnShowOnDamageChanged();
            // Parry reveal has no entry of its own. Both fields point at the same entry, so the
            // one "Reveal on hit or parry" switch drives both.
            _showOnParry = _showOnDamage;
            _keepNameplatesOnScreen = Bind("05 - Visibility", "Keep nameplates on screen", true, "Keep visible creature nameplates within the screen edges. Ones above the screen slide along the top edge.", null, null, "Enemy Health Bar", "Keep bars on screen");
            _farHover = Bind("05 - Visibility", "Show far creatures you look at", true, "A creature's bar also shows when you look at it from further away than the game shows bars (up to 50 m, as far as the game lets you look at creatures). It goes away again when you look away (after the hover delay).", null, null);
            _dynamicHp = Bind("05 - Visibility", "Creature HP numbers only on hover", false, "HP numbers only show on the creature you're looking at, or just hit or parried. Bosses always show theirs.", null, null);
            _playerDynamicHp = Bind("05 - Visibility", "Player HP numbers only on hover", false, "HP numbers on other players' bars only show on the player your crosshair is on.", null, null);
            _dynamicIcons = Bind("05 - Visibility", "Damage icons only on hover", false, "Damage type icons only show on the creature you're looking at, or just hit or parried. Bosses always show theirs. Works together with Limited mode.", null, null);
            _enemyAimFade = Bind("05 - Visibility", "Fade creature nameplates unless hovered", false, "Dim creature nameplates to 10% unless you're looking at that creature, or just hit or parried it. Bosses always show fully.", null, null);
            _playerNameplateAimFade = Bind("05 - Visibility", "Fade player nameplates unless hovered", true, "Dim other players' nameplates to 10% unless your crosshair is on them.", null, null, "Player Health Bar", "Fade unfocused player nameplates");

            _order = 1000;
            bool hasOldEnemyWeak = TakeOrphan(EnemyBarsLayoutWeaknessIcons, "Enemy weaknesses", out string oldEnemyWeak);
            bool hasOldEnemyResist = TakeOrphan(EnemyBarsLayoutWeaknessIcons, "Enemy resistances", out string oldEnemyResist);
            bool hasOldBossWeak = TakeOrphan(EnemyBarsLayoutWeaknessIcons, "Boss weaknesses", out string oldBossWeak);
            bool hasOldBossResist = TakeOrphan(EnemyBarsLayoutWeaknessIcons, "Boss resistances", out string oldBossResist);
            bool hasOldWeakIcons = TakeOrphan("Enemy Health Bar", "Weakness icons", out string oldWeakIcons);
            bool hasOldResistIcons = TakeOrphan("Enemy Health Bar", "Resistance icons", out string oldResistIcons);
            // Only an old true/false value is taken out of the orphan table. Any other stored
            // value is left in place under the same section and key for the Bind below to load,
            // and a boolean text could not be read as a WeaponFocus.
            bool hasOldLimitedMode = PeekOrphan(SecWeak, "Limited mode", out string oldLimitedMode) && (oldLimitedMode == "true" || oldLimitedMode == "false") && TakeOrphan(SecWeak, "Limited mode", out oldLimitedMode);
            _limitedMode = Bind(SecWeak, "Limited mode", WeaponFocus.Highlight, "The damage types your weapon in hand (plus its ammo) can deal. Highlight: their icons are a little bigger and brighter, every other icon still shows. Limited: only their icons show. Off: all icons the same.", null, null);
            if (hasOldLimitedMode)
            {
                if (oldLimitedMode == "true" || oldLimitedMode == "false")
                {
                    // Maps the old boolean onto the three-way setting: "true" becomes Limited and
                    // "false" becomes Off. Highlight is never produced by migration.
                    _limitedMode.Value = IsTrue(oldLimitedMode) ? WeaponFocus.Limited : WeaponFocus.Off;
                }
            }
            _limitedMode.SettingChanged += (s, e) => OnLimitedModeChanged();
            _hitResponse = Bind(SecWeak, "Hit response", true, "When a creature is hit by a damage type it's weak to, that icon flashes white and swells for a moment; types it resists or is immune to go darker and shrink instead.", null, null);
            _enemyIconShow = Bind(SecWeak, "Nameplate icons", IconShow.Both, "Damage type icons at the right end of a nameplate's star row: weaknesses in color, resistances in faint gray. Read from the creature itself, so modded creatures work too.", null, null);
            _playerIcons = Bind(SecWeak, "Resistances for player nameplates", true, "Shows other players' damage type icons too, with the same settings as other nameplates: what their armor and status effects make them weak or resistant to. Limited mode doesn't apply to them, as they're there to help in multiplayer.", null, null);
            _bossIconShow = Bind(SecWeak, "Boss icons", IconShow.Both, "Damage type icons on boss bars: weaknesses left of the name, resistances right of it.", null, null);
            // An old key that is missing counts as shown. The EnemyBarsLayoutWeaknessIcons key wins over the Enemy Health
            // Bar one when both exist.
            if (hasOldEnemyWeak || hasOldEnemyResist || hasOldWeakIcons || hasOldResistIcons)
            {
                // Each side is worked out separately. For example, an old enemy weakness key of
                // "false" with no resistance key at all gives ToIconShow(false, true).
                _enemyIconShow.Value = ToIconShow(hasOldEnemyWeak || hasOldWeakIcons ? IsTrue(hasOldEnemyWeak ? oldEnemyWeak : oldWeakIcons) : true, hasOldEnemyResist || hasOldResistIcons ? IsTrue(hasOldEnemyResist ? oldEnemyResist : oldResistIcons) : true);
            }
            if (hasOldBossWeak || hasOldBossResist)
            {
                // Boss keys have a single old location, so each present key is read with IsTrue
                // and a missing one counts as true.
                _bossIconShow.Value = ToIconShow(hasOldBossWeak ? IsTrue(oldBossWeak) : true, hasOldBossResist ? IsTrue(oldBossResist) : true);
            }
            _immunityShow = Bind(SecWeak, "Immunities", ImmunityShow.Notable, "Damage types a creature is immune to, as darker icons after its resistances. Notable only leaves out spirit, chop and pickaxe, which most creatures are immune to; All shows every immunity. With All, Limited mode is recommended to keep it uncluttered.", null, null);
            _iconStyle = Bind(SecWeak, "Icon style", IconStyle.Shapes, "The look of every icon the mod draws: weaknesses, resistances, immunities and status effects. Shapes are made to be told apart at a glance at this size, with the shapes and colors set in Icon Shapes and Colors. Game icons uses the game's own skill and status effect icons instead (axe for chop, clubs for blunt, the poison effect for poison, ectoplasm for spirit...). NOT recommended: they are detailed pictures, hard to tell apart this small.", null, null);
            _iconStyle.SettingChanged += (s, e) => RefreshIconLook();
            _tooltipIcons = Bind(SecWeak, "Icons in item tooltips", true, "Item tooltips show each damage type's icon in front of its line (\"Slash: 20\"), in the icon style and colors set here.", null, null);
            BindHitPredictionConfig(SecPredict);
            BindColorSections();

            _order = 1000;
            _hpFontScale = Bind(SecTuning, "Text size", 1.267f, "Scale of the mod's numbers: HP numbers on all bars and the boss DPS. 1.0 is the original size.", new AcceptableValueRange<float>(0.5f, 2.5f), null, "Text", "HP and percent font size");
            // The DPS text shares the HP text size entry, so one slider scales both.
            _dpsFontScale = _hpFontScale;
            _iconScale = Bind(SecTuning, "Icon size", 1f, "Size of the damage type icons, relative to the level stars. 1.0 is exactly star size.", new AcceptableValueRange<float>(0.5f, 2f), null);
            _iconsPerRow = Bind(SecTuning, "Icons per row", 4, "How many icons fit in a creature's star row before the next row starts below.", new AcceptableValueRange<int>(1, 9), null);
            _starRowHeight = Bind(SecTuning, "Star row height", -2f, "Height of the level stars and damage type icons under the bar. 0 is the vanilla height; lower numbers move them down, higher up. They still drop below the stagger bar when it shows.", new AcceptableValueRange<float>(-12f, 12f), null);
            _staggerVerticalOffset = Bind(SecTuning, "Stagger bar gap", 8f, "Space between the health bar and the stagger bar. Higher moves the stagger bar lower; the star row moves with it.", new AcceptableValueRange<float>(0f, 24f), null, "Stagger Bar", "VerticalOffset");
            _bossIconHeight = Bind(SecTuning, "Boss icon height", -2f, "Height of the boss icons. 0 stands them on the name's baseline; lower moves them down.", new AcceptableValueRange<float>(-20f, 20f), null);
            _bossIconSpacing = Bind(SecTuning, "Boss icon spacing", 3f, "Space between the boss name and its icons, on both sides. Higher moves weaknesses further left and resistances further right.", new AcceptableValueRange<float>(-10f, 40f), null);
            _lookAwayDelay = Bind(SecTuning, "Hover delay", 0f, "For the hover settings in Visibility: how many seconds a creature or player still counts as hovered after you look away (or after a hit or parry reveal ends). 0 is right away.", new AcceptableValueRange<float>(0f, 3f), null);
            // Four delay fields point at the one "Hover delay" entry, so every hover-based delay
            // follows that single value.
            _dynamicDelay = _dynamicHpDelay = _playerAimDelay = _lookAwayDelay;
            _limitedDelay = Bind(SecTuning, "Limited mode delay", 0f, "How many seconds icons for a weapon you switched away from stay shown in Limited mode. 0 hides them right away.", new AcceptableValueRange<float>(0f, 3f), null);

            _order = 1000;
            // The old locations are tried in pairs from left to right, and each found value is
            // written over the last. If both old keys exist, the "11 - Multiplayer" one is applied
            // last and wins.
            _syncInfo = Bind(SecSync, "Sync info", true, "Share what only your game knows with other players who have Enemy HUD: stagger, bubbles, status effects, critical hits and hit responses of creatures your game runs. Off keeps it all to yourself (and others won't see those for your creatures).", null, null, "Multiplayer", "SyncStaggerPercentage", "11 - Multiplayer", "Sync stagger");

            _order = 1000;
            _debugBossHealthBar = Bind(SecDebug, "Test boss bar", false, "Show a test boss bar using your own character's health and resistances.", null, null, "Debug", "(Debug) Player boss health bar", "12 - Debug", "Test boss bar");
            _debugSeeOwnHealthBar = Bind(SecDebug, "See your own nameplate", false, "Show your own multiplayer nameplate above your character.", null, null, "Debug", "See your own nameplate", "12 - Debug", "See your own nameplate");
            // Both debug entries are flagged advanced after binding, through the attributes object
            // Bind stored in their description tags.
            MarkAdvanced(_debugBossHealthBar);
            MarkAdvanced(_debugSeeOwnHealthBar);
            // Retired keys are removed from the orphan table before the save below, so they are no
            // longer held by ConfigFile when the file is written.
            DropRetiredSettings();
            Config.Save();
        }

        private void DropRetiredSettings()
        {
            // Flat list of section and key pairs: each even index is a section and the entry after
            // it is its key. Keep additions paired, or every later pair shifts by one.
            string[] retired = new string[]
            {
                "DPS Meter", "Enemy DPS",
                "DPS Meter", "Player DPS",
                "Text", "DPS font size",
                "Stagger Bar", "StarVerticalOffset",
                EnemyBarsLayoutStaggerBar, "Star row drop",
                "Enemy Health Bar", "Weakness display",
                "Enemy Health Bar", "Weakness ring",
                "Enemy Health Bar", "Weakness hit flash",
                "Enemy Health Bar", "Low-health priority threshold (%)",
                "Status Effects", "Enabled",
                "General", "Enabled",
                "Features", "HealthNumberMode",
                "Features", "ShowMaxHealth",
                "Features", "DoubleHealthBarThickness",
                "Features", "HealthDisplay",
                "Stagger Bar", "Color",
                "Stagger Bar", "Show recovery overlay",
                "Boss Health Bar", "Double size",
                EnemyBarsLayoutMultiplayer, "Sync interval (seconds)",
                EnemyBarsLayoutMultiplayer, "Sync minimum change",
                EnemyBarsLayoutAppearance, "Health segments",
                EnemyBarsLayoutAppearance, "Boss DPS text size",
                EnemyBarsLayoutStaggerBar, "Hide on unstaggerable enemies",
                EnemyBarsLayoutWeaknessIcons, "Damage icons in tooltips",
                "Stagger Bar", "Hide on unstaggerable enemies"
            };
            // Steps two at a time and stops when no full pair is left, so a trailing unpaired
            // string is ignored rather than read past the end.
            for (int i = 0; i + 1 < retired.Length; i += 2)
            {
                TakeOrphan(retired[i], retired[i + 1], out _);
            }
        }

        /// <summary>
        /// Binds one entry and gives it the current _order, then copies over any old value found in
        /// oldLocations, read as section and key pairs. A pair whose section is null is skipped,
        /// which allows optional old locations.
        /// </summary>
        private ConfigEntry<T> Bind<T>(string section, string key, T value, string description, AcceptableValueBase range = null, Func<bool> readOnly = null, params string[] oldLocations)
        {
            ConfigEntry<T> entry = Config.Bind(section, key, value, new ConfigDescription(description, range, new ConfigurationManagerAttributes { Order = _order, ReadOnlyProvider = readOnly }));
            // Each bind lowers the counter by DamageKinds, so entries in a section get strictly
            // falling Order values in bind order. With a reset to 1000, the first entry gets 1000
            // and the second 1000 minus DamageKinds.
            _order -= DamageKinds;
            // The oldLocations null check sits in the loop condition, so an explicit null array
            // simply skips migration. An odd final element is ignored, just as in
            // DropRetiredSettings.
            for (int i = 0; oldLocations != null && i + 1 < oldLocations.Length; i += 2)
            {
                if (oldLocations[i] != null && TakeOrphan(oldLocations[i], oldLocations[i + 1], out string oldValue))
                {
                    // An old value that cannot be parsed as the new type, or falls outside its
                    // range, throws here. It is discarded, leaving the entry at its loaded or
                    // default value, while the old key is still removed from the orphans.
                    try
                    {
                        entry.SetSerializedValue(oldValue);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return entry;
        }

        /// <summary>
        /// Reads ConfigFile's OrphanedEntries through reflection and returns null if the property
        /// is missing or of another type. Every caller treats null as having no orphans.
        /// </summary>
        private Dictionary<ConfigDefinition, string> Orphans()
        {
            return AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(Config) as Dictionary<ConfigDefinition, string>;
        }

        private void DropSection(string section)
        {
            Dictionary<ConfigDefinition, string> orphans = Orphans();
            if (orphans == null)
            {
                return;
            }
            // Keys are copied into a new list first because entries are removed during the loop,
            // and a Dictionary throws if it changes while being enumerated.
            foreach (ConfigDefinition definition in new List<ConfigDefinition>(orphans.Keys))
            {
                if (definition.Section == section)
                {
                    orphans.Remove(definition);
                }
            }
        }

        /// <summary>
        /// Moves every orphaned key of one section to another section with the same key names.
        /// Where the target already has that key, the target's value is kept and the source is
        /// still removed.
        /// </summary>
        private void MoveSection(string from, string to)
        {
            Dictionary<ConfigDefinition, string> orphans = Orphans();
            if (orphans == null)
            {
                return;
            }
            foreach (ConfigDefinition definition in new List<ConfigDefinition>(orphans.Keys))
            {
                if (definition.Section != from)
                {
                    continue;
                }
                ConfigDefinition moved = new ConfigDefinition(to, definition.Key);
                if (!orphans.ContainsKey(moved))
                {
                    orphans[moved] = orphans[definition];
                }
                orphans.Remove(definition);
            }
        }

        /// <summary>
        /// Sets IsAdvanced on each ConfigurationManagerAttributes tag of the entry. An entry bound
        /// without such a tag is left unchanged.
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

        /// <summary>
        /// Null reads as false. Surrounding spaces and case are ignored, so " TRUE " reads as true
        /// and "yes" or "1" read as false.
        /// </summary>
        private static bool IsTrue(string value)
        {
            return string.Equals(value?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Like TakeOrphan but leaves the key in the table, so a caller can check the value first
        /// and decide whether to take it.
        /// </summary>
        private bool PeekOrphan(string section, string key, out string value)
        {
            value = null;
            Dictionary<ConfigDefinition, string> orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(Config) as Dictionary<ConfigDefinition, string>;
            return orphans != null && orphans.TryGetValue(new ConfigDefinition(section, key), out value);
        }

        /// <summary>
        /// Returns true only when the key existed, with its raw string in value, and removes it so
        /// no later bind or save sees it. On a miss, value is null.
        /// </summary>
        private bool TakeOrphan(string section, string key, out string value)
        {
            value = null;
            Dictionary<ConfigDefinition, string> orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(Config) as Dictionary<ConfigDefinition, string>;
            ConfigDefinition definition = new ConfigDefinition(section, key);
            if (orphans == null || !orphans.TryGetValue(definition, out value))
            {
                return false;
            }
            orphans.Remove(definition);
            return true;
        }

        /// <summary>
        /// Looks up the game HUD record's m_hoverTimer field once and caches it. While HudDataType
        /// is null it returns null and tries again on the next call.
        /// </summary>
        private static FieldInfo HoverTimerField
        {
            get
            {
                if (_hoverTimerField == null && HudDataType != null)
                {
                    _hoverTimerField = AccessTools.Field(HudDataType, "m_hoverTimer");
                }
                return _hoverTimerField;
            }
        }

        /// <summary>
        /// Called with the health just before and after a change. It records the pre-hit share only
        /// for damage the target survives, then asks the plugin to reveal the bar.
        /// </summary>
        private static void RememberTrailBeforeHit(HealthSample sample, Character target, float previousHp, float currentHp, float now)
        {
            // Healing, no change and a killing blow all leave the sample untouched, so no trail is
            // seeded for them.
            if (sample == null || target == null || currentHp <= 0f || previousHp <= currentHp)
            {
                return;
            }
            float maxHealth = target.GetMaxHealth();
            if (maxHealth <= 0f)
            {
                return;
            }
            // Stored as a share of max health. For example, 80 HP before a hit on a 100 HP
            // creature stores 0.8, and a 3 second window opens for RevealOnHit to use it.
            sample.TrailBeforeShare = Mathf.Clamp01(previousHp / maxHealth);
            sample.TrailSeedPending = true;
            sample.TrailSeedUntil = now + 3f;
            Instance?.RevealOnHit(target, sample);
        }

        /// <summary>
        /// Keeps the game's own HUD record shown for at least the given seconds by lowering its
        /// hover timer. It does nothing if the HUD, the record or either timer accessor is missing.
        /// </summary>
        private static void KeepShownByGame(EnemyUiState state, float seconds)
        {
            EnemyHud hud = EnemyHud.instance;
            if (hud == null || state == null || state.HudRecord == null || HoverTimer == null || HoverTimerField == null)
            {
                return;
            }
            // The timer value that leaves exactly `seconds` before it reaches m_hoverShowDuration.
            // For example, a duration of 60 and 3 seconds gives 57.
            float shownTimer = hud.m_hoverShowDuration - seconds;
            // Only lowers the timer. A record with more time left than requested keeps it, so a
            // reveal never shortens a longer display.
            if (HoverTimer(state.HudRecord) > shownTimer)
            {
                HoverTimerField.SetValue(state.HudRecord, shownTimer);
            }
        }

        /// <summary>
        /// Extends the game's show timer for a hit creature, then uses a pending trail seed at most
        /// once to make the slow health bar drain from the pre-hit value.
        /// </summary>
        private void RevealOnHit(Character character, HealthSample sample)
        {
            // Only enemy states with a GUI are revealed.
            if (character == null || sample == null || !_states.TryGetValue(character, out EnemyUiState state) || state == null || state.Gui == null || state.Kind != HudKind.Enemy)
            {
                return;
            }
            KeepShownByGame(state, DamageShowSeconds);
            if (!sample.TrailSeedPending)
            {
                return;
            }
            // The seed is cleared before the remaining checks, so an expired seed or one for a
            // dead creature is thrown away rather than kept for a later hit.
            sample.TrailSeedPending = false;
            if (Time.unscaledTime > sample.TrailSeedUntil || character.GetHealth() <= 0f)
            {
                return;
            }
            // A hidden bar gets its level stars applied before it is switched on, so it does not
            // show stale stars for a frame.
            if (!state.Gui.activeSelf)
            {
                ApplyLevelStars(state, character);
                state.Gui.SetActive(true);
            }
            Transform slowTransform = state.HealthRect != null ? state.HealthRect.Find("health_slow") : null;
            GuiBar slowBar = slowTransform != null ? slowTransform.GetComponent<GuiBar>() : null;
            // Only a "health_slow" child with smooth drain turned on and a bar rect can show a
            // trail. Without those, the hit just keeps the bar shown.
            if (slowBar == null || !slowBar.m_smoothDrain || slowBar.m_bar == null)
            {
                return;
            }
            float current = character.GetHealthPercentage();
            float before = sample.TrailBeforeShare;
            // Needs the recorded share to exceed current health by more than 0.002 of max health,
            // so rounding noise never starts a trail.
            if (before <= current + 0.002f)
            {
                return;
            }
            slowBar.SetValue(current);
            // The target value is set first. If the smooth value still sits above current health,
            // the bar already shows a trail and is left as it is.
            if (slowBar.GetSmoothValue() > current + 0.002f)
            {
                return;
            }
            // Starts the trail at the pre-hit share, restarts the bar's change delay and sizes the
            // rect to match right away. For example, with a share of 0.8 the slow bar draws at 80%
            // width and drains toward current health after the delay.
            SlowSmoothValue(slowBar) = before;
            SlowDelayTimer(slowBar) = Mathf.Max(0f, slowBar.m_changeDelay);
            slowBar.m_bar.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, SlowBarWidth(slowBar) * before);
        }

        /// <summary>
        /// Parry reveals use a fixed 3 seconds and, unlike hits, need no GUI and seed no trail.
        /// Only enemy states are affected.
        /// </summary>
        private void RevealOnParry(Character character)
        {
            if (character != null && _states.TryGetValue(character, out EnemyUiState state) && state != null && state.Kind == HudKind.Enemy)
            {
                KeepShownByGame(state, 3f);
            }
        }

        /// <summary>
        /// Decides whether an effect changes the creature itself. Effects without an icon, those
        /// StatusBit gives a nonzero bit, and shields are excluded; harpooning always counts.
        /// </summary>
        private static bool AffectsTarget(StatusEffect se)
        {
            if (se == null || se.m_icon == null || StatusBit(se.NameHash()) != 0 || se is SE_Shield)
            {
                return false;
            }
            if (se is SE_Harpooned)
            {
                return true;
            }
            SE_Stats stats = se as SE_Stats;
            if (stats == null)
            {
                return false;
            }
            HitData.DamageTypes modifiers = stats.m_percentigeDamageModifiers;
            // Any non-neutral stat counts: a damage modifier entry, speed, damage multiplier other
            // than 1, stagger, added armor, armor multiplier, or any percentage damage modifier.
            // Effects that are not SE_Stats never count.
            return stats.m_mods.Count > 0 || stats.m_speedModifier != 0f || stats.m_damageModifier != 1f || stats.m_staggerModifier != 0f || stats.m_addArmor != 0f || stats.m_armorMultiplier != 0f
                || modifiers.m_damage != 0f || modifiers.m_blunt != 0f || modifiers.m_slash != 0f || modifiers.m_pierce != 0f || modifiers.m_chop != 0f || modifiers.m_pickaxe != 0f
                || modifiers.m_fire != 0f || modifiers.m_frost != 0f || modifiers.m_lightning != 0f || modifiers.m_poison != 0f || modifiers.m_spirit != 0f;
        }

        /// <summary>
        /// Applies the same exclusions as AffectsTarget. Players then use their own effect groups,
        /// with any group at 0 or above counting, while creatures count wet plus anything
        /// AffectsTarget accepts.
        /// </summary>
        private bool CountsAsOther(StatusEffect se, Character character)
        {
            if (se == null || se.m_icon == null || StatusBit(se.NameHash()) != 0 || se is SE_Shield)
            {
                return false;
            }
            if (character is Player)
            {
                return PlayerEffectGroup(se) >= 0;
            }
            return se.NameHash() == SEMan.s_statusEffectWet || AffectsTarget(se);
        }

        private static int OtherPriority(StatusEffect se, Character character)
        {
            return 0;
        }
    }
}

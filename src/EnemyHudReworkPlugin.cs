/*
 * Adds two features to the nameplate and HUD plugin: a damage-per-second readout under the boss
 * health bar, and tracking of protective bubbles (shield status effects) shared between peers. It
 * also declares the plugin's config entries and layout constants. For the DPS readout,
 * SetupBossDps clones a name label and subscribes to the boss's damage event; UpdateBossDps is
 * then called per boss state to add health lost, compute the rate with CurrentDps and place the
 * label with LayoutBossDps. DestroyBossDps must run before a state is dropped so the damage
 * handler is unsubscribed. For bubbles, the owning peer writes the shield's capacity, damage taken
 * and expiry into the character's ZDO through OnShieldChanged, and HasBubble reads them back on
 * any peer. OnCharacterStart, OnOwnerChanged and OnLocalSpawned resync those values whenever
 * ownership or spawning may have left them stale.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EnemyHudRework
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed partial class EnemyHudReworkPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "fenlaren.valheim.enemyhudrework";
        public const string PluginName = "Nova's Enemy HUD";
        public const string PluginVersion = "0.9.6";

        /// <summary>
        /// Static handle to the running plugin instance, for code that has no reference of its own.
        /// </summary>
        internal static EnemyHudReworkPlugin Instance;

        private Harmony _harmony;
        private ConfigEntry<NameColorMode> _nameColorMode;
        private ConfigEntry<bool> _uppercaseNames;
        private ConfigEntry<bool> _doubleEnemyHealthBar;
        private ConfigEntry<bool> _doublePlayerHealthBar;
        private const string StaggerZdoKey = "EnemyHudRework_Stagger";
        private const float HealthHeightMultiplier = 2f;
        private ConfigEntry<string> _enemyHealthDisplayMode;
        private ConfigEntry<string> _playerHealthDisplayMode;
        private ConfigEntry<string> _bossHealthDisplayMode;
        private const float PlayerLikeHideDelay = 1f;
        private ConfigEntry<BossHealthTextPosition> _bossHealthTextPosition;
        private ConfigEntry<BossNameColorMode> _bossNameColorMode;
        private ConfigEntry<bool> _debugBossHealthBar;
        private ConfigEntry<bool> _debugSeeOwnHealthBar;
        private ConfigEntry<bool> _staggerBarEnabled;
        private ConfigEntry<bool> _staggerRecoveryEnabled;
        private ConfigEntry<float> _staggerVerticalOffset;
        private ConfigEntry<bool> _transparentBackground;
        private ConfigEntry<float> _starRowHeight;
        /// <summary>
        /// Used as a default value, so a negative row height is a valid setting.
        /// </summary>
        private const float StarRowHeightDefault = -2f;
        private ConfigEntry<bool> _syncInfo;
        private const float SyncInterval = 0.1f;
        private const float SyncMinimumDelta = 0.01f;
        private const float FadedAlpha = 0.1f;
        private GameObject _debugBossGui;
        private EnemyUiState _debugBossState;
        private string _debugBossNameSource;
        private GuiBar _debugBossFast;
        private GuiBar _debugBossSlow;
        private bool _debugBossBarsSearched;

        /// <summary>
        /// Three timings used by UpdateBossDps and CurrentDps: a window ends after 3 seconds
        /// without a hit, a window shorter than 1 second is treated as 1 second, and a window of 3
        /// seconds or more is folded into a 1 second window.
        /// </summary>
        private const float DpsTimeoutSeconds = 3f;
        private const float DpsMinimumWindowSeconds = 1f;
        private const float DpsNormalizeAfterSeconds = 3f;
        private ConfigEntry<string> _bossDpsMode;
        private ConfigEntry<float> _dpsFontScale;

        private ConfigEntry<IconStyle> _iconStyle;
        private ConfigEntry<Color> _resistColor;
        /// <summary>
        /// Section names for config entries; several alias constants share the same string, so
        /// entries bound under either name end up in the same section of the config file.
        /// </summary>
        private const string SecGeneral = "01 - General";
        private const string SecEnemy = "02 - Nameplates";
        private const string SecHud = "03 - Boss Bar";
        private const string SecModded = "04 - Custom Bars";
        private const string SecVisibility = "05 - Visibility";
        private const string SecWeak = "06 - Damage Icons";
        private const string SecPredict = "07 - Hit Predictions";
        private const string SecIconColors = "08 - Icon Shapes and Colors";
        private const string SecTuning = "09 - Fine Tuning";
        private const string SecSync = "10 - Multiplayer";
        private const string SecDebug = "11 - Debug";
        /// <summary>
        /// These four repeat the values of SecEnemy, SecHud, SecModded and SecVisibility.
        /// </summary>
        private const string SecPlayer = "02 - Nameplates";
        private const string SecBoss = "03 - Boss Bar";
        private const string SecStagger = "04 - Custom Bars";
        private const string SecFocus = "05 - Visibility";
        /// <summary>
        /// Section names from earlier config layouts. BindBubbleConfig looks in one of them for a
        /// setting left over from a previous layout.
        /// </summary>
        private const string EnemyBarsLayoutGeneral = "01 - General";
        private const string EnemyBarsLayoutEnemyBars = "02 - Enemy Bars";
        private const string EnemyBarsLayoutWeaknessIcons = "03 - Weakness Icons";
        private const string EnemyBarsLayoutStaggerBar = "04 - Stagger Bar";
        private const string EnemyBarsLayoutBossBar = "05 - Boss Bar";
        private const string EnemyBarsLayoutPlayerNameplates = "06 - Player Nameplates";
        private const string EnemyBarsLayoutAppearance = "07 - Appearance";
        private const string EnemyBarsLayoutDamageIcons = "08 - Damage Icons";
        private const string EnemyBarsLayoutMultiplayer = "09 - Multiplayer";
        private const string EnemyBarsLayoutDebug = "10 - Debug";
        private const string EnemyBarsLayoutHitPredictions = "11 - Hit Predictions";
        private const string EnemyBarsLayoutBubbleBar = "12 - Bubble Bar";
        private const string FocusLayoutVisibility = "03 - Visibility";
        private const string FocusLayoutFocus = "04 - Focus";
        private const string FocusLayoutDamageIcons = "05 - Damage Icons";
        private const string FocusLayoutIconColors = "06 - Icon Shapes and Colors";
        private const string FocusLayoutStaggerBar = "07 - Stagger Bar";
        private const string FocusLayoutBossBar = "08 - Boss Bar";
        private const string FocusLayoutPlayerNameplates = "09 - Player Nameplates";
        private const string FocusLayoutHitPredictions = "10 - Hit Predictions";
        private const string FocusLayoutFineTuning = "11 - Fine Tuning";
        private const string CreatureBarsLayoutCreatureBars = "02 - Creature Bars";
        private const string CreatureBarsLayoutModdedBars = "03 - Modded Bars";
        private const string CreatureBarsLayoutVisibility = "04 - Visibility";
        private const string CreatureBarsLayoutFocus = "05 - Focus";
        private const string CreatureBarsLayoutBossBar = "07 - Boss Bar";
        private const string CreatureBarsLayoutPlayerNameplates = "08 - Player Nameplates";
        private const string CreatureBarsLayoutHitPredictions = "09 - Hit Predictions";
        private const string CreatureBarsLayoutIconColors = "10 - Icon Shapes and Colors";
        private const string CreatureBarsLayoutFineTuning = "11 - Fine Tuning";
        private const string CreatureBarsLayoutMultiplayer = "12 - Multiplayer";
        private const string CreatureBarsLayoutDebug = "13 - Debug";
        private const string InWorldLayoutNameplates = "02 - In-World Nameplates";
        private const string InWorldLayoutHud = "03 - HUD";
        private const string InWorldLayoutVisibility = "05 - Visibility";
        private int _order;
        private static FieldInfo _hoverTimerField;
        private ConfigEntry<bool> _otherEffects;
        private ConfigEntry<bool> _playerEffects;
        private const int MaxOtherEffects = 4;
        private const float ProbeStep = 0.016666668f;
        private const float ProbeLimit = 8f;
        private static Animator _probe;
        private const string PredictPrimary = "Primary, secondary while using it";
        private const string PredictSecondary = "Secondary, primary while using it";
        private ConfigEntry<bool> _hitPredictions;
        private ConfigEntry<string> _predictionAttack;
        private int _attackKind;
        private bool _baseValid;
        private HitData.DamageTypes _baseDamage;
        private ConfigEntry<bool> _predictionHighContrast;
        private ConfigEntry<string> _predictionRoll;
        private const string RollTypical = "Typical hit";
        private const string RollMinimum = "Weakest possible hit";
        private const int PlayerRested = 0;
        private const int PlayerPower = 1;
        private const int PlayerPotionBuff = 2;
        private const int PlayerPotionCooldown = 3;
        private const int PlayerWeather = 4;
        private const int PlayerEncumbered = 5;
        private bool _playerEffectTimerOn;
        private ConfigEntry<bool> _playerNameplateAimFade;
        private static GameCamera _crosshairCameraOwner;
        private static Camera _crosshairCamera;
        private ConfigEntry<string> _preset;
        private bool _applyingPreset;
        private const int RanksPresent = 1073741824;
        private ConfigEntry<bool> _dynamicHp;
        private ConfigEntry<bool> _starCount;
        private ConfigEntry<bool> _enemyAimFade;
        private ConfigEntry<bool> _playerDynamicHp;
        private ConfigEntry<float> _playerAimDelay;
        private ConfigEntry<float> _lookAwayDelay;
        private ConfigEntry<float> _dynamicHpDelay;
        private Character _looked;
        private bool _hadPlayerNameplate;
        private static uint _localRevision;
        private const int PruneAt = 256;
        private ConfigEntry<bool> _statusEffects;
        private ConfigEntry<bool> _tooltipIcons;
        private const string TooltipRoom = "<space=1.3em>";
        private const float DamageShowSeconds = 3f;
        private const string CriticalRpc = "NovaEnemyHUD_Crit";
        private bool _reportedHitReveal;
        private bool _reportedViewportClamp;
        private bool _reportedHpFont;
        private ConfigEntry<bool> _showOnDamage;
        private ConfigEntry<bool> _showOnParry;
        private ConfigEntry<bool> _keepNameplatesOnScreen;
        private ConfigEntry<bool> _farHover;
        private ConfigEntry<bool> _criticalHitFlash;
        private ConfigEntry<float> _hpFontScale;
        private static Func<object, float> _hoverTimer;
        private static bool _hoverTimerMade;
        private ConfigEntry<IconShow> _enemyIconShow;
        private ConfigEntry<IconShow> _bossIconShow;
        private ConfigEntry<bool> _playerIcons;
        private ConfigEntry<WeaponFocus> _limitedMode;
        private const float HighlightSize = 1.1f;
        private ConfigEntry<bool> _dynamicIcons;
        private ConfigEntry<float> _dynamicDelay;
        private ConfigEntry<float> _limitedDelay;
        private int _limitedNow;
        private int _limitedShown;
        private ConfigEntry<int> _iconsPerRow;
        private ConfigEntry<float> _iconScale;
        private ConfigEntry<float> _bossIconHeight;
        private ConfigEntry<float> _bossIconSpacing;
        private const int DamageKinds = 10;
        private const int Immune = -4;
        private ConfigEntry<bool> _hitResponse;
        private const string TypeHitRpc = "NovaEnemyHUD_TypeHit";
        private ConfigEntry<ImmunityShow> _immunityShow;
        private const float BossCapHeight = 0.7f;
        private const float BossIconToCap = 0.8f;
        private static bool _spritesLoaded;

        /// <summary>
        /// Any mode string except exactly "Off" turns the readout on; "On + DPS" also appends a
        /// suffix in UpdateBossDps.
        /// </summary>
        private bool BossDpsOn { get { return _bossDpsMode.Value != "Off"; } }

        private void SetupBossDps(EnemyUiState state)
        {
            // Only boss states that have a live character and a GUI get a readout.
            if (state == null || state.Kind != HudKind.Boss || state.Character == null ||
                state.Gui == null) return;
            // Tears down any earlier readout first, so calling this twice never leaves two labels
            // or two subscribed damage handlers.
            DestroyBossDps(state);

            // Prefers the "Name" text on the base HUD template as the clone source, so the label
            // copies its font and style. Falls back to the state's own name text.
            TMP_Text source = state.NameText;
            EnemyHud hud = EnemyHud.instance;
            if (hud != null && hud.m_baseHud != null)
            {
                Transform n = hud.m_baseHud.transform.Find("Name");
                TMP_Text t = n != null ? n.GetComponent<TMP_Text>() : null;
                if (t != null) source = t;
            }
            if (source == null || source.transform.parent == null) return;

            // The clone is parented next to the state's own name text when that exists, otherwise
            // next to the source; false keeps local layout values from the source instead of its
            // world position.
            Transform parent = state.NameText != null && state.NameText.transform.parent != null
                ? state.NameText.transform.parent : source.transform.parent;
            GameObject go = Instantiate(source.gameObject, parent, false);
            go.name = "DpsValue";

            TMP_Text text = go.GetComponent<TMP_Text>();
            RectTransform rect = go.transform as RectTransform;
            // If the clone has no text or rect component it cannot be laid out, so it is destroyed
            // and no state is stored.
            if (text == null || rect == null) { Destroy(go); return; }

            // Resets the properties copied from the name label: right-aligned, fixed size, one
            // line, overflowing freely and not catching clicks.
            text.text = "";
            text.alignment = TextAlignmentOptions.Right;
            text.enableAutoSizing = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.raycastTarget = false;

            // LastHealth is seeded with current health, so the first UpdateBossDps does not count
            // the boss's full health as damage.
            DpsUiState dps = new DpsUiState
            {
                TextObject = go, Text = text, Rect = rect,
                BaseFontSize = text.fontSize,
                HasLastHealth = true, LastHealth = state.Character.GetHealth()
            };
            // Counts each damage event as at least 1 point, so a hit of 0.3 adds 1 while one of
            // 0.01 or less adds nothing. EnabledLastFrame starts false, so no hits are counted
            // until UpdateBossDps has seen the mode on. Resyncing LastHealth here means
            // UpdateBossDps measures only health lost after this event.
            dps.DamageHandler = delegate (float damage, Character attacker)
            {
                if (!dps.EnabledLastFrame) return;
                if (damage > 0.01f)
                    AddDpsDamage(dps, Mathf.Max(1, Mathf.RoundToInt(damage)), Time.realtimeSinceStartup);
                if (state.Character != null) dps.LastHealth = state.Character.GetHealth();
                dps.HasLastHealth = true;
            };
            // The handler is removed again in DestroyBossDps; skipping that would keep this
            // closure and its state reachable from the character.
            state.Character.m_onDamaged += dps.DamageHandler;

            // Stays hidden until UpdateBossDps finds the mode enabled.
            go.SetActive(false);
            _dpsStates[state] = dps;
        }

        private void DestroyBossDps(EnemyUiState state)
        {
            DpsUiState dps;
            if (state == null || !_dpsStates.TryGetValue(state, out dps)) return;
            if (state.Character != null && dps.DamageHandler != null)
                state.Character.m_onDamaged -= dps.DamageHandler;
            if (dps.TextObject != null) Destroy(dps.TextObject);
            _dpsStates.Remove(state);
        }

        private void DestroyAllBossDps()
        {
            // Copies the keys first, because DestroyBossDps removes entries from the dictionary
            // being looped over.
            foreach (EnemyUiState state in new List<EnemyUiState>(_dpsStates.Keys))
                DestroyBossDps(state);
        }

        private void UpdateBossDps(EnemyUiState state)
        {
            if (state == null || state.Kind != HudKind.Boss || state.Character == null) return;
            DpsUiState dps;
            if (!_dpsStates.TryGetValue(state, out dps) || dps.TextObject == null) return;

            bool enabled = BossDpsOn;
            // Turning the mode on or off drops the current window and rebases LastHealth, so
            // damage dealt while it was off is never added later.
            if (enabled != dps.EnabledLastFrame)
            {
                dps.EnabledLastFrame = enabled;
                dps.Started = false;
                dps.Damage = 0;
                dps.LastHealth = state.Character.GetHealth();
                dps.HasLastHealth = true;
            }
            if (!enabled)
            {
                if (dps.TextObject.activeSelf) dps.TextObject.SetActive(false);
                return;
            }

            // Counts any fall in health since the last recorded value, whether or not the damage
            // event fired, rounded to at least 1. A rise from healing adds nothing and simply
            // becomes the new baseline.
            float hp = state.Character.GetHealth();
            if (dps.HasLastHealth && dps.LastHealth - hp > 0.01f)
                AddDpsDamage(dps, Mathf.Max(1, Mathf.RoundToInt(dps.LastHealth - hp)),
                    Time.realtimeSinceStartup);
            dps.LastHealth = hp;
            dps.HasLastHealth = true;

            float now = Time.realtimeSinceStartup;
            // After 3 seconds without a hit the window closes and the readout drops to 0; the next
            // hit opens a fresh window in AddDpsDamage.
            if (dps.Started && now - dps.LastHitTime >= DpsTimeoutSeconds) dps.Started = false;

            int value = CurrentDps(dps, now);
            bool suffix = _bossDpsMode.Value == "On + DPS";
            // The text is rewritten only when the number or suffix changes. This keeps the same
            // string reference, which LayoutBossDps uses to skip remeasuring.
            if (value != dps.ShownValue || suffix != dps.ShownSuffix)
            {
                dps.Text.text = suffix ? value + " DPS" : value.ToString();
                dps.ShownValue = value;
                dps.ShownSuffix = suffix;
            }
            // Forces white each frame, overriding any color inherited from the cloned name text.
            Color want = Color.white;
            if (dps.Text.color != want) dps.Text.color = want;
            if (!dps.TextObject.activeSelf) dps.TextObject.SetActive(true);
            LayoutBossDps(state, dps);
        }

        /// <summary>
        /// Opens a new window on the first hit. Later hits while it is still open add damage and
        /// move both EndTime and LastHitTime forward.
        /// </summary>
        private static void AddDpsDamage(DpsUiState dps, int damage, float now)
        {
            if (damage <= 0) return;
            if (dps.Started)
            {
                dps.LastHitTime = now;
                dps.Damage += damage;
                dps.EndTime = now;
                return;
            }
            dps.Started = true;
            dps.StartTime = now;
            dps.EndTime = now;
            dps.LastHitTime = now;
            dps.Damage = damage;
        }

        /// <summary>
        /// Damage divided by the window length, with the length floored at 1 second. Example: 50 at
        /// t=10 and 30 at t=10.5, read at t=11: the window is 0.5 s, raised to 1, giving 80. Once a
        /// window reaches 3 seconds it is folded: 900 damage from t=10 to t=13, read at t=13.2,
        /// becomes Damage 300 with StartTime 12.2. The new window is 0.8 s, raised to 1, so the
        /// readout is 300, and the average carries on as a short recent window.
        /// </summary>
        private static int CurrentDps(DpsUiState dps, float now)
        {
            if (!dps.Started) return 0;
            float duration = dps.EndTime - dps.StartTime;
            if (duration >= DpsNormalizeAfterSeconds)
            {
                dps.StartTime = now - DpsMinimumWindowSeconds;
                dps.Damage = duration > 0f ? (int)(dps.Damage / duration) : dps.Damage;
                duration = dps.EndTime - dps.StartTime;
            }
            if (duration < DpsMinimumWindowSeconds) duration = DpsMinimumWindowSeconds;
            return (int)(dps.Damage / duration);
        }

        private void LayoutBossDps(EnemyUiState state, DpsUiState dps)
        {
            // Sizes are measured again only when the layout version, the DPS string or the
            // health-value string changes. Strings are compared by reference, so any reassigned
            // string counts as a change.
            if (state.HealthRect == null) return;

            bool hpVisible = _bossHealthDisplayMode.Value != "None" && state.HealthValueText != null;
            string hpText = hpVisible ? state.HealthValueText.text : null;
            if (dps.MeasuredLayout != _layoutVersion ||
                !ReferenceEquals(dps.MeasuredText, dps.Text.text) ||
                !ReferenceEquals(dps.MeasuredHp, hpText))
            {
                dps.MeasuredLayout = _layoutVersion;
                dps.MeasuredText = dps.Text.text;
                dps.MeasuredHp = hpText;
                dps.Rect.localScale = Vector3.one;
                // Font is the cloned base size times 0.738 times the user scale. The width has a
                // floor of 80 with 12 units of padding, and the height has a floor of 1.2 times
                // the font size.
                dps.Text.fontSize = dps.BaseFontSize * 0.738f * _dpsFontScale.Value;
                dps.TextWidth = Mathf.Max(80f, dps.Text.preferredWidth + 12f);
                dps.TextHeight = Mathf.Max(dps.Text.preferredHeight, dps.Text.fontSize * 1.2f);
                dps.Rect.sizeDelta = new Vector2(dps.TextWidth, dps.TextHeight);
                dps.HpHeight = hpVisible
                    ? Mathf.Max(state.HealthValueText.preferredHeight,
                        state.HealthValueText.fontSize * 1.2f)
                    : dps.TextHeight;
                // LeftPad is the label's width in the health rect's space. It stops a
                // right-pivoted label from reaching past the bar's left edge.
                dps.LeftPad = TextWidthIn(dps.Text, dps.Rect, state.HealthRect);
            }

            float height = dps.TextHeight;
            Rect hp = state.HealthRect.rect;
            bool tracked = _bossHealthTextPosition.Value == BossHealthTextPosition.Tracked;
            float x = hp.center.x;
            // In tracked mode the label's right edge follows the end of the fast fill, converted
            // into the health rect's local space. Without a fill rect, x comes from the health
            // fraction instead: 300 of 1000 on a rect from -100 to 100 gives -100 + 0.3 * 200 =
            // -40.
            if (tracked)
            {
                if (state.HealthFastFill != null)
                {
                    Rect fill = state.HealthFastFill.rect;
                    Vector3 right = state.HealthFastFill.TransformPoint(new Vector3(fill.xMax, fill.center.y, 0f));
                    x = state.HealthRect.InverseTransformPoint(right).x;
                }
                else
                {
                    float health = Mathf.Max(0f, state.Character.GetHealth());
                    float max = Mathf.Max(1f, state.Character.GetMaxHealth());
                    x = Mathf.Lerp(hp.xMin, hp.xMax, Mathf.Clamp01(health / max));
                }
                x = Mathf.Max(x, hp.xMin + dps.LeftPad);
            }

            float hpHeight = dps.HpHeight;
            // y is the label's center below the bar. With the health value shown it goes one row
            // lower: with hpHeight 20 and height 16, y = yMin - 11 - 2 - 18 = yMin - 31. Without
            // it, y = yMin - 8.8 - 2.
            float y = hpVisible ? hp.yMin - hpHeight * 0.55f - 2f - (hpHeight + height) * 0.5f
                : hp.yMin - height * 0.55f - 2f;

            // A right pivot with right alignment makes x mark the text's right edge; the centered
            // mode uses a center pivot instead. Both are written only when they differ, so
            // unchanged frames do not touch the rect.
            Vector2 pivot = tracked ? new Vector2(1f, 0.5f) : new Vector2(0.5f, 0.5f);
            if (dps.Rect.pivot != pivot) dps.Rect.pivot = pivot;
            TextAlignmentOptions alignment = tracked
                ? TextAlignmentOptions.Right
                : TextAlignmentOptions.Center;
            if (dps.Text.alignment != alignment) dps.Text.alignment = alignment;
            dps.Rect.position = state.HealthRect.TransformPoint(new Vector3(x, y, 0f));
        }

        private bool BubbleWorldOn { get { return _bubbleWorld.Value; } }
        private bool BubbleHudOn { get { return _bubbleHud.Value; } }

        private void BindBubbleConfig(string section)
        {
            // The two bubble switches replace one older setting. Changing either one resets
            // per-state tracking or refreshes the HUD bar.
            _bubbleWorld = Bind(section, "Bubble bar on nameplates", true,
                "A bar above the health bar of anyone inside a protective bubble (Staff of Protection, " +
                "fuling shamans), showing how much it can still take. Purple on friendlies, blue on enemies. " +
                "Other players need Enemy HUD for theirs to show.");
            _bubbleHud = Bind(section, "Bubble bar on your HUD", true,
                "A bar right of your own health bar while you're inside a bubble. The forsaken power moves " +
                "over to make room.");

            string old;
            // Carries over the older "Bubble bars" value: "Both" turns on both switches,
            // "Nameplates" turns on only the world bar and "Hud" only the HUD bar. Any other value
            // turns both off.
            if (TakeOrphan(EnemyBarsLayoutEnemyBars, "Bubble bars", out old) && old != null)
            {
                old = old.Trim();
                _bubbleWorld.Value = old == "Both" || old == "Nameplates";
                _bubbleHud.Value = old == "Both" || old == "Hud";
            }

            _bubbleWorld.SettingChanged += delegate
            {
                // Clearing BubbleSeen on every tracked state makes nameplates look again for a
                // bubble under the new setting.
                foreach (EnemyUiState state in _states.Values)
                    if (state != null) state.BubbleSeen = false;
            };
            _bubbleHud.SettingChanged += delegate { RefreshHudBubble(); };
        }

        internal void OnShieldChanged(SE_Shield se, bool ended)
        {
            Character owner = se != null ? SeOwner(se) : null;
            if (owner == null) return;

            // A shield counts as popped only when it ends with more damage taken than its total.
            // If it ends any other way, total and damage are published as 0.
            bool popped = ended && ShieldTotal(se) > 0f && ShieldDamage(se) > ShieldTotal(se);
            float total = ended && !popped ? 0f : ShieldTotal(se);
            float damage = ended && !popped ? 0f : ShieldDamage(se);
            // Expiry is in world milliseconds. A popped shield lingers for 1000 ms, an ended
            // shield or one with no TTL gets 0, and otherwise it gets the remaining time: a TTL of
            // 60 with 15 seconds elapsed gives now + 45000.
            long until = popped ? WorldMillis() + (long)(BubblePopLinger * 1000f)
                : (ended || se.m_ttl <= 0f) ? 0L
                : WorldMillis() + (long)(Mathf.Max(0f, se.m_ttl
                    - se.GetDuration()) * 1000f);

            ZNetView view = owner.GetComponent<ZNetView>();
            // Only the owning peer writes the shared values; other peers read them through
            // HasBubble.
            if (view != null && view.IsValid() && view.IsOwner())
            {
                ZDO zdo = view.GetZDO();
                SetShared(zdo, BubbleMaxKey, total);
                SetShared(zdo, BubbleDamageKey, damage);
                SetShared(zdo, BubbleUntilKey, until);
            }

            // Logs when a shield is applied (damage 0) or ends, not on every hit that wears it
            // down.
            if (ended || damage == 0f)
                Logger.LogInfo("Bubble " + (popped ? "popped " : total > 0f ? "on " : "off ") +
                    owner.m_name + (view != null && view.IsOwner() ? "" : " (not owner)"));

            InvalidatePredictions();

            // The local player's own shield also drives the HUD bar, including the pop animation.
            if (owner == Player.m_localPlayer)
            {
                _hudBubbleTotal = total;
                _hudBubbleDamage = damage;
                if (popped) StartHudBubblePop();
                else StopHudBubblePop();
                RefreshHudBubble();
            }
        }

        internal void OnCharacterStart(Character c)
        {
            if (c == null) return;
            ZNetView view = c.GetComponent<ZNetView>();
            // Only the owner resyncs, because the writes below go to the ZDO.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;

            ZDO zdo = view.GetZDO();
            DropOldCriticalCounter(zdo);
            ResyncStatus(c, zdo);
            DropRanks(zdo);
            if (c.IsPlayer()) OnResistancesMayChange(c);
            // With no bubble recorded, the three bubble keys are removed outright instead of being
            // stored as zeros.
            if (zdo.GetFloat(BubbleMaxKey, 0f) <= 0f)
            {
                zdo.RemoveFloat(BubbleMaxKey);
                zdo.RemoveFloat(BubbleDamageKey);
                zdo.RemoveLong(BubbleUntilKey);
                return;
            }

            // A bubble is recorded. If the shield is still active its values are published again;
            // otherwise they are zeroed, so peers stop drawing a bubble that no longer exists.
            SE_Shield shield = FindShield(c);
            if (shield != null) OnShieldChanged(shield, false);
            else
            {
                zdo.Set(BubbleMaxKey, 0f);
                zdo.Set(BubbleDamageKey, 0f);
                zdo.Set(BubbleUntilKey, 0L);
            }
        }

        internal void OnOwnerChanged(ZDO zdo)
        {
            if (zdo == null || !zdo.IsOwner() || ZNetScene.instance == null) return;
            // Skips the scene lookup for any non-player ZDO that has no bubble, status, rank or
            // extra-effect values stored. Only ZDOs that carry some of that state go through the
            // OnCharacterStart resync.
            if (zdo.GetPrefab() != PlayerPrefabHash && zdo.GetFloat(BubbleMaxKey, 0f) <= 0f &&
                zdo.GetInt(StatusKey, 0) == 0 && zdo.GetInt(RanksKey, 0) == 0 &&
                zdo.GetInt(OtherKeys[0], 0) == 0 && zdo.GetInt(OtherKeys[1], 0) == 0 &&
                zdo.GetInt(OtherKeys[2], 0) == 0 && zdo.GetInt(OtherKeys[3], 0) == 0) return;
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            Character c = view != null ? view.GetComponent<Character>() : null;
            if (c != null) OnCharacterStart(c);
        }

        private static SE_Shield FindShield(Character c)
        {
            SEMan man = c != null ? c.GetSEMan() : null;
            if (man == null) return null;
            // Returns the first shield effect found, or null.
            foreach (StatusEffect se in man.GetStatusEffects())
            {
                SE_Shield shield = se as SE_Shield;
                if (shield != null) return shield;
            }
            return null;
        }

        /// <summary>
        /// On spawn the HUD bubble is either rebuilt from an active shield or cleared, with any pop
        /// animation stopped.
        /// </summary>
        internal void OnLocalSpawned(Player p)
        {
            SE_Shield shield = FindShield(p);
            if (shield != null) { OnShieldChanged(shield, false); return; }
            StopHudBubblePop();
            _hudBubbleTotal = 0f;
            _hudBubbleDamage = 0f;
            RefreshHudBubble();
        }

        /// <summary>
        /// True only while a positive capacity is stored, damage has not exceeded it and the expiry
        /// is 0 (none) or still ahead. A popped shield therefore reads as gone even during its
        /// linger time. A null ZDO reads as no bubble.
        /// </summary>
        private static bool HasBubble(ZDO zdo)
        {
            float max = zdo != null ? GetShared(zdo, BubbleMaxKey, 0f) : 0f;
            if (max <= 0f) return false;
            float damage = GetShared(zdo, BubbleDamageKey, 0f);
            if (damage > max) return false;
            long until = GetShared(zdo, BubbleUntilKey, 0L);
            return until <= 0L || WorldMillis() <= until;
        }
        private const float BubblePopLinger = 1f;

        private ConfigEntry<bool> _bubbleWorld;
        private ConfigEntry<bool> _bubbleHud;
        private RectTransform _hudBubble;
        private CanvasGroup _hudBubbleGroup;
        private GuiBar _hudBubbleFast;
        private GuiBar _hudBubbleSlow;
        private RectTransform _gpRoot;
        private Vector2 _gpBase;
        private float _gpShift;
        private float _hudBubbleTotal;
        private float _hudBubbleDamage;
        private float _hudBubbleAlpha;
        private Coroutine _hudBubbleFade;
        private Coroutine _hudBubblePop;
        private Image _hudBubbleFrame;
        private Color _hudBubbleFrameOriginal;
        /// <summary>
        /// The name label's resting position, raised by the state's bubble lift so the name clears
        /// a bubble bar.
        /// </summary>
        private Vector2 NameBase(EnemyUiState state)
        {
            return state.NameOriginalPosition + Vector2.up * state.BubbleLift;
        }

        /// <summary>
        /// Network time in milliseconds, or 0 before the network exists. The stored expiry times
        /// are compared against this same clock.
        /// </summary>
        private static long WorldMillis()
        {
            return ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : 0L;
        }

        private const float HudBubbleGap = 8f;
        private const float HudBubbleFadeTime = 0.25f;
    }
}

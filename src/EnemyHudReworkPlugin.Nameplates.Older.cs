/*
 * Builds and refreshes extra nameplate state on top of the game's per-character enemy HUD objects.
 * SetupHud runs per character: it finds named children (Name, Alerted, Aware, Health, level_2,
 * level_3) in the HUD object, records their original positions, sizes, text and colors, adds extra
 * widgets, and stores the result in _states keyed by character. UpdateEnemyHuds runs each frame
 * with the local player: it updates look-target tracking, then walks every stored state to reapply
 * styling and update its widgets, and removes dead states only after the loop. Look tracking is
 * shared through _looked (the current hover target) and _lookedAway (recently left targets with a
 * time they stay in focus), which LookedAtRecently and the dirty flags on weakness icons read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EnemyHudRework
{
    public sealed partial class EnemyHudReworkPlugin : BepInEx.BaseUnityPlugin
    {
        /// <summary>
        /// Mounts are skipped, and a character whose stored state still has a live Gui returns at
        /// once, so repeated calls are cheap. The state is put into _states only at the very end,
        /// so the helper calls below work on it through the argument alone.
        /// </summary>
        internal void SetupHud(EnemyHud enemyHud, Character character, bool isMount)
        {
            if (enemyHud == null || character == null)
            {
                return;
            }
            if (isMount)
            {
                return;
            }

            // A stored state whose Gui was destroyed compares as null here and falls through, so
            // the HUD is rebuilt instead of being skipped.
            if (_states.TryGetValue(character, out EnemyUiState normalHudState)
                && normalHudState != null && normalHudState.Gui != null)
            {
                return;
            }

            object record;
            // GetHudGui also hands back an opaque record kept on the state; a null GUI means there
            // is nothing to attach to and nothing is stored.
            GameObject hudGui = GetHudGui(enemyHud, character, out record);
            if (hudGui == null)
            {
                return;
            }

            // A stale entry for this character is passed to DestroyState and removed before the
            // new state replaces it.
            if (_states.TryGetValue(character, out EnemyUiState old))
            {
                if (old != null && old.Gui == hudGui)
                {
                    return;
                }
                DestroyState(old);
                _states.Remove(character);
            }

            EnemyUiState state = new EnemyUiState
            {
                Character = character,
                Ai = character.GetComponent<BaseAI>(),
                Gui = hudGui,
                HudRecord = record,
                Kind = character.IsBoss() ? HudKind.Boss : character.IsPlayer() ? HudKind.Player : HudKind.Normal,
            };

            // The untouched position, text and color are kept so later code can restore them;
            // UpdateStatusName derives the shown name from OriginalNameText, so uppercasing never
            // compounds on an already changed label.
            Transform name = hudGui.transform.Find("Name");
            if (name != null)
            {
                state.NameGraphic = name.GetComponent<Graphic>();
                state.NameText = name.GetComponent<TMP_Text>();
                state.NameRect = name as RectTransform;
                if (state.NameRect != null)
                {
                    state.NameOriginalPosition = state.NameRect.anchoredPosition;
                }
                if (state.NameText != null)
                {
                    state.OriginalNameText = state.NameText.text;
                }
                if (state.NameGraphic != null)
                {
                    state.NormalNameColor = state.NameGraphic.color;
                }
            }

            Transform alerted = hudGui.transform.Find("Alerted");
            Transform aware = hudGui.transform.Find("Aware");
            state.AlertedIcon = alerted != null ? alerted.gameObject : null;
            state.AwareIcon = aware != null ? aware.gameObject : null;

            Transform health = hudGui.transform.Find("Health");
            if (health != null)
            {
                state.HealthRect = health as RectTransform;
                if (state.HealthRect != null)
                {
                    state.HealthOriginalPosition = state.HealthRect.anchoredPosition;
                    state.HealthOriginalScale = state.HealthRect.localScale;
                    state.HealthOriginalHeight = state.HealthRect.rect.height;
                    // The three fill children are looked up by name under Health, and each one's
                    // original height is stored next to the bar's own height and scale.
                    CaptureHealthFill(health, "health_fast",
                        out state.HealthFastFill, out state.HealthFastOriginalHeight);
                    CaptureHealthFill(health, "health_slow",
                        out state.HealthSlowFill, out state.HealthSlowOriginalHeight);
                    CaptureHealthFill(health, "health_fast_friendly",
                        out state.HealthFriendlyFill, out state.HealthFriendlyOriginalHeight);
                }
            }

            // Only level_2 and level_3 are kept here; any other level_ children are gathered and
            // hidden by ApplyLevelStars.
            state.Level2 = hudGui.transform.Find("level_2") as RectTransform;
            state.Level3 = hudGui.transform.Find("level_3") as RectTransform;
            if (state.Level2 != null)
            {
                state.HasLevel2 = true;
                state.Level2Original = state.Level2.anchoredPosition;
            }
            if (state.Level3 != null)
            {
                state.HasLevel3 = true;
                state.Level3Original = state.Level3.anchoredPosition;
            }

            // This runs before CreateHealthValue, so a level number created now copies the name
            // label's font rather than the health value's.
            ApplyLevelStars(state, character);

            // Only Normal and Player nameplates get a stagger bar and a world bubble; bosses get
            // neither here or in the frame update.
            if (state.Kind == HudKind.Normal || state.Kind == HudKind.Player)
            {
                CreateStaggerBar(state);
                state.Bubble = CreateWorldBubble(state);
            }
            CreateHealthValue(state);
            SetupCriticalOutline(state);
            if (state.Kind == HudKind.Player)
            {
                CreatePlayerIconRow(state);
            }
            SetupWeaknessIcons(state);
            SetupEnhancedEffects(state);
            CaptureNativePalette(state);
            ApplyHealthBarScale(state);
            if (state.Kind == HudKind.Normal || state.Kind == HudKind.Player)
            {
                ApplyStaggerPosition(state);
            }
            if (state.Kind == HudKind.Boss)
            {
                ApplyBossNameColor(state);
            }
            UpdateHealthValue(state);
            SetupBossDps(state);
            _states[character] = state;
        }

        /// <summary>
        /// Two modes. With the star-count option off, level_2 shows only at level 2 and level_3
        /// only at level 3, the hidden second star is restored and the number is hidden. With it
        /// on, or when Instance is null, every other level_ child is hidden and level 4 or more
        /// reuses level_3 with its second star replaced by a number. Each SetActive is guarded by
        /// an activeSelf comparison so unchanged objects are not touched.
        /// </summary>
        private static void ApplyLevelStars(EnemyUiState state, Character character)
        {
            if (state == null || character == null)
            {
                return;
            }

            int level = character.GetLevel();
            // The level is cached for GuardLevelStars; a later level change is only seen when this
            // method is called again.
            state.StarLevel = level;

            if (Instance != null && !Instance._starCount.Value)
            {
                if (state.Level2 != null && state.Level2.gameObject.activeSelf != (level == 2))
                {
                    state.Level2.gameObject.SetActive(level == 2);
                }
                if (state.Level3 != null && state.Level3.gameObject.activeSelf != (level == 3))
                {
                    state.Level3.gameObject.SetActive(level == 3);
                }
                if (state.LevelSecondStar != null && !state.LevelSecondStar.activeSelf)
                {
                    state.LevelSecondStar.SetActive(true);
                }
                if (state.LevelNumber != null && state.LevelNumber.gameObject.activeSelf)
                {
                    state.LevelNumber.gameObject.SetActive(false);
                }
                return;
            }

            // Direct children whose names start with level_ are collected once, by ordinal
            // comparison, and cached on the state.
            if (state.OtherStars == null && state.Gui != null)
            {
                List<GameObject> found = new List<GameObject>();
                foreach (Transform child in state.Gui.transform)
                {
                    if (child.name.StartsWith("level_", StringComparison.Ordinal)
                        && child != state.Level2 && child != state.Level3)
                    {
                        found.Add(child.gameObject);
                    }
                }
                state.OtherStars = found.ToArray();
            }
            if (state.OtherStars != null)
            {
                foreach (GameObject other in state.OtherStars)
                {
                    if (other != null && other.activeSelf)
                    {
                        other.SetActive(false);
                    }
                }
            }

            bool extended = level >= 4;

            if (state.Level2 != null && state.Level2.gameObject.activeSelf != (level == 2))
            {
                state.Level2.gameObject.SetActive(level == 2);
            }

            // Levels 3 and up all show the level_3 object. For example, level 2 shows only
            // level_2, and level 5 shows only level_3.
            bool shownLevel3 = (level == 3) || extended;
            if (state.Level3 != null && state.Level3.gameObject.activeSelf != shownLevel3)
            {
                state.Level3.gameObject.SetActive(shownLevel3);
            }

            // Without level_3 there is nothing to host the number, so the extended display stops
            // here.
            if (state.Level3 == null)
            {
                return;
            }

            // Created lazily the first time an extended level is seen; if CreateLevelNumber finds
            // no star (1) child or no font source, LevelNumber stays null and it is tried again on
            // the next call.
            if (extended && state.LevelNumber == null)
            {
                CreateLevelNumber(state);
            }

            // The second star must be the opposite of extended, so activeSelf equal to extended
            // means it is in the wrong state.
            if (state.LevelSecondStar != null && state.LevelSecondStar.activeSelf == extended)
            {
                state.LevelSecondStar.SetActive(!extended);
            }

            if (state.LevelNumber != null)
            {
                if (state.LevelNumber.gameObject.activeSelf != extended)
                {
                    state.LevelNumber.gameObject.SetActive(extended);
                }
                if (extended)
                {
                    // The number shown is level minus one: level 4 shows "3", and level 6 shows
                    // "5".
                    state.LevelNumber.text = (level - 1).ToString();
                }
            }
        }

        /// <summary>
        /// A cheap per-frame check that reapplies the stars only when something has drifted from
        /// the cached StarLevel. StarLevel below 1 means nothing has been applied yet, and nothing
        /// is checked while the star-count option is off.
        /// </summary>
        private static void GuardLevelStars(EnemyUiState state)
        {
            int level = state.StarLevel;
            if (level < 1 || !Instance._starCount.Value)
            {
                return;
            }
            bool extended = level >= 4;
            bool drifted =
                (state.Level2 != null && state.Level2.gameObject.activeSelf != (level == 2))
                || (state.Level3 != null && state.Level3.gameObject.activeSelf != ((level == 3) || extended))
                || (state.LevelSecondStar != null && state.LevelSecondStar.activeSelf == extended)
                || (state.LevelNumber != null && state.LevelNumber.gameObject.activeSelf != extended);
            // A stray level_ child that became active also counts as drift, but only if nothing
            // else has already drifted.
            if (!drifted && state.OtherStars != null)
            {
                foreach (GameObject other in state.OtherStars)
                {
                    if (other != null && other.activeSelf)
                    {
                        drifted = true;
                        break;
                    }
                }
            }

            if (drifted && state.Character != null)
            {
                ApplyLevelStars(state, state.Character);
            }
        }

        /// <summary>
        /// Places a text label exactly where star (1) sits inside level_3, copying its anchors,
        /// pivot, position and size. The font size equals the star's height, so the digit fills the
        /// same box. The font comes from the health value label if it exists, otherwise from the
        /// name label.
        /// </summary>
        private static void CreateLevelNumber(EnemyUiState state)
        {
            Transform star1 = state.Level3.Find("star (1)");
            TMP_Text style = state.HealthValueText != null ? state.HealthValueText : state.NameText;
            if (star1 == null || style == null)
            {
                return;
            }

            // The star is remembered so ApplyLevelStars can hide it while the number is shown and
            // restore it afterwards.
            state.LevelSecondStar = star1.gameObject;
            RectTransform src = (RectTransform)star1;

            GameObject go = new GameObject("WireLevelNumber", typeof(RectTransform), typeof(TextMeshProUGUI));
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(state.Level3, false);
            rect.anchorMin = src.anchorMin;
            rect.anchorMax = src.anchorMax;
            rect.pivot = src.pivot;
            rect.anchoredPosition = src.anchoredPosition;
            rect.sizeDelta = src.sizeDelta;

            TMP_Text text = go.GetComponent<TMP_Text>();
            text.font = style.font;
            text.fontSharedMaterial = style.fontSharedMaterial;
            text.fontStyle = style.fontStyle;
            text.fontSize = src.sizeDelta.y;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.alignment = TextAlignmentOptions.Center;
            text.color = StarYellow;
            text.raycastTarget = false;

            state.LevelNumber = text;
        }

        /// <summary>
        /// True for _playerAimDelay seconds after the last frame the crosshair was on this player.
        /// With a 2-second delay and LastAimedAt at 10.0, this stays true until 12.0.
        /// </summary>
        private bool AimedAtRecently(EnemyUiState state)
        {
            return Time.time <= state.LastAimedAt + _playerAimDelay.Value;
        }

        /// <summary>
        /// When the dynamic icon, dynamic HP and aim-fade options are all off, only _looked is
        /// tracked and the look-away list is emptied. Otherwise, switching targets puts the
        /// previous target into the list with the current time and marks both weakness panels
        /// dirty. Entries then age out in two steps.
        /// </summary>
        private void UpdateLookTarget(Character lookedAt)
        {
            if (!_dynamicMode.Value && !_dynamicHp.Value && !_enemyAimFade.Value)
            {
                if (_lookedAway.Count > 0)
                {
                    _lookedAway.Clear();
                }
                _looked = lookedAt;
                return;
            }

            float now = Time.time;
            if (lookedAt != _looked)
            {
                if (_looked != null)
                {
                    KeepInFocusUntil(_looked, now);
                }
                _looked = lookedAt;
                MarkIconsDirty(lookedAt);
            }
            if (_lookedAway.Count == 0)
            {
                return;
            }

            float iconDelay = _dynamicDelay.Value;
            float hpDelay = _dynamicHpDelay.Value;
            // The list is walked backwards so RemoveAt does not skip the next entry. Each entry is
            // copied, changed and written back to the list. With iconDelay 1, hpDelay 3 and a
            // look-away at 10, icons hide at 11 and the entry is dropped at 13. If hpDelay is
            // shorter, the entry is dropped on the same frame its icons hide.
            for (int i = _lookedAway.Count - 1; i >= 0; i--)
            {
                LookedAway entry = _lookedAway[i];
                if (entry.IconsShown && now >= entry.At + iconDelay)
                {
                    entry.IconsShown = false;
                    _lookedAway[i] = entry;
                    MarkIconsDirty(entry.C);
                }
                // Entries whose character has been destroyed are dropped right away.
                if (entry.C == null || (!entry.IconsShown && now >= entry.At + hpDelay))
                {
                    _lookedAway.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Adds or refreshes a look-away entry without duplicates. An existing time only moves
        /// forward through Max, so a look-away at 13 does not shorten a reveal that runs until 15.
        /// Either way, icons are shown again and the weakness panel is marked dirty.
        /// </summary>
        private void KeepInFocusUntil(Character c, float until)
        {
            if (c == null)
            {
                return;
            }
            for (int i = 0; i < _lookedAway.Count; i++)
            {
                if (_lookedAway[i].C == c)
                {
                    LookedAway entry = _lookedAway[i];
                    entry.At = Mathf.Max(entry.At, until);
                    entry.IconsShown = true;
                    _lookedAway[i] = entry;
                    MarkIconsDirty(c);
                    return;
                }
            }

            _lookedAway.Add(new LookedAway { C = c, At = until, IconsShown = true });
            MarkIconsDirty(c);
        }

        /// <summary>
        /// Keeps the character in focus for 3 seconds from now, but only while one of the three
        /// look-based options is on.
        /// </summary>
        internal void NoteReveal(Character c)
        {
            if (!_dynamicMode.Value && !_dynamicHp.Value && !_enemyAimFade.Value)
            {
                return;
            }
            KeepInFocusUntil(c, Time.time + 3f);
        }

        /// <summary>
        /// Only the dynamic icon mode reads this flag, so other modes skip the lookup.
        /// </summary>
        private void MarkIconsDirty(Character c)
        {
            if (c != null && _dynamicMode.Value
                && _states.TryGetValue(c, out EnemyUiState state)
                && state != null && state.Weakness != null)
            {
                state.Weakness.Dirty = true;
            }
        }

        /// <summary>
        /// The current hover target always counts. Otherwise the character counts until its entry
        /// time plus the delay. An entry time in the future, such as one set by NoteReveal,
        /// stretches this window.
        /// </summary>
        private bool LookedAtRecently(Character c, float delay)
        {
            if (c == null)
            {
                return false;
            }
            if (c == _looked)
            {
                return true;
            }
            float now = Time.time;
            for (int i = 0; i < _lookedAway.Count; i++)
            {
                if (_lookedAway[i].C == c)
                {
                    return now < _lookedAway[i].At + delay;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads 0 when no plugin instance exists.
        /// </summary>
        private static int _layoutVersionStatic => Instance != null ? Instance._layoutVersion : 0;

        /// <summary>
        /// Per-frame driver. The crosshair player is only looked up if a player nameplate existed
        /// on the previous frame and aim fade or player dynamic HP is on. A player nameplate that
        /// appears this frame therefore gets no crosshair lookup until the next frame.
        /// </summary>
        internal void UpdateEnemyHuds(Player localPlayer, float dt)
        {
            List<Character> destroyed = null;
            Character lookedAt = localPlayer != null ? localPlayer.GetHoverCreature() : null;
            UpdateLookTarget(lookedAt);
            ProcessPendingRanks();
            Player crosshairPlayer = (_playerNameplateAimFade == null
                || (!_playerNameplateAimFade.Value && !_playerDynamicHp.Value)
                || !_hadPlayerNameplate) ? null : GetCrosshairPlayer(localPlayer);
            float now = Time.time;
            bool sawPlayerNameplate = false;
            foreach (KeyValuePair<Character, EnemyUiState> pair in _states)
            {
                Character character = pair.Key;
                EnemyUiState state = pair.Value;
                // Destroyed characters or GUIs compare as null under Unity's rules. They are only
                // collected here because a Dictionary cannot be changed while it is being
                // enumerated.
                if (character == null || state == null || state.Gui == null)
                {
                    if (destroyed == null)
                    {
                        destroyed = new List<Character>();
                    }
                    destroyed.Add(character);
                    continue;
                }

                // With no local player, every character is treated as an enemy.
                bool isEnemy = localPlayer == null || BaseAI.IsEnemy(localPlayer, character);
                ApplyHealthBarScale(state);
                if (state.Kind == HudKind.Player && crosshairPlayer != null
                    && state.Character == crosshairPlayer)
                {
                    // Set before UpdatePlayerNameplateOpacity runs so the opacity step sees this
                    // frame's aim.
                    state.LastAimedAt = now;
                }
                if (state.Kind == HudKind.Normal)
                {
                    GuardLevelStars(state);
                    UpdateStatusName(state, isEnemy);
                }
                else if (state.Kind == HudKind.Boss)
                {
                    ApplyBossNameColor(state);
                }
                if (state.Kind == HudKind.Normal || state.Kind == HudKind.Player)
                {
                    ApplyStaggerPosition(state);
                    UpdateStaggerBar(state, isEnemy, dt);
                }
                UpdateWorldBubble(state, isEnemy);
                UpdateHealthValue(state);
                UpdateHitPrediction(state, isEnemy, localPlayer, lookedAt, dt);
                UpdateCriticalOutline(state);
                UpdateSharedRanks(state);
                UpdateWeaknessIcons(state, isEnemy);
                UpdateBossDps(state);
                UpdateEnhancedEffects(state, isEnemy);
                UpdateStatusIcons(state);
                ApplyFrameFlash(state);
                UpdateViewportVisibility(state);
                UpdatePlayerNameplateOpacity(state, localPlayer, crosshairPlayer, dt);
                if (state.Kind == HudKind.Player && state.Character != localPlayer)
                {
                    sawPlayerNameplate = true;
                }
            }
            // Stored for the next frame's check of whether to look up the crosshair player.
            _hadPlayerNameplate = sawPlayerNameplate;
            UpdateIconFlashes();
            if (destroyed == null)
            {
                return;
            }
            foreach (Character c in destroyed)
            {
                // Collected entries are passed to DestroyState when still present and always
                // removed from the map.
                if (_states.TryGetValue(c, out EnemyUiState state))
                {
                    DestroyState(state);
                }
                _states.Remove(c);
            }
        }

        /// <summary>
        /// Hides the Alerted and Aware icons by disabling their Graphic components, which leaves
        /// the icons' GameObject active state untouched. The graphics, including inactive children,
        /// are gathered once on first use; a call that does not change the flag returns before any
        /// work.
        /// </summary>
        private static void SetAwarenessIconsHidden(EnemyUiState state, bool hidden)
        {
            if (state.IconsHidden == hidden)
            {
                return;
            }
            state.IconsHidden = hidden;
            if (state.IconGraphics == null)
            {
                List<Graphic> graphics = new List<Graphic>();
                if (state.AlertedIcon != null)
                {
                    graphics.AddRange(state.AlertedIcon.GetComponentsInChildren<Graphic>(true));
                }
                if (state.AwareIcon != null)
                {
                    graphics.AddRange(state.AwareIcon.GetComponentsInChildren<Graphic>(true));
                }
                state.IconGraphics = graphics.ToArray();
            }
            foreach (Graphic graphic in state.IconGraphics)
            {
                if (graphic != null)
                {
                    graphic.enabled = !hidden;
                }
            }
        }

        private void UpdateStatusName(EnemyUiState state, bool isEnemy)
        {
            if (state == null || state.Kind != HudKind.Normal)
            {
                return;
            }

            if (state.NameText != null)
            {
                // The uppercase form is cached per source string, so ToUpperInvariant runs only
                // when the raw name changes, and the label is written only when its text differs
                // by ordinal comparison.
                string raw = state.OriginalNameText ?? state.NameText.text ?? "";
                string desired = raw;
                if (_uppercaseNames.Value)
                {
                    if (state.UpperSource != raw)
                    {
                        state.UpperSource = raw;
                        state.UpperValue = raw.ToUpperInvariant();
                    }
                    desired = state.UpperValue;
                }
                if (!string.Equals(state.NameText.text, desired, StringComparison.Ordinal))
                {
                    state.NameText.text = desired;
                }
            }

            if (state.NameGraphic == null)
            {
                return;
            }

            // Characters without BaseAI, or the icon mode, keep the game's awareness icons and the
            // original name color.
            if (state.Ai == null || _nameColorMode.Value == NameColorMode.Icons)
            {
                SetAwarenessIconsHidden(state, false);
                state.NameGraphic.color = state.NormalNameColor;
                return;
            }

            // In every color mode, including None, the name replaces the icons, so the icons are
            // hidden.
            SetAwarenessIconsHidden(state, true);
            if (_nameColorMode.Value == NameColorMode.None)
            {
                state.NameGraphic.color = state.NormalNameColor;
                return;
            }

            // Enemies and non-enemies each get a pair of colors, one for alerted and one for
            // having a target, and the pastel mode picks the lighter variant of each.
            bool pastel = _nameColorMode.Value == NameColorMode.Pastel;
            Color alerted;
            Color hunting;
            if (isEnemy)
            {
                alerted = pastel ? new Color32(0xff, 0x7a, 0x76, 0xff) : new Color32(0xf2, 0x10, 0x0c, 0xff);
                hunting = pastel ? new Color32(0xff, 0xe5, 0x80, 0xff) : new Color32(0xfe, 0xdb, 0x00, 0xff);
            }
            else
            {
                alerted = pastel ? new Color32(0x83, 0xe5, 0xa7, 0xff) : new Color32(0x18, 0xc9, 0x62, 0xff);
                hunting = pastel ? new Color32(0x86, 0xbe, 0xff, 0xff) : new Color32(0x1e, 0x86, 0xff, 0xff);
            }

            // Alerted takes precedence over having a target; with neither, the original name color
            // is restored.
            if (state.Ai.IsAlerted())
            {
                state.NameGraphic.color = alerted;
            }
            else if (state.Ai.HaveTarget())
            {
                state.NameGraphic.color = hunting;
            }
            else
            {
                state.NameGraphic.color = state.NormalNameColor;
            }
        }

        /// <summary>
        /// Vanilla restores the captured name color and White forces white. Any other mode copies
        /// the current color of the health_fast bar, so the name follows the bar while this runs
        /// each frame. A bar color with all channels above 0.95 counts as white and keeps the fixed
        /// fallback color. The alpha always comes from the original name color.
        /// </summary>
        private void ApplyBossNameColor(EnemyUiState state)
        {
            if (state == null || state.Kind != HudKind.Boss || state.NameGraphic == null)
            {
                return;
            }
            switch (_bossNameColorMode.Value)
            {
                case BossNameColorMode.Vanilla:
                    state.NameGraphic.color = state.NormalNameColor;
                    return;
                case BossNameColorMode.White:
                    state.NameGraphic.color = Color.white;
                    return;
            }

            Color action = new Color32(0xff, 0x5a, 0xa7, 0xff);
            if (state.HealthRect != null)
            {
                Transform fastTx = ((Transform)state.HealthRect).Find("health_fast");
                GuiBar fastBar = fastTx != null ? fastTx.GetComponent<GuiBar>() : null;
                if (fastBar != null)
                {
                    Color nat = fastBar.GetColor();
                    if (!(nat.r > 0.95f && nat.g > 0.95f && nat.b > 0.95f))
                    {
                        action = nat;
                    }
                }
            }
            action.a = state.NormalNameColor.a;
            state.NameGraphic.color = action;
        }

        /// <summary>
        /// Clones the base HUD template's Name label when the game's EnemyHud instance has one, and
        /// otherwise this nameplate's own name label. The clone goes under the same parent as the
        /// name. It starts empty and inactive; UpdateHealthValue fills it in and shows it.
        /// </summary>
        private void CreateHealthValue(EnemyUiState state)
        {
            if (state == null || state.NameText == null || state.NameText.transform.parent == null)
            {
                return;
            }

            TMP_Text source = state.NameText;
            EnemyHud hudInstance = EnemyHud.instance;
            if (hudInstance != null && hudInstance.m_baseHud != null)
            {
                Transform baseName = hudInstance.m_baseHud.transform.Find("Name");
                TMP_Text baseText = baseName != null ? baseName.GetComponent<TMP_Text>() : null;
                if (baseText != null)
                {
                    source = baseText;
                }
            }

            GameObject clone = UnityEngine.Object.Instantiate(source.gameObject, state.NameText.transform.parent, false);
            clone.name = "HealthValue";
            state.HealthValueObject = clone;
            state.HealthValueText = clone.GetComponent<TMP_Text>();
            state.HealthValueRect = clone.transform as RectTransform;

            if (state.HealthValueText != null)
            {
                state.HealthValueText.text = "";
                // Set to white explicitly so the clone never carries over a name color.
                state.HealthValueText.color = Color.white;   // same for everyone; never inherits name colors
                state.HealthValueText.alignment = TextAlignmentOptions.Center;
                state.HealthValueText.enableAutoSizing = false;
                state.HealthValueText.textWrappingMode = TextWrappingModes.NoWrap;
                state.HealthValueText.overflowMode = TextOverflowModes.Overflow;
                state.HealthValueText.raycastTarget = false;
                // The unscaled font size is kept as the base for later size changes.
                state.HealthValueBaseFontSize = state.HealthValueText.fontSize;
            }

            clone.SetActive(false);
        }

        /// <summary>
        /// The display mode is a per-kind config string; a null state falls back to the
        /// current-over-max text.
        /// </summary>
        private string GetHealthDisplayMode(EnemyUiState state)
        {
            if (state == null)
            {
                return "Current HP/Max HP";
            }
            switch (state.Kind)
            {
                case HudKind.Boss:
                    return _bossHealthDisplayMode.Value;
                case HudKind.Player:
                    return _playerHealthDisplayMode.Value;
                default:
                    return _enemyHealthDisplayMode.Value;
            }
        }

        /// <summary>
        /// Bosses never get the doubled bar; players and everyone else follow their own config
        /// options.
        /// </summary>
        private bool IsDoubleHealthBar(EnemyUiState state)
        {
            if (state == null)
            {
                return false;
            }
            switch (state.Kind)
            {
                case HudKind.Boss:
                    return false;
                case HudKind.Player:
                    return _doublePlayerHealthBar.Value;
                default:
                    return _doubleEnemyHealthBar.Value;
            }
        }
    }
}

/*
 * Builds and drives per-character nameplate HUDs for enemies, bosses and players. SetupHud finds
 * the stock GUI children, records their original layout and adds extra elements, then stores one
 * EnemyUiState per character in _states; UpdateEnemyHudsTimed walks that map each frame, runs the
 * per-feature updates and removes entries whose character or GUI is gone. Damage-kind ranks are
 * packed into one int that the owning client writes to the character's shared ZDO, and other
 * clients read it back instead of computing ranks themselves. Look-target tracking keeps a list of
 * recently looked-away characters, so their icons and health stay shown for a configurable delay.
 * Awake applies the Harmony patches and OnDestroy tears everything down and removes them.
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
using Object = UnityEngine.Object;

namespace EnemyHudRework
{
    public sealed partial class EnemyHudReworkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Called from OnDestroy so that a config change after teardown no longer reaches the
        /// preset handler.
        /// </summary>
        private void OnPresetDestroy()
        {
            Config.SettingChanged -= OnPresetSettingChanged;
        }

        // Three-bit bias encoding (-4..3) per damage kind; RanksPresent marks a converted owner.
        private static int PackRanks(HitData.DamageModifiers mods)
        {
            // Starting from the RanksPresent flag lets a reader tell a written value from the 0 it
            // gets when the key is absent. Adding 4 moves -4..3 into 0..7, which fits three bits;
            // kind i takes bits 3i..3i+2. For example, kind 2 with rank -1 stores 3 << 6 = 192.
            int packed = RanksPresent;
            for (int i = 0; i < DamageKinds; i++)
                packed |= (Classify(Modifier(mods, (DamageKind)i)) + 4) << (i * 3);
            return packed;
        }

        private static int UnpackRank(int packed, int kind)
        {
            // Reverses PackRanks: shift kind's three bits down, mask them and subtract the bias.
            // Bits 011 for kind 2 come back as 3 - 4 = -1.
            return ((packed >> (kind * 3)) & 0x7) - 4;
        }

        internal void OnResistancesMayChange(Character c)
        {
            // Only queues the character; the packing and the ZDO write happen later in
            // ProcessPendingRanks during the per-frame update.
            if (c == null) return;
            _ranksPending.Add(c);
        }

        private void ProcessPendingRanks()
        {
            if (_ranksPending.Count == 0) return;
            // The batch is copied and the pending collection cleared first, so calls to
            // OnResistancesMayChange made while this loop runs land in the next frame's batch and
            // do not change the collection being iterated.
            _ranksWork.Clear();
            _ranksWork.AddRange(_ranksPending);
            _ranksPending.Clear();

            foreach (Character c in _ranksWork)
            {
                if (c == null || c.IsDead()) continue;
                ZNetView view = CharacterView(c);
                // Only the owner writes the shared value. Characters this client doesn't own are
                // dropped from the batch and not queued again.
                if (view == null || !view.IsValid() || !view.IsOwner()) continue;

                ZDO z = view.GetZDO();
                int packed = PackRanks(c.GetDamageModifiers(null));
                // Skipping an unchanged value keeps the ZDO from being rewritten when the
                // resistances didn't actually change.
                if (GetSharedInt(z, RanksKey) == packed) continue;

                SetSharedInt(z, RanksKey, packed);
                // The owner's own icons are reset here: KindsReady = false makes ReadKinds run
                // again and Dirty asks for a redraw.
                if (_states.TryGetValue(c, out EnemyUiState st) && st?.Weakness != null)
                {
                    st.Weakness.KindsReady = false;
                    st.Weakness.Dirty = true;
                }
            }
        }

        private void UpdateSharedRanks(EnemyUiState state)
        {
            WeaknessUi ui = state.Weakness;
            if (ui == null || state.Character == null) return;
            if (state.BubbleView == null) state.BubbleView = CharacterView(state.Character);
            ZDO z = state.BubbleView != null && state.BubbleView.IsValid() ? state.BubbleView.GetZDO() : null;
            if (z == null) return;

            // Comparing the ZDO's revision first skips reading the key on frames where nothing on
            // the object changed. The packed value is then compared as well, so a revision bump
            // that leaves the ranks unchanged triggers no redraw.
            uint rev = SharedRevision(z);
            if (rev == ui.RanksRevision) return;

            ui.RanksRevision = rev;
            int packed = GetSharedInt(z, RanksKey);
            if (packed == ui.Ranks) return;
            ui.Ranks = packed;
            ui.KindsReady = false;
            ui.Dirty = true;
        }

        // The owner, an unconverted owner or a not-yet-seen remote keeps the vanilla recompute.
        private static void ReadKinds(WeaknessUi ui, Character character)
        {
            ZNetView view = CharacterView(character);
            ZDO z = view != null && view.IsValid() ? view.GetZDO() : null;
            int packed = z != null ? GetSharedInt(z, RanksKey) : 0;
            // A non-owner that finds the RanksPresent flag decodes the owner's ranks. Any other
            // case falls through and classifies this client's own damage modifiers.
            if ((packed & RanksPresent) != 0 && (z == null || !z.IsOwner()))
            {
                for (int i = 0; i < DamageKinds; i++)
                    ui.RankOf[i] = UnpackRank(packed, i);
                return;
            }

            HitData.DamageModifiers mods = character.GetDamageModifiers();
            for (int i = 0; i < DamageKinds; i++)
                ui.RankOf[i] = Classify(Modifier(mods, (DamageKind)i));
        }

        internal static void DropRanks(ZDO zdo)
        {
            if (zdo == null) return;
            // Zero doubles as "absent" because GetInt defaults to 0, so the remove only runs when
            // a value was written.
            if (zdo.GetInt(RanksKey, 0) == 0) return;
            zdo.RemoveInt(RanksKey);
        }

        private void Awake()
        {
            // Instance is set before anything else because static helpers such as ApplyLevelStars
            // and LayoutVersion read settings through it.
            Instance = this;
            BindConfig();
            _harmony = new Harmony(PluginGuid);
            // Each type in the assembly is patched on its own, so a failure in one is logged and
            // the remaining patches still apply.
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(EnemyHudReworkPlugin).Assembly))
            {
                try { _harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception e) { Logger.LogError("Couldn't apply " + type.Name + ": " + e.Message); }
            }
            Logger.LogInfo("Wire's Enemy HUD 0.9.6 loaded.");
        }

        private void OnDestroy()
        {
            // Plugin-made objects and handlers are released first. UnpatchAll with this Harmony id
            // then removes only the patches this instance applied, and Instance is cleared last.
            DestroyDebugBossHud();
            StopPlayerEffectCycles();
            OnPresetDestroy();
            DestroyAllBossDps();
            DestroyVisibilityOptions();
            if (_harmony != null) _harmony.UnpatchAll(_harmony.Id);
            Instance = null;            
        }

        internal void SetupHud(EnemyHud enemyHud, Character character, bool isMount)
        {
            if (enemyHud == null || character == null) return;
            // Mount HUDs and HUDs for dead non-player characters get no state.
            if (isMount || (!character.IsPlayer() && character.GetHealth() <= 0f)) return;

            // A character that already has a state with a live GUI is left as it is, so repeated
            // calls do nothing.
            if (_states.TryGetValue(character, out EnemyUiState currentState) && currentState?.Gui != null)
                return;

            object hudRecord;
            GameObject gui = GetHudGui(enemyHud, character, out hudRecord);
            if (gui == null) return;

            // A remaining entry here has no usable GUI. It is destroyed and replaced by one built
            // for the current GUI.
            if (_states.TryGetValue(character, out EnemyUiState staleState))
            {
                if (staleState != null && staleState.Gui == gui) return;
                DestroyState(staleState);
                _states.Remove(character);
            }

            // Boss is checked before player, so a character that reports both is treated as a
            // boss.
            EnemyUiState state = new EnemyUiState
            {
                Character = character,
                Ai = character.GetComponent<BaseAI>(),
                Gui = gui,
                HudRecord = hudRecord,
                Kind = character.IsBoss() ? HudKind.Boss : character.IsPlayer() ? HudKind.Player : HudKind.Enemy
            };

            // Original position, text and colour of the "Name" child are recorded so later
            // features can restore them.
            Transform nameTransform = gui.transform.Find("Name");
            if (nameTransform != null)
            {
                state.NameGraphic = nameTransform.GetComponent<Graphic>();
                state.NameText = nameTransform.GetComponent<TMP_Text>();
                state.NameRect = nameTransform as RectTransform;
                if (state.NameRect != null)
                    state.NameOriginalPosition = state.NameRect.anchoredPosition;
                if (state.NameText != null)
                    state.OriginalNameText = state.NameText.text;
                if (state.NameGraphic != null)
                    state.NormalNameColor = state.NameGraphic.color;
            }

            Transform alerted = gui.transform.Find("Alerted");
            Transform aware = gui.transform.Find("Aware");
            state.AlertedIcon = alerted != null ? alerted.gameObject : null;
            state.AwareIcon = aware != null ? aware.gameObject : null;

            // The health bar's position, scale and height are captured together with its fast,
            // slow and friendly fills before any feature rescales it.
            Transform healthTransform = gui.transform.Find("Health");
            if (healthTransform != null)
            {
                state.HealthRect = healthTransform as RectTransform;
                if (state.HealthRect != null)
                {
                    state.HealthOriginalPosition = state.HealthRect.anchoredPosition;
                    state.HealthOriginalScale = state.HealthRect.localScale;
                    state.HealthOriginalHeight = state.HealthRect.rect.height;
                    CaptureHealthFill(healthTransform, "health_fast", out state.HealthFastFill, out state.HealthFastOriginalHeight);
                    CaptureHealthFill(healthTransform, "health_slow", out state.HealthSlowFill, out state.HealthSlowOriginalHeight);
                    CaptureHealthFill(healthTransform, "health_fast_friendly", out state.HealthFriendlyFill, out state.HealthFriendlyOriginalHeight);
                }
            }

            // level_2 and level_3 are the stock star objects; their original positions are kept
            // for later repositioning.
            state.Level2 = gui.transform.Find("level_2") as RectTransform;
            state.Level3 = gui.transform.Find("level_3") as RectTransform;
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

            // The state is fresh here, so HealthValueText is still null and a level number created
            // at this point takes the name's font.
            ApplyLevelStars(state, character);
            // Only enemy and player HUDs get a stagger bar and a world bubble; boss HUDs do not.
            if (state.Kind == HudKind.Enemy || state.Kind == HudKind.Player)
            {
                CreateStaggerBar(state);
                state.Bubble = CreateWorldBubble(state);
            }
            CreateHealthValue(state);
            SetupCriticalOutline(state);
            if (state.Kind == HudKind.Player)
                CreatePlayerIconRow(state);
            SetupWeaknessIcons(state);
            SetupEnhancedEffects(state);
            CaptureNativePalette(state);
            ApplyHealthBarScale(state);
            if (state.Kind == HudKind.Enemy || state.Kind == HudKind.Player)
                ApplyStaggerPosition(state);
            if (state.Kind == HudKind.Boss)
                ApplyBossNameColor(state);
            UpdateHealthValue(state);
            // The game fills the bar only after ShowHud, so the next update lays the value out
            // again against the real fill.
            state.HpDrawn = false;
            SetupBossDps(state);

            // The state goes into the map last, so every early return above leaves no entry
            // behind.
            _states[character] = state;
        }

        // Source of truth for star display; GuardLevelStars reapplies it per frame while
        // Star Count is enabled. Star Count off reverts to the stock level_2/level_3 display.
        private static void ApplyLevelStars(EnemyUiState state, Character character)
        {
            if (state == null || character == null) return;
            // Level 1 shows neither star object, level 2 shows level_2 and level 3 shows level_3.
            // At 4 and above level_3 stays on, its second star is hidden and a number level - 1
            // takes its place; level 5, for example, shows "4".
            int level = character.GetLevel();
            state.StarLevel = level;

            // Star Count off: stock level placement, and hide the number this adds,
            // so vanilla rendering is exact.
            if (Instance != null && !Instance._starCount.Value)
            {
                if (state.Level2 != null && state.Level2.gameObject.activeSelf != (level == 2))
                    state.Level2.gameObject.SetActive(level == 2);
                if (state.Level3 != null && state.Level3.gameObject.activeSelf != (level == 3))
                    state.Level3.gameObject.SetActive(level == 3);
                if (state.LevelSecondStar != null && !state.LevelSecondStar.activeSelf)
                    state.LevelSecondStar.SetActive(true);
                if (state.LevelNumber != null && state.LevelNumber.gameObject.activeSelf)
                    state.LevelNumber.gameObject.SetActive(false);
                return;
            }

            // Any other "level_" children are collected once and kept hidden, so only level_2,
            // level_3 and the added number show.
            if (state.OtherStars == null && state.Gui != null)
            {
                List<GameObject> others = new List<GameObject>();
                foreach (Transform child in state.Gui.transform)
                {
                    if (child.name.StartsWith("level_", StringComparison.Ordinal)
                        && child != state.Level2 && child != state.Level3)
                        others.Add(child.gameObject);
                }
                state.OtherStars = others.ToArray();
            }

            if (state.OtherStars != null)
            {
                foreach (GameObject other in state.OtherStars)
                {
                    if (other != null && other.activeSelf) other.SetActive(false);
                }
            }

            bool showNumber = level >= 4;

            if (state.Level2 != null && state.Level2.gameObject.activeSelf != (level == 2))
                state.Level2.gameObject.SetActive(level == 2);

            bool showLevel3 = level == 3 || showNumber;
            if (state.Level3 != null && state.Level3.gameObject.activeSelf != showLevel3)
                state.Level3.gameObject.SetActive(showLevel3);

            // Without level_3 there is nothing to place the number on, so the number and
            // second-star handling stop here.
            if (state.Level3 == null) return;
            // The number is created lazily, the first time a level of 4 or more is seen.
            if (showNumber && state.LevelNumber == null) CreateLevelNumber(state);

            if (state.LevelSecondStar != null && state.LevelSecondStar.activeSelf == showNumber)
                state.LevelSecondStar.SetActive(!showNumber);
            if (state.LevelNumber != null)
            {
                if (state.LevelNumber.gameObject.activeSelf != showNumber)
                    state.LevelNumber.gameObject.SetActive(showNumber);
                if (showNumber) state.LevelNumber.text = (level - 1).ToString();
            }
        }

        // Per frame while Star Count is on: reapplies the stars when anything else has
        // changed level_2/level_3 or the added objects.
        private static void GuardLevelStars(EnemyUiState state)
        {
            // StarLevel stays 0 until ApplyLevelStars has run, so states that were never set up
            // are skipped.
            int level = state.StarLevel;
            if (level < 1 || !Instance._starCount.Value) return;
            bool showNumber = level >= 4;

            // Checks the same conditions ApplyLevelStars sets, and reapplies only when one of them
            // no longer holds.
            bool wrong = state.Level2 != null && state.Level2.gameObject.activeSelf != (level == 2)
                || state.Level3 != null && state.Level3.gameObject.activeSelf != (level == 3 || showNumber)
                || state.LevelSecondStar != null && state.LevelSecondStar.activeSelf == showNumber
                || state.LevelNumber != null && state.LevelNumber.gameObject.activeSelf != showNumber;

            if (!wrong && state.OtherStars != null)
            {
                foreach (GameObject other in state.OtherStars)
                {
                    if (other != null && other.activeSelf) { wrong = true; break; }
                }
            }

            if (wrong && state.Character != null) ApplyLevelStars(state, state.Character);
        }

        // Number placed over level_3's second star for levels 4 and up, showing level - 1
        // in the health value's (or name's) font.
        private static void CreateLevelNumber(EnemyUiState state)
        {
            Transform starOneTransform = state.Level3.Find("star (1)");
            TMP_Text fontSource = state.HealthValueText != null ? state.HealthValueText : state.NameText;
            // If "star (1)" or a font source is missing, nothing is created; LevelNumber stays
            // null and ApplyLevelStars tries again on its next call with a level of 4 or more.
            if (starOneTransform == null || fontSource == null) return;

            state.LevelSecondStar = starOneTransform.gameObject;
            RectTransform starRect = (RectTransform)starOneTransform;

            // The number copies the star's anchors, pivot, position and size, so it sits exactly
            // over the hidden star. Its font size is the star's height.
            GameObject numberObject = new GameObject("WireLevelNumber",
                typeof(RectTransform), typeof(TextMeshProUGUI));
            RectTransform rect = (RectTransform)numberObject.transform;
            rect.SetParent(state.Level3, false);
            rect.anchorMin = starRect.anchorMin;
            rect.anchorMax = starRect.anchorMax;
            rect.pivot = starRect.pivot;
            rect.anchoredPosition = starRect.anchoredPosition;
            rect.sizeDelta = starRect.sizeDelta;

            TMP_Text text = numberObject.GetComponent<TMP_Text>();
            text.font = fontSource.font;
            text.fontSharedMaterial = fontSource.fontSharedMaterial;
            text.fontStyle = fontSource.fontStyle;
            text.fontSize = starRect.sizeDelta.y;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.alignment = TextAlignmentOptions.Center;

            text.color = StarYellow;
            text.raycastTarget = false;
            state.LevelNumber = text;
        }

        private bool AimedAtRecently(EnemyUiState state)
        {
            // True for _playerAimDelay seconds after LastAimedAt, which the update loop refreshes
            // while the crosshair is on this player.
            return Time.time <= state.LastAimedAt + _playerAimDelay.Value;
        }

        private void UpdateLookTarget(Character lookedAt)
        {
            // Reveal caches must not survive either toggle: turning a mode off could
            // otherwise leak the icon area forever (nothing would ever hide it).
            if (!_dynamicIcons.Value && !_dynamicHp.Value && !_enemyAimFade.Value && !_farHover.Value)
            {
                // When all four modes are off, the list is emptied so no entry is left to keep
                // the icon area revealed.
                if (_lookedAway.Count > 0) _lookedAway.Clear();
                _looked = lookedAt;
                return;
            }

            float now = Time.time;
            // The cast to object compares references and bypasses Unity's overloaded ==. When the
            // target changes, the previous one gets an entry starting now, so its icons stay
            // visible through the delay.
            if ((object)lookedAt != _looked)
            {
                if (_looked != null) KeepInFocusUntil(_looked, now);
                _looked = lookedAt;
                MarkIconsDirty(lookedAt);
            }

            if (_lookedAway.Count == 0) return;
            float iconDelay = _dynamicDelay.Value;
            float hpDelay = _dynamicHpDelay.Value;
            // The loop runs backwards so RemoveAt does not skip the next entry. Each changed entry
            // is stored back into the list.
            for (int index = _lookedAway.Count - 1; index >= 0; index--)
            {
                LookedAway entry = _lookedAway[index];
                // Entries end in two steps: icons hide once iconDelay has passed, and the entry is
                // removed once hpDelay has passed with icons hidden. With At = 10, iconDelay 2 and
                // hpDelay 4, icons hide at 12 and the entry goes at 14.
                if (entry.IconsShown && now >= entry.At + iconDelay)
                {
                    entry.IconsShown = false;
                    _lookedAway[index] = entry;
                    MarkIconsDirty(entry.Character);
                }

                // Entries whose character is null or destroyed are removed right away.
                if (entry.Character == null || (!entry.IconsShown && now >= entry.At + hpDelay))
                    _lookedAway.RemoveAt(index);
            }
        }

        private void KeepInFocusUntil(Character c, float until)
        {
            if (c == null) return;
            // A character has at most one entry. Its time only moves later through Mathf.Max, and
            // its icons are marked shown again.
            for (int i = 0; i < _lookedAway.Count; i++)
            {
                if ((object)_lookedAway[i].Character != c) continue;
                LookedAway e = _lookedAway[i];
                e.At = Mathf.Max(e.At, until);
                e.IconsShown = true;
                _lookedAway[i] = e;
                MarkIconsDirty(c);
                return;
            }

            _lookedAway.Add(new LookedAway { Character = c, At = until, IconsShown = true });
            MarkIconsDirty(c);
        }

        internal void NoteReveal(Character c)
        {
            // Unlike UpdateLookTarget, this check leaves out _farHover. A reveal keeps the
            // character in focus for three seconds from now.
            if (!_dynamicIcons.Value && !_dynamicHp.Value && !_enemyAimFade.Value) return;
            KeepInFocusUntil(c, Time.time + 3f);
        }

        // Marks the creature's weakness icons for a redraw on the next frame.
        private void MarkIconsDirty(Character c)
        {
            if (c != null && _dynamicIcons.Value && _states.TryGetValue(c, out EnemyUiState state)
                && state != null && state.Weakness != null)
                state.Weakness.Dirty = true;
        }

        // True while the creature is looked at, or within delay after looking away from it.
        private bool LookedAtRecently(Character c, float delay)
        {
            if (c == null) return false;
            if ((object)c == _looked) return true;
            float now = Time.time;
            for (int i = 0; i < _lookedAway.Count; i++)
            {
                // The first entry for the character decides the result: true while now is before
                // At + delay.
                if ((object)_lookedAway[i].Character == c)
                    return now < _lookedAway[i].At + delay;
            }

            return false;
        }

        /// <summary>
        /// Falls back to 0 when the plugin instance is gone.
        /// </summary>
        private static int LayoutVersion => Instance != null ? Instance._layoutVersion : 0;

        internal void UpdateEnemyHuds(Player localPlayer, float dt)
        {
            UpdateEnemyHudsTimed(localPlayer, dt);
        }

        private void UpdateEnemyHudsTimed(Player localPlayer, float dt)
        {
            // Stale keys are gathered here and removed after the loop, because _states cannot be
            // changed while it is being enumerated.
            List<Character> stale = null;
            Character lookTarget = localPlayer != null ? localPlayer.GetHoverCreature() : null;
            UpdateLookTarget(lookTarget);
            // Ranks are processed before the per-state updates, so UpdateSharedRanks and the icons
            // see a new value in the same frame.
            ProcessPendingRanks();
            // Feature off: never hijack the aim lookup or our Player tracking.
            Player crosshairPlayer = (_playerNameplateAimFade == null
                || (!_playerNameplateAimFade.Value && !_playerDynamicHp.Value)
                || !_hadPlayerNameplate)
                ? null : GetCrosshairPlayer(localPlayer);
            float now = Time.time;
            bool playerOthersSeen = false;
            foreach (KeyValuePair<Character, EnemyUiState> entry in _states)
            {
                Character character = entry.Key;
                EnemyUiState state = entry.Value;
                if (character == null || state == null || state.Gui == null)
                {
                    if (stale == null) stale = new List<Character>();
                    stale.Add(character);
                    continue;
                }

                // Dead non-player HUDs are hidden but keep their state; they are only removed once
                // the character or GUI is gone.
                if (state.Kind != HudKind.Player && character.GetHealth() <= 0f)
                {
                    HideDeadHud(character);
                    continue;
                }

                // With no local player every character is treated as an enemy.
                bool isEnemy = localPlayer == null || BaseAI.IsEnemy(localPlayer, character);
                ApplyHealthBarScale(state);
                if (state.Kind == HudKind.Player && crosshairPlayer != null
                    && (object)state.Character == crosshairPlayer)
                    state.LastAimedAt = now;
                if (state.Kind == HudKind.Enemy)
                {
                    GuardLevelStars(state);
                    UpdateStatusName(state, isEnemy);
                }
                else if (state.Kind == HudKind.Boss)
                {
                    ApplyBossNameColor(state);
                }

                if (state.Kind == HudKind.Enemy || state.Kind == HudKind.Player)
                {
                    ApplyStaggerPosition(state);
                    UpdateStaggerBar(state, isEnemy, dt);
                }

                UpdateWorldBubble(state, isEnemy);
                UpdateHealthValue(state);
                UpdateHitPrediction(state, isEnemy, localPlayer, lookTarget, dt);
                UpdateCriticalOutline(state);
                UpdateSharedRanks(state);
                UpdateWeaknessIcons(state, isEnemy);
                UpdateBossDps(state);
                UpdateEnhancedEffects(state, isEnemy);
                UpdateStatusIcons(state);
                ApplyFrameFlash(state);
                UpdateViewportVisibility(state);
                UpdateNameplateOpacity(state, localPlayer, crosshairPlayer, dt);
                // Only player nameplates other than the local player's own count toward next
                // frame's crosshair lookup.
                if (state.Kind == HudKind.Player && state.Character != localPlayer)
                    playerOthersSeen = true;
            }

            _hadPlayerNameplate = playerOthersSeen;
            UpdateIconFlashes();

            if (stale == null) return;

            foreach (Character character in stale)
            {
                if (_states.TryGetValue(character, out EnemyUiState state))
                    DestroyState(state);
                _states.Remove(character);
            }
        }

        private static void SetAwarenessIconsHidden(EnemyUiState state, bool hidden)
        {
            // Work is done only when the hidden state changes. The icon graphics, including
            // inactive children, are collected once and cached.
            if (state.IconsHidden == hidden) return;
            state.IconsHidden = hidden;
            if (state.IconGraphics == null)
            {
                List<Graphic> graphics = new List<Graphic>();
                if (state.AlertedIcon != null)
                    graphics.AddRange(state.AlertedIcon.GetComponentsInChildren<Graphic>(true));
                if (state.AwareIcon != null)
                    graphics.AddRange(state.AwareIcon.GetComponentsInChildren<Graphic>(true));
                state.IconGraphics = graphics.ToArray();
            }

            foreach (Graphic graphic in state.IconGraphics)
            {
                if (graphic != null) graphic.enabled = !hidden;
            }
        }

        private void UpdateStatusName(EnemyUiState state, bool isEnemy)
        {
            if (state == null || state.Kind != HudKind.Enemy) return;

            if (state.NameText != null)
            {
                // Debug states keep their set name. For the others the hover name is localized
                // again only when its raw string changes.
                if (!state.IsDebug && state.Character != null && Localization.instance != null)
                {
                    string raw = state.Character.GetHoverName();
                    if (!string.Equals(raw, state.RawName, StringComparison.Ordinal))
                    {
                        state.RawName = raw;
                        state.OriginalNameText = Localization.instance.Localize(raw);
                    }
                }

                string source = state.OriginalNameText ?? state.NameText.text ?? "";
                string name = source;
                if (_uppercaseNames.Value)
                {
                    // The uppercase copy is cached and rebuilt only when the source string
                    // instance changes, avoiding a new string every frame.
                    if (!ReferenceEquals(state.UpperSource, source))
                    {
                        state.UpperSource = source;
                        state.UpperValue = source.ToUpperInvariant();
                    }
                    name = state.UpperValue;
                }

                // The text is assigned only when it differs, so an equal string is not set again
                // each frame.
                if (!string.Equals(state.NameText.text, name, StringComparison.Ordinal))
                    state.NameText.text = name;
            }

            if (state.NameGraphic == null) return;

            // In Icons mode, or with no AI, the awareness icons show and the name keeps its normal
            // colour. Every other mode hides the icons.
            if (state.Ai == null || _nameColorMode.Value == NameColorMode.Icons)
            {
                SetAwarenessIconsHidden(state, false);
                state.NameGraphic.color = state.NormalNameColor;
                return;
            }

            SetAwarenessIconsHidden(state, true);

            if (_nameColorMode.Value == NameColorMode.None)
            {
                state.NameGraphic.color = state.NormalNameColor;
                return;
            }

            bool pastel = _nameColorMode.Value == NameColorMode.Pastel;
            // Alert and target colours use different hues for enemies and non-enemies; Pastel mode
            // swaps in lighter shades of each.
            Color alertColor = isEnemy
                ? (Color)(pastel ? new Color32(255, 122, 118, 255) : new Color32(242, 16, 12, 255))
                : (Color)(pastel ? new Color32(131, 229, 167, 255) : new Color32(24, 201, 98, 255));
            Color targetColor = isEnemy
                ? (Color)(pastel ? new Color32(255, 229, 128, 255) : new Color32(254, 219, 0, 255))
                : (Color)(pastel ? new Color32(134, 190, 255, 255) : new Color32(30, 134, 255, 255));
            // Being alerted takes priority over having a target; with neither, the name returns to
            // its normal colour.
            if (state.Ai.IsAlerted())
                state.NameGraphic.color = alertColor;
            else if (state.Ai.HaveTarget())
                state.NameGraphic.color = targetColor;
            else
                state.NameGraphic.color = state.NormalNameColor;
        }

        private void ApplyBossNameColor(EnemyUiState state)
        {
            if (state == null || state.Kind != HudKind.Boss || state.NameGraphic == null) return;

            BossNameColorMode mode = _bossNameColorMode.Value;
            if (mode == BossNameColorMode.Vanilla)
            {
                state.NameGraphic.color = state.NormalNameColor;
                return;
            }

            if (mode == BossNameColorMode.White)
            {
                state.NameGraphic.color = Color.white;
                return;
            }

            // The fallback colour is used until the boss's health_fast bar is found.
            // BossFastLooked is only set once HealthRect exists, so the lookup is retried until
            // then.
            Color normal = new Color32(255, 90, 167, 255);
            if (!state.BossFastLooked)
            {
                if (state.HealthRect != null)
                {
                    state.BossFastLooked = true;
                    Transform fast = state.HealthRect.Find("health_fast");
                    state.BossFastBar = fast != null ? fast.GetComponent<GuiBar>() : null;
                }
            }

            GuiBar bar = state.BossFastBar;
            if (bar != null)
            {
                Color nativeColor = bar.GetColor();
                // The bar's own colour is used unless it is near white (every channel above 0.95).
                // In either case the alpha is taken from the name's original colour.
                if (!(nativeColor.r > 0.95f && nativeColor.g > 0.95f && nativeColor.b > 0.95f))
                    normal = nativeColor;
            }

            normal.a = state.NormalNameColor.a;
            state.NameGraphic.color = normal;
        }
    }
}

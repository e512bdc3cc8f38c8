/*
 * Adds debug HUDs, per-character HUD teardown, hiding of dead enemies' HUDs, a shared-value layer,
 * status-effect icons and tooltip damage icons to the plugin. Shared values go through
 * GetShared/SetShared: they are written to the character's ZDO, or, when sync is off and this
 * client owns the ZDO, to static local dictionaries whose changes bump _localRevision.
 * OnStatusChanged and ResyncStatus publish a bitmask of tracked effects under StatusKey; only the
 * ZDO owner writes it. UpdateStatusIcons reads that mask back, uses SharedRevision to skip
 * unchanged frames, and lays out one icon per set bit to the left of the health bar.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace EnemyHudRework
{
    public sealed partial class EnemyHudReworkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs on each EnemyHud update. While the own-health-bar debug option is on and the local
        /// player is standing, it forces a HUD for the player through the reflected ShowHud method,
        /// sets it up and positions it. Otherwise it removes any player-kind state kept for the
        /// local player. The debug boss HUD is refreshed in both cases.
        /// </summary>
        internal void UpdateDebugHuds(EnemyHud enemyHud)
        {
            if (enemyHud == null)
            {
                return;
            }

            Player localPlayer = Player.m_localPlayer;
            // Crouching takes the else branch, so the player's own bar is torn down while crouched
            // and rebuilt on standing up.
            if (_debugSeeOwnHealthBar.Value && localPlayer != null && !localPlayer.IsCrouching())
            {
                if (EnemyHudShowHudMethod != null)
                {
                    // The shared argument array's slot is cleared after the call, so it holds no
                    // reference to the player between updates.
                    ShowHudArgs[0] = localPlayer;
                    EnemyHudShowHudMethod.Invoke(enemyHud, ShowHudArgs);
                    ShowHudArgs[0] = null;
                }

                SetupHud(enemyHud, localPlayer, false);

                if (_states.TryGetValue(localPlayer, out EnemyUiState state) && state != null && state.Gui != null)
                {
                    PlaceOwnNameplate(state, localPlayer);
                    ApplyHealthBarScale(state);
                    UpdateHealthValue(state);
                }
            }
            else if (localPlayer != null && _states.TryGetValue(localPlayer, out EnemyUiState ownState)
                     && ownState != null && ownState.Kind == HudKind.Player)
            {
                // Only a state of kind Player is removed here; an entry of another kind keyed by
                // the local player is left alone.
                enemyHud.RemoveCharacterHud(localPlayer);
                DestroyState(ownState);
                _states.Remove(localPlayer);
            }

            UpdateDebugBossHud(enemyHud);
        }

        /// <summary>
        /// Moves the player's own nameplate to a point 0.3 units above the head and hides it when
        /// that point is behind the camera. On the first pass it collects whichever of the three
        /// health bars exist, then sets each one to the health fraction.
        /// </summary>
        private static void PlaceOwnNameplate(EnemyUiState state, Player player)
        {
            Camera camera = Utils.GetMainCamera();
            if (camera == null)
            {
                return;
            }

            Vector3 screen = Utils.WorldToScreenPointScaled(camera, player.GetHeadPoint() + Vector3.up * 0.3f);
            // A positive z means the point lies in front of the camera. Zero or negative means
            // behind it, so the GUI is deactivated.
            bool onScreen = screen.z > 0f;
            if (state.Gui.activeSelf != onScreen)
            {
                state.Gui.SetActive(onScreen);
            }

            if (!onScreen)
            {
                return;
            }

            state.Gui.transform.position = screen;

            float value = player.GetHealthPercentage();
            // The lookup runs once. Missing children are skipped, so OwnBars can be an empty
            // array, and because it is no longer null the lookup is not repeated.
            if (state.OwnBars == null)
            {
                Transform gui = state.Gui.transform;
                List<GuiBar> found = new List<GuiBar>();
                string[] names = { "Health/health_fast", "Health/health_slow", "Health/health_fast_friendly" };
                foreach (string name in names)
                {
                    Transform child = gui.Find(name);
                    GuiBar bar = child != null ? child.GetComponent<GuiBar>() : null;
                    if (bar != null)
                    {
                        found.Add(bar);
                    }
                }

                state.OwnBars = found.ToArray();
            }

            foreach (GuiBar bar in state.OwnBars)
            {
                if (bar != null)
                {
                    bar.SetValue(value);
                }
            }
        }

        /// <summary>
        /// Keeps a cloned boss HUD that shows the local player as a boss. It is created on demand
        /// and destroyed whenever the option is off or there is no player. Each update refreshes
        /// the name, both bars, scale, background, health text, weakness icons and DPS.
        /// </summary>
        private void UpdateDebugBossHud(EnemyHud enemyHud)
        {
            Player localPlayer = Player.m_localPlayer;
            if (!_debugBossHealthBar.Value || localPlayer == null)
            {
                DestroyDebugBossHud();
                return;
            }

            if (_debugBossGui == null || _debugBossState == null)
            {
                CreateDebugBossHud(enemyHud, localPlayer);
            }

            // Creation can fail when the boss prefab or HUD root is missing, so both fields are
            // checked again before use.
            if (_debugBossGui == null || _debugBossState == null)
            {
                return;
            }

            _debugBossState.Character = localPlayer;
            _debugBossGui.SetActive(true);

            string playerName = localPlayer.GetPlayerName();
            // This compares string references, not text. A new string instance with the same name
            // counts as a change, which only rewrites the label and flags the weakness UI.
            bool nameChanged = !ReferenceEquals(playerName, _debugBossNameSource);
            if (_debugBossState.NameText != null && nameChanged)
            {
                _debugBossNameSource = playerName;
                _debugBossState.NameText.text = "EVIL " + playerName.ToUpperInvariant() + " ALTER EGO";
            }

            ApplyBossNameColor(_debugBossState);

            float health = localPlayer.GetHealthPercentage();
            // The bars are looked up once for each boss GUI. DestroyDebugBossHud clears the flag,
            // so a rebuilt GUI is searched again.
            if (!_debugBossBarsSearched)
            {
                _debugBossBarsSearched = true;
                Transform fastChild = _debugBossGui.transform.Find("Health/health_fast");
                Transform slowChild = _debugBossGui.transform.Find("Health/health_slow");
                _debugBossFast = fastChild != null ? fastChild.GetComponent<GuiBar>() : null;
                _debugBossSlow = slowChild != null ? slowChild.GetComponent<GuiBar>() : null;
            }

            GuiBar fast = _debugBossFast;
            GuiBar slow = _debugBossSlow;
            if (fast != null)
            {
                fast.SetValue(health);
            }

            if (slow != null)
            {
                slow.SetValue(health);
            }

            ApplyHealthBarScale(_debugBossState);
            UpdateBarBackground(_debugBossState);
            UpdateHealthValue(_debugBossState);
            // The weakness UI is flagged dirty only when the name changed, before
            // UpdateWeaknessIcons runs.
            if (nameChanged && _debugBossState.Weakness != null)
            {
                _debugBossState.Weakness.Dirty = true;
            }

            UpdateWeaknessIcons(_debugBossState, true);
            UpdateBossDps(_debugBossState);
        }

        /// <summary>
        /// Clones the game's boss HUD prefab under the HUD root and builds an EnemyUiState marked
        /// IsDebug. It records the name and health rects' original positions, scale, heights and
        /// colour, so the scaling and colouring helpers can work from the original values. The
        /// state is stored in _debugBossState before the apply and setup helpers run on it.
        /// </summary>
        private void CreateDebugBossHud(EnemyHud enemyHud, Player localPlayer)
        {
            if (enemyHud == null || enemyHud.m_baseHudBoss == null || enemyHud.m_hudRoot == null)
            {
                return;
            }

            _debugBossGui = UnityEngine.Object.Instantiate(enemyHud.m_baseHudBoss, enemyHud.m_hudRoot.transform);
            _debugBossGui.name = "EnemyHudRework_DebugBoss";
            _debugBossGui.SetActive(true);

            EnemyUiState state = new EnemyUiState
            {
                Character = localPlayer,
                Gui = _debugBossGui,
                Kind = HudKind.Boss,
                IsDebug = true
            };

            // If there is no Name child, all name fields stay null; later code checks NameText for
            // null before writing.
            Transform name = _debugBossGui.transform.Find("Name");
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
                    state.NameText.text = "EVIL " + localPlayer.GetPlayerName().ToUpperInvariant() + " ALTER EGO";
                }

                if (state.NameGraphic != null)
                {
                    state.NormalNameColor = state.NameGraphic.color;
                }
            }

            Transform health = _debugBossGui.transform.Find("Health");
            if (health != null)
            {
                state.HealthRect = health as RectTransform;
                if (state.HealthRect != null)
                {
                    state.HealthOriginalPosition = state.HealthRect.anchoredPosition;
                    state.HealthOriginalScale = state.HealthRect.localScale;
                    state.HealthOriginalHeight = state.HealthRect.rect.height;
                    // Each call stores one fill image and its original height in the state's out
                    // fields; a missing child is left to CaptureHealthFill.
                    CaptureHealthFill(health, "health_fast", out state.HealthFastFill, out state.HealthFastOriginalHeight);
                    CaptureHealthFill(health, "health_slow", out state.HealthSlowFill, out state.HealthSlowOriginalHeight);
                    CaptureHealthFill(health, "health_fast_friendly", out state.HealthFriendlyFill, out state.HealthFriendlyOriginalHeight);
                }
            }

            CreateHealthValue(state);
            CaptureNativePalette(state);
            _debugBossState = state;
            ApplyHealthBarScale(state);
            ApplyBossNameColor(state);
            UpdateHealthValue(state);
            SetupWeaknessIcons(state);
            SetupBossDps(state);
        }

        /// <summary>
        /// Called on every update while the debug option is off, so each step is guarded and a
        /// repeat call only resets fields. It removes the sub-UIs before destroying the cloned GUI.
        /// It then clears the cached name and bar lookups, so the next CreateDebugBossHud starts
        /// fresh.
        /// </summary>
        private void DestroyDebugBossHud()
        {
            if (_debugBossState != null)
            {
                DestroyWeaknessIcons(_debugBossState);
                DestroyBossDps(_debugBossState);
                ForgetNativePalette(_debugBossState);
                if (_debugBossState.HealthValueObject != null)
                {
                    UnityEngine.Object.Destroy(_debugBossState.HealthValueObject);
                }

                _debugBossState = null;
            }

            if (_debugBossGui != null)
            {
                UnityEngine.Object.Destroy(_debugBossGui);
                _debugBossGui = null;
            }

            _debugBossNameSource = null;
            _debugBossFast = _debugBossSlow = null;
            _debugBossBarsSearched = false;
        }

        /// <summary>
        /// Reads EnemyHud's huds dictionary through reflection. It returns the character's entry
        /// through hudData and that entry's gui GameObject. The result is null when a reflected
        /// field was not found, either argument is null, or the character has no entry.
        /// </summary>
        private GameObject GetHudGui(EnemyHud enemyHud, Character character, out object hudData)
        {
            hudData = null;
            if (EnemyHudHudsField == null || HudDataGuiField == null || enemyHud == null || character == null)
            {
                return null;
            }

            System.Collections.IDictionary huds = EnemyHudHudsField.GetValue(enemyHud) as System.Collections.IDictionary;
            if (huds == null || !huds.Contains(character))
            {
                return null;
            }

            hudData = huds[character];
            return hudData == null ? null : HudDataGuiField.GetValue(hudData) as GameObject;
        }

        /// <summary>
        /// Removes everything the plugin added to one HUD and puts the health rect back to its
        /// captured scale, height, fill heights and position. The HUD's own GUI object is not
        /// destroyed here; only the stagger root and health value object are.
        /// </summary>
        private void DestroyState(EnemyUiState state)
        {
            if (state == null)
            {
                return;
            }

            RestoreNameplateOpacity(state);
            DestroyCriticalOutline(state);
            DestroyWeaknessIcons(state);
            DestroyBossDps(state);
            DestroyEnhancedEffects(state);
            DestroyWorldBubble(state);
            ForgetNativePalette(state);
            if (state.HealthRect != null)
            {
                state.HealthRect.localScale = state.HealthOriginalScale;
                state.HealthRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, state.HealthOriginalHeight);
                SetFillHeight(state.HealthFastFill, state.HealthFastOriginalHeight, 1f);
                SetFillHeight(state.HealthSlowFill, state.HealthSlowOriginalHeight, 1f);
                SetFillHeight(state.HealthFriendlyFill, state.HealthFriendlyOriginalHeight, 1f);
                state.HealthRect.anchoredPosition = state.HealthOriginalPosition;
            }

            if (state.StaggerRoot != null)
            {
                UnityEngine.Object.Destroy(state.StaggerRoot);
            }

            if (state.HealthValueObject != null)
            {
                UnityEngine.Object.Destroy(state.HealthValueObject);
            }
        }

        /// <summary>
        /// Applies only to non-players at zero or negative health. It hides the plugin's GUI and
        /// health text, and also the game's own GUI for that character when it is still active.
        /// </summary>
        private void HideDeadHud(Character character)
        {
            if (character == null || character.IsPlayer() || character.GetHealth() > 0f)
            {
                return;
            }

            if (_states.TryGetValue(character, out EnemyUiState state) && state != null)
            {
                if (state.Gui != null)
                {
                    state.Gui.SetActive(false);
                }

                if (state.HealthValueObject != null)
                {
                    state.HealthValueObject.SetActive(false);
                }
            }

            EnemyHud enemyHud = EnemyHud.instance;
            if (enemyHud == null)
            {
                return;
            }

            GameObject gui = GetHudGui(enemyHud, character, out _);
            if (gui != null && gui.activeSelf)
            {
                gui.SetActive(false);
            }
        }

        /// <summary>
        /// With no plugin instance, this counts as sync on, so values go to the ZDO.
        /// </summary>
        private static bool SyncOn => Instance == null || Instance._syncInfo.Value;

        /// <summary>
        /// Sync off: values of a ZDO this client owns stay in the local stores, so nothing is sent.
        /// </summary>
        private static bool LocalOnly(ZDO zdo) => !SyncOn && zdo.IsOwner();

        /// <summary>
        /// Keys the local stores by ZDO id and value key together, so different objects and keys
        /// never collide.
        /// </summary>
        private static LocalKey KeyOf(ZDO zdo, int key) => new LocalKey { Id = zdo.m_uid, Key = key };

        /// <summary>
        /// Keeps the local stores from growing without bound: once a store reaches PruneAt,
        /// every entry keyed to a ZDO the engine no longer knows about is thrown away.
        /// </summary>
        private static void Prune<T>(Dictionary<LocalKey, T> map)
        {
            if (ZDOMan.instance == null)
            {
                return;
            }

            // Dead keys are gathered first and removed afterwards, because removing from a
            // Dictionary while enumerating its Keys throws. Gone is a reused static list.
            Gone.Clear();
            foreach (LocalKey k in map.Keys)
            {
                if (ZDOMan.instance.GetZDO(k.Id) == null)
                {
                    Gone.Add(k);
                }
            }

            foreach (LocalKey k in Gone)
            {
                map.Remove(k);
            }
        }

        /// <summary>
        /// A revision that also moves when a local store changes, so caches watching it
        /// see local writes too.
        /// </summary>
        private static uint SharedRevision(ZDO zdo) =>
            zdo.DataRevision + _localRevision * 2654435761u;

        /// <summary>
        /// When values are kept local, the value comes from the local store and a missing entry
        /// gives the fallback; otherwise it is read from the ZDO. Zeros are never stored locally,
        /// so a local zero reads back as the fallback.
        /// </summary>
        private static float GetShared(ZDO zdo, int key, float fallback = 0f)
        {
            if (LocalOnly(zdo))
            {
                return LocalFloats.TryGetValue(KeyOf(zdo, key), out float value) ? value : fallback;
            }

            return zdo.GetFloat(key, fallback);
        }

        /// <summary>
        /// Unlike the float overload, the fallback is required here, which keeps a call without one
        /// from matching this overload.
        /// </summary>
        private static long GetShared(ZDO zdo, int key, long fallback)
        {
            if (LocalOnly(zdo))
            {
                return LocalLongs.TryGetValue(KeyOf(zdo, key), out long value) ? value : fallback;
            }

            return zdo.GetLong(key, fallback);
        }

        /// <summary>
        /// A missing value reads as 0 on both paths, so 0 also means that no status bits are set.
        /// </summary>
        private static int GetSharedInt(ZDO zdo, int key)
        {
            if (LocalOnly(zdo))
            {
                return LocalInts.TryGetValue(KeyOf(zdo, key), out int value) ? value : 0;
            }

            return zdo.GetInt(key, 0);
        }

        /// <summary>
        /// On the ZDO path, the write is skipped when the stored value already matches, with a
        /// missing key read as 0. On the local path, an unchanged value returns without touching
        /// _localRevision. A zero removes the entry. A new key may trigger a prune first, and every
        /// real change increments _localRevision so SharedRevision moves.
        /// </summary>
        private static void SetShared(ZDO zdo, int key, float value)
        {
            if (!LocalOnly(zdo))
            {
                if (zdo.GetFloat(key, 0f) != value)
                {
                    zdo.Set(key, value);
                }

                return;
            }

            LocalKey k = KeyOf(zdo, key);
            if (LocalFloats.TryGetValue(k, out float old) && old == value)
            {
                return;
            }

            if (value == 0f)
            {
                LocalFloats.Remove(k);
            }
            else
            {
                // Pruning runs only when a new key would be added to a full store. If nothing is
                // pruned, the count stays at or above PruneAt and every later new key triggers
                // another full scan.
                if (!LocalFloats.ContainsKey(k) && LocalFloats.Count >= PruneAt)
                {
                    Prune(LocalFloats);
                }

                LocalFloats[k] = value;
            }

            _localRevision++;
        }

        /// <summary>
        /// Follows the same rules as the float overload: skip unchanged values, remove on zero,
        /// prune on a new key when full, and bump the revision.
        /// </summary>
        private static void SetShared(ZDO zdo, int key, long value)
        {
            if (!LocalOnly(zdo))
            {
                if (zdo.GetLong(key, 0) != value)
                {
                    zdo.Set(key, value);
                }

                return;
            }

            LocalKey k = KeyOf(zdo, key);
            if (LocalLongs.TryGetValue(k, out long old) && old == value)
            {
                return;
            }

            if (value == 0)
            {
                LocalLongs.Remove(k);
            }
            else
            {
                if (!LocalLongs.ContainsKey(k) && LocalLongs.Count >= PruneAt)
                {
                    Prune(LocalLongs);
                }

                LocalLongs[k] = value;
            }

            _localRevision++;
        }

        /// <summary>
        /// Follows the same rules as the other setters, for the status mask and other int values.
        /// </summary>
        private static void SetSharedInt(ZDO zdo, int key, int value)
        {
            if (!LocalOnly(zdo))
            {
                if (zdo.GetInt(key, 0) != value)
                {
                    zdo.Set(key, value, false);
                }

                return;
            }

            LocalKey k = KeyOf(zdo, key);
            if (LocalInts.TryGetValue(k, out int old) && old == value)
            {
                return;
            }

            if (value == 0)
            {
                LocalInts.Remove(k);
            }
            else
            {
                if (!LocalInts.ContainsKey(k) && LocalInts.Count >= PruneAt)
                {
                    Prune(LocalInts);
                }

                LocalInts[k] = value;
            }

            _localRevision++;
        }

        /// <summary>
        /// Maps an effect's name hash to its single bit in the status mask, or 0 if it is not
        /// tracked. For example, a hash at index 3 of StatusHashes gives 1 &lt;&lt; 3 = 8.
        /// </summary>
        private static int StatusBit(int nameHash)
        {
            for (int i = 0; i < StatusHashes.Length; i++)
            {
                if (StatusHashes[i] == nameHash)
                {
                    return 1 << i;
                }
            }

            return 0;
        }

        internal void OnStatusChanged(StatusEffect se, bool on)
        {
            OnStatusChangedTimed(se, on);
        }

        /// <summary>
        /// Invalidates predictions when the effect's owner is the local player and reports a
        /// possible resistance change for every effect. It then publishes the change. A tracked
        /// effect sets or clears its mask bit. An untracked effect that CountsAsOther goes to
        /// ShareOtherEffects. All other effects stop here. Only the owner of the character's ZDO
        /// writes.
        /// </summary>
        private void OnStatusChangedTimed(StatusEffect se, bool on)
        {
            if (se == null)
            {
                return;
            }

            if (SeOwner(se) == Player.m_localPlayer)
            {
                InvalidatePredictions();
            }

            // Any status change may alter the owner's resistances.
            OnResistancesMayChange(SeOwner(se));

            int bit = StatusBit(se.NameHash());
            Character target = SeOwner(se);
            if (target == null)
            {
                return;
            }

            // Tracked effects are never also treated as other effects, because CountsAsOther is
            // only consulted when the bit is 0.
            bool other = bit == 0 && CountsAsOther(se, target);
            if (bit == 0 && !other)
            {
                return;
            }

            ZNetView view = CharacterView(target);
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                // Only the owner publishes.
                return;
            }

            ZDO zdo = view.GetZDO();

            if (other)
            {
                // The changed effect goes in the fourth argument when added and in the third when
                // removed; the other slot is null.
                ShareOtherEffects(target, zdo, on ? null : se, on ? se : null);
                return;
            }

            int mask = GetSharedInt(zdo, StatusKey);
            // For example, mask 0b0101 with bit 0b0010 turned on gives 0b0111, and turning off bit
            // 0b0100 gives 0b0001. The value is written only if it differs.
            int next = on ? mask | bit : mask & ~bit;
            if (next != mask)
            {
                SetSharedInt(zdo, StatusKey, next);
            }
        }

        /// <summary>
        /// Rebuilds published status data from the character's actual effects and works on the ZDO
        /// directly, without the local stores. Other effects are reshared for every player, and for
        /// other characters only when an OtherKeys value is set. The mask is only corrected or
        /// cleared here, never published from nothing.
        /// </summary>
        internal void ResyncStatus(Character c, ZDO zdo)
        {
            if (c == null || zdo == null)
            {
                return;
            }

            bool any = false;
            for (int i = 0; i < OtherKeys.Length; i++)
            {
                any |= zdo.GetInt(OtherKeys[i], 0) != 0;
            }

            if (c is Player || any)
            {
                ShareOtherEffects(c, zdo, null, null);
            }

            // A zero or missing mask returns early, so a character with no published bits keeps
            // none even if it has tracked effects.
            if (zdo.GetInt(StatusKey, 0) == 0)
            {
                return;
            }

            int actual = 0;
            SEMan man = c.GetSEMan();
            if (man != null)
            {
                foreach (StatusEffect se in man.GetStatusEffects())
                {
                    if (se != null)
                    {
                        actual |= StatusBit(se.NameHash());
                    }
                }
            }

            if (actual != zdo.GetInt(StatusKey, 0))
            {
                zdo.Set(StatusKey, actual, false);
            }

            // After the mask is set to 0, the key is removed entirely, which reads back as 0.
            if (actual == 0)
            {
                zdo.RemoveInt(StatusKey);
            }
        }

        /// <summary>
        /// Draws the status row for one HUD. Other effects are updated even when status icons are
        /// off. When icons are off, the row is hidden and the cache is reset. Two checks follow: an
        /// unchanged revision and layout skips all work, and an unchanged mask and layout skips the
        /// layout. The row root is created only once there is a nonzero mask.
        /// </summary>
        private void UpdateStatusIcons(EnemyUiState state)
        {
            if (state.HealthRect == null || state.Character == null)
            {
                return;
            }

            StatusUi ui = state.Status;
            if (state.BubbleView == null)
            {
                state.BubbleView = CharacterView(state.Character);
            }

            // The ZNetView is looked up once and cached on the state; without a valid view there
            // is no ZDO and nothing is drawn.
            ZDO zdo = state.BubbleView != null && state.BubbleView.IsValid()
                    ? state.BubbleView.GetZDO()
                    : null;
            if (zdo == null)
            {
                return;
            }

            uint revision = SharedRevision(zdo);

            UpdateOtherEffects(state, zdo, revision);

            if (!_statusEffects.Value)
            {
                if (ui != null && ui.Root != null && ui.Root.gameObject.activeSelf)
                {
                    ui.Root.gameObject.SetActive(false);
                }

                // Forces the revision and mask comparisons below to differ on the next enabled
                // pass, unless every one of 32 bits is set.
                if (ui != null) { ui.Revision = uint.MaxValue; ui.Mask = -1; }
                return;
            }

            // The revision can move because of unrelated keys or local writes, so passing this
            // check still leads to the mask comparison below.
            if (ui != null && ui.Revision == revision && ui.Layout == _layoutVersion)
            {
                return;
            }

            const float Gap = 2f;
            int mask = GetSharedInt(zdo, StatusKey);

            if (ui == null)
            {
                if (mask == 0)
                {
                    // Nothing to show and no ui built yet.
                    return;
                }

                ui = state.Status = new StatusUi();
                GameObject root = new GameObject("WireStatusEffects", typeof(RectTransform));
                ui.Root = (RectTransform)root.transform;
                ui.Root.SetParent(state.Gui.transform, false);
                // The root has zero size and centred anchors, so each icon's anchoredPosition is
                // an offset from one point.
                ui.Root.anchorMin = ui.Root.anchorMax = ui.Root.pivot = new Vector2(0.5f, 0.5f);
                ui.Root.sizeDelta = Vector2.zero;
            }

            ui.Revision = revision;

            if (mask == ui.Mask && ui.Layout == _layoutVersion)
            {
                return;
            }

            ui.Mask = mask;
            ui.Layout = _layoutVersion;

            // Anchored to the left edge of the bar, one slot per active effect, so the row
            // grows to the left.
            bool any = mask != 0;
            if (ui.Root.gameObject.activeSelf != any)
            {
                ui.Root.gameObject.SetActive(any);
            }

            if (!any)
            {
                return;
            }

            RectTransform bar = state.HealthRect;
            // The root is placed in world space at the left edge of the bar, halfway up.
            ui.Root.position = bar.TransformPoint(new Vector3(bar.rect.xMin, bar.rect.center.y, 0f));

            // The icons take the star's height.
            RectTransform star = StarRect(state);
            // When there is no star rect, the icon size is 15.
            float iconSize = star != null ? star.rect.height : 15f;
            if (state.Kind == HudKind.Boss)
            {
                // A boss icon is at least 1.6 times the bar height. For example, with a bar 10
                // tall and a star 15 tall, the size is max(15, 16) = 16.
                iconSize = Mathf.Max(iconSize, bar.rect.height * 1.6f);
            }

            float slot = iconSize + Gap;
            int slotIndex = 0;
            bool gameIcons = _iconStyle.Value == IconStyle.GameIcons;
            if (!gameIcons)
            {
                LoadDamageSprites();
            }

            // slotIndex advances only for icons that are shown, so visible icons pack together
            // without gaps, in bit order from the bar outward.
            for (int i = 0; i < StatusHashes.Length; i++)
            {
                bool active = (mask & (1 << i)) != 0;
                Sprite sprite = null;
                Sprite fill = null;

                if (active && gameIcons)
                {
                    // The game icon is cached for each index; a lookup that finds nothing leaves
                    // null, so it is retried on the next layout.
                    if (StatusIcon[i] == null && ObjectDB.instance != null)
                    {
                        StatusEffect prefab = ObjectDB.instance.GetStatusEffect(StatusHashes[i]);
                        StatusIcon[i] = prefab != null ? prefab.m_icon : null;
                    }

                    sprite = StatusIcon[i];
                }
                else if (active && StatusKind[i] >= 0)
                {
                    // A negative StatusKind means the effect has no damage kind, so in shape style
                    // it gets no sprite and is not shown.
                    int shape = _shapeOf[StatusKind[i]];
                    sprite = DamageBack[shape];
                    fill = DamageFill[shape];
                }

                // An icon is shown only with a back sprite, and in shape style also with a fill
                // sprite.
                active = active && sprite != null && (gameIcons || fill != null);

                Image icon = ui.Icons[i];
                // Each index gets its icon and child Fill image once; they are hidden rather than
                // destroyed when the effect ends.
                if (active && icon == null)
                {
                    GameObject host = new GameObject("Status", typeof(RectTransform), typeof(Image));
                    host.transform.SetParent(ui.Root, false);
                    icon = ui.Icons[i] = host.GetComponent<Image>();
                    icon.raycastTarget = false;
                    icon.rectTransform.pivot = icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                    GameObject filling = new GameObject("Fill", typeof(RectTransform), typeof(Image));
                    filling.transform.SetParent(host.transform, false);
                    ui.Fills[i] = filling.GetComponent<Image>();
                    ui.Fills[i].raycastTarget = false;
                    ui.Fills[i].rectTransform.pivot = ui.Fills[i].rectTransform.anchorMin = ui.Fills[i].rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                }

                if (icon == null)
                {
                    continue;
                }

                if (icon.gameObject.activeSelf != active)
                {
                    icon.gameObject.SetActive(active);
                }

                if (!active)
                {
                    continue;
                }

                Image fillImage = ui.Fills[i];

                icon.sprite = sprite;
                icon.preserveAspect = gameIcons;
                // In shape style, the back is drawn black and the fill is drawn over it in the
                // damage kind's tint; game icons keep their own colours.
                icon.color = gameIcons ? Color.white : Color.black;
                fillImage.enabled = !gameIcons;

                if (!gameIcons)
                {
                    fillImage.sprite = fill;
                    fillImage.color = _tintOf[StatusKind[i]];
                    // The fill is sized as BossIconToCap times the icon size.
                    fillImage.rectTransform.sizeDelta = new Vector2(iconSize, iconSize) * BossIconToCap;
                }

                RectTransform t = icon.rectTransform;
                t.sizeDelta = new Vector2(iconSize, iconSize);
                // With an icon size of 15 and a slot of 17, slot 0 is centred at -10.5, slot 1 at
                // -27.5 and slot 2 at -44.5, leaving a margin of 3 from the bar edge.
                t.anchoredPosition = new Vector2(-(3f + iconSize * 0.5f + slotIndex * slot), 0f);
                slotIndex++;
            }
        }

        /// <summary>
        /// Finds the tooltip's Text and, for each tooltip token whose localized label starts a line
        /// followed by a colon, inserts TooltipRoom before the label and records its damage kind
        /// and label. If nothing matched, the text is left untouched. Otherwise the edited text is
        /// applied and a TooltipDamageIcons component is attached or reused.
        /// </summary>
        internal void DecorateTooltip()
        {
            if (_tooltipIcons == null || !_tooltipIcons.Value || Localization.instance == null)
            {
                return;
            }

            GameObject gui = TooltipObject();
            if (gui == null)
            {
                return;
            }

            Transform found = Utils.FindChild(gui.transform, "Text", Utils.IterativeSearchType.DepthFirst);
            TMP_Text text = found != null ? found.GetComponent<TMP_Text>() : null;
            if (text == null || string.IsNullOrEmpty(text.text))
            {
                return;
            }

            string value = text.text;
            List<int> kinds = new List<int>();
            List<string> texts = new List<string>();

            for (int i = 0; i < TooltipTokens.Length; i++)
            {
                string localized = Localization.instance.Localize(TooltipTokens[i]);
                // A label that is empty or starts with "[" is skipped.
                if (string.IsNullOrEmpty(localized) || localized.StartsWith("["))
                {
                    continue;
                }

                // The match needs a preceding newline, so a label on the tooltip's first line is
                // not matched.
                string needle = "\n" + localized + ":";
                if (value.IndexOf(needle, StringComparison.Ordinal) < 0)
                {
                    continue;
                }

                // Replace edits every occurrence of the label, while kinds and texts get one entry
                // per token.
                value = value.Replace(needle, "\n" + TooltipRoom + localized + ":");
                kinds.Add(TooltipKinds[i]);
                texts.Add(localized + ":");
            }

            if (kinds.Count == 0)
            {
                return;
            }

            text.text = value;

            TooltipDamageIcons decoration = text.GetComponent<TooltipDamageIcons>();
            if (decoration == null)
            {
                decoration = text.gameObject.AddComponent<TooltipDamageIcons>();
            }

            decoration.Set(this, text, kinds, texts);
        }

        /// <summary>
        /// Uses the game's own icon when that style is chosen and an icon exists for the kind.
        /// Otherwise, including when the game icon is missing, it falls back to the black shape
        /// with a tinted fill, and the fill shows only if its sprite loaded.
        /// </summary>
        internal void StyleTooltipIcon(Image back, Image fill, int kind)
        {
            Sprite native = _iconStyle.Value == IconStyle.GameIcons ? FindGameIcon(kind) : null;
            if (native != null)
            {
                back.sprite = native;
                back.preserveAspect = true;
                back.color = Color.white;
                fill.enabled = false;
                return;
            }

            LoadDamageSprites();
            int shape = _shapeOf[kind];
            back.sprite = DamageBack[shape];
            back.preserveAspect = false;
            back.color = Color.black;
            fill.sprite = DamageFill[shape];
            fill.enabled = fill.sprite != null;
            fill.color = _tintOf[kind];
        }

        /// <summary>
        /// Logs the HP font scale and the label's resulting size once, while _reportedHpFont stays
        /// set.
        /// </summary>
        private void ReportFontIfAdjusted(TMP_Text label)
        {
            if (label == null || _reportedHpFont)
            {
                return;
            }

            float scale = _hpFontScale.Value;
            // A scale within 0.01 of 1 counts as unchanged and is not reported.
            if (Mathf.Abs(scale - 1f) < 0.01f)
            {
                return;
            }

            _reportedHpFont = true;
            // The format drops trailing zeros, so a scale of 1.25 prints as 1.25 and a scale of
            // 1.5 prints as 1.5.
            Logger.LogInfo("Font scale applied: HP x" + scale.ToString("0.##")
                + ", actual size " + label.fontSize.ToString("0.##")
                + ", auto sizing " + label.enableAutoSizing);
        }

        /// <summary>
        /// Builds the accessor on first use. _hoverTimerMade is set before building, so a failed
        /// build stays null and is not retried.
        /// </summary>
        private static Func<object, float> HoverTimer
        {
            get
            {
                if (!_hoverTimerMade)
                {
                    _hoverTimerMade = true;
                    _hoverTimer = MakeHoverTimer();
                }

                return _hoverTimer;
            }
        }

        private static Func<object, float> MakeHoverTimer()
        {
            try
            {
                // The result is null when the HUD data type or its m_hoverTimer field is not
                // found.
                FieldInfo f = HudDataType != null ? AccessTools.Field(HudDataType, "m_hoverTimer") : null;
                if (f == null)
                {
                    return null;
                }

                // The compiled delegate casts the object to the HUD data type and reads the field
                // directly. An object of another type makes the cast throw.
                ParameterExpression record = Expression.Parameter(typeof(object), "record");
                return Expression.Lambda<Func<object, float>>(
                    Expression.Field(Expression.Convert(record, HudDataType), f), record).Compile();
            }
            catch (Exception)
            {
                // Any failure during reflection or compilation gives null, the same result as a
                // missing field.
                return null;
            }
        }

        /// <summary>
        /// Sets the visibility options as a group: on, or Both for icons, when enabled, and off
        /// otherwise. Both font scales are reset to 1 either way.
        /// </summary>
        private void ApplyVisibilityPreset(bool enabled)
        {
            _keepNameplatesOnScreen.Value = enabled;
            _showOnDamage.Value = enabled;
            _criticalHitFlash.Value = enabled;
            _enemyIconShow.Value = enabled ? IconShow.Both : IconShow.Off;
            _bossIconShow.Value = enabled ? IconShow.Both : IconShow.Off;
            _hpFontScale.Value = 1f;
            _dpsFontScale.Value = 1f;
        }
    }
}

/*
 * Draws ghost overlays on enemy health, stagger and bubble bars that show what one hit would take
 * away. The last values read are cached, so the work runs again only when the ZDO revision or
 * those inputs change. For each owned player, status effects are sorted into priority groups and a
 * bounded list of name hashes is written into the player's ZDO; groups with several entries rotate
 * on a half-second repeating invoke that starts and stops as needed. Nameplates not aimed at
 * recently are dimmed, and their slow decay strips are clipped at the current fraction. Changing
 * the preset config entry rewrites whole sets of settings, with a flag that stops those writes
 * from triggering another preset pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;

namespace EnemyHudRework
{
    public sealed partial class EnemyHudReworkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs per frame for one nameplate. It has two cache tiers before any overlay work: a
        /// cheap check on the ZDO revision and the stagger inputs, then a fuller check on the
        /// health, alert and bubble values it reads. Only when both tiers miss does it recompute
        /// and place the overlays. The HitPredictionUi is created only once a prediction is first
        /// wanted.
        /// </summary>
        private void UpdateHitPrediction(EnemyUiState state, bool isEnemy, Player local, Character looked, float dt)
        {
            // Player plates and states without a health rect never get predictions.
            if (state == null || state.Character == null || state.Kind == HudKind.Player || state.HealthRect == null)
            {
                return;
            }
            HitPredictionUi ui = state.Prediction;
            Character character = state.Character;
            // Wanted means: feature on, hostile, not a player, not tamed, and either a boss bar or
            // the character currently looked at.
            bool wanted = _hitPredictions.Value && isEnemy && !character.IsPlayer() && !character.IsTamed() &&
                          (state.Kind == HudKind.Boss || character == looked);
            if (ui == null)
            {
                if (!wanted)
                {
                    return;
                }
                ui = state.Prediction = new HitPredictionUi();
            }
            // A hidden overlay that becomes wanted again has its Version reset to -1. This marks
            // the old snapshot stale, so the comparisons below fall through to a fresh read.
            if (wanted && ui.Fade <= 0f)
            {
                ui.Version = -1;
            }
            // Fade is binary here, 1 or 0. fadeChanged records a flip this frame so that
            // ApplyPredictionFade still runs on that frame even when both cache tiers match.
            float fade = wanted ? 1f : 0f;
            bool fadeChanged = ui.Fade != fade;
            if (fadeChanged)
            {
                ui.Fade = fade;
            }
            // Already hidden, not changing and not wanted: there is nothing to update.
            if (ui.Fade <= 0f && !fadeChanged && !wanted)
            {
                return;
            }
            bool staggerBar = state.StaggerRoot != null && _staggerBarEnabled.Value;
            // A stagger of -1 marks an absent or disabled stagger bar; the stagger >= 0 test
            // further down then keeps the stagger ghost off.
            float stagger = staggerBar ? state.LastStaggerPercentage : -1f;
            bool staggering = staggerBar && state.WasStaggering;
            if (ui.View == null)
            {
                ui.View = character.GetComponent<ZNetView>();
            }
            // With no valid ZNetView the revision is 0 and characterZdo is null. The first cache
            // tier then cannot match, and the second tier compares the values read directly.
            ZDO characterZdo = ui.View != null && ui.View.IsValid() ? ui.View.GetZDO() : null;
            uint version = characterZdo != null ? SharedRevision(characterZdo) : 0u;
            // First tier: same prediction version, same shared ZDO revision, same stagger state
            // and same hostility mean nothing relevant has changed, so health and bubble values
            // are not even read.
            if (ui.Version == _predictionVersion && characterZdo != null && version == ui.Revision &&
                ui.Stagger == stagger && ui.Staggering == staggering && ui.Enemy == isEnemy)
            {
                if (fadeChanged)
                {
                    ApplyPredictionFade(state, ui);
                }
                return;
            }
            // The revision is stored before the second tier so that next frame's first tier can
            // match, even if this frame returns at the second tier.
            ui.Revision = version;

            float characterHealth = character.GetHealth();
            float characterMax = character.GetMaxHealth();
            BaseAI ai = character.GetBaseAI();
            bool alerted = ai != null && ai.IsAlerted();
            bool bubbled = HasBubble(characterZdo);
            // Bubble capacity and damage come from the ZDO only while a bubble is present;
            // otherwise both stay 0 so the cached comparison is stable.
            float bubbleMax = bubbled ? GetShared(characterZdo, BubbleMaxKey, 0f) : 0f;
            float bubbleTaken = bubbled ? GetShared(characterZdo, BubbleDamageKey, 0f) : 0f;
            if (ui.Version == _predictionVersion && ui.Health == characterHealth && ui.MaxHealth == characterMax &&
                ui.Alerted == alerted && ui.Stagger == stagger && ui.Staggering == staggering && ui.Enemy == isEnemy &&
                ui.Bubbled == bubbled && ui.BubbleMax == bubbleMax && ui.BubbleTaken == bubbleTaken)
            {
                if (fadeChanged)
                {
                    ApplyPredictionFade(state, ui);
                }
                return;
            }
            // Snapshot first so an early exit still records what was read — a wanted-but-not-shown state
            // (bubble, staggering) must not re-run this pass every frame while nothing has changed.
            ui.Version = _predictionVersion;
            ui.Health = characterHealth;
            ui.MaxHealth = characterMax;
            ui.Alerted = alerted;
            ui.Stagger = stagger;
            ui.Staggering = staggering;
            ui.Enemy = isEnemy;
            ui.Bubbled = bubbled;
            ui.BubbleMax = bubbleMax;
            ui.BubbleTaken = bubbleTaken;

            // These stay 0 whenever predicting is false, so healthAfter equals healthNow and no
            // health ghost is shown.
            float predictedMax = 0f;
            float predictedStagger = 0f;
            // The bubble swallows the attack: neither the health nor the stagger ghost means anything until it breaks.
            // Short-circuit order matters: PredictHit runs only after the earlier checks and
            // EnsureBaseHit pass. Otherwise predictedMax and predictedStagger stay 0.
            bool predicting = _hitPredictions.Value && isEnemy && !bubbled && characterMax > 0f && characterHealth > 0f &&
                              EnsureBaseHit(local) && PredictHit(character, staggering, out predictedMax, out predictedStagger);

            // Both are fractions of max health, and the divisor is floored at 0.0001 to avoid
            // dividing by zero. Example: health 300, max 500, predicted damage 120 gives now 0.6
            // and after 0.36, so the ghost spans 0.36 to 0.6 of the bar.
            float healthNow = Mathf.Clamp01(characterHealth / Mathf.Max(0.0001f, characterMax));
            float healthAfter = Mathf.Clamp01((characterHealth - predictedMax) / Mathf.Max(0.0001f, characterMax));
            // The overlay is parented to the health_fast track; without that child no health ghost
            // is placed.
            Transform fast = state.HealthRect.Find("health_fast");
            // Shown only when the hit actually lowers the fraction, so a prediction of 0 draws
            // nothing.
            ui.HealthShown = predicting && fast != null && healthNow > healthAfter;
            if (ui.HealthShown)
            {
                Image bar = null;
                Color color;
                // In high contrast, the colour and sprite look are copied from the vanilla
                // health_slow bar, with a fixed colour if that bar is missing. Otherwise the fast
                // bar's tint is halved: the fallback (1, 0.333, 0.333) becomes (0.5, 0.1665,
                // 0.1665).
                if (_predictionHighContrast.Value)
                {
                    GuiBar vanilla = state.HealthRect.Find("health_slow")?.GetComponent<GuiBar>();
                    bar = vanilla != null && vanilla.m_bar != null ? vanilla.m_bar.GetComponent<Image>() : null;
                    color = bar != null ? bar.color : new Color(1f, 0.8482759f, 0f, 1f);
                }
                else
                {
                    GuiBar fastGui = fast.GetComponent<GuiBar>();
                    Image fastBar = fastGui != null && fastGui.m_bar != null ? fastGui.m_bar.GetComponent<Image>() : null;
                    Color tint = fastBar != null ? fastBar.color : new Color(1f, 0.333f, 0.333f, 1f);
                    color = new Color(tint.r * 0.5f, tint.g * 0.5f, tint.b * 0.5f, 1f);
                }
                PlacePrediction(ref ui.HealthOverlay, ref ui.HealthBar, fast, healthAfter, healthNow,
                    true, color, bar);
            }
            // The stagger ghost grows forward from the current stagger, clamped at 1. Stagger 0.7
            // plus a predicted 0.5 draws 0.7 to 1.0. It is hidden while staggering, with no
            // stagger bar (stagger is -1), or when the hit adds no stagger.
            ui.StaggerShown = predicting && stagger >= 0f && !staggering && predictedStagger > 0f && state.StaggerFast != null;
            if (ui.StaggerShown)
            {
                // onTop is false, so this ghost is placed behind the stagger fill rather than over
                // it.
                PlacePrediction(ref ui.StaggerGhost, ref ui.StaggerBar, state.StaggerFast.transform,
                    stagger, Mathf.Clamp01(stagger + predictedStagger), false,
                    _predictionHighContrast.Value ? StaggerLoud : StaggerQuiet, null);
            }

            // The bubble ghost uses the base hit's total damage directly instead of PredictHit.
            // Example: bubble max 200, 50 taken, 40 damage gives now 0.75 and after 0.55.
            ui.BubbleShown = false;
            BubbleUi bubble = state.Bubble;
            if (_hitPredictions.Value && isEnemy && bubbled && bubbleMax > 0f && bubble != null && bubble.Root.activeSelf &&
                bubble.Fast != null && EnsureBaseHit(local))
            {
                float damage = _baseDamage.GetTotalDamage();
                float now = Mathf.Clamp01((bubbleMax - bubbleTaken) / bubbleMax);
                float after = Mathf.Clamp01(now - damage / bubbleMax);
                if (now > after)
                {
                    Color bubbleColor;
                    Image bubbleLook = null;
                    if (_predictionHighContrast.Value)
                    {
                        GuiBar vanilla = state.HealthRect.Find("health_slow")?.GetComponent<GuiBar>();
                        bubbleLook = vanilla != null && vanilla.m_bar != null ? vanilla.m_bar.GetComponent<Image>() : null;
                        bubbleColor = bubbleLook != null ? bubbleLook.color : new Color(1f, 0.8482759f, 0f, 1f);
                    }
                    else
                    {
                        Image fastBar = bubble.Fast.m_bar != null ? bubble.Fast.m_bar.GetComponent<Image>() : null;
                        Color bubbleTint = fastBar != null ? fastBar.color : BubbleColorFoe;
                        bubbleColor = new Color(bubbleTint.r * 0.5f, bubbleTint.g * 0.5f, bubbleTint.b * 0.5f, 1f);
                    }
                    PlacePrediction(ref ui.BubbleOverlay, ref ui.BubbleBar, bubble.Fast.transform,
                        after, now, true, bubbleColor, bubbleLook);
                    ui.BubbleShown = true;
                }
            }

            // Run on every recompute so each overlay's alpha matches its new Shown flag.
            ApplyPredictionFade(state, ui);
        }

        /// <summary>
        /// Each overlay gets the fade alpha only if its Shown flag is set; otherwise it is
        /// deactivated. PredictShowStagger is true only while the stagger ghost is both shown and
        /// faded in.
        /// </summary>
        private static void ApplyPredictionFade(EnemyUiState state, HitPredictionUi ui)
        {
            SetPredictionAlpha(ui.HealthOverlay, ui.HealthShown ? ui.Fade : 0f);
            SetPredictionAlpha(ui.StaggerGhost, ui.StaggerShown ? ui.Fade : 0f);
            SetPredictionAlpha(ui.BubbleOverlay, ui.BubbleShown ? ui.Fade : 0f);
            state.PredictShowStagger = ui.StaggerShown && ui.Fade > 0f;
        }

        /// <summary>
        /// Alpha 0 or below deactivates the image instead of leaving it transparent. Colour and
        /// active state are written only when they differ, because assigning Image.color marks the
        /// graphic dirty.
        /// </summary>
        private static void SetPredictionAlpha(Image img, float alpha)
        {
            if (img == null)
            {
                return;
            }
            if (alpha <= 0f)
            {
                Hide(img);
                return;
            }
            Color color = img.color;
            if (color.a != alpha)
            {
                color.a = alpha;
                img.color = color;
            }
            if (!img.gameObject.activeSelf)
            {
                img.gameObject.SetActive(true);
            }
        }

        private static void Hide(Image img)
        {
            if (img != null && img.gameObject.activeSelf)
            {
                img.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The fill rect is looked up once and kept through the ref bar: GuiBar.m_bar first, then
        /// the track's first child. If neither exists, nothing is placed. The overlay image is
        /// created once, as a child of the track, and restyled on each call. Its x anchors span
        /// from..to at vertical centre with zero width delta, so it covers exactly that fraction of
        /// the track.
        /// </summary>
        private static void PlacePrediction(ref Image img, ref RectTransform bar, Transform track, float from, float to,
                                            bool onTop, Color color, Image look)
        {
            if (bar == null)
            {
                GuiBar guiBar = track.GetComponent<GuiBar>();
                bar = guiBar != null ? guiBar.m_bar : null;
                if (bar == null && track.childCount > 0)
                {
                    bar = track.GetChild(0) as RectTransform;
                }
                if (bar == null)
                {
                    return;
                }
            }
            Image lookBar = look != null ? look : bar.GetComponent<Image>();
            if (img == null)
            {
                GameObject go = new GameObject(onTop ? "WireHitPrediction" : "WireStaggerPrediction",
                    typeof(RectTransform), typeof(Image));
                RectTransform rt = (RectTransform)go.transform;
                // worldPositionStays is false so the new rect takes its layout from the track
                // rather than keeping a world position.
                rt.SetParent(track, false);
                if (onTop)
                {
                    rt.SetAsLastSibling();
                }
                else
                {
                    // Taking the fill's sibling index pushes the fill and later siblings one step
                    // down, so the ghost draws before, and therefore beneath, the fill.
                    rt.SetSiblingIndex(bar.GetSiblingIndex());
                }
                // A left-edge pivot with zero anchoredPosition and zero width delta makes the rect
                // match its anchor span exactly.
                rt.pivot = new Vector2(0f, 0.5f);
                img = go.GetComponent<Image>();
                img.raycastTarget = false;
            }
            // Sprite, image type, material and pixels-per-unit are copied so the ghost has the
            // same sliced or filled shape as the bar it mimics.
            if (lookBar != null)
            {
                if (img.sprite != lookBar.sprite)
                {
                    img.sprite = lookBar.sprite;
                }
                if (img.type != lookBar.type)
                {
                    img.type = lookBar.type;
                }
                if (img.material != lookBar.material)
                {
                    img.material = lookBar.material;
                }
                img.pixelsPerUnitMultiplier = lookBar.pixelsPerUnitMultiplier;
            }
            RectTransform rect = img.rectTransform;
            Vector2 anchorMin = new Vector2(from, 0.5f);
            Vector2 anchorMax = new Vector2(to, 0.5f);
            if (rect.anchorMin != anchorMin)
            {
                rect.anchorMin = anchorMin;
            }
            if (rect.anchorMax != anchorMax)
            {
                rect.anchorMax = anchorMax;
            }
            // Height follows the fill's sizeDelta.y; width comes only from the anchors.
            Vector2 size = new Vector2(0f, bar.sizeDelta.y);
            if (rect.sizeDelta != size)
            {
                rect.sizeDelta = size;
            }
            if (rect.anchoredPosition != Vector2.zero)
            {
                rect.anchoredPosition = Vector2.zero;
            }
            // The current alpha is kept because ApplyPredictionFade owns it; only the RGB channels
            // are set here.
            Color wanted = new Color(color.r, color.g, color.b, img.color.a);
            if (img.color != wanted)
            {
                img.color = wanted;
            }
        }

        /// <summary>
        /// Maps a status effect to a display group, or returns -1 for effects that are not listed
        /// here. Null, hidden and icon-less effects, shields and any effect whose StatusBit is
        /// nonzero are excluded. Rested is checked before the name prefixes. GP_ names count as
        /// powers, and Potion_ names split on m_cooldownIcon into cooldown or buff. Weather and
        /// encumbrance are matched by hash or type.
        /// </summary>
        private static int PlayerEffectGroup(StatusEffect effect)
        {
            if (effect == null || effect.m_hidden || effect.m_icon == null || StatusBit(effect.NameHash()) != 0 ||
                effect is SE_Shield)
            {
                return -1;
            }
            int name = effect.NameHash();
            if (name == SEMan.s_statusEffectRested)
            {
                return PlayerRested;
            }
            string rawName = effect.name ?? string.Empty;
            if (rawName.StartsWith("GP_", StringComparison.OrdinalIgnoreCase))
            {
                return PlayerPower;
            }
            if (rawName.StartsWith("Potion_", StringComparison.OrdinalIgnoreCase))
            {
                return effect.m_cooldownIcon ? PlayerPotionCooldown : PlayerPotionBuff;
            }
            if (name == SEMan.s_statusEffectWet || name == SEMan.s_statusEffectCold || name == SEMan.s_statusEffectFreezing)
            {
                return PlayerWeather;
            }
            if (name == SEMan.s_statusEffectEncumbered || name == SEMan.s_statusEffectTared || effect is SE_Harpooned)
            {
                return PlayerEncumbered;
            }
            return -1;
        }

        /// <summary>
        /// The leaving effect is skipped so that a rebuild during removal already excludes it. Seen
        /// deduplicates by name hash, so a starting effect already present in the SEMan list is not
        /// added twice; a hash of 0 is ignored. Wet is put at the front of the weather group so it
        /// is written ahead of cold or freezing.
        /// </summary>
        private static void CollectPlayerEffect(PlayerEffectCycle state, StatusEffect effect, StatusEffect leaving)
        {
            if (effect == null || effect == leaving)
            {
                return;
            }
            int group = PlayerEffectGroup(effect);
            if (group < 0)
            {
                return;
            }
            int name = effect.NameHash();
            if (name == 0 || !state.Seen.Add(name))
            {
                return;
            }
            if (group == PlayerWeather && name == SEMan.s_statusEffectWet)
            {
                state.Groups[group].Insert(0, name);
            }
            else
            {
                state.Groups[group].Add(name);
            }
        }

        /// <summary>
        /// Rebuilds one player's groups from the current effects, minus leaving and plus starting,
        /// then writes the slots. The state is dropped after writing when nothing qualified: the
        /// write still runs first, so every slot is set to 0. The timer is then re-evaluated.
        /// </summary>
        private void RebuildPlayerEffects(Player player, ZDO zdo, StatusEffect leaving, StatusEffect starting)
        {
            if (player == null || zdo == null)
            {
                return;
            }
            if (!_playerEffectsByOwner.TryGetValue(player, out PlayerEffectCycle state))
            {
                _playerEffectsByOwner[player] = state = new PlayerEffectCycle();
            }
            state.Zdo = zdo;
            state.Clear();
            SEMan effects = player.GetSEMan();
            if (effects != null)
            {
                foreach (StatusEffect effect in effects.GetStatusEffects())
                {
                    CollectPlayerEffect(state, effect, leaving);
                }
            }
            if (starting != null)
            {
                CollectPlayerEffect(state, starting, leaving);
            }
            WritePlayerEffectSelection(state);
            if (state.Seen.Count == 0)
            {
                _playerEffectsByOwner.Remove(player);
            }
            RefreshPlayerEffectTimer();
        }

        /// <summary>
        /// Fills up to MaxOtherEffects slots in priority order: rested, one power, one potion buff,
        /// one cooldown, then every weather entry, then every encumbrance entry, until full. Slots
        /// left over stay 0 because of Array.Clear, and every slot is written to the ZDO on each
        /// call. A group rotates only when it has more than one entry and still found room.
        /// </summary>
        private void WritePlayerEffectSelection(PlayerEffectCycle state)
        {
            int[] visible = state.Visible;
            Array.Clear(visible, 0, visible.Length);
            int used = 0;
            List<int> rested = state.Groups[PlayerRested];
            if (rested.Count != 0)
            {
                visible[used++] = rested[0];
            }
            List<int> power = state.Groups[PlayerPower];
            state.CyclePower = power.Count > 1 && used < MaxOtherEffects;
            if (power.Count != 0 && used < MaxOtherEffects)
            {
                // The modulo keeps an old index in range after a group shrinks: index 3 with two
                // powers picks power[1].
                visible[used++] = power[state.PowerIndex % power.Count];
            }
            List<int> potions = state.Groups[PlayerPotionBuff];
            state.CyclePotionBuff = potions.Count > 1 && used < MaxOtherEffects;
            if (potions.Count != 0 && used < MaxOtherEffects)
            {
                visible[used++] = potions[state.PotionBuffIndex % potions.Count];
            }
            List<int> cooldowns = state.Groups[PlayerPotionCooldown];
            state.CycleCooldown = cooldowns.Count > 1 && used < MaxOtherEffects;
            if (cooldowns.Count != 0 && used < MaxOtherEffects)
            {
                visible[used++] = cooldowns[state.CooldownIndex % cooldowns.Count];
            }
            List<int> climate = state.Groups[PlayerWeather];
            List<int> exhaustion = state.Groups[PlayerEncumbered];
            foreach (int option in climate)
            {
                if (used == MaxOtherEffects)
                {
                    break;
                }
                visible[used++] = option;
            }
            foreach (int option in exhaustion)
            {
                if (used == MaxOtherEffects)
                {
                    break;
                }
                visible[used++] = option;
            }
            for (int i = 0; i < MaxOtherEffects; i++)
            {
                SetSharedInt(state.Zdo, OtherKeys[i], visible[i]);
            }
        }

        /// <summary>
        /// The repeating invoke is wanted while any state needs cycling. It is started or cancelled
        /// only when that differs from _playerEffectTimerOn, so InvokeRepeating is never stacked.
        /// </summary>
        private void RefreshPlayerEffectTimer()
        {
            bool wanted = false;
            foreach (PlayerEffectCycle state in _playerEffectsByOwner.Values)
            {
                if (state.NeedsCycles)
                {
                    wanted = true;
                    break;
                }
            }
            if (wanted == _playerEffectTimerOn)
            {
                return;
            }
            _playerEffectTimerOn = wanted;
            if (wanted)
            {
                InvokeRepeating("CyclePlayerEffects", 0.5f, 0.5f);
            }
            else
            {
                CancelInvoke("CyclePlayerEffects");
            }
        }

        /// <summary>
        /// Called by the half-second invoke. Entries whose player is gone, whose view is invalid or
        /// not owned here, or whose ZDO changed since the rebuild are collected and removed after
        /// the loop, because the dictionary cannot change while it is being enumerated. Each
        /// rotating group advances by one, modulo its size, and the selection is rewritten.
        /// </summary>
        private void CyclePlayerEffects()
        {
            _goneEffectPlayers.Clear();
            foreach (KeyValuePair<Player, PlayerEffectCycle> item in _playerEffectsByOwner)
            {
                Player player = item.Key;
                PlayerEffectCycle state = item.Value;
                ZNetView view = player != null ? CharacterView(player) : null;
                if (player == null || view == null || !view.IsValid() || !view.IsOwner() || view.GetZDO() != state.Zdo)
                {
                    _goneEffectPlayers.Add(player);
                    continue;
                }
                if (state.CyclePower)
                {
                    state.PowerIndex = (state.PowerIndex + 1) % state.Groups[PlayerPower].Count;
                }
                if (state.CyclePotionBuff)
                {
                    state.PotionBuffIndex = (state.PotionBuffIndex + 1) % state.Groups[PlayerPotionBuff].Count;
                }
                if (state.CycleCooldown)
                {
                    state.CooldownIndex = (state.CooldownIndex + 1) % state.Groups[PlayerPotionCooldown].Count;
                }
                if (state.NeedsCycles)
                {
                    WritePlayerEffectSelection(state);
                }
            }
            foreach (Player player in _goneEffectPlayers)
            {
                _playerEffectsByOwner.Remove(player);
            }
            // The timer is re-checked only when entries were removed.
            if (_goneEffectPlayers.Count != 0)
            {
                RefreshPlayerEffectTimer();
            }
        }

        internal void ForgetPlayerEffectOwner(Player player)
        {
            // The object cast compares the raw reference, bypassing Unity's overloaded null check,
            // so a destroyed player that is still a dictionary key can still be removed.
            if ((object)player == null)
            {
                return;
            }
            if (_playerEffectsByOwner.Remove(player))
            {
                RefreshPlayerEffectTimer();
            }
        }

        /// <summary>
        /// Cancels the invoke and forgets all states; the slots already written to ZDOs are left as
        /// they are.
        /// </summary>
        private void StopPlayerEffectCycles()
        {
            if (_playerEffectTimerOn)
            {
                CancelInvoke("CyclePlayerEffects");
            }
            _playerEffectTimerOn = false;
            _playerEffectsByOwner.Clear();
            _goneEffectPlayers.Clear();
        }

        /// <summary>
        /// Casts a ray from the viewport centre up to 100 units over all layers, ignoring triggers.
        /// The camera component is cached per GameCamera instance. RaycastNonAlloc returns hits in
        /// no set order, so each pass picks the nearest remaining hit and blanks it; a default
        /// RaycastHit has a null collider and is skipped later. Only colliders of the local player
        /// are passed over. The nearest other collider decides: its parent Player, or null if it
        /// belongs to no player, such as terrain in front of a target.
        /// </summary>
        private static Player GetCrosshairPlayer(Player localPlayer)
        {
            if (localPlayer == null || GameCamera.instance == null)
            {
                return null;
            }
            if (_crosshairCameraOwner != GameCamera.instance)
            {
                _crosshairCameraOwner = GameCamera.instance;
                _crosshairCamera = GameCamera.instance.GetComponent<Camera>();
            }
            Camera camera = _crosshairCamera;
            if (camera == null)
            {
                return null;
            }
            int count = Physics.RaycastNonAlloc(camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)), CrosshairHits,
                100f, ~0, QueryTriggerInteraction.Ignore);
            for (int pass = 0; pass < count; pass++)
            {
                int nearest = -1;
                for (int i = 0; i < count; i++)
                {
                    if (CrosshairHits[i].collider != null && (nearest < 0 || CrosshairHits[i].distance < CrosshairHits[nearest].distance))
                    {
                        nearest = i;
                    }
                }
                if (nearest < 0)
                {
                    break;
                }
                Collider collider = CrosshairHits[nearest].collider;
                CrosshairHits[nearest] = new RaycastHit();
                Player character = collider.GetComponentInParent<Player>();
                if (character != localPlayer)
                {
                    return character;
                }
            }
            return null;
        }

        /// <summary>
        /// Bosses are never faded. The own plate and debug plates are excluded, and each plate kind
        /// has its own setting. A CanvasGroup is attached on first use; an existing one is reused
        /// and its alpha remembered. FadeGroupAdded records whether this code added it, so that
        /// restoring removes only its own component.
        /// </summary>
        private void UpdateNameplateOpacity(EnemyUiState state, Player localPlayer, Player directlyTargeted, float dt)
        {
            if (state == null || state.Kind == HudKind.Boss || state.Gui == null)
            {
                return;
            }
            bool playerPlate = state.Kind == HudKind.Player;
            bool enabled = state.Character != localPlayer && !state.IsDebug &&
                           (playerPlate ? _playerNameplateAimFade.Value : _enemyAimFade.Value);
            // Never enabled and nothing attached, so there is nothing to undo.
            if (!enabled && state.OpacityGroup == null)
            {
                return;
            }
            if (state.OpacityGroup == null)
            {
                CanvasGroup existing = state.Gui.GetComponent<CanvasGroup>();
                state.OpacityGroup = existing != null ? existing : state.Gui.AddComponent<CanvasGroup>();
                state.FadeGroupAdded = existing == null;
                state.OriginalAlpha = existing != null ? existing.alpha : 1f;
            }
            CanvasGroup targetGroup = state.OpacityGroup;
            if (targetGroup == null)
            {
                return;
            }
            if (!enabled)
            {
                RestoreNameplateOpacity(state);
                return;
            }
            // Player plates show only while aimed at recently. Enemy plates show when looked at
            // within the dynamic delay, when forced by damage, when natively hovered, or, with far
            // hover on, when looked at within the look-away delay.
            bool show = playerPlate
                ? AimedAtRecently(state)
                : LookedAtRecently(state.Character, _dynamicHpDelay.Value) || ForceShowOnDamage(state.Character) ||
                  HasNativeHoverVisibility(state) ||
                  (_farHover != null && _farHover.Value && LookedAtRecently(state.Character, _lookAwayDelay.Value));
            // The dimmed alpha is the remembered alpha scaled by FadedAlpha.
            float wanted = show ? state.OriginalAlpha : state.OriginalAlpha * FadedAlpha;
            if (targetGroup.alpha != wanted)
            {
                targetGroup.alpha = wanted;
            }
            SetTrailsHidden(state, !show);
        }

        /// <summary>
        /// The masks are found and added only the first time trails are hidden, and they start
        /// disabled. Toggling enables or disables every mask and resets Shown to -1, which forces
        /// the padding to be recomputed on the next clipped pass.
        /// </summary>
        private static void SetTrailsHidden(EnemyUiState state, bool clipped)
        {
            if (state.Trails == null)
            {
                if (!clipped)
                {
                    return;
                }
                // Only the slow decay strips of the health bar and the bubble bar are clipped, so the
                // lagging trail does not show behind a dimmed nameplate.
                List<TrailClip> found = new List<TrailClip>();
                foreach (GuiBar child in state.Gui.GetComponentsInChildren<GuiBar>(true))
                {
                    if (child.name.IndexOf("slow", StringComparison.OrdinalIgnoreCase) < 0 || child.transform.parent == null)
                    {
                        continue;
                    }
                    bool bubbleBar = state.Bubble != null && state.Bubble.Root != null &&
                                      child.transform.IsChildOf(state.Bubble.Root.transform);
                    bool healthDecay = state.HealthRect != null && child.transform.parent == state.HealthRect;
                    if (!bubbleBar && !healthDecay)
                    {
                        continue;
                    }
                    RectMask2D mask = child.GetComponent<RectMask2D>();
                    if (mask == null)
                    {
                        mask = child.gameObject.AddComponent<RectMask2D>();
                    }
                    mask.enabled = false;
                    found.Add(new TrailClip{Mask = mask, Bubble = bubbleBar});
                }
                state.Trails = found.ToArray();
            }
            if (state.TrailsHidden != clipped)
            {
                state.TrailsHidden = clipped;
                foreach (TrailClip clip in state.Trails)
                {
                    if (clip.Mask == null)
                    {
                        continue;
                    }
                    clip.Mask.enabled = clipped;
                    clip.Shown = -1f;
                }
            }
            if (!clipped)
            {
                return;
            }
            // With no character the health fraction is 0, so the padding covers the strip's full
            // width and the whole trail is hidden.
            float current = state.Character != null ? state.Character.GetHealth() : 0f;
            float max = state.Character != null ? state.Character.GetMaxHealth() : 1f;
            float fractionNow = max > 0f ? Mathf.Clamp01(current / max) : 0f;
            float bubbleNow = state.BubbleMax > 0f ? Mathf.Clamp01((state.BubbleMax - state.BubbleDamage) / state.BubbleMax) : 0f;
            foreach (TrailClip clip in state.Trails)
            {
                if (clip.Mask == null)
                {
                    continue;
                }
                float fraction = clip.Bubble ? bubbleNow : fractionNow;
                if (fraction == clip.Shown && clip.Layout == LayoutVersion)
                {
                    continue;
                }
                clip.Shown = fraction;
                clip.Layout = LayoutVersion;
                // Right padding clips the slow strip from the current fraction to its right edge.
                // With a 100-unit-wide strip at 40% health, the last 60 units are hidden. It is
                // recomputed only when the fraction or LayoutVersion changes, since layout
                // can change the width.
                clip.Mask.padding = new Vector4(0f, 0f, clip.Mask.rectTransform.rect.width * (1f - fraction), 0f);
            }
        }

        /// <summary>
        /// Restores the remembered alpha and unclips the trails. The CanvasGroup is destroyed only
        /// if this code added it. Clearing OpacityGroup lets UpdateNameplateOpacity attach a group
        /// again later.
        /// </summary>
        private static void RestoreNameplateOpacity(EnemyUiState state)
        {
            if (state == null || state.OpacityGroup == null)
            {
                return;
            }
            state.OpacityGroup.alpha = state.OriginalAlpha;
            SetTrailsHidden(state, false);
            if (state.FadeGroupAdded)
            {
                UnityEngine.Object.Destroy(state.OpacityGroup);
            }
            state.OpacityGroup = null;
            state.FadeGroupAdded = false;
        }

        /// <summary>
        /// Ignored while a preset is being applied, because ApplyPreset writes config entries
        /// itself; it reacts only to changes of the preset entry.
        /// </summary>
        private void OnPresetSettingChanged(object sender, SettingChangedEventArgs args)
        {
            if (_applyingPreset || _preset == null || args == null || args.ChangedSetting != _preset)
            {
                return;
            }
            ApplyPreset(_preset.Value);
        }

        /// <summary>
        /// Only the exact string "Vanilla" takes the first branch; any other value applies the
        /// second set. The finally clears _applyingPreset even if a setter throws, and the config
        /// is saved once after all writes.
        /// </summary>
        private void ApplyPreset(string preset)
        {
            _applyingPreset = true;
            try
            {
                ResetIconLook();
                if (preset == "Vanilla")
                {
                    ApplyVanillaVisualValues();
                    ApplyFeaturePreset(false);
                    _staggerBarEnabled.Value = false;
                    ApplyVisibilityPreset(false);
                    _playerNameplateAimFade.Value = false;
                    _debugSeeOwnHealthBar.Value = false;
                    _debugBossHealthBar.Value = false;
                }
                else
                {
                    _nameColorMode.Value = NameColorMode.Pastel;
                    _uppercaseNames.Value = false;
                    _enemyHealthDisplayMode.Value = "Current HP";
                    _doubleEnemyHealthBar.Value = true;
                    _bossHealthDisplayMode.Value = "Current HP/Max HP";
                    _bossHealthTextPosition.Value = BossHealthTextPosition.Tracked;
                    _bossDpsMode.Value = "On + DPS";
                    _bossNameColorMode.Value = BossNameColorMode.White;
                    _playerHealthDisplayMode.Value = "Current HP/Max HP";
                    _doublePlayerHealthBar.Value = true;
                    _staggerBarEnabled.Value = true;
                    _transparentBackground.Value = true;
                    _staggerVerticalOffset.Value = 8f;
                    _starRowHeight.Value = StarRowHeightDefault;
                    ApplyVisibilityPreset(true);
                    ApplyFeaturePreset(true);
                    _hpFontScale.Value = 1.267f;
                    _dpsFontScale.Value = 1.267f;
                    _playerNameplateAimFade.Value = true;
                    _debugSeeOwnHealthBar.Value = false;
                    _debugBossHealthBar.Value = false;
                }
            }
            finally
            {
                _applyingPreset = false;
            }
            Config.Save();
        }

        /// <summary>
        /// Most toggles follow the flag. Dynamic icons, dynamic HP, enemy aim fade, player dynamic
        /// HP and hit predictions are set false in both cases, the look-away delay is 0 and the
        /// icon style is Shapes.
        /// </summary>
        private void ApplyFeaturePreset(bool authorsChoice)
        {
            _starCount.Value = authorsChoice;
            _statusEffects.Value = authorsChoice;
            _otherEffects.Value = authorsChoice;
            _playerEffects.Value = authorsChoice;
            _farHover.Value = authorsChoice;
            _tooltipIcons.Value = authorsChoice;
            _hitResponse.Value = authorsChoice;
            _immunityShow.Value = authorsChoice ? ImmunityShow.Notable : ImmunityShow.Off;
            _limitedMode.Value = authorsChoice ? WeaponFocus.Highlight : WeaponFocus.Off;
            _dynamicIcons.Value = false;
            _playerIcons.Value = authorsChoice;
            _dynamicHp.Value = false;
            _enemyAimFade.Value = false;
            _playerDynamicHp.Value = false;
            _lookAwayDelay.Value = 0f;
            _bubbleWorld.Value = authorsChoice;
            _bubbleHud.Value = authorsChoice;
            _hitPredictions.Value = false;
            _staggerRecoveryEnabled.Value = authorsChoice;
            _iconStyle.Value = IconStyle.Shapes;
        }

        /// <summary>
        /// Visual values used only by the Vanilla branch. The star row height of 0 differs from the
        /// other branch's StarRowHeightDefault.
        /// </summary>
        private void ApplyVanillaVisualValues()
        {
            _nameColorMode.Value = NameColorMode.Icons;
            _uppercaseNames.Value = false;
            _enemyHealthDisplayMode.Value = "None";
            _doubleEnemyHealthBar.Value = false;
            _bossHealthDisplayMode.Value = "None";
            _bossHealthTextPosition.Value = BossHealthTextPosition.Centered;
            _bossDpsMode.Value = "Off";
            _bossNameColorMode.Value = BossNameColorMode.Vanilla;
            _playerHealthDisplayMode.Value = "None";
            _doublePlayerHealthBar.Value = false;
            _transparentBackground.Value = false;
            _staggerVerticalOffset.Value = 8f;
            _starRowHeight.Value = 0f;
        }
    }
}

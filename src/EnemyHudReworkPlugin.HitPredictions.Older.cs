/*
 * Draws hit-prediction overlays on enemy health, stagger and bubble bars, fades aimed-at
 * nameplates, applies setting presets, publishes damage-resistance ranks over the network, and
 * runs the plugin's start-up and shut-down. UpdateHitPrediction caches its inputs in a
 * HitPredictionUi so it redraws only when the ZDO revision, health, stagger, bubble or the global
 * prediction version changes, and it positions each overlay through PlacePrediction. The nameplate
 * fade adds a CanvasGroup on demand, and SetTrailsHidden clips the slow trail bars while the plate
 * is faded. Resistance ranks are packed into one shared int by the owning client in
 * ProcessPendingRanks, and other clients read that int in UpdateSharedRanks and ReadKinds.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace EnemyHudRework
{
    public sealed partial class EnemyHudReworkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Rebuilds the prediction only when an input has changed. A revision check that needs no
        /// health reads comes first, then a compare of every value the overlays depend on, and only
        /// after both does the code call PredictHit and place the overlays.
        /// </summary>
        private void UpdateHitPrediction(EnemyUiState state, bool isEnemy, Player local, Character looked, float dt)
        {
            if (state == null || state.Character == null || state.Kind == HudKind.Player || state.HealthRect == null)
            {
                return;
            }

            HitPredictionUi prediction = state.Prediction;
            Character character = state.Character;
            bool show = _hitPredictions.Value && isEnemy && !character.IsPlayer() && !character.IsTamed()
                        && (state.Kind == HudKind.Boss || character == looked);

            // The prediction object is created lazily, and never for a bar that has not yet been
            // shown.
            if (prediction == null)
            {
                if (!show)
                {
                    return;
                }
                prediction = state.Prediction = new HitPredictionUi();
            }

            // A bar that was fully hidden may be stale, so setting Version to -1 defeats both
            // cache checks below and forces a full recompute.
            if (show && prediction.Fade <= 0f)
            {
                prediction.Version = -1;
            }
            // The fade jumps straight to 0 or 1 with no ramp. `faded` records that the alpha still
            // has to be pushed to the images, even on a cached path.
            float targetFade = show ? 1f : 0f;
            bool faded = prediction.Fade != targetFade;
            if (faded)
            {
                prediction.Fade = targetFade;
            }

            if (prediction.Fade <= 0f && !faded && !show)
            {
                return;
            }

            // A stagger value of -1 marks a missing stagger bar. It also keeps the cache compare
            // stable while the bar is absent.
            bool staggerSourcePresent = state.StaggerRoot != null && _staggerBarEnabled.Value;
            float stagger = staggerSourcePresent ? state.LastStaggerPercentage : -1f;
            bool staggering = staggerSourcePresent && state.WasStaggering;
            if (prediction.View == null)
            {
                prediction.View = character.GetComponent<ZNetView>();
            }
            // With no valid ZDO the revision is 0, and the first cache check is skipped because it
            // requires a non-null zdo.
            ZDO zdo = prediction.View != null && prediction.View.IsValid() ? prediction.View.GetZDO() : null;
            uint revision = zdo == null ? 0u : SharedRevision(zdo);
            // Fast path: the same global version, an unchanged shared revision and the same
            // stagger inputs mean nothing networked has moved, so health is not read at all.
            if (prediction.Version == _predictionVersion && zdo != null && revision == prediction.Revision
                && prediction.Stagger == stagger && prediction.Staggering == staggering && prediction.Enemy == isEnemy)
            {
                if (faded)
                {
                    ApplyPredictionFade(state, prediction);
                }
                return;
            }
            prediction.Revision = revision;

            float health = character.GetHealth();
            float maxHealth = character.GetMaxHealth();
            BaseAI ai = character.GetBaseAI();
            bool alerted = ai != null && ai.IsAlerted();
            bool bubbled = HasBubble(zdo);
            float bubbleMax = bubbled ? GetShared(zdo, BubbleMaxKey, 0f) : 0f;
            float bubbleTaken = bubbled ? GetShared(zdo, BubbleDamageKey, 0f) : 0f;
            // Second cache: the revision moved, but if every value the overlays depend on is
            // equal, the previous placement still holds.
            if (prediction.Version == _predictionVersion && prediction.Health == health && prediction.MaxHealth == maxHealth
                && prediction.Alerted == alerted && prediction.Stagger == stagger && prediction.Staggering == staggering
                && prediction.Enemy == isEnemy && prediction.Bubbled == bubbled && prediction.BubbleMax == bubbleMax
                && prediction.BubbleTaken == bubbleTaken)
            {
                if (faded)
                {
                    ApplyPredictionFade(state, prediction);
                }
                return;
            }
            prediction.Version = _predictionVersion;
            prediction.Health = health;
            prediction.MaxHealth = maxHealth;
            prediction.Alerted = alerted;
            prediction.Stagger = stagger;
            prediction.Staggering = staggering;
            prediction.Enemy = isEnemy;
            prediction.Bubbled = bubbled;
            prediction.BubbleMax = bubbleMax;
            prediction.BubbleTaken = bubbleTaken;

            float healthDamage = 0f;
            float staggerDamage = 0f;
            // A bubbled target gets no health prediction here, because its bubble prediction is
            // drawn separately below. PredictHit runs only after EnsureBaseHit succeeds, and
            // healthDamage and staggerDamage stay 0 when it is skipped.
            bool computed = _hitPredictions.Value && isEnemy && !bubbled && maxHealth > 0f && health > 0f
                            && EnsureBaseHit(local) && PredictHit(character, staggering, out healthDamage, out staggerDamage);

            // The 0.0001 floor avoids dividing by zero. For example, health 60 of 100 with a
            // 25-damage hit gives from 0.6 and to 0.35, so the overlay covers 0.35 to 0.6 of the
            // bar.
            float predictedToFrom = Mathf.Clamp01(health / Mathf.Max(0.0001f, maxHealth));
            float predictedToTo = Mathf.Clamp01((health - healthDamage) / Mathf.Max(0.0001f, maxHealth));
            Transform healthFast = state.HealthRect.Find("health_fast");
            // Shown only when the hit removes some visible fill. A zero-damage or skipped
            // prediction leaves from equal to to.
            prediction.HealthShown = computed && healthFast != null && predictedToFrom > predictedToTo;
            if (prediction.HealthShown)
            {
                Image slowImage = null;
                Color predictionColor;
                // High contrast borrows both the colour and the sprite look of the slow trail bar,
                // falling back to a fixed colour when that bar has no Image.
                if (_predictionHighContrast.Value)
                {
                    GuiBar slowBar = state.HealthRect.Find("health_slow")?.GetComponent<GuiBar>();
                    slowImage = slowBar != null && slowBar.m_bar != null ? slowBar.m_bar.GetComponent<Image>() : null;
                    predictionColor = slowImage != null ? slowImage.color : new Color(1f, 0.8482759f, 0f, 1f);
                }
                else
                {
                    GuiBar fastBar = healthFast.GetComponent<GuiBar>();
                    Image fastImage = fastBar != null && fastBar.m_bar != null ? fastBar.m_bar.GetComponent<Image>() : null;
                    Color fastColor = fastImage != null ? fastImage.color : new Color(1f, 0.333f, 0.333f, 1f);
                    // Normal mode uses the fast bar's colour at half brightness, with full
                    // opacity.
                    predictionColor = new Color(fastColor.r * 0.5f, fastColor.g * 0.5f, fastColor.b * 0.5f, 1f);
                }
                // The lower fraction is passed first because PlacePrediction uses its first
                // fraction as the left anchor.
                PlacePrediction(ref prediction.HealthOverlay, ref prediction.HealthBar, healthFast,
                    predictedToTo, predictedToFrom, onTop: true, predictionColor, look: slowImage);
            }

            // Skipped while the enemy is already staggering, when the stagger bar is absent
            // (stagger is -1), or when the hit adds no stagger.
            prediction.StaggerShown = computed && stagger >= 0f && !staggering && staggerDamage > 0f && state.StaggerFast != null;
            if (prediction.StaggerShown)
            {
                // The stagger ghost extends from the current fill to the fill after the hit,
                // capped at 1, and sits behind the stagger bar rather than on top of it.
                PlacePrediction(ref prediction.StaggerGhost, ref prediction.StaggerBar, state.StaggerFast.transform,
                    stagger, Mathf.Clamp01(stagger + staggerDamage), onTop: false,
                    _predictionHighContrast.Value ? StaggerLoud : StaggerQuiet, null);
            }

            // Cleared on every recompute, so a bubble that has gone stops drawing its overlay.
            prediction.BubbleShown = false;
            BubbleUi bubble = state.Bubble;
            if (_hitPredictions.Value && isEnemy && bubbled && bubbleMax > 0f && bubble != null && bubble.Root.activeSelf
                && bubble.Fast != null && EnsureBaseHit(local))
            {
                // The bubble uses the base hit's total damage directly. PredictHit is not applied
                // to it.
                float bubbleDamage = _baseDamage.GetTotalDamage();
                // For example, a bubble max of 50 with 10 taken gives from 0.8, and a 15-damage
                // hit lowers that by 0.3 to 0.5.
                float bubbleFrom = Mathf.Clamp01((bubbleMax - bubbleTaken) / bubbleMax);
                float bubbleTo = Mathf.Clamp01(bubbleFrom - bubbleDamage / bubbleMax);
                if (bubbleFrom > bubbleTo)
                {
                    Color predictionColor;
                    Image slowImage = null;
                    if (_predictionHighContrast.Value)
                    {
                        GuiBar slowBar = state.HealthRect.Find("health_slow")?.GetComponent<GuiBar>();
                        slowImage = slowBar != null && slowBar.m_bar != null ? slowBar.m_bar.GetComponent<Image>() : null;
                        predictionColor = slowImage != null ? slowImage.color : new Color(1f, 0.8482759f, 0f, 1f);
                    }
                    else
                    {
                        Image fastImage = bubble.Fast.m_bar != null ? bubble.Fast.m_bar.GetComponent<Image>() : null;
                        Color bubbleColor = fastImage != null ? fastImage.color : BubbleColorFoe;
                        predictionColor = new Color(bubbleColor.r * 0.5f, bubbleColor.g * 0.5f, bubbleColor.b * 0.5f, 1f);
                    }
                    PlacePrediction(ref prediction.BubbleOverlay, ref prediction.BubbleBar, bubble.Fast.transform,
                        bubbleTo, bubbleFrom, onTop: true, predictionColor, look: slowImage);
                    prediction.BubbleShown = true;
                }
            }
            // Reached only after a recompute, so every overlay's alpha matches the new Shown
            // flags.
            ApplyPredictionFade(state, prediction);
        }

        private static void ApplyPredictionFade(EnemyUiState state, HitPredictionUi ui)
        {
            // An overlay that is not shown gets alpha 0, which makes SetPredictionAlpha deactivate
            // it.
            SetPredictionAlpha(ui.HealthOverlay, ui.HealthShown ? ui.Fade : 0f);
            SetPredictionAlpha(ui.StaggerGhost, ui.StaggerShown ? ui.Fade : 0f);
            SetPredictionAlpha(ui.BubbleOverlay, ui.BubbleShown ? ui.Fade : 0f);
            // Tells the stagger bar to stay visible while its prediction ghost is showing.
            state.PredictShowStagger = ui.StaggerShown && ui.Fade > 0f;
        }

        private static void SetPredictionAlpha(Image img, float alpha)
        {
            // A null image means that overlay was never created, so there is nothing to fade.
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
            // Colour and active state are written only when they differ, which avoids redundant UI
            // updates every frame.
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

        // `look` supplies the sprite, image type and material; the size follows the bar.
        private static void PlacePrediction(ref Image img, ref RectTransform bar, Transform track, float from,
            float to, bool onTop, Color color, Image look)
        {
            // The bar is resolved once and kept through the ref. It is the GuiBar's m_bar,
            // otherwise the track's first child, and placement is abandoned when neither exists.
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
            // When no look image is given, the overlay copies the sprite settings of the bar it
            // covers.
            Image look2 = look != null ? look : bar.GetComponent<Image>();
            if (img == null)
            {
                // The overlay is created once per slot and parented to the track, which keeps it
                // in the bar's coordinate space.
                GameObject go = new GameObject(onTop ? "WireHitPrediction" : "WireStaggerPrediction",
                    typeof(RectTransform), typeof(Image));
                RectTransform rt = (RectTransform)go.transform;
                rt.SetParent(track, false);
                if (onTop)
                {
                    // On-top overlays are drawn last, so they cover the fill.
                    rt.SetAsLastSibling();
                }
                else
                {
                    // Taking the bar's sibling index pushes the bar one step later, so this
                    // overlay draws underneath it.
                    rt.SetSiblingIndex(bar.GetSiblingIndex());
                }
                rt.pivot = new Vector2(0f, 0.5f);
                img = go.GetComponent<Image>();
                // Raycasts ignore the overlay, so it does not block UI input.
                img.raycastTarget = false;
            }
            if (look2 != null)
            {
                if (img.sprite != look2.sprite)
                {
                    img.sprite = look2.sprite;
                }
                if (img.type != look2.type)
                {
                    img.type = look2.type;
                }
                if (img.material != look2.material)
                {
                    img.material = look2.material;
                }
                // Assigned unconditionally because the property is a plain float.
                img.pixelsPerUnitMultiplier = look2.pixelsPerUnitMultiplier;
            }

            RectTransform rect = img.rectTransform;
            // Both anchors sit at vertical centre, and the horizontal anchors stretch the overlay
            // between the two fractions of the track width.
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
            // A width delta of 0 makes the overlay exactly as wide as the anchor span, and its
            // height follows the bar.
            Vector2 sizeDelta = new Vector2(0f, bar.sizeDelta.y);
            if (rect.sizeDelta != sizeDelta)
            {
                rect.sizeDelta = sizeDelta;
            }
            if (rect.anchoredPosition != Vector2.zero)
            {
                rect.anchoredPosition = Vector2.zero;
            }
            // Alpha travels separately, so the colour is compared and assigned without it.
            Color look3 = new Color(color.r, color.g, color.b, img.color.a);
            if (img.color != look3)
            {
                img.color = look3;
            }
        }

        // The player under the crosshair, skipping the local player's own colliders.
        private static Player GetCrosshairPlayer(Player localPlayer)
        {
            if (localPlayer == null || GameCamera.instance == null)
            {
                return null;
            }
            // The Camera component is cached and fetched again only when the GameCamera instance
            // changes.
            if (_crosshairCameraOwner != GameCamera.instance)
            {
                _crosshairCameraOwner = GameCamera.instance;
                _crosshairCamera = GameCamera.instance.GetComponent<Camera>();
            }
            Camera cam = _crosshairCamera;
            if (cam == null)
            {
                return null;
            }
            // The ray comes from the screen centre, reaches 100 units, hits every layer and
            // ignores triggers.
            Ray ray = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            int hits = Physics.RaycastNonAlloc(ray, CrosshairHits, 100f, ~0, QueryTriggerInteraction.Ignore);
            // RaycastNonAlloc does not sort its hits, so each pass picks the nearest remaining hit
            // and blanks it, which visits the hits in distance order.
            for (int taken = 0; taken < hits; taken++)
            {
                int nearest = -1;
                for (int i = 0; i < hits; i++)
                {
                    if (CrosshairHits[i].collider == null)
                    {
                        continue;
                    }
                    if (nearest < 0 || CrosshairHits[i].distance < CrosshairHits[nearest].distance)
                    {
                        nearest = i;
                    }
                }
                if (nearest < 0)
                {
                    break;
                }
                Collider collider = CrosshairHits[nearest].collider;
                CrosshairHits[nearest] = default(RaycastHit);
                // If the nearest hit that is not the local player belongs to no Player,
                // GetComponentInParent gives null and that null is returned. Terrain or objects in
                // front of a player therefore block the result.
                Player player = collider.GetComponentInParent<Player>();
                if (player != localPlayer)
                {
                    return player;
                }
            }
            return null;
        }

        private void UpdatePlayerNameplateOpacity(EnemyUiState state, Player localPlayer, Player directlyTargeted, float dt)
        {
            // Boss bars are never faded, and a state without a GUI has nothing to fade.
            if (state == null || state.Kind == HudKind.Boss || state.Gui == null)
            {
                return;
            }
            bool cloudPlayer = state.Kind == HudKind.Player;
            bool fadeEnabled = state.Character != localPlayer && !state.IsDebug
                               && (cloudPlayer ? _playerNameplateAimFade.Value : _enemyAimFade.Value);
            // If fading is disabled and no group was ever attached, no alpha change was ever made,
            // so there is nothing to undo.
            if (!fadeEnabled && state.PlayerOpacityGroup == null)
            {
                return;
            }

            // An existing CanvasGroup is reused and its alpha remembered. The flag records whether
            // the group was added here, so that restoring removes only what this code created.
            if (state.PlayerOpacityGroup == null)
            {
                CanvasGroup existing = state.Gui.GetComponent<CanvasGroup>();
                state.PlayerOpacityGroup = existing != null ? existing : state.Gui.AddComponent<CanvasGroup>();
                state.PlayerFadeGroupAdded = existing == null;
                state.PlayerOriginalAlpha = existing != null ? existing.alpha : 1f;
            }
            CanvasGroup group = state.PlayerOpacityGroup;
            if (group == null)
            {
                return;
            }
            // Turning the option off while a group is attached returns the plate to its remembered
            // alpha.
            if (!fadeEnabled)
            {
                RestorePlayerNameplateOpacity(state);
                return;
            }

            // Other players stay visible while aimed at recently. Enemies stay visible when looked
            // at within the dynamic-HP delay, when forced by damage, when they have native hover
            // visibility, or, with far hover on, when looked at within the look-away delay.
            bool visible = cloudPlayer ? AimedAtRecently(state)
                : (LookedAtRecently(state.Character, _dynamicHpDelay.Value) || ForceShowOnDamage(state.Character)
                   || HasNativeHoverVisibility(state)
                   || (_farHover != null && _farHover.Value && LookedAtRecently(state.Character, _lookAwayDelay.Value)));
            // Fading scales the remembered alpha rather than replacing it, so a plate that was
            // already translucent keeps its proportion.
            float target = visible ? state.PlayerOriginalAlpha : state.PlayerOriginalAlpha * FadedAlpha;
            if (group.alpha != target)
            {
                group.alpha = target;
            }
            SetTrailsHidden(state, !visible);
        }

        private static void SetTrailsHidden(EnemyUiState state, bool clipped)
        {
            // Trail masks are gathered only the first time clipping is needed, and unclipping
            // before then does nothing.
            if (state.Trails == null)
            {
                if (!clipped)
                {
                    return;
                }
                List<TrailClip> found = new List<TrailClip>();
                foreach (GuiBar bar in state.Gui.GetComponentsInChildren<GuiBar>(true))
                {
                    // Only GuiBars with "slow" in their name and a parent qualify, namely those
                    // directly under the health rect or anywhere under the bubble root.
                    if (bar.name.IndexOf("slow", StringComparison.OrdinalIgnoreCase) < 0
                        || bar.transform.parent == null)
                    {
                        continue;
                    }
                    bool bubbleTrail = state.Bubble != null && state.Bubble.Root != null
                                       && bar.transform.IsChildOf(state.Bubble.Root.transform);
                    bool healthTrail = state.HealthRect != null && bar.transform.parent == state.HealthRect;
                    if (!bubbleTrail && !healthTrail)
                    {
                        continue;
                    }
                    RectMask2D mask = bar.GetComponent<RectMask2D>();
                    if (mask == null)
                    {
                        mask = bar.gameObject.AddComponent<RectMask2D>();
                    }
                    // Masks start disabled and are enabled only while the plate is faded.
                    mask.enabled = false;
                    found.Add(new TrailClip { Mask = mask, Bubble = bubbleTrail });
                }
                state.Trails = found.ToArray();
            }

            // Setting Shown to -1 invalidates the cached fraction, so the padding is recomputed on
            // the first clipped pass.
            if (state.TrailsHidden != clipped)
            {
                state.TrailsHidden = clipped;
                foreach (TrailClip entry in state.Trails)
                {
                    if (entry.Mask == null)
                    {
                        continue;
                    }
                    entry.Mask.enabled = clipped;
                    entry.Shown = -1f;
                }
            }
            if (!clipped)
            {
                return;
            }

            // Without a character, the health fraction becomes 0 and the health trail is clipped
            // completely.
            float hp = state.Character != null ? state.Character.GetHealth() : 0f;
            float hpMax = state.Character != null ? state.Character.GetMaxHealth() : 1f;
            float healthFrac = hpMax > 0f ? Mathf.Clamp01(hp / hpMax) : 0f;
            float bubbleFrac = state.BubbleMax > 0f ? Mathf.Clamp01((state.BubbleMax - state.BubbleDamage) / state.BubbleMax) : 0f;
            foreach (TrailClip entry in state.Trails)
            {
                if (entry.Mask == null)
                {
                    continue;
                }
                float frac = entry.Bubble ? bubbleFrac : healthFrac;
                // The padding is recomputed when the fraction changes or when the layout version
                // moves, because the mask width may have changed.
                if (frac != entry.Shown || entry.Layout != _layoutVersionStatic)
                {
                    entry.Shown = frac;
                    entry.Layout = _layoutVersionStatic;
                    // The right padding hides everything beyond the current fill. For example, a
                    // 200-pixel bar at 0.4 pads 120 pixels, leaving none of the trail beyond the
                    // fill visible.
                    entry.Mask.padding = new Vector4(0f, 0f, entry.Mask.rectTransform.rect.width * (1f - frac), 0f);
                }
            }
        }

        private static void RestorePlayerNameplateOpacity(EnemyUiState state)
        {
            if (state == null || state.PlayerOpacityGroup == null)
            {
                return;
            }
            // Restore order matters: the alpha and trails are reset before the group is destroyed,
            // and a group found already on the GUI is kept.
            state.PlayerOpacityGroup.alpha = state.PlayerOriginalAlpha;
            SetTrailsHidden(state, false);
            if (state.PlayerFadeGroupAdded)
            {
                UnityEngine.Object.Destroy(state.PlayerOpacityGroup);
            }
            state.PlayerOpacityGroup = null;
            state.PlayerFadeGroupAdded = false;
        }

        private void OnPresetSettingChanged(object sender, SettingChangedEventArgs args)
        {
            // The guard ignores setting events while a preset is being applied, as well as changes
            // to any setting other than the preset.
            if (_applyingPreset || _preset == null || args == null || args.ChangedSetting != _preset)
            {
                return;
            }
            ApplyPreset(_preset.Value);
        }

        /// <summary>
        /// Any preset name other than "Vanilla" applies the plugin's own defaults.
        /// </summary>
        private void ApplyPreset(string preset)
        {
            _applyingPreset = true;
            // try/finally clears the guard even if a setting assignment throws, so later preset
            // changes still respond.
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
                    _starRowHeight.Value = -2f;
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
            // All preset values are written to the config file together.
            Config.Save();
        }

        private void ApplyFeaturePreset(bool mine)
        {
            // `mine` selects between the plugin's and the vanilla feature sets. The dynamic modes,
            // enemy aim fade, look-away delay, hit predictions and icon style are set to the same
            // values either way.
            _starCount.Value = mine;
            _statusEffects.Value = mine;
            _otherEffects.Value = mine;
            _playerEffects.Value = mine;
            _farHover.Value = mine;
            _tooltipIcons.Value = mine;
            _hitResponse.Value = mine;
            _immunityShow.Value = mine ? ImmunityShow.Vanilla : ImmunityShow.Off;
            _limitedMode.Value = mine ? WeaponFocus.Smart : WeaponFocus.Off;
            _dynamicMode.Value = false;
            _playerIcons.Value = mine;
            _dynamicHp.Value = false;
            _enemyAimFade.Value = false;
            _playerDynamicHp.Value = false;
            _lookAwayDelay.Value = 0f;
            _bubbleWorld.Value = mine;
            _bubbleHud.Value = mine;
            _hitPredictions.Value = false;
            _staggerRecoveryEnabled.Value = mine;
            _iconStyle.Value = IconStyle.Shapes;
        }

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

        private void OnPresetDestroy()
        {
            Config.SettingChanged -= OnPresetSettingChanged;
        }
    
        private static int PackRanks(HitData.DamageModifiers mods)
        {
            // Each damage kind takes 3 bits, and the rank is offset by 4 so that a range from -4
            // to 3 fits as 0 to 7. For example, rank -1 for kind 2 is stored as 3 << 6. The
            // RanksPresent bit separates a published value from an unset 0.
            int packed = RanksPresent;
            for (int kind = 0; kind < DamageKinds; kind++)
            {
                packed |= (Classify(Modifier(mods, (DamageKind)kind)) + 4) << (kind * 3);
            }
            return packed;
        }

        private static int UnpackRank(int packed, int kind)
        {
            // Reverses PackRanks: it shifts out the kind's 3 bits and removes the offset of 4.
            return ((packed >> (kind * 3)) & 7) - 4;
        }

        internal void OnResistancesMayChange(Character c)
        {
            if (c == null)
            {
                return;
            }
            // The character is only queued here. The ranks are recomputed later in
            // ProcessPendingRanks.
            _ranksPending.Add(c);
        }

        private void ProcessPendingRanks()
        {
            if (_ranksPending.Count == 0)
            {
                return;
            }
            // The queue is copied and cleared before the loop, so entries added while processing
            // wait for the next call and the collection being enumerated is never modified.
            _ranksWork.Clear();
            _ranksWork.AddRange(_ranksPending);
            _ranksPending.Clear();
            foreach (Character c in _ranksWork)
            {
                if (c == null || c.IsDead())
                {
                    continue;
                }
                ZNetView view = CharacterView.Invoke(c);
                // Only the ZDO owner publishes ranks, so every client sees one authoritative
                // value.
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    continue;
                }
                ZDO zdo = view.GetZDO();
                int ranks = PackRanks(c.GetDamageModifiers());
                // The shared int is written only when its value differs.
                if (GetSharedInt(zdo, RanksKey) != ranks)
                {
                    SetSharedInt(zdo, RanksKey, ranks);
                }

                EnemyUiState state;
                if (_states.TryGetValue(c, out state) && state != null && state.Weakness != null)
                {
                    // Marks the local weakness UI for a refresh, because the owner does not go
                    // through UpdateSharedRanks' change detection for its own write.
                    state.Weakness.KindsReady = false;
                    state.Weakness.Dirty = true;
                }
            }
        }

        private void UpdateSharedRanks(EnemyUiState state)
        {
            WeaknessUi ui = state.Weakness;
            if (ui == null || state.Character == null)
            {
                return;
            }
            if (state.BubbleView == null)
            {
                state.BubbleView = CharacterView.Invoke(state.Character);
            }
            ZDO zdo = state.BubbleView != null && state.BubbleView.IsValid() ? state.BubbleView.GetZDO() : null;
            if (zdo == null)
            {
                return;
            }
            // An unchanged ZDO revision means the shared ranks cannot have changed, so the int
            // read is skipped.
            uint revision = SharedRevision(zdo);
            if (revision == ui.RanksRevision)
            {
                return;
            }
            ui.RanksRevision = revision;
            int ranks = GetSharedInt(zdo, RanksKey);
            if (ranks == ui.Ranks)
            {
                return;
            }
            ui.Ranks = ranks;
            // A new ranks value makes ReadKinds fill the kind array again before the UI redraws.
            ui.KindsReady = false;
            ui.Dirty = true;
        }

        private static void ReadKinds(WeaknessUi ui, Character character)
        {
            // The owner reads its own modifiers; everyone else reads the published ranks when present.
            ZNetView view = CharacterView.Invoke(character);
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            int ranks = zdo == null ? 0 : GetSharedInt(zdo, RanksKey);
            // A non-owner with a published value unpacks it. The owner, or anyone without the
            // RanksPresent bit, falls back to classifying the local damage modifiers.
            if ((ranks & RanksPresent) != 0 && (zdo == null || !zdo.IsOwner()))
            {
                for (int k = 0; k < DamageKinds; k++)
                {
                    ui.Kind[k] = UnpackRank(ranks, k);
                }
                return;
            }
            HitData.DamageModifiers mods = character.GetDamageModifiers();
            for (int k = 0; k < DamageKinds; k++)
            {
                ui.Kind[k] = Classify(Modifier(mods, (DamageKind)k));
            }
        }

        internal static void DropRanks(ZDO zdo)
        {
            // A zero or missing value has nothing to remove.
            if (zdo == null || zdo.GetInt(RanksKey, 0) == 0)
            {
                return;
            }
            zdo.RemoveInt(RanksKey);
        }

        // ---- Plugin lifecycle ------------------------------------------------

        private void Awake()
        {
            // Instance is set before the config is bound and Harmony patches are applied, so
            // patched code can reach the plugin from the start.
            Instance = this;
            BindConfig();

            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll();

            Logger.LogInfo("Wire's Enemy HUD 0.8.10 loaded.");
        }

        private void OnDestroy()
        {
            // Teardown removes the created HUD objects and the config subscription before
            // unpatching, and Instance is cleared last.
            DestroyDebugBossHud();
            OnPresetDestroy();
            DestroyAllBossDps();
            DestroyVisibilityOptions();
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
            }
            Instance = null;
        }
    }
}

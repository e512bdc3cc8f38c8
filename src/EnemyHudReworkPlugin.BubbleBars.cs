/*
 * Draws extra "bubble" bars that show how much of a shared pool remains, and handles the colour
 * settings, frame flashes and config migration that go with them. Each creature's world bubble is
 * a clone of its health bar, fed from shared ZDO values that are re-read only when the ZDO
 * revision, the foe flag or a timed expiry calls for it. The HUD bubble is a clone of the eitr
 * toolbar placed under the player's health bar, and BuildHudBubble must run before any sizing or
 * refresh. RefreshHudBubble fades it in and out through coroutines, and HudBubblePop flashes its
 * frame and then clears the totals that keep it visible.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

#pragma warning disable CS0436


namespace EnemyHudRework
{
    public sealed partial class EnemyHudReworkPlugin : BaseUnityPlugin
    {
        // ---------- World bubbles ---------

        private void UpdateWorldBubble(EnemyUiState state, bool isEnemy)
        {
            // Bosses never get a world bubble, and the clone needs the health rect as its template
            // and its position reference.
            if (state == null || state.Kind == HudKind.Boss || state.Character == null || state.HealthRect == null)
                return;
            // A hidden GUI leaves every cached bubble field untouched, so the bar resumes from its
            // last reading once the GUI is active again.
            if (state.Gui == null || !state.Gui.activeInHierarchy)
                return;

            // Turning bubbles off also clears BubbleSeen, so turning them back on forces a full
            // re-read instead of matching the cached revision.
            if (!BubbleWorldOn)
            {
                if (state.Bubble != null && state.Bubble.Root.activeSelf)
                {
                    EndWorldBubbleFlash(state);
                    state.Bubble.Root.SetActive(false);
                }
                state.BubbleLift = 0f;
                state.BubbleSeen = false;
                return;
            }

            if (state.BubbleView == null)
                state.BubbleView = state.Character.GetComponent<ZNetView>();
            // Without a valid ZDO nothing is read and the previous bubble state stays as it was.
            var zdo = state.BubbleView != null && state.BubbleView.IsValid() ? state.BubbleView.GetZDO() : null;
            if (zdo == null)
                return;

            // The flash advances on every call, before the early-outs below, so it keeps animating
            // when no value has changed.
            if (state.BubbleFlashStart >= 0f)
                UpdateWorldBubbleFlash(state);

            var rev = SharedRevision(zdo);
            // An unchanged revision and foe flag skip the reads, except that a timed bubble past
            // its end time falls through so it can be hidden without waiting for a new revision.
            if (state.BubbleSeen && rev == state.BubbleRevision && isEnemy == state.BubbleFoe)
            {
                if (!state.BubbleTimed || WorldMillis() <= state.BubbleUntil)
                    return;
            }
            state.BubbleRevision = rev;

            // A max of zero means no bubble, and the end time is read only when there is a
            // positive max.
            float max = BubbleWorldOn ? GetShared(zdo, BubbleMaxKey, 0f) : 0f;
            long until = max > 0f ? GetShared(zdo, BubbleUntilKey, 0L) : 0L;
            // With an end time of 5000 and a world clock of 5001, max is forced to 0 and the
            // bubble hides below.
            if (until > 0 && WorldMillis() > until)
                max = 0f;
            // Only bubbles with both a positive max and an end time are timed; untimed ones are
            // re-read only on a new revision.
            state.BubbleTimed = until > 0 && max > 0f;
            state.BubbleUntil = until;

            float damage = max > 0f ? GetShared(zdo, BubbleDamageKey, 0f) : 0f;
            // The revision can change for unrelated keys, so identical values and foe flag still
            // return here without touching the UI.
            if (state.BubbleSeen && max == state.BubbleMax && damage == state.BubbleDamage &&
                isEnemy == state.BubbleFoe)
                return;
            // A hit is the first reading in which damage exceeds max after an earlier reading that
            // did not. For example, max 100 with damage going from 80 to 120 flashes, but a later
            // 130 does not flash again. A first sighting never flashes.
            bool hit = state.BubbleSeen && max > 0f && damage > max &&
                state.BubbleMax > 0f && state.BubbleDamage <= state.BubbleMax;
            state.BubbleSeen = true;
            state.BubbleFoe = isEnemy;
            state.BubbleMax = max;
            state.BubbleDamage = damage;
            if (max <= 0f)
            {
                EndWorldBubbleFlash(state);
                if (state.Bubble != null && state.Bubble.Root.activeSelf)
                    state.Bubble.Root.SetActive(false);
                state.BubbleLift = 0f;
                return;
            }

            // The bar fills by the fraction left: max 100 and damage 30 give 0.7, damage past max
            // clamps to 0 and negative damage clamps to 1.
            float remaining = Mathf.Clamp01((max - damage) / max);
            var bubble = state.Bubble;
            // The new values are already cached above, so without a bubble object this reading is
            // not drawn.
            if (bubble == null)
                return;

            // The foe colour is reapplied on each reading because the foe flag is part of the
            // change checks above.
            SetBarColor(bubble.Fast, isEnemy ? BubbleColorFoe : BubbleColor);
            // The bubble sits at the health bar's original position, raised by the configured
            // stagger offset, and the position is written only when it differs.
            var want = state.HealthOriginalPosition + Vector2.up * _staggerVerticalOffset.Value;
            if (bubble.Rect.anchoredPosition != want)
                bubble.Rect.anchoredPosition = want;
            if (!bubble.Root.activeSelf)
                bubble.Root.SetActive(true);
            bubble.Fast.SetValue(remaining);
            if (bubble.Slow != null)
                bubble.Slow.SetValue(remaining);
            // BubbleLift holds the applied offset while the bubble is shown and is reset to 0 on
            // every path that hides it.
            state.BubbleLift = _staggerVerticalOffset.Value;
            if (hit)
            {
                // The flash starts now, and updating it at once lets the frame show the flash in
                // this same call.
                state.BubbleFlashStart = Time.time;
                UpdateWorldBubbleFlash(state);
            }
        }

        /// <summary>
        /// Progress is the time since the flash started divided by the player stagger flash
        /// duration, and a zero duration jumps straight to t = 1. Once VanillaFlash gives 0 or
        /// less, the start time goes back to the -1 sentinel and UpdateWorldBubble stops calling
        /// this.
        /// </summary>
        private void UpdateWorldBubbleFlash(EnemyUiState state)
        {
            var bubble = state.Bubble;
            float duration = GetPlayerStaggerFlashDuration();
            float t = duration > 0f ? (Time.time - state.BubbleFlashStart) / duration : 1f;
            float alpha = VanillaFlash(t);
            if (bubble != null)
                BlendFrame(bubble.Frame, bubble.FrameOriginal, alpha, ref state.BubbleFlashShown);
            if (alpha <= 0f)
                state.BubbleFlashStart = -1f;
        }

        /// <summary>
        /// Returns early when no flash is running. Otherwise blending with alpha 0 restores the
        /// frame's rest colour, because the shown value is still positive.
        /// </summary>
        private void EndWorldBubbleFlash(EnemyUiState state)
        {
            if (state.BubbleFlashStart < 0f)
                return;
            state.BubbleFlashStart = -1f;
            if (state.Bubble != null)
                BlendFrame(state.Bubble.Frame, state.Bubble.FrameOriginal, 0f, ref state.BubbleFlashShown);
        }

        private BubbleUi CreateWorldBubble(EnemyUiState state)
        {
            if (state == null || state.HealthRect == null)
                return null;
            // The clone shares the health bar's parent, so it inherits the same layout space as
            // the bar it copies.
            var root = UnityEngine.Object.Instantiate(state.HealthRect.gameObject, state.HealthRect.parent, false);
            root.name = "WireBubble";
            // Every TMP_Text goes - the clone must render only its two bars.
            foreach (var label in root.GetComponentsInChildren<TMP_Text>(true))
                UnityEngine.Object.DestroyImmediate(label.gameObject);
            // The scale is reset to the health bar's recorded original scale, not whatever the
            // live bar currently has.
            var bubble = new BubbleUi { Root = root, Rect = (RectTransform)root.transform };
            bubble.Rect.localScale = state.HealthOriginalScale;
            var fast = root.transform.Find("health_fast");
            var slow = root.transform.Find("health_slow");
            // Only the fast and slow fills should show, so the friendly variant of the fill is
            // hidden.
            var friendly = root.transform.Find("health_fast_friendly");
            if (friendly != null)
                friendly.gameObject.SetActive(false);
            bubble.Fast = fast != null ? fast.GetComponent<GuiBar>() : null;
            bubble.Slow = slow != null ? slow.GetComponent<GuiBar>() : null;
            // A clone without a fast GuiBar cannot display anything, so it is destroyed and
            // callers get null.
            if (bubble.Fast == null)
            {
                UnityEngine.Object.Destroy(root);
                return null;
            }
            if (!bubble.Fast.gameObject.activeSelf)
                bubble.Fast.gameObject.SetActive(true);

            // The fast fill starts in the neutral colour, and UpdateWorldBubble recolours it for
            // foes on each reading. The slow fill keeps the trail colour.
            bubble.Fast.SetColor(BubbleColor);
            if (bubble.Slow != null)
                bubble.Slow.SetColor(BubbleTrail);
            // The "darken" child is the frame that flashes, and its captured colour is the rest
            // colour that flashes return to.
            bubble.Frame = Child(bubble.Rect, "darken");
            Capture(bubble.Frame, out bubble.FrameOriginal);
            // The clone starts hidden; UpdateWorldBubble activates it once there is a positive
            // max.
            root.SetActive(false);
            return bubble;
        }

        private static void SetBarColor(GuiBar bar, Color color)
        {
            // Does nothing when the bar, its fill transform or the Image is missing.
            var image = bar != null && bar.m_bar != null ? bar.m_bar.GetComponent<Image>() : null;
            if (image != null)
                image.color = color;
        }

        // ---------- World bubble plumbing ----------

        private static void DestroyWorldBubble(EnemyUiState state)
        {
            // Clears the flash sentinel and the lift as well as the object, so a later bubble
            // starts with no flash and no offset.
            if (state?.Bubble?.Root != null)
                UnityEngine.Object.Destroy(state.Bubble.Root);
            if (state != null)
            {
                state.Bubble = null;
                state.BubbleLift = 0f;
                state.BubbleFlashStart = -1f;
            }
        }

        // ---------- Bubble bar: one grey bar with every fill inside ---------

        internal void BuildHudBubble(Hud hud)
        {
            // The eitr fast bar is required because its parent toolbar is the template for the
            // clone.
            if (hud == null || hud.m_healthBarRoot == null || hud.m_healthPanel == null ||
                hud.m_eitrBarFast == null)
                return;
            var native = hud.m_healthBarRoot;
            var toolbar = hud.m_eitrBarFast.transform.parent;
            if (toolbar == null)
                return;
            var bar = UnityEngine.Object.Instantiate(toolbar.gameObject, native.parent, false);
            bar.name = "HealthBubble";
            foreach (var label in bar.GetComponentsInChildren<TMP_Text>(true))
                UnityEngine.Object.DestroyImmediate(label.gameObject);
            var rect = (RectTransform)bar.transform;
            var width = native.rect.width;
            var height = native.rect.height;
            // The bar uses the template's own height, falling back to half the native bar height
            // when that height is not positive.
            var barHeight = ((RectTransform)toolbar).rect.height;
            if (barHeight <= 0f)
                barHeight = height * 0.5f;
            // Copying anchors, pivot, rotation and scale puts both bars in the same frame, so the
            // offset computed below is in matching units.
            rect.anchorMin = native.anchorMin;
            rect.anchorMax = native.anchorMax;
            rect.pivot = native.pivot;
            rect.localRotation = native.localRotation;
            rect.localScale = native.localScale;
            rect.sizeDelta = new Vector2(width, barHeight);
            // Placed below the native bar, 8 units apart, along the bar's own rotation.
            var down = -(Vector2)(native.localRotation * Vector3.up);
            // The distance runs from centre to centre. For example, a native height of 20 and a
            // bar height of 10 give 10 + gap + 5, so the facing edges are exactly the gap apart.
            var distance = height * 0.5f + HudBubbleGap + barHeight * 0.5f;
            rect.anchoredPosition = native.anchoredPosition + down * distance;

            // PrepareBubbleFill appends notches, so the list is emptied first. Any fill whose name
            // contains "slow" becomes the slow bar, and any other fill becomes the fast bar, with
            // the last one found winning.
            _bubbleNotches.Clear();
            foreach (var fill in bar.GetComponentsInChildren<GuiBar>(true))
            {
                if (fill.name.ToLowerInvariant().Contains("slow"))
                    _hudBubbleSlow = fill;
                else
                    _hudBubbleFast = fill;
                PrepareBubbleFill(fill);
            }

            // Setting the length to -1 makes OnHealthBarSize apply the width even when it equals
            // an earlier size.
            _hudBubbleLength = -1f;
            _hudBubble = rect;
            OnHealthBarSize(width);

            _hudBubbleFrame = Child(rect, "darken");
            Capture(_hudBubbleFrame, out _hudBubbleFrameOriginal);

            // The CanvasGroup starts invisible and never blocks input; only the fade coroutine
            // raises its alpha.
            _hudBubbleGroup = bar.AddComponent<CanvasGroup>();
            _hudBubbleGroup.alpha = 0f;
            _hudBubbleGroup.interactable = false;
            _hudBubbleGroup.blocksRaycasts = false;
            _hudBubbleAlpha = 0f;
            bar.SetActive(false);

            _gpRoot = hud.m_gpRoot;
            _gpBase = _gpRoot != null ? _gpRoot.anchoredPosition : Vector2.zero;
            // When the bubble shows, the player panel moves right by the gap plus the bar height,
            // measured from the base captured here.
            _gpShift = HudBubbleGap + barHeight;
            // Zero totals keep RefreshHudBubble from showing the bar until something sets them.
            _hudBubbleTotal = 0f;
            _hudBubbleDamage = 0f;
        }

        internal void OnHealthBarSize(float size)
        {
            // Sizes that are not positive or that are unchanged are ignored, so repeated calls
            // with the same width cost nothing.
            if (_hudBubble == null || size <= 0f || size == _hudBubbleLength)
                return;
            _hudBubbleLength = size;
            _hudBubble.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size);
            FitBubbleFill(_hudBubbleFast);
            FitBubbleFill(_hudBubbleSlow);
        }

        // Trims one column off each side of the fill sprite, masks the fill and adds one
        // separator notch per quarter, cut from the sprite's own wall column.
        private void PrepareBubbleFill(GuiBar bar)
        {
            var image = bar != null && bar.m_bar != null ? bar.m_bar.GetComponent<Image>() : null;
            if (image == null || image.sprite == null || image.sprite.texture == null)
                return;
            var sprite = image.sprite;
            var source = sprite.textureRect;
            // Fewer than 4 pixels of width would leave too little sprite after trimming, so such
            // fills are left unchanged.
            if (source.width < 4f)
                return;
            // For example, a 32-pixel region at x = 10 becomes x = 11 with width 30, which removes
            // the end wall columns from the stretched fill.
            var underlay = Sprite.Create(sprite.texture,
                new Rect(source.x + 1f, source.y, source.width - 2f, source.height),
                new Vector2(0.5f, 0.5f), sprite.pixelsPerUnit, 0, SpriteMeshType.FullRect);
            underlay.hideFlags = HideFlags.HideAndDontSave;
            image.sprite = underlay;
 
            var texture = sprite.texture;
            // The UV rect samples a sliver at the centre of the region's first pixel column (u =
            // 10.5/256 for x = 10 on a 256-wide texture), so each notch stretches that wall
            // column.
            var uv = new Rect(
                (source.x + 0.5f) / texture.width,
                source.y / texture.height,
                0.0001f,
                source.height / texture.height);
 
            // The mask clips the notch children to the fill graphic, so notches beyond the current
            // fill width are hidden as the value drops.
            if (bar.m_bar.GetComponent<Mask>() == null)
                bar.m_bar.gameObject.AddComponent<Mask>().showMaskGraphic = true;
 
            // This is UI units per sprite pixel: a fill 12 units high on a 6-pixel sprite gives 2,
            // and each notch is two sprite pixels wide (4 units). A zero height falls back to 1.
            var notchWidth = bar.m_bar.rect.height > 0f ? bar.m_bar.rect.height / source.height : 1f;
            // Each prepared fill gets one notch per BubbleQuarters entry, all anchored to the
            // fill's left edge and stretched to its full height.
            for (int i = 0; i < BubbleQuarters.Length; i++)
            {
                var notch = new GameObject("HealthBubbleNotch", typeof(RectTransform), typeof(RawImage));
                var notchRect = (RectTransform)notch.transform;
                notchRect.SetParent(bar.m_bar, false);
                notchRect.anchorMin = new Vector2(0f, 0f);
                notchRect.anchorMax = new Vector2(0f, 1f);
                notchRect.pivot = new Vector2(0.5f, 0.5f);
                notchRect.sizeDelta = new Vector2(notchWidth * 2f, 0f);
                var wall = notch.GetComponent<RawImage>();
                wall.texture = texture;
                wall.uvRect = uv;
                // The notches copy the fill's material and tint so that the wall pixels match the
                // bar.
                wall.material = image.material;
                wall.color = image.color;
                wall.raycastTarget = false;
                _bubbleNotches.Add(notchRect);
            }
        }

        /// <summary>
        /// The fill rect is sized to the length times the smoothed value, so a 200-unit bar at 0.5
        /// draws 100 units and the mask clips the notches past that.
        /// </summary>
        private void FitBubbleFill(GuiBar bar)
        {
            if (bar == null || bar.m_bar == null || _hudBubbleLength <= 0f)
                return;
            bar.SetWidth(_hudBubbleLength);
            bar.m_bar.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
                _hudBubbleLength * bar.GetSmoothValue());
            for (int i = 0; i < _bubbleNotches.Count; i++)
            {
                var notch = _bubbleNotches[i];
                // The list holds the notches of both fills, so entries parented to the other fill
                // are skipped.
                if (notch == null || notch.parent != bar.m_bar)
                    continue;
                // Each fill adds either a full set of notches or none, so the index modulo the
                // count gives the quarter. With 3 quarters, entry 4 maps to quarter 1.
                var offset = new Vector2(_hudBubbleLength * BubbleQuarters[i % BubbleQuarters.Length], 0f);
                if (notch.anchoredPosition != offset)
                    notch.anchoredPosition = offset;
            }
        }

        // ============================================================
        // Hud bubble - visibility and player panel shift
        // ============================================================

        private void RefreshHudBubble()
        {
            if (_hudBubble == null)
                return;
            // The bar is shown only while the HUD option is on and a positive total exists.
            bool show = BubbleHudOn && _hudBubbleTotal > 0f;
            if (show)
            {
                // A total of 200 with damage of 50 leaves 0.75, clamped to 0..1 like the world
                // bubble.
                float remaining = Mathf.Clamp01((_hudBubbleTotal - _hudBubbleDamage) / _hudBubbleTotal);
                if (!_hudBubble.gameObject.activeSelf)
                    _hudBubble.gameObject.SetActive(true);
                FitBubbleFill(_hudBubbleFast);
                FitBubbleFill(_hudBubbleSlow);
                if (_hudBubbleFast != null)
                    _hudBubbleFast.SetValue(remaining);
                if (_hudBubbleSlow != null)
                    _hudBubbleSlow.SetValue(remaining);
            }
            float target = show ? 1f : 0f;
            // The panel shifts as soon as the bar shows, but it unshifts only when the fade-out
            // coroutine finishes, so the two never overlap mid-fade.
            if (show)
                SetGpShifted(true);
            // When the alpha already matches the target no coroutine starts, and a hidden bar with
            // zero alpha stays hidden.
            if (_hudBubbleAlpha == target)
                return;
            // A running fade is replaced, and the new one continues from the current alpha instead
            // of jumping.
            if (_hudBubbleFade != null)
                StopCoroutine(_hudBubbleFade);
            _hudBubbleFade = StartCoroutine(FadeHudBubble(target));
        }

        private IEnumerator FadeHudBubble(float target)
        {
            while (_hudBubble != null && _hudBubbleAlpha != target)
            {
                // The step uses unscaled time, so a full fade lasts HudBubbleFadeTime in real
                // seconds; from 0.5 with a 0.25 s fade, about 0.125 s remain.
                _hudBubbleAlpha = Mathf.MoveTowards(_hudBubbleAlpha, target,
                    Time.unscaledDeltaTime / HudBubbleFadeTime);
                ApplyHudBubbleAlpha();
                yield return null;
            }
            // Only a finished fade-out deactivates the bar and moves the player panel back.
            if (_hudBubble != null && target <= 0f)
            {
                _hudBubble.gameObject.SetActive(false);
                SetGpShifted(false);
            }
            _hudBubbleFade = null;
        }

        /// <summary>
        /// A running pop is cut short first. When the bar is missing or the HUD option is off, the
        /// totals are cleared at once instead of after the pop.
        /// </summary>
        private void StartHudBubblePop()
        {
            StopHudBubblePop();
            if (_hudBubble != null && BubbleHudOn)
                _hudBubblePop = StartCoroutine(HudBubblePop());
            else
            {
                _hudBubbleTotal = 0f;
                _hudBubbleDamage = 0f;
            }
        }

        private void StopHudBubblePop()
        {
            if (_hudBubblePop != null)
                StopCoroutine(_hudBubblePop);
            _hudBubblePop = null;
            // Stopping the pop can leave the frame mid-flash, so its rest colour is restored here.
            if (_hudBubbleFrame != null && _hudBubbleFrame.color != _hudBubbleFrameOriginal)
                _hudBubbleFrame.color = _hudBubbleFrameOriginal;
        }

        private IEnumerator HudBubblePop()
        {
            float start = Time.time;
            float duration = GetPlayerStaggerFlashDuration();
            // The pop always lasts one second of scaled time. The flash curve uses the stagger
            // flash duration, and a zero duration evaluates at t = 1.
            while (Time.time - start < 1f)
            {
                float t = duration > 0f ? (Time.time - start) / duration : 1f;
                if (_hudBubbleFrame != null)
                {
                    var frame = Color.Lerp(_hudBubbleFrameOriginal, Color.white, VanillaFlash(t));
                    if (_hudBubbleFrame.color != frame)
                        _hudBubbleFrame.color = frame;
                }
                yield return null;
            }
            if (_hudBubbleFrame != null)
                _hudBubbleFrame.color = _hudBubbleFrameOriginal;
            _hudBubblePop = null;
            // Clearing the totals and refreshing starts the fade-out, so the bar stays visible for
            // the pop's full second.
            _hudBubbleTotal = 0f;
            _hudBubbleDamage = 0f;
            RefreshHudBubble();
        }

        private void ApplyHudBubbleAlpha()
        {
            // This is the smoothstep curve 3a² − 2a³: an alpha of 0.25 gives 0.15625 and 0.5 stays
            // at 0.5, which eases both ends of the linear fade.
            var smooth = _hudBubbleAlpha * _hudBubbleAlpha * (3f - 2f * _hudBubbleAlpha);
            if (_hudBubbleGroup != null)
                _hudBubbleGroup.alpha = smooth;
        }

        private void SetGpShifted(bool shifted)
        {
            if (_gpRoot == null)
                return;
            // The shift is always measured from the stored base position, so repeated calls do not
            // accumulate.
            var target = _gpBase + (shifted ? Vector2.right * _gpShift : Vector2.zero);
            if (_gpRoot.anchoredPosition != target)
                _gpRoot.anchoredPosition = target;
        }

        // ============================================================
        // Colour sections
        // ============================================================

        private void BindColorSections()
        {
            _order = 1000;


            _resistColor = Bind(SecIconColors, "Resistance color", ResistTint,
                "Color of every resistance icon.");
            _resistColor.SettingChanged += (s, e) => RefreshIconLook();
            // Each damage kind defaults to the icon shape with its own index, and changing either
            // its shape or its colour rebuilds the lookups.
            for (int i = 0; i < DamageKinds; i++)
            {
                _iconShape[i] = Bind(SecIconColors, DamageNames[i] + " icon", (IconShape)i,
                    "Shape of the " + DamageNames[i].ToLowerInvariant() + " icon.");
                _iconColor[i] = Bind(SecIconColors, DamageNames[i] + " color", DamageTint[i],
                    "Color of the " + DamageNames[i].ToLowerInvariant() + " icon when the creature is weak to it.");
                _iconShape[i].SettingChanged += (s, e) => RefreshIconLook();
                _iconColor[i].SettingChanged += (s, e) => RefreshIconLook();
            }
            // Running once at bind time fills the shape and tint lookups before anything reads
            // them.
            RefreshIconLook();
        }


        private void RefreshIconLook()
        {
            for (int i = 0; i < DamageKinds; i++)
            {
                // A missing entry or an out-of-range shape falls back to the kind's own index.
                int shape = _iconShape[i] != null ? (int)_iconShape[i].Value : i;
                _shapeOf[i] = shape >= 0 && shape < DamageKinds ? shape : i;
                _tintOf[i] = _iconColor[i] != null ? _iconColor[i].Value : DamageTint[i];
            }
            _resistTint = _resistColor != null ? _resistColor.Value : ResistTint;
            // Immune icons use the resistance colour at 55% brightness with the same alpha: (1,
            // 0.8, 0.4) becomes (0.55, 0.44, 0.22).
            _immuneTint = new Color(_resistTint.r * 0.55f, _resistTint.g * 0.55f, _resistTint.b * 0.55f,
                _resistTint.a);
            // Marking all weakness displays dirty lets the new shapes and tints appear without
            // waiting for a change in the creatures' data.
            MarkAllWeaknessDirty();
        }

        private void ResetIconLook()
        {
            for (int i = 0; i < DamageKinds; i++)
            {
                // Assigning the defaults fires the SettingChanged handlers bound above for each
                // entry whose value actually changes.
                _iconShape[i].Value = (IconShape)i;
                _iconColor[i].Value = DamageTint[i];
            }
            _resistColor.Value = ResistTint;
        }
        // ============================================================
        // Helpers
        // ============================================================

        private static Image Child(RectTransform parent, string name)
        {
            var t = parent != null ? parent.Find(name) : null;
            return t != null ? t.GetComponent<Image>() : null;
        }

        private static void Capture(Image image, out Color original)
        {
            // A missing image yields default(Color), which is transparent black.
            original = image != null ? image.color : default(Color);
        }

        private void CaptureNativePalette(EnemyUiState state)
        {
            if (state == null)
                return;
            var palette = new NativePalette();
            palette.HealthFrame = Child(state.HealthRect, "darken");
            palette.StaggerFrame = Child(state.StaggerRect, "darken");
            Capture(palette.HealthFrame, out palette.HealthFrameOriginal);
            Capture(palette.StaggerFrame, out palette.StaggerFrameOriginal);
            // Capturing again for the same state replaces the earlier palette.
            _nativePalettes[state] = palette;
        }

        private void ApplyFrameFlash(EnemyUiState state)
        {
            NativePalette palette;
            // A state with no captured palette gets no flash.
            if (!_nativePalettes.TryGetValue(state, out palette))
                return;
            BlendFrame(palette.HealthFrame, palette.HealthFrameOriginal, state.CritFlashAlpha,
                ref state.CritFlashShown);
            BlendFrame(palette.StaggerFrame, palette.StaggerFrameOriginal, state.StaggerFlashAlpha,
                ref state.StaggerFlashShown);
        }

        private static void BlendFrame(Image frame, Color rest, float alpha, ref float shown)
        {
            // When there is no flash and none is shown, the frame is not touched, so idle frames
            // cost nothing.
            if (frame == null || (alpha <= 0f && shown <= 0f))
                return;
            // A positive alpha blends toward white, so 0.5 over a black rest gives mid-grey. Zero
            // restores the rest colour once, after which shown is 0 and later calls return early.
            var color = alpha > 0f ? Color.Lerp(rest, Color.white, alpha) : rest;
            if (frame.color != color)
                frame.color = color;
            shown = alpha;
        }

        private void ForgetNativePalette(EnemyUiState state)
        {
            if (state != null)
                _nativePalettes.Remove(state);
        }

        // ---------- Colour transforms ----------
        private Color BarBackground(Color original)
        {
            if (!_transparentBackground.Value)
                return original;
            // With the option on, every bar background is replaced by the same transparent colour,
            // whatever its original colour was.
            return TransparentBackground;
        }

        // ---------- Configuration migration ----------

        private void MoveKey(string fromSection, string fromKey, string toSection, string toKey)
        {
            // Only orphaned entries (stored values with no bound definition) are moved. The source
            // is removed, and its value is copied only if the destination is empty, so an existing
            // destination value wins.
            var orphans = Orphans();
            if (orphans == null)
                return;
            var from = new ConfigDefinition(fromSection, fromKey);
            string value;
            if (!orphans.TryGetValue(from, out value))
                return;
            orphans.Remove(from);
            var to = new ConfigDefinition(toSection, toKey);
            if (!orphans.ContainsKey(to))
                orphans[to] = value;
        }

        /// <summary>
        /// Obsolete sections are dropped first, then renamed sections move, then single keys move,
        /// and whole sections are merged into their targets last.
        /// </summary>
        private void MigrateLayout()
        {
            DropSection("08 - Bar Colors");
            DropSection("09 - Text Colors");
            DropSection("Colors");
            DropSection("08 - Colors");
            DropSection("10 - Icon Colors");
            DropSection("08 - Icon Colors");

            MoveSection("13 - Hit Predictions", SecPredict);
            MoveSection("14 - Bubble Bar", EnemyBarsLayoutBubbleBar);
            foreach (var m in Moves)
            {
                // Each entry in Moves is a destination section and key followed by source pairs.
                // The pairs are tried from the last one backward, and because MoveKey never
                // overwrites, the last listed source that exists wins. For example, {To, k, A, a,
                // B, b} moves B/b first and then moves A/a only if B/b was absent.
                for (int i = m.Length - 2; i >= 2; i -= 2)
                    MoveKey(m[i], m[i + 1], m[0], m[1]);
            }
            MoveSection(CreatureBarsLayoutHitPredictions, SecPredict);
            MoveSection(FocusLayoutHitPredictions, SecPredict);
            MoveSection(EnemyBarsLayoutHitPredictions, SecPredict);
            MoveSection(CreatureBarsLayoutIconColors, SecIconColors);
            MoveSection(FocusLayoutIconColors, SecIconColors);
            MoveSection(EnemyBarsLayoutDamageIcons, SecIconColors);
            MoveSection(CreatureBarsLayoutDebug, SecDebug);
            MoveSection(EnemyBarsLayoutDebug, SecDebug);
        }
    }
}

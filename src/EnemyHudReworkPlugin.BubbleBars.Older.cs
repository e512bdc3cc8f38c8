/*
 * Draws two extra "bubble" bars that show how much of a bubble amount is left, (max − damage) /
 * max. One is a world bar cloned from each enemy's health bar and fed by shared values on the
 * creature's ZDO. The other is a player HUD bar cloned from the eitr panel and fed by
 * _hudBubbleTotal and _hudBubbleDamage. Both blend their "darken" frame toward white along
 * VanillaFlash, through BlendFrame or HudBubblePop, when the bubble is overrun or popped. The HUD
 * bar fades through a CanvasGroup coroutine and moves the guardian power root aside while shown,
 * and it does nothing until BuildHudBubble has run. Icon colour settings, per-enemy frame palettes
 * and moving orphaned config entries into current sections also live here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace EnemyHudRework;

public sealed partial class EnemyHudReworkPlugin : BaseUnityPlugin
{
    #region World bubble
    /// <summary>
    /// Runs per enemy state with its hostility flag. It reads the shared bubble values, returns
    /// early when nothing relevant changed, and otherwise hides, refills, recolours or flashes the
    /// bubble. Bosses are excluded, and the state fields it writes (BubbleSeen, BubbleRevision,
    /// BubbleMax, BubbleDamage) drive the early returns on later calls.
    /// </summary>
    private void UpdateWorldBubble(EnemyUiState state, bool isEnemy)
    {
        // Without a character or health rect there is nothing to read from or attach to.
        if (state == null
            || state.Kind == HudKind.Boss
            || state.Character == null
            || state.HealthRect == null)
            return;
        if (state.Gui == null || !state.Gui.activeInHierarchy)
            return; // the enemy left the screen or its group was deactivated

        // Off: hide the bubble and hand back its resting frame.
        if (!BubbleWorldOn)
        {
            if (state.Bubble != null && state.Bubble.Root.activeSelf)
            {
                // The flash is ended before hiding so the frame is put back to its resting colour
                // rather than left tinted.
                EndWorldBubbleFlash(state);
                state.Bubble.Root.SetActive(false);
            }
            state.BubbleLift = 0f;
            // Clearing BubbleSeen makes the next call after re-enabling do a full read instead of
            // taking the unchanged-revision shortcut.
            state.BubbleSeen = false;
            return;
        }

        // The view lookup is cached on the state and repeated only while it is still null.
        if (state.BubbleView == null)
            state.BubbleView = state.Character.GetComponent<ZNetView>();

        // Without a valid view there is no ZDO, and the bubble keeps its current look until one
        // appears.
        ZDO zdo = state.BubbleView != null && state.BubbleView.IsValid() ? state.BubbleView.GetZDO() : null;
        if (zdo == null)
            return;

        // Keep playing a frame flash that is still running.
        if (state.BubbleFlashStart >= 0f)
            UpdateWorldBubbleFlash(state);

        // Fast path: same revision, same hostility, and either no deadline or a deadline not yet
        // passed. The deadline test lets a timed bubble be re-read once it expires even with no
        // new write. For example, with until = 5000 and a world time of 5001, the code runs on,
        // max becomes 0 and the bubble hides.
        uint revision = SharedRevision(zdo);
        if (state.BubbleSeen && revision == state.BubbleRevision && isEnemy == state.BubbleFoe
            && (!state.BubbleTimed || WorldMillis() <= state.BubbleUntil))
            return;
        state.BubbleRevision = revision;

        // The deadline is only read when a positive max exists, and the damage only when max is
        // still positive after the stale check.
        float max = BubbleWorldOn ? GetShared(zdo, BubbleMaxKey, 0f) : 0f;
        long until = max > 0f ? GetShared(zdo, BubbleUntilKey, 0L) : 0L;
        if (until > 0L && WorldMillis() > until)
            max = 0f; // the bubble went stale without a final write: nothing in flight
        // A bubble counts as timed only when it has both a deadline and a live max. Untimed
        // bubbles rely on the revision alone.
        state.BubbleTimed = until > 0L && max > 0f;
        state.BubbleUntil = until;
        float damage = max > 0f ? GetShared(zdo, BubbleDamageKey, 0f) : 0f;
        // The revision moved but the values and hostility did not, so there is nothing to redraw.
        if (state.BubbleSeen && max == state.BubbleMax && damage == state.BubbleDamage && isEnemy == state.BubbleFoe)
            return;

        // A hit that now exceeds the bubble, where the previous one did not, starts
        // the frame flash.
        bool keepFlash = state.BubbleSeen
            && max > 0f && damage > max && state.BubbleMax > 0f && state.BubbleDamage <= state.BubbleMax;

        // State is committed before any UI work, so a missing bubble UI still records what was
        // seen.
        state.BubbleSeen = true;
        state.BubbleFoe = isEnemy;
        state.BubbleMax = max;
        state.BubbleDamage = damage;

        // Covers no stored max and an expired deadline alike: hide, stop any flash and drop the
        // lift.
        if (max <= 0f)
        {
            EndWorldBubbleFlash(state);
            if (state.Bubble != null && state.Bubble.Root.activeSelf)
                state.Bubble.Root.SetActive(false);
            state.BubbleLift = 0f;
            return;
        }

        // Example: max 40 and damage 10 give 0.75. Damage 50 gives −0.25, clamped to 0, an empty
        // bar.
        float left = Mathf.Clamp01((max - damage) / max);
        // If no bubble UI exists for this state, the values are tracked but nothing is drawn.
        if (state.Bubble == null)
            return;
        BubbleUi bubble = state.Bubble;
        SetBarColor(bubble.Fast, isEnemy ? BubbleColorFoe : BubbleColor);
        // The bubble sits above the health bar's original position by the stagger vertical offset.
        // It is written only on change to avoid needless layout work.
        Vector2 position = state.HealthOriginalPosition + Vector2.up * _staggerVerticalOffset.Value;
        if (bubble.Rect.anchoredPosition != position)
            bubble.Rect.anchoredPosition = position;
        if (!bubble.Root.activeSelf)
            bubble.Root.SetActive(true);
        // Fast and slow bars get the same value, so no trailing segment shows.
        bubble.Fast.SetValue(left);
        if (bubble.Slow != null)
            bubble.Slow.SetValue(left);
        // BubbleLift holds the offset while the bubble is shown and is reset to 0 on every hiding
        // path.
        state.BubbleLift = _staggerVerticalOffset.Value;
        if (keepFlash)
        {
            // The flash restarts from now, and its first frame is drawn immediately rather than on
            // the next update.
            state.BubbleFlashStart = Time.time;
            UpdateWorldBubbleFlash(state);
        }
    }

    /// <summary>
    /// Progress is the time since BubbleFlashStart divided by the player stagger flash duration,
    /// and a zero duration jumps straight to 1. Once VanillaFlash returns 0 or less, the start goes
    /// back to −1, which stops UpdateWorldBubble calling here. BubbleFlashShown lets BlendFrame
    /// write the resting colour exactly once at the end.
    /// </summary>
    private void UpdateWorldBubbleFlash(EnemyUiState state)
    {
        BubbleUi bubble = state.Bubble;
        float duration = GetPlayerStaggerFlashDuration();
        float alpha = VanillaFlash(duration > 0f ? (Time.time - state.BubbleFlashStart) / duration : 1f);
        if (bubble != null)
            BlendFrame(bubble.Frame, bubble.FrameOriginal, alpha, ref state.BubbleFlashShown);
        if (alpha <= 0f)
            state.BubbleFlashStart = -1f;
    }

    // Returns the bubble's frame to its resting color when the bubble is hidden
    // mid-flash, so it is never left tinted.
    private void EndWorldBubbleFlash(EnemyUiState state)
    {
        // −1 marks "no flash running", so there is nothing to undo.
        if (state.BubbleFlashStart < 0f)
            return;
        state.BubbleFlashStart = -1f;
        if (state.Bubble != null)
            BlendFrame(state.Bubble.Frame, state.Bubble.FrameOriginal, 0f, ref state.BubbleFlashShown);
    }

    /// <summary>
    /// Clones the enemy's health bar under the same parent and strips its text. It keeps the
    /// health_fast GuiBar as the fill and health_slow as an optional trail. It returns null, and
    /// destroys the clone, when no fast bar exists.
    /// </summary>
    private BubbleUi CreateWorldBubble(EnemyUiState state)
    {
        if (state == null || state.HealthRect == null)
            return null;

        GameObject ownerObject = state.HealthRect.gameObject;
        GameObject root = Instantiate(ownerObject, state.HealthRect.parent, false);
        root.name = "WireBubble";
        // DestroyImmediate removes the text at once rather than at the end of the frame.
        foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>(true))
            DestroyImmediate(text.gameObject);

        BubbleUi bubble = new BubbleUi
        {
            Root = root,
            Rect = (RectTransform)root.transform
        };
        // The bubble follows the bar's original scale.
        bubble.Rect.localScale = state.HealthOriginalScale;
        Transform damageRoot = root.transform.Find("health_fast");
        Transform delayedRoot = root.transform.Find("health_slow");
        // The friendly fill is switched off so only the bubble's own fast fill shows.
        Transform friendlyFastRoot = root.transform.Find("health_fast_friendly");
        if (friendlyFastRoot != null)
            friendlyFastRoot.gameObject.SetActive(false);
        bubble.Fast = damageRoot != null ? damageRoot.GetComponent<GuiBar>() : null;
        bubble.Slow = delayedRoot != null ? delayedRoot.GetComponent<GuiBar>() : null;
        if (bubble.Fast == null)
        {
            Destroy(root);
            return null;
        }
        // The copied fast bar may be inactive; switch it on.
        if (!bubble.Fast.gameObject.activeSelf)
            bubble.Fast.gameObject.SetActive(true);
        bubble.Fast.SetColor(BubbleColor);
        if (bubble.Slow != null)
            bubble.Slow.SetColor(BubbleTrail);
        // The frame's resting colour is captured here, before any flash, as the base every blend
        // returns to.
        bubble.Frame = Child(bubble.Rect, "darken");
        Capture(bubble.Frame, out bubble.FrameOriginal);
        // Hidden until shared bubble data arrives.
        root.SetActive(false);
        return bubble;
    }

    /// <summary>
    /// Tints the fill Image directly. A bar without an m_bar Image is left alone.
    /// </summary>
    private static void SetBarColor(GuiBar bar, Color color)
    {
        Image fill = bar != null && bar.m_bar != null ? bar.m_bar.GetComponent<Image>() : null;
        if (fill != null)
            fill.color = color;
    }

    /// <summary>
    /// Static teardown; the flash start goes back to −1 so a later bubble does not inherit a
    /// running flash.
    /// </summary>
    private static void DestroyWorldBubble(EnemyUiState state)
    {
        if (state?.Bubble?.Root != null)
            Destroy(state.Bubble.Root);
        if (state != null)
        {
            state.Bubble = null;
            state.BubbleLift = 0f;
            state.BubbleFlashStart = -1f;
        }
    }
    #endregion

    #region Hud bubble
    /// <summary>
    /// Builds the player HUD bubble by cloning the eitr bar's panel next to the health bar. It
    /// needs the health root, health panel and eitr fast bar, and returns quietly without any of
    /// them.
    /// </summary>
    internal void BuildHudBubble(Hud hud)
    {
        if (hud == null || hud.m_healthBarRoot == null || hud.m_healthPanel == null || hud.m_eitrBarFast == null)
            return;

        RectTransform healthRoot = hud.m_healthBarRoot;
        Transform eitrPanel = hud.m_eitrBarFast.transform.parent;
        if (eitrPanel == null)
            return;

        GameObject root = Instantiate(eitrPanel.gameObject, healthRoot.parent, false);
        root.name = "HealthBubble";
        foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>(true))
            DestroyImmediate(text.gameObject);

        RectTransform rect = (RectTransform)root.transform;
        float width = healthRoot.rect.width;
        float height = healthRoot.rect.height;
        // The fill height comes from the eitr panel, falling back to half the health bar height
        // when the panel has no height.
        float fillHeight = ((RectTransform)eitrPanel).rect.height;
        if (fillHeight <= 0f)
            fillHeight = height * 0.5f;
        rect.anchorMin = healthRoot.anchorMin;
        rect.anchorMax = healthRoot.anchorMax;
        rect.pivot = healthRoot.pivot;
        rect.localRotation = healthRoot.localRotation;
        rect.localScale = healthRoot.localScale;
        rect.sizeDelta = new Vector2(width, fillHeight);
        // Offset outward along the health bar's own rotation.
        Vector2 outward = -(Vector2)(healthRoot.localRotation * Vector3.up);
        // Distance between the centres of the two bars. Example: health height 20 and fill height
        // 10 give 10 + 8 + 5 = 23, leaving an 8-unit gap between their edges.
        float clearance = height * 0.5f + 8f + fillHeight * 0.5f;
        rect.anchoredPosition = healthRoot.anchoredPosition + outward * clearance;

        // PrepareBubbleFill appends notches for each bar, so the list is cleared before a rebuild.
        _bubbleNotches.Clear();
        foreach (GuiBar bar in root.GetComponentsInChildren<GuiBar>(true))
        {
            // A bar whose name contains "slow" becomes the trail, and any other becomes the fast
            // fill. With several matches, the last one found wins.
            if (bar.name.ToLowerInvariant().Contains("slow"))
                _hudBubbleSlow = bar;
            else
                _hudBubbleFast = bar;
            PrepareBubbleFill(bar);
        }

        // −1 forces the OnHealthBarSize call below to apply the width even if it equals a previous
        // length.
        _hudBubbleLength = -1f;
        _hudBubble = rect;
        OnHealthBarSize(width);

        _hudBubbleFrame = Child(rect, "darken");
        Capture(_hudBubbleFrame, out _hudBubbleFrameOriginal);

        // The CanvasGroup carries the fade, and it neither takes input nor blocks raycasts.
        _hudBubbleGroup = root.AddComponent<CanvasGroup>();
        _hudBubbleGroup.alpha = 0f;
        _hudBubbleGroup.interactable = false;
        _hudBubbleGroup.blocksRaycasts = false;
        _hudBubble = rect;
        _hudBubbleAlpha = 0f;
        root.SetActive(false);

        _gpRoot = hud.m_gpRoot;
        _gpBase = _gpRoot != null ? _gpRoot.anchoredPosition : Vector2.zero;
        // Example: fill height 10 moves the guardian power root 18 units right while the bubble is
        // shown.
        _gpShift = 8f + fillHeight;
        _hudBubbleTotal = 0f;
        _hudBubbleDamage = 0f;
    }

    // Called when the player health bar changes size.
    internal void OnHealthBarSize(float size)
    {
        // Ignores non-positive sizes and repeats of the last applied length, so the refit runs
        // only on real changes.
        if (_hudBubble == null || size <= 0f || size == _hudBubbleLength)
            return;
        _hudBubbleLength = size;
        _hudBubble.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size);
        FitBubbleFill(_hudBubbleFast);
        FitBubbleFill(_hudBubbleSlow);
    }

    // Gives the bar's fill its own sprite clone, masks the fill and adds one notch
    // per quarter mark.
    private void PrepareBubbleFill(GuiBar bar)
    {
        // Works only on a fill Image with a sprite and texture; anything else keeps its original
        // look and gets no notches.
        Image fill = bar != null && bar.m_bar != null ? bar.m_bar.GetComponent<Image>() : null;
        if (fill == null || fill.sprite == null || fill.sprite.texture == null)
            return;

        Sprite source = fill.sprite;
        Rect full = source.textureRect;
        // At least 4 pixels are needed so the 2-pixel trim still leaves a usable sprite.
        if (full.width < 4f)
            return;
        // Inset each end by one pixel.
        Sprite clone = Sprite.Create(source.texture,
            new Rect(full.x + 1f, full.y, full.width - 2f, full.height),
            new Vector2(0.5f, 0.5f), source.pixelsPerUnit, 0u, SpriteMeshType.FullRect);
        // HideAndDontSave keeps the runtime sprite out of scene saving and out of unused-asset
        // unloading.
        clone.hideFlags = HideFlags.HideAndDontSave;
        fill.sprite = clone;

        // A thin slice of the fill's left edge, drawn by the notches.
        Texture texture = source.texture;
        // A near-zero-width strip half a pixel inside the sprite's left edge, so each notch shows
        // the fill's edge column stretched.
        Rect uv = new Rect((full.x + 0.5f) / texture.width, full.y / texture.height, 0.0001f,
            full.height / texture.height);
        // Clip the notches to the fill.
        if (bar.m_bar.GetComponent<Mask>() == null)
            bar.m_bar.gameObject.AddComponent<Mask>().showMaskGraphic = true;
        // Notch width follows the bar height relative to the sprite.
        float scale = bar.m_bar.rect.height > 0f ? bar.m_bar.rect.height / full.height : 1f;
        // One notch per entry of BubbleQuarters. Each is anchored to the fill's left edge at full
        // height, and its x position is set later by FitBubbleFill.
        for (int i = 0; i < BubbleQuarters.Length; i++)
        {
            GameObject notch = new GameObject("HealthBubbleNotch",
                typeof(RectTransform), typeof(RawImage));
            RectTransform mask = (RectTransform)notch.transform;
            mask.SetParent(bar.m_bar, false);
            mask.anchorMin = new Vector2(0f, 0f);
            mask.anchorMax = new Vector2(0f, 1f);
            mask.pivot = new Vector2(0.5f, 0.5f);
            mask.sizeDelta = new Vector2(scale * 2f, 0f);

            RawImage image = notch.GetComponent<RawImage>();
            image.texture = texture;
            image.uvRect = uv;
            // Matching material and colour makes the notches look cut from the fill itself.
            image.material = fill.material;
            image.color = fill.color;
            image.raycastTarget = false;
            // Notches from both bars share one list, in the order the bars were prepared.
            _bubbleNotches.Add(mask);
        }
    }

    // Sizes the bar and its fill to the bubble length and places the notches.
    private void FitBubbleFill(GuiBar bar)
    {
        if (bar == null || bar.m_bar == null || _hudBubbleLength <= 0f)
            return;
        // The fill width is the bubble length times the bar's smoothed value. For example, 200 ×
        // 0.5 gives 100.
        bar.SetWidth(_hudBubbleLength);
        bar.m_bar.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
            _hudBubbleLength * bar.GetSmoothValue());
        for (int i = 0; i < _bubbleNotches.Count; i++)
        {
            RectTransform notch = _bubbleNotches[i];
            // The shared list holds both bars' notches, so only those parented to this bar's fill
            // are moved.
            if (notch == null || notch.parent != bar.m_bar)
                continue;
            // Each notch sits at its quarter mark.
            Vector2 position = new Vector2(_hudBubbleLength * BubbleQuarters[i % BubbleQuarters.Length], 0f);
            if (notch.anchoredPosition != position)
                notch.anchoredPosition = position;
        }
    }
    #endregion

    #region Bubble fade
    // The bubble is always built but invisible until a hit brings it into play;
    // it fades out again once the pop has cleared it.
    private void RefreshHudBubble()
    {
        if (_hudBubble == null)
            return;

        // Shown only while the setting is on and a positive total exists.
        bool active = BubbleHudOn && _hudBubbleTotal > 0f;
        if (active)
        {
            // Example: total 100 and damage 30 give 0.7, and damage above the total clamps to 0.
            float value = Mathf.Clamp01((_hudBubbleTotal - _hudBubbleDamage) / _hudBubbleTotal);
            if (!_hudBubble.gameObject.activeSelf)
                _hudBubble.gameObject.SetActive(true);
            // Refitting every refresh keeps the fill width in step with the bar's smoothed value.
            FitBubbleFill(_hudBubbleFast);
            FitBubbleFill(_hudBubbleSlow);
            if (_hudBubbleFast != null)
                _hudBubbleFast.SetValue(value);
            if (_hudBubbleSlow != null)
                _hudBubbleSlow.SetValue(value);
        }

        float target = active ? 1f : 0f;
        // The guardian power root moves aside as soon as the bubble shows. It moves back only
        // after the fade-out finishes, in FadeHudBubble.
        if (active)
            SetGpShifted(true);
        if (_hudBubbleAlpha == target)
            return;
        // Only one fade runs at a time. The new one continues from the current alpha rather than
        // restarting.
        if (_hudBubbleFade != null)
            StopCoroutine(_hudBubbleFade);
        _hudBubbleFade = StartCoroutine(FadeHudBubble(target));
    }

    private IEnumerator FadeHudBubble(float target)
    {
        while (_hudBubble != null && _hudBubbleAlpha != target)
        {
            // Unscaled time keeps the fade moving while the game is paused. A full 0→1 fade takes
            // HudBubbleFadeTime seconds.
            _hudBubbleAlpha = Mathf.MoveTowards(_hudBubbleAlpha, target, Time.unscaledDeltaTime / HudBubbleFadeTime);
            ApplyHudBubbleAlpha();
            yield return null;
        }
        // Deactivation waits until alpha reaches 0, so a fade toward 1 never hides the bubble.
        if (_hudBubble != null && target <= 0f)
        {
            _hudBubble.gameObject.SetActive(false);
            SetGpShifted(false);
        }
        _hudBubbleFade = null;
    }

    // The second hit before the lapse re-triggers the pop from the start.
    private void StartHudBubblePop()
    {
        // Stopping first also restores the frame, so a re-trigger starts from the resting colour.
        StopHudBubblePop();
        if (_hudBubble != null && BubbleHudOn)
            _hudBubblePop = StartCoroutine(HudBubblePop());
        else
        {
            // When the bubble cannot show, the totals are cleared at once instead of waiting for
            // the pop to end.
            _hudBubbleTotal = 0f;
            _hudBubbleDamage = 0f;
        }
    }

    private void StopHudBubblePop()
    {
        // Safe to call with no pop running; it still resets the frame if it was left tinted.
        if (_hudBubblePop != null)
            StopCoroutine(_hudBubblePop);
        _hudBubblePop = null;
        if (_hudBubbleFrame != null && _hudBubbleFrame.color != _hudBubbleFrameOriginal)
            _hudBubbleFrame.color = _hudBubbleFrameOriginal;
    }

    // The frame flashes white along the game's flash curve over the player stagger
    // duration; after one second the frame is restored and the bubble cleared.
    private IEnumerator HudBubblePop()
    {
        // The pop follows scaled game time, unlike the fade, so it stalls while time is stopped.
        float start = Time.time;
        float duration = GetPlayerStaggerFlashDuration();
        // The pop always lasts one second, whatever the flash duration. With a 0.5 s duration,
        // progress passes 1 halfway through, and the frame's colour then follows VanillaFlash
        // beyond 1.
        while (Time.time - start < 1f)
        {
            float elapsed = duration > 0f ? (Time.time - start) / duration : 1f;
            if (_hudBubbleFrame != null)
            {
                Color c = Color.Lerp(_hudBubbleFrameOriginal, Color.white, VanillaFlash(elapsed));
                if (_hudBubbleFrame.color != c)
                    _hudBubbleFrame.color = c;
            }
            yield return null;
        }
        if (_hudBubbleFrame != null)
            _hudBubbleFrame.color = _hudBubbleFrameOriginal;
        _hudBubblePop = null;
        // Clearing both totals before refreshing makes the bubble inactive, which starts the
        // fade-out.
        _hudBubbleTotal = 0f;
        _hudBubbleDamage = 0f;
        RefreshHudBubble();
    }

    // Smoothstep easing of the bubble's alpha.
    private void ApplyHudBubbleAlpha()
    {
        // Example: alpha 0.5 stays 0.5, and 0.25 becomes 0.0625 × 2.5 = 0.15625.
        float eased = _hudBubbleAlpha * _hudBubbleAlpha * (3f - 2f * _hudBubbleAlpha);
        if (_hudBubbleGroup != null)
            _hudBubbleGroup.alpha = eased;
    }

    // Shifts the guardian power icon aside while the bubble is shown.
    private void SetGpShifted(bool shifted)
    {
        if (_gpRoot == null)
            return;
        // Positions are always taken from the captured base, so repeated calls never add shifts
        // together.
        Vector2 position = _gpBase + (shifted ? Vector2.right * _gpShift : Vector2.zero);
        if (_gpRoot.anchoredPosition != position)
            _gpRoot.anchoredPosition = position;
    }
    #endregion

    #region Bubble bar colors
    /// <summary>
    /// Binds the resistance colour and, per damage kind, an icon shape (default: the shape at the
    /// same index) and a weakness colour. Every change funnels into RefreshIconLook, which is also
    /// called once here to fill the caches.
    /// </summary>
    private void BindColorSections()
    {
        _order = 1000;
        _resistColor = Bind(SecIconColors, "Resistance color", ResistTint,
            "Color of every resistance icon.");
        _resistColor.SettingChanged += (s, e) => RefreshIconLook();

        for (int i = 0; i < DamageKinds; i++)
        {
            _iconShape[i] = Bind(SecIconColors, DamageNames[i] + " icon", (IconShape)i,
                "Shape of the " + DamageNames[i].ToLowerInvariant() + " icon.");
            _iconColor[i] = Bind(SecIconColors, DamageNames[i] + " color", DamageTint[i],
                "Color of the " + DamageNames[i].ToLowerInvariant() + " icon when the creature is weak to it.");
            _iconShape[i].SettingChanged += (s, e) => RefreshIconLook();
            _iconColor[i].SettingChanged += (s, e) => RefreshIconLook();
        }

        RefreshIconLook();
    }

    private void RefreshIconLook()
    {
        for (int i = 0; i < DamageKinds; i++)
        {
            // An unbound or out-of-range shape falls back to the kind's own index. For example, a
            // shape value of 9 with five kinds maps back to i.
            int shape = _iconShape[i] != null ? (int)_iconShape[i].Value : i;
            _shapeOf[i] = shape >= 0 && shape < DamageKinds ? shape : i;
            _tintOf[i] = _iconColor[i] != null ? _iconColor[i].Value : DamageTint[i];
        }
        _resistTint = _resistColor != null ? _resistColor.Value : ResistTint;
        // Immune icons use 55% of the resistance RGB with the same alpha. For example, (1, 0.8,
        // 0.4) becomes (0.55, 0.44, 0.22).
        _immuneTint = new Color(_resistTint.r * 0.55f, _resistTint.g * 0.55f, _resistTint.b * 0.55f, _resistTint.a);
        MarkAllWeaknessDirty();
    }

    /// <summary>
    /// Requires BindColorSections to have run, since it writes the bound entries directly. Each
    /// changed value fires that entry's SettingChanged handler, which reruns RefreshIconLook.
    /// </summary>
    private void ResetIconLook()
    {
        for (int i = 0; i < DamageKinds; i++)
        {
            _iconShape[i].Value = (IconShape)i;
            _iconColor[i].Value = DamageTint[i];
        }
        _resistColor.Value = ResistTint;
    }
    #endregion

    #region Native palettes
    /// <summary>
    /// Finds a direct child by name and returns its Image. A null parent or missing child gives
    /// null.
    /// </summary>
    private static Image Child(RectTransform parent, string name)
    {
        Transform child = parent != null ? parent.Find(name) : null;
        return child != null ? child.GetComponent<Image>() : null;
    }

    /// <summary>
    /// Without an image the stored colour is default, transparent black, which the blend code never
    /// uses because it skips null frames.
    /// </summary>
    private static void Capture(Image image, out Color original)
    {
        original = image != null ? image.color : default;
    }

    /// <summary>
    /// Records the health and stagger frames and their resting colours for this state, replacing
    /// any earlier entry.
    /// </summary>
    private void CaptureNativePalette(EnemyUiState state)
    {
        if (state == null)
            return;
        NativePalette palette = new NativePalette();
        palette.HealthFrame = Child(state.HealthRect, "darken");
        palette.StaggerFrame = Child(state.StaggerRect, "darken");
        Capture(palette.HealthFrame, out palette.HealthFrameOriginal);
        Capture(palette.StaggerFrame, out palette.StaggerFrameOriginal);
        _nativePalettes[state] = palette;
    }

    /// <summary>
    /// States with no recorded palette get no frame flash.
    /// </summary>
    private void ApplyFrameFlash(EnemyUiState state)
    {
        NativePalette palette;
        if (!_nativePalettes.TryGetValue(state, out palette))
            return;
        BlendFrame(palette.HealthFrame, palette.HealthFrameOriginal, state.CritFlashAlpha, ref state.CritFlashShown);
        BlendFrame(palette.StaggerFrame, palette.StaggerFrameOriginal, state.StaggerFlashAlpha, ref state.StaggerFlashShown);
    }

    // A frame still mid-fade is written once more after its flash ends, which puts
    // back its resting color.
    private static void BlendFrame(Image frame, Color rest, float alpha, ref float shown)
    {
        // Skips when the frame is neither flashing now nor shown last time. Example: alpha 0.6
        // followed by 0 writes the resting colour once and sets shown to 0, so later calls return
        // early.
        if (frame == null || (alpha <= 0f && shown <= 0f))
            return;
        Color color = alpha > 0f ? Color.Lerp(rest, Color.white, alpha) : rest;
        if (frame.color != color)
            frame.color = color;
        shown = alpha;
    }

    private void ForgetNativePalette(EnemyUiState state)
    {
        if (state != null)
            _nativePalettes.Remove(state);
    }

    /// <summary>
    /// The transparent-background setting replaces the bar's own background colour.
    /// </summary>
    private Color BarBackground(Color original)
    {
        if (!_transparentBackground.Value)
            return original;
        return TransparentBackground;
    }
    #endregion

    #region Layout migration
    /// <summary>
    /// Moves one orphaned config value to a new section and key. The source is removed in every
    /// case, but an existing orphan at the target is kept, not overwritten.
    /// </summary>
    private void MoveKey(string fromSection, string fromKey, string toSection, string toKey)
    {
        Dictionary<ConfigDefinition, string> orphans = Orphans();
        if (orphans == null)
            return;
        var source = new ConfigDefinition(fromSection, fromKey);
        if (!orphans.TryGetValue(source, out string value))
            return;
        orphans.Remove(source);
        var target = new ConfigDefinition(toSection, toKey);
        if (!orphans.ContainsKey(target))
            orphans[target] = value;
    }

    /// <summary>
    /// Drops retired sections and renames others, then walks Moves. Each array starts with the
    /// destination section and key, followed by source pairs tried from last to first. Because
    /// MoveKey never overwrites, the last-listed source found wins. For example, {to, key, a, x, b,
    /// y} tries b/y before a/x.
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
        MoveSection("14 - Bubble Bar", O12);

        foreach (string[] pair in Moves)
        {
            for (int i = pair.Length - 2; i >= 2; i -= 2)
                MoveKey(pair[i], pair[i + 1], pair[0], pair[1]);
        }
        MoveSection(K9, SecPredict);
        MoveSection(L10, SecPredict);
        MoveSection(O11, SecPredict);
        MoveSection(K10, SecIconColors);
        MoveSection(L6, SecIconColors);
        MoveSection(O8, SecIconColors);
        MoveSection(K13, SecDebug);
        MoveSection(O10, SecDebug);
    }
    #endregion
}

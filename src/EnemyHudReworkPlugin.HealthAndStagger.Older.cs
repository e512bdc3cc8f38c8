/*
 * Draws the per-character health number, resizes the health bar for the doubled-bar layout, and
 * runs a stagger bar copied from the health bar, with a flash when stagger fills or starts. Every
 * method works on one EnemyUiState, which caches the last drawn values, the `_layoutVersion` it
 * laid out against, and original sizes and positions, so repeated calls are skipped or re-applied
 * from those originals rather than stacking. CreateStaggerBar must run before UpdateStaggerBar can
 * show anything. On multiplayer the owning client writes stagger into the character's ZDO under
 * StaggerZdoKey through SyncOwnedStagger, and other clients read it back in
 * GetDisplayStaggerPercentage. UpdateDebugHuds builds and refreshes a HUD for the local player by
 * placing it, scaling the bar, then updating the number.
 */
#nullable disable
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EnemyHudRework;

public sealed partial class EnemyHudReworkPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Works out the numbers that would be shown, compares them with the cached ones, and only
    /// rewrites text and layout when something changed. Example: health 37.2 of 100 gives "38/100"
    /// in "Current HP/Max HP" mode, "38" in plain mode, and "37%" in "Percentage" mode.
    /// </summary>
    private void UpdateHealthValue(EnemyUiState state)
    {
        // Any missing text component means nothing can be drawn, so the state is left untouched.
        if (state == null || state.HealthValueObject == null || state.HealthValueText == null || state.HealthValueRect == null)
        {
            return;
        }
        // Debug states may lack a character and still draw; every other state needs one.
        if (!state.IsDebug && state.Character == null)
        {
            return;
        }

        var mode = GetHealthDisplayMode(state);

        // The number is hidden in three cases. The first is a player HUD while the double player
        // bar setting is off. The second is an enemy under dynamic HP that was not looked at
        // within the delay. The third is another player's HUD under player dynamic HP that was not
        // aimed at recently. Debug states are exempt from both dynamic rules.
        var hide = (state.Kind is HudKind.Player && !_doublePlayerHealthBar.Value) ||
                   (state.Kind is HudKind.Enemy && _dynamicHp.Value && !state.IsDebug && !LookedAtRecently(state.Character, _dynamicHpDelay.Value)) ||
                   (state.Kind is HudKind.Player && _playerDynamicHp.Value && !state.IsDebug && state.Character != Player.m_localPlayer && !AimedAtRecently(state));

        var hasCharacter = state.Character != null;
        // Health is clamped at 0 and max at 1 or more, so the division below never divides by
        // zero. With no character the result is 0 of 1.
        var health = hasCharacter ? Mathf.Max(0f, state.Character.GetHealth()) : 0f;
        var max = hasCharacter ? Mathf.Max(1f, state.Character.GetMaxHealth()) : 1f;
        int integerHealth;
        int integerMax;
        // A negative integerMax marks the mode: -1 hidden, -2 percentage, -3 current only. Because
        // of this, switching modes at unchanged health still misses the cache and redraws.
        if (mode == "None" || hide)
        {
            integerHealth = -1;
            integerMax = -1;
        }
        else if (mode == "Percentage")
        {
            integerHealth = Mathf.Clamp(Mathf.RoundToInt(health / max * 100f), 0, 100);
            integerMax = -2;
        }
        else
        {
            // Rounding up means a character with 0.3 HP shows 1, not 0.
            integerHealth = Mathf.CeilToInt(health);
            integerMax = mode == "Current HP/Max HP" ? Mathf.CeilToInt(max) : -3;
        }

        var name = state.NameText != null ? state.NameText.text : null;
        // The cache also covers layout version, bubble lift and the name. The name is compared by
        // string instance, so a newly assigned string with the same text still forces a redraw.
        if (state.HpDrawn && integerHealth == state.HpA && integerMax == state.HpB
            && state.HpLayout == _layoutVersion && state.HpLift == state.BubbleLift && ReferenceEquals(name, state.HpName))
        {
            return;
        }
        // The cache is written before drawing, so the next call with identical inputs returns at
        // the check above.
        state.HpDrawn = true;
        state.HpA = integerHealth;
        state.HpB = integerMax;
        state.HpLayout = _layoutVersion;
        state.HpLift = state.BubbleLift;
        state.HpName = name;

        // The side-by-side layout pushed the name left, so hiding the number puts the name back at
        // its base position.
        if (mode == "None" || hide)
        {
            state.HealthValueObject.SetActive(false);
            if (state.NameRect != null)
            {
                state.NameRect.anchoredPosition = NameBase(state);
            }
            return;
        }

        // These use the same clamping as the cached values, so the text always matches HpA and
        // HpB.
        var currentHealth = state.Character != null ? Mathf.Max(0f, state.Character.GetHealth()) : 0f;
        var maximumHealth = state.Character != null ? Mathf.Max(1f, state.Character.GetMaxHealth()) : 1f;
        if (mode == "Percentage")
        {
            state.HealthValueText.text = Mathf.Clamp(Mathf.RoundToInt(currentHealth / maximumHealth * 100f), 0, 100) + "%";
        }
        else
        {
            var cur = Mathf.CeilToInt(currentHealth);
            var maxValue = Mathf.CeilToInt(maximumHealth);
            state.HealthValueText.text = mode == "Current HP/Max HP" ? cur + "/" + maxValue : cur.ToString();
        }

        state.HealthValueObject.SetActive(true);
        state.HealthValueText.color = Color.white;
        // Boss HUDs put the number under the bar instead, so the name and value layout below is
        // skipped.
        if (state.Kind == HudKind.Boss && state.HealthRect != null)
        {
            UpdateBossHealthValueLayout(state, Mathf.Clamp01(currentHealth / maximumHealth));
            return;
        }
        if (IsDoubleHealthBar(state) && state.HealthRect != null)
        {
            // Doubled bar: the value is centred on the health bar itself.
            if (state.NameRect != null)
            {
                state.NameRect.anchoredPosition = NameBase(state);
            }
            // Copying anchors, pivot, position and size makes the value rect cover the bar
            // exactly, so centred text is centred on the bar.
            state.HealthValueRect.anchorMin = state.HealthRect.anchorMin;
            state.HealthValueRect.anchorMax = state.HealthRect.anchorMax;
            state.HealthValueRect.pivot = state.HealthRect.pivot;
            state.HealthValueRect.anchoredPosition = state.HealthRect.anchoredPosition;
            state.HealthValueRect.sizeDelta = state.HealthRect.sizeDelta;
            state.HealthValueRect.localScale = Vector3.one;
            // The font size comes from the captured base size, times 0.648 here or 0.738
            // elsewhere, times the user's HP font scale.
            state.HealthValueText.fontSize = state.HealthValueBaseFontSize * 0.648f * _hpFontScale.Value;
            ReportFontIfAdjusted(state.HealthValueText);
            state.HealthValueText.alignment = TextAlignmentOptions.Center;
        }
        else if (state.NameRect != null) // anything else: own 0.738x area, name -/+ halved label width + 5
        {
            // The value rect takes the name's anchors and size so both start from the same base
            // point.
            state.HealthValueRect.anchorMin = state.NameRect.anchorMin;
            state.HealthValueRect.anchorMax = state.NameRect.anchorMax;
            state.HealthValueRect.pivot = state.NameRect.pivot;
            state.HealthValueRect.sizeDelta = state.NameRect.sizeDelta;
            state.HealthValueRect.localScale = Vector3.one;
            state.HealthValueText.fontSize = state.HealthValueBaseFontSize * 0.738f * _hpFontScale.Value;
            ReportFontIfAdjusted(state.HealthValueText);
            state.HealthValueText.alignment = TextAlignmentOptions.Center;
            const float gap = 5f;
            var nameWidth = state.NameText != null ? state.NameText.preferredWidth : 0f;
            var valueWidth = state.HealthValueText.preferredWidth;
            // Name and value are both centred, so each moves by half of the other's width plus the
            // gap. Example: name 100 wide, value 40, gap 5. The name moves 22.5 left and the value
            // 52.5 right, so the name's right edge sits at +27.5 and the value's left edge at
            // +32.5, exactly 5 apart.
            state.NameRect.anchoredPosition = NameBase(state) + Vector2.left * ((valueWidth + gap) * 0.5f);
            state.HealthValueRect.anchoredPosition = NameBase(state) + Vector2.right * ((nameWidth + gap) * 0.5f);
        }
    }

    /// <summary>
    /// Sizes the value rect to its text, at least 80 wide with 12 padding, and places it under the
    /// bar. It is centred, or right-aligned to the end of the fill in Tracked mode. Example: text
    /// 50 wide gives width 80; text 90 wide gives 102.
    /// </summary>
    private void UpdateBossHealthValueLayout(EnemyUiState state, float healthPercentage)
    {
        if (state == null || state.HealthRect == null || state.HealthValueRect == null || state.HealthValueText == null)
        {
            return;
        }

        if (state.NameRect != null)
        {
            state.NameRect.anchoredPosition = NameBase(state);
        }
        state.HealthValueRect.localScale = Vector3.one;
        state.HealthValueText.fontSize = state.HealthValueBaseFontSize * 0.738f * _hpFontScale.Value;
        ReportFontIfAdjusted(state.HealthValueText);
        const float MinimumWidth = 80f;
        const float Padding = 12f;
        var width = Mathf.Max(MinimumWidth, state.HealthValueText.preferredWidth + Padding);
        var height = Mathf.Max(state.HealthValueText.preferredHeight, state.HealthValueText.fontSize * 1.2f);
        state.HealthValueRect.sizeDelta = new Vector2(width, height);

        // This rect is in the health bar's local space, and all x and y values below use that
        // space.
        var healthRect = state.HealthRect.rect;
        // Tracked: the value's right edge follows the end of the fill, but keeps room for the text
        // from the bar's left rim. Otherwise it is centred on the bar.
        var tracked = _bossHealthTextPosition.Value == BossHealthTextPosition.Tracked;
        var localX = healthRect.center.x;
        if (tracked)
        {
            if (state.HealthFastFill != null)
            {
                // The fill's right edge goes through world space into the bar's local space, so
                // the result holds however the fill is parented or scaled.
                var fillRect = state.HealthFastFill.rect;
                var fillEnd = state.HealthFastFill.TransformPoint(new Vector3(fillRect.xMax, fillRect.center.y, 0f));
                localX = state.HealthRect.InverseTransformPoint(fillEnd).x;
            }
            else
            {
                // Without a fill, the edge is interpolated across the bar. Example: xMin -100,
                // xMax 100 and 25% health give -50.
                localX = Mathf.Lerp(healthRect.xMin, healthRect.xMax, Mathf.Clamp01(healthPercentage));
            }
            // The pivot is the right edge, so this floor keeps the text's left end from passing
            // the bar's left rim at low health. The text width is first converted into the bar's
            // units.
            localX = Mathf.Max(localX, healthRect.xMin + TextWidthIn(state.HealthValueText, state.HealthValueRect, state.HealthRect));
        }
        // The number sits just below the bar.
        var localY = healthRect.yMin - height * 0.55f - 2f;
        state.HealthValueRect.pivot = tracked ? new Vector2(1f, 0.5f) : new Vector2(0.5f, 0.5f);
        state.HealthValueText.alignment = tracked ? TextAlignmentOptions.Right : TextAlignmentOptions.Center;
        // The position is set in world space from the bar's local point, so it does not depend on
        // what the value rect is parented to.
        var worldPosition = state.HealthRect.TransformPoint(new Vector3(localX, localY, 0f));
        state.HealthValueRect.position = worldPosition;
    }

    // Text width expressed in the coordinates of `space` (the rect its text overlaps).
    private static float TextWidthIn(TMP_Text text, RectTransform textRect, RectTransform space)
    {
        // Multiplying by the text's scale and dividing by the target's scale converts the width.
        // The 0.0001 floor avoids dividing by zero. Example: width 60, text scale 2, target scale
        // 0.5 give 240.
        return text.preferredWidth * Mathf.Abs(textRect.lossyScale.x) / Mathf.Max(0.0001f, Mathf.Abs(space.lossyScale.x));
    }

    // The bar's fill GuiBar child and the original height of its rect.
    private static void CaptureHealthFill(Transform healthRoot, string childName, out RectTransform fill, out float originalHeight)
    {
        // The outputs are reset first so every early return yields null and 0, which SetFillHeight
        // then skips.
        fill = null;
        originalHeight = 0f;
        if (healthRoot == null)
        {
            return;
        }
        var child = healthRoot.Find(childName);
        var bar = child != null ? child.GetComponent<GuiBar>() : null;
        if (bar == null || bar.m_bar == null)
        {
            return;
        }
        fill = bar.m_bar;
        // This is the height before any doubling and serves as the fixed base for later
        // multipliers.
        originalHeight = fill.rect.height;
    }

    // Height of one health-bar row only.
    private float GetHealthFillBaseHeight(EnemyUiState state)
    {
        if (state == null)
        {
            return 0f;
        }
        // The fast, slow and friendly fills are tried in that order, and the first captured height
        // above zero wins.
        if (state.HealthFastOriginalHeight > 0f)
        {
            return state.HealthFastOriginalHeight;
        }
        if (state.HealthSlowOriginalHeight > 0f)
        {
            return state.HealthSlowOriginalHeight;
        }
        if (state.HealthFriendlyOriginalHeight > 0f)
        {
            return state.HealthFriendlyOriginalHeight;
        }
        // With no captured fill, half of the bar's original height is taken as one row.
        return Mathf.Max(0f, state.HealthOriginalHeight * 0.5f);
    }

    private static void SetFillHeight(RectTransform fill, float originalHeight, float multiplier)
    {
        if (fill == null || originalHeight <= 0f)
        {
            return;
        }
        // The size is always the original times the multiplier, never the current size, so
        // repeated calls do not compound.
        fill.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, originalHeight * multiplier);
    }

    // A doubled bar gets twice the fill height and one extra row of height.
    private void ApplyHealthBarScale(EnemyUiState state)
    {
        if (state == null || state.HealthRect == null)
        {
            return;
        }
        var doubled = IsDoubleHealthBar(state);
        var multiplier = doubled ? 2f : 1f;
        // Exactly one row's height.
        var healthRowBaseHeight = doubled ? GetHealthFillBaseHeight(state) : 0f;
        var healthHeight = state.HealthOriginalHeight;
        // The bar is re-applied when the layout version changed or something else changed its
        // height since the last run.
        if (state.ScaleLayout == _layoutVersion && state.HealthRect.sizeDelta.y == state.ScaleHeight)
        {
            return;
        }
        // Scale is reset to the original so only the height expresses doubling.
        state.HealthRect.localScale = state.HealthOriginalScale;
        // Example: original height 20 with a row of 10 gives a doubled bar of 30, or 20 when not
        // doubled.
        state.HealthRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, healthHeight + healthRowBaseHeight);

        SetFillHeight(state.HealthFastFill, state.HealthFastOriginalHeight, multiplier);
        SetFillHeight(state.HealthSlowFill, state.HealthSlowOriginalHeight, multiplier);
        SetFillHeight(state.HealthFriendlyFill, state.HealthFriendlyOriginalHeight, multiplier);

        var extraHeight = GetExtraHealthHeight(state);
        // The bar shifts down by half the added height, for example 5 for a 10-unit row.
        state.HealthRect.anchoredPosition = state.HealthOriginalPosition + Vector2.down * (extraHeight * 0.5f);
        state.ScaleLayout = _layoutVersion;
        // The height actually applied is stored for the check above.
        state.ScaleHeight = state.HealthRect.sizeDelta.y;
    }

    private float GetExtraHealthHeight(EnemyUiState state)
    {
        if (state == null || state.HealthRect == null || !IsDoubleHealthBar(state))
        {
            return 0f;
        }
        // One row's height times the original vertical scale, made positive. It is 0 when the bar
        // is not doubled.
        return Mathf.Abs(GetHealthFillBaseHeight(state) * 1f * state.HealthOriginalScale.y);
    }

    // Copy of the health bar used as the stagger bar; hidden until stagger is shown.
    private void CreateStaggerBar(EnemyUiState state)
    {
        if (state == null || state.Gui == null || state.HealthRect == null)
        {
            return;
        }

        // The clone shares the health bar's parent and keeps its local layout, since world
        // position is not preserved.
        var clonedObject = Instantiate(state.HealthRect.gameObject, state.HealthRect.parent, false);
        clonedObject.name = "Stagger";
        state.StaggerRoot = clonedObject;
        state.StaggerRect = clonedObject.transform as RectTransform;
        if (state.StaggerRect != null)
        {
            state.StaggerRect.localScale = state.HealthOriginalScale;
        }

        // Each child is looked up by name, and any that is missing is simply not configured.
        var fastTransform = clonedObject.transform.Find("health_fast");
        var slowTransform = clonedObject.transform.Find("health_slow");
        var friendlyTransform = clonedObject.transform.Find("health_fast_friendly");

        if (friendlyTransform != null)
        {
            friendlyTransform.gameObject.SetActive(false);
        }
        if (fastTransform != null)
        {
            state.StaggerFast = fastTransform.GetComponent<GuiBar>();
            if (state.StaggerFast != null)
            {
                // The fast fill becomes the stagger fill, recoloured orange and starting empty.
                state.StaggerFast.SetColor(new Color32(231, 93, 22, 255));
                // Behaviour of the localplayer's hud's staggerbar
                CopyPlayerStaggerBarBehavior(state.StaggerFast);
                state.StaggerFast.SetValue(0f);
            }
        }

        if (slowTransform != null)
        {
            // The slow fill is hidden but kept, so the graphic loop below can skip its children.
            state.StaggerBackground = slowTransform.GetComponent<GuiBar>();
            if (state.StaggerBackground != null)
            {
                state.StaggerBackground.gameObject.SetActive(false);
            }
        }

        // Inactive children are included. Every graphic outside the fast and slow bars is hidden
        // unless it is an Image, such as copied text.
        var graphics = clonedObject.GetComponentsInChildren<Graphic>(true);
        for (var i = 0; i < graphics.Length; i++)
        {
            var graphic = graphics[i];
            if (graphic == null)
            {
                continue;
            }
            if (state.StaggerFast != null && graphic.transform.IsChildOf(state.StaggerFast.transform))
            {
                continue;
            }
            if (state.StaggerBackground != null && graphic.transform.IsChildOf(state.StaggerBackground.transform))
            {
                continue;
            }
            // Images form the track and stay.
            if (graphic is Image)
            {
                continue;
            }
            graphic.gameObject.SetActive(false);
        }
        // The whole copy starts hidden until SetStaggerLayoutActive shows it.
        clonedObject.SetActive(false);
    }

    // Takes the smoothing of the player's own stagger bar; no smoothing when it is missing.
    private static void CopyPlayerStaggerBarBehavior(GuiBar target)
    {
        if (target == null)
        {
            return;
        }

        var playerStaggerBar = Hud.instance != null ? Hud.instance.m_staggerProgress : null;
        if (playerStaggerBar == null)
        {
            // Without the player's bar, smoothing and delay are turned off so the value changes at
            // once. The smooth speed is left as it was.
            target.m_smoothDrain = false;
            target.m_smoothFill = false;
            target.m_changeDelay = 0f;
            return;
        }
        target.m_smoothDrain = playerStaggerBar.m_smoothDrain;
        target.m_smoothFill = playerStaggerBar.m_smoothFill;
        target.m_smoothSpeed = playerStaggerBar.m_smoothSpeed;
        target.m_changeDelay = playerStaggerBar.m_changeDelay;
    }

    // The stagger bar sits below the health bar.
    private void ApplyStaggerPosition(EnemyUiState state)
    {
        if (state == null || state.StaggerRect == null)
        {
            return;
        }

        // The bar is placed below the original position by the configured offset plus any
        // doubled-bar height. Example: offset 8 with a 10 extra row gives 18 down.
        var targetPosition = state.HealthOriginalPosition + Vector2.down * (_staggerVerticalOffset.Value + GetExtraHealthHeight(state));
        // Writing only on a difference leaves the rect alone on frames where nothing moved.
        if (state.StaggerRect.anchoredPosition != targetPosition)
        {
            state.StaggerRect.anchoredPosition = targetPosition;
        }
    }

    /// <summary>
    /// Runs each frame to set the stagger fill, keep it visible for a short time after it empties,
    /// and start or cut the flash.
    /// </summary>
    private void UpdateStaggerBar(EnemyUiState state, bool isEnemy, float dt)
    {
        if (state == null || state.Character == null)
        {
            return;
        }

        // Player HUDs always qualify, enemy HUDs only when isEnemy, and any other kind never does.
        var showForEnemy = state.Kind == HudKind.Player || (state.Kind == HudKind.Enemy && isEnemy);
        if (!_staggerBarEnabled.Value || state.StaggerRoot == null || !showForEnemy)
        {
            SetStaggerLayoutActive(state, false);
            return;
        }

        // A character whose stagger damage factor is zero or below never shows the bar.
        if (state.Character.m_staggerDamageFactor <= 0f)
        {
            SetStaggerLayoutActive(state, false);
            return;
        }

        // HideTimer counts the seconds spent at zero, so the bar stays up for 1 s after emptying.
        var percentage = Mathf.Clamp01(GetDisplayStaggerPercentage(state.Character));
        if (percentage > 0f)
        {
            state.HideTimer = 0f;
        }
        else
        {
            state.HideTimer += dt;
        }

        var isStaggering = state.Character.IsStaggering();
        // While an enemy is staggering with recovery enabled, the bar shows full instead of its
        // percentage.
        var showRecovery = state.Kind is HudKind.Enemy && _staggerRecoveryEnabled != null && _staggerRecoveryEnabled.Value && isStaggering;
        var visible = percentage > 0f || state.HideTimer < 1f || showRecovery || state.PredictShowStagger;
        SetStaggerLayoutActive(state, visible);
        if (state.StaggerFast != null)
        {
            state.StaggerFast.SetValue(showRecovery ? 1f : percentage);
        }

        // A flash starts on the frame the bar crosses 0.999 from below while not staggering, or
        // when staggering begins. Example: 0.95 last frame and 1.0 now gives a flash.
        var flashStarted = percentage >= 0.999f && state.LastStaggerPercentage < 0.999f && !isStaggering && !state.WasStaggering;
        var staggerStarted = isStaggering && !state.WasStaggering;
        // A dead character gets no new flash, and a running one is ended by moving its end to now,
        // so UpdateFlash gives alpha 0.
        var isDead = state.Character.GetHealth() <= 0f;

        if ((flashStarted || staggerStarted) && !isDead)
        {
            StartFlash(state);
        }
        else if (isDead && state.FlashUntil > Time.time)
        {
            // Death while a flash is running.
            state.FlashUntil = Time.time;
        }
        UpdateFlash(state);

        // These are stored after the checks, so the edge tests always compare with the previous
        // frame.
        state.LastStaggerPercentage = percentage;
        state.WasStaggering = isStaggering;
    }

    // Shows or hides the stagger bar and moves the star and icon rows to match.
    private void SetStaggerLayoutActive(EnemyUiState state, bool active)
    {
        if (state == null)
        {
            return;
        }
        if (state.StaggerRoot != null && state.StaggerRoot.activeSelf != active)
        {
            state.StaggerRoot.SetActive(active);
        }

        // The star and icon rows shift by the star row height, minus the doubled height, minus the
        // stagger offset while the bar is active. Example: star row 10, no doubling and offset 6
        // give 4 active and 10 inactive.
        var offset = _starRowHeight.Value - GetExtraHealthHeight(state) - (active ? Mathf.Abs(_staggerVerticalOffset.Value) : 0f);
        // Nothing moves when the offset is unchanged. A NaN stored value never compares equal, so
        // the first call always applies.
        if (state.LastStarY == offset)
        {
            return;
        }
        state.LastStarY = offset;
        if (state.Weakness != null)
        {
            // The weakness display is flagged whenever the rows move.
            state.Weakness.Dirty = true;
        }
        if (state.HasLevel2 && state.Level2 != null)
        {
            // Each row is placed from its stored original, so repeated calls set rather than add.
            state.Level2.anchoredPosition = state.Level2Original + new Vector2(0f, offset);
        }
        if (state.HasLevel3 && state.Level3 != null)
        {
            state.Level3.anchoredPosition = state.Level3Original + new Vector2(0f, offset);
        }
        if (state.IconRow != null)
        {
            state.IconRow.anchoredPosition = state.IconRowOriginal + new Vector2(0f, offset);
        }
    }

    // Copies the player HUD's level_2 row as an icon row, placed relative to our health bar.
    private static void CreatePlayerIconRow(EnemyUiState state)
    {
        // This only runs when the HUD has no level 2 row of its own and has a bar and a GUI.
        if (state.Level2 != null || state.HealthRect == null || state.Gui == null)
        {
            return;
        }
        var enemyHud = EnemyHud.instance;
        if (enemyHud == null || enemyHud.m_baseHud == null)
        {
            return;
        }
        var source = enemyHud.m_baseHud.transform.Find("level_2") as RectTransform;
        var playerHealth = enemyHud.m_baseHud.transform.Find("Health") as RectTransform;
        if (source == null || playerHealth == null)
        {
            return;
        }

        var clonedObject = Instantiate(source.gameObject, state.Gui.transform, false);
        clonedObject.name = "WireIconRow";
        // Every graphic in the copy is disabled, so the row is invisible and its RectTransform is
        // what gets stored.
        var graphics = clonedObject.GetComponentsInChildren<Graphic>(true);
        for (var i = 0; i < graphics.Length; i++)
        {
            graphics[i].enabled = false;
        }
        clonedObject.SetActive(true);
        var row = (RectTransform)clonedObject.transform;
        // Positions are compared from the middle of each rect's anchors.
        var playerMiddle = FromMiddle(playerHealth, playerHealth.anchoredPosition);
        var ourMiddle = FromMiddle(state.HealthRect, state.HealthOriginalPosition);
        // The source row's offset from the player HUD's health bar is re-applied from our bar,
        // then turned back into the row's own anchor terms.
        row.anchoredPosition = FromMiddle(source, source.anchoredPosition) - playerMiddle + ourMiddle - FromMiddle(row, Vector2.zero);
        state.IconRow = row;
        state.IconRowOriginal = row.anchoredPosition;
        state.LastStarY = float.NaN; // first visibility update always applies offsets
    }

    private static Vector2 FromMiddle(RectTransform r, Vector2 anchored)
    {
        // Without a RectTransform parent the position is returned unchanged.
        var parent = r.parent as RectTransform;
        if (parent == null)
        {
            return anchored;
        }
        // The anchor midpoint's distance from the parent's centre, scaled by parent size, is
        // added. Example: anchors (0,1) in a 200 by 100 parent add (-100, 50).
        var anchorsMiddle = (r.anchorMin + r.anchorMax) * 0.5f - new Vector2(0.5f, 0.5f);
        return anchored + Vector2.Scale(anchorsMiddle, parent.rect.size);
    }

    private void StartFlash(EnemyUiState state)
    {
        if (state == null)
        {
            return;
        }
        // The flash window lasts as long as the player HUD's flash clip.
        var duration = GetPlayerStaggerFlashDuration();
        state.FlashStarted = Time.time;
        state.FlashUntil = Time.time + duration;
    }

    private static void UpdateFlash(EnemyUiState state)
    {
        if (state == null)
        {
            return;
        }
        // A zero window, as before any flash or after a death cut, gives alpha 0.
        var duration = state.FlashUntil - state.FlashStarted;
        if (duration <= 0f || Time.time >= state.FlashUntil)
        {
            SetFlashAlpha(state, 0f);
            return;
        }
        var progress = Mathf.Clamp01((Time.time - state.FlashStarted) / duration);
        SetFlashAlpha(state, VanillaFlash(progress));
    }

    // Eases from 1 down to 0 over t in [0, 1); 0 outside that range.
    internal static float VanillaFlash(float t)
    {
        if (t < 0f || t >= 1f)
        {
            return 0f;
        }
        // This is 2t³ - 3t² + 1. Example: t 0.25 gives 0.84375, and t 0.5 gives 0.5.
        return (2f * t - 3f) * t * t + 1f;
    }

    private static void SetFlashAlpha(EnemyUiState state, float alpha)
    {
        if (state == null)
        {
            return;
        }
        // The alpha is clamped to [0, 1] and only stored on the state.
        state.StaggerFlashAlpha = Mathf.Clamp01(alpha);
    }

    // Cached once the player HUD exists.
    private static float GetPlayerStaggerFlashDuration()
    {
        // _flashDuration is shared by every state.
        if (_flashDuration > 0f)
        {
            return _flashDuration;
        }
        var duration = ReadPlayerStaggerFlashDuration();
        // The value is cached only once Hud.instance exists, so a read made before then is
        // repeated on later calls.
        if (Hud.instance != null)
        {
            _flashDuration = duration;
        }
        return duration;
    }

    // Length of the "flash" clip on the player's stagger animator, or 0.3 s without one.
    private static float ReadPlayerStaggerFlashDuration()
    {
        var hud = Hud.instance;
        var animator = hud != null ? hud.m_staggerAnimator : null;
        if (animator != null && animator.runtimeAnimatorController != null)
        {
            var clips = animator.runtimeAnimatorController.animationClips;
            if (clips != null)
            {
                foreach (var clip in clips)
                {
                    // The first clip whose name contains "flash", in any case, and that runs
                    // longer than 0.01 s wins.
                    if (clip != null && clip.name.IndexOf("flash", StringComparison.OrdinalIgnoreCase) >= 0 && clip.length > 0.01f)
                    {
                        return clip.length;
                    }
                }
            }
        }
        return 0.3f;
    }

    private float GetDisplayStaggerPercentage(Character character)
    {
        if (character == null)
        {
            return 0f;
        }
        // Without sync, or on the owner, the local value is used. Other clients read the ZDO float
        // and fall back to the local value when the key is absent.
        if (!_syncStaggerForMultiplayer.Value)
        {
            return character.GetStaggerPercentage();
        }
        var view = CharacterView(character);
        if (view == null || !view.IsValid() || view.IsOwner())
        {
            return character.GetStaggerPercentage();
        }
        var zdo = view.GetZDO();
        if (zdo == null)
        {
            return character.GetStaggerPercentage();
        }
        return Mathf.Clamp01(zdo.GetFloat(StaggerZdoKey, character.GetStaggerPercentage()));
    }
    internal void SyncOwnedStagger(Character character)
    {
        // Nothing is written when sync is off or there are no peers.
        if (!_syncStaggerForMultiplayer.Value || character == null || ZNet.instance == null || ZNet.instance.GetPeers().Count == 0)
        {
            return;
        }
        var percentage = Mathf.Clamp01(character.GetStaggerPercentage());
        var characterId = ((UnityEngine.Object)character).GetInstanceID();
        var hasSyncState = _syncStates.TryGetValue(characterId, out var syncState);
        // At zero with nothing above zero last sent there is nothing to send, and any leftover
        // sync state is dropped.
        if (percentage <= 0.0001f && (!hasSyncState || syncState.LastSent <= 0.0001f))
        {
            if (hasSyncState)
            {
                _syncStates.Remove(characterId);
            }
            return;
        }
        var view = CharacterView(character);
        if (view == null || !view.IsValid() || !view.IsOwner())
        {
            return;
        }
        var zdo = view.GetZDO();
        if (zdo == null)
        {
            return;
        }

        if (!hasSyncState)
        {
            syncState = new StaggerSyncState();
            _syncStates[characterId] = syncState;
        }
        var time = Time.time;
        // Sends are throttled to one check per SyncInterval for each character.
        if (time < syncState.NextSendTime)
        {
            return;
        }
        var changed = Mathf.Abs(percentage - syncState.LastSent);
        // Reaching 0 or 1 always sends, even when the change is below SyncMinimumDelta, so other
        // clients see the bar empty and fill exactly.
        var reachedBoundary = percentage <= 0.0001f && syncState.LastSent > 0.0001f || percentage >= 0.9999f && syncState.LastSent < 0.9999f;
        if ((syncState.LastSent < 0f || changed >= Mathf.Max(0.0001f, SyncMinimumDelta)) || reachedBoundary)
        {
            zdo.Set(StaggerZdoKey, percentage);
            syncState.LastSent = percentage;
        }
        // The next check time advances even when nothing was written.
        syncState.NextSendTime = time + SyncInterval;
    }
    internal void UpdateDebugHuds(EnemyHud enemyHud)
    {
        if (enemyHud == null)
        {
            return;
        }
        var player = Player.m_localPlayer;
        // A crouching player gets no own HUD, and it is removed below.
        if (_debugSeeOwnHealthBar.Value && player != null && !player.IsCrouching())
        {
            if (EnemyHudShowHudMethod != null)
            {
                EnemyHudShowHudMethod.Invoke(enemyHud, new object[] { player, false });
            }
            // The HUD is set up, then placed, then the bar is scaled, then the number is updated.
            // Scaling first lets the number's layout read the final bar size.
            SetupHud(enemyHud, player, false);
            if (_states.TryGetValue(player, out var state) && state != null && state.Gui != null)
            {
                PlaceOwnNameplate(state, player);
                ApplyHealthBarScale(state);
                UpdateHealthValue(state);
            }
        }
        else
        {
            // Only a player-kind state is torn down, and its HUD, state and dictionary entry are
            // removed together.
            if (player != null && _states.TryGetValue(player, out var state) && state != null && state.Kind == HudKind.Player)
            {
                enemyHud.RemoveCharacterHud(player);
                DestroyState(state);
                _states.Remove(player);
            }
        }

        UpdateDebugBossHud(enemyHud);
    }
    private static void PlaceOwnNameplate(EnemyUiState state, Player player)
    {
        var camera = Utils.GetMainCamera();
        if (camera == null)
        {
            return;
        }
        // The nameplate sits 0.3 above the head point. A screen z of zero or below means the point
        // is behind the camera.
        var worldPoint = player.GetHeadPoint() + Vector3.up * 0.3f;
        var screenPoint = Utils.WorldToScreenPointScaled(camera, worldPoint);
        var visible = screenPoint.z > 0f;
        if (state.Gui.activeSelf != visible)
        {
            state.Gui.SetActive(visible); // hidden while behind the camera
        }
        if (!visible)
        {
            return;
        }
        state.Gui.transform.position = screenPoint;
        // Refresh the copied bars with the player's health.
        var percentage = player.GetHealthPercentage();
        var gui = state.Gui.transform;
        // The fast, slow and friendly bars are found by path, and any missing one is skipped.
        var fast = gui.Find("Health/health_fast");
        if (fast != null) { var bar = fast.GetComponent<GuiBar>(); if (bar != null) { bar.SetValue(percentage); } }
        var slow = gui.Find("Health/health_slow");
        if (slow != null) { var bar = slow.GetComponent<GuiBar>(); if (bar != null) { bar.SetValue(percentage); } }
        var friendly = gui.Find("Health/health_fast_friendly");
        if (friendly != null) { var bar = friendly.GetComponent<GuiBar>(); if (bar != null) { bar.SetValue(percentage); } }
    }
}

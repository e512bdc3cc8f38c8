/*
 * Builds and maintains each tag's health readout, health-bar sizing and stagger bar, and syncs
 * stagger progress over the network. CreateHealthValue and CreateStaggerBar clone existing UI
 * objects once and leave them hidden. The update and apply methods compare against values cached
 * on the EnemyUiState (HpValue, ScaleLayout, LastStarY) and against _layoutVersion, so repeated
 * calls skip UI writes when nothing changed. The stagger flash is kept as a
 * FlashStarted/FlashUntil window that UpdateFlash turns into StaggerFlashAlpha. For multiplayer,
 * owners write the stagger percentage into the character's ZDO under StaggerZdoKey with
 * throttling, and non-owners read it back in GetDisplayStaggerPercentage.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EnemyHudRework
{
    public sealed partial class EnemyHudReworkPlugin
    {
        /// <summary>
        /// Clones a text label beside the tag's name. The template is the base HUD's "Name" child
        /// when the game's EnemyHud and that child exist, otherwise the tag's own NameText. The
        /// clone starts empty and inactive; UpdateHealthValue fills it and shows it.
        /// </summary>
        private void CreateHealthValue(EnemyUiState state)
        {
            // The clone is parented to NameText's parent, so the method does nothing without one.
            if (state == null || state.NameText == null || state.NameText.transform.parent == null) return;

            TMP_Text labelSource = state.NameText;
            EnemyHud hud = EnemyHud.instance;
            if (hud != null && hud.m_baseHud != null)
            {
                Transform stockName = hud.m_baseHud.transform.Find("Name");
                TMP_Text stockText = stockName != null ? stockName.GetComponent<TMP_Text>() : null;
                if (stockText != null) labelSource = stockText;
            }

            // worldPositionStays is false, so the clone keeps the template's local layout values
            // under the new parent.
            GameObject valueObject = Instantiate(labelSource.gameObject, state.NameText.transform.parent, false);
            valueObject.name = "HealthValue";
            state.HealthValueObject = valueObject;
            state.HealthValueText = valueObject.GetComponent<TMP_Text>();
            state.HealthValueRect = valueObject.transform as RectTransform;
            if (state.HealthValueText != null)
            {
                state.HealthValueText.text = string.Empty;
                state.HealthValueText.color = Color.white;
                state.HealthValueText.alignment = TextAlignmentOptions.Center;
                state.HealthValueText.enableAutoSizing = false;
                state.HealthValueText.textWrappingMode = TextWrappingModes.NoWrap;
                state.HealthValueText.overflowMode = TextOverflowModes.Overflow;
                state.HealthValueText.raycastTarget = false;
                // The unscaled font size is stored once. Later layouts multiply this base rather
                // than the current size, so repeated layouts never compound the scaling.
                state.HealthValueBaseFontSize = state.HealthValueText.fontSize;
            }
            valueObject.SetActive(false);
        }

        /// <summary>Per-kind health display mode.</summary>
        private string GetHealthDisplayMode(EnemyUiState state)
        {
            if (state == null) return "Current HP/Max HP";
            // Any kind other than Boss or Player uses the enemy setting.
            switch (state.Kind)
            {
                case HudKind.Boss: return _bossHealthDisplayMode.Value;
                case HudKind.Player: return _playerHealthDisplayMode.Value;
                default: return _enemyHealthDisplayMode.Value;
            }
        }

        /// <summary>Boss HP stays single-bar by design.</summary>
        private bool IsDoubleHealthBar(EnemyUiState state)
        {
            if (state == null) return false;
            switch (state.Kind)
            {
                case HudKind.Boss: return false;
                case HudKind.Player: return _doublePlayerHealthBar.Value;
                default: return _doubleEnemyHealthBar.Value;
            }
        }

        /// <summary>
        /// Reduces what would be shown to an (a, b) pair: -1/-1 when hidden, percent/-2 for
        /// percentage, current/-3 for current only, and current/max otherwise. It rebuilds text and
        /// layout only when that pair, the layout version, the bubble lift or the name string
        /// differs from the cached copy.
        /// </summary>
        private void UpdateHealthValue(EnemyUiState state)
        {
            if (state == null || state.HealthValueObject == null || state.HealthValueText == null || state.HealthValueRect == null) return;
            // Debug tags may have no Character; they then render as health 0 of max 1.
            if (!state.IsDebug && state.Character == null) return;

            string mode = GetHealthDisplayMode(state);
            // The readout is hidden for Player tags without the double bar. With dynamic HP on, it
            // is also hidden for enemies not looked at within the configured delay and for remote
            // players not aimed at recently. Debug tags and the local player are exempt from these
            // timers.
            bool dynamicHidden = (state.Kind == HudKind.Player && !_doublePlayerHealthBar.Value)
                || (state.Kind == HudKind.Enemy && _dynamicHp.Value && !state.IsDebug && !LookedAtRecently(state.Character, _dynamicHpDelay.Value))
                || (state.Kind == HudKind.Player && _playerDynamicHp.Value && !state.IsDebug && state.Character != Player.m_localPlayer && !AimedAtRecently(state));
            float health = state.Character != null ? Mathf.Max(0f, state.Character.GetHealth()) : 0f;
            // Max is floored at 1, so the percentage division never divides by zero.
            float max = state.Character != null ? Mathf.Max(1f, state.Character.GetMaxHealth()) : 1f;
            int a, b;
            if (mode == "None" || dynamicHidden)
            {
                a = -1;
                b = -1;
            }
            else if (mode == "Percentage")
            {
                // Example: health 37.4 of max 120 gives 31.17, which rounds to 31.
                a = Mathf.Clamp(Mathf.RoundToInt(health / max * 100f), 0, 100);
                b = -2;
            }
            else
            {
                // Ceil means a character with 0.2 HP left shows 1, not 0; 12.1 HP shows 13.
                a = Mathf.CeilToInt(health);
                b = mode == "Current HP/Max HP" ? Mathf.CeilToInt(max) : -3;
            }

            string nameText = state.NameText != null ? state.NameText.text : null;
            // The name is compared by reference, not content. Assigning a new string with the same
            // text still forces a redraw.
            if (state.HpDrawn && a == state.HpValue && b == state.HpMaxOrMode && state.HpLayout == _layoutVersion
                && state.HpLift == state.BubbleLift && ReferenceEquals(nameText, state.HpName)) return;
            state.HpDrawn = true;
            state.HpValue = a;
            state.HpMaxOrMode = b;
            state.HpLayout = _layoutVersion;
            state.HpLift = state.BubbleLift;
            state.HpName = nameText;

            // The side-by-side layout below may have moved the name, so hiding the value also puts
            // the name back at its base position.
            if (mode == "None" || dynamicHidden)
            {
                state.HealthValueObject.SetActive(false);
                if (state.NameRect != null) state.NameRect.anchoredPosition = NameBase(state);
                return;
            }

            float health2 = state.Character != null ? Mathf.Max(0f, state.Character.GetHealth()) : 0f;
            float max2 = state.Character != null ? Mathf.Max(1f, state.Character.GetMaxHealth()) : 1f;
            // "Percentage" appends "%". "Current HP/Max HP" shows e.g. "13/120". Any other mode
            // that is not "None" shows the current value only.
            if (mode == "Percentage")
                state.HealthValueText.text = Mathf.Clamp(Mathf.RoundToInt(health2 / max2 * 100f), 0, 100).ToString() + "%";
            else
            {
                int ch = Mathf.CeilToInt(health2);
                int cm = Mathf.CeilToInt(max2);
                state.HealthValueText.text = mode == "Current HP/Max HP" ? ch.ToString() + "/" + cm.ToString() : ch.ToString();
            }
            state.HealthValueObject.SetActive(true);
            state.HealthValueText.color = Color.white;

            // Boss tags are laid out under the bar instead of beside the name or inside the bar.
            if (state.Kind == HudKind.Boss && state.HealthRect != null)
            {
                UpdateBossHealthValueLayout(state, Mathf.Clamp01(health2 / max2));
                return;
            }

            // With the double bar, the label copies the health rect's anchors, pivot, position and
            // size, so it sits centered over the bar. Example font: base 30 × 0.648 × scale 1 =
            // 19.44.
            if (IsDoubleHealthBar(state) && state.HealthRect != null)
            {
                if (state.NameRect != null) state.NameRect.anchoredPosition = NameBase(state);

                state.HealthValueRect.anchorMin = state.HealthRect.anchorMin;
                state.HealthValueRect.anchorMax = state.HealthRect.anchorMax;
                state.HealthValueRect.pivot = state.HealthRect.pivot;
                state.HealthValueRect.anchoredPosition = state.HealthRect.anchoredPosition;
                state.HealthValueRect.sizeDelta = state.HealthRect.sizeDelta;
                state.HealthValueRect.localScale = Vector3.one;
                state.HealthValueText.fontSize = state.HealthValueBaseFontSize * 0.648f * _hpFontScale.Value;
                ReportFontIfAdjusted(state.HealthValueText);
                state.HealthValueText.alignment = TextAlignmentOptions.Center;
                return;
            }

            // Name and value share one line around NameBase. Example with centered pivots: name
            // 100 wide, value 40 wide, gap 5. The name moves left by 22.5 and spans -72.5..27.5.
            // The value moves right by 52.5 and spans 32.5..72.5. That leaves exactly the 5-unit
            // gap, and the pair is centered.
            if (state.NameRect != null)
            {
                state.HealthValueRect.anchorMin = state.NameRect.anchorMin;
                state.HealthValueRect.anchorMax = state.NameRect.anchorMax;
                state.HealthValueRect.pivot = state.NameRect.pivot;
                state.HealthValueRect.sizeDelta = state.NameRect.sizeDelta;
                state.HealthValueRect.localScale = Vector3.one;
                state.HealthValueText.fontSize = state.HealthValueBaseFontSize * 0.738f * _hpFontScale.Value;
                ReportFontIfAdjusted(state.HealthValueText);
                state.HealthValueText.alignment = TextAlignmentOptions.Center;

                const float horizontalGap = 5f;
                // preferredWidth is read after the text and font size are set, so it measures the
                // new content.
                float nameWidth = state.NameText != null ? state.NameText.preferredWidth : 0f;
                float valueWidth = state.HealthValueText.preferredWidth;
                state.NameRect.anchoredPosition = NameBase(state) + (Vector2.left * ((valueWidth + horizontalGap) * 0.5f));
                state.HealthValueRect.anchoredPosition = NameBase(state) + (Vector2.right * ((nameWidth + horizontalGap) * 0.5f));
            }
        }

        // Places the boss health readout below the bar, either centered or
        // trailing the end of the fill. The width estimate uses the actual
        // rendered text and scale.
        private void UpdateBossHealthValueLayout(EnemyUiState state, float healthPercentage)
        {
            if (state == null || state.HealthRect == null || state.HealthValueRect == null || state.HealthValueText == null) return;

            if (state.NameRect != null) state.NameRect.anchoredPosition = NameBase(state);
            state.HealthValueRect.localScale = Vector3.one;
            state.HealthValueText.fontSize = state.HealthValueBaseFontSize * 0.738f * _hpFontScale.Value;
            ReportFontIfAdjusted(state.HealthValueText);
            // The label is sized to its text plus 12, at least 80 wide, and at least 1.2 font
            // sizes tall. Example: text 50 wide gives 80, text 90 wide gives 102.
            float valueWidth = Mathf.Max(80f, state.HealthValueText.preferredWidth + 12f);
            float valueHeight = Mathf.Max(state.HealthValueText.preferredHeight, state.HealthValueText.fontSize * 1.2f);
            state.HealthValueRect.sizeDelta = new Vector2(valueWidth, valueHeight);

            Rect space = state.HealthRect.rect;
            // In tracked mode, x follows the fast fill's right end, mapped from the fill's local
            // space through world space into HealthRect space. Without a fast fill, x is
            // interpolated instead. Example: bar from -100 to 100 at 25% gives -50.
            bool tracked = _bossHealthTextPosition.Value == BossHealthTextPosition.Tracked;
            float xPoint = space.center.x;
            if (tracked)
            {
                if (state.HealthFastFill != null)
                {
                    Rect fillRect = state.HealthFastFill.rect;
                    Vector3 fillEnd = state.HealthFastFill.TransformPoint(new Vector3(fillRect.xMax, fillRect.center.y, 0f));
                    xPoint = state.HealthRect.InverseTransformPoint(fillEnd).x;
                }
                else xPoint = Mathf.Lerp(space.xMin, space.xMax, Mathf.Clamp01(healthPercentage));

                // Never allow the measured text to cross the bar's left end,
                // including low HP and high digit counts.
                float textWidth = TextWidthIn(state.HealthValueText, state.HealthValueRect, state.HealthRect);
                xPoint = Mathf.Max(xPoint, space.xMin + textWidth);
            }
            // The label's center sits below the bar's bottom edge by 0.55 of its height plus 2
            // units.
            float textY = space.yMin - (valueHeight * 0.55f) - 2f;
            // A right pivot makes the label end at xPoint. This matches the clamp above, which
            // keeps xPoint at least one text width right of the bar's left end.
            state.HealthValueRect.pivot = tracked ? new Vector2(1f, 0.5f) : new Vector2(0.5f, 0.5f);
            state.HealthValueText.alignment = tracked ? TextAlignmentOptions.Right : TextAlignmentOptions.Center;
            // xPoint and textY are in HealthRect's local space, so they are converted to a world
            // position before assignment.
            state.HealthValueRect.position = state.HealthRect.TransformPoint(new Vector3(xPoint, textY, 0f));
        }

        /// <summary>Visible width in the layout's coordinates, including UI parent
        /// scale.</summary>
        private static float TextWidthIn(TMP_Text text, RectTransform textRect, RectTransform space)
        {
            // The denominator is floored at 0.0001 to avoid dividing by a zero scale. Example:
            // preferred width 60, text lossy scale 0.5, space lossy scale 0.25 gives 120.
            return text.preferredWidth * Mathf.Abs(textRect.lossyScale.x) / Mathf.Max(0.0001f, Mathf.Abs(space.lossyScale.x));
        }

        /// <summary>
        /// Finds the named child's GuiBar and returns its m_bar rect with its current height. If
        /// the child, bar or rect is missing, the outputs stay null and 0, which SetFillHeight and
        /// GetHealthFillBaseHeight treat as absent.
        /// </summary>
        private static void CaptureHealthFill(Transform healthRoot, string childName, out RectTransform fill, out float originalHeight)
        {
            fill = null;
            originalHeight = 0f;
            if (healthRoot == null) return;

            Transform fillRoot = healthRoot.Find(childName);
            GuiBar bar = fillRoot != null ? fillRoot.GetComponent<GuiBar>() : null;
            if (bar == null || bar.m_bar == null) return;

            fill = bar.m_bar;
            originalHeight = fill.rect.height;
        }

        /// <summary>
        /// Uses the first positive captured fill height in the order fast, slow, friendly. If none
        /// was captured, it falls back to half the health row's original height.
        /// </summary>
        private float GetHealthFillBaseHeight(EnemyUiState state)
        {
            if (state == null) return 0f;
            if (state.HealthFastOriginalHeight > 0f) return state.HealthFastOriginalHeight;
            if (state.HealthSlowOriginalHeight > 0f) return state.HealthSlowOriginalHeight;
            if (state.HealthFriendlyOriginalHeight > 0f) return state.HealthFriendlyOriginalHeight;
            return Mathf.Max(0f, state.HealthOriginalHeight * 0.5f);
        }

        private static void SetFillHeight(RectTransform fill, float originalHeight, float multiplier)
        {
            if (fill == null || originalHeight <= 0f) return;
            // Height changes while the current anchors are kept.
            fill.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, originalHeight * multiplier);
        }

        /// <summary>
        /// The early return reapplies only when the layout version changed or the rect's height no
        /// longer matches what was last set. The method restores the original scale and grows the
        /// row by one fill base height when the bar is double. It scales each fill by
        /// HealthHeightMultiplier and shifts the row down by half of GetExtraHealthHeight.
        /// </summary>
        private void ApplyHealthBarScale(EnemyUiState state)
        {
            if (state == null || state.HealthRect == null) return;

            float scale = IsDoubleHealthBar(state) ? HealthHeightMultiplier : 1f;
            float extraBaseHeight = IsDoubleHealthBar(state) ? GetHealthFillBaseHeight(state) : 0f;
            if (state.ScaleLayout == _layoutVersion && state.HealthRect.sizeDelta.y == state.ScaleHeight) return;

            state.HealthRect.localScale = state.HealthOriginalScale;
            state.HealthRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, state.HealthOriginalHeight + extraBaseHeight);
            SetFillHeight(state.HealthFastFill, state.HealthFastOriginalHeight, scale);
            SetFillHeight(state.HealthSlowFill, state.HealthSlowOriginalHeight, scale);
            SetFillHeight(state.HealthFriendlyFill, state.HealthFriendlyOriginalHeight, scale);

            float extraHeight = GetExtraHealthHeight(state);
            state.HealthRect.anchoredPosition = state.HealthOriginalPosition + (Vector2.down * (extraHeight * 0.5f));
            state.ScaleLayout = _layoutVersion;
            state.ScaleHeight = state.HealthRect.sizeDelta.y;
        }

        private float GetExtraHealthHeight(EnemyUiState state)
        {
            if (state == null || state.HealthRect == null || !IsDoubleHealthBar(state)) return 0f;
            // The extra height is in the parent's units: fill base height times the original y
            // scale, made positive. For example, 8 × 1.5 gives 12. It is zero when the bar is
            // single.
            return Mathf.Abs(GetHealthFillBaseHeight(state) * state.HealthOriginalScale.y);
        }

        /// <summary>
        /// Clones the whole health row as a sibling to serve as the stagger bar. The friendly fill
        /// and slow bar are hidden, the fast bar is recolored and starts at 0, and the row stays
        /// inactive until SetStaggerLayoutActive shows it.
        /// </summary>
        private void CreateStaggerBar(EnemyUiState state)
        {
            if (state == null || state.Gui == null || state.HealthRect == null) return;

            GameObject row = Instantiate(state.HealthRect.gameObject, state.HealthRect.parent, false);
            row.name = "Stagger";
            state.StaggerRoot = row;
            state.StaggerRect = row.transform as RectTransform;

            if (state.StaggerRect != null) state.StaggerRect.localScale = state.HealthOriginalScale;

            Transform fast = row.transform.Find("health_fast");
            Transform slow = row.transform.Find("health_slow");
            Transform friendly = row.transform.Find("health_fast_friendly");

            if (friendly != null) friendly.gameObject.SetActive(false);
            if (fast != null)
            {
                state.StaggerFast = fast.GetComponent<GuiBar>();
                if (state.StaggerFast != null)
                {
                    state.StaggerFast.SetColor(new Color32(231, 93, 22, 255));
                    CopyPlayerStaggerBarBehavior(state.StaggerFast);
                    state.StaggerFast.SetValue(0f);
                }
            }
            if (slow != null)
            {
                state.StaggerBackground = slow.GetComponent<GuiBar>();
                if (state.StaggerBackground != null) state.StaggerBackground.gameObject.SetActive(false);
            }

            // Every Graphic outside the two kept bars that is not an Image is deactivated; this
            // includes any text, since text components derive from Graphic.
            Graphic[] graphics = row.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; i++)
            {
                Graphic graphic = graphics[i];
                if (graphic == null) continue;
                if (state.StaggerFast != null && graphic.transform.IsChildOf(state.StaggerFast.transform)) continue;
                if (state.StaggerBackground != null && graphic.transform.IsChildOf(state.StaggerBackground.transform)) continue;
                if (graphic is Image) continue;
                graphic.gameObject.SetActive(false);
            }

            row.SetActive(false);
        }

        /// <summary>Mirror the player-facing stagger bar's settings so the recovery
        /// animation looks the same.</summary>
        private static void CopyPlayerStaggerBarBehavior(GuiBar target)
        {
            // Without the HUD's stagger bar, smoothing is off and the delay is zero, so the bar
            // jumps straight to each value. m_smoothSpeed keeps whatever the cloned bar had.
            if (target == null) return;
            Hud hud = Hud.instance;
            GuiBar source = hud != null ? hud.m_staggerProgress : null;
            if (source == null)
            {
                target.m_smoothDrain = false;
                target.m_smoothFill = false;
                target.m_changeDelay = 0f;
                return;
            }

            target.m_smoothDrain = source.m_smoothDrain;
            target.m_smoothFill = source.m_smoothFill;
            target.m_smoothSpeed = source.m_smoothSpeed;
            target.m_changeDelay = source.m_changeDelay;
        }

        private void ApplyStaggerPosition(EnemyUiState state)
        {
            if (state == null || state.StaggerRect == null) return;
            // The stagger row sits below the health row's original position by the configured
            // offset plus any double-bar extra height. It is assigned only on change.
            Vector2 target = state.HealthOriginalPosition + (Vector2.down * (_staggerVerticalOffset.Value + GetExtraHealthHeight(state)));
            if (state.StaggerRect.anchoredPosition != target) state.StaggerRect.anchoredPosition = target;
        }

        /// <summary>
        /// Only Player tags, and Enemy tags when isEnemy is true, get a bar. Characters whose
        /// stagger damage factor is 0 never show one.
        /// </summary>
        private void UpdateStaggerBar(EnemyUiState state, bool isEnemy, float dt)
        {
            if (state == null || state.Character == null) return;

            bool trackedKind = state.Kind == HudKind.Player || (state.Kind == HudKind.Enemy && isEnemy);
            if (!_staggerBarEnabled.Value || state.StaggerRoot == null || !trackedKind)
            {
                SetStaggerLayoutActive(state, false);
                return;
            }

            bool canStagger = state.Character.m_staggerDamageFactor > 0f;
            if (!canStagger)
            {
                SetStaggerLayoutActive(state, false);
                return;
            }

            // HideTimer resets while stagger is above 0 and otherwise accumulates dt. The bar
            // stays up until PlayerLikeHideDelay has passed since the value reached 0.
            float value = Mathf.Clamp01(GetDisplayStaggerPercentage(state.Character));
            if (value > 0f) state.HideTimer = 0f;
            else state.HideTimer += dt;

            bool staggering = state.Character.IsStaggering();
            // While an enemy is staggering with recovery enabled, the bar is forced full and
            // visible. PredictShowStagger can also keep it visible.
            bool recovering = state.Kind == HudKind.Enemy && _staggerRecoveryEnabled != null && _staggerRecoveryEnabled.Value && staggering;
            bool valueVisible = value > 0f || state.HideTimer < PlayerLikeHideDelay;
            bool visible = valueVisible || recovering || state.PredictShowStagger;
            SetStaggerLayoutActive(state, visible);
            if (state.StaggerFast != null) state.StaggerFast.SetValue(recovering ? 1f : value);

            // justFilled detects the frame the value crosses 0.999 from below while not staggering
            // this frame or last. justStaggered is the rising edge of IsStaggering.
            bool justFilled = value >= 0.999f && state.LastStaggerPercentage < 0.999f && !staggering && !state.WasStaggering;
            bool justStaggered = staggering && !state.WasStaggering;
            bool dead = state.Character.GetHealth() <= 0f;

            // Either edge starts a flash unless the character is dead. Death ends a running flash
            // immediately.
            if ((justFilled || justStaggered) && !dead) StartFlash(state);
            else if (dead && state.FlashUntil > Time.time) state.FlashUntil = Time.time;

            UpdateFlash(state);
            // These are written last because the edge checks above compare against the previous
            // call's values.
            state.LastStaggerPercentage = value;
            state.WasStaggering = staggering;
        }

        /// <summary>
        /// When active, the level and icon rows shift by starY = star row height − extra health
        /// height − |offset|. Example: 10, 6 and 8 give -4 when active and 4 when hidden. The value
        /// is cached in LastStarY, and a change marks Weakness dirty.
        /// </summary>
        private void SetStaggerLayoutActive(EnemyUiState state, bool active)
        {
            if (state == null) return;
            if (state.StaggerRoot != null && state.StaggerRoot.activeSelf != active) state.StaggerRoot.SetActive(active);
            float offset = active ? Mathf.Abs(_staggerVerticalOffset.Value) : 0f;
            float starY = _starRowHeight.Value - GetExtraHealthHeight(state) - offset;
            if (state.LastStarY == starY) return;
            state.LastStarY = starY;
            if (state.Weakness != null) state.Weakness.Dirty = true;

            if (state.HasLevel2 && state.Level2 != null) state.Level2.anchoredPosition = state.Level2Original + new Vector2(0f, starY);
            if (state.HasLevel3 && state.Level3 != null) state.Level3.anchoredPosition = state.Level3Original + new Vector2(0f, starY);
            if (state.IconRow != null) state.IconRow.anchoredPosition = state.IconRowOriginal + new Vector2(0f, starY);
        }

        /// <summary>Invisible clone of the stock level_2 row, placed relative to
        /// Health, used as the icon row on tags that have no level row.</summary>
        private static void CreatePlayerIconRow(EnemyUiState state)
        {
            // Applies only to tags without a level_2 row.
            if (state.Level2 != null || state.HealthRect == null || state.Gui == null) return;

            EnemyHud hud = EnemyHud.instance;
            if (hud == null || hud.m_baseHud == null) return;

            RectTransform stockLevel2 = hud.m_baseHud.transform.Find("level_2") as RectTransform;
            RectTransform stockHealth = hud.m_baseHud.transform.Find("Health") as RectTransform;
            if (stockLevel2 == null || stockHealth == null) return;

            GameObject row = Instantiate(stockLevel2.gameObject, state.Gui.transform, false);
            row.name = "WireIconRow";
            Graphic[] graphics = row.GetComponentsInChildren<Graphic>(true);
            // All graphics are disabled but the row stays active, so it acts purely as a
            // positioned anchor for icons.
            for (int i = 0; i < graphics.Length; i++) graphics[i].enabled = false;
            row.SetActive(true);

            RectTransform rt = (RectTransform)row.transform;
            // Positions are converted to offsets from the parent's middle. This reproduces the
            // base HUD's level_2-to-Health offset relative to this tag's Health, then subtracts
            // rt's own anchor offset to get back to an anchored position.
            Vector2 stockHealthFootprint = FromMiddle(stockHealth, stockHealth.anchoredPosition);
            Vector2 tagHealthFootprint = FromMiddle(state.HealthRect, state.HealthOriginalPosition);
            rt.anchoredPosition = FromMiddle(stockLevel2, stockLevel2.anchoredPosition)
                - stockHealthFootprint + tagHealthFootprint - FromMiddle(rt, Vector2.zero);

            state.IconRow = rt;
            state.IconRowOriginal = rt.anchoredPosition;
            // NaN never equals any value, so the next SetStaggerLayoutActive always repositions
            // the new row.
            state.LastStarY = float.NaN;
        }

        /// <summary>Anchored position -> position relative to the middle of r's parent.</summary>
        private static Vector2 FromMiddle(RectTransform r, Vector2 anchored)
        {
            RectTransform p = r.parent as RectTransform;
            if (p == null) return anchored;
            // Example: both anchors at (1, 0.5) under a 200-wide parent give anchorCenter (0.5,
            // 0), which adds (100, 0).
            Vector2 anchorCenter = (r.anchorMin + r.anchorMax) * 0.5f - new Vector2(0.5f, 0.5f);
            return anchored + Vector2.Scale(anchorCenter, p.rect.size);
        }

        private void StartFlash(EnemyUiState state)
        {
            if (state == null) return;
            // The flash window runs from now for the HUD's flash clip length.
            float duration = GetPlayerStaggerFlashDuration();
            state.FlashStarted = Time.time;
            state.FlashUntil = Time.time + duration;
        }

        private static void UpdateFlash(EnemyUiState state)
        {
            if (state == null) return;

            float duration = state.FlashUntil - state.FlashStarted;
            // Alpha is 0 when no window with positive length has been set or when the window has
            // passed.
            if (duration <= 0f || Time.time >= state.FlashUntil)
            {
                SetFlashAlpha(state, 0f);
                return;
            }

            float t = Mathf.Clamp01((Time.time - state.FlashStarted) / duration);
            SetFlashAlpha(state, VanillaFlash(t));
        }

        /// <summary>Smooth fade from 1 to 0 over the normalized flash time <paramref name="t"/>.</summary>
        internal static float VanillaFlash(float t)
        {
            if (t < 0f || t >= 1f) return 0f;
            // This equals 2t³ − 3t² + 1: t=0 gives 1, t=0.5 gives 0.5, and t near 1 approaches 0.
            return ((2f * t - 3f) * t) * t + 1f;
        }

        private static void SetFlashAlpha(EnemyUiState state, float alpha)
        {
            if (state == null) return;
            state.StaggerFlashAlpha = Mathf.Clamp01(alpha);
        }

        /// <summary>Cached once the Hud exists, so the value comes from the player
        /// stagger animator.</summary>
        private static float GetPlayerStaggerFlashDuration()
        {
            // The duration is cached only once the HUD exists, so a fallback read before then is
            // not kept.
            if (_flashDuration > 0f) return _flashDuration;
            float duration = ReadPlayerStaggerFlashDuration();
            if (Hud.instance != null) _flashDuration = duration;
            return duration;
        }

        private static float ReadPlayerStaggerFlashDuration()
        {
            Hud hud = Hud.instance;
            Animator animator = hud != null ? hud.m_staggerAnimator : null;
            if (animator != null && animator.runtimeAnimatorController != null)
            {
                AnimationClip[] clips = animator.runtimeAnimatorController.animationClips;
                if (clips != null)
                {
                    for (int i = 0; i < clips.Length; i++)
                    {
                        AnimationClip clip = clips[i];
                        // The first clip whose name contains "flash" (case-insensitive) and is
                        // longer than 0.01 seconds wins.
                        if (clip != null && clip.name.IndexOf("flash", StringComparison.OrdinalIgnoreCase) >= 0 && clip.length > 0.01f) return clip.length;
                    }
                }
            }

            // Fallback of 0.3 seconds when no such clip is found.
            return 0.3f;
        }

        private float GetDisplayStaggerPercentage(Character character)
        {
            if (character == null) return 0f;
            // With sync off, or for the owner, the local value is used. Non-owners read the ZDO
            // float and fall back to the local value when the key is unset.
            if (!_syncInfo.Value) return character.GetStaggerPercentage();

            ZNetView view = CharacterView(character);
            if (view == null || !view.IsValid() || view.IsOwner()) return character.GetStaggerPercentage();

            ZDO zdo = view.GetZDO();
            if (zdo == null) return character.GetStaggerPercentage();
            return Mathf.Clamp01(zdo.GetFloat(StaggerZdoKey, character.GetStaggerPercentage()));
        }

        internal void SyncOwnedStagger(Character character)
        {
            // Nothing is sent when sync is off or there are no peers.
            if (!_syncInfo.Value || character == null || ZNet.instance == null || ZNet.instance.GetPeers().Count == 0) return;

            float value = Mathf.Clamp01(character.GetStaggerPercentage());
            int id = character.GetInstanceID();
            bool known = _syncStates.TryGetValue(id, out StaggerSyncState sync);
            // A character at zero stagger whose last sent value was also zero, or that was never
            // tracked, needs no update; its entry is dropped.
            if (value <= 0.0001f && (!known || sync.LastSent <= 0.0001f))
            {
                if (known) _syncStates.Remove(id);
                return;
            }

            ZNetView view = CharacterView(character);
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            if (zdo == null) return;

            float now = Time.time;
            if (!known)
            {
                // Pruning runs before adding once 32 or more entries are tracked.
                if (_syncStates.Count >= 32) PruneSyncStates(now);
                sync = new StaggerSyncState();
                _syncStates[id] = sync;
            }
            // Sends are throttled to one check per SyncInterval per character.
            if (now < sync.NextSendTime) return;

            float delta = Mathf.Abs(value - sync.LastSent);
            bool crossedEdge = (value <= 0.0001f && sync.LastSent > 0.0001f) || (value >= 0.9999f && sync.LastSent < 0.9999f);
            // A negative LastSent forces a send. Reaching exactly 0 or full is always sent, even
            // below SyncMinimumDelta, so peers see the endpoints. NextSendTime advances whether or
            // not a write happened.
            if (sync.LastSent < 0f || delta >= SyncMinimumDelta || crossedEdge)
            {
                zdo.Set(StaggerZdoKey, value);
                sync.LastSent = value;
            }
            sync.NextSendTime = now + SyncInterval;
        }

        private void PruneSyncStates(float now)
        {
            _staleSync.Clear();
            foreach (KeyValuePair<int, StaggerSyncState> entry in _syncStates)
            {
                // Entries whose next send time passed more than 5 seconds ago are stale. Keys are
                // collected first because a Dictionary cannot be modified while it is enumerated.
                if (now - entry.Value.NextSendTime > 5f) _staleSync.Add(entry.Key);
            }
            foreach (int id in _staleSync) _syncStates.Remove(id);
        }
    }
}

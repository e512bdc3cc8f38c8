/*
 * Puts the local player on screen as a debug boss bar cloned from the game's boss HUD template,
 * and undoes a tracked HUD's changes when its state is dropped. It stores shared values either on
 * a character's ZDO or, for the owner with sync off, in local tables keyed by ZDO id plus key;
 * every local write bumps a counter that SharedRevision folds into the ZDO revision.
 * OnStatusChanged and ResyncStatus keep a status bitmask in that store, and UpdateStatusIcons
 * reads it to draw icons left of the health bar, redrawing only when the revision or layout
 * version moves. Damage-type tooltip rows get icons. Local hits and parries open timed reveal
 * windows in per-character health samples, which ForceShowOnDamage reads and PruneSamples expires.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace EnemyHudRework;

public sealed partial class EnemyHudReworkPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Turns the debug bar off and frees it when the option is off or no local player exists,
    /// builds it on first need, then rewrites name, bar values, scale, background, value text,
    /// weakness icons and DPS on each call.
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

        // Creation returns early when the template or HUD root is missing, which leaves both
        // fields null, so this second check stops the update.
        if (_debugBossGui == null || _debugBossState == null)
        {
            return;
        }

        _debugBossState.Character = localPlayer;
        _debugBossGui.SetActive(true);
        if (_debugBossState.NameText != null)
        {
            // Rewritten on every call, so a name change on the local player shows up without
            // rebuilding the bar.
            _debugBossState.NameText.text = "EVIL " + localPlayer.GetPlayerName().ToUpperInvariant() + " ALTER EGO";
        }

        ApplyBossNameColor(_debugBossState);

        float healthPercentage = localPlayer.GetHealthPercentage();

        // Bars are looked up by child path on every call. A missing child only skips that bar.
        Transform healthFast = _debugBossGui.transform.Find("Health/health_fast");
        Transform healthSlow = _debugBossGui.transform.Find("Health/health_slow");
        GuiBar healthFastBar = healthFast != null ? healthFast.GetComponent<GuiBar>() : null;
        GuiBar healthSlowBar = healthSlow != null ? healthSlow.GetComponent<GuiBar>() : null;

        if (healthFastBar != null)
        {
            // Fast and slow bars both get the same percentage, read from the player's own health.
            healthFastBar.SetValue(healthPercentage);
        }

        if (healthSlowBar != null)
        {
            healthSlowBar.SetValue(healthPercentage);
        }

        ApplyHealthBarScale(_debugBossState);
        UpdateBarBackground(_debugBossState);
        UpdateHealthValue(_debugBossState);
        if (_debugBossState.Weakness != null) _debugBossState.Weakness.Dirty = true; // player loadout swaps
        UpdateWeaknessIcons(_debugBossState, forceHud: true);
        UpdateBossDps(_debugBossState);
    }

    /// <summary>
    /// Clones the boss template under the HUD root and fills an EnemyUiState with references to its
    /// name and health parts. It also stores their original position, scale, height and colour,
    /// which the scaling and colour helpers called below start from.
    /// </summary>
    private void CreateDebugBossHud(EnemyHud enemyHud, Player localPlayer)
    {
        // Returning here leaves _debugBossGui and _debugBossState null, which UpdateDebugBossHud
        // checks.
        if (enemyHud == null || enemyHud.m_baseHudBoss == null || enemyHud.m_hudRoot == null)
        {
            return;
        }

        _debugBossGui = UnityEngine.Object.Instantiate(enemyHud.m_baseHudBoss, enemyHud.m_hudRoot.transform);
        _debugBossGui.name = "EnemyHudRework_DebugBoss";
        _debugBossGui.SetActive(true);

        var state = new EnemyUiState
        {
            Character = localPlayer,
            Gui = _debugBossGui,
            Kind = HudKind.Boss,
            IsDebug = true
        };

        Transform debugName = _debugBossGui.transform.Find("Name");
        if (debugName != null)
        {
            state.NameGraphic = debugName.GetComponent<Graphic>();
            state.NameText = debugName.GetComponent<TMP_Text>();
            state.NameRect = debugName as RectTransform;
            if (state.NameRect != null)
            {
                state.NameOriginalPosition = state.NameRect.anchoredPosition;
            }

            if (state.NameText != null)
            {
                // Keeps the template's text before the debug name overwrites it.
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
                // Each call stores one fill child and its starting height. A missing child is
                // handled inside CaptureHealthFill.
                CaptureHealthFill(health, "health_fast", out state.HealthFastFill, out state.HealthFastOriginalHeight);
                CaptureHealthFill(health, "health_slow", out state.HealthSlowFill, out state.HealthSlowOriginalHeight);
                CaptureHealthFill(health, "health_fast_friendly", out state.HealthFriendlyFill, out state.HealthFriendlyOriginalHeight);
            }
        }

        // The debug copy is not part of HudData, so attach the value row by hand.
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
    /// Detaches the state's extras before the cloned GameObject is destroyed. Both fields are
    /// nulled, so a repeated call does nothing.
    /// </summary>
    private void DestroyDebugBossHud()
    {
        if (_debugBossState != null)
        {
            DestroyWeaknessIcons(_debugBossState);
            DestroyBossDps(_debugBossState);
            ForgetNativePalette(_debugBossState);
            if (_debugBossState.HealthValueObject != null) UnityEngine.Object.Destroy(_debugBossState.HealthValueObject);
            _debugBossState = null;
        }

        if (_debugBossGui != null)
        {
            UnityEngine.Object.Destroy(_debugBossGui);
            _debugBossGui = null;
        }
    }

    /// <summary>
    /// Reads the HUD's private per-character dictionary by reflection and returns that entry's GUI
    /// object. hudData can come back non-null while the result is null, if the GUI field does not
    /// hold a GameObject.
    /// </summary>
    private GameObject GetHudGui(EnemyHud enemyHud, Character character, out object hudData)
    {
        hudData = null;

        if (EnemyHudHudsField == null || HudDataGuiField == null || enemyHud == null || character == null)
        {
            return null;
        }

        // The as-cast gives null when the field is not a dictionary, and then the method returns
        // null.
        IDictionary huds = EnemyHudHudsField.GetValue(enemyHud) as IDictionary;
        if (huds == null || !huds.Contains(character))
        {
            return null;
        }

        hudData = huds[character];
        if (hudData == null)
        {
            return null;
        }

        return HudDataGuiField.GetValue(hudData) as GameObject;
    }

    /// <summary>
    /// Removes every piece this plugin added to a tracked HUD. It then sets the health rect back to
    /// its captured scale and height, resets each fill to its original height with a factor of 1,
    /// and restores the anchored position.
    /// </summary>
    private void DestroyState(EnemyUiState state)
    {
        if (state == null)
        {
            return;
        }

        RestorePlayerNameplateOpacity(state);
        DestroyCriticalOutline(state);
        DestroyWeaknessIcons(state);
        DestroyBossDps(state);
        DestroyEnhancedEffects(state);
        DestroyWorldBubble(state);
        ForgetNativePalette(state);

        // Geometry is restored only when the health rect was captured, so a state built without it
        // keeps whatever layout it has.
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

    // ---------------------------------------------------------------------
    // Multiplayer sync
    //
    // With sync on, shared values live on the ZDO. With it off, the owner
    // keeps them in local tables and bumps a local revision instead.
    // ---------------------------------------------------------------------
    private static bool SyncOn => Instance == null || Instance._syncStaggerForMultiplayer.Value;

    /// <summary>
    /// Only the owner uses the local tables. With sync off, a non-owner still reads the ZDO.
    /// </summary>
    private static bool LocalOnly(ZDO zdo) => !SyncOn && zdo.IsOwner();

    private static LocalKey KeyOf(ZDO zdo, int key) => new LocalKey { Id = zdo.m_uid, Key = key };

    /// <summary>
    /// A change to either the ZDO's revision or the local counter changes the result. The counter
    /// is scaled by a fixed multiplier and uint arithmetic wraps. Example: DataRevision 5 with
    /// counter 0 gives 5, and one local write moves it by the multiplier.
    /// </summary>
    private static uint SharedRevision(ZDO zdo) => zdo.DataRevision + _localRevision * 2654435761u;

    /// <summary>
    /// Returns fallback when the local table has no entry or the ZDO has no value.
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
    /// Callers must pass a long fallback to reach this overload. A call with no fallback resolves
    /// to the float version.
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
    /// A missing value reads as 0 on both paths.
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
    /// On the ZDO path it writes only when the stored value differs. On the local path an unchanged
    /// value returns before the revision counter moves.
    /// </summary>
    private static void SetShared(ZDO zdo, int key, float value)
    {
        if (!LocalOnly(zdo))
        {
            if (zdo.GetFloat(key, 0f) != value) zdo.Set(key, value);
            return;
        }

        LocalKey memberKey = KeyOf(zdo, key);
        if (LocalFloats.TryGetValue(memberKey, out float held) && held == value) return;

        // Zero is stored as no entry, which reads back as the default fallback of 0, and the table
        // stays small.
        if (value == 0f) LocalFloats.Remove(memberKey); else LocalFloats[memberKey] = value;
        // The new counter value changes SharedRevision, so icon code redraws for local-only
        // changes.
        _localRevision++;
    }

    /// <summary>
    /// Same rules as the float setter: write on change only, zero removes the entry, each local
    /// change bumps the counter.
    /// </summary>
    private static void SetShared(ZDO zdo, int key, long value)
    {
        if (!LocalOnly(zdo))
        {
            if (zdo.GetLong(key, 0L) != value) zdo.Set(key, value);
            return;
        }

        LocalKey memberKey = KeyOf(zdo, key);
        if (LocalLongs.TryGetValue(memberKey, out long held) && held == value) return;

        if (value == 0L) LocalLongs.Remove(memberKey); else LocalLongs[memberKey] = value;
        _localRevision++;
    }

    /// <summary>
    /// Same rules for ints. The status word is written through here.
    /// </summary>
    private static void SetSharedInt(ZDO zdo, int key, int value)
    {
        if (!LocalOnly(zdo))
        {
            if (zdo.GetInt(key, 0) != value) zdo.Set(key, value);
            return;
        }

        LocalKey memberKey = KeyOf(zdo, key);
        if (LocalInts.TryGetValue(memberKey, out int held) && held == value) return;

        if (value == 0) LocalInts.Remove(memberKey); else LocalInts[memberKey] = value;
        _localRevision++;
    }

    // ---------------------------------------------------------------------
    // Mob status effects, carried through the character's own ZDO
    //
    // Each bit is one condition.
    // ---------------------------------------------------------------------
    private static int StatusBit(int nameHash)
    {
        for (int i = 0; i < StatusHashes.Length; i++)
        {
            if (StatusHashes[i] == nameHash) return 1 << i;
        }

        return 0;
    }

    /// <summary>
    /// Invalidates predictions when the effect is on the local player and reports a possible
    /// resistance change for any owner. Then, for a listed condition or one counted as other, it
    /// writes the change into the owner's shared store.
    /// </summary>
    internal void OnStatusChanged(StatusEffect se, bool on)
    {
        if (se == null)
        {
            return;
        }

        if (SeOwner(se) == Player.m_localPlayer)
        {
            InvalidatePredictions();
        }

        OnResistancesMayChange(SeOwner(se));

        int bit = StatusBit(se.NameHash());
        Character target = SeOwner(se);
        if (target == null)
        {
            return;
        }

        // Conditions with no bit are still swept up, writing into the
        // character's main ZDO as the others do.
        bool other = bit == 0 && CountsAsOther(se, target);
        if (bit == 0 && !other)
        {
            return;
        }

        ZNetView view = CharacterView(target);
        // Only the owner of the character's net view writes. Other clients read what the owner
        // stored.
        if (view == null || !view.IsValid() || !view.IsOwner())
        {
            return;
        }

        ZDO zdo = view.GetZDO();
        if (other)
        {
            // The condition being torn down as this runs must be excluded
            // from the swept set rather than read back before it has gone.
            ShareOtherEffects(target, zdo, on ? null : se);
            return;
        }

        int mask = GetSharedInt(zdo, StatusKey);
        // Example: mask 0b0101 with bit 0b0010 on gives 0b0111. Turning off a bit that is already
        // clear leaves the mask unchanged, and no write happens.
        int next = on ? mask | bit : mask & ~bit;
        if (next == mask)
        {
            return;
        }

        SetSharedInt(zdo, StatusKey, next);
    }

    // Re-derives the status word from the character's live effects.
    internal void ResyncStatus(Character c, ZDO zdo)
    {
        if (c == null || zdo == null)
        {
            return;
        }

        // Other effects are swept again only when the first other slot holds something.
        if (zdo.GetInt(OtherKeys[0], 0) != 0)
        {
            ShareOtherEffects(c, zdo, null);
        }

        if (zdo.GetInt(StatusKey, 0) == 0)
        {
            return;
        }

        int mask = 0;
        SEMan se = c.GetSEMan();
        if (se != null)
        {
            foreach (StatusEffect effect in se.GetStatusEffects())
            {
                if (effect != null) mask |= StatusBit(effect.NameHash());
            }
        }

        if (mask != zdo.GetInt(StatusKey, 0)) zdo.Set(StatusKey, mask);
        // A word that ends up 0 is removed outright instead of being kept as 0.
        if (mask == 0) zdo.RemoveInt(StatusKey);
    }

    /// <summary>
    /// Icons follow the character's shared status word. The root is built only once a bit is set,
    /// each icon is made the first time its bit lights, and lit icons are packed leftward from the
    /// health bar's left edge.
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
            // The net view is looked up once and cached on the state.
            state.BubbleView = CharacterView(state.Character);
        }
        ZDO zdo = state.BubbleView != null && state.BubbleView.IsValid() ? state.BubbleView.GetZDO() : null;
        if (zdo == null)
        {
            return;
        }

        uint revision = SharedRevision(zdo);
        // Other effects update before the option check, so they stay current while status icons
        // are off.
        UpdateOtherEffects(state, zdo, revision);

        if (!_statusEffects.Value)
        {
            if (ui != null && ui.Root != null && ui.Root.gameObject.activeSelf)
            {
                ui.Root.gameObject.SetActive(false);
            }
            // Neither value matches a real revision or mask, so turning the option back on always
            // redraws instead of trusting stale icons.
            if (ui != null) { ui.Revision = uint.MaxValue; ui.Mask = -1; } // relight from scratch when this comes back
            return;
        }

        // Nothing shared has changed and the layout is the same, so the icons on screen stay
        // valid.
        if (ui != null && ui.Revision == revision && ui.Layout == _layoutVersion)
        {
            return;
        }

        int mask = GetSharedInt(zdo, StatusKey);
        if (ui == null)
        {
            // No UI is built for a character that has never shown a condition.
            if (mask == 0) return;
            ui = state.Status = new StatusUi();

            var root = new GameObject("WireStatusEffects", typeof(RectTransform));
            ui.Root = (RectTransform)root.transform;
            ui.Root.SetParent(state.Gui.transform, false);
            ui.Root.anchorMin = ui.Root.anchorMax = ui.Root.pivot = new Vector2(0.5f, 0.5f);
            ui.Root.sizeDelta = Vector2.zero;
        }

        // The revision is stored before the mask check, so a revision bump that leaves the mask
        // the same only refreshes the stamp.
        ui.Revision = revision;
        if (mask == ui.Mask && ui.Layout == _layoutVersion)
        {
            return;
        }

        ui.Mask = mask;
        ui.Layout = _layoutVersion;

        bool lit = mask != 0;
        if (ui.Root.gameObject.activeSelf != lit) ui.Root.gameObject.SetActive(lit);

        if (!lit)
        {
            return;
        }

        RectTransform healthRect = state.HealthRect;
        // World position of the middle of the health rect's left edge, which is the anchor for the
        // icon row.
        Vector3 healthCorner = healthRect.TransformPoint(new Vector3(healthRect.rect.xMin, healthRect.rect.center.y, 0f));

        ui.Root.position = healthCorner;
        RectTransform starRect = StarRect(state);
        // The slot is the star rect height, or 15 without one. Bosses get at least 1.6 times the
        // bar height. Example: star 15 and bar 10 gives max(15, 16) = 16, so the cell is 18.
        float rowSlot = starRect != null ? starRect.rect.height : 15f;
        if (state.Kind == HudKind.Boss) rowSlot = Mathf.Max(rowSlot, healthRect.rect.height * 1.6f);
        float rowCell = rowSlot + 2f;

        int active = 0;
        bool native = _iconStyle.Value == IconStyle.GameIcons;
        if (!native)
            LoadDamageSprites();
        for (int i = 0; i < StatusHashes.Length; i++)
        {
            bool engaged = (mask & (1 << i)) != 0;
            UnityEngine.Sprite bowl = null;
            UnityEngine.Sprite draught = null;
            if (engaged && native)
            {
                // Fetched on demand and cached.
                if (StatusIcon[i] == null && ObjectDB.instance != null)
                {
                    StatusEffect se = ObjectDB.instance.GetStatusEffect(StatusHashes[i]);
                    StatusIcon[i] = se != null ? se.m_icon : null;
                }

                bowl = StatusIcon[i];
            }
            else if (engaged && StatusKind[i] >= 0)
            {
                int sh = _shapeOf[StatusKind[i]];
                bowl = DamageBack[sh];
                draught = DamageFill[sh];
            }

            // A bit whose sprite is missing, or whose fill is missing in made style, is treated as
            // off and its icon is hidden.
            engaged = engaged && bowl != null && (native || draught != null);
            Image icon = ui.Icons[i];
            // Icon and fill are created the first time a bit shows. Later changes only toggle and
            // restyle them.
            if (engaged && icon == null)
            {
                GameObject g = new GameObject("Status", typeof(RectTransform), typeof(Image));
                g.transform.SetParent(ui.Root, false);
                ui.Icons[i] = icon = g.GetComponent<Image>();
                icon.raycastTarget = false;
                icon.rectTransform.pivot = icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);

                // A child image carries the fill.
                GameObject f = new GameObject("Fill", typeof(RectTransform), typeof(Image));
                f.transform.SetParent(g.transform, false);
                ui.Fills[i] = f.GetComponent<Image>();
                ui.Fills[i].raycastTarget = false;
                ui.Fills[i].rectTransform.pivot = ui.Fills[i].rectTransform.anchorMin = ui.Fills[i].rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            }

            if (icon == null)
            {
                continue;
            }

            if (icon.gameObject.activeSelf != engaged) icon.gameObject.SetActive(engaged);
            if (!engaged)
            {
                continue;
            }

            Image fill = ui.Fills[i];

            icon.sprite = bowl;
            icon.preserveAspect = native;
            // Game icons keep their own colours. Made icons use a black back under a fill tinted
            // by damage kind.
            icon.color = native ? Color.white : Color.black;
            fill.enabled = !native;
            if (!native)
            {
                fill.sprite = draught;
                fill.color = _tintOf[StatusKind[i]];
                fill.rectTransform.sizeDelta = new Vector2(rowSlot, rowSlot) * BossIconToCap;
            }

            RectTransform rt = icon.rectTransform;
            rt.sizeDelta = new Vector2(rowSlot, rowSlot);
            // Only shown icons advance the count, so gaps close. Example: slot 16 and cell 18
            // place the icons at -11, -29 and -47.
            rt.anchoredPosition = new Vector2(-(3f + rowSlot * 0.5f + active * rowCell), 0f);
            active++;
        }
    }

    /// <summary>
    /// Finds each localized damage label that starts a tooltip line and indents it by 1.3em. The
    /// matched kinds and label strings go, in the same order, to a TooltipDamageIcons component,
    /// added to the label once and reused after that.
    /// </summary>
    internal void DecorateTooltip()
    {
        if (_tooltipIcons == null || !_tooltipIcons.Value || Localization.instance == null)
        {
            return;
        }

        GameObject root = TooltipObject();
        if (root == null)
        {
            return;
        }

        Transform textTransform = Utils.FindChild(root.transform, "Text");
        TMP_Text label = textTransform != null ? textTransform.GetComponent<TMP_Text>() : null;
        if (label == null || string.IsNullOrEmpty(label.text))
        {
            return;
        }

        string text = label.text;
        var kinds = new List<int>();
        var values = new List<string>();
        for (int i = 0; i < TooltipTokens.Length; i++)
        {
            string localized = Localization.instance.Localize(TooltipTokens[i]);
            if (string.IsNullOrEmpty(localized) || localized.StartsWith("["))
            {
                continue;
            }

            // The key needs a leading newline and a trailing colon, so a label on the very first
            // line, or text without the colon, does not match.
            string key = "\n" + localized + ":";
            if (text.IndexOf(key, StringComparison.Ordinal) < 0)
            {
                continue; // this type is not on the item
            }

            // Replace indents every occurrence of the key, not just the first.
            text = text.Replace(key, "\n<space=1.3em>" + localized + ":");
            kinds.Add(TooltipKinds[i]);

            values.Add(localized + ":");
        }

        // The label text is left as it was when no kind matched.
        if (kinds.Count == 0)
        {
            return;
        }

        label.text = text;

        TooltipDamageIcons deco = label.GetComponent<TooltipDamageIcons>();
        if (deco == null)
        {
            deco = label.gameObject.AddComponent<TooltipDamageIcons>();
        }

        deco.Set(this, label, kinds, values);
    }

    // One row's glyphs, native or made.
    internal void StyleTooltipIcon(UnityEngine.UI.Image back, UnityEngine.UI.Image fill, int kind)
    {
        UnityEngine.Sprite sprite = _iconStyle.Value == IconStyle.GameIcons ? FindGameIcon(kind) : null;
        if (sprite != null)
        {
            back.sprite = sprite;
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
        // The fill is hidden when the shape has no fill sprite.
        fill.enabled = fill.sprite != null;
        fill.color = _tintOf[kind];
    }

    /// <summary>
    /// Logs the HP font scale once per session, and only when it differs from 1 by at least
    /// SyncMinimumDelta.
    /// </summary>
    private void ReportFontIfAdjusted(TMP_Text label)
    {
        if (label == null) return;
        if (_reportedHpFont) return;
        float s = _hpFontScale.Value;
        if (Mathf.Abs(s - 1f) < SyncMinimumDelta) return; // untouched: keep the quiet path
        _reportedHpFont = true;
        Logger.LogInfo("Font scale applied: HP x" + s.ToString("0.##") + ", actual size " + label.fontSize.ToString("0.##") + ", auto sizing " + label.enableAutoSizing);
    }

    /// <summary>
    /// Compiles an expression that reads m_hoverTimer from a boxed HUD record, so later reads are
    /// direct field access instead of reflection calls. Returns null when the type or field is
    /// missing or compiling throws.
    /// </summary>
    private static Func<object, float> MakeHoverTimer()
    {
        try
        {
            FieldInfo fi = HudDataType != null ? AccessTools.Field(HudDataType, "m_hoverTimer") : null;
            if (fi == null) return null;
            ParameterExpression p = Expression.Parameter(typeof(object), "record");
            return Expression.Lambda<Func<object, float>>(Expression.Field(Expression.Convert(p, HudDataType), fi), p).Compile();
        }
        catch (Exception) { return null; /* the hover leg just stays unarmed */ }
    }

    /// <summary>
    /// Sets the reveal, critical-flash and icon options to one on/off state. Both font scales are
    /// reset to 1 either way.
    /// </summary>
    private void ApplyVisibilityPreset(bool enabled)
    {
        _keepNameplatesOnScreen.Value = enabled;
        _showOnDamage.Value = enabled;
        _criticalHitFlash.Value = enabled;
        _enemyIconShow.Value = enabled ? IconShow.Always : IconShow.Off;
        _bossIconShow.Value = enabled ? IconShow.Always : IconShow.Off;
        _hpFontScale.Value = 1f;
        _dpsFontScale.Value = 1f;
    }

    private static bool IsOrdinaryEnemy(Character c) => c != null && !c.IsDead() && !c.IsPlayer() && !c.IsBoss() && !c.m_hideHud;

    // The ZDO id identifies the direct attacker; GetAttacker covers the rest.
    private static bool IsLocalPlayerHit(HitData hit)
    {
        Player player = Player.m_localPlayer;
        return hit != null && player != null && (hit.m_attacker.Equals(player.GetZDOID()) || hit.GetAttacker() == player);
    }

    // The client may know a player's attack before Character.Damage applies it. Those
    // projectiles must not move the nameplate at fire time.
    private void NoteOutgoingLocalHit(Character target, HitData hit)
    {
        if (_showOnDamage == null || !_showOnDamage.Value || !IsOrdinaryEnemy(target) || hit == null || !IsLocalPlayerHit(hit) || hit.GetTotalDamage() <= 0f)
        {
            return;
        }

        float now = Time.unscaledTime;
        PruneSamples(now);

        if (!_healthSamples.TryGetValue(target, out HealthSample sample))
        {
            sample = new HealthSample();
            _healthSamples[target] = sample;
        }

        sample.LastHp = Mathf.Max(0f, target.GetHealth());
        sample.SeenAt = now;
        sample.PendingLocalHitUntil = now + 4f;
        if (!_pendingHits.Contains(target))
        {
            _pendingHits.Add(target);
        }
    }

    /// <summary>
    /// Walks the queue backward so RemoveAt keeps the remaining indices valid. Entries leave the
    /// queue when their target is gone or no longer ordinary, or when their window has passed.
    /// </summary>
    private void SampleHealthForVisibility()
    {
        if (_pendingHits.Count == 0)
        {
            return;
        }

        float now = Time.unscaledTime;
        for (int i = _pendingHits.Count - 1; i >= 0; i--)
        {
            Character target = _pendingHits[i];
            HealthSample sample;
            if (target == null || !IsOrdinaryEnemy(target) || !_healthSamples.TryGetValue(target, out sample) || now > sample.PendingLocalHitUntil)
            {
                _pendingHits.RemoveAt(i);
                continue;
            }

            float hp = Mathf.Max(0f, target.GetHealth());
            // Example: baseline 100 and current 88 is a 12-point drop, so a 3-second reveal opens.
            // A blow that leaves 0 health reveals nothing, and the entry ages out.
            if (hp > 0f && sample.LastHp - hp > SyncMinimumDelta)
            {
                RememberTrailBeforeHit(sample, target, sample.LastHp, hp, now);
                // Closing the pending window lets PruneSamples drop the sample once the reveal
                // ends.
                sample.PendingLocalHitUntil = -999f;
                sample.ShowUntil = now + 3f;
                sample.LastHp = hp;
                NoteReveal(target);
                sample.SeenAt = now;
                _pendingHits.RemoveAt(i);
                if (!_reportedHitReveal)
                {
                    Logger.LogInfo("Visibility: local-player hit confirmed; 3s reveal active.");
                    _reportedHitReveal = true;
                }
            }
        }
    }

    /// <summary>
    /// Drops samples whose target is gone or whose show, parry and pending windows have all passed.
    /// Keys are gathered in the reused _missingSamples list first, because the dictionary cannot
    /// change while it is being enumerated.
    /// </summary>
    private void PruneSamples(float now)
    {
        if (_healthSamples.Count == 0)
        {
            return;
        }

        _missingSamples.Clear();
        foreach (KeyValuePair<Character, HealthSample> pair in _healthSamples)
        {
            HealthSample sample = pair.Value;
            if (pair.Key == null || (now >= sample.ShowUntil && now >= sample.ParryUntil && now > sample.PendingLocalHitUntil))
            {
                _missingSamples.Add(pair.Key);
            }
        }

        foreach (Character character in _missingSamples)
        {
            _healthSamples.Remove(character);
        }
    }

    /// <summary>
    /// Turning the option off empties the hit queue and ends every reveal and pending window. Parry
    /// windows are left running.
    /// </summary>
    private void OnShowOnDamageChanged()
    {
        if (_showOnDamage.Value)
        {
            return;
        }

        _pendingHits.Clear();
        foreach (KeyValuePair<Character, HealthSample> pair in _healthSamples)
        {
            pair.Value.ShowUntil = 0f;
            pair.Value.PendingLocalHitUntil = -999f;
        }
    }

    /// <summary>
    /// True while the damage window or the parry window is open and its own option is on.
    /// </summary>
    private bool ForceShowOnDamage(Character c)
    {
        if (_showOnDamage == null || !IsOrdinaryEnemy(c))
        {
            return false;
        }

        HealthSample sample;
        if (!_healthSamples.TryGetValue(c, out sample))
        {
            return false;
        }

        float now = Time.unscaledTime;
        return (_showOnDamage.Value && now < sample.ShowUntil) ||
               (_showOnParry.Value && now < sample.ParryUntil);
    }

    /// <summary>
    /// Creates a sample with the attacker's current health if none exists, then opens a 3-second
    /// parry reveal.
    /// </summary>
    internal void OnLocalParry(Character attacker)
    {
        if (_showOnParry == null || !_showOnParry.Value || !IsOrdinaryEnemy(attacker))
        {
            return;
        }

        PruneSamples(Time.unscaledTime); // same guard as the hit path

        HealthSample sample;
        if (!_healthSamples.TryGetValue(attacker, out sample))
        {
            sample = new HealthSample { LastHp = attacker.GetHealth() };
            _healthSamples[attacker] = sample;
        }

        RevealOnParry(attacker);
        sample.SeenAt = Time.unscaledTime;
        sample.ParryUntil = Time.unscaledTime + 3f;
        NoteReveal(attacker);
    }
}
